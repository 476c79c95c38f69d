/*
 * Resolves a file or shortcut path to the installed program that owns it. Find normalizes the path
 * and follows a .lnk through the replaceable ShortcutTarget delegate. It then compares the path
 * with each non-Metro app's install location and, failing that, with the folder holding the app's
 * uninstaller. Every candidate folder must first pass LeftoverSafety.InstallDirOk, so drive roots,
 * the Windows folder and shared folders never claim a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Services.Models.Uninstaller;

namespace Services.Uninstaller
{
    // Maps a file or shortcut to the installed program that owns it.
    public static class UninstallTarget
    {
        /// <summary>
        /// Find calls this for any path ending in .lnk. A null result leaves the shortcut path
        /// itself as the target.
        /// </summary>
        public static Func<string, string> ShortcutTarget = DefaultShortcutTarget;

        /// <summary>
        /// Creates the WScript.Shell COM object from its ProgID and reads the shortcut's TargetPath
        /// through late binding. An unregistered ProgID, a blank target or any exception gives
        /// null.
        /// </summary>
        private static string DefaultShortcutTarget(string lnk)
        {
            try
            {
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return null;
                var shell = Activator.CreateInstance(shellType);
                var shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                var target = shortcut?.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null) as string;
                return string.IsNullOrWhiteSpace(target) ? null : target;
            }
            catch { return null; }
        }

        private static string Norm(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return null;
            try
            {
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(p.Trim().Trim('"'))).TrimEnd('\\');
            }
            catch { return null; }
        }

        private static string DirOf(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return null;
            // Quotes are stripped first, so a quoted uninstaller path still yields its folder.
            try { return Path.GetDirectoryName(p.Trim().Trim('"')); }
            catch { return null; }
        }

        private static bool IsUnderOrSame(string path, string folder)
        {
            return path.Equals(folder, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase);
        }

        // The deepest install location containing the path wins; failing
        // that, the first program whose uninstaller sits in the path's folder.
        public static InstalledAppModel Find(string path, IEnumerable<InstalledAppModel> apps, IEnumerable<string> sharedRoots = null)
        {
            var target = Norm(path);
            if (target == null || apps == null) return null;

            if (target.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                target = Norm(ShortcutTarget(target)) ?? target;

            var targetDir = Norm(DirOf(target));
            InstalledAppModel best = null;
            int bestLength = -1;

            foreach (var app in apps.Where(x => x != null && !x.IsMetroApp))
            {
                // InstallDirOk gets no other-program list here, so nested locations are allowed
                // and the longest one wins: a file under C:\Vendor\Tool goes to the app at
                // C:\Vendor\Tool, not the one at C:\Vendor.
                var location = Norm(app.InstallLocation);
                if (location != null
                    && LeftoverSafety.InstallDirOk(location, null, sharedRoots)
                    && IsUnderOrSame(target, location)
                    && location.Length > bestLength)
                {
                    best = app;
                    bestLength = location.Length;
                }
                else
                {
                    // The fallback needs the target's folder to equal the uninstaller's folder,
                    // and it is taken only while nothing has matched yet. It leaves bestLength at
                    // -1, so a later install-location match still replaces it.
                    var uninstallDir = Norm(DirOf(app.UninstallInfo?.UninstallExePath));
                    if (best == null && targetDir != null && uninstallDir != null
                        && LeftoverSafety.InstallDirOk(uninstallDir, null, sharedRoots)
                        && string.Equals(targetDir, uninstallDir, StringComparison.OrdinalIgnoreCase))
                    {
                        best = app;
                    }
                }
            }
            return best;
        }
    }
}
