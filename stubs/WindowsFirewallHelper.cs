// Stand-in for the WindowsFirewallHelper package, which is not served here: a plain stand-in for Windows
// Firewall whose rules are held in memory.
using System.Collections.Generic;

namespace WindowsFirewallHelper
{
    public interface IFirewallRule
    {
        string Name { get; }
    }

    public class FirewallManager
    {
        public static FirewallManager Instance { get; } = new FirewallManager();

        public ICollection<IFirewallRule> Rules { get; } = new List<IFirewallRule>();
    }
}
