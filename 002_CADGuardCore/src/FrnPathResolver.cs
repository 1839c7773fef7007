/*
 * Rebuilds absolute paths for USN journal entries, which carry only a parent directory FRN and a
 * leaf name, by walking a table of known directories upward. AddDirectory fills the table, and
 * Contains lets a caller check whether a parent is already known. Resolve climbs parent links
 * until it reaches zero, the volume root, an unknown FRN or the depth cap, then joins the names
 * root-first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CADGuard.Core
{
    /// <summary>
    /// FRN→路径解析器。USN 日志只给叶 FRN，须逐跳重建路径。
    /// 规划文档 3.2/3.3/4.3 节（增量扫描设计）。
    /// </summary>
    public sealed class FrnPathResolver
    {
        /// <summary>父链/后退重放的防脏数据上界（设计文档 §3.3.3）。</summary>
        public const int MaxDepth = 64;

        /// <summary>NTFS 根目录 FRN 的文件编号（低 48 位）；序列号不参与比较。</summary>
        public const ulong NtfsRootFileIndex = 5UL;

        /// <summary>
        /// Maps a directory FRN to its parent FRN and its own name; registering the same FRN again
        /// replaces the old entry, so a rename or move overwrites it.
        /// </summary>
        private readonly IDictionary<ulong, KeyValuePair<ulong, string>> _dirs =
            new Dictionary<ulong, KeyValuePair<ulong, string>>();

        private static bool IsVolumeRoot(ulong frn)
        {
            // The mask drops the top 16 bits, so any value whose low 48 bits equal 5 counts as
            // root, e.g. 0x0005000000000005 & mask = 5.
            return (frn & 0x0000FFFFFFFFFFFFUL) == NtfsRootFileIndex;
        }

        /// <summary>目录登记表大小。</summary>
        public int Count { get { return _dirs.Count; } }

        /// <summary>记录一个目录（FRN → 父 FRN、目录名）；名空或 FRN 为 0 时忽略。</summary>
        public void AddDirectory(ulong frn, ulong parentFrn, string name)
        {
            if (frn == 0 || string.IsNullOrEmpty(name))
            {
                return;
            }
            _dirs[frn] = new KeyValuePair<ulong, string>(parentFrn, name);
        }

        /// <summary>登记表里是否有该目录（用于增量重放前判断父是否已知）。</summary>
        public bool Contains(ulong frn)
        {
            return _dirs.ContainsKey(frn);
        }

        /// <summary>
        /// 由卷号 + 父目录 FRN + 叶文件名，沿父链重建绝对路径
        /// （如 E:\AUTOCAD\ZW20\FAS\xlsnav.fas）。
        /// 父链断裂→退化输出 &lt;&lt;FRN:{parent}&gt;&gt;；超过 <see cref="MaxDepth"/> 不再追加目录名；
        /// 根目录 FRN（0x0005000000000005）停止。
        /// </summary>
        public string Resolve(char volume, ulong parentFrn, string leafName)
        {
            // Components are collected leaf-first and reversed before joining.
            var components = new List<string> { leafName };
            var cursor = parentFrn;
            // The cap also ends a cycle in the table (A's parent is B, B's parent is A) instead of
            // looping forever; the path is then cut off at the top.
            for (var depth = 0; depth < MaxDepth; depth++)
            {
                if (cursor == 0 || IsVolumeRoot(cursor))
                {
                    break;
                }
                KeyValuePair<ulong, string> entry;
                if (!_dirs.TryGetValue(cursor, out entry))
                {
                    // The unknown FRN is written in hex, e.g. 0x1A2B gives <<FRN:1A2B>>, marking
                    // where the chain broke.
                    components.Add("<<FRN:" + cursor.ToString("X") + ">>");
                    break;
                }
                components.Add(entry.Value);
                cursor = entry.Key;
            }
            // Reverse<string> selects the LINQ extension, which returns a sequence; List.Reverse
            // would reverse in place and return nothing. [xlsnav.fas, FAS, ZW20, AUTOCAD] with
            // volume 'E' becomes E:\AUTOCAD\ZW20\FAS\xlsnav.fas.
            return volume + ":\\" + string.Join("\\", components.Reverse<string>());
        }
    }
}
