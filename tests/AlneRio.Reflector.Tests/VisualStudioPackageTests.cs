/*
 * Loads the add-in assembly into the Host stub and checks the buttons it adds to each declaration
 * menu. It also checks that Unload removes them. Then it clicks the commands with no Visual Studio
 * to reach and reads the Trace output or the exception that results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Reflector;
using Xunit;

namespace AlneRio.Reflector.Tests
{
	public class VisualStudioPackageTests
	{
		/// <summary>
		/// The assembly holding DocumentationKey is the add-in; Host.Load creates every
		/// non-abstract IPackage in it.
		/// </summary>
		private static readonly string AddIn = typeof(DocumentationKey).Assembly.Location;

		[Fact]
		public void LoadAddsTheCommandsToTheFiveMenusAndUnloadRemovesThem()
		{
			Host host = new Host();
			host.Load(AddIn);
			foreach (string menu in Host.Menus)
			{
				ICommandBarItem[] items = host.CommandBars[menu].Items.ToArray();
				// A new Host starts each menu empty, so the add-in's items begin with a separator.
				Assert.IsType<CommandBarSeparator>(items[0]);
				CommandBarButton[] buttons = items.OfType<CommandBarButton>().ToArray();
				Assert.Equal(menu == "Browser.MethodDeclaration" ? new[] { "Go To Source Code", "Toggle &Breakpoint" } : new[] { "Go To Source Code" },
					buttons.Select(button => button.Text));
				Assert.All(buttons, button => Assert.NotNull(button.Image));
			}
			host.Unload();
			Assert.All(Host.Menus, menu => Assert.Empty(host.CommandBars[menu].Items));
		}

		[Fact]
		public void ToggleBreakpointWithoutVisualStudioTracesOnlyForAMethod()
		{
			Environment.SetEnvironmentVariable("DTE_MainWindow", null);
			Host host = new Host();
			host.Load(AddIn);
			Assert.Equal("Couldn't find parent DTE object", Click(host, "Sample.Calculator.Add"));
			// A field gives no trace at all.
			Assert.Equal("", Click(host, "Sample.Calculator.total"));
			host.Unload();
		}

		[Fact]
		public void GoToSourceCodeWithoutVisualStudioFallsBackToThePdb()
		{
			Host host = new Host();
			host.Load(AddIn);
			host.Select(typeof(Sample.Calculator).Assembly.Location, "Sample.Calculator.Add");
			// Visual Studio's lookup fails, and the method's token reaches the PDB reader, whose COM
			// binder is not on Mono.
			Exception exception = Assert.Throws<DllNotFoundException>(() => host.Click("Browser.MethodDeclaration", "Go To Source Code"));
			Assert.Contains("SymbolReader.GetSequencePoints", exception.StackTrace);
			host.Unload();
		}

		/// <summary>
		/// Trace.Listeners is shared by the whole process, so the listener is removed in finally
		/// even when an assertion fails, and other tests never write into this writer.
		/// </summary>
		private static string Click(Host host, string item)
		{
			StringWriter output = new StringWriter();
			TextWriterTraceListener listener = new TextWriterTraceListener(output);
			Trace.Listeners.Add(listener);
			try
			{
				// A field is clicked through the method menu, as the button is offered there only.
				host.Select(typeof(Sample.Calculator).Assembly.Location, item);
				Assert.True(host.Click("Browser.MethodDeclaration", "Toggle &Breakpoint"));
			}
			finally
			{
				Trace.Listeners.Remove(listener);
			}
			// Trim drops the line ending of the traced message.
			return output.ToString().Trim();
		}
	}
}
