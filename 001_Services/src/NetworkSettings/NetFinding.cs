/*
 * One network setting that may redirect the user's traffic, as NetworkSettingsCheck and the
 * footprint engine report it. Area, Name, Detail and Trust are what the list shows. FixKind names
 * the fix ("proxy", "pac", "dns", "hosts", "cert" or "policy"), and only the fields that fix needs
 * are filled: Root, Key and Value for registry and policy entries, Adapter for DNS, HostsLine for
 * the hosts file, and Thumbprint with StoreLocation for root certificates.
 */
using Services.TrustRating;

namespace Services.NetworkSettings
{
    /// <summary>A network setting worth a look, with exactly what its fix needs to find it again.</summary>
    public class NetFinding
    {
        /// <summary>"Proxy", "DNS", "Hosts file", "Root certificates" or "Browser policies".</summary>
        public string Area { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
        public TrustLevel Trust { get; set; }

        /// <summary>"proxy", "pac", "dns", "hosts", "cert" or "policy"; decides what Fix does.</summary>
        public string FixKind { get; set; }
        /// <summary>Registry hive; null for a Firefox policies.json entry, whose Key is then the file.</summary>
        public string Root { get; set; }
        public string Key { get; set; }
        /// <summary>Registry value name, or the top-level policy name in policies.json.</summary>
        public string Value { get; set; }
        /// <summary>The network interface whose DNS servers are set.</summary>
        public string Adapter { get; set; }
        /// <summary>The hosts file line exactly as read, untrimmed.</summary>
        public string HostsLine { get; set; }
        public string Thumbprint { get; set; }
        /// <summary>"LocalMachine" or "CurrentUser".</summary>
        public string StoreLocation { get; set; }
    }
}
