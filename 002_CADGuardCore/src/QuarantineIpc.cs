/*
 * Reads and checks the JSON report a worker returns after a quarantine, restore, delete or list
 * action. TryParse turns the text into a WorkerActionReport with shared helpers from
 * ScanReportCodec and reports failure as a string. ValidateRequest then ties that report to the
 * request that was sent. Serialize writes the same key set on the worker side, so the two must
 * change together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using static CADGuard.Core.ScanReportCodec;
namespace CADGuard.Core {
public sealed class WorkerActionReport {
  public int Schema { get; internal set; }
  public string Action { get; internal set; }
  public bool Complete { get; internal set; }
  public IList<WorkerActionItem> Items { get; internal set; } = new List<WorkerActionItem>();
  public IList<string> Warnings { get; internal set; } = new List<string>();
}
public sealed class WorkerActionItem {
  public string Id { get; internal set; }
  public string QuarantineId { get; internal set; }
  public string Status { get; internal set; }
  public string Message { get; internal set; }
  public string OriginalPath { get; internal set; }
}
/// <summary>
/// Worker 操作结果 codec, in ScanReportCodec's manner: exact key sets, bounded strings and arrays,
/// and a failure text instead of an exception.
/// </summary>
public static class WorkerActionReportCodec {
  public const int CurrentSchema = 1;
  /// <summary>
  /// Applies both to the raw text length check and to the serializer, in characters.
  /// </summary>
  private const int MaxPayloadChars = 64 * 1024 * 1024;
  private const int MaxItems = 100000;
  private const int MaxMessages = 4096;
  private const int MaxString = 32768;
  public static bool TryParse(string json, out WorkerActionReport report, out string failure) {
    report = null; failure = null;
    if (string.IsNullOrWhiteSpace(json)) { failure = "操作结果为空"; return false; }
    if (json.Length > MaxPayloadChars) { failure = "操作结果超过大小上限"; return false; }
    // Exceptions other than format, argument and invalid-operation ones propagate to the caller.
    try {
      var root = AsObject(new JavaScriptSerializer { MaxJsonLength = MaxPayloadChars, RecursionLimit = 8 }.DeserializeObject(json), "根对象");
      RequireExactKeys(root, "schema", "action", "complete", "items", "warnings");
      if (!(root["schema"] is int schema) || schema != CurrentSchema) throw new FormatException("不支持的操作结果 schema");
      var action = AsString(root["action"], "action", 16);
      if (action != "quarantine" && action != "restore" && action != "delete" && action != "list") throw new FormatException("未知操作: " + action);
      var parsed = new WorkerActionReport { Schema = CurrentSchema, Action = action, Complete = AsBool(root["complete"], "complete") };
      // At most 4096 warnings, each at most 4096 characters.
      foreach (var warning in AsArray(root["warnings"], "warnings", MaxMessages)) parsed.Warnings.Add(AsString(warning, "warnings[]", MaxMessages));
      foreach (var value in AsArray(root["items"], "items", MaxItems)) {
        var o = AsObject(value, "item");
        RequireExactKeys(o, "id", "quarantineId", "status", "message", "originalPath");
        // Length caps: ids 32, status 16, message 4096 and path 32768 characters.
        var item = new WorkerActionItem {
          Id = AsString(o["id"], "item.id", 32), QuarantineId = AsString(o["quarantineId"], "item.quarantineId", 32),
          Status = AsString(o["status"], "item.status", 16), Message = AsString(o["message"], "item.message", MaxMessages),
          OriginalPath = AsString(o["originalPath"], "item.originalPath", MaxString)
        };
        // The id must have nonce shape; the quarantine id may be empty, or else must also have
        // nonce shape.
        if (!CoreText.IsNonceShape(item.Id) || item.QuarantineId.Length > 0 && !CoreText.IsNonceShape(item.QuarantineId)) throw new FormatException("item id 形状不合法");
        // A listing reports every copy as "listed"; the other actions report each item as
        // completed or failed.
        if (action == "list" ? item.Status != "listed" : item.Status != "completed" && item.Status != "failed") throw new FormatException("item.status 与操作不符");
        // A completed quarantine names its new copy. Restore, delete and list rows are keyed by
        // the quarantine id itself.
        if (action == "quarantine" ? item.Status == "completed" && item.QuarantineId.Length == 0 : item.QuarantineId != item.Id) throw new FormatException("item.quarantineId 与操作不符");
        // E.g. a failed quarantine row may carry an empty quarantine id, while a restore row with
        // id X must also carry quarantine id X.
        parsed.Items.Add(item);
      }
      // An incomplete report with no failed items passes; only complete plus a failure is
      // rejected.
      if (parsed.Complete && parsed.Items.Any(i => i.Status == "failed")) throw new FormatException("complete 与失败项矛盾");
      report = parsed; return true;
    } catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is FormatException) {
      failure = "操作结果协议校验失败: " + ex.Message; return false;
    }
  }
  /// <summary>
  /// The report must answer the action asked for and, where ids were asked for, name exactly
  /// those ids, each once.
  /// </summary>
  public static bool ValidateRequest(WorkerActionReport report, string expectedAction, IEnumerable<string> expectedIds, out string failure) {
    failure = null;
    // A null report fails here too.
    if (report == null || report.Action != expectedAction) { failure = "操作结果与请求的操作不符"; return false; }
    // With no expected ids, only the action is checked.
    if (expectedIds == null) return true;
    var expected = new HashSet<string>(expectedIds, StringComparer.Ordinal);
    var seen = new HashSet<string>(StringComparer.Ordinal);
    // Example: expected {a,b} with items [a,a] has the right count, but the second a fails
    // seen.Add; items [a,c] fail because c was not asked for. Duplicate expected ids collapse, so
    // expected [a,a] accepts exactly one item a.
    if (report.Items.Count != expected.Count || report.Items.Any(i => !expected.Contains(i.Id) || !seen.Add(i.Id))) { failure = "操作结果与请求的文件不符"; return false; }
    return true;
  }
  /// <summary>Worker 侧：按 TryParse 读取的字段集合写出结果。</summary>
  internal static string Serialize(WorkerActionReport report) {
    // Null item strings are written as empty strings and schema is always CurrentSchema, so the
    // output parses only if ids and statuses already meet TryParse's rules.
    var items = report.Items.Select(i => new Dictionary<string, object> {
      { "id", i.Id ?? "" }, { "quarantineId", i.QuarantineId ?? "" }, { "status", i.Status ?? "" }, { "message", i.Message ?? "" }, { "originalPath", i.OriginalPath ?? "" }
    }).ToList();
    return new JavaScriptSerializer { MaxJsonLength = MaxPayloadChars }.Serialize(new Dictionary<string, object> {
      { "schema", CurrentSchema }, { "action", report.Action }, { "complete", report.Complete }, { "items", items }, { "warnings", report.Warnings }
    });
  }
}
}
