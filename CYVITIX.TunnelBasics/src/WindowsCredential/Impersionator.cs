using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CYVITIX.TunnelBasics.WindowsCredential
{
    /// <summary>
    /// Lets the service act as the user logged on at the console, for file and store access that
    /// must happen in that user's name.
    /// </summary>
    internal static class Impersionator
    {
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Impersonates the user of the active console session until the returned context is
        /// disposed; throws a Win32Exception when that session has no user token.
        /// </summary>
        public static WindowsImpersonationContext ImpersonateCurrentUser()
        {
            IntPtr token;
            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                // Impersonate works on its own copy of the token.
                return WindowsIdentity.Impersonate(token);
            }
            finally
            {
                CloseHandle(token);
            }
        }
    }
}
