/*
 * Process helpers shared by the app, the service and the popups: stopping every process that runs
 * from a given file, so the file can be removed, and opening a web page in the default browser.
 * The image path of each process is read with QueryFullProcessImageName, which works across
 * bitness and for processes whose modules can't be listed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Services.Interfaces;

namespace FennoLin.Utils
{
    public class ProcessUtils
    {
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint MB_OK = 0x0;
        private const uint MB_ICONINFORMATION = 0x40;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName, ref int lpdwSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

        /// <summary>
        /// Ends every process whose image is the file at filePath, compared as full paths without
        /// regard to case, and waits up to five seconds for each to exit. Processes that can't be
        /// read or ended are logged and skipped; nothing is thrown.
        /// </summary>
        public void KillProcessByFilePath(string filePath, ILog logger)
        {
            string target;
            try { target = Path.GetFullPath(filePath); }
            catch (Exception e)
            {
                logger?.Error("[KillProcessByFilePath] bad path " + filePath + ": " + e.Message);
                return;
            }

            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    var image = ImagePath(process.Id);
                    if (image == null || !string.Equals(image, target, StringComparison.OrdinalIgnoreCase)) continue;
                    logger?.Info("[KillProcessByFilePath] ending " + process.ProcessName + " (" + process.Id + ") running from " + target);
                    process.Kill();
                    // Kill only asks; the file stays locked until the process is gone.
                    process.WaitForExit(5000);
                }
                catch (Exception e)
                {
                    logger?.Error("[KillProcessByFilePath] process " + process.Id + ": " + e.Message);
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// The full path of the process's program, or null when the process can't be opened
        /// (gone, or protected). 1024 characters hold any path Windows gives here.
        /// </summary>
        private static string ImagePath(int pid)
        {
            var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                // 0 = a Win32 path such as C:\..., not the device form.
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Opens url in the default browser through the shell. When no browser takes it, Explorer
        /// is asked to open it; when that fails too and showMessage is set, message is shown to the
        /// user so they can open the address themselves. Returns nothing; failures are not thrown.
        /// </summary>
        public static void StartDefaultBrowser(string url, string message, bool showMessage)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return;
            }
            catch (Exception) { }

            try
            {
                // Explorer hands a URL to whatever is registered for its scheme.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + url + "\"") { UseShellExecute = false });
                return;
            }
            catch (Exception) { }

            if (showMessage && !string.IsNullOrEmpty(message))
            {
                try { MessageBox(IntPtr.Zero, message, "FennoLin", MB_OK | MB_ICONINFORMATION); }
                catch (Exception) { }
            }
        }
    }
}
