/*
 * Turns a Windows Update driver offer into display text. Friendly and Details build the device
 * name and the version-and-date line, both relying on SplitTitle to pull maker, class and trailing
 * version out of the " - "-separated title, and on Maker to strip legal suffixes and shorten known
 * company names. FillInstalled must run before SamePublisher, OlderThanInstalled and Details can
 * see any installed data, since it copies the installed version, provider and date onto each
 * offer. InstalledFromWmi is one source for that lookup. Every reader accepts a null offer or
 * missing fields and falls back to a generic localized name or a default answer.
 */
using Services.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace Services.DriversUpdater
{
    /// <summary>
    /// Turns the manufacturer's initial-caps title into something a person would say.
    /// </summary>
    public static class DriverNames
    {
        public static string Friendly(OptionalDriver d)
        {
            // A null offer gets the generic localized name, because every later step reads fields
            // of d.
            if (d == null) return Loc.T("Scan.Detail.OptionalDriver.Name");

            // Only maker and class are taken from the title, and only as fallbacks for the offer's
            // own Manufacturer and DriverClass.
            SplitTitle(d.Title, out string titleMaker, out string titleClass, out _);

            string maker = Maker(!string.IsNullOrWhiteSpace(d.Manufacturer) ? d.Manufacturer : titleMaker);
            string cls = !string.IsNullOrWhiteSpace(d.DriverClass) ? d.DriverClass : titleClass;
            // kind is the Classes entry in its own casing, so "display" in the data becomes
            // "Display" and picks the matching resource key; an unlisted class leaves kind null.
            string kind = Classes.FirstOrDefault(c => string.Equals(c, cls, StringComparison.OrdinalIgnoreCase));

            // Maker + kind, in generic words rather than the manufacturer's corporate title.
            if (!string.IsNullOrEmpty(maker) && kind != null)
                return Loc.F("Scan.Detail.Driver.Name." + kind, maker);

            // No known kind. A model string beats a bare maker.
            if (!string.IsNullOrWhiteSpace(d.Model)) return d.Model;
            if (!string.IsNullOrEmpty(maker)) return Loc.F("Scan.Detail.Driver.Name.Other", maker);

            // Last resort is the raw title, then the generic name when even that is blank.
            return string.IsNullOrWhiteSpace(d.Title) ? Loc.T("Scan.Detail.OptionalDriver.Name") : d.Title;
        }

        /// <summary>
        /// Splits a title of " - "-separated segments. Maker and class are the first two segments
        /// when there are at least two; the version is the last segment when it is all numbers.
        /// </summary>
        public static void SplitTitle(string title, out string maker, out string cls, out string version)
        {
            version = null;
            maker = cls = null;

            // Example: "Intel - Display - 31.0.101.4502" gives the segments Intel, Display and
            // 31.0.101.4502, so maker Intel, class Display and version the last one. Blank
            // segments from doubled separators are dropped before counting.
            List<string> segments = (title ?? "").Split(new[] { " - " }, StringSplitOptions.None)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .ToList();

            // A single segment sets neither maker nor class, yet it can still be the version
            // below.
            if (segments.Count >= 2)
            {
                maker = segments[0];
                cls = segments[1];
            }

            string last = segments.LastOrDefault();
            if (last != null && Regex.IsMatch(last, @"^\d+(\.\d+){1,3}$"))
                version = last;
        }

        /// <summary>
        /// Each suffix is matched at the end of the name, case-insensitively; several entries
        /// differ only by a comma or period so that each spelling is removed whole.
        /// </summary>
        static readonly string[] LegalSuffixes =
        {
            ", Inc.", " Inc.", ", Inc", " Inc", " Incorporated",
            " Corporation", " Corp.", " Corp",
            " Co., Ltd.", " Co.,Ltd.", " Co. Ltd.", " Co., Ltd",
            " Ltd.", " Ltd", " LLC", " GmbH", " AG", " S.A.", " B.V.",
        };

        /// <summary>
        /// Marketing shortenings. Deliberately a short whitelist, not a stripping pass — every word
        /// here would be wrong on its own half the time, so we only collapse exact matches.
        /// </summary>
        static readonly Dictionary<string, string> KnownMakers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Advanced Micro Devices"] = "AMD",
            ["Realtek Semiconductor"] = "Realtek",
            ["Intel(R)"] = "Intel",
            ["Hewlett-Packard"] = "HP",
            ["Logitech International"] = "Logitech",
            ["Qualcomm Atheros"] = "Qualcomm",
            ["MediaTek"] = "MediaTek",   // their title writes it as "Mediatek"
        };

        /// <param name="raw">The manufacturer's name, or a title's first segment.</param>
        public static string Maker(string raw)
        {
            // Null or blank input comes back as an empty string, which callers treat as no maker.
            string s = (raw ?? "").Trim();
            // Longest first; run again so "Foo Inc., Ltd." loses both.
            bool changed = true;
            // Passes repeat until one removes nothing. "Foo Corp., Ltd." loses " Ltd." in the
            // first pass, after " Corp." was already checked, so a second pass is needed to reach
            // "Foo".
            while (changed)
            {
                changed = false;
                foreach (string suffix in LegalSuffixes)
                {
                    // The length check leaves a name made only of a suffix, such as ", Inc", as it
                    // is rather than emptying it.
                    if (s.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && s.Length > suffix.Length)
                    {
                        // TrimEnd clears the comma or space left before a suffix: "Foo, Ltd" loses
                        // " Ltd", becomes "Foo," and then "Foo".
                        s = s.Substring(0, s.Length - suffix.Length).TrimEnd(' ', ',');
                        changed = true;
                    }
                }
            }
            // The lookup runs on the stripped name, so "Realtek Semiconductor Corp." first loses "
            // Corp." and then maps to "Realtek".
            return KnownMakers.TryGetValue(s, out string short_) ? short_ : s;
        }

        // Each has a key under "Scan.Detail.Driver.Name.*".
        public static readonly string[] Classes =
        {
            "Monitor", "Mouse", "Keyboard", "HIDClass", "Net", "Display", "MEDIA", "Bluetooth",
            "USB", "Printer", "Image", "Camera", "System", "Firmware", "SoftwareComponent",
            "Extension", "DiskDrive", "SCSIAdapter", "Battery", "Biometric", "Sensor",
            "SmartCardReader", "AudioEndpoint",
        };

        /// <summary>
        /// The version at the end of the offered title, or null when the title ends otherwise.
        /// </summary>
        public static string NewVersion(OptionalDriver d)
        {
            // A null offer passes a null title, which yields a null version.
            SplitTitle(d?.Title, out _, out _, out string version);
            return version;
        }

        public static string OfferedMaker(OptionalDriver d)
        {
            SplitTitle(d?.Title, out string fromTitle, out _, out _);
            // Same precedence as Friendly: the offer's Manufacturer, otherwise the title's first
            // segment, both cleaned by Maker.
            return Maker(!string.IsNullOrWhiteSpace(d?.Manufacturer) ? d.Manufacturer : fromTitle);
        }

        /// <summary>
        /// Whether the newer version is from the same company. It drives which number we quote, so
        /// a motherboard vendor's shared device ID must not be measured against the chip vendor's.
        /// An unknown publisher on either side counts as the same.
        /// </summary>
        public static bool SamePublisher(OptionalDriver d)
        {
            // With no installed provider there is nothing to compare, so the offer counts as the
            // same company.
            if (d == null || string.IsNullOrWhiteSpace(d.InstalledProvider)) return true;
            string ours = OfferedMaker(d);
            if (string.IsNullOrEmpty(ours)) return true;
            string theirs = Maker(d.InstalledProvider);
            // Containment in either direction rather than equality, so after cleaning "AMD" and
            // "AMD Software" count as one publisher.
            return theirs.IndexOf(ours, StringComparison.OrdinalIgnoreCase) >= 0
                || ours.IndexOf(theirs, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The offer is an older, or the same, driver under a higher number. A motherboard vendor
        /// may reuse a chip's device ID with its own driver behind it, so the release date is
        /// checked before the number. Only asserts when it knows both sides.
        /// </summary>
        public static bool OlderThanInstalled(OptionalDriver d)
        {
            if (d == null) return false;

            // A date older than the installed one wins; a newer date means nothing, and when we
            // don't know both dates we fall back to the number.
            if (d.VerDate.HasValue && d.InstalledDate.HasValue && d.VerDate.Value.Date < d.InstalledDate.Value.Date)
                return true;

            // Numbers from different publishers follow unrelated schemes, so without a matching
            // publisher a lower number proves nothing and the answer is false.
            if (!SamePublisher(d)) return false;
            // An installed version that doesn't parse, or an offered title with no trailing
            // version, makes the answer false.
            if (!Version.TryParse(NewVersion(d) ?? "", out Version theirs)) return false;
            if (!Version.TryParse(d.InstalledVersion ?? "", out Version ours)) return false;
            // Example: offered 30.0.1 against installed 31.0.2 compares lower, so the offer is
            // flagged as older.
            return theirs < ours;
        }

        /// <param name="culture">Reads the app's chosen language when none is given; a test can pin one.</param>
        public static string Details(OptionalDriver d, System.Globalization.CultureInfo culture = null)
        {
            var parts = new List<string>();
            string to = NewVersion(d);

            // Quotes the from-to change only when both versions are known, differ and share a
            // publisher. Otherwise it gives just the offered version, or nothing when the title
            // has none.
            if (!string.IsNullOrEmpty(d?.InstalledVersion) && !string.IsNullOrEmpty(to)
                    && d.InstalledVersion != to && SamePublisher(d))
                parts.Add(Loc.F("Scan.Detail.Driver.VersionChange", d.InstalledVersion, to));
            else if (!string.IsNullOrEmpty(to))
                parts.Add(Loc.F("Scan.Detail.Driver.Version", to));

            // The release date uses the pinned culture when one is given, otherwise the app's.
            if (d != null && d.VerDate.HasValue)
                parts.Add(Loc.F("Scan.Detail.Driver.Released", LongDate(d.VerDate.Value, culture ?? Loc.Culture)));

            parts.Add(Loc.T("Scan.Detail.Drivers.FromWindowsUpdate"));

            // The Windows Update source line is always present and always last, even for a null
            // offer.
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// The locale's own long date pattern minus the day of the week.
        /// </summary>
        public static string LongDate(DateTime d, System.Globalization.CultureInfo c)
        {
            string p = c.DateTimeFormat.LongDatePattern;
            // Removing every weekday variant turns a pattern like "dddd, MMMM d, yyyy" into "MMMM
            // d, yyyy".
            foreach (string weekday in new[] { "dddd, ", "dddd,", "dddd ", " dddd", "dddd" })
                p = p.Replace(weekday, "");
            // Trimming removes any separator left at either end where the weekday was.
            return d.ToString(p.Trim(' ', ','), c);
        }

        /// <summary>
        /// Attaches the version each device in drivers already has.
        /// Never throws: a missing value just leaves the version null.
        /// </summary>
        public static void FillInstalled(IEnumerable<OptionalDriver> drivers, Func<Dictionary<string, string>> installedByHardwareId)
        {
            try
            {
                // Offers without a hardware ID can't be matched and are skipped. The list is built
                // once, so the lookup runs at most once.
                var present = drivers?.Where(d => d != null && !string.IsNullOrEmpty(d.HardwareId)).ToList();
                if (present == null || present.Count == 0) return; // no lookup when nothing has a hardware ID
                // The delegate is called only when at least one offer can use it, so the source
                // isn't queried needlessly.
                var installed = installedByHardwareId();
                if (installed == null) return;

                // Matching follows the supplied map's comparer. Offers with no entry keep their
                // existing InstalledVersion.
                foreach (OptionalDriver d in present)
                    if (installed.TryGetValue(d.HardwareId, out string v))
                        d.InstalledVersion = v;
            }
            catch (Exception) { /* version missing is non-fatal */ }
        }

        /// <summary>
        /// One installed driver as read from the system; any field may be null.
        /// </summary>
        public sealed class Installed
        {
            public string Version;
            public string Provider;
            public DateTime? Date;
        }

        /// <summary>
        /// Works like the string overload but also copies the provider and date, which
        /// SamePublisher and OlderThanInstalled need.
        /// </summary>
        public static void FillInstalled(IEnumerable<OptionalDriver> drivers, Func<Dictionary<string, Installed>> installedByHardwareId)
        {
            try
            {
                var present = drivers?.Where(d => d != null && !string.IsNullOrEmpty(d.HardwareId)).ToList();
                if (present == null || present.Count == 0) return; // no lookup when nothing has a hardware ID
                var installed = installedByHardwareId();
                if (installed == null) return;

                foreach (OptionalDriver d in present)
                    if (installed.TryGetValue(d.HardwareId, out Installed v) && v != null)
                    {
                        // All three fields are overwritten together, so a null Provider or Date in
                        // the map clears any earlier value.
                        d.InstalledVersion = v.Version;
                        d.InstalledProvider = v.Provider;
                        d.InstalledDate = v.Date;
                    }
            }
            catch (Exception) { /* version missing is non-fatal */ }
        }

        /// <summary>
        /// The installed driver's version for each hardware ID, from WMI. The first entry for a
        /// hardware ID wins.
        /// </summary>
        public static Dictionary<string, Installed> InstalledFromWmi()
        {
            // Keys are case-insensitive, so an offer's hardware ID matches regardless of letter
            // case.
            var map = new Dictionary<string, Installed>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT HardWareID, DriverVersion, DriverProviderName, DriverDate FROM Win32_PnPSignedDriver"))
                using (ManagementObjectCollection rows = searcher.Get())
                    foreach (ManagementObject row in rows)
                        using (row)
                        {
                            string hw = row["HardWareID"] as string;
                            string ver = row["DriverVersion"] as string;
                            // Rows without an ID or a version are skipped, and a repeated ID keeps
                            // its first row.
                            if (string.IsNullOrEmpty(hw) || string.IsNullOrEmpty(ver) || map.ContainsKey(hw)) continue;

                            DateTime? date = null;
                            // A bad date only loses the date; the row is still recorded with its
                            // version.
                            try
                            {
                                string raw = row["DriverDate"] as string; // CIM: "20260130000000.000000-000"
                                if (!string.IsNullOrEmpty(raw)) date = ManagementDateTimeConverter.ToDateTime(raw);
                            }
                            catch (Exception) { }

                            map[hw] = new Installed { Version = ver, Provider = row["DriverProviderName"] as string, Date = date };
                        }
            }
            catch (Exception) { /* return what we have */ }
            // A failing query returns whatever rows were read before it, possibly none, but never
            // null.
            return map;
        }
    }
}
