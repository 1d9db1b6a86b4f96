using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace JallaLix.Tests
{
    /// <summary>The AI assistant as the program opens it: header "AI", grid "Ask AI", Log "Reply", AI Live.</summary>
    [Collection("MainForm")]
    public class AiAssistantTests
    {
        /// <summary>
        /// "{url}" becomes the loopback server's address, as the status test's "Endpoint: " +
        /// env.BaseUrl check shows. Offline analysis is off, so answers come from the server.
        /// </summary>
        private static readonly string[] Settings = { "Mode=DirectOpenAI", "OfflineMasterEnabled=false", "ResponsesUrl={url}/v1/responses", "Endpoint={url}", "UploadToken=" + AiEnv.Token };

        [Fact]
        public void AskAiFromAFaultRowSendsTheRowAndAppContextAndShowsTheAnswer()
        {
            using (var env = new AiEnv(true, true, Settings))
            using (App app = new App(licensed: true))
            {
                app.Connect("Demo GT", "Engine Demo");
                app.Click("_readFaultsButton");
                DataGridView grid = app.Get<DataGridView>("_faultResultsGrid");
                string prompt = null, context = null, answer = null, explained = null;

                // AskAI opens a modal panel, so the panel work has to run inside WithDialog while
                // the click is still blocked.
                WithDialog(app, f => f is AiControlPanel, () => App.ClickCell(grid, 0, grid.Columns["AskAI"].Index), panel =>
                {
                    prompt = Field<TextBox>(panel, "_promptBox").Text;
                    // BuildAiInput is private; reflection reads the context the panel would send,
                    // without sending it.
                    context = (string)typeof(AiControlPanel).GetMethod("BuildAiInput", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, new object[] { false });
                    answer = Press(panel, "_askButton");
                    explained = Press(panel, "_explainFaultButton");
                });

                Assert.Contains("Selected item: Fault Results | Type=Current | Code=P0100 | Description=Air flow meter signal implausible", prompt);
                // The context carries the vehicle, the connection and simulation state, the fault
                // rows, the parameters and the TX log left by reading faults.
                foreach (string field in new[] { "Brand=Priroza", "Model=Demo GT", "ECU=Engine Demo", "ECUConnected=True", "Simulation=True", "Faults=P0100 | Current", "Parameters=Battery voltage", "TX sent: SIM 03" })
                {
                    Assert.Contains(field, context);
                }
                Assert.Contains("Answer to: Analyze the current diagnostic situation.", answer);
                Assert.Contains("Fault codes seen: P0100, P0335", answer);
                Assert.Contains("Fault codes seen: P0100, P0335", explained);
            }
        }

        [Fact]
        public void AskAiOnAnActuatorRowOpensTheAssistantWithoutRunningTheActuator()
        {
            using (var env = new AiEnv(false, true, Settings))
            using (App app = new App(licensed: true))
            {
                app.Connect("Demo GT", "Engine Demo");
                app.Click("_viewActuatorsButton");
                DataGridView grid = app.Get<DataGridView>("_actuatorGrid");
                string prompt = null;

                WithDialog(app, f => f is AiControlPanel, () => App.ClickCell(grid, 0, grid.Columns["AskAI"].Index), panel => prompt = Field<TextBox>(panel, "_promptBox").Text);

                Assert.Contains("Selected item: Actions / Actuators | Name=Radiator fan relay", prompt);
                // No dialog was recorded, so AskAI did not go through the actuator run's
                // confirmation.
                Assert.Empty(app.Dialogs);
                Assert.DoesNotContain("Actuator function selected", app.Log);
            }
        }

        [Fact]
        public void AllowOfTheSuggestedReadFaultsReadsTheFaultsInSimulation()
        {
            using (var env = new AiEnv(true, true, Settings))
            using (App app = new App(licensed: true))
            {
                app.Connect("Demo GT", "Engine Demo");
                // Connecting alone reads no faults. The TX line may only appear after Allow.
                Assert.DoesNotContain("TX sent: SIM 03", app.Log);
                string answer = null, allowed = null;

                WithDialog(app, f => f is AiControlPanel, () => app.Click("_aiControlButton"), panel =>
                {
                    Field<TextBox>(panel, "_promptBox").Text = "Engine lamp is on, please read faults";
                    answer = Press(panel, "_askButton");
                    allowed = Press(panel, "_allowButton");
                });

                Assert.Contains("AI suggested an app action: Read fault codes from the ECU", answer);
                Assert.Contains("JALVALIX_COMMAND: READ_FAULTS", answer);
                Assert.Contains("ALLOW executed: Read fault codes from the ECU", allowed);
                Assert.Contains("TX sent: SIM 03", app.Log);
                Assert.Equal(new[] { "P0100", "P0335" }, App.Column(app.Get<DataGridView>("_faultResultsGrid"), 1));
            }
        }

        [Fact]
        public void AllowedRoutineRunStagesTheNamedProcedureAndRunsNoCodingRow()
        {
            using (App app = new App(licensed: true))
            {
                app.Connect("Demo GT", "Engine Demo");
                // The argument is only the start of the procedure name; the staged result names
                // the full "Service interval reset".
                string result = (string)app.Call("ExecuteAiAllowedCommand", "ROUTINE_RUN Service interval");

                Assert.Equal("Routine staged: Service interval reset", result);
                Assert.Equal("Selected procedure: Service interval reset", app.Get<Label>("_procedureGuideTitleLabel").Text);
                // The routine is staged, not run, so no coding row is selected.
                Assert.DoesNotContain("Programming/Coding function selected", app.Log);
            }
        }

        [Fact]
        public void ReplySendsTheTxRxLogAndLogsTheAiReply()
        {
            using (var env = new AiEnv(true, true, Settings))
            using (App app = new App(licensed: true))
            {
                app.Connect("Demo GT", "Engine Demo");
                app.Click("_readFaultsButton");

                // The reply dialog is not an AiControlPanel, so it is matched by its title.
                WithDialog(app, f => f.Text == "Reply to AI", () => app.Click("_aiReplyButton"), dialog =>
                {
                    App.AllControls(dialog).OfType<TextBox>().Single().Text = "What next for the air flow meter?";
                    App.AllControls(dialog).OfType<Button>().Single(b => b.Text == "Reply").PerformClick();
                });

                // The AI reply arrives after the dialog has closed, so the log is polled for it.
                string log = WaitForLog(app, "AI Reply:");
                Assert.Contains("Operator Reply: What next for the air flow meter?", log);
                Assert.Contains("AI Reply: Answer to:", log);
                Assert.Contains("Fault codes seen: P0100, P0335", log);
            }
        }

        [Fact]
        public void ActivateStartsAiLiveAnalysisAndErrorUploadDeactivateStopsIt()
        {
            using (var env = new AiEnv(true, true, Settings))
            using (App app = new App(licensed: true))
            {
                // Deactivating first means connecting produces no AI Live activity, leaving the
                // later activation as the only one.
                WithDialog(app, f => f is AiControlPanel, () => app.Click("_aiControlButton"), panel => Press(panel, "_deactivateButton"));
                Assert.Contains("AI Live: deactivated from AI window.", app.Log);
                app.Connect("Demo GT", "Engine Demo");
                Assert.DoesNotContain("AI Live: action detected", app.Log);

                WithDialog(app, f => f is AiControlPanel, () => app.Click("_aiControlButton"), panel => Press(panel, "_activateButton"));
                Assert.Contains("AI Live: Welcome. I am active from AI window.", WaitForLog(app, "AI Live Diagnostic:"));
                // An error line in the log starts the automatic report, which the backend stores
                // as rep-0001.
                app.Call("AppendLog", "ECU init failed: no reply from ECU");
                string log = WaitForLog(app, "automatic error report finished");
                Assert.Contains("AI Live: no ECU reply detected.", log);
                Assert.Contains("automatic error report finished - Report rep-0001 received for route upload_report", log);
                // The stored report holds the fault code, so the upload carried the diagnostic
                // data.
                Assert.Contains("P0100", env.Get("/api/v1/diagnostic-reports/rep-0001"));
            }
        }

        [Fact]
        public void WithoutProLicenceTheAssistantAndReplyAreRefused()
        {
            using (var env = new AiEnv(true, true, Settings))
            using (App app = new App())
            {
                app.Click("_aiControlButton");
                app.Click("_aiReplyButton");

                Assert.Equal(new[] { "AI - PRO License Required\n", "AI Reply\n" }, app.Dialogs);
                Assert.Contains("AI blocked - PRO license required.", app.Log);
                Assert.DoesNotContain("AI Live", app.Log);
            }
        }

        /// <summary>
        /// Runs the trigger; when the matching window shows, does the work on it and closes it.
        /// Other dialogs before it are recorded and cancelled. The harness's own dialog answering
        /// waits meanwhile, since it would cancel the window.
        /// </summary>
        private static void WithDialog(App app, Func<Form, bool> match, Action trigger, Action<Form> work)
        {
            // A Forms timer ticks on the UI thread, so it keeps firing inside the message loop of
            // the modal dialog the trigger opens.
            System.Windows.Forms.Timer driver = new System.Windows.Forms.Timer { Interval = 50 };
            bool seen = false;
            driver.Tick += delegate
            {
                // ToList takes a copy, because closing forms changes OpenForms during the loop.
                // The main form and non-modal windows are left alone.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal && f != app.Form).ToList())
                {
                    if (!match(form))
                    {
                        app.Dialogs.Add(form.Text);
                        form.Close();
                        continue;
                    }
                    // The timer stops before the work starts, because the work pumps messages and
                    // another tick would find the same form again.
                    driver.Stop();
                    seen = true;
                    try { work(form); }
                    finally { if (form.Visible) form.Close(); }
                    return;
                }
            };
            // The harness's own answering would cancel the window, so it stays off until the
            // trigger returns.
            app.Answering = false;
            driver.Start();
            try { trigger(); }
            finally { driver.Stop(); app.Answering = true; }
            Assert.True(seen, "the window did not open");
        }

        private static T Field<T>(Form panel, string name)
        {
            return (T)typeof(AiControlPanel).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
        }

        /// <summary>Presses a panel button and returns the response once the panel is idle.</summary>
        private static string Press(Form panel, string button)
        {
            Field<Button>(panel, button).PerformClick();
            // The 30 s cap turns a stuck panel into a failed assertion instead of a hung test.
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            do
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            while (Field<bool>(panel, "_busy") && DateTime.UtcNow < until);
            // One more pump, so output queued while _busy cleared reaches the response box.
            Application.DoEvents();
            return Field<TextBox>(panel, "_responseBox").Text;
        }

        private static string WaitForLog(App app, string text)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            while (!app.Log.Contains(text) && DateTime.UtcNow < until)
            {
                Thread.Sleep(20);
            }
            // The log is returned even after a timeout, and the caller's assertions report what is
            // missing.
            return app.Log;
        }
    }
}
