/*
 * Builds and shows a modal dialog that graphs live-recorded samples for selected rows of the
 * parameter grid. It also decides whether a row's action and graph cells are active, and copies
 * rows into a status grid. Rows are read from _paramGrid by column position: 0 name, 1 value, 2
 * unit, 3 min, 4 max, 5 status, 6 and 7 action cells. Samples for each graphable row come from
 * _liveRecordingPoints, matched by name ignoring case; when none exist and the value parses, one
 * sample stamped with the current time stands in. The dialog's panel repaints through
 * DrawLiveRecordingMultiGraph, which scales all series onto one shared value axis and one shared
 * time axis.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Collects samples for the given rows and shows them in a modal dialog with a shared graph
        /// and a per-series summary table. Any exception is written to the log rather than thrown.
        /// </summary>
        private void OpenLiveParameterGraphForRows(List<int> rowIndexes)
        {
            try
            {
                if (_paramGrid == null || rowIndexes == null || rowIndexes.Count == 0)
                {
                    return;
                }

                var allPoints = new List<LiveRecordPoint>();
                // Distinct stops a row that is selected twice from adding its samples twice.
                // Indexes outside the grid are skipped rather than failing.
                foreach (int rowIndex in rowIndexes.Distinct().ToList())
                {
                    if (rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count)
                    {
                        continue;
                    }

                    DataGridViewRow row = _paramGrid.Rows[rowIndex];
                    // Rows with fewer than seven cells are skipped, although only cells 0 to 4 are
                    // read here.
                    if (row == null || row.IsNewRow || row.Cells.Count < 7)
                    {
                        continue;
                    }

                    string name = CleanText(Convert.ToString(row.Cells[0].Value));
                    string unit = CleanText(Convert.ToString(row.Cells[2].Value));
                    string valueText = CleanText(Convert.ToString(row.Cells[1].Value));
                    // A row adds nothing if its name is blank or IsGraphableParameter rejects its
                    // name, unit and value text.
                    if (string.IsNullOrWhiteSpace(name) || !IsGraphableParameter(name, unit, valueText))
                    {
                        continue;
                    }

                    // Matching ignores case, so two grid rows whose names differ only in case pick
                    // up the same recorded samples.
                    IEnumerable<LiveRecordPoint> points = _liveRecordingPoints.Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                    List<LiveRecordPoint> sortedPoints = points.OrderBy(x => x.Time).ToList();
                    double currentValue = 0;
                    double minValue = 0;
                    double maxValue = 0;
                    bool hasCurrent = TryParseDoubleInvariant(valueText, out currentValue);
                    bool hasMin = row.Cells.Count > 3 && TryParseDoubleInvariant(Convert.ToString(row.Cells[3].Value), out minValue);
                    bool hasMax = row.Cells.Count > 4 && TryParseDoubleInvariant(Convert.ToString(row.Cells[4].Value), out maxValue);

                    // With no recorded samples, one point stamped DateTime.Now stands in, but only
                    // if cell 1 parses as a number. For example, value "12.5" with blank min and
                    // max gives Value, Min and Max all 12.5. If the value does not parse, the row
                    // adds nothing.
                    if (sortedPoints.Count == 0)
                    {
                        if (hasCurrent)
                        {
                            sortedPoints.Add(new LiveRecordPoint
                            {
                                Time = DateTime.Now,
                                Name = name,
                                Value = currentValue,
                                Unit = unit,
                                Min = hasMin ? minValue : currentValue,
                                Max = hasMax ? maxValue : currentValue
                            });
                        }
                    }

                    allPoints.AddRange(sortedPoints);
                }

                // The list is empty when every row was skipped or unparsable, and then the dialog
                // is not shown.
                if (allPoints.Count == 0)
                {
                    ShowGuidedOkDialog(TextGraphButton(), "No numeric live data samples are available for the selected parameter rows.");
                    return;
                }

                // The using blocks dispose the dialog and its controls when ShowDialog returns.
                // The TableLayoutPanel and the button panel are not in using blocks; they are
                // added to dlg.Controls.
                using (Form dlg = new Form())
                using (Label info = new Label())
                using (Label countInfo = new Label())
                using (Panel graphPanel = new Panel())
                using (DataGridView parameters = MakeGrid(new string[] { "Parameter", "Unit", "Current", "Min", "Max", "Samples" }))
                using (Button ok = new Button())
                {
                    dlg.Text = "Selected Parameters - " + TextGraphButton();
                    dlg.StartPosition = FormStartPosition.CenterScreen;
                    dlg.FormBorderStyle = FormBorderStyle.Sizable;
                    dlg.MinimizeBox = false;
                    dlg.MaximizeBox = true;
                    dlg.ClientSize = new Size(900, 560);
                    dlg.BackColor = Dm(Color.White, DarkBase);
                    if (_darkModeEnabled)
                    {
                        // Theme failures are ignored, so the dialog still opens with its default
                        // colors.
                        try { ApplyDarkTheme(dlg); } catch { }
                    }

                    var layout = new TableLayoutPanel();
                    layout.Dock = DockStyle.Fill;
                    layout.RowCount = 5;
                    layout.ColumnCount = 1;
                    layout.Padding = new Padding(12);
                    // There are five rows: fixed-height title and count strips, the graph and
                    // table sharing the remaining height 65 to 35, and a fixed-height strip for
                    // the OK button.
                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
                    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 65));
                    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                    dlg.Controls.Add(layout);

                    info.Text = "Selected live parameters";
                    info.Dock = DockStyle.Fill;
                    info.Font = new Font(Font.FontFamily, Font.Size + 1, FontStyle.Bold);
                    info.TextAlign = ContentAlignment.MiddleLeft;
                    layout.Controls.Add(info, 0, 0);

                    // Series are counted by distinct name ignoring case, while the graph and table
                    // group by exact name.
                    countInfo.Text = "Series: " + allPoints.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList().Count + "    Samples: " + allPoints.Count;
                    countInfo.Dock = DockStyle.Fill;
                    countInfo.TextAlign = ContentAlignment.MiddleLeft;
                    layout.Controls.Add(countInfo, 0, 1);

                    graphPanel.Dock = DockStyle.Fill;
                    graphPanel.BackColor = Color.White;
                    graphPanel.BorderStyle = BorderStyle.FixedSingle;
                    // The handler captures allPoints, so every repaint, including on resize,
                    // redraws the list gathered before the dialog opened; samples recorded
                    // afterwards are not shown.
                    graphPanel.Paint += (sender, e) => DrawLiveRecordingMultiGraph(e.Graphics, graphPanel.ClientRectangle, allPoints);
                    layout.Controls.Add(graphPanel, 0, 2);

                    parameters.Dock = DockStyle.Fill;
                    parameters.ReadOnly = true;
                    parameters.AllowUserToAddRows = false;
                    // Adds one table row per series, sorted by name. Current is the value of the
                    // latest sample by time, and min and max come from the sample values, not from
                    // the samples' Min and Max fields. Numbers show up to three decimals, so
                    // 3.14159 shows as 3.142.
                    foreach (var group in allPoints.GroupBy(x => x.Name).OrderBy(x => x.Key))
                    {
                        // The unit falls back to empty when no sample in the group has one.
                        string unit = group.Select(x => x.Unit).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
                        double current = group.OrderBy(x => x.Time).Last().Value;
                        double min = group.Min(x => x.Value);
                        double max = group.Max(x => x.Value);
                        parameters.Rows.Add(group.Key, unit, current.ToString("0.###", CultureInfo.InvariantCulture), min.ToString("0.###", CultureInfo.InvariantCulture), max.ToString("0.###", CultureInfo.InvariantCulture), group.Count().ToString());
                    }
                    layout.Controls.Add(parameters, 0, 3);

                    ok.Text = TextOperatorOk();
                    ok.Width = 110;
                    ok.Height = 30;
                    // The button panel's right-to-left flow is what places the button at the right
                    // edge.
                    ok.Anchor = AnchorStyles.Right;
                    ok.DialogResult = DialogResult.OK;
                    FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
                    buttonPanel.Dock = DockStyle.Fill;
                    buttonPanel.FlowDirection = FlowDirection.RightToLeft;
                    buttonPanel.Controls.Add(ok);
                    layout.Controls.Add(buttonPanel, 0, 4);
                    // AcceptButton together with DialogResult.OK lets either Enter or a click
                    // close the modal dialog.
                    dlg.AcceptButton = ok;
                    dlg.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                AppendLog("Multi parameter graph error: " + ex.Message);
            }
        }

        /// <summary>
        /// Draws every series on one plot with a single value range and a single time range, so
        /// series of very different sizes share one scale.
        /// </summary>
        private void DrawLiveRecordingMultiGraph(Graphics g, Rectangle bounds, List<LiveRecordPoint> points)
        {
            // Clearing first means an empty list leaves a blank white panel.
            g.Clear(Color.White);
            if (points == null || points.Count == 0)
            {
                return;
            }

            Rectangle outer = Rectangle.Inflate(bounds, -10, -10);
            // The plot sits inside a 10-pixel margin, leaving 78 pixels on the left for value
            // labels, 42 on top for the title and legend, 32 on the right and 40 at the bottom.
            // For example, bounds of 600x400 give outer 580x380 and a plot of 470x298.
            Rectangle plot = new Rectangle(outer.Left + 78, outer.Top + 42, Math.Max(40, outer.Width - 110), Math.Max(40, outer.Height - 82));
            if (plot.Width < 20 || plot.Height < 20)
            {
                return;
            }

            double yMin = points.Min(x => x.Value);
            double yMax = points.Max(x => x.Value);
            // A flat range would make the value scale divide by zero, so it is widened each way by
            // 2% of the value, at least 0.5. For example, values all equal to 100 give 98 to 102.
            if (Math.Abs(yMax - yMin) < 0.000001)
            {
                double flatPad = Math.Max(0.5, Math.Abs(yMax) * 0.02);
                yMin -= flatPad;
                yMax += flatPad;
            }
            // Adds 12% headroom on each side, at least 0.1. Continuing the example, a range of 4
            // gives a pad of 0.48 and an axis from 97.52 to 102.48.
            double pad = Math.Max((yMax - yMin) * 0.12, 0.1);
            yMin -= pad;
            yMax += pad;

            DateTime start = points.Min(x => x.Time);
            DateTime end = points.Max(x => x.Time);
            // Clamping to 1 ms avoids dividing by zero, and any span of 1 ms or less is treated as
            // a single instant.
            double totalMs = Math.Max(1.0, (end - start).TotalMilliseconds);
            bool singleTime = totalMs <= 1.0;
            // When all samples share one time, xToPixel places every point at plot.Right.
            if (singleTime)
            {
                totalMs = 60000;
            }

            Func<double, float> yToPixel = delegate(double v)
            {
                // Maps values linearly with yMin at plot.Bottom and yMax at plot.Top, because
                // screen y grows downward.
                return plot.Bottom - (float)((v - yMin) / (yMax - yMin) * plot.Height);
            };

            Func<DateTime, float> xToPixel = delegate(DateTime t)
            {
                // Maps time linearly from start at plot.Left to end at plot.Right. For example, a
                // sample halfway through a 10 s span lands at plot.Left + plot.Width/2.
                return singleTime ? plot.Right : plot.Left + (float)((t - start).TotalMilliseconds / totalMs * plot.Width);
            };

            // Series take colors in name order, cycling after eight.
            Color[] colors = new Color[] { Color.DodgerBlue, Color.ForestGreen, Color.DarkOrange, Color.MediumVioletRed, Color.Teal, Color.Purple, Color.SaddleBrown, Color.DarkRed };
            using (Pen axisPen = new Pen(Color.DimGray))
            using (Pen gridPen = new Pen(Color.Gainsboro) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            using (SolidBrush textBrush = new SolidBrush(Color.Black))
            using (Font titleFont = new Font(Font.FontFamily, Font.Size))
            using (Font smallFont = new Font(Font.FontFamily, Math.Max(7, Font.Size - 0.5f)))
            {
                g.DrawString("Selected parameter graph", titleFont, textBrush, outer.Left + 10, outer.Top + 8);
                g.DrawRectangle(axisPen, plot);
                // Three dashed lines in each direction split the plot into quarters.
                for (int i = 1; i < 4; i++)
                {
                    int x = plot.Left + plot.Width * i / 4;
                    int y = plot.Top + plot.Height * i / 4;
                    g.DrawLine(gridPen, x, plot.Top, x, plot.Bottom);
                    g.DrawLine(gridPen, plot.Left, y, plot.Right, y);
                }

                g.DrawString(yMax.ToString("0.###", CultureInfo.InvariantCulture), smallFont, textBrush, plot.Left - 54, plot.Top - 6);
                g.DrawString(yMin.ToString("0.###", CultureInfo.InvariantCulture), smallFont, textBrush, plot.Left - 54, plot.Bottom - 10);
                // Time labels use HH:mm:ss, so the date is not shown. The right-hand label is the
                // latest sample time with " (Now)" appended.
                g.DrawString(start.ToString("HH:mm:ss"), smallFont, textBrush, plot.Left - 3, plot.Bottom + 8);
                g.DrawString(end.ToString("HH:mm:ss") + " (Now)", smallFont, textBrush, plot.Right - 88, plot.Bottom + 8);

                int legendIndex = 0;
                int legendY = outer.Top + 8;
                // Grouping by exact name and sorting by key gives the same order as the dialog's
                // table, so legend colors line up with table rows.
                foreach (var group in points.GroupBy(x => x.Name).OrderBy(x => x.Key))
                {
                    Color color = colors[legendIndex % colors.Length];
                    using (Pen drawPen = new Pen(color, 2))
                    using (SolidBrush legendBrush = new SolidBrush(color))
                    {
                        List<LiveRecordPoint> ordered = group.OrderBy(x => x.Time).ToList();
                        // A lone sample is drawn as a horizontal line across the whole plot,
                        // because a line segment needs two points.
                        if (ordered.Count == 1)
                        {
                            float singleY = yToPixel(ordered[0].Value);
                            g.DrawLine(drawPen, plot.Left, singleY, plot.Right, singleY);
                        }
                        else
                        {
                            // Consecutive samples are joined with straight segments. prev is null
                            // for the first point, so no segment is drawn until a second point
                            // exists.
                            PointF? prev = null;
                            foreach (var point in ordered)
                            {
                                PointF cur = new PointF(xToPixel(point.Time), yToPixel(point.Value));
                                if (prev.HasValue)
                                {
                                    g.DrawLine(drawPen, prev.Value, cur);
                                }
                                prev = cur;
                            }
                        }

                        string shortName = group.Key;
                        // Names longer than 38 characters are cut to 35 characters plus "...", 38
                        // in all.
                        if (shortName.Length > 38)
                        {
                            shortName = shortName.Substring(0, 35) + "...";
                        }
                        // Legend entries stack 16 pixels apart down the top-right corner of the
                        // outer rectangle.
                        g.FillRectangle(legendBrush, outer.Right - 190, legendY + legendIndex * 16, 10, 10);
                        g.DrawString(shortName, smallFont, textBrush, outer.Right - 176, legendY - 2 + legendIndex * 16);
                    }
                    legendIndex++;
                    // The loop stops after 14 series, so any further series are neither drawn nor
                    // listed in the legend.
                    if (legendIndex >= 14)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether the row's cell 6 holds any non-whitespace text. Out-of-range indexes,
        /// new rows, short rows and exceptions all give false.
        /// </summary>
        private bool IsParameterActionCellActive(int rowIndex)
        {
            try
            {
                if (_paramGrid == null || rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count)
                {
                    return false;
                }

                DataGridViewRow row = _paramGrid.Rows[rowIndex];
                if (row == null || row.IsNewRow || row.Cells.Count < 7)
                {
                    return false;
                }

                return !string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[6].Value));
            }
            catch
            {
                return false;
            }
        }

        private bool IsParameterGraphActionCellActive(int rowIndex)
        {
            try
            {
                if (_paramGrid == null || rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count)
                {
                    return false;
                }

                DataGridViewRow row = _paramGrid.Rows[rowIndex];
                if (row == null || row.IsNewRow || row.Cells.Count < 8)
                {
                    return false;
                }

                // Requires both text in cell 7 and a graphable row, so a row with eight cells but
                // a non-graphable value has no active graph action.
                return !string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[7].Value)) && IsParameterRowGraphable(rowIndex);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only graphability decides here; the cell 7 text check used by
        /// IsParameterGraphActionCellActive is not applied.
        /// </summary>
        private bool IsParameterGraphCellActive(int rowIndex)
        {
            return IsParameterRowGraphable(rowIndex);
        }

        /// <summary>
        /// Refills grid with name, value, unit, min, max and status for each selected row. The grid
        /// is cleared before the other checks, so null input leaves it empty. Exceptions are
        /// swallowed, which can leave the grid partly filled.
        /// </summary>
        private void PopulateParameterStatusGrid(DataGridView grid, List<int> rowIndexes)
        {
            try
            {
                if (grid == null)
                {
                    return;
                }

                grid.Rows.Clear();
                if (_paramGrid == null || rowIndexes == null)
                {
                    return;
                }

                foreach (int rowIndex in rowIndexes.Distinct().ToList())
                {
                    if (rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count)
                    {
                        continue;
                    }

                    DataGridViewRow row = _paramGrid.Rows[rowIndex];
                    // Needs six cells, one fewer than the graph path, since only columns 0 to 5
                    // are copied.
                    if (row == null || row.IsNewRow || row.Cells.Count < 6)
                    {
                        continue;
                    }

                    string name = CleanText(Convert.ToString(row.Cells[0].Value));
                    // A row whose normalized name equals "ecu", ignoring case, is left out of the
                    // status view.
                    if (string.IsNullOrWhiteSpace(name) || string.Equals(Normalize(name), "ecu", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string value = CleanText(Convert.ToString(row.Cells[1].Value));
                    string unit = row.Cells.Count > 2 ? CleanText(Convert.ToString(row.Cells[2].Value)) : string.Empty;
                    string min = row.Cells.Count > 3 ? CleanText(Convert.ToString(row.Cells[3].Value)) : string.Empty;
                    string max = row.Cells.Count > 4 ? CleanText(Convert.ToString(row.Cells[4].Value)) : string.Empty;
                    string status = row.Cells.Count > 5 ? CleanText(Convert.ToString(row.Cells[5].Value)) : string.Empty;
                    // A blank value, min or max shows as "--"; a blank unit or status stays empty.
                    grid.Rows.Add(name, string.IsNullOrWhiteSpace(value) ? "--" : value, unit, string.IsNullOrWhiteSpace(min) ? "--" : min, string.IsNullOrWhiteSpace(max) ? "--" : max, status);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the same points the dialog would graph, without showing anything. The list is
        /// never null, and an exception partway through returns whatever had been gathered by then.
        /// </summary>
        private List<LiveRecordPoint> BuildLiveGraphPointsForRows(List<int> rowIndexes)
        {
            var allPoints = new List<LiveRecordPoint>();
            try
            {
                if (_paramGrid == null || rowIndexes == null)
                {
                    return allPoints;
                }

                foreach (int rowIndex in rowIndexes.Distinct().ToList())
                {
                    if (rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count)
                    {
                        continue;
                    }

                    DataGridViewRow row = _paramGrid.Rows[rowIndex];
                    if (row == null || row.IsNewRow || row.Cells.Count < 7)
                    {
                        continue;
                    }

                    string name = CleanText(Convert.ToString(row.Cells[0].Value));
                    string unit = CleanText(Convert.ToString(row.Cells[2].Value));
                    string valueText = CleanText(Convert.ToString(row.Cells[1].Value));
                    if (string.IsNullOrWhiteSpace(name) || !IsGraphableParameter(name, unit, valueText))
                    {
                        continue;
                    }

                    IEnumerable<LiveRecordPoint> points = _liveRecordingPoints.Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                    List<LiveRecordPoint> sortedPoints = points.OrderBy(x => x.Time).ToList();
                    double currentValue = 0;
                    double minValue = 0;
                    double maxValue = 0;
                    bool hasCurrent = TryParseDoubleInvariant(valueText, out currentValue);
                    bool hasMin = row.Cells.Count > 3 && TryParseDoubleInvariant(Convert.ToString(row.Cells[3].Value), out minValue);
                    bool hasMax = row.Cells.Count > 4 && TryParseDoubleInvariant(Convert.ToString(row.Cells[4].Value), out maxValue);

                    // As in OpenLiveParameterGraphForRows, one point at DateTime.Now stands in
                    // only when no samples were recorded and the value parses.
                    if (sortedPoints.Count == 0)
                    {
                        if (hasCurrent)
                        {
                            sortedPoints.Add(new LiveRecordPoint
                            {
                                Time = DateTime.Now,
                                Name = name,
                                Value = currentValue,
                                Unit = unit,
                                Min = hasMin ? minValue : currentValue,
                                Max = hasMax ? maxValue : currentValue
                            });
                        }
                    }

                    allPoints.AddRange(sortedPoints);
                }
            }
            catch
            {
            }

            return allPoints;
        }
    }
}
