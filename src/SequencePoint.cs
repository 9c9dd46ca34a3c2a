namespace AlneRio.Reflector
{
	/// <summary>
	/// A place in a source file that the PDB maps a method's code to.
	/// </summary>
	public class SequencePoint
	{
		public string File { get; set; }
		public int Line { get; set; }
		public int Column { get; set; }
	}
}
