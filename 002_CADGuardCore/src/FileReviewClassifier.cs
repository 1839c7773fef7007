/*
 * Decides whether a CAD startup script flagged by a scan may be kept, or must be reviewed before
 * cleaning. Inspect re-opens the file on disk and checks, in order: a detection verdict, the
 * extension, a link, the size, a complete read and a SHA-256 match against the scan, before it
 * hands the bytes to ClassifyContent. ClassifyContent reduces the script with Normalize and
 * compares the result for exact equality with a few known contents, each tied to a file name or
 * test folder. Any failure, exception or non-match becomes a Review result.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CADGuard.Core {
    /// <summary>
    /// Sorts a flagged startup script into EmptyFile, ProbablySafe, NeedsTechnicalConfirmation or
    /// ReviewBeforeCleaning. Every path that cannot prove a harmless match ends in ReviewBeforeCleaning, so an unknown file is never treated as harmless.
    /// </summary>
    public static class FileReviewClassifier {
        /// <summary>
        /// These constants hold contents already in the form Normalize produces, with comments and
        /// whitespace outside strings removed and code outside strings lower-cased; because
        /// ClassifyContent compares with ==, one extra character anywhere makes the match fail and
        /// the file falls to review.
        /// </summary>
        private const string ExpressMenu = "(defunacet-init-placemenu(/n)(if(menugroup\"EXPRESS\")(progn(setqn1)(while(<n24)(if(menucmd(strcat\"P\"(itoan)\".1=?\"))(setqn(+n1))(progn(if(>n3)(setqn(-n2))(setqn3))(menucmd(strcat\"p\"(itoan)\"=+EXPRESS.pop1\"))(setqn25)))))))(acet-init-placemenu)(princ)";
        private const string ArchitectureMenu = "(if(not(member\"aeccore.crx\"(arx)))(progn(if(findfile\"aeccore.crx\")(arxload(findfile\"aeccore.crx\")))))(princ)";
        private const string TianzhengStartup = "(defun_@ld(file)(if(and(not(memberfile_tchatoml))(load(strcat_prefixfile)))(setq_tchatoml(consfile_tchatoml)))(princ))(defunc:clean()(setq_tchatomlnil))(defunc:entxd()(entget(car(entsel\"\\nSelect object:\"))(list\"*\")))(defunangtos1(a)(angtosa(getvar\"aunits\")9))(defunredraw_le()(foreachele_drw(redrawe4))(foreachele_del(entdele))(setqle_drwnille_delnil))(defunc:12()(arxload\"twt_kernal.arx\"))(defunc:21()(arxunload\"twt_kernal.arx\"))(defunc:34()(arxload\"twt_calc.arx\"))(defunc:43()(arxunload\"twt_calc.arx\"))(defunc:56()(arxload\"twt_pump.arx\"))(defunc:65()(arxunload\"twt_pump.arx\"))(defunc:78()(arxload\"twt_outdoor.arx\"))(defunc:87()(arxunload\"twt_outdoor.arx\"))(defun-qmystartup()(princ\"\\n¡Ô T20ÌìÕý¸øÅÅË®Èí¼þ ¡Ô\"))(setqs::startup(appends::startupmystartup))(defunc:entxd()(entget(car(entsel\"\\nSelect object:\"))(list\"*\")))(defunentxd(ent)(entgetent(list\"*\")))(setq_prefix0(getpfx)_prefix(tgetlisppath)_dim_autot_is_v14t_pi2(/pi2))(if(not_prefix1)(setq_prefix1_prefix))(setqt_blipt)";
        /// <summary>
        /// In Marker and VariableMarker, "&lt;log&gt;" stands where a log path would be;
        /// ClassifyContent rewrites matching paths to the same text before comparing.
        /// </summary>
        private const string Marker = "(setqf(open\"<log>\"\"w\"))(write-line(strcat\"EXECUTED ACADVER=\"(getvar\"ACADVER\"))f)(closef)";
        private const string VariableMarker = "(vl-load-com)(defunpo3g(name/v)(setqv(vl-catch-all-apply'getvar(listname)))(if(vl-catch-all-error-pv)\"N/A\"(vl-princ-to-stringv)))(setqf(open\"<log>\"\"a\"))(write-line(strcat\"HIT;file=acaddoc.lsp;ACADVER=\"(po3g\"ACADVER\")\";SL=\"(po3g\"SECURELOAD\")\";LCS=\"(po3g\"LEGACYCODESEARCH\")\";LAD=\"(po3g\"ACADLSPASDOC\")\";CPROFILE=\"(po3g\"CPROFILE\")\";SAFEMODE=\"(po3g\"SAFEMODE\"))f)(closef)";

        public static FileReviewInfo Inspect(DetectionFinding finding) {
            ScanCandidate candidate = finding?.Candidate;
            if (candidate == null || !candidate.HasTrustedIdentity) return Review("文件内容没有读全，暂时无法判断。");
            // A malicious or highly suspected verdict ends the check here, before the file is
            // opened, so content matching can never turn such a finding into ProbablySafe.
            if (finding.Level == DetectionLevel.KnownMalicious || finding.Level == DetectionLevel.HighlySuspected || candidate.Verdict == "known") return Review("已检测到病毒，请检查处理结果。");
            string ext = Path.GetExtension(candidate.Name ?? "").ToLowerInvariant();
            if (ext != ".lsp" && ext != ".mnl" && ext != ".fas" && ext != ".vlx") return Review("文件用途不明，需要核实。");
            try {
                // The reparse-point test comes before opening, so a link's target is never read
                // and judged as if it were the flagged file.
                if ((File.GetAttributes(candidate.Path) & FileAttributes.ReparsePoint) != 0) return Review("文件是链接，需要核实原文件。");
                using (FileStream stream = new FileStream(candidate.Path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    // The 4 MiB cap keeps the (int) cast and the single buffer bounded; larger
                    // files go straight to review.
                    if (stream.Length > 4 * 1024 * 1024) return Review("文件较大，尚未完成内容核实。");
                    byte[] bytes = new byte[(int)stream.Length];
                    int total = 0;
                    // Read may return fewer bytes than asked, so it loops; a 0 before the buffer
                    // is full means the file shrank since Length was taken.
                    while (total < bytes.Length) {
                        int read = stream.Read(bytes, total, bytes.Length - total);
                        if (read == 0) return Review("文件内容没有读全，需要重新检查。");
                        total += read;
                    }
                    using (SHA256 sha = SHA256.Create()) {
                        // BitConverter gives "AB-CD-..."; removing dashes yields plain hex,
                        // compared case-insensitively with the hash recorded at scan time, so
                        // edits after the scan send the file to review.
                        if (!string.Equals(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""), candidate.Sha256, StringComparison.OrdinalIgnoreCase)) return Review("文件在扫描后发生变化，请重新检查。");
                    }
                    return ClassifyContent(candidate.Name, candidate.Path, bytes);
                }
            } catch {
                return Review("无法读取文件，需要重新检查。");
            }
        }

        public static FileReviewInfo ClassifyContent(string name, string path, byte[] bytes) {
            if (bytes == null) return Review("无法读取文件。");
            // Only tab, LF, CR and space count as blank; a zero-length array also satisfies All,
            // so an empty file lands here too.
            if (bytes.All(b => b == 9 || b == 10 || b == 13 || b == 32)) return new FileReviewInfo(FileReviewGroup.EmptyFile, "文件为空或只有空白，没有可执行代码。来源尚不清楚。");
            // Code page 28591 maps each byte to exactly one char, so any byte sequence decodes
            // without replacement characters and the comparisons below work byte for byte.
            string normalized = Normalize(Encoding.GetEncoding(28591).GetString(bytes));
            if (normalized.Contains("(load\"acadapq\")")) return Review("会加载与历史 CAD 病毒有关的 acadapq 程序。");
            // Ten or more occurrences of that name in one file count as repeated appending; nine
            // or fewer pass on to the exact matches.
            if (Regex.Matches(normalized, "acad2006doc\\.lsp").Count >= 10) return Review("同一段启动代码被反复追加，文件内容异常。");
            // File names match case-insensitively, but each content must equal its constant
            // exactly, so a known name with any added code is not accepted.
            if ((string.Equals(name, "acad.mnl", StringComparison.OrdinalIgnoreCase) && normalized == "(princ)") ||
                (string.Equals(name, "acetmain.mnl", StringComparison.OrdinalIgnoreCase) && normalized == ExpressMenu) ||
                (string.Equals(name, "AecArchxOE.mnl", StringComparison.OrdinalIgnoreCase) && normalized == ArchitectureMenu)) {
                return new FileReviewInfo(FileReviewGroup.ProbablySafe, "内容是 CAD 菜单初始化或组件加载代码，建议保留。未验证其加载的其他程序。");
            }
            if (string.Equals(name, "acaddoc.lsp", StringComparison.OrdinalIgnoreCase) && normalized == TianzhengStartup) {
                return new FileReviewInfo(FileReviewGroup.ProbablySafe, "内容是天正给排水模块的启动代码，建议保留。未验证其加载的其他程序。");
            }
            // Both slash kinds are treated as separators, and a folder name counts in any position
            // of the path, not only at its root.
            string[] parts = (path ?? "").Replace('/', '\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Any(p => p.Equals("cadguard_poc", StringComparison.OrdinalIgnoreCase) || p.Equals("cg_demo_infected", StringComparison.OrdinalIgnoreCase))) {
                // Only log file names of letters, digits and underscore are rewritten; any other
                // path stays as written and fails the comparison.
                string sample = Regex.Replace(normalized, "\"D:/cadguard_poc/logs/[A-Za-z0-9_]+\\.txt\"", "\"<log>\"");
                if (sample == Marker || sample == VariableMarker || sample == VariableMarker.Replace("file=acaddoc.lsp", "file=acad.lsp") || normalized == "(vl-load-com)" || normalized == "(setqpath(findfile\"base.dcl\"))") {
                    return new FileReviewInfo(FileReviewGroup.NeedsTechnicalConfirmation, "内容是开发测试用的记录或初始化代码，不是病毒。无需隔离。");
                }
            }
            // Every unmatched case ends here; .fas only changes the message.
            return Review(Path.GetExtension(name ?? "").Equals(".fas", StringComparison.OrdinalIgnoreCase) ? "这是编译后的 CAD 程序，暂时无法判断用途。" : "尚未确认文件用途，请先核实再处理。");
        }

        private static FileReviewInfo Review(string reason) => new FileReviewInfo(FileReviewGroup.ReviewBeforeCleaning, reason);

        /// <summary>
        /// A single pass with three flags: text after ';' up to a line break is dropped, string
        /// literals are copied unchanged including case and spaces, and all other whitespace is
        /// removed while other characters are lower-cased. Example: (PRINC "Hi") ; done becomes
        /// (princ"Hi").
        /// </summary>
        private static string Normalize(string text) {
            StringBuilder sb = new StringBuilder();
            bool inString = false;
            bool escaped = false;
            bool inComment = false;
            foreach (char ch in text) {
                if (inComment) {
                    if (ch == '\r' || ch == '\n') inComment = false;
                } else if (inString) {
                    sb.Append(ch);
                    // A backslash inside a string marks the next character as escaped, so \" is
                    // copied without ending the string.
                    if (escaped) escaped = false;
                    else if (ch == '\\') escaped = true;
                    else if (ch == '"') inString = false;
                } else if (ch == ';') inComment = true;
                else if (ch == '"') { inString = true; sb.Append(ch); }
                else if (!char.IsWhiteSpace(ch)) sb.Append(char.ToLowerInvariant(ch));
            }
            // An unterminated string yields "<invalid>", which equals no known content and so
            // leads to review.
            return inString ? "<invalid>" : sb.ToString();
        }
    }
}
