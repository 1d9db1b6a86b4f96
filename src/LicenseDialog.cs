/*
 * Shows one licence check result: a coloured headline, a read-only box listing errors and checked
 * files, and this machine's HWID with a copy button. Importing copies a chosen file into the
 * current brand's settings folder, renaming it when needed so the licence scan will pick it up. It
 * then reruns the check, either the all-brand aggregate or the current brand, and shows the new
 * result in the same controls. Close carries DialogResult.OK and is the accept button, so Enter
 * closes the dialog.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace JallaLix
{
    /// <summary>
    /// Shows the outcome of a licence check (message, errors, checked files) and this machine's
    /// HWID; a licence file can be imported into the brand settings folder and checked again.
    /// </summary>
    internal sealed class LicenseDialog : Form
    {
        /// <summary>
        /// Kept as fields because ShowResult rewrites both after an import, not only in the
        /// constructor.
        /// </summary>
        private readonly Label _messageLabel;
        private readonly TextBox _detailsBox;

        public LicenseDialog(LicenseCheckResult result)
        {
            Text = "License - " + BrandContext.ProductTitle;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(640, 420);
            MinimizeBox = false;
            MaximizeBox = false;

            // Four rows: the message sizes to its text, the details box takes all remaining
            // height, and the HWID row and button row size to their content.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 1, RowCount = 4 };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // A maximum width of 600 with height 0 makes long messages wrap and grow downward
            // instead of widening the window.
            _messageLabel = new Label { AutoSize = true, MaximumSize = new Size(600, 0), Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, 8) };
            _detailsBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };

            FlowLayoutPanel hwidRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
            // The HWID is read once when the dialog is built, from the value LicenseManager caches
            // per process.
            TextBox hwidBox = new TextBox { ReadOnly = true, Width = 260, Text = LicenseManager.CurrentHwid() };
            Button copy = new Button { Text = "Copy HWID", AutoSize = true };
            copy.Click += delegate
            {
                // A clipboard failure is swallowed, so Copy HWID simply does nothing in that case.
                try { Clipboard.SetText(hwidBox.Text); } catch { }
            };
            hwidRow.Controls.Add(new Label { Text = "HWID:", AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
            hwidRow.Controls.Add(hwidBox);
            hwidRow.Controls.Add(copy);

            // Right-to-left flow places the first added button, Close, at the right edge with
            // Import to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            Button close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.OK };
            Button import = new Button { Text = "Import license file...", AutoSize = true };
            import.Click += delegate { ImportLicenseFile(); };
            buttons.Controls.Add(close);
            buttons.Controls.Add(import);
            AcceptButton = close;

            root.Controls.Add(_messageLabel, 0, 0);
            root.Controls.Add(_detailsBox, 0, 1);
            root.Controls.Add(hwidRow, 0, 2);
            root.Controls.Add(buttons, 0, 3);
            Controls.Add(root);
            ShowResult(result);
        }

        private void ShowResult(LicenseCheckResult result)
        {
            // A null result gives an empty red headline and leaves the details box as it was.
            _messageLabel.Text = result == null ? string.Empty : result.Message ?? string.Empty;
            _messageLabel.ForeColor = result != null && result.Ok ? Color.DarkGreen : Color.DarkRed;
            if (result == null) return;
            // The details text is rebuilt whole, so a re-check after import replaces the earlier
            // lists rather than adding to them.
            _detailsBox.Text = "Errors:\r\n" + string.Join("\r\n", result.Errors.ToArray()) +
                "\r\n\r\nChecked files:\r\n" + string.Join("\r\n", result.CheckedFiles.ToArray());
        }

        private void ImportLicenseFile()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Title = "Import license file", Filter = "License files (*.lic;*.json)|*.lic;*.json|All files (*.*)|*.*" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The check only reads *.lic and license*.json. Example: "customer.json" is
                    // saved as "license-customer.json", while "key.lic" and "License2.json" keep
                    // their names.
                    string name = Path.GetFileName(dialog.FileName);
                    // Only *.lic and license*.json are read by the check.
                    if (!name.EndsWith(".lic", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("license", StringComparison.OrdinalIgnoreCase))
                        name = "license-" + name;
                    // The file always goes to the current brand's settings folder, and overwrite
                    // is on, so re-importing the same name replaces the earlier copy.
                    File.Copy(dialog.FileName, Path.Combine(BrandContext.BrandSettingsDir(BrandContext.Current.Key), name), true);
                    // In ALL mode without a runtime brand the all-brand aggregate is shown,
                    // because the single-brand check covers only the current brand.
                    ShowResult(BrandContext.AllModeWithoutRuntimeBrand ? LicenseManager.CheckAllBrandsAggregate() : LicenseManager.CheckAll());
                }
                catch (Exception ex)
                {
                    // Copy or check errors appear in a message box. The dialog stays open with its
                    // previous result.
                    MessageBox.Show(this, ex.Message, "Import license file", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
