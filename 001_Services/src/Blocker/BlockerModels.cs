/*
 * Decides what happens to each program launch the Spyware Blocker sees: allow it, block it
 * silently, or ask the user. BlockerPolicy.Decide takes a BlockerInput and tests in a fixed order:
 * known spyware, the user's Allowed and Blocked lists, Lock Mode, then the unsigned-file rules.
 * The policy keeps state between calls, the last ask time per path and the times of recent asks
 * about new unsigned files, so repeated launches and floods of new software do not become repeated
 * prompts. BlockerActivity carries one result for the Activity list.
 */
using System;
using System.Collections.Generic;
using Services.TrustRating;
using Services.Utils;

namespace Services.Blocker
{
    public enum BlockerVerdict { Allow, BlockSilently, Ask }

    // All the inputs BlockerPolicy.Decide needs, as plain data rather than live
    // objects, so the policy is testable.
    public class BlockerInput
    {
        public string Path { get; set; }
        public TrustLevel Trust { get; set; }
        public string TrustReason { get; set; }
        public bool KnownSpyware { get; set; }
        public string SpywareName { get; set; }

        // A new detection, not confirmed yet: worth an ask rather than a silent block.
        public bool SuspiciousNew { get; set; }

        // Official Windows file (catalogued signer, under the system folder or
        // Program Files): shown as one brief flag above the normal prompt.
        public bool ProtectedFile { get; set; }
        // When the file was created; files newer than a day get asked about.
        public DateTime? FileCreatedUtc { get; set; }
        public string Publisher { get; set; }
        public string CommandLine { get; set; }
    }

    public class BlockerDecision
    {
        public BlockerVerdict Verdict { get; set; }
        public string Reason { get; set; }
        public List<string> Flags { get; set; } = new List<string>();
    }

    public class BlockerPolicy
    {
        /// <summary>
        /// Last ask time per path, with case-insensitive keys; an entry holds back asks for that
        /// path for 24 hours.
        /// </summary>
        private readonly Dictionary<string, DateTime> _askedAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Times of recent non-suspicious unsigned asks; Decide prunes it to the last hour.
        /// </summary>
        private readonly List<DateTime> _newUnsignedAlerts = new List<DateTime>();

        // Spyware Blocker Lock Mode: when set and on, only what the lock list admits
        // runs; everything else is asked about.
        public LockModeGuard Lock { get; set; }

