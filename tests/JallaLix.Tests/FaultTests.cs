/*
 * Runs the main form in simulation through App, which connects to a demo model and ECU, clicks
 * named buttons and queues answers for the dialogs that follow. App also exposes the log text and
 * the recorded dialog texts. Each test then reads the fault grid and the status label. Column 0 of
 * the grid holds the fault state, column 1 the code, column 2 the description and column 3 the
 * help cell. Tests built with licensed: true get the sample faults, while the unlicensed test
 * expects the locked text instead.
 */
using System.Windows.Forms;
using Xunit;

namespace JallaLix.Tests
{
    /// <summary>Read Faults, Clear Results, fault finding and fault help in Simulation, through the buttons and the fault grid.</summary>
    [Collection("MainForm")]
    public class FaultTests
    {
        [Fact]
        public void SimulationReadShowsTheSampleFaultsInTheChosenLanguage()
        {
            using (App app = new App(licensed: true))
            {
                app.Connect("Demo GT", "Engine Demo");
                app.Click("_readFaultsButton");
                DataGridView grid = app.Get<DataGridView>("_faultResultsGrid");
                // The two sample faults come back in a fixed order, P0100 current and P0335
                // stored, and the status label counts the result rows.
                Assert.Equal(new[] { "Current", "Stored" }, App.Column(grid, 0));
                Assert.Equal(new[] { "P0100", "P0335" }, App.Column(grid, 1));
                Assert.Equal("Air flow meter signal implausible", App.Column(grid, 2)[0]);
                Assert.Equal("Fault Finding", App.Column(grid, 3)[0]);
                Assert.Equal("2 fault result(s) read", app.Get<Label>("_faultStatusLabel").Text);

                // The faults are read again after switching language, and the first description
                // must now be the Italian text.
                app.Choose("_languageCombo", "Italiano");
                app.Click("_readFaultsButton");
                Assert.Equal("Segnale debimetro non plausibile", App.Column(grid, 2)[0]);
            }
        }

        [Fact]
        public void DeleteAndRescanReadsAgainAndShowsNone()
        {
            using (App app = new App(licensed: true))
            {
                app.Connect("Demo Spider", "Engine");
                app.Click("_readFaultsButton");
                DataGridView grid = app.Get<DataGridView>("_faultResultsGrid");
                Assert.Equal(2, App.Column(grid, 1).Count);

                // Queued before the click because the clear button asks which action to take.
                // Delete + Re-scan must log the simulated clear and then find no faults.
                app.Answers.Enqueue("Delete + Re-scan");
                app.Click("_clearFaultsButton");
                Assert.Contains("fault memory clear simulated", app.Log);
                Assert.Empty(App.Column(grid, 1));
                Assert.Equal("Simulation: no fault data returned", app.Get<Label>("_faultStatusLabel").Text);
            }
        }

        [Fact]
        public void DeleteAfterAnAllObd2ScanClearsOnlyTheEcuSelectedSince()
        {
            using (App app = new App(licensed: true))
            {
                // An ALL OBD2 connection is made and dropped, then Body Computer is connected.
                // Deleting now must log a Delete Errors entry for the current selection and none
                // naming Engine Demo from the earlier connection.
                app.Connect("Demo GT", "ALL OBD2");
                app.Click("_connectEcuButton"); // Disconnect
                app.Connect("Demo GT", "Body Computer");
                Assert.True(app.Get<bool>("_ecuConnected"));

                app.Answers.Enqueue("Delete Errors");
                app.Click("_clearFaultsButton");
                Assert.Contains("Delete Errors: {", app.Log);
                Assert.DoesNotContain("Delete Errors: Engine Demo", app.Log);
            }
        }

        [Fact]
        public void ClearingAnotherPageEmptiesOnlyItsGrid()
        {
            using (App app = new App(licensed: true))
            {
                app.Connect("Demo GT", "Engine Demo");
                app.Click("_readFaultsButton");
                app.Click("_readParamsButton");
                DataGridView parameters = app.Get<DataGridView>("_paramGrid");
                Assert.NotEmpty(App.Column(parameters, 0));

                // After Read Parameters, the clear button must empty the parameter grid and leave
                // the two fault rows untouched. No dialog answer is queued for it.
                app.Click("_clearFaultsButton");
                Assert.Empty(App.Column(parameters, 0));
                Assert.Equal(2, App.Column(app.Get<DataGridView>("_faultResultsGrid"), 1).Count);
            }
        }

