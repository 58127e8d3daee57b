/*
 * Checks the LiteDB path for profile data. The constructor seeds two profiles through
 * TestBase.Store, which also sets UseLiteDb and points LiteDbPath at this test's database file. A
 * profile only takes effect once SaveActiveProfile or SetActiveProfile marks it active for the
 * device or the user. Until then loaders return null and validators still read the registry.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Enrollment.Entity;
using TunnelClient.Entity.LiteDb;
using TunnelClient.Entity.LiteDB;
using TunnelClient.Storage.DBHelper;
using VPNCommon;
using VPNUtils;
using Xunit;

public class LiteDbTests : TestBase
{
    /// <summary>
    /// Office has a server certificate name and one rule; Home has neither, and uses SAML. The
    /// tests rely on these differences to tell the two profiles apart.
    /// </summary>
    private const string Office = "{\"Server\":\"office.example:443\",\"ConnectionName\":\"Office\",\"ServerCertSN\":\"office-root\",\"AuthenticationType\":\"Certificate\",\"TrafficRules\":[{\"Destination\":\"intranet.example\",\"Action\":\"Tunnel\"}]}";
    private const string Home = "{\"Server\":\"home.example\",\"ConnectionName\":\"Home\",\"AuthenticationType\":\"SAML\",\"TrafficRules\":[]}";

    public LiteDbTests()
    {
        // Both rows carry udid-1, which the loader assertions contrast with the UDID saved with
        // the active profile.
        Store("TunnelConfiguration",
            new TunnelConfigurationEntity { ProfileUuid = "p-office", DeviceUdid = "udid-1", TunnelConfigJson = Office },
            new TunnelConfigurationEntity { ProfileUuid = "p-home", DeviceUdid = "udid-1", TunnelConfigJson = Home });
        Store("ProfileEndpointDetails",
            new ProfileEndpointDetailsEntity { ProfileUuid = "p-office", FriendlyName = "Office" },
            new ProfileEndpointDetailsEntity { ProfileUuid = "p-home", FriendlyName = "Home" });
    }

    [Fact]
    public void LoadersReadTheActiveProfileOfTheUserAndTheDevice()
    {
        // Without an active profile the loader gives null.
        Assert.Null(Utilities.LoadTunnelConfigurationFromLiteDb(false));
        // The device's active profile is Office and the user's is Home, both saved under udid-2.
        Assert.True(LiteDbHelper.Instance.SaveActiveProfile("p-office", false, "udid-2"));
        Assert.True(LiteDbHelper.Instance.SaveActiveProfile("p-home", true, "udid-2"));

        TunnelConfiguration device = Utilities.LoadTunnelConfigurationFromLiteDb(false);
        Assert.Equal("office.example:443", device.Server);
        // The UDID comes from SaveActiveProfile ("udid-2"), not from the stored row ("udid-1").
        Assert.Equal("udid-2", device.DeviceUdid);
        // The rule list is built from the JSON TrafficRules array.
        Assert.Equal("intranet.example", Utilities.LoadTrafficRulesFromLiteDb(false).TrafficRuleList.Single().Destination);
        Assert.Equal("office-root", Utilities.LoadCustomConfigurationFromLiteDb(false).ServerCertSN);
        AuthenticationDetails authentication = Utilities.LoadAuthenticationDetailsFromLiteDb(true);
        Assert.Equal("p-home", authentication.ProfileUuid);
        Assert.Equal("SAML", authentication.AuthenticationType);
        Assert.Equal("Home", Utilities.LoadTunnelConfigurationFromLiteDb(true).ConnectionName);
    }

    [Fact]
    public void ValidatorsPreferLiteDbAndFallBackToTheRegistry()
    {
        TunnelConfiguration tc;
        TrafficRules trs;
        // UseLiteDb is already on, yet with no active profile the registry value is used.
        SetDeviceValue("TunnelConfiguration", "<TunnelConfiguration><Server>registry.example</Server></TunnelConfiguration>");
        Assert.Equal(PROFILE_CONF_STATUS.ConfigurationPresent, ConfigurationValidator.ValidateTunnelConfigurationEx(out tc, false));
        Assert.Equal("registry.example", tc.Server);

        // Once a device profile is active, its JSON wins over the registry value.
        LiteDbHelper.Instance.SaveActiveProfile("p-office", false, "udid-1");
        Assert.Equal(PROFILE_CONF_STATUS.ConfigurationPresent, ConfigurationValidator.ValidateTunnelConfigurationEx(out tc, false));
        Assert.Equal("office.example:443", tc.Server);
        LiteDbHelper.Instance.SaveActiveProfile("p-home", false, "udid-1");
        // Home's empty rule array gives the same status as an empty rule list read from the
        // registry.
        Assert.Equal(PROFILE_CONF_STATUS.TrafficRulesNullInArrayOfString, ConfigurationValidator.ValidateDeviceTrafficRulesEx(out trs, false));
    }

    [Fact]
    public void ActiveProfileIsSetByFriendlyName()
    {
        // Before any selection the active name is null and the connection name is an empty string.
        Assert.Null(Utilities.GetProfileFriendlyNames().Item2);
        Assert.Equal(string.Empty, Utilities.GetConnectionName(false));

        // The profile is picked by its FriendlyName in ProfileEndpointDetails.
        Assert.True(Utilities.SetActiveProfile("Home"));
        Assert.Equal("Home", Utilities.GetConnectionName(false));
        System.Tuple<System.Collections.Generic.List<string>, string> names = Utilities.GetProfileFriendlyNames();
        // The names come back in no asserted order, hence the sort.
        Assert.Equal(new[] { "Home", "Office" }, names.Item1.OrderBy(n => n));
        Assert.Equal("Home", names.Item2);

        // An unknown name returns false and leaves the earlier choice active.
        Assert.False(Utilities.SetActiveProfile("Nowhere"));
        Assert.Equal("Home", Utilities.GetConnectionName(false));
    }

    [Fact]
    public void DatabaseExportListsEveryCollection()
    {
        // This adds a third collection to the same database file.
        Store("EnrollmentSettings", new SimpleEnrollmentEntityResponseExt { DeviceUdid = "udid-1", UserName = "alice" });
        Utilities.SetActiveProfile("Office");
        string export = Utilities.ExportDatabaseInformation();
        // Each row is written as "Field: value" pairs joined by ", ".
        Assert.Contains("DeviceUdid: udid-1, UserName: alice", export);
        Assert.Contains("ProfileUuid: p-home, DeviceUdid: udid-1, TunnelConfigJson: " + Home, export);
        Assert.Contains("ProfileUuid: p-office, FriendlyName: Office", export);
        // SetActiveProfile stores the choice under the ActiveDeviceProfile key.
        Assert.Contains("Key: ActiveDeviceProfile, Value: p-office", export);
    }

    [Fact]
    public void DiagnosticsZipCollectsTheThreeFolders()
    {
        // On this Unix host backslashes are ordinary file-name characters. So this name, and the
        // two built from it, are single folders in the working folder, which is the current
        // directory.
        const string root = @"C:\ProgramData\Workspace ONE Tunnel";
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(root + @"\TunnelService");
        Directory.CreateDirectory(root + @"\TunnelUI");
        File.WriteAllText(Path.Combine(root, "crash.dmp"), "dump");
        File.WriteAllText(Path.Combine(root, "service.txt"), "log");
        // Its extension is not collected, so it must be missing from the archive.
        File.WriteAllText(Path.Combine(root, "skipped.bin"), "no");
        File.WriteAllText(Path.Combine(root + @"\TunnelService", "config.json"), "{}");
        File.WriteAllText(Path.Combine(root + @"\TunnelUI", "ui.log"), "ui");
        // A relative path, so it lands inside WorkDir.
        Directory.CreateDirectory("collected");

        Assert.True(Utilities.ZipIt(Path.Combine(WorkDir, "collected"), Path.Combine(WorkDir, "diagnostics.zip")));
        using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(WorkDir, "diagnostics.zip")))
        {
            // Entries are stored by bare file name, without their folder names.
            Assert.Equal(new[] { "config.json", "crash.dmp", "service.txt", "ui.log" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
        }
    }
}
