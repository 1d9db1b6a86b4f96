/*
 * Drives the main form through App, which clicks buttons, chooses combo entries, reads private
 * fields and reads the log. Simulation, a J2534 device backed by a library compiled from
 * j2534stub.c, and the native provider mode each go through Check VCI and Connect ECU. Connect ECU
 * toggles, so a second click disconnects. Assertions read the info grid, the indicator colours and
 * the log.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace JallaLix.Tests
{
    /// <summary>Check VCI and Connect ECU (pressed again: disconnect) in Simulation, J2534 against the stand-in library and native provider mode.</summary>
    [Collection("MainForm")]
    public class ConnectTests
    {
        /// <summary>
        /// Compiled on first use and reused by every test here, under a different file name from
        /// the one BackendTests builds.
        /// </summary>
        private static readonly Lazy<string> Library = new Lazy<string>(BuildStub);

        [Fact]
        public void SimulationConnectUnlocksTheEcuAndDisconnectLocksItAgain()
        {
            using (App app = new App())
            {
                app.Click("_checkVciButton");
                Assert.Contains("Simulation Check VCI: virtual OK", app.Log);
                Assert.Equal(Color.Goldenrod, app.Get<Panel>("_yellowDot").ForeColor);

                app.Connect("Demo GT", "Engine Demo");
                // A successful connect sets the ECU as connected, unlocks the catalogue and fills
                // the info and actuator grids.
                Assert.True(app.Get<bool>("_ecuConnected") && app.Get<bool>("_catalogueUnlocked"));
                Assert.Equal(Color.Gainsboro, app.Get<Panel>("_yellowDot").ForeColor); // the green light lit (it blinks blue on traffic)
                Assert.Equal("Simulation ECU connected - Backend capture/forward available", Info(app, 0));
                Assert.Contains("ECU name", App.Column(app.Get<DataGridView>("_infoGrid"), 0));
                Assert.NotEmpty(App.Column(app.Get<DataGridView>("_actuatorGrid"), 0));

                // The second click disconnects: the catalogue locks, the red indicator turns
                // Firebrick and the Connection row is dropped, while the model and ECU stay
                // selected.
                app.Click("_connectEcuButton");
                Assert.False(app.Get<bool>("_ecuConnected") || app.Get<bool>("_catalogueUnlocked"));
                Assert.Equal(Color.Firebrick, app.Get<Panel>("_redDot").ForeColor);
                Assert.DoesNotContain("Connection", App.Column(app.Get<DataGridView>("_infoGrid"), 0));
                Assert.Contains("Disconnect ECU: Model/ECU selection kept", app.Log);
            }
        }

        [Fact]
        public void J2534CheckAndConnectInitTheStandInEcu()
        {
            using (App app = new App(licensed: true))
            {
                SelectStandIn(app);
                app.Choose("_modelCombo", "Demo GT");
                app.Choose("_ecuCombo", "Engine Demo");
                app.Click("_checkVciButton");
                // With this device, Check VCI logs the JSON reply of the 5-baud init at 0x10.
                Assert.Contains("5-baud init address 0x10: {\"initOk\":true", app.Log);
                Assert.True(app.Get<bool>("_vciConnected"));

                app.Click("_connectEcuButton");
                Assert.True(app.Get<bool>("_ecuConnected") && app.Get<bool>("_catalogueUnlocked"));
                Assert.Equal("ECU init confirmed over J2534 ISO9141/K-line", Info(app, 0));
                Assert.Contains("Protocol KWP2000 traffic probe transmitted; ECU answered.", app.Log);

                // Engine Spider is marked SDx NET: it connects through its mapped plan instead.
                app.Click("_connectEcuButton");
                // The click above disconnected, so the new model and ECU are chosen while nothing
                // is connected.
                app.Connect("Demo Spider", "Engine Spider");
                Assert.Contains("SDx Part2 real-world activation started", app.Log);
                Assert.True(app.Get<bool>("_ecuConnected"));
                Assert.Equal("SDx mapped vehicle communication active", Info(app, 0));
            }
        }

        [Fact]
        public void AnEcuTheStandInDoesNotAnswerIsRefusedAndStaysLocked()
        {
            using (App app = new App(licensed: true))
            {
                SelectStandIn(app);
                app.Connect("Demo GT", "Body Computer Demo");
                // The library does not answer this ECU, so the connect is refused, J2534 is closed
                // again, and VCI, ECU and catalogue all stay false.
                Assert.False(app.Get<bool>("_ecuConnected") || app.Get<bool>("_vciConnected") || app.Get<bool>("_catalogueUnlocked"));
                Assert.Equal("ECU init not confirmed", Info(app, 0));
                Assert.Contains("Close J2534 after no confirmed ECU init", app.Log);
            }
        }

        [Fact]
        public void AllObd2ScanListsWhichEcusAnswered()
        {
            using (App app = new App(licensed: true))
            {
                SelectStandIn(app);
                app.Connect("Demo GT", "ALL OBD2");
                DataGridView grid = app.Get<DataGridView>("_faultResultsGrid");
                // Column 0 holds the status and column 1 the address: 0x10 answers and 0x40 does
                // not, which gives 1 of 2 detected.
                Assert.Equal(new[] { "Detected", "No reply" }, App.Column(grid, 0));
                Assert.Equal(new[] { "0x10", "0x40" }, App.Column(grid, 1));
                Assert.Equal("ALL OBD2 ECUs connected: 1 / 2 ECU(s) detected", Info(app, 0));
            }
        }

        [Fact]
        public void NativeProviderConnectNeedsDetectionAndSendsNothing()
        {
            // Connect looks for this folder as evidence of the SD3 profile; the test creates it
            // and removes it again.
            string evidence = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", "SD3");
            using (App app = new App(licensed: true))
            {
                app.Form.Close(); // closing saves the settings; the mode is set after that, for the next start
                // Replaces the settings the closed form has just saved with the native provider
                // mode and the SD3 profile, which the next Start loads.
                File.WriteAllText(Path.Combine(app.ConfigHome, "SelsaNex", "priroza", "settings.ini"), "CommunicationMode=Installed Native Provider / Original Backend\nNativeBackendProfile=SD3 / SDx (USB)\n");
                app.Start();
                app.Connect("Demo GT", "Engine Demo");
                Assert.Contains("Native Provider Connect blocked: SD3 / SDx (USB) missing", app.Log);
                Assert.False(app.Get<bool>("_ecuConnected"));
                try
                {
                    Directory.CreateDirectory(evidence);
                    // With the folder in place, Connect finds the evidence and arms the provider;
                    // the absence of PassThruOpen in the log shows that no J2534 open was made.
                    app.Click("_connectEcuButton");
                    Assert.Contains("Native Provider evidence: Folder: " + evidence, app.Log);
                    Assert.True(app.Get<bool>("_ecuConnected"));
                    Assert.Equal("Native Provider / Original Backend armed - SD3 / SDx (USB)", Info(app, 0));
                    Assert.DoesNotContain("PassThruOpen", app.Log);
                }
                finally
                {
                    // Deletes the whole Tools folder that holds SD3, not only SD3 itself.
                    Directory.Delete(Path.GetDirectoryName(evidence), true);
                }
            }
        }

        private static string Info(App app, int row)
        {
            // Column 1 holds the values, and row 0 holds the connection status text.
            return App.Column(app.Get<DataGridView>("_infoGrid"), 1)[row];
        }

        /// <summary>Adds the stand-in library to the device list as the registry scan lists an installed device, and selects it.</summary>
        private static void SelectStandIn(App app)
        {
            ComboBox devices = app.Get<ComboBox>("_deviceCombo");
            // Items.Add returns the new index, which is then selected; Pump processes pending
            // messages before the next step.
            devices.SelectedIndex = devices.Items.Add(new JDeviceInfo { key = "JallaLixStub", name = "J2534 stand-in (K-line ECU)", dll = Library.Value, source = "PassThruSupport.04.04" });
            App.Pump();
        }

        private static string BuildStub()
        {
            // Only gcc's exit code is checked here, because its error output is not captured.
            string lib = Path.Combine(Path.GetTempPath(), "jallalix-connect-" + Process.GetCurrentProcess().Id + ".so");
            using (Process gcc = Process.Start(new ProcessStartInfo("gcc", "-shared -fPIC -o \"" + lib + "\" \"" + Path.Combine(TestPaths.RepoRoot, "stubs", "j2534", "j2534stub.c") + "\"") { UseShellExecute = false }))
            {
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
            return lib;
        }
    }
}
