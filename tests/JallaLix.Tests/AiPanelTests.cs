/*
 * Drives the AI panel through its buttons and checks the text each click returns. Each test builds
 * an AiEnv with a settings list and, where the panel is used, a PanelDriver seeded with the
 * question text. Diagnostic data is set through PanelDriver.Data as newline-separated key=value
 * lines. Some tests also read state back from the panel's private fields, the backend's stored
 * reports or the report history. The two usings in each test are disposed in reverse order, so the
 * panel goes before the environment.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JallaLix.Tests
{
    /// <summary>The AI panel's buttons against the loopback AI stand-in.</summary>
    [Collection("AI")]
    public class AiPanelTests
    {
        /// <summary>
        /// Settings for tests that send questions straight to a responses URL rather than through a
        /// backend route. {url} is a placeholder that AiEnv fills with its own address, which the
        /// status test's Endpoint assertion depends on.
        /// </summary>
        private static readonly string[] Direct = { "Mode=DirectOpenAI", "OfflineMasterEnabled=false", "ResponsesUrl={url}/v1/responses" };

        [Fact]
        public void AskAiShowsTheAnswerAndTheSuggestedCommandCanBeAllowed()
        {
            using (var env = new AiEnv(true, true, Direct))
            using (var panel = new PanelDriver("Engine runs rough with P0300, please read faults"))
            {
                // Click returns the response text the panel shows after the button's handler runs.
                // The answer must quote the question, list the P0300 code and offer a command
                // together with its safety status.
                string response = panel.Click("_askButton");

                Assert.Contains("Answer to: Engine runs rough with P0300, please read faults", response);
                Assert.Contains("Fault codes seen: P0300", response);
                Assert.Contains("AI suggested an app action: Read fault codes from the ECU", response);
                Assert.Contains("Status: Safe read", response);
                // Besides the text, the suggestion must open the second split pane, put the Allow
                // button on the panel's own form and preselect READ_FAULTS in the command list.
                Assert.False(panel.Field<SplitContainer>("_mainSplit").Panel2Collapsed);
                Assert.Same(panel.Panel, panel.Field<Button>("_allowButton").FindForm());
                Assert.Equal("READ_FAULTS", panel.Field<ListBox>("_commandList").SelectedItem);

                // Allowing the command is the only action in this test that reaches the executor,
                // so Executed must hold exactly that one command.
                panel.Click("_allowButton");
                Assert.Equal(new[] { "READ_FAULTS" }, panel.Executed);
            }
        }

        [Fact]
        public void ExplainButtonsSendTheDiagnosticDataAndExplainFaultNeedsFaults()
        {
            using (var env = new AiEnv(true, true, Direct))
            using (var panel = new PanelDriver(string.Empty))
            {
                // The faults line is empty at first, so Explain Fault must refuse with the
                // read-faults hint. Explain Parameters still sends the whole data block, and its
                // answer echoes the first line.
                panel.Data = "model=C200\necu=ME97\nvin=WDD2050461A123456\nfaults=\nparameters=Long-term fuel trim=25 %";
                Assert.Equal("No fault results available. Read faults first.", panel.Click("_explainFaultButton"));
                Assert.Contains("Answer to: model=C200", panel.Click("_explainParamsButton"));

                // Filling the faults line makes both Explain Fault and the customer report carry
                // P0171 through to the answer.
                panel.Data = panel.Data.Replace("faults=", "faults=P0171 System too lean");
                Assert.Contains("Fault codes seen: P0171", panel.Click("_explainFaultButton"));
                Assert.Contains("Fault codes seen: P0171", panel.Click("_customerReportButton"));
            }
        }

        [Fact]
        public void UploadReportIsKeptByTheBackendAndWrittenToHistory()
        {
            // Backend proxy mode with the endpoint and upload token taken from AiEnv; no
            // ResponsesUrl is given here.
            using (var env = new AiEnv(true, false, "Mode=BackendProxy", "Endpoint={url}", "UploadToken=" + AiEnv.Token))
            using (var panel = new PanelDriver(string.Empty))
            {
                panel.Data = "model=C200\necu=ME97\nvin=WDD2050461A123456\nfaults=P0420 catalyst\ncontext=workshop run";
                string response = panel.Click("_uploadReportButton");

                // The report id named in the reply is fetched back from the backend to prove the
                // VIN was stored. The newest history entry must then carry the same VIN and the
                // panel's request kind.
                Assert.Contains("Report rep-0001 received for route upload_report: P0420", response);
                Assert.Contains("WDD2050461A123456", env.Get("/api/v1/diagnostic-reports/rep-0001"));
                JalvalixReportHistoryEntry entry = JalvalixReportHistory.ListRecent(1).Single();
                Assert.Equal("WDD2050461A123456", entry.Vin);
                Assert.Equal("auto-or-operator", entry.RequestKind);
            }
        }

        [Fact]
        public void BackendProxyModeAsksTheBackendRouteWithoutALocalKey()
        {
            using (var env = new AiEnv(true, false, "Mode=BackendProxy", "Endpoint={url}", "UploadToken=" + AiEnv.Token))
            using (var panel = new PanelDriver(string.Empty))
            {
                panel.Data = "model=C200\necu=ME97\nvin=WDD2050461A123456\nfaults=P0171 System too lean";
                // The reply names the backend's fault-guide route and the explain_fault action,
                // showing the question went through the proxy.
                Assert.Contains("fault-guide for explain_fault: P0171.", panel.Click("_explainFaultButton"));
            }
        }

        [Fact]
        public void UploadWithTheBackendDownGivesOfflineGuidanceAndStillWritesHistory()
        {
            // The uploader is called directly rather than through the panel, and no upload token
            // is configured, unlike the other proxy tests.
            using (var env = new AiEnv(false, false, "Mode=BackendProxy", "Endpoint={url}"))
            {
                JalvalixReportUploadResult result = JalvalixReportUploader.UploadDiagnosticReport("developer", "C200", "ME97", "VIN1", "P0562 low voltage", string.Empty, string.Empty, "summary");

                // A failed upload must still yield usable text. The fallback names the
                // upload_report route and lists each fault code as a dash item, and the history
                // file is written anyway.
                Assert.False(result.Ok);
                Assert.True(result.UsedOfflineFallback);
                Assert.Contains("AI offline fallback (upload_report)", result.UserText);
                Assert.Contains("- P0562", result.UserText);
                Assert.True(File.Exists(result.HistoryPath));
                Assert.Equal("VIN1", JalvalixReportHistory.ListRecent(1).Single().Vin);
            }
        }

        [Fact]
        public void AiStatusShowsModeKeyEndpointLastErrorAndHistory()
        {
            using (var env = new AiEnv(false, true, "Mode=BackendProxy", "Endpoint={url}", "OfflineMasterEnabled=false", "ResponsesUrl={url}/v1/responses"))
            using (var panel = new PanelDriver(string.Empty))
            {
                // A history entry is saved first so the status text has a line to show under
                // recent history.
                JalvalixReportHistory.Save("VIN2", "developer", "ctx", "resp");
                string status = panel.Click("_aiStatusButton");

                Assert.Contains("Key configured: yes", status);
                Assert.Contains("Mode: BackendProxy", status);
                Assert.Contains("Endpoint: " + env.BaseUrl, status);
                Assert.Contains("Last error: ", status);
                Assert.Contains("| developer | VIN=VIN2", status);
            }
        }

        [Fact]
        public void CollectLocalWritesTheReportFile()
        {
            using (var env = new AiEnv(false, false, "Mode=Combined"))
            using (var panel = new PanelDriver("check the fuel trims"))
            {
                panel.Click("_collectButton");

                // Single requires exactly one matching report, so the local reports folder must
                // hold no other such file when this runs. The file must record the mode, the ECU
                // and the question text.
                string file = Directory.GetFiles(JalvalixAiConfig.LocalReportsDir, "JALVALIX_AI_Report_*.txt").Single();
                string text = File.ReadAllText(file);
                Assert.Contains("Mode=Combined", text);
                Assert.Contains("ECU=ME97", text);
                Assert.Contains("check the fuel trims", text);
            }
        }
    }
}
