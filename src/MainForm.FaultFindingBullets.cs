/*
 * Splits fault-finding text into bullet lines appended to the caller's list, passing each piece
 * through TranslateFaultFindingLineJa.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        private static void AddFaultFindingJapaneseReadableBullets(List<string> lines, string text, string bullet)
        {
            if (lines == null || string.IsNullOrWhiteSpace(text)) return;
            // Turning CRLF and CR into LF lets one '\n' check detect multi-line input.
            string normalized = text.Replace("\r\n", "\n").Replace("\r", "\n").Trim();

            // Keep deliberate multi-line/bullet content intact.
            if (normalized.IndexOf('\n') >= 0)
            {
                foreach (string raw in normalized.Split(new[] { '\n' }))
                {
                    // Leading dashes, bullet dots and spaces are stripped so the bullet prefix
                    // isn't doubled.
                    string clean = CleanText(raw).TrimStart('-', '•', ' ');
                    clean = TranslateFaultFindingLineJa(clean);
                    // Pieces blank after cleaning or translation are dropped.
                    if (!string.IsNullOrWhiteSpace(clean)) lines.Add((bullet ?? string.Empty) + clean);
                }
                return;
            }

            // Keep it readable in every bullet section: one sentence / action per line.
            foreach (string part in System.Text.RegularExpressions.Regex.Split(normalized, @"(?<=[\.\!\?。])\s+"))
            {
                // Each piece keeps its ending punctuation, also after a Japanese full stop: "Check
                // fuse. Replace it!" gives "Check fuse." and "Replace it!".
                string clean = CleanText(part).TrimStart('-', '•', ' ');
                clean = TranslateFaultFindingLineJa(clean);
                if (!string.IsNullOrWhiteSpace(clean)) lines.Add((bullet ?? string.Empty) + clean);
            }
        }
    }
}
