/*
 * Describes one network adapter for display; every field is a string, including the addresses, the
 * mask and the DNS, receive-only and multicast flags.
 */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class NetworkAdapter
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Type { get; set; }

        public string IpVersions { get; set; }

        public string MacAddress { get; set; }

        public string IpAddress { get; set; }

        public string IpMask { get; set; }

        public string DNSEnabled { get; set; }

        public string DNSDynamicEnabled { get; set; }

        public string ReceiveOnly { get; set; }

        public string SupportsMulticast { get; set; }
    }
}
