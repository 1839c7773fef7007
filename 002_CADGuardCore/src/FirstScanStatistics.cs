using System.Collections.Generic;

namespace CADGuard.Core
{
    /// <summary>冷启动首扫统计（原地增量扫描设计文档 §3.3.2）。</summary>
    public sealed class FirstScanStatistics
    {
        /// <summary>处理的 USN 日志条目个数。</summary>
        public long Records;
        /// <summary>登记的目录个数（填前向表）。</summary>
        public long Directories;
        /// <summary>名称畸形被跳过的记录个数。</summary>
        public int SkippedRecords;
    }

    /// <summary>USN 日志增量读取结果（原地增量扫描设计文档 §3.3.3）。</summary>
    public sealed class JournalReadResult
    {
        /// <summary>下一次读取的起点 USN。</summary>
        public long ProcessedThroughUsn;
        /// <summary>本批按 USN 升序排列的目录/文件事件。</summary>
        public IList<UsnRecord> Records = new List<UsnRecord>();
    }

    /// <summary>
    /// 日志资格被 Windows 合法拒绝；调用方必须引导记录，且本差分不读 MFT 采摘。
    /// </summary>
    public sealed class UsnJournalException : System.IO.IOException
    {
        /// <summary>原始 Win32 错误码，保留 USN_JOURNAL_INACTIVE/UNFORMATTED 等细分。</summary>
        public uint Win32Error { get; }

        /// <summary>ID 不匹配或日志截断等，说明旧增量账本已失效。</summary>
        public bool IsInvalidation
        {
            get
            {
                // Only these three Win32 codes count as invalidation; any other error code leaves
                // the old incremental state treated as valid.
                return Win32Error == 1178 || Win32Error == 1179 || Win32Error == 1181;
            }
        }

        /// <summary>构造。</summary>
        public UsnJournalException(string operation, uint error)
            : base(operation + " 失败: win32=" + error)
        {
            Win32Error = error;
        }
    }
}
