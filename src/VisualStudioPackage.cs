/*
 * Adds Reflector browser commands that jump from a selected declaration to its source in Visual
 * Studio, and that toggle a breakpoint on a selected method. Load puts a separator and a "Go To
 * Source Code" button on five declaration menus and a breakpoint button on the method menu. Unload
 * removes the same stored items. Both commands find the running IDE through a window handle in the
 * DTE_MainWindow environment variable. When the solution lookup fails, Go To Source Code falls
 * back to the first PDB sequence point read by SymbolReader.
 */
#region Using Directives

using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Reflector;
using Reflector.CodeModel;

using EnvDTE;

#endregion

namespace AlneRio.Reflector
{
	internal class VisualStudioPackage : IPackage
	{
		/// <summary>
		/// The separators and buttons are stored so that Unload can remove the exact items Load
		/// added. Separator n and button n belong to the same menu.
		/// </summary>
		private IAssemblyBrowser assemblyBrowser;
		private ICommandBarManager commandBarManager;
		private ICommandBarSeparator separator1;
		private ICommandBarSeparator separator2;
		private ICommandBarSeparator separator3;
		private ICommandBarSeparator separator4;
		private ICommandBarSeparator separator5;
		private ICommandBarButton toggleBreakpointButton;
		private ICommandBarButton goToSourceCodeButton1;
		private ICommandBarButton goToSourceCodeButton2;
		private ICommandBarButton goToSourceCodeButton3;
		private ICommandBarButton goToSourceCodeButton4;
		private ICommandBarButton goToSourceCodeButton5;
		private IAssemblyCache assemblyCache;

		public void Load(IServiceProvider serviceProvider)
		{
			// Later steps assume all three services are present.
			commandBarManager = (ICommandBarManager) serviceProvider.GetService(typeof(ICommandBarManager));
			assemblyBrowser = (IAssemblyBrowser) serviceProvider.GetService(typeof(IAssemblyBrowser));
			assemblyCache = (IAssemblyCache) serviceProvider.GetService(typeof(IAssemblyCache));

			// Each separator is added before its button, so it appears above the new commands on
			// that menu.
			separator1 = commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.AddSeparator();
			separator2 = commandBarManager.CommandBars["Browser.TypeDeclaration"].Items.AddSeparator();
			separator3 = commandBarManager.CommandBars["Browser.FieldDeclaration"].Items.AddSeparator();
			separator4 = commandBarManager.CommandBars["Browser.PropertyDeclaration"].Items.AddSeparator();
			separator5 = commandBarManager.CommandBars["Browser.EventDeclaration"].Items.AddSeparator();

			// All five buttons share one handler, which acts on the browser's active item at the
			// time of the click, not on the menu it came from.
			goToSourceCodeButton1 = commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.AddButton("Go To Source Code", GoToSourceCodeImage, new EventHandler(this.GoToSourceCode_Click));
			goToSourceCodeButton2 = commandBarManager.CommandBars["Browser.TypeDeclaration"].Items.AddButton("Go To Source Code", GoToSourceCodeImage, new EventHandler(this.GoToSourceCode_Click));
			goToSourceCodeButton3 = commandBarManager.CommandBars["Browser.FieldDeclaration"].Items.AddButton("Go To Source Code", GoToSourceCodeImage, new EventHandler(this.GoToSourceCode_Click));
			goToSourceCodeButton4 = commandBarManager.CommandBars["Browser.PropertyDeclaration"].Items.AddButton("Go To Source Code", GoToSourceCodeImage, new EventHandler(this.GoToSourceCode_Click));
			goToSourceCodeButton5 = commandBarManager.CommandBars["Browser.EventDeclaration"].Items.AddButton("Go To Source Code", GoToSourceCodeImage, new EventHandler(this.GoToSourceCode_Click));

			// The breakpoint command is added only to the method menu, because its handler returns
			// without doing anything for other kinds of item.
			toggleBreakpointButton = commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.AddButton("Toggle &Breakpoint", ToggleBreakpointImage, new EventHandler(this.ToggleBreakpoint_Click));
		}

