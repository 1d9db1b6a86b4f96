/*
 * Fills the ALL OBD2 views of the main form (parameters, fault codes, procedures, actuators,
 * cycles and coding). It walks the targets from GetAllObd2MainDiagnosticTargets, loads each
 * target's definition with TryLoadDefinitionForTarget, and writes a bold ECU group row followed by
 * that ECU's items into the matching grid. Each loader first clears the shared _allObd2RowTargets
 * map, then records for every item row the vehicle, catalog ECU and definition path it came from,
 * so that row can later act in its own ECU context. Outside simulation mode, the fault loader and
 * the single-target rescan send a five-baud init to the definition's slow-init address and read
 * faults through Backend, driving the traffic indicator and the log. Row totals are capped per
 * grid, and most loaders add a placeholder row or fallback content when nothing was loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Rechecks one ECU target. It updates the detected-target set and the fault grid row at
        /// rowIndex, and on success starts a fault read for just that target; an index outside the
        /// grid leaves the grid untouched.
        /// </summary>
        private void RescanAllObd2Target(VehicleItem vehicle, EcuCatalogItem ecu, string defPath, int rowIndex)
        {
            try
            {
                if (vehicle == null || ecu == null)
                {
                    SetStatus("No ECU target selected for rescan.");
                    return;
                }

                EcuDefinition def;
                string path;
                // A target without a loadable definition stops here, before any communication, and
                // the detected-target set is left unchanged.
                if (!TryLoadDefinitionForTarget(vehicle, ecu, out def, out path))
                {
                    SetStatus("No definition available for ECU rescan.");
                    return;
                }

                // Starts as true, so in simulation mode, where no init is sent, the target is
                // always reported as detected.
                bool ok = true;
                // The init address is taken from slowInitAddress. It
                // defaults to 0x10 when there is no j2534 block or no address. ParseUInt falls
                // back to 0x10 as well. The same value is sent to the five-baud init and shown as
                // the address, for example "0x10".
                uint address = def.j2534 == null || def.j2534.slowInitAddress == null ? 0x10u : ParseUInt(def.j2534.slowInitAddress, 0x10u);

                if (!IsSimulationMode())
                {
                    BeginTrafficIndicator("ALL OBD2 ECU rescan: TX init 0x" + address.ToString("X2"));
                    string init = Backend.TryFiveBaud(address);
                    // Either an init reply whose JSON has initOk true or a running Wsdc32 bridge
                    // is enough to count the ECU as answering.
                    ok = JsonBool(init, "initOk") || IsWsdc32BridgeRunning();
                    // The fault read result is only logged and traced here; it does not change ok.
                    // A null path is passed as an empty string.
                    string fault = Backend.ReadFaults(path ?? string.Empty);
                    AppendLog("ALL OBD2 ECU rescan communication check: " + fault);
                    AppendReadProbeExecutionTrace("ALL OBD2 ECU rescan", fault);
                    // The ok flag is handed to the indicator as well as to the message text, so
                    // the indicator's end state matches the no reply / RX ready text.
                    EndTrafficIndicator(!ok ? "ALL OBD2 ECU rescan: no reply 0x" + address.ToString("X2") : "ALL OBD2 ECU rescan: RX ready 0x" + address.ToString("X2"), ok);
                }

                // A target is added to the detected set when it answers and removed when it does
                // not. A target that stops answering therefore drops out of the set instead of
                // keeping an earlier result.
                string key = AllObd2TargetKey(vehicle, ecu);
                if (ok) _allObd2DetectedTargetKeys.Add(key);
                else _allObd2DetectedTargetKeys.Remove(key);

                // Each cell is written only if the row has that many cells, so a grid with fewer
                // columns is filled partly. Example: ok false with address 0x10 gives "No reply",
                // "0x10", the group title and "Rescan".
                if (_faultResultsGrid != null && rowIndex >= 0 && rowIndex < _faultResultsGrid.Rows.Count)
                {
                    DataGridViewRow row = _faultResultsGrid.Rows[rowIndex];
                    if (row.Cells.Count > 0) row.Cells[0].Value = ok ? "Detected" : "No reply";
                    if (row.Cells.Count > 1) row.Cells[1].Value = "0x" + address.ToString("X2");
                    if (row.Cells.Count > 2) row.Cells[2].Value = AllObd2GroupTitle(vehicle, ecu);
                    if (row.Cells.Count > 3) row.Cells[3].Value = "Rescan";
                }

                AppendLog("ALL OBD2 ECU rescan: " + AllObd2GroupTitle(vehicle, ecu) + " / addr=0x" + address.ToString("X2") + " / " + (ok ? "detected" : "no reply"));
                SetStatus("ALL OBD2 ECU rescan " + (ok ? "detected: " : "no reply: ") + DisplayEcuName(ecu));

                // Only a detected target gets the follow-up fault read. It runs through
                // RunMainDiagnosticButtonAction, labelled with the ECU's display name, and covers
                // this one vehicle/ECU pair.
                if (ok)
                {
                    RunMainDiagnosticButtonAction("Read Fault Codes: " + DisplayEcuName(ecu), delegate { ReadFaultResultsForSingleAllObd2Target(vehicle, ecu); });
                }
            }
            catch (Exception ex)
            {
                // Any exception from loading or communication is reported in both the log and the
                // status bar and is not rethrown, so a failed rescan leaves the form usable.
                AppendLog("ALL OBD2 ECU rescan error: " + ex.Message);
                SetStatus("ALL OBD2 ECU rescan error: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the parameter grid from every ALL OBD2 target: one read-only bold group row per
        /// ECU, then its parameters sorted by display name, with placeholder values in the value
        /// columns.
        /// </summary>
        private void LoadAllObd2ParameterDefinitionRows()
        {
            if (_paramGrid == null) return;
            _paramGrid.Rows.Clear();
            _allObd2RowTargets.Clear();

            int ecuCount = 0;
            int paramCount = 0;
            foreach (var target in GetAllObd2MainDiagnosticTargets())
            {
                EcuDefinition def;
                string path;
                if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out def, out path)) continue;
                // Parameters are filtered for the selected language, and a null list counts as
                // empty. An ECU with no parameters left gets no group row and is not counted.
                List<ParameterDef> source = ParametersForSelectedLanguage(def.parameters ?? new List<ParameterDef>()).ToList();
                if (source.Count == 0) continue;

                // The group row's value columns carry the parameter count for this ECU and, in the
                // last position, the catalog ECU id (empty when the ECU item is null).
                int groupRowIndex = _paramGrid.Rows.Add(ParameterGroupRowValues("ECU", AllObd2GroupTitle(target.Item1, target.Item2), source.Count.ToString(), "--", "--", target.Item2 == null ? string.Empty : target.Item2.id));
                if (groupRowIndex >= 0 && groupRowIndex < _paramGrid.Rows.Count) { var groupRow = _paramGrid.Rows[groupRowIndex]; groupRow.ReadOnly = true; groupRow.DefaultCellStyle.BackColor = Dm(Color.FromArgb(235,235,235), DarkZebra); groupRow.DefaultCellStyle.Font = new Font(_paramGrid.Font, FontStyle.Bold); }
                ecuCount++;

                // The duplicate set is created per ECU and compares "name|address" keys ignoring
                // case. A parameter repeated inside one ECU is shown once, but the same parameter
                // under two ECUs appears under both.
                var local = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Null entries sort as empty names and are then skipped by the null/blank check
                // below.
                foreach (ParameterDef p in source.OrderBy(delegate(ParameterDef x) { return DisplayParameterName(x == null ? string.Empty : x.name); }, StringComparer.OrdinalIgnoreCase))
                {
                    if (p == null || string.IsNullOrWhiteSpace(p.name)) continue;
                    string name = DisplayParameterName(p.name);
                    // When a parameter has no address, its id is shown in the address column
                    // instead.
                    string address = FormatValue(p.address ?? p.id);
                    string key = name + "|" + address;
                    if (!local.Add(key)) continue;
                    string unit = ReleaseUiText(p.units ?? string.Empty);
                    int rowIndex = _paramGrid.Rows.Add(ParameterRowValues(name, "--", unit, "--", "--", address, false));
                    if (rowIndex >= 0 && rowIndex < _paramGrid.Rows.Count)
                    {
                        DataGridViewRow row = _paramGrid.Rows[rowIndex];
                        // The same vehicle/ECU/path tuple is stored in the row Tag and in
                        // _allObd2RowTargets, so either lookup finds the row's target.
                        Tuple<VehicleItem, EcuCatalogItem, string> tag = Tuple.Create(target.Item1, target.Item2, path);
                        row.Tag = tag;
                        _allObd2RowTargets[row] = tag;
                        ApplyParameterGraphCell(row);
                    }
                    paramCount++;
                    // The count runs across all ECUs. Reaching 1600 ends this ECU's loop, and the
                    // identical check after it ends the outer loop, so an ECU cut off by the cap
                    // keeps its group row with fewer rows than its header count.
                    if (paramCount >= 1600) break;
                }
                if (paramCount >= 1600) break;
            }
            // With no parameters at all, a single summary row shows how many targets
            // GetAllObd2ScanTargets returns, which is a separate list from the one iterated above.
            if (paramCount == 0) _paramGrid.Rows.Add(ParameterGroupRowValues("ALL OBD2 ECU targets", GetAllObd2ScanTargets().Count.ToString(), "count", "--", "--", "OBD2"));
            if (_faultStatusLabel != null) _faultStatusLabel.Text = "ALL OBD2 parameters: " + ecuCount.ToString() + " ECU(s), " + paramCount.ToString() + " parameter(s)";
        }

        /// <summary>
        /// Lists the ALL OBD2 scan targets without any communication. The fault grid gets one row
        /// per target with the text "Detected", the ECU id, the group title and "Rescan", and the
        /// parameter grid gets a single target-count row.
        /// </summary>
        private void AddAllObd2SummaryRows()
        {
            // The map is cleared but not refilled here; these summary rows carry their target only
            // in their Tag.
            _allObd2RowTargets.Clear();
            List<Tuple<VehicleItem, EcuCatalogItem>> targets = GetAllObd2ScanTargets();

            if (_faultResultsGrid != null)
            {
                ConfigureFaultResultsGridColumns();
                _faultResultsGrid.Rows.Clear();
                foreach (var target in targets)
                {
                    int rowIndex = _faultResultsGrid.Rows.Add(new object[] { "Detected", target.Item2 == null ? string.Empty : target.Item2.id, AllObd2GroupTitle(target.Item1, target.Item2), "Rescan" });
                    // The Tag tuple has the same shape as the one used for item rows, but its path
                    // item is empty because no definition is loaded here.
                    if (rowIndex >= 0 && rowIndex < _faultResultsGrid.Rows.Count) _faultResultsGrid.Rows[rowIndex].Tag = Tuple.Create(target.Item1, target.Item2, string.Empty);
                }
                if (_faultStatusLabel != null) _faultStatusLabel.Text = targets.Count.ToString() + " OBD2 ECU target(s) ready";
            }

            if (_paramGrid != null)
            {
                _paramGrid.Rows.Clear();
                _paramGrid.Rows.Add(ParameterGroupRowValues("ALL OBD2 ECU targets", targets.Count.ToString(), "count", "--", "--", "OBD2"));
            }
        }

        /// <summary>
        /// Builds the "vehicle / ECU" title used on group rows and in logs. Missing names fall back
        /// separately: a null vehicle with ECU "Engine" gives "OBD2 / Engine", and both null gives
        /// "OBD2 / ECU".
        /// </summary>
        private string AllObd2GroupTitle(VehicleItem v, EcuCatalogItem e)
        {
            string vehicle = v == null ? string.Empty : StripModelPlugSuffix(v.name);
            string ecu = e == null ? string.Empty : DisplayEcuName(e);
            if (string.IsNullOrWhiteSpace(vehicle)) vehicle = "OBD2";
            if (string.IsNullOrWhiteSpace(ecu)) ecu = "ECU";
            return vehicle + " / " + ecu;
        }

        /// <summary>
        /// Adds a read-only bold header row for one ECU section and returns its index. It returns
        /// -1 when the grid is null or has no columns. Unfilled cells stay null because the value
        /// array matches the column count.
        /// </summary>
        private int AddAllObd2GroupRow(DataGridView grid, VehicleItem v, EcuCatalogItem e, string section)
        {
            if (grid == null || grid.Columns.Count == 0) return -1;
            object[] values = new object[grid.Columns.Count];
            // The fault grid uses a four-column layout ("ECU", section, title, "Rescan"), while
            // every other grid puts the title first and the section second.
            if (object.ReferenceEquals(grid, _faultResultsGrid))
            {
                values[0] = "ECU";
                if (grid.Columns.Count > 1) values[1] = section ?? string.Empty;
                if (grid.Columns.Count > 2) values[2] = AllObd2GroupTitle(v, e);
                if (grid.Columns.Count > 3) values[3] = "Rescan";
            }
            else
            {
                values[0] = AllObd2GroupTitle(v, e);
                if (grid.Columns.Count > 1) values[1] = section ?? string.Empty;
            }

            int idx = grid.Rows.Add(values);
            if (idx >= 0 && idx < grid.Rows.Count)
            {
                DataGridViewRow row = grid.Rows[idx];
                // Only fault grid headers get a vehicle/ECU Tag with an empty path; headers in
                // other grids get a null Tag.
                row.Tag = object.ReferenceEquals(grid, _faultResultsGrid) ? Tuple.Create(v, e, string.Empty) : null;
                row.ReadOnly = true;
                row.DefaultCellStyle.BackColor = Dm(Color.FromArgb(235,235,235), DarkZebra);
                row.DefaultCellStyle.ForeColor = Dm(System.Drawing.Color.Black, DarkText);
                row.DefaultCellStyle.Font = new Font(grid.Font, FontStyle.Bold);
            }
            return idx;
        }


        /// <summary>
        /// Rebuilds the fault grid per ECU: a group header, then, outside simulation, a connection
        /// check and a status row, then the ECU's catalogue fault definitions with duplicates
        /// removed.
        /// </summary>
        private void LoadAllObd2FaultDefinitionRows()
        {
            if (_faultResultsGrid == null) return;
            ConfigureFaultResultsGridColumns();
            _faultResultsGrid.Rows.Clear();
            _allObd2RowTargets.Clear();

            int ecuCount = 0;
            int rows = 0;
            int connectedEcuCount = 0;

            foreach (var target in GetAllObd2MainDiagnosticTargets())
            {
                EcuDefinition def;
                string path;
                if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out def, out path)) continue;

                // Counted as soon as the definition loads, even if the ECU later gives no reply or
                // has no fault definitions.
                ecuCount++;
                AddAllObd2GroupRow(_faultResultsGrid, target.Item1, target.Item2, "Fault Codes");

                bool ecuReady = true;
                if (!IsSimulationMode())
                {
                    uint baud = def.j2534 == null || def.j2534.baud <= 0 ? 9600u : (uint)def.j2534.baud;
                    // Same address rule as the rescan: 0x10 unless the j2534 block supplies a
                    // parsable slowInitAddress.
                    uint addr = def.j2534 == null || def.j2534.slowInitAddress == null ? 0x10u : ParseUInt(def.j2534.slowInitAddress, 0x10u);

                    BeginTrafficIndicator("ALL OBD2 Read Faults: TX init 0x" + addr.ToString("X2"));
                    string init = Backend.TryFiveBaud(addr);
                    // Same readiness rule as the rescan: initOk in the init reply, or a running
                    // Wsdc32 bridge.
                    ecuReady = JsonBool(init, "initOk") || IsWsdc32BridgeRunning();

                    string fault = Backend.ReadFaults(path ?? string.Empty);
                    AppendLog("ALL OBD2 Read Faults communication check: " + fault);
                    AppendReadProbeExecutionTrace("ALL OBD2 Read Faults", fault);
                    EndTrafficIndicator(!ecuReady ? "ALL OBD2 Read Faults: no ECU reply 0x" + addr.ToString("X2") : "ALL OBD2 Read Faults: RX ECU ready 0x" + addr.ToString("X2"), ecuReady);
                    AppendLog("ALL OBD2 Read Faults connect: " + (target.Item1 == null ? string.Empty : target.Item1.name) + " / " + (target.Item2 == null ? string.Empty : DisplayEcuName(target.Item2)) + " / addr=0x" + addr.ToString("X2") + " / " + (!ecuReady ? "no reply" : "ready"));

                    // connectedEcuCount counts only ECUs that passed the readiness check, and the
                    // final status reports it.
                    if (ecuReady) connectedEcuCount++;
                    if (!ecuReady)
                    {
                        // Do not inject a fake OK/SUCCESS description here. If there is no ECU reply,
                        // the scanner must remain explicit that no vehicle response was received.
                        _faultResultsGrid.Rows.Add(new object[] { "No reply", "0x" + addr.ToString("X2"), "ECU did not answer during ALL OBD2 fault scan", TextFaultFindingTitle() });
                        // Skipping here means an ECU that did not answer shows its "No reply" row
                        // but none of its catalogue fault rows.
                        continue;
                    }

                    // The status row after a successful check depends on the bridge state. These
                    // rows have no Tag and no entry in _allObd2RowTargets.
                    if (IsWsdc32BridgeRunning())
                    {
                        _faultResultsGrid.Rows.Add(new object[] { TextWsdc32ForwardArmedShort(), string.Empty, "Vehicle communication armed for this ECU fault memory read", TextFaultFindingTitle() });
                    }
                    else
                    {
                        _faultResultsGrid.Rows.Add(new object[] { TextBackendRequiredShort(), string.Empty, "Vehicle communication required for real fault memory read", TextFaultFindingTitle() });
                    }
                }

                // The faults list is preferred when it has entries. Otherwise faultcodes is used,
                // and if both are missing an empty list is used.
                List<FaultDef> source = (def.faults != null && def.faults.Count > 0)
                    ? def.faults
                    : (def.faultcodes ?? new List<FaultDef>());
                source = VisibleFaultDefinitions(source);
                // An ECU whose visible fault list is empty keeps only its header (and status rows)
                // and adds no catalogue rows.
                if (source == null || source.Count == 0) continue;

                // Per-ECU duplicate check on "code|description", ignoring case.
                HashSet<string> local = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (FaultDef f in source)
                {
                    if (f == null) continue;
                    // The code column falls back from code to id to address, taking the first that
                    // is not null.
                    string code = FormatValue(f.code ?? f.id ?? f.address);
                    string desc = FaultDescriptionForLanguage(f);
                    string key = code + "|" + desc;
                    if (!local.Add(key)) continue;
                    int idx = _faultResultsGrid.Rows.Add(new object[] { TextCatalogue(), code, desc, FaultHelpActionText(f) });
                    if (idx >= 0 && idx < _faultResultsGrid.Rows.Count)
                    {
                        DataGridViewRow row = _faultResultsGrid.Rows[idx];
                        // The row Tag holds the original FaultDef, not a copy, and the map entry
                        // ties the row to this ECU's definition path.
                        row.Tag = f;
                        _allObd2RowTargets[row] = Tuple.Create(target.Item1, target.Item2, path);
                    }
                    // Only catalogue fault rows are counted, not headers or status rows, and
                    // unlike the other loaders this count has no cap.
                    rows++;
                }
            }

            if (rows == 0) _faultResultsGrid.Rows.Add(new object[] { "Ready", string.Empty, "No ALL OBD2 fault-code definitions available", TextFaultFindingTitle() });
            if (_faultStatusLabel != null) _faultStatusLabel.Text = "ALL OBD2 fault scan: " + ecuCount.ToString() + " ECU(s), " + rows.ToString() + " fault code(s)";
            // In simulation mode no ECU is contacted, so the status says definitions were shown
            // instead of reporting a connection count.
            SetStatus(AllScanSelectionLabel() + " Fault Codes grouped by ECU: " + rows.ToString() + " row(s). " + (!IsSimulationMode() ? connectedEcuCount.ToString() + " ECU(s) connected/checked one by one." : "Simulation definitions shown."));
        }

        /// <summary>
        /// BuildGuidedProceduresForCurrentEcu is called once per target while the current vehicle,
        /// ECU, definition and path fields point at that target. The finally block always restores
        /// the saved values, even if an exception escapes.
        /// </summary>
        private void LoadAllObd2ProcedureRows()
        {
            if (_procedureGrid == null) return;
            _procedureGrid.Rows.Clear();
            _allObd2RowTargets.Clear();

            int rows = 0;
            int ecuCount = 0;

            VehicleItem oldVehicle = _currentVehicle;
            EcuCatalogItem oldEcu = _currentCatalogEcu;
            EcuDefinition oldDef = _currentDefinition;
            string oldPath = _currentDefinitionPath;

            try
            {
                foreach (var target in GetAllObd2MainDiagnosticTargets())
                {
                    EcuDefinition targetDef;
                    string targetPath;
                    if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out targetDef, out targetPath)) continue;

                    // These four fields are set together so the procedure builder sees one
                    // consistent target.
                    _currentVehicle = target.Item1;
                    _currentCatalogEcu = target.Item2;
                    _currentDefinition = targetDef;
                    _currentDefinitionPath = targetPath;

                    List<GuidedProcedureUiRow> guided = BuildGuidedProceduresForCurrentEcu();
                    // An ECU without guided procedures gets no header and is not counted.
                    if (guided == null || guided.Count == 0) continue;

                    ecuCount++;
                    AddAllObd2GroupRow(_procedureGrid, target.Item1, target.Item2, "Procedures");

                    // At most 30 procedures per ECU, in name order ignoring case, and 500 rows in
                    // total across all ECUs.
                    foreach (GuidedProcedureUiRow gp in guided.OrderBy(delegate(GuidedProcedureUiRow x) { return x == null ? string.Empty : x.Name; }, StringComparer.OrdinalIgnoreCase).Take(30))
                    {
                        if (gp == null) continue;

                        string displayName = DisplayFunctionName(gp.Name ?? string.Empty);
                        // The display name overwrites Name on the object itself, and that same
                        // object becomes the row Tag, so later reads of the Tag see the display
                        // name.
                        gp.Name = displayName;

                        int idx = _procedureGrid.Rows.Add(new object[] { gp.Name, gp.Category });
                        if (idx >= 0 && idx < _procedureGrid.Rows.Count)
                        {
                            DataGridViewRow row = _procedureGrid.Rows[idx];
                            row.Tag = gp;
                            row.Cells[0].Style.ForeColor = Dm(System.Drawing.Color.Black, DarkText);
                            row.Cells[0].Style.BackColor = Dm(Color.FromArgb(248, 248, 248), DarkBtnCell);
                            _allObd2RowTargets[row] = Tuple.Create(target.Item1, target.Item2, targetPath);
                            rows++;
                        }

                        if (rows >= 500) break;
                    }

                    if (rows >= 500) break;
                }
            }
            finally
            {
                _currentVehicle = oldVehicle;
                _currentCatalogEcu = oldEcu;
                _currentDefinition = oldDef;
                _currentDefinitionPath = oldPath;
            }

            // After a reload, any previously selected procedure and its step progress, warning
            // acceptance and restore path are cleared. The steps grid and guide controls are then
            // redrawn from that empty state.
            _selectedGuidedProcedure = null;

            if (_procedureGuideTitleLabel != null)
                _procedureGuideTitleLabel.Text = TranslateUiRuntimeText("Select an ECU-specific procedure");
            if (_procedureGuideContextLabel != null)
                _procedureGuideContextLabel.Text = string.Empty;

            _activeProcedureSteps.Clear();
            _activeProcedureStepIndex = 0;
            _completedProcedureStepIndexes.Clear();
            _activeProcedureWarningAccepted = false;
            _activeProcedureLastStepExecuted = false;
            _selectedProcedureRestorePath = string.Empty;
            RefreshProcedureStepsGrid();
            RefreshProcedureGuideControls();

            if (_faultStatusLabel != null)
                _faultStatusLabel.Text = "ALL OBD2 procedure groups: " + ecuCount.ToString() + " ECU(s), " + rows.ToString() + " procedure(s)";
            SetStatus("ALL OBD2 Procedures grouped by ECU: " + rows.ToString() + " row(s).");
        }

        /// <summary>
        /// Builds a "vehicle / ECU - " prefix. A missing vehicle name becomes "ALL". An ECU name
        /// longer than 44 characters is cut to its first 41, trailing spaces are trimmed, and "..."
        /// is added; for example, a 50-character name becomes at most 44 characters.
        /// </summary>
        private string AllObd2FunctionPrefix(VehicleItem v, EcuCatalogItem e)
        {
            string vehicle = v == null ? string.Empty : StripModelPlugSuffix(v.name);
            string ecu = e == null ? string.Empty : DisplayEcuName(e);
            if (ecu.Length > 44) ecu = ecu.Substring(0, 41).TrimEnd() + "...";
            return (string.IsNullOrWhiteSpace(vehicle) ? "ALL" : vehicle) + " / " + ecu + " - ";
        }

        private void LoadAllObd2ActuatorRows()
        {
            if (_actuatorGrid == null) return;
            _actuatorGrid.Rows.Clear();
            _allObd2RowTargets.Clear();

            int rows = 0;
            // One set serves all targets, but each key begins with the vehicle and ECU item names,
            // so duplicates are removed within a vehicle/ECU pair rather than across ECUs.
            HashSet<string> localKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var target in GetAllObd2MainDiagnosticTargets())
            {
                EcuDefinition def;
                string path;
                if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out def, out path)) continue;

                // -1 means this ECU's header has not been added yet. The header is added only when
                // the first actuator passes the filter, so ECUs with nothing visible get no
                // header.
                int ecuRows = -1;
                // The actuators list is preferred when it has entries; otherwise activeDiagnoses
                // is used, and if both are missing an empty list is used.
                List<ActuatorDef> source = (def.actuators != null && def.actuators.Count > 0)
                    ? def.actuators
                    : (def.activeDiagnoses ?? new List<ActuatorDef>());

                // Keeps real actuator candidates that are not procedure-step-only, not
                // programming/coding procedures (those are listed by the coding loader), and not
                // named as unsafe user-visible service functions.
                foreach (ActuatorDef a in source.Where(delegate(ActuatorDef x) { return x != null && IsRealActuatorCandidate(x) && !x.procedureStepOnly && !IsProgrammingCodingProcedure(x) && !IsUnsafeUserVisibleServiceFunction(x.name); }))
                {
                    string displayName = DisplayFunctionName(a.name);
                    string key = (target.Item1 == null ? string.Empty : target.Item1.name) + "|" + (target.Item2 == null ? string.Empty : target.Item2.name) + "|" + BuildFunctionDuplicateKey(a);
                    if (!localKeys.Add(key)) continue;

                    // The grid works on a copy carrying the display name. The plan, the comment
                    // and the row Tag all use this copy, not the definition's own object.
                    ActuatorDef display = DisplayActuatorCopy(a, displayName);
                    SafeFunctionPlan plan = BuildSafeFunctionPlan(display);
                    if (ecuRows < 0) ecuRows = AddAllObd2GroupRow(_actuatorGrid, target.Item1, target.Item2, "Actuators / Active Diagnosis");

                    int idx = _actuatorGrid.Rows.Add(new object[] { displayName, BuildFunctionCommentWithMapState(BuildActuatorComment(display), plan), SafeFunctionStatusLabel(plan), "Run" });
                    if (idx >= 0 && idx < _actuatorGrid.Rows.Count)
                    {
                        DataGridViewRow row = _actuatorGrid.Rows[idx];
                        row.Tag = display;
                        _allObd2RowTargets[row] = Tuple.Create(target.Item1, target.Item2, path);
                        ApplySafeFunctionRowStyle(row, plan);
                        rows++;
                    }
                    // 500 is a total across all ECUs. The same check after the inner loop stops
                    // the outer loop as well.
                    if (rows >= 500) break;
                }
                if (rows >= 500) break;
            }

            // With no rows, a single placeholder row shows the no-actuators text and the blocked
            // status.
            if (rows == 0) _actuatorGrid.Rows.Add(new object[] { TextNoActuatorsMapped(), "No ALL OBD2 actuator rows available", TextFunctionBlocked(), "Run" });
            SetStatus("ALL OBD2 Actions loaded: " + rows.ToString() + " row(s). Running a row uses its own Model/ECU context through live vehicle communication.");
        }

        /// <summary>
        /// Lists cycles the same way as actuators: lazy per-ECU header, per-pair duplicate keys,
        /// display copies with a safety plan, and a 500-row total. Cycles come only from
        /// def.cycles, with no fallback list.
        /// </summary>
        private void LoadAllObd2CycleRows()
        {
            if (_cycleGrid == null) return;
            _cycleGrid.Rows.Clear();
            _allObd2RowTargets.Clear();

            int rows = 0;
            HashSet<string> localKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var target in GetAllObd2MainDiagnosticTargets())
            {
                EcuDefinition def;
                string path;
                if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out def, out path)) continue;

                int ecuRows = -1;
                List<CycleDef> source = def.cycles ?? new List<CycleDef>();
                // Applies the same filter as the actuator loader, so programming/coding cycles are
                // left for the coding grid.
                foreach (CycleDef c in source.Where(delegate(CycleDef x) { return x != null && IsRealCycleCandidate(x) && !x.procedureStepOnly && !IsProgrammingCodingProcedure(x) && !IsUnsafeUserVisibleServiceFunction(x.name); }))
                {
                    string displayName = DisplayFunctionName(c.name);
                    string key = (target.Item1 == null ? string.Empty : target.Item1.name) + "|" + (target.Item2 == null ? string.Empty : target.Item2.name) + "|" + BuildFunctionDuplicateKey(c);
                    if (!localKeys.Add(key)) continue;

                    CycleDef display = DisplayCycleCopy(c, displayName);
                    SafeFunctionPlan plan = BuildSafeFunctionPlan(display);
                    if (ecuRows < 0) ecuRows = AddAllObd2GroupRow(_cycleGrid, target.Item1, target.Item2, "Cycles");

                    int idx = _cycleGrid.Rows.Add(new object[] { displayName, BuildFunctionCommentWithMapState(BuildCycleComment(display), plan), SafeFunctionStatusLabel(plan), "Run" });
                    if (idx >= 0 && idx < _cycleGrid.Rows.Count)
                    {
                        DataGridViewRow row = _cycleGrid.Rows[idx];
                        row.Tag = display;
                        _allObd2RowTargets[row] = Tuple.Create(target.Item1, target.Item2, path);
                        ApplySafeFunctionRowStyle(row, plan);
                        rows++;
                    }
                    if (rows >= 500) break;
                }
                if (rows >= 500) break;
            }

            if (rows == 0) _cycleGrid.Rows.Add(new object[] { TextNoCyclesMapped(), "No ALL OBD2 cycle rows available", TextFunctionBlocked(), "Run" });
            SetStatus("ALL OBD2 Cycles loaded: " + rows.ToString() + " row(s). Running a row uses its own Model/ECU context through live vehicle communication.");
        }

        /// <summary>
        /// Lists only the actuators and cycles that are programming/coding procedures, so this grid
        /// contains exactly the items the actuator and cycle loaders exclude. All actuators of an
        /// ECU come before its cycles, and the total is capped at 300 rows.
        /// </summary>
        private void LoadAllObd2ProgrammingRows()
        {
            if (_programmingGrid == null) return;
            _programmingGrid.Rows.Clear();
            _allObd2RowTargets.Clear();

            int rows = 0;
            HashSet<string> localKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var target in GetAllObd2MainDiagnosticTargets())
            {
                EcuDefinition def;
                string path;
                if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out def, out path)) continue;

                int ecuRows = -1;
                List<object> candidates = new List<object>();
                // Uses the same fallback from actuators to activeDiagnoses as the actuator loader.
                List<ActuatorDef> source = (def.actuators != null && def.actuators.Count > 0) ? def.actuators : (def.activeDiagnoses ?? new List<ActuatorDef>());
                candidates.AddRange(source.Where(delegate(ActuatorDef a) { return a != null && IsRealActuatorCandidate(a) && !a.procedureStepOnly && IsProgrammingCodingProcedure(a) && !IsUnsafeUserVisibleServiceFunction(a.name); }).Cast<object>());
                candidates.AddRange((def.cycles ?? new List<CycleDef>()).Where(delegate(CycleDef c) { return c != null && IsRealCycleCandidate(c) && !c.procedureStepOnly && IsProgrammingCodingProcedure(c) && !IsUnsafeUserVisibleServiceFunction(c.name); }).Cast<object>());

                foreach (object raw in candidates)
                {
                    ActuatorDef a = raw as ActuatorDef;
                    CycleDef c = raw as CycleDef;
                    // Each candidate is either an ActuatorDef or a CycleDef, so exactly one of the
                    // two casts is non-null and supplies the name and duplicate key.
                    string originalName = a == null ? (c == null ? string.Empty : c.name) : a.name;
                    string displayName = DisplayFunctionName(originalName);
                    string dupKey = a == null ? (c == null ? displayName : BuildFunctionDuplicateKey(c)) : BuildFunctionDuplicateKey(a);
                    string key = (target.Item1 == null ? string.Empty : target.Item1.name) + "|" + (target.Item2 == null ? string.Empty : target.Item2.name) + "|" + dupKey;
                    if (!localKeys.Add(key)) continue;

                    if (ecuRows < 0) ecuRows = AddAllObd2GroupRow(_programmingGrid, target.Item1, target.Item2, "Coding / Procedures");

                    if (a != null)
                    {
                        ActuatorDef display = DisplayActuatorCopy(a, displayName);
                        // The copy is marked as a programming/coding procedure before the plan is
                        // built, so the plan, the status label and the guided label are all
                        // derived from the marked copy.
                        MarkProgrammingCodingProcedure(display);
                        SafeFunctionPlan plan = BuildSafeFunctionPlan(display);
                        int idx = _programmingGrid.Rows.Add(new object[] { displayName, TextProgrammingCodingProcedureFamily(displayName), SafeFunctionStatusLabel(plan), TextProgrammingCodingGuidedLabel(plan) });
                        if (idx >= 0 && idx < _programmingGrid.Rows.Count)
                        {
                            DataGridViewRow row = _programmingGrid.Rows[idx];
                            row.Tag = display;
                            _allObd2RowTargets[row] = Tuple.Create(target.Item1, target.Item2, path);
                            ApplySafeFunctionRowStyle(row, plan);
                            rows++;
                        }
                    }
                    else if (c != null)
                    {
                        CycleDef display = DisplayCycleCopy(c, displayName);
                        MarkProgrammingCodingProcedure(display);
                        SafeFunctionPlan plan = BuildSafeFunctionPlan(display);
                        int idx = _programmingGrid.Rows.Add(new object[] { displayName, TextProgrammingCodingProcedureFamily(displayName), SafeFunctionStatusLabel(plan), TextProgrammingCodingGuidedLabel(plan) });
                        if (idx >= 0 && idx < _programmingGrid.Rows.Count)
                        {
                            DataGridViewRow row = _programmingGrid.Rows[idx];
                            row.Tag = display;
                            _allObd2RowTargets[row] = Tuple.Create(target.Item1, target.Item2, path);
                            ApplySafeFunctionRowStyle(row, plan);
                            rows++;
                        }
                    }
                    // 300 is a total across all ECUs, checked after every candidate and again
                    // after each ECU.
                    if (rows >= 300) break;
                }
                if (rows >= 300) break;
            }

            if (rows == 0)
            {
                // When no coding rows were found for any target, the grid is handed to the
                // generated coding assistant rows instead of showing a placeholder. The status
                // line still reports zero rows.
                LoadGeneratedCodingAssistantRows();
            }

            SetStatus("ALL OBD2 Coding loaded: " + rows.ToString() + " row(s).");
        }

    }
}
