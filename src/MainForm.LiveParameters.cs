/*
 * Builds and reacts to the rows of _paramGrid, and saves and loads recorded live samples as CSV.
 * Row arrays come from ParameterRowValues. ApplyParameterGraphCell then decides per row whether
 * the View cell gets a button label and whether the Select cell is greyed.
 * OpenLiveParameterViewForRow shows the chosen rows in a modal dialog whose Graph button passes
 * the graphable subset to the live graph. SaveLiveRecordingAs writes _liveRecordingPoints in the
 * six-column layout that ReadLiveRecordingCsv parses back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// The eight _paramGrid cells in column order: Name, Value, Unit, Min, Max, Address, View
        /// (filled by ApplyParameterGraphCell) and Select.
        /// </summary>
        private static object[] ParameterRowValues(string name, string value, string unit, string min, string max, string address, bool selected)
        {
            // Slot 6 starts empty because ApplyParameterGraphCell fills the View cell only after
            // the row is in the grid and has an index; slot 7 holds the Select tick.
            return new object[] { name, value, unit, min, max, address, string.Empty, selected };
        }

        /// <summary>
        /// Group header rows share the eight-cell layout but always start with Select unticked.
        /// </summary>
        private static object[] ParameterGroupRowValues(string name, string value, string unit, string min, string max, string address)
        {
            return ParameterRowValues(name, value, unit, min, max, address, false);
        }

        /// <summary>
        /// Sets the View cell for rows that can be viewed and greys the Select cell of rows that
        /// cannot be graphed.
        /// </summary>
        private void ApplyParameterGraphCell(DataGridViewRow row)
        {
            // Rows not yet added have no usable index, and fewer than eight cells would make the
            // Cells[6] and Cells[7] writes throw.
            if (row == null || row.IsNewRow || row.Index < 0 || row.Cells.Count < 8) return;
            // Both checks take the grid index rather than the row object, so the row must already
            // sit at its final position.
            row.Cells[6].Value = IsParameterRowViewable(row.Index) ? TextViewParameterButton() : string.Empty;
            // Graphable rows get Color.Empty so the cell falls back to its inherited style; other
            // rows get the colour Dm returns for light grey and DarkPanel.
            row.Cells[7].Style.BackColor = IsParameterRowGraphable(row.Index) ? Color.Empty : Dm(Color.FromArgb(240, 240, 240), DarkPanel);
        }

        /// <summary>
        /// A value can be drawn when it parses as a number and the row is not the VIN.
        /// </summary>
        private static bool IsGraphableParameter(string name, string unitOrType, string valueText)
        {
            // The VIN row is excluded even when its text happens to parse as a number.
            if (string.IsNullOrWhiteSpace(name) || IsVinParameterName(name)) return false;
            double value;
            // Beyond the name checks, the result depends only on whether the value text parses, so
            // "12.5" graphs while "OK" or an empty value does not.
            return TryParseDoubleInvariant(valueText, out value);
        }

        /// <summary>
        /// Any named parameter or DTC-like row can be viewed; the ECU group headers and the count
        /// summary rows cannot.
        /// </summary>
        private static bool IsParameterDefinitionViewable(string name, string unitOrType)
        {
            // Name and unit both pass through Normalize before being compared with the literals
            // "ecu" and "count".
            string n = Normalize(name);
            if (string.IsNullOrWhiteSpace(n) || n == "ecu") return false;
            return Normalize(unitOrType) != "count";
        }

        /// <summary>
        /// Keeps the rows of the selected language when there are any, otherwise all rows.
        /// </summary>
        private IEnumerable<ParameterDef> ParametersForSelectedLanguage(List<ParameterDef> parameters)
        {
            // A null list yields an empty list so callers can enumerate without a null check.
            if (parameters == null) return new List<ParameterDef>();
            // For example, 10 rows with 4 in the preferred language return those 4, while 0
            // preferred returns all 10 unfiltered.
            List<ParameterDef> preferred = parameters.Where(p => p != null && IsPreferredLanguageRow(p.name)).ToList();
            return preferred.Count > 0 ? preferred : parameters;
        }

        /// <summary>
        /// Shows the ticked viewable rows (or the clicked row) with their current, min and max
        /// values; Graph opens the ticked graphable rows in the live graph.
        /// </summary>
        private void OpenLiveParameterViewForRow(int rowIndex)
        {
            try
            {
                // The clicked row index is passed so it can stand in when nothing is ticked; an
                // empty result opens no dialog.
                List<int> rows = CheckedViewParameterRowIndexes(rowIndex);
                if (rows.Count == 0) return;
                // This list is computed separately because viewable rows may include non-numeric
                // values that cannot be drawn.
                List<int> graphRows = CheckedGraphParameterRowIndexes(rowIndex);

                // The using blocks dispose the dialog and its controls once ShowDialog returns.
                using (Form dlg = new Form())
                using (DataGridView grid = MakeGrid("Parameter", "Value", "Unit", "Min", "Max", "Address"))
                using (Button graph = new Button())
                using (Button ok = new Button())
                {
                    dlg.Text = "Selected Parameters - " + TextViewParameterButton();
                    dlg.StartPosition = FormStartPosition.CenterScreen;
                    dlg.FormBorderStyle = FormBorderStyle.Sizable;
                    dlg.MinimizeBox = false;
                    dlg.MaximizeBox = true;
                    dlg.ClientSize = new Size(820, 420);
                    dlg.BackColor = Dm(Color.White, DarkBase);
                    // A failure while theming is swallowed so the dialog still opens, just
                    // unthemed.
                    if (_darkModeEnabled)
                    {
                        try { ApplyDarkTheme(dlg); } catch { }
                    }

                    TableLayoutPanel layout = new TableLayoutPanel();
                    layout.Dock = DockStyle.Fill;
                    layout.RowCount = 2;
                    layout.ColumnCount = 1;
                    layout.Padding = new Padding(12);
                    // The grid takes all remaining height and the button row keeps a fixed 42
                    // pixels.
                    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                    dlg.Controls.Add(layout);

                    PopulateParameterStatusGrid(grid, rows);
                    layout.Controls.Add(grid, 0, 0);

                    graph.Text = TextGraphButton();
                    graph.Width = 110;
                    graph.Height = 30;
                    graph.Enabled = graphRows.Count > 0;
                    // The closure captures graphRows, and the graph opens without closing this
                    // dialog.
                    graph.Click += delegate { OpenLiveParameterGraphForRows(graphRows); };
                    ok.Text = TextOperatorOk();
                    ok.Width = 110;
                    ok.Height = 30;
                    // The OK DialogResult closes the modal dialog on click, and AcceptButton makes
                    // Enter do the same.
                    ok.DialogResult = DialogResult.OK;
                    FlowLayoutPanel panel = new FlowLayoutPanel();
                    panel.Dock = DockStyle.Fill;
                    // With right-to-left flow, ok is added first and lands at the far right, with
                    // graph to its left.
                    panel.FlowDirection = FlowDirection.RightToLeft;
                    panel.Controls.Add(ok);
                    panel.Controls.Add(graph);
                    layout.Controls.Add(panel, 0, 1);
                    dlg.AcceptButton = ok;
                    dlg.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged rather than escaping into the grid's event handler.
                AppendLog("Parameter view error: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the recorded samples as CSV: Time,Parameter,Value,Unit,Min,Max with invariant
        /// numbers, the format ReadLiveRecordingCsv reads back.
        /// </summary>
        private void SaveLiveRecordingAs()
        {
            // With no samples, only the status text changes and no file dialog appears.
            if (_liveRecordingPoints.Count == 0)
            {
                SetStatus("No live data samples recorded. Tick Record Live Data and run Live Data first.");
                return;
            }
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = TextSaveLiveRecordingTitle();
                dlg.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
                // The default name carries a second-resolution timestamp formatted with the
                // invariant culture, so it is the same across locales.
                dlg.FileName = "LiveRecording_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv";
                dlg.DefaultExt = "csv";
                dlg.AddExtension = true;
                dlg.OverwritePrompt = true;
                if (dlg.ShowDialog() != DialogResult.OK) return;
                try
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("Time,Parameter,Value,Unit,Min,Max");
                    foreach (LiveRecordPoint p in _liveRecordingPoints)
                    {
                        // "R" round-trip formatting lets ReadLiveRecordingCsv recover identical
                        // doubles. Only name and unit need CsvEscape, because invariant times and
                        // numbers contain no commas.
                        sb.AppendLine(string.Join(",", new[]
                        {
                            p.Time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                            CsvEscape(p.Name),
                            p.Value.ToString("R", CultureInfo.InvariantCulture),
                            CsvEscape(p.Unit),
                            p.Min.ToString("R", CultureInfo.InvariantCulture),
                            p.Max.ToString("R", CultureInfo.InvariantCulture)
                        }));
                    }
                    // Encoding.UTF8 writes a byte order mark, which File.ReadAllLines detects when
                    // the file is read back.
                    File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                    SetStatus("Live recording saved: " + dlg.FileName);
                    AppendLog("Live recording saved: " + dlg.FileName + " / samples: " + _liveRecordingPoints.Count.ToString(CultureInfo.InvariantCulture));
                }
                catch (Exception ex)
                {
                    // On failure the status bar is left unchanged and the error appears only in
                    // the message box.
                    MessageBox.Show(this, "Could not save live recording:" + Environment.NewLine + ex.Message, TextSaveLiveRecordingTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Prompts for one existing CSV and hands its path to ShowLiveRecordingPlayback; cancelling
        /// does nothing.
        /// </summary>
        private void OpenLiveRecordingPlayback()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = TextPlaybackTitle();
                dlg.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
                dlg.CheckFileExists = true;
                dlg.Multiselect = false;
                if (dlg.ShowDialog() != DialogResult.OK) return;
                AppendLog("Live recording playback: " + dlg.FileName);
                ShowLiveRecordingPlayback(dlg.FileName);
            }
        }

        /// <summary>
        /// Reads a file written by SaveLiveRecordingAs. The header, short lines and lines whose
        /// time or numbers do not parse are skipped; a file that cannot be read gives what was
        /// read so far. Never null.
        /// </summary>
        private List<LiveRecordPoint> ReadLiveRecordingCsv(string path)
        {
            List<LiveRecordPoint> points = new List<LiveRecordPoint>();
            try
            {
                // The whole file is loaded before parsing, so a read failure leaves the list
                // empty.
                foreach (string line in File.ReadAllLines(path))
                {
                    List<string> f = new List<string>();
                    StringBuilder cur = new StringBuilder();
                    bool quoted = false;
                    for (int i = 0; i < line.Length; i++)
                    {
                        char ch = line[i];
                        // Inside quotes, a doubled quote becomes one literal quote, so "a,""b"""
                        // yields the single field a,"b". Quote characters themselves are never
                        // kept.
                        if (quoted && ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                        else if (ch == '"') quoted = !quoted;
                        else if (ch == ',' && !quoted) { f.Add(cur.ToString()); cur.Clear(); }
                        else cur.Append(ch);
                    }
                    // The last field has no trailing comma and is added here; a blank line gives
                    // one field and is dropped by the next check.
                    f.Add(cur.ToString());
                    // The header line has six fields and passes this check, but it fails the time
                    // parse below.
                    if (f.Count < 6) continue;

                    DateTime time;
                    double value, min, max;
                    if (!DateTime.TryParse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out time)) continue;
                    if (!double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out value)) continue;
                    // Only time and value are required; an unparsable Min or Max falls back to the
                    // sample value.
                    if (!double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out min)) min = value;
                    if (!double.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out max)) max = value;
                    // The name is checked last, so blank-name lines are dropped even when all
                    // numbers parse.
                    if (string.IsNullOrWhiteSpace(f[1])) continue;
                    points.Add(new LiveRecordPoint { Time = time, Name = f[1], Value = value, Unit = f[3], Min = min, Max = max });
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only, and the caller still receives whatever list was built.
                AppendLog("Live recording read error: " + ex.Message);
            }
            return points;
        }
    }
}
