/*
 * Builds a WinForms dialog where an operator sends the host app's diagnostic context to an AI
 * router, reads the formatted reply, and confirms any app command the reply proposes. The host
 * supplies everything through delegates: a context string, a key=value diagnostic dump, read and
 * write command executors, and a log sink. Button clicks go through RunAiAction, which does the AI
 * work on a thread-pool thread and hands the reply back with BeginInvoke. Ask and upload replies
 * are then scanned for a JALVALIX_COMMAND line, evaluated, and the matching base token is selected
 * in the Step Confirmation list. ALLOW runs that command through policy blocking, router
 * evaluation and, for writes, a Yes/No dialog before dispatch.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace JallaLix
{
    internal sealed class AiControlPanel : Form
    {
        /// <summary>
        /// Returns the host's free-text app context. BuildAiInput reads it through Invoke when
        /// called from the worker thread, and the result is sanitized and capped before it goes to
        /// the AI.
        /// </summary>
        private readonly Func<string> _contextProvider;
        /// <summary>
        /// Called with a request name ("upload" or "fields") and an empty string. It returns
        /// newline-separated key=value lines, which RunUploadReport and PullDiagnosticFields parse.
        /// </summary>
        private readonly Func<string, string, string> _diagnosticDataProvider;
        /// <summary>
        /// Holds the same delegate as _readOnlyExecutor. ExecuteCommand uses it as the fallback
        /// when the path-specific executor is null.
        /// </summary>
        private readonly Func<string, string> _commandExecutor;
        private readonly Func<string, string> _readOnlyExecutor;
        /// <summary>
        /// Null when the five-argument constructor is used. In that case ExecuteCommand sends
        /// non-read-only commands to _commandExecutor instead.
        /// </summary>
        private readonly Func<string, string> _writeExecutor;
        /// <summary>
        /// Only ever invoked through AppendLogSafe, so a throwing log sink cannot interrupt a UI
        /// flow.
        /// </summary>
        private readonly Action<string> _appendLog;

        private readonly TextBox _promptBox;
        private readonly TextBox _responseBox;
        private readonly ListBox _commandList;
        private readonly Button _askButton;
        private readonly Button _uploadReportButton;
        private readonly Button _explainFaultButton;
        private readonly Button _explainParamsButton;
        private readonly Button _customerReportButton;
        private readonly Button _aiStatusButton;
        private readonly Button _collectButton;
        private readonly Button _activateButton;
        private readonly Button _deactivateButton;
        private readonly Button _allowButton;
        /// <summary>
        /// Hidden from the user but used as the on/off state. RunAiAction and AllowSelectedCommand
        /// refuse to work while it is unchecked, and only the Activate and Deactivate buttons
        /// change it.
        /// </summary>
        private readonly CheckBox _aiActive;
        private readonly CheckBox _liveSessionAssist;
        private readonly Label _statusLabel;
        private readonly Label _pendingLabel;
        /// <summary>
        /// Set on the UI thread before work is queued and cleared inside the BeginInvoke callback.
        /// While it is set, RunAiAction returns silently, so at most one AI action is in flight
        /// from this panel.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// A command taken from an AI reply or from the list selection. While it is non-empty it
        /// takes precedence over the list selection in RefreshPendingLabel and
        /// AllowSelectedCommand. Each path that finishes with it resets it to empty.
        /// </summary>
        private string _pendingAiCommand = string.Empty;
        /// <summary>
        /// When non-empty, RefreshPendingLabel shows the "review evaluation" text instead of the
        /// read-only or write wording. Every path that clears the pending command clears this too.
        /// </summary>
        private string _pendingEvaluationComment = string.Empty;
        /// <summary>
        /// Kept so SelectCommandFromAiText can expand the collapsed confirmation pane after
        /// construction.
        /// </summary>
        private SplitContainer _mainSplit;

        /// <summary>
        /// Single-executor form. The executor becomes the read-only executor and the write executor
        /// is null, so ExecuteCommand routes writes to the same delegate through its fallback.
        /// </summary>
        public AiControlPanel(string title, Func<string> contextProvider, Func<string, string, string> diagnosticDataProvider, Func<string, string> commandExecutor, Action<string> appendLog)
            : this(title, contextProvider, diagnosticDataProvider, commandExecutor, null, appendLog, string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// Separate read and write executors, with no logo and the default prompt text.
        /// </summary>
        public AiControlPanel(string title, Func<string> contextProvider, Func<string, string, string> diagnosticDataProvider, Func<string, string> readOnlyExecutor, Func<string, string> writeExecutor, Action<string> appendLog)
            : this(title, contextProvider, diagnosticDataProvider, readOnlyExecutor, writeExecutor, appendLog, string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// All other constructors end here. The method builds a four-row layout: header, action
        /// buttons, prompt/response plus confirmation split, and close/copy buttons. It then wires
        /// every click handler.
        /// </summary>
        public AiControlPanel(string title, Func<string> contextProvider, Func<string, string, string> diagnosticDataProvider, Func<string, string> readOnlyExecutor, Func<string, string> writeExecutor, Action<string> appendLog, string logoPath, string initialPrompt)
        {
            _contextProvider = contextProvider;
            _diagnosticDataProvider = diagnosticDataProvider;
            _readOnlyExecutor = readOnlyExecutor;
            _writeExecutor = writeExecutor;
            // Aliasing the read-only executor here is what makes ExecuteCommand's fallback reach
            // it for write commands when no write executor was given.
            _commandExecutor = readOnlyExecutor;
            _appendLog = appendLog;

            this.Text = title + " - AI Assistant";
            this.Width = 1160;
            this.Height = 820;
            this.MinimumSize = new Size(980, 700);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = new Font("Segoe UI", 9F);

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.RowCount = 4;
            root.ColumnCount = 1;
            root.Padding = new Padding(10);
            // Row heights in pixels: header 86, action buttons 46, main split fills the rest,
            // bottom buttons 82.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
            this.Controls.Add(root);

            TableLayoutPanel header = new TableLayoutPanel();
            header.Dock = DockStyle.Fill;
            header.ColumnCount = 3;
            header.RowCount = 1;
            header.Padding = new Padding(0);
            header.Margin = new Padding(0);
            // Header columns: a fixed 128-pixel logo, stretching title text, and a fixed 260-pixel
            // activate/deactivate block.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260));
            root.Controls.Add(header, 0, 0);

            PictureBox logo = new PictureBox();
            logo.Dock = DockStyle.Fill;
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Margin = new Padding(4);
            try
            {
                // A missing, blank or unreadable logo path leaves the picture box empty. The
                // surrounding empty catch also swallows load failures, so a bad image file never
                // stops the dialog from opening.
                if (!string.IsNullOrWhiteSpace(logoPath) && System.IO.File.Exists(logoPath))
                {
                    // The image is copied into a new Bitmap and the source is disposed.
                    // Image.FromFile keeps the file locked while the source image is alive;
                    // disposing it releases the file and keeps only the in-memory copy.
                    using (Image src = Image.FromFile(logoPath)) { logo.Image = new Bitmap(src); }
                }
            }
            catch { }
            header.Controls.Add(logo, 0, 0);

            TableLayoutPanel headerText = new TableLayoutPanel();
            headerText.Dock = DockStyle.Fill;
            headerText.RowCount = 3;
            headerText.ColumnCount = 1;
            headerText.Margin = new Padding(8, 4, 4, 4);
            headerText.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            headerText.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            headerText.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            header.Controls.Add(headerText, 1, 0);

            Label headerTitle = new Label();
            headerTitle.Text = "AI Diagnostic Assistant";
            headerTitle.Dock = DockStyle.Fill;
            headerTitle.TextAlign = ContentAlignment.MiddleLeft;
            headerTitle.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            headerText.Controls.Add(headerTitle, 0, 0);

            Label subtitle = new Label();
            subtitle.Text = "Aware of current page, selected function, TX/RX log, faults, parameters and pending command.";
            subtitle.Dock = DockStyle.Fill;
            subtitle.TextAlign = ContentAlignment.MiddleLeft;
            subtitle.ForeColor = Color.DimGray;
            headerText.Controls.Add(subtitle, 0, 1);

            _statusLabel = new Label();
            _statusLabel.Dock = DockStyle.Fill;
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            _statusLabel.ForeColor = Color.DimGray;
            _statusLabel.Text = "AI ready";
            headerText.Controls.Add(_statusLabel, 0, 2);

            TableLayoutPanel controlPanel = new TableLayoutPanel();
            controlPanel.Dock = DockStyle.Fill;
            controlPanel.RowCount = 3;
            controlPanel.ColumnCount = 1;
            controlPanel.Margin = new Padding(4);
            controlPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            controlPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            controlPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            header.Controls.Add(controlPanel, 2, 0);

            _aiActive = new CheckBox();
            _aiActive.Text = "AI activated";
            // Starts checked, so AI actions are allowed as soon as the dialog opens, before
            // Activate is pressed.
            _aiActive.Checked = true;
            _aiActive.Visible = false;
            _liveSessionAssist = new CheckBox();
            _liveSessionAssist.Text = "Live TX/RX awareness";
            _liveSessionAssist.Checked = true;
            _liveSessionAssist.Visible = false;

            FlowLayoutPanel onoff = new FlowLayoutPanel();
            onoff.Dock = DockStyle.Fill;
            onoff.FlowDirection = FlowDirection.LeftToRight;
            onoff.WrapContents = false;
            onoff.Margin = new Padding(0);
            // These two buttons only toggle the hidden _aiActive checkbox and write marker lines
            // to the host log, as wired further down.
            _activateButton = NewButton("Activate", 92);
            _deactivateButton = NewButton("Deactivate", 104);
            onoff.Controls.Add(_activateButton);
            onoff.Controls.Add(_deactivateButton);
            controlPanel.Controls.Add(onoff, 0, 0);

            Label modeNote = new Label();
            modeNote.Text = "Live in TX/RX log";
            modeNote.Dock = DockStyle.Fill;
            modeNote.ForeColor = Color.DimGray;
            controlPanel.Controls.Add(modeNote, 0, 1);
            Label modeNote2 = new Label();
            modeNote2.Text = "AI watches TX/RX and replies when activated.";
            modeNote2.Dock = DockStyle.Fill;
            modeNote2.ForeColor = Color.DimGray;
            controlPanel.Controls.Add(modeNote2, 0, 2);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            buttons.FlowDirection = FlowDirection.LeftToRight;
            buttons.WrapContents = false;
            buttons.Padding = new Padding(0, 5, 0, 5);
            root.Controls.Add(buttons, 0, 1);

            // Each action button maps to an action string in RunAiAction; the click wiring below
            // shows the mapping.
            _askButton = NewButton("Ask AI", 82);
            _explainFaultButton = NewButton("Explain Fault", 112);
            _explainParamsButton = NewButton("Explain Parameters", 150);
            _customerReportButton = NewButton("Customer Report", 132);
            _uploadReportButton = NewButton("Upload Report", 118);
            _aiStatusButton = NewButton("AI Status", 90);
            _collectButton = NewButton("Collect Local", 108);

            buttons.Controls.Add(_askButton);
            buttons.Controls.Add(_explainFaultButton);
            buttons.Controls.Add(_explainParamsButton);
            buttons.Controls.Add(_customerReportButton);
            buttons.Controls.Add(_uploadReportButton);
            buttons.Controls.Add(_aiStatusButton);
            buttons.Controls.Add(_collectButton);

            SplitContainer mainSplit = new SplitContainer();
            mainSplit.Dock = DockStyle.Fill;
            mainSplit.Orientation = Orientation.Vertical;
            // Panel2 holds the Step Confirmation group and is collapsed a few lines below, so this
            // distance matters only once a suggestion expands it.
            mainSplit.SplitterDistance = 690;
            root.Controls.Add(mainSplit, 0, 2);

            SplitContainer promptSplit = new SplitContainer();
            promptSplit.Dock = DockStyle.Fill;
            promptSplit.Orientation = Orientation.Horizontal;
            promptSplit.SplitterDistance = 190;
            mainSplit.Panel1.Controls.Add(promptSplit);

            GroupBox promptGroup = new GroupBox();
            promptGroup.Text = "Question / Situation";
            promptGroup.Dock = DockStyle.Fill;
            promptGroup.Padding = new Padding(8);
            _promptBox = new TextBox();
            _promptBox.Dock = DockStyle.Fill;
            _promptBox.Multiline = true;
            _promptBox.ScrollBars = ScrollBars.Vertical;
            _promptBox.WordWrap = true;
            _promptBox.AcceptsReturn = true;
            // A blank or null initialPrompt falls back to a default request. That default asks the
            // AI to use JALVALIX_COMMAND, the marker SelectCommandFromAiText later looks for.
            _promptBox.Text = string.IsNullOrWhiteSpace(initialPrompt)
                ? "Analyze the current diagnostic state. Use the visible page, selected function and TX/RX log. Suggest safe next steps. Use JALVALIX_COMMAND only for app actions."
                : initialPrompt;
            promptGroup.Controls.Add(_promptBox);
            promptSplit.Panel1.Controls.Add(promptGroup);

            GroupBox responseGroup = new GroupBox();
            responseGroup.Text = "AI Response";
            responseGroup.Dock = DockStyle.Fill;
            responseGroup.Padding = new Padding(8);
            _responseBox = new TextBox();
            _responseBox.Dock = DockStyle.Fill;
            _responseBox.Multiline = true;
            _responseBox.ReadOnly = true;
            _responseBox.ScrollBars = ScrollBars.Vertical;
            _responseBox.WordWrap = true;
            _responseBox.AcceptsReturn = true;
            _responseBox.AcceptsTab = false;
            _responseBox.HideSelection = false;
            responseGroup.Controls.Add(_responseBox);
            promptSplit.Panel2.Controls.Add(responseGroup);

            GroupBox commandGroup = new GroupBox();
            commandGroup.Text = "Step Confirmation";
            commandGroup.Dock = DockStyle.Fill;
            commandGroup.Padding = new Padding(8);
            TableLayoutPanel commandStack = new TableLayoutPanel();
            commandStack.Dock = DockStyle.Fill;
            commandStack.RowCount = 3;
            commandStack.ColumnCount = 1;
            commandStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            commandStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            commandStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            commandGroup.Controls.Add(commandStack);
            _commandList = new ListBox();
            _commandList.Dock = DockStyle.Fill;
            // The list is filled from JalvalixAiCommands.AllCommands and the first entry
            // preselected. With no pending command, ALLOW acts on this selection. An empty list
            // with nothing pending makes ALLOW answer "Select a command first."
            foreach (string cmd in JalvalixAiCommands.AllCommands) { _commandList.Items.Add(cmd); }
            if (_commandList.Items.Count > 0) { _commandList.SelectedIndex = 0; }
            // A selection change copies the selected item into _pendingAiCommand only when nothing
            // is pending. After that, later selection changes leave the pending value alone until
            // ALLOW or a new AI reply resets it.
            _commandList.SelectedIndexChanged += delegate { UpdatePendingFromSelection(); };
            commandStack.Controls.Add(_commandList, 0, 0);
            _pendingLabel = new Label();
            _pendingLabel.Dock = DockStyle.Fill;
            _pendingLabel.TextAlign = ContentAlignment.MiddleLeft;
            _pendingLabel.ForeColor = Color.DimGray;
            _pendingLabel.Text = "Pending AI command: none";
            commandStack.Controls.Add(_pendingLabel, 0, 1);
            _allowButton = new Button();
            _allowButton.Text = "ALLOW - confirm action";
            _allowButton.Dock = DockStyle.Fill;
            _allowButton.BackColor = Color.FromArgb(255, 243, 205);
            _allowButton.FlatStyle = FlatStyle.Flat;
            commandStack.Controls.Add(_allowButton, 0, 2);
            // The confirmation pane starts collapsed; it opens when the AI suggests a command.
            mainSplit.Panel2.Controls.Add(commandGroup);
            mainSplit.Panel2Collapsed = true;
            _mainSplit = mainSplit;

            FlowLayoutPanel bottom = new FlowLayoutPanel();
            bottom.Dock = DockStyle.Fill;
            bottom.FlowDirection = FlowDirection.RightToLeft;
            bottom.WrapContents = false;
            bottom.Padding = new Padding(0, 18, 0, 0);
            root.Controls.Add(bottom, 0, 3);

            Button close = NewButton("Close", 80);
            Button copyResponse = NewButton("Copy Response", 118);
            Button copyContext = NewButton("Copy Context", 112);
            bottom.Controls.Add(close);
            bottom.Controls.Add(copyResponse);
            bottom.Controls.Add(copyContext);

            // The action strings must match the ones compared in RunAiAction's worker; any other
            // string falls through to RunAskAi. Only upload passes reportMode true.
            _askButton.Click += delegate { RunAiAction("ask", false); };
            _uploadReportButton.Click += delegate { RunAiAction("upload", true); };
            _explainFaultButton.Click += delegate { RunAiAction("fault", false); };
            _explainParamsButton.Click += delegate { RunAiAction("params", false); };
            _customerReportButton.Click += delegate { RunAiAction("customer", false); };
            _aiStatusButton.Click += delegate { ShowAiStatus(); };
            _activateButton.Click += delegate
            {
                // Only the checkbox changes behaviour; the marker string goes to the host log
                // callback, and the response box gets a plain confirmation.
                _aiActive.Checked = true;
                AppendLogSafe("__JALVALIX_AI_ACTIVATE__");
                SetResponse("AI Live activated in TX/RX log.");
            };
            _deactivateButton.Click += delegate
            {
                _aiActive.Checked = false;
                AppendLogSafe("__JALVALIX_AI_DEACTIVATE__");
                SetResponse("AI Live deactivated.");
            };
            // Writes a report file and prepends a note. Errors from the file write are not caught
            // in this handler.
            _collectButton.Click += delegate { CollectReportToFile(true); };
            // Passing null makes AllowSelectedCommand use the pending AI command, or the list
            // selection if none is pending.
            _allowButton.Click += delegate { AllowSelectedCommand(null); };
            // Copies the same APP CONTEXT / USER REQUEST text that is sent to the AI. A clipboard
            // failure shows its message in the response box instead.
            copyContext.Click += delegate { try { Clipboard.SetText(BuildAiInput(false)); SetResponse("AI context copied."); } catch (Exception ex) { SetResponse(ex.Message); } };
            copyResponse.Click += delegate { try { Clipboard.SetText(_responseBox.Text ?? string.Empty); } catch { } };
            close.Click += delegate { this.Close(); };
            // The status line is refreshed without the network probe on load. The probe only runs
            // from ShowAiStatus, which passes true.
            this.Load += delegate { RefreshStatusLine(false); };
            // Mono leaves the docked text boxes one line high until their group boxes lay out again.
            this.Shown += delegate { _promptBox.Parent.PerformLayout(); _responseBox.Parent.PerformLayout(); };
        }

        /// <summary>
        /// Creates a button with a fixed 32-pixel height and the caller's width, so the flow panels
        /// keep every action button on one row.
        /// </summary>
        private static Button NewButton(string text, int width)
        {
            Button button = new Button();
            button.Text = text;
            button.Width = width;
            button.Height = 32;
            button.Margin = new Padding(3);
            button.FlatStyle = FlatStyle.System;
            return button;
        }

        /// <summary>
        /// Runs on every list selection change, including the one SelectCommandFromAiText triggers
        /// while its extracted command is still pending. In that case the existing pending value is
        /// kept and only the label is redrawn.
        /// </summary>
        private void UpdatePendingFromSelection()
        {
            if (_commandList.SelectedItem == null) { return; }
            if (string.IsNullOrWhiteSpace(_pendingAiCommand))
            {
                _pendingAiCommand = Convert.ToString(_commandList.SelectedItem);
            }
            RefreshPendingLabel();
        }

        private void RefreshPendingLabel()
        {
            // The pending AI command wins over the list selection. Convert.ToString turns the list
            // item into the command text.
            string cmd = !string.IsNullOrWhiteSpace(_pendingAiCommand) ? _pendingAiCommand
                : (_commandList.SelectedItem == null ? string.Empty : Convert.ToString(_commandList.SelectedItem));
            if (string.IsNullOrWhiteSpace(cmd))
            {
                _pendingLabel.Text = "Pending AI command: none";
                _pendingLabel.ForeColor = Color.DimGray;
                return;
            }
            string blocked;
            // The checks run in order of precedence: policy block first, then a stored evaluation
            // note, then read-only, then write. For example, a blocked read-only command still
            // shows the red "Blocked by safety policy" text.
            if (JalvalixAiCommands.IsBlocked(cmd, out blocked))
            {
                _pendingLabel.Text = "Blocked by safety policy: " + blocked;
                _pendingLabel.ForeColor = Color.Firebrick;
                return;
            }
            if (!string.IsNullOrWhiteSpace(_pendingEvaluationComment))
            {
                _pendingLabel.Text = "Review AI evaluation above, then press ALLOW: " + JalvalixAiCommands.Describe(cmd);
                _pendingLabel.ForeColor = Color.DarkOrange;
                return;
            }
            if (JalvalixAiCommands.IsReadOnly(cmd))
            {
                _pendingLabel.Text = "Read-only command can run automatically: " + JalvalixAiCommands.Describe(cmd);
                _pendingLabel.ForeColor = Color.SeaGreen;
                return;
            }
            _pendingLabel.Text = "Write/action command requires ALLOW: " + JalvalixAiCommands.Describe(cmd);
            _pendingLabel.ForeColor = Color.DarkOrange;
        }

        /// <summary>
        /// With probeNetwork false this only reads the router's neutral label. Any exception from
        /// either call shows "AI unavailable" instead of escaping to the caller.
        /// </summary>
        private void RefreshStatusLine(bool probeNetwork)
        {
            try
            {
                if (probeNetwork) { JalvalixAiStatus.Capture(true); }
                _statusLabel.Text = JalvalixAiRouter.NeutralStatusLabel();
            }
            catch { _statusLabel.Text = "AI unavailable"; }
        }

        /// <summary>
        /// Calls Capture(true) on the UI thread, shows its Summary as the whole response, and logs
        /// that the status was viewed.
        /// </summary>
        private void ShowAiStatus()
        {
            JalvalixAiStatusSnapshot snap = JalvalixAiStatus.Capture(true);
            SetResponse(snap.Summary);
            AppendLogSafe("AI status viewed.");
        }

        /// <summary>
        /// The ALLOW path. A command goes through the active check, the policy block list, router
        /// evaluation with the current context, and a confirmation dialog for non-read-only
        /// commands before dispatch. Report-style tokens start the matching AI action; everything
        /// else goes to the host executor.
        /// </summary>
        private void AllowSelectedCommand(string forcedCommand)
        {
            if (!_aiActive.Checked) { SetResponse("AI is deactivated."); return; }
            string cmd = forcedCommand;
            if (string.IsNullOrWhiteSpace(cmd))
            {
                // An explicit forcedCommand wins, then the pending AI command, then the list
                // selection. If all three are blank the method stops with a prompt to select a
                // command.
                cmd = string.IsNullOrWhiteSpace(_pendingAiCommand)
                    ? (_commandList.SelectedItem == null ? string.Empty : Convert.ToString(_commandList.SelectedItem))
                    : _pendingAiCommand;
            }
            if (string.IsNullOrWhiteSpace(cmd)) { SetResponse("Select a command first."); return; }
            string blocked;
            // A policy block is logged with its reason and command, and the label is redrawn. The
            // pending command is not cleared, so it stays visible as blocked.
            if (JalvalixAiCommands.IsBlocked(cmd, out blocked))
            {
                AppendLogSafe("AI ALLOW blocked: " + blocked + " | cmd=" + cmd);
                SetResponse("Blocked by safety policy: " + blocked);
                RefreshPendingLabel();
                return;
            }
            AppendLogSafe("AI ALLOW requested: " + cmd);

            // The router evaluates the command against a fresh BuildAiInput snapshot built here on
            // the UI thread. If the evaluation blocks it, the comment is shown and both pending
            // fields are cleared, so the next ALLOW falls back to the list selection.
            JalvalixAiCommandRouteResult route = JalvalixAiRouter.EvaluateCommand(cmd, BuildAiInput(false));
            if (route.IsBlocked)
            {
                AppendEvaluationComment(route.Comment);
                AppendLogSafe("AI ALLOW blocked by evaluation: " + cmd);
                _pendingAiCommand = string.Empty;
                _pendingEvaluationComment = string.Empty;
                RefreshPendingLabel();
                return;
            }

            // Read-only commands skip the dialog. For any other command, a No in ConfirmCommand
            // returns with the pending command left in place.
            if (!JalvalixAiCommands.IsReadOnly(cmd) && !ConfirmCommand(cmd, route)) { return; }
            try
            {
                string result;
                // Dispatch compares the base token without arguments, so "COLLECT_REPORT" with an
                // argument still takes the local-report branch. The AI-action branches only start
                // background work, so their result text says "started".
                string token = JalvalixAiCommands.BaseToken(cmd);
                if (token == "COLLECT_REPORT") { result = CollectReportToFile(true); }
                else if (token == "UPLOAD_AI_REPORT" || token == "UPLOAD_REPORT") { RunAiAction("upload", true); result = "Upload Report started."; }
                else if (token == "EXPLAIN_FAULT") { RunAiAction("fault", false); result = "Explain Fault started."; }
                else if (token == "EXPLAIN_PARAMETERS") { RunAiAction("params", false); result = "Explain Parameters started."; }
                else if (token == "GENERATE_CUSTOMER_REPORT") { RunAiAction("customer", false); result = "Customer report started."; }
                else { result = ExecuteCommand(cmd, JalvalixAiCommands.IsReadOnly(cmd)); }
                // The log gets at most 160 characters of the result (see ShortResult), while the
                // response box gets the full text prepended above earlier output.
                AppendLogSafe("AI ALLOW executed: " + cmd + " | " + ShortResult(result));
                _pendingAiCommand = string.Empty;
                _pendingEvaluationComment = string.Empty;
                PrependResponse("ALLOW executed: " + JalvalixAiCommands.Describe(cmd) + Environment.NewLine + result);
            }
            catch (Exception ex)
            {
                AppendLogSafe("AI command failed: " + cmd + " | " + ex.Message);
                PrependResponse("AI command failed: " + JalvalixAiSanitize.ForUserDisplay(ex.Message));
            }
        }

        /// <summary>
        /// A blank comment is ignored, so evaluations without commentary add no empty block to the
        /// response.
        /// </summary>
        private void AppendEvaluationComment(string comment)
        {
            if (string.IsNullOrWhiteSpace(comment)) { return; }
            PrependResponse(comment);
        }

        /// <summary>
        /// Keeps log lines short. A 200-character result becomes its first 157 characters plus
        /// "...", exactly 160; results of 160 characters or fewer pass through unchanged.
        /// </summary>
        private static string ShortResult(string result)
        {
            if (string.IsNullOrWhiteSpace(result)) { return string.Empty; }
            return result.Length <= 160 ? result : result.Substring(0, 157) + "...";
        }

        /// <summary>
        /// Shows a Yes/No message box and returns true only for Yes. The high-impact warning comes
        /// from the evaluation's risk tier when one exists. Otherwise it falls back to substring
        /// matching on the base token; for example, any token containing "CLEAR" or "WRITE" gets
        /// the warning.
        /// </summary>
        private bool ConfirmCommand(string command, JalvalixAiCommandRouteResult route)
        {
            JalvalixAiEvaluationResult ev = route == null ? null : route.Evaluation;
            string token = JalvalixAiCommands.BaseToken(command);
            bool m4Write = ev == null
                ? (token.Contains("ACTIVATE") || token.Contains("DEACTIVATE") || token.Contains("CODING")
                   || token.Contains("PROCEDURE") || token.Contains("CYCLE") || token.Contains("CONNECT")
                   || token.Contains("CLEAR") || token.Contains("SCN") || token.Contains("WRITE")
                   || token.Contains("SW_FINDER_DOWNLOAD"))
                : JalvalixAiSafety.IsHighImpactWrite(ev.RiskTier);

            StringBuilder body = new StringBuilder();
            // The router comment, when present, appears above the fixed text so the operator reads
            // the evaluation before the command description.
            if (route != null && !string.IsNullOrWhiteSpace(route.Comment))
            {
                body.AppendLine(route.Comment);
                body.AppendLine();
            }
            body.AppendLine("AI requested action - confirm to execute");
            body.AppendLine();
            body.AppendLine(JalvalixAiCommands.Describe(command));
            body.AppendLine();
            body.AppendLine("Nothing writes or activates until you press ALLOW. The app uses the normal licensed safety path.");
            if (m4Write)
            {
                body.AppendLine().AppendLine("High-impact action - verify vehicle, ignition, and battery before continuing.");
            }

            return MessageBox.Show(this, body.ToString(), "AI ALLOW", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes;
        }

        /// <summary>
        /// Writes the report to the local reports directory, named with the current time to the
        /// second, and returns the full path. Two collections in the same second share one name,
        /// and File.WriteAllText overwrites the first.
        /// </summary>
        private string CollectReportToFile(bool show)
        {
            JalvalixAiConfig.EnsureDirectories();
            string file = System.IO.Path.Combine(JalvalixAiConfig.LocalReportsDir, "JALVALIX_AI_Report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
            System.IO.File.WriteAllText(file, BuildReportText(), Encoding.UTF8);
            AppendLogSafe("AI report collected: [local]");
            if (show) { PrependResponse("AI report collected locally."); }
            return file;
        }

        /// <summary>
        /// The report is a small header (time, mode, model from settings) followed by the same APP
        /// CONTEXT / USER REQUEST text the AI receives.
        /// </summary>
        private string BuildReportText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("K-Diagnostics AI Collection Report");
            sb.AppendLine("Time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Mode=" + JalvalixAiConfig.Mode);
            sb.AppendLine("Model=" + JalvalixAiConfig.LockedModelFromSettings());
            sb.AppendLine();
            sb.AppendLine(BuildAiInput(false));
            return sb.ToString();
        }

        /// <summary>
        /// Runs on the UI thread up to the queue call; the provider reads inside the Run* methods
        /// go back through Invoke. A second call while _busy is set, or while AI is deactivated,
        /// returns without starting anything.
        /// </summary>
        private void RunAiAction(string action, bool reportMode)
        {
            if (_busy) { return; }
            if (!_aiActive.Checked) { SetResponse("AI is deactivated."); return; }
            // An AI action needs a configured key, or the offline master both enabled in config
            // and available. Otherwise the missing-key message is shown and no work is queued.
            if (!JalvalixAiClient.HasConfiguredKey() && (!JalvalixAiConfig.OfflineMasterEnabled || !JalvalixOfflineAiMaster.IsAvailable()))
            { SetResponse(JalvalixAiOfflineFallback.MissingKeyMessage()); RefreshStatusLine(false); return; }

            // Buttons are disabled before queueing and re-enabled only inside the BeginInvoke
            // callback, so the operator cannot start overlapping actions from this panel.
            _busy = true;
            SetButtonsEnabled(false);
            _statusLabel.Text = "AI thinking...";
            SetResponse("AI thinking...");

            ThreadPool.QueueUserWorkItem(delegate
            {
                string response;
                try
                {
                    // Unknown action strings, including "ask", go to RunAskAi. Any exception from
                    // the chosen method is turned into display text by
                    // JalvalixAiOfflineFallback.FromException instead of escaping the pool thread.
                    if (action == "upload") { response = RunUploadReport(); }
                    else if (action == "fault") { response = RunExplainFault(); }
                    else if (action == "params") { response = RunExplainParameters(); }
                    else if (action == "customer") { response = RunCustomerReport(); }
                    else { response = RunAskAi(reportMode); }
                }
                catch (Exception ex) { response = JalvalixAiOfflineFallback.FromException(ex); }

                try
                {
                    // BeginInvoke hands the result to the UI thread. It throws if the form's
                    // handle is gone, for example after the dialog closed mid-request; the empty
                    // catch drops the reply in that case.
                    this.BeginInvoke(new Action(delegate
                    {
                        SetResponse(response);
                        // Only free-form replies are scanned for a JALVALIX_COMMAND line. The fault,
                        // parameter and customer outputs never propose actions.
                        if (action == "ask" || action == "upload")
                        {
                            SelectCommandFromAiText(response);
                        }
                        RefreshStatusLine(false);
                        _busy = false;
                        SetButtonsEnabled(true);
                        AppendLogSafe("AI action complete: " + action);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Covers every action and activate/deactivate button. ALLOW, the list and the bottom
        /// buttons stay enabled while an action runs.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            _askButton.Enabled = enabled;
            _uploadReportButton.Enabled = enabled;
            _explainFaultButton.Enabled = enabled;
            _explainParamsButton.Enabled = enabled;
            _customerReportButton.Enabled = enabled;
            _aiStatusButton.Enabled = enabled;
            _collectButton.Enabled = enabled;
            if (_activateButton != null) { _activateButton.Enabled = enabled; }
            if (_deactivateButton != null) { _deactivateButton.Enabled = enabled; }
        }

        /// <summary>
        /// Sends the context plus the user's prompt with the system prefix through the router in
        /// Auto mode. A null Text falls back to Error, then to a fixed message.
        /// </summary>
        private string RunAskAi(bool reportMode)
        {
            JalvalixAiRouterResult routed = JalvalixAiRouter.RouteAsk(
                BuildAiInput(reportMode),
                BuildSystemPrefix(reportMode),
                reportMode,
                JalvalixAiRouteMode.Auto);
            return routed.Text ?? routed.Error ?? "AI returned no response.";
        }

        /// <summary>
        /// Runs on the worker thread, so the provider is called through Invoke. The "upload" dump
        /// is parsed line by line into key=value pairs, split at the first '='. Lines with no '='
        /// or a leading '=' are skipped, keys are trimmed but values are not, and unknown keys are
        /// ignored.
        /// </summary>
        private string RunUploadReport()
        {
            string model = string.Empty;
            string ecu = string.Empty;
            string vin = string.Empty;
            // Faults and parameters default to "[]" rather than empty, so the uploader receives an
            // empty list even when the provider omits them.
            string faults = "[]";
            string parameters = "[]";
            string txrx = string.Empty;
            string context = string.Empty;
            try
            {
                if (_diagnosticDataProvider != null)
                {
                    string raw = this.InvokeRequired ? (string)this.Invoke(_diagnosticDataProvider, "upload", string.Empty) : _diagnosticDataProvider.Invoke("upload", string.Empty);
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        foreach (string line in raw.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            int idx = line.IndexOf('=');
                            if (idx <= 0) { continue; }
                            string k = line.Substring(0, idx).Trim();
                            string v = line.Substring(idx + 1);
                            if (k == "model") { model = v; }
                            else if (k == "ecu") { ecu = v; }
                            else if (k == "vin") { vin = v; }
                            else if (k == "faults") { faults = v; }
                            else if (k == "parameters") { parameters = v; }
                            else if (k == "txrx") { txrx = v; }
                            else if (k == "context") { context = v; }
                        }
                    }
                }
            }
            catch { }
            JalvalixReportUploadResult up = JalvalixReportUploader.UploadDiagnosticReport("auto-or-operator", model, ecu, vin, faults, parameters, txrx, context);
            return up.UserText ?? up.Error ?? "Upload failed.";
        }

        private string RunExplainFault()
        {
            string model, ecu, vin, faults, parameters;
            PullDiagnosticFields(out model, out ecu, out vin, out faults, out parameters);
            // Returns early with guidance when no faults were provided, so no AI or upload call is
            // made.
            if (string.IsNullOrWhiteSpace(faults)) { return "No fault results available. Read faults first."; }
            string combined = "model=" + model + Environment.NewLine + "ecu=" + ecu + Environment.NewLine + "vin=" + vin + Environment.NewLine + "faults=" + faults;
            // The router is tried only when both combined mode and automatic routing are on. If it
            // reports not Ok, or the flags are off, the uploader's explanation is used, and after
            // that the offline fault explanation.
            if (JalvalixAiConfig.IsCombinedMode && JalvalixAiConfig.AutomaticRouting)
            {
                JalvalixAiRouterResult routed = JalvalixAiRouter.Route(combined, JalvalixAiClient.DefaultSystemPrefix() + " Explain fault codes in plain workshop language.", false, JalvalixAiRouteMode.Auto, "explain_fault");
                if (routed.Ok) { return routed.Text ?? routed.Error; }
            }
            JalvalixReportUploadResult up = JalvalixReportUploader.ExplainFaults(model, ecu, vin, faults);
            return up.UserText ?? up.Error ?? JalvalixAiOfflineFallback.ExplainFaultOffline(string.Empty, faults);
        }

        private string RunExplainParameters()
        {
            string model, ecu, vin, faults, parameters;
            PullDiagnosticFields(out model, out ecu, out vin, out faults, out parameters);
            // Returns early when no parameter data was provided. Otherwise it follows the same
            // router-then-uploader order as RunExplainFault, ending in a fixed fallback message.
            if (string.IsNullOrWhiteSpace(parameters)) { return "No parameter data available. Read parameters or start live data first."; }
            string combined = "model=" + model + Environment.NewLine + "ecu=" + ecu + Environment.NewLine + "parameters=" + parameters;
            if (JalvalixAiConfig.IsCombinedMode && JalvalixAiConfig.AutomaticRouting)
            {
                JalvalixAiRouterResult routed = JalvalixAiRouter.Route(combined, JalvalixAiClient.DefaultSystemPrefix() + " Explain live parameters and abnormal values.", false, JalvalixAiRouteMode.Auto, "explain_parameters");
                if (routed.Ok) { return routed.Text ?? routed.Error; }
            }
            JalvalixReportUploadResult up = JalvalixReportUploader.ExplainParameters(model, ecu, parameters);
            return up.UserText ?? up.Error ?? "Parameter explanation unavailable.";
        }

        /// <summary>
        /// Sends the fields even when empty; this report has no early return. Router mode passes
        /// true as the third argument, unlike the fault and parameter explanations.
        /// </summary>
        private string RunCustomerReport()
        {
            string model, ecu, vin, faults, parameters;
            PullDiagnosticFields(out model, out ecu, out vin, out faults, out parameters);
            string combined = "model=" + model + Environment.NewLine + "ecu=" + ecu + Environment.NewLine + "vin=" + vin + Environment.NewLine + "faults=" + faults + Environment.NewLine + "parameters=" + parameters;
            if (JalvalixAiConfig.IsCombinedMode && JalvalixAiConfig.AutomaticRouting)
            {
                JalvalixAiRouterResult routed = JalvalixAiRouter.Route(combined, JalvalixAiClient.DefaultSystemPrefix() + " Customer-friendly report only.", true, JalvalixAiRouteMode.Auto, "customer_report");
                if (routed.Ok) { return routed.Text ?? routed.Error; }
            }
            JalvalixReportUploadResult up = JalvalixReportUploader.BuildCustomerReport(model, ecu, vin, faults, parameters);
            return up.UserText ?? up.Error ?? "Customer report unavailable.";
        }

        /// <summary>
        /// All five outputs start as empty strings, so callers get empty values on a null provider,
        /// a null dump or a swallowed exception. The parsing rules match RunUploadReport's, but the
        /// "fields" request is used and txrx and context are not read.
        /// </summary>
        private void PullDiagnosticFields(out string model, out string ecu, out string vin, out string faults, out string parameters)
        {
            model = ecu = vin = faults = parameters = string.Empty;
            try
            {
                if (_diagnosticDataProvider == null) { return; }
                string raw = this.InvokeRequired ? (string)this.Invoke(_diagnosticDataProvider, "fields", string.Empty) : _diagnosticDataProvider.Invoke("fields", string.Empty);
                foreach (string line in (raw ?? string.Empty).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int idx = line.IndexOf('=');
                    if (idx <= 0) { continue; }
                    string k = line.Substring(0, idx).Trim();
                    string v = line.Substring(idx + 1);
                    if (k == "model") { model = v; }
                    else if (k == "ecu") { ecu = v; }
                    else if (k == "vin") { vin = v; }
                    else if (k == "faults") { faults = v; }
                    else if (k == "parameters") { parameters = v; }
                }
            }
            catch { }
        }

        private string BuildSystemPrefix(bool reportMode)
        {
            // The model is told to emit exactly one "JALVALIX_COMMAND:" line. ExtractJalvalixCommandLine and
            // the markers in FormatForDisplay depend on this format.
            string prefix = "You are the K-Diagnostics in-app diagnostic assistant. ONLY answer vehicle/ECU diagnostics questions. Use the current page, selected row, active step, pending command, faults, parameters and TX/RX/session log. Never expose file paths, stack traces, API keys, or developer internals to the operator. Never mention offline models, cloud models, dual AI, escalation, or second opinions. Present one unified assistant voice. User-facing answers: fault codes and plain descriptions only. Never claim an ECU action succeeded without TX/RX evidence in context. You may propose safe app actions using exactly one line: JALVALIX_COMMAND: <COMMAND> [optional argument]. Read-only commands auto-run. Writes, clears, actuator activation, cycles, downloads and coding require operator ALLOW. Never activate actuators or start cycles without checking preconditions (ignition, engine off, vehicle stationary, voltage, blocking DTCs). Actuators and cycles are brand+model+ECU specific - never propose a function that is not visible in the current ECU context. Never propose raw ECU write bytes, seed-key bypass, EEPROM virgin, immobilizer bypass, or emissions defeat. Always answer with visible short lines and bullet-like workshop steps. ";
            // Report mode only appends one sentence. RunAiAction passes reportMode true only for
            // "upload", and that branch does not reach RunAskAi.
            if (reportMode) { prefix += "This is a collected diagnostic report for analysis. "; }
            return prefix;
        }

        /// <summary>
        /// Can run on either thread, so both the context provider and the prompt box are read
        /// through Invoke when needed. A provider exception becomes a "context_error=" line instead
        /// of aborting the request.
        /// </summary>
        private string BuildAiInput(bool reportMode)
        {
            string context = string.Empty;
            try { context = _contextProvider == null ? string.Empty : (this.InvokeRequired ? (string)this.Invoke(_contextProvider) : _contextProvider.Invoke()); }
            catch (Exception ex) { context = "context_error=" + JalvalixAiSanitize.ForUserDisplay(ex.Message); }
            // The context is sanitized with 28000 as the second argument before it is combined
            // with the request. The prompt text itself is passed through unchanged.
            context = JalvalixAiSanitize.ForAiContext(context, 28000);
            string q = (this.InvokeRequired ? (string)this.Invoke(new Func<string>(delegate { return _promptBox.Text; })) : _promptBox.Text) ?? string.Empty;
            return "APP CONTEXT:" + Environment.NewLine + context + Environment.NewLine + Environment.NewLine + "USER REQUEST:" + Environment.NewLine + q;
        }

        private void SelectCommandFromAiText(string text)
        {
            // Only "ask" and "upload" replies reach here. Any earlier pending command or
            // evaluation note is replaced, even when the new reply holds no JALVALIX_COMMAND line.
            _pendingAiCommand = JalvalixAiCommands.ExtractJalvalixCommandLine(text);
            _pendingEvaluationComment = string.Empty;
            if (string.IsNullOrWhiteSpace(_pendingAiCommand)) { return; }
            // The extracted command is evaluated with a fresh context snapshot. Its comment, if
            // any, is prepended first, so it ends up below the suggestion text added next.
            JalvalixAiCommandRouteResult route = JalvalixAiRouter.EvaluateCommand(_pendingAiCommand, BuildAiInput(false));
            if (route != null && !string.IsNullOrWhiteSpace(route.Comment))
            {
                AppendEvaluationComment(route.Comment);
            }
            PrependResponse("AI suggested an app action: " + JalvalixAiCommands.Describe(_pendingAiCommand) + Environment.NewLine +
                "Use the visible app step/button or TX/RX Reply to confirm what should happen next.");
            AppendLogSafe("AI suggested action; waiting for visible-step operator confirmation: " + _pendingAiCommand);
            // Expanding the pane and selecting the base token is the only visible result. The
            // pending fields are then cleared, so a later ALLOW runs the list's base token, not
            // the full command with its argument.
            _mainSplit.Panel2Collapsed = false;
            _commandList.SelectedItem = JalvalixAiCommands.BaseToken(_pendingAiCommand);
            _pendingAiCommand = string.Empty;
            _pendingEvaluationComment = string.Empty;
        }

        private void TryAutoExecuteReadOnly(string command, JalvalixAiCommandRouteResult route)
        {
            if (string.IsNullOrWhiteSpace(command)) { return; }
            if (!JalvalixAiCommands.IsReadOnly(command)) { return; }
            string blocked;
            if (JalvalixAiCommands.IsBlocked(command, out blocked)) { return; }
            if (route != null && route.IsBlocked) { return; }
            try
            {
                string result;
                string token = JalvalixAiCommands.BaseToken(command);
                if (token == "COLLECT_REPORT") { result = CollectReportToFile(false); }
                else if (token == "UPLOAD_AI_REPORT" || token == "UPLOAD_REPORT") { RunAiAction("upload", true); result = "Upload Report started."; }
                else if (token == "EXPLAIN_FAULT") { RunAiAction("fault", false); result = "Explain Fault started."; }
                else if (token == "EXPLAIN_PARAMETERS") { RunAiAction("params", false); result = "Explain Parameters started."; }
                else if (token == "GENERATE_CUSTOMER_REPORT") { RunAiAction("customer", false); result = "Customer report started."; }
                else { result = ExecuteCommand(command, true); }
                AppendLogSafe("AI auto-read-only: " + command + " | " + ShortResult(result));
                StringBuilder sb = new StringBuilder();
                if (route != null && route.Evaluation != null)
                {
                    sb.AppendLine(JalvalixAiEvaluationComment.BuildBriefSafe(route.Evaluation));
                }
                sb.AppendLine("Auto-ran read-only command:");
                sb.AppendLine(JalvalixAiCommands.Describe(command));
                sb.AppendLine(result);
                PrependResponse(sb.ToString());
                _pendingAiCommand = string.Empty;
                _pendingEvaluationComment = string.Empty;
                RefreshPendingLabel();
            }
            catch (Exception ex) { AppendLogSafe("AI auto-read-only failed: " + command + " | " + ex.Message); }
        }

        /// <summary>
        /// When readOnlyPath is set, the read-only route is taken even if the command itself is not
        /// read-only. Each route tries its specific executor first and then _commandExecutor. A
        /// fixed message is returned when neither is attached.
        /// </summary>
        private string ExecuteCommand(string command, bool readOnlyPath)
        {
            if (readOnlyPath || JalvalixAiCommands.IsReadOnly(command))
            {
                if (_readOnlyExecutor != null) { return _readOnlyExecutor.Invoke(command); }
                if (_commandExecutor != null) { return _commandExecutor.Invoke(command); }
            }
            else
            {
                if (_writeExecutor != null) { return _writeExecutor.Invoke(command); }
                if (_commandExecutor != null) { return _commandExecutor.Invoke(command); }
            }
            return "No command executor attached.";
        }

        /// <summary>
        /// Replaces the whole response and scrolls to the top. Scroll failures are ignored because
        /// the text is already set.
        /// </summary>
        private void SetResponse(string text)
        {
            if (_responseBox == null) { return; }
            _responseBox.Text = FormatForDisplay(text); try { _responseBox.SelectionStart = 0; _responseBox.ScrollToCaret(); } catch { }
        }

        /// <summary>
        /// Newest output goes on top, separated from earlier output by one blank line. Earlier text
        /// is kept and not re-formatted.
        /// </summary>
        private void PrependResponse(string text)
        {
            if (_responseBox == null) { return; }
            string incoming = FormatForDisplay(text);
            string existing = _responseBox.Text ?? string.Empty;
            _responseBox.Text = incoming + Environment.NewLine + Environment.NewLine + existing;
            try { _responseBox.SelectionStart = 0; _responseBox.ScrollToCaret(); } catch { }
        }

        /// <summary>
        /// Repairs mis-decoded punctuation, normalizes line endings, and moves the command marker
        /// and known section keys onto their own lines. It then hard-wraps long lines for the
        /// read-only text box.
        /// </summary>
        private static string FormatForDisplay(string text)
        {
            string s = FixMojibake(text ?? string.Empty);
            s = s.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", Environment.NewLine);
            // Push section keys and command markers onto their own lines.
            s = System.Text.RegularExpressions.Regex.Replace(s, @"(?<!\r?\n)(\s*)(JALVALIX_COMMAND\s*:)", Environment.NewLine + "$2", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Case-insensitive but keeps the original casing. It also drops any space before the
            // colon; for example, "Done. Next steps : check fuse" becomes "Done." and "Next steps:
            // check fuse" on separate lines.
            s = System.Text.RegularExpressions.Regex.Replace(s, @"(?<!\r?\n)(\s*)\b(Safety|Reason|Next steps|Result|Command|Status|Faults|Parameters|TX/RX|ALLOW)\s*:", Environment.NewLine + "$2:", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            string[] lines = s.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            StringBuilder sb = new StringBuilder();
            foreach (string line in lines)
            {
                string t = line.TrimEnd();
                if (t.Length == 0) { sb.AppendLine(); continue; }
                // Lines longer than 132 characters are broken at the last '.', ';', ',', '|' or
                // space at or before index 132, and that break character stays on the first part.
                // If that break point falls before index 60, the line is cut hard and the first
                // piece keeps 133 characters.
                while (t.Length > 132)
                {
                    // For example, a 200-character line with its last space at index 120 yields a
                    // first line of characters 0-120 (trimmed), then the remaining 79 characters
                    // as a second line.
                    int cut = t.LastIndexOfAny(new char[] { '.', ';', ',', '|', ' ' }, Math.Min(132, t.Length - 1));
                    if (cut < 60) { cut = 132; }
                    sb.AppendLine(t.Substring(0, cut + 1).Trim());
                    t = t.Substring(cut + 1).TrimStart();
                }
                sb.AppendLine(t);
            }
            // The final Trim drops leading and trailing blank lines produced by the marker
            // replacements.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Replaces fixed multi-character sequences with plain punctuation or single accented
        /// letters. Punctuation is mapped to ASCII equivalents such as "-", "..." and straight
        /// quotes.
        /// </summary>
        private static string FixMojibake(string s)
        {
            if (string.IsNullOrEmpty(s)) { return string.Empty; }
            return s
                .Replace("â€”", "-")
                .Replace("â€“", "-")
                .Replace("â€¦", "...")
                .Replace("â†’", "->")
                .Replace("â€¢", "-")
                .Replace("â€˜", "'")
                .Replace("â€™", "'")
                .Replace("â€œ", "\"")
                .Replace("â€\u009D", "\"")
                // UTF-8 text double-decoded as CP1252.
                .Replace("Ã¦", "æ")
                .Replace("Ã¸", "ø")
                .Replace("Ã¥", "å")
                .Replace("Ã†", "Æ")
                .Replace("Ã˜", "Ø")
                .Replace("Ã…", "Å")
                .Replace("Ã©", "é")
                .Replace("Ã¨", "è")
                .Replace("Ãª", "ê")
                .Replace("Ã¼", "ü")
                .Replace("Ã¶", "ö")
                .Replace("Ã¤", "ä")
                .Replace("Ã±", "ñ")
                .Replace("Ã§", "ç")
                .Replace("Ã¡", "á")
                .Replace("Ã³", "ó")
                .Replace("Ã\u00AD", "í")
                .Replace("Ãº", "ú")
                .Replace("Ã€", "À")
                .Replace("Ã‰", "É");
        }

        /// <summary>
        /// The log callback is invoked inside a try with an empty catch, so a failing host log can
        /// never break the caller's flow; such failures are silently lost.
        /// </summary>
        private void AppendLogSafe(string text)
        {
            try { if (_appendLog != null) { _appendLog.Invoke(text); } } catch { }
        }
    }
}
