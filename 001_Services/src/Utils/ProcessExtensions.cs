/*
 * Starts a program in the desktop session of the user at the console from a service running as
 * LocalSystem: the console session's user token is duplicated into a primary token and the
 * program is created with it, with that user's environment block, on the interactive desktop.
 */
using System;
using System.Runtime.InteropServices;

namespace Services.Utils
{
    /// <summary>
    /// StartProcessAsCurrentUser chains Win32 calls in which each step needs the handle the step
    /// before it produced. The console session id gives the user's token, that token is duplicated
    /// into a primary token, and the primary token yields both the environment block and the new
    /// process. Any step that fails returns false at once, and the finally block releases only the
    /// handles that were actually obtained. The caller gets no process handle or id, only whether
    /// the start succeeded.
    /// </summary>
    public static class ProcessExtensions
    {
        /// <summary>
        /// WTSGetActiveConsoleSessionId returns this value when no session is attached to the
        /// console, for example during a session switch.
        /// </summary>
        private const uint INVALID_SESSION_ID = 0xFFFFFFFF;
        private const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const int CREATE_NO_WINDOW = 0x08000000;
        private const int CREATE_NEW_CONSOLE = 0x00000010;
        private const uint MAXIMUM_ALLOWED = 0x02000000;

        /// <summary>
        /// The field order and types follow the Win32 STARTUPINFO layout, because the struct is
        /// passed by reference to CreateProcessAsUser; reordering or retyping a field breaks the
        /// call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, int creationFlags, IntPtr environment,
            string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Starts appPath with cmdLine (which, as for CreateProcess, begins with the program
        /// itself) as the console user. False when no user is at the console or the start fails.
        /// </summary>
        public static bool StartProcessAsCurrentUser(string appPath, string cmdLine = null, string workDir = null, bool visible = true)
        {
            // Each handle starts as IntPtr.Zero so the finally block can tell which ones were
            // obtained before an early return.
            IntPtr userToken = IntPtr.Zero, primaryToken = IntPtr.Zero, environment = IntPtr.Zero;
            var processInfo = new PROCESS_INFORMATION();
            try
            {
                var sessionId = WTSGetActiveConsoleSessionId();
                // The short-circuit skips WTSQueryUserToken when no session exists; that call also
                // fails for a process without the Tcb privilege, such as one not running as
                // LocalSystem, and false is returned.
                if (sessionId == INVALID_SESSION_ID || !WTSQueryUserToken(sessionId, out userToken))
                {
                    return false;
                }
                // SecurityImpersonation (2), TokenPrimary (1)
                if (!DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, IntPtr.Zero, 2, 1, out primaryToken))
                {
                    return false;
                }
                // With inherit set to false the block comes from the user's own profile, not from
                // the service's environment.
                if (!CreateEnvironmentBlock(out environment, primaryToken, false))
                {
                    return false;
                }

                // cb must equal the marshalled size of the struct for the call to accept it, and
                // winsta0\default is the interactive desktop, where the user can see the program's
                // windows.
                var startupInfo = new STARTUPINFO
                {
                    cb = Marshal.SizeOf(typeof(STARTUPINFO)),
                    lpDesktop = "winsta0\\default",
                    dwFlags = 0x00000001, // STARTF_USESHOWWINDOW
                    wShowWindow = (short)(visible ? 5 : 0) // SW_SHOW : SW_HIDE
                };
                // CreateEnvironmentBlock builds a Unicode block, so CREATE_UNICODE_ENVIRONMENT is
                // required; visible gives 0x400 | 0x10 = 0x410, hidden gives 0x08000400.
                var flags = CREATE_UNICODE_ENVIRONMENT | (visible ? CREATE_NEW_CONSOLE : CREATE_NO_WINDOW);
                return CreateProcessAsUser(primaryToken, appPath, cmdLine, IntPtr.Zero, IntPtr.Zero, false, flags,
                    environment, workDir, ref startupInfo, out processInfo);
            }
            finally
            {
                if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
                // Closing these handles does not stop the started program; it only drops this
                // method's references to it.
                if (processInfo.hThread != IntPtr.Zero) CloseHandle(processInfo.hThread);
                if (processInfo.hProcess != IntPtr.Zero) CloseHandle(processInfo.hProcess);
                if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
                if (userToken != IntPtr.Zero) CloseHandle(userToken);
            }
        }
    }
}
