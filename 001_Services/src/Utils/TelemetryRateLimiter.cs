/*
 * Caps how many telemetry events one process sends. TryTake allows a key at most MaxPerKey times
 * and all keys together at most MaxTotal times within a rolling Window, counted from the moments
 * earlier sends were taken. Those moments are kept in a small text file, one "ticks<TAB>key" line
 * per send, so a restart does not hand out a fresh allowance; with no file, or when the file cannot
 * be read or written, the counts are kept in memory only and still apply. Entries older than the
 * window, or dated more than a window ahead after the clock was set back, are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Services.Utils
{
    public sealed class TelemetryRateLimiter
    {
        private static readonly TimeSpan Window = TimeSpan.FromHours(24);
        private const int MaxPerKey = 3;
        private const int MaxTotal = 30;

        private readonly string _file;
        /// <summary>
        /// Guards _taken and every read or write of the file.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// One entry per send taken, oldest first; never more than MaxTotal after a prune, which
        /// also bounds the file.
        /// </summary>
        private readonly List<KeyValuePair<DateTime, string>> _taken = new List<KeyValuePair<DateTime, string>>();

        /// <summary>
        /// A null or empty file keeps the counts in memory for this instance only.
        /// </summary>
        public TelemetryRateLimiter(string file)
        {
            _file = string.IsNullOrEmpty(file) ? null : file;
            lock (_gate)
            {
                Load();
            }
        }

        /// <summary>
        /// True, and the send is counted, when neither this key's nor the overall allowance inside
        /// the window ending at now is used up. A null key counts as "". Example: the fourth
        /// "slow_screen:Settings" within 24 hours is refused while "slow_screen:Home" still passes.
        /// </summary>
        public bool TryTake(string key, DateTime now)
        {
            string k = Clean(key);
            lock (_gate)
            {
                Prune(now);
                if (_taken.Count >= MaxTotal) return false;
                if (_taken.Count(t => t.Value == k) >= MaxPerKey) return false;
                _taken.Add(new KeyValuePair<DateTime, string>(now, k));
                // Counted in memory before saving, so a failed save still limits this process.
                Save();
                return true;
            }
        }

        /// <summary>
        /// Tabs and line breaks would break the one-line-per-send file, so they become spaces.
        /// </summary>
        private static string Clean(string key)
        {
            return (key ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        private void Prune(DateTime now)
        {
            _taken.RemoveAll(t => now - t.Key >= Window || t.Key - now > Window);
        }

        private void Load()
        {
            if (_file == null) return;
            try
            {
                if (!File.Exists(_file)) return;
                foreach (string line in File.ReadAllLines(_file, Encoding.UTF8))
                {
                    // A line that is not "ticks<TAB>key" is skipped on its own instead of the whole
                    // file being discarded.
                    int tab = line.IndexOf('\t');
                    long ticks;
                    if (tab <= 0 || !long.TryParse(line.Substring(0, tab), NumberStyles.None, CultureInfo.InvariantCulture, out ticks)) continue;
                    if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) continue;
                    _taken.Add(new KeyValuePair<DateTime, string>(new DateTime(ticks), line.Substring(tab + 1)));
                }
                _taken.Sort((a, b) => a.Key.CompareTo(b.Key));
                // Keeps only the newest MaxTotal entries, so a hand-edited or foreign file cannot
                // grow without bound.
                if (_taken.Count > MaxTotal) _taken.RemoveRange(0, _taken.Count - MaxTotal);
            }
            catch (Exception)
            {
            }
        }

        private void Save()
        {
            if (_file == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                string tmp = _file + ".tmp";
                // Written to a side file first, so a failed write leaves the previous file in place.
                File.WriteAllLines(tmp, _taken.Select(t => t.Key.Ticks.ToString(CultureInfo.InvariantCulture) + "\t" + t.Value), Encoding.UTF8);
                if (File.Exists(_file)) File.Delete(_file);
                File.Move(tmp, _file);
            }
            catch (Exception)
            {
            }
        }
    }
}
