/*
 * Builds the pieces of the main form's diagnostic workspace: a styled grid factory, helpers that
 * turn a grid's first or last column into buttons, the two side-by-side workspace panels
 * (actuators with cycles, and procedures with a step guide), navigation and shortcut buttons,
 * ECU-specific shortcut names and texts, and the restricted-workshop unlock state. The panel
 * builders take grid fields that already exist (_actuatorGrid, _cycleGrid, _procedureGrid) and
 * place them inside new group boxes, so those grids must be created before the builders run. The
 * workspace-opening methods first pass the catalogue gate
 * (EnsureCatalogueConnectedForMainDiagnostics), then load rows from the current definition, and
 * only then switch the middle view. Shortcut buttons get their labels from CurrentEcuTitle and
 * BuildEcuQuickActionNames, and each button's Tag holds the text made by BuildQuickActionText.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
       
        /// <summary>
        /// Creates a read-only, full-row-select grid with one unsortable text column per header.
        /// Each column's internal name is the header with its spaces removed, so "Step Number"
        /// becomes "StepNumber" while the visible header stays "Step Number". Each colour is passed
        /// to Dm as a light value and a DarkXxx value.
        /// </summary>
        private static DataGridView MakeGrid(params string[] columns)
        {
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeColumns = false,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                TabStop = false,
                BackgroundColor = Dm(Color.White, DarkPanel),
                BorderStyle = BorderStyle.FixedSingle,
                GridColor = Dm(Color.FromArgb(220, 220, 220), DarkGridLine),
                MultiSelect = true,
                EnableHeadersVisualStyles = false,
                StandardTab = false
            };
            // The same colours are set on DefaultCellStyle, AlternatingRowsDefaultCellStyle,
            // RowsDefaultCellStyle and RowTemplate. Whichever of these levels WinForms uses for a
            // given row, the result looks the same, so alternating rows show no stripe.
            grid.DefaultCellStyle.BackColor = Dm(Color.White, DarkInput);
            grid.DefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
            grid.DefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(204, 228, 247), DarkSelection);
            grid.DefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
            grid.AlternatingRowsDefaultCellStyle.BackColor = Dm(Color.White, DarkInput);
            grid.AlternatingRowsDefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
            grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(204, 228, 247), DarkSelection);
            grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
            grid.RowsDefaultCellStyle.BackColor = Dm(Color.White, DarkInput);
            grid.RowsDefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
            grid.RowsDefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(204, 228, 247), DarkSelection);
            grid.RowsDefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
            grid.RowTemplate.DefaultCellStyle.BackColor = Dm(Color.White, DarkInput);
            grid.RowTemplate.DefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
            grid.RowTemplate.DefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(204, 228, 247), DarkSelection);
            grid.RowTemplate.DefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
            // These header colours only show because EnableHeadersVisualStyles is false. With
            // visual styles on, the system theme would paint the headers instead.
            grid.ColumnHeadersDefaultCellStyle.BackColor = Dm(Color.FromArgb(242, 242, 242), DarkHeader);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(242, 242, 242), DarkHeader);
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Regular);

            // RowTemplate only affects rows added after this point. The button-column helpers
            // below raise the height again (34 or 30), so they must run before rows are filled for
            // the new height to apply.
            grid.RowTemplate.Height = 28;

            foreach (string header in columns)
            {
                // Columns.Add(name, headerText) returns the new column's index, which is used
                // right away to style that column.
                int index = grid.Columns.Add(
                    header.Replace(" ", string.Empty),   // internal column name
                    header);                              // visible header text
                DataGridViewColumn column = grid.Columns[index];
                // Sorting is switched off, so row order stays as it was filled. This matters where
                // a row index stands for a position, such as the step grid, where the clicked row
                // index becomes the step index.
                column.SortMode = DataGridViewColumnSortMode.NotSortable;

                // List rows: keep the selected row neutral blue.
                column.DefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(204, 228, 247), DarkSelection);
                column.DefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
                // The header colours are repeated on each column's header cell so that they match
                // the grid-wide header style set above.
                column.HeaderCell.Style.BackColor = Dm(Color.FromArgb(242, 242, 242), DarkHeader);
                column.HeaderCell.Style.ForeColor = Dm(Color.Black, DarkText);
                column.HeaderCell.Style.SelectionBackColor = Dm(Color.FromArgb(242, 242, 242), DarkHeader);
                column.HeaderCell.Style.SelectionForeColor = Dm(Color.Black, Color.White);
            }
            EnableGridDoubleBuffering(grid);
            return grid;
        }

        // Replaces the first column with a button column so the list functions
        // are directly clickable.
        private static void MakeFunctionColumnButtonLike(DataGridView grid)
        {
            // Does nothing for a null grid or a grid with no columns. Any exception during the
            // swap is caught and dropped, so the caller gets no error.
            if (grid == null || grid.Columns.Count == 0) return;
            try
            {
                // The name and header text are saved before the column is removed, so the new
                // button column keeps the same identity and lookups by name still find it.
                // Removing a column drops the values its existing rows held in it, so this is
                // meant to run before rows are added.
                string name = grid.Columns[0].Name;
                string header = grid.Columns[0].HeaderText;
                grid.Columns.RemoveAt(0);

                DataGridViewButtonColumn buttonColumn = new DataGridViewButtonColumn
                {
                    Name = name,
                    HeaderText = header,
                    UseColumnTextForButtonValue = false,
                    FlatStyle = FlatStyle.Flat,
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
                };
                buttonColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                buttonColumn.DefaultCellStyle.Padding = new Padding(10, 0, 10, 0);
                buttonColumn.DefaultCellStyle.BackColor = Dm(Color.FromArgb(248, 248, 248), DarkBtnCell);
                buttonColumn.DefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
                buttonColumn.DefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(235, 244, 255), DarkSelection);
                buttonColumn.DefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
                grid.Columns.Insert(0, buttonColumn);
                // Taller rows and a hand cursor apply to rows added after the conversion, because
                // only the template changes.
                grid.RowTemplate.Height = 34;
                grid.Cursor = Cursors.Hand;
            }
            catch { }
        }

        // Diagnostic tables show a Run button in the last column.
        private static void MakeRunColumnButtonLike(DataGridView grid)
        {
            if (grid == null || grid.Columns.Count == 0) return;
            try
            {
                // The last index is taken before removal. After RemoveAt the count equals that
                // index, so Insert(last) appends the button column back at the end. For example,
                // with 4 columns last is 3, 3 columns remain, and the insert lands at index 3.
                int last = grid.Columns.Count - 1;
                string name = grid.Columns[last].Name;
                string header = grid.Columns[last].HeaderText;
                grid.Columns.RemoveAt(last);

                DataGridViewButtonColumn buttonColumn = new DataGridViewButtonColumn
                {
                    Name = name,
                    HeaderText = header,
                    UseColumnTextForButtonValue = false,
                    FlatStyle = FlatStyle.Flat,
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                    Width = 72
                };
                buttonColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                buttonColumn.DefaultCellStyle.BackColor = Dm(Color.FromArgb(248, 248, 248), DarkBtnCell);
                buttonColumn.DefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
                buttonColumn.DefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(235, 244, 255), DarkSelection);
                buttonColumn.DefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
                grid.Columns.Insert(last, buttonColumn);
                grid.RowTemplate.Height = 30;
                grid.Cursor = Cursors.Hand;
            }
            catch { }
        }

        // Actuators & Cycles space: actuators on the left, cycles on the right.
        private Panel BuildActuatorsCyclesMainDiagnosticsPanel()
        {
            // The panel is built hidden. Its content is a one-row, two-column table.
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                Visible = false
            };

            TableLayoutPanel split = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                ColumnCount = 2,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // The two 50% columns split the width evenly. The left box's right margin of 8 and the
            // right box's left margin of 8 give a 16 px gap between them.
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            panel.Controls.Add(split);

            // This layout creates no navigation buttons or shortcut group, so those fields are
            // cleared. StyleWorkshopNav then skips the null buttons, and
            // UpdateQuickActionsForCurrentEcu returns early because the group is null and the list
            // is empty.
            _workshopActuatorsNav = null;
            _workshopCyclesNav = null;
            _workshopGuidedNav = null;
            _workshopActionsNav = null;
            _quickActionsGroup = null;
            _quickActionButtons.Clear();

            _actuatorsGroupBox = new GroupBox
            {
                Text = TextActuatorsTitle(),
                Dock = DockStyle.Fill,
                Padding = new Padding(6),
                Margin = new Padding(0, 0, 8, 0)
            };
            // The existing actuator grid is moved into this group box. Adding a control to a new
            // parent takes it off its previous parent.
            _actuatorsGroupBox.Controls.Add(_actuatorGrid);
            split.Controls.Add(_actuatorsGroupBox, 0, 0);

            _cyclesGroupBox = new GroupBox
            {
                Text = TextCyclesTitle(),
                Dock = DockStyle.Fill,
                Padding = new Padding(6),
                Margin = new Padding(8, 0, 0, 0)
            };
            _cyclesGroupBox.Controls.Add(_cycleGrid);
            split.Controls.Add(_cyclesGroupBox, 1, 0);

            return panel;
        }

        // Procedures space: procedure list on the left, step guide on the right.
        private Panel BuildProcedureMainDiagnosticsPanel()
        {
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                Visible = false
            };

            TableLayoutPanel split = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                ColumnCount = 2,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            panel.Controls.Add(split);

            // Left side: the existing procedure grid, forced to Dock.Fill, inside its own group
            // box.
            _ecuProceduresGroupBox = new GroupBox
            {
                Text = TextEcuProceduresTitle(),
                Dock = DockStyle.Fill,
                Padding = new Padding(6),
                Margin = new Padding(0, 0, 8, 0)
            };
            _procedureGrid.Dock = DockStyle.Fill;
            _ecuProceduresGroupBox.Controls.Add(_procedureGrid);
            split.Controls.Add(_ecuProceduresGroupBox, 0, 0);

            _procedureGuideGroupBox = new GroupBox
            {
                Text = TextProcedureGuideTitle(),
                Dock = DockStyle.Fill,
                Padding = new Padding(6),
                Margin = new Padding(8, 0, 0, 0)
            };

            TableLayoutPanel guideLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                ColumnCount = 1,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // Guide rows from top to bottom: a 30 px title, a 0 px context row (its label also
            // starts hidden), the step grid filling the remaining height, and a 44 px button bar.
            guideLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            guideLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));
            guideLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            guideLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            _procedureGuideGroupBox.Controls.Add(guideLayout);

            _procedureGuideTitleLabel = new Label
            {
                Text = "Select an ECU-specific procedure",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.Black
            };
            guideLayout.Controls.Add(_procedureGuideTitleLabel, 0, 0);

            _procedureGuideContextLabel = new Label
            {
                Text = string.Empty,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular),
                ForeColor = Color.DimGray,
                Visible = false
            };
            guideLayout.Controls.Add(_procedureGuideContextLabel, 0, 1);

            // This layout creates no warning text box, so the field stays null after it runs.
            _procedureWarningTextBox = null;

            // The steps grid allows one selected row at a time, so there is a single current step.
            // The other flags repeat what MakeGrid already sets.
            _procedureStepsGrid = MakeGrid("Step", "Instruction");
            _procedureStepsGrid.Dock = DockStyle.Fill;
            _procedureStepsGrid.ReadOnly = true;
            _procedureStepsGrid.AllowUserToAddRows = false;
            _procedureStepsGrid.AllowUserToDeleteRows = false;
            _procedureStepsGrid.AllowUserToResizeRows = false;
            _procedureStepsGrid.RowHeadersVisible = false;
            _procedureStepsGrid.MultiSelect = false;
            _procedureStepsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // The Step number column is fixed at 54 px, and the Instruction column takes the rest
            // of the width.
            _procedureStepsGrid.Columns[0].Width = 54;
            _procedureStepsGrid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _procedureStepsGrid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // A header click reports RowIndex -1 and is ignored. Once the last step has been
            // executed, row clicks no longer move _activeProcedureStepIndex. Otherwise the clicked
            // row becomes the step, and the guide controls are refreshed to match.
            _procedureStepsGrid.CellClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                // Clicking a step moves the guide position unless the last step has been executed.
                if (e.RowIndex >= 0 && !_activeProcedureLastStepExecuted)
                {
                    _activeProcedureStepIndex = e.RowIndex;
                    RefreshProcedureGuideControls();
                }
            };
            guideLayout.Controls.Add(_procedureStepsGrid, 0, 2);

            // With RightToLeft flow, the first control added sits at the far right. The buttons
            // added below therefore read, from left to right: Back, Next, Run Step, Finish,
            // Cancel.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 6, 0, 0),
                Margin = new Padding(0)
            };

            // The second argument to MakeActionButton is the width; Run Step is wider to fit its
            // longer label.
            _procedureCancelButton = MakeActionButton("Cancel", 92);
            _procedureFinishButton = MakeActionButton("Finish", 92);
            _procedureRunStepButton = MakeActionButton("Run Step", 105);
            _procedureNextButton = MakeActionButton("Next", 92);
            _procedureBackButton = MakeActionButton("Back", 92);

            _procedureCancelButton.Click += delegate { CancelInlineGuidedProcedure(); };
            _procedureFinishButton.Click += delegate { FinishInlineGuidedProcedure(); };
            // Run Step starts the selected guided procedure. Next and Back move the inline step
            // position by +1 and -1.
            _procedureRunStepButton.Click += delegate { StartSelectedGuidedProcedure(); };
            _procedureNextButton.Click += delegate { MoveInlineProcedureStep(1); };
            _procedureBackButton.Click += delegate { MoveInlineProcedureStep(-1); };

            buttons.Controls.Add(_procedureCancelButton);
            buttons.Controls.Add(_procedureFinishButton);
            buttons.Controls.Add(_procedureRunStepButton);
            buttons.Controls.Add(_procedureNextButton);
            buttons.Controls.Add(_procedureBackButton);
            guideLayout.Controls.Add(buttons, 0, 3);

            // This layout has no free-text guide box and no Continue button, so both fields are
            // left null.
            _procedureGuideTextBox = null;
            _procedureContinueButton = null;

            split.Controls.Add(_procedureGuideGroupBox, 1, 0);

            return panel;
        }

        /// <summary>
        /// A new button uses the same fill colour (248,248,248) and border (205,205,205) that
        /// StyleWorkshopNav applies for the unselected state, so it starts out looking unselected.
        /// </summary>
        private Button MakeWorkshopNavButton(string text)
        {
            Button button = new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                Height = 34,
                Margin = new Padding(0, 0, 0, 4),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(248, 248, 248),
                ForeColor = Color.Black,
                UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(205, 205, 205);
            return button;
        }

        /// <summary>
        /// Width 0 is passed because Dock.Fill sets the width. Height is kept between 28 and 32 px,
        /// and a 5 px bottom margin spaces the stacked buttons.
        /// </summary>
        private Button MakeWorkshopQuickButton(string text)
        {
            Button button = MakeActionButton(text, 0);
            button.Dock = DockStyle.Fill;
            button.Height = 30;
            button.MinimumSize = new Size(0, 28);
            button.MaximumSize = new Size(4096, 32);
            button.Margin = new Padding(0, 0, 0, 5);
            return button;
        }

        /// <summary>
        /// Both the guided-procedure and actions buttons are styled as unselected for any key. A
        /// null button is skipped by StyleWorkshopNav, so the call has no effect after the
        /// actuators/cycles panel has cleared them.
        /// </summary>
        private void HighlightWorkshopNav(string key)
        {
            // Navigation buttons stay unselected and flat.
            StyleWorkshopNav(_workshopGuidedNav, false);
            StyleWorkshopNav(_workshopActionsNav, false);
        }

        /// <summary>
        /// Selected means a light-blue fill, a blue border and bold text; unselected uses the
        /// default grey colours. A new Font object is made on every call.
        /// </summary>
        private static void StyleWorkshopNav(Button button, bool selected)
        {
            if (button == null) return;
            button.BackColor = selected ? Color.FromArgb(210, 232, 252) : Color.FromArgb(248, 248, 248);
            button.FlatAppearance.BorderColor = selected ? Color.FromArgb(75, 150, 215) : Color.FromArgb(205, 205, 205);
            button.Font = new Font("Segoe UI", 9F, selected ? FontStyle.Bold : FontStyle.Regular);
        }

        private void OpenActuatorsCyclesWorkspace(string focus)
        {
            // The gate runs first. If the catalogue is not connected, nothing is loaded and the
            // view does not change.
            if (!EnsureCatalogueConnectedForMainDiagnostics("Actions")) return;

            // Both actuator and cycle rows are reloaded from the current definition before the
            // view is shown, so the side-by-side grids match the active ECU.
            LoadActuatorRowsFromDefinition();
            LoadCycleRowsFromDefinition();

            ShowMiddleView("actuators");

            _faultStatusLabel.Text = "Actions module ready";
            SetStatus("Actions shown. Actuators and Cycles are available side by side.");
            AppendLog("Actions workspace opened.");
        }

        private void SelectQuickWorkshopAction(string title, string instructions)
        {
            // Same order as the workspace opener: gate, reload both row sets, show the view, then
            // ask for confirmation.
            if (!EnsureCatalogueConnectedForMainDiagnostics(title)) return;

            LoadActuatorRowsFromDefinition();
            LoadCycleRowsFromDefinition();
            ShowMiddleView("actuators");

            // Blank or whitespace-only instructions, for example "  ", are replaced by the
            // generated pre-check text for this title.
            string body = !string.IsNullOrWhiteSpace(instructions) ? instructions : BuildQuickActionText(title);
            // The gate is checked again inside OpenFunctionContinueWindow. If the user cancels,
            // the callback does not run and nothing is logged.
            OpenFunctionContinueWindow(title, body, delegate
            {
                SetStatus(title + " selected. Choose the supported Run button to continue.");
                AppendLog("ECU quick action confirmed: " + title);
            });
        }

        /// <summary>
        /// Each preview control is updated only if it exists. A null title becomes "Guided
        /// Procedure", and a null text or step becomes an empty string.
        /// </summary>
        private void SetGuidedProcedurePreview(string title, string text, string step)
        {
            if (_guidedProcedureTitleLabel != null) _guidedProcedureTitleLabel.Text = title ?? "Guided Procedure";
            if (_guidedProcedureStepLabel != null) _guidedProcedureStepLabel.Text = step ?? string.Empty;
            if (_guidedProcedureTextBox != null) _guidedProcedureTextBox.Text = text ?? string.Empty;
        }

        private void OpenFunctionContinueWindow(string title, string body, System.Action onContinue)
        {
            // Local functional shortcuts must also obey the catalogue gate.
            if (!EnsureCatalogueConnectedForMainDiagnostics(title)) return;
            // The callback runs only when the dialog returns true; a null callback is skipped by
            // ?.Invoke.
            if (ShowContinueCancelDialog(title, body ?? string.Empty)) onContinue?.Invoke();
        }

        /// <summary>
        /// Sources are checked in order: the loaded definition's ecu text, then the catalogue ECU's
        /// display name, then the combo's text if an item is selected. If none applies, it returns
        /// the placeholder "Selected ECU", which UpdateQuickActionsForCurrentEcu compares against.
        /// </summary>
        private string CurrentEcuTitle()
        {
            if (_currentDefinition != null && !string.IsNullOrWhiteSpace(_currentDefinition.ecu)) return CleanText(_currentDefinition.ecu);
            if (_currentCatalogEcu != null) return CleanText(DisplayEcuName(_currentCatalogEcu));
            if (_ecuCombo != null && _ecuCombo.SelectedItem != null) return CleanText(Convert.ToString(_ecuCombo.Text));
            return "Selected ECU";
        }


        /// <summary>
        /// Produces "model / ecu", using placeholders for blank parts. For example, an empty model
        /// and ECU "ABS" give "Selected Model / ABS". This string is what an unlock is stored
        /// against.
        /// </summary>
        private string CurrentRestrictedWorkshopModelEcuScope()
        {
            string model = CurrentSelectedModelNameForLicense();
            string ecu = CurrentEcuTitle();
            if (string.IsNullOrWhiteSpace(model)) model = "Selected Model";
            if (string.IsNullOrWhiteSpace(ecu)) ecu = "Selected ECU";
            return CleanText(model) + " / " + CleanText(ecu);
        }

        private string RestrictedWorkshopScopeFunctionLabel()
        {
            return "ALL Workshop-locks for selected Model + ECU";
        }

        private void MarkRestrictedWorkshopUnlockedForCurrentModelEcuScope(GuidedProcedureUiRow plan)
        {
            // One unlock opens every Workshop execution for the selected Model + ECU scope
            // for 24 hours.
            _restrictedWorkshopUnlockedForSession = true;
            // The model and ECU scope is captured at the moment of unlock, so a later change of
            // model or ECU produces a different scope string. The function label is the fixed
            // all-locks text, not the name of the plan's function.
            _restrictedWorkshopUnlockedFunction = RestrictedWorkshopScopeFunctionLabel();
            _restrictedWorkshopUnlockedModelEcuScope = CurrentRestrictedWorkshopModelEcuScope();
            // The expiry is kept in UTC, 24 hours after the unlock call.
            _restrictedWorkshopUnlockExpiresUtc = DateTime.UtcNow.AddHours(24);
        }

        private void ClearRestrictedWorkshopUnlockState()
        {
            // Resets the session flag and both stored labels to their empty state.
            _restrictedWorkshopUnlockedForSession = false;
            _restrictedWorkshopUnlockedFunction = string.Empty;
            _restrictedWorkshopUnlockedModelEcuScope = string.Empty;
        }



        private void UpdateQuickActionsForCurrentEcu()
        {
            // Returns early when there is no shortcut group or there are no buttons, which is the
            // state the actuators/cycles panel builder leaves behind.
            if (_quickActionsGroup == null || _quickActionButtons == null || _quickActionButtons.Count == 0) return;

            string ecu = CurrentEcuTitle();
            // The placeholder ECU title is left out of the group caption. A real title is added in
            // brackets, for example "ECU Shortcuts (ABS)".
            _quickActionsGroup.Text = string.IsNullOrWhiteSpace(ecu) || ecu == "Selected ECU" ? "ECU Shortcuts" : "ECU Shortcuts (" + ecu + ")";

            List<string> names = BuildEcuQuickActionNames(ecu);
            // Names are assigned to buttons in order. BuildEcuQuickActionNames returns at most
            // four names, so every button from the fifth on gets a disabled "ECU Action"
            // placeholder with an empty Tag. All buttons stay visible.
            for (int i = 0; i < _quickActionButtons.Count; i++)
            {
                Button button = _quickActionButtons[i];
                if (i < names.Count)
                {
                    button.Text = names[i];
                    // Tag holds the full pre-check text for that button's function, built using
                    // the current ECU title.
                    button.Tag = BuildQuickActionText(names[i]);
                    button.Enabled = true;
                    button.Visible = true;
                }
                else
                {
                    button.Text = "ECU Action";
                    button.Tag = string.Empty;
                    button.Enabled = false;
                    button.Visible = true;
                }
            }
        }

        /// <summary>
        /// Collects up to four distinct shortcut names. The result is built in this order: a
        /// keyword group chosen from the lowercased ECU title, then function names from the loaded
        /// definition, then four generic fallbacks. The list is cut to four at the end.
        /// </summary>
        private List<string> BuildEcuQuickActionNames(string ecuTitle)
        {
            List<string> result = new List<string>();
            string title = CleanText(ecuTitle).ToLowerInvariant();

            // Trims each name with CleanText, skips empty ones, and skips names already present
            // when compared case-insensitively, so a definition actuator named like a keyword
            // entry is not listed twice.
            Action<string> add = delegate(string value)
            {
                value = CleanText(value);
                if (value.Length == 0) return;
                if (!result.Any(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase))) result.Add(value);
            };

            // The keyword groups are tested as an else-if chain, so only the first matching group
            // is added. Matching is by substring: a title containing both "abs" and "gear" gets
            // only the ABS group, and "f1" or "node" anywhere in the title is enough to match.
            if (title.Contains("suspension") || title.Contains("bilstein") || title.Contains("shock") || title.Contains("damper"))
            {
                add("Ride Height Calibration");
                add("Damping Reset");
                add("Suspension Self Test");
                add("Valve Actuation Test");
            }
            else if (title.Contains("abs") || title.Contains("asr") || title.Contains("brake"))
            {
                add("Bleed ABS System");
                add("Hydraulic Pump Test");
                add("Wheel Sensor Check");
                add("ABS Self Test");
            }
            else if (title.Contains("gear") || title.Contains("clutch") || title.Contains("f1") || title.Contains("transmission"))
            {
                add("Clutch Self-Learning");
                add("Gearbox Cycle");
                add("F1 Bleed Procedure");
                add("Actuator Position Check");
            }
            else if (title.Contains("engine") || title.Contains("motronic") || title.Contains("injection") || title.Contains("throttle"))
            {
                add("Throttle Adaptation");
                add("Idle Self-Learning");
                add("Injector Balance Check");
                add("Service Reset Check");
            }
            else if (title.Contains("body") || title.Contains("instrument") || title.Contains("cluster") || title.Contains("node"))
            {
                add("Market Configuration Viewer");
                add("Lighting Configuration Check");
                add("Instrument Cluster Check");
                add("Variant Backup");
            }

            if (_currentDefinition != null)
            {
                // Actuators are used when the list is non-empty. Otherwise the code falls back to
                // activeDiagnoses, or to an empty list when that is null.
                List<ActuatorDef> pool = _currentDefinition.actuators != null && _currentDefinition.actuators.Count > 0 ? _currentDefinition.actuators : (_currentDefinition.activeDiagnoses ?? new List<ActuatorDef>());
                foreach (ActuatorDef a in pool)
                {
                    if (a == null || string.IsNullOrWhiteSpace(a.name)) continue;
                    add(DisplayFunctionName(a.name));
                    // The count is checked after each add, so the list can briefly hold five names
                    // before the loop stops. Take(4) at the end trims it back to four.
                    if (result.Count >= 4) break;
                }
                // Cycles are consulted only when actuators and the keyword group together gave
                // fewer than four names.
                if (result.Count < 4 && _currentDefinition.cycles != null)
                {
                    foreach (CycleDef c in _currentDefinition.cycles)
                    {
                        if (c == null || string.IsNullOrWhiteSpace(c.name)) continue;
                        add(DisplayFunctionName(c.name));
                        if (result.Count >= 4) break;
                    }
                }
            }

            // The generic fallbacks fill the list up to four when the title matched no group and
            // the definition supplied few names. When the list is already full, Take(4) drops
            // them.
            add("ECU Self Test");
            add("Backup Current Variant");
            add("Read ECU Info");
            add("Save Diagnostic Report");
            return result.Take(4).ToList();
        }

        private string BuildQuickActionText(string actionName)
        {
            string functionName = CleanText(actionName);
            string ecu = CurrentEcuTitle();
            // Lines are joined with CRLF so the text breaks correctly in Windows text boxes and
            // dialogs. The ECU and function names are the only parts that vary.
            return "ECU: " + ecu + "\r\n" +
                   "Function: " + functionName + "\r\n\r\n" +
                   "Pre-check:\r\n" +
                   "1. Connect charger / workshop power supply 13.8-14.4V.\r\n" +
                   "2. Ignition ON, engine OFF unless the procedure says otherwise.\r\n" +
                   "3. Confirm VCI and ECU communication.\r\n" +
                   "4. Continue only if this function is supported for the selected ECU.\r\n\r\n" +
                   "Press Continue to keep this function selected, then use the matching Run button.";
        }

        private string BuildGuidedProProceduresText()
        {
            // Fixed text. Unlike the other builders, it does not include the current ECU.
            return "Requires PRO License\r\n" +
                   "Power supply required: 13.8-14.4V\r\n" +
                   "Backup/report recommended before execution\r\n\r\n" +
                   "Typical guided procedures:\r\n" +
                   "- Battery replacement / reset guide\r\n" +
                   "- ECU replacement preparation\r\n" +
                   "- Clutch / gearbox self-learning\r\n" +
                   "- Steering angle calibration\r\n" +
                   "- Suspension calibration\r\n" +
                   "- Service reset / maintenance procedure\r\n\r\n" +
                   "Press Continue to open the supported PRO procedure flow for the selected ECU.";
        }

        private string BuildWorkshopActionsText()
        {
            return "Workshop Functions are ECU-based.\r\n" +
                   "Current ECU: " + CurrentEcuTitle() + "\r\n\r\n" +
                   "Use this area for supported service procedures, self-tests, resets, actuator checks and cycle procedures available in the selected ECU catalogue.\r\n\r\n" +
                   "Press Continue to keep the workspace open.";
        }


        private bool IsWsdc32BridgeRunning()
        {
            // HasExited throws when the Process object has no process associated with it. The
            // catch turns that, and any other failure, into "not running".
            try { return _wsdc32BridgeProcess != null && !_wsdc32BridgeProcess.HasExited; }
            catch { return false; }
        }

        // Backend forwarding is enabled for all executions.
        private bool IsBackendForwardAllExecutionsEnabled()
        {
            // Always returns true, with no configuration check.
            return true;
        }

        // A plan qualifies for backend forwarding when it has a verified command:
        // KWP71 commands always, other commands only with a start frame.
        private bool HasVerifiedTxRxFrameForBackendForward(SafeFunctionPlan plan)
        {
            // Worked cases: a null plan gives false, and a plan without a verified command gives
            // false. A KWP71 command gives true even with no StartHex. Any other command needs a
            // non-blank StartHex, so "" or "  " gives false.
            if (plan == null) return false;

            if (!plan.HasVerifiedCommand) return false;
            if (plan.IsKwp71Command) return true;

            return !string.IsNullOrWhiteSpace(plan.StartHex);
        }


    }
}
