/*
 * Runs the scan worker's Main in-process against a temp data folder and reads back the result file
 * it writes. Each run appends the result path, a fixed nonce and a caller SID. The result file is
 * a header line, a nonce line, then a JSON payload that the action and scan codecs must accept.
 * Quarantine records are planted by hand to exercise listing, restoring and deleting. Argument
 * checks are expected to fail before anything is written.
 */
using System;
using System.IO;
using System.Linq;
using CADGuard.Core;
using CADGuard.ScanWorker;
using Xunit;

namespace CADGuard.Tests
{
    /// <summary>The worker's own entry point, with its ProgramData folder pointed at a temp folder.</summary>
    public class WorkerTests : TempFolderTest
    {
        private const string Nonce = "0123456789abcdef0123456789abcdef";
        private readonly string _result;

        public WorkerTests()
        {
            // DataDirectory is static, so each test points it at its own folder before calling
            // Main.
            Program.DataDirectory = Path.Combine(Root, "ProgramData");
            // The result file sits inside a session-<token> folder; a result path directly under
            // Root is refused in BadArgumentsWriteNothing.
            var session = Path.Combine(Root, "session-" + Token());
            Directory.CreateDirectory(session);
            _result = Path.Combine(session, "result.json");
        }

        private int Run(params string[] args) =>
            Program.Main(args.Concat(new[] { "--json", _result, "--nonce", Nonce, "--caller-sid", "S-1-5-21-1000" }).ToArray());

        private string Payload()
        {
            // Splitting into at most three parts keeps any CRLF inside the JSON payload within the
            // third part.
            var parts = File.ReadAllText(_result).Split(new[] { "\r\n" }, 3, StringSplitOptions.None);
            Assert.Equal("CADGUARD-RESULT 1", parts[0]);
            Assert.Equal("nonce=" + Nonce, parts[1]);
            return parts[2];
        }

        private WorkerActionReport Action(string expectedAction, params string[] ids)
        {
            Assert.True(WorkerActionReportCodec.TryParse(Payload(), out var report, out var failure), failure);
            // No ids means null, as for list, so only the action is bound.
            Assert.True(WorkerActionReportCodec.ValidateRequest(report, expectedAction, ids.Length == 0 ? null : ids, out failure), failure);
            return report;
        }

        /// <summary>A copy as quarantining leaves it: the moved file and its record.</summary>
        private string Quarantined(string originalPath, string state)
        {
            var id = Token();
            var store = Path.Combine(Program.DataDirectory, "quarantine");
            Directory.CreateDirectory(store);
            // The .bin holds the moved content, and the .json record names the id, original path,
            // hash and state; backslashes are doubled to keep the JSON valid.
            File.WriteAllText(Path.Combine(store, id + ".bin"), "(princ)");
            File.WriteAllText(Path.Combine(store, id + ".json"), "{\"schema\":1,\"id\":\"" + id + "\",\"originalPath\":\"" + originalPath.Replace("\\", "\\\\")
                + "\",\"sha256\":\"" + new string('a', 64) + "\",\"state\":\"" + state + "\"}");
            return id;
        }