		/// <summary>
		/// Each item is removed from the same menu it was added to in Load, so Load must have run
		/// first.
		/// </summary>
		public void Unload()
		{
			commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.Remove(separator1);
			commandBarManager.CommandBars["Browser.TypeDeclaration"].Items.Remove(separator2);
			commandBarManager.CommandBars["Browser.FieldDeclaration"].Items.Remove(separator3);
			commandBarManager.CommandBars["Browser.PropertyDeclaration"].Items.Remove(separator4);
			commandBarManager.CommandBars["Browser.EventDeclaration"].Items.Remove(separator5);
			commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.Remove(goToSourceCodeButton1);
			commandBarManager.CommandBars["Browser.TypeDeclaration"].Items.Remove(goToSourceCodeButton2);
			commandBarManager.CommandBars["Browser.FieldDeclaration"].Items.Remove(goToSourceCodeButton3);
			commandBarManager.CommandBars["Browser.PropertyDeclaration"].Items.Remove(goToSourceCodeButton4);
			commandBarManager.CommandBars["Browser.EventDeclaration"].Items.Remove(goToSourceCodeButton5);
			commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.Remove(toggleBreakpointButton);
		}

		private void ToggleBreakpoint_Click(object sender, EventArgs e)
		{
			// If we don't have a Method selected, abort.
			IMethodDeclaration methodDeclaration = assemblyBrowser.ActiveItem as IMethodDeclaration;
			// Any active item that isn't a method declaration is ignored.
			if (methodDeclaration == null) return;

			// If it's not enclosed by a type, abort.
			ITypeDeclaration typeDeclaration = methodDeclaration.DeclaringType as ITypeDeclaration;
			if (typeDeclaration == null) return;

			// Construct the crefType, crefField, or crefMethod identifier
			string cref = typeDeclaration.Name + "." + methodDeclaration.Name;
			if (typeDeclaration.Namespace != null && typeDeclaration.Namespace.Length != 0)
			{
				cref = typeDeclaration.Namespace + "." + cref;
			}

			// Find the parent DTE object
			DTE dte = findParentDTE();
			// The command is dropped with only a trace message when no IDE can be found.
			if (dte == null)
			{
				Trace.WriteLine("Couldn't find parent DTE object");
				return;
			}

			// Toggle the breakpoint in Visual Studio
			VisualStudioUtilities.ToggleBreakpoint(dte, cref);
		}

		/// <summary>
		/// The solution lookup is tried first. Any exception it throws leads to the PDB fallback,
		/// which only works when the active item is a method.
		/// </summary>
		private void GoToSourceCode_Click(object sender, EventArgs e)
		{
			// Find the parent DTE object
			DTE dte = findParentDTE();

			// The documentation-key identifier is what the solution lookup uses to find the item.
			DocumentationKey key = new DocumentationKey(assemblyBrowser.ActiveItem);
			string cref = key.Identifier;

			try
			{
				// Attempt to find the item in the Solution by its identifier
				VisualStudioUtilities.GoToSourceCode(dte, cref);
			}
			catch (Exception exception)
			{
				// If we can't find the item in the Solution
				// Search for a sequence point in the PDB file
				SequencePoint sequencePoint = findFirstSequencePoint(assemblyBrowser.ActiveItem);
				// A null point means the item isn't a method, has no usable token, or has no
				// symbols. The original exception's message is then shown.
				if (sequencePoint != null)
				{
					Trace.WriteLine(string.Format("{0}({1},{2})", sequencePoint.File, sequencePoint.Line, sequencePoint.Column));
					string path = sequencePoint.File;
					// Sequence points carry the source path stored in the PDB, which may not exist
					// on this machine.
					if (File.Exists(path))
					{
						// If we find the source file, open it
						VisualStudioUtilities.GoToSourceCode(dte, sequencePoint.File, sequencePoint.Line, sequencePoint.Column);
					}
					else
					{
						// Show the following message
						string message = string.Format("Couldn't find source file at '{0}'", path);
						MessageBox.Show(message, "Source Code Not Found");
					}
				}
				else
				{
					// Show the following message
					string message = exception.Message;
					// For COM errors, a message naming the cref replaces the raw COM text, and the
					// error code is written to the trace.
					COMException comException = exception as COMException;
					if (comException != null)
					{
						Trace.WriteLine(comException.Message + ", ErrorCode=" + comException.ErrorCode);
						message = string.Format("Couldn't find cref '{0}' in Solution", cref);
					}
					MessageBox.Show(message, "Source Code Not Found");
				}
			}
		}

