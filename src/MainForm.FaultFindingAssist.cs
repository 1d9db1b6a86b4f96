/*
 * Translates the English fault-finding guide text to German and formats guide text into short
 * lines for display. The same file also links a fault and a guided step to the live-parameter,
 * actuator, cycle and fault-memory views of the main form. The static text helpers split text into
 * lines, trim it and prefix it for a list of display lines. The instance methods first check the
 * connection through EnsureCatalogueConnectedForMainDiagnostics and then switch views or load grid
 * rows. Row matching has two stages: BuildFaultFindingKeywords makes the keyword list from the
 * fault, and FindBestGridRowByKeywords picks the highest-scoring grid row, but only if its score
 * is at least 4.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Runs a fixed chain of regex replacements from English phrases to German and returns the
        /// changed text. Null, empty or whitespace input is returned as it is. The order of the
        /// calls matters: longer phrases come before shorter phrases that they contain, so each
        /// sentence is translated as a whole before its fragments can be matched. Each pattern is
        /// treated as a regex, so literal dots and plus signs are escaped. None of the German
        /// replacement strings contains a '$', so none of them is read as a group reference.
        /// </summary>
        private static string TranslateFaultFindingBlockDe(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            // r carries the partly translated text through every step, so each pattern runs on the
            // output of the replacements before it.
            string r = text;
            // Exact visible fault-finding UI phrases first.
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Fault Finding catalogue opened for ALL OBD2 ECUs in selected model\\. Select a fault row to open the guided test\\.",
                "Fehlersuche-Katalog für ALLE OBD2-ECUs des gewählten Modells geöffnet. Fehlerzeile wählen, um den geführten Test zu öffnen.",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Runs after the ALL OBD2 ECUs variant, so the longer sentence is translated as a
            // whole. This pattern needs "opened." straight after "catalogue", so it does not match
            // the longer form anyway.
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Fault Finding catalogue opened\\. Select a fault row to open the guided test\\.",
                "Fehlersuche-Katalog geöffnet. Fehlerzeile wählen, um den geführten Test zu öffnen.",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Fault Finding live parameters loaded for this step\\. Use Show on the matching value\\.",
                "Fehlersuche-Live-Parameter für diesen Schritt geladen. Anzeigen beim passenden Wert verwenden.",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Fault Finding imported matching Actions/Cycles\\. Use Run inside the Fault Finding window\\.",
                "Fehlersuche hat passende Aktionen/Zyklen geladen. Ausführen im Fehlersuche-Fenster verwenden.",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Fault Finding opened for",
                "Fehlersuche geöffnet für",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Must run before the shorter "Follow the checklist" pattern below. Otherwise that
            // pattern would turn the start into German and leave " and confirm OK / Not OK"
            // untranslated.
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Follow the checklist and confirm OK / Not OK",
                "Der Checkliste folgen und OK / Nicht OK bestätigen",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Follow the checklist",
                "Der Checkliste folgen",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Patterns that end in "\\." match the full stop as well and bring their own German
            // full stop. Patterns without it leave any trailing punctuation in place.
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "No exact SDx ECU reference loaded yet\\. Use the connection and checklist above, then verify exact connector/pin data in official workshop documentation\\.",
                "Noch keine exakte SDx-ECU-Referenz geladen. Anschluss und Checkliste oben verwenden, danach genaue Stecker-/Pin-Daten in der offiziellen Werkstattdokumentation prüfen.",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Verify battery/support voltage before diagnosis\\.",
                "Batterie-/Stützspannung vor der Diagnose prüfen.",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Use a stable power supply for any diagnostic work, coding, actuator testing, or clearing\\.",
                "Für Diagnose, Codierung, Aktortests und Löschen eine stabile Stromversorgung verwenden.",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Verify ECU permanent supply, ignition supply and ground path",
                "ECU-Dauerversorgung, Zündungsversorgung und Masseverbindung prüfen",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Compare live supply/voltage values when the ECU exposes them",
                "Live-Versorgungs-/Spannungswerte vergleichen, wenn das ECU sie bereitstellt",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Open live parameters and compare the related sensor/value/status with the real vehicle condition",
                "Live-Parameter öffnen und zugehörigen Sensor/Wert/Status mit dem realen Fahrzeugzustand vergleichen",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Import the matching actuator/cycle into this Fault Finding window",
                "Passenden Aktor/Zyklus in dieses Fehlersuche-Fenster laden",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Run it here with the normal SDx safety confirmation, without changing the main page",
                "Hier mit der normalen SDx-Sicherheitsbestätigung ausführen, ohne die Hauptseite zu wechseln",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "After the cause is repaired, clear the fault result and read the ECU memory again to confirm the fault does not return",
                "Nach der Reparatur der Ursache das Fehlerergebnis löschen und den ECU-Speicher erneut auslesen, um zu bestätigen, dass der Fehler nicht zurückkehrt",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // This pattern and the three after it match the sentences built by
            // BuildFaultFindingWiringHint without their final full stop, so the English full stop
            // stays after the German text.
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Check ECU connector lock, water ingress, corrosion, pushed-back terminals, pin tension, broken wire near connector, and repair history",
                "ECU-Steckerverriegelung, Wassereintritt, Korrosion, zurückgedrückte Kontakte, Pin-Haltekraft, Kabelbruch nahe dem Stecker und Reparaturhistorie prüfen",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Check the exact component mentioned in the fault text, then trace signal wire, supply wire and ground wire between component and ECU",
                "Das im Fehlertext genannte Bauteil prüfen, dann Signal-, Versorgungs- und Masseleitung zwischen Bauteil und ECU verfolgen",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "For CAN/K-line faults, check diagnostic/CAN line continuity and short to \\+/ground before replacing modules",
                "Bei CAN/K-Line-Fehlern Durchgang der Diagnose-/CAN-Leitung und Kurzschluss nach Plus/Masse prüfen, bevor Module getauscht werden",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Use the matching wiring reference below when available for connector and pin checks",
                "Falls vorhanden, die passende Verdrahtungsreferenz unten für Stecker- und Pin-Prüfungen verwenden",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "No exact involved live parameter matched this specific fault/check step",
                "Kein zugehöriger Live-Parameter passt genau zu diesem Fehler-/Prüfschritt",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Involved Live Parameters for this fault",
                "Zugehörige Live-Parameter für diesen Fehler",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Imported Actions / Cycles for this fault",
                "Geladene Aktionen / Zyklen für diesen Fehler",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The step number 5 is part of the literal phrase, so this only matches when the
            // visible text refers to step 5.
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Select step 5 or click Import Actions to load matching actuators/cycles here",
                "Schritt 5 wählen oder Aktionen laden klicken, um passende Aktoren/Zyklen hier zu laden",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Connect ECU first before importing actions/cycles\\.",
                "Zuerst ECU verbinden, bevor Aktionen/Zyklen geladen werden.",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "No matching actuator/cycle command for this fault\\. ECU menu/reference pages are filtered out\\.",
                "Kein passender Aktor-/Zyklusbefehl für diesen Fehler. ECU-Menü-/Referenzseiten sind ausgefiltert.",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Guided data-card question\\. Choose OK when the answer/condition matches, or Not OK when it does not:",
                "Geführte Datenkarten-Frage. OK wählen, wenn Antwort/Zustand passt, sonst Nicht OK:",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Stop here: this answer identifies the likely cause",
                "Hier stoppen: Diese Antwort zeigt die wahrscheinliche Ursache",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Repair/verify this item, then clear and re-read ECU memory",
                "Diesen Punkt reparieren/prüfen, danach löschen und ECU-Speicher erneut auslesen",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Continue to the next guided check",
                "Mit der nächsten geführten Prüfung fortfahren",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Confirm OK when this check is correct\\.",
                "OK bestätigen, wenn diese Prüfung in Ordnung ist.",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Choose Not OK when this step finds the likely cause\\.",
                "Nicht OK wählen, wenn dieser Schritt die wahrscheinliche Ursache findet.",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Connector/pins: use the selected model wiring/manual for exact connector number, terminal number and wire colour",
                "Stecker/Pins: Für genaue Steckernummer, Klemmennummer und Kabelfarbe den Schaltplan/das Handbuch des gewählten Modells verwenden",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Do not replace parts before supply, ground, connector condition, live value and actuator/cycle checks are confirmed",
                "Keine Teile tauschen, bevor Versorgung, Masse, Steckerzustand, Live-Werte und Aktor-/Zyklusprüfungen bestätigt sind",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Matches the first line of BuildFaultFindingWiringHint and translates only the
            // prefix. The ECU title after it stays as it is, except that the fallback "selected
            // ECU" is changed later by the "Selected ECU" label pattern, because that pattern
            // ignores case.
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Inspect the connector and wiring for",
                "Stecker und Verkabelung prüfen auf",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Short built-in fallback texts.
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Check battery voltage",
                "Batteriespannung prüfen",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // These short fallback phrases run after the long sentences, so they only translate
            // text that the longer patterns did not already change.
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Check ECU supply and ground",
                "ECU-Versorgung und Masse prüfen",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Check connector / pins / wiring",
                "Stecker / Pins / Verkabelung prüfen",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Check matching live parameter",
                "Passenden Live-Parameter prüfen",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Run matching actuator test if available",
                "Passenden Aktortest ausführen falls verfügbar",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Clear fault and re-read ECU memory",
                "Fehler löschen und ECU-Speicher erneut auslesen",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Both spellings, "re-read" and "reread", map to the same German sentence, so either
            // form of the source text is translated.
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "Clear fault and reread ECU memory",
                "Fehler löschen und ECU-Speicher erneut auslesen",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Field labels/names.
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "\\bModel plug type\\b",
                "Modell-Steckertyp",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // From here on the patterns have "\\b" word boundaries, so a label only matches as
            // whole words and not inside a longer word.
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "\\bECU diagnostic pin\\b",
                "ECU-Diagnosepin",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "\\bSupported under / also named\\b",
                "Unterstützt unter / auch genannt",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "\\bfault catalogue present\\b",
                "Fehlerkatalog vorhanden",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "\\bGeneral fault code\\b",
                "Allgemeiner Fehlercode",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "\\bSelected ECU\\b",
                "Ausgewähltes ECU",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "\\bSupported SDx model overview\\b",
                "Übersicht unterstützter SDx-Modelle",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "\\bSupported as\\b",
                "Unterstützt als",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "\\bModel note\\b",
                "Modellhinweis",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "\\bCurrent result\\b",
                "Aktuelles Ergebnis",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Must run before the plain "Not OK" pattern. Otherwise "Not OK" would be replaced
            // first and the " - likely cause found" part would stay in English.
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "\\bNot OK - likely cause found\\b",
                "Nicht OK - wahrscheinliche Ursache gefunden",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "\\bNot OK\\b",
                "Nicht OK",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Ignores case and only needs whole-word boundaries, so it turns any standalone
            // "error" or "ERROR" left in the text into "Fehler", not only a field label.
            r = System.Text.RegularExpressions.Regex.Replace(r,
                "\\bError\\b",
                "Fehler",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Remaining standalone section/button labels.
            // These are uppercase in the Fault Finding browser header/result box.
            // The (?-i) prefix keeps them case-sensitive, otherwise normal English words like
            // "Result", "Step", "cause", "stable" and "case" are also translated.
            r = System.Text.RegularExpressions.Regex.Replace(r, "(?-i)\\bCHECK THIS STEP\\b", "DIESEN SCHRITT PRÜFEN");
            // Multi-word headers come before the single words they contain. If the STEP pattern
            // ran first, "CHECK THIS STEP" would become "CHECK THIS SCHRITT" and this pattern
            // would no longer match.
            r = System.Text.RegularExpressions.Regex.Replace(r, "(?-i)\\bANSWER CHOICES\\b", "ANTWORTOPTIONEN");
            r = System.Text.RegularExpressions.Regex.Replace(r, "(?-i)\\bFAULT REFERENCE\\b", "FEHLERREFERENZ");
            r = System.Text.RegularExpressions.Regex.Replace(r, "(?-i)\\bFAULT GUIDE\\b", "FEHLERLEITFADEN");
            r = System.Text.RegularExpressions.Regex.Replace(r, "(?-i)ECU / WORKSHOP GUIDE", "ECU / WERKSTATT-LEITFADEN");
            r = System.Text.RegularExpressions.Regex.Replace(r, "(?-i)\\bCONNECTION\\b", "ANSCHLUSS");
            r = System.Text.RegularExpressions.Regex.Replace(r, "(?-i)\\bRESULT\\b", "ERGEBNIS");
            // With word boundaries, "STEPS" or "STEP1" is left alone and only the standalone
            // uppercase word is replaced.
            r = System.Text.RegularExpressions.Regex.Replace(r, "(?-i)\\bSTEP\\b", "SCHRITT");
            r = System.Text.RegularExpressions.Regex.Replace(r, "(?-i)\\bSHOW LIVE\\b", "LIVE ANZEIGEN");
            r = System.Text.RegularExpressions.Regex.Replace(r, "(?-i)\\bMANUAL CHECK\\b", "MANUELLE PRÜFUNG");
            r = System.Text.RegularExpressions.Regex.Replace(r, "(?-i)\\bIMPORT ACTIONS\\b", "AKTIONEN LADEN");
            // The '+' is escaped so that it matches a literal plus sign between "CLEAR" and
            // "RE-READ".
            r = System.Text.RegularExpressions.Regex.Replace(r, "(?-i)CLEAR \\+ RE-READ", "LÖSCHEN + NEU LESEN");
            return r;
        }

        /// <summary>
        /// Makes a reference text into a short preview of at most five non-blank lines, each cut to
        /// 90 characters by ShortFaultFindingText. For example, a ten-line text gives only its
        /// first five lines that are not blank after ReleaseUiText.
        /// </summary>
        private static string ShortFaultFindingReferenceBlock(string text)
        {
            // Blank input gives an empty string instead of null, so callers can join or append the
            // result without a check.
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            List<string> lines = new List<string>();
            // Changes CRLF and bare CR endings to LF first, so the one Split on '\n' cuts text
            // from any source into lines.
            string normalized = text.Replace("\r\n", "\n").Replace("\r", "\n");
            string[] rawLines = normalized.Split('\n');
            for (int i = 0; i < rawLines.Length; i++)
            {
                string line = ReleaseUiText(rawLines[i]);
                if (string.IsNullOrWhiteSpace(line)) continue;
                lines.Add(ShortFaultFindingText(line, 90));
                // Stops after the fifth kept line. Blank lines do not count, because they are
                // skipped before this check.
                if (lines.Count >= 5) break;
            }
            return string.Join(Environment.NewLine, lines.ToArray());
        }
        /// <summary>
        /// Appends each non-blank line of text to the caller's list, with indent in front. If
        /// indent is null, no prefix is added. If the list is null or the text is blank, nothing
        /// happens.
        /// </summary>
        private static void AddIndentedMultiline(List<string> lines, string text, string indent)
        {
            if (lines == null || string.IsNullOrWhiteSpace(text)) return;
            string normalized = text.Replace("\r\n", "\n").Replace("\r", "\n");
            string[] rawLines = normalized.Split('\n');
            for (int i = 0; i < rawLines.Length; i++)
            {
                string line = ReleaseUiText(rawLines[i]);
                if (string.IsNullOrWhiteSpace(line)) continue;
                lines.Add((indent ?? string.Empty) + line);
            }
        }

        /// <summary>
        /// Makes guide text into bullet lines. Text that already has line breaks is kept one line
        /// per bullet. A single paragraph is split into sentences. Any dash, bullet character or
        /// space at the start of a line is removed before the bullet prefix is added, so the result
        /// never has a doubled marker.
        /// </summary>
        private static void AddFaultFindingReadableBullets(List<string> lines, string text, string bullet)
        {
            if (lines == null || string.IsNullOrWhiteSpace(text)) return;
            // Trim runs before the newline check, so a trailing line break alone does not count as
            // multi-line text.
            string normalized = text.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
            if (normalized.IndexOf('\n') >= 0)
            {
                string[] rawLines = normalized.Split('\n');
                for (int i = 0; i < rawLines.Length; i++)
                {
                    string line = CleanText(rawLines[i]).TrimStart('-', '•', ' ');
                    if (!string.IsNullOrWhiteSpace(line)) lines.Add((bullet ?? string.Empty) + line);
                }
                return;
            }
            // Split guided texts into short operational sentences instead of one
            // long paragraph in the middle of the browser.
            string[] parts = Regex.Split(normalized, @"(?<=[\.\!\?])\s+");
            for (int i = 0; i < parts.Length; i++)
            {
                string sentence = CleanText(parts[i]).TrimStart('-', '•', ' ');
                if (!string.IsNullOrWhiteSpace(sentence)) lines.Add((bullet ?? string.Empty) + sentence);
            }
        }

        /// <summary>
        /// Cleans the text and shortens it to at most maxLen characters. For example, with maxLen
        /// 90, a 120-character text becomes its first 87 characters, with trailing spaces removed,
        /// plus "...".
        /// </summary>
        private static string ShortFaultFindingText(string text, int maxLen)
        {
            string simple = CleanText(text);
            if (string.IsNullOrWhiteSpace(simple)) return string.Empty;
            // maxLen is never less than 20, so maxLen - 3 never goes below 17 and Substring always
            // gets a positive length.
            if (maxLen < 20) maxLen = 20;
            return simple.Length > maxLen ? simple.Substring(0, maxLen - 3).TrimEnd() + "..." : simple;
        }

        /// <summary>
        /// Builds five fixed English lines of wiring advice for the current ECU, or for "selected
        /// ECU" when no title is available. Each sentence matches a pattern in
        /// TranslateFaultFindingBlockDe, so it can be turned into German if it goes through that
        /// method.
        /// </summary>
        private string BuildFaultFindingWiringHint(FaultDef fault)
        {
            List<string> lines = new List<string>();
            string ecu = CurrentEcuTitle();
            if (string.IsNullOrWhiteSpace(ecu)) ecu = "selected ECU";
            lines.Add("Inspect the connector and wiring for " + ecu + ".");
            lines.Add("Check ECU connector lock, water ingress, corrosion, pushed-back terminals, pin tension, broken wire near connector, and repair history.");
            lines.Add("Check the exact component mentioned in the fault text, then trace signal wire, supply wire and ground wire between component and ECU.");
            lines.Add("For CAN/K-line faults, check diagnostic/CAN line continuity and short to +/ground before replacing modules.");
            lines.Add("Use the matching wiring reference below when available for connector and pin checks.");
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Opens the live parameter view and reads a fresh snapshot. It then selects the row that
        /// best matches the fault and step, and records the row's value in step.Result. If the
        /// catalogue is not connected, it returns and makes no changes. Exceptions are logged and
        /// not thrown again.
        /// </summary>
        private void ShowLiveForFaultFinding(FaultDef fault, FaultFindingStep step)
        {
            try
            {
                if (!EnsureCatalogueConnectedForMainDiagnostics("Fault Finding - Show Live")) return;
                ShowMiddleView("params");
                // The snapshot must be read before the search, because
                // FindBestParameterRowForFaultFinding scores the rows that are in _paramGrid at
                // that moment.
                ReadParameterSnapshot(true);
                int row = FindBestParameterRowForFaultFinding(fault, step);
                // The row index is checked against the grid again, so a grid that changed after
                // the search cannot cause an out-of-range access.
                if (row >= 0 && _paramGrid != null && row < _paramGrid.Rows.Count)
                {
                    _paramGrid.ClearSelection();
                    _paramGrid.Rows[row].Selected = true;
                    _paramGrid.CurrentCell = _paramGrid.Rows[row].Cells[0];
                    string name = Convert.ToString(_paramGrid.Rows[row].Cells[0].Value);
                    string value = _paramGrid.Rows[row].Cells.Count > 1 ? Convert.ToString(_paramGrid.Rows[row].Cells[1].Value) : string.Empty;
                    string unit = _paramGrid.Rows[row].Cells.Count > 2 ? Convert.ToString(_paramGrid.Rows[row].Cells[2].Value) : string.Empty;
                    // Value and unit are optional cells. For example, name "Battery voltage",
                    // value "12.6" and unit "V" give "Live: Battery voltage = 12.6 V". A blank
                    // value shows "--" and a blank unit adds nothing.
                    if (step != null) step.Result = "Live: " + name + " = " + (!string.IsNullOrWhiteSpace(value) ? value : "--") + (!string.IsNullOrWhiteSpace(unit) ? " " + unit : string.Empty);
                    SetStatus("Fault Finding live parameter selected: " + name);
                }
                else
                {
                    if (step != null) step.Result = "Live opened";
                    SetStatus("Fault Finding live parameters opened. No exact matching parameter was found; inspect relevant values manually.");
                }
                AppendLog("Fault Finding SHOW LIVE: " + (step == null ? string.Empty : step.Title));
            }
            catch (Exception ex)
            {
                AppendLog("Fault Finding SHOW LIVE error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the index of the parameter row that best matches the fault's keywords, or -1
        /// when the grid is missing, empty or has no row scoring at least 4.
        /// </summary>
        private int FindBestParameterRowForFaultFinding(FaultDef fault, FaultFindingStep step)
        {
            if (_paramGrid == null || _paramGrid.Rows.Count == 0) return -1;
            List<string> keywords = BuildFaultFindingKeywords(fault);
            string stepTitle = Normalize(step == null ? string.Empty : step.Title);
            // Steps about battery, supply or ground also add voltage-related words, so a
            // supply-voltage row can be found even when the fault text does not name it.
            if (stepTitle.Contains("battery") || stepTitle.Contains("supply") || stepTitle.Contains("ground"))
            {
                // Each Insert(0, ...) goes to the front, so the list starts "vbatt", "supply",
                // "voltage", "battery". These words are added even if the fault keywords already
                // have them, so duplicates can occur.
                keywords.Insert(0, "battery");
                keywords.Insert(0, "voltage");
                keywords.Insert(0, "supply");
                keywords.Insert(0, "vbatt");
            }
            return FindBestGridRowByKeywords(_paramGrid, 0, keywords);
        }

        /// <summary>
        /// Loads the actuator and cycle definitions, then selects the best-matching row for the
        /// fault. If both grids have a match, the actuator is chosen even if the cycle row scored
        /// higher.
        /// </summary>
        private void OpenMatchingActionForFaultFinding(FaultDef fault)
        {
            try
            {
                if (!EnsureCatalogueConnectedForMainDiagnostics("Fault Finding - Actions")) return;
                LoadActuatorRowsFromDefinition();
                // Both grids are loaded before the search, because FindBestGridRowByKeywords only
                // scores rows that are already in the grid.
                LoadCycleRowsFromDefinition();
                List<string> keywords = BuildFaultFindingKeywords(fault);
                int actuatorRow = FindBestGridRowByKeywords(_actuatorGrid, 0, keywords);
                int cycleRow = FindBestGridRowByKeywords(_cycleGrid, 0, keywords);
                // A row index of -1 means no row reached the minimum score of 4, so that grid is
                // not touched.
                if (actuatorRow >= 0)
                {
                    _actuatorGrid.ClearSelection();
                    _actuatorGrid.Rows[actuatorRow].Selected = true;
                    _actuatorGrid.CurrentCell = _actuatorGrid.Rows[actuatorRow].Cells[0];
                    SetStatus("Fault Finding matching actuator selected. Use Run inside the imported Actions/Cycles list.");
                    AppendLog("Fault Finding matched actuator: " + Convert.ToString(_actuatorGrid.Rows[actuatorRow].Cells[0].Value));
                }
                else if (cycleRow >= 0)
                {
                    _cycleGrid.ClearSelection();
                    _cycleGrid.Rows[cycleRow].Selected = true;
                    _cycleGrid.CurrentCell = _cycleGrid.Rows[cycleRow].Cells[0];
                    SetStatus("Fault Finding matching cycle selected. Use Run inside the imported Actions/Cycles list.");
                    AppendLog("Fault Finding matched cycle: " + Convert.ToString(_cycleGrid.Rows[cycleRow].Cells[0].Value));
                }
                else
                {
                    SetStatus("Fault Finding opened Actions. No exact actuator/cycle match was found for this fault.");
                    AppendLog("Fault Finding Actions opened: no exact actuator/cycle match.");
                }
            }
            catch (Exception ex)
            {
                AppendLog("Fault Finding Actions error: " + ex.Message);
            }
        }

        /// <summary>
        /// Switches to the fault view, clears the stored results and reads them again, so the list
        /// that remains shows whether the fault comes back.
        /// </summary>
        private void ClearAndReReadFromFaultFinding()
        {
            try
            {
                if (!EnsureCatalogueConnectedForMainDiagnostics("Fault Finding - Clear + Re-read")) return;
                ShowMiddleView("faults");
                // Clearing must come before reading. In the other order, the fresh read would be
                // wiped and no returning fault could be seen.
                HandleClearResultsClick();
                ReadFaultResults();
                AppendLog("Fault Finding Clear + Re-read executed.");
                SetStatus("Fault Finding Clear + Re-read completed. Check if the fault returned.");
            }
            catch (Exception ex)
            {
                AppendLog("Fault Finding Clear + Re-read error: " + ex.Message);
            }
        }

        /// <summary>
        /// Scores the text in column textColumn of each row and returns the index of the
        /// highest-scoring row. If that best score is below 4, it returns -1.
        /// </summary>
        private int FindBestGridRowByKeywords(DataGridView grid, int textColumn, List<string> keywords)
        {
            // A null grid or an empty keyword list means no match, without scanning any rows.
            if (grid == null || keywords == null || keywords.Count == 0) return -1;
            int bestRow = -1;
            int bestScore = 0;
            foreach (DataGridViewRow row in grid.Rows)
            {
                // Skips the grid's placeholder new row and any row with too few cells for
                // textColumn, so the cell access below never fails.
                if (row == null || row.IsNewRow || row.Cells.Count <= textColumn) continue;
                string rowText = Normalize(Convert.ToString(row.Cells[textColumn].Value));
                if (string.IsNullOrWhiteSpace(rowText)) continue;
                int score = ScoreTextForFaultFinding(rowText, keywords);
                // The comparison is strict, so on a tie the first row keeps the lead. For example,
                // scores 3, 5, 5 return the index of the first row with 5, and scores that are all
                // 3 or less return -1.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestRow = row.Index;
                }
            }
            return bestScore >= 4 ? bestRow : -1;
        }

        /// <summary>
        /// Builds up to 30 distinct keywords from the fault's text fields and the current ECU
        /// title. The keywords are taken in the order they first appear, and stop words are
        /// removed.
        /// </summary>
        private List<string> BuildFaultFindingKeywords(FaultDef fault)
        {
            List<string> result = new List<string>();
            // A null fault still gives keywords from the ECU title, because CurrentEcuTitle is
            // added to the text in both cases.
            string text = Normalize((fault == null ? string.Empty : fault.name + " " + fault.description + " " + fault.details + " " + fault.referenceDetails + " " + fault.guide + " " + fault.section + " " + fault.source) + " " + CurrentEcuTitle());
            // Only runs of three or more lowercase ASCII letters or digits count as words. For
            // example, "throttle sensor fault" gives "throttle" and "sensor" once "fault" is
            // removed as a stop word.
            MatchCollection matches = Regex.Matches(text, @"[a-z0-9]{3,}");
            foreach (Match match in matches)
            {
                string word = match.Value;
                if (IsFaultFindingStopWord(word)) continue;
                if (!result.Contains(word)) result.Add(word);
                // Only a new word can take the count to 30, so the list never holds more than 30
                // entries.
                if (result.Count >= 30) break;
            }
            return result;
        }

        /// <summary>
        /// Returns true for blank words and for a fixed set of common words that would match almost
        /// any row. The check is done on the lowercase form of the word.
        /// </summary>
        private static bool IsFaultFindingStopWord(string word)
        {
            if (string.IsNullOrWhiteSpace(word)) return true;
            switch (word.ToLowerInvariant())
            {
                case "fault": case "code": case "error": case "stored": case "current": case "general":
                case "source": case "reference": case "details": case "guide": case "control": case "unit":
                case "ecu": case "module": case "system": case "vehicle": case "priroza": case "diagnosis":
                case "diagnostic": case "check": case "with": case "from": case "this": case "that":
                case "the": case "and": case "for": case "not": case "off": case "on":
                    return true;
                default:
                    return false;
            }
        }
    }
}
