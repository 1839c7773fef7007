/*
 * Tests the state the app persists between runs. HistoryStore appends entries to a capped JSON
 * file and reads them back newest first, with helpers for the latest clean and for hotspots.
 * SettingsStore and ScanStateStore load and save their files, and ScanStateStore also hands out
 * per-volume leases. BootRecheck registers and checks a startup command line. Each damaged file
 * tested here yields defaults, an empty list or null rather than an exception.
 */
using System;
using System.IO;
using System.Linq;
using CADGuard.Core;
using Xunit;

namespace CADGuard.Tests
{
    public class StoreTests : TempFolderTest
    {
        [Fact]
        public void HistoryKeepsNewestFirstAndFeedsHotspots()
        {
            var path = Path.Combine(Root, "h", "history.json");
            // A history file that does not exist yet reads without a warning.
            Assert.Null(HistoryStore.ReadFrom(path).Warning);
            HistoryStore.AppendTo(path, new HistoryEntry(DateTime.UtcNow.AddHours(-1), HistoryEntry.KindClean, new[] { "C" }, 1,
                new[] { new HistoryItem("acad.lsp", "C:\\a\\acad.lsp") }, new[] { "C:\\a\\acad.lsp" }, 0, new[] { "C:\\a" }, 3));
            HistoryStore.AppendTo(path, new HistoryEntry(DateTime.UtcNow, HistoryEntry.KindRecheck, null, 0, null, null, 2, new[] { "C:\\b", "c:\\A" }, 1));

            var read = HistoryStore.ReadFrom(path);
            Assert.Null(read.Warning);
            // Entries come back newest first, although the clean entry was appended first.
            Assert.Equal(new[] { HistoryEntry.KindRecheck, HistoryEntry.KindClean }, read.Entries.Select(e => e.Kind));
            Assert.Equal("C:\\a\\acad.lsp", HistoryStore.LatestClean(read.Entries).Items[0].OriginalPath);
            // Only the recheck's folders come back, in their own order and spelling; the clean
            // entry's C:\a, equal to c:\A ignoring case, does not appear.
            Assert.Equal(new[] { "C:\\b", "c:\\A" }, HistoryStore.CollectHotspots(read.Entries, 500));
        }

        [Fact]
        public void HistoryAppendDropsOldestEntriesSoTheFileStaysReadable()
        {
            var path = Path.Combine(Root, "history.json");
            // 500 long hotspot paths make each entry large, so the read cap is reached with fewer
            // entries.
            var hotspots = Enumerable.Range(0, 500).Select(i => "D:\\设计院\\2026 项目图纸\\住宅楼 " + i + "\\结构\\标准层平面图\\" + new string('x', 80)).ToList();
            HistoryStore.AppendTo(path, new HistoryEntry(DateTime.UtcNow.AddDays(-1), HistoryEntry.KindClean, new[] { "D" }, 0, null, null, 0, hotspots, 1));
            const string prefix = "{\"schema\":1,\"entries\":[";
            var one = File.ReadAllText(path);
            // Cuts the wrapper off the one-entry file to get that entry's exact JSON.
            var entry = one.Substring(prefix.Length, one.Length - prefix.Length - "]}".Length);
            // As many of these entries as stay just under the 8 MiB read cap, written as appends leave them.
            var count = (8 * 1024 * 1024 - 100) / (System.Text.Encoding.UTF8.GetByteCount(entry) + 1);
            // Each entry adds its bytes plus one comma, so count = (8 MiB − 100) / (entry bytes +
            // 1), and the file is rewritten by hand at that size.
            File.WriteAllText(path, prefix + string.Join(",", Enumerable.Repeat(entry, count)) + "]}");

            // Appending to a full file must drop the oldest entry: the count stays the same and
            // the new recheck comes first.
            HistoryStore.AppendTo(path, new HistoryEntry(DateTime.UtcNow, HistoryEntry.KindRecheck, null, 0, null, null, 1, hotspots, 1));
            var read = HistoryStore.ReadFrom(path);
            Assert.Null(read.Warning);
            Assert.Equal(count, read.Entries.Count);
            Assert.Equal(HistoryEntry.KindRecheck, read.Entries[0].Kind);
        }

        [Theory]
        [InlineData("{\"schema\":2,\"entries\":[]}")]
        [InlineData("{\"schema\":1,\"entries\":[],\"x\":1}")]
        [InlineData("not json")]
        public void BadHistoryGivesEmptyListAndWarning(string content)
        {
            // The rows are a newer schema, an unknown key and text that is not JSON; each reads as
            // an empty list with a warning saying the round proceeds as if there were no records.
            var read = HistoryStore.ReadFrom(Write("history.json", content));
            Assert.Empty(read.Entries);
            Assert.Contains("本轮按无记录处理", read.Warning);
        }

