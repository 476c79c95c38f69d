/*
 * Tests the registry scan, fixing with a rescue point, backups and compaction, through the
 * program's container, on keys made under a test key. Each test instance runs a new Bootstrapper
 * and disposes its container, the registry helper and the temp folder in Dispose. The scanner and
 * the backup service report through IObserver subscriptions, which Seen<T> collects. Static hooks
 * on MachineRegistry and RegistryBackupService are replaced with local delegates inside try and
 * restored in finally, so later tests get the originals back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Microsoft.Win32;
using Services;
using Services.Admin;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Models.RegistryBackup;
using Services.RegistryBackup;
using Services.Rescue;
using Services.Tuneup;
using SydeFen;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>Registry scan, backups and compaction through the program's container, on keys under FennoLinTests.</summary>
    [Collection("registry")]
    public class RegistryTests : IDisposable
    {
        private const string Test = @"Software\FennoLinTests\Registry";
        private readonly TestRegistry _registry = new TestRegistry();
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "fennolin-registry-" + Guid.NewGuid().ToString("N"));
        private readonly IContainer _container;

        public RegistryTests()
        {
            Directory.CreateDirectory(_temp);
            // The scan test writes the user's ignore list under this settings key.
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\SpyZooka");
            var bootstrapper = new Bootstrapper();
            bootstrapper.Run();
            _container = bootstrapper.Container;
        }

        public void Dispose()
        {
            _container.Dispose();
            _registry.Dispose();
            Directory.Delete(_temp, true);
        }

        /// <summary>
        /// Collects every notification. The lock is there because reports may arrive from worker
        /// threads. Errors and completion are ignored.
        /// </summary>
        private sealed class Seen<T> : IObserver<T>
        {
            public readonly List<T> Items = new List<T>();
            public void OnNext(T value) { lock (Items) Items.Add(value); }
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        [Fact]
        public void ScanReportsMissingFilesAndEmptyKeysWithProgressButSkipsIgnoredKeys()
        {
            var present = Path.Combine(_temp, "present.dll");
            File.WriteAllText(present, "x");
            var missing = Path.Combine(_temp, "missing.dll");
            // Value names here are file paths: one file exists, the other was never written.
            using (var k = _registry.Create(RegistryHive.LocalMachine, @"SOFTWARE\FennoLinTests\Registry\SharedDLLs"))
            {
                k.SetValue(present, 1, RegistryValueKind.DWord);
                k.SetValue(missing, 1, RegistryValueKind.DWord);
            }
            // Empty has no values, Full has one, and Ignored is empty but listed in IgnoreKeys.
            _registry.Create(RegistryHive.CurrentUser, Test + @"\Empty").Dispose();
            _registry.Create(RegistryHive.CurrentUser, Test + @"\Ignored").Dispose();
            using (var k = _registry.Create(RegistryHive.CurrentUser, Test + @"\Full")) k.SetValue("a", "b");
            // As the settings save the user's ignore list: one value per key.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\SpyZooka\IgnoreKeys")) k.SetValue("0", @"HKEY_CURRENT_USER\" + Test + @"\Ignored");

            var scanner = _container.Resolve<IRegistryScanner>();
            var keys = new Seen<RegistryScanProgressStatus>();
            var bar = new Seen<ProgressBarScanProgress>();
            var found = new Seen<IEnumerable<IFix>>();
            scanner.Subscribe(keys);
            scanner.Subscribe(bar);
            scanner.Subscribe(found);
            // The DLL rule covers only the test key, but the empty-key rule walks all of
            // HKEY_CURRENT_USER. The checks below therefore match keys by suffix instead of
            // counting them.
            var rules = new List<RegistryScanRule>
            {
                new RegistryScanRule { IsEnabled = true, Category = ErrorTypes.InvalidDllReference, Path = @"HKEY_LOCAL_MACHINE\SOFTWARE\FennoLinTests\Registry\SharedDLLs" },
                new RegistryScanRule { IsEnabled = true, Category = ErrorTypes.EmptyKey, Path = "HKEY_CURRENT_USER" },
            };
            // Result blocks until the scan finishes. The first argument is null.
            var fixes = scanner.Scan(null, rules, CancellationToken.None).Result;

            Func<string, bool> emptyKey = name => fixes.Any(f => f.ErrorType == ErrorTypes.EmptyKey &&
                f.KeyName.EndsWith(Test + @"\" + name, StringComparison.OrdinalIgnoreCase));
            var dll = fixes.Where(f => f.ErrorType == ErrorTypes.InvalidDllReference).ToList();
            Assert.Equal(new[] { missing }, dll.Select(f => f.ValueName).ToArray());
            // The fix for a missing DLL deletes the value, not its key.
            Assert.True(dll[0].DeleteValue);
            Assert.True(emptyKey("Empty"));
            Assert.False(emptyKey("Full"));
            // Ignored is empty, so it would be reported if the ignore list were not honoured.
            Assert.False(emptyKey("Ignored"));
            // Every fix reaches subscribers exactly once across the batches: the flattened count
            // equals the returned count.
            Assert.Equal(fixes.Count, found.Items.SelectMany(b => b).Count());
            Assert.NotEmpty(keys.Items);
            // The last progress report is 100.
            Assert.Equal(100f, bar.Items.Last().ScanProgress);
        }

        [Fact]
        public void FixDeletesOnlyWhatTheScanFoundAndRecordsARescuePointThatPutsItBack()
        {
            const string Dlls = @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs";
            var present = Path.Combine(_temp, "present.dll");
            File.WriteAllText(present, "x");
            var missing = Path.Combine(_temp, "missing.dll");
            // This is the real SharedDLLs key, so it is preserved before the test writes to it.
            _registry.Preserve(RegistryHive.LocalMachine, Dlls);
            using (var k = _registry.Create(RegistryHive.LocalMachine, Dlls))
            {
                k.SetValue(present, 1, RegistryValueKind.DWord);
                k.SetValue(missing, 1, RegistryValueKind.DWord);
            }
            var make = MachineRegistry.MakeRescue;
            // Rescue points go to the temp folder. Reset follows each change of the factory, both
            // here and in finally.
            MachineRegistry.MakeRescue = () => new RescueCenter(Path.Combine(_temp, "rescue"));
            MachineRegistry.Reset();
            try
            {
                Func<string, object> value = n => { using (var k = Registry.LocalMachine.OpenSubKey(Dlls)) return k.GetValue(n); };
                // Fix returns null when it removes the value. For a file that exists, it returns
                // text starting "not an issue" and leaves the value in place.
                Assert.Null(MachineRegistry.Fix("InvalidDllReference", @"HKEY_LOCAL_MACHINE\" + Dlls, missing));
                Assert.Null(value(missing));
                Assert.StartsWith("not an issue", MachineRegistry.Fix("InvalidDllReference", @"HKEY_LOCAL_MACHINE\" + Dlls, present));
                Assert.NotNull(value(present));

                // A fresh rescue center on the same folder sees the single point the fix recorded.
                var rescue = MachineRegistry.MakeRescue();
                var point = rescue.List().Single();
                Assert.Equal("Engine.Rescue.RegistryFixes", point.TitleKey);
                // Undo returns an empty result and writes back the deleted value with its DWORD 1.
                Assert.Empty(rescue.Undo(point.Id));
                Assert.Equal(1, value(missing));
            }
            finally
            {
                MachineRegistry.MakeRescue = make;
                MachineRegistry.Reset();
            }
        }

        [Fact]
        public void BackupsAreCreatedListedRestoredAndDeletedWithProgress()
        {
            var service = _container.Resolve<IRegistryBackupService>();
            var progress = new Seen<RegistryBackupProgressInfo>();
            service.Subscribe(progress);
            var before = service.GetBackupsAsync().Result.Count;
            // Without reg.exe here the export fails and nothing is left behind.
            Assert.False(service.CreateBackupAsync(CancellationToken.None).Result.Success);
            Assert.Equal(before, service.GetBackupsAsync().Result.Count);

            var imported = new List<string>();
            var export = RegistryBackupService.ExportRegKey;
            var import = RegistryBackupService.ImportRegFile;
            // The export writes "[key]" to the .reg file and returns 0, which CreateBackupAsync
            // treats as success.
            RegistryBackupService.ExportRegKey = (key, reg) => { File.WriteAllText(reg, "[" + key + "]"); return 0; };
            // The import records each file's text so the restore can be checked.
            RegistryBackupService.ImportRegFile = reg => { imported.Add(File.ReadAllText(reg)); return 0; };
            string folder = null, second = null;
            try
            {
                var created = service.CreateBackupAsync(CancellationToken.None).Result;
                Assert.True(created.Success);
                folder = created.Result.Id;
                // The backup folder's Backup subfolder holds a single file, registry.zip.
                Assert.Equal(new[] { "registry.zip" }, Directory.GetFiles(Path.Combine(folder, "Backup")).Select(Path.GetFileName).ToArray());
                var backup = service.GetBackupsAsync().Result.Single(b => b.Id == folder);
                // Duration makes the difference absolute, so a CreatedTime slightly in the future
                // also passes.
                Assert.True((DateTime.UtcNow - backup.CreatedTime).Duration() < TimeSpan.FromMinutes(1));

                // Cleared so that only the restore's progress reports are checked.
                progress.Items.Clear();
                Assert.True(service.RestoreBackupAsync(backup).Result.Success);
                // The two roots exported were HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE\SOFTWARE.
                // They are sorted because the import order is not checked.
                Assert.Equal(new[] { "[HKEY_CURRENT_USER]", @"[HKEY_LOCAL_MACHINE\SOFTWARE]" }, imported.OrderBy(x => x).ToArray());
                Assert.Equal(new[] { RegistryBackupProgressCode.InProgress, RegistryBackupProgressCode.Idle },
                    progress.Items.Select(p => p.Status).ToArray());

                // The service's own list can be handed back: every backup in it is deleted.
                second = service.CreateBackupAsync(CancellationToken.None).Result.Result.Id;
                var ours = new[] { folder, second };
                // The list is filtered to this test's two backups, so any other backups survive.
                // The result is the number deleted, 2.
                Assert.Equal(2, service.DeleteBackupsAsync(service.GetBackupsAsync().Result.Where(b => ours.Contains(b.Id))).Result.Result);
                Assert.False(Directory.Exists(folder) || Directory.Exists(second));
                Assert.Equal(before, service.GetBackupsAsync().Result.Count);
            }
            finally
            {
                RegistryBackupService.ExportRegKey = export;
                RegistryBackupService.ImportRegFile = import;
                // Removes any folder the test made that is still there after a failed assert.
                foreach (var made in new[] { folder, second })
                    if (made != null && Directory.Exists(made)) Directory.Delete(made, true);
            }
        }

        [Fact]
        public void CompactionRunsUpToTheWindowsHivesAndStopsWithoutARescuePoint()
        {
            // On this machine the compactor finds no Windows hives, so Run stops as Blocked with
            // NothingToCompact and records no rescue point.
            var result = RegistryCompactor.Real().Run();

            Assert.Equal(CompactOutcome.Blocked, result.Outcome);
            Assert.Equal(CompactBlocker.NothingToCompact, result.Blocker);
            Assert.Null(result.RescueId);
        }
    }
}
