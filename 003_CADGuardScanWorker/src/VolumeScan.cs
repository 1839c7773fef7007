using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CADGuard.Core;

namespace CADGuard.ScanWorker
{
    /// <summary>
    /// --scanclean：逐卷全量或增量扫描，分级后自动隔离可确认的病毒，并保留报告供之后的 --quarantine 使用。
    /// </summary>
    internal static class VolumeScan
    {
        internal static ScanReport Run(IList<char> volumes, bool forceFull)
        {
            var report = new ScanReport { Schema = ScanReportCodec.CurrentSchema, OperationId = CoreText.RandomToken() };
            var names = ScanNameList.LoadOrDefault(ScanNameList.BuiltIn().DefaultPath);
            foreach (var warning in names.Warnings) report.Warnings.Add(warning);
            var states = new ScanStateStore(ScanStateStore.DefaultDirectory);
            foreach (var volume in volumes)
            {
                ScanVolumeReport volumeReport;
                try
                {
                    volumeReport = ScanVolume(volume, forceFull, names, states, report.Degraded);
                }
                catch (Exception ex)
                {
                    // A failed volume keeps no hits, so nothing half-read is reported as scanned.
                    volumeReport = new ScanVolumeReport { Volume = volume.ToString(), Mode = "failed" };
                    report.Degraded.Add(volume + ": 扫描失败（" + ex.GetType().Name + ": " + ex.Message + "）");
                }
                report.Volumes.Add(volumeReport);
            }
            report.Complete = report.Degraded.Count == 0 && report.Volumes.All(v => v.Mode == "full" || v.Mode == "incremental");

            var findings = DetectionEngine.ClassifyWithContent(report, KnownSignatureSet.BuiltIn(), new ContentInspector());
            foreach (var finding in findings) finding.Candidate.Verdict = DetectionEngine.VerdictToken(finding.Level);
            var automatic = findings.Where(f => f.DefaultSelected && f.CanQuarantine).ToList();
            if (ScanActionPolicy.CanQuarantine(report, false, automatic))
            {
                var store = Program.Store();
                foreach (var finding in automatic)
                {
                    try
                    {
                        finding.Candidate.QuarantineId = store.Quarantine(finding.Candidate);
                        finding.Candidate.Action = "quarantined";
                    }
                    catch (Exception)
                    {
                        finding.Candidate.Action = "quarantineFailed";
                        report.Complete = false;
                    }
                }
            }
            foreach (var volumeReport in report.Volumes) volumeReport.Cleaned = volumeReport.Hits.Count(h => h.Action == "quarantined");

            try
            {
                LocalStoreIO.WriteAllTextAtomic(Program.OperationPath(report.OperationId), ScanReportCodec.Serialize(report));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                report.Warnings.Add("扫描记录保存失败（" + ex.GetType().Name + "），本次结果中的文件需重新检查后才能隔离");
            }
            return report;
        }

