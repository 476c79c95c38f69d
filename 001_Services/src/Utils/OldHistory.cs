/*
 * Imports scan and cleanup history that an earlier build left in a per-user data folder and turns
 * it into OldScan records for display. Read collects two lists independently: cleaned items from a
 * SQLite table grouped by scan id, and scan reports parsed line by line from log files. An
 * exception from either source yields an empty list for that source, so the other still counts.
 * Merge then attaches each cleanup to the nearest report within twenty minutes and sorts
 * everything newest first. Both readers parse times as local and store them as UTC so the two
 * sources can be compared.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using Services.SecurityExtras;

namespace Services.Utils
{
    // Reads the history an OLD DraleRel build left behind, so a move to a newer
    // build keeps "your last scan".
    // Two sources, both written by the old app under %LOCALAPPDATA%\DraleRel:
    //   FennoLin.CH.db  — its own SQLite "Clean History" of cleaned items.
    //   ScanLogs\*.log   — the plain-text report of each scan, incl. spyware.
    // All of this is best-effort: a missing or odd file must never break Home.
    public static class OldHistory
    {
        /// <summary>
        /// One scan as shown in history; a record built only from the clean database has no Version
        /// and a BytesFound of 0.
        /// </summary>
        public class OldScan
        {
            /// <summary>
            /// Merge compares this value across both sources, so each reader converts its local
            /// time to UTC before setting it.
            /// </summary>
            public DateTime WhenUtc;
            public bool Cleaned;              // true = a cleanup of this scan is recorded
            /// <summary>
            /// Sum of the Files Size values of junk entries in one scan log.
            /// </summary>
            public long BytesFound;
            public string Version;            // from the scan log's "Version" header
            public List<OldCat> Cats = new List<OldCat>();   // our category keys
        }

        /// <summary>
        /// Per-category totals within one scan; each reader keeps at most one OldCat per Key in a
        /// scan, and Merge looks categories up by Key to keep it that way.
        /// </summary>
        public class OldCat
        {
            public string Key;                // "junk", "registry", "cookies", "defrag", "spyware"
            /// <summary>
            /// Set only from scan logs: a junk entry adds its file count (at least 1), and every
            /// other entry adds 1.
            /// </summary>
            public long Found;
            /// <summary>
            /// Set from the clean database as one per row; Merge adds these counts onto the
            /// matching category of a report.
            /// </summary>
            public long Cleaned;
            /// <summary>
            /// Both readers cap this list at 25 entries.
            /// </summary>
            public List<string> Items = new List<string>();  // for the detail grid
        }

        // Major.minor of the old version; "5.3" when it can't be read.
        public static string ShortVersion(string v)
        {
            // Example: "5.4.2" gives "5.4", while "6", ".1" and null lack two non-empty parts and
            // fall back to the default.
            var p = (v ?? "").Trim().Split('.');
            return (p.Length >= 2 && p[0].Length > 0 && p[1].Length > 0) ? p[0] + "." + p[1] : "5.3";
        }

        public static List<OldScan> Read(string localAppData = null)
        {
            // When localAppData is given, it replaces the per-user local application data folder
            // as the root.
            var dir = Path.Combine(localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel");
            List<OldScan> cleans, reports;
            // Each source has its own try, so a locked or corrupt database still leaves the scan
            // logs usable, and the reverse.
            try { cleans = ReadCleanHistory(Path.Combine(dir, "FennoLin.CH.db")); }
            catch (Exception) { cleans = new List<OldScan>(); }
            try { reports = ReadScanLogs(Path.Combine(dir, "ScanLogs")); }
            catch (Exception) { reports = new List<OldScan>(); }
            return Merge(reports, cleans);
        }

        // ---------- merging -------------------------------------------------

        // Merge a log with its cleanup: a clean entry within 20 minutes of a
        // report belongs to the closest one. No report in range → the clean
        // entry stands on its own.
        public static List<OldScan> Merge(List<OldScan> reports, List<OldScan> cleans)
        {
            // The list starts as a copy of reports; matched cleanups are folded into those same
            // report objects, changing the caller's instances, and unmatched cleanups are
            // appended.
            var all = new List<OldScan>(reports);
            foreach (var c in cleans)
            {
                // Duration makes the gap absolute, so a cleanup up to 20 minutes before or after a
                // report matches. With reports at 0 and 30 minutes and a cleanup at 15, both gaps
                // are equal and the stable OrderBy keeps the one listed first. Several cleanups
                // can fold into one report.
                var r = reports.Where(x => (x.WhenUtc - c.WhenUtc).Duration() <= TimeSpan.FromMinutes(20))
                               .OrderBy(x => (x.WhenUtc - c.WhenUtc).Duration()).FirstOrDefault();
                if (r == null) all.Add(c);
                else
                {
                    r.Cleaned = true;
                    foreach (var cc in c.Cats)
                    {
                        // On a matching key the cleaned counts add up, and the cleanup's item list
                        // is used only when the report listed none.
                        var rc = r.Cats.FirstOrDefault(x => x.Key == cc.Key);
                        // A category that only the cleanup has is taken over as is, so its Found
                        // stays 0.
                        if (rc == null) r.Cats.Add(cc);
                        else { rc.Cleaned += cc.Cleaned; if (rc.Items.Count == 0) rc.Items = cc.Items; }
                    }
                }
            }
            return all.OrderByDescending(x => x.WhenUtc).ToList();   // newest first
        }

        // ---------- FennoLin.CH.db → CleanHistory --------------------------

        // Reads Name, Type, Timestamp, ScanId and Category. Type 1 = registry,
        // 2 = cookie, anything else counts as junk. Timestamps are local.
        // Monitoring-tool entries are dropped.
        public static List<OldScan> ReadCleanHistory(string dbPath)
        {
            var list = new List<OldScan>();
            // A missing file returns an empty list; FailIfMissing in the connection string also
            // keeps the driver from creating an empty database.
            if (!File.Exists(dbPath)) return list;

            // Rows are copied out first so the connection is closed before filtering and grouping;
            // NULL columns become an empty string, or 0 for Type, which later maps to junk.
            var rows = new List<Tuple<string, int, string, string, string>>();
            using (var cn = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;Read Only=True;FailIfMissing=True;"))
            {
                cn.Open();
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = "SELECT [Name], [Type], [Timestamp], [ScanId], [Category] FROM [CleanHistory]";
                    using (var dr = cmd.ExecuteReader())
                        while (dr.Read())
                            rows.Add(Tuple.Create(
                                dr.IsDBNull(0) ? "" : dr.GetValue(0).ToString(),
                                dr.IsDBNull(1) ? 0 : Convert.ToInt32(dr.GetValue(1)),
                                dr.IsDBNull(2) ? "" : dr.GetValue(2).ToString(),
                                dr.IsDBNull(3) ? "" : dr.GetValue(3).ToString(),
                                dr.IsDBNull(4) ? "" : dr.GetValue(4).ToString()));
                }
            }

            // A row is dropped when either its Name or its Category is flagged by
            // Stalkerware.IsMonitoring.
            rows.RemoveAll(x => Stalkerware.IsMonitoring(x.Item1) || Stalkerware.IsMonitoring(x.Item5));

            // Rows with a NULL ScanId all share the empty key and so form a single scan.
            foreach (var scan in rows.GroupBy(x => x.Item4))
            {
                var whens = scan.Select(x => ParseDbTime(x.Item3)).Where(t => t.HasValue).Select(t => t.Value).ToList();
                // A scan whose timestamps all fail to parse is skipped, because it has no time to
                // be placed at.
                if (whens.Count == 0) continue;
                var when = whens.Min();                       // first item of the scan
                // ToUniversalTime converts correctly because ParseDbTime returns local-kind values
                // through AssumeLocal.
                var g = new OldScan { WhenUtc = when.ToUniversalTime(), Cleaned = true };
                foreach (var cat in scan.GroupBy(x => KeyOfOld(x.Item2, x.Item5)))
                {
                    // Found stays 0 because the database records only what was removed.
                    var c = new OldCat { Key = cat.Key, Cleaned = cat.Count() };
                    // Each entry is an old category name with its row count, most frequent first;
                    // a name with 1204 rows shows " · 1,204" after it, because the invariant N0
                    // format adds a comma separator.
                    c.Items = cat.GroupBy(x => x.Item5).OrderByDescending(x => x.Count()).Select(x => x.Key + " · " + x.Count().ToString("N0", CultureInfo.InvariantCulture))
                                 .Take(25).ToList();
                    g.Cats.Add(c);
                }
                list.Add(g);
            }
            return list;
        }

        static string KeyOfOld(int type, string category)
        {
            var cat = category ?? "";
            // Category text wins over Type: a category containing Fragment or Spyware, in any
            // case, maps to defrag or spyware whatever the Type is.
            if (cat.IndexOf("Fragment", StringComparison.OrdinalIgnoreCase) >= 0) return "defrag";
            if (cat.IndexOf("Spyware", StringComparison.OrdinalIgnoreCase) >= 0) return "spyware";
            switch (type)
            {
                case 2: return "cookies";
                case 1: return "registry";
                default: return "junk";
            }
        }

        public static DateTime? ParseDbTime(string s)
        {
            DateTime d;
            // Null, blank or any other layout returns null. A dashed value with the day first is
            // always read as day-month-year and never as month-first.
            if (DateTime.TryParseExact((s ?? "").Trim(), new[] { "dd-MM-yyyy HH:mm:ss", "d-M-yyyy H:m:s", "yyyy-MM-dd HH:mm:ss" },
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d)) return d;
            return null;
        }

        // ---------- ScanLogs\*.log -----------------------------------------

        public static List<OldScan> ReadScanLogs(string folder)
        {
            var list = new List<OldScan>();
            if (!Directory.Exists(folder)) return list;
            // Only the top folder is searched; file order does not matter because Merge sorts by
            // time.
            foreach (var f in Directory.GetFiles(folder, "*.log"))
            {
                try
                {
                    // A null result, meaning no readable report time, is skipped just like a file
                    // that throws.
                    var g = ParseScanLog(File.ReadAllLines(f));
                    if (g != null) list.Add(g);
                }
                catch (Exception) { }   // one bad log must not lose the rest
            }
            return list;
        }

        // One log = one scan: "Report generated on M/d/yyyy H:m:s", a "Version x.y"
        // header, then the detected entries as Type / ... blocks (spyware entries use
        // "Spyware Name:", registry entries "Key Name:").
        public static OldScan ParseScanLog(IList<string> lines)
        {
            // when takes the last "Report generated on" line that parses, while version keeps only
            // the first Version line.
            DateTime? when = null;
            string version = null;
            var cats = new Dictionary<string, OldCat>();
            long bytes = 0;

            // State of the entry being read; it builds up line by line until the next Type: line,
            // the end-of-list line or the end of input closes it through flush.
            string type = null, name = null, folder = null;
            long files = 0, size = 0;
            bool spy = false, reg = false;
            // flush turns the pending entry into a category count and then clears the state; it
            // does nothing when no Type is pending, so calling it twice in a row is harmless.
            Action flush = () =>
            {
                if (type == null) return;
                // A Spyware Name line makes the entry spyware; otherwise a Key Name line makes it
                // registry, or defrag when Type mentions Fragment; otherwise it is cookies when
                // Type mentions Cookie, else junk.
                string key;
                if (spy)
                {
                    // A flagged spyware entry is discarded entirely: the state is reset and
                    // nothing is counted.
                    if (Stalkerware.IsMonitoring(name ?? type)) { type = null; spy = false; reg = false; size = 0; files = 0; name = null; folder = null; return; }
                    key = "spyware";
                }
                else if (reg) key = type.IndexOf("Fragment", StringComparison.OrdinalIgnoreCase) >= 0 ? "defrag" : "registry";
                else key = type.IndexOf("Cookie", StringComparison.OrdinalIgnoreCase) >= 0 ? "cookies" : "junk";

                OldCat c;
                if (!cats.TryGetValue(key, out c)) cats[key] = c = new OldCat { Key = key };
                // A junk entry with no Files Number line, or a value of 0, still counts 1; with 37
                // files it adds 37.
                c.Found += key == "junk" ? Math.Max(1, files) : 1;    // junk entries count their files
                if (key == "junk") bytes += size;
                // Duplicate items and items past 25 are not listed, but the entry is still counted
                // above.
                var item = spy ? (name ?? type) : (key == "junk" && !string.IsNullOrEmpty(folder) ? type + " · " + folder : type);
                if (!c.Items.Contains(item) && c.Items.Count < 25) c.Items.Add(item);

                type = null; spy = reg = false; size = 0; files = 0; name = null; folder = null;
            };

            foreach (var raw in lines)
            {
                var line = raw ?? "";
                if (line.StartsWith("Report generated on "))
                {
                    DateTime d;
                    // Substring(20) skips the fixed prefix; a time that does not parse leaves any
                    // earlier value in place.
                    if (DateTime.TryParseExact(line.Substring(20).Trim(), new[] { "M/d/yyyy H:m:s", "M/d/yyyy H:mm:ss", "MM/dd/yyyy HH:mm:ss" },
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d)) when = d;
                }
                else if (line.StartsWith("Version ") && version == null) version = line.Substring(8).Trim();
                else if (line.StartsWith("Type: ")) { flush(); type = line.Substring(6).Trim(); }
                else if (line.StartsWith("Key Name: ")) reg = true;
                else if (line.StartsWith("Spyware Name: ")) { spy = true; name = line.Substring(14).Trim(); }
                else if (line.StartsWith("Folder Name: ")) folder = line.Substring(13).Trim();
                else if (line.StartsWith("Files Number: ")) long.TryParse(line.Substring(14).Trim(), out files);
                else if (line.StartsWith("Files Size: ")) long.TryParse(line.Substring(12).Trim(), out size);
                else if (line.StartsWith("Total error(s) count")) flush();   // end of the entry list
            }
            // Closes the last entry when the log has no Total error(s) line.
            flush();

            // A log without a readable report time cannot be placed in history, so it is dropped.
            if (when == null) return null;
            return new OldScan { WhenUtc = when.Value.ToUniversalTime(), BytesFound = bytes, Version = version,
                                 Cats = cats.Values.Where(c => c.Found > 0).ToList() };
        }
    }
}
