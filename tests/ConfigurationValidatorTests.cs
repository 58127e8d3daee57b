/*
 * Checks how the validator reads the tunnel configuration, traffic rules and custom configuration
 * from the device or user registry key, and how it maps each fault to its own PROFILE_CONF_STATUS
 * flag. It also checks how server and client certificates are matched in the machine's X509
 * stores, and how the device status ORs the flags of every check together. Registry keys are wiped
 * by TestBase for each test, but certificate stores are not. So each test that adds a certificate
 * removes it in a finally block, or later tests would find it.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using VPNCommon;
using VPNUtils;
using Xunit;

public class ConfigurationValidatorTests : TestBase
{
    /// <summary>
    /// Cut at 40 characters, this splits the server value between "vpn.example" (characters 30 to
    /// 40) and ":443".
    /// </summary>
    private const string Tunnel = "<TunnelConfiguration><Server>vpn.example:443</Server><ConnectionName>Office</ConnectionName></TunnelConfiguration>";
    private const string Rules = "<TrafficRules><TrafficRuleList><TrafficRule><Destination>intranet.example</Destination><Action>Tunnel</Action></TrafficRule></TrafficRuleList></TrafficRules>";
    // A root that Debian's ca-certificates install into Mono's trusted store.
    private const string TrustedRoot = "ISRG Root X1";

    [Fact]
    public void TunnelConfigurationIsReadFromEitherProfileAndEitherValueKind()
    {
        TunnelConfiguration tc;
        // A multi-string value in two pieces, so the later Server assertion only passes if the
        // reader joins the pieces with nothing between them.
        SetDeviceValue("TunnelConfiguration", new[] { Tunnel.Substring(0, 40), Tunnel.Substring(40) });
        // The user key gets a plain string with a different connection name, so each read can be
        // told apart by its source.
        SetValue(Util.UserProfileRegistryPath, "TunnelConfiguration", Tunnel.Replace("Office", "Home"));

        // With false the device key is read, giving the joined server value.
        Assert.Equal(PROFILE_CONF_STATUS.ConfigurationPresent, ConfigurationValidator.ValidateTunnelConfigurationEx(out tc, false));
        Assert.Equal("vpn.example:443", tc.Server);
        // With true the user key is read, as the "Home" name shows.
        Assert.Equal(PROFILE_CONF_STATUS.ConfigurationPresent, ConfigurationValidator.ValidateTunnelConfigurationEx(out tc, true));
        Assert.Equal("Home", tc.ConnectionName);
    }

    [Fact]
    public void BlankOrUnparsableTunnelConfigurationIsReported()
    {
        TunnelConfiguration tc;
        // A missing value and a blank one give the same status.
        Assert.Equal(PROFILE_CONF_STATUS.TunnelConfigurationEmpty, ConfigurationValidator.ValidateTunnelConfigurationEx(out tc, false));
        SetDeviceValue("TunnelConfiguration", " ");
        Assert.Equal(PROFILE_CONF_STATUS.TunnelConfigurationEmpty, ConfigurationValidator.ValidateTunnelConfigurationEx(out tc, false));
        // An unclosed element is reported as a parse failure, which stays separate from the empty
        // case.
        SetDeviceValue("TunnelConfiguration", "<TunnelConfiguration>");
        Assert.Equal(PROFILE_CONF_STATUS.RegistryFailedToParse, ConfigurationValidator.ValidateTunnelConfigurationEx(out tc, false));
    }

    [Fact]
    public void TrafficRulesAreReadAndTheirFailuresKeptApart()
    {
        TrafficRules trs;
        // A one-element multi-string array is read like a plain string.
        SetDeviceValue("DeviceTrafficRules", new[] { Rules });
        Assert.Equal(PROFILE_CONF_STATUS.ConfigurationPresent, ConfigurationValidator.ValidateDeviceTrafficRulesEx(out trs, false));
        Assert.Equal("intranet.example", trs.TrafficRuleList[0].Destination);

        // A well-formed document with an empty rule list, an empty string and a wrong root element
        // each give a different status.
        SetDeviceValue("DeviceTrafficRules", "<TrafficRules><TrafficRuleList /></TrafficRules>");
        Assert.Equal(PROFILE_CONF_STATUS.TrafficRulesNullInArrayOfString, ConfigurationValidator.ValidateDeviceTrafficRulesEx(out trs, false));
        SetDeviceValue("DeviceTrafficRules", "");
        Assert.Equal(PROFILE_CONF_STATUS.TrafficRulesNull, ConfigurationValidator.ValidateDeviceTrafficRulesEx(out trs, false));
        SetDeviceValue("DeviceTrafficRules", "<Rules/>");
        Assert.Equal(PROFILE_CONF_STATUS.TrafficRulesRegistryFailedToParse, ConfigurationValidator.ValidateDeviceTrafficRulesEx(out trs, false));
    }

    [Fact]
    public void CustomConfigurationGivesTheServerCertificateName()
    {
        CustomConfiguration custom;
        // Without any CustomConfiguration value, the server certificate name is reported as not
        // present.
        Assert.Equal(PROFILE_CONF_STATUS.ServerCertificateSN_NotPresent, ConfigurationValidator.GetCustomConfigServerCertSN(out custom, false));
        SetDeviceValue("CustomConfiguration", new[] { "<CustomConfiguration><ServerCertSN>gateway.example</ServerCertSN></CustomConfiguration>" });
        Assert.Equal(PROFILE_CONF_STATUS.ConfigurationPresent, ConfigurationValidator.GetCustomConfigServerCertSN(out custom, false));
        Assert.Equal("gateway.example", custom.ServerCertSN);
    }

    [Fact]
    public void ServerCertificateMustMatchAndBeTrusted()
    {
        // A blank name and a name with no certificate in the store both give
        // ServerCertificateNull.
        Assert.Equal(PROFILE_CONF_STATUS.ServerCertificateNull, ConfigurationValidator.ValidateServerCertificate(" "));
        Assert.Equal(PROFILE_CONF_STATUS.ServerCertificateNull, ConfigurationValidator.ValidateServerCertificateNoImpersonate("nomatch.example", StoreLocation.LocalMachine));
        // A root from the system's trusted store passes.
        Assert.Equal(PROFILE_CONF_STATUS.ConfigurationPresent, ConfigurationValidator.ValidateServerCertificateNoImpersonate(TrustedRoot, StoreLocation.LocalMachine));

        // A self-signed certificate that does not chain to a trusted root.
        X509Certificate2 untrusted = AddCertificate(StoreName.Root, StoreLocation.CurrentUser, "CN=untrusted.example", DateTime.Now.AddYears(1));
        try
        {
            // The name differs from the subject only in case. Getting Invalid rather than Null
            // shows the certificate is found regardless of case and then rejected.
            Assert.Equal(PROFILE_CONF_STATUS.ServerCertificateInvalid, ConfigurationValidator.ValidateServerCertificate("UNTRUSTED.example"));
        }
        finally
        {
            // The certificate outlives the test's working folder, so it is removed here whatever
            // the assertion did.
            ChangeStore(StoreName.Root, StoreLocation.CurrentUser, store => store.Remove(untrusted));
        }
    }

    [Fact]
    public void ClientCertificateNeedsTheUdidTheGatewayAndAFutureExpiry()
    {
        // Both certificates carry the gateway in O; one expired a day ago and one expires in 30
        // days.
        X509Certificate2 expired = AddCertificate(StoreName.My, StoreLocation.LocalMachine, "CN=udid-old, O=vpn.gateway.example", DateTime.Now.AddDays(-1));
        X509Certificate2 valid = AddCertificate(StoreName.My, StoreLocation.LocalMachine, "CN=udid-new, O=vpn.gateway.example", DateTime.Now.AddDays(30));
        try
        {
            Assert.Equal(PROFILE_CONF_STATUS.ClientCertificateInvalid, ConfigurationValidator.ValidateTunnelClientCertificates(" ", false, false, false));
            // The UDID is matched against the CN regardless of case.
            Assert.Equal(PROFILE_CONF_STATUS.ConfigurationPresent, ConfigurationValidator.ValidateTunnelClientCertificates("UDID-NEW", false, false, false));
            // The expired certificate is rejected even though its UDID matches.
            Assert.Equal(PROFILE_CONF_STATUS.ClientCertificateInvalid, ConfigurationValidator.ValidateTunnelClientCertificates("udid-old", false, false, false));
            // With the first flag set, even the valid certificate is reported invalid.
            Assert.Equal(PROFILE_CONF_STATUS.ClientCertificateInvalid, ConfigurationValidator.ValidateTunnelClientCertificates("udid-new", true, false, false));
            // Impersonation needs the Windows session API, so here it fails and is reported.
            Assert.Equal(PROFILE_CONF_STATUS.NonTransientError, ConfigurationValidator.ValidateTunnelClientCertificates("udid-new", false, true, true));
        }
        finally
        {
            ChangeStore(StoreName.My, StoreLocation.LocalMachine, store => { store.Remove(expired); store.Remove(valid); });
        }
    }

    [Fact]
    public void DeviceConfigurationStatusCombinesEveryCheck()
    {
        // With nothing configured only the two section flags come back, so no certificate flag is
        // added while the sections are missing.
        Assert.Equal(PROFILE_CONF_STATUS.TunnelConfigurationEmpty | PROFILE_CONF_STATUS.TrafficRulesNull, ConfigurationValidator.ValidateDeviceConfigurationStatus(false));

        SetDeviceValue("TunnelConfiguration", Tunnel);
        SetDeviceValue("DeviceTrafficRules", Rules);
        // With both sections present, the certificate checks report. The server "vpn.example:443"
        // has no matching certificate, and there is no UDID or client certificate.
        Assert.Equal(PROFILE_CONF_STATUS.ServerCertificateNull | PROFILE_CONF_STATUS.ClientCertificateInvalid, ConfigurationValidator.ValidateDeviceConfigurationStatus(false));

        // The server has no root of its own name, so the custom configuration's name is tried.
        SetDeviceValue("CustomConfiguration", "<CustomConfiguration><ServerCertSN>" + TrustedRoot + "</ServerCertSN></CustomConfiguration>");
        // The client check takes its UDID from the DeviceUdid subkey, and the certificate below
        // carries the same CN.
        SetValue(Util.DeviceProfileRegistryPath + @"\DeviceUdid", "DeviceUDID", "udid-device");
        X509Certificate2 client = AddCertificate(StoreName.My, StoreLocation.LocalMachine, "CN=udid-device, O=vpn.gateway.example", DateTime.Now.AddDays(30));
        try
        {
            // The custom configuration's server name and the matching client certificate clear
            // both certificate flags.
            Assert.Equal(PROFILE_CONF_STATUS.ConfigurationPresent, ConfigurationValidator.ValidateDeviceConfigurationStatus(false));
            // With user profiles on, an interactive user's status comes from the user hive, which is empty here.
            SetDeviceValue("UserProfileEnabled", 1);
            // A non-interactive status still comes from the device key after UserProfileEnabled is
            // set.
            Assert.Equal(PROFILE_CONF_STATUS.ConfigurationPresent, ConfigurationValidator.ValidateDeviceConfigurationStatus(false));
            // The user key is empty, so the same two flags come back as when nothing was
            // configured.
            Assert.Equal(PROFILE_CONF_STATUS.TunnelConfigurationEmpty | PROFILE_CONF_STATUS.TrafficRulesNull, ConfigurationValidator.ValidateDeviceConfigurationStatus(true));
        }
        finally
        {
            ChangeStore(StoreName.My, StoreLocation.LocalMachine, store => store.Remove(client));
        }
    }

    [Fact]
    public void DeviceConfigurationPresentReportsBothSections()
    {
        SetValue(Util.UserProfileRegistryPath, "DeviceTrafficRules", Rules);
        // With only the rules stored in the user key, just the tunnel flag is reported.
        Assert.Equal(PROFILE_CONF_STATUS.TunnelConfigurationEmpty, ConfigurationValidator.IsDeviceConfigurationPresent(true));
        SetValue(Util.UserProfileRegistryPath, "TunnelConfiguration", Tunnel);
        Assert.Equal(PROFILE_CONF_STATUS.ConfigurationPresent, ConfigurationValidator.IsDeviceConfigurationPresent(true));
    }
}
