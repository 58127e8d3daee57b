using System;

namespace VPNCommon
{
    /// <summary>
    /// Result of the configuration checks. Each failure is its own bit, so OR-ed results keep every failure.
    /// </summary>
    [Flags]
    public enum PROFILE_CONF_STATUS
    {
        ConfigurationPresent = 0,
        TunnelConfigurationEmpty = 1,
        RegistryFailedToParse = 2,
        TrafficRulesNull = 4,
        TrafficRulesNullInArrayOfString = 8,
        TrafficRulesRegistryFailedToParse = 16,
        ServerCertificateNull = 32,
        ServerCertificateInvalid = 64,
        ServerCertificateSN_NotPresent = 128,
        ClientCertificateInvalid = 256,
        NonTransientError = 512,
    }
}
