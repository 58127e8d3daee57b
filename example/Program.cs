/*
 * The run order matters: log4net is configured first, then the key is written and closed, and only
 * then are both checks run with false and their results printed.
 */
using System;
using log4net.Config;
using Microsoft.Win32;
using VPNCommon;
using VPNUtils;

namespace Example
{
    /// <summary>
    /// Writes a device profile into the registry, as the management agent does, and checks it.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // This gives log4net a console appender, so log lines from the checks print next to
            // the results.
            BasicConfigurator.Configure();
            // The using block closes the key before the checks below read it back.
            using (RegistryKey deviceProfile = Registry.LocalMachine.CreateSubKey(Util.DeviceProfileRegistryPath))
            {
                // The XML document is split mid-document across the strings of each MultiString
                // value, so it is well formed only when the strings are joined in order.
                deviceProfile.SetValue("TunnelConfiguration", new[] { "<TunnelConfiguration><Server>vpn.example:443</Server>", "<ConnectionName>Example</ConnectionName></TunnelConfiguration>" }, RegistryValueKind.MultiString);
                deviceProfile.SetValue("DeviceTrafficRules", new[] { "<TrafficRules><TrafficRuleList><TrafficRule><Destination>intranet.example</Destination>", "<Action>Tunnel</Action></TrafficRule></TrafficRuleList></TrafficRules>" }, RegistryValueKind.MultiString);
            }
            Console.WriteLine("IsDeviceConfigurationPresent: {0}", ConfigurationValidator.IsDeviceConfigurationPresent(false));
            Console.WriteLine("ValidateDeviceConfigurationStatus: {0}", ConfigurationValidator.ValidateDeviceConfigurationStatus(false));
        }
    }
}
