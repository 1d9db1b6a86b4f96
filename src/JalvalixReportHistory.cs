/*
 * Stores each AI report as a pair of text files that share a timestamp id, in a History folder
 * under the AI settings directory, and reads them back newest first. Save writes a context file
 * headed by key=value metadata, plus a response file. ListRecent finds the response files, takes
 * the id from each name, and pulls vin, kind and time from the matching context file. Capture in
 * the status code uses ListRecent to list recent reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JallaLix
{
    internal sealed class JalvalixReportHistoryEntry
    {
        public string Id;
        public DateTime CreatedUtc;
        public string Vin;
        public string RequestKind;
        public string Summary;
        public string ResponsePath;
    }

    internal static class JalvalixReportHistory
    {
        /// <summary>
        /// Creates the folder on every access and ignores creation errors, so the path is returned
        /// even when the folder cannot be made.
        /// </summary>
        internal static string HistoryDirectory
        {
            get
            {
                string dir = Path.Combine(JalvalixAiConfig.SettingsDirectory, "History");
                try { Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }

        internal static string Save(string vin, string requestKind, string context, string aiResponse)
        {
            // The id is local time to the millisecond in a fixed-width form, which lets ListRecent
            // order files by name.
            string id = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            string dir = HistoryDirectory;
            string contextPath = Path.Combine(dir, "JALVALIX_Report_" + id + "_context.txt");
            string responsePath = Path.Combine(dir, "JALVALIX_Report_" + id + "_response.txt");
            StringBuilder meta = new StringBuilder();
            meta.AppendLine("id=" + id);
            meta.AppendLine("time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            meta.AppendLine("vin=" + (vin ?? string.Empty));
            meta.AppendLine("kind=" + (requestKind ?? string.Empty));
            meta.AppendLine("mode=" + JalvalixAiConfig.Mode);
            meta.AppendLine("model=" + JalvalixAiConfig.Model);
            // Metadata lines come first, then a blank line, then the context; Trim drops the
            // trailing newline when context is empty. ListRecent parses the vin=, kind= and time=
            // lines back out of this file.
            File.WriteAllText(contextPath, (meta.ToString() + Environment.NewLine + (context ?? string.Empty)).Trim(), Encoding.UTF8);
            File.WriteAllText(responsePath, aiResponse ?? string.Empty, Encoding.UTF8);
            // Returns the response file path; write errors are not caught here and reach the
            // caller.
            return responsePath;
        }

        internal static List<JalvalixReportHistoryEntry> ListRecent(int maxItems)
        {
            List<JalvalixReportHistoryEntry> items = new List<JalvalixReportHistoryEntry>();
            try
            {
                if (!Directory.Exists(HistoryDirectory)) return items;
                // Only response files are listed, so a context file without its response file
                // never appears.
                string[] files = Directory.GetFiles(HistoryDirectory, "JALVALIX_Report_*_response.txt");
                // Fixed-width ids after a common prefix make name order follow save order, and
                // reversing puts the newest first.
                Array.Sort(files);
                Array.Reverse(files);
                int count = 0;
                foreach (string file in files)
                {
                    if (count >= maxItems) break;
                    string id = ExtractIdFromPath(file);
                    string ctx = Path.Combine(HistoryDirectory, "JALVALIX_Report_" + id + "_context.txt");
                    string summary = string.Empty;
                    string vin = string.Empty;
                    string kind = string.Empty;
                    // The file write time is the fallback creation time when the context file is
                    // missing, unreadable or has no parsable time= line.
                    DateTime created = File.GetLastWriteTime(file);
                    try
                    {
                        summary = TrimForList(File.ReadAllText(file, Encoding.UTF8), 220);
                        if (File.Exists(ctx))
                        {
                            foreach (string line in File.ReadAllLines(ctx))
                            {
                                if (line.StartsWith("vin=", StringComparison.OrdinalIgnoreCase)) vin = line.Substring(4).Trim();
                                if (line.StartsWith("kind=", StringComparison.OrdinalIgnoreCase)) kind = line.Substring(5).Trim();
                                DateTime parsed;
                                // The time= value was written in local time, so both it and the
                                // fallback are converted with ToUniversalTime below.
                                if (line.StartsWith("time=", StringComparison.OrdinalIgnoreCase) && DateTime.TryParse(line.Substring(5).Trim(), out parsed))
                                    created = parsed;
                            }
                        }
                    }
                    catch { }
                    // A read failure still adds the entry, with whatever fields were read before
                    // it.
                    items.Add(new JalvalixReportHistoryEntry
                    {
                        Id = id,
                        CreatedUtc = created.ToUniversalTime(),
                        Vin = vin,
                        RequestKind = kind,
                        Summary = summary,
                        ResponsePath = file
                    });
                    count++;
                }
            }
            catch { }
            // An error outside a single file's reads ends the listing early and returns the
            // entries gathered so far.
            return items;
        }

        private static string ExtractIdFromPath(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path ?? string.Empty);
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            // Strips the prefix and the _response suffix to leave the id; a name of any other
            // shape is returned whole.
            if (name.StartsWith("JALVALIX_Report_", StringComparison.OrdinalIgnoreCase) && name.EndsWith("_response", StringComparison.OrdinalIgnoreCase))
                return name.Substring("JALVALIX_Report_".Length, name.Length - "JALVALIX_Report_".Length - "_response".Length);
            return name;
        }

        private static string TrimForList(string text, int max)
        {
            // Line breaks become spaces. Text longer than max keeps its first max characters plus
            // an ellipsis, so a 300-character response becomes 220 characters and three dots.
            string t = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            if (t.Length <= max) return t;
            return t.Substring(0, max) + "...";
        }
    }

    /// <summary>
    /// Carries both raw Text and UserText, plus flags for whether the offline fallback answered and
    /// whether the backend received the report.
    /// </summary>
    internal sealed class JalvalixReportUploadResult
    {
        public bool Ok;
        public string Text;
        public string UserText;
        public string Error;
        public string HistoryPath;
        public bool UsedOfflineFallback;
        public int ResponseMs;
        public string ReportId;
        public bool UploadedToBackend;
    }
}
