/*
 * Keeps a bounded, newest-first log of cleaning and recheck runs as JSON under the local
 * application data folder. HistoryEntry trims its inputs on construction; AppendTo reads the
 * current list through ReadFrom, puts the new entry first, trims by count and byte size, builds
 * the JSON by hand and writes it through LocalStoreIO by replacing the file. ReadFrom turns a
 * missing, unreadable or invalid file into an empty list, adding a warning in the last two cases.
 * Parse rejects anything but the exact shape Serialize writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace CADGuard.Core {
    public sealed class HistoryItem {
        public string Name { get; }
        public string OriginalPath { get; }
        /// <summary>
        /// Nulls become empty strings, so EntryJson never has to escape a null.
        /// </summary>
        public HistoryItem(string name, string originalPath) { Name = name ?? ""; OriginalPath = originalPath ?? ""; }
    }

    public sealed class HistoryEntry {
        public const string KindClean = "clean";
        public const string KindRecheck = "recheck";
        public DateTime TimeUtc { get; }
        public string Kind { get; }
        public IList<string> Volumes { get; }
        public int CleanedCount { get; }
        public IList<HistoryItem> Items { get; }
        public IList<string> SourcePaths { get; }
        public int SuspectedCount { get; }
        public IList<string> HotspotDirectories { get; }
        public int Seconds { get; }
        public HistoryEntry(DateTime timeUtc, string kind, IEnumerable<string> volumes, int cleanedCount, IEnumerable<HistoryItem> items, IEnumerable<string> sourcePaths, int suspectedCount, IEnumerable<string> hotspotDirectories, int seconds) {
            // Kind is limited to the two constants, so EntryJson can write it without escaping.
            if (kind != KindClean && kind != KindRecheck) throw new ArgumentException("历史类型非法: " + kind);
            if (cleanedCount < 0 || suspectedCount < 0 || seconds < 0) throw new ArgumentException("历史计数非法");
            // Times that are not UTC are converted with ToUniversalTime, which treats Unspecified
            // as local; storing UTC is required because Parse rejects any other kind.
            TimeUtc = timeUtc.Kind == DateTimeKind.Utc ? timeUtc : timeUtc.ToUniversalTime();
            // Volume names are cut to 8 characters and at most 26 are kept.
            Kind = kind; Volumes = Bounded(volumes, HistoryStore.MaxVolumesPerEntry, 8); CleanedCount = cleanedCount;
            Items = BoundedItems(items, HistoryStore.MaxItemsPerEntry);
            SourcePaths = Bounded(sourcePaths, HistoryStore.MaxSourcesPerEntry, HistoryStore.MaxString);
            SuspectedCount = suspectedCount;
            HotspotDirectories = Bounded(hotspotDirectories, HistoryStore.MaxHotspotsPerEntry, HistoryStore.MaxString);
            Seconds = seconds;
        }
        /// <summary>
        /// Null and empty values are removed before Take, so they do not use up slots; each
        /// survivor is cut to maxLength. Example: ["C:", "", "D:"] with maxCount 1 gives ["C:"].
        /// </summary>
        private static IList<string> Bounded(IEnumerable<string> values, int maxCount, int maxLength) {
            return (values ?? Enumerable.Empty<string>()).Where(v => !string.IsNullOrEmpty(v)).Select(v => v.Length > maxLength ? v.Substring(0, maxLength) : v).Take(maxCount).ToList();
        }
        private static IList<HistoryItem> BoundedItems(IEnumerable<HistoryItem> items, int maxCount) {
            return (items ?? Enumerable.Empty<HistoryItem>()).Where(i => i != null).Take(maxCount).ToList();
        }
    }

    /// <summary>
    /// Warning is null both when the file parsed and when it does not exist; Entries is never null.
    /// </summary>
    public sealed class HistoryReadResult {
        public IList<HistoryEntry> Entries { get; }
        public string Warning { get; }
        internal HistoryReadResult(IList<HistoryEntry> entries, string warning) { Entries = entries; Warning = warning; }
    }

    public static class HistoryStore {
        public const int MaxEntries = 200;
        public const int MaxItemsPerEntry = 200;
        internal const int MaxVolumesPerEntry = 26;
        internal const int MaxSourcesPerEntry = 64;
        internal const int MaxHotspotsPerEntry = 500;
        internal const int MaxHotspotsTotal = 500;
        internal const int MaxString = 32 * 1024;
        public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CADGuard", "history.json");
        public static HistoryReadResult Read() => ReadFrom(DefaultPath);
        public static void Append(HistoryEntry entry) => AppendTo(DefaultPath, entry);
        /// <summary>
        /// Each call reads and parses the file again; nothing is cached.
        /// </summary>
        public static HistoryEntry LatestClean() => LatestClean(Read().Entries);
        public static IList<string> HotspotDirectories() => CollectHotspots(Read().Entries, MaxHotspotsTotal);
        /// <summary>
        /// The first clean entry found is the newest one, because AppendTo inserts at index 0.
        /// </summary>
        internal static HistoryEntry LatestClean(IEnumerable<HistoryEntry> entries) => (entries ?? Enumerable.Empty<HistoryEntry>()).FirstOrDefault(e => e.Kind == HistoryEntry.KindClean);
        /// <summary>
        /// Directories are deduplicated ignoring case, and the first spelling seen, from the newest
        /// entry, wins. Example: newest ["C:\A"], older ["c:\a", "C:\B"] gives ["C:\A", "C:\B"].
        /// </summary>
        internal static IList<string> CollectHotspots(IEnumerable<HistoryEntry> entries, int max) {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); List<string> result = new List<string>();
            foreach (HistoryEntry e in entries ?? Enumerable.Empty<HistoryEntry>()) foreach (string dir in e.HotspotDirectories) { if (result.Count >= max) return result; if (seen.Add(dir)) result.Add(dir); }
            return result;
        }
        internal static HistoryReadResult ReadFrom(string path) {
            string raw;
            try { raw = LocalStoreIO.ReadAllText(path); }
            catch (Exception ex) { return new HistoryReadResult(new List<HistoryEntry>(), "历史记录读取失败（" + ex.GetType().Name + "），本轮按无记录处理"); }
            // A null from ReadAllText means the file does not exist, so an empty list without a
            // warning is returned.
            if (raw == null) return new HistoryReadResult(new List<HistoryEntry>(), null);
            // Only the parse exception types are caught, which include ArgumentException from the
            // HistoryEntry constructor; other types propagate.
            try { return new HistoryReadResult(Parse(raw), null); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is FormatException) { return new HistoryReadResult(new List<HistoryEntry>(), "历史记录内容不合法（" + ex.Message + "），本轮按无记录处理"); }
        }
        /// <summary>
        /// If the existing file cannot be read or parsed, ReadFrom returns an empty list, and the
        /// file is rewritten with only the new entry.
        /// </summary>
        internal static void AppendTo(string path, HistoryEntry entry) {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            // Index 0 is the newest entry, so trimming from the end drops the oldest: 200 stored
            // plus 1 new gives 201, and the entry at index 200 is removed.
            List<HistoryEntry> entries = ReadFrom(path).Entries.ToList(); entries.Insert(0, entry); if (entries.Count > MaxEntries) entries.RemoveRange(MaxEntries, entries.Count - MaxEntries);
            // Oldest entries are also dropped while the file would pass the 8 MiB read cap, keeping
            // at least the new one; removing an entry removes its JSON and a comma.
            string json = Serialize(entries); long size = System.Text.Encoding.UTF8.GetByteCount(json);
            // Subtracting each removed entry's length avoids serializing again on every pass; the
            // JSON is built once after the loop, and a single remaining entry is written whatever
            // its size.
            if (size > LocalStoreIO.MaxStoreBytes) { while (entries.Count > 1 && size > LocalStoreIO.MaxStoreBytes) { size -= System.Text.Encoding.UTF8.GetByteCount(EntryJson(entries[entries.Count - 1])) + 1; entries.RemoveAt(entries.Count - 1); } json = Serialize(entries); }
            LocalStoreIO.WriteAllTextAtomic(path, json);
        }
        /// <summary>
        /// The key order and names written here are the same sets that Parse checks with ExactKeys,
        /// so a written file reads back.
        /// </summary>
        private static string Serialize(IList<HistoryEntry> entries) => "{\"schema\":1,\"entries\":[" + string.Join(",", entries.Select(EntryJson)) + "]}";
        /// <summary>
        /// Time uses the "o" format, which for UTC ends in Z as Parse requires; strings go through
        /// CoreText.EscapeJson, and numbers use the invariant culture so no locale separators
        /// appear.
        /// </summary>
        private static string EntryJson(HistoryEntry e) => "{\"time\":\"" + e.TimeUtc.ToString("o", CultureInfo.InvariantCulture) + "\",\"kind\":\"" + e.Kind + "\",\"volumes\":[" + string.Join(",", e.Volumes.Select(v => "\"" + CoreText.EscapeJson(v) + "\"")) + "],\"cleaned\":" + e.CleanedCount.ToString(CultureInfo.InvariantCulture) + ",\"items\":[" + string.Join(",", e.Items.Select(i => "{\"name\":\"" + CoreText.EscapeJson(i.Name) + "\",\"originalPath\":\"" + CoreText.EscapeJson(i.OriginalPath) + "\"}")) + "],\"sources\":[" + string.Join(",", e.SourcePaths.Select(s => "\"" + CoreText.EscapeJson(s) + "\"")) + "],\"suspected\":" + e.SuspectedCount.ToString(CultureInfo.InvariantCulture) + ",\"hotspots\":[" + string.Join(",", e.HotspotDirectories.Select(h => "\"" + CoreText.EscapeJson(h) + "\"")) + "],\"seconds\":" + e.Seconds.ToString(CultureInfo.InvariantCulture) + "}";
        private static IList<HistoryEntry> Parse(string json) {
            // The deepest nesting is root, entries array, entry, items array and item, so a
            // recursion limit of 8 covers it.
            JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = LocalStoreIO.MaxStoreBytes, RecursionLimit = 8 };
            Dictionary<string, object> root = js.DeserializeObject(json) as Dictionary<string, object> ?? throw new FormatException("历史根不是对象");
            ExactKeys(root, "schema", "entries");
            // JavaScriptSerializer returns whole numbers as int when they fit; anything else, such
            // as 1.5 or a string "1", becomes -1 and is rejected.
            int schema = root["schema"] is int ? (int)root["schema"] : -1; if (schema != 1) throw new FormatException("历史 schema 不支持");
            object[] entriesObj = AsArray(root["entries"], "entries", HistoryStore.MaxEntries);
            List<HistoryEntry> result = new List<HistoryEntry>();
            foreach (object raw in entriesObj) {
                Dictionary<string, object> o = raw as Dictionary<string, object> ?? throw new FormatException("历史条目必须是对象");
                ExactKeys(o, "time", "kind", "volumes", "cleaned", "items", "sources", "suspected", "hotspots", "seconds");
                DateTime time;
                // With RoundtripKind only a Z suffix gives Kind Utc; an offset such as +08:00
                // parses as Local and is rejected.
                if (!DateTime.TryParseExact(AsString(o["time"], "time", 64), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time) || time.Kind != DateTimeKind.Utc) throw new FormatException("历史时间必须是 UTC ISO");
                List<HistoryItem> items = new List<HistoryItem>();
                foreach (object rawItem in AsArray(o["items"], "items", HistoryStore.MaxItemsPerEntry)) {
                    Dictionary<string, object> item = rawItem as Dictionary<string, object> ?? throw new FormatException("历史项必须是对象"); ExactKeys(item, "name", "originalPath");
                    // Item names are limited to 260 characters; original paths are limited to
                    // MaxString.
                    items.Add(new HistoryItem(AsString(item["name"], "items.name", 260), AsString(item["originalPath"], "items.originalPath", HistoryStore.MaxString)));
                }
                result.Add(new HistoryEntry(time, AsKind(o["kind"]), ParseStrings(o["volumes"], "volumes", HistoryStore.MaxVolumesPerEntry), AsCount(o["cleaned"], "cleaned"), items, ParseStrings(o["sources"], "sources", HistoryStore.MaxSourcesPerEntry), AsCount(o["suspected"], "suspected"), ParseStrings(o["hotspots"], "hotspots", HistoryStore.MaxHotspotsPerEntry), AsCount(o["seconds"], "seconds")));
            }
            return result;
        }
        private static string AsKind(object value) { string kind = AsString(value, "kind", 16); if (kind != HistoryEntry.KindClean && kind != HistoryEntry.KindRecheck) throw new FormatException("历史类型非法"); return kind; }
        /// <summary>
        /// Whole numbers may arrive as int or long; decimals are rejected, and values must lie
        /// between 0 and 1,000,000, so the cast to int cannot overflow.
        /// </summary>
        private static int AsCount(object value, string field) { long v = value is int ? (int)value : value is long ? (long)value : throw new FormatException(field + " 必须是整数"); if (v < 0 || v > 1000000) throw new FormatException(field + " 超出允许范围"); return (int)v; }
        private static IList<string> ParseStrings(object value, string field, int max) { return AsArray(value, field, max).Select(v => AsString(v, field + "[]", HistoryStore.MaxString)).ToList(); }
        /// <summary>
        /// A null or any non-array value fails the is-check, so a missing list is an error, not an
        /// empty list.
        /// </summary>
        private static object[] AsArray(object value, string field, int max) { object[] a = value as object[]; if (!(value is object[])) throw new FormatException(field + " 必须是数组"); if (a.Length > max) throw new FormatException(field + " 超过数量上限"); return a; }
        private static string AsString(object value, string field, int max) { string s = value as string; if (!(value is string) || s.Length > max) throw new FormatException(field + " 必须是有界字符串"); return s; }
        /// <summary>
        /// The key set must match exactly with ordinal, case-sensitive names: an extra, missing or
        /// differently cased key is rejected.
        /// </summary>
        private static void ExactKeys(Dictionary<string, object> obj, params string[] expected) { var set = new HashSet<string>(expected, StringComparer.Ordinal); if (obj.Count != set.Count || obj.Keys.Any(k => !set.Contains(k)) || set.Any(k => !obj.ContainsKey(k))) throw new FormatException("历史字段集合不匹配"); }
    }

    internal static class LocalStoreIO {
        internal const int MaxStoreBytes = 8 * 1024 * 1024;
        internal static string ReadAllText(string path) {
            // Returning null instead of "" lets ReadFrom tell a missing file apart from an empty
            // one.
            if (!File.Exists(path)) return null;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan)) {
                if (stream.Length > MaxStoreBytes) throw new IOException("存储文件超过大小上限");
                // The decoder throws on invalid UTF-8 instead of substituting characters; ReadFrom
                // catches that and reports a read failure.
                using (StreamReader reader = new StreamReader(stream, new System.Text.UTF8Encoding(false, true))) return reader.ReadToEnd();
            }
        }
        /// <summary>
        /// The new content is written to a temporary file in the target folder and then moved or
        /// swapped into place, so a failed write leaves the old file as it was.
        /// </summary>
        internal static void WriteAllTextAtomic(string path, string content) {
            string full = Path.GetFullPath(path);
            string dir = Path.GetDirectoryName(full);
            if (string.IsNullOrEmpty(dir)) throw new IOException("存储路径非法");
            Directory.CreateDirectory(dir);
            // Keeping the temporary file in the same folder keeps Move and Replace on one volume;
            // CreateNew below fails rather than overwrite an existing name.
            string tmp = Path.Combine(dir, ".cadguard-" + CoreText.RandomToken() + ".tmp");
            bool done = false;
            try {
                byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(content ?? "");
                // Flush(true) also flushes operating-system buffers to disk before the file is
                // swapped in.
                using (FileStream stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                // File.Replace needs an existing destination, so the first write uses Move.
                if (!File.Exists(path)) File.Move(tmp, path); else File.Replace(tmp, path, null);
                done = true;
            } finally { if (!done) { try { File.Delete(tmp); } catch { } } }
        }
    }
}
