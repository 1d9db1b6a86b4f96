/*
 * Routes clicks on guided coding procedures and on Programming/Coding grid rows to the matching
 * workflow. Guided rows are dispatched by substrings of their lowercased name to a
 * flash/backup/restore manager, a coding backup/restore chooser, a read-only raw coding report or
 * a catalog execution path. Actuator and cycle rows go through a plan that is built, checked
 * against connection, license and verification rules, confirmed by the operator and then run.
 * Backup and restore choices store the chosen restore file in _selectedProcedureRestorePath, which
 * the form keeps for later steps. BuildSafeFunctionBackendRequest turns a plan and the current
 * definition into the dictionary handed to the backend.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Dispatches on substrings of the lowercased name in a fixed order, so the first matching
        /// branch wins. For example, "Flash ECU Software" contains "flash ecu" and goes to the
        /// flash manager titled with its own name. "Raw Coding Market" reaches the read-only report
        /// before the "market" test is tried. A row that matches nothing only updates the status
        /// bar.
        /// </summary>
        private void RunCodingAssistantAction(GuidedProcedureUiRow guide)
        {
            if (guide == null) return;
            // A null name becomes an empty string, so no substring test can match it and only the
            // helper checks on the guide itself can still route it.
            string lowerName = (guide.Name ?? "").ToLowerInvariant();
            // The "Flash ECU" title is used only when the name is blank, which here means the
            // unified-guide check matched on its own.
            if (IsUnifiedFlashBackupRestoreGuide(guide) || lowerName.Contains("flash ecu") || lowerName.Contains("flash manager") || lowerName.Contains("ecu flash")) { RunFlashBackupRestoreManager(guide, !string.IsNullOrWhiteSpace(guide.Name) ? guide.Name : "Flash ECU"); return; }
            // TCU rows reuse the same flash manager under a fixed title instead of their row name.
            if (lowerName.Contains("tcu settings") || lowerName.Contains("tcu data")) { RunFlashBackupRestoreManager(guide, "TCU Settings/Data Manager"); return; }
            // Only shows a locally built text report. Nothing is written, and the log line records
            // the ECU title.
            if (lowerName.Contains("raw coding") || lowerName.Contains("variant data")) { AppendLog("Coding Assistant read-only decode prepared: " + CurrentEcuTitle()); ShowGuidedResultDialog(guide.Name, BuildRawCodingVariantReport()); SetStatus("Raw Coding / Variant Data shown read-only."); return; }
            if (lowerName.Contains("backup current variant") || lowerName.Contains("make ecu backup") || lowerName.Contains("restore previous backup") || lowerName.Contains("coding vault")) { RunFlashBackupRestoreManager(guide, !string.IsNullOrWhiteSpace(guide.Name) ? guide.Name : "Flash/Backup/Restore"); return; }
            // Tested after the flash and backup names, so a name containing both "coding vault"
            // and "coding assistant" goes to the flash manager.
            if (lowerName.Contains("market") || lowerName.Contains("coding assistant"))
            {
                RunCodingAssistantBackupRestoreWorkflow(guide);
                return;
            }
            // Only rows that matched no name test above get here, so the catalog check never
            // overrides a name match.
            if (IsMercedesCatalogExecutionRow(guide))
            {
                RunMercedesCatalogExecution(guide);
                return;
            }
            SetStatus("Coding Assistant ready. Backup/read-only data must be created before write.");
        }
        /// <summary>
        /// Offers Backup or Restore for a guided coding row. The dialog result is compared with the
        /// exact strings "backup" and "restore", and any other result, including a closed dialog,
        /// ends in the cancelled status.
        /// </summary>
        private void RunCodingAssistantBackupRestoreWorkflow(GuidedProcedureUiRow guide)
        {
            if (guide == null) return;
            // A blank row name falls back to "Coding Assistant" so every log, status and dialog
            // text has a title.
            string title = !string.IsNullOrWhiteSpace(guide.Name) ? guide.Name : "Coding Assistant";
            string choice = ShowBackupRestoreChoiceDialog(title, "Choose Backup to save the current coding/variant data, or Restore to open an existing .kdsdx backup for this ECU.");
            if (choice == "backup")
            {
                // An empty or whitespace path from the save helper counts as no backup. The method
                // then returns without logging, status change or dialog.
                string backupPath = SaveGuidedProcedureBackupFile(guide, title + " backup before coding.");
                if (!string.IsNullOrWhiteSpace(backupPath))
                {
                    AppendLog(title + " backup saved before write: " + backupPath);
                    AppendLog("Result: Command Accepted");
                    // The report event is recorded only after a non-empty path came back, so a
                    // cancelled save leaves no report entry.
                    RecordLocalExecutionReportEvent("Coding", title + " backup", backupPath, true);
                    SetStatus(title + " backup saved. Restore is available from the same function or Procedure -> Flash/Backup/Restore ECU Configuration DATA.");
                    ShowGuidedOkDialog(title, "Backup created:" + Environment.NewLine + backupPath + Environment.NewLine + Environment.NewLine + "Use Restore in this function or Procedure -> Flash/Backup/Restore ECU Configuration DATA to select this .kdsdx file.");
                }
                return;
            }
            if (choice == "restore")
            {
                // A blank path means the selection was abandoned and the form state is left
                // unchanged.
                string restorePath = SelectGuidedProcedureRestoreFile(guide, title + " restore previous .kdsdx backup.");
                if (!string.IsNullOrWhiteSpace(restorePath))
                {
                    // Keeps the chosen file in form state for a later restore step. Nothing is
                    // sent to the vehicle here.
                    _selectedProcedureRestorePath = restorePath;
                    AppendLog(title + " restore selected: " + restorePath);
                    RecordLocalExecutionReportEvent("Coding", title + " restore selected", restorePath, true);
                    // Only the log text differs between simulation and real mode. Both paths set
                    // the same status and show the same dialog.
                    if (IsSimulationMode())
                    {
                        AppendLog("Simulation " + title + ": restore prepared from selected backup. No real vehicle communication.");
                        AppendLog("Result: Command Accepted");
                    }
                    else
                    {
                        AppendLog(title + " restore prepared for live vehicle communication. Communication will be logged during the executable restore step.");
                    }
                    SetStatus(title + " restore file selected. Real restore uses live vehicle communication only.");
                    ShowGuidedOkDialog(title, "Restore file selected:" + Environment.NewLine + restorePath + Environment.NewLine + Environment.NewLine + "Real mode restore/write is live vehicle communication only. Use stable 13.8-14.4V power.");
                }
                return;
            }
            SetStatus(title + " cancelled.");
        }
        /// <summary>
        /// Same Backup/Restore flow as the coding workflow, with one extra gate. A unified flash
        /// guide without a PRO license must first get an accepted 24-hour pass, requested with the
        /// persistent flag false, before the choice dialog appears.
        /// </summary>
        private void RunFlashBackupRestoreManager(GuidedProcedureUiRow guide, string title)
        {
            if (IsUnifiedFlashBackupRestoreGuide(guide) && !IsProLicense())
            {
                if (!EnsureRestrictedWorkshopUnlock(guide, false, "24-Hour Workshop Pass - Flash ECU"))
                {
                    SetStatus("Flash operation cancelled. 24-Hour Workshop Pass was not accepted.");
                    // When guide is null the title is logged in place of the guide name.
                    AppendLog("24-Hour Workshop Pass for Flash ECU cancelled: " + (guide == null ? title : guide.Name));
                    return;
                }
            }
            // Picks the wording of the prompt only: the software check wins over the configuration
            // data check, and anything else is called the selected control unit.
            string ecuArea = IsSoftwareFlashBackupRestoreGuide(guide) ? "ECU Software" : (IsConfigurationDataFlashBackupRestoreGuide(guide) ? "ECU Configuration DATA" : "selected control unit");
            string choice = ShowBackupRestoreChoiceDialog(title, "Select Backup/Restore for " + ecuArea + ". Real flash/write actions remain guarded live vehicle communication only.");
            if (choice == "backup") {
                // The backup description passed to the save helper is the title plus " backup.",
                // unlike the coding workflow's "backup before coding." text.
                string backupPath = SaveGuidedProcedureBackupFile(guide, title + " backup.");
                if (!string.IsNullOrWhiteSpace(backupPath))
                {
                    AppendLog(title + " backup saved: " + backupPath);
                    AppendLog("Result: Command Accepted");
                    RecordLocalExecutionReportEvent("Coding", title + " backup", backupPath, true);
                    SetStatus(title + " backup saved. Real flash operations use live vehicle communication only.");
                    ShowGuidedOkDialog(title, "Backup created:" + Environment.NewLine + backupPath + Environment.NewLine + Environment.NewLine + "Restore can open this file later from " + title + " or Flash/Backup/Restore ECU Configuration DATA under Procedure when supported.");
                }
                return;
            }
            if (choice == "restore")
            {
                // Same restore selection as the coding workflow, except that the final status line
                // omits the live-communication note.
                string restorePath = SelectGuidedProcedureRestoreFile(guide, title + " restore previous backup.");
                if (!string.IsNullOrWhiteSpace(restorePath))
                {
                    // Overwrites any restore path chosen earlier from this or the coding workflow.
                    _selectedProcedureRestorePath = restorePath;
                    AppendLog(title + " restore selected: " + restorePath);
                    RecordLocalExecutionReportEvent("Coding", title + " restore selected", restorePath, true);
                    if (IsSimulationMode())
                    {
                        AppendLog("Simulation " + title + ": restore prepared from selected backup. No real vehicle communication.");
                        AppendLog("Result: Command Accepted");
                    }
                    else
                    {
                        AppendLog(title + " restore prepared for live vehicle communication. Communication will be logged during the executable restore step.");
                    }
                    SetStatus(title + " restore file selected.");
                    ShowGuidedOkDialog(title, "Restore file selected:" + Environment.NewLine + restorePath + Environment.NewLine + Environment.NewLine + "Real mode restore/write is live vehicle communication only. Use stable 13.8-14.4V power.");
                }
                return;
            }
            SetStatus(title + " cancelled.");
        }
        /// <summary>
        /// Returns fixed report text in which only the ECU title and the mode line vary. No ECU
        /// data is read or decoded here. Lines are joined with Environment.NewLine, and the blank
        /// entries give empty separator lines.
        /// </summary>
        private string BuildRawCodingVariantReport()
        {
            List<string> lines = new List<string>();
            lines.Add("Raw Coding / Variant Data");
            lines.Add("ECU: " + CurrentEcuTitle());
            lines.Add("Mode: " + (IsSimulationMode() ? "SIMULATION" : "REAL live vehicle communication"));
            lines.Add(string.Empty);
            lines.Add("Current coding: read-only until PRO write confirmation.");
            lines.Add("Decoded values where supported by selected ECU mapping:");
            lines.Add("- Market / region");
            lines.Add("- Lighting / rear light configuration");
            lines.Add("- Radio region");
            lines.Add("- Units / language");
            lines.Add(string.Empty);
            lines.Add("Backup / Compare / Export / Decode are safe read/local operations.");
            lines.Add("Write/coding requires PRO Full Access confirmation and live vehicle communication in Real mode.");
            return string.Join(Environment.NewLine, lines.ToArray());
        }
        /// <summary>
        /// Acts on a grid row according to the type of its Tag. Guided rows go to the coding
        /// workflow after access checks. Actuator and cycle rows have a plan built, confirmed and
        /// run. Any other Tag shows a no-mapping message. An exception from any branch is caught
        /// and only logged, so a failed click leaves the form open.
        /// </summary>
        private void ConfirmAndShowProgrammingFunctionMessage(int rowIndex)
        {
            try
            {
                // A missing grid or an out-of-range index, such as -1 from a header click, does
                // nothing.
                if (_programmingGrid == null || rowIndex < 0 || rowIndex >= _programmingGrid.Rows.Count)
                {
                    return;
                }
                DataGridViewRow row = _programmingGrid.Rows[rowIndex];
                GuidedProcedureUiRow guideRow = row.Tag as GuidedProcedureUiRow;
                if (guideRow != null)
                {
                    // Without PRO coding access, flash and restricted workshop procedures may
                    // still continue with a workshop pass. Every other guided row is blocked after
                    // an unlock request is shown.
                    if (!HasProgrammingCodingProAccess())
                    {
                        if (IsUnifiedFlashBackupRestoreGuide(guideRow) || IsRestrictedWorkshopProcedure(guideRow))
                        {
                            // The pass title is chosen in priority order: unified flash, then
                            // cluster replacement, then odometer zero, then sensitive write.
                            string reasonTitle = IsUnifiedFlashBackupRestoreGuide(guideRow) ? "24-Hour Workshop Pass - Flash ECU" : (IsInstrumentClusterReplacementProcedure(guideRow) ? "24-Hour Workshop Pass - Cluster" : (IsOdometerZeroRestrictedWorkshopProcedure(guideRow) ? "24-Hour Workshop Pass" : "24-Hour Workshop Pass - Sensitive Write"));
                            // True only for odometer-zero procedures that are neither unified
                            // flash nor cluster replacement. For example, a flash guide that is
                            // also odometer-zero gets false.
                            bool persistentNeeded = !IsUnifiedFlashBackupRestoreGuide(guideRow) && !IsInstrumentClusterReplacementProcedure(guideRow) && IsOdometerZeroRestrictedWorkshopProcedure(guideRow);
                            if (!EnsureRestrictedWorkshopUnlock(guideRow, persistentNeeded, reasonTitle))
                            {
                                SetStatus("Workshop Access required (PRO or 24-hour pass): " + guideRow.Name);
                                AppendLog("Workshop Access blocked - PRO Full Access or 24-Hour Workshop Pass required: " + guideRow.Name);
                                return;
                            }
                        }
                        else
                        {
                            ShowProcedureUnlockRequest(guideRow.Name);
                            SetStatus("Coding Assistant requires PRO Full Access: " + guideRow.Name);
                            AppendLog("Coding Assistant blocked - PRO Full Access required: " + guideRow.Name);
                            return;
                        }
                    }
                    // Reached either with PRO access or after an accepted pass.
                    StartCodingAssistantWorkflow(guideRow);
                    return;
                }
                ActuatorDef actuator = row.Tag as ActuatorDef;
                if (actuator != null)
                {
                    MarkProgrammingCodingProcedure(actuator);
                    SafeFunctionPlan plan = BuildSafeFunctionPlan(actuator);
                    // A false result covers both operator cancel and any block, and in either case
                    // nothing is run.
                    if (!ConfirmSafeFunctionExecution(plan, row))
                    {
                        return;
                    }
                    RunSafeFunctionPlan(plan, row);
                    return;
                }
                // Cycle rows follow the same mark, build, confirm and run order as actuator rows.
                CycleDef cycle = row.Tag as CycleDef;
                if (cycle != null)
                {
                    MarkProgrammingCodingProcedure(cycle);
                    SafeFunctionPlan cyclePlan = BuildSafeFunctionPlan(cycle);
                    if (!ConfirmSafeFunctionExecution(cyclePlan, row))
                    {
                        return;
                    }
                    RunSafeFunctionPlan(cyclePlan, row);
                    return;
                }
                MessageBox.Show(this, TextNoProgrammingCodingMapped(), "Programming/Coding", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppendLog("Programming/Coding function click error: " + ex.Message);
            }
        }
        /// <summary>
        /// Returns one line of live battery voltage for the confirmation text. It returns null in
        /// simulation, without the native backend, on a failed or non-numeric response, or on any
        /// exception, so the caller can leave the line out. Readings below 11.5 V or above 15.0 V
        /// get a caution suffix: 12.63 gives "12.6V", and 11.2 gives "11.2V -- CAUTION".
        /// </summary>
        private string BatteryVoltageLine()
        {
            if (IsSimulationMode() || !Backend.NativeAvailable) return null;
            try
            {
                string json = Backend.ReadBatteryVoltage();
                if (!JsonOk(json)) return null;
                double? volts = JsonDouble(json, "volts");
                if (!volts.HasValue) return null;
                bool caution = volts.Value < 11.5 || volts.Value > 15.0;
                // ToString("0.0") rounds to one decimal and uses the current culture's decimal
                // separator.
                string s = "Battery voltage (live): " + volts.Value.ToString("0.0") + "V";
                if (caution) s += " -- CAUTION";
                return s;
            }
            catch { return null; }
        }
        /// <summary>
        /// Starts the awaiting-confirmation blink, then shows a Continue/Cancel dialog with the
        /// function title, plan name, optional trimmed extra line and battery line. It returns the
        /// operator's choice. On cancel it also sets the status, paints the function and its grid
        /// row gray, and logs which kind of plan was declined.
        /// </summary>
        private bool ConfirmBeforeProceeding(SafeFunctionPlan plan, DataGridViewRow row, string title, string functionTitle, string extraReferenceLine)
        {
            StartActionBlink(TextAwaitingSafetyConfirmation(plan.Cycle));
            string extra = !string.IsNullOrWhiteSpace(extraReferenceLine) ? extraReferenceLine.Trim() : string.Empty;
            string confirmationMessage = TextConfirmFunctionExecution(functionTitle, plan.Name, extra, plan.Cycle, BatteryVoltageLine());
            bool proceed = ShowContinueCancelDialog(title, confirmationMessage);
            if (!proceed)
            {
                SetStatus(TextFunctionExecutionCancelled());
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionCancelledShort(), Color.DimGray);
                UpdateFunctionRowStatus(row, TextFunctionCancelledShort(), Color.DimGray);
                // The log prefix checks the programming/coding flag first, then the cycle flag,
                // and otherwise names an actuator.
                AppendLog((!plan.ProgrammingCodingProcedure ? (!plan.Cycle ? "Actuator click declined at operator confirmation: " : "Cycle click declined at operator confirmation: ") : "Programming/Coding click declined at operator confirmation: ") + (plan.Name ?? string.Empty));
                return false;
            }
            AppendLog((!plan.ProgrammingCodingProcedure ? (!plan.Cycle ? "Actuator operator confirmation accepted: " : "Cycle operator confirmation accepted: ") : "Programming/Coding operator confirmation accepted: ") + (plan.Name ?? string.Empty));
            return true;
        }
        /// <summary>
        /// Decides whether a plan may run and stops at the first rule that matches. A real VCI
        /// without an ECU connection blocks, and missing group access blocks. Simulation only asks
        /// for confirmation. A plan without a usable frame is confirmed and marked as a
        /// communication check. Otherwise the remaining rules apply before a final confirmation.
        /// True tells the caller to run the plan, and every block also sets the status and row
        /// color.
        /// </summary>
        private bool ConfirmSafeFunctionExecution(SafeFunctionPlan plan, DataGridViewRow row)
        {
            if (plan == null)
            {
                return false;
            }
            bool allowed = HasFunctionGroupAccess(plan);
            string title = TextFunctionTypeTitle(plan);
            string action = TextFunctionActionTitle(plan);
            // The connection check runs before the license check, so an unconnected real VCI never
            // shows the upgrade message.
            if (RealVciFunctionRequiresEcuConnection())
            {
                BlockFunctionUntilEcuConnected(plan, row);
                return false;
            }
            if (!HasFunctionGroupAccess(plan))
            {
                string upgradeMessage = TextFeatureRequiredForPlan(plan);
                MessageBox.Show(this, upgradeMessage, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                SetStatus(upgradeMessage);
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionBlocked(), Color.Firebrick);
                UpdateFunctionRowStatus(row, TextFunctionBlocked(), Color.Firebrick);
                // The log label picks Coding for programming/coding plans, then Cycle or Actuator.
                AppendLog((!plan.ProgrammingCodingProcedure ? plan.Cycle ? "Cycle" : "Actuator" : "Coding") + " blocked - license required: " + (plan.Name ?? ""));
                return false;
            }
            if (IsSimulationMode())
            {
                // The bridge state is read before the dialog and only changes the status text and
                // colors set after the operator confirms.
                bool armedSimulation = IsWsdc32BridgeRunning();
                if (!ConfirmBeforeProceeding(plan, row, title, action, string.Empty)) { return false; }
                SetStatus(!armedSimulation ? "Simulation: function selected." : Wsdc32ArmedStatusLong());
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, !armedSimulation ? CommunicationModeSimulation : Wsdc32ArmedStatusShort(), !armedSimulation ? Color.DodgerBlue : Wsdc32ArmedColor());
                UpdateFunctionRowStatus(row, !armedSimulation ? CommunicationModeSimulation : Wsdc32ArmedStatusShort(), !armedSimulation ? Color.DodgerBlue : Wsdc32ArmedColor());
                return true;
            }
            // A plan has no usable frame when it is unverified, or when it is not a Kwp71 command
            // and has a blank start hex. For example, a verified plan with empty StartHex and
            // IsKwp71Command false still takes this branch. It returns true after confirmation,
            // with orange status.
            if (!plan.HasVerifiedCommand || ((!plan.IsKwp71Command) && string.IsNullOrWhiteSpace(plan.StartHex)))
            {
                if (!ConfirmBeforeProceeding(plan, row, title, action, string.Empty)) { return false; }
                string fallback = "Communication: no verified function frame; Real VCI will run a read-only communication check.";
                SetStatus(fallback);
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, "communication check", Color.DarkOrange);
                UpdateFunctionRowStatus(row, "communication check", Color.DarkOrange);
                AppendLog("Vehicle communication fallback armed: " + (!plan.ProgrammingCodingProcedure ? plan.Cycle ? "Cycle" : "Actuator" : "Programming/Coding") + " / " + (plan.Name ?? ""));
                return true;
            }
            if (plan.Dangerous && !plan.HasVerifiedCommand)
            {
                string dangerousMessage = TextDangerousFunctionLocked();
                MessageBox.Show(this, dangerousMessage + Environment.NewLine + Environment.NewLine + plan.Name, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SetStatus(dangerousMessage);
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextLockedForSafety(), Color.Firebrick);
                UpdateFunctionRowStatus(row, TextLockedForSafety(), Color.Firebrick);
                AppendLog((!plan.ProgrammingCodingProcedure ? plan.Cycle ? "Cycle caution warning shown: " : "Actuator caution warning shown: " : "Programming/Coding caution warning shown: ") + plan.Name);
                return false;
            }
            if (!allowed)
            {
                string upgradeMessage = TextFeatureRequiredForPlan(plan);
                MessageBox.Show(this, upgradeMessage, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                SetStatus(upgradeMessage);
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionBlocked(), Color.Firebrick);
                UpdateFunctionRowStatus(row, TextFunctionBlocked(), Color.Firebrick);
                return false;
            }
            if (!plan.SafeCandidate && !plan.HasVerifiedCommand)
            {
                if (!ConfirmBeforeProceeding(plan, row, title, action, string.Empty)) { return false; }
                string fallback = "Communication: candidate has no verified function frame; Real VCI will run a read-only communication check.";
                SetStatus(fallback);
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, "communication check", Color.DarkOrange);
                UpdateFunctionRowStatus(row, "communication check", Color.DarkOrange);
                AppendLog("Vehicle communication fallback armed for unverified candidate: " + (!plan.ProgrammingCodingProcedure ? plan.Cycle ? "Cycle" : "Actuator" : "Programming/Coding") + " / " + (plan.Name ?? ""));
                return true;
            }
            if (plan.ProOnly && !plan.HasVerifiedCommand && !IsProLicense())
            {
                string upgradeMessage = TextFeatureRequiredForPlan(plan);
                MessageBox.Show(this, upgradeMessage, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                SetStatus(upgradeMessage);
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionBlocked(), Color.Firebrick);
                UpdateFunctionRowStatus(row, TextFunctionBlocked(), Color.Firebrick);
                return false;
            }
            // Reached by verified plans that carry a start hex or a Kwp71 command. The row turns
            // green only after the operator confirms.
            if (!ConfirmBeforeProceeding(plan, row, title, action, string.Empty)) { return false; }
            SetStatus(TextFunctionExecutionConfirmed());
            RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionConfirmedShort(), Color.ForestGreen);
            UpdateFunctionRowStatus(row, TextFunctionConfirmedShort(), Color.ForestGreen);
            return true;
        }
        /// <summary>
        /// Flattens the plan and form state into a string-keyed dictionary for the backend. A null
        /// plan gives type "actuator", empty strings, zero timings, empty arrays and false flags
        /// instead of throwing. Vehicle, ecu and definition path come from the current definition
        /// whatever the plan is, and they are empty when no definition is loaded.
        /// </summary>
        private Dictionary<string, object> BuildSafeFunctionBackendRequest(SafeFunctionPlan plan)
        {
            Dictionary<string, object> request = new Dictionary<string, object>();
            // Only the Cycle flag decides the type. Programming/coding plans are labeled
            // "actuator" or "cycle" too, and the separate programmingCodingProcedure entry carries
            // that flag.
            request["type"] = plan == null || !plan.Cycle ? "actuator" : "cycle";
            request["name"] = plan == null ? "" : (plan.Name ?? "");
            // A plan with a null Mode gets the same default mode string as a null plan.
            request["mode"] = plan == null ? "backend-live-forward-required" : (plan.Mode ?? "backend-live-forward-required");
            request["startHex"] = plan == null ? "" : (plan.StartHex ?? "");
            request["stopHex"] = plan == null ? "" : (plan.StopHex ?? "");
            request["commandType"] = plan == null ? "" : (plan.CommandType ?? "");
            request["payloadHex"] = plan == null ? "" : (plan.PayloadHex ?? "");
            // A blank or whitespace trailer becomes "03". Any other value is passed as is.
            request["trailer"] = plan == null || string.IsNullOrWhiteSpace(plan.TrailerHex) ? "03" : plan.TrailerHex;
            request["sequence"] = plan == null ? "" : (plan.Sequence ?? "");
            request["evidenceStatus"] = plan == null ? "" : (plan.EvidenceStatus ?? "");
            request["evidenceSource"] = plan == null ? "" : (plan.EvidenceSource ?? "");
            request["commandSource"] = plan == null ? "" : (plan.CommandSource ?? "");
            request["commandKind"] = plan == null ? "" : (plan.CommandKind ?? "");
            request["commandProtocol"] = plan == null ? "" : (plan.CommandProtocol ?? "");
            request["maxRunMs"] = plan == null ? 0 : plan.MaxRunMs;
            request["timeoutMs"] = plan == null ? 0 : plan.TimeoutMs;
            request["vehicle"] = _currentDefinition == null ? "" : _currentDefinition.vehicle;
            request["ecu"] = _currentDefinition == null ? "" : _currentDefinition.ecu;
            request["definitionPath"] = _currentDefinitionPath ?? "";
            // Lists become arrays in the request, and null lists become empty arrays of the
            // matching element type, so the request never holds null for these keys.
            request["procedureSteps"] = plan == null || plan.ProcedureSteps == null ? new string[0] : plan.ProcedureSteps.ToArray();
            request["procedurePrompts"] = plan == null || plan.ProcedurePrompts == null ? new ProcedurePromptDef[0] : plan.ProcedurePrompts.ToArray();
            request["procedureAnswers"] = plan == null || plan.ProcedureAnswers == null ? new string[0] : plan.ProcedureAnswers.ToArray();
            request["procedurePossibleResults"] = plan == null || plan.ProcedurePossibleResults == null ? new string[0] : plan.ProcedurePossibleResults.ToArray();
            request["procedureMethod"] = plan == null ? "" : (plan.ProcedureMethod ?? "");
            request["procedureMethodSource"] = plan == null ? "" : (plan.ProcedureMethodSource ?? "");
            request["procedureGroup"] = plan == null ? "" : (plan.ProcedureGroup ?? "");
            request["programmingCodingProcedure"] = plan != null && plan.ProgrammingCodingProcedure;
            request["mapMissing"] = plan != null && plan.MapMissing;
            request["mapMissingReason"] = plan == null ? "" : (plan.MapMissingReason ?? "");
            // These two entries are constant for every request.
            request["restrictedWorkshopMapMissingRequired"] = false;
            request["backendForwardAllExecutions"] = true;
            // False for a null plan; otherwise true only when the plan has no verified TX/RX frame
            // for forwarding.
            request["backendForwardFallbackProbe"] = plan != null && !HasVerifiedTxRxFrameForBackendForward(plan);
            request["backendForwardRelease"] = "BUILD322_TXRX_COMPLETE_RELEASE_NO_FAKE";
            return request;
        }
    }
}
