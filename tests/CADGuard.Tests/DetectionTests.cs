/*
 * Checks how scan candidates become graded findings. Classify grades each candidate in one of
 * three ways: by its hash against a signature set, by the same name and hash appearing in several
 * directories, or by name alone. It then sorts the most severe findings first. ClassifyWithContent
 * also lets a content inspector promote files it confirms. Rule sets load from a JSON stream that
 * must match an expected SHA-256 and a fixed set of fields, or else fall back to an empty set in a
 * failed state. ScanActionPolicy decides when quarantine may start.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CADGuard.Core;
using Xunit;

namespace CADGuard.Tests
{
    public class DetectionTests : TempFolderTest
    {
        [Fact]
        public void ClassifyGradesHashSpreadAndNameOnlyHitsMostSevereFirst()
        {
            // Two candidates share one lowercase hash, while the signature below is keyed by the
            // uppercase form, so a match here shows that hash lookup ignores case.
            var known = Candidate(Path.Combine(Root, "k", "acad.fas"), new string('a', 64));
            var untrusted = Candidate(Path.Combine(Root, "u", "acad.vlx"), new string('a', 64));
            // An inspection error makes the identity unusable: despite the matching hash, this
            // candidate is expected to drop to SensitiveStartup and not be quarantinable.
            untrusted.InspectError = "读取失败";
            // The same name and the same hash in three distinct directories is the spread pattern
            // graded HighlySuspected.
            var spread = new[] { "d1", "d2", "d3" }.Select(d => Candidate(Path.Combine(Root, d, "acaddoc.lsp"), new string('b', 64))).ToArray();
            // Matched by name only, this candidate is expected to carry the residual label that
            // asks for confirmation.
            var residual = Candidate(Path.Combine(Root, "r", "beifen.bak"), new string('c', 64));
            var missing = Candidate(Path.Combine(Root, "m", "acad.lsp"), new string('d', 64));
            // A missing candidate produces no finding, which is why seven candidates yield six
            // findings.
            missing.Missing = true;
            var signatures = new KnownSignatureSet("t", new Dictionary<string, string> { { new string('A', 64), "样本" } });

            // Candidates go in out of order, so the ordering assertions below check the engine's
            // severity sort rather than the input order.
            var findings = DetectionEngine.Classify(Report(true, new[] { residual, untrusted, known, missing }.Concat(spread).ToArray()), signatures);

            Assert.Equal(6, findings.Count);
            Assert.Same(known, findings[0].Candidate);
            Assert.Equal(DetectionLevel.KnownMalicious, findings[0].Level);
            // Only the known-malicious finding is both pre-selected and quarantinable.
            Assert.True(findings[0].DefaultSelected && findings[0].CanQuarantine);
            Assert.All(findings.Where(f => spread.Contains(f.Candidate)), f => Assert.Equal(DetectionLevel.HighlySuspected, f.Level));
            var untrustedFinding = findings.Single(f => f.Candidate == untrusted);
            Assert.Equal(DetectionLevel.SensitiveStartup, untrustedFinding.Level);
            Assert.False(untrustedFinding.CanQuarantine);
            Assert.Equal("可疑 CAD 感染残留（需确认）", findings.Single(f => f.Candidate == residual).LevelLabel);
            // && binds tighter than ||, so this asserts two things: no finding may be the missing
            // file, and no finding but the first may be pre-selected.
            Assert.DoesNotContain(findings, f => f.Candidate == missing || f.DefaultSelected && f != findings[0]);
        }

        [Fact]
        public void ClassifyWithContentPromotesOnlyConfirmedFiles()
        {
            // A startup script whose content copies a startup file to another startup name; the
            // inspector should confirm it from content alone.
            var virus = Candidate(Write("a/acad.lsp", "(vl-file-copy (findfile \"acad.lsp\") \"acaddoc.fas\")"));
            var menu = Candidate(Write("b/acad.mnl", "(princ)"));

            // menu is passed first, but virus must come out first once content promotes it.
            var findings = DetectionEngine.ClassifyWithContent(Report(true, menu, virus), KnownSignatureSet.BuiltIn(), new ContentInspector());

            Assert.Equal(virus, findings[0].Candidate);
            Assert.Equal(DetectionLevel.ContentConfirmed, findings[0].Level);
            Assert.True(findings[0].DefaultSelected && findings[0].CanQuarantine);
            // VerdictToken maps ContentConfirmed to the same "known" token as a hash match, and
            // maps SensitiveStartup to "sensitive".
            Assert.Equal("known", DetectionEngine.VerdictToken(findings[0].Level));
            Assert.Equal(DetectionLevel.SensitiveStartup, findings[1].Level);
            Assert.Equal("sensitive", DetectionEngine.VerdictToken(findings[1].Level));
        }

        [Fact]
        public void BuiltInRulesLoadAndATamperedStreamFailsSafeEmpty()
        {
            var builtIn = KnownSignatureSet.BuiltIn();
            Assert.Equal(RuleLoadState.Loaded, builtIn.LoadState);
            // The shipped rule file loads but holds no hash signatures.
            Assert.Equal(0, builtIn.Count);

            byte[] bytes;
            // Reads the exact embedded bytes, so the expected hash is computed from the genuine
            // content.
            using (var stream = typeof(KnownSignatureSet).Assembly.GetManifestResourceStream("CADGuard.Core.Rules.KnownThreatRules.json"))
            using (var copy = new MemoryStream()) { stream.CopyTo(copy); bytes = copy.ToArray(); }
            var expected = Sha256(bytes);
            // Flips the low bit of one byte near the end; the hash then no longer matches, and
            // loading must fail to an empty set whose detail names SHA-256.
            bytes[bytes.Length - 3] ^= 1;
            var tampered = KnownSignatureSet.LoadBuiltIn(new MemoryStream(bytes), expected);
            Assert.Equal(RuleLoadState.FailedSafeEmpty, tampered.LoadState);
            Assert.Contains("SHA-256", tampered.LoadDetail);
        }

        [Fact]
        public void LoadedBehaviourRuleFlagsSpreadAndRejectsUnknownFields()
        {
            // The string stops before its closing brace, so each use can finish it either plainly
            // or with one extra field.
            const string rule = "{\"schema\":1,\"version\":\"v\",\"published\":\"2026-01-01\",\"knownMaliciousSha256\":[],\"behaviorRules\":[{\"id\":\"r\",\"family\":\"测试家族\",\"fileName\":\"acad.mnl\",\"minimumDistinctDirectories\":2,\"coLocatedWith\":[],\"evidenceStrength\":\"medium\",\"evidence\":\"e\",\"sources\":[\"https://example.org/r\"]}]";
            var rules = Load(rule + "}");
            Assert.Equal(RuleLoadState.Loaded, rules.LoadState);
            // Two acad.mnl files with one hash, in x and y, meet minimumDistinctDirectories of 2,
            // so both are HighlySuspected and the evidence opens with the rule's family.
            var findings = DetectionEngine.Classify(Report(true, Candidate(Path.Combine(Root, "x", "acad.mnl"), new string('e', 64)), Candidate(Path.Combine(Root, "y", "acad.mnl"), new string('e', 64))), rules);
            Assert.All(findings, f => Assert.Equal(DetectionLevel.HighlySuspected, f.Level));
            Assert.StartsWith("测试家族", findings[0].Evidence);

            // An unknown top-level field makes the whole file fail to the empty state, even though
            // the hash matches.
            Assert.Equal(RuleLoadState.FailedSafeEmpty, Load(rule + ",\"extra\":1}").LoadState);
        }

        /// <summary>
        /// The rows show that name matching ignores case (BEIFEN.BAK), that a residual name is
        /// found among binary bytes in a .vlx, and that a .dwg is not confirmed even when it
        /// contains such a name.
        /// </summary>
        [Theory]
        [InlineData("beifen.bak", null, true)]
        [InlineData("acad.mnl", "(load \"BEIFEN.BAK\")", true)]
        [InlineData("acaddoc.lsp", "(vl-file-copy a \"acad.fas\")", true)]
        [InlineData("acad.fas", "vl-file-copy acad.fas", false)]
        [InlineData("acad.vlx", "\u0001\u0002bankup.bak\u0000", true)]
        [InlineData("acad.lsp", "(princ)", false)]
        [InlineData("drawing.dwg", "beifen.bak", false)]
        public void ContentRules(string name, string content, bool confirmed)
        {
            // With null content no file is written, so the first row is confirmed from the
            // residual file name alone.
            var path = content == null ? Path.Combine(Root, name) : Write(name, content);
            Assert.Equal(confirmed, new ContentInspector().Inspect(Candidate(path)).Confirmed);
        }

        [Fact]
        public void QuarantineNeedsACompleteIdleReportAndAQuarantinableSelection()
        {
            // The findings are built bare because the policy reads only CanQuarantine from them.
            var able = new DetectionFinding { CanQuarantine = true };
            var unable = new DetectionFinding { CanQuarantine = false };
            // Passes with a complete report, the flag false and at least one quarantinable finding
            // among the others.
            Assert.True(ScanActionPolicy.CanQuarantine(Report(true), false, new[] { unable, able }));
            Assert.False(ScanActionPolicy.CanQuarantine(Report(false), false, new[] { able }));
            Assert.False(ScanActionPolicy.CanQuarantine(Report(true), true, new[] { able }));
            // A null entry neither throws nor counts as quarantinable.
            Assert.False(ScanActionPolicy.CanQuarantine(Report(true), false, new[] { unable, null }));
        }

        private static KnownSignatureSet Load(string json)
        {
            // Hashes the very bytes it loads, so only the schema and field checks decide the
            // outcome.
            var bytes = Encoding.UTF8.GetBytes(json);
            return KnownSignatureSet.LoadBuiltIn(new MemoryStream(bytes), Sha256(bytes));
        }

        private static string Sha256(byte[] bytes)
        {
            // Produces lowercase hex without dashes, 64 characters long, the form the tests pass
            // as expected hashes.
            using (var sha = SHA256.Create()) return System.BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
