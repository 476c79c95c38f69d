// Decision rules for the "Several copies running at once" health check: when several
// copies of the same program are left running together after it has closed. Only the pure
// decisions live here -- which programs may be reported, and how a group is reported --
// with no process listing, no registry and no service state, so the logic is testable on its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.BackgroundApps;
using Services.Localization;

namespace Services.ScanCategories
{
    /// <summary>
    /// Every decision here hangs on KnownSafeHelpers: a program whose file name is absent from that
    /// set is never reported or closed.
    /// </summary>
    public static class ExtraCopiesRules
    {
        /// <summary>Files whose leftover copies may be reported and closed; anything not
        /// listed here is never treated as a leftover.</summary>
        public static readonly HashSet<string> KnownSafeHelpers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether a program's copies are never treated as leftovers: anything not on
        /// the known list.</summary>
        public static bool NeverLeftover(string exePath)
        {
            // As the exact inverse of IsKnownSafeHelper, this treats a null, blank or unreadable
            // path as never a leftover.
            return !IsKnownSafeHelper(exePath);
        }

        /// <summary>The programs with leftover copies that may be reported: on the known list,
        /// not a browser and not protected; most leftovers first, then the most memory.</summary>
        public static List<BackgroundApp> Find(IEnumerable<BackgroundApp> apps, Func<string, string> publisherOf)
        {
            // A null list gives an empty result. The browser and protection checks use the file
            // name without its extension, and the publisher lookup goes through Safe, so a lookup
            // that throws just passes null. Example: 3 leftovers at 50 MB sorts ahead of 2
            // leftovers at 900 MB.
            return (apps ?? Enumerable.Empty<BackgroundApp>())
                .Where(a => a != null && a.Leftovers > 0 && !string.IsNullOrEmpty(a.ExePath))
                .Where(a => IsKnownSafeHelper(a.ExePath))
                .Where(a => !BackgroundAppsService.IsBrowser(Path.GetFileNameWithoutExtension(a.ExePath)))
                .Where(a => !BackgroundAppsService.IsProtected(Path.GetFileNameWithoutExtension(a.ExePath), a.ExePath, Safe(publisherOf, a.ExePath), null))
                .OrderByDescending(a => a.Leftovers)
                .ThenByDescending(a => a.MemoryMB)
                .ToList();
        }

        public static bool IsKnownSafeHelper(string exePath)
        {
            var f = SafeFileName(exePath);
            return f.Length > 0 && KnownSafeHelpers.Contains(f);
        }

        /// <summary>
        /// Path.GetFileName throws on illegal path characters in this framework; that is caught and
        /// turned into an empty name, which matches nothing.
        /// </summary>
        static string SafeFileName(string p) { try { return Path.GetFileName((p ?? "").Trim().Trim('"')) ?? ""; } catch (Exception) { return ""; } }

        static string Safe(Func<string, string> f, string p) { try { return f != null ? f(p) : null; } catch (Exception) { return null; } }

        /// <summary>How many copies a group has to spare. Nothing to spare is 0.</summary>
        public static int Extra(BackgroundApp a) { return a == null ? 0 : a.Leftovers; }

        public static string Detail(BackgroundApp a)
        {
            // The count given is the number of leftover copies, with the total copy count passed
            // as the extra argument for the text.
            var n = Extra(a);
            return Loc.P("Engine.BgApps.Leftovers", n, new object[] { a.Instances });
        }
    }
}