        private static ScanVolumeReport ScanVolume(char volume, bool forceFull, ScanNameList names, ScanStateStore states, IList<string> degraded)
        {
            if (!NtfsVolumeScanner.IsNtfs(volume))
            {
                degraded.Add(volume + ": 不是 NTFS 卷，未扫描");
                return new ScanVolumeReport { Volume = volume.ToString(), Mode = "failed" };
            }
            using (states.AcquireVolumeLease(volume))
            using (var scanner = new NtfsVolumeScanner(volume))
            {
                var journal = scanner.QueryJournal();
                if (journal == null && scanner.TryCreateJournal()) journal = scanner.QueryJournal();
                if (journal == null) throw new IOException("USN 日志不可用");
                var serial = NtfsVolumeScanner.GetVolumeSerial(volume);
                var saved = states.TryLoad(volume);
                // The journal's NextUsn is taken once at the start: the incremental read stops there
                // and the next run resumes from it, so changes made during this scan are replayed.
                var volumeReport = new ScanVolumeReport { Volume = volume.ToString(), JournalId = journal.JournalId.ToString("X16"), NextUsn = journal.NextUsn };
                List<ScanHit> hits = null;
                if (!forceFull && saved != null && saved.VolumeSerial == serial
                    && ScanPlanner.Decide(saved.JournalId, saved.NextUsn, journal) == IncrementalPlan.Incremental)
                {
                    try
                    {
                        hits = Incremental(scanner, journal, saved, names, volumeReport);
                        volumeReport.Mode = "incremental";
                    }
                    catch (UsnJournalException ex) when (ex.IsInvalidation)
                    {
                        hits = null;
                    }
                }
                if (hits == null)
                {
                    hits = new List<ScanHit>();
                    var stats = scanner.FirstScan(names, new FrnPathResolver(), hits);
                    volumeReport.Mode = "full";
                    volumeReport.Records = stats.Records;
                    volumeReport.Directories = stats.Directories;
                    // A hit under a parent the enumeration did not see carries an <<FRN:…>> marker;
                    // its live path replaces it where the file can still be opened.
                    foreach (var hit in hits.Where(h => h.Path.Contains("<<FRN:"))) hit.Path = scanner.ResolveLivePath(hit.Frn) ?? hit.Path;
                }
                states.Commit(new ScanVolumeState
                {
                    Volume = volume.ToString(), VolumeSerial = serial, JournalId = journal.JournalId,
                    NextUsn = journal.NextUsn, TimestampUtc = DateTime.UtcNow, Hits = hits
                });
                var unresolved = hits.Count(h => h.Path.Contains("<<FRN:"));
                if (unresolved > 0) degraded.Add(volume + ": " + unresolved + " 个命中的路径无法解析");
                foreach (var hit in hits.Where(h => !h.Path.Contains("<<FRN:"))) volumeReport.Hits.Add(ToCandidate(hit, volume, volumeReport.Mode));
                return volumeReport;
            }
        }

        /// <summary>
        /// Replays the journal from the saved NextUsn: new files bearing a listed name are added by
        /// their live path, and a saved hit that no longer resolves or no longer bears a listed name
        /// is marked missing.
        /// </summary>
        private static List<ScanHit> Incremental(NtfsVolumeScanner scanner, UsnJournalInfo journal, ScanVolumeState saved, ScanNameList names, ScanVolumeReport volumeReport)
        {
            var read = scanner.ReadJournal(journal.JournalId, saved.NextUsn, journal.NextUsn);
            volumeReport.Records = read.Records.Count;
            var hits = new Dictionary<ulong, ScanHit>();
            foreach (var hit in saved.Hits)
            {
                var live = scanner.ResolveLivePath(hit.Frn);
                hit.Missing = live == null || !names.Matches(Path.GetFileName(live));
                if (!hit.Missing)
                {
                    hit.Path = live;
                    hit.Name = Path.GetFileName(live);
                }
                hits[hit.Frn] = hit;
            }
            foreach (var record in read.Records)
            {
                if (record.IsDirectory || !names.Matches(record.Name) || hits.ContainsKey(record.FileRef)) continue;
                var live = scanner.ResolveLivePath(record.FileRef);
                if (live != null && names.Matches(Path.GetFileName(live)))
                    hits[record.FileRef] = new ScanHit { Frn = record.FileRef, Path = live, Name = Path.GetFileName(live), Source = "incremental" };
            }
            return hits.Values.ToList();
        }

        /// <summary>
        /// A present file is opened once; its SHA-256, length, volume serial and file index come
        /// from that handle. A missing or unreadable file gets the negative attestation.
        /// </summary>
        private static ScanCandidate ToCandidate(ScanHit hit, char volume, string mode)
        {
            var candidate = new ScanCandidate
            {
                Id = CoreText.RandomToken(), Path = hit.Path, Name = hit.Name, Frn = hit.Frn.ToString("X16"), Source = hit.Source,
                Missing = hit.Missing, Volume = volume.ToString(), Mode = mode, Verdict = "sensitive", Action = "none", QuarantineId = "",
                Length = -1, Sha256 = "", VolumeSerial = "", FileIndex = "", InspectError = hit.Missing ? "文件已不存在" : ""
            };
            if (hit.Missing) return candidate;
            try
            {
                using (var stream = FileIdentity.Open(hit.Path))
                {
                    var identity = FileIdentity.Read(stream);
                    candidate.Length = identity.Length;
                    candidate.Sha256 = identity.Sha256;
                    candidate.VolumeSerial = identity.VolumeSerial;
                    candidate.FileIndex = identity.FileIndex;
                }
            }
            catch (Exception ex)
            {
                candidate.InspectError = "文件无法读取（" + ex.GetType().Name + "）";
            }
            return candidate;
        }
    }
}
