/*
 * Builds the list of non-Windows services shown to the user and switches one between starting
 * automatically and on demand. List() joins the services Windows reports with each one's registry
 * key, finds the program behind it (following svchost to its ServiceDll), reads each file's
 * company name once, drops drivers and Windows' own parts, and sorts by display name.
 * SetStartsWithWindows rewrites the start type through the Service Control Manager in ChangeStart,
 * updates the item only once that succeeds, then starts or stops the service at once. Every
 * failure comes back as a message string, and null means success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Services.StartupOptimizer
{
    /// <summary>One service that starts with Windows.</summary>
    public class StartupServiceItem
    {
        public string Name { get; set; }            // the service's name – what Windows calls it
        public string DisplayName { get; set; }     // the name shown to the user
        public string Publisher { get; set; }       // who wrote the program that runs it
        public string Path { get; set; }            // the program on disk
        public int StartType { get; set; }          // 0 boot · 1 system · 2 automatic · 3 manual · 4 disabled
        public bool Delayed { get; set; }           // automatic, but a little after everything else
        public bool Running { get; set; }
        public bool IsOurs { get; set; }            // ours – never yours to turn off
        /// <summary>
        /// False when the service is running and does not accept a stop request.
        /// </summary>
        public bool CanStop { get; set; } = true;
        /// <summary>
        /// True only for type 2, so a delayed automatic service counts, while boot (0) and system
        /// (1) services do not.
        /// </summary>
        public bool StartsWithWindows => StartType == 2;

        public string StartText => StartupServices.StartText(StartType, Delayed);
    }

    /// <summary>
    /// What starts with Windows – the list that slows the boot.
    ///
    /// It reads Windows' own list of services, and turns one off the way
    /// Windows itself would: by changing what it's set to do. It doesn't
    /// touch anyone's files.
    /// </summary>
    public static class StartupServices
    {
        /// <summary>
        /// List() compares service names with this case-insensitively to set IsOurs, and
        /// SetStartsWithWindows refuses any item marked that way.
        /// </summary>
        public const string OwnServiceName = "FennoLinUninstaller";

        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        // ---- changing what a service is set to do ---------------------

        private const uint SC_MANAGER_CONNECT       = 0x0001;
        private const uint SERVICE_CHANGE_CONFIG    = 0x0002;
        /// <summary>
        /// Passed for the service type and error-control arguments, so ChangeServiceConfig changes
        /// only the start type.
        /// </summary>
        private const uint SERVICE_NO_CHANGE        = 0xFFFFFFFF;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machine, string db, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scm, string name, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig(IntPtr svc, uint type, uint start,
            uint error, string bin, string group, IntPtr tag, string deps,
            string user, string pwd, string display);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr h);

        public static List<StartupServiceItem> List()
        {
            var list = new List<StartupServiceItem>();
            // If the services can't be listed, carry on with none rather than fail.
            Dictionary<string, ServiceController> all;
            try
            {
                // Keyed case-insensitively so registry subkey names match service names whatever
                // their case. If the names cannot be read, or two differ only in case,
                // ToDictionary throws, the dictionary stays empty and every subkey is skipped
                // below, so the list comes back empty.
                all = ServiceController.GetServices().ToDictionary(s => s.ServiceName, s => s, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                all = new Dictionary<string, ServiceController>(StringComparer.OrdinalIgnoreCase);
            }
            // Cache from program path to company name, because many services share one file and
            // reading version info is slow.
            var publishers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // The 64-bit registry view is opened explicitly, so the services key is read the
                // same way whatever the bitness of the process.
                using (var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var services = view.OpenSubKey(ServicesKey))
                {
                    if (services == null) return list;

                    foreach (var name in services.GetSubKeyNames())
                    {
                        // Each key has its own try, so one unreadable service drops only that row.
                        try
                        {
                            ServiceController sc;
                            if (!all.TryGetValue(name, out sc)) continue;   // only real ones

                            using (var key = services.OpenSubKey(name))
                            {
                                if (key == null) continue;

                                int type  = Convert.ToInt32(key.GetValue("Type")  ?? 0);
                                // A missing Start value is treated as 3, Manual. A missing Type is
                                // 0, which fails the check below and skips the key.
                                int start = Convert.ToInt32(key.GetValue("Start") ?? 3);
                                if ((type & 0x30) == 0) continue;           // 0x10 / 0x20 = a service, not a driver

                                // A missing ImagePath becomes an empty string. ExePath then
                                // returns null, and IsWindowsPart treats a null path as Windows'
                                // own, so such services are never listed.
                                string image = Environment.ExpandEnvironmentVariables(key.GetValue("ImagePath") as string ?? "");
                                image = ExePath(image);

                                // svchost runs hosts for many services; the one behind it is the
                                // service's own dll, in its Parameters key. Find that instead, so
                                // the publisher column can tell MICROSOFT CORPORATION from a daemon.
                                if (IsSvchost(image))
                                {
                                    // If there is no Parameters key or no ServiceDll, the svchost
                                    // path is kept. The dll path gets variable expansion but is
                                    // not passed through ExePath.
                                    using (var p = key.OpenSubKey("Parameters"))
                                        image = Environment.ExpandEnvironmentVariables(p?.GetValue("ServiceDll") as string ?? image ?? "");
                                }

                                string pub;
                                // A null image is cached under the empty key, and Publisher
                                // returns null for it.
                                if (!publishers.TryGetValue(image ?? "", out pub))
                                    publishers[image ?? ""] = pub = Publisher(image);

                                // The ones Windows needs itself are not the user's to turn off,
                                // and they are most of the rows. Leave them out.
                                if (IsWindowsPart(image, pub)) continue;

                                bool running = false;
                                bool canStop = true;
                                // A service that is still starting counts as running. Reading
                                // Status can throw, for example for a service removed since it was
                                // listed, and then the row keeps running false and canStop true.
                                try { running = sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending; canStop = !running || sc.CanStop; } catch (Exception) { }

                                list.Add(new StartupServiceItem
                                {
                                    Name       = name,
                                    DisplayName = SafeDisplayName(sc, name),
                                    Publisher  = pub,
                                    Path       = image,
                                    StartType  = start,
                                    Delayed    = Convert.ToInt32(key.GetValue("DelayedAutostart") ?? 0) == 1,
                                    Running    = running,
                                    CanStop    = canStop,
                                    IsOurs     = string.Equals(name, OwnServiceName, StringComparison.OrdinalIgnoreCase)
                                });
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }

            // Every controller is disposed here, not inside the loop, because the loop only
            // borrows them from the dictionary.
            foreach (var s in all.Values) { try { s.Dispose(); } catch (Exception) { } }

            // Sorting happens only on this path. The early return when the services key is missing
            // gives back the empty list as it is.
            return list.OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string SafeDisplayName(ServiceController sc, string fallback)
        {
            // Reading DisplayName can throw, so the registry key name is used both then and when
            // the name is empty.
            try { return string.IsNullOrEmpty(sc.DisplayName) ? fallback : sc.DisplayName; }
            catch (Exception) { return fallback; }
        }

        // The start types, as they are shown to the user.
        public static string StartText(int startType, bool delayed)
        {
            switch (startType)
            {
                case 4:  return "Disabled";
                case 3:  return "Manual";
                case 2:  return delayed ? "Automatic (delayed)" : "Automatic";
                // Negative values, 0 and 1 all show as "Boot", while any value above 4 shows as
                // "Manual".
                default: return startType <= 1 ? "Boot" : "Manual";
            }
        }

        /// <summary>
        /// Where the daemon really is. The registry gives ImagePath, and it
        /// can be a whole command line, or a path with none of its spaces
        /// quoted. Take what exists.
        /// </summary>
        public static string ExePath(string image, Func<string, bool> exists = null)
        {
            exists = exists ?? System.IO.File.Exists;   // injectable so a test doesn't have to be in System32
            if (string.IsNullOrWhiteSpace(image)) return null;
            image = image.Trim();
            // Drops the \??\ prefix that native-style image paths carry, so File.Exists sees an
            // ordinary path.
            if (image.StartsWith(@"\??\")) image = image.Substring(4);

            if (image.StartsWith("\""))
            {
                int close = image.IndexOf('"', 1);
                // For "\"C:\a b\x.exe\" -k" the closing quote is found and C:\a b\x.exe is
                // returned. With no closing quote, or with empty quotes, the string is returned
                // with its quotes trimmed.
                return close > 1 ? image.Substring(1, close - 1) : image.Trim('"');
            }

            // Words are added back one at a time until the joined text is a file that exists or
            // ends in .exe. For C:\Program Files\App\app.exe -k, "C:\Program" fails both tests and
            // "C:\Program Files\App\app.exe" is returned before "-k" is added.
            var parts = image.Split(' ');
            string acc = "";
            foreach (var p in parts)
            {
                acc = acc.Length == 0 ? p : acc + " " + p;
                if (exists(acc)) return acc;
                if (acc.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return acc;
            }
            // If no prefix qualifies, only the first word is returned.
            return parts[0];
        }

        private static bool IsSvchost(string exe)
        {
            return exe != null && System.IO.Path.GetFileName(exe).Equals("svchost.exe", StringComparison.OrdinalIgnoreCase);
        }

        private static string Publisher(string file)
        {
            try
            {
                // Returns null for a missing or empty path, or for a file that has no company
                // name, and null also comes back if reading the version info throws.
                if (!string.IsNullOrEmpty(file) && System.IO.File.Exists(file))
                    return FileVersionInfo.GetVersionInfo(file).CompanyName?.Trim();
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>The rule the list hides by: Microsoft's, or in Windows' own folder.</summary>
        public static bool IsWindowsPart(string exe, string publisher)
        {
            // Any publisher containing Microsoft is hidden, wherever its file lives.
            if (publisher != null && publisher.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (string.IsNullOrEmpty(exe)) return true;
            string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // A file under the Windows folder is hidden only when it has no publisher, so a
            // third-party program there with a company name is still listed.
            return publisher == null && !string.IsNullOrEmpty(windir)
                && exe.StartsWith(windir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turn a service on or off. Off means not starting with Windows (set
        /// it to Manual) and, if it's running, stopping it now. On means back
        /// to automatic.
        /// </summary>
        public static string SetStartsWithWindows(StartupServiceItem s, bool on)
        {
            if (s == null) return "Nothing selected.";
            if (s.IsOurs)  return "This service runs DraleRel's Spyware Blocker. Turn the Blocker off in Secure instead.";

            // The start type is written first, and the item's StartType changes only if the write
            // succeeds. Turning it on sets plain Automatic, and the item's Delayed flag is left as
            // it was.
            string err = ChangeStart(s.Name, on ? 2 : 3);
            if (err != null) return err;
            s.StartType = on ? 2 : 3;

            // Already running? Turning it off should mean off – if the service
            // accepts a stop.
            try
            {
                // A fresh controller is opened, because the ones from List() have been disposed.
                using (var sc = new ServiceController(s.Name))
                {
                    // Start() and Stop() only send the request without waiting, so Running
                    // reflects what was asked for. A service in any other state, or one that
                    // refuses a stop, keeps its Running value.
                    if (on && sc.Status == ServiceControllerStatus.Stopped)
                    { sc.Start(); s.Running = true; }
                    else if (!on && sc.Status == ServiceControllerStatus.Running && sc.CanStop)
                    { sc.Stop(); s.Running = false; }
                }
            }
            catch (Exception ex)
            {
                // The start type has already been saved, so the message reports only that the
                // immediate start or stop failed.
                return (on ? "It will start with Windows, but it didn't start now: " : "It won't start with Windows any more, but it didn't stop now: ") + ex.Message;
            }
            return null;
        }

        private static string ChangeStart(string name, int start)
        {
            // Connect access is enough to open a service by name. The access to change its
            // configuration is asked for on the service handle itself.
            IntPtr scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (scm == IntPtr.Zero)
                return "Windows didn't let DraleRel change services (error " + Marshal.GetLastWin32Error().ToString() + ").";
            try
            {
                IntPtr svc = OpenService(scm, name, SERVICE_CHANGE_CONFIG);
                if (svc == IntPtr.Zero)
                    return Localization.Loc.F("Engine.Services.ChangeDenied", new object[]{Marshal.GetLastWin32Error()});
                try
                {
                    // Null strings and IntPtr.Zero leave the program path, group, tag,
                    // dependencies, account, password and display name unchanged.
                    if (!ChangeServiceConfig(svc, SERVICE_NO_CHANGE, (uint)start, SERVICE_NO_CHANGE,
                                             null, null, IntPtr.Zero, null, null, null, null))
                        return Localization.Loc.F("Engine.Services.ChangeDenied", new object[]{Marshal.GetLastWin32Error()});
                    return null;
                }
                finally { CloseServiceHandle(svc); }
            }
            finally { CloseServiceHandle(scm); }
        }
    }
}
