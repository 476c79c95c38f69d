/*
 * Turns kernel network trace events into byte counts per process: totals sent and received, bytes
 * sent to non-local addresses with a split by remote address, and two timestamps. OnEvent decodes
 * one event and hands it to Add, which updates the counts under _gate. Add raises FirstSentOutside
 * only after releasing the lock, and only the first time a process sends to a non-local address.
 * Snapshot returns deep copies, so callers can read them without the lock. Prune drops process IDs
 * that are no longer running, so a reused ID starts with empty counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using Services.Etw;

namespace Services.NetworkMonitor
{
    public class ProgramTraffic
    {
        public int ProcessId { get; set; }
        public long Sent { get; set; }
        public long Received { get; set; }

        /// <summary>
        /// Counts only sent bytes whose remote address NetAddress.IsLocal reports as not local. It
        /// stays zero until the first such send, and Add uses that zero to detect the first outside
        /// send.
        /// </summary>
        public long SentOutside { get; set; }

        /// <summary>
        /// Keyed by remote address text; the values sum to SentOutside.
        /// </summary>
        public Dictionary<string, long> SentTo { get; set; } = new Dictionary<string, long>();
        

        /// <summary>
        /// Set once, at the first outside send; otherwise it keeps the default DateTime.
        /// </summary>
        public DateTime FirstSentOutsideUtc { get; set; }

        public DateTime LastActivityUtc { get; set; }
    }

    public class TrafficCounter
    {
        /// <summary>
        /// Raised with the process ID once per tracked entry. If Prune removed the entry and the ID
        /// shows up again, the event can be raised again for it.
        /// </summary>
        public event Action<int> FirstSentOutside;

        private readonly object _gate = new object();
        private readonly Dictionary<int, ProgramTraffic> _byPid = new Dictionary<int, ProgramTraffic>();

        /// <summary>
        /// OnEvent ignores any event ID that is in neither SendIds nor RecvIds. V6Ids decides which
        /// address layout is read.
        /// </summary>
        private static readonly HashSet<ushort> SendIds = new HashSet<ushort> { 10, 26, 42, 58 };

        private static readonly HashSet<ushort> RecvIds = new HashSet<ushort> { 11, 27, 43, 59 };

        private static readonly HashSet<ushort> V6Ids = new HashSet<ushort> { 26, 27, 58, 59 };


        public void OnEvent(EtwEvent e)
        {
            if (e.Provider != EtwProviders.KernelNetwork) return;
            bool sent = SendIds.Contains(e.Id);
            bool received = RecvIds.Contains(e.Id);
            if (!sent && !received) return;

            bool v6 = V6Ids.Contains(e.Id);
            // Payload layout read here: an int32 process ID at offset 0 and a 32-bit size at 4.
            // Two IPv4 addresses follow at 8 and 12, or two 16-byte IPv6 addresses at 8 and 24.
            int pid = e.ReadInt32(0);
            // The cast to uint before widening keeps large sizes positive: the bit pattern
            // 0x80000000 becomes 2147483648, not a negative number.
            long bytes = (uint)e.ReadInt32(4);
            string firstAddress, secondAddress, remote;
            if (v6)
            {
                firstAddress = V6(e, 8);
                secondAddress = V6(e, 24);
            }
            else
            {
                firstAddress = new IPAddress((uint)e.ReadInt32(8)).ToString();
                secondAddress = new IPAddress((uint)e.ReadInt32(12)).ToString();
            }

            // The event does not fix which address is the remote one. The second is taken only
            // when IsLocal says the first is local and the second is not; in every other case the
            // first is used.
            remote = NetAddress.IsLocal(firstAddress) && !NetAddress.IsLocal(secondAddress) ? secondAddress : firstAddress;
            Add(pid, bytes, sent, remote, DateTime.UtcNow);
        }

        private static string V6(EtwEvent e, int offset)
        {
            // Checks the length before copying 16 bytes from unmanaged memory, so a short payload
            // gives an empty address instead of a read past its end.
            if (offset + 16 > e.UserDataLength)
            {
                return "";
            }

            byte[] raw = new byte[16];
            Marshal.Copy(e.UserData + offset, raw, 0, 16);
            System.Net.IPAddress addr = new System.Net.IPAddress(raw);
            // IPv4-mapped IPv6 addresses are turned into plain IPv4 text, so one host gets a
            // single SentTo key whether it was seen in v4 or v6 events.
            return addr.IsIPv4MappedToIPv6 ? addr.MapToIPv4().ToString() : addr.ToString();
        }

        public void Add(int pid, long bytes, bool sent, string remote, DateTime nowUtc)
        {
            // Ignores process IDs of 4 and below, and sizes of zero or less.
            if (pid <= 4 || bytes <= 0) return;
            bool first = false;
            lock (_gate)
            {
                ProgramTraffic t;
                if (!_byPid.TryGetValue(pid, out t))
                {
                    _byPid[pid] = t = new ProgramTraffic { ProcessId = pid };
                }

                t.LastActivityUtc = nowUtc;
                if (!sent)
                {
                    t.Received += bytes;
                }
                else
                {
                    t.Sent += bytes;
                    if (!NetAddress.IsLocal(remote))
                    {
                        // This test works because bytes is always positive here, so after the
                        // first outside send SentOutside is never zero again.
                        if (t.SentOutside == 0)
                        {
                            t.FirstSentOutsideUtc = nowUtc;
                            first = true;
                        }

                        t.SentOutside += bytes;
                        long at;
                        // TryGetValue leaves at as 0 when the key is missing, so the same addition
                        // handles new addresses.
                        t.SentTo.TryGetValue(remote, out at);
                        t.SentTo[remote] = at + bytes;
                    }
                }
            }

            // The event is raised outside the lock, so handlers never run while _gate is held.
            // Handler exceptions are swallowed so the trace callback keeps going.
            if (first)
            {
                try
                {
                    FirstSentOutside?.Invoke(pid);
                }
                catch (Exception)
                {
                }
            }
        }

        public List<ProgramTraffic> Snapshot()
        {
            lock (_gate)
            {
                // Copies each entry, including a new SentTo dictionary, so later Add calls never
                // change the objects returned.
                return _byPid.Values.Select(
                    t => new ProgramTraffic
                    {
                        ProcessId = t.ProcessId,
                        Sent = t.Sent,
                        Received = t.Received,
                        SentOutside = t.SentOutside,
                        SentTo = new Dictionary<string, long>(t.SentTo),
                        FirstSentOutsideUtc = t.FirstSentOutsideUtc,
                        LastActivityUtc = t.LastActivityUtc
                    }).ToList();
            }
        }

        public void Prune(ICollection<int> runningPids)
        {
            lock (_gate)
            {
                // The keys are copied to a list first, because removing from the dictionary while
                // enumerating it would throw.
                foreach (int p in _byPid.Keys.ToList())
                {
                    if (!runningPids.Contains(p))
                    {
                        _byPid.Remove(p);
                    }
                }
            }
        }
    }
}
