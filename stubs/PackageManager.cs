// Stand-in for the WinRT package manager, which only Windows has. A package of family Name_PublisherId is a
// folder Name_Version_Arch_Resource_PublisherId under %ProgramFiles%\WindowsApps.
using System;
using System.Collections.Generic;
using System.IO;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        public IEnumerable<Package> FindPackages(string packageFamilyName)
        {
            string windowsApps = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? string.Empty, "WindowsApps");
            if (!Directory.Exists(windowsApps))
            {
                yield break;
            }
            foreach (string folder in Directory.GetDirectories(windowsApps))
            {
                // This stub matches WindowsApps folder names, joining the first and fifth
                // underscore parts, where Windows looks packages up in its own package
                // registration.
                string[] parts = Path.GetFileName(folder).Split('_');
                if (parts.Length == 5 && string.Equals(parts[0] + "_" + parts[4], packageFamilyName, StringComparison.OrdinalIgnoreCase))
                {
                    yield return new Package(folder);
                }
            }
        }
    }
}

namespace Windows.ApplicationModel
{
    public class Package
    {
        internal Package(string path)
        {
            InstalledLocation = new Windows.Storage.StorageFolder(path);
        }

        public Windows.Storage.StorageFolder InstalledLocation { get; }
    }
}

namespace Windows.Storage
{
    public class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
