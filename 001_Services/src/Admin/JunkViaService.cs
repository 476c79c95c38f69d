/*
 * Client-side bridge to the service: each method packs its arguments into an AdminRequest, sends
 * it through Send and turns the AdminResponse back into a plain result. Handles, HandlesRegistry
 * and IsMachineRule decide first whether a call should go out at all. They are false whenever
 * Active is, so an elevated process or the service itself does the work locally. Results keep
 * "could not ask" apart from "refused", mostly as null versus false.
 */
using System;
using System.Linq;
using Services.Definitions;
using Services.Models;
using Services.Utils;

namespace Services.Admin
{
    /// <summary>
    /// Routes junk measuring and cleaning, registry fixes, spyware removal, startup flags and
    /// scheduled tasks through the service when this process is neither the service nor
    /// elevated. Junk and registry items go there only when they name one of the machine's
    /// own rules; everything else stays in process.
    /// </summary>
    public static class JunkViaService
    {
        /// <summary>
        /// Evaluated on every check, not cached, so it follows the current process state.
        /// </summary>
        public static Func<bool> Active = () => !AdminChannel.InService && !UacUtils.IsProcessElevated;

        public static Func<AdminRequest, AdminResponse> Send = r => AdminChannel.Send(r);

        public static bool IsMachineRule(FileScanRule rule, string resolvedFolder, string pattern)
        {
            // Checked against the client's own copy of the machine rules before anything is sent,
            // using the rule's own subfolder setting.
            if (rule == null || !Active()) return false;
            string why;
            return MachineJunk.Match(rule.Category.ToString(), resolvedFolder,
                pattern, rule.AllowSubFoldersScan, out why) != null;
        }

        /// <summary>(files, bytes), or null when the service could not be asked or gave no
        /// usable answer.</summary>
        public static Tuple<uint, long> Measure(FileScanRule rule, string folder, string pattern)
        {
            // Measure and Clean do not check Active or the rules themselves; the caller is
            // expected to have confirmed the item already.
            var r = Send(new AdminRequest
            {
                Command = "MeasureJunk",
                Name = rule.Category.ToString(),
                Value = folder,
                Pattern = pattern,
                Subfolders = rule.AllowSubFoldersScan,
            });
            if (r == null || !r.Ok || string.IsNullOrEmpty(r.Message))
                return null;
            // The answer must be exactly "files|bytes": "12|40960" gives (12, 40960), while a
            // third field or a non-number gives null.
            var parts = r.Message.Split('|');
            uint f; long b;
            if (parts.Length != 2 || !uint.TryParse(parts[0], out f)
                || !long.TryParse(parts[1], out b))
                return null;
            return Tuple.Create(f, b);
        }

        /// <summary>
        /// Whether a registry error item is a machine-wide key and the service should fix it.
        /// </summary>
        public static bool HandlesRegistry(RegistryErrorItem item) =>
            item != null && Active() && MachineRegistry.IsMachineKey(item.Key);

        /// <summary>
        /// Repairs a registry item through the service. Null = the channel could not be reached.
        /// </summary>
        public static bool? FixRegistry(RegistryErrorItem item)
        {
            var r = Send(new AdminRequest
            {
                Command = "FixRegistry",
                Name = ((ErrorTypes)item.ErrorId).ToString(),
                // The client's own copy travels, so the service repairs the same entry the
                // scan showed.
                Value = item.Key,
                Pattern = item.Value,
            });
            // Null only when there was no answer at all; otherwise the service's Ok flag.
            return r == null ? (bool?)null : r.Ok;
        }


        /// <summary>
        /// Removes spyware through the admin channel.
        /// </summary>
        /// <returns>The first field of the service's answer, or null when the channel could
        /// not be reached or the removal failed.</returns>
        public static string RemoveSpyware(string path, ShredType shred)
        {
            var r = Send(new AdminRequest
            {
                Command = "RemoveSpyware",
                Value = path,
                Option = ((int)shred).ToString(),
            });
            if (r == null || !r.Ok || string.IsNullOrEmpty(r.Message)) return null;
            // Only the text before the first '|' is returned; with no '|' the whole message is.
            return r.Message.Split('|')[0];
        }

        /// <summary>
        /// Writes one Explorer Startup Approved flag through the service account.
        ///
        /// Null = the channel could not be reached.
        /// </summary>
        public static bool? SetStartupApproved(string runKey, string entry, bool on)
        {
            var r = Send(new AdminRequest
            {
                Command = "SetStartupApproved",
                Value = runKey,
                Pattern = entry,
                Option = on ? "on" : "off",
            });
            return r == null ? (bool?)null : r.Ok;
        }

        /// <summary>
        /// Disables or re-enables a scheduled task through the service account.
        /// </summary>
        /// <returns>Null when done; the reason when refused; an empty string when the
        /// channel could not be reached.</returns>
        public static string SetTaskEnabled(string path, bool on)
        {
            var r = Send(new AdminRequest
            {
                Command = "SetTaskEnabled",
                Value = path,
                Option = on ? "on" : "off",
            });
            // Three outcomes kept apart: an empty string for no answer, null for success, and
            // otherwise the service's message or "refused".
            return r == null ? "" : (r.Ok ? null : (r.Message ?? "refused"));
        }


        /// <summary>
        /// Whether a scan item is one of the machine's own junk rules and the service should
        /// clean it.
        /// </summary>
        public static bool Handles(FileErrorItem item) =>
            item != null && Active() && MachineJunk.IsMachineItem(item);

        public static uint? Clean(FileErrorItem item, ShredType shred)
        {
            var r = Send(new AdminRequest
            {
                Command = "CleanJunk",
                Name = ((ErrorTypes)item.ErrorId).ToString(),
                Value = item.FolderName,
                Pattern = item.FileName,
                Subfolders = item.IncludeSubFolders,
                Option = ((int)shred).ToString(),
            });
            if (r == null || !r.Ok) return null;
            // "<files>\n<locked paths…>": what the service could not delete, so the
            // client's scan list and freed-space total match what was actually removed.
            var lines = (r.Message ?? "0").Split('\n');
            // A null message counts as zero files, and a first line that is not a number also
            // leaves files at zero.
            uint files;
            uint.TryParse(lines[0], out files);
            // For "3\nC:\x\a.tmp\n" the count is 3 and one locked path is recorded; blank lines
            // are skipped, and a path already listed, ignoring case, is not added twice.
            foreach (var locked in lines.Skip(1).Where(l => l.Length > 0))
            {
                // LockedOnClean is set even when the item has no LockedFiles list to add to.
                item.LockedOnClean = true;
                if (item.LockedFiles != null && !item.LockedFiles.Any(f =>
                    string.Equals(f.FullName, locked, StringComparison.OrdinalIgnoreCase)))
                    item.LockedFiles.Add(new System.IO.FileInfo(locked));
            }
            return files;
        }
    }
}
