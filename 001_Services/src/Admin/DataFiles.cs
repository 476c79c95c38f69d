/*
 * Writes and deletes DraleRel's data files under %ProgramData%\DraleRel. A file there that the
 * service or an administrator wrote can't be replaced by a user, and the readers trust only such
 * files, so a non-elevated program hands the listed data files (AllowedFiles, which include the
 * protection's settings) to the service as WriteDataFile, and the service writes them in Handle. A
 * change that weakens the protection is refused there for a non-elevated caller (ProtectionChanges);
 * it is then written through an elevated DraleRel after the Windows prompt, or not at all. Without
 * a service the program writes the file itself when it can. Files outside the list, and files
 * outside the data folder, are written directly. Writes go to a temporary file in the same folder
 * first, so a reader never sees half a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Services.Utils;

namespace Services.Admin
{
    /// <summary>
    /// The data files of DraleRel under %ProgramData%\DraleRel, written so that the service's and
    /// the administrators' files stay theirs.
    /// </summary>
    public static class DataFiles
    {
        /// <summary>
        /// The data files, relative to the root and in lower case, that the service writes for a
        /// program that may not: every one of them is written by the service too, or read only
        /// when an administrator or SYSTEM owns it. The protection's own files come from
        /// ProtectionChanges.
        /// </summary>
        private static readonly HashSet<string> AllowedFiles = new HashSet<string>(new[]
        {
            "activity.json",
            "antitracking-lock.json",
            "antitracking-lock.wanted.json",
            "definitions-update.json",
            "diskhealth.json",
            "install-ping.json",
            "memory-high-days.txt",
            "notifications.json",
            "owner-note.json",
            "restore-notice.json",
            "review-ask.json",
            "settings-snapshots.json",
            "update-notice.json",
            "usage-stats.json",
            "windows-updates.json",
            @"blocker\activity.json",
            @"selfprotection\restarts.json",
            @"selfprotection\tray-closed-by-user",
        }.Concat(ProtectionChanges.ProtectionFiles).Concat(ProtectionChanges.AdminOnlyWrites), StringComparer.Ordinal);

        /// <summary>The Option values of a WriteDataFile request.</summary>
        private const string WriteOption = "write";
        private const string DeleteOption = "del";

        /// <summary>
        /// %ProgramData%\DraleRel, as DataTrust names it.
        /// </summary>
        public static string Root()
        {
            return DataTrust.DataRoot();
        }

        /// <summary>
        /// The path relative to the root, in lower case with backslashes (e.g. blocker\settings.json),
        /// when it names one of the listed data files; null for anything else, for a path with
        /// ".." in it, and for a path that can't be read as one.
        /// </summary>
        public static string RelativeIfAllowed(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || path.Contains("..")) return null;
                // The trailing separator keeps a sibling such as "<root>Old" out.
                var root = Path.GetFullPath(Root()).TrimEnd('\\') + "\\";
                var full = Path.GetFullPath(path);
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
                var rel = full.Substring(root.Length).Replace('/', '\\').ToLowerInvariant();
                return AllowedFiles.Contains(rel) ? rel : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the text (UTF-8, no byte-order mark) to the file, asking for an administrator
        /// when the change needs one.
        /// </summary>
        public static void WriteAllText(string path, string text)
        {
            WriteAllText(path, text, true);
        }

        /// <summary>
        /// Writes the text to the file. With mayAsk false no Windows prompt is shown: a change that
        /// needs an administrator is then refused at once. Throws
        /// ProtectionChanges.NotApprovedException when an administrator is needed and didn't say
        /// yes, and UnauthorizedAccessException or IOException when the file couldn't be written.
        /// </summary>
        public static void WriteAllText(string path, string text, bool mayAsk)
        {
            var rel = RelativeIfAllowed(path);
            if (rel == null)
            {
                // Not one of the shared data files: this program's own business.
                WriteHere(path, text);
                return;
            }
            if (DataTrust.ProcessIsAdminOrSystem())
            {
                // The service and an elevated program write it themselves, the way the service
                // does for others.
                Throw(Handle(rel, text, WriteOption));
                return;
            }

            var response = AdminChannel.Send(new AdminRequest { Command = AdminCommands.WriteDataFile, Name = rel, Value = text, Option = WriteOption });
            if (response != null && response.Ok) return;
            if (response == null)
            {
                // No service to ask. A protection file written with this user's token would be
                // the user's, which nobody reads, so only an elevated DraleRel can write it.
                if (NeedsAdmin(rel))
                {
                    AskAdmin(path, text, ProtectionChanges.Weakens(rel, ReadOrNull(path), text) ?? rel, mayAsk);
                    return;
                }
                WriteHere(path, text);
                return;
            }
            // Refused: either because an administrator has to approve it, or for good.
            var message = response.Message ?? response.Code;
            if (message.StartsWith(ProtectionChanges.NeedsAdminPrefix, StringComparison.Ordinal))
            {
                AskAdmin(path, text, message.Substring(ProtectionChanges.NeedsAdminPrefix.Length), mayAsk);
                return;
            }
            throw new UnauthorizedAccessException(rel + ": " + message);
        }

        /// <summary>
        /// Deletes the file; a file that isn't there is not an error. Throws
        /// UnauthorizedAccessException or IOException when it couldn't be deleted.
        /// </summary>
        public static void Delete(string path)
        {
            var rel = RelativeIfAllowed(path);
            if (rel == null)
            {
                DeleteHere(path);
                return;
            }
            if (DataTrust.ProcessIsAdminOrSystem())
            {
                Throw(Handle(rel, null, DeleteOption));
                return;
            }
            var response = AdminChannel.Send(new AdminRequest { Command = AdminCommands.WriteDataFile, Name = rel, Option = DeleteOption });
            if (response != null && response.Ok) return;
            if (response == null)
            {
                DeleteHere(path);
                return;
            }
            throw new UnauthorizedAccessException(rel + ": " + (response.Message ?? response.Code));
        }

        /// <summary>
        /// The service's side of WriteDataFile, also used in process by the service and by an
        /// elevated program: option "write" (or none) writes value to the data file named by rel,
        /// "del" deletes it. Null when done, otherwise the reason. Whether the caller may make the
        /// change is ProtectionChanges.CheckWrite's decision, taken before this runs.
        /// </summary>
        public static string Handle(string rel, string value, string option)
        {
            if (option != null && option != WriteOption && option != DeleteOption) return "bad option";
            if (string.IsNullOrEmpty(rel) || Path.IsPathRooted(rel)) return "not a data file";
            try
            {
                var root = Root();
                var full = Path.Combine(root, rel);
                var allowed = RelativeIfAllowed(full);
                if (allowed == null) return "not a DraleRel data file: " + rel;

                if (option == DeleteOption)
                {
                    if (!File.Exists(full) && !Directory.Exists(full)) return null;
                    // A link is deleted itself, never what it points at.
                    var found = File.GetAttributes(full);
                    if ((found & FileAttributes.ReparsePoint) != 0)
                    {
                        if ((found & FileAttributes.Directory) != 0) Directory.Delete(full); else File.Delete(full);
                        return null;
                    }
                    if ((found & FileAttributes.Directory) != 0) return "a folder, not a file";
                    File.SetAttributes(full, FileAttributes.Normal);
                    File.Delete(full);
                    return null;
                }

                if (!Directory.Exists(root))
                {
                    // Made by the service or an administrator, so it is theirs; the cached "not
                    // ours" answer from before is dropped.
                    Directory.CreateDirectory(root);
                    DataTrust.ForgetLockCache();
                }
                var folder = Path.GetDirectoryName(full);
                // Refuses, by throwing, to make anything in a data folder that isn't DraleRel's.
                DataTrust.PrepareFolder(folder);
                if (!DataTrust.NoLinksOnTheWay(folder)) return "a link on the way to " + allowed;

                if (File.Exists(full) || Directory.Exists(full))
                {
                    // Whatever is there goes first, a planted link or a user's file included: the
                    // new file is made afresh and is the writer's. The attributes are the item's
                    // own, so a link is removed without touching what it points at.
                    var attributes = File.GetAttributes(full);
                    var isDirectory = (attributes & FileAttributes.Directory) != 0;
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        if (isDirectory) Directory.Delete(full); else File.Delete(full);
                    }
                    else if (isDirectory)
                    {
                        return "a folder, not a file";
                    }
                    else
                    {
                        File.SetAttributes(full, FileAttributes.Normal);
                        File.Delete(full);
                    }
                }
                WriteThenMove(full, value);
                return null;
            }
            catch (Exception e)
            {
                return e.GetType().Name + ": " + e.Message;
            }
        }

        /// <summary>True for the files that an administrator must approve changes to.</summary>
        private static bool NeedsAdmin(string rel)
        {
            return ProtectionChanges.ProtectionFiles.Contains(rel) || ProtectionChanges.AdminOnlyWrites.Contains(rel);
        }

        /// <summary>
        /// Writes through an elevated DraleRel after the Windows prompt, when asking is allowed.
        /// Throws NotApprovedException when nothing was written.
        /// </summary>
        private static void AskAdmin(string path, string text, string what, bool mayAsk)
        {
            if (mayAsk && ProtectionChanges.WriteAsAdmin(path, text, what)) return;
            try { ProtectionChanges.NotApprovedNotice?.Invoke(); } catch (Exception) { }
            throw new ProtectionChanges.NotApprovedException(what);
        }

        private static string ReadOrNull(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (Exception) { return null; }
        }

        private static void Throw(string reason)
        {
            if (reason != null) throw new IOException(reason);
        }

        /// <summary>
        /// This process writes the file with its own rights: the folder is made when missing, and
        /// the text goes to a temporary file beside it first.
        /// </summary>
        private static void WriteHere(string path, string text)
        {
            var full = Path.GetFullPath(path);
            var folder = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            WriteThenMove(full, text);
        }

        /// <summary>
        /// The text goes to a new dot-named file in the target's folder (CreateNew, so nothing that
        /// is there is reused), which then replaces the target in one move.
        /// </summary>
        private static void WriteThenMove(string full, string text)
        {
            var temp = Path.Combine(Path.GetDirectoryName(full), "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var bytes = new UTF8Encoding(false).GetBytes(text ?? "");
                    stream.Write(bytes, 0, bytes.Length);
                }
                if (File.Exists(full)) File.Replace(temp, full, null, true);
                else File.Move(temp, full);
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
            }
        }

        private static void DeleteHere(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
