/*
 * Reads ECU faults, runs two communication probes and saves or uploads diagnostic reports for the
 * main form. Reading faults goes from ReadFaultResults to TryRouteDiagnosticReadViaBackendForward.
 * That method returns true when it has already handled the read, by arming the bridge or by
 * posting a "communication required" notice, and the caller then stops. When it returns false, the
 * caller calls Backend.ReadFaults and parses the JSON. Report saving goes from SaveCurrentReport
 * to ShowSaveReportChoiceDialog, whose returned key picks the customer, developer or upload path.
 * The developer and upload paths both fill a unique temp folder with WriteDeveloperReportFolder
 * and delete it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns false only in simulation mode or when all executions are forwarded; in both
        /// cases the caller runs the backend read itself. In every other case it returns true after
        /// only logging and adding placeholder rows, so the caller must not read. Example: readType
        /// "faults" with the bridge running logs a capture block, adds one armed row to the fault
        /// grid and returns true.
        /// </summary>
        private bool TryRouteDiagnosticReadViaBackendForward(string readType, string actionName)
        {
            if (IsSimulationMode())
            {
                return false;
            }
            // The type is lower-cased, so later comparisons would match even without
            // OrdinalIgnoreCase. A blank type falls back to "diagnostic-read", so logs never show
            // an empty type.
            string normalized = CleanText(readType).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                normalized = "diagnostic-read";
            }
            // A blank action name reuses the normalized type, so readType "faults" with no action
            // name is logged and shown as "faults".
            string label = CleanText(actionName);
            if (string.IsNullOrWhiteSpace(label))
            {
                label = normalized;
            }

            // The policy decision is looked up only when the current definition is forward-only.
            // Otherwise decision stays null, and only the global all-executions switch can arm
            // live TX/RX.
            bool backendForwardOnly = IsBackendForwardOrNotMappedForwardOnlyDefinition();
            if (IsBackendForwardAllExecutionsEnabled() && !backendForwardOnly)
            {
                AppendLog("Live vehicle communication enabled for this execution: " + label + " / no restricted policy row; communication check will be attempted or logged as unavailable.");
            }
            BackendForwardDecision decision = backendForwardOnly ? LogRuntimeBackendForwardDecision(label) : null;
            // Live TX/RX needs both transmit and receive permission from the decision. Either
            // permission alone leaves the mode at the bridge's default text.
            bool forwardLiveTxrxArmed = IsBackendForwardAllExecutionsEnabled() || (decision != null && decision.RealTxAllowed && decision.RxAllowed);

            // When every execution is forwarded, returning false sends the caller on to the normal
            // backend read. Nothing is added to any grid in this case.
            if (IsBackendForwardAllExecutionsEnabled())
            {
                AppendLog("Vehicle communication: " + label + " will execute through native J2534; blocked-return message suppressed.");
                return false;
            }

            // With the bridge running, nothing is sent to the ECU here. The block only tags the UI
            // click in the log and shows placeholder rows, because traffic on the pipe is the
            // forwarding source. Returning true stops the caller from also calling the backend.
            if (IsWsdc32BridgeRunning())
            {
                string state = Wsdc32BridgeModeText();
                // Mode precedence: LIVE-FORWARD-TXRX overrides everything when live TX/RX is
                // armed. Otherwise the mode is LIVE COMMUNICATION when a real J2534 device is
                // selected for the bridge, and FORWARDED when none is.
                string mode = HasRealJ2534SelectedForBridge() ? "LIVE COMMUNICATION" : "FORWARDED";
                if (forwardLiveTxrxArmed)
                {
                    mode = "LIVE-FORWARD-TXRX";
                }
                AppendLog("SDx communication host armed for selected " + normalized + ": " + label + " / state=" + state + " / mode=" + mode);
                // The START and END markers bracket the key=value lines so the block can be
                // located in the log. Vehicle and ECU fall back to empty strings when nothing is
                // selected.
                AppendLog("CAPTURE BACKEND_UI_TAG START");
                AppendLog("CAPTURE VEHICLE=" + (_currentVehicle == null ? string.Empty : _currentVehicle.name) + " ECU=" + (_currentCatalogEcu == null ? string.Empty : DisplayEcuName(_currentCatalogEcu)));
                AppendLog("CAPTURE FUNCTION_TYPE=" + normalized + " NAME=" + label);
                AppendLog("CAPTURE BACKEND_BRIDGE_STATE=" + state);
                AppendLog("CAPTURE BACKEND_BRIDGE_MODE=" + mode);
                AppendLog("CAPTURE UI_CLICK_TAG_ONLY=1");
                AppendLog("CAPTURE NOTE=Pipe traffic is the forwarding source.");
                AppendLog("CAPTURE BACKEND_UI_TAG END");
                SetStatus(TextWsdc32ForwardArmedLong());
                SetActionStatus(TextWsdc32ForwardArmedShort(), Color.DodgerBlue);
                AddInfoRow("last_action", DateTime.Now.ToString("HH:mm:ss") + "  SDx communication host armed / " + label);

                // Only "faults", "parameters" and "live-data" get a visible placeholder row. Any
                // other type gets only the status texts and log lines.
                if (string.Equals(normalized, "faults", StringComparison.OrdinalIgnoreCase))
                {
                    if (_faultResultsGrid != null)
                    {
                        _faultResultsGrid.Rows.Add(TextWsdc32ForwardArmedShort(), string.Empty, label, TextFaultFindingTitle());
                    }
                    if (_faultStatusLabel != null)
                    {
                        _faultStatusLabel.Text = TextWsdc32ForwardArmedShort();
                    }
                }
                else if (string.Equals(normalized, "parameters", StringComparison.OrdinalIgnoreCase) || string.Equals(normalized, "live-data", StringComparison.OrdinalIgnoreCase))
                {
                    // The parameter placeholder is added only to an empty grid, so repeated clicks
                    // neither stack rows nor mix with existing results. A fault row is added on
                    // every call; ReadFaultResults clears that grid beforehand.
                    if (_paramGrid != null && _paramGrid.Rows.Count == 0)
                    {
                        _paramGrid.Rows.Add(ParameterGroupRowValues(TextWsdc32ForwardArmedShort(), TextLiveForwardReadReadyDetail(label), string.Empty, "--", "--", label));
                    }
                }
                return true;
            }

            // Reached when the app is not simulating, not all-forwarded and no bridge is running.
            // The read is reported as needing live communication, and the method still returns
            // true, so no backend read runs.
            string detail = TextLiveForwardRequiredDetail(label);
            SetStatus(detail);
            SetActionStatus(TextBackendRequiredShort(), Color.DarkOrange);
            AppendLog(label + " requires live vehicle communication in Real VCI mode.");

            if (string.Equals(normalized, "faults", StringComparison.OrdinalIgnoreCase))
            {
                if (_faultStatusLabel != null)
                {
                    _faultStatusLabel.Text = TextBackendRequiredShort();
                }
                if (_faultResultsGrid != null)
                {
                    _faultResultsGrid.Rows.Add(TextBackendRequiredShort(), string.Empty, label, TextFaultFindingTitle());
                }
            }
            else if (string.Equals(normalized, "parameters", StringComparison.OrdinalIgnoreCase) || string.Equals(normalized, "live-data", StringComparison.OrdinalIgnoreCase))
            {
                if (_paramGrid != null && _paramGrid.Rows.Count == 0)
                {
                    _paramGrid.Rows.Add(ParameterGroupRowValues(TextBackendRequiredShort(), TextLiveForwardRequiredDetail(label), string.Empty, "--", "--", label));
                }
            }
            return true;
        }

        /// <summary>
        /// Baud is 9600 unless the definition's J2534 section gives a positive value; zero or a
        /// negative value keeps the default. The traffic indicator is started before the blocking
        /// backend call and closed with the JSON success flag.
        /// </summary>
        private void Iso9141Test()
        {
            uint baud = 9600;
            if (_currentDefinition != null && _currentDefinition.j2534 != null && _currentDefinition.j2534.baud > 0)
            {
                baud = (uint)_currentDefinition.j2534.baud;
            }
            BeginTrafficIndicator("Traffic probe: ISO9141 communication");
            string json = Backend.TestIso9141(baud);
            EndTrafficIndicator("Traffic probe: ISO9141 complete", JsonOk(json));
            AppendLog("ISO9141 test: " + json);
            SetStatus("ISO9141 test done.");
        }

        private void FiveBaudTest()
        {
            // The slow-init address defaults to 0x10, and 0x10 is also passed to ParseUInt as its
            // fallback. The header uses the X2 format, so 0x33 shows as "0x33" and values above
            // 0xFF show more than two digits.
            uint addr = 0x10;
            if (_currentDefinition != null && _currentDefinition.j2534 != null && _currentDefinition.j2534.slowInitAddress != null)
            {
                addr = ParseUInt(_currentDefinition.j2534.slowInitAddress, 0x10);
            }
            BeginTrafficIndicator("Traffic probe: 5-baud init 0x" + addr.ToString("X2"));
            string json = Backend.TryFiveBaud(addr);
            EndTrafficIndicator("Traffic probe: 5-baud complete", JsonOk(json));
            AppendLog("5-baud test: " + json);
            SetStatus("5-baud test done.");
        }

        /// <summary>
        /// The language names are compared exactly as stored. They have to match what
        /// SelectedUiLanguage returns, character for character.
        /// </summary>
        private string TextFaultCurrent()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Aktuel";
            if (lang == "Italiano") return "Attuale";
            if (lang == "Français") return "Actuel";
            if (lang == "Español") return "Actual";
            if (lang == "Deutsch") return "Aktuell";
            if (IsJapaneseLanguageName(lang)) return "Ã§Â\u008FÂ¾Ã¥Å“Â¨";
            // Any language name not matched above falls back to the English text.
            return "Current";
        }

        private string TextFaultStored()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Lagret";
            if (lang == "Italiano") return "Memorizzato";
            if (lang == "Français") return "MÃ©morisÃ©";
            if (lang == "Español") return "Memorizado";
            if (lang == "Deutsch") return "Gespeichert";
            if (IsJapaneseLanguageName(lang)) return "Ã¤Â¿Â\u009DÃ¥Â\u00ADËœÃ¦Â¸Ë†Ã£Â\u0081Â¿";
            return "Stored";
        }

        private string TextFaultStatus(string status)
        {
            // Backend status words are matched case-insensitively. "Current" and "Stored" become
            // the localised forms passed through ReleaseUiText, "Catalogue" and "Mapped" both
            // become the catalogue label, and any other value is returned cleaned but
            // untranslated.
            string clean = CleanText(status);
            if (string.Equals(clean, "Current", StringComparison.OrdinalIgnoreCase)) return ReleaseUiText(TextFaultCurrent());
            if (string.Equals(clean, "Stored", StringComparison.OrdinalIgnoreCase)) return ReleaseUiText(TextFaultStored());
            if (string.Equals(clean, "Catalogue", StringComparison.OrdinalIgnoreCase) || string.Equals(clean, "Mapped", StringComparison.OrdinalIgnoreCase)) return TextCatalogue();
            return clean;
        }

        private void ReadFaultResults()
        {
            // Columns are set up and the grid emptied before any gate. A blocked or failed read
            // therefore leaves an empty grid rather than stale rows.
            ConfigureFaultResultsGridColumns();
            _faultResultsGrid.Rows.Clear();
            if (!EnsureCatalogueConnectedForMainDiagnostics("Read Faults")) return;
            // An all-scan selection skips the license and definition checks and loads the whole
            // OBD2 fault catalogue. In simulation it also sets the loaded flag.
            if (IsAllScanSelection())
            {
                if (IsSimulationMode())
                {
                    _simulationFaultsLoadedIntoMainDiagnostics = true;
                    LoadAllObd2FaultDefinitionRows();
                    SetStatus("Simulation ALL OBD2 fault catalogue loaded.");
                }
                else
                {
                    LoadAllObd2FaultDefinitionRows();
                }
                return;
            }
            // The flag is set once, so this log line appears only on the first simulated
            // single-ECU read.
            if (IsSimulationMode() && !_simulationFaultsLoadedIntoMainDiagnostics)
            {
                _simulationFaultsLoadedIntoMainDiagnostics = true;
                AppendLog("Simulation Read Faults auto-loaded selected ECU fault catalogue.");
            }
            // The license gate comes before the definition check, so a locked model shows the lock
            // message even when no definition is selected.
            if (!HasFaultDefinitionAccessForCurrentSelection())
            {
                if (_faultStatusLabel != null) _faultStatusLabel.Text = TextFaultDefinitionsLockedForModel();
                SetStatus(TextFaultDefinitionsLockedForModel());
                AppendLog("Read Faults blocked by model license: " + CurrentSelectedModelNameForLicense());
                return;
            }
            if (_currentDefinition == null)
            {
                _faultStatusLabel.Text = "No converted J2534 definition selected";
                SetStatus("Select an ECU with converted J2534 definition before reading faults.");
                return;
            }

            // The faults view is shown before routing, so placeholder rows added by the router are
            // visible.
            ShowMiddleView("faults");
            if (TryRouteDiagnosticReadViaBackendForward("faults", "Read Faults"))
            {
                return;
            }
            // A null definition path is sent as an empty string. The raw JSON is logged before
            // parsing, so it is kept even when parsing fails.
            string json = Backend.ReadFaults(_currentDefinitionPath ?? string.Empty);
            AppendLog("Read Faults: " + json);
            AppendReadProbeExecutionTrace("Read Faults", json);
            try
            {
                FaultReadResult result = _json.Deserialize<FaultReadResult>(json);
                // A null result, a null list and an empty list all end here. The status shows the
                // backend message when there is one, otherwise "No fault data".
                if (result == null || result.faults == null || result.faults.Count == 0)
                {
                    _faultStatusLabel.Text = result == null || string.IsNullOrEmpty(result.message) ? "No fault data" : result.message;
                    SetStatus("No fault rows returned. Raw details are in Log.");
                    return;
                }
                // Source-only rows are removed before display. If nothing remains, a separate
                // message is shown, so an empty ECU answer and an answer with only source rows can
                // be told apart.
                result.faults = result.faults.Where(delegate(FaultResultItem f) { return !IsBackendForwardSourceOnlyFault(f); }).ToList();
                if (result.faults.Count == 0)
                {
                    _faultStatusLabel.Text = "No real ECU fault rows returned";
                    SetStatus("No real ECU fault rows returned. Source-only LEO/backend catalogue cards are hidden.");
                    return;
                }
                foreach (FaultResultItem fault in result.faults)
                {
                    // An explicit status string wins and is translated by TextFaultStatus. Without
                    // one, the boolean current flag picks the Current or Stored text.
                    string status = string.IsNullOrEmpty(fault.status) ? (fault.current ? TextFaultCurrent() : TextFaultStored()) : TextFaultStatus(fault.status);
                    string description = FaultDescriptionForLanguage(fault);
                    int rowIndex = _faultResultsGrid.Rows.Add(status, fault.code ?? string.Empty, description, FaultHelpActionText(fault));
                    // The row Tag keeps the whole FaultResultItem for later handlers. The index
                    // check makes sure only a valid row gets tagged.
                    if (rowIndex >= 0 && rowIndex < _faultResultsGrid.Rows.Count)
                    {
                        _faultResultsGrid.Rows[rowIndex].Tag = fault;
                    }
                }
                // The count is taken after filtering, so it matches the number of rows added.
                _faultStatusLabel.Text = result.faults.Count + " fault result(s) read";
                SetStatus("Fault results updated.");
            }
            catch (Exception ex)
            {
                // Any exception from deserializing or from building rows ends here. Rows already
                // added before the failure stay in the grid.
                _faultStatusLabel.Text = "Fault read parse error";
                AppendLog("Fault parse error: " + ex.Message);
                SetStatus("Fault read returned invalid data. See Log.");
            }
        }


        private void OpenSaveReportChoiceFromButton(string label)
        {
            // The save flow runs inside RunMainDiagnosticButtonAction, which receives the button
            // label along with the action.
            RunMainDiagnosticButtonAction(label, delegate()
            {
                SaveCurrentReport();
            });
        }

        private void SaveCurrentReport()
        {
            string choice = ShowSaveReportChoiceDialog();
            // An empty or blank choice means the dialog was cancelled. "developer" and "upload"
            // are matched case-insensitively, and any other value, including "customer", falls
            // through to the customer report.
            if (string.IsNullOrWhiteSpace(choice))
            {
                SetStatus("Report save cancelled.");
                AppendLog("Report save cancelled by user.");
                return;
            }
            if (string.Equals(choice, "developer", StringComparison.OrdinalIgnoreCase))
            {
                SaveDeveloperReport();
                return;
            }
            if (string.Equals(choice, "upload", StringComparison.OrdinalIgnoreCase))
            {
                UploadDeveloperReport();
                return;
            }
            SaveCustomerReport();
        }

        private string ShowSaveReportChoiceDialog()
        {
            // Returns the Tag of the clicked choice button, or an empty string when the dialog
            // closes any other way. Every control sits in a using block, so the Tag is read before
            // disposal.
            using (Form dlg = new Form())
            using (Label title = new Label())
            using (Label body = new Label())
            using (Button customer = new Button())
            using (Button developer = new Button())
            using (Button upload = new Button())
            using (Button cancel = new Button())
            {
                // Button positions come from w and h. With w=760 the lefts are 140, 300, 460 and
                // 630, giving 10, 10 and 20 px gaps between the buttons. The 120 px cancel button
                // ends 10 px from the right edge, and every button sits 52 px above the bottom.
                int w = 760;
                int h = 300;
                dlg.Text = TextSaveReportWindowTitle();
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.TopMost = false;
                // The icon and the dark theme are set inside empty catches, so a failure there
                // does not stop the dialog from opening.
                try { dlg.Icon = this.Icon; } catch { }
                dlg.ClientSize = new Size(w, h);
                dlg.BackColor = Dm(Color.White, DarkBase);
                if (_darkModeEnabled)
                {
                    try { this.ApplyDarkTheme(dlg); } catch { }
                }

                title.Text = TextSaveReportWindowTitle();
                title.AutoSize = false;
                title.Left = 0;
                title.Top = 0;
                title.Width = w;
                title.Height = 58;
                title.Padding = new Padding(24, 0, 0, 0);
                title.BackColor = BrandLogoYellow();
                title.ForeColor = Color.Black;
                title.Font = GuidedHeaderFont();
                title.TextAlign = ContentAlignment.MiddleLeft;

                body.Text = TextSaveReportWindowBody();
                body.AutoSize = false;
                body.Left = 26;
                body.Top = 82;
                body.Width = w - 52;
                body.Height = 125;
                body.Font = GuidedBodyFont();
                body.TextAlign = ContentAlignment.TopLeft;

                customer.Text = TextCustomerReportButton();
                customer.Width = 150;
                customer.Height = 34;
                customer.Left = w - 620;
                customer.Top = h - 52;
                // Each choice button stores its key in dlg.Tag before setting DialogResult.OK; the
                // caller reads the Tag only for an OK result.
                customer.Click += delegate(object sender, EventArgs e)
                {
                    dlg.Tag = "customer";
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };

                developer.Text = TextDeveloperReportButton();
                developer.Width = 150;
                developer.Height = 34;
                developer.Left = w - 460;
                developer.Top = h - 52;
                developer.Click += delegate(object sender, EventArgs e)
                {
                    dlg.Tag = "developer";
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };

                upload.Text = TextUploadReportButton();
                upload.Width = 150;
                upload.Height = 34;
                upload.Left = w - 300;
                upload.Top = h - 52;
                upload.Click += delegate(object sender, EventArgs e)
                {
                    dlg.Tag = "upload";
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };

                cancel.Text = TextOperatorCancelProcedure();
                cancel.Width = 120;
                cancel.Height = 34;
                cancel.Left = w - 130;
                cancel.Top = h - 52;
                // Cancel sets DialogResult.Cancel itself and is also the CancelButton, so Esc maps
                // to it. AcceptButton is null, so Enter never picks a report type.
                cancel.DialogResult = DialogResult.Cancel;

                dlg.Controls.Add(title);
                dlg.Controls.Add(body);
                dlg.Controls.Add(customer);
                dlg.Controls.Add(developer);
                dlg.Controls.Add(upload);
                dlg.Controls.Add(cancel);
                dlg.AcceptButton = null;
                dlg.CancelButton = cancel;
                AppendLog("Save Report choice window opened.");
                DialogResult r = dlg.ShowDialog(this);
                // Closing through the title bar also gives a non-OK result, and therefore an empty
                // string.
                if (r != DialogResult.OK) return string.Empty;
                return Convert.ToString(dlg.Tag);
            }
        }

        private void SaveCustomerReport()
        {
            try
            {
                // The Reports folder is created first so the dialog's initial directory exists.
                // The suggested name is prefix, sanitised vehicle, "_" and a yyyyMMdd_HHmmss
                // timestamp, ending in ".html".
                string folder = Path.Combine(_settingsDir, "Reports");
                Directory.CreateDirectory(folder);
                // With no current vehicle, the model combo's selected item is used, and
                // Convert.ToString turns a null selection into an empty string.
                string vehicle = _currentVehicle == null ? Convert.ToString(_modelCombo.SelectedItem) : _currentVehicle.name;
                string safeName = SanitizeFileName(vehicle);
                string suggested = Path.Combine(folder, BrandContext.CustomerReportPrefix + safeName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html");
                string path;
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Title = TextCustomerReportSaveTitle();
                    dlg.InitialDirectory = folder;
                    dlg.FileName = Path.GetFileName(suggested);
                    dlg.Filter = "PDF-like HTML report (*.html)|*.html|Text report (*.txt)|*.txt|All files (*.*)|*.*";
                    dlg.DefaultExt = "html";
                    dlg.AddExtension = true;
                    dlg.OverwritePrompt = true;
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                    {
                        SetStatus("Customer report save cancelled.");
                        AppendLog("Customer report save cancelled by user.");
                        return;
                    }
                    path = dlg.FileName;
                }

                // The chosen folder is created in case the user typed a new path. Extensions .html
                // and .htm get the HTML body; any other extension, including .txt or none, gets
                // plain text.
                string folderPath = Path.GetDirectoryName(path);
                if (!String.IsNullOrWhiteSpace(folderPath)) Directory.CreateDirectory(folderPath);
                bool htmlRequested = string.Equals(Path.GetExtension(path), ".html", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetExtension(path), ".htm", StringComparison.OrdinalIgnoreCase);
                if (htmlRequested)
                    File.WriteAllText(path, BuildDiagnosticReportHtml(), Encoding.UTF8);
                else
                    File.WriteAllText(path, BuildDiagnosticReportText(), Encoding.UTF8);
                SetStatus("Customer report saved: " + path);
                AppendLog("Customer report saved: " + path);
                ShowGuidedOkDialog(TextCustomerReportSavedTitle(), TextCustomerReportSavedMessage(path));
            }
            catch (Exception ex)
            {
                // Any I/O or report-building failure is shown in a message box. This path writes
                // nothing to the log.
                MessageBox.Show(this, ex.Message, "Save customer report failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("Save customer report failed.");
            }
        }

        private string TextUploadReportButton()
        {
            // This uses the two-letter display language code rather than the language name used by
            // the fault-status texts. Codes other than da and de fall back to English.
            string code = SelectedDisplayLanguageCode();
            if (String.Equals(code, "da", StringComparison.OrdinalIgnoreCase)) return "Upload rapport";
            if (String.Equals(code, "de", StringComparison.OrdinalIgnoreCase)) return "Bericht hochladen";
            return "Upload Report";
        }

        private void UploadDeveloperReport()
        {
            try
            {
                // Upload is gated by the AI settings flag before any file work is done.
                if (!JalvalixAiConfig.UploadReports)
                {
                    ShowGuidedOkDialog("Upload Report", "Report upload is disabled in AI settings.");
                    return;
                }
                // A GUID in "N" format (32 hex digits, no hyphens) makes the temp folder unique
                // per call. The folder is deleted in finally whether the upload succeeds, fails or
                // throws.
                string temp = Path.Combine(Path.GetTempPath(), BrandContext.Current.ReportFilePrefix + "_DeveloperUpload_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temp);
                try
                {
                    WriteDeveloperReportFolder(temp);
                    // Only the summary file from the written folder is read back and sent,
                    // together with the vehicle, ECU, VIN and a fresh forwarding snapshot.
                    // Renaming that file in WriteDeveloperReportFolder would break this read.
                    string summary = File.ReadAllText(Path.Combine(temp, "developer_report_summary.txt"), Encoding.UTF8);
                    string vin = CurrentVinOrEmpty();
                    string vehicle = _currentVehicle == null ? Convert.ToString(_modelCombo.SelectedItem) : _currentVehicle.name;
                    string ecu = _currentCatalogEcu == null ? Convert.ToString(_ecuCombo.SelectedItem) : DisplayEcuName(_currentCatalogEcu);
                    JalvalixReportUploadResult result = JalvalixReportUploader.UploadDiagnosticReport("developer", vehicle, ecu, vin, string.Empty, string.Empty, BuildBackendForwardReportText(), summary);
                    if (result.Ok)
                    {
                        SetStatus("Developer report uploaded for AI analysis.");
                        AppendLog("Developer report uploaded. reportId=" + (result.ReportId ?? string.Empty));
                        ShowGuidedOkDialog("Upload Report", "Diagnostic report uploaded securely for AI analysis." + (!String.IsNullOrWhiteSpace(result.ReportId) ? Environment.NewLine + "Reference: " + result.ReportId : string.Empty));
                    }
                    else
                    {
                        // The error text shown to the user is passed through SanitizeForUser. The
                        // log keeps the raw error, or "unknown" when there is none.
                        ShowGuidedOkDialog("Upload Report", JalvalixAiClient.SanitizeForUser(result.Error ?? "Upload failed. Report saved locally; retry when backend is available."));
                        AppendLog("Developer report upload failed: " + (result.Error ?? "unknown"));
                    }
                }
                finally
                {
                    // Cleanup failures are swallowed, so they cannot replace the outcome of the
                    // upload.
                    try { Directory.Delete(temp, true); } catch { }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, JalvalixAiClient.SanitizeForUser(ex.Message), "Upload report failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void SaveDeveloperReport()
        {
            try
            {
                string folder = Path.Combine(_settingsDir, "Reports");
                Directory.CreateDirectory(folder);
                string vehicle = _currentVehicle == null ? Convert.ToString(_modelCombo.SelectedItem) : _currentVehicle.name;
                string ecu = _currentCatalogEcu == null ? Convert.ToString(_ecuCombo.SelectedItem) : DisplayEcuName(_currentCatalogEcu);
                string safeVehicle = SanitizeFileName(vehicle);
                string safeEcu = SanitizeFileName(ecu);
                // Naming follows the customer report but adds the sanitised ECU and uses a .zip
                // extension. The folder is written to temp and zipped to the chosen path.
                string suggested = Path.Combine(folder, BrandContext.DeveloperReportPrefix + safeVehicle + "_" + safeEcu + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
                string path;
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Title = TextDeveloperReportSaveTitle();
                    dlg.InitialDirectory = folder;
                    dlg.FileName = Path.GetFileName(suggested);
                    dlg.Filter = "Developer report ZIP (*.zip)|*.zip|All files (*.*)|*.*";
                    dlg.DefaultExt = "zip";
                    dlg.AddExtension = true;
                    dlg.OverwritePrompt = true;
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                    {
                        SetStatus("Developer report save cancelled.");
                        AppendLog("Developer report save cancelled by user.");
                        return;
                    }
                    path = dlg.FileName;
                }

                string temp = Path.Combine(Path.GetTempPath(), BrandContext.Current.ReportFilePrefix + "_DeveloperReport_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temp);
                try
                {
                    WriteDeveloperReportFolder(temp);
                    string folderPath = Path.GetDirectoryName(path);
                    if (!String.IsNullOrWhiteSpace(folderPath)) Directory.CreateDirectory(folderPath);
                    // ZipFile.CreateFromDirectory throws when the destination exists, so the
                    // existing file is deleted first; the user has already confirmed through
                    // OverwritePrompt. Passing false keeps the temp folder name out of the archive
                    // entries.
                    if (File.Exists(path)) File.Delete(path);
                    ZipFile.CreateFromDirectory(temp, path, CompressionLevel.Optimal, false);
                }
                finally
                {
                    // Temp cleanup runs even if zipping fails. The exception then reaches the
                    // outer catch, and no success message is shown.
                    try { Directory.Delete(temp, true); } catch { }
                }

                SetStatus("Developer report saved: " + path);
                AppendLog("Developer report saved: " + path);
                ShowGuidedOkDialog(TextDeveloperReportSavedTitle(), TextDeveloperReportSavedMessage(path));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Save developer report failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("Save developer report failed.");
            }
        }

        private void WriteDeveloperReportFolder(string root)
        {
            // Writes a fixed set of files into root: a readme, the summary, text and HTML customer
            // reports, the UI log, session JSON, a forwarding snapshot and the executed-events
            // CSV. It then adds one CSV per result grid, a copy of the selected definition when it
            // exists, and related logs.
            Directory.CreateDirectory(root);
            WriteTextSafe(Path.Combine(root, "README_SEND_TO_SUPPORT.txt"), TextDeveloperReportReadme());
            WriteTextSafe(Path.Combine(root, "developer_report_summary.txt"), BuildDeveloperReportText());
            WriteTextSafe(Path.Combine(root, "customer_report.txt"), BuildDiagnosticReportText());
            WriteTextSafe(Path.Combine(root, "customer_report.html"), BuildDiagnosticReportHtml());
            // A null log control gives an empty file instead of a missing one, so the file set
            // stays the same.
            WriteTextSafe(Path.Combine(root, "visible_ui_log.txt"), _rawLog == null ? string.Empty : _rawLog.Text);
            WriteTextSafe(Path.Combine(root, "session_state.json"), BuildDeveloperSessionStateJson());
            WriteTextSafe(Path.Combine(root, "backend_forward_snapshot.txt"), BuildBackendForwardReportText());
            WriteTextSafe(Path.Combine(root, "executed_functions.csv"), BuildExecutedEventsCsv());

            WriteGridCsvSafe(Path.Combine(root, "ecu_info_grid.csv"), _infoGrid);
            WriteGridCsvSafe(Path.Combine(root, "fault_results_grid.csv"), _faultResultsGrid);
            WriteGridCsvSafe(Path.Combine(root, "parameters_grid.csv"), _paramGrid);
            WriteGridCsvSafe(Path.Combine(root, "actuators_grid.csv"), _actuatorGrid);
            WriteGridCsvSafe(Path.Combine(root, "cycles_grid.csv"), _cycleGrid);
            WriteGridCsvSafe(Path.Combine(root, "coding_grid.csv"), _programmingGrid);
            WriteGridCsvSafe(Path.Combine(root, "procedures_grid.csv"), _procedureGrid);

            if (!String.IsNullOrWhiteSpace(_currentDefinitionPath) && File.Exists(_currentDefinitionPath))
            {
                // The "selected_ecu_definition_" prefix keeps the copied file from colliding with
                // the fixed report file names above.
                string defCopy = Path.Combine(root, "selected_ecu_definition_" + SanitizeFileName(Path.GetFileName(_currentDefinitionPath)));
                CopyFileSafe(_currentDefinitionPath, defCopy);
            }

            CopyReportRelatedLogs(root);
        }

        private string BuildDeveloperReportText()
        {
            // Sections are separated by blank lines and joined with Environment.NewLine. The full
            // forwarding snapshot and the customer text report are embedded at the end, so the
            // summary repeats what customer_report.txt holds.
            List<string> lines = new List<string>();
            lines.Add("SelsaNex " + BrandContext.ProductTitle + " Developer Report");
            lines.Add("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            lines.Add("Support email: support@vendor-support.example");
            lines.Add("Baseline: FIX200 vehicle-communication backend-only package or later package built from it");
            lines.Add(string.Empty);
            lines.Add("Vehicle / ECU");
            lines.Add("Model: " + ReleaseUiText(_currentVehicle == null ? Convert.ToString(_modelCombo.SelectedItem) : _currentVehicle.name));
            lines.Add("ECU: " + ReleaseUiText(_currentCatalogEcu == null ? Convert.ToString(_ecuCombo.SelectedItem) : DisplayEcuName(_currentCatalogEcu)));
            lines.Add("Definition: " + (_currentDefinitionPath ?? string.Empty));
            // The VIN line is written when a VIN is known, as "-" only when detection was tried
            // without a result, and is left out otherwise.
            string vin = CurrentVinOrEmpty();
            if (!String.IsNullOrWhiteSpace(vin))
                lines.Add("VIN: " + vin);
            else if (_vinDetectAttempted)
                lines.Add("VIN: -");
            lines.Add(string.Empty);
            lines.Add("Connection");
            lines.Add("Simulation mode: " + _simulationMode.ToString());
            lines.Add("ECU connected: " + _ecuConnected.ToString());
            lines.Add("VCI connected: " + _vciConnected.ToString());
            // A missing device combo or a null selection gives an empty VCI value instead of
            // throwing.
            lines.Add("VCI: " + ReleaseUiText(_deviceCombo == null || _deviceCombo.SelectedItem == null ? string.Empty : _deviceCombo.SelectedItem.ToString()));
            lines.Add("ISO route: " + (_activeIsoRouteDisplay ?? string.Empty));
            lines.Add("Vehicle communication only: true");
            lines.Add(string.Empty);
            lines.Add("Machine / app");
            lines.Add("Windows: " + Environment.OSVersion.VersionString);
            lines.Add("64-bit OS: " + Environment.Is64BitOperatingSystem.ToString());
            lines.Add("64-bit process: " + Environment.Is64BitProcess.ToString());
            lines.Add("App base: " + AppDomain.CurrentDomain.BaseDirectory);
            lines.Add("Data dir: " + (_dataDir ?? string.Empty));
            lines.Add("Settings dir: " + (_settingsDir ?? string.Empty));
            lines.Add("Session log: " + (_sessionLogPath ?? string.Empty));
            lines.Add("Auto raw log: " + (_autoRawLogPath ?? string.Empty));
            lines.Add("Saved raw log: " + (_savedRawLogPath ?? string.Empty));
            lines.Add(string.Empty);
            lines.Add("Counts");
            // Counts come from CountGridDataRows rather than Rows.Count, so they can differ from
            // the raw row totals of the grids.
            lines.Add("Fault rows visible: " + CountGridDataRows(_faultResultsGrid).ToString());
            lines.Add("Parameter rows visible: " + CountGridDataRows(_paramGrid).ToString());
            lines.Add("Actuator rows visible: " + CountGridDataRows(_actuatorGrid).ToString());
            lines.Add("Cycle rows visible: " + CountGridDataRows(_cycleGrid).ToString());
            lines.Add("Coding rows visible: " + CountGridDataRows(_programmingGrid).ToString());
            lines.Add("Procedure rows visible: " + CountGridDataRows(_procedureGrid).ToString());
            lines.Add("Executed report events: " + _executedReportEvents.Count.ToString());
            lines.Add(string.Empty);
            lines.Add("Vehicle Communication");
            lines.Add(BuildBackendForwardReportText());
            lines.Add(string.Empty);
            lines.Add("Customer report follows");
            lines.Add(new string('-', 72));
            lines.Add(BuildDiagnosticReportText());
            return string.Join(Environment.NewLine, lines.ToArray());
        }
    }
}
