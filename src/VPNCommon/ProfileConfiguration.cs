/*
 * These are plain data holders. JsonToXMLProfileAdapter fills the three profile sections from the
 * JSON payload, with DeviceUdid coming from its argument rather than the payload, and builds
 * AuthenticationDetails apart from them, keyed by the active profile's uuid.
 */
using System.Collections.Generic;

namespace VPNCommon
{
    /// <summary>
    /// The sections of a tunnel profile. Each is read with XmlSerializer, its root element named for the class.
    /// </summary>
    public class ProfileConfiguration
    {
        public TunnelConfiguration TunnelConfiguration { get; set; }
        public TrafficRules TrafficRules { get; set; }
        public CustomConfiguration CustomConfiguration { get; set; }
    }

    public class TunnelConfiguration
    {
        public string Server { get; set; }
        public string ConnectionName { get; set; }
        public string DeviceUdid { get; set; }
    }

    public class TrafficRules
    {
        /// <summary>
        /// The list starts empty, so a TrafficRules object built without setting it has no rules
        /// rather than null. The adapter instead leaves ProfileConfiguration.TrafficRules null when
        /// the payload has none.
        /// </summary>
        public List<TrafficRule> TrafficRuleList { get; set; } = new List<TrafficRule>();
    }

    public class TrafficRule
    {
        public string Destination { get; set; }
        public string Action { get; set; }
    }

    public class CustomConfiguration
    {
        public string ServerCertSN { get; set; }
    }

    public class AuthenticationDetails
    {
        public string ProfileUuid { get; set; }
        public string AuthenticationType { get; set; }
    }
}
