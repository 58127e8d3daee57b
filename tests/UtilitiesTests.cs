using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using VPNCommon;
using VPNUtils;
using WindowsFirewallHelper;
using Xunit;

public class UtilitiesTests : TestBase
{
    /// <summary>
    /// This lets a test plant a rule under a chosen name in the firewall stub's list.
    /// </summary>
    private class Rule : IFirewallRule
    {
        public string Name { get; set; }
    }

    [Fact]
    public void RelativeTimeLabelsFollowTheirBuckets()
    {
        Assert.Equal("JustNow", Utilities.ToRelativeDatetime(DateTime.Now));
        Assert.Equal("AMinuteAgo", Utilities.ToRelativeDatetime(DateTime.Now.AddSeconds(-90)));
        Assert.Equal("AHourAgo", Utilities.ToRelativeDatetime(DateTime.Now.AddMinutes(50)));
        Assert.Equal("Yesterday", Utilities.ToRelativeDatetime(DateTime.Now.AddHours(-30)));
        // 75 days gives a count of 2 in front of MonthsAgo, while the other buckets are fixed
        // words.
        Assert.Equal("2 MonthsAgo", Utilities.ToRelativeDatetime(DateTime.Now.AddDays(-75)));
        Assert.Equal("AYearAgo", Utilities.ToRelativeDatetime(DateTime.Now.AddDays(-400)));
    }

    [Fact]
    public void SafePathIsARootedExistingFolderWithoutShellCharacters()
    {
        Directory.CreateDirectory(Path.Combine(WorkDir, "a&b"));
        Assert.True(Utilities.IsSafePath(WorkDir));
        // The folder exists and is rooted, but the '&' in its name makes it fail.
        Assert.False(Utilities.IsSafePath(Path.Combine(WorkDir, "a&b")));
        Assert.False(Utilities.IsSafePath(Path.Combine(WorkDir, "missing")));
        Assert.False(Utilities.IsSafePath("relative"));
    }

    [Fact]
    public void PublicAppTypesAreMatchedByCase()
    {
        Assert.True(Utilities.IsPublicApp("UWP_APP"));
        // The check compares by exact case, so the lower-case "public" does not match.
        Assert.False(Utilities.IsPublicApp("public"));
    }

    [Fact]
    public void RegistryExportDumpsTheKeyTree()
    {
        string export = Path.Combine(WorkDir, "registry.txt");
        // The multi-string pieces are exported joined, as "<a></a>".
        SetDeviceValue("TunnelConfiguration", new[] { "<a>", "</a>" });
        SetValue(Util.UserProfileRegistryPath, "UserValue", "user");
        Utilities.ExportRegistry(export, Util.DeviceProfileRegistryPath);
        string text = File.ReadAllText(export);
        Assert.Contains("TunnelConfiguration = <a></a>", text);
        // The UserProfile subkey's value appears, so subkeys are walked too.
        Assert.Contains("UserValue = user", text);

        Utilities.ExportRegistry(Path.Combine(WorkDir, "none.txt"), @"SOFTWARE\Workspace ONE Tunnel\Missing");
        // A missing key writes no file at all.
        Assert.False(File.Exists(Path.Combine(WorkDir, "none.txt")));
    }

