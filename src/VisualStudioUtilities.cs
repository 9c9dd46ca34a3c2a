/*
 * Drives running Visual Studio instances through EnvDTE automation: it finds automation objects in
 * the COM running object table, picks one by its main window handle, toggles function breakpoints,
 * opens a file at a position, raises a named custom command and brings the window to the front.
 * Each public method runs its COM calls inside a MessageFilter using block. A static constructor
 * hooks assembly resolution so that requests for the older EnvDTE assembly load the newer one.
 */
namespace AlneRio.Reflector {
	using System;
	using System.Reflection;
	using System.Resources;
	using System.Diagnostics;
	using System.Runtime.InteropServices;
	using System.Collections;

    public sealed class VisualStudioUtilities {
      /// <summary>
      /// Show command passed to ShowWindowAsync to restore a minimized window to its previous size
      /// and position.
      /// </summary>
      private const int SW_RESTORE = 9;

      /// <summary>
      /// Runs before any member is used, so the resolve hook is registered before code that needs
      /// EnvDTE types runs.
      /// </summary>
      static VisualStudioUtilities() {
        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(_CurrentDomain_AssemblyResolve);
      }

      private VisualStudioUtilities() {
      }

      /// <summary>
      /// The MessageFilter scope is disposed when the block exits, even if the toggle throws.
      /// </summary>
      public static void ToggleBreakpoint(EnvDTE.DTE dte, string functionName) {
        using (new MessageFilter()) {
          _ToggleBreakpoint(dte, functionName);
        }
      }

      public static void GoToSourceCode(EnvDTE.DTE dte, string file, int line, int offset) {
        using (new MessageFilter()) {
          _MoveToLineAndOffset(dte, file, line, offset);
          // Runs after the caret has moved, so the user sees the window already at the target
          // position.
          _BringDTEInstanceToFront(dte);
        }
      }

      public static void GoToSourceCode(EnvDTE.DTE dte, string cref) {
        using (new MessageFilter()) {
          // The custom command receives the cref string as its input argument; its output argument
          // is ignored.
          EnvDTE.Command command = dte.Commands.Item("AlneRio.NET.GoToTest", -1);
          object customIn = cref;
          object customOut = null;
          dte.Commands.Raise(command.Guid, command.ID, ref customIn, ref customOut);
          _BringDTEInstanceToFront(dte);
        }
      }

      /// <summary>
      /// Instances whose MainWindow cannot be read are traced and skipped; null means no instance
      /// matched the handle.
      /// </summary>
      public static EnvDTE.DTE FindDTEByWindowHandle(int windowHandle) {
        using (new MessageFilter()) {
          EnvDTE.DTE[] DTEs = _GetDTEs();
          foreach (EnvDTE.DTE dte in DTEs) {
            try {
              if (dte.MainWindow.HWnd == (IntPtr)windowHandle) {
                return dte;
              }
            } catch (Exception e) {
              Trace.WriteLine(e);
            }
          }
        }
        return null;
      }

      /// <summary>
      /// Toggles a breakpoint by trying to look it up by name: a COMException from the lookup is
      /// taken to mean it is absent, so a new one is added; otherwise the existing one is deleted.
      /// Failing to show the breakpoints window first is only reported and does not stop the
      /// toggle.
      /// </summary>
      private static void _ToggleBreakpoint(EnvDTE.DTE dte, string functionName) {
        try {
          EnvDTE.Command showBreakpointsCommand = dte.Commands.Item("Debug.Breakpoints", -1);
          if (showBreakpointsCommand.IsAvailable) {
            object customIn = null;
            object customOut = null;
            dte.Commands.Raise(showBreakpointsCommand.Guid, showBreakpointsCommand.ID, ref customIn, ref customOut);
          }
        } catch (ArgumentException) {
          Console.WriteLine("Can't show breakpoints window.");
        }
        try {
          EnvDTE.Breakpoint bp = dte.Debugger.Breakpoints.Item(functionName);
          bp.Delete();
        } catch (COMException) {
          // Adds a function breakpoint with line and column 1, a when-true condition type and no
          // hit count.
          dte.Debugger.Breakpoints.Add(
            functionName, "", 1, 1, "",
            EnvDTE.dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue,
            "", "", 1, "",
            0 /* guidNatives */, EnvDTE.dbgHitCountType.dbgHitCountTypeNone);
        }
      }

