/*
 * Runs a separate worker executable, elevated through "runas" when the app is not already an
 * administrator. It serves a full scan-and-clean and targeted file actions. The worker file is
 * first checked against a built-in SHA-256 fingerprint, and the lock from that check is held until
 * the process has started. After a timed wait, the result is read through the ScanSession
 * envelope, parsed, and cross-checked against the exit code. Each method returns null with a
 * failure message on any mismatch. Setting ElevationBlocked stops all launches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using CADGuard.Core;

namespace CADGuard.App
{
    internal static class ElevatedWorker
    {
        // 绿色模式标志。置位后本进程不拉起任何提权 worker。
        internal static volatile bool ElevationBlocked;

        /// <summary>提权拉起扫描 Worker 执行 --scanclean，校验结果信封后解析返回报告。</summary>
        internal static ScanReport RunScanClean(char[] volumes, bool fullScan, out string failure)
        {
            failure = null;
            // Each call makes a fresh session. Its arguments tell the worker where to write its
            // result, and the same session object then validates that result.
            var session = ScanSession.Create();
            string workerExe;
            IDisposable workerLock;
            if (!VerifyWorker(out workerExe, out workerLock, out failure)) return null;
            var arguments = new[] { "--scanclean" }
                .Concat(session.BuildWorkerArguments(volumes.Select(v => v.ToString()), fullScan));
            Process process;
            int exitCode;
            try
            {
                process = Start(workerExe, arguments);
            }
            finally
            {
                // The finally block releases the lock even when Start throws. By then a started
                // worker has already been launched from the verified file.
                workerLock.Dispose(); // 进程已启动；释放本进程持有的文件锁
            }
            using (process)
            {
                // 900000 ms is 15 minutes. Kill errors are ignored because the worker may exit in
                // the meantime.
                if (!process.WaitForExit(900000))
                {
                    try { process.Kill(); } catch { }
                    failure = "清理 Worker 超时";
                    return null;
                }
                exitCode = process.ExitCode;
            }
            // The envelope is validated even for a nonzero exit code, because a failed worker
            // still reports through it.
            if (!session.TryValidate(out var payload, out var validationError))
            {
                failure = $"结果信封校验失败: {validationError}（exit={exitCode}）";
                return null;
            }
            if (!ScanSession.IsDefaultWorkerResultPathShape(session.ResultPath))
            {
                failure = $"结果路径不是默认会话路径（exit={exitCode}）";
                return null;
            }
            if (!ScanReportCodec.TryParse(payload, out var report, out var parseError))
            {
                failure = $"{parseError}（exit={exitCode}）";
                return null;
            }
            // Exit code and Complete must agree. Exit 0 with an incomplete report, or a nonzero
            // exit with a complete one, is rejected as contradictory.
            if (exitCode == 0 && !report.Complete)
            {
                failure = "Worker 退出码与 complete 状态矛盾";
                return null;
            }
            if (exitCode != 0 && report.Complete)
            {
                failure = "Worker 失败但结果宣称 complete";
                return null;
            }
            return report;
        }

        /// <summary>提权拉起 Worker 执行精确文件操作，并校验结果信封。</summary>
        internal static WorkerActionReport RunAction(
            Func<ScanSession, string[]> buildArguments,
            string expectedAction,
            IEnumerable<string> expectedIds,
            out string failure)
        {
            failure = null;
            var session = ScanSession.Create();
            string workerExe;
            IDisposable workerLock;
            if (!VerifyWorker(out workerExe, out workerLock, out failure)) return null;
            Process process;
            try
            {
                process = Start(workerExe, buildArguments(session));
            }
            finally
            {
                workerLock.Dispose();
            }
            int exitCode;
            using (process)
            {
                // Actions get 10 minutes (600000 ms), less than the 15 minutes for a scan.
                if (!process.WaitForExit(600000))
                {
                    try { process.Kill(); } catch { }
                    failure = "操作 Worker 超时";
                    return null;
                }
                exitCode = process.ExitCode;
            }
            if (!session.TryValidate(out var payload, out var validationError))
            {
                failure = $"操作结果信封校验失败: {validationError}（exit={exitCode}）";
                return null;
            }
            if (!WorkerActionReportCodec.TryParse(payload, out var report, out var parseError))
            {
                failure = $"{parseError}（exit={exitCode}）";
                return null;
            }
            // This is the same agreement rule as for the scan, written compactly: exit 0 if and
            // only if Complete.
            if ((exitCode == 0) != report.Complete)
            {
                failure = "操作退出码与 complete 状态矛盾";
                return null;
            }
            // Ties the report to this request, so a valid envelope reporting a different action or
            // different item IDs is rejected.
            if (!WorkerActionReportCodec.ValidateRequest(report, expectedAction, expectedIds, out var bindingError))
            {
                failure = $"{bindingError}（exit={exitCode}）";
                return null;
            }
            return report;
        }

        private static bool VerifyWorker(out string workerExe, out IDisposable workerLock, out string failure)
        {
            failure = null;
            workerLock = null;
            workerExe = null;
            // The green-mode check comes first, so no worker file is located or locked.
            if (ElevationBlocked)
            {
                failure = "绿色模式：程序目录可写，防篡改防护不完整，提权清理已停用。请用安装包重装到默认位置（Program Files）。";
                return false;
            }
            // The worker is always looked up next to the running executable, never on PATH.
            var mainExe = Process.GetCurrentProcess().MainModule.FileName;
            var distDir = Path.GetDirectoryName(mainExe);
            workerExe = Path.Combine(distDir, "CADGuard.ScanWorker.exe");
            // The worker is expected in the same folder as the running exe and is checked against
            // the fingerprint of the worker built with it before it is trusted.
            var guard = ElevatedLaunchGuard.Verify(workerExe, mainExe, false, WorkerFingerprint.Sha256);
            if (!guard.Pass)
            {
                failure = $"提权 Worker 信任校验失败: {guard.Detail}";
                return false;
            }
            // The lock is handed out only on success. On failure it stays null, and callers return
            // before disposing it.
            workerLock = guard.FileLock;
            return true;
        }

        private static Process Start(string workerExe, IEnumerable<string> args)
        {
            // UseShellExecute must be true for the "runas" verb to prompt for elevation. An empty
            // verb launches normally when already elevated.
            return Process.Start(new ProcessStartInfo
            {
                FileName = workerExe,
                Arguments = string.Join(" ", args.Select(QuoteArgument)),
                UseShellExecute = true,
                Verb = ElevatedLaunchGuard.IsAdministrator() ? "" : "runas",
                WorkingDirectory = Path.GetDirectoryName(workerExe),
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }

        /// <summary>
        /// 按 CommandLineToArgvW 的转义规则处理单个参数。
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // A null argument becomes an empty quoted argument, "".
            if (value == null) return "\"\"";
            // A non-empty value without whitespace or quotes passes unchanged, while an empty
            // string falls through and comes out as "".
            if (value.Length > 0 && !value.Any(c => char.IsWhiteSpace(c) || c == '"')) return value;
            var b = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value)
            {
                // Backslashes are only counted here, because they need doubling only when a quote
                // or the closing quote follows.
                if (c == '\\') { backslashes++; continue; }
                // Backslashes before a quote are doubled, plus one to escape the quote. For
                // example, a\"b becomes a\\\"b inside the quotes.
                if (c == '"') { b.Append('\\', backslashes * 2 + 1).Append('"'); backslashes = 0; continue; }
                b.Append('\\', backslashes).Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote. For
            // example, C:\dir\ becomes "C:\dir\\".
            b.Append('\\', backslashes * 2).Append('"');
            return b.ToString();
        }
    }
}
