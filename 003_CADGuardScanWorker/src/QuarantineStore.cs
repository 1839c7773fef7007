using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using CADGuard.Core;

namespace CADGuard.ScanWorker
{
    /// <summary>
    /// 隔离区：隔离把文件移入本目录（&lt;id&gt;.bin），并记下原路径、SHA-256 与状态（&lt;id&gt;.json）。
    /// 隔离不是删除：恢复把副本复制回原位置，绝不覆盖已有文件，副本仍保留（状态 restored）；
    /// 删除只删副本（状态 deleted，仍列出）。
    /// </summary>
    internal sealed class QuarantineStore
    {
        private readonly string _directory;

        internal QuarantineStore(string directory)
        {
            _directory = directory;
        }

        private string CopyPath(string id) => Path.Combine(_directory, id + ".bin");
        private string EntryPath(string id) => Path.Combine(_directory, id + ".json");

        /// <summary>只有文件仍具有扫描时记录的身份（SHA-256、卷序列号、文件索引）才移入隔离区。</summary>
        internal string Quarantine(ScanCandidate candidate)
        {
            if (!candidate.HasTrustedIdentity) throw new IOException("扫描时未能确认文件身份，不能安全隔离");
            var id = CoreText.RandomToken();
            // The entry is written first, so a copy in the store never lacks its original path; it
            // is removed again when the move fails.
            Save(new Dictionary<string, object> { { "schema", 1 }, { "id", id }, { "originalPath", candidate.Path }, { "sha256", candidate.Sha256 }, { "state", "quarantined" } });
            var moved = false;
            try
            {
                // The handle denies writers and allows the move, so the file moved is the one whose
                // identity was just compared.
                using (var stream = FileIdentity.Open(candidate.Path))
                {
                    var identity = FileIdentity.Read(stream);
                    if (identity.Sha256 != candidate.Sha256 || identity.VolumeSerial != candidate.VolumeSerial || identity.FileIndex != candidate.FileIndex)
                        throw new IOException("文件在扫描后发生变化，未隔离，请重新检查");
                    File.Move(candidate.Path, CopyPath(id));
                    moved = true;
                }
            }
            finally
            {
                if (!moved) File.Delete(EntryPath(id));
            }
            return id;
        }

        /// <summary>把副本复制回原位置；原位置已有文件时拒绝。返回原路径。</summary>
        internal string Restore(string id)
        {
            var entry = Load(id);
            var original = (string)entry["originalPath"];
            if ((string)entry["state"] != "quarantined") throw new IOException((string)entry["state"] == "restored" ? "已恢复过，副本仍保留" : "隔离副本已删除，无法恢复");
            if (File.Exists(original) || Directory.Exists(original)) throw new IOException("原位置已有文件，不会覆盖已有文件");
            Directory.CreateDirectory(Path.GetDirectoryName(original));
            File.Copy(CopyPath(id), original, false);
            entry["state"] = "restored";
            Save(entry);
            return original;
        }

        /// <summary>永久删除副本；记录保留为 deleted。返回原路径。</summary>
        internal string Delete(string id)
        {
            var entry = Load(id);
            if ((string)entry["state"] == "deleted") throw new IOException("隔离副本已删除");
            File.Delete(CopyPath(id));
            entry["state"] = "deleted";
            Save(entry);
            return (string)entry["originalPath"];
        }

        /// <summary>列出每份副本及其状态；读不出的记录使列表不完整。</summary>
        internal void List(WorkerActionReport report)
        {
            var complete = true;
            var files = Directory.Exists(_directory) ? Directory.GetFiles(_directory, "*.json") : new string[0];
            foreach (var file in files.OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    var entry = Load(Path.GetFileNameWithoutExtension(file));
                    var id = (string)entry["id"];
                    report.Items.Add(new WorkerActionItem { Id = id, QuarantineId = id, Status = "listed", Message = (string)entry["state"], OriginalPath = (string)entry["originalPath"] });
                }
                catch (Exception ex)
                {
                    complete = false;
                    report.Warnings.Add(Path.GetFileName(file) + ": 隔离记录无法读取（" + ex.Message + "）");
                }
            }
            report.Complete = complete;
        }

        private Dictionary<string, object> Load(string id)
        {
            if (!CoreText.IsNonceShape(id)) throw new IOException("隔离记录名称非法");
            var json = LocalStoreIO.ReadAllText(EntryPath(id)) ?? throw new IOException("隔离区中没有这份副本");
            var entry = new JavaScriptSerializer { RecursionLimit = 4 }.DeserializeObject(json) as Dictionary<string, object>;
            var keys = new HashSet<string>(new[] { "schema", "id", "originalPath", "sha256", "state" }, StringComparer.Ordinal);
            if (entry == null || entry.Count != keys.Count || !keys.SetEquals(entry.Keys) || !(entry["schema"] is int schema) || schema != 1
                || (string)entry["id"] != id || !(entry["originalPath"] is string) || !(entry["sha256"] is string)
                || !new[] { "quarantined", "restored", "deleted" }.Contains(entry["state"] as string))
                throw new IOException("隔离记录内容不合法");
            return entry;
        }

        private void Save(Dictionary<string, object> entry)
        {
            LocalStoreIO.WriteAllTextAtomic(EntryPath((string)entry["id"]), new JavaScriptSerializer().Serialize(entry));
        }
    }

    /// <summary>从同一个已打开句柄读出文件的 SHA-256、长度、卷序列号与文件索引。</summary>
    internal sealed class FileIdentity
    {
        internal string Sha256;
        internal long Length;
        internal string VolumeSerial;
        internal string FileIndex;

        /// <summary>拒绝重解析点；句柄拒绝写入但允许移动。</summary>
        internal static FileStream Open(string path)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("文件是链接（重解析点），已拒绝");
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        }

        internal static FileIdentity Read(FileStream stream)
        {
            FileInfoNative.ByHandleFileInformation info;
            if (!FileInfoNative.GetFileInformationByHandle(stream.SafeFileHandle, out info))
                throw new IOException("文件身份读取失败: win32=" + Marshal.GetLastWin32Error());
            using (var sha = SHA256.Create())
            {
                return new FileIdentity
                {
                    Length = stream.Length,
                    Sha256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(),
                    VolumeSerial = info.VolumeSerialNumber.ToString("X8"),
                    FileIndex = (((ulong)info.FileIndexHigh << 32) | info.FileIndexLow).ToString("X16")
                };
            }
        }
    }
}
