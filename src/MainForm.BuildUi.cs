/*
 * Builds the main form's whole control tree in one pass. A four-row root layout holds the header,
 * the selector strip, the body and the status bar. Each button, grid and switch is wired to form
 * methods that do the real work. Many of those methods read fields assigned here, so the order
 * matters: group boxes exist before their Build*Panel calls, every grid exists before AI columns
 * are attached, and the middle views exist before ShowMiddleView runs. ApplyLanguage comes last,
 * so it reaches every control created above.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
#nullable disable

namespace JallaLix
{
  public sealed partial class MainForm : Form
  {
    private void BuildUi()
    {
      // The root rows are header 76 px, selector strip 150 px, body (all remaining height) and
      // status bar 26 px. With a client height of 800, the padding takes 18 and the fixed rows
      // take 252, which leaves 530 px for the body.
      TableLayoutPanel rootLayout = new TableLayoutPanel()
      {
        Dock = DockStyle.Fill,
        RowCount = 4,
        ColumnCount = 1,
        Padding = new Padding(24, 12, 24, 6)
      };
      rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76f));
      rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 150f));
      rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
      rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
      this.Controls.Add(rootLayout);
      // The header has three columns: the title stretches, a 170 px spacer follows, and a 330 px
      // column holds the command panel with the language combo and the small header buttons.
      TableLayoutPanel headerLayout = new TableLayoutPanel();
      headerLayout.Dock = DockStyle.Fill;
      headerLayout.RowCount = 1;
      headerLayout.ColumnCount = 3;
      headerLayout.BackColor = this.BackColor;
      headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170f));
      headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330f));
      rootLayout.Controls.Add(headerLayout, 0, 0);
      this._titleLabel = new Label();
      this._titleLabel.Text = AppTitle;
      this._titleLabel.AutoSize = false;
      this._titleLabel.Font = new Font("Segoe UI", 17f, FontStyle.Bold);
      this._titleLabel.Dock = DockStyle.Fill;
      this._titleLabel.TextAlign = ContentAlignment.MiddleLeft;
      this._titleLabel.Padding = new Padding(8, 4, 0, 0);
      headerLayout.Controls.Add(this._titleLabel, 0, 0);
      // An empty filler panel that only occupies the 170 px spacer column.
      headerLayout.Controls.Add(new Panel()
      {
        Dock = DockStyle.Fill
      }, 1, 0);
      // Zero padding and margin, because the child controls are positioned by
      // LayoutHeaderLanguageControls rather than by docking or flow.
      Panel langPanel = new Panel()
      {
        Dock = DockStyle.Fill,
        Padding = new Padding(0),
        Margin = new Padding(0)
      };
      // The width passed to MakeActionButton is then pinned to 58x22 through Width, Height,
      // MinimumSize and MaximumSize, so the button cannot grow past the header row. It starts
      // hidden, and its VisibleChanged handler below re-runs the header layout when it is shown.
      this._simulationFaultsButton = MakeActionButton("Faults", 58);
      this._simulationFaultsButton.Width = 58;
      this._simulationFaultsButton.Height = 22;
      this._simulationFaultsButton.MinimumSize = new Size(58, 22);
      this._simulationFaultsButton.MaximumSize = new Size(58, 22);
      this._simulationFaultsButton.Padding = new Padding(0);
      this._simulationFaultsButton.Margin = new Padding(0);
      this._simulationFaultsButton.FlatAppearance.BorderSize = 1;
      this._simulationFaultsButton.Visible = false;
      this._simulationFaultsButton.Click += (s, e) => this.OpenSimulationFaultSelector();
      this._languageCombo = new ComboBox();
      this._languageCombo.Width = 136;
      this._languageCombo.Height = 22;
      this._languageCombo.DropDownStyle = ComboBoxStyle.DropDownList;
      this._languageCombo.Margin = new Padding(0);
      this._languageCombo.MinimumSize = new Size(136, 22);
      this._languageCombo.MaximumSize = new Size(136, 22);
      // The item order fixes the indices. Index 1 is English, the default.
      this._languageCombo.Items.Add("Dansk");
      this._languageCombo.Items.Add("English");
      this._languageCombo.Items.Add("Italiano");
      this._languageCombo.Items.Add("Français");
      this._languageCombo.Items.Add("Español");
      this._languageCombo.Items.Add("Deutsch");
      this._languageCombo.Items.Add("日本語");
      // The default is set before SelectedIndexChanged is subscribed, so the initial selection
      // does not trigger a language change or a settings save.
      this._languageCombo.SelectedIndex = 1;
      // Both display-name caches are emptied before ApplyLanguage, so names are rebuilt in the new
      // language instead of coming back in the old one. Rows are then refreshed, and the choice is
      // saved last. The whole change runs under RunUiProgress.
      this._languageCombo.SelectedIndexChanged += (s, e) => this.RunUiProgress("Changing language", () =>
      {
        this._ecuDisplayNameCache.Clear();
        this._functionLanguageCache.Clear();
        this.ApplyLanguage();
        this.RefreshMappedTextRows();
        this.SaveSettings();
      });
      // Kept in a field so that the AI button created later in this method can be moved into the
      // same header panel.
      this._headerCommandPanel = langPanel;
      langPanel.Controls.Add(this._simulationFaultsButton);
      langPanel.Controls.Add(this._languageCombo);
      // The header controls are re-laid out on three triggers: the panel's own layout, the Faults
      // button being shown or hidden, and the combo changing size.
      langPanel.Layout += (s, e) => this.LayoutHeaderLanguageControls(langPanel);
      this._simulationFaultsButton.VisibleChanged += (s, e) => this.LayoutHeaderLanguageControls(langPanel);
      this._languageCombo.SizeChanged += (s, e) => this.LayoutHeaderLanguageControls(langPanel);
      headerLayout.Controls.Add(langPanel, 2, 0);
      // The selector strip has five columns: logo 112 px, Interface 330 px, Model 390 px, ECU
      // taking the remaining width, and Connection 260 px. The bottom padding of 8 keeps a gap
      // above the body.
      TableLayoutPanel selectorLayout = new TableLayoutPanel();
      selectorLayout.Dock = DockStyle.Fill;
      selectorLayout.RowCount = 1;
      selectorLayout.ColumnCount = 5;
      selectorLayout.Padding = new Padding(0, 0, 0, 8);
      selectorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112f));
      selectorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330f));
      selectorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 390f));
      selectorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      selectorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260f));
      rootLayout.Controls.Add(selectorLayout, 0, 1);
      this._headerLogoHost = new Panel();
      this._headerLogoHost.Dock = DockStyle.Fill;
      this._headerLogoHost.Margin = new Padding(0, 0, 12, 0);
      this._headerLogoHost.Padding = new Padding(12, 10, 8, 10);
      this._headerLogoHost.BackColor = Color.Transparent;
      this._headerLogo = new PictureBox();
      this._headerLogo.Dock = DockStyle.Fill;
      this._headerLogo.SizeMode = PictureBoxSizeMode.Zoom;
      this._headerLogo.BackColor = Color.Transparent;
      // Runs once the picture box exists but before it is added to its host, so the brand visuals
      // are set on the logo control itself.
      this.UpdateBrandVisuals();
      this._headerLogoHost.Controls.Add(this._headerLogo);
      this._j2534Panel = new GroupBox();
      this._j2534Panel.Text = "Interface";
      this._j2534Panel.Dock = DockStyle.Fill;
      this._j2534Panel.Margin = new Padding(0, 0, 12, 0);
      this._modelPanel = new GroupBox();
      this._modelPanel.Text = "Model";
      this._modelPanel.Dock = DockStyle.Fill;
      this._modelPanel.Margin = new Padding(0, 0, 12, 0);
      this._ecuPanel = new GroupBox();
      this._ecuPanel.Text = "ECU";
      this._ecuPanel.Dock = DockStyle.Fill;
      this._ecuPanel.Margin = new Padding(0, 0, 12, 0);
      this._connectionPanel = new GroupBox();
      this._connectionPanel.Text = "Connection";
      this._connectionPanel.Dock = DockStyle.Fill;
      this._connectionPanel.Margin = new Padding(0);
      selectorLayout.Controls.Add(this._headerLogoHost, 0, 0);
      selectorLayout.Controls.Add(this._j2534Panel, 1, 0);
      selectorLayout.Controls.Add(this._modelPanel, 2, 0);
      selectorLayout.Controls.Add(this._ecuPanel, 3, 0);
      selectorLayout.Controls.Add(this._connectionPanel, 4, 0);
      // These run after each group box has been created and placed, because each one fills the
      // group box stored in the matching field.
      this.BuildJ2534Panel();
      this.BuildModelPanel();
      this.BuildEcuPanel();
      this.BuildConnectionPanel();
      // The body is split 61/39 between the Main Diagnostics group and the tab control with Log
      // and ECU Info.
      TableLayoutPanel bodyLayout = new TableLayoutPanel();
      bodyLayout.Dock = DockStyle.Fill;
      bodyLayout.RowCount = 2;
      bodyLayout.ColumnCount = 1;
      bodyLayout.Padding = new Padding(0);
      bodyLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 61f));
      bodyLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 39f));
      rootLayout.Controls.Add(bodyLayout, 0, 2);
      this._sessionPanel = new GroupBox();
      this._sessionPanel.Text = "Main Diagnostics";
      this._sessionPanel.Dock = DockStyle.Fill;
      this._sessionPanel.Padding = new Padding(8);
      this._sessionPanel.Margin = new Padding(2, 0, 2, 6);
      bodyLayout.Controls.Add(this._sessionPanel, 0, 0);
      // Session rows: 44 px for the centred button bar, 26 px for the fault status text, and the
      // rest for whichever middle view is shown.
      TableLayoutPanel sessionLayout = new TableLayoutPanel();
      sessionLayout.Dock = DockStyle.Fill;
      sessionLayout.RowCount = 3;
      sessionLayout.ColumnCount = 1;
      sessionLayout.Padding = new Padding(6);
      sessionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
      sessionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
      sessionLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
      this._sessionPanel.Controls.Add(sessionLayout);
      this._viewFaultsButton = null;
      this._viewParamsButton = null;
      // Column 3, "Fault Finding", is addressed by position in the click handler below, so its
      // position must not change.
      this._faultResultsGrid = MakeGrid(new string[4]
      {
        "Type",
        "Code",
        "Description",
        "Fault Finding"
      });
      this.ConfigureFaultResultsGridColumns();
      // Each click passes through up to three stages. The all-OBD2 rescan handler may claim it
      // first. Next, a Fault Finding cell whose trimmed text is "Rescan" or "Re-scan" (any case)
      // re-reads faults. Otherwise the row's help is captured, and the help window opens only when
      // column 3 was clicked. For example, clicking the Description cell of row 2 captures row 2
      // without opening help.
      this._faultResultsGrid.CellClick += (sender, e) =>
      {
        if (this.HandleAllObd2FaultGridRescanClick(e.RowIndex, e.ColumnIndex))
          return;
        // Header clicks arrive with RowIndex -1, and the upper bound guards against a row index
        // past the end. A null cell value is read as an empty string.
        if (e.ColumnIndex == 3 && e.RowIndex >= 0 && e.RowIndex < this._faultResultsGrid.Rows.Count)
        {
          string cellText = (this._faultResultsGrid.Rows[e.RowIndex].Cells[3].Value ?? string.Empty).ToString().Trim();
          if (string.Equals(cellText, "Rescan", StringComparison.OrdinalIgnoreCase) || string.Equals(cellText, "Re-scan", StringComparison.OrdinalIgnoreCase))
          {
            this.RunMainDiagnosticButtonAction("Rescan Fault Codes", () =>
            {
              this.ShowMiddleView("faults");
              this.ReadFaultResults();
            });
            return;
          }
        }
        this.CaptureFaultHelpFromRow(e.RowIndex);
        if (e.ColumnIndex != 3)
          return;
        this.OpenSelectedFaultHelp();
      };
      // A double click opens help from any column. It still lets the rescan handler claim the
      // click first.
      this._faultResultsGrid.CellDoubleClick += (sender, e) =>
      {
        if (this.HandleAllObd2FaultGridRescanClick(e.RowIndex, e.ColumnIndex))
          return;
        this.CaptureFaultHelpFromRow(e.RowIndex);
        this.OpenSelectedFaultHelp();
      };
      this._faultStatusLabel = new Label();
      this._faultStatusLabel.Text = "Not read";
      this._faultStatusLabel.Dock = DockStyle.Fill;
      this._faultStatusLabel.TextAlign = ContentAlignment.MiddleLeft;
      this._faultStatusLabel.ForeColor = Color.DimGray;
      this._faultStatusLabel.Padding = new Padding(2, 0, 0, 0);
      // The 50%/auto/50% columns, together with the flow panel's Anchor of None and its
      // grow-and-shrink auto-size, keep the button row centred however wide the form is.
      TableLayoutPanel buttonBarLayout = new TableLayoutPanel();
      buttonBarLayout.Dock = DockStyle.Fill;
      buttonBarLayout.RowCount = 1;
      buttonBarLayout.ColumnCount = 3;
      buttonBarLayout.Padding = new Padding(0, 4, 0, 4);
      buttonBarLayout.Margin = new Padding(0);
      buttonBarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
      buttonBarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      buttonBarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
      buttonBarLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
      FlowLayoutPanel buttonBar = new FlowLayoutPanel();
      buttonBar.AutoSize = true;
      buttonBar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
      buttonBar.Dock = DockStyle.None;
      buttonBar.Anchor = AnchorStyles.None;
      buttonBar.FlowDirection = FlowDirection.LeftToRight;
      buttonBar.WrapContents = false;
      buttonBar.Padding = new Padding(0);
      buttonBar.Margin = new Padding(0);
      this._liveButton = MakeActionButton("▶  Start Live Data", 150);
      this._readParamsButton = MakeActionButton("Read Parameters", 145);
      this._readFaultsButton = MakeActionButton("Read Faults", 120);
      this._clearFaultsButton = MakeActionButton("Clear Results", 130);
      this._printButton = MakeActionButton("Print", 115);
      this._saveReportButton = MakeActionButton("Save Report", 130);
      this._aiControlButton = MakeActionButton("AI", 72);
      this._openHelpButton = MakeActionButton("Fault Finding", 135);
      this._viewActuatorsButton = MakeActionButton("Actions", 130);
      this._viewCyclesButton = null;
      this._viewProgrammingButton = MakeActionButton("Coding", 120);
      this._viewProcedureButton = MakeActionButton("Procedure", 125);
      // The AI button receives the same margins as the others but is not added to the bar. The
      // block below moves it into the header command panel, where its margin is reset to zero.
      ApplyCenteredButtonBarMargins(new Button[] { this._liveButton, this._readParamsButton, this._readFaultsButton, this._openHelpButton, this._clearFaultsButton, this._viewActuatorsButton, this._viewProgrammingButton, this._viewProcedureButton, this._printButton, this._saveReportButton, this._aiControlButton });
      buttonBar.Controls.Add(this._liveButton);
      buttonBar.Controls.Add(this._readParamsButton);
      buttonBar.Controls.Add(this._readFaultsButton);
      buttonBar.Controls.Add(this._openHelpButton);
      buttonBar.Controls.Add(this._clearFaultsButton);
      buttonBar.Controls.Add(this._viewActuatorsButton);
      buttonBar.Controls.Add(this._viewProgrammingButton);
      buttonBar.Controls.Add(this._viewProcedureButton);
      buttonBar.Controls.Add(this._printButton);
      buttonBar.Controls.Add(this._saveReportButton);
      // The AI button is given the same fixed 58x22 size as the Faults button so both fit the
      // header row. The header is laid out again at once because a control was just added.
      if (this._aiControlButton != null && this._headerCommandPanel != null)
      {
        this._aiControlButton.Width = 58;
        this._aiControlButton.Height = 22;
        this._aiControlButton.MinimumSize = new Size(58, 22);
        this._aiControlButton.MaximumSize = new Size(58, 22);
        this._aiControlButton.Margin = new Padding(0);
        this._aiControlButton.Padding = new Padding(0);
        this._aiControlButton.FlatAppearance.BorderSize = 1;
        this._headerCommandPanel.Controls.Add(this._aiControlButton);
        this.LayoutHeaderLanguageControls(this._headerCommandPanel);
      }
      // Most main buttons go through RunMainDiagnosticButtonAction with a label. Save Report and
      // AI call their methods directly.
      this._liveButton.Click += (s, e) => this.RunMainDiagnosticButtonAction("Start Live Data", () => this.StartLive());
      this._readParamsButton.Click += (s, e) => this.RunMainDiagnosticButtonAction("Read Parameters", () => this.ReadParameterSnapshot(true));
      this._clearFaultsButton.Click += (s, e) => this.RunMainDiagnosticButtonAction("Clear Results", () => this.HandleClearResultsClick());
      // The faults view is switched to before reading, so the results land in the grid that is
      // visible.
      this._readFaultsButton.Click += (s, e) => this.RunMainDiagnosticButtonAction("Read Faults", () =>
      {
        this.ShowMiddleView("faults");
        this.ReadFaultResults();
      });
      // The catalogue must be connected first. The help captured from a grid click is cleared so
      // the catalog opens from the current selection alone.
      this._openHelpButton.Click += (s, e) => this.RunMainDiagnosticButtonAction("Fault Finding", () =>
      {
        if (!this.EnsureCatalogueConnectedForMainDiagnostics("Fault Finding"))
          return;
        this._selectedFaultHelp = null;
        this.OpenFaultFindingCatalogForCurrentSelection();
      });
      // Both actuator rows and cycle rows are loaded, because the Actions view shows the two grids
      // side by side. The safety message is shown after the view is visible.
      this._viewActuatorsButton.Click += (s, e) => this.RunMainDiagnosticButtonAction("Actions", () =>
      {
        if (!this.EnsureCatalogueConnectedForMainDiagnostics("Actions"))
          return;
        this.LoadActuatorRowsFromDefinition();
        this.LoadCycleRowsFromDefinition();
        this.ShowMiddleView("actuators");
        this.SetStatus("Actions shown. Actuators and Cycles are available side by side.");
        this.AppendLog("Actions page opened: Actuators and Cycles shown side by side.");
        this.ShowActuatorSafetyMessage(false);
      });
      this._viewProgrammingButton.Click += (s, e) => this.RunMainDiagnosticButtonAction("Coding", () =>
      {
        if (!this.EnsureCatalogueConnectedForMainDiagnostics("Coding"))
          return;
        this.LoadProgrammingCodingRowsFromDefinition();
        this.ShowMiddleView("programming");
        this.SetStatus("Coding shown. PRO license required. Click a guided procedure to continue.");
        this.AppendLog("Coding page opened.");
      });
      // Like Actions and Coding, this page needs a connected catalogue. It loads the guided
      // procedure rows before the view is shown.
      this._viewProcedureButton.Click += (s, e) => this.RunMainDiagnosticButtonAction("Procedure", () =>
      {
        if (!this.EnsureCatalogueConnectedForMainDiagnostics("Procedure"))
          return;
        this.LoadGuidedProcedureRowsFromDefinition();
        this.ShowMiddleView("procedures");
        this.SetStatus("Procedure page shown. Guided procedures are ECU-based and ready.");
        this.AppendLog("Procedure page opened: ECU-based guided procedures loaded.");
      });
      this._printButton.Click += (s, e) => this.RunMainDiagnosticButtonAction("Print", () => this.PrintCurrentReport());
      this._saveReportButton.Click += (s, e) => this.OpenSaveReportChoiceFromButton("Save Report");
      if (this._aiControlButton != null)
        this._aiControlButton.Click += (s, e) => this.OpenAiControlPanel();
      buttonBarLayout.Controls.Add(buttonBar, 1, 0);
      sessionLayout.Controls.Add(buttonBarLayout, 0, 0);
      sessionLayout.Controls.Add(this._faultStatusLabel, 0, 1);
      // Column 7 starts as a text column and is replaced below by a checkbox column at the same
      // index. Code that uses index 7 therefore still finds "Select".
      this._paramGrid = MakeGrid(new string[8]
      {
        "Name",
        "Value",
        "Unit",
        "Min",
        "Max",
        "Address",
        "View",
        "Select"
      });
      this._actuatorGrid = MakeGrid(new string[4]
      {
        "Actuator",
        "Description",
        "License",
        "Run"
      });
      this._cycleGrid = MakeGrid(new string[4]
      {
        "Cycle",
        "Description",
        "License",
        "Run"
      });
      // Only these two grids translate their headers while they are being built. The other grids
      // use the literal English headers.
      this._programmingGrid = MakeGrid(new string[4]
      {
        this.TranslateUiRuntimeText("Function"),
        this.TranslateUiRuntimeText("Type"),
        "License",
        this.TranslateUiRuntimeText("Guided Procedure")
      });
      this._procedureGrid = MakeGrid(new string[2]
      {
        this.TranslateUiRuntimeText("Procedure"),
        this.TranslateUiRuntimeText("Type")
      });
      MakeRunColumnButtonLike(this._actuatorGrid);
      MakeRunColumnButtonLike(this._cycleGrid);
      MakeFunctionColumnButtonLike(this._programmingGrid);
      MakeFunctionColumnButtonLike(this._procedureGrid);
      // The text Select column is swapped for a two-state checkbox column with boolean true/false
      // values. If anything throws, the exception is swallowed and the grid keeps whatever columns
      // it has at that point.
      try
      {
        DataGridViewCheckBoxColumn selectCheckColumn = new DataGridViewCheckBoxColumn();
        selectCheckColumn.HeaderText = "Select";
        selectCheckColumn.Name = "Select";
        selectCheckColumn.Width = 58;
        selectCheckColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
        selectCheckColumn.TrueValue = true;
        selectCheckColumn.FalseValue = false;
        selectCheckColumn.ThreeState = false;
        this._paramGrid.Columns.RemoveAt(7);
        this._paramGrid.Columns.Insert(7, selectCheckColumn);
        this._paramGrid.Columns[7].DisplayIndex = 0;
      }
      catch
      {
      }
      MakeNamedColumnButtonLike(this._paramGrid, "View", 6);
      // Runs after the Select column swap and the button-like column styling of every grid.
      this.AttachAiToFunctionGrid(this._faultResultsGrid, "Fault Results");
      this.AttachAiToFunctionGrid(this._paramGrid, "Parameters");
      this.AttachAiToFunctionGrid(this._actuatorGrid, "Actions / Actuators");
      this.AttachAiToFunctionGrid(this._cycleGrid, "Actions / Cycles");
      this.AttachAiToFunctionGrid(this._programmingGrid, "Coding");
      this.AttachAiToFunctionGrid(this._procedureGrid, "Procedure");
      // Each fixed width is paired with AutoSizeMode None, because a column's auto-size mode would
      // otherwise decide its width and override the value set here.
      this._actuatorGrid.Columns[2].Width = 230;
      this._actuatorGrid.Columns[2].MinimumWidth = 140;
      this._actuatorGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
      this._actuatorGrid.Columns[3].Width = 72;
      this._actuatorGrid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
      this._cycleGrid.Columns[2].Width = 230;
      this._cycleGrid.Columns[2].MinimumWidth = 140;
      this._cycleGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
      this._cycleGrid.Columns[3].Width = 72;
      this._cycleGrid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
      this._programmingGrid.Columns[1].Width = 230;
      this._programmingGrid.Columns[1].MinimumWidth = 170;
      this._programmingGrid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
      this._programmingGrid.Columns[2].Width = 135;
      this._programmingGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
      this._procedureGrid.Columns[1].Width = 245;
      this._procedureGrid.Columns[1].MinimumWidth = 180;
      this._procedureGrid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
      this._paramGrid.Columns[3].Width = 90;
      this._paramGrid.Columns[3].MinimumWidth = 55;
      this._paramGrid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
      this._paramGrid.Columns[4].Width = 90;
      this._paramGrid.Columns[4].MinimumWidth = 55;
      this._paramGrid.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
      this._paramGrid.Columns[6].Width = 120;
      this._paramGrid.Columns[6].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
      this._paramGrid.Columns[7].Width = 58;
      this._paramGrid.Columns[7].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
      this._paramGrid.RowHeadersVisible = false;
      this._paramGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
      // The grid allows editing, but every column is then made read-only, Select included. The
      // checkbox state is changed only by ToggleParameterSelectForGraph in the CellClick handler.
      this._paramGrid.ReadOnly = false;
      foreach (DataGridViewColumn column in this._paramGrid.Columns)
        column.ReadOnly = true;
      this._paramGrid.Columns[7].ReadOnly = true;
      this._paramGrid.Columns[6].Visible = true;
      this._paramGrid.Columns[7].Visible = true;
      // The display order puts Select first, followed by Name through View in their index order.
      // Name fills the spare width with a 260 px minimum. The column indices are unchanged, so
      // code that addresses columns by index is unaffected.
      try
      {
        this._paramGrid.Columns[7].DisplayIndex = 0;
        this._paramGrid.Columns[0].DisplayIndex = 1;
        this._paramGrid.Columns[1].DisplayIndex = 2;
        this._paramGrid.Columns[2].DisplayIndex = 3;
        this._paramGrid.Columns[3].DisplayIndex = 4;
        this._paramGrid.Columns[4].DisplayIndex = 5;
        this._paramGrid.Columns[5].DisplayIndex = 6;
        this._paramGrid.Columns[5].MinimumWidth = 80;
        this._paramGrid.Columns[6].DisplayIndex = 7;
        this._paramGrid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        this._paramGrid.Columns[0].MinimumWidth = 260;
      }
      catch
      {
      }
      // New rows get their graph cell set up as they arrive. The loop is bounded both by the
      // event's range and by Rows.Count: with RowIndex 5 and RowCount 3 it visits rows 5, 6 and 7.
      // Failures are swallowed so that adding rows is not interrupted.
      this._paramGrid.RowsAdded += (sender, e) =>
      {
        try
        {
          for (int index = e.RowIndex; index < e.RowIndex + e.RowCount && index < this._paramGrid.Rows.Count; ++index)
            this.ApplyParameterGraphCell(this._paramGrid.Rows[index]);
        }
        catch
        {
        }
      };
      this._actuatorGrid.CellClick += (sender, e) =>
      {
        // Only the "Run" column starts an actuator. It is found by name, because the "Ask AI"
        // column is added after it.
        if (e.RowIndex < 0 || e.ColumnIndex != this._actuatorGrid.Columns["Run"].Index)
          return;
        this.RunActuatorRowClick(e.RowIndex);
      };
      this._cycleGrid.CellClick += (sender, e) =>
      {
        // Same rule as the actuator grid: only the "Run" column starts a cycle.
        if (e.RowIndex < 0 || e.ColumnIndex != this._cycleGrid.Columns["Run"].Index)
          return;
        this.RunCycleRowClick(e.RowIndex);
      };
      // Any data cell in a Coding row starts that row's action. Header clicks (RowIndex -1) are
      // ignored.
      this._programmingGrid.CellClick += (sender, e) =>
      {
        if (e.RowIndex < 0)
          return;
        this.RunProgrammingRowClick(e.RowIndex);
      };
      // Select and View are looked up through ParamColumnIndex, with 7 and 6 as fallbacks. A
      // Select click toggles the row for graphing. A View click opens the live view only when
      // IsParameterActionCellActive allows it for that row.
      this._paramGrid.CellClick += (sender, e) =>
      {
        if (e.RowIndex < 0)
          return;
        int selectColumn = this.ParamColumnIndex("Select", 7);
        int viewColumn = this.ParamColumnIndex("View", 6);
        if (e.ColumnIndex == selectColumn)
        {
          this.ToggleParameterSelectForGraph(e.RowIndex);
        }
        else
        {
          if (e.ColumnIndex != viewColumn || !this.IsParameterActionCellActive(e.RowIndex))
            return;
          this.OpenLiveParameterViewForRow(e.RowIndex);
        }
      };
      // A double click follows the same rule as a single click on View, so both paths check
      // IsParameterActionCellActive.
      this._paramGrid.CellDoubleClick += (sender, e) =>
      {
        if (e.RowIndex < 0 || e.ColumnIndex != this.ParamColumnIndex("View", 6) || !this.IsParameterActionCellActive(e.RowIndex))
          return;
        this.OpenLiveParameterViewForRow(e.RowIndex);
      };
      // Together with the dirty-state handler below, a cell edit is committed as soon as the cell
      // becomes dirty, rather than waiting for the user to leave the cell.
      this._paramGrid.EditMode = DataGridViewEditMode.EditOnEnter;
      this._paramGrid.CurrentCellDirtyStateChanged += (sender, e) =>
      {
        try
        {
          if (this._paramGrid == null || !this._paramGrid.IsCurrentCellDirty)
            return;
          this._paramGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
        catch
        {
        }
      };
      // A click on any data cell selects that guided procedure row. Header clicks (RowIndex -1)
      // are ignored.
      this._procedureGrid.CellClick += (sender, e) =>
      {
        if (e.RowIndex < 0)
          return;
        this.SelectGuidedProcedureRow(e.RowIndex);
      };
      // All five middle views are stacked in one docked panel. ShowMiddleView decides which of
      // them is visible. The start state is an empty fault placeholder with the faults view
      // showing.
      this._workshopPanel = this.BuildActuatorsCyclesMainDiagnosticsPanel();
      this._procedurePanel = this.BuildProcedureMainDiagnosticsPanel();
      this._middleContentPanel = new Panel();
      this._middleContentPanel.Dock = DockStyle.Fill;
      this._middleContentPanel.Controls.Add(this._faultResultsGrid);
      this._middleContentPanel.Controls.Add(this._paramGrid);
      this._middleContentPanel.Controls.Add(this._workshopPanel);
      this._middleContentPanel.Controls.Add(this._programmingGrid);
      this._middleContentPanel.Controls.Add(this._procedurePanel);
      sessionLayout.Controls.Add(this._middleContentPanel, 0, 2);
      this.ClearFaultResultsPlaceholder();
      this.ShowMiddleView("faults");
      this._tabs = new TabControl();
      this._tabs.Dock = DockStyle.Fill;
      this._tabs.Margin = new Padding(2, 0, 2, 0);
      bodyLayout.Controls.Add(this._tabs, 0, 1);
      this._infoGrid = MakeGrid(new string[2]
      {
        "Field",
        "Value"
      });
      // A fixed-width font with no word wrap, plus a vertical scroll bar, for the raw log text.
      this._rawLog = new TextBox();
      this._rawLog.Dock = DockStyle.Fill;
      this._rawLog.Multiline = true;
      this._rawLog.ScrollBars = ScrollBars.Vertical;
      this._rawLog.WordWrap = false;
      this._rawLog.Font = new Font("Consolas", 9f);
      // A 42 px row holds the log buttons and switches. The text box takes the remaining height.
      TableLayoutPanel logLayout = new TableLayoutPanel();
      logLayout.Dock = DockStyle.Fill;
      logLayout.RowCount = 2;
      logLayout.ColumnCount = 1;
      logLayout.Padding = new Padding(0);
      logLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
      logLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
      FlowLayoutPanel logButtonBar = new FlowLayoutPanel();
      logButtonBar.Dock = DockStyle.Fill;
      logButtonBar.FlowDirection = FlowDirection.LeftToRight;
      logButtonBar.WrapContents = false;
      logButtonBar.Padding = new Padding(0, 3, 0, 2);
      this._saveRawLogButton = MakeActionButton("Save Report", 120);
      this._saveRawLogButton.Click += (s, e) => this.OpenSaveReportChoiceFromButton("Save Report");
      this._clearLogButton = MakeActionButton("Clear Log", 120);
      this._clearLogButton.Click += (s, e) => this.ClearLogWindow();
      this._aiReplyButton = MakeActionButton("Reply", 90);
      this._aiReplyButton.Click += (s, e) => this.ReplyToAiFromTxRxLog();
      this._liveRecordSwitch = new CheckBox();
      this._liveRecordSwitch.Text = "Record Live Data";
      this._liveRecordSwitch.AutoSize = false;
      this._liveRecordSwitch.Width = 150;
      this._liveRecordSwitch.Height = 28;
      this._liveRecordSwitch.Margin = new Padding(0, 7, 10, 0);
      this._liveRecordSwitch.Checked = false;
      // Checking the switch arms a new recording: it clears the samples and the per-value minima
      // and maxima, then stamps the start time. Unchecking only logs the sample count and keeps
      // the samples, so Save Live and Playback can still use them.
      this._liveRecordSwitch.CheckedChanged += (s, e) =>
      {
        if (this._liveRecordSwitch.Checked)
        {
          this._liveRecordingPoints.Clear();
          this._liveRecordMin.Clear();
          this._liveRecordMax.Clear();
          this._liveRecordingStart = DateTime.Now;
          this.AppendLog("Live Data recording armed. Selected parameter rows will be recorded; if nothing is selected, all live values are recorded.");
        }
        else
          this.AppendLog("Live Data recording stopped. Samples: " + this._liveRecordingPoints.Count.ToString());
      };
      this._developerModeSwitch = new CheckBox();
      this._developerModeSwitch.Text = "Developer mode";
      this._developerModeSwitch.AutoSize = false;
      this._developerModeSwitch.Width = 150;
      this._developerModeSwitch.Height = 28;
      this._developerModeSwitch.Margin = new Padding(0, 7, 10, 0);
      // The initial state is set before the handler is attached, so it does not call
      // SetDeveloperModeRuntime.
      this._developerModeSwitch.Checked = this.IsDeveloperMode();
      this._developerModeSwitch.CheckedChanged += (s, e) =>
      {
        // Stops re-entry while the switch is being updated by code, so only a change made by the
        // user is passed on with the "developer-mode-checkbox" source tag.
        if (this._updatingDeveloperModeSwitch)
          return;
        this.SetDeveloperModeRuntime(this._developerModeSwitch.Checked, "developer-mode-checkbox");
      };
      this._saveLiveRecordingButton = MakeActionButton("Save Live", 105);
      this._saveLiveRecordingButton.Click += (s, e) => this.SaveLiveRecordingAs();
      this._playLiveRecordingButton = MakeActionButton("Playback", 105);
      this._playLiveRecordingButton.Click += (s, e) => this.OpenLiveRecordingPlayback();
      logButtonBar.Controls.Add(this._saveRawLogButton);
      logButtonBar.Controls.Add(this._clearLogButton);
      logButtonBar.Controls.Add(this._aiReplyButton);
      logButtonBar.Controls.Add(this._liveRecordSwitch);
      logButtonBar.Controls.Add(this._developerModeSwitch);
      logButtonBar.Controls.Add(this._saveLiveRecordingButton);
      logButtonBar.Controls.Add(this._playLiveRecordingButton);
      logLayout.Controls.Add(logButtonBar, 0, 0);
      logLayout.Controls.Add(this._rawLog, 0, 1);
      this._tabs.TabPages.Add(MakePage("Log", logLayout));
      this._tabs.TabPages.Add(MakePage("ECU Info", this._infoGrid));
      // Printing goes through this single document object. PrintDocument_PrintPage renders each
      // page.
      this._printDocument = new System.Drawing.Printing.PrintDocument();
      this._printDocument.DocumentName = "SelsaNex SDx J2534 Report";
      this._printDocument.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.PrintDocument_PrintPage);
      // Status bar columns: the status text fills the width, 220 px for the progress bar, 300 px
      // for the action dot and label, and 104 px for the three connection lights.
      TableLayoutPanel statusLayout = new TableLayoutPanel();
      statusLayout.Dock = DockStyle.Fill;
      statusLayout.RowCount = 1;
      statusLayout.ColumnCount = 4;
      statusLayout.BackColor = this.BackColor;
      statusLayout.Padding = new Padding(0, 0, 0, 0);
      statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220f));
      statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300f));
      statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104f));
      this._statusBox = new TextBox();
      this._statusBox.Dock = DockStyle.Fill;
      this._statusBox.BorderStyle = BorderStyle.None;
      this._statusBox.ReadOnly = true;
      this._statusBox.Text = "Ready";
      this._statusBox.BackColor = this.BackColor;
      statusLayout.Controls.Add(this._statusBox, 0, 0);
      // A marquee bar with no fixed end point. It stays hidden until it is shown while a mode
      // switch is running.
      this._modeSwitchProgress = new ProgressBar();
      this._modeSwitchProgress.Dock = DockStyle.Fill;
      this._modeSwitchProgress.Style = ProgressBarStyle.Marquee;
      this._modeSwitchProgress.MarqueeAnimationSpeed = 28;
      this._modeSwitchProgress.Visible = false;
      this._modeSwitchProgress.Margin = new Padding(6, 5, 10, 5);
      statusLayout.Controls.Add(this._modeSwitchProgress, 1, 0);
      FlowLayoutPanel actionStatusPanel = new FlowLayoutPanel();
      actionStatusPanel.Dock = DockStyle.Fill;
      actionStatusPanel.FlowDirection = FlowDirection.LeftToRight;
      actionStatusPanel.WrapContents = false;
      actionStatusPanel.Padding = new Padding(4, 0, 0, 0);
      actionStatusPanel.Margin = new Padding(0);
      // The action dot is made by the same helper as the connection lights. SetActionStatus at the
      // end of the method gives it its idle colour.
      this._actionDot = MakeConnectionDot();
      this._actionLabel = new Label();
      this._actionLabel.Text = "Action idle";
      this._actionLabel.AutoSize = false;
      this._actionLabel.Width = 260;
      this._actionLabel.Height = 22;
      this._actionLabel.Margin = new Padding(0, 2, 0, 0);
      this._actionLabel.TextAlign = ContentAlignment.MiddleLeft;
      this._actionLabel.ForeColor = Color.DimGray;
      actionStatusPanel.Controls.Add(this._actionDot);
      actionStatusPanel.Controls.Add(this._actionLabel);
      statusLayout.Controls.Add(actionStatusPanel, 2, 0);
      FlowLayoutPanel lightsPanel = new FlowLayoutPanel();
      lightsPanel.Dock = DockStyle.Fill;
      lightsPanel.FlowDirection = FlowDirection.LeftToRight;
      lightsPanel.WrapContents = false;
      lightsPanel.Padding = new Padding(18, 0, 0, 0);
      lightsPanel.Margin = new Padding(0);
      this._redDot = MakeConnectionDot();
      this._yellowDot = MakeConnectionDot();
      this._greenDot = MakeConnectionDot();
      // Only the green light is clickable. Its click toggles dark mode.
      this._greenDot.Cursor = Cursors.Hand;
      this._greenDot.Click += (s, e) => this.ToggleDarkModeFromGreenLightSecret();
      lightsPanel.Controls.Add(this._redDot);
      lightsPanel.Controls.Add(this._yellowDot);
      lightsPanel.Controls.Add(this._greenDot);
      statusLayout.Controls.Add(lightsPanel, 3, 0);
      rootLayout.Controls.Add(statusLayout, 0, 3);
      // These final calls need every control above to exist. ApplyLanguage runs last so that it
      // covers all of them, including the grid headers and buttons created earlier.
      this.UpdateConnectionLights();
      this.SetActionStatus("Action idle", Color.Gainsboro);
      this.ApplyLanguage();
    }
  }
}
