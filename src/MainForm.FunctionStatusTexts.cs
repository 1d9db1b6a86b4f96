/*
 * Supplies the localized status labels, warnings and messages that the form shows for diagnostic
 * functions, plus one builder that assembles a multi-line click message from these pieces. Most
 * text methods call SelectedUiLanguage on every call and compare it with the exact names Dansk,
 * Italiano, Français, Español and Deutsch. They then ask IsJapaneseLanguageName, and fall back to
 * English when nothing matches. Nothing is cached, so each result reflects the language selected
 * at the moment of the call. A few methods have no Japanese check, and some return a fixed value
 * or delegate to another method in the class.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace JallaLix
{
    public sealed partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Short label for a function the operator cancelled. The language name is compared with
        /// string ==, which is ordinal and case-sensitive, so a name that differs from Deutsch only
        /// in case or spacing falls through to the English text.
        /// </summary>
        private string TextFunctionCancelledShort()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Annulleret";
            }
            if (language == "Italiano")
            {
                return "Annullato";
            }
            if (language == "Français")
            {
                return "AnnulÃ©";
            }
            if (language == "Español")
            {
                return "Cancelado";
            }
            if (language == "Deutsch")
            {
                return "Abgebrochen";
            }
            // The Japanese check runs only after all five exact names miss, so a name equal to one
            // of them always wins first; IsJapaneseLanguageName decides which other names count as
            // Japanese.
            if (IsJapaneseLanguageName(language))
            {
                return "Ã£â€šÂ\u00ADÃ£Æ’Â£Ã£Æ’Â³Ã£â€šÂ»Ã£Æ’Â«Ã¦Â¸Ë†Ã£Â\u0081Â¿";
            }
            // English is the fallback for any unmatched language name, including whatever
            // SelectedUiLanguage returns when no known language is selected.
            return "Cancelled";
        }

        

        /// <summary>
        /// Short label for a blocked function. Its German text is the same word that
        /// TextLockedShort and TextLockedForSafety return, so in German a blocked and a locked
        /// function read identically.
        /// </summary>
        private string TextFunctionBlocked()
        {
            // Read once into a local so every comparison below tests the same value, even if the
            // selection changes during the call.
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Blokeret";
            }
            if (language == "Italiano")
            {
                return "Bloccato";
            }
            if (language == "Français")
            {
                return "BloquÃ©";
            }
            if (language == "Español")
            {
                return "Bloqueado";
            }
            if (language == "Deutsch")
            {
                return "Gesperrt";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã£Æ’â€“Ã£Æ’Â\u00ADÃ£Æ’Æ’Ã£â€šÂ¯";
            }
            return "Blocked";
        }

        

        /// <summary>
        /// Short not-available label. The English fallback is the abbreviation N/A, while the other
        /// language branches spell the phrase out, so column widths may differ by language.
        /// </summary>
        private string TextNotAvailable()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Ikke tilgÃ¦ngelig";
            }
            if (language == "Italiano")
            {
                return "Non disponibile";
            }
            if (language == "Français")
            {
                return "Non disponible";
            }
            if (language == "Español")
            {
                return "No disponible";
            }
            if (language == "Deutsch")
            {
                return "Nicht verfÃ¼gbar";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã¨Â©Â²Ã¥Â½â€œÃ£Â\u0081ÂªÃ£Â\u0081â€”";
            }
            return "N/A";
        }

        

        /// <summary>
        /// Short label for the safety-locked state. Despite the method name, every branch returns a
        /// caution word rather than a lock word, so the UI shows a warning rather than a locked
        /// status.
        /// </summary>
        private string TextSafetyLocked()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Forsigtighed";
            }
            if (language == "Italiano")
            {
                return "Attenzione";
            }
            if (language == "Français")
            {
                return "Attention";
            }
            if (language == "Español")
            {
                return "PrecauciÃƒÂ³n";
            }
            if (language == "Deutsch")
            {
                return "Vorsicht";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã¦Â³Â¨Ã¦â€žÂ\u008F";
            }
            return "Caution";
        }

        

        /// <summary>
        /// Short label for a function whose safety state is verified; it follows the same language
        /// order and English fallback as the other label methods.
        /// </summary>
        private string TextSafetyVerified()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Verificeret";
            }
            if (language == "Italiano")
            {
                return "Verificato";
            }
            if (language == "Français")
            {
                return "VÃ©rifiÃ©";
            }
            if (language == "Español")
            {
                return "Verificado";
            }
            if (language == "Deutsch")
            {
                return "Verifiziert";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã¦Â¤Å“Ã¨Â¨Â¼Ã¦Â¸Ë†Ã£Â\u0081Â¿";
            }
            return "Verified";
        }

        

        /// <summary>
        /// Returns AddOn for the five named languages and for the English fallback alike, so the
        /// language checks only change the result when IsJapaneseLanguageName accepts the name.
        /// </summary>
        private string TextSafetySafeCandidate()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "AddOn";
            }
            if (language == "Italiano")
            {
                return "AddOn";
            }
            if (language == "Français")
            {
                return "AddOn";
            }
            if (language == "Español")
            {
                return "AddOn";
            }
            if (language == "Deutsch")
            {
                return "AddOn";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã£â€šÂ¢Ã£Æ’â€°Ã£â€šÂªÃ£Æ’Â³";
            }
            return "AddOn";
        }

        

        /// <summary>
        /// Returns, branch for branch, the same strings as TextUnlockedShort, so this map-needed
        /// state is shown to the user as unlocked. The two methods hold separate copies, so editing
        /// one leaves the other unchanged.
        /// </summary>
        private string TextSafetyMapNeeded()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "UlÃ¥st";
            }
            if (language == "Italiano")
            {
                return "Sbloccato";
            }
            if (language == "Français")
            {
                return "DÃ©verrouillÃ©";
            }
            if (language == "Español")
            {
                return "Desbloqueado";
            }
            if (language == "Deutsch")
            {
                return "Entsperrt";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã£Æ’Â\u00ADÃ£Æ’Æ’Ã£â€šÂ¯Ã¨Â§Â£Ã©â„¢Â¤Ã¦Â¸Ë†Ã£Â\u0081Â¿";
            }
            return "Unlocked";
        }

        

        /// <summary>
        /// Short unlocked label, identical in every branch to TextSafetyMapNeeded.
        /// </summary>
        private string TextUnlockedShort()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "UlÃ¥st";
            }
            if (language == "Italiano")
            {
                return "Sbloccato";
            }
            if (language == "Français")
            {
                return "DÃ©verrouillÃ©";
            }
            if (language == "Español")
            {
                return "Desbloqueado";
            }
            if (language == "Deutsch")
            {
                return "Entsperrt";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã£Æ’Â\u00ADÃ£Æ’Æ’Ã£â€šÂ¯Ã¨Â§Â£Ã©â„¢Â¤Ã¦Â¸Ë†Ã£Â\u0081Â¿";
            }
            return "Unlocked";
        }

        

        /// <summary>
        /// Not localized here: returns the value of CommunicationModeSimulation directly,
        /// independent of the selected language.
        /// </summary>
        private string TextSimulationShort()
        {
            return CommunicationModeSimulation;
        }

        

        /// <summary>
        /// Short locked label. TextLockedForSafety returns exactly the same strings in each branch,
        /// so both must be edited together to keep the two states showing the same text.
        /// </summary>
        private string TextLockedShort()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "LÃ¥st";
            }
            if (language == "Italiano")
            {
                return "Bloccato";
            }
            if (language == "Français")
            {
                return "VerrouillÃ©";
            }
            if (language == "Español")
            {
                return "Bloqueado";
            }
            if (language == "Deutsch")
            {
                return "Gesperrt";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã£Æ’Â\u00ADÃ£Æ’Æ’Ã£â€šÂ¯";
            }
            return "Locked";
        }

        

        /// <summary>
        /// Locked label used for the safety case; it currently matches TextLockedShort for every
        /// language branch.
        /// </summary>
        private string TextLockedForSafety()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "LÃ¥st";
            }
            if (language == "Italiano")
            {
                return "Bloccato";
            }
            if (language == "Français")
            {
                return "VerrouillÃ©";
            }
            if (language == "Español")
            {
                return "Bloqueado";
            }
            if (language == "Deutsch")
            {
                return "Gesperrt";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã£Æ’Â\u00ADÃ£Æ’Æ’Ã£â€šÂ¯";
            }
            return "Locked";
        }

        

        /// <summary>
        /// Short ready label for a function that can be started, with the usual exact-name checks,
        /// then Japanese, then English.
        /// </summary>
        private string TextReadyToRun()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Klar";
            }
            if (language == "Italiano")
            {
                return "Pronto";
            }
            if (language == "Français")
            {
                return "PrÃªt";
            }
            if (language == "Español")
            {
                return "Listo";
            }
            if (language == "Deutsch")
            {
                return "Bereit";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã¦Âºâ€“Ã¥â€šâ„¢Ã¥Â®Å’Ã¤Âºâ€\u00A0";
            }
            return "Ready";
        }

        

        /// <summary>
        /// Ready label naming the VCI. Every non-English branch keeps the VCI token untranslated
        /// and only localizes the word for ready.
        /// </summary>
        private string TextReadyForPreflight()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "VCI klar";
            }
            if (language == "Italiano")
            {
                return "VCI pronta";
            }
            if (language == "Français")
            {
                return "VCI prÃªt";
            }
            if (language == "Español")
            {
                return "VCI listo";
            }
            if (language == "Deutsch")
            {
                return "VCI bereit";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "VCIÃ¦Âºâ€“Ã¥â€šâ„¢Ã¥Â®Å’Ã¤Âºâ€\u00A0";
            }
            return "VCI ready";
        }

        

        /// <summary>
        /// Delegates entirely to TextWsdc32ForwardArmedShort, so both the text and its language
        /// handling follow that method rather than any branches here.
        /// </summary>
        private string TextMapNeeded()
        {
            return TextWsdc32ForwardArmedShort();
        }

        

        

        /// <summary>
        /// Long warning shown for a dangerous function that is locked. It states the function can
        /// move systems or change adaptations and requires the correct group license, with the
        /// usual branch order and English fallback.
        /// </summary>
        private string TextDangerousFunctionLocked()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "ADVARSEL: Denne funktion kan bevÃ¦ge systemer eller Ã¦ndre adaptioner. Brug kun pÃ¥ eget ansvar og kun med korrekt gruppelicens.";
            }
            if (language == "Italiano")
            {
                return "AVVISO: questa funzione puÃƒÂ² muovere sistemi o modificare adattamenti. Usare solo a proprio rischio e solo con la licenza gruppo corretta.";
            }
            if (language == "Français")
            {
                return "AVERTISSEMENT : cette fonction peut dÃ©placer des systÃ¨mes ou modifier des adaptations. Utiliser ÃƒÂ\u00A0 vos propres risques et uniquement avec la licence de groupe correcte.";
            }
            if (language == "Español")
            {
                return "ADVERTENCIA: esta funciÃƒÂ³n puede mover sistemas o cambiar adaptaciones. Usar bajo su propia responsabilidad y solo con la licencia de grupo correcta.";
            }
            if (language == "Deutsch")
            {
                return "WARNUNG: Diese Funktion kann Systeme bewegen oder Anpassungen Ã¤ndern. Nutzung auf eigene Gefahr und nur mit korrekter Gruppenlizenz.";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã¨Â\u00ADÂ¦Ã¥â€˜Å\u00A0: Ã£Â\u0081â€œÃ£Â\u0081Â®Ã¦Â©Å¸Ã¨Æ’Â½Ã£Â\u0081Â¯Ã£â€šÂ·Ã£â€šÂ¹Ã£Æ’â€\u00A0Ã£Æ’Â\u00A0Ã£â€šâ€™Ã¥â€¹â€¢Ã¤Â½Å“Ã£Â\u0081â€¢Ã£Â\u0081â€ºÃ£Â\u0081Å¸Ã£â€šÅ\u00A0Ã©Â\u0081Â©Ã¥Â¿Å“Ã¥â‚¬Â¤Ã£â€šâ€™Ã¥Â¤â€°Ã¦â€ºÂ´Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â€šÅ\u00A0Ã£Â\u0081â„¢Ã£â€šâ€¹Ã¥Â\u008FÂ¯Ã¨Æ’Â½Ã¦â‚¬Â§Ã£Â\u0081Å’Ã£Â\u0081â€šÃ£â€šÅ\u00A0Ã£Â\u0081Â¾Ã£Â\u0081â„¢Ã£â‚¬â€šÃ¨â€¡ÂªÃ¥Â·Â±Ã¨Â²Â¬Ã¤Â»Â»Ã£Â\u0081Â§Ã£Â\u0081Â®Ã£Â\u0081Â¿Ã¤Â½Â¿Ã§â€\u009DÂ¨Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€š";
            }
            return "WARNING: This function can move systems or change adaptations. Use only on your own caution and only with the correct group license.";
        }

        

        /// <summary>
        /// Chooses between a text saying live vehicle communication is required and a
        /// simulation-mode text. IsSimulationMode is read once before branching, so each branch
        /// sees the same value. There is no Japanese check here, so Japanese names receive the
        /// English sentences.
        /// </summary>
        private string TextCommandMapNeeded()
        {
            string language = SelectedUiLanguage();
            bool simulation = IsSimulationMode();
            if (language == "Dansk")
            {
                // The ternary is negated: simulation false (live mode) yields the requirement
                // text, simulation true yields the simulation-mode text; the same pattern repeats
                // in every branch below.
                return !simulation ? "live vehicle communication krÃ¦ves." : "Simulationstilstand.";
            }
            if (language == "Italiano")
            {
                return !simulation ? "live vehicle communication richiesto." : "ModalitÃƒÂ\u00A0 simulazione.";
            }
            if (language == "Français")
            {
                return !simulation ? "live vehicle communication requis." : "Mode simulation.";
            }
            if (language == "Español")
            {
                return !simulation ? "Se requiere live vehicle communication." : "Modo simulaciÃƒÂ³n.";
            }
            if (language == "Deutsch")
            {
                return !simulation ? "live vehicle communication benÃ¶tigt." : "Simulationsmodus.";
            }
            // English fallback, also reached for Japanese since no IsJapaneseLanguageName check
            // precedes it.
            return !simulation ? "live vehicle communication required." : "Simulation Mode.";
        }

        

        /// <summary>
        /// Sentence shown when a real VCI is ready, listing license, ECU init and voltage as the
        /// checked items; the VCI token stays untranslated in each branch.
        /// </summary>
        private string TextSafePreflightReady()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Real VCI klar: licens, ECU-init og spÃ¦nding kontrolleres.";
            }
            if (language == "Italiano")
            {
                return "VCI reale pronto: licenza, init ECU e tensione vengono controllati.";
            }
            if (language == "Français")
            {
                return "VCI rÃ©el prÃªt : licence, init ECU et tension sont contrÃƒÂ´lÃ©s.";
            }
            if (language == "Español")
            {
                return "VCI real listo: se comprueban licencia, init ECU y tensiÃƒÂ³n.";
            }
            if (language == "Deutsch")
            {
                return "Real-VCI bereit: Lizenz, ECU-Init und Spannung werden geprÃ¼ft.";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã¥Â®Å¸VCIÃ¦Âºâ€“Ã¥â€šâ„¢Ã¥Â®Å’Ã¤Âºâ€\u00A0: Ã£Æ’Â©Ã£â€šÂ¤Ã£â€šÂ»Ã£Æ’Â³Ã£â€šÂ¹Ã£â‚¬Â\u0081ECUÃ¥Ë†Â\u009DÃ¦Å“Å¸Ã¥Å’â€“Ã£â‚¬Â\u0081Ã©â€ºÂ»Ã¥Å“Â§Ã£â€šâ€™Ã§Â¢ÂºÃ¨ÂªÂ\u008DÃ¦Â¸Ë†Ã£Â\u0081Â¿Ã£â‚¬â€š";
            }
            return "Real VCI ready: license, ECU init and voltage are checked.";
        }

        

        /// <summary>
        /// Sentence shown when a verified command map exists, telling the operator the command can
        /// be sent once confirmed.
        /// </summary>
        private string TextVerifiedCommandReady()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Verificeret kommando-map fundet. Kommandoen kan sendes efter bekrÃ¦ftelse.";
            }
            if (language == "Italiano")
            {
                return "Mappa comando verificata trovata. Il comando puÃƒÂ² essere inviato dopo conferma.";
            }
            if (language == "Français")
            {
                return "Cartographie de commande vÃ©rifiÃ©e trouvÃ©e. La commande peut Ãªtre envoyÃ©e aprÃ¨s confirmation.";
            }
            if (language == "Español")
            {
                return "Mapa de comando verificado encontrado. El comando puede enviarse tras confirmaciÃƒÂ³n.";
            }
            if (language == "Deutsch")
            {
                return "Verifizierte Befehlszuordnung gefunden. Der Befehl kann nach BestÃ¤tigung gesendet werden.";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã¦Â¤Å“Ã¨Â¨Â¼Ã¦Â¸Ë†Ã£Â\u0081Â¿Ã£â€šÂ³Ã£Æ’Å¾Ã£Æ’Â³Ã£Æ’â€°Ã£Æ’Å¾Ã£Æ’Æ’Ã£Æ’â€”Ã£Â\u0081Å’Ã¨Â¦â€¹Ã£Â\u0081Â¤Ã£Â\u0081â€¹Ã£â€šÅ\u00A0Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â‚¬â€šÃ§Â¢ÂºÃ¨ÂªÂ\u008DÃ¥Â¾Å’Ã£Â\u0081Â«Ã£â€šÂ³Ã£Æ’Å¾Ã£Æ’Â³Ã£Æ’â€°Ã£â€šâ€™Ã©â‚¬Â\u0081Ã¤Â¿Â¡Ã£Â\u0081Â§Ã£Â\u0081Â\u008DÃ£Â\u0081Â¾Ã£Â\u0081â„¢Ã£â‚¬â€š";
            }
            return "Verified command map found. Command can be transmitted after confirmation.";
        }

        /// <summary>
        /// Builds the candidate-TX message. When candidateStartHex is null, empty or whitespace, no
        /// suffix is added; otherwise a new line with the English label Candidate TX: and the value
        /// exactly as passed is appended. For example, ABC gives a final line reading Candidate TX:
        /// ABC.
        /// </summary>
        private string TextCandidateMapNeedsValidation(string candidateStartHex)
        {
            // The suffix is built before the language lookup so every branch appends the same
            // untranslated line; the hex value is neither validated nor reformatted.
            string candidateSuffix = !string.IsNullOrWhiteSpace(candidateStartHex) ? Environment.NewLine + "Candidate TX: " + candidateStartHex : string.Empty;
            string language = SelectedUiLanguage();

            if (language == "Dansk")
            {
                return "Kandidat-TX er fundet. Brug korrekt gruppe/PRO-licens og operatÃ¸rbekrÃ¦ftelse." + candidateSuffix;
            }
            if (language == "Italiano")
            {
                return "TX candidato trovato. Usare la licenza gruppo/PRO corretta e la conferma operatore." + candidateSuffix;
            }
            if (language == "Français")
            {
                return "TX candidat trouvÃ©. Utiliser la licence groupe/PRO correcte et la confirmation opÃ©rateur." + candidateSuffix;
            }
            if (language == "Español")
            {
                return "TX candidato encontrado. Use la licencia grupo/PRO correcta y confirmaciÃƒÂ³n del operador." + candidateSuffix;
            }
            if (language == "Deutsch")
            {
                return "Kandidaten-TX gefunden. Korrekte Gruppen-/PRO-Lizenz und BedienerbestÃ¤tigung verwenden." + candidateSuffix;
            }
            // English fallback; there is no Japanese check in this method, so Japanese names also
            // end here with the suffix attached.
            return "Candidate TX available. Use the correct group/PRO license and operator confirmation." + candidateSuffix;
        }

        

        /// <summary>
        /// Status text while a function runs. A non-null plan with ProgrammingCodingProcedure set
        /// gets its own programming/coding text, which takes precedence over Cycle. Every other
        /// case is handed to the bool overload, which picks the actuator or cycle text.
        /// </summary>
        private string TextRunningSafeFunction(MainForm.SafeFunctionPlan plan)
        {
            // The null check comes first so a missing plan never throws here; it simply skips the
            // programming branch.
            if (plan != null && plan.ProgrammingCodingProcedure)
            {
                string language = SelectedUiLanguage();
                if (language == "Dansk")
                {
                    return "KÃ¸rer programmering/kodning";
                }
                if (language == "Italiano")
                {
                    return "Esecuzione programmazione/codifica";
                }
                if (language == "Français")
                {
                    return "Programmation/codage en cours";
                }
                if (language == "Español")
                {
                    return "Ejecutando programaciÃƒÂ³n/codificaciÃƒÂ³n";
                }
                if (language == "Deutsch")
                {
                    return "Programmierung/Codierung lÃ¤uft";
                }
                if (IsJapaneseLanguageName(language))
                {
                    return "Ã£Æ’â€”Ã£Æ’Â\u00ADÃ£â€šÂ°Ã£Æ’Â©Ã£Æ’Å¸Ã£Æ’Â³Ã£â€šÂ°/Ã£â€šÂ³Ã£Æ’Â¼Ã£Æ’â€¡Ã£â€šÂ£Ã£Æ’Â³Ã£â€šÂ°Ã¥Â®Å¸Ã¨Â¡Å’Ã¤Â¸Â\u00AD";
                }
                return "Running Programming/Coding";
            }

            // A null plan passes false and reads as an actuator run. For example, a plan with
            // ProgrammingCodingProcedure false and Cycle true passes true and yields the cycle
            // text.
            return TextRunningSafeFunction(plan != null && plan.Cycle);
        }

        

        /// <summary>
        /// Picks the actuator text when cycle is false and the cycle text when it is true. There is
        /// no Japanese check, so Japanese names get the English pair.
        /// </summary>
        private string TextRunningSafeFunction(bool cycle)
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return !cycle ? "KÃ¸rer aktuator" : "KÃ¸rer cyklus";
            }
            if (language == "Italiano")
            {
                return !cycle ? "Esecuzione attuatore" : "Esecuzione ciclo";
            }
            if (language == "Français")
            {
                return !cycle ? "Actionneur en cours" : "Cycle en cours";
            }
            if (language == "Español")
            {
                return !cycle ? "Ejecutando actuador" : "Ejecutando ciclo";
            }
            if (language == "Deutsch")
            {
                return !cycle ? "Aktor lÃ¤uft" : "Zyklus lÃ¤uft";
            }
            return !cycle ? "Running actuator" : "Running cycle";
        }

        

        /// <summary>
        /// Short running label without saying what kind of function runs; use the
        /// TextRunningSafeFunction overloads for the actuator, cycle or programming distinction.
        /// </summary>
        private string TextRunningShort()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "KÃ¸rer";
            }
            if (language == "Italiano")
            {
                return "In corso";
            }
            if (language == "Français")
            {
                return "En cours";
            }
            if (language == "Español")
            {
                return "Ejecutando";
            }
            if (language == "Deutsch")
            {
                return "LÃ¤uft";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã¥Â®Å¸Ã¨Â¡Å’Ã¤Â¸Â\u00AD";
            }
            return "Running";
        }

        

        /// <summary>
        /// Returns the fixed text VCI ready for every language, the same string as the English
        /// fallback of TextReadyForPreflight, since no language lookup is done here.
        /// </summary>
        private string TextPreflightOkShort()
        {
            return "VCI ready";
        }

        

        /// <summary>
        /// Short label stating that a backend is required, with the usual exact-name checks,
        /// Japanese check and English fallback.
        /// </summary>
        private string TextBackendRequiredShort()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Backend krÃ¦ves";
            }
            if (language == "Italiano")
            {
                return "Backend richiesto";
            }
            if (language == "Français")
            {
                return "Backend requis";
            }
            if (language == "Español")
            {
                return "Backend requerido";
            }
            if (language == "Deutsch")
            {
                return "Backend benÃ¶tigt";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã£Æ’Â\u0090Ã£Æ’Æ’Ã£â€šÂ¯Ã£â€šÂ¨Ã£Æ’Â³Ã£Æ’â€°Ã£Â\u0081Å’Ã¥Â¿â€¦Ã¨Â¦Â\u0081";
            }
            return "Backend required";
        }

        

        /// <summary>
        /// Short label for a command that has been sent; pairs with TextEcuResponseSeenShort for
        /// the case where a reply was also seen.
        /// </summary>
        private string TextCommandSentShort()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Sendt";
            }
            if (language == "Italiano")
            {
                return "Inviato";
            }
            if (language == "Français")
            {
                return "EnvoyÃ©";
            }
            if (language == "Español")
            {
                return "Enviado";
            }
            if (language == "Deutsch")
            {
                return "Gesendet";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã©â‚¬Â\u0081Ã¤Â¿Â¡Ã¦Â¸Ë†Ã£Â\u0081Â¿";
            }
            return "Sent";
        }

        

        /// <summary>
        /// Short label for an observed ECU response; the ECU token stays untranslated in every
        /// branch.
        /// </summary>
        private string TextEcuResponseSeenShort()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "ECU svar";
            }
            if (language == "Italiano")
            {
                return "Risposta ECU";
            }
            if (language == "Français")
            {
                return "RÃ©ponse ECU";
            }
            if (language == "Español")
            {
                return "Respuesta ECU";
            }
            if (language == "Deutsch")
            {
                return "ECU-Antwort";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "ECUÃ¥Â¿Å“Ã§Â\u00ADâ€\u009D";
            }
            return "ECU response";
        }

        

        /// <summary>
        /// Every branch, including the Japanese one and the fallback, returns OK, so the result is
        /// the same whatever language is selected.
        /// </summary>
        private string TextSafeFunctionCompletedShort()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "OK";
            }
            if (language == "Italiano")
            {
                return "OK";
            }
            if (language == "Français")
            {
                return "OK";
            }
            if (language == "Español")
            {
                return "OK";
            }
            if (language == "Deutsch")
            {
                return "OK";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "OK";
            }
            return "OK";
        }

        

        /// <summary>
        /// Short failure label; its English fallback is Failed while most other branches use a word
        /// for error.
        /// </summary>
        private string TextSafeFunctionFailedShort()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Fejl";
            }
            if (language == "Italiano")
            {
                return "Errore";
            }
            if (language == "Français")
            {
                return "Erreur";
            }
            if (language == "Español")
            {
                return "Error";
            }
            if (language == "Deutsch")
            {
                return "Fehler";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã¥Â¤Â±Ã¦â€¢â€”";
            }
            return "Failed";
        }

        

        /// <summary>
        /// Full-sentence form of the completed status, ending with a period, unlike the short label
        /// from TextSafeFunctionCompletedShort.
        /// </summary>
        private string TextSafeFunctionCompleted()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Funktion afsluttet.";
            }
            if (language == "Italiano")
            {
                return "Funzione completata.";
            }
            if (language == "Français")
            {
                return "Fonction terminÃ©e.";
            }
            if (language == "Español")
            {
                return "FunciÃƒÂ³n completada.";
            }
            if (language == "Deutsch")
            {
                return "Funktion abgeschlossen.";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã¦Â©Å¸Ã¨Æ’Â½Ã£Â\u0081Å’Ã¥Â®Å’Ã¤Âºâ€\u00A0Ã£Â\u0081â€”Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â‚¬â€š";
            }
            return "Function completed.";
        }

        /// <summary>
        /// Full-sentence form of the failed status, matching TextSafeFunctionCompleted in structure
        /// and branch order.
        /// </summary>
        private string TextSafeFunctionFailed()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Funktion mislykkedes.";
            }
            if (language == "Italiano")
            {
                return "Funzione non riuscita.";
            }
            if (language == "Français")
            {
                return "Ãƒâ€°chec de la fonction.";
            }
            if (language == "Español")
            {
                return "FallÃƒÂ³ la funciÃƒÂ³n.";
            }
            if (language == "Deutsch")
            {
                return "Funktion fehlgeschlagen.";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã¦Â©Å¸Ã¨Æ’Â½Ã£Â\u0081Å’Ã¥Â¤Â±Ã¦â€¢â€”Ã£Â\u0081â€”Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â‚¬â€š";
            }
            return "Function failed.";
        }

        /// <summary>
        /// Keeps the English phrase live vehicle communication inside each European-language
        /// sentence and adds that it is needed for this function; TextNoCommandSent is the same
        /// message without the function clause.
        /// </summary>
        private string TextNoUnknownCommandSent()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "live vehicle communication krÃ¦ves for denne funktion.";
            }
            if (language == "Italiano")
            {
                return "live vehicle communication richiesto per questa funzione.";
            }
            if (language == "Français")
            {
                return "live vehicle communication requis pour cette fonction.";
            }
            if (language == "Español")
            {
                return "live vehicle communication requerido para esta funciÃƒÂ³n.";
            }
            if (language == "Deutsch")
            {
                return "live vehicle communication fÃ¼r diese Funktion benÃ¶tigt.";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã£Â\u0081â€œÃ£Â\u0081Â®Ã¦Â©Å¸Ã¨Æ’Â½Ã£Â\u0081Â«Ã£Â\u0081Â¯Ã¥Â®Å¸Ã¨Â»Å\u00A0Ã¤Â¸Â¡Ã©â‚¬Å¡Ã¤Â¿Â¡Ã£Â\u0081Å’Ã¥Â¿â€¦Ã¨Â¦Â\u0081Ã£Â\u0081Â§Ã£Â\u0081â„¢Ã£â‚¬â€š";
            }
            return "live vehicle communication required for this function.";
        }

        

        /// <summary>
        /// Shorter requirement sentence; its non-Japanese branches match TextNoUnknownCommandSent
        /// minus the words about this function.
        /// </summary>
        private string TextNoCommandSent()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "live vehicle communication krÃ¦ves.";
            }
            if (language == "Italiano")
            {
                return "live vehicle communication richiesto.";
            }
            if (language == "Français")
            {
                return "live vehicle communication requis.";
            }
            if (language == "Español")
            {
                return "live vehicle communication requerido.";
            }
            if (language == "Deutsch")
            {
                return "live vehicle communication benÃ¶tigt.";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã¥Â®Å¸Ã¨Â»Å\u00A0Ã¤Â¸Â¡Ã©â‚¬Å¡Ã¤Â¿Â¡Ã£Â\u0081Å’Ã¥Â¿â€¦Ã¨Â¦Â\u0081Ã£Â\u0081Â§Ã£Â\u0081â„¢Ã£â‚¬â€š";
            }
            return "live vehicle communication required.";
        }

        /// <summary>
        /// Sentence shown once an ECU reply was observed, asking the operator to check the result
        /// and the vehicle reaction.
        /// </summary>
        private string TextEcuResponseSeen()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "ECU-svar blev set. Kontroller resultat og kÃ¸retÃ¸jets reaktion.";
            }
            if (language == "Italiano")
            {
                return "Risposta ECU vista. Controllare risultato e reazione del veicolo.";
            }
            if (language == "Français")
            {
                return "RÃ©ponse ECU observÃ©e. ContrÃƒÂ´lez le rÃ©sultat et la rÃ©action du vÃ©hicule.";
            }
            if (language == "Español")
            {
                return "Respuesta ECU vista. Compruebe resultado y reacciÃƒÂ³n del vehÃƒÂ\u00ADculo.";
            }
            if (language == "Deutsch")
            {
                return "ECU-Antwort gesehen. Ergebnis und Fahrzeugreaktion prÃ¼fen.";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "ECUÃ¥Â¿Å“Ã§Â\u00ADâ€\u009DÃ£â€šâ€™Ã§Â¢ÂºÃ¨ÂªÂ\u008DÃ£Â\u0081â€”Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â‚¬â€šÃ§ÂµÂ\u0090Ã¦Å¾Å“Ã£Â\u0081Â¨Ã¨Â»Å\u00A0Ã¤Â¸Â¡Ã£Â\u0081Â®Ã¥Â\u008FÂ\u008DÃ¥Â¿Å“Ã£â€šâ€™Ã§Â¢ÂºÃ¨ÂªÂ\u008DÃ£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€š";
            }
            return "ECU response was seen. Check result and vehicle reaction.";
        }

        /// <summary>
        /// Sentence for a sent command with no ECU reply observed so far, the counterpart of
        /// TextEcuResponseSeen.
        /// </summary>
        private string TextCommandSentNoResponseYet()
        {
            string language = SelectedUiLanguage();
            if (language == "Dansk")
            {
                return "Kommando blev sendt, men intet ECU-svar blev set endnu.";
            }
            if (language == "Italiano")
            {
                return "Comando inviato, ma nessuna risposta ECU vista.";
            }
            if (language == "Français")
            {
                return "Commande envoyÃ©e, mais aucune rÃ©ponse ECU observÃ©e.";
            }
            if (language == "Español")
            {
                return "Comando enviado, pero no se vio respuesta ECU.";
            }
            if (language == "Deutsch")
            {
                return "Befehl gesendet, aber noch keine ECU-Antwort gesehen.";
            }
            if (IsJapaneseLanguageName(language))
            {
                return "Ã£â€šÂ³Ã£Æ’Å¾Ã£Æ’Â³Ã£Æ’â€°Ã£â€šâ€™Ã©â‚¬Â\u0081Ã¤Â¿Â¡Ã£Â\u0081â€”Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£Â\u0081Å’Ã£â‚¬Â\u0081ECUÃ¥Â¿Å“Ã§Â\u00ADâ€\u009DÃ£Â\u0081Â¯Ã£Â\u0081Â¾Ã£Â\u0081Â\u00A0Ã§Â¢ÂºÃ¨ÂªÂ\u008DÃ£Â\u0081â€¢Ã£â€šÅ’Ã£Â\u0081Â¦Ã£Â\u0081â€žÃ£Â\u0081Â¾Ã£Â\u0081â€ºÃ£â€šâ€œÃ£â‚¬â€š";
            }
            return "Command was sent, but no ECU response was seen yet.";
        }

        /// <summary>
        /// Assembles the message shown when a function is clicked: a header line, an optional
        /// reference line, a blank line, one license line, and an optional note after another blank
        /// line. The parts are gathered in a list and joined with Environment.NewLine, so each
        /// entry becomes exactly one line and each empty entry becomes a blank line.
        /// </summary>
        private string BuildFunctionClickMessage(string typeTitle, string name, string reference, string note, bool cycle)
        {
            List<string> parts = new List<string>();
            // A null name becomes empty; a null typeTitle also concatenates as empty, so it yields
            // a header such as : Fan.
            parts.Add(typeTitle + ": " + (name ?? string.Empty));
            // The reference line is left out entirely, not left blank, when it is null, empty or
            // whitespace.
            if (!string.IsNullOrWhiteSpace(reference))
            {
                parts.Add(reference);
            }
            // This empty entry becomes the blank line that separates the header block from the
            // license line.
            parts.Add(string.Empty);

            // Only one of the two access checks runs, chosen by cycle. It is evaluated before the
            // PRO check, so it runs even when the PRO branch is the one used.
            bool addOnAccess = !cycle ? HasAddOnActuatorAccess() : HasAddOnCycleAccess();
            // PRO takes precedence over add-on access. When TextProLicenseActiveForFunction
            // returns blank, no license line is added at all; the code does not fall through to
            // the add-on or required-feature texts.
            if (IsProLicense())
            {
                string proText = TextProLicenseActiveForFunction();
                if (!string.IsNullOrWhiteSpace(proText)) parts.Add(proText);
            }
            else if (addOnAccess)
            {
                parts.Add(TextStandardFunctionAccessActive());
            }
            else
            {
                // Neither PRO nor add-on access: the required-feature text, chosen by the same
                // cycle flag, becomes the license line.
                parts.Add(TextStandardFeatureRequired(cycle));
            }

            // A note gets its own blank separator line first, so it never runs directly into the
            // license line.
            if (!string.IsNullOrWhiteSpace(note))
            {
                parts.Add(string.Empty);
                parts.Add(note);
            }
            // Example: typeTitle Actuator, name Fan, no reference or note, no PRO and no add-on
            // access gives three lines: Actuator: Fan, a blank line, then the text of
            // TextStandardFeatureRequired(false).
            return string.Join(Environment.NewLine, parts.ToArray());
        }
    }
}
