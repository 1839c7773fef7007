using System.Linq;

namespace CADGuard.Core
{
    /// <summary>
    /// 扫描结果可否"隔离"的单一规则(独立于 WinForms, 便于单元测试)。
    /// 隔离动作在两个前提满足时才可触发:
    /// 1) 扫描报告存在且已完成(Complete); 否则隔离保持禁用。
    /// 2) 当前不处于扫描中(SessionBusy == false)。
    /// 满足后, 仅当所选发现中至少有一项可隔离时才允许; 否则不可隔离。
    /// </summary>
    public static class ScanActionPolicy
    {
        public static bool CanQuarantine(ScanReport report, bool sessionBusy, System.Collections.Generic.IEnumerable<DetectionFinding> selectedFindings)
        {
            // 规则:
            //   完整正常路径(Complete==true、SessionBusy==false)=允许;
            //   降级(report==null 或 Complete==false)=禁用;
            //   SessionBusy==true=禁用; 无可隔离候选=禁用。
            if (report == null || !report.Complete) return false;
            // A busy session blocks quarantine even for a complete report, because another worker
            // run may overwrite result.json.
            if (sessionBusy) return false;
            // A null selection or null entries count as nothing selectable, and the result is then
            // false.
            return System.Linq.Enumerable.Any(selectedFindings ?? new DetectionFinding[0], f => f != null && f.CanQuarantine);
        }
    }

    /// <summary>风险等级，最严重的在前（检测结果按此排序）。</summary>
    public enum DetectionLevel
    {
        KnownMalicious,
        ContentConfirmed,
        HighlySuspected,
        SensitiveStartup
    }

    /// <summary>
    /// 本轮检测发现(独立于 WinForms 的纯数据, 便于单元测试) = 扫描候选 + 风险分级 +
    /// 证据说明 + 清理选择状态。
    /// </summary>
    public sealed class DetectionFinding
    {
        /// <summary>底层扫描候选。</summary>
        public ScanCandidate Candidate { get; internal set; }
        /// <summary>风险等级。</summary>
        public DetectionLevel Level { get; internal set; }
        /// <summary>风险等级的显示标签。</summary>
        public string LevelLabel { get; internal set; }
        /// <summary>命中依据说明, 供追溯判定。</summary>
        public string Evidence { get; internal set; }
        /// <summary>默认勾选态。</summary>
        public bool DefaultSelected { get; internal set; }
        /// <summary>是否可纳入隔离集。</summary>
        public bool CanQuarantine { get; internal set; }
    }
}
