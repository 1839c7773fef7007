using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CADGuard.Core;

namespace CADGuard.ScanWorker
{
    /// <summary>
    /// 提权 Worker：CADGuard.exe 为每次扫描、隔离、恢复、删除和列出隔离区拉起本程序。
    /// 结果只经 ScanSession.WriteResultAt 写入会话信封；退出码 0 当且仅当结果 complete。
    /// 参数非法时不写任何结果，退出码非 0。
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Worker 的 ProgramData 目录（%ProgramData%\CADGuard），存放隔离区与保留的扫描报告。
        /// 程序本身总用 ProgramData；只有测试把它指向临时目录。
        /// </summary>
        internal static string DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CADGuard");

        internal static QuarantineStore Store() => new QuarantineStore(Path.Combine(DataDirectory, "quarantine"));

        internal static string OperationPath(string operationId) => Path.Combine(DataDirectory, "operations", operationId + ".json");

        internal static int Main(string[] args)
        {
            var parsed = WorkerArguments.Parse(args);
            if (parsed == null)
            {
                Console.Error.WriteLine("参数非法，未执行任何操作。");
                return 2;
            }
            string payload;
            bool complete;
            if (parsed.Command == "--scanclean")
            {
                var report = VolumeScan.Run(parsed.Volumes, parsed.Full);
                payload = ScanReportCodec.Serialize(report);
                complete = report.Complete;
            }
            else
            {
                var report = RunAction(parsed);
                payload = WorkerActionReportCodec.Serialize(report);
                complete = report.Complete;
            }
            try
            {
                ScanSession.WriteResultAt(parsed.Json, parsed.Nonce, payload);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("结果写入失败: " + ex.Message);
                return 3;
            }
            return complete ? 0 : 1;
        }

        private static WorkerActionReport RunAction(WorkerArguments parsed)
        {
            var store = Store();
            var report = new WorkerActionReport { Schema = WorkerActionReportCodec.CurrentSchema };
            switch (parsed.Command)
            {
                case "--list-quarantine":
                    report.Action = "list";
                    store.List(report);
                    return report;
                case "--quarantine":
                    report.Action = "quarantine";
                    QuarantineKept(store, parsed.OperationId, parsed.Items, report);
                    break;
                default:
                    var delete = parsed.Command == "--delete-quarantine";
                    report.Action = delete ? "delete" : "restore";
                    foreach (var id in parsed.Items)
                    {
                        // Restore and delete rows are keyed by the quarantine id itself.
                        var item = new WorkerActionItem { Id = id, QuarantineId = id, OriginalPath = "" };
                        try
                        {
                            item.OriginalPath = delete ? store.Delete(id) : store.Restore(id);
                            item.Status = "completed";
                            item.Message = delete ? "隔离副本已永久删除" : "已恢复到原位置，副本仍保留";
                        }
                        catch (Exception ex)
                        {
                            item.Status = "failed";
                            item.Message = ex.Message;
                        }
                        report.Items.Add(item);
                    }
                    break;
            }
            report.Complete = report.Items.All(i => i.Status == "completed");
            return report;
        }

        /// <summary>只隔离所保留扫描报告里的候选，且文件仍须具有扫描时记录的身份。</summary>
        private static void QuarantineKept(QuarantineStore store, string operationId, IList<string> ids, WorkerActionReport report)
        {
            ScanReport kept = null;
            string failure = "找不到本次扫描记录，请重新检查";
            try
            {
                var json = LocalStoreIO.ReadAllText(OperationPath(operationId));
                if (json != null) ScanReportCodec.TryParse(json, out kept, out failure);
            }
            catch (Exception ex)
            {
                failure = "扫描记录读取失败（" + ex.GetType().Name + "）";
            }
            var candidates = kept == null ? new Dictionary<string, ScanCandidate>()
                : kept.Volumes.SelectMany(v => v.Hits).ToDictionary(h => h.Id, StringComparer.Ordinal);
            foreach (var id in ids)
            {
                var item = new WorkerActionItem { Id = id, QuarantineId = "", OriginalPath = "", Status = "failed" };
                ScanCandidate candidate;
                if (!candidates.TryGetValue(id, out candidate))
                {
                    item.Message = kept == null ? failure : "不是本次扫描发现的文件";
                }
                else
                {
                    item.OriginalPath = candidate.Path;
                    try
                    {
                        item.QuarantineId = store.Quarantine(candidate);
                        item.Status = "completed";
                        item.Message = "已隔离";
                    }
                    catch (Exception ex)
                    {
                        item.Message = ex.Message;
                    }
                }
                report.Items.Add(item);
            }
        }
    }

    /// <summary>Worker 命令行：由 ScanSession 构造，ElevatedWorker 在扫描参数前加 --scanclean。</summary>
    internal sealed class WorkerArguments
    {
        internal string Command;
        internal string OperationId;
        internal string Json;
        internal string Nonce;
        internal string CallerSid;
        internal bool Full;
        internal readonly List<char> Volumes = new List<char>();
        internal readonly List<string> Items = new List<string>();

        /// <summary>Returns null for anything ScanSession would not have built.</summary>
        internal static WorkerArguments Parse(string[] args)
        {
            if (args == null || args.Length == 0) return null;
            var parsed = new WorkerArguments { Command = args[0] };
            var i = 1;
            if (parsed.Command == "--quarantine" && i < args.Length) parsed.OperationId = args[i++];
            for (; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--volumes":
                        for (; i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal); i++)
                        {
                            var v = args[i + 1];
                            if (v.Length != 1 || v[0] < 'A' || v[0] > 'Z' || parsed.Volumes.Contains(v[0])) return null;
                            parsed.Volumes.Add(v[0]);
                        }
                        break;
                    case "--items":
                        for (; i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal); i++) parsed.Items.Add(args[i + 1]);
                        break;
                    case "--json":
                    case "--nonce":
                    case "--caller-sid":
                        if (i + 1 >= args.Length) return null;
                        var value = args[++i];
                        if (args[i - 1] == "--json") parsed.Json = value;
                        else if (args[i - 1] == "--nonce") parsed.Nonce = value;
                        else parsed.CallerSid = value;
                        break;
                    case "--full":
                        parsed.Full = true;
                        break;
                    default:
                        return null;
                }
            }
            var scan = parsed.Command == "--scanclean";
            var withItems = parsed.Command == "--quarantine" || parsed.Command == "--restore" || parsed.Command == "--delete-quarantine";
            if (!scan && !withItems && parsed.Command != "--list-quarantine") return null;
            if (scan != parsed.Volumes.Count > 0 || parsed.Full && !scan) return null;
            if (withItems != parsed.Items.Count > 0 || parsed.Items.Count > 256
                || parsed.Items.Distinct(StringComparer.Ordinal).Count() != parsed.Items.Count || parsed.Items.Any(id => !CoreText.IsNonceShape(id))) return null;
            if (parsed.Command == "--quarantine" && !CoreText.IsNonceShape(parsed.OperationId)) return null;
            if (!CoreText.IsNonceShape(parsed.Nonce) || string.IsNullOrWhiteSpace(parsed.CallerSid) || !ScanSession.IsWorkerResultPath(parsed.Json)) return null;
            return parsed;
        }
    }
}
