/*
 * Turns diagnostic function and parameter labels into display text for a chosen language code,
 * where "ing" is the English baseline. TranslateFunctionString first looks the label up in a map
 * built from the loaded ECU definition's parallel per-language string lists, then passes the
 * result or the original through ManualFunctionTranslation. ManualFunctionTranslation applies
 * fixed regex rules that rewrite French, Italian, German and Spanish titles into English. For any
 * other code it produces that English form first and hands it to
 * TranslateCanonicalEnglishFunctionToTarget. ManualParameterTranslation reuses the English
 * function rules, adds parameter-specific ones and finishes with CleanFunctionDisplayTitle. Maps
 * are cached per definition path and target code in _functionLanguageCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Always yields English: function-title rules first, then parameter names, then display
        /// cleanup. Replacements run in order and each sees the previous output, so a later pattern
        /// only matches text that earlier rules left untouched.
        /// </summary>
        private static string ManualParameterTranslation(string raw)
        {
            string s = CleanText(raw).Trim().Trim('"', '\'').Trim();
            // Empty or whitespace-only input is returned after cleaning, without going through any
            // rule.
            if (string.IsNullOrWhiteSpace(s)) return s;

            // Shared titles are rendered by the function rules first, so only parameter-specific
            // wording is left for the patterns below.
            s = ManualFunctionTranslation(s, "ing");

            // Each alternative covers the same meaning in another language, e.g. "TEMPERATURA
            // ACQUA" becomes "Coolant Temperature". The bracketed classes let either the plain
            // letter or the other listed characters match at that position.
            s = Regex.Replace(s, @"TEMP[Ãƒâ€°E]RATURE\s+D['Ã¢â‚¬â„¢]EAU|TEMPERATURA\s+ACQUA|WASSERTEMPERATUR", "Coolant Temperature", RegexOptions.IgnoreCase);
            // The trailing ".*" also consumes whatever follows the match, so "TEMPERATURA ESTERNA
            // (C)" becomes just "Outside Temperature".
            s = Regex.Replace(s, @"TEMP[Ãƒâ€°E]RATURE\s+EXT[Ãƒâ€°E]RIEURE.*|TEMPERATURA\s+ESTERNA.*", "Outside Temperature", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"TEMP[Ãƒâ€°E]RATURE\s+D['Ã¢â‚¬â„¢]HUILE|TEMPERATURA\s+OLIO|OILTEMP", "Oil Temperature", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"PRESSION\s+D['Ã¢â‚¬â„¢]HUILE|PRESSIONE\s+OLIO|OIL\s+PRESSURE", "Oil Pressure", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"TENSION\s+BATTERIE|TENSIONE\s+BATTERIA|BATTERIESPANNUNG", "Battery Voltage", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"NIVEAU\s+CARBURANT|LIVELLO\s+CARBURANTE|FUEL\s+LEVEL", "Fuel Level", RegexOptions.IgnoreCase);
            // The anchors restrict the French alternative to a label that is exactly "VITESSE".
            // Inside a longer label that word is left alone, while the Italian and German words
            // are replaced anywhere.
            s = Regex.Replace(s, @"^VITESSE$|VELOCITA|GESCHWINDIGKEIT", "Vehicle Speed", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"TOURS\s+MOTEUR|GIRI\s+MOTORE|ENGINE\s+SPEED", "Engine Speed", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"CONTR[Ãƒâ€\u009DO]LE\s+AMORTISSEURS|CONTROLLO\s+AMMORTIZZATORI", "Shock Absorber Control", RegexOptions.IgnoreCase);
            // The abbreviated "COM." form is matched with optional spacing after the dot, and the
            // English output keeps an abbreviation too.
            s = Regex.Replace(s, @"COM\.\s*VITRE\s+PILOTE", "Driver Window Contr.", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"COM\.\s*VITRE\s+PASSAGER", "Pass. Window Contr.", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"POIGN[Ãƒâ€°E]E\s+EXT\.\s*C[Ãƒâ€\u009DO]T[Ãƒâ€°E]\s+PILOTE", "Driver Door Ext. Handle", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"POIGN[Ãƒâ€°E]E\s+INT\.\s*C[Ãƒâ€\u009DO]T[Ãƒâ€°E]\s+PILOTE", "Driver Door Int. Handle", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"COM\.\s*VERROUILLAGE\s+DU\s+C[Ãƒâ€\u009DO]T[Ãƒâ€°E]\s+PILOTE", "Driver Side Door Lock Control", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"[Ãƒâ€°E]TAT\s+PORTE\s+PILOTE", "Driver Door Status", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"MOTEUR\s+DE\s+VERROUILLAGE\s+PORTE\s+PILOTE", "Driver Door-Lock Motor", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"BUT[Ãƒâ€°E]E\s+VITRE\s+PILOTE", "Driver Window Stop", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"POIGN[Ãƒâ€°E]E\s+EXT\.\s*C[Ãƒâ€\u009DO]T[Ãƒâ€°E]\s+PASSAGER", "Pass. Door Ext. Handle", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"POIGN[Ãƒâ€°E]E\s+INT\.\s*C[Ãƒâ€\u009DO]T[Ãƒâ€°E]\s+PASSAGER", "Pass. Door Int. Handle", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"COM\.\s*VERROUILLAGE\s+PORTE\s+C[Ãƒâ€\u009DO]T[Ãƒâ€°E]\s+PASSAGER", "Passenger Side Door Lock Control", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"[Ãƒâ€°E]TAT\s+PORTE\s+PASSAGER", "Pass. Door Status", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"MOTEUR\s+VERROUILLAGE\s+PORTES\s+PASSAGER", "Pass. Door-Lock Motor", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"BUT[Ãƒâ€°E]E\s+VITRE\s+C[Ãƒâ€\u009DO]TE\s+PASSAGER", "Pass. Window Stop", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"[Ãƒâ€°E]TAT\s+PORTES\s+PAR\s+SYST[ÃƒË†E]ME\s+D['Ã¢â‚¬â„¢]IMMOBILISATION", "Doors By Immobilizer Status", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"ENTR[Ãƒâ€°E]E\s+CAPTEUR\s+TACHIM[ÃƒË†E]TRE", "Tachometer Sensor Input", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"TENSION\s+BATTERIE\s+AVEC\s+HYST[Ãƒâ€°E]R[Ãƒâ€°E]SIS", "Hysteresis Battery Voltage", RegexOptions.IgnoreCase);

            // CleanFunctionDisplayTitle gets the final word on formatting, after all
            // substitutions.
            return CleanFunctionDisplayTitle(s);
        }

       /// <summary>
       /// An instance method because it reads the current definition, its path and the cache.
       /// </summary>
       private string TranslateFunctionString(string raw, string targetCode)
        {
            try
            {
                // Lookup keys are normalised the same way as in AddLanguagePairs (cleaned,
                // trimmed, outer quotes removed), so both sides compare alike.
                string s = CleanText(raw).Trim().Trim('"', '\'').Trim();
                if (string.IsNullOrWhiteSpace(s)) return s;

                // Without a definition that carries per-language lists, only the fixed regex rules
                // are available.
                if (_currentDefinition == null || _currentDefinition.sourceMap == null || _currentDefinition.sourceMap.originalLanguages == null)
                    return ManualFunctionTranslation(s, targetCode);

                // The key pairs the definition path with the target code, e.g. "a.json|ing", so
                // each loaded definition and language gets its own map. A null path is treated as
                // an empty string.
                string key = (_currentDefinitionPath ?? string.Empty) + "|" + targetCode;
                Dictionary<string, string> cache;
                // The map is built only on the first request for a key and reused after that.
                if (!_functionLanguageCache.TryGetValue(key, out cache))
                {
                    cache = BuildFunctionLanguageMap(_currentDefinition, targetCode);
                    _functionLanguageCache[key] = cache;
                }
                string hit;
                // The map compares case-insensitively. An entry that exists but is blank counts as
                // a miss.
                if (cache.TryGetValue(s, out hit) && !string.IsNullOrWhiteSpace(hit))
                    return ManualFunctionTranslation(hit, targetCode);

                return ManualFunctionTranslation(s, targetCode);
            }
            catch
            {
                // On any exception the caller gets the untouched input, not the cleaned string.
                return raw;
            }
        }

        /// <summary>
        /// Maps each usable string of every language onto the string at the same position in the
        /// target language's lists. Errors leave a partial or empty map instead of being thrown.
        /// </summary>
        private static Dictionary<string, string> BuildFunctionLanguageMap(EcuDefinition def, string targetCode)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (def == null || def.sourceMap == null || def.sourceMap.originalLanguages == null) return map;
                // A blank code falls back to "ing". If the requested language is absent, the
                // English lists become the target. If both are missing, the map stays empty.
                if (string.IsNullOrWhiteSpace(targetCode)) targetCode = "ing";
                OriginalLangData target;
                if (!def.sourceMap.originalLanguages.TryGetValue(targetCode, out target) || target == null)
                {
                    if (!def.sourceMap.originalLanguages.TryGetValue("ing", out target) || target == null) return map;
                }

                // The target language is also enumerated, so its own strings map to themselves.
                // Null language entries are skipped.
                foreach (KeyValuePair<string, OriginalLangData> kv in def.sourceMap.originalLanguages)
                {
                    if (kv.Value == null) continue;
                    // The four list kinds are paired separately, so a position is only matched
                    // within the same kind of list.
                    AddLanguagePairs(map, kv.Value.tester, target.tester);
                    AddLanguagePairs(map, kv.Value.menus, target.menus);
                    AddLanguagePairs(map, kv.Value.screens, target.screens);
                    AddLanguagePairs(map, kv.Value.errors, target.errors);
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Pairs entries by index up to the shorter list, e.g. 40 source items and 38 target items
        /// give 38 pairs. The first pair added for a text wins, so later languages cannot overwrite
        /// it.
        /// </summary>
        private static void AddLanguagePairs(Dictionary<string, string> map, List<string> source, List<string> target)
        {
            if (map == null || source == null || target == null) return;
            int n = Math.Min(source.Count, target.Count);
            for (int i = 0; i < n; i++)
            {
                string s = CleanText(source[i]).Trim().Trim('"', '\'').Trim();
                string t = CleanText(target[i]).Trim().Trim('"', '\'').Trim();
                // Both sides must pass the filter. Otherwise a number or a data-type token could
                // become a key or a translation.
                if (!LooksLikeTranslatableFunctionText(s) || !LooksLikeTranslatableFunctionText(t)) continue;
                if (!map.ContainsKey(s)) map[s] = t;
            }
        }

        /// <summary>
        /// Rejects text unlikely to be a label: under 3 or over 120 characters, plain numbers like
        /// "-12.5", runs of hex bytes like "$0A $FF", and the type names INT, WORD and BYTE.
        /// </summary>
        private static bool LooksLikeTranslatableFunctionText(string s)
        {
            s = CleanText(s);
            if (string.IsNullOrWhiteSpace(s)) return false;
            if (s.Length < 3 || s.Length > 120) return false;
            if (Regex.IsMatch(s.Trim(), @"^[-+]?\d+(\.\d+)?$")) return false;
            if (Regex.IsMatch(s.Trim(), @"^(\$[0-9A-Fa-f]{2})(\s+\$[0-9A-Fa-f]{2})*$")) return false;
            if (s.Equals("INT", StringComparison.OrdinalIgnoreCase) || s.Equals("WORD", StringComparison.OrdinalIgnoreCase) || s.Equals("BYTE", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// The English path is a chain of regex replacements; each step rewrites the output of the
        /// one before it.
        /// </summary>
        private static string ManualFunctionTranslation(string raw, string targetCode)
        {
            string s = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(s)) return s;

            // The code is trimmed and lower-cased before comparison. A blank code means "ing".
            string code = !string.IsNullOrWhiteSpace(targetCode) ? targetCode.Trim().ToLowerInvariant() : "ing";
            if (!string.Equals(code, "ing", StringComparison.OrdinalIgnoreCase))
            {
                // This inner call uses "ing" and so takes the English branch, which means the
                // recursion stops after one level.
                string canonicalEnglish = ManualFunctionTranslation(s, "ing");
                return TranslateCanonicalEnglishFunctionToTarget(canonicalEnglish, code);
            }

            string w = s;
            // Longer phrases come before their parts, so a full title is replaced as a whole
            // before shorter words like "Cruscotto" could split it.
            w = Regex.Replace(w, "DIAGNOSTIC AUTOMATIQUE TABLEAU DE BORD|DIAGNOSI AUTOMATICA CRUSCOTTO", "Automatic Dashboard Diagnosis", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, @"CONTR[Ãƒâ€\u009DO]LE\s+Code\s+ISO|Controllo\s+Codice\s+ISO", "ISO Code Check", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, @"CONTR[Ãƒâ€\u009DO]LE\s+Erreurs|Controllo\s+Errori", "Error Check", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "T[Ãƒâ€°E]MOINS", "Warning Lights", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "SPIE", "Warning Lights", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, @"AFFICHEUR\s+A\s+FONCTIONS\s+MULTIPLES|Afficheur\s+ÃƒÂ\u00A0\s+fonctions\s+multiples", "Multi-function Display", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "DEL\\s+CARBURANT,\\s*AFFICHAGE,\\s*ALARME", "Fuel LED, Display, Alarm", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "AIGUILLES", "Gauges", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "CONFIGURATION\\s+BOITIER\\s+ELECTRONIQUE\\s*-\\s*TYPE\\s+MARCH[Ãƒâ€°E]", "ECU Configuration - Market Type", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "DONNEES\\s+HISTORIQUES|DONN[Ãƒâ€°E]ES\\s+HISTORIQUES", "Historical Data", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "INTERVENTIONS\\s+SUR\\s+VOITURE", "Vehicle Interventions", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "Tableau\\s+de\\s+Bord", "Dashboard", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "Cruscotto", "Dashboard", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "Erreurs", "Errors", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "ContrÃƒÂ´le", "Check", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "Mehrfachleuchtendisplay|AFFICHEUR\\s+A\\s+FONCTIONS\\s+MULTIPLES|Multispia|Multitestigos", "Multi-function Display", RegexOptions.IgnoreCase);
            // Many spellings of the odometer reset collapse into one title. The optional groups in
            // the German alternative accept it with or without "des" and a plural ending.
            w = Regex.Replace(w, "Remise\\s+A\\s+Z[eÃ©]ro\\s+Odom[eÃ¨]tre|Aceramiento\\s+Od[oÃƒÂ³]metro|Azzeramento\\s+Odometro|Nulleinstellung\\s+(?:des\\s+)?H?odometers?|Hodometer\\s+Zero|Od[oÃƒÂ³]metro\\s+Zero|Odometer\\s+Zero", "Odometer Zero Setting", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "Kontrollleuchten|T[eÃ©]moins|Testigos|SPIE", "Warning Lights", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "Agujas|Lancette|Aiguilles|Anzeiger|Pointers", "Pointers", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "Manom[eÃ¨]tres|Gauges|Strumenti|Instrumentos", "Gauges", RegexOptions.IgnoreCase);
            // The trailing ".*" drops everything after the fuel LED phrase and replaces the rest
            // with the fixed three-part title.
            w = Regex.Replace(w, "Led\\s+Kr[aÃ¤]ftstoff.*|Del\\s+carburant.*|Led\\s+carburante.*|Fuel\\s+LED.*", "Fuel LED, Display, Alarm", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "Ereignisdaten|Donn[eÃ©]es\\s+historiques|Dati\\s+storici|Datos\\s+hist[oÃƒÂ³]ricos", "Historical Data", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "Eingriffe\\s+Am\\s+Fahrzeug|Interventions\\s+sur\\s+voiture|Interventi\\s+vettura|Intervenciones\\s+veh[iÃƒÂ\u00AD]culo", "Vehicle Interventions", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "SicurezzaBambini|Sicurezza\\s+Bambini|Child\\s+Safety", "Child Safety", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "Kontrolle\\s+des\\s+ISO[- ]Code|Controle\\s+Code\\s+ISO|Controllo\\s+Codice\\s+ISO|Control\\s+C[oÃƒÂ³]digo\\s+ISO", "ISO Code Check", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "Fehler\\s+Kontrolle|Controle\\s+Erreurs|Controllo\\s+Errori|Control\\s+Errores", "Error Check", RegexOptions.IgnoreCase);
            // Removes the trailing colon: "Cycle Completed:" becomes "Cycle Completed".
            w = Regex.Replace(w, "Cycle\\s+Completed\\s*:|Cycle\\s+Completed", "Cycle Completed", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "Inicializaci[oÃƒÂ³]n|Initialisierung|Inizializzazione|Initialisation|Initialising|Initialisierung", "Initialization", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "Branchement\\s+C[aÃƒÂ¢]blages|Connexion\\s+C[aÃƒÂ¢]blages|Wiring\\s+Connection|Collegamento\\s+Cablaggi|Conexi[oÃƒÂ³]n\\s+Cableado", "Wiring Connection", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "Demande\\s+Versions|Release\\s+Request|Richiesta\\s+Versioni|Solicitud\\s+Versiones", "Release Request", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "P[eÃ©]dale\\s+soulev[eÃ©]e|Pedal\\s+released|Pedale\\s+sollevato|Pedal\\s+levantado", "Pedal Released", RegexOptions.IgnoreCase);
            w = Regex.Replace(w, "Excursion\\s+maximum.*p[eÃ©]dale|Maximum\\s+pedal\\s+travel|Escursione\\s+massima.*pedale", "Maximum Pedal Travel", RegexOptions.IgnoreCase);
            
            // Unlike ManualParameterTranslation, the result is returned without
            // CleanFunctionDisplayTitle.
            return w;
        }
}
}
