/*
 * Registers, checks and removes a per-user startup entry that relaunches a given executable with
 * the auto-check flag. BuildCommandLine validates the path and turns it into a quoted command
 * line. Enable writes that line, IsEnabled compares the stored value with a freshly built one, and
 * Disable deletes it. The public methods work on the current user's Run registry key, while the
 * internal overloads take an IRunKeyStore so the same logic can run against another store.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace CADGuard.Core
{
    public static class BootRecheck
    {
        /// <summary>
        /// Get, Set and Delete all address this one value name, so each user has at most one such
        /// entry.
        /// </summary>
        public const string RunValueName = "CADGuardClean";

        public static string BuildCommandLine(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath))
                throw new ArgumentException("exe 路径为空");
            // Only drive-letter absolute paths pass: C:\Tools\app.exe is accepted, while a UNC
            // path, a bare app.exe or a drive-relative C:app.exe are rejected before
            // normalization.
            if (exePath.StartsWith("\\\\", StringComparison.Ordinal) ||
                exePath.Length < 4 ||
                !char.IsLetter(exePath[0]) ||
                exePath[1] != ':' ||
                (exePath[2] != '\\' && exePath[2] != '/'))
                throw new ArgumentException("exe 路径必须是本地盘符绝对路径");
            string fullPath;
            try
            {
                // GetFullPath resolves dot segments, so C:\a\..\b.exe becomes C:\b.exe. Its
                // exceptions are rewrapped so callers see ArgumentException for every bad path.
                fullPath = Path.GetFullPath(exePath);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("exe 路径非法", ex);
            }
            if (!string.Equals(Path.GetExtension(fullPath), ".exe", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("exe 路径必须以 .exe 结尾");
            // The quotes keep a path containing spaces as one argument, so C:\My Tools\x.exe
            // yields "C:\My Tools\x.exe" --autocheck.
            return "\"" + fullPath + "\" " + AutoCheckArgument;
        }

        public const string AutoCheckArgument = "--autocheck";
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        internal interface IRunKeyStore { string Get(); void Set(string value); void Delete(); }

        public static bool IsEnabled(string exePath)
        {
            return IsEnabled(new RegistryRunKeyStore(), exePath);
        }

        public static void Enable(string exePath)
        {
            Enable(new RegistryRunKeyStore(), exePath);
        }

        public static void Disable()
        {
            Disable(new RegistryRunKeyStore());
        }

        internal static bool IsEnabled(IRunKeyStore store, string exePath)
        {
            // The comparison is whole-string and case-insensitive. A stored value with other
            // arguments, or a missing value (null), gives false, and an invalid exePath throws
            // instead of returning false.
            return string.Equals(
                (store ?? throw new ArgumentNullException(nameof(store))).Get(),
                BuildCommandLine(exePath),
                StringComparison.OrdinalIgnoreCase);
        }

        internal static void Enable(IRunKeyStore store, string exePath)
        {
            (store ?? throw new ArgumentNullException(nameof(store))).Set(BuildCommandLine(exePath));
        }

        internal static void Disable(IRunKeyStore store)
        {
            (store ?? throw new ArgumentNullException(nameof(store))).Delete();
        }

        /// <summary>
        /// Get returns null when the key or value is absent or the value is not a string, Set
        /// creates the key if needed, and Delete does nothing when the value is already gone.
        /// </summary>
        private sealed class RegistryRunKeyStore : IRunKeyStore
        {
            public string Get()
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false))
                    return key?.GetValue(RunValueName) as string;
            }
            public void Set(string value)
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                {
                    if (key == null) throw new IOException("无法打开开机启动注册表键");
                    key.SetValue(RunValueName, value, RegistryValueKind.String);
                }
            }
            public void Delete()
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true))
                    key?.DeleteValue(RunValueName, false);
            }
        }
    }
}
