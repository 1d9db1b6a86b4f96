/*
 * Analyses a diagnostic prompt locally against a fault knowledge file and builds a structured
 * result plus readable text. Analyze extracts fault codes from the prompt, matches them and then
 * symptom keywords against the entries Load caches, merges their causes, checks and parameters
 * without duplicates, and derives severity, confidence and the escalation flag; BuildText then
 * renders the result. ToStructuredJson turns the same result into a snake_case JSON object. The
 * cache is static and is reloaded when the file's write time changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace JallaLix
{
    /// <summary>
    /// The offline analyser: rules over Data/AI/fault_knowledge.json. Fault codes and keywords in
    /// the prompt select knowledge entries; unknown codes lower the confidence and escalate.
    /// </summary>
    internal static class JalvalixOfflineAiMaster
    {
        /// <summary>
        /// Lower-case property names mirror the JSON keys so JavaScriptSerializer can fill them.
        /// </summary>
        internal sealed class KnowledgeEntry
        {
            public string code { get; set; }
            public string title { get; set; }
            public string severity { get; set; }
            public List<string> keywords { get; set; }
            public List<string> causes { get; set; }
            public List<string> checks { get; set; }
            public List<string> parameters { get; set; }
            /// <summary>
            /// A value of 0 or below is counted as 0.5 when confidence is averaged.
            /// </summary>
            public double confidence { get; set; }
            public bool escalate { get; set; }
        }

        internal sealed class KnowledgeFile
        {
            public List<KnowledgeEntry> faults { get; set; }
        }

        /// <summary>
        /// A severity's rank is its position here; a string not listed gets -1 and ranks below
        /// "low".
        /// </summary>
        private static readonly string[] SeverityOrder = { "low", "medium", "high", "critical" };
        private static KnowledgeFile _knowledge;
        private static DateTime _stamp = DateTime.MinValue;

        internal static string KnowledgePath
        {
            get { return Path.Combine(JalvalixAiSourceReference.ResolveAiDataRoot(), "fault_knowledge.json"); }
        }

        internal static bool IsAvailable()
        {
            KnowledgeFile k = Load();
            return k != null && k.faults != null && k.faults.Count > 0;
        }

        internal static JalvalixOfflineAiResult Analyze(string prompt, string systemPrefix, bool reportMode, string kind)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Escalate starts true so that every early return and every exception asks for
            // escalation.
            JalvalixOfflineAiResult result = new JalvalixOfflineAiResult { Escalate = true };
            try
            {
                if (!IsAvailable())
                {
                    result.Error = "Local AI knowledge is not available.";
                    return result;
                }
                string text = prompt ?? string.Empty;
                string lower = text.ToLowerInvariant();
                // Null entries from the JSON are dropped before matching.
                List<KnowledgeEntry> faults = Load().faults.Where(f => f != null).ToList();
                List<KnowledgeEntry> matched = new List<KnowledgeEntry>();
                List<string> unknown = new List<string>();
                foreach (string code in JalvalixAiOfflineFallback.ExtractFaultCodes(text))
                {
                    // Each code maps to the first entry with that code, ignoring case; codes not
                    // found are kept to be reported and to lower the confidence.
                    KnowledgeEntry entry = faults.FirstOrDefault(f => string.Equals(f.code, code, StringComparison.OrdinalIgnoreCase));
                    if (entry == null) unknown.Add(code);
                    else matched.Add(entry);
                }
                foreach (KnowledgeEntry entry in faults)
                {
                    // Keywords only add entries not already matched by code, so an entry found
                    // both ways is counted once.
                    if (!matched.Contains(entry) && entry.keywords != null && entry.keywords.Any(w => !string.IsNullOrWhiteSpace(w) && lower.Contains(w.ToLowerInvariant())))
                    {
                        matched.Add(entry);
                    }
                }
                // Neither codes nor symptoms found: Ok stays false with an error.
                if (matched.Count == 0 && unknown.Count == 0)
                {
                    result.Error = "No fault code or known symptom found for local analysis.";
                    return result;
                }

                foreach (KnowledgeEntry entry in matched)
                {
                    AddDistinct(result.LikelyCauses, entry.causes);
                    AddDistinct(result.Checks, entry.checks);
                    AddDistinct(result.RelatedParameters, entry.parameters);
                }
                // A missing severity counts as medium and the highest rank wins, so high and
                // medium give "high"; when only unknown codes were found there is no entry and the
                // result is "unknown".
                result.Severity = matched.Select(e => (e.severity ?? "medium").ToLowerInvariant())
                    .OrderByDescending(s => Array.IndexOf(SeverityOrder, s)).FirstOrDefault() ?? "unknown";
                List<string> summary = matched.Select(e => (e.code ?? "symptom") + ": " + e.title).ToList();
                summary.AddRange(unknown.Select(c => c + ": not in local knowledge"));
                result.FaultSummary = string.Join("; ", summary.ToArray());
                // Example: entries with confidence 0.8 and 0 (counted as 0.5) average 0.65; with
                // one unknown code the result is 0.65 × 2 / 3, rounded to 0.43. With only unknown
                // codes the confidence is 0.
                double known = matched.Count == 0 ? 0 : matched.Average(e => e.confidence > 0 ? e.confidence : 0.5);
                result.Confidence = Math.Round(known * matched.Count / (matched.Count + unknown.Count), 2);
                result.Escalate = unknown.Count > 0 || matched.Any(e => e.escalate);
                // Either the report flag or the customer_report kind produces the customer text.
                if (reportMode || kind == "customer_report")
                {
                    result.CustomerReport = "Findings: " + result.FaultSummary + ". Recommended workshop checks: " +
                        (result.Checks.Count > 0 ? string.Join("; ", result.Checks.ToArray()) : "further diagnosis") + ".";
                }
                result.Text = BuildText(result, unknown);
                result.Ok = true;
            }
            catch (Exception ex)
            {
                result.Ok = false;
                // The exception text is sanitised before it reaches the user.
                result.Error = JalvalixAiClient.SanitizeForUser("Local analysis failed: " + ex.Message);
            }
            finally
            {
                // The finally block also runs on the early returns, so ResponseMs is set on every
                // path.
                result.ResponseMs = (int)sw.ElapsedMilliseconds;
            }
            return result;
        }

        internal static string ToStructuredJson(JalvalixOfflineAiResult result)
        {
            // A null result serialises as an empty JSON object.
            if (result == null) return "{}";
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "severity", result.Severity ?? string.Empty },
                { "fault_summary", result.FaultSummary ?? string.Empty },
                { "likely_causes", result.LikelyCauses },
                { "checks", result.Checks },
                { "related_parameters", result.RelatedParameters },
                { "customer_report", result.CustomerReport ?? string.Empty },
                { "confidence", result.Confidence }
            });
        }

        private static string BuildText(JalvalixOfflineAiResult result, List<string> unknown)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Fault summary (" + result.Severity + "): " + result.FaultSummary);
            AppendList(sb, "Likely causes:", result.LikelyCauses);
            AppendList(sb, "Checks:", result.Checks);
            if (result.RelatedParameters.Count > 0)
            {
                sb.AppendLine("Related parameters: " + string.Join(", ", result.RelatedParameters.ToArray()));
            }
            if (unknown.Count > 0)
            {
                sb.AppendLine("Needs further analysis: " + string.Join(", ", unknown.ToArray()));
            }
            if (!string.IsNullOrWhiteSpace(result.CustomerReport))
            {
                sb.AppendLine("Customer report: " + result.CustomerReport);
            }
            return sb.ToString().Trim();
        }

        private static void AppendList(StringBuilder sb, string title, List<string> items)
        {
            // An empty list prints no heading.
            if (items.Count == 0) return;
            sb.AppendLine(title);
            foreach (string item in items) sb.AppendLine("- " + item);
        }

        private static void AddDistinct(List<string> target, List<string> items)
        {
            if (items == null) return;
            foreach (string item in items)
            {
                // Keeps the order of first appearance; duplicates are compared exactly, so the
                // same text in different case is kept twice.
                if (!string.IsNullOrWhiteSpace(item) && !target.Contains(item)) target.Add(item);
            }
        }

        private static KnowledgeFile Load()
        {
            try
            {
                FileInfo file = new FileInfo(KnowledgePath);
                // A missing file gives null, which IsAvailable reports as unavailable; the cached
                // data stays as it was.
                if (!file.Exists) return null;
                if (_knowledge == null || file.LastWriteTimeUtc != _stamp)
                {
                    _knowledge = new JavaScriptSerializer().Deserialize<KnowledgeFile>(File.ReadAllText(file.FullName, Encoding.UTF8));
                    _stamp = file.LastWriteTimeUtc;
                }
                return _knowledge;
            }
            catch
            {
                // Read or parse errors give null and leave cache and stamp unchanged, so the next
                // call tries again.
                return null;
            }
        }
    }
}
