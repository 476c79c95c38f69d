/*
 * Tests of the advanced system report, the Internet Explorer add-on tools and the spyware report,
 * run against registry values and files each test writes itself. The constructor makes a uniquely
 * named temp folder holding a text file used as a service's program, records the report's registry
 * keys through TestRegistry, and resolves the logger from a freshly run Bootstrapper. xUnit builds
 * a new instance for every test, so each test gets its own snapshot, and Dispose puts the keys
 * back and deletes the folder. The "registry" collection keeps these tests from running at the
 * same time as the other registry tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using Microsoft.Win32;
using Services;
using Services.AdvancedTools;
using Services.Definitions;
using Services.Interfaces;
using Services.TrustRating;
using Services.Utils;
using SydeFen;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>
    /// The advanced system report, the IE add-on tools and the spyware report, on registry entries
    /// and files the tests make (the keys the report reads, kept and put back around each test).
    /// </summary>
    [Collection("registry")]
    public class SystemReportTests : IDisposable
    {
        /// <summary>
        /// Keys under HKCU that the report reads. All except Service are recorded in the
        /// constructor, so whatever a test writes here is undone.
        /// </summary>
        private const string IeMain = @"Software\Microsoft\Internet Explorer\Main";
        private const string SystemPolicies = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
        private const string MenuExt = @"Software\Microsoft\Internet Explorer\MenuExt";
        /// <summary>
        /// A service key under HKLM that only MakeService fills in. Dispose deletes it again if it
        /// did not exist before the test.
        /// </summary>
        private const string Service = @"SYSTEM\CurrentControlSet\Services\FennoLinTestSvc";
        private const string ExtSettings = @"Software\Microsoft\Windows\CurrentVersion\Ext\Settings";
        private const string ZoneMap = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap";

        /// <summary>
        /// Restores the recorded keys on Dispose. Each test instance has its own, so snapshots
        /// never carry over from one test to the next.
        /// </summary>
        private readonly TestRegistry _registry = new TestRegistry();
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no separators. Every instance therefore
        /// gets its own folder, even when an earlier run left one behind.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "fennolin-report-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A plain text file, not an executable. The test service's ImagePath points at it, so the
        /// report has a file that exists to rate and to export.
        /// </summary>
        private readonly string _program;
        private readonly ILog _logger;

        public SystemReportTests()
        {
            // The folder has to exist before the program file can be written into it.
            Directory.CreateDirectory(_folder);
            _program = Path.Combine(_folder, "updater.exe");
            File.WriteAllText(_program, "not a real program");
            // Keys are recorded before any test writes to them, so the state captured is the
            // machine's own, including a key that is absent.
            foreach (var path in new[] { IeMain, SystemPolicies, MenuExt, ExtSettings, ZoneMap })
                _registry.Preserve(RegistryHive.CurrentUser, path);
            _registry.Preserve(RegistryHive.LocalMachine, Service);
            // Run has to finish before Container can be used. The logger comes from that
            // container.
            var bootstrapper = new Bootstrapper();
            bootstrapper.Run();
            _logger = bootstrapper.Container.Resolve<ILog>();
        }

        public void Dispose()
        {
            // The registry is put back first, then the temp folder and everything in it is removed
            // recursively.
            _registry.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// CreateSubKey also creates any missing parent keys, so one call can write a value deep in
        /// a path. When no kind is given, the value is stored as a string.
        /// </summary>
        private static void Set(RegistryHive hive, string path, string name, object value, RegistryValueKind kind = RegistryValueKind.String)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (var key = baseKey.CreateSubKey(path))
                key.SetValue(name, value, kind);
        }

        /// <summary>
        /// Returns null when either the key or the value is missing. A DWORD comes back as an int,
        /// which is why the assertions compare it with 0, 1 or 1024.
        /// </summary>
        private static object Get(RegistryHive hive, string path, string name)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (var key = baseKey.OpenSubKey(path))
                return key?.GetValue(name);
        }

        /// <summary>Mono's registry gives key names back lowercased, so names compare without case.</summary>
        private static SystemItem Find(IEnumerable<SystemItem> items, SystemItemType type, string value)
            => items.SingleOrDefault(i => i.Type == type && string.Equals(i.Value, value, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Writes the four values the report needs to list a service: Type and Start as DWORDs,
        /// DisplayName as the name to look up, and ImagePath as the program that becomes the item's
        /// content.
        /// </summary>
        private static void MakeService(string imagePath)
        {
            Set(RegistryHive.LocalMachine, Service, "Type", 0x10, RegistryValueKind.DWord);
            Set(RegistryHive.LocalMachine, Service, "Start", 2, RegistryValueKind.DWord);
            Set(RegistryHive.LocalMachine, Service, "DisplayName", "FennoLin Test Service");
            Set(RegistryHive.LocalMachine, Service, "ImagePath", imagePath);
        }

        /// <summary>
        /// Sections whose items are StartupItems (startup entries, IE add-ons, userinit, IE restrictions)
        /// read as empty under Mono: their labels take the file size from kernel32's FindFirstFile
        /// (RegistryFileUtils.CustomFileSize). These entries come from the other sections.
        /// </summary>
        [Fact]
        public void TheReportReadsRatesAndExportsEachSectionAndFixingChangesWhatTheItemsSay()
        {
            // A start page pointing at a search site, which the rating is expected to call
            // Suspicious.
            Set(RegistryHive.CurrentUser, IeMain, "Start Page", "http://search.conduit.com/home");
            // DWORD 1 means the tools are disabled. The fix sets this value to 0 instead of
            // deleting it, as checked later in the test.
            Set(RegistryHive.CurrentUser, SystemPolicies, "DisableRegistryTools", 1, RegistryValueKind.DWord);
            // A menu entry is a subkey with a default value. The report lists it by the subkey's
            // name.
            Set(RegistryHive.CurrentUser, MenuExt + @"\FennoLin Menu", "", "res://fennolin-test");
            // The HKCU ZoneMap keys are preserved, so these protocol and range entries do not
            // outlast the test.
            Set(RegistryHive.CurrentUser, ZoneMap + @"\ProtocolDefaults", "http", 3, RegistryValueKind.DWord);
            // A range key holds its address in ":Range" and a zone number per protocol. The "http"
            // value is the IETrustedZone item looked up below.
            Set(RegistryHive.CurrentUser, ZoneMap + @"\Ranges\Range1", ":Range", "10.1.2.3");
            Set(RegistryHive.CurrentUser, ZoneMap + @"\Ranges\Range1", "http", 2, RegistryValueKind.DWord);
            MakeService(_program);

            // Collects each section as ReadStreaming hands it over.
            var sections = new List<List<SystemItem>>();
            var items = SystemReportItems.ReadStreaming(_logger, true, sections.Add);
            // The sum of the sections' counts equals the count of the returned list, so every item
            // also passed through the callback. Under Mono some sections are empty, and the next
            // line expects those never to reach the callback.
            Assert.Equal(items.Count, sections.Sum(s => s.Count));
            Assert.DoesNotContain(sections, s => s.Count == 0);

            // Find uses SingleOrDefault. A missing item comes back as null, and two matches would
            // throw, so each lookup proves its entry was listed once.
            var page = Find(items, SystemItemType.IEConfigItem, "Start Page");
            var tools = Find(items, SystemItemType.DisabledRegistryTools, "DisableRegistryTools");
            var menu = Find(items, SystemItemType.IEExtraMenuItem, "FennoLin Menu");
            var service = Find(items, SystemItemType.WindowsService, "FennoLin Test Service");
            var range = Find(items, SystemItemType.IETrustedZone, "http");
            Assert.All(new[] { page, tools, menu, service, range }, i => Assert.NotNull(i));
            // A service item's content is its ImagePath.
            Assert.Equal(_program, service.Content);

            // Each item is rated by what it is: a hijacker URL, a setting, a program nobody knows.
            Assert.Equal(TrustLevel.Suspicious, SystemReportItems.Rate(page).Level);
            // A policy value like DisableRegistryTools is rated as a setting rather than as a
            // file.
            Assert.Equal(TrustLevel.Setting, SystemReportItems.Rate(tools).Level);
            // The rating is stored on the item because ExportLines reads Trust to build the first
            // line.
            service.Trust = SystemReportItems.Rate(service);
            // The program is only text, so the test rules out Safe and does not assume any other
            // level.
            Assert.NotEqual(TrustLevel.Safe, service.Trust.Level);
            // Export format: the name, the type in brackets, then "Trust:" with the level and
            // publisher in parentheses. " - reason" is added only when the reason is not empty.
            // After that come indented Location (key · name), Data and File lines, which for this
            // service give the program path twice.
            Assert.Equal(new[] { "FennoLin Test Service  [WindowsService]  Trust: " + service.Trust.Level + " (" + service.Trust.Publisher + ")"
                                     + (string.IsNullOrEmpty(service.Trust.Reason) ? "" : " - " + service.Trust.Reason),
                                 "    Location: " + service.Key + " · FennoLin Test Service",
                                 "    Data: " + _program, "    File: " + _program }, SystemReportItems.ExportLines(service));
            // A registry setting has no file behind it, so no target file is found.
            Assert.Null(SystemReportItems.TargetFileOf(tools));

            // The service can't be deleted here (no Service Control Manager); the repairs after it still run.
            Assert.Equal(5, new AdvancedSystemReportServiceUtils(_logger).fixSelectedReportItems(new[] { service, page, tools, menu, range }));

            // The start page is emptied, not deleted: the value stays as an empty string.
            Assert.Equal("", Get(RegistryHive.CurrentUser, IeMain, "Start Page"));
            Assert.Equal(0, Get(RegistryHive.CurrentUser, SystemPolicies, "DisableRegistryTools"));
            // The trusted-zone entry is removed by deleting its "http" value from the range key.
            Assert.Null(Get(RegistryHive.CurrentUser, ZoneMap + @"\Ranges\Range1", "http"));
            // A fresh read shows which items the repairs made disappear from the report.
            var after = SystemReportItems.Read(_logger, false);
            // The value still exists but is now 0, and the report no longer lists it.
            Assert.Null(Find(after, SystemItemType.DisabledRegistryTools, "DisableRegistryTools"));
            Assert.Null(Find(after, SystemItemType.IEExtraMenuItem, "FennoLin Menu"));
            // The start page is still listed, now with empty content.
            Assert.Equal("", Find(after, SystemItemType.IEConfigItem, "Start Page").Content);
        }

        /// <summary>
        /// Each row builds a bare item and checks only the level. Two rows each contrast one value:
        /// a search URL against about:blank, and a shell of just explorer.exe against one that runs
        /// a second program.
        /// </summary>
        [Theory]
        [InlineData(SystemItemType.IEConfigItem, "Start Page", "http://search.conduit.com/x", TrustLevel.Suspicious)]
        [InlineData(SystemItemType.IEConfigItem, "Start Page", "about:blank", TrustLevel.Safe)]
        [InlineData(SystemItemType.SystemInIShell, "explorer.exe", "", TrustLevel.Safe)]
        [InlineData(SystemItemType.SystemInIShell, "explorer.exe evil.exe", "", TrustLevel.Suspicious)]
        [InlineData(SystemItemType.IEStyleSheet, "Use My Stylesheet", "1", TrustLevel.Setting)]
        [InlineData(SystemItemType.WinsockLSP, "1", "/nonexistent/fennolin/lsp.dll", TrustLevel.Unknown)]
        public void EachItemTypeIsRatedByItsOwnRule(SystemItemType type, string value, string content, TrustLevel level)
        {
            // Constructor arguments in order: label, key, value, content, type.
            Assert.Equal(level, SystemReportItems.Rate(new SystemItem("label", "key", value, content, type)).Level);
        }

        /// <summary>
        /// Yields one item and then throws while being enumerated. The failure therefore comes
        /// after an item has already been produced.
        /// </summary>
        private static IEnumerable<SystemItem> Failing()
        {
            yield return new SystemItem("x", "x", "x", "x", SystemItemType.WinsockLSP);
            // The exception is raised only when enumeration goes past the first item, not when
            // Failing is called.
            throw new IOException("unreadable");
        }

        [Fact]
        public void ASectionThatFailsReadsAsEmptyWithoutStoppingTheReport()
        {
            var util = new AdvancedSystemReportServiceUtils(_logger);
            // The item produced before the exception must not appear. The whole section reads as
            // empty.
            Assert.Empty(util.ReadSection(new KeyValuePair<string, Func<IEnumerable<SystemItem>>>("broken", Failing)));
            // A section whose function returns null also reads as empty instead of throwing.
            Assert.Empty(util.ReadSection(new KeyValuePair<string, Func<IEnumerable<SystemItem>>>("null", () => null)));
        }

        [Fact]
        public void IeAddOnsAreListedByKindAndOneIsRemoved()
        {
            // An add-on whose file has no version is left out of the lists, so these point at a versioned DLL.
            string dll = typeof(StartupOptimizerIEUtils).Assembly.Location;
            // Three made-up CLSIDs for a helper object, a toolbar and an extension. Their
            // next-to-last characters, B, C and E, become the names given below.
            const string bho = "{F0000000-0000-0000-0000-00000000000B}", bar = "{F0000000-0000-0000-0000-00000000000C}", ext = "{F0000000-0000-0000-0000-00000000000E}";
            // The helper and toolbar lists are read from the Wow6432Node branch under HKLM. These
            // paths are recorded first so they are restored afterwards.
            const string wow = @"SOFTWARE\Wow6432Node\Microsoft\", helpers = wow + @"Windows\CurrentVersion\explorer\Browser Helper Objects",
                toolbar = wow + @"Internet Explorer\Toolbar", extensions = wow + @"Internet Explorer\Extensions";
            foreach (var path in new[] { helpers, toolbar, extensions })
                _registry.Preserve(RegistryHive.LocalMachine, path);
            // A helper object is registered as a subkey named after its CLSID.
            Set(RegistryHive.LocalMachine, helpers + "\\" + bho, "", "");
            // A toolbar is registered as a value named after its CLSID. That value name becomes
            // the item's Path, which removal uses.
            Set(RegistryHive.LocalMachine, toolbar, bar, "");
            // An extension is a named subkey. ClsidExtension points at its class, and ButtonText
            // gives the display name.
            Set(RegistryHive.LocalMachine, extensions + @"\FennoLinExt", "ClsidExtension", ext);
            Set(RegistryHive.LocalMachine, extensions + @"\FennoLinExt", "ButtonText", "FennoLin &Button");
            // The helper and toolbar classes go under Wow6432Node\CLSID, and the extension's class
            // under the plain CLSID key.
            foreach (var clsid in new[] { @"Wow6432Node\CLSID\" + bho, @"Wow6432Node\CLSID\" + bar, @"CLSID\" + ext })
            {
                // Create records the class key so that Dispose deletes it, together with the
                // values written next.
                _registry.Create(RegistryHive.ClassesRoot, clsid).Dispose();
                // Takes the character just before the closing brace, so "…0B}" gives "FennoLin B".
                Set(RegistryHive.ClassesRoot, clsid, "", "FennoLin " + clsid.Substring(clsid.Length - 2, 1));
                // Each class's InprocServer32 default value names the file. That file is the one
                // the lists report.
                Set(RegistryHive.ClassesRoot, clsid + @"\InprocServer32", "", dll);
            }

            var ie = new StartupOptimizerIEUtils(_logger);
            // The helper list takes a full path with its hive name. Single asserts that exactly
            // one helper was found.
            var helper = ie.getEnabledIEBHOItems("HKEY_LOCAL_MACHINE\\" + helpers).Single();
            var bars = ie.getEnabledIEToolbarItems();
            var exts = ie.getEnabledIEExtensionItems("HKEY_LOCAL_MACHINE\\" + extensions);
            // The helper's name comes from the default value of its CLSID key.
            Assert.Equal(new[] { "FennoLin B", dll }, new[] { helper.Name, helper.File });
            Assert.Equal(new[] { "FennoLin C", dll, bar }, new[] { bars.Single().Name, bars.Single().File, bars.Single().Path });
            // The ampersand in the button text is dropped: "FennoLin &Button" is listed as
            // "FennoLin Button".
            Assert.Equal(new[] { "FennoLin Button", dll }, new[] { exts.Single().Name, exts.Single().File });

            // Removing the toolbar deletes its value from the Toolbar key, so it is no longer
            // listed.
            Assert.True(ie.removeIEAddon(bars.Single()));
            Assert.Empty(ie.getEnabledIEToolbarItems());
            Assert.Null(Get(RegistryHive.LocalMachine, toolbar, bar));
        }

        /// <summary>Listing and removing add-ons are tested above; here the per-user switch.</summary>
        [Fact]
        public void AnIeAddOnIsDisabledAndEnabledForTheUser()
        {
            const string clsid = "{F0000000-0000-0000-0000-000000000001}";
            // Only the parent Settings key is created. No CLSID subkey exists yet, and in that
            // case the add-on counts as enabled.
            Registry.CurrentUser.CreateSubKey(ExtSettings).Dispose();
            var ie = new StartupOptimizerIEUtils(_logger);
            Assert.True(ie.isIEAddonEnabled(clsid));

            // Disabling writes Flags = 1 under a subkey named after the CLSID.
            Assert.True(ie.enableIEAddon(clsid, false));
            Assert.False(ie.isIEAddonEnabled(clsid));
            Assert.Equal(1, Get(RegistryHive.CurrentUser, ExtSettings + "\\" + clsid, "Flags"));
            // Enabling again writes Flags = 1024. The subkey is not removed. ExtSettings was
            // recorded in the constructor, so Dispose removes it.
            Assert.True(ie.enableIEAddon(clsid, true));
            Assert.True(ie.isIEAddonEnabled(clsid));
            Assert.Equal(1024, Get(RegistryHive.CurrentUser, ExtSettings + "\\" + clsid, "Flags"));
        }

        [Fact]
        public void TheSpywareReportIsBuiltAnonymisedAndAFreeInstallSendsNothing()
        {
            // The file is placed under the user profile so the report has a path prefix to replace
            // with %USERPROFILE%.
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string inProfile = Path.Combine(profile, "fennolin-report-" + Guid.NewGuid().ToString("N") + ".exe");
            // This file lies outside the test folder, so the finally block below has to delete it.
            File.WriteAllText(inProfile, "not a real program either");
            try
            {
                MakeService(inProfile);
                // The service is read back through the report, so the item has the same shape a
                // user would send.
                var item = Find(SystemReportItems.Read(_logger, false), SystemItemType.WindowsService, "FennoLin Test Service");

                using (var server = new StandInServer.Server())
                {
                    // The override key is recorded before ServerBase is written, so the override
                    // disappears again after the test.
                    _registry.Preserve(RegistryHive.CurrentUser, @"Software\DraleRel\DevOverrides");
                    // Points the application's server address at the test server. Any request
                    // would show up in server.Received.
                    Set(RegistryHive.CurrentUser, @"Software\DraleRel\DevOverrides", "ServerBase", server.Base);
                    // Registration is checked with an empty code. The IsPro and CanSend assertions
                    // below expect this to be a free install.
                    bool pro = new SubscriptionUtils().getRegistrationStatus("", false) == RegistrationResponseTypes.VALID_CODE;
                    // SaveLocally returns null, so nothing is written to disk.
                    var form = new ReportSendForm(pro) { Note = "popups after install", SaveLocally = json => null };

                    var report = Newtonsoft.Json.JsonConvert.DeserializeObject<SpywareReport.Report>(form.BuildJson(new[] { item }));
                    var entry = report.Entries.Single();
                    Assert.Equal("WindowsService", entry.Category);
                    // Example: with profile /home/u and file /home/u/fennolin-report-x.exe, the
                    // path becomes %USERPROFILE%/fennolin-report-x.exe.
                    Assert.Equal("%USERPROFILE%" + inProfile.Substring(profile.Length), entry.FilePath);
                    // The profile path must not remain in the entry's name either.
                    Assert.DoesNotContain(profile, entry.Name);
                    Assert.Equal(SpywareReport.Sha256(inProfile), entry.Sha256);
                    // Both hashes are taken from the file's content. The MD5 is compared in
                    // lowercase.
                    Assert.Equal(MD5Utils.ComputeFileHash(inProfile).ToLowerInvariant(), entry.Md5);
                    Assert.Equal("popups after install", report.Description);
                    Assert.False(report.IsPro);

                    // A free install cannot send and is offered the upgrade instead.
                    Assert.False(form.CanSend);
                    Assert.True(form.ShowUpgrade);
                    // Send returns null and the server receives no request at all.
                    Assert.Null(form.Send(new[] { item }));
                    Assert.Empty(server.Received);
                }
            }
            finally { File.Delete(inProfile); }
        }
    }
}
