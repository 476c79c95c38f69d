/*
 * Suspends, resumes and kills a process by id. Each returns false instead of throwing when the
 * process cannot be opened or the call fails.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Services.Blocker
{
    public static class ProcessControl
    {
        const uint PROCESS_SUSPEND_RESUME = 0x0800;

        [DllImport("ntdll.dll")] static extern int NtSuspendProcess(IntPtr h);
        [DllImport("ntdll.dll")] static extern int NtResumeProcess(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Opens the process with only the suspend/resume right and treats a returned status of
        /// zero as success. The handle is closed even if the call throws.
        /// </summary>
        static bool Call(int pid, Func<IntPtr, int> f)
        {
            IntPtr h = OpenProcess(PROCESS_SUSPEND_RESUME, false, pid);
            if (h == IntPtr.Zero) return false;
            try { return f(h) == 0; }
            finally { CloseHandle(h); }
        }

        // Holds the process until it is resumed or killed.
        public static bool Suspend(int pid) { return Call(pid, NtSuspendProcess); }
        public static bool Resume(int pid) { return Call(pid, NtResumeProcess); }

        public static bool Kill(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    p.Kill();
                    // Waits up to three seconds for the exit but returns true either way. Any
                    // exception, such as an id that no longer exists, gives false.
                    p.WaitForExit(3000);
                }
                return true;
            }
            catch { return false; }
        }
    }
}
