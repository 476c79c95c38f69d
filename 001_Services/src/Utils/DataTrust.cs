/*
 * Decides whether paths under the shared machine-wide data root can be relied on, and creates,
 * locks and cleans folders there. IsTrusted is the entry point: paths outside the root pass, while
 * paths inside need a sound root (RootIsOurs), an admin- or SYSTEM-owned item that is not a link
 * (IsAdminOwned), and no outsider write rights on the item. A path under a folder named in
 * DataFolderRepair.LockedFolders also needs that top folder to be locked. Root and locked-folder
 * answers are cached for thirty seconds, so LockFolder clears both caches after changing rules,
 * and every disk error counts as distrust.
 */
using Microsoft.Win32;
using Services.Admin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Services.Utils
{
    // Do we trust what we find in ProgramData\DraleRel?
    //
    // ProgramData is not ours - anyone can write there. So whoever creates a
    // folder of ours leaves it locked down - admins and SYSTEM only - before
    // anything else is written inside.
    public static class DataTrust
    {
        public const string SystemSid = "S-1-5-18";
        public const string AdministratorsSid = "S-1-5-32-544";
        public const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

        // IsTrusted looks at the disk for every path it's given, so callers
        // loop over whole directories. Cache the answer for a little while.
        private static DateTime _rootAt = DateTime.MinValue;
        /// <summary>
        /// Records which root string the cached _rootOk belongs to, so a different DataRoot result
        /// skips the cache.
        /// </summary>
        private static string _rootPath;
        private static bool _rootOk;

        /// <summary>
        /// Assignable, so ProtectedFolder, InDataFolder, LockedTop, RootIsOurs and PrepareFolder
        /// all follow whatever it returns.
        /// </summary>
        public static Func<string> DataRoot =
            () => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel");

        /// <summary>
        /// Returns the owner SID string of a folder or file, or null when the lookup throws;
        /// IsAdminOrSystemSid rejects that null.
        /// </summary>
        public static Func<string, string> OwnerSid = path =>
        {
            try
            {
                var security = Directory.Exists(path)
                    ? (FileSystemSecurity)Directory.GetAccessControl(path, AccessControlSections.Owner)
                    : File.GetAccessControl(path, AccessControlSections.Owner);
                return (security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier)?.Value;
            }
            catch (Exception) { return null; }
        };

        /// <summary>
        /// Only SYSTEM and Administrators count as owners; TrustedInstaller is accepted in ACL
        /// rules elsewhere but not as an owner here, and null fails.
        /// </summary>
        public static bool IsAdminOrSystemSid(string sid)
        {
            return sid == SystemSid || sid == AdministratorsSid;
        }

        public static string ProtectedFolder()
        {
            return Path.Combine(DataRoot(), "Protected");
        }

        /// <summary>
        /// Builds the path from CommonApplicationData directly rather than through DataRoot, so it
        /// matches ProtectedFolder only while DataRoot keeps its default.
        /// </summary>
        public static string ProtectedFile(string name)
        {
            return Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "Protected"),
                name);
        }

        public static bool InDataFolder(string path)
        {
            try
            {
                // The single trailing backslash keeps a sibling such as "<root>Old" from matching
                // "<root>", and also means the root folder itself does not count as inside.
                var root = Path.GetFullPath(DataRoot()).TrimEnd('\\') + "\\";
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        // "Can you be trusted with whatever's in here?"
        //
        // Anything outside our folder isn't our business. Inside it, the top
        // of the folder has to be ours, the item has to be owned by admins or
        // SYSTEM, and nobody else may be able to write to it.
        public static bool IsTrusted(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Paths outside the data root are reported trusted without any disk check.
            if (!InDataFolder(path)) return true;

            // The top of our folder has to be ours. If someone sat in here
            // first - a junction, or their own folder with the right name -
            // it isn't holding our files any more.
            if (!RootIsOurs()) return false;

            // Whoever made this must have had admin.
            if (!IsAdminOwned(path)) return false;

            // Inside a locked top folder, that folder must still pass the locked check and the
            // item itself must have no outsider write rights, even when the item is a folder.
            var lockedTop = LockedTop(path);
            if (lockedTop != null)
                return LockedCheck(lockedTop) && ItemNoUserWrite(path);

            // Outside locked folders, a folder passes on ownership alone, while a file also needs
            // no outsider write rights.
            return Directory.Exists(path) || ItemNoUserWrite(path);
        }

        /// <summary>
        /// Returns the full path of the first-level folder under the root that holds path when its
        /// name is in DataFolderRepair.LockedFolders, otherwise null, and null on any path error.
        /// Example: with root R and path R\Logs\a.txt, the remainder is Logs\a.txt, top is Logs,
        /// and R\Logs comes back if Logs is listed.
        /// </summary>
        public static string LockedTop(string path)
        {
            try
            {
                var root = Path.GetFullPath(DataRoot()).TrimEnd('\\');
                var full = Path.GetFullPath(path);
                // A path equal to the root, or the root plus one separator, has no first-level
                // folder.
                if (full.Length <= root.Length + 1) return null;
                var top = full.Substring(root.Length + 1).Split('\\')[0];
                return DataFolderRepair.LockedFolders.Contains(top, StringComparer.OrdinalIgnoreCase)
                    ? Path.Combine(root, top)
                    : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Passes only when the root exists, is not a reparse point, is owned by SYSTEM or
        /// Administrators, and RootRulesOk finds no outsider with delete or rule-changing rights.
        /// </summary>
        public static bool RootIsOurs()
        {
            var root = DataRoot();
            if (root == _rootPath && DateTime.UtcNow - _rootAt < TimeSpan.FromSeconds(30)) return _rootOk;
            bool ok;
            try
            {
                ok = Directory.Exists(root)
                    && (File.GetAttributes(root) & FileAttributes.ReparsePoint) == 0
                    && IsAdminOrSystemSid(OwnerSid(root)) && RootRulesOk(root);
            }
            catch (Exception) { ok = false; }
            // Failures are cached too, so a root that fails stays refused for up to thirty seconds
            // even after repair, unless ForgetLockCache runs.
            _rootPath = root; _rootOk = ok; _rootAt = DateTime.UtcNow;
            return ok;
        }

        public static Func<string, bool> RootRulesOk = root =>
        {
            try
            {
                // Nobody but SYSTEM, admins and TrustedInstaller may delete in
                // here or change who owns it and what its rules are.
                foreach (FileSystemAccessRule a in Directory.GetAccessControl(root, AccessControlSections.Access)
                    .GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    // Deny rules are ignored, as are inherit-only entries, which reach children
                    // but not the root folder itself; inherited rules are counted because
                    // GetAccessRules is asked for them.
                    if (a.AccessControlType == AccessControlType.Allow
                        && (a.PropagationFlags & PropagationFlags.InheritOnly) == 0
                        && a.IdentityReference.Value != SystemSid && a.IdentityReference.Value != AdministratorsSid && a.IdentityReference.Value != TrustedInstallerSid
                        && (a.FileSystemRights & (FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete
                            | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) != 0)
                        return false;
                }
                return true;
            }
            catch (Exception) { return false; }
        };

        /// <summary>
        /// Clears both the per-folder answers and the root answer, so the next trust check reads
        /// the disk again.
        /// </summary>
        public static void ForgetLockCache()
        {
            _locked.Clear();
            _rootAt = DateTime.MinValue;
        }

        /// <summary>
        /// Adds the protected-rules requirement on top of the NoUserWrite checks, which
        /// ItemNoUserWrite leaves out.
        /// </summary>
        public static bool IsLockedFolder(string folder)
        {
            return NoUserWrite(folder, true);
        }

        // Owned by admins or SYSTEM, and nobody but SYSTEM, admins and
        // TrustedInstaller is allowed to write, delete or change its rules.
        private static bool NoUserWrite(string path, bool mustBeProtected)
        {
            try
            {
                var security = Directory.Exists(path)
                    ? (FileSystemSecurity)Directory.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner)
                    : File.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner);
                // A protected ACL does not inherit from its parent, so grants added higher up
                // cannot reach in.
                if (mustBeProtected && !security.AreAccessRulesProtected) return false;
                if (!IsAdminOrSystemSid((security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier)?.Value)) return false;
                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    // Only Allow rules carrying one of these write, delete or rule-changing rights
                    // matter; read and execute grants to anyone are accepted.
                    if (rule.AccessControlType == AccessControlType.Allow
                        && (rule.FileSystemRights & (FileSystemRights.WriteData | FileSystemRights.AppendData
                            | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles
                            | FileSystemRights.WriteAttributes | FileSystemRights.Delete
                            | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) != 0)
                    {
                        var sid = rule.IdentityReference.Value;
                        if (sid != SystemSid && sid != AdministratorsSid && sid != TrustedInstallerSid) return false;
                    }
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        // The answer for a locked folder is a couple of disk reads, and
        // callers ask on every file and folder they look at, so it's kept for
        // thirty seconds.
        private static readonly ConcurrentDictionary<string, Tuple<DateTime, bool>> _locked =
            new ConcurrentDictionary<string, Tuple<DateTime, bool>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by folder path ignoring case; an answer younger than thirty seconds is returned
        /// without touching the disk, otherwise IsLockedFolder runs again and its result is stored
        /// with the current time.
        /// </summary>
        public static Func<string, bool> LockedCheck = new Func<string, bool>(folder =>
        {
            Tuple<DateTime, bool> cached;
            if (_locked.TryGetValue(folder, out cached) && DateTime.UtcNow - cached.Item1 < TimeSpan.FromSeconds(30))
                return cached.Item2;
            var locked = IsLockedFolder(folder);
            _locked[folder] = Tuple.Create(DateTime.UtcNow, locked);
            return locked;
        });
        /// <summary>
        /// Same checks as IsLockedFolder without the protected-rules requirement; IsTrusted applies
        /// it to the item itself.
        /// </summary>
        public static Func<string, bool> ItemNoUserWrite = p => NoUserWrite(p, false);

        public static void LockFolder(string folder) => LockFolder(folder, true);
        public static void LockFolder(string folder, bool propagate)
        {
            FolderLock.Lock(folder, propagate);
            // Verdicts cached before the lock are dropped so the next checks read the new rules
            // instead of an answer up to thirty seconds old.
            ForgetLockCache();
        }

        // Protected rules, and none of the usual user groups may write,
        // delete or change anything.
        public static bool IsLocked(string folder)
        {
            try
            {
                var security = Directory.GetAccessControl(folder, AccessControlSections.Access | AccessControlSections.Owner);
                if (!security.AreAccessRulesProtected) return false;
                // Unlike NoUserWrite, only grants to the SIDs in this set fail the check; a grant
                // to any other identity does not.
                var userSids = new HashSet<string> { "S-1-5-32-545", "S-1-5-11", "S-1-1-0", "S-1-3-0", "S-1-5-4" };
                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    if (rule.AccessControlType == AccessControlType.Allow
                        && userSids.Contains(rule.IdentityReference.Value)
                        && (rule.FileSystemRights & (FileSystemRights.WriteData | FileSystemRights.AppendData
                            | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles
                            | FileSystemRights.WriteAttributes | FileSystemRights.Delete
                            | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) != 0)
                        return false;
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        public static bool IsAdminOwned(string path)
        {
            try
            {
                // Anyone can plant a junction, and if whatever it leads to
                // happens to be owned by someone we trust, the link itself
                // isn't ours.
                if (!File.Exists(path) && !Directory.Exists(path)) return false;
                // Reparse points are refused before the owner is read, so the owner of a link's
                // target never counts.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
                if (!IsAdminOrSystemSid(OwnerSid(path))) return false;
                // A second hard link to the file shares the file's ACL, so a
                // file with more than one link isn't trusted.
                return Directory.Exists(path) || LinkCount(path) == 1;
            }
            catch (Exception) { return false; }
        }

        public static Func<string, int> LinkCount = p => SafeDelete.LinkCount(p);

        /// <summary>
        /// Tries three sources in order, each guarded so a throw just moves on:
        /// AdminChannel.InService, then the current identity being SYSTEM, then
        /// UacUtils.IsProcessElevated, where a throw gives false.
        /// </summary>
        public static Func<bool> ProcessIsAdminOrSystem = () =>
        {
            try { if (AdminChannel.InService) return true; } catch (Exception) { }

            try { using (var id = WindowsIdentity.GetCurrent()) { if (id.IsSystem) return true; } }
            catch (Exception) { }

            try { return UacUtils.IsProcessElevated; } catch (Exception) { return false; }
        };

        /// <summary>
        /// Like ProcessIsAdminOrSystem but without the elevation step, so an elevated administrator
        /// process outside the service gets false.
        /// </summary>
        public static Func<bool> ProcessIsSystem = () =>
        {
            try { if (AdminChannel.InService) return true; } catch (Exception) { }
            try { using (var id = WindowsIdentity.GetCurrent()) return id.IsSystem; } catch (Exception) { return false; }
        };

        // A file in our folder that isn't admin-owned was put there by
        // somebody else. It is deleted only when we can: by the service or
        // an elevated program, and only while the top of our folder is ours.
        public static void RemoveIfPlanted(string path)
        {
            try
            {
                // Only existing files inside the root that fail IsAdminOwned qualify, which
                // includes files that are reparse points or have more than one hard link; folders
                // are never removed here.
                if (!InDataFolder(path) || !File.Exists(path) || IsAdminOwned(path)) return;
                if (!ProcessIsAdminOrSystem() || !RootIsOurs()) return;
                // Clearing attributes first lets File.Delete remove a read-only file, which it
                // would otherwise refuse; any error is swallowed and the file stays.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            catch (Exception) { }
        }

        // What the service does the first time it creates a folder: a top
        // folder that has to be locked is locked before anything is created
        // inside it.
        public static void PrepareFolder(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return;
            // An existing folder is returned untouched, so its rules are neither checked nor
            // changed here.
            if (Directory.Exists(folder)) return;
            // Callers without admin or SYSTEM rights, and paths outside the root, skip the lock
            // step and go straight to creation.
            if (InDataFolder(folder) && ProcessIsAdminOrSystem())
            {
                // The root ruling must be asked before anything is written
                // under it.
                if (!RootIsOurs()) throw new UnauthorizedAccessException("ProgramData\\DraleRel wasn't created by DraleRel");
                try
                {
                    // Takes the first segment after the root: for R\Logs\2\x it yields Logs.
                    var top = Path.GetFullPath(folder).Substring(Path.GetFullPath(DataRoot()).TrimEnd('\\').Length)
                        .Trim('\\').Split('\\')[0];
                    if (DataFolderRepair.LockedFolders.Contains(top, StringComparer.OrdinalIgnoreCase))
                    {
                        var topFolder = Path.Combine(DataRoot(), top);
                        // Only a top folder that does not yet exist is locked here; errors in this
                        // block are swallowed so creation still goes ahead.
                        if (!Directory.Exists(topFolder)) DataFolderRepair.Lock(topFolder);
                    }
                }
                catch (Exception) { }
            }
            // Also creates any missing intermediate folders along the way.
            Directory.CreateDirectory(folder);
        }

        // Whether there is no link on the way to a path: neither the path
        // itself nor any folder above it is a reparse point.
        public static bool NoLinksOnTheWay(string path)
        {
            try
            {
                var full = Path.GetFullPath(path);
                if ((File.Exists(full) || Directory.Exists(full))
                    && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                    return false;
                // Walks every ancestor up to the drive root, so a junction above the data root
                // fails too; ancestors that don't exist are skipped, and the leaf is checked only
                // when it exists.
                for (var dir = Path.GetDirectoryName(full); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
                {
                    if (Directory.Exists(dir) && (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
                        return false;
                }
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