      private static Assembly _CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args) {
        switch (args.Name) {
          case "EnvDTE, Version=7.0.3300.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a":
            return Assembly.Load("EnvDTE, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
          default:
            return null;
        }
      }

      /// <summary>
      /// Maps each running object's moniker display name to the object. Entries with the same name
      /// overwrite earlier ones.
      /// </summary>
      private static Hashtable _GetRunningObjectTable() {
        Hashtable runningObjectsByDisplayName = new Hashtable();
        int fetched;
        UCOMIRunningObjectTable runningObjectTable;
        UCOMIEnumMoniker eMonikers;
        UCOMIMoniker[] monikers = new UCOMIMoniker[1];
        GetRunningObjectTable(0, out runningObjectTable);
        runningObjectTable.EnumRunning(out eMonikers);
        eMonikers.Reset();
        // Fetches one moniker per call; the loop ends as soon as Next returns anything other than
        // zero.
        while (eMonikers.Next(1, monikers, out fetched) == 0) {
          UCOMIBindCtx ctx; // bind context
          string runningObjectName; // running object name
          CreateBindCtx(0, out ctx);
          monikers[0].GetDisplayName(ctx, null, out runningObjectName);
          object runningObjectVal;
          runningObjectTable.GetObject(monikers[0], out runningObjectVal);
          runningObjectsByDisplayName[runningObjectName] = runningObjectVal;
        }
        return runningObjectsByDisplayName;
      }

      /// <summary>
      /// Running objects can be DTE instances directly or solutions whose owning DTE is taken. The
      /// list is not deduplicated, so one instance may appear more than once.
      /// </summary>
      private static EnvDTE.DTE[] _GetDTEs() {
        ArrayList list = new ArrayList();
        Hashtable runningObjectsByDisplayName = _GetRunningObjectTable();
        IDictionaryEnumerator e = runningObjectsByDisplayName.GetEnumerator();
        while (e.MoveNext()) {
          try {
            EnvDTE.DTE dte = e.Value as EnvDTE.DTE;
            if (dte != null) {
              list.Add(dte);
              continue;
            }
            EnvDTE.Solution solution = e.Value as EnvDTE.Solution;
            if (solution != null) {
              list.Add(solution.DTE);
              continue;
            }
          } catch (Exception ex) {
            Trace.WriteLine(ex);
          }
        }
        return (EnvDTE.DTE[])list.ToArray(typeof(EnvDTE.DTE));
      }

      /// <summary>
      /// The cast to TextWindow throws if the opened window is not a text editor.
      /// </summary>
      private static void _MoveToLineAndOffset(EnvDTE.DTE dte, string file, int line, int offset) {
        EnvDTE.Window window = dte.ItemOperations.OpenFile(file, "{7651A703-06E5-11D1-8EBD-00A0C90F26EA}" /* EditorviewGuid */);
        EnvDTE.TextWindow textWindow = (EnvDTE.TextWindow)window.Object;
        if (line == 1) {
          textWindow.ActivePane.Selection.MoveToAbsoluteOffset(offset, false /* Extend */);
        } else {
          textWindow.ActivePane.Selection.MoveToLineAndOffset(line, offset, false /* Extend */);
        }
      }

      private static void _BringDTEInstanceToFront(EnvDTE.DTE dte) {
        IntPtr handle = dte.MainWindow.HWnd;
        // A minimized window is restored first; SetForegroundWindow alone would not restore it.
        if (IsIconic(handle)) ShowWindowAsync(handle, SW_RESTORE);
        SetForegroundWindow(handle);
        dte.MainWindow.Visible = true;
      }

      [DllImport("ole32.dll")]
      private static extern int GetRunningObjectTable(int reserved, out UCOMIRunningObjectTable prot);

      [DllImport("ole32.dll")]
      private static extern int CreateBindCtx(int reserved, out UCOMIBindCtx ppbc);

      [DllImport("user32.dll")]
      private static extern bool SetForegroundWindow(IntPtr hWnd);

      [DllImport("user32.dll")]
      private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

      [DllImport("user32.dll")]
      private static extern bool IsIconic(IntPtr hWnd);
    }

	#region COM Interfaces

    /// <summary>
    /// Automation compatible IOleMessageFilter COM interface.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("00000016-0000-0000-C000-000000000046")]
    interface IOleMessageFilter {
      /// <summary>
      /// PreserveSig makes each method return its integer result directly instead of turning
      /// failures into exceptions.
      /// </summary>
      [PreserveSig]
      int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);

      [PreserveSig]
      int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);

      [PreserveSig]
      int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
    }

    #endregion
}
