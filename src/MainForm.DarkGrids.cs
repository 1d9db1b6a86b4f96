/*
 * Dark-theme support for the main form: recolouring tool strip items, grids, disabled buttons,
 * group boxes and tabs, plus AI prompt hooks for the function grids. Grid and control theming only
 * replaces colours that test as neutral light backgrounds, dark text or known light selection
 * blues, so explicit coloured styles stay as they are. Brand text colour comes from
 * BrandDarkTextColor and is pushed down the control tree by SwapDarkTextColors, which
 * RefreshLicenseDependentUiAfterBrandChange calls after reloading the visible grid. The paint and
 * handler methods check _darkModeEnabled and do nothing in light mode.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Recolours one item and then recurses through drop-down children, so calling it on each
        /// top-level item themes whole menu trees. Only neutral light backgrounds and neutral dark
        /// text are replaced.
        /// </summary>
        private static void ThemeToolStripItemDark(ToolStripItem item)
        {
            if (item == null) return;
            if (IsNeutralLightBack(item.BackColor)) item.BackColor = DarkPanel;
            if (IsNeutralDarkFore(item.ForeColor)) item.ForeColor = DarkText;
            ToolStripDropDownItem drop = item as ToolStripDropDownItem;
            if (drop != null)
            {
                foreach (ToolStripItem child in drop.DropDownItems) ThemeToolStripItemDark(child);
            }
        }
        /// <summary>
        /// Forces a repaint when a button's Enabled state flips, so DarkDisabledButtonPaint can
        /// draw or stop drawing the disabled look.
        /// </summary>
        private void DarkModeButtonEnabledChanged(object sender, EventArgs e)
        {
            if (!_darkModeEnabled) return;
            Button b = sender as Button;
            if (b != null) { try { b.Invalidate(); } catch { } }
        }
        /// <summary>
        /// Picks the dark colour when _darkModeActive is set and the light one otherwise.
        /// </summary>
        private static Color Dm(Color light, Color dark) => _darkModeActive ? dark : light;
        /// <summary>
        /// Neutral means the channels differ by at most 14 and their average is 200 or more; for
        /// example (240,240,240) passes and (240,220,200) fails on spread. Empty or fully
        /// transparent colours never match, so unset styles keep inheriting.
        /// </summary>
        private static bool IsExplicitNeutralLightCell(Color c)
        {
            if (c.IsEmpty || c.A == 0) return false;
            int spread = Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B));
            int lum = (c.R + c.G + c.B) / 3;
            return spread <= 14 && lum >= 200;
        }
        /// <summary>
        /// The 245 cutoff splits off-white from near-white: (240,240,240) averages 240 and becomes
        /// DarkZebra, while (255,255,255) averages 255 and becomes DarkInput.
        /// </summary>
        private static Color MapNeutralLightCell(Color c)
        {
            int lum = (c.R + c.G + c.B) / 3;
            return (lum < 245) ? DarkZebra : DarkInput;
        }
        /// <summary>
        /// Matches three fixed opaque RGB values by full ARGB, so the same RGB with a different
        /// alpha does not match.
        /// </summary>
        private static bool IsLightSelectionBlue(Color c)
        {
            if (c.IsEmpty) return false;
            int argb = c.ToArgb();
            return argb == Color.FromArgb(204, 228, 247).ToArgb()
                || argb == Color.FromArgb(235, 244, 255).ToArgb()
                || argb == Color.FromArgb(230, 238, 248).ToArgb();
        }
        /// <summary>
        /// Walks the style layers in order: rows default, row template, column headers and column
        /// defaults, each row's default, then individual cell styles. Any exception ends the pass
        /// silently and leaves the changes made so far in place.
        /// </summary>
        private void ThemeGridDeepDark(DataGridView grid)
        {
            if (grid == null) return;
            try
            {
                DataGridViewCellStyle rs = grid.RowsDefaultCellStyle;
                if (IsExplicitNeutralLightCell(rs.BackColor)) rs.BackColor = MapNeutralLightCell(rs.BackColor);
                if (!rs.ForeColor.IsEmpty && IsNeutralDarkFore(rs.ForeColor)) rs.ForeColor = DarkText;
                // Selection colours are replaced as a pair, so the white selection text always
                // sits on DarkSelection.
                if (IsLightSelectionBlue(rs.SelectionBackColor) || IsExplicitNeutralLightCell(rs.SelectionBackColor))
                { rs.SelectionBackColor = DarkSelection; rs.SelectionForeColor = Color.White; }

                if (grid.RowTemplate != null)
                {
                    DataGridViewCellStyle rt = grid.RowTemplate.DefaultCellStyle;
                    if (IsExplicitNeutralLightCell(rt.BackColor)) rt.BackColor = MapNeutralLightCell(rt.BackColor);
                    if (!rt.ForeColor.IsEmpty && IsNeutralDarkFore(rt.ForeColor)) rt.ForeColor = DarkText;
                    if (IsLightSelectionBlue(rt.SelectionBackColor) || IsExplicitNeutralLightCell(rt.SelectionBackColor))
                    { rt.SelectionBackColor = DarkSelection; rt.SelectionForeColor = Color.White; }
                }

                foreach (DataGridViewColumn col in grid.Columns)
                {
                    if (col == null) continue;
                    if (col.HeaderCell != null)
                    {
                        DataGridViewCellStyle hs = col.HeaderCell.Style;
                        // Header backgrounds go to DarkHeader rather than the zebra or input
                        // mapping used for data cells.
                        if (IsExplicitNeutralLightCell(hs.BackColor)) hs.BackColor = DarkHeader;
                        if (!hs.ForeColor.IsEmpty && IsNeutralDarkFore(hs.ForeColor)) hs.ForeColor = DarkText;
                        if (IsExplicitNeutralLightCell(hs.SelectionBackColor)) hs.SelectionBackColor = DarkHeader;
                        if (!hs.SelectionForeColor.IsEmpty && IsNeutralDarkFore(hs.SelectionForeColor)) hs.SelectionForeColor = DarkText;
                    }
                    DataGridViewCellStyle cs = col.DefaultCellStyle;
                    if (IsExplicitNeutralLightCell(cs.BackColor)) cs.BackColor = MapNeutralLightCell(cs.BackColor);
                    if (!cs.ForeColor.IsEmpty && IsNeutralDarkFore(cs.ForeColor)) cs.ForeColor = DarkText;
                    if (IsLightSelectionBlue(cs.SelectionBackColor) || IsExplicitNeutralLightCell(cs.SelectionBackColor))
                    { cs.SelectionBackColor = DarkSelection; cs.SelectionForeColor = Color.White; }
                }

                // Rows times columns, with at least one column; long keeps the product from
                // overflowing.
                long weight = (long)grid.Rows.Count * Math.Max(1, grid.Columns.Count);
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row == null) continue;
                    DataGridViewCellStyle rowStyle = row.DefaultCellStyle;
                    if (IsExplicitNeutralLightCell(rowStyle.BackColor)) rowStyle.BackColor = MapNeutralLightCell(rowStyle.BackColor);
                    if (!rowStyle.ForeColor.IsEmpty && IsNeutralDarkFore(rowStyle.ForeColor)) rowStyle.ForeColor = DarkText;
                    if (IsLightSelectionBlue(rowStyle.SelectionBackColor) || IsExplicitNeutralLightCell(rowStyle.SelectionBackColor))
                    { rowStyle.SelectionBackColor = DarkSelection; rowStyle.SelectionForeColor = Color.White; }
                    // Per-cell styles are visited only up to 60000 cells. For example, 1000 rows
                    // by 60 columns is exactly 60000 and is visited, while 1001 rows by 60 columns
                    // skips cells but still themes each row default.
                    if (weight <= 60000L)
                    {
                        foreach (DataGridViewCell cell in row.Cells)
                        {
                            // HasStyle is checked first so cells with no style of their own do not
                            // get one created just for the check.
                            if (cell == null || !cell.HasStyle) continue;
                            DataGridViewCellStyle s = cell.Style;
                            if (IsExplicitNeutralLightCell(s.BackColor)) s.BackColor = MapNeutralLightCell(s.BackColor);
                            if (!s.ForeColor.IsEmpty && IsNeutralDarkFore(s.ForeColor)) s.ForeColor = DarkText;
                            if (IsLightSelectionBlue(s.SelectionBackColor) || IsExplicitNeutralLightCell(s.SelectionBackColor))
                            { s.SelectionBackColor = DarkSelection; s.SelectionForeColor = Color.White; }
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Paints over the whole client area of a disabled button with a flat fill, a one-pixel
        /// border and centred, ellipsised text. Enabled buttons keep their normal drawing.
        /// </summary>
        private void DarkDisabledButtonPaint(object sender, PaintEventArgs e)
        {
            if (!_darkModeEnabled) return;
            Button b = sender as Button;
            if (b == null || b.Enabled) return;
            try
            {
                using (SolidBrush fill = new SolidBrush(DarkDisabledBack)) e.Graphics.FillRectangle(fill, b.ClientRectangle);
                using (Pen pen = new Pen(DarkGridLine)) e.Graphics.DrawRectangle(pen, 0, 0, b.Width - 1, b.Height - 1);
                TextRenderer.DrawText(e.Graphics, b.Text, b.Font, b.ClientRectangle, DarkDisabledText,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            catch { }
        }
        /// <summary>
        /// Draws the frame itself: clear to the box colour (DarkBase if unset or transparent), then
        /// left, bottom and right lines starting at the vertical middle of the caption.
        /// </summary>
        private void DarkGroupBoxPaint(object sender, PaintEventArgs e)
        {
            if (!_darkModeEnabled) return;
            GroupBox gb = sender as GroupBox;
            if (gb == null) return;
            try
            {
                Color back = gb.BackColor;
                if (back.IsEmpty || back.A == 0) back = DarkBase;
                e.Graphics.Clear(back);
                string caption = gb.Text ?? string.Empty;
                // A single space is measured when there is no caption so capMid still lands half a
                // text line down.
                string measure = (caption.Length > 0) ? caption : " ";
                Size tsz = TextRenderer.MeasureText(e.Graphics, measure, gb.Font);
                Rectangle r = gb.ClientRectangle;
                int capMid = r.Y + tsz.Height / 2;
                using (Pen pen = new Pen(DarkGridLine))
                {
                    e.Graphics.DrawLine(pen, r.X, capMid, r.X, r.Bottom - 1);
                    e.Graphics.DrawLine(pen, r.X, r.Bottom - 1, r.Right - 1, r.Bottom - 1);
                    e.Graphics.DrawLine(pen, r.Right - 1, capMid, r.Right - 1, r.Bottom - 1);
                    if (caption.Length > 0)
                    {
                        // The top edge is broken around the caption, which is drawn at X+10. With
                        // a caption 60 pixels wide the right segment starts at X+72 and is drawn
                        // only if that lies left of the right edge.
                        e.Graphics.DrawLine(pen, r.X, capMid, r.X + 8, capMid);
                        int afterCap = r.X + 12 + tsz.Width;
                        if (afterCap < r.Right - 1) e.Graphics.DrawLine(pen, afterCap, capMid, r.Right - 1, capMid);
                    }
                    else
                    {
                        e.Graphics.DrawLine(pen, r.X, capMid, r.Right - 1, capMid);
                    }
                }
                if (caption.Length > 0)
                    TextRenderer.DrawText(e.Graphics, caption, gb.Font, new Point(r.X + 10, r.Y), DarkText);
            }
            catch { }
        }
        /// <summary>
        /// Owner-draw handler for tab headers. Out-of-range indexes are ignored.
        /// </summary>
        private void DarkTabDrawItem(object sender, DrawItemEventArgs e)
        {
            TabControl tc = sender as TabControl;
            if (tc == null || e.Index < 0 || e.Index >= tc.TabPages.Count) return;
            try
            {
                bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                Rectangle full = e.Bounds;
                Rectangle fillR = full;
                // The selected tab's fill is grown by 3 pixels on each side, while the border
                // stays on the original bounds.
                if (selected) fillR.Inflate(3, 3);
                using (SolidBrush fill = new SolidBrush(selected ? DarkSelection : DarkHeader))
                    e.Graphics.FillRectangle(fill, fillR);
                using (Pen pen = new Pen(DarkGridLine))
                    e.Graphics.DrawRectangle(pen, full.X, full.Y, full.Width - 1, full.Height - 1);
                TextRenderer.DrawText(e.Graphics, tc.TabPages[e.Index].Text, tc.Font, full,
                    selected ? Color.White : DarkText,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            catch { }
        }
        /// <summary>
        /// Maps a fixed set of named status colours to brighter dark-mode tones by ARGB value. Any
        /// other colour is returned unchanged.
        /// </summary>
        private static Color BrightDarkTone(Color semantic)
        {
            int argb = semantic.ToArgb();
            if (argb == Color.Firebrick.ToArgb()) return DarkLockedRed;
            if (argb == Color.DarkGreen.ToArgb() || argb == Color.ForestGreen.ToArgb()) return DarkVerifiedGreen;
            if (argb == Color.DarkOrange.ToArgb()) return DarkMapOrange;
            if (argb == Color.DarkGoldenrod.ToArgb()) return DarkCandidateGold;
            if (argb == Color.DodgerBlue.ToArgb()) return DarkSimBlue;
            return semantic;
        }
        /// <summary>
        /// Sets the row text to the brand colour, and gives the third cell the dark tone of the
        /// status colour when the row has more than two cells.
        /// </summary>
        private void ApplyDarkFunctionRowStyle(DataGridViewRow row, Color semantic)
        {
            try
            {
                if (row == null) return;
                row.DefaultCellStyle.ForeColor = BrandDarkTextColor();
                row.DefaultCellStyle.SelectionForeColor = Color.White;
                if (row.Cells.Count > 2)
                {
                    row.Cells[2].Style.ForeColor = BrightDarkTone(semantic);
                    row.Cells[2].Style.SelectionForeColor = Color.White;
                }
            }
            catch { }
        }
        /// <summary>
        /// Returns the first path DarkModeSettingsPaths yields and stops there. If it yields none,
        /// _settingsPath is used.
        /// </summary>
        private string DarkModeAuthoritativeSettingsPath()
        {
            foreach (string p in DarkModeSettingsPaths())
            {
                return p;
            }
            return _settingsPath;
        }

        /// <summary>
        /// Rewrites the file without any existing line whose trimmed start is "DarkMode=" (any
        /// case), then appends one new line at the end. A blank value only removes the lines. The
        /// directory is created if needed and the file is written as UTF-8 without a byte order
        /// mark.
        /// </summary>
        private void WriteDarkModeToFile(string path, string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);

                System.Collections.Generic.List<string> lines =
                    File.Exists(path) ? new System.Collections.Generic.List<string>(File.ReadAllLines(path)) : new System.Collections.Generic.List<string>();
                lines.RemoveAll(delegate (string l) { return l != null && l.TrimStart().StartsWith("DarkMode=", StringComparison.OrdinalIgnoreCase); });
                if (!string.IsNullOrWhiteSpace(value)) lines.Add("DarkMode=" + value.Trim());
                File.WriteAllLines(path, lines.ToArray(), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Uses the same line match as WriteDarkModeToFile, but writes the file back only when at
        /// least one line was removed.
        /// </summary>
        private void StripDarkModeFromFile(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
                System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>(File.ReadAllLines(path));
                int before = lines.Count;
                lines.RemoveAll(delegate (string l) { return l != null && l.TrimStart().StartsWith("DarkMode=", StringComparison.OrdinalIgnoreCase); });
                if (lines.Count != before) File.WriteAllLines(path, lines.ToArray(), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }
        /// <summary>
        /// Exact ARGB membership test against DarkTextPalette. Empty colours never match.
        /// </summary>
        private static bool IsDarkTextPaletteColor(Color c)
        {
            if (c.IsEmpty) return false;
            int argb = c.ToArgb();
            for (int i = 0; i < DarkTextPalette.Length; i++)
                if (argb == DarkTextPalette[i].ToArgb()) return true;
            return false;
        }
        /// <summary>
        /// All-brands mode and any unrecognised, null or failing brand key fall back to light grey
        /// (230,230,230). Four known keys, compared after lower-casing, get their own fixed
        /// colours.
        /// </summary>
        private static Color BrandDarkTextColor()
        {
            try
            {
                if (BrandContext.AllBrandsSelected) return Color.FromArgb(230, 230, 230);
                string key = (BrandContext.Current != null && BrandContext.Current.Key != null) ? BrandContext.Current.Key : string.Empty;
                switch (key.ToLowerInvariant())
                {
                    case "priroza": return Color.FromArgb(176, 0, 0);
                    case "lamborghini": return Color.FromArgb(212, 175, 55);
                    case "astonmartin": return Color.FromArgb(0, 111, 98);
                    case "maserati": return Color.FromArgb(92, 143, 214);
                }
            }
            catch { }
            return Color.FromArgb(230, 230, 230);
        }
        /// <summary>
        /// Stores the brand colour in _darkTextBrand, recolours the whole form tree, then
        /// invalidates the form and its children so the new text colour shows.
        /// </summary>
        private void RefreshDarkModeBrandText()
        {
            if (!_darkModeEnabled) return;
            try
            {
                Color target = BrandDarkTextColor();
                _darkTextBrand = target;
                SwapDarkTextColors(this, target);
                this.Invalidate(true);
            }
            catch { }
        }
        /// <summary>
        /// Recursion into children sits outside the try, so an exception on one control still lets
        /// its children be processed.
        /// </summary>
        private void SwapDarkTextColors(Control root, Color target)
        {
            if (root == null) return;
            try
            {
                if (IsRethemeableForeground(root.ForeColor, target)) root.ForeColor = target;
                DataGridView g = root as DataGridView;
                if (g != null) SwapGridDarkTextColors(g, target);
                ToolStrip ts = root as ToolStrip;
                if (ts != null)
                {
                    foreach (ToolStripItem item in ts.Items) SwapToolStripItemDarkText(item, target);
                }
            }
            catch { }
            foreach (Control c in root.Controls) SwapDarkTextColors(c, target);
        }
        /// <summary>
        /// Same recursive shape as ThemeToolStripItemDark, but only foreground colours are swapped.
        /// </summary>
        private static void SwapToolStripItemDarkText(ToolStripItem item, Color target)
        {
            if (item == null) return;
            if (IsRethemeableForeground(item.ForeColor, target)) item.ForeColor = target;
            ToolStripDropDownItem drop = item as ToolStripDropDownItem;
            if (drop != null)
            {
                foreach (ToolStripItem child in drop.DropDownItems) SwapToolStripItemDarkText(child, target);
            }
        }
        /// <summary>
        /// Swaps foregrounds on every grid style layer, including alternating rows and both header
        /// defaults, then on columns, rows and, under the same 60000-cell limit as
        /// ThemeGridDeepDark, on styled cells.
        /// </summary>
        private void SwapGridDarkTextColors(DataGridView grid, Color target)
        {
            try
            {
                Action<DataGridViewCellStyle> swapForeColor = delegate (DataGridViewCellStyle st)
                {
                    if (st == null) return;
                    if (IsRethemeableForeground(st.ForeColor, target)) st.ForeColor = target;
                };
                swapForeColor(grid.DefaultCellStyle);
                swapForeColor(grid.AlternatingRowsDefaultCellStyle);
                swapForeColor(grid.RowsDefaultCellStyle);
                swapForeColor(grid.ColumnHeadersDefaultCellStyle);
                swapForeColor(grid.RowHeadersDefaultCellStyle);
                if (grid.RowTemplate != null) swapForeColor(grid.RowTemplate.DefaultCellStyle);
                foreach (DataGridViewColumn col in grid.Columns)
                {
                    if (col == null) continue;
                    swapForeColor(col.DefaultCellStyle);
                    if (col.HeaderCell != null) swapForeColor(col.HeaderCell.Style);
                }
                long weight = (long)grid.Rows.Count * Math.Max(1, grid.Columns.Count);
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row == null) continue;
                    swapForeColor(row.DefaultCellStyle);
                    if (weight <= 60000L)
                    {
                        foreach (DataGridViewCell cell in row.Cells)
                        {
                            if (cell != null && cell.HasStyle) swapForeColor(cell.Style);
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Decides whether a foreground may be replaced by the brand colour. Empty colours and
        /// colours already equal to the target are left alone. Palette colours, black and the
        /// system text colours are replaced. Other near-grey colours (spread at most 16) are
        /// replaced when their average is 130 or less or 180 or more.
        /// </summary>
        private static bool IsRethemeableForeground(Color c, Color target)
        {
            if (c.IsEmpty) return false;
            if (c.ToArgb() == target.ToArgb()) return false;
            if (IsDarkTextPaletteColor(c)) return true;
            if (c.ToArgb() == Color.Black.ToArgb()) return true;
            if (c.ToArgb() == SystemColors.ControlText.ToArgb()) return true;
            if (c.ToArgb() == SystemColors.WindowText.ToArgb()) return true;
            int spread = Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B));
            int lum = (c.R + c.G + c.B) / 3;
            // For example, (100,100,100) and (230,230,230) are replaced, while (150,150,150) in
            // the middle band and (255,0,0) with a spread of 255 are kept. The upper band lets a
            // previously applied light default be swapped when the brand changes.
            if (spread <= 16 && (lum <= 130 || lum >= 180)) return true;
            return false;
        }
        /// <summary>
        /// Refreshes the license lock state, reloads rows for the grid that matches the current
        /// middle view, and then reapplies brand text colours so the reloaded rows are included.
        /// </summary>
        private void RefreshLicenseDependentUiAfterBrandChange()
        {
            try
            {
                UpdateLicenseLockedUi();
                if (_currentMiddleView != null)
                {
                    string v = _currentMiddleView.ToLowerInvariant();
                    if (string.Equals(v, "actuators", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(v, "cycles", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(v, "actions", StringComparison.OrdinalIgnoreCase))
                    {
                        // Both grids must exist before either is reloaded, and each load is
                        // guarded on its own so one failure does not block the other.
                        if (_actuatorGrid != null && _cycleGrid != null)
                        {
                            try { LoadActuatorRowsFromDefinition(); } catch { }
                            try { LoadCycleRowsFromDefinition(); } catch { }
                        }
                    }
                    else if (string.Equals(v, "programming", StringComparison.OrdinalIgnoreCase))
                    {
                        if (_programmingGrid != null) { try { LoadProgrammingCodingRowsFromDefinition(); } catch { } }
                    }
                    else if (string.Equals(v, "procedures", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(v, "procedure", StringComparison.OrdinalIgnoreCase))
                    {
                        if (_procedureGrid != null) { try { LoadGuidedProcedureRowsFromDefinition(); } catch { } }
                    }
                }
                RefreshDarkModeBrandText();
            }
            catch { }
        }

        /// <summary>
        /// Tries the overload that takes the all-brand flag first, then the parameterless one, and
        /// returns an empty string if both throw.
        /// </summary>
        private string ResolveCurrentAiLogoPath()
        {
            try { return BrandContext.ResolveHeaderLogoPath(IsAllBrandMode()); } catch { }
            try { return BrandContext.ResolveHeaderLogoPath(); } catch { }
            return string.Empty;
        }

        /// <summary>
        /// Maps the current view key to a readable page title. Any other key, including "cycles"
        /// and "actions", gives "Main Diagnostics".
        /// </summary>
        private string CurrentAiVisiblePageTitle()
        {
            string view = (_currentMiddleView ?? string.Empty).Trim().ToLowerInvariant();
            if (view == "params") return "Parameters / Live Data";
            if (view == "actuators") return "Actions / Actuators / Cycles";
            if (view == "programming") return "Coding";
            if (view == "procedures") return "Procedure";
            if (view == "faults") return "Fault Results";
            return "Main Diagnostics";
        }

        /// <summary>
        /// Builds a fixed multi-line prompt with the page title and source, a null source becoming
        /// "AI". The selected-item line is added only when extra is not blank.
        /// </summary>
        private string BuildAiFunctionSituationPrompt(string source, string extra)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Analyze the current diagnostic situation.");
            sb.AppendLine("Current page: " + CurrentAiVisiblePageTitle());
            sb.AppendLine("Source: " + (source ?? "AI"));
            if (!string.IsNullOrWhiteSpace(extra)) sb.AppendLine("Selected item: " + extra);
            sb.AppendLine();
            sb.AppendLine("Use visible faults, parameters, selected function, current step and TX/RX log.");
            sb.AppendLine("Read-only app commands may be proposed and will auto-run.");
            sb.AppendLine("Any run/write/activation/coding/cycle must require ALLOW.");
            sb.AppendLine("Answer with short visible lines, not one long paragraph.");
            return sb.ToString();
        }

        /// <summary>
        /// Describes the current row as "page | Header=value | ...". The Ask AI column and blank
        /// values are skipped, and the column count also bounds the loop. With no current row, the
        /// new-entry row or an exception, only the page name is returned.
        /// </summary>
        private string BuildAiGridRowSituation(DataGridView grid, string page)
        {
            try
            {
                if (grid == null) return page;
                DataGridViewRow row = grid.CurrentRow;
                if (row == null || row.IsNewRow) return page;
                System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
                for (int i = 0; i < row.Cells.Count && i < grid.Columns.Count; i++)
                {
                    string h = grid.Columns[i].HeaderText ?? string.Empty;
                    if (string.Equals(h, "Ask AI", StringComparison.OrdinalIgnoreCase)) continue;
                    string v = Convert.ToString(row.Cells[i].Value);
                    if (!string.IsNullOrWhiteSpace(v)) parts.Add(h + "=" + ReleaseUiText(v.Trim()));
                }
                return page + " | " + string.Join(" | ", parts.ToArray());
            }
            catch { return page; }
        }

        /// <summary>
        /// Can be called again on the same grid. The button column and the click handler are added
        /// only the first time, so handlers do not stack, while the context menu is rebuilt and
        /// replaced on each call.
        /// </summary>
        private void AttachAiToFunctionGrid(DataGridView grid, string page)
        {
            try
            {
                if (grid == null) return;
                bool firstAttach = !grid.Columns.Contains("AskAI");
                if (firstAttach)
                {
                    DataGridViewButtonColumn c = new DataGridViewButtonColumn();
                    c.Name = "AskAI";
                    c.HeaderText = "Ask AI";
                    c.Text = "Ask AI";
                    c.UseColumnTextForButtonValue = true;
                    c.Width = 74;
                    c.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                    grid.Columns.Add(c);
                }

                ContextMenuStrip cm = new ContextMenuStrip();
                // Both menu items read the row at click time rather than at attach time, so they
                // describe whatever row is current when chosen.
                cm.Items.Add("Ask AI about selected function", null, delegate { OpenAiControlPanelWithPrompt(BuildAiFunctionSituationPrompt(page, BuildAiGridRowSituation(grid, page))); });
                cm.Items.Add("Ask AI + auto read status", null, delegate
                {
                    // Same as the first item, with an extra instruction line asking for a
                    // read-only status check first.
                    string sel = BuildAiGridRowSituation(grid, page);
                    OpenAiControlPanelWithPrompt(BuildAiFunctionSituationPrompt(page, sel + Environment.NewLine + "If safe, use read-only JALVALIX_COMMAND first, for example ACTUATOR_READ_STATUS for the selected actuator."));
                });
                grid.ContextMenuStrip = cm;
                if (firstAttach) grid.CellContentClick += delegate (object sender, DataGridViewCellEventArgs e)
                {
                    try
                    {
                        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                        if (!string.Equals(grid.Columns[e.ColumnIndex].Name, "AskAI", StringComparison.OrdinalIgnoreCase)) return;
                        // Moves the current cell to the clicked row first, because
                        // BuildAiGridRowSituation reads grid.CurrentRow. The column index is
                        // clamped into range.
                        grid.CurrentCell = grid.Rows[e.RowIndex].Cells[Math.Max(0, Math.Min(e.ColumnIndex, grid.Columns.Count - 1))];
                        OpenAiControlPanelWithPrompt(BuildAiFunctionSituationPrompt(page, BuildAiGridRowSituation(grid, page)));
                    }
                    catch (Exception ex) { AppendLog("Ask AI failed: " + ex.Message); }
                };
            }
            catch { }
        }
    }
}
