/*
 * Maps a fix kind and bitness to one Microsoft installer package, then installs it for the fixable
 * rows handed to Fix. Fix makes one restore point and groups rows by installer URL, so each
 * installer is fetched and run once. For each group it checks the host, downloads into a folder,
 * holds the file open while its signature is rated, and runs it silently. The download, signature,
 * run, restore point and still-missing steps are replaceable delegates, so tests can swap any of
 * them. After a successful run every row in the group is rechecked and gets its own Outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Services.Localization;
using Services.Utils;

namespace Services.MissingDlls
{
    /// <summary>
    /// Installs the official runtime packages that a "missing DLL" belongs to,
    /// downloading the installer from Microsoft.
    /// </summary>
    public class RuntimeInstaller
    {
        /// <summary>The Microsoft download for one runtime.</summary>
        public class Package
        {
            /// <summary>
            /// Name is used in the result messages, and Url must pass IsMicrosoftUrl before
            /// anything is fetched.
            /// </summary>
            public string Name;
            public string Url;
            /// <summary>
            /// The switches passed to the installer so it runs without asking anything; they differ
            /// by package.
            /// </summary>
            public string Args;
        }

        /// <summary>The Microsoft downloads tied to one fix and bitness.</summary>
        public static Package For(DllFixKind fix, int bitness)
        {
            // Any bitness other than 32 picks the x64 package, so 64, 0 and every other value give
            // x64. For example, VcRedist2015_2022 with 32 gives the vc_redist.x86.exe address.
            bool is64 = bitness != 32;
            switch (fix)
            {
                case DllFixKind.VcRedist2015_2022:
                    return new Package
                    {
                        Name = "Microsoft Visual C++ 2015–2022 (" + (is64 ? "x64" : "x86") + ")",
                        Url = "https://aka.ms/vs/17/release/vc_redist." + (is64 ? "x64" : "x86") + ".exe",
                        Args = "/install /quiet /norestart"
                    };
                case DllFixKind.VcRedist2013:
                    return new Package
                    {
                        Name = "Microsoft Visual C++ 2013 (" + (is64 ? "x64" : "x86") + ")",
                        Url = "https://aka.ms/highdpimfc2013" + (is64 ? "x64" : "x86") + "enu",
                        Args = "/install /quiet /norestart"
                    };
                case DllFixKind.VcRedist2012:
                    return new Package
                    {
                        Name = "Microsoft Visual C++ 2012 (" + (is64 ? "x64" : "x86") + ")",
                        Url = "https://download.microsoft.com/download/1/6/B/16B06F60-3B20-4FF2-B699-5E9B7962F9AE/VSU_4/vcredist_" + (is64 ? "x64" : "x86") + ".exe",
                        Args = "/install /quiet /norestart"
                    };
                case DllFixKind.VcRedist2010:
                    return new Package
                    {
                        Name = "Microsoft Visual C++ 2010 (" + (is64 ? "x64" : "x86") + ")",
                        Url = "https://download.microsoft.com/download/1/6/5/165255E7-1014-4D0A-B094-B6A430A6BFFC/vcredist_" + (is64 ? "x64" : "x86") + ".exe",
                        Args = "/q /norestart"
                    };
                case DllFixKind.VcRedist2008:
                    return new Package
                    {
                        Name = "Microsoft Visual C++ 2008 (" + (is64 ? "x64" : "x86") + ")",
                        Url = "https://download.microsoft.com/download/5/D/8/5D8C65CB-C849-4025-8E95-C3966CAFD8AE/vcredist_" + (is64 ? "x64" : "x86") + ".exe",
                        Args = "/q"
                    };
                case DllFixKind.VcRedist2005:
                    return new Package
                    {
                        Name = "Microsoft Visual C++ 2005 (" + (is64 ? "x64" : "x86") + ")",
                        Url = "https://download.microsoft.com/download/8/B/4/8B42259F-5D70-43F4-AC2E-4B208FD8D66A/vcredist_" + (is64 ? "x64" : "x86") + ".EXE",
                        Args = "/q"
                    };
                case DllFixKind.DirectX:
                    return new Package
                    {
                        Name = "DirectX End-User Runtime",
                        Url = "https://download.microsoft.com/download/1/7/1/1718CCC4-6315-4D8E-9543-8E28A4E18C4C/dxwebsetup.exe",
                        Args = "/Q"
                    };
                // Fix kinds without a package give null, and Fix then reports those rows as having
                // no official installer.
                default:
                    return null;
            }
        }

        private static bool DownloadFile(string url, string file)
        {
            // OR-ing adds TLS 1.2 to the process-wide setting without dropping protocols already
            // enabled, and the change applies to every later connection in the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var wc = new System.Net.WebClient())
                wc.DownloadFile(url, file);
            // A download counts as done only when the file exists and is not empty, so a zero-byte
            // file returns false and Fix reports a failed download.
            return File.Exists(file) && new FileInfo(file).Length > 0;
        }

        private static int RunHidden(string exe, string args)
        {
            // CreateNoWindow only takes effect with UseShellExecute off, so the installer is
            // started directly and shows no console window.
            var psi = new ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = false };
            using (var p = Process.Start(psi))
            {
                // Waits at most 20 minutes (20 × 60 × 1000 ms). An installer still running then
                // gives -1, which is not an accepted code, so Fix reports the install as failed.
                p.WaitForExit(20 * 60 * 1000);
                return p.HasExited ? p.ExitCode : -1;
            }
        }

        /// <summary>Replaceable in tests - the download step.</summary>
        public Func<string, string, bool> Download { get; set; } = DownloadFile;

        /// <summary>Replaceable in tests - the check the download has to pass.</summary>
        public Func<string, TrustRating.TrustResult> Signature { get; set; } = TrustRating.TrustRatingService.GetTrustRating;

        /// <summary>Replaceable in tests - the installer run.</summary>
        public Func<string, string, int> Run { get; set; } = RunHidden;

        /// <summary>
        /// Called once per Fix call, before anything is downloaded. Its result isn't checked, so
        /// installs go ahead whether or not a restore point was made.
        /// </summary>
        public Func<string, bool> CreateRestorePoint { get; set; } =
            d => Services.WindowsRepair.WindowsRepairService.CreateRestorePoint(d);

        /// <summary>
        /// Re-scans the program's imports after an install. A program file that no longer exists
        /// returns false here, so its row is reported as fixed.
        /// </summary>
        public Func<MissingDll, bool> StillMissing { get; set; } = d =>
        {
            if (!File.Exists(d.ProgramPath)) return false;
            int _;
            return MissingDllService.MissingImports(d.ProgramPath, out _)
                   .Any(x => string.Equals(x, d.Dll, StringComparison.OrdinalIgnoreCase));
        };

        /// <summary>Where the installers are downloaded to.</summary>
        public string DownloadFolder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "DraleRel", "Update", "runtimes");

        /// <summary>The result for one row.</summary>
        public class Outcome
        {
            /// <summary>
            /// Fixed stays false for every row of a failed group. Message holds either the failure
            /// text or the localized fixed or still-missing text.
            /// </summary>
            public MissingDll Item;
            public bool Fixed;
            public string Message;
        }

        public List<Outcome> Fix(IEnumerable<MissingDll> checkedRows)
        {
            // Only rows marked Fixable are handled and the rest get no Outcome, so the result can
            // be shorter than the input.
            var rows = checkedRows.Where(r => r.Fixable).ToList();
            var outcomes = new List<Outcome>();
            // Returning here, before the restore point, means an empty or all-unfixable selection
            // changes nothing on the system.
            if (rows.Count == 0) return outcomes;

            CreateRestorePoint("DraleRel Missing DLLs");

            // Rows that need the same installer share one download and run.
            foreach (var group in rows.GroupBy(r => For(r.Fix, r.Bitness)?.Url ?? ""))
            {
                // Rows without a package share the group key "", so pkg is null only for that
                // group. In every other group all rows map to the same URL, so the first row gives
                // the group's package.
                var pkg = For(group.First().Fix, group.First().Bitness);
                string failure = null;
                if (pkg == null) failure = "No official installer for this one";
                else if (!IsMicrosoftUrl(pkg.Url)) failure = "Not a Microsoft download address";
                else
                {
                    string dir = DownloadFolder;
                    // The sandbox path is taken only when the folder is under the data folder and
                    // the process runs as admin or SYSTEM. It then downloads into a fresh, locked
                    // subfolder of the parent instead of DownloadFolder itself.
                    bool useSandbox = DataTrust.InDataFolder(dir) && DataTrust.ProcessIsAdminOrSystem();
                    if (useSandbox)
                    {
                        string parent = Path.GetDirectoryName(dir);
                        DataTrust.PrepareFolder(parent);
                        // If the parent isn't admin-owned or has links on the way, the group
                        // fails. dir is cleared, so no file path is built and nothing is
                        // downloaded.
                        if (!DataTrust.IsAdminOwned(parent) || !DataTrust.NoLinksOnTheWay(parent))
                        {
                            failure = "The download folder isn't safe";
                            dir = null;
                        }
                        else
                        {
                            // A random GUID in "N" form (32 hex digits, no dashes) gives each
                            // group its own folder, and the finally block deletes that folder with
                            // its contents.
                            dir = Path.Combine(parent, "runtime-" + Guid.NewGuid().ToString("N"));
                            DataTrust.LockFolder(dir);
                        }
                    }
                    else if (dir != null) Directory.CreateDirectory(dir);

                    // The file name is the last URL segment, with .exe added when the URL doesn't
                    // already end in it. The VcRedist2013 x64 address ends in "x64enu" and so
                    // becomes highdpimfc2013x64enu.exe, while vc_redist.x64.exe is kept as is.
                    string file = dir == null ? null : Path.Combine(dir,
                        Path.GetFileName(new Uri(pkg.Url).AbsolutePath)
                        + (pkg.Url.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || pkg.Url.EndsWith(".EXE") ? "" : ".exe"));
                    FileStream held = null;
                    if (file != null)
                    try
                    {
                        // Any exception from the download, the hold, the signature check or the
                        // run reaches the outer catch, and its message becomes the group's
                        // failure. A failure to hold the file open is rethrown only in the sandbox
                        // case; otherwise it is ignored and the check goes on without the hold.
                        if (!Download(pkg.Url, file))
                            failure = "Download failed";
                        else
                        {
                            // Hold the file open from here until after the installer has been
                            // checked - otherwise a swap is possible in the gap between the
                            // two steps.
                            try { held = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read); }
                            catch (Exception) { if (useSandbox) throw; }
                            // The check passes only for a Safe or System rating whose publisher
                            // starts with "Microsoft". A null result, any other level or any other
                            // publisher stops the group before Run is called.
                            var trust = Signature(file);
                            if (trust == null
                                || (trust.Level != TrustRating.TrustLevel.Safe && trust.Level != TrustRating.TrustLevel.System)
                                || !(trust.Publisher ?? "").StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase))
                                failure = "The download isn't signed by Microsoft, so it wasn't installed";
                            else
                            {
                                // When the hold succeeded, the file is open with FileShare.Read,
                                // so the installer can read it but nothing can write to it or
                                // delete it until the finally block.
                                int code = Run(file, pkg.Args);
                                if (code != 0 && code != 3010 && code != 1638) // 3010 = installed, reboot pending; 1638 = another install running
                                    failure = pkg.Name + " installer failed (code " + code + ")";
                            }
                        }
                    }
                    catch (Exception e) { failure = e.Message; }
                    finally
                    {
                        // Cleanup runs on every path. The hold is released first so the delete can
                        // work, then the installer file is removed, and in the sandbox case its
                        // whole folder. Errors here are swallowed so they can't replace the
                        // group's failure message.
                        try { held?.Dispose(); } catch (Exception) { }
                        try { if (file != null && File.Exists(file)) File.Delete(file); } catch (Exception) { }
                        if (useSandbox && dir != null) try { Directory.Delete(dir, true); } catch (Exception) { }
                    }
                }

                // Every row in the group shares the one failure or success. On failure no recheck
                // is made and Fixed stays false.
                foreach (var d in group)
                {
                    if (failure != null)
                    {
                        outcomes.Add(new Outcome { Item = d, Message = failure });
                        continue;
                    }

                    // An accepted exit code only means the installer ran. Fixed is decided per row
                    // by StillMissing, so one install can fix one program and still leave another
                    // reported as missing.
                    bool fixedNow = !StillMissing(d);
                    outcomes.Add(new Outcome
                    {
                        Item = d,
                        Fixed = fixedNow,
                        Message = fixedNow
                            ? Loc.F("Engine.Dlls.Fixed", pkg.Name)
                            : Loc.F("Engine.Dlls.StillMissing", pkg.Name, d.Program, d.Dll)
                    });
                }
            }
            return outcomes;
        }

        /// <summary>
        /// Servers this data is only ever downloaded from - matched against
        /// the end of the host name, never just a substring, so
        /// "notmicrosoft.com" doesn't slip through.
        /// </summary>
        public static bool IsMicrosoftUrl(string url)
        {
            // Only absolute https addresses pass. http, relative and malformed URLs return false
            // before the host is looked at.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u) || u.Scheme != Uri.UriSchemeHttps) return false;
            var host = u.Host.ToLowerInvariant();
            // The host is lowercased, so "Download.Microsoft.COM" matches. The ".microsoft.com"
            // suffix includes its dot, so any subdomain passes.
            return host == "aka.ms" || host == "download.microsoft.com" || host.EndsWith(".microsoft.com")
                   || host == "go.microsoft.com";
        }
    }
}
