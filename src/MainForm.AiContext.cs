/*
 * Collects the main form's diagnostic state as plain text for the AI assistant: brand, model, ECU,
 * VIN, license, the fault and parameter grids, the raw TX/RX log and the text of all descendant
 * combo and text boxes. The AI panel opens only under a PRO license. It receives
 * BuildAiContextSnapshot, BuildAiDiagnosticDataPack, ExecuteAiAllowedCommand and
 * JalvalixAiAppendLog as callbacks, so it can ask for fresh state while the dialog is open.
 * Operator replies come from a small modal dialog. Each reply is joined to a snapshot taken on the
 * UI thread, routed on a thread-pool thread, and posted back to the TX/RX window with BeginInvoke.
 * The shared fields _aiLiveAssistantActive and _aiCurrentOperatorContext are set here and read by
 * every later snapshot. A separate helper matches the VIN to a model before an ALL scan and
 * selects that model and an ALL ECU entry in the combos.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        // ------------------------------------------------------------------
        // JALVALIX AI live assistant - TX/RX log and diagnostic context
        // ------------------------------------------------------------------

        private void TryRunVinDetectBeforeAllScanConnect()
        {
            // Any exception is caught and only logged, so a failed VIN match never throws to the
            // caller that is starting the ALL scan.
            try
            {
                if (!IsAllScanSelection())
                    return;

                // Read before the model and ECU combos are changed below, because this value
                // decides which ALL entry is reselected after the ECU list is rebuilt.
                bool isAllPin = IsAllPinSelection();
                string vin = VinFromTextBoxOrEmpty();
                if (!JalvalixVinDetect.IsPlausibleVin(vin))
                {
                    AppendLog("VIN Detect before ALL scan: enter a valid VIN to auto-select model before ALL scan.");
                    return;
                }

                // When no brand context is set, an empty key is passed to the matcher.
                string brandKey = BrandContext.Current == null ? string.Empty : BrandContext.Current.Key;
                JalvalixVinMatchResult vinMatch = JalvalixVinDetect.MatchVehicle(brandKey, _dataDir, _vehicles, vin);
                if (!vinMatch.Success || string.IsNullOrWhiteSpace(vinMatch.MatchedModelId))
                {
                    AppendLog("VIN Detect before ALL scan: no model match for VIN " + vin + ".");
                    return;
                }

                // The match result carries only a model id, so the VehicleItem is looked up in
                // _vehicles by case-insensitive id. If no item has that id, the method returns
                // without logging anything.
                VehicleItem matched = null;
                foreach (VehicleItem v in _vehicles)
                {
                    if (v != null && string.Equals(v.id, vinMatch.MatchedModelId, StringComparison.OrdinalIgnoreCase))
                    {
                        matched = v;
                        break;
                    }
                }
                if (matched == null)
                    return;

                _currentVehicle = matched;
                // The finally clears _loadingSelections even if setting SelectedIndex throws, so
                // the flag cannot stay raised.
                _loadingSelections = true;
                try
                {
                    // When _modelCombo is null the loop does nothing, but _currentVehicle has
                    // already been set above.
                    for (int i = 0; _modelCombo != null && i < _modelCombo.Items.Count; i++)
                    {
                        VehicleItem v = _modelCombo.Items[i] as VehicleItem;
                        if (v != null && string.Equals(v.id, matched.id, StringComparison.OrdinalIgnoreCase))
                        {
                            _modelCombo.SelectedIndex = i;
                            break;
                        }
                    }
                }
                finally
                {
                    _loadingSelections = false;
                }

                // The ECU combo is refilled for the new model and then searched for the first
                // entry that fits the captured mode: ALL-OBD2 when not ALL-pin, ALL-pin otherwise.
                // If nothing fits, the ECU selection stays as PopulateEcuCombo left it.
                PopulateEcuCombo();

                for (int i = 0; _ecuCombo != null && i < _ecuCombo.Items.Count; i++)
                {
                    EcuCatalogItem ecu = _ecuCombo.Items[i] as EcuCatalogItem;
                    if ((!isAllPin && IsAllObd2Ecu(ecu)) || (isAllPin && IsAllPinEcu(ecu)))
                    {
                        _ecuCombo.SelectedIndex = i;
                        _currentCatalogEcu = ecu;
                        break;
                    }
                }

                // The VIN is written back and detection refreshed only after a model was matched
                // and selected.
                SetVinTextBoxValue(vin, true);
                RefreshVinFromDetection();
                // Uses the matcher's model name when it is not null, and otherwise the name of the
                // list item.
                AppendLog("VIN Detect before ALL scan matched: " + (vinMatch.MatchedModelName ?? matched.name));
            }
            catch (Exception ex)
            {
                AppendLog("VIN Detect before ALL scan error: " + ex.Message);
            }
        }

        private void OpenAiControlPanel()
        {
            // The AI button passes a situation prompt with "AI button" as the source and an empty
            // extra argument.
            OpenAiControlPanelWithPrompt(BuildAiFunctionSituationPrompt("AI button", string.Empty));
        }

        private void OpenAiControlPanelWithPrompt(string prompt)
        {
            try
            {
                // The license is checked first. Without PRO the panel is never built, the live
                // flag is left unchanged, and the refusal is logged through JalvalixAiAppendLog.
                if (!IsProLicense())
                {
                    JalvalixAiAppendLog("AI blocked - PRO license required.");
                    MessageBox.Show(this, "AI Assistant requires PRO License. It follows the current license and brand/model locks only.", "AI - PRO License Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The live flag and operator context are set before the dialog opens, so the first
                // snapshot the panel asks for already includes them. Nothing here resets them
                // after the dialog closes.
                _aiLiveAssistantActive = true;
                _aiCurrentOperatorContext = prompt ?? string.Empty;
                AppendAiLiveMessageToTxRxWindow("AI Live: activated. TX/RX log, current page, selected function and errors are now included in AI context.");
                // The panel is given method references rather than copied data, so it can call
                // back for a snapshot, a data pack, command execution or logging at any time while
                // it is open. The using block disposes the panel when ShowDialog returns.
                using (AiControlPanel ai = new AiControlPanel(
                    this.Text,
                    BuildAiContextSnapshot,
                    BuildAiDiagnosticDataPack,
                    ExecuteAiAllowedCommand,
                    null,
                    JalvalixAiAppendLog,
                    ResolveCurrentAiLogoPath(),
                    prompt ?? string.Empty))
                {
                    ai.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                JalvalixAiAppendLog("AI panel failed: " + ex.Message);
                MessageBox.Show(this, "AI panel failed: " + ex.Message, "AI", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void JalvalixAiAppendLog(string message)
        {
            try
            {
                // Two sentinel messages from the AI window switch live mode on or off instead of
                // being logged. The comparison ignores case.
                if (string.Equals(message, "__JALVALIX_AI_ACTIVATE__", StringComparison.OrdinalIgnoreCase))
                {
                    SetAiLiveAssistantActive(true, "AI window");
                    return;
                }
                if (string.Equals(message, "__JALVALIX_AI_DEACTIVATE__", StringComparison.OrdinalIgnoreCase))
                {
                    SetAiLiveAssistantActive(false, "AI window");
                    return;
                }
                // AppendLog is looked up by reflection on the runtime type, including non-public
                // instance methods. Any lookup or invoke exception is swallowed below, and the
                // message is then dropped.
                MethodInfo mi = this.GetType().GetMethod("AppendLog", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (mi != null)
                    mi.Invoke(this, new object[] { message });
            }
            catch
            {
                // Never let AI diagnostic logging break the main app.
            }
        }

        private void SetAiLiveAssistantActive(bool active, string source)
        {
            // The flag is set first. Activation writes a welcome line and queues an analysis
            // request, while deactivation only writes a line. A null source is shown as
            // "operator".
            _aiLiveAssistantActive = active;
            if (active)
            {
                AppendAiLiveMessageToTxRxWindow("AI Live: Welcome. I am active from " + (source ?? "operator") + ". I am reading the TX/RX log from app start and will reply as actions and real diagnostic results appear.");
                QueueAiLiveDiagnosticsAnalysis("AI activated from " + (source ?? "operator") + ". Review the current TX/RX log, selected model, ECU, VIN, faults and live context. If the issue can be corrected with existing safe app actions, explain the action. If it needs a software correction, report that a corrected update/build is required.");
            }
            else
            {
                AppendAiLiveMessageToTxRxWindow("AI Live: deactivated from " + (source ?? "operator") + ".");
            }
        }

        private void ReplyToAiFromTxRxLog()
        {
            try
            {
                // This uses the same PRO check as the panel, but a refusal here only shows a
                // message box and writes no log line.
                if (!IsProLicense())
                {
                    MessageBox.Show(this, "AI Reply requires PRO License.", "AI Reply", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // An empty or whitespace reply, which is also what Cancel produces, ends here
                // without changing any state.
                string reply = PromptForAiReply();
                if (string.IsNullOrWhiteSpace(reply))
                    return;

                // The reply is stored as operator context before activation, so any snapshot built
                // after this point includes it under AiCurrentOperatorContext. Activation queues
                // its own analysis request, and the reply below queues a second request.
                _aiCurrentOperatorContext = reply;
                SetAiLiveAssistantActive(true, "TX/RX Reply");
                AppendAiLiveMessageToTxRxWindow("Operator Reply: " + reply);
                QueueAiReplyToTxRxLog(reply);
            }
            catch (Exception ex)
            {
                AppendAiLiveMessageToTxRxWindow("AI Reply failed: " + ex.Message);
            }
        }

        private string PromptForAiReply()
        {
            // The form and its controls are disposed by the using blocks. The FlowLayoutPanel is
            // not in a using block, but it is a child of the form and is disposed along with it.
            using (Form f = new Form())
            using (TextBox tb = new TextBox())
            using (Label lb = new Label())
            using (Button ok = new Button())
            using (Button cancel = new Button())
            {
                f.Text = "Reply to AI";
                f.StartPosition = FormStartPosition.CenterParent;
                f.Width = 560;
                f.Height = 230;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                lb.Text = "Reply / command to AI using the current TX/RX log context:";
                lb.Dock = DockStyle.Top;
                lb.Height = 32;
                lb.Padding = new Padding(8, 8, 8, 0);
                tb.Multiline = true;
                tb.ScrollBars = ScrollBars.Vertical;
                tb.Dock = DockStyle.Fill;
                tb.Margin = new Padding(8);
                ok.Text = "Reply";
                ok.DialogResult = DialogResult.OK;
                ok.Width = 90;
                cancel.Text = "Cancel";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.Width = 90;
                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Bottom;
                buttons.Height = 44;
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.Padding = new Padding(8);
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                // The text box is added first so it is docked last and fills the space left
                // between the top label and the bottom button bar. Changing the order of the Add
                // calls changes this layout.
                f.Controls.Add(tb);
                f.Controls.Add(lb);
                f.Controls.Add(buttons);
                // AcceptsReturn keeps its default, so pressing Enter in the multiline box presses
                // Reply instead of starting a new line. Esc triggers Cancel.
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                // Trimmed text is returned only on OK. Cancel or closing the window returns an
                // empty string, which callers treat as no reply.
                return f.ShowDialog(this) == DialogResult.OK ? (tb.Text ?? string.Empty).Trim() : string.Empty;
            }
        }

        private void QueueAiReplyToTxRxLog(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt))
                return;
            // Stops with a missing-key message unless an online key is configured, or the offline
            // master is both enabled and available.
            if (!JalvalixAiClient.HasConfiguredKey() && (!JalvalixAiConfig.OfflineMasterEnabled || !JalvalixOfflineAiMaster.IsAvailable())) { AppendAiLiveMessageToTxRxWindow(JalvalixAiOfflineFallback.MissingKeyMessage()); return; }

            // The snapshot reads controls, so it is built here on the calling UI thread. The
            // worker only uses the finished string.
            string context = BuildAiContextSnapshot();
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                string answer;
                try
                {
                    // The request is the full context, a blank line, an OPERATOR REPLY header and
                    // then the reply text.
                    string composed = context + Environment.NewLine + Environment.NewLine + "OPERATOR REPLY:" + Environment.NewLine + prompt;
                    JalvalixAiRouterResult routed = JalvalixAiRouter.Route(composed, JalvalixAiClient.DefaultSystemPrefix() + " Answer inside the TX/RX log. Use concise workshop steps. If a vehicle action is needed, ask the operator during the visible step before it happens.", false, JalvalixAiRouteMode.Auto, "txrx_reply");
                    // The router's text is used first, then its error, then a fixed message. An
                    // exception becomes offline fallback text, so the worker always has an answer
                    // to post.
                    answer = routed.Text ?? routed.Error ?? "AI returned no response.";
                }
                catch (Exception ex)
                {
                    answer = JalvalixAiOfflineFallback.FromException(ex);
                }
                try
                {
                    // BeginInvoke moves the TX/RX update back to the form's thread. An exception
                    // from posting, for example once the form's handle is gone, is ignored and the
                    // answer is lost.
                    this.BeginInvoke((System.Action)(delegate
                    {
                        // The answer is shortened to 1800 by ShortAiLiveText before it is shown.
                        AppendAiLiveMessageToTxRxWindow("AI Reply: " + ShortAiLiveText(answer, 1800));
                    }));
                }
                catch
                {
                    // ignore
                }
            });
        }

        /// <summary>
        /// The snapshot is built in three independent try blocks. If the main state block, the
        /// Mercedes index or the actuator reference fails, an error line is added and the later
        /// blocks still run.
        /// </summary>
        private string BuildAiContextSnapshot()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.AppendLine("Window=" + this.Text);
                sb.AppendLine("Time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("AiMode=" + JalvalixAiConfig.Mode);
                sb.AppendLine("Brand=" + BuildAiBrandSummary());
                // When no current vehicle or catalog ECU is set, the model and ECU values fall
                // back to the visible combo text.
                sb.AppendLine("Model=" + ReleaseUiText(_currentVehicle == null ? Convert.ToString(_modelCombo == null ? string.Empty : _modelCombo.Text) : _currentVehicle.name));
                sb.AppendLine("ECU=" + ReleaseUiText(_currentCatalogEcu == null ? Convert.ToString(_ecuCombo == null ? string.Empty : _ecuCombo.Text) : DisplayEcuName(_currentCatalogEcu)));
                // The VIN line is left out entirely when the VIN is empty, while most other keys
                // are written even when their value is empty.
                string vin = CurrentVinOrEmpty();
                if (!string.IsNullOrWhiteSpace(vin))
                    sb.AppendLine("VIN=" + vin);
                sb.AppendLine("License=" + BuildAiLicenseSummary());
                sb.AppendLine("HWID=" + LicenseManager.CurrentHwid());
                sb.AppendLine("MiddleView=" + (_currentMiddleView ?? string.Empty));
                sb.AppendLine("VisiblePage=" + CurrentAiVisiblePageTitle());
                sb.AppendLine("AiLiveAssistantActive=" + _aiLiveAssistantActive.ToString());
                // Free-text signals are capped at 2000 by ForAiContext, while the grid and log
                // sections get larger caps of 4000 to 8000.
                sb.AppendLine("AiCurrentOperatorContext=" + JalvalixAiSanitize.ForAiContext(_aiCurrentOperatorContext ?? string.Empty, 2000));
                sb.AppendLine("AiLastSessionSignal=" + JalvalixAiSanitize.ForAiContext(_aiLastSessionSignal ?? string.Empty, 2000));
                sb.AppendLine("AiLastErrorSignal=" + JalvalixAiSanitize.ForAiContext(_aiLastErrorSignal ?? string.Empty, 2000));
                sb.AppendLine("VCIConnected=" + _vciConnected.ToString());
                sb.AppendLine("ECUConnected=" + _ecuConnected.ToString());
                sb.AppendLine("Simulation=" + IsSimulationMode().ToString());
                sb.AppendLine("LiveDataActive=" + ((_liveTimer != null && _liveTimer.Enabled)).ToString());
                sb.AppendLine("Status=" + ReleaseUiText(_statusBox == null ? string.Empty : _statusBox.Text));
                string volts = BatteryVoltageLine();
                sb.AppendLine("Battery=" + (!string.IsNullOrWhiteSpace(volts) ? volts : "not available"));
                sb.AppendLine("Faults=" + JalvalixAiSanitize.ForAiContext(BuildAiFaultsSummary(), 6000));
                sb.AppendLine("Parameters=" + JalvalixAiSanitize.ForAiContext(BuildAiParametersSummary(), 6000));
                sb.AppendLine("Actuators=" + JalvalixAiSanitize.ForAiContext(BuildAiGridRowsSummary(_actuatorGrid, 40), 4000));
                sb.AppendLine("Cycles=" + JalvalixAiSanitize.ForAiContext(BuildAiGridRowsSummary(_cycleGrid, 40), 4000));
                sb.AppendLine("CodingRows=" + JalvalixAiSanitize.ForAiContext(BuildAiGridRowsSummary(_programmingGrid, 40), 4000));
                sb.AppendLine("ProcedureRows=" + JalvalixAiSanitize.ForAiContext(BuildAiGridRowsSummary(_procedureGrid, 40), 4000));
                sb.AppendLine("SelectedActuator=" + JalvalixAiGridSelectedRow(_actuatorGrid));
                sb.AppendLine("SelectedCycle=" + JalvalixAiGridSelectedRow(_cycleGrid));
                sb.AppendLine("SelectedCoding=" + JalvalixAiGridSelectedRow(_programmingGrid));
                sb.AppendLine("SelectedProcedure=" + JalvalixAiGridSelectedRow(_procedureGrid));
                // CommunicationLog and AppLog both come from _rawLog. The TX/RX summary keeps the
                // last 12000 characters and is then capped at 8000, while the app log keeps the
                // last 8000 and is capped at 6000.
                sb.AppendLine("CommunicationLog=" + JalvalixAiSanitize.ForAiContext(BuildAiTxRxSummary(), 8000));
                sb.AppendLine("AppLog=" + JalvalixAiSanitize.ForAiContext(BuildAiAppLogSummary(), 6000));

                // Generic final sweep over all combo boxes and text boxes except the log and status boxes.
                foreach (Control c in JalvalixAiAllControls(this))
                {
                    ComboBox combo = c as ComboBox;
                    if (combo != null && !string.IsNullOrWhiteSpace(combo.Text))
                        sb.AppendLine("Combo[" + JalvalixAiControlName(combo) + "]=" + combo.Text);

                    TextBox tb = c as TextBox;
                    if (tb != null && !string.IsNullOrWhiteSpace(tb.Text) && tb != _rawLog && tb != _statusBox)
                    {
                        string shortText = tb.Text;
                        // Only the tail is kept; for example, a 2500-character box gives
                        // Substring(500), which is its last 2000 characters. Newlines become a
                        // literal \n so each box stays on one line.
                        if (shortText.Length > 2000)
                            shortText = shortText.Substring(shortText.Length - 2000);
                        sb.AppendLine("TextBox[" + JalvalixAiControlName(tb) + "]=" + shortText.Replace(Environment.NewLine, "\\n"));
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("AI context error=" + JalvalixAiSanitize.ForUserDisplay(ex.Message));
            }

            try
            {
                // The Mercedes procedure index is added only when the Mercedes brand is active and
                // a catalog data root resolves to a non-blank path.
                if (IsMercedesBrandActive())
                {
                    string mercedesRoot = ResolveMercedesCatalogDataRoot();
                    if (!string.IsNullOrWhiteSpace(mercedesRoot))
                        sb.AppendLine("MercedesProcedures=" + MercedesCodingProcedureCatalog.BuildAiProcedureIndex(mercedesRoot, 120));
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("Mercedes AI procedure index error=" + JalvalixAiSanitize.ForUserDisplay(ex.Message));
            }

            try
            {
                // Brand, model and ECU are worked out again here rather than reused from the first
                // block, so this block still runs even if the first one threw partway through.
                string aiBrand = BuildAiBrandSummary();
                string aiModelName = ReleaseUiText(_currentVehicle == null ? Convert.ToString(_modelCombo == null ? string.Empty : _modelCombo.Text) : _currentVehicle.name);
                string aiEcuName = ReleaseUiText(_currentCatalogEcu == null ? Convert.ToString(_ecuCombo == null ? string.Empty : _ecuCombo.Text) : DisplayEcuName(_currentCatalogEcu));
                string actuatorCycleContext = JalvalixAiActuatorCycleReference.BuildAiContextSnippet(aiBrand, aiModelName, aiEcuName, 12);
                if (!string.IsNullOrWhiteSpace(actuatorCycleContext))
                    sb.AppendLine("ActuatorCycleReference=" + actuatorCycleContext);
            }
            catch (Exception ex)
            {
                sb.AppendLine("Actuator/cycle AI reference error=" + JalvalixAiSanitize.ForUserDisplay(ex.Message));
            }

            return sb.ToString();
        }

        private string BuildAiBrandSummary()
        {
            try
            {
                // Non-blank brand combo text takes priority over the BrandContext display name. If
                // neither is available, or an exception occurs, the result is empty.
                if (_brandCombo != null && !string.IsNullOrWhiteSpace(_brandCombo.Text)) return ReleaseUiText(_brandCombo.Text);
                if (BrandContext.Current != null) return BrandContext.Current.DisplayName;
            }
            catch
            {
                // ignore
            }
            return string.Empty;
        }

        private string BuildAiLicenseSummary()
        {
            try
            {
                // Returns "none" with no license and "unknown" if reading the license throws.
                // Otherwise it gives customer / license id, with " / PRO" added for PRO.
                if (LicenseManager.CurrentLicense == null) return "none";
                return (LicenseManager.CurrentLicense.customer ?? string.Empty) + " / " + (LicenseManager.CurrentLicense.licenseId ?? string.Empty) + (IsProLicense() ? " / PRO" : string.Empty);
            }
            catch
            {
                return "unknown";
            }
        }

        private string BuildAiAppLogSummary()
        {
            try
            {
                if (_rawLog == null || string.IsNullOrWhiteSpace(_rawLog.Text)) return string.Empty;
                string text = _rawLog.Text;
                // Keeps the last 8000 characters; for example, a 10000-character log gives
                // Substring(2000).
                if (text.Length > 8000) text = text.Substring(text.Length - 8000);
                return text;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string BuildAiGridRowsSummary(DataGridView grid, int maxRows)
        {
            try
            {
                // The new-row placeholder and rows with all cells blank are skipped and do not
                // count toward maxRows. With maxRows 40, output stops after the 40th non-blank
                // row.
                if (grid == null || grid.Rows.Count == 0) return string.Empty;
                List<string> lines = new List<string>();
                int n = 0;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    // Within a row, blank cells are dropped and the rest are joined with " | ", so
                    // column positions are not kept.
                    if (row == null || row.IsNewRow) continue;
                    List<string> cells = new List<string>();
                    foreach (DataGridViewCell cell in row.Cells)
                    {
                        string v = Convert.ToString(cell.Value);
                        if (!string.IsNullOrWhiteSpace(v)) cells.Add(v.Trim());
                    }
                    if (cells.Count == 0) continue;
                    lines.Add(string.Join(" | ", cells.ToArray()));
                    n++;
                    if (n >= maxRows) break;
                }
                return string.Join(Environment.NewLine, lines.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string JalvalixAiGridSelectedRow(DataGridView grid)
        {
            try
            {
                // Returns empty when the grid is null, has no current row, or the current row is
                // the new-row placeholder.
                if (grid == null || grid.CurrentRow == null || grid.CurrentRow.IsNewRow) return string.Empty;
                List<string> cells = new List<string>();
                foreach (DataGridViewCell cell in grid.CurrentRow.Cells)
                {
                    string v = Convert.ToString(cell.Value);
                    if (!string.IsNullOrWhiteSpace(v)) cells.Add(v.Trim());
                }
                return string.Join(" | ", cells.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        private string BuildAiDiagnosticDataPack(string section, string unused)
        {
            // The section key is trimmed and lowercased. "faults", "parameters", "txrx" and
            // "tx_rx" each return only that raw multi-line summary. Any other key, including an
            // empty one, returns the full pack with one line per key.
            string key = (section ?? string.Empty).Trim().ToLowerInvariant();
            if (key == "faults") return BuildAiFaultsSummary();
            if (key == "parameters") return BuildAiParametersSummary();
            if (key == "txrx" || key == "tx_rx") return BuildAiTxRxSummary();

            StringBuilder sb = new StringBuilder();
            string aiModelName = ReleaseUiText(_currentVehicle == null ? Convert.ToString(_modelCombo == null ? string.Empty : _modelCombo.Text) : _currentVehicle.name);
            string aiEcuName = ReleaseUiText(_currentCatalogEcu == null ? Convert.ToString(_ecuCombo == null ? string.Empty : _ecuCombo.Text) : DisplayEcuName(_currentCatalogEcu));
            string aiVin = CurrentVinOrEmpty();
            string faults = BuildAiFaultsSummary();
            string parameters = BuildAiParametersSummary();
            string txRxText = BuildAiTxRxSummary();
            // The readers take one key=value line each, so multi-line values are folded onto one line.
            Func<string, string> oneLine = v => string.Join(" || ", (v ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            sb.AppendLine("model=" + aiModelName);
            sb.AppendLine("ecu=" + aiEcuName);
            sb.AppendLine("vin=" + aiVin);
            // For example, "A\r\n\r\nB" splits into A and B with the empty entries removed, and
            // becomes "A || B".
            sb.AppendLine("faults=" + oneLine(faults));
            sb.AppendLine("parameters=" + oneLine(parameters));
            sb.AppendLine("txrx=" + oneLine(txRxText));
            // The full snapshot is capped at 12000 before folding. It repeats the faults,
            // parameters and log already listed above, inside its own sections.
            sb.AppendLine("context=" + oneLine(JalvalixAiSanitize.ForAiContext(BuildAiContextSnapshot(), 12000)));
            return sb.ToString();
        }

        private string BuildAiFaultsSummary()
        {
            try
            {
                if (_faultResultsGrid == null) return string.Empty;
                List<string> lines = new List<string>();
                foreach (DataGridViewRow row in _faultResultsGrid.Rows)
                {
                    if (row == null || row.IsNewRow) continue;
                    // Columns are read by position: 0 is the code, 1 the status and 2 the
                    // description. A missing cell gives a null value, which Convert.ToString turns
                    // into an empty string.
                    string code = Convert.ToString(row.Cells.Count > 0 ? row.Cells[0].Value : null);
                    string status = Convert.ToString(row.Cells.Count > 1 ? row.Cells[1].Value : null);
                    string description = Convert.ToString(row.Cells.Count > 2 ? row.Cells[2].Value : null);
                    // A row with both status and description blank is skipped even if it has a
                    // code. The output order is status | code | description.
                    if (string.IsNullOrWhiteSpace(status) && string.IsNullOrWhiteSpace(description)) continue;
                    lines.Add((status ?? "-") + " | " + (code ?? string.Empty) + " | " + (description ?? string.Empty));
                }
                return string.Join(Environment.NewLine, lines.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        private string BuildAiParametersSummary()
        {
            try
            {
                if (_paramGrid == null) return string.Empty;
                List<string> lines = new List<string>();
                foreach (DataGridViewRow row in _paramGrid.Rows)
                {
                    if (row == null || row.IsNewRow) continue;
                    List<string> cells = new List<string>();
                    // Only the first four columns are read. Blank cells are dropped, so the output
                    // does not keep column positions.
                    for (int i = 0; i < row.Cells.Count && i < 4; i++)
                    {
                        string v = Convert.ToString(row.Cells[i].Value);
                        if (!string.IsNullOrWhiteSpace(v)) cells.Add(v.Trim());
                    }
                    if (cells.Count > 0) lines.Add(string.Join(" | ", cells.ToArray()));
                }
                return string.Join(Environment.NewLine, lines.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        private string BuildAiTxRxSummary()
        {
            try
            {
                if (_rawLog == null || string.IsNullOrWhiteSpace(_rawLog.Text)) return string.Empty;
                string logText = _rawLog.Text;
                // Keeps the last 12000 characters of the same _rawLog that BuildAiAppLogSummary
                // reads with a smaller limit.
                if (logText.Length > 12000) logText = logText.Substring(logText.Length - 12000);
                return logText;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string JalvalixAiControlName(Control c)
        {
            if (c == null) return string.Empty;
            // Falls back to the type name, so unnamed controls of the same type all appear under
            // the same label, such as TextBox[TextBox].
            return !string.IsNullOrWhiteSpace(c.Name) ? c.Name : c.GetType().Name;
        }

        private static IEnumerable<Control> JalvalixAiAllControls(Control root)
        {
            // Depth-first and lazy: each control is yielded before its children, and the tree is
            // walked only as the caller enumerates.
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control child in JalvalixAiAllControls(c))
                    yield return child;
            }
        }

        private static string JalvalixAiGridSnapshot(DataGridView grid)
        {
            try
            {
                List<string> lines = new List<string>();
                // Rows.Count includes the new-row placeholder when the grid shows one. A null grid
                // throws inside the try and gives an empty string.
                lines.Add("rows=" + grid.Rows.Count);
                if (grid.CurrentRow != null)
                {
                    List<string> cells = new List<string>();
                    foreach (DataGridViewCell cell in grid.CurrentRow.Cells)
                    {
                        string v = Convert.ToString(cell.Value);
                        if (!string.IsNullOrWhiteSpace(v)) cells.Add(v.Trim());
                    }
                    lines.Add("selected=" + string.Join(" | ", cells.ToArray()));
                }
                return string.Join("; ", lines.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
