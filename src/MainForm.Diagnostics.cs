/*
 * Fills the diagnostics panel for a selected vehicle or ECU and supplies UI strings picked by the
 * selected UI language. ShowVehicleInfo and ShowEcuInfo clear the grids, then fill the info grid
 * from catalogue fields and the current definition. When the catalogue is unlocked and the ECU is
 * connected, ShowEcuInfo also loads fault, actuator, cycle and programming rows.
 * RefreshMappedTextRows rebuilds the parameter grid, naming each entry through
 * DisplayParameterName, which tries the definition's translation first and then a manual English
 * mapping. Language-detection helpers share _currentDefinition and the selected language code:
 * they look a raw string up in the definition's per-language lists and fall back to keyword
 * matching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns the confirmation text for the selected UI language, matched by exact display
        /// name, with English as the fallback when no name matches.
        /// </summary>
        private string TextEcuInitConfirmed()
        {
            string l = SelectedUiLanguage();
            if (l == "Dansk") return "ECU init bekræftet via J2534 ISO9141/K-line";
            if (l == "Italiano") return "Init ECU confermato via J2534 ISO9141/K-line";
            if (l == "Français") return "Init ECU confirmé via J2534 ISO9141/K-line";
            if (l == "Español") return "Init ECU confirmado por J2534 ISO9141/K-line";
            if (l == "Deutsch") return "ECU-Init über J2534 ISO9141/K-line bestätigt";
            if (IsJapaneseLanguageName(l)) return "J2534 ISO9141/KラインでECU初期化を確認";
            return "ECU init confirmed over J2534 ISO9141/K-line";
        }


        private string TextReadOnly()
        {
            string l = SelectedUiLanguage();
            if (l == "Dansk") return "kun læsning";
            if (l == "Italiano") return "sola lettura";
            if (l == "Français") return "lecture seule";
            if (l == "Español") return "solo lectura";
            if (l == "Deutsch") return "nur Lesen";
            if (IsJapaneseLanguageName(l)) return "読\u53D6り専用";
            return "read-only";
        }

        /// <summary>
        /// Resets the panel for a vehicle-level selection. The info, parameter and actuator grids
        /// are assumed non-null, while the cycle and programming grids are null-checked before
        /// clearing.
        /// </summary>
        private void ShowVehicleInfo(VehicleItem v)
        {
            _infoGrid!.Rows.Clear();
            AddInfoRow("vehicle", DisplayModelName(v));
            // The counter starts at 1, one past the vehicle row added just above. ShowEcuInfo
            // starts at 0 because it adds no row before its upserts.
            int order = 1;
            UpsertInfoRowAtTop(ref order, "model_plug_type", GetModelPlugType(v));
            UpsertInfoRowAtTop(ref order, "supported_under_models", GetSupportedUnderModelsText(v));
            // A null ECU list is shown as a count of 0.
            AddInfoRow("ecu_count", (v.ecus?.Count ?? 0).ToString());
            AddInfoRow("source", v.source);
            _paramGrid!.Rows.Clear();
            _actuatorGrid!.Rows.Clear();
            if (_cycleGrid != null) _cycleGrid.Rows.Clear();
            if (_programmingGrid != null) _programmingGrid.Rows.Clear();
        }

        /// <summary>
        /// Everything is cleared first, so no rows or fault results from a previously selected ECU
        /// survive into this view.
        /// </summary>
        private void ShowEcuInfo(VehicleItem? vehicle, EcuCatalogItem? ecu)
        {
            _infoGrid!.Rows.Clear();
            _paramGrid!.Rows.Clear();
            _actuatorGrid!.Rows.Clear();
            if (_cycleGrid != null) _cycleGrid.Rows.Clear();
            if (_programmingGrid != null) _programmingGrid.Rows.Clear();
            ClearFaultResultsPlaceholder();

            if (vehicle != null)
            {
                // The upserted rows go to the top starting at position 0. The access row is
                // skipped for the all-scan ECU entry, and the pin row needs an ECU.
                int infoOrder = 0;
                UpsertInfoRowAtTop(ref infoOrder, "model_plug_type", GetModelPlugType(vehicle));
                if (ecu != null && !IsAllScanEcu(ecu)) UpsertInfoRowAtTop(ref infoOrder, "ecu_access", GetEcuAccessType(vehicle, ecu));
                if (ecu != null) UpsertInfoRowAtTop(ref infoOrder, "diagnostic_pin", GetEcuDiagnosticPinLabel(vehicle, ecu));
                UpsertInfoRowAtTop(ref infoOrder, "supported_under_models", GetSupportedUnderModelsText(vehicle));
            }
            if (ecu != null)
            {
                AddInfoRow("wsdc32_ecu_id", ecu.id);
                AddInfoRow("wsdc32_name", DisplayEcuName(ecu));
                AddInfoRow("directory", ecu.dir);
                AddInfoRow("help", ecu.helpDir);
                AddInfoRow("iso1", ecu.iso1);
                // The ISO2 address and its session row appear only when an address exists. If the
                // lines flag claims ISO2 but the address is blank, a note row is shown instead, so
                // no ISO2 selector is offered.
                if (HasIso2Address(ecu))
                {
                    AddInfoRow("iso2", ecu.iso2);
                    AddIsoSessionInfoRow(ecu);
                }
                else if (ecu.lines != null && ecu.lines.iso2)
                {
                    AddInfoRow("iso2_note", "ISO2 line flag present but iso2 address blank - no ISO2 selector exposed.");
                }
                AddInfoRow("lines", FormatLines(ecu.lines));
            }


            // Both the catalogue unlock and the ECU connection must be true before any function
            // rows are read. Otherwise the status asks the user to connect first.
            bool connected = _catalogueUnlocked && _ecuConnected;
            if (_currentDefinition != null)
            {
                AddInfoRow("definition_vehicle", _currentDefinition.vehicle);
                AddInfoRow("definition_ecu", DisplayEcuName(ecu));
                if (_currentDefinition.protocol != null)
                {
                    AddInfoRow("protocol", _currentDefinition.protocol.family);
                    AddInfoRow("baud", _currentDefinition.protocol.baud.ToString());
                    AddInfoRow("address", FormatValue(_currentDefinition.protocol.address));
                }
                if (_currentDefinition.j2534 != null)
                {
                    AddInfoRow("j2534_transport", _currentDefinition.j2534.transport);
                    AddInfoRow("j2534_init", _currentDefinition.j2534.initType);
                }

                // RefreshMappedTextRows rebuilds the parameter grid and calls the actuator, cycle
                // and programming loaders on its own. The connected branch below calls those
                // loaders again.
                AddLanguageInfoRows();
                RefreshMappedTextRows();

                if (connected)
                {
                    LoadDefinitionFaultRows();
                    LoadActuatorRowsFromDefinition();
                    LoadCycleRowsFromDefinition();
                    LoadProgrammingCodingRowsFromDefinition();
                    SetStatus("Loaded definition: " + _currentDefinition.vehicle + " / " + _currentDefinition.ecu);
                }
                else
                {
                    ClearFaultResultsPlaceholder();
                    SetStatus("ECU selected. Press Connect ECU in Main Diagnostics before reading functions.");
                }
            }
            else
            {
                // With no attached definition, a connected session still loads rows; the status
                // text says live vehicle communication is used in that case.
                AddInfoRow("definition", TextNoConvertedDefinition());

                if (connected)
                {
                    LoadDefinitionFaultRows();
                    LoadActuatorRowsFromDefinition();
                    LoadCycleRowsFromDefinition();
                    LoadProgrammingCodingRowsFromDefinition();
                    SetStatus("ECU selected. live vehicle communication is used when no J2534 JSON definition is attached.");
                }
                else
                {
                    ClearFaultResultsPlaceholder();
                    SetStatus("ECU selected. Press Connect ECU in Main Diagnostics before reading functions.");
                }
            }

            // This runs after all other rows are added, so the current connection rows end up
            // above everything built here. The VIN is refreshed afterwards.
            EnsureCurrentConnectionInfoRowsOnTop();
            RefreshVinFromDetection();
        }


        /// <summary>
        /// Lists the display names of every definition language that has at least one non-empty
        /// string list. For example, keys "ita" (menus filled) and "zh" (all lists empty) produce
        /// just "Italiano".
        /// </summary>
        private void AddLanguageInfoRows()
        {
            if (_currentDefinition == null || _currentDefinition.sourceMap == null || _currentDefinition.sourceMap.originalLanguages == null) return;
            Dictionary<string, OriginalLangData> langs = _currentDefinition.sourceMap.originalLanguages;
            string[] names = langs
                .Where(kv => kv.Value != null && HasAnyStrings(kv.Value))
                .Select(kv => LanguageDisplayName(kv.Key))
                .ToArray();
            if (names.Length > 0) AddInfoRow("_sd2_languages", string.Join(", ", names));
        }

        /// <summary>
        /// True when any of the four lists has an entry; a null list counts as empty.
        /// </summary>
        private static bool HasAnyStrings(OriginalLangData d)
        {
            return (d.menus != null && d.menus.Count > 0) ||
                   (d.screens != null && d.screens.Count > 0) ||
                   (d.tester != null && d.tester.Count > 0) ||
                   (d.errors != null && d.errors.Count > 0);
        }

        /// <summary>
        /// The code is lower-cased before matching, so "TED" gives "Deutsch". Unknown codes are
        /// returned unchanged in their original casing, and a null code returns null.
        /// </summary>
        private static string LanguageDisplayName(string code)
        {
            string c = (code ?? string.Empty).ToLowerInvariant();
            switch (c)
            {
                case "ing": return "English";
                case "ita": return "Italiano";
                case "fra": return "Français";
                case "spa": return "Español";
                case "ted": return "Deutsch";
                case "dan": return "Dansk";
                case "ja": return "日本語";
                case "jpn": return "日本語";
                case "zh": return "Chinese (inactive)";
                case "default": return "Default/TXT";
                default: return code;
            }
        }

        private void RefreshMappedTextRows()
        {
            // Nothing is cleared or rebuilt when either grid is missing.
            if (_paramGrid == null || _actuatorGrid == null) return;
            _paramGrid.Rows.Clear();
            if (_actuatorGrid != null) _actuatorGrid.Rows.Clear();
            // With no definition, both grids are left empty.
            if (_currentDefinition == null) return;

            // The language data looked up here is used only for the status message at the end.
            string langCode = SelectedLanguageCode();
            OriginalLangData? data = null;
            if (!string.IsNullOrEmpty(langCode) && _currentDefinition.sourceMap != null && _currentDefinition.sourceMap.originalLanguages != null)
            {
                _currentDefinition.sourceMap.originalLanguages.TryGetValue(langCode, out data);
            }


            // Parameters are sorted by translated display name, ignoring case, and capped at 500
            // rows. A null entry sorts with an empty key and is skipped in the loop below.
            if (HasParameterAccessForCurrentSelection())
            {
                List<ParameterDef> paramsForTable = ParametersForSelectedLanguage(_currentDefinition.parameters ?? new List<ParameterDef>())
                    .OrderBy(x => DisplayParameterName(x == null ? string.Empty : x.name), StringComparer.OrdinalIgnoreCase)
                    .Take(500)
                    .ToList();

                foreach (ParameterDef p in paramsForTable)
                {
                    if (p == null) continue;
                    // The value column shows the general text when present, otherwise the
                    // formatted address, or the id when the address is null. Units fall back to
                    // the type, then to an empty string.
                    string value = string.IsNullOrEmpty(p.general) ? FormatValue(p.address ?? p.id) : p.general;
                    string units = !string.IsNullOrEmpty(p.units) ? p.units : (p.type ?? string.Empty);
                    int pRow = _paramGrid.Rows.Add(ParameterRowValues(DisplayParameterName(p.name), "--", units, "--", "--", value, false));
                    // The returned index is range-checked before the graph cell is applied to that
                    // row.
                    if (pRow >= 0 && pRow < _paramGrid.Rows.Count) ApplyParameterGraphCell(_paramGrid.Rows[pRow]);
                }
            }
            else
            {
                // Without parameter access, the grid gets a single locked row explaining the
                // licence requirement.
                _paramGrid.Rows.Add(ParameterRowValues(ManualFunctionTranslation("Parameters locked", SelectedDisplayLanguageCode()), TextParametersLockedForModel(), string.Empty, "--", "--", string.Empty, false));
            }

            LoadActuatorRowsFromDefinition();
            LoadCycleRowsFromDefinition();
            LoadProgrammingCodingRowsFromDefinition();

            // The status changes only when the selected language has at least one string in the
            // definition.
            if (data != null && HasAnyStrings(data))
            {
                SetStatus("Language data loaded: " + LanguageDisplayName(langCode!));
            }
        }


        private string TextNoLicensedModels()
        {
            string l = SelectedUiLanguage();
            if (l == "Dansk") return "Denne licens åbner ingen køretøjsmodeller. Udsted en modellicens, AddOn Models eller PRO.";
            if (l == "Italiano") return "Questa licenza non sblocca nessun modello veicolo. Emetti una licenza modello, AddOn Models o PRO.";
            if (l == "Français") return "Cette licence ne déverrouille aucun modèle véhicule. Émettez une licence modèle, AddOn Models ou PRO.";
            if (l == "Español") return "Esta licencia no desbloquea ningún modelo de vehículo. Emita una licencia de modelo, AddOn Models o PRO.";
            if (l == "Deutsch") return "Diese Lizenz schaltet kein Fahrzeugmodell frei. Stellen Sie eine Modelllizenz, AddOn Models oder PRO aus.";
            if (IsJapaneseLanguageName(l)) return "このライセンスでは車両モデルが解除されません。モデルライセンス、AddOn Models、またはPROを発行してください。";
            return "This license does not unlock any vehicle models. Issue a model license, AddOn Models, or PRO.";
        }

        /// <summary>
        /// The model suffix is added only for a non-blank name; model "X" in English gives
        /// "...Model Specific License or PRO (X).". There is no Japanese branch, so a Japanese
        /// selection gets the English text.
        /// </summary>
        private string TextParametersLockedForModel()
        {
            string l = SelectedUiLanguage();
            string modelName = CurrentSelectedModelNameForLicense();
            string modelSuffix = !string.IsNullOrWhiteSpace(modelName) ? " (" + modelName + ")" : string.Empty;
            if (l == "Dansk") return "Parametre kræver Model Specific License eller PRO" + modelSuffix + ".";
            if (l == "Italiano") return "I parametri richiedono Model Specific License o PRO" + modelSuffix + ".";
            if (l == "Français") return "Les paramètres nécessitent Model Specific License ou PRO" + modelSuffix + ".";
            if (l == "Español") return "Los parámetros requieren Model Specific License o PRO" + modelSuffix + ".";
            if (l == "Deutsch") return "Parameter erfordern Model Specific License oder PRO" + modelSuffix + ".";
            return "Parameters require Model Specific License or PRO" + modelSuffix + ".";
        }

        private string TextUnavailable()
        {
            string l = SelectedUiLanguage();
            if (l == "Dansk") return "Ikke tilgængelig";
            if (l == "Italiano") return "Non disponibile";
            if (l == "Français") return "Indisponible";
            if (l == "Español") return "No disponible";
            if (l == "Deutsch") return "Nicht verfügbar";
            if (IsJapaneseLanguageName(l)) return "利用不可";
            return "Unavailable";
        }

        private string TextNoActuatorsMapped()
        {
            string l = SelectedUiLanguage();
            if (l == "Dansk") return "Ingen aktuatortests mappet";
            if (l == "Italiano") return "Nessun test attuatore mappato";
            if (l == "Français") return "Aucun test actionneur mappé";
            if (l == "Español") return "No hay pruebas de actuadores mapeadas";
            if (l == "Deutsch") return "Keine Aktuatortests zugeordnet";
            if (IsJapaneseLanguageName(l)) return "アクチュエータテストなし";
            return "No actuator tests";
        }

        private string TextNoCyclesMapped()
        {
            string l = SelectedUiLanguage();
            if (l == "Dansk") return "Ingen cyklus-/servicerutiner mappet";
            if (l == "Italiano") return "Nessuna routine ciclo/servizio mappata";
            if (l == "Français") return "Aucune routine cycle/service mappée";
            if (l == "Español") return "No hay rutinas de ciclo/servicio mapeadas";
            if (l == "Deutsch") return "Keine Zyklus-/Serviceroutinen zugeordnet";
            if (IsJapaneseLanguageName(l)) return "サイクル/サービスルーチンなし";
            return "No cycle/service routines";
        }

        private string TextOnlyRealDiagnosisMetadata()
        {
            string l = SelectedUiLanguage();
            if (l == "Dansk") return "Kun ægte aktiv diagnose-metadata vises her.";
            if (l == "Italiano") return "Qui vengono mostrati solo metadati reali di diagnosi attiva.";
            if (l == "Français") return "Seules les vraies métadonnées de diagnostic actif sont affichées ici.";
            if (l == "Español") return "Aquí solo se muestran metadatos reales de diagnóstico activo.";
            if (l == "Deutsch") return "Hier werden nur echte Aktivdiagnose-Metadaten angezeigt.";
            if (IsJapaneseLanguageName(l)) return "ここには実際のアクティブ診断メタデータのみ表示されます。";
            return "Only real active diagnosis metadata is shown here.";
        }

        private string TextOnlyRealCycleMetadata()
        {
            string l = SelectedUiLanguage();
            if (l == "Dansk") return "Kun ægte cyklus-metadata vises her.";
            if (l == "Italiano") return "Qui vengono mostrati solo metadati reali dei cicli.";
            if (l == "Français") return "Seules les vraies métadonnées de cycle sont affichées ici.";
            if (l == "Español") return "Aquí solo se muestran metadatos reales de ciclos.";
            if (l == "Deutsch") return "Hier werden nur echte Zyklus-Metadaten angezeigt.";
            if (IsJapaneseLanguageName(l)) return "ここには実際のサイクルメタデータのみ表示されます。";
            return "Only real cycle metadata is shown here.";
        }

        /// <summary>
        /// Strips whitespace and surrounding quotes, translates into the display language
        /// (defaulting to "ing"), and falls back to the cleaned raw text when the translation is
        /// blank.
        /// </summary>
        private string DisplayFunctionName(string raw)
        {
            string c = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(c)) return string.Empty;
            string langCode = SelectedDisplayLanguageCode();
            if (string.IsNullOrWhiteSpace(langCode)) langCode = "ing";
            string display = TranslateFunctionString(c, langCode);
            return CleanFunctionDisplayTitle(!string.IsNullOrWhiteSpace(display) ? display : c);
        }

        /// <summary>
        /// Keeps a row when its language can't be determined, when it contains the wanted code, or
        /// when its only code is "default". Any exception also keeps it. Codes {"ita","fra"} with
        /// wanted "ing" give false.
        /// </summary>
        private bool IsPreferredLanguageRow(string raw)
        {
            try
            {
                string wanted = SelectedLanguageCode();
                if (string.IsNullOrWhiteSpace(wanted)) wanted = "ing";

                HashSet<string> codes = StringLanguageCodes(raw);
                if (codes.Count == 0) return true;
                if (codes.Contains(wanted)) return true;
                if (codes.Count == 1 && codes.Contains("default")) return true;
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// A lower score is better: wanted language 0, English 5, default 10, undetermined 20, any
        /// other language 50. Codes {"fra","ing"} with wanted "ita" score 5. An undetermined string
        /// outranks one known to be in a different language.
        /// </summary>
        private int LanguagePreferenceScore(string raw)
        {
            try
            {
                string wanted = SelectedLanguageCode();
                if (string.IsNullOrWhiteSpace(wanted)) wanted = "ing";

                HashSet<string> codes = StringLanguageCodes(raw);
                if (codes.Count == 0) return 20;
                if (codes.Contains(wanted)) return 0;
                if (codes.Contains("ing")) return 5;
                if (codes.Contains("default")) return 10;
                return 50;
            }
            catch
            {
                return 20;
            }
        }

        /// <summary>
        /// Collects every definition language key whose menus, screens, tester or errors lists
        /// contain the cleaned string, compared without case. The keyword guess is used only when
        /// none match. Exceptions are swallowed, and whatever was gathered so far is returned.
        /// </summary>
        private HashSet<string> StringLanguageCodes(string raw)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string wanted = CleanText(raw).Trim().Trim('"', '\'').Trim();
                if (string.IsNullOrWhiteSpace(wanted)) return result;

                if (_currentDefinition != null && _currentDefinition.sourceMap != null && _currentDefinition.sourceMap.originalLanguages != null)
                {
                    foreach (KeyValuePair<string, OriginalLangData> kv in _currentDefinition.sourceMap.originalLanguages)
                    {
                        if (kv.Value == null) continue;
                        if (LanguageListContains(kv.Value.menus, wanted)
                            || LanguageListContains(kv.Value.screens, wanted)
                            || LanguageListContains(kv.Value.tester, wanted)
                            || LanguageListContains(kv.Value.errors, wanted))
                        {
                            result.Add(kv.Key);
                        }
                    }
                }

                if (result.Count == 0)
                {
                    string guessed = GuessFunctionLanguageCode(wanted);
                    if (!string.IsNullOrWhiteSpace(guessed)) result.Add(guessed);
                }
            }
            catch { }
            return result;
        }


        /// <summary>
        /// String.Contains here is ordinal and case-sensitive, and every phrase is lowercase and
        /// unaccented, so matching depends on FoldDuplicateKeyText returning text in that form.
        /// </summary>
        private static string GuessFunctionLanguageCode(string raw)
        {
            string folded = FoldDuplicateKeyText(raw);
            if (string.IsNullOrWhiteSpace(folded)) return string.Empty;

            // Languages are tested in a fixed order (English, French, Italian, Spanish, then
            // German), so text containing phrases from several languages gets the first match. No
            // match returns an empty string.
            if (folded.Contains("odometer zero") || folded.Contains("automatic dashboard diagnosis") || folded.Contains("warning lights") || folded.Contains("multi function display") || folded.Contains("pointers") || folded.Contains("fuel led") || folded.Contains("ecu configuration") || folded.Contains("statistical data transfer") || folded.Contains("initialising") || folded.Contains("initialization") || folded.Contains("error check") || folded.Contains("iso code check")) return "ing";
            if (folded.Contains("remise a zero odometre") || folded.Contains("temoins") || folded.Contains("afficheur") || folded.Contains("donnees") || folded.Contains("transfert") || folded.Contains("configuration des") || folded.Contains("configuration boitier") || folded.Contains("controle code iso") || folded.Contains("controle erreurs") || folded.Contains("initialisation") || folded.Contains("tableau de bord")) return "fra";
            if (folded.Contains("azzeramento odometro") || folded.Contains("multispia") || folded.Contains("lancette") || folded.Contains("carburante") || folded.Contains("cruscotto") || folded.Contains("controllo codice iso") || folded.Contains("controllo errori") || folded.Contains("inizializzazione") || folded.Contains("dati statistici")) return "ita";
            if (folded.Contains("aceramiento odometro") || folded.Contains("testigos") || folded.Contains("agujas") || folded.Contains("cuentakilometros") || folded.Contains("salpicadero") || folded.Contains("control codigo iso") || folded.Contains("control errores") || folded.Contains("inicializacion") || folded.Contains("datos estadisticos")) return "spa";
            if (folded.Contains("nulleinstellung") || folded.Contains("hodometer") || folded.Contains("mehrfachleuchtendisplay") || folded.Contains("kraftstoff") || folded.Contains("anzeiger") || folded.Contains("kontrollleuchten") || folded.Contains("initialisierung") || folded.Contains("statistische daten")) return "ted";
            return string.Empty;
        }

        /// <summary>
        /// Both the value and each entry are cleaned the same way, then compared ignoring case. A
        /// null list or a blank value returns false.
        /// </summary>
        private static bool LanguageListContains(List<string>? list, string value)
        {
            if (list == null || string.IsNullOrWhiteSpace(value)) return false;
            string wanted = CleanText(value).Trim().Trim('"', '\'').Trim();
            for (int i = 0; i < list.Count; i++)
            {
                string got = CleanText(list[i]).Trim().Trim('"', '\'').Trim();
                if (string.Equals(got, wanted, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }




        /// <summary>
        /// Used for parameter names, which need an extra fallback beyond DisplayFunctionName.
        /// </summary>
        private string DisplayParameterName(string raw)
        {
            string c = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(c)) return string.Empty;
            string langCode = SelectedDisplayLanguageCode();
            if (string.IsNullOrWhiteSpace(langCode)) langCode = "ing";

            string display = TranslateFunctionString(c, langCode);
            // The definition's translation is accepted only when it differs from the input. An
            // unchanged result is treated as no translation.
            if (!string.IsNullOrWhiteSpace(display) && !string.Equals(display, c, StringComparison.OrdinalIgnoreCase))
                return CleanFunctionDisplayTitle(display);

            // ManualParameterTranslation supplies canonical English text. It is returned directly
            // for "ing" or "en", and otherwise translated to the target. "jpn" is mapped to "ja",
            // so langCode "jpn" with no definition translation yields the manual English
            // translated to "ja".
            string manual = ManualParameterTranslation(c);
            if (string.Equals(langCode, "ing", StringComparison.OrdinalIgnoreCase) || string.Equals(langCode, "en", StringComparison.OrdinalIgnoreCase))
                return CleanFunctionDisplayTitle(manual);
            if (string.Equals(langCode, "ja", StringComparison.OrdinalIgnoreCase) || string.Equals(langCode, "jpn", StringComparison.OrdinalIgnoreCase))
                return CleanFunctionDisplayTitle(TranslateCanonicalEnglishFunctionToTarget(manual, "ja"));
            return CleanFunctionDisplayTitle(TranslateCanonicalEnglishFunctionToTarget(manual, langCode));
        }
    }
}
