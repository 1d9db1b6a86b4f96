/*
 * Builds the main form's guided-procedure interface. It includes modal dialogs that share one
 * header, message and button layout, the inline step-by-step procedure panel, and the handling of
 * ECU prompts and page menus during a procedure. Selecting a procedure row hands its plan to
 * LoadInlineGuidedProcedure. The panel then works from shared fields: the step list, the active
 * index, the completed-step set, and the last-step and warning flags.
 * RefreshProcedureGuideControls derives each guide button's enabled state from those fields. A
 * step runs only after the catalogue, access, safety and per-step checks pass. Operator answers to
 * ECU prompts are recorded and then sent to the simulator or the backend.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Created on first use and reused afterwards, so repeated dialogs do not allocate new font
        /// objects.
        /// </summary>
        private Font _guidedBodyFont;
        private Font _guidedHeaderFont;

        private Font GuidedBodyFont()
        {
            // One cached instance; callers assign it to controls and never dispose it.
            if (_guidedBodyFont == null) _guidedBodyFont = new Font("Segoe UI", 10F, FontStyle.Regular);
            return _guidedBodyFont;
        }

        /// <summary>
        /// Same caching as the body font. Used only for the yellow header strip.
        /// </summary>
        private Font GuidedHeaderFont()
        {
            if (_guidedHeaderFont == null) _guidedHeaderFont = new Font("Segoe UI", 12F, FontStyle.Bold);
            return _guidedHeaderFont;
        }

        /// <summary>
        /// Header background of the guided dialogs. The header text on it is set to black even in
        /// dark mode.
        /// </summary>
        private Color BrandLogoYellow()
        {
            return Color.FromArgb(255, 204, 0);
        }

        /// <summary>
        /// Common chrome of the guided dialogs: yellow header with the title, a message label at
        /// Left 26 below it, and Continue/Cancel at the bottom right. Sizes are client sizes, so
        /// callers can place their own controls from width/height.
        /// </summary>
        private void PrepareGuidedProcedureDialog(Form dlg, string title, Label header, Label message, Button ok, Button cancel, int width, int height)
        {
            // A null title becomes empty, so neither the caption nor the header receives null.
            dlg.Text = title ?? string.Empty;
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.MinimizeBox = false;
            dlg.MaximizeBox = false;
            dlg.ShowInTaskbar = false;
            // Copying the owner's icon is best-effort; if it fails, the dialog keeps its default
            // icon.
            try { dlg.Icon = this.Icon; } catch { }
            // ClientSize is used rather than Size, so the width and height passed in are the
            // usable area that every position below is computed from.
            dlg.ClientSize = new Size(width, height);
            dlg.BackColor = Dm(Color.White, DarkBase);
            if (_darkModeEnabled)
            {
                // A theme failure is swallowed, so the dialog still opens with the background
                // colour set above.
                try { this.ApplyDarkTheme(dlg); } catch { }
            }

            header.Text = title ?? string.Empty;
            header.AutoSize = false;
            header.Left = 0;
            header.Top = 0;
            header.Width = width;
            // The header is 58 px tall and the message starts at 82, leaving a 24 px gap between
            // them.
            header.Height = 58;
            header.Padding = new Padding(24, 0, 0, 0);
            header.BackColor = BrandLogoYellow();
            header.ForeColor = Color.Black;
            header.Font = GuidedHeaderFont();
            header.TextAlign = ContentAlignment.MiddleLeft;

            message.AutoSize = false;
            message.Left = 26;
            message.Top = 82;
            message.Width = width - 52;
            // The message fills down to 70 px above the bottom edge, which leaves room for the 34
            // px buttons at height-52, and is never shorter than 40 px. Example: height 300 gives
            // 300-82-70 = 148 px.
            message.Height = Math.Max(40, height - 82 - 70);
            message.Font = GuidedBodyFont();
            message.TextAlign = ContentAlignment.TopLeft;

            ok.Text = TextOperatorContinue();
            ok.Width = 150;
            ok.Height = 34;
            // Both buttons are 150 px wide. Cancel at width-176 ends 26 px from the right edge,
            // matching the message margin, and Continue at width-340 leaves a 14 px gap before it.
            // With width 720: Continue spans 380..530 and Cancel spans 544..694.
            ok.Left = width - 340;
            ok.Top = height - 52;
            ok.DialogResult = DialogResult.OK;

            cancel.Text = TextOperatorCancel();
            cancel.Width = 150;
            cancel.Height = 34;
            cancel.Left = width - 176;
            cancel.Top = height - 52;
            cancel.DialogResult = DialogResult.Cancel;

            // Enter clicks Continue and Esc clicks Cancel. The DialogResult on each button is what
            // closes the modal dialog.
            dlg.AcceptButton = ok;
            dlg.CancelButton = cancel;
        }

        /// <summary>
        /// Adds 20 px per text line to a 170 px base, then clamps the result to 300..720. Examples:
        /// 10 lines give 370; 5 lines give 270, raised to 300; 30 lines give 770, capped at 720.
        /// </summary>
        private static int GuidedDialogHeight(string message)
        {
            return Math.Max(300, Math.Min(720, 170 + 20 * CountTextLines(message)));
        }

        /// <summary>
        /// Returns true only when Continue is pressed or Enter is used. Esc, Cancel or the close
        /// box all give false.
        /// </summary>
        private bool ShowContinueCancelDialog(string title, string message)
        {
            // The height below is computed from this combined text, so the appended instruction
            // and its two blank lines are counted too.
            string text = (message ?? string.Empty) + Environment.NewLine + Environment.NewLine + TextProcedureContinueCancelInstruction();
            using (Form dlg = new Form())
            using (Label header = new Label())
            using (Label body = new Label())
            using (Button ok = new Button())
            using (Button cancel = new Button())
            {
                PrepareGuidedProcedureDialog(dlg, title, header, body, ok, cancel, 720, GuidedDialogHeight(text));
                body.Text = text;
                dlg.Controls.Add(header);
                dlg.Controls.Add(body);
                dlg.Controls.Add(ok);
                dlg.Controls.Add(cancel);
                return dlg.ShowDialog(this) == DialogResult.OK;
            }
        }

        /// <summary>
        /// A one-button information dialog. The cancel button is laid out by the shared setup but
        /// never added to the form, so only the relabelled Continue button is visible.
        /// </summary>
        private void ShowGuidedOkDialog(string title, string message)
        {
            using (Form dlg = new Form())
            using (Label header = new Label())
            using (Label body = new Label())
            using (Button ok = new Button())
            using (Button cancel = new Button())
            {
                int h = GuidedDialogHeight(message);
                PrepareGuidedProcedureDialog(dlg, title, header, body, ok, cancel, 720, h);
                body.Text = message ?? string.Empty;
                // The only button sits in the cancel slot and answers both Enter and Esc.
                ok.Text = TextOperatorOk();
                ok.Left = cancel.Left;
                dlg.CancelButton = ok;
                dlg.Controls.Add(header);
                dlg.Controls.Add(body);
                dlg.Controls.Add(ok);
                // The button still carries DialogResult.OK, so clicking it closes the dialog; the
                // result itself is not needed.
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// A fixed 760x560 dialog for long results. A read-only scrolling text box takes the
        /// message label's position and size, and the label itself is never added.
        /// </summary>
        private void ShowGuidedResultDialog(string title, string message)
        {
            using (Form dlg = new Form())
            using (Label header = new Label())
            using (Label body = new Label())
            using (TextBox text = new TextBox())
            using (Button ok = new Button())
            using (Button cancel = new Button())
            {
                int w = 760;
                int h = 560;
                PrepareGuidedProcedureDialog(dlg, title, header, body, ok, cancel, w, h);
                text.Multiline = true;
                text.ReadOnly = true;
                text.WordWrap = true;
                text.ScrollBars = ScrollBars.Vertical;
                text.Left = body.Left;
                text.Top = body.Top;
                text.Width = body.Width;
                text.Height = body.Height;
                text.Font = GuidedBodyFont();
                // Line endings are normalised to the platform newline, because a multiline TextBox
                // breaks lines only on CRLF and a lone \n would leave the text on one line. \r\n
                // is reduced to \n first so it is not doubled.
                text.Text = (message ?? string.Empty).Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
                ok.Text = TextOperatorOk();
                ok.Left = cancel.Left;
                dlg.CancelButton = ok;
                dlg.Controls.Add(header);
                dlg.Controls.Add(text);
                dlg.Controls.Add(ok);
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Returns exactly "backup", "restore" or an empty string for cancel.
        /// </summary>
        private string ShowBackupRestoreChoiceDialog(string title, string message)
        {
            using (Form dlg = new Form())
            using (Label header = new Label())
            using (Label body = new Label())
            using (Button backup = new Button())
            using (Button restore = new Button())
            using (Button cancel = new Button())
            {
                int w = 720;
                int h = GuidedDialogHeight(message);
                // The backup button takes the Continue slot during the shared layout and is then
                // moved further left. The answer comes from dlg.Tag, not from which button closed
                // the form.
                PrepareGuidedProcedureDialog(dlg, title, header, body, backup, cancel, w, h);
                body.Text = message ?? string.Empty;
                backup.Text = "Backup";
                // There are three 150 px buttons with 14 px gaps. For w=720: Backup at w-504 spans
                // 216..366, Restore at w-340 spans 380..530, and Cancel at w-176 spans 544..694.
                backup.Left = w - 504;
                // DialogResult.None stops the button from closing the form by itself. Each Click
                // handler sets Tag before setting DialogResult, so Tag is already filled when OK
                // comes back.
                backup.DialogResult = DialogResult.None;
                backup.Click += delegate { dlg.Tag = "backup"; dlg.DialogResult = DialogResult.OK; };
                restore.Text = "Restore";
                restore.Width = 150;
                restore.Height = 34;
                restore.Left = w - 340;
                restore.Top = h - 52;
                restore.Click += delegate { dlg.Tag = "restore"; dlg.DialogResult = DialogResult.OK; };
                // No accept button: Enter must not pick backup or restore by accident.
                dlg.AcceptButton = null;
                dlg.Controls.Add(header);
                dlg.Controls.Add(body);
                dlg.Controls.Add(backup);
                dlg.Controls.Add(restore);
                dlg.Controls.Add(cancel);
                // Cancel, Esc or the close box return an empty string.
                if (dlg.ShowDialog(this) != DialogResult.OK) return string.Empty;
                return Convert.ToString(dlg.Tag);
            }
        }

        /// <summary>
        /// Guards against a missing grid or a stale index, so callers can pass any value without
        /// checking first.
        /// </summary>
        private void SelectGuidedProcedureRow(int rowIndex)
        {
            if (_procedureGrid == null || rowIndex < 0 || rowIndex >= _procedureGrid.Rows.Count) return;
            DataGridViewRow row = _procedureGrid.Rows[rowIndex];
            _procedureGrid.ClearSelection();
            row.Selected = true;
            // A row without a GuidedProcedureUiRow tag is still selected, but nothing is loaded or
            // previewed for it.
            GuidedProcedureUiRow plan = row.Tag as GuidedProcedureUiRow;
            if (plan == null) return;
            LoadInlineGuidedProcedure(plan);
            // The step count is read after the plan has been loaded. The total is at least 1, so
            // an empty step list still reads "Step 1 of 1".
            SetGuidedProcedurePreview(plan.Name, BuildGuidedProcedurePreviewText(plan), "Step 1 of " + Math.Max(1, _activeProcedureSteps.Count));
        }

        private List<string> BuildInlineGuidedProcedureSteps(GuidedProcedureUiRow plan)
        {
            // The plan's own steps are copied into a new list, so the active list and the plan's
            // list are separate objects.
            if (plan != null && plan.Steps != null && plan.Steps.Count > 0) return new List<string>(plan.Steps);
            // A plan with no steps, or a null plan, gets the standard steps for the current ECU.
            // "Procedure" is used as the name when there is no plan.
            return BuildStandardProcedureSteps(CurrentEcuTitle(), plan == null ? "Procedure" : plan.Name);
        }

        /// <summary>
        /// Rebuilds the step grid with 1-based numbers in the first column.
        /// RefreshProcedureGuideControls later rewrites that column to add checkmarks.
        /// </summary>
        private void RefreshProcedureStepsGrid()
        {
            if (_procedureStepsGrid == null) return;
            _procedureStepsGrid.Rows.Clear();
            for (int i = 0; i < _activeProcedureSteps.Count; i++)
            {
                _procedureStepsGrid.Rows.Add((i + 1).ToString(), _activeProcedureSteps[i]);
            }
        }

        /// <summary>
        /// Enables Back/Next/Run Step/Finish/Cancel from the selection and progress, marks completed
        /// steps and highlights the active one. Every control may be null.
        /// </summary>
        private void RefreshProcedureGuideControls()
        {
            // A null step list counts as zero steps. That makes the procedure inactive and
            // disables every guide button below.
            int total = _activeProcedureSteps == null ? 0 : _activeProcedureSteps.Count;
            bool active = _selectedGuidedProcedure != null && total > 0;
            if (active)
                _activeProcedureStepIndex = Math.Max(0, Math.Min(total - 1, _activeProcedureStepIndex));
            // Open means steps can still be moved through or run. Once the last step has run, only
            // Finish and Cancel stay usable.
            bool open = active && !_activeProcedureLastStepExecuted;

            if (_procedureBackButton != null) _procedureBackButton.Enabled = open && _activeProcedureStepIndex > 0;
            // Next is disabled on the last step, and Back is disabled on the first.
            if (_procedureNextButton != null) _procedureNextButton.Enabled = open && _activeProcedureStepIndex < total - 1;
            if (_procedureRunStepButton != null) _procedureRunStepButton.Enabled = open;
            if (_procedureFinishButton != null) _procedureFinishButton.Enabled = active && _activeProcedureLastStepExecuted;
            if (_procedureCancelButton != null) _procedureCancelButton.Enabled = active;

            if (_procedureStepsGrid != null)
            {
                for (int i = 0; i < _procedureStepsGrid.Rows.Count; i++)
                {
                    DataGridViewRow row = _procedureStepsGrid.Rows[i];
                    bool done = _completedProcedureStepIndexes.Contains(i);
                    // The number cell is rewritten on every refresh, so a step that drops out of
                    // the completed set also loses its checkmark.
                    row.Cells[0].Value = done ? (i + 1).ToString() + " \u2713" : (i + 1).ToString();
                    row.DefaultCellStyle.ForeColor = done ? Color.ForestGreen : Dm(Color.Black, DarkText);
                    // Only the active step stays selected. With no active procedure, every row is
                    // deselected.
                    row.Selected = active && i == _activeProcedureStepIndex;
                }
            }

            if (_procedureGuideContextLabel != null)
            {
                _procedureGuideContextLabel.Text = active
                    ? "Step " + (_activeProcedureStepIndex + 1) + " of " + total + (_activeProcedureLastStepExecuted ? " - last step completed" : string.Empty)
                    : string.Empty;
            }
        }

        private void MoveInlineProcedureStep(int delta)
        {
            // Like the step-grid click, moving is ignored once the last step has run.
            if (_activeProcedureLastStepExecuted || _activeProcedureSteps.Count == 0) return;
            // Any delta is clamped to the list. Example: index 0 with delta -1 stays 0; index 3
            // with delta +5 on a 5-step list becomes 4.
            _activeProcedureStepIndex = Math.Max(0, Math.Min(_activeProcedureSteps.Count - 1, _activeProcedureStepIndex + delta));
            RefreshProcedureGuideControls();
        }

        private void StartSelectedGuidedProcedure()
        {
            GuidedProcedureUiRow plan = _selectedGuidedProcedure;
            if (plan == null || _activeProcedureSteps.Count == 0)
            {
                SetStatus(TranslateUiRuntimeText("Select an ECU-specific procedure"));
                return;
            }
            // The catalogue connection is checked before any access gate, so an unconnected
            // operator is stopped before any unlock dialog appears.
            if (!EnsureCatalogueConnectedForMainDiagnostics("Procedure")) return;
            // Once the last step has run, Run Step does nothing until Finish or Cancel reloads the
            // procedure.
            if (_activeProcedureLastStepExecuted)
            {
                SetStatus("Last guided procedure step completed. Press Finish or Cancel.");
                return;
            }
            // Same gate as the Coding Assistant rows: without PRO access a restricted procedure
            // needs the 24-hour pass, any other procedure gets the PRO unlock request.
            if (!HasProgrammingCodingProAccess())
            {
                if (!IsRestrictedWorkshopProcedure(plan))
                {
                    ShowProcedureUnlockRequest(plan.Name);
                    SetStatus("Procedure requires PRO Full Access: " + plan.Name);
                    AppendLog("Guided procedure blocked - PRO Full Access required: " + plan.Name);
                    return;
                }
                bool cluster = IsInstrumentClusterReplacementProcedure(plan);
                // The pass title is chosen in this order: cluster replacement first, then odometer
                // zero, and otherwise sensitive write. The persistent flag below is set only for
                // odometer-zero procedures that are not also cluster procedures.
                string lockTitle = cluster ? "24-Hour Workshop Pass - Cluster" : (IsOdometerZeroRestrictedWorkshopProcedure(plan) ? "24-Hour Workshop Pass" : "24-Hour Workshop Pass - Sensitive Write");
                if (!EnsureRestrictedWorkshopUnlock(plan, !cluster && IsOdometerZeroRestrictedWorkshopProcedure(plan), lockTitle))
                {
                    SetStatus("Workshop Access required (PRO or 24-hour pass): " + plan.Name);
                    AppendLog("Workshop Access blocked - PRO Full Access or 24-Hour Workshop Pass required: " + plan.Name);
                    return;
                }
            }
            // Accepting the safety warning once covers every later step of this run. Declining
            // leaves the flag false, so the warning is shown again on the next attempt.
            if (!_activeProcedureWarningAccepted)
            {
                if (!ShowProcedureSafetyAndPrecheck(plan)) return;
                _activeProcedureWarningAccepted = true;
            }
            // This relies on the index being in range, which RefreshProcedureGuideControls and
            // MoveInlineProcedureStep keep clamped.
            int index = _activeProcedureStepIndex;
            int total = _activeProcedureSteps.Count;
            string step = _activeProcedureSteps[index];
            if (!ShowGuidedProcedureStepConfirmation(plan, step, index + 1, total))
            {
                SetStatus("Procedure step cancelled.");
                AppendLog("Guided procedure step cancelled " + (index + 1) + "/" + total + ": " + plan.Name);
                return;
            }
            // Only a confirmed step reaches execution. index + 1 and total form the 1-based
            // counter shown to the operator.
            ExecuteGuidedProcedureStep(plan, step, index + 1, total);
        }

        private void FinishInlineGuidedProcedure()
        {
            EndInlineGuidedProcedure(true);
        }

        private void CancelInlineGuidedProcedure()
        {
            EndInlineGuidedProcedure(false);
        }

        /// <summary>
        /// Logs and records the end of the inline procedure, then reloads the same procedure so
        /// its progress, warning flag, last-step flag and restore path start over.
        /// </summary>
        private void EndInlineGuidedProcedure(bool finished)
        {
            GuidedProcedureUiRow plan = _selectedGuidedProcedure;
            if (plan == null) return;
            // Progress is computed before the reload, which starts it over. Example: "2/5 step(s)
            // completed".
            string progress = _completedProcedureStepIndexes.Count + "/" + _activeProcedureSteps.Count + " step(s) completed";
            AppendLog("Live guided procedure " + (finished ? "finished: " : "cancelled: ") + plan.Name + " (" + progress + ").");
            // Finish and Cancel use the same path; only the log wording and the boolean flag
            // passed here differ.
            RecordLocalExecutionReportEvent("Procedure", plan.Name, (finished ? "Finished, " : "Cancelled, ") + progress, finished);
            SetStatus((finished ? "Procedure finished: " : "Procedure cancelled: ") + plan.Name);
            // The restore path is cleared so it is not carried into the next run of the reloaded
            // procedure.
            _selectedProcedureRestorePath = string.Empty;
            LoadInlineGuidedProcedure(plan);
        }

        private string TranslateProcedurePromptText(ProcedurePromptDef prompt)
        {
            // Whitespace-only prompt text is returned as cleaned, without any translation attempt.
            string clean = CleanText(prompt == null ? null : prompt.text).Trim();
            if (string.IsNullOrWhiteSpace(clean)) return clean;
            string translated = TranslateEcuPromptText(clean);
            return string.IsNullOrWhiteSpace(translated) ? clean : translated;
        }

        /// <summary>
        /// ECU prompt text is first made canonical English, then put into the UI language.
        /// </summary>
        private string TranslateEcuPromptText(string text)
        {
            string clean = CleanText(text).Trim();
            if (string.IsNullOrWhiteSpace(clean)) return clean;
            string english = ManualFunctionTranslation(clean, "ing");
            // Each stage falls back to its input when blank. With no English mapping the cleaned
            // text is translated directly, and a blank UI translation returns the cleaned text.
            string translated = CleanText(TranslateUiRuntimeText(string.IsNullOrWhiteSpace(english) ? clean : english)).Trim();
            return string.IsNullOrWhiteSpace(translated) ? clean : translated;
        }

        /// <summary>
        /// ECU screen prompts arrive as upper-case screen text with printf placeholders. They are
        /// shown as a sentence without placeholders. Blank input gives the cleaned prompt text.
        /// </summary>
        private string MakeProcedurePromptBeginnerFriendly(string translated, ProcedurePromptDef prompt, SafeFunctionPlan plan)
        {
            string friendly = CleanText(translated).Trim();
            if (string.IsNullOrWhiteSpace(friendly)) friendly = CleanText(prompt == null ? null : prompt.text).Trim();
            // Removes printf-style placeholders such as %d, %5.1f or %x. Example: "ODOMETER %6d
            // KM" becomes "ODOMETER  KM", and the next line collapses the double space.
            friendly = System.Text.RegularExpressions.Regex.Replace(friendly, @"%[0-9.]*[dsfx]", string.Empty);
            friendly = System.Text.RegularExpressions.Regex.Replace(friendly, @"\s+", " ").Trim();
            // Only all-capital text longer than 3 characters and containing a letter is recased to
            // sentence case, e.g. "ODOMETER KM" becomes "Odometer km". Short codes such as "OK"
            // and mixed-case text are left unchanged.
            if (friendly.Length > 3 && friendly.Any(char.IsLetter) && friendly == friendly.ToUpperInvariant())
                friendly = friendly.Substring(0, 1) + friendly.Substring(1).ToLowerInvariant();
            return friendly;
        }

        private string BuildProcedurePromptBody(SafeFunctionPlan plan, ProcedurePromptDef prompt, string translated, string sourceText, int index, int total)
        {
            string typeTitle = TextFunctionTypeTitle(plan);
            string functionName = CleanText(plan == null ? string.Empty : plan.Name).Trim();
            string source = CleanText(sourceText).Trim();
            // The layout is: "<type>: <name>", then the step counter with the prompt kind, a blank
            // line, the translated text (or the source when blank), and optionally the source
            // prompt and the choice instruction. The name line is omitted when the plan has no
            // name.
            List<string> lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(functionName))
                lines.Add(typeTitle + ": " + functionName);
            lines.Add(TextProcedureStepCounter(index, total) + " " + TextProcedureKindLabel(prompt == null ? string.Empty : prompt.kind));
            lines.Add(string.Empty);
            lines.Add(!string.IsNullOrWhiteSpace(translated) ? translated : source);
            // The ECU's own wording is shown too when the translation changed it.
            if (!string.IsNullOrWhiteSpace(source) && Normalize(source) != Normalize(translated))
            {
                lines.Add(string.Empty);
                lines.Add(TextSourcePromptLabel() + ": " + source);
            }
            if (prompt != null && prompt.choices != null && prompt.choices.Count > 0)
            {
                lines.Add(string.Empty);
                lines.Add(TextEcuChoiceInstruction());
            }
            // Lines are joined with the platform newline, so the guided dialogs' line count and
            // wrapping match what is displayed.
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Cleans and dedupes the choices, translates each for display and maps the display text
        /// back to the raw backend value.
        /// </summary>
        private List<string> BuildProcedureChoiceDisplayList(List<string> choices, Dictionary<string, string> displayToValue)
        {
            List<string> labels = new List<string>();
            foreach (string value in CleanProcedureChoiceList(choices))
            {
                string display = TranslateEcuPromptText(value);
                if (string.IsNullOrWhiteSpace(display)) display = value;
                // Display labels must be unique because they key the map back to raw values. When
                // two raw choices translate to the same label, the first is kept and the later one
                // is dropped.
                if (displayToValue.ContainsKey(display)) continue;
                displayToValue[display] = value;
                labels.Add(display);
            }
            return labels;
        }

        private bool PromptContainsEcuPageMenu(List<string> choices)
        {
            // A null list gives false. Any single CHANGE, SAVE or EXIT option is enough to make
            // the result true.
            return choices != null && choices.Any(c => IsProcedureChangeMenuOption(c) || IsProcedureSaveMenuOption(c) || IsProcedureExitMenuOption(c));
        }

        /// <summary>
        /// Runs an ECU page menu until EXIT (true, exitMenuAccepted set) or Cancel (false). CHANGE
        /// opens the value editor and sends the edit, SAVE is confirmed and may ask for the ECU's
        /// own save confirmation, other options are confirmed, recorded and, when they are real
        /// answers, sent.
        /// </summary>
        private bool RunEcuPageMenuChoices(string title, string body, List<string> labels, Dictionary<string, string> map, SafeFunctionPlan plan, DataGridViewRow row, ProcedurePromptDef prompt, out bool exitMenuAccepted)
        {
            exitMenuAccepted = false;
            while (true)
            {
                string selected;
                // Cancel ends the whole menu with false. A blank selection counts as done but does
                // not set the EXIT flag.
                if (!ShowChoiceContinueCancelDialog(title, body, labels, out selected)) return false;
                if (string.IsNullOrWhiteSpace(selected)) return true;
                // A label that is missing from the map is used as the raw value as it stands.
                string value = map.ContainsKey(selected) ? map[selected] : selected;
                if (IsProcedureExitMenuOption(value))
                {
                    RecordProcedureCommandSelection(plan, row, selected, value, false);
                    exitMenuAccepted = true;
                    return true;
                }
                if (IsProcedureChangeMenuOption(value))
                {
                    string fields;
                    string edits;
                    // A cancelled edit returns to the menu.
                    if (!ShowEcuPageEditValueDialog(title, prompt, out fields, out edits)) continue;
                    RecordProcedureCommandSelection(plan, row, fields, edits, false);
                    // The edit is recorded and sent, then the menu is shown again, so several
                    // values can be changed before EXIT.
                    ExecuteProcedureSelectionTxRx(plan, row, fields, edits, "ecu-page-change");
                    continue;
                }
                // A declined confirmation cancels the procedure, not just this one option.
                if (!ConfirmAndRecordMenuCommandIfNeeded(plan, row, prompt, selected, value)) return false;
                if (IsProcedureSaveMenuOption(value))
                {
                    // After SAVE and any save confirmation, the menu is shown again, so the
                    // operator still has to choose EXIT to leave.
                    if (!PromptSaveConfirmationIfEcuPageAsks(plan, row, prompt)) return false;
                    continue;
                }
                // Menu tokens and save-confirmation tokens are only recorded. Any other answer is
                // also sent to the ECU before the menu repeats.
                if (!IsProcedureMenuOptionToken(value) && !IsProcedureSaveConfirmationToken(value))
                    ExecuteProcedureSelectionTxRx(plan, row, selected, value, "ecu-page-menu");
            }
        }

        /// <summary>
        /// Menu options that change the ECU (all menu tokens except EXIT and CHANGE, and save
        /// confirmations) are confirmed first. The selection is then recorded; false cancels the
        /// procedure.
        /// </summary>
        private bool ConfirmAndRecordMenuCommandIfNeeded(SafeFunctionPlan plan, DataGridViewRow row, ProcedurePromptDef prompt, string display, string actionValue)
        {
            bool changesEcu = (IsProcedureMenuOptionToken(actionValue) || IsProcedureSaveConfirmationToken(actionValue))
                && !IsProcedureExitMenuOption(actionValue) && !IsProcedureChangeMenuOption(actionValue);
            if (changesEcu)
            {
                string message = TextFunctionTypeTitle(plan) + ": " + (plan == null ? string.Empty : plan.Name ?? string.Empty) + Environment.NewLine + Environment.NewLine +
                    TextProcedureCommandLabel() + " " + display;
                // Declining logs the command and returns false without recording the selection.
                if (!ShowContinueCancelDialog(TextProcedurePromptTitle(plan), message))
                {
                    AppendLog("Procedure menu command declined: " + display);
                    return false;
                }
            }
            // Options that do not change the ECU are recorded without any dialog.
            RecordProcedureCommandSelection(plan, row, display, actionValue, false);
            return true;
        }

        private bool PromptSaveConfirmationIfEcuPageAsks(SafeFunctionPlan plan, DataGridViewRow row, ProcedurePromptDef prompt)
        {
            List<string> confirmations = ProcedureSaveConfirmationsFromPrompt(prompt);
            // When the prompt offers no save confirmations, SAVE needs nothing further.
            if (confirmations.Count == 0) return true;
            string selected;
            if (!ShowChoiceContinueCancelDialog(TextProcedurePromptTitle(plan), TranslateProcedurePromptText(prompt), confirmations, out selected)) return false;
            // A blank pick counts as done and sends nothing.
            if (string.IsNullOrWhiteSpace(selected)) return true;
            RecordProcedureCommandSelection(plan, row, selected, selected, false);
            // The confirmation text is both shown and sent, because no display-to-value map exists
            // for these choices.
            ExecuteProcedureSelectionTxRx(plan, row, selected, selected, "save-confirmation");
            return true;
        }

        /// <summary>
        /// The sent flag only adds " / sent" to the log. Every call above passes false.
        /// </summary>
        private void RecordProcedureCommandSelection(SafeFunctionPlan plan, DataGridViewRow row, string display, string value, bool sent)
        {
            string name = plan == null ? string.Empty : (plan.Name ?? string.Empty);
            string shown = CleanText(display).Trim();
            string raw = CleanText(value).Trim();
            // The raw value is appended in brackets only when it differs from the display text,
            // ignoring case. Example: "Save" with "SAVE" logs "Save", while "Store" with "SAVE"
            // logs "Store (SAVE)".
            string detail = shown + (raw.Length > 0 && !string.Equals(raw, shown, StringComparison.OrdinalIgnoreCase) ? " (" + raw + ")" : string.Empty);
            AppendLog("Procedure command selected: " + name + " / " + detail + (sent ? " / sent" : string.Empty));
            // last_action holds a local HH:mm:ss stamp and the shown text, not the raw value.
            AddInfoRow("last_action", DateTime.Now.ToString("HH:mm:ss") + "  " + TextFunctionTypeTitle(plan) + " / " + name + " / " + shown);
            RecordExecutionReportEvent("Procedure", name, "-", "-", true, "Operator selection: " + detail);
        }

        /// <summary>
        /// Sends the chosen answer: a simulation line, or the safe-function request carrying the
        /// selection to the backend.
        /// </summary>
        private void ExecuteProcedureSelectionTxRx(SafeFunctionPlan plan, DataGridViewRow row, string display, string value, string source)
        {
            string command = CleanText(value).Trim();
            // The raw value is preferred. The display text is used only when the value is blank,
            // and nothing is sent when both are blank.
            if (string.IsNullOrWhiteSpace(command)) command = CleanText(display).Trim();
            if (string.IsNullOrWhiteSpace(command)) return;

            // In simulation no backend request is built. The command reaches the simulator only
            // when simulate mode is on and its bridge is running, but it is logged either way.
            if (IsSimulationMode())
            {
                if (_wsdc32SimulateMode && IsWsdc32BridgeRunning())
                    SendWsdc32SimulateCommand("COMMAND " + command);
                AppendLog("Simulation procedure selection sent (" + source + "): " + command + " (no real ECU/VCI traffic).");
                return;
            }

            try
            {
                Dictionary<string, object> req = BuildSafeFunctionBackendRequest(plan);
                req["procedureCommandSelection"] = command;
                req["procedureSelectionSource"] = source ?? string.Empty;
                // The fallback probe is requested only when the plan has no verified TX/RX frame
                // for a backend forward.
                req["backendForwardFallbackProbe"] = !HasVerifiedTxRxFrameForBackendForward(plan);
                AppendLog("Procedure selection execute (" + source + "): " + (plan == null ? string.Empty : plan.Name ?? string.Empty) + " / selection=" + command);
                // KWP71 commands go through the actuator entry point. All others, including a null
                // plan, use the safe-function entry point.
                string result = (plan != null && plan.IsKwp71Command)
                    ? Backend.RunActuatorKwp71(_json.Serialize(req))
                    : Backend.RunSafeFunction(_json.Serialize(req));
                AppendLog("Procedure selection result: " + result);
                AppendCommandExecutionTraceFromBackend(plan, result);
            }
            catch (Exception ex)
            {
                // Send failures are logged and swallowed, so the caller's menu loop carries on as
                // if the answer had been sent.
                AppendLog("Procedure selection send exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the operator prompt a backend result carries under "operatorPrompt". No prompt
        /// gives true; false means the operator cancelled.
        /// </summary>
        private bool ShowTranslatedEcuPromptFromBackendResult(string backendResult, SafeFunctionPlan plan)
        {
            string raw = CleanText(JsonString(backendResult, "operatorPrompt")).Trim();
            if (string.IsNullOrWhiteSpace(raw)) return true;
            string translated = TranslateEcuPromptText(raw);
            AppendLog("ECU operator prompt: " + raw);
            string body = TextEcuPromptIntro() + Environment.NewLine + Environment.NewLine + translated;
            // The raw ECU text is repeated only when translation changed it beyond what Normalize
            // ignores.
            if (Normalize(raw) != Normalize(translated))
                body += Environment.NewLine + Environment.NewLine + TextSourcePromptLabel() + ": " + raw;
            // plan.Cycle selects the title variant, and a null plan counts as false.
            return ShowContinueCancelDialog(TextEcuPromptTitle(plan != null && plan.Cycle), body);
        }

        /// <summary>
        /// The editable fields of an ECU page; a bare prompt such as "Odometer (km)" is itself the
        /// one field.
        /// </summary>
        private List<string> AllEcuPageValuesFromPrompt(ProcedurePromptDef prompt)
        {
            List<string> fields = EditableEcuPageValuesFromPrompt(prompt);
            string text = CleanText(prompt == null ? null : prompt.text).Trim();
            // Whitespace-only prompt text adds no field, so the returned list can be empty.
            if (fields.Count == 0 && !string.IsNullOrWhiteSpace(text)) fields.Add(text);
            return fields;
        }

        /// <summary>
        /// The current live value of a field from the parameter grid, else from the ECU info grid;
        /// an empty string when absent.
        /// </summary>
        private string LookupCurrentEcuValueForDisplayField(string field)
        {
            // Field names are compared after Normalize on both sides, so formatting differences
            // between the prompt and the grid label do not prevent a match.
            string key = Normalize(field);
            if (string.IsNullOrWhiteSpace(key)) return string.Empty;
            // The parameter grid is searched first, so its value wins when both grids list the
            // same field.
            foreach (DataGridView grid in new[] { _paramGrid, _infoGrid })
            {
                // Grids with fewer than two columns are skipped, because the value is read from
                // column 1.
                if (grid == null || grid.Columns.Count < 2) continue;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    // The new-row placeholder of an editable grid is skipped.
                    if (row == null || row.IsNewRow) continue;
                    if (Normalize(Convert.ToString(row.Cells[0].Value)) != key) continue;
                    return CleanText(Convert.ToString(row.Cells[1].Value)).Trim();
                }
            }
            return string.Empty;
        }

        private static bool IsRestrictedWorkshopProcedure(GuidedProcedureUiRow plan)
        {
            // These four procedure kinds count as restricted. Any other procedure needs PRO access
            // instead of the pass.
            return IsManualOdometerEditRestrictedWorkshopProcedure(plan) || IsVinEditWriteRestrictedWorkshopProcedure(plan) ||
                   IsOdometerZeroRestrictedWorkshopProcedure(plan) || IsInstrumentClusterReplacementProcedure(plan);
        }

        private static bool IsOdometerZeroRestrictedWorkshopProcedure(GuidedProcedureUiRow plan)
        {
            // Matches case-insensitively on the name. A null plan or null name never matches.
            string name = plan == null ? string.Empty : (plan.Name ?? string.Empty).ToLowerInvariant();
            return name.Contains("odometer zero");
        }

        /// <summary>
        /// True only while a pass for the current model/ECU scope is active. Otherwise the pass
        /// dialog is shown; this program holds no way to verify an owner response, so every
        /// response entered there is refused with a message.
        /// </summary>
        private bool EnsureRestrictedWorkshopUnlock(GuidedProcedureUiRow plan, bool persistentNeeded, string lockTitle)
        {
            string scope = CurrentRestrictedWorkshopModelEcuScope();
            // A pass counts only within this session, before its UTC expiry, and for the same
            // model/ECU scope, so switching to another ECU asks again.
            if (_restrictedWorkshopUnlockedForSession && DateTime.UtcNow < _restrictedWorkshopUnlockExpiresUtc &&
                string.Equals(_restrictedWorkshopUnlockedModelEcuScope, scope, StringComparison.OrdinalIgnoreCase))
                return true;

            string title = string.IsNullOrWhiteSpace(lockTitle) ? "24-Hour Workshop Pass" : lockTitle;
            // One challenge per session, so a saved request still matches when its response comes back.
            if (string.IsNullOrWhiteSpace(_restrictedWorkshopLastChallenge))
                _restrictedWorkshopLastChallenge = FormatRestrictedWorkshopOwnerResponse(Guid.NewGuid().ToString("N"));
            AppendLog("24-Hour Workshop Pass requested" + (persistentNeeded ? " (persistent)" : string.Empty) + ": " + (plan == null ? string.Empty : plan.Name) + " / " + scope + " / challenge " + _restrictedWorkshopLastChallenge);

            string response;
            if (!ShowRestrictedWorkshopUnlockDialog(plan, _restrictedWorkshopLastChallenge, title, out response))
            {
                AppendLog("24-Hour Workshop Pass cancelled: " + (plan == null ? string.Empty : plan.Name));
                return false;
            }
            // Input that does not parse into the owner-response format ends with its own message
            // and leaves the function locked.
            string code = ExtractRestrictedWorkshopOwnerResponse(response);
            if (string.IsNullOrWhiteSpace(code))
            {
                ShowGuidedOkDialog(title, "No valid owner response was entered (format XXXXXX-XXXXXX). The workshop function stays locked.");
                return false;
            }
            AppendLog("24-Hour Workshop Pass response refused - it cannot be verified: " + code + " / " + scope);
            ShowGuidedOkDialog(title, "The owner response " + code + " could not be verified for challenge " + _restrictedWorkshopLastChallenge + " (" + scope + ")." + Environment.NewLine + "The workshop function stays locked.");
            return false;
        }
    }
}
