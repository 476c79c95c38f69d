/*
 * Tests the rules and parsers behind the health features, each fed hand-made readings instead of
 * live hardware. Covered are PC health grading and verdict order, memory advice, disk scoring and
 * the disk monitor's change tracking, the usage log and last-used decision, and game frame
 * statistics and stutter causes. Also covered are Windows repair progress, crash and sfc
 * interpretation, and reading deleted NTFS files. Each instance gets its own temporary folder for
 * the files the monitor and usage log write; the constructor creates it and Dispose deletes it
 * with its contents. MftRecord builds a minimal 1024-byte NTFS file record that ParseFile reads
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Services.DiskHealth;
using Services.FileRecovery;
using Services.GameReport;
using Services.PcHealth;
using Services.Usage;
using Services.WindowsRepair;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>PC health, disk health, usage log, game report, Windows repair and cleanup, file recovery.</summary>
    [Collection("registry")]
    public class HealthTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "fennolin-health-" + Guid.NewGuid().ToString("N"));

        public HealthTests() { Directory.CreateDirectory(_root); }

        public void Dispose() { Directory.Delete(_root, true); }

        [Fact]
        public void PcHealthGradesReadingsAndPutsBadCardsFirstInTheVerdict()
        {
            // 85 grades Warn, 40 GiB free of 1000 GiB (4%) grades Bad, and 10 grades Good.
            var memory = PcHealthRules.Memory(85);
            var storage = PcHealthRules.Storage(1000L << 30, 40L << 30);
            var cpu = PcHealthRules.Processor(10);
            Assert.Equal(new[] { HealthLevel.Warn, HealthLevel.Bad, HealthLevel.Good }, new[] { memory.Level, storage.Level, cpu.Level });

            // The trailing null card is ignored by the verdict.
            var verdict = PcHealthRules.BuildVerdict(new[] { memory, storage, cpu, null });
            Assert.False(verdict.AllGood);
            // Bad cards lead, so the storage phrase must appear in Rest before the memory phrase;
            // the second argument prints Rest on failure.
            Assert.True(verdict.Rest.IndexOf(storage.Phrase.Substring(1)) < verdict.Rest.IndexOf(memory.Phrase.Substring(1)), verdict.Rest);
            Assert.True(PcHealthRules.BuildVerdict(new[] { cpu }).AllGood);
            // With no reading the level is Unknown.
            Assert.Equal(HealthLevel.Unknown, PcHealthRules.Memory(null).Level);
        }

        [Fact]
        public void MoreMemoryIsAdvisedOnlyAfterSevenHighDaysOnASmallPc()
        {
            var today = new DateTime(2026, 3, 10);
            // Seven consecutive days ending today, each with one timestamp at 09:00.
            var week = Enumerable.Range(0, 7).Select(i => today.AddDays(-i).AddHours(9)).ToList();
            // With 8 GiB, seven such days get advice. 16 GiB does not, and neither does 8 GiB once
            // yesterday is taken out and the run is broken.
            Assert.True(PcHealthRules.NeedsMoreMemory(week, today, 8L << 30));
            Assert.False(PcHealthRules.NeedsMoreMemory(week, today, 16L << 30));
            Assert.False(PcHealthRules.NeedsMoreMemory(week.Where(d => d.Date != today.AddDays(-1)), today, 8L << 30));
        }

        [Theory]
        [InlineData(true, 20, 10L, 1L, null, DiskVerdict.Caution, 52)]
        [InlineData(false, null, 0L, 0L, 2, DiskVerdict.Bad, 30)]
        [InlineData(false, null, 1L, 0L, 0, DiskVerdict.Caution, 84)]
        [InlineData(true, 10, 0L, 0L, 0, DiskVerdict.Good, 90)]
        public void DiskHealthTurnsReadingsIntoHealthAndVerdict(bool ssd, int? wear, long reallocated, long pending, int? windowsHealth, DiskVerdict verdict, int health)
        {
            // The rows are as follows. A 20%-worn SSD with 10 reallocated and 1 pending is Caution
            // at 52. A Windows health value of 2 is Bad at 30. One reallocated sector alone is
            // Caution at 84. A 10%-worn clean SSD is Good at 90.
            var report = DiskHealthService.Assess(new DiskReading
            {
                Model = "Disk 500GB", IsSsd = ssd, WearPercent = wear, Reallocated = reallocated, Pending = pending,
                WindowsHealth = windowsHealth, Letters = new List<string> { "C:" }
            });
            Assert.Equal(verdict, report.Verdict);
            Assert.Equal(health, report.HealthPercent);
            // Any verdict but Good marks the line as a warning.
            Assert.Equal(verdict != DiskVerdict.Good, report.LineIsWarning);
        }

        [Fact]
        public void DiskHealthMonitorSpeaksOncePerChangeForTheWorseAndKeepsTheVerdicts()
        {
            var verdict = DiskVerdict.Caution;
            // Check returns two fixed reports: a Caution disk with serial S1, and a USB disk
            // NotAvailable. The verdict local is captured, so changing it changes the next check.
            var monitor = new DiskHealthMonitor
            {
                StateFile = Path.Combine(_root, "diskhealth.json"),
                Check = () => new List<DiskReport> { new DiskReport { Verdict = verdict, Reading = new DiskReading { Serial = "S1", Model = "M" } },
                                                     new DiskReport { Verdict = DiskVerdict.NotAvailable, Reading = new DiskReading { IsUsb = true } } }
            };
            // The first daily check speaks once, for the Caution disk; the USB disk's NotAvailable
            // is not reported.
            Assert.Single(monitor.DailyCheck());
            // A second call with nothing changed reports nothing.
            Assert.Empty(monitor.DailyCheck());
            List<DiskReport> worse;
            // CheckNow hands back the disks that got worse; Caution is unchanged, so the list is
            // empty.
            monitor.CheckNow(out worse);
            Assert.Empty(worse);
            verdict = DiskVerdict.Bad;
            // force runs the daily check again despite the earlier one, and the move to Bad is
            // reported.
            Assert.Single(monitor.DailyCheck(force: true));
            // Verdicts are kept in the state file keyed by serial and model joined with a bar.
            Assert.Equal(DiskVerdict.Bad, monitor.Load().Verdicts["S1|M"]);
        }

        [Fact]
        public void TheUsageLogRecordsRunsThatLastUsedReadsBack()
        {
            var path = Path.Combine(_root, "usage-log.json");
            var now = DateTime.UtcNow;
            // A null path in the list is tolerated; runs three days apart count as two watched
            // days.
            UsageLog.Record(new[] { @"C:\Apps\Tool.exe", null }, now.AddDays(-3), path);
            UsageLog.Record(new[] { @"C:\Apps\Other.exe" }, now, path);

            var log = UsageLog.Load(path);
            Assert.Equal(2, log.WatchedDays);
            var sources = new LastUsedSources { Log = log };
            // The lookup path differs in case from the recorded one and still finds the log entry.
            var result = sources.Decide(sources.For(@"c:\apps\TOOL.exe", false));
            Assert.Equal(LastUsedRules.SrcLog, result.Source);
            // The result is in local time, compared within one second.
            Assert.Equal(now.AddDays(-3).ToLocalTime(), result.At.Value, TimeSpan.FromSeconds(1));
            // Three days ago is well inside sixty days, so the program is not unused.
            Assert.False(result.Unused60);
        }

        [Fact]
        public void LastUsedCallsAProgramUnusedOnlyWhenASourceCoversSixtyDays()
        {
            var now = new DateTime(2026, 6, 1);
            // Prefetch 90 days back counts as unused. A log covering only 5 days since ten days
            // ago cannot show sixty idle days. A program starting with Windows is unknown, and one
            // running now is sourced as running.
            Assert.True(LastUsedRules.Decide(new LastUsedInputs { PrefetchLast = now.AddDays(-90) }, now).Unused60);
            Assert.False(LastUsedRules.Decide(new LastUsedInputs { LogLast = now.AddDays(-90), LogDays = 5, LogFirstDay = now.AddDays(-10) }, now).Unused60);
            Assert.True(LastUsedRules.Decide(new LastUsedInputs { StartsWithWindows = true, PrefetchLast = now.AddDays(-90) }, now).IsUnknown);
            Assert.Equal(LastUsedRules.SrcRunning, LastUsedRules.Decide(new LastUsedInputs { RunningNow = true, PrefetchLast = now }, now).Source);
        }

        [Fact]
        public void AGameSessionIsSummarisedIntoFrameFiguresAndStutterCauses()
        {
            // 198 frames of 10 ms plus 60 and 100 ms make 2140 ms for 200 frames, about 93.46 fps.
            // The worst two frames average 80 ms, giving 12.5 fps. Against the 10 ms median, only
            // the last two frames are stutters.
            var frames = Enumerable.Repeat(10.0, 198).Concat(new[] { 60.0, 100.0 }).ToList();
            Assert.Equal(200 * 1000.0 / 2140, FrameStats.AverageFps(frames), 6);
            Assert.Equal(1000.0 / 80, FrameStats.OnePercentLowFps(frames), 6);
            Assert.Equal(new[] { 198, 199 }, FrameStats.Stutters(frames, FrameStats.Median(frames)));

            var start = new DateTime(2026, 1, 1, 20, 0, 0);
            var secs = Enumerable.Range(0, 20).Select(i => new SessionSecond { Time = start.AddSeconds(i), Fps = 100 }).ToList();
            // Seconds 5 to 7 drop to 40 fps with indexer.exe at 30% CPU; second 9 drops once with
            // once.exe at 90%.
            foreach (var i in new[] { 5, 6, 7 }) { secs[i].Fps = 40; secs[i].TopOtherProgram = "indexer.exe"; secs[i].TopOtherCpu = 30; }
            secs[9].Fps = 50; secs[9].TopOtherProgram = "once.exe"; secs[9].TopOtherCpu = 90;
            // Only the program behind the repeated dip is named; the single-second dip is not.
            var cause = Assert.Single(StutterCauses.Find(secs));
            Assert.Equal("program-cpu", cause.Kind);
            Assert.Equal("indexer.exe", cause.Program);
            // Cut to the first nine seconds, the same three-second dip yields no cause.
            Assert.Empty(StutterCauses.Find(secs.Take(9).ToList()));

            // An executable under steamapps\common counts as a game and its crash handler does
            // not; the folder after common is the game name.
            Assert.True(GameDetect.IsGamePath(@"D:\Lib\steamapps\common\MyGame\bin\game.exe"));
            Assert.False(GameDetect.IsGamePath(@"D:\Lib\steamapps\common\MyGame\UnityCrashHandler64.exe"));
            // The slash keeps the file name apart on this machine too.
            Assert.False(GameDetect.IsGamePath(@"C:\Games\Tools/chrome.exe"));
            Assert.Equal("MyGame", GameDetect.GameName(@"D:\Lib\steamapps\common\MyGame\bin\game.exe"));
        }

        [Fact]
        public void WindowsRepairRunsItsStepsInOrderWithProgress()
        {
            var seen = new List<string>();
            // Here the run ends at the disk step, which needs the Windows system drive.
            var ex = Assert.Throws<AggregateException>(() => new WindowsRepairService(null).RunAsync(p => seen.Add(string.Join(",", p.Select(s => s.State))), CancellationToken.None).Result);
            Assert.IsType<ArgumentException>(ex.InnerException);
            Assert.Equal(7, seen.Count);
            // Even reports show steps 0 to 3 starting in turn, so the seven reports are four
            // starts and the three results between them.
            for (int i = 0; i < 4; i++) Assert.Equal("Running", seen[2 * i].Split(',')[i]);
            // No restore point and no sfc on this machine.
            Assert.StartsWith("Skipped,Failed,", seen[5]);
        }

        [Fact]
        public void RecentCrashesAreToldInPlainWords()
        {
            var when = new DateTime(2026, 2, 1);
            // Event 1000 with the program name first and a module path last is an app crash told
            // by the program's name.
            var crash = WindowsRepairService.Describe(1000, "Application Error", new[] { "editor.exe", "", "", "", "", "", "", "", "", "", @"C:\App\gfx.dll" }, when);
            Assert.Equal("App crash", crash.Kind);
            Assert.Contains("editor", crash.PlainEnglish);
            // For 1001, the stop code inside the second text is turned into its name.
            var stop = WindowsRepairService.Describe(1001, "BugCheck", new[] { "x", "code 0x000000EA here" }, when);
            Assert.Equal("Blue screen", stop.Kind);
            Assert.Equal("THREAD_STUCK_IN_DEVICE_DRIVER", stop.What);
            Assert.Equal("Explorer restarted", WindowsRepairService.Describe(1002, "Application Hang", new[] { "Explorer.EXE" }, when).Kind);
        }

        [Theory]
        [InlineData("Windows Resource Protection did not find any\r\n integrity violations.", 0, RepairStepState.NothingToFix)]
        [InlineData("found corrupt files and successfully repaired them", 0, RepairStepState.Fixed)]
        [InlineData("There is a system repair pending", 0, RepairStepState.Failed)]
        [InlineData("", 0, RepairStepState.Done)]
        [InlineData("", 5, RepairStepState.Failed)]
        public void SfcOutputDecidesTheStepResult(string output, int exitCode, RepairStepState state)
        {
            // Item1 is the step state. With empty output the exit code decides: 0 gives Done and 5
            // gives Failed.
            Assert.Equal(state, WindowsRepairService.InterpretSfc(output, exitCode).Item1);
        }

        /// <summary>An MFT record with a long file name and a non-resident data attribute of two runs.</summary>
        private static byte[] MftRecord(string name, long size)
        {
            // Offset 20 of the record header holds where the first attribute starts, here 56.
            var rec = new byte[1024];
            BitConverter.GetBytes((ushort)56).CopyTo(rec, 20);
            int off = 56;
            // $FILE_NAME, resident, value at +24: parent reference 5, name length, namespace 1, name.
            int valueLen = 66 + name.Length * 2, attrLen = (24 + valueLen + 7) & ~7;
            BitConverter.GetBytes(0x30u).CopyTo(rec, off);
            BitConverter.GetBytes(attrLen).CopyTo(rec, off + 4);
            BitConverter.GetBytes((ushort)24).CopyTo(rec, off + 20);
            BitConverter.GetBytes(5L).CopyTo(rec, off + 24);
            // Name length sits at +64 of the value and namespace at +65, with the UTF-16 name from
            // +66.
            rec[off + 24 + 64] = (byte)name.Length;
            rec[off + 24 + 65] = 1;
            Encoding.Unicode.GetBytes(name).CopyTo(rec, off + 24 + 66);
            off += attrLen;
            // $DATA, non-resident: runs at +64: 4 clusters at 100, then 2 clusters 16 back (at 84).
            BitConverter.GetBytes(0x80u).CopyTo(rec, off);
            BitConverter.GetBytes(80).CopyTo(rec, off + 4);
            // Byte 8 set to 1 marks the attribute non-resident; the run-list offset goes at +32
            // and the data size at +48.
            rec[off + 8] = 1;
            BitConverter.GetBytes((ushort)64).CopyTo(rec, off + 32);
            BitConverter.GetBytes(size).CopyTo(rec, off + 48);
            // Each 0x11 header means a one-byte length, then a one-byte offset. 0xF0 read as
            // signed is -16, relative to the previous run's start, and 0 ends the list.
            new byte[] { 0x11, 4, 100, 0x11, 2, 0xF0, 0 }.CopyTo(rec, off + 64);
            off += 80;
            // 0xFFFFFFFF after the last attribute ends the attribute list.
            BitConverter.GetBytes(0xFFFFFFFFu).CopyTo(rec, off);
            return rec;
        }

        [Fact]
        public void ADeletedFileIsReadFromItsMftRecordAndRatedByItsClusters()
        {
            long parent;
            // 42 is passed as the record number; the parent comes back through the out argument.
            var file = NtfsRecoveryService.ParseFile(MftRecord("report.docx", 20000), 42, out parent);
            Assert.Equal("report.docx", file.Name);
            Assert.Equal(5, parent);
            Assert.Equal(20000, file.Size);
            Assert.Equal(new[] { "100:4", "84:2" }, file.Runs.Select(r => r.Lcn + ":" + r.Clusters));

            Assert.Equal(RecoveryChance.Excellent, NtfsRecoveryService.Rate(file, c => false));
            // Cluster 85 lies in the second run (84 and 85), so one cluster in use makes recovery
            // partial. None in use rates excellent, and all in use rates overwritten.
            Assert.Equal(RecoveryChance.Partial, NtfsRecoveryService.Rate(file, c => c == 85));
            Assert.Equal(RecoveryChance.Overwritten, NtfsRecoveryService.Rate(file, c => true));
        }
    }
}
