/*
 * Drives the Window calibration step of a body computer coding procedure through its ECU page
 * menu, using a hand-run operator timer in place of the harness's own answerer, then checks the
 * dialogs, the log lines and the recorded operator selections. Every 50 ms the timer acts on each
 * modal form. It selects the list entry that starts with the head of the picks queue and writes 12
 * into the first grid row's third cell. It then calls the harness's private AnswerDialogs by
 * reflection, so the queued Answers captions are pressed in the same tick. A pick is dequeued only
 * after a list was found and set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace JallaLix.Tests
{
    /// <summary>The ECU page menu (CHANGE / SAVE / EXIT) of the Body Computer Demo's Window calibration step.</summary>
    [Collection("MainForm")]
    public class EcuPageMenuTests
    {
        /// <summary>
        /// Instance and non-public flags, used to reach the harness's private AnswerDialogs method.
        /// </summary>
        private static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        [Fact]
        public void EcuPageMenuChangesAValueSavesWithTheEcuConfirmationAndExits()
        {
            using (App app = new App(licensed: true))
            {
                // The operator picks the next menu entry or types the new value, then the harness
                // presses the queued button, in the same tick (the harness's own timer is stopped).
                Queue<string> picks = new Queue<string>(new[] { "CHANGE", "SAVE", "Are you sure", "EXIT" });
                // Stops the harness timer so that dialogs are answered only from op's tick, after
                // the list choice and grid value are in place; otherwise a button could be pressed
                // before the operator had acted.
                app.Answering = false;
                Timer op = new Timer { Interval = 50 };
                op.Tick += delegate
                {
                    bool picked = false;
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        foreach (ListBox list in App.AllControls(f).OfType<ListBox>().Where(l => picks.Count > 0))
                        {
                            // FindIndex gives -1 when no entry starts with the pick, and setting
                            // SelectedIndex to -1 clears the selection rather than throwing.
                            list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(i => i.StartsWith(picks.Peek(), StringComparison.OrdinalIgnoreCase));
                            picked = true;
                        }
                        foreach (DataGridView grid in App.AllControls(f).OfType<DataGridView>())
                            grid.Rows[0].Cells[2].Value = "12";
                    }
                    typeof(App).GetMethod("AnswerDialogs", Private).Invoke(app, null);
                    if (picked) picks.Dequeue();
                };
                op.Start();
                try
                {
                    // Connect and the clicks below open modal dialogs, so op's ticks fire inside
                    // those dialogs' message loops while these calls are blocked.
                    app.Connect("Demo GT", "Body Computer Demo");
                    app.Click("_viewProgrammingButton");
                    DataGridView grid = app.Get<DataGridView>("_programmingGrid");
                    // AnswerDialogs takes one caption per dialog, in the order the dialogs open;
                    // once the queue runs dry, any further dialog is closed with Cancel.
                    foreach (string caption in new[] { "Continue", "Continue", "Send", "Send Edit", "Send", "Continue", "Send", "Send", "OK" })
                        app.Answers.Enqueue(caption);
                    App.ClickCell(grid, App.Column(grid, 0).IndexOf("Window calibration"), 0);
                }
                finally
                {
                    // Stopped in finally so that the timer does not keep acting on forms after a
                    // failing click.
                    op.Stop();
                }

                // Indexes count the dialogs in the order AnswerDialogs recorded them.
                Assert.Contains("Step 2 of 3 configuration", app.Dialogs[2]);
                Assert.Contains("CHANGE / edit selected ECU setting", app.Dialogs[3]);
                Assert.Contains("Command: SAVE", app.Dialogs[5]);
                Assert.Contains("Simulation completed", app.Dialogs.Last());
                // Log lines may be wrapped, so white space is removed from both the log and the
                // expected lines before comparing.
                string log = Regex.Replace(app.Log, @"\s+", string.Empty);
                foreach (string line in new[]
                {
                    "Simulation procedure selection sent (ecu-page-change): Window calibration setting=12",
                    "Simulation procedure selection sent (save-confirmation): Are you sure you want to save?",
                    "Procedure command selected: Window calibration / EXIT",
                    "Procedure ECU menu accepted 2/3: Window calibration setting",
                    "CAPTURE FUNCTION_TYPE=programming/coding NAME=Window calibration"
                })
                    Assert.Contains(Regex.Replace(line, @"\s+", string.Empty), log);
                // EXIT leaves the page: the step after it is not shown.
                Assert.DoesNotContain("Procedurepopup3/3", log);

                // Reads the form's private report event list by reflection, then each event's
                // public Details field.
                List<string> selections = app.Get<IList>("_executedReportEvents").Cast<object>()
                    .Select(e => (string)e.GetType().GetField("Details").GetValue(e)).ToList();
                Assert.Equal(new[]
                {
                    "Operator selection: Window calibration setting (Window calibration setting=12)",
                    "Operator selection: SAVE",
                    "Operator selection: Are you sure you want to save?",
                    "Operator selection: EXIT"
                }, selections.Where(d => d.StartsWith("Operator selection")));
            }
        }
    }
}
