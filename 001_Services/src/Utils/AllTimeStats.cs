/*
 * Gathers lifetime cleanup counters in memory from any thread and hands them to a writer in
 * batches. Add sums the amounts per key, and Take drains the pending totals. Flush passes the
 * drained batch to Writer, which by default adds each amount onto the value already stored under
 * the tool's key in the current user's registry hive. A batch taken by Flush is not put back into
 * the pending set when the writer throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace Services.Utils {
    // The counters behind the All-Time stats, kept in the registry so they survive restarts.
    // Amounts are gathered in memory and written in one go on Flush, so the many small
    // writes arent needed.
    public static class AllTimeStats {
        // writes to the registry unless another writer is assigned, null turns writing off
        public static Action<IDictionary<string, ulong>> Writer { get; set; } = WriteToRegistry;

        /// <summary>
        /// Keys compare ordinally, so keys differing only in case gather separately.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ulong> _pending =
            new ConcurrentDictionary<string, ulong>(StringComparer.Ordinal);

        // Meant to be called on any thread.
        public static void Add(string key, ulong amount) {
            if (string.IsNullOrEmpty(key) || amount == 0)
                return;
            // Under contention AddOrUpdate may run the update delegate more than once, but it
            // stores only one result, so concurrent adds still sum correctly.
            _pending.AddOrUpdate(key, amount, (k, v) => v + amount);
        }

        // drains what has gathered so far, nothing lost by two calls at once
        public static Dictionary<string, ulong> Take() {
            var amounts = new Dictionary<string, ulong>(StringComparer.Ordinal);
            // The keys are copied first. TryRemove hands each value to only one caller, and an Add
            // that arrives after its key was removed starts a new entry for the next Take.
            foreach (string k in _pending.Keys.ToList()) {
                ulong v;
                if (_pending.TryRemove(k, out v) && v > 0)
                    amounts[k] = v;
            }
            return amounts;
        }

        public static void Flush() {
            try {
                var amounts = Take();
                if (amounts.Count > 0)
                    Writer?.Invoke(amounts);
            } catch (Exception) {
            }
        }

        private static void WriteToRegistry(IDictionary<string, ulong> amounts) {
            // CreateSubKey opens the key, or creates it when it is absent.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\SpyZooka")) {
                if (k == null)
                    return;
                foreach (var p in amounts) {
                    ulong sum = 0;
                    try {
                        object v = k.GetValue(p.Key);
                        if (v != null)
                            ulong.TryParse(v.ToString(), out sum);
                    } catch (Exception) {
                    }
                    // invariant format, so the stored value reads the same under any culture
                    k.SetValue(p.Key, (sum + p.Value).ToString(CultureInfo.InvariantCulture));
                }
            }
        }
    }
}
