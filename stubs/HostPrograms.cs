// Stand-ins for the Windows programs that Utilities starts, which this machine lacks. This one program is
// copied as cmd.exe, powershell.exe, ipconfig.exe and route.exe, and does what Utilities asks of each on this
// machine: reg copy and regedit imports on its registry (HKLM only), its DNS servers, addresses and routes.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WindowsStandIns
{
    public static class HostPrograms
    {
        public static int Main(string[] args)
        {
            switch (Path.GetFileName(Assembly.GetEntryAssembly().Location).ToLowerInvariant())
            {
                case "cmd.exe":
                    // args[0] is not checked, so /k or any other switch is handled like /c here,
                    // whereas cmd.exe with /k keeps the shell open after the command.
                    return Cmd(args);
                case "powershell.exe":
                    return PowerShell(args);
                case "ipconfig.exe":
                    // Arguments such as /all or /flushdns are ignored here: the same listing is
                    // printed and no DNS cache is flushed, unlike ipconfig.
                    return Ipconfig();
                case "route.exe":
                    // Any arguments, such as route add or route delete, only print the table here
                    // and change no route, unlike route.exe.
                    return RoutePrint();
                default:
                    Console.Error.WriteLine("Copy this program as cmd.exe, powershell.exe, ipconfig.exe or route.exe.");
                    return 1;
            }
        }

        /// <summary>
        /// /c reg copy SRC DST [/s] /f, and /c regedit.exe /s FILE.
        /// </summary>
        private static int Cmd(string[] args)
        {
            if (args.Length >= 5 && args[1].Equals("reg", StringComparison.OrdinalIgnoreCase) && args[2].Equals("copy", StringComparison.OrdinalIgnoreCase))
            {
                using (RegistryKey source = Registry.LocalMachine.OpenSubKey(LocalMachinePath(args[3])))
                {
                    if (source == null)
                    {
                        Console.Error.WriteLine("ERROR: The system was unable to find the specified registry key or value.");
                        return 1;
                    }
                    using (RegistryKey destination = Registry.LocalMachine.CreateSubKey(LocalMachinePath(args[4])))
                    {
                        // /f is never looked for, so the copy always overwrites existing
                        // destination values without asking, whereas reg copy prompts before
                        // overwriting unless /f is given.
                        CopyKey(source, destination, args.Skip(5).Contains("/s", StringComparer.OrdinalIgnoreCase));
                    }
                }
                Console.WriteLine("The operation completed successfully.");
                return 0;
            }
            if (args.Length >= 4 && args[1].Equals("regedit.exe", StringComparison.OrdinalIgnoreCase))
            {
                ImportRegFile(args[3]);
                return 0;
            }
            Console.Error.WriteLine("'{0}' is not recognized as an internal or external command.", string.Join(" ", args.Skip(1)));
            return 1;
        }

        private static string LocalMachinePath(string key)
        {
            return Regex.Replace(key, @"^(HKLM|HKEY_LOCAL_MACHINE)\\", string.Empty, RegexOptions.IgnoreCase);
        }

        private static void CopyKey(RegistryKey source, RegistryKey destination, bool subKeys)
        {
            foreach (string name in source.GetValueNames())
            {
                destination.SetValue(name, source.GetValue(name), source.GetValueKind(name));
            }
            if (!subKeys)
            {
                return;
            }
            foreach (string name in source.GetSubKeyNames())
            {
                using (RegistryKey sourceSubKey = source.OpenSubKey(name))
                using (RegistryKey destinationSubKey = destination.CreateSubKey(name))
                {
                    CopyKey(sourceSubKey, destinationSubKey, true);
                }
            }
        }

        /// <summary>
        /// Imports the [key] sections of a .reg file with their "name"="string" and "name"=dword:hex values.
        /// </summary>
        private static void ImportRegFile(string path)
        {
            RegistryKey key = null;
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                Match value = Regex.Match(line, @"^""((?:[^""\\]|\\.)*)""=(?:dword:([0-9a-fA-F]{8})|""((?:[^""\\]|\\.)*)"")$");
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    key?.Dispose();
                    key = Registry.LocalMachine.CreateSubKey(LocalMachinePath(line.Substring(1, line.Length - 2)));
                }
                else if (key != null && value.Success)
                {
                    string name = Regex.Replace(value.Groups[1].Value, @"\\(.)", "$1");
                    if (value.Groups[2].Success)
                    {
                        key.SetValue(name, Convert.ToInt32(value.Groups[2].Value, 16), RegistryValueKind.DWord);
                    }
                    else
                    {
                        key.SetValue(name, Regex.Replace(value.Groups[3].Value, @"\\(.)", "$1"));
                    }
                }
            }
            key?.Dispose();
        }

        /// <summary>
        /// Prints the DNS servers for Get-DnsClientServerAddress; anything else it is asked does nothing here.
        /// </summary>
        private static int PowerShell(string[] args)
        {
            if (args.Contains("Get-DnsClientServerAddress", StringComparer.OrdinalIgnoreCase))
            {
                Console.WriteLine("{0,-30} {1,-6} {2,-14} {3}", "InterfaceAlias", "Index", "AddressFamily", "ServerAddresses");
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    foreach (var family in properties.DnsAddresses.GroupBy(address => address.AddressFamily))
                    {
                        Console.WriteLine("{0,-30} {1,-6} {2,-14} {{{3}}}", adapter.Name, properties.GetIPv4Properties()?.Index, family.Key, string.Join(", ", family));
                    }
                }
            }
            return 0;
        }

        private static int Ipconfig()
        {
            Console.WriteLine("Windows IP Configuration");
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                Console.WriteLine();
                Console.WriteLine("{0} adapter {1}:", adapter.NetworkInterfaceType, adapter.Name);
                Console.WriteLine("   Physical Address. . . . . . . . . : {0}", adapter.GetPhysicalAddress());
                foreach (UnicastIPAddressInformation address in properties.UnicastAddresses)
                {
                    Console.WriteLine("   IP Address. . . . . . . . . . . . : {0}", address.Address);
                    Console.WriteLine("   Subnet Mask . . . . . . . . . . . : {0}", address.IPv4Mask);
                }
                foreach (GatewayIPAddressInformation gateway in properties.GatewayAddresses)
                {
                    Console.WriteLine("   Default Gateway . . . . . . . . . : {0}", gateway.Address);
                }
                foreach (IPAddress server in properties.DnsAddresses)
                {
                    Console.WriteLine("   DNS Servers . . . . . . . . . . . : {0}", server);
                }
            }
            return 0;
        }

        /// <summary>
        /// The IPv4 route table from /proc/net/route, whose addresses are hex in network byte order.
        /// </summary>
        private static int RoutePrint()
        {
            Console.WriteLine("IPv4 Route Table");
            Console.WriteLine("{0,-18} {1,-18} {2,-18} {3,-12} {4}", "Network Destination", "Netmask", "Gateway", "Interface", "Metric");
            foreach (string[] route in File.ReadAllLines("/proc/net/route").Skip(1).Select(line => line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)))
            {
                // The Interface column shows the Linux interface name, where route print shows the
                // interface's IP address.
                Console.WriteLine("{0,-18} {1,-18} {2,-18} {3,-12} {4}", Address(route[1]), Address(route[7]), Address(route[2]), route[0], route[6]);
            }
            return 0;
        }

        private static IPAddress Address(string hex)
        {
            return new IPAddress(Convert.ToUInt32(hex, 16));
        }
    }
}
