/*
 * Tests for the admin host as the service runs it. The constructor points the registry install
 * path, the data root and the checkout state file at a temp folder, then starts a host whose log
 * lines are collected. Each test calls Handler.Handle with an AdminRequest and a caller that
 * passes or fails the caller check. Static hooks such as IsElevated, VerifySignature, SignerOf and
 * RunningAsAdmin are swapped inside try blocks and put back in finally. Dispose disposes the host
 * and then restores every redirected static and registry key, so the "registry" collection can
 * share the process safely.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Admin;
using Services.Utils;
using SydeFen;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>The admin host as the service starts it: its handler, wire format, policies, task guardian and service health.</summary>
    [Collection("registry")]
    public class AdminTests : IDisposable
    {
        /// <summary>
        /// Every registry key these tests write goes through this object's Preserve and Create
        /// calls, and Dispose disposes it once the host is gone.
        /// </summary>
        private readonly TestRegistry _registry = new TestRegistry();
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own temp tree, which
        /// Dispose deletes.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "fennolin-admin-" + Guid.NewGuid().ToString("N"));
        private readonly string _install;
        /// <summary>
        /// Field initializers run before the constructor body replaces DataRoot, so this holds the
        /// process-wide value Dispose restores.
        /// </summary>
        private readonly Func<string> _oldDataRoot = DataTrust.DataRoot;
        /// <summary>
        /// Captured before the constructor redirects it, for the same reason as the data root
        /// above.
        /// </summary>
        private readonly string _oldCheckoutState = CheckoutWatcher.StateFile;
        /// <summary>
        /// The host's logging delegate appends here under a lock on the list itself.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        private readonly AdminServiceHost _host;

        public AdminTests()
        {
            // The install folder is a subfolder so tests can place a file just outside it (the
            // caller check uses _dir for that).
            _install = Path.Combine(_dir, "install");
            Directory.CreateDirectory(_install);
            // Both machine keys are preserved before anything is written, including the one the
            // handler writes InstallTime into.
            _registry.Preserve(RegistryHive.LocalMachine, @"SOFTWARE\FennoLin");
            _registry.Preserve(RegistryHive.LocalMachine, @"Software\DraleRel");
            // InstallPath now names the temp install folder, which is also the folder passed to
            // the host.
            using (var key = _registry.Create(RegistryHive.LocalMachine, @"SOFTWARE\FennoLin")) key.SetValue("InstallPath", _install);
            DataTrust.DataRoot = () => Path.Combine(_dir, "data");
            CheckoutWatcher.StateFile = Path.Combine(_dir, "checkout-watch.json");
            // The host is built from the same install folder, and its log lines go to _log.
            _host = new AdminServiceHost(_install, s => { lock (_log) _log.Add(s); });
            _host.Start();
            // Set after Start, so task definitions registered by the tests land in the temp Tasks
            // folder whatever Start set up.
            _host.Handler.Store = new TaskDefinitionStore { Folder = Path.Combine(_dir, "Tasks") };
        }

        public void Dispose()
        {
            // The host goes first, so nothing it runs sees the statics below being put back.
            _host.Dispose();
            // A test can leave InService true, and a later test that runs RunEx outside the
            // service would then take the wrong path.
            AdminChannel.InService = false;
            DataTrust.DataRoot = _oldDataRoot;
            CheckoutWatcher.StateFile = _oldCheckoutState;
            _registry.Dispose();
            // Errors are ignored so a file still held open does not fail an otherwise passing
            // test.
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        /// <summary>A caller as the pipe server identifies it: the main program in the install folder, signed by us.</summary>
        private AdminCaller Caller(CallerCheck.Result verdict = CallerCheck.Result.Allowed, string sid = "S-1-5-21-7") =>
            new AdminCaller { ImagePath = Path.Combine(_install, "FennoLin.exe"), Account = "tester", Sid = sid, Verdict = verdict };

        /// <summary>
        /// Every request goes out with the default allowed caller; the theory's columns map
        /// one-to-one onto these parameters.
        /// </summary>
        private AdminResponse Handle(string command, string name = null, string value = null, string option = null, string pattern = null, string xml = null) =>
            _host.Handler.Handle(new AdminRequest { Command = command, Name = name, Value = value, Option = option, Pattern = pattern, Xml = xml }, Caller());

        /// <summary>
        /// Builds a minimal scheduler task document with one time trigger and one Exec action. exe
        /// and args are inserted as raw text, so they must not contain XML markup characters.
        /// </summary>
        private static string TaskXml(string exe, string args) =>
            "<Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Triggers><TimeTrigger><StartBoundary>2026-01-01T10:00:00</StartBoundary>" +
            "</TimeTrigger></Triggers><Actions><Exec><Command>" + exe + "</Command><Arguments>" + args + "</Arguments></Exec></Actions></Task>";

        /// <summary>
        /// Exposes the protected OnStart and OnStop of the real service class so a test can drive
        /// its lifetime.
        /// </summary>
        private class StartedService : FennoLinUninstaller
        {
            public void Start() => OnStart(new string[0]);
            public void Halt() => OnStop();
        }

        [Fact]
        public void TheServiceStartsTheAdminHostWithItsDelegatesAndStopsIt()
        {
            // The fixture's host is disposed so that only the host the service starts is live
            // during this test.
            _host.Dispose();
            AdminChannel.InService = false;
            var service = new StartedService();
            service.Start();
            try
            {
                // The service's own host, built by OnStart, is inspected directly.
                var host = service.adminHost;
                // Starting the service marks the admin channel as running in-service.
                Assert.True(AdminChannel.InService);
                Assert.Equal("pong", host.Handler.Handle(new AdminRequest { Command = AdminCommands.Ping }, Caller()).Message);
                // The service found the install folder through the InstallPath value the
                // constructor wrote.
                Assert.Equal(_install, host.Handler.InstallFolder);
                Assert.NotNull(host.Handler.WatchCheckout);
                Assert.NotNull(host.Handler.RecheckLicense);
                // Pro-feature requests reach the host that owns them.
                var netmon = host.Handler.Handle(new AdminRequest { Command = AdminCommands.ProFeature, Name = "netmon", Option = "snapshot" }, Caller());
                Assert.True(netmon.Ok, netmon.Message);
                // Inside the service a job is done here, never sent to itself.
                var ran = false;
                // With InService true, RunEx runs the delegate itself and reports DoneInProcess
                // instead of sending the request anywhere.
                Assert.Equal(AdminChannel.Outcome.DoneInProcess, AdminChannel.RunEx("test", new AdminRequest { Command = "Ping" }, () => ran = true));
                Assert.True(ran);
            }
            finally
            {
                // Stopped in finally so a failed assert still halts the service and its host.
                service.Halt();
                AdminChannel.InService = false;
            }
        }

        [Fact]
        public void AFramedRequestGetsItsAnswerAndBadFramesOrCallersDoNot()
        {
            var wire = new MemoryStream();
            AdminWire.Write(wire, new AdminRequest { Command = AdminCommands.Ping });
            // The first four bytes hold the body length as BitConverter reads it, so a body of N
            // bytes gives a stream of N + 4.
            Assert.Equal(wire.Length - 4, BitConverter.ToInt32(wire.ToArray(), 0));
            wire.Position = 0;
            var request = AdminWire.Read<AdminRequest>(wire);
            var answer = new MemoryStream();
            // The answer makes the same round trip, written into a frame and read back, as it
            // would over the pipe.
            AdminWire.Write(answer, _host.Handler.Handle(request, Caller()));
            answer.Position = 0;
            var response = AdminWire.Read<AdminResponse>(answer);
            Assert.True(response.Ok);
            Assert.Equal("pong", response.Message);

            // refused callers: a wrong file, or no SID read from the token
            Assert.Equal("denied", _host.Handler.Handle(request, Caller(CallerCheck.Result.WrongFile)).Code);
            Assert.Equal("denied", _host.Handler.Handle(request, Caller(sid: null)).Code);
            // oversized and cut-off frames
            Assert.Throws<InvalidDataException>(() => AdminWire.Read<AdminRequest>(new MemoryStream(BitConverter.GetBytes(AdminWire.MaxMessageBytes + 1))));
            // The serialized body holds the value plus its wrapping, so it is over MaxMessageBytes
            // and Write throws rather than sending it.
            Assert.Throws<InvalidDataException>(() => AdminWire.Write(new MemoryStream(), new AdminRequest { Value = new string('x', AdminWire.MaxMessageBytes) }));
            // The prefix promises nine bytes but one follows; a cut-off frame makes Read return
            // null rather than throw.
            Assert.Null(AdminWire.Read<AdminRequest>(new MemoryStream(new byte[] { 9, 0, 0, 0, (byte)'{' })));
        }

        [Fact]
        public void OutsideTheServiceWithNoServerAndNoAdminNothingIsDone()
        {
            AdminChannel.InService = false;
            var elevated = AdminChannel.IsElevated;
            // Elevation is forced off; with InService also false and no server to send to, RunEx
            // has no way to run the job.
            AdminChannel.IsElevated = () => false;
            try
            {
                var ran = false;
                // Skipped means the delegate is never called, which the ran flag confirms.
                Assert.Equal(AdminChannel.Outcome.Skipped, AdminChannel.RunEx("test", new AdminRequest { Command = "Ping" }, () => ran = true));
                Assert.False(ran);
            }
            finally { AdminChannel.IsElevated = elevated; }
        }

        /// <summary>
        /// Each row gives one command's fields, the expected code and the start of the expected
        /// message. A row passes when the handler's own policy refuses or accepts that exact input.
        /// </summary>
        [Theory]
        [InlineData("Ping", null, null, null, null, "ok", "pong")]
        [InlineData("Bogus", null, null, null, null, "denied", "unknown command")]
        [InlineData("SetHklmValue", "InstallTime", "12a", null, null, "denied", "bad data")]
        [InlineData("SetHklmValue", "Other", "1", null, null, "denied", "value not allowed")]
        [InlineData("SetLicenseState", "LicenseValid", "1", null, null, "denied", "value not allowed")]
        [InlineData("SetLicenseState", "LicenseSeatsFullSinceUtc", "630822816000000000", null, null, "denied", "date out of range")]
        [InlineData("SetLicenseValue", "ActivationCode", "ab<>", null, null, "denied", "bad data")]
        [InlineData("SetLicenseValue", "Expiry", "1", null, null, "denied", "value not allowed")]
        [InlineData("SetLicenseValue", "ActivationCode", "ABCD-1234", "keep", null, "denied", "option not allowed")]
        [InlineData("RecheckLicense", "whatever", null, null, null, "denied", "reason not allowed")]
        [InlineData("WatchCheckout", "offer_popup", "XYZ", null, null, "denied", "not a checkout token")]
        [InlineData("WatchCheckout", "elsewhere", "0123456789abcdef0123456789abcdef", null, null, "denied", "source not allowed")]
        [InlineData("SetServiceState", null, "Manual", null, null, "denied", "state not allowed")]
        [InlineData("FixAcl", "Windows", null, null, null, "denied", "folder not allowed")]
        [InlineData("MeasureJunk", "1", "/etc", null, "*", "denied", "not a machine-wide junk rule")]
        [InlineData("CleanJunk", "1", "/etc", "2", "*", "denied", "not a machine-wide junk rule")]
        [InlineData("FixRegistry", "1", @"HKEY_CURRENT_USER\Software\X", null, "v", "denied", "not a machine-wide key")]
        [InlineData("RemoveSpyware", null, "/tmp/x.exe", "bogus", null, "denied", "deletion method not allowed")]
        [InlineData("SetStartupApproved", null, "x", "y", "z", "denied", "bad option")]
        [InlineData("SetTaskEnabled", null, "x", "on", null, "denied", "bad task path")]
        [InlineData("ModeService", "x", null, "on", null, "denied", "not a service a mode may change")]
        [InlineData("ModeHoldValue", "x", "v", null, "p", "denied", "not a key a mode may change")]
        [InlineData("WriteDataFile", @"blocker\settings.json", "{\"Enabled\":false}", "write", null, "denied", "needs administrator: Spyware Blocker off")]
        [InlineData("WriteDataFile", @"..\x.json", "1", "write", null, "denied", "not a DraleRel data file")]
        [InlineData("SetContextMenu", "spyware", null, "maybe", null, "denied", "bad option")]
        [InlineData("UpdateDefinitions", null, null, "sometimes", null, "denied", "bad option")]
        [InlineData("UninstallLeftovers", "No Such App", null, "begin", null, "denied", "not installed for everyone")]
        [InlineData("ReadDiskHealth", null, null, null, null, "ok", "[")]
        [InlineData("ProFeature", "weather", null, "snapshot", null, "denied", "unknown feature")]
        [InlineData("SecurityFix", "nosuch", null, null, null, "denied", "not a machine-wide fix")]
        [InlineData("RemovePersistence", "zz", null, null, null, "denied", "not an item ID")]
        [InlineData("InstallRuntime", "a", "v", null, null, "denied", "IDs only")]
        [InlineData("InstallOptionalDrivers", "a", null, null, null, "denied", "not an update ID")]
        [InlineData("RegisterTask", "SpyZooka Scheduled Scan", null, null, null, "denied", "not a task definition")]
        [InlineData("DeleteTask", "Notepad", null, null, null, "denied", "task not allowed")]
        public void EachCommandDoesItsWorkOnlyWithinItsPolicy(string command, string name, string value, string option, string pattern, string code, string message)
        {
            // The xml argument is left null for every row.
            var response = Handle(command, name, value, option, pattern);
            Assert.Equal(code, response.Code);
            // Message can be null, hence the empty-string fallback; for the ReadDiskHealth row
            // only the leading "[" is checked.
            Assert.StartsWith(message, response.Message ?? "");
        }

        [Fact]
        public void MachineValuesAreWrittenAndTheLicenceStartOnlyMovesEarlier()
        {
            Assert.True(Handle(AdminCommands.SetHklmValue, "InstallTime", "12345").Ok);
            // A start two days in the past, written as DateTime ticks in text as the command
            // expects.
            var earlier = DateTime.UtcNow.AddDays(-2).Ticks.ToString();
            Assert.True(Handle(AdminCommands.SetLicenseState, "LicenseSeatsFullSinceUtc", earlier).Ok);
            // A second call with the current time is later than the stored start, so it is
            // refused.
            Assert.Equal("can't move the start later", Handle(AdminCommands.SetLicenseState, "LicenseSeatsFullSinceUtc", DateTime.UtcNow.Ticks.ToString()).Message);
            // The stored value is still the earlier ticks, so the refused call changed nothing.
            Assert.Equal(long.Parse(earlier), LicenseStateStore.Get("LicenseSeatsFullSinceUtc"));
            // InstallTime is read back from the second machine key the constructor preserved, not
            // from SOFTWARE\FennoLin.
            using (var key = Registry.LocalMachine.OpenSubKey(@"Software\DraleRel"))
                Assert.Equal("12345", key.GetValue("InstallTime"));
            Assert.True(Handle(AdminCommands.MigrateLegacyMachineKey).Ok);
            // The service's own checkout watch takes a handed-over token.
            Assert.Equal("watching", Handle(AdminCommands.WatchCheckout, "offer_popup", "0123456789abcdef0123456789abcdef").Message);
            // The host's checkout watch now holds exactly the one token handed over.
            Assert.Equal(1, _host.Checkout.Count);
        }

        /// <summary>
        /// An in-memory scheduler keyed by task name, holding each task's XML as it was registered.
        /// </summary>
        private class SchedulerTasks : ITaskBackend
        {
            public readonly Dictionary<string, string> Xml = new Dictionary<string, string>();
            public bool SchedulerRunning => true;
            /// <summary>
            /// Reports Missing for an unknown name; otherwise parses the stored XML with the same
            /// ReadTaskXml the policy uses and returns its program and arguments.
            /// </summary>
            public TaskProbe Probe(string name)
            {
                if (!Xml.ContainsKey(name)) return new TaskProbe { Health = TaskHealth.Missing };
                var shape = AdminPolicy.ReadTaskXml(Xml[name]);
                return new TaskProbe { Health = TaskHealth.Ok, Exe = shape.Command, Args = shape.Arguments };
            }
            /// <summary>
            /// Removal always reports success, even for a name that was never there.
            /// </summary>
            public bool Delete(string name) { Xml.Remove(name); return true; }
            /// <summary>
            /// Stores the XML and returns null, which the handler takes as success since the
            /// registrations below come back Ok.
            /// </summary>
            public string Register(string name, string xml, string account, string sid) { Xml[name] = xml; return null; }
            /// <summary>
            /// Relocation always fails with a message, so a task whose program has moved has to be
            /// registered again in this test.
            /// </summary>
            public string Relocate(string name, string newExe) => "not here";
        }

        [Fact]
        public void TheTaskGuardianPutsBackMissingAndChangedTasksAndSweepsLegacyOnes()
        {
            var tasks = new SchedulerTasks();
            // The guardian now works against the in-memory scheduler instead of the machine's.
            _host.Handler.Tasks = tasks;
            var scan = TaskXml(Path.Combine(_install, "FennoLin.exe"), "/startscan --idle");
            var update = TaskXml(Path.Combine(_install, "EvlaNex.exe"), "--autoupdate");
            Assert.True(Handle(AdminCommands.RegisterTask, "SpyZooka Scheduled Scan", xml: scan).Ok);
            Assert.True(Handle(AdminCommands.RegisterTask, "SpyZooka Update", xml: update).Ok);
            // Registering the identical XML a second time is reported as unchanged.
            Assert.Equal("unchanged", Handle(AdminCommands.RegisterTask, "SpyZooka Update", xml: update).Message);

            // Three changes behind the guardian's back: one task deleted, one pointed at a program
            // outside the install folder, and an unknown legacy task added.
            tasks.Xml.Remove("SpyZooka Scheduled Scan");
            tasks.Xml["SpyZooka Update"] = TaskXml("/tmp/other.exe", "--autoupdate");
            tasks.Xml["FennoLin Update"] = TaskXml("/tmp/old/FennoLin.exe", "");
            var report = Handle(AdminCommands.EnsureTasks);
            // The two known tasks count as recreated and the legacy one as removed; none is
            // counted ok or failed.
            Assert.StartsWith("ok 0, recreated 2, removed 1, failed 0 (recreated: ", report.Message);
            Assert.EndsWith("(removed: FennoLin Update)", report.Message);
            // Recreated tasks get back exactly the XML first registered, which the handler kept in
            // its Store.
            Assert.Equal(scan, tasks.Xml["SpyZooka Scheduled Scan"]);
            Assert.Equal(update, tasks.Xml["SpyZooka Update"]);

            Assert.True(Handle(AdminCommands.DeleteTask, "SpyZooka Update").Ok);
            // Deleting a task through the handler also drops its saved definition.
            Assert.Null(_host.Handler.Store.Get("SpyZooka Update"));
        }

        [Theory]
        [InlineData("SpyZooka Scheduled Scan", "FennoLin.exe", "/startscan --idle", null)]
        [InlineData("SpyZooka Scheduled Scan", "EvlaNex.exe", "--autoscanreminder", null)]
        [InlineData("SpyZooka Scheduled Scan", "FennoLin.exe", "--uninstall", "program or arguments not allowed for this task")]
        [InlineData("SpyZooka Scheduled Scan", "FennoLin.exe", "--idle --idle", "program or arguments not allowed for this task")]
        [InlineData("SpyZooka Scheduled Scan", "FennoLin.exe", "/startscan|calc", "bad characters in arguments")]
        [InlineData("SpyZooka Update", "SpyZookaUpdater.exe", "--autoupdate", "program or arguments not allowed for this task")]
        [InlineData("FennoLin Update", "EvlaNex.exe", "--autoupdate", "unknown task")]
        [InlineData("SpyZooka Update", "/usr/bin/EvlaNex.exe", "--autoupdate", "program is not in the SpyZooka folder")]
        public void OnlyOurProgramsWithTheirOwnSwitchesMayBeScheduled(string task, string exe, string args, string refusal)
        {
            string why;
            // Path.Combine returns its second argument when that argument is rooted, so the
            // "/usr/bin/EvlaNex.exe" row tests a program outside the install folder.
            var allowed = AdminPolicy.IsAllowedTaskXml(task, TaskXml(Path.Combine(_install, exe), args), _install, out why);
            // A null refusal means the XML must be allowed, and any refusal text must match the
            // reason given exactly.
            Assert.Equal(refusal == null, allowed);
            Assert.Equal(refusal, why);
            // Adds a second Exec action running cmd.exe; this is refused whatever task name the
            // row gives.
            var twoActions = TaskXml(Path.Combine(_install, "FennoLin.exe"), "").Replace("</Actions>", "<Exec><Command>cmd.exe</Command></Exec></Actions>");
            Assert.False(AdminPolicy.IsAllowedTaskXml(task, twoActions, _install, out why));
        }

        /// <summary>
        /// Each row breaks one condition: file name, folder, session, signature result or signer.
        /// The last row meets all of them. A signature result of 0 passes verification and any
        /// other value fails it.
        /// </summary>
        [Theory]
        [InlineData("FennoLin.exe", false, 1, 0, null, CallerCheck.Result.WrongFile)]
        [InlineData("SpyZooka.exe", true, 1, 0, null, CallerCheck.Result.WrongFile)]
        [InlineData("FennoLin.exe", true, 0, 0, null, CallerCheck.Result.WrongSession)]
        [InlineData("EvlaNex.exe", true, 1, unchecked((int)0x800B0100), null, CallerCheck.Result.NotSigned)]
        [InlineData("EvlaNex.exe", true, 1, 0, "Someone Else", CallerCheck.Result.WrongSigner)]
        [InlineData("FennoLin.exe", true, 1, 0, CallerCheck.Publisher, CallerCheck.Result.Allowed)]
        public void OnlyOurSignedProgramsInTheInstallFolderMayCall(string exe, bool inInstall, int session, int signature, string signer, CallerCheck.Result expected)
        {
            var verify = CallerCheck.VerifySignature;
            var signerOf = CallerCheck.SignerOf;
            // Both hooks are replaced so the check runs on this machine without real signatures,
            // and they are put back in finally.
            CallerCheck.VerifySignature = p => signature;
            CallerCheck.SignerOf = p => signer == null ? null : new CallerCheck.Signer { Name = signer, Subject = "CN=" + signer };
            try
            {
                string why;
                // Files outside the install folder are placed in its parent temp folder, with the
                // same name.
                var image = Path.Combine(inInstall ? _install : _dir, exe);
                Assert.Equal(expected, CallerCheck.Check(image, _install, session, out why));
            }
            finally { CallerCheck.VerifySignature = verify; CallerCheck.SignerOf = signerOf; }
        }

        [Fact]
        public void OurPublisherIsKnownByTheOrganisationInTheSubject()
        {
            // The Name differs from the publisher, so the match can only come from the O= part of
            // the subject.
            Assert.True(CallerCheck.IsPublisher(new CallerCheck.Signer { Name = "Build Signing", Subject = "CN=Build Signing, O=\"" + CallerCheck.Publisher + "\", C=US" }));
        }

        /// <summary>
        /// Each row is one protection file's text before and after a write, with the weakening it
        /// describes or null when the protection is kept or raised.
        /// </summary>
        [Theory]
        [InlineData(@"blocker\settings.json", "{\"Enabled\":true}", "{\"Enabled\":false}", "Spyware Blocker off")]
        [InlineData(@"blocker\settings.json", "{\"Enabled\":false}", "{\"Enabled\":true}", null)]
        [InlineData(@"blocker\allowed.json", "[\"a.exe\"]", "[\"A.EXE\",\"b.exe\"]", "a program allowed by the Spyware Blocker")]
        [InlineData(@"blocker\blocked.json", "[\"a.exe\",\"b.exe\"]", "[\"a.exe\"]", "a blocked program unblocked")]
        [InlineData(@"blocker\lockmode.json", "{\"On\":false}", "{\"On\":true}", null)]
        [InlineData(@"ransomwareshield\settings.json", "{\"AllowedPrograms\":[]}", "{\"AllowedPrograms\":[\"x.exe\"]}", "a program allowed by the Ransomware Shield")]
        [InlineData(@"blocker\allowed.json", "[]", "not json", @"unreadable blocker\allowed.json")]
        public void AWriteThatWeakensTheProtectionNeedsAnAdministrator(string file, string before, string after, string weakening)
        {
            Assert.Equal(weakening, ProtectionChanges.Weakens(file, before, after));
            // With the administrator flag set, every one of these writes passes, weakening or not.
            Assert.Null(ProtectionChanges.CheckWrite(file, after, true));
        }

        [Fact]
        public void AProtectionFileThatCanNotBeReadRefusesTheWrite()
        {
            // The same relative path a non-admin write would target, under the data root the
            // program uses.
            var path = Path.Combine(DataFiles.Root(), @"blocker\blocked.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "[\"a.exe\"]");
            // Opening the file with FileShare.None means CheckWrite can't read the current list,
            // so it can't show the change is harmless.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.StartsWith(ProtectionChanges.NeedsAdminPrefix, ProtectionChanges.CheckWrite(@"blocker\blocked.json", "[]", false));
        }

        /// <summary>
        /// Each row gives helper switches, whether the process counts as administrator, and the
        /// exit code expected.
        /// </summary>
        [Theory]
        [InlineData(new[] { "--admin-approve" }, false, 5)]
        [InlineData(new[] { "--admin-approve" }, true, 0)]
        [InlineData(new[] { "--admin-write", "x" }, true, 2)]
        [InlineData(new[] { "--admin-write", "/etc/x.json", "/tmp/t" }, false, 5)]
        [InlineData(new[] { "--admin-write", "/etc/x.json", "/tmp/t" }, true, 3)]
        public void TheElevatedHelperAnswersItsSwitches(string[] args, bool admin, int exit)
        {
            var running = ProtectionChanges.RunningAsAdmin;
            ProtectionChanges.RunningAsAdmin = () => admin;
            try
            {
                int code;
                // RunHelper returns true when it recognises the switch and sets the exit code
                // through code.
                Assert.True(ProtectionChanges.RunHelper(args, out code));
                Assert.Equal(exit, code);
                // A switch that is not one of the helper's is left for the normal program start,
                // so RunHelper returns false.
                Assert.False(ProtectionChanges.RunHelper(new[] { "--startscan" }, out code));
            }
            finally { ProtectionChanges.RunningAsAdmin = running; }
        }

        /// <summary>
        /// Returns its three fields unchanged in place of the installed service's status, start
        /// type and image path.
        /// </summary>
        private class Probe : IServiceProbe
        {
            public string State; public int? Start; public string Image;
            public string Status() => State;
            public int? StartType() => Start;
            public string ImagePath() => Image;
        }

        /// <summary>
        /// Start values follow the service registry: 2 automatic, 3 manual, 4 disabled.
        /// </summary>
        [Theory]
        [InlineData(null, 2, ProtectionServiceState.Missing)]
        [InlineData("Running", 4, ProtectionServiceState.Disabled)]
        [InlineData("Running", 2, ProtectionServiceState.Running)]
        [InlineData("StartPending", 2, ProtectionServiceState.Starting)]
        [InlineData("Stopped", 2, ProtectionServiceState.Broken)]
        [InlineData("Stopped", 3, ProtectionServiceState.Stopped)]
        public void TheServiceStateIsReadFromItsRegistration(string status, int start, ProtectionServiceState expected)
        {
            // Only the manual rows get an image that exists (this test assembly); every other row
            // gets a quoted path with an argument that points nowhere.
            var image = start == 3 ? typeof(AdminTests).Assembly.Location : "\"/nowhere/SydeFen.exe\" -x";
            // A running service set to disabled reads as Disabled, and a stopped automatic one
            // with a missing image reads as Broken.
            Assert.Equal(expected, ServiceHealth.Check(new Probe { State = status, Start = start, Image = image }, _install));
        }

        /// <summary>
        /// Records each call in order so a test can check the sequence the repairer used; every
        /// call returns 0.
        /// </summary>
        private class Control : IServiceControl
        {
            public readonly List<string> Calls = new List<string>();
            public bool Present, Starts;
            public bool Exists() => Present;
            public int Create(string binaryPath) { Calls.Add("create " + Path.GetFileName(binaryPath)); return 0; }
            public int SetBinaryPath(string binaryPath) { Calls.Add("path"); return 0; }
            public int SetAutomatic() { Calls.Add("auto"); return 0; }
            public int SetRecovery() { Calls.Add("recovery"); return 0; }
            /// <summary>
            /// Whether the start succeeds is up to the Starts flag.
            /// </summary>
            public bool StartAndWait(TimeSpan wait) { Calls.Add("start"); return Starts; }
        }

        [Fact]
        public void TheRepairerRecreatesTheServiceAndTheServiceKeepsItselfAutomatic()
        {
            var control = new Control { Starts = true };
            // An empty Probe reports no status, as for a service that is not installed.
            var repairer = new ServiceRepairer(control, _install, () => true) { Probe = new Probe() };
            // SydeFen.exe is not yet in the install folder, so nothing is created.
            Assert.Equal(ServiceRepairResult.BinaryMissing, repairer.Repair());
            // An empty file is enough: the repairer only needs the binary to exist.
            File.WriteAllText(Path.Combine(_install, ServiceSelfConfig.BinaryName), "");
            Assert.Equal(ServiceRepairResult.Repaired, repairer.Repair());
            // A missing service is created, set to automatic with recovery, and then started, in
            // that order.
            Assert.Equal(new[] { "create SydeFen.exe", "auto", "recovery", "start" }, control.Calls);
            control.Present = true; control.Starts = false; control.Calls.Clear();
            repairer.Probe = new Probe { State = "Stopped", Start = 4 };
            // With the service present, no create call is made; the start fails and is reported as
            // StartFailed.
            Assert.Equal(ServiceRepairResult.StartFailed, repairer.Repair());
            Assert.Equal(new[] { "auto", "recovery", "start" }, control.Calls);
            // The third argument reports elevation; without it the repairer stops before touching
            // the control.
            Assert.Equal(ServiceRepairResult.NotElevated, new ServiceRepairer(control, _install, () => false).Repair());

            // The service's own registration, as the SCM keeps it: manual is set back to automatic, with recovery.
            var service = @"SYSTEM\CurrentControlSet\Services\" + ServiceSelfConfig.ServiceName;
            _registry.Preserve(RegistryHive.LocalMachine, service);
            // A manual start type written where the system keeps the service's registration.
            using (var key = _registry.Create(RegistryHive.LocalMachine, service)) key.SetValue("Start", 3, RegistryValueKind.DWord);
            // The ServiceProbe reads its start type from that key.
            Assert.Equal(3, new ServiceProbe().StartType());
            var sc = new List<string>();
            // The runner records each argument string it gets and returns 0, so the two service
            // configuration commands are only recorded.
            _host.Handler.EnsureServiceAutomatic = () => ServiceSelfConfig.EnsureAutomatic(a => { sc.Add(a); return 0; });
            Assert.True(Handle(AdminCommands.SetServiceState, value: "Automatic").Ok);
            // Start type goes to automatic first, then the recovery arguments are applied.
            Assert.Equal(new[] { "config FennoLinUninstaller start= auto", ServiceSelfConfig.RecoveryArgs }, sc);
        }
    }
}
