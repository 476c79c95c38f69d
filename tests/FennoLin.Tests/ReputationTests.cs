/*
 * Tests false-positive reporting and sample submission against a local HTTP server whose Base
 * address is written to the CurrentUser DevOverrides key as ServerBase, which
 * Constants.ApiServerBases then hands to the reporter. The constructor saves that key before Start
 * writes it, so disposing _registry puts it back. Dispose tears down the server, the registry, the
 * server and temp folders, and the data root only when this class created it. The queuing test
 * stops the server to force queuing and then restarts it on the port it had before; the sample
 * test drives consent through a static hook and a written answer.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Definitions;
using Services.FileSubmission;
using Services.Reputation;
using Services.Utils;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>False-positive reports and sample uploads to the stand-in API server that DevOverrides.ServerBase names.</summary>
    [Collection("registry")]
    public class ReputationTests : IDisposable
    {
        private readonly TestRegistry _registry = new TestRegistry();
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "fennolin-rep-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before any test runs, so Dispose deletes DataTrust.DataRoot() only when it did
        /// not exist beforehand and leaves an existing one alone.
        /// </summary>
        private readonly bool _hadDataRoot = Directory.Exists(DataTrust.DataRoot());
        private StandInServer.Server _server;

        public ReputationTests()
        {
            Directory.CreateDirectory(_temp);
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\DraleRel\DevOverrides");
            Start(0);
        }

        public void Dispose()
        {
            _server.Dispose();
            _registry.Dispose();
            Directory.Delete(_server.DataFolder, true);
            Directory.Delete(_temp, true);
            if (!_hadDataRoot && Directory.Exists(DataTrust.DataRoot())) Directory.Delete(DataTrust.DataRoot(), true);
        }

        private void Start(int port)
        {
            _server = new StandInServer.Server(port, Path.Combine(_temp, "server"));
            // Each call overwrites ServerBase with the newest server's Base, so a restart on the
            // same port keeps the same address.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\DraleRel\DevOverrides")) key.SetValue("ServerBase", _server.Base);
        }

        [Fact]
        public void AFalsePositiveReportIsSentOrQueuedUntilTheServerAnswers()
        {
            // BaseUrls is static, so each test sets it from the override Start has just written.
            FalsePositiveReporter.BaseUrls = Constants.ApiServerBases();
            var now = DateTime.UtcNow;
            // UtcNow reads the captured local `now`, so moving `now` forward later moves the
            // reporter's clock without any real wait.
            var reporter = new FalsePositiveReporter { QueueFile = Path.Combine(_temp, "fp-reports.json"), UtcNow = () => now };
            // The uppercase Md5 and the user folder in Path are there for the checks below, which
            // expect the hash lowercased and the folder replaced by %USERNAME%.
            var detection = new DetectionRef { Name = "Spy.Test", Md5 = new string('A', 32), Path = @"C:\Users\alice\Downloads\tool.exe", Source = "scan" };

            // The server is away: the report waits in the queue and counts as done for the user.
            int port = new Uri(_server.Base).Port;
            // The port is read before the server is disposed so that Start(port) can bring a new
            // one up at the address the reporter already holds.
            _server.Dispose();
            Assert.Equal(FpResult.Queued, reporter.Report(detection, "my own tool", "alice@example.org"));
            // A report with only a Sha256 and an invalid email is still queued; once sent, it
            // carries no Email field at all.
            Assert.Equal(FpResult.Queued, reporter.Report(new DetectionRef { Name = "Spy.Other", Sha256 = new string('b', 64) }, null, "not an email"));
            Assert.Equal(2, reporter.LoadQueue().Count);

            Start(port);
            // Right after the restart nothing goes out; only after the clock moves one hour are
            // both queued reports retried and sent.
            Assert.Equal(0, reporter.RetryQueued());
            now = now.AddHours(1);
            Assert.Equal(2, reporter.RetryQueued());
            Assert.Empty(reporter.LoadQueue());
            // The server keeps each report it receives as one file under fp-reports, so two files
            // mean two separate sends.
            var sent = Directory.GetFiles(Path.Combine(_server.DataFolder, "fp-reports")).Select(File.ReadAllText).ToList();
            Assert.Equal(2, sent.Count);
            var first = sent.Single(t => t.Contains("Spy.Test"));
            // Backslashes are doubled because the report is JSON text.
            Assert.Contains(@"""Path"":""C:\\Users\\%USERNAME%\\Downloads\\tool.exe""", first);
            Assert.Contains(@"""Md5"":""" + new string('a', 32) + @"""", first);
            Assert.Contains(@"""Email"":""alice@example.org""", first);
            Assert.DoesNotContain("Email", sent.Single(t => t.Contains("Spy.Other")));

            // A report the server refuses (no hash to go by) is not kept for another try.
            Assert.Equal(FpResult.Rejected, reporter.Report(new DetectionRef { Name = "Spy.NoHash" }, null, null));
            // A rejected report is dropped instead of queued, so the queue stays empty.
            Assert.Empty(reporter.LoadQueue());
        }

        [Fact]
        public void ASampleIsSentOnceTheOwnerSaysAlwaysAndThatChoiceIsKept()
        {
            string sample = Path.Combine(_temp, "dropper.exe");
            File.WriteAllText(sample, "behaves like ransomware");
            // StateFolder under the temp folder means no saved choice exists, so the first load
            // gives Ask.
            var service = new FileSubmissionService { StateFolder = Path.Combine(_temp, "submissions") };
            Assert.Equal(AutoSendChoice.Ask, service.LoadSettings().Choice);

            string asked = null;
            // AskUser is static; the finally resets it to null so later tests do not call this
            // lambda.
            SubmissionConsent.AskUser = (id, path) => asked = id;
            // While the choice is Ask, a detection only raises the consent request with an id and
            // uploads nothing.
            try { service.OnBehaviorDetection(new SampleCandidate { Path = sample, Detected = true, Reason = "Known spyware (Spy.Dropper)" }); }
            finally { SubmissionConsent.AskUser = null; }
            Assert.NotNull(asked);
            Assert.Empty(_server.Received);

            // The written answer is read back by Tick, which returns it, saves Always as the
            // standing choice and uploads the pending sample as a zip named by its SHA-256.
            Assert.True(SubmissionConsent.WriteAnswer(asked, "always"));
            Assert.Equal("always", new SubmissionConsent(service).Tick());
            Assert.Equal(AutoSendChoice.Always, service.LoadSettings().Choice);
            string sha = AntispywareTests.Sha256(File.ReadAllBytes(sample));
            Assert.True(File.Exists(Path.Combine(_server.DataFolder, "samples", sha + ".zip")));

            // The standing choice sends at once, and the same file never twice.
            var again = service.Submit(new[] { new SampleCandidate { Path = sample } });
            // With Always already set, Submit compares the file's hash with those already sent and
            // reports already-sent rather than uploading again.
            Assert.Equal("already-sent", again.Single().Status);
            // Exactly one request to /api/samples across both steps confirms the second Submit
            // made no upload.
            Assert.Single(_server.Received, r => r.Path == "/api/samples");
        }
    }
}
