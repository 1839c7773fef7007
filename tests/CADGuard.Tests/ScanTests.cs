/*
 * Tests the scan pipeline from raw change-journal data to a direct recheck.
 * UsnRecordParser.ParseBlock reads a buffer of USN_RECORD_V2 entries. FrnPathResolver turns file
 * reference numbers into paths through registered parent directories. ScanPlanner chooses between
 * incremental and full scans from a saved journal position. ScanNameList decides which file names
 * count, and Recheck scans chosen folders directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CADGuard.Core;
using Xunit;

namespace CADGuard.Tests
{
    public class ScanTests : TempFolderTest
    {
        /// <summary>A USN_RECORD_V2 as FSCTL_ENUM_USN_DATA returns it, padded to 8 bytes.</summary>
        private static byte[] RecordV2(ulong frn, ulong parent, long usn, uint attributes, string name)
        {
            var nameBytes = Encoding.Unicode.GetBytes(name);
            // The length rounds the header plus the UTF-16 name up to a multiple of 8; for a
            // header of H bytes and the 16-byte name acad.fas it is (H+16+7)/8*8.
            var record = new byte[(UsnRecordParser.V2HeaderSize + nameBytes.Length + 7) / 8 * 8];
            BitConverter.GetBytes((uint)record.Length).CopyTo(record, 0);
            // Fields go at the standard offsets: version at 4, file reference at 8, parent at 16,
            // USN at 24, reason at 40, attributes at 52, name length and name offset at 56 and 58,
            // and the name at 60.
            BitConverter.GetBytes((ushort)2).CopyTo(record, 4);
            BitConverter.GetBytes(frn).CopyTo(record, 8);
            BitConverter.GetBytes(parent).CopyTo(record, 16);
            BitConverter.GetBytes(usn).CopyTo(record, 24);
            BitConverter.GetBytes(0x100u).CopyTo(record, 40);
            // 0x10 marks a directory and 0x20 an archived file; this is the value IsDirectory
            // reads.
            BitConverter.GetBytes(attributes).CopyTo(record, 52);
            BitConverter.GetBytes((ushort)nameBytes.Length).CopyTo(record, 56);
            BitConverter.GetBytes((ushort)UsnRecordParser.V2HeaderSize).CopyTo(record, 58);
            nameBytes.CopyTo(record, 60);
            return record;
        }

        [Fact]
        public void ParseBlockReadsRecordsAndCountsBadOnes()
        {
            var bad = RecordV2(9, 5, 30, 0, "bad.fas");
            // An odd name length of 7 cannot hold whole UTF-16 characters, so this record must be
            // skipped.
            BitConverter.GetBytes((ushort)7).CopyTo(bad, 56);
            // A block starts with the 8-byte next USN (4242 here), then the records; the four
            // trailing zero bytes are too short for a record and make the second skipped count.
            var block = BitConverter.GetBytes(4242L)
                .Concat(RecordV2(0x0001000000000020, 5, 10, 0x10, "FAS"))
                .Concat(RecordV2(0x0001000000000021, 0x0001000000000020, 20, 0x20, "acad.fas"))
                .Concat(bad).Concat(new byte[4]).ToArray();

            var records = UsnRecordParser.ParseBlock(block, block.Length, out var nextUsn, out var skipped);

            Assert.Equal(4242, nextUsn);
            Assert.Equal(2, skipped);
            Assert.True(records[0].IsDirectory);
            Assert.Equal("acad.fas", records[1].Name);
            Assert.Equal(0x0001000000000020ul, records[1].ParentRef);
            Assert.Equal(20, records[1].Usn);
            Assert.False(records[1].IsDirectory);
        }

        [Fact]
        public void PlannerRescansWheneverTheSavedJournalPositionCannotBeTrusted()
        {
            // A scan is incremental only when the journal id matches and the saved USN lies within
            // FirstUsn..NextUsn, both ends included: 100 and 500 pass, 99 and 501 do not.
            var journal = new UsnJournalInfo { JournalId = 7, FirstUsn = 100, NextUsn = 500 };
            Assert.Equal(IncrementalPlan.Incremental, ScanPlanner.Decide(7, 100, journal));
            Assert.Equal(IncrementalPlan.Incremental, ScanPlanner.Decide(7, 500, journal));
            Assert.Equal(IncrementalPlan.FullRescan, ScanPlanner.Decide(8, 200, journal));
            Assert.Equal(IncrementalPlan.FullRescan, ScanPlanner.Decide(7, 99, journal));
            Assert.Equal(IncrementalPlan.FullRescan, ScanPlanner.Decide(7, 501, journal));
            // No journal info means a full rescan.
            Assert.Equal(IncrementalPlan.FullRescan, ScanPlanner.Decide(7, 200, null));
        }

        [Fact]
        public void ResolverRebuildsPathsAndMarksBrokenChains()
        {
            var dirs = new FrnPathResolver();
            // FRN 5 with a sequence in its high 16 bits is the volume root, so a chain ending
            // there stops at the drive letter.
            dirs.AddDirectory(0x20, 0x0005000000000005, "AUTOCAD");
            dirs.AddDirectory(0x21, 0x20, "FAS");
            // Two directories naming each other as parent form a cycle the resolver must cut.
            dirs.AddDirectory(0x30, 0x31, "loop");
            dirs.AddDirectory(0x31, 0x30, "loop");
            Assert.Equal("E:\\AUTOCAD\\FAS\\x.fas", dirs.Resolve('E', 0x21, "x.fas"));
            // An unknown FRN becomes a <<FRN:hex>> segment instead of failing the whole path.
            Assert.Equal("E:\\<<FRN:99>>\\x.fas", dirs.Resolve('E', 0x99, "x.fas"));
            // The cycle is cut at MaxDepth directory segments, which with the file name gives
            // MaxDepth + 1 backslashes.
            Assert.Equal(FrnPathResolver.MaxDepth + 1, dirs.Resolve('E', 0x30, "x.fas").Split('\\').Length - 1);
            // Adding an FRN again replaces its parent and name, so the path follows the move.
            dirs.AddDirectory(0x21, 0x0009000000000005, "MOVED");
            Assert.Equal("E:\\MOVED\\x.fas", dirs.Resolve('E', 0x21, "x.fas"));
        }

        [Fact]
        public void NameListMatchesScriptsNeverDrawingsAndFallsBackToBuiltIn()
        {
            // Built-in names match ignoring case and only by whole name: acad.lsp.txt and any .dwg
            // do not match.
            var names = ScanNameList.BuiltIn();
            Assert.True(names.Matches("ACAD.FAS"));
            Assert.True(names.Matches("other.MNL"));
            Assert.False(names.Matches("acad.dwg"));
            Assert.False(names.Matches("acad.lsp.txt"));

            // Comment lines are skipped. A drawing pattern, a drive path, a drawing name and *.*
            // are each refused with a warning, four in all, leaving only x.lsp and *.vlx.
            var custom = ScanNameList.LoadOrDefault(Write("scan-names.txt", "# list\nx.lsp\n*.vlx\n*.dwg\nC:\\acad.fas\nacad.dwg\n*.*\n"));
            Assert.Equal(new[] { "x.lsp", "*.vlx" }, custom.Entries);
            Assert.Equal(4, custom.Warnings.Count);
            Assert.True(custom.Matches("any.vlx"));
            // A loaded list replaces the built-in one rather than adding to it.
            Assert.False(custom.Matches("acad.fas"));

            // A missing file falls back to the built-in defaults with one warning.
            var fallback = ScanNameList.LoadOrDefault(Path.Combine(Root, "missing.txt"));
            Assert.Equal(ScanNameList.BuiltInDefaults, fallback.Entries);
            Assert.Contains("清单文件不存在", Assert.Single(fallback.Warnings));
        }

        [Fact]
        public void RecheckFindsResidualsAndConfirmedScriptsInHotspots()
        {
            var hot = Path.Combine(Root, "hot");
            Write("hot/beifen.bak", "x");
            Write("hot/acad.lsp", "(vl-file-copy a \"acaddoc.fas\")");
            Write("hot/acad.mnl", "(princ)");
            Write("hot/readme.txt", "beifen.bak");
            Write("cold/bankup.bak", "x");

            // The input lists the same folder twice (once with a trailing slash), a network share
            // and a missing folder. The test expects exactly two hits, no warnings, and nothing
            // from the unlisted cold folder.
            var result = Recheck.Run(new[] { hot, hot + "/", "\\\\server\\share", Path.Combine(Root, "gone") });

            Assert.Equal(new[] { "acad.lsp", "beifen.bak" }, result.Hits.Select(h => Path.GetFileName(h.Path)).OrderBy(n => n));
            // acad.mnl with a plain princ, and readme.txt that only mentions a residual name, are
            // not hits.
            Assert.All(result.Hits, h => Assert.True(h.ContentConfirmed));
            Assert.Empty(result.Warnings);
        }
    }
}
