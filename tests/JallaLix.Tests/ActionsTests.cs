using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace JallaLix.Tests
{
    /// <summary>Actions view: actuator and cycle rows, run through their Run cell.</summary>
    [Collection("MainForm")]
    public class ActionsTests : IDisposable
    {
        private static readonly Lazy<string> Library = new Lazy<string>(BuildStub);
        public void Dispose()
        {
            Backend.Close();
        }

        private static App Start(bool licensed)
        {
            // The command and choice lists of the step prompts keep Send/Continue disabled until an
            // entry is picked: the operator picks the first entry before the harness answers.
            App app = new App(licensed);
            app.Operator = f =>
            {
                foreach (ListBox list in App.AllControls(f).OfType<ListBox>().Where(l => l.SelectedIndex < 0 && l.Items.Count > 0))
                    list.SelectedIndex = 0;
            };
            return app;
        }

        [Fact]
        public void ListsComeFromTheDefinitionOrTheSafeFunctionCatalogue()
        {
            using (App app = Start(true))
            {
                DataGridView actuators, cycles;
                OpenActions(app, "Engine Demo", out actuators, out cycles);
                Assert.Equal(new[] { "Radiator fan relay" }, App.Column(actuators, 0));
                Assert.Equal(new[] { "Idle speed test" }, App.Column(cycles, 0));

                // Its only definition cycle is a calibration (a Coding row): the catalogue gives the cycle.
                OpenActions(app, "Body Computer Demo", out actuators, out cycles);
                Assert.Contains("Actions blocked until ECU connection", app.Log);
                // Connect pressed while connected disconnects: the second press connects the new ECU.
                app.Click("_connectEcuButton");
                app.Click("_viewActuatorsButton");
                Assert.Equal(new[] { "Courtesy lamp" }, App.Column(actuators, 0));
                Assert.Equal(new[] { "Wiper park cycle" }, App.Column(cycles, 0));
                Assert.Contains("ADDON-CATALOGUE", App.Column(cycles, 1)[0]);
            }
        }

        [Fact]
        public void SimulatedActuatorRunRecordsTheSelectedCommand()
        {
            using (App app = Start(true))
            {
                DataGridView actuators, cycles;
                OpenActions(app, "Engine Demo", out actuators, out cycles);
                Answer(app, "Continue", "Send", "Confirmed");
                App.ClickCell(actuators, 0, actuators.Columns["Run"].Index);

                Assert.Contains("Continue with this function?", app.Dialogs[0]);
                Assert.Contains("Select whether to activate or deactivate this output.", app.Dialogs[1]);
                Assert.Contains("Simulation completed", app.Dialogs.Last());
                string log = app.Log;
                Assert.Contains("Simulation continuous command sent: Activate fan relay", log);
                Assert.Contains("CAPTURE FUNCTION_TYPE=actuator NAME=Radiator fan relay", log);
                Assert.Contains("RX Received: SIMULATION ACCEPTED", log);
            }
        }

        [Fact]
        public void SimulatedCycleAsksItsPromptsAndStopsWhereTheOperatorCancels()
        {
            using (App app = Start(true))
            {
                DataGridView actuators, cycles;
                OpenActions(app, "Engine Demo", out actuators, out cycles);
                int run = cycles.Columns["Run"].Index;
                Answer(app, "Continue", "Continue", "Continue", "OK");
                App.ClickCell(cycles, 0, run);

                Assert.Equal(4, app.Dialogs.Count);
                Assert.Contains("Step 1 of 2", app.Dialogs[1]);
                Assert.Contains("Start the engine and let it idle. Continue?", app.Dialogs[1]);
                Assert.Contains("Step 2 of 2", app.Dialogs[2]);
                Assert.Contains("Result: Simulation completed", app.Dialogs[3]);
                Assert.Contains("CAPTURE FUNCTION_TYPE=cycle NAME=Idle speed test", app.Log);

                // Cancel at the first step: nothing is recorded and no result shows.
                app.Dialogs.Clear();
                Answer(app, "Continue", "Cancel");
                System.Threading.Thread.Sleep(1600);
                App.ClickCell(cycles, 0, run);
                Assert.Equal(2, app.Dialogs.Count);
                Assert.Contains("Cycle procedure cancelled at prompt 1", app.Log);
                Assert.Single(app.Log.Split('\n').Where(l => l.Contains("CAPTURE FUNCTION_TYPE=cycle")));
            }
        }

        [Fact]
        public void WithTheBridgeHostBesideTheExeASimulatedCycleGetsTheHostsSyntheticReply()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KSDx_WSDC32_Bridge.exe");
            using (Process mcs = Process.Start(new ProcessStartInfo("mcs", "-out:\"" + exe + "\" \"" + Path.Combine(TestPaths.RepoRoot, "stubs", "bridge", "KSDx_WSDC32_Bridge.cs") + "\"") { UseShellExecute = false }))
            {
                mcs.WaitForExit();
                Assert.Equal(0, mcs.ExitCode);
            }
            try
            {
                using (App app = Start(true))
                {
                    DataGridView actuators, cycles;
                    OpenActions(app, "Engine Demo", out actuators, out cycles);
                    Assert.Contains("Started Backend Host: " + exe + " --mode \"live-forward-sim\"", app.Log);
                    Answer(app, "Continue", "Continue", "Continue", "OK");
                    App.ClickCell(cycles, 0, cycles.Columns["Run"].Index);

                    const string reply = "Simulation test reply received for cycle: Idle speed test / TX=3E / RX=7E";
                    for (int i = 0; i < 50 && !app.Log.Contains(reply); i++) System.Threading.Thread.Sleep(100);
                    Assert.Contains(reply, app.Log);
                }
            }
            finally
            {
                File.Delete(exe);
            }
        }

        [Fact]
        public void RunAgainstTheStandInSendsStartAndStopFramesAndFinalizesAnUnsentCommand()
        {
            using (App app = Start(true))
            {
                UseStandInDevice(app);
                DataGridView actuators, cycles;
                OpenActions(app, "Engine Demo", out actuators, out cycles);
                int run = actuators.Columns["Run"].Index;
                Answer(app, "Continue", "Send", "Confirmed", "OK");
                App.ClickCell(actuators, 0, run);

                Assert.Contains("Battery voltage (live): 12.6V", app.Dialogs[0]);
                string log = app.Log;
                Assert.Contains("TX sent: 30 11 07 01 | 30 11 00", log);
                Assert.Contains("RX Received: 70 11 07 01", log);
                Assert.DoesNotContain("Continuous command final execute", log);

                // Confirmed without a Send: the finalize step sends the command once.
                System.Threading.Thread.Sleep(1600);
                Answer(app, "Continue", "Confirmed", "OK");
                App.ClickCell(actuators, 0, run);
                Assert.Contains("Continuous command final execute: ", app.Log);
                Assert.Equal(2, app.Log.Split('\n').Count(l => l.Contains("TX sent: 30 11 07 01 | 30 11 00")));

                // A cycle without a command loop: one run, the ECU response in the result.
                Answer(app, "Continue", "Continue", "Continue", "OK");
                App.ClickCell(cycles, 0, cycles.Columns["Run"].Index);
                Assert.Contains("TX sent: 31 02", app.Log);
                Assert.Contains("Command transmitted; check ECU response", app.Dialogs.Last());
            }
        }

        [Fact]
        public void WithoutLicenceRunIsRefusedAndAskAiStartsNoRun()
        {
            using (App app = Start(false))
            {
                DataGridView actuators, cycles;
                OpenActions(app, "Engine Demo", out actuators, out cycles);
                App.ClickCell(actuators, 0, actuators.Columns["AskAI"].Index);
                Assert.StartsWith("AI - PRO License Required", app.Dialogs.Single());
                Assert.DoesNotContain("Actuator function selected", app.Log);

                App.ClickCell(actuators, 0, actuators.Columns["Run"].Index);
                Assert.Equal("This function requires: AddOn Actuators or PRO.", app.Get<Control>("_statusBox").Text);
                Assert.Contains("Actuator blocked - license required: Radiator fan relay", app.Log);
                Assert.DoesNotContain("operator confirmation accepted", app.Log);
            }
        }

        private static void OpenActions(App app, string ecu, out DataGridView actuators, out DataGridView cycles)
        {
            app.Connect("Demo GT", ecu);
            app.Click("_viewActuatorsButton");
            actuators = app.Get<DataGridView>("_actuatorGrid");
            cycles = app.Get<DataGridView>("_cycleGrid");
        }

        private static void Answer(App app, params string[] captions)
        {
            foreach (string caption in captions) app.Answers.Enqueue(caption);
        }

        /// <summary>Lists the stand-in library as the device scan lists an installed PassThru device, and selects it.</summary>
        private static void UseStandInDevice(App app)
        {
            ComboBox devices = app.Get<ComboBox>("_deviceCombo");
            devices.SelectedIndex = devices.Items.Add(new JDeviceInfo { key = "JallaLixStub", name = "J2534 stand-in (K-line ECU)", dll = Library.Value, source = "PassThruSupport.04.04" });
            App.Pump();
        }

        private static string BuildStub()
        {
            string dir = Path.Combine(Path.GetTempPath(), "jallalix-actions-j2534-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dir);
            string lib = Path.Combine(dir, "libj2534stub.so");
            using (Process gcc = Process.Start(new ProcessStartInfo("gcc", "-shared -fPIC -o \"" + lib + "\" \"" + Path.Combine(TestPaths.RepoRoot, "stubs", "j2534", "j2534stub.c") + "\"") { UseShellExecute = false }))
            {
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
            return lib;
        }
    }
}
