/*
 * Connects a J2534 interface to one ECU using an already built SDx communication plan, then reads
 * that ECU's parameter values into the parameter grid and keeps per-parameter minimum and maximum
 * values. The connect path runs in a fixed order: open the DLL, open the ISO/KWP channel at the
 * plan's baud, then do a five-baud init. `_vciConnected`, `_ecuConnected` and the catalogue lock
 * follow the result of each step, and every failed step closes the interface again. Reading takes
 * the JSON from `Backend.ReadLiveData`, merges it into `_paramGrid` by display name, passes it to
 * live recording, and scans it for a VIN. The grid's columns are used as 0 name, 1 value, 2 unit
 * or type, 3 min, 4 max, 5 address and 7 the Graph/View checkbox.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;
using System.Globalization;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        // Real-world mapped ECU init. This connects only with the SDx plan already built from .session + .per2.
        // No VIN-list fallback, no VIN-generated addressword, no classic ISO2-only startHex path.
        private void ConnectSdxNetMappedRealWorld(JDeviceInfo d, App.SdxNetConnectPlan plan)
        {
            // This guard runs before any backend call, so a plan with `TxAllowed` false never
            // opens the DLL. Both flags are cleared so the connection lights show disconnected.
            if (d == null || plan == null || !plan.TxAllowed)
            {
                _vciConnected = false; _ecuConnected = false; UpdateConnectionLights();
                SetStatus("SDx mapped connect blocked: no valid mapped communication plan."); AppendLog("SDx Part2: blocked before OpenDll because mapped plan was not ready.");
                return;
            }

            uint mappedBaud = (uint)plan.Baudrate;
            // Only the low byte is kept because the init takes a single address byte. For example,
            // an `Addressword` of 0x133 becomes 0x33, and that masked value is what gets logged,
            // sent and shown.
            uint mappedAddressWord = (uint)(plan.Addressword & 0xFF);
            AppendLog("SDx Part2 real-world activation started: " + d.name);
            AppendLog("SDx mapped protocol: " + (plan.ProtocolText ?? "<unknown>"));
            AppendLog("SDx mapped baud: " + plan.Baudrate + " (stored value, no coercion)");
            AppendLog("SDx mapped addressword: 0x" + mappedAddressWord.ToString("X2") + " (stored value, no classic ISO2 reuse)");
            AppendLog("SDx mapped testerAdr: 0x" + (plan.TesterAdr & 0xFF).ToString("X2"));
            AppendLog("SDx mapped keyport: " + plan.Keyport);
            AppendLog("SDx mapped startDiagnosticSession: " + (!string.IsNullOrWhiteSpace(plan.StartDiagnosticSession) ? plan.StartDiagnosticSession : "(none)"));
            AppendLog("DLL: " + d.dll);

            // The DLL must be opened before any channel call. Its JSON result is judged by
            // `JsonOk`, and on failure nothing else has been opened, so no `Close` is needed.
            string open = Backend.OpenDll(d.dll);
            AppendLog("PassThruOpen: " + open);
            if (!JsonOk(open)) { _vciConnected = false; _ecuConnected = false; UpdateConnectionLights(); SetStatus("Vehicle connection failed. See Log."); return; }

            // The channel is opened at exactly the plan's baud. From here on a failure must call
            // `Backend.Close()`, because the DLL is already open.
            string channelResult = Backend.TestIso9141(mappedBaud);
            AppendLog("SDx mapped ISO/KWP connect @ " + plan.Baudrate + ": " + channelResult);
            if (!JsonOk(channelResult)) { AppendLog("Close J2534 after mapped ISO/KWP connect failed: " + Backend.Close()); _vciConnected = false; _ecuConnected = false; UpdateConnectionLights(); SetStatus("SDx connect failed at mapped ISO/KWP connect. Stored baud was used exactly; no fallback/coercion was attempted."); return; }

            // At this point the interface counts as connected but the ECU does not, so the lights
            // show the VCI link while the init is still pending.
            _vciConnected = true; _ecuConnected = false; UpdateConnectionLights();
            // The probe result is kept so that it can be shown in the info rows if the init below
            // fails.
            string kLineProbe = Backend.KLineActivityProbe();
            AppendLog("SDx K-line physical TX probe: " + kLineProbe);
            // Success is decided only by the boolean `initOk` field in the returned JSON, not by
            // `JsonOk`.
            string initResult = Backend.TryFiveBaud(mappedAddressWord);
            AppendLog("SDx mapped init address 0x" + mappedAddressWord.ToString("X2") + ": " + initResult);

            // The SDx plan is authoritative here. Do not require the ECU's VIN list.
            // Classic ISO2-only startHex/addressword must never affect SM carrozzeria or role 09 testers after .session activation.
            if (!JsonBool(initResult, "initOk"))
            {
                // On the failure path, the ISO route is cleared, J2534 is closed, both flags are
                // dropped and the catalogue is reset. Diagnostic views therefore stay locked until
                // a later connect succeeds.
                ClearActiveIsoRoute();
                AppendLog("Close J2534 after mapped init was not confirmed: " + Backend.Close());
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                ApplyLanguage();
                ResetCatalogueUntilEcuConnected("mapped-ecu-init-not-confirmed");
                AddInfoRow("connection", "Mapped ECU init not confirmed");
                AddInfoRow("traffic_probe", kLineProbe);
                AddInfoRow("init_warning", "mapped 5-baud init not confirmed; diagnostic functions remain locked");
                EnsureCurrentConnectionInfoRowsOnTop();
                AppendLog("Vehicle communication: mapped ECU init was not confirmed; diagnostic functions remain locked to prevent unsafe reads after timeout.");
                SetStatus("Mapped ECU init was not confirmed. Check vehicle power, selected ECU, K-line/breakout wiring, then reconnect.");
                return;
            }

            // If `ProtocolText` is null, "SDx" is used as the label for both the probe and the
            // info row.
            string protocolProbe = Backend.ProtocolTrafficProbe(plan.ProtocolText ?? "SDx");
            AppendLog("SDx protocol traffic probe: " + protocolProbe);
            _vciConnected = true;
            _ecuConnected = true;
            UpdateConnectionLights();
            ApplyLanguage();
            AddInfoRow("connection", "SDx mapped vehicle communication active");
            AddInfoRow("sdx_protocol", plan.ProtocolText ?? "SDx");
            AddInfoRow("sdxnet_baud", plan.Baudrate.ToString());
            AddInfoRow("sdxnet_addressword", "0x" + mappedAddressWord.ToString("X2"));
            AddInfoRow("sdxnet_tester", "0x" + (plan.TesterAdr & 0xFF).ToString("X2"));
            AddInfoRow("sdxnet_keyport", plan.Keyport.ToString());
            AddInfoRow("sdxnet_start_session", !string.IsNullOrWhiteSpace(plan.StartDiagnosticSession) ? plan.StartDiagnosticSession : "(none)");
            AddInfoRow("traffic_probe", protocolProbe);
            EnsureCurrentConnectionInfoRowsOnTop();
            // The catalogue is unlocked only on this path, which is reached after `initOk` was
            // true and both flags were set.
            UnlockCatalogueAfterEcuConnect("sdx-net-mapped-real-world");
            SetStatus("SDx ECU connected with mapped 1:1 init profile. Vehicle communication active; no classic ISO2/startHex was used.");
            // VIN detection runs last, once `_ecuConnected` is already true.
            TryDetectVinFromConnectedEcu();
        }

        private void ConnectSelectedEcuWithProgress()
        {
            bool overlayStarted = false;
            try
            {
                // The busy label is picked from the current `_ecuConnected` state, because the
                // same call is used whether the ECU is connected or not.
                string busyText = !_ecuConnected ? "Connecting ECU..." : "Disconnecting ECU...";
                overlayStarted = BeginBusyWindow(busyText);
                ConnectSelectedEcu();
            }
            finally
            {
                // `overlayStarted` stays false if `BeginBusyWindow` throws, so `EndBusyWindow`
                // learns whether this call actually opened the overlay.
                EndBusyWindow(overlayStarted);
            }
        }

        /// <summary>
        /// `switchToParameters` true is the Read Parameters action; false is labelled Live Data in
        /// the logs and traces and does not change the middle view. Each gate below can end the
        /// call early, in this order: catalogue connection, model license, ALL scan, backend
        /// forward, then a missing definition.
        /// </summary>
        private void ReadParameterSnapshot(bool switchToParameters)
        {
            // This runs before the license check, so an unconnected catalogue never reaches the
            // license gate.
            if (!EnsureCatalogueConnectedForMainDiagnostics("Read Parameters")) return;

            if (!HasParameterAccessForCurrentSelection())
            {
                if (switchToParameters)
                    ShowMiddleView("params");
                if (_paramGrid != null)
                {
                    // When the license blocks the read, the whole grid is replaced by a single
                    // "Parameters locked" row. Values from earlier reads are not kept.
                    _paramGrid.Rows.Clear();
                    _paramGrid.Rows.Add(ParameterRowValues(ManualFunctionTranslation("Parameters locked", SelectedDisplayLanguageCode()), TextParametersLockedForModel(), string.Empty, "--", "--", string.Empty, false));
                }
                SetStatus(TextParametersLockedForModel());
                AppendLog("Parameters blocked by model license: " + CurrentSelectedModelNameForLicense());
                return;
            }

            if (switchToParameters)
                ShowMiddleView("params");

            // Options > ECU > ALL expands database rows at once.  Parameters/Live Data stay
            // as the current-ECU snapshot: they read only values that the selected ECU answered.
            if (IsAllScanSelection())
            {
                // On the ALL path, only definition rows are loaded. The single bulk `ReadLiveData`
                // call outside simulation is logged and traced as a communication check, but its
                // values are never parsed into the grid.
                LoadAllObd2ParameterDefinitionRows();
                if (!IsSimulationMode())
                {
                    string bulkReadResult = Backend.ReadLiveData(_currentDefinitionPath ?? string.Empty);
                    AppendLog("ALL OBD2 Read Parameters communication check: " + bulkReadResult);
                    AppendReadProbeExecutionTrace("ALL OBD2 Read Parameters", bulkReadResult);
                }
                SetStatus("ALL OBD2 parameters grouped by ECU. Run a specific ECU for live ECU values.");
                return;
            }

            if (!IsSimulationMode())
            {
                // If the backend forward route takes the read, it handles it fully and this method
                // stops. The route name follows `switchToParameters`, the same way as the trace
                // label.
                if (TryRouteDiagnosticReadViaBackendForward(!switchToParameters ? "live-data" : "parameters", !switchToParameters ? "Live Data" : "Read Parameters")) return;
            }

            // The direct read below needs a loaded definition; `_currentDefinitionPath` alone is
            // not enough to proceed.
            if (_currentDefinition == null)
            {
                SetStatus("Select an ECU with converted J2534 definition before reading parameters.");
                return;
            }

            string json = Backend.ReadLiveData(_currentDefinitionPath ?? string.Empty);
            AppendLog("Read Parameters: " + json);
            AppendReadProbeExecutionTrace(!switchToParameters ? "Live Data" : "Read Parameters", json);
            try
            {
                // `JavaScriptSerializer` throws on malformed JSON, and that lands in the catch
                // below, which only logs and sets a status.
                LiveReadResult result = _json.Deserialize<LiveReadResult>(json);
                if (result == null || result.values == null || result.values.Count == 0)
                {
                    // A null result or an empty value list is not an error: the status shows the
                    // backend's message if there is one, otherwise a default text, and the grid is
                    // left untouched.
                    SetStatus(result == null || string.IsNullOrEmpty(result.message) ? "No parameter data returned." : result.message);
                    return;
                }

                // Keep one PID = one row.  Do not auto-add PIDs by frame bytes here: different
                // ECUs/DIDs may share header bytes and would produce false decoded channels.
                foreach (LiveValueItem liveItem in result.values.OrderBy(x => DisplayParameterName(x == null ? string.Empty : x.name), StringComparer.OrdinalIgnoreCase))
                {
                    // Items are processed in ascending display-name order, ignoring case; a null
                    // item sorts as an empty name and is skipped here.
                    if (liveItem == null) continue;
                    string displayName = DisplayParameterName(liveItem.name);
                    bool updated = false;
                    double numeric;
                    // The value is parsed once, and the same number is used both for the existing
                    // row's min/max and for the seed of a new row.
                    bool hasNumeric = TryParseDoubleInvariant(liveItem.value, out numeric);
                    // Rows are matched by column 0 against the display name, ignoring case, and
                    // only the first match is updated. A null unit or address keeps the text
                    // already in that cell.
                    foreach (DataGridViewRow row in _paramGrid.Rows)
                    {
                        if (string.Equals(Convert.ToString(row.Cells[0].Value), displayName, StringComparison.OrdinalIgnoreCase))
                        {
                            row.Cells[1].Value = liveItem.value;
                            row.Cells[2].Value = liveItem.unit ?? Convert.ToString(row.Cells[2].Value);
                            if (hasNumeric) UpdateParameterGridMinMax(row, numeric);
                            row.Cells[5].Value = liveItem.address ?? Convert.ToString(row.Cells[5].Value);
                            ApplyParameterGraphCell(row);
                            updated = true;
                            break;
                        }
                    }

                    if (!updated)
                    {
                        // A new row starts with min equal to max. For example, a value of "12,50"
                        // is parsed as 12.5 and both cells become "12.5"; a non-numeric value gets
                        // "--", which `UpdateParameterGridMinMax` later treats as unset.
                        string min = hasNumeric ? numeric.ToString("0.###", CultureInfo.InvariantCulture) : "--";
                        string max = min;
                        int addedRow = _paramGrid.Rows.Add(ParameterRowValues(displayName, liveItem.value, liveItem.unit ?? string.Empty, min, max, liveItem.address ?? string.Empty, false));
                        // The index returned by `Rows.Add` is bounds-checked before the graph cell
                        // is applied to that row.
                        if (addedRow >= 0 && addedRow < _paramGrid.Rows.Count) ApplyParameterGraphCell(_paramGrid.Rows[addedRow]);
                    }
                }

                // Recording runs after the grid update. When recording is on, it widens the grid's
                // min/max again by name, which leaves the values unchanged because the same
                // numbers were just applied.
                RecordLiveDataValues(result.values);

                foreach (LiveValueItem v in result.values)
                {
                    if (v == null) continue;
                    // Each item is checked by joining its name and its value with a space. The
                    // first plausible VIN wins and stops the scan, so later items are never
                    // checked.
                    string vin = ExtractVin((v.name ?? string.Empty) + " " + (v.value ?? string.Empty));
                    if (IsPlausibleVin(vin))
                    {
                        SetVinTextBoxValue(vin, true);
                        // `vinInfoRow` is a local value passed by reference, and any index written
                        // back into it is not used after this call.
                        int vinInfoRow = 0;
                        UpsertInfoRowAtTop(ref vinInfoRow, "vehicle_vin", vin);
                        RecordLocalExecutionReportEvent("VIN", "Vehicle VIN", vin, true);
                        RefreshVinFromDetection();
                        TryResortEcuComboForVin();
                        break;
                    }
                }

                SetStatus("Parameter snapshot updated.");
            }
            catch (Exception ex)
            {
                AppendLog("Parameter parse error: " + ex.Message);
                SetStatus("Parameter read returned invalid data. See Log.");
            }
        }


        /// <summary>
        /// Nothing is recorded unless the record switch exists and is checked. Only items with a
        /// name and a numeric value are recorded, and only for the selected names when any are
        /// selected. All points of one call share a single `DateTime.Now` timestamp.
        /// </summary>
        private void RecordLiveDataValues(List<LiveValueItem> values)
        {
            try
            {
                if (_liveRecordSwitch == null || !_liveRecordSwitch.Checked) return;
                if (values == null || values.Count == 0) return;
                HashSet<string> selected = SelectedLiveParameterNames();
                DateTime now = DateTime.Now;

                foreach (LiveValueItem v in values)
                {
                    if (v == null || string.IsNullOrWhiteSpace(v.name)) continue;
                    string name = DisplayParameterName(v.name);
                    // An empty selection set means every parameter is recorded; a non-empty set
                    // acts as a filter, ignoring case.
                    if (selected.Count > 0 && !selected.Contains(name)) continue;

                    double numeric;
                    if (!TryParseDoubleInvariant(v.value, out numeric)) continue;

                    // `_liveRecordMin` and `_liveRecordMax` keep running extremes across calls.
                    // For example, a stored min of 3 and max of 7 with a new value of 9 give min 3
                    // and max 9, and each point stores both.
                    double min = numeric;
                    double max = numeric;
                    if (_liveRecordMin.ContainsKey(name)) min = Math.Min(_liveRecordMin[name], numeric);
                    if (_liveRecordMax.ContainsKey(name)) max = Math.Max(_liveRecordMax[name], numeric);
                    _liveRecordMin[name] = min;
                    _liveRecordMax[name] = max;
                    _liveRecordingPoints.Add(new LiveRecordPoint { Time = now, Name = name, Value = numeric, Unit = v.unit ?? string.Empty, Min = min, Max = max });
                    UpdateParameterGridMinMaxByName(name, numeric);
                }
            }
            catch (Exception ex)
            {
                AppendLog("Live Data recording error: " + ex.Message);
            }
        }

        /// <summary>
        /// Only the first row whose column 0 matches the name, ignoring case, is updated; errors
        /// are swallowed so a grid fault never stops recording.
        /// </summary>
        private void UpdateParameterGridMinMaxByName(string name, double numeric)
        {
            try
            {
                if (_paramGrid == null || string.IsNullOrWhiteSpace(name)) return;
                foreach (DataGridViewRow row in _paramGrid.Rows)
                {
                    if (row == null || row.IsNewRow) continue;
                    if (string.Equals(Convert.ToString(row.Cells[0].Value), name, StringComparison.OrdinalIgnoreCase))
                    {
                        UpdateParameterGridMinMax(row, numeric);
                        break;
                    }
                }
            }
            catch { }
        }

        private void UpdateParameterGridMinMax(DataGridViewRow row, double numeric)
        {
            try
            {
                // The guard needs at least five cells because min and max live in cells 3 and 4.
                if (row == null || row.Cells.Count < 5) return;
                double min;
                double max;
                bool hasMin = TryParseDoubleInvariant(Convert.ToString(row.Cells[3].Value), out min);
                bool hasMax = TryParseDoubleInvariant(Convert.ToString(row.Cells[4].Value), out max);
                // An unparsable cell, such as "--" or an empty one, is seeded with the new value.
                // For example, "--" and "--" with 4.2 give 4.2 and 4.2, and a later 3.1 gives min
                // 3.1.
                if (!hasMin) min = numeric;
                if (!hasMax) max = numeric;
                min = Math.Min(min, numeric);
                max = Math.Max(max, numeric);
                // Values are written with "0.###", so at most three decimals are stored; 1.23456
                // is written as "1.235", and that rounded text is what the next update parses.
                row.Cells[3].Value = min.ToString("0.###", CultureInfo.InvariantCulture);
                row.Cells[4].Value = max.ToString("0.###", CultureInfo.InvariantCulture);
            }
            catch { }
        }

        /// <summary>
        /// Builds the case-insensitive set of parameter names used as the recording filter. It is
        /// the union of Graph-ticked rows and selected whole rows, and loose selected cells count
        /// only when both of those give nothing.
        /// </summary>
        private HashSet<string> SelectedLiveParameterNames()
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (_paramGrid == null) return result;
                // Multi-select must not be inferred from row-header tick boxes alone.
                // A stray tick marker can otherwise turn one selected cell into "all ticked
                // rows".  Only checked Graph cells and highlighted grid rows/cells count.
                foreach (DataGridViewRow row in _paramGrid.Rows)
                {
                    if (row == null || row.IsNewRow) continue;
                    if (!IsParameterRowCheckedForGraph(row)) continue;
                    string n = Convert.ToString(row.Cells[0].Value);
                    // Names go through `CleanText` so they can be compared with the names that
                    // `RecordLiveDataValues` produces via `DisplayParameterName`.
                    if (!string.IsNullOrWhiteSpace(n)) result.Add(CleanText(n));
                }
                foreach (DataGridViewRow row in _paramGrid.SelectedRows)
                {
                    if (row == null || row.IsNewRow) continue;
                    string n = Convert.ToString(row.Cells[0].Value);
                    if (!string.IsNullOrWhiteSpace(n)) result.Add(CleanText(n));
                }
                if (result.Count == 0 && _paramGrid.SelectedCells != null)
                {
                    foreach (DataGridViewCell cell in _paramGrid.SelectedCells)
                    {
                        // Cell row indexes are bounds-checked because the selection can refer to a
                        // row that is no longer present in `Rows`.
                        if (cell == null || cell.RowIndex < 0 || cell.RowIndex >= _paramGrid.Rows.Count) continue;
                        string n = Convert.ToString(_paramGrid.Rows[cell.RowIndex].Cells[0].Value);
                        if (!string.IsNullOrWhiteSpace(n)) result.Add(CleanText(n));
                    }
                }
            }
            catch { }
            return result;
        }

        private static bool TryParseDoubleInvariant(string raw, out double value)
        {
            value = 0;
            // A comma becomes a dot before parsing with the invariant culture, so "12,5" and
            // "12.5" both give 12.5. On failure `value` stays 0 and false is returned.
            string clean = CleanText(raw).Replace(',', '.');
            return double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static string CsvEscape(string value)
        {
            string s = value ?? string.Empty;
            // The value is quoted only when it holds a quote, comma, CR or LF, and inner quotes
            // are doubled. For example, a"b becomes "a""b", while plain text and null (as empty)
            // are returned unquoted.
            if (s.Contains("\"") || s.Contains(",") || s.Contains("\r") || s.Contains("\n"))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }


        private void ToggleParameterSelectForGraph(int rowIndex)
        {
            try
            {
                if (_paramGrid == null || rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count) return;
                DataGridViewRow row = _paramGrid.Rows[rowIndex];
                // Needs at least eight cells because the checkbox is cell 7.
                if (row == null || row.IsNewRow || row.Cells.Count < 8) return;
                bool current = IsParameterRowCheckedForGraph(row);
                row.Cells[7].Value = !current;
                // Making cell 7 current and committing pushes the new value through the grid's
                // edit state at once, so the checkbox shows the new tick straight away.
                _paramGrid.CurrentCell = row.Cells[7];
                _paramGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                _paramGrid.EndEdit();
            }
            catch { }
        }

        private bool IsParameterRowCheckedForGraph(DataGridViewRow row)
        {
            try
            {
                if (row == null || row.IsNewRow || row.Cells.Count < 8) return false;
                object v = row.Cells[7].Value;
                // A stored bool is used directly; otherwise only the strings "true", "1" or "yes"
                // (ignoring case) count as ticked, and anything else, including null, counts as
                // not ticked.
                if (v is bool) return (bool)v;
                string s = Convert.ToString(v);
                return string.Equals(s, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "1", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "yes", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private bool IsParameterRowViewable(int rowIndex)
        {
            try
            {
                if (_paramGrid == null || rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count) return false;
                DataGridViewRow row = _paramGrid.Rows[rowIndex];
                // Rows with fewer than seven cells are never viewable. Column 2 is passed as the
                // type for `IsParameterDefinitionViewable`.
                if (row == null || row.IsNewRow || row.Cells.Count < 7) return false;
                string name = CleanText(Convert.ToString(row.Cells[0].Value));
                string type = row.Cells.Count > 2 ? CleanText(Convert.ToString(row.Cells[2].Value)) : string.Empty;
                return IsParameterDefinitionViewable(name, type);
            }
            catch { return false; }
        }

        private bool IsParameterRowGraphable(int rowIndex)
        {
            try
            {
                if (_paramGrid == null || rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count) return false;
                DataGridViewRow row = _paramGrid.Rows[rowIndex];
                // Same checks as the viewable test, but the value in column 1 is also passed so
                // `IsGraphableParameter` can judge it.
                if (row == null || row.IsNewRow || row.Cells.Count < 7) return false;
                string name = CleanText(Convert.ToString(row.Cells[0].Value));
                string value = row.Cells.Count > 1 ? CleanText(Convert.ToString(row.Cells[1].Value)) : string.Empty;
                string type = row.Cells.Count > 2 ? CleanText(Convert.ToString(row.Cells[2].Value)) : string.Empty;
                return IsGraphableParameter(name, type, value);
            }
            catch { return false; }
        }

        // Option: only rows explicitly ticked in the Graph column are sent to the
        // LIVE FRAME graph.  If nothing is ticked, the single row clicked by the
        // user is used as a fallback.  This avoids turn-on-all / turn-on-nothing
        // ambiguity on older Windows DataGridView builds.
        private List<int> CheckedGraphParameterRowIndexes(int fallbackRowIndex)
        {
            List<int> indexes = new List<int>();
            try
            {
                if (_paramGrid != null)
                {
                    // Only rows that are both ticked and graphable are collected, in grid order.
                    for (int i = 0; i < _paramGrid.Rows.Count; i++)
                    {
                        DataGridViewRow row = _paramGrid.Rows[i];
                        if (row == null || row.IsNewRow) continue;
                        if (!IsParameterRowCheckedForGraph(row)) continue;
                        if (!IsParameterRowGraphable(i)) continue;
                        if (!indexes.Contains(i)) indexes.Add(i);
                    }
                }

                // The fallback is used only when no ticked graphable row exists and the fallback
                // index is 0 or more and itself graphable; otherwise the list is empty.
                if (indexes.Count == 0 && fallbackRowIndex >= 0 && IsParameterRowGraphable(fallbackRowIndex))
                    indexes.Add(fallbackRowIndex);
            }
            catch { }
            return indexes;
        }

        // Option Graph and Option View use the same checkbox column.  The Graph
        // cell opens LIVE FRAME; the View cell opens the same English text dialogs
        // as the Serial button when the column looks like a parameter/DTC.  Here
        // the fallback row is the row whose Option cell was actually clicked.
        private List<int> CheckedViewParameterRowIndexes(int fallbackRowIndex)
        {
            List<int> indexes = new List<int>();
            try
            {
                if (_paramGrid != null)
                {
                    // Uses the same tick column as the graph list but filters with the viewable
                    // test, so a row can appear in one list and not the other.
                    for (int i = 0; i < _paramGrid.Rows.Count; i++)
                    {
                        DataGridViewRow row = _paramGrid.Rows[i];
                        if (row == null || row.IsNewRow) continue;
                        if (!IsParameterRowCheckedForGraph(row)) continue;
                        if (!IsParameterRowViewable(i)) continue;
                        if (!indexes.Contains(i)) indexes.Add(i);
                    }
                }

                // The clicked row is added only if nothing ticked is viewable and that row passes
                // the viewable test too.
                if (indexes.Count == 0 && fallbackRowIndex >= 0 && IsParameterRowViewable(fallbackRowIndex))
                    indexes.Add(fallbackRowIndex);
            }
            catch { }
            return indexes;
        }


    }
}
