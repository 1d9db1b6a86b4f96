/*
 * Exercises the vehicle selection controls and the form's stored preferences through the App
 * driver. Tests pick brand, model, ECU and ISO route items and type VINs, then read back combo
 * items, info grid rows, dialog texts and the log. Preference tests change the language, dark mode
 * or developer mode, or close the form. They then start it again or read settings.ini to prove the
 * value was written and reloaded. The brand test resets the static brand in a finally block so
 * later tests see the default catalogue.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JallaLix.Tests
{
    /// <summary>Brand, model, ECU, VIN and ISO route boxes; language, dark mode, Clear Log and closing.</summary>
    [Collection("MainForm")]
    public class SelectTests
    {
        private static string Info(App app, string key)
        {
            // Rows are found by their Tag key rather than by position or caption, so lookups still
            // work after the French labels replace the captions.
            DataGridViewRow row = app.Get<DataGridView>("_infoGrid").Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Tag == key);
            // A missing row gives null instead of text, which lets a test assert that a row
            // disappeared, as iso2 does after switching to Engine Spider; a present row gives
            // caption and value joined, for example "ISO1 address = 0x58".
            return row == null ? null : row.Cells[0].Value + " = " + row.Cells[1].Value;
        }

        private static string[] Items(App app, string combo)
        {
            ComboBox box = app.Get<ComboBox>(combo);
            // GetItemText returns the text the combo shows for each item, so expected arrays
            // compare against visible labels such as "ISO1 (0x58)".
            return box.Items.Cast<object>().Select(o => box.GetItemText(o)).ToArray();
        }

        [Fact]
        public void PickingModelAndEcuListsTheEcusAndShowsTheirInfoAndIsoRoutes()
        {
            using (App app = new App())
            {
                app.Choose("_modelCombo", "Demo Spider");
                Assert.Equal(new[] { "ALL OBD2 ECUs", "Engine Spider", "Climate Spider" }, Items(app, "_ecuCombo"));

                app.Choose("_ecuCombo", "Climate Spider");
                Assert.Equal("ECU access = OBD2", Info(app, "ecu_access"));
                Assert.Equal("ECU diagnostic pin = OBD2 pin 7 (K-line)", Info(app, "diagnostic_pin"));
                Assert.Equal("ISO1 address = 0x58", Info(app, "iso1"));
                Assert.Equal("ISO2 address = 0x59", Info(app, "iso2"));
                Assert.Equal("Lines = ISO1, ISO2", Info(app, "lines"));
                Assert.Equal("Definition ECU = Climate Spider", Info(app, "definition_ecu"));
                Assert.Equal(new[] { "ISO1 (0x58)", "ISO2 (0x59)" }, Items(app, "_isoRouteCombo"));

                app.Choose("_isoRouteCombo", "ISO2");
                Assert.Equal("ISO session = ISO2 (0x59)", Info(app, "iso_session"));
                Assert.Contains("Selected ISO address: ISO2 (0x59)", app.Log);

                app.Choose("_ecuCombo", "Engine Spider");
                // After switching to Engine Spider the route box must be hidden and the iso2 row
                // gone, so no Climate Spider routes are left behind.
                Assert.False(app.Get<ComboBox>("_isoRouteCombo").Visible);
                Assert.Null(Info(app, "iso2"));
            }
        }

        [Fact]
        public void TypedVinPutsTheEcuWithTheLongestMatchingPrefixFirst()
        {
            using (App app = new App())
            {
                app.Choose("_modelCombo", "Demo Spider");
                app.Choose("_ecuCombo", "Engine Spider");
                app.Get<TextBox>("_vinTextBox").Text = "ZPRSP2C0000012345";
                // App.Pump is called after setting the text so the form reacts to the typed VIN
                // before the ECU list is read.
                App.Pump();

                // The VIN moves Climate Spider ahead of Engine Spider, while the already selected
                // Engine Spider stays selected.
                Assert.Equal(new[] { "ALL OBD2 ECUs", "Climate Spider", "Engine Spider" }, Items(app, "_ecuCombo"));
                Assert.Equal("Engine Spider", app.Get<ComboBox>("_ecuCombo").Text);
            }
        }

        [Fact]
        public void DetectVinSelectsTheMatchingModel()
        {
            using (App app = new App())
            {
                app.Get<TextBox>("_vinTextBox").Text = "ZPRGT1A0000012345";
                app.Choose("_modelCombo", "Detect (VIN)");

                Assert.Equal("Demo GT", app.Get<ComboBox>("_modelCombo").Text);
                Assert.Contains("Engine Demo", Items(app, "_ecuCombo"));
                Assert.Contains("VIN Detect: VIN ZPRGT1A0000012345 matches Demo GT.", app.Log);
            }
        }

        [Fact]
        public void DetectVinWithAnImplausibleOrUnknownVinShowsWhy()
        {
            using (App app = new App())
            {
                app.Get<TextBox>("_vinTextBox").Text = "ZPRGT1I0000012345";
                // Continue is queued before choosing Detect so that a prompt raised during
                // detection has an answer.
                app.Answers.Enqueue("Continue");
                app.Choose("_modelCombo", "Detect (VIN)");
                Assert.Contains(app.Dialogs, d => d.Contains("Invalid VIN. Enter exactly 17 valid characters."));

                app.Get<TextBox>("_vinTextBox").Text = "ZZZAB1C2345678901";
                app.Choose("_modelCombo", "Detect (VIN)");
                Assert.Contains(app.Dialogs, d => d.Contains("No model in the catalogue matches VIN ZZZAB1C2345678901."));
                // An unmatched VIN leaves no model selected, index -1, and an empty ECU list.
                Assert.Equal(-1, app.Get<ComboBox>("_modelCombo").SelectedIndex);
                Assert.Empty(Items(app, "_ecuCombo"));
            }
        }

        [Fact]
        public void SwitchingBrandLoadsItsCatalogueShowsTheLicenceRefusalAndIsRemembered()
        {
            using (App app = new App())
            {
                try
                {
                    app.Choose("_brandCombo", "Mercedes-Benz");
                    Assert.Equal(new[] { "Detect (VIN)", "Demo Coupe" }, Items(app, "_modelCombo"));
                    Assert.Contains(app.Dialogs, d => d.Contains("No licence file found"));
                    // The remembered brand is written as its lower-case id rather than as the
                    // display name.
                    Assert.Equal("mercedes", File.ReadAllText(Path.Combine(app.ConfigHome, "SelsaNex", "last-brand.txt")));
                }
                finally
                {
                    // BrandContext is static, so without this reset the other brand would stay
                    // active for the following tests in the collection.
                    BrandContext.SetBrand("priroza");
                }
            }
        }

        [Fact]
        public void GermanRelabelsTheUiAndComesBackAtTheNextStart()
        {
            using (App app = new App())
            {
                app.Choose("_languageCombo", "Deutsch");
                Assert.Equal("Marke / Modell", app.Get<GroupBox>("_modelPanel").Text);

                // Starting the form again checks that the language was saved and reapplied, not
                // only set on the running form.
                app.Start();
                Assert.Equal("Deutsch", app.Get<ComboBox>("_languageCombo").Text);
                Assert.Equal("Marke / Modell", app.Get<GroupBox>("_modelPanel").Text);
            }
        }

        [Fact]
        public void FrenchRelabelsCaptionsAndInfoRowsInFrench()
        {
            using (App app = new App())
            {
                app.Choose("_languageCombo", "Français");
                app.Choose("_modelCombo", "Demo GT");
                app.Choose("_ecuCombo", "Engine Demo");

                Assert.Equal("Marque / Modèle", app.Get<GroupBox>("_modelPanel").Text);
                Assert.Equal("Connecter", app.Get<Button>("_connectEcuButton").Text);
                Assert.Equal("Type de prise du modèle = OBD2", Info(app, "model_plug_type"));
            }
        }

        [Fact]
        public void DarkModeWrittenToTheFirstSettingsFileIsReadAtStart()
        {
            using (App app = new App())
            {
                // app.Call runs the form's own method by name; the dark mode path must be the
                // brand's settings.ini under the config home.
                string path = (string)app.Call("DarkModeAuthoritativeSettingsPath");
                Assert.Equal(Path.Combine(app.ConfigHome, "SelsaNex", "priroza", "settings.ini"), path);

                app.Call("WriteDarkModeToFile", path, "1");
                app.Start();
                Assert.True(app.Get<bool>("_darkModeEnabled"));
                Assert.Contains("DarkMode=1", File.ReadAllLines(path));
            }
        }

        [Fact]
        public void DeveloperModeSwitchKeepsItsSetting()
        {
            using (App app = new App())
            {
                CheckBox box = app.Get<CheckBox>("_developerModeSwitch");
                // A non-null Parent shows the switch was placed on the form and not only created.
                Assert.NotNull(box.Parent);
                box.Checked = false;
                App.Pump();
                Assert.Contains("DeveloperMode=0", File.ReadAllLines(Path.Combine(app.ConfigHome, "SelsaNex", "priroza", "settings.ini")));
                app.Start();
                Assert.False(app.Get<bool>("_developerModeRuntime"));
            }
        }

        [Fact]
        public void ClearLogEmptiesTheLogAndClosingDisconnectsAndSavesTheSettings()
        {
            using (App app = new App(licensed: true))
            {
                app.Click("_clearLogButton");
                Assert.Equal(string.Empty, app.Log);

                app.Connect("Demo GT", "Engine Demo");
                Assert.True(app.Get<bool>("_ecuConnected"));
                app.Choose("_languageCombo", "Italiano");
                string settings = Path.Combine(app.ConfigHome, "SelsaNex", "priroza", "settings.ini");
                // Deleting the file after the language change means that a Language line found
                // afterwards can only have been written while the form closed.
                File.Delete(settings);

                app.Form.Close();
                // Closing must also drop the ECU connection made earlier.
                Assert.False(app.Get<bool>("_ecuConnected"));
                Assert.Contains("Language=Italiano", File.ReadAllLines(settings));
            }
        }
    }
}
