/*
 * Checks that configuration is migrated from the old tunnel registry key into the current device
 * key. The normal path runs only when old configuration exists and no current configuration does.
 * It copies the whole key tree, including the UserProfile subkey, then the UDID, and renames the
 * DBKey\vmwTunnelSecure subkey to TunnelSecure. The forced path overwrites the current values of
 * the device and user keys but copies no UDID.
 */
using Microsoft.Win32;
using VPNCommon;
using VPNUtils;
using Xunit;

/// <summary>
/// The copies are made by the cmd.exe stand-in, in a process of its own, on this machine's registry.
/// </summary>
public class MigrationTests : TestBase
{
    private const string DeviceKey = Util.DeviceProfileRegistryPath;

    private static void WriteOldConfiguration()
    {
        // Multi-string values, a UDID subkey and a binary value cover each kind the migration must
        // carry across.
        SetValue(OldTunnelKey, "TunnelConfiguration", new[] { "<TunnelConfiguration>old</TunnelConfiguration>" });
        SetValue(OldTunnelKey + @"\UserProfile", "TunnelConfiguration", new[] { "<TunnelConfiguration>user</TunnelConfiguration>" });
        SetValue(OldTunnelKey + @"\DeviceUdid", "DeviceUDID", "udid-old");
        SetValue(OldTunnelKey + @"\DBKey\vmwTunnelSecure", "Secret", new byte[] { 1, 2, 3 });
    }

    [Fact]
    public void NormalPathCopiesTheTreeThenTheUdidAndRenamesTheDatabaseKey()
    {
        WriteOldConfiguration();
        Utilities.MigrateRegistryInformation();

        Assert.Equal(new[] { "<TunnelConfiguration>old</TunnelConfiguration>" }, GetValue(DeviceKey, "TunnelConfiguration"));
        Assert.Equal(new[] { "<TunnelConfiguration>user</TunnelConfiguration>" }, GetValue(DeviceKey + @"\UserProfile", "TunnelConfiguration"));
        Assert.Equal("udid-old", Util.GetDeviceUdid());
        // The binary value arrives under the renamed subkey.
        Assert.Equal(new byte[] { 1, 2, 3 }, GetValue(DeviceKey + @"\DBKey\TunnelSecure", "Secret"));
        // The old name is not left behind.
        Assert.Null(Registry.LocalMachine.OpenSubKey(DeviceKey + @"\DBKey\vmwTunnelSecure"));
    }

    [Fact]
    public void ForcedPathCopiesTheValuesOfTheDeviceAndUserKeys()
    {
        WriteOldConfiguration();
        // A current value already exists, and the forced path overwrites it.
        SetValue(DeviceKey, "TunnelConfiguration", new[] { "current" });
        Utilities.MigrateRegistryInformation(true);

        Assert.Equal(new[] { "<TunnelConfiguration>old</TunnelConfiguration>" }, GetValue(DeviceKey, "TunnelConfiguration"));
        Assert.Equal(new[] { "<TunnelConfiguration>user</TunnelConfiguration>" }, GetValue(DeviceKey + @"\UserProfile", "TunnelConfiguration"));
        // The forced path leaves the UDID alone.
        Assert.Null(Util.GetDeviceUdid());
    }

    [Fact]
    public void NothingIsMigratedWithoutAnOldConfigurationOrWithACurrentOne()
    {
        Utilities.MigrateRegistryInformation();
        Utilities.MigrateRegistryInformation(true);
        // Without an old key, neither mode creates the device key.
        Assert.Null(Registry.LocalMachine.OpenSubKey(DeviceKey));

        WriteOldConfiguration();
        SetValue(DeviceKey, "TunnelConfiguration", new[] { "current" });
        Utilities.MigrateRegistryInformation();
        // With current configuration present, the normal path changes nothing, the UDID included.
        Assert.Equal(new[] { "current" }, GetValue(DeviceKey, "TunnelConfiguration"));
        Assert.Null(Util.GetDeviceUdid());
    }

    [Fact]
    public void UdidIsCopiedOnlyWhenNoneIsThere()
    {
        WriteOldConfiguration();
        // With no UDID in place, the old one is copied.
        Utilities.HandleDeviceUdidRegKey();
        Assert.Equal("udid-old", Util.GetDeviceUdid());

        SetValue(DeviceKey + @"\DeviceUdid", "DeviceUDID", "udid-current");
        Utilities.HandleDeviceUdidRegKey();
        // An existing UDID is kept.
        Assert.Equal("udid-current", Util.GetDeviceUdid());
    }
}
