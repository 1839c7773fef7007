/*
 * Persists, per volume letter, the last-known scan state (volume serial, journal ID, next USN and
 * recorded hits) as one text file whose first line carries a SHA-256 of the rest. Commit
 * serializes the state into a single-line JSON-like payload with fixed key order, writes it to a
 * uniquely named temp file beside the target, flushes it to disk and then swaps it in. TryLoad
 * reads the file back, checks the header and hash, and hand-parses the fields in that same order,
 * returning null on any mismatch. AcquireVolumeLease hands out an exclusive lock file per volume
 * so that lease holders exclude each other. The serializer and parser must change together,
 * because parsing relies on key order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CADGuard.Core
{
    /// <summary>
    /// 命中清单 last-known 状态（设计文档 §3.3.8）。
    /// 格式 <c>&lt;header&gt;\n&lt;payload&gt;</c>：header=<c>CGSCAN1 &lt;hex64&gt;</c>，
    /// hex64=<see cref="ScanStateStore.Sha256Hex"/> of payload；payload 无空白（JSON 单行，
    /// 自写字符串拼接）。
    /// 提交：同卷目录新建 temp → 写入 → flush(true) → 替换目标 → 失败清理 temp，绝不破坏旧文件。
    /// </summary>
    public sealed class ScanVolumeState
    {
        /// <summary>当前 schema 代号；读端对不符项安全退化为「校验失败 → 丢弃该卷状态」。</summary>
        public const int CurrentSchema = 2;

        /// <summary>schema 代号。</summary>
        public int Schema = CurrentSchema;
        /// <summary>单字母卷名（"E"）。</summary>
        public string Volume;
        /// <summary>GetVolumeInformation 卷序列号（落盘为十六进制文本）。</summary>
        public uint VolumeSerial;
        /// <summary>USN 日志 ID——卷格式化后必变。</summary>
        public ulong JournalId;
        /// <summary>下一次读取起点（exclusive）。</summary>
        public long NextUsn;
        /// <summary>写盘时刻（UTC 往返）。</summary>
        public DateTime TimestampUtc;
        /// <summary>受管白名单命中清单。</summary>
        public IList<ScanHit> Hits { get; set; } = new List<ScanHit>();
    }

    /// <summary>状态文件内的一条持久化命中。</summary>
    public sealed class ScanHit
    {
        public string Path;
        public string Name;
        public ulong Frn;
        public string Source;
        /// <summary>曾经经路径重查确认不存在——仅当原因码为「工作集不可读」时有意义。</summary>
        public bool Missing;
    }

    /// <summary>卷状态文件读写与提交。</summary>
    public sealed class ScanStateStore
    {
        /// <summary>header 前缀（header = prefix + sha256；第一行恒为 header）。</summary>
        public const string HeaderPrefix = "CGSCAN1 ";

        /// <summary>
        /// Holds the state files, the per-volume lock files and the transient temp files.
        /// </summary>
        private readonly string _directory;

        /// <summary>指定状态目录（测试用临时目录）。</summary>
        public ScanStateStore(string directory)
        {
            // An empty directory would make Path.Combine return a bare relative name, scattering
            // files into the working directory.
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new ArgumentException("状态目录为空");
            }
            _directory = directory;
        }

        /// <summary>默认目录（%ProgramData%\CADGuard\scanstate）。</summary>
        public static string DefaultDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "CADGuard",
                    "scanstate");
            }
        }

        /// <summary>卷的状态文件路径（state-C.txt）。</summary>
        public string PathFor(char volume)
        {
            // For example, 'E' gives <directory>\state-E.txt; the letter is used exactly as
            // passed.
            return Path.Combine(_directory, "state-" + volume + ".txt");
        }

        /// <summary>
        /// 获取进程级单卷租约。拒绝并发状态提交，但保留状态文件的停机重入语义。
        /// </summary>
        public IDisposable AcquireVolumeLease(char volume)
        {
            // FileStream does not create missing parent directories, so the directory must exist
            // first.
            Directory.CreateDirectory(_directory);
            string path = Path.Combine(_directory, "scan-" + volume + ".lock");
            try
            {
                // FileShare.None makes a second open fail while this stream is alive, and
                // disposing the returned stream releases the lease. OpenOrCreate leaves an
                // existing lock file in place, because only the open handle matters.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None, 1, FileOptions.WriteThrough);
            }
            catch (IOException ex)
            {
                // Every IOException raised while opening is reported as a concurrent scan, with
                // the cause kept as the inner exception.
                throw new IOException("该卷已有扫描任务，拒绝并发状态提交: " + volume, ex);
            }
        }

        /// <summary>
        /// 提交卷状态：同目录 temp 写（线程化 guid 名，Create 新建防撞）→ 写 header+payload →
        /// flush(true) → 目标已存在用 File.Replace（无 .bak）/ 不存在用 File.Move →
        /// 任何失败 finally 清理 temp。返回写入路径。
        /// </summary>
        public string Commit(ScanVolumeState state)
        {
            var payload = SerializePayload(state);
            // The header and payload are built before touching the disk, so a serialization
            // failure leaves no files behind.
            var header = HeaderPrefix + Sha256Hex(payload);

            Directory.CreateDirectory(_directory);
            // Volume must be non-empty; its first character chooses the target file.
            var target = PathFor(state.Volume[0]);
            // The temp file sits in the same directory as the target so the final Replace or Move
            // stays on one volume; the GUID in "N" format makes the name unique.
            var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var committed = false;
            // This hook runs before the try block, so an exception from it has no temp file to
            // clean up.
            TestHookBeforeWrite?.Invoke();
            try
            {
                // CreateNew fails instead of overwriting if the temp name already exists.
                using (var tempStream = new FileStream(temp, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                using (var writer = new StreamWriter(tempStream, new UTF8Encoding(false)))
                {
                    writer.Write(header);
                    writer.Write('\n');
                    writer.Write(payload);
                    // The writer's buffer must reach the stream first; Flush(true) then asks the
                    // OS to write the bytes through to disk before the rename.
                    writer.Flush();
                    tempStream.Flush(true);
                }

                TestHookAfterFlush?.Invoke();
                if (File.Exists(target))
                {
                    // File.Replace needs an existing target; the null backup argument means no
                    // backup file is kept.
                    File.Replace(temp, target, null);
                }
                else
                {
                    File.Move(temp, target);
                }
                // The flag is set only after the rename succeeds, so a failure anywhere above,
                // including a hook exception, sends the finally block to delete the temp file.
                committed = true;
                return target;
            }
            finally
            {
                if (!committed)
                {
                    // Swallowing a cleanup error lets the original exception propagate unchanged.
                    try { File.Delete(temp); }
                    catch { /* 清理失败不掩盖原异常 */ }
                }
            }
        }

        /// <summary>测试钩：临时文件落盘之后、替换目标之前触发（故障注入用）。</summary>
        internal static System.Action TestHookAfterFlush;

        /// <summary>测试钩：写临时文件之前触发（故障注入用）。</summary>
        internal static System.Action TestHookBeforeWrite;

        /// <summary>
        /// 读取并校验：第一行 header 格式 + sha256 一致，再手解析 payload。
        /// 任一步骤失败返 null（绝不回滚 NextUsn——丢失只导致重放，见设计文档 §3.3.8）。
        /// </summary>
        public ScanVolumeState TryLoad(char volume)
        {
            // Callers cannot tell apart a missing file, a bad header, a hash mismatch, a parse
            // failure or an I/O exception: each one returns null.
            var target = PathFor(volume);
            try
            {
                if (!File.Exists(target))
                {
                    return null;
                }
                var text = File.ReadAllText(target, Encoding.UTF8);
                // Only the first '\n' separates header from payload; the payload is everything
                // after it.
                var newline = text.IndexOf('\n');
                if (newline < 0)
                {
                    return null;
                }
                // TrimEnd('\r') accepts a CRLF-terminated header line.
                var headerLine = text.Substring(0, newline).TrimEnd('\r');
                if (!headerLine.StartsWith(HeaderPrefix, StringComparison.Ordinal))
                {
                    return null;
                }
                var declaredHash = headerLine.Substring(HeaderPrefix.Length);
                // Any trailing newline after the payload is part of the hashed text, so an editor
                // adding one makes the hash check fail.
                var payload = text.Substring(newline + 1);
                // The comparison is ordinal, so the declared hash must be lowercase, as Sha256Hex
                // produces it.
                if (!string.Equals(Sha256Hex(payload), declaredHash, StringComparison.Ordinal))
                {
                    return null;
                }
                // A payload that passes the hash can still be rejected here, which also yields
                // null.
                return DeserializePayload(payload);
            }
            catch
            {
                return null;
            }
        }

        // --- payload 序列化：固定字段顺序拼接 ---

        internal static string SerializePayload(ScanVolumeState s)
        {
            var b = new StringBuilder();
            // Key order here is a contract: DeserializePayload looks for each key only after the
            // previous value. Hex widths are fixed (serial 8, IDs 16), and "o" gives a round-trip
            // timestamp.
            b.Append("{\"schema\":").Append(s.Schema)
             .Append(",\"volume\":\"").Append(s.Volume).Append('"')
             .Append(",\"volumeSerial\":\"").Append(s.VolumeSerial.ToString("X8")).Append('"')
             .Append(",\"journalId\":\"").Append(s.JournalId.ToString("X16")).Append('"')
             .Append(",\"nextUsn\":").Append(s.NextUsn)
             .Append(",\"timestampUtc\":\"")
             .Append(s.TimestampUtc.ToString("o")).Append('"')
             .Append(",\"hits\":[");
            for (var i = 0; i < s.Hits.Count; i++)
            {
                var h = s.Hits[i];
                if (i > 0)
                {
                    b.Append(',');
                }
                b.Append("{\"path\":\"").Append(Escape(h.Path)).Append('"')
                 .Append(",\"name\":\"").Append(Escape(h.Name)).Append('"')
                 .Append(",\"frn\":\"").Append(h.Frn.ToString("X16")).Append('"')
                 .Append(",\"source\":\"").Append(h.Source).Append('"')
                 .Append(",\"missing\":").Append(h.Missing ? "true" : "false")
                 .Append('}');
            }
            b.Append("]}");
            return b.ToString();
        }

        private static ScanVolumeState DeserializePayload(string payload)
        {
            // pos is shared across the header fields, so each key is looked up only after the end
            // of the previous value.
            var s = new ScanVolumeState();
            var pos = 0;
            string raw;
            int schema;
            // Any schema other than CurrentSchema is rejected, so files in an older layout are
            // discarded.
            if (!TryGet(payload, "\"schema\":", ref pos, out raw) ||
                !int.TryParse(raw, out schema) || schema != ScanVolumeState.CurrentSchema)
            {
                return null;
            }
            string volume;
            // The volume must be one uppercase letter A to Z; "e" or "EF" are rejected.
            if (!TryGet(payload, "\"volume\":\"", ref pos, out volume) || volume.Length != 1 ||
                volume[0] < 'A' || volume[0] > 'Z')
            {
                return null;
            }
            string serialText;
            uint serial;
            // The serial and journal ID are read as hex, matching the X8 and X16 formats used when
            // writing.
            if (!TryGet(payload, "\"volumeSerial\":\"", ref pos, out serialText) ||
                !uint.TryParse(serialText, NumberStyles.HexNumber, null, out serial))
            {
                return null;
            }
            string journalText;
            ulong journal;
            if (!TryGet(payload, "\"journalId\":\"", ref pos, out journalText) ||
                !ulong.TryParse(journalText, NumberStyles.HexNumber, null, out journal))
            {
                return null;
            }
            string usnText;
            long nextUsn;
            if (!TryGet(payload, "\"nextUsn\":", ref pos, out usnText) ||
                !long.TryParse(usnText, out nextUsn))
            {
                return null;
            }
            s.Volume = volume;
            s.VolumeSerial = serial;
            s.JournalId = journal;
            s.NextUsn = nextUsn;

            // hits 数组：逐对象扫描，字段顺序固定
            var p = payload.IndexOf("\"hits\":[", StringComparison.Ordinal);
            if (p < 0)
            {
                return null;
            }
            p += "\"hits\":[".Length;
            // Commas and whitespace between objects are skipped, and the loop stops at the first
            // ']' outside an object.
            while (p < payload.Length && payload[p] != ']')
            {
                if (char.IsWhiteSpace(payload[p]))
                {
                    p++;
                    continue;
                }
                if (payload[p] == ',')
                {
                    p++;
                    continue;
                }
                // Any other character between objects makes the whole payload invalid.
                if (payload[p] != '{')
                {
                    return null;
                }
                // String contents are skipped while searching, so a path containing '}' does not
                // end the object early.
                var objEnd = FindObjectEnd(payload, p);
                if (objEnd < 0)
                {
                    return null;
                }
                // Each hit is parsed from its own substring, so its keys cannot match text in a
                // neighbouring object.
                var objText = payload.Substring(p, objEnd - p + 1);
                var q = 0;
                string path, name, frnText, source, missingText;
                // q is shared across these calls, so the five keys must appear in exactly this
                // order inside each object.
                if (!TryGet(objText, "\"path\":\"", ref q, out path) ||
                    !TryGet(objText, "\"name\":\"", ref q, out name) ||
                    !TryGet(objText, "\"frn\":\"", ref q, out frnText) ||
                    !TryGet(objText, "\"source\":\"", ref q, out source) ||
                    !TryGet(objText, "\"missing\":", ref q, out missingText))
                {
                    return null;
                }
                ulong frn;
                if (!ulong.TryParse(frnText, NumberStyles.HexNumber, null, out frn))
                {
                    return null;
                }
                s.Hits.Add(new ScanHit
                {
                    Path = path,
                    Name = name,
                    Frn = frn,
                    Source = source,
                    Missing = missingText.Trim().StartsWith("true", StringComparison.Ordinal)
                });
                // Scanning continues just past this object's closing brace.
                p = objEnd + 1;
            }
            return s;
        }

        /// <summary>从 pos 起找到 key 并读取其字符串/数值值。</summary>
        private static bool TryGet(string text, string key, ref int pos, out string value)
        {
            // A key ending in ":" denotes an unquoted number or boolean read up to the next ',' or
            // '}'; a key ending in a quote denotes a string read up to its closing unescaped
            // quote.
            value = null;
            var start = text.IndexOf(key, pos, StringComparison.Ordinal);
            if (start < 0)
            {
                return false;
            }
            var valueStart = start + key.Length;
            if (key.EndsWith("\":", StringComparison.Ordinal))
            {
                // 数值或布尔：读到 , 或 }
                var stop = text.IndexOfAny(new[] { ',', '}' }, valueStart);
                if (stop < 0)
                {
                    return false;
                }
                // For example, text ,"nextUsn":1234,"timestampUtc"... yields "1234", and pos moves
                // past that comma.
                value = text.Substring(valueStart, stop - valueStart);
                pos = stop + 1;
                return true;
            }
            // 字符串：读到未转义的 "
            var sb = new StringBuilder();
            var i = valueStart;
            while (i < text.Length)
            {
                var c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    // A backslash takes the next character literally, so \" contributes a quote
                    // and \\ a backslash.
                    sb.Append(text[i + 1]);
                    i += 2;
                    continue;
                }
                if (c == '"')
                {
                    break;
                }
                sb.Append(c);
                i++;
            }
            // Reaching the end without a closing quote means the string is unterminated, so the
            // lookup fails.
            if (i >= text.Length)
            {
                return false;
            }
            value = sb.ToString();
            // pos moves past the closing quote, so the next key is searched after this value.
            pos = i + 1;
            return true;
        }

        /// <summary>含转义感知的找对象结束 '}'（值为数值/布尔/字符串均可）。</summary>
        private static int FindObjectEnd(string payload, int start)
        {
            // Nesting is not tracked: the first '}' outside a string ends the object, which fits
            // hit objects because they hold only flat fields.
            var inString = false;
            for (var i = start + 1; i < payload.Length; i++)
            {
                var c = payload[i];
                if (inString)
                {
                    if (c == '\\')
                    {
                        // The character after a backslash is skipped, so \" does not end the
                        // string.
                        i++;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                    continue;
                }
                if (c == '"')
                {
                    inString = true;
                    continue;
                }
                if (c == '}')
                {
                    return i;
                }
            }
            return -1;
        }

        private static string Escape(string s)
        {
            return CoreText.EscapeJson(s);
        }

        /// <summary>payload 的 SHA256 摘要（小写十六进制，测试可见）。</summary>
        internal static string Sha256Hex(string payload)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(payload));
                // BitConverter produces "AB-CD-..." from the 32 digest bytes; removing the dashes
                // and lowercasing gives 64 hex characters, the form TryLoad compares against.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
