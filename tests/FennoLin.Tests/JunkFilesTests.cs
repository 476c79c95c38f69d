/*
 * Runs the junk-file services against a temporary home folder. The constructor points
 * XDG_DATA_HOME and XDG_CONFIG_HOME at Local and Roaming folders under a Guid-named root,
 * preserves and empties the registry ignore list, and only then boots the container, so data files
 * the services write land under the root. Dispose restores the variables, the registry and the
 * test-only exclusions, releases SQLite handles and deletes the root. Tests build backdated files
 * with Make, ignore paths with Ignore and create SQLite databases with Db, then check what
 * scanning, cleaning, shredding and the history repositories find, delete and record.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Microsoft.Win32;
using Services;
using Services.Cleaning;
using Services.Definitions;
using Services.FileShredding;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Interfaces.AppScanner;
using Services.Interfaces.Utils;
using Services.Models;
using Services.Models.FileShred;
using Services.Reporsitories.Interfaces;
using Services.Utils;
using SydeFen;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>Junk files: scan, clean, browser history, recycle bin, shredder, clean history, cleaning engine,
    /// app junk and cookie exclusions, with the user's data folders moved under a temp folder.</summary>
    [Collection("registry")]
    public class JunkFilesTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "fl-junk-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The previous values, which may be null and therefore unset, are restored in Dispose.
        /// </summary>
        private readonly string _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly TestRegistry _registry = new TestRegistry();
        /// <summary>
        /// Built per test in the constructor, so each test resolves services that see this test's
        /// folders.
        /// </summary>
        private readonly IContainer _container;
        private readonly string _local, _roaming;

        public JunkFilesTests()
        {
            _local = Path.Combine(_root, "AppData", "Local");
            _roaming = Path.Combine(_root, "AppData", "Roaming");
            Directory.CreateDirectory(_local);
            Directory.CreateDirectory(_roaming);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _local);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _roaming);
            // Preserve comes first, so the real key is brought back on dispose. The delete then
            // starts each test with no ignored paths.
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\SpyZooka");
            _registry.Delete(RegistryHive.CurrentUser, @"Software\SpyZooka\IgnoreKeys");
            // The variables are set before the bootstrapper runs, so services built here resolve
            // the temp folders and not the user's real ones.
            var bootstrapper = new Bootstrapper();
            bootstrapper.Run();
            _container = bootstrapper.Container;
        }

        public void Dispose()
        {
            _container.Dispose();
            _registry.Dispose();
            // Clears any extra exclusion folders a test set, since they are static and would leak
            // into later tests.
            ScanExclusions.SetExtraForTests(null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            // Clears the variable set by the path-token theory.
            Environment.SetEnvironmentVariable("FL_TEST_DIR", null);
            // Pooled SQLite connections hold the database files open, which would make deleting
            // the root fail.
            SQLiteConnection.ClearAllPools();
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        /// <summary>
        /// Writes a file of the given number of 'x' bytes and backdates its last write, by default
        /// 3 days. A daysOld of 0 makes a fresh file, which the junk clean keeps.
        /// </summary>
        private static string Make(string dir, string name, int bytes, double daysOld = 3)
        {
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, Enumerable.Repeat((byte)'x', bytes).ToArray());
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
            return path;
        }

        private static void Ignore(string path)
        {
            // A random value name lets several ignored paths sit side by side without overwriting
            // each other. The path is stored lower-cased.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\SpyZooka\IgnoreKeys")) k.SetValue(Guid.NewGuid().ToString("N"), path.ToLower());
        }

        [Fact]
        public void JunkScanRulesComeFromTheContainerWithThisMachinesCacheFoldersAfterThem()
        {
            // Creating this folder under Roaming is what gives the engine a machine-specific cache
            // rule to add.
            var cache = Path.Combine(_roaming, "Opera Software", "Opera Stable", "System Cache");
            Directory.CreateDirectory(cache);
            var engine = _container.Resolve<IRulesEngine>();
            // Load is asynchronous, so it must finish before the rules are read.
            engine.Load().Wait();
            var rules = engine.GetActiveFileRules().ToList();
            foreach (var category in new[] { ErrorTypes.WindowsTemporaryFiles, ErrorTypes.WindowsMemoryDumpFiles, ErrorTypes.WindowsLogFiles,
                ErrorTypes.CheckDiskFiles, ErrorTypes.RecycleBinFiles, ErrorTypes.InvalidShortcut, ErrorTypes.RecentDocuments, ErrorTypes.ThumbnailCache })
                Assert.Contains(rules, r => r.Category == category);
            var added = rules.FindIndex(r => r.Path == cache && r.Category == ErrorTypes.OperaInternetCache);
            // The rule added for this machine comes after the last rule whose path starts with a
            // "%" token.
            Assert.True(added > rules.FindLastIndex(r => r.Path.StartsWith("%")));
            // The scan counts below an ACL check (Directory.GetAccessControl) that only Windows answers.
            var temp = rules.First(r => r.Category == ErrorTypes.WindowsTemporaryFiles && r.Path.StartsWith("%USER_LOCAL_APPDATA_FOLDER%"));
            // Null, not an empty result, is what this platform gives back.
            Assert.Null(new FileScanUtils(new LoggerNoLog()).CheckForTemporaryFiles(temp, CancellationToken.None));
        }

        [Theory]
        [InlineData(@"%USER_LOCAL_APPDATA_FOLDER%\Temp", "local", @"\Temp")]
        [InlineData(@"%user_roaming_appdata_folder%", "roaming", "")]
        [InlineData(@"%FL_TEST_DIR%\x", null, @"/fl\x")]
        [InlineData(@"%NOT_A_TOKEN%\x", null, @"%NOT_A_TOKEN%\x")]
        public void RulePathTokensBecomeTheUsersFolders(string path, string root, string rest)
        {
            // Set so the third row can expand it as an ordinary environment variable, giving
            // "/fl\x".
            Environment.SetEnvironmentVariable("FL_TEST_DIR", "/fl");
            // The first row keeps its backslash tail after the Local folder. The second row shows
            // that tokens match in lower case too, and the last row shows an unknown token left
            // untouched.
            var expected = (root == "local" ? _local : root == "roaming" ? _roaming : "") + rest;
            Assert.Equal(expected, new CustomPathMappingTable(null).getCustomPath(path));
        }

        [Fact]
        public void JunkSafetyKeepsOwnFoldersLevelDbAndWebsiteDataOutOfTheFileWalk()
        {
            // Of the four .log files below, only a.log is returned. The app's own DraleRel folder,
            // the leveldb folder and the "Local Storage" folder are all skipped.
            Make(_local, "a.log", 10);
            Make(Path.Combine(_local, "DraleRel"), "own.log", 10);
            var ldb = Path.Combine(_local, "App", "leveldb");
            Make(ldb, "000003.log", 10);
            Make(ldb, "CURRENT", 1);
            Make(ldb, "MANIFEST-000001", 1);
            Make(Path.Combine(_local, "Site", "Local Storage"), "x.log", 10);
            var files = new GenericFileScanUtils(new LoggerNoLog()).CustomGetFiles(_local, true, "*.log");
            Assert.Equal(new[] { Path.Combine(_local, "a.log") }, files.Select(f => f.FullName));
        }

        [Fact]
        public void JunkCleanDeletesFoundFilesKeepsIgnoredExcludedAndNewOnesAndRecordsHistory()
        {
            var dir = Path.Combine(_local, "Temp");
            // Trace: a.tmp (100 bytes) and sub/e.tmp (60 bytes) are deleted, for 160 bytes. b.tmp
            // is ignored, c.tmp is fresh (0 days old), d.tmp is in an excluded folder and f.tmp
            // lies under an ignored folder, so all four stay.
            var gone = Make(dir, "a.tmp", 100);
            var ignored = Make(dir, "b.tmp", 20);
            var fresh = Make(dir, "c.tmp", 30, 0);
            var excludedDir = Path.Combine(dir, "excluded");
            var excluded = Make(excludedDir, "d.tmp", 40);
            var sub = Make(Path.Combine(dir, "sub"), "e.tmp", 60);
            var underIgnored = Make(Path.Combine(dir, "kept", "deep"), "f.tmp", 70);
            Ignore(ignored);
            Ignore(Path.Combine(dir, "kept"));
            ScanExclusions.SetExtraForTests(new[] { excludedDir });
            var item = new FileErrorItem { ErrorId = (int)ErrorTypes.WindowsTemporaryFiles, FolderName = dir, FileName = "*.tmp", IncludeSubFolders = true, Category = "Temporary Files", RootCategory = "Windows" };

            var repair = new FileErrorRepairUtils(new LoggerNoLog(), _container.Resolve<IApplicationSettings>(), _container.Resolve<ICleanHistroyRepository>());
            // The return value is the number of files actually deleted.
            var deleted = repair.DeleteFilesFromFileErrorItem(item, CancellationToken.None);

            Assert.Equal(2U, deleted);
            Assert.False(File.Exists(gone));
            Assert.False(File.Exists(sub));
            Assert.True(File.Exists(ignored) && File.Exists(fresh) && File.Exists(excluded) && File.Exists(underIgnored));
            Assert.Equal(2U, item.CleanedFiles);
            Assert.Equal(160L, item.CleanedBytes);
            // Only the directly ignored b.tmp counts as failed. The fresh, excluded and
            // ignored-folder files are not counted.
            Assert.Equal(1L, item.CleanFailedFiles);                        // the ignored one was seen, not deleted
            Assert.False(item.CleanNothingThere);
            // The same repository instance from the container shows the deleted files, with their
            // item's category and root category.
            var history = _container.Resolve<ICleanHistroyRepository>().GetCleanHistory();
            Assert.Contains(history, h => h.Name == gone && h.Category == "Temporary Files" && h.RootCategory == "Windows");
            Assert.Contains(history, h => h.Name == sub);

            // A scanned folder that the clean leaves empty stays.
            var alone = Path.Combine(_local, "Alone");
            Make(alone, "a.tmp", 10);
            // This item leaves IncludeSubFolders unset and the folder holds one match, so one file
            // is deleted.
            Assert.Equal(1U, repair.DeleteFilesFromFileErrorItem(new FileErrorItem { ErrorId = (int)ErrorTypes.WindowsTemporaryFiles, FolderName = alone, FileName = "*.tmp", Category = "Temporary Files", RootCategory = "Windows" }, CancellationToken.None));
            Assert.True(Directory.Exists(alone));
        }

        /// <summary>
        /// Creates the folder, runs each statement in order on one connection and returns the path
        /// for chaining.
        /// </summary>
        private static string Db(string path, params string[] sql)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var c = new SQLiteConnection("Data Source=" + path + "; Version=3;"))
            {
                c.Open();
                foreach (var s in sql)
                    using (var cmd = new SQLiteCommand(s, c)) cmd.ExecuteNonQuery();
            }
            return path;
        }

        /// <summary>
        /// SQLite returns count(*) as a 64-bit integer, hence the cast to long.
        /// </summary>
        private static long Count(string db, string sql)
        {
            using (var c = new SQLiteConnection("Data Source=" + db + "; Version=3;"))
            {
                c.Open();
                using (var cmd = new SQLiteCommand(sql, c)) return (long)cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void BrowserHistoryCleanRemovesHistoryAndDownloadRowsAndKeepsBookmarkedPlaces()
        {
            // A History database with one visit, search term, segment, download and download
            // chain, all tied to url 1.
            var chrome = Db(Path.Combine(_root, "chrome", "History"),
                "create table urls(id integer primary key, url text)", "create table visits(id integer, url integer)",
                "create table segments(id integer)", "create table keyword_search_terms(url_id integer)",
                "create table downloads(id integer)", "create table downloads_url_chains(id integer)",
                "insert into urls values(1,'http://a'),(2,'http://b')", "insert into visits values(1,1)", "insert into segments values(1)",
                "insert into keyword_search_terms values(1)", "insert into downloads values(1)", "insert into downloads_url_chains values(1)");
            // A places database: place 1 is bookmarked, place 2 has two visits of types 1 and 7,
            // and one of the two annotations carries the download attribute.
            var firefox = Db(Path.Combine(_root, "firefox", "places.sqlite"),
                "create table moz_places(id integer primary key, url text)", "create table moz_bookmarks(id integer, fk integer)",
                "create table moz_historyvisits(id integer, place_id integer, visit_type integer)",
                "create table moz_anno_attributes(id integer, name text)", "create table moz_annos(id integer, anno_attribute_id integer)",
                "insert into moz_places values(1,'http://kept'),(2,'http://gone')", "insert into moz_bookmarks values(1,1)",
                "insert into moz_historyvisits values(1,2,1),(2,2,7)", "insert into moz_anno_attributes values(1,'downloads/destinationFileURI'),(2,'other')",
                "insert into moz_annos values(1,1),(2,2)");
            // No history repository is passed, since these cleans record nothing.
            var repair = new FileErrorRepairUtils(new LoggerNoLog(), _container.Resolve<IApplicationSettings>(), null);

            Assert.True(repair.clearChromeDBURLHistory(new FileErrorItem { FileName = chrome }));
            Assert.True(repair.clearChromeDownloadHistory(new FileErrorItem { FileName = chrome }));
            // Visits, search terms and download chains all end up empty, so their counts sum to 0.
            Assert.Equal(0L, Count(chrome, "select count(*) from visits") + Count(chrome, "select count(*) from keyword_search_terms") + Count(chrome, "select count(*) from downloads_url_chains"));
            // This clean reads the database path from FolderName, while the others use FileName.
            Assert.True(repair.clearFirefoxDownloadHistory(new FileErrorItem { FolderName = firefox }));
            // One of place 2's two visits is left after the download clean.
            Assert.Equal(1L, Count(firefox, "select count(*) from moz_historyvisits"));
            // Only the annotation tied to the download attribute is removed.
            Assert.Equal(1L, Count(firefox, "select count(*) from moz_annos"));
            Assert.True(repair.clearFirefoxURLHistory(new FileErrorItem { FileName = firefox }));
            // The URL history clean removes the unbookmarked place and keeps the bookmarked one.
            Assert.Equal("http://kept", string.Join(",", new SQLiteUtils(new LoggerNoLog()).performSQLiteAction(firefox, "select url from moz_places", "url")));
            // a missing database is nothing cleaned
            Assert.False(repair.clearChromeDownloadHistory(new FileErrorItem { FileName = Path.Combine(_root, "none", "History") }));
        }

        [Fact]
        public void SqlChangesGoThroughACopyAndReadsTakeACopyWhenTheDatabaseIsHeld()
        {
            var db = Db(Path.Combine(_root, "held", "History"), "create table urls(id integer, url text)", "insert into urls values(1,'http://a')");
            var sql = new SQLiteUtils(new LoggerNoLog());
            // A non-query returns a non-null result, with an empty column name.
            Assert.NotNull(sql.performSQLiteAction(db, "insert into urls values(2,'http://b')", ""));
            // Reading the file directly shows the second row, so the changed copy replaced the
            // original.
            Assert.Equal(2L, Count(db, "select count(*) from urls"));      // the changed copy was put back
            using (var holder = new SQLiteConnection("Data Source=" + db + "; Version=3;"))
            {
                holder.Open();
                // The exclusive transaction holds the file with row 3 uncommitted. The read still
                // answers, from a copy, without that row.
                using (var cmd = new SQLiteCommand("begin exclusive; insert into urls values(3,'http://c');", holder)) cmd.ExecuteNonQuery();
                Assert.Equal(new[] { "1", "2" }, sql.performSQLiteAction(db, "select id from urls", "id"));
            }
            // Removes the copies made for reading.
            SQLiteUtils.ClearScanCopies();
        }

        [Fact]
        public void RecycleBinCountsItsFilesAndAFailedEmptyReportsNothingCleaned()
        {
            var bin = Path.Combine(_root, "$Recycle.Bin");
            Make(bin, "$R1.txt", 100);
            Make(Path.Combine(bin, "$R2"), "inner.bin", 23);
            var saved = RecycleBinUtils.CURRENT_USER_RECYCLEBIN_PATH;
            // The static path is swapped so the bin utilities look at this folder, and it is
            // restored in finally.
            RecycleBinUtils.CURRENT_USER_RECYCLEBIN_PATH = bin;
            try
            {
                var utils = new RecycleBinUtils();
                // Files are counted recursively: 2 files of 100 + 23 = 123 bytes.
                Assert.Equal(2, utils.NumberOfFilesInRecycleBin());
                Assert.Equal(123L, utils.SizeOfRecycleBin());
                // SHEmptyRecycleBin is shell32's: here the empty fails and nothing counts as cleaned.
                var cleaned = new FileErrorRepairUtils(new LoggerNoLog(), null, null).cleanRecycleBin();
                // The failed empty reports zero files and zero bytes cleaned, and both files stay.
                Assert.Equal(Tuple.Create(0L, 0L), cleaned);
                Assert.Equal(2, Directory.GetFiles(bin, "*", SearchOption.AllDirectories).Length);
            }
            finally { RecycleBinUtils.CURRENT_USER_RECYCLEBIN_PATH = saved; }
        }

        [Theory]
        [InlineData(ShredType.Simple, 0)]
        [InlineData(ShredType.OnePass, 1)]
        [InlineData(ShredType.Standard, 3)]
        [InlineData(ShredType.Medium, 7)]
        public void ShredderOverwritesThePassesDeletesAndRecordsTheFile(ShredType type, int passes)
        {
            // The number of overwrite passes for each type. Simple deletes without overwriting.
            Assert.Equal(passes, ShredTypes.Overwrites(type));
            var history = _container.Resolve<ICleanHistroyRepository>();
            var file = Make(Path.Combine(_root, "shred"), "secret.txt", 64);
            FileShredStatus status;
            // The result comes back through the out status, and the file is recorded in the
            // history under "File Shred".
            FileShredder.ShredFile(file, CancellationToken.None, type, out status, history);
            Assert.Equal(FileShredStatus.Success, status);
            Assert.False(File.Exists(file));
            Assert.Contains(history.GetCleanHistory(), h => h.Name == file && h.Category == "File Shred");

            // Shredding the same path again reports FileNotFound.
            FileShredder.ShredFile(file, CancellationToken.None, type, out status, history);
            Assert.Equal(FileShredStatus.FileNotFound, status);
        }

        [Fact]
        public void ShredderOverwriteReplacesEveryByteAndRefusesExcludedFiles()
        {
            var file = Make(Path.Combine(_root, "wipe"), "data.bin", 4096);
            // One pass keeps the file's length and leaves a single repeated byte value.
            new FileShredUtils().OverrideFile(file, 1);
            var bytes = File.ReadAllBytes(file);
            Assert.Equal(4096, bytes.Length);
            Assert.Single(bytes.Distinct());

            ScanExclusions.SetExtraForTests(new[] { Path.GetDirectoryName(file) });
            // A file inside an excluded folder is refused with false and left on disk.
            Assert.False(new FileShredUtils().ShredFile(file, ShredType.Standard, null, null));
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void CleanHistoryIsStoredInItsDatabaseReadBackAndOldEntriesAreDropped()
        {
            var repo = _container.Resolve<ICleanHistroyRepository>();
            // The repository's ScanId fills in items that carry none, while the older item keeps
            // its own "scan-0".
            repo.ScanId = "scan-1";
            // Half past three in the afternoon checks that the round trip keeps the hour, not just
            // the date.
            var now = DateTime.Today.AddHours(15.5);                        // an afternoon clean keeps its hour
            repo.InsertCleanItems(new List<Services.Reporsitories.ScanCleanHistoryItem>
            {
                new Services.Reporsitories.ScanCleanHistoryItem { Name = "/x/new.tmp", Type = Services.Reporsitories.ScanCleanHistoryItemType.File, TimeStamp = now, Category = "c", RootCategory = "r" },
                new Services.Reporsitories.ScanCleanHistoryItem { Name = "/x/old.tmp", TimeStamp = now.AddDays(-40), ScanId = "scan-0", Category = "c", RootCategory = "r" },
            });
            // The database lands under the XDG_DATA_HOME folder set in the constructor.
            Assert.True(File.Exists(Path.Combine(_local, "DraleRel", "FennoLin.CH.db")));

            var read = repo.GetCleanHistory();
            var fresh = read.Single(h => h.Name == "/x/new.tmp");
            Assert.Equal("scan-1", fresh.ScanId);
            Assert.Equal(now, fresh.TimeStamp);
            Assert.Equal("scan-0", read.Single(h => h.Name == "/x/old.tmp").ScanId);
            // The 40-day-old entry is the only one dropped, and the return value counts it.
            Assert.Equal(1, repo.ClearOldData());
            Assert.Equal(new[] { "/x/new.tmp" }, repo.GetCleanHistory().Select(h => h.Name));
        }

        [Fact]
        public void CleanHistoryTakesOverAnOlderTableWithoutTheCategoryColumns()
        {
            var folder = Path.Combine(_local, "DraleRel");
            // An older table without Category and RootCategory, whose timestamp is day-first text.
            Db(Path.Combine(folder, "FennoLin.CH.db"),
                "CREATE TABLE [CleanHistory] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Name] TEXT NOT NULL, [Type] INTEGER NOT NULL, [Timestamp] TEXT NOT NULL, [ScanId] TEXT NOT NULL)",
                "INSERT INTO [CleanHistory] ([Name],[Type],[Timestamp],[ScanId]) VALUES ('/old/one.tmp', 0, '01-02-2026 10:00:00', 'old')");
            var repo = _container.Resolve<ICleanHistroyRepository>();
            // Inserting into the older table succeeds and stores the new category, and the old row
            // survives.
            repo.InsertCleanItem(new Services.Reporsitories.ScanCleanHistoryItem { Name = "/new/two.tmp", TimeStamp = DateTime.Now, Category = "c", RootCategory = "r" });
            var read = repo.GetCleanHistory();
            // The stored text is read day first, month second.
            Assert.Equal(new DateTime(2026, 2, 1, 10, 0, 0), read.Single(h => h.Name == "/old/one.tmp").TimeStamp);
            Assert.Equal("c", read.Single(h => h.Name == "/new/two.tmp").Category);
        }

        /// <summary>
        /// Roots point at the temp folders. The Running predicate decides which owners count as
        /// open.
        /// </summary>
        private CleanEnv Env(Func<string, bool> running)
        {
            return new CleanEnv { Roots = new CleanRoots { Local = _local, Roaming = _roaming }, Running = running };
        }

        [Fact]
        public void CleaningEngineCleansChosenItemsAndSkipsWhatAnOpenBrowserHolds()
        {
            var logs = Make(Path.Combine(_local, @"Microsoft\OneDrive\logs"), "sync.log", 70);
            var backup = Make(Path.Combine(_local, @"Google\Chrome\User Data", "Default"), "Bookmarks.bak", 30);
            var chosen = new[] { "OneDriveLogs", "BookmarksBackup" };

            var closed = Env(p => false);
            // One target is found for each chosen item, since the filter keeps only those ids.
            var targets = CleanEngine.Scan(CleanItems.All, d => chosen.Contains(d.Id), closed);
            Assert.Equal(chosen.OrderBy(x => x), targets.Select(t => t.Item.Id).OrderBy(x => x));
            var chromeTarget = targets.Single(t => t.Item.Id == "BookmarksBackup");
            // The bookmark backup target is tagged with its browser's id.
            Assert.Equal("chrome", chromeTarget.BrowserId);

            var busy = Make(Path.GetDirectoryName(logs), "busy.log", 5);
            CleanReport report;
            // FileShare.None holds busy.log so the clean cannot delete it.
            using (new FileStream(busy, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                report = CleanEngine.Clean(CleanEngine.Scan(CleanItems.All, d => chosen.Contains(d.Id), closed), Env(p => p.Split('|').Contains("chrome")), null);
            // Skipped targets are reported by owner, and that target's backup file stays.
            Assert.Equal(new[] { chromeTarget.Owner }, report.SkippedRunning);
            Assert.True(File.Exists(backup));
            Assert.False(File.Exists(logs));
            Assert.True(File.Exists(busy));                                 // held open: counted in use, kept
            Assert.Equal(1, report.InUse);
            // Only sync.log's 70 bytes count. The held busy.log is counted in use, not cleaned.
            Assert.Equal(70L, report.Bytes);

            // A fresh scan with nothing open and no lock removes the backup and busy.log, 2 files.
            report = CleanEngine.Clean(CleanEngine.Scan(CleanItems.All, d => chosen.Contains(d.Id), closed), closed, null);
            Assert.Equal(2, report.Removed);
            Assert.False(File.Exists(backup) || File.Exists(busy));
            // an item that is not chosen finds nothing
            Assert.Empty(CleanEngine.Scan(CleanItems.All, d => false, closed));
        }

        [Fact]
        public void AppJunkScanListsTheRuleAppsAndFindsTheirLeftoverFiles()
        {
            // The rules database lives beside the services assembly. The test adds rows to it and
            // deletes them in finally.
            var db = Path.Combine(Path.GetDirectoryName(typeof(IAppScannerService).Assembly.Location), "FennoLin.APP.db");
            var cache = Path.Combine(_local, "FLTestApp", "Cache");
            Make(cache, "one.tmp", 11);
            Make(Path.Combine(cache, "deep"), "two.tmp", 22);
            Make(cache, "keep.cfg", 5);
            // A template that ends with the wildcard takes each folder below it once.
            var wild = Path.Combine(_local, "FLTestWild", "Sub");
            Make(wild, "w.tmp", 7);
            Make(Path.Combine(wild, "deep"), "x.tmp", 9);
            // Folder rules use the %USR_LOCAL% token and this platform's separator. The second
            // path ends in the wildcard.
            var data = "{\"folders\":[{\"path\":\"%USR_LOCAL%" + Path.DirectorySeparatorChar + "FLTestApp" + Path.DirectorySeparatorChar + "Cache\",\"file_extension\":[\"*.tmp\"]},"
                + "{\"path\":\"%USR_LOCAL%" + Path.DirectorySeparatorChar + "FLTestWild" + Path.DirectorySeparatorChar + "*\",\"file_extension\":[\"*.tmp\"]}],\"recent_files\":[]}";
            using (var c = new SQLiteConnection("Data Source=" + db + "; Version=3;"))
            {
                c.Open();
                // The second row's registry key is expected to keep it off the list of apps to
                // scan.
                using (var cmd = new SQLiteCommand("INSERT INTO [AppCleaner] ([app_name],[reg_key],[data]) VALUES ('FL Test App', 'IsFLTestEnabled', @data), ('FL Defender', 'IsWinDefenderEnabled', '{}')", c))
                {
                    cmd.Parameters.AddWithValue("@data", data);
                    cmd.ExecuteNonQuery();
                }
            }
            var savedIgnore = IgnoreMatcher.DefaultFile;
            IgnoreMatcher.DefaultFile = Path.Combine(_root, "ignored.txt");
            // The ignore entry is written in a different case from the file created next, and that
            // file is not found, so the match ignores case.
            File.WriteAllLines(IgnoreMatcher.DefaultFile, new[] { Path.Combine("Deep", "Three.tmp") });
            Make(Path.Combine(cache, "deep"), "three.tmp", 44);
            try
            {
                var scanner = _container.Resolve<IAppScannerService>();
                var apps = scanner.GetApplicationsToScan();
                var app = apps.Single(a => a.AppName == "FL Test App");
                Assert.DoesNotContain(apps, a => a.RegsitrySettingsKey == "IsWinDefenderEnabled");

                var events = new List<Services.AppScanner.AppScanProgressEventArgs>();
                scanner.AppScanProgressUpdated += (s, e) => events.Add(e);
                // The scan is asynchronous, and progress events carry the found files.
                scanner.ScanApplications(new List<Services.Models.AppCleaner.AppInfo> { app }, CancellationToken.None).Wait();
                var junk = events.Where(e => e.Errors != null).SelectMany(e => e.Errors).Cast<FileFix>().ToList();
                // one.tmp and deep/two.tmp come from Cache, and w.tmp and deep/x.tmp from the
                // wildcard folder. keep.cfg does not match *.tmp.
                Assert.Equal(new[] { "one.tmp", "two.tmp", "w.tmp", "x.tmp" }, junk.Select(f => f.FileName).OrderBy(n => n));
                // The sizes sum to 11 + 22 + 7 + 9 = 49.
                Assert.Equal(49UL, (ulong)junk.Sum(f => (long)f.nFileSize));
                Assert.Contains(events, e => e.Application == "FL Test App");
            }
            finally
            {
                IgnoreMatcher.DefaultFile = savedIgnore;
                using (var c = new SQLiteConnection("Data Source=" + db + "; Version=3;"))
                {
                    c.Open();
                    using (var cmd = new SQLiteCommand("DELETE FROM [AppCleaner] WHERE [app_name] IN ('FL Test App', 'FL Defender')", c)) cmd.ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public void CookieExclusionsAreKeptLowercasedInTheirFileAndReadBack()
        {
            var service = _container.Resolve<ICookieExclusionListService>();
            // Names are trimmed and lower-cased, so " Session_ID " and "session_id" become one
            // entry, and the file is rewritten on each add.
            service.ExcludedCookies.Add(" Session_ID ");
            service.ExcludedCookies.Add("session_id");
            service.ExcludedCookies.Add("Prefs");
            var file = Path.Combine(_local, "DraleRel", "excludedcookies.dat");
            Assert.Equal(new[] { "session_id", "prefs" }, File.ReadAllLines(file));
            // Removing "Prefs" removes the stored "prefs" and rewrites the file.
            service.ExcludedCookies.Remove("Prefs");
            Assert.Equal(new[] { "session_id" }, File.ReadAllLines(file));

            // A new instance built on the same folder utilities reads the list back from the file.
            var again = new Services.Reporsitories.CookieExclusionListService(_container.Resolve<IAppDataFolderUtils>());
            Assert.Equal(new[] { "session_id" }, again.ExcludedCookies);
        }
    }
}
