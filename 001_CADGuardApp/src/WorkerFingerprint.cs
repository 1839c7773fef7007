namespace CADGuard.App
{
    /// <summary>
    /// SHA-256 fingerprint of the worker.
    /// </summary>
    internal static class WorkerFingerprint
    {
        /// <summary>
        /// Hex string of a SHA-256 digest, 64 characters, in upper case. The build compiles this
        /// file with the hash of the CADGuard.ScanWorker.exe it produced in place of the literal.
        /// </summary>
        public const string Sha256 = "3E460E11A14355DEFB7608D3B4C4E2C89EB2EA948914F645348D0B8F0AACF34C";
    }
}
