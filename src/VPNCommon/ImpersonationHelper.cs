using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace VPNCommon
{
    /// <summary>
    /// Impersonates the user of the active console session through the Windows session API. Where that API is
    /// missing, ImpersonateLoggedInUser throws.
    /// </summary>
    public class ImpersonationHelper
    {
        private IntPtr userToken = IntPtr.Zero;
        private WindowsImpersonationContext impersonationContext;

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        public void ImpersonateLoggedInUser()
        {
            if (!WTSQueryUserToken(Util.WTSGetActiveConsoleSessionId(), out userToken))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            impersonationContext = WindowsIdentity.Impersonate(userToken);
        }

        /// <summary>
        /// Safe to call when nothing was impersonated.
        /// </summary>
        public void RevertImpersonation()
        {
            impersonationContext?.Undo();
            impersonationContext = null;
            if (userToken != IntPtr.Zero)
            {
                CloseHandle(userToken);
                userToken = IntPtr.Zero;
            }
        }
    }
}
