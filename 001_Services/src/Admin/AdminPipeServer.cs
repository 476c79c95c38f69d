/*
 * Serves the admin command channel on a local named pipe. A background loop keeps one instance
 * waiting and hands each connected instance to a pool thread. It then prepares the next instance
 * straight away. On the pool thread the client's process, image, session and token are identified,
 * and one request is read under a time limit. The request goes to the shared AdminCommandHandler
 * and one response is written back. The first instance is created natively to claim the name and
 * refuse remote clients. Later instances use the same access rules. Dispose stops the loop with a
 * flag and a wake-up connection.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Services.Blocker;

namespace Services.Admin
{
    public class AdminPipeServer : IDisposable
    {
        /// <summary>
        /// Shared by every pool thread at once. The handler's own locks decide what runs in
        /// parallel.
        /// </summary>
        readonly AdminCommandHandler _handler;
        readonly Action<string> _log;
        /// <summary>
        /// Volatile because Dispose sets it on a thread other than the listen loop.
        /// </summary>
        volatile bool _stop;
        Thread _thread;

        /// <summary>
        /// Caps how many instances of the name can exist at once. The same cap goes to
        /// CreateNamedPipe.
        /// </summary>
        const int MaxInstances = 16;

        public AdminPipeServer(AdminCommandHandler handler, Action<string> log)
        {
            _handler = handler;
            _log = log ?? (_ => { });
        }

        // SYSTEM and interactive users may use the pipe; the network may not.
        public static PipeSecurity BuildSecurity()
        {
            var ps = new PipeSecurity();
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            // Interactive users get read, write and attribute rights but not FullControl, which
            // leaves out CreateNewInstance and changing the permissions.
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
                PipeAccessRights.ReadWrite | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl, AccessControlType.Deny));
            return ps;
        }

        public void Start()
        {
            // A background thread, so the listen loop never keeps the process alive.
            _thread = new Thread(Listen) { IsBackground = true, Name = "DraleRel admin pipe" };
            _thread.Start();
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafePipeHandle CreateNamedPipe(string name, uint openMode, uint pipeMode, uint maxInstances,
            uint outBuf, uint inBuf, uint timeout, ref SECURITY_ATTRIBUTES sa);

        const uint PIPE_ACCESS_DUPLEX = 3u;
        const uint FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000u;
        const uint PIPE_TYPE_BYTE = 0u;
        const uint PIPE_REJECT_REMOTE_CLIENTS = 8u;

        // The install folder a caller's image is checked against.
        public static string InstallFolderForCheck;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);

        [DllImport("kernel32.dll")]
        static extern bool ProcessIdToSessionId(uint pid, out uint session);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);

        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        void Listen()
        {
            // Counts consecutive errors. It resets after each connection and sets the backoff.
            int fails = 0;
            // A spare instance is made after each connection, so the next client has one to connect to.
            NamedPipeServerStream spare = null;
            bool firstEver = true;    // only the first instance uses FILE_FLAG_FIRST_PIPE_INSTANCE
            while (!_stop)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    // Uses the spare if there is one. firstEver is cleared only after an instance
                    // exists, so a failed first create is retried natively.
                    pipe = spare ?? CreateInstance(firstEver);
                    spare = null;
                    firstEver = false;
                    pipe.WaitForConnection();
                    fails = 0;
                    // The next instance is made before the client is served, so a listening
                    // instance stays open. If that fails, the failure is logged and the loop's
                    // next turn creates one.
                    try { spare = CreateInstance(false); }
                    catch (Exception ex) { _log($"[Admin] next pipe instance: {ex.Message}"); }
                    // Clearing pipe keeps the catch below from disposing an instance that Serve
                    // now owns.
                    var client = pipe; pipe = null;
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
                catch (Exception ex)
                {
                    try { pipe?.Dispose(); } catch (Exception) { }
                    if (_stop) break;
                    // Only the first three consecutive errors are logged. The wait is one second
                    // per failure, capped at 30, so the fifth failure waits 5 s and the fortieth
                    // waits 30 s.
                    if (++fails <= 3) _log($"[Admin] pipe error: {ex.Message}");
                    Thread.Sleep(Math.Min(30000, 1000 * fails));
                }
            }
            // An instance prepared before the stop was seen is released, so the name is freed.
            try { spare?.Dispose(); } catch (Exception) { }
        }

        // The first instance is created natively, so it can claim the name with FILE_FLAG_FIRST_PIPE_INSTANCE
        // and reject remote clients.
        static NamedPipeServerStream CreateInstance(bool first)
        {
            // Later instances use the managed constructor with the same access rules.
            if (!first) return new NamedPipeServerStream("DraleRel.Admin.1", PipeDirection.InOut,
                MaxInstances, PipeTransmissionMode.Byte, PipeOptions.None,
                4096, 4096, BuildSecurity());

            // The descriptor is copied to unmanaged memory for the native call and freed in the
            // finally block once the call has returned.
            var raw = BuildSecurity().GetSecurityDescriptorBinaryForm();
            var buf = Marshal.AllocHGlobal(raw.Length);
            try
            {
                Marshal.Copy(raw, 0, buf, raw.Length);
                var sa = new SECURITY_ATTRIBUTES
                {
                    nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES)),
                    lpSecurityDescriptor = buf,
                };
                var handle = CreateNamedPipe("\\\\.\\pipe\\DraleRel.Admin.1",
                    PIPE_ACCESS_DUPLEX | FILE_FLAG_FIRST_PIPE_INSTANCE,
                    PIPE_TYPE_BYTE | PIPE_REJECT_REMOTE_CLIENTS, MaxInstances, 4096, 4096, 0u, ref sa);
                if (handle.IsInvalid)
                {
                    int err = Marshal.GetLastWin32Error();
                    handle.Dispose();
                    // The two error codes singled out in the message are reported as the name
                    // being held by another program.
                    throw new IOException(
                        err == 5 || err == 231 ? $"another program holds the pipe name (error {err})" : $"CreateNamedPipe failed (error {err})");
                }
                // Wraps the handle as a synchronous, not yet connected stream that owns it.
                return new NamedPipeServerStream(PipeDirection.InOut, false, false, handle);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        void Serve(NamedPipeServerStream pipe)
        {
            // Disposes the pipe on every path, including the timeout and the exceptions.
            using (pipe)
            {
                try
                {
                    // The client is identified before anything is read. Its verdict and SID travel
                    // with the request.
                    var caller = Identify(pipe);

                    AdminRequest req = null;
                    // On its own thread - a client that sends half a request and stops sending holds neither the pool nor the listen loop, only its own thread.
                    var receiver = new Thread(() =>
                    {
                        try { req = AdminWire.Read<AdminRequest>(pipe); }
                        catch (Exception) { }
                    }) { IsBackground = true };
                    receiver.Start();
                    // Waits at most 10 seconds for one whole request. On timeout the request is
                    // dropped without a response or a log entry.
                    if (!receiver.Join(10000))
                    {
                        try { pipe.Dispose(); }         // wakes the read off
                        catch (Exception) { }
                        return;
                    }
                    // An unreadable request is answered Denied "bad request" without reaching the
                    // handler.
                    var response = req == null ? AdminResponse.Denied("bad request") : _handler.Handle(req, caller);
                    AdminWire.Write(pipe, response);
                    // Waits for the client to read the reply before the using block closes the
                    // pipe. Drain errors are ignored.
                    try { pipe.WaitForPipeDrain(); } catch (Exception) { }
                }
                catch (Exception ex)
                {
                    _log($"[Admin] request failed: {ex.Message}");
                }
            }
        }

        // Who is on the far end: process, image, session and verdict, then account and SID from the client's token.
        static AdminCaller Identify(NamedPipeServerStream pipe)
        {
            // A session of -1 marks an unknown session and stays unless the lookup succeeds.
            var caller = new AdminCaller { SessionId = -1 };

            IntPtr h = IntPtr.Zero;
            try
            {
                uint pid;
                if (GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out pid))
                {
                    // Opened with limited query rights, which are enough to read the image path.
                    h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, (int)pid);
                    // The pid is read again after the process is opened, so a reused pid isn't attributed to the client.
                    uint pid2;
                    if (h != IntPtr.Zero && GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out pid2) && pid2 == pid)
                    {
                        caller.ProcessId = (int)pid;
                        caller.ImagePath = ImagePathOf(h);
                        uint session;
                        // A failed lookup keeps -1.
                        caller.SessionId = ProcessIdToSessionId(pid, out session) ? (int)session : -1;
                        string why;
                        // The verdict is computed here, so Handle reuses it instead of checking
                        // again.
                        caller.Verdict = CallerCheck.Check(caller.ImagePath, InstallFolderForCheck, caller.SessionId, out why);
                        caller.VerdictWhy = why;
                    }
                }
            }
            catch (Exception) { }
            finally { if (h != IntPtr.Zero) CloseHandle(h); }
            // No verdict, WrongFile: if a program can't be identified, nothing it is asked to do is done for it
            if (caller.Verdict == null) { caller.Verdict = CallerCheck.Result.WrongFile; caller.VerdictWhy = "the calling process couldn't be read"; }

            try
            {
                // Impersonates the client long enough to read its token. If this fails, Sid stays
                // null and Handle refuses the request.
                pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
                {
                    using (var id = WindowsIdentity.GetCurrent(TokenAccessLevels.Query))
                    {
                        caller.Account = id.Name;
                        caller.Sid = id.User?.Value;
                        // Only the WriteDataFile check reads this flag.
                        caller.Elevated = ProtectionChanges.IsElevated(id);
                    }
                }));
            }
            catch (Exception) { }
            return caller;
        }

        static string ImagePathOf(IntPtr h)
        {
            // Holds 1024 characters, and size is passed in and out. A longer path makes the call
            // fail, and the method returns null.
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            if (!QueryFullProcessImageName(h, 0, sb, ref size)) return null;    // 0 = Win32 path
            return sb.ToString();
        }

        /// <summary>
        /// Looks up any pid directly, with no pipe re-check. It returns null when the process can't
        /// be opened or queried.
        /// </summary>
        internal static string ProcessImagePath(int pid)
        {
            var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try { return ImagePathOf(h); } finally { CloseHandle(h); }
        }

        public void Dispose()
        {
            // The woken instance is handed to Serve like any other client. The loop then ends at
            // its _stop check.
            _stop = true;
            // Connect once to wake the listener out of WaitForConnection.
            try
            {
                // Gives up after 200 ms, and any failure to connect is ignored.
                using (var wake = new NamedPipeClientStream(".", "DraleRel.Admin.1", PipeDirection.InOut))
                    wake.Connect(200);
            }
            catch (Exception) { }
        }
    }
}
