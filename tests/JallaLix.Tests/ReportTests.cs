/*
 * Drives the main form through saving each of the three report kinds and checks what each one
 * leaves behind. Each test builds a licensed App and runs the shared SaveReport sequence with the
 * dialog answers that report kind needs. It then inspects the saved HTML file, the ZIP entries, or
 * the dialog text, the backend copy and the report history.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JallaLix.Tests
{
    /// <summary>
    /// xUnit runs all classes in the MainForm collection one after another, so these tests never
    /// share the form or its settings files with a test running in parallel.
    /// </summary>
    [Collection("MainForm")]
    public class ReportTests
    {
        private const string Vin = "ZPRGT1A0000012345";

        /// <summary>Connects Demo GT / Engine Demo with a typed VIN, reads faults and parameters, then presses Save Report.</summary>
        private static void SaveReport(App app, params string[] answers)
        {
            app.Connect("Demo GT", "Engine Demo");
            app.Get<TextBox>("_vinTextBox").Text = Vin;
            app.Click("_readFaultsButton");
            app.Click("_readParamsButton");
            // Answers are queued before the click, in the order the save flow's prompts take them;
            // for example, the customer report queues the report kind, then Save, then OK.
            foreach (string answer in answers) app.Answers.Enqueue(answer);
            app.Click("_saveReportButton");
        }

        private static string ReportFile(App app, string pattern)
        {
            // Single fails the test when no file or more than one file matches the pattern, so
            // each test expects exactly one report of its kind in the brand's Reports folder.
            return Directory.GetFiles(Path.Combine(app.ConfigHome, "SelsaNex", "priroza", "Reports"), pattern).Single();
        }

        [Fact]
        public void CustomerReportInTheBrandReportsFolderHoldsVehicleFaultsAndParameters()
        {
            using (App app = new App(licensed: true))
            {
                SaveReport(app, "Customer Report", "Save", "OK");

                string html = File.ReadAllText(ReportFile(app, "Priroza_SDx_Report_Demo_GT_*.html"));
                foreach (string part in new[] { "SelsaNex Priroza SDx", "Demo GT", "Engine Demo", Vin, "P0100", "Crankshaft position sensor no signal", "Coolant temperature" })
                {
                    Assert.Contains(part, html);
                }
                Assert.Contains("Customer report saved", app.Dialogs.Last());
            }
        }

        [Fact]
        public void DeveloperReportZipHoldsReadmeLogAndSessionData()
        {
            using (App app = new App(licensed: true))
            {
                SaveReport(app, "Developer Report", "Save", "OK");

                using (ZipArchive zip = ZipFile.OpenRead(ReportFile(app, "Priroza_SDx_DeveloperReport_Demo_GT_Engine_Demo_*.zip")))
                {
                    // Reads one named entry as text; GetEntry returns null for a missing name, so
                    // a missing entry ends the test with an exception.
                    string Entry(string name) => new StreamReader(zip.GetEntry(name).Open()).ReadToEnd();
                    Assert.Contains("Send this ZIP file unchanged", Entry("README_SEND_TO_SUPPORT.txt"));
                    Assert.Contains("Read Faults", Entry("visible_ui_log.txt"));
                    Assert.Contains("\"model\":\"Demo GT\"", Entry("session_state.json"));
                    Assert.Contains("VIN: " + Vin, Entry("developer_report_summary.txt"));
                    Assert.Contains("P0335", Entry("fault_results_grid.csv"));
                    Assert.Contains(zip.Entries, e => e.FullName.StartsWith("logs/"));
                }
            }
        }

        [Theory]
        [InlineData(true, "Reference: rep-0001")]
        [InlineData(false, "Report saved locally; retry when backend is available.")]
        public void UploadSendsTheDeveloperReportAndWritesHistory(bool serverUp, string shown)
        {
            using (var env = new AiEnv(serverUp, false, "Mode=BackendProxy", "Endpoint={url}", "UploadToken=" + AiEnv.Token))
            using (App app = new App(licensed: true))
            {
                SaveReport(app, "Upload Report", "OK");

                Assert.Contains(shown, app.Dialogs.Last());
                // Only a running server holds a stored copy, but in both cases the report history
                // must gain a developer entry for the typed VIN.
                if (serverUp) Assert.Contains("Engine Demo", env.Get("/api/v1/diagnostic-reports/rep-0001"));
                JalvalixReportHistoryEntry entry = JalvalixReportHistory.ListRecent(1).Single();
                Assert.Equal("developer", entry.RequestKind);
                Assert.Equal(Vin, entry.Vin);
            }
        }
    }
}
