/*
 * A shared base for tests that touch disk, plus builders for the worker's candidate and report
 * types. Each instance owns a unique folder under the temp path, created in the constructor and
 * removed in Dispose. xUnit creates a fresh class instance for each test and calls Dispose after
 * it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using CADGuard.Core;

namespace CADGuard.Tests
{
    /// <summary>A temp folder per test, deleted afterwards, and candidates as the worker reports them.</summary>
    public abstract class TempFolderTest : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "cadguard-test-" + Guid.NewGuid().ToString("N"));

        protected TempFolderTest() { Directory.CreateDirectory(Root); }

        /// <summary>
        /// Errors are swallowed so that a locked file cannot fail an otherwise passing test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch { } }

        protected string Write(string relative, string text)
        {
            var path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Returns 32 lowercase hex characters, the id form the codecs accept.
        /// </summary>
        protected static string Token() => Guid.NewGuid().ToString("N");

        /// <summary>A present file with a trusted identity: its real SHA-256, serial and index.</summary>
        protected static ScanCandidate Candidate(string path, string sha256 = null)
        {
            // Without an explicit hash the file's real SHA-256 is used, so a later content change
            // shows as a mismatch; a path with no file gets a fixed hash string.
            if (sha256 == null)
                using (var sha = SHA256.Create())
                    sha256 = File.Exists(path) ? BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant() : new string('0', 64);
            return new ScanCandidate
            {
                Id = Token(), Path = path, Name = Path.GetFileName(path), Frn = "0000000000000001", Source = "full",
                Length = 1, Sha256 = sha256, VolumeSerial = "0000ABCD", FileIndex = "00000000000000AB", InspectError = "",
                Verdict = "sensitive", Action = "none", QuarantineId = ""
            };
        }

        /// <summary>
        /// All hits go into a single volume C, scanned in full mode.
        /// </summary>
        protected static ScanReport Report(bool complete, params ScanCandidate[] hits)
        {
            var volume = new ScanVolumeReport { Volume = "C", Mode = "full" };
            foreach (var hit in hits) volume.Hits.Add(hit);
            var report = new ScanReport { Schema = 3, Complete = complete, OperationId = Token() };
            report.Volumes.Add(volume);
            return report;
        }
    }
}
