/*
 * Turns a text command approved in the AI panel into actions on the diagnostic form.
 * ExecuteAiAllowedCommand trims the command and refuses anything JalvalixAiCommands.IsBlocked
 * flags. It then dispatches on the base token to helpers that switch the middle view, pick combo
 * entries by name, press buttons, or run rows of the actuator, cycle, coding and procedure grids
 * through the form's row-click handlers. Buttons are reached through JalvalixAiClickByTexts, which
 * searches open forms for a button whose text contains a wanted string; grid rows are found by
 * name or taken from the current selection. Each helper returns a one-line status string, and most
 * wrap their work in try/catch so an exception message comes back as that string. The rest holds
 * dark theme colours, small selectors over live record points and plain data classes.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Tokens are matched with exact, case-sensitive == comparisons in a fixed order, and the
        /// first match wins. The argument is passed only to helpers that take a name. Every branch
        /// returns a status string, and a token with no branch yields "Unsupported AI command:"
        /// followed by the trimmed command.
        /// </summary>
        private string ExecuteAiAllowedCommand(string command)
        {
            // A null command becomes empty, so the token, argument and safety helpers never
            // receive null.
            string cmd = (command ?? string.Empty).Trim();
            string token = JalvalixAiCommands.BaseToken(cmd);
            string argument = JalvalixAiCommands.Argument(cmd);
            string safetyReason;
            // The safety check runs on the whole trimmed command before any token is compared. A
            // blocked command is logged and refused even when its token would match a branch
            // below.
            if (JalvalixAiCommands.IsBlocked(cmd, out safetyReason))
            {
                JalvalixAiAppendLog("AI ALLOW blocked: " + safetyReason + " | " + cmd);
                return "Blocked by safety policy: " + safetyReason;
            }
            // Report tokens get fixed text and cause no action in this method.
            if (token == "COLLECT_REPORT" || token == "SEND_REPORT_TO_AI" || token == "UPLOAD_REPORT" || token == "UPLOAD_AI_REPORT")
            {
                return "Handled by AI panel.";
            }
            if (token == "EXPLAIN_FAULT" || token == "EXPLAIN_PARAMETERS" || token == "GENERATE_CUSTOMER_REPORT")
            {
                return "Handled by AI panel.";
            }
            // NAVIGATE_HOME and NAVIGATE_FAULTS both lead to the faults view.
            if (token == "NAVIGATE_HOME")
            {
                return JalvalixAiNavigate("faults");
            }
            if (token == "NAVIGATE_FAULTS")
            {
                return JalvalixAiNavigate("faults");
            }
            if (token == "NAVIGATE_PARAMETERS")
            {
                return JalvalixAiNavigate("params");
            }
            if (token == "NAVIGATE_LIVE_DATA")
            {
                // The navigation result is discarded. The caller sees only the outcome of pressing
                // a live data button, tried as "Start Live Data", then "Live Data", then "Start
                // Live Read".
                JalvalixAiNavigate("params");
                return JalvalixAiClickByTexts("Start Live Data", "Live Data", "Start Live Read");
            }
            if (token == "NAVIGATE_ACTIONS")
            {
                return JalvalixAiNavigate("actuators");
            }
            if (token == "NAVIGATE_CODING")
            {
                return JalvalixAiNavigate("programming");
            }
            if (token == "NAVIGATE_PROCEDURE")
            {
                return JalvalixAiNavigate("procedures");
            }
            if (token == "SELECT_BRAND")
            {
                return JalvalixAiSelectBrand(argument);
            }
            if (token == "SELECT_MODEL")
            {
                return JalvalixAiSelectModel(argument);
            }
            if (token == "SELECT_ECU")
            {
                return JalvalixAiSelectEcu(argument);
            }
            if (token == "VIN_DETECT")
            {
                return JalvalixAiRunVinDetect();
            }
            if (token == "DISCONNECT_ECU")
            {
                return JalvalixAiClickByTexts("Disconnect", "Disconnect ECU", "Close ECU");
            }
            if (token == "CONNECT_ECU")
            {
                return JalvalixAiClickByTexts("Connect ECU", "Connect");
            }
            if (token == "READ_FAULTS")
            {
                return JalvalixAiClickByTexts("Read Faults", "Faults");
            }
            // CLEAR_FAULTS and CLEAR_RESULTS share one path. It returns the same text whatever
            // ClearFaultCodesForCurrentSelection does, because it reports the request rather than
            // its outcome.
            if (token == "CLEAR_FAULTS" || token == "CLEAR_RESULTS")
            {
                ShowMiddleView("faults");
                ClearFaultCodesForCurrentSelection();
                return "Clear faults requested for current selection.";
            }
            if (token == "READ_PARAMETERS")
            {
                return JalvalixAiClickByTexts("Read Parameters", "Parameters");
            }
            if (token == "START_LIVE_DATA")
            {
                return JalvalixAiClickByTexts("Start Live Data", "Live Data", "Start Live Read");
            }
            if (token == "STOP_LIVE_DATA")
            {
                return JalvalixAiStopLiveData();
            }
            if (token == "OPEN_FAULT_GUIDE")
            {
                return JalvalixAiClickByTexts("Fault Finding", "Help", "Fault Guide");
            }
            if (token == "OPEN_ACTUATORS")
            {
                return JalvalixAiClickByTexts("Actuators", "Actions");
            }
            if (token == "OPEN_CYCLES")
            {
                return JalvalixAiClickByTexts("Cycles", "Actions");
            }
            if (token == "OPEN_CODING")
            {
                return JalvalixAiClickByTexts("Coding");
            }
            if (token == "OPEN_PROCEDURE")
            {
                return JalvalixAiClickByTexts("Procedure");
            }
            // An empty argument makes the actuator and cycle helpers use the grid's current row
            // instead of searching by name.
            if (token == "RUN_SELECTED_ACTUATOR")
            {
                return JalvalixAiRunSelectedActuator(string.Empty);
            }
            if (token == "RUN_SELECTED_CYCLE")
            {
                return JalvalixAiRunSelectedCycle(string.Empty);
            }
            if (token == "RUN_SELECTED_CODING")
            {
                // Coding and procedure runs do no name search; they send ENTER to the named grid's
                // current row.
                return JalvalixAiEnterNamedGrid("coding", _programmingGrid);
            }
            if (token == "RUN_SELECTED_PROCEDURE")
            {
                return JalvalixAiEnterNamedGrid("procedure", _procedureGrid);
            }
            if (token == "ACTUATOR_ACTIVATE")
            {
                return JalvalixAiRunSelectedActuator(argument);
            }
            if (token == "ACTUATOR_DEACTIVATE")
            {
                return JalvalixAiDeactivateActuator(argument);
            }
            if (token == "ACTUATOR_READ_STATUS")
            {
                return JalvalixAiReadActuatorStatus(argument);
            }
            if (token == "CYCLE_START")
            {
                return JalvalixAiRunSelectedCycle(argument);
            }
            if (token == "CYCLE_STOP")
            {
                return JalvalixAiStopCycle(argument);
            }
            if (token == "CYCLE_STEP")
            {
                return JalvalixAiCycleStep(argument);
            }
            if (token == "ROUTINE_RUN")
            {
                return JalvalixAiRunRoutine(argument);
            }
            // These aliases reach the same helpers as ACTUATOR_ACTIVATE and ACTUATOR_DEACTIVATE,
            // with the argument passed through.
            if (token == "ACTIVATE_OUTPUT" || token == "ACTIVATE_SELECTED_OUTPUT")
            {
                return JalvalixAiRunSelectedActuator(argument);
            }
            if (token == "DEACTIVATE_OUTPUT" || token == "DEACTIVATE_SELECTED_OUTPUT")
            {
                return JalvalixAiDeactivateActuator(argument);
            }
            // The three SCN tokens differ only in the kind word, which chooses the row text
            // searched for in the coding grid.
            if (token == "MERCEDES_SCN_BACKUP")
            {
                return JalvalixAiRunMercedesScn("backup");
            }
            if (token == "MERCEDES_SCN_RESTORE")
            {
                return JalvalixAiRunMercedesScn("restore");
            }
            if (token == "MERCEDES_SCN_WRITE")
            {
                return JalvalixAiRunMercedesScn("write");
            }
            if (token == "SAVE_REPORT")
            {
                return JalvalixAiClickByTexts("Save Report", "Export Backup");
            }
            return "Unsupported AI command: " + cmd;
        }

        /// <summary>
        /// Shows the requested middle view, then for three views also presses the matching tab
        /// button. The click's own status is dropped, so the return only means ShowMiddleView and
        /// the click did not throw. Example: "actuators" shows the view and presses a button
        /// containing "Actions", while "faults" and "params" only switch the view.
        /// </summary>
        private string JalvalixAiNavigate(string view)
        {
            try
            {
                ShowMiddleView(view);
                if (string.Equals(view, "actuators", StringComparison.OrdinalIgnoreCase)) JalvalixAiClickByTexts("Actions");
                else if (string.Equals(view, "programming", StringComparison.OrdinalIgnoreCase)) JalvalixAiClickByTexts("Coding");
                else if (string.Equals(view, "procedures", StringComparison.OrdinalIgnoreCase) || string.Equals(view, "procedure", StringComparison.OrdinalIgnoreCase)) JalvalixAiClickByTexts("Procedure");
                return "Navigated to " + view + ".";
            }
            catch (Exception ex)
            {
                // Any exception from the view switch or the click is turned into text, so a failed
                // navigation still answers the command.
                return "Navigation failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Picks the first combo item whose text contains the name, or is contained in it, both
        /// compared case-insensitively. Example: name "coupe" matches an item "Sport Coupe", and
        /// name "Sport Coupe 2" also matches "Sport Coupe". A missing or empty combo is reported
        /// before the argument is checked.
        /// </summary>
        private string JalvalixAiSelectBrand(string name)
        {
            if (_brandCombo == null || _brandCombo.Items.Count == 0) return "Brand selector not available in this build.";
            if (string.IsNullOrWhiteSpace(name)) return "SELECT_BRAND requires a brand name argument.";
            for (int i = 0; i < _brandCombo.Items.Count; i++)
            {
                string itemDisplay = Convert.ToString(_brandCombo.Items[i]);
                if (itemDisplay.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(itemDisplay, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Setting SelectedIndex raises the combo's selection-change events, so the
                    // same handlers run as for a user pick.
                    _brandCombo.SelectedIndex = i;
                    return "Selected brand: " + itemDisplay;
                }
            }
            return "Brand not found: " + name;
        }

        private string JalvalixAiSelectModel(string name)
        {
            if (_modelCombo == null || _modelCombo.Items.Count == 0) return "Model selector not available.";
            if (string.IsNullOrWhiteSpace(name)) return "SELECT_MODEL requires a model name argument.";
            for (int i = 0; i < _modelCombo.Items.Count; i++)
            {
                // Model entries are compared on DisplayModelName rather than their string form;
                // any other entry falls back to Convert.ToString.
                VehicleItem vehicle = _modelCombo.Items[i] as VehicleItem;
                string itemDisplay = vehicle == null ? Convert.ToString(_modelCombo.Items[i]) : DisplayModelName(vehicle);
                if (itemDisplay.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(itemDisplay, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _modelCombo.SelectedIndex = i;
                    return "Selected model: " + itemDisplay;
                }
            }
            return "Model not found: " + name;
        }

        private string JalvalixAiSelectEcu(string name)
        {
            if (_ecuCombo == null || _ecuCombo.Items.Count == 0) return "ECU selector not available.";
            if (string.IsNullOrWhiteSpace(name)) return "SELECT_ECU requires an ECU name argument.";
            for (int i = 0; i < _ecuCombo.Items.Count; i++)
            {
                // ECU entries are compared on DisplayEcuName; any other entry falls back to
                // Convert.ToString.
                EcuCatalogItem ecu = _ecuCombo.Items[i] as EcuCatalogItem;
                string itemDisplay = ecu == null ? Convert.ToString(_ecuCombo.Items[i]) : DisplayEcuName(ecu);
                if (itemDisplay.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(itemDisplay, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _ecuCombo.SelectedIndex = i;
                    return "Selected ECU: " + itemDisplay;
                }
            }
            return "ECU not found: " + name;
        }

        private string JalvalixAiRunVinDetect()
        {
            try
            {
                // The success text only says that HandleVinDetectModelSelection returned without
                // throwing.
                HandleVinDetectModelSelection();
                return "VIN Detect invoked.";
            }
            catch (Exception ex)
            {
                return "VIN Detect failed: " + ex.Message;
            }
        }

        private string JalvalixAiStopLiveData()
        {
            try
            {
                // A running live timer is stopped here directly, and the button text and status
                // bar are reset. Only a stopped or missing timer falls back to pressing a stop
                // button.
                if (_liveTimer != null && _liveTimer.Enabled)
                {
                    _liveTimer.Stop();
                    if (_liveButton != null) _liveButton.Text = "â–¶  Start Live Data";
                    SetStatus("Live Data stopped.");
                    return "Live data stopped.";
                }
                // Otherwise just try to find a matching stop button
                return JalvalixAiClickByTexts("Stop Live Data", "Stop livedata");
            }
            catch (Exception ex)
            {
                return "Stop live data failed: " + ex.Message;
            }
        }

        /// <summary>
        /// The brand check comes first. Then the coding rows are loaded through
        /// RunMainDiagnosticButtonAction, a row is picked by its first-cell text and that row is
        /// handed to RunProgrammingRowClick.
        /// </summary>
        private string JalvalixAiRunMercedesScn(string kind)
        {
            if (!IsMercedesBrandActive()) return "Mercedes SCN commands require Mercedes brand selection.";
            try
            {
                // The delegate returns early when EnsureCatalogueConnectedForMainDiagnostics
                // fails. In that case the rows are not reloaded, and the scan below works on
                // whatever _programmingGrid holds when this call returns.
                RunMainDiagnosticButtonAction("Coding", delegate
                {
                    if (!EnsureCatalogueConnectedForMainDiagnostics("Coding")) return;
                    LoadProgrammingCodingRowsFromDefinition();
                    ShowMiddleView("programming");
                });
                // kind is compared case-insensitively: "restore" searches for "RESTORE", "write"
                // for "SCN CODING / SAVE / RESTORE", and "backup" or any other word for "READ /
                // SAVE BACKUP".
                string targetWord = string.Equals(kind, "restore", StringComparison.OrdinalIgnoreCase) ? "RESTORE" :
                                    string.Equals(kind, "write", StringComparison.OrdinalIgnoreCase) ? "SCN CODING / SAVE / RESTORE" : "READ / SAVE BACKUP";
                if (_programmingGrid == null) return "Coding grid not available.";
                // The first row in grid order whose first cell contains the search text wins.
                // Example: for "restore", a row named "SCN CODING / SAVE / RESTORE" also contains
                // "RESTORE", so whichever of the two rows comes first is chosen.
                for (int i = 0; i < _programmingGrid.Rows.Count; i++)
                {
                    DataGridViewRow row = _programmingGrid.Rows[i];
                    // The new-row placeholder and rows with a blank first cell are skipped.
                    if (row == null || row.IsNewRow) continue;
                    string name = Convert.ToString(row.Cells.Count > 0 ? row.Cells[0].Value : null);
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (name.IndexOf(targetWord, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // CurrentCell is set before RunProgrammingRowClick so that the grid's current
                    // row matches the row being run.
                    _programmingGrid.CurrentCell = row.Cells[0];
                    RunProgrammingRowClick(i);
                    return "Mercedes SCN procedure staged: " + name;
                }
                return "Mercedes SCN procedure not found for: " + kind;
            }
            catch (Exception ex)
            {
                return "Mercedes SCN failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Presses the first button found, checking each form in Application.OpenForms in turn;
        /// within a form the wanted texts are tried in the given order. Once this form is shown it
        /// is also in Application.OpenForms, so the search of this after the loop is a last pass
        /// over it.
        /// </summary>
        private string JalvalixAiClickByTexts(params string[] texts)
        {
            foreach (Form f in Application.OpenForms)
            {
                Button btn = JalvalixAiFindButton(f, texts);
                if (btn != null)
                {
                    // Mono disables every other form while the modal AI panel is open, and a button
                    // on a disabled form ignores PerformClick, so the form is enabled for the click.
                    bool formEnabled = f.Enabled;
                    f.Enabled = true;
                    btn.PerformClick();
                    // The form's earlier Enabled state is restored right after the click.
                    f.Enabled = formEnabled;
                    return "Clicked button: " + btn.Text;
                }
            }
            // This fallback clicks without changing the form's Enabled state.
            Button b = JalvalixAiFindButton(this, texts);
            if (b != null)
            {
                b.PerformClick();
                return "Clicked button: " + b.Text;
            }
            // The message lists every wanted text, for example "No matching button found for: Read
            // Faults, Faults".
            return "No matching button found for: " + string.Join(", ", texts);
        }

        /// <summary>
        /// Returns null when no button matches or when texts is empty. A button with null Text is
        /// compared as empty text. The controls under root come from JalvalixAiAllControls.
        /// </summary>
        static Button JalvalixAiFindButton(Control root, params string[] texts)
        {
            foreach (string want in texts)
            {
                foreach (Control c in JalvalixAiAllControls(root))
                {
                    Button b = c as Button;
                    if (b == null) continue;
                    string t = (b.Text ?? string.Empty).Trim();
                    // The second test is a substring check, so the first test is already covered
                    // by it. "Stop" matches "Stop Live Data". The wanted texts are tried in
                    // order, each against the buttons in control traversal order, so order them
                    // from most to least specific.
                    if (string.Equals(t, want, StringComparison.OrdinalIgnoreCase)
                        || t.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                        return b;
                }
            }
            return null;
        }

        /// <summary>
        /// No preferred grid is passed, so only a visible, focused grid with a current row can
        /// receive ENTER.
        /// </summary>
        private string JalvalixAiEnterCurrentGrid(string hint)
        {
            return JalvalixAiEnterNamedGrid(hint, null);
        }

        /// <summary>
        /// The preferred grid wins when it is visible and has a current row. It gets focus first
        /// because SendKeys delivers keys to the focused control. SendWait then waits until the key
        /// messages are processed, so the grid's ENTER handling runs before this returns.
        /// </summary>
        private string JalvalixAiEnterNamedGrid(string hint, DataGridView preferred)
        {
            try
            {
                if (preferred != null && preferred.Visible && preferred.CurrentRow != null)
                {
                    preferred.Focus();
                    SendKeys.SendWait("{ENTER}");
                    return "Sent ENTER to " + hint + " grid selection.";
                }
                // Without a usable preferred grid, the first grid in traversal order that is
                // visible, focused and has a current row receives ENTER; focus is not moved here.
                foreach (Control c in JalvalixAiAllControls(this))
                {
                    DataGridView grid = c as DataGridView;
                    if (grid != null && grid.Visible && grid.CurrentRow != null && grid.Focused)
                    {
                        SendKeys.SendWait("{ENTER}");
                        return "Sent ENTER to focused grid for " + hint + ".";
                    }
                }
                // No grid qualified, so the text asks the operator to select a row and press ALLOW
                // again.
                return "Select the desired " + hint + " row first, then press ALLOW again.";
            }
            catch (Exception ex)
            {
                return "Grid action failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Reloads the actuator rows through RunMainDiagnosticButtonAction and finds the row by
        /// name, or uses the current row when the name is blank. It then makes that row current and
        /// calls RunActuatorRowClick. Example: a blank name with the third row selected gives row
        /// 2, and the result is "Actuator run staged: " plus that row's first cell.
        /// </summary>
        private string JalvalixAiRunSelectedActuator(string name)
        {
            try
            {
                RunMainDiagnosticButtonAction("Actions", delegate
                {
                    if (!EnsureCatalogueConnectedForMainDiagnostics("Actions")) return;
                    LoadActuatorRowsFromDefinition();
                    ShowMiddleView("actuators");
                });
                int row = JalvalixAiFindActuatorRow(name);
                // A negative row means either that the name was not found or, for a blank name,
                // that nothing is selected; the message says which.
                if (row < 0) return !string.IsNullOrWhiteSpace(name) ? "Actuator not found in grid: " + name : "Select an actuator row first, then press ALLOW again.";
                // CurrentCell is set only when the index is within the grid's rows;
                // RunActuatorRowClick is called either way.
                if (_actuatorGrid != null && row < _actuatorGrid.Rows.Count)
                    _actuatorGrid.CurrentCell = _actuatorGrid.Rows[row].Cells[0];
                RunActuatorRowClick(row);
                // Here row is non-negative, which only happens with a non-null _actuatorGrid,
                // because JalvalixAiFindActuatorRow returns -1 for a null grid.
                return "Actuator run staged: " + Convert.ToString(_actuatorGrid.Rows[row].Cells[0].Value);
            }
            catch (Exception ex)
            {
                return "Actuator run failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs JalvalixAiRunSelectedActuator first, which selects the row and also calls
        /// RunActuatorRowClick; its message is dropped. The result comes from pressing a button
        /// matching "Deactivate", "OFF" or "Stop", tried in that order.
        /// </summary>
        private string JalvalixAiDeactivateActuator(string name)
        {
            try
            {
                JalvalixAiRunSelectedActuator(name);
                return JalvalixAiClickByTexts("Deactivate", "OFF", "Stop");
            }
            catch (Exception ex)
            {
                return "Actuator deactivate failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Reloads the actuator rows and then reads the chosen row's cells without running
        /// anything.
        /// </summary>
        private string JalvalixAiReadActuatorStatus(string name)
        {
            try
            {
                RunMainDiagnosticButtonAction("Actions", delegate
                {
                    if (!EnsureCatalogueConnectedForMainDiagnostics("Actions")) return;
                    LoadActuatorRowsFromDefinition();
                    ShowMiddleView("actuators");
                });
                int row = JalvalixAiFindActuatorRow(name);
                // Unlike the run path, a name that is not found falls back to the grid's current
                // row.
                if (row < 0 && _actuatorGrid != null && _actuatorGrid.CurrentRow != null) row = _actuatorGrid.CurrentRow.Index;
                if (row < 0 || _actuatorGrid == null || row >= _actuatorGrid.Rows.Count) return "No actuator selected for status read.";
                var rowItem = _actuatorGrid.Rows[row];
                // Columns are read by position: cell 0 is the name, cell 2 the status and cell 1
                // the detail, each guarded by the cell count so short rows give empty text.
                // Example: cells "Fan", "relay", "ON" give "Actuator status - Fan: ON | relay". An
                // empty status shows "(no status)", and an empty detail drops the " | " part.
                string n = Convert.ToString(rowItem.Cells.Count > 0 ? rowItem.Cells[0].Value : null);
                string status = Convert.ToString(rowItem.Cells.Count > 2 ? rowItem.Cells[2].Value : null);
                string detail = Convert.ToString(rowItem.Cells.Count > 1 ? rowItem.Cells[1].Value : null);
                return "Actuator status - " + n + ": " + (!string.IsNullOrWhiteSpace(status) ? status : "(no status)") + (!string.IsNullOrWhiteSpace(detail) ? " | " + detail : string.Empty);
            }
            catch (Exception ex)
            {
                return "Actuator status read failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Cycles follow the actuator flow using LoadCycleRowsFromDefinition,
        /// JalvalixAiFindCycleRow and RunCycleRowClick, and are shown in the "actuators" view.
        /// </summary>
        private string JalvalixAiRunSelectedCycle(string name)
        {
            try
            {
                RunMainDiagnosticButtonAction("Actions", delegate
                {
                    if (!EnsureCatalogueConnectedForMainDiagnostics("Actions")) return;
                    LoadCycleRowsFromDefinition();
                    ShowMiddleView("actuators");
                });
                int row = JalvalixAiFindCycleRow(name);
                if (row < 0) return !string.IsNullOrWhiteSpace(name) ? "Cycle not found in grid: " + name : "Select a cycle row first, then press ALLOW again.";
                if (_cycleGrid != null && row < _cycleGrid.Rows.Count)
                    _cycleGrid.CurrentCell = _cycleGrid.Rows[row].Cells[0];
                RunCycleRowClick(row);
                // _cycleGrid is non-null here, because JalvalixAiFindCycleRow returns -1 for a
                // null grid.
                return "Cycle run staged: " + Convert.ToString(_cycleGrid.Rows[row].Cells[0].Value);
            }
            catch (Exception ex)
            {
                return "Cycle run failed: " + ex.Message;
            }
        }

        /// <summary>
        /// name is not used. The result comes from the first button matching "Stop", "Abort",
        /// "Cancel", "Deactivate" or "OFF", in that priority.
        /// </summary>
        private string JalvalixAiStopCycle(string name)
        {
            return JalvalixAiClickByTexts("Stop", "Abort", "Cancel", "Deactivate", "OFF");
        }

        /// <summary>
        /// name is not used. The result comes from the first button matching "Next", "Continue",
        /// "Step" or "OK", in that priority.
        /// </summary>
        private string JalvalixAiCycleStep(string name)
        {
            return JalvalixAiClickByTexts("Next", "Continue", "Step", "OK");
        }

        /// <summary>
        /// Loads the procedure rows and, when a name is given, selects through
        /// SelectGuidedProcedureRow the first row matched by substring in either direction. A blank
        /// name, or a name with no match, falls through to sending ENTER to the procedure grid's
        /// current row.
        /// </summary>
        private string JalvalixAiRunRoutine(string name)
        {
            try
            {
                // The view is shown and the rows are loaded directly here, without
                // RunMainDiagnosticButtonAction or a catalogue connection check.
                ShowMiddleView("procedures");
                LoadGuidedProcedureRowsFromDefinition();
                if (!string.IsNullOrWhiteSpace(name) && _procedureGrid != null)
                {
                    for (int i = 0; i < _procedureGrid.Rows.Count; i++)
                    {
                        string n = Convert.ToString(_procedureGrid.Rows[i].Cells.Count > 0 ? _procedureGrid.Rows[i].Cells[0].Value : null);
                        if (string.IsNullOrWhiteSpace(n)) continue;
                        if (n.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0 && name.IndexOf(n, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        _procedureGrid.CurrentCell = _procedureGrid.Rows[i].Cells[0];
                        SelectGuidedProcedureRow(i);
                        return "Routine staged: " + n;
                    }
                }
                return JalvalixAiEnterNamedGrid("procedure", _procedureGrid);
            }
            catch (Exception ex)
            {
                return "Routine run failed: " + ex.Message;
            }
        }

        /// <summary>
        /// With a name, returns the index of the first row whose first cell matches in either
        /// direction, or -1, and never falls back to the selection. With a blank name, returns the
        /// current row's index unless it is the new-row placeholder. Returns -1 for a null grid.
        /// </summary>
        private int JalvalixAiFindActuatorRow(string name)
        {
            if (_actuatorGrid == null) return -1;
            if (!string.IsNullOrWhiteSpace(name))
            {
                for (int i = 0; i < _actuatorGrid.Rows.Count; i++)
                {
                    string n = Convert.ToString(_actuatorGrid.Rows[i].Cells.Count > 0 ? _actuatorGrid.Rows[i].Cells[0].Value : null);
                    if (string.IsNullOrWhiteSpace(n)) continue;
                    if (n.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return i;
                }
                return -1;
            }
            if (_actuatorGrid.CurrentRow != null && !_actuatorGrid.CurrentRow.IsNewRow) return _actuatorGrid.CurrentRow.Index;
            return -1;
        }

        /// <summary>
        /// Applies the same rules as JalvalixAiFindActuatorRow to the cycle grid.
        /// </summary>
        private int JalvalixAiFindCycleRow(string name)
        {
            if (_cycleGrid == null) return -1;
            if (!string.IsNullOrWhiteSpace(name))
            {
                for (int i = 0; i < _cycleGrid.Rows.Count; i++)
                {
                    string n = Convert.ToString(_cycleGrid.Rows[i].Cells.Count > 0 ? _cycleGrid.Rows[i].Cells[0].Value : null);
                    if (string.IsNullOrWhiteSpace(n)) continue;
                    if (n.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return i;
                }
                return -1;
            }
            if (_cycleGrid.CurrentRow != null && !_cycleGrid.CurrentRow.IsNewRow) return _cycleGrid.CurrentRow.Index;
            return -1;
        }

        /// <summary>
        /// Dark theme colours given as RGB; FromArgb with three arguments sets alpha to 255, so
        /// every one is opaque.
        /// </summary>
        private static readonly Color DarkBase = Color.FromArgb(32, 32, 36);
        private static readonly Color DarkPanel = Color.FromArgb(38, 38, 43);
        private static readonly Color DarkInput = Color.FromArgb(46, 46, 52);
        private static readonly Color DarkButton = Color.FromArgb(56, 56, 63);
        private static readonly Color DarkButtonBorder = Color.FromArgb(92, 92, 100);
        private static readonly Color DarkGridLine = Color.FromArgb(62, 62, 68);
        private static readonly Color DarkHeader = Color.FromArgb(50, 50, 56);
        private static readonly Color DarkSelection = Color.FromArgb(66, 88, 122);
        /// <summary>
        /// This is the one mutable colour: it starts as Color.Empty and is not readonly, so it can
        /// be assigned at run time.
        /// </summary>
        private static Color _darkTextBrand = Color.Empty;
        private static readonly Color DarkSubtleText = Color.FromArgb(180, 180, 184);
        private static readonly Color DarkLink = Color.FromArgb(120, 170, 255);
        private static readonly Color DarkHover = Color.FromArgb(70, 70, 78);
        private static readonly Color DarkPressed = Color.FromArgb(84, 84, 94);
        private static readonly Color DarkZebra = Color.FromArgb(54, 54, 60);
        private static readonly Color DarkBtnCell = Color.FromArgb(50, 50, 56);
        private static readonly Color DarkDisabledBack = Color.FromArgb(44, 44, 50);
        private static readonly Color DarkDisabledText = Color.FromArgb(140, 140, 146);
        private static readonly Color DarkLockedRed = Color.FromArgb(255, 110, 110);
        private static readonly Color DarkVerifiedGreen = Color.FromArgb(120, 220, 120);
        private static readonly Color DarkMapOrange = Color.FromArgb(255, 180, 90);
        private static readonly Color DarkCandidateGold = Color.FromArgb(235, 205, 95);
        private static readonly Color DarkSimBlue = Color.FromArgb(120, 180, 255);

        /// <summary>
        /// readonly fixes only the array reference; the five elements can still be replaced.
        /// </summary>
        private static readonly Color[] DarkTextPalette = new Color[]
        {
            Color.FromArgb(230,230,230),
            Color.FromArgb(176,0,0),
            Color.FromArgb(212,175,55),
            Color.FromArgb(0,111,98),
            Color.FromArgb(92,143,214),
        };

        /// <summary>
        /// One-line selectors and filters over LiveRecordPoint with delegate-friendly signatures,
        /// such as Func&lt;LiveRecordPoint, double&gt;. Several have identical bodies.
        /// </summary>
        private static DateTime SelectPointTime(LiveRecordPoint x) { return x.Time; }
        private static string SelectPointUnit(LiveRecordPoint x) { return x.Unit; }
        private static bool HasUnitText(string x) { return !string.IsNullOrWhiteSpace(x); }
        private static double SelectPointMin(LiveRecordPoint x) { return x.Min; }
        /// <summary>
        /// IsFiniteMin and IsFiniteMax reject NaN and both infinities: 3.5 passes,
        /// double.PositiveInfinity does not.
        /// </summary>
        private static bool IsFiniteMin(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        private static double SelectPointValueForMin(LiveRecordPoint x) { return x.Value; }
        private static double SelectPointMax(LiveRecordPoint x) { return x.Max; }
        private static bool IsFiniteMax(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        private static double SelectPointValueForMax(LiveRecordPoint x) { return x.Value; }
        private static double SelectPointValueForAverage(LiveRecordPoint x) { return x.Value; }
        private static double SelectPointValueForSeries(LiveRecordPoint x) { return x.Value; }

        /// <summary>
        /// One live data sample holding a timestamp, name, value and unit, with Min and Max stored
        /// on each point.
        /// </summary>
        private sealed class LiveRecordPoint
        {
            public DateTime Time { get; set; }
            public string Name { get; set; }
            public double Value { get; set; }
            public string Unit { get; set; }
            public double Min { get; set; }
            public double Max { get; set; }
        }

        /// <summary>
        /// These public fields default to null, and Time defaults to DateTime.MinValue until
        /// assigned.
        /// </summary>
        private sealed class ExecutedReportEvent
        {
            public DateTime Time;
            public string Type;
            public string Name;
            public string Mode;
            public string Ecu;
            public string Tx;
            public string Rx;
            public string Result;
            public string Details;
        }

        private sealed class FaultFindingStep
        {
            public string Title;
            public string Action;
            public string Details;
            public string Result;
            /// <summary>
            /// Choices starts as null, so a step has no list until one is assigned.
            /// </summary>
            public List<string> Choices;
        }

        private sealed class FaultFindingActionCandidate
        {
            public bool Cycle;
            public string Name;
            public string Description;
            public string License;
            public int Score;
            public object Source;
        }

        private sealed class FaultFindingLiveParamCandidate
        {
            public string Name;
            public string Value;
            public string Unit;
            public string Address;
            public int RowIndex;
            public int Score;
        }

        /// <summary>
        /// Lower-case auto-properties with public setters, the shape JavaScriptSerializer (imported
        /// here) can fill from JSON objects whose keys use these names. The lists stay null when
        /// the JSON lacks them.
        /// </summary>
        private sealed class WorkshopFaultFindingIndex
        {
            public string version { get; set; }
            public List<WorkshopManualDocument> documents { get; set; }
        }

        private sealed class WorkshopManualDocument
        {
            public string title { get; set; }
            public string model { get; set; }
            public string document { get; set; }
            public string type { get; set; }
            public string pageHint { get; set; }
            public string summary { get; set; }
            public List<string> modelKeywords { get; set; }
            public List<string> systemKeywords { get; set; }
            public List<string> faultKeywords { get; set; }
            public List<string> wiringHints { get; set; }
            public string ecuName { get; set; }
            public string category { get; set; }
            public string supplier { get; set; }
            public string platform { get; set; }
            public string sourceFile { get; set; }
            public string ecuId { get; set; }
            public string chassisCode { get; set; }
            public string motronicVersion { get; set; }
        }

        /// <summary>
        /// A flat record in which unset bools are false, ints 0, and strings and lists null, so
        /// MaxRunMs and TimeoutMs read 0 unless assigned.
        /// </summary>
        private sealed class SafeFunctionPlan
        {
            public bool Cycle;
            public string Name;
            public string Reference;
            public string Safety;
            public string Mode;
            public string Reason;
            public string Tier;
            public bool ProOnly;
            public string StartHex;
            public string StopHex;
            public string EvidenceStatus;
            public string EvidenceSource;
            public string CommandSource;
            public string CommandKind;
            public string CommandProtocol;
            public int MaxRunMs;
            public int TimeoutMs;
            public bool SafeCandidate;
            public bool Dangerous;
            public bool HasVerifiedCommand;
            public bool IsKwp71Command;
            public string CommandType;
            public string PayloadHex;
            public string TrailerHex;
            public string Sequence;
            public bool StandardAllowed;
            public bool ProgrammingCodingProcedure;
            public string ProcedureGroup;
            public List<string> ProcedureSteps;
            public List<ProcedurePromptDef> ProcedurePrompts;
            public List<string> ProcedureAnswers;
            public List<string> ProcedurePossibleResults;
            public string ProcedureMethod;
            public string ProcedureMethodSource;
            public bool ContinuousCommandLoopHandled;
            public bool ContinuousCommandTxSent;
            public int ContinuousCommandTxCount;
            public string OperatorFinalResult;
            public bool MapMissing;
            public bool RequiresRestrictedWorkshopMapMissing;
            public string MapMissingReason;
        }

        private sealed class GuidedProcedureUiRow
        {
            public string Name;
            public string Category;
            public string License;
            public string Detail;
            public List<string> Steps;
            public int DiscoveryMatches;
            public string Source;
            public string MercedesProcedureId;
            public string ExposureMode;
            public string OperationType;
        }

        /// <summary>
        /// Status starts as "Missing" and the other text fields as empty strings. The two lists are
        /// created with the object and are readonly, so they are never null; callers add to them
        /// rather than replace them.
        /// </summary>
        private sealed class NativeProviderDetectionResult
        {
            public bool Detected;
            public bool J2534ProviderDetected;
            public bool FileOrFolderDetected;
            public string Profile = string.Empty;
            public string CommunicationMode = string.Empty;
            public string Status = "Missing";
            public string Summary = string.Empty;
            public readonly List<string> Evidence = new List<string>();
            public readonly List<string> Warnings = new List<string>();
        }

        private sealed class SimulationFaultChoice
        {
            public VehicleItem Vehicle;
            public EcuCatalogItem Ecu;
            public string DefinitionPath;
            public FaultDef Fault;
        }

        private sealed class IsoRouteOption
        {
            public string Id;
            public string Display;
            public string InitBytes;
            /// <summary>
            /// byte? lets a route have no slow-init address at all, which is distinct from address
            /// 0.
            /// </summary>
            public byte? SlowInitAddress;
            /// <summary>
            /// List controls show an item's ToString, so the label is Display, else Id, else empty.
            /// Example: Id "k1" with no Display shows "k1".
            /// </summary>
            public override string ToString() { return Display ?? Id ?? string.Empty; }
        }

        private sealed partial class DarkModeColorTable : ProfessionalColorTable
        {
            /// <summary>
            /// The drop-down background, menu border and menu item border take the dark panel, grid
            /// line and selection colours.
            /// </summary>
            public override Color ToolStripDropDownBackground { get { return DarkPanel; } }
            public override Color MenuBorder { get { return DarkGridLine; } }
            public override Color MenuItemBorder { get { return DarkSelection; } }
        }
    }
}
