/*
 * Holds a validated set of exact file names and "*.ext" suffix patterns that decide which files a
 * scan reports. LoadOrDefault reads a text file, or falls back to the built-in names with a
 * warning when the file is absent or cannot be read. Either way, the lines pass through FromLines,
 * which accepts or rejects each one and records every rejection reason in Warnings. Matches then
 * tests one bare file name against the accepted entries, always excluding drawing extensions
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CADGuard.Core
{
    /// <summary>
    /// 扫描名单——把「有没有 bug?」限定到已知 AutoCAD 加载位置（设计文档 §3.4）。
    /// 为与手工核对结果可交叉验证，默认值逐字镜像
    /// cadguard/find_suspect_autocad_code.ps1 的 $defaultNames；清单文件可覆盖。
    /// </summary>
    public sealed class ScanNameList
    {
        /// <summary>扫描清单文件名（与 find_suspect_autocad_code.ps1 共用）。</summary>
        public const string DefaultFileName = "scan-names.txt";

        /// <summary>
        /// 内置默认名单。赋值 BUG-10（*.vlx）、BUG-11（*.mnl 通配 + 具名）、
        /// 空间差分发现的 PC3 写黑洞（beifen.bak / bankup.bak，FRN 66758 / 66761）。
        /// </summary>
        public static readonly string[] BuiltInDefaults =
        {
            "acad.fas",
            "acaddoc.fas",
            "acad.vlx",
            "acad.lsp",
            "acaddoc.lsp",
            "acad.mnl",
            "*.mnl",
            "beifen.bak",
            "bankup.bak"
        };

        /// <summary>允许精确匹配的扩展名——CAD 自动加载的脚本类后缀。</summary>
        private static readonly string[] ExactNameExtensions =
        { ".fas", ".vlx", ".lsp", ".mnl", ".bak" };

        /// <summary>允许通配匹配的扩展名（与 ps1 的 $wildcardExtensions 一致）。</summary>
        private static readonly string[] WildcardExtensions =
        { ".fas", ".vlx", ".lsp", ".mnl" };

        /// <summary>绝不应命中的图纸扩展名。</summary>
        private static readonly string[] DrawingExtensions =
        { ".dwg", ".dwt", ".dws", ".dxf", ".dwl", ".dwl2" };

        /// <summary>内置默认名单（逐字镜像 ps1）；供单元测试断言。</summary>
        public static ScanNameList BuiltIn()
        {
            // Built-in lines go through the same validation as file lines, so a default that fails
            // the checks would be dropped with a warning.
            return FromLines(BuiltInDefaults);
        }

        /// <summary>
        /// 由文本行构造名单。`#` 开头与空行忽略；含路径分隔符、过短/过宽、
        /// 非脚本扩展名的条目一律忽略并记入 Warnings。
        /// </summary>
        public static ScanNameList FromLines(IEnumerable<string> lines)
        {
            return FromLines(lines, "(内置)");
        }

        /// <summary>
        /// 由文本行构造名单；逐条校验，不合规条目忽略并记入 Warnings。
        /// </summary>
        public static ScanNameList FromLines(IEnumerable<string> lines, string source)
        {
            var list = new ScanNameList();
            foreach (var raw in lines)
            {
                // Null lines are treated as empty, and trimming happens before every check, so "
                // acad.lsp  " is stored as "acad.lsp".
                var entry = raw?.Trim();
                if (string.IsNullOrEmpty(entry) || entry.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                // Entries are compared against bare file names only, so anything that looks like a
                // path or drive is refused.
                if (entry.IndexOfAny(new[] { '\\', '/', ':' }) >= 0)
                {
                    list.Warnings.Add("名单行含路径分隔符，已忽略: " + entry + "（" + source + "）");
                    continue;
                }
                // A length below 2 rejects single characters such as "*", while "*.*" is refused
                // by name.
                if (entry.Length < 2 || entry == "*.*")
                {
                    list.Warnings.Add("名单行过于宽泛，已忽略: " + entry + "（" + source + "）");
                    continue;
                }
                if (!IsAllowedEntry(entry))
                {
                    list.Warnings.Add("名单行不是 CAD 脚本类文件名，已忽略: " + entry + "（" + source + "）");
                    continue;
                }
                // Duplicates are kept; they are harmless because Matches returns on the first hit.
                list.Entries.Add(entry);
            }
            // An empty list is still returned rather than replaced by the defaults, so a file
            // containing only comments matches nothing.
            if (list.Entries.Count == 0)
            {
                list.Warnings.Add("名单为空（" + source + "）--将不命中任何文件；如非有意请检查清单文件");
            }
            return list;
        }

        /// <summary>
        /// 从清单文件加载；文件不存在或读取失败则退回内置默认名单并记录警告。
        /// </summary>
        public static ScanNameList LoadOrDefault(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    var builtIn = BuiltIn();
                    builtIn.Warnings.Add("清单文件不存在，使用内置默认名单: " + path);
                    return builtIn;
                }
                // Lines from the file are labelled with its path in any warnings.
                var lines = File.ReadAllLines(path, Encoding.UTF8);
                return FromLines(lines, path);
            }
            catch (Exception ex)
            {
                // Any exception, not only a missing file, lands here and yields the built-in list
                // instead of propagating.
                var builtIn = BuiltIn();
                builtIn.Warnings.Add("清单文件读取失败(" + ex.GetType().Name + ")，使用内置默认名单: " + path);
                return builtIn;
            }
        }

        private static bool IsAllowedEntry(string entry)
        {
            // "*.lsp" is allowed, while "*.dwg" or "a*.lsp" are not; Substring(1) turns "*.mnl"
            // into ".mnl" for the lookup.
            if (entry.StartsWith("*.", StringComparison.Ordinal))
            {
                // 通配：只允许脚本扩展名——否则图纸（.dwg）会原地变红，
                // 且 PC3 下插件这类访问每天数以万计（BUG-11）。
                return WildcardExtensions.Contains(entry.Substring(1), StringComparer.OrdinalIgnoreCase);
            }
            // 具名：禁通配字符；扩展名必须在脚本类白名单内（acad.dwg 这类整文件驻留图纸无意义）。
            if (entry.IndexOfAny(new[] { '*', '?' }) >= 0)
            {
                return false;
            }
            var extension = ExtensionOf(entry);
            // The length test requires something before the dot: ".lsp" alone has length equal to
            // its extension and is rejected, while "acad.lsp" (8 > 4) passes.
            return entry.Length > extension.Length &&
                   ExactNameExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }

        private static string ExtensionOf(string fileName)
        {
            var dot = fileName.LastIndexOf('.');
            // A name without a dot yields "", which is in no extension list, so such names are
            // never accepted and never treated as drawings.
            return dot >= 0 ? fileName.Substring(dot) : "";
        }

        /// <summary>
        /// 判断文件名是否命中名单——逐条镜像 ps1 的 Test-SuspectName：
        /// «绝不命中图纸扩展名» 先于名单判断，随后 `*.xxx` 按后缀匹配、
        /// 具名精确匹配（OrdinalIgnoreCase）。
        /// </summary>
        public bool Matches(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }
            // The extension comes from the last dot, so "plan.dwg.lsp" counts as .lsp and is not
            // excluded here.
            if (DrawingExtensions.Contains(ExtensionOf(fileName), StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
            foreach (var entry in Entries)
            {
                if (entry.StartsWith("*.", StringComparison.Ordinal))
                {
                    var suffix = entry.Substring(1);
                    // "*.mnl" matches any name ending in ".mnl", case-insensitively, e.g.
                    // "ACAD.MNL".
                    if (fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                else if (string.Equals(entry, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>清单默认存放路径（%ProgramData%\CADGuard\scan-names.txt）。</summary>
        public string DefaultPath
        {
            get
            {
                // The path depends on no instance state; it resolves the machine-wide application
                // data folder each time it is read.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "CADGuard",
                    DefaultFileName);
            }
        }

        /// <summary>有效条目（已校验通过、已去除首尾空白）。</summary>
        public IList<string> Entries { get; } = new List<string>();

        /// <summary>加载过程中忽略/替代的条目与原因。</summary>
        public IList<string> Warnings { get; } = new List<string>();
    }
}
