/*
 * Builds the fault-catalogue grid and the localized labels and string filters that decide which
 * parsed definitions count as real actuators, cycles and faults. The text methods compare
 * SelectedUiLanguage against fixed native language names and fall back to English for anything
 * unmatched. IsUiOnlyDiagnosticString and LooksLikeExecutableFunctionName feed
 * IsRealCycleCandidate and IsRealActuatorCandidate, which reject menu, screen and prompt text
 * before looking for execution metadata. LoadDefinitionFaultRows picks the current definition's
 * fault list, drops source-forwarding rows, and stores each FaultDef in its row's Tag.
 * RefreshFaultCatalogueRowsLanguage and CaptureFaultHelpFromRow later read that Tag back, while
 * the grid's own Tag records whether the list is locked, empty or loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Matches the selected UI language by exact native name, so a spelling difference such as
        /// "Francais" without the cedilla falls through to the English text. Japanese is detected
        /// through IsJapaneseLanguageName rather than a literal comparison. The other title and
        /// note methods below follow the same order and fallback.
        /// </summary>
        private string TextActuatorsTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Aktuatorer";
            if (lang == "Italiano") return "Attuatori";
            if (lang == "Français") return "Actionneurs";
            if (lang == "Español") return "Actuadores";
            if (lang == "Deutsch") return "Aktoren";
            if (IsJapaneseLanguageName(lang)) return "Ã£â€šÂ¢Ã£â€šÂ¯Ã£Æ’Â\u0081Ã£Æ’Â¥Ã£â€šÂ¨Ã£Æ’Â¼Ã£â€šÂ¿";
            return "Actuators";
        }

        /// <summary>
        /// Same language dispatch as TextActuatorsTitle; the English fallback happens to equal the
        /// French text.
        /// </summary>
        private string TextCyclesTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Cyklusser";
            if (lang == "Italiano") return "Cicli";
            if (lang == "Français") return "Cycles";
            if (lang == "Español") return "Ciclos";
            if (lang == "Deutsch") return "Zyklen";
            if (IsJapaneseLanguageName(lang)) return "Ã£â€šÂµÃ£â€šÂ¤Ã£â€šÂ¯Ã£Æ’Â«";
            return "Cycles";
        }

        /// <summary>
        /// Heading for the actuator function view, chosen by the same language checks as the other
        /// text methods.
        /// </summary>
        private string TextActuatorFunctionTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Aktuatorfunktion";
            if (lang == "Italiano") return "Funzione attuatore";
            if (lang == "Français") return "Fonction actionneur";
            if (lang == "Español") return "FunciÃƒÂ³n de actuador";
            if (lang == "Deutsch") return "Aktor-Funktion";
            if (IsJapaneseLanguageName(lang)) return "Ã£â€šÂ¢Ã£â€šÂ¯Ã£Æ’Â\u0081Ã£Æ’Â¥Ã£â€šÂ¨Ã£Æ’Â¼Ã£â€šÂ¿Ã¦Â©Å¸Ã¨Æ’Â½";
            return "Actuator function";
        }

        /// <summary>
        /// Heading for the cycle function view, chosen by the same language checks as the other
        /// text methods.
        /// </summary>
        private string TextCycleFunctionTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Cyklusfunktion";
            if (lang == "Italiano") return "Funzione ciclo";
            if (lang == "Français") return "Fonction cycle";
            if (lang == "Español") return "FunciÃƒÂ³n de ciclo";
            if (lang == "Deutsch") return "Zyklus-Funktion";
            if (IsJapaneseLanguageName(lang)) return "Ã£â€šÂµÃ£â€šÂ¤Ã£â€šÂ¯Ã£Æ’Â«Ã¦Â©Å¸Ã¨Æ’Â½";
            return "Cycle function";
        }

        /// <summary>
        /// Localized notice for a function that needs a PRO license; unmatched languages get the
        /// English sentence.
        /// </summary>
        private string TextProLicenseRequiredForFunction()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Denne funktion krÃ¦ver PRO-licens.";
            if (lang == "Italiano") return "Questa funzione richiede una licenza PRO.";
            if (lang == "Français") return "Cette fonction nÃ©cessite une licence PRO.";
            if (lang == "Español") return "Esta funciÃƒÂ³n requiere licencia PRO.";
            if (lang == "Deutsch") return "Diese Funktion erfordert eine PRO-Lizenz.";
            if (IsJapaneseLanguageName(lang)) return "Ã£Â\u0081â€œÃ£Â\u0081Â®Ã¦Â©Å¸Ã¨Æ’Â½Ã£Â\u0081Â«Ã£Â\u0081Â¯PROÃ£Æ’Â©Ã£â€šÂ¤Ã£â€šÂ»Ã£Æ’Â³Ã£â€šÂ¹Ã£Â\u0081Å’Ã¥Â¿â€¦Ã¨Â¦Â\u0081Ã£Â\u0081Â§Ã£Â\u0081â„¢Ã£â‚¬â€š";
            return "This function requires a PRO license.";
        }

        /// <summary>
        /// Returns an empty string whatever language is selected.
        /// </summary>
        private string TextProLicenseActiveForFunction()
        {
            return string.Empty;
        }

        /// <summary>
        /// Localized note shown with the actuator list, saying that the list itself does not start
        /// actuator execution.
        /// </summary>
        private string TextActuatorExecutionNote()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Direkte aktuatorkÃ¸rsel startes ikke fra denne metadataliste fÃ¸r protokol og kommandodata er endeligt valideret.";
            if (lang == "Italiano") return "L'esecuzione diretta dell'attuatore non viene avviata da questo elenco metadata prima della validazione finale di protocollo e dati comando.";
            if (lang == "Français") return "L'exÃ©cution directe de l'actionneur n'est pas lancÃ©e depuis cette liste de mÃ©tadonnÃ©es avant validation finale du protocole et des donnÃ©es de commande.";
            if (lang == "Español") return "La ejecuciÃƒÂ³n directa del actuador no se inicia desde esta lista de metadatos hasta validar protocolo y datos de comando.";
            if (lang == "Deutsch") return "Die direkte Aktor-AusfÃ¼hrung wird aus dieser Metadatenliste erst nach finaler Protokoll- und Befehlsdatenvalidierung gestartet.";
            if (IsJapaneseLanguageName(lang)) return "Ã£Æ’â€”Ã£Æ’Â\u00ADÃ£Æ’Ë†Ã£â€šÂ³Ã£Æ’Â«Ã£Â\u0081Â¨Ã£â€šÂ³Ã£Æ’Å¾Ã£Æ’Â³Ã£Æ’â€°Ã£Â\u0081Å’Ã¦Â¤Å“Ã¨Â¨Â¼Ã£Â\u0081â€¢Ã£â€šÅ’Ã£â€šâ€¹Ã£Â\u0081Â¾Ã£Â\u0081Â§Ã£â‚¬Â\u0081Ã£Â\u0081â€œÃ£Â\u0081Â®Ã¤Â¸â‚¬Ã¨Â¦Â§Ã£Â\u0081â€¹Ã£â€šâ€°Ã§â€ºÂ´Ã¦Å½Â¥Ã£â€šÂ¢Ã£â€šÂ¯Ã£Æ’Â\u0081Ã£Æ’Â¥Ã£â€šÂ¨Ã£Æ’Â¼Ã£â€šÂ¿Ã¥Â®Å¸Ã¨Â¡Å’Ã£Â\u0081Â¯Ã©â€“â€¹Ã¥Â§â€¹Ã£Â\u0081â€¢Ã£â€šÅ’Ã£Â\u0081Â¾Ã£Â\u0081â€ºÃ£â€šâ€œÃ£â‚¬â€š";
            return "Direct actuator execution is not started from this metadata list until protocol and command data are finally validated.";
        }

        /// <summary>
        /// Cycle counterpart of TextActuatorExecutionNote, using the same language order and
        /// English fallback.
        /// </summary>
        private string TextCycleExecutionNote()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Direkte cyklus-/servicerutine startes ikke fra denne metadataliste fÃ¸r protokol og kommandodata er endeligt valideret.";
            if (lang == "Italiano") return "L'esecuzione diretta del ciclo/routine di servizio non viene avviata da questo elenco metadata prima della validazione finale di protocollo e dati comando.";
            if (lang == "Français") return "L'exÃ©cution directe du cycle/de la routine service n'est pas lancÃ©e depuis cette liste de mÃ©tadonnÃ©es avant validation finale du protocole et des donnÃ©es de commande.";
            if (lang == "Español") return "La ejecuciÃƒÂ³n directa del ciclo/rutina de servicio no se inicia desde esta lista de metadatos hasta validar protocolo y datos de comando.";
            if (lang == "Deutsch") return "Die direkte Zyklus-/Serviceroutinen-AusfÃ¼hrung wird aus dieser Metadatenliste erst nach finaler Protokoll- und Befehlsdatenvalidierung gestartet.";
            if (IsJapaneseLanguageName(lang)) return "Ã£Æ’â€”Ã£Æ’Â\u00ADÃ£Æ’Ë†Ã£â€šÂ³Ã£Æ’Â«Ã£Â\u0081Â¨Ã£â€šÂ³Ã£Æ’Å¾Ã£Æ’Â³Ã£Æ’â€°Ã£Â\u0081Å’Ã¦Â¤Å“Ã¨Â¨Â¼Ã£Â\u0081â€¢Ã£â€šÅ’Ã£â€šâ€¹Ã£Â\u0081Â¾Ã£Â\u0081Â§Ã£â‚¬Â\u0081Ã£Â\u0081â€œÃ£Â\u0081Â®Ã¤Â¸â‚¬Ã¨Â¦Â§Ã£Â\u0081â€¹Ã£â€šâ€°Ã§â€ºÂ´Ã¦Å½Â¥Ã£â€šÂµÃ£â€šÂ¤Ã£â€šÂ¯Ã£Æ’Â«/Ã£â€šÂµÃ£Æ’Â¼Ã£Æ’â€œÃ£â€šÂ¹Ã¥Â®Å¸Ã¨Â¡Å’Ã£Â\u0081Â¯Ã©â€“â€¹Ã¥Â§â€¹Ã£Â\u0081â€¢Ã£â€šÅ’Ã£Â\u0081Â¾Ã£Â\u0081â€ºÃ£â€šâ€œÃ£â‚¬â€š";
            return "Direct cycle/service routine execution is not started from this metadata list until protocol and command data are finally validated.";
        }

        /// <summary>
        /// Turns a GENERAL field value into display text. Blank input returns an empty string
        /// before any regex runs.
        /// </summary>
        private static string CleanGeneralForDisplay(string value)
        {
            string s = CleanText(value);
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            // Strips a leading "GENERAL =" prefix in any letter case. Then every "$" is removed,
            // runs of spaces are collapsed, and a single remaining character is left-padded with
            // "0". For example, a cleaned value of "GENERAL = $1A  $2B" becomes "$1A  $2B", then
            // "1A  2B", and finally "1A 2B", while "5" becomes "05".
            s = Regex.Replace(s, @"^\s*GENERAL\s*=\s*", "", RegexOptions.IgnoreCase).Trim();
            s = s.Replace("$", string.Empty).Trim();

            while (s.Contains("  ")) s = s.Replace("  ", " ");
            if (s.Length == 1) s = "0" + s;
            return s;
        }

        /// <summary>
        /// Treats a value as a command sequence if it has more than three space-separated tokens or
        /// is longer than 12 characters. For example, "10 03 22 F1" has four tokens and returns
        /// true, "AB CD" returns false, and a 13-character value with no spaces returns true.
        /// </summary>
        private static bool LooksLikeCommandSequence(string value)
        {
            string s = CleanText(value);
            if (string.IsNullOrWhiteSpace(s)) return false;
            if (s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length > 3) return true;
            if (s.Length > 12) return true;
            return false;
        }

        /// <summary>
        /// Returns true for text that only drives the tester screen, such as key hints, prompts,
        /// result sentences, printer or disk wizard text, and raw byte dumps. Such text must not
        /// become an actuator or cycle. Null or whitespace counts as UI-only. Most checks are
        /// lower-case substring tests, so a keyword anywhere in the text matches, for example
        /// "soft" inside "software".
        /// </summary>
        private static bool IsUiOnlyDiagnosticString(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return true;

            // Surrounding quotes are removed before matching, so a value made only of quotes
            // becomes empty and later matches the empty entry of the exact list.
            string s = raw.Trim().Trim('"', '\'').Trim();
            string l = s.ToLowerInvariant();

            // Escaped bytes and bracketed key names mark keyboard hints.
            if (l.Contains("\\x") || l.Contains("[esc]") || l.Contains("[enter]") ||
                l.Contains("[f1]") || l.Contains("[f2]") || l.Contains("[f10]") ||
                l.Contains("[pgdn]") || l.Contains("[pgup]") || l.Contains("[tab]"))
                return true;

            if (l.Contains("select error") || l.Contains("select control") || l.Contains("select option") ||
                l.Contains("select parameter") || l.Contains("select range"))
                return true;

            if (l.Contains("confirm option") || l.Contains("confirm[f") || l.Contains("cursor") ||
                l.Contains("zoom") || l.Contains("scalex") || l.Contains("scaley") || l.Contains("graph") ||
                l.Contains("acquisition"))
                return true;

            if (l.Contains("please, wait") || l.Contains("please wait") || l.Contains("reinitialize") ||
                l.Contains("skip the step") || l.Contains("press a key to continue"))
                return true;

            // Live/acquisition abort hints are screen navigation, not executable functions.
            if (l.Contains("interrupt acquisition") || l.Contains("interrupt diagnosis"))
                return true;

            // Exact-match comparison ignores spaces, dots and commas on both sides, so "Tool bar."
            // normalizes to "toolbar" and matches.
            string normalized = l.Replace(" ", string.Empty).Replace(".", string.Empty).Replace(",", string.Empty);
            string[] exact =
            {
                string.Empty, "ok", "ko", "out", "esc", "exit", "help", "print", "return", "back", "continue",
                "attention", "tool bar", "toolbar", "status bar", "statusbar", "the test was successful",
                "the test was not successful", "the test cannot be performed", "the test has been completed by the user"
            };
            foreach (string ex in exact)
            {
                // Each list entry gets the same normalization as the input before the equality
                // test.
                string exN = (ex ?? string.Empty).Replace(" ", string.Empty).Replace(".", string.Empty).Replace(",", string.Empty);
                if (normalized == exN) return true;
            }

            // Printer/file wizard text. These must never become actuator/cycle rows.
            if (l.Contains("available space") || l.Contains("free space") || l.Contains("file will be created"))
                return true;

            // Procedure/result sentences are not executable functions.
            if (l.Contains("will be") || l.Contains("has been") || l.Contains("have been") ||
                l.Contains("is being") || l.Contains("are being") || l.Contains("will appear") ||
                l.Contains("has lifted") || l.Contains("has reached") || l.Contains("is created") ||
                l.Contains("are activated") || l.Contains("will start") || l.Contains("will stop"))
                return true;

            // Both words must appear, in either order, to catch wait prompts not worded like the
            // ones checked above.
            if (l.Contains("wait") && l.Contains("please")) return true;
            // Text ending in an ellipsis, even with spaces between the dots, is treated as a
            // progress message.
            if (Regex.IsMatch(s, @"\.\s*\.\s*\.\s*$")) return true;

            // Printer/file-wizard text must never become executable Cycles/Actuators.
            if (l.Contains("disk size") || l.Contains("kbyte") || l.Contains("floppy disk") ||
                l.Contains("connect the printer") || l.Contains("printer") ||
                l.Contains("diagnosis result print") || l.Contains("press enter") ||
                l.Contains("press return") || l.Contains("press any key") ||
                l.Contains("file will be created") || l.Contains("available space"))
                return true;

            // edgeless is already lower-case, so the equality and EndsWith tests below are
            // case-insensitive.
            string edgeless = l.Trim(' ', '\t', '\r', '\n', '"', '\'');
            if (edgeless == "test" || edgeless == "step" || edgeless == "kbyte" || edgeless == "disk size :" || edgeless == "disk size")
                return true;

            // The final regex matches four or more space-separated two-digit hex pairs, so "10 c0
            // 2f 03" is rejected as a byte dump, while "10 c0 2f" with only three pairs is not.
            if (edgeless.Contains("entered value") || edgeless.Contains("read value") || edgeless.Contains("required value") ||
                edgeless.Contains("request value") || edgeless.Contains("wrong code") ||
                edgeless.Contains("no errors found") || edgeless.Contains("errors found") ||
                edgeless.Contains("errors not found") || edgeless.Contains("found some errors") ||
                edgeless.Contains("errors erasure") || edgeless.Contains("errors reading") ||
                edgeless.Contains("diagnosis results") || edgeless.Contains("cycle step") ||
                edgeless.Contains("user exit") || edgeless.Contains("interrupt") ||
                edgeless.Contains("turn the") || edgeless.Contains("position the") ||
                edgeless.Contains("enter the") || edgeless.Contains("after approx") ||
                edgeless.Contains("condition different") || edgeless.Contains("completely to") ||
                edgeless.Contains("check value") || edgeless.Contains("check the") ||
                edgeless.Contains("check than") || edgeless.Contains("switch indic") ||
                edgeless.Contains("soft") ||
                edgeless == "off" || edgeless == "on" || edgeless.EndsWith("=") ||
                edgeless == "braking check" || edgeless == "accelerat.sens. check" ||
                edgeless == "wheel centering check" || edgeless.EndsWith(" ok") || edgeless.EndsWith(" ko") ||
                edgeless.Contains(" ok !!!!") || edgeless.Contains("sensor ok") ||
                edgeless.Contains("sensor ko") || edgeless.Contains("actuator ok") ||
                edgeless.Contains("actuator ko") || edgeless.Contains("lamp off") ||
                edgeless.Contains("lamp on") || edgeless.Contains("centered") ||
                Regex.IsMatch(edgeless, @"^[0-9a-f]{2}(\s+[0-9a-f]{2}){3,}$", RegexOptions.IgnoreCase))
                return true;

            // Questions are prompts to the user, not function names.
            if (s.EndsWith("?")) return true;

            string[] words = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Sentences of four or more words that start with an article are treated as prose. For
            // example, "The pump runs now" returns true, while "The pump" does not.
            if (words.Length >= 4 && (words[0].ToLowerInvariant() == "a" || words[0].ToLowerInvariant() == "an" || words[0].ToLowerInvariant() == "the"))
                return true;

            return false;
        }

        /// <summary>
        /// The name is cleaned, stripped of quotes and lower-cased before testing, and anything
        /// IsUiOnlyDiagnosticString rejects can never pass.
        /// </summary>
        private static bool LooksLikeExecutableFunctionName(string raw)
        {
            string s = CleanText(raw).Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(s)) return false;
            if (IsUiOnlyDiagnosticString(s)) return false;

            string[] verbs =
            {
                "check", "test", "activation", "activate", "command", "calibration", "learn", "reset",
                "configuration", "configure", "setting", "settings", "coding", "customization", "customisation",
                "bleed", "purge", "adjust", "run", "start", "stop", "initialize", "initialise"
            };

            // Matching is by substring, so any name containing one of these words passes, for
            // example "Pump activation" through "activation", or "restart" through "start".
            foreach (string v in verbs)
                if (s.Contains(v)) return true;

            string[] nouns =
            {
                "actuator", "sensor", "pedal", "switch", "lamp", "light", "warning", "tachometer", "accelerometer",
                "steering", "motor", "pump", "valve", "fan", "injector", "solenoid", "airbag", "abs", "clutch",
                "gear", "brake", "suspension", "bilstein", "iso code", "errors"
            };

            foreach (string n in nouns)
                if (s.Contains(n) && (s.Contains("check") || s.Contains("test") || s.Contains("activation")))
                    return true;

            return false;
        }

        /// <summary>
        /// Decides whether a parsed cycle definition becomes a row in the cycle list. Rejections
        /// are tested first: procedure-step-only entries, internal tester checks, UI-only names,
        /// menu, screen and text ids, and menu or screen comments. Only then is any evidence of a
        /// real function accepted.
        /// </summary>
        private static bool IsRealCycleCandidate(CycleDef c)
        {
            if (c == null || string.IsNullOrWhiteSpace(c.name)) return false;
            if (c.procedureStepOnly) return false;
            if (IsInternalTesterCheckName(c.name)) return false;
            if (IsUiOnlyDiagnosticString(c.name)) return false;

            // id, section, source and comment are compared lower-case and trimmed, and a null
            // field becomes an empty string.
            string id = Convert.ToString(c.id ?? string.Empty).Trim().ToLowerInvariant();
            string section = Convert.ToString(c.section ?? string.Empty).Trim().ToLowerInvariant();
            string source = Convert.ToString(c.source ?? string.Empty).Trim().ToLowerInvariant();
            string comment = Convert.ToString(c.comment ?? string.Empty).Trim().ToLowerInvariant();

            if (id == "-menu" || id == "-screen" || id == "-text") return false;
            if (comment.Contains(" sd2 menu") || comment.Contains("screen text") || comment.Contains("function text mapped")) return false;
            if (source == "sdc-c" && section.StartsWith("c") && IsUiOnlyDiagnosticString(c.name)) return false;
            // Cycles from source "sdc-c" in a section starting with "c" also need a name that
            // LooksLikeExecutableFunctionName accepts.
            if (source == "sdc-c" && section.StartsWith("c") && !LooksLikeExecutableFunctionName(c.name)) return false;

            // Any tier, safety, execution block, item index or non-empty id is enough to accept
            // the cycle. A cycle with none of these is dropped.
            if (!string.IsNullOrWhiteSpace(c.tier) || !string.IsNullOrWhiteSpace(c.safety)) return true;
            if (c.execution != null || !string.IsNullOrWhiteSpace(c.item_index)) return true;
            if (!string.IsNullOrWhiteSpace(id)) return true;
            return false;
        }

        /// <summary>
        /// Actuator counterpart of IsRealCycleCandidate. It adds an exact-name list of menu entries
        /// and requires an executable-looking name for both "sdc-d" and "sdc-c" sources, whatever
        /// the section.
        /// </summary>
        private static bool IsRealActuatorCandidate(ActuatorDef a)
        {
            if (a == null || string.IsNullOrWhiteSpace(a.name)) return false;
            if (a.procedureStepOnly) return false;
            if (IsUiOnlyDiagnosticString(a.name)) return false;

            string id = Convert.ToString(a.id ?? string.Empty).Trim().ToLowerInvariant();
            // The name is trimmed, stripped of quotes and lower-cased before the uiOnly
            // comparison, so "\"Print\"" matches "print" and is rejected.
            string name = (a.name ?? string.Empty).Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            string comment = (a.comment ?? string.Empty).Trim().ToLowerInvariant();
            if (id == "-menu" || id == "-screen" || id == "-text") return false;
            if (comment.Contains(" sd2 menu") || comment.Contains("menu mapped")) return false;
            if (comment.Contains("screen text") || comment.Contains("function text mapped")) return false;
            string[] uiOnly =
            {
                "main", "errors", "parameters", "diagnosis", "cycle", "data acquisition", "display", "information",
                "set printer", "set printer...", "exit", "active diagnoses", "acquisition without display",
                "acquisition with display", "tester/pc data acquisition reading environment", "tester printout environment",
                "tool bar", "status bar", "help index", "protection", "read errors", "erase errors", "print", "help", "return", "back"
            };

            foreach (string u in uiOnly)
                if (name == u) return false;

            string source = (a.source ?? string.Empty).Trim().ToLowerInvariant();
            string section = (a.section ?? string.Empty).Trim().ToLowerInvariant();

            if ((source == "sdc-d" || source == "sdc-c") && !LooksLikeExecutableFunctionName(a.name)) return false;

            if (!string.IsNullOrWhiteSpace(a.tier) || !string.IsNullOrWhiteSpace(a.safety)) return true;
            if (a.execution != null || !string.IsNullOrWhiteSpace(a.item_index)) return true;
            // With no tier, safety, execution or item index, only a non-empty id keeps the
            // actuator.
            if (a.id == null || id.Length == 0) return false;

            return true;
        }

        /// <summary>
        /// Any of PRO license, add-on actuator access or add-on cycle access shows the unlocked
        /// label. Only when all three are absent does the localized locked word appear.
        /// </summary>
        private string ActuatorLockedText()
        {
            if (IsProLicense() || HasAddOnActuatorAccess() || HasAddOnCycleAccess()) return TextUnlockedLabel();

            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "LÃ¥st";
            if (lang == "Italiano") return "Bloccato";
            if (lang == "Français") return "VerrouillÃ©";
            if (lang == "Español") return "Bloqueado";
            if (lang == "Deutsch") return "Gesperrt";
            if (IsJapaneseLanguageName(lang)) return "Ã£Æ’Â\u00ADÃ£Æ’Æ’Ã£â€šÂ¯";
            return "Locked";
        }

        private void ShowActuatorSafetyMessage(bool popup)
        {
            // PRO and the no-access case both pick the PRO-unlocks message, and only add-on access
            // without PRO picks the standard-access message. An empty message leaves both the
            // status bar and the popup untouched.
            string msg = IsProLicense() ? TextProUnlocksActuatorsCycles() : ((HasAddOnActuatorAccess() || HasAddOnCycleAccess()) ? TextStandardFunctionAccessActive() : TextProUnlocksActuatorsCycles());
            if (string.IsNullOrWhiteSpace(msg)) return;
            SetStatus(msg);
            // The popup is shown only when the caller asks for it, but the status text is set
            // either way.
            if (popup) MessageBox.Show(this, msg, TextActuatorsTitle(), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Converts a value with Convert.ToString, or returns an empty string for null.
        /// </summary>
        private static string FormatValue(object value)
        {
            return value == null ? string.Empty : Convert.ToString(value);
        }

        /// <summary>
        /// Flags catalogue entries that only announce a source of fault codes rather than defining
        /// one. A source marker and a backend context word must both appear somewhere in the joined
        /// fields. All fields are joined with spaces and upper-cased, so the test ignores case and
        /// which field holds the words.
        /// </summary>
        private static bool IsBackendForwardSourceOnlyFault(FaultDef f)
        {
            if (f == null) return false;

            // Numeric or object fields go through FormatValue so that null becomes
            // an empty string and never the literal text of a null value.
            string a = CleanText(string.Join(" ", new[]
            {
                FormatValue(f.code),
                FormatValue(f.id),
                FormatValue(f.address),
                f.name ?? string.Empty,
                f.description ?? string.Empty,
                f.source ?? string.Empty,
                f.status ?? string.Empty,
                f.section ?? string.Empty,
                f.comment ?? string.Empty,
                f.details ?? string.Empty,
                f.referenceDetails ?? string.Empty,
                f.general ?? string.Empty,
                f.help ?? string.Empty
            })).ToUpperInvariant();

            // The first marker already contains "LEO", one of the backend context words, so that
            // marker alone makes the method return true.
            bool sourceOnly = a.Contains("LEO_DTC_SOURCE") ||
                              a.Contains("LEO DTC SOURCE") ||
                              a.Contains("DTC SOURCE AVAILABLE") ||
                              a.Contains("DTC CATALOGUE AVAILABLE") ||
                              a.Contains("DTC CATALOG AVAILABLE");

            bool backendContext = a.Contains("BACKEND") ||
                                  a.Contains("LEO") ||
                                  a.Contains("VEHICLE COMMUNICATION") ||
                                  a.Contains(".DTC");

            return sourceOnly && backendContext;
        }

        /// <summary>
        /// Same test as the FaultDef overload, applied to a read result, which only has code,
        /// description, status and details.
        /// </summary>
        private static bool IsBackendForwardSourceOnlyFault(FaultResultItem f)
        {
            if (f == null) return false;

            string a = CleanText(string.Join(" ", new[]
            {
                f.code ?? string.Empty,
                f.description ?? string.Empty,
                f.status ?? string.Empty,
                f.details ?? string.Empty
            })).ToUpperInvariant();

            bool sourceOnly = a.Contains("LEO_DTC_SOURCE") ||
                              a.Contains("LEO DTC SOURCE") ||
                              a.Contains("DTC SOURCE AVAILABLE") ||
                              a.Contains("DTC CATALOGUE AVAILABLE") ||
                              a.Contains("DTC CATALOG AVAILABLE");

            bool backendContext = a.Contains("BACKEND") ||
                                  a.Contains("LEO") ||
                                  a.Contains("VEHICLE COMMUNICATION") ||
                                  a.Contains(".DTC");

            return sourceOnly && backendContext;
        }

        /// <summary>
        /// Returns a new list without source-forwarding entries, leaving the input list unchanged.
        /// Null or empty input gives an empty list.
        /// </summary>
        private static List<FaultDef> VisibleFaultDefinitions(List<FaultDef> faults)
        {
            if (faults == null || faults.Count == 0) return new List<FaultDef>();

            return faults
                .Where(f => !IsBackendForwardSourceOnlyFault(f))
                .ToList();
        }

        /// <summary>
        /// Fills the fault grid with catalogue definitions for the current selection. The grid's
        /// Tag is set to "locked" or "empty", or cleared, so other code can tell which state the
        /// grid is in.
        /// </summary>
        private void LoadDefinitionFaultRows()
        {
            if (_faultResultsGrid == null) return;

            _faultResultsGrid.Rows.Clear();

            // The all-scan selection loads the OBD2 catalogue in both modes and returns before the
            // license check and the current-definition lookup. Simulation mode also sets the
            // loaded flag and the status text.
            if (IsAllScanSelection())
            {
                if (IsSimulationMode())
                {
                    _simulationFaultsLoadedIntoMainDiagnostics = true;
                    LoadAllObd2FaultDefinitionRows();
                    SetStatus("Simulation ALL OBD2 fault catalogue loaded.");
                }
                else
                {
                    LoadAllObd2FaultDefinitionRows();
                }

                return;
            }

            // In simulation, the log line is written only the first time per loaded flag, so
            // repeated loads do not repeat it.
            if (IsSimulationMode() && !_simulationFaultsLoadedIntoMainDiagnostics)
            {
                _simulationFaultsLoadedIntoMainDiagnostics = true;
                AppendLog("Simulation fault catalogue auto-loaded for selected ECU after Connect ECU.");
            }

            // Without model access the grid stays cleared and only the lock message is shown.
            if (!HasFaultDefinitionAccessForCurrentSelection())
            {
                _faultResultsGrid.Tag = "locked";
                if (_faultStatusLabel != null) _faultStatusLabel.Text = TextFaultDefinitionsLockedForModel();
                SetStatus(TextFaultDefinitionsLockedForModel());
                AppendLog("Fault definitions locked by model license: " + CurrentSelectedModelNameForLicense());
                return;
            }

            List<FaultDef> faults;
            if (_currentDefinition != null)
            {
                // Uses the faults list when it has entries, otherwise faultcodes, and an empty
                // list when both are missing.
                faults = _currentDefinition.faults != null && _currentDefinition.faults.Count > 0
                    ? _currentDefinition.faults
                    : (_currentDefinition.faultcodes ?? new List<FaultDef>());
            }
            else
            {
                faults = new List<FaultDef>();
            }

            // LEO-like rows such as LEO_DTC_SOURCE ... are backend/source forwarding rows,
            // not real fault code definitions. Keep them out of the visible fault catalogue.
            faults = VisibleFaultDefinitions(faults);

            ConfigureFaultResultsGridColumns();
            // Rows are cleared again after ConfigureFaultResultsGridColumns has run, so the grid
            // starts empty with the new columns.
            _faultResultsGrid.Rows.Clear();

            if (faults == null || faults.Count == 0)
            {
                _faultResultsGrid.Tag = "empty";
                if (_faultStatusLabel != null) _faultStatusLabel.Text = "No fault definitions for this ECU";
                return;
            }

            // The visible list is capped at 500 rows.
            _faultResultsGrid.Tag = null;
            // Only the first 500 entries become rows, but the status label below reports the full
            // filtered count. For example, 620 entries give 500 rows and the text "620 fault
            // definition(s)".
            foreach (FaultDef f in faults.Take(500))
            {
                // The shown code falls back from code to id to address, and becomes empty if all
                // three are null.
                string code = FormatValue(f.code ?? f.id ?? f.address);
                string description = FaultDescriptionForLanguage(f);
                string helpText = FaultHelpActionText(f);
                int rowIndex = _faultResultsGrid.Rows.Add(
                    TextCatalogue(),
                    code,
                    description,
                    helpText);
                // Storing the FaultDef on the row lets language refresh and help capture rebuild
                // the cells without searching the catalogue.
                if (rowIndex >= 0 && rowIndex < _faultResultsGrid.Rows.Count) _faultResultsGrid.Rows[rowIndex].Tag = f;
            }

            _faultStatusLabel.Text = faults.Count + " fault definition(s)";
        }

        /// <summary>
        /// Picks the description text in this order: translation for the selected fault language,
        /// returned trimmed and untranslated; the "ing" translation; the description; the name.
        /// Each of the last three goes through ManualFunctionTranslation with the display language.
        /// Returns empty if none has text.
        /// </summary>
        private string FaultDescriptionForLanguage(FaultDef f)
        {
            if (f == null) return string.Empty;
            // The lookup key comes from SelectedFaultLanguageCode, while ManualFunctionTranslation
            // uses SelectedDisplayLanguageCode, so the two language settings play different roles.
            string code = SelectedFaultLanguageCode();

            if (f.translations != null)
            {
                string translated;
                if (!string.IsNullOrEmpty(code) && f.translations.TryGetValue(code, out translated) && !string.IsNullOrWhiteSpace(translated))
                    return translated.Trim();
                if (f.translations.TryGetValue("ing", out translated) && !string.IsNullOrWhiteSpace(translated))
                    return ManualFunctionTranslation(translated.Trim(), SelectedDisplayLanguageCode());
            }

            if (!string.IsNullOrWhiteSpace(f.description)) return ManualFunctionTranslation(f.description.Trim(), SelectedDisplayLanguageCode());
            if (!string.IsNullOrWhiteSpace(f.name)) return ManualFunctionTranslation(f.name.Trim(), SelectedDisplayLanguageCode());
            return string.Empty;
        }

        /// <summary>
        /// Uses the read result's own translations first, in the same order as the FaultDef
        /// overload. It then falls back to the catalogue definition with the same code, and finally
        /// to the read description, passing an empty string when that is null.
        /// </summary>
        private string FaultDescriptionForLanguage(FaultResultItem f)
        {
            if (f == null) return string.Empty;
            string code = SelectedFaultLanguageCode();

            string translated;
            if (f.translations != null)
            {
                if (!string.IsNullOrEmpty(code) && f.translations.TryGetValue(code, out translated) && !string.IsNullOrWhiteSpace(translated))
                    return translated.Trim();
                if (f.translations.TryGetValue("ing", out translated) && !string.IsNullOrWhiteSpace(translated))
                    return ManualFunctionTranslation(translated.Trim(), SelectedDisplayLanguageCode());
            }

            FaultDef match = FindFaultDefinitionByCode(f.code);
            if (match != null) return FaultDescriptionForLanguage(match);

            return ManualFunctionTranslation(f.description ?? string.Empty, SelectedDisplayLanguageCode());
        }

        /// <summary>
        /// Rewrites the cells of catalogue rows after a language change. Rows whose Tag is not a
        /// FaultDef, such as read results, are left unchanged. Cell-count guards allow grids with
        /// fewer than four columns, and any exception is swallowed, leaving the rows updated so
        /// far.
        /// </summary>
        private void RefreshFaultCatalogueRowsLanguage()
        {
            try
            {
                if (_faultResultsGrid == null) return;
                foreach (DataGridViewRow row in _faultResultsGrid.Rows)
                {
                    if (row == null || row.IsNewRow) continue;

                    FaultDef def = row.Tag as FaultDef;
                    if (def == null) continue;

                    if (row.Cells.Count > 0) row.Cells[0].Value = TextCatalogue();
                    if (row.Cells.Count > 1) row.Cells[1].Value = FormatValue(def.code ?? def.id ?? def.address);
                    if (row.Cells.Count > 2) row.Cells[2].Value = FaultDescriptionForLanguage(def);
                    if (row.Cells.Count > 3) row.Cells[3].Value = FaultHelpActionText(def);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets _selectedFaultHelp from the clicked row and overwrites it on every valid call,
        /// possibly with null. An out-of-range index returns without changing it. Exceptions are
        /// swallowed, so a failure leaves whatever was assigned before it.
        /// </summary>
        private void CaptureFaultHelpFromRow(int rowIndex)
        {
            try
            {
                if (_faultResultsGrid == null || rowIndex < 0 || rowIndex >= _faultResultsGrid.Rows.Count) return;
                DataGridViewRow row = _faultResultsGrid.Rows[rowIndex];

                // Selecting a row only remembers the definition for the current selection.
                ApplyAllObd2RowContext(row);

                // Priority is: a FaultDef in the Tag; for a read result, the catalogue match or a
                // definition built from the result; then, when a definition is loaded, a lookup by
                // the code in column 1.
                _selectedFaultHelp = row.Tag as FaultDef;
                FaultResultItem readResult = row.Tag as FaultResultItem;
                if (_selectedFaultHelp == null && readResult != null)
                {
                    _selectedFaultHelp = FindFaultDefinitionByCode(readResult.code) ?? BuildFaultDefFromReadFault(readResult);
                }
                if (_selectedFaultHelp == null && _currentDefinition != null && row.Cells.Count > 1)
                {
                    string code = Convert.ToString(row.Cells[1].Value);
                    _selectedFaultHelp = FindFaultDefinitionByCode(code);
                    if (_selectedFaultHelp == null && row.Cells.Count > 2)
                    {
                        // As a last resort a definition is built from the visible cells, with the
                        // column 3 text used for both details and referenceDetails.
                        _selectedFaultHelp = new FaultDef
                        {
                            code = code,
                            description = Convert.ToString(row.Cells[2].Value),
                            details = row.Cells.Count > 3 ? Convert.ToString(row.Cells[3].Value) : string.Empty,
                            referenceDetails = row.Cells.Count > 3 ? Convert.ToString(row.Cells[3].Value) : string.Empty
                        };
                    }
                }
            }
            catch
            {
            }
        }
    }
}
