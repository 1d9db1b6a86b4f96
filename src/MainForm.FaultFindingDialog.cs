/*
 * Builds and runs a modal, step-by-step fault finding dialog for one fault. It shows a checklist
 * grid of steps, a lower grid that switches between imported actions/cycles, live parameters and a
 * one-row manual result, and a read-only guide pane on the right. All navigation funnels into one
 * refresh delegate, which clamps the active step index, rewrites the guide text, syncs the grid
 * selection, enables the step-specific buttons and decides what the lower grid shows. The handlers
 * share state through one-element arrays captured by the delegates: the active index, the
 * lower-grid mode and the last progress key. Answers are written both to the FaultFindingStep
 * objects and to the checklist's Result column.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns silently when fault is null or BuildFaultFindingSteps yields a null or empty
        /// list. Every handler below indexes steps[activeIndex[0]] without a count check, so it
        /// relies on that list holding at least one step.
        /// </summary>
        private void ShowFaultFindingDialog(FaultDef fault)
        {
            if (fault == null)
            {
                return;
            }

            List<FaultFindingStep> steps = BuildFaultFindingSteps(fault);
            if (steps == null || steps.Count == 0)
            {
                return;
            }

            // The displayed code falls back from fault.code to fault.id to fault.address, so a
            // fault with only an address still gets a label. The same string is reused in log and
            // status messages.
            string code = FormatValue(fault.code != null ? fault.code : fault.id != null ? fault.id : fault.address);
            // Every control is created in a using block, so all of them are disposed when
            // ShowDialog returns and the block exits. The event handlers attached below cannot
            // fire after that.
            using (Form dlg = new Form())
            using (TableLayoutPanel root = new TableLayoutPanel())
            using (Panel titleBar = new Panel())
            using (PictureBox titleIcon = new PictureBox())
            using (Label titleLabel = new Label())
            using (Label faultLabel = new Label())
            using (SplitContainer split = new SplitContainer())
            using (TableLayoutPanel leftLayout = new TableLayoutPanel())
            using (GroupBox stepsBox = new GroupBox())
            using (DataGridView stepGrid = MakeGrid(new string[] { "No", ManualFunctionTranslation("Fault Finding Step", SelectedDisplayLanguageCode()), ManualFunctionTranslation("Action", SelectedDisplayLanguageCode()), ManualFunctionTranslation("Result", SelectedDisplayLanguageCode()) }))
            using (GroupBox importedActionsGroup = new GroupBox())
            using (DataGridView importedActionsGrid = MakeGrid(new string[] { TextTypeColumnTitle(), ManualFunctionTranslation("Name", SelectedDisplayLanguageCode()), ManualFunctionTranslation("License", SelectedDisplayLanguageCode()), ManualFunctionTranslation("Run", SelectedDisplayLanguageCode()) }))
            using (GroupBox detailsBox = new GroupBox())
            using (RichTextBox detailsText = new RichTextBox())
            using (FlowLayoutPanel buttons = new FlowLayoutPanel())
            using (Button showLiveButton = MakeActionButton(ManualFunctionTranslation("Show Live", SelectedDisplayLanguageCode()), 130))
            using (Button importActionsButton = MakeActionButton(ManualFunctionTranslation("Import Actions", SelectedDisplayLanguageCode()), 140))
            using (Button clearReReadButton = MakeActionButton(ManualFunctionTranslation("Clear + Re-read", SelectedDisplayLanguageCode()), 145))
            using (Button okButton = MakeActionButton(ManualFunctionTranslation("Confirm OK", SelectedDisplayLanguageCode()), 125))
            using (Button ngButton = MakeActionButton(ManualFunctionTranslation("Not OK", SelectedDisplayLanguageCode()), 105))
            using (Button nextButton = MakeActionButton(ManualFunctionTranslation("Next", SelectedDisplayLanguageCode()), 90))
            using (Button closeButton = MakeActionButton(ManualFunctionTranslation("Close", SelectedDisplayLanguageCode()), 90))
            {
                dlg.Text = TextFaultFindingTitle();
                // Copying the main window icon is best effort; any exception leaves the form's
                // default icon.
                try { dlg.Icon = this.Icon; } catch { }
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.FormBorderStyle = FormBorderStyle.Sizable;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = true;
                dlg.ClientSize = new Size(1500, 860);
                dlg.MinimumSize = new Size(1280, 740);
                dlg.BackColor = Dm(Color.White, DarkBase);
                // The dark theme is applied to the still-empty form, before any child control is
                // added; failures are ignored.
                if (_darkModeEnabled) { try { ApplyDarkTheme(dlg); } catch { } }

                root.Dock = DockStyle.Fill;
                // There are four rows: a 58 px title bar, a 38 px fault summary line, the split
                // area that takes all remaining height, and a 58 px button bar.
                root.RowCount = 4;
                root.ColumnCount = 1;
                root.Padding = new Padding(14);
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
                dlg.Controls.Add(root);

                titleBar.Dock = DockStyle.Fill;
                titleBar.Padding = new Padding(0);
                titleIcon.Dock = DockStyle.Left;
                titleIcon.Width = 52;
                titleIcon.SizeMode = PictureBoxSizeMode.CenterImage;
                try { if (this.Icon != null) { titleIcon.Image = this.Icon.ToBitmap(); } } catch { }
                titleLabel.Text = TextFaultFindingTitle();
                titleLabel.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
                titleLabel.Dock = DockStyle.Fill;
                titleLabel.TextAlign = ContentAlignment.MiddleLeft;
                titleLabel.Padding = new Padding(10, 0, 0, 0);
                titleBar.Controls.Add(titleLabel);
                // The label is added before the icon. WinForms docks the last-added control first,
                // so the icon claims the left 52 px and the label fills what is left.
                titleBar.Controls.Add(titleIcon);
                root.Controls.Add(titleBar, 0, 0);

                string description = FaultDescriptionForLanguage(fault);
                // The summary joins the ECU title, the code label and the code, plus the
                // description only when it is not blank, using "  |  " separators. A fault without
                // a description therefore ends right after the code.
                faultLabel.Text = CurrentEcuTitle() + "  |  " + TextFaultCodeLabel() + " " + code + (!string.IsNullOrWhiteSpace(description) ? "  |  " + description : "");
                faultLabel.Dock = DockStyle.Fill;
                faultLabel.TextAlign = ContentAlignment.MiddleLeft;
                faultLabel.ForeColor = Color.DimGray;
                faultLabel.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
                root.Controls.Add(faultLabel, 0, 1);

                split.Dock = DockStyle.Fill;
                split.Orientation = Orientation.Vertical;
                split.FixedPanel = FixedPanel.None;
                // The minimum sizes start at 25 so the SplitContainer accepts any width before the
                // form is laid out. The Shown handler raises them once the real width is known.
                split.Panel1MinSize = 25;
                split.Panel2MinSize = 25;
                split.SplitterWidth = 8;
                split.Panel1.Padding = new Padding(0, 0, 8, 0);
                split.Panel2.Padding = new Padding(8, 0, 0, 0);
                root.Controls.Add(split, 0, 2);

                leftLayout.Dock = DockStyle.Fill;
                leftLayout.RowCount = 2;
                leftLayout.ColumnCount = 1;
                leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 43f));
                leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 57f));
                split.Panel1.Controls.Add(leftLayout);

                stepsBox.Text = ManualFunctionTranslation("Fault Finding checklist", SelectedDisplayLanguageCode());
                stepsBox.Dock = DockStyle.Fill;
                stepsBox.Padding = new Padding(8);
                stepsBox.Margin = new Padding(0, 0, 0, 8);
                stepsBox.Controls.Add(stepGrid);
                leftLayout.Controls.Add(stepsBox, 0, 0);
                // Columns are addressed by index in the order given to MakeGrid: 0 No, 1 Step, 2
                // Action, 3 Result. No and Action are fixed width, while Step and Result share the
                // remaining space and Result never shrinks below 190 px.
                stepGrid.Columns[0].Width = 48;
                stepGrid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                stepGrid.Columns[2].Width = 135;
                stepGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                stepGrid.Columns[3].Width = 190;
                stepGrid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                stepGrid.Columns[3].MinimumWidth = 190;
                stepGrid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                stepGrid.RowTemplate.Height = 32;
                stepGrid.MultiSelect = false;

                // Row i gets the number i+1 and the translated step texts. Because rows are added
                // in list order, a grid row index equals the step index, which the
                // SelectionChanged handler and every Cells[3] write rely on.
                for (int i = 0; i < steps.Count; i++)
                {
                    int addedRow = stepGrid.Rows.Add((i + 1).ToString(), TranslateFaultFindingJapaneseInline(steps[i].Title), TranslateFaultFindingJapaneseInline(steps[i].Action), TranslateFaultFindingJapaneseInline(steps[i].Result));
                    if (addedRow >= 0 && addedRow < stepGrid.Rows.Count)
                    {
                        // The row Tag keeps the untranslated FaultFindingStep object alongside the
                        // translated display text.
                        stepGrid.Rows[addedRow].Tag = steps[i];
                    }
                }

                importedActionsGroup.Text = TranslateUiRuntimeText("Imported Actions / Cycles for this fault");
                importedActionsGroup.Dock = DockStyle.Fill;
                importedActionsGroup.Padding = new Padding(8);
                importedActionsGroup.Margin = new Padding(0);
                importedActionsGroup.Controls.Add(importedActionsGrid);
                leftLayout.Controls.Add(importedActionsGroup, 0, 1);
                // Columns 0, 2 and 3 (type, License, Run) are fixed width and the Name column
                // fills the rest. These settings apply to the initial column set only, since other
                // loaders may replace the columns.
                importedActionsGrid.Columns[0].Width = 85;
                importedActionsGrid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                importedActionsGrid.Columns[2].Width = 170;
                importedActionsGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                importedActionsGrid.Columns[3].Width = 76;
                importedActionsGrid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                importedActionsGrid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                importedActionsGrid.MultiSelect = false;
                MakeRunColumnButtonLike(importedActionsGrid);
                // This placeholder row, with empty License and Run cells, stays until refresh or
                // Import Actions replaces the grid contents.
                importedActionsGrid.Rows.Add(TranslateUiRuntimeText("Info"), TranslateUiRuntimeText("Select step 5 or click Import Actions to load matching actuators/cycles here."), "", "");

                detailsBox.Text = ManualFunctionTranslation("Fault Finding Guide", SelectedDisplayLanguageCode());
                detailsBox.Dock = DockStyle.Fill;
                detailsBox.Padding = new Padding(8);
                detailsBox.Controls.Add(detailsText);
                split.Panel2.Controls.Add(detailsBox);
                detailsText.Dock = DockStyle.Fill;
                detailsText.Multiline = true;
                detailsText.ReadOnly = true;
                detailsText.ScrollBars = RichTextBoxScrollBars.Vertical;
                detailsText.WordWrap = true;
                detailsText.Font = new Font("Segoe UI", 9.2f);
                detailsText.BackColor = Dm(Color.White, DarkInput);
                detailsText.BorderStyle = BorderStyle.FixedSingle;
                detailsText.Margin = new Padding(0);
                detailsText.DetectUrls = false;

                buttons.Dock = DockStyle.Fill;
                buttons.FlowDirection = FlowDirection.LeftToRight;
                buttons.WrapContents = false;
                buttons.Padding = new Padding(0, 8, 0, 0);
                ApplyCenteredButtonBarMargins(showLiveButton, importActionsButton, clearReReadButton, okButton, ngButton, nextButton, closeButton);
                buttons.Controls.Add(showLiveButton);
                buttons.Controls.Add(importActionsButton);
                buttons.Controls.Add(clearReReadButton);
                buttons.Controls.Add(okButton);
                buttons.Controls.Add(ngButton);
                buttons.Controls.Add(nextButton);
                buttons.Controls.Add(closeButton);
                root.Controls.Add(buttons, 0, 3);

                // One-element arrays let the anonymous delegates share and mutate the same values.
                // lowerGridMode records what the lower grid currently holds: "actions",
                // "manual:<index>" or "live:<index>". lastProgressKey remembers the step for which
                // progress was last pulsed.
                int[] activeIndex = new int[] { 0 };
                string[] lowerGridMode = new string[] { string.Empty };
                string[] lastProgressKey = new string[] { string.Empty };
                // Loads the actions matching this fault into the lower grid, retitles the group
                // box and marks the mode as "actions". This lets refresh skip reloading while the
                // rows are still there.
                Action importActions = delegate
                {
                    LoadFaultFindingImportedActionsGrid(fault, importedActionsGrid);
                    importedActionsGroup.Text = TranslateUiRuntimeText("Imported Actions / Cycles for this fault - use Run here");
                    lowerGridMode[0] = "actions";
                };
                Action showManualStepBox = delegate
                {
                    // Rebuilds the lower grid as a single row holding the active step's title and
                    // Result; a null step gives empty cells. Tagging the mode with the step index
                    // makes a move to another manual step rebuild the row, while staying on the
                    // same step leaves it untouched.
                    FaultFindingStep activeForTable = steps[activeIndex[0]];
                    ConfigureFaultFindingActionGridColumns(importedActionsGrid);
                    importedActionsGrid.Rows.Clear();
                    importedActionsGroup.Text = ManualFunctionTranslation("Fault Finding step result", SelectedDisplayLanguageCode());
                    importedActionsGrid.Rows.Add(TranslateUiRuntimeText("Step"), activeForTable == null ? "" : TranslateFaultFindingJapaneseInline(activeForTable.Title), activeForTable == null ? "" : TranslateFaultFindingJapaneseInline(activeForTable.Result == null ? "" : activeForTable.Result), "");
                    lowerGridMode[0] = "manual:" + activeIndex[0].ToString();
                };

                Action refresh = delegate
                {
                    // Clamps the index into 0..Count-1. Count is at least 1 because of the early
                    // return at the top.
                    if (activeIndex[0] < 0) { activeIndex[0] = 0; }
                    if (activeIndex[0] >= steps.Count) { activeIndex[0] = steps.Count - 1; }
                    FaultFindingStep active = steps[activeIndex[0]];
                    if (active == null) { return; }

                    // The key combines the index and title. For example, index 2 in a 7-step list
                    // pulses "step 3 / 7" once. A later refresh on the same step, such as after
                    // Not OK, which does not advance, produces the same key and does not pulse
                    // again.
                    string progressKey = activeIndex[0].ToString() + ":" + (active.Title ?? string.Empty);
                    if (!string.Equals(lastProgressKey[0], progressKey, StringComparison.OrdinalIgnoreCase))
                    {
                        lastProgressKey[0] = progressKey;
                        PulseFaultFindingProgress("step " + (activeIndex[0] + 1).ToString() + " / " + steps.Count.ToString());
                    }

                    // The guide text is rebuilt on every refresh with the 1-based step number and
                    // total, so a changed Result shows up immediately.
                    detailsText.Text = BuildFaultFindingDetailsText(fault, active, activeIndex[0] + 1, steps.Count);
                    try
                    {
                        // Moving the caret to the start scrolls each new guide text to its top.
                        // Scroll errors are swallowed.
                        detailsText.SelectionStart = 0;
                        detailsText.SelectionLength = 0;
                        detailsText.ScrollToCaret();
                    }
                    catch { }

                    if (activeIndex[0] >= 0 && activeIndex[0] < stepGrid.Rows.Count)
                    {
                        // Selecting the row in code raises SelectionChanged. That handler finds
                        // the index already equal to activeIndex[0] and does nothing, which
                        // prevents a recursive refresh.
                        stepGrid.ClearSelection();
                        stepGrid.Rows[activeIndex[0]].Selected = true;
                        stepGrid.CurrentCell = stepGrid.Rows[activeIndex[0]].Cells[1];
                    }

                    // Each of the three step buttons is enabled only when the step's Action equals
                    // its keyword, ignoring case. Next is disabled on the last step, while OK and
                    // Not OK are always enabled.
                    showLiveButton.Enabled = string.Equals(active.Action, "SHOW LIVE", StringComparison.OrdinalIgnoreCase);
                    importActionsButton.Enabled = string.Equals(active.Action, "IMPORT ACTIONS", StringComparison.OrdinalIgnoreCase);
                    clearReReadButton.Enabled = string.Equals(active.Action, "CLEAR + RE-READ", StringComparison.OrdinalIgnoreCase);
                    nextButton.Enabled = activeIndex[0] < steps.Count - 1;

                    // A SHOW LIVE step reloads the live parameters on every refresh, with no mode
                    // check. An IMPORT ACTIONS step keeps rows that are already imported. Any
                    // other Action shows the manual result row unless that row is already shown
                    // for this index.
                    if (string.Equals(active.Action, "SHOW LIVE", StringComparison.OrdinalIgnoreCase))
                    {
                        LoadFaultFindingLiveParametersGrid(fault, active, importedActionsGrid);
                        importedActionsGroup.Text = TranslateFaultFindingBlockForUi("Involved Live Parameters for this fault");
                        lowerGridMode[0] = "live:" + activeIndex[0].ToString();
                    }
                    else if (string.Equals(active.Action, "IMPORT ACTIONS", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.Equals(lowerGridMode[0], "actions", StringComparison.OrdinalIgnoreCase))
                        {
                            importActions();
                        }
                    }
                    else
                    {
                        if (!string.Equals(lowerGridMode[0], "manual:" + activeIndex[0].ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            showManualStepBox();
                        }
                    }
                };

                stepGrid.SelectionChanged += delegate
                {
                    // A user selection maps the selected row straight to a step index. Only an
                    // out-of-range index or a repeat of the current index is ignored.
                    if (stepGrid.SelectedRows.Count > 0)
                    {
                        int idx = stepGrid.SelectedRows[0].Index;
                        if (idx >= 0 && idx < steps.Count)
                        {
                            if (idx != activeIndex[0])
                            {
                                activeIndex[0] = idx;
                                refresh();
                            }
                        }
                    }
                };

                importedActionsGrid.CellClick += delegate(object sender, DataGridViewCellEventArgs e)
                {
                    // Header clicks (RowIndex -1) and a grid without columns are ignored.
                    if (e.RowIndex < 0 || importedActionsGrid.Columns.Count == 0)
                    {
                        return;
                    }

                    // Rows tagged with a FaultFindingLiveParamCandidate are live-parameter rows
                    // and are handled fully inside this branch. All other rows fall through to the
                    // Run column check below.
                    FaultFindingLiveParamCandidate candidate = importedActionsGrid.Rows[e.RowIndex].Tag as FaultFindingLiveParamCandidate;
                    if (candidate != null)
                    {
                        try
                        {
                            // With six or more columns, the last three are View, Graph and Show;
                            // with 7 columns that gives 4, 5 and 6. With fewer columns, View and
                            // Graph are -1, so they never match a real click, and only the last
                            // column acts as Show.
                            int viewColumn = importedActionsGrid.Columns.Count >= 6 ? importedActionsGrid.Columns.Count - 3 : -1;
                            int graphColumn = importedActionsGrid.Columns.Count >= 6 ? importedActionsGrid.Columns.Count - 2 : -1;
                            int showColumn = importedActionsGrid.Columns.Count - 1;

                            if (e.ColumnIndex == viewColumn)
                            {
                                OpenFaultFindingLiveParameterView(candidate);
                                return;
                            }

                            if (e.ColumnIndex == graphColumn)
                            {
                                OpenFaultFindingLiveParameterGraph(candidate);
                                return;
                            }

                            if (e.ColumnIndex != showColumn)
                            {
                                return;
                            }

                            string showValue = Convert.ToString(importedActionsGrid.Rows[e.RowIndex].Cells[showColumn].Value);
                            FaultFindingStep activeShowStep = steps[activeIndex[0]];
                            // "Unshow" marks the candidate currently shown. Clicking it resets the
                            // cell to "Show" and clears the step's Result only if that Result
                            // starts with "Live:", so an answer recorded by OK or Not OK is kept.
                            if (string.Equals(showValue, "Unshow", StringComparison.OrdinalIgnoreCase))
                            {
                                importedActionsGrid.Rows[e.RowIndex].Cells[showColumn].Value = "Show";
                                if (activeShowStep != null && activeShowStep.Result != null && activeShowStep.Result.StartsWith("Live:", StringComparison.OrdinalIgnoreCase))
                                {
                                    activeShowStep.Result = string.Empty;
                                    stepGrid.Rows[activeIndex[0]].Cells[3].Value = string.Empty;
                                }
                                SetStatus("Fault Finding live parameter hidden: " + candidate.Name);
                                return;
                            }

                            // Only one candidate is shown at a time: every candidate row is reset
                            // to "Show" before this row is marked "Unshow".
                            foreach (DataGridViewRow otherRow in importedActionsGrid.Rows)
                            {
                                if (otherRow != null && otherRow.Tag is FaultFindingLiveParamCandidate && otherRow.Cells.Count > showColumn)
                                {
                                    otherRow.Cells[showColumn].Value = "Show";
                                }
                            }

                            // Also selects the matching row in the main window's parameter grid
                            // when candidate.RowIndex is within that grid's range.
                            if (_paramGrid != null && candidate.RowIndex >= 0 && candidate.RowIndex < _paramGrid.Rows.Count)
                            {
                                _paramGrid.ClearSelection();
                                _paramGrid.Rows[candidate.RowIndex].Selected = true;
                                _paramGrid.CurrentCell = _paramGrid.Rows[candidate.RowIndex].Cells[0];
                            }

                            if (activeShowStep != null)
                            {
                                // The step's Result is replaced by the formatted candidate text
                                // and mirrored into the checklist's Result column. A null step
                                // gets an empty cell.
                                activeShowStep.Result = FormatFaultFindingLiveCandidateResult(candidate);
                            }
                            stepGrid.Rows[activeIndex[0]].Cells[3].Value = activeShowStep == null ? string.Empty : activeShowStep.Result;
                            importedActionsGrid.Rows[e.RowIndex].Cells[showColumn].Value = "Unshow";
                            SetStatus("Fault Finding live parameter shown: " + candidate.Name);
                        }
                        catch { }
                        // Candidate rows stop here whether or not an exception was caught, so they
                        // never reach the Run handling.
                        return;
                    }

                    // For non-candidate rows, a click in the last column is passed to
                    // RunFaultFindingImportedActionRow together with the row index.
                    if (e.ColumnIndex == importedActionsGrid.Columns.Count - 1)
                    {
                        RunFaultFindingImportedActionRow(importedActionsGrid, e.RowIndex);
                    }
                };

                // Records a positive answer through FaultFindingAnswerResult, logs it with the
                // code and advances unless this is already the last step. The refresh then shows
                // the new step.
                okButton.Click += delegate
                {
                    FaultFindingStep active = steps[activeIndex[0]];
                    active.Result = FaultFindingAnswerResult(active, true);
                    stepGrid.Rows[activeIndex[0]].Cells[3].Value = active.Result;
                    AppendLog("Fault Finding OK: " + active.Title + " / " + code + " / " + active.Result);
                    if (activeIndex[0] < steps.Count - 1) { activeIndex[0]++; }
                    refresh();
                };

                // Records a negative answer and reports that fault finding stopped. The index is
                // not advanced, so the user stays on the failed step.
                ngButton.Click += delegate
                {
                    FaultFindingStep active = steps[activeIndex[0]];
                    active.Result = FaultFindingAnswerResult(active, false);
                    stepGrid.Rows[activeIndex[0]].Cells[3].Value = active.Result;
                    AppendLog("Fault Finding Not OK: " + active.Title + " / " + code + " / " + active.Result);
                    SetStatus("Fault Finding stopped at: " + active.Title);
                    refresh();
                };

                // Only moves forward; no Result is changed.
                nextButton.Click += delegate
                {
                    if (activeIndex[0] < steps.Count - 1) { activeIndex[0]++; }
                    refresh();
                };
                // Close only closes the form. Disposal happens when the using blocks exit after
                // ShowDialog returns.
                closeButton.Click += delegate { dlg.Close(); };
                // Does the same loading as the SHOW LIVE branch of refresh, then copies the step's
                // current Result back into its Result cell. The status text is a fixed literal
                // when IsJapaneseUiLanguage is true and a translated English sentence otherwise.
                showLiveButton.Click += delegate
                {
                    FaultFindingStep liveStep = steps[activeIndex[0]];
                    LoadFaultFindingLiveParametersGrid(fault, liveStep, importedActionsGrid);
                    importedActionsGroup.Text = TranslateFaultFindingBlockForUi("Involved Live Parameters for this fault");
                    lowerGridMode[0] = "live:" + activeIndex[0].ToString();
                    if (activeIndex[0] >= 0 && activeIndex[0] < stepGrid.Rows.Count)
                    {
                        stepGrid.Rows[activeIndex[0]].Cells[3].Value = liveStep.Result;
                    }
                    SetStatus(!IsJapaneseUiLanguage() ? TranslateFaultFindingBlockForUi("Fault Finding live parameters loaded for this step. Use Show on the matching value.") : "Ã£Â\u0081â€œÃ£Â\u0081Â®Ã£â€šÂ¹Ã£Æ’â€\u00A0Ã£Æ’Æ’Ã£Æ’â€”Ã£Â\u0081Â®Ã¦â€¢â€¦Ã©Å¡Å“Ã¨Â¨ÂºÃ¦â€“Â\u00ADÃ£Æ’Â©Ã£â€šÂ¤Ã£Æ’â€“Ã£Æ’â€˜Ã£Æ’Â©Ã£Æ’Â¡Ã£Æ’Â¼Ã£â€šÂ¿Ã£â€šâ€™Ã¨ÂªÂ\u00ADÃ£Â\u0081Â¿Ã¨Â¾Â¼Ã£Â\u0081Â¿Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â‚¬â€šÃ¤Â¸â‚¬Ã¨â€¡Â´Ã£Â\u0081â„¢Ã£â€šâ€¹Ã¥â‚¬Â¤Ã£Â\u0081Â§Ã¨Â¡Â¨Ã§Â¤ÂºÃ£â€šâ€™Ã¤Â½Â¿Ã§â€\u009DÂ¨Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€š");
                };
                // Always reloads the actions, even if they are already shown. The button is only
                // enabled on IMPORT ACTIONS steps, so the following refresh finds the mode
                // "actions" and keeps these rows.
                importActionsButton.Click += delegate
                {
                    importActions();
                    SetStatus(!IsJapaneseUiLanguage() ? TranslateFaultFindingBlockForUi("Fault Finding imported matching Actions/Cycles. Use Run inside the Fault Finding window.") : "Ã¤Â¸â‚¬Ã¨â€¡Â´Ã£Â\u0081â„¢Ã£â€šâ€¹Ã£â€šÂ¢Ã£â€šÂ¯Ã£â€šÂ·Ã£Æ’Â§Ã£Æ’Â³/Ã£â€šÂµÃ£â€šÂ¤Ã£â€šÂ¯Ã£Æ’Â«Ã£â€šâ€™Ã¦â€¢â€¦Ã©Å¡Å“Ã¨Â¨ÂºÃ¦â€“Â\u00ADÃ£â€šÂ¦Ã£â€šÂ£Ã£Æ’Â³Ã£Æ’â€°Ã£â€šÂ¦Ã£Â\u0081Â«Ã¨ÂªÂ\u00ADÃ£Â\u0081Â¿Ã¨Â¾Â¼Ã£Â\u0081Â¿Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â‚¬â€šÃ£â€šÂ¦Ã£â€šÂ£Ã£Æ’Â³Ã£Æ’â€°Ã£â€šÂ¦Ã¥â€\u00A0â€¦Ã£Â\u0081Â®Ã¥Â®Å¸Ã¨Â¡Å’Ã£â€šâ€™Ã¤Â½Â¿Ã§â€\u009DÂ¨Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€š");
                    AppendLog("Fault Finding imported Actions/Cycles for: " + code);
                    refresh();
                };

                // After ClearAndReReadFromFaultFinding returns, the current step is marked "Done"
                // without advancing.
                clearReReadButton.Click += delegate
                {
                    ClearAndReReadFromFaultFinding();
                    FaultFindingStep active = steps[activeIndex[0]];
                    active.Result = "Done";
                    stepGrid.Rows[activeIndex[0]].Cells[3].Value = active.Result;
                    refresh();
                };

                // The splitter is placed on Shown because the split's real client width is only
                // known then. The wide layout needs more than 560 + 650 + splitter width, which is
                // 1218 with the default 8 px splitter. Layout exceptions are logged instead of
                // thrown.
                dlg.Shown += delegate
                {
                    try
                    {
                        int totalWidth = split.ClientSize.Width;
                        int splitterWidth = Math.Max(4, split.SplitterWidth);
                        int minLeftRequirement = 560;
                        int minRightRequirement = 650;

                        if (totalWidth > minLeftRequirement + minRightRequirement + splitterWidth)
                        {
                            // The ideal left width is 49% of the total, kept within 620..740 and
                            // then limited to leave 650 px on the right. For example, a width of
                            // 1472 gives 721, which is in range and below the maxLeft of 814, so
                            // the distance is 721. The minimum sizes then become 560 and 650.
                            int idealLeft = (int)(totalWidth * 0.49);
                            if (idealLeft < minLeftRequirement + 60) { idealLeft = minLeftRequirement + 60; }
                            if (idealLeft > 740) { idealLeft = 740; }

                            int maxLeft = totalWidth - minRightRequirement - splitterWidth;
                            if (idealLeft > maxLeft) { idealLeft = maxLeft; }
                            if (idealLeft < minLeftRequirement) { idealLeft = minLeftRequirement; }
                            split.SplitterDistance = idealLeft;
                            split.Panel1MinSize = Math.Min(minLeftRequirement, Math.Max(25, split.SplitterDistance));
                            split.Panel2MinSize = Math.Min(minRightRequirement, Math.Max(25, totalWidth - split.SplitterDistance - splitterWidth));
                        }
                        else if (totalWidth > 300)
                        {
                            // For a width of 301..1218, the fallback is half the width but at
                            // least 150, capped to leave 160 px plus the splitter on the right.
                            // For example, 800 gives 400, under the cap of 632. The 25 px minimums
                            // stay, and widths of 300 or less leave the splitter where it was.
                            int fallback = Math.Max(150, (int)(totalWidth * 0.50));
                            int maxFallback = Math.Max(50, totalWidth - 160 - splitterWidth);
                            if (fallback > maxFallback) { fallback = maxFallback; }
                            if (fallback < 50) { fallback = 50; }
                            split.SplitterDistance = fallback;
                        }
                    }
                    catch (Exception layoutEx)
                    {
                        AppendLog("Fault Finding layout warning: " + layoutEx.Message);
                    }
                };

                // The first refresh runs before the form is shown, so step 1, its guide text and
                // the lower grid are ready at first paint.
                refresh();
                SetStatus(!IsJapaneseUiLanguage() ? TranslateFaultFindingBlockForUi("Fault Finding opened for " + code + ". Follow the checklist and confirm OK / Not OK.") : "Ã¦â€¢â€¦Ã©Å¡Å“Ã¨Â¨ÂºÃ¦â€“Â\u00ADÃ£â€šâ€™Ã©â€“â€¹Ã£Â\u0081Â\u008DÃ£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸: " + code + "Ã£â‚¬â€šÃ£Æ’Â\u0081Ã£â€šÂ§Ã£Æ’Æ’Ã£â€šÂ¯Ã£Æ’ÂªÃ£â€šÂ¹Ã£Æ’Ë†Ã£Â\u0081Â«Ã¥Â¾â€œÃ£Â\u0081Â£Ã£Â\u0081Â¦OKÃ§Â¢ÂºÃ¨ÂªÂ\u008D / NGÃ£â€šâ€™Ã©Â\u0081Â¸Ã¦Å\u00A0Å¾Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€š");
                AppendLog("Fault Finding opened: " + code + " / " + CurrentEcuTitle());
                // Blocks until the dialog closes; every handler above runs during this call.
                dlg.ShowDialog();
                // After the dialog closes, the main window switches back to its faults view, and
                // any error from that switch is ignored.
                try { ShowMiddleView("faults"); } catch { }
            }
        }
    }
}
