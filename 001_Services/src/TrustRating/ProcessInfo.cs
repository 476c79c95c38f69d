/*
 * Holds one running process's row data: its identity, path, CPU and memory readings, and the trust
 * rating shown beside it.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace Services.TrustRating
{
    public class ProcessInfo
    {
        public int Pid { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public float CpuPercent { get; set; }

        public long MemoryMB { get; set; }

        public TrustResult Trust { get; set; }
    }
}
