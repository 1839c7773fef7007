/*
 * Decides from a file's name and leading bytes whether a scan candidate counts as confirmed virus
 * content, and groups small helpers shared by the core. Inspect confirms residual backup names
 * without reading the disk, and otherwise reads a bounded prefix of .mnl/.lsp or .fas/.vlx files
 * and searches it for case-insensitive ASCII markers. ElevatedLaunchGuard checks that a worker
 * executable sits beside the main program, holds non-reparse handles on its directory chain, and
 * requires a signature or hash match before handing those handles back as FileLock. The remaining
 * types supply JSON escaping, random tokens and display labels.
 */
using System;
using System.IO;

namespace CADGuard.Core
{
    // 扫描器对单个文件的"内容确认"结论。
    public sealed class ContentInspection
    {
        // 该候选是否被确认为病毒内容或病毒残留备份。
        public bool Confirmed { get; private set; }

        // 给用户的判定依据（一句话，无路径）。
        public string Evidence { get; private set; }

        /// <summary>
        /// Null evidence is stored as an empty string, so callers can show Evidence without a null
        /// check.
        /// </summary>
        private ContentInspection(bool confirmed, string evidence)
        {
            Confirmed = confirmed;
            Evidence = evidence ?? "";
        }

        internal static ContentInspection ConfirmedWith(string evidence)
        {
            return new ContentInspection(true, evidence);
        }

        // 不予确认。
        internal static readonly ContentInspection NotConfirmed =
            new ContentInspection(false, "");
    }

    // 对单个扫描候选做内容判定的接口。
    public interface IContentInspector
    {
        ContentInspection Inspect(ScanCandidate candidate);
    }

    // 默认实现：先做文件名确认，再做内容抽样。读盘上限以小常数约束；
    // 遇到重解析点或读盘失败时一律返回 NotConfirmed。
    public sealed class ContentInspector : IContentInspector
    {
        // 单文件读盘上限。
        private const int MaxTextBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Compiled files get twice the text limit, 8 MiB against 4 MiB, and markers that lie
        /// beyond the limit are never seen.
        /// </summary>
        private const int MaxBinaryBytes = 8 * 1024 * 1024;

