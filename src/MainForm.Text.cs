/*
 * Cleans and localizes the text the main form shows and writes. CleanText first calls
 * RepairMojibake, which maps each character to its Windows-1252 byte through Cp1252Byte and
 * re-decodes any run that forms valid UTF-8 with StrictUtf8; it then strips control characters and
 * extra blanks. Normalize builds comparison keys on top of CleanText. SelectedUiLanguage reads the
 * language combo, Loc uses it to pick one of seven translations, and the Text* methods build
 * captions, hints and report texts from Loc. SanitizeVisibleUiText applies the same repair to a
 * live control tree, and ParseUInt reads numbers written in several notations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Has no BOM and throws on invalid input, so GetString raises DecoderFallbackException on
        /// a bad byte sequence instead of inserting a replacement character; RepairMojibake relies
        /// on that to reject a candidate.
        /// </summary>
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);
        // Windows-1252 characters for the bytes 0x80-0x9F; the five unassigned bytes stand for themselves.
        private const string Cp1252High = "\u20AC\u0081\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\u008D\u017D\u008F\u0090\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\u009D\u017E\u0178";

        /// <summary>
        /// Text clean-up used everywhere: null gives "", UTF-8 text that was read as Windows-1252
        /// (once or more) is restored, control characters other than line breaks and tabs are
        /// dropped, runs of blanks become one space, and the result is trimmed.
        /// </summary>
        private static string CleanText(string text)
        {
            // Null and empty both return "" before any work, so callers never get null back.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // The repair runs before the control-character filter because a mis-decoded sequence
            // can contain C1 characters such as the five unassigned Windows-1252 bytes; dropping
            // them first would break the byte run and leave the text garbled.
            string s = RepairMojibake(text);
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // U+FEFF is a format character, not a control character, so char.IsControl does
                // not catch it and it is listed on its own; CR, LF and tab survive the filter.
                if (c == '\uFEFF' || (char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')) continue;
                // A no-break space becomes an ordinary space so the collapse below treats it like
                // any other blank.
                sb.Append(c == '\u00A0' ? ' ' : c);
            }
            // Only runs of two or more spaces or tabs collapse, so a single tab and all line
            // breaks stay; for example "a  \t b" gives "a b", and the Trim removes leading and
            // trailing line breaks.
            return Regex.Replace(sb.ToString(), "[ \t]{2,}", " ").Trim();
        }

        /// <summary>
        /// Comparison key: cleaned, lower-case, whitespace collapsed. Punctuation is kept.
        /// </summary>
        private static string Normalize(string text)
        {
            // \s+ also folds the line breaks and single tabs that CleanText keeps, so
            // "Fault\tCode\r\n" and "fault code" give the same key; punctuation such as hyphens is
            // kept.
            return Regex.Replace(CleanText(text).ToLowerInvariant(), @"\s+", " ").Trim();
        }

        /// <summary>
        /// Display text for logs, reports, CSV and AI context.
        /// </summary>
        private static string ReleaseUiText(string text)
        {
            return CleanText(text);
        }

        /// <summary>
        /// Restores UTF-8 text that was read as Windows-1252: every character sequence whose
        /// Windows-1252 bytes form one valid UTF-8 character is replaced by that character. Up to
        /// three passes undo text that was mis-decoded more than once; other text stays as it is.
        /// </summary>
        private static string RepairMojibake(string text)
        {
            // Null gives "" and empty text is returned unchanged.
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            for (int pass = 0; pass < 3; pass++)
            {
                // The builder stays null until the first repair in a pass, so a pass that changes
                // nothing copies no text and ends the loop at the check below.
                StringBuilder sb = null;
                int i = 0;
                while (i < text.Length)
                {
                    // Gives -1 for a character that has no Windows-1252 byte, and then count stays
                    // 0.
                    int lead = Cp1252Byte(text[i]);
                    // The lead byte sets how many continuation bytes follow: C2–DF takes 1, E0–EF
                    // takes 2 and F0–F4 takes 3. C0, C1 and F5 and above never start a valid UTF-8
                    // character, so they are not accepted as leads.
                    int count = lead >= 0xC2 && lead <= 0xDF ? 1 : (lead >= 0xE0 && lead <= 0xEF ? 2 : (lead >= 0xF0 && lead <= 0xF4 ? 3 : 0));
                    string decoded = null;
                    // Every continuation character must be present; a lead at the very end of the
                    // text is copied as it is.
                    if (count > 0 && i + count < text.Length)
                    {
                        byte[] bytes = new byte[count + 1];
                        bytes[0] = (byte)lead;
                        int k = 1;
                        for (; k <= count; k++)
                        {
                            // Each continuation must map to a byte in 0x80–0xBF. ASCII, a lead
                            // byte or -1 stops the loop early, so k stays at or below count.
                            int b = Cp1252Byte(text[i + k]);
                            if (b < 0x80 || b > 0xBF) break;
                            bytes[k] = (byte)b;
                        }
                        // k passes count only when every continuation byte was accepted.
                        if (k > count)
                        {
                            // The strict decoder also rejects forms that pass the range checks,
                            // such as surrogate encodings like ED A0 80. In that case decoded
                            // stays null and the lead character is kept.
                            try { decoded = StrictUtf8.GetString(bytes); } catch (DecoderFallbackException) { }
                        }
                    }
                    if (decoded != null)
                    {
                        // On the first repair the untouched prefix is copied into the new builder.
                        if (sb == null) sb = new StringBuilder(text.Substring(0, i));
                        sb.Append(decoded);
                        // Example: "Ã©" gives lead 0xC3 (count 1) and continuation 0xA9. The bytes
                        // C3 A9 decode to "é", and i skips both characters.
                        i += count + 1;
                    }
                    else
                    {
                        // Once a builder exists, characters that are not repaired are copied over
                        // one at a time.
                        if (sb != null) sb.Append(text[i]);
                        i++;
                    }
                }
                // A pass with no change ends the loop. Otherwise the rebuilt text gets another
                // pass, which undoes a second layer of mis-decoding, up to three passes in all.
                if (sb == null) break;
                text = sb.ToString();
            }
            return text;
        }

        /// <summary>
        /// Returns the Windows-1252 byte that would have been read as c, or -1 when no byte maps to
        /// c.
        /// </summary>
        private static int Cp1252Byte(char c)
        {
            // ASCII and U+00A0–U+00FF have the same values in Windows-1252 and Unicode, so the
            // character code is the byte.
            if (c < 0x80 || (c >= 0xA0 && c <= 0xFF)) return c;
            // A character's position in Cp1252High gives its byte: index k means byte 0x80 + k.
            int k = Cp1252High.IndexOf(c);
            if (k >= 0) return 0x80 + k;
            // Any other character below U+00A0 returns its own code. Characters above U+00FF that
            // are not in the table return -1, which no lead or continuation range accepts.
            return c < 0xA0 ? c : -1;
        }

        /// <summary>
        /// Reads a number given as a number, "0x10", "10h" or decimal text. Null or unreadable
        /// input gives the fallback.
        /// </summary>
        private static uint ParseUInt(object value, uint fallback)
        {
            // Null gives the fallback; a boxed uint is returned directly.
            if (value == null) return fallback;
            if (value is uint) return (uint)value;
            // Convert throws for negative values or values above uint.MaxValue, so -1 or
            // 5000000000 gives the fallback. Types not listed here, such as float or ulong, go
            // through the text path below.
            if (value is int || value is long || value is short || value is byte || value is decimal || value is double)
            {
                try { return Convert.ToUInt32(value, CultureInfo.InvariantCulture); } catch { return fallback; }
            }
            // The text is cleaned first, so surrounding blanks and stray control characters do not
            // stop the parse.
            string s = CleanText(Convert.ToString(value, CultureInfo.InvariantCulture));
            uint result;
            // "0x1A" gives 26, while "0x" alone or "0xZZ" gives the fallback.
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return uint.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result) ? result : fallback;
            // A trailing h marks hex, so "10h" gives 16, not 10, and "FFh" gives 255.
            if (s.EndsWith("h", StringComparison.OrdinalIgnoreCase))
                return uint.TryParse(s.Substring(0, s.Length - 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result) ? result : fallback;
            // Plain decimal text only: "12.5" or "-3" gives the fallback.
            return uint.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : fallback;
        }

        private string SelectedUiLanguage()
        {
            // A missing combo, no selection or a blank item all fall back to "English".
            string lang = _languageCombo == null ? null : Convert.ToString(_languageCombo.SelectedItem);
            return string.IsNullOrWhiteSpace(lang) ? "English" : lang;
        }

        private static bool IsJapaneseLanguageName(string name)
        {
            string n = CleanText(name);
            // The native name, the English name and both language codes all count as Japanese.
            return n == "日本語"
                || string.Equals(n, "Japanese", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "ja", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "jpn", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsJapaneseUiLanguage()
        {
            return IsJapaneseLanguageName(SelectedUiLanguage());
        }

        private string SelectedDisplayLanguageCode()
        {
            // Delegates to SelectedSdxNetLanguageCode.
            return SelectedSdxNetLanguageCode();
        }

        /// <summary>
        /// The language key of the catalogue data (ing, dan, ita, fra, spa, ted, ja); the inverse of
        /// LanguageDisplayName.
        /// </summary>
        private string SelectedLanguageCode()
        {
            // Two-letter codes map to the catalogue keys; any other code, empty included, gets
            // "ing".
            switch (SelectedSdxNetLanguageCode())
            {
                case "da": return "dan";
                case "it": return "ita";
                case "fr": return "fra";
                case "es": return "spa";
                case "de": return "ted";
                case "ja": return "ja";
                default: return "ing";
            }
        }

        private string SelectedFaultLanguageCode()
        {
            // Fault texts use the same key as the catalogue.
            return SelectedLanguageCode();
        }

        /// <summary>
        /// Japanese runtime text: the fault-finding phrase table, then the function-term table.
        /// </summary>
        private string TranslateJapaneseUiRuntimeText(string text)
        {
            // The fault-finding phrase table runs first, so the term table below works on its
            // output.
            string r = TranslateJapaneseFaultFindingBlock(text);
            // term[0] is a regex pattern, matched case-insensitively; terms apply in table order,
            // so a later term sees the output of earlier ones. The final RepairMojibake pass
            // restores any mis-decoded text left in the result.
            foreach (string[] term in JapaneseFunctionTerms)
                r = Regex.Replace(r, term[0], term[1], RegexOptions.IgnoreCase);
            return RepairMojibake(r);
        }

        /// <summary>
        /// Repairs mis-decoded captions on every control below root, grid column headers, grid
        /// text cells and tool strip items included. Text boxes keep their content.
        /// </summary>
        private void SanitizeVisibleUiText(Control root)
        {
            // The walk is depth-first over root.Controls; a null root ends that branch.
            if (root == null) return;
            string text = root.Text;
            // Text boxes and rich text boxes are skipped so their content stays as entered.
            // Captions are assigned only when the repair changes them.
            if (!(root is TextBoxBase) && RepairMojibake(text) != text) root.Text = RepairMojibake(text);
            DataGridView grid = root as DataGridView;
            if (grid != null)
            {
                // Grid headers and cells are not child controls, so they are visited here. Only
                // cells holding a string are touched; other cell values stay as they are.
                foreach (DataGridViewColumn column in grid.Columns)
                    if (RepairMojibake(column.HeaderText) != column.HeaderText) column.HeaderText = RepairMojibake(column.HeaderText);
                foreach (DataGridViewRow row in grid.Rows)
                    foreach (DataGridViewCell cell in row.Cells)
                        if (cell.Value is string && RepairMojibake((string)cell.Value) != (string)cell.Value) cell.Value = RepairMojibake((string)cell.Value);
            }
            ToolStrip strip = root as ToolStrip;
            // Tool strip items are components, not controls, so they need their own walk.
            if (strip != null) SanitizeToolStripItems(strip.Items);
            foreach (Control child in root.Controls) SanitizeVisibleUiText(child);
        }

        private static void SanitizeToolStripItems(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                // Drop-down items are walked recursively, which reaches nested menu levels.
                if (RepairMojibake(item.Text) != item.Text) item.Text = RepairMojibake(item.Text);
                ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                if (dropDown != null) SanitizeToolStripItems(dropDown.DropDownItems);
            }
        }

        /// <summary>
        /// Picks the text for the selected UI language; unknown languages get English.
        /// </summary>
        private string Loc(string en, string da, string it, string fr, string es, string de, string ja)
        {
            // Exact native names select Danish, Italian, French, Spanish and German. Japanese goes
            // through IsJapaneseLanguageName so that any of its spellings matches. The arguments
            // come in the order en, da, it, fr, es, de, ja.
            string l = SelectedUiLanguage();
            if (l == "Dansk") return da;
            if (l == "Italiano") return it;
            if (l == "Français") return fr;
            if (l == "Español") return es;
            if (l == "Deutsch") return de;
            if (IsJapaneseLanguageName(l)) return ja;
            return en;
        }

        private string TextCatalogue()
        {
            return Loc("Catalogue", "Katalog", "Catalogo", "Catalogue", "Catálogo", "Katalog", "カタログ");
        }

        private string TextFaultDefinitionsLockedForModel()
        {
            string modelName = CurrentSelectedModelNameForLicense();
            // The model name is appended in brackets after the translated text, and only when it
            // is not blank.
            string modelSuffix = !string.IsNullOrWhiteSpace(modelName) ? " (" + modelName + ")" : string.Empty;
            return Loc("Fault definitions require Model Specific License or PRO",
                "Fejldefinitioner kræver Model Specific License eller PRO",
                "Le definizioni dei guasti richiedono Model Specific License o PRO",
                "Les définitions de défauts nécessitent Model Specific License ou PRO",
                "Las definiciones de averías requieren Model Specific License o PRO",
                "Fehlerdefinitionen erfordern Model Specific License oder PRO",
                "故障定義にはModel Specific LicenseまたはPROが必要です") + modelSuffix;
        }

        private string TextNoConvertedDefinition()
        {
            return Loc("No J2534 definition", "Ingen J2534-definition", "Nessuna definizione J2534", "Aucune définition J2534",
                "Sin definición J2534", "Keine J2534-Definition", "J2534定義なし");
        }

        private string TextGraphButton()
        {
            return Loc("Graph", "Graf", "Grafico", "Graphique", "Gráfico", "Grafik", "グラフ");
        }

        private string TextViewParameterButton()
        {
            return Loc("View", "Vis", "Visualizza", "Afficher", "Ver", "Anzeigen", "表示");
        }

        private string TextCommandSendButton()
        {
            return Loc("Send Command", "Send kommando", "Invia comando", "Envoyer commande", "Enviar comando", "Befehl senden", "コマンド送信");
        }

        private string TextConfirmedButtonShort()
        {
            return Loc("Confirmed OK", "Bekræftet OK", "Confermato OK", "Confirmé OK", "Confirmado OK", "Bestätigt OK", "確認OK");
        }

        private string TextFailedButtonShort()
        {
            return Loc("Failed", "Fejlet", "Fallito", "Échec", "Fallido", "Fehlgeschlagen", "失敗");
        }

        private string TextSimulationCommandSelectedShort()
        {
            return Loc("Simulation: command selected", "Simulering: kommando valgt", "Simulazione: comando selezionato",
                "Simulation : commande sélectionnée", "Simulación: comando seleccionado", "Simulation: Befehl ausgewählt", "シミュレーション: コマンド選択済み");
        }

        private string TextProcedureAvailableAnswersLabel()
        {
            return Loc("Available answers:", "Mulige svar:", "Risposte disponibili:", "Réponses disponibles :", "Respuestas disponibles:", "Verfügbare Antworten:", "選択可能な回答:");
        }

        private string TextProcedureAnswerLabel()
        {
            return Loc("Answer:", "Svar:", "Risposta:", "Réponse :", "Respuesta:", "Antwort:", "回答:");
        }

        private string TextProcedureAnswerSampleLabel()
        {
            return Loc("Type the answer the ECU asks for, then press Continue.", "Skriv det svar ECU'en beder om, og tryk Fortsæt.",
                "Digitare la risposta richiesta dalla ECU, poi premere Continua.", "Saisissez la réponse demandée par l'ECU, puis Continuer.",
                "Escriba la respuesta que pide la ECU y pulse Continuar.", "Die vom Steuergerät verlangte Antwort eingeben und Weiter drücken.",
                "ECUが求める回答を入力し、続行を押してください。");
        }

        /// <summary>
        /// A configuration prompt asks for a value such as a code or market; other free-text
        /// prompts get the general sample hint.
        /// </summary>
        private string TextProcedureAnswerHint(ProcedurePromptDef prompt)
        {
            // A null prompt gets the general hint.
            if (prompt == null) return TextProcedureAnswerSampleLabel();
            // The kind is worked out by NormalizeProcedurePromptKind from the prompt text, its
            // kind and its choices. Only "configuration" gets the specific hint.
            string kind = NormalizeProcedurePromptKind(prompt.text, prompt.kind, prompt.choices);
            if (kind != "configuration") return TextProcedureAnswerSampleLabel();
            return Loc("Enter the configuration value the ECU asks for (for example code or market), then press Continue.",
                "Indtast den konfigurationsværdi ECU'en beder om (f.eks. kode eller marked), og tryk Fortsæt.",
                "Inserire il valore di configurazione richiesto dalla ECU (ad es. codice o mercato), poi premere Continua.",
                "Saisissez la valeur de configuration demandée par l'ECU (par ex. code ou marché), puis Continuer.",
                "Introduzca el valor de configuración que pide la ECU (p. ej. código o mercado) y pulse Continuar.",
                "Den vom Steuergerät verlangten Konfigurationswert (z. B. Code oder Markt) eingeben und Weiter drücken.",
                "ECUが求める設定値(コードや仕向地など)を入力し、続行を押してください。");
        }

        private string TextProcedureKindLabel(string kind)
        {
            // Matching ignores case and surrounding blanks, so " Status " gives the status label;
            // null becomes "".
            switch ((kind ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "answer": return Loc("answer", "svar", "risposta", "réponse", "respuesta", "Antwort", "回答");
                case "configuration": return Loc("configuration", "konfiguration", "configurazione", "configuration", "configuración", "Konfiguration", "設定");
                case "instruction": return Loc("instruction", "instruktion", "istruzione", "instruction", "instrucción", "Anweisung", "指示");
                case "status": return Loc("status", "status", "stato", "état", "estado", "Status", "状態");
                case "system": return Loc("system", "system", "sistema", "système", "sistema", "System", "システム");
                // An unknown kind is shown as given, only cleaned.
                default: return CleanText(kind);
            }
        }

        private string TextProcedureStepCounter(int index, int total)
        {
            // Index and total are inserted unchanged, so the caller decides whether counting
            // starts at 1; index 2 with total 5 gives "Step 2 of 5".
            return string.Format(Loc("Step {0} of {1}", "Trin {0} af {1}", "Passo {0} di {1}", "Étape {0} sur {1}", "Paso {0} de {1}", "Schritt {0} von {1}", "ステップ {0} / {1}"), index, total);
        }

        /// <summary>
        /// The "Type" column of the programming grid: the first family whose keywords the name
        /// contains, else the general programming/coding label.
        /// </summary>
        private string TextProgrammingCodingProcedureFamily(string visibleName)
        {
            // Normalize lowercases the name, so every keyword below is lower-case; hyphens are
            // kept, which is why "self-learning" and "self learning" are listed separately.
            string n = Normalize(visibleName);
            // Families are tested in this order and the first hit wins. "Injector adaptation
            // reset" is Self-learning, and "Steering angle calibration reset" is Calibration,
            // never Reset.
            if (ContainsAny(n, "self-learning", "self learning", "selflearning", "auto learning", "apprendimento", "apprentissage", "selbstlernen", "adaptation", "adaption", "adattamento"))
                return Loc("Self-learning", "Selvindlæring", "Autoapprendimento", "Auto-apprentissage", "Autoaprendizaje", "Selbstlernen", "自己学習");
            if (ContainsAny(n, "calibration", "calibrazione", "calibrage", "kalibrierung", "steering angle"))
                return Loc("Calibration", "Kalibrering", "Calibrazione", "Calibrage", "Calibración", "Kalibrierung", "キャリブレーション");
            if (ContainsAny(n, "configuration", "configurazione", "configuracion", "konfiguration"))
                return Loc("Configuration", "Konfiguration", "Configurazione", "Configuration", "Configuración", "Konfiguration", "設定");
            if (ContainsAny(n, "coding", "codage", "codifica", "codificacion"))
                return Loc("Coding", "Kodning", "Codifica", "Codage", "Codificación", "Codierung", "コーディング");
            if (ContainsAny(n, "programming", "programmazione", "programmation", "programmierung", "initialization", "initialisation", "inizializzazione", "inicializacion", "initialisierung"))
                return Loc("Programming", "Programmering", "Programmazione", "Programmation", "Programación", "Programmierung", "プログラミング");
            if (ContainsAny(n, "reset", "deletion", "delete", "erase", "cancellazione", "effacement", "löschung", "replacement", "replace", "sostituzione", "remplacement", "austausch"))
                return Loc("Reset", "Nulstilling", "Reset", "Réinitialisation", "Reinicio", "Zurücksetzen", "リセット");
            // A name with no keyword hit gets the combined Programming/Coding label.
            return Loc("Programming/Coding", "Programmering/Kodning", "Programmazione/Codifica", "Programmation/Codage", "Programación/Codificación", "Programmierung/Codierung", "プログラミング/コーディング");
        }

        private string TextProcedurePromptTitle(bool cycle)
        {
            // true gives the Cycle title and false gives the Actuator title.
            return cycle
                ? Loc("Guided procedure - Cycle", "Guidet procedure - Cyklus", "Procedura guidata - Ciclo", "Procédure guidée - Cycle", "Procedimiento guiado - Ciclo", "Geführte Prozedur - Zyklus", "ガイド手順 - サイクル")
                : Loc("Guided procedure - Actuator", "Guidet procedure - Aktuator", "Procedura guidata - Attuatore", "Procédure guidée - Actionneur", "Procedimiento guiado - Actuador", "Geführte Prozedur - Aktor", "ガイド手順 - アクチュエータ");
        }

        private string TextSaveReportWindowTitle()
        {
            return Loc("Save Report", "Gem rapport", "Salva rapporto", "Enregistrer le rapport", "Guardar informe", "Bericht speichern", "レポート保存");
        }

        private string TextSaveReportWindowBody()
        {
            // Every language gets three paragraphs separated by a blank line, in the order
            // customer, developer, upload.
            return Loc("Customer report: a readable HTML or text report of this session for the customer." + Environment.NewLine + Environment.NewLine
                    + "Developer report: a ZIP with logs, grids and session state for support." + Environment.NewLine + Environment.NewLine
                    + "Upload report: sends the developer report summary to support.",
                "Kunderapport: en læsbar HTML- eller tekstrapport over denne session til kunden." + Environment.NewLine + Environment.NewLine
                    + "Udviklerrapport: en ZIP med logs, tabeller og sessionsstatus til support." + Environment.NewLine + Environment.NewLine
                    + "Upload rapport: sender udviklerrapportens resumé til support.",
                "Rapporto cliente: un rapporto HTML o di testo leggibile di questa sessione per il cliente." + Environment.NewLine + Environment.NewLine
                    + "Rapporto sviluppatore: uno ZIP con log, tabelle e stato della sessione per il supporto." + Environment.NewLine + Environment.NewLine
                    + "Carica rapporto: invia il riepilogo del rapporto sviluppatore al supporto.",
                "Rapport client : un rapport HTML ou texte lisible de cette session pour le client." + Environment.NewLine + Environment.NewLine
                    + "Rapport développeur : un ZIP avec journaux, tableaux et état de session pour le support." + Environment.NewLine + Environment.NewLine
                    + "Envoyer le rapport : transmet le résumé du rapport développeur au support.",
                "Informe de cliente: un informe HTML o de texto legible de esta sesión para el cliente." + Environment.NewLine + Environment.NewLine
                    + "Informe de desarrollador: un ZIP con registros, tablas y estado de la sesión para soporte." + Environment.NewLine + Environment.NewLine
                    + "Subir informe: envía el resumen del informe de desarrollador a soporte.",
                "Kundenbericht: ein lesbarer HTML- oder Textbericht dieser Sitzung für den Kunden." + Environment.NewLine + Environment.NewLine
                    + "Entwicklerbericht: ein ZIP mit Logs, Tabellen und Sitzungsstatus für den Support." + Environment.NewLine + Environment.NewLine
                    + "Bericht hochladen: sendet die Zusammenfassung des Entwicklerberichts an den Support.",
                "顧客レポート: このセッションの読みやすいHTMLまたはテキストのレポート。" + Environment.NewLine + Environment.NewLine
                    + "開発者レポート: サポート用のログ、表、セッション状態を含むZIP。" + Environment.NewLine + Environment.NewLine
                    + "レポート送信: 開発者レポートの要約をサポートへ送信します。");
        }

        private string TextCustomerReportButton()
        {
            return Loc("Customer Report", "Kunderapport", "Rapporto cliente", "Rapport client", "Informe cliente", "Kundenbericht", "顧客レポート");
        }

        private string TextDeveloperReportButton()
        {
            return Loc("Developer Report", "Udviklerrapport", "Rapporto sviluppatore", "Rapport développeur", "Informe desarrollador", "Entwicklerbericht", "開発者レポート");
        }

        private string TextCustomerReportSaveTitle()
        {
            return Loc("Save customer report", "Gem kunderapport", "Salva rapporto cliente", "Enregistrer le rapport client", "Guardar informe de cliente", "Kundenbericht speichern", "顧客レポートを保存");
        }

        private string TextDeveloperReportSaveTitle()
        {
            return Loc("Save developer report", "Gem udviklerrapport", "Salva rapporto sviluppatore", "Enregistrer le rapport développeur", "Guardar informe de desarrollador", "Entwicklerbericht speichern", "開発者レポートを保存");
        }

        private string TextCustomerReportSavedTitle()
        {
            return Loc("Customer report saved", "Kunderapport gemt", "Rapporto cliente salvato", "Rapport client enregistré", "Informe de cliente guardado", "Kundenbericht gespeichert", "顧客レポートを保存しました");
        }

        private string TextDeveloperReportSavedTitle()
        {
            return Loc("Developer report saved", "Udviklerrapport gemt", "Rapporto sviluppatore salvato", "Rapport développeur enregistré", "Informe de desarrollador guardado", "Entwicklerbericht gespeichert", "開発者レポートを保存しました");
        }

        private string TextCustomerReportSavedMessage(string path)
        {
            // Gives the title, a colon, a line break and then the path as passed in.
            return TextCustomerReportSavedTitle() + ":" + Environment.NewLine + path;
        }

        private string TextDeveloperReportSavedMessage(string path)
        {
            return TextDeveloperReportSavedTitle() + ":" + Environment.NewLine + path;
        }

        private string TextDeveloperReportReadme()
        {
            // Always English, since it does not go through Loc. The Created line uses local time
            // in a fixed invariant format, and the contents list is fixed text, not read from the
            // ZIP.
            return string.Join(Environment.NewLine, new string[]
            {
                AppTitle + " - developer report",
                "Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                string.Empty,
                "Send this ZIP file unchanged to " + SupportEmail + ".",
                string.Empty,
                "Contents:",
                "- developer_report_summary.txt: session summary for support",
                "- customer_report.txt / customer_report.html: the customer report",
                "- visible_ui_log.txt: the log window",
                "- session_state.json: model, ECU, connection and mode state",
                "- backend_forward_snapshot.txt: backend forward state",
                "- executed_functions.csv: executed functions with TX/RX",
                "- *_grid.csv: ECU info, fault, parameter, actuator, cycle, coding and procedure grids",
                "- selected_ecu_definition_*: the loaded ECU definition, when there is one",
                "- related log files"
            });
        }
    }
}