        [Fact]
        public void CADGuardExeTrustsTheWorkerBuiltBesideIt()
        {
            // Maps the test output folder to the app's build folder by replacing the test
            // project's path segment.
            var appDir = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "CADGuard.Tests"), "001_CADGuardApp");
            // Reflection-only loading reads the constant without running any of the app's code.
            var app = System.Reflection.Assembly.ReflectionOnlyLoadFrom(Path.Combine(appDir, "CADGuard.exe"));
            var fingerprint = (string)app.GetType("CADGuard.App.WorkerFingerprint").GetField("Sha256").GetRawConstantValue();
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var worker = File.OpenRead(Path.Combine(appDir, "CADGuard.ScanWorker.exe")))
                Assert.Equal(BitConverter.ToString(sha.ComputeHash(worker)).Replace("-", ""), fingerprint);
        }

        [Fact]
        public void BadArgumentsWriteNothing()
        {
            var id = Token();
            // No arguments at all returns exit code 2.
            Assert.Equal(2, Program.Main(new string[0]));
            // Each call below breaks one rule: --scan instead of --scanclean, no volumes, a
            // lower-case or repeated volume, an upper-case or repeated item id, --full with a
            // delete, or a quarantine without its operation token.
            Assert.NotEqual(0, Run("--scan", "--volumes", "C"));
            Assert.NotEqual(0, Run("--scanclean"));
            Assert.NotEqual(0, Run("--scanclean", "--volumes", "c"));
            Assert.NotEqual(0, Run("--scanclean", "--volumes", "C", "C"));
            Assert.NotEqual(0, Run("--restore", "--items", id.ToUpperInvariant()));
            Assert.NotEqual(0, Run("--restore", "--items", id, id));
            Assert.NotEqual(0, Run("--delete-quarantine", "--items", id, "--full"));
            Assert.NotEqual(0, Run("--quarantine", "--items", id));
            // Then come a nonce that is not 32 hex characters, a missing caller SID and a result
            // path outside a session folder.
            Assert.NotEqual(0, Program.Main(new[] { "--list-quarantine", "--json", _result, "--nonce", "nonce", "--caller-sid", "S-1-5-21-1000" }));
            Assert.NotEqual(0, Program.Main(new[] { "--list-quarantine", "--json", _result, "--nonce", Nonce }));
            Assert.NotEqual(0, Program.Main(new[] { "--list-quarantine", "--json", Path.Combine(Root, "result.json"), "--nonce", Nonce, "--caller-sid", "S-1-5-21-1000" }));
            // Two leading forward slashes name a network share on Windows, as two backslashes do.
            Assert.NotEqual(0, Program.Main(new[] { "--list-quarantine", "--json", "/" + _result, "--nonce", Nonce, "--caller-sid", "S-1-5-21-1000" }));
            // Rejected arguments leave neither a result file nor the data folder behind.
            Assert.False(File.Exists(_result));
            Assert.False(Directory.Exists(Program.DataDirectory));
        }

        [Fact]
        public void ScanCleanReportsVolumesItCannotScanAsIncomplete()
        {
            // Both volumes are expected to fail here; the run still exits 1 with a parsable
            // payload that marks each volume failed and the report incomplete.
            Assert.Equal(1, Run("--scanclean", "--volumes", "C", "D", "--full"));

            Assert.True(ScanReportCodec.TryParse(Payload(), out var report, out var failure), failure);
            Assert.False(report.Complete);
            Assert.Equal(new[] { "C", "D" }, report.Volumes.Select(v => v.Volume));
            Assert.All(report.Volumes, v => Assert.Equal("failed", v.Mode));
            Assert.Equal(2, report.Degraded.Count);
            // With no name list in the data folder, the worker warns that it uses the built-in
            // defaults, and it records the operation under operations/<OperationId>.json.
            Assert.Contains(report.Warnings, w => w.Contains("内置默认名单"));
            Assert.True(File.Exists(Path.Combine(Program.DataDirectory, "operations", report.OperationId + ".json")));
        }

        [Fact]
        public void ListRestoreAndDeleteWorkOnTheStore()
        {
            var original = Path.Combine(Root, "drawings", "acad.lsp");
            var id = Quarantined(original, "quarantined");
            // A record already in the deleted state still appears in listings.
            var gone = Quarantined(Path.Combine(Root, "old", "acad.mnl"), "deleted");

            Assert.Equal(0, Run("--list-quarantine"));
            var listed = Action("list");
            Assert.True(listed.Complete);
            // Listing reports each record's state in the item's Message.
            Assert.Equal("quarantined", listed.Items.Single(i => i.QuarantineId == id).Message);
            Assert.Equal("deleted", listed.Items.Single(i => i.QuarantineId == gone).Message);

            Assert.Equal(0, Run("--restore", "--items", id));
            var restored = Assert.Single(Action("restore", id).Items);
            Assert.Equal("completed", restored.Status);
            Assert.Equal(original, restored.OriginalPath);
            // Restore moves the stored content back to the original path.
            Assert.Equal("(princ)", File.ReadAllText(original));

            // Restoring an already restored id together with a deleted one fails both items and
            // exits 1 with an incomplete report.
            Assert.Equal(1, Run("--restore", "--items", id, gone));
            var again = Action("restore", id, gone);
            Assert.False(again.Complete);
            Assert.All(again.Items, i => Assert.Equal("failed", i.Status));

            // Delete removes the .bin copy but leaves the restored file in place, and the record
            // then lists as deleted.
            Assert.Equal(0, Run("--delete-quarantine", "--items", id));
            Assert.Equal("completed", Assert.Single(Action("delete", id).Items).Status);
            Assert.False(File.Exists(Path.Combine(Program.DataDirectory, "quarantine", id + ".bin")));
            Assert.True(File.Exists(original));
            Assert.Equal(0, Run("--list-quarantine"));
            Assert.Equal("deleted", Action("list").Items.Single(i => i.QuarantineId == id).Message);
        }

        [Fact]
        public void RestoreNeverOverwritesAnExistingFile()
        {
            var original = Write("drawings/acad.lsp", "new file");
            var id = Quarantined(original, "quarantined");

            // An existing file at the original path blocks restore: exit 1, a message saying it
            // won't overwrite, the file unchanged and the copy kept.
            Assert.Equal(1, Run("--restore", "--items", id));
            Assert.Contains("不会覆盖已有文件", Assert.Single(Action("restore", id).Items).Message);
            Assert.Equal("new file", File.ReadAllText(original));
            Assert.True(File.Exists(Path.Combine(Program.DataDirectory, "quarantine", id + ".bin")));
        }

        [Fact]
        public void UnreadableRecordsAndUnknownOperationsFail()
        {
            Quarantined(Path.Combine(Root, "acad.lsp"), "quarantined");
            // A record of bare {} cannot be read: listing exits 1 with an incomplete report, lists
            // only the good record and adds one warning.
            File.WriteAllText(Path.Combine(Program.DataDirectory, "quarantine", Token() + ".json"), "{}");
            Assert.Equal(1, Run("--list-quarantine"));
            var listed = Action("list");
            Assert.False(listed.Complete);
            Assert.Single(listed.Items);
            Assert.Single(listed.Warnings);

            var candidate = Token();
            // The token after --quarantine names a scan operation; a fresh token has no recorded
            // scan, so the item fails with a message saying the scan record can't be found.
            Assert.Equal(1, Run("--quarantine", Token(), "--items", candidate));
            var item = Assert.Single(Action("quarantine", candidate).Items);
            Assert.Equal("failed", item.Status);
            Assert.Contains("找不到本次扫描记录", item.Message);
        }
    }
}
