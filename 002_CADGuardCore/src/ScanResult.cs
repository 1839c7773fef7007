/*
 * Turns the worker's JSON report into a read-only model of volumes and candidate hits, and refuses
 * anything outside one fixed shape. ScanReportCodec.TryParse walks the root object, then each
 * volume, then each hit, checking exact key sets, value types, bounds and string shapes as it
 * goes. The sets of seen drive letters and candidate ids are shared by all volumes, so a duplicate
 * is caught across the whole report. After the walk, a report marked Complete must carry no failed
 * or directory volume, no degraded reason and no failed quarantine. Serialize writes the same key
 * layout back out, and the model's setters are internal, so only code in this assembly fills the
 * model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace CADGuard.Core
{
    /// <summary>
    /// 扫描报告(v3): schema 必须是已批准整数版本; UI 还会先信任 nonce 绑定的信封, 再解析本模型。
    /// Complete 表达是否完整遍历所有卷(影响"允许隔离");
    /// Degraded 列出降级原因(如权限不足无法访问 \$MFT)。
    /// </summary>
    public sealed class ScanReport
    {
        /// <summary>
        /// TryParse sets this only after the value equals CurrentSchema, so any report it returns
        /// holds 3.
        /// </summary>
        public int Schema { get; internal set; }
        /// <summary>
        /// TryParse accepts true only when no volume is in failed or directory mode, Degraded is
        /// empty and no hit has action quarantineFailed.
        /// </summary>
        public bool Complete { get; internal set; }
        /// <summary>
        /// In any report TryParse returns, this is exactly 32 lowercase hex characters.
        /// </summary>
        public string OperationId { get; internal set; }
        /// <summary>
        /// Starts as an empty list, so an unfilled report never exposes null here. After parsing,
        /// each entry is at most MaxMessages characters.
        /// </summary>
        public IList<string> Degraded { get; internal set; } = new List<string>();
        public IList<string> Warnings { get; internal set; } = new List<string>();
        /// <summary>
        /// Holds one entry per drive letter, at most MaxVolumes, in the order the JSON lists them.
        /// </summary>
        public IList<ScanVolumeReport> Volumes { get; internal set; } = new List<ScanVolumeReport>();
    }

    /// <summary>单卷扫描结果: 模式、记录数、Journal 身份/水位和疑似命中。</summary>
    public sealed class ScanVolumeReport
    {
        public string Volume { get; internal set; }
        public string Mode { get; internal set; }       // full / incremental / directory / failed
        /// <summary>
        /// TryParse rejects Records, Directories, NextUsn and Cleaned when they are below zero.
        /// </summary>
        public long Records { get; internal set; }
        public long Directories { get; internal set; }
        /// <summary>
        /// This is the only field that may be JSON null. When present, it must be exactly 16
        /// uppercase hex characters.
        /// </summary>
        public string JournalId { get; internal set; }
        public long NextUsn { get; internal set; }
        public long Cleaned { get; internal set; }
        /// <summary>
        /// Hits count toward MaxHits as a total over all volumes, not per volume.
        /// </summary>
        public IList<ScanCandidate> Hits { get; internal set; } = new List<ScanCandidate>();
    }

    /// <summary>单条候选命中。Id 是随机不透明句柄, Path/Name 供显示，FRN 只作局部证据。</summary>
    public sealed class ScanCandidate
    {
        /// <summary>
        /// Unique across the whole report under ordinal comparison, not only within its volume.
        /// </summary>
        public string Id { get; internal set; }          // 随机不透明句柄
        public string Path { get; internal set; }        // 完整路径
        public string Name { get; internal set; }
        public string Frn { get; internal set; }         // 本卷 64 位 FRN
        public string Source { get; internal set; }      // full / incremental / directory
        public bool Missing { get; internal set; }
        /// <summary>
        /// -1 is accepted only when Sha256, VolumeSerial and FileIndex are empty and InspectError
        /// is non-empty. Every other candidate needs a Length of zero or more.
        /// </summary>
        public long Length { get; internal set; }         // -1 不可读
        /// <summary>
        /// Empty in the -1 case, otherwise exactly 64 lowercase hex characters.
        /// </summary>
        public string Sha256 { get; internal set; }       // 只读哈希证据
        public string VolumeSerial { get; internal set; } // 与 FileIndex 一起才组成卷内身份
        public string FileIndex { get; internal set; }
        /// <summary>
        /// Never null after parsing. It is empty when the identity is trusted and non-empty in the
        /// -1 case.
        /// </summary>
        public string InspectError { get; internal set; }
        /// <summary>
        /// Volume and Mode are copied from the enclosing volume entry. They are not read from the
        /// hit object.
        /// </summary>
        public string Volume { get; internal set; }      // v3: 候选所属卷
        public string Mode { get; internal set; }        // v3: 候选所属卷扫描模式
        public string Verdict { get; internal set; }     // known / suspected / sensitive
        public string Action { get; internal set; }      // none / quarantined / quarantineFailed
        /// <summary>
        /// Either empty or 32 lowercase hex characters, and non-empty exactly when Action is
        /// "quarantined".
        /// </summary>
        public string QuarantineId { get; internal set; }

        /// <summary>
        /// True only when every identity part has its exact length and case: a 32-character
        /// lowercase Id, a 64-character lowercase Sha256, an 8-character uppercase VolumeSerial, a
        /// 16-character uppercase FileIndex, a Length of 0 or more, Missing false and InspectError
        /// empty. For example, a serial written as "0a1b2c3d" fails because it is lowercase.
        /// </summary>
        public bool HasTrustedIdentity =>
            !Missing && string.IsNullOrEmpty(InspectError) &&
            IsLowerHex(Id, 32) && IsLowerHex(Sha256, 64) &&
            IsUpperHex(VolumeSerial, 8) && IsUpperHex(FileIndex, 16) && Length >= 0;

        /// <summary>
        /// Accepts only ASCII 0-9 and a-f, so uppercase and non-ASCII letters fail. Null or a wrong
        /// length returns false without throwing.
        /// </summary>
        private static bool IsLowerHex(string value, int length) =>
            value != null && value.Length == length &&
            System.Linq.Enumerable.All(value, c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        /// <summary>
        /// Works like IsLowerHex but accepts A-F only, so "0a" fails while "0A" passes.
        /// </summary>
        private static bool IsUpperHex(string value, int length) =>
            value != null && value.Length == length &&
            System.Linq.Enumerable.All(value, c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'));
    }

    /// <summary>
    /// 扫描结果 codec: 解析时对 schema/字段做硬校验——
    /// 1) schema 非已批准版本 / 字段缺失 / 类型不符 → 报 schema 不匹配;
    /// 2) 数字必须是整数(int/long), 并做下限检查;
    /// 3) 字符串超长或路径不是本地盘符绝对路径 → 拒绝。
    /// </summary>
    public static class ScanReportCodec
    {
        /// <summary>
        /// Compared for exact equality, so both lower and higher schema numbers are rejected.
        /// </summary>
        public const int CurrentSchema = 3;
        /// <summary>
        /// 256 × 1024 × 1024 = 268,435,456 characters. It is used both for the early length check
        /// and as the serializer's MaxJsonLength.
        /// </summary>
        private const int MaxPayloadChars = 256 * 1024 * 1024;
        /// <summary>
        /// 26 is the number of drive letters, A to Z, that a volume field may take.
        /// </summary>
        private const int MaxVolumes = 26;
        /// <summary>
        /// Bounds one hits array and also the running total across all volumes.
        /// </summary>
        private const int MaxHits = 200000;
        private const int MaxMessages = 4096;
        private const int MaxString = 32768;

        /// <summary>
        /// On any rejection this returns false, leaves report null and puts the reason in failure.
        /// report is assigned only after every check has passed, so a caller never sees a partly
        /// filled model.
        /// </summary>
        public static bool TryParse(string json, out ScanReport report, out string failure)
        {
            report = null; failure = null;
            // Checked before parsing so that empty or whitespace input gets its own message
            // instead of a serializer error.
            if (string.IsNullOrWhiteSpace(json)) { failure = "扫描结果为空"; return false; }
            if (json.Length > MaxPayloadChars) { failure = "扫描结果超过大小上限"; return false; }
            try
            {
                // A depth limit of 16 leaves room for the five levels the format nests: root,
                // volumes array, volume, hits array and hit.
                var ser = new JavaScriptSerializer { MaxJsonLength = MaxPayloadChars, RecursionLimit = 16 };
                var root = AsObject(ser.DeserializeObject(json), "根对象");
                // Keys must match exactly. An extra key or a missing one fails the same way.
                RequireExactKeys(root, "schema", "complete", "operationId", "degraded", "warnings", "volumes");
                var schema = AsInt(root["schema"], "schema");
                if (schema != CurrentSchema) throw new FormatException("不支持的扫描结果 schema=" + schema);
                // The cap of 32 bounds the read, and the shape check below then also rejects
                // shorter values.
                var operationId = AsString(root["operationId"], "operationId", 32);
                if (!IsLowerHex(operationId, 32)) throw new FormatException("operationId 形状不合法");
                var parsed = new ScanReport
                {
                    Schema = schema,
                    Complete = AsBool(root["complete"], "complete"),
                    OperationId = operationId,
                    Degraded = ParseStrings(root["degraded"], "degraded", MaxMessages),
                    Warnings = ParseStrings(root["warnings"], "warnings", MaxMessages)
                };
                var volumeItems = AsArray(root["volumes"], "volumes", MaxVolumes);
                var seenVolumes = new HashSet<string>(StringComparer.Ordinal);
                var seenIds = new HashSet<string>(StringComparer.Ordinal);
                var totalHits = 0;
                foreach (var volumeValue in volumeItems)
                {
                    var v = AsObject(volumeValue, "volume");
                    RequireExactKeys(v, "volume", "mode", "records", "directories", "journalId",
                        "nextUsn", "cleaned", "hits");
                    // Capped at one character here and required to be exactly one below, so "" and
                    // "CD" both fail. Lowercase "c" also fails, because only A to Z pass.
                    var volume = AsString(v["volume"], "volume.volume", 1);
                    // seenVolumes.Add returns false for a letter already seen, so a second "C"
                    // entry rejects the whole report.
                    if (volume.Length != 1 || volume[0] < 'A' || volume[0] > 'Z' || !seenVolumes.Add(volume))
                        throw new FormatException("卷字段非法或重复");
                    var mode = AsString(v["mode"], "volume.mode", 16);
                    if (mode != "full" && mode != "incremental" && mode != "directory" && mode != "failed")
                        throw new FormatException("未知扫描模式: " + mode);
                    var volumeReport = new ScanVolumeReport
                    {
                        Volume = volume,
                        Mode = mode,
                        Records = AsLong(v["records"], "volume.records", 0),
                        Directories = AsLong(v["directories"], "volume.directories", 0),
                        JournalId = v["journalId"] == null ? null : AsString(v["journalId"], "volume.journalId", 16),
                        NextUsn = AsLong(v["nextUsn"], "volume.nextUsn", 0),
                        Cleaned = AsLong(v["cleaned"], "volume.cleaned", 0)
                    };
                    // A journal id that is present must be 16 uppercase hex characters. Null skips
                    // this check.
                    if (volumeReport.JournalId != null && !IsUpperHex(volumeReport.JournalId, 16))
                        throw new FormatException("journalId 形状不合法");
                    var hitItems = AsArray(v["hits"], "volume.hits", MaxHits);
                    // For example, 150,000 hits on C plus 60,000 on D totals 210,000, so parsing
                    // fails at D even though each array is under MaxHits.
                    totalHits += hitItems.Length;
                    if (totalHits > MaxHits) throw new FormatException("候选总数超过上限");
                    foreach (var hitValue in hitItems)
                    {
                        var h = AsObject(hitValue, "hit");
                        RequireExactKeys(h, "id", "path", "name", "frn", "source", "missing",
                            "length", "sha256", "volumeSerial", "fileIndex", "inspectError",
                            "verdict", "action", "quarantineId");
                        // The path and name are read first and checked against the volume before
                        // the rest of the hit is read.
                        var hitPath = AsString(h["path"], "hit.path", MaxString);
                        var hitName = AsString(h["name"], "hit.name", 260);
                        ValidateLocalPath(hitPath, hitName, volume);
                        // Every string field here must be an actual JSON string, though it may be
                        // empty. A JSON null fails AsString, unlike journalId. Length is the only
                        // number allowed to go down to -1.
                        var candidate = new ScanCandidate
                        {
                            Id = AsString(h["id"], "hit.id", 32),
                            Path = hitPath,
                            Name = hitName,
                            Frn = AsString(h["frn"], "hit.frn", 16),
                            Source = AsString(h["source"], "hit.source", 16),
                            Missing = AsBool(h["missing"], "hit.missing"),
                            Length = AsLong(h["length"], "hit.length", -1),
                            Sha256 = AsString(h["sha256"], "hit.sha256", 64),
                            VolumeSerial = AsString(h["volumeSerial"], "hit.volumeSerial", 8),
                            FileIndex = AsString(h["fileIndex"], "hit.fileIndex", 16),
                            InspectError = AsString(h["inspectError"], "hit.inspectError", 256),
                            Verdict = AsString(h["verdict"], "hit.verdict", 16),
                            Action = AsString(h["action"], "hit.action", 16),
                            QuarantineId = AsString(h["quarantineId"], "hit.quarantineId", 32),
                            Volume = volume, Mode = mode
                        };
                        // seenIds is shared by all volumes, so the same id under C and under D
                        // counts as a duplicate.
                        if (!IsLowerHex(candidate.Id, 32) || !seenIds.Add(candidate.Id))
                            throw new FormatException("候选 id 非法或重复");
                        if (!IsUpperHex(candidate.Frn, 16)) throw new FormatException("候选 frn 非法");
                        if (candidate.Source != "full" && candidate.Source != "incremental" && candidate.Source != "directory")
                            throw new FormatException("候选 source 非法");
                        if (candidate.Verdict != "known" && candidate.Verdict != "suspected" && candidate.Verdict != "sensitive")
                            throw new FormatException("候选 verdict 非法");
                        if (candidate.Action != "none" && candidate.Action != "quarantined" && candidate.Action != "quarantineFailed")
                            throw new FormatException("候选 action 非法");
                        // Together with the next check, this makes QuarantineId either empty or 32
                        // lowercase hex characters, and non-empty exactly when Action is
                        // "quarantined". For example, action "none" with a 32-character id fails,
                        // and so does "quarantined" with an empty id.
                        if (candidate.QuarantineId.Length > 0 && !IsLowerHex(candidate.QuarantineId, 32))
                            throw new FormatException("候选 quarantineId 形状不合法");
                        if ((candidate.Action == "quarantined") != (candidate.QuarantineId.Length == 32))
                            throw new FormatException("候选 action 与 quarantineId 组合不合法");
                        // 候选要么具备可信身份, 要么是自洽的负证明:
                        // Length -1、身份串全空且 InspectError 非空。
                        var negativeAttestation = candidate.Length == -1 && candidate.Sha256.Length == 0
                            && candidate.VolumeSerial.Length == 0 && candidate.FileIndex.Length == 0
                            && candidate.InspectError.Length > 0;
                        // A candidate that fits neither form fails here, for example Length 1200
                        // with an empty Sha256.
                        if (!negativeAttestation && !candidate.HasTrustedIdentity)
                            throw new FormatException("候选身份字段不完整");
                        volumeReport.Hits.Add(candidate);
                    }
                    parsed.Volumes.Add(volumeReport);
                }
                // && binds tighter than ||, so this reads: Complete with a failed or directory
                // volume, or Complete with any degraded reason. An incomplete report may carry
                // both.
                if (parsed.Complete && parsed.Volumes.Any(v => v.Mode == "failed" || v.Mode == "directory") || parsed.Complete && parsed.Degraded.Count > 0)
                    throw new FormatException("complete 与失败/兼容/降级状态矛盾");
                // A failed quarantine may appear only in a report marked incomplete.
                if (parsed.Complete && parsed.Volumes.SelectMany(v => v.Hits).Any(h => h.Action == "quarantineFailed"))
                    throw new FormatException("complete 与隔离失败项矛盾");
                // report is assigned only here, after every volume and hit has passed.
                report = parsed; return true;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is FormatException || ex is OverflowException
                || ex is NotSupportedException || ex is System.IO.PathTooLongException)
            {
                // Only the exception types listed in the filter become a failure result. Any other
                // type propagates to the caller.
                failure = "扫描结果协议校验失败: " + ex.Message; return false;
            }
        }

        /// <summary>Worker 侧：按 TryParse 读取的字段集合与形状写出报告。</summary>
        internal static string Serialize(ScanReport report)
        {
            // Builds each volume and its hits as dictionaries keyed exactly as TryParse requires.
            // No value is checked here, so the output parses back only if the model already obeys
            // TryParse's rules.
            var volumes = report.Volumes.Select(v => new Dictionary<string, object>
            {
                { "volume", v.Volume }, { "mode", v.Mode }, { "records", v.Records }, { "directories", v.Directories },
                { "journalId", v.JournalId }, { "nextUsn", v.NextUsn }, { "cleaned", v.Cleaned },
                { "hits", v.Hits.Select(h => new Dictionary<string, object>
                    {
                        { "id", h.Id }, { "path", h.Path }, { "name", h.Name }, { "frn", h.Frn }, { "source", h.Source },
                        { "missing", h.Missing }, { "length", h.Length }, { "sha256", h.Sha256 },
                        { "volumeSerial", h.VolumeSerial }, { "fileIndex", h.FileIndex }, { "inspectError", h.InspectError },
                        { "verdict", h.Verdict }, { "action", h.Action }, { "quarantineId", h.QuarantineId }
                    }).ToList() }
            }).ToList();
            // Uses the same length and depth limits as the reader.
            return new JavaScriptSerializer { MaxJsonLength = MaxPayloadChars, RecursionLimit = 16 }.Serialize(new Dictionary<string, object>
            {
                { "schema", report.Schema }, { "complete", report.Complete }, { "operationId", report.OperationId },
                { "degraded", report.Degraded }, { "warnings", report.Warnings }, { "volumes", volumes }
            });
        }

        /// <summary>
        /// The path must have drive-letter form such as "C:\dir\file"; the minimum length of 4
        /// excludes a bare root like "C:\". GetFullPath must then return the same text, ignoring
        /// case, so any path it would rewrite is rejected, for example "C:\a\..\b.exe", which
        /// becomes "C:\b.exe". For example, "c:\tools\x.dll" with name "X.DLL" on volume "C"
        /// passes.
        /// </summary>
        private static void ValidateLocalPath(string path, string name, string volume)
        {
            if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.Length < 4
                || !char.IsLetter(path[0]) || path[1] != ':' || path[2] != '\\')
                throw new FormatException("候选路径不是本地盘符绝对路径");
            var normalized = System.IO.Path.GetFullPath(path);
            if (!string.Equals(normalized, path, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(System.IO.Path.GetFileName(normalized), name, StringComparison.OrdinalIgnoreCase)
                || char.ToUpperInvariant(normalized[0]).ToString() != volume)
                throw new FormatException("候选路径/文件名/卷不一致");
        }

        /// <summary>
        /// JSON objects come back from JavaScriptSerializer as Dictionary&lt;string, object&gt;, so
        /// anything else, including null, fails.
        /// </summary>
        internal static Dictionary<string, object> AsObject(object value, string field) =>
            value as Dictionary<string, object> ?? throw new FormatException(field + " 必须是对象");
        /// <summary>
        /// JSON arrays come back as object[]. The count limit is applied before any element is
        /// read.
        /// </summary>
        internal static object[] AsArray(object value, string field, int max)
        {
            if (!(value is object[] items)) throw new FormatException(field + " 必须是数组");
            if (items.Length > max) throw new FormatException(field + " 超过数量上限");
            return items;
        }
        /// <summary>
        /// Rejects null, non-strings and strings longer than max. An empty string passes.
        /// </summary>
        internal static string AsString(object value, string field, int max)
        {
            if (!(value is string s) || s.Length > max) throw new FormatException(field + " 必须是有界字符串");
            return s;
        }
        internal static bool AsBool(object value, string field)
        {
            if (!(value is bool b)) throw new FormatException(field + " 必须是布尔值");
            return b;
        }
        /// <summary>
        /// A lower bound of int.MinValue means only the upper side needs a check before the cast.
        /// For example, 3000000000 arrives as a long and fails here.
        /// </summary>
        private static int AsInt(object value, string field)
        {
            var value64 = AsLong(value, field, int.MinValue);
            if (value64 > int.MaxValue) throw new FormatException(field + " 超出范围");
            return (int)value64;
        }
        /// <summary>
        /// Only values deserialized as int or long pass; any other numeric type is rejected as not
        /// an integer. For example, length -1 with minimum -1 passes, while records -1 with minimum
        /// 0 fails.
        /// </summary>
        private static long AsLong(object value, string field, long minimum)
        {
            long value64;
            if (value is int i) value64 = i;
            else if (value is long l) value64 = l;
            else throw new FormatException(field + " 必须是整数");
            if (value64 < minimum) throw new FormatException(field + " 小于允许下限");
            return value64;
        }
        /// <summary>
        /// Caps each element at MaxMessages characters, reusing the count limit as a length limit.
        /// </summary>
        private static IList<string> ParseStrings(object value, string field, int max)
        {
            var result = new List<string>();
            foreach (var item in AsArray(value, field, max)) result.Add(AsString(item, field + "[]", MaxMessages));
            return result;
        }
        /// <summary>
        /// Comparing the counts and checking both directions makes the key sets equal, not just a
        /// subset or superset of each other.
        /// </summary>
        internal static void RequireExactKeys(Dictionary<string, object> obj, params string[] expected)
        {
            var expectedSet = new HashSet<string>(expected, StringComparer.Ordinal);
            if (obj.Count != expectedSet.Count || obj.Keys.Any(k => !expectedSet.Contains(k)) || expectedSet.Any(k => !obj.ContainsKey(k)))
                throw new FormatException("对象字段集合不匹配");
        }
        /// <summary>
        /// Applies the same rule as ScanCandidate's helper: exact length and ASCII lowercase hex
        /// only.
        /// </summary>
        private static bool IsLowerHex(string value, int length) =>
            value != null && value.Length == length &&
            System.Linq.Enumerable.All(value, c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        private static bool IsUpperHex(string value, int length) =>
            value != null && value.Length == length &&
            System.Linq.Enumerable.All(value, c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'));
    }
}
