/*
 * Checks that reading faults and then opening the Fault Finding window imports the matching cycle
 * and runs it to completion. Operate replaces the harness answerer with two timers. The driver
 * waits for the modal window that has an Import Actions button, selects the fifth step, imports,
 * passes the action grid to the callback and clicks Run on its first row. The answerer runs only
 * during that Run click, recording and answering each dialog of the run with the given captions in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace JallaLix.Tests
{
    /// <summary>Fault Finding: Import Actions lists the actions matching the fault and Run runs one.</summary>
    [Collection("MainForm")]
    public class FaultFindingActionsTests
    {
        [Fact]
        public void ImportedCycleRunsFromTheFaultFindingWindow()
        {
            using (App app = new App(licensed: true))
            {
                app.Connect("Demo GT", "Engine Demo");
                app.Click("_readFaultsButton");
                List<string> imported = null;
                // The callback stores the imported names from the action grid's second column; the
                // using block disposes the driver after the help click returns.
                using (Timer op = Operate(app, grid => imported = App.Column(grid, 1), "Continue", "Continue", "Continue", "OK"))
                {
                    app.Click("_openHelpButton");
                }

                Assert.Equal(new[] { "Idle speed test" }, imported);
                Assert.Contains("Continue with this routine?", app.Dialogs[0]);
                Assert.Contains("Step 1 of 2 instruction\n\nStart the engine and let it idle. Continue?", app.Dialogs[1]);
                Assert.Contains("Result: Simulation completed", app.Dialogs.Last());
                string log = app.Log;
                Assert.Contains("Fault Finding matched cycle: Idle speed test", log);
                Assert.Contains("Fault Finding run: Idle speed test", log);
                Assert.Contains("CAPTURE FUNCTION_TYPE=cycle NAME=Idle speed test", log);
            }
        }

        /// <summary>
        /// Stands in for the operator (the harness's timer is stopped): in the Fault Finding window it
        /// selects step 5 and presses Import Actions, hands the list to seen and clicks Run on the first imported row,
        /// answers the run's own dialogs with the captions, then closes the window.
        /// </summary>
        private static Timer Operate(App app, Action<DataGridView> seen, params string[] captions)
        {
            // Turns off the harness answerer so that it acts on neither the Fault Finding window
            // nor the run's dialogs.
            app.Answering = false;
            Queue<string> answers = new Queue<string>(captions);
            Timer driver = new Timer { Interval = 50 };
            Timer answerer = new Timer { Interval = 50 };
            driver.Tick += delegate
            {
                Form ff = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && App.AllControls(f).Any(c => c is Button && c.Text == "Import Actions"));
                if (ff == null) return;
                // Stopped at once so that later ticks, which keep firing inside the modal loops
                // started below, do not enter this handler again.
                driver.Stop();
                DataGridView steps = App.AllControls(ff).OfType<DataGridView>().First();
                steps.CurrentCell = steps.Rows[4].Cells[1];
                App.AllControls(ff).OfType<Button>().First(b => b.Text == "Import Actions").PerformClick();
                // The action grid is the one whose first row has a Tag and the Run caption in its
                // fourth column, which tells it apart from the steps grid.
                DataGridView grid = App.AllControls(ff).OfType<DataGridView>().First(g => g.Rows.Count > 0 && g.Rows[0].Tag != null && Convert.ToString(g.Rows[0].Cells[3].Value) == "Run");
                seen(grid);
                // The answerer is started just before Run is clicked; the click stays blocked in
                // the run's modal dialogs, whose message loops let the answerer's ticks fire.
                answerer.Start();
                App.ClickCell(grid, 0, 3);
                answerer.Stop();
                ff.Close();
            };
            answerer.Tick += delegate
            {
                Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible);
                // Skips the Fault Finding window itself, which is still modal and visible while
                // the run's dialogs are open.
                if (f == null || App.AllControls(f).Any(c => c.Text == "Import Actions")) return;
                // Lists that have entries but no selection get their first entry, so a dialog that
                // needs a choice can be accepted.
                foreach (ListBox list in App.AllControls(f).OfType<ListBox>().Where(l => l.SelectedIndex < 0 && l.Items.Count > 0)) list.SelectedIndex = 0;
                app.Dialogs.Add(f.Text + "\n" + string.Join("\n", App.AllControls(f).Where(c => !(c is Button)).Select(c => c.Text)));
                string wanted = answers.Count > 0 ? answers.Dequeue() : null;
                // Matches the caption as a case-insensitive substring; when the queue is empty or
                // no button matches, the dialog is closed instead.
                Button press = wanted == null ? null : App.AllControls(f).OfType<Button>().FirstOrDefault(b => b.Visible && b.Enabled && b.Text.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0);
                if (press != null) press.PerformClick();
                else f.Close();
            };
            driver.Start();
            return driver;
        }
    }
}
