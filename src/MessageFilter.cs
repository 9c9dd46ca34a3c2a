namespace AlneRio.Reflector {
	using System;
	using System.Runtime.InteropServices;

    /// <summary>
    /// While it lives, the thread's OLE message filter: calls that a busy IDE rejects are retried
    /// instead of failing. Dispose puts back the filter it replaced.
    /// </summary>
    internal sealed class MessageFilter : IOleMessageFilter, IDisposable {
      private const int SERVERCALL_ISHANDLED = 0;
      private const int SERVERCALL_RETRYLATER = 2;
      private const int PENDINGMSG_WAITDEFPROCESS = 2;

      private IOleMessageFilter oldFilter;

      public MessageFilter() {
        CoRegisterMessageFilter(this, out oldFilter);
      }

      public void Dispose() {
        IOleMessageFilter filter;
        CoRegisterMessageFilter(oldFilter, out filter);
      }

      int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo) {
        return SERVERCALL_ISHANDLED;
      }

      int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType) {
        // 99 retries the call at once; -1 cancels it.
        return (dwRejectType == SERVERCALL_RETRYLATER) ? 99 : -1;
      }

      int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType) {
        return PENDINGMSG_WAITDEFPROCESS;
      }

      [DllImport("ole32.dll")]
      private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);
    }
}
