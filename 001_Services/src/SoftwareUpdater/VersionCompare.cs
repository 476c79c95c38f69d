/*
 * Compares the version texts that winget and the Uninstall keys show ("1.2.3", "120.0.6099.130",
 * "< 2.1", "3.0.1-beta"): the dotted numbers at the start are compared part by part, a missing
 * part counting as 0. A text without such numbers (blank, Unknown) cannot be compared.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Services.SoftwareUpdater
{
    public static class VersionCompare
    {
        private static readonly Regex Numbers = new Regex(@"\d+(\.\d+)*");

        private static List<long> Parts(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            var m = Numbers.Match(v);
            if (!m.Success) return null;
            var parts = new List<long>();
            foreach (var p in m.Value.Split('.'))
            {
                long n;
                if (!long.TryParse(p, out n)) return null;
                parts.Add(n);
            }
            return parts;
        }

        /// <summary>Negative, 0 or positive as a is older, the same or newer than b; null when either can't be read.</summary>
        public static int? Compare(string a, string b)
        {
            var x = Parts(a);
            var y = Parts(b);
            if (x == null || y == null) return null;
            for (int i = 0; i < System.Math.Max(x.Count, y.Count); i++)
            {
                long l = i < x.Count ? x[i] : 0, r = i < y.Count ? y[i] : 0;
                if (l != r) return l < r ? -1 : 1;
            }
            return 0;
        }

        /// <summary>The installed version is the offered one or newer.</summary>
        public static bool AtLeast(string installed, string offered)
            => (Compare(installed, offered) ?? -1) >= 0;

        public static bool InstalledIsNewer(string installed, string offered)
            => (Compare(installed, offered) ?? 0) > 0;

        /// <summary>
        /// One version is the other with more parts after it ("1.2.3" and "1.2.3.4567"): the same
        /// release, once shown with its build number and once without.
        /// </summary>
        public static bool OnlyBuildNumberAdded(string installed, string offered)
        {
            var x = Parts(installed);
            var y = Parts(offered);
            if (x == null || y == null || x.Count == y.Count) return false;
            int common = System.Math.Min(x.Count, y.Count);
            return x.Take(common).SequenceEqual(y.Take(common));
        }
    }
}
