/*
 * Splits detection findings into three groups by the candidate's action string and packages them,
 * with the scan report's completeness flag, into a read-only view. From also derives two lists for
 * later checking: the paths of quarantined .mnl and .lsp files with duplicates removed, and the
 * distinct parent directories of hits across all the report's volumes, capped at MaxHotspots.
 * Findings that are null, have no candidate, or carry any action other than "quarantined",
 * "quarantineFailed" or "none" appear in none of the groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CADGuard.Core
{
    /// <summary>
    /// 清除结果视图：按处置动作划分的检测结果，以及供复查使用的源路径与热点目录。
    /// </summary>
    public sealed class CleanResultView
    {
        /// <summary>
        /// Copied from the report's Complete flag, not derived from the findings.
        /// </summary>
        public bool Complete { get; }
        public IList<DetectionFinding> Quarantined { get; }
        public IList<DetectionFinding> QuarantineFailed { get; }
        public IList<DetectionFinding> Uncertain { get; }
        /// <summary>已隔离命中中 .mnl / .lsp 文件的路径（去重，大小写不敏感）。</summary>
        public IList<string> SourcePaths { get; }
        /// <summary>扫描报告各卷命中所在目录（去重，最多 500 条）。</summary>
        public IList<string> HotspotDirectories { get; }

        /// <summary>
        /// Internal, so instances come from ScanResultView.From. The lists are stored as given,
        /// without copying.
        /// </summary>
        internal CleanResultView(bool complete, IList<DetectionFinding> quarantined,
                                IList<DetectionFinding> quarantineFailed,
                                IList<DetectionFinding> uncertain,
                                IList<string> sourcePaths,
                                IList<string> hotspotDirectories)
        {
            Complete = complete;
            Quarantined = quarantined;
            QuarantineFailed = quarantineFailed;
            Uncertain = uncertain;
            SourcePaths = sourcePaths;
            HotspotDirectories = hotspotDirectories;
        }

        /// <summary>已隔离数量。</summary>
        public int QuarantinedCount { get { return Quarantined.Count; } }

        /// <summary>是否存在任何已隔离、隔离失败或未确定的结果。</summary>
        public bool AnyHit { get { return Quarantined.Count > 0 || QuarantineFailed.Count > 0
            || Uncertain.Count > 0; } }
    }

    public static class ScanResultView
    {
        /// <summary>
        /// Counts distinct directories kept, not hits examined.
        /// </summary>
        public const int MaxHotspots = 500;
        public static CleanResultView From(ScanReport report, IList<DetectionFinding> findings)
        {
            if (report == null) { throw new ArgumentNullException("report"); }
            // A null findings list is treated as empty, which gives three empty groups and no
            // source paths.
            IList<DetectionFinding> all = findings ?? new DetectionFinding[0];
            List<DetectionFinding> quarantined = all.Where(f => f != null && f.Candidate != null
                && f.Candidate.Action == "quarantined").ToList();
            List<DetectionFinding> quarantineFailed = all.Where(f => f != null && f.Candidate != null
                && f.Candidate.Action == "quarantineFailed").ToList();
            List<DetectionFinding> uncertain = all.Where(f => f != null && f.Candidate != null
                && f.Candidate.Action == "none").ToList();
            List<string> sourcePaths = new List<string>();
            HashSet<string> sourceSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DetectionFinding f in quarantined)
            {
                // A null Name becomes "", whose extension is empty, so that finding is skipped.
                // The extension is taken from Name but the path recorded is Candidate.Path.
                string ext = System.IO.Path.GetExtension(f.Candidate.Name ?? "");
                if (string.Equals(ext, ".mnl", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ext, ".lsp", StringComparison.OrdinalIgnoreCase))
                {
                    // HashSet.Add returns false for a path already seen ignoring case, so
                    // "C:\A\acad.lsp" and "c:\a\ACAD.LSP" produce one entry. First-seen order is
                    // kept.
                    if (sourceSeen.Add(f.Candidate.Path)) { sourcePaths.Add(f.Candidate.Path); }
                }
            }

            List<string> hotspots = new List<string>();
            HashSet<string> hotspotSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ScanCandidate hit in report.Volumes.SelectMany(v => v.Hits))
            {
                // Checked before each hit. Once 500 directories are collected, the remaining hits
                // are not examined, even if they would add new directories.
                if (hotspots.Count >= MaxHotspots) { break; }
                string dir;
                // A path that GetDirectoryName rejects skips only that hit. For "C:\x\acad.lsp"
                // the result is "C:\x". A root such as "C:\" or a null path yields null and is
                // dropped by the emptiness test below.
                try { dir = System.IO.Path.GetDirectoryName(hit.Path); }
                catch { continue; }
                if (!string.IsNullOrEmpty(dir) && hotspotSeen.Add(dir)) { hotspots.Add(dir); }
            }

            return new CleanResultView(report.Complete, quarantined, quarantineFailed,
                uncertain, sourcePaths, hotspots);
        }
    }
}