    [Fact]
    public void DeletingAFolderTreeRemovesEverything()
    {
        string dir = Path.Combine(WorkDir, "tree");
        Directory.CreateDirectory(Path.Combine(dir, "a", "b"));
        File.WriteAllText(Path.Combine(dir, "top.txt"), "x");
        File.WriteAllText(Path.Combine(dir, "a", "b", "deep.txt"), "x");
        Utilities.DeleteAllFilesAndDirectories(dir);
        // The top folder goes too, not just what is inside it.
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void ProcessPathIsFoundById()
    {
        Process self = Process.GetCurrentProcess();
        Assert.Equal(self.MainModule.FileName, Utilities.GetProcessFullPath(self.Id));
        // An unknown id gives an empty string rather than an exception.
        Assert.Equal(string.Empty, Utilities.GetProcessFullPath(-1));
    }

    [Fact]
    public void TunnelUiLaunchStatusReadsItsCommandLine()
    {
        Assert.Equal("NoProcessPresent", Utilities.GetTunnelUILaunchStatus());
        // Copying sleep under this name gives the process the name the status looks for.
        File.Copy("/bin/sleep", Path.Combine(WorkDir, "tunnelui.exe"));
        // exec -a makes the first command-line word "/minimized", the switch the status reads,
        // while the process keeps the copied file's name.
        Process ui = Process.Start(new ProcessStartInfo("bash", "-c \"exec -a '/minimized' ./tunnelui.exe 30\"") { UseShellExecute = false });
        try
        {
            string status = null;
            // bash starts the process in the background, so the status is polled up to 50 times,
            // 100 ms apart, about 5 seconds in all.
            for (int i = 0; i < 50 && status != "KeyPresent"; i++, Thread.Sleep(100))
            {
                status = Utilities.GetTunnelUILaunchStatus();
            }
            Assert.Equal("KeyPresent", status);
        }
        finally
        {
            // sleep would otherwise run on for 30 seconds after the test.
            ui.Kill();
        }
    }

    [Fact]
    public void PackageExecutablesAreFoundByFamilyName()
    {
        // This makes the package stub look for WindowsApps inside the working folder.
        Environment.SetEnvironmentVariable("ProgramFiles", WorkDir);
        // Split on '_', this name gives five parts, the fourth empty; the first and fifth make up
        // the family name asked for below.
        string package = Path.Combine(WorkDir, "WindowsApps", "Contoso.Tunnel_1.2.0.0_x64__8wekyb3d8bbwe");
        Directory.CreateDirectory(Path.Combine(package, "bin"));
        // Same publisher, different name, so it must not match.
        Directory.CreateDirectory(Path.Combine(WorkDir, "WindowsApps", "Contoso.Other_1.0.0.0_x64__8wekyb3d8bbwe"));
        File.WriteAllText(Path.Combine(package, "app.exe"), "");
        File.WriteAllText(Path.Combine(package, "bin", "helper.exe"), "");
        File.WriteAllText(Path.Combine(package, "bin", "library.dll"), "");

        // Only .exe files are returned, found in subfolders as well, and the .dll is left out.
        Assert.Equal(new[] { "app.exe", "helper.exe" }, Utilities.GetFullFilePathsFromPFN("Contoso.Tunnel_8wekyb3d8bbwe").Select(Path.GetFileName).OrderBy(n => n));
        Assert.Empty(Utilities.GetFullFilePathsFromPFN("Unknown_8wekyb3d8bbwe"));
    }

    [Fact]
    public void NetworkAdaptersAreEnabledThroughPowerShell()
    {
        Utilities.EnableNetworkAdapters();
        Assert.Contains("EnableNetworkAdapters Output [", Logged);
        // A failed PowerShell run would log its exception here.
        Assert.DoesNotContain("Exception", Logged);
    }

    [Fact]
    public void DnsServersAreExported()
    {
        string export = Path.Combine(WorkDir, "dns.txt");
        Utilities.ExportDnsClientServerAddressInfo(export);
        string text = File.ReadAllText(export);
        // Every nameserver of the host has to appear in the export.
        foreach (string server in File.ReadAllLines("/etc/resolv.conf").Where(l => l.StartsWith("nameserver")).Select(l => l.Split(' ')[1]))
        {
            Assert.Contains(server, text);
        }
    }

    [Fact]
    public void LockdownRuleIsAddedOnlyWhenAbsentAndRemoved()
    {
        // The script is copied to the fixed install path the code runs it from.
        PlaceScript("block_all_traffic_lockdown.ps1");
        Utilities.AddFirewallScript();
        Assert.Contains("AddFirewallScript Output [", Logged);

        Log.Clear();
        FirewallManager.Instance.Rules.Add(new Rule { Name = "WS1TunnelLockDownRule" });
        Utilities.AddFirewallScript();
        // Once the rule is present, the script is skipped and is not run again.
        Assert.Contains("Lockdown Firewall rule already present.", Logged);
        Assert.DoesNotContain("AddFirewallScript Output", Logged);

        Utilities.RemoveFireWallScript();
        // Removal empties the shared list, which keeps later tests from seeing the planted rule.
        Assert.Empty(FirewallManager.Instance.Rules);
    }

    [Fact]
    public void ShutdownScriptIsRegistered()
    {
        // TestBase only wipes the tunnel keys, so this key is deleted in the finally block below.
        const string scripts = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\Scripts";
        PlaceScript("add_shutdown_script_regedit.reg");
        try
        {
            Utilities.AddShutDownDisableNetworkAdaptersPowershellScript();
            Assert.Equal(@"C:\Windows\System32\GroupPolicy\Machine", GetValue(scripts + @"\Shutdown\0", "FileSysPath"));
            Assert.Contains("Disable-NetAdapter", (string)GetValue(scripts + @"\Shutdown\0\0", "Parameters"));
            Assert.Equal(0, GetValue(scripts + @"\Shutdown\0\0", "IsPowershell"));
        }
        finally
        {
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(scripts, false);
        }
    }

    [Fact]
    public void IpconfigAndRoutesAreExported()
    {
        Assert.True(Utilities.ExportIpconfigAllInformation(Path.Combine(WorkDir, "ipconfig.txt")));
        Assert.True(Utilities.ExportRoutePrintInformation(Path.Combine(WorkDir, "route.txt")));
        string ipconfig = File.ReadAllText(Path.Combine(WorkDir, "ipconfig.txt"));
        foreach (UnicastIPAddressInformation address in NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses))
        {
            Assert.Contains(address.Address.ToString(), ipconfig);
        }
        string routes = File.ReadAllText(Path.Combine(WorkDir, "route.txt"));
        // The first tab-separated column of each routing-table row, the interface name, must
        // appear in the export.
        Assert.All(File.ReadAllLines("/proc/net/route").Skip(1), route => Assert.Contains(route.Split('\t')[0], routes));

        string path = Environment.GetEnvironmentVariable("PATH");
        // With PATH reduced to the working folder no tool can be found, and both exports report
        // false rather than throwing.
        Environment.SetEnvironmentVariable("PATH", WorkDir);
        try
        {
            Assert.False(Utilities.ExportIpconfigAllInformation(Path.Combine(WorkDir, "none.txt")));
            Assert.False(Utilities.ExportRoutePrintInformation(Path.Combine(WorkDir, "none.txt")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
