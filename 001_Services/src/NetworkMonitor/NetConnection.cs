/*
 * One row of the machine's TCP connection table: the owning process, the remote address, and
 * whether that address lies outside this machine and its local network.
 */
namespace Services.NetworkMonitor
{
    public class NetConnection
    {
        public int ProcessId { get; set; }

        public string RemoteAddress { get; set; }

        public bool IsOutside { get; set; }
    }
}
