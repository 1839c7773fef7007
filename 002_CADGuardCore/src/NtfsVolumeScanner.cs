/*
 * Reads NTFS metadata through a raw volume handle opened by the constructor and released by
 * Dispose, and every instance method issues its control calls against that handle. FirstScan pages
 * through MFT enumeration, feeding each directory record into a FrnPathResolver and remembering
 * name-matched files, then resolves their paths only after the last page. ReadJournal collects USN
 * journal records from a start USN up to an exclusive stop USN. ResolveLivePath turns a file
 * reference number into the file's current path. The static DirectoryWalkScan needs no volume
 * handle and walks the ordinary directory tree instead. Small little-endian writers build the
 * binary input buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace CADGuard.Core
{
    /// <summary>
    /// NTFS 卷扫描引擎。
    /// 首扫 = FSCTL_ENUM_USN_DATA 枚举 MFT 重建目录表并按名过滤命中；
    /// 增量 = 读取 USN 日志到冻结边界；另提供按 FRN 解析活体路径与目录遍历扫描。
    /// 以管理员身份通过 P/Invoke 访问 NTFS 卷句柄。
    /// </summary>
    public sealed class NtfsVolumeScanner : IDisposable
    {
        /// <summary>
        /// Drive letter; the constructor admits only uppercase 'A' to 'Z'.
        /// </summary>
        private readonly char _volume;
        private IntPtr _handle;

        public NtfsVolumeScanner(char volume)
        {
            // Lowercase letters such as 'c' are rejected too, because the range check is on
            // uppercase only.
            if (volume < 'A' || volume > 'Z')
            {
                throw new ArgumentException("非法卷: " + volume);
            }

            _volume = volume;
            // The handle is opened eagerly, so a constructed scanner always starts with a usable
            // handle or the constructor throws.
            _handle = UsrOpen();
        }

        private IntPtr UsrOpen()
        {
            IntPtr handle = UsnNative.OpenVolume(_volume);
            // Both a zero handle and the -1 invalid-handle value count as failure. The Win32 error
            // code goes into the exception message.
            if (handle == IntPtr.Zero || handle == new IntPtr(-1))
            {
                throw new IOException("打开卷失败 " + _volume + ": win32=" +
                    Marshal.GetLastWin32Error());
            }

            return handle;
        }

        public void Dispose()
        {
            // After closing, the field is zeroed so the scanner no longer holds the handle value.
            UsnNative.Close(_handle);
            _handle = IntPtr.Zero;
        }

        /// <summary>
        /// Returns false rather than throwing when the volume information cannot be read. The file
        /// system name is compared ignoring case.
        /// </summary>
        public static bool IsNtfs(char volume)
        {
            System.Text.StringBuilder fsName = new System.Text.StringBuilder(32);
            uint serial;
            uint maxName;
            uint flags;
            return UsnNative.GetVolumeInformationW(volume + ":\\", null, 0, out serial,
                       out maxName, out flags, fsName, 32) &&
                   string.Equals(fsName.ToString(), "NTFS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same query as IsNtfs, but a failure throws and only the serial number is returned.
        /// </summary>
        public static uint GetVolumeSerial(char volume)
        {
            System.Text.StringBuilder fsName = new System.Text.StringBuilder(32);
            uint serial;
            uint maxName;
            uint flags;
            if (!UsnNative.GetVolumeInformationW(volume + ":\\", null, 0, out serial,
                    out maxName, out flags, fsName, 32))
            {
                throw new IOException("读取卷身份失败: win32=" + Marshal.GetLastWin32Error());
            }

            return serial;
        }

        /// <summary>
        /// Returns null when the journal is not active, so callers can tell an absent journal apart
        /// from other failures, which throw UsnJournalException.
        /// </summary>
        public UsnJournalInfo QueryJournal()
        {
            // Output layout read below: journal id at 0, first USN at 8, next USN at 16, maximum
            // USN at 32 (the lowest valid USN at 24 is not read).
            byte[] data = new byte[128];
            uint returned;
            if (!UsnNative.DeviceIoControl(_handle, UsnNative.FSCTL_QUERY_USN_JOURNAL, null, 0,
                    data, data.Length, out returned, IntPtr.Zero))
            {
                uint error = (uint)Marshal.GetLastWin32Error();
                if (error == UsnNative.ERROR_JOURNAL_NOT_ACTIVE)
                {
                    return null;
                }

                throw new UsnJournalException("QueryUsnJournal", error);
            }

            return new UsnJournalInfo
            {
                JournalId = BitConverter.ToUInt64(data, 0),
                FirstUsn = BitConverter.ToInt64(data, 8),
                NextUsn = BitConverter.ToInt64(data, 16),
                MaximumUsn = BitConverter.ToInt64(data, 32),
            };
        }

        /// <summary>
        /// Sends a 16-byte all-zero input buffer. A failure comes back as false instead of an
        /// exception.
        /// </summary>
        public bool TryCreateJournal()
        {
            byte[] data = new byte[16];
            uint returned;
            return UsnNative.DeviceIoControl(_handle, UsnNative.FSCTL_CREATE_USN_JOURNAL,
                       data, data.Length, null, 0, out returned, IntPtr.Zero);
        }

        /// <summary>
        /// 基线首扫：枚举 MFT 重建全量目录表，按名单过滤文件命中，
        /// 枚举结束后再经目录表解析命中路径。
        /// </summary>
        public FirstScanStatistics FirstScan(ScanNameList names, FrnPathResolver dirs, IList<ScanHit> hits)
        {
            // Any null argument throws ArgumentException rather than ArgumentNullException.
            if (names == null || dirs == null || hits == null)
            {
                throw new ArgumentException("首扫参数为空");
            }

            FirstScanStatistics stats = new FirstScanStatistics();
            // 按名命中的文件：FRN + 父 FRN
            List<KeyValuePair<ulong, ulong>> plainCandidates = new List<KeyValuePair<ulong, ulong>>();
            // Parallel to plainCandidates, so index i in both lists describes the same file.
            List<string> plainNames = new List<string>();
            // Enumeration input layout: start file reference at 0, low USN at 8 (left 0), high USN
            // at 16. Setting the high USN to long.MaxValue admits records whatever their USN.
            byte[] mftInput = new byte[24];
            WriteI64(mftInput, 16, long.MaxValue);
            byte[] buffer = new byte[65536];
            // Starts at 0, so the first page must report a next reference greater than 0.
            ulong cursor = 0;
            while (true)
            {
                uint returned;
                if (!UsnNative.DeviceIoControl(_handle, UsnNative.FSCTL_ENUM_USN_DATA, mftInput,
                        mftInput.Length, buffer, buffer.Length, out returned, IntPtr.Zero))
                {
                    uint error = (uint)Marshal.GetLastWin32Error();
                    // End-of-file is the only normal way out of the loop. Any other error aborts
                    // the whole scan.
                    if (error == UsnNative.ERROR_HANDLE_EOF)
                    {
                        break;
                    }

                    throw new IOException("EnumUsnData 失败: win32=" + error);
                }

                // The first 8 bytes of each page hold the next start reference. Requiring it to
                // rise strictly keeps the loop from re-reading the same page forever.
                cursor = ValidateEnumPage(buffer, returned, cursor);

                long ignoredRecordBeyondNextUsn;
                int skipped;
                List<UsnRecord> records = UsnRecordParser.ParseBlock(
                    buffer, (int)returned, out ignoredRecordBeyondNextUsn, out skipped);
                stats.SkippedRecords += skipped;
                // A partly parsed page aborts the scan instead of leaving gaps in the directory
                // table that later path resolution depends on.
                if (skipped != 0)
                {
                    throw new IOException("EnumUsnData 返回无法完整解析的记录块");
                }

                foreach (UsnRecord record in records)
                {
                    stats.Records++;
                    // Directories only feed the resolver and are never name-matched. Only
                    // non-directory records are tested against the name list.
                    if (record.IsDirectory)
                    {
                        stats.Directories++;
                        dirs.AddDirectory(record.FileRef, record.ParentRef, record.Name);
                    }
                    else if (names.Matches(record.Name))
                    {
                        plainCandidates.Add(new KeyValuePair<ulong, ulong>(record.FileRef, record.ParentRef));
                        plainNames.Add(record.Name);
                    }
                }

                // Feeds the validated cursor back as the start reference of the next request.
                WriteU64(mftInput, 0, cursor);
            }

            // 路径解析推迟到枚举结束后，此时目录表已完整
            for (int i = 0; i < plainCandidates.Count; i++)
            {
                // kv.Value is the parent FRN, which the resolver joins with the file name. Source
                // "full" marks MFT results, as opposed to "directory" from the walk scan.
                KeyValuePair<ulong, ulong> kv = plainCandidates[i];
                hits.Add(new ScanHit
                {
                    Frn = kv.Key,
                    Name = plainNames[i],
                    Path = dirs.Resolve(_volume, kv.Value, plainNames[i]),
                    Source = "full",
                });
            }

            return stats;
        }

        /// <summary>
        /// Requires more than 8 bytes (the cursor plus at least one byte of records) and no more
        /// than the buffer holds. For example, previousCursor 0x100 with a next value of 0x100
        /// throws.
        /// </summary>
        internal static ulong ValidateEnumPage(byte[] buffer, uint bytesReturned, ulong previousCursor)
        {
            if (buffer == null || bytesReturned <= 8 || bytesReturned > buffer.Length)
            {
                throw new IOException("EnumUsnData 返回不完整分页");
            }

            ulong next = BitConverter.ToUInt64(buffer, 0);
            if (next <= previousCursor)
            {
                throw new IOException("EnumUsnData 分页游标未严格推进");
            }

            return next;
        }

        /// <summary>
        /// 读取 [fromUsn, stopAtUsnExclusive) 区间内的 USN 日志记录；
        /// 未完整覆盖冻结边界时抛出异常。
        /// </summary>
        public JournalReadResult ReadJournal(ulong journalId, long fromUsn, long stopAtUsnExclusive)
        {
            // First accepts only version-2 records. If the volume rejects that with an
            // invalid-parameter error, the whole read restarts from fromUsn accepting versions 2
            // through 3.
            try
            {
                return ReadJournalCore(journalId, fromUsn, stopAtUsnExclusive,
                    UsnNative.USN_RECORD_VERSION_2, UsnNative.USN_RECORD_VERSION_2);
            }
            catch (UsnJournalException ex) when (ex.Win32Error == UsnNative.ERROR_INVALID_PARAMETER)
            {
                return ReadJournalCore(journalId, fromUsn, stopAtUsnExclusive,
                    UsnNative.USN_RECORD_VERSION_2, UsnNative.USN_RECORD_VERSION_3);
            }
        }

        private JournalReadResult ReadJournalCore(ulong journalId, long fromUsn,
            long stopAtUsnExclusive, ushort minMajor, ushort maxMajor)
        {
            JournalReadResult result = new JournalReadResult();
            // If fromUsn is already at or past the stop USN, the loop never runs and an empty
            // result is returned with ProcessedThroughUsn equal to fromUsn.
            result.ProcessedThroughUsn = fromUsn;
            byte[] buffer = new byte[65536];
            long cursor = fromUsn;
            int zeroAdvance = 0;
            while (cursor < stopAtUsnExclusive)
            {
                // Input layout: start USN at 0, reason mask at 8 (all bits set),
                // return-only-on-close at 12, timeout at 16, bytes-to-wait-for at 24, journal id
                // at 32, and minimum and maximum major record version at 40 and 42.
                byte[] input = new byte[48];
                WriteI64(input, 0, cursor);
                WriteU32(input, 8, uint.MaxValue);
                WriteU32(input, 12, 0);
                WriteU64(input, 16, 0);
                WriteU64(input, 24, 0);
                WriteU64(input, 32, journalId);
                WriteU16(input, 40, minMajor);
                WriteU16(input, 42, maxMajor);
                uint returned;
                if (!UsnNative.DeviceIoControl(_handle, UsnNative.FSCTL_READ_USN_JOURNAL, input,
                        input.Length, buffer, buffer.Length, out returned, IntPtr.Zero))
                {
                    uint error = (uint)Marshal.GetLastWin32Error();
                    throw new UsnJournalException("ReadUsnJournal", error);
                }

                // A reply of 8 bytes or fewer carries only the next USN and no records. The same
                // request is then retried with an unchanged cursor.
                if (returned <= 8)
                {
                    // zeroAdvance is never reset, so it counts no-progress replies across the
                    // whole read. The first and second are tolerated; the third throws.
                    if (++zeroAdvance > 2)
                    {
                        throw new IOException("ReadUsnJournal 未推进到冻结边界");
                    }

                    continue;
                }

                long next = BitConverter.ToInt64(buffer, 0);
                long ignoredRecordBeyondFreeze;
                int skipped;
                List<UsnRecord> records = UsnRecordParser.ParseBlock(
                    buffer, (int)returned, out ignoredRecordBeyondFreeze, out skipped);
                if (skipped != 0)
                {
                    throw new IOException("ReadUsnJournal 返回无法完整解析的记录块");
                }

                foreach (UsnRecord record in records)
                {
                    // Records at or beyond the exclusive stop are dropped, even though they
                    // arrived in the same page.
                    if (record.Usn < stopAtUsnExclusive)
                    {
                        result.Records.Add(record);
                    }
                }

                // A next USN that does not rise counts against the same shared three-strike budget
                // as an empty reply.
                if (next <= cursor)
                {
                    if (++zeroAdvance > 2)
                    {
                        throw new IOException("ReadUsnJournal 检查点无进展");
                    }

                    continue;
                }

                cursor = next;
                // Clamped to the stop. For example, cursor 5000 with stop 4096 gives
                // ProcessedThroughUsn 4096, and the loop ends.
                result.ProcessedThroughUsn = Math.Min(cursor, stopAtUsnExclusive);
            }

            if (result.ProcessedThroughUsn < stopAtUsnExclusive)
            {
                throw new IOException("ReadUsnJournal 未完整覆盖冻结边界");
            }

            return result;
        }

        /// <summary>按 FRN 打开文件并取其当前完整路径（去掉 \\?\ 前缀）；失败返回 null。</summary>
        public string ResolveLivePath(ulong frn)
        {
            // A 24-byte descriptor with type 0 identifies the file by its 64-bit file id,
            // reinterpreted here from the unsigned FRN.
            UsnNative.FileIdDescriptor descriptor = new UsnNative.FileIdDescriptor
            {
                Size = 24,
                Type = 0,
                FileId = (long)frn,
            };
            // Backup semantics allows directories to be opened as well as files. A failed open
            // yields null, as do every other failure paths below.
            IntPtr file = UsnNative.OpenFileById(_handle, ref descriptor, 0x80, 7, IntPtr.Zero,
                UsnNative.FILE_FLAG_BACKUP_SEMANTICS);
            if (file == IntPtr.Zero || file == new IntPtr(-1))
            {
                return null;
            }

            try
            {
                int capacity = 1024;
                while (true)
                {
                    System.Text.StringBuilder path = new System.Text.StringBuilder(capacity);
                    // On success the call returns the length without the terminator. When the
                    // buffer is too small it returns the size needed, including the terminator. So
                    // a result below capacity means the path fits.
                    uint length = UsnNative.GetFinalPathNameByHandleW(file, path, (uint)path.Capacity, 0);
                    if (length == 0)
                    {
                        return null;
                    }

                    if (length < (uint)path.Capacity)
                    {
                        string final = path.ToString();
                        // Strips the extended-length prefix: "\\?\C:\x\acad.lsp" becomes
                        // "C:\x\acad.lsp".
                        return final.StartsWith("\\\\?\\", StringComparison.Ordinal)
                            ? final.Substring(4)
                            : final;
                    }

                    // Stops retrying once the required length exceeds 32768 characters.
                    if (length > 32768)
                    {
                        return null;
                    }

                    // For example, capacity 1024 and a path needing 1500 characters returns 1501,
                    // so the next attempt uses 1502.
                    capacity = (int)length + 1;
                }
            }
            finally
            {
                // Runs on every exit path, including the early null returns inside the loop.
                UsnNative.Close(file);
            }
        }

        /// <summary>
        /// 目录遍历扫描：从卷根用显式栈遍历（跳过 ReparsePoint 目录，上限 500 万步），
        /// 按名单匹配文件名。无法访问的目录与步数截断记入 errors。
        /// </summary>
        public static List<ScanHit> DirectoryWalkScan(
            char volume, ScanNameList names, IList<string> errors)
        {
            // The FRN is unknown on this path, so hits carry Frn 0.
            List<ScanHit> hits = new List<ScanHit>();
            string root = volume + ":\\";

            Stack<string> stack = new Stack<string>();
            stack.Push(root);
            // Each step pops one directory. The walk ends when the stack empties or after
            // 5,000,000 steps, whichever comes first.
            for (int steps = 0; steps < 5000000 && stack.Count > 0; steps++)
            {
                string dir = stack.Pop();
                try
                {
                    foreach (string subDir in Directory.EnumerateDirectories(dir))
                    {
                        // 跳过 junction 等 ReparsePoint 目录
                        try
                        {
                            // GetAttributes reads the link entry's own attributes, which is how a
                            // junction is recognised before it is followed.
                            var attrs = File.GetAttributes(subDir);
                            if ((attrs & FileAttributes.ReparsePoint) != 0)
                            {
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            // 无法判型的子目录不进入扫描 stack，但记入 errors（覆盖不完整）
                            if (errors != null)
                            {
                                errors.Add(subDir + ": " + ex.GetType().Name);
                            }
                            continue;
                        }

                        stack.Push(subDir);
                    }

                    // Both enumerations share one try block. An error while listing subdirectories
                    // therefore also loses this directory's files, and is recorded as one error
                    // for the directory.
                    foreach (string filePath in Directory.EnumerateFiles(dir))
                    {
                        string fileName = Path.GetFileName(filePath);
                        if (names.Matches(fileName))
                        {
                            hits.Add(new ScanHit
                            {
                                Path = filePath,
                                Name = fileName,
                                Frn = 0,
                                Source = "directory",
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (errors != null)
                    {
                        errors.Add(dir + ": " + ex.GetType().Name);
                    }
                }
            }

            // A non-empty stack after the loop can only mean the step limit was reached, so the
            // truncation note is added once.
            if (stack.Count > 0 && errors != null)
            {
                errors.Add(root + ": 遍历步数达到 500 万上限，目录降级扫描结果已截断（覆盖不完整）");
            }

            return hits;
        }

        /// <summary>
        /// Writes least significant byte first. For example, the value 0x0102 puts 0x02 at off and
        /// 0x01 at off+1, with zeros in the remaining six bytes.
        /// </summary>
        private static void WriteU64(byte[] b, int off, ulong v)
        {
            for (int i = 0; i < 8; i++)
            {
                b[off + i] = (byte)v;
                v >>= 8;
            }
        }
        /// <summary>
        /// A negative value keeps its two's-complement bit pattern. long.MaxValue writes seven 0xFF
        /// bytes followed by 0x7F.
        /// </summary>
        private static void WriteI64(byte[] b, int off, long v) => WriteU64(b, off, (ulong)v);
        private static void WriteU16(byte[] b, int off, ushort v) { b[off] = (byte)v; b[off + 1] = (byte)(v >> 8); }
        private static void WriteU32(byte[] b, int off, uint v) { b[off] = (byte)v; b[off + 1] = (byte)(v >> 8); b[off + 2] = (byte)(v >> 16); b[off + 3] = (byte)(v >> 24); }
    }
}
