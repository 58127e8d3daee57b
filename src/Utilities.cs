/*
 * Gathers host and tunnel-client state and applies a few system changes. It resolves process paths
 * through WMI, reads the active tunnel profile from LiteDB and maps its JSON payload into profile
 * sections, and migrates settings from an older registry hive into the current one. It also runs
 * cmd, PowerShell, regedit, ipconfig and route to enable adapters, manage a lockdown firewall rule
 * or export diagnostics. ZipIt ties the exports together: it writes a text dump of the database,
 * copies files from fixed ProgramData folders into a staging folder and zips that folder. Most
 * methods catch every exception, log it and return a neutral value (empty string, null, false or
 * nothing), so callers learn of failures mainly through the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using System.Text;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using TunnelClient.Entity.LiteDb;
using TunnelClient.Entity.LiteDB;
using TunnelClient.Storage.DBHelper;
using VPNCommon;
using Enrollment.Entity;
using System.Text.RegularExpressions;
using TunnelClient.Entity;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using WindowsFirewallHelper;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics.Eventing.Reader;
using System.Security.AccessControl;

namespace VPNUtils
{
    /// <summary>
    /// Stateless static helpers; the only shared field is the logger, so any method can be called
    /// from any thread without setup, apart from the LiteDB and registry state it reads.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// One logger instance shared by every method here; labels passed to it are just the method
        /// names used in log lines.
        /// </summary>
        private static readonly Log4Net Log = Log4Net.GetLogger();

        /// <summary>
        /// Time units in seconds, used only by ToRelativeDatetime to compare against
        /// TimeSpan.TotalSeconds.
        /// </summary>
        private const int Second = 1;
        private const int Minute = 60;
        private const int Hour = 60 * Minute;
        private const int Day = 24 * Hour;
        /// <summary>
        /// A month is a fixed 30 days (2,592,000 s), so 12 * Month is 360 days rather than a
        /// calendar year.
        /// </summary>
        private const int Month = 30 * Day;

        /// <summary>
        /// Returns the executable path for a process id from Win32_Process. Any failure or empty
        /// result falls through to GetProcessFullPathV2, which looks the id up among services
        /// instead.
        /// </summary>
        public static string GetProcessFullPath(int processId)
        {
            string processExePath = string.Empty;
            try
            {
                // The id is an int, so the query text holds only the digits of the number; one
                // running process has at most one row for a given id.
                string wmiQuery = "SELECT ExecutablePath FROM Win32_Process WHERE ProcessId = " + processId;
                using (var searcher = new ManagementObjectSearcher(wmiQuery))
                using (ManagementObjectCollection retObjectCollection = searcher.Get())
                {
                    // First() throws when no process matches, and ToString() throws when
                    // ExecutablePath is null; both land in the catch with the path still empty,
                    // which then triggers the fallback below.
                    processExePath = retObjectCollection.Cast<ManagementObject>().Select(mo => mo["ExecutablePath"]).First().ToString();
                }
            }
            catch (Exception ee)
            {
                Log.TraceLog("GetProcessFullPath", ee.Message);
            }
            // The fallback call has its own guard so that a failure there still returns the empty
            // path instead of throwing.
            try
            {
                // Incase of running on XP OS, process path may be empty, we may need to query using WMI_Service
                if (string.IsNullOrEmpty(processExePath))
                {
                    Log.DebugLog("GetProcessFullPath returned empty. Trying with fallback method.");
                    // The fallback result is returned as-is, so an empty string here means both
                    // lookups failed.
                    return GetProcessFullPathV2(processId);
                }
            }
            catch (Exception ee)
            {
                Log.TraceLog("GetProcessFullPath", ee.Message);
            }
            return processExePath;
        }

        /// <summary>
        /// Finds the path of the service hosted by the given process id through
        /// Win32_Service.PathName. When one process hosts several services, First() takes whichever
        /// row WMI returns first.
        /// </summary>
        public static string GetProcessFullPathV2(int processId)
        {
            string processExePath = string.Empty;
            try
            {
                string wmiQuery = "SELECT PathName FROM Win32_Service Where ProcessID = " + processId;
                using (var searcher = new ManagementObjectSearcher(wmiQuery))
                using (ManagementObjectCollection retObjectCollection = searcher.Get())
                {
                    // Same failure pattern as the primary lookup: no matching service, or a null
                    // PathName, throws and leaves the result empty.
                    processExePath = retObjectCollection.Cast<ManagementObject>().Select(mo => mo["PathName"]).First().ToString();
                    if (!string.IsNullOrEmpty(processExePath))
                    {
                        // Only the quote characters are removed. For example,
                        // "\"C:\\Svc\\svc.exe\" -k" becomes C:\Svc\svc.exe -k, so any arguments
                        // after the path stay in the result.
                        processExePath = processExePath.Replace("\"", string.Empty);
                    }
                }
            }
            catch (Exception ee)
            {
                Log.TraceLog("GetProcessFullPathV2", ee.Message);
            }
            // Logged on every path, including failure, where the bracketed path is empty.
            Log.DebugLog("GetProcessFullPathV2: Process path [{0}] for process id {1}", processExePath, processId);
            return processExePath;
        }

        /// <summary>
        /// Turns a timestamp into a coarse relative label. Duration() below means a future time falls
        /// into the same bucket as a past time at the same distance.
        /// </summary>
        public static string ToRelativeDatetime(DateTime dateTime)
        {
            // Subtracting raw ticks ignores DateTimeKind, so the input is compared as if it were
            // local time.
            TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - dateTime.Ticks).Duration();
            // Every check below uses this total in seconds, while the returned numbers come from
            // the TimeSpan components (Seconds, Minutes, Hours, Days).
            double delta = elapsed.TotalSeconds;

            // Buckets are tested smallest first, so each branch is reached only when every smaller
            // threshold has failed. For example, 100 minutes is 6000 s: it is not below 5400 (90
            // min) but is below 86400, so elapsed.Hours = 1 gives "1 HoursAgo".
            if (delta < 1 * Second)
            {
                return "JustNow";
            }
            if (delta < 1 * Minute)
            {
                // Delta is in [1, 60), so Seconds equals the whole seconds; 1.7 s gives Seconds =
                // 1 and "ASecondAgo".
                return elapsed.Seconds == 1 ? "ASecondAgo" : elapsed.Seconds + " SecondsAgo";
            }
            if (delta < 2 * Minute)
            {
                return "AMinuteAgo";
            }
            if (delta < 45 * Minute)
            {
                // Covers 2 to 44 whole minutes.
                return elapsed.Minutes + " MinutesAgo";
            }
            if (delta < 90 * Minute)
            {
                // 45 to 89 minutes all map to one label.
                return "AHourAgo";
            }
            if (delta < 24 * Hour)
            {
                // Hours ranges from 1 to 23 here, because anything under 90 minutes was already
                // handled.
                return elapsed.Hours + " HoursAgo";
            }
            if (delta < 48 * Hour)
            {
                return "Yesterday";
            }
            if (delta < 30 * Day)
            {
                // Covers 2 to 29 whole days.
                return elapsed.Days + " DaysAgo";
            }
            if (delta < 12 * Month)
            {
                // Days runs from 30 to 359 here, so months is 1 to 11. Exactly one month (30 to 59
                // days) returns "AMonthAgo".
                int months = Convert.ToInt32(Math.Floor((double)elapsed.Days / 30));
                return months > 1 ? months + " MonthsAgo" : "AMonthAgo";
            }

            // Reached from 360 days. Days 360 to 364 floor to 0 and 365 to 729 floor to 1, and
            // both give "AYearAgo"; 730 days gives "2 YearsAgo".
            int years = Convert.ToInt32(Math.Floor((double)elapsed.Days / 365));
            return years > 1 ? years + " YearsAgo" : "AYearAgo";
        }

        /// <summary>
        /// Checks the command line of the running tunnelui.exe process.
        /// Table : Win32_Process.CommandLine where Name='tunnelui.exe'
        /// </summary>
        /// <returns>
        /// On failure or with no such process - "NoProcessPresent". <br />
        /// if cmdline is empty or has tunnelui.exe - "NoKeyFound". <br />
        /// otherwise - "KeyPresent". <br />
        /// </returns>
        public static string GetTunnelUILaunchStatus()
        {
            // Default result, returned unchanged when the query finds no process or anything
            // throws.
            string launchStatus = "NoProcessPresent";
            string commandLineParameters = string.Empty;
            try
            {
                string wmiQuery = "SELECT CommandLine FROM Win32_Process WHERE Name = \"tunnelui.exe\"";
                using (var searcher = new ManagementObjectSearcher(wmiQuery))
                using (ManagementObjectCollection retObjectCollection = searcher.Get())
                {
                    // Count enumerates the WMI result; an empty result returns before any command
                    // line is read.
                    if (retObjectCollection.Count == 0)
                    {
                        return launchStatus;
                    }
                    // Only the first tunnelui.exe process WMI returns is inspected. The cast
                    // yields null when CommandLine is not readable.
                    commandLineParameters = (string)retObjectCollection.Cast<ManagementObject>().Select(mo => mo["CommandLine"]).FirstOrDefault();
                    Log.DebugLog("GetTunnelUILaunchStatus:: Cmd line params [{0}]", commandLineParameters);
                }
                // Any command line that contains the executable name itself yields "NoKeyFound";
                // only a non-blank line that lacks the name yields "KeyPresent".
                if (commandLineParameters == null || string.IsNullOrWhiteSpace(commandLineParameters) || commandLineParameters.IndexOf("tunnelui.exe", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    launchStatus = "NoKeyFound";
                }
                else
                {
                    launchStatus = "KeyPresent";
                }
                Log.DebugLog("GetTunnelUILaunchStatus:: Process launched with {0}", launchStatus);
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "GetTunnelUILaunchStatus");
            }
            // Stays "NoProcessPresent" when the WMI query throws or finds no tunnelui.exe process.
            return launchStatus;
        }

        /// <summary>
        /// Resolves a package family name to installed packages and collects every .exe under each
        /// package's install folder, searching all subdirectories.
        /// </summary>
        public static List<string> GetFullFilePathsFromPFN(string pFN)
        {
            List<string> exeFilePaths = new List<string>();
            try
            {
                PackageManager pm = new PackageManager();
                // Several packages can share one family name (for example different versions or
                // architectures), and all of their executables are collected.
                foreach (Package p in pm.FindPackages(pFN))
                {
                    foreach (var exeFilePath in Directory.GetFiles(p.InstalledLocation.Path, "*.exe", SearchOption.AllDirectories))
                    {
                        exeFilePaths.Add(exeFilePath);
                    }
                }
            }
            catch (Exception ee)
            {
                // On an exception, the list still holds the paths gathered before the failure, so
                // a partial list can be returned.
                Log.LogException(ee, "GetFullFilePathsFromPFN "+pFN);
            }
            return exeFilePaths;
        }

        /// <summary>
        /// Dumps an HKLM subkey and all its subkeys as text into exportPath, overwriting any
        /// existing file. A missing key writes nothing.
        /// </summary>
        public static void ExportRegistry(string exportPath, string registryPath)
        {
            try
            {
                // The key is opened writable, which needs write access to it; a denial throws and
                // is logged by the catch below.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(registryPath, true))
                {
                    if (rk == null)
                    {
                        Log.WarnLog("Key {0} not present to export", registryPath);
                        return;
                    }
                    StringBuilder sb = new StringBuilder();
                    // GetSubKeyInfo fills the builder depth first and returns its whole contents
                    // as one string.
                    string data = GetSubKeyInfo(registryPath, rk, sb);
                    File.WriteAllText(exportPath, data);
                    rk.Close();
                }
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "ExportRegistry");
            }
            return;
        }

        /// <summary>
        /// Accepts only a rooted path to an existing directory that contains no invalid path
        /// characters and none of &lt; &gt; | &amp; ; `. For example, C:\Logs (existing) is
        /// accepted, Logs is rejected as not rooted, and C:\a&amp;b is rejected for the ampersand
        /// even if it exists.
        /// </summary>
        public static bool IsSafePath(string inputPath)
        {
            if (String.IsNullOrWhiteSpace(inputPath))
                return false;

            try
            {
                // The rooted check runs first, so relative input never reaches GetFullPath and is
                // never resolved against the current directory.
                if (!Path.IsPathRooted(inputPath))
                    return false;

                if (!Directory.Exists(Path.GetFullPath(inputPath)))
                    return false;

                // The characters are escaped and wrapped in a character class, so one match
                // anywhere in the input rejects it.
                string invalidChars = new string(Path.GetInvalidPathChars()) + "<>|&;`";
                if (Regex.IsMatch(inputPath, "[" + Regex.Escape(invalidChars) + "]"))
                    return false;
                
                return true;
            }
            catch (Exception ee)
            {
                // A malformed path that makes GetFullPath throw is treated as rejected.
                Log.LogException(ee, "IsSafePath");
                return false;
            }
        }

        /// <summary>
        /// Builds a support bundle: writes a database dump next to the other root-folder files,
        /// copies root .dmp and .txt files plus every file from the service and UI folders flat
        /// into sourcepath, then zips sourcepath to exportPath.
        /// </summary>
        public static bool ZipIt(string sourcepath, string exportPath)
        {
            try
            {
                var jsonConfigFolderPath = @"C:\ProgramData\Workspace ONE Tunnel\TunnelService";
                var debugFileFolderPath = @"C:\ProgramData\Workspace ONE Tunnel\TunnelUI";
                try
                {
                    // The dump is written before the root folder is enumerated, so
                    // LiteDatabase.txt is picked up by the .txt copy below. A failed dump is only
                    // logged and the bundle is built without it.
                    var liteDbStr = ExportDatabaseInformation();
                    File.WriteAllText(@"C:\ProgramData\Workspace ONE Tunnel\LiteDatabase.txt", liteDbStr);
                }
                catch (Exception ee)
                {
                    Log.LogException(ee, "ZipIt LiteDatabase");
                }

                // Only the top level of the folder is searched. EndsWith here is case-sensitive,
                // so ".TXT" files are not matched.
                foreach (var file in Directory.EnumerateFiles(@"C:\ProgramData\Workspace ONE Tunnel", "*.*").Where(s => s.EndsWith(".dmp") || s.EndsWith(".txt")))
                {
                    // The destination is formed by swapping the folder prefix for sourcepath. For
                    // example, <root>\LiteDatabase.txt becomes sourcepath\LiteDatabase.txt, and
                    // existing files are overwritten.
                    File.Copy(file, file.Replace(@"C:\ProgramData\Workspace ONE Tunnel", sourcepath), true);
                }
                
                // Files from the later folders overwrite same-named files copied earlier, because
                // every copy uses overwrite.
                foreach (var file in Directory.EnumerateFiles(jsonConfigFolderPath, "*.*"))
                {
                    File.Copy(file, file.Replace(jsonConfigFolderPath, sourcepath), true);
                }
                foreach (var file in Directory.EnumerateFiles(debugFileFolderPath, "*.*"))
                {
                    File.Copy(file, file.Replace(debugFileFolderPath, sourcepath), true);
                }
                // CreateFromDirectory throws if exportPath already exists; that exception is
                // caught below and no zip is produced.
                ZipFile.CreateFromDirectory(sourcepath, exportPath);
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "ZipIt");
            }
            return true;
        }

        /// <summary>
        /// Loads the active tunnel entity for the user or device profile, deserializes its
        /// TunnelConfigJson into TunnelPaylodRoot, maps it with JsonToXMLProfileAdapter and returns
        /// only the TrafficRules section. It returns null when there is no entity, no mapped
        /// profile, or an exception.
        /// </summary>
        public static TrafficRules LoadTrafficRulesFromLiteDb(bool userProfile)
        {
            try
            {
                LiteDbHelper liteDb = LiteDbHelper.Instance;
                Log.TraceLog("LoadTrafficRulesFromLiteDb started.");
                TunnelConfigurationEntity tunnelEntity = liteDb.GetActiveTunnelConfigEntityByUserProfile(userProfile);
                if(tunnelEntity == null)
                {
                    Log.TraceLog("Litedb returned null tunnelConfig.");
                    return null;
                }
                string jsonInputString = tunnelEntity.TunnelConfigJson;
                // A null or malformed JSON string throws here and ends in the catch, which returns
                // null.
                TunnelClient.Entity.TunnelPaylodRoot tunnelPaylodRoot = JsonConvert.DeserializeObject<TunnelClient.Entity.TunnelPaylodRoot>(jsonInputString);
                
                // The device UDID stored on the entity is passed to the mapping, so the result
                // depends on the entity as well as its JSON.
                ProfileConfiguration profile = JsonToXMLProfileAdapter.GetProfileXMLFromTunnelPayload(tunnelPaylodRoot, tunnelEntity.DeviceUdid);
                Log.TraceLog("LoadTrafficRulesFromLiteDb completed.");
                return profile?.TrafficRules;
            }
            catch (Exception ee)
            {
                Log.TraceLog("LoadTrafficRulesFromLiteDb {0}", ee);
                return null;
            }
        }

        /// <summary>
        /// Pass-through to the LiteDB helper; the tuple's contents are defined there, and null is
        /// returned when the call throws.
        /// </summary>
        public static Tuple<List<string>, string> GetProfileFriendlyNames()
        {
            try
            {
                LiteDbHelper liteDb = LiteDbHelper.Instance;
                Log.TraceLog("GetProfileFriendlyNames started.");
                return liteDb.GetAllProfileEndpointFriendlyNames();
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "GetProfileFriendlyNames");
                return null;
            }
        }

        /// <summary>
        /// Never returns null: a missing configuration or a null ConnectionName both become an
        /// empty string. The loader catches its own errors, so this method does not throw from
        /// loading.
        /// </summary>
        public static string GetConnectionName(bool isUserProfile)
        {
            TunnelConfiguration connConfig = LoadTunnelConfigurationFromLiteDb(isUserProfile);

            if (connConfig == null)
            {
                return string.Empty;
            }

            return connConfig.ConnectionName ?? string.Empty;
        }

        /// <summary>
        /// Resolves the friendly name to a profile UUID, then saves it as active for the current
        /// login state and device UDID. Any exception returns false.
        /// </summary>
        public static bool SetActiveProfile(string profileFriendlyName)
        {
            try
            {
                LiteDbHelper liteDb = LiteDbHelper.Instance;
                Log.DebugLog("SetActiveProfile via UI started for {0}.", profileFriendlyName);
                Configuration config = Configuration.GetInstance();
                string profileUuid = liteDb.GetProfileUuidByFriendlyName(profileFriendlyName);
                // The user-profile flag comes from Util.IsUserLoggedIn() at call time, not from
                // the caller, so the same name can be saved against different profile types
                // depending on who is signed in.
                return liteDb.SaveActiveProfile(profileUuid, Util.IsUserLoggedIn(), config.GetDeviceUdid());
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "SetActiveProfile");
                return false;
            }
        }

        /// <summary>
        /// Same load, deserialize and map sequence as LoadTrafficRulesFromLiteDb, returning the
        /// CustomConfiguration section. Each call re-reads and re-parses the entity, so loading
        /// several sections repeats the work.
        /// </summary>
        public static CustomConfiguration LoadCustomConfigurationFromLiteDb(bool userProfile)
        {
            try
            {
                LiteDbHelper liteDb = LiteDbHelper.Instance;
                Log.TraceLog("LoadCustomConfigurationFromLiteDb started.");
                TunnelConfigurationEntity tunnelEntity = liteDb.GetActiveTunnelConfigEntityByUserProfile(userProfile);
                if (tunnelEntity == null)
                {
                    Log.TraceLog("Litedb returned null tunnelConfig.");
                    return null;
                }
                string jsonInputString = tunnelEntity.TunnelConfigJson;
                TunnelClient.Entity.TunnelPaylodRoot tunnelPaylodRoot = JsonConvert.DeserializeObject<TunnelClient.Entity.TunnelPaylodRoot>(jsonInputString);

                ProfileConfiguration profile = JsonToXMLProfileAdapter.GetProfileXMLFromTunnelPayload(tunnelPaylodRoot, tunnelEntity.DeviceUdid);
                Log.TraceLog("LoadCustomConfigurationFromLiteDb completed.");
                return profile?.CustomConfiguration;
            }
            catch (Exception ee)
            {
                Log.TraceLog("LoadCustomConfigurationFromLiteDb {0}", ee);
                return null;
            }
        }

        /// <summary>
        /// Same load, deserialize and map sequence, returning the TunnelConfiguration section;
        /// GetConnectionName builds on this method.
        /// </summary>
        public static TunnelConfiguration LoadTunnelConfigurationFromLiteDb(bool userProfile)
        {
            try
            {
                LiteDbHelper liteDb = LiteDbHelper.Instance;
                Log.TraceLog("LoadTunnelConfigurationFromLiteDb started.");
                TunnelConfigurationEntity tunnelEntity = liteDb.GetActiveTunnelConfigEntityByUserProfile(userProfile);
                if (tunnelEntity == null)
                {
                    Log.TraceLog("Litedb returned null tunnelConfig.");
                    return null;
                }
                string jsonInputString = tunnelEntity.TunnelConfigJson;
                TunnelClient.Entity.TunnelPaylodRoot tunnelPaylodRoot = JsonConvert.DeserializeObject<TunnelClient.Entity.TunnelPaylodRoot>(jsonInputString);

                ProfileConfiguration profile = JsonToXMLProfileAdapter.GetProfileXMLFromTunnelPayload(tunnelPaylodRoot, tunnelEntity.DeviceUdid);
                Log.TraceLog("LoadTunnelConfigurationFromLiteDb completed.");
                return profile?.TunnelConfiguration;
            }
            catch (Exception ee)
            {
                Log.TraceLog("LoadTunnelConfigurationFromLiteDb {0}", ee);
                return null;
            }
        }

        /// <summary>
        /// Differs from the other loaders: it maps with GetAuthenticationDetails and passes the
        /// active profile id from LiteDB instead of the entity's device UDID.
        /// </summary>
        public static AuthenticationDetails LoadAuthenticationDetailsFromLiteDb(bool userProfile)
        {
            try
            {
                LiteDbHelper liteDb = LiteDbHelper.Instance;
                Log.TraceLog("LoadAuthenticationDetailsFromLiteDb started.");
                TunnelConfigurationEntity tunnelEntity = liteDb.GetActiveTunnelConfigEntityByUserProfile(userProfile);
                if (tunnelEntity == null)
                {
                    Log.TraceLog("Litedb returned null tunnelConfig.");
                    return null;
                }
                string jsonInputString = tunnelEntity.TunnelConfigJson;
                TunnelClient.Entity.TunnelPaylodRoot tunnelPaylodRoot = JsonConvert.DeserializeObject<TunnelClient.Entity.TunnelPaylodRoot>(jsonInputString);
                // A second LiteDB read, separate from the entity lookup above, that fetches the
                // active profile for the same profile type.
                string activeProfile = liteDb.GetActiveProfile(userProfile);

                AuthenticationDetails profile = JsonToXMLProfileAdapter.GetAuthenticationDetails(tunnelPaylodRoot, activeProfile);
                Log.TraceLog("LoadAuthenticationDetailsFromLiteDb completed.");
                return profile;
            }
            catch(Exception ee)
            {
                Log.TraceLog("LoadTunnelConfigurationFromLiteDb {0}", ee);
                return null;
            }
        }

        /// <summary>
        /// Case-sensitive substring test against four uppercase tokens. For example, "MODERN_APP"
        /// returns true and "Win32" returns false. A null appType throws, because nothing here
        /// catches.
        /// </summary>
        public static bool IsPublicApp(string appType)
        {
            if (appType.Contains("PUBLIC") || appType.Contains("UWP") || appType.Contains("MODERN") || appType.Contains("METRO"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// During launch we will migrate the information from EvteTo hive to Renvivan. If tunnel config entry is present then skip.
        /// This will help us for the steady state.
        /// </summary>
        public static void MigrateRegistryInformation(bool forceUpdate = false)
        {
            try
            {
                // Without forceUpdate, migration runs only when the current hive has no
                // TunnelConfiguration yet.
                if(!forceUpdate && Util.FetchConfigurationFromDeviceProfileRegistry("TunnelConfiguration", null, typeof(string[])) != null)
                {
                    Log.DebugLog("MigrateRegistryInformation tunnel config already present");
                    return;
                }
                // The forced path copies the old root key's own values (reg copy without /s does
                // not descend into subkeys), then copies the UserProfile subkey in a second call.
                // It does not run the DeviceUdid or database key handlers.
                if (forceUpdate)
                {
                    string oldTunnelRegistry = "SOFTWARE\\EvteTo, Inc.\\EvteTo Tunnel";
                    if (Util.FetchConfigurationFromRegistry(oldTunnelRegistry, "TunnelConfiguration", null, typeof(string[])) == null)
                    {
                        Log.DebugLog("Old Tunnel config Not present. Skipping migration.");
                        return;
                    }
                    // reg copy runs through cmd with /f so it overwrites without prompting; its
                    // output is captured and logged.
                    Process tunnelRegProcess = new Process();
                    tunnelRegProcess.StartInfo = new ProcessStartInfo()
                    {
                        FileName = "cmd.exe",
                        Arguments = @"/c reg copy ""HKLM\SOFTWARE\EvteTo, Inc.\EvteTo Tunnel"" ""HKLM\SOFTWARE\Workspace ONE Tunnel\Tunnel"" /f",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                    };
                    tunnelRegProcess.Start();
                    tunnelRegProcess.WaitForExit();
                    string result = tunnelRegProcess.StandardOutput.ReadToEnd();
                    Log.InfoLog("MigrateRegistryInformation done with result {0}", result);
                    string oldTunnelUserProfileRegistry = "SOFTWARE\\EvteTo, Inc.\\EvteTo Tunnel\\UserProfile";
                    if (Util.FetchConfigurationFromRegistry(oldTunnelUserProfileRegistry, "TunnelConfiguration", null, typeof(string[])) == null)
                    {
                        Log.DebugLog("Old User Tunnel config Not present. Skipping migration.");
                        // A forced run with no old user-profile config stops here, after the root
                        // values have already been copied.
                        return;
                    }
                    Process tunnelConfigRegProcess = new Process();
                    tunnelConfigRegProcess.StartInfo = new ProcessStartInfo()
                    {
                        FileName = "cmd.exe",
                        Arguments = @"/c reg copy ""HKLM\SOFTWARE\EvteTo, Inc.\EvteTo Tunnel\UserProfile"" ""HKLM\SOFTWARE\Workspace ONE Tunnel\Tunnel\UserProfile"" /f",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                    };
                    tunnelConfigRegProcess.Start();
                    tunnelConfigRegProcess.WaitForExit();
                    result = tunnelConfigRegProcess.StandardOutput.ReadToEnd();
                    Log.InfoLog("MigrateRegistryInformation User profile done with result {0}", result);
                }
                else
                {
                    // The non-forced path copies once when either the old system or the old user
                    // config exists.
                    string oldTunnelRegistry = "SOFTWARE\\EvteTo, Inc.\\EvteTo Tunnel";
                    string oldTunnelUserProfileRegistry = "SOFTWARE\\EvteTo, Inc.\\EvteTo Tunnel\\UserProfile";
                    object systemProfileTunnelConfig = Util.FetchConfigurationFromRegistry(oldTunnelRegistry, "TunnelConfiguration", null, typeof(string[]));
                    object userProfileTunnelConfig = Util.FetchConfigurationFromRegistry(oldTunnelUserProfileRegistry, "TunnelConfiguration", null, typeof(string[]));
                    if (systemProfileTunnelConfig == null && userProfileTunnelConfig == null)
                    {
                        Log.DebugLog("Old Tunnel config Not present. Skipping migration.");
                        return;
                    }
                    Process tunnelRegProcess = new Process();
                    tunnelRegProcess.StartInfo = new ProcessStartInfo()
                    {
                        FileName = "cmd.exe",
                        Arguments = @"/c reg copy ""HKLM\SOFTWARE\EvteTo, Inc.\EvteTo Tunnel"" ""HKLM\SOFTWARE\Workspace ONE Tunnel\Tunnel"" /s /f",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                    };
                    tunnelRegProcess.Start();
                    tunnelRegProcess.WaitForExit();
                    string result = tunnelRegProcess.StandardOutput.ReadToEnd();
                    // These run after the tree copy so they see the keys it placed under the
                    // current hive; HandleDatabaseRegKey works on the DBKey subkey copied here.
                    HandleDeviceUdidRegKey();
                    HandleDatabaseRegKey();
                    Log.InfoLog("MigrateRegistryInformation done with result {0}", result);
                }
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "MigrateRegistryInformation.");
            }
        }

        /// <summary>
        /// Runs Enable-NetAdapter for every adapter name without a confirmation prompt and logs its
        /// output and errors.
        /// </summary>
        public static void EnableNetworkAdapters()
        {
            try
            {
                Log.DebugLog("EnableNetworkAdapters Start");
                Process p = new Process();
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.FileName = "powershell.exe";
                // The interpolated verbatim string has no placeholders, so $False reaches
                // PowerShell literally.
                psi.Arguments = $@"-ExecutionPolicy Bypass Enable-NetAdapter -Name * -Confirm:$False";
                p.StartInfo = psi;
                p.StartInfo.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.Start();
                p.PriorityClass = ProcessPriorityClass.High;
                // Stderr is drained asynchronously while stdout is read synchronously, so a full
                // pipe on either stream cannot block the child before WaitForExit.
                var errorTask = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                string error = errorTask.Result;
                p.WaitForExit();
                Log.DebugLog("EnableNetworkAdapters Output [{0}]", output);
                Log.DebugLog("EnableNetworkAdapters Errors [{0}]", error);
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "EnableNetworkAdapters.");
            }
        }

        /// <summary>
        /// Runs Get-DnsClientServerAddress and writes its stdout to exportPath when a path is
        /// given; stderr is only logged.
        /// </summary>
        public static void ExportDnsClientServerAddressInfo(string exportPath)
        {
            try
            {
                Log.DebugLog("EnableNetworkAdapters Start");
                Process p = new Process();
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.FileName = "powershell.exe";
                psi.Arguments = "-ExecutionPolicy Bypass Get-DnsClientServerAddress";
                p.StartInfo = psi;
                p.StartInfo.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.Start();
                p.PriorityClass = ProcessPriorityClass.High;
                var errorTask = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                string error = errorTask.Result;
                p.WaitForExit();
                // A blank path skips the file but still runs the command and logs the output.
                if (!string.IsNullOrWhiteSpace(exportPath))
                {
                    File.WriteAllText(exportPath, output);
                }
                Log.DebugLog("ExportDnsClientServerAddressInfo Output [{0}]", output);
                Log.DebugLog("ExportDnsClientServerAddressInfo Errors [{0}]", error);
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "ExportDnsClientServerAddressInfo.");
            }
        }

        /// <summary>
        /// Runs the lockdown PowerShell script unless a firewall rule named WS1TunnelLockDownRule
        /// already exists, which keeps repeated calls from running it again.
        /// </summary>
        public static void AddFirewallScript()
        {
            try
            {
                Log.DebugLog("AddFirewallScript Start");
                // SingleOrDefault throws when more than one rule has this name; the catch logs it
                // and the script is not run.
                IFirewallRule rulePresentOrNot = FirewallManager.Instance.Rules.SingleOrDefault(r => r.Name == "WS1TunnelLockDownRule");
                if (rulePresentOrNot != null)
                {
                    Log.DebugLog("Lockdown Firewall rule already present.");
                    return;
                }
                // A missing script file throws here, so nothing is executed and the exception is
                // logged.
                byte[] scriptBytes = File.ReadAllBytes(@"C:\Program Files\Renvivan\Workspace ONE Tunnel\Scripts\block_all_traffic_lockdown.ps1");
                using (var sha1 = SHA1.Create())
                {
                    var hashString = Util.ByteArrayToHexString(sha1.ComputeHash(scriptBytes));
                    // The run stops only if the hex string of the hash is empty.
                    if (string.IsNullOrEmpty(hashString))
                    {
                        Log.DebugLog("Hash of the BLOCK_ALL_TRAFFIC_LOCKDOWN_SCRIPT script is empty.");
                        return;
                    }
                }
                string scriptPath = @"C:\Program Files\Renvivan\Workspace ONE Tunnel\Scripts\block_all_traffic_lockdown.ps1";
                var psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                // The path contains spaces, so it is wrapped in quotes to reach -File as one
                // argument.
                psi.Arguments = string.Format("-ExecutionPolicy Bypass -File {0}", "\"" + scriptPath + "\"");
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                var process = new Process { StartInfo = psi };
                process.Start();
                process.PriorityClass = ProcessPriorityClass.High;
                // Same stdout/stderr draining pattern as EnableNetworkAdapters, so neither pipe
                // fills while the script runs.
                var errorTask = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                var error = errorTask.Result;
                process.WaitForExit();
                Log.DebugLog("AddFirewallScript Output [{0}]", output);
                Log.DebugLog("AddFirewallScript Errors [{0}]", error);
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "AddFirewallScript.");
            }
        }

        /// <summary>
        /// Imports a .reg file from the installed Scripts folder; regedit /s applies it without a
        /// confirmation dialog.
        /// </summary>
        public static void AddShutDownDisableNetworkAdaptersPowershellScript()
        {
            try
            {
                Log.DebugLog("AddShutDownDisableNetworkAdaptersPowershellScript Start");

                string regPath = @"C:\Program Files\Renvivan\Workspace ONE Tunnel\Scripts\add_shutdown_script_regedit.reg";
                var proc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/c regedit.exe /s \"{regPath}\"",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                proc.Start();
                proc.WaitForExit();
                // Both streams are read only after exit and are logged, not inspected.
                string output = proc.StandardOutput.ReadToEnd();
                string error = proc.StandardError.ReadToEnd();

                Log.DebugLog("AddShutDownDisableNetworkAdaptersPowershellScript Output [{0}]", output);
                Log.DebugLog("AddShutDownDisableNetworkAdaptersPowershellScript Errors [{0}]", error);
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "AddShutDownDisableNetworkAdaptersPowershellScript.");
            }
        }

        /// <summary>
        /// Deletes the firewall rule whose presence AddFirewallScript checks. The name comparison
        /// is exact and case-sensitive, and having no such rule is only logged.
        /// </summary>
        public static void RemoveFireWallScript()
        {
            try
            {
                Log.DebugLog("RemoveFireWallScript Start");
                IFirewallRule rulePresentOrNot = FirewallManager.Instance.Rules.SingleOrDefault(r => r.Name == "WS1TunnelLockDownRule");
                if (rulePresentOrNot != null)
                {
                    FirewallManager.Instance.Rules.Remove(rulePresentOrNot);
                    Log.DebugLog("RemoveFireWallScript done.");
                }
                else
                {
                    Log.DebugLog("RemoveFireWallScript no rule found.");
                }
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "RemoveFireWallScript.");
            }
        }

        /// <summary>
        /// Copies the old DeviceUdid subtree into the current hive unless a non-empty DeviceUDID
        /// value is already there.
        /// </summary>
        public static void HandleDeviceUdidRegKey()
        {
            try
            {
                string registryPath = @"SOFTWARE\Workspace ONE Tunnel\Tunnel\DeviceUdid";
                object userProfileUdid = Util.FetchConfigurationFromRegistry(registryPath, "DeviceUDID", null, typeof(string));
                // A non-string value gives null from the as cast, which counts as empty, so the
                // copy still runs.
                if (userProfileUdid != null && !string.IsNullOrEmpty(userProfileUdid as string))
                {
                    Log.DebugLog("DeviceUdid present. Skipping migration.");
                    return;
                }
                Process tunnelRegProcess = new Process();
                tunnelRegProcess.StartInfo = new ProcessStartInfo()
                {
                    FileName = "cmd.exe",
                    Arguments = @"/c reg copy ""HKLM\SOFTWARE\EvteTo, Inc.\EvteTo Tunnel\DeviceUdid"" ""HKLM\SOFTWARE\Workspace ONE Tunnel\Tunnel\DeviceUdid"" /s /f",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };
                tunnelRegProcess.Start();
                tunnelRegProcess.WaitForExit();
                string result = tunnelRegProcess.StandardOutput.ReadToEnd();
                Log.InfoLog("HandleDeviceUdidRegKey done with result {0}", result);
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "HandleDeviceUdidRegKey.");
            }
        }

        /// <summary>
        /// Moves the database key material from subkey vmwTunnelSecure to subkey TunnelSecure under
        /// DBKey, unless Util already reports a TunnelSecure entry there.
        /// </summary>
        public static void HandleDatabaseRegKey()
        {
            try
            {
                string workspaceRegistry = @"SOFTWARE\Workspace ONE Tunnel\Tunnel\DBKey";

                if (Util.FetchConfigurationFromRegistry(workspaceRegistry, "TunnelSecure", null, typeof(byte[])) != null)
                {
                    Log.DebugLog("Tunnel DB key present. Skipping migration.");
                    return;
                }

                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(workspaceRegistry, true))
                {
                    // The copy runs before the delete so the values survive. If vmwTunnelSecure is
                    // absent, CopyKey throws after creating an empty TunnelSecure, the delete is
                    // skipped, and the catch logs the error.
                    CopyKey(rk, "vmwTunnelSecure", "TunnelSecure");
                    rk.DeleteSubKeyTree("vmwTunnelSecure");
                }
                
                // Logged under the DeviceUdid handler's name, after a successful copy and delete.
                Log.InfoLog("HandleDeviceUdidRegKey done.");
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "HandleDatabaseRegKey.");
            }
        }

        /// <summary>
        /// Runs ipconfig /all and writes stdout to exportPath when one is given. Returns true when
        /// the command ran, even if nothing was written, and false on any exception.
        /// </summary>
        public static bool ExportIpconfigAllInformation(string exportPath)
        {
            Process p = new Process();
            ProcessStartInfo psi = new ProcessStartInfo();
            try
            {
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.FileName = "ipconfig.exe";
                psi.Arguments = "/all";
                p.StartInfo = psi;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.Start();
                // Stdout is fully read before waiting for exit, so the child cannot block on a
                // full pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (!string.IsNullOrWhiteSpace(exportPath))
                {
                    File.WriteAllText(exportPath, output);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.ErrorLog("ExportIpconfigAllInformation. Exception:{0}", e);
                return false;
            }
            finally
            {
                // The process object is disposed on every path, including the exception path.
                if (p != null)
                {
                    p.Dispose();
                }
            }
        }

        /// <summary>
        /// Same pattern as ExportIpconfigAllInformation, for route print.
        /// </summary>
        public static bool ExportRoutePrintInformation(string exportPath)
        {
            Process p = new Process();
            ProcessStartInfo psi = new ProcessStartInfo();
            try
            {
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.FileName = "route.exe";
                psi.Arguments = "print";
                p.StartInfo = psi;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.Start();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (!string.IsNullOrWhiteSpace(exportPath))
                {
                    File.WriteAllText(exportPath, output);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.ErrorLog("ExportRoutePrintInformation. Exception:{0}", e);
                return false;
            }
            finally
            {
                if (p != null)
                {
                    p.Dispose();
                }
            }
        }

        /// <summary>
        /// Copies only the values of one subkey into another subkey under the same parent, keeping
        /// each value's registry kind (a multi-string stays multi-string). Subkeys of the source
        /// are not copied.
        /// </summary>
        public static void CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName)
        {
            //Create new key.
            using (var destinationKey = parentKey.CreateSubKey(newKeyName))
            //Open Key you want to copy.
            using (var sourceKey = parentKey.OpenSubKey(keyNameToCopy))
            {
                // Values already in the destination keep their data unless a source value has the
                // same name, in which case it is overwritten. A missing source key throws here and
                // reaches the caller, with the destination already created.
                foreach (var valueName in sourceKey.GetValueNames())
                {
                    var objValue = sourceKey.GetValue(valueName);
                    var valKind = sourceKey.GetValueKind(valueName);
                    destinationKey.SetValue(valueName, objValue, valKind);
                }
                return;
            }
        }

        /// <summary>
        /// Empties and removes a directory; a missing directory is only logged.
        /// </summary>
        public static void DeleteAllFilesAndDirectories(string dir)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(dir);
                if (!directoryInfo.Exists)
                {
                    Log.InfoLog("DeleteAllFilesAndDirectories::Directory does not exist or could not be found: {0}", dir);
                    return;
                }
                // Each child directory is emptied first (its files, then its subdirectories
                // recursively); the emptied child is removed by the later recursive delete.
                foreach (string directory in Directory.GetDirectories(dir))
                {
                    DirectoryInfo childDirectoryInfo = new DirectoryInfo(directory);
                    foreach (FileInfo file in childDirectoryInfo.GetFiles())
                    {
                        file.Delete();
                    }

                    foreach (DirectoryInfo subDirectory in childDirectoryInfo.GetDirectories())
                    {
                        subDirectory.Delete(true);
                    }
                }
                // Files and child directories at the top level are removed before the directory
                // itself, because Directory.Delete without recursion needs an empty directory.
                foreach (FileInfo file in directoryInfo.GetFiles())
                {
                    file.Delete();
                }

                foreach (DirectoryInfo subDirectory in directoryInfo.GetDirectories())
                {
                    subDirectory.Delete(true);
                }
                Directory.Delete(dir);
                Log.InfoLog("DeleteAllFilesAndDirectories::Deleted Directory : {0}", dir);
                return;
            }
            catch (Exception ex)
            {
                // A failure such as a read-only or locked file stops the run partway, leaving
                // whatever was not yet deleted.
                Log.LogException(ex, "DeleteAllFilesAndDirectories");
            }
        }

        /// <summary>
        /// Reads the enrollment record and three full tables from LiteDB and formats them as
        /// sections separated by dashed lines. ZipIt writes this text into the bundle; on any
        /// failure it returns an empty string.
        /// </summary>
        public static string ExportDatabaseInformation()
        {
            try
            {
                var liteDb = LiteDbHelper.Instance;
                SimpleEnrollmentEntityResponseExt enrollmentInfo = liteDb.GetSimpleEnrollmentEntity();
                List<TunnelConfigurationEntity> tunnelConfigEntities = liteDb.GetAllTunnelConfigs();
                List<ProfileEndpointDetailsEntity> profileEndpointDetailsEntities = liteDb.GetAllProfileEndpointDetails();
                List<LookupConfigurationEntity> lookupConfigurationEntities = liteDb.GetAllLookupConfigurationEntities();
                StringBuilder sb = new StringBuilder();
                sb.Append("-------------------------------------------------------------------------------------------");
                sb.Append("-------------------------------------------------------------------------------------------");
                sb.Append(Environment.NewLine);
                sb.Append("Table: EnrollmentSettings");
                sb.Append(Environment.NewLine);
                // The entity is appended through its ToString, and a null entity appends nothing.
                sb.Append(enrollmentInfo);
                sb.Append(Environment.NewLine);
                sb.Append("-------------------------------------------------------------------------------------------");
                sb.Append("-------------------------------------------------------------------------------------------");
                sb.Append(Environment.NewLine);
                sb.Append("Table: TunnelConfiguration");
                sb.Append(Environment.NewLine);
                // Each table section comes from a helper that returns an empty string on failure,
                // so one bad table leaves its section blank without losing the others.
                sb.Append(AppendTunnelConfigEntites(tunnelConfigEntities));
                sb.Append(Environment.NewLine);
                sb.Append("-------------------------------------------------------------------------------------------");
                sb.Append("-------------------------------------------------------------------------------------------");
                sb.Append(Environment.NewLine);
                sb.Append("Table: ProfileEndpointDetails");
                sb.Append(Environment.NewLine);
                sb.Append(AppendProfileEndpointDetailsEntities(profileEndpointDetailsEntities));
                sb.Append(Environment.NewLine);
                sb.Append("-------------------------------------------------------------------------------------------");
                sb.Append("-------------------------------------------------------------------------------------------");
                sb.Append(Environment.NewLine);
                sb.Append("Table: LookupConfigurationSettings");
                sb.Append(Environment.NewLine);
                sb.Append(AppendLookupConfigurationEntites(lookupConfigurationEntities));
                sb.Append(Environment.NewLine);
                sb.Append("-------------------------------------------------------------------------------------------");
                sb.Append("-------------------------------------------------------------------------------------------");
                sb.Append(Environment.NewLine);
                sb.Append("-------------------------------------------------------------------------------------------");
                sb.Append("-------------------------------------------------------------------------------------------");
                return sb.ToString();
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "ExportDatabaseInformation.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes each entity's ToString followed by a hash-mark separator line. An empty list
        /// gives an empty string, and a null list throws, is logged, and also gives an empty
        /// string.
        /// </summary>
        private static string AppendTunnelConfigEntites(List<TunnelConfigurationEntity> tunnelConfigEntities)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (var tunnelEntity in tunnelConfigEntities)
                {
                    sb.Append(tunnelEntity.ToString());
                    sb.Append(Environment.NewLine);
                    sb.Append("###############################################################################################");
                    sb.Append("###############################################################################################");
                    sb.Append(Environment.NewLine);
                }
                return sb.ToString();
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "AppendTunnelConfigEntites.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Same formatting and failure handling as AppendTunnelConfigEntites, for profile endpoint
        /// rows.
        /// </summary>
        private static string AppendProfileEndpointDetailsEntities(List<ProfileEndpointDetailsEntity> profileEndpointDetailsEntities)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (var profileEndpointDetailsEntity in profileEndpointDetailsEntities)
                {
                    sb.Append(profileEndpointDetailsEntity.ToString());
                    sb.Append(Environment.NewLine);
                    sb.Append("###############################################################################################");
                    sb.Append("###############################################################################################");
                    sb.Append(Environment.NewLine);
                }
                return sb.ToString();
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "AppendProfileEndpointDetailsEntities.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Same formatting and failure handling as AppendTunnelConfigEntites, for lookup
        /// configuration rows.
        /// </summary>
        private static string AppendLookupConfigurationEntites(List<LookupConfigurationEntity> lookupConfigurationEntities)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (var lookupConfigurationEntity in lookupConfigurationEntities)
                {
                    sb.Append(lookupConfigurationEntity.ToString());
                    sb.Append(Environment.NewLine);
                    sb.Append("###############################################################################################");
                    sb.Append("###############################################################################################");
                    sb.Append(Environment.NewLine);
                }
                return sb.ToString();
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "AppendLookupConfigurationEntites.");
                return string.Empty;
            }
        }

        /// <summary>
        ///  Method will iterate registry and subregistry keys and store value datas in a stringBuilder variable
        /// </summary>
        private static string GetSubKeyInfo(string registryPath, RegistryKey key, StringBuilder sb)
        {
            // Leaf case: the key's full name, one "name = data" line per value, then a blank line.
            // The default value has an empty name, so it prints as " = data".
            if (key.GetSubKeyNames().Count() == 0)
            {
                sb.Append(key?.ToString() + Environment.NewLine);
                foreach (string valueKeyName in key.GetValueNames())
                {
                    object valueKeyData = key.GetValue(valueKeyName);
                    valueKeyData = GetMultiStringValue(valueKeyName, valueKeyData);
                    sb.Append(valueKeyName + " = " + valueKeyData + Environment.NewLine);
                }
                sb.Append(Environment.NewLine);
                // The whole shared buffer is returned; during recursion the return value is
                // discarded and only the top call's result is used.
                return sb.ToString();
            }
            // Children are written before their parent (post-order). For example, key A with leaf
            // subkey B produces B's block first, then A's block.
            foreach (string registrySubKey in key.GetSubKeyNames())
            {
                // Subkeys are opened read-only.
                using (RegistryKey registryKey = key.OpenSubKey(registrySubKey))
                {
                    GetSubKeyInfo(registryPath, registryKey, sb);
                }
            }
            // After the children, the parent's own name and values are written in the same format
            // as a leaf.
            sb.Append(key + Environment.NewLine);
            foreach (string valueKeyName in key.GetValueNames())
            {
                object valueKeyData = key.GetValue(valueKeyName);
                valueKeyData = GetMultiStringValue(valueKeyName, valueKeyData);
                sb.Append(valueKeyName + " = " + valueKeyData + Environment.NewLine);
            }
            sb.Append(Environment.NewLine);
            return sb.ToString();
        }
    
        /// <summary>
        /// For the three configuration value names, the elements of the string array are joined
        /// with no separator; any other value is written through ToString, so a byte array prints
        /// its type name.
        /// </summary>
        private static string GetMultiStringValue(string key, object value)
        {
            try
            {
                if (key.Equals("TunnelConfiguration", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("CustomConfiguration", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("DeviceTrafficRules", StringComparison.OrdinalIgnoreCase))
                {
                    // A non-array value under one of these names makes the as cast yield null,
                    // Concat throws, and the catch returns an empty string.
                    return string.Concat(value as String[]);
                }
                // A null value throws here and also ends as an empty string.
                return value.ToString();
            }
            catch (Exception ee)
            {
                Log.LogException(ee, "GetMultiStringValue.");
                return string.Empty;
            }
        }
    }
}
