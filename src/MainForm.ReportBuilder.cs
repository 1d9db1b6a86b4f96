/*
 * Gathers the form's current vehicle, ECU, connection and log state into report content: a JSON
 * session snapshot, a plain-text and an HTML diagnostic report, CSV exports and a copied set of
 * log files. The text and HTML reports read the same grids (_infoGrid, _faultResultsGrid) and the
 * same _executedReportEvents list, and emit their sections in the same order, so a section added
 * to one builder usually needs a matching change in the other. The fault results grid feeds two
 * sections: rows whose normalized status is "ecu", "detected", "no reply" or "ready" go to the ECU
 * scan section, and every other row goes to the fault section. The file-writing helpers swallow
 * their own exceptions, so one failed write or copy does not stop the rest of a report from being
 * produced.
 */
using System;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using JallaLix;
using System.Windows.Forms;
using System.Security.Principal;
namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds a flat name-to-value map of the current session and serializes it with _json, so
        /// every key is present even when its source is null, with null strings stored as empty
        /// strings.
        /// </summary>
        private string BuildDeveloperSessionStateJson()
        {
            // Keys go into a Dictionary in a fixed order; the JSON output's key order relies on
            // that insertion order.
            var d = new Dictionary<string, object>();
            d["generated"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            d["supportEmail"] = SupportEmail;
            d["appTitle"] = AppTitle;
            // When no vehicle or catalog ECU object is loaded, the combo box's selected text is
            // used instead, so the field still reflects what the user picked.
            d["model"] = _currentVehicle == null ? Convert.ToString(_modelCombo.SelectedItem) : _currentVehicle.name;
            d["ecu"] = _currentCatalogEcu == null ? Convert.ToString(_ecuCombo.SelectedItem) : DisplayEcuName(_currentCatalogEcu);
            d["definitionPath"] = _currentDefinitionPath ?? string.Empty;
            d["simulationMode"] = _simulationMode;
            d["ecuConnected"] = _ecuConnected;
            d["vciConnected"] = _vciConnected;
            d["vci"] = _deviceCombo == null || _deviceCombo.SelectedItem == null ? string.Empty : _deviceCombo.SelectedItem.ToString();
            d["isoRoute"] = _activeIsoRouteDisplay ?? string.Empty;
            d["isoInitBytes"] = _activeIsoRouteInitBytes ?? string.Empty;
            d["language"] = SelectedDisplayLanguageCode();
            // backendGatedOnly is the exact negation of the check on the next line, so exactly one
            // of the two paths below applies.
            d["backendGatedOnly"] = !IsBackendForwardOrNotMappedForwardOnlyDefinition();
            // The forward decision is only computed for forward-type definitions; otherwise it
            // stays null and all four flags below come out false, with an empty UI label.
            BackendForwardDecision backendDecision = IsBackendForwardOrNotMappedForwardOnlyDefinition() ? ClassifyBackendForwardDecision("Session state") : null;
            d["localRealTx"] = backendDecision != null && backendDecision.RealTxAllowed;
            d["localFunctionTx"] = backendDecision != null && backendDecision.FunctionTxAllowed;
            // liveForwardDirectTxRx is not a separate decision: it mirrors RealTxAllowed, so the
            // two keys always hold the same value.
            d["liveForwardDirectTxRx"] = backendDecision != null && backendDecision.RealTxAllowed;
            d["liveForwardUiState"] = backendDecision != null ? backendDecision.UiStateLabel ?? string.Empty : string.Empty;
            d["sessionLogPath"] = _sessionLogPath ?? string.Empty;
            d["autoRawLogPath"] = _autoRawLogPath ?? string.Empty;
            d["savedRawLogPath"] = _savedRawLogPath ?? string.Empty;
            d["windows"] = Environment.OSVersion.VersionString;
            d["is64BitOS"] = Environment.Is64BitOperatingSystem;
            d["is64BitProcess"] = Environment.Is64BitProcess;
            d["appBase"] = AppDomain.CurrentDomain.BaseDirectory;
            d["dataDir"] = _dataDir ?? string.Empty;
            return _json.Serialize(d);
        }

        /// <summary>
        /// Returns fixed policy lines, plus two values read by reflection from _currentDefinition
        /// when one is loaded, joined with the platform newline.
        /// </summary>
        private string BuildBackendForwardReportText()
        {
            var lines = new List<string>();
            lines.Add("Vehicle Communication: full live vehicle communication when SDx ECU selected.");
            lines.Add("ECU definition local realTx: derived from vehicle-communication policy (not native SDx blob decode).");
            // With no definition loaded, the two "Selected definition" lines are left out rather
            // than reported as missing.
            if (_currentDefinition != null)
            {
                try
                {
                    lines.Add("Selected definition realTx: " + BoolValueFromObject(_currentDefinition, "realTxAllowed"));
                    lines.Add("Selected definition functionTx: " + BoolValueFromObject(_currentDefinition, "functionTxAllowed"));
                }
                catch { }
            }
            lines.Add("Vehicle communication route is the real bus authorization path.");
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Reads a public member by name and returns its value as text, trying a property first and
        /// then a field. It returns "not present" for a null object, a blank name, a missing member
        /// or any exception. A member that exists but holds null yields an empty string, because
        /// Convert.ToString turns a null object into string.Empty.
        /// </summary>
        private static string BoolValueFromObject(object obj, string fieldName)
        {
            if (obj == null || string.IsNullOrWhiteSpace(fieldName)) return "not present";
            try
            {
                Type t = obj.GetType();
                // If a property and a field share the name, the property wins because it is
                // checked first.
                PropertyInfo p = t.GetProperty(fieldName);
                if (p != null) return Convert.ToString(p.GetValue(obj, null));
                FieldInfo f = t.GetField(fieldName);
                if (f != null) return Convert.ToString(f.GetValue(obj));
            }
            catch { }
            return "not present";
        }

        /// <summary>
        /// Exports every recorded event, of any type, as CSV sorted by time. Values are written
        /// raw, without the ReleaseUiText pass that the text and HTML reports apply.
        /// </summary>
        private string BuildExecutedEventsCsv()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Time,Type,ECU,Name,Mode,TX,RX,Result,Details");
            // OrderBy is a stable sort, so events with equal timestamps keep the order in which
            // they were recorded.
            foreach (ExecutedReportEvent it in _executedReportEvents.OrderBy(x => x.Time))
            {
                // Each field goes through Csv, so embedded commas, quotes and line breaks cannot
                // break the nine-column layout.
                sb.Append(Csv(it.Time.ToString("yyyy-MM-dd HH:mm:ss"))).Append(',')
                    .Append(Csv(it.Type)).Append(',')
                    .Append(Csv(it.Ecu)).Append(',')
                    .Append(Csv(it.Name)).Append(',')
                    .Append(Csv(it.Mode)).Append(',')
                    .Append(Csv(it.Tx)).Append(',')
                    .Append(Csv(it.Rx)).Append(',')
                    .Append(Csv(it.Result)).Append(',')
                    .AppendLine(Csv(it.Details));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes text as UTF-8 after creating the parent directory. A null text produces an empty
        /// file, and any I/O failure is silently dropped.
        /// </summary>
        private static void WriteTextSafe(string path, string text)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                // Encoding.UTF8 writes a byte-order mark, which helps spreadsheet tools open the
                // CSV exports with the right encoding.
                File.WriteAllText(path, text ?? string.Empty, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Copies a file only if the source exists, creating the destination directory first. The
        /// call does nothing on a missing source and ignores any failure.
        /// </summary>
        private static void CopyFileSafe(string source, string dest)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(source) || !File.Exists(source)) return;
                string dir = Path.GetDirectoryName(dest);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                // The overwrite flag replaces an existing file at the destination, so collecting
                // logs again into the same folder does not fail.
                File.Copy(source, dest, true);
            }
            catch { }
        }

        /// <summary>
        /// Writes a grid as CSV: a header row from the column captions, then one line per data row.
        /// A null grid still produces an empty file at the path.
        /// </summary>
        private void WriteGridCsvSafe(string path, DataGridView grid)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                if (grid != null && grid.Columns != null)
                {
                    for (int c = 0; c < grid.Columns.Count; c++)
                    {
                        if (c > 0) sb.Append(',');
                        sb.Append(Csv(ReleaseUiText(grid.Columns[c].HeaderText ?? string.Empty)));
                    }
                    sb.AppendLine();
                    if (grid.Rows != null)
                    {
                        foreach (DataGridViewRow row in grid.Rows)
                        {
                            // IsNewRow marks the blank editing row that the grid adds at the
                            // bottom; skipping it keeps an empty trailing line out of the export.
                            if (row == null || row.IsNewRow) continue;
                            for (int c = 0; c < grid.Columns.Count; c++)
                            {
                                if (c > 0) sb.Append(',');
                                // Cells are read by column index, so each row is expected to have
                                // at least as many cells as the grid has columns.
                                sb.Append(Csv(ReleaseUiText(Convert.ToString(row.Cells[c].Value) ?? string.Empty)));
                            }
                            sb.AppendLine();
                        }
                    }
                }
                WriteTextSafe(path, sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Makes one CSV field. Line breaks become spaces, and the value is quoted when it contains
        /// a quote, comma or tab. Example: He said "hi", ok becomes "He said ""hi"", ok" with the
        /// inner quotes doubled.
        /// </summary>
        private static string Csv(string value)
        {
            string s = value ?? string.Empty;
            // Replacing CR and LF before quoting keeps each record on one physical line, even
            // though quoting alone would also allow embedded line breaks.
            s = s.Replace("\r", " ").Replace("\n", " ");
            if (s.Contains("\"") || s.Contains(",") || s.Contains("\t"))
                s = "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        /// <summary>
        /// Counts real data rows, leaving out the grid's new-row placeholder; a null grid or row
        /// collection counts as zero.
        /// </summary>
        private static int CountGridDataRows(DataGridView grid)
        {
            if (grid == null || grid.Rows == null) return 0;
            int count = 0;
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row != null && !row.IsNewRow) count++;
            }
            return count;
        }

        /// <summary>
        /// Fills root\logs with the three session logs, then with recent files from the install
        /// logs folder, and records every skip or failure in LOG_COLLECTION_NOTES.txt. Creating the
        /// logs folder is outside any try block, so a failure there reaches the caller.
        /// </summary>
        private void CopyReportRelatedLogs(string root)
        {
            string logRoot = Path.Combine(root, "logs");
            Directory.CreateDirectory(logRoot);
            List<string> notes = new List<string>();
            // Tracks source paths already copied, compared case-insensitively, so a session log
            // that also sits in the install logs folder is copied only once.
            HashSet<string> copied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Copies one of the known logs under a label prefix, for example "session_" plus the
            // file name. A blank or missing path is skipped without adding a note.
            Action<string, string> copyNamed = (path, label) =>
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
                // SanitizeFileName is applied to the combined name, so labels and file names end
                // up as one valid file name inside the logs folder.
                string dest = Path.Combine(logRoot, SanitizeFileName(label + "_" + Path.GetFileName(path)));
                CopyFileSafe(path, dest);
                copied.Add(path);
            };

            // The labelled logs are copied first so that they are in copied before the folder
            // scan, which then skips them.
            copyNamed(_sessionLogPath, "session");
            copyNamed(_autoRawLogPath, "auto_raw");
            copyNamed(_savedRawLogPath, "saved_raw");

            try
            {
                string logsDir = GetInstallLogsDir();
                if (Directory.Exists(logsDir))
                {
                    // The scan covers only the top level of the folder, newest files first, so the
                    // most recent logs are handled before older ones.
                    foreach (string src in Directory.GetFiles(logsDir, "*.*", SearchOption.TopDirectoryOnly).OrderByDescending(File.GetLastWriteTimeUtc))
                    {
                        try
                        {
                            // Only exact path strings match here; a path spelled differently from
                            // the one returned by Directory.GetFiles would be copied a second
                            // time.
                            if (copied.Contains(src)) continue;
                            FileInfo fi = new FileInfo(src);
                            // The limit is 50 MiB, 52,428,800 bytes; a larger file is noted with
                            // its size and left out.
                            if (fi.Length > 50L * 1024 * 1024)
                            {
                                notes.Add("Skipped large log (>50MB): " + src + " size=" + fi.Length.ToString());
                                continue;
                            }
                            // The cutoff is measured from application start, not from now: with a
                            // start at 10:00, a file last written before 10:00 on the previous day
                            // is skipped.
                            if (fi.LastWriteTime < _appStartTime.AddHours(-24))
                            {
                                notes.Add("Skipped old log: " + src + " modified=" + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
                                continue;
                            }
                            string dest = Path.Combine(logRoot, SanitizeFileName(Path.GetFileName(src)));
                            CopyFileSafe(src, dest);
                            copied.Add(src);
                        }
                        catch (Exception ex)
                        {
                            notes.Add("Could not copy log: " + src + " / " + ex.Message);
                        }
                    }
                }
                else notes.Add("Logs directory not found: " + logsDir);
            }
            catch (Exception ex)
            {
                notes.Add("Log collection failed: " + ex.Message);
            }

            // The notes file is always written, and it is empty when nothing was skipped or
            // failed.
            WriteTextSafe(Path.Combine(logRoot, "LOG_COLLECTION_NOTES.txt"), string.Join(Environment.NewLine, notes.ToArray()));
        }

        /// <summary>
        /// Builds the plain-text report: a header, then the ECU info, ECU scan, fault, parameter,
        /// actuator, cycle and procedure sections, each separated by a blank line.
        /// </summary>
        private string BuildDiagnosticReportText()
        {
            List<string> lines = new List<string>();
            string model = _currentVehicle == null ? Convert.ToString(_modelCombo.SelectedItem) : _currentVehicle.name;
            // This uses the catalog ECU's raw name, while the JSON snapshot uses DisplayEcuName,
            // so the two outputs can show different ECU text.
            string ecu = _currentCatalogEcu == null ? Convert.ToString(_ecuCombo.SelectedItem) : _currentCatalogEcu.name;
            lines.Add("SelsaNex " + BrandContext.ProductTitle + " Diagnostic Report");
            lines.Add("Date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            string reportVin = CurrentVinOrEmpty();
            // The VIN line appears only when a VIN is known, in the HTML metadata block too.
            if (!string.IsNullOrWhiteSpace(reportVin)) lines.Add("VIN: " + reportVin);
            lines.Add("Model: " + ReleaseUiText(model));
            lines.Add("ECU: " + ReleaseUiText(ecu));
            lines.Add("VCI: " + ReleaseUiText(_deviceCombo.SelectedItem == null ? string.Empty : _deviceCombo.SelectedItem.ToString()));
            lines.Add("Release mode: Model / AddOn / PRO licensing");
            lines.Add(string.Empty);
            // Every Append call below adds its lines to the shared list in place; their order here
            // is the section order of the report.
            AppendInfoReportText(lines);
            lines.Add(string.Empty);
            AppendEcuScanReportText(lines);
            lines.Add(string.Empty);
            AppendFaultReportText(lines);
            lines.Add(string.Empty);
            AppendParameterReportText(lines);
            lines.Add(string.Empty);
            AppendExecutedResultsText(lines, TextActuatorsTitle(), "actuator");
            lines.Add(string.Empty);
            AppendExecutedResultsText(lines, TextCyclesTitle(), "cycle");
            lines.Add(string.Empty);
            AppendExecutedResultsText(lines, TextEcuProceduresTitle(), "procedure");
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Builds the HTML report with the same sections in the same order as the text version.
        /// Every dynamic value goes through Html, so grid text cannot inject markup.
        /// </summary>
        private string BuildDiagnosticReportHtml()
        {
            string model = ReleaseUiText(_currentVehicle == null ? Convert.ToString(_modelCombo.SelectedItem) : _currentVehicle.name);
            string ecu = ReleaseUiText(_currentCatalogEcu == null ? Convert.ToString(_ecuCombo.SelectedItem) : _currentCatalogEcu.name);
            string vci = ReleaseUiText(_deviceCombo.SelectedItem == null ? string.Empty : _deviceCombo.SelectedItem.ToString());
            string vin = CurrentVinOrEmpty();
            StringBuilder html = new StringBuilder();
            html.AppendLine("<!doctype html><html><head><meta charset=\"utf-8\"><title>SelsaNex " + BrandContext.ProductTitle + " Report</title>");
            html.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:32px;color:#111}h1{font-size:24px;margin:0 0 4px}h2{font-size:16px;margin:24px 0 8px;border-bottom:2px solid #222;padding-bottom:4px}.meta{display:grid;grid-template-columns:160px 1fr 160px 1fr;gap:6px 14px;margin:18px 0;padding:12px;background:#f5f5f5;border:1px solid #ddd}.label{font-weight:600;color:#444}table{border-collapse:collapse;width:100%;font-size:12px;margin-bottom:16px}th{background:#222;color:#fff;text-align:left;padding:6px;border:1px solid #222}td{padding:5px 6px;border:1px solid #ccc;vertical-align:top}tr:nth-child(even){background:#fafafa}.note{color:#666;font-size:12px}.ok{color:#0b6b0b;font-weight:600}.footer{margin-top:28px;color:#777;font-size:11px}@media print{body{margin:14mm}h2{page-break-after:avoid}table{page-break-inside:auto}tr{page-break-inside:avoid}}</style></head><body>");
            html.AppendLine("<h1>SelsaNex SDx J2534</h1><div class=\"note\">Diagnostic Report</div>");
            // The metadata block is a four-column grid of label and value pairs. When the VIN is
            // present it takes a slot, which shifts the Release mode pair to the next grid
            // position.
            html.AppendLine("<div class=\"meta\"><div class=\"label\">Date</div><div>" + Html(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "</div><div class=\"label\">VCI</div><div>" + Html(vci) + "</div><div class=\"label\">Model</div><div>" + Html(model) + "</div><div class=\"label\">ECU</div><div>" + Html(ecu) + "</div>" + (string.IsNullOrWhiteSpace(vin) ? string.Empty : "<div class=\"label\">VIN</div><div>" + Html(vin) + "</div>") + "<div class=\"label\">Release mode</div><div colspan=\"3\">Model / AddOn / PRO licensing</div></div>");
            AppendInfoReportHtml(html);
            AppendEcuScanReportHtml(html);
            AppendFaultReportHtml(html);
            AppendParameterReportHtml(html);
            AppendExecutedResultsHtml(html, TextActuatorsTitle(), "actuator");
            AppendExecutedResultsHtml(html, TextCyclesTitle(), "cycle");
            AppendExecutedResultsHtml(html, TextEcuProceduresTitle(), "procedure");
            html.AppendLine("<div class=\"footer\">Generated by SelsaNex SDx J2534</div></body></html>");
            return html.ToString();
        }

        /// <summary>
        /// HTML-encodes a value, treating null as an empty string so callers can pass grid values
        /// directly.
        /// </summary>
        private static string Html(string s)
        {
            return WebUtility.HtmlEncode(s ?? string.Empty);
        }

        /// <summary>
        /// Treats a value as a placeholder when, after CleanText and trimming, it is blank or just
        /// "-" or "--".
        /// </summary>
        private static bool IsPlaceholderValue(string v)
        {
            string s = CleanText(v).Trim();
            return string.IsNullOrWhiteSpace(s) || s == "--" || s == "-";
        }


        /// <summary>
        /// Hides a report row when the normalized text of field and value, joined by a space,
        /// contains any of the listed markers. Because of the join, a marker can also match across
        /// the boundary between field and value.
        /// </summary>
        private static bool ShouldHideReportLine(string field, string value)
        {
            string all = Normalize((field ?? string.Empty) + " " + (value ?? string.Empty));
            return all.Contains("wsdc32") || all.Contains("wdsc32") || all.Contains("sdc wsdc32") ||
                   all.Contains("source file") || all.Contains("source map") || all.Contains("log file") ||
                   all.Contains("original pc strings") || all.Contains("original sd2 languages") || all.Contains("original error strings");
        }

        /// <summary>
        /// Lazily yields grid rows with a distinct set of cell texts, compared case-insensitively,
        /// skipping all-blank rows and stopping after maxRows distinct rows. A maxRows of zero or
        /// less still yields the first row, because the limit is checked after each yield.
        /// </summary>
        private IEnumerable<DataGridViewRow> DistinctGridRows(DataGridView grid, int maxRows)
        {
            // The set is created before the null check; with a null grid the iterator simply
            // yields nothing.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (grid == null) yield break;
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row == null || row.IsNewRow) continue;
                List<string> values = new List<string>();
                for (int c = 0; c < grid.Columns.Count; c++)
                    values.Add(ReleaseUiText(Convert.ToString(row.Cells[c].Value) ?? string.Empty));
                // A row whose every cleaned cell is blank counts neither as output nor toward
                // maxRows.
                if (values.All(string.IsNullOrWhiteSpace)) continue;
                string key = string.Join("|", values.ToArray());
                // The key joins the cleaned cell texts with "|", so rows that differ only in
                // letter case count as duplicates.
                if (!seen.Add(key)) continue;
                yield return row;
                // seen.Count equals the number of rows yielded so far, because only newly added
                // keys reach the yield.
                if (seen.Count >= maxRows) yield break;
            }
        }

        /// <summary>
        /// Adds tab-separated field and value pairs from the info grid, or a placeholder line when
        /// nothing qualifies.
        /// </summary>
        private void AppendInfoReportText(List<string> lines)
        {
            if (lines == null) return;
            lines.Add("ECU Info");
            lines.Add("Field\tValue");
            int count = 0;
            if (_infoGrid != null)
            {
                foreach (DataGridViewRow row in _infoGrid.Rows)
                {
                    // Rows with fewer than two cells are skipped, because both the field and value
                    // columns are read.
                    if (row == null || row.IsNewRow || row.Cells.Count < 2) continue;
                    string f = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? string.Empty);
                    string v = ReleaseUiText(Convert.ToString(row.Cells[1].Value) ?? string.Empty);
                    // A blank field name or a hidden row does not count toward the placeholder
                    // check, so a grid made only of hidden rows still reports "No ECU info shown
                    // yet."
                    if (string.IsNullOrWhiteSpace(f) || ShouldHideReportLine(f, v)) continue;
                    lines.Add(f + "\t" + v);
                    count++;
                }
            }
            // The header lines are already added, so the section always appears, even when it has
            // no rows.
            if (count == 0) lines.Add("No ECU info shown yet.");
        }

        /// <summary>
        /// Lists only the scan-status rows of the fault grid. Unlike the other sections, the
        /// heading is left out entirely when there are none.
        /// </summary>
        private void AppendEcuScanReportText(List<string> lines)
        {
            if (lines == null || _faultResultsGrid == null) return;
            List<string> scanRows = new List<string>();
            foreach (DataGridViewRow row in _faultResultsGrid.Rows)
            {
                if (row == null || row.IsNewRow || row.Cells.Count < 4) continue;
                string status = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? string.Empty);
                string code = ReleaseUiText(Convert.ToString(row.Cells[1].Value) ?? string.Empty);
                string desc = ReleaseUiText(Convert.ToString(row.Cells[2].Value) ?? string.Empty);
                string action = ReleaseUiText(Convert.ToString(row.Cells[3].Value) ?? string.Empty);
                string ns = Normalize(status);
                // These four statuses are exactly the ones AppendFaultReportText skips, so each
                // fault grid row ends up in only one of the two sections.
                if (ns == "ecu" || ns == "detected" || ns == "no reply" || ns == "ready")
                    scanRows.Add(status + "\t" + code + "\t" + desc + "\t" + action);
            }
            if (scanRows.Count == 0) return;
            lines.Add("ECU Scan Results");
            lines.Add("Status\tECU\tDescription\tAction");
            // Duplicates are removed by comparing the whole tab-joined line case-insensitively,
            // and the first occurrence is kept in grid order.
            lines.AddRange(scanRows.Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The HTML twin of the scan section. It removes duplicates with a "|"-joined key of the
        /// four columns, which matches the text version unless a cell itself contains a tab or "|".
        /// </summary>
        private void AppendEcuScanReportHtml(StringBuilder sb)
        {
            if (sb == null || _faultResultsGrid == null) return;
            List<string[]> scanRows = new List<string[]>();
            foreach (DataGridViewRow row in _faultResultsGrid.Rows)
            {
                if (row == null || row.IsNewRow || row.Cells.Count < 4) continue;
                string status = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? string.Empty);
                string code = ReleaseUiText(Convert.ToString(row.Cells[1].Value) ?? string.Empty);
                string desc = ReleaseUiText(Convert.ToString(row.Cells[2].Value) ?? string.Empty);
                string action = ReleaseUiText(Convert.ToString(row.Cells[3].Value) ?? string.Empty);
                string ns = Normalize(status);
                if (ns == "ecu" || ns == "detected" || ns == "no reply" || ns == "ready")
                    scanRows.Add(new string[] { status, code, desc, action });
            }
            if (scanRows.Count == 0) return;
            sb.AppendLine("<h2>ECU Scan Results</h2><table><tr><th>Status</th><th>ECU</th><th>Description</th><th>Action</th></tr>");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] r in scanRows)
            {
                string key = string.Join("|", r);
                if (!seen.Add(key)) continue;
                sb.AppendLine("<tr><td>" + Html(r[0]) + "</td><td>" + Html(r[1]) + "</td><td>" + Html(r[2]) + "</td><td>" + Html(r[3]) + "</td></tr>");
            }
            sb.AppendLine("</table>");
        }

        /// <summary>
        /// Adds one section for the events whose normalized type and name, joined, contain typeKey.
        /// An event whose name contains "cycle" therefore lands in the cycle section even if its
        /// type is something else, and one event can appear in several sections.
        /// </summary>
        private void AppendExecutedResultsText(List<string> lines, string title, string typeKey)
        {
            if (lines == null) return;
            lines.Add(title);
            lines.Add("Time\tECU\tName\tMode\tResult\tDetails");
            int count = 0;
            // Only the time of day is printed, so events from different days with the same clock
            // time are told apart only by their sort order.
            foreach (ExecutedReportEvent it in _executedReportEvents.Where(x => x != null && Normalize(x.Type + " " + x.Name).Contains(typeKey)).OrderBy(x => x.Time))
            {
                lines.Add(it.Time.ToString("HH:mm:ss") + "\t" + ReleaseUiText(it.Ecu) + "\t" + ReleaseUiText(it.Name) + "\t" + ReleaseUiText(it.Mode) + "\t" + ReleaseUiText(it.Result) + "\t" + ReleaseUiText(it.Details));
                count++;
            }
            // The empty message reuses the lowercased title, for example "No cycles result
            // recorded in this session." when the title is "Cycles".
            if (count == 0) lines.Add("No " + title.ToLowerInvariant() + " result recorded in this session.");
        }

        /// <summary>
        /// The HTML twin of the executed-results section, using the same filter and order. The
        /// table and its header are always written.
        /// </summary>
        private void AppendExecutedResultsHtml(StringBuilder sb, string title, string typeKey)
        {
            if (sb == null) return;
            sb.AppendLine("<h2>" + Html(title) + "</h2><table><tr><th>Time</th><th>ECU</th><th>Name</th><th>Mode</th><th>Result</th><th>Details</th></tr>");
            int count = 0;
            foreach (ExecutedReportEvent it in _executedReportEvents.Where(x => x != null && Normalize(x.Type + " " + x.Name).Contains(typeKey)).OrderBy(x => x.Time))
            {
                sb.AppendLine("<tr><td>" + Html(it.Time.ToString("HH:mm:ss")) + "</td><td>" + Html(ReleaseUiText(it.Ecu)) + "</td><td>" + Html(ReleaseUiText(it.Name)) + "</td><td>" + Html(ReleaseUiText(it.Mode)) + "</td><td>" + Html(ReleaseUiText(it.Result)) + "</td><td>" + Html(ReleaseUiText(it.Details)) + "</td></tr>");
                count++;
            }
            // When nothing matches, one row spans all six columns so that the table still renders
            // with its header.
            if (count == 0) sb.AppendLine("<tr><td colspan=\"6\" class=\"note\">No " + Html(title.ToLowerInvariant()) + " result recorded in this session.</td></tr>");
            sb.AppendLine("</table>");
        }

        /// <summary>
        /// Lists the fault rows of the grid, removing duplicates by status, code and description.
        /// This method does not guard against a null list or grid the way the scan section does.
        /// </summary>
        private void AppendFaultReportText(List<string> lines)
        {
            lines.Add("Fault Results");
            lines.Add("Status\tCode\tDescription\tFault Finding");
            int count = 0;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in _faultResultsGrid.Rows)
            {
                if (row == null || row.IsNewRow) continue;
                string status = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? string.Empty);
                // "Catalogue" is renamed before normalizing and building the key, so a catalogue
                // row and a "Mapped" row with the same code and description count as duplicates.
                if (string.Equals(status, "Catalogue", StringComparison.OrdinalIgnoreCase)) status = "Mapped";
                string code = ReleaseUiText(Convert.ToString(row.Cells[1].Value) ?? string.Empty);
                string desc = ReleaseUiText(Convert.ToString(row.Cells[2].Value) ?? string.Empty);
                string finding = ReleaseUiText(Convert.ToString(row.Cells[3].Value) ?? string.Empty);
                string normStatus = Normalize(status);
                // Scan-status rows are left to AppendEcuScanReportText, so they never appear in
                // this section.
                if (normStatus == "ecu" || normStatus == "detected" || normStatus == "no reply" || normStatus == "ready") continue;
                // The finding column is not part of the key: two rows that differ only in their
                // finding text produce one line, keeping the first row's finding.
                string key = status + "|" + code + "|" + desc;
                // A row needs a code or a description to be listed. Because of the ||
                // short-circuit, a blank row is rejected before its key is added to seen.
                if (string.IsNullOrWhiteSpace(code + desc) || !seen.Add(key)) continue;
                lines.Add(status + "\t" + code + "\t" + desc + "\t" + finding);
                count++;
            }
            if (count == 0) lines.Add("No fault data read yet.");
        }
    }
}
