/*
 * Translates English fault-finding guidance text into the selected UI language by running a fixed,
 * ordered list of regular-expression replacements over the whole block.
 * TranslateFaultFindingBlockForUi picks a per-language translator from the selected language name.
 * The Italian and Danish translators use the same patterns in the same order and differ only in
 * the replacement text. Each translator keeps the working text in a local variable that a small
 * lambda rewrites in place, so every replacement sees the output of all the earlier ones. Text
 * that no pattern matches passes through in English, and a language without a branch gets the
 * input back unchanged.
 */
using System;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Japanese is tested first through IsJapaneseLanguageName. Every other language is matched
        /// with ==, which is ordinal and case-sensitive, so a name such as "dansk" or "Deutsch "
        /// with a trailing space falls through to the final return and the English text is shown.
        /// </summary>
        private string TranslateFaultFindingBlockForUi(string text)
        {
            // Null, empty or whitespace input is returned as it is, before SelectedUiLanguage is
            // called.
            if (string.IsNullOrWhiteSpace(text)) return text;
            var lang = SelectedUiLanguage();
            if (IsJapaneseLanguageName(lang)) return TranslateJapaneseFaultFindingBlock(text);
            // To add a language, add a branch here and a translator with the same pattern list; a
            // translator with no branch here is never reached from this method.
            if (lang == "Dansk")
            {
                return TranslateFaultFindingBlockDa(text);
            }
            if (lang == "Italiano")
            {
                return TranslateFaultFindingBlockIt(text);
            }
            if (lang == "Français")
            {
                return TranslateFaultFindingBlockFr(text);
            }
            if (lang == "Español")
            {
                return TranslateFaultFindingBlockEs(text);
            }
            if (lang == "Deutsch")
            {
                return TranslateFaultFindingBlockDe(text);
            }
            // This is the fallback for English and for any unrecognised name: the block is shown
            // untranslated.
            return text;
        }

        /// <summary>
        /// Applies every pattern below, in order, to the whole text. A pattern that finds nothing
        /// leaves the text as it was, so the result can mix Italian lines with English lines that
        /// had no match.
        /// </summary>
        private static string TranslateFaultFindingBlockIt(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            // Strings are immutable, so each replacement produces a new string that is assigned
            // back to r; Rep captures r, which lets each call work on the latest result.
            var r = text;

            // Replaces every match, not just the first, and ignores case by default, so "not ok"
            // also becomes "Non OK". The pattern is a regex, so dots and plus signs must be
            // escaped as below. The replacement is a .NET substitution pattern, so a "$" in a
            // translation must be written "$$".
            Action<string, string> Rep = (pattern, replacement) =>
            {
                r = System.Text.RegularExpressions.Regex.Replace(r, pattern, replacement, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            };

            // Main sentences.
            Rep(@"Fault Finding catalogue opened for ALL OBD2 ECUs in selected model\. Select a fault row to open the guided test\.", "Catalogo Ricerca guasto aperto per TUTTE le ECU OBD2 del modello selezionato. Selezionare una riga guasto per aprire il test guidato.");
            // Full sentences come before the shorter phrases they contain. Once a sentence is
            // replaced, phrases inside it such as "Not OK" are no longer in English, so later
            // patterns leave them alone. The escaped full stop right after "opened" keeps this
            // line off the longer ALL OBD2 sentence above.
            Rep(@"Fault Finding catalogue opened\. Select a fault row to open the guided test\.", "Catalogo Ricerca guasto aperto. Selezionare una riga guasto per aprire il test guidato.");
            Rep(@"Fault Finding live parameters loaded for this step\. Use Show on the matching value\.", "Parametri live di Ricerca guasto caricati per questo passo. Usare Mostra sul valore corrispondente.");
            Rep(@"Fault Finding imported matching Actions/Cycles\. Use Run inside the Fault Finding window\.", "Ricerca guasto ha importato azioni/cicli corrispondenti. Usare Esegui nella finestra Ricerca guasto.");
            Rep(@"Fault Finding opened for", "Ricerca guasto aperta per");
            // This line must run before the shorter line after it. In the reverse order, "Follow
            // the checklist" would be translated on its own, leaving " and confirm OK / " in
            // English and only "Not OK" later turning into "Non OK".
            Rep(@"Follow the checklist and confirm OK / Not OK", "Seguire la checklist e confermare OK / Non OK");
            Rep(@"Follow the checklist", "Seguire la checklist");
            Rep(@"No exact SDx ECU reference loaded yet\. Use the connection and checklist above, then verify exact connector/pin data in official workshop documentation\.", "Nessun riferimento ECU SDx esatto ancora caricato. Usare collegamento e checklist sopra, quindi verificare i dati esatti di connettore/pin nella documentazione ufficiale di officina.");
            Rep(@"Verify battery/support voltage before diagnosis\.", "Verificare la tensione batteria/di supporto prima della diagnosi.");
            Rep(@"Use a stable power supply for any diagnostic work, coding, actuator testing, or clearing\.", "Usare un'alimentazione stabile per diagnosi, codifica, test attuatori e cancellazione.");
            Rep(@"Verify ECU permanent supply, ignition supply and ground path", "Verificare alimentazione permanente ECU, alimentazione sotto chiave e percorso di massa");
            Rep(@"Compare live supply/voltage values when the ECU exposes them", "Confrontare i valori live di alimentazione/tensione quando la ECU li espone");
            Rep(@"Open live parameters and compare the related sensor/value/status with the real vehicle condition", "Aprire i parametri live e confrontare sensore/valore/stato correlati con lo stato reale del veicolo");
            Rep(@"Import the matching actuator/cycle into this Fault Finding window", "Importare l'attuatore/ciclo corrispondente in questa finestra Ricerca guasto");
            Rep(@"Run it here with the normal SDx safety confirmation, without changing the main page", "Eseguirlo qui con la normale conferma di sicurezza SDx, senza cambiare la pagina principale");
            Rep(@"After the cause is repaired, clear the fault result and read the ECU memory again to confirm the fault does not return", "Dopo la riparazione della causa, cancellare il risultato e rileggere la memoria ECU per confermare che il guasto non ritorni");
            Rep(@"Check ECU connector lock, water ingress, corrosion, pushed-back terminals, pin tension, broken wire near connector, and repair history", "Controllare blocco connettore ECU, infiltrazioni d'acqua, corrosione, terminali arretrati, tenuta dei pin, filo rotto vicino al connettore e storico riparazioni");
            Rep(@"Check the exact component mentioned in the fault text, then trace signal wire, supply wire and ground wire between component and ECU", "Controllare il componente indicato nel testo del guasto, quindi seguire filo segnale, filo alimentazione e filo massa tra componente ed ECU");
            // The accented letter is added as a char literal, and the concatenation yields one
            // replacement string. "\+" matches a literal plus sign in the source text.
            Rep(@"For CAN/K-line faults, check diagnostic/CAN line continuity and short to \+/ground before replacing modules", "Per guasti CAN/K-line, controllare continuit" + '\u00E0' + " della linea diagnosi/CAN e cortocircuiti verso positivo/massa prima di sostituire moduli");
            Rep(@"Use the matching wiring reference below when available for connector and pin checks", "Usare il riferimento cablaggio corrispondente qui sotto, se disponibile, per i controlli di connettore e pin");
            Rep(@"No exact involved live parameter matched this specific fault/check step", "Nessun parametro live correlato corrisponde esattamente a questo passo di guasto/controllo");
            Rep(@"Involved Live Parameters for this fault", "Parametri live correlati per questo guasto");
            Rep(@"Imported Actions / Cycles for this fault", "Azioni / cicli importati per questo guasto");
            Rep(@"Select step 5 or click Import Actions to load matching actuators/cycles here", "Selezionare il passo 5 o fare clic su Importa azioni per caricare qui attuatori/cicli corrispondenti");
            // Each sentence pattern must match the source text exactly, apart from letter case,
            // including spacing and punctuation. If one character differs, the English line is
            // kept.
            Rep(@"Connect ECU first before importing actions/cycles\.", "Collegare prima la ECU prima di importare azioni/cicli.");
            Rep(@"No matching actuator/cycle command for this fault\. ECU menu/reference pages are filtered out\.", "Nessun comando attuatore/ciclo corrispondente per questo guasto. Le pagine menu/riferimento ECU sono escluse.");
            Rep(@"Guided data-card question\. Choose OK when the answer/condition matches, or Not OK when it does not:", "Domanda guidata della scheda dati. Scegliere OK quando risposta/condizione corrisponde, altrimenti Non OK:");
            Rep(@"Stop here: this answer identifies the likely cause", "Fermarsi qui: questa risposta indica la causa probabile");
            Rep(@"Repair/verify this item, then clear and re-read ECU memory", "Riparare/verificare questo punto, quindi cancellare e rileggere la memoria ECU");
            Rep(@"Continue to the next guided check", "Continuare con il prossimo controllo guidato");
            Rep(@"Confirm OK when this check is correct\.", "Confermare OK quando questo controllo è corretto.");
            Rep(@"Choose Not OK when this step finds the likely cause\.", "Scegliere Non OK quando questo passo trova la causa probabile.");
            Rep(@"Connector/pins: use the selected model wiring/manual for exact connector number, terminal number and wire colour", "Connettore/pin: usare schema elettrico/manuale del modello selezionato per numero connettore, numero terminale e colore filo esatti");
            Rep(@"Do not replace parts before supply, ground, connector condition, live value and actuator/cycle checks are confirmed", "Non sostituire componenti prima di aver confermato alimentazione, massa, stato connettore, valori live e controlli attuatore/ciclo");
            Rep(@"Inspect the connector and wiring for", "Ispezionare connettore e cablaggio per");
            Rep(@"Check battery voltage", "Controllare tensione batteria");
            Rep(@"Check ECU supply and ground", "Controllare alimentazione e massa ECU");
            Rep(@"Check connector / pins / wiring", "Controllare connettore / pin / cablaggio");
            Rep(@"Check matching live parameter", "Controllare parametro live correlato");
            Rep(@"Run matching actuator test if available", "Eseguire il test attuatore correlato se disponibile");
            // The hyphenated and unhyphenated spellings are both listed so that either form in the
            // source text gets the same translation.
            Rep(@"Clear fault and re-read ECU memory", "Cancellare guasto e rileggere memoria ECU");
            Rep(@"Clear fault and reread ECU memory", "Cancellare guasto e rileggere memoria ECU");
            // \b word boundaries stop short labels from matching inside longer words. For example,
            // "\bError\b" changes "Error: 12" but not "Errors" or "ErrorCode", because a letter
            // follows the r in those words, so there is no boundary.
            Rep(@"\bModel plug type\b", "Tipo presa modello");
            Rep(@"\bECU diagnostic pin\b", "Pin diagnosi ECU");
            Rep(@"\bSupported under / also named\b", "Supportato come / anche denominato");
            Rep(@"\bfault catalogue present\b", "catalogo guasti presente");
            Rep(@"\bGeneral fault code\b", "Codice errore generale");
            Rep(@"\bSelected ECU\b", "ECU selezionata");
            Rep(@"\bSupported SDx model overview\b", "Panoramica modelli SDx supportati");
            Rep(@"\bSupported as\b", "Supportato come");
            Rep(@"\bModel note\b", "Nota modello");
            Rep(@"\bCurrent result\b", "Risultato attuale");
            // This must run before the bare "Not OK" line; otherwise that line turns the phrase
            // into "Non OK - likely cause found" and this pattern can no longer match.
            Rep(@"\bNot OK - likely cause found\b", "Non OK - causa probabile trovata");
            Rep(@"\bNot OK\b", "Non OK");
            // Because case is ignored, this also changes a lowercase "error" left in any sentence
            // not replaced above.
            Rep(@"\bError\b", "Errore");

            // Headings. Case-sensitive so normal 'step' text does not accidentally break.
            Rep(@"(?-i)\bCHECK THIS STEP\b", "CONTROLLARE QUESTO PASSO");
            // The inline (?-i) turns IgnoreCase off for the rest of this pattern, so only
            // upper-case headings match. "CHECK THIS STEP" runs before the bare "STEP" pattern so
            // that the heading is translated as a whole and not left as "CHECK THIS PASSO".
            Rep(@"(?-i)\bANSWER CHOICES\b", "OPZIONI DI RISPOSTA");
            Rep(@"(?-i)\bFAULT REFERENCE\b", "RIFERIMENTO GUASTO");
            Rep(@"(?-i)\bFAULT GUIDE\b", "GUIDA GUASTO");
            Rep(@"(?-i)ECU / WORKSHOP GUIDE", "ECU / GUIDA OFFICINA");
            Rep(@"(?-i)\bCONNECTION\b", "COLLEGAMENTO");
            Rep(@"(?-i)\bRESULT\b", "RISULTATO");
            // This still catches a standalone upper-case STEP, for example "STEP 3", after the
            // longer headings have been replaced.
            Rep(@"(?-i)\bSTEP\b", "PASSO");
            Rep(@"(?-i)\bSHOW LIVE\b", "MOSTRA LIVE");
            Rep(@"(?-i)\bMANUAL CHECK\b", "CONTROLLO MANUALE");
            Rep(@"(?-i)\bIMPORT ACTIONS\b", "IMPORTA AZIONI");
            // There is no \b here. The pattern matches only with single spaces around the escaped
            // plus sign, so "CLEAR+RE-READ" stays in English.
            Rep(@"(?-i)CLEAR \+ RE-READ", "CANCELLA + RILEGGI");

            // Whatever no pattern matched is returned in English, unchanged.
            return r;
        }
        /// <summary>
        /// The patterns are the same and in the same order as in the Italian translator. A pattern
        /// added to one translator belongs at the same position in the other, so that both
        /// languages translate the same English text.
        /// </summary>
        private static string TranslateFaultFindingBlockDa(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            // Returns the input unchanged when it is null or whitespace; otherwise it starts a
            // working copy that Rep overwrites after each replacement.
            var r = text;

            // This works as in the Italian translator: every match is replaced, case is ignored,
            // and the result is assigned back to r, so the order of the calls below decides the
            // output.
            Action<string, string> Rep = (pattern, replacement) =>
            {
                r = System.Text.RegularExpressions.Regex.Replace(r, pattern, replacement, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            };

            // Main sentences.
            Rep(@"Fault Finding catalogue opened for ALL OBD2 ECUs in selected model\. Select a fault row to open the guided test\.", "Fejlsøgning katalog åbnet for ALLE OBD2 ECU'er i valgt model. Vælg en fejlrække for at åbne den guidede test.");
            Rep(@"Fault Finding catalogue opened\. Select a fault row to open the guided test\.", "Fejlsøgning katalog åbnet. Vælg en fejlrække for at åbne den guidede test.");
            Rep(@"Fault Finding live parameters loaded for this step\. Use Show on the matching value\.", "Fejlsøgning live-parametre indlæst for dette trin. Brug Vis på den tilhørende værdi.");
            Rep(@"Fault Finding imported matching Actions/Cycles\. Use Run inside the Fault Finding window\.", "Fejlsøgning importerede tilhørende handlinger/cyklusser. Brug Kør inde i Fejlsøgning vinduet.");
            Rep(@"Fault Finding opened for", "Fejlsøgning åbnet for");
            // Placed before "Follow the checklist" for the same reason as in Italian; reversed,
            // the result would be "Følg tjeklisten and confirm OK / Ikke OK".
            Rep(@"Follow the checklist and confirm OK / Not OK", "Følg tjeklisten og bekræft OK / Ikke OK");
            Rep(@"Follow the checklist", "Følg tjeklisten");
            Rep(@"No exact SDx ECU reference loaded yet\. Use the connection and checklist above, then verify exact connector/pin data in official workshop documentation\.", "Ingen præcis SDx ECU reference er indlæst endnu. Brug tilslutningen og tjeklisten ovenfor, og kontroller derefter præcise stik-/bendata i officiel værkstedsdokumentation.");
            Rep(@"Verify battery/support voltage before diagnosis\.", "Kontroller batteri-/støttespænding før diagnose.");
            Rep(@"Use a stable power supply for any diagnostic work, coding, actuator testing, or clearing\.", "Brug en stabil strømforsyning ved al diagnose, kodning, aktuatortest og sletning.");
            Rep(@"Verify ECU permanent supply, ignition supply and ground path", "Kontroller ECU konstant forsyning, tændingsforsyning og stelforbindelse");
            Rep(@"Compare live supply/voltage values when the ECU exposes them", "Sammenlign live forsynings-/spændingsværdier når ECU'en viser dem");
            Rep(@"Open live parameters and compare the related sensor/value/status with the real vehicle condition", "Åbn live-parametre og sammenlign den relaterede sensor/værdi/status med bilens faktiske tilstand");
            Rep(@"Import the matching actuator/cycle into this Fault Finding window", "Importer den tilhørende aktuator/cyklus til dette Fejlsøgning vindue");
            Rep(@"Run it here with the normal SDx safety confirmation, without changing the main page", "Kør den her med den normale SDx sikkerhedsbekræftelse uden at skifte hovedside");
            Rep(@"After the cause is repaired, clear the fault result and read the ECU memory again to confirm the fault does not return", "Når årsagen er repareret, slet fejlresultatet og læs ECU hukommelsen igen for at bekræfte at fejlen ikke vender tilbage");
            Rep(@"Check ECU connector lock, water ingress, corrosion, pushed-back terminals, pin tension, broken wire near connector, and repair history", "Kontroller ECU stiklås, vandindtrængning, korrosion, tilbagetrykkede terminaler, benspænding, knækket ledning ved stikket og reparationshistorik");
            Rep(@"Check the exact component mentioned in the fault text, then trace signal wire, supply wire and ground wire between component and ECU", "Kontroller den komponent der nævnes i fejlteksten, og følg derefter signalledning, forsyningsledning og stelledning mellem komponent og ECU");
            // The escaped plus matches the literal "+/ground" in the source text. The Danish text
            // writes the word for plus, so no "$" escaping is needed.
            Rep(@"For CAN/K-line faults, check diagnostic/CAN line continuity and short to \+/ground before replacing modules", "Ved CAN/K-line fejl, kontroller diagnose/CAN-liniens forbindelse samt kortslutning til plus/stel før moduler udskiftes");
            Rep(@"Use the matching wiring reference below when available for connector and pin checks", "Brug den tilhørende ledningsreference nedenfor, når den findes, til stik- og benkontrol");
            Rep(@"No exact involved live parameter matched this specific fault/check step", "Ingen præcis relateret live-parameter matcher dette fejl-/kontroltrin");
            Rep(@"Involved Live Parameters for this fault", "Relaterede live-parametre for denne fejl");
            Rep(@"Imported Actions / Cycles for this fault", "Importerede handlinger / cyklusser for denne fejl");
            Rep(@"Select step 5 or click Import Actions to load matching actuators/cycles here", "Vælg trin 5 eller klik Importer handlinger for at indlæse tilhørende aktuatorer/cyklusser her");
            Rep(@"Connect ECU first before importing actions/cycles\.", "Tilslut ECU først før handlinger/cyklusser importeres.");
            Rep(@"No matching actuator/cycle command for this fault\. ECU menu/reference pages are filtered out\.", "Ingen tilhørende aktuator-/cykluskommando for denne fejl. ECU menu-/referencesider er frasorteret.");
            Rep(@"Guided data-card question\. Choose OK when the answer/condition matches, or Not OK when it does not:", "Guidet dataspørgsmål. Vælg OK når svaret/tilstanden passer, eller Ikke OK når den ikke gør:");
            Rep(@"Stop here: this answer identifies the likely cause", "Stop her: dette svar udpeger den sandsynlige årsag");
            Rep(@"Repair/verify this item, then clear and re-read ECU memory", "Reparer/kontroller dette punkt, og slet og genindlæs derefter ECU hukommelsen");
            Rep(@"Continue to the next guided check", "Fortsæt til næste guidede kontrol");
            Rep(@"Confirm OK when this check is correct\.", "Bekræft OK når denne kontrol er i orden.");
            Rep(@"Choose Not OK when this step finds the likely cause\.", "Vælg Ikke OK når dette trin finder den sandsynlige årsag.");
            Rep(@"Connector/pins: use the selected model wiring/manual for exact connector number, terminal number and wire colour", "Stik/ben: brug den valgte models ledningsdiagram/manual for præcist stiknummer, terminalnummer og ledningsfarve");
            Rep(@"Do not replace parts before supply, ground, connector condition, live value and actuator/cycle checks are confirmed", "Udskift ikke dele før forsyning, stel, stiktilstand, live-værdi og aktuator-/cykluskontroller er bekræftet");
            // This phrase ends at "for", so whatever follows it in the source text is kept as
            // written.
            Rep(@"Inspect the connector and wiring for", "Efterse stik og ledninger for");
            Rep(@"Check battery voltage", "Kontroller batterispænding");
            Rep(@"Check ECU supply and ground", "Kontroller ECU forsyning og stel");
            Rep(@"Check connector / pins / wiring", "Kontroller stik / ben / ledninger");
            Rep(@"Check matching live parameter", "Kontroller tilhørende live-parameter");
            Rep(@"Run matching actuator test if available", "Kør tilhørende aktuatortest hvis tilgængelig");
            // Both spellings of re-read map to the same Danish text.
            Rep(@"Clear fault and re-read ECU memory", "Slet fejl og genindlæs ECU hukommelse");
            Rep(@"Clear fault and reread ECU memory", "Slet fejl og genindlæs ECU hukommelse");
            Rep(@"\bModel plug type\b", "Model stiktype");
            Rep(@"\bECU diagnostic pin\b", "ECU diagnoseben");
            Rep(@"\bSupported under / also named\b", "Understøttet under / også kaldet");
            Rep(@"\bfault catalogue present\b", "fejlkatalog findes");
            Rep(@"\bGeneral fault code\b", "Generel fejlkode");
            Rep(@"\bSelected ECU\b", "Valgt ECU");
            Rep(@"\bSupported SDx model overview\b", "Understøttet SDx modeloversigt");
            Rep(@"\bSupported as\b", "Understøttet som");
            // The replacement equals the English text. The line has no visible effect, but it
            // keeps the list in line with the Italian one.
            Rep(@"\bModel note\b", "Model note");
            Rep(@"\bCurrent result\b", "Aktuelt resultat");
            // This must precede the bare "Not OK" line; otherwise the phrase would become "Ikke OK
            // - likely cause found" and stay half English.
            Rep(@"\bNot OK - likely cause found\b", "Ikke OK - sandsynlig årsag fundet");
            Rep(@"\bNot OK\b", "Ikke OK");
            // Ignoring case, this also catches "error" in any leftover English sentence, while \b
            // skips "Errors".
            Rep(@"\bError\b", "Fejl");

            // Headings. Case-sensitive so normal 'result' / 'step' text does not accidentally break.
            Rep(@"(?-i)\bCHECK THIS STEP\b", "KONTROLLER DETTE TRIN");
            // (?-i) restricts this pattern to upper-case headings. It runs before the bare STEP
            // pattern so the whole heading becomes "KONTROLLER DETTE TRIN".
            Rep(@"(?-i)\bANSWER CHOICES\b", "SVARMULIGHEDER");
            Rep(@"(?-i)\bFAULT REFERENCE\b", "FEJLREFERENCE");
            Rep(@"(?-i)\bFAULT GUIDE\b", "FEJLGUIDE");
            Rep(@"(?-i)ECU / WORKSHOP GUIDE", "ECU / VÆRKSTEDSGUIDE");
            Rep(@"(?-i)\bCONNECTION\b", "TILSLUTNING");
            Rep(@"(?-i)\bRESULT\b", "RESULTAT");
            // A standalone upper-case STEP left after the longer headings becomes "TRIN";
            // lower-case "step" in sentences is not touched.
            Rep(@"(?-i)\bSTEP\b", "TRIN");
            Rep(@"(?-i)\bSHOW LIVE\b", "VIS LIVE");
            Rep(@"(?-i)\bMANUAL CHECK\b", "MANUEL KONTROL");
            Rep(@"(?-i)\bIMPORT ACTIONS\b", "IMPORTER HANDLINGER");
            // The "+" in the replacement is plain text, because only "$" has a special meaning in
            // replacement strings.
            Rep(@"(?-i)CLEAR \+ RE-READ", "RYD + LÆS IGEN");

            // Any line without a matching pattern comes back in English.
            return r;
        }
    }
}
