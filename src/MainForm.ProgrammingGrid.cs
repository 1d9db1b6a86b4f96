/*
 * Fills two grids on the main form from the loaded ECU definition: the programming/coding grid and
 * the guided-procedure grid. It also logs a plan's procedure prompts or forwards them as simulate
 * commands. The programming loader collects actuators and cycles that count as programming/coding
 * procedures and removes duplicates by key in two passes. It prefers preferred-language names,
 * sorts the entries and adds a renamed display copy as each row's Tag. It then appends generated
 * coding-assistant rows whose names are not already shown. The procedure loader merges keyword,
 * fixed, discovered and backend rows by normalized name, resets the active-procedure state and
 * selects the first row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Writes the plan's prompts, possible results and answers to the log as numbered CAPTURE
        /// lines, and writes nothing when HasProcedureSteps reports no steps. Numbering is 1-based,
        /// so the third prompt logs as PROMPT[3]. A null kind logs as "instruction" and other null
        /// fields log as empty text.
        /// </summary>
        private void AppendCaptureProcedureSteps(SafeFunctionPlan plan) {
            if (!HasProcedureSteps(plan)) return;

            List<ProcedurePromptDef> prompts = ProcedurePromptsForPlan(plan);
            AppendLog("CAPTURE ORIGINAL_PROCEDURE_PROMPTS=" + prompts.Count.ToString());
            for (int i = 0; i < prompts.Count; i++) {
                ProcedurePromptDef prompt = prompts[i];
                // CHOICES is appended only when the prompt has at least one choice, joined with
                // "|". For example, choices Yes and No give " CHOICES=Yes|No"; a prompt with no
                // choices gets no CHOICES part at all.
                string choiceText = (prompt.choices != null && prompt.choices.Count > 0)
                    ? " CHOICES=" + string.Join("|", prompt.choices.ToArray())
                    : string.Empty;
                AppendLog("CAPTURE ORIGINAL_PROCEDURE_PROMPT[" + (i + 1).ToString() + "] KIND=" + (prompt.kind ?? "instruction")
                    + " METHOD=" + (prompt.method ?? string.Empty)
                    + " ACTION=" + (prompt.action ?? string.Empty)
                    + " SECTION=" + (prompt.section ?? string.Empty)
                    + " TEXT=" + (prompt.text ?? string.Empty) + choiceText);
            }

            // The results section and the answers section are each skipped completely when their
            // list is null or empty, so a header with a zero count is never logged.
            if (plan.ProcedurePossibleResults != null && plan.ProcedurePossibleResults.Count > 0) {
                AppendLog("CAPTURE PROCEDURE_POSSIBLE_RESULTS=" + plan.ProcedurePossibleResults.Count.ToString());
                for (int i = 0; i < plan.ProcedurePossibleResults.Count; i++) {
                    AppendLog("CAPTURE PROCEDURE_POSSIBLE_RESULT[" + (i + 1).ToString() + "]=" + plan.ProcedurePossibleResults[i]);
                }
            }

            if (plan.ProcedureAnswers != null && plan.ProcedureAnswers.Count > 0) {
                AppendLog("CAPTURE ORIGINAL_PROCEDURE_ANSWERS=" + plan.ProcedureAnswers.Count.ToString());
                for (int i = 0; i < plan.ProcedureAnswers.Count; i++) {
                    AppendLog("CAPTURE ORIGINAL_PROCEDURE_ANSWER[" + (i + 1).ToString() + "]=" + plan.ProcedureAnswers[i]);
                }
            }
        }

        /// <summary>
        /// Sends the same prompt data as numbered simulate commands, but only while
        /// _wsdc32SimulateMode is set. The order differs from the capture log: steps come first,
        /// then answers, then possible results, whereas the log writes results before answers.
        /// Section and choices are left out of the STEP text. A null list is skipped, and an empty
        /// list sends nothing because its loop never runs.
        /// </summary>
        private void SendWsdc32SimulateProcedureSteps(SafeFunctionPlan plan) {
            if (!_wsdc32SimulateMode || !HasProcedureSteps(plan)) return;

            List<ProcedurePromptDef> prompts = ProcedurePromptsForPlan(plan);
            for (int i = 0; i < prompts.Count; i++) {
                ProcedurePromptDef prompt = prompts[i];
                SendWsdc32SimulateCommand("STEP " + (i + 1).ToString() + " " + (prompt.kind ?? "instruction")
                    + " METHOD=" + (prompt.method ?? string.Empty)
                    + " ACTION=" + (prompt.action ?? string.Empty)
                    + " " + (prompt.text ?? string.Empty));
            }

            if (plan.ProcedureAnswers != null) {
                for (int i = 0; i < plan.ProcedureAnswers.Count; i++) {
                    SendWsdc32SimulateCommand("ANSWER " + (i + 1).ToString() + " " + plan.ProcedureAnswers[i]);
                }
            }

            if (plan.ProcedurePossibleResults != null) {
                for (int i = 0; i < plan.ProcedurePossibleResults.Count; i++) {
                    SendWsdc32SimulateCommand("POSSIBLE_RESULT " + (i + 1).ToString() + " " + plan.ProcedurePossibleResults[i]);
                }
            }
        }

        /// <summary>
        /// Builds a new ActuatorDef that carries displayName in place of the source name, so the
        /// grid can show the cleaned name without renaming the definition entry. Returns null for a
        /// null source. Fields are assigned one by one, so a field added to ActuatorDef appears in
        /// the copy only if it is added here too.
        /// </summary>
        private static ActuatorDef DisplayActuatorCopy(ActuatorDef source, string displayName) {
            if (source == null) return null;

            ActuatorDef copy = new ActuatorDef();
            copy.name = displayName;
            copy.id = source.id;
            copy.section = source.section;
            copy.type = source.type;
            copy.funz = source.funz;
            copy.general = source.general;
            copy.source = source.source;
            copy.locked = source.locked;
            copy.status = source.status;
            copy.comment = source.comment;
            copy.translations = source.translations;
            copy.outcomes = source.outcomes;
            copy.tier = source.tier;
            copy.safety = source.safety;
            copy.grid_status = source.grid_status;
            copy.module_class = source.module_class;
            copy.selector = source.selector;
            copy.item_index = source.item_index;
            copy.type_byte = source.type_byte;
            copy.entry_format = source.entry_format;
            copy.execution = source.execution;
            // The step list and the prompt list go through the cleaning helpers instead of being
            // assigned. The prompt cleaner receives the source's raw step list, not the cleaned
            // one produced on the line above.
            copy.procedureSteps = CleanProcedureStepList(source.procedureSteps);
            copy.procedurePrompts = CleanProcedurePromptList(source.procedurePrompts, source.procedureSteps);
            copy.procedureMethod = source.procedureMethod;
            copy.procedureMethodSource = source.procedureMethodSource;
            copy.procedureGroup = source.procedureGroup;
            copy.procedureStepOnly = source.procedureStepOnly;
            return copy;
        }

        /// <summary>
        /// Works like DisplayActuatorCopy but for CycleDef, and also carries the cycle's code. Keep
        /// both copy methods in step when fields change, since both kinds of display row are built
        /// from them.
        /// </summary>
        private static CycleDef DisplayCycleCopy(CycleDef source, string displayName) {
            if (source == null) return null;

            CycleDef copy = new CycleDef();
            copy.name = displayName;
            copy.id = source.id;
            copy.code = source.code;
            copy.section = source.section;
            copy.type = source.type;
            copy.funz = source.funz;
            copy.general = source.general;
            copy.source = source.source;
            copy.locked = source.locked;
            copy.status = source.status;
            copy.comment = source.comment;
            copy.translations = source.translations;
            copy.outcomes = source.outcomes;
            copy.tier = source.tier;
            copy.safety = source.safety;
            copy.grid_status = source.grid_status;
            copy.module_class = source.module_class;
            copy.selector = source.selector;
            copy.item_index = source.item_index;
            copy.type_byte = source.type_byte;
            copy.entry_format = source.entry_format;
            copy.execution = source.execution;
            copy.procedureSteps = CleanProcedureStepList(source.procedureSteps);
            copy.procedurePrompts = CleanProcedurePromptList(source.procedurePrompts, source.procedureSteps);
            copy.procedureMethod = source.procedureMethod;
            copy.procedureMethodSource = source.procedureMethodSource;
            copy.procedureGroup = source.procedureGroup;
            copy.procedureStepOnly = source.procedureStepOnly;
            return copy;
        }

        /// <summary>
        /// Chooses the empty-grid message by comparing the selected UI language name exactly. Any
        /// name that matches none of the listed languages, English included, falls back to the
        /// English text on the last line.
        /// </summary>
        private string TextNoProgrammingCodingMapped() {
            string language = SelectedUiLanguage();
            if (language == "Dansk") return "Ingen Programming/Coding-procedurer fundet for denne ECU.";
            if (language == "Italiano") return "Nessuna procedura Programming/Coding trovata per questa ECU.";
            if (language == "Français") return "Aucune procÃ©dure Programming/Coding trouvÃ©e pour cet ECU.";
            if (language == "Español") return "No se encontraron procedimientos Programming/Coding para esta ECU.";
            if (language == "Deutsch") return "Keine Programming/Coding-Prozeduren fÃ¼r dieses SteuergerÃ¤t gefunden.";
            if (IsJapaneseLanguageName(language)) return "Ã£Â\u0081â€œÃ£Â\u0081Â®ECUÃ£Â\u0081Â®Ã£Æ’â€”Ã£Æ’Â\u00ADÃ£â€šÂ°Ã£Æ’Â©Ã£Æ’Å¸Ã£Æ’Â³Ã£â€šÂ°/Ã£â€šÂ³Ã£Æ’Â¼Ã£Æ’â€¡Ã£â€šÂ£Ã£Æ’Â³Ã£â€šÂ°Ã¦â€°â€¹Ã©Â\u00A0â€\u00A0Ã£Â\u0081Å’Ã¨Â¦â€¹Ã£Â\u0081Â¤Ã£Â\u0081â€¹Ã£â€šÅ\u00A0Ã£Â\u0081Â¾Ã£Â\u0081â€ºÃ£â€šâ€œÃ£â‚¬â€š";
            return "No Programming/Coding procedures found for this ECU.";
        }

        /// <summary>
        /// The prompt count takes priority over the step count. A plan with 3 prompts and 5 steps
        /// gives "PRO guided /  prompts: 3". A null plan, or a plan whose two lists are both null
        /// or empty, gives plain "PRO guided".
        /// </summary>
        private string TextProgrammingCodingGuidedLabel(SafeFunctionPlan plan) {
            if (plan == null) return "PRO guided";
            if (plan.ProcedurePrompts != null && plan.ProcedurePrompts.Count > 0) return "PRO guided /  prompts: " + plan.ProcedurePrompts.Count.ToString();
            if (plan.ProcedureSteps != null && plan.ProcedureSteps.Count > 0) return "PRO guided /  steps: " + plan.ProcedureSteps.Count.ToString();
            return "PRO guided";
        }

        /// <summary>
        /// Rebuilds the programming/coding grid for the selected ECU. Each definition row's Tag
        /// holds a display copy whose plan sets the status label and the row style. Generated
        /// assistant rows follow the definition rows.
        /// </summary>
        private void LoadProgrammingCodingRowsFromDefinition() {
            if (_programmingGrid == null) return;

            // The grid is cleared before the all-scan branch, so both paths start from an empty
            // grid.
            _programmingGrid.Rows.Clear();

            if (IsAllScanSelection()) {
                LoadAllObd2ProgrammingRows();
                return;
            }

            List<object> functions = new List<object>();
            HashSet<string> seenFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Actuators come from the actuators list when it has entries, otherwise from
            // activeDiagnoses, otherwise from an empty list. The two lists are never merged, so
            // activeDiagnoses is ignored whenever actuators is non-empty.
            List<ActuatorDef> actuators = (_currentDefinition != null && _currentDefinition.actuators != null && _currentDefinition.actuators.Count > 0)
                ? _currentDefinition.actuators
                : ((_currentDefinition != null && _currentDefinition.activeDiagnoses != null) ? _currentDefinition.activeDiagnoses : new List<ActuatorDef>());

            // Existing real programming/coding entries from the definition first.
            foreach (ActuatorDef actuator in actuators) {
                // Skips nulls, entries that IsRealActuatorCandidate rejects, entries flagged
                // procedureStepOnly, and names that IsUnsafeUserVisibleServiceFunction flags,
                // before the programming/coding check runs.
                if (actuator == null || !IsRealActuatorCandidate(actuator) || actuator.procedureStepOnly || IsUnsafeUserVisibleServiceFunction(actuator.name)) continue;
                if (!IsProgrammingCodingProcedure(actuator)) continue;
                // The "A|" and "C|" prefixes keep actuator and cycle keys apart in this first
                // pass. An actuator and a cycle with the same duplicate key therefore both survive
                // here, while a second actuator with that key does not.
                string key = "A|" + BuildFunctionDuplicateKey(actuator);
                if (seenFunctions.Add(key)) functions.Add(actuator);
            }

            // Cycles are pre-filtered for null, IsRealCycleCandidate and procedureStepOnly before
            // the loop applies the name and programming/coding checks.
            List<CycleDef> cycles = (_currentDefinition != null && _currentDefinition.cycles != null)
                ? _currentDefinition.cycles.Where(c => c != null && IsRealCycleCandidate(c) && !c.procedureStepOnly).ToList()
                : new List<CycleDef>();
            foreach (CycleDef cycle in cycles) {
                if (cycle == null || IsUnsafeUserVisibleServiceFunction(cycle.name) || !IsProgrammingCodingProcedure(cycle)) continue;
                string key = "C|" + BuildFunctionDuplicateKey(cycle);
                if (seenFunctions.Add(key)) functions.Add(cycle);
            }

            // When no definition entry qualifies, the generated coding-assistant rows, or a single
            // placeholder row, are all the grid shows.
            if (functions.Count == 0) {
                LoadGeneratedCodingAssistantRows();
                return;
            }

            // Remove cross-language duplicate action labels from the visible list.
            List<object> preferred = functions.Where(x => {
                ActuatorDef a = x as ActuatorDef;
                CycleDef c = x as CycleDef;
                return a == null ? (c == null || IsPreferredLanguageRow(c.name)) : IsPreferredLanguageRow(a.name);
            }).ToList();

            // If the language filter would remove every entry, the unfiltered list is kept, so the
            // filter alone never empties the grid.
            if (preferred.Count > 0) functions = preferred;
            // This second set holds duplicate keys without the A/C prefix. An actuator and a cycle
            // sharing a key therefore collapse to whichever comes first in the sorted order.
            HashSet<string> shownFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Sorts ascending by language preference score and then by display name, ignoring
            // case. An object of neither type gets score 20 and an empty name.
            IEnumerable<object> orderedDiagnosticOperations = functions
                .OrderBy(x => {
                    ActuatorDef a = x as ActuatorDef;
                    CycleDef c = x as CycleDef;
                    return a == null ? (c == null ? 20 : LanguagePreferenceScore(c.name)) : LanguagePreferenceScore(a.name);
                })
                .ThenBy(x => {
                    ActuatorDef a = x as ActuatorDef;
                    CycleDef c = x as CycleDef;
                    return a == null ? (c == null ? string.Empty : DisplayFunctionName(c.name)) : DisplayFunctionName(a.name);
                }, StringComparer.OrdinalIgnoreCase);
            // Take(500) runs before the second duplicate check, so skipped duplicates still count
            // toward the 500 entries considered.
            foreach (object obj in orderedDiagnosticOperations.Take(500)) {
                ActuatorDef actuator = obj as ActuatorDef;
                if (actuator != null) {
                    string visibleName = DisplayFunctionName(actuator.name);
                    string dedupe = BuildFunctionDuplicateKey(actuator);
                    // An entry whose duplicate key is empty or whitespace is never treated as a
                    // duplicate and is always shown.
                    if (!string.IsNullOrWhiteSpace(dedupe) && !shownFunctions.Add(dedupe)) continue;
                    ActuatorDef display = DisplayActuatorCopy(actuator, visibleName);
                    // The marking is applied to the copy before BuildSafeFunctionPlan, so the
                    // plan, the status column and the row style all see the marked entry.
                    MarkProgrammingCodingProcedure(display);
                    SafeFunctionPlan plan = BuildSafeFunctionPlan(display);
                    int row = _programmingGrid.Rows.Add(new object[] { visibleName, TextProgrammingCodingProcedureFamily(visibleName), SafeFunctionStatusLabel(plan), TextProgrammingCodingGuidedLabel(plan) });
                    // Checks that the index returned by Rows.Add is in range before the row is
                    // indexed for Tag and styling.
                    if (row >= 0 && row < _programmingGrid.Rows.Count) {
                        _programmingGrid.Rows[row].Tag = display;
                        ApplySafeFunctionRowStyle(_programmingGrid.Rows[row], plan);
                    }
                }
                else {
                    CycleDef cycle = obj as CycleDef;
                    if (cycle == null) continue;
                    // Same path as the actuator branch, using the cycle display copy.
                    string visibleName = DisplayFunctionName(cycle.name);
                    string dedupe = BuildFunctionDuplicateKey(cycle);
                    if (!string.IsNullOrWhiteSpace(dedupe) && !shownFunctions.Add(dedupe)) continue;
                    CycleDef display = DisplayCycleCopy(cycle, visibleName);
                    MarkProgrammingCodingProcedure(display);
                    SafeFunctionPlan plan = BuildSafeFunctionPlan(display);
                    int row = _programmingGrid.Rows.Add(new object[] { visibleName, TextProgrammingCodingProcedureFamily(visibleName), SafeFunctionStatusLabel(plan), TextProgrammingCodingGuidedLabel(plan) });
                    if (row >= 0 && row < _programmingGrid.Rows.Count) {
                        _programmingGrid.Rows[row].Tag = display;
                        ApplySafeFunctionRowStyle(_programmingGrid.Rows[row], plan);
                    }
                }
            }

            // Runs after the definition rows exist so that assistant rows whose names match a
            // shown row are skipped.
            AddGeneratedCodingAssistantRowsIfMissing();
        }

        /// <summary>
        /// Replaces the grid contents with generated assistant rows only. When none are produced,
        /// it adds one row with no Tag that shows the localized no-procedures message and the
        /// locked status.
        /// </summary>
        private void LoadGeneratedCodingAssistantRows() {
            if (_programmingGrid == null) return;
            _programmingGrid.Rows.Clear();
            AddGeneratedCodingAssistantRowsIfMissing();
            if (_programmingGrid.Rows.Count == 0) {
                _programmingGrid.Rows.Add(new object[] { TextNoProgrammingCodingMapped(), "PRO", TextLockedShort(), "Configuration / Coding Assistant / Variant Backup / Coding Vault" });
            }
        }

        /// <summary>
        /// Gathers the normalized column-0 names of the rows already present, skipping the new-row
        /// placeholder, and adds each generated item only when its name is new. The same set also
        /// stops two generated items with one normalized name from both being added.
        /// </summary>
        private void AddGeneratedCodingAssistantRowsIfMissing() {
            if (_programmingGrid == null) return;
            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in _programmingGrid.Rows) {
                if (row == null || row.IsNewRow) continue;
                existing.Add(Normalize(Convert.ToString(row.Cells[0].Value)));
            }

            foreach (GuidedProcedureUiRow item in BuildCodingAssistantRowsForCurrentEcu()) {
                if (!existing.Add(Normalize(item.Name))) continue;
                // The license column ignores the item's own License value and shows "PRO" or "PRO
                // locked" depending on HasProgrammingCodingProAccess. Column 3 receives the item's
                // Detail.
                string licenseText = HasProgrammingCodingProAccess() ? "PRO" : "PRO locked";
                int rowIndex = _programmingGrid.Rows.Add(new object[] { item.Name, item.Category, licenseText, item.Detail });
                if (rowIndex < 0 || rowIndex >= _programmingGrid.Rows.Count) continue;
                // These rows carry the GuidedProcedureUiRow as Tag, while definition rows carry an
                // ActuatorDef or CycleDef copy, so code that reads the Tag must handle both kinds.
                _programmingGrid.Rows[rowIndex].Tag = item;
                // Dm picks between the light and dark variants of a color. Here green means PRO
                // access and red means locked.
                _programmingGrid.Rows[rowIndex].Cells[2].Style.ForeColor = HasProgrammingCodingProAccess() ? Dm(Color.ForestGreen, DarkVerifiedGreen) : Dm(Color.Firebrick, DarkLockedRed);
                _programmingGrid.Rows[rowIndex].Cells[0].Style.ForeColor = Dm(Color.Black, DarkText);
            }
        }

        /// <summary>
        /// Decides whether the current ECU is a transmission unit by substring matches on its
        /// normalized title, and returns false for a blank title. Short tokens such as "f1", "ncr"
        /// and "gear" match anywhere in the title, even inside longer words. Tokens like "gearbox",
        /// "cambiocorsa" and "boite de vitesses" already contain a shorter listed token.
        /// </summary>
        private bool IsTransmissionOrTcuEcu() {
            string title = Normalize(CurrentEcuTitle());
            if (string.IsNullOrWhiteSpace(title)) return false;
            return title.Contains("tcu") || title.Contains("transmission") || title.Contains("gearbox") || title.Contains("clutch") || title.Contains("cambio") || title.Contains("cambiocorsa") || title.Contains("f1") || title.Contains("ncr") || title.Contains("gear") || title.Contains("trasmissione") || title.Contains("boite") || title.Contains("boite de vitesses");
        }

        /// <summary>
        /// Produces the generated coding-assistant rows for the current ECU. When rows are shown,
        /// five fixed rows are always added. A TCU row follows for transmission ECUs, then Mercedes
        /// catalog rows when that brand is active.
        /// </summary>
        private List<GuidedProcedureUiRow> BuildCodingAssistantRowsForCurrentEcu() {
            List<GuidedProcedureUiRow> rows = new List<GuidedProcedureUiRow>();
            string hay = BuildProcedureDiscoveryTextForCurrentEcu();
            bool hasCodingData = CountProcedureTermMatches(hay, new[] { "body", "instrument", "cluster", "cruscotto", "dashboard", "node", "lighting", "radio", "market", "variant", "coding", "configuration" }) > 0;
            // Any loaded definition turns the rows on, so the keyword count only matters when
            // _currentDefinition is null. With no definition and no keyword hit, the result is an
            // empty list.
            bool showCodingRows = hasCodingData || _currentDefinition != null;
            if (!showCodingRows) return rows;

            GuidedProcedureUiRow unified = new GuidedProcedureUiRow();
            unified.Name = "Coding Assistant";
            unified.Category = "Coding Assistant";
            unified.License = "PRO";
            unified.Detail = "Read current coding/variant data first, then allow PRO write only after backup and confirmation.";
            unified.Source = "Coding Assistant / selected ECU discovery";
            // The step text embeds CurrentEcuTitle() when the row is built, so it shows the ECU
            // selected at load time, not a later selection.
            unified.Steps = new List<string> { "Detected ECU: " + CurrentEcuTitle(), "Current coding/variant data is shown read-only before write.", "Available helpers where supported: US -> EU, EU -> US, rear light configuration, radio region, market viewer, DRL, warning buzzer, language/units.", "Backup will be created before coding.", "Write/coding requires PRO license and confirmation." };
            rows.Add(unified);

            GuidedProcedureUiRow market = new GuidedProcedureUiRow();
            market.Name = "Market Conversion Assistant";
            market.Category = "Region Coding";
            market.License = "PRO";
            market.Detail = "US/EU market helper where supported by selected ECU mapping.";
            market.Source = "Market/region keyword discovery";
            market.Steps = new List<string> { "Detected ECU: " + CurrentEcuTitle(), "Read current market and variant coding first.", "Create backup in Backups before any write.", "Compare current vs requested market settings.", "Continue only with stable 13.8-14.4V power and PRO license." };
            rows.Add(market);

            GuidedProcedureUiRow viewer = new GuidedProcedureUiRow();
            viewer.Name = "Raw Coding / Variant Data";
            viewer.Category = "Read-only";
            viewer.License = "PRO";
            viewer.Detail = "Show current coding bytes and decoded values before any coding operation.";
            viewer.Source = "Variant/coding read-only viewer";
            viewer.Steps = new List<string> { "Raw Coding / Variant Data", "Current coding: read-only until PRO write confirmation.", "Decoded values: Market, lighting, radio region, units, warning options where supported.", "Buttons: Backup, Compare, Export, Decode.", "Writing remains locked behind PRO and confirmation." };
            rows.Add(viewer);

            GuidedProcedureUiRow software = new GuidedProcedureUiRow();
            software.Name = "Flash/Backup/Restore ECU Software";
            software.Category = "Flash Backup/Restore - Software";
            software.License = "PRO";
            software.Detail = "Software flash workflow for ECU/TCU program/calibration files. Backup prepares a guarded software snapshot/package record first; Restore/Flash opens existing software flash files. Real write/flash remains live vehicle communication only.";
            software.Source = "BUILD314 1:1 unified Software flash/backup/restore workflow";
            software.Steps = new List<string> { "Confirm selected brand, model, ECU, VIN/job card and customer before software backup/restore/flash.", "Choose Backup to create the current software backup/package record, or choose Restore to open an existing software flash file.", "Backup stores model, ECU, VIN/job, definition metadata, source file information and current snapshot counts.", "Restore/flash opens the selected software file and prepares the guarded live vehicle communication workflow in Real mode.", "Stable workshop power supply 13.8-14.4V required. Do not disconnect VCI, ignition or laptop." };
            rows.Add(software);

            GuidedProcedureUiRow configuration = new GuidedProcedureUiRow();
            configuration.Name = "Flash/Backup/Restore ECU Configuration DATA";
            configuration.Category = "Flash Backup/Restore - ECU Configuration DATA";
            configuration.License = "PRO";
            configuration.Detail = "ECU configuration DATA backup/restore workflow for coding, variant, adaptation, EEPROM/CAL and service configuration data. Backup creates the .kdsdx ECU configuration DATA snapshot first; Restore opens an existing .kdsdx/configuration data file. Real write/restore remains live vehicle communication only.";
            configuration.Source = "BUILD314 1:1 unified ECU Configuration DATA backup/restore workflow";
            configuration.Steps = new List<string> { "Confirm selected brand, model, ECU, VIN/job card and customer before ECU configuration DATA backup/restore.", "Choose Backup to create the current .kdsdx ECU configuration DATA backup, or choose Restore to open an existing .kdsdx/configuration data file.", "Backup stores model, ECU, VIN/job, definition metadata, coding/variant/adaptation snapshot and current snapshot counts.", "Restore opens the selected DATA backup/file and prepares the guarded live vehicle communication workflow in Real mode.", "Stable workshop power supply 13.8-14.4V required. Do not disconnect VCI, ignition or laptop." };
            rows.Add(configuration);

            // The extra TCU data manager row depends on the same title test used by
            // IsTransmissionOrTcuEcu.
            if (IsTransmissionOrTcuEcu()) {
                GuidedProcedureUiRow backup = new GuidedProcedureUiRow();
                backup.Name = "TCU Settings/Data Manager";
                backup.Category = "TCU Backup/Restore";
                backup.License = "PRO";
                backup.Detail = "Backup/restore selected TCU adaptation, clutch, gearbox, and configuration data where supported.";
                backup.Source = "TCU settings/data backup manager";
                backup.Steps = new List<string> { "Confirm selected TCU/Transmission ECU identity shown above before any backup/restore.", "Backup clutch, gearbox, calibration/adaptation, and coding snapshot where supported.", "Restore opens a previous .kdsdx TCU backup and routes write steps through live vehicle communication in Real mode.", "Verify TCU result and save before/after report." };
                rows.Add(backup);
            }

            // Mercedes catalog rows are appended after the fixed rows and go through no name check
            // in this method.
            if (IsMercedesBrandActive()) AddMercedesCatalogCodingRows(rows);
            return rows;
        }

        /// <summary>
        /// Rebuilds the guided-procedure grid and resets all active-procedure state. Unlike the
        /// programming loader, it checks the all-scan case before clearing the grid, so the grid is
        /// not cleared on that path.
        /// </summary>
        private void LoadGuidedProcedureRowsFromDefinition() {
            if (_procedureGrid == null) return;
            if (IsAllScanSelection()) {
                LoadAllObd2ProcedureRows();
                return;
            }
            _procedureGrid.Rows.Clear();
            List<GuidedProcedureUiRow> rows = BuildGuidedProceduresForCurrentEcu();
            // Rows are sorted by name, ignoring case, and capped at 500. A null entry sorts as an
            // empty name.
            List<GuidedProcedureUiRow> orderedProcedureRows = rows
                .OrderBy(x => x == null ? string.Empty : x.Name, StringComparer.OrdinalIgnoreCase)
                .Take(500)
                .ToList();
            foreach (GuidedProcedureUiRow item in orderedProcedureRows) {
                // Each grid row's Tag holds the GuidedProcedureUiRow itself, which holds the steps
                // and detail used once the row is selected.
                int rowIndex = _procedureGrid.Rows.Add(new object[] { item.Name, item.Category });
                if (rowIndex >= 0 && rowIndex < _procedureGrid.Rows.Count) {
                    _procedureGrid.Rows[rowIndex].Tag = item;
                    _procedureGrid.Rows[rowIndex].Cells[0].Style.ForeColor = Dm(Color.Black, DarkText);
                    _procedureGrid.Rows[rowIndex].Cells[0].Style.BackColor = Dm(Color.FromArgb(248, 248, 248), DarkBtnCell);
                }
            }
            // The label reports rows.Count, the count before the 500 cap, so it can exceed the
            // number of grid rows.
            _faultStatusLabel.Text = rows.Count.ToString() + " ECU-specific guided procedure(s) available";
            _selectedGuidedProcedure = null;
            if (_procedureGuideTitleLabel != null) _procedureGuideTitleLabel.Text = TranslateUiRuntimeText("Select an ECU-specific procedure");
            if (_procedureGuideContextLabel != null) _procedureGuideContextLabel.Text = string.Empty;
            // Clears the steps, step index, completed indexes, warning acceptance, last-step flag
            // and restore path, so no state from the previously selected procedure carries into
            // the new list. This must happen before the two refresh calls below.
            _activeProcedureSteps.Clear(); _activeProcedureStepIndex = 0; _completedProcedureStepIndexes.Clear(); _activeProcedureWarningAccepted = false; _activeProcedureLastStepExecuted = false; _selectedProcedureRestorePath = string.Empty;
            RefreshProcedureStepsGrid();
            RefreshProcedureGuideControls();
            // Index 0 is the first grid row, which is the alphabetically first procedure and not
            // necessarily rows[0].
            if (rows.Count > 0) SelectGuidedProcedureRow(0);
        }

        /// <summary>
        /// Assembles the guided procedures for the current ECU, sharing one name set across all
        /// sources. Earlier sources win on name clashes, because later rows are added only when
        /// their normalized name is not already in the set. Each keyword row receives the discovery
        /// text and a list of search terms.
        /// </summary>
        private List<GuidedProcedureUiRow> BuildGuidedProceduresForCurrentEcu() {
            List<GuidedProcedureUiRow> rows = new List<GuidedProcedureUiRow>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string hay = BuildProcedureDiscoveryTextForCurrentEcu();

            AddGuidedProcedure(rows, seen, "Battery replacement / reset guide", "Service", "ECU-based service reset / power reset assistant", hay, "battery replacement", "battery reset", "battery", "service reset", "maintenance reset", "power reset");
            AddGuidedProcedure(rows, seen, "ECU replacement preparation", "Replacement", "ECU identity / variant backup assistant", hay, "replacement", "replace", "ecu replacement", "control unit replacement", "variant", "configuration", "coding", "programming");
            AddGuidedProcedure(rows, seen, "Clutch / gearbox self-learning", "Self-learning", "Discovered from gearbox/F1/clutch data where supported", hay, "clutch", "gearbox", "cambio", "transmission", "f1", "self learning", "self-learning", "learn", "learning");
            AddGuidedProcedure(rows, seen, "Steering angle calibration", "Calibration", "Discovered from steering/stability data where supported", hay, "steering angle", "steering", "yaw", "angle sensor", "stability", "calibration");
            AddGuidedProcedure(rows, seen, "Suspension calibration", "Calibration", "Discovered from suspension/damper/ride-height data where supported", hay, "suspension", "sospension", "bilstein", "damper", "shock", "ride height", "height learning", "damping calibration");
            AddGuidedProcedure(rows, seen, "Service reset / maintenance procedure", "Service", "Discovered from service/maintenance data where supported", hay, "service reset", "maintenance", "oil reset", "inspection", "service interval", "maintenance procedure");
            // Rows added through AddAlwaysEcuProcedure carry fixed step lists. Apart from
            // Flash/Backup/Restore, each depends on its own support check for the current ECU.
            if (IsInstrumentClusterReplacementSupportedForCurrentEcu()) AddAlwaysEcuProcedure(rows, seen, "Instrument Cluster Replacement", "Instrument Cluster Service", "Backup  cluster coding/variant/configuration data and guide donor/replacement cluster restore using  live vehicle communication paths only.", "Instrument cluster replacement workflow", BuildInstrumentClusterReplacementSteps());
            // Flash/Backup/Restore is added with no support check, so every ECU gets this row
            // unless the name is already taken.
            AddAlwaysEcuProcedure(rows, seen, "Flash/Backup/Restore", "Flash Backup/Restore", "ONE selected-ECU workflow: create .kdsdx backup, open/restore previous backup, or prepare flash-data restore through guarded live vehicle communication.", "Unified Flash/Backup/Restore manager", new[] { "Confirm selected brand, model, ECU, VIN/job card and customer before backup/restore.", "Choose Backup to create the current .kdsdx ECU backup, or choose Restore to open an existing .kdsdx/flash file.", "Backup stores model, ECU, VIN/job, definition metadata and current snapshot counts.", "Restore/flash opens the selected backup/file and prepares the guarded live vehicle communication workflow in Real mode.", "Stable workshop power supply 13.8-14.4V required. Do not disconnect VCI or ignition.", "Verify result and save before/after report." });
            if (IsOdometerZeroServiceSupportedForCurrentEcu()) AddAlwaysEcuProcedure(rows, seen, "Odometer Zero Setting", "Instrument Cluster Service", "Instrument cluster service function where supported by this ECU.", "Instrument cluster service data", BuildOdometerZeroServiceSteps());
            if (IsVinEditWriteSupportedForCurrentEcu()) AddAlwaysEcuProcedure(rows, seen, "VIN Edit/Write", "VIN Programming", "Workshop-locked VIN edit/write where supported by ECU data and backend route.", "VIN programming / 803Diag or source-backed write path", BuildVinEditWriteSteps());
            if (IsManualOdometerEditSupportedForCurrentEcu()) AddAlwaysEcuProcedure(rows, seen, "Manual Odometer Edit", "Instrument Cluster Service", "Workshop-locked manual odometer edit when zero-setting is blocked by ECU mileage rules (Porsche/Marelli sub-999 km).", "Instrument cluster manual odometer edit page", BuildManualOdometerEditSteps());

            // Discovered rows are built from the same discovery text and added only when their
            // normalized name is not already in the set.
            foreach (GuidedProcedureUiRow discovered in BuildAutomaticDiscoveredProcedureRows(hay)) {
                string key = Normalize(discovered.Name);
                if (seen.Add(key)) rows.Add(discovered);
            }

            // Backend rows come last among the name-checked sources, so they lose any name clash
            // with the rows above.
            foreach (GuidedProcedureUiRow backendRow in Build803BackendProcedureRows()) {
                string key = Normalize(backendRow.Name);
                if (seen.Add(key)) rows.Add(backendRow);
            }

            // Mercedes catalog rows receive the shared set, so they can be checked against the
            // names already added.
            if (IsMercedesBrandActive()) AddMercedesCatalogProcedureRows(rows, seen);
            return rows;
        }
    }
}
