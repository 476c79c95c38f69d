/*
 * Reads the machine's TCP connection tables (IPv4 and IPv6) with their owning process IDs through
 * GetExtendedTcpTable. Listening rows and rows without a remote address are skipped. A table that
 * cannot be read gives no rows.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace Services.NetworkMonitor
{
    public static class ConnectionTable
    {
        private const int AfInet = 2;
        private const int AfInet6 = 23;
        // TCP_TABLE_OWNER_PID_ALL
        private const int OwnerPidAll = 5;
        private const int StateListen = 2;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr t, ref int n, bool order, int af, int cls, uint r);

        public static List<NetConnection> List()
        {
            List<NetConnection> list = new List<NetConnection>();
            Read(AfInet, list);
            Read(AfInet6, list);
            return list;
        }

        private static void Read(int af, List<NetConnection> list)
        {
            IntPtr buf = IntPtr.Zero;
            try
            {
                int size = 0;
                GetExtendedTcpTable(IntPtr.Zero, ref size, false, af, OwnerPidAll, 0);
                buf = Marshal.AllocHGlobal(size);
                if (GetExtendedTcpTable(buf, ref size, false, af, OwnerPidAll, 0) != 0)
                {
                    return;
                }

                // MIB_TCPROW_OWNER_PID is 24 bytes: state, local address, local port, remote
                // address (offset 12), remote port, pid (offset 20). MIB_TCP6ROW_OWNER_PID is 56
                // bytes: local address and scope, local port, remote address (offset 24), remote
                // scope and port, state (offset 48), pid (offset 52).
                int count = Marshal.ReadInt32(buf);
                for (int i = 0; i < count; i++)
                {
                    IntPtr row;
                    int state, pid;
                    IPAddress remote;
                    if (af == AfInet)
                    {
                        row = buf + 4 + i * 24;
                        state = Marshal.ReadInt32(row);
                        remote = new IPAddress((uint)Marshal.ReadInt32(row + 12));
                        pid = Marshal.ReadInt32(row + 20);
                    }
                    else
                    {
                        row = buf + 4 + i * 56;
                        byte[] raw = new byte[16];
                        Marshal.Copy(row + 24, raw, 0, 16);
                        remote = new IPAddress(raw);
                        state = Marshal.ReadInt32(row + 48);
                        pid = Marshal.ReadInt32(row + 52);
                    }

                    if (remote.IsIPv4MappedToIPv6)
                    {
                        remote = remote.MapToIPv4();
                    }

                    if (state == StateListen || remote.Equals(IPAddress.Any) || remote.Equals(IPAddress.IPv6Any))
                    {
                        continue;
                    }

                    string text = remote.ToString();
                    list.Add(new NetConnection { ProcessId = pid, RemoteAddress = text, IsOutside = !NetAddress.IsLocal(text) });
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (buf != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buf);
                }
            }
        }
    }
}
