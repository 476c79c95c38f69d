/*
 * Does shell work for a background service on the signed-in user's desktop: starting programs,
 * opening links, and finding or running scheduled tasks. Every public action except FileExists and
 * AppPath goes through Sta, which runs the COM work on a fresh STA thread and turns exceptions or
 * a timeout into false. Launches are handed to explorer.exe through the ShellWindows →
 * IShellBrowser → IShellView → background-dispatch chain. Only OpenUri falls back to starting the
 * target directly.
 */
using Services.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Services.SoftwareUpdater
{
    /// <summary>The Windows side of <see cref="IUserShell"/> – the Task Scheduler for jobs,
    /// and the desktop's own shell for anything that runs as the logged-on user.</summary>
    public sealed class WindowsUserShell : IUserShell
    {
        private const int CSIDL_DESKTOP = 0;
        private const int SWC_DESKTOP = 8;
        private const int SWFO_NEEDDISPATCH = 1;
        private const int SVGIO_BACKGROUND = 0;
        private const int SW_SHOWNORMAL = 1;

        /// <summary>
        /// Upper bound for each Sta call; past it the caller gets false, though the worker thread
        /// may keep running.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromSeconds(15);

        public bool FileExists(string path) { return PathProbe.FileExists(path); }

        /// <summary>App Paths under HKLM first, then under HKCU.</summary>
        public string AppPath(string exeName)
        {
            // Hive order sets priority: a machine-wide App Paths entry wins over a per-user one.
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using (RegistryKey k = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exeName))
                    {
                        // Reads the key's default value and strips spaces and quotes, so a quoted
                        // path such as "C:\App\a.exe" loses its quotes. A missing key or value
                        // gives an empty string, which moves on to the next hive, and so does any
                        // registry error.
                        string v = (k?.GetValue(null) as string ?? "").Trim().Trim('"');
                        if (v.Length > 0)
                        {
                            return Environment.ExpandEnvironmentVariables(v);
                        }
                    }
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Through explorer.exe, never a detached Process.Start, so the child is
        /// started by the interactive desktop's shell and shows up on that desktop.
        /// </summary>
        public bool LaunchAsUser(string file, string args)
        {
            // A null args becomes empty, and the working folder is the file's own folder.
            // GetDirectoryName gives null for a root path, which falls back to empty.
            return Sta(() => ShellExecuteFromExplorer(file, args ?? "", Path.GetDirectoryName(file) ?? ""));
        }

        /// <summary>
        /// ShellExecute through explorer first; only if that can't be had does it
        /// fall back to UseShellExecute.
        /// </summary>
        public bool OpenUri(string uri)
        {
            if (string.IsNullOrEmpty(uri)) { return false; }

            // A false here covers a missing desktop shell, a failure anywhere along the explorer
            // chain, and a timeout.
            if (Sta(() => ShellExecuteFromExplorer(uri, "", "")))
            {
                return true;
            }
            try
            {
                // The fallback starts the URI from this process itself, under its own account and
                // session rather than through the desktop shell.
                ProcessStartInfo psi = new ProcessStartInfo(uri) { UseShellExecute = true };
                // Process.Start may return null when no new process is created. True reports only
                // that the call did not throw.
                using (Process.Start(psi)) { }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool TaskExists(string pattern)
        {
            return Sta(() => Tasks(pattern).Count > 0);
        }

        public bool RunTask(string pattern)
        {
            return Sta(() =>
            {
                // Tries candidates in Tasks order, the user's own first. The first task whose Run
                // succeeds ends the loop, and one that throws is passed over; Run(null) passes no
                // parameters.
                foreach (dynamic t in Tasks(pattern))
                {
                    try { t.Run(null); return true; }
                    catch (Exception) { }
                }
                return false;
            });
        }

        /// <summary>
        /// Every enabled task in the folder of <paramref name="pattern"/> whose leaf name
        /// matches its wildcard. Tasks whose name carries the current user's SID come first.
        /// </summary>
        private static List<object> Tasks(string pattern)
        {
            List<object> found = new List<object>();
            if (string.IsNullOrWhiteSpace(pattern)) { return found; }

            // Splits at the last backslash: "\Vendor\Update*" gives folder "\Vendor" and leaf
            // "Update*". "\Update*" (cut 0) and "Update*" (cut −1) both give the root folder "\".
            string trimmed = pattern.Trim();
            int cut = trimmed.LastIndexOf('\\');
            string folder = cut > 0 ? trimmed.Substring(0, cut) : "\\";
            Regex leaf = SelfUpdatingList.Wildcard(cut >= 0 ? trimmed.Substring(cut + 1) : trimmed);

            // Passing true makes a missing Schedule.Service registration throw, which Sta turns
            // into false. Connect with no arguments targets the local machine.
            dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
            service.Connect();
            dynamic dir;
            try { dir = service.GetFolder(folder); }
            catch (Exception) { return found; }   // folder not there → nothing, not an error

            dynamic tasks = dir.GetTasks(1 /*TASK_ENUM_HIDDEN*/);
            // The current user's own tasks are picked before anyone else's.
            string me = null;
            // If the identity or its SID can't be read, me stays null and every match lands in
            // found, with no reordering.
            try { using (WindowsIdentity id = WindowsIdentity.GetCurrent()) { me = id.User?.Value; } }
            catch (Exception) { }
            List<object> mine = new List<object>();

            foreach (dynamic task in tasks)
            {
                try
                {
                    string name = task.Name;
                    if (!leaf.IsMatch(name ?? "")) { continue; }
                    if (!(bool)task.Enabled) { continue; }
                    // A task counts as the user's own when its name contains the SID, ignoring
                    // case. A task that fails to report its name or state is skipped by the catch.
                    if (me != null && name.IndexOf(me, StringComparison.OrdinalIgnoreCase) >= 0) { mine.Add(task); }
                    else { found.Add(task); }
                }
                catch (Exception) { }
            }
            // Own tasks come first, then the rest, each group kept in enumeration order.
            mine.AddRange(found);
            return mine;
        }

        /// <summary>
        /// Runs the call on an STA thread, because the shell interfaces are
        /// apartment-threaded. Gives up after <see cref="Limit"/>.
        /// </summary>
        private static bool Sta(Func<bool> f)
        {
            bool ok = false;
            Thread t = new Thread(() => { try { ok = f(); } catch (Exception) { ok = false; } })
            { IsBackground = true, Name = "DraleRel shell" };
            // Must be set before Start, since the shell interfaces used here need a
            // single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // The thread is a background thread, so a hung COM call does not keep the process
            // alive. On timeout, && short-circuits and ok is never read.
            return t.Join(Limit) && ok;
        }

        private static readonly Guid SID_STopLevelBrowser = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");

        /// <summary>
        /// FindWindowSW(CSIDL_DESKTOP, SWC_DESKTOP, SWFO_NEEDDISPATCH) returns the desktop's
        /// shell window. Walking it down to IShellBrowser → active IShellView → its
        /// background dispatch object → .Application.ShellExecute() has explorer.exe
        /// itself do the launch, which puts the child on that user's desktop.
        /// </summary>
        private static bool ShellExecuteFromExplorer(string file, string args, string dir)
        {
            Type sw = Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"), true);   // ShellWindows
            IShellWindows shellWindows = (IShellWindows)Activator.CreateInstance(sw);

            object loc = CSIDL_DESKTOP, locRoot = null;
            int hwnd;
            // With SWFO_NEEDDISPATCH the desktop window's dispatch object comes back. A null
            // result means no such window was found, and the method returns false.
            var disp = shellWindows.FindWindowSW(ref loc, ref locRoot, SWC_DESKTOP, out hwnd, SWFO_NEEDDISPATCH) as IServiceProvider;
            if (disp == null) { return false; }

            Guid stop = SID_STopLevelBrowser, IID_IShellBrowser = typeof(IShellBrowser).GUID;
            IShellBrowser browser = disp.QueryService(ref stop, ref IID_IShellBrowser) as IShellBrowser;
            if (browser == null) { return false; }

            IShellView view;
            // QueryActiveShellView keeps its HRESULT (PreserveSig), so a nonzero code is a failure
            // rather than an exception.
            if (browser.QueryActiveShellView(out view) != 0 || view == null) { return false; }

            Guid IID_IDispatch = new Guid("00020400-0000-0000-C000-000000000046");
            object background;
            // Requesting the view background as IDispatch gives the folder view's automation
            // object. Its Application property is the shell object that performs the launch.
            if (view.GetItemObject(SVGIO_BACKGROUND, ref IID_IDispatch, out background) != 0 || background == null) { return false; }

            dynamic app = ((dynamic)background).Application;
            app.ShellExecute(file, args, dir, "open", SW_SHOWNORMAL);
            // True means the ShellExecute call returned without throwing; it does not confirm the
            // target started.
            return true;
        }

        #region Shell COM
        /// <summary>
        /// Members are bound by vtable position, so their order must stay as declared.
        /// </summary>
        [ComImport, Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
        [InterfaceType(ComInterfaceType.InterfaceIsDual)]
        private interface IShellWindows
        {
            int Count { get; }
            [return: MarshalAs(UnmanagedType.IDispatch)]
            object Item([In, Optional, MarshalAs(UnmanagedType.Struct)] object index);
            [return: MarshalAs(UnmanagedType.IUnknown)]
            object _NewEnum();
            void Register([In, MarshalAs(UnmanagedType.IDispatch)] object pid, int hwnd, int swClass, out int plCookie);
            void RegisterPending(
                int lThreadId,
                [In, MarshalAs(UnmanagedType.Struct)] ref object pvarloc,
                [In, MarshalAs(UnmanagedType.Struct)] ref object pvarlocRoot,
                int swClass,
                out int plCookie);
            void Revoke(int lCookie);
            void OnNavigate(
                int lCookie,
                [In, MarshalAs(UnmanagedType.Struct)] ref object pvarLoc);
            void OnActivated(int lCookie, [MarshalAs(UnmanagedType.VariantBool)] bool fActive);
            [return: MarshalAs(UnmanagedType.IDispatch)]
            object FindWindowSW(
                [In, MarshalAs(UnmanagedType.Struct)] ref object pvarLoc,
                [In, MarshalAs(UnmanagedType.Struct)] ref object pvarLocRoot,
                int swClass,
                out int phwnd,
                int swfwOptions);
        }

        /// <summary>
        /// This nested interface hides System.IServiceProvider inside the class, so the cast in
        /// ShellExecuteFromExplorer uses this COM definition.
        /// </summary>
        [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IServiceProvider
        {
            [return: MarshalAs(UnmanagedType.IUnknown)]
            object QueryService(ref Guid guidService, ref Guid riid);
        }

        [ComImport, Guid("000214E2-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellBrowser
        {
            /// <summary>
            /// These parameterless methods only hold vtable slots, so that QueryActiveShellView
            /// lands at its position; they must never be called.
            /// </summary>
            void GetWindow();
            void ContextSensitiveHelp();
            void InsertMenusSB();
            void SetMenuSB();
            void RemoveMenusSB();
            void SetStatusTextSB();
            void EnableModelessSB();
            void TranslateAcceleratorSB();
            void BrowseObject();
            void GetViewStateStream();
            void GetControlWindow();
            void SendControlMsg();
            [PreserveSig]
            int QueryActiveShellView(out IShellView ppshv);
        }

        [ComImport, Guid("000214E3-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellView
        {
            /// <summary>
            /// Same slot-holding scheme as IShellBrowser, placing GetItemObject at its vtable
            /// position.
            /// </summary>
            void GetWindow();
            void ContextSensitiveHelp();
            void TranslateAccelerator();
            void EnableModeless();
            void UIActivate();
            void Refresh();
            void CreateViewWindow();
            void DestroyViewWindow();
            void GetCurrentInfo();
            void AddPropertySheetPages();
            void SaveViewState();
            void SelectItem();
            [PreserveSig]
            int GetItemObject(uint uItem, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object ppv);
        }
        #endregion
    }
}
