/*
 * Locates, imports and opens help for the selected ECU and fault, and builds the localized labels
 * and fault explanation text shown around it. BuildHelpCandidatePaths turns the current catalog
 * ECU or definition folder, plus the UI language, into an ordered list of possible WinHelp file
 * paths. The same list is the input to ResolveHelpFile (first existing file),
 * PromptAndImportHelpFile (copies a user-picked file into the first slot) and
 * ResolveGeneratedHelpOverview (maps each slot to a generated HTML page). TryOpenResolvedHelpFile
 * and TryOpenGeneratedHelpOverview then open the chosen file at the fault's help id. All of these
 * read _dataDir, _currentCatalogEcu, _currentDefinition and the selected UI language.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Runtime.InteropServices;


namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns the first candidate that is non-blank and exists on disk, so the list order is
        /// the search priority. A null list makes the foreach throw; the empty catch turns that,
        /// and any file system error, into a null result.
        /// </summary>
        private string ResolveHelpFile(List<string> expectedPaths)
        {
            try
            {
                foreach (string path in expectedPaths)
                {
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                        return path;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// The list is in priority order. For each root the ECU-specific file in the selected
        /// language comes first, then its English copy, then the shared HelpStandardSD1 file in the
        /// selected language, then its English copy. Roots are tried as data dir Help\WSDC32, then
        /// the startup folder, then the standard install folders. Example: helpDir "ME_235" with
        /// language "ita" first yields &lt;dataDir&gt;\Help\WSDC32\ME_235_ITA\ME_235_ITA.HLP, then
        /// ...\ME_235_ING\ME_235_ING.HLP.
        /// </summary>
        private List<string> BuildHelpCandidatePaths()
        {
            List<string> candidates = new List<string>();

            try
            {
                string langCode = HelpLanguageCode(); // ing, ita, fra, spa, ted
                string langCodeUpper = langCode.ToUpperInvariant();
                // Uses the cached data directory when one is set, and otherwise searches for it
                // through LocateDataDir.
                string dataDir = _dataDir ?? LocateDataDir();

                string wsdc32 = Path.Combine(dataDir, "Help", "WSDC32");
                string appDir = Application.StartupPath;

                // With no catalog ECU selected, both names stay empty, and the blocks below that
                // depend on them add nothing.
                string ecuDir = _currentCatalogEcu == null ? string.Empty : CleanText(_currentCatalogEcu.dir);
                string helpDir = _currentCatalogEcu == null ? string.Empty : CleanText(_currentCatalogEcu.helpDir);

                // The definition's source folder stands in for the ECU directory only when the
                // catalog entry gave none. BuildGeneratedHelpAnchor applies the same fallback.
                if (_currentDefinition != null && _currentDefinition.sourceMap != null && string.IsNullOrWhiteSpace(ecuDir))
                    ecuDir = CleanText(_currentDefinition.sourceMap.folder);

                // ------------------------------------------------------
                // ECU-specific Backend help file names.
                // Example: ME_235_ITA.HLP, ME_235_FRA.HLP, ME_235_SPA.HLP ...
                // ------------------------------------------------------
                if (!string.IsNullOrWhiteSpace(helpDir))
                {
                    // Folder and file share one stem, with the language in upper case. Example:
                    // "ME_235" + "ITA" gives folder ME_235_ITA and file ME_235_ITA.HLP.
                    string flat = helpDir + "_" + langCodeUpper;
                    string flatFile = helpDir + "_" + langCodeUpper + ".HLP";

                    candidates.Add(Path.Combine(wsdc32, flat, flatFile));
                    candidates.Add(Path.Combine(appDir, flat, flatFile));

                    // An English fallback is added only when the selected language is not already
                    // English. Otherwise the same path would be listed twice.
                    if (!string.Equals(langCode, "ing", StringComparison.OrdinalIgnoreCase))
                    {
                        candidates.Add(Path.Combine(wsdc32, helpDir + "_ING", helpDir + "_ING.HLP"));
                        candidates.Add(Path.Combine(appDir, helpDir + "_ING", helpDir + "_ING.HLP"));
                    }
                }

                // ------------------------------------------------------
                // Shared Backend message/help file names.
                // Example: ICU_PVM4\HelpStandardSD1_ita.hlp
                // ------------------------------------------------------
                if (!string.IsNullOrWhiteSpace(ecuDir))
                {
                    // The shared file keeps the language token in lower case, for example
                    // HelpStandardSD1_ita.hlp, unlike the upper-case ECU-specific names.
                    candidates.Add(Path.Combine(wsdc32, ecuDir, "HelpStandardSD1_" + langCode + ".hlp"));
                    candidates.Add(Path.Combine(appDir, ecuDir, "HelpStandardSD1_" + langCode + ".hlp"));

                    // This path uses a lower-case "help" folder name, unlike the Help\WSDC32 root
                    // above. On a case-insensitive file system both can resolve to the same place.
                    candidates.Add(Path.Combine(dataDir, "help", ecuDir, "HelpStandardSD1_" + langCode + ".hlp"));

                    if (!string.Equals(langCode, "ing", StringComparison.OrdinalIgnoreCase))
                    {
                        candidates.Add(Path.Combine(wsdc32, ecuDir, "HelpStandardSD1_ing.hlp"));
                        candidates.Add(Path.Combine(appDir, ecuDir, "HelpStandardSD1_ing.hlp"));
                        candidates.Add(Path.Combine(dataDir, "help", ecuDir, "HelpStandardSD1_ing.hlp"));
                    }
                }

                // Standard installation roots.
                List<string> standardRoots = new List<string>();
                // These roots are probed after the data-directory and startup-folder candidates,
                // so they are only reached when none of the earlier paths exist.
                standardRoots.Add(Path.Combine(appDir, "WSDC32"));
                standardRoots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "WSDC32"));
                standardRoots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WSDC32"));
                standardRoots.Add("C:\\WSDC32");
                standardRoots.Add("C:\\SDx\\WSDC32");
                // Distinct removes roots that resolve to the same folder regardless of case. For
                // example, ProgramFiles and ProgramFilesX86 can be the same path in a 32-bit
                // process.
                foreach (string root in standardRoots.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(helpDir))
                    {
                        string flat = helpDir + "_" + langCodeUpper;
                        string flatFile = helpDir + "_" + langCodeUpper + ".HLP";
                        candidates.Add(Path.Combine(root, flat, flatFile));
                        if (!string.Equals(langCode, "ing", StringComparison.OrdinalIgnoreCase))
                            candidates.Add(Path.Combine(root, helpDir + "_ING", helpDir + "_ING.HLP"));
                    }
                    if (!string.IsNullOrWhiteSpace(ecuDir))
                    {
                        candidates.Add(Path.Combine(root, ecuDir, "HelpStandardSD1_" + langCode + ".hlp"));
                        if (!string.Equals(langCode, "ing", StringComparison.OrdinalIgnoreCase))
                            candidates.Add(Path.Combine(root, ecuDir, "HelpStandardSD1_ing.hlp"));
                    }
                }
            }
            catch { }

            // Any exception leaves the list holding the candidates added so far. The final
            // Distinct drops case-insensitive repeats, so each path is probed only once.
            return candidates.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Maps the exact UI language display name to the backend file token used in help file
        /// names. Any other name, including "Dansk", falls through to the English token "ing".
        /// </summary>
        private string HelpLanguageCode()
        {
            string lang = SelectedUiLanguage();

            // Backend language tokens:
            // ing, ita, fra, spa, ted
            if (lang == "Italiano") return "ita";
            if (lang == "Français") return "fra";
            if (lang == "Español") return "spa";
            if (lang == "Deutsch") return "ted";
            if (IsJapaneseLanguageName(lang)) return "Ã¤Â¸Â\u00AD";

            return "ing";
        }

        /// <summary>
        /// Asks the user whether to import the missing help file. If they agree, it copies the file
        /// they pick to the first non-blank expected path and returns that path for opening. A
        /// refusal, a cancelled dialog or an empty list returns null.
        /// </summary>
        private string PromptAndImportHelpFile(List<string> expectedPaths)
        {
            try
            {
                if (expectedPaths == null || expectedPaths.Count == 0)
                    return null;

                // The first non-blank entry is the highest-priority candidate: selected language,
                // data-directory root. The imported file is stored there so that later resolution
                // finds it first.
                string target = expectedPaths.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
                if (string.IsNullOrWhiteSpace(target))
                    return null;

                string expectedName = Path.GetFileName(target);
                string question = TextExactHelpMissingImportQuestion() + Environment.NewLine + Environment.NewLine +
                             TextExpectedHelpFile() + Environment.NewLine + target;
                DialogResult answer = MessageBox.Show(this, question, TextOpenHelp(), MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (answer != DialogResult.Yes)
                    return null;

                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Title = TextLocateHelpFile();
                    dlg.Filter = "WinHelp files (*.hlp)|*.hlp|All files (*.*)|*.*";
                    // The dialog is prefilled with the expected file name, for example
                    // ME_235_ITA.HLP, so the user can see which file to look for.
                    dlg.FileName = expectedName;
                    dlg.CheckFileExists = true;
                    dlg.Multiselect = false;

                    if (dlg.ShowDialog() != DialogResult.OK)
                        return null;

                    string selected = dlg.FileName;
                    // CreateDirectory succeeds if the folder already exists. Copy overwrites an
                    // existing target, so a second import replaces the first.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(selected, target, true);

                    AppendLog("Imported Backend help file: " + selected + " -> " + target);
                    return target;
                }
            }
            catch (Exception ex)
            {
                // Any failure (permissions, bad path, copy error) is logged and shown to the user,
                // and the method returns null as on cancel.
                AppendLog("Import Backend help file failed: " + ex.Message);
                MessageBox.Show(this, "Could not import  help file:" + Environment.NewLine + ex.Message, TextOpenHelp(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Like the other Text* helpers, this compares the UI language name exactly and returns
        /// English for any name not listed.
        /// </summary>
        private string TextOpenedHelpFile()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Åbnede  hjælpefil";
            if (lang == "Italiano") return "File guida e aperto";
            if (lang == "Français") return "Fichier d'aide  ouvert";
            if (lang == "Español") return "Archivo de ayuda  abierto";
            if (lang == "Deutsch") return "Hilfereferenz geöffnet";
            if (IsJapaneseLanguageName(lang)) return "ヘルプ参照を開きました";
            return "Opened help reference";
        }

        private string TextExpectedHelpFile()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Forventet  hjælpefil:";
            if (lang == "Italiano") return "File guida e previsto:";
            if (lang == "Français") return "Fichier d'aide  attendu :";
            if (lang == "Español") return "Archivo de ayuda  esperado:";
            if (lang == "Deutsch") return "Erwartete e Hilfedatei:";
            if (IsJapaneseLanguageName(lang)) return "想定されるヘルプファイル:";
            return "Expected help file:";
        }

        /// <summary>
        /// Returns false only when the file is missing, so the caller can try another source. Once
        /// the file exists it returns true even when opening fails, because the user has then
        /// already been told by a message box.
        /// </summary>
        private bool TryOpenResolvedHelpFile(string helpFile, string helpId)
        {
            if (string.IsNullOrEmpty(helpFile) || !File.Exists(helpFile))
                return false;

            // Without the WinHelp viewer the .hlp file cannot be shown. The user is told which
            // file was found, and the call still counts as handled.
            if (!IsWinHelpAvailable())
            {
                MessageBox.Show(this, TextWinHelpMissing(helpFile), TextOpenHelp(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                AppendLog("Backend HLP file found but winhlp32.exe is not available: " + helpFile + " / Help " + helpId);
                return true;
            }

            string firstError;
            // The WinHelp API is tried first. Its error text is kept in firstError so the final
            // failure message can report both attempts.
            if (TryOpenHelpContext(helpFile, helpId, out firstError))
            {
                SetStatus(TextOpenedHelpReference() + " " + helpId);
                AppendLog("Opened exact Backend ECU help file through WinHelp API: " + helpFile + " / Help " + helpId);
                return true;
            }

            AppendLog("WinHelp API failed: " + firstError + " / " + helpFile + " / Help " + helpId);

            try
            {
                // As a second attempt, helpId is passed as a topic id to the .NET help system. An
                // exception here means both routes failed.
                Help.ShowHelp(this, helpFile, HelpNavigator.TopicId, helpId);
                SetStatus(TextOpenedHelpReference() + " " + helpId);
                AppendLog("Opened Backend help file through .NET Help.ShowHelp: " + helpFile + " / Help " + helpId);
                return true;
            }
            catch (Exception ex)
            {
                AppendLog("Backend HLP context open failed: " + ex.Message);
                MessageBox.Show(this, TextWinHelpCouldNotOpen(helpFile, helpId, firstError, ex.Message), TextOpenHelp(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
        }

        /// <summary>
        /// Maps each expected .hlp path to a pre-generated HTML page under
        /// &lt;dataDir&gt;\GeneratedHelp\WSDC32, keeping the path relative to the WSDC32 root. It
        /// returns the first page that exists. Example: C:\WSDC32\ME_235_ITA\ME_235_ITA.HLP becomes
        /// &lt;dataDir&gt;\GeneratedHelp\WSDC32\ME_235_ITA\ME_235_ITA.html.
        /// </summary>
        private string ResolveGeneratedHelpOverview(List<string> expectedPaths)
        {
            try
            {
                if (expectedPaths == null || expectedPaths.Count == 0)
                    return null;

                string dataDir = _dataDir ?? LocateDataDir();
                string helpRoot = Path.Combine(dataDir, "Help", "WSDC32");
                string generatedRoot = Path.Combine(dataDir, "GeneratedHelp", "WSDC32");

                foreach (string expected in expectedPaths)
                {
                    if (string.IsNullOrWhiteSpace(expected))
                        continue;

                    string relativePath;
                    // Paths under the data directory's Help\WSDC32 root are cut at that root. Any
                    // other path is cut after its first "WSDC32" occurrence, and paths without one
                    // are skipped.
                    if (expected.StartsWith(helpRoot, StringComparison.OrdinalIgnoreCase))
                        relativePath = expected.Substring(helpRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    else
                    {
                        int wsdc32Index = expected.IndexOf("WSDC32", StringComparison.OrdinalIgnoreCase);
                        if (wsdc32Index >= 0)
                            relativePath = expected.Substring(wsdc32Index + "WSDC32".Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        else
                            continue;
                    }

                    // Only the extension changes, so the generated page mirrors the .hlp folder
                    // and file name.
                    string html = Path.ChangeExtension(relativePath, ".html");
                    string candidate = Path.Combine(generatedRoot, html);
                    if (File.Exists(candidate))
                        return candidate;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Opens the HTML page with the shell's default handler, scrolled to the fault's anchor.
        /// Failures return false instead of showing a message, so the caller can fall back to other
        /// help.
        /// </summary>
        private bool TryOpenGeneratedHelpOverview(string htmlFile, string helpId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(htmlFile) || !File.Exists(htmlFile))
                    return false;

                string anchor = BuildGeneratedHelpAnchor(helpId);
                string uri = new Uri(htmlFile).AbsoluteUri + "#" + Uri.EscapeDataString(anchor);
                Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
                SetStatus(TextOpenedHelpReference() + " " + helpId);
                AppendLog("Opened generated help overview: " + htmlFile + " / Help " + helpId + " / Anchor " + anchor);
                return true;
            }
            catch (Exception ex)
            {
                AppendLog("Open generated help overview failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds "help_&lt;dir&gt;_&lt;id&gt;" from the same ECU directory fallback as
        /// BuildHelpCandidatePaths. Example: dir "ICU PVM4" and id "1234" give help_ICU_PVM4_1234.
        /// With no directory the anchor becomes help_ecu_1234.
        /// </summary>
        private string BuildGeneratedHelpAnchor(string helpId)
        {
            string dir = _currentCatalogEcu == null ? string.Empty : CleanText(_currentCatalogEcu.dir);
            if (string.IsNullOrWhiteSpace(dir) && _currentDefinition != null && _currentDefinition.sourceMap != null)
                dir = CleanText(_currentDefinition.sourceMap.folder);
            string safeDir = string.IsNullOrWhiteSpace(dir) ? "ecu" : dir;
            // Each run of characters outside letters, digits, underscore and hyphen becomes a
            // single underscore, for example "A B.C" becomes "A_B_C".
            safeDir = Regex.Replace(safeDir, @"[^A-Za-z0-9_\-]+", "_");
            return "help_" + safeDir + "_" + CleanText(helpId);
        }
        private string TextGuidedExplanationLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Forklaring:";
            if (lang == "Italiano") return "Spiegazione:";
            if (lang == "Français") return "Explication :";
            if (lang == "Español") return "Explicación:";
            if (lang == "Deutsch") return "Erklärung:";
            if (IsJapaneseLanguageName(lang)) return "説明:";
            return "Explanation:";
        }

        private string TextHelpNoteLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Bemærkning:";
            if (lang == "Italiano") return "Nota:";
            if (lang == "Français") return "Remarque :";
            if (lang == "Español") return "Nota:";
            if (lang == "Deutsch") return "Hinweis:";
            if (IsJapaneseLanguageName(lang)) return "注記:";
            return "Note:";
        }

        private string TextFaultExplanationTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Fejlkodeforklaring";
            if (lang == "Italiano") return "Spiegazione codice errore";
            if (lang == "Français") return "Explication du code défaut";
            if (lang == "Español") return "Explicación del código de avería";
            if (lang == "Deutsch") return "Fehlercode-Erklärung";
            if (IsJapaneseLanguageName(lang)) return "故障コードの説明";
            return "Fault code explanation";
        }

        private string TextFaultCodeLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Fejlkode:";
            if (lang == "Italiano") return "Codice errore:";
            if (lang == "Français") return "Code défaut :";
            if (lang == "Español") return "Código de avería:";
            if (lang == "Deutsch") return "Fehlercode:";
            if (IsJapaneseLanguageName(lang)) return "故障コード:";
            return "Fault code:";
        }

        private string TextFaultDescriptionLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Beskrivelse:";
            if (lang == "Italiano") return "Descrizione:";
            if (lang == "Français") return "Description :";
            if (lang == "Español") return "Descripción:";
            if (lang == "Deutsch") return "Beschreibung:";
            if (IsJapaneseLanguageName(lang)) return "説明:";
            return "Description:";
        }

        private string TextOldReferencesLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Detaljer / referencer:";
            if (lang == "Italiano") return "Dettagli / riferimenti:";
            if (lang == "Français") return "Détails / références :";
            if (lang == "Español") return "Detalles / referencias:";
            if (lang == "Deutsch") return "Details / Referenzen:";
            if (IsJapaneseLanguageName(lang)) return "詳細/参照:";
            return "Details / references:";
        }

        private string TextOpenGuideShort()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Åbn guide";
            if (lang == "Italiano") return "Apri guida";
            if (lang == "Français") return "Ouvrir guide";
            if (lang == "Español") return "Abrir guía";
            if (lang == "Deutsch") return "Guide öffnen";
            if (IsJapaneseLanguageName(lang)) return "ガイドを開く";
            return "Open Guide";
        }

        private string TextNoHelpReferenceUsingGuide()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Denne fejlkode bruger den indbyggede forklaring.";
            if (lang == "Italiano") return "Questo codice errore usa la spiegazione integrata.";
            if (lang == "Français") return "Ce code défaut utilise l'explication intégrée.";
            if (lang == "Español") return "Este código de avería usa la explicación integrada.";
            if (lang == "Deutsch") return "Dieser Fehlercode verwendet die integrierte Erklärung.";
            if (IsJapaneseLanguageName(lang)) return "この故障コードは内蔵の説明を使用します。";
            return "This fault code uses the built-in explanation.";
        }

        /// <summary>
        /// Chooses detail text in order of precedence: cleaned referenceDetails, then cleaned
        /// details, then labelled Reference, ID and Help lines, and finally the catalogue details
        /// when all of those are blank. A null fault gives an empty string.
        /// </summary>
        private string BuildFaultOldReferenceText(FaultDef f)
        {
            if (f == null) return string.Empty;
            string raw = CleanFaultReferenceDetails(CleanText(f.referenceDetails));
            if (string.IsNullOrWhiteSpace(raw)) raw = CleanFaultReferenceDetails(CleanText(f.details));
            if (!string.IsNullOrWhiteSpace(raw)) return raw;

            List<string> lines = new List<string>();
            string section = CleanText(f.section);
            string id = CleanGeneralForDisplay(f.general);
            string help = CleanText(f.help);
            string source = CleanText(f.source);
            if (!string.IsNullOrWhiteSpace(section)) lines.Add(TextReferenceLabel() + ": " + section);
            if (!string.IsNullOrWhiteSpace(id)) lines.Add("ID: " + id);
            if (!string.IsNullOrWhiteSpace(help)) lines.Add(TextHelpLabel() + ": " + help);
            if (lines.Count == 0) lines.Add(BuildFaultCatalogueDetails(f));
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Removes bookkeeping lines from stored detail text: a leading "Raw:" prefix and every
        /// Source, Guided explanation and Guide line. The blank lines left behind are then
        /// collapsed. Example: "Raw: P0100\nSource: x\n\n\nText" becomes "P0100", one blank line,
        /// then "Text".
        /// </summary>
        private static string CleanFaultReferenceDetails(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            string clean = text.Trim();
            // Without the multiline flag, ^ matches only at the start of the text, so only a
            // leading "Raw:" prefix is removed.
            clean = Regex.Replace(clean, @"(?i)^\s*Raw:\s*", string.Empty).Trim();
            clean = Regex.Replace(clean, @"(?im)^\s*Source\s*:\s*.*$", string.Empty).Trim();
            clean = Regex.Replace(clean, @"(?i)^\s*Guided explanation:\s*.*$", string.Empty, RegexOptions.Multiline).Trim();
            clean = Regex.Replace(clean, @"(?i)^\s*Guide:\s*.*$", string.Empty, RegexOptions.Multiline).Trim();
            // Removing lines can leave runs of newline characters. Any run of three or more is
            // replaced with a single blank line.
            clean = Regex.Replace(clean, @"\n{3,}", Environment.NewLine + Environment.NewLine).Trim();
            return clean;
        }
        /// <summary>
        /// Builds a "WORKSHOP CHECK RESULT" card from the definition's per-language fault text. It
        /// finds the line that best matches the fault's words, or failing that the first
        /// "diagnosis" line, and returns a window of lines around it. It returns an empty string
        /// when no usable text exists or when any step throws.
        /// </summary>
        private string BuildFaultLanguageDiagnosticCard(FaultDef f)
        {
            try
            {
                if (f == null || _currentDefinition == null || _currentDefinition.faultLanguageMap == null || _currentDefinition.faultLanguageMap.Count == 0)
                    return string.Empty;

                // The text list is chosen in order: the selected fault language, then English
                // "ing", then the first non-empty list in the map.
                string languageCode = SelectedFaultLanguageCode();
                List<string> items = null;
                if (!string.IsNullOrWhiteSpace(languageCode))
                    _currentDefinition.faultLanguageMap.TryGetValue(languageCode, out items);
                if ((items == null || items.Count == 0) && !string.Equals(languageCode, "ing", StringComparison.OrdinalIgnoreCase))
                    _currentDefinition.faultLanguageMap.TryGetValue("ing", out items);
                if ((items == null || items.Count == 0) && _currentDefinition.faultLanguageMap.Count > 0)
                    items = _currentDefinition.faultLanguageMap.Values.FirstOrDefault(v => v != null && v.Count > 0);
                if (items == null || items.Count == 0)
                    return string.Empty;

                List<string> cleanLines = new List<string>();
                foreach (string raw in items)
                {
                    string line = CleanText(raw);
                    if (!string.IsNullOrWhiteSpace(line) && !IsInternalFaultLanguageUiNoise(line))
                        cleanLines.Add(line);
                }
                // The card is dropped unless at least one remaining line counts as an actionable
                // workshop check.
                if (cleanLines.Count == 0 || !cleanLines.Any(IsActionableWorkshopCheckLine))
                    return string.Empty;

                string title = FaultDescriptionForLanguage(f);
                // The match text combines the localized title, description, name, the first
                // non-null of code, id and address, and the general field. Normalize is applied
                // once, so it can be compared with each normalized line below.
                string hint = Normalize((title ?? string.Empty) + " " + (f.description ?? string.Empty) + " " + (f.name ?? string.Empty) + " " + Convert.ToString(f.code ?? f.id ?? f.address ?? string.Empty) + " " + (f.general ?? string.Empty));
                HashSet<string> stopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "fault", "error", "check", "checking", "diagnosis", "diagnostic", "sensor", "value", "values",
                    "status", "present", "stored", "control", "unit", "ecu", "code"
                };
                List<string> tokens = new List<string>();
                // Splitting on anything outside a-z and 0-9 yields words. Words shorter than three
                // characters, stop words and repeats are dropped, so "Front left intake sensor"
                // gives front, left and intake.
                foreach (string part in Regex.Split(hint, "[^a-z0-9]+"))
                {
                    string token = part.Trim();
                    if (token.Length < 3) continue;
                    if (stopWords.Contains(token)) continue;
                    if (!tokens.Contains(token, StringComparer.OrdinalIgnoreCase)) tokens.Add(token);
                }

                int bestStart = -1;
                int bestScore = 0;
                for (int i = 0; i < cleanLines.Count; i++)
                {
                    int score = ScoreTextForFaultFinding(cleanLines[i], tokens);
                    string n = Normalize(cleanLines[i]);
                    // Extra preference for wording that matches the selected fault side/position.
                    if (hint.Contains("front") && n.Contains("front")) score += 8;
                    if (hint.Contains("rear") && n.Contains("rear")) score += 8;
                    if ((hint.Contains("left") || hint.Contains(" lh ")) && (n.Contains("left") || n.Contains(" lh "))) score += 8;
                    if ((hint.Contains("right") || hint.Contains(" rh ")) && (n.Contains("right") || n.Contains(" rh "))) score += 8;
                    if (hint.Contains("intake") && n.Contains("intake")) score += 10;
                    if (hint.Contains("exhaust") && n.Contains("exhaust")) score += 10;
                    // The strict > keeps the earliest line on ties. Because bestScore starts at 0,
                    // a line needs a positive score to be chosen.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestStart = i;
                    }
                }

                int start;
                int end;
                if (bestStart >= 0 && bestScore >= 6)
                {
                    // The window runs from two lines before the best match to 13 after it, 16
                    // lines at most, clamped to the list. Example: bestStart 1 in 30 lines gives
                    // start 0 and end 15.
                    start = Math.Max(0, bestStart - 2);
                    end = Math.Min(cleanLines.Count, bestStart + 14);
                }
                else
                {
                    int diagnosisStart = cleanLines.FindIndex(x => Normalize(x).Contains("diagnosis"));
                    if (diagnosisStart < 0) diagnosisStart = 0;
                    start = diagnosisStart;
                    end = Math.Min(cleanLines.Count, diagnosisStart + 18);
                }

                List<string> lines = new List<string>();
                lines.Add("WORKSHOP CHECK RESULT");
                lines.Add("Fault: " + (!string.IsNullOrWhiteSpace(title) ? title : Convert.ToString(f.code ?? f.id ?? f.address ?? string.Empty)));
                lines.Add("Recommended checks. Compare with live ECU values before replacing parts.");
                for (int i = start; i < end; i++)
                {
                    string text = ReleaseUiText(cleanLines[i]);
                    // Long lines are cut to 167 characters plus "...", so no bullet exceeds 170
                    // characters. The check uses the text after ReleaseUiText.
                    if (text.Length > 170) text = text.Substring(0, 167) + "...";
                    lines.Add("- " + text);
                }
                return string.Join(Environment.NewLine, lines.ToArray());
            }
            catch { return string.Empty; }
        }
    }
}
