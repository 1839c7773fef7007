using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace CADGuard.Core {
    public sealed class GuardSettings {
        /// <summary>病毒再次出现时提醒（启动复查热点目录）。</summary>
        public bool RemindOnReappear { get; }
        /// <summary>开机后自动复查。</summary>
        public bool BootRecheck { get; }
        public GuardSettings(bool remindOnReappear, bool bootRecheck) { RemindOnReappear = remindOnReappear; BootRecheck = bootRecheck; }
    }

    public sealed class SettingsLoadResult {
        public GuardSettings Settings { get; }
        public string Warning { get; }
        internal SettingsLoadResult(GuardSettings settings, string warning) { Settings = settings; Warning = warning; }
    }

    public static class SettingsStore {
        public static string DefaultPath => Path.Combine(Path.GetDirectoryName(HistoryStore.DefaultPath), "settings.json");
        public static SettingsLoadResult Load() => LoadFrom(DefaultPath);
        public static void Save(GuardSettings settings) => SaveTo(DefaultPath, settings);
        /// <summary>
        /// A missing file gives the defaults (remind on, boot recheck off) with no warning; an
        /// unreadable or invalid file gives the defaults plus a warning and never throws.
        /// </summary>
        internal static SettingsLoadResult LoadFrom(string path) {
            GuardSettings defaults = new GuardSettings(true, false);
            string raw;
            try { raw = LocalStoreIO.ReadAllText(path); }
            catch (Exception ex) { return new SettingsLoadResult(defaults, "设置读取失败（" + ex.GetType().Name + "），已使用默认设置"); }
            if (raw == null) return new SettingsLoadResult(defaults, null);
            try {
                Dictionary<string, object> root = new JavaScriptSerializer { MaxJsonLength = LocalStoreIO.MaxStoreBytes, RecursionLimit = 4 }.DeserializeObject(raw) as Dictionary<string, object> ?? throw new FormatException("设置根不是对象");
                var keys = new HashSet<string>(new[] { "schema", "remindOnReappear", "bootRecheck" }, StringComparer.Ordinal);
                if (root.Count != keys.Count || !keys.SetEquals(root.Keys)) throw new FormatException("设置字段集合不匹配");
                if (!(root["schema"] is int schema) || schema != 1) throw new FormatException("设置 schema 不支持");
                if (!(root["remindOnReappear"] is bool remind) || !(root["bootRecheck"] is bool boot)) throw new FormatException("设置值必须是布尔值");
                return new SettingsLoadResult(new GuardSettings(remind, boot), null);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is FormatException) { return new SettingsLoadResult(defaults, "设置内容不合法（" + ex.Message + "），已使用默认设置"); }
        }
        internal static void SaveTo(string path, GuardSettings settings) {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            LocalStoreIO.WriteAllTextAtomic(path, "{\"schema\":1,\"remindOnReappear\":" + (settings.RemindOnReappear ? "true" : "false") + ",\"bootRecheck\":" + (settings.BootRecheck ? "true" : "false") + "}");
        }
    }
}
