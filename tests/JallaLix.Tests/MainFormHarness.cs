/*
 * Test harness that starts the main form in a throwaway settings folder and answers its modal
 * dialogs from a queue. The constructor saves and redirects XDG_CONFIG_HOME, sets or clears the
 * test licence, and starts a 50 ms timer. Each tick calls AnswerDialogs, which records every open
 * modal dialog other than the main form, lets Operator act on it, and presses the button matching
 * the next queued caption. Get and Call reach the form's private members by reflection, and each
 * interaction pumps the message loop so handlers run before the test goes on. Dispose stops the
 * timer, closes the form, and restores the licence and environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace JallaLix.Tests
{
    /// <summary>
    /// Tests in this collection run one at a time, since they share the open forms collection and
    /// static state.
    /// </summary>
    [CollectionDefinition("MainForm", DisableParallelization = true)]
    public class MainFormCollection
    {
    }

    /// <summary>
    /// One program run for a test: a fresh settings folder (XDG_CONFIG_HOME), the MainForm created
    /// as Main creates it, and modal dialogs answered by the test's script.
    /// </summary>
    internal sealed class App : IDisposable
    {
        private static readonly BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly string _savedConfigHome;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, also inside a modal dialog's message loop,
        /// so dialogs get answered while a click is still blocked in that dialog.
        /// </summary>
        private readonly Timer _answerTimer = new Timer();

        internal string ConfigHome { get; private set; }
        internal MainForm Form { get; private set; }
        /// <summary>Button captions to press, in order, in the modal dialogs that open.</summary>
        internal Queue<string> Answers { get; } = new Queue<string>();
        /// <summary>Title and text of every modal dialog that opened.</summary>
        internal List<string> Dialogs { get; } = new List<string>();
        /// <summary>The test's operator: acts on each modal dialog (picks an entry, types a value) before it is answered.</summary>
        internal Action<Form> Operator { get; set; }
        /// <summary>False while the test answers the dialogs itself.</summary>
        internal bool Answering { set { _answerTimer.Enabled = value; } }

        internal App(bool licensed = false)
        {
            _savedConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            ConfigHome = Path.Combine(Path.GetTempPath(), "jallalix-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigHome);
            // Set before the form is created, so that settings paths taken from this variable fall
            // inside the new folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            LicenseManager.SetLicensedStateForTests(licensed ? new LicenseInfo { customer = "Test", licenseId = "T-1", features = new[] { "PRO" } } : null);
            _answerTimer.Interval = 50;
            _answerTimer.Tick += delegate { AnswerDialogs(); };
            _answerTimer.Start();
            Start();
        }

        /// <summary>Creates the form again, as a new start of the program does.</summary>
        internal void Start()
        {
            // A restart closes and disposes the previous form before creating the next one.
            if (Form != null)
            {
                Form.Close();
                Form.Dispose();
            }
            Form = new MainForm();
            Form.Show();
            Pump();
        }

        /// <summary>
        /// Handles pending messages for a fixed number of DoEvents passes without waiting, so work
        /// posted by one pass can run in a later pass.
        /// </summary>
        internal static void Pump(int rounds = 5)
        {
            for (int i = 0; i < rounds; i++)
            {
                Application.DoEvents();
            }
        }

        internal T Get<T>(string member)
        {
            // Walks up the base types, since reflection on a derived type does not return private
            // members declared on its base classes.
            for (Type t = typeof(MainForm); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(member, All);
                if (f != null) return (T)f.GetValue(Form);
                PropertyInfo p = t.GetProperty(member, All);
                if (p != null) return (T)p.GetValue(Form, null);
            }
            throw new MissingMemberException(member);
        }

        internal object Call(string method, params object[] args)
        {
            // Takes the first method whose name and parameter count match, so overloads with the
            // same count are not told apart.
            MethodInfo m = typeof(MainForm).GetMethods(All).First(x => x.Name == method && x.GetParameters().Length == args.Length);
            try
            {
                return m.Invoke(m.IsStatic ? null : Form, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the invoked method's own exception instead of the reflection wrapper,
                // so tests can assert on its type.
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Pumps first so that handlers which write to the log have run.
        /// </summary>
        internal string Log { get { Pump(); return Get<TextBox>("_rawLog").Text; } }

        internal void Click(string buttonField)
        {
            Get<Button>(buttonField).PerformClick();
            Pump();
        }

        /// <summary>Selects the first item of a combo box whose text contains the given text.</summary>
        internal void Choose(string comboField, string text)
        {
            ComboBox combo = Get<ComboBox>(comboField);
            for (int i = 0; i < combo.Items.Count; i++)
            {
                // Compares against both the item's string form and its display text,
                // case-insensitively.
                if (Convert.ToString(combo.Items[i]).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                    || Convert.ToString(combo.GetItemText(combo.Items[i])).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    combo.SelectedIndex = i;
                    Pump();
                    return;
                }
            }
            // Lists every item's display text so that a failing test shows what was available.
            throw new ArgumentException(text + " is not in " + comboField + ": " + string.Join(" | ", combo.Items.Cast<object>().Select(o => combo.GetItemText(o))));
        }

        /// <summary>Picks model and ECU, then presses Connect ECU.</summary>
        internal void Connect(string model = "Demo GT", string ecu = "Engine Demo")
        {
            Choose("_modelCombo", model);
            Choose("_ecuCombo", ecu);
            Click("_connectEcuButton");
        }

        internal static List<string> Column(DataGridView grid, int column)
        {
            // Skips the grid's new-row placeholder; null cell values become empty strings.
            return grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => Convert.ToString(r.Cells[column].Value)).ToList();
        }

        internal static void ClickCell(DataGridView grid, int row, int column)
        {
            // Sets the current cell, then raises CellClick and CellContentClick through their
            // protected On methods, as a mouse click on that cell would.
            grid.CurrentCell = grid.Rows[row].Cells[column];
            MethodInfo onClick = typeof(DataGridView).GetMethod("OnCellClick", All);
            onClick.Invoke(grid, new object[] { new DataGridViewCellEventArgs(column, row) });
            MethodInfo onContent = typeof(DataGridView).GetMethod("OnCellContentClick", All);
            onContent.Invoke(grid, new object[] { new DataGridViewCellEventArgs(column, row) });
            Pump();
        }

        private void AnswerDialogs()
        {
            // Copies the open forms first, since pressing a button closes forms and changes the
            // collection during the loop.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f == Form || !f.Visible || !f.Modal) continue;
                Operator?.Invoke(f);
                // The recorded text is the title followed by each non-button control's text on its
                // own line.
                Dialogs.Add(f.Text + "\n" + string.Join("\n", AllControls(f).Where(c => !(c is Button)).Select(c => c.Text)));
                List<Button> buttons = AllControls(f).OfType<Button>().Where(b => b.Visible && b.Enabled).ToList();
                // One caption is used up per dialog, even when no button matches it.
                string wanted = Answers.Count > 0 ? Answers.Dequeue() : null;
                Button press = wanted == null ? null : buttons.FirstOrDefault(b => b.Text.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0);
                // When no button is pressed, the dialog closes with OK if a caption was queued but
                // matched nothing, or with Cancel if the queue was empty.
                if (press != null) press.PerformClick();
                else { f.DialogResult = wanted == null ? DialogResult.Cancel : DialogResult.OK; f.Close(); }
            }
        }

        /// <summary>
        /// Yields depth-first, each parent before its children.
        /// </summary>
        internal static IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in AllControls(c)) yield return d;
            }
        }

        public void Dispose()
        {
            _answerTimer.Stop();
            if (Form != null)
            {
                Form.Close();
                Form.Dispose();
            }
            LicenseManager.SetLicensedStateForTests(null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfigHome);
            // An IOException while deleting, such as a file still in use, leaves the folder behind
            // instead of failing the test.
            try { Directory.Delete(ConfigHome, true); } catch (IOException) { }
        }
    }
}
