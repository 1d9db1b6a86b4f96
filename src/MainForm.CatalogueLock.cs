/*
 * Gates diagnostic functions behind a confirmed ECU connection and controls which vehicle models
 * can be picked and how the diagnostic backend is chosen. Vehicle source tags are reduced to
 * uppercase letter-and-digit tokens and mapped onto canonical groups, which drive both the
 * data-source filter and model visibility. ApplyDiagnosticMode switches between simulation, real
 * J2534 and native provider backends, closing the session and resetting the catalogue when the
 * mode actually changes. The catalogue follows a lock/unlock cycle:
 * ResetCatalogueUntilEcuConnected clears grids and locks, UnlockCatalogueAfterEcuConnect loads the
 * definition and discovers functions, and EnsureCatalogueConnectedForMainDiagnostics checks both
 * flags before an action runs. The _loadingSelections flag is raised while combos are changed in
 * code and restored in finally blocks, and developer mode is persisted to a key=value settings
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Reads a chosen log file and only counts and reports marker lines; nothing is
        /// transmitted. Matching is a case-insensitive substring test, so one line can land in
        /// several tallies: "RX fault DTC" counts once as RX and once as fault, and the three
        /// totals can add up to more than the line count.
        /// </summary>
        private void ImportNativeProviderReplayLog()
        {
            try
            {
                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Title = "Import native provider replay/log file";
                    dlg.Filter = "Log/Text files (*.log;*.txt;*.json;*.csv)|*.log;*.txt;*.json;*.csv|All files (*.*)|*.*";
                    dlg.Multiselect = false;
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;

                    string path = dlg.FileName;
                    // The whole file is read into memory; any read error, such as a locked or
                    // missing file, goes to the catch block below.
                    string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                    // Substring matching means words such as "sending" also count as send markers.
                    int txLines = lines.Count(delegate(string l){ return l.IndexOf("TX", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("send", StringComparison.OrdinalIgnoreCase) >= 0; });
                    int rxLines = lines.Count(delegate(string l){ return l.IndexOf("RX", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("recv", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("receive", StringComparison.OrdinalIgnoreCase) >= 0; });
                    int faultLines = lines.Count(delegate(string l){ return l.IndexOf("fault", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("DTC", StringComparison.OrdinalIgnoreCase) >= 0; });

                    AppendLog("Native Provider replay/log imported: " + path);
                    AppendLog("Replay summary: lines=" + lines.Length + ", TX/send markers=" + txLines + ", RX/receive markers=" + rxLines + ", fault/DTC markers=" + faultLines + ". No traffic sent.");
                    // The grid may not exist yet; the log and status are still updated in that
                    // case.
                    if (_nativeProviderGrid != null)
                    {
                        _nativeProviderGrid.Rows.Add("Replay/log import", "Imported", Path.GetFileName(path));
                        _nativeProviderGrid.Rows.Add("Replay/log summary", "Review", "Lines=" + lines.Length + ", TX/send=" + txLines + ", RX/receive=" + rxLines + ", fault/DTC=" + faultLines);
                    }
                    SetStatus("Native provider replay/log imported for review. No traffic was sent.");
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is recorded; the stack trace is dropped and the
                // dialog is already closed.
                AppendLog("Native Provider replay/log import failed: " + ex.Message);
                SetStatus("Native provider replay/log import failed. See Log.");
            }
        }

        /// <summary>
        /// Does nothing unless native provider mode is active. It forces the backend out of
        /// simulation and relabels the panel, but leaves the VCI and ECU connection flags as they
        /// are.
        /// </summary>
        private void ApplyNativeProviderModeSelection(bool reloadData)
        {
            if (!IsNativeProviderMode()) return;

            Backend.SetSimulation(false);
            if (_j2534Panel != null) _j2534Panel.Text = "Native Provider";
            RefreshNativeProviderStatus(false);
            SetStatus("Installed native provider/original backend mode selected. Last selected VCI remains available; action/procedure pages are unlocked through the existing SDx SafetyGate path.");
            AddInfoRow("mode", "NATIVE PROVIDER - " + SelectedNativeBackendProfile());
        }

        /// <summary>
        /// Maps the source combo's text to a mode key by prefix. A hidden combo, an empty selection
        /// or any exception yields "all". Examples: "SDC classic" gives "sdc", "WSDC32 data" gives
        /// "wsdc32", "SDx.NET" gives "sdx_net", and "Other" falls through to "all". "WSDC32" does
        /// not begin with "SDC", so the prefixes never clash.
        /// </summary>
        private string SelectedDataSourceMode()
        {
            try
            {
                string raw = _sourceGroupCombo != null && _sourceGroupCombo.Visible ? Convert.ToString(_sourceGroupCombo.SelectedItem) : "";
                if (string.IsNullOrWhiteSpace(raw)) raw = "All vehicle sources";
                raw = (raw ?? "").Trim();
                if (raw.StartsWith("SDC", StringComparison.OrdinalIgnoreCase)) return "sdc";
                if (raw.StartsWith("WSDC32", StringComparison.OrdinalIgnoreCase)) return "wsdc32";
                if (raw.StartsWith("SDx", StringComparison.OrdinalIgnoreCase) && !raw.StartsWith("SDC", StringComparison.OrdinalIgnoreCase)) return "sdx_net";
            }
            catch { }
            return "all";
        }

        /// <summary>
        /// A null vehicle never matches, while an unknown mode key lets every vehicle through. The
        /// sdx_net mode also accepts BACKEND_FORWARD vehicles.
        /// </summary>
        private bool VehicleMatchesSelectedDataSource(VehicleItem v)
        {
            if (v == null) return false;
            string mode = SelectedDataSourceMode();
            if (string.Equals(mode, "all", StringComparison.OrdinalIgnoreCase)) return true;
            var groups = VehicleSourceGroups(v);
            if (string.Equals(mode, "sdc", StringComparison.OrdinalIgnoreCase)) return groups.Contains("SDC");
            if (string.Equals(mode, "wsdc32", StringComparison.OrdinalIgnoreCase)) return groups.Contains("WSDC32");
            if (string.Equals(mode, "sdx_net", StringComparison.OrdinalIgnoreCase)) return groups.Contains("SDx_NET") || groups.Contains("BACKEND_FORWARD");
            return true;
        }

        /// <summary>
        /// Reduces a vehicle's groups to a single label by fixed priority: BACKEND_FORWARD, then
        /// SDx_NET, WSDC32 and SDC. A vehicle tagged only SD3 or with no tags is reported as
        /// "Other", and null gives an empty string.
        /// </summary>
        private static string VehicleSourceGroup(VehicleItem v)
        {
            if (v == null) return "";
            var groups = VehicleSourceGroups(v);
            if (groups.Contains("BACKEND_FORWARD")) return "BACKEND_FORWARD";
            if (groups.Contains("SDx_NET")) return "SDx_NET";
            if (groups.Contains("WSDC32")) return "WSDC32";
            if (groups.Contains("SDC")) return "SDC";
            return "Other";
        }

        /// <summary>
        /// Collects the groups from the sourceGroups list plus the single sourceGroup and source
        /// fields. The set ignores case, so the same group found in several fields is stored once.
        /// </summary>
        private static HashSet<string> VehicleSourceGroups(VehicleItem v)
        {
            HashSet<string> groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (v == null) return groups;
            if (v.sourceGroups != null)
            {
                foreach (string raw in v.sourceGroups) AddVehicleSourceGroupsFromRaw(groups, raw);
            }
            AddVehicleSourceGroupsFromRaw(groups, v.sourceGroup);
            AddVehicleSourceGroupsFromRaw(groups, v.source);
            return groups;
        }

        /// <summary>
        /// Matches by substring on the normalized token, so one raw value can add several groups.
        /// Example: "sdx-net / backend forward" becomes "SDXNETBACKENDFORWARD" and adds both
        /// BACKEND_FORWARD and SDx_NET. SD3 needs an exact token or "SD3VEHICLES", while SDC
        /// accepts any token that starts with SDC.
        /// </summary>
        private static void AddVehicleSourceGroupsFromRaw(HashSet<string> groups, string value)
        {
            if (groups == null || string.IsNullOrWhiteSpace(value)) return;
            string key = NormalizeVehicleSourceGroupToken(value);
            if (key.Contains("BACKENDFORWARD") || key.Contains("BACKENDFORWARD") || key.Contains("SOURCERAW")) groups.Add("BACKEND_FORWARD");
            if (key.Contains("SDXNET")) groups.Add("SDx_NET");
            if (key == "SD3" || key.Contains("SD3VEHICLES")) groups.Add("SD3");
            if (key.Contains("WSDC32")) groups.Add("WSDC32");
            if (key == "SDC" || key.StartsWith("SDC") || key.Contains("CLASSICSDC") || key.Contains("AUTOSD") || key.Contains("ECUSD")) groups.Add("SDC");
        }

        /// <summary>
        /// Unlike the substring matching used when collecting groups, this needs an exact token:
        /// "sdx net" normalizes to SDXNET and passes, but "SDC classic" becomes SDCCLASSIC and
        /// fails.
        /// </summary>
        private static bool IsKnownVehicleSourceGroup(string value)
        {
            string key = NormalizeVehicleSourceGroupToken(value);
            return key == "SDC" || key == "WSDC32" || key == "SDXNET" || key == "SD3" || key == "BACKENDFORWARD";
        }

        /// <summary>
        /// Returns the canonical spelling for a recognized token. Unrecognized input comes back
        /// unchanged, not normalized, and null becomes an empty string.
        /// </summary>
        private static string NormalizeVehicleSourceGroupName(string value)
        {
            string key = NormalizeVehicleSourceGroupToken(value);
            if (key == "BACKENDFORWARD") return "BACKEND_FORWARD";
            if (key == "SDXNET") return "SDx_NET";
            if (key == "SD3") return "SD3";
            if (key == "WSDC32") return "WSDC32";
            if (key == "SDC") return "SDC";
            return value ?? "";
        }

        /// <summary>
        /// Keeps only letters and digits and upper-cases them with the invariant culture, so
        /// "SDx.NET" and "sdx_net" both become "SDXNET". char.IsLetterOrDigit also keeps non-ASCII
        /// letters.
        /// </summary>
        private static string NormalizeVehicleSourceGroupToken(string value)
        {
            StringBuilder sb = new StringBuilder();
            string raw = value ?? "";
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

/// <summary>
/// Rebuilds the model combo from _vehicles using only the entries visible in the current mode. It
/// tries to keep the previous selection by matching id with an ordinal comparison. If the previous
/// vehicle is now hidden, it tears down any ECU session and clears the selection.
/// </summary>
private void RepopulateModelComboForVisibility(string reason)
{
    if (_modelCombo == null) return;
    // The current vehicle takes precedence over whatever the combo shows, so a connected vehicle
    // is what is checked for survival.
    VehicleItem selectedBeforeList = _currentVehicle ?? (_modelCombo.SelectedItem as VehicleItem);
    string selectedIdBeforeList = selectedBeforeList == null ? null : selectedBeforeList.id;
    bool oldLoading = _loadingSelections;
    VehicleItem restored = null;
    try
    {
        // The flag is restored in finally, so the caller's previous value comes back even if
        // filling the combo throws.
        _loadingSelections = true;
        _modelCombo.Items.Clear();
        foreach (VehicleItem v in _vehicles)
        {
            if (!IsVehicleVisibleToCurrentMode(v)) continue;
            _modelCombo.Items.Add(v);
            // The match is by id, not by reference, so the instance from the new list is the one
            // that gets reselected.
            if (selectedIdBeforeList != null && v != null && string.Equals(v.id, selectedIdBeforeList, StringComparison.Ordinal)) restored = v;
        }
        _modelCombo.DisplayMember = string.Empty;
        RefreshModelComboDisplay();
        if (restored != null)
        {
            _modelCombo.SelectedItem = restored;
        }
        else
        {
            // Without a surviving match the combo is explicitly blanked rather than left on an
            // arbitrary item.
            _modelCombo.SelectedIndex = -1;
            _modelCombo.Text = "";
        }
    }
    catch { }
    finally { _loadingSelections = oldLoading; }
    // Runs only when something was selected before and it is no longer visible. A connected
    // session is closed and both connection flags, the definition and the catalogue are reset
    // before the selection is cleared.
    if (selectedIdBeforeList != null && restored == null)
    {
        if (_ecuConnected)
        {
            AppendLog("Connected vehicle is no longer visible after visibility re-evaluation (" + (reason ?? "") + "). Closing ECU session.");
            // A failure while closing is ignored so the rest of the teardown still runs.
            try { AppendLog("Close J2534: " + Backend.Close()); } catch { }
            _ecuConnected = false;
            _vciConnected = false;
            ClearCurrentEcuDefinition("visibility-hidden-disconnect");
            ResetCatalogueUntilEcuConnected("visibility-hidden-disconnect");
            UpdateConnectionLights();
        }
        ClearModelEcuSelection("visibility-reeval-hidden:" + (reason ?? ""));
    }
    // Logged on every call, including when the selection survived.
    AppendLog("Model combo visibility re-evaluated (" + (reason ?? "") + "): " + _modelCombo.Items.Count + " visible model(s).");
}

        /// <summary>
        /// Trims the value and accepts 1, true, yes, on or lab in any case; an unset or blank
        /// variable counts as false.
        /// </summary>
        private static bool IsTruthyEnvironmentFlag(string name)
        {
            string v = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(v)) return false;
            v = v.Trim();
            return string.Equals(v, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(v, "on", StringComparison.OrdinalIgnoreCase)
                || string.Equals(v, "lab", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false regardless of any environment variable.
        /// </summary>
        private static bool IsTrafficLabFakeEcuRealVciEnabled()
        {
            return false;
        }

        /// <summary>
        /// Returns true regardless of the runtime flag or the stored setting.
        /// </summary>
        private bool IsDeveloperMode()
        {
            return true;
        }

        /// <summary>
        /// Only the exact text "1" forces the mode. The value is not trimmed, and "true" does not
        /// count.
        /// </summary>
        private bool IsDeveloperModeEnvironmentForced()
        {
            return string.Equals(Environment.GetEnvironmentVariable(BrandContext.Current.DevModeEnvironmentVariable), "1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts 1, true or yes in any case. A missing setting, or "on", reads as false.
        /// </summary>
        private bool ReadDeveloperModeSetting()
        {
            string value = GetSetting("DeveloperMode");
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Records the runtime flag, persists it and syncs the switch. Model visibility is
        /// re-evaluated only when the effective mode differs before and after the change; otherwise
        /// only a log line is written.
        /// </summary>
        private void SetDeveloperModeRuntime(bool enabled, string reason)
        {
            bool wasEffective = IsDeveloperMode();
            _developerModeRuntime = enabled;
            PersistDeveloperModeSetting(enabled);
            bool nowEffective = IsDeveloperMode();
            SetDeveloperModeSwitchChecked(nowEffective);
            if (wasEffective != nowEffective)
            {
                AppendLog("Developer mode changed at runtime (" + (reason ?? "") + "): " + (!nowEffective ? "OFF" : "ON") + ". Re-evaluating model visibility.");
                RepopulateModelComboForVisibility(reason ?? "developer-mode-runtime");
            }
            else
            {
                AppendLog("Developer mode setting updated (" + (reason ?? "") + "): " + (!nowEffective ? "OFF" : "ON") + ". Visibility unchanged.");
            }
        }

        /// <summary>
        /// Raises _updatingDeveloperModeSwitch while Checked is assigned and restores the earlier
        /// value afterwards, so the guard also works when calls are nested.
        /// </summary>
        private void SetDeveloperModeSwitchChecked(bool effectiveMode)
        {
            if (_developerModeSwitch == null) return;
            bool old = _updatingDeveloperModeSwitch;
            try
            {
                _updatingDeveloperModeSwitch = true;
                _developerModeSwitch.Checked = effectiveMode;
            }
            catch { }
            finally { _updatingDeveloperModeSwitch = old; }
        }

        /// <summary>
        /// Stores "1" or "0", both of which ReadDeveloperModeSetting understands. Failures are
        /// silently dropped.
        /// </summary>
        private void PersistDeveloperModeSetting(bool enabled)
        {
            try
            {
                SetSettingValue("DeveloperMode", enabled ? "1" : "0");
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole settings file. Keys match case-insensitively on the trimmed text
        /// before the first '=', and every matching line is replaced, so duplicates are all
        /// updated. Lines without '=' or starting with '=' are kept untouched. Example:
        /// "developermode = 0" becomes "DeveloperMode=1". A null value is written as empty, and any
        /// IO error loses the change silently.
        /// </summary>
        private void SetSettingValue(string key, string value)
        {
            try
            {
                Directory.CreateDirectory(_settingsDir);
                List<string> lines = new List<string>();
                if (File.Exists(_settingsPath)) lines.AddRange(File.ReadAllLines(_settingsPath));
                bool replaced = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    int eq = lines[i].IndexOf('=');
                    if (eq <= 0) continue;
                    string existingKey = lines[i].Substring(0, eq).Trim();
                    if (string.Equals(existingKey, key, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = key + "=" + (value ?? "");
                        replaced = true;
                    }
                }
                if (!replaced) lines.Add(key + "=" + (value ?? ""));
                File.WriteAllLines(_settingsPath, lines.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// Outside all-brand mode every non-null vehicle is visible; in all-brand mode only
        /// vehicles whose brand is licensed are shown.
        /// </summary>
        private bool IsVehicleVisibleToCurrentMode(VehicleItem v)
        {
            if (v == null) return false;
            return !IsAllBrandMode() || IsVehicleBrandLicensedInAllMode(v);
        }

        private void ApplyDiagnosticMode(bool reloadData)
        {
            bool oldSimulation = _simulationMode;
            // The simulation choice comes from the selected device; a missing combo passes null to
            // IsSimulationDevice.
            bool newSimulation = IsSimulationDevice(_deviceCombo == null ? null : _deviceCombo.SelectedItem);
            bool modeChanged = !(oldSimulation == newSimulation);
            // The busy indicator is shown only for a user-driven reload that actually switches
            // mode. busyOwner ensures the finally block hides only what this call showed.
            bool busyOwner = reloadData && !_loadingDevices && modeChanged;
            if (busyOwner) ShowModeSwitchLoading(newSimulation);
            try
            {
                _simulationMode = newSimulation;
                Backend.SetSimulation(_simulationMode);

                // The native provider path returns early after refreshing the UI. It skips the
                // close and reset below, but the finally block still hides the indicator.
                if (!_simulationMode && IsNativeProviderMode())
                {
                    ApplyNativeProviderModeSelection(reloadData);
                    UpdateConnectionLights();
                    UpdateLicenseLockedUi();
                    UpdateCatalogueAvailabilityUi();
                    return;
                }

                // A reload stops the live timer and closes the backend before clearing both
                // connection flags, even when the mode stays the same.
                if (reloadData && !_loadingDevices)
                {
                    if (_liveTimer != null && _liveTimer.Enabled) _liveTimer.Stop();
                    try { Backend.Close(); }
                    catch { }
                    _vciConnected = false;
                    _ecuConnected = false;
                    // A real mode change locks the catalogue, reloads data and clears the
                    // Model/ECU selection. The same mode with a new VCI only refreshes lights and
                    // lock state, so the selection is kept.
                    if (modeChanged)
                    {
                        ResetCatalogueUntilEcuConnected("mode-switch");
                        LoadData();
                        ClearModelEcuSelection("mode-switch");
                    }
                    else
                    {
                        UpdateConnectionLights();
                        UpdateCatalogueAvailabilityUi();
                    }
                }
                if (_simulationMode)
                {
                    // Without a reload, entering simulation still drops the connection flags, but
                    // not while devices are being loaded.
                    if (!_loadingDevices && !reloadData)
                    {
                        _vciConnected = false;
                        _ecuConnected = false;
                    }
                    if (_j2534Panel != null) _j2534Panel.Text = "SDconnect";
                    SetStatus("Simulation mode selected. Select Model/ECU, then press Connect ECU in Main Diagnostics.");
                    AddInfoRow("mode", "SIMULATION");
                }
                else
                {
                    if (_j2534Panel != null) _j2534Panel.Text = "SDconnect";
                    Backend.SetSimulation(false);
                    // The status text tells the user whether the selection was kept, based on
                    // modeChanged.
                    SetStatus(modeChanged ? "Real VCI mode selected. Select Model/ECU, then press Connect ECU in Main Diagnostics." : "VCI changed. Model/ECU selection kept; definitions were not reloaded.");
                    AddInfoRow("mode", "REAL - J2534 vehicle mode");
                }
                UpdateConnectionLights();
                UpdateLicenseLockedUi();
                UpdateCatalogueAvailabilityUi();
            }
            finally
            {
                if (busyOwner) HideModeSwitchLoading();
            }
        }

        /// <summary>
        /// Shows the marquee, sets the status and pumps pending messages so the text paints before
        /// long synchronous work. It returns true only when this path completed; on an exception it
        /// still sets the status but returns false, so EndBusyWindow will not touch the progress
        /// bar.
        /// </summary>
        private bool BeginBusyWindow(string statusText)
        {
            try
            {
                if (_modeSwitchProgress != null)
                {
                    _modeSwitchProgress.Visible = true;
                    _modeSwitchProgress.MarqueeAnimationSpeed = 28;
                    _modeSwitchProgress.Refresh();
                }
                SetStatus(statusText ?? "Loading...");
                this.Refresh();
                Application.DoEvents();
                return true;
            }
            catch
            {
                SetStatus(statusText ?? "Loading...");
                try { this.Refresh(); Application.DoEvents(); }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Does nothing for a caller that did not successfully start the busy window.
        /// </summary>
        private void EndBusyWindow(bool owner)
        {
            if (!owner) return;
            try
            {
                if (_modeSwitchProgress != null)
                {
                    _modeSwitchProgress.MarqueeAnimationSpeed = 0;
                    _modeSwitchProgress.Visible = false;
                }
                this.Refresh();
                Application.DoEvents();
            }
            catch { }
        }

        private void ShowModeSwitchLoading(bool toSimulation)
        {
            // Ownership is kept in a field because showing and hiding happen in separate calls.
            _modeSwitchBusyOwner = BeginBusyWindow(toSimulation ? "Switching to SIMULATION..." : "Switching to REAL VCI...");
        }

        private void HideModeSwitchLoading()
        {
            // The field is reset after use so a later hide without a matching show does nothing.
            EndBusyWindow(_modeSwitchBusyOwner);
            _modeSwitchBusyOwner = false;
            try { this.Refresh(); Application.DoEvents(); }
            catch { }
        }

        /// <summary>
        /// Chooses the lock message by UI language name and falls back to English for any unlisted
        /// language.
        /// </summary>
        private string TextCatalogueLockedUntilConnect()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return ReleaseUiText("Forbind ECU fÃ¸rst");
            if (lang == "Italiano") return "Collegare prima la ECU";
            if (lang == "Français") return "Connectez d'abord l'ECU";
            if (lang == "Español") return "Conecte primero la ECU";
            if (lang == "Deutsch") return "Zuerst ECU verbinden";
            if (IsJapaneseLanguageName(lang)) return ReleaseUiText("Ã¥â€¦Ë†Ã£Â\u0081Â«ECUÃ£â€šâ€™Ã¦Å½Â¥Ã§Â¶Å¡Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€ž");
            return "Connect ECU first";
        }

        /// <summary>
        /// Applies two separate rules. Selection controls are disabled and dimmed whenever an ECU
        /// is connected. The fault label shows the lock text whenever the catalogue is not both
        /// unlocked and connected. Example: connected but not yet unlocked gives disabled combos
        /// and the lock text.
        /// </summary>
        private void UpdateCatalogueAvailabilityUi()
        {
            bool available = _catalogueUnlocked && _ecuConnected;
            bool selectionLocked = _ecuConnected;
            try
            {
                if (_deviceCombo != null) _deviceCombo.Enabled = !selectionLocked;
                if (_sourceGroupCombo != null) _sourceGroupCombo.Enabled = !selectionLocked;
                if (_brandCombo != null) _brandCombo.Enabled = !selectionLocked;
                if (_modelCombo != null) _modelCombo.Enabled = !selectionLocked;
                if (_ecuCombo != null) _ecuCombo.Enabled = !selectionLocked;
                if (_isoRouteCombo != null) _isoRouteCombo.Enabled = !selectionLocked;
                if (_modelPanel != null) _modelPanel.ForeColor = selectionLocked ? System.Drawing.Color.DimGray : System.Drawing.SystemColors.ControlText;
                if (_ecuPanel != null) _ecuPanel.ForeColor = selectionLocked ? System.Drawing.Color.DimGray : System.Drawing.SystemColors.ControlText;
                if (_j2534Panel != null) _j2534Panel.ForeColor = selectionLocked ? System.Drawing.Color.DimGray : System.Drawing.SystemColors.ControlText;
                if (!available)
                {
                    if (_faultStatusLabel != null) _faultStatusLabel.Text = TextCatalogueLockedUntilConnect();
                }
            }
            catch { }
        }

        
        /// <summary>
        /// Clears the current vehicle, ECU, definition, route and VIN with _loadingSelections
        /// raised, then resets the info grid and fault view. Coding grids are wiped only when the
        /// reason contains "brand-switch".
        /// </summary>
        private void ClearModelEcuSelection(string reason)
        {
            bool oldLoading = _loadingSelections;
            try
            {
                _loadingSelections = true;
                _currentVehicle = null;
                _currentCatalogEcu = null;
                _currentDefinition = null;
                _currentDefinitionPath = null;
                ClearActiveIsoRoute();
                // The ECU combo loses all its items, while the model combo keeps its list and only
                // loses its selection.
                if (_ecuCombo != null) { _ecuCombo.Items.Clear(); _ecuCombo.SelectedIndex = -1; _ecuCombo.Text = ""; }
                UpdateIsoRouteSelector(null);
                if (_modelCombo != null) { _modelCombo.SelectedIndex = -1; _modelCombo.Text = ""; }
                ClearVinField();
            }
            catch { }
            finally { _loadingSelections = oldLoading; }

            try
            {
                if (_infoGrid != null) { _infoGrid.Rows.Clear(); AddInfoRow("selection", "Select Model/ECU, then press Connect ECU in Main Diagnostics"); }
                if (_faultStatusLabel != null) _faultStatusLabel.Text = TextCatalogueLockedUntilConnect();
                ShowMiddleView("faults");
            }
            catch { }
            // Called outside the try blocks so the lock state is refreshed even if resetting the
            // controls threw.
            UpdateCatalogueAvailabilityUi();
            // Brand-scoped coding/procedure pages are wiped immediately when the clear was caused by a brand switch.
            if (!string.IsNullOrWhiteSpace(reason) && reason.IndexOf("brand-switch", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                ClearCodingProcedureGrids();
            }
            AppendLog("Model/ECU selection cleared: " + (reason ?? ""));
        }

        // Wipes the Coding & Programming / Procedure grids and their guide labels back to their
        // "Select an ECU-specific procedure" empty state.
        private void ClearCodingProcedureGrids()
        {
            // The procedure state fields are reset together with the grids, so the two refresh
            // calls at the end render the empty state.
            try
            {
                if (_programmingGrid != null) _programmingGrid.Rows.Clear();
                if (_procedureGrid != null) _procedureGrid.Rows.Clear();
                _selectedGuidedProcedure = null;
                if (_procedureGuideTitleLabel != null) _procedureGuideTitleLabel.Text = TranslateUiRuntimeText("Select an ECU-specific procedure");
                if (_procedureGuideContextLabel != null) _procedureGuideContextLabel.Text = "";
                _activeProcedureSteps.Clear();
                _activeProcedureStepIndex = 0;
                _completedProcedureStepIndexes.Clear();
                _activeProcedureWarningAccepted = false;
                _activeProcedureLastStepExecuted = false;
                _selectedProcedureRestorePath = "";
                RefreshProcedureStepsGrid();
                RefreshProcedureGuideControls();
            }
            catch { }
        }

        // Forces the Mercedes coding/procedure catalog to reload and the view/write/check/restore pages to rebuild
        // for the CURRENT brand, instead of reusing a cache or leaving the previous brand's preview in place.
        private void ReloadCodingProcedurePagesAfterBrandChange()
        {
            // An error from invalidating the cache is ignored so the grids are still cleared and
            // the pages rebuilt.
            try { MercedesCodingProcedureCatalog.InvalidateCache(); } catch { }
            ClearCodingProcedureGrids();
            RefreshLicenseDependentUiAfterBrandChange();
        }

        /// <summary>
        /// Leaves the connection and the selection alone. It also drops the marker that simulation
        /// faults were loaded, which is set again on unlock.
        /// </summary>
        private void ClearCurrentEcuDefinition(string reason)
        {
            _simulationFaultsLoadedIntoMainDiagnostics = false;
            _currentDefinition = null;
            _currentDefinitionPath = null;
            AppendLog("ECU definition cleared: " + (reason ?? ""));
        }

        /// <summary>
        /// Returns false only when no vehicle or ECU is selected; a missing definition still
        /// returns true, and live communication is used instead. The busy window is shown only when
        /// the form is visible.
        /// </summary>
        private bool LoadSelectedEcuDefinitionForConnection()
        {
            if (_currentVehicle == null || _currentCatalogEcu == null) return false;
            bool busy = this.Visible && BeginBusyWindow("Loading ECU definition before ECU init...");
            try
            {
                // Nulling the definition first forces a fresh load, because
                // EnsureSelectedEcuDefinitionLoaded keeps any definition already held.
                _currentDefinition = null;
                _currentDefinitionPath = null;
                EnsureSelectedEcuDefinitionLoaded();
                if (_currentDefinition != null)
                    AppendLog("ECU definition loaded before init: " + (_currentDefinitionPath ?? ""));
                else
                    AppendLog("No converted ECU definition loaded before init; live vehicle communication will be used where available.");
                return true;
            }
            finally { EndBusyWindow(busy); }
        }

        private void ResetCatalogueUntilEcuConnected(string reason)
        {
            // The flags and the safe function catalogue are cleared before the UI, so they are
            // reset even if clearing the controls throws.
            _catalogueUnlocked = false;
            _preserveConnectionDuringCatalogueSelection = false;
            _safeFunctionCatalogue.Clear();
            try
            {
                if (_paramGrid != null) _paramGrid.Rows.Clear();
                if (_actuatorGrid != null) _actuatorGrid.Rows.Clear();
                if (_cycleGrid != null) _cycleGrid.Rows.Clear();
                if (_programmingGrid != null) _programmingGrid.Rows.Clear();
                if (_faultResultsGrid != null) _faultResultsGrid.Rows.Clear();
                if (_faultStatusLabel != null) _faultStatusLabel.Text = TextCatalogueLockedUntilConnect();
                if (_infoGrid != null) { _infoGrid.Rows.Clear(); AddInfoRow("selection", "Select Model/ECU, then press Connect ECU in Main Diagnostics"); }
                ShowMiddleView("faults");
            }
            catch { }
            UpdateCatalogueAvailabilityUi();
            AppendLog("Diagnostic functions locked until ECU connection: " + (reason ?? ""));
        }

        private void UnlockCatalogueAfterEcuConnect(string reason)
        {
            // Unlocking comes first. The preserve-connection flag is raised while the definition,
            // functions and faults load and restored in finally, even if discovery throws.
            _catalogueUnlocked = true;
            bool oldPreserveConnection = _preserveConnectionDuringCatalogueSelection;
            try
            {
                _preserveConnectionDuringCatalogueSelection = true;
                EnsureSelectedEcuDefinitionLoaded();
                // The safe function catalogue is loaded only in simulation mode and only when it
                // is still empty, so repeated unlocks do not reload it.
                if (IsSimulationMode() && _safeFunctionCatalogue.Count == 0) LoadSafeFunctionCatalogue();
                if (IsSimulationMode()) EnsureSimulationBridgeCaptureArmed();
                if (_currentVehicle != null && _currentCatalogEcu != null)
                {
                    ShowEcuInfo(_currentVehicle, _currentCatalogEcu);
                }
                if (IsSimulationMode()) _simulationFaultsLoadedIntoMainDiagnostics = true;
                RefreshMappedTextRows();
                LoadDefinitionFaultRows();
                RunAutomaticFunctionDiscoveryForCurrentEcu(reason);
            }
            finally
            {
                _preserveConnectionDuringCatalogueSelection = oldPreserveConnection;
            }
            UpdateCatalogueAvailabilityUi();
            AppendLog("Diagnostic functions available after ECU connection: " + (reason ?? ""));
        }

        private void EnsureSelectedEcuDefinitionLoaded()
        {
            // Missing vehicle or ECU values are taken from the combos only when unset, so existing
            // selections win.
            if (_currentVehicle == null && _modelCombo != null) _currentVehicle = _modelCombo.SelectedItem as VehicleItem;
            if (_currentCatalogEcu == null && _ecuCombo != null) _currentCatalogEcu = _ecuCombo.SelectedItem as EcuCatalogItem;
            if (_currentVehicle == null || _currentCatalogEcu == null) return;
            // All-scan selections never load a single definition, and an existing definition is
            // kept as it is.
            if (IsAllScanEcu(_currentCatalogEcu) || IsAllScanSelection()) return;
            if (_currentDefinition != null) return;
            try
            {
                // The definition is looked up by vehicle and ECU name. A missing index entry or
                // file leaves the definition null, and load errors are only logged.
                EcuDefIndexItem def = FindDefinition(_currentVehicle.name, _currentCatalogEcu.name);
                if (def == null || string.IsNullOrWhiteSpace(def.file)) return;
                _currentDefinitionPath = DefinitionPathForIndex(def);
                if (File.Exists(_currentDefinitionPath))
                {
                    _currentDefinition = DeserializeDataFile<EcuDefinition>(_currentDefinitionPath);
                }
                else AppendLog("Definition file missing: " + _currentDefinitionPath);
            }
            catch (Exception ex) { AppendLog("Definition load error: " + ex.Message); }
        }

        /// <summary>
        /// Both the connection and the unlocked catalogue are required. Otherwise it shows the lock
        /// text, logs the blocked action, marks the action status red and returns false so the
        /// caller can stop.
        /// </summary>
        private bool EnsureCatalogueConnectedForMainDiagnostics(string actionName)
        {
            if (_ecuConnected && _catalogueUnlocked) return true;
            string msg = TextCatalogueLockedUntilConnect();
            if (_faultStatusLabel != null) _faultStatusLabel.Text = msg;
            ShowMiddleView("faults");
            AppendLog((actionName ?? "Main Diagnostics") + " blocked until ECU connection is confirmed.");
            SetActionStatus(TextFunctionBlocked(), Color.Firebrick);
            return false;
        }
    }
}
