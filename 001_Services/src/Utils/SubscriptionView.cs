/*
 * Formats a license key for display, either masked or in full, and builds the activation-count
 * line only from a successful answer with consistent numbers. Both formatters strip spaces and
 * dashes first, then regroup the characters in fours. The file also holds the model for one
 * activated computer and an ISubscriptionComputers implementation that reports itself unavailable
 * and lists nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Localization;
using Services.Models;

namespace Services.Utils
{
    // Display the license key safely: Mask() keeps only the first and last
    // four characters, Full() shows it all. ComputersLine() renders the host's
    // own "Activated on X of Y computers" count, and only when the response
    // was "success" with sane numbers.
    public static class SubscriptionView
    {
        // First 4 and last 4 stay; the middle becomes bullets; groups of four.
        public static string Mask(string code)
        {
            var c = Clean(code);
            if (c.Length == 0) return "";
            // A key of 8 or fewer characters is hidden completely, since keeping 4 at each end
            // would show all of it; a 16-character key comes out as four groups with only the
            // outer two readable.
            if (c.Length <= 8) return Group(new string('•', c.Length));
            return Group(c.Substring(0, 4) + new string('•', c.Length - 8) + c.Substring(c.Length - 4));
        }

        public static string Full(string code) { return Group(Clean(code)); }

        static string Clean(string code)
        {
            // Removing whitespace and dashes makes differently formatted copies of one key display
            // the same way.
            return new string((code ?? "").Where(ch => !char.IsWhiteSpace(ch) && ch != '-').ToArray());
        }

        static string Group(string s)
        {
            var parts = new List<string>();
            // The last group can be shorter: 10 characters give groups of 4, 4 and 2.
            for (int i = 0; i < s.Length; i += 4) parts.Add(s.Substring(i, Math.Min(4, s.Length - i)));
            return string.Join(" ", parts);
        }

        // The "Activated on X of Y computers" line. Whenever it returns null,
        // whyNot says why (no answer, not "success", or computers < 1,
        // computers_total < 1, or computers > computers_total).
        public static string ComputersLine(SubscriptionDetails d, out string whyNot)
        {
            whyNot = null;
            if (d == null) { whyNot = "no answer"; return null; }
            if (!string.Equals(d.Response, "success", StringComparison.OrdinalIgnoreCase))
            { whyNot = "answer was not 'success' (" + (d.Response ?? "none") + ")"; return null; }
            // Example: 3 of 2 or 0 of 5 is rejected, and whyNot then carries both raw numbers.
            if (d.Computers < 1 || d.Computers_Total < 1 || d.Computers > d.Computers_Total)
            { whyNot = "computers=" + d.Computers + ", computers_total=" + d.Computers_Total; return null; }
            // The total is passed first and the used count second.
            return Loc.P("Engine.License.ActivatedOn", d.Computers_Total, d.Computers);
        }
    }

    public class SubscriptionComputer
    {
        public string MachineId { get; set; }
        public string ComputerId { get; set; }
        public string MachineIdShort { get; set; }
        /// <summary>
        /// Falls back to MachineId when ComputerId is null or empty.
        /// </summary>
        public string RemoveId { get { return string.IsNullOrEmpty(ComputerId) ? MachineId : ComputerId; } }
        public string Name { get; set; }
        public DateTime? ActivatedUtc { get; set; }
        public DateTime? LastSeenUtc { get; set; }
        public bool IsThisPc { get; set; }
    }

    public class NoComputerListEndpoint : ISubscriptionComputers
    {
        public bool Available { get { return false; } }
        /// <summary>
        /// Returns null rather than an empty list.
        /// </summary>
        public List<SubscriptionComputer> List(string activationCode, string thisMachineId) { return null; }
    }
}
