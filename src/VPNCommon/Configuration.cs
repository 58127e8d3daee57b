using System;

namespace VPNCommon
{
    /// <summary>
    /// Settings of the tunnel client, read from the device profile key on each call.
    /// </summary>
    public class Configuration
    {
        private static readonly Configuration instance = new Configuration();

        public static Configuration GetInstance()
        {
            return instance;
        }

        public bool UseLiteDb()
        {
            return Convert.ToInt32(Util.FetchConfigurationFromDeviceProfileRegistry("UseLiteDb", 0, typeof(int))) != 0;
        }

        public string GetDeviceUdid()
        {
            return Util.GetDeviceUdid();
        }

        internal string GetLiteDbPath()
        {
            return Util.FetchConfigurationFromDeviceProfileRegistry("LiteDbPath", @"C:\ProgramData\Workspace ONE Tunnel\Tunnel.db", typeof(string)) as string;
        }
    }
}
