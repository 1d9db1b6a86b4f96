/*
 * Produces the workshop-reference and guided-check text shown for a selected fault. A JSON index
 * of workshop manual documents is read once on first use. Each document is then scored by keyword
 * hits against a text built from the selected model, ECU title and fault fields. From the ranked
 * list, a document tied to the current ECU is preferred, and an overview document adds a model
 * note; the lines come out in Japanese or English. Separately, lines from the current definition's
 * fault-language map are filtered by substring clue lists and turned into at most eight guided
 * workshop steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO.Compression;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Needs at least one scored document to show ECU details; otherwise it returns a single
        /// fixed message. The two closing advice lines are appended whenever at least one match
        /// exists, so the result then always has at least two lines.
        /// </summary>
        private string BuildFaultFindingWorkshopReferenceText(FaultDef fault)
        {
            bool ja = IsJapaneseUiLanguage();
            List<WorkshopManualDocument> matches = MatchWorkshopManualDocuments(fault);

            if (matches == null || matches.Count == 0)
            {
                return ja
                    ? "Ã¦Â\u00ADÂ£Ã§Â¢ÂºÃ£Â\u0081ÂªSDx ECUÃ¥Â\u008Fâ€šÃ§â€¦Â§Ã£Â\u0081Â¯Ã£Â\u0081Â¾Ã£Â\u0081Â\u00A0Ã¨ÂªÂ\u00ADÃ£Â\u0081Â¿Ã¨Â¾Â¼Ã£Â\u0081Â¾Ã£â€šÅ’Ã£Â\u0081Â¦Ã£Â\u0081â€žÃ£Â\u0081Â¾Ã£Â\u0081â€ºÃ£â€šâ€œÃ£â‚¬â€šÃ¤Â¸Å\u00A0Ã¨Â¨ËœÃ£Â\u0081Â®Ã¦Å½Â¥Ã§Â¶Å¡Ã¦Æ’â€¦Ã¥Â\u00A0Â±Ã£Â\u0081Â¨Ã£Æ’Â\u0081Ã£â€šÂ§Ã£Æ’Æ’Ã£â€šÂ¯Ã£Æ’ÂªÃ£â€šÂ¹Ã£Æ’Ë†Ã£â€šâ€™Ã¤Â½Â¿Ã§â€\u009DÂ¨Ã£Â\u0081â€”Ã£â‚¬Â\u0081Ã¦Â\u00ADÂ£Ã§Â¢ÂºÃ£Â\u0081ÂªÃ£â€šÂ³Ã£Æ’Â\u008DÃ£â€šÂ¯Ã£â€šÂ¿/Ã£Æ’â€\u009DÃ£Æ’Â³Ã¦Æ’â€¦Ã¥Â\u00A0Â±Ã£Â\u0081Â¯Ã¥â€¦Â¬Ã¥Â¼Â\u008FÃ£Æ’Â¯Ã£Æ’Â¼Ã£â€šÂ¯Ã£â€šÂ·Ã£Æ’Â§Ã£Æ’Æ’Ã£Æ’â€”Ã¨Â³â€¡Ã¦â€“â„¢Ã£Â\u0081Â§Ã§Â¢ÂºÃ¨ÂªÂ\u008DÃ£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€š"
                    : "No exact SDx ECU reference loaded yet. Use the connection and checklist above, then verify exact connector/pin data in official workshop documentation.";
            }

            // Both searches walk the score-ordered list, so each picks the highest-scoring
            // document that passes its test. The overview document may be the same object as best.
            WorkshopManualDocument best = matches.FirstOrDefault(IsWorkshopDocumentForCurrentEcu);
            WorkshopManualDocument overview = matches.FirstOrDefault(IsWorkshopModelOverviewDocument);

            // When no document is tied to the current ECU, the top-scoring match is used instead.
            if (best == null)
                best = matches.FirstOrDefault();

            var lines = new List<string>();

            if (best != null)
            {
                // ecuName is preferred, with title as the fallback; if both are blank the ECU line
                // is skipped.
                string ecuLine = string.IsNullOrWhiteSpace(best.ecuName) ? best.title : best.ecuName;
                if (!string.IsNullOrWhiteSpace(ecuLine))
                {
                    lines.Add((ja ? "Ã©Â\u0081Â¸Ã¦Å\u00A0Å¾ECU: " : "Selected ECU: ") + ShortFaultFindingText(ecuLine, 88));
                }

                // Category and supplier are joined with " | " into one line, e.g. "System: Engine
                // | Supplier X"; the line is omitted when both are blank.
                var system = new List<string>();
                if (!string.IsNullOrWhiteSpace(best.category)) system.Add(best.category);
                if (!string.IsNullOrWhiteSpace(best.supplier)) system.Add((ja ? "Ã£â€šÂµÃ£Æ’â€”Ã£Æ’Â©Ã£â€šÂ¤Ã£Æ’Â¤ " : "Supplier ") + best.supplier);
                if (system.Count > 0)
                    lines.Add((ja ? "Ã£â€šÂ·Ã£â€šÂ¹Ã£Æ’â€\u00A0Ã£Æ’Â\u00A0: " : "System: ") + string.Join(" | ", system.ToArray()));

                var meta = new List<string>();
                if (!string.IsNullOrWhiteSpace(best.ecuId)) meta.Add((ja ? "ECU ID " : "ECU ID ") + best.ecuId);
                if (!string.IsNullOrWhiteSpace(best.chassisCode)) meta.Add((ja ? "Ã£â€šÂ·Ã£Æ’Â£Ã£â€šÂ·Ã£Æ’Â¼ " : "Chassis ") + best.chassisCode);
                if (meta.Count > 0)
                    lines.Add((ja ? "Ã¥Â\u008Fâ€šÃ§â€¦Â§: " : "Reference: ") + string.Join(" | ", meta.ToArray()));
            }

            // Taken from the current vehicle rather than from a document, but only reached when
            // the index produced at least one match.
            var supportedUnder = GetSupportedUnderModelsText(_currentVehicle);
            if (!string.IsNullOrWhiteSpace(supportedUnder))
                lines.Add((ja ? "Ã¥Â¯Â¾Ã¥Â¿Å“Ã¥Â\u0090Â\u008D: " : "Supported as: ") + ShortFaultFindingText(supportedUnder, 90));

            if (overview != null)
            {
                string ovSummary = ShortFaultFindingText(overview.summary, 130);
                if (!string.IsNullOrWhiteSpace(ovSummary))
                    lines.Add((ja ? "Ã£Æ’Â¢Ã£Æ’â€¡Ã£Æ’Â«Ã¦Â³Â¨Ã¨Â¨Ëœ: " : "Model note: ") + ovSummary);
            }

            lines.Add(ja
                ? "Ã£â€šÂ³Ã£Æ’Â\u008DÃ£â€šÂ¯Ã£â€šÂ¿/Ã£Æ’â€\u009DÃ£Æ’Â³: Ã¦Â\u00ADÂ£Ã§Â¢ÂºÃ£Â\u0081ÂªÃ£â€šÂ³Ã£Æ’Â\u008DÃ£â€šÂ¯Ã£â€šÂ¿Ã§â€¢ÂªÃ¥Â\u008FÂ·Ã£â‚¬Â\u0081Ã§Â«Â¯Ã¥Â\u00ADÂ\u0090Ã§â€¢ÂªÃ¥Â\u008FÂ·Ã£â‚¬Â\u0081Ã©â€¦Â\u008DÃ§Â·Å¡Ã¨â€°Â²Ã£Â\u0081Â¯Ã©Â\u0081Â¸Ã¦Å\u00A0Å¾Ã£Æ’Â¢Ã£Æ’â€¡Ã£Æ’Â«Ã£Â\u0081Â®Ã©â€¦Â\u008DÃ§Â·Å¡Ã¥â€ºÂ³/Ã£Æ’Å¾Ã£Æ’â€¹Ã£Æ’Â¥Ã£â€šÂ¢Ã£Æ’Â«Ã£â€šâ€™Ã¤Â½Â¿Ã§â€\u009DÂ¨Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€š"
                : "Connector/pins: use the selected model wiring/manual for exact connector number, terminal number and wire colour.");

            lines.Add(ja
                ? "Ã©â€ºÂ»Ã¦ÂºÂ\u0090Ã£â‚¬Â\u0081Ã£â€šÂ¢Ã£Æ’Â¼Ã£â€šÂ¹Ã£â‚¬Â\u0081Ã£â€šÂ³Ã£Æ’Â\u008DÃ£â€šÂ¯Ã£â€šÂ¿Ã§Å\u00A0Â¶Ã¦â€¦â€¹Ã£â‚¬Â\u0081Ã£Æ’Â©Ã£â€šÂ¤Ã£Æ’â€“Ã¥â‚¬Â¤Ã£â‚¬Â\u0081Ã£â€šÂ¢Ã£â€šÂ¯Ã£Æ’Â\u0081Ã£Æ’Â¥Ã£â€šÂ¨Ã£Æ’Â¼Ã£â€šÂ¿/Ã£â€šÂµÃ£â€šÂ¤Ã£â€šÂ¯Ã£Æ’Â«Ã§Â¢ÂºÃ¨ÂªÂ\u008DÃ£Â\u0081Å’Ã¥Â®Å’Ã¤Âºâ€\u00A0Ã£Â\u0081â„¢Ã£â€šâ€¹Ã£Â\u0081Â¾Ã£Â\u0081Â§Ã©Æ’Â¨Ã¥â€œÂ\u0081Ã£â€šâ€™Ã¤ÂºÂ¤Ã¦Â\u008Fâ€ºÃ£Â\u0081â€”Ã£Â\u0081ÂªÃ£Â\u0081â€žÃ£Â\u0081Â§Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€š"
                : "Do not replace parts before supply, ground, connector condition, live value and actuator/cycle checks are confirmed.");

            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Backslashes become forward slashes so Windows and Unix paths split the same way. For
        /// example "C:\data\ecu\a.json" becomes "a.json". A path ending in a slash keeps its full
        /// text because nothing follows the last slash.
        /// </summary>
        private static string ShortSourceFileName(string sourceFile)
        {
            string text = CleanText(sourceFile);
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            text = text.Replace('\\', '/');
            int slash = text.LastIndexOf('/');
            if (slash >= 0 && slash + 1 < text.Length) text = text.Substring(slash + 1);
            return ShortFaultFindingText(text, 80);
        }

        private bool IsWorkshopModelOverviewDocument(WorkshopManualDocument d)
        {
            if (d == null) return false;
            // Type and title are searched together, so the word "overview" in either field marks
            // the document.
            string text = Normalize((d.type ?? string.Empty) + " " + (d.title ?? string.Empty));
            return text.Contains("overview") || text.Contains("model overview");
        }

        /// <summary>
        /// Three tests are tried in order, and the first that succeeds returns true: equal
        /// normalized ECU ids, then the current definition path ending with the document's source
        /// file, then at least three shared name tokens.
        /// </summary>
        private bool IsWorkshopDocumentForCurrentEcu(WorkshopManualDocument d)
        {
            if (d == null) return false;

            string currentId = Normalize(_currentCatalogEcu == null ? string.Empty : _currentCatalogEcu.id);
            string docId = Normalize(d.ecuId);

            if (!string.IsNullOrWhiteSpace(currentId) &&
                !string.IsNullOrWhiteSpace(docId) &&
                currentId == docId)
            {
                return true;
            }

            // Slashes are unified before the suffix test. A document source "ecus/abc.json" then
            // matches a current path ".../data/ecus/abc.json" whichever separator either side
            // used.
            string currentPath = Normalize((_currentDefinitionPath ?? string.Empty).Replace('\\', '/'));
            string docSource = Normalize((d.sourceFile ?? string.Empty).Replace('\\', '/'));

            if (!string.IsNullOrWhiteSpace(currentPath) &&
                !string.IsNullOrWhiteSpace(docSource) &&
                currentPath.EndsWith(docSource))
            {
                return true;
            }

            string currentTitle = Normalize(CurrentEcuTitle());
            string docEcu = Normalize(d.ecuName);

            if (!string.IsNullOrWhiteSpace(currentTitle) && !string.IsNullOrWhiteSpace(docEcu))
            {
                int hits = 0;
                // Tokens are runs of three or more letters or digits. Each occurrence counts, so a
                // token repeated in the document's ECU name adds a hit each time. Matching is by
                // substring, so a token can hit inside a longer word of the current title.
                foreach (Match m in Regex.Matches(docEcu, "[a-z0-9]{3,}"))
                {
                    string token = m.Value;
                    if (IsFaultFindingStopWord(token)) continue;
                    if (currentTitle.Contains(token)) hits++;
                    if (hits >= 3) return true;
                }
            }

            return false;
        }

        private List<WorkshopManualDocument> MatchWorkshopManualDocuments(FaultDef fault)
        {
            // Ensures the index has been attempted before scoring; after the first call this
            // returns at once.
            LoadWorkshopFaultFindingIndex();
            var results = new List<WorkshopManualDocument>();
            if (_workshopFaultFindingIndex == null || _workshopFaultFindingIndex.documents == null) return results;

            // Null fault fields join as empty text. With no fault, only the model name and ECU
            // title are searched.
            string haystack = Normalize((CurrentSelectedModelNameForLicense() ?? string.Empty) + " " + CurrentEcuTitle() + " " + (fault == null ? string.Empty : fault.name + " " + fault.description + " " + fault.details + " " + fault.referenceDetails + " " + fault.guide + " " + fault.section + " " + fault.source));

            var scored = new List<Tuple<int, WorkshopManualDocument>>();
            foreach (WorkshopManualDocument d in _workshopFaultFindingIndex.documents)
            {
                if (d == null) continue;
                int score = ScoreWorkshopManualDocument(d, haystack);
                if (score > 0) scored.Add(Tuple.Create(score, d));
            }

            // Highest score first; ties are ordered by title, ignoring case, with a null title
            // treated as empty.
            foreach (Tuple<int, WorkshopManualDocument> item in scored.OrderByDescending(x => x.Item1).ThenBy(x => x.Item2 == null ? string.Empty : x.Item2.title, StringComparer.OrdinalIgnoreCase))
            {
                results.Add(item.Item2);
            }

            return results;
        }

        /// <summary>
        /// Model keywords add 5 at most once, because the loop stops at the first hit. Each
        /// matching system keyword adds 3 and each matching fault keyword adds 2. For example one
        /// model hit, two system hits and one fault hit give 5+6+2 = 13. A score of 0 drops the
        /// document from the results.
        /// </summary>
        private int ScoreWorkshopManualDocument(WorkshopManualDocument d, string haystack)
        {
            int score = 0;
            if (d.modelKeywords != null && d.modelKeywords.Count > 0)
            {
                foreach (string k in d.modelKeywords)
                {
                    string nk = Normalize(k);
                    if (nk.Length > 0 && haystack.Contains(nk)) { score += 5; break; }
                }
            }
            if (d.systemKeywords != null)
            {
                foreach (string k in d.systemKeywords)
                {
                    string nk = Normalize(k);
                    if (nk.Length > 0 && haystack.Contains(nk)) score += 3;
                }
            }
            if (d.faultKeywords != null)
            {
                foreach (string k in d.faultKeywords)
                {
                    string nk = Normalize(k);
                    if (nk.Length > 0 && haystack.Contains(nk)) score += 2;
                }
            }
            return score;
        }

        private void LoadWorkshopFaultFindingIndex()
        {
            if (_workshopFaultFindingIndexLoaded) return;
            // The flag is set before the file is read, so a missing file or a failed parse is
            // logged once and not retried for the life of the form.
            _workshopFaultFindingIndexLoaded = true;
            try
            {
                // The index sits at <data dir>/WorkshopManuals/workshop-fault-finding-index.json.
                // LocateDataDir is used only when no data directory is set.
                string baseDataDir = _dataDir ?? LocateDataDir();
                string path = Path.Combine(baseDataDir, "WorkshopManuals", "workshop-fault-finding-index.json");
                if (!File.Exists(path))
                {
                    AppendLog("Workshop manual Fault Finding index not found: " + path);
                    return;
                }
                string json = File.ReadAllText(path);
                _workshopFaultFindingIndex = _json.Deserialize<WorkshopFaultFindingIndex>(json);
                // A null result from the deserializer is logged as zero documents instead of
                // failing.
                int count = _workshopFaultFindingIndex == null || _workshopFaultFindingIndex.documents == null ? 0 : _workshopFaultFindingIndex.documents.Count;
                AppendLog("Workshop manual Fault Finding index loaded: " + count + " document reference(s).");
            }
            catch (Exception ex)
            {
                AppendLog("Workshop manual Fault Finding index load error: " + ex.Message);
            }
        }

        /// <summary>
        /// Languages are matched by exact display name, and anything not listed falls back to
        /// English. Some entries are passed through ReleaseUiText before being returned.
        /// </summary>
        private string TextFaultFindingTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return ReleaseUiText("FejlsÃ¸gning");
            if (lang == "Italiano") return "Ricerca guasto";
            if (lang == "Français") return "Recherche de panne";
            if (lang == "Español") return ReleaseUiText("LocalizaciÃƒÂ³n de averÃƒÂ\u00ADas");
            if (lang == "Deutsch") return "Fehlersuche";
            if (IsJapaneseLanguageName(lang)) return ReleaseUiText("Ã¦â€¢â€¦Ã©Å¡Å“Ã¨Â¨ÂºÃ¦â€“Â\u00AD");
            return "Fault Finding";
        }

        private void ShowFaultGuidedExplanationDialog(FaultDef fault, string note)
        {
            if (fault == null) return;

            var lines = new List<string>();
            lines.Add(TextFaultExplanationTitle());
            lines.Add(string.Empty);
            // The shown code falls back from code to id to address, whichever is first non-null.
            lines.Add(TextFaultCodeLabel() + " " + FormatValue(fault.code ?? fault.id ?? fault.address));

            string description = FaultDescriptionForLanguage(fault);
            if (!string.IsNullOrWhiteSpace(description))
                lines.Add(TextFaultDescriptionLabel() + " " + description);

            // Each optional section is added only when its text is non-blank, preceded by a blank
            // separator line and its label.
            string oldRef = BuildFaultOldReferenceText(fault);
            if (!string.IsNullOrWhiteSpace(oldRef))
            {
                lines.Add(string.Empty);
                lines.Add(TextOldReferencesLabel());
                lines.Add(oldRef);
            }

            string guide = BuildFaultBeginnerGuide(fault);
            if (!string.IsNullOrWhiteSpace(guide))
            {
                lines.Add(string.Empty);
                lines.Add(TextGuidedExplanationLabel());
                lines.Add(guide);
            }

            ShowGuidedResultDialog(TextOpenHelp(), string.Join(Environment.NewLine, lines.ToArray()));
            AppendLog("Opened fault explanation: " + FormatValue(fault.code ?? fault.id ?? fault.address));
        }

        /// <summary>
        /// A line may be both a question and a live-value check. For example "Is battery voltage
        /// above 12 V?" gives a Question title, the SHOW LIVE action, the question wording in
        /// Details and the two OK/Not OK choices. At most eight steps are produced. An exception
        /// ends the loop and keeps the steps already built.
        /// </summary>
        private List<FaultFindingStep> BuildFaultLanguageGuidedCheckSteps(FaultDef f)
        {
            var result = new List<FaultFindingStep>();
            try
            {
                foreach (string raw in ExtractFaultLanguageRelevantLines(f))
                {
                    // Lines are passed through ReleaseUiText first, and the classifiers below then
                    // test that result rather than the raw map entry.
                    string line = ReleaseUiText(raw);
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    if (!IsActionableWorkshopCheckLine(line)) continue;
                    if (result.Any(x => string.Equals(Normalize(x.Title), Normalize(line), StringComparison.OrdinalIgnoreCase))) continue;

                    string shortTitle = ShortFaultFindingText(line, 72);
                    bool question = LooksLikeDataCardQuestion(line);
                    string action = IsLiveValueCheckLine(line) ? "SHOW LIVE" : "MANUAL CHECK";
                    string details =
                        question ? "Guided data-card question. Choose OK when the answer/condition matches, or Not OK when it does not: " + line :
                        (action == "SHOW LIVE" ? "Guided live-value check from the selected fault. Open live data and compare this value/status with the real vehicle condition: " + line :
                        "Guided manual workshop check from the selected fault. Verify this item on the vehicle before replacing parts: " + line);

                    result.Add(new FaultFindingStep
                    {
                        Title = (question ? "Question: " : "Workshop check: ") + shortTitle,
                        Action = action,
                        Details = details,
                        Choices = question ? new List<string> { "OK / Yes / condition confirmed", "Not OK / No / condition failed" } : null
                    });

                    if (result.Count >= 8) break;
                }
            }
            catch { }
            return result;
        }

        private IEnumerable<string> ExtractFaultLanguageRelevantLines(FaultDef f)
        {
            var lines = new List<string>();
            try
            {
                if (f == null || _currentDefinition == null || _currentDefinition.faultLanguageMap == null || _currentDefinition.faultLanguageMap.Count == 0)
                    return lines;

                // Language lookup falls back in order: the selected code, then "ing" unless that
                // was already tried, then the first non-empty list in the map's enumeration order.
                string code = SelectedFaultLanguageCode();
                List<string> faultLines = null;
                if (!string.IsNullOrWhiteSpace(code)) _currentDefinition.faultLanguageMap.TryGetValue(code, out faultLines);
                if ((faultLines == null || faultLines.Count == 0) && !string.Equals(code, "ing", StringComparison.OrdinalIgnoreCase))
                    _currentDefinition.faultLanguageMap.TryGetValue("ing", out faultLines);
                if (faultLines == null || faultLines.Count == 0)
                {
                    if (_currentDefinition.faultLanguageMap.Count > 0)
                        faultLines = _currentDefinition.faultLanguageMap.Values.FirstOrDefault(v => v != null && v.Count > 0);
                }
                if (faultLines == null || faultLines.Count == 0) return lines;

                string description = FaultDescriptionForLanguage(f);
                // Combines the translated and raw description, name, code or id or address, and
                // general text. A map line is kept if it contains this whole combined text, even
                // with no keyword score.
                string selectedEntry = Normalize((description ?? string.Empty) + " " + (f.description ?? string.Empty) + " " + (f.name ?? string.Empty) + " " + Convert.ToString(f.code ?? f.id ?? f.address ?? string.Empty) + " " + (f.general ?? string.Empty));
                var keywords = BuildFaultFindingKeywords(f);

                foreach (string raw in faultLines)
                {
                    string line = CleanText(raw);
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string nl = Normalize(line);

                    // Noise lines are dropped before scoring, so even a keyword-rich noise line
                    // never reaches the list.
                    if (IsInternalFaultLanguageUiNoise(line)) continue;
                    int score = ScoreTextForFaultFinding(line, keywords);
                    if (score > 0 || IsActionableWorkshopCheckLine(line) || (!string.IsNullOrWhiteSpace(selectedEntry) && nl.Contains(selectedEntry)))
                    {
                        lines.Add(line);
                    }
                    // The check runs after adding, so collection stops once 48 lines are kept.
                    if (lines.Count >= 48) break;
                }
            }
            catch { }
            return lines;
        }

        /// <summary>
        /// The question mark is tested on the cleaned text before normalizing. The opening words
        /// include a trailing space, so "isolate the fuse" does not count as a question while "is
        /// the fuse intact" does.
        /// </summary>
        private static bool LooksLikeDataCardQuestion(string line)
        {
            string text = CleanText(line);
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (text.Contains("?")) return true;
            string n = Normalize(text);
            return n.StartsWith("is ") || n.StartsWith("are ") || n.StartsWith("does ") || n.StartsWith("do ") || n.StartsWith("has ") || n.StartsWith("have ") ||
                   n.Contains(" yes/no") || n.Contains(" ok/not ok") || n.Contains("choose yes") || n.Contains("choose no") ||
                   n.Contains("correctly activated") || n.Contains("condition matches") || n.Contains("condition confirmed");
        }

        private static bool IsInternalFaultLanguageUiNoise(string line)
        {
            string n = Normalize(line);
            // A blank line counts as noise, which also makes IsActionableWorkshopCheckLine reject
            // it.
            if (string.IsNullOrWhiteSpace(n)) return true;
            string[] blocked = {
                "invalid command", "strings file", "software execution error", "tester", "restart execution",
                "restart ecu software", "no parameter present", "no error present", "configuration file",
                "selected ecu", "connected ecu", "ecu not activated", "error loading", "parameter loading",
                "parameter viewing", "process generation", "select max", "not in memory iso code",
                "original json", "source map", "wsdc32", "sdc", "error in error", "internal error invalid check"
            };
            // Entries match anywhere as substrings, so any line merely containing one of them,
            // such as "sdc", is dropped.
            foreach (string b in blocked) if (n.Contains(b)) return true;
            // The bare words are rejected only as whole lines; "error" inside a longer line is not
            // blocked by this check.
            if (n == "error" || n == "internal error") return true;
            return false;
        }

        private static bool IsActionableWorkshopCheckLine(string line)
        {
            // The noise test runs before the question test, so a noise line ending in "?" is still
            // rejected.
            if (IsInternalFaultLanguageUiNoise(line)) return false;
            string n = Normalize(line);
            if (LooksLikeDataCardQuestion(line)) return true;
            string[] clues = {
                "pin", "connector", "terminal", "wire", "wiring", "harness", "ground", "supply", "voltage", "volt",
                "resistance", "ohm", "sensor", "switch", "relay", "fuse", "actuator", "solenoid", "valve", "pump",
                "pressure", "temperature", "speed", "level", "continuity", "short", "open circuit", "measure",
                "measured", "verify", "inspect", "confirm", "compare", "activate", "activated", "present", "not present",
                "range", "value", "status", "signal"
            };
            // Substring matching means "volt" also covers "voltage", and short clues such as "pin"
            // can match inside longer words.
            foreach (string c in clues) if (n.Contains(c)) return true;
            return false;
        }

        private static bool IsLiveValueCheckLine(string line)
        {
            string n = Normalize(line);
            // "revol" is a stem, so it matches any word that contains it. Lines that pass here
            // become SHOW LIVE steps rather than MANUAL CHECK steps.
            string[] clues = { "voltage", "volt", "temperature", "pressure", "speed", "level", "sensor", "switch", "status", "rpm", "revol", "battery" };
            foreach (string c in clues) if (n.Contains(c)) return true;
            return false;
        }
    }
}
