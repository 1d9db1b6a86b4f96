/*
 * Provides the form's licence checks, the localized text that reports licence state, the way ECU
 * names are picked and translated, and the layout of the fault-results grid. The access checks all
 * end in LicenseManager calls. They are combined so that PRO full access opens every feature.
 * Add-ons open actuators, cycles or help, and a vehicle or model licence opens per-model data.
 * UpdateLicenseLockedUi turns those answers into button labels and then refreshes column 3 of
 * _faultResultsGrid. That column must exist first, and ConfigureFaultResultsGridColumns builds it
 * as a button column. The ECU-name helpers read the current vehicle's definition file and filter
 * its original-language strings down to one plausible description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Linq;
using System.IO.Compression;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Lowercases the cleaned text, then uppercases each letter or digit that starts a word.
        /// Mixed-case and all-uppercase input take the same path, so "MOTRONIC m2.10" becomes
        /// "Motronic M2.10". Blank input gives an empty string.
        /// </summary>
        private static string SmartTitle(string value)
        {
            string s = CleanText(value);
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            bool hasLowerCase = s.Any(char.IsLower);
            if (hasLowerCase)
            {
                string lower = s.ToLowerInvariant();
                return System.Text.RegularExpressions.Regex.Replace(lower, @"\b[\p{L}\p{N}]", m => m.Value.ToUpperInvariant());
            }
            string lowerCaseString = s.ToLowerInvariant();
            return System.Text.RegularExpressions.Regex.Replace(lowerCaseString, @"\b[\p{L}\p{N}]", m => m.Value.ToUpperInvariant());
        }

        /// <summary>
        /// Finds the definition for this ECU under the current vehicle's name, or under an empty
        /// name when no vehicle is selected. It loads the file and takes the name from the
        /// requested language. A missing index entry, a missing file or any exception gives an
        /// empty string, never an error.
        /// </summary>
        private string EcuNameFromLanguage(EcuCatalogItem ecu, string languageCode)
        {
            try
            {
                if (ecu == null || string.IsNullOrWhiteSpace(languageCode)) return string.Empty;
                EcuDefIndexItem idx = FindDefinition(_currentVehicle == null ? string.Empty : _currentVehicle.name, ecu.name);
                if (idx == null || string.IsNullOrWhiteSpace(idx.file)) return string.Empty;
                string fullPath = DefinitionPathForIndex(idx);
                if (!File.Exists(fullPath)) return string.Empty;
                EcuDefinition def = DeserializeDataFile<EcuDefinition>(fullPath);
                return EcuNameFromDefinitionLanguage(def, languageCode);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Searches the language's strings in a fixed order: screens first, then tester, then
        /// menus. It returns the first one that, once its quotes are removed, passes
        /// LooksLikeEcuDescription. If nothing passes, or the language key is absent, it returns an
        /// empty string.
        /// </summary>
        private string EcuNameFromDefinitionLanguage(EcuDefinition def, string languageCode)
        {
            try
            {
                if (def == null || def.sourceMap == null || def.sourceMap.originalLanguages == null) return string.Empty;
                OriginalLangData langData;
                if (!def.sourceMap.originalLanguages.TryGetValue(languageCode, out langData) || langData == null)
                    return string.Empty;
                var candidates = new List<string>();
                if (langData.screens != null) candidates.AddRange(langData.screens);
                if (langData.tester != null) candidates.AddRange(langData.tester);
                if (langData.menus != null) candidates.AddRange(langData.menus);
                foreach (string raw in candidates)
                {
                    string text = ExtractQuotedText(raw);
                    if (LooksLikeEcuDescription(text)) return text;
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Removes one pair of surrounding double quotes only when the text both starts and ends
        /// with one. A lone quote character has length 1, so it is left unchanged.
        /// </summary>
        private static string ExtractQuotedText(string value)
        {
            string s = CleanText(value);
            if (s.StartsWith("\"") && s.EndsWith("\"") && s.Length > 1)
                s = s.Substring(1, s.Length - 2);
            return s.Trim();
        }

        /// <summary>
        /// A heuristic that works in two stages. Text must be 4 to 70 characters long. Rejection
        /// words are checked before the accepting keywords, so "ECU ABS" is rejected even though it
        /// contains ABS. Both checks match substrings of the uppercased text, not whole words.
        /// </summary>
        private static bool LooksLikeEcuDescription(string value)
        {
            string s = CleanText(value);
            if (s.Length < 4 || s.Length > 70) return false;
            string u = s.ToUpperInvariant();
            if (u.Contains("ECU ") || u.Contains("ERROR") || u.Contains("ERREUR") || u.Contains("FEHLER") || u.Contains("SORTIE") || u.Contains("EXIT"))
                return false;
            if (u.Contains("MOTRONIC") || u.Contains("BOSCH") || u.Contains("MARELLI") || u.Contains("BILSTEIN") ||
                u.Contains("DIGITEK") || u.Contains("AIRBAG") || u.Contains("ABS") || u.Contains("SUSP") ||
                u.Contains("CLIMA") || u.Contains("COND") || u.Contains("GEAR") || u.Contains("CAMBIO") ||
                u.Contains("INJECTION") || u.Contains("IGNITION") || u.Contains("ALARM") || u.Contains("WINDOW") || u.Contains("LIFT"))
                return true;
            return false;
        }

        /// <summary>
        /// Replaces a fixed set of Italian component words with the target language. Replacements
        /// are case-insensitive and also hit substrings inside longer words. Any language outside
        /// the five listed, Italian included, returns the cleaned input unchanged.
        /// </summary>
        private static string TranslateCommonEcuName(string name, string lang)
        {
            string s = CleanText(name);
            if (string.IsNullOrEmpty(s)) return s;
            bool da = lang == "Dansk";
            bool fr = lang == "Français";
            bool es = lang == "Español";
            bool de = lang == "Deutsch";
            bool en = lang == "English";
            if (!(da || fr || es || de || en)) return s;
            string t = s;

            // English, Danish and Spanish share one block, and each replacement picks its text by
            // language. Danish falls back to the English wording for several terms.
            if (en || da || es)
            {
                t = Regex.Replace(t, "sospensioni", da ? "suspensions" : (es ? "suspensiones" : "suspensions"), RegexOptions.IgnoreCase);
                t = Regex.Replace(t, "sospensione", da ? "suspension" : (es ? "suspensiÃƒÂ³n" : "suspension"), RegexOptions.IgnoreCase);
                // Catches the abbreviation "sosp" or "sosp." as a whole word, after the full forms
                // have already been replaced.
                t = Regex.Replace(t, @"\bsosp\.?\b", da ? "affjedring" : (es ? "suspensiones" : "suspensions"), RegexOptions.IgnoreCase);
                // For Spanish the replacement is the same word, so only its case changes to
                // lowercase.
                t = Regex.Replace(t, "cambio", da ? "gearbox" : (es ? "cambio" : "gearbox"), RegexOptions.IgnoreCase);
                t = Regex.Replace(t, "cruscotto", da ? "instrument cluster" : (es ? "cuadro instrumentos" : "instrument cluster"), RegexOptions.IgnoreCase);
                t = Regex.Replace(t, "sollevatore", da ? "lifter" : (es ? "elevador" : "lifter"), RegexOptions.IgnoreCase);
                // The alternation also catches the abbreviation "cond." as written, so "Cond.
                // aria" with English gives "air conditioning aria".
                t = Regex.Replace(t, "condizionatore|cond\\.", da ? "klimaanlÃ¦g" : (es ? "climatizador" : "air conditioning"), RegexOptions.IgnoreCase);
                t = Regex.Replace(t, "alzacristallo", da ? "window lift" : (es ? "elevalunas" : "window lift"), RegexOptions.IgnoreCase);
            }
            if (fr)
            {
                t = Regex.Replace(t, "sospensioni|sospensione", "suspensions", RegexOptions.IgnoreCase);
                t = Regex.Replace(t, "cambio", "boÃƒÂ®te de vitesses", RegexOptions.IgnoreCase);
                t = Regex.Replace(t, "cruscotto", "combinÃ© instruments", RegexOptions.IgnoreCase);
                t = Regex.Replace(t, "sollevatore", "Ã©lÃ©vateur", RegexOptions.IgnoreCase);
                t = Regex.Replace(t, "condizionatore|cond\\.", "climatisation", RegexOptions.IgnoreCase);
                t = Regex.Replace(t, "alzacristallo", "lÃ¨ve-vitre", RegexOptions.IgnoreCase);
            }
            if (de)
            {
                t = Regex.Replace(t, "sospensioni|sospensione", "AufhÃ¤ngungen", RegexOptions.IgnoreCase);
                t = Regex.Replace(t, "cambio", "Getriebe", RegexOptions.IgnoreCase);
                t = Regex.Replace(t, "cruscotto", "Kombiinstrument", RegexOptions.IgnoreCase);
                t = Regex.Replace(t, "sollevatore", "Heber", RegexOptions.IgnoreCase);
                t = Regex.Replace(t, "condizionatore|cond\\.", "Klimaanlage", RegexOptions.IgnoreCase);
                t = Regex.Replace(t, "alzacristallo", "Fensterheber", RegexOptions.IgnoreCase);
            }
            return t.Trim();
        }

        /// <summary>
        /// The four wrappers below simply forward to LicenseManager, so that callers in the form go
        /// through one name per licence kind.
        /// </summary>
        private bool IsProLicense()
        {
            return LicenseManager.HasProFullAccess();
        }

        private bool HasAddOnActuatorAccess()
        {
            return LicenseManager.HasAddOnActuators();
        }

        private bool HasAddOnCycleAccess()
        {
            return LicenseManager.HasAddOnCycles();
        }

        private bool HasAddOnHelpAccess()
        {
            return LicenseManager.HasAddOnHelp();
        }

        /// <summary>
        /// PRO access opens every model. Otherwise the current vehicle object is preferred, then
        /// the combo's selected item. Only when neither is a VehicleItem does the check fall back
        /// to a model-name lookup, and an empty name denies access.
        /// </summary>
        private bool HasModelLicenseAccessForCurrentSelection()
        {
            if (LicenseManager.HasProFullAccess()) return true;

            VehicleItem selected = null;
            // Any exception while reading the combo is swallowed, and the check then continues
            // with the name-based fallback.
            try { selected = _currentVehicle ?? (_modelCombo == null ? null : _modelCombo.SelectedItem as VehicleItem); } catch { }
            if (selected != null) return LicenseManager.HasVehicleAccess(selected);

            string modelName = CurrentSelectedModelNameForLicense();
            if (string.IsNullOrWhiteSpace(modelName)) return false;
            return LicenseManager.HasModelAccess(modelName);
        }

        /// <summary>
        /// Help opens with any one of three rights: PRO, the Help add-on, or a licence for the
        /// selected model.
        /// </summary>
        private bool HasHelpAccess()
        {
            return LicenseManager.HasProFullAccess() || HasAddOnHelpAccess() || HasModelLicenseAccessForCurrentSelection();
        }

        /// <summary>
        /// Parameters and fault definitions share the per-model rule, so changing
        /// HasModelLicenseAccessForCurrentSelection changes both.
        /// </summary>
        private bool HasParameterAccessForCurrentSelection()
        {
            return HasModelLicenseAccessForCurrentSelection();
        }

        private bool HasFaultDefinitionAccessForCurrentSelection()
        {
            return HasModelLicenseAccessForCurrentSelection();
        }

        /// <summary>
        /// Returns the first non-blank source, in this priority: current vehicle name, the selected
        /// combo item's name, the loaded definition's vehicle field, then the combo's text passed
        /// through StripModelPlugSuffix. An exception or no source at all gives an empty string.
        /// </summary>
        private string CurrentSelectedModelNameForLicense()
        {
            try
            {
                if (_currentVehicle != null && !string.IsNullOrWhiteSpace(_currentVehicle.name)) return _currentVehicle.name;
                VehicleItem selected = _modelCombo == null ? null : _modelCombo.SelectedItem as VehicleItem;
                if (selected != null && !string.IsNullOrWhiteSpace(selected.name)) return selected.name;
                if (_currentDefinition != null && !string.IsNullOrWhiteSpace(_currentDefinition.vehicle)) return _currentDefinition.vehicle;
                if (_modelCombo != null && !string.IsNullOrWhiteSpace(_modelCombo.Text)) return StripModelPlugSuffix(_modelCombo.Text);
            }
            catch { }
            return string.Empty;
        }


        /// <summary>
        /// Actuators and cycles open either with PRO or with their own add-on. Neither depends on
        /// the selected model.
        /// </summary>
        private bool HasActuatorAccess()
        {
            return IsProLicense() || HasAddOnActuatorAccess();
        }

        private bool HasCycleAccess()
        {
            return IsProLicense() || HasAddOnCycleAccess();
        }

        /// <summary>
        /// A null plan is denied. Programming or coding procedures and PRO-only plans go only
        /// through HasProgrammingCodingProAccess, so add-ons never open them. Other plans need
        /// cycle access when Cycle is set and actuator access otherwise.
        /// </summary>
        private bool HasFunctionGroupAccess(SafeFunctionPlan plan)
        {
            if (plan == null) return false;
            if (plan.ProgrammingCodingProcedure || plan.ProOnly) return HasProgrammingCodingProAccess();
            return plan.Cycle ? HasCycleAccess() : HasActuatorAccess();
        }

        /// <summary>
        /// Picks the PRO message whenever PRO is active. In every other case it shows the add-on
        /// message, without checking which add-on is held. The Japanese check exists only in the
        /// add-on branch, so under PRO a Japanese UI gets the English text.
        /// </summary>
        private string TextStandardFunctionAccessActive()
        {
            string lang = SelectedUiLanguage();
            if (IsProLicense())
            {
                if (lang == "Dansk") return "PRO Full Access aktiv. Alle funktioner er Ã¥bne uden ekstra 24-timers pass.";
                if (lang == "Italiano") return "PRO Full Access attiva. Tutte le funzioni sono aperte senza pass extra di 24 ore.";
                if (lang == "Français") return "PRO Full Access active. Toutes les fonctions sont ouvertes sans pass 24 h supplÃ©mentaire.";
                if (lang == "Español") return "PRO Full Access activa. Todas las funciones estÃƒÂ¡n abiertas sin pase extra de 24 horas.";
                if (lang == "Deutsch") return "PRO Full Access aktiv. Alle Funktionen sind ohne zusÃ¤tzlichen 24-Stunden-Pass offen.";
                return "PRO Full Access active. All functions are unlocked with no extra 24-hour pass.";
            }
            if (lang == "Dansk") return "AddOn licens aktiv. Funktioner sendes efter bekrÃ¦ftelse.";
            if (lang == "Italiano") return "Licenza AddOn attiva. Le funzioni vengono inviate dopo conferma.";
            if (lang == "Français") return "Licence AddOn active. Les fonctions sont envoyÃ©es aprÃ¨s confirmation.";
            if (lang == "Español") return "Licencia AddOn activa. Las funciones se envÃƒÂ\u00ADan tras confirmaciÃƒÂ³n.";
            if (lang == "Deutsch") return "AddOn-Lizenz aktiv. Funktionen werden nach BestÃ¤tigung gesendet.";
            if (IsJapaneseLanguageName(lang)) return "Ã£â€šÂ¢Ã£Æ’â€°Ã£â€šÂªÃ£Æ’Â³Ã£Æ’Â©Ã£â€šÂ¤Ã£â€šÂ»Ã£Æ’Â³Ã£â€šÂ¹Ã¦Å“â€°Ã¥Å\u00A0Â¹Ã£â‚¬â€šÃ¦Â©Å¸Ã¨Æ’Â½Ã£Â\u0081Â¯Ã§Â¢ÂºÃ¨ÂªÂ\u008DÃ¥Â¾Å’Ã£Â\u0081Â«Ã©â‚¬Â\u0081Ã¤Â¿Â¡Ã£Â\u0081â€¢Ã£â€šÅ’Ã£Â\u0081Â¾Ã£Â\u0081â„¢Ã£â‚¬â€š";
            return "AddOn license active. Functions are sent after confirmation.";
        }

        /// <summary>
        /// The required-licence names stay in English inside every localized sentence, for example
        /// "Diese Funktion erfordert: AddOn Cycles or PRO."
        /// </summary>
        private string TextStandardFeatureRequired(bool cycle)
        {
            string lang = SelectedUiLanguage();
            string need = cycle ? "AddOn Cycles or PRO" : "AddOn Actuators or PRO";
            if (lang == "Dansk") return "Denne funktion krÃ¦ver: " + need + ".";
            if (lang == "Italiano") return "Questa funzione richiede: " + need + ".";
            if (lang == "Français") return "Cette fonction nÃ©cessite : " + need + ".";
            if (lang == "Español") return "Esta funciÃƒÂ³n requiere: " + need + ".";
            if (lang == "Deutsch") return "Diese Funktion erfordert: " + need + ".";
            return "This function requires: " + need + ".";
        }

        /// <summary>
        /// Uses the same mapping as HasFunctionGroupAccess, so the message names what the access
        /// check actually requires. A null plan falls back to the actuator wording.
        /// </summary>
        private string TextFeatureRequiredForPlan(SafeFunctionPlan plan)
        {
            if (plan == null) return TextStandardFeatureRequired(false);
            string need = (plan.ProgrammingCodingProcedure || plan.ProOnly) ? "PRO" : (plan.Cycle ? "AddOn Cycles or PRO" : "AddOn Actuators or PRO");
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Denne funktion krÃ¦ver: " + need + ".";
            if (lang == "Italiano") return "Questa funzione richiede: " + need + ".";
            if (lang == "Français") return "Cette fonction nÃ©cessite : " + need + ".";
            if (lang == "Español") return "Esta funciÃƒÂ³n requiere: " + need + ".";
            if (lang == "Deutsch") return "Diese Funktion erfordert: " + need + ".";
            return "This function requires: " + need + ".";
        }

        private string TextProUnlocksActuatorsCycles()
        {
            return string.Empty;
        }

        private string TextUnlockedLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Ã…ben";
            if (lang == "Italiano") return "Sbloccato";
            if (lang == "Français") return "DÃ©verrouillÃ©";
            if (lang == "Español") return "Desbloqueado";
            if (lang == "Deutsch") return "Entsperrt";
            if (IsJapaneseLanguageName(lang)) return "Ã£Æ’Â\u00ADÃ£Æ’Æ’Ã£â€šÂ¯Ã¨Â§Â£Ã©â„¢Â¤Ã¦Â¸Ë†Ã£Â\u0081Â¿";
            return "Unlocked";
        }

        /// <summary>
        /// Relabels the feature buttons for the UI language. The Japanese test comes first in each
        /// nested choice, so it wins over the other flags. Only the coding, procedure and help
        /// labels show a lock. Those buttons are still set enabled, so the lock is shown in the
        /// label text only.
        /// </summary>
        private void UpdateLicenseLockedUi()
        {
            string lang = SelectedUiLanguage();
            bool da = lang == "Dansk";
            bool it = lang == "Italiano";
            bool fr = lang == "Français";
            bool es = lang == "Español";
            bool de = lang == "Deutsch";
            bool ja = IsJapaneseLanguageName(lang);
            if (_viewActuatorsButton != null)
            {
                _viewActuatorsButton.Text = ReleaseUiText(ja ? "Ã£â€šÂ¢Ã£â€šÂ¯Ã£â€šÂ·Ã£Æ’Â§Ã£Æ’Â³" : (da ? "Handlinger" : (it ? "Azioni" : (fr ? "Actions" : (es ? "Acciones" : (de ? "Aktionen" : "Actions"))))));
                _viewActuatorsButton.Enabled = true;
            }
            if (_viewCyclesButton != null)
            {
                _viewCyclesButton.Text = ReleaseUiText(ja ? "Ã£â€šÂµÃ£â€šÂ¤Ã£â€šÂ¯Ã£Æ’Â«" : (da ? "Cyklusser" : (it ? "Cicli" : (fr ? "Cycles" : (es ? "Ciclos" : (de ? "Zyklen" : "Cycles"))))));
            }
            if (_viewProgrammingButton != null)
            {
                string prog = ReleaseUiText(ja ? "Ã£â€šÂ³Ã£Æ’Â¼Ã£Æ’â€¡Ã£â€šÂ£Ã£Æ’Â³Ã£â€šÂ°" : (da ? "Kodning" : (it ? "Codifica" : (fr ? "Codage" : (es ? "CodificaciÃƒÂ³n" : (de ? "Codierung" : "Coding"))))));
                // Coding uses the programming/coding PRO check, which is the same rule
                // HasFunctionGroupAccess applies to ProgrammingCodingProcedure plans.
                _viewProgrammingButton.Text = HasProgrammingCodingProAccess() ? prog : ("🔒 " + prog + " (PRO)");
            }

if (_viewProcedureButton != null)
{
    string proc = ReleaseUiText(ja ? "Ã¦â€°â€¹Ã©Â\u00A0â€\u00A0" : (da ? "Procedure" : (it ? "Procedura" : (fr ? "ProcÃ©dure" : (es ? "Procedimiento" : (de ? "Prozedur" : "Procedure"))))));
    // The procedure label depends on IsProLicense alone, not on add-ons or model licences.
    _viewProcedureButton.Text = IsProLicense() ? proc : ("🔒 " + proc + " (PRO)");
    _viewProcedureButton.Enabled = true;
}
            if (_openHelpButton != null)
            {
                _openHelpButton.Text = HasHelpAccess() ? TextFaultFindingTitle() : ("🔒 " + TextFaultFindingTitle());
                _openHelpButton.Enabled = true;
            }
            // Grid rows show help-locked text too, so they are refreshed after the buttons to keep
            // both in step with the current licence.
            RefreshHelpColumnLocks();
        }

        /// <summary>
        /// Rewrites the fault-finding cell in column 3 of each row. The row's Tag decides which
        /// FaultHelpActionText overload runs: a FaultDef takes priority, then a live
        /// FaultResultItem. Rows with any other tag keep their old value. An exception ends the
        /// loop quietly, which can leave later rows unrefreshed.
        /// </summary>
        private void RefreshHelpColumnLocks()
        {
            try
            {
                // Fewer than four columns means column 3 does not exist yet, so nothing is
                // written.
                if (_faultResultsGrid == null || _faultResultsGrid.Columns.Count < 4) return;

                foreach (DataGridViewRow row in _faultResultsGrid.Rows)
                {
                    if (row == null || row.IsNewRow) continue;
                    FaultDef def = row.Tag as FaultDef;
                    if (def != null)
                    {
                        row.Cells[3].Value = FaultHelpActionText(def);
                        continue;
                    }

                    FaultResultItem live = row.Tag as FaultResultItem;
                    if (live != null)
                    {
                        row.Cells[3].Value = FaultHelpActionText(live);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Language mode means a non-empty language code is selected.
        /// </summary>
        private bool IsLanguageMode()
        {
            return !string.IsNullOrEmpty(SelectedLanguageCode());
        }

        /// <summary>
        /// Makes sure the grid has at least four columns, adding sortable-off placeholders as
        /// needed. It then sets their headers and turns column 3 into a button column. Finally it
        /// fixes visibility, order and widths. Any failure is swallowed and leaves the grid partly
        /// configured.
        /// </summary>
        private void ConfigureFaultResultsGridColumns()
        {
            if (_faultResultsGrid == null) return;
            try
            {
                while (_faultResultsGrid.Columns.Count < 4)
                {
                    int idx = _faultResultsGrid.Columns.Add("FaultFinding", TextFaultFindingTitle());
                    _faultResultsGrid.Columns[idx].SortMode = DataGridViewColumnSortMode.NotSortable;
                }

                _faultResultsGrid.Columns[0].HeaderText = TextTypeColumnTitle();
                _faultResultsGrid.Columns[1].HeaderText = TextCodeColumnTitle();
                _faultResultsGrid.Columns[2].HeaderText = TextDescriptionColumnTitle();
                _faultResultsGrid.Columns[3].HeaderText = TextFaultFindingTitle();
                // This can replace the column object at index 3, so the settings below read
                // Columns[3] afresh and apply to the new button column.
                MakeFaultFindingColumnButtonLike(_faultResultsGrid);

                _faultResultsGrid.Columns[0].Visible = true;
                _faultResultsGrid.Columns[1].Visible = true;
                _faultResultsGrid.Columns[2].Visible = true;
                _faultResultsGrid.Columns[3].Visible = true;

                _faultResultsGrid.Columns[0].DisplayIndex = 0;
                _faultResultsGrid.Columns[1].DisplayIndex = 1;
                _faultResultsGrid.Columns[2].DisplayIndex = 2;
                _faultResultsGrid.Columns[3].DisplayIndex = 3;

                // Type is fixed at 135 px, code at 110 px and fault finding at 155 px (minimum
                // 135). Description fills the remaining width with a 250 px floor.
                _faultResultsGrid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                _faultResultsGrid.Columns[0].Width = 135;
                _faultResultsGrid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                _faultResultsGrid.Columns[1].Width = 110;
                _faultResultsGrid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                _faultResultsGrid.Columns[3].MinimumWidth = 135;
                _faultResultsGrid.Columns[3].Width = 155;
                _faultResultsGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                _faultResultsGrid.Columns[2].MinimumWidth = 250;
            }
            catch { }
        }

        /// <summary>
        /// If column 3 is already a button column, only its header and width are refreshed.
        /// Otherwise it is removed and replaced at the same index with a flat button column that
        /// keeps the old name and header, falling back to "FaultFinding" and the localized title.
        /// The new column starts with empty cells, which RefreshHelpColumnLocks refills. The hand
        /// cursor is set on the whole grid, not just on that column.
        /// </summary>
        private void MakeFaultFindingColumnButtonLike(DataGridView g)
        {
            if (g == null || g.Columns.Count < 4) return;
            try
            {
                int i = 3;
                if (g.Columns[i] is DataGridViewButtonColumn)
                {
                    g.Columns[i].HeaderText = TextFaultFindingTitle();
                    g.Columns[i].Width = 155;
                    g.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                    return;
                }

                string name = g.Columns[i].Name;
                string header = g.Columns[i].HeaderText;
                g.Columns.RemoveAt(i);
                DataGridViewButtonColumn btn = new DataGridViewButtonColumn();
                btn.Name = string.IsNullOrWhiteSpace(name) ? "FaultFinding" : name;
                btn.HeaderText = string.IsNullOrWhiteSpace(header) ? TextFaultFindingTitle() : header;
                btn.UseColumnTextForButtonValue = false;
                btn.FlatStyle = FlatStyle.Flat;
                btn.SortMode = DataGridViewColumnSortMode.NotSortable;
                btn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                btn.Width = 155;
                btn.MinimumWidth = 135;
                btn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                btn.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
                // Each colour is given as a pair to Dm: the first value is a light colour and the
                // second a named colour constant.
                btn.DefaultCellStyle.BackColor = Dm(Color.FromArgb(248, 248, 248), DarkBtnCell);
                btn.DefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
                btn.DefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(235, 244, 255), DarkSelection);
                btn.DefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
                g.Columns.Insert(i, btn);
                g.Cursor = Cursors.Hand;
            }
            catch { }
        }

        /// <summary>
        /// Finds the column by name first and falls back to the given index only when the name is
        /// blank or not found. It returns without change when neither gives a valid index or when
        /// the column is already a button column.
        /// </summary>
        private static void MakeNamedColumnButtonLike(DataGridView g, string columnName, int fallbackIndex)
        {
            if (g == null || g.Columns.Count == 0) return;
            try
            {
                int idx = -1;
                if (!string.IsNullOrWhiteSpace(columnName) && g.Columns.Contains(columnName)) idx = g.Columns[columnName].Index;
                if (idx < 0 && fallbackIndex >= 0 && fallbackIndex < g.Columns.Count) idx = fallbackIndex;
                if (idx < 0 || idx >= g.Columns.Count) return;
                if (g.Columns[idx] is DataGridViewButtonColumn) return;

                // Width, sizing mode, display position and visibility are captured before removal,
                // because the replacement column is a new object that would otherwise take
                // defaults.
                string name = g.Columns[idx].Name;
                string header = g.Columns[idx].HeaderText;
                DataGridViewAutoSizeColumnMode mode = g.Columns[idx].AutoSizeMode;
                int width = g.Columns[idx].Width;
                int minWidth = g.Columns[idx].MinimumWidth;
                int displayIndex = g.Columns[idx].DisplayIndex;
                bool visible = g.Columns[idx].Visible;

                g.Columns.RemoveAt(idx);
                DataGridViewButtonColumn btn = new DataGridViewButtonColumn();
                btn.Name = string.IsNullOrWhiteSpace(name) ? columnName : name;
                btn.HeaderText = string.IsNullOrWhiteSpace(header) ? columnName : header;
                btn.UseColumnTextForButtonValue = false;
                btn.FlatStyle = FlatStyle.Flat;
                btn.SortMode = DataGridViewColumnSortMode.NotSortable;
                btn.AutoSizeMode = mode;
                // A width of 20 px or less is treated as unset: a 0 px column becomes 72 px wide
                // with a 48 px minimum.
                btn.Width = width <= 20 ? 72 : width;
                btn.MinimumWidth = minWidth <= 20 ? 48 : minWidth;
                btn.Visible = visible;
                btn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                btn.DefaultCellStyle.Padding = new Padding(3, 0, 3, 0);
                btn.DefaultCellStyle.BackColor = Dm(Color.FromArgb(248, 248, 248), DarkBtnCell);
                btn.DefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
                btn.DefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(235, 244, 255), DarkSelection);
                btn.DefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
                g.Columns.Insert(idx, btn);
                // Restoring DisplayIndex is wrapped separately, so a rejected position leaves the
                // column where Insert placed it instead of ending the method.
                try { g.Columns[idx].DisplayIndex = displayIndex; } catch { }
                g.Cursor = Cursors.Hand;
            }
            catch { }
        }

        /// <summary>
        /// Looks up a parameter-grid column by name and returns the fallback when the grid is null,
        /// the name is absent or the lookup throws. The fallback is returned without range
        /// checking.
        /// </summary>
        private int ParamColumnIndex(string columnName, int fallbackIndex)
        {
            try
            {
                if (_paramGrid != null && _paramGrid.Columns.Contains(columnName)) return _paramGrid.Columns[columnName].Index;
            }
            catch { }
            return fallbackIndex;
        }
    }
}
