/*
 * Lets the user pick simulated faults in Simulation Mode and loads them into the main fault
 * results grid, and also handles ALL OBD2 summary info, VIN-based model detection and per-row ECU
 * context. OpenSimulationFaultSelector gets its candidates from BuildSimulationFaultChoices, which
 * reads the current definition or each ALL OBD2 target, removes duplicates and sorts them. It
 * passes the checked rows to ApplySimulationFaultChoices, which rebuilds _faultResultsGrid and
 * fills _allObd2RowTargets. ApplyAllObd2RowContext later reads that map to switch _currentVehicle,
 * _currentCatalogEcu, _currentDefinitionPath and _currentDefinition to the ECU behind a clicked
 * row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using JallaLix;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Shows a modal checklist of candidate faults; outside simulation mode it does nothing.
        /// Any exception while building or showing the dialog ends up in an error message box.
        /// </summary>
        private void OpenSimulationFaultSelector()
        {
            if (!IsSimulationMode()) return;
            try
            {
                List<SimulationFaultChoice> choices = BuildSimulationFaultChoices();
                // An empty candidate list gets an information box instead of an empty dialog.
                if (choices.Count == 0)
                {
                    MessageBox.Show(this, TranslateUiRuntimeText("No fault definitions available for the selected ECU."), TranslateUiRuntimeText("Simulation Faults"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The using chain disposes every control once ShowDialog returns, so the handlers
                // wired below only run while the dialog is open.
                using (Form dlg = new Form())
                using (TableLayoutPanel root = new TableLayoutPanel())
                using (Label lblHelp = new Label())
                using (DataGridView grid = MakeGrid(new[] { TranslateUiRuntimeText("Use"), "ECU", TranslateUiRuntimeText("Code"), TranslateUiRuntimeText("Fault") }))
                using (FlowLayoutPanel buttonsFlow = new FlowLayoutPanel())
                using (Button btnSelectAll = MakeActionButton(TranslateUiRuntimeText("Select All"), 110))
                using (Button btnClear = MakeActionButton(TranslateUiRuntimeText("Clear"), 90))
                using (Button btnSimulate = MakeActionButton(TranslateUiRuntimeText("Simulate Selected"), 155))
                using (Button btnClose = MakeActionButton(TranslateUiRuntimeText("Close"), 90))
                {
                    dlg.Text = TranslateUiRuntimeText("Simulation Faults");
                    // If copying the owner's icon throws, the exception is swallowed and the
                    // dialog opens without it.
                    try { dlg.Icon = Icon; } catch { }
                    dlg.StartPosition = FormStartPosition.CenterParent;
                    dlg.ClientSize = new Size(940, 640);
                    dlg.MinimumSize = new Size(820, 520);

                    root.Dock = DockStyle.Fill;
                    root.RowCount = 3;
                    root.ColumnCount = 1;
                    root.Padding = new Padding(12);
                    // The three rows are a 42 px help line, the grid filling the remaining height,
                    // and a 54 px button strip.
                    root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                    root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                    root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
                    dlg.Controls.Add(root);

                    lblHelp.Text = TranslateUiRuntimeText("Select faults to simulate. This is visible only in Simulation Mode and lets you reproduce realistic fault combinations for the selected ECU or ALL OBD2 ECUs.");
                    lblHelp.Dock = DockStyle.Fill;
                    lblHelp.TextAlign = ContentAlignment.MiddleLeft;
                    root.Controls.Add(lblHelp, 0, 0);

                    grid.Dock = DockStyle.Fill;
                    // Removes the columns MakeGrid created so the four columns below define the
                    // layout; column 0 is the checkbox that every handler reads.
                    grid.Columns.Clear();
                    grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = TranslateUiRuntimeText("Use"), Width = 54, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
                    grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "ECU", Width = 270, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
                    grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = TranslateUiRuntimeText("Code"), Width = 80, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
                    grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = TranslateUiRuntimeText("Fault"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
                    grid.AllowUserToAddRows = false;
                    grid.AllowUserToDeleteRows = false;
                    grid.RowHeadersVisible = false;
                    grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
                    grid.EditMode = DataGridViewEditMode.EditOnEnter;
                    // A group header is inserted each time the vehicle|ECU key changes between
                    // consecutive choices, so the headers follow the order returned by
                    // BuildSimulationFaultChoices.
                    string lastGroupKey = null;
                    foreach (SimulationFaultChoice choice in choices)
                    {
                        // A choice without a catalogue ECU, which happens in single-ECU mode, is
                        // labelled with the currently selected ECU's title.
                        string rowEcu = choice.Ecu == null ? CurrentEcuTitle() : DisplayEcuName(choice.Ecu);
                        if (IsAllScanSelection())
                        {
                            // Key is vehicle name, a pipe, then ECU name, for example
                            // "ModelA|Engine"; a missing part becomes an empty string.
                            string groupKey = (choice.Vehicle == null ? string.Empty : choice.Vehicle.name) + "|" + (choice.Ecu == null ? string.Empty : choice.Ecu.name);
                            if (!string.Equals(groupKey, lastGroupKey, StringComparison.OrdinalIgnoreCase))
                            {
                                // The header row puts the group title in the Fault column and
                                // keeps its Tag null, so the click toggle, Select All, Clear and
                                // Simulate all skip it.
                                int headerIndex = grid.Rows.Add(false, string.Empty, string.Empty, AllObd2GroupTitle(choice.Vehicle, choice.Ecu));
                                if (headerIndex >= 0 && headerIndex < grid.Rows.Count)
                                {
                                    DataGridViewRow headerRow = grid.Rows[headerIndex];
                                    headerRow.ReadOnly = true;
                                    headerRow.Tag = null;
                                    headerRow.DefaultCellStyle.BackColor = Dm(Color.FromArgb(235, 235, 235), DarkZebra);
                                    headerRow.DefaultCellStyle.Font = new Font(grid.Font, FontStyle.Bold);
                                }
                                lastGroupKey = groupKey;
                            }
                        }
                        // The code column falls back from code to id to address, so a fault with
                        // no code but id "P0101" shows "P0101".
                        string code = FormatValue(choice.Fault == null ? string.Empty : (choice.Fault.code ?? choice.Fault.id ?? choice.Fault.address));
                        string desc = FaultDescriptionForLanguage(choice.Fault);
                        int rowIndex = grid.Rows.Add(false, rowEcu, code, desc);
                        // The Tag carries the SimulationFaultChoice; this is how the handlers tell
                        // fault rows from header rows.
                        if (rowIndex >= 0 && rowIndex < grid.Rows.Count) grid.Rows[rowIndex].Tag = choice;
                    }
                    root.Controls.Add(grid, 0, 1);

                    // Single-element array shared by the handlers as a flag. Select All sets it,
                    // and a manual toggle or Clear resets it. Simulate reads it only to pick its
                    // status message.
                    bool[] selectAllMode = new bool[] { false };
                    grid.CellClick += delegate(object sender, DataGridViewCellEventArgs e)
                    {
                        // Reacts only to clicks in the checkbox column of real rows; header clicks
                        // (RowIndex -1) are ignored.
                        if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
                        DataGridViewRow row = grid.Rows[e.RowIndex];
                        if (!(row.Tag is SimulationFaultChoice)) return;
                        bool current = false;
                        // A cell that has never been set may hold null or DBNull; a failed
                        // conversion is caught and treated as unchecked.
                        try { current = Convert.ToBoolean(row.Cells[0].Value); } catch { }
                        row.Cells[0].Value = !current;
                        selectAllMode[0] = false;
                    };

                    buttonsFlow.Dock = DockStyle.Fill;
                    buttonsFlow.FlowDirection = FlowDirection.LeftToRight;
                    buttonsFlow.WrapContents = false;
                    buttonsFlow.Padding = new Padding(0, 8, 0, 0);
                    // With left-to-right flow, Close is added first and so sits leftmost, with
                    // Select All at the right end.
                    buttonsFlow.Controls.Add(btnClose);
                    buttonsFlow.Controls.Add(btnSimulate);
                    buttonsFlow.Controls.Add(btnClear);
                    buttonsFlow.Controls.Add(btnSelectAll);
                    root.Controls.Add(buttonsFlow, 0, 2);

                    btnSelectAll.Click += delegate
                    {
                        selectAllMode[0] = true;
                        foreach (DataGridViewRow row in grid.Rows)
                        {
                            if (row.IsNewRow) continue;
                            if (!(row.Tag is SimulationFaultChoice)) continue;
                            row.Cells[0].Value = true;
                        }
                    };
                    btnClear.Click += delegate
                    {
                        selectAllMode[0] = false;
                        foreach (DataGridViewRow row in grid.Rows)
                        {
                            if (row.IsNewRow) continue;
                            if (!(row.Tag is SimulationFaultChoice)) continue;
                            row.Cells[0].Value = false;
                        }
                        // Clear also empties the main results grid right away, not just the
                        // checkboxes, by applying an empty selection.
                        ApplySimulationFaultChoices(new List<SimulationFaultChoice>());
                    };
                    btnClose.Click += delegate { dlg.Close(); };
                    // Collects checked rows that carry a choice with a non-null Fault, in grid
                    // order, and applies them to the main grid.
                    btnSimulate.Click += delegate
                    {
                        List<SimulationFaultChoice> selected = new List<SimulationFaultChoice>();
                        foreach (DataGridViewRow row in grid.Rows)
                        {
                            if (row == null || row.IsNewRow) continue;
                            bool checkedValue = false;
                            try { checkedValue = Convert.ToBoolean(row.Cells[0].Value); } catch { }
                            SimulationFaultChoice choice = row.Tag as SimulationFaultChoice;
                            if (checkedValue && choice != null && choice.Fault != null) selected.Add(choice);
                        }
                        ApplySimulationFaultChoices(selected);
                        // Each branch shows the faults view. With an empty selection, the status
                        // set by ApplySimulationFaultChoices ("cleared") stays. The Select All
                        // message appears only when the flag is still set and every choice is
                        // selected, for example 12 of 12.
                        if (selected.Count == 0) ShowMiddleView("faults");
                        else if (selectAllMode[0] && selected.Count == choices.Count) { ShowMiddleView("faults"); SetStatus("Simulation Select All loaded into Main Diagnostics: " + selected.Count + " fault(s)."); }
                        else { ShowMiddleView("faults"); SetStatus("Simulation selected faults loaded into Main Diagnostics: " + selected.Count + " fault(s)."); }
                        dlg.Close();
                    };

                    // Modal with this form as owner; the using block disposes the controls after
                    // this call returns.
                    dlg.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Simulation Faults", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// In ALL mode, adds one choice per visible fault of each target whose definition loads;
        /// otherwise it adds one per visible fault of the current definition. In both cases the
        /// faults list is used when non-empty, else faultcodes. Exceptions are swallowed, so a
        /// failure part-way returns what was gathered before it.
        /// </summary>
        private List<SimulationFaultChoice> BuildSimulationFaultChoices()
        {
            List<SimulationFaultChoice> result = new List<SimulationFaultChoice>();
            try
            {
                if (IsAllScanSelection())
                {
                    List<Tuple<VehicleItem, EcuCatalogItem>> targets = GetAllObd2MainDiagnosticTargets();
                    foreach (Tuple<VehicleItem, EcuCatalogItem> target in targets)
                    {
                        EcuDefinition def;
                        string path;
                        // Targets whose definition cannot be loaded are skipped, not reported.
                        if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out def, out path)) continue;
                        List<FaultDef> faults;
                        if (def.faults != null && def.faults.Count > 0) faults = def.faults;
                        else faults = def.faultcodes ?? new List<FaultDef>();
                        // Only faults passing VisibleFaultDefinitions become choices; null entries
                        // are dropped by the Where below.
                        faults = VisibleFaultDefinitions(faults);
                        foreach (FaultDef fault in faults.Where(delegate(FaultDef x) { return x != null; }))
                        {
                            result.Add(new SimulationFaultChoice { Vehicle = target.Item1, Ecu = target.Item2, DefinitionPath = path, Fault = fault });
                        }
                    }
                }
                else
                {
                    List<FaultDef> faults;
                    // With no current definition this falls back to an empty list, and the method
                    // returns no choices.
                    if (_currentDefinition != null && _currentDefinition.faults != null && _currentDefinition.faults.Count > 0) faults = _currentDefinition.faults;
                    else faults = (_currentDefinition == null ? new List<FaultDef>() : _currentDefinition.faultcodes ?? new List<FaultDef>());
                    faults = VisibleFaultDefinitions(faults);
                    foreach (FaultDef fault in faults.Where(delegate(FaultDef x) { return x != null; }))
                    {
                        result.Add(new SimulationFaultChoice { Vehicle = _currentVehicle, Ecu = _currentCatalogEcu, DefinitionPath = _currentDefinitionPath, Fault = fault });
                    }
                }
            }
            catch { }

            // Duplicate removal uses the key vehicle name|ECU id|ECU name|fault key, compared
            // case-insensitively. The fault key is the code, or the normalized description when
            // the code is blank. Two entries "p0101" and "P0101" on the same ECU keep only the
            // first.
            List<SimulationFaultChoice> unique = new List<SimulationFaultChoice>();
            HashSet<string> seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SimulationFaultChoice choice in result)
            {
                if (choice == null || choice.Fault == null) continue;
                string code = FormatValue(choice.Fault.code ?? choice.Fault.id ?? choice.Fault.address);
                string desc = FaultDescriptionForLanguage(choice.Fault);
                string faultKey = string.IsNullOrWhiteSpace(code) ? Normalize(desc) : code;
                string key = (choice.Vehicle == null ? string.Empty : choice.Vehicle.name) + "|" + (choice.Ecu == null ? string.Empty : choice.Ecu.id + "|" + choice.Ecu.name) + "|" + faultKey;
                if (seenKeys.Add(key)) unique.Add(choice);
            }

            // Sorted by displayed ECU name, then by code, both case-insensitive; OrderBy is
            // stable, so ties keep their insertion order.
            return unique
                .OrderBy(delegate(SimulationFaultChoice x) { return x.Ecu == null ? string.Empty : DisplayEcuName(x.Ecu); }, StringComparer.OrdinalIgnoreCase)
                .ThenBy(delegate(SimulationFaultChoice x) { return FormatValue(x.Fault == null ? string.Empty : (x.Fault.code ?? x.Fault.id ?? x.Fault.address)); }, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Rebuilds the main fault grid from the given choices. Columns are reset, and rows and the
        /// row-to-target map are cleared first, so earlier scanned or simulated rows are discarded.
        /// A null or empty list clears the simulation flag, sets the "cleared" status and stops
        /// there.
        /// </summary>
        private void ApplySimulationFaultChoices(List<SimulationFaultChoice> selected)
        {
            ConfigureFaultResultsGridColumns();
            _faultResultsGrid.Rows.Clear();
            _allObd2RowTargets.Clear();
            if (selected == null || selected.Count == 0)
            {
                _simulationFaultsLoadedIntoMainDiagnostics = false;
                if (_faultStatusLabel != null) _faultStatusLabel.Text = "Simulation faults cleared";
                SetStatus("Simulation faults cleared. Select ALL or choose specific faults in the Faults window before using Read Faults in Simulation.");
                return;
            }

            _simulationFaultsLoadedIntoMainDiagnostics = true;
            // Groups by vehicle name|ECU name; GroupBy keeps groups in the order their first
            // member appears in the list.
            IEnumerable<IGrouping<string, SimulationFaultChoice>> groups = selected.GroupBy(delegate(SimulationFaultChoice x)
            {
                return (x.Vehicle == null ? string.Empty : x.Vehicle.name) + "|" + (x.Ecu == null ? string.Empty : x.Ecu.name);
            });

            int count = 0;
            foreach (IGrouping<string, SimulationFaultChoice> group in groups)
            {
                SimulationFaultChoice first = group.First();
                // Group header rows are added only in ALL mode, to match the ALL OBD2 layout of
                // real scan results.
                if (IsAllScanSelection()) AddAllObd2GroupRow(_faultResultsGrid, first.Vehicle, first.Ecu, "Simulated Faults");
                foreach (SimulationFaultChoice choice in group)
                {
                    string code = FormatValue(choice.Fault.code ?? choice.Fault.id ?? choice.Fault.address);
                    string desc = FaultDescriptionForLanguage(choice.Fault);
                    // Row cells: current-fault status text, code (code→id→address), localized
                    // description and the help action text.
                    int faultRowIndex = _faultResultsGrid.Rows.Add(TextFaultCurrent(), code, desc, FaultHelpActionText(choice.Fault));
                    if (faultRowIndex >= 0 && faultRowIndex < _faultResultsGrid.Rows.Count)
                    {
                        DataGridViewRow faultRow = _faultResultsGrid.Rows[faultRowIndex];
                        // The FaultDef is kept on the row so later handling of that row can reach
                        // the fault definition.
                        faultRow.Tag = choice.Fault;
                        // In ALL mode each fault row is mapped to its vehicle, ECU and definition
                        // path, with null stored as empty, so ApplyAllObd2RowContext can switch to
                        // that ECU.
                        if (IsAllScanSelection()) _allObd2RowTargets[faultRow] = Tuple.Create(choice.Vehicle, choice.Ecu, choice.DefinitionPath ?? string.Empty);
                    }
                    // Counts every applied choice, even if the row index check above failed.
                    count++;
                }
            }

            ShowMiddleView("faults");
            if (_faultStatusLabel != null) _faultStatusLabel.Text = count + " simulated fault(s) selected";
            AppendLog("Simulation faults selected: " + count);
            SetStatus("Simulation faults applied: " + count + " fault(s). Open Fault Finding to test guided cards.");
        }
        /// <summary>
        /// Fills the info grid with a summary of the ALL ECU selection; it does nothing when the
        /// info grid does not exist. The plug type is "OBD2" unless all pins are selected, in which
        /// case it is the label for the model's diagnostic pin.
        /// </summary>
        private void ShowAllObd2Info()
        {
            if (_infoGrid == null) return;
            _infoGrid.Rows.Clear();
            bool allPins = IsAllPinSelection();
            int modelPin = GetModelDiagnosticPinNumber(_currentVehicle);
            string plugType = !allPins ? "OBD2" : FormatVehiclePinLabel(modelPin);
            string selectionTitle = AllScanSelectionLabel();
            List<Tuple<VehicleItem, EcuCatalogItem>> scanTargets = GetAllObd2ScanTargets();
            AddInfoRow("vehicle", _currentVehicle == null ? "Selected " + plugType + " model" : _currentVehicle.name);
            AddInfoRow("model_plug_type", plugType);
            AddInfoRow("ecu_selection", selectionTitle);
            AddInfoRow("ecu_count", scanTargets.Count.ToString());
            AddInfoRow("connection", "ALL ECU scan mode - selected model only");
            AddInfoRow("definition", scanTargets.Count.ToString() + " ECU target(s) in selected model");
            if (_faultStatusLabel != null) _faultStatusLabel.Text = selectionTitle + " selected";
            string vin = GetEffectiveVinForFiltering();
            // The VIN branch needs a VIN, a selected vehicle and VIN applicability data for it. It
            // counts release ECUs reachable over OBD2, or over the pin when all pins are selected,
            // and logs that count next to the scan target count. The status line reports the scan
            // target count.
            if (!string.IsNullOrWhiteSpace(vin) && _currentVehicle != null && VehicleHasVinApplicabilityData(_currentVehicle))
            {
                int matched;
                if (!allPins)
                    matched = EnumerateModelReleaseEcus(_currentVehicle).Count(t => EcuAccessIncludesObd2(t.Item1, t.Item2));
                else
                    matched = EnumerateModelReleaseEcus(_currentVehicle).Count(t => EcuAccessIncludesPin(t.Item1, t.Item2));
                LogAllConnectVinFilterSummary(scanTargets.Count, _currentVehicle, matched);
                SetStatus("ALL connect: " + scanTargets.Count + " ECU(s) matched VIN " + vin + ". Connect ECU to scan matched ECUs.");
            }
            else
            {
                SetStatus(selectionTitle + " selected. Connect ECU to scan each ECU in the selected model.");
            }
        }

        private void InsertAllObd2VehicleOption()
        {
        }

        /// <summary>
        /// Puts the VIN detect option at the top of the model combo once. It skips this when there
        /// is no combo, the brand does not support VIN detect, or the option is already listed; any
        /// exception is ignored.
        /// </summary>
        private void InsertVinDetectModelOption()
        {
            if (_modelCombo == null) return;
            try
            {
                string brandKey = BrandContext.Current == null ? string.Empty : BrandContext.Current.Key;
                if (!JalvalixVinDetect.BrandSupportsVinDetect(brandKey, _dataDir)) return;
                // Prevents a second detect option when the combo is repopulated and this method
                // runs again.
                foreach (object o in _modelCombo.Items)
                {
                    VehicleItem vi = o as VehicleItem;
                    if (JalvalixVinDetect.IsDetectOption(vi)) return;
                }

                _modelCombo.Items.Insert(0, JalvalixVinDetect.CreateDetectOption());
            }
            catch { }
        }

        /// <summary>
        /// Resolves a model from a VIN. It takes the VIN from the text box or prompts for one,
        /// matches it against _vehicles, selects the match in the model combo and repopulates the
        /// ECU combo. Every failure path clears the model and ECU selection with a reason tag.
        /// </summary>
        private void HandleVinDetectModelSelection()
        {
            try
            {
                string vin = VinFromTextBoxOrEmpty();
                if (!JalvalixVinDetect.IsPlausibleVin(vin))
                {
                    // The prompt result replaces vin; cancelling clears the selection and stops.
                    if (!ShowAnswerContinueCancelDialog("VIN Detect", "Enter 17-character VIN to detect model (A-HJ-NPR-Z0-9):", "VIN", out vin))
                    {
                        ClearModelEcuSelection("vin-detect-cancel");
                        return;
                    }
                }
                // Re-checked because the prompted value may also be invalid.
                if (!JalvalixVinDetect.IsPlausibleVin(vin))
                {
                    ShowGuidedOkDialog("VIN Detect", "Invalid VIN. Enter exactly 17 valid characters.");
                    ClearModelEcuSelection("vin-detect-invalid");
                    return;
                }

                string brandKey = BrandContext.Current == null ? string.Empty : BrandContext.Current.Key;
                JalvalixVinMatchResult match = JalvalixVinDetect.MatchVehicle(brandKey, _dataDir, _vehicles, vin);
                // The VIN is written back to the text box before the match result is checked, so
                // it stays there even when no model matches.
                SetVinTextBoxValue(vin, true);
                RefreshVinFromDetection();
                if (!match.Success || string.IsNullOrWhiteSpace(match.MatchedModelId))
                {
                    ShowGuidedOkDialog("VIN Detect", match.Message ?? "No model matched.");
                    ClearModelEcuSelection("vin-detect-no-match");
                    return;
                }

                // The match result gives only an id; it is resolved to a catalogue VehicleItem by
                // case-insensitive id.
                VehicleItem matched = null;
                foreach (VehicleItem v in _vehicles)
                {
                    if (v != null && string.Equals(v.id, match.MatchedModelId, StringComparison.OrdinalIgnoreCase)) { matched = v; break; }
                }
                if (matched == null)
                {
                    ShowGuidedOkDialog("VIN Detect", match.Message ?? "Matched model not in catalogue.");
                    ClearModelEcuSelection("vin-detect-missing-model");
                    return;
                }

                // _loadingSelections is raised only around the SelectedIndex change and always
                // reset in finally, even if that change throws.
                _loadingSelections = true;
                try
                {
                    // If the matched vehicle is not in the combo, no index changes, but
                    // _currentVehicle is still set below.
                    for (int i = 0; i < _modelCombo.Items.Count; i++)
                    {
                        VehicleItem vi = _modelCombo.Items[i] as VehicleItem;
                        if (vi != null && string.Equals(vi.id, matched.id, StringComparison.OrdinalIgnoreCase))
                        {
                            _modelCombo.SelectedIndex = i;
                            break;
                        }
                    }
                }
                finally { _loadingSelections = false; }
                _currentVehicle = matched;

                // Must run after _currentVehicle is assigned so the ECU list reflects the detected
                // model.
                PopulateEcuCombo();
                TryResortEcuComboForVin();
                AppendLog("VIN Detect: " + (match.Message ?? vin));
                SetStatus("VIN Detect matched model: " + (match.MatchedModelName ?? matched.name));
            }
            catch (Exception ex)
            {
                AppendLog("VIN Detect error: " + ex.Message);
                ShowGuidedOkDialog("VIN Detect", "VIN Detect failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Switches the current vehicle, ECU and definition path to the target mapped for a grid
        /// row. The definition is reloaded only when the path is non-blank and the file exists.
        /// Otherwise the previously loaded definition stays and decides the return value, which is
        /// true whenever a definition is loaded.
        /// </summary>
        private bool ApplyAllObd2RowContext(DataGridViewRow row)
        {
            try
            {
                Tuple<VehicleItem, EcuCatalogItem, string> target;
                // Rows that are null or not in the map, such as header rows, change nothing and
                // return false.
                if (row == null || !_allObd2RowTargets.TryGetValue(row, out target) || target == null) return false;
                _currentVehicle = target.Item1;
                _currentCatalogEcu = target.Item2;
                _currentDefinitionPath = target.Item3 ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(_currentDefinitionPath) && File.Exists(_currentDefinitionPath))
                {
                    _currentDefinition = DeserializeDataFile<EcuDefinition>(_currentDefinitionPath);
                }
                AppendLog("ALL OBD2 active ECU context: " + (_currentVehicle == null ? string.Empty : _currentVehicle.name) + " / " + (_currentCatalogEcu == null ? string.Empty : _currentCatalogEcu.name));
                return _currentDefinition != null;
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as false, leaving any fields already assigned
                // above as they are.
                AppendLog("ALL OBD2 context error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Handles a click on column 3 of a row whose Tag is a vehicle/ECU/path tuple and whose
        /// cell reads "Rescan" or "Scan" (any case). Rows tagged with a FaultDef, like those from
        /// ApplySimulationFaultChoices, return false. True means the click was consumed, including
        /// after a logged exception.
        /// </summary>
        private bool HandleAllObd2FaultGridRescanClick(int rowIndex, int columnIndex)
        {
            try
            {
                if (_faultResultsGrid == null || rowIndex < 0 || rowIndex >= _faultResultsGrid.Rows.Count) return false;
                if (columnIndex != 3) return false;
                Tuple<VehicleItem, EcuCatalogItem, string> target = _faultResultsGrid.Rows[rowIndex].Tag as Tuple<VehicleItem, EcuCatalogItem, string>;
                if (target == null) return false;
                string actionText = Convert.ToString(_faultResultsGrid.Rows[rowIndex].Cells[3].Value) ?? string.Empty;
                if (!string.Equals(actionText, "Rescan", StringComparison.OrdinalIgnoreCase) && !string.Equals(actionText, "Scan", StringComparison.OrdinalIgnoreCase)) return false;

                RescanAllObd2Target(target.Item1, target.Item2, target.Item3, rowIndex);
                return true;
            }
            catch (Exception ex)
            {
                AppendLog("ALL OBD2 ECU rescan click error: " + ex.Message);
                return true;
            }
        }
    }
}
