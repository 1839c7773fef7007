/*
 * Attaches a weak, unverified source guess to a detection finding whose path and file name
 * resemble a known CAD add-on or a development test folder. Recognize first drops findings that
 * are already confirmed, have a known verdict or have an action assigned. It then splits the path
 * into segments and tries the rules in a fixed order, where the first match picks a kind and a
 * label, and WeakDetail builds the cautionary text for that kind. A null return means no hint
 * applies.
 */
using System;
using System.IO;
using System.Linq;

namespace CADGuard.Core
{
    public enum CadComponentSourceKind
    {
        Tianzheng,
        AutodeskMenu,
        ExpressTools,
        AutodeskArchitecture,
        DevelopmentFixture
    }

    public sealed class CadComponentSourceHint
    {
        public CadComponentSourceKind Kind { get; }
        public string Label { get; }
        public string Detail { get; }
        /// <summary>
        /// This is always false because a hint rests only on path and name matching, never on file
        /// content.
        /// </summary>
        public bool IsVerified { get { return false; } }
        public int SortRank { get; }

        internal CadComponentSourceHint(
            CadComponentSourceKind kind,
            string label,
            string detail)
        {
            Kind = kind;
            Label = label;
            Detail = detail;
            // Every hint gets rank 0, so sorting by SortRank cannot put one hint ahead of another.
            SortRank = 0;
        }
    }

    public static class CadComponentSourceRecognizer
    {
        public static CadComponentSourceHint Recognize(DetectionFinding finding)
        {
            // Findings at either confirmed level keep their verdict, so a hint is offered only for
            // the lower levels.
            if (finding == null || finding.Candidate == null) return null;
            if (finding.Level == DetectionLevel.ContentConfirmed
                || finding.Level == DetectionLevel.KnownMalicious) return null;

            var candidate = finding.Candidate;
            // A known verdict, or any action other than empty or "none", also suppresses the hint,
            // so a hint never appears beside a decided outcome.
            if (string.Equals(candidate.Verdict, "known", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(candidate.Action)
                    && !string.Equals(candidate.Action, "none", StringComparison.OrdinalIgnoreCase)))
                return null;

            var segments = PathSegments(candidate.Path);
            var name = candidate.Name ?? "";
            CadComponentSourceKind? kind = null;
            string label = null;

            // Rule order matters: a test-folder segment anywhere in the path wins even when the
            // name and path would also match one of the vendor rules below.
            if (segments.Any((string s) => string.Equals(
                s, "cadguard_poc", StringComparison.OrdinalIgnoreCase)))
            {
                kind = CadComponentSourceKind.DevelopmentFixture;
                label = "可能是开发测试文件";
            }
            else if (string.Equals(name, "acaddoc.lsp", StringComparison.OrdinalIgnoreCase)
                     && ContainsSequence(segments, "Tangent", "TwtT", "sys"))
            {
                kind = CadComponentSourceKind.Tianzheng;
                label = "可能是天正 T20 组件";
            }
            else if (ContainsAutodeskAutoCadContext(segments))
            {
                if (string.Equals(name, "acad.mnl", StringComparison.OrdinalIgnoreCase))
                {
                    kind = CadComponentSourceKind.AutodeskMenu;
                    label = "可能是 AutoCAD 自带菜单";
                }
                else if (string.Equals(name, "acetmain.mnl", StringComparison.OrdinalIgnoreCase))
                {
                    kind = CadComponentSourceKind.ExpressTools;
                    label = "可能是 Express Tools";
                }
                else if (string.Equals(name, "AecArchxOE.mnl", StringComparison.OrdinalIgnoreCase))
                {
                    kind = CadComponentSourceKind.AutodeskArchitecture;
                    label = "可能是 AutoCAD 建筑组件";
                }
            }

            if (!kind.HasValue) return null;

            return new CadComponentSourceHint(
                kind.Value,
                label,
                WeakDetail(kind.Value));
        }

        private static string WeakDetail(CadComponentSourceKind kind)
        {
            string source;
            switch (kind)
            {
                case CadComponentSourceKind.Tianzheng:
                    source = "天正 T20";
                    break;
                case CadComponentSourceKind.AutodeskArchitecture:
                    source = "AutoCAD 建筑组件";
                    break;
                case CadComponentSourceKind.ExpressTools:
                    source = "Express Tools";
                    break;
                case CadComponentSourceKind.DevelopmentFixture:
                    source = "CADGuard 开发测试目录";
                    break;
                // The default branch serves the menu kind, which is the only kind without its own
                // case.
                default:
                    source = "AutoCAD 菜单组件";
                    break;
            }
            return "路径和文件名像" + source + "，但这不能证明安全，仍需确认。";
        }

        private static string[] PathSegments(string path)
        {
            try
            {
                // Both separator characters are split on and empty entries dropped, so C:\a//b\
                // yields C:, a, b, and a null path yields an empty array.
                return (path ?? "").Split(
                    new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                    StringSplitOptions.RemoveEmptyEntries);
            }
            catch
            {
                return new string[0];
            }
        }

        private static bool ContainsAutodeskAutoCadContext(string[] segments)
        {
            // A fixed vendor segment must be followed directly by a segment starting with the
            // product prefix. The i + 1 bound keeps the lookahead in range, so fewer than two
            // segments give false.
            for (int i = 0; i + 1 < segments.Length; i++)
            {
                if (string.Equals(segments[i], "Autodesk", StringComparison.OrdinalIgnoreCase)
                    && segments[i + 1].StartsWith("AutoCAD", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static bool ContainsSequence(
            string[] segments,
            string first,
            string secondPrefix,
            string third)
        {
            // This is the same sliding-window scan with three slots, so fewer than three segments
            // never match.
            for (int i = 0; i + 2 < segments.Length; i++)
            {
                if (string.Equals(segments[i], first, StringComparison.OrdinalIgnoreCase)
                    && segments[i + 1].StartsWith(secondPrefix, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(segments[i + 2], third, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
