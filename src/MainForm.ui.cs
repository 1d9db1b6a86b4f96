/*
 * Builds the main form's ECU selection and connection panels, and relabels its panels, buttons,
 * tabs and grid headers for the chosen interface language. The ECU combo and the ISO address
 * selector pass the chosen ECU into shared form state through their handlers. That state includes
 * _currentVehicle, _currentCatalogEcu and the simulation-faults flag, and settings are saved
 * unless selections are being loaded. ApplyLanguage reads SelectedUiLanguage once and picks each
 * caption from a nested conditional, then calls ApplyGridLanguage for column headers. It finishes
 * by running a text pass over the form and, for Japanese only, switching fonts when one of a
 * preferred set of families is installed. The small Text...Title helpers each return one caption,
 * with English as the fallback for any unrecognised language name.
 */
using System;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;

namespace JallaLix
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Lays out the ECU group as one full-width column of three 28-pixel rows: the VIN row, the
        /// ECU combo and the ISO route combo. The top padding of 34, against 6 at the bottom,
        /// pushes the rows downward inside _ecuPanel.
        /// </summary>
        private void BuildEcuPanel()
        {
            var box = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 34, 12, 6), Margin = new Padding(0), ColumnCount = 1, RowCount = 3 };
            box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            box.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            box.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            box.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

            // The VIN row is a nested two-column table: a fixed 36-pixel column for the label and
            // the remaining width for the text box.
            var vinRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0), Padding = new Padding(0) };
            vinRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36));
            vinRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            _vinLabel = new Label { Text = "VIN", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0) };
            // MaxLength caps the typed chassis number at 20 characters. The same 24-pixel height
            // is used as both Height and MinimumSize, so the box lines up with the combo boxes
            // below it.
            _vinTextBox = new TextBox { Dock = DockStyle.Fill, MaxLength = 20, Margin = new Padding(0), Height = 24, MinimumSize = new Size(0, 24) };
            // Every change to the VIN text goes to OnVinTextBoxTextChanged, including a change
            // made by assigning Text in code, since TextChanged fires for both.
            _vinTextBox.TextChanged += (a, b) => OnVinTextBoxTextChanged();
            vinRow.Controls.Add(_vinLabel, 0, 0);
            vinRow.Controls.Add(_vinTextBox, 1, 0);
            box.Controls.Add(vinRow, 0, 0);

            // IntegralHeight is off so the drop-down list is not rounded to whole items. Height is
            // pinned to the same 24 pixels as the VIN box.
            _ecuCombo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true, Margin = new Padding(0), Height = 24, IntegralHeight = false };
            _ecuCombo.MinimumSize = new Size(0, 24);
            _ecuCombo.MaximumSize = new Size(10000, 24);
            // The Format handler replaces the text the combo shows for each item with the result
            // of DisplayEcuComboName, and the stored item is left unchanged. Because of the as
            // cast, an item that is not an EcuCatalogItem reaches DisplayEcuComboName as null.
            _ecuCombo.Format += (sender, e) => { e.Value = DisplayEcuComboName(e.ListItem as EcuCatalogItem); };

            // The ISO route label and combo start hidden. The route combo has formatting turned
            // off, so no Format handler shapes its item text.
            _isoRouteLabel = new Label { Text = "", Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft, ForeColor = Color.DimGray, Visible = false };
            _isoRouteCombo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = false, Visible = false };
            // Reacts to a new ISO address choice by redrawing the ECU info for the current vehicle
            // and ECU, then logging the chosen address.
            _isoRouteCombo.SelectedIndexChanged += (a, b) =>
            {
                // _updatingIsoRouteSelector guards code that refills or reselects the route combo.
                // While it is set, index changes neither redraw the info nor write to the log.
                if (_updatingIsoRouteSelector)
                    return;
                // Nothing happens until both a vehicle and a catalog ECU are current, so a route
                // change before an ECU is selected is ignored rather than handed to ShowEcuInfo.
                if (_currentVehicle != null && _currentCatalogEcu != null)
                {
                    // The info is redrawn first, and the log line then records the route text read
                    // back from the selector.
                    ShowEcuInfo(_currentVehicle, _currentCatalogEcu);
                    AppendLog("Selected ISO address: " + GetSelectedIsoRouteDisplay());
                }
            };
            box.Controls.Add(_ecuCombo, 0, 1);
            box.Controls.Add(_isoRouteCombo, 0, 2);
            _ecuPanel.Controls.Add(box);

            // Changing the ECU first clears _simulationFaultsLoadedIntoMainDiagnostics, so
            // simulated faults loaded for the previous ECU count as not loaded, and then
            // SelectCurrentEcu applies the new choice. Settings are written only while
            // _loadingSelections is false, so restoring saved selections does not save them again
            // in the middle of the restore.
            _ecuCombo.SelectedIndexChanged += (a, b) => { _simulationFaultsLoadedIntoMainDiagnostics = false; SelectCurrentEcu(); if (!_loadingSelections) SaveSettings(); };
        }

        /// <summary>
        /// Fills the connection group with a single Connect ECU button that stretches across the
        /// padded inner panel.
        /// </summary>
        private void BuildConnectionPanel()
        {
            // The top padding of 24 matches the height of the ECU row controls.
            var box = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16, 24, 16, 18)
            };

            // The sizing from MakeActionButton is overridden next: the button fills the panel, is
            // at least 68 pixels tall, and may grow up to 4096 by 4096 pixels.
            _connectEcuButton = MakeActionButton("Connect ECU", 0);
            _connectEcuButton.Dock = DockStyle.Fill;
            _connectEcuButton.MinimumSize = new Size(0, 68);
            _connectEcuButton.MaximumSize = new Size(4096, 4096);
            box.Controls.Add(_connectEcuButton);

            _connectionPanel.Controls.Add(box);
            // UpdateConnectButtonUi runs only after the button exists and its click handler is
            // wired. Its display is therefore refreshed once at build time, not only on a later
            // state change.
            _connectEcuButton.Click += (a, b) => ConnectSelectedEcuWithProgress();
            UpdateConnectButtonUi();
        }

        /// <summary>
        /// Relabels the form for the language returned by SelectedUiLanguage. Each caption comes
        /// from a conditional that tests Japanese first, then Danish, Italian, French, Spanish and
        /// German, and falls back to English. For example, "Deutsch" fails the first five tests on
        /// the model panel and yields "Marke / Modell". Japanese is matched through
        /// IsJapaneseLanguageName, while the other languages need an exact, case-sensitive name.
        /// Each control is null-checked before its text is set, so the method can run before every
        /// panel is built.
        /// </summary>
        private void ApplyLanguage()
        {
            string lang = SelectedUiLanguage();
            bool danish = lang == "Dansk";
            bool italian = lang == "Italiano";
            bool french = lang == "Français";
            bool spanish = lang == "Español";
            bool german = lang == "Deutsch";
            bool japanese = IsJapaneseLanguageName(lang);

            UpdateWindowTitleWithVin();
            // This panel caption and the Check VCI button text stay the same in every language.
            if (_j2534Panel != null)
                _j2534Panel.Text = "SDconnect";
            if (_modelPanel != null)
                _modelPanel.Text = !japanese
                    ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Brand / Model" : "Marke / Modell") : "Marca / Modelo") : "Marque / ModÃ¨le") : "Brand / Modello") : "Brand / Model")
                    : "Ã£Æ’â€“Ã£Æ’Â©Ã£Æ’Â³Ã£Æ’â€° / Ã£Æ’Â¢Ã£Æ’â€¡Ã£Æ’Â«";
            if (_ecuPanel != null)
                _ecuPanel.Text = !japanese
                    ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Control Unit (ECU)" : "SteuergerÃ¤t (ECU)") : "Unidad ECU") : "Calculateur (ECU)") : "Centralina (ECU)") : "Styreenhed (ECU)")
                    : "Ã£â€šÂ³Ã£Æ’Â³Ã£Æ’Ë†Ã£Æ’Â\u00ADÃ£Æ’Â¼Ã£Æ’Â«Ã£Æ’Â¦Ã£Æ’â€¹Ã£Æ’Æ’Ã£Æ’Ë† (ECU)";
            if (_vinLabel != null)
                _vinLabel.Text = !japanese
                    ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "VIN" : "FIN") : "Bastidor") : "VIN") : "Telaio") : "Stelnr.")
                    : "VIN";
            if (_connectionPanel != null)
                _connectionPanel.Text = !japanese
                    ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Connection" : "Verbindung") : "ConexiÃƒÂ³n") : "Connexion") : "Connessione") : "Forbindelse")
                    : "Ã¦Å½Â¥Ã§Â¶Å¡";
            if (_sessionPanel != null)
                _sessionPanel.Text = !japanese
                    ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Main Diagnostics" : "Diagnose") : "DiagnÃƒÂ³stico") : "Diagnostic") : "Diagnosi") : "Hoveddiagnose")
                    : "Ã£Æ’Â¡Ã£â€šÂ¤Ã£Æ’Â³Ã¨Â¨ÂºÃ¦â€“Â\u00AD";
            if (_checkVciButton != null)
                _checkVciButton.Text = "Check VCI";
            // The connect button caption is not chosen here; UpdateConnectButtonUi sets it.
            UpdateConnectButtonUi();
            // The live button is relabelled only while _liveTimer is stopped, so a language change
            // during live data keeps the caption set for the running state.
            if (_liveButton != null && !_liveTimer.Enabled)
                _liveButton.Text = !japanese
                    ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "â–¶  Start Live Data" : "â–¶  Live-Daten starten") : "â–¶  Iniciar datos") : "â–¶  DÃ©marrer donnÃ©es") : "â–¶  Avvia dati live") : "â–¶  Start livedata")
                    : "â–¶  Ã£Æ’Â©Ã£â€šÂ¤Ã£Æ’â€“Ã£Æ’â€¡Ã£Æ’Â¼Ã£â€šÂ¿Ã©â€“â€¹Ã¥Â§â€¹";
            if (_readParamsButton != null)
                _readParamsButton.Text = !japanese
                    ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Read Parameters" : "Parameter lesen") : "Leer parÃƒÂ¡metros") : "Lire paramÃ¨tres") : "Leggi parametri") : "LÃ¦s parametre")
                    : "Ã£Æ’â€˜Ã£Æ’Â©Ã£Æ’Â¡Ã£Æ’Â¼Ã£â€šÂ¿Ã¨ÂªÂ\u00ADÃ¥Â\u008Fâ€“";
            if (_readFaultsButton != null)
                _readFaultsButton.Text = !japanese
                    ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Read Faults" : "Fehler lesen") : "Leer errores") : "Lire dÃ©fauts") : "Leggi errori") : "LÃ¦s fejl")
                    : "Ã¦â€¢â€¦Ã©Å¡Å“Ã¨ÂªÂ\u00ADÃ¥Â\u008Fâ€“";
            if (_clearFaultsButton != null)
                _clearFaultsButton.Text = !japanese
                    ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Clear Results" : "Ergebnisse lÃ¶schen") : "Borrar resultados") : "Effacer rÃ©sultats") : "Cancella risultati") : "Ryd resultater")
                    : "Ã§ÂµÂ\u0090Ã¦Å¾Å“Ã£â€šÂ¯Ã£Æ’ÂªÃ£â€šÂ¢";
            if (_printButton != null)
                _printButton.Text = !japanese
                    ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Print" : "Drucken") : "Imprimir") : "Imprimer") : "Stampa") : "Print")
                    : "Ã¥Â\u008DÂ°Ã¥Ë†Â·";
            if (_saveReportButton != null)
                _saveReportButton.Text = !japanese
                    ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Save Report" : "Bericht speichern") : "Guardar informe") : "Enregistrer rapport") : "Salva rapporto") : "Gem rapport")
                    : "Ã£Æ’Â¬Ã£Æ’Â\u009DÃ£Æ’Â¼Ã£Æ’Ë†Ã¤Â¿Â\u009DÃ¥Â\u00ADËœ";
            // Several captions come from the Text...Title helpers, which read SelectedUiLanguage
            // again instead of using lang.
            if (_openHelpButton != null)
                _openHelpButton.Text = TextFaultFindingTitle();
            if (_simulationFaultsButton != null)
                _simulationFaultsButton.Text = !japanese
                    ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Faults" : "Fehler") : "Fallas") : "DÃ©fauts") : "Errori") : "Fejl")
                    : "Ã¦â€¢â€¦Ã©Å¡Å“";
            // The visibility of the simulation faults button is recomputed right after its caption
            // is set.
            UpdateSimulationFaultsButtonVisibility();
            if (_saveRawLogButton != null)
                _saveRawLogButton.Text = TextSaveReportWindowTitle();
            if (_clearLogButton != null)
                _clearLogButton.Text = TextClearLogTitle();
            if (_liveRecordSwitch != null)
                _liveRecordSwitch.Text = TextLiveRecordTitle();
            if (_developerModeSwitch != null)
                _developerModeSwitch.Text = TextDeveloperModeTitle();
            if (_saveLiveRecordingButton != null)
                _saveLiveRecordingButton.Text = TextSaveLiveRecordingTitle();
            if (_playLiveRecordingButton != null)
                _playLiveRecordingButton.Text = TextPlaybackTitle();
            if (_actuatorsGroupBox != null)
                _actuatorsGroupBox.Text = TextActuatorsTitle();
            if (_cyclesGroupBox != null)
                _cyclesGroupBox.Text = TextCyclesTitle();
            if (_ecuProceduresGroupBox != null)
                _ecuProceduresGroupBox.Text = TextEcuProceduresTitle();
            if (_procedureGuideGroupBox != null)
                _procedureGuideGroupBox.Text = TextProcedureGuideTitle();

            // The model and ECU combos are refreshed here, so their displayed item names are
            // rebuilt under the new language.
            RefreshModelComboDisplay();
            RefreshEcuComboDisplay();
            if (_viewFaultsButton != null)
                _viewFaultsButton.Text = !japanese
                    ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Fault Results" : "Fehler") : "Errores") : "DÃ©fauts") : "Errori") : "Fejlresultater")
                    : "Ã¦â€¢â€¦Ã©Å¡Å“Ã§ÂµÂ\u0090Ã¦Å¾Å“";
            if (_viewParamsButton != null)
                _viewParamsButton.Text = !japanese
                    ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Parameters" : "Parameter") : "ParÃƒÂ¡metros") : "ParamÃ¨tres") : "Parametri") : "Parametre")
                    : "Ã£Æ’â€˜Ã£Æ’Â©Ã£Æ’Â¡Ã£Æ’Â¼Ã£â€šÂ¿";
            // The lock text is also updated when the language changes.
            UpdateLicenseLockedUi();
            // Tab captions are set only when at least two tab pages exist, and the third only when
            // it exists. The first tab is "Log" in every language.
            if (_tabs != null && _tabs.TabPages.Count >= 2)
            {
                _tabs.TabPages[0].Text = "Log";
                _tabs.TabPages[1].Text = !japanese
                    ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "ECU Info" : "ECU-Info") : "Info ECU") : "Infos ECU") : "Info ECU") : "ECU-info")
                    : "ECUÃ¦Æ’â€¦Ã¥Â\u00A0Â±";
                if (_tabs.TabPages.Count >= 3)
                    _tabs.TabPages[2].Text = !japanese
                        ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Native Provider" : "Nativer Provider") : "Proveedor nativo") : "Fournisseur natif") : "Provider nativo") : "Native Provider")
                        : "Ã£Æ’Â\u008DÃ£â€šÂ¤Ã£Æ’â€\u00A0Ã£â€šÂ£Ã£Æ’â€“Ã£Æ’â€”Ã£Æ’Â\u00ADÃ£Æ’Â\u0090Ã£â€šÂ¤Ã£Æ’â‚¬Ã£Æ’Â¼";
            }

            // These closing steps run after all the captions above are set. They relabel grid
            // headers and fault catalogue rows, update the license lock text, run
            // SanitizeVisibleUiText over the whole form, and last apply the Japanese font swap,
            // which changes fonts but leaves texts alone.
            ApplyGridLanguage(lang);
            RefreshFaultCatalogueRowsLanguage();
            UpdateLicenseLockedUi();
            SanitizeVisibleUiText(this);
            ApplyJapaneseReviewFontIfNeeded();
        }

        /// <summary>
        /// Japanese review font fallback.
        /// Prefers Meiryo UI/Yu Gothic UI when present. On systemer uden dedikerede
        /// Japanese UI-fonts falder Windows tilbage til dets standard-UI font; det er fint til review.
        /// </summary>
        private void ApplyJapaneseReviewFontIfNeeded()
        {
            // Any exception, including one from IsJapaneseUiLanguage or the recursive font pass,
            // is caught here, so font handling cannot interrupt ApplyLanguage. The check uses
            // IsJapaneseUiLanguage, not the lang string that ApplyLanguage read.
            try
            {
                if (!IsJapaneseUiLanguage())
                    return;

                // Families are tried in this order and the first one found wins. A missing family
                // usually does not throw, because System.Drawing substitutes a default family. The
                // created font's FontFamily.Name is therefore compared with the requested name,
                // ignoring case, to tell a real match from a substitute.
                string[] preferred = new string[] { "Yu Gothic UI", "Yu Gothic", "Meiryo UI", "Meiryo", "MS UI Gothic" };
                string selected = "";
                foreach (string fam in preferred)
                {
                    try
                    {
                        // Each probe font is disposed straight after the name check. If the
                        // constructor throws for one family, the loop simply moves on to the next.
                        using (Font f = new Font(fam, 9F))
                        {
                            if (string.Equals(f.FontFamily.Name, fam, StringComparison.OrdinalIgnoreCase)) { selected = fam; break; }
                        }
                    }
                    catch { }
                }
                // When none of the five families matches, all fonts stay as they are.
                if (string.IsNullOrWhiteSpace(selected))
                    return;

                ApplyFontRecursive(this, selected);
            }
            catch { }
        }

        /// <summary>
        /// Walks the control tree depth-first and gives each control a new font of the given
        /// family, keeping its current size and style. A control reporting no font gets 9-point
        /// regular. If a control's new font cannot be created it keeps its old one, but its
        /// children are still visited.
        /// </summary>
        private void ApplyFontRecursive(Control control, string family)
        {
            if (control == null || string.IsNullOrWhiteSpace(family)) return;
            try
            {
                float size = control.Font != null ? control.Font.Size : 9F;
                FontStyle style = control.Font != null ? control.Font.Style : FontStyle.Regular;
                control.Font = new Font(family, size, style);
            }
            catch { }
            foreach (Control child in control.Controls)
                ApplyFontRecursive(child, family);
        }

        /// <summary>
        /// Returns the Type column header. Any language name not listed gets the English "Type".
        /// </summary>
        private string TextTypeColumnTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Type";
            if (lang == "Italiano") return "Tipo";
            if (lang == "Français") return "Type";
            if (lang == "Español") return "Tipo";
            if (lang == "Deutsch") return "Typ";
            if (IsJapaneseLanguageName(lang)) return "Ã£â€šÂ¿Ã£â€šÂ¤Ã£Æ’â€”";
            return "Type";
        }
        /// <summary>
        /// Returns the Code column header; French and German share the English "Code".
        /// </summary>
        private string TextCodeColumnTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Kode";
            if (lang == "Italiano") return "Codice";
            if (lang == "Français") return "Code";
            if (lang == "Español") return "CÃƒÂ³digo";
            if (lang == "Deutsch") return "Code";
            if (IsJapaneseLanguageName(lang)) return "Ã£â€šÂ³Ã£Æ’Â¼Ã£Æ’â€°";
            return "Code";
        }
        /// <summary>
        /// Uses the same matching order as the other helpers: exact names first, then
        /// IsJapaneseLanguageName, then English.
        /// </summary>
        private string TextDescriptionColumnTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Beskrivelse";
            if (lang == "Italiano") return "Descrizione";
            if (lang == "Français") return "Description";
            if (lang == "Español") return "DescripciÃƒÂ³n";
            if (lang == "Deutsch") return "Beschreibung";
            if (IsJapaneseLanguageName(lang)) return "Ã¨ÂªÂ¬Ã¦ËœÅ½";
            return "Description";
        }

        /// <summary>
        /// Sets headers only on grids that exist and have at least as many columns as the code
        /// indexes. A grid with fewer columns is skipped entirely rather than partly relabelled.
        /// Unlike the Text...Title helpers, this method takes its language from the lang parameter.
        /// </summary>
        private void ApplyGridLanguage(string lang)
        {
            bool danish = lang == "Dansk";
            bool italian = lang == "Italiano";
            bool french = lang == "Français";
            bool spanish = lang == "Español";
            bool german = lang == "Deutsch";
            bool japanese = IsJapaneseLanguageName(lang);

            string codeCol = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Code" : "Code") : "CÃƒÂ³digo") : "Code") : "Codice") : "Kode") : "Ã£â€šÂ³Ã£Æ’Â¼Ã£Æ’â€°";
            string descCol = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Description" : "Beschreibung") : "DescripciÃƒÂ³n") : "Description") : "Descrizione") : "Beskrivelse") : "Ã¨ÂªÂ¬Ã¦ËœÅ½";
            string faultTitle = TextFaultFindingTitle();
            string fieldCol = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Field" : "Feld") : "Campo") : "Champ") : "Campo") : "Felt") : "Ã©Â\u00A0â€¦Ã§â€ºÂ®";
            string valueCol = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Value" : "Wert") : "Valor") : "Valeur") : "Valore") : "VÃ¦rdi") : "Ã¥â‚¬Â¤";
            string nameCol = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Name" : "Name") : "Nombre") : "Nom") : "Nome") : "Navn") : "Ã¥Â\u0090Â\u008DÃ§Â§Â°";
            string unitCol = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Unit" : "Einheit") : "Unidad") : "UnitÃ©") : "UnitÃƒÂ\u00A0") : "Enhed") : "Ã¥Â\u008DËœÃ¤Â½Â\u008D";
            string addrCol = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Address" : "Adresse") : "DirecciÃƒÂ³n") : "Adresse") : "Indirizzo") : "Adresse") : "Ã£â€šÂ¢Ã£Æ’â€°Ã£Æ’Â¬Ã£â€šÂ¹";
            string commentCol = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Comment" : "Kommentar") : "Comentario") : "Commentaire") : "Commento") : "Kommentar") : "Ã£â€šÂ³Ã£Æ’Â¡Ã£Æ’Â³Ã£Æ’Ë†";

            // The fourth header reuses the fault-finding title. ConfigureFaultResultsGridColumns
            // runs after the headers are assigned.
            if (_faultResultsGrid != null && _faultResultsGrid.Columns.Count >= 4)
            {
                _faultResultsGrid.Columns[0].HeaderText = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Type" : "Typ") : "Tipo") : "Type") : "Tipo") : "Type") : "Ã£â€šÂ¿Ã£â€šÂ¤Ã£Æ’â€”";
                _faultResultsGrid.Columns[1].HeaderText = codeCol;
                _faultResultsGrid.Columns[2].HeaderText = descCol;
                _faultResultsGrid.Columns[3].HeaderText = faultTitle;
                ConfigureFaultResultsGridColumns();
            }
            if (_infoGrid != null && _infoGrid.Columns.Count >= 2)
            {
                _infoGrid.Columns[0].HeaderText = fieldCol;
                _infoGrid.Columns[1].HeaderText = valueCol;
                // RelabelInfoRows runs only when the info grid passed the two-column check.
                RelabelInfoRows();
            }
            if (_paramGrid != null && _paramGrid.Columns.Count >= 7)
            {
                _paramGrid.Columns[0].HeaderText = nameCol;
                _paramGrid.Columns[1].HeaderText = valueCol;
                _paramGrid.Columns[2].HeaderText = unitCol;
                // "Min." is the same in every language. The Max header has no Japanese test, so
                // Japanese fails all five language tests and shows "Max".
                _paramGrid.Columns[3].HeaderText = "Min.";
                _paramGrid.Columns[4].HeaderText = !danish ? (!italian ? (!french ? (!spanish ? (!german ? "Max" : "Max") : "MÃƒÂ¡x.") : "Max") : "Max") : "Maks.";
                _paramGrid.Columns[5].HeaderText = addrCol;
                _paramGrid.Columns[6].HeaderText = TextViewParameterButton();
                // The eighth Select column is optional and is labelled only when present.
                if (_paramGrid.Columns.Count >= 8)
                    _paramGrid.Columns[7].HeaderText = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Select" : "Auswahl") : "Seleccionar") : "Choisir") : "Seleziona") : "VÃ¦lg") : "Ã©Â\u0081Â¸Ã¦Å\u00A0Å¾";
            }
            if (_actuatorGrid != null && _actuatorGrid.Columns.Count >= 4)
            {
                // Caution and status captions are built inside this block, so they are computed
                // only when the actuator grid passes its four-column check.
                string cautionCol = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Caution" : "Vorsicht") : "PrecauciÃƒÂ³n") : "Attention") : "Attenzione") : "Forsigtighed") : "Ã¦Â³Â¨Ã¦â€žÂ\u008F";
                string statusCol = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Status" : "Status") : "Estado") : "Statut") : "Stato") : "Status") : "Ã§Å\u00A0Â¶Ã¦â€¦â€¹";
                _actuatorGrid.Columns[0].HeaderText = nameCol;
                _actuatorGrid.Columns[1].HeaderText = cautionCol;
                // The caution column keeps a translated header but stays hidden at its minimum width.
                // Hiding is repeated on every language change.
                _actuatorGrid.Columns[1].Visible = false;
                _actuatorGrid.Columns[1].Width = _actuatorGrid.Columns[1].MinimumWidth;
                _actuatorGrid.Columns[2].HeaderText = statusCol;
                _actuatorGrid.Columns[3].HeaderText = commentCol;
            }
            if (_cycleGrid != null && _cycleGrid.Columns.Count >= 4)
            {
                // The cycle grid uses the same caption and hidden-caution handling as the actuator
                // grid, except that its last column takes the outcome/reference header.
                string cautionCol = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Caution" : "Vorsicht") : "PrecauciÃƒÂ³n") : "Attention") : "Attenzione") : "Forsigtighed") : "Ã¦Â³Â¨Ã¦â€žÂ\u008F";
                string statusCol = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Status" : "Status") : "Estado") : "Statut") : "Stato") : "Status") : "Ã§Å\u00A0Â¶Ã¦â€¦â€¹";
                _cycleGrid.Columns[0].HeaderText = nameCol;
                _cycleGrid.Columns[1].HeaderText = cautionCol;
                _cycleGrid.Columns[1].Visible = false;
                _cycleGrid.Columns[1].Width = _cycleGrid.Columns[1].MinimumWidth;
                _cycleGrid.Columns[2].HeaderText = statusCol;
                _cycleGrid.Columns[3].HeaderText = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Outcome / Reference" : "Ergebnis / Referenz") : "Resultado / Referencia") : "RÃ©sultat / RÃ©fÃ©rence") : "Esito / Riferimento") : "Resultat / Reference") : "Ã§ÂµÂ\u0090Ã¦Å¾Å“ / Ã¥Â\u008Fâ€šÃ§â€¦Â§";
            }
            if (_programmingGrid != null && _programmingGrid.Columns.Count >= 4)
            {
                _programmingGrid.Columns[0].HeaderText = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Function" : "Funktion") : "FunciÃƒÂ³n") : "Fonction") : "Funzione") : "Funktion") : "Ã¦Â©Å¸Ã¨Æ’Â½";
                // The type columns of the programming and procedure grids use TextTypeColumnTitle,
                // which reads the language setting itself rather than lang.
                _programmingGrid.Columns[1].HeaderText = TextTypeColumnTitle();
                _programmingGrid.Columns[2].HeaderText = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "License" : "Lizenz") : "Licencia") : "Licence") : "Licenza") : "Licens") : "Ã£Æ’Â©Ã£â€šÂ¤Ã£â€šÂ»Ã£Æ’Â³Ã£â€šÂ¹";
                _programmingGrid.Columns[3].HeaderText = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Guided Procedure" : "GefÃ¼hrte Prozedur") : "Procedimiento guiado") : "ProcÃ©dure guidÃ©e") : "Procedura guidata") : "Guidet procedure") : "Ã£â€šÂ¬Ã£â€šÂ¤Ã£Æ’â€°Ã¦â€°â€¹Ã©Â\u00A0â€\u00A0";
            }
            if (_procedureGrid != null && _procedureGrid.Columns.Count >= 2)
            {
                _procedureGrid.Columns[0].HeaderText = !japanese ? (!danish ? (!italian ? (!french ? (!spanish ? (!german ? "Procedure" : "Prozedur") : "Procedimiento") : "ProcÃ©dure") : "Procedura") : "Procedure") : "Ã¦â€°â€¹Ã©Â\u00A0â€\u00A0";
                _procedureGrid.Columns[1].HeaderText = TextTypeColumnTitle();
            }

        }

        /// <summary>
        /// Returns the caption for the ECU procedures group, with English as the fallback.
        /// </summary>
        private string TextEcuProceduresTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "ECU-procedurer";
            if (lang == "Italiano") return "Procedure ECU";
            if (lang == "Français") return "ProcÃ©dures ECU";
            if (lang == "Español") return "Procedimientos ECU";
            if (lang == "Deutsch") return "ECU-Prozeduren";
            if (IsJapaneseLanguageName(lang)) return "ECUÃ¦â€°â€¹Ã©Â\u00A0â€\u00A0";
            return "ECU Procedures";
        }
        /// <summary>
        /// Returns the caption for the procedure guide group.
        /// </summary>
        private string TextProcedureGuideTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Procedureguide";
            if (lang == "Italiano") return "Guida procedura";
            if (lang == "Français") return "Guide procÃ©dure";
            if (lang == "Español") return "GuÃƒÂ\u00ADa de procedimiento";
            if (lang == "Deutsch") return "ProzedurfÃ¼hrung";
            if (IsJapaneseLanguageName(lang)) return "Ã¦â€°â€¹Ã©Â\u00A0â€\u00A0Ã£â€šÂ¬Ã£â€šÂ¤Ã£Æ’â€°";
            return "Procedure Guide";
        }

        /// <summary>
        /// Returns the caption for the live-record switch.
        /// </summary>
        private string TextLiveRecordTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Optag livedata";
            if (lang == "Italiano") return "Registra dati live";
            if (lang == "Français") return "Enregistrer live data";
            if (lang == "Español") return "Grabar datos live";
            if (lang == "Deutsch") return "Live-Daten aufzeichnen";
            if (IsJapaneseLanguageName(lang)) return "Ã£Æ’Â©Ã£â€šÂ¤Ã£Æ’â€“Ã£Æ’â€¡Ã£Æ’Â¼Ã£â€šÂ¿Ã¨Â¨ËœÃ©Å’Â²";
            return "Record Live Data";
        }
        /// <summary>
        /// Returns the caption for the developer mode switch.
        /// </summary>
        private string TextDeveloperModeTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Udviklertilstand";
            if (lang == "Italiano") return "Modo sviluppatore";
            if (lang == "Français") return "Mode dÃ©veloppeur";
            if (lang == "Español") return "Modo desarrollador";
            if (lang == "Deutsch") return "Entwicklermodus";
            if (IsJapaneseLanguageName(lang)) return "Ã©â€“â€¹Ã§â„¢ÂºÃ¨â‚¬â€¦Ã£Æ’Â¢Ã£Æ’Â¼Ã£Æ’â€°";
            return "Developer mode";
        }
        /// <summary>
        /// Returns the caption for the button that saves a live recording.
        /// </summary>
        private string TextSaveLiveRecordingTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Gem live";
            if (lang == "Italiano") return "Salva live";
            if (lang == "Français") return "Enregistrer live";
            if (lang == "Español") return "Guardar live";
            if (lang == "Deutsch") return "Live speichern";
            if (IsJapaneseLanguageName(lang)) return "Ã£Æ’Â©Ã£â€šÂ¤Ã£Æ’â€“Ã¤Â¿Â\u009DÃ¥Â\u00ADËœ";
            return "Save Live";
        }
        /// <summary>
        /// Returns the playback button caption; as in the other helpers, an unrecognised language
        /// name yields the English text.
        /// </summary>
        private string TextPlaybackTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Afspilning";
            if (lang == "Italiano") return "Riproduzione";
            if (lang == "Français") return "Lecture";
            if (lang == "Español") return "ReproducciÃƒÂ³n";
            if (lang == "Deutsch") return "Wiedergabe";
            if (IsJapaneseLanguageName(lang)) return "Ã¥â€\u00A0Â\u008DÃ§â€\u009DÅ¸";
            return "Playback";
        }
    }
}
