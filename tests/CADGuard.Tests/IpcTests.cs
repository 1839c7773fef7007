/*
 * Drives the two worker report codecs with hand-built JSON. WorkerActionReportCodec.TryParse
 * checks the shape of one action report on its own. ValidateRequest then binds a parsed report to
 * the action and item ids that were requested. The tests cover acceptance and each rejected
 * contradiction. ScanReportCodec is checked by serialising a report and parsing it back.
 */
using CADGuard.Core;
using Xunit;

namespace CADGuard.Tests
{
    public class IpcTests
    {
        /// <summary>
        /// Each id is 32 lowercase hex characters; Q is a third id, used as a quarantine copy id
        /// that no request names.
        /// </summary>
        private const string A = "0123456789abcdef0123456789abcdef";
        private const string B = "fedcba9876543210fedcba9876543210";
        private const string Q = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";

        private static string Payload(string action, bool complete, string items) =>
            "{\"schema\":1,\"action\":\"" + action + "\",\"complete\":" + (complete ? "true" : "false") + ",\"items\":[" + items + "],\"warnings\":[\"w\"]}";

        /// <summary>
        /// The C# literal C:\\\\a becomes C:\\a in the JSON, which parses to C:\a, as the assertion
        /// on OriginalPath checks.
        /// </summary>
        private static string Item(string id, string quarantineId, string status) =>
            "{\"id\":\"" + id + "\",\"quarantineId\":\"" + quarantineId + "\",\"status\":\"" + status + "\",\"message\":\"m\",\"originalPath\":\"C:\\\\a\\\\acad.fas\"}";

        [Fact]
        public void ActionReportParsesAndBindsToTheRequest()
        {
            Assert.True(WorkerActionReportCodec.TryParse(Payload("quarantine", false, Item(A, Q, "completed") + "," + Item(B, "", "failed")), out var report, out var failure), failure);
            Assert.Equal("C:\\a\\acad.fas", report.Items[0].OriginalPath);
            Assert.Equal(Q, report.Items[0].QuarantineId);
            Assert.Equal("w", Assert.Single(report.Warnings));

            // Binding ignores id order but needs the same action and exactly the requested set: a
            // missing id or a foreign one fails and sets an error message.
            Assert.True(WorkerActionReportCodec.ValidateRequest(report, "quarantine", new[] { B, A }, out _));
            Assert.False(WorkerActionReportCodec.ValidateRequest(report, "restore", new[] { A, B }, out _));
            Assert.False(WorkerActionReportCodec.ValidateRequest(report, "quarantine", new[] { A }, out _));
            Assert.False(WorkerActionReportCodec.ValidateRequest(report, "quarantine", new[] { A, Q }, out var bindingError));
            Assert.NotNull(bindingError);

            // Duplicate item ids pass TryParse but fail binding, so duplicates are caught only by
            // ValidateRequest.
            Assert.True(WorkerActionReportCodec.TryParse(Payload("quarantine", false, Item(A, Q, "completed") + "," + Item(A, Q, "completed")), out var twice, out _));
            Assert.False(WorkerActionReportCodec.ValidateRequest(twice, "quarantine", new[] { A, B }, out _));
            Assert.True(WorkerActionReportCodec.TryParse(Payload("list", true, ""), out var list, out _));
            // A list request names no ids, so null is passed.
            Assert.True(WorkerActionReportCodec.ValidateRequest(list, "list", null, out _));
        }

        [Theory]
        [InlineData("quarantine", true, "completed+failed")]
        [InlineData("list", true, "completed")]
        [InlineData("restore", true, "listed")]
        [InlineData("restore", true, "otherQuarantineId")]
        [InlineData("quarantine", true, "completedWithoutCopy")]
        [InlineData("move", true, "")]
        [InlineData("delete", true, "upperCaseId")]
        [InlineData("delete", true, "extraKey")]
        public void ActionReportRejectsContradictionsAndDrift(string action, bool complete, string shape)
        {
            // Each shape is one contradiction: a complete report with a failed item, a status
            // foreign to the action, a restore item whose quarantine id differs from its id, a
            // completed quarantine without a copy id, an unknown action, upper-case ids, or an
            // extra key.
            string items;
            switch (shape)
            {
                case "completed+failed": items = Item(A, Q, "completed") + "," + Item(B, "", "failed"); break;
                case "otherQuarantineId": items = Item(A, Q, "completed"); break;
                case "completedWithoutCopy": items = Item(A, "", "completed"); break;
                case "upperCaseId": items = Item(A.ToUpperInvariant(), A.ToUpperInvariant(), "completed"); break;
                // Item has a single closing brace, so Replace adds the field inside that one
                // object.
                case "extraKey": items = Item(A, A, "completed").Replace("}", ",\"x\":1}"); break;
                case "": items = ""; break;
                default: items = Item(A, A, shape); break;
            }
            // Rejection happens in TryParse itself: no report comes back, and the message starts
            // with the protocol-check prefix.
            Assert.False(WorkerActionReportCodec.TryParse(Payload(action, complete, items), out var report, out var failure));
            Assert.Null(report);
            Assert.StartsWith("操作结果协议校验失败", failure);
        }

        [Fact]
        public void ScanReportRoundTripsAFailedVolumeAndRejectsAFalseComplete()
        {
            // A failed volume has no journal id, and JournalId must still be null after the round
            // trip.
            var report = new ScanReport { Schema = 3, Complete = false, OperationId = A };
            report.Degraded.Add("C: 不是 NTFS 卷");
            report.Volumes.Add(new ScanVolumeReport { Volume = "C", Mode = "failed" });
            var json = ScanReportCodec.Serialize(report);

            Assert.True(ScanReportCodec.TryParse(json, out var parsed, out var failure), failure);
            Assert.Equal("failed", parsed.Volumes[0].Mode);
            Assert.Null(parsed.Volumes[0].JournalId);
            Assert.Equal("C: 不是 NTFS 卷", parsed.Degraded[0]);

            // Claiming complete while a volume failed is rejected, and the failure names the
            // complete field.
            Assert.False(ScanReportCodec.TryParse(json.Replace("\"complete\":false", "\"complete\":true"), out _, out failure));
            Assert.Contains("complete", failure);
        }
    }
}
