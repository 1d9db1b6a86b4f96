/*
 * Runs the guided-procedure workflow for one step at a time and handles the 24-hour workshop pass
 * request and response. ExecuteGuidedProcedureStep reads the lowercased step text and the plan
 * name or category. It sends special steps to dedicated handlers and returns early; for other
 * steps it gates backup and restore file dialogs before logging and marking the step done.
 * Instance state carries over between steps: _selectedProcedureRestorePath lets a later restore
 * step reuse an earlier file choice, and _completedProcedureStepIndexes receives the zero-based
 * form of the one-based step index. On the pass dialog, the Paste and Import buttons both route
 * text through ExtractRestrictedWorkshopOwnerResponse, which normalizes a 12-hex-digit response to
 * the XXXXXX-XXXXXX form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Shows the modal pass dialog and returns true only when the dialog closes with OK. The
        /// response is whatever text the code box holds at that moment, so the caller must validate
        /// it.
        /// </summary>
        private bool ShowRestrictedWorkshopUnlockDialog(GuidedProcedureUiRow plan, string challenge, string lockTitle, out string response)
        {
            // An out parameter must be assigned on every path, so the cancel path returns false
            // with an empty response.
            response = string.Empty;
            // Every control is disposed when the using block ends. The click handlers below
            // capture codeBox, plan and challenge, and they only run while the dialog is open.
            using (var f = new Form())
            using (var lbl = new Label())
            using (var info = new Label())
            using (var codeBox = new TextBox())
            using (var paste = new Button())
            using (var save = new Button())
            using (var import = new Button())
            using (var ok = new Button())
            using (var cancel = new Button())
            {
                int w = 780;
                int h = 470;
                // A null or whitespace lockTitle falls back to the default title. The shared
                // helper receives the label, info, OK and Cancel controls along with the 780x470
                // size.
                PrepareGuidedProcedureDialog(f, string.IsNullOrWhiteSpace(lockTitle) ? "24-Hour Workshop Pass" : lockTitle, lbl, info, ok, cancel, w, h);
                // This is set after the helper call, so it replaces any height the helper gave the
                // info label. The extra height keeps the text above the code box, which starts at
                // top 262.
                info.Height = 168;
                // A null plan leaves the function and reason fields blank. The stated pass period
                // comes from RestrictedWorkshopUnlockHours.
                info.Text =
                    "24-Hour Pass scope: ALL Workshop functions in selected Model + ECU" + Environment.NewLine +
                    "Selected function: " + (plan == null ? string.Empty : plan.Name) + Environment.NewLine +
                    "Model/ECU: " + CurrentRestrictedWorkshopModelEcuScope() + Environment.NewLine +
                    "Reason: " + (plan == null ? string.Empty : plan.Detail ?? string.Empty) + Environment.NewLine +
                    "HWID: " + LicenseManager.CurrentHwid() + Environment.NewLine +
                    "Challenge ID: " + (challenge ?? string.Empty) + Environment.NewLine +
                    Environment.NewLine +
                    "This pass is only for non-PRO users. PRO Full Access does not require passes." + Environment.NewLine +
                    "Send the pass request to SelsaNex, then paste or import the owner response here." + Environment.NewLine +
                    "Pass period: " + RestrictedWorkshopUnlockHours.ToString() + " hour(s) after the response is entered into the app.";

                codeBox.Left = 26;
                codeBox.Top = 262;
                // The box spans the dialog width less a 26-pixel margin on each side: 780 - 52 =
                // 728.
                codeBox.Width = w - 52;
                codeBox.Height = 28;
                codeBox.Font = new Font("Consolas", 11f, FontStyle.Bold);
                // Typed hex letters show in upper case, which matches the form
                // FormatRestrictedWorkshopOwnerResponse produces for pasted or imported values.
                codeBox.CharacterCasing = CharacterCasing.Upper;

                // The buttons sit in one row at top 304. Each Left is the previous Left plus its
                // width plus a 10-pixel gap: 26 + 120 + 10 = 156, and 156 + 150 + 10 = 316.
                paste.Left = 26;
                paste.Top = 304;
                paste.Width = 120;
                paste.Height = 32;
                paste.Text = "Paste";
                // Paste only replaces the box text when the clipboard holds a recognizable
                // response. Otherwise it shows a message and leaves the box as it was.
                paste.Click += delegate { PasteRestrictedWorkshopResponse(codeBox); };

                save.Left = 156;
                save.Top = 304;
                save.Width = 150;
                save.Height = 32;
                save.Text = "Save";
                // Save writes the request text to a file the user chooses. It does not change the
                // code box.
                save.Click += delegate { SaveRestrictedWorkshopUnlockRequest(plan, challenge); };

                import.Left = 316;
                import.Top = 304;
                import.Width = 160;
                import.Height = 32;
                import.Text = "Import";
                import.Click += delegate { ImportRestrictedWorkshopResponseFromFile(codeBox); };

                // Controls appear on the form only once they are added. OK and Cancel come from
                // the helper call and are added with the rest.
                f.Controls.Add(lbl);
                f.Controls.Add(info);
                f.Controls.Add(codeBox);
                f.Controls.Add(paste);
                f.Controls.Add(save);
                f.Controls.Add(import);
                f.Controls.Add(ok);
                f.Controls.Add(cancel);

                // Any result other than OK, including closing the window, returns false with
                // response still empty.
                DialogResult result = f.ShowDialog();
                if (result != DialogResult.OK) return false;
                // The text is returned as entered, with no format check in this method.
                response = codeBox.Text;
                return true;
            }
        }

        /// <summary>
        /// Builds the plain-text request sent to obtain a pass. The last line is the bare label
        /// "Owner response:", so a code written after it on the same line matches the labeled
        /// pattern in ExtractRestrictedWorkshopOwnerResponse when the file is imported back.
        /// </summary>
        private string BuildRestrictedWorkshopUnlockRequestText(GuidedProcedureUiRow plan, string challenge)
        {
            var sb = new StringBuilder();
            sb.AppendLine("SelsaNex 24-Hour Workshop Pass Request");
            sb.AppendLine("Challenge ID: " + (challenge ?? string.Empty));
            sb.AppendLine("HWID: " + LicenseManager.CurrentHwid());
            sb.AppendLine("Model/ECU: " + CurrentRestrictedWorkshopModelEcuScope());
            // This line and the Model/ECU line carry the same scope string.
            sb.AppendLine("ECU: " + CurrentRestrictedWorkshopModelEcuScope());
            sb.AppendLine("Function: " + RestrictedWorkshopScopeFunctionLabel());
            sb.AppendLine("SelectedFunction: " + (plan == null ? string.Empty : plan.Name ?? string.Empty));
            // When the plan has no detail, the Reason line is left out entirely. The dialog, by
            // contrast, shows an empty Reason.
            if (plan != null && !string.IsNullOrWhiteSpace(plan.Detail))
                sb.AppendLine("Reason: " + plan.Detail);
            sb.AppendLine("ValidHours: " + RestrictedWorkshopUnlockHours.ToString());
            sb.AppendLine("Note: This pass is only for non-PRO users. PRO Full Access requires no additional pass.");
            sb.AppendLine("Owner response:");
            return sb.ToString();
        }

        /// <summary>
        /// Lets the user save the request text from the pass dialog. Cancelling writes and logs
        /// nothing, and write errors appear in a dialog rather than the log.
        /// </summary>
        private void SaveRestrictedWorkshopUnlockRequest(GuidedProcedureUiRow plan, string challenge)
        {
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = "Save 24-Hour Workshop Pass Request";
                dlg.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                // Each run of characters other than letters, digits, underscore or hyphen becomes
                // one underscore, so the challenge can be used in a file name. For example, " AB
                // 12/x " trims to "AB 12/x" and becomes "AB_12_x".
                string safe = Regex.Replace((challenge ?? string.Empty).Trim(), @"[^A-Za-z0-9_-]+", "_");
                // A null or blank challenge leaves nothing usable, so a local timestamp stands in
                // for the file-name part.
                if (string.IsNullOrWhiteSpace(safe)) safe = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                dlg.FileName = "WorkshopPassRequest_" + safe + ".txt";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    File.WriteAllText(dlg.FileName, BuildRestrictedWorkshopUnlockRequestText(plan, challenge), Encoding.UTF8);
                    AppendLog("24-Hour Workshop Pass request saved: " + dlg.FileName);
                }
                catch (Exception ex)
                {
                    ShowGuidedOkDialog("24-Hour Workshop Pass", "Could not save unlock request:" + Environment.NewLine + ex.Message);
                }
            }
        }

        /// <summary>
        /// Fills the code box from a text file. The whole file is searched, so a saved request with
        /// the response added after its last label line imports correctly.
        /// </summary>
        private void ImportRestrictedWorkshopResponseFromFile(TextBox codeBox)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Import 24-Hour Workshop Pass Response";
                dlg.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    string text = File.ReadAllText(dlg.FileName, Encoding.UTF8);
                    string value = ExtractRestrictedWorkshopOwnerResponse(text);
                    // When no response is found, the box keeps its previous text and nothing is
                    // logged.
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        ShowGuidedOkDialog("24-Hour Workshop Pass", "No owner response was found in the selected file.");
                        return;
                    }
                    codeBox.Text = value;
                    AppendLog("24-Hour Workshop Pass response imported: " + dlg.FileName);
                }
                catch (Exception ex)
                {
                    ShowGuidedOkDialog("24-Hour Workshop Pass", "Could not import unlock response:" + Environment.NewLine + ex.Message);
                }
            }
        }

        /// <summary>
        /// Fills the code box from clipboard text after the same extraction used by Import. Any
        /// exception raised by clipboard access is shown to the user rather than thrown.
        /// </summary>
        private void PasteRestrictedWorkshopResponse(TextBox codeBox)
        {
            try
            {
                // A clipboard without text counts as empty, which leads to the "not valid"
                // message.
                string clip = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
                string value = ExtractRestrictedWorkshopOwnerResponse(clip);
                if (string.IsNullOrWhiteSpace(value))
                {
                    ShowGuidedOkDialog("24-Hour Workshop Pass", "Clipboard does not contain a valid owner response.");
                    return;
                }
                codeBox.Text = value;
            }
            catch (Exception ex)
            {
                ShowGuidedOkDialog("24-Hour Workshop Pass", "Could not paste owner response:" + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Tries three patterns, from strictest to loosest, and returns the first match normalized;
        /// otherwise it returns an empty string. For example, the line "owner response =
        /// abcdef123456" matches the first pattern and returns "ABCDEF-123456".
        /// </summary>
        private static string ExtractRestrictedWorkshopOwnerResponse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            // (?im) makes the label case-insensitive and anchors ^ and $ to each line. The line
            // may hold only the label, ':' or '=', and a 12-hex code with an optional dash in the
            // middle. The trailing \s* absorbs the \r of CRLF line endings.
            Match labeled = Regex.Match(text, @"(?im)^\s*(Owner response|Unlock response|Response)\s*[:=]\s*([A-Fa-f0-9]{6}-?[A-Fa-f0-9]{6})\s*$");
            if (labeled.Success) return FormatRestrictedWorkshopOwnerResponse(labeled.Groups[2].Value);
            // This matches when the whole trimmed text is just the code, with or without the dash.
            Match direct = Regex.Match(text.Trim(), @"^[A-Fa-f0-9]{6}-?[A-Fa-f0-9]{6}$");
            if (direct.Success) return FormatRestrictedWorkshopOwnerResponse(direct.Value);
            // The fallback accepts the first dashed code anywhere, bounded by word boundaries. An
            // undashed 12-hex run inside other text is not accepted here.
            Match any = Regex.Match(text, @"\b([A-Fa-f0-9]{6}-[A-Fa-f0-9]{6})\b");
            if (any.Success) return FormatRestrictedWorkshopOwnerResponse(any.Groups[1].Value);
            return string.Empty;
        }

        /// <summary>
        /// Strips every non-hex character, upper-cases the rest, and inserts a dash after the sixth
        /// of the first twelve digits; digits past twelve are dropped. Fewer than twelve digits
        /// come back undashed. Callers in this file always pass twelve, so the result is always
        /// XXXXXX-XXXXXX.
        /// </summary>
        private static string FormatRestrictedWorkshopOwnerResponse(string value)
        {
            string hex = Regex.Replace(value ?? string.Empty, @"[^A-Fa-f0-9]", string.Empty).ToUpperInvariant();
            if (hex.Length >= 12) return hex.Substring(0, 6) + "-" + hex.Substring(6, 6);
            return hex;
        }

        /// <summary>
        /// Builds the confirmation text for a step and returns the Continue/Cancel choice. The
        /// index shown is one-based.
        /// </summary>
        private bool ShowGuidedProcedureStepConfirmation(GuidedProcedureUiRow plan, string step, int index, int total)
        {
            var lines = new List<string>();
            lines.Add("Procedure: " + (plan == null ? string.Empty : plan.Name));
            lines.Add("ECU: " + CurrentEcuTitle());
            lines.Add("Step " + index.ToString() + " of " + total.ToString() + ": " + (step ?? string.Empty));

            lines.Add(string.Empty);
            lines.Add(BuildProcedureInlineWarningText());

            // The backup and restore notes are checked independently, so both can appear for one
            // step.
            if (StepNeedsBackup(step, plan))
            {
                lines.Add(string.Empty);
                lines.Add("A backup file will be created before continuing.");
            }
            if (StepNeedsRestore(step, plan))
            {
                lines.Add(string.Empty);
                lines.Add("Select the previous backup file to restore before continuing.");
            }

            return ShowContinueCancelDialog("Procedure", string.Join(Environment.NewLine, lines.ToArray()));
        }

        /// <summary>
        /// Runs one confirmed step. The order of the gates matters: special handlers return early,
        /// a backup is taken before a restore file is chosen, and only steps that pass every gate
        /// reach the generic logging and completion code.
        /// </summary>
        private void ExecuteGuidedProcedureStep(GuidedProcedureUiRow plan, string step, int index, int total)
        {
            // The step text is lowercased once so all substring tests ignore case.
            string lowerStep = (step ?? string.Empty).ToLowerInvariant();

            if (IsMercedesCatalogExecutionRow(plan))
            {
                // For catalog execution rows, a step with any of these keywords runs the catalog
                // execution, and so does the final step (index >= total). Other steps of such rows
                // continue down the generic path.
                if (lowerStep.Contains("execute") || lowerStep.Contains("stage") || lowerStep.Contains("backend") || lowerStep.Contains("routine") || lowerStep.Contains("flash") || lowerStep.Contains("reset") || index >= total)
                {
                    RunMercedesCatalogExecution(plan);
                    // The index is one-based and is stored zero-based, so step 3 of 5 records 2.
                    // An index of 0 records nothing.
                    if (index > 0) _completedProcedureStepIndexes.Add(index - 1);
                    SetStatus("Mercedes procedure execution staged: " + (plan == null ? string.Empty : plan.Name));
                    RefreshProcedureGuideControls();
                    return;
                }
            }

            if (IsUnifiedFlashBackupRestoreGuide(plan))
            {
                // In the unified flash guide, only the choice step opens the manager. Its other
                // steps fall through to the backup and restore gates.
                if (lowerStep.Contains("choose backup") || lowerStep.Contains("backup or restore"))
                {
                    string title = plan == null || string.IsNullOrWhiteSpace(plan.Name) ? "Flash/Backup/Restore ECU Configuration DATA" : plan.Name;
                    RunFlashBackupRestoreManager(plan, title);
                    AppendLog(title + " choice completed for step " + index.ToString() + "/" + total.ToString() + ": " + CurrentEcuTitle());
                    if (index > 0) _completedProcedureStepIndexes.Add(index - 1);
                    SetStatus(title + " workflow ready. Continue when ready.");
                    RefreshProcedureGuideControls();
                    return;
                }
            }

            // This stays empty when the step needs no backup. Later it decides whether a backup is
            // logged and recorded.
            string createdBackup = string.Empty;
            if (StepNeedsBackup(step, plan))
            {
                createdBackup = SaveGuidedProcedureBackupFile(plan, step);
                // An empty path means the save dialog was cancelled or the write failed. The step
                // then stops without being marked complete.
                if (string.IsNullOrWhiteSpace(createdBackup))
                {
                    SetStatus("Procedure backup cancelled.");
                    AppendLog("Guided procedure backup cancelled: " + (plan == null ? string.Empty : plan.Name));
                    return;
                }
            }

            if (StepNeedsRestore(step, plan))
            {
                // The "open cluster backup" step of a cluster replacement ignores any earlier
                // choice, so the user always picks the file again. Other restore steps reuse the
                // stored path without asking.
                bool isClusterReplacement = IsInstrumentClusterReplacementProcedure(plan);
                bool isOpenClusterBackupOnly = isClusterReplacement && lowerStep.Contains("open cluster backup");
                string restorePath = (!isOpenClusterBackupOnly) ? _selectedProcedureRestorePath : string.Empty;
                if (string.IsNullOrWhiteSpace(restorePath))
                {
                    restorePath = SelectGuidedProcedureRestoreFile(plan, step);
                }
                if (string.IsNullOrWhiteSpace(restorePath))
                {
                    SetStatus("Procedure restore cancelled.");
                    AppendLog("Guided procedure restore cancelled: " + (plan == null ? string.Empty : plan.Name));
                    return;
                }
                // The choice is kept for later steps and for the cluster restore gate below.
                _selectedProcedureRestorePath = restorePath;
                AppendLog("Guided procedure restore selected: " + restorePath);
            }

            // The restore gate above only prompts on open-backup steps. The cluster "restore"
            // steps therefore need a path chosen in an earlier step and stop here without one.
            bool isClusterReplacementForRestoreGate = IsInstrumentClusterReplacementProcedure(plan);
            if (isClusterReplacementForRestoreGate &&
                (lowerStep.Contains("restore cluster backup") || lowerStep.Contains("restore supported coding")))
            {
                if (string.IsNullOrWhiteSpace(_selectedProcedureRestorePath))
                {
                    SetStatus("Open cluster backup .kdsdx first.");
                    AppendLog("Cluster replacement restore blocked - open cluster backup .kdsdx first.");
                    return;
                }
            }

            string cleanStepForEditGate = (step ?? string.Empty).ToLowerInvariant();
            // When the odometer page returns false, the step ends without being marked complete or
            // refreshing the guide.
            if (IsManualOdometerEditRestrictedWorkshopProcedure(plan) && cleanStepForEditGate.Contains("open manual odometer edit page"))
            {
                if (!RunManualOdometerEditPage(plan)) return;
                if (index > 0) _completedProcedureStepIndexes.Add(index - 1);
                SetStatus("Manual Odometer Edit page completed.");
                RefreshProcedureGuideControls();
                return;
            }

            string cleanStepForVinEditGate = (step ?? string.Empty).ToLowerInvariant();
            if (IsVinEditWriteRestrictedWorkshopProcedure(plan) && cleanStepForVinEditGate.Contains("open vin edit/write page"))
            {
                if (!RunVinEditWritePage(plan)) return;
                if (index > 0) _completedProcedureStepIndexes.Add(index - 1);
                SetStatus("VIN Edit/Write page completed.");
                RefreshProcedureGuideControls();
                return;
            }

            AppendLog("Live guided procedure step run " + index.ToString() + "/" + total.ToString() + ": " + (plan == null ? string.Empty : plan.Name) + " - " + step);
            // The stored restore source is logged for any step whose text mentions "restore", even
            // if the path was chosen in an earlier step.
            if (!string.IsNullOrWhiteSpace(_selectedProcedureRestorePath) && (step ?? string.Empty).ToLowerInvariant().Contains("restore"))
            {
                AppendLog("Guided procedure restore source: " + _selectedProcedureRestorePath);
            }
            if (!string.IsNullOrWhiteSpace(createdBackup))
            {
                AppendLog("Guided procedure backup saved: " + createdBackup);
                // The new backup is recorded as a successful report event under the procedure
                // name.
                RecordLocalExecutionReportEvent("Procedure", plan == null ? "Make ECU backup" : plan.Name, createdBackup, true);
                SetStatus("ECU backup saved. The unified Flash/Backup/Restore function can use this .kdsdx file when supported.");
            }

            // Steps that talk to the ECU and steps the operator performs are logged through
            // separate helpers.
            if (IsProcedureEcuCommandStep(plan, step, index, total))
            {
                AppendProcedureStepTxRx(plan, step, index, total);
            }
            else
            {
                AppendProcedureOperatorStepResult(plan, step, index, total);
            }

            if (index > 0) _completedProcedureStepIndexes.Add(index - 1);
            // The last step sets _activeProcedureLastStepExecuted. Nothing in this method clears
            // it.
            if (index >= total)
            {
                _activeProcedureLastStepExecuted = true;
                SetStatus("Last guided procedure step completed. Press Finish or Cancel.");
            }
            else
            {
                SetStatus("Procedure step executed/logged. Continue when ready.");
            }
            // Adds a timestamped info row naming the procedure, the one-based step index and the
            // current ECU title.
            AddInfoRow("guided_procedure", DateTime.Now.ToString("HH:mm:ss") + "  " + (plan == null ? string.Empty : plan.Name) + " / step " + index.ToString() + " / " + CurrentEcuTitle());
            RefreshProcedureGuideControls();
        }

        /// <summary>
        /// Decides whether a step must first save a backup file. The tests run in priority order
        /// and the first that applies decides: unified guide, then restore exclusion, then the
        /// make-backup procedure, then cluster replacement, then a broad keyword fallback. For
        /// example, plan "Make ECU backup" with step "Save snapshot" returns true.
        /// </summary>
        private bool StepNeedsBackup(string step, GuidedProcedureUiRow plan)
        {
            string s = (step ?? string.Empty).ToLowerInvariant();
            string procedure = plan == null ? string.Empty : (plan.Name ?? string.Empty).ToLowerInvariant();
            if (IsUnifiedFlashBackupRestoreGuide(plan))
            {
                return s.Contains("create the current .kdsdx") || s.Contains("create .kdsdx") || s.Contains("save backup") || s.Contains("make backup") || s.Contains("backup stores");
            }
            // Any restore-related plan or step returns false here. A restore procedure outside the
            // unified guide therefore never prompts for a save.
            if (procedure.Contains("restore previous") || s.Contains("restore") || s.Contains("selected backup") || s.Contains("previous .kdsdx"))
                return false;
            if (procedure.Contains("make ecu backup") || procedure.Contains("make backup"))
                return s.Contains("make ecu backup") || s.Contains("save") || s.Contains("snapshot") || s.Contains("backup");
            if (IsInstrumentClusterReplacementProcedure(plan))
            {
                return s.Contains("save cluster backup") || s.Contains("save backup as .kdsdx") || s.Contains("save cluster backup as .kdsdx");
            }
            // The leading space in " coding" matches "read coding" but not a step that starts with
            // "coding".
            return s.Contains("backup") || s.Contains("create/read") || s.Contains("read backup") || s.Contains("variant backup") || s.Contains(" coding") || s.Contains("preparation / backup");
        }

        /// <summary>
        /// Decides whether a step must choose a restore file. Cluster replacement is checked first;
        /// apart from that, only plans whose name contains "restore previous" can return true.
        /// </summary>
        private bool StepNeedsRestore(string step, GuidedProcedureUiRow plan)
        {
            string s = (step ?? string.Empty).ToLowerInvariant();
            string procedure = plan == null ? string.Empty : (plan.Name ?? string.Empty).ToLowerInvariant();
            if (IsInstrumentClusterReplacementProcedure(plan))
            {
                return s.Contains("open cluster backup") || s.Contains("open backup from .kdsdx");
            }
            if (!procedure.Contains("restore previous")) return false;
            // The confirmation step reuses the file already selected instead of prompting again.
            if (s.Contains("confirm the selected backup")) return false;
            // The unified guide's choice step is handled by the flash manager dispatch, so it is
            // not treated as a file prompt.
            if (IsUnifiedFlashBackupRestoreGuide(plan) && (s.StartsWith("choose ") || s.Contains("backup or restore"))) return false;
            // For example, plan "Restore previous backup" with step "Select previous .kdsdx"
            // returns true here through the "select " prefix.
            if (s.StartsWith("select ") || s.StartsWith("choose ") || s.StartsWith("open ")) return true;
            if (s.Contains("select previous .kdsdx") || s.Contains("select previous backup file") || s.Contains("choose previous backup file")) return true;
            return false;
        }

        /// <summary>
        /// Uses the same "restore previous" name test that StepNeedsRestore applies.
        /// </summary>
        private static bool IsRestoreProcedure(GuidedProcedureUiRow plan)
        {
            return plan != null && (plan.Name ?? string.Empty).ToLowerInvariant().Contains("restore previous");
        }

        /// <summary>
        /// A name must contain all four words, or a category must contain "software", "flash" and
        /// "backup".
        /// </summary>
        private static bool IsSoftwareFlashBackupRestoreGuide(GuidedProcedureUiRow plan)
        {
            string name = plan == null ? string.Empty : (plan.Name ?? string.Empty).ToLowerInvariant();
            string category = plan == null ? string.Empty : (plan.Category ?? string.Empty).ToLowerInvariant();
            return (name.Contains("software") && name.Contains("flash") && name.Contains("backup") && name.Contains("restore")) ||
                   (category.Contains("software") && category.Contains("flash") && category.Contains("backup"));
        }

        /// <summary>
        /// The "data" test is a plain substring, so any name containing "data", "backup" and
        /// "restore" qualifies.
        /// </summary>
        private static bool IsConfigurationDataFlashBackupRestoreGuide(GuidedProcedureUiRow plan)
        {
            string name = plan == null ? string.Empty : (plan.Name ?? string.Empty).ToLowerInvariant();
            string category = plan == null ? string.Empty : (plan.Category ?? string.Empty).ToLowerInvariant();
            return ((name.Contains("configuration") || name.Contains("data")) && name.Contains("backup") && name.Contains("restore")) ||
                   ((category.Contains("configuration") || category.Contains("data")) && category.Contains("backup"));
        }

        /// <summary>
        /// This is the union of the software and configuration tests plus the generic flash-ECU and
        /// flash-category name matches.
        /// </summary>
        private static bool IsUnifiedFlashBackupRestoreGuide(GuidedProcedureUiRow plan)
        {
            string name = plan == null ? string.Empty : (plan.Name ?? string.Empty).ToLowerInvariant();
            string category = plan == null ? string.Empty : (plan.Category ?? string.Empty).ToLowerInvariant();
            return IsSoftwareFlashBackupRestoreGuide(plan) ||
                   IsConfigurationDataFlashBackupRestoreGuide(plan) ||
                   (name.Contains("flash ecu") && name.Contains("backup") && name.Contains("restore")) ||
                   (category.Contains("flash") && category.Contains("backup") && category.Contains("restore"));
        }

        /// <summary>
        /// A broader test than the unified one: a name with "flash ecu" alone is enough, even
        /// without backup or restore.
        /// </summary>
        private static bool IsFlashBackupRestoreGuide(GuidedProcedureUiRow plan)
        {
            string name = plan == null ? string.Empty : (plan.Name ?? string.Empty).ToLowerInvariant();
            string category = plan == null ? string.Empty : (plan.Category ?? string.Empty).ToLowerInvariant();
            return IsUnifiedFlashBackupRestoreGuide(plan) || name.Contains("flash ecu") || name.Contains("ecu flash") || name.Contains("flash manager") || category.Contains("flash backup");
        }

        /// <summary>
        /// Picks the file-dialog filter, most specific first. A plan can satisfy several tests, so
        /// the order decides: software before configuration before generic flash, then the default.
        /// Each filter is a list of description|pattern pairs.
        /// </summary>
        private static string BackupRestoreDialogFilter(GuidedProcedureUiRow plan)
        {
            if (IsSoftwareFlashBackupRestoreGuide(plan))
            {
                return "ECU Software flash files (*.bin;*.ori;*.flash;*.ecu;*.pcmflash;*.openflash;*.ecuflash;*.fls;*.hex;*.s19;*.srec;*.mot;*.cal)|*.bin;*.ori;*.flash;*.ecu;*.pcmflash;*.openflash;*.ecuflash;*.fls;*.hex;*.s19;*.srec;*.mot;*.cal|" +
                       "SelsaNex software package/record (*.kdsdx)|*.kdsdx|" +
                       "All files (*.*)|*.*";
            }
            if (IsConfigurationDataFlashBackupRestoreGuide(plan))
            {
                return "ECU Configuration DATA backup (*.kdsdx;*.eep;*.eeprom;*.cal;*.txt)|*.kdsdx;*.eep;*.eeprom;*.cal;*.txt|" +
                       "SelsaNex SDx DATA backup (*.kdsdx)|*.kdsdx|" +
                       "EEPROM/CAL files (*.eep;*.eeprom;*.cal)|*.eep;*.eeprom;*.cal|" +
                       "All files (*.*)|*.*";
            }
            if (IsFlashBackupRestoreGuide(plan))
            {
                return "Flash ECU / PCMflash / OpenFlash / ECUFlash files (*.kdsdx;*.bin;*.ori;*.flash;*.ecu;*.pcmflash;*.openflash;*.ecuflash;*.fls;*.hex;*.s19;*.srec;*.mot;*.eep;*.eeprom;*.cal)|*.kdsdx;*.bin;*.ori;*.flash;*.ecu;*.pcmflash;*.openflash;*.ecuflash;*.fls;*.hex;*.s19;*.srec;*.mot;*.eep;*.eeprom;*.cal|" +
                       "SelsaNex SDx backup (*.kdsdx)|*.kdsdx|" +
                       "Binary/ORI files (*.bin;*.ori)|*.bin;*.ori|" +
                       "Intel/Motorola HEX/S-Record (*.hex;*.s19;*.srec;*.mot)|*.hex;*.s19;*.srec;*.mot|" +
                       "EEPROM/CAL files (*.eep;*.eeprom;*.cal)|*.eep;*.eeprom;*.cal|" +
                       "All files (*.*)|*.*";
            }
            return "SelsaNex SDx backup (*.kdsdx)|*.kdsdx|Text backup (*.txt)|*.txt|All files (*.*)|*.*";
        }

        /// <summary>
        /// Prompts for a backup path and writes a plain-text record of the vehicle, ECU, procedure
        /// and snapshot, whatever extension the user picks. It returns the chosen path, or an empty
        /// string on cancel or error.
        /// </summary>
        private string SaveGuidedProcedureBackupFile(GuidedProcedureUiRow plan, string step)
        {
            try
            {
                // The Backups folder under the settings directory is created if missing so it can
                // serve as the dialog's start folder.
                string root = Path.Combine(_settingsDir, "Backups");
                Directory.CreateDirectory(root);
                // When no vehicle is loaded, the default model fallback name takes its place in
                // the suggested file name.
                string vehicle = SafeFilePart(_currentVehicle == null ? BrandContext.Current.DefaultModelFallbackName : _currentVehicle.name);
                string ecu = SafeFilePart(CurrentEcuTitle());
                string proc = SafeFilePart(plan == null ? "Procedure" : plan.Name);
                string fileName = DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + "_" + vehicle + "_" + ecu + "_" + proc + ".kdsdx";
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Title = "Save procedure backup";
                    dlg.Filter = BackupRestoreDialogFilter(plan);
                    dlg.InitialDirectory = root;
                    dlg.FileName = fileName;
                    if (dlg.ShowDialog() != DialogResult.OK) return string.Empty;

                    List<string> lines = new List<string>();
                    lines.Add(BrandContext.BackupTitle);
                    lines.Add("Date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    lines.Add("Model: " + (_currentVehicle == null ? string.Empty : _currentVehicle.name));
                    lines.Add("ECU: " + CurrentEcuTitle());
                    lines.Add("Procedure: " + (plan == null ? string.Empty : plan.Name));
                    lines.Add("Step: " + (step ?? string.Empty));
                    lines.Add("Mode: " + (IsSimulationMode() ? "SIMULATION" : "REAL"));
                    lines.Add("Definition: " + (_currentDefinitionPath ?? string.Empty));
                    lines.Add("Vehicle: " + (_currentDefinition == null ? string.Empty : _currentDefinition.vehicle));
                    lines.Add("ECU: " + (_currentDefinition == null ? string.Empty : _currentDefinition.ecu));
                    lines.Add("Raw/variant snapshot:");
                    // The snapshot is a multi-line string added as one element. WriteAllLines
                    // writes its embedded line breaks as they are.
                    lines.Add(BuildProcedureBackupSnapshot());

                    if (IsInstrumentClusterReplacementProcedure(plan))
                    {
                        lines.Add("Cluster replacement backup: coding / variant / configuration / mileage service data / odometer value and data metadata where available.");
                        lines.Add("Restore data source: selected .kdsdx cluster backup. Real mode restore is live vehicle communication only; no manual wire command is generated by this app.");
                    }

                    File.WriteAllLines(dlg.FileName, lines.ToArray());
                    return dlg.FileName;
                }
            }
            catch (Exception ex)
            {
                AppendLog("Procedure backup save error: " + ex.Message);
                // After the error message the method returns empty, which the caller treats as a
                // cancelled backup.
                MessageBox.Show(this, "Backup save failed:" + Environment.NewLine + ex.Message, "Procedure", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the chosen file path, or an empty string on cancel. Errors are only logged and
        /// shown to no one.
        /// </summary>
        private string SelectGuidedProcedureRestoreFile(GuidedProcedureUiRow plan, string step)
        {
            try
            {
                string root = Path.Combine(_settingsDir, "Backups");
                Directory.CreateDirectory(root);
                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Title = "Select previous procedure backup";
                    dlg.Filter = BackupRestoreDialogFilter(plan);
                    dlg.InitialDirectory = root;
                    if (dlg.ShowDialog() != DialogResult.OK) return string.Empty;
                    return dlg.FileName;
                }
            }
            catch (Exception ex)
            {
                AppendLog("Procedure restore select error: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Summarizes the loaded catalog ECU and definition for the backup file. Null collections
        /// count as 0, and any exception yields fixed text so the backup write is not aborted.
        /// </summary>
        private string BuildProcedureBackupSnapshot()
        {
            try
            {
                List<string> lines = new List<string>();
                if (_currentCatalogEcu != null)
                {
                    lines.Add("Catalog ECU ID: " + _currentCatalogEcu.id);
                    lines.Add("Catalog ECU name: " + _currentCatalogEcu.name);
                    lines.Add("Catalog files: " + _currentCatalogEcu.files);
                    lines.Add("Catalog dir: " + _currentCatalogEcu.dir);
                }
                if (_currentDefinition != null)
                {
                    lines.Add("Parameters: " + (_currentDefinition.parameters == null ? 0 : _currentDefinition.parameters.Count).ToString());
                    lines.Add("Actuators: " + (_currentDefinition.actuators == null ? 0 : _currentDefinition.actuators.Count).ToString());
                    lines.Add("Cycles: " + (_currentDefinition.cycles == null ? 0 : _currentDefinition.cycles.Count).ToString());
                }
                // When neither a catalog ECU nor a definition is loaded, a placeholder line is
                // written instead.
                if (lines.Count == 0) lines.Add("No ECU definition snapshot available.");
                return string.Join(Environment.NewLine, lines.ToArray());
            }
            catch { return "Snapshot unavailable."; }
        }
    }
}
