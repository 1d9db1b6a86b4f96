using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace JallaLix
{
    /// <summary>
    /// The Mercedes coding/procedure catalogue read from the coding-procedures JSON files, for
    /// the guided Coding/Procedure pages and the AI context. Loaded once per data root.
    /// </summary>
    public static class MercedesCodingProcedureCatalog
    {
        public sealed class MercedesCodingProcedureEntry
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Category { get; set; }
            public string License { get; set; }
            public string Detail { get; set; }
            public string Source { get; set; }
            public string ExposureMode { get; set; }
            public string OperationType { get; set; }
            public List<string> Models { get; set; }
            public List<string> EcuCandidates { get; set; }
            public List<string> Steps { get; set; }
        }

        /// <summary>
        /// Keyed by data root, ignoring case, so roots differing only in case share one entry. A
        /// null root shares the "" entry.
        /// </summary>
        private static readonly Dictionary<string, List<MercedesCodingProcedureEntry>> Cache = new Dictionary<string, List<MercedesCodingProcedureEntry>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Entries from &lt;root&gt;/brands/mercedes, &lt;root&gt;/mercedes or &lt;root&gt; coding-procedures/*.json (files named "blocked" skipped).</summary>
        public static List<MercedesCodingProcedureEntry> Load(string dataRoot)
        {
            string root = dataRoot ?? string.Empty;
            // The whole load runs under the lock, so concurrent first calls read the files once
            // and later callers wait for it.
            lock (Cache)
            {
                List<MercedesCodingProcedureEntry> cached;
                // Every caller gets the same list instance, so changing it changes what later
                // callers see.
                if (Cache.TryGetValue(root, out cached)) return cached;
                List<MercedesCodingProcedureEntry> list = new List<MercedesCodingProcedureEntry>();
                // Only the first existing directory is used; entries from the others are not
                // merged.
                string dir = new[]
                {
                    Path.Combine(root, "brands", "mercedes", "coding-procedures"),
                    Path.Combine(root, "mercedes", "coding-procedures"),
                    Path.Combine(root, "coding-procedures")
                }.FirstOrDefault(Directory.Exists);
                if (dir != null)
                {
                    // Ordinal file-name order keeps entry order the same on every file system.
                    foreach (string file in Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                    {
                        // Any file whose name contains "blocked", in any case, is skipped.
                        if (Path.GetFileName(file).IndexOf("blocked", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        // A file that can't be read or parsed is skipped, and the rest still load.
                        try { ReadFile(file, list); } catch { }
                    }
                }
                // An empty result is cached too, so files added later appear only after
                // InvalidateCache.
                Cache[root] = list;
                return list;
            }
        }

        public static void InvalidateCache()
        {
            lock (Cache) Cache.Clear();
        }

        private static void ReadFile(string file, List<MercedesCodingProcedureEntry> list)
        {
            // Raising MaxJsonLength keeps the serializer's default limit from rejecting large
            // files. Objects come back as Dictionary<string, object> and arrays as object[].
            object root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(file, Encoding.UTF8));
            object[] rows = root as object[];
            // There are two layouts: a bare array of rows, or an object whose "procedures" array
            // holds rows with differently named fields. Any other shape yields no entries.
            bool wrapped = rows == null;
            if (wrapped)
            {
                Dictionary<string, object> wrapper = root as Dictionary<string, object>;
                object procs;
                if (wrapper == null || !wrapper.TryGetValue("procedures", out procs)) return;
                rows = procs as object[];
                if (rows == null) return;
            }
            // Rows that are not JSON objects are ignored.
            foreach (Dictionary<string, object> row in rows.OfType<Dictionary<string, object>>())
            {
                // The wrapped layout prefers "title" and the bare layout prefers "name". Rows with
                // neither are dropped.
                string name = wrapped ? First(Text(row, "title"), Text(row, "name")) : First(Text(row, "name"), Text(row, "title"));
                if (name.Length == 0) continue;
                list.Add(new MercedesCodingProcedureEntry
                {
                    Id = Text(row, "id"),
                    Name = name,
                    Category = Text(row, "category"),
                    License = Text(row, "license"),
                    Source = Text(row, "source"),
                    ExposureMode = Text(row, "exposure_mode"),
                    OperationType = Text(row, "operation_type"),
                    Detail = Text(row, wrapped ? "description_sanitized" : "notes_excerpt"),
                    Steps = TextList(row, wrapped ? "guided_steps_sanitized" : "steps"),
                    Models = TextList(row, wrapped ? "models_detected" : "models"),
                    EcuCandidates = TextList(row, wrapped ? "ecu_candidates_detected" : "ecu_candidates")
                });
            }
        }

        private static string First(string a, string b)
        {
            return a.Length > 0 ? a : b;
        }

        private static string Text(Dictionary<string, object> row, string key)
        {
            object v;
            // A missing or null key gives "". Other values go through Convert.ToString, so numbers
            // follow the current culture.
            return row.TryGetValue(key, out v) && v != null ? (Convert.ToString(v) ?? string.Empty).Trim() : string.Empty;
        }

        private static List<string> TextList(Dictionary<string, object> row, string key)
        {
            object v;
            // A value that is not an array, such as a single string, gives an empty list. Blank
            // items are dropped.
            object[] items = row.TryGetValue(key, out v) ? v as object[] : null;
            if (items == null) return new List<string>();
            return items.Select(i => (Convert.ToString(i) ?? string.Empty).Trim()).Where(s => s.Length > 0).ToList();
        }

        /// <summary>An entry applies when one of its models appears in the haystack and one of its ECU candidates in the ECU name or haystack; empty lists match anything.</summary>
        public static bool MatchesCurrentContext(MercedesCodingProcedureEntry entry, string haystack, string ecu)
        {
            if (entry == null) return false;
            string text = haystack ?? string.Empty;
            string ecuText = ecu ?? string.Empty;
            // Matching is by case-insensitive substring, so a short model or ECU string also
            // matches inside a longer word. An empty list means no restriction.
            bool model = entry.Models == null || entry.Models.Count == 0 ||
                entry.Models.Any(m => !string.IsNullOrWhiteSpace(m) && text.IndexOf(m.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
            // An ECU candidate counts when found in either the ECU name or the haystack.
            bool ecuMatch = entry.EcuCandidates == null || entry.EcuCandidates.Count == 0 ||
                entry.EcuCandidates.Any(c => !string.IsNullOrWhiteSpace(c) &&
                    (ecuText.IndexOf(c.Trim(), StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf(c.Trim(), StringComparison.OrdinalIgnoreCase) >= 0));
            return model && ecuMatch;
        }

        /// <summary>"execution_catalog" header plus one "Name | Id | OperationType" line per executable entry, for the AI context.</summary>
        public static string BuildAiProcedureIndex(string dataRoot, int maxItems)
        {
            // Only ExposureMode "view", in any case, is excluded. An empty ExposureMode counts as
            // executable.
            List<MercedesCodingProcedureEntry> entries = Load(dataRoot).Where(e => !string.Equals(e.ExposureMode, "view", StringComparison.OrdinalIgnoreCase)).ToList();
            if (entries.Count == 0) return string.Empty;
            StringBuilder sb = new StringBuilder();
            // The header counts all executable entries even when maxItems cuts the list. For
            // example, 120 entries with maxItems 50 give "120" and 50 lines. A negative maxItems
            // lists no lines but keeps the header.
            sb.AppendLine("execution_catalog: " + entries.Count + " Mercedes procedure(s)");
            foreach (MercedesCodingProcedureEntry e in entries.Take(Math.Max(0, maxItems)))
                sb.AppendLine(e.Name + " | " + e.Id + " | " + e.OperationType);
            return sb.ToString().TrimEnd();
        }
    }
}
