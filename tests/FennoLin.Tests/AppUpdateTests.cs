/*
 * Runs the program's update path end to end and checks the update decision rules. The constructor
 * writes a package file and an updates.ini that carries the package's MD5 into the test server's
 * data folder. It sets ServerBase under the current user's DevOverrides key to the server, and
 * records whether the update folder and its updates.ini existed so Dispose can put them back. The
 * fact resolves the update service from the bootstrapped container, subscribes an Observer and
 * reads the states one at a time with Next, starting each step from the state object it has just
 * received.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Autofac;
using Microsoft.Win32;
using Services.AppUpdate;
using Services.Interfaces;
using Services.Utils;
using SydeFen;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>
    /// The program update as the program's container wires it, against the stand-in server that
    /// DevOverrides.ServerBase points the update hosts at; updates.ini and the package are files
    /// in its data folder.
    /// </summary>
    [Collection("registry")]
    public class AppUpdateTests : IDisposable
    {
        private const string Ini = "[File01]\r\nVersion=99.0.0.0\r\nFilename=TestSetup.exe\r\nSource={0}/files\r\nForce_Update=0\r\nMD5={1}\r\n";

        private readonly StandInServer.Server _server = new StandInServer.Server();
        private readonly TestRegistry _registry = new TestRegistry();
        private readonly string _body;
        /// <summary>
        /// Read at construction, before the update code can create the folder, so Dispose knows
        /// whether to delete the folder or only restore or remove updates.ini.
        /// </summary>
        private readonly bool _hadUpdateFolder = Directory.Exists(FileUtils.GetUpdateFolder());
        /// <summary>
        /// Text of an updates.ini already in the update folder, or null if there is none; Dispose
        /// writes it back.
        /// </summary>
        private readonly string _oldIni;

        public AppUpdateTests()
        {
            byte[] package = new byte[3 * 1048576 + 17];
            // The fixed seed gives the same bytes on every run. The size is three mebibytes plus
            // 17 bytes, so it is not a whole number of mebibytes. The first two bytes are then set
            // to MZ, the header of a Windows executable.
            new Random(15).NextBytes(package);
            package[0] = (byte)'M'; package[1] = (byte)'Z';
            Directory.CreateDirectory(Path.Combine(_server.DataFolder, "files"));
            File.WriteAllBytes(Path.Combine(_server.DataFolder, "files", "TestSetup.exe"), package);
            // BitConverter gives "0A-FF-…"; removing the hyphens leaves 32 uppercase hex digits,
            // such as "0AFF…".
            string md5 = BitConverter.ToString(MD5.Create().ComputeHash(package)).Replace("-", "");
            _body = string.Format(Ini, _server.Base, md5);
            Directory.CreateDirectory(Path.Combine(_server.DataFolder, "fennolin"));
            File.WriteAllText(Path.Combine(_server.DataFolder, "fennolin", "updates.ini"), _body);

            // Both keys are saved here and restored when _registry is disposed, so nothing written
            // under them outlives the test.
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\DraleRel\DevOverrides");
            _registry.Preserve(RegistryHive.LocalMachine, @"SOFTWARE\SpyZooka");
            // Written after Preserve, so the saved copy holds the value from before the test.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\DraleRel\DevOverrides"))
                key.SetValue("ServerBase", _server.Base);
            string ini = Path.Combine(FileUtils.GetUpdateFolder(), "updates.ini");
            _oldIni = File.Exists(ini) ? File.ReadAllText(ini) : null;
        }

        public void Dispose()
        {
            // The server is stopped before its data folder is deleted below.
            _server.Dispose();
            _registry.Dispose();
            // Deletion failures are swallowed so that the rest of the cleanup still runs.
            try { Directory.Delete(_server.DataFolder, true); } catch (Exception) { }
            string ini = Path.Combine(FileUtils.GetUpdateFolder(), "updates.ini");
            if (!_hadUpdateFolder)
            {
                try { Directory.Delete(FileUtils.GetUpdateFolder(), true); } catch (Exception) { }
                // The parent folder is removed non-recursively, so it goes only if it is empty.
                try { Directory.Delete(Path.GetDirectoryName(FileUtils.GetUpdateFolder()), false); } catch (Exception) { }
            }
            else if (_oldIni != null) File.WriteAllText(ini, _oldIni);
            else File.Delete(ini);
        }

        private sealed class Observer : IObserver<AppUpdateState>
        {
            /// <summary>
            /// BlockingCollection lets OnNext add states from whatever thread the service uses
            /// while Next waits on them.
            /// </summary>
            public readonly BlockingCollection<AppUpdateState> States = new BlockingCollection<AppUpdateState>();
            public void OnNext(AppUpdateState value) => States.Add(value);
            /// <summary>
            /// Errors and completion are ignored; a failure shows up as an error state or as a
            /// timeout in Next.
            /// </summary>
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        private static AppUpdateState Next(Observer observer)
        {
            AppUpdateState state;
            // Waits up to 60 seconds for the next state; a timeout fails the test with a message
            // instead of hanging it.
            Assert.True(observer.States.TryTake(out state, TimeSpan.FromSeconds(60)), "no next update state");
            return state;
        }

        [Fact]
        public void AnUpdateIsFoundDownloadedWithProgressAndRefusedUnsigned()
        {
            var bootstrapper = new Bootstrapper();
            bootstrapper.Run();
            var service = bootstrapper.Container.Resolve<IAppUpdateService>();
            // Both interfaces resolve to one instance, so the states observed come from the same
            // service that does the update.
            Assert.Same(service, bootstrapper.Container.Resolve<IAppUpdateStateService>());

            var observer = new Observer();
            using (service.Subscribe(observer))
            {
                var start = Assert.IsType<AppUpdateStartState>(Next(observer));
                Assert.Equal(Services.Definitions.Constants.AppVersion, start.CurrentVersion.ToString());

                // Each step starts from the state just received: CheckForNewVersion here, then
                // Download on the available state.
                start.CheckForNewVersion();
                Assert.Equal(AppUpdateStateCode.CheckingForNewVersion, Next(observer).Code);
                var available = Assert.IsType<AppUpdateAvailableState>(Next(observer));
                Assert.Equal(new Version(99, 0, 0, 0), available.NewVersion);

                // The free channel asks with this install's id, its version and no licence hash.
                var iniRequests = _server.Received.Where(r => r.Path == "/fennolin/updates.ini").ToList();
                // updates.ini is requested with HEAD first, then with GET.
                Assert.Equal(new[] { "HEAD", "GET" }, iniRequests.Select(r => r.Method).ToArray());
                Assert.Contains("&ch=Free&lh=&", iniRequests[1].Query);
                Assert.Contains("&v=" + Uri.EscapeDataString(Services.Definitions.Constants.AppVersion) + "&", iniRequests[1].Query);
                // The install id leads the query as 8 to 64 letters, digits or hyphens.
                Assert.Matches("^\\?iid=[A-Za-z0-9-]{8,64}&", iniRequests[1].Query);
                // The fetched ini is stored unchanged in the update folder.
                Assert.Equal(_body, File.ReadAllText(Path.Combine(FileUtils.GetUpdateFolder(), "updates.ini")));

                available.Download();
                var progress = new System.Collections.Generic.List<double>();
                AppUpdateState state;
                // Collects progress values until the first state that is not progress; that state
                // stays in state and is checked as the outcome below.
                while ((state = Next(observer)) is AppUpdateDownloadProgressChangedState p)
                    progress.Add(p.Progress);
                // At least four reports, ending at exactly 1, and one strictly between 0 and 1, so
                // progress was reported during the download and not only at its ends.
                Assert.True(progress.Count >= 4 && progress.Last() == 1, string.Join(" ", progress));
                Assert.Contains(progress, v => v > 0 && v < 1);

                // The whole package came, and the signature check refused it (no valid Authenticode
                // signature, which this machine can't check anyway): deleted, nothing started.
                Assert.Contains(_server.Received, r => r.Method == "GET" && r.Path == "/files/TestSetup.exe");
                Assert.Equal(AppUpdateErrorStateCode.DownloadFailed, Assert.IsType<AppUpdateErrorState>(state).ErrorCode);
                // No copy of the refused package is left in the update folder.
                Assert.False(File.Exists(Path.Combine(FileUtils.GetUpdateFolder(), "TestSetup.exe")));
            }
        }

        [Theory]
        [InlineData("5.6.0.0", "5.7.0.0", false, false, true, UpdateAction.Upgrade)]
        [InlineData("5.6.0.0", "5.6.0.0", true, true, true, UpdateAction.None)]
        [InlineData("5.6.0.0", "5.7.0.0", false, false, false, UpdateAction.None)]
        [InlineData("5.6.0.0", "5.5.0.0", true, false, true, UpdateAction.None)]
        [InlineData("5.6.0.0", "5.5.0.0", true, true, true, UpdateAction.Rollback)]
        [InlineData("5.6.0.0", "5.3.9.0", true, true, true, UpdateAction.None)]
        public void AnOfferUpgradesOrRollsBackOnlyByItsRules(string installed, string offered, bool force, bool silent, bool valid, UpdateAction action)
        {
            Assert.Equal(action, UpdateDecision.Decide(new Version(installed), new Version(offered), force, silent, valid));
        }
    }
}
