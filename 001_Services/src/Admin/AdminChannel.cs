/*
 * Decides who carries out an admin job. RunEx first sends the request through the swappable
 * Transport, which by default lets StartupHold answer and otherwise opens a named pipe to the
 * service. A reply from the service is final; only when no reply arrives does the job run in this
 * process, and only if this process is the service itself or elevated. Before anything is written
 * to the pipe, the server's process is found from the pipe handle and its image path compared with
 * the expected exe, with the SCM asked instead when that path can't be read. Shared state is
 * static: the once-per-run log keys, a 30-second window after a missed answer during which the
 * pipe isn't tried, and delegates that tests replace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Services.Utils;

namespace Services.Admin
{
    ///<summary>Asks the admin service to do a job, and says whether it was done.</summary>
    ///<remarks>
    ///This is the one place that decides <b>who</b> does a job - the service, by named pipe, or this process
    ///itself if there's no service - so <see cref="AdminPolicy"/> keeps only the rules and nothing about how
    ///they're sent.
    ///</remarks>
    public static class AdminChannel
    {
        ///<summary>True inside the service itself, which does each job directly.</summary>
        public static bool InService { get; set; }

        ///<summary>Ask the service to do it, running it here only if there isn't a service to ask.</summary>
        ///<returns>Whether it worked. A job the service was asked to do and refused is not retried here.</returns>
        public static bool Run(string what, AdminRequest request, Action elevatedFallback)
        {
            // Refused, failed and skipped all map to false; only the two done outcomes count as
            // success.
            var outcome = RunEx(what, request, elevatedFallback);
            return outcome == Outcome.DoneByService || outcome == Outcome.DoneInProcess;
        }

        ///<summary>Why a job is or isn't done here - <see cref="Skipped"/> is the only one nobody acted on.</summary>
        public enum Outcome
        {
            ///<summary>The service did it.</summary>
            DoneByService,
            ///<summary>The service was reached and answered "no". Running it here instead is not tried.</summary>
            RefusedByService,
            ///<summary>There's no service here (or it couldn't be reached), so this process did it.</summary>
            DoneInProcess,
            ///<summary>Tried here, where this user's own token is used, and it didn't work.</summary>
            FailedInProcess,
            ///<summary>Nobody did it - no service and not running as administrator, or nothing to run here.</summary>
            Skipped,
        }

        ///<summary>What actually happened, for callers that need to say so.</summary>
        public static Outcome RunEx(string what, AdminRequest request, Action elevatedFallback)
        {
            // Inside the service the pipe is never used, so the service doesn't send requests to
            // itself.
            if (!InService)
            {
                AdminResponse response = null;
                // A thrown exception and a null answer are treated alike: both mean nobody
                // answered and lead to the local attempt.
                try { response = Transport(request); }
                catch (Exception)
                {
                    response = null;   //no service, or something in the way - fall through and do it here if we can
                }

                if (response != null)
                {
                    if (response.Ok) return Outcome.DoneByService;
                    // The key includes the refusal code, so each different code for the same job
                    // is logged once per run.
                    LogOnce(what + " " + response.Code, "[Admin] service: " + what + " - " + response.Code +
                        (response.Message != null ? ": " + response.Message : ""));
                    // Returns before the elevated branch, so a refusal is never overridden by
                    // running the job here.
                    return Outcome.RefusedByService;
                }
            }

            // Reached inside the service, or outside it when the transport gave no answer.
            if (InService || IsElevated())
            {
                // With no fallback there is nothing to run here, so even an elevated process
                // reports Skipped.
                if (elevatedFallback == null) return Outcome.Skipped;
                try { elevatedFallback(); return Outcome.DoneInProcess; }
                catch (Exception ex)
                {
                    // The exception is logged once per job and not rethrown; the caller sees only
                    // FailedInProcess.
                    LogOnce(what + " in-process", "[Admin] " + what + " (in this process) failed: " + ex.GetType().Name + ": " + ex.Message);
                    return Outcome.FailedInProcess;
                }
            }

            // Not elevated and no answer: the job is logged once and dropped.
            LogOnce(what + " skipped", "[Admin] " + what + " skipped: the SpyZooka service isn't available and SpyZooka isn't running as administrator");
            return Outcome.Skipped;
        }

        ///<summary>Ask the service and take the answer as-is - for when every outcome, good or not, means something different and worth showing.</summary>
        ///<remarks>Null when there's no service to ask.</remarks>
        public static AdminResponse Send(AdminRequest request)
        {
            // Any exception is reported as null, the same as no service; no local fallback is
            // attempted.
            try { return Transport(request); }
            catch (Exception) { return null; }
        }

        ///<summary>Send a request over the named pipe. Null if the service isn't there - that's not an error, it means we do it ourselves.</summary>
        static AdminResponse SendOverPipe(AdminRequest request)
        {
            // StartupHold gets the first chance to answer; the pipe is used only when it returns
            // null.
            return StartupHold.TryHold(request) ?? SendWithoutHold(request);
        }

        ///<summary>Send over the pipe with no <see cref="StartupHold"/> in front of it - for the hold's own questions.</summary>
        ///<remarks>
        ///Public because <see cref="StartupHold"/> needs to ask these without going through itself.
        ///</remarks>
        public static AdminResponse SendWithoutHold(AdminRequest request)
        {
            //Once the service turns out not to be there, don't try again for half a minute.
            if (DateTime.UtcNow < _downUntilUtc) return null;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var answer = SendOverPipeOnce(request);
            // Only a missing answer opens the 30-second window; during it every call returns null
            // at once, so RunEx falls back to running the job here without waiting on the pipe.
            if (answer == null) _downUntilUtc = DateTime.UtcNow.AddSeconds(30);

            //Marked on the startup timing every time; logged only when slow.
            string line = "service request " + request?.Command + " took " + sw.ElapsedMilliseconds + " ms" +
                (answer == null ? " (no answer)" : "");
            // Marking the timing must never break a request, so its errors are ignored.
            try { if (Services.Startup.StartupTiming.Active) Services.Startup.StartupTiming.Mark(line); }
            catch (Exception) { }
            // Keyed by command, so each slow command is logged once per run however often it is
            // slow.
            if (sw.ElapsedMilliseconds >= 300)
                LogOnce("slow " + request?.Command, "[Admin] " + line);
            return answer;
        }

        static AdminResponse SendOverPipeOnce(AdminRequest request)
        {
            try
            {
                // Identification lets the server see who the client is but not act with the
                // client's token. Connect throws on timeout, and the catch below turns that into
                // null.
                using (var pipe = new NamedPipeClientStream(".", AdminWire.PipeName, PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Identification))
                {
                    //Bounded, so a service that isn't answering doesn't hold up the caller.
                    pipe.Connect(ConnectTimeoutMs);

                    //Only talk to our own service, and only with identification.
                    string why;
                    // The server is checked after connecting but before anything is written, so a
                    // request never reaches a process that fails the check.
                    if (!IsOurServer(pipe, out why))
                    {
                        LogOnce("server:" + why, "[Admin] not sending to the pipe's server: " + why);
                        return null;
                    }

                    // Request and answer share the open connection; a failure in either is caught
                    // below and seen by SendWithoutHold as the service being down.
                    AdminWire.Write(pipe, request);
                    return AdminWire.Read<AdminResponse>(pipe);
                }
            }
            catch (Exception) { return null; }
        }

        ///<summary>Is the process behind this pipe the service we'd send requests to?</summary>
        ///<remarks>
        ///The server's process is found from the pipe handle and its image path is compared with the file we
        ///expect. When the path can't be read, the SCM is asked whether our service <b>is</b> this process.
        ///</remarks>
        static bool IsOurServer(NamedPipeClientStream pipe, out string why)
        {
            why = null;

            uint pipeServer;
            // The pipe stays open inside the using block in SendOverPipeOnce, so the raw handle
            // stays valid for this call.
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out pipeServer))
            { why = "server process unknown"; return false; }

            string expected = ExpectedServerExe();
            // A null expected path refuses every server, so nothing is sent.
            if (expected == null) { why = "expected server path unknown"; return false; }

            // A null result means the path couldn't be read, which sends the check to the SCM
            // instead of failing it.
            string actual = AdminPipeServer.ProcessImagePath((int)pipeServer);
            if (actual == null)
            {
                //The path couldn't be read - ask the SCM whether our service is this process.
                string state;
                if (ServiceOwnsPipe(pipeServer, expected, out state)) return true;
                why = "server path unknown (pid " + pipeServer + "): " + state;
                return false;
            }
            // Both paths are normalised before comparing without case; an exception here reaches
            // the catch in SendOverPipeOnce and gives null.
            if (!string.Equals(Path.GetFullPath(actual), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase))
            { why = "server is " + actual; return false; }

            return true;
        }

        ///<summary>The same question answered by the SCM, for a process whose image path can't be read.</summary>
        ///<remarks>
        ///True only when the SCM says our service is the process behind the pipe <b>and</b> that its configured
        ///program is the file we expect.
        ///</remarks>
        internal static bool ServiceOwnsPipe(uint pipeServerPid, string expectedExe, out string why)
        {
            why = null;
            Tuple<uint, string> svc;
            // An exception's message becomes the reason given back to IsOurServer.
            try { svc = QueryOurService(); } catch (Exception ex) { svc = null; why = ex.Message; }
            if (svc == null) { why = why ?? "the SpyZooka service can't be queried"; return false; }
            // The SCM's process id must equal the pipe server's; a zero id never matches.
            if (svc.Item1 == 0 || svc.Item1 != pipeServerPid)
            { why = "the SpyZooka service is pid " + svc.Item1; return false; }

            //The executable is the first field of the configured command line, compared after GetFullPath.
            string config = ExeOfCommandLine(svc.Item2);
            try
            {
                // Paths that make GetFullPath throw are treated as no match.
                if (config != null && string.Equals(Path.GetFullPath(config), Path.GetFullPath(expectedExe), StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch (Exception) { }
            why = "the SpyZooka service runs " + svc.Item2;
            return false;
        }

        ///<summary>The program name in an SCM command line - quoted path, or the leading .exe.</summary>
        internal static string ExeOfCommandLine(string cmd)
        {
            // Examples: "\"C:\\A\\svc.exe\" -x" and "C:\\A\\svc.exe -x" both give C:\A\svc.exe;
            // "\"\"" gives null because the closing quote sits at index 1; a string with no ".exe"
            // is returned whole after trimming.
            if (string.IsNullOrWhiteSpace(cmd)) return null;
            cmd = cmd.Trim();
            if (cmd.StartsWith("\""))
            {
                int end = cmd.IndexOf('"', 1);
                return end > 1 ? cmd.Substring(1, end - 1) : null;
            }
            //Unquoted: only ever the program itself at the front, its arguments following after a space.
            int sp = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // The first ".exe" wins, and one at index 0 fails the sp > 0 test, so the whole string
            // is returned.
            return sp > 0 ? cmd.Substring(0, sp + 4) : cmd;
        }

        /// <summary>
        /// The least access these queries need: connecting to the SCM, then reading the service's
        /// configuration and status.
        /// </summary>
        const uint SC_MANAGER_CONNECT = 0x0001, SERVICE_QUERY_CONFIG = 0x0001, SERVICE_QUERY_STATUS = 0x0004;
        const int SC_STATUS_PROCESS_INFO = 0;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint serverProcessId);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr OpenSCManager(string machine, string database, uint access);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr OpenService(IntPtr scm, string name, uint access);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool QueryServiceStatusEx(IntPtr svc, int infoLevel, IntPtr buffer, int size, out int needed);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryServiceConfig(IntPtr svc, IntPtr buffer, int size, out int needed);
        [DllImport("advapi32.dll")]
        static extern bool CloseServiceHandle(IntPtr h);

        ///<summary>Our service's PID and its configured command line, both from the SCM.</summary>
        static Tuple<uint, string> QueryServiceFromScm()
        {
            // All three are released in the finally block on every return path, including the
            // early nulls.
            IntPtr scm = IntPtr.Zero, svc = IntPtr.Zero, buf = IntPtr.Zero;
            try
            {
                scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
                if (scm == IntPtr.Zero) return null;
                svc = OpenService(scm, ServiceSelfConfig.ServiceName, SERVICE_QUERY_CONFIG | SERVICE_QUERY_STATUS);
                if (svc == IntPtr.Zero) return null;

                //SERVICE_STATUS_PROCESS: dwProcessId is the eighth dword.
                buf = Marshal.AllocHGlobal(64);
                int needed;
                // A stopped or missing service, or a failed query, returns null, which
                // ServiceOwnsPipe reports as not queryable.
                if (!QueryServiceStatusEx(svc, SC_STATUS_PROCESS_INFO, buf, 64, out needed)) return null;
                uint pid = (uint)Marshal.ReadInt32(buf, 7 * 4);
                // Freed and zeroed so the finally block doesn't free it a second time before the
                // buffer is reused.
                Marshal.FreeHGlobal(buf); buf = IntPtr.Zero;

                // This first call, with no buffer, only learns the size needed; its false result
                // is expected and ignored, and a size over 64 KB is refused.
                QueryServiceConfig(svc, IntPtr.Zero, 0, out needed);
                if (needed <= 0 || needed > 64 * 1024) return null;
                buf = Marshal.AllocHGlobal(needed);
                if (!QueryServiceConfig(svc, buf, needed, out needed)) return null;
                //QUERY_SERVICE_CONFIG: 3 dwords then the lpBinaryPathName pointer.
                IntPtr path = Marshal.ReadIntPtr(buf, IntPtr.Size == 8 ? 16 : 12);
                // The path pointer points inside this buffer, so the string is copied out before
                // the finally block frees it.
                return Tuple.Create(pid, Marshal.PtrToStringUni(path));
            }
            finally
            {
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                if (svc != IntPtr.Zero) CloseServiceHandle(svc);
                if (scm != IntPtr.Zero) CloseServiceHandle(scm);
            }
        }

        static readonly HashSet<string> _loggedOnce = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        ///<summary>One line per distinct thing, per run.</summary>
        static void LogOnce(string key, string text)
        {
            // Only the set is locked; logging happens outside the lock, and a failing logger is
            // ignored.
            lock (_loggedOnce) { if (!_loggedOnce.Add(key)) return; }
            try { Log(text); } catch (Exception) { }
        }

        ///<summary>Forget what has been logged, for tests.</summary>
        public static void ResetForTests()
        {
            // Clears the log keys only; the down window and swapped delegates are left as they
            // are.
            lock (_loggedOnce) { _loggedOnce.Clear(); }
        }

        static void DefaultLog(string text)
        {
            // Any failure to get or use the logger is swallowed so logging never breaks a job.
            try { Utils.RegistryUtils.GetLogger().Warn(text); } catch (Exception) { }
        }

        ///<summary>The transport, swappable for tests.</summary>
        public static Func<AdminRequest, AdminResponse> Transport { get; set; } = SendOverPipe;

        /// <summary>
        /// Consulted only when no answer came back and this isn't the service.
        /// </summary>
        public static Func<bool> IsElevated { get; set; } = () => UacUtils.IsProcessElevated;

        ///<summary>Where log lines go, swappable for tests.</summary>
        public static Action<string> Log { get; set; } = DefaultLog;

        ///<summary>How long a request waits for a connection before giving up and doing it this way instead.</summary>
        public static int ConnectTimeoutMs { get; set; } = 1500;

        ///<summary>And don't try at all until then, once the service has been seen to be missing.</summary>
        static DateTime _downUntilUtc = DateTime.MinValue;

        ///<summary>The path the pipe's server must actually be running.</summary>
        ///<remarks>
        ///Read at connect time, from the folder of the entry assembly.
        ///</remarks>
        public static Func<string> ExpectedServerExe = () =>
        {
            // Any exception while building the path gives null, and IsOurServer then refuses every
            // server.
            try { return Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location ?? ""), ServiceSelfConfig.BinaryName); }
            catch (Exception) { return null; }
        };

        ///<summary>The SCM's own account for the service's PID and command line - swappable for tests.</summary>
        public static Func<Tuple<uint, string>> QueryOurService = QueryServiceFromScm;
    }

    ///<summary>Who connected to the pipe, as far as anyone can tell for certain.</summary>
    public class AdminCaller
    {
        public string Account { get; set; }
        public string Sid { get; set; }
        public string ImagePath { get; set; }
        public int ProcessId { get; set; }
        /// <summary>
        /// Starts at 1 unless set otherwise.
        /// </summary>
        public int SessionId { get; set; } = 1;

        ///<summary>What was decided about the caller, when it was asked.</summary>
        ///<remarks><c>null</c> means it wasn't asked.</remarks>
        public CallerCheck.Result? Verdict { get; set; }
        /// <summary>
        /// Goes with Verdict and explains it, for the log.
        /// </summary>
        public string VerdictWhy { get; set; }

        ///<summary>Whether the caller's own token is elevated.</summary>
        public bool Elevated { get; set; }
    }
}
