/*
 * Runs a WQL query under a deadline of the query timeout plus Margin and returns plain
 * dictionaries of copied property values. It returns null when the query failed or didn't answer
 * in time. Query picks the limit, calls Runner through Bounded.Run and logs problems, and
 * QueryOrThrow turns null into an exception. Str and Val read rows without throwing. Runner is a
 * public delegate, so tests can return canned rows in place of DefaultRunner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;

namespace Services.Utils
{
    /// <summary>
    /// WMI, with a deadline and a timeout. A ManagementObjectSearcher against an unresponsive
    /// machine or provider can walk into a query and never come back.
    ///
    /// The timeout is on the QUERY (the connection and enumeration options): when it fires
    /// the call comes back. The watchdog around it (the timeout plus Margin) is for what the
    /// timeout can't see: a call stuck in connecting or enumerating.
    ///
    /// Instances live in a plain dictionary, every value copied while the object is still
    /// alive -- so the result can cross threads without the COM object coming with it.
    /// </summary>
    public static class Wmi
    {
        /// <summary>Ran inside a thread the watchdog owns.</summary>
        public static Func<string, string, TimeSpan, List<Dictionary<string, object>>> Runner = DefaultRunner;

        /// <summary>
        /// Extra time beyond the query's own timeout: with the 30-second fallback limit, a call is
        /// abandoned and logged after 35 s.
        /// </summary>
        public static TimeSpan Margin = TimeSpan.FromSeconds(5);

        /// <summary>
        /// One query against a namespace ("root\cimv2" when none is given).
        /// Null on timeout or failure -- callers that treat "nothing found" and "gave up"
        /// differently use QueryOrThrow.
        /// </summary>
        public static List<Dictionary<string, object>> Query(string ns, string wql,
                                                             TimeSpan? limit = null,
                                                             System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            // An explicit limit wins; otherwise the configured "wmi" limit is used, or 30 s when
            // that can't be read.
            var max = limit ?? SafeItem();
            var what = "wmi:" + ns + ":" + wql;   // names the query for the watchdog and the test stall hooks
            try
            {
                // Runner receives max as the WMI timeout while the watchdog waits max + Margin, so
                // the watchdog steps in only when the WMI timeout doesn't end the call.
                if (Bounded.Run(() => Runner(ns, wql, max), max + Margin, ct, out var rows, what))
                    return rows;
                Log("[Wmi] no answer within " + (int)(max + Margin).TotalSeconds + " s: " + wql);
                return null;
            }
            catch (Exception ex) { Log("[Wmi] failed: " + wql + ": " + ex.Message); return null; }
        }

        /// <summary>
        /// Never returns null: a failure and a missed deadline both become a TimeoutException,
        /// while an empty list is returned unchanged.
        /// </summary>
        public static List<Dictionary<string, object>> QueryOrThrow(string ns, string wql,
                                                                    TimeSpan? limit = null,
                                                                    System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            var rows = Query(ns, wql, limit, ct);
            if (rows == null) throw new TimeoutException("WMI query failed or didn't respond: " + wql);
            return rows;
        }

        private static TimeSpan SafeItem()
        {
            try { return ScanWatchdog.Limits.Item("wmi"); } catch (Exception) { return TimeSpan.FromSeconds(30); }
        }

        public static string Str(Dictionary<string, object> row, string name)
        {
            // A null row, a missing name or a null value all give "". Values are formatted with
            // the invariant culture, so a double 1.5 reads "1.5" on every machine.
            return row != null && row.TryGetValue(name, out var v) && v != null
                ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }
        public static object Val(Dictionary<string, object> row, string name)
        {
            // Returns the stored object unconverted; an absent property and a null-valued one both
            // give null.
            return row != null && row.TryGetValue(name, out var v) ? v : null;
        }

        // ---- the production runner -------------------------------------------

        private static List<Dictionary<string, object>> DefaultRunner(string ns, string wql, TimeSpan timeout)
        {
            var rows = new List<Dictionary<string, object>>();
            // An empty or null namespace means root\cimv2, and one timeout bounds both connecting
            // and enumerating.
            var scope = new ManagementScope(string.IsNullOrEmpty(ns) ? @"root\cimv2" : ns,
                                            new ConnectionOptions { Timeout = timeout });
            var options = new EnumerationOptions
            {
                Timeout = timeout,
                ReturnImmediately = true,
                Rewindable = false,            // cheaper, and we never rewind
            };
            // Rewindable false lets the results be walked only once, which the single foreach
            // does; searcher and collection are disposed when it ends.
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql), options))
            using (var found = searcher.Get())
            {
                foreach (ManagementBaseObject item in found)
                {
                    // Each object is disposed right after its values are copied, so nothing
                    // COM-backed leaves the method.
                    using (item)
                    {
                        // Case-insensitive keys let Str(row, "name") find a property WMI reports
                        // as Name.
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        foreach (PropertyData p in item.Properties)
                        {
                            // A property that throws on read is left out of the row instead of
                            // failing the whole query.
                            try { row[p.Name] = p.Value; } catch (Exception) { }
                        }
                        // the full WMI object path rides along
                        try { row["__PATH"] = (item as ManagementObject)?.Path?.Path; } catch (Exception) { }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        private static void Log(string s) { try { FileWalk.Logger?.Info(s); } catch (Exception) { } }
    }
}
