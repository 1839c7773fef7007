/*
 * Checks the review layer that runs after detection. FileReviewClassifier.Inspect sorts a finding
 * into a review group from three things: its level, its file's current content and path, and
 * whether the file still matches the scanned hash. CadComponentSourceRecognizer gives an
 * unverified hint about which component a path belongs to. ScanResultView.From splits findings by
 * their recorded action and derives source paths and hotspot directories.
 */
using System.IO;
using System.Linq;
using CADGuard.Core;
using Xunit;

namespace CADGuard.Tests
{
    public class ReviewTests : TempFolderTest
    {
        /// <summary>
        /// Whitespace-only files count as empty, and upper case or a trailing comment does not
        /// spoil a bare princ. The same content is grouped differently under a cadguard_poc folder.
        /// Loading another file, or an unterminated string, sends a file to review.
        /// </summary>
        [Theory]
        [InlineData("a/acad.mnl", " \r\n\t", FileReviewGroup.EmptyFile)]
        [InlineData("b/acad.mnl", "(PRINC) ; menu", FileReviewGroup.ProbablySafe)]
        [InlineData("cadguard_poc/acad.lsp", "(vl-load-com)", FileReviewGroup.NeedsTechnicalConfirmation)]
        [InlineData("c/acad.lsp", "(vl-load-com)", FileReviewGroup.ReviewBeforeCleaning)]
        [InlineData("d/acad.mnl", "(princ)(load \"acadapq\")", FileReviewGroup.ReviewBeforeCleaning)]
        [InlineData("e/acad.mnl", "(princ \"unterminated)", FileReviewGroup.ReviewBeforeCleaning)]
        public void ReviewGroupsFollowContent(string relative, string content, FileReviewGroup group)
        {
            // Candidate hashes the file as written, so Inspect sees it unchanged.
            var finding = new DetectionFinding { Candidate = Candidate(Write(relative, content)), Level = DetectionLevel.SensitiveStartup };
            Assert.Equal(group, FileReviewClassifier.Inspect(finding).Group);
        }

        [Fact]
        public void ReviewRefusesChangedFilesAndSuspectedFindings()
        {
            var candidate = Candidate(Write("acad.mnl", "(princ)"));
            Assert.Equal(FileReviewGroup.ProbablySafe, FileReviewClassifier.Inspect(new DetectionFinding { Candidate = candidate, Level = DetectionLevel.SensitiveStartup }).Group);
            // A HighlySuspected level sends even harmless content to review.
            Assert.Equal(FileReviewGroup.ReviewBeforeCleaning, FileReviewClassifier.Inspect(new DetectionFinding { Candidate = candidate, Level = DetectionLevel.HighlySuspected }).Group);

            // Adding one space changes the file's SHA-256 from the one stored at scan time, which
            // forces review with a reason saying the file changed after the scan.
            File.WriteAllText(candidate.Path, "(princ) ");
            var changed = FileReviewClassifier.Inspect(new DetectionFinding { Candidate = candidate, Level = DetectionLevel.SensitiveStartup });
            Assert.Equal(FileReviewGroup.ReviewBeforeCleaning, changed.Group);
            Assert.Contains("扫描后发生变化", changed.Reason);
        }

        /// <summary>
        /// The paths need not exist. The same folder with a different file name, or a tree missing
        /// one folder level, gives no hint.
        /// </summary>
        [Theory]
        [InlineData("/D/Tangent/TwtT20V7/sys/acaddoc.lsp", CadComponentSourceKind.Tianzheng)]
        [InlineData("/C/Program Files/Autodesk/AutoCAD 2020/Support/acad.mnl", CadComponentSourceKind.AutodeskMenu)]
        [InlineData("/C/Program Files/Autodesk/AutoCAD 2020/Express/acetmain.mnl", CadComponentSourceKind.ExpressTools)]
        [InlineData("/C/Program Files/Autodesk/AutoCAD 2020/Support/AecArchxOE.mnl", CadComponentSourceKind.AutodeskArchitecture)]
        [InlineData("/D/cadguard_poc/Autodesk/AutoCAD 2020/acad.mnl", CadComponentSourceKind.DevelopmentFixture)]
        [InlineData("/C/Program Files/Autodesk/AutoCAD 2020/Support/acad.lsp", null)]
        [InlineData("/D/Tangent/sys/acaddoc.lsp", null)]
        public void ComponentHintsFollowPathAndName(string path, CadComponentSourceKind? kind)
        {
            var hint = CadComponentSourceRecognizer.Recognize(new DetectionFinding { Candidate = Candidate(path), Level = DetectionLevel.SensitiveStartup });
            Assert.Equal(kind, hint?.Kind);
            // When a hint is given, it is never marked verified.
            Assert.False(hint?.IsVerified ?? false);
        }

        [Fact]
        public void ComponentHintsNeverSoftenConfirmedOrHandledFindings()
        {
            // A path that would otherwise give a hint yields none once the finding is
            // content-confirmed or already quarantined.
            var candidate = Candidate("/C/Autodesk/AutoCAD 2020/acad.mnl");
            Assert.Null(CadComponentSourceRecognizer.Recognize(new DetectionFinding { Candidate = candidate, Level = DetectionLevel.ContentConfirmed }));
            candidate.Action = "quarantined";
            Assert.Null(CadComponentSourceRecognizer.Recognize(new DetectionFinding { Candidate = candidate, Level = DetectionLevel.SensitiveStartup }));
        }

        [Fact]
        public void CleanResultViewGroupsByActionAndCollectsSourcesAndHotspots()
        {
            var quarantinedLsp = Candidate("/v/a/acad.lsp");
            quarantinedLsp.Action = "quarantined";
            var quarantinedFas = Candidate("/v/a/acad.fas");
            quarantinedFas.Action = "quarantined";
            var failed = Candidate("/v/b/acad.mnl");
            failed.Action = "quarantineFailed";
            var open = Candidate("/v/c/acad.mnl");
            var report = Report(false, quarantinedLsp, quarantinedFas, failed, open);
            // A null finding is included to check that From skips it.
            var findings = new[] { quarantinedLsp, quarantinedFas, failed, open, null }.Select(c => c == null ? null : new DetectionFinding { Candidate = c }).ToList();

            var view = ScanResultView.From(report, findings);

            Assert.False(view.Complete);
            Assert.Equal(2, view.QuarantinedCount);
            Assert.Same(failed, Assert.Single(view.QuarantineFailed).Candidate);
            // A finding whose Action is still "none" lands in Uncertain.
            Assert.Same(open, Assert.Single(view.Uncertain).Candidate);
            // Of the two quarantined files only acad.lsp is a source path; the .fas in the same
            // folder is not.
            Assert.Equal(new[] { "/v/a/acad.lsp" }, view.SourcePaths);
            // Hotspots are the distinct parent folders of the quarantined, failed and untouched
            // files, with /v/a listed once for its two files.
            Assert.Equal(new[] { "/v/a", "/v/b", "/v/c" }, view.HotspotDirectories);
        }
    }
}