        // 对单个扫描候选做内容判定。规则：
        //  - 文件名为 beifen.bak / bankup.bak：病毒残留的复活备份，直接确认。
        //  - .mnl / .lsp：读取文件头部做内容抽样：
        //      * 含 "vl-file-copy" 且含 "acaddoc.fas"
        //      * 含 "beifen.bak" 或 "bankup.bak"
        //      * 含 "vl-file-copy" 且含 "acad.fas"
        //  - .fas / .vlx：仅当内嵌 beifen.bak / bankup.bak 时确认。
        //  - 其余扩展名、重解析点或读盘失败 → NotConfirmed。
        public ContentInspection Inspect(ScanCandidate candidate)
        {
            // Candidates flagged Missing, or with no path, are rejected before any disk access.
            if (candidate == null || candidate.Missing) return ContentInspection.NotConfirmed;
            if (string.IsNullOrEmpty(candidate.Path)) return ContentInspection.NotConfirmed;

            string name = candidate.Name ?? "";

            // --- 第 1 段：文件名确认（无需读盘）-------------------------------
            if (IsResidualName(name))
            {
                return ContentInspection.ConfirmedWith(
                    "病毒残留的复活备份文件");
            }

            // --- 第 2 段：MNL/LSP 与 FAS/VLX 文件的内容抽样 ------------------
            string ext = Path.GetExtension(name);
            // The extension comes from Name, not Path, so the name field decides which branch runs
            // and which read limit applies.
            bool isTextual = string.Equals(ext, ".mnl", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(ext, ".lsp", StringComparison.OrdinalIgnoreCase);

            bool isFascom =
                string.Equals(ext, ".fas", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".vlx", StringComparison.OrdinalIgnoreCase);
            if (!isTextual && !isFascom) return ContentInspection.NotConfirmed;

            byte[] content;
            try
            {
                // The attribute check and the read both sit inside the try, so a vanished, locked
                // or unreadable file becomes NotConfirmed instead of an exception. A reparse point
                // is refused without being read.
                FileAttributes attr = File.GetAttributes(candidate.Path);
                if ((attr & FileAttributes.ReparsePoint) != 0) return ContentInspection.NotConfirmed;

                // For example, a 10 MB .fas is read only up to 8 MiB, while a 1 KB .lsp is read
                // whole.
                content = ReadPrefix(candidate.Path, isTextual ? MaxTextBytes : MaxBinaryBytes);
            }
            catch (Exception)
            {
                return ContentInspection.NotConfirmed;
            }

            if (isTextual)
            {
                return InspectText(content);
            }
            return InspectBinary(content);
        }

        // 文本 .mnl/.lsp 内容抽样。
        private static ContentInspection InspectText(byte[] content)
        {
            // 把自己复制成 acaddoc.fas。
            bool hasCopy = ContainsAscii(content, "vl-file-copy");
            // The copy call alone is not evidence and must appear together with a target name. The
            // two markers can lie anywhere in the prefix and need not be near each other.
            if (hasCopy && ContainsAscii(content, "acaddoc.fas"))
            {
                return ContentInspection.ConfirmedWith(
                    "文件内含把自己复制成 acaddoc.fas 的代码（病毒行为）");
            }

            // 病毒内嵌的复活备份文件名。
            if (ContainsAscii(content, "beifen.bak") || ContainsAscii(content, "bankup.bak"))
            {
                return ContentInspection.ConfirmedWith(
                    "文件内引用了病毒复活备份文件（beifen.bak / bankup.bak）");
            }

            // 把自己复制成 acad.fas。
            if (hasCopy && ContainsAscii(content, "acad.fas"))
            {
                return ContentInspection.ConfirmedWith(
                    "文件内含把自己复制成 acad.fas 的代码（病毒行为）");
            }

            return ContentInspection.NotConfirmed;
        }

        private static ContentInspection InspectBinary(byte[] content)
        {
            // Compiled files are confirmed only by the embedded backup names. The copy-call
            // markers used for text files are not searched here.
            if (!ContainsAscii(content, "beifen.bak")
                && !ContainsAscii(content, "bankup.bak"))
            {
                return ContentInspection.NotConfirmed;
            }

            return ContentInspection.ConfirmedWith(
                "文件内嵌有病毒复活备份文件名（beifen.bak / bankup.bak）");
        }

        // 病毒内嵌的复活备份文件名。
        private static bool IsResidualName(string name)
        {
            if (string.Equals(name, "beifen.bak", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(name, "bankup.bak", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static byte[] ReadPrefix(string path, int maxBytes)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
            {
                // The length is capped before allocation, so memory use never exceeds maxBytes,
                // and a file shorter than the cap is read whole.
                int length = (int)Math.Min(stream.Length, maxBytes);
                var data = new byte[length];
                int offset = 0;
                while (offset < length)
                {
                    int read = stream.Read(data, offset, length - offset);
                    // Read may return fewer bytes than asked, so the loop continues until the
                    // buffer fills or Read returns 0 at end of file. If the file shrank after
                    // Length was taken, the resize below trims the array to the bytes actually
                    // read.
                    if (read <= 0) break;
                    offset += read;
                }
                if (offset < length)
                {
                    Array.Resize(ref data, offset);
                }
                return data;
            }
        }

        private static bool ContainsAscii(byte[] data, string pattern)
        {
            // Null data, a null or empty pattern, or data shorter than the pattern all return
            // false.
            if (data == null || pattern == null || pattern.Length == 0 || data.Length < pattern.Length) return false;

            // Every start offset is tried with both sides lowered, so VL-FILE-COPY in the file
            // matches the lowercase pattern. Each pattern char is cast to a byte, which suits the
            // ASCII patterns used here.
            for (int i = 0; i + pattern.Length <= data.Length; i++)
            {
                bool matched = true;
                for (int j = 0; j < pattern.Length; j++)
                {
                    byte a = ToLowerAscii(data[i + j]);
                    byte b = ToLowerAscii((byte)pattern[j]);
                    if (a != b)
                    {
                        matched = false;
                        break;
                    }
                }
                if (matched) return true;
            }
            return false;
        }

        private static byte ToLowerAscii(byte value)
        {
            // Only bytes 65 to 90 (A to Z) move up by 32; every other byte, including non-ASCII
            // ones, stays as it is.
            if (value >= 65 && value <= 90) return (byte)(value + 32);
            return value;
        }
    }

    // 共享的字符串小工具。
    internal static class CoreText
    {
        internal static string EscapeJson(string s)
        {
            // Only backslash and double quote are escaped. Backslash goes first so the backslash
            // added before a quote is not doubled again. Control characters such as newlines pass
            // through unchanged, and null becomes an empty string.
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        // 生成 128 bit 加密强随机数，转换成小写十六进制字符串。
        internal static string RandomToken()
        {
            // 16 bytes give 32 hex characters, the exact length IsNonceShape checks for.
            var bytes = new byte[16];
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }

            var sb = new System.Text.StringBuilder(32);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        // 判断字符串是否为合法的小写十六进制字符串。
        internal static bool IsLowerHex(string value)
        {
            if (value == null) return false;
            foreach (char ch in value)
            {
                // Uppercase A to F are rejected. An empty string returns true because the loop
                // never runs.
                if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f')) return false;
            }
            return true;
        }

        internal static bool IsNonceShape(string value)
        {
            // This matches the shape RandomToken produces: exactly 32 lowercase hex characters, so
            // empty or uppercase input fails.
            return value != null && value.Length == 32 && IsLowerHex(value);
        }
    }

    public static class DetectionLevelLabels
    {
        public static string ShortLabel(DetectionLevel level)
        {
            // Both confirmed levels share one label. Every other level, including any not listed,
            // falls to the review label.
            switch (level)
            {
                case DetectionLevel.ContentConfirmed:
                case DetectionLevel.KnownMalicious:
                    return "确诊病毒";
                case DetectionLevel.HighlySuspected:
                case DetectionLevel.SensitiveStartup:
                    return "需确认";
                default:
                    return "需确认";
            }
        }
    }

    /// <summary>
    /// Verify returns a GuardResult whose Pass needs a valid path, an accepted signature or hash,
    /// and an open FileLock. The caller must dispose FileLock once the worker has been started.
    /// </summary>
    public static class ElevatedLaunchGuard
    {
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(
            IntPtr token,
            int informationClass,
            out IntPtr information,
            int length,
            out int returnedLength);

        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateToken(
            IntPtr token,
            int level,
            out IntPtr duplicate);

        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AccessCheck(
            byte[] descriptor,
            IntPtr token,
            uint access,
            ref GenericMapping mapping,
            byte[] privileges,
            ref uint length,
            out uint granted,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] out bool allowed);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFileW(
            string name,
            uint access,
            uint share,
            IntPtr securityAttributes,
            uint disposition,
            uint flagsAndAttributes,
            IntPtr templateFile);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(
            IntPtr handle,
            out ByHandleFileInformation info);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(
            Microsoft.Win32.SafeHandles.SafeFileHandle handle,
            byte[] buffer,
            uint toRead,
            out uint read,
            IntPtr overlapped);

        [System.Runtime.InteropServices.DllImport("wintrust.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int WinVerifyTrust(
            IntPtr hwnd,
            IntPtr pgActionId,
            ref WinTrustData pWVTData);

        private const int TrustENoSignature = unchecked((int)0x800B0100);
        private const uint GENERIC_READ = 0x80000000u;
        private const uint FILE_SHARE_READ = 0x00000001u;
        private const uint FILE_SHARE_WRITE = 0x00000002u;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000u;
        private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000u;
        private const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400u;

        public sealed class GuardResult
        {
            public bool PathOk { get; set; }
            public bool SignatureTrusted { get; set; }
            public string Detail { get; set; }
            public IDisposable FileLock { get; set; }
            /// <summary>
            /// Pass also requires FileLock, so a result with both flags true but no held handles
            /// still fails.
            /// </summary>
            public bool Pass
            {
                get { return PathOk && SignatureTrusted && FileLock != null; }
            }
        }

        /// <summary>
        /// Owns the handles opened during Verify, so one Dispose releases the whole directory chain
        /// and the worker handle together.
        /// </summary>
        private sealed class HandleCollection : IDisposable
        {
            private readonly System.Collections.Generic.List<Microsoft.Win32.SafeHandles.SafeFileHandle> _handles;
            internal HandleCollection(System.Collections.Generic.List<Microsoft.Win32.SafeHandles.SafeFileHandle> handles)
            {
                _handles = handles;
            }

            public void Dispose()
            {
                foreach (var handle in _handles) handle.Dispose();
            }
        }

        public static bool IsAdministrator()
        {
            using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Asks AccessCheck which rights a non-elevated copy of the current user's token would get
        /// on the directory's security descriptor. When the process is an administrator, the linked
        /// filtered token is used instead. Native call failures surface as Win32Exception, not as
        /// false, and the finally block closes both native handles on every path.
        /// </summary>
        public static bool IsDirectoryWritableWithoutElevation(string directory)
        {
            using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                IntPtr elevatedFilteredToken = IntPtr.Zero;
                IntPtr duplicateToken = IntPtr.Zero;
                try
                {
                    IntPtr candidateToken = identity.Token;
                    int returned;
                    if (IsAdministrator())
                    {
                        // UAC split token: evaluate the standard user's filtered token, not the administrator token.
                        if (!GetTokenInformation(
                            candidateToken, 19, out elevatedFilteredToken,
                            IntPtr.Size, out returned))
                            throw new System.ComponentModel.Win32Exception(
                                System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                        candidateToken = elevatedFilteredToken;
                    }

                    // AccessCheck needs an impersonation token, so the chosen primary token is
                    // duplicated first.
                    if (!DuplicateToken(candidateToken, 1, out duplicateToken))
                        throw new System.ComponentModel.Win32Exception(
                            System.Runtime.InteropServices.Marshal.GetLastWin32Error());

                    var descriptor = System.IO.Directory.GetAccessControl(directory)
                        .GetSecurityDescriptorBinaryForm();
                    // The mapping converts generic rights in the descriptor into specific file
                    // rights before the check.
                    var mapping = new GenericMapping
                    {
                        Read = 0x00120089,
                        Write = 0x00120116,
                        Execute = 0x001200A0,
                        All = 0x001F01FF
                    };
                    var privileges = new byte[1024];
                    uint privilegeLength = (uint)privileges.Length;
                    uint grantedAccess;
                    bool allowed;
                    if (!AccessCheck(
                        descriptor, duplicateToken, FILE_FLAG_BACKUP_SEMANTICS,
                        ref mapping, privileges, ref privilegeLength,
                        out grantedAccess, out allowed))
                        throw new System.ComponentModel.Win32Exception(
                            System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    // Any of add-file, delete-child, WRITE_DAC or WRITE_OWNER counts as writable.
                    return allowed && (grantedAccess & (0x2u | 0x40u | 0x40000u | 0x80000u)) != 0;
                }
                finally
                {
                    // Each handle is closed only if it was obtained, so an early throw after the
                    // first call leaks nothing.
                    if (duplicateToken != IntPtr.Zero) CloseHandle(duplicateToken);
                    if (elevatedFilteredToken != IntPtr.Zero) CloseHandle(elevatedFilteredToken);
                }
            }
        }

        public static GuardResult Verify(string workerExePath, string mainExePath, bool allowUnsignedForDev = false)
        {
            return Verify(workerExePath, mainExePath, allowUnsignedForDev, null);
        }

        // 校验 Worker 路径和 Authenticode 签名。只接受本地路径，拒绝 UNC 与
        // 重解析点；签名走 WinVerifyTrust WINTRUST_ACTION_GENERIC_VERIFY_V2。
        // 给出 expectedWorkerSha256 时还校验 Worker 的 SHA-256 指纹。
        public static GuardResult Verify(string workerExePath, string mainExePath,
            bool allowUnsignedForDev, string expectedWorkerSha256)
        {
            // Each failure returns early with a Detail message naming the failed step. PathOk or
            // SignatureTrusted stays false, so Pass is false.
            var result = new GuardResult();

            if (string.IsNullOrWhiteSpace(workerExePath) || string.IsNullOrWhiteSpace(mainExePath))
            {
                result.PathOk = false;
                result.Detail = "路径为空";
                return result;
            }

            // 拒绝 UNC 与设备路径（以 \\ 开头）。
            if (workerExePath.StartsWith("\\\\", StringComparison.Ordinal)
                || mainExePath.StartsWith("\\\\", StringComparison.Ordinal))
            {
                result.PathOk = false;
                result.Detail = "不允许 UNC/设备路径";
                return result;
            }

            string workerFull, mainFull;
            try
            {
                // Both paths are normalized before the directory comparison, so C:\app\.\w.exe and
                // C:\app\m.exe count as the same directory.
                workerFull = System.IO.Path.GetFullPath(workerExePath);
                mainFull = System.IO.Path.GetFullPath(mainExePath);
            }
            catch (Exception ex)
            {
                result.PathOk = false;
                result.Detail = "路径非法: " + ex.GetType().Name;
                return result;
            }

            if (!System.IO.File.Exists(workerFull))
            {
                result.PathOk = false;
                result.Detail = "Worker 不存在";
                return result;
            }

            // Worker 是 reparse point → 拒绝。攻击者可以放一个指向恶意程序的
            // symlink，绕过路径校验。
            try
            {
                var attr = System.IO.File.GetAttributes(workerFull);
                if ((attr & System.IO.FileAttributes.ReparsePoint) != 0)
                {
                    result.PathOk = false;
                    result.Detail = "Worker 是重解析点";
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.PathOk = false;
                result.Detail = "属性读取失败: " + ex.GetType().Name;
                return result;
            }

            // Worker 必须与主程序同目录。
            string workerDir = System.IO.Path.GetDirectoryName(workerFull);
            string mainDir = System.IO.Path.GetDirectoryName(mainFull);
            // The comparison ignores case, so C:\App\w.exe beside c:\app\m.exe passes, while a
            // worker in a subfolder of the main directory fails.
            if (!string.Equals(workerDir, mainDir, StringComparison.OrdinalIgnoreCase))
            {
                result.PathOk = false;
                result.Detail = "Worker 必须与主程序同目录";
                return result;
            }

            // PathOk is set before the handle and hash checks, which can still fail. In that case
            // Pass stays false because SignatureTrusted or FileLock remains unset.
            result.PathOk = true;

            // Keep the worker path chain open through signature validation and later launch.
            // Open directory and file handles reject reparse points instead of checking path strings
            // which can be changed after validation.
            var lockedHandles = new System.Collections.Generic.List<Microsoft.Win32.SafeHandles.SafeFileHandle>();
            try
            {
                string actualWorkerHash;
                // A hash is computed only when an expected value was supplied. Otherwise
                // actualWorkerHash stays null and the signature alone decides.
                string handleFailure = OpenWorkerAndParentsNoReparse(workerFull, !string.IsNullOrEmpty(expectedWorkerSha256), lockedHandles, out actualWorkerHash);
                if (handleFailure != null)
                {
                    result.Detail = handleFailure;
                    return result;
                }
                // A mismatch returns before WinVerifyTrust runs, so when a hash is expected, a
                // signed but different worker is still refused.
                if (actualWorkerHash != null
                    && !string.Equals(actualWorkerHash, expectedWorkerSha256, StringComparison.OrdinalIgnoreCase))
                {
                    result.Detail = "Worker 指纹不匹配（文件被篡改或与主程序版本不配套）";
                    return result;
                }

                // WinVerifyTrust returns 0 on success. Any other code fails the check unless a
                // supplied hash has already matched.
                int wvt = VerifyAuthenticode(workerFull);
                if (wvt == 0)
                {
                    result.SignatureTrusted = true;
                    result.Detail = actualWorkerHash == null ? "ok" : "ok（签名+指纹双通过）";
                }
                else if (actualWorkerHash != null)
                {
                    // 未签名发布：与主程序版本配套的构建期指纹已匹配，视为可信。
                    // 父目录链和 Worker 已用不跟随重解析点的句柄锁定。
                    result.SignatureTrusted = true;
                    result.Detail = "内置指纹校验通过（未签名发布）";
                }
                if (!result.SignatureTrusted)
                {
                    // Detail can still be null only when no hash was requested, so the raw
                    // WinVerifyTrust code goes into the message.
                    if (result.Detail == null) result.Detail = "签名验证失败 code=" + wvt;
                    return result;
                }
                // Ownership of the handles passes to FileLock, and nulling the list stops the
                // finally block from closing them. On any earlier return, the finally block closes
                // every handle opened so far.
                result.FileLock = new HandleCollection(lockedHandles);
                lockedHandles = null;
                return result;
            }
            // The verified handles stay open through Worker launch; callers release FileLock afterwards.
            finally
            {
                if (lockedHandles != null)
                {
                    foreach (var handle in lockedHandles) handle.Dispose();
                }
            }
        }

        // Open a component without following a reparse point, refusing links before use.
        private static Microsoft.Win32.SafeHandles.SafeFileHandle OpenNoReparse(string path, bool isDirectory)
        {
            // Directories are opened with no access rights and with backup semantics, which
            // CreateFileW needs to open a directory at all. The open-reparse-point flag opens a
            // link itself rather than its target, so IsReparsePoint can see it and refuse it.
            // Delete sharing is not granted, so others cannot rename or delete a held item, and
            // the worker also denies write sharing.
            uint share = isDirectory ? FILE_SHARE_READ | FILE_SHARE_WRITE : FILE_SHARE_READ;
            IntPtr raw = CreateFileW(path, isDirectory ? 0 : GENERIC_READ, share, IntPtr.Zero,
                OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
            // CreateFileW reports failure as -1, and zero is treated as a failure as well.
            if (raw == new IntPtr(-1) || raw == IntPtr.Zero) return null;
            var handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(raw, true);
            if (IsReparsePoint(handle)) { handle.Dispose(); return null; }
            return handle;
        }

        private static bool IsReparsePoint(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
        {
            ByHandleFileInformation info;
            // If the attributes cannot be read, the handle is treated as a reparse point, so a
            // failed query means refusal.
            if (!GetFileInformationByHandle(handle.DangerousGetHandle(), out info)) return true;
            return (info.FileAttributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0;
        }

        // Hash the exact Worker handle that stays open.
        private static string OpenWorkerAndParentsNoReparse(
            string workerFull,
            bool needHash,
            System.Collections.Generic.List<Microsoft.Win32.SafeHandles.SafeFileHandle> handles,
            out string actualHash)
        {
            actualHash = null;

            // Lock the parent chain first so replacing the directory cannot redirect the Worker path after its handle opens.
            var pending = new System.Collections.Generic.List<string>();
            // The loop walks upward until GetDirectoryName returns null at the root, and the list
            // is then reversed. For example, C:\a\b\w.exe opens C:\, C:\a and C:\a\b in that order
            // before the worker itself.
            for (string cursor = System.IO.Path.GetDirectoryName(workerFull); cursor != null; cursor = System.IO.Path.GetDirectoryName(cursor))
                pending.Add(cursor);
            pending.Reverse();
            foreach (string directory in pending)
            {
                var handle = OpenNoReparse(directory, true);
                if (handle == null) return "父目录链包含重解析点或无法打开";
                handles.Add(handle);
            }
            var worker = OpenNoReparse(workerFull, false);
            if (worker == null) return "Worker 无法以不跟随重解析点方式打开";
            handles.Add(worker);
            // The hash is read through the same held handle, so the hashed bytes belong to the
            // file that stays locked.
            if (needHash) actualHash = ComputeSha256ByHandle(worker);
            return null;
        }

        private static string ComputeSha256ByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // The file is read in 80 KB chunks until ReadFile returns 0 at end of file. A read
                // error throws IOException, which propagates out of Verify after its finally block
                // closes the handles.
                var buffer = new byte[81920];
                int read;
                while ((read = ReadManaged(handle, buffer)) > 0)
                    sha.TransformBlock(buffer, 0, read, null, 0);
                sha.TransformFinalBlock(buffer, 0, 0);
                // The result is lowercase hex with no dashes, 64 characters, and Verify compares
                // it with the expected value ignoring case.
                return BitConverter.ToString(sha.Hash ?? new byte[32]).Replace("-", "").ToLowerInvariant();
            }
        }

        private static int ReadManaged(Microsoft.Win32.SafeHandles.SafeFileHandle handle, byte[] buffer)
        {
            uint read;
            if (!ReadFile(handle, buffer, (uint)buffer.Length, out read, IntPtr.Zero))
                throw new System.IO.IOException("Worker 读取失败 win32=" + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            return (int)read;
        }

        /// <summary>
        /// The field order follows the native by-handle file information layout; only
        /// FileAttributes is read here.
        /// </summary>
        private struct ByHandleFileInformation
        {
            public uint FileAttributes;
            public ulong CreationTime;
            public ulong LastAccessTime;
            public ulong LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        private struct GenericMapping
        {
            public uint Read, Write, Execute, All;
        }

        // WINTRUST_DATA 只填必须字段，其余留 0（不验证吊销、不弹 UI）。
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        // WINTRUST_ACTION_GENERIC_VERIFY_V2 = {00AAC56B-CD44-11d0-8CC2-00C04FC295EE}
        private static int VerifyAuthenticode(string filePath)
        {
            IntPtr pszFilePath = IntPtr.Zero;
            IntPtr pFileInfo = IntPtr.Zero;
            IntPtr pAction = IntPtr.Zero;
            try
            {
                pszFilePath = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(filePath);
                var wtfi = new WinTrustFileInfo()
                {
                    cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(WinTrustFileInfo)),
                    pcwszFilePath = pszFilePath,
                    hFile = IntPtr.Zero,
                    pgKnownSubject = IntPtr.Zero
                };
                pFileInfo = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(WinTrustFileInfo)));
                System.Runtime.InteropServices.Marshal.StructureToPtr(wtfi, pFileInfo, false);

                var wtd = new WinTrustData()
                {
                    cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(WinTrustData)),
                    dwUIChoice = 2, // WTD_UI_NONE
                    fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                    dwUnionChoice = 1, // WTD_CHOICE_FILE
                    pFile = pFileInfo,
                    dwStateAction = 1 // WTD_STATEACTION_VERIFY
                };

                // Action GUID is passed by pointer.
                var guid = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
                pAction = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(Guid)));
                System.Runtime.InteropServices.Marshal.StructureToPtr(guid, pAction, false);

                // The value of this first call is the result, with zero meaning the file was
                // verified.
                int result = WinVerifyTrust(IntPtr.Zero, pAction, ref wtd);

                // StateData must be closed with WTD_STATEACTION_CLOSE after verification, otherwise it leaks.
                try
                {
                    wtd.dwStateAction = 2; // WTD_STATEACTION_CLOSE
                    WinVerifyTrust(IntPtr.Zero, pAction, ref wtd);
                }
                catch
                {
                    // A close failure must not override the original result.
                }

                return result;
            }
            finally
            {
                if (pAction != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(pAction);
                if (pFileInfo != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(pFileInfo);
                if (pszFilePath != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(pszFilePath);
            }
        }
    }

    public enum FileReviewGroup
    {
        ReviewBeforeCleaning,
        ProbablySafe,
        NeedsTechnicalConfirmation,
        EmptyFile
    }

    public sealed class FileReviewInfo
    {
        public FileReviewGroup Group { get; }
        public string Reason { get; }
        /// <summary>
        /// Title is derived from Group on every read. ReviewBeforeCleaning takes the default label,
        /// as would any unlisted value.
        /// </summary>
        public string Title
        {
            get
            {
                switch (Group)
                {
                    case FileReviewGroup.ProbablySafe:
                        return "可能正常组件";
                    case FileReviewGroup.NeedsTechnicalConfirmation:
                        return "测试文件";
                    case FileReviewGroup.EmptyFile:
                        return "空文件";
                    default:
                        return "建议检查";
                }
            }
        }

        internal FileReviewInfo(FileReviewGroup group, string reason)
        {
            Group = group;
            Reason = reason;
        }
    }
}
