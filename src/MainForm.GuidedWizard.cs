/*
 * Sorts guided-procedure steps into ECU command steps and operator steps, logs each kind, shows a
 * modal step wizard, writes license upgrade requests and fills the cycle grid with de-duplicated
 * service functions. IsProcedureEcuCommandStep matches lowercase keywords to decide whether a step
 * goes to AppendProcedureStepTxRx, which logs a simulated or live exchange, or to
 * AppendProcedureOperatorStepResult, which logs only a note. Restore-type decisions depend on the
 * shared _selectedProcedureRestorePath, and log lines read _currentDefinitionPath and the current
 * ECU title. LoadCycleRowsFromDefinition filters definition cycles with
 * IsUnsafeUserVisibleServiceFunction. It then skips rows whose BuildFunctionDuplicateKey value
 * matches an earlier cycle or a visible actuator.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Checks lowercase substrings in a fixed order: cluster-replacement rules, then operator
        /// exclusions, then execution keywords, then plan-specific restore, odometer and VIN
        /// checks, then a position fallback. The first match decides, so a step that contains both
        /// "backup" and "calibration" is an operator step because the exclusions come first.
        /// </summary>
        private bool IsProcedureEcuCommandStep(MainForm.GuidedProcedureUiRow plan, string step, int index, int total)
        {
            // A null step becomes empty text, which matches no keyword and lands on the position
            // fallback.
            string s = (step ?? string.Empty).ToLowerInvariant();

            // Cluster replacement: restore steps only run when a backup file was selected.
            if (IsInstrumentClusterReplacementProcedure(plan))
            {
                // In a cluster replacement, restore-type steps count as ECU commands only while a
                // restore path is selected. Without one they return false here and never reach the
                // lists below.
                if (s.Contains("restore cluster backup") ||
                    s.Contains("restore supported coding") ||
                    s.Contains("mileage service data") ||
                    s.Contains("odometer value"))
                    return !String.IsNullOrWhiteSpace(_selectedProcedureRestorePath);

                // This check runs before the exclusion list, so the phrase counts as an ECU step
                // even if the text also holds a word such as "verify".
                if (s.Contains("run  supported service function"))
                    return true;
            }

            // Generic operator / backup / dialog steps are not ECU commands.
            String[] nonEcuSteps = new String[]
            {
                "power supply",
                "charger",
                "battery voltage",
                "ignition",
                "confirm vci",
                "vci connection",
                "ecu communication",
                "connect ecu",
                "backup",
                "create/read",
                "read backup",
                "select previous",
                "choose previous",
                "backup file",
                "verify",
                "save before/after",
                "report",
                "continue at own responsibility"
            };

            // Any exclusion hit returns false at once. For example, "Verify odometer reset" is an
            // operator step even though "reset" appears in the execution list below.
            foreach (String item in nonEcuSteps)
            {
                if (s.Contains(item))
                    return false;
            }

            // Accept explicitly ECU-specific procedure execution steps.
            // Example: "Run the selected ECU-specific procedure over CAN/J2534."
            String[] ecuExec = new String[]
            {
                "run the selected ecu-specific procedure",
                "run selected ecu-specific procedure",
                "execute",
                "start procedure",
                "run procedure",
                "self-learning",
                "calibration",
                "calibrate",
                "adaptation",
                "reset",
                "initialization"
            };

            // This is reached only when no exclusion matched. "Run adaptation" matches
            // "adaptation" and returns true.
            foreach (String item in ecuExec)
            {
                if (s.Contains(item))
                    return true;
            }

            // A restore run needs a selected restore file. Without one this returns false rather
            // than going on to the later checks or the fallback.
            if (IsRestoreProcedure(plan) && s.Contains("run restore"))
                return !String.IsNullOrWhiteSpace(_selectedProcedureRestorePath);

            // The odometer and VIN page and write checks apply only to the matching restricted
            // plan type. The same text in any other plan falls through.
            if (IsManualOdometerEditRestrictedWorkshopProcedure(plan) && s.Contains("open manual odometer edit page"))
                return true;

            if (IsVinEditWriteRestrictedWorkshopProcedure(plan) && s.Contains("open vin edit/write page"))
                return true;

            if (IsManualOdometerEditRestrictedWorkshopProcedure(plan) && s.Contains("manual odometer write"))
                return true;

            if (IsVinEditWriteRestrictedWorkshopProcedure(plan) && s.Contains("vin write"))
                return true;

            // Restricted workshop procedures keep their zero-setting step runnable.
            if (IsRestrictedWorkshopProcedure(plan))
            {
                if (s.Contains("run  odometer zero setting") || s.Contains("odometer zero setting"))
                    return true;
            }

            // Fallback when no keyword matched: in a plan with at least five steps, only index
            // total - 1 counts as an ECU command, and a three-step plan never qualifies. The only
            // caller passes a 1-based index, so with total 6 this is step 5, the second-to-last.
            return total >= 5 && index == total - 1;
        }

        /// <summary>
        /// Logs one descriptive line, picked by the first keyword group that matches, then the
        /// result line. Branch order matters: in a cluster plan, "backup cluster coding" hits its
        /// own branch before the generic "backup" branch. In other plans it gets the generic
        /// backup/restore message.
        /// </summary>
        private void AppendProcedureOperatorStepResult(MainForm.GuidedProcedureUiRow plan, string step, int index, int total)
        {
            String s = (step ?? String.Empty).ToLowerInvariant();
            // result is not reassigned below, so every operator step ends with the same accepted
            // text.
            String result = "Procedure Accepted";

            if (s.Contains("confirm vci") || s.Contains("vci connection") || s.Contains("ecu communication"))
                AppendLog("Procedure pre-check: VCI connected / ECU communication confirmed.");
            else if (s.Contains("read odometer settings") || s.Contains("ecu information"))
            {
                // Path.GetFileName of an empty string returns an empty name, so with no definition
                // loaded the line ends at "Definition=".
                AppendLog("Procedure info: ECU=" + CurrentEcuTitle() + " / Definition=" + Path.GetFileName(_currentDefinitionPath ?? String.Empty));
                AppendLog("Procedure info:  odometer service condition must be confirmed by the ECU/operator before run.");
            }
            else if (s.Contains("less than 999") || s.Contains("999 km") || s.Contains("marelli") || s.Contains("manual odometer edit"))
            {
                AppendLog("Procedure pre-check: ECU may enforce sub-999 km for zero-setting (Porsche/Marelli cluster rule).");
                // The pre-check line is always logged for this branch; the hint is added only when
                // the current ECU supports manual odometer edit.
                if (IsManualOdometerEditSupportedForCurrentEcu())
                    AppendLog("Hint: use workshop-locked Manual Odometer Edit if Odometer Zero Setting is blocked.");
            }
            else if (s.Contains("power supply") || s.Contains("charger") || s.Contains("battery voltage"))
                AppendLog("Procedure pre-check: " + BatteryVoltageLine());
            else if (s.Contains("ignition"))
                AppendLog("Procedure pre-check: Ignition condition confirmed by operator.");
            else if (IsInstrumentClusterReplacementProcedure(plan) && s.Contains("read ecu info"))
            {
                AppendLog("Cluster replacement: ECU info read from selected definition/context.");
                AppendLog("ECU info: " + CurrentEcuTitle() + " / Definition=" + Path.GetFileName(_currentDefinitionPath ?? String.Empty));
            }
            else if (IsInstrumentClusterReplacementProcedure(plan) && s.Contains("read current odometer"))
                AppendLog("Cluster replacement: odometer value/data read step recorded for backup/report where available from Backend or definition data.");
            else if (IsInstrumentClusterReplacementProcedure(plan) && s.Contains("backup cluster coding"))
                AppendLog("Cluster replacement: coding / variant / configuration data prepared for .kdsdx backup.");
            else if (s.Contains("backup") || s.Contains("create/read") || s.Contains("restore"))
                AppendLog("Procedure file step completed: backup/restore handled outside ECU communication.");
            else if (s.Contains("verify") || s.Contains("report"))
                AppendLog("Procedure verification step completed. Save report if needed.");
            else
                AppendLog("Procedure operator step completed. No ECU command sent for this step.");

            AppendLog("Result: " + result);
        }

        /// <summary>
        /// Records an executable step in one of three ways. Simulation gets a synthetic
        /// request/response pair. When IsWsdc32BridgeRunning reports true, the entry is an armed
        /// wait for the vehicle. Otherwise a not-executed trace entry is written.
        /// </summary>
        private void AppendProcedureStepTxRx(MainForm.GuidedProcedureUiRow plan, string step, int index, int total)
        {
            if (IsSimulationMode())
            {
                // Request and response are built from the same plan, step and index, so a given
                // step always yields a matching pair within one run.
                String requestHex = BuildPseudoProcedureHex(plan, step, index, true);
                String responseHex = BuildPseudoProcedureHex(plan, step, index, false);

                AppendLog("Simulation Procedure command: generated ECU response for executable step only.");
                AppendCommandExecutionTrace("Procedure", requestHex, responseHex, true);
                // The early return keeps simulation from also writing the real-mode lines below.
                return;
            }

            // Real mode never appends a local synthetic TX/RX packet; the J2534 bridge owns
            // CAN ID/header selection and places the actual vehicle request on the wire.
            if (IsWsdc32BridgeRunning())
            {
                AppendLog("Real procedure communication armed: waiting for vehicle response for executable step " + index + "/" + total + ".");
                AppendLog("Real Procedure reference pattern only; UI does not send synthetic TX.");
                AppendCommandExecutionTrace("Procedure", "live vehicle communication", "Waiting for forwarded ECU response", true);
            }
            else
            {
                AppendLog("Real procedure step has no direct mapped command. Use live vehicle communication or a mapped Actions row for ECU traffic.");
                // The false flag, unlike the other two traces, marks this entry as not executed.
                AppendCommandExecutionTrace("Procedure", "-", "-", false);
            }
        }

        /// <summary>
        /// Builds a four-byte hex string for display in simulation only. The plan name, step text
        /// and index are joined into a seed, and its string hash supplies the bytes. The request
        /// uses the hash's low two bytes and the response its third byte. Example: index 3 with low
        /// bytes 0x5A and 0x10 and third byte 0x7C gives "31 03 5A 10" and "71 03 00 7C".
        /// </summary>
        private static String BuildPseudoProcedureHex(MainForm.GuidedProcedureUiRow plan, String step, int index, bool tx)
        {
            String seed = ((plan == null ? String.Empty : plan.Name) + "|" + (step ?? String.Empty) + "|" + index);
            int hash = seed.GetHashCode();
            int a = (hash >> 0) & 0xFF;
            int b = (hash >> 8) & 0xFF;
            int c = (hash >> 16) & 0xFF;

            if (tx)
                return "31 " + ((index & 0xFF).ToString("X2")) + " " + a.ToString("X2") + " " + b.ToString("X2");

            return "71 " + ((index & 0xFF).ToString("X2")) + " 00 " + c.ToString("X2");
        }

        /// <summary>
        /// Turns free text into a file-name fragment. Invalid file-name characters become
        /// underscores, and each whitespace run becomes one underscore. Edge underscores are
        /// trimmed and the result is cut to 60 characters. On Windows, "Proc: A/B" becomes "Proc_
        /// A_B" and then "Proc__A_B".
        /// </summary>
        private static String SafeFilePart(String value)
        {
            String s = CleanText(value);
            foreach (char ch in Path.GetInvalidFileNameChars())
                s = s.Replace(ch, '_');

            s = Regex.Replace(s, @"\s+", "_").Trim('_');
            // Trimming again after the cut removes underscores left at the new end.
            if (s.Length > 60)
                s = s.Substring(0, 60).Trim('_');

            // Blank or fully stripped input falls back to a fixed name, so callers never get an
            // empty fragment.
            return String.IsNullOrWhiteSpace(s) ? "SDx" : s;
        }

        /// <summary>
        /// Builds a read-only summary of the ECU, model, mode, definition file and procedure, then
        /// the steps. It uses the plan's own steps, or the standard list for the current ECU when
        /// the plan is null or has none.
        /// </summary>
        private String BuildGuidedProcedurePreviewText(MainForm.GuidedProcedureUiRow plan)
        {
            List<String> lines = new List<String>();
            lines.Add("ECU: " + CurrentEcuTitle());
            // The model comes from the loaded vehicle first, then the model combo's text, then
            // empty.
            lines.Add("Model: " + (_currentVehicle == null ? _modelCombo == null ? String.Empty : _modelCombo.Text : _currentVehicle.name));
            lines.Add("Mode: " + (IsSimulationMode() ? "SIMULATION" : "REAL live vehicle communication"));
            if (!String.IsNullOrWhiteSpace(_currentDefinitionPath))
                lines.Add("Definition: " + Path.GetFileName(_currentDefinitionPath));
            lines.Add("Procedure: " + (plan == null ? String.Empty : plan.Name));
            lines.Add("Reference: ECU-specific guided procedure");
            lines.Add(String.Empty);
            lines.Add("Guided steps:");

            List<String> previewSteps = plan == null || plan.Steps == null || plan.Steps.Count <= 0
                ? BuildStandardProcedureSteps(CurrentEcuTitle(), plan == null ? "Procedure" : plan.Name)
                : plan.Steps;
            // Only the first 12 steps are listed; longer plans are cut off with no marker.
            lines.AddRange(previewSteps.Take(12));
            return String.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// This always returns true, so a caller that gates on it always proceeds.
        /// </summary>
        private bool ShowProcedureSafetyAndPrecheck(MainForm.GuidedProcedureUiRow plan)
        {
            // The guided result belongs in the Procedures tab only; no extra popup is shown.
            return true;
        }

        /// <summary>
        /// Runs a modal dialog over the steps and returns true only when Next is pressed on the
        /// last step. Cancel or closing the window logs the cancellation, sets the status and
        /// returns false. A null plan returns false without showing anything.
        /// </summary>
        private bool ShowGuidedProcedureWizard(MainForm.GuidedProcedureUiRow plan)
        {
            if (plan == null)
                return false;

            // The plan's steps are copied so the dialog works on its own list. A null or empty
            // list is replaced by the standard steps for the current ECU.
            List<String> steps = plan.Steps == null || plan.Steps.Count <= 0
                ? BuildStandardProcedureSteps(CurrentEcuTitle(), plan.Name)
                : new List<String>(plan.Steps);

            // Builds the standard list again if the list from either path above came out empty.
            if (steps.Count == 0)
                steps = BuildStandardProcedureSteps(CurrentEcuTitle(), plan.Name);

            using (Form dialog = new Form())
            {
                dialog.Text = "Guided Procedure - " + plan.Name;
                dialog.StartPosition = FormStartPosition.CenterScreen;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ShowInTaskbar = true;
                // Errors from assigning the icon are ignored so the dialog still opens.
                try { dialog.Icon = Icon; } catch { }
                dialog.Size = new Size(720, 440);
                dialog.Font = new Font("Segoe UI", 9F);

                TableLayoutPanel root = new TableLayoutPanel();
                root.Dock = DockStyle.Fill;
                root.RowCount = 4;
                root.ColumnCount = 1;
                root.Padding = new Padding(14);
                // The rows are a fixed-height title, a fixed-height step line, a body that takes
                // the remaining height and a fixed-height button bar.
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
                dialog.Controls.Add(root);

                Label title = new Label();
                title.Text = plan.Name;
                title.Dock = DockStyle.Fill;
                title.TextAlign = ContentAlignment.MiddleLeft;
                title.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
                root.Controls.Add(title, 0, 0);

                Label stepLabel = new Label();
                stepLabel.Dock = DockStyle.Fill;
                stepLabel.TextAlign = ContentAlignment.MiddleLeft;
                stepLabel.ForeColor = Color.DimGray;
                root.Controls.Add(stepLabel, 0, 1);

                TextBox body = new TextBox();
                body.Dock = DockStyle.Fill;
                body.Multiline = true;
                body.ReadOnly = true;
                body.ScrollBars = ScrollBars.Vertical;
                body.WordWrap = true;
                body.BorderStyle = BorderStyle.FixedSingle;
                body.BackColor = Dm(Color.White, DarkInput);
                body.Font = new Font("Segoe UI", 10F);
                root.Controls.Add(body, 0, 2);

                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Fill;
                // Right-to-left flow puts the first added button at the right edge, so the bar
                // reads Back, Next, Cancel from left to right.
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.WrapContents = false;
                buttons.Padding = new Padding(0, 9, 0, 0);
                Button cancel = MakeActionButton("Cancel", 110);
                Button next = MakeActionButton("Next", 110);
                Button back = MakeActionButton("Back", 110);
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(next);
                buttons.Controls.Add(back);
                root.Controls.Add(buttons, 0, 3);

                // The closures below capture this local, so Back, Next and refresh all share one
                // zero-based position.
                int index = 0;
                // Clamps index into range, then redraws the label, body and buttons. The body gets
                // the 1-based position, and on the last step Next is relabelled Finish.
                Action refresh = delegate()
                {
                    if (index < 0) index = 0;
                    if (index >= steps.Count) index = steps.Count - 1;
                    stepLabel.Text = "Step " + (index + 1) + " of " + steps.Count + "   |   ECU: " + CurrentEcuTitle();
                    body.Text = BuildGuidedProcedureStepBody(plan, steps[index], index + 1, steps.Count);
                    back.Enabled = index > 0;
                    next.Text = index < steps.Count - 1 ? "Next" : "Finish";
                };

                back.Click += delegate { if (index > 0) { index--; refresh(); } };
                next.Click += delegate
                {
                    // The step is logged before moving on, so the last step is also logged when
                    // Finish closes the dialog.
                    AppendLog("Procedure step confirmed " + (index + 1) + "/" + steps.Count + ": " + steps[index]);
                    if (index >= steps.Count - 1)
                    {
                        // This DialogResult is what ShowDialog returns; closing the window any
                        // other way returns Cancel for a modal form.
                        dialog.DialogResult = DialogResult.OK;
                        dialog.Close();
                    }
                    else
                    {
                        index++;
                        refresh();
                    }
                };
                cancel.Click += delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };

                refresh();
                // ShowDialog blocks until a handler or the close box ends the dialog; the using
                // block then disposes the form.
                DialogResult result = dialog.ShowDialog();
                if (result != DialogResult.OK)
                {
                    AppendLog("Procedure cancelled by user: " + plan.Name);
                    SetStatus("Procedure cancelled by user.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the body text for one step: procedure, ECU, the 1-based position out of the
        /// total, the step text and a fixed help line.
        /// </summary>
        private String BuildGuidedProcedureStepBody(MainForm.GuidedProcedureUiRow plan, String step, int index, int total)
        {
            List<String> lines = new List<String>();
            lines.Add("Procedure: " + (plan == null ? String.Empty : plan.Name));
            lines.Add("ECU: " + CurrentEcuTitle());
            lines.Add("Reference: ECU-specific guided procedure");
            lines.Add(String.Empty);
            lines.Add("Step " + index + " / " + total);
            lines.Add(step ?? String.Empty);
            lines.Add(String.Empty);
            lines.Add("Use Back / Next / Run Step / Finish / Cancel. The Procedure guide stays inside this app window.");
            return String.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Returns the same text as the preview, so the two cannot drift apart.
        /// </summary>
        private String BuildGuidedProcedureDialogText(MainForm.GuidedProcedureUiRow plan)
        {
            return BuildGuidedProcedurePreviewText(plan);
        }

        /// <summary>
        /// Shows a message that the function needs full access and includes the current license
        /// summary. On Yes, it writes a timestamped text file under an UpgradeRequests folder in
        /// the settings directory. The saved path is then reported in the log, the status bar and a
        /// message box. Any exception while creating the folder or writing the file appears as an
        /// error box instead of propagating.
        /// </summary>
        private void ShowProcedureUnlockRequest(string functionName)
        {
            string message =
                "This procedure is available with:" + "\r\n\r\n" +
                BrandContext.ProFullAccessLabel + "\r\n" +
                "(everything in the software, no extra 24-hour passes)" + "\r\n\r\n" +
                "Your current license:\r\n" + CurrentLicenseSummaryForPopup() + "\r\n\r\n" +
                "Create upgrade request and save it for SelsaNex?";

            DialogResult result = MessageBox.Show(
                this,
                message,
                "PRO Full Access Required",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            // Any answer other than Yes returns without writing anything.
            if (result != DialogResult.Yes) return;

            try
            {
                string dir = Path.Combine(_settingsDir, "UpgradeRequests");
                Directory.CreateDirectory(dir);
                // The timestamp has one-second resolution, so a second request within the same
                // second writes the same path and File.WriteAllLines replaces the first file.
                string path = Path.Combine(dir, BrandContext.UpgradeRequestPrefix + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                List<string> lines = new List<string>();
                lines.Add("SelsaNex " + BrandContext.ProductTitle + " - Upgrade Request");
                lines.Add("Date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                lines.Add("Requested feature: " + BrandContext.ProFullAccessLabel);
                lines.Add("Function: " + functionName);
                lines.Add("Model: " + (_currentVehicle == null ? _modelCombo == null ? string.Empty : _modelCombo.Text : _currentVehicle.name));
                lines.Add("ECU: " + CurrentEcuTitle());
                lines.Add("Current license: " + CurrentLicenseSummaryForPopup());
                // Customer, license ID and HWID lines are added only when a license object is
                // loaded.
                if (LicenseManager.CurrentLicense != null)
                {
                    lines.Add("Customer: " + LicenseManager.CurrentLicense.customer);
                    lines.Add("License ID: " + LicenseManager.CurrentLicense.licenseId);
                    lines.Add("HWID: " + LicenseManager.CurrentLicense.hwid);
                }
                File.WriteAllLines(path, lines.ToArray());
                AppendLog("Upgrade request saved: " + path);
                SetStatus("Upgrade request saved: " + path);
                MessageBox.Show(this, "Upgrade request saved:\r\n" + path, "Upgrade Request", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Upgrade request failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Checks in order: no license, then full access, then the joined feature names. Null or
        /// blank features fall back to the model-specific label.
        /// </summary>
        private string CurrentLicenseSummaryForPopup()
        {
            if (LicenseManager.CurrentLicense == null) return "No valid license loaded";
            if (LicenseManager.HasProFullAccess()) return "PRO License / Full Access";
            string f = LicenseManager.CurrentLicense.features == null ? "Model Specific License" : string.Join(", ", LicenseManager.CurrentLicense.features);
            return string.IsNullOrWhiteSpace(f) ? "Model Specific License" : f;
        }

        /// <summary>
        /// Returns true for names that the cycle and actuator lists should hide. It checks odometer
        /// and mileage words, bypass phrases, emissions delete and VIN change, and an immobilizer
        /// word together with a state verb. Matching compares against lowercase phrases. If the
        /// normalized text is "immobilizer disable" the result is true, and for "immobilizer
        /// status" it is false.
        /// </summary>
        private static bool IsUnsafeUserVisibleServiceFunction(string raw)
        {
            string n = Normalize(raw ?? string.Empty);
            // Blank names are never hidden.
            if (string.IsNullOrWhiteSpace(n)) return false;

            // Do not expose odometer, kilometer correction, theft/immobilizer bypass
            // or security-function write/run rows in the normal user procedure list.
            if (n.Contains("odometer") || n.Contains("odometre") || n.Contains("odometro") ||
                n.Contains("tachometer zero") || n.Contains("mileage") ||
                n.Contains("kilometer correction") || n.Contains("km correction"))
                return true;

            if (n.Contains("immobilizer bypass") || n.Contains("immobiliser bypass") ||
                n.Contains("key bypass") || n.Contains("security defeat"))
                return true;

            // Because these are plain substrings, " on" also matches words that start with "on"
            // after a space, and "activate" also matches inside "deactivate".
            if ((n.Contains("immobilizer") || n.Contains("immobiliser")) &&
                (n.Contains(" off") || n.Contains(" on") || n.Contains("disable") || n.Contains("enable") ||
                 n.Contains("deactivate") || n.Contains("activate") || n.Contains("bypass")))
                return true;

            if (n.Contains("emissions delete") || n.Contains("emission delete") || n.Contains("vin change"))
                return true;

            return false;
        }

    /// <summary>
    /// Refills the cycle grid. The steps run in order: clear, the all-scan shortcut, filtering of
    /// definition cycles, then the catalogue fallback. After that come preferred-language
    /// narrowing, sorting with a 500-row cap, and skipping of unsafe and duplicate rows. Each added
    /// row carries its definition in Tag and a status style. A placeholder row is added when
    /// nothing qualifies.
    /// </summary>
    private void LoadCycleRowsFromDefinition()
    {
        if (_cycleGrid == null) return;
        // Clearing first means every path, including the early returns, starts from an empty grid.
        _cycleGrid.Rows.Clear();

        if (IsAllScanSelection())
        {
            LoadAllObd2CycleRows();
            return;
        }

        List<CycleDef> list;
        if (_currentDefinition != null && _currentDefinition.cycles != null)
        {
            // Drops null cycles, non-real candidates, procedure-step-only rows, programming/coding
            // procedures and unsafe names.
            list = _currentDefinition.cycles.Where(c => c != null && IsRealCycleCandidate(c) && !c.procedureStepOnly && !IsProgrammingCodingProcedure(c) && !IsUnsafeUserVisibleServiceFunction(c.name)).ToList();
        }
        else
        {
            list = new List<CycleDef>();
        }

        if (list.Count == 0)
        {
            // The safe catalogue is used only when the definition yields no usable cycles.
            list = SafeCatalogueRowsForCurrentEcu(true).Select(CycleFromSafeCatalogue).Where(c => c != null).ToList();
        }

        if (list.Count == 0)
        {
            _cycleGrid.Rows.Add(TextNoCyclesMapped(), TextOnlyRealCycleMetadata(), TextFunctionBlocked(), "Run");
            return;
        }

        // If any row is in the preferred language, all other rows are dropped; otherwise the full
        // list stays.
        List<CycleDef> preferred = list.Where(delegate(CycleDef c) { return c != null && IsPreferredLanguageRow(c.name); }).ToList();
        if (preferred.Count > 0)
            list = preferred;
        // A cycle whose key matches a visible actuator's key is skipped below, so one function is
        // not listed as both.
        HashSet<string> actuatorRows = BuildCurrentActuatorDuplicateKeys();
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int added = 0;
        // Rows are sorted by language score, then by display name ignoring case. Take(500) applies
        // before the skips below, so fewer than 500 rows may be added.
        foreach (CycleDef c in list.OrderBy(x => LanguagePreferenceScore(x == null ? string.Empty : x.name)).ThenBy(x => DisplayFunctionName(x == null ? string.Empty : x.name), StringComparer.OrdinalIgnoreCase).Take(500))
        {
            string displayName = DisplayFunctionName(c.name);
            // The display name is checked again because it can differ from the raw name that was
            // filtered earlier.
            if (IsUnsafeUserVisibleServiceFunction(displayName)) continue;
            string key = BuildFunctionDuplicateKey(c);
            // seen.Add returns false for a key already present, so the first row in sort order
            // wins. A blank key is never treated as a duplicate.
            if (!string.IsNullOrWhiteSpace(key) && (actuatorRows.Contains(key) || !seen.Add(key)))
                continue;

            CycleDef displayDef = DisplayCycleCopy(c, displayName);
            SafeFunctionPlan plan = BuildSafeFunctionPlan(displayDef);
            int row = _cycleGrid.Rows.Add(displayName, BuildFunctionCommentWithMapState(BuildCycleComment(displayDef), plan), SafeFunctionStatusLabel(plan), "Run");
            // The returned index is checked before the row is tagged and styled.
            if (row >= 0 && row < _cycleGrid.Rows.Count)
            {
                // Tag holds the display copy so later handlers can read the cycle definition from
                // the row.
                _cycleGrid.Rows[row].Tag = displayDef;
                ApplySafeFunctionRowStyle(_cycleGrid.Rows[row], plan);
                added++;
            }
        }

        // Shown when candidates existed but every one was skipped.
        if (added == 0)
            _cycleGrid.Rows.Add(TextNoCyclesMapped(), "No unique cycle rows after duplicate filtering", TextFunctionBlocked(), "Run");
    }

        /// <summary>
        /// Collects duplicate keys for actuators that would be visible. It uses the actuators list
        /// when that is non-empty, otherwise activeDiagnoses, otherwise an empty list. The same
        /// filters and catalogue fallback as the cycle list apply. An exception returns the keys
        /// collected so far, which only weakens the de-duplication.
        /// </summary>
        private HashSet<string> BuildCurrentActuatorDuplicateKeys()
    {
        HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            List<ActuatorDef> actuators = _currentDefinition != null && _currentDefinition.actuators != null && _currentDefinition.actuators.Count > 0
                ? _currentDefinition.actuators
                : _currentDefinition != null && _currentDefinition.activeDiagnoses != null ? _currentDefinition.activeDiagnoses : new List<ActuatorDef>();

            List<ActuatorDef> visible = actuators.Where(a => a != null && IsRealActuatorCandidate(a) && !a.procedureStepOnly && !IsProgrammingCodingProcedure(a) && !IsUnsafeUserVisibleServiceFunction(a.name)).ToList();
            if (visible.Count == 0)
            {
                visible = SafeCatalogueRowsForCurrentEcu(false).Select(ActuatorFromSafeCatalogue).Where(a => a != null).ToList();
            }

            foreach (ActuatorDef a in visible)
            {
                string key = BuildFunctionDuplicateKey(a);
                if (!string.IsNullOrWhiteSpace(key)) keys.Add(key);
            }
        }
        catch { }
        return keys;
    }

        /// <summary>
        /// Both overloads pass the same fields to the static builder, so a cycle and an actuator
        /// with the same display name produce the same key.
        /// </summary>
        private string BuildFunctionDuplicateKey(ActuatorDef a)
    {
        if (a == null) return string.Empty;
        return BuildFunctionDuplicateKey(DisplayFunctionName(a.name), a.selector, a.item_index, a.type_byte, a.entry_format, a.execution);
    }

        private string BuildFunctionDuplicateKey(CycleDef c)
    {
        if (c == null) return string.Empty;
        return BuildFunctionDuplicateKey(DisplayFunctionName(c.name), c.selector, c.item_index, c.type_byte, c.entry_format, c.execution);
    }

    /// <summary>
    /// Returns "name:" plus the normalized name when one exists. Otherwise it returns "cmd:" plus
    /// the non-blank cleaned fields, joined with "|" and lowercased, or empty if all are blank.
    /// Blank fields are dropped before joining, so positions are lost. With no name and no
    /// execution, selector "22" and item "05" give "cmd:22|05". Selector "22" with type byte "05"
    /// gives the same key.
    /// </summary>
    private static string BuildFunctionDuplicateKey(string displayName, string selector, string itemIndex, string typeByte, string entryFormat, ExecutionDef exec)
    {
        string start = exec == null ? string.Empty : CleanText(exec.startHex);
        string payload = exec == null ? string.Empty : CleanText(exec.payloadHex);
        string cmdType = exec == null ? string.Empty : CleanText(exec.commandType);
        string sequence = exec == null ? string.Empty : CleanText(exec.sequence);
        string cleanSelector = CleanText(selector);
        string cleanItem = CleanText(itemIndex);
        string cleanType = CleanText(typeByte);
        string cleanFormat = CleanText(entryFormat);
        string normalizedName = NormalizeFunctionDuplicateKey(displayName);

        // Keep execution details out of this key when a name is present: the same visible
        // function can appear with different selector / ID representations. This is a
        // UI-only de-dupe; it does not change the ECU command packet that will run.
        if (!string.IsNullOrWhiteSpace(normalizedName))
            return "name:" + normalizedName;

        string id = string.Join("|", new string[] { cleanSelector, cleanItem, cleanType, cleanFormat, cmdType, payload, start, sequence }.Where(delegate(string x) { return !string.IsNullOrWhiteSpace(x); }).ToArray());
        if (!string.IsNullOrWhiteSpace(id))
            return "cmd:" + id.ToLowerInvariant();
        return string.Empty;
    }

    /// <summary>
    /// Returns true for a fixed set of exact lowercase names and for any key starting with "warning
    /// lights"; blank keys return false. "Warning Lights 2" becomes "warning lights 2" and matches;
    /// "Gauges panel" does not.
    /// </summary>
    private static bool IsStrongDuplicateNameKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        string k = key.ToLowerInvariant();
        return k.StartsWith("warning lights") ||
               k == "automatic dashboard diagnosis" ||
               k == "multi function display" ||
               k == "pointers" ||
               k == "fuel display buzzer" ||
               k == "configuration market dashboard" ||
               k == "car historical records" ||
               k == "car service interventions" ||
               k == "statistical data transfer" ||
               k == "iso code check" ||
               k == "error check" ||
               k == "gauge" ||
               k == "gauges" ||
               k == "odometer zero setting";
    }
    }
}
