/*
 * Reads a live-data recording into a list of points and shows it in a modal dialog with a
 * parameter picker, a per-parameter summary grid, a graph panel and a grid of raw samples. The
 * graph is not stored anywhere: each time the panel paints, DrawLiveRecordingGraph recomputes
 * everything from the captured point list and the combo's current selection, and changing the
 * selection invalidates the panel to force that repaint. The graph's vertical range is widened to
 * cover both the recorded recommended limits and the observed values. Two text helpers build one
 * status sentence in the selected UI language, falling back to English.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds and shows the playback dialog for one recording file; it returns only after the
        /// user closes the dialog.
        /// </summary>
        private void ShowLiveRecordingPlayback(string path)
        {
            List<LiveRecordPoint> points = ReadLiveRecordingCsv(path);
            // An empty recording gets a message instead of a dialog, so every grid and graph below
            // works with at least one sample.
            if (points.Count == 0)
            {
                ShowGuidedOkDialog("Live Data Playback", "No valid samples were found in this recording.");
                return;
            }

            // The using blocks dispose the dialog and its controls once ShowDialog returns, so
            // nothing here outlives the modal session.
            using (Form frm = new Form())
            using (ComboBox parameterCombo = new ComboBox())
            using (DataGridView summaryGrid = MakeGrid("Parameter", "Unit", "Min", "Max", "Samples"))
            using (DataGridView samplesGrid = MakeGrid("Time", "Parameter", "Value", "Unit", "Min", "Max"))
            using (Panel graphPanel = new Panel())
            using (Button okButton = new Button())
            {
                frm.Text = "Live Data Playback";
                frm.StartPosition = FormStartPosition.CenterScreen;
                frm.FormBorderStyle = FormBorderStyle.Sizable;
                frm.MinimizeBox = false;
                frm.MaximizeBox = true;
                frm.ClientSize = new Size(940, 620);
                frm.BackColor = Dm(Color.White, DarkBase);
                if (_darkModeEnabled)
                {
                    // Theming errors are swallowed so that a styling failure cannot stop the
                    // recording from being shown.
                    try { ApplyDarkTheme(frm); } catch { }
                }

                // Five stacked rows: the parameter picker (34 px), the summary grid (130 px), the
                // graph and the samples grid sharing the rest 45/55, and the button bar (42 px).
                TableLayoutPanel table = new TableLayoutPanel();
                table.Dock = DockStyle.Fill;
                table.RowCount = 5;
                table.ColumnCount = 1;
                table.Padding = new Padding(12);
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 130));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                frm.Controls.Add(table);

                parameterCombo.DropDownStyle = ComboBoxStyle.DropDownList;
                parameterCombo.Dock = DockStyle.Fill;
                // Names are de-duplicated case-insensitively and sorted; selecting index 0 means
                // the first paint already draws a parameter.
                foreach (string name in points.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x))
                    parameterCombo.Items.Add(name);
                if (parameterCombo.Items.Count > 0) parameterCombo.SelectedIndex = 0;
                table.Controls.Add(parameterCombo, 0, 0);

                summaryGrid.Dock = DockStyle.Fill;
                summaryGrid.ReadOnly = true;
                summaryGrid.AllowUserToAddRows = false;
                // GroupBy uses the default case-sensitive comparer here, so names that differ only
                // by case get separate summary rows while sharing one combo entry.
                foreach (var group in points.GroupBy(x => x.Name).OrderBy(x => x.Key))
                {
                    string unit = group.Select(x => x.Unit).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
                    double min = group.Select(x => x.Min).Where(x => !double.IsNaN(x) && !double.IsInfinity(x)).DefaultIfEmpty(group.Min(x => x.Value)).Min();
                    double max = group.Select(x => x.Max).Where(x => !double.IsNaN(x) && !double.IsInfinity(x)).DefaultIfEmpty(group.Max(x => x.Value)).Max();
                    summaryGrid.Rows.Add(group.Key, unit, min.ToString("0.###", CultureInfo.InvariantCulture), max.ToString("0.###", CultureInfo.InvariantCulture), group.Count().ToString());
                }
                table.Controls.Add(summaryGrid, 0, 1);

                graphPanel.Dock = DockStyle.Fill;
                graphPanel.BackColor = Color.White;
                graphPanel.BorderStyle = BorderStyle.FixedSingle;
                // The handler reads the points list captured from the enclosing method and the
                // selection at paint time. A null selection converts to an empty string, so the
                // graph just clears.
                graphPanel.Paint += (sender, e) =>
                {
                    DrawLiveRecordingGraph(e.Graphics, graphPanel.ClientRectangle, points, Convert.ToString(parameterCombo.SelectedItem));
                };
                // Invalidate schedules a repaint, which is how a new selection reaches the graph.
                parameterCombo.SelectedIndexChanged += (s, ev) => graphPanel.Invalidate();
                table.Controls.Add(graphPanel, 0, 2);

                samplesGrid.Dock = DockStyle.Fill;
                samplesGrid.ReadOnly = true;
                samplesGrid.AllowUserToAddRows = false;
                // Only the first 5000 points in file order are listed; the summary and the graph
                // still use every point.
                foreach (var point in points.Take(5000))
                {
                    // Min and Max are formatted as they are, so a non-finite recorded limit shows
                    // as its invariant text form rather than being replaced.
                    samplesGrid.Rows.Add(point.Time.ToString("HH:mm:ss.fff"), point.Name, point.Value.ToString("0.###", CultureInfo.InvariantCulture), point.Unit, point.Min.ToString("0.###", CultureInfo.InvariantCulture), point.Max.ToString("0.###", CultureInfo.InvariantCulture));
                }
                table.Controls.Add(samplesGrid, 0, 3);

                okButton.Text = TextOperatorOk();
                okButton.Width = 110;
                okButton.Height = 30;
                okButton.Anchor = AnchorStyles.Right;
                // The OK result closes the modal dialog, and AcceptButton lets Enter do the same.
                okButton.DialogResult = DialogResult.OK;
                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Fill;
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.Controls.Add(okButton);
                table.Controls.Add(buttons, 0, 4);

                frm.AcceptButton = okButton;
                frm.ShowDialog();
            }
        }

        /// <summary>
        /// Paints one parameter's samples as a time trace with recommended min/max reference lines,
        /// a current-value line and text labels. It does this by filtering and scaling the points
        /// on every call.
        /// </summary>
        private void DrawLiveRecordingGraph(Graphics g, Rectangle bounds, List<LiveRecordPoint> points, string parameter)
        {
            g.Clear(Color.White);
            if (string.IsNullOrWhiteSpace(parameter)) return;
            // The filter is case-insensitive to match the combo, and the samples are sorted by
            // time so the trace runs left to right and the last element is the current value.
            var samples = points.Where(x => string.Equals(x.Name, parameter, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Time).ToList();
            if (samples.Count == 0) return;

            string unit = samples.Select(x => x.Unit).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
            // The recommended band uses the same finite-or-fallback rule as the summary grid, so
            // both show the same limits.
            double recommendedMin = samples.Select(x => x.Min).Where(x => !double.IsNaN(x) && !double.IsInfinity(x)).DefaultIfEmpty(samples.Min(x => x.Value)).Min();
            double recommendedMax = samples.Select(x => x.Max).Where(x => !double.IsNaN(x) && !double.IsInfinity(x)).DefaultIfEmpty(samples.Max(x => x.Value)).Max();
            double minimumObserved = samples.Min(x => x.Value);
            double maximumObserved = samples.Max(x => x.Value);
            double currentObserved = samples[samples.Count - 1].Value;
            // The axis spans both the recommended band and every observed value, so neither the
            // lines nor the trace can leave the plot.
            double yMin = Math.Min(recommendedMin, minimumObserved);
            double yMax = Math.Max(recommendedMax, maximumObserved);
            // A flat range would divide by zero in yAt. For example, if every value is 10 and
            // there are no finite limits, the padding is max(0.5, 0.2) = 0.5, which gives 9.5 to
            // 10.5; the 12% margin below then widens this to 9.38 to 10.62.
            if (Math.Abs(yMax - yMin) < 0.000001)
            {
                double pad = Math.Max(0.5, Math.Abs(currentObserved) * 0.02);
                yMin = currentObserved - pad;
                yMax = currentObserved + pad;
            }
            // Adds headroom of 12% of the range, at least 0.1, above and below so the lines do not
            // sit on the frame edges.
            double verticalPadding = Math.Max((yMax - yMin) * 0.12, 0.1);
            yMin -= verticalPadding;
            yMax += verticalPadding;

            Rectangle frame = Rectangle.Inflate(bounds, -10, -10);
            // The plot leaves 120 px on the left for labels, 44 px on top for the title, 30 px on
            // the right and 48 px at the bottom for the time labels, and is never smaller than 40
            // px either way.
            Rectangle plot = new Rectangle(frame.Left + 120, frame.Top + 44, Math.Max(40, frame.Width - 150), Math.Max(40, frame.Height - 92));
            if (plot.Width < 20 || plot.Height < 20) return;
            // Maps a value to a pixel row: yMin lands on plot.Bottom and yMax on plot.Top, because
            // screen Y grows downward.
            Func<double, float> yAt = v => (float)(plot.Bottom - ((v - yMin) / (yMax - yMin)) * plot.Height);
            DateTime start = samples[0].Time;
            DateTime end = samples[samples.Count - 1].Time;
            // At least 1 ms so that samples sharing one timestamp do not divide by zero. A single
            // sample is drawn against a nominal 60-second span that matches the fixed axis labels
            // further down.
            double totalMs = Math.Max(1, (end - start).TotalMilliseconds);
            if (samples.Count == 1) totalMs = 60000;
            Func<DateTime, float> xAt = t => (float)(plot.Left + ((t - start).TotalMilliseconds / totalMs) * plot.Width);

            using (Pen axis = new Pen(Color.DimGray))
            using (Pen grid = new Pen(Color.Gainsboro) { DashStyle = DashStyle.Dash })
            using (Pen tracePen = new Pen(Color.DodgerBlue, 2))
            using (Pen observedMinimumPen = new Pen(Color.ForestGreen, 1.5f) { DashStyle = DashStyle.Dash })
            using (Pen observedMaximumPen = new Pen(Color.DodgerBlue, 1.5f) { DashStyle = DashStyle.Dash })
            using (Pen observedCurrentPen = new Pen(Color.DodgerBlue, 2))
            using (SolidBrush textBrush = new SolidBrush(Color.Black))
            using (SolidBrush maxText = new SolidBrush(Color.DodgerBlue))
            using (SolidBrush minText = new SolidBrush(Color.ForestGreen))
            using (Font font = new Font(Font.FontFamily, Font.Size))
            using (Font small = new Font(Font.FontFamily, Math.Max(7, Font.Size - 0.5f)))
            {
                g.DrawString(parameter + (!string.IsNullOrWhiteSpace(unit) ? " (" + unit + ")" : string.Empty), font, textBrush, frame.Left + 10, frame.Top + 8);
                g.DrawRectangle(axis, plot);
                // Three interior lines at each quarter split the plot into a 4×4 grid.
                for (int i = 1; i < 4; i++)
                {
                    int hx = plot.Left + plot.Width * i / 4;
                    g.DrawLine(grid, hx, plot.Top, hx, plot.Bottom);
                }
                for (int i = 1; i < 4; i++)
                {
                    int hy = plot.Top + plot.Height * i / 4;
                    g.DrawLine(grid, plot.Left, hy, plot.Right, hy);
                }

                // The reference lines are placed by the recommended limits, not by the observed
                // extremes.
                float maxY = yAt(recommendedMax);
                float minY = yAt(recommendedMin);
                float currentY = yAt(currentObserved);
                g.DrawLine(observedMaximumPen, plot.Left, maxY, plot.Right, maxY);
                g.DrawLine(observedMinimumPen, plot.Left, minY, plot.Right, minY);

                // A single sample has no segment to draw, so only the horizontal current-value
                // line is shown.
                if (samples.Count == 1)
                {
                    g.DrawLine(observedCurrentPen, plot.Left, currentY, plot.Right, currentY);
                }
                else
                {
                    PointF? previous = null;
                    foreach (LiveRecordPoint item in samples)
                    {
                        PointF current = new PointF(xAt(item.Time), yAt(item.Value));
                        // Each point after the first is joined to the previous one, so the trace
                        // has Count − 1 segments.
                        if (previous.HasValue) g.DrawLine(tracePen, previous.Value, current);
                        previous = current;
                    }
                    g.DrawLine(observedCurrentPen, plot.Left, currentY, plot.Right, currentY);
                }

                // Max labels are clamped with Math.Max so they never rise into the title area, and
                // the Min labels further down are clamped with Math.Min so they stay above the
                // frame bottom.
                g.DrawString("Max", small, maxText, frame.Left + 10, Math.Max(frame.Top + 34, maxY - 24));
                g.DrawString("Recommended", small, maxText, frame.Left + 10, Math.Max(frame.Top + 48, maxY - 10));
                g.DrawString("(" + recommendedMax.ToString("0.###", CultureInfo.InvariantCulture) + " " + unit + ")", small, maxText, frame.Left + 10, Math.Max(frame.Top + 62, maxY + 4));
                // The Current labels are not clamped and follow the current-value line wherever it
                // falls.
                g.DrawString("Current", small, maxText, frame.Left + 10, currentY - 16);
                g.DrawString("(" + currentObserved.ToString("0.###", CultureInfo.InvariantCulture) + " " + unit + ")", small, maxText, frame.Left + 10, currentY);
                g.DrawString("Min", small, minText, frame.Left + 10, Math.Min(frame.Bottom - 62, minY - 24));
                g.DrawString("Recommended", small, minText, frame.Left + 10, Math.Min(frame.Bottom - 48, minY - 10));
                g.DrawString("(" + recommendedMin.ToString("0.###", CultureInfo.InvariantCulture) + " " + unit + ")", small, minText, frame.Left + 10, Math.Min(frame.Bottom - 34, minY + 4));

                // The numeric axis labels sit 48 px left of the plot: the padded extremes in black
                // and the recommended and current values in their line colours.
                g.DrawString(yMax.ToString("0.###", CultureInfo.InvariantCulture), small, textBrush, plot.Left - 48, plot.Top - 6);
                g.DrawString(recommendedMax.ToString("0.###", CultureInfo.InvariantCulture), small, maxText, plot.Left - 48, maxY - 7);
                g.DrawString(currentObserved.ToString("0.###", CultureInfo.InvariantCulture), small, maxText, plot.Left - 48, currentY - 7);
                g.DrawString(recommendedMin.ToString("0.###", CultureInfo.InvariantCulture), small, minText, plot.Left - 48, minY - 7);
                g.DrawString(yMin.ToString("0.###", CultureInfo.InvariantCulture), small, textBrush, plot.Left - 48, plot.Bottom - 10);

                // For a single sample the time axis is labelled as a fixed countdown that matches
                // the 60-second span; otherwise only the first and last timestamps are printed.
                if (samples.Count == 1)
                {
                    g.DrawString("-60 sec", small, textBrush, plot.Left - 3, plot.Bottom + 8);
                    g.DrawString("-45 sec", small, textBrush, plot.Left + plot.Width / 4 - 12, plot.Bottom + 8);
                    g.DrawString("-30 sec", small, textBrush, plot.Left + plot.Width / 2 - 12, plot.Bottom + 8);
                    g.DrawString("-15 sec", small, textBrush, plot.Left + 3 * plot.Width / 4 - 12, plot.Bottom + 8);
                    g.DrawString("0 sec (Now)", small, textBrush, plot.Right - 64, plot.Bottom + 8);
                }
                else
                {
                    g.DrawString(start.ToString("HH:mm:ss"), small, textBrush, plot.Left - 3, plot.Bottom + 8);
                    g.DrawString(end.ToString("HH:mm:ss") + " (Now)", small, textBrush, plot.Right - 88, plot.Bottom + 8);
                }
            }
        }



        private void AppendDiagnosticContext(string functionType, string functionName)
        {
        }

        /// <summary>
        /// Builds the "ready through Live-forward" sentence for a cleaned action name. The selected
        /// language is matched by exact string, and any unmatched value falls through to English.
        /// </summary>
        private string TextLiveForwardReadReadyDetail(string actionName)
        {
            string action = CleanText(actionName);
            string language = SelectedUiLanguage();
            if (language == "Dansk") return action + " er klar via Live-forward. Følg diagnoseflowet; real ECU-svar vises når real trafik modtages.";
            if (language == "Italiano") return action + " pronto tramite Live-forward. Seguire il flusso diagnostico; la risposta ECU reale appare quando arriva traffico reale.";
            if (language == "Français") return action + " prêt via Live-forward. Suivez le flux de diagnostic; la réponse ECU réelle apparaît lorsque le trafic réel arrive.";
            if (language == "Español") return action + " listo mediante Live-forward. Siga el flujo de diagnóstico; la respuesta ECU real aparece cuando llega tráfico real.";
            if (language == "Deutsch") return action + " über Live-forward bereit. Dem Diagnoseablauf folgen; echte ECU-Antworten erscheinen, wenn echter Verkehr empfangen wird.";
            return action + " is ready through Live-forward. Follow the diagnostic flow; real ECU answers appear when real traffic is received.";
        }

        /// <summary>
        /// Same language selection as the helper above, producing the sentence that says the action
        /// needs Live-forward in Real VCI mode.
        /// </summary>
        private string TextLiveForwardRequiredDetail(string actionName)
        {
            string action = CleanText(actionName);
            string language = SelectedUiLanguage();
            if (language == "Dansk") return action + " kræver Live-forward i Real VCI mode.";
            if (language == "Italiano") return action + " richiede Live-forward in modalità VCI reale.";
            if (language == "Français") return action + " nécessite Live-forward en mode VCI réel.";
            if (language == "Español") return action + " requiere Live-forward en modo VCI real.";
            if (language == "Deutsch") return action + " benötigt Live-forward im Real-VCI-Modus.";
            return action + " requires Live-forward in Real VCI mode.";
        }
    }
}