        /// <summary>
        /// Whole paths, compared case-insensitively; Decide matches full paths only.
        /// </summary>
        public HashSet<string> Allowed { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Blocked { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool AskAboutUnsigned { get; set; } = true;

        // Cap on asks about new unsigned programs per rolling hour.
        public int MaxNewUnsignedAlertsPerHour { get; set; } = 3;

        public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
        /// <summary>
        /// Called only for known spyware that is not a new detection; a throw counts as off.
        /// </summary>
        public Func<bool> AskInsteadOfBlocking { get; set; } = FeatureFlags.BlockModeAsk;

        public static bool IsUserWritable(string path)
        {
            var p = (path ?? "").ToLowerInvariant();
            return Array.Exists(UserWritable, p.Contains);
        }

        // The Windows folder and Program Files: only Windows and installers write there.
        public static bool IsTrustedLocation(string path)
        {
            var p = (path ?? "").ToLowerInvariant();
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLowerInvariant() + "\\";
            var programFiles = TrustRatingService.RealProgramFiles.ToLowerInvariant() + "\\";
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLowerInvariant() + "\\";
            // Each root carries a trailing backslash, so a sibling folder whose name merely starts
            // the same does not match. An empty x86 folder path leaves only the backslash and
            // fails the length test.
            return p.StartsWith(windows) || p.StartsWith(programFiles)
                || (programFilesX86.Length > 1 && p.StartsWith(programFilesX86));
        }

        // Whether an unanswered alert lets the program run: only plain unsigned asks
        // with no detection behind them.
        public static bool NoAnswerAllows(BlockerAlertRequest r)
        {
            if (r == null) return false;
            // Every other reason, including the Lock Mode and known spyware asks, counts as
            // blocked when nobody answers.
            if (r.Reason != "Unsigned, unknown" && r.Reason != "Unsigned, suspicious") return false;
            if (!string.IsNullOrEmpty(r.Detection) || !string.IsNullOrEmpty(r.Md5) || !string.IsNullOrEmpty(r.Sha256)) return false;

            // A system process name outside the Windows folder stays blocked even when the other
            // tests pass.
            if (r.TrustReason != null
                && r.TrustReason.IndexOf("system process name outside Windows folder", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            return true;
        }

        public BlockerDecision Decide(BlockerInput i)
        {
            var d = new BlockerDecision { Verdict = BlockerVerdict.Allow };
            // A launch with no path is allowed.
            if (string.IsNullOrEmpty(i.Path)) return d;

            // Safe or system files whose path contains that name get through before any other
            // test.
            if (i.Path.IndexOf("DraleRel", StringComparison.OrdinalIgnoreCase) >= 0
                && (i.Trust == TrustLevel.Safe || i.Trust == TrustLevel.System)) return d;

            // Ask mode: known spyware is asked about instead of blocked.
            var ask = false;
            if (i.KnownSpyware && !i.SuspiciousNew)
            {
                try { ask = AskInsteadOfBlocking != null && AskInsteadOfBlocking(); }
                catch { ask = false; }
            }
            // Known spyware leads to an ask when it is a new detection, when ask mode is on or
            // when the file is protected; the lists still win, Allowed before Blocked.
            if (i.KnownSpyware && (i.SuspiciousNew || ask || i.ProtectedFile))
            {
                if (Allowed.Contains(i.Path)) { d.Reason = "On your Allowed list"; return d; }
                if (Blocked.Contains(i.Path)) return new BlockerDecision { Verdict = BlockerVerdict.BlockSilently, Reason = "Blocked by you" };
                // The reason text is the same for all three cases; the single flag tells them
                // apart, protected first, then new detection, then ask mode.
                return new BlockerDecision
                {
                    Verdict = BlockerVerdict.Ask,
                    Reason = "Suspicious (new detection)",
                    Flags = new List<string> { i.ProtectedFile ? ProtectedFlag : i.SuspiciousNew ? NewDetectionFlag : AskModeFlag }
                };
            }

            // Known spyware is blocked here even if it is also on the Blocked list; only the
            // Allowed list lets it fall through to the list check below.
            if (i.KnownSpyware && !Allowed.Contains(i.Path))
            {
                return new BlockerDecision
                {
                    Verdict = BlockerVerdict.BlockSilently,
                    Reason = string.IsNullOrEmpty(i.SpywareName) ? "Known spyware" : "Known spyware (" + i.SpywareName + ")"
                };
            }

            if (Allowed.Contains(i.Path)) { d.Reason = "On your Allowed list"; return d; }
            if (Blocked.Contains(i.Path)) return new BlockerDecision { Verdict = BlockerVerdict.BlockSilently, Reason = "Blocked by you" };

            // Lock Mode is tested after the lists, so a path on either list is never asked about
            // because of it.
            if (Lock != null && Lock.On)
            {
                if (Lock.MayRun(i.Path, i.Trust, i.Publisher, i.CommandLine)) return d;
                var flags = new List<string>();
                if (i.Trust != TrustLevel.Safe && i.Trust != TrustLevel.System) flags.Add("No publisher signature");
                return new BlockerDecision { Verdict = BlockerVerdict.Ask, Reason = "Lock Mode", Flags = flags };
            }

            // Safe and system files run without a prompt; only other trust levels go on to the
            // tests below.
            if (i.Trust == TrustLevel.Safe || i.Trust == TrustLevel.System) return d;
            if (!AskAboutUnsigned) return d;

            // Installed software is by far the biggest source of perfectly legitimate
            // unsigned files that the user or a properly signed installer put there.
            if (IsTrustedLocation(i.Path) && i.Trust != TrustLevel.Suspicious) return d;

            var flags2 = new List<string> { "No publisher signature" };
            var p = i.Path.ToLowerInvariant();
            // Only the first matching folder becomes a flag, tested in this order.
            if (p.Contains("\\temp\\")) flags2.Add("Runs from a temp folder");
            else if (p.Contains("\\appdata\\")) flags2.Add("Runs from AppData");
            else if (p.Contains("\\downloads\\")) flags2.Add("Just downloaded");
            else if (p.Contains("\\programdata\\")) flags2.Add("Runs from ProgramData");

            var suspicious = i.Trust == TrustLevel.Suspicious;
            // New means created less than 24 hours before Now; a missing creation time never
            // counts as new.
            var newFile = i.FileCreatedUtc != null && (Now() - i.FileCreatedUtc.Value).TotalHours < 24;

            if (!suspicious)
            {
                // An ordinary unsigned file is asked about only when it is both new and in a
                // user-writable folder; suspicious files skip this test.
                if (!newFile || !IsUserWritable(i.Path)) return d;
            }
            if (newFile && !flags2.Contains("Just downloaded")) flags2.Add("New on this PC");

            // At most one ask per path every 24 hours, suspicious files included.
            if (_askedAt.TryGetValue(i.Path, out DateTime asked) && (Now() - asked).TotalHours < 24)
            {
                d.Reason = "Asked about today";
                return d;
            }

            if (!suspicious)
            {
                // New-software flood cap. Suspicious files are not counted,
                // so they always ask, capped or not.
                _newUnsignedAlerts.RemoveAll(t => (Now() - t).TotalHours >= 1);
                // Example: with the cap at 3 and asks at 10:00, 10:10 and 10:20, a launch at 10:30
                // is allowed; one at 11:01 finds the 10:00 entry pruned and asks.
                if (_newUnsignedAlerts.Count >= MaxNewUnsignedAlertsPerHour)
                {
                    // Not recorded in _askedAt, so the same file can still be asked about at a
                    // later launch.
                    d.Reason = "Allowed (alert limit reached)";
                    return d;
                }
                _newUnsignedAlerts.Add(Now());
            }
            _askedAt[i.Path] = Now();

            return new BlockerDecision { Verdict = BlockerVerdict.Ask, Reason = suspicious ? "Unsigned, suspicious" : "Unsigned, unknown", Flags = flags2 };
        }

        public const string NewDetectionFlag = "New detection, not confirmed yet";
        public const string AskModeFlag = "Known spyware, asking first";
        public const string ProtectedFlag = "Microsoft or Windows file, check before blocking";
        public const string AllowedNoAnswerReason = "Allowed (no answer)";

        /// <summary>
        /// Lower-case fragments that IsUserWritable looks for anywhere in the path.
        /// </summary>
        private static readonly string[] UserWritable = { "\\appdata\\", "\\temp\\", "\\downloads\\", "\\programdata\\", "\\users\\public\\" };
    }

    // One line in the Activity list. Program and Path are stored separately;
    // Path is the item's identity for blocking and storage.
    public class BlockerActivity
    {
        public string Program { get; set; }
        public string Path { get; set; }
        public string Reason { get; set; }
        public DateTime WhenUtc { get; set; }
        public string Result { get; set; }
        public string Detection { get; set; }

        public string Md5 { get; set; }
        public string Sha256 { get; set; }

        public bool SuspiciousNew { get; set; }
    }
}
