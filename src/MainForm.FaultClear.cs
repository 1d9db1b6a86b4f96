/*
 * Clears ECU fault memory and result windows, and reads the JSON data files behind them. With ALL
 * OBD2 selected, one clear request goes to Backend.ClearFaultMemory for each detected target;
 * otherwise a single request is built from the current definition, vehicle and ECU. On the Read
 * Faults page the user picks between an ECU clear and a window-only clear, and a verified clear
 * plan from the definition's cycles or actuators can fill the request. RestoreAllObd2EcuScanPage
 * rebuilds the ALL OBD2 target list from _allObd2DetectedTargetKeys. Definition files pass through
 * null-field and language-map normalization, and the normalized text is cached per file, UI
 * language and write time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Sends the clear requests first, then resets the fault grid, label and middle view in
        /// every branch. The reset also runs when nothing was sent because the ECU is not
        /// connected. An exception from one target is logged and the loop moves on to the next
        /// target.
        /// </summary>
        private void ClearFaultCodesForCurrentSelection()
        {
            try
            {
                // Only the ALL OBD2 selection takes this path; a single selected ECU is cleared
                // on its own.
                bool allObd2Scan = IsAllScanSelection();

                // Clear requests go to Backend only when connected (in Simulation it simulates the
                // clear without ECU traffic); otherwise only the window is reset further down.
                if (allObd2Scan && _ecuConnected)
                {
                    // Builds one request per target, but only for targets whose AllObd2TargetKey
                    // is in the detected set from the last scan; ECUs that gave no reply get no
                    // clear traffic. Targets whose definition cannot be loaded are skipped as
                    // well.
                    List<Tuple<VehicleItem, EcuCatalogItem>> targets = GetAllObd2ScanTargets();
                    foreach (Tuple<VehicleItem, EcuCatalogItem> target in targets)
                    {
                        if (target == null || !_allObd2DetectedTargetKeys.Contains(AllObd2TargetKey(target.Item1, target.Item2))) continue;
                        EcuDefinition targetDef;
                        string targetPath;
                        if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out targetDef, out targetPath)) continue;
                        try
                        {
                            Dictionary<string, object> request = new Dictionary<string, object>();
                            request["action"] = "clear-fault-memory";
                            request["source"] = "Delete Errors (ALL OBD2)";
                            request["vehicle"] = target.Item1 == null ? string.Empty : target.Item1.name;
                            request["ecu"] = DisplayEcuName(target.Item2);
                            request["definitionPath"] = targetPath ?? string.Empty;

                            // The request is a JSON object with action, source, vehicle, ecu and
                            // definitionPath. The raw result JSON is logged next to the ECU name
                            // and is not parsed here.
                            string clearResultJson = Backend.ClearFaultMemory(_json.Serialize(request));
                            AppendLog("Delete Errors: " + DisplayEcuName(target.Item2) + " / " + clearResultJson);
                        }
                        catch (Exception innerEx)
                        {
                            AppendLog("ClearFaultMemory error: " + innerEx.Message);
                        }
                    }
                }
                else if (!allObd2Scan && _ecuConnected && _currentDefinitionPath != null)
                {
                    try
                    {
                        Dictionary<string, object> request = new Dictionary<string, object>();
                        request["action"] = "clear-fault-memory";
                        request["source"] = "Delete Errors";
                        request["vehicle"] = _currentDefinition == null ? (_currentVehicle == null ? string.Empty : _currentVehicle.name) : _currentDefinition.vehicle;
                        request["ecu"] = _currentDefinition == null ? (_currentCatalogEcu == null ? string.Empty : DisplayEcuName(_currentCatalogEcu)) : _currentDefinition.ecu;
                        request["definitionPath"] = _currentDefinitionPath ?? string.Empty;

                        string clearResultJson = Backend.ClearFaultMemory(_json.Serialize(request));
                        AppendLog("Delete Errors: " + clearResultJson);
                    }
                    catch (Exception clearEx)
                    {
                        AppendLog("ClearFaultMemory error: " + clearEx.Message);
                    }
                }

                // Both grid and label are null-checked, so this reset can run before the fault
                // view has been built.
                if (_faultResultsGrid != null) _faultResultsGrid.Rows.Clear();
                if (_faultStatusLabel != null) _faultStatusLabel.Text = "Fault codes cleared";
                ShowMiddleView("faults");
                SetStatus("Fault codes cleared.");
                AppendLog("Delete Errors: complete.");
            }
            catch (Exception ex)
            {
                AppendLog("ClearFaultCodesForCurrentSelection error: " + ex.Message);
            }
        }

        /// <summary>
        /// Points the form at one ALL OBD2 target and reads its faults. The combo item is matched
        /// by id, ignoring case; with no match the combo keeps its selection, but
        /// _currentCatalogEcu and _currentVehicle are still set to the target. The order is: assign
        /// the fields, select and load the ECU definition, rebuild the grid columns, empty the
        /// rows, then ReadFaultResults.
        /// </summary>
        private void ReadFaultResultsForSingleAllObd2Target(VehicleItem vehicle, EcuCatalogItem ecu)
        {
            try
            {
                if (vehicle == null || ecu == null) return;

                if (_ecuCombo != null)
                {
                    for (int i = 0; i < _ecuCombo.Items.Count; i++)
                    {
                        EcuCatalogItem item = _ecuCombo.Items[i] as EcuCatalogItem;
                        if (item != null && string.Equals(item.id, ecu.id, StringComparison.OrdinalIgnoreCase))
                        {
                            _ecuCombo.SelectedIndex = i;
                            break;
                        }
                    }
                }

                _currentCatalogEcu = ecu;
                _currentVehicle = vehicle;
                SelectCurrentEcu();
                EnsureSelectedEcuDefinitionLoaded();
                ConfigureFaultResultsGridColumns();
                // Unlike the label, the grid is not null-checked here. A null grid throws into the
                // catch below, where the exception is only logged.
                _faultResultsGrid.Rows.Clear();
                ShowMiddleView("faults");

                if (_faultStatusLabel != null) _faultStatusLabel.Text = "Reading: " + DisplayEcuName(ecu);
                ReadFaultResults();
            }
            catch (Exception ex)
            {
                AppendLog("Rescan fault read error: " + ex.Message);
            }
        }

        /// <summary>
        /// Moves the combo back to an ALL entry and refills the fault grid with one row per ALL
        /// OBD2 target. The detected state, the init address and a Tag for rescans are recorded on
        /// each row.
        /// </summary>
        private void RestoreAllObd2EcuScanPage()
        {
            try
            {
                // Restore the ECU dropdown selection before rebuilding the ECU list page.
                if (_ecuCombo != null)
                {
                    bool hasCompleteAllPin = IsAllPinSelection();
                    int selectedIndex = -1;
                    int allPinIndex = -1;
                    int allObd2Index = -1;

                    for (int i = 0; i < _ecuCombo.Items.Count; i++)
                    {
                        EcuCatalogItem item = _ecuCombo.Items[i] as EcuCatalogItem;
                        if (item == null) continue;
                        if (IsAllObd2Ecu(item) && allObd2Index < 0) allObd2Index = i;
                        if (IsAllPinEcu(item) && allPinIndex < 0) allPinIndex = i;
                    }

                    // Picks the ALL PIN entry when IsAllPinSelection is true and one exists;
                    // otherwise the first ALL OBD2 entry, then the first ALL PIN entry. Example:
                    // items [ECU, ALL OBD2 at 1, ALL PIN at 2] with no ALL PIN selection give
                    // index 1. When neither entry exists, the selection is left as it is.
                    if (hasCompleteAllPin && allPinIndex >= 0) selectedIndex = allPinIndex;
                    else if (allObd2Index >= 0) selectedIndex = allObd2Index;
                    else if (allPinIndex >= 0) selectedIndex = allPinIndex;
                    if (selectedIndex >= 0) _ecuCombo.SelectedIndex = selectedIndex;
                    // Read back from the combo rather than from the chosen index, so the field
                    // matches what the combo shows. It is null when the shown item is not an
                    // EcuCatalogItem.
                    _currentCatalogEcu = _ecuCombo.SelectedItem as EcuCatalogItem;
                }

                ConfigureFaultResultsGridColumns();
                _faultResultsGrid.Rows.Clear();

                List<Tuple<VehicleItem, EcuCatalogItem>> targets = GetAllObd2ScanTargets();
                foreach (Tuple<VehicleItem, EcuCatalogItem> target in targets)
                {
                    // Targets missing either the vehicle or the ECU get no row. Detection is read
                    // from the same key set that ClearFaultCodesForCurrentSelection uses.
                    if (target == null || target.Item1 == null || target.Item2 == null) continue;
                    bool detected = _allObd2DetectedTargetKeys.Contains(AllObd2TargetKey(target.Item1, target.Item2));

                    EcuDefinition targetDef;
                    string targetPath;
                    // 0x0010 is the default address. It is replaced only when the definition loads
                    // and has j2534.slowInitAddress, and ParseUInt falls back to the same default.
                    uint address = 0x0010;
                    if (TryLoadDefinitionForTarget(target.Item1, target.Item2, out targetDef, out targetPath)
                        && targetDef.j2534 != null && targetDef.j2534.slowInitAddress != null)
                        address = ParseUInt(targetDef.j2534.slowInitAddress, 0x0010);

                    string rowTitle = AllObd2GroupTitle(target.Item1, target.Item2);
                    // The four cells are status, address, title and the text "Rescan". "X2" sets a
                    // minimum of two hex digits, so 0x10 shows as "0x10" and 0x1A3 as "0x1A3".
                    int rowIndex = _faultResultsGrid.Rows.Add(!detected ? "No reply" : "Detected", "0x" + address.ToString("X2"), rowTitle, "Rescan");
                    if (rowIndex >= 0 && rowIndex < _faultResultsGrid.Rows.Count)
                    {
                        // The Tag holds vehicle, ECU and definition path, with an empty string
                        // when no path came back. Rows for targets that gave no reply are greyed
                        // but still added.
                        _faultResultsGrid.Rows[rowIndex].Tag = Tuple.Create(target.Item1, target.Item2, targetPath ?? string.Empty);
                        if (!detected)
                            _faultResultsGrid.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.Gray;
                    }
                }

                if (_faultStatusLabel != null) _faultStatusLabel.Text = "ALL OBD2 ECUs selected";
                // The string tag marks the grid as currently holding the ALL OBD2 target list.
                _faultResultsGrid.Tag = "allObd2Scan";
                AppendLog("ALL OBD2 ECU list restored.");
            }
            catch (Exception ex)
            {
                AppendLog("RestoreAllObd2EcuScanPage error: " + ex.Message);
            }
        }
        /// <summary>
        /// Empties the parameter, actuator, cycle, programming and procedure grids, then always
        /// ends on the faults view.
        /// </summary>
        private void ClearAllResultsAndReturnToParams()
        {
            try
            {
                if (_paramGrid != null) _paramGrid.Rows.Clear();
                if (_actuatorGrid != null) _actuatorGrid.Rows.Clear();
                if (_cycleGrid != null) _cycleGrid.Rows.Clear();
                if (_programmingGrid != null) _programmingGrid.Rows.Clear();
                if (_procedureGrid != null) _procedureGrid.Rows.Clear();

                // Keys left over from an earlier scan keep the ALL OBD2 list, even when the
                // current selection is no longer an ALL entry. Only when there is neither an ALL
                // selection nor a detected key does the placeholder replace it.
                if (IsAllScanSelection() || _allObd2DetectedTargetKeys.Count > 0)
                    RestoreAllObd2EcuScanPage();
                else
                    ClearFaultResultsPlaceholder();

                ShowMiddleView("faults");
                SetStatus("Results cleared.");
                AppendLog("Clear Results: all results cleared, returned to ECU page.");
            }
            catch (Exception ex)
            {
                AppendLog("Clear Results error: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears only the first visible grid, checked in this order: parameter, actuator, cycle,
        /// programming. If several are visible, only the first in that order is emptied. The
        /// procedure grid is not checked, so when it or nothing else is visible, control falls
        /// through to the fault placeholder.
        /// </summary>
        private void ClearCurrentMiddleWindowOnly()
        {
            if (_paramGrid != null && _paramGrid.Visible)
            {
                _paramGrid.Rows.Clear();
                SetStatus("Parameter results cleared.");
                AppendLog("Clear Results: parameter window cleared only.");
                return;
            }
            if (_actuatorGrid != null && _actuatorGrid.Visible)
            {
                _actuatorGrid.Rows.Clear();
                SetStatus("Actuator window cleared.");
                AppendLog("Clear Results: actuator window cleared only.");
                return;
            }
            if (_cycleGrid != null && _cycleGrid.Visible)
            {
                _cycleGrid.Rows.Clear();
                SetStatus("Cycle window cleared.");
                AppendLog("Clear Results: cycle window cleared only.");
                return;
            }
            if (_programmingGrid != null && _programmingGrid.Visible)
            {
                _programmingGrid.Rows.Clear();
                SetStatus("Programming/Coding window cleared.");
                AppendLog("Clear Results: programming/coding window cleared only.");
                return;
            }

            ClearFaultResultsPlaceholder();
            SetStatus("Results window cleared.");
            AppendLog("Clear Results: visible window cleared only.");
        }

        /// <summary>
        /// Decides between an ECU fault-memory clear and a window-only clear. Without definition
        /// access nothing is sent to the ECU. In simulation with access, the ECU clear runs without
        /// asking. On real hardware it asks only when the ECU is connected and the catalogue is
        /// unlocked; otherwise only the window is cleared.
        /// </summary>
        private void HandleReadFaultsClearResults()
        {
            ShowMiddleView("faults");

            bool modelCanRead = HasFaultDefinitionAccessForCurrentSelection();
            // The two flags never both start true, because one requires simulation mode and the
            // other requires its absence.
            bool canEcuClear = modelCanRead && !IsSimulationMode() && _ecuConnected && _catalogueUnlocked;
            bool clearEcuMemory = modelCanRead && IsSimulationMode();

            if (!modelCanRead)
            {
                AppendLog("Clear fault memory blocked by license: " + CurrentSelectedModelNameForLicense());
                SetStatus(TextFaultDefinitionsLockedForModel());
            }
            else if (canEcuClear)
            {
                // Cancel (Button3) is the default button, so pressing Enter leaves both the ECU
                // and the window untouched.
                DialogResult choice = MessageBox.Show(
                    this,
                    "You are on Read Faults.\r\n\r\n" +
                    "Do you also want to clear the fault memory inside the connected ECU?\r\n\r\n" +
                    "YES = clear ECU fault memory and clear this window.\r\n" +
                    "NO = only clear the displayed results window.\r\n" +
                    "CANCEL = do nothing.",
                    "Clear ECU Fault Memory",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button3);

                if (choice == DialogResult.Cancel)
                {
                    SetStatus("Clear Results cancelled.");
                    AppendLog("Clear Results cancelled on Read Faults page.");
                    return;
                }

                // Yes clears the ECU and the window; No clears the window only.
                clearEcuMemory = choice == DialogResult.Yes;
            }

            string clearMessage = string.Empty;
            if (clearEcuMemory)
            {
                clearMessage = ClearEcuFaultMemoryFromReadFaultsPage();
            }
            else
            {
                if (IsSimulationMode())
                    AppendLog("Clear Faults on Read Faults: simulation clear executed; no real ECU command transmitted.");
                else if (!_ecuConnected || !_catalogueUnlocked)
                    AppendLog("Clear Results on Read Faults: window only; ECU is not connected/unlocked so ECU fault memory was not cleared.");
                else
                    AppendLog("Clear Results on Read Faults: user selected window-only clear; ECU fault memory was not cleared.");
            }

            // Reached by every path except Cancel. Definition fault rows are reloaded right away
            // only when connected and unlocked, so offline the window stays as a bare placeholder.
            ClearFaultResultsPlaceholder();

            // Rebuild the fault definition rows for the current selection right away.
            if (_ecuConnected && _catalogueUnlocked)
                LoadDefinitionFaultRows();

            // The backend message is put in front of the status text only when an ECU clear ran
            // and returned text.
            if (!modelCanRead)
                SetStatus(TextFaultDefinitionsLockedForModel() + ". Fault results window cleared only.");
            else if (clearEcuMemory && !string.IsNullOrWhiteSpace(clearMessage))
                SetStatus(clearMessage + " Fault results window cleared.");
            else
                SetStatus("Fault results window cleared.");
        }

        /// <summary>
        /// Runs one ECU fault-memory clear and returns the status text that
        /// HandleReadFaultsClearResults shows. A license block returns the locked text before any
        /// request is built.
        /// </summary>
        private string ClearEcuFaultMemoryFromReadFaultsPage()
        {
            if (!HasFaultDefinitionAccessForCurrentSelection())
            {
                AppendLog("Clear ECU fault memory blocked by license: " + CurrentSelectedModelNameForLicense());
                return TextFaultDefinitionsLockedForModel();
            }

            // On real hardware without forward-all execution, the clear goes through the
            // diagnostic forward route instead of Backend.ClearFaultMemory. The returned text
            // depends only on whether the bridge is running.
            if (!IsSimulationMode() && !IsBackendForwardAllExecutionsEnabled())
            {
                bool forwarded = TryRouteDiagnosticReadViaBackendForward("clear-fault-memory", "Clear Results");
                return IsWsdc32BridgeRunning() ? "Clear Results routed to live vehicle communication. Follow the diagnostic flow for live vehicle communication." : TextLiveForwardRequiredDetail("Clear Results");
            }

            Dictionary<string, object> request = new Dictionary<string, object>();
            request["action"] = "clear-fault-memory";
            request["source"] = "Clear Results / Read Faults";
            request["vehicle"] = _currentDefinition == null ? (_currentVehicle == null ? string.Empty : _currentVehicle.name) : _currentDefinition.vehicle;
            request["ecu"] = _currentDefinition == null ? (_currentCatalogEcu == null ? string.Empty : DisplayEcuName(_currentCatalogEcu)) : _currentDefinition.ecu;
            request["definitionPath"] = _currentDefinitionPath ?? string.Empty;

            // A verified plan fills in its command fields. Both clearHex and startHex get
            // StartHex, and the trailer defaults to "03" when the plan has none. Without a plan,
            // the request carries only a name and the mode "backend-live-forward-required".
            SafeFunctionPlan clearPlan = FindVerifiedFaultMemoryClearPlan();
            if (clearPlan != null)
            {
                request["name"] = clearPlan.Name ?? "Clear fault memory";
                request["mode"] = clearPlan.Mode ?? string.Empty;
                request["clearHex"] = clearPlan.StartHex ?? string.Empty;
                request["startHex"] = clearPlan.StartHex ?? string.Empty;
                request["stopHex"] = clearPlan.StopHex ?? string.Empty;
                request["commandType"] = clearPlan.CommandType ?? string.Empty;
                request["payloadHex"] = clearPlan.PayloadHex ?? string.Empty;
                request["trailer"] = !string.IsNullOrWhiteSpace(clearPlan.TrailerHex) ? clearPlan.TrailerHex : "03";
                request["sequence"] = clearPlan.Sequence ?? string.Empty;
                request["timeoutMs"] = clearPlan.TimeoutMs;
            }
            else
            {
                request["name"] = "Clear fault memory";
                request["mode"] = "backend-live-forward-required";
            }

            string resultJson = Backend.ClearFaultMemory(_json.Serialize(request));
            AppendLog("Clear ECU fault memory result: " + resultJson);
            AppendReadProbeExecutionTrace("Clear Results", resultJson);

            // Flags are read from the result JSON. A blank message gets a default chosen by the ok
            // flag.
            bool ok = JsonOk(resultJson);
            bool commandSent = JsonBool(resultJson, "commandSent");
            bool noTx = JsonBool(resultJson, "noTx");
            bool simulation = JsonBool(resultJson, "simulation");
            bool response = JsonBool(resultJson, "ecuResponseSeen");
            string message = JsonString(resultJson, "message");
            if (string.IsNullOrWhiteSpace(message)) message = ok ? "ECU fault-memory clear completed." : "ECU fault-memory clear failed.";

            string finalMessage = message;
            // Checks run in order: sent command, then noTx, then plain ok, then failure. Example:
            // ok, noTx and simulation true with commandSent false give the simulation short text
            // in DarkOrchid. Only the sent-command case prefixes the message.
            if (ok && commandSent == true)
            {
                SetActionStatus(response ? TextEcuResponseSeenShort() : TextCommandSentShort(), Color.ForestGreen);
                finalMessage = "ECU fault-memory clear command sent. " + message;
                SetStatus(finalMessage);
            }
            else if (ok && noTx == true)
            {
                SetActionStatus(simulation ? TextSimulationShort() : TextBackendRequiredShort(), simulation ? Color.DarkOrchid : Color.DarkOrange);
                finalMessage = message;
                SetStatus(finalMessage);
            }
            else if (ok)
            {
                SetActionStatus(TextSafeFunctionCompletedShort(), Color.ForestGreen);
                finalMessage = message;
                SetStatus(finalMessage);
            }
            else
            {
                SetActionStatus(TextSafeFunctionFailedShort(), Color.Firebrick);
                finalMessage = message;
                SetStatus(finalMessage);
            }
            return finalMessage;
        }

        /// <summary>
        /// Searches cycles, then actuators, for entries whose name or comment reads like a
        /// fault-memory clear. It returns the first plan with HasVerifiedCommand, so a matching
        /// cycle wins over any actuator. The final check turns an unverified fallback into null, so
        /// the result is either a verified plan or null.
        /// </summary>
        private SafeFunctionPlan FindVerifiedFaultMemoryClearPlan()
        {
            if (_currentDefinition == null) return null;

            SafeFunctionPlan fallback = null;

            if (_currentDefinition.cycles != null)
            {
                foreach (CycleDef cycle in _currentDefinition.cycles)
                {
                    string name = cycle == null ? string.Empty : cycle.name;
                    string detail = cycle == null ? string.Empty : BuildCycleComment(cycle);
                    if (!LooksLikeFaultMemoryClear(name, detail)) continue;

                    SafeFunctionPlan plan = BuildSafeFunctionPlan(cycle);
                    if (plan != null && plan.HasVerifiedCommand) return plan;
                    if (fallback == null) fallback = plan;
                }
            }

            if (_currentDefinition.actuators != null)
            {
                foreach (ActuatorDef actuator in _currentDefinition.actuators)
                {
                    string name = actuator == null ? string.Empty : actuator.name;
                    string detail = actuator == null ? string.Empty : BuildActuatorComment(actuator);
                    if (!LooksLikeFaultMemoryClear(name, detail)) continue;

                    SafeFunctionPlan plan = BuildSafeFunctionPlan(actuator);
                    if (plan != null && plan.HasVerifiedCommand) return plan;
                    if (fallback == null) fallback = plan;
                }
            }

            return fallback != null && !fallback.HasVerifiedCommand ? null : fallback;
        }

        /// <summary>
        /// Name and detail are joined, cleaned and lowercased, then matched through ContainsAny
        /// against English and Italian phrases. A name such as "Clear DTC" in any casing is
        /// compared as "clear dtc", which is in the list.
        /// </summary>
        private static bool LooksLikeFaultMemoryClear(string name, string detail)
        {
            string text = CleanText((name ?? string.Empty) + " " + (detail ?? string.Empty)).ToLowerInvariant();
            if (text.Length == 0) return false;
            return ContainsAny(text, new string[] { "fault memory clear", "clear fault", "clear dtc", "erase fault",
                "erase dtc", "error cancelling", "errors cancelling", "memory errors cancelling",
                "error memory cancelling", "cancelling and reading", "cancellazione", "cancellare",
                "cancella errori", "delete fault", "delete error", "reset fault memory" });
        }
        /// <summary>
        /// Prefers _currentVehicle and falls back to the vehicle selected in the model combo. A
        /// brand-specific root is used only when that vehicle has a non-blank brandKey.
        /// </summary>
        private string LocateDataDir()
        {
            VehicleItem currentVehicle = _currentVehicle ?? (_modelCombo == null ? null : _modelCombo.SelectedItem as VehicleItem);
            if (currentVehicle != null && !string.IsNullOrWhiteSpace(currentVehicle.brandKey))
                return BrandContext.GetBrandDataRoot(currentVehicle.brandKey);
            return BrandContext.GetBrandDataRoot();
        }
        /// <summary>
        /// The root comes from the index entry's dataRoot, then _dataDir, then LocateDataDir.
        /// Forward slashes in the file become the platform separator, so "a/b.json" joins as
        /// root\a\b.json on Windows. A blank file yields an empty string rather than a path.
        /// </summary>
        private string DefinitionPathForIndex(EcuDefIndexItem def)
        {
            if (def == null || string.IsNullOrWhiteSpace(def.file)) return string.Empty;

            string root = string.IsNullOrWhiteSpace(def.dataRoot) ? _dataDir : def.dataRoot;
            if (string.IsNullOrWhiteSpace(root)) root = LocateDataDir();

            return Path.Combine(root, def.file.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// DoubleBuffered is a non-public property of DataGridView, so it is set by reflection, and
        /// any failure is swallowed. The walk recurses through every child control, grids included,
        /// so nested grids are reached as well.
        /// </summary>
        private static void EnableGridDoubleBuffering(Control root)
        {
            if (root == null) return;
            DataGridView grid = root as DataGridView;
            if (grid != null)
            {
                try
                {
                    typeof(DataGridView).InvokeMember("DoubleBuffered",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.SetProperty,
                        null, grid, new object[] { true });
                }
                catch { }
            }
            foreach (Control child in root.Controls) EnableGridDoubleBuffering(child);
        }
private T DeserializeDataFile<T>(string path)
{
    // Definition JSON is normalized in memory only and cached per file,
    // language and write time; data files are never rewritten.
    if (typeof(T) == typeof(EcuDefinition))
    {
        try
        {
            // The key changes when the UI language or the file's write time changes, so an edited
            // file or a language switch is normalized again. Only the normalized text is cached,
            // and each call deserializes it into new objects.
            string cacheKey = path + "|" + SelectedUiLanguage() + "|" + System.IO.File.GetLastWriteTimeUtc(path).Ticks.ToString();
            string cachedNormalizedJson;
            if (_normalizedDefinitionJsonCache.TryGetValue(cacheKey, out cachedNormalizedJson))
                return _json.Deserialize<T>(cachedNormalizedJson);

            string raw = NormalizeDataJsonValueNulls(System.IO.File.ReadAllText(path));
            string normalizedJson = NormalizeSdxNetLocalizedTextMapsForDisplay(raw);
            // The cache is emptied rather than trimmed. With 16 entries present, the next new file
            // clears all of them and leaves just itself.
            if (_normalizedDefinitionJsonCache.Count >= 16) _normalizedDefinitionJsonCache.Clear();
            _normalizedDefinitionJsonCache[cacheKey] = normalizedJson;
            return _json.Deserialize<T>(normalizedJson);
        }
        catch
        {
            // Fall through to the normal reader.
        }
    }
    // Reached by non-definition types, and by definitions when any step above throws.
    // DeserializeDataJson repeats the same normalization without the cache.
    return DeserializeDataJson<T>(System.IO.File.ReadAllText(path));
}


/// <summary>
/// Normalizes null fields for every type. Language maps are resolved only for EcuDefinition.
/// </summary>
private T DeserializeDataJson<T>(string json)
{
    string normalized = NormalizeDataJsonValueNulls(json);
    if (typeof(T) == typeof(EcuDefinition)) normalized = NormalizeSdxNetLocalizedTextMapsForDisplay(normalized);
    return _json.Deserialize<T>(normalized);
}


/// <summary>
/// JavaScriptSerializer.DeserializeObject yields nested Dictionary&lt;string, object&gt; and
/// object[] values, which ResolveLocalizedTextNode walks. Text that does not parse is returned
/// unchanged. The input string is re-serialized only when some map was replaced, otherwise it is
/// returned as given.
/// </summary>
private string NormalizeSdxNetLocalizedTextMapsForDisplay(string json)
{
    if (string.IsNullOrWhiteSpace(json)) return json;
    object root;
    try { root = _json.DeserializeObject(json); }
    catch { return json; }

    bool changed = false;
    ResolveLocalizedTextNode(root, null, ref changed);
    return changed ? _json.Serialize(root) : json;
}

/// <summary>
/// Walks objects and arrays depth-first and replaces qualifying name and description values in
/// place, setting changed whenever it does.
/// </summary>
private void ResolveLocalizedTextNode(object node, Dictionary<string, object> parent, ref bool changed)
{
    Dictionary<string, object> dict = node as Dictionary<string, object>;
    if (dict != null)
    {
        // The keys are copied first because assigning dict[key] while enumerating dict.Keys would
        // throw InvalidOperationException.
        List<string> keys = dict.Keys.ToList();
        foreach (string key in keys)
        {
            object child = dict[key];
            Dictionary<string, object> childDict = child as Dictionary<string, object>;

            // Only the user-facing name and description fields are replaced
            // when they hold a language map.
            if ((string.Equals(key, "name", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(key, "description", StringComparison.OrdinalIgnoreCase)) &&
                IsSdxNetLanguageMap(childDict))
            {
                // The rawTextRefs entry of the same object supplies the string id for the marker
                // used when no language value is usable. A replaced value is not descended into.
                dict[key] = ResolveSdxNetLanguageMap(childDict, GetRawStringId(dict, key));
                changed = true;
                continue;
            }

            ResolveLocalizedTextNode(child, dict, ref changed);
        }
        return;
    }

    object[] arr = node as object[];
    if (arr != null)
    {
        foreach (object item in arr) ResolveLocalizedTextNode(item, parent, ref changed);
    }
}

/// <summary>
/// Counts as a language map when at least one known code is present and every value is null or a
/// string. {"en":"Pump","it":"Pompa"} qualifies; {"en":"x","n":1} does not, and neither does
/// {"xx":"a"}.
/// </summary>
private static bool IsSdxNetLanguageMap(Dictionary<string, object> map)
{
    if (map == null || map.Count == 0) return false;
    string[] known = { "de", "en", "es", "fr", "it", "zh", "da", "ja" };
    bool hasKnown = known.Any(k => map.ContainsKey(k));
    if (!hasKnown) return false;
    foreach (object value in map.Values)
    {
        if (value != null && !(value is string)) return false;
    }
    return true;
}

/// <summary>
/// Tries the UI language, then en, it, de, fr, es, da and zh, with Distinct dropping a repeated
/// preferred code. "ja" is tried only as the preferred code. Example: preferred fr with
/// {"en":"|T|","it":"Pompa"} skips the missing fr and the token in en, then returns "Pompa". Next
/// come any remaining values in map order, and last an MDB_STRING_ID marker.
/// </summary>
private string ResolveSdxNetLanguageMap(Dictionary<string, object> map, string stringId)
{
    string preferred = SelectedSdxNetLanguageCode();
    List<string> candidates = new List<string>();
    if (!string.IsNullOrWhiteSpace(preferred)) candidates.Add(preferred);
    candidates.Add("en");
    candidates.Add("it");
    candidates.AddRange(new string[] { "de", "fr", "es", "da", "zh" });

    foreach (string code in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
    {
        string value = CleanSdxNetDisplayCandidate(GetMapString(map, code));
        if (!string.IsNullOrWhiteSpace(value)) return value;
    }

    foreach (KeyValuePair<string, object> kv in map)
    {
        string value = CleanSdxNetDisplayCandidate(Convert.ToString(kv.Value));
        if (!string.IsNullOrWhiteSpace(value)) return value;
    }

    return !string.IsNullOrWhiteSpace(stringId) ? "MDB_STRING_ID:" + stringId : "MDB_STRING_ID:?";
}

/// <summary>
/// Maps the UI language's display name to a map code. Both the native and English names give "ja",
/// and a null or unlisted name gives "en".
/// </summary>
private string SelectedSdxNetLanguageCode()
{
    string selected = SelectedUiLanguage();
    if (selected != null)
    {
        switch (selected)
        {
            case "Italiano": return "it";
            case "Français": return "fr";
            case "Español": return "es";
            case "Deutsch": return "de";
            case "English": return "en";
            case "Dansk": return "da";
            case "日本語":
            case "Japanese": return "ja";
        }
    }
    return "en";
}

private static string GetMapString(Dictionary<string, object> map, string key)
{
    if (map == null || string.IsNullOrWhiteSpace(key)) return string.Empty;
    object value;
    return map.TryGetValue(key, out value) ? Convert.ToString(value) : string.Empty;
}

/// <summary>
/// Blank text and unresolved tokens both come back empty, so the resolver moves on to the next
/// candidate.
/// </summary>
private static string CleanSdxNetDisplayCandidate(string value)
{
    string text = CleanText(value);
    if (string.IsNullOrWhiteSpace(text)) return string.Empty;

    // Unresolved string table references of the form |...| are not display text.
    if (LooksLikeUnresolvedSdxNetToken(text)) return string.Empty;
    return text;
}

/// <summary>
/// True when the text starts with '|' and has another '|' after it. "|A|" is a token, while "|A"
/// and "A|B|" are not.
/// </summary>
private static bool LooksLikeUnresolvedSdxNetToken(string text)
{
    string t = CleanText(text);
    return t.Length >= 2 && t[0] == '|' && t.IndexOf('|', 1) > 0;
}

/// <summary>
/// Returns the string id stored under the field's name in the parent's rawTextRefs object, or an
/// empty string when either is missing.
/// </summary>
private static string GetRawStringId(Dictionary<string, object> parent, string fieldName)
{
    if (parent == null || string.IsNullOrWhiteSpace(fieldName)) return string.Empty;
    object refsObject;
    if (!parent.TryGetValue("rawTextRefs", out refsObject)) return string.Empty;
    Dictionary<string, object> refs = refsObject as Dictionary<string, object>;
    if (refs == null) return string.Empty;
    object value;
    return refs.TryGetValue(fieldName, out value) ? Convert.ToString(value) : string.Empty;
}


private static string NormalizeDataJsonValueNulls(string json)
{
    // Explicit null numeric fields such as "nEcu": null and "baud": null
    // become 0.
    if (string.IsNullOrEmpty(json)) return json;

    // The key and separator are kept through group 1 and only the literal null is rewritten,
    // ignoring case, so "Baud" : null becomes "Baud" : 0. The pattern matches anywhere in the
    // text, whatever the nesting depth.
    json = System.Text.RegularExpressions.Regex.Replace(
        json,
        "(\\\"(?:nEcu|baud|readTimeoutMs|writeTimeoutMs|decimals|numbytes|maxRunMs|timeoutMs|command_source_count)\\\"\\s*:\\s*)null",
        "${1}0",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    // lsb and offset get the same null-to-0 rewrite in a second pattern.
    json = System.Text.RegularExpressions.Regex.Replace(
        json,
        "(\\\"(?:lsb|offset)\\\"\\s*:\\s*)null",
        "${1}0",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    // Explicit null boolean flags (for example iso2: null) become false.
    json = System.Text.RegularExpressions.Regex.Replace(
        json,
        "(\\\"(?:iso1|iso2|can|rs232|safeModeDefault|current|locked|enabled|safe|verified|abort_verified|vehicle_validated|ok)\\\"\\s*:\\s*)null",
        "${1}false",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    return json;
}

/// <summary>
/// Empties the catalogue first, so a missing file or a load error leaves it empty instead of
/// keeping old rows.
/// </summary>
private void LoadSafeFunctionCatalogue()
        {
            _safeFunctionCatalogue.Clear();

            try
            {
                // SAFE_FUNCTIONS come from the shared function catalogue,
                // not from the selected vehicle/ECU JSON file.
                string ksd2Path = Path.Combine(_dataDir ?? string.Empty, "safe-functions", "ksd2_catalogue.json");
                // A null _dataDir turns the path into the relative
                // "safe-functions/ksd2_catalogue.json".
                if (!File.Exists(ksd2Path))
                {
                    AppendLog("Function group catalogue not found.");
                    return;
                }

                // The list type skips the definition cache and gets only the null-field
                // normalization. Entries that are null or have a blank function_name are dropped,
                // and the logged count covers only the kept rows.
                List<SafeFunctionCatalogueEntry> entries = DeserializeDataFile<List<SafeFunctionCatalogueEntry>>(ksd2Path);
                if (entries != null)
                    _safeFunctionCatalogue.AddRange(entries.Where(r => r != null && !string.IsNullOrWhiteSpace(r.function_name)));

                AppendLog("Function group catalogue loaded: " + _safeFunctionCatalogue.Count + " rows.");
            }
            catch (Exception ex)
            {
                AppendLog("Function group catalogue load error: " + ex.Message);
            }
        }
    }
}
