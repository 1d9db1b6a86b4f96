/*
 * Checks the freshly started, unlicensed form: its title, the two sample models in the model list,
 * and log lines reporting the missing licence file and the J2534 backend in use.
 */
using System.Linq;
using Xunit;

namespace JallaLix.Tests
{
    [Collection("MainForm")]
    public class StartTests
    {
        [Fact]
        public void MainWindowListsTheSampleModelsAndLogsLicenceAndBackend()
        {
            using (App app = new App())
            {
                Assert.Equal("SelsaNex SDx J2534", app.Form.Text);
                var models = app.Get<System.Windows.Forms.ComboBox>("_modelCombo").Items.Cast<object>().Select(o => o.ToString()).ToList();
                Assert.Contains("Demo GT", models);
                Assert.Contains("Demo Spider", models);
                Assert.Contains("License check (Priroza): No licence file found", app.Log);
                Assert.Contains("Managed J2534 04.04 backend", app.Log);
            }
        }
    }
}
