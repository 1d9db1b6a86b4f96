/*
 * Turns the diagnostic grids into reports and handles the application log. Fault, parameter, ECU
 * info and generic grids are written either as tab-separated text lines or as HTML table rows, and
 * each section gets a placeholder row when nothing qualifies. PrintCurrentReport shows the built
 * HTML in a modal browser and opens its print dialog once the page has loaded;
 * PrintDocument_PrintPage draws a single-page report directly with GDI+. StartLive toggles the
 * live timer and refreshes values through ReadParameterSnapshot. AppendLog timestamps each
 * message, wraps it into the Raw log pane, appends it to the session and raw log files, and then
 * passes it to the AI live observer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Writes the parameter grid as tab-separated lines using the same filtering as
        /// AppendParameterReportHtml, so the two should change together. Rows whose value is a
        /// placeholder are dropped before the name is checked. Duplicates are detected on name plus
        /// address, ignoring case, so "RPM|0x10" and "rpm|0x10" produce one line, while the same
        /// name at two addresses produces two.
        /// </summary>
        private void AppendParameterReportText(List<string> lines)
        {
            lines.Add(ManualFunctionTranslation("Parameters", SelectedDisplayLanguageCode()));
            lines.Add("Name\tValue\tUnit\tMin\tMax\tAddress");
            int count = 0;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in _paramGrid.Rows)
            {
                if (row == null || row.IsNewRow)
                    continue;

                // Convert.ToString on a null cell value gives null, and the ?? turns that into an
                // empty string for the placeholder check.
                string value = Convert.ToString(row.Cells[1].Value) ?? string.Empty;
                if (IsPlaceholderValue(value))
                    continue;

                string name = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? string.Empty);
                string unit = ReleaseUiText(Convert.ToString(row.Cells[2].Value) ?? string.Empty);
                // Min, Max and Address are read only when the row has that many cells, so a grid
                // with three columns still reports with those fields empty; columns 0 to 2 are
                // always read.
                string min = row.Cells.Count <= 3 ? string.Empty : ReleaseUiText(Convert.ToString(row.Cells[3].Value) ?? string.Empty);
                string max = row.Cells.Count <= 4 ? string.Empty : ReleaseUiText(Convert.ToString(row.Cells[4].Value) ?? string.Empty);
                string address = row.Cells.Count <= 5 ? string.Empty : ReleaseUiText(Convert.ToString(row.Cells[5].Value) ?? string.Empty);
                string key = name + "|" + address;
                if (string.IsNullOrWhiteSpace(name) || !seen.Add(key))
                    continue;

                lines.Add(name + "\t" + ReleaseUiText(value) + "\t" + unit + "\t" + min + "\t" + max + "\t" + address);
                count++;
            }

            // count only includes rows that passed every filter, so a grid made only of
            // placeholder rows still gets the hint line.
            if (count == 0)
                lines.Add("No live parameter snapshot recorded yet. Press Read Parameters or Start Live Data before saving the report.");
        }

        /// <summary>
        /// Writes any grid as a header line and then one tab-separated line per row that
        /// DistinctGridRows returns for a limit of 120. Each cell goes through ReleaseUiText,
        /// unlike the static AppendGridToReport.
        /// </summary>
        private void AppendGridToReportClean(List<string> lines, DataGridView grid)
        {
            if (grid == null || grid.Columns.Count == 0)
            {
                lines.Add("No data shown yet.");
                return;
            }

            lines.Add(string.Join("\t", grid.Columns.Cast<DataGridViewColumn>().Select(c => ReleaseUiText(c.HeaderText)).ToArray()));
            int count = 0;
            foreach (DataGridViewRow row in DistinctGridRows(grid, 120))
            {
                List<string> cells = new List<string>();
                for (int i = 0; i < grid.Columns.Count; i++)
                    cells.Add(ReleaseUiText(Convert.ToString(row.Cells[i].Value) ?? string.Empty));
                lines.Add(string.Join("\t", cells.ToArray()));
                count++;
            }

            if (count == 0)
                lines.Add("No data shown yet.");
        }

        /// <summary>
        /// Adds the fault table to the HTML report. Statuses equal to "Catalogue" are shown as
        /// "Mapped" before filtering and deduplication, so both spellings count as the same status.
        /// </summary>
        private void AppendFaultReportHtml(StringBuilder sb)
        {
            sb.AppendLine("<h2>Fault Results</h2><table><tr><th>Status</th><th>Code</th><th>Description</th><th>Fault Finding</th></tr>");
            int count = 0;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in _faultResultsGrid.Rows)
            {
                if (row == null || row.IsNewRow)
                    continue;

                string status = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? string.Empty);
                if (string.Equals(status, "Catalogue", StringComparison.OrdinalIgnoreCase))
                    status = "Mapped";
                string code = ReleaseUiText(Convert.ToString(row.Cells[1].Value) ?? string.Empty);
                string description = ReleaseUiText(Convert.ToString(row.Cells[2].Value) ?? string.Empty);
                string faultFinding = ReleaseUiText(Convert.ToString(row.Cells[3].Value) ?? string.Empty);
                // After Normalize, rows whose status is one of "ecu", "detected", "no reply" or
                // "ready" are left out, so only actual fault entries reach the report.
                string normalizedStatus = Normalize(status);
                if (normalizedStatus == "ecu" || normalizedStatus == "detected" || normalizedStatus == "no reply" || normalizedStatus == "ready")
                    continue;

                // The key leaves out the fault-finding text, so two rows with the same status,
                // code and description but different fault-finding text are shown once, using the
                // first row.
                string key = status + "|" + code + "|" + description;
                if (string.IsNullOrWhiteSpace(code + description) || !seen.Add(key))
                    continue;

                // Every cell goes through Html before it is inserted, so grid text cannot break
                // the table markup.
                sb.AppendLine("<tr><td>" + Html(status) + "</td><td>" + Html(code) + "</td><td>" + Html(description) + "</td><td>" + Html(faultFinding) + "</td></tr>");
                count++;
            }

            if (count == 0)
                sb.AppendLine("<tr><td colspan=\"4\" class=\"note\">No fault data read yet.</td></tr>");
            sb.AppendLine("</table>");
        }

        /// <summary>
        /// HTML form of AppendParameterReportText with the same placeholder, empty-name and
        /// name-plus-address duplicate rules; the two outputs should list the same rows.
        /// </summary>
        private void AppendParameterReportHtml(StringBuilder sb)
        {
            sb.AppendLine("<h2>Live Parameters</h2><table><tr><th>Name</th><th>Value</th><th>Unit</th><th>Min</th><th>Max</th><th>Address</th></tr>");
            int count = 0;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in _paramGrid.Rows)
            {
                if (row == null || row.IsNewRow)
                    continue;

                string value = Convert.ToString(row.Cells[1].Value) ?? string.Empty;
                if (IsPlaceholderValue(value))
                    continue;

                string name = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? string.Empty);
                string unit = ReleaseUiText(Convert.ToString(row.Cells[2].Value) ?? string.Empty);
                string min = row.Cells.Count <= 3 ? string.Empty : ReleaseUiText(Convert.ToString(row.Cells[3].Value) ?? string.Empty);
                string max = row.Cells.Count <= 4 ? string.Empty : ReleaseUiText(Convert.ToString(row.Cells[4].Value) ?? string.Empty);
                string address = row.Cells.Count <= 5 ? string.Empty : ReleaseUiText(Convert.ToString(row.Cells[5].Value) ?? string.Empty);
                string key = name + "|" + address;
                if (string.IsNullOrWhiteSpace(name) || !seen.Add(key))
                    continue;

                sb.AppendLine("<tr><td>" + Html(name) + "</td><td>" + Html(ReleaseUiText(value)) + "</td><td>" + Html(unit) + "</td><td>" + Html(min) + "</td><td>" + Html(max) + "</td><td>" + Html(address) + "</td></tr>");
                count++;
            }

            if (count == 0)
                sb.AppendLine("<tr><td colspan=\"6\" class=\"note\">No live parameter snapshot recorded yet. Press Read Parameters or Start Live Data before saving the report.</td></tr>");
            sb.AppendLine("</table>");
        }

        /// <summary>
        /// Writes a titled HTML table with one header cell per column and one row for each entry
        /// from DistinctGridRows under maxRows. A missing grid, or one with no columns, gets a note
        /// div rather than an empty table.
        /// </summary>
        private void AppendGridHtml(StringBuilder sb, string title, DataGridView grid, int maxRows)
        {
            sb.AppendLine("<h2>" + Html(title) + "</h2>");
            if (grid == null || grid.Columns.Count == 0)
            {
                sb.AppendLine("<div class=\"note\">No data shown yet.</div>");
                return;
            }

            sb.AppendLine("<table><tr>");
            foreach (DataGridViewColumn column in grid.Columns)
                sb.AppendLine("<th>" + Html(ReleaseUiText(column.HeaderText)) + "</th>");
            sb.AppendLine("</tr>");

            int count = 0;
            foreach (DataGridViewRow row in DistinctGridRows(grid, maxRows))
            {
                sb.AppendLine("<tr>");
                for (int i = 0; i < grid.Columns.Count; i++)
                    sb.AppendLine("<td>" + Html(ReleaseUiText(Convert.ToString(row.Cells[i].Value) ?? string.Empty)) + "</td>");
                sb.AppendLine("</tr>");
                count++;
            }

            if (count == 0)
                sb.AppendLine("<tr><td colspan=\"" + grid.Columns.Count.ToString() + "\" class=\"note\">No data shown yet.</td></tr>");
            sb.AppendLine("</table>");
        }

        /// <summary>
        /// Writes ECU info as field and value pairs and leaves out rows with a blank field or rows
        /// that ShouldHideReportLine rejects for that field and value.
        /// </summary>
        private void AppendInfoReportHtml(StringBuilder sb)
        {
            sb.AppendLine("<h2>ECU Info</h2><table><tr><th>Field</th><th>Value</th></tr>");
            int count = 0;
            foreach (DataGridViewRow row in _infoGrid.Rows)
            {
                if (row == null || row.IsNewRow)
                    continue;

                string field = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? string.Empty);
                string value = ReleaseUiText(Convert.ToString(row.Cells[1].Value) ?? string.Empty);
                if (string.IsNullOrWhiteSpace(field) || ShouldHideReportLine(field, value))
                    continue;

                sb.AppendLine("<tr><td>" + Html(field) + "</td><td>" + Html(value) + "</td></tr>");
                count++;
            }

            if (count == 0)
                sb.AppendLine("<tr><td colspan=\"2\" class=\"note\">No ECU info shown yet.</td></tr>");
            sb.AppendLine("</table>");
        }

        /// <summary>
        /// Static text export that writes raw cell text with no ReleaseUiText and no
        /// DistinctGridRows pass. It handles a null list, grid, column collection or row
        /// collection, and a null column gives an empty header.
        /// </summary>
        private static void AppendGridToReport(List<string> lines, DataGridView grid)
        {
            if (lines == null)
                return;

            if (grid == null || grid.Columns == null || grid.Rows == null || grid.Columns.Count == 0)
            {
                lines.Add("No data shown yet.");
                return;
            }

            List<string> headers = new List<string>();
            foreach (DataGridViewColumn column in grid.Columns)
                headers.Add(column != null ? (column.HeaderText ?? string.Empty) : string.Empty);
            lines.Add(string.Join("\t", headers.ToArray()));

            int count = 0;
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row == null || row.IsNewRow)
                    continue;

                List<string> cells = new List<string>();
                for (int i = 0; i < grid.Columns.Count; i++)
                    cells.Add(Convert.ToString(row.Cells[i].Value) ?? string.Empty);
                // Rows with every cell blank or whitespace are skipped and do not add to count, so
                // an all-blank grid still produces "No data shown yet.".
                if (cells.All(string.IsNullOrWhiteSpace))
                    continue;

                lines.Add(string.Join("\t", cells.ToArray()));
                count++;
            }

            if (count == 0)
                lines.Add("No data shown yet.");
        }

        /// <summary>
        /// Produces a file-name stem. Null or whitespace gives "Report". Otherwise every invalid
        /// file-name character and then every space becomes an underscore, so "My Report:1" becomes
        /// "My_Report_1".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Report";

            foreach (char invalid in Path.GetInvalidFileNameChars())
                name = name.Replace(invalid, '_');
            return name.Replace(' ', '_');
        }

        /// <summary>
        /// Builds the HTML report and loads it into a WebBrowser on a modal 900x700 preview form.
        /// The print dialog is opened from DocumentCompleted, which fires only after DocumentText
        /// has loaded. Both the form and the browser are disposed when the dialog closes.
        /// </summary>
        private void PrintCurrentReport()
        {
            try
            {
                string html = BuildDiagnosticReportHtml();
                using (Form previewForm = new Form())
                using (WebBrowser browser = new WebBrowser())
                {
                    previewForm.Text = "Diagnostic Report";
                    previewForm.StartPosition = FormStartPosition.CenterParent;
                    previewForm.ClientSize = new Size(900, 700);
                    browser.Dock = DockStyle.Fill;
                    previewForm.Controls.Add(browser);
                    // DocumentCompleted can fire more than once for one load, and the flag makes
                    // sure the print dialog opens only the first time.
                    bool loaded = false;
                    browser.DocumentCompleted += (sender, args) =>
                    {
                        if (loaded)
                            return;
                        loaded = true;
                        try
                        {
                            browser.ShowPrintDialog();
                            SetStatus("PDF-like report sent to print dialog.");
                            AppendLog("Report print dialog opened.");
                        }
                        catch (Exception ex)
                        {
                            // Errors from the print dialog are only logged here because they
                            // happen inside the event handler, outside the outer try.
                            AppendLog("Report print dialog error: " + ex.Message);
                        }
                    };
                    // The handler is attached before DocumentText is set so that the completion
                    // event cannot be missed; ShowDialog then blocks until the user closes the
                    // preview.
                    browser.DocumentText = html;
                    previewForm.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Print failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                SetStatus("Print failed.");
            }
        }

        /// <summary>
        /// Draws a one-page report from top to bottom with a running y coordinate: title and
        /// timestamp, then model, ECU and VCI, the fault table, the ECU info list and a footer.
        /// HasMorePages is always set to false, so anything that does not fit on this page is not
        /// printed.
        /// </summary>
        private void PrintDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            Rectangle bounds = e.MarginBounds;
            int y = bounds.Top;
            using (Font titleFont = new Font("Segoe UI", 16f, FontStyle.Bold))
            using (Font headerFont = new Font("Segoe UI", 10f, FontStyle.Bold))
            using (Font bodyFont = new Font("Segoe UI", 9f))
            using (Font smallFont = new Font("Segoe UI", 8f))
            using (Pen pen = new Pen(Color.Black))
            {
                e.Graphics.DrawString(AppTitle, titleFont, Brushes.Black, bounds.Left, y);
                y += 34;
                e.Graphics.DrawString("Diagnostic Report", headerFont, Brushes.Black, bounds.Left, y);
                // The timestamp is drawn 160 pixels left of the right margin, on the same line as
                // the "Diagnostic Report" heading.
                e.Graphics.DrawString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), bodyFont, Brushes.Black, bounds.Right - 160, y);
                y += 26;

                // The loaded catalogue vehicle and ECU names take priority; the combo box
                // selections are used only when nothing is loaded.
                string model = _currentVehicle == null ? Convert.ToString(_modelCombo.SelectedItem) : _currentVehicle.name;
                string ecu = _currentCatalogEcu == null ? Convert.ToString(_ecuCombo.SelectedItem) : _currentCatalogEcu.name;
                string vci = _deviceCombo.SelectedItem == null ? string.Empty : _deviceCombo.SelectedItem.ToString();
                e.Graphics.DrawString("Model: " + model, bodyFont, Brushes.Black, bounds.Left, y);
                y += 20;
                e.Graphics.DrawString("ECU: " + ecu, bodyFont, Brushes.Black, bounds.Left, y);
                y += 20;
                e.Graphics.DrawString("VCI: " + vci, bodyFont, Brushes.Black, bounds.Left, y);
                y += 24;
                e.Graphics.DrawLine(pen, bounds.Left, y, bounds.Right, y);
                y += 10;

                e.Graphics.DrawString("Fault Results", headerFont, Brushes.Black, bounds.Left, y);
                y += 24;
                int statusWidth = 90;
                int codeWidth = 80;
                int descriptionWidth = 230;
                // The fault-finding column takes whatever width is left after the fixed 90, 80 and
                // 230 pixel columns; for a 650 pixel margin width that leaves 250 pixels.
                int faultFindingWidth = bounds.Width - statusWidth - codeWidth - descriptionWidth;
                e.Graphics.DrawString("Status", headerFont, Brushes.Black, bounds.Left, y);
                e.Graphics.DrawString("Code", headerFont, Brushes.Black, bounds.Left + statusWidth, y);
                e.Graphics.DrawString("Description", headerFont, Brushes.Black, bounds.Left + statusWidth + codeWidth, y);
                e.Graphics.DrawString(TextFaultFindingTitle(), headerFont, Brushes.Black, bounds.Left + statusWidth + codeWidth + descriptionWidth, y);
                y += 20;
                e.Graphics.DrawLine(pen, bounds.Left, y, bounds.Right, y);
                y += 8;

                int faultCount = 0;
                foreach (DataGridViewRow row in _faultResultsGrid.Rows)
                {
                    if (row.IsNewRow)
                        continue;

                    string status = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? string.Empty);
                    if (string.Equals(status, "Catalogue", StringComparison.OrdinalIgnoreCase))
                        status = "Mapped";
                    string code = Convert.ToString(row.Cells[1].Value) ?? string.Empty;
                    string description = Convert.ToString(row.Cells[2].Value) ?? string.Empty;
                    string faultFinding = Convert.ToString(row.Cells[3].Value) ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(status) && string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(description) && string.IsNullOrWhiteSpace(faultFinding))
                        continue;

                    e.Graphics.DrawString(status, bodyFont, Brushes.Black, bounds.Left, y);
                    e.Graphics.DrawString(code, bodyFont, Brushes.Black, bounds.Left + statusWidth, y);
                    // Long text is shortened rather than wrapped so each fault stays on one 20
                    // pixel line; 44 and 54 characters roughly fit the description and
                    // fault-finding widths.
                    e.Graphics.DrawString(TrimForPrint(description, 44), bodyFont, Brushes.Black, bounds.Left + statusWidth + codeWidth, y);
                    e.Graphics.DrawString(TrimForPrint(faultFinding, 54), bodyFont, Brushes.Black, bounds.Left + statusWidth + codeWidth + descriptionWidth, y);
                    y += 20;
                    faultCount++;
                    // Once y comes within 40 pixels of the bottom margin the method returns at
                    // once, so the ECU info section and the footer are not drawn for a long fault
                    // list.
                    if (y > bounds.Bottom - 40)
                    {
                        e.HasMorePages = false;
                        return;
                    }
                }

                if (faultCount == 0)
                {
                    e.Graphics.DrawString("No fault data read yet.", bodyFont, Brushes.DimGray, bounds.Left, y);
                    y += 24;
                }

                y += 12;
                e.Graphics.DrawLine(pen, bounds.Left, y, bounds.Right, y);
                y += 10;
                e.Graphics.DrawString("ECU Info", headerFont, Brushes.Black, bounds.Left, y);
                y += 22;

                foreach (DataGridViewRow row in _infoGrid.Rows)
                {
                    if (row.IsNewRow)
                        continue;

                    string field = Convert.ToString(row.Cells[0].Value) ?? string.Empty;
                    string value = Convert.ToString(row.Cells[1].Value) ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(field) && string.IsNullOrWhiteSpace(value))
                        continue;

                    e.Graphics.DrawString(field, smallFont, Brushes.Black, bounds.Left, y);
                    e.Graphics.DrawString(TrimForPrint(value, 80), smallFont, Brushes.Black, bounds.Left + 170, y);
                    y += 16;
                    // When the info list fills the page it stops there, but unlike the fault loop
                    // it still reaches the footer.
                    if (y > bounds.Bottom - 40)
                        break;
                }

                // The footer is drawn 18 pixels below the margin bounds, inside the page's bottom
                // margin.
                e.Graphics.DrawString("Generated by SelsaNex SDx J2534", smallFont, Brushes.DimGray, bounds.Left, bounds.Bottom + 18);
            }

            e.HasMorePages = false;
        }

        /// <summary>
        /// Shortens text to at most max characters, including a three-dot ellipsis. With max 44, a
        /// 50-character string becomes its first 41 characters plus "...". Null gives an empty
        /// string, and Math.Max stops a max below 3 from producing a negative length.
        /// </summary>
        private static string TrimForPrint(string text, int max)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= max)
                return text ?? string.Empty;
            return text.Substring(0, Math.Max(0, max - 3)) + "...";
        }

        /// <summary>
        /// Works as a start/stop toggle. If the timer is running it stops and returns. Otherwise,
        /// outside simulation mode, the backend forward route may handle the request and end the
        /// method. In simulation mode a missing definition is loaded for a single selected ECU.
        /// Polling starts only when a definition exists.
        /// </summary>
        private void StartLive()
        {
            if (!EnsureCatalogueConnectedForMainDiagnostics("Start Live Data"))
                return;

            // The button text is chosen by the combo text "Dansk" and not through the translation
            // helper, so both button labels are hard-coded here.
            bool danish = _languageCombo != null && Convert.ToString(_languageCombo.SelectedItem) == "Dansk";
            if (_liveTimer.Enabled)
            {
                _liveTimer.Stop();
                _liveButton.Text = danish ? "\u25B6  Start livedata" : "\u25B6  Start Live Data";
                SetStatus("Live Data stopped.");
                return;
            }

            if (!IsSimulationMode() && TryRouteDiagnosticReadViaBackendForward("live-data", "Start Live Data"))
                return;

            if (IsSimulationMode() && _currentDefinition == null && !IsAllScanSelection())
            {
                EnsureSelectedEcuDefinitionLoaded();
                if (_currentDefinition == null && _currentVehicle != null && _currentCatalogEcu != null && !IsAllScanEcu(_currentCatalogEcu))
                    LoadSelectedEcuDefinitionForConnection();
            }

            if (_currentDefinition == null)
            {
                AppendLog("Select an ECU with converted J2534 definition first.");
                return;
            }

            _liveStart = DateTime.Now;
            // A new recording is started only when the record switch is on and no recording is in
            // progress (start time still MinValue). Stopping and restarting live data therefore
            // keeps the points, minimums and maximums already collected.
            if (_liveRecordSwitch != null && _liveRecordSwitch.Checked && _liveRecordingStart == DateTime.MinValue)
            {
                _liveRecordingStart = DateTime.Now;
                _liveRecordingPoints.Clear();
                _liveRecordMin.Clear();
                _liveRecordMax.Clear();
            }

            _liveTimer.Start();
            _liveButton.Text = danish ? "\u25A0  Stop livedata" : "\u25A0  Stop Live Data";
            AppendLog("Live Data polling started for " + _currentDefinition.vehicle + " / " + _currentDefinition.ecu);
            // The first snapshot is read at once, so values show up without waiting for the first
            // timer tick.
            UpdateLiveValues();
        }

        private void UpdateLiveValues()
        {
            if (_currentDefinition == null)
                return;
            ReadParameterSnapshot(false);
        }

        /// <summary>
        /// Logs only the 1st, 11th, 21st and later calls (counter modulo 10 equal to 1), so
        /// frequent live traffic adds about one line per ten calls.
        /// </summary>
        private void AppendLogOnceInAWhile(string text)
        {
            _logThrottle++;
            if (_logThrottle % 10 == 1)
                AppendLog("Live vehicle communication: " + Shorten(text));
        }

        /// <summary>
        /// The message is translated and passed to the traffic indicator first. The timestamped
        /// line then goes to the Raw log pane, wrapped at 170 characters; the files get the same
        /// line unwrapped. Last, the AI live observer receives the untimestamped display text.
        /// </summary>
        private void AppendLog(string text)
        {
            string displayText = TranslateUiRuntimeText(ReleaseUiText(text));
            UpdateTrafficIndicatorFromLogText(displayText);

            // Keep the Raw log readable for normal users: long strategy/library logs are wrapped
            // inside this log pane.
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + displayText;

            if (_rawLog != null)
            {
                foreach (string wrapped in WrapLogDisplayLine(line, 170))
                    _rawLog.AppendText(wrapped + Environment.NewLine);
            }

            // The auto raw log and the session log are written only outside simulation mode, and
            // the session log is set up the first time it is needed. Each file write has its own
            // empty catch, so a failing file cannot stop the others or the UI update.
            if (!IsSimulationMode())
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(_sessionLogPath))
                        InitializeSessionLog();
                    string autoRawLogPath = EnsureAutoRawLogPath();
                    if (!string.IsNullOrEmpty(autoRawLogPath))
                    {
                        File.AppendAllText(autoRawLogPath, line + Environment.NewLine);
                        RotateAutoRawLogsIfNeeded(autoRawLogPath);
                    }
                }
                catch
                {
                }

                try
                {
                    if (!string.IsNullOrEmpty(_sessionLogPath))
                        File.AppendAllText(_sessionLogPath, line + Environment.NewLine);
                }
                catch
                {
                }
            }

            // The saved raw log gets every line whenever a path is set, simulation mode included.
            try
            {
                if (!string.IsNullOrEmpty(_savedRawLogPath))
                    File.AppendAllText(_savedRawLogPath, line + Environment.NewLine);
            }
            catch
            {
            }

            AiLiveObserveSessionText(displayText);
        }

        /// <summary>
        /// Splits text on newlines, with carriage returns removed, and breaks each piece at the
        /// last space within maxChars. A space found before position 48 is ignored and the piece is
        /// hard-cut at maxChars. Continuation lines get a 10-space indent. maxChars is at least 80,
        /// so each pass removes at least 48 characters and adds only 10 back, and the loop always
        /// ends.
        /// </summary>
        private static IEnumerable<string> WrapLogDisplayLine(string line, int maxChars)
        {
            if (line == null) line = string.Empty;
            if (maxChars < 80) maxChars = 80;
            string normalized = line.Replace("\r", string.Empty);
            string[] sourceLines = normalized.Split('\n');

            foreach (string source in sourceLines)
            {
                string remaining = source;
                if (remaining.Length == 0)
                {
                    yield return string.Empty;
                    continue;
                }

                while (remaining.Length > maxChars)
                {
                    int searchLen = Math.Min(maxChars, remaining.Length);
                    // Searches backward from index searchLen-1 across searchLen characters. For a
                    // 200-character line with maxChars 170 and the last space at index 150, cut is
                    // 150. That gives a 150-character line followed by 10 spaces plus the 49
                    // characters after the space.
                    int cut = remaining.LastIndexOf(' ', searchLen - 1, searchLen);
                    if (cut < 48) cut = maxChars;
                    yield return remaining.Substring(0, cut).TrimEnd();
                    remaining = "          " + remaining.Substring(cut).TrimStart();
                }

                yield return remaining;
            }
        }

        /// <summary>
        /// Feeds log text to the AI live assistant while it is active and not suppressed. A line
        /// that fits none of the protocol, action or error checks is ignored. A matching line
        /// becomes the last session signal and may produce a hint in the TX/RX window, and it is
        /// queued for analysis. Error lines are also kept as the last error and queued for an
        /// automatic error report.
        /// </summary>
        private void AiLiveObserveSessionText(string displayText)
        {
            try
            {
                if (!_aiLiveAssistantActive || _aiSuppressLiveLog)
                    return;
                if (string.IsNullOrWhiteSpace(displayText))
                    return;
                // Lines that start with the AI or operator reply prefixes are skipped, so the
                // assistant's own "AI Live:" hints are not treated as new signals.
                if (displayText.StartsWith("AI Live:", StringComparison.OrdinalIgnoreCase))
                    return;
                if (displayText.StartsWith("AI Reply:", StringComparison.OrdinalIgnoreCase))
                    return;
                if (displayText.StartsWith("Operator Reply:", StringComparison.OrdinalIgnoreCase))
                    return;

                string lower = displayText.ToLowerInvariant();
                // Protocol and action words are matched as whole words without regard to case;
                // error terms are substring matches on the lowercased text, so "failure" and
                // "timeouts" count as errors too.
                bool isProtocol = Regex.IsMatch(displayText, "\\b(TX|RX|ISO|KWP|CAN|J2534|SDCONNECT|SDCONNECT|VCI|ECU|INIT|BAUD|REPLY|RESPONSE)\\b", RegexOptions.IgnoreCase);
                bool isAction = Regex.IsMatch(displayText, "\\b(opening|opened|selected|selecting|started|starting|complete|completed|connect|connected|disconnect|scan|read|reading|clear|clearing|fault|parameter|live|coding|procedure|actuator|vin|model|ecu|send|sent|command)\\b", RegexOptions.IgnoreCase);
                bool isError = lower.Contains("error") || lower.Contains("failed") || lower.Contains("fail") || lower.Contains("exception") || lower.Contains("no reply") || lower.Contains("not confirmed") || lower.Contains("timeout") || lower.Contains("blocked");
                if (!isProtocol && !isAction && !isError)
                    return;

                _aiLastSessionSignal = displayText;
                if (isError)
                    _aiLastErrorSignal = displayText;

                string hint = BuildAiLiveSessionHint(displayText, isError);
                // The generic action hint is used only when BuildAiLiveSessionHint returns nothing
                // for a line that matched an action word.
                if (string.IsNullOrWhiteSpace(hint) && isAction)
                    hint = "AI Live: action detected. Reading TX/RX log and current context for the next reply.";
                if (!string.IsNullOrWhiteSpace(hint))
                    AppendAiLiveMessageToTxRxWindow(hint);

                QueueAiLiveDiagnosticsAnalysis(displayText);
                if (isError)
                    QueueAiAutomaticErrorReport(displayText);
            }
            catch
            {
            }
        }
    }
}
