/*
 * Exercises guided procedures and coding functions on the main form: walking a procedure to its
 * end and finishing it, cancelling one, writing a backup file and restoring it, a second brand's
 * catalogue rows, and the gates shown without a licence. Each test opens its own App, which gives
 * it a fresh settings folder, and queues button captions in Answers before the click that opens
 * the dialogs. The helpers build the per-brand backups path under that folder, open a procedure by
 * its name in the first grid column, and click a coding row the same way.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JallaLix.Tests
{
    [Collection("MainForm")]
    public class GuidedProcedureTests
    {
        /// <summary>
        /// Only builds the per-brand backups path under the test's settings folder; whether it
        /// exists is left to the caller.
        /// </summary>
        private static string Backups(App app, string brand)
        {
            return Path.Combine(app.ConfigHome, "SelsaNex", brand, "Backups");
        }

        /// <summary>Long log lines are wrapped, so text is compared without white space.</summary>
        private static void AssertLogged(App app, string text)
        {
            Func<string, string> bare = t => System.Text.RegularExpressions.Regex.Replace(t, @"\s+", string.Empty);
            Assert.Contains(bare(text), bare(app.Log));
        }

        /// <summary>
        /// Connects the default demo vehicle, opens the procedure view and clicks the named row; an
        /// absent name gives index -1, which makes ClickCell throw on the row lookup.
        /// </summary>
        private static DataGridView OpenProcedure(App app, string name)
        {
            app.Connect("Demo GT", "Engine Demo");
            app.Click("_viewProcedureButton");
            DataGridView grid = app.Get<DataGridView>("_procedureGrid");
            App.ClickCell(grid, App.Column(grid, 0).IndexOf(name), 0);
            return app.Get<DataGridView>("_procedureStepsGrid");
        }

        private static void ClickCodingRow(App app, string name)
        {
            DataGridView grid = app.Get<DataGridView>("_programmingGrid");
            App.ClickCell(grid, App.Column(grid, 0).IndexOf(name), 0);
        }

        [Fact]
        public void GuidedProcedureWalksNextRunStepAndFinishInSimulation()
        {
            using (App app = new App(licensed: true))
            {
                DataGridView steps = OpenProcedure(app, "Battery replacement / reset guide");
                Assert.Equal("Selected procedure: Battery replacement / reset guide", app.Get<Label>("_procedureGuideTitleLabel").Text);
                // The battery guide has six steps, and Back starts disabled on the first one.
                Assert.Equal(6, steps.Rows.Count);
                Assert.False(app.Get<Button>("_procedureBackButton").Enabled);

                // Each pass answers the step's confirmation with Continue, runs the step and moves
                // on; after six passes every step has been run once.
                for (int i = 0; i < 6; i++)
                {
                    app.Answers.Enqueue("Continue");
                    // The queue order has to match the dialog order: Save follows Continue only
                    // for step 4.
                    if (i == 3) app.Answers.Enqueue("Save");   // step 4 creates the backup
                    app.Click("_procedureRunStepButton");
                    app.Click("_procedureNextButton");
                }

                Assert.All(App.Column(steps, 0), c => Assert.EndsWith("\u2713", c));
                Assert.Contains("Stable workshop power supply is required", app.Dialogs[0]);
                Assert.Contains("Step 4 of 6: Create/read backup", app.Dialogs[3]);
                Assert.Contains("Simulation Procedure command", app.Log);
                // Single requires exactly one backup file, the one written by step 4's Save.
                string backup = Directory.GetFiles(Backups(app, "priroza"), "*.kdsdx").Single();
                Assert.Equal("Priroza SDx Backup", File.ReadLines(backup).First());
                // Run Step is expected to be disabled once the walk has moved past the last step.
                Assert.False(app.Get<Button>("_procedureRunStepButton").Enabled);

                app.Click("_procedureFinishButton");

                Assert.Contains("Live guided procedure finished: Battery replacement / reset guide (6/6 step(s) completed).", app.Log);
                // Finishing clears every check mark and disables Finish, so the procedure starts
                // over.
                Assert.DoesNotContain(App.Column(steps, 0), c => c.EndsWith("\u2713"));
                Assert.False(app.Get<Button>("_procedureFinishButton").Enabled);
            }
        }

        [Fact]
        public void CancelResetsTheProcedureAndAStepCancelledInItsDialogIsNotDone()
        {
            using (App app = new App(licensed: true))
            {
                DataGridView steps = OpenProcedure(app, "Service interval reset");
                app.Answers.Enqueue("Continue");
                app.Click("_procedureRunStepButton");
                app.Click("_procedureNextButton");
                // With Answers empty, AnswerDialogs closes the step dialog with Cancel, and step 2
                // must stay unmarked.
                app.Click("_procedureRunStepButton");   // no answer: the step dialog is cancelled
                Assert.Equal(new[] { "1 \u2713", "2" }, App.Column(steps, 0).Take(2));
                Assert.True(app.Get<Button>("_procedureBackButton").Enabled);

                app.Click("_procedureCancelButton");

                // Only the prefix up to the completed count is compared, so the procedure's step
                // total is not fixed here.
                Assert.Contains("Live guided procedure cancelled: Service interval reset (1/", app.Log);
                Assert.DoesNotContain(App.Column(steps, 0), c => c.EndsWith("\u2713"));
                Assert.False(app.Get<Button>("_procedureBackButton").Enabled);
                Assert.True(app.Get<Button>("_procedureNextButton").Enabled);
            }
        }

        [Fact]
        public void CodingAssistantBackupWritesTheKdsdxFileAndRestoreSelectsIt()
        {
            using (App app = new App(licensed: true))
            {
                app.Connect("Demo GT", "Engine Demo");
                app.Click("_viewProgrammingButton");
                // Captions in order: confirm the function, choose Backup, then save the file.
                app.Answers.Enqueue("Continue");
                app.Answers.Enqueue("Backup");
                app.Answers.Enqueue("Save");
                ClickCodingRow(app, "Coding Assistant");
                string backup = Directory.GetFiles(Backups(app, "priroza"), "*.kdsdx").Single();
                string[] lines = File.ReadAllLines(backup);
                Assert.Equal("Priroza SDx Backup", lines[0]);
                Assert.Contains("Procedure: Coding Assistant", lines);
                AssertLogged(app, "Coding Assistant backup saved before write: " + backup);

                // The file dialog gets the name typed in; whoever comes first, the queued Open is used once.
                EventHandler type = delegate
                {
                    // Runs on every idle pass; it does nothing until the backup file dialog is
                    // open.
                    Form dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Text == "Select previous procedure backup");
                    if (dlg == null) return;
                    ComboBox name = App.AllControls(dlg).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                    // Returns once the name is typed, so that later idle passes do not press Open
                    // again.
                    if (name.Text == backup) return;
                    name.Text = backup;
                    // Dequeues Open only while it is still at the head of the queue, so a later
                    // dialog cannot receive it.
                    if (app.Answers.Count > 0 && app.Answers.Peek() == "Open") app.Answers.Dequeue();
                    App.AllControls(dlg).OfType<Button>().First(b => b.Text.Contains("Open")).PerformClick();
                };
                Application.Idle += type;
                try
                {
                    app.Answers.Enqueue("Continue");
                    app.Answers.Enqueue("Restore");
                    app.Answers.Enqueue("Open");
                    ClickCodingRow(app, "Flash/Backup/Restore ECU Configuration DATA");
                }
                finally
                {
                    // Unhooked in finally so that the handler does not outlive this test and act
                    // on another test's dialogs.
                    Application.Idle -= type;
                }
                AssertLogged(app, "Flash/Backup/Restore ECU Configuration DATA restore selected: " + backup);
                Assert.Contains("Simulation Flash/Backup/Restore ECU Configuration DATA: restore prepared from selected backup.", app.Log);
            }
        }

        [Fact]
        public void MercedesCatalogueRowsShowAndScnCodingRunsItsGuidedChoice()
        {
            using (App app = new App(licensed: true))
            {
                try
                {
                    // Switches the brand through its combo; BrandContext is static, so the finally
                    // below puts the default brand key back for later tests.
                    app.Choose("_brandCombo", "Mercedes");
                    app.Connect("Demo Coupe", "Central Gateway Demo");
                    app.Click("_viewProgrammingButton");
                    // Subset requires the three catalogue names to appear among the grid's
                    // first-column names, while other rows may be there too.
                    Assert.Subset(App.Column(app.Get<DataGridView>("_programmingGrid"), 0).ToHashSet(), new[] { "Service interval reset", "Tyre pressure monitor teach-in", "SCN coding" }.ToHashSet());

                    app.Answers.Enqueue("Continue");
                    app.Answers.Enqueue("Backup");
                    app.Answers.Enqueue("Save");
                    ClickCodingRow(app, "SCN coding");

                    Assert.Contains(app.Dialogs, d => d.Contains("SCN WRITE: apply SCN coding change"));
                    // The backup goes into the second brand's own backups folder, with that
                    // brand's header line.
                    string backup = Directory.GetFiles(Backups(app, "mercedes"), "*.kdsdx").Single();
                    Assert.Equal("Mercedes-Benz SDx Backup", File.ReadLines(backup).First());
                    AssertLogged(app, "Mercedes SCN: SCN coding backup saved: " + backup);
                }
                finally
                {
                    BrandContext.SetBrand("priroza");
                }
            }
        }

        [Fact]
        public void UnlicensedARestrictedFunctionRefusesEveryPassResponseAndProceduresAskForPro()
        {
            // No licensed argument, so the harness clears the licence state.
            using (App app = new App())
            {
                app.Connect("Demo GT", "Engine Demo");
                app.Click("_viewProgrammingButton");
                // The text that the pass dialog's Paste button is expected to take in; the test
                // expects this response to fail verification.
                Clipboard.SetText("Owner response: ABCDEF-123456");
                app.Answers.Enqueue("Paste");
                app.Answers.Enqueue("Continue");
                ClickCodingRow(app, "Flash/Backup/Restore ECU Software");

                Assert.StartsWith("24-Hour Workshop Pass - Flash ECU", app.Dialogs[0]);
                Assert.Contains("Challenge ID: ", app.Dialogs[0]);
                Assert.Contains("The owner response ABCDEF-123456 could not be verified", app.Dialogs.Last());
                Assert.Contains("Workshop Access blocked - PRO Full Access or 24-Hour Workshop Pass required: Flash/Backup/Restore ECU Software", app.Log);
                // When access is refused, the backup/restore choice never opens.
                Assert.DoesNotContain("Select Backup/Restore", string.Join("\n", app.Dialogs));

                app.Click("_viewProcedureButton");
                // Without a licence, running a step shows the PRO dialog and logs the block
                // instead of running the step.
                app.Click("_procedureRunStepButton");

                Assert.StartsWith("PRO Full Access Required", app.Dialogs.Last());
                Assert.Contains("Guided procedure blocked - PRO Full Access required: Battery replacement / reset guide", app.Log);
                Assert.DoesNotContain("Live guided procedure step run", app.Log);
            }
        }
    }
}
