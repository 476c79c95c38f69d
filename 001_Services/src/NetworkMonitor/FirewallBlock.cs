/*
 * Manages outbound block rules for programs through a swappable firewall seam, and confines every
 * read and removal to rules whose display name begins with the shared prefix. Block, Unblock,
 * IsBlocked and RemoveAll all go through Blocked, which reads every firewall rule, keeps only the
 * prefixed ones and reorders each pair to (path, name). Block picks a name that is unique among
 * all existing rules, including rules this code does not own, before it adds the new rule. Every
 * call reads the current firewall state again, so no state is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Services.NetworkMonitor
{
    /// <summary>
    /// Block an app from sending data by adding an outbound block rule to
    /// Windows Firewall with Advanced Security — every rule DraleRel adds is
    /// prefixed "DraleRel – " and grouped "DraleRel" so it's easy to find
    /// (PowerShell: Get-NetFirewallRule -Group DraleRel) and the always-blocked
    /// list is just our rules. Driven through the firewall COM API;
    /// <see cref="Firewall"/> is swappable so it can be tested headlessly.
    /// </summary>
    public static class FirewallBlock
    {
        /// <summary>Every rule DraleRel owns starts with this (so PowerShell's
        /// Get/Remove-NetFirewallRule -DisplayName "DraleRel – *" finds exactly ours).</summary>
        public const string Prefix = "DraleRel – ";
        /// <summary>The firewall rule group for everything we add, so PowerShell
        /// Get/Remove-NetFirewallRule -Group "DraleRel" lists/removes exactly ours.</summary>
        public const string Grouping = "DraleRel";

        /// <summary>The display name DraleRel gives the block rule for <paramref name="exePath"/>
        /// — "DraleRel – chrome.exe", or "(2)"-suffixed if already taken.</summary>
        public static string RuleName(string exePath, IEnumerable<string> existingNames = null)
        {
            // A null path becomes an empty string here, and the same fallback applies on the next
            // line, so the method never throws on null input.
            var leaf = Path.GetFileName(exePath ?? "");
            // A path that yields no file name, such as one ending in a separator, makes the whole
            // path the suffix instead.
            if (string.IsNullOrEmpty(leaf)) leaf = exePath ?? "";
            var baseName = Prefix + leaf;
            // Names are compared without regard to case, so an existing rule with the same name in
            // different case still counts as taken.
            var taken = new HashSet<string>(existingNames ?? Enumerable.Empty<string>(),
                                            StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(baseName)) return baseName;
            // The loop ends at the first free suffix. For example, if "<prefix>chrome.exe" and
            // "<prefix>chrome.exe (2)" both exist, the result is "<prefix>chrome.exe (3)".
            for (int i = 2; ; i++)
            {
                var candidate = baseName + " (" + i + ")";
                if (!taken.Contains(candidate)) return candidate;
            }
        }

        /// <summary>Is this firewall rule one we created? (display name starts with <see cref="Prefix"/>.)</summary>
        public static bool IsOurs(string ruleName) =>
            !string.IsNullOrEmpty(ruleName) && ruleName.StartsWith(Prefix, StringComparison.Ordinal);

        /// <summary>The currently-blocked list — the outbound block rules DraleRel
        /// owns — as (path, ruleName) pairs; what the firewall view + the always-blocked list show.</summary>
        public static List<Tuple<string, string>> Blocked()
        {
            // The firewall gives (name, application) pairs, and the Select swaps them to (path,
            // name). Any failure while reading yields an empty list, so the program then looks
            // unblocked.
            try { return Firewall.Rules().Where(r => IsOurs(r.Item1)).Select(r => Tuple.Create(r.Item2, r.Item1)).ToList(); }
            catch (Exception) { return new List<Tuple<string, string>>(); }
        }

        /// <summary>Is there already a DraleRel block rule for this program?
        /// Matches the rule's Application string (case-insensitive).</summary>
        public static bool IsBlocked(string exePath) =>
            Blocked().Any(b => string.Equals(b.Item1, exePath, StringComparison.OrdinalIgnoreCase));

        /// <summary>Block this program from sending data (no-op if already blocked):
        /// adds an outbound block rule for the program file at
        /// <paramref name="exePath"/>.</summary>
        /// <returns>The rule's display name (the existing one if already blocked), or null if not a program file.</returns>
        public static string Block(string exePath)
        {
            // Only rooted paths are accepted, so a bare "chrome.exe" returns null and adds no
            // rule.
            if (string.IsNullOrWhiteSpace(exePath) || !Path.IsPathRooted(exePath)) return null;
            var existing = Blocked().FirstOrDefault(b =>
                string.Equals(b.Item1, exePath, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing.Item2;
            // All rule names are collected here, not just owned ones, so the new name cannot clash
            // with any third-party rule.
            var all = Firewall.Rules().Select(r => r.Item1).ToList();
            var name = RuleName(exePath, all);
            Firewall.AddOutboundBlock(name, exePath, "Added by DraleRel Outgoing Firewall. Remove it in DraleRel (Unblock) or here.");
            return name;
        }

        /// <summary>Remove the block rule(s) DraleRel owns for this program (no-op
        /// if not blocked). Only removes rules whose name starts with <see cref="Prefix"/>.</summary>
        public static int Unblock(string exePath)
        {
            // Unlike RemoveAll, this loop does not catch errors, so a failed Remove stops the loop
            // and the exception reaches the caller.
            int removed = 0;
            foreach (var b in Blocked().Where(b =>
                string.Equals(b.Item1, exePath, StringComparison.OrdinalIgnoreCase)))
            {
                // Blocked has already filtered by prefix, so this check only repeats that rule
                // before deleting anything.
                if (!IsOurs(b.Item2)) continue;
                Firewall.Remove(b.Item2); removed++;
            }
            return removed;
        }

        /// <summary>
        /// Remove every block rule DraleRel owns — every rule whose name starts
        /// with <see cref="Prefix"/>.
        /// </summary>
        /// <returns>The number of rules removed.</returns>
        public static int RemoveAll()
        {
            int removed = 0;
            // Blocked takes its snapshot before any removal happens, so deleting rules inside the
            // loop does not change what is being enumerated.
            foreach (var b in Blocked())
            {
                if (!IsOurs(b.Item2)) continue;
                try
                {
                    Firewall.Remove(b.Item2);
                    removed++;
                }
                catch (Exception) { /* ignore — keep going with remaining rules */ }
            }
            return removed;
        }

        /// <summary>Windows Firewall with Advanced Security seam (swappable for tests).</summary>
        public interface IFirewall
        {
            /// <summary>
            /// Each pair is (rule name, application path), in the reverse of the order that Blocked
            /// returns.
            /// </summary>
            IEnumerable<Tuple<string, string>> Rules();
            void AddOutboundBlock(string name, string exePath, string description);
            void Remove(string name);
        }

        /// <summary>
        /// This is one static instance shared by every method, so replacing it changes the firewall
        /// used by all callers.
        /// </summary>
        public static IFirewall Firewall = new WindowsFirewall();

        /// <summary>Windows Firewall with Advanced Security via the firewall COM API (the
        /// in-box HNetCfg.FwPolicy2 ProgID).</summary>
        private class WindowsFirewall : IFirewall
        {
            /// <summary>
            /// Every call creates a fresh policy object from the ProgID, so nothing is held between
            /// operations.
            /// </summary>
            private static object Policy() => Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

            public IEnumerable<Tuple<string, string>> Rules()
            {
                var list = new List<Tuple<string, string>>();
                dynamic policy = Policy();
                foreach (dynamic r in policy.Rules)
                    try { list.Add(Tuple.Create((string)r.Name, (string)r.ApplicationName)); } catch (Exception) { }
                return list;
            }

            public void AddOutboundBlock(string name, string exePath, string description)
            {
                dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                rule.Name = name;
                rule.Description = description;
                rule.ApplicationName = exePath;
                rule.Direction = 2; // NET_FW_RULE_DIR_OUT
                rule.Action = 0;    // NET_FW_ACTION_BLOCK
                rule.Protocol = 256; // NET_FW_IP_PROTOCOL_ANY
                rule.Profiles = int.MaxValue;
                // Setting the group lets group-based queries and removals find the rule alongside
                // the name prefix.
                rule.Grouping = Grouping;
                rule.Enabled = true;
                dynamic policy = Policy();
                policy.Rules.Add(rule);
            }

            public void Remove(string name)
            {
                // The prefix check repeats here, so even a direct call through this class cannot
                // delete a rule this code does not own.
                if (!IsOurs(name)) return; // never touch a system / third-party rule
                dynamic policy = Policy();
                policy.Rules.Remove(name);
            }
        }
    }
}
