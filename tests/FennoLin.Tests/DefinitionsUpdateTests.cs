using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autofac;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Services.AppUpdate;
using Services.Interfaces;
using Services.Models.DatabaseUpdate;
using Services.Reporsitories;
using Services.Utils;
using SydeFen;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>
    /// The definitions update as the program's container wires it, against the stand-in's
    /// definitions API, on a definitions database that the test makes at version 4.
    /// </summary>
    [Collection("registry")]
    public class DefinitionsUpdateTests : IDisposable
    {
        private readonly StandInServer.Server _server = new StandInServer.Server();
        private readonly TestRegistry _registry = new TestRegistry();
        /// <summary>
        /// A repository built without a path reports the default database location. The tests
        /// overwrite this shared file, and Dispose puts it back.
        /// </summary>
        private readonly string _db = new FileSpywareDefinitionRepository(null).DatabasePath;
        private readonly string[] _files;
        /// <summary>
        /// Original bytes of each entry in _files, in the same order, or null where the file did
        /// not exist.
        /// </summary>
        private readonly byte[][] _kept;
        /// <summary>
        /// Taken before any test runs, so Dispose removes the health folder only if it was absent
        /// beforehand.
        /// </summary>
        private readonly bool _hadHealthFolder = Directory.Exists(Path.GetDirectoryName(DefinitionsHealth.File));
        /// <summary>
        /// Field initialisers run before the constructor body, so these are the host lists in force
        /// before the constructor replaces them.
        /// </summary>
        private readonly string[][] _oldBases = { DeltaDefinitionUpdater.BaseUrls, DeltaDefinitionUpdater.StaticBaseUrls };

        public DefinitionsUpdateTests()
        {
            var repairMarker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpyZooka", "sd-repair-v1.done");
            var state = new DeltaDefinitionUpdater().StateFile;
            // Order matters: Take(3) below deletes only the database and its .prev and .new files.
            // The state, health and marker files are left in place but are still restored later.
            _files = new[] { _db, _db + ".prev", _db + ".new", state, DefinitionsHealth.File, repairMarker };
            _kept = _files.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
            foreach (var f in _files.Take(3)) File.Delete(f);

            // The key is handed to the registry helper before it is changed; that helper is
            // disposed in this class's Dispose.
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\DraleRel\DevOverrides");
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\DraleRel\DevOverrides"))
                key.SetValue("ServerBase", _server.Base);
            // The definitions hosts are read once per process, when the updater is first used.
            DeltaDefinitionUpdater.BaseUrls = Services.Definitions.Constants.ApiServerBases();
            DeltaDefinitionUpdater.StaticBaseUrls = Services.Definitions.Constants.DefinitionsStaticBases();
        }

        public void Dispose()
        {
            // The server goes first, then the registry key and host lists, then the files.
            _server.Dispose();
            _registry.Dispose();
            DeltaDefinitionUpdater.BaseUrls = _oldBases[0];
            DeltaDefinitionUpdater.StaticBaseUrls = _oldBases[1];
            // Pooled SQLite connections can keep the database file open; clearing them first lets
            // the writes and deletes below reach it.
            SQLiteConnection.ClearAllPools();
            // Each file goes back to its captured bytes, or is removed if it had not existed.
            for (int i = 0; i < _files.Length; i++)
                if (_kept[i] != null) File.WriteAllBytes(_files[i], _kept[i]);
                else File.Delete(_files[i]);
            // Failures are swallowed so one cleanup step cannot stop the next.
            try { Directory.Delete(_server.DataFolder, true); } catch (Exception) { }
            // Directory.Delete without recursion succeeds only on an empty folder, so a folder
            // still holding files stays.
            if (!_hadHealthFolder) try { Directory.Delete(Path.GetDirectoryName(DefinitionsHealth.File)); } catch (Exception) { }
        }

        /// <summary>A package as the definitions server signs it, here with a key this build does not trust.</summary>
        private static byte[] Package(int from, int to)
        {
            // A delta from one version to the next, adding one 32-character hash named Test.Spy.
            var json = new JObject
            {
                ["kind"] = "delta", ["fromVersion"] = from, ["toVersion"] = to,
                ["added"] = new JArray(new JObject { ["hash"] = new string('a', 32), ["name"] = "Test.Spy", ["category"] = "Spyware" })
            };
            var gz = new MemoryStream();
            // The GZipStream must be disposed before ToArray, so the compressed data and its
            // trailer are flushed into gz.
            using (var z = new GZipStream(gz, CompressionMode.Compress))
            {
                byte[] text = Encoding.UTF8.GetBytes(json.ToString());
                z.Write(text, 0, text.Length);
            }
            byte[] payload = gz.ToArray();
            // A freshly generated 2048-bit key. The signature is valid in itself, but it is made
            // by a key the updater has no copy of.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // Both parts are Base64: the compressed payload, and an RSA SHA-256 signature over
                // those same compressed bytes.
                var envelope = new JObject
                {
                    ["payload"] = Convert.ToBase64String(payload),
                    ["signature"] = Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256")))
                };
                return Encoding.UTF8.GetBytes(envelope.ToString());
            }
        }

        [Fact]
        public void ADeltaAppliesOnceOnTopOfTheVersionBelowIt()
        {
            // A private temporary file, so this test leaves the shared definitions database alone.
            string db = Path.Combine(Path.GetTempPath(), "defs-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                DeltaDefinitionUpdater.CreateEmptyDatabase(db);
                using (var con = new SQLiteConnection("Data Source=" + db + "; Version=3;"))
                {
                    con.Open();
                    // A single Versions row with Id 1 sets the installed version to 4.
                    using (var cmd = new SQLiteCommand("INSERT INTO [Versions] ([Id], [Version]) VALUES (1, 4)", con)) cmd.ExecuteNonQuery();
                }
                // The repository is opened on the given path instead of the default one.
                var repo = new FileSpywareDefinitionRepository(null, db);
                string hash = new string('b', 32);
                var added = new[] { new FileSpywareDefinitionRepository.PackageRow { Hash = hash, Name = "Test.Spy", Category = "Spyware" } };
                var none = new string[0];
                var noRows = new FileSpywareDefinitionRepository.PackageRow[0];

                // Version 5 sits directly above 4, so the package is applied and its one added row
                // becomes findable by hash.
                Assert.True(repo.ApplyPackage(false, 5, added, none, noRows, none));
                Assert.Equal(5, repo.GetDefinitionsVersion());
                Assert.Equal("Test.Spy", repo.GetByFileContentHash(hash)?.Name);
                // The same version again, or an older one, is never applied twice.
                Assert.False(repo.ApplyPackage(false, 5, noRows, new[] { hash }, noRows, none));
                Assert.Equal("Test.Spy", repo.GetByFileContentHash(hash)?.Name);
                // With the hash in the fourth argument, version 6 removes it, and the lookup then
                // gives no name.
                Assert.True(repo.ApplyPackage(false, 6, noRows, new[] { hash }, noRows, none));
                Assert.True(string.IsNullOrEmpty(repo.GetByFileContentHash(hash)?.Name));
            }
            finally
            {
                // Released before the delete, since a pooled connection can keep the file open.
                SQLiteConnection.ClearAllPools();
                File.Delete(db);
            }
        }

        /// <summary>The update service as the program's container builds it, on a definitions database at version 4.</summary>
        private IDatabaseUpdateService ServiceOnVersion4()
        {
            // The shared path is rebuilt empty at version 4 before the container is built, so the
            // resolved service starts from that version.
            DeltaDefinitionUpdater.CreateEmptyDatabase(_db);
            using (var con = new SQLiteConnection("Data Source=" + _db + "; Version=3;"))
            {
                con.Open();
                using (var cmd = new SQLiteCommand("INSERT INTO [Versions] ([Id], [Version]) VALUES (1, 4)", con)) cmd.ExecuteNonQuery();
            }
            // Run builds the same container the program uses, so the service comes with its real
            // dependencies.
            var bootstrapper = new Bootstrapper();
            bootstrapper.Run();
            return bootstrapper.Container.Resolve<IDatabaseUpdateService>();
        }

        [Fact]
        public void AnUntrustedDeltaIsRefusedAndACurrentDatabaseIsRecordedAsCurrent()
        {
            var service = ServiceOnVersion4();
            string deltas = Path.Combine(_server.DataFolder, "definitions", "delta");
            Directory.CreateDirectory(deltas);
            // Only a delta to 5 is published, and it cannot verify because Package signs with a
            // throwaway key.
            File.WriteAllBytes(Path.Combine(deltas, "5.pkg"), Package(4, 5));

            // No latest.json: the API is asked for a delta from the installed version; its
            // signature does not verify, so nothing is applied and no unsigned fallback runs.
            Assert.False(service.UpdateDatabase(false).Result);
            Assert.Contains(_server.Received, r => r.Path == "/definitions/latest.json");
            Assert.Contains(_server.Received, r => r.Path == "/api/definitions/delta" && r.Query == "?from=4");
            // Fresh repository and updater instances read what is on disk, not anything the
            // service holds.
            Assert.Equal(4, new FileSpywareDefinitionRepository(null, _db).GetDefinitionsVersion());
            Assert.Equal("Refused", new DeltaDefinitionUpdater().LoadState().LastResult);

            // Published 4: the server answers 204 and the database is recorded as current.
            File.Delete(Path.Combine(deltas, "5.pkg"));
            // With 5 gone and 4 the newest published, the installed version already matches.
            File.WriteAllBytes(Path.Combine(deltas, "4.pkg"), Package(3, 4));
            Assert.True(service.UpdateDatabase(false).Result);
            Assert.Equal("UpToDate", new DeltaDefinitionUpdater().LoadState().LastResult);
            // The health file keeps the version and a timestamp; the one-minute window covers the
            // run's own duration.
            Assert.Equal(4, DefinitionsHealth.Load().Version);
            Assert.True(DateTime.UtcNow - DefinitionsHealth.Load().LastCurrentUtc < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void TheLegacyChannelAppliesAServedVersionAndStopsAtOneWhoseListsCanNotBeFetched()
        {
            // Cast to the concrete service so that its channel hooks can be replaced.
            var service = (DatabaseUpdateService)ServiceOnVersion4();
            var repository = new FileSpywareDefinitionRepository(null, _db);
            string added = new string('c', 32), removed = new string('d', 32);
            var old = new List<DatabaseUpdateItem> { new DatabaseUpdateItem { Hash = removed, Name = "Old.Spy" } };
            // Old.Spy is put in both the names and hashes tables, so the removal list has
            // something to take away.
            repository.InsertNames(old);
            repository.InsertHashes(old);
            // No signed key and no signed channel: the legacy channel offers 5. The server writes
            // hashes in capitals.
            service.SignedKeyPresent = () => false;
            service.SignedChannel = () => null;
            // Hashes are served in upper case while the lookups below use lower case, so a match
            // shows case does not stop the lookup.
            Serve("additions/5", new { Id = 1, Hash = added.ToUpperInvariant(), Name = "New.Spy" });
            Serve("removals/5", new { Id = 2, Hash = removed.ToUpperInvariant(), Name = "Old.Spy" });
            // Served as empty arrays, so every list for version 5 can be fetched.
            Serve("optimizer/additions/5");
            Serve("optimizer/removals/5");
            service.LegacyLatest = () => System.Threading.Tasks.Task.FromResult(5);

            // Wait instead of Result: only the effects on the database are checked.
            service.UpdateDatabase(false).Wait();
            Assert.Equal(5, repository.GetDefinitionsVersion());
            Assert.Equal("New.Spy", repository.GetByFileContentHash(added)?.Name);
            Assert.True(string.IsNullOrEmpty(repository.GetByFileContentHash(removed)?.Name));

            // The lists of 6 are not served: 6 is not recorded as installed.
            service.LegacyLatest = () => System.Threading.Tasks.Task.FromResult(6);
            // No route answers for version 6's lists, so the update reports failure and the
            // version stays 5.
            Assert.False(service.UpdateDatabase(false).Result);
            Assert.Equal(5, repository.GetDefinitionsVersion());
        }

        /// <summary>A list of the legacy definitions API, as JSON.</summary>
        private void Serve(string list, params object[] items)
        {
            // Each list is a GET route under /api/database/; with no items the reply is an empty
            // JSON array.
            _server.Map("GET", "/api/database/" + list, (q, r) => StandInServer.Server.Reply(r, JArray.FromObject(items).ToString()));
        }
    }
}
