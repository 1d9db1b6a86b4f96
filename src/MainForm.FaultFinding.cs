/*
 * Runs the main form's fault-finding help: choosing a fault row, gating it on the help licence,
 * opening help files by context id and filling the guided step dialog. The fault held in
 * _selectedFaultHelp is the shared state, and CanOpenSelectedFaultHelp must pass before either the
 * guided dialog or the help-file path is taken. Live parameter rows and actuator or cycle rows of
 * the main grids are scored against keywords drawn from the fault. The best matches are copied
 * into the dialog's own grids, and each copied row is tagged with a candidate object that later
 * maps a click back to its source row. Visible text goes through translation helpers, and WinHelp
 * failures come back as error text rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// The "Fault Finding" button: opens the guided test for the selected fault row, else the
        /// first fault row, under the same licence as the locked caption shows. With no fault row
        /// listed, the definition catalogue is loaded so a row can be selected.
        /// </summary>
        private void OpenFaultFindingCatalogForCurrentSelection()
        {
            // The faults view is shown first, so the grid is visible whether a fault row is found
            // or the catalogue has to be loaded.
            ShowMiddleView("faults");
            DataGridViewRow faultRow = null;
            if (_faultResultsGrid != null)
            {
                DataGridViewRow current = _faultResultsGrid.CurrentRow;
                // The current row is used only when it is tagged as a definition or read fault.
                // Otherwise the first tagged row in grid order is taken, passing over info or
                // placeholder rows.
                faultRow = current != null && (current.Tag is FaultDef || current.Tag is FaultResultItem) ? current
                    : _faultResultsGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r != null && (r.Tag is FaultDef || r.Tag is FaultResultItem));
            }
            if (faultRow == null)
            {
                // With no fault row at all, definitions are loaded and the method stops. The user
                // picks a row and presses the button again.
                LoadDefinitionFaultRows();
                SetStatus(TranslateFaultFindingBlockForUi(IsAllScanSelection()
                    ? "Fault Finding catalogue opened for ALL OBD2 ECUs in selected model. Select a fault row to open the guided test."
                    : "Fault Finding catalogue opened. Select a fault row to open the guided test."));
                AppendLog("Fault Finding catalogue opened: " + CurrentEcuTitle());
                return;
            }
            // Capture must come before the check, because CanOpenSelectedFaultHelp refuses when no
            // fault has been captured.
            CaptureFaultHelpFromRow(faultRow.Index);
            if (!CanOpenSelectedFaultHelp()) return;
            ShowFaultFindingDialog(_selectedFaultHelp);
        }

        /// <summary>
        /// A fault must be captured from the grid, and the help licence (shown by the lock on the
        /// captions) must allow it; otherwise the status says why.
        /// </summary>
        private bool CanOpenSelectedFaultHelp()
        {
            // A missing fault is reported before the licence, so an unlicensed user first learns
            // that a row must be chosen.
            if (_selectedFaultHelp == null)
            {
                SetStatus(TextSelectFaultHelpFirst());
                return false;
            }
            if (!HasHelpAccess())
            {
                SetStatus(TextFaultFindingTitle() + ": " + TextLockedShort());
                // The log records the model name that the licence lookup used, to explain which
                // licence blocked the request.
                AppendLog("Fault Finding blocked - license required: " + CurrentSelectedModelNameForLicense());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens help for the fault captured from the fault grid: the exact ECU help file, else the
        /// generated HTML overview, else a help file the user imports; with none of them, or no
        /// help reference, the built-in guided explanation.
        /// </summary>
        private void OpenSelectedFaultHelp()
        {
            if (!CanOpenSelectedFaultHelp()) return;
            FaultDef fault = _selectedFaultHelp;

            // A blank help id skips every file lookup and goes straight to the guided explanation.
            string helpId = CleanText(fault.help);
            if (!string.IsNullOrWhiteSpace(helpId))
            {
                // The candidate paths are built once and shared by all three attempts. The user is
                // prompted to import only after the exact file and the generated overview have
                // both failed.
                List<string> paths = BuildHelpCandidatePaths();
                if (TryOpenResolvedHelpFile(ResolveHelpFile(paths), helpId)) return;
                if (TryOpenGeneratedHelpOverview(ResolveGeneratedHelpOverview(paths), helpId)) return;
                if (TryOpenResolvedHelpFile(PromptAndImportHelpFile(paths), helpId)) return;
            }
            // Also reached when all three attempts fail, with the same "no help reference" text.
            ShowFaultGuidedExplanationDialog(fault, TextNoHelpReferenceUsingGuide());
        }

        /// <summary>The fault grid's help cell: the same caption for a definition or a read fault.</summary>
        private string FaultHelpActionText(object fault)
        {
            // The caption depends only on the help licence. Without access it gets a lock prefix.
            return HasHelpAccess() ? TextFaultFindingTitle() : "\U0001F512 " + TextFaultFindingTitle();
        }

        /// <summary>
        /// First fault of the current definition (faults, else faultcodes) whose code, id or
        /// address equals the trimmed code, ignoring case; null when none matches.
        /// </summary>
        private FaultDef FindFaultDefinitionByCode(string code)
        {
            string wanted = (code ?? string.Empty).Trim();
            if (wanted.Length == 0 || _currentDefinition == null) return null;
            // faults wins whenever it has entries. faultcodes is used only when faults is null or
            // empty.
            List<FaultDef> faults = _currentDefinition.faults != null && _currentDefinition.faults.Count > 0 ? _currentDefinition.faults : _currentDefinition.faultcodes;
            if (faults == null) return null;
            // The first non-null of code, id and address is formatted and compared ignoring case.
            // Only the search code is trimmed, not the formatted value.
            return faults.FirstOrDefault(f => f != null && string.Equals(FormatValue(f.code ?? f.id ?? f.address), wanted, StringComparison.OrdinalIgnoreCase));
        }

        private static FaultDef BuildFaultDefFromReadFault(FaultResultItem item)
        {
            if (item == null) return null;
            // details is copied into both details and referenceDetails. help is left unset, so a
            // read fault has no help reference of its own.
            return new FaultDef { code = item.code, description = item.description, details = item.details, referenceDetails = item.details, translations = item.translations };
        }

        /// <summary>
        /// Guide text for display: Raw/Source lines are dropped, a leading Guide label is removed
        /// and runs of blank lines collapse to one.
        /// </summary>
        private static string CleanFaultGuideText(string text)
        {
            string clean = CleanText(text);
            if (string.IsNullOrWhiteSpace(clean)) return string.Empty;
            // Multiline, case-insensitive matching empties whole lines that begin with "Raw:" or
            // "Source:". Their line breaks stay, which the blank-line collapse below then absorbs.
            clean = Regex.Replace(clean, @"(?im)^[ \t]*(Raw|Source)[ \t]*:.*$", string.Empty);
            // Removes only the label at the start of a line and keeps the text after it.
            clean = Regex.Replace(clean, @"(?im)^[ \t]*(Guided explanation|Guide)[ \t]*:[ \t]*", string.Empty);
            // Three or more line breaks, with optional whitespace between them, become one blank
            // line. Example: "A\n\n\n\nB" becomes "A", a blank line, then "B".
            clean = Regex.Replace(clean, @"(\r?\n[ \t]*){3,}", Environment.NewLine + Environment.NewLine);
            return clean.Trim();
        }

        /// <summary>
        /// Each keyword of 3 or more characters found in the normalized text adds its length,
        /// capped at 8.
        /// </summary>
        private static int ScoreTextForFaultFinding(string text, List<string> keywords)
        {
            if (keywords == null) return 0;
            string n = Normalize(text);
            if (string.IsNullOrWhiteSpace(n)) return 0;
            int score = 0;
            foreach (string raw in keywords)
            {
                string k = Normalize(raw);
                // Keywords shorter than three characters after normalising are ignored. Matching
                // is by substring, so "volt" also hits "voltage".
                if (k.Length < 3) continue;
                // Each keyword adds at most 8. Example: "coolant" and "temperature" both found
                // score 7 + 8 = 15. A keyword listed twice counts twice.
                if (n.Contains(k)) score += Math.Min(8, k.Length);
            }
            return score;
        }

        /// <summary>
        /// The fixed workshop checklist; step 4 shows live values, step 5 imports actions and step
        /// 6 clears and re-reads. The guided checks drawn from the fault language follow.
        /// </summary>
        private List<FaultFindingStep> BuildFaultFindingSteps(FaultDef fault)
        {
            // Step order matters: the status text in RunFaultFindingImportedActionRow sends the
            // user to step 5 for importing actions.
            List<FaultFindingStep> steps = new List<FaultFindingStep>();
            steps.Add(new FaultFindingStep { Title = "Check battery voltage", Action = "MANUAL CHECK", Details = "Verify battery/support voltage before diagnosis. Use a stable power supply for any diagnostic work, coding, actuator testing, or clearing." });
            steps.Add(new FaultFindingStep { Title = "Check ECU supply and ground", Action = "MANUAL CHECK", Details = "Verify ECU permanent supply, ignition supply and ground path. Compare live supply/voltage values when the ECU exposes them." });
            steps.Add(new FaultFindingStep { Title = "Check connector / pins / wiring", Action = "MANUAL CHECK", Details = BuildFaultFindingWiringHint(fault) });
            steps.Add(new FaultFindingStep { Title = "Check matching live parameter", Action = "SHOW LIVE", Details = "Open live parameters and compare the related sensor/value/status with the real vehicle condition." });
            steps.Add(new FaultFindingStep { Title = "Run matching actuator test if available", Action = "IMPORT ACTIONS", Details = "Import the matching actuator/cycle into this Fault Finding window. Run it here with the normal SDx safety confirmation, without changing the main page." });
            steps.Add(new FaultFindingStep { Title = "Clear fault and re-read ECU memory", Action = "CLEAR + RE-READ", Details = "After the cause is repaired, clear the fault result and read the ECU memory again to confirm the fault does not return." });
            // Guided checks drawn from the fault text always follow the six fixed steps.
            steps.AddRange(BuildFaultLanguageGuidedCheckSteps(fault));
            return steps;
        }

        /// <summary>
        /// OK moves on. Not OK on a data-card question identifies the likely cause; on any other
        /// check the item is to be repaired before clearing and re-reading.
        /// </summary>
        private static string FaultFindingAnswerResult(FaultFindingStep step, bool ok)
        {
            if (ok) return "OK - Continue to the next guided check";
            // A step with answer choices is a data-card question, so Not OK there ends the search
            // instead of asking for a repair.
            if (step != null && step.Choices != null && step.Choices.Count > 0) return "Not OK - likely cause found - Stop here: this answer identifies the likely cause";
            return "Not OK - Repair/verify this item, then clear and re-read ECU memory";
        }

        private string BuildFaultFindingDetailsText(FaultDef fault, FaultFindingStep active, int index, int total)
        {
            List<string> lines = new List<string>();
            if (active != null)
            {
                // Numbers are formatted with the invariant culture, so the step line looks the
                // same in every UI language.
                lines.Add("STEP " + index.ToString(CultureInfo.InvariantCulture) + "/" + total.ToString(CultureInfo.InvariantCulture) + ": " + active.Title);
                lines.Add(active.Action ?? string.Empty);
                lines.Add(string.Empty);
                lines.Add("CHECK THIS STEP");
                AddFaultFindingReadableBullets(lines, active.Details, "- ");
                lines.Add("Confirm OK when this check is correct. Choose Not OK when this step finds the likely cause.");
                if (active.Choices != null && active.Choices.Count > 0)
                {
                    lines.Add(string.Empty);
                    lines.Add("ANSWER CHOICES");
                    foreach (string choice in active.Choices) lines.Add("- " + choice);
                }
                lines.Add(string.Empty);
                lines.Add("RESULT");
                lines.Add("Current result: " + (string.IsNullOrWhiteSpace(active.Result) ? "-" : active.Result));
            }

            // Guide, card and reference sections appear only when non-blank. CONNECTION and ECU /
            // WORKSHOP GUIDE are always present.
            string guide = BuildFaultBeginnerGuide(fault);
            if (!string.IsNullOrWhiteSpace(guide))
            {
                lines.Add(string.Empty);
                lines.Add("FAULT GUIDE");
                AddFaultFindingReadableBullets(lines, guide, "- ");
            }

            lines.Add(string.Empty);
            lines.Add("CONNECTION");
            AddIndentedMultiline(lines, BuildFaultFindingWiringHint(fault), "- ");

            string card = BuildFaultLanguageDiagnosticCard(fault);
            if (!string.IsNullOrWhiteSpace(card))
            {
                lines.Add(string.Empty);
                AddIndentedMultiline(lines, card, string.Empty);
            }

            // The old reference text is shortened before it is shown, so it cannot crowd out the
            // step text.
            string reference = ShortFaultFindingReferenceBlock(BuildFaultOldReferenceText(fault));
            if (!string.IsNullOrWhiteSpace(reference))
            {
                lines.Add(string.Empty);
                lines.Add("FAULT REFERENCE");
                AddIndentedMultiline(lines, reference, string.Empty);
            }

            lines.Add(string.Empty);
            lines.Add("ECU / WORKSHOP GUIDE");
            AddIndentedMultiline(lines, BuildFaultFindingWorkshopReferenceText(fault), string.Empty);
            // The whole block is translated once at the end rather than line by line.
            return TranslateFaultFindingBlockForUi(string.Join(Environment.NewLine, lines.ToArray()));
        }

        /// <summary>
        /// Lists the _paramGrid rows that match the fault (and, for power steps, supply words)
        /// best first, with View, Graph and Show cells as the last three columns.
        /// </summary>
        private void LoadFaultFindingLiveParametersGrid(FaultDef fault, FaultFindingStep step, DataGridView grid)
        {
            if (grid == null) return;
            grid.Rows.Clear();
            grid.Columns.Clear();
            string[] headers = { "Parameter", "Value", "Unit", "View", "Graph", "Show" };
            foreach (string h in headers)
            {
                // View and Graph headers use their button captions, and the others are translated.
                // Parameter fills the width, Value and Unit get 110, and the three action columns
                // get 76.
                int i = grid.Columns.Add(h, h == "View" ? TextViewParameterButton() : h == "Graph" ? TextGraphButton() : TranslateUiRuntimeText(h));
                grid.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
                grid.Columns[i].AutoSizeMode = i == 0 ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None;
                if (i > 0) grid.Columns[i].Width = i < 3 ? 110 : 76;
            }
            // The indexes 3, 4 and 5 must stay in step with the order of the header array.
            MakeNamedColumnButtonLike(grid, "View", 3);
            MakeNamedColumnButtonLike(grid, "Graph", 4);
            MakeNamedColumnButtonLike(grid, "Show", 5);

            List<string> keywords = BuildFaultFindingKeywords(fault);
            string check = Normalize(step == null ? string.Empty : step.Title);
            // Power-related step titles add supply words to the keyword list. Order does not
            // change the score, which is a sum over every keyword.
            if (check.Contains("battery") || check.Contains("supply") || check.Contains("ground"))
            {
                keywords.InsertRange(0, new[] { "vbatt", "supply", "voltage", "battery" });
            }

            List<FaultFindingLiveParamCandidate> candidates = new List<FaultFindingLiveParamCandidate>();
            if (_paramGrid != null)
            {
                foreach (DataGridViewRow row in _paramGrid.Rows)
                {
                    // At least six cells are needed, because the address is read from column 5.
                    if (row == null || row.IsNewRow || row.Cells.Count < 6) continue;
                    string name = CleanText(Convert.ToString(row.Cells[0].Value));
                    int score = ScoreTextForFaultFinding(name, keywords);
                    // A threshold of 4 means a single three-letter keyword hit (score 3) is not
                    // enough, while one hit of four or more letters is.
                    if (score < 4) continue;
                    candidates.Add(new FaultFindingLiveParamCandidate
                    {
                        Name = name,
                        Value = CleanText(Convert.ToString(row.Cells[1].Value)),
                        Unit = CleanText(Convert.ToString(row.Cells[2].Value)),
                        Address = CleanText(Convert.ToString(row.Cells[5].Value)),
                        RowIndex = row.Index,
                        Score = score
                    });
                }
            }

            // With no match, one Info row with empty action cells is shown. It carries no
            // candidate tag, so clicks on it find nothing.
            if (candidates.Count == 0)
            {
                grid.Rows.Add(TranslateUiRuntimeText("Info"), TranslateFaultFindingBlockForUi("No exact involved live parameter matched this specific fault/check step."), string.Empty, string.Empty, string.Empty, string.Empty);
                return;
            }

            // Highest score comes first, and ties keep the source grid's row order.
            foreach (FaultFindingLiveParamCandidate c in candidates.OrderByDescending(x => x.Score).ThenBy(x => x.RowIndex))
            {
                int idx = grid.Rows.Add(c.Name, string.IsNullOrWhiteSpace(c.Value) ? "--" : c.Value, c.Unit,
                    IsParameterRowViewable(c.RowIndex) ? TextViewParameterButton() : string.Empty,
                    IsParameterGraphCellActive(c.RowIndex) ? TextGraphButton() : string.Empty,
                    "Show");
                // The tag lets the View, Graph and Show handlers find the source row through
                // RowIndex.
                if (idx >= 0 && idx < grid.Rows.Count) grid.Rows[idx].Tag = c;
            }
        }

        /// <summary>
        /// Loads the actuator and cycle lists of the ECU (OpenMatchingActionForFaultFinding) and
        /// lists the rows whose text matches the fault, best first, each with its own Run cell.
        /// </summary>
        private void LoadFaultFindingImportedActionsGrid(FaultDef fault, DataGridView grid)
        {
            if (grid == null) return;
            ConfigureFaultFindingActionGridColumns(grid);
            // Both a connected ECU and an unlocked catalogue are required. Otherwise only an Info
            // row is shown.
            if (!_ecuConnected || !_catalogueUnlocked)
            {
                grid.Rows.Add(TranslateUiRuntimeText("Info"), TranslateFaultFindingBlockForUi("Connect ECU first before importing actions/cycles."), string.Empty, string.Empty);
                return;
            }

            // Loads the actuator and cycle lists into the main grids before they are scanned
            // below.
            OpenMatchingActionForFaultFinding(fault);
            List<string> keywords = BuildFaultFindingKeywords(fault);
            List<FaultFindingActionCandidate> candidates = new List<FaultFindingActionCandidate>();
            foreach (DataGridView source in new[] { _actuatorGrid, _cycleGrid })
            {
                if (source == null) continue;
                foreach (DataGridViewRow row in source.Rows)
                {
                    if (row == null || row.IsNewRow || row.Cells.Count < 3) continue;
                    // Only rows tagged with an actuator or cycle definition are scored. Menu and
                    // reference rows without such a tag are skipped.
                    if (!(row.Tag is ActuatorDef) && !(row.Tag is CycleDef)) continue;
                    string name = Convert.ToString(row.Cells[0].Value);
                    string description = Convert.ToString(row.Cells[1].Value);
                    // Name and description are scored together, so a keyword found in either
                    // counts.
                    int score = ScoreTextForFaultFinding(name + " " + description, keywords);
                    if (score < 4) continue;
                    // Source keeps the definition object so the run handler can find the same row
                    // again by reference.
                    candidates.Add(new FaultFindingActionCandidate { Cycle = row.Tag is CycleDef, Name = name, Description = description, License = Convert.ToString(row.Cells[2].Value), Score = score, Source = row.Tag });
                }
            }

            if (candidates.Count == 0)
            {
                grid.Rows.Add(TranslateUiRuntimeText("Info"), TranslateFaultFindingBlockForUi("No matching actuator/cycle command for this fault. ECU menu/reference pages are filtered out."), string.Empty, string.Empty);
                return;
            }

            // The sort is stable, so equal scores keep actuators ahead of cycles as collected.
            foreach (FaultFindingActionCandidate c in candidates.OrderByDescending(x => x.Score))
            {
                int idx = grid.Rows.Add(TranslateUiRuntimeText(c.Cycle ? "Cycle" : "Actuator"), c.Name, c.License, "Run");
                // Rows without a candidate tag, such as the Info rows, are ignored by
                // RunFaultFindingImportedActionRow.
                if (idx >= 0 && idx < grid.Rows.Count) grid.Rows[idx].Tag = c;
            }
        }

        /// <summary>
        /// Puts the lower grid back to its four columns Type, Name, License and Run, whatever the
        /// live view left there.
        /// </summary>
        private void ConfigureFaultFindingActionGridColumns(DataGridView grid)
        {
            if (grid == null) return;
            // Columns are cleared as well as rows, because the same grid may still hold the six
            // live parameter columns.
            grid.Rows.Clear();
            grid.Columns.Clear();
            string[] headers = { TextTypeColumnTitle(), ManualFunctionTranslation("Name", SelectedDisplayLanguageCode()), ManualFunctionTranslation("License", SelectedDisplayLanguageCode()), ManualFunctionTranslation("Run", SelectedDisplayLanguageCode()) };
            int[] widths = { 85, 200, 170, 76 };
            for (int i = 0; i < headers.Length; i++)
            {
                // Column names are fixed as Col0 to Col3, while the headers follow the selected
                // display language.
                int c = grid.Columns.Add("Col" + i.ToString(CultureInfo.InvariantCulture), headers[i]);
                grid.Columns[c].SortMode = DataGridViewColumnSortMode.NotSortable;
                grid.Columns[c].Width = widths[i];
                grid.Columns[c].AutoSizeMode = i == 1 ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None;
            }
            MakeRunColumnButtonLike(grid);
        }

        /// <summary>
        /// Runs an imported actuator or cycle through its row on the Actions page, so the licence,
        /// connection, ALL OBD2 target and operator confirmation apply as there. Rows without a
        /// candidate do nothing.
        /// </summary>
        private void RunFaultFindingImportedActionRow(DataGridView grid, int rowIndex)
        {
            // Out-of-range indexes and rows without a candidate return quietly.
            if (grid == null || rowIndex < 0 || rowIndex >= grid.Rows.Count) return;
            FaultFindingActionCandidate candidate = grid.Rows[rowIndex].Tag as FaultFindingActionCandidate;
            if (candidate == null || candidate.Source == null) return;
            DataGridView source = candidate.Cycle ? _cycleGrid : _actuatorGrid;
            // The row is matched by its tag object, not by index. After the source grid is
            // reloaded the tag objects change, the row is not found, and the user is asked to
            // import again.
            DataGridViewRow row = source == null ? null : source.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r != null && ReferenceEquals(r.Tag, candidate.Source));
            if (row == null)
            {
                SetStatus(TranslateFaultFindingBlockForUi("Select step 5 or click Import Actions to load matching actuators/cycles here."));
                return;
            }
            AppendLog("Fault Finding run: " + candidate.Name);
            // The Actions page's own row handlers do the run, so their checks and confirmation
            // apply unchanged.
            if (candidate.Cycle) RunCycleRowClick(row.Index);
            else RunActuatorRowClick(row.Index);
        }

        private void OpenFaultFindingLiveParameterView(FaultFindingLiveParamCandidate candidate)
        {
            // The candidate's RowIndex points into _paramGrid, not into the dialog's grid.
            if (candidate != null) OpenLiveParameterViewForRow(candidate.RowIndex);
        }

        private void OpenFaultFindingLiveParameterGraph(FaultFindingLiveParamCandidate candidate)
        {
            if (candidate != null) OpenLiveParameterGraphForRows(new List<int> { candidate.RowIndex });
        }

        private static string FormatFaultFindingLiveCandidateResult(FaultFindingLiveParamCandidate c)
        {
            if (c == null) return "Live: --";
            // Example: name "Battery voltage", value "12.4" and unit "V" give "Live: Battery
            // voltage = 12.4 V". A blank value shows "--" and a blank unit is left out.
            return "Live: " + c.Name + " = " + (!string.IsNullOrWhiteSpace(c.Value) ? c.Value : "--") + (!string.IsNullOrWhiteSpace(c.Unit) ? " " + c.Unit : string.Empty);
        }

        /// <summary>
        /// The Windows help viewer ships as %WINDIR%\winhlp32.exe; other systems have none.
        /// </summary>
        private static bool IsWinHelpAvailable()
        {
            try
            {
                // On non-NT platforms the answer is false without touching the file system.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
                string windir = Environment.GetEnvironmentVariable("WINDIR");
                // Also false when WINDIR is unset or blank.
                return !string.IsNullOrWhiteSpace(windir) && File.Exists(Path.Combine(windir, "winhlp32.exe"));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the help file at the numeric context id through user32 WinHelp. On failure error
        /// holds the reason; a system without user32 fails here instead of throwing.
        /// </summary>
        private bool TryOpenHelpContext(string helpFile, string helpId, out string error)
        {
            error = string.Empty;
            uint id;
            // The id must parse as an unsigned integer in the invariant culture, so "1042" passes
            // while "0x412" or a negative value is reported as invalid.
            if (!uint.TryParse(CleanText(helpId), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            {
                error = "Invalid help context id: " + helpId;
                return false;
            }
            try
            {
                // The form's window handle is passed as the owner of the help window.
                if (WinHelp(Handle, helpFile, HELP_CONTEXT, (UIntPtr)id)) return true;
                // The last Win32 error is turned into its system message text.
                error = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                return false;
            }
            catch (DllNotFoundException ex)
            {
                error = ex.Message;
                return false;
            }
            catch (EntryPointNotFoundException ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private string TextWinHelpMissing(string helpFile)
        {
            string lang = SelectedUiLanguage();
            string text;
            // The UI language name must match exactly. Japanese is recognised by the helper, and
            // every other language gets English.
            if (lang == "Dansk") text = "Hjælpefilen blev fundet, men Windows-hjælpeprogrammet (winhlp32.exe) er ikke installeret:";
            else if (lang == "Italiano") text = "Il file guida è stato trovato, ma il visualizzatore della guida di Windows (winhlp32.exe) non è installato:";
            else if (lang == "Français") text = "Le fichier d'aide a été trouvé, mais la visionneuse d'aide Windows (winhlp32.exe) n'est pas installée :";
            else if (lang == "Español") text = "Se encontró el archivo de ayuda, pero el visor de ayuda de Windows (winhlp32.exe) no está instalado:";
            else if (lang == "Deutsch") text = "Die Hilfedatei wurde gefunden, aber der Windows-Hilfeviewer (winhlp32.exe) ist nicht installiert:";
            else if (IsJapaneseLanguageName(lang)) text = "ヘルプファイルは見つかりましたが、Windowsヘルプビューア (winhlp32.exe) がインストールされていません:";
            else text = "The help file was found, but the Windows help viewer (winhlp32.exe) is not installed:";
            return text + Environment.NewLine + helpFile;
        }

        private string TextWinHelpCouldNotOpen(string helpFile, string helpId, string firstError, string exMessage)
        {
            string lang = SelectedUiLanguage();
            string text;
            if (lang == "Dansk") text = "Hjælpefilen kunne ikke åbnes:";
            else if (lang == "Italiano") text = "Impossibile aprire il file guida:";
            else if (lang == "Français") text = "Impossible d'ouvrir le fichier d'aide :";
            else if (lang == "Español") text = "No se pudo abrir el archivo de ayuda:";
            else if (lang == "Deutsch") text = "Die Hilfedatei konnte nicht geöffnet werden:";
            else if (IsJapaneseLanguageName(lang)) text = "ヘルプファイルを開けませんでした:";
            else text = "The help file could not be opened:";
            // The WinHelp error and the exception message each get their own line after the file
            // and the help id.
            return text + Environment.NewLine + helpFile + Environment.NewLine + "Help ID: " + helpId + Environment.NewLine +
                   "WinHelp: " + firstError + Environment.NewLine + exMessage;
        }
    }
}
