using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VPNCommon
{
    /// <summary>
    /// Reads the tunnel client's configuration from its registry keys under HKLM, and tells whether a user is
    /// logged in.
    /// </summary>
    public static class Util
    {
        internal const string DeviceProfileRegistryPath = @"SOFTWARE\Workspace ONE Tunnel\Tunnel";
        internal const string UserProfileRegistryPath = DeviceProfileRegistryPath + @"\UserProfile";
        private const int WTSUserName = 5;

        [DllImport("kernel32.dll")]
        internal static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", CharSet = CharSet.Unicode)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out uint bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// Returns the value as stored under HKLM\path (a string, string[] or byte[] as the value's kind gives),
        /// or defaultValue when the key or the value is missing.
        /// </summary>
        public static object FetchConfigurationFromRegistry(string path, string name, object defaultValue, Type type)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                return key == null ? defaultValue : key.GetValue(name, defaultValue);
            }
        }

        public static object FetchConfigurationFromDeviceProfileRegistry(string name, object defaultValue, Type type)
        {
            return FetchConfigurationFromRegistry(DeviceProfileRegistryPath, name, defaultValue, type);
        }

        public static object FetchConfigurationFromUserProfileRegistry(string name, object defaultValue, Type type)
        {
            return FetchConfigurationFromRegistry(UserProfileRegistryPath, name, defaultValue, type);
        }

        public static string GetDeviceUdid()
        {
            return FetchConfigurationFromRegistry(DeviceProfileRegistryPath + @"\DeviceUdid", "DeviceUDID", null, typeof(string)) as string;
        }

        public static bool IsUserProfileEnable()
        {
            return Convert.ToInt32(FetchConfigurationFromDeviceProfileRegistry("UserProfileEnabled", 0, typeof(int))) != 0;
        }

        /// <summary>
        /// True when a user is logged on to the active console session. False when there is none, or when the
        /// Windows session API is missing.
        /// </summary>
        public static bool IsInteractiveUserLoggedIn()
        {
            try
            {
                IntPtr buffer;
                uint bytesReturned;
                if (!WTSQuerySessionInformation(IntPtr.Zero, WTSGetActiveConsoleSessionId(), WTSUserName, out buffer, out bytesReturned))
                {
                    return false;
                }
                string userName = Marshal.PtrToStringUni(buffer);
                WTSFreeMemory(buffer);
                return !string.IsNullOrEmpty(userName);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsUserLoggedIn()
        {
            return IsInteractiveUserLoggedIn();
        }

        public static string ByteArrayToHexString(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }
}
