/*
 * Sets up a per-scan session directory and the values that tie a worker's result back to the UI
 * that started it, then carries the result across as a small text envelope. Create or CreateAt
 * makes the directory, draws a session token and a nonce, and records the current user's SID. The
 * Build*Arguments methods pass the result path, nonce and SID to the worker on its command line.
 * On the worker side, WriteResultAt writes a temp file and publishes it as result.json only if the
 * path still passes IsWorkerResultPath. TryValidate then checks the version line and the nonce
 * before returning the JSON text. ScanElevationAttempt turns a declined elevation into a Cancelled
 * outcome instead of an exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace CADGuard.Core
{
    /// <summary>
    /// 单次扫描的会话: UI 与 Worker 之间的结果完整性协议。
    ///
    /// 目录: %ProgramData%\CADGuard-Results-v1\session-&lt;随机&gt;。
    /// 信封格式(版本 1):
    ///   CADGUARD-RESULT 1
    ///   nonce=&lt;nonce&gt;
    ///   &lt;JSON 段&gt;
    /// UI 校验: 版本行与 nonce 必须与它自己生成并传给 Worker 的值一致。
    /// 结果先以 CreateNew 写入临时文件, 再移动或替换为 result.json。
    /// </summary>
    public sealed class ScanSession
    {
        /// <summary>
        /// Written into the envelope's first line and required there when reading, so a file whose
        /// first line reads "CADGUARD-RESULT 2" is rejected.
        /// </summary>
        public const int CurrentSchemaVersion = 1;
        /// <summary>
        /// 256 MiB. Checked against the open file's length before any text is read.
        /// </summary>
        private const long MaxResultBytes = 256L * 1024 * 1024; // 上限, 防内存攻击
        private const string MagicLine = "CADGUARD-RESULT";

        private const uint GenericRead = 0x80000000u;
        /// <summary>
        /// Other handles may read the file, but not write or delete it, while TryValidate holds it
        /// open.
        /// </summary>
        private const uint FileShareRead = 0x00000001u;
        private const uint OpenExisting = 3u;
        /// <summary>
        /// Opens a reparse point itself instead of its target, so a linked result.json is seen as a
        /// link and refused by the attribute check rather than followed.
        /// </summary>
        private const uint FileFlagOpenReparsePoint = 0x00200000u;
        private const uint FileFlagSequentialScan = 0x08000000u;

        /// <summary>
        /// SetLastError lets TryValidate read the failure code through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(
            string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        public string SessionId { get; }
        public string Nonce { get; }
        /// <summary>
        /// Must already exist for any write. WriteEnvelope never creates it.
        /// </summary>
        public string ResultDir { get; }
        public string ResultPath { get; }
        /// <summary>
        /// The account SID captured when the session was created, passed to the worker as
        /// --caller-sid.
        /// </summary>
        public string CallerSid { get; }

        private ScanSession(string sessionId, string nonce, string resultDir, string callerSid)
        {
            SessionId = sessionId;
            Nonce = nonce;
            ResultDir = resultDir;
            // Always result.json inside the session directory, which is the only file name
            // IsWorkerResultPath accepts.
            ResultPath = Path.Combine(resultDir, "result.json");
            CallerSid = callerSid;
        }

        /// <summary>
        /// Sits under the all-users application data folder, so the UI and an elevated worker
        /// resolve the same root.
        /// </summary>
        public static string DefaultRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), // ProgramData
            "CADGuard-Results-v1");

        /// <summary>为一次扫描创建会话并写上 UI SID。</summary>
        public static ScanSession Create()
        {
            // The directory token and the nonce come from two separate RandomToken calls.
            var sid = CoreText.RandomToken();
            var sessionDir = Path.Combine(DefaultRoot, "session-" + sid);
            // The worker never creates the session directory, so it is made here as CreateAt does.
            Directory.CreateDirectory(sessionDir);
            // If CurrentUserSid throws, the session directory created above stays on disk.
            return new ScanSession(sid, CoreText.RandomToken(), sessionDir, CurrentUserSid());
        }

        /// <summary>
        /// 在调用方指定的本地根目录下创建会话(测试与离线分析入口)。
        /// 根必须是本地绝对路径且不得是重解析点。
        /// </summary>
        public static ScanSession CreateAt(string rootBase)
        {
            // UNC paths, with either slash, are rejected before GetFullPath, so a session root can
            // never be on a network share.
            if (string.IsNullOrWhiteSpace(rootBase) || rootBase.Replace('/', '\\').StartsWith(@"\\", StringComparison.Ordinal))
            {
                throw new ArgumentException("会话根必须是本地绝对路径");
            }
            // The root is created if it is absent, then refused if the root itself is a reparse
            // point.
            var root = Path.GetFullPath(rootBase);
            Directory.CreateDirectory(root);
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("会话根是重解析点: " + root);
            }
            // 随机名碰撞时换名重试。
            for (var attempt = 0; attempt < 5; attempt++)
            {
                var sid = CoreText.RandomToken();
                var sessionDir = Path.Combine(root, "session-" + sid);
                // An existing directory counts as a name collision. Up to five tokens are tried
                // before IOException is thrown.
                if (!Directory.Exists(sessionDir))
                {
                    Directory.CreateDirectory(sessionDir);
                    return new ScanSession(sid, CoreText.RandomToken(), sessionDir, CurrentUserSid());
                }
            }
            throw new IOException("会话目录创建失败（连续碰撞）");
        }

        /// <summary>
        /// 构造扫描 Worker 参数。盘符必须是 A-Z 的单个 ASCII 字母, 绝不含 ":";
        /// 拼参数前拒绝任何非法盘符。
        /// </summary>
        public string[] BuildWorkerArguments(System.Collections.Generic.IEnumerable<string> volumes, bool fullScan)
        {
            if (volumes == null) throw new ArgumentException("卷参数为空");
            var cleaned = new System.Collections.Generic.List<string>();
            foreach (var v in volumes)
            {
                // Each entry must be exactly one character, so "C:" or "CD" fails before any
                // argument is built.
                if (string.IsNullOrEmpty(v) || v.Length != 1)
                    throw new ArgumentException("非法卷参数: " + v);
                // Upper-casing before the A-Z test lets "c" through as "C", while non-ASCII
                // letters still fail.
                var ch = char.ToUpperInvariant(v[0]);
                if (ch < 'A' || ch > 'Z') throw new ArgumentException("非法卷参数: " + v);
                // Duplicates are dropped without regard to case, keeping first-seen order. For
                // example, {"d","C","D"} yields --volumes D C.
                if (!cleaned.Contains(ch.ToString())) cleaned.Add(ch.ToString());
            }
            // Refuses to build an argument array that names no volume.
            if (cleaned.Count == 0) throw new ArgumentException("卷参数为空");
            // For example, {"c"} with fullScan yields: --volumes C --json <ResultPath> --nonce
            // <Nonce> --caller-sid <CallerSid> --full.
            var args = new System.Collections.Generic.List<string> { "--volumes" };
            args.AddRange(cleaned);   // 全部是单个 ASCII 大写字母, 永不含 ":"
            args.Add("--json");
            args.Add(ResultPath);
            args.Add("--nonce");
            args.Add(Nonce);
            args.Add("--caller-sid");
            args.Add(CallerSid);
            if (fullScan) args.Add("--full");
            return args.ToArray();
        }

        /// <summary>
        /// Quarantine needs the report's operationId. Delete and restore pass null, so their
        /// argument arrays carry no operation id.
        /// </summary>
        public string[] BuildQuarantineArguments(string operationId, System.Collections.Generic.IEnumerable<string> candidateIds)
            => BuildActionArguments("--quarantine", operationId, candidateIds);
        public string[] BuildDeleteQuarantineArguments(System.Collections.Generic.IEnumerable<string> quarantineIds)
            => BuildActionArguments("--delete-quarantine", null, quarantineIds);
        public string[] BuildRestoreArguments(System.Collections.Generic.IEnumerable<string> quarantineIds)
            => BuildActionArguments("--restore", null, quarantineIds);
        /// <summary>
        /// Listing takes no ids, so it skips BuildActionArguments and its id checks.
        /// </summary>
        public string[] BuildListQuarantineArguments()
            => new[] { "--list-quarantine", "--json", ResultPath, "--nonce", Nonce, "--caller-sid", CallerSid };
        private string[] BuildActionArguments(string command, string operationId, System.Collections.Generic.IEnumerable<string> ids)
        {
            if (command == "--quarantine" && !CoreText.IsNonceShape(operationId)) throw new ArgumentException("operationId 必须是 32 位小写 hex");
            var list = System.Linq.Enumerable.ToList(ids ?? new string[0]);
            // The id list must hold 1 to 256 entries, all distinct under ordinal comparison and
            // all in nonce shape. For example, 257 ids fail, and so does one id given twice.
            if (list.Count == 0 || list.Count > 256 || System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(list, StringComparer.Ordinal)) != list.Count || System.Linq.Enumerable.Any(list, id => !CoreText.IsNonceShape(id))) throw new ArgumentException("操作 id 列表非法、重复或超过 256 项");
            var args = new System.Collections.Generic.List<string> { command };
            if (operationId != null) args.Add(operationId);
            // The layout is the command, the optional operation id, --items and the ids, then the
            // same --json, --nonce and --caller-sid trio the scan command uses.
            args.Add("--items"); args.AddRange(list); args.Add("--json"); args.Add(ResultPath); args.Add("--nonce"); args.Add(Nonce); args.Add("--caller-sid"); args.Add(CallerSid);
            return args.ToArray();
        }

        /// <summary>(兼容入口) 默认信封版本1。</summary>
        public void WriteResult(string payloadJson) => WriteEnvelope(ResultPath, Nonce, payloadJson);

        /// <summary>Worker 侧入口: 使用 UI 传入的 nonce, 不得自行生成。</summary>
        public static void WriteResultAt(string resultPath, string nonce, string payloadJson)
        {
            // The path is checked here before anything is written, and WriteEnvelope checks it
            // again just before publishing.
            if (!IsWorkerResultPath(resultPath)) throw new IOException("结果路径不是合法的本地会话 result.json");
            if (!CoreText.IsNonceShape(nonce)) throw new IOException("nonce 形状不合法（Worker 侧拒绝写入）");
            WriteEnvelope(resultPath, nonce, payloadJson);
        }

        /// <summary>拒绝 UNC/宿主混用及父/结果本身链上任何重解析点；不会创建或替换路径。</summary>
        public static bool IsWorkerResultPath(string resultPath)
        {
            // Paths starting with two slashes of either kind are rejected before GetFullPath, so UNC
            // and device paths never reach the filesystem checks.
            if (string.IsNullOrWhiteSpace(resultPath) || resultPath.Replace('/', '\\').StartsWith(@"\\", StringComparison.Ordinal)) return false;
            string full;
            // Any GetFullPath failure yields false instead of an exception.
            try { full = Path.GetFullPath(resultPath); } catch { return false; }
            if (!string.Equals(Path.GetFileName(full), "result.json", StringComparison.OrdinalIgnoreCase)) return false;
            var dir = Path.GetDirectoryName(full);
            // The session directory must already exist; this check never creates it.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
            var dirName = Path.GetFileName(dir);
            // "session-" is 8 characters, so a length of 40 leaves exactly 32 characters, and
            // those must be lowercase hex.
            if (dirName == null || !dirName.StartsWith("session-", StringComparison.Ordinal) || dirName.Length != 40 || !CoreText.IsLowerHex(dirName.Substring(8))) return false;
            try
            {
                // Walks from the session directory up to the drive root, so a reparse point at any
                // level of the chain makes the path invalid. An error while reading attributes
                // also yields false.
                for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
                    if ((d.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// 只校验默认产品根(`%ProgramData%\CADGuard-Results-v1`)的严格规范会话路径
        /// (`session-&lt;32hex&gt;\result.json`)。
        /// 用于 UI 把正式扫描信封交给结果 codec 之前收紧来源:
        /// 拦住 UNC、任意本地绝对路径以及「默认根但目录名不合法」等混淆输入。
        /// 自定义根(例如离线复核根)仍只走信封 nonce 校验,语义不变。
        /// </summary>
        public static bool IsDefaultWorkerResultPathShape(string resultPath)
        {
            // Unlike IsWorkerResultPath, this does not need the directory to exist and does not
            // inspect reparse points. It compares the session directory's parent with DefaultRoot.
            if (string.IsNullOrWhiteSpace(resultPath) || resultPath.StartsWith(@"\\", StringComparison.Ordinal))
                return false;
            string full;
            try { full = Path.GetFullPath(resultPath); } catch { return false; }
            if (!string.Equals(Path.GetFileName(full), "result.json", StringComparison.OrdinalIgnoreCase))
                return false;
            var dir = Path.GetDirectoryName(full);
            var dirName = Path.GetFileName(dir);
            if (dirName == null || !dirName.StartsWith("session-", StringComparison.Ordinal)
                || dirName.Length != 40 || !CoreText.IsLowerHex(dirName.Substring(8)))
                return false;
            // Trailing separators are trimmed so the root matches GetDirectoryName's form. For
            // example, DefaultRoot\session-<32 hex>\result.json passes, while the same names under
            // any other parent fail.
            var defaultRoot = Path.GetFullPath(DefaultRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(Path.GetDirectoryName(dir), defaultRoot, StringComparison.OrdinalIgnoreCase);
        }

        private static void WriteEnvelope(string resultPath, string nonce, string payloadJson)
        {
            var dir = Path.GetDirectoryName(resultPath);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                throw new IOException("会话目录不存在（不得自行创建）");
            var sb = new StringBuilder();
            // The envelope text is "CADGUARD-RESULT 1", CRLF, "nonce=" plus the nonce, CRLF, then
            // the JSON. A blank payload is written as the literal null, which TryValidate passes
            // on but ScanReportCodec.TryParse refuses because it is not an object.
            sb.Append(MagicLine).Append(' ').Append(CurrentSchemaVersion).Append("\r\n");
            sb.Append("nonce=").Append(nonce).Append("\r\n");
            sb.Append(string.IsNullOrWhiteSpace(payloadJson) ? "null" : payloadJson);
            var data = Encoding.UTF8.GetBytes(sb.ToString());
            // CreateNew: 临时文件已存在或碰撞时失败, 绝不覆盖。
            var tmp = Path.Combine(dir, "result-" + CoreText.RandomToken() + ".tmp");
            var moved = false;
            try
            {
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Flush(true) makes sure the full envelope is on disk before the file is
                    // published under its final name.
                    fs.Write(data, 0, data.Length); fs.Flush(true);
                }
                // The parent chain is checked again after the write. If the check fails, this
                // throws and the finally block removes the temp file.
                if (!IsWorkerResultPath(resultPath)) throw new IOException("发布前会话父链发生变化");
                // Moves the file when no result exists yet, otherwise calls Replace so an earlier
                // result is swapped out. The null argument means no backup is kept.
                if (!File.Exists(resultPath)) File.Move(tmp, resultPath); else File.Replace(tmp, resultPath, null);
                // moved is set only after publishing succeeds. Any earlier failure leaves it
                // false, so the finally block deletes the temp file and ignores delete errors.
                moved = true;
            }
            finally { if (!moved) { try { File.Delete(tmp); } catch { } } }
        }

        /// <summary>
        /// 校验并读取结果。防替换: 不匹配的结果不被消费,
        /// 而是报"结果无效/可能被替换"。
        /// </summary>
        public bool TryValidate(out string payloadJson, out string failure)
        {
            payloadJson = null; failure = null;
            // Any exception along the way yields a failure message that holds only the exception's
            // type name.
            try
            {
                string magicLine, nonceLine, payloadText;
                using (var handle = CreateFile(ResultPath,
                    GenericRead, FileShareRead, IntPtr.Zero,
                    OpenExisting, FileFlagOpenReparsePoint | FileFlagSequentialScan,
                    IntPtr.Zero))
                {
                    if (handle.IsInvalid)
                    {
                        // Read right after the failed CreateFile call so the code reflects that
                        // failure, for example the file-not-found code when no result exists yet.
                        var errorCode = Marshal.GetLastWin32Error();
                        handle.Dispose();
                        failure = "结果文件无法安全打开，win32=" + errorCode.ToString();
                        return false;
                    }
                    using (handle)
                    using (var stream = new FileStream(handle, FileAccess.Read, 64 * 1024, false))
                    {
                        FileInfoNative.ByHandleFileInformation info;
                        // Information is read through the same handle the content is read from, so
                        // the checks and the content concern one file.
                        if (!FileInfoNative.GetFileInformationByHandle(handle, out info))
                        {
                            failure = "结果文件身份读取失败";
                            return false;
                        }
                        // 0x0400 is the Windows reparse-point file attribute.
                        if ((info.FileAttributes & 0x0400u) != 0)
                        {
                            failure = "结果是重解析点";
                            return false;
                        }
                        // The size is checked on the open stream before reading, so an oversized
                        // file is refused without being loaded.
                        if (stream.Length > MaxResultBytes)
                        {
                            failure = "结果文件超过大小上限"; return false;
                        }
                        // Byte order mark detection is off, so the bytes are decoded as UTF-8, as
                        // WriteEnvelope writes them.
                        using (var reader = new StreamReader(stream, Encoding.UTF8, false))
                        {
                            // ReadLine stops at CR, LF or CRLF, so the CRLF that WriteEnvelope
                            // writes separates the lines. payloadText stays null when the nonce
                            // line is missing.
                            magicLine = reader.ReadLine();
                            nonceLine = magicLine == null ? null : reader.ReadLine();
                            payloadText = nonceLine == null ? null : reader.ReadToEnd();
                        }
                    }
                }

                if (magicLine == null) { failure = "信封缺行"; return false; }
                if (nonceLine == null) { failure = "信封缺 payload 段"; return false; }
                var expectedMagic = MagicLine + " " + CurrentSchemaVersion;
                // Compared ordinally, so "cadguard-result 1" or a trailing space fails.
                if (!string.Equals(magicLine, expectedMagic, StringComparison.Ordinal))
                { failure = "信封版本行不匹配"; return false; }

                var expectedNonceLine = "nonce=" + Nonce;
                // A file written for another session carries a different nonce line and is
                // rejected, even though it sits at this path.
                if (!string.Equals(nonceLine, expectedNonceLine, StringComparison.Ordinal))
                { failure = "nonce 不匹配（结果可能被替换）"; return false; }

                // Only trailing CR and LF are removed. A payload that is whitespace only fails the
                // next check, while the literal "null" passes.
                payloadJson = payloadText.TrimEnd('\r', '\n');
                if (string.IsNullOrWhiteSpace(payloadJson)) { failure = "payload 为空"; return false; }
                return true;
            }
            catch (Exception ex) { failure = "读取失败: " + ex.GetType().Name; return false; }
        }

        private static string CurrentUserSid()
        {
            using (var id = WindowsIdentity.GetCurrent())
            {
                // User can be null. Session creation then fails with IOException rather than
                // passing an empty SID.
                var sid = id.User?.Value;
                if (sid == null) throw new IOException("无法确定当前用户 SID");
                return sid;
            }
        }
    }

    /// <summary>
    /// 扫描的"提权尝试"结果。把 UAC 取消做成一个无异常的、可被状态机消费的
    /// outcome; 其它领域异常原样冒泡、不被吞掉、也不当作"已取消"。
    /// </summary>
    internal sealed class ScanElevationOutcome
    {
        /// <summary>提权成功且提权 Worker 给出了报告; 取消路径为 null。</summary>
        internal ScanReport Report { get; set; }
        /// <summary>用户在 UAC 提示处选择"否": Win32 取消码 1223。</summary>
        internal bool Cancelled { get; set; }
    }

    /// <summary>
    /// 提权尝试辅助器——不触 UI、不建进程,
    /// 只对一个注入的提权动作做"取消 vs 成功 vs 冒泡"的判定: 1223
    /// 取消码被识别为 Cancelled, 不吞掉其它异常, 成功直接透出报告。
    /// </summary>
    internal static class ScanElevationAttempt
    {
        /// <summary>
        /// Calls elevatedScan once and passes its report through unchanged, even if it is null.
        /// Only a Win32Exception with code 1223 becomes Cancelled; other Win32 codes and all other
        /// exceptions reach the caller as they are. A null delegate throws before anything runs.
        /// </summary>
        internal static ScanElevationOutcome Run(Func<ScanReport> elevatedScan)
        {
            if (elevatedScan == null) throw new ArgumentNullException(nameof(elevatedScan));
            try
            {
                return new ScanElevationOutcome { Report = elevatedScan() };
            }
            catch (System.ComponentModel.Win32Exception wex) when (wex.NativeErrorCode == 1223)
            {
                return new ScanElevationOutcome { Cancelled = true };
            }
        }
    }
}
