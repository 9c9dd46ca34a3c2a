/*
 * Makes each kind of item active in the Sample assembly through the Host stub and compares the
 * DocumentationKey built from it with the expected ID.
 */
using Reflector;
using Xunit;

namespace AlneRio.Reflector.Tests
{
	public class DocumentationKeyTests
	{
		[Fact]
		public void IdentifierOfEachKind()
		{
			Assert.Equal("T:Sample.Outer.Inner`1", Key("Sample.Outer+Inner`1"));
			// Put``1 counts Put's one type parameter; Inner's T gives `0, U gives ``0, and List
			// lists its argument in braces.
			Assert.Equal("M:Sample.Outer.Inner`1.Put``1(`0,``0[],System.Collections.Generic.List{System.String})", Key("Sample.Outer+Inner`1.Put"));
			// Select finds no type Sample.Calculator., then splits at the earlier dot, giving
			// member .ctor.
			Assert.Equal("M:Sample.Calculator.#ctor", Key("Sample.Calculator..ctor"));
			Assert.Equal("M:Sample.Calculator.#cctor", Key("Sample.Calculator..cctor"));
			Assert.Equal("M:Sample.Calculator.Add(System.Int32,System.Int32)", Key("Sample.Calculator.Add"));
			Assert.Equal("M:Sample.Calculator.Fill(System.Int32[],System.String@)", Key("Sample.Calculator.Fill"));
			Assert.Equal("P:Sample.Calculator.Item(System.String)", Key("Sample.Calculator.Item"));
			Assert.Equal("F:Sample.Calculator.total", Key("Sample.Calculator.total"));
			Assert.Equal("E:Sample.Calculator.Changed", Key("Sample.Calculator.Changed"));
		}

		private static string Key(string item)
		{
			Host host = new Host();
			Assert.NotNull(host.Select(typeof(Sample.Calculator).Assembly.Location, item));
			return new DocumentationKey(host.ActiveItem).Identifier;
		}
	}
}
