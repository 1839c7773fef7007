/*
 * Re-examines hotspot directories on local drives after cleaning, looking only at files whose
 * names are on a fixed watch list. For each watched file, Inspect reports a hit when the name is
 * one of two residual names, when the content inspector confirms it, or when the file cannot be
 * opened for reading. Readable files that are not confirmed are dropped. Run enforces limits on
 * distinct directories, files per directory and total hits, and records link or unreadable
 * directories as warnings instead of throwing. The public overload supplies a default
 * ContentInspector; the internal one accepts any IContentInspector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CADGuard.Core
{
    /// <summary>复查命中：路径、创建时间以及内容是否已确认。</summary>
    public sealed class RecheckHit
    {
        public string Path { get; }
        /// <summary>
        /// DateTime.MinValue when the creation time could not be read.
        /// </summary>
        public DateTime CreatedUtc { get; }
        /// <summary>内容是否已确认。</summary>
        public bool ContentConfirmed { get; }

        internal RecheckHit(string path, DateTime createdUtc, bool contentConfirmed)
        {
            Path = path;
            CreatedUtc = createdUtc;
            ContentConfirmed = contentConfirmed;
        }
    }

    public sealed class RecheckResult
    {
        public IList<RecheckHit> Hits { get; }
        public IList<string> Warnings { get; }

        internal RecheckResult(IList<RecheckHit> hits, IList<string> warnings)
        {
            Hits = hits;
            Warnings = warnings;
        }
    }

    /// <summary>
    /// 检测后复查：在给定的热点目录中重新枚举监控文件名，
    /// 按残留名、内容确认或不可读判定命中。
    /// </summary>
    public static class Recheck
    {
        /// <summary>最多复查 500 个目录；单目录最多枚举 2 万文件；命中上限 2,000 条。</summary>
        public const int MaxDirectories = 500;
        /// <summary>
        /// Files past the first 20,000 in enumeration order are never looked at.
        /// </summary>
        private const int MaxEntriesPerDirectory = 20000;
        private const int MaxHits = 2000;

        public static RecheckResult Run(IEnumerable<string> hotspotDirectories)
        {
            return Run(hotspotDirectories, new ContentInspector());
        }

        internal static RecheckResult Run(IEnumerable<string> hotspotDirectories, IContentInspector inspector)
        {
            List<RecheckHit> hits = new List<RecheckHit>();
            List<string> warnings = new List<string>();
            // A null directory list yields an empty result with no warnings.
            if (hotspotDirectories == null)
            {
                return new RecheckResult(hits, warnings);
            }

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in hotspotDirectories)
            {
                // The inner loop's break only leaves the current directory, so the hit limit is
                // checked again here before the next directory.
                if (hits.Count >= MaxHits)
                {
                    break;
                }

                // seen also holds directories that later turn out to be missing, links or
                // unreadable, so those count toward the 500 as well.
                if (seen.Count >= MaxDirectories)
                {
                    break;
                }

                // Any path starting with two backslashes, whether UNC or device-style, is skipped.
                if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith("\\\\", StringComparison.Ordinal))
                {
                    continue; // 本地磁盘才查
                }

                string dir;
                try
                {
                    // A path that cannot be normalised is dropped without a warning.
                    dir = NormalizeDirectory(raw);
                }
                catch
                {
                    continue;
                }

                // Deduplication happens after normalisation, so "C:\a\" and "c:\A" count as one
                // directory.
                if (!seen.Add(dir))
                {
                    continue;
                }

                List<string> files;
                try
                {
                    // A missing directory is skipped silently and produces no warning.
                    if (!Directory.Exists(dir))
                    {
                        continue;
                    }

                    // 链接目录不进入复查，防止 junction 把复查引向任意目录
                    if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
                    {
                        warnings.Add(dir + ": 是链接目录，已跳过");
                        continue;
                    }

                    // ToList is inside the try, so a failure while enumerating becomes a warning
                    // rather than an exception.
                    files = Directory.EnumerateFiles(dir).Take(MaxEntriesPerDirectory).ToList();
                }
                catch (Exception)
                {
                    warnings.Add(dir + ": 无法读取，已跳过");
                    continue;
                }

                foreach (string file in files)
                {
                    string name = Path.GetFileName(file);
                    if (!IsWatchName(name))
                    {
                        continue;
                    }

                    RecheckHit hit = Inspect(file, name, inspector);
                    if (hit != null)
                    {
                        hits.Add(hit);
                        if (hits.Count >= MaxHits)
                        {
                            break;
                        }
                    }
                }
            }

            return new RecheckResult(hits, warnings);
        }

        private static RecheckHit Inspect(string path, string name, IContentInspector inspector)
        {
            ScanCandidate candidate = new ScanCandidate
            {
                Path = path,
                Name = name,
                Missing = false,
            };
            // Residual names count as confirmed without inspecting their content.
            if (IsResidualName(name))
            {
                return new RecheckHit(path, CreatedUtc(path), true);
            }

            bool confirmed = false;
            try
            {
                // A null inspector or a thrown exception both leave confirmed false, and the file
                // falls through to the readability test.
                ContentInspection inspection = inspector == null ? null : inspector.Inspect(candidate);
                confirmed = inspection != null && inspection.Confirmed;
            }
            catch (Exception)
            {
                confirmed = false;
            }

            if (confirmed)
            {
                return new RecheckHit(path, CreatedUtc(path), true);
            }

            // A file that cannot be opened is reported unconfirmed instead of being dropped, since
            // its content could not be checked.
            if (!Readable(path))
            {
                return new RecheckHit(path, CreatedUtc(path), false);
            }

            return null;
        }

        private static string NormalizeDirectory(string path)
        {
            // Relative paths resolve against the current directory. Trailing separators are
            // trimmed except at a root, so "C:\a\" becomes "C:\a" while "C:\" stays as it is.
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            if (root != null && full.Length > root.Length)
            {
                full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            return full;
        }

        private static bool Readable(string path)
        {
            try
            {
                // A reparse-point file is treated as unreadable and is never opened.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }

                // Opening and immediately closing the file is the whole test.
                using (File.OpenRead(path))
                {
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static DateTime CreatedUtc(string path)
        {
            try
            {
                return File.GetCreationTimeUtc(path);
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        private static bool IsResidualName(string name)
        {
            return string.Equals(name, "beifen.bak", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(name, "bankup.bak", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsWatchName(string name)
        {
            // Exact names match ignoring case. Any other name matches only if it ends in ".mnl":
            // "Foo.MNL" matches, "other.lsp" does not.
            switch ((name ?? "").ToLowerInvariant())
            {
                case "acad.fas":
                case "acad.vlx":
                case "acad.mnl":
                case "acad.lsp":
                case "acaddoc.fas":
                case "acaddoc.lsp":
                case "beifen.bak":
                case "bankup.bak":
                    return true;
                default:
                    return (name ?? "").EndsWith(".mnl", StringComparison.OrdinalIgnoreCase);
            }
        }

    }
}
