/*
 * Pulls values out of a plain-text context made of Key=value lines. Get and GetBool go through
 * FindValue, which scans Lines and compares each line's KeyOf with the key, trimmed and ignoring
 * case; GetMultilineSection also uses KeyLine to decide where a value spanning several lines ends.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace JallaLix
{
    /// <summary>Reads the Key=value lines of an AI context; the first line with the exact key wins.</summary>
    internal static class JalvalixAiContextFields
    {
        /// <summary>
        /// Counts as a new key only if the line starts with an uppercase letter, then letters or
        /// digits, an optional bracketed suffix and '='; "Fault[2]=" matches, "note=" does not.
        /// </summary>
        private static readonly Regex KeyLine = new Regex(@"^[A-Z][A-Za-z0-9]*(\[[^\]]*\])?=");

        internal static string Get(string ctx, string key)
        {
            string value = FindValue(ctx, key);
            return value == null ? string.Empty : value.Trim();
        }

        internal static bool GetBool(string ctx, string key)
        {
            bool value;
            // bool.TryParse accepts only true or false, in any case, so "1" or "yes" yields false.
            return bool.TryParse(Get(ctx, key), out value) && value;
        }

        /// <summary>The value from the key's line down to the next Key= line or blank line.</summary>
        internal static string GetMultilineSection(string ctx, string key)
        {
            if (FindValue(ctx, key) == null)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            bool inSection = false;
            foreach (string line in Lines(ctx))
            {
                if (!inSection)
                {
                    // Collection starts at the first line whose key matches; later lines with the
                    // same key are not reached because the loop stops at the section's end.
                    inSection = KeyOf(line) != null && string.Equals(KeyOf(line), key, StringComparison.OrdinalIgnoreCase);
                    if (inSection) sb.AppendLine(line.Substring(line.IndexOf('=') + 1));
                    continue;
                }
                // A blank line or a new key line ends the section, so "Faults=P0300", "P0301",
                // "ECU=x" gives P0300 and P0301 on two lines.
                if (line.Trim().Length == 0 || KeyLine.IsMatch(line)) break;
                sb.AppendLine(line);
            }
            return sb.ToString().Trim();
        }

        private static string FindValue(string ctx, string key)
        {
            if (string.IsNullOrEmpty(ctx) || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }
            foreach (string line in Lines(ctx))
            {
                if (string.Equals(KeyOf(line), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(line.IndexOf('=') + 1);
                }
            }
            return null;
        }

        private static string KeyOf(string line)
        {
            int idx = line.IndexOf('=');
            return idx <= 0 ? null : line.Substring(0, idx).Trim();
        }

        private static string[] Lines(string ctx)
        {
            // "\r\n" is collapsed first so that splitting on both characters does not leave a
            // blank entry between them, which would end multiline sections early; a lone '\r' or
            // '\n' also separates lines.
            return ctx.Replace("\r\n", "\n").Split('\r', '\n');
        }
    }
}
