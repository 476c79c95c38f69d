/*
 * Runs one external program with no window, stdin closed and both output streams captured, then
 * reports the exit code, a timeout, a cancellation or a start failure in a ProcessResult. Run
 * polls the child every 250 ms against the caller's token and a deadline. On timeout it kills the
 * tree inline; on cancellation it hands the process to a background task and returns at once.
 * KillTree falls back to killing only the root process when taskkill cannot do the job.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Services.SoftwareUpdater {
    // Separate stdout/stderr drained independently (redirecting both without concurrent
    // reads deadlocks on a full pipe). Timeout and cancellation kill the whole tree via
    // taskkill /T, not just the root.
    public sealed class ProcessRequest {
        public string FileName { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        /// <summary>
        /// A zero or negative value means the three-minute default that Run applies.
        /// </summary>
        public TimeSpan Timeout { get; set; }
        /// <summary>
        /// The token is only checked between 250 ms waits, so cancellation takes effect at the next
        /// poll.
        /// </summary>
        public CancellationToken Cancel { get; set; }
    }

    public sealed class ProcessResult {
        /// <summary>
        /// This is set only when the process ended on its own; it stays 0 after a timeout, a
        /// cancellation or a start failure.
        /// </summary>
        public int ExitCode { get; set; }
        public bool TimedOut { get; set; }
        public bool Cancelled { get; set; }
        public bool StartFailed { get; set; }
        /// <summary>
        /// Holds the message of the exception thrown by Start or by the wait loop.
        /// </summary>
        public string Error { get; set; }
        /// <summary>
        /// All stdout lines come first, then all stderr lines, not interleaved in the order they
        /// arrived.
        /// </summary>
        public string Output { get; set; } = "";
    }

    public static class ProcessRunner {
        /// <summary>
        /// Serves as the default working directory and as the only place taskkill is loaded from.
        /// </summary>
        public static string System32 {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.System); }
        }

        public static ProcessResult Run(ProcessRequest r) {
            var result = new ProcessResult();
            var output = new StringBuilder();
            var errors = new StringBuilder();

            var psi = new ProcessStartInfo {
                FileName = r.FileName,
                Arguments = r.Arguments ?? "",
                WorkingDirectory = string.IsNullOrEmpty(r.WorkingDirectory) ? System32 : r.WorkingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            Process p = null;
            try {
                p = new Process { StartInfo = psi };
                // The handlers run on other threads while Run polls, so each builder is appended
                // to only under its own lock.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };

                try {
                    p.Start();
                } catch (Exception ex) {
                    result.StartFailed = true;
                    result.Error = ex.Message;
                    return result;
                }

                try { p.StandardInput.Close(); } catch (Exception) { }    // never let a child wait on stdin
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                // For example, a Timeout of zero gives a deadline three minutes after this point.
                var deadline = DateTime.UtcNow + (r.Timeout <= TimeSpan.Zero ? TimeSpan.FromMinutes(3) : r.Timeout);

                while (true) {
                    if (p.WaitForExit(250)) break;
                    if (r.Cancel.IsCancellationRequested) {
                        result.Cancelled = true;
                        // Setting p to null keeps the finally block from disposing a process that
                        // the background task still needs for KillTree.
                        var dying = p;
                        p = null;
                        Task.Run(() => { KillTree(dying); try { dying.Dispose(); } catch (Exception) { } });
                        break;
                    }
                    if (DateTime.UtcNow > deadline) {
                        result.TimedOut = true;
                        KillTree(p);
                        break;
                    }
                }

                if (!result.TimedOut && !result.Cancelled) {
                    // This is a further bounded wait before ExitCode is read from the exited
                    // process; the overload without a timeout also waits for the asynchronous
                    // output reads to end, which the timed one does not.
                    var exited = p;
                    Task.Run(() => exited.WaitForExit()).Wait(5000);
                    result.ExitCode = p.ExitCode;
                }
            } catch (Exception ex) {
                result.Error = ex.Message;
            } finally {
                try { p?.Dispose(); } catch (Exception) { }
            }

            // The captured text is taken under both locks, so no handler appends midway; after a
            // cancellation it holds whatever arrived before return.
            lock (output) lock (errors) {
                result.Output = output.ToString() + errors.ToString();
            }
            return result;
        }

        // Absolute System32 path, not the PATH-resolved "taskkill": a user-writable PATH
        // must not be able to substitute our own process-control tool.
        private static void KillTree(Process p) {
            try {
                // If taskkill.exe is missing, only the root process is killed, by the Kill call
                // below.
                var tk = Path.Combine(System32, "taskkill.exe");
                if (File.Exists(tk)) {
                    using (var kill = Process.Start(new ProcessStartInfo(tk, "/T /F /PID " + p.Id) {
                        UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = System32
                    })) {
                        kill?.WaitForExit(10000);    // bounded; never hang the cancel path
                    }
                }
            } catch (Exception) { }
            // This covers a failed or slow taskkill run: the root is killed directly if it is
            // still alive, and then awaited for at most 5 seconds.
            try { if (!p.HasExited) p.Kill(); } catch (Exception) { }
            try { p.WaitForExit(5000); } catch (Exception) { }
        }
    }
}
