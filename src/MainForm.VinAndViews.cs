/*
 * Handles the main form's middle-pane view switching, shutdown, session logging, status dots,
 * styled buttons and VIN handling. A VIN comes from the VIN text box first and from the info grid
 * rows second. It is normalised by a 17-character regex match and then drives the window title,
 * the order of the ECU combo and the filtering of ALL-scan targets by catalogue VIN prefixes. The
 * _updatingVinTextBox flag is raised around programmatic writes to the text box so that
 * OnVinTextBoxTextChanged ignores them. Long UI work is wrapped in paired Begin/End progress calls
 * that show a marquee bar and a traffic indicator and pump messages with Application.DoEvents.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Picks which middle-pane control is visible from a view key. A recognised key shows its
        /// grid or panel, and an unrecognised key leaves every grid hidden.
        /// </summary>
        private void ShowMiddleView(string view)
        {
            // Returns quietly until all six grids exist, so a call made before the controls are
            // built does nothing. The workshop and procedure panels are optional and are
            // null-checked on their own below.
            if (_faultResultsGrid == null || _paramGrid == null || _actuatorGrid == null || _cycleGrid == null || _programmingGrid == null || _procedureGrid == null)
            {
                return;
            }

            string selected = CleanText(view).ToLowerInvariant();
            // If cleaning leaves nothing, the faults page is used.
            if (string.IsNullOrWhiteSpace(selected)) selected = "faults";

            BeginUiProgress("Opening " + selected + " page");
            try
            {
            // The keys actuators, cycles and actions all open the same workshop panel, which shows
            // the actuator and cycle grids together. The keys procedure and procedures are treated
            // as the same view.
            bool workshop = string.Equals(selected, "actuators", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(selected, "cycles", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(selected, "actions", StringComparison.OrdinalIgnoreCase);
            bool procedures = string.Equals(selected, "procedures", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(selected, "procedure", StringComparison.OrdinalIgnoreCase);
            // The lowered key is stored, so later code that reads _currentMiddleView sees the same
            // form that was compared here.
            _currentMiddleView = selected;

            _faultResultsGrid.Visible = string.Equals(selected, "faults", StringComparison.OrdinalIgnoreCase);
            _paramGrid.Visible = string.Equals(selected, "params", StringComparison.OrdinalIgnoreCase);
            if (_workshopPanel != null) _workshopPanel.Visible = workshop;
            _actuatorGrid.Visible = workshop;
            _cycleGrid.Visible = workshop;
            _programmingGrid.Visible = string.Equals(selected, "programming", StringComparison.OrdinalIgnoreCase);
            if (_procedurePanel != null) _procedurePanel.Visible = procedures;
            _procedureGrid.Visible = procedures;

            // Z-order is set from the bottom up: the faults grid is raised first and each visible
            // view after it, so the selected view ends up on top of any control sharing the host.
            _faultResultsGrid.BringToFront();
            if (_paramGrid.Visible) _paramGrid.BringToFront();
            if (workshop && _workshopPanel != null) _workshopPanel.BringToFront();
            if (_programmingGrid.Visible) _programmingGrid.BringToFront();
            if (procedures && _procedurePanel != null) _procedurePanel.BringToFront();
            }
            finally
            {
                // Runs in finally so the marquee and traffic indicator are taken down even if
                // changing visibility throws.
                EndUiProgress("Opening " + selected + " page");
            }
        }

        /// <summary>
        /// Each shutdown step has its own try block, so one failing step does not skip the rest.
        /// The live timer is stopped first, then the bridge host, then the backend is closed and
        /// taken out of simulation.
        /// </summary>
        private void DisconnectBeforeExit()
        {
            try { if (_liveTimer != null && _liveTimer.Enabled) _liveTimer.Stop(); }
            catch { }

            try { StopWsdc32BridgeHost(); }
            catch { }

            try { Backend.Close(); }
            catch { }

            try { Backend.SetSimulation(false); }
            catch { }

            // Both flags are cleared whatever happened above, so the lights always end on red
            // after this call.
            _ecuConnected = false;
            _vciConnected = false;
            UpdateConnectionLights();
        }

        /// <summary>
        /// Creates a fresh log file named KSDx_session_ followed by the local time in
        /// yyyyMMdd_HHmmss form, then writes a title line and a timestamp line followed by a blank
        /// line.
        /// </summary>
        private void InitializeSessionLog()
        {
            try
            {
                string logsDir = GetInstallLogsDir();
                Directory.CreateDirectory(logsDir);
                _sessionLogPath = Path.Combine(logsDir, "KSDx_session_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");
                File.AppendAllText(_sessionLogPath, "SelsaNex SDx J2534 session raw log" + Environment.NewLine);
                File.AppendAllText(_sessionLogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + Environment.NewLine);
            }
            catch
            {
                // Any directory or file error leaves _sessionLogPath null instead of throwing.
                _sessionLogPath = null;
            }
        }

        /// <summary>
        /// The path is the common application data folder, then a fixed vendor folder, then the
        /// current brand's SessionLogSubfolder, then logs. Each brand therefore gets its own log
        /// folder.
        /// </summary>
        private static string GetInstallLogsDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelsaNex", BrandContext.Current.SessionLogSubfolder, "logs");
        }

        /// <summary>
        /// Returns a path prefix with no extension, made of backend_capture_ plus a timestamp to
        /// the second, so two calls within the same second return the same prefix.
        /// </summary>
        private string BuildWsdc32CaptureBase()
        {
            string logsDir = GetInstallLogsDir();
            // A failure to create the folder is ignored and the prefix is still returned.
            try { Directory.CreateDirectory(logsDir); }
            catch { }
            return Path.Combine(logsDir, "backend_capture_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        }

        private void SetCaptureLogsEnabled(bool enabled)
        {
            // Acts only on a real change, so repeating the current setting does not restart the
            // bridge host.
            if (_captureLogsEnabled == enabled) return;
            _captureLogsEnabled = enabled;
            if (enabled)
            {
                // When enabling, the host is stopped and started again after _captureLogsEnabled
                // is already set.
                StopWsdc32BridgeHost();
                StartWsdc32BridgeHost();
            }
            else
            {
                StopWsdc32BridgeHost();
            }
        }

        /// <summary>
        /// Clears the log text and also forgets the saved-file path and the saved flag.
        /// </summary>
        private void ClearLogWindow()
        {
            if (_rawLog == null) return;

            _rawLog.Clear();
            _savedRawLogPath = null;
            _rawLogSaved = false;

            SetStatus("Log cleared.");
        }

        /// <summary>
        /// Builds a flat, dark-mode-aware button that is always 32 px high. A width of zero or less
        /// gives a flexible button that starts at 120 px and may shrink to 80 or grow to 4096. A
        /// positive width locks width, minimum and maximum to that value, so 150 gives a fixed
        /// 150x32 button.
        /// </summary>
        private static Button MakeActionButton(string text, int width)
        {
            Button b = new Button();
            b.Text = text;
            b.Width = width <= 0 ? 120 : width;
            b.Height = 32;
            b.MinimumSize = new Size(width <= 0 ? 80 : width, 32);
            b.MaximumSize = new Size(width <= 0 ? 4096 : width, 32);
            b.Margin = new Padding(0, 2, 10, 0);
            b.AutoSize = false;
            b.FlatStyle = FlatStyle.Flat;
            b.UseVisualStyleBackColor = false;
            // Dm takes the light-theme colour first and the dark-theme colour second.
            b.BackColor = Dm(Color.FromArgb(238,238,238), DarkButton);
            b.ForeColor = Dm(Color.Black, DarkText);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.BorderSize = 2;
            b.FlatAppearance.BorderColor = Dm(Color.FromArgb(170,170,170), DarkButtonBorder);
            b.FlatAppearance.MouseOverBackColor = Dm(Color.FromArgb(230,238,248), DarkHover);
            b.FlatAppearance.MouseDownBackColor = Dm(Color.FromArgb(205,224,247), DarkPressed);
            // The pressed colour is set by hand because the back colour is also changed directly
            // by the handlers below.
            b.MouseDown += delegate {
                b.BackColor = Dm(Color.FromArgb(205,224,247), DarkPressed);
            };
            // On release or leave, a button whose Tag is "connected" returns to light green
            // instead of the default grey. This keeps the connect button green after clicks, since
            // UpdateConnectButtonUi sets that tag.
            b.MouseUp += delegate {
                b.BackColor = string.Equals(Convert.ToString(b.Tag), "connected", StringComparison.OrdinalIgnoreCase)
                    ? Color.LightGreen
                    : Dm(Color.FromArgb(238,238,238), DarkButton);
            };
            b.MouseLeave += delegate {
                b.BackColor = string.Equals(Convert.ToString(b.Tag), "connected", StringComparison.OrdinalIgnoreCase)
                    ? Color.LightGreen
                    : Dm(Color.FromArgb(238,238,238), DarkButton);
            };
            return b;
        }

        /// <summary>
        /// Replaces the 0/10 side margins from MakeActionButton with 5 px on each side, so a
        /// centred row has even spacing. A null array or null entries are skipped.
        /// </summary>
        private static void ApplyCenteredButtonBarMargins(params Button[] buttons)
        {
            if (buttons == null) return;
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] == null) continue;
                buttons[i].Margin = new Padding(5, 2, 5, 0);
            }
        }

        /// <summary>
        /// Builds an 18x18 status dot whose colour is carried in ForeColor, not BackColor.
        /// </summary>
        private static Panel MakeConnectionDot()
        {
            Panel dot = new Panel();
            dot.Width = 18;
            dot.Height = 18;
            dot.Margin = new Padding(4, 3, 4, 0);
            dot.BackColor = Color.Transparent;
            dot.ForeColor = Color.Gainsboro;
            // Changing ForeColor does not repaint a plain Panel by itself, so the dot is
            // invalidated to redraw with the new colour.
            dot.ForeColorChanged += new System.EventHandler(delegate(object sender, EventArgs e) { dot.Invalidate(); });
            dot.Paint += delegate(object sender, PaintEventArgs e) {
                Control ctrl = sender as Control;
                Color c = ctrl == null ? Color.Gainsboro : ctrl.ForeColor;
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // A 12 px circle at offset 3 centres the dot in the 18 px panel, leaving 3 px on
                // every side. It has an anti-aliased fill and a half-transparent grey outline.
                Rectangle r = new Rectangle(3, 3, 12, 12);
                using (SolidBrush brush = new SolidBrush(c)) { e.Graphics.FillEllipse(brush, r); }
                using (Pen pen = new Pen(Color.FromArgb(150, Color.Gray))) { e.Graphics.DrawEllipse(pen, r); }
            };
            return dot;
        }

        /// <summary>
        /// Lights exactly one dot. All three are reset to grey first. Green for a connected ECU
        /// wins over yellow for a VCI-only link, and red is used when neither is connected.
        /// </summary>
        private void UpdateConnectionLights()
        {
            if (_redDot == null || _yellowDot == null || _greenDot == null) return;
            Color inactive = Color.Gainsboro;
            _redDot.ForeColor = inactive;
            _yellowDot.ForeColor = inactive;
            _greenDot.ForeColor = inactive;

            if (_ecuConnected) _greenDot.ForeColor = Color.LightGreen;
            else if (_vciConnected) _yellowDot.ForeColor = Color.Goldenrod;
            else _redDot.ForeColor = Color.Firebrick;

            // The same state change also refreshes the connect button, the catalogue availability
            // UI and the simulation-faults button.
            UpdateConnectButtonUi();
            UpdateCatalogueAvailabilityUi();
            UpdateSimulationFaultsButtonVisibility();
        }

        /// <summary>
        /// Shows or hides Simulation Faults based on current simulation mode.
        /// </summary>
        private void UpdateSimulationFaultsButtonVisibility()
        {
            // Exceptions are swallowed, so a layout or mode query failure leaves the header as it
            // was.
            try
            {
                bool sim = IsSimulationMode();
                if (_simulationFaultsButton != null)
                {
                    _simulationFaultsButton.Visible = sim;
                    // Leaving simulation mode also resets
                    // _simulationFaultsLoadedIntoMainDiagnostics, so the flag does not carry into
                    // a later session.
                    if (!sim)
                    {
                        _simulationFaultsLoadedIntoMainDiagnostics = false;
                    }
                }

                // The visible button set may have changed, so the language combo's parent is asked
                // to lay out again.
                Control host = _languageCombo == null ? null : _languageCombo.Parent;
                if (host != null) host.PerformLayout();
            }
            catch { }
        }

        /// <summary>
        /// Positions the header buttons, then the language combo, as a right-aligned group.
        /// </summary>
        private void LayoutHeaderLanguageControls(Control host)
        {
            // Swallows any exception, leaving controls where they were.
            try
            {
                if (host == null || _languageCombo == null) return;

                int rightPad = 8;
                int comboW = 136;
                int gap = 4;

                List<Button> leftButtons = new List<Button>();
                if (_aiControlButton != null)
                {
                    leftButtons.Add(_aiControlButton);
                }
                if (_simulationFaultsButton != null && _simulationFaultsButton.Visible)
                    leftButtons.Add(_simulationFaultsButton);
                if (_aiControlButton != null && _aiControlButton.Parent == host)
                    leftButtons.Add(_aiControlButton);

                // Total width is the 136 px combo plus, for each listed button, a 4 px gap and its
                // width (58 when unset). For example, a 600 px host and one 100 px button give
                // needed 240 and x = 600 - 240 - 8 = 352. The button spans 352 to 452, and the
                // combo starts at 456 and ends at 592, leaving the 8 px right pad.
                int needed = comboW;
                foreach (Button b in leftButtons)
                {
                    needed += gap + (b.Width <= 0 ? 58 : b.Width);
                }

                // Clamped at 0, so on a host too narrow for the group it starts at the left edge
                // and overflows to the right.
                int x = Math.Max(0, host.ClientSize.Width - needed - rightPad);

                int rowH = 22;
                int maxBtnH = rowH;
                foreach (Button b in leftButtons)
                {
                    maxBtnH = Math.Max(maxBtnH, b.Height <= 0 ? 22 : b.Height);
                }

                // Everything is centred vertically on the tallest button, which is never less than
                // 22. For example, a 40 px host and a 32 px button give y = 4, and the 22 px combo
                // sits at 4 + 5 = 9.
                int y = Math.Max(0, (host.ClientSize.Height - maxBtnH) / 2);

                foreach (Button b in leftButtons)
                {
                    int bh = b.Height <= 0 ? 22 : b.Height;
                    int bw = b.Width <= 0 ? 58 : b.Width;
                    b.SetBounds(x, y + Math.Max(0, (maxBtnH - bh) / 2), bw, bh);
                    x += bw + gap;
                }

                _languageCombo.SetBounds(x, y + Math.Max(0, (maxBtnH - rowH) / 2), comboW, rowH);
            }
            catch { }
        }

        /// <summary>
        /// A non-blank typed value is returned as it stands, even if it holds no real VIN, which is
        /// why callers test the result with IsPlausibleVin.
        /// </summary>
        private string CurrentVinOrEmpty()
        {
            try
            {
                string typed = VinFromTextBoxOrEmpty();
                if (!string.IsNullOrWhiteSpace(typed)) return typed;

                if (_infoGrid != null)
                {
                    // Row tag, first cell and second cell are joined with spaces so that a VIN
                    // held in any of them matches the word-bounded pattern. The first row with a
                    // match wins.
                    foreach (DataGridViewRow row in _infoGrid.Rows)
                    {
                        if (row == null || row.IsNewRow) continue;

                        string a = row.Cells.Count > 0 ? Convert.ToString(row.Cells[0].Value) : string.Empty;
                        string b = row.Cells.Count > 1 ? Convert.ToString(row.Cells[1].Value) : string.Empty;
                        string tag = row.Tag as string;

                        string vin = ExtractVin((tag ?? string.Empty) + " " + (a ?? string.Empty) + " " + (b ?? string.Empty));
                        if (!string.IsNullOrWhiteSpace(vin)) return vin;
                    }
                }
            }
            catch { }

            // Also reached when any exception occurs during the scan.
            return string.Empty;
        }

        /// <summary>VIN from the VIN text box only (uppercase, 17-char core when possible).</summary>
        private string VinFromTextBoxOrEmpty()
        {
            // Text without a 17-character match is still returned, trimmed and uppercased, so "abc
            // 12" becomes "ABC 12".
            if (_vinTextBox == null) return string.Empty;
            string raw = (_vinTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            string extracted = ExtractVin(raw);
            return string.IsNullOrWhiteSpace(extracted) ? raw.ToUpperInvariant() : extracted;
        }

        /// <summary>
        /// The text is uppercased before matching, so lower-case input is found. The pattern takes
        /// 17 characters from digits and letters other than I, O and Q, with word boundaries on
        /// both sides. "VIN: abcdefgh123456789" yields ABCDEFGH123456789, while a run of 18 such
        /// characters, or one touching an underscore, yields nothing.
        /// </summary>
        private static string ExtractVin(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            string upper = text.ToUpperInvariant();
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(upper, @"\b[A-HJ-NPR-Z0-9]{17}\b");
            return m.Success ? m.Value : string.Empty;
        }

        /// <summary>
        /// True when a VIN appears anywhere in the string, not only when the string is exactly a
        /// VIN.
        /// </summary>
        private static bool IsPlausibleVin(string vin)
        {
            return !string.IsNullOrWhiteSpace(vin) && ExtractVin(vin).Length == 17;
        }

        private void SetVinTextBoxValue(string vin, bool fromDetection)
        {
            if (_vinTextBox == null) return;

            // Uses the extracted VIN when there is one, and otherwise the trimmed, uppercased
            // input. Null or blank input changes nothing.
            string normalized = ExtractVin(vin ?? string.Empty);
            if (string.IsNullOrWhiteSpace(normalized) && !string.IsNullOrWhiteSpace(vin))
                normalized = vin.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalized)) return;

            if (fromDetection)
                _detectedVin = normalized;

            // The flag makes OnVinTextBoxTextChanged skip this write. The finally block clears it
            // even if setting Text throws.
            _updatingVinTextBox = true;
            try
            {
                _vinTextBox.Text = normalized;
            }
            finally
            {
                _updatingVinTextBox = false;
            }
        }

        /// <summary>
        /// Uses the same row scan as CurrentVinOrEmpty but ignores the text box. It writes the
        /// first VIN found as a detected value, replacing anything typed.
        /// </summary>
        private void SyncDetectedVinToTextBox()
        {
            try
            {
                if (_infoGrid == null) return;
                foreach (DataGridViewRow row in _infoGrid.Rows)
                {
                    if (row == null || row.IsNewRow) continue;
                    string a = row.Cells.Count > 0 ? Convert.ToString(row.Cells[0].Value) : string.Empty;
                    string b = row.Cells.Count > 1 ? Convert.ToString(row.Cells[1].Value) : string.Empty;
                    string tag = row.Tag as string;
                    string vin = ExtractVin((tag ?? string.Empty) + " " + (a ?? string.Empty) + " " + (b ?? string.Empty));
                    if (string.IsNullOrWhiteSpace(vin)) continue;
                    SetVinTextBoxValue(vin, true);
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Resets the detected VIN and the attempt flag and empties the box. The write is guarded,
        /// so the title and ECU order are not refreshed here.
        /// </summary>
        private void ClearVinField()
        {
            _detectedVin = string.Empty;
            _vinDetectAttempted = false;
            _updatingVinTextBox = true;
            try
            {
                if (_vinTextBox != null) _vinTextBox.Text = string.Empty;
            }
            finally
            {
                _updatingVinTextBox = false;
            }
        }

        private void OnVinTextBoxTextChanged()
        {
            // Only user edits get past this check. They clear the cached OBD2 target keys and then
            // refresh the title and the ECU combo order.
            if (_updatingVinTextBox) return;
            _allObd2DetectedTargetKeys.Clear();
            UpdateWindowTitleWithVin();
            TryResortEcuComboForVin();
        }

        /// <summary>
        /// After Normalize, the name matches if it is exactly "vin", contains one of the two
        /// spelled-out phrases, or contains "vin" together with "vehicle" or "chassis". So "vin
        /// status" is rejected while "vehicle vin" is accepted.
        /// </summary>
        private static bool IsVinParameterName(string name)
        {
            string n = Normalize(name);
            if (string.IsNullOrWhiteSpace(n)) return false;
            return n == "vin" || n.Contains("vehicle identification") || n.Contains("chassis number") ||
                   (n.Contains("vin") && (n.Contains("vehicle") || n.Contains("chassis")));
        }

        /// <summary>
        /// Catalogue entry declares any VIN applicability data (vinPrefix and/or vinPrefixes).
        /// </summary>
        private static bool EcuHasVinApplicabilityData(EcuCatalogItem ecu)
        {
            // Either a single vinPrefix or a non-empty vinPrefixes list counts as applicability
            // data.
            if (ecu == null) return false;
            if (!string.IsNullOrWhiteSpace(ecu.vinPrefix)) return true;
            return ecu.vinPrefixes != null && ecu.vinPrefixes.Count > 0;
        }

        /// <summary>
        /// With no ECU holding prefix data, all VIN-based filtering and sorting below is skipped
        /// for that vehicle.
        /// </summary>
        private static bool VehicleHasVinApplicabilityData(VehicleItem vehicle)
        {
            if (vehicle == null || vehicle.ecus == null) return false;
            foreach (EcuCatalogItem e in vehicle.ecus)
            {
                if (EcuHasVinApplicabilityData(e)) return true;
            }
            return false;
        }

        /// <summary>
        /// True when the detected VIN is plausibly for this catalogue ECU. ECUs with no VIN prefix metadata are always candidates.
        /// </summary>
        private static bool EcuMatchesDetectedVin(EcuCatalogItem ecu, string vin)
        {
            // A null ECU, a blank VIN or an ECU without prefix data counts as a match. Otherwise
            // the VIN must start with vinPrefix or with any non-blank vinPrefixes entry,
            // case-insensitively, so a prefix of "ab" matches a VIN starting "ABC".
            if (ecu == null) return true;
            if (string.IsNullOrWhiteSpace(vin)) return true;
            if (!EcuHasVinApplicabilityData(ecu)) return true;

            string v = vin.Trim().ToUpperInvariant();

            if (!string.IsNullOrWhiteSpace(ecu.vinPrefix) &&
                v.StartsWith(ecu.vinPrefix.Trim().ToUpperInvariant(), StringComparison.OrdinalIgnoreCase))
                return true;

            if (ecu.vinPrefixes != null)
            {
                foreach (string p in ecu.vinPrefixes)
                {
                    if (string.IsNullOrWhiteSpace(p)) continue;
                    if (v.StartsWith(p.Trim().ToUpperInvariant(), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lower ranks sort first. No VIN or no prefix data gives 100. A matching prefix gives 100
        /// minus its length, so a 3-character prefix gives 97 and beats a 2-character one at 98.
        /// Data with no matching prefix stays at 200.
        /// </summary>
        private static int EcuVinPrefixSortRank(EcuCatalogItem ecu, string vin)
        {
            if (ecu == null || string.IsNullOrWhiteSpace(vin) || !EcuHasVinApplicabilityData(ecu)) return 100;
            string v = vin.Trim().ToUpperInvariant();
            int best = 200;
            if (!string.IsNullOrWhiteSpace(ecu.vinPrefix))
            {
                string p = ecu.vinPrefix.Trim().ToUpperInvariant();
                if (v.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    best = Math.Min(best, Math.Max(0, 100 - p.Length));
            }
            if (ecu.vinPrefixes != null)
            {
                foreach (string p in ecu.vinPrefixes)
                {
                    if (string.IsNullOrWhiteSpace(p)) continue;
                    string pu = p.Trim().ToUpperInvariant();
                    if (v.StartsWith(pu, StringComparison.OrdinalIgnoreCase))
                        best = Math.Min(best, Math.Max(0, 100 - pu.Length));
                }
            }
            return best;
        }

        /// <summary>
        /// Tries the text box, then the info grid, and returns either a bare 17-character VIN or
        /// empty.
        /// </summary>
        private string GetEffectiveVinForFiltering()
        {
            string v = VinFromTextBoxOrEmpty();
            if (string.IsNullOrWhiteSpace(v)) v = ExtractVin(CurrentVinOrEmpty());
            return IsPlausibleVin(v) ? v : string.Empty;
        }

        /// <summary>
        /// Filters ALL-scan planned targets to VIN-relevant ECUs (longest VIN prefix wins; others removed).
        /// ECUs with no VIN prefix data are never removed.
        /// </summary>
        private System.Collections.Generic.List<System.Tuple<VehicleItem, EcuCatalogItem>> ApplyVinFilterAndSortToAllScanTargets(
            System.Collections.Generic.List<System.Tuple<VehicleItem, EcuCatalogItem>> targets,
            VehicleItem vehicle)
        {
            // Returns the same list instance when there is no plausible VIN or the vehicle has no
            // prefix data. Null targets or a null vehicle return the input, or a new empty list
            // when targets is null.
            if (targets == null || vehicle == null) return targets ?? new System.Collections.Generic.List<System.Tuple<VehicleItem, EcuCatalogItem>>();

            string vin = GetEffectiveVinForFiltering();
            if (string.IsNullOrWhiteSpace(vin) || !VehicleHasVinApplicabilityData(vehicle))
                return targets;

            // Drops null tuples and tuples with no ECU, then keeps every ECU that matches. Every
            // matching ECU survives, not just the best one.
            var filtered = targets.Where(t => t != null && t.Item2 != null && EcuMatchesDetectedVin(t.Item2, vin)).ToList();

            // Sorts by rank, then by id case-insensitively. For example, ECU X with prefix "ABC"
            // (97), Y with "AB" (98) and Z with no data (100) come out as X, Y, Z.
            var ordered = filtered
                .OrderBy(t => EcuVinPrefixSortRank(t.Item2, vin))
                .ThenBy(t => t.Item2 != null ? (t.Item2.id ?? string.Empty) : string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();

            return ordered;
        }

        /// <summary>
        /// Logs only under the same condition that makes ApplyVinFilterAndSortToAllScanTargets
        /// filter. With 3 matches out of 8 the message reads "... 3 ECU(s) matched VIN ... (of 8 in
        /// model)."
        /// </summary>
        private void LogAllConnectVinFilterSummary(int matchedCount, VehicleItem vehicle, int totalUnfiltered)
        {
            if (vehicle == null) return;
            string vin = GetEffectiveVinForFiltering();
            if (string.IsNullOrWhiteSpace(vin) || !VehicleHasVinApplicabilityData(vehicle)) return;

            string msg = "ALL connect: " + matchedCount.ToString() + " ECU(s) matched VIN " + vin;
            if (totalUnfiltered > 0 && matchedCount != totalUnfiltered)
                msg += " (of " + totalUnfiltered.ToString() + " in model).";
            else
                msg += ".";
            AppendLog(msg);
        }

        private bool SupportsVinBasedEcuSort()
        {
            return VehicleHasVinApplicabilityData(_currentVehicle);
        }

        /// <summary>
        /// Runs only when the current vehicle has prefix data and the typed text holds a plausible
        /// VIN.
        /// </summary>
        private void TryResortEcuComboForVin()
        {
            if (!SupportsVinBasedEcuSort()) return;
            if (_currentVehicle == null || _ecuCombo == null) return;

            string vin = VinFromTextBoxOrEmpty();
            if (!IsPlausibleVin(vin)) return;

            // The selected ECU's id is saved before the combo is rebuilt so it can be reselected
            // by id afterwards.
            string keepId = _currentCatalogEcu == null ? null : _currentCatalogEcu.id;
            PopulateEcuCombo();

            if (string.IsNullOrWhiteSpace(keepId)) return;

            for (int i = 0; i < _ecuCombo.Items.Count; i++)
            {
                EcuCatalogItem item = _ecuCombo.Items[i] as EcuCatalogItem;
                if (item != null && string.Equals(item.id, keepId, StringComparison.OrdinalIgnoreCase))
                {
                    // _loadingSelections is raised only while the index is set and is cleared in
                    // finally.
                    _loadingSelections = true;
                    try { _ecuCombo.SelectedIndex = i; }
                    finally { _loadingSelections = false; }
                    break;
                }
            }
        }

        private void RefreshVinFromDetection()
        {
            SyncDetectedVinToTextBox();
            UpdateWindowTitleWithVin();
        }

        private void TryDetectVinFromConnectedEcu()
        {
            // Runs only with a connected ECU and when the selection is not an ALL scan.
            // _vinDetectAttempted is set before any early exit below.
            if (!_ecuConnected || IsAllScanSelection()) return;

            _vinDetectAttempted = true;

            SyncDetectedVinToTextBox();
            // The info grid is checked first. A live-data read happens only when no plausible VIN
            // is known yet, the bridge is not running and a definition path is set.
            if (IsPlausibleVin(CurrentVinOrEmpty())) return;

            if (IsWsdc32BridgeRunning()) return;
            if (string.IsNullOrEmpty(_currentDefinitionPath)) return;

            try
            {
                string liveJson = Backend.ReadLiveData(_currentDefinitionPath);
                LiveReadResult live = _json.Deserialize<LiveReadResult>(liveJson);
                if (live == null || live.values == null) return;

                // The first item whose name and value together contain a plausible VIN is used.
                // The loop returns after it, so later items are never examined.
                foreach (LiveValueItem item in live.values)
                {
                    if (item == null) continue;

                    string vin = ExtractVin((item.name ?? string.Empty) + " " + (item.value ?? string.Empty));
                    if (!IsPlausibleVin(vin)) continue;

                    SetVinTextBoxValue(vin, true);
                    // UpsertInfoRowAtTop takes an int by reference, and a throwaway local is
                    // passed because its value is not used here.
                    int placeholder = 0;
                    UpsertInfoRowAtTop(ref placeholder, "vehicle_vin", vin);
                    RecordLocalExecutionReportEvent("VIN", "Vehicle VIN", vin, true);
                    RefreshVinFromDetection();
                    TryResortEcuComboForVin();
                    AppendLog("VIN detected (live-data): " + vin);
                    return;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Without a VIN the title is AppTitle. With one it is a fixed prefix plus the VIN, applied
        /// to both the form caption and the title label.
        /// </summary>
        private void UpdateWindowTitleWithVin()
        {
            try
            {
                string vin = CurrentVinOrEmpty();
                string title = string.IsNullOrWhiteSpace(vin)
                    ? AppTitle
                    : "SelsaNex SDx J2534  | VIN: " + vin;

                Text = title;

                if (_titleLabel != null)
                    _titleLabel.Text = title;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the marquee and starts the traffic indicator, pumps messages once, then hides and
        /// ends both straight away. It gives a brief visible pulse rather than tracking real work.
        /// A blank label becomes "Fault Finding".
        /// </summary>
        private void PulseFaultFindingProgress(string label)
        {
            try
            {
                string cleanLabel = CleanText(label);
                if (string.IsNullOrWhiteSpace(cleanLabel)) cleanLabel = "Fault Finding";

                if (_modeSwitchProgress != null)
                {
                    _modeSwitchProgress.Style = ProgressBarStyle.Marquee;
                    _modeSwitchProgress.MarqueeAnimationSpeed = 35;
                    _modeSwitchProgress.Visible = true;
                    _modeSwitchProgress.Refresh();
                }

                BeginTrafficIndicator("Fault Finding: " + cleanLabel);
                Application.DoEvents();

                if (_modeSwitchProgress != null)
                {
                    _modeSwitchProgress.MarqueeAnimationSpeed = 0;
                    _modeSwitchProgress.Visible = false;
                    _modeSwitchProgress.Refresh();
                }

                EndTrafficIndicator("Fault Finding ready: " + cleanLabel, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The end call is in finally, so the progress display is taken down even if the action
        /// throws. A null action only shows and hides it.
        /// </summary>
        private void RunMainDiagnosticButtonAction(string label, Action action)
        {
            try
            {
                BeginMainDiagnosticButtonProgress(label);
                if (action != null) action();
            }
            finally
            {
                EndMainDiagnosticButtonProgress(label);
            }
        }

        /// <summary>
        /// Same pattern as RunMainDiagnosticButtonAction, but using the general Begin/End UI
        /// progress pair.
        /// </summary>
        private void RunUiProgress(string label, Action action)
        {
            try
            {
                BeginUiProgress(label);
                if (action != null) action();
            }
            finally
            {
                EndUiProgress(label);
            }
        }

        /// <summary>
        /// Refresh and DoEvents let the bar and status text paint before the caller's blocking work
        /// starts. A blank label becomes "Loading".
        /// </summary>
        private void BeginUiProgress(string label)
        {
            try
            {
                string cleanLabel = CleanText(label);
                if (string.IsNullOrWhiteSpace(cleanLabel)) cleanLabel = "Loading";

                if (_modeSwitchProgress != null)
                {
                    _modeSwitchProgress.Style = ProgressBarStyle.Marquee;
                    _modeSwitchProgress.MarqueeAnimationSpeed = 35;
                    _modeSwitchProgress.Visible = true;
                    _modeSwitchProgress.Refresh();
                }

                SetStatus(cleanLabel + "...");
                BeginTrafficIndicator(cleanLabel);
                Refresh();
                Application.DoEvents();
            }
            catch
            {
            }
        }

        private void EndUiProgress(string label)
        {
            try
            {
                string cleanLabel = CleanText(label);
                if (string.IsNullOrWhiteSpace(cleanLabel)) cleanLabel = "Loading";

                EndTrafficIndicator(cleanLabel + " complete", true);

                // The bar stays visible while _modeSwitchBusyOwner is set, so an inner page open
                // such as ShowMiddleView does not hide a bar owned by an outer mode switch.
                if (_modeSwitchProgress != null && !_modeSwitchBusyOwner)
                {
                    _modeSwitchProgress.MarqueeAnimationSpeed = 0;
                    _modeSwitchProgress.Visible = false;
                    _modeSwitchProgress.Refresh();
                }

                Refresh();
                Application.DoEvents();
            }
            catch
            {
            }
        }

        private void BeginMainDiagnosticButtonProgress(string label)
        {
            try
            {
                if (_modeSwitchProgress != null)
                {
                    _modeSwitchProgress.Style = ProgressBarStyle.Marquee;
                    _modeSwitchProgress.MarqueeAnimationSpeed = 35;
                    _modeSwitchProgress.Visible = true;
                    _modeSwitchProgress.Refresh();
                }

                BeginTrafficIndicator("Main Diagnostics: " + CleanText(label));
                Application.DoEvents();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike EndUiProgress, this hides the bar without checking _modeSwitchBusyOwner.
        /// </summary>
        private void EndMainDiagnosticButtonProgress(string label)
        {
            try
            {
                EndTrafficIndicator("Main Diagnostics complete: " + CleanText(label), true);

                if (_modeSwitchProgress != null)
                {
                    _modeSwitchProgress.MarqueeAnimationSpeed = 0;
                    _modeSwitchProgress.Visible = false;
                    _modeSwitchProgress.Refresh();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Chooses the button label from the UI language name and the ECU connection state. Any
        /// language not listed gets English.
        /// </summary>
        private string TextConnectEcuButton()
        {
            string selected = SelectedUiLanguage();
            if (_ecuConnected)
            {
                if (selected == "Dansk") return "Afbryd ECU";
                if (selected == "Italiano") return "Disconnetti ECU";
                if (selected == "Français") return "DÃ©connecter ECU";
                if (selected == "Español" || selected == "Español") return "Desconectar";
                if (selected == "Deutsch") return "Trennen";
                if (IsJapaneseLanguageName(selected)) return "åˆ‡æ–\u00AD";
                return "Disconnect";
            }

            if (selected == "Dansk") return "Forbind";
            if (selected == "Italiano") return "Connetti";
            if (selected == "Français" || selected == "Français") return "Connecter";
            if (selected == "Español" || selected == "Español") return "Conectar";
            if (selected == "Deutsch") return "Verbinden";
            if (IsJapaneseLanguageName(selected)) return "æŽ¥ç¶š";
            return "Connect";
        }

        /// <summary>
        /// The text goes through ReleaseUiText before display.
        /// </summary>
        private void UpdateConnectButtonUi()
        {
            if (_connectEcuButton == null) return;

            _connectEcuButton.Text = ReleaseUiText(TextConnectEcuButton());

            if (_ecuConnected)
            {
                // The "connected" tag is what MakeActionButton's mouse handlers check to restore
                // green after a click.
                _connectEcuButton.Tag = "connected";
                _connectEcuButton.BackColor = Color.LightGreen;
                _connectEcuButton.ForeColor = Color.Black;
                _connectEcuButton.UseVisualStyleBackColor = false;
                _connectEcuButton.FlatAppearance.BorderColor = Color.ForestGreen;
            }
            else
            {
                // Clearing the tag lets the mouse handlers return the button to the theme's
                // default grey.
                _connectEcuButton.Tag = null;
                _connectEcuButton.UseVisualStyleBackColor = false;
                _connectEcuButton.BackColor = Dm(Color.FromArgb(238,238,238), DarkButton);
                _connectEcuButton.ForeColor = Dm(SystemColors.ControlText, DarkText);
                _connectEcuButton.FlatAppearance.BorderColor = Dm(Color.FromArgb(170,170,170), DarkButtonBorder);
            }
        }
    }
}
