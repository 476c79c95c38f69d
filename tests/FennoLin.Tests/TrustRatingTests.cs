/*
 * Tests of trust ratings: how a command line is traced to the file it actually runs, what a
 * missing file is rated, and which unsigned paths the heuristics call Suspicious. Program writes a
 * small file into a test folder and registers it under an App Paths key in HKCU, so a bare program
 * name such as "fltool" resolves to that file. TestRegistry deletes those keys on Dispose, and the
 * folder is removed if it was made.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Services.TrustRating;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>Trust ratings of files and command lines made here, programs found through App Paths keys under HKCU.</summary>
    [Collection("registry")]
    public class TrustRatingTests : IDisposable
    {
        /// <summary>
        /// Ends with a backslash so a program name can be appended directly.
        /// </summary>
        private const string AppPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";
        private readonly TestRegistry _registry = new TestRegistry();
        /// <summary>
        /// The folder is created only by Program, so Dispose checks that it exists before deleting
        /// it.
        /// </summary>
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "fennolin-trust-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            _registry.Dispose();
            if (Directory.Exists(_temp)) Directory.Delete(_temp, true);
        }

        /// <summary>A program file, found by its name through its App Paths key.</summary>
        private string Program(string name)
        {
            string path = Path.Combine(_temp, name);
            Directory.CreateDirectory(_temp);
            File.WriteAllText(path, "MZ");
            // The App Paths default value is the program's path, in quotes.
            using (var key = _registry.Create(RegistryHive.CurrentUser, AppPaths + name)) key.SetValue("", "\"" + path + "\"");
            return path;
        }

        [Fact]
        public void ACommandLineIsRatedByTheFileItRuns()
        {
            string tool = Program("fltool.exe"), host = Program("rundll32.exe"), cmd = Program("cmd.exe");
            string dll = Program("payload.dll"), script = Program("start.bat");

            // The arguments after the program are ignored when finding its file.
            Assert.Equal(tool, TrustRatingService.TargetOf("fltool.exe /quiet --now"));
            // A name given without ".exe" is still found through the App Paths key.
            Assert.Equal(tool, TrustRatingService.TargetOf("fltool /quiet"));
            // A host is not what runs: rundll32 runs the library it is given.
            Assert.Equal(dll, TrustRatingService.TargetOf("rundll32.exe " + dll + ",StartW 1"));
            // A cmd /c line gives two targets: cmd itself and the script it runs.
            Assert.Equal(new[] { cmd, script }, TargetResolver.LaunchTargets("cmd.exe /c \"" + script + "\""));
            // A program that is neither registered nor on disk has no target.
            Assert.Null(TrustRatingService.TargetOf("fennolin-nowhere.exe /x"));

            var none = TrustRatingService.RateCommandLine("fennolin-nowhere.exe /x");
            Assert.Equal(TrustLevel.Unknown, none.Level);
            // A command line whose program cannot be found is rated Unknown with this reason.
            Assert.Equal("target file not found", none.Reason);
            Assert.Equal("File not found", TrustRatingService.GetTrustRating(Path.Combine(_temp, "gone.exe")).Publisher);
            // The signature check is WinVerifyTrust, which Mono lacks: a file that is there ends at it.
            Assert.Equal("Couldn't check", TrustRatingService.RateCommandLine("fltool.exe /quiet").Publisher);
        }

        [Theory]
        [InlineData(@"C:\Users\a\AppData\Local\Temp\setup.exe", TrustLevel.Suspicious, "Unsigned, runs from a Temp folder")]
        [InlineData(@"C:\Users\a\AppData\Roaming\Helper\helper.exe", TrustLevel.Suspicious, "Unsigned, runs from AppData")]
        [InlineData(@"C:\Users\a\AppData\Roaming\Discord\update.exe", TrustLevel.Caution, "Unsigned")]
        [InlineData(@"C:\Tools\xkcdvbnm.exe", TrustLevel.Suspicious, "Unsigned, random-looking name")]
        [InlineData(@"C:\Program Files\Editor\editor.exe", TrustLevel.Caution, "Unsigned")]
        public void AnUnsignedFileIsSuspiciousOnlyForWhereItRunsOrItsName(string path, TrustLevel level, string reason)
        {
            // The paths are Windows paths that do not exist here. Only the path text is judged,
            // and every row expects the publisher "Unsigned".
            var r = TrustRatingService.CheckHeuristics(path);
            Assert.Equal(level, r.Level);
            Assert.Equal("Unsigned", r.Publisher);
            Assert.Equal(reason, r.Reason);
        }
    }
}
