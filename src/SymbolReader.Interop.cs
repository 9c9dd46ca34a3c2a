#region Using Directives

using System.Runtime.InteropServices;

#endregion

namespace AlneRio.Reflector
{
	public partial class SymbolReader
	{
		/// <summary>
		/// The v1.0 symbol binder, offering only ISymUnmanagedBinder.
		/// </summary>
		[ComImport, Guid("AA544D41-28CB-11d3-BD22-0000F80849BD")]
		private class CorSymBinder
		{
		}

		/// <summary>
		/// CorSymBinder_SxS, which also offers ISymUnmanagedBinder2.
		/// </summary>
		[ComImport, Guid("0A29FF9E-7F9C-4437-8B11-F424491E3931")]
		private class CorSymBinder2
		{
		}

		[ComImport, Guid("7DAC8207-D3AE-4C75-9B67-92801A497D44"),
			InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IMetaDataImport
		{
		}
	}
}
