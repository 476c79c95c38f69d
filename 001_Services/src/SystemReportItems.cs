/*
 * Reads startup items through AdvancedSystemReportServiceUtils, either all at once or section by
 * section with a callback after each section. Both read paths can run inside the reduced-priority
 * scope from WindwsStartupOptimizerUtils.Quick(). The remaining helpers turn a SystemItem into
 * plain-text export lines: a headline with trust, a location, optional data and file rows, plus an
 * identity key. All helpers accept a null item and return an empty string, an empty list or null
 * instead of throwing.
 */
using Services.Definitions;
using Services.Interfaces;
using System;
using System.Collections.Generic;

namespace Services
{
    /// <summary>
    /// Read-only snapshot of the startup items + per-item data accessors, so callers
    /// don't have to reference the report service internals directly.
    /// </summary>
    public static class SystemReportItems
    {
        /// <summary>Quick=true collects under the low scheduling priority of
        /// WindwsStartupOptimizerUtils.Quick().</summary>
        public static List<SystemItem> Read(ILog logger, bool quick)
        {
            // C# allows using on a null resource, so when quick is false no scope is created or
            // disposed; when true the scope is disposed after the read returns.
            using (quick ? WindwsStartupOptimizerUtils.Quick() : null)
                return new AdvancedSystemReportServiceUtils(logger).getAdvancedReportItems();
        }

        /// <summary>Section-by-section read. Iterates the advanced collectors via
        /// <see cref="AdvancedSystemReportServiceUtils.Sections"/> and the per-section reader,
        /// accumulates all items and invokes <paramref name="onSection"/> with each non-empty
        /// section's items right after that section is read. Logs per-section timings.
        /// (quick controls the read priority, like Read()).</summary>
        public static List<SystemItem> ReadStreaming(ILog logger, bool quick,
                                                     Action<List<SystemItem>> onSection)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var acc = new List<SystemItem>();
            var order = new List<string>();
            // The priority scope covers every section read but not the summary log below it.
            using (quick ? WindwsStartupOptimizerUtils.Quick() : null)
            {
                var util = new AdvancedSystemReportServiceUtils(logger);
                foreach (var s in util.Sections())
                {
                    var ss = System.Diagnostics.Stopwatch.StartNew();
                    var newItems = util.ReadSection(s);
                    // Records one "key elapsedMs" entry per section, in read order, for the
                    // summary log line.
                    order.Add(s.Key + " " + ss.ElapsedMilliseconds);
                    // Items are added before the callback runs, so the returned list holds every
                    // section even when onSection is null; the callback only sees the current
                    // section's items.
                    acc.AddRange(newItems);
                    // non-empty sections only
                    if (newItems.Count > 0 && onSection != null)
                        onSection(newItems);
                }
            }
            // A null logger skips the summary but the items are still returned.
            if (logger != null)
                logger.Info("[SystemReport] read " + acc.Count + " entries in " + sw.ElapsedMilliseconds
                    + " ms (" + string.Join(", ", order) + ")");
            return acc;
        }

        public static TrustRating.TrustResult Rate(SystemItem item)
            => AdvancedSystemReportService.RateSystemItem(item);

        /// <summary>One-line description of where the item lives: key or path, plus value.</summary>
        public static string LocationOf(SystemItem i)
        {
            if (i == null) return "";
            // Key takes precedence over Path, and the value is appended only when non-empty, e.g.
            // Key "Run", Value "App" gives "Run · App"; with no Key, Path or Value the result is
            // "".
            return (i.Key ?? i.Path ?? "") + (string.IsNullOrEmpty(i.Value) ? "" : " · " + i.Value);
        }

        /// <summary>Plain-text entry: headline + trust with publisher+reason,
        /// then Location, Data and File lines on their own rows.</summary>
        public static List<string> ExportLines(SystemItem i)
        {
            var l = new List<string>();
            if (i == null) return l;

            var t = i.Trust;
            // With no Trust the whole suffix is omitted; publisher and reason each appear only
            // when non-empty.
            string tl = t == null ? "" :
                "  Trust: " + t.Level +
                (string.IsNullOrEmpty(t.Publisher) ? "" : " (" + t.Publisher + ")") +
                (string.IsNullOrEmpty(t.Reason) ? "" : " - " + t.Reason);
            // The headline name falls back from DisplayName to Value to Path, then to empty.
            l.Add((i.DisplayName ?? i.Value ?? i.Path ?? "") + "  [" + i.Type + "]" + tl);
            l.Add("    Location: " + LocationOf(i));
            string data = DataOf(i);
            // The Location row is always written, while Data and File rows appear only when their
            // helpers return non-null.
            if (data != null) l.Add("    Data: " + data);
            string file = TargetFileOf(i);
            if (file != null) l.Add("    File: " + file);
            return l;
        }

        /// <summary>The item's own raw data, or null when there is none.</summary>
        public static string DataOf(SystemItem i)
            => (i != null && !string.IsNullOrWhiteSpace(i.Content) && i.Content != "N/A") ? i.Content : null;

        /// <summary>The executable/file an item launches or concerns, or null for
        /// non-file entries (settings, IE config rows).</summary>
        public static string TargetFileOf(SystemItem i)
        {
            if (i == null || AdvancedSystemReportService.IsSetting(i.Type)
                || i.Type == SystemItemType.IEConfigItem)
                return null;
            // An explicit ExePath is used as-is, without parsing the item's data.
            if (!string.IsNullOrEmpty(i.ExePath))
                return i.ExePath;
            // Otherwise the target comes from the raw data; DataOf returns null for blank or "N/A"
            // content, and an empty target is turned into null.
            string target = Services.TrustRating.TrustRatingService.TargetOf(DataOf(i));
            return string.IsNullOrEmpty(target) ? null : target;
        }

        /// <summary>Identity key of an item: Type|Key|Path|DisplayName|Value.</summary>
        public static string KeyOf(SystemItem i)
        {
            if (i == null) return "";
            // Null fields join as empty text, so a null field and an empty one produce the same
            // key.
            return i.Type + "|" + i.Key + "|" + i.Path + "|" + i.DisplayName + "|" + i.Value;
        }
    }
}
