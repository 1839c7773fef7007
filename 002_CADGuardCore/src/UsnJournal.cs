/*
 * Parses raw output from reading an NTFS change journal into UsnRecord objects and decides whether
 * a saved journal position still allows an incremental scan. ParseBlock reads the leading 8-byte
 * next USN, then walks variable-length records and hands each to TryParse, which decodes V2 or V3
 * headers and their UTF-16 names. ScanPlanner.Decide compares a saved journal ID and next USN with
 * the current journal info. No method performs I/O.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CADGuard.Core {
    public sealed class UsnRecord {
        public long Usn;
        public uint Reason;
        public ulong FileRef;    // 段号 + 序列号
        public ulong ParentRef;
        public string Name;
        public long TimeStamp;   // FILETIME
        public uint FileAttributes;
        /// <summary>
        /// 0x10 is the Windows FILE_ATTRIBUTE_DIRECTORY flag.
        /// </summary>
        public bool IsDirectory { get { return (FileAttributes & 0x10) != 0; } }
    }
    /// <summary>V2/V3 USN_RECORD 纯解析。</summary>
    public static class UsnRecordParser {
        /// <summary>
        /// These are the fixed header sizes before the file name in V2 and V3 records.
        /// </summary>
        public const int V2HeaderSize = 60, V3HeaderSize = 76;
        public static bool TryParse(byte[] buffer, int offset, int end, out UsnRecord record) {
            record = null;
            // A full V2 header must fit between offset and end before the length field is read.
            if (buffer == null || offset < 0 || end > buffer.Length || offset + V2HeaderSize > end) return false;
            uint recordLength = BitConverter.ToUInt32(buffer, offset);
            // int plus uint is computed as long, so a huge recordLength cannot overflow past the
            // end check.
            if (recordLength < V2HeaderSize || offset + recordLength > end) return false;
            ushort major = BitConverter.ToUInt16(buffer, offset + 4);
            int fileRef, parentRef, usn, timeStamp, reason, attr, nameLen, headerSize;
            if (major == 2) {
                headerSize = V2HeaderSize;
                fileRef = offset + 8; parentRef = offset + 16; usn = offset + 24; timeStamp = offset + 32;
                reason = offset + 40; attr = offset + 52; nameLen = offset + 56;
            } else if (major == 3) {
                headerSize = V3HeaderSize;
                if (offset + V3HeaderSize > end || recordLength < V3HeaderSize) return false;
                // ReFS V3 全零高 64 位 = NTFS 顺序文件号。
                if (BitConverter.ToUInt64(buffer, offset + 16) != 0 || BitConverter.ToUInt64(buffer, offset + 32) != 0) return false;
                fileRef = offset + 8; parentRef = offset + 24; usn = offset + 40; timeStamp = offset + 48;
                reason = offset + 56; attr = offset + 68; nameLen = offset + 72;
            } else {
                return false;
            }
            ushort nameByteLength = BitConverter.ToUInt16(buffer, nameLen);
            ushort nameOffset = BitConverter.ToUInt16(buffer, nameLen + 2);
            // The name length must be even for UTF-16 and must lie after the header and inside the
            // record. Example: a 10-byte V2 name at offset 60 needs recordLength of at least 70.
            if ((nameByteLength & 1) != 0 || nameOffset < headerSize || nameOffset + nameByteLength > recordLength) return false;
            record = new UsnRecord {
                FileRef = BitConverter.ToUInt64(buffer, fileRef),
                ParentRef = BitConverter.ToUInt64(buffer, parentRef),
                Usn = BitConverter.ToInt64(buffer, usn),
                TimeStamp = BitConverter.ToInt64(buffer, timeStamp),
                Reason = BitConverter.ToUInt32(buffer, reason),
                FileAttributes = BitConverter.ToUInt32(buffer, attr),
                Name = Encoding.Unicode.GetString(buffer, offset + nameOffset, nameByteLength)
            };
            return true;
        }
        /// <summary>按缓冲区实际字节数读取 next USN 与记录；非法记录计入 skipped。</summary>
        public static List<UsnRecord> ParseBlock(byte[] buffer, int bytesReturned, out long nextUsn, out int skipped) {
            nextUsn = 0; skipped = 0;
            List<UsnRecord> result = new List<UsnRecord>();
            // With fewer than 8 bytes there is no next USN, so nextUsn stays 0 and the list is
            // empty.
            if (bytesReturned < 8) return result;
            nextUsn = BitConverter.ToInt64(buffer, 0);
            int offset = 8;
            while (offset + V2HeaderSize <= bytesReturned) {
                uint length = BitConverter.ToUInt32(buffer, offset);
                // A bad length leaves no trusted position for the next record, so the walk stops;
                // a record that fails TryParse is still skipped by its length, and parsing
                // continues.
                if (length < V2HeaderSize || offset + length > bytesReturned) break;
                UsnRecord record;
                if (TryParse(buffer, offset, bytesReturned, out record)) result.Add(record);
                else skipped++;
                offset += (int)length;
            }
            // Bytes left after the walk, whether from an early stop or a short tail, add one to
            // skipped. Example: exactly 8 bytes gives offset 8, skipped 0 and an empty list.
            if (offset != bytesReturned) skipped++;
            return result;
        }
    }
    public sealed class UsnJournalInfo {
        public ulong JournalId;
        public long FirstUsn;
        public long NextUsn;
        public long MaximumUsn;
    }
    public enum IncrementalPlan { FullRescan, Incremental }
    public static class ScanPlanner {
        /// <summary>
        /// 规划无副作用纯函数。不一致即全量，以防日志轮转或 USN 伪造漏扫。
        /// </summary>
        public static IncrementalPlan Decide(ulong savedJournalId, long savedNextUsn, UsnJournalInfo current) {
            // Example: same journal ID, saved 5000, current FirstUsn 1000 and NextUsn 9000 gives
            // Incremental; saved 500 falls before FirstUsn, so records in between are no longer in
            // the journal and a full rescan follows.
            if (current == null) return IncrementalPlan.FullRescan;
            if (savedJournalId != current.JournalId) return IncrementalPlan.FullRescan;
            if (savedNextUsn < current.FirstUsn) return IncrementalPlan.FullRescan;
            // A saved position beyond the current next USN cannot come from this journal's past,
            // so it also forces a full rescan.
            if (savedNextUsn > current.NextUsn) return IncrementalPlan.FullRescan;
            return IncrementalPlan.Incremental;
        }
    }
}