        [Fact]
        public void SettingsRoundTripAndFallBackToDefaults()
        {
            var path = Path.Combine(Root, "s", "settings.json");
            // A missing settings file gives the defaults, reminders on and boot recheck off,
            // without a warning.
            var missing = SettingsStore.LoadFrom(path);
            Assert.True(missing.Settings.RemindOnReappear);
            Assert.False(missing.Settings.BootRecheck);
            Assert.Null(missing.Warning);

            // The constructor order is RemindOnReappear then BootRecheck, as the loads below
            // confirm.
            SettingsStore.SaveTo(path, new GuardSettings(false, true));
            var saved = SettingsStore.LoadFrom(path);
            Assert.False(saved.Settings.RemindOnReappear);
            Assert.True(saved.Settings.BootRecheck);
            Assert.Null(saved.Warning);

            // One field of the wrong type discards the whole file: bootRecheck true is ignored
            // too, and the defaults return with a warning.
            File.WriteAllText(path, "{\"schema\":1,\"remindOnReappear\":\"no\",\"bootRecheck\":true}");
            var invalid = SettingsStore.LoadFrom(path);
            Assert.True(invalid.Settings.RemindOnReappear);
            Assert.False(invalid.Settings.BootRecheck);
            Assert.NotNull(invalid.Warning);
        }

        [Fact]
        public void ScanStateCommitsLoadsAndRejectsTampering()
        {
            var store = new ScanStateStore(Path.Combine(Root, "state"));
            var state = new ScanVolumeState { Volume = "E", VolumeSerial = 0xA1B2C3D4, JournalId = 0x01D0000000000042, NextUsn = 4096, TimestampUtc = DateTime.UtcNow };
            // A quoted path, a \\?\ prefix, a full 64-bit FRN and the Missing flag check that the
            // format round-trips exactly.
            state.Hits.Add(new ScanHit { Path = "E:\\a \"q\"\\acad.fas", Name = "acad.fas", Frn = 0x0005000000001234, Source = "full", Missing = true });
            state.Hits.Add(new ScanHit { Path = "\\\\?\\E:\\b\\acad.lsp", Name = "acad.lsp", Frn = 7, Source = "incremental" });
            var path = store.Commit(state);

            var loaded = store.TryLoad('E');
            Assert.Equal(0xA1B2C3D4u, loaded.VolumeSerial);
            Assert.Equal(state.JournalId, loaded.JournalId);
            Assert.Equal(4096, loaded.NextUsn);
            Assert.Equal(state.Hits.Select(h => h.Path), loaded.Hits.Select(h => h.Path));
            var hit = loaded.Hits[0];
            Assert.Equal(0x0005000000001234ul, hit.Frn);
            Assert.True(hit.Missing);
            // Commit leaves no .tmp files behind in the state folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(Root, "state"), "*.tmp"));

            // Editing one value in the committed file makes TryLoad return null, as does a volume
            // with no saved state.
            File.WriteAllText(path, File.ReadAllText(path).Replace("4096", "9999"));
            Assert.Null(store.TryLoad('E'));
            Assert.Null(store.TryLoad('F'));
        }

        [Fact]
        public void VolumeLeaseRefusesASecondHolder()
        {
            var store = new ScanStateStore(Root);
            // A second lease on the same volume throws IOException while the first is held; after
            // Dispose the lease can be taken again.
            using (store.AcquireVolumeLease('C'))
                Assert.Throws<IOException>(() => store.AcquireVolumeLease('C'));
            store.AcquireVolumeLease('C').Dispose();
        }

        [Fact]
        public void BootRecheckEnablesOnlyThisExactCommandLine()
        {
            const string exe = "C:/Tools/CADGuard/CADGuard.exe";
            // The finally block clears the registration even when an assertion fails, so a run
            // does not leave boot recheck enabled.
            try
            {
                BootRecheck.Enable(exe);
                Assert.True(BootRecheck.IsEnabled(exe));
                // IsEnabled compares the whole registered command, so the same file name in
                // another folder does not count.
                Assert.False(BootRecheck.IsEnabled("C:/Other/CADGuard.exe"));
                BootRecheck.Disable();
                Assert.False(BootRecheck.IsEnabled(exe));
            }
            finally { BootRecheck.Disable(); }
        }

        /// <summary>
        /// The rows are an empty path, a network share, a drive-relative path and a non-exe;
        /// BuildCommandLine refuses each with ArgumentException.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("\\\\server\\share\\CADGuard.exe")]
        [InlineData("C:CADGuard.exe")]
        [InlineData("C:/Tools/CADGuard.bat")]
        public void BootRecheckRejectsPathsThatAreNotLocalExes(string path)
        {
            Assert.Throws<ArgumentException>(() => BootRecheck.BuildCommandLine(path));
        }
    }
}
