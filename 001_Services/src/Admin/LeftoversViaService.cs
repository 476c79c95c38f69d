/*
 * Lets the app ask the background service to remove the leftovers of a program installed under
 * HKEY_LOCAL_MACHINE once it is uninstalled. Begin and Clean send UninstallLeftovers requests with
 * the option "begin" or "clean" through JunkViaService. On the service, Handle records a grant on
 * begin when the program is among InstalledApps, and on clean runs CleanWork only when that grant
 * exists, is younger than GrantFor and the program is no longer listed. Grants are shared under
 * Gate and matched by name without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Services.Infrastructure;
using Services.Models.Uninstaller;
using Services.Uninstaller;

namespace Services.Admin
{
    /// <summary>
    /// Uninstall leftovers of a program installed for everyone, which only the service can remove.
    ///
    /// The app tells the service when it starts the uninstall (<see cref="Begin"/>) and asks for the
    /// clean afterwards (<see cref="Clean"/>). The service cleans only a program it saw installed for
    /// everyone at the start and no longer installed at the clean, within <see cref="GrantFor"/>.
    /// </summary>
    public static class LeftoversViaService
    {
        private static readonly Dictionary<string, GrantEntry> Grants =
            new Dictionary<string, GrantEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly object Gate = new object();

        /// <summary>How long a Begin is remembered for.</summary>
        public static TimeSpan GrantFor = TimeSpan.FromHours(6);

        /// <summary>The programs installed for everyone on this PC.</summary>
        public static Func<List<InstalledAppModel>> InstalledApps = () =>
            new UninstallerService(null).GetInstalledApps()
                .Where(a => a.RegistryHive == RegistryHive.LocalMachine)
                .ToList();

        /// <summary>
        /// InstalledApps, CleanWork and Now are delegates so the program list, the cleaning and the
        /// clock can be replaced.
        /// </summary>
        public static Func<InstalledAppModel, string> CleanWork = app =>
            new UninstallerService(null).CleanMachineLeftovers(app, new LoggerNLog());

        public static Func<DateTime> Now = () => DateTime.UtcNow;

        private class GrantEntry
        {
            public InstalledAppModel App;
            public DateTime Utc;
        }

        /// <summary>Tells the service the program's uninstall is starting. True when it took note.</summary>
        public static bool Begin(string programName)
        {
            if (string.IsNullOrWhiteSpace(programName) || !JunkViaService.Active()) return false;
            var r = JunkViaService.Send(new AdminRequest { Command = "UninstallLeftovers",
                Name = programName, Option = "begin" });
            // False both when the service refuses and when it gives no answer.
            return r != null && r.Ok;
        }

        /// <summary>Asks the service to clean the program's leftovers. The service's answer, or null.</summary>
        public static string Clean(string programName)
        {
            if (string.IsNullOrWhiteSpace(programName) || !JunkViaService.Active()) return null;
            var r = JunkViaService.Send(new AdminRequest { Command = "UninstallLeftovers",
                Name = programName, Option = "clean" });
            if (r == null || !r.Ok) return null;
            // A null message becomes an empty string, so any non-null result means the service
            // cleaned.
            return r.Message ?? "";
        }

        /// <summary>True when the file is outside the user profiles.</summary>
        public static bool IsMachineFile(string path)
        {
            try {
                var full = System.IO.Path.GetFullPath(path);
                // The parent of the current profile stands for the profiles folder, so C:\Users\x
                // gives C:\Users; anything not under it counts as a machine file, and so does a
                // path that can't be resolved.
                var users = System.IO.Path.GetDirectoryName(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? "C:\\Users";
                return !full.StartsWith(users.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
            } catch (Exception) {
                return true;
            }
        }

        /// <summary>True when the key is under HKEY_LOCAL_MACHINE or HKEY_CLASSES_ROOT.</summary>
        public static bool IsMachineKey(string key)
        {
            var k = (key ?? "").TrimStart('\\').ToUpperInvariant();
            // Leading backslashes and case are ignored; a bare hive name with nothing after it
            // doesn't match.
            return k.StartsWith("HKEY_LOCAL_MACHINE\\") || k.StartsWith("HKLM\\") ||
                   k.StartsWith("HKEY_CLASSES_ROOT\\") || k.StartsWith("HKCR\\");
        }

        /// <summary>Remembers a program installed for everyone as being uninstalled.</summary>
        public static void Grant(InstalledAppModel app)
        {
            // Only named programs from the local-machine hive are recorded, replacing any earlier
            // grant of that name.
            if (app == null || string.IsNullOrWhiteSpace(app.Name) || app.RegistryHive != RegistryHive.LocalMachine) return;
            lock (Gate) {
                Grants[app.Name] = new GrantEntry { App = app, Utc = Now() };
            }
        }

        public static void ResetForTests()
        {
            // Forgets every grant.
            lock (Gate) {
                Grants.Clear();
            }
        }

        /// <summary>The service's side of <see cref="Begin"/> and <see cref="Clean"/>.</summary>
        public static AdminResponse Handle(string name, string option)
        {
            // Names longer than 260 characters are refused before any lookup.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 260) return AdminResponse.Denied("bad name");

            if (option == "begin") {
                var app = InstalledApps().FirstOrDefault(a =>
                    string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
                if (app == null) return AdminResponse.Denied("not installed for everyone on this PC");
                lock (Gate) {
                    // Keyed by the installed program's own spelling; lookups ignore case, so a
                    // clean with different casing still finds it.
                    Grants[app.Name] = new GrantEntry { App = app, Utc = Now() };
                }
                return AdminResponse.Success(null);
            }
            if (option != "clean") return AdminResponse.Denied("bad option");

            GrantEntry grant;
            lock (Gate) {
                if (!Grants.TryGetValue(name, out grant)) grant = null;
            }
            // Example: with six hours, a begin at 10:00 still allows a clean at 15:59 but not at
            // 16:01.
            if (grant == null || Now() - grant.Utc > GrantFor) {
                return AdminResponse.Denied("the service didn't see this program uninstalled");
            }
            if (InstalledApps().Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))) {
                return AdminResponse.Denied("still installed");
            }
            lock (Gate) {
                // The grant is used up before cleaning, so a second clean of the same name is
                // refused.
                Grants.Remove(name);
            }
            // The answer carries CleanWork's text as its message.
            return AdminResponse.Success(CleanWork(grant.App));
        }
    }
}
