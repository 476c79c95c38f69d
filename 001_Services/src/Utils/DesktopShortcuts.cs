/*
 * Finds desktop shortcuts that point at the given executable and deletes all but one of them.
 * RemoveDuplicates lists the .lnk files on the public desktop and then on the user desktop,
 * reading each target through ReadTarget. It keeps those that resolve to the same full path as
 * appExe and asks Extra which ones to drop. ReadTarget and the delete action can both be replaced,
 * so the choosing logic can run without touching real shortcuts or COM. The returned list holds
 * only paths whose deletion did not throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Services.Utils {
    // The desktops can end up with several shortcuts pointing at the app, this removes all
    // but one of them.
    public static class DesktopShortcuts {
        public sealed class Shortcut {
            public string Path;
            public string Target;
            public bool AllUsers;
        }

        // the desktops default to the current users and the public one, delete to File.Delete
        public static List<string> RemoveDuplicates(string appExe, string userDesktop = null, string allUsersDesktop = null,
            Action<string> delete = null) {
            // Any failure in the outer block, such as an invalid path passed to GetFullPath,
            // returns what was removed so far instead of throwing.
            var removed = new List<string>();
            try {
                userDesktop = userDesktop ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                allUsersDesktop = allUsersDesktop ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                if (delete == null)
                    delete = p => File.Delete(p);
                // first pass gathers all the shortcuts then decides, public desktop first
                var found = new List<Shortcut>();
                // The public desktop is read first, so its shortcuts are found before the user's.
                foreach (Tuple<string, bool> dir in new[] {
                        Tuple.Create(allUsersDesktop, true), Tuple.Create(userDesktop, false) }) {
                    if (string.IsNullOrEmpty(dir.Item1) || !Directory.Exists(dir.Item1))
                        continue;
                    foreach (string lnk in Directory.EnumerateFiles(dir.Item1, "*.lnk")) {
                        // When both arguments name the same folder its files are listed twice, and
                        // this check skips the second sighting.
                        if (found.Any(o => string.Equals(o.Path, lnk, StringComparison.OrdinalIgnoreCase)))
                            continue;
                        string target = ReadTarget(lnk);
                        if (string.IsNullOrEmpty(target))
                            continue;
                        // Comparing full paths while ignoring case lets relative or differently
                        // cased targets match the same executable.
                        string full;
                        try {
                            full = Path.GetFullPath(target);
                        } catch (Exception) {
                            continue;
                        }
                        if (!string.Equals(full, Path.GetFullPath(appExe),
                                StringComparison.OrdinalIgnoreCase))
                            continue;
                        found.Add(new Shortcut { Path = lnk, Target = target, AllUsers = dir.Item2 });
                    }
                }
                // Deletions are tried one at a time, and a failure on one shortcut does not stop
                // the rest.
                foreach (Shortcut lnk in Extra(found)) {
                    try {
                        delete(lnk.Path);
                        removed.Add(lnk.Path);
                    } catch (Exception) {
                    }
                }
            } catch (Exception) {
            }
            return removed;
        }

        // All of the found shortcuts but the one kept: one on the public desktop first, then
        // one named SpyZooka.lnk, then the first by path.
        public static List<Shortcut> Extra(IEnumerable<Shortcut> ours) {
            var found = (ours ?? Enumerable.Empty<Shortcut>()).Where(s => s != null).ToList();
            // With no shortcut or only one, there is nothing to remove.
            if (found.Count <= 1)
                return new List<Shortcut>();
            // Example: a user-desktop shortcut with the fixed file name and a public-desktop
            // shortcut with another name keep the public one, because the desktop key sorts first.
            Shortcut keep = found
                .OrderBy(s => s.AllUsers ? 0 : 1)
                .ThenBy(s => string.Equals(Path.GetFileName(s.Path), "SpyZooka.lnk", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(s => s.Path, StringComparer.OrdinalIgnoreCase).First();
            // Removal is by reference, so duplicate objects with equal fields are all returned
            // except the one kept.
            return found.Where(s => !ReferenceEquals(s, keep)).ToList();
        }

        // shortcut target through the WScript.Shell COM object, empty when unreadable
        public static Func<string, string> ReadTarget = path => {
            try {
                // A system without this ProgID gives an empty target, so none of its shortcuts is
                // ever counted.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null)
                    return "";
                // dynamic binds the COM calls at run time, so a missing member becomes an
                // exception that is caught below and read as an empty target.
                dynamic shell = Activator.CreateInstance(t);
                try {
                    dynamic d = shell.CreateShortcut(path);
                    return (string)d.TargetPath ?? "";
                } finally {
                    // A fresh shell object is created for every shortcut and released here whether
                    // or not reading the target threw.
                    Marshal.ReleaseComObject(shell);
                }
            } catch (Exception) {
                return "";
            }
        };
    }
}
