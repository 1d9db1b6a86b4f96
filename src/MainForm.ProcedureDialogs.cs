/*
 * Builds the localized result texts, titles and modal dialogs that a guided procedure uses to get
 * operator input. The dialogs cover four cases: pick one answer from a list, send commands
 * repeatedly and then confirm or fail, edit ECU values in a grid, or type a free answer. Each
 * dialog method first calls PrepareGuidedProcedureDialog with the form, two labels, the continue
 * and cancel buttons and a size. It then places its own controls below the message label, wires
 * rules that enable its buttons, and reads the controls only after ShowDialog returns OK. Results
 * come back through out parameters, and the bool is false when the dialog is cancelled. The text
 * helpers pick a string by exact comparison with SelectedUiLanguage and fall back to English for
 * any other value.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Ports;
using System.Collections.Generic;
using System.IO.Compression;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns the text stored as the operator's final result when the Confirmed button closes
        /// the continuous command dialog. Callers get the string in the current UI language, not a
        /// fixed token. Japanese is matched through IsJapaneseLanguageName rather than by exact
        /// name, like the other helpers here.
        /// </summary>
        private string TextConfirmedCompleteCorrect()
        {
            string ui = SelectedUiLanguage();
            if (ui == "Dansk") return "BekrÃ¦ftet fuldfÃ¸rt og korrekt";
            if (ui == "Italiano") return "Confermato completato e corretto";
            if (ui == "Français") return "ConfirmÃ© terminÃ© et correct";
            if (ui == "Español") return "Confirmado completo y correcto";
            if (ui == "Deutsch") return "BestÃ¤tigt vollstÃ¤ndig und korrekt";
            if (IsJapaneseLanguageName(ui)) return "Ã¥Â®Å’Ã¤Âºâ€\u00A0Ã£Æ’Â»Ã¦Â\u00ADÂ£Ã¥Â¸Â¸Ã£â€šâ€™Ã§Â¢ÂºÃ¨ÂªÂ\u008D";
            return "Confirmed complete and correct";
        }

        /// <summary>
        /// Returns the final operator result text set by the Failed button of the continuous
        /// command dialog. It is chosen by language in the same way as the confirmed text.
        /// </summary>
        private string TextFailedOrNotCorrect()
        {
            string ui = SelectedUiLanguage();
            if (ui == "Dansk") return "Fejlet / ikke korrekt";
            if (ui == "Italiano") return "Fallito / non corretto";
            if (ui == "Français") return "Ãƒâ€°chec / incorrect";
            if (ui == "Español") return "Fallido / incorrecto";
            if (ui == "Deutsch") return "Fehlgeschlagen / nicht korrekt";
            if (IsJapaneseLanguageName(ui)) return "Ã¥Â¤Â±Ã¦â€¢â€”/Ã¦Â\u00ADÂ£Ã¥Â¸Â¸Ã£Â\u0081Â§Ã£Â\u0081ÂªÃ£Â\u0081â€ž";
            return "Failed / not correct";
        }

        /// <summary>
        /// Returns the localized notice that print results were sent. Any language not listed gets
        /// the English text.
        /// </summary>
        private string TextPrintResultsSent()
        {
            string ui = SelectedUiLanguage();
            if (ui == "Dansk") return "Print Results sendt.";
            if (ui == "Italiano") return "Stampa risultati inviata.";
            if (ui == "Français") return "Impression des rÃ©sultats envoyÃ©e.";
            if (ui == "Español") return "ImpresiÃƒÂ³n de resultados enviada.";
            if (ui == "Deutsch") return "Ergebnisdruck gesendet.";
            if (IsJapaneseLanguageName(ui)) return "Ã§ÂµÂ\u0090Ã¦Å¾Å“Ã£Â\u0081Â®Ã¥Â\u008DÂ°Ã¥Ë†Â·Ã£â€šâ€™Ã©â‚¬Â\u0081Ã¤Â¿Â¡Ã£Â\u0081â€”Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â‚¬â€š";
            return "Print Results sent.";
        }

        /// <summary>
        /// Returns the localized notice that printing results failed. It uses the same language
        /// selection and English fallback.
        /// </summary>
        private string TextPrintResultsFailed()
        {
            string ui = SelectedUiLanguage();
            if (ui == "Dansk") return "Print Results mislykkedes";
            if (ui == "Italiano") return "Stampa risultati non riuscita";
            if (ui == "Français") return "Ãƒâ€°chec impression rÃ©sultats";
            if (ui == "Español") return "Error al imprimir resultados";
            if (ui == "Deutsch") return "Ergebnisdruck fehlgeschlagen";
            if (IsJapaneseLanguageName(ui)) return "Ã§ÂµÂ\u0090Ã¦Å¾Å“Ã£Â\u0081Â®Ã¥Â\u008DÂ°Ã¥Ë†Â·Ã£Â\u0081Â«Ã¥Â¤Â±Ã¦â€¢â€”Ã£Â\u0081â€”Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸";
            return "Print Results failed";
        }



        /// <summary>
        /// Estimates how many display lines a message needs. Null or empty text counts as 1.
        /// Otherwise it counts the segments between Environment.NewLine breaks and adds len / 88
        /// extra lines per segment. Example: "abc", a newline, then a 200-character line gives 2
        /// segments plus 0 + 2 wrapped lines, which is 4. A segment of exactly 88 characters
        /// already adds one line.
        /// </summary>
        private static int CountTextLines(string message)
        {
            if (string.IsNullOrEmpty(message)) return 1;
            // Text broken only by a line ending other than Environment.NewLine stays one segment,
            // so its lines are counted through the 88-character wrap rule alone.
            int lines = message.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Length;
            int wrapped = 0;
            string[] split = message.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            for (int i = 0; i < split.Length; i++)
            {
                int len = split[i] == null ? 0 : split[i].Length;
                wrapped += Math.Max(0, len / 88);
            }
            return lines + wrapped;
        }

        /// <summary>
        /// Shows a list of answers and returns true when the dialog closes with OK. selectedChoice
        /// is the selected item's text, or empty when the list had no usable entries. Any other
        /// close returns false and leaves selectedChoice empty.
        /// </summary>
        private bool ShowChoiceContinueCancelDialog(string title, string message, List<string> choices, out string selectedChoice)
        {
            selectedChoice = string.Empty;
            using (Form dlg = new Form())
            using (Label headerLabel = new Label())
            using (Label messageLabel = new Label())
            using (Label answersLabel = new Label())
            using (ListBox choiceList = new ListBox())
            using (Button continueButton = new Button())
            using (Button cancelButton = new Button())
            {
                int choiceCount = choices == null ? 0 : choices.Count;
                // Gives the list 26 px per row for the choices plus one, at least 6 rows, and
                // clamps the height to 150..235. Example: 3 choices give 6 * 26 = 156. 10 choices
                // give 11 * 26 = 286, which is clamped to 235. The dialog is then max(590, 432 +
                // list height) tall: 590 for a 156 list and 667 for a 235 list.
                int listHeight = Math.Max(150, Math.Min(235, 26 * Math.Max(6, choiceCount + 1)));
                int dlgHeight = Math.Max(590, 432 + listHeight);
                PrepareGuidedProcedureDialog(dlg, title, headerLabel, messageLabel, continueButton, cancelButton, 720, dlgHeight);

                messageLabel.Text = message;
                // The message label takes what is left above the answers label and list. Example:
                // 590 - 156 - 210 = 224 px.
                messageLabel.Height = dlgHeight - listHeight - 210;

                answersLabel.Text = TextProcedureAvailableAnswersLabel();
                answersLabel.Left = 26;
                answersLabel.Top = messageLabel.Bottom + 12;
                answersLabel.Width = 668;
                answersLabel.Height = 20;
                answersLabel.Font = new Font(this.Font, FontStyle.Bold);

                choiceList.Left = 26;
                choiceList.Top = answersLabel.Bottom + 6;
                choiceList.Width = 668;
                choiceList.Height = listHeight;
                choiceList.IntegralHeight = false;
                choiceList.Font = GuidedBodyFont();

                if (choices != null)
                {
                    foreach (string choice in choices)
                    {
                        // Null and whitespace-only choices are skipped, so choiceCount used for
                        // the height can be larger than the number of rows shown.
                        if (!string.IsNullOrWhiteSpace(choice)) choiceList.Items.Add(choice);
                    }
                }
                // With answers present, continue stays disabled until a row is selected. With no
                // answers it is enabled at once, so the operator can continue and the method
                // returns true with an empty choice.
                if (choiceList.Items.Count > 0) continueButton.Text = "Send / Continue";
                continueButton.Enabled = choiceList.Items.Count == 0;

                // Clearing the selection disables continue again.
                choiceList.SelectedIndexChanged += delegate(object sender, EventArgs e)
                {
                    continueButton.Enabled = choiceList.SelectedItem != null;
                };

                dlg.Controls.Add(headerLabel);
                dlg.Controls.Add(messageLabel);
                dlg.Controls.Add(answersLabel);
                dlg.Controls.Add(choiceList);
                dlg.Controls.Add(continueButton);
                dlg.Controls.Add(cancelButton);

                DialogResult result = dlg.ShowDialog();
                if (result != DialogResult.OK) return false;
                if (choiceList.SelectedItem != null) selectedChoice = Convert.ToString(choiceList.SelectedItem);
                return true;
            }
        }

        /// <summary>
        /// Runs a dialog that stays open while the operator sends commands. Send calls onContinue
        /// with the selected choice and leaves the dialog open, so it can be used many times.
        /// Confirmed or Failed stores a final result text and closes with OK. Cancel closes with
        /// Cancel. The method returns true only for an OK close, and finalOperatorResult then holds
        /// the localized confirmed or failed text.
        /// </summary>
        private bool ShowContinuousCommandChoiceDialog(string title, string message, List<string> choices, Action<string> onContinue, out string finalOperatorResult)
        {
            finalOperatorResult = string.Empty;
            using (Form dlg = new Form())
            using (Label headerLabel = new Label())
            using (Label messageLabel = new Label())
            using (Label answersLabel = new Label())
            using (ListBox choiceList = new ListBox())
            using (Button continueButton = new Button())
            using (Button confirmedButton = new Button())
            using (Button failedButton = new Button())
            using (Button cancelButton = new Button())
            {
                // The click handlers write the final result into this local. An out parameter
                // cannot be captured by an anonymous method, so the value is copied to
                // finalOperatorResult after ShowDialog returns.
                string chosenFinal = string.Empty;
                int choiceCount = choices == null ? 0 : choices.Count;
                // Uses 27 px per row for the choices plus one, at least 6 rows, clamped to
                // 170..260. The dialog is max(640, 485 + list height) tall. Example: 20 choices
                // give 21 * 27 = 567, clamped to 260. The dialog is then 745 tall and the message
                // label 745 - 260 - 250 = 235.
                int listHeight = Math.Max(170, Math.Min(260, 27 * Math.Max(6, choiceCount + 1)));
                int dlgHeight = Math.Max(640, 485 + listHeight);
                PrepareGuidedProcedureDialog(dlg, title, headerLabel, messageLabel, continueButton, cancelButton, 760, dlgHeight);

                messageLabel.Text = message;
                messageLabel.Height = dlgHeight - listHeight - 250;

                answersLabel.Text = TextProcedureAvailableAnswersLabel();
                answersLabel.Left = 26;
                answersLabel.Top = messageLabel.Bottom + 12;
                answersLabel.Width = 708;
                answersLabel.Height = 20;
                answersLabel.Font = new Font(this.Font, FontStyle.Bold);

                choiceList.Left = 26;
                choiceList.Top = answersLabel.Bottom + 6;
                choiceList.Width = 708;
                choiceList.Height = listHeight;
                choiceList.IntegralHeight = false;
                choiceList.Font = GuidedBodyFont();

                if (choices != null)
                {
                    foreach (string choice in choices)
                    {
                        if (!string.IsNullOrWhiteSpace(choice)) choiceList.Items.Add(choice);
                    }
                }

                // The four bottom buttons share one row 52 px above the dialog's bottom edge, at
                // left positions 26, 210, 374 and 574.
                continueButton.Text = TextCommandSendButton();
                continueButton.Width = 150;
                continueButton.Left = 26;
                continueButton.Top = dlgHeight - 52;
                continueButton.Enabled = false;

                choiceList.SelectedIndexChanged += delegate(object sender, EventArgs e)
                {
                    continueButton.Enabled = choiceList.SelectedItem != null;
                };

                // DialogResult.None keeps a Send click from closing the dialog, so the operator
                // can send the next command.
                continueButton.DialogResult = DialogResult.None;
                continueButton.Click += delegate(object sender, EventArgs e)
                {
                    if (choiceList.SelectedItem == null) return;
                    string selectedChoice = Convert.ToString(choiceList.SelectedItem);
                    // An exception thrown by onContinue is logged rather than raised, so the
                    // dialog stays open and usable after a failed send.
                    try
                    {
                        if (onContinue != null) onContinue(selectedChoice);
                    }
                    catch (Exception ex)
                    {
                        AppendLog("Continuous procedure command error: " + ex.Message);
                    }
                };

                confirmedButton.Text = TextConfirmedButtonShort();
                confirmedButton.Width = 150;
                confirmedButton.Height = 34;
                confirmedButton.Left = 210;
                confirmedButton.Top = dlgHeight - 52;
                // The button itself returns None. The handler sets the final text before it closes
                // the dialog with OK, so the result is always recorded when the dialog closes this
                // way.
                confirmedButton.DialogResult = DialogResult.None;
                confirmedButton.Click += delegate(object sender, EventArgs e)
                {
                    chosenFinal = TextConfirmedCompleteCorrect();
                    AppendLog("Operator result selected: " + chosenFinal + " / " + title);
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };

                failedButton.Text = TextFailedButtonShort();
                failedButton.Width = 130;
                failedButton.Height = 34;
                failedButton.Left = 374;
                failedButton.Top = dlgHeight - 52;
                failedButton.DialogResult = DialogResult.None;
                failedButton.Click += delegate(object sender, EventArgs e)
                {
                    chosenFinal = TextFailedOrNotCorrect();
                    AppendLog("Operator result selected: " + chosenFinal + " / " + title);
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };

                cancelButton.Text = TextOperatorCancelProcedure();
                cancelButton.Width = 160;
                cancelButton.Left = 574;
                cancelButton.Top = dlgHeight - 52;
                cancelButton.DialogResult = DialogResult.Cancel;

                // Clears any accept button so that pressing Enter neither sends a command nor ends
                // the procedure. Escape still maps to the cancel button.
                dlg.AcceptButton = null;
                dlg.CancelButton = cancelButton;
                dlg.Controls.Add(headerLabel);
                dlg.Controls.Add(messageLabel);
                dlg.Controls.Add(answersLabel);
                dlg.Controls.Add(choiceList);
                dlg.Controls.Add(continueButton);
                dlg.Controls.Add(confirmedButton);
                dlg.Controls.Add(failedButton);
                dlg.Controls.Add(cancelButton);

                DialogResult result = dlg.ShowDialog();
                // After a cancel or a window close, chosenFinal is still empty and the method
                // returns false.
                finalOperatorResult = chosenFinal;
                return result == DialogResult.OK;
            }
        }



        /// <summary>
        /// Lets the operator edit the ECU values named by the prompt. There is one grid row per
        /// field, showing the field, its current value and an editable new value. On OK it returns
        /// fieldName as the edited field names joined with ", " and valueText as "field=value"
        /// pairs joined with "; ". It returns false on cancel or when every new value is blank.
        /// </summary>
        private bool ShowEcuPageEditValueDialog(string title, ProcedurePromptDef prompt, out string fieldName, out string valueText)
        {
            fieldName = string.Empty;
            valueText = string.Empty;
            List<string> ecuPageFields = AllEcuPageValuesFromPrompt(prompt);

            using (Form dlg = new Form())
            using (Label messageLabel = new Label())
            using (Label helpLabel = new Label())
            using (DataGridView editGrid = MakeGrid(new string[] { "ECU value / field", "Current ECU value", "New value to send" }))
            using (Button sendButton = new Button())
            using (Button cancelButton = new Button())
            {
                int dlgWidth = 880;
                int dlgHeight = 560;
                // messageLabel and helpLabel fill the two label slots that the other dialogs use
                // for header and message. Both are then given text here.
                PrepareGuidedProcedureDialog(dlg, title, messageLabel, helpLabel, sendButton, cancelButton, dlgWidth, dlgHeight);
                messageLabel.Text = title;
                helpLabel.Text =
                    "CHANGE / edit selected ECU setting" + Environment.NewLine +
                    "Edit one or more ECU values below. Current values are filled from live ECU data when available. Press Send Edit / Continue, then use SAVE to write the changes to the ECU.";
                helpLabel.Height = 56;

                editGrid.Dock = DockStyle.None;
                editGrid.Left = 26;
                editGrid.Top = helpLabel.Bottom + 14;
                editGrid.Width = dlgWidth - 52;
                // The grid stretches from just below the help label down to 84 px above the
                // bottom, which leaves room for the button row.
                editGrid.Height = dlgHeight - editGrid.Top - 84;
                editGrid.AllowUserToAddRows = false;
                editGrid.AllowUserToDeleteRows = false;
                editGrid.AllowUserToResizeColumns = true;
                editGrid.MultiSelect = false;
                editGrid.RowHeadersVisible = false;
                editGrid.ReadOnly = false;
                // Only the third column accepts input. The field name and current value columns
                // are for display only.
                editGrid.Columns[0].ReadOnly = true;
                editGrid.Columns[1].ReadOnly = true;
                editGrid.Columns[2].ReadOnly = false;
                editGrid.Columns[0].Width = 270;
                editGrid.Columns[1].Width = 250;
                editGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                editGrid.Font = GuidedBodyFont();
                editGrid.TabStop = true;
                editGrid.EditMode = DataGridViewEditMode.EditOnEnter;

                foreach (string field in ecuPageFields)
                {
                    string current = LookupCurrentEcuValueForDisplayField(field);
                    // The new-value cell starts as a copy of the current value. Every row that has
                    // a live value is therefore counted as edited on Send, even if the operator
                    // left it unchanged.
                    int rowIndex = editGrid.Rows.Add(field, !string.IsNullOrWhiteSpace(current) ? current : string.Empty, !string.IsNullOrWhiteSpace(current) ? current : string.Empty);
                    if (rowIndex >= 0 && rowIndex < editGrid.Rows.Count)
                        editGrid.Rows[rowIndex].Tag = field;
                }

                // Enables Send when at least one row has a nonblank new value after CleanText and
                // Trim. Example: rows with new values "" and " 5 " enable it.
                Action refreshSendEnabled = delegate()
                {
                    bool enabled = false;
                    foreach (DataGridViewRow row in editGrid.Rows)
                    {
                        if (row == null || row.IsNewRow) continue;
                        string newValue = CleanText(Convert.ToString(row.Cells[2].Value)).Trim();
                        if (!string.IsNullOrWhiteSpace(newValue)) { enabled = true; break; }
                    }
                    sendButton.Enabled = enabled;
                };

                editGrid.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs e) { refreshSendEnabled(); };
                // Commits the cell as soon as it becomes dirty. CellValueChanged then fires while
                // the operator is still editing, not only when the cell loses focus, so Send
                // updates at once.
                editGrid.CurrentCellDirtyStateChanged += delegate(object sender, EventArgs e)
                {
                    if (editGrid.IsCurrentCellDirty) editGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                };

                sendButton.Text = "Send Edit / Continue";
                sendButton.Width = 170;
                sendButton.Left = dlgWidth - 370;
                sendButton.Top = dlgHeight - 52;
                // This starting state is overwritten by the call to refreshSendEnabled just before
                // the dialog is shown.
                sendButton.Enabled = editGrid.Rows.Count > 0;
                sendButton.Click += delegate(object sender, EventArgs e)
                {
                    // Ends any open cell edit, so text still being typed is saved before the rows
                    // are read.
                    editGrid.EndEdit();
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };
                sendButton.DialogResult = DialogResult.None;

                cancelButton.Left = dlgWidth - 184;
                cancelButton.Width = 172;

                dlg.Controls.Add(messageLabel);
                dlg.Controls.Add(helpLabel);
                dlg.Controls.Add(editGrid);
                dlg.Controls.Add(sendButton);
                dlg.Controls.Add(cancelButton);
                dlg.AcceptButton = sendButton;
                dlg.CancelButton = cancelButton;

                refreshSendEnabled();
                DialogResult result = dlg.ShowDialog();
                if (result != DialogResult.OK) return false;

                // Example: field A shows current 10 and new 12, and field B has blank current and
                // new values. The result is fieldName "A" and valueText "A=12".
                List<string> editedPairs = new List<string>();
                List<string> editedFields = new List<string>();
                foreach (DataGridViewRow row in editGrid.Rows)
                {
                    if (row == null || row.IsNewRow) continue;
                    string field = CleanText(Convert.ToString(row.Cells[0].Value)).Trim();
                    string newValue = CleanText(Convert.ToString(row.Cells[2].Value)).Trim();
                    if (string.IsNullOrWhiteSpace(field) || string.IsNullOrWhiteSpace(newValue)) continue;
                    editedFields.Add(field);
                    editedPairs.Add(field + "=" + newValue);
                }

                // An OK close with no nonblank new values still counts as no edit, and the out
                // values stay empty.
                if (editedPairs.Count == 0) return false;
                fieldName = string.Join(", ", editedFields.ToArray());
                valueText = string.Join("; ", editedPairs.ToArray());
                return true;
            }
        }

        /// <summary>
        /// Asks for a free-text answer in a fixed 720 x 470 dialog. Continue is enabled only while
        /// the box holds non-whitespace text. answerText is set only on an OK close.
        /// </summary>
        private bool ShowAnswerContinueCancelDialog(string title, string message, string hintText, out string answerText)
        {
            answerText = string.Empty;
            using (Form dlg = new Form())
            using (Label headerLabel = new Label())
            using (Label messageLabel = new Label())
            using (Label hintLabel = new Label())
            using (TextBox answerBox = new TextBox())
            using (Button continueButton = new Button())
            using (Button cancelButton = new Button())
            {
                PrepareGuidedProcedureDialog(dlg, title, headerLabel, messageLabel, continueButton, cancelButton, 720, 470);
                messageLabel.Text = message;
                messageLabel.Height = 250;

                // A blank hint falls back to the generic sample-answer label.
                hintLabel.Text = !string.IsNullOrWhiteSpace(hintText) ? hintText : TextProcedureAnswerSampleLabel();
                hintLabel.Left = 26;
                hintLabel.Top = messageLabel.Bottom + 14;
                hintLabel.Width = 668;
                hintLabel.Height = 24;
                hintLabel.Font = new Font(this.Font, FontStyle.Bold);

                answerBox.Left = 26;
                answerBox.Top = hintLabel.Bottom + 7;
                answerBox.Width = 668;
                answerBox.Font = GuidedBodyFont();
                continueButton.Enabled = false;
                answerBox.TextChanged += delegate(object sender, EventArgs e)
                {
                    continueButton.Enabled = !string.IsNullOrWhiteSpace(answerBox.Text);
                };

                dlg.Controls.Add(headerLabel);
                dlg.Controls.Add(messageLabel);
                dlg.Controls.Add(hintLabel);
                dlg.Controls.Add(answerBox);
                dlg.Controls.Add(continueButton);
                dlg.Controls.Add(cancelButton);

                DialogResult result = dlg.ShowDialog();
                if (result != DialogResult.OK) return false;
                // The returned answer is cleaned and trimmed. Surrounding spaces typed by the
                // operator are not kept.
                answerText = CleanText(answerBox.Text).Trim();
                return true;
            }
        }

        /// <summary>
        /// Returns the short localized title for the programming/coding function type.
        /// </summary>
        private string TextProgrammingCodingTitle()
        {
            string ui = SelectedUiLanguage();
            if (ui == "Dansk") return "Programmering/Kodning";
            if (ui == "Italiano") return "Programmazione/Codifica";
            if (ui == "Français") return "Programmation/Codage";
            if (ui == "Español") return "ProgramaciÃƒÂ³n/CodificaciÃƒÂ³n";
            if (ui == "Deutsch") return "Programmierung/Codierung";
            if (IsJapaneseLanguageName(ui)) return "Ã£Æ’â€”Ã£Æ’Â\u00ADÃ£â€šÂ°Ã£Æ’Â©Ã£Æ’Å¸Ã£Æ’Â³Ã£â€šÂ°/Ã£â€šÂ³Ã£Æ’Â¼Ã£Æ’â€¡Ã£â€šÂ£Ã£Æ’Â³Ã£â€šÂ°";
            return "Programming/Coding";
        }

        /// <summary>
        /// Returns the localized title for a programming/coding procedure.
        /// </summary>
        private string TextProgrammingCodingFunctionTitle()
        {
            string ui = SelectedUiLanguage();
            if (ui == "Dansk") return "Programmerings-/kodningsprocedure";
            if (ui == "Italiano") return "Procedura di programmazione/codifica";
            if (ui == "Français") return "ProcÃ©dure de programmation/codage";
            if (ui == "Español") return "Procedimiento de programaciÃƒÂ³n/codificaciÃƒÂ³n";
            if (ui == "Deutsch") return "Programmierungs-/Codierungsprozedur";
            if (IsJapaneseLanguageName(ui)) return "Ã£Æ’â€”Ã£Æ’Â\u00ADÃ£â€šÂ°Ã£Æ’Â©Ã£Æ’Å¸Ã£Æ’Â³Ã£â€šÂ°/Ã£â€šÂ³Ã£Æ’Â¼Ã£Æ’â€¡Ã£â€šÂ£Ã£Æ’Â³Ã£â€šÂ°Ã¦â€°â€¹Ã©Â\u00A0â€\u00A0";
            return "Programming/Coding procedure";
        }

        /// <summary>
        /// The programming/coding flag takes priority over Cycle. Otherwise a Cycle plan gets the
        /// cycles title, and a plan that is neither, or a null plan, gets the actuators title.
        /// </summary>
        private string TextFunctionTypeTitle(SafeFunctionPlan plan)
        {
            if (plan != null && plan.ProgrammingCodingProcedure) return TextProgrammingCodingTitle();
            return plan != null && plan.Cycle ? TextCyclesTitle() : TextActuatorsTitle();
        }

        /// <summary>
        /// Uses the same order as the type title: programming/coding first, then cycle, then
        /// actuator. A null plan gets the actuator text.
        /// </summary>
        private string TextFunctionActionTitle(SafeFunctionPlan plan)
        {
            if (plan != null && plan.ProgrammingCodingProcedure) return TextProgrammingCodingFunctionTitle();
            return plan != null && plan.Cycle ? TextCycleFunctionTitle() : TextActuatorFunctionTitle();
        }

        /// <summary>
        /// Only programming/coding plans get their own prompt titles here. Every other plan,
        /// including a null plan, is passed to the bool overload as plan.Cycle, or false when plan
        /// is null.
        /// </summary>
        private string TextProcedurePromptTitle(SafeFunctionPlan plan)
        {
            if (plan != null && plan.ProgrammingCodingProcedure)
            {
                string ui = SelectedUiLanguage();
                if (ui == "Dansk") return "Guidet procedure - Programmering/Kodning";
                if (ui == "Italiano") return "Procedura guidata - Programmazione/Codifica";
                if (ui == "Français") return "ProcÃ©dure guidÃ©e - Programmation/Codage";
                if (ui == "Español") return "Procedimiento guiado - ProgramaciÃƒÂ³n/CodificaciÃƒÂ³n";
                if (ui == "Deutsch") return "GefÃ¼hrte Prozedur - Programmierung/Codierung";
                if (IsJapaneseLanguageName(ui)) return "Ã£â€šÂ¬Ã£â€šÂ¤Ã£Æ’â€°Ã¦â€°â€¹Ã©Â\u00A0â€\u00A0 - Ã£Æ’â€”Ã£Æ’Â\u00ADÃ£â€šÂ°Ã£Æ’Â©Ã£Æ’Å¸Ã£Æ’Â³Ã£â€šÂ°/Ã£â€šÂ³Ã£Æ’Â¼Ã£Æ’â€¡Ã£â€šÂ£Ã£Æ’Â³Ã£â€šÂ°";
                return "Guided Procedure - Programming/Coding";
            }
            return TextProcedurePromptTitle(plan != null && plan.Cycle);
        }
    }
}
