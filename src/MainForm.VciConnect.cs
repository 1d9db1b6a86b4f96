/*
 * Chooses the VCI entry to preselect from saved settings, checks the selected interface, and
 * connects or disconnects an ECU through one of three routes: simulation, a detected native
 * provider, or a J2534 DLL driven via Backend. Backend calls return JSON text. JsonOk and JsonBool
 * read it with the form's _json serializer and fall back to substring checks when parsing does not
 * settle the value. Command and read results become TX/RX log lines and ExecutedReportEvent
 * entries through AppendCommandExecutionTrace. Connection state lives in _vciConnected and
 * _ecuConnected, which each route sets before UpdateConnectionLights so the lights match the
 * outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using JallaLix.App;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Picks the combo entry that matches the saved communication mode and the last used
        /// device, and changes nothing when the list is empty. Native provider mode matches by
        /// backend profile. Simulation mode takes the first simulation entry. Otherwise J2534
        /// entries are searched by the saved DLL, key, file and name. If nothing matches, index 0
        /// is selected, whatever kind of entry it is.
        /// </summary>
        private void SelectLastUsedVci()
        {
            if (_deviceCombo.Items.Count == 0) return;

            string mode = GetSetting("CommunicationMode");
            string backendProfile = GetSetting("NativeBackendProfile");
            string lastDll = GetSetting("LastVciDll");
            string lastName = GetSetting("LastVciName");
            string lastKey = GetSetting("LastVciKey");
            string lastFile = GetSetting("LastVciDllFile");
            // When only the full DLL path was saved, its file name is derived so that a device
            // whose DLL sits in another folder can still match by file name in the loop below.
            if (String.IsNullOrEmpty(lastFile) && !String.IsNullOrEmpty(lastDll)) lastFile = Path.GetFileName(lastDll);

            // Both conditions are needed: native mode with a blank profile skips this loop and
            // falls through to the J2534 search, since there is no profile to compare.
            if (String.Equals(mode, CommunicationModeNativeProvider, StringComparison.OrdinalIgnoreCase)
                && !String.IsNullOrWhiteSpace(backendProfile))
            {
                for (int ni = 0; ni < _deviceCombo.Items.Count; ni++)
                {
                    if (IsNativeProviderDevice(_deviceCombo.Items[ni])
                        && String.Equals(NativeProviderProfileFromDevice(_deviceCombo.Items[ni]), backendProfile, StringComparison.OrdinalIgnoreCase))
                    {
                        _deviceCombo.SelectedIndex = ni;
                        return;
                    }
                }
            }

            // In simulation mode the first simulation entry wins; if the list has none, the J2534
            // search below still runs.
            if (String.Equals(mode, CommunicationModeSimulation, StringComparison.OrdinalIgnoreCase))
            {
                for (int si = 0; si < _deviceCombo.Items.Count; si++)
                {
                    if (IsSimulationDevice(_deviceCombo.Items[si]))
                    {
                        _deviceCombo.SelectedIndex = si;
                        return;
                    }
                }
            }

            // found stays -1 until a device matches. The loop breaks at the first device that
            // passes any of the five tests, so list order decides between devices, not which test
            // matched. For example, if entry 2 matches only by name substring and entry 4 by exact
            // DLL path, entry 2 is chosen.
            int found = -1;
            for (int i = 0; i < _deviceCombo.Items.Count; i++)
            {
                JDeviceInfo device = _deviceCombo.Items[i] as JDeviceInfo;
                // Simulation entries, native provider entries and items that are not JDeviceInfo
                // are never chosen by the saved J2534 settings.
                if (device == null || IsSimulationDevice(device) || IsNativeProviderDevice(device)) continue;
                if (!String.IsNullOrEmpty(lastDll) && String.Equals(device.dll, lastDll, StringComparison.OrdinalIgnoreCase)) { found = i; break; }
                if (!String.IsNullOrEmpty(lastKey) && String.Equals(device.key, lastKey, StringComparison.OrdinalIgnoreCase)) { found = i; break; }
                if (!String.IsNullOrEmpty(lastFile) && String.Equals(Path.GetFileName(device.dll), lastFile, StringComparison.OrdinalIgnoreCase)) { found = i; break; }
                if (!String.IsNullOrEmpty(lastName) && String.Equals(device.name, lastName, StringComparison.OrdinalIgnoreCase)) { found = i; break; }
                // Loosest test: the saved name only has to appear somewhere inside the device
                // name, ignoring case. So a saved "Cable" also matches "USB Cable 2".
                if (!String.IsNullOrEmpty(lastName) && !String.IsNullOrEmpty(device.name) && device.name.IndexOf(lastName, StringComparison.OrdinalIgnoreCase) >= 0) { found = i; break; }
            }
            // Falls back to the first entry when nothing matched, even if that entry is a
            // simulation or native provider device.
            _deviceCombo.SelectedIndex = found < 0 ? 0 : found;
        }
        /// <summary>
        /// Builds a comma-separated list of the enabled line types in the fixed order ISO1, ISO2,
        /// CAN, RS232. For example, iso1 and can set gives "ISO1, CAN". A null LineInfo, or one
        /// with no flags set, gives an empty string.
        /// </summary>
        private static string FormatLines(LineInfo lineInfo)
        {
            if (lineInfo == null) return "";
            List<string> names = new List<string>();
            if (lineInfo.iso1) names.Add("ISO1");
            if (lineInfo.iso2) names.Add("ISO2");
            if (lineInfo.can) names.Add("CAN");
            if (lineInfo.rs232) names.Add("RS232");
            return String.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Appends one entry to _executedReportEvents, stamped with local time, the current mode
        /// and the ECU title. Every non-simulation mode, native provider included, is labelled as
        /// real live communication. Blank TX or RX becomes "-". Any exception, including one from
        /// CleanText or CurrentEcuTitle, is swallowed, so recording a report entry never interrupts
        /// the caller's command flow.
        /// </summary>
        private void RecordExecutionReportEvent(string type, string name, string txHex, string rxHex, bool accepted, string details)
        {
            try
            {
                _executedReportEvents.Add(new ExecutedReportEvent
                {
                    Time = DateTime.Now,
                    Type = CleanText(type),
                    Name = CleanText(name),
                    Mode = !IsSimulationMode() ? "Real live vehicle communication" : CommunicationModeSimulation,
                    Ecu = CurrentEcuTitle(),
                    Tx = !String.IsNullOrWhiteSpace(txHex) ? CleanText(txHex) : "-",
                    Rx = !String.IsNullOrWhiteSpace(rxHex) ? CleanText(rxHex) : "-",
                    Result = accepted ? "Accepted" : "Failed",
                    Details = CleanText(details)
                });
            }
            catch { }
        }

        /// <summary>
        /// For actions that only touch local files, the literal "local/file" fills both TX and RX,
        /// so the report shows no bus traffic for them.
        /// </summary>
        private void RecordLocalExecutionReportEvent(string type, string name, string detail, bool accepted)
        {
            RecordExecutionReportEvent(type, name, "local/file", "local/file", accepted, detail);
        }

        /// <summary>
        /// Writes three log lines (TX, RX, result) and one report event for a command. A blank TX
        /// or RX shows as "-" and a blank label becomes "Command", so every field has a value. The
        /// normalised TX and RX are also what the report event stores.
        /// </summary>
        private void AppendCommandExecutionTrace(string commandLabel, string txHex, string rxHex, bool accepted)
        {
            string txText = (CleanText(txHex) ?? String.Empty).Trim();
            string rxText = (CleanText(rxHex) ?? String.Empty).Trim();
            if (String.IsNullOrWhiteSpace(txText)) txText = "-";
            if (String.IsNullOrWhiteSpace(rxText)) rxText = "-";

            string label = (CleanText(commandLabel) ?? String.Empty).Trim();
            if (String.IsNullOrWhiteSpace(label)) label = "Command";

            AppendLog("TX sent: " + txText);
            AppendLog("RX Received: " + rxText);
            AppendLog("Result: " + label + " " + (accepted ? "Accepted" : "Failed"));
            RecordExecutionReportEvent(label, label, txText, rxText, accepted, "Command trace");
        }

        /// <summary>
        /// Logs the outcome of a backend plan execution. The label is chosen from the plan flags: a
        /// programming/coding procedure first, then a cycle, otherwise an actuator run. A null plan
        /// keeps "Command".
        /// </summary>
        private void AppendCommandExecutionTraceFromBackend(SafeFunctionPlan plan, string resultJson)
        {
            string label = "Command";
            if (plan != null)
            {
                if (plan.ProgrammingCodingProcedure) label = "Command";
                else if (plan.Cycle) label = "Cycles Run";
                else label = "Actuator Run";
            }

            // TX text falls back in order: txHex, then tx, then a preview built from the plan.
            // This way a result without echoed TX still logs what was meant to be sent.
            string tx = JsonString(resultJson, "txHex");
            if (String.IsNullOrWhiteSpace(tx)) tx = JsonString(resultJson, "tx");
            if (String.IsNullOrWhiteSpace(tx)) tx = BuildPlanTxPreview(plan);

            string rx = ExtractRxHexSummaryFromBackendResult(resultJson);
            bool ok = JsonOk(resultJson);
            bool commandSent = JsonBool(resultJson, "commandSent");
            bool simulation = JsonBool(resultJson, "simulation");
            bool noTx = JsonBool(resultJson, "noTx");
            // A run is accepted only when ok is true and something shows it took effect: the
            // command was sent, it ran in simulation, or an RX reply exists while noTx is not set.
            // For example, ok=true with commandSent, simulation and noTx all false and an empty RX
            // gives Failed. The same with RX "01 02" gives Accepted. With noTx=true, that RX no
            // longer counts.
            bool accepted = ok && (commandSent || simulation || (!noTx && !String.IsNullOrWhiteSpace(rx)));

            AppendCommandExecutionTrace(label, tx, rx, accepted);
        }

        /// <summary>
        /// Applies the same acceptance rule as for backend plans, but there is no plan to build a
        /// TX preview from, so a missing TX is logged as "-". Any exception goes to the log instead
        /// of reaching the caller.
        /// </summary>
        private void AppendReadProbeExecutionTrace(string commandLabel, string resultJson)
        {
            try
            {
                string tx = JsonString(resultJson, "txHex");
                if (String.IsNullOrWhiteSpace(tx)) tx = JsonString(resultJson, "tx");
                string rx = ExtractRxHexSummaryFromBackendResult(resultJson);
                bool ok = JsonOk(resultJson);
                bool commandSent = JsonBool(resultJson, "commandSent");
                bool simulation = JsonBool(resultJson, "simulation");
                bool noTx = JsonBool(resultJson, "noTx");
                bool accepted = ok && (commandSent || simulation || (!noTx && !String.IsNullOrWhiteSpace(rx)));
                AppendCommandExecutionTrace(commandLabel, tx, rx, accepted);
            }
            catch (Exception ex)
            {
                AppendLog("Read/communication trace failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns StartHex when it is set. Otherwise it joins CommandType, PayloadHex and
        /// TrailerHex with single spaces, skipping blank parts. For example, CommandType "31" with
        /// PayloadHex "01 02" and no trailer gives "31 01 02". Without StartHex or PayloadHex the
        /// preview is empty, even if CommandType is set.
        /// </summary>
        private string BuildPlanTxPreview(SafeFunctionPlan plan)
        {
            if (plan == null) return String.Empty;
            if (!String.IsNullOrWhiteSpace(plan.StartHex)) return plan.StartHex;
            if (!String.IsNullOrWhiteSpace(plan.PayloadHex))
            {
                string type = (CleanText(plan.CommandType) ?? String.Empty).Trim();
                string payload = (CleanText(plan.PayloadHex) ?? String.Empty).Trim();
                string trailer = (CleanText(plan.TrailerHex) ?? String.Empty).Trim();
                List<string> parts = new List<string>();
                if (!String.IsNullOrWhiteSpace(type)) parts.Add(type);
                if (!String.IsNullOrWhiteSpace(payload)) parts.Add(payload);
                if (!String.IsNullOrWhiteSpace(trailer)) parts.Add(trailer);
                return String.Join(" ", parts.ToArray()).Trim();
            }
            return String.Empty;
        }

        /// <summary>
        /// Collects RX text from the flat keys rxHex, responseHex, rxData and response, then from
        /// the rx and stopRx values. The parts are joined with " | " after dropping
        /// case-insensitive duplicates, keeping first-seen order. For example, rxHex "01 02" with
        /// rx [{"hex":"01 02"},{"data":"03"}] gives "01 02 | 03". Input that is not a JSON object,
        /// or any parse error, yields an empty string.
        /// </summary>
        private string ExtractRxHexSummaryFromBackendResult(string resultJson)
        {
            try
            {
                Dictionary<string,object> root = _json.DeserializeObject(resultJson) as Dictionary<string,object>;
                if (root == null) return String.Empty;

                List<string> parts = new List<string>();
                string[] keys = new string[] {"rxHex", "responseHex", "rxData", "response"};
                foreach (string key in keys)
                {
                    if (root.ContainsKey(key) && root[key] != null)
                    {
                        string value = (CleanText(Convert.ToString(root[key])) ?? String.Empty).Trim();
                        if (!String.IsNullOrWhiteSpace(value)) parts.Add(value);
                    }
                }

                AddRxHexParts(parts, root.ContainsKey("rx") ? root["rx"] : null);
                AddRxHexParts(parts, root.ContainsKey("stopRx") ? root["stopRx"] : null);
                return String.Join(" | ", parts.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Accepts either a plain string or a sequence. The string check comes first because a
        /// string is itself enumerable and would otherwise be walked character by character. A
        /// literal "[]" text is skipped in both branches.
        /// </summary>
        private void AddRxHexParts(List<string> parts, object rxObj)
        {
            if (parts == null || rxObj == null) return;
            string text = rxObj as string;
            if (text != null)
            {
                string clean = (CleanText(text) ?? String.Empty).Trim();
                if (!String.IsNullOrWhiteSpace(clean) && clean != "[]") parts.Add(clean);
                return;
            }

            System.Collections.IEnumerable items = rxObj as System.Collections.IEnumerable;
            if (items == null) return;
            foreach (object item in items)
            {
                // An object item contributes its hex field, or its data field only when hex is
                // absent or null. Any other item is added as text when it is not blank.
                Dictionary<string,object> dict = item as Dictionary<string,object>;
                if (dict != null)
                {
                    if (dict.ContainsKey("hex") && dict["hex"] != null)
                    {
                        string value = (CleanText(Convert.ToString(dict["hex"])) ?? String.Empty).Trim();
                        if (!String.IsNullOrWhiteSpace(value)) parts.Add(value);
                    }
                    else if (dict.ContainsKey("data") && dict["data"] != null)
                    {
                        string value = (CleanText(Convert.ToString(dict["data"])) ?? String.Empty).Trim();
                        if (!String.IsNullOrWhiteSpace(value)) parts.Add(value);
                    }
                }
                else
                {
                    string value = (CleanText(Convert.ToString(item)) ?? String.Empty).Trim();
                    if (!String.IsNullOrWhiteSpace(value) && value != "[]") parts.Add(value);
                }
            }
        }

        /// <summary>
        /// Reads the top-level boolean ok field. When parsing fails, or ok is missing or not a
        /// boolean, it falls back to a case-insensitive search for the exact text "ok":true. That
        /// search only matches with no whitespace around the colon. A null input gives false.
        /// </summary>
        private bool JsonOk(string json)
        {
            try
            {
                Dictionary<string, object> root = _json.DeserializeObject(json) as Dictionary<string, object>;
                if (root != null && root.ContainsKey("ok") && root["ok"] is bool) return (bool)root["ok"];
            }
            catch { }
            return json != null && json.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Uses the same pattern for any key: a real boolean value wins, otherwise the text
        /// "key":true is searched for. A missing key therefore reads as false.
        /// </summary>
        private bool JsonBool(string json, string key)
        {
            try
            {
                Dictionary<string, object> root = _json.DeserializeObject(json) as Dictionary<string, object>;
                if (root != null && root.ContainsKey(key) && root[key] is bool) return (bool)root[key];
            }
            catch { }
            return json != null && json.IndexOf("\"" + key + "\":true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the value as text via Convert.ToString, so numbers and booleans come back in
        /// their .NET string form, for example True. A missing key, a null value or unparsable
        /// input gives an empty string, never null.
        /// </summary>
        private string JsonString(string json, string key)
        {
            try
            {
                Dictionary<string, object> root = _json.DeserializeObject(json) as Dictionary<string, object>;
                if (root != null && root.ContainsKey(key) && root[key] != null) return Convert.ToString(root[key]);
            }
            catch { }
            return String.Empty;
        }

        /// <summary>
        /// Returns null rather than 0 when the key is missing, null or not convertible, so callers
        /// can tell an absent value from zero.
        /// </summary>
        private double? JsonDouble(string json, string key)
        {
            try
            {
                Dictionary<string, object> root = _json.DeserializeObject(json) as Dictionary<string, object>;
                if (root != null && root.ContainsKey(key) && root[key] != null) return Convert.ToDouble(root[key]);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tests the selected interface without connecting an ECU and returns whether the VCI is
        /// usable. Simulation reports success without touching hardware. Native provider mode
        /// reflects only whether the provider was detected. The J2534 route opens the DLL, connects
        /// ISO9141, sends a K-line probe and tries a 5-baud init, stopping at the first hard
        /// failure.
        /// </summary>
        private bool CheckSelectedVci()
        {
            if (IsSimulationMode())
            {
                _vciConnected = true;
                UpdateConnectionLights();
                SetStatus("Simulation mode: virtual VCI check OK. No J2534 DLL opened for direct UI TX; Backend capture/forward can still be armed.");
                AppendLog("Simulation Check VCI: virtual OK / direct UI TX disabled.");
                return true;
            }

            if (IsNativeProviderMode())
            {
                RefreshNativeProviderStatus(false);
                bool nativeOk = (_nativeProviderLastResult != null && _nativeProviderLastResult.Detected);
                _vciConnected = nativeOk;
                UpdateConnectionLights();
                SetStatus(nativeOk
                    ? "Native provider detected. Last selected VCI remains available; live action/procedure pages are unlocked through SDx SafetyGate."
                    : "Native provider missing. Install the original/native driver/software first; SDx does not install drivers.");
                AppendLog("Native Provider Check: " + SelectedNativeBackendProfile() + " / " + (nativeOk ? "Detected" : "Missing") + " / actions-procedures=unlocked-through-SDx-SafetyGate");
                return nativeOk;
            }

            JDeviceInfo device = _deviceCombo.SelectedItem as JDeviceInfo;

            if (device == null)
            {
                AppendLog("No J2534 device selected.");
                return false;
            }

            // Settings are saved before any Backend call, so they are written even if a later
            // hardware step fails.
            SaveSettings();
            // Baud defaults to 9600 and is replaced only by a positive baud in the loaded
            // definition's j2534 block.
            uint baud = 9600;
            if (_currentDefinition != null && _currentDefinition.j2534 != null && _currentDefinition.j2534.baud > 0)
            {
                baud = (uint)_currentDefinition.j2534.baud;
            }

            // The slow-init address defaults to 0x10 and is replaced only when the definition
            // supplies slowInitAddress text, which ParseUInt converts.
            uint addr = 0x10;
            if (_currentDefinition != null && _currentDefinition.j2534 != null && _currentDefinition.j2534.slowInitAddress != null)
            {
                addr = ParseUInt(_currentDefinition.j2534.slowInitAddress, 0x10);
            }

            AppendLog("Check VCI started: " + device.name);
            AppendLog("DLL: " + device.dll);

            string open = Backend.OpenDll(device.dll);
            AppendLog("PassThruOpen: " + open);
            // A failed open clears both flags, so the lights show neither a VCI nor an ECU.
            if (!JsonOk(open))
            {
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                SetStatus("Check VCI failed. See Log.");
                return false;
            }

            string iso = Backend.TestIso9141(baud);
            AppendLog("ISO9141 connect @ " + baud + ": " + iso);
            if (!JsonOk(iso))
            {
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                SetStatus("Check VCI failed at ISO9141 connect. See Log.");
                return false;
            }
            // The VCI is marked connected as soon as ISO9141 succeeds, before the probe and 5-baud
            // steps run.
            _vciConnected = true;
            UpdateConnectionLights();

            string traffic = Backend.KLineActivityProbe();
            AppendLog("K-line physical TX probe: " + traffic);

            string fiveBaud = Backend.TryFiveBaud(addr);
            AppendLog("5-baud init address 0x" + addr.ToString("X2") + ": " + fiveBaud);

            // A 5-baud result is a hard failure only when it is neither ok nor flagged with a
            // warning.
            if (!JsonOk(fiveBaud) && !JsonBool(fiveBaud, "warning"))
            {
                SetStatus("Check VCI failed at 5-baud init. See Log.");
                return false;
            }

            // A warning without initOk still passes the VCI check: the interface answered ISO9141
            // even though the 5-baud init was not confirmed, and the ECU flag is left unchanged.
            if (JsonBool(fiveBaud, "warning") && !JsonBool(fiveBaud, "initOk"))
            {
                _vciConnected = true;
                UpdateConnectionLights();
                SetStatus("VCI OK: ISO9141 works. Physical TX probe sent. 5-baud not confirmed. ECU is not connected.");
                return true;
            }

            _vciConnected = true;
            UpdateConnectionLights();
            SetStatus("Check VCI OK. VCI open, ISO9141, physical TX probe, and 5-baud passed.");
            return true;

        }

        /// <summary>
        /// Acts as a toggle: with an ECU connected it disconnects. Otherwise it connects through
        /// the first route that applies: all-scan selection, simulation, native provider, or a
        /// J2534 DLL. The simulation, native and J2534 routes call UnlockCatalogueAfterEcuConnect
        /// and TryDetectVinFromConnectedEcu only on success, after setting both flags and updating
        /// the lights.
        /// </summary>
        private void ConnectSelectedEcu()
        {
            if (_ecuConnected)
            {
                // This runs before the J2534 channel is closed, and only while the live timer is
                // enabled.
                if (_liveTimer.Enabled)
                    StartLive();

                AppendLog("Disconnect ECU requested.");
                AppendLog("Close J2534: " + Backend.Close());
                _ecuConnected = false;
                _vciConnected = false;
                // Clears the ISO route captured at connect time, so the next successful connect
                // captures it again from the current selection.
                ClearActiveIsoRoute();

                // Keep the selected Model/ECU visible after disconnect, but unload
                // the loaded ECU definition/catalogue and lock diagnostics again.
                // The real ECU XML/catalogue is loaded again by Connect ECU before
                // enabling Init/Read/Actuators/Live again.
                ClearCurrentEcuDefinition("disconnect-keep-selection");
                ResetCatalogueUntilEcuConnected("disconnect-clear-definition-keep-selection");
                UpdateConnectionLights();
                ApplyLanguage();
                ClearVinField();
                UpdateWindowTitleWithVin();

                // Shows the ECU info again for the kept Model/ECU selection, since the definition
                // was just cleared.
                if (_currentVehicle != null && _currentCatalogEcu != null)
                    ShowEcuInfo(_currentVehicle, _currentCatalogEcu);

                SetStatus("ECU disconnected. Model/ECU selection kept; ECU definition cleared and will reload before next ECU init.");
                AppendLog("Disconnect ECU: Model/ECU selection kept; ECU definition cleared.");
                return;
            }

            if (_currentVehicle == null || _currentCatalogEcu == null)
            {
                if (_faultStatusLabel != null) _faultStatusLabel.Text = "Select Model/ECU first";
                SetStatus("Select Model and ECU before Connect ECU.");
                AppendLog("Connect ECU blocked: no Model/ECU selected.");
                SetActionStatus(TextFunctionBlocked(), Color.Firebrick);
                return;
            }

            // The selection is checked again after the VIN detection attempt. If it is no longer
            // the all-scan selection, the connect continues down the normal routes below.
            if (IsAllScanSelection())
            {
                TryRunVinDetectBeforeAllScanConnect();
                if (IsAllScanSelection())
                {
                    ConnectAllObd2Scan();
                    return;
                }
            }

            // SDx.NET / semi-translation connect guard.
            // This must run before Simulation is overridden or a J2534 device is opened.
            if (IsSimulationMode())
            {
                // Simulation still loads the definition first, because the SdxNetConnectHandler
                // check below works on _currentDefinition.
                if (!LoadSelectedEcuDefinitionForConnection())
                {
                    SetStatus("Select Model and ECU before Connect ECU.");
                    return;
                }

                if (IsBackendForwardOrNotMappedForwardOnlyDefinition())
                {
                    AppendLog("Simulation SOURCE/not-mapped connect: no native TX; catalogue opens for review and live vehicle communication tagging only.");
                    LogRuntimeBackendForwardDecision("Simulation Connect ECU");
                }

                if (SdxNetConnectHandler.IsSdxNet(_currentDefinition))
                {
                    SdxNetConnectPlan plan = SdxNetConnectHandler.BuildPlan(_currentDefinition,
                        _currentVehicle == null ? null : _currentVehicle.name,
                        _currentCatalogEcu == null ? null : _currentCatalogEcu.name,
                        true);
                    AppendLog(plan.Log);
                    // Only the enum's default value lets the simulation connect continue. Any
                    // other result clears both flags and leaves the catalogue locked.
                    if (plan.Result != default(SdxNetConnectResult))
                    {
                        _vciConnected = false;
                        _ecuConnected = false;
                        UpdateConnectionLights();
                        SetStatus("SDx simulation connect blocked: invalid init metadata. See Log.");
                        AppendLog("SDx Connect: " + plan.Result + ". Simulation catalogue not unlocked.");
                        return;
                    }
                }

                // Success path: the route is captured before the flags are set, and the info rows
                // are added and pinned to the top before the catalogue is unlocked.
                CaptureActiveIsoRouteFromSelection();
                _vciConnected = true;
                _ecuConnected = true;
                UpdateConnectionLights();
                ApplyLanguage();
                AddInfoRow("connection", "Simulation ECU connected - Backend capture/forward available");
                AddIsoSessionInfoRow(_currentCatalogEcu);
                AppendLog("ISO/KWP simulation session selected: " + GetIsoSessionInfoValue());
                EnsureCurrentConnectionInfoRowsOnTop();
                UnlockCatalogueAfterEcuConnect("simulation");
                SetStatus("Simulation ECU connected. Simulation function list is now available.");
                AppendLog("Simulation ECU connect: virtual OK / simulation function list unlocked.");
                TryDetectVinFromConnectedEcu();
                return;
            }


            // Native provider connect loads the definition and then refreshes detection. No DLL is
            // opened on this route, and both flags follow the detection result.
            if (IsNativeProviderMode())
            {
                if (!LoadSelectedEcuDefinitionForConnection())
                {
                    SetStatus("Select Model and ECU before Connect ECU.");
                    return;
                }

                // Native Provider / Original Backend is not a second raw protocol stack.
                // Connect arms the existing SDx ECU workflow and forwards later execution
                // only through the already installed provider / safety gate path.
                RefreshNativeProviderStatus(false);
                // A null last result counts as not detected.
                bool nativeOk = (_nativeProviderLastResult != null && _nativeProviderLastResult.Detected);
                if (!nativeOk)
                {
                    _vciConnected = false;
                    _ecuConnected = false;
                    UpdateConnectionLights();
                    SetStatus("Native provider missing. Install the original/native driver/software first; SDx does not install drivers.");
                    AppendLog("Native Provider Connect blocked: " + SelectedNativeBackendProfile() + " missing/not detected.");
                    return;
                }

                CaptureActiveIsoRouteFromSelection();
                _vciConnected = true;
                _ecuConnected = true;
                UpdateConnectionLights();
                ApplyLanguage();
                AddInfoRow("connection", "Native Provider / Original Backend armed - " + SelectedNativeBackendProfile());
                AddInfoRow("native_provider", "Detected / Not verified - live action/procedure pages unlocked");
                AddIsoSessionInfoRow(_currentCatalogEcu);
                EnsureCurrentConnectionInfoRowsOnTop();
                UnlockCatalogueAfterEcuConnect("native-provider-original-backend");
                SetStatus("Native Provider ECU context armed. Actions, cycles, and procedures are unlocked through existing SDx SafetyGate/provider routing.");
                AppendLog("Native Provider Connect: profile=" + SelectedNativeBackendProfile() + "; detected=true; raw legacy execution=false; actions-procedures=unlocked.");
                TryDetectVinFromConnectedEcu();
                return;
            }

            // The J2534 route needs a JDeviceInfo selection; any other item type is treated as no
            // selection.
            JDeviceInfo device = _deviceCombo.SelectedItem as JDeviceInfo;

            if (device == null)
            {
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                SetStatus("No J2534 VCI selected.");
                return;
            }

            SaveSettings();

            // Load the selected ECU file before init so init uses the selected real file.
            if (!LoadSelectedEcuDefinitionForConnection())
            {
                SetStatus("Select Model and ECU before Connect ECU.");
                return;
            }

            // This only logs the decision; the connect continues on the J2534 route either way.
            if (IsBackendForwardOrNotMappedForwardOnlyDefinition())
            {
                AppendLog("Vehicle communication: selected ECU will open a native J2534 ISO9141 channel for live communication.");
                LogRuntimeBackendForwardDecision("Real Connect ECU");
            }

            // SdxNet definitions leave this method inside this block in every case. Either the
            // mapped real-world connect runs, or both flags are cleared and no Backend call is
            // made.
            if (SdxNetConnectHandler.IsSdxNet(_currentDefinition))
            {
                SdxNetConnectPlan plan = SdxNetConnectHandler.BuildPlan(_currentDefinition,
                    _currentVehicle == null ? null : _currentVehicle.name,
                    _currentCatalogEcu == null ? null : _currentCatalogEcu.name,
                    false);
                AppendLog(plan.Log);

                // SDx.NET wraps an original ECU definition. It is allowed to open J2534 only
                // when the mapped ECU init payload/address can be extracted 1:1. Otherwise,
                // report/bridge mode must remain passive: no init TX, no read loop, no actuator TX.
                if (plan.Result == SdxNetConnectResult.MappedInitTxRxAllowed && plan.TxAllowed)
                {
                    ConnectSdxNetMappedRealWorld(device, plan);
                    return;
                }

                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                if (plan.Result == SdxNetConnectResult.BlockedInvalidInit)
                {
                    SetStatus("SDx ECU connect blocked: invalid/missing mapped init profile. No J2534 TX performed.");
                    AppendLog("SDx Connect: BLOCKED_INVALID_INIT. Correct the mapped 1:1 profile before activation.");
                }
                else
                {
                    SetStatus("SDx ECU connect blocked: mapped init profile is not openable. No J2534 TX performed.");
                    AppendLog("SDx Connect: " + plan.Result + ". No TX performed.");
                }
                return;
            }

            // Uses the same defaults as CheckSelectedVci: 9600 baud and slow-init address 0x10,
            // unless the definition supplies values.
            uint baud = 9600;
            if (_currentDefinition != null && _currentDefinition.j2534 != null && _currentDefinition.j2534.baud > 0)
            {
                baud = (uint)_currentDefinition.j2534.baud;
            }

            uint addr = 0x10;
            if (_currentDefinition != null && _currentDefinition.j2534 != null && _currentDefinition.j2534.slowInitAddress != null)
            {
                addr = ParseUInt(_currentDefinition.j2534.slowInitAddress, 0x10);
            }
            // The address is then passed through the selected ISO route, and the returned value is
            // the one logged and used for 5-baud init.
            addr = GetSelectedIsoRouteSlowInitAddress(addr);

            AppendLog("Connect ECU started: " + device.name);
            AppendLog("ISO/KWP init using selected ISO address: " + GetSelectedIsoRouteDisplay() + " / 5-baud init address 0x" + addr.ToString("X2"));
            AppendLog("DLL: " + device.dll);

            string open = Backend.OpenDll(device.dll);
            AppendLog("PassThruOpen: " + open);
            if (!JsonOk(open))
            {
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                SetStatus("Connect ECU failed. See Log.");
                return;
            }

            string iso = Backend.TestIso9141(baud);
            AppendLog("ISO9141 connect @ " + baud + ": " + iso);
            // On ISO9141 failure the opened DLL is closed again, so no J2534 handle stays open
            // after a failed connect.
            if (!JsonOk(iso))
            {
                AppendLog("Close J2534 after ISO9141 connect failed: " + Backend.Close());
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                SetStatus("Connect ECU failed at ISO9141 connect. See Log.");
                return;
            }

            // The VCI is up, but the ECU is not counted as connected until 5-baud init confirms
            // it.
            _vciConnected = true;
            _ecuConnected = false;
            UpdateConnectionLights();

            string traffic = Backend.KLineActivityProbe();
            AppendLog("K-line physical TX probe: " + traffic);

            string fiveBaud = Backend.TryFiveBaud(addr);
            AppendLog("5-baud init address 0x" + addr.ToString("X2") + ": " + fiveBaud);

            // Connect is stricter than CheckSelectedVci: only an explicit initOk true continues. A
            // warning or a missing initOk closes J2534 and keeps the catalogue locked. For
            // example, {"ok":true,"warning":true} fails here even though the VCI check accepts it.
            if (!JsonBool(fiveBaud, "initOk"))
            {
                ClearActiveIsoRoute();
                AppendLog("Close J2534 after no confirmed ECU init: " + Backend.Close());
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                ApplyLanguage(); // keep Functions buttons/catalogue locked after failed Connect ECU
                ResetCatalogueUntilEcuConnected("ecu-init-not-confirmed");
                AddInfoRow("connection", "ECU init not confirmed");
                AddInfoRow("traffic_probe", traffic);
                AddInfoRow("init_warning", "5-baud init not confirmed; diagnostic functions remain locked");
                EnsureCurrentConnectionInfoRowsOnTop();
                AppendLog("Vehicle communication: ECU init was not confirmed; diagnostic functions remain locked to prevent unsafe reads after timeout.");
                SetStatus("ECU init was not confirmed. Check vehicle power, selected ECU, K-line/breakout wiring, then reconnect.");
                return;
            }

            if (_currentDefinition != null)
            {
                // A missing protocol block gives the family "unknown" and suppresses the
                // init_address row.
                string family = _currentDefinition.protocol == null ? "unknown" : _currentDefinition.protocol.family;
                string addrText = _currentDefinition.protocol == null ? "" : FormatValue(_currentDefinition.protocol.address);

                string protocolTraffic = Backend.ProtocolTrafficProbe(family);
                AppendLog("Protocol traffic probe: " + protocolTraffic);

                // The route is captured before the flags are set and the lights updated, matching
                // the simulation and native paths.
                CaptureActiveIsoRouteFromSelection();
                _vciConnected = true;
                _ecuConnected = true;
                UpdateConnectionLights();
                ApplyLanguage();
                AddInfoRow("connection", TextEcuInitConfirmed());
                AddIsoSessionInfoRow(_currentCatalogEcu);
                AddInfoRow("protocol_engine", family + " / " + TextReadOnly());
                AddInfoRow("traffic_probe", protocolTraffic);
                if (!String.IsNullOrEmpty(addrText)) AddInfoRow("init_address", addrText);
                EnsureCurrentConnectionInfoRowsOnTop();
                UnlockCatalogueAfterEcuConnect("real-vci-definition");
                SetStatus("ECU connected/initialized. Functions are available; live vehicle communication is used for real diagnostic reads.");
                TryDetectVinFromConnectedEcu();

            }
            else
            {
                // Without a loaded definition the ECU is still marked connected and the catalogue
                // unlocked, but no protocol probe runs and no info rows are added.
                CaptureActiveIsoRouteFromSelection();
                _vciConnected = true;
                _ecuConnected = true;
                UpdateConnectionLights();
                UnlockCatalogueAfterEcuConnect("real-vci-generic-init");
                SetStatus("ECU init confirmed. Functions are available; select model/ECU before diagnostic actions.");
                TryDetectVinFromConnectedEcu();
            }
        }
    }
}
