/*
 * Tells whether an address text stays on this machine or its local network: loopback, private,
 * link-local, multicast and unspecified addresses of IPv4 and IPv6. Text that is no address counts
 * as local, so it is never taken for a send to the internet.
 */
using System.Net;
using System.Net.Sockets;

namespace Services.NetworkMonitor
{
    public static class NetAddress
    {
        public static bool IsLocal(string address)
        {
            IPAddress a;
            if (string.IsNullOrEmpty(address) || !IPAddress.TryParse(address, out a))
            {
                return true;
            }

            if (a.IsIPv4MappedToIPv6)
            {
                a = a.MapToIPv4();
            }

            if (IPAddress.IsLoopback(a) || a.Equals(IPAddress.Any) || a.Equals(IPAddress.IPv6Any))
            {
                return true;
            }

            byte[] b = a.GetAddressBytes();
            if (a.AddressFamily == AddressFamily.InterNetwork)
            {
                return b[0] == 10 || b[0] == 0 || b[0] >= 224 ||
                       (b[0] == 172 && (b[1] & 0xF0) == 16) ||
                       (b[0] == 192 && b[1] == 168) ||
                       (b[0] == 169 && b[1] == 254);
            }

            // fe80::/10 link-local, fc00::/7 unique local, ff00::/8 multicast.
            return a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || a.IsIPv6Multicast || (b[0] & 0xFE) == 0xFC;
        }
    }
}
