/*
 * Tests for spyware definitions, scans, removal, download checks and the quick check, built on the
 * program's own container from Bootstrapper. For each test the definitions database is moved aside
 * and deleted, Fill rebuilds it from a full package of hashes of given strings, and Dispose puts
 * the original bytes back. Files are created under a temp folder, scanned through the container's
 * scanner factory, and removed through the fixer into the default quarantine vault, whose entries
 * are listed in _quarantined for cleanup. Owned makes the data-ownership hooks report SYSTEM for
 * the whole test, and pulled detections are cleared on Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Autofac;
using Services.Admin;
using Services.Antispyware;
using Services.AppUpdate;
using Services.Downloads;
using Services.Interfaces.Antispyware;
using Services.Models;
using Services.Models.Antispyware;
using Services.Reporsitories;
using Services.Reporsitories.Interfaces;
using Services.QuickCheck;
using Services.Reputation;
using Services.Utils;
using SydeFen;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>
    /// The definitions database beside the binaries, filled through the repository the program's container
    /// gives, with files and a vault on this machine. On Windows the files under ProgramData\DraleRel are
    /// made by the service and owned by SYSTEM; Mono has no owners, so Owned says that they are for the
    /// test's length.
    /// </summary>
    [Collection("registry")]
    public class AntispywareTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance, deleted in Dispose, that holds every file the tests
        /// scan.
        /// </summary>
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "fennolin-spy-" + Guid.NewGuid().ToString("N"));
        private readonly Bootstrapper _bootstrapper = new Bootstrapper();
        private readonly FileSpywareDefinitionRepository _repository;
        private readonly Owned _owned = new Owned();
        /// <summary>
        /// The definitions database found beside the binaries before this test, restored byte for
        /// byte in Dispose, or null when there was none.
        /// </summary>
        private readonly byte[] _oldDb;
        /// <summary>
        /// Vault IDs of every item a test sends to quarantine, deleted in Dispose so the shared
        /// vault keeps nothing between tests.
        /// </summary>
        private readonly List<string> _quarantined = new List<string>();
        /// <summary>
        /// Checked before any test code runs, so Dispose deletes the data root only when this test
        /// created it.
        /// </summary>
        private readonly bool _hadDataRoot = Directory.Exists(DataTrust.DataRoot());

        public AntispywareTests()
        {
            Directory.CreateDirectory(_temp);
            // Run builds the container, and the repository below is the instance the scanner and
            // fixer also resolve.
            _bootstrapper.Run();
            _repository = (FileSpywareDefinitionRepository)_bootstrapper.Container.Resolve<IFileSpywareDefinitionRepository>();
            _oldDb = File.Exists(_repository.DatabasePath) ? File.ReadAllBytes(_repository.DatabasePath) : null;
            // Pooled SQLite connections can keep the file open; clearing them lets the delete
            // succeed.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            // Every test starts with no database, which the first test checks through
            // IsRepositoryAvailable.
            File.Delete(_repository.DatabasePath);
        }

        public void Dispose()
        {
            // Pools are cleared again before the file is overwritten or deleted, for the same
            // reason.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            if (_oldDb != null) File.WriteAllBytes(_repository.DatabasePath, _oldDb); else File.Delete(_repository.DatabasePath);
            foreach (var id in _quarantined) QuarantineService.Default.Delete(id);
            // Null clears the pulled list so a pulled name or hash doesn't carry into the next
            // test.
            PulledDetections.Set(null);
            if (!_hadDataRoot && Directory.Exists(DataTrust.DataRoot())) Directory.Delete(DataTrust.DataRoot(), true);
            _owned.Dispose();
            Directory.Delete(_temp, true);
        }

        /// <summary>Stands for the Windows owner and access checks of DataTrust: everything is SYSTEM's.</summary>
        public sealed class Owned : IDisposable
        {
            /// <summary>
            /// The hooks in effect before the override, put back by Dispose.
            /// </summary>
            private readonly Func<string, string> _owner = DataTrust.OwnerSid;
            private readonly Func<string, bool> _rules = DataTrust.RootRulesOk, _locked = DataTrust.LockedCheck, _write = DataTrust.ItemNoUserWrite;
            public Owned()
            {
                DataTrust.OwnerSid = p => DataTrust.SystemSid;
                // The chained assignment gives all three hooks the same always-true delegate.
                DataTrust.RootRulesOk = DataTrust.LockedCheck = DataTrust.ItemNoUserWrite = p => true;
                // Cached lock answers from before the override are dropped so the new hooks take
                // effect at once.
                DataTrust.ForgetLockCache();
            }
            public void Dispose()
            {
                DataTrust.OwnerSid = _owner; DataTrust.RootRulesOk = _rules; DataTrust.LockedCheck = _locked; DataTrust.ItemNoUserWrite = _write;
                DataTrust.ForgetLockCache();
            }
        }

        /// <summary>
        /// Both helpers return lowercase hex; Fill uppercases the MD5 before storing it.
        /// </summary>
        internal static string Md5(byte[] b) { using (var h = MD5.Create()) return string.Concat(h.ComputeHash(b).Select(x => x.ToString("x2"))); }
        internal static string Sha256(byte[] b) { using (var h = SHA256.Create()) return string.Concat(h.ComputeHash(b).Select(x => x.ToString("x2"))); }

        private string Make(string relative, string content)
        {
            string path = Path.Combine(_temp, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        private static FileSpywareDefinitionRepository.PackageRow Row(string hash, string name, string category = null, string sha256 = null)
        {
            return new FileSpywareDefinitionRepository.PackageRow(hash, name, category, sha256);
        }

        /// <summary>The database as the definitions update makes it, with a full package of MD5 and SHA-256 rows.</summary>
        private void Fill(params string[] contents)
        {
            // The database is recreated empty with the schema the definitions update uses.
            DeltaDefinitionUpdater.CreateEmptyDatabase(_repository.DatabasePath);
            // For "alpha" this makes a row with the uppercase MD5 of its UTF-8 bytes, named
            // "Spy.alpha", in category "trojan".
            var md5 = contents.Where(c => !c.StartsWith("sha:")).Select(c => Row(Md5(Encoding.UTF8.GetBytes(c)).ToUpperInvariant(), "Spy." + c, "trojan"));
            // The hash covers the whole string including "sha:", since a test file's content is
            // that same string; "sha:beta" gives a row named "Adware.beta".
            var sha = contents.Where(c => c.StartsWith("sha:")).Select(c => Row(Sha256(Encoding.UTF8.GetBytes(c)), "Adware." + c.Substring(4), "adware"));
            // A full package at version 7 holds both lists of rows; the fourth argument, the MD5
            // hashes to remove, is null here.
            Assert.True(_repository.ApplyPackage(true, 7, md5.ToList(), null, sha.ToList(), null));
        }

        [Fact]
        public void DefinitionsAreCreatedFilledAndLookedUpByHashAndName()
        {
            Assert.False(_repository.IsRepositoryAvailable);
            Assert.Null(_repository.LookupFile(Make("a.exe", "alpha")));
            Fill("alpha", "sha:beta");
            Assert.True(_repository.PassesIntegrityCheck());
            // The version is the one the package applied.
            Assert.Equal(7, _repository.GetDefinitionsVersion());

            var a = _repository.LookupFile(Path.Combine(_temp, "a.exe"));
            Assert.Equal("Spy.alpha", a.Name);
            Assert.Equal("md5", a.MatchedBy);
            Assert.Equal("trojan", _repository.GetCategoryByName("Spy.alpha"));
            Assert.Equal("Adware.beta", _repository.LookupFile(Make("b.exe", "sha:beta")).Name);
            Assert.Null(_repository.LookupFile(Make("c.exe", "clean")));
            // A lookup session gives the same answer as a single lookup.
            using (var session = _repository.BeginLookupSession())
                Assert.Equal("Spy.alpha", session.LookupFile(Path.Combine(_temp, "a.exe")).Name);

            // An MD5 row that carries a SHA-256 matches only a file with that SHA-256 too.
            string other = Make("d.exe", "delta");
            // A row listed with a suspicious-since date is a new detection, not confirmed yet.
            var fresh = new FileSpywareDefinitionRepository.PackageRow(Md5(Encoding.UTF8.GetBytes("epsilon")), "Spy.epsilon", null, null, "2026-12-01");
            // The delta row carries a SHA-256 that the delta file does not have, so its MD5 alone
            // must not match.
            Assert.True(_repository.ApplyPackage(false, 8, new[] { Row(Md5(Encoding.UTF8.GetBytes("delta")), "Spy.delta", null, new string('0', 64)), fresh }, null, null, null));
            Assert.Null(_repository.LookupFile(other));
            // Only the row given a date in its fifth field is flagged as new.
            Assert.True(_repository.LookupFile(Make("e.exe", "epsilon")).IsSuspiciousNew);
            Assert.False(_repository.LookupFile(Path.Combine(_temp, "a.exe")).IsSuspiciousNew);

            // Packages apply whole and once: an old version, or one bad hash, changes nothing.
            Assert.False(_repository.ApplyPackage(false, 8, null, new[] { a.Md5 }, null, null));
            // One malformed hash makes the whole version 9 package fail, so the removal of a in
            // the same package does not happen either.
            Assert.False(_repository.ApplyPackage(false, 9, new[] { Row("not-a-hash", "Spy.bad") }, new[] { a.Md5 }, null, null));
            Assert.NotNull(_repository.LookupFile(Path.Combine(_temp, "a.exe")));
            // The same removal alone at version 9 applies and a is no longer found.
            Assert.True(_repository.ApplyPackage(false, 9, null, new[] { a.Md5 }, null, null));
            Assert.Null(_repository.LookupFile(Path.Combine(_temp, "a.exe")));
        }

        /// <summary>
        /// Keeps every notification in a thread-safe queue; errors and completion are ignored.
        /// </summary>
        private sealed class Collect<T> : IObserver<T>
        {
            public readonly ConcurrentQueue<T> Items = new ConcurrentQueue<T>();
            public void OnNext(T value) => Items.Enqueue(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        /// <summary>
        /// Both observers stay subscribed while ToList enumerates the scan, and are unsubscribed
        /// when it ends.
        /// </summary>
        private List<FileSpyware> Scan(FileSpywareScanSettings settings, Collect<FileSpyware> found = null, Collect<FileSpywareScanProgressStatus> progress = null)
        {
            var scanner = _bootstrapper.Container.Resolve<IFileSpywareScannerFactory>().Create(settings);
            using (scanner.Subscribe(found ?? new Collect<FileSpyware>()))
            using (scanner.Subscribe(progress ?? new Collect<FileSpywareScanProgressStatus>()))
                return scanner.Scan(CancellationToken.None, false).ToList();
        }

        [Fact]
        public void AScanReportsTheDetectionsOfItsFoldersWithProgressAndHonoursPulledDetections()
        {
            Fill("alpha-spyware", "sha:beta-adware", "gamma-library");
            string a = Make(@"x.exe", "alpha-spyware"), b = Make(@"sub/deeper/y.exe", "sha:beta-adware");
            string dll = Make(@"sub/z.dll", "gamma-library");
            Make("clean.exe", "nothing to see here");
            Make("tiny.exe", "alpha");

            var found = new Collect<FileSpyware>();
            var progress = new Collect<FileSpywareScanProgressStatus>();
            // The same folder is given twice, once with a trailing slash; the result still lists
            // each file once.
            var result = Scan(new FileSpywareScanSettings { TargetPaths = new[] { _temp, _temp + "/" } }, found, progress);
            // Ordering by length puts x.exe before sub/deeper/y.exe. The library and the clean
            // files are not reported in a normal scan.
            Assert.Equal(new[] { a, b }, result.Select(s => s.Path).OrderBy(p => p.Length).ToArray());
            // Every reported detection was also pushed to the found observer, and no others were.
            Assert.Equal(result.Select(s => s.Path).OrderBy(p => p), found.Items.Select(s => s.Path).OrderBy(p => p));
            var hit = result.Single(s => s.Path == a);
            Assert.Equal("Spy.alpha-spyware", hit.Name);
            Assert.Equal(Md5(Encoding.UTF8.GetBytes("alpha-spyware")), hit.Md5);
            // "alpha-spyware" is 13 characters of ASCII, so the file is 13 bytes.
            Assert.Equal(13, hit.Size);
            Assert.Null(hit.ProtectedReason);
            // Every file of the right type and size is shown as it is looked at; a 5-byte file is not.
            Assert.Equal(3, progress.Items.Count);
            Assert.DoesNotContain(progress.Items, p => p.FilePath.EndsWith("tiny.exe"));

            // A deep scan takes libraries too; a file whose name or hash is pulled is no longer reported.
            PulledDetections.Set(new[] { "Spy.alpha-spyware", Sha256(Encoding.UTF8.GetBytes("sha:beta-adware")).ToUpperInvariant() });
            result = Scan(new FileSpywareScanSettings { TargetPaths = new[] { _temp }, Deep = true });
            // With both pulled, only the library found by the deep scan is left.
            Assert.Equal(new[] { dll }, result.Select(s => s.Path).ToArray());
        }

        [Fact]
        public void AScanAlsoChecksWhatTheRunKeysStartButAProtectedDetectionIsMarked()
        {
            Fill("run-key-spyware", "signed-by-microsoft");
            string outside = Make("elsewhere/startme.exe", "run-key-spyware");
            string signed = Make("scanned/signed.exe", "signed-by-microsoft");
            var signer = ProtectedFiles.ValidSigner;
            var report = ProtectedFiles.Report;
            var reported = new List<DetectionRef>();
            using (var registry = new TestRegistry())
            {
                registry.Preserve(Microsoft.Win32.RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run");
                using (var run = registry.Create(Microsoft.Win32.RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run"))
                    run.SetValue("FennoLinTest", "\"" + outside + "\" /silent");
                // Authenticode is Windows' own; the stand-in signer says the one file is Microsoft's.
                ProtectedFiles.ValidSigner = p => p == signed ? "Microsoft Corporation" : null;
                ProtectedFiles.Report = (d, why) => reported.Add(d);
                try
                {
                    var settings = new FileSpywareScanSettings { TargetPaths = new[] { Path.Combine(_temp, "scanned") } };
                    // Without autostart checks, only the file inside the target folder is found.
                    Assert.Equal(new[] { signed }, Scan(settings).Select(s => s.Path).ToArray());
                    settings.IncludeAutostartAndRunning = true;
                    var result = Scan(settings);
                    // With autostart included, the program the Run value starts is found even
                    // though it lies outside the target folder.
                    Assert.Equal(new[] { outside, signed }, result.Select(s => s.Path).OrderBy(p => p).ToArray());
                    Assert.Equal(ProtectedFiles.Microsoft, result.Single(s => s.Path == signed).ProtectedReason);
                    // Finding a protected file is reported through the hook, with "scan" as its
                    // source.
                    Assert.Contains(reported, d => d.Path == signed && d.Source == "scan");

                    // The service refuses to remove a protected file, whatever its detection.
                    string why;
                    // Removal is refused whatever the detection, and the file stays in place.
                    Assert.Equal(MachineSpyware.Outcome.Refused, MachineSpyware.Remove(signed, Services.ShredType.Simple, out why));
                    Assert.Equal("protected: microsoft", why);
                    Assert.True(File.Exists(signed));
                }
                finally
                {
                    ProtectedFiles.ValidSigner = signer;
                    ProtectedFiles.Report = report;
                }
            }
        }

        [Fact]
        public void TheFixerQuarantinesAndRemovesADetectionThatARestoreOrAPullPutsBack()
        {
            Fill("remove-me-please");
            string path = Make("bad/remove.exe", "remove-me-please");
            Make("bad/readme.txt", "keeps the folder");
            var spyware = _repository.LookupFile(path);
            // The item carries the detection name from the database so the vault entry can record
            // it.
            var item = new FileSpywareErrorItem { Path = path, FileSpyware = new FileSpyware(spyware.Name, path) };

            // Result blocks until the fix finishes; true means the file was removed.
            Assert.True(_bootstrapper.Container.Resolve<IFileSpywareFixer>().FixAsync(item).Result);
            Assert.False(File.Exists(path));
            var kept = QuarantineService.Default.Find(path);
            _quarantined.Add(kept.Id);
            Assert.Equal("Spy.remove-me-please", kept.ThreatName);
            Assert.Equal("scan", kept.RemovedBy);
            // The vault keeps the content scrambled, never as it was.
            byte[] stored = File.ReadAllBytes(Path.Combine(QuarantineService.Default.Folder, kept.Id + ".qtn"));
            // The content is 16 bytes and so is the stored file, yet the bytes differ from the
            // original.
            Assert.Equal(16, stored.Length);
            Assert.NotEqual(Encoding.UTF8.GetBytes("remove-me-please"), stored);
            Assert.Contains(QuarantineService.Default.List(), i => i.Id == kept.Id);

            // Restored as a user would from the program: the test runs as root, which Mono takes for SYSTEM,
            // and a privileged restore pins the folder through CreateFile, which Mono lacks.
            var admin = DataTrust.ProcessIsAdminOrSystem;
            // Both hooks are set false in one chained assignment, so the restore runs as a plain
            // user would.
            DataTrust.ProcessIsAdminOrSystem = QuarantineService.Default.AsSystem = () => false;
            try { Assert.Equal(path, QuarantineService.Default.Restore(kept.Id)); }
            finally { DataTrust.ProcessIsAdminOrSystem = admin; QuarantineService.Default.AsSystem = () => DataTrust.ProcessIsSystem(); }
            Assert.Equal("remove-me-please", File.ReadAllText(path));
            Assert.DoesNotContain(QuarantineService.Default.List(), i => i.Id == kept.Id);

            // Removed again, then the detection is pulled by its hash: the file comes back by itself.
            Assert.True(_bootstrapper.Container.Resolve<IFileSpywareFixer>().FixAsync(item).Result);
            // The second removal's vault entry is listed for cleanup even though the pull below
            // restores it.
            _quarantined.Add(QuarantineService.Default.Find(path).Id);
            DataTrust.ProcessIsAdminOrSystem = QuarantineService.Default.AsSystem = () => false;
            // Pulling the detection's MD5 restores the files quarantined under it.
            try { PulledRestore.OnPulledChanged(new string[0], new[] { spyware.Md5 }, null); }
            finally { DataTrust.ProcessIsAdminOrSystem = admin; QuarantineService.Default.AsSystem = () => DataTrust.ProcessIsSystem(); }
            Assert.Equal("remove-me-please", File.ReadAllText(path));
            // After that restore the vault has no entry for the path.
            Assert.Null(QuarantineService.Default.Find(path));

            // A detection listed without its definition is removed all the same.
            string bare = Make("bad/bare.exe", "remove-me-please");
            // With no FileSpyware attached, the fixer still removes the file at Path.
            Assert.True(_bootstrapper.Container.Resolve<IFileSpywareFixer>().FixAsync(new FileSpywareErrorItem { Path = bare }).Result);
            Assert.False(File.Exists(bare));
            _quarantined.Add(QuarantineService.Default.Find(bare).Id);
        }

        [Fact]
        public void ANewDownloadIsRatedAndKnownSpywareOrABundlerIsFlagged()
        {
            Fill("download-spyware-body");
            string downloads = Path.Combine(_temp, "Downloads");
            Directory.CreateDirectory(downloads);
            // Flagged downloads arrive here from the check's notifications.
            var flagged = new BlockingCollection<DownloadResult>();
            // As the program makes it: what the definitions database knows is known spyware.
            using (var check = new DownloadCheck { KnownSpyware = p => _repository.LookupFile(p)?.Name, Notify = flagged.Add })
            {
                check.Start(new[] { downloads });
                // Each file is written outside and then moved into the watched folder, so it
                // appears there already complete.
                Action<string, string> download = (name, content) =>
                {
                    File.WriteAllText(Path.Combine(_temp, name), content);
                    File.Move(Path.Combine(_temp, name), Path.Combine(downloads, name));
                };
                // The text file holds spyware content but is never flagged: only two results
                // arrive and no third within two seconds.
                download("notes.txt", "download-spyware-body");
                download("clean-setup.exe", "an ordinary installer");
                download("free-setup.exe", "MZ...payload...OpenCandy...offers");
                download("SPYWARE.EXE", "download-spyware-body");

                var results = new List<DownloadResult>();
                DownloadResult r;
                while (results.Count < 2 && flagged.TryTake(out r, TimeSpan.FromSeconds(20))) results.Add(r);
                Assert.False(flagged.TryTake(out r, TimeSpan.FromSeconds(2)));
                var bundler = results.Single(x => x.Verdict == DownloadVerdict.Bundler);
                Assert.EndsWith("free-setup.exe", bundler.Path);
                // Detail names the bundler marker found in the file's content.
                Assert.Equal("OpenCandy", bundler.Detail);
                var spyware = results.Single(x => x.Verdict == DownloadVerdict.Spyware);
                // The upper-case SPYWARE.EXE is the one flagged as spyware, with its definition
                // name as Detail.
                Assert.Equal("Spy.download-spyware-body", spyware.Detail);
                // The clean installer is not signed as far as this machine can tell: unknown, not flagged.
                Assert.Equal(DownloadVerdict.Unknown, check.Check(Path.Combine(downloads, "clean-setup.exe")).Verdict);

                // Delete sends the download to quarantine, recorded as removed by the download
                // check.
                Assert.True(check.Delete(spyware.Path, spyware.Detail));
                Assert.False(File.Exists(spyware.Path));
                var kept = QuarantineService.Default.Find(spyware.Path);
                _quarantined.Add(kept.Id);
                Assert.Equal("downloadcheck", kept.RemovedBy);
            }
        }

        [Fact]
        public void TheQuickCheckFindsSpywareThatStartsWithWindowsAndCleansTheTickedFinding()
        {
            Fill("quick-check-spyware");
            string spy = Make("quick/agent.exe", "quick-check-spyware");
            Make("quick/other.txt", "keeps the folder");
            using (var registry = new TestRegistry())
            {
                registry.Preserve(Microsoft.Win32.RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run");
                using (var run = registry.Create(Microsoft.Win32.RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run"))
                    run.SetValue("FLQuickAgent", "\"" + spy + "\" -tray");
                // Known spyware is whatever the definitions database names, as the program itself
                // sets it up.
                var quick = new QuickCheckService { KnownSpyware = p => _repository.LookupFile(p)?.Name };

                // The Run value added above leads the scan to the program it starts.
                var findings = quick.Scan();
                var finding = findings.Single(f => f.Path == spy);
                Assert.Equal("Spy.quick-check-spyware", finding.Threat);
                Assert.Equal("FLQuickAgent", finding.Name);

                var rescue = new Services.Rescue.RescueCenter(Path.Combine(_temp, "rescue"));
                // Findings come ticked; only the ticked ones are cleaned.
                Assert.True(finding.Checked);
                // Every other finding is unticked, so only the one under test is cleaned.
                foreach (var f in findings) f.Checked = f == finding;
                // Cleaning removes the file and its Run value, and the single result reports it
                // done.
                Assert.True(quick.CleanChecked(findings, rescue).Single().Result.Done);
                Assert.False(File.Exists(spy));
                using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) Assert.Null(run.GetValue("FLQuickAgent"));
                var kept = QuarantineService.Default.Find(spy);
                _quarantined.Add(kept.Id);
                Assert.Equal("quickcheck", kept.RemovedBy);
                // The rescue center keeps one entry for the cleaned finding.
                Assert.Single(rescue.List());
                // A fresh scan no longer finds the program, since both it and its Run value are
                // gone.
                Assert.DoesNotContain(quick.Scan(), f => f.Path == spy);
            }
        }
    }
}