        [Fact]
        public void AllObd2RescanCellReadsThatTargetAgain()
        {
            using (App app = new App(licensed: true))
            {
                app.Connect("Demo GT", "ALL OBD2");
                app.Click("_readFaultsButton");
                DataGridView grid = app.Get<DataGridView>("_faultResultsGrid");
                // An ALL OBD2 read lists each target under its own Fault Codes header row: first
                // the Engine Demo pair, then Body Computer's B1001.
                Assert.Equal(new[] { "Fault Codes", "P0100", "P0335", "Fault Codes", "B1001" }, App.Column(grid, 1));

                // Row 0, column 3 is the first header's rescan cell. Clicking it reads only Engine
                // Demo again, replacing the grouped list with its two plain rows.
                App.ClickCell(grid, 0, 3);
                Assert.Contains("ALL OBD2 ECU rescan: Demo GT / Engine Demo / addr=0x10 / detected", app.Log);
                Assert.Equal(new[] { "Current", "Stored" }, App.Column(grid, 0));
                Assert.Equal(new[] { "P0100", "P0335" }, App.Column(grid, 1));
            }
        }

        [Fact]
        public void UnlicensedReadShowsTheLockedText()
        {
            // Built without licensed: true, so the model's fault definitions are locked. The
            // expected status is taken from the form's own TextFaultDefinitionsLockedForModel text
            // rather than written out here.
            using (App app = new App())
            {
                app.Connect("Demo GT", "Engine Demo");
                app.Click("_readFaultsButton");
                Assert.Empty(App.Column(app.Get<DataGridView>("_faultResultsGrid"), 1));
                Assert.Equal(app.Call("TextFaultDefinitionsLockedForModel"), app.Get<Label>("_faultStatusLabel").Text);
                Assert.Contains("Read Faults blocked by model license: Demo GT", app.Log);
            }
        }

        [Fact]
        public void FaultFindingGuidesThroughTheChecksOfTheSelectedFault()
        {
            using (App app = new App(licensed: true))
            {
                app.Connect("Demo GT", "Engine Demo");
                app.Click("_readFaultsButton");
                // Selects the second row, P0335, so Fault Finding opens for that fault rather than
                // the first.
                app.Get<DataGridView>("_faultResultsGrid").CurrentCell = app.Get<DataGridView>("_faultResultsGrid").Rows[1].Cells[0];
                // Confirm OK answers step 1, which moves on to step 2 in a second dialog. The log
                // records the step, the code and the chosen result.
                app.Answers.Enqueue("Confirm OK");
                app.Click("_openHelpButton");
                Assert.Contains("Fault code: P0335  |  Crankshaft position sensor no signal", app.Dialogs[0]);
                Assert.Contains("STEP 1/7: Check battery voltage", app.Dialogs[0]);
                Assert.Contains("Check the sensor connector for corrosion.", app.Dialogs[0]);
                Assert.Contains("STEP 2/7: Check ECU supply and ground", app.Dialogs[1]);
                Assert.Contains("Fault Finding OK: Check battery voltage / P0335 / OK - Continue to the next guided check", app.Log);

                // In Japanese the step's whole phrases are translated, not their single words.
                app.Choose("_languageCombo", "日本語");
                // Help is opened again after the language switch, and only the newest dialog is
                // checked.
                app.Click("_openHelpButton");
                string japanese = app.Dialogs[app.Dialogs.Count - 1];
                Assert.Contains("このステップを確認", japanese);
                Assert.Contains("このステップで原因が見つかった場合はNGを選択してください。", japanese);
                Assert.Contains("現在の結果: -", japanese);
            }
        }

        [Fact]
        public void HelpForAFaultWithoutAHelpFileFallsBackToTheGuidedExplanation()
        {
            using (App app = new App(licensed: true))
            {
                app.Connect("Demo GT", "Body Computer");
                app.Click("_readFaultsButton");
                // No answers the first dialog, and the fallback explanation must then appear as
                // the second one.
                app.Answers.Enqueue("No");
                App.ClickCell(app.Get<DataGridView>("_faultResultsGrid"), 0, 3);
                Assert.Equal(2, app.Dialogs.Count);
                Assert.Contains("Fault code explanation", app.Dialogs[1]);
                Assert.Contains("Fault code: B1001", app.Dialogs[1]);
                Assert.Contains("Opened fault explanation: B1001", app.Log);
            }
        }
    }
}
