/*
 * Supplies the localized operator text for ECU functions and routines (actuators and cycles), plus
 * the confirmation step that must pass before such a function runs. Each Text* method reads
 * SelectedUiLanguage() on every call and compares it with fixed language names, returning the
 * English text when none match. Some methods also test IsJapaneseLanguageName and others do not,
 * so for a Japanese UI the second kind shows English. TranslateBackendMessage maps known English
 * backend messages onto these localized strings by substring match.
 * ConfirmActuatorOrCycleSelection checks access, shows the warning from
 * TextConfirmFunctionExecution in a continue/cancel dialog, and records status, log and a coloured
 * visual status; BuildSafeFunctionResultMessage assembles the text reported after a function has
 * run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Instruction line for step-by-step procedure prompts. It tells the operator that Continue
        /// finishes the current step and that cancelling stops the whole test, so its wording
        /// should keep matching the button labels shown beside it.
        /// </summary>
        private string TextProcedureContinueCancelInstruction()
        {
            // The language is read on every call rather than cached, so a language change applies
            // to the next prompt without rebuilding anything.
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "VÃ¦lg FortsÃ¦t nÃ¥r trinnet er udfÃ¸rt. Stop procedure afbryder hele testen.";
            if (lang == "Italiano") return "Scegliere Continua quando il passaggio Ã¨ completato. Annulla ferma tutto il test.";
            if (lang == "Français") return "Choisissez Continuer quand l'Ã©tape est terminÃ©e. Annuler arrÃªte tout le test.";
            if (lang == "Español") return "Pulse Continuar cuando termine el paso. Cancelar detiene toda la prueba.";
            if (lang == "Deutsch") return "Fortfahren wÃ¤hlen, wenn der Schritt erledigt ist. Abbrechen stoppt den gesamten Test.";
            // Japanese is detected through IsJapaneseLanguageName rather than an exact string
            // comparison, so every name that helper accepts gets this text.
            if (IsJapaneseLanguageName(lang)) return "Ã¦â€°â€¹Ã©Â\u00A0â€\u00A0Ã£Â\u0081Å’Ã¥Â®Å’Ã¤Âºâ€\u00A0Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â€šâ€°Ã£â‚¬Å’Ã§Â¶Å¡Ã¨Â¡Å’Ã£â‚¬Â\u008DÃ£â€šâ€™Ã©Â\u0081Â¸Ã¦Å\u00A0Å¾Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€šÃ£â‚¬Å’Ã£â€šÂ\u00ADÃ£Æ’Â£Ã£Æ’Â³Ã£â€šÂ»Ã£Æ’Â«Ã£â‚¬Â\u008DÃ£Â\u0081Â§Ã¥â€¦Â¨Ã¤Â½â€œÃ£Â\u0081Â®Ã£Æ’â€\u00A0Ã£â€šÂ¹Ã£Æ’Ë†Ã£â€šâ€™Ã¥Â\u0081Å“Ã¦Â\u00ADÂ¢Ã£Â\u0081â€”Ã£Â\u0081Â¾Ã£Â\u0081â„¢Ã£â‚¬â€š";
            return "Choose Continue when the step is complete. Cancel stops the complete test.";
        }

        /// <summary>
        /// Status text used when the operator stops a procedure part way through, as opposed to
        /// cancelling a single function.
        /// </summary>
        private string TextProcedureCancelledByUser()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Procedure annulleret af bruger.";
            if (lang == "Italiano") return "Procedura annullata dall'utente.";
            if (lang == "Français") return "ProcÃ©dure annulÃ©e par l'utilisateur.";
            if (lang == "Español") return "Procedimiento cancelado por el usuario.";
            if (lang == "Deutsch") return "Prozedur vom Benutzer abgebrochen.";
            if (IsJapaneseLanguageName(lang)) return "Ã£Æ’Â¦Ã£Æ’Â¼Ã£â€šÂ¶Ã£Æ’Â¼Ã£Â\u0081Â«Ã£â€šË†Ã£â€šÅ\u00A0Ã¦â€°â€¹Ã©Â\u00A0â€\u00A0Ã£Â\u0081Å’Ã£â€šÂ\u00ADÃ£Æ’Â£Ã£Æ’Â³Ã£â€šÂ»Ã£Æ’Â«Ã£Â\u0081â€¢Ã£â€šÅ’Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â‚¬â€š";
            return "Procedure cancelled by user.";
        }

        /// <summary>
        /// The cycle flag chooses between routine and function wording for the same title. There is
        /// no Japanese branch here, so a Japanese UI gets the English title.
        /// </summary>
        private string TextEcuPromptTitle(bool cycle)
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return cycle ? "ECU-instruktion - rutine" : "ECU-instruktion - funktion";
            if (lang == "Italiano") return cycle ? "Istruzione ECU - routine" : "Istruzione ECU - funzione";
            if (lang == "Français") return cycle ? "Instruction ECU - routine" : "Instruction ECU - fonction";
            if (lang == "Español") return cycle ? "InstrucciÃƒÂ³n ECU - rutina" : "InstrucciÃƒÂ³n ECU - funciÃƒÂ³n";
            if (lang == "Deutsch") return cycle ? "ECU-Anweisung - Routine" : "ECU-Anweisung - Funktion";
            return cycle ? "ECU instruction - routine" : "ECU instruction - function";
        }

        /// <summary>
        /// Opening paragraph of an ECU-driven prompt, shown when the ECU or test needs a physical
        /// action before the operator presses Continue.
        /// </summary>
        private string TextEcuPromptIntro()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "ECU/testen krÃ¦ver brugerhandling. Kontroller bilen, og vÃ¦lg FortsÃ¦t nÃ¥r handlingen er udfÃ¸rt.";
            if (lang == "Italiano") return "La ECU/test richiede un intervento dell'utente. Controllare il veicolo e scegliere Continua quando l'azione Ã¨ stata eseguita.";
            if (lang == "Français") return "L'ECU/le test demande une action utilisateur. ContrÃƒÂ´ler le vÃ©hicule puis choisir Continuer lorsque l'action est effectuÃ©e.";
            if (lang == "Español") return "La ECU/prueba requiere una acciÃƒÂ³n del usuario. Compruebe el vehÃƒÂ\u00ADculo y elija Continuar cuando la acciÃƒÂ³n estÃ© realizada.";
            if (lang == "Deutsch") return "Das ECU/der Test erfordert eine Benutzeraktion. Fahrzeug prÃ¼fen und Fortfahren wÃ¤hlen, wenn die Aktion ausgefÃ¼hrt wurde.";
            if (IsJapaneseLanguageName(lang)) return "ECU/Ã£Æ’â€\u00A0Ã£â€šÂ¹Ã£Æ’Ë†Ã£Â\u0081Â«Ã£Â\u0081Â¯Ã£Æ’Â¦Ã£Æ’Â¼Ã£â€šÂ¶Ã£Æ’Â¼Ã¦â€œÂ\u008DÃ¤Â½Å“Ã£Â\u0081Å’Ã¥Â¿â€¦Ã¨Â¦Â\u0081Ã£Â\u0081Â§Ã£Â\u0081â„¢Ã£â‚¬â€šÃ¨Â»Å\u00A0Ã¤Â¸Â¡Ã£â€šâ€™Ã§Â¢ÂºÃ¨ÂªÂ\u008DÃ£Â\u0081â€”Ã£â‚¬Â\u0081Ã¦â€œÂ\u008DÃ¤Â½Å“Ã¥Â®Å’Ã¤Âºâ€\u00A0Ã¥Â¾Å’Ã£Â\u0081Â«Ã£â‚¬Å’Ã§Â¶Å¡Ã¨Â¡Å’Ã£â‚¬Â\u008DÃ£â€šâ€™Ã©Â\u0081Â¸Ã¦Å\u00A0Å¾Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€š";
            return "The ECU/test requires user action. Check the vehicle and choose Continue when the action is completed.";
        }

        /// <summary>
        /// Used when the ECU asks for a choice or answer that is made in the ECU test or on the
        /// vehicle; this dialog only records that it is done, through Continue.
        /// </summary>
        private string TextEcuChoiceInstruction()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "VÃ¦lg/svar i ECU-testen eller pÃ¥ kÃ¸retÃ¸jet, og tryk derefter FortsÃ¦t her.";
            if (lang == "Italiano") return "Scegliere/rispondere nel test ECU o sul veicolo, quindi premere Continua qui.";
            if (lang == "Français") return "Choisissez/rÃ©pondez dans le test ECU ou sur le vÃ©hicule, puis appuyez sur Continuer ici.";
            if (lang == "Español") return "Elija/responda en la prueba ECU o en el vehÃƒÂ\u00ADculo, y despuÃ©s pulse Continuar aquÃƒÂ\u00AD.";
            if (lang == "Deutsch") return "Auswahl/Antwort im ECU-Test oder am Fahrzeug ausfÃ¼hren und danach hier Fortfahren drÃ¼cken.";
            if (IsJapaneseLanguageName(lang)) return "ECUÃ£Æ’â€\u00A0Ã£â€šÂ¹Ã£Æ’Ë†Ã£Â\u0081Â¾Ã£Â\u0081Å¸Ã£Â\u0081Â¯Ã¨Â»Å\u00A0Ã¤Â¸Â¡Ã£Â\u0081Â§Ã©Â\u0081Â¸Ã¦Å\u00A0Å¾/Ã¥â€ºÅ¾Ã§Â\u00ADâ€\u009DÃ£Â\u0081â€”Ã£â‚¬Â\u0081Ã£Â\u0081â€œÃ£Â\u0081â€œÃ£Â\u0081Â§Ã£â‚¬Å’Ã§Â¶Å¡Ã¨Â¡Å’Ã£â‚¬Â\u008DÃ£â€šâ€™Ã¦Å\u00A0Â¼Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€š";
            return "Choose/answer in the ECU test or on the vehicle, then press Continue here.";
        }

        /// <summary>
        /// Caption for the field that shows the untranslated source text of a prompt next to its
        /// localized version.
        /// </summary>
        private string TextSourcePromptLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Kildetekst";
            if (lang == "Italiano") return "Testo sorgente";
            if (lang == "Français") return "Texte source";
            if (lang == "Español") return "Texto fuente";
            if (lang == "Deutsch") return "Quelltext";
            if (IsJapaneseLanguageName(lang)) return "Ã£â€šÂ½Ã£Æ’Â¼Ã£â€šÂ¹Ã£Æ’â€\u00A0Ã£â€šÂ\u00ADÃ£â€šÂ¹Ã£Æ’Ë†";
            return "Source text";
        }

        /// <summary>
        /// Turns a backend status message into the current UI language. The message is cleaned and
        /// trimmed first, blank input is returned as is, and English passes through unchanged. The
        /// other languages are matched case-insensitively on known English phrases, and the first
        /// match wins. For example, "Frame transmitted, check ECU response" contains "transmitted"
        /// and "check ecu response", so it becomes TextEcuResponseSeen(). Any message that matches
        /// nothing is returned in its cleaned English form.
        /// </summary>
        private string TranslateBackendMessage(string message)
        {
            string clean = CleanText(message).Trim();
            if (string.IsNullOrWhiteSpace(clean)) return clean;
            string lang = SelectedUiLanguage();
            if (lang == "English") return clean;
            // Lower-casing with the invariant culture makes the phrase checks below independent of
            // the letter case used by the backend and of the machine's culture.
            string lowered = clean.ToLowerInvariant();
            // Three different backend phrasings about a missing or unconfirmed ECU connection all
            // lead to the same localized connect-first text.
            if (lowered.Contains("connect ecu first") || lowered.Contains("ecu init is not confirmed") || lowered.Contains("ecu not connected")) return TextConnectEcuFirstForActiveFunction(false);
            if (lowered.Contains("backend live-forward is required")) return TextNoCommandSent();
            // Both parts must be present: "transmitted" together with one of the two follow-up
            // phrases. "transmit failed" does not contain "transmitted", so it skips this branch
            // and is caught by the next line.
            if (lowered.Contains("transmitted") && (lowered.Contains("check ecu response") || lowered.Contains("vehicle reaction"))) return TextEcuResponseSeen();
            if (lowered.Contains("transmit failed") || lowered.Contains("stop command failed")) return TextSafeFunctionFailed();
            // This branch has no Japanese case. A Japanese UI, or any language not listed, falls
            // out of the block and finally gets the original English text from the last return.
            if (lowered.Contains("no live parameter data returned"))
            {
                if (lang == "Dansk") return "Ingen livedata returneret endnu.";
                if (lang == "Italiano") return "Nessun dato live restituito finora.";
                if (lang == "Français") return "Aucune donnÃ©e en direct reÃ§ue pour le moment.";
                if (lang == "Español") return "AÃƒÂºn no se recibieron datos en vivo.";
                if (lang == "Deutsch") return "Noch keine Live-Daten erhalten.";
            }
            // Unlike the live-data case above, this block does include Japanese. Unlisted
            // languages still fall through to the English original.
            if (lowered.Contains("no fault data returned"))
            {
                if (lang == "Dansk") return "Ingen fejldata returneret endnu.";
                if (lang == "Italiano") return "Nessun dato guasto restituito finora.";
                if (lang == "Français") return "Aucune donnÃ©e de dÃ©faut reÃ§ue pour le moment.";
                if (lang == "Español") return "AÃƒÂºn no se recibieron datos de fallos.";
                if (lang == "Deutsch") return "Noch keine Fehlerdaten erhalten.";
                if (IsJapaneseLanguageName(lang)) return "Ã£Â\u0081Â¾Ã£Â\u0081Â\u00A0Ã¦â€¢â€¦Ã©Å¡Å“Ã£Æ’â€¡Ã£Æ’Â¼Ã£â€šÂ¿Ã£â€šâ€™Ã¥Â\u008Fâ€”Ã¤Â¿Â¡Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081â€žÃ£Â\u0081Â¾Ã£Â\u0081â€ºÃ£â€šâ€œÃ£â‚¬â€š";
            }
            // Fallback for messages that none of the phrase checks recognise, and for listed
            // phrases in languages that have no translation.
            return clean;
        }

        /// <summary>
        /// Localized affirmative button label; it pairs with TextOperatorNo for yes/no questions.
        /// </summary>
        private string TextOperatorYes()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Ja";
            if (lang == "Italiano") return "SÃƒÂ¬";
            if (lang == "Français") return "Oui";
            if (lang == "Español") return "SÃƒÂ\u00AD";
            if (lang == "Deutsch") return "Ja";
            if (IsJapaneseLanguageName(lang)) return "Ã£Â\u0081Â¯Ã£Â\u0081â€ž";
            return "Yes";
        }

        /// <summary>
        /// Localized negative button label, the counterpart to TextOperatorYes.
        /// </summary>
        private string TextOperatorNo()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Nej";
            if (lang == "Italiano") return "No";
            if (lang == "Français") return "Non";
            if (lang == "Español") return "No";
            if (lang == "Deutsch") return "Nein";
            if (IsJapaneseLanguageName(lang)) return "Ã£Â\u0081â€žÃ£Â\u0081â€žÃ£Â\u0081Ë†";
            return "No";
        }

        /// <summary>
        /// Localized label for the button that the instruction texts above refer to as Continue.
        /// </summary>
        private string TextOperatorContinue()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "FortsÃ¦t";
            if (lang == "Italiano") return "Continua";
            if (lang == "Français") return "Continuer";
            if (lang == "Español") return "Continuar";
            if (lang == "Deutsch") return "Fortfahren";
            if (IsJapaneseLanguageName(lang)) return "Ã§Â¶Å¡Ã¨Â¡Å’";
            return "Continue";
        }

        /// <summary>
        /// Plain Cancel label. It is kept separate from TextOperatorCancelProcedure, which names
        /// the action that stops a whole procedure.
        /// </summary>
        private string TextOperatorCancel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Annuller";
            if (lang == "Italiano") return "Annulla";
            if (lang == "Français") return "Annuler";
            if (lang == "Español") return "Cancelar";
            if (lang == "Deutsch") return "Abbrechen";
            if (IsJapaneseLanguageName(lang)) return "Ã£â€šÂ\u00ADÃ£Æ’Â£Ã£Æ’Â³Ã£â€šÂ»Ã£Æ’Â«";
            return "Cancel";
        }

        /// <summary>
        /// Label for the button that abandons the entire procedure rather than a single prompt.
        /// </summary>
        private string TextOperatorCancelProcedure()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Stop procedure";
            if (lang == "Italiano") return "Ferma procedura";
            if (lang == "Français") return "ArrÃªter procÃ©dure";
            if (lang == "Español") return "Detener procedimiento";
            if (lang == "Deutsch") return "Prozedur stoppen";
            if (IsJapaneseLanguageName(lang)) return "Ã¦â€°â€¹Ã©Â\u00A0â€\u00A0Ã£â€šâ€™Ã£â€šÂ\u00ADÃ£Æ’Â£Ã£Æ’Â³Ã£â€šÂ»Ã£Æ’Â«";
            return "Cancel Procedure";
        }

        /// <summary>
        /// Status text used when the operator cancels an ECU instruction prompt.
        /// </summary>
        private string TextEcuPromptCancelled()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "ECU-instruktion annulleret af bruger.";
            if (lang == "Italiano") return "Istruzione ECU annullata dall'utente.";
            if (lang == "Français") return "Instruction ECU annulÃ©e par l'utilisateur.";
            if (lang == "Español") return "InstrucciÃƒÂ³n ECU cancelada por el usuario.";
            if (lang == "Deutsch") return "ECU-Anweisung vom Benutzer abgebrochen.";
            if (IsJapaneseLanguageName(lang)) return "Ã£Æ’Â¦Ã£Æ’Â¼Ã£â€šÂ¶Ã£Æ’Â¼Ã£Â\u0081Â«Ã£â€šË†Ã£â€šÅ\u00A0ECUÃ¦Å’â€¡Ã§Â¤ÂºÃ£Â\u0081Å’Ã£â€šÂ\u00ADÃ£Æ’Â£Ã£Æ’Â³Ã£â€šÂ»Ã£Æ’Â«Ã£Â\u0081â€¢Ã£â€šÅ’Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â‚¬â€š";
            return "ECU instruction cancelled by user.";
        }

        /// <summary>
        /// Builds the multi-line result text for a function that has run: the action title with the
        /// plan name, a blank line, the backend message, a blank line, and then one line on whether
        /// a command was sent. Null names and messages become empty strings. Any procedure answers
        /// are only written to the log and do not appear in the returned text.
        /// </summary>
        private string BuildSafeFunctionResultMessage(SafeFunctionPlan plan, string backendMessage, bool commandSent, bool noTx, bool responseSeen)
        {
            var lines = new List<string>();
            lines.Add(TextFunctionActionTitle(plan) + ": " + (plan.Name ?? string.Empty));
            lines.Add(string.Empty);
            lines.Add(backendMessage ?? string.Empty);
            lines.Add(string.Empty);
            // commandSent takes priority over noTx, and responseSeen is only checked when a
            // command was sent. For example, commandSent=false with noTx=true gives
            // TextNoUnknownCommandSent(), while commandSent=true with responseSeen=false gives
            // TextCommandSentNoResponseYet().
            if (commandSent) lines.Add(responseSeen ? TextEcuResponseSeen() : TextCommandSentNoResponseYet());
            else if (noTx) lines.Add(TextNoUnknownCommandSent());
            else lines.Add(TextNoCommandSent());
            // This is a side effect of building the message: the answers are joined with " / "
            // into one English log line, and nothing is logged when the list is null or empty.
            if (plan != null && plan.ProcedureAnswers != null && plan.ProcedureAnswers.Count > 0) AppendLog("Procedure selected/entered answers: " + string.Join(" / ", plan.ProcedureAnswers.ToArray()));
            // The empty entries added above become blank lines, because the lines are joined with
            // the platform newline.
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Gate that runs before an actuator (cycle=false) or a routine (cycle=true) is executed.
        /// It returns true only when the matching access check passes and the operator chooses
        /// Continue. Each outcome sets the status and records a short visual status in its own
        /// colour: blocked in Firebrick, cancelled in DimGray, confirmed in ForestGreen.
        /// </summary>
        private bool ConfirmActuatorOrCycleSelection(bool cycle, string name, string reference)
        {
            bool hasAccess = cycle ? HasCycleAccess() : HasActuatorAccess();
            string title = cycle ? TextCyclesTitle() : TextActuatorsTitle();
            string typeTitle = cycle ? TextCycleFunctionTitle() : TextActuatorFunctionTitle();
            // Without access the operator gets an information box and a blocked status, and the
            // method returns false before any safety warning is shown.
            if (!hasAccess)
            {
                string accessMessage = TextStandardFeatureRequired(cycle);
                MessageBox.Show(this, accessMessage, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                SetStatus(accessMessage);
                RecordFunctionVisualStatus(cycle, name, TextFunctionBlocked(), Color.Firebrick);
                return false;
            }
            // The blink with the waiting text starts before the modal dialog opens, so the
            // indicator is already running while the operator reads the warning.
            StartActionBlink(TextAwaitingSafetyConfirmation(cycle));
            string warning = TextConfirmFunctionExecution(typeTitle, name, reference, cycle);
            // A false answer is treated as cancellation. Only a true answer reaches the confirmed
            // branch below.
            bool answer = ShowContinueCancelDialog(title, warning);
            if (!answer)
            {
                SetStatus(TextFunctionExecutionCancelled());
                RecordFunctionVisualStatus(cycle, name, TextFunctionCancelledShort(), Color.DimGray);
                return false;
            }
            SetStatus(TextFunctionExecutionConfirmed());
            RecordFunctionVisualStatus(cycle, name, TextFunctionConfirmedShort(), Color.ForestGreen);
            // The log entry is always in English, whatever the UI language, with a prefix that
            // tells a cycle apart from an actuator.
            AppendLog((cycle ? "Cycle confirmation accepted: " : "Actuator confirmation accepted: ") + (name ?? string.Empty));
            return true;
        }

        /// <summary>
        /// Builds the full warning shown before execution: a heading, the "typeTitle: name" line,
        /// an optional reference block, the continue question, the caution text and a three-item
        /// checklist. A non-blank batteryLine replaces the default battery-voltage item. For
        /// example, with reference empty and batteryLine "Battery 12.6 V", no reference block is
        /// shown and the second checklist item reads "- Battery 12.6 V". There is no Japanese
        /// branch, so Japanese falls to the English text.
        /// </summary>
        private string TextConfirmFunctionExecution(string typeTitle, string name, string reference, bool cycle, string batteryLine = null)
        {
            string lang = SelectedUiLanguage();
            string what = typeTitle + ": " + (name ?? string.Empty);
            // Surrounding the reference with newlines puts it on its own line below the function
            // line. A blank reference adds nothing at all, which avoids an empty gap.
            string detail = string.IsNullOrWhiteSpace(reference) ? string.Empty : Environment.NewLine + reference + Environment.NewLine;
            // A whitespace-only batteryLine is treated as missing, so each language falls back to
            // its own default "~12V" wording through the ?? operator.
            string battery = string.IsNullOrWhiteSpace(batteryLine) ? null : batteryLine;
            // The caution text is fetched once and placed in every language variant, so it is
            // always in the same language as the rest of the message.
            string ownCaution = TextOwnCautionWarning();
            if (lang == "Dansk") return "Advarsel / bekrÃ¦ftelse" + Environment.NewLine + Environment.NewLine + what + detail + Environment.NewLine + "FortsÃ¦t med denne " + (cycle ? "rutine" : "funktion") + "?" + Environment.NewLine + Environment.NewLine + ownCaution + Environment.NewLine + Environment.NewLine + "KontrollÃ©r fÃ¸r du fortsÃ¦tter:" + Environment.NewLine + "- TÃ¦nding ON" + Environment.NewLine + "- " + (battery ?? "BatterispÃ¦nding stabil (~12V)") + Environment.NewLine + "- FÃ¸lg eventuelle ECU-instruktioner pÃ¥ skÃ¦rmen";
            if (lang == "Italiano") return "Avviso / conferma" + Environment.NewLine + Environment.NewLine + what + detail + Environment.NewLine + "Continuare con questa " + (cycle ? "routine" : "funzione") + "?" + Environment.NewLine + Environment.NewLine + ownCaution + Environment.NewLine + Environment.NewLine + "Controllare prima di continuare:" + Environment.NewLine + "- Accensione ON" + Environment.NewLine + "- " + (battery ?? "Tensione batteria stabile (~12V)") + Environment.NewLine + "- Seguire eventuali istruzioni ECU visualizzate";
            if (lang == "Français") return "Avertissement / confirmation" + Environment.NewLine + Environment.NewLine + what + detail + Environment.NewLine + "Continuer avec cette " + (cycle ? "routine" : "fonction") + " ?" + Environment.NewLine + Environment.NewLine + ownCaution + Environment.NewLine + Environment.NewLine + "VÃ©rifier avant de continuer :" + Environment.NewLine + "- Contact ON" + Environment.NewLine + "- " + (battery ?? "Tension batterie stable (~12V)") + Environment.NewLine + "- Suivre les Ã©ventuelles instructions ECU affichÃ©es";
            if (lang == "Español") return "Advertencia / confirmaciÃƒÂ³n" + Environment.NewLine + Environment.NewLine + what + detail + Environment.NewLine + "Ã‚Â¿Continuar con esta " + (cycle ? "rutina" : "funciÃƒÂ³n") + "?" + Environment.NewLine + Environment.NewLine + ownCaution + Environment.NewLine + Environment.NewLine + "Comprobar antes de continuar:" + Environment.NewLine + "- Contacto ON" + Environment.NewLine + "- " + (battery ?? "TensiÃƒÂ³n de baterÃƒÂ\u00ADa estable (~12V)") + Environment.NewLine + "- Seguir cualquier instrucciÃƒÂ³n de ECU mostrada";
            if (lang == "Deutsch") return "Warnung / BestÃ¤tigung" + Environment.NewLine + Environment.NewLine + what + detail + Environment.NewLine + "Mit dieser " + (cycle ? "Routine" : "Funktion") + " fortfahren?" + Environment.NewLine + Environment.NewLine + ownCaution + Environment.NewLine + Environment.NewLine + "Vor dem Fortfahren prÃ¼fen:" + Environment.NewLine + "- ZÃ¼ndung ON" + Environment.NewLine + "- " + (battery ?? "Batteriespannung stabil (~12V)") + Environment.NewLine + "- Angezeigte ECU-Anweisungen beachten";
            return "Warning / confirmation" + Environment.NewLine + Environment.NewLine + what + detail + Environment.NewLine + "Continue with this " + (cycle ? "routine" : "function") + "?" + Environment.NewLine + Environment.NewLine + ownCaution + Environment.NewLine + Environment.NewLine + "Check before continuing:" + Environment.NewLine + "- Ignition ON" + Environment.NewLine + "- " + (battery ?? "Battery voltage stable (~12V)") + Environment.NewLine + "- Follow any ECU instructions shown on screen";
        }

        /// <summary>
        /// Caution paragraph inserted into every confirmation message. It states that the function
        /// can move systems or change adaptations.
        /// </summary>
        private string TextOwnCautionWarning()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "ADVARSEL: Denne funktion kan bevÃ¦ge systemer eller Ã¦ndre adaptioner. Brug kun pÃ¥ eget ansvar.";
            if (lang == "Italiano") return "AVVISO: questa funzione puÃƒÂ² muovere sistemi o modificare adattamenti. Usare solo a proprio rischio.";
            if (lang == "Français") return "AVERTISSEMENT : cette fonction peut dÃ©placer des systÃ¨mes ou modifier des adaptations. Utiliser ÃƒÂ\u00A0 vos propres risques.";
            if (lang == "Español") return "ADVERTENCIA: esta funciÃƒÂ³n puede mover sistemas o cambiar adaptaciones. Usar bajo su propia responsabilidad.";
            if (lang == "Deutsch") return "WARNUNG: Diese Funktion kann Systeme bewegen oder Anpassungen Ã¤ndern. Nutzung auf eigene Gefahr.";
            if (IsJapaneseLanguageName(lang)) return "Ã¨Â\u00ADÂ¦Ã¥â€˜Å\u00A0: Ã£Â\u0081â€œÃ£Â\u0081Â®Ã¦Â©Å¸Ã¨Æ’Â½Ã£Â\u0081Â¯Ã£â€šÂ·Ã£â€šÂ¹Ã£Æ’â€\u00A0Ã£Æ’Â\u00A0Ã£â€šâ€™Ã¥â€¹â€¢Ã¤Â½Å“Ã£Â\u0081â€¢Ã£Â\u0081â€ºÃ£Â\u0081Å¸Ã£â€šÅ\u00A0Ã©Â\u0081Â©Ã¥Â¿Å“Ã¥â‚¬Â¤Ã£â€šâ€™Ã¥Â¤â€°Ã¦â€ºÂ´Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â€šÅ\u00A0Ã£Â\u0081â„¢Ã£â€šâ€¹Ã¥Â\u008FÂ¯Ã¨Æ’Â½Ã¦â‚¬Â§Ã£Â\u0081Å’Ã£Â\u0081â€šÃ£â€šÅ\u00A0Ã£Â\u0081Â¾Ã£Â\u0081â„¢Ã£â‚¬â€šÃ¨â€¡ÂªÃ¥Â·Â±Ã¨Â²Â¬Ã¤Â»Â»Ã£Â\u0081Â§Ã£Â\u0081Â®Ã£Â\u0081Â¿Ã¤Â½Â¿Ã§â€\u009DÂ¨Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€š";
            return "WARNING: This function can move systems or change adaptations. Use only on your own caution.";
        }

        /// <summary>
        /// Status text set when the operator cancels the confirmation dialog in
        /// ConfirmActuatorOrCycleSelection.
        /// </summary>
        private string TextFunctionExecutionCancelled()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Funktion annulleret af bruger.";
            if (lang == "Italiano") return "Funzione annullata dall'utente.";
            if (lang == "Français") return "Fonction annulÃ©e par l'utilisateur.";
            if (lang == "Español") return "FunciÃƒÂ³n cancelada por el usuario.";
            if (lang == "Deutsch") return "Funktion vom Benutzer abgebrochen.";
            if (IsJapaneseLanguageName(lang)) return "Ã£Æ’Â¦Ã£Æ’Â¼Ã£â€šÂ¶Ã£Æ’Â¼Ã£Â\u0081Â«Ã£â€šË†Ã£â€šÅ\u00A0Ã¦Â©Å¸Ã¨Æ’Â½Ã£Â\u0081Å’Ã£â€šÂ\u00ADÃ£Æ’Â£Ã£Æ’Â³Ã£â€šÂ»Ã£Æ’Â«Ã£Â\u0081â€¢Ã£â€šÅ’Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â‚¬â€š";
            return "Function cancelled by user.";
        }

        /// <summary>
        /// Status text set after the operator accepts the confirmation dialog, just before the
        /// function is reported as confirmed.
        /// </summary>
        private string TextFunctionExecutionConfirmed()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Advarsel / bekrÃ¦ftelse accepteret.";
            if (lang == "Italiano") return "Avviso / conferma accettata.";
            if (lang == "Français") return "Avertissement / confirmation acceptÃ©e.";
            if (lang == "Español") return "Advertencia / confirmaciÃƒÂ³n aceptada.";
            if (lang == "Deutsch") return "Warnung / BestÃ¤tigung akzeptiert.";
            if (IsJapaneseLanguageName(lang)) return "Ã¨Â\u00ADÂ¦Ã¥â€˜Å\u00A0/Ã§Â¢ÂºÃ¨ÂªÂ\u008DÃ£â€šâ€™Ã¦â€°Â¿Ã¨ÂªÂ\u008DÃ£Â\u0081â€”Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â‚¬â€š";
            return "Warning / confirmation accepted.";
        }

        /// <summary>
        /// Text for the blink that runs while the confirmation dialog is open. In every language
        /// both branches of the conditional are the same, so the cycle flag does not change the
        /// result, and there is no Japanese branch.
        /// </summary>
        private string TextAwaitingSafetyConfirmation(bool cycle)
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return cycle ? "Afventer bekrÃ¦ftelse" : "Afventer bekrÃ¦ftelse";
            if (lang == "Italiano") return cycle ? "Attesa conferma" : "Attesa conferma";
            if (lang == "Français") return cycle ? "Avertissement / confirmation attendue" : "Avertissement / confirmation attendue";
            if (lang == "Español") return cycle ? "Esperando confirmaciÃƒÂ³n" : "Esperando confirmaciÃƒÂ³n";
            if (lang == "Deutsch") return cycle ? "Warte auf BestÃ¤tigung" : "Warte auf BestÃ¤tigung";
            return cycle ? "Waiting operator confirmation" : "Waiting operator confirmation";
        }

        /// <summary>
        /// Short label recorded with ForestGreen in the function's visual status when confirmation
        /// is accepted. It sits alongside the blocked and cancelled short labels used in the same
        /// method.
        /// </summary>
        private string TextFunctionConfirmedShort()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "BekrÃ¦ftet";
            if (lang == "Italiano") return "Confermato";
            if (lang == "Français") return "ConfirmÃ©";
            if (lang == "Español") return "Confirmado";
            if (lang == "Deutsch") return "BestÃ¤tigt";
            if (IsJapaneseLanguageName(lang)) return "Ã§Â¢ÂºÃ¨ÂªÂ\u008DÃ¦Â¸Ë†Ã£Â\u0081Â¿";
            return "Confirmed";
        }
    }
}