		/// <summary>
		/// Returns the first sequence point of a method declaration, or null when the item isn't a
		/// method, has no method token, or has no points.
		/// </summary>
		private static SequencePoint findFirstSequencePoint(object item)
		{
			// If the active item isn't a method, abort.
			IMethodDeclaration methodDeclaration = item as IMethodDeclaration;
			if (methodDeclaration == null) return null;

			// Get the location of the assembly file and the metadata token of the method
			IModule module = getModule(methodDeclaration);
			// SymbolReader uses this assembly path to find the PDB.
			string location = module.Location;
			int token = getToken(methodDeclaration);
			if (token == -1) return null;

			SequencePoint[] sequencePoints = SymbolReader.GetSequencePoints(location, token);
			if (sequencePoints == null) return null;
			// The loop returns on its first pass, so an empty array falls through to return null.
			foreach (SequencePoint sequencePoint in sequencePoints)
			{
				return sequencePoint;
			}
			return null;
		}

		private static IModule getModule(IMethodDeclaration methodDeclaration)
		{
			// This walks up through nested types. For Outer.Inner, the owner of Inner is Outer,
			// and the owner of Outer is the module returned here.
			object obj = methodDeclaration.DeclaringType;
			while (obj is ITypeDeclaration)
			{
				ITypeDeclaration declaringType = (ITypeDeclaration) obj;
				obj = declaringType.Owner;
			}
			return (IModule) obj;
		}

		// The use of reflection is required here because of the members being sealed methods
		// of a non-public Reflector type.
		private static int getToken(IMethodDeclaration methodDeclaration)
		{
			// Each public or non-public instance method that takes no arguments and returns int is
			// invoked. The first result that looks like a method token is returned.
			Type type = methodDeclaration.GetType();
			foreach (MethodInfo methodInfo in type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
			{
				if (methodInfo.ReturnType != typeof(int))
				{
					continue;
				}
				if (methodInfo.GetParameters().Length != 0)
				{
					continue;
				}
				int token = (int) methodInfo.Invoke(methodDeclaration, null);
				// The top byte of a metadata token names its table, and 0x06 is the
				// method-definition table. For example, 0x06000012 passes, while 0x02000004, a
				// type token, is skipped.
				if ((token & unchecked((int) 0xFF000000)) != 0x06000000)
				{
					continue;
				}
				return token;
			}
			// The caller treats -1 as "no token found".
			return -1;
		}

		private static DTE findParentDTE()
		{
			// A missing variable means no IDE can be found, and callers get null.
			string mainWindow = Environment.GetEnvironmentVariable("DTE_MainWindow");
			if (mainWindow == null) return null;

			// The value is parsed as a decimal window handle.
			int windowHandle = int.Parse(mainWindow);

			return VisualStudioUtilities.FindDTEByWindowHandle(windowHandle);
		}

		private Image ToggleBreakpointImage
		{
			get
			{
				Type type = this.GetType();
				// This overload prefixes the resource name with the type's namespace. Each read of
				// the property opens the stream again and builds a new Image.
				Stream stream = type.Assembly.GetManifestResourceStream(type, "ToggleBreakpoint.png");
				return Image.FromStream(stream);
			}
		}

		private Image GoToSourceCodeImage
		{
			get
			{
				Type type = this.GetType();
				Stream stream = type.Assembly.GetManifestResourceStream(type, "GoToSourceCode.png");
				return Image.FromStream(stream);
			}
		}
	}
}
