// Stand-in for the maker's TelteFen.Tools library (not served by any registry): Util.ImpersonateLogin,
// a Windows logon token for running work under another account (advapi32 LogonUser; Windows only).
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TelteFen.Tools
{
    public static partial class Util
    {
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out SafeAccessTokenHandle token);

        /// <summary>Logs the account on (network credentials, as SQL Server's integrated security uses
        /// them) and returns its token for WindowsIdentity.RunImpersonated.</summary>
        public static SafeAccessTokenHandle ImpersonateLogin(string domain, string userName, string password)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                throw new PlatformNotSupportedException("Impersonating a Windows login needs Windows.");
            if (!LogonUser(userName, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out var token))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return token;
        }
    }
}
