/*
 * Reads a stored DarkMode setting, lets the user switch between light and dark UI, and recolors
 * the form's control tree for dark mode. At startup ApplyDarkModeFromSettings copies the setting
 * into _darkModeEnabled and _darkModeActive and, when dark, walks every control through
 * ApplyDarkTheme, which also hooks ControlAdded so controls created later get themed. The
 * immediate toggle and the selector dialog both follow the same sequence: write the value to the
 * authoritative settings file, strip DarkMode from every other candidate file, log, then restart
 * the application so the new mode is applied on the next startup. ThemeControlDark replaces only
 * colors that IsNeutralLightBack or IsNeutralDarkFore judge to be default light-theme colors, so
 * deliberately chosen colors survive.
 */
using System;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Passes the text through ReleaseUiText and then TranslateUiRuntimeText before showing it,
        /// and does nothing while _statusBox has not been created yet.
        /// </summary>
        private void SetStatus(string text)
        {
            if (_statusBox != null) _statusBox.Text = TranslateUiRuntimeText(ReleaseUiText(text));
        }

        /// <summary>
        /// Caps text at 180 characters plus "...", so a 200-character string becomes 183
        /// characters; null and empty strings are returned unchanged.
        /// </summary>
        private static string Shorten(string s)
        {
            if (String.IsNullOrEmpty(s)) return s;
            return s.Length <= 180 ? s : s.Substring(0, 180) + "...";
        }

        /// <summary>
        /// Uses the brand color when _darkTextBrand has been set to a non-empty Color, otherwise a
        /// light gray of 230,230,230.
        /// </summary>
        private static Color DarkText
        {
            get
            {
                return !_darkTextBrand.IsEmpty ? _darkTextBrand : Color.FromArgb(230, 230, 230);
            }
        }

        /// <summary>
        /// Any exception while reading or interpreting the stored value counts as light mode, so a
        /// bad or missing setting cannot break startup.
        /// </summary>
        private bool ReadDarkModeSetting()
        {
            try
            {
                return IsDarkModeEnabledValue(GetDarkModeSetting());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Flips the stored setting and restarts the application. A small modeless window with a
        /// marquee bar shows each step while the files are written on the UI thread.
        /// </summary>
        private void ToggleDarkModeFromGreenLightSecret()
        {
            // The target is the inverse of what the settings files say now, read fresh, not of the
            // mode currently on screen.
            bool targetDark = !ReadDarkModeSetting();
            Form progressForm = null;
            ProgressBar marquee = null;
            Label marqueeLabel = null;
            try
            {
                progressForm = new Form();
                progressForm.Text = "Switching UI Mode";
                progressForm.StartPosition = FormStartPosition.CenterParent;
                progressForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                progressForm.MinimizeBox = false;
                progressForm.MaximizeBox = false;
                progressForm.ControlBox = false;
                progressForm.ClientSize = new Size(360, 86);
                progressForm.ShowInTaskbar = false;
                // The progress window takes the colors of the mode currently displayed
                // (_darkModeEnabled), not of the target mode.
                progressForm.BackColor = !_darkModeEnabled ? SystemColors.Control : DarkBase;
                progressForm.ForeColor = !_darkModeEnabled ? SystemColors.ControlText : Color.FromArgb(230, 230, 230);

                marqueeLabel = new Label();
                marqueeLabel.Left = 14;
                marqueeLabel.Top = 12;
                marqueeLabel.Width = 330;
                marqueeLabel.Height = 24;
                marqueeLabel.TextAlign = ContentAlignment.MiddleLeft;
                marqueeLabel.Text = "Saving " + (!targetDark ? "DarkMode=0" : "DarkMode=1") + "...";

                marquee = new ProgressBar();
                marquee.Left = 14;
                marquee.Top = 44;
                marquee.Width = 330;
                marquee.Height = 18;
                marquee.Style = ProgressBarStyle.Marquee;
                marquee.MarqueeAnimationSpeed = 35;

                progressForm.Controls.Add(marqueeLabel);
                progressForm.Controls.Add(marquee);
                // Show(this) is modeless, so execution continues; Refresh plus DoEvents let the
                // window paint before the synchronous file work blocks the message loop.
                progressForm.Show(this);
                progressForm.Refresh();
                Application.DoEvents();

                string authoritativePath = DarkModeAuthoritativeSettingsPath();
                // Writes "1" for dark and "0" for light to the single file that
                // ReadDarkModeSetting is meant to follow.
                WriteDarkModeToFile(authoritativePath, !targetDark ? "0" : "1");

                marqueeLabel.Text = "Cleaning old DarkMode entries...";
                progressForm.Refresh();
                Application.DoEvents();

                // Every other candidate settings file has its DarkMode entry stripped, so only the
                // authoritative file carries a value; paths are compared case-insensitively, as
                // Windows paths are.
                foreach (string candidate in DarkModeSettingsPaths())
                {
                    if (String.Equals(candidate, authoritativePath, StringComparison.OrdinalIgnoreCase)) continue;
                    StripDarkModeFromFile(candidate);
                }

                marqueeLabel.Text = "Reloading UI...";
                progressForm.Refresh();
                Application.DoEvents();

                // Logging is wrapped separately so a logging failure cannot prevent the restart.
                try
                {
                    AppendLog("UI mode toggle: " + (!targetDark ? "DarkMode=0" : "DarkMode=1") + " written to " + authoritativePath + ". Reloading UI.");
                }
                catch
                {
                }

                // Application.Restart shuts this instance down and launches a new one, which
                // applies the saved mode through ApplyDarkModeFromSettings.
                Application.Restart();
            }
            catch (Exception ex)
            {
                // On failure the progress window is closed before the warning appears; files
                // written before the exception keep their new contents.
                try
                {
                    if (progressForm != null) progressForm.Close();
                }
                catch
                {
                }
                MessageBox.Show("Could not switch UI mode: " + ex.Message, "UI Mode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shows a modal chooser with two clickable preview cards. The local selectedDark starts
        /// from the stored setting and is captured by both selectMode and the Save handler, so Save
        /// writes whichever card was clicked last. Any exception is swallowed and no message is
        /// shown.
        /// </summary>
        private void ShowUiModeSelectorFromGreenLightSecret()
        {
            try
            {
                bool selectedDark = ReadDarkModeSetting();
                using (Form dlg = new Form())
                {
                    dlg.Text = "Select UI mode";
                    dlg.StartPosition = FormStartPosition.CenterParent;
                    dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                    dlg.MinimizeBox = false;
                    dlg.MaximizeBox = false;
                    dlg.ShowInTaskbar = false;
                    dlg.ClientSize = new Size(820, 430);
                    // Dialog colors follow the stored setting rather than _darkModeEnabled.
                    dlg.BackColor = !selectedDark ? SystemColors.Control : DarkBase;
                    dlg.ForeColor = !selectedDark ? SystemColors.ControlText : DarkText;
                    dlg.Font = this.Font;

                    Label title = new Label();
                    title.Text = "Select UI mode";
                    title.Font = new Font(this.Font.FontFamily, 12f, FontStyle.Bold);
                    title.AutoSize = false;
                    title.TextAlign = ContentAlignment.MiddleLeft;
                    title.SetBounds(18, 14, 500, 28);
                    dlg.Controls.Add(title);

                    Label help = new Label();
                    help.Text = "Choose Light or Dark mode. The selection is saved to settings.ini and the UI reloads.";
                    help.AutoSize = false;
                    help.TextAlign = ContentAlignment.MiddleLeft;
                    help.SetBounds(18, 42, 760, 24);
                    dlg.Controls.Add(help);

                    // The light card starts selected when the stored value is not dark, and the
                    // dark card when it is.
                    Panel lightPanel = CreateUiModeChoicePanel("Light Mode", false, !selectedDark);
                    Panel darkPanel = CreateUiModeChoicePanel("Dark Mode", true, selectedDark);
                    lightPanel.SetBounds(24, 76, 370, 270);
                    darkPanel.SetBounds(426, 76, 370, 270);
                    dlg.Controls.Add(lightPanel);
                    dlg.Controls.Add(darkPanel);

                    // The progress bar stays hidden until Save, when ApplyUiModeSelectionAndReload
                    // makes it visible and advances it.
                    ProgressBar progress = new ProgressBar();
                    progress.Minimum = 0;
                    progress.Maximum = 100;
                    progress.Value = 0;
                    progress.Style = ProgressBarStyle.Continuous;
                    progress.Visible = false;
                    progress.SetBounds(24, 356, 520, 18);
                    dlg.Controls.Add(progress);

                    Label status = new Label();
                    status.AutoSize = false;
                    status.TextAlign = ContentAlignment.MiddleLeft;
                    status.Text = "Ready.";
                    status.SetBounds(24, 378, 520, 24);
                    dlg.Controls.Add(status);

                    Button save = new Button();
                    save.Text = "Save and Reload";
                    save.SetBounds(564, 354, 118, 34);
                    dlg.Controls.Add(save);

                    Button cancel = new Button();
                    cancel.Text = "Cancel";
                    cancel.SetBounds(692, 354, 90, 34);
                    cancel.Click += delegate
                    {
                        dlg.DialogResult = DialogResult.Cancel;
                        dlg.Close();
                    };
                    dlg.Controls.Add(cancel);
                    // Setting CancelButton makes the Esc key trigger the same close-with-Cancel
                    // handler.
                    dlg.CancelButton = cancel;

                    // Updates the captured selection, moves the highlight to the chosen card and
                    // deselects the other, and reports the choice in the status label.
                    Action<bool> selectMode = delegate(bool dark)
                    {
                        selectedDark = dark;
                        MarkUiModePanelSelected(lightPanel, !dark);
                        MarkUiModePanelSelected(darkPanel, dark);
                        status.Text = !dark ? "Light mode selected." : "Dark mode selected.";
                    };

                    // AttachUiModeClick wires the handler into the card and every child, so clicks
                    // on the picture or either label also select the card.
                    AttachUiModeClick(lightPanel, delegate { selectMode(false); });
                    AttachUiModeClick(darkPanel, delegate { selectMode(true); });
                    save.Click += delegate { ApplyUiModeSelectionAndReload(selectedDark, progress, status, dlg); };

                    // Brings both highlights in line with selectedDark once all handlers are
                    // wired, just before the dialog opens.
                    MarkUiModePanelSelected(lightPanel, !selectedDark);
                    MarkUiModePanelSelected(darkPanel, selectedDark);
                    // Blocks until Cancel or the Save path closes the dialog; the using block then
                    // disposes it and its controls.
                    dlg.ShowDialog(this);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a card holding a 348x196 preview picture, a bold caption, and a note naming the
        /// DarkMode value. A selected card is blue (64,96,144); an unselected one is WhiteSmoke for
        /// the light preview or (32,32,36) for the dark one. Tag holds "selected" or an empty
        /// string.
        /// </summary>
        private Panel CreateUiModeChoicePanel(string caption, bool darkPreview, bool selected)
        {
            Panel panel = new Panel();
            panel.BorderStyle = BorderStyle.FixedSingle;
            panel.BackColor = !selected
                ? (!darkPreview ? Color.WhiteSmoke : Color.FromArgb(32, 32, 36))
                : Color.FromArgb(64, 96, 144);
            panel.Cursor = Cursors.Hand;
            panel.Tag = !selected ? String.Empty : "selected";

            PictureBox pic = new PictureBox();
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            // The picture's background also acts as the marker MarkUiModePanelSelected reads to
            // tell the dark card from the light one, so it must stay below its 80/80/90 thresholds
            // for dark and above them for light.
            pic.BackColor = !darkPreview ? Color.White : Color.FromArgb(32, 32, 36);
            pic.Image = LoadUiModeThumbnail(darkPreview);
            pic.SetBounds(10, 10, 348, 196);
            pic.Cursor = Cursors.Hand;
            panel.Controls.Add(pic);

            Label lbl = new Label();
            lbl.Text = caption;
            lbl.AutoSize = false;
            lbl.TextAlign = ContentAlignment.MiddleCenter;
            lbl.Font = new Font(this.Font.FontFamily, 10f, FontStyle.Bold);
            lbl.ForeColor = !darkPreview ? Color.Black : Color.WhiteSmoke;
            lbl.BackColor = Color.Transparent;
            lbl.SetBounds(10, 214, 348, 24);
            lbl.Cursor = Cursors.Hand;
            panel.Controls.Add(lbl);

            Label note = new Label();
            note.Text = !darkPreview ? "DarkMode=0" : "DarkMode=1";
            note.AutoSize = false;
            note.TextAlign = ContentAlignment.MiddleCenter;
            note.ForeColor = !darkPreview ? Color.DimGray : Color.Gainsboro;
            note.BackColor = Color.Transparent;
            note.SetBounds(10, 238, 348, 20);
            note.Cursor = Cursors.Hand;
            panel.Controls.Add(note);

            // Sets Tag and BackColor through the same routine used on later clicks, so creation
            // and reselection produce identical looks.
            MarkUiModePanelSelected(panel, selected);
            return panel;
        }

        /// <summary>
        /// Works out whether the card is the dark preview from its PictureBox background instead of
        /// from a stored flag, then sets Tag and the background. Example: a picture background of
        /// (32,32,36) passes all three thresholds, so an unselected card turns (32,32,36); White
        /// (255,255,255) fails them, so it turns WhiteSmoke.
        /// </summary>
        private void MarkUiModePanelSelected(Panel panel, bool selected)
        {
            if (panel == null) return;
            bool darkPreview = false;
            try
            {
                foreach (Control c in panel.Controls)
                {
                    PictureBox pic = c as PictureBox;
                    if (pic != null && pic.BackColor.R < 80 && pic.BackColor.G < 80 && pic.BackColor.B < 90)
                    {
                        darkPreview = true;
                        break;
                    }
                }
            }
            catch
            {
            }
            panel.Tag = !selected ? String.Empty : "selected";
            panel.BackColor = !selected
                ? (!darkPreview ? Color.WhiteSmoke : Color.FromArgb(32, 32, 36))
                : Color.FromArgb(64, 96, 144);
        }

        /// <summary>
        /// Recurses through the whole subtree. Removing before adding keeps a repeated attach with
        /// the same delegate instance from firing the handler twice.
        /// </summary>
        private void AttachUiModeClick(Control root, EventHandler handler)
        {
            if (root == null || handler == null) return;
            root.Click -= handler;
            root.Click += handler;
            foreach (Control child in root.Controls)
            {
                AttachUiModeClick(child, handler);
            }
        }

        /// <summary>
        /// Searches five locations in order and uses the first file that exists and loads; files
        /// that fail to load are skipped. If none work, it draws a 420x236 placeholder with the
        /// mode name centered.
        /// </summary>
        private Image LoadUiModeThumbnail(bool darkPreview)
        {
            string file = !darkPreview ? "ui-mode-light.jpg" : "ui-mode-dark.jpg";
            string[] candidates = new string[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", file),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Branding", file),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file),
                Path.Combine(Application.StartupPath, "Assets", file),
                Path.Combine(Application.StartupPath, file)
            };
            foreach (string path in candidates)
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    // Copying into a new Bitmap lets the using block dispose the original and
                    // release the file lock that Image.FromFile keeps for the image's lifetime.
                    using (Image img = Image.FromFile(path)) return new Bitmap(img);
                }
                catch
                {
                }
            }

            Bitmap bmp = new Bitmap(420, 236);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(!darkPreview ? Color.WhiteSmoke : Color.FromArgb(32, 32, 36));
                using (Brush b = new SolidBrush(!darkPreview ? Color.Black : Color.WhiteSmoke))
                using (Font f = new Font(this.Font.FontFamily, 18f, FontStyle.Bold))
                {
                    string txt = !darkPreview ? "Light Mode" : "Dark Mode";
                    SizeF size = g.MeasureString(txt, f);
                    // Centers the caption; for text measuring 140x30 it is drawn at x =
                    // (420-140)/2 = 140 and y = (236-30)/2 = 103.
                    g.DrawString(txt, f, b, (bmp.Width - size.Width) / 2f, (bmp.Height - size.Height) / 2f);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Runs the save steps with progress at 10, 35, 55, 72, 88 and 100 percent, mirroring the
        /// file steps of ToggleDarkModeFromGreenLightSecret and also calling SaveSettings. The
        /// restart is queued rather than run inline, and the dialog is closed here so ShowDialog
        /// can return first. Any exception ends the sequence silently.
        /// </summary>
        private void ApplyUiModeSelectionAndReload(bool dark, ProgressBar progress, Label status, Form owner)
        {
            try
            {
                Action<int, string> ui = delegate(int value, string text)
                {
                    try
                    {
                        if (progress != null)
                        {
                            progress.Visible = true;
                            // Clamps the value into the bar's range, so 120 shows as 100 and -5
                            // shows as 0, instead of throwing.
                            progress.Value = Math.Max(progress.Minimum, Math.Min(progress.Maximum, value));
                            progress.Refresh();
                        }
                        if (status != null)
                        {
                            status.Text = text;
                            status.Refresh();
                        }
                        if (owner != null) owner.Refresh();
                        // DoEvents lets the bar and label repaint between blocking steps on the UI
                        // thread.
                        Application.DoEvents();
                    }
                    catch
                    {
                    }
                };

                ui(10, "Preparing settings.ini...");
                string authoritativePath = DarkModeAuthoritativeSettingsPath();
                ui(35, "Saving " + (!dark ? "DarkMode=0" : "DarkMode=1") + "...");
                WriteDarkModeToFile(authoritativePath, !dark ? "0" : "1");

                ui(55, "Cleaning old DarkMode entries...");
                foreach (string candidate in DarkModeSettingsPaths())
                {
                    if (String.Equals(candidate, authoritativePath, StringComparison.OrdinalIgnoreCase)) continue;
                    StripDarkModeFromFile(candidate);
                }

                ui(72, "Saving current UI settings...");
                // SaveSettings failures are ignored so the mode switch still goes ahead.
                try { SaveSettings(); } catch { }

                ui(88, "Reloading UI mode...");
                try { AppendLog("UI mode selector: " + (!dark ? "DarkMode=0" : "DarkMode=1") + " written to " + authoritativePath + ". Reloading UI."); } catch { }
                ui(100, "Restarting...");
                // BeginInvoke queues the restart on the main form's message loop, so it runs after
                // owner.Close below and after this click handler returns; if Restart throws, the
                // main form is closed instead.
                this.BeginInvoke(new Action(delegate
                {
                    try { Application.Restart(); }
                    catch { Close(); }
                }));
                if (owner != null) owner.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the stored mode at startup: both flags are set from the setting, the source file
        /// is logged once, and light mode returns early without touching any colors. In dark mode
        /// the form gets its base colors, the whole control tree is themed, and the brand text is
        /// refreshed.
        /// </summary>
        private void ApplyDarkModeFromSettings()
        {
            try
            {
                _darkModeEnabled = ReadDarkModeSetting();
                _darkModeActive = _darkModeEnabled;
                // Log the DarkMode source once at startup (the file that actually drives it).
                if (!_darkModeSourceLogged && _rawLog != null)
                {
                    _darkModeSourceLogged = true;
                    try { AppendLog("DarkMode source: " + DarkModeAuthoritativeSettingsPath() + " = " + (_darkModeEnabled ? "1 (dark)" : "0/absent (light)")); } catch { }
                }
                if (!_darkModeEnabled) return;

                // Zet de basis kleuren zo vroeg mogelijk
                this.BackColor = DarkBase;
                this.ForeColor = DarkText;
                ApplyDarkTheme(this);
                RefreshDarkModeBrandText();
            }
            catch
            {
                // negeren, licht thema blijft geldig
            }
        }

        /// <summary>
        /// Treats a back color as a default light background when it is empty, fully transparent,
        /// white, one of four system light colors, or nearly gray and bright. Example:
        /// (240,240,235) has a spread of 5 and an average of 238, so it counts; (255,230,200) has a
        /// spread of 55, so the tint is kept.
        /// </summary>
        private static bool IsNeutralLightBack(Color c)
        {
            if (c.IsEmpty) return true;
            if (c.A == 0) return true;
            if (c.ToArgb() == Color.White.ToArgb()) return true;
            if (c.ToArgb() == SystemColors.Control.ToArgb()) return true;
            if (c.ToArgb() == SystemColors.Window.ToArgb()) return true;
            if (c.ToArgb() == SystemColors.ControlLight.ToArgb()) return true;
            if (c.ToArgb() == SystemColors.ControlLightLight.ToArgb()) return true;
            // Any light grayish / near white grayish
            int spread = Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B));
            int lum = (c.R + c.G + c.B) / 3;
            if (spread <= 14 && lum >= 200) return true;
            return false;
        }

        /// <summary>
        /// Same idea for text colors: empty, black, the system text colors, or a near-gray with an
        /// average of 110 or less. Example: (64,64,64) counts; dark blue (0,0,139) has a spread of
        /// 139 and is kept. Unlike the background test, alpha is not checked.
        /// </summary>
        private static bool IsNeutralDarkFore(Color c)
        {
            if (c.IsEmpty) return true;
            if (c.ToArgb() == Color.Black.ToArgb()) return true;
            if (c.ToArgb() == SystemColors.ControlText.ToArgb()) return true;
            if (c.ToArgb() == SystemColors.WindowText.ToArgb()) return true;
            int spread = Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B));
            int lum = (c.R + c.G + c.B) / 3;
            if (spread <= 14 && lum <= 110) return true;
            return false;
        }

        /// <summary>
        /// Themes the control itself, then recurses into its children. ControlAdded is hooked on
        /// every control visited, and removing first keeps repeated theming from stacking handlers.
        /// Each step is guarded so one failing control does not stop the walk.
        /// </summary>
        private void ApplyDarkTheme(Control root)
        {
            if (root == null) return;
            try { ThemeControlDark(root); } catch { }
            try
            {
                root.ControlAdded -= DarkModeControlAdded;
                root.ControlAdded += DarkModeControlAdded;
            }
            catch { }
            foreach (Control c in root.Controls)
            {
                ApplyDarkTheme(c);
            }
        }

        /// <summary>
        /// Controls added later are themed only while _darkModeEnabled is still true.
        /// </summary>
        private void DarkModeControlAdded(object sender, ControlEventArgs e)
        {
            if (!_darkModeEnabled || e == null || e.Control == null) return;
            try { ApplyDarkTheme(e.Control); } catch { }
        }

        /// <summary>
        /// Dispatches on control type, and the first matching branch returns. Order matters:
        /// LinkLabel is tested before Label because it derives from Label. Controls matching no
        /// branch fall through to a generic background and foreground rule at the end.
        /// </summary>
        private void ThemeControlDark(Control c)
        {
            if (c == null) return;
            DataGridView dgv = c as DataGridView;
            if (dgv != null)
            {
                // Header visual styles must be off, otherwise the header cell colors set below are
                // ignored.
                dgv.EnableHeadersVisualStyles = false;
                dgv.BackgroundColor = DarkPanel;
                dgv.GridColor = DarkGridLine;
                dgv.BorderStyle = BorderStyle.FixedSingle;
                // Only override generic-light style colors; keep intentional per-row colors.
                if (IsNeutralLightBack(dgv.DefaultCellStyle.BackColor)) dgv.DefaultCellStyle.BackColor = DarkInput;
                if (IsNeutralDarkFore(dgv.DefaultCellStyle.ForeColor)) dgv.DefaultCellStyle.ForeColor = DarkText;
                // Selection colors are always replaced, unlike the base cell colors, which change
                // only when they are neutral.
                dgv.DefaultCellStyle.SelectionBackColor = DarkSelection;
                dgv.DefaultCellStyle.SelectionForeColor = Color.White;
                if (IsNeutralLightBack(dgv.AlternatingRowsDefaultCellStyle.BackColor)) dgv.AlternatingRowsDefaultCellStyle.BackColor = DarkPanel;
                if (IsNeutralDarkFore(dgv.AlternatingRowsDefaultCellStyle.ForeColor)) dgv.AlternatingRowsDefaultCellStyle.ForeColor = DarkText;
                dgv.ColumnHeadersDefaultCellStyle.BackColor = DarkHeader;
                dgv.ColumnHeadersDefaultCellStyle.ForeColor = DarkText;
                dgv.ColumnHeadersDefaultCellStyle.SelectionBackColor = DarkHeader;
                dgv.ColumnHeadersDefaultCellStyle.SelectionForeColor = DarkText;
                dgv.RowHeadersDefaultCellStyle.BackColor = DarkHeader;
                dgv.RowHeadersDefaultCellStyle.ForeColor = DarkText;
                dgv.RowHeadersDefaultCellStyle.SelectionBackColor = DarkSelection;
                // The grid then goes to ThemeGridDeepDark, and the return skips the generic rules.
                ThemeGridDeepDark(dgv);
                return;
            }
            Button b = c as Button;
            if (b != null)
            {
                // Handle manual disabled overlay
                b.Paint -= DarkDisabledButtonPaint;
                b.Paint += DarkDisabledButtonPaint;
                b.EnabledChanged -= DarkModeButtonEnabledChanged;
                b.EnabledChanged += DarkModeButtonEnabledChanged;

                // Only buttons with a default light background are flattened and recolored;
                // buttons with a deliberate color keep their look.
                if (IsNeutralLightBack(b.BackColor))
                {
                    b.FlatStyle = FlatStyle.Flat;
                    b.FlatAppearance.BorderColor = DarkButtonBorder;
                    b.FlatAppearance.BorderSize = 1;
                    b.FlatAppearance.MouseOverBackColor = DarkHover;
                    b.FlatAppearance.MouseDownBackColor = DarkPressed;
                    b.BackColor = DarkButton;
                }
                if (IsNeutralDarkFore(b.ForeColor)) b.ForeColor = DarkText;
                return;
            }
            LinkLabel link = c as LinkLabel;
            if (link != null)
            {
                // Link colors are always replaced; the background becomes transparent only when it
                // was a default light one.
                if (IsNeutralLightBack(link.BackColor)) link.BackColor = Color.Transparent;
                link.LinkColor = DarkLink;
                link.ActiveLinkColor = Color.FromArgb(160, 200, 255);
                link.VisitedLinkColor = DarkLink;
                return;
            }
            TextBoxBase tb = c as TextBoxBase;
            if (tb != null)
            {
                // Fixed3D edges draw a hard white border in Dark Mode — use FixedSingle for a clean 1px outline.
                try { if (tb.BorderStyle == BorderStyle.Fixed3D) tb.BorderStyle = BorderStyle.FixedSingle; } catch { }
                if (IsNeutralLightBack(tb.BackColor)) tb.BackColor = DarkInput;
                if (IsNeutralDarkFore(tb.ForeColor)) tb.ForeColor = DarkText;
                return;
            }
            ComboBox cb = c as ComboBox;
            if (cb != null)
            {
                // FlatStyle is set on every ComboBox, while its colors change only when neutral.
                cb.FlatStyle = FlatStyle.Flat;
                if (IsNeutralLightBack(cb.BackColor)) cb.BackColor = DarkInput;
                if (IsNeutralDarkFore(cb.ForeColor)) cb.ForeColor = DarkText;
                return;
            }
            ListBox lb = c as ListBox;
            if (lb != null)
            {
                if (IsNeutralLightBack(lb.BackColor)) lb.BackColor = DarkInput;
                if (IsNeutralDarkFore(lb.ForeColor)) lb.ForeColor = DarkText;
                return;
            }
            ListView lv = c as ListView;
            if (lv != null)
            {
                if (IsNeutralLightBack(lv.BackColor)) lv.BackColor = DarkInput;
                if (IsNeutralDarkFore(lv.ForeColor)) lv.ForeColor = DarkText;
                return;
            }
            TreeView tv = c as TreeView;
            if (tv != null)
            {
                if (IsNeutralLightBack(tv.BackColor)) tv.BackColor = DarkInput;
                if (IsNeutralDarkFore(tv.ForeColor)) tv.ForeColor = DarkText;
                tv.LineColor = DarkGridLine;
                return;
            }
            ToolStrip ts = c as ToolStrip;
            if (ts != null)
            {
                // Tool strip items are not Controls, so the recursive walk never reaches them;
                // each one is themed here through ThemeToolStripItemDark.
                ts.RenderMode = ToolStripRenderMode.Professional;
                ts.Renderer = new ToolStripProfessionalRenderer(new DarkModeColorTable());
                ts.BackColor = DarkPanel;
                ts.ForeColor = DarkText;
                foreach (ToolStripItem it in ts.Items)
                {
                    ThemeToolStripItemDark(it);
                }
                return;
            }
            TabControl tabs = c as TabControl;
            if (tabs != null)
            {
                // Pages keep deliberate colors, and tab headers are owner-drawn through
                // DarkTabDrawItem; Invalidate forces a repaint with the new drawing.
                foreach (TabPage page in tabs.TabPages)
                {
                    if (IsNeutralLightBack(page.BackColor)) page.BackColor = DarkBase;
                    if (IsNeutralDarkFore(page.ForeColor)) page.ForeColor = DarkText;
                }
                try
                {
                    tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
                    tabs.DrawItem -= DarkTabDrawItem;
                    tabs.DrawItem += DarkTabDrawItem;
                    tabs.Invalidate();
                }
                catch { }
                return;
            }
            GroupBox gb = c as GroupBox;
            if (gb != null)
            {
                if (IsNeutralLightBack(gb.BackColor)) gb.BackColor = DarkBase;
                // GroupBox text is always set to DarkText, and DarkGroupBoxPaint is hooked and the
                // box invalidated so it redraws.
                gb.ForeColor = DarkText;
                gb.Paint -= DarkGroupBoxPaint;
                gb.Paint += DarkGroupBoxPaint;
                gb.Invalidate();
                return;
            }
            NumericUpDown nud = c as NumericUpDown;
            if (nud != null)
            {
                if (IsNeutralLightBack(nud.BackColor)) nud.BackColor = DarkInput;
                if (IsNeutralDarkFore(nud.ForeColor)) nud.ForeColor = DarkText;
                return;
            }
            CheckBox chk = c as CheckBox;
            if (chk != null)
            {
                if (IsNeutralLightBack(chk.BackColor)) chk.BackColor = Color.Transparent;
                if (IsNeutralDarkFore(chk.ForeColor)) chk.ForeColor = DarkText;
                return;
            }
            RadioButton rb = c as RadioButton;
            if (rb != null)
            {
                if (IsNeutralLightBack(rb.BackColor)) rb.BackColor = Color.Transparent;
                if (IsNeutralDarkFore(rb.ForeColor)) rb.ForeColor = DarkText;
                return;
            }
            Label l = c as Label;
            if (l != null)
            {
                if (IsNeutralLightBack(l.BackColor)) l.BackColor = Color.Transparent;
                if (IsNeutralDarkFore(l.ForeColor)) l.ForeColor = DarkText;
                return;
            }
            // Remaining neutral controls get DarkPanel when they are Panels and DarkBase
            // otherwise, Forms included.
            if (IsNeutralLightBack(c.BackColor)) c.BackColor = c is Form ? DarkBase : (c is Panel ? DarkPanel : DarkBase);
            if (IsNeutralDarkFore(c.ForeColor)) c.ForeColor = DarkText;
        }
    }
}
