using System.Collections.Generic;
using VPNCommon;

namespace TunnelClient.Entity
{
    /// <summary>
    /// One profile as the management server sends it, in JSON.
    /// </summary>
    public class TunnelPaylodRoot
    {
        public string Server { get; set; }
        public string ConnectionName { get; set; }
        public string ServerCertSN { get; set; }
        public string AuthenticationType { get; set; }
        public List<TrafficRule> TrafficRules { get; set; }
    }

    /// <summary>
    /// Maps the JSON payload onto the profile sections that the registry holds as XML.
    /// </summary>
    public static class JsonToXMLProfileAdapter
    {
        /// <summary>
        /// A payload without TrafficRules gives a profile without traffic rules; a null payload gives null.
        /// </summary>
        public static ProfileConfiguration GetProfileXMLFromTunnelPayload(TunnelPaylodRoot root, string deviceUdid)
        {
            if (root == null)
            {
                return null;
            }
            return new ProfileConfiguration
            {
                TunnelConfiguration = new TunnelConfiguration { Server = root.Server, ConnectionName = root.ConnectionName, DeviceUdid = deviceUdid },
                TrafficRules = root.TrafficRules == null ? null : new TrafficRules { TrafficRuleList = root.TrafficRules },
                CustomConfiguration = new CustomConfiguration { ServerCertSN = root.ServerCertSN },
            };
        }

        public static AuthenticationDetails GetAuthenticationDetails(TunnelPaylodRoot root, string activeProfile)
        {
            if (root == null)
            {
                return null;
            }
            return new AuthenticationDetails { ProfileUuid = activeProfile, AuthenticationType = root.AuthenticationType };
        }
    }
}
