/*
 * Produces the text shown when the AI service cannot answer: a configuration hint, a sanitized
 * exception message, or a local summary built from fault codes found in free text.
 * ExplainFaultOffline and BuildGuidance both get their codes from ExtractFaultCodes and pass the
 * finished text through JalvalixAiClient.SanitizeForUser before returning it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace JallaLix
{
    internal static class JalvalixAiOfflineFallback
    {
        /// <summary>
        /// Backend proxy mode gets an endpoint and network hint; every other mode gets the key
        /// setup instructions, so the wording depends only on JalvalixAiConfig.IsBackendProxy.
        /// </summary>
        internal static string MissingKeyMessage()
        {
            if (JalvalixAiConfig.IsBackendProxy)
            {
                return "AI backend mode is configured. If upload fails, check Endpoint in ai_settings.ini and network access.";
            }

            return "AI is not configured. Release builds use an embedded key (run Tools\\AI\\EMBED_AI_KEY_BUILD.bat before compile). Optional dev overrides: JALVALIX_AI_API_KEY or Tools\\AI\\SET_AI_KEY_LOCAL.bat. Key is never shown in settings or logs.";
        }


        internal static string FromException(Exception ex)
        {
            // A null exception yields a fixed fallback sentence in place of a message, so there is
            // still text to sanitize.
            return JalvalixAiClient.SanitizeForUser(ex == null ? "AI request failed." : ex.Message);
        }


        internal static string ExplainFaultOffline(string model, string faults)
        {
            // Null faults become empty text, which ExtractFaultCodes turns into an empty list and
            // so into the no-codes line.
            List<string> codes = ExtractFaultCodes(faults ?? string.Empty);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("AI offline â€” local fault summary:");
            if (codes.Count == 0)
            {
                sb.AppendLine("No fault codes found in current data.");
            }
            else
            {
                foreach (string code in codes)
                {
                    sb.AppendLine("- " + code + ": review workshop manual and live parameters.");
                }
            }
            return JalvalixAiClient.SanitizeForUser(sb.ToString());
        }

        internal static string BuildGuidance(string context, string requestKind)
        {
            // Blank or whitespace context returns the configuration hint alone, without the
            // fault-code sections.
            if (string.IsNullOrWhiteSpace(context))
            {
                return MissingKeyMessage();
            }

            List<string> codes = ExtractFaultCodes(context);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("AI offline fallback (" + (requestKind ?? "general") + ").");
            sb.AppendLine("Session context saved locally. Configure AI settings or backend endpoint to enable full analysis.");
            // The three suggested checks are fixed text and appear only when at least one code was
            // found.
            if (codes.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Detected fault codes:");
                foreach (string code in codes)
                {
                    sb.AppendLine("- " + code);
                }
                sb.AppendLine();
                sb.AppendLine("Suggested checks:");
                sb.AppendLine("- Verify battery voltage and ignition state.");
                sb.AppendLine("- Confirm model/ECU matches the connected vehicle.");
                sb.AppendLine("- Re-read faults after a short drive cycle if intermittent.");
            }
            else
            {
                sb.AppendLine("No fault codes in context. Read faults or parameters, then retry Upload Report.");
            }
            return JalvalixAiClient.SanitizeForUser(sb.ToString());
        }

        /// <summary>
        /// Returns distinct codes, upper-cased, in first-seen order and capped at 24. The pattern
        /// is a whole word made of P, C, B or U followed by four or five hex digits, ignoring case.
        /// Example: "p0420, P0420 and C1234" yields P0420 then C1234, because the second P0420 is a
        /// duplicate.
        /// </summary>
        internal static List<string> ExtractFaultCodes(string context)
        {
            List<string> codes = new List<string>();
            if (string.IsNullOrWhiteSpace(context))
            {
                return codes;
            }
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches(context, @"\b(?:P|C|B|U)[0-9A-F]{4,5}\b", RegexOptions.IgnoreCase))
            {
                string code = m.Value.ToUpperInvariant();
                if (seen.Add(code))
                {
                    codes.Add(code);
                }
                // The cap is checked after every match, duplicates included, so the loop stops as
                // soon as 24 distinct codes are held.
                if (codes.Count >= 24)
                {
                    break;
                }
            }
            return codes;
        }
    }
}
