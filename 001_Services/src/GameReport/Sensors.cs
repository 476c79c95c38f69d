/*
 * Reads four machine values on demand: the warmest GPU temperature, whether the first NVIDIA GPU
 * reports a clock-lowering reason, the processor's performance limit and physical memory load. The
 * methods share no data. The only state is lazy one-time setup: the NVAPI entry points and the
 * performance counter are opened on first use and reused. Keep one instance for a whole session
 * and dispose it at the end. The temperature and memory reads hold nothing past the call.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Services.GameReport {
    /// <summary>
    /// Hardware and Windows-policy counters the frame rate alone cannot explain.
    /// None of them uses WMI:
    ///   GPU temperature .. D3DKMT kernel thunk (gdi32!D3DKMTQueryAdapterInfo, type 62).
    ///   GPU throttle ..... NVAPI NvAPI_GPU_GetPerfDecreaseInfo, reached through
    ///                      nvapi64.dll's query interface by function id.
    ///   CPU cap .......... the "% Performance Limit" performance counter.
    ///   Memory ........... GlobalMemoryStatusEx.
    /// The hardware methods return “unknown” (-1 or null) rather than throwing, so the
    /// report says Windows could not tell, instead of inventing a cause.
    /// </summary>
    public sealed class Sensors : IDisposable {
        /// <summary>
        /// Created on the first CpuPerformanceLimit call and released by Dispose. It stays null
        /// when the counter is absent.
        /// </summary>
        private PerformanceCounter _cpuLimit;
        /// <summary>
        /// Set before the setup attempt, so a missing counter is looked up only once.
        /// </summary>
        private bool _cpuLimitTried;

        #region D3DKMT

        /// <summary>
        /// Field order and types must match the native structure exactly, because the thunks read
        /// it by position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct D3DKMT_ENUMADAPTERS2 {
            public uint NumAdapters;
            public IntPtr pAdapters;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct D3DKMT_QUERYADAPTERINFO {
            public uint hAdapter;
            public int Type;
            public IntPtr pPrivateDriverData;
            public uint PrivateDriverDataSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct D3DKMT_CLOSEADAPTER {
            public uint hAdapter;
        }

        [DllImport("gdi32.dll")]
        private static extern int D3DKMTEnumAdapters2(ref D3DKMT_ENUMADAPTERS2 e);

        [DllImport("gdi32.dll")]
        private static extern int D3DKMTQueryAdapterInfo(ref D3DKMT_QUERYADAPTERINFO q);

        [DllImport("gdi32.dll")]
        private static extern int D3DKMTCloseAdapter(ref D3DKMT_CLOSEADAPTER c);

        /// <summary>Warmest adapter in Celsius, or -1. Type 62 fills a 64-byte block whose
        /// value at offset 56 is the temperature in tenths of a degree.</summary>
        public double GpuTemperature() {
            double best = -1;
            try {
                var e = new D3DKMT_ENUMADAPTERS2();
                // The first call passes a null adapter buffer to learn only the count, and the
                // second call below fills the buffer.
                if (D3DKMTEnumAdapters2(ref e) != 0 || e.NumAdapters == 0) return -1;
                const int rec = 20; // bytes per adapter record, handle first
                var list = Marshal.AllocHGlobal(rec * (int)e.NumAdapters);
                try {
                    e.pAdapters = list;
                    if (D3DKMTEnumAdapters2(ref e) != 0) return -1;
                    for (int i = 0; i < e.NumAdapters; i++) {
                        // Only the handle at the start of each record is read. Each handle is
                        // closed in the finally below whether or not the query succeeds.
                        uint h = (uint)Marshal.ReadInt32(list, i * rec);
                        var buf = Marshal.AllocHGlobal(64);
                        try {
                            // Zeroing the block means a driver that fills fewer than 64 bytes
                            // leaves 0 at offset 56, which the range check rejects.
                            for (int z = 0; z < 64; z++) Marshal.WriteByte(buf, z, 0);
                            var q = new D3DKMT_QUERYADAPTERINFO { hAdapter = h, Type = 62, pPrivateDriverData = buf, PrivateDriverDataSize = 64 };
                            if (D3DKMTQueryAdapterInfo(ref q) == 0) {
                                int v0 = Marshal.ReadInt32(buf, 56);
                                // Only 1 to 1499 tenths are accepted, so 723 becomes 72.3 °C. With
                                // several adapters the highest value wins.
                                if (v0 > 0 && v0 < 1500) best = Math.Max(best, v0 / 10.0);
                            }
                        } finally {
                            Marshal.FreeHGlobal(buf);
                            var c = new D3DKMT_CLOSEADAPTER { hAdapter = h };
                            D3DKMTCloseAdapter(ref c);
                        }
                    }
                } finally { Marshal.FreeHGlobal(list); }
            } catch (Exception) { return -1; }
            return best;
        }

        #endregion

        #region NVAPI throttle

        /// <summary>
        /// The function pointers fetched by id are turned into these delegates unchecked, so each
        /// signature must match its native function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvInit();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvEnumGpus([Out] IntPtr[] handles, out uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvPerfDecrease(IntPtr gpu, out uint flags);

        [DllImport("nvapi64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr nvapi_QueryInterface(uint id);

        private IntPtr _nvGpu = IntPtr.Zero;
        /// <summary>
        /// Guards the one-time NVAPI setup. After a failed setup _nvGpu stays zero and every later
        /// call returns null.
        /// </summary>
        private bool _nvTried = false;
        private NvPerfDecrease _nvPerf;

        /// <summary>
        /// true when NVAPI reports a perf-decrease flag – the GPU itself, not a program, is
        /// dropping its own clocks. Bits 0x1, 0x2 and 0x10 count as throttling; null if unknown.
        /// </summary>
        public bool? GpuThrottled() {
            try {
                if (!_nvTried) {
                    _nvTried = true;
                    // Only the 64-bit NVAPI library is imported, so a 32-bit process returns null
                    // at once.
                    if (IntPtr.Size != 8) return null;
                    var init = Nv<NvInit>(0x0150E828);
                    var enumG = Nv<NvEnumGpus>(0xE5AC921F);
                    _nvPerf = Nv<NvPerfDecrease>(0x7F7F4600);
                    if (init == null || enumG == null || _nvPerf == null || init() != 0) return null;
                    // Only the first GPU returned is watched afterwards.
                    var gpus = new IntPtr[64]; uint count;
                    if (enumG(gpus, out count) != 0 || count == 0) return null;
                    _nvGpu = gpus[0];
                }
                if (_nvGpu == IntPtr.Zero || _nvPerf == null) return null;
                uint flags;
                if (_nvPerf(_nvGpu, out flags) != 0) return null;
                // Flags 0x4 alone give false, while 0x12 gives true through bit 0x2.
                return (flags & (0x1 | 0x2 | 0x10)) != 0;
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// Looks up an entry point by id and wraps it as a delegate, or returns null when NVAPI has
        /// no such function. A missing nvapi64.dll throws instead, and the caller's catch turns
        /// that into null.
        /// </summary>
        private static T Nv<T>(uint id) where T : class {
            var p = nvapi_QueryInterface(id);
            if (p == IntPtr.Zero) return null;
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        #endregion

        #region CPU cap

        /// <summary>% Performance Limit: 100 = free, below that = Windows is capping the CPU.
        /// -1 if the counter does not exist.</summary>
        public double CpuPerformanceLimit() {
            try {
                if (!_cpuLimitTried) {
                    _cpuLimitTried = true;
                    if (PerformanceCounterCategory.CounterExists("% Performance Limit", "Processor Information")) {
                        // Read-only counter for the processor total. The first NextValue result is
                        // taken and thrown away, and later calls return fresh readings.
                        _cpuLimit = new PerformanceCounter("Processor Information", "% Performance Limit", "_Total", true);
                        _cpuLimit.NextValue();
                    }
                }
                // Stays -1 for good when the counter does not exist, because setup is never
                // retried.
                return _cpuLimit == null ? -1 : _cpuLimit.NextValue();
            } catch (Exception) { return -1; }
        }

        #endregion

        #region Memory

        /// <summary>
        /// Layout must match the Windows structure field for field, and dwLength is set to its
        /// managed size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MEMORYSTATUSEX {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

        /// <summary>Physical-memory load in percent, as Windows itself reports it
        /// (GlobalMemoryStatusEx), or 0 if the call fails.</summary>
        public static double MemoryPercent() {
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
            // dwMemoryLoad is already a whole percent from 0 to 100. A failed call yields 0, which
            // stays below the 92 percent threshold StutterCauses uses.
            return GlobalMemoryStatusEx(ref m) ? m.dwMemoryLoad : 0;
        }

        #endregion

        public void Dispose() {
            // Exceptions are swallowed so disposal never fails. A second call only disposes the
            // same counter again.
            try { _cpuLimit?.Dispose(); } catch (Exception) { }
        }
    }
}
