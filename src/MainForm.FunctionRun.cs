/*
 * Runs one function plan (actuator, cycle or programming/coding) either as a simulation or against
 * the live backend, then reports the outcome in the status bar, the function row, the log and a
 * result dialog. RunSafeFunctionPlan is the entry point. In simulation it builds a text record
 * with BuildSimulationFunctionRecord and writes capture lines with AppendSimulationCapture, then
 * either finishes, hands the click to the bridge tagging methods, or shows
 * ShowProcedureExecutionResultPopup. In live mode it serializes a backend request, sends it
 * through the KWP71 or the general backend entry point, and maps the JSON reply flags to a status
 * text and color. The Text* methods pick UI strings by comparing SelectedUiLanguage with fixed
 * language names and fall back to English.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Prompts always run before any backend call, so a cancelled prompt returns with nothing
        /// sent and no status change. Any exception inside the try, including the rethrow from the
        /// continuous finalize, ends in the catch at the bottom, so nothing propagates to the
        /// caller.
        /// </summary>
        private void RunSafeFunctionPlan(SafeFunctionPlan plan, DataGridViewRow row)
        {
            // The catch handler reads plan.Cycle and plan.Name, so this guard keeps every later
            // path on a non-null plan.
            if (plan == null)
            {
                return;
            }

            try
            {
                // Every path in this branch returns, so simulation never reaches the Backend.Run*
                // calls below.
                if (IsSimulationMode())
                {
                    EnsureSimulationBridgeCaptureArmed();
                    string simulationRecord = BuildSimulationFunctionRecord(plan);
                    // The record is multi-line; newlines become " | " so the whole record fits on
                    // one log line.
                    AppendLog("Simulation function: " + (plan.Name ?? string.Empty) + " / " + simulationRecord.Replace(Environment.NewLine, " | "));
                    AppendProcedureSteps(plan);
                    // A false result ends the run here, before any capture, trace or status update
                    // is written.
                    if (!ShowProcedureStepPrompts(plan, row))
                    {
                        return;
                    }
                    AppendSimulationCapture(plan, simulationRecord);
                    // Cycle is tested before ProgrammingCodingProcedure, so a plan with both flags
                    // set is traced as "Cycles Run".
                    AppendCommandExecutionTrace(plan.Cycle ? "Cycles Run" : (plan.ProgrammingCodingProcedure ? "Command" : "Actuator Run"), BuildPlanTxPreview(plan), "SIMULATION ACCEPTED", true);
                    // Continuous-command plans stop here, before the bridge check, so a running
                    // bridge is not tagged for them.
                    if (plan.ContinuousCommandLoopHandled)
                    {
                        SetStatus(TextSimulationCommandSelectedShort());
                        RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextSimulationCommandSelectedShort(), Color.DodgerBlue);
                        UpdateFunctionRowStatus(row, TextSimulationCommandSelectedShort(), Color.DodgerBlue);
                        ShowProcedureExecutionResultPopup(plan, true);
                        return;
                    }
                    // With the bridge running, the click is only tagged; no status text, info row
                    // or popup is set on this path.
                    if (IsWsdc32BridgeRunning())
                    {
                        if (_wsdc32SimulateMode)
                        {
                            TagWsdc32SimulateFunctionSelection(plan, row);
                        }
                        else
                        {
                            TagWsdc32BridgeFunctionSelection(plan, row);
                        }
                        return;
                    }
                    SetStatus("Simulation completed. Communication log is available in the session log view.");
                    RecordFunctionVisualStatus(plan.Cycle, plan.Name, CommunicationModeSimulation, Color.DodgerBlue);
                    UpdateFunctionRowStatus(row, CommunicationModeSimulation, Color.DodgerBlue);
                    // The time stamp uses the 24-hour HH:mm:ss format, e.g. "14:05:09  SIMULATION
                    // / <type> / <name>".
                    AddInfoRow("last_action", DateTime.Now.ToString("HH:mm:ss") + "  SIMULATION / " + TextFunctionTypeTitle(plan) + " / " + plan.Name);
                    ShowProcedureExecutionResultPopup(plan, true);
                    return;
                }

                // This check only adds a log line; the run continues either way. The same check is
                // evaluated again for the request flag in the continuous finalize.
                if (!HasVerifiedTxRxFrameForBackendForward(plan))
                {
                    AppendLog("Live communication fallback check will run for " + TextFunctionTypeTitle(plan) + " / " + (plan.Name ?? string.Empty));
                }

                // In live mode the steps and prompts also come before anything is sent, matching
                // the simulation order above.
                AppendProcedureSteps(plan);
                if (!ShowProcedureStepPrompts(plan, row))
                {
                    return;
                }

                // Continuous-command plans never take the normal run below; at most one finalize
                // request is sent here.
                if (plan.ContinuousCommandLoopHandled)
                {
                    // The finalize is sent only when nothing was recorded as sent before. Example:
                    // if ContinuousCommandTxCount is already 3, no request is made and only the
                    // status is updated.
                    if (!plan.ContinuousCommandTxSent && plan.ContinuousCommandTxCount == 0)
                    {
                        try
                        {
                            Dictionary<string, object> request = BuildSafeFunctionBackendRequest(plan);
                            request["continuousCommandFinalize"] = true;
                            // With no operator final result, the backend receives the literal
                            // selection "FINALIZE".
                            request["procedureCommandSelection"] = string.IsNullOrWhiteSpace(plan.OperatorFinalResult) ? "FINALIZE" : plan.OperatorFinalResult;
                            // True when no verified TX/RX frame exists for this plan.
                            request["backendForwardFallbackProbe"] = !HasVerifiedTxRxFrameForBackendForward(plan);
                            request["backendForwardRelease"] = "BUILD322_TXRX_COMPLETE_RELEASE_NO_FAKE";
                            AppendLog("Continuous command final execute: " + TextFunctionTypeTitle(plan) + " / " + (plan.Name ?? string.Empty));
                            // Same dispatch as the normal run: KWP71 plans go to RunActuatorKwp71,
                            // all others to RunSafeFunction, each with the serialized request.
                            string finalOut = plan.IsKwp71Command ? Backend.RunActuatorKwp71(_json.Serialize(request)) : Backend.RunSafeFunction(_json.Serialize(request));
                            AppendLog("Continuous command final result: " + finalOut);
                            AppendCommandExecutionTraceFromBackend(plan, finalOut);
                            // The flag is overwritten from the reply, and the count only grows
                            // when commandSent is true. A reply without it leaves both at their
                            // initial values, so a later call sends the finalize again.
                            plan.ContinuousCommandTxSent = JsonBool(finalOut, "commandSent");
                            if (plan.ContinuousCommandTxSent)
                            {
                                plan.ContinuousCommandTxCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            AppendLog("Continuous command final exception: " + ex.Message);
                            // The rethrow is caught by the outer handler, which logs the message a
                            // second time and marks the row as failed.
                            throw;
                        }
                    }
                    // This status is set for every continuous-command plan whose final execute did
                    // not throw, whether or not the final execute ran in this call.
                    SetStatus(TextCommandSentShort());
                    RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextCommandSentShort(), Color.ForestGreen);
                    UpdateFunctionRowStatus(row, TextCommandSentShort(), Color.ForestGreen);
                    // The mode is read again rather than passed as a constant, so the popup
                    // wording follows the current mode.
                    ShowProcedureExecutionResultPopup(plan, IsSimulationMode());
                    return;
                }

                // The orange running state is replaced by the result status further down, or by
                // the failure status in the catch handler.
                StartActionBlink(TextRunningSafeFunction(plan));
                UpdateFunctionRowStatus(row, TextRunningShort(), Color.DarkOrange);
                SetStatus(TextRunningSafeFunction(plan));
                Dictionary<string, object> runRequest = BuildSafeFunctionBackendRequest(plan);
                AppendLog("Live vehicle communication execute: " + TextFunctionTypeTitle(plan) + " / " + (plan.Name ?? string.Empty));
                string outText = plan.IsKwp71Command ? Backend.RunActuatorKwp71(_json.Serialize(runRequest)) : Backend.RunSafeFunction(_json.Serialize(runRequest));
                // Here ProgrammingCodingProcedure is tested before Cycle, the reverse of the trace
                // label order in the simulation branch.
                AppendLog((plan.ProgrammingCodingProcedure ? "Programming/Coding result: " : (plan.Cycle ? "Cycle result: " : "Actuator result: ")) + outText);
                AppendCommandExecutionTraceFromBackend(plan, outText);
                bool ok = JsonOk(outText);
                bool messageCommandSent = JsonBool(outText, "commandSent");
                bool noTx = JsonBool(outText, "noTx");
                bool ecuResponseSeen = JsonBool(outText, "ecuResponseSeen");
                string message = JsonString(outText, "message");
                // When the reply has no message, a generic completed or failed text is chosen from
                // the ok flag alone.
                if (string.IsNullOrWhiteSpace(message))
                {
                    message = ok ? TextSafeFunctionCompleted() : TextSafeFunctionFailed();
                }
                string safeMessage = TranslateBackendMessage(message);
                string visualStatus;
                Color visualColor;
                // commandSent is tested before noTx, so a reply with ok, commandSent and noTx all
                // true shows as sent. Example: {ok:true, commandSent:false, noTx:true} gives the
                // preflight text in dark goldenrod. Any reply without ok is failed, whatever the
                // other flags are.
                if (ok && messageCommandSent)
                {
                    visualStatus = ecuResponseSeen ? TextEcuResponseSeenShort() : TextCommandSentShort();
                    visualColor = Color.ForestGreen;
                }
                else if (ok && noTx)
                {
                    visualStatus = TextPreflightOkShort();
                    visualColor = Color.DarkGoldenrod;
                }
                else if (ok)
                {
                    visualStatus = TextSafeFunctionCompletedShort();
                    visualColor = Color.ForestGreen;
                }
                else
                {
                    visualStatus = TextSafeFunctionFailedShort();
                    visualColor = Color.Firebrick;
                }
                // The status bar shows the translated backend message, while the row and visual
                // record get the short status chosen above.
                SetStatus(safeMessage);
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, visualStatus, visualColor);
                UpdateFunctionRowStatus(row, visualStatus, visualColor);
                AddInfoRow("last_action", DateTime.Now.ToString("HH:mm:ss") + "  " + TextFunctionTypeTitle(plan) + " / " + plan.Name + " / " + visualStatus);
                // A false result overrides the status set just above with the cancelled text in
                // gray and skips the result dialog.
                bool keepRunView = ShowTranslatedEcuPromptFromBackendResult(outText, plan);
                if (!keepRunView)
                {
                    SetStatus(TextEcuPromptCancelled());
                    RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionCancelledShort(), Color.DimGray);
                    UpdateFunctionRowStatus(row, TextFunctionCancelledShort(), Color.DimGray);
                    AppendLog((plan.ProgrammingCodingProcedure ? "Programming/Coding operator prompt cancelled: " : (plan.Cycle ? "Cycle operator prompt cancelled: " : "Actuator operator prompt cancelled: ")) + (plan.Name ?? string.Empty));
                }
                if (!keepRunView)
                {
                    return;
                }
                // The result dialog is reached only when the operator kept the run view; it
                // receives the three reply flags read above.
                ShowGuidedResultDialog(TextFunctionTypeTitle(plan), BuildSafeFunctionResultMessage(plan, safeMessage, messageCommandSent, noTx, ecuResponseSeen));
            }
            catch (Exception ex)
            {
                // Any failure, whether from request building, the backend call or JSON parsing,
                // ends in the same failed status in red; only the exception message is logged.
                SetStatus(TextSafeFunctionFailed());
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextSafeFunctionFailedShort(), Color.Firebrick);
                UpdateFunctionRowStatus(row, TextSafeFunctionFailedShort(), Color.Firebrick);
                AppendLog("Function execution exception: " + ex.Message);
            }
        }

        /// <summary>
        /// The dialog shows the action and name, the mode intro and the result line, with blank
        /// lines between them. Possible results and operator answers go only to the log, not into
        /// the dialog.
        /// </summary>
        private void ShowProcedureExecutionResultPopup(SafeFunctionPlan plan, bool simulation)
        {
            if (plan == null)
            {
                return;
            }

            string title = TextFunctionTypeTitle(plan);
            List<string> lines = new List<string>();
            lines.Add(TextFunctionActionTitle(plan) + ": " + (plan.Name ?? string.Empty));
            lines.Add(string.Empty);

            lines.Add(simulation ? TextSimulationProcedureCompletedIntro() : TextRealProcedureCompletedIntro());
            lines.Add(string.Empty);

            // The result text is chosen by BuildProcedureDisplayResult's order of precedence; see
            // that method.
            string displayResult = BuildProcedureDisplayResult(plan, simulation);
            lines.Add(TextProcedureResultLabel() + " " + displayResult);

            if (plan.ProcedurePossibleResults != null && plan.ProcedurePossibleResults.Count > 0)
            {
                // These lists are logged here but never shown in the dialog text built below.
                AppendLog("Procedure possible ECU results: " + string.Join(" / ", plan.ProcedurePossibleResults.ToArray()));
            }
            if (plan.ProcedureAnswers != null && plan.ProcedureAnswers.Count > 0)
            {
                AppendLog("Procedure selected/entered answers: " + string.Join(" / ", plan.ProcedureAnswers.ToArray()));
            }

            ShowGuidedResultDialog(title, string.Join(Environment.NewLine, lines.ToArray()));
        }

        /// <summary>
        /// Order of precedence: operator final result, then continuous-loop relay wording, then
        /// relay wording for names containing "relay" or "compressor", then the not-verified
        /// simulation text, then the first possible result made readable, and finally the generic
        /// completed text.
        /// </summary>
        private string BuildProcedureDisplayResult(SafeFunctionPlan plan, bool simulation)
        {
            // A null plan gives Normalize an empty string, so the name checks below run without
            // dereferencing the plan.
            string functionName = Normalize(plan == null ? string.Empty : plan.Name);
            // The operator's answer wins even in simulation and is returned without translation.
            if (plan != null && !string.IsNullOrWhiteSpace(plan.OperatorFinalResult))
            {
                return plan.OperatorFinalResult;
            }
            if (plan != null && plan.ContinuousCommandLoopHandled)
            {
                return simulation ? TextRelayCommandSimulationResult() : TextRelayCommandRealResult();
            }
            if (functionName.Contains("relay") || functionName.Contains("compressor"))
            {
                return simulation ? TextRelayCommandSimulationResult() : TextRelayCommandRealResult();
            }

            // Simulation never shows a possible result from the plan; it stops here with the
            // not-verified text.
            if (simulation)
            {
                return TextSimulationResultNotVerified();
            }

            // Simulation has already returned above, so the simulation argument here is always
            // false.
            string chosenResult = ChooseProcedureResult(plan, simulation);
            if (!string.IsNullOrWhiteSpace(chosenResult))
            {
                return TranslateProcedureResultText(chosenResult);
            }

            return TextSafeFunctionCompletedShort();
        }

        /// <summary>
        /// Returns the first entry of ProcedurePossibleResults; simulation, a null plan, a null
        /// list or an empty list all give an empty string.
        /// </summary>
        private string ChooseProcedureResult(SafeFunctionPlan plan, bool simulation)
        {
            if (simulation)
            {
                return string.Empty;
            }
            if (plan == null || plan.ProcedurePossibleResults == null || plan.ProcedurePossibleResults.Count == 0)
            {
                return string.Empty;
            }
            return plan.ProcedurePossibleResults[0];
        }

        /// <summary>
        /// Translates the cleaned text, then applies keyword mapping. If both give only whitespace,
        /// the cleaned raw text is returned.
        /// </summary>
        private string TranslateProcedureResultText(string raw)
        {
            string translated = TranslateEcuPromptText(CleanText(raw));
            // The keyword mapping tests the original text, not the translation, so a match does
            // not depend on what the translation produced.
            translated = MakeProcedureResultBeginnerFriendly(translated, raw);
            if (string.IsNullOrWhiteSpace(translated))
            {
                translated = CleanText(raw);
            }
            return translated;
        }

        /// <summary>
        /// Returns fixed English phrases for known keywords, whatever the UI language. The shift
        /// tests come first, because "shift test positive" also contains "test positive" and would
        /// otherwise get the generic text. Example: an original that still reads "Shift Test
        /// Positive" after cleaning returns "SHIFT test result: Positive / Passed".
        /// </summary>
        private string MakeProcedureResultBeginnerFriendly(string translated, string original)
        {
            string friendly = CleanText(translated).Trim();
            string originalText = CleanText(original).Trim();
            string lower = originalText.ToLowerInvariant();
            // With an empty translation, the cleaned original is used when no keyword matches.
            if (string.IsNullOrWhiteSpace(friendly))
            {
                friendly = originalText;
            }
            if (lower.Contains("shift test positive")) return "SHIFT test result: Positive / Passed";
            if (lower.Contains("shift test negative")) return "SHIFT test result: Negative / Failed";
            if (lower.Contains("positive result") || lower.Contains("test positive")) return "Test result: Positive / Passed";
            if (lower.Contains("negative result") || lower.Contains("test negative")) return "Test result: Negative / Failed";
            if (lower.Contains("result ok")) return "Result: OK / Passed";
            if (lower.Contains("result nok")) return "Result: NOK / Failed";
            if (lower.Contains("no errors")) return "Result: No errors detected";
            // "configurated" matches on its own, without "ecu configured".
            if (lower.Contains("ecu configured") || lower.Contains("configurated")) return "Result: ECU configured";
            return friendly;
        }

        /// <summary>
        /// The language names are compared exactly as SelectedUiLanguage returns them. Changing the
        /// spelling of a key here breaks the match, and the English text is used instead.
        /// </summary>
        private string TextProcedurePossibleResultsIntro()
        {
            // Japanese is detected with IsJapaneseLanguageName rather than an exact comparison,
            // and is only tested after the five exact names.
            string eLang = SelectedUiLanguage();
            if (eLang == "Dansk") return "Mulige resultater fra den e test:";
            if (eLang == "Italiano") return "Risultati possibili dal test e:";
            if (eLang == "Français") return "RÃ©sultats possibles du test d'origine :";
            if (eLang == "Español") return "Resultados posibles de la prueba :";
            if (eLang == "Deutsch") return "MÃ¶gliche Ergebnisse des tests:";
            if (IsJapaneseLanguageName(eLang)) return "Ã£Æ’â€\u00A0Ã£â€šÂ¹Ã£Æ’Ë†Ã£Â\u0081Â§Ã¨â‚¬Æ’Ã£Â\u0081Ë†Ã£â€šâ€°Ã£â€šÅ’Ã£â€šâ€¹Ã§ÂµÂ\u0090Ã¦Å¾Å“:";
            return "Possible results from the  test:";
        }

        /// <summary>
        /// Used by BuildProcedureDisplayResult in simulation for continuous-loop plans and for
        /// relay or compressor names.
        /// </summary>
        private string TextRelayCommandSimulationResult()
        {
            string eLang = SelectedUiLanguage();
            if (eLang == "Dansk") return "RelÃ¦kommando simuleret";
            if (eLang == "Italiano") return "Comando relÃ¨ simulato";
            if (eLang == "Français") return "Commande relais simulÃ©e";
            if (eLang == "Español") return "Comando de relÃ© simulado";
            if (eLang == "Deutsch") return "Relaisbefehl simuliert";
            if (IsJapaneseLanguageName(eLang)) return "Ã£Æ’ÂªÃ£Æ’Â¬Ã£Æ’Â¼Ã£â€šÂ³Ã£Æ’Å¾Ã£Æ’Â³Ã£Æ’â€°Ã£â€šâ€™Ã£â€šÂ·Ã£Æ’Å¸Ã£Æ’Â¥Ã£Æ’Â¬Ã£Æ’Â¼Ã£Æ’Ë†";
            return "Relay command simulated";
        }

        /// <summary>
        /// The live-mode counterpart of TextRelayCommandSimulationResult, chosen under the same
        /// conditions.
        /// </summary>
        private string TextRelayCommandRealResult()
        {
            string eLang = SelectedUiLanguage();
            if (eLang == "Dansk") return "RelÃ¦kommando sendt/forwarded";
            if (eLang == "Italiano") return "Comando relÃ¨ inviato/inoltrato";
            if (eLang == "Français") return "Commande relais envoyÃ©e/transfÃ©rÃ©e";
            if (eLang == "Español") return "Comando de relÃ© enviado/reenviado";
            if (eLang == "Deutsch") return "Relaisbefehl gesendet/weitergeleitet";
            if (IsJapaneseLanguageName(eLang)) return "Ã£Æ’ÂªÃ£Æ’Â¬Ã£Æ’Â¼Ã£â€šÂ³Ã£Æ’Å¾Ã£Æ’Â³Ã£Æ’â€°Ã©â‚¬Â\u0081Ã¤Â¿Â¡/Ã¨Â»Â¢Ã©â‚¬Â\u0081";
            return "Relay command sent/forwarded";
        }

        /// <summary>
        /// Shown as the simulation result when there is no operator answer and the plan is neither
        /// continuous nor named for a relay or compressor.
        /// </summary>
        private string TextSimulationResultNotVerified()
        {
            string eLang = SelectedUiLanguage();
            if (eLang == "Dansk") return "Simulation fuldfÃ¸rt - ECU-resultatet er ikke verificeret i simulation.";
            if (eLang == "Italiano") return "Simulazione completata - il risultato ECU non Ã¨ verificato in simulazione.";
            if (eLang == "Français") return "Simulation terminÃ©e - le rÃ©sultat ECU n'est pas vÃ©rifiÃ© en simulation.";
            if (eLang == "Español") return "SimulaciÃƒÂ³n completada - el resultado ECU no estÃƒÂ¡ verificado en simulaciÃƒÂ³n.";
            if (eLang == "Deutsch") return "Simulation abgeschlossen - ECU-Ergebnis wird in der Simulation nicht verifiziert.";
            if (IsJapaneseLanguageName(eLang)) return "Ã£â€šÂ·Ã£Æ’Å¸Ã£Æ’Â¥Ã£Æ’Â¬Ã£Æ’Â¼Ã£â€šÂ·Ã£Æ’Â§Ã£Æ’Â³Ã¥Â®Å’Ã¤Âºâ€\u00A0Ã£â‚¬â€šECUÃ§ÂµÂ\u0090Ã¦Å¾Å“Ã£Â\u0081Â¯Ã£â€šÂ·Ã£Æ’Å¸Ã£Æ’Â¥Ã£Æ’Â¬Ã£Æ’Â¼Ã£â€šÂ·Ã£Æ’Â§Ã£Æ’Â³Ã£Â\u0081Â§Ã£Â\u0081Â¯Ã¦Â¤Å“Ã¨Â¨Â¼Ã£Â\u0081â€¢Ã£â€šÅ’Ã£Â\u0081Â¾Ã£Â\u0081â€ºÃ£â€šâ€œÃ£â‚¬â€š";
            return "Simulation completed. ECU result is not verified in simulation.";
        }

        /// <summary>
        /// Intro line of the result popup when its simulation argument is true.
        /// </summary>
        private string TextSimulationProcedureCompletedIntro()
        {
            string eLang = SelectedUiLanguage();
            if (eLang == "Dansk") return "Simulationen er afsluttet. Dette var kun testflow og ingen real ECU/VCI-trafik blev sendt.";
            if (eLang == "Italiano") return "Simulazione completata. Era solo un flusso di prova; nessun traffico ECU/VCI reale inviato.";
            if (eLang == "Français") return "Simulation terminÃ©e. Il s'agissait uniquement du flux de test; aucun trafic ECU/VCI rÃ©el n'a Ã©tÃ© envoyÃ©.";
            if (eLang == "Español") return "SimulaciÃƒÂ³n completada. Solo fue un flujo de prueba; no se enviÃƒÂ³ trÃƒÂ¡fico ECU/VCI real.";
            if (eLang == "Deutsch") return "Simulation abgeschlossen. Dies war nur ein Testablauf; es wurde kein realer ECU/VCI-Verkehr gesendet.";
            if (IsJapaneseLanguageName(eLang)) return "Ã£â€šÂ·Ã£Æ’Å¸Ã£Æ’Â¥Ã£Æ’Â¬Ã£Æ’Â¼Ã£â€šÂ·Ã£Æ’Â§Ã£Æ’Â³Ã¥Â®Å’Ã¤Âºâ€\u00A0Ã£â‚¬â€šÃ£Â\u0081â€œÃ£â€šÅ’Ã£Â\u0081Â¯Ã£Æ’â€\u00A0Ã£â€šÂ¹Ã£Æ’Ë†Ã£Æ’â€¢Ã£Æ’Â\u00ADÃ£Æ’Â¼Ã£Â\u0081Â®Ã£Â\u0081Â¿Ã£Â\u0081Â§Ã£â‚¬Â\u0081Ã¥Â®Å¸Ã©Å¡â€ºÃ£Â\u0081Â®ECU/VCIÃ©â‚¬Å¡Ã¤Â¿Â¡Ã£Â\u0081Â¯Ã©â‚¬Â\u0081Ã¤Â¿Â¡Ã£Â\u0081â€¢Ã£â€šÅ’Ã£Â\u0081Â¦Ã£Â\u0081â€žÃ£Â\u0081Â¾Ã£Â\u0081â€ºÃ£â€šâ€œÃ£â‚¬â€š";
            return "Simulation completed. This was only a test flow; no real ECU/VCI traffic was sent.";
        }

        /// <summary>
        /// Intro line of the result popup for live runs.
        /// </summary>
        private string TextRealProcedureCompletedIntro()
        {
            string eLang = SelectedUiLanguage();
            if (eLang == "Dansk") return "Proceduren er afsluttet. Resultatet nedenfor er fra den aktuelle kÃ¸rsel.";
            if (eLang == "Italiano") return "Procedura completata. Il risultato sotto proviene dall'esecuzione corrente.";
            if (eLang == "Français") return "ProcÃ©dure terminÃ©e. Le rÃ©sultat ci-dessous provient de l'exÃ©cution en cours.";
            if (eLang == "Español") return "Procedimiento completado. El resultado siguiente pertenece a la ejecuciÃƒÂ³n actual.";
            if (eLang == "Deutsch") return "Prozedur abgeschlossen. Das Ergebnis unten stammt aus dem aktuellen Lauf.";
            if (IsJapaneseLanguageName(eLang)) return "Ã¦â€°â€¹Ã©Â\u00A0â€\u00A0Ã¥Â®Å’Ã¤Âºâ€\u00A0Ã£â‚¬â€šÃ¤Â»Â¥Ã¤Â¸â€¹Ã£Â\u0081Â®Ã§ÂµÂ\u0090Ã¦Å¾Å“Ã£Â\u0081Â¯Ã¤Â»Å\u00A0Ã¥â€ºÅ¾Ã£Â\u0081Â®Ã¥Â®Å¸Ã¨Â¡Å’Ã£Â\u0081Â«Ã£â€šË†Ã£â€šâ€¹Ã£â€šâ€šÃ£Â\u0081Â®Ã£Â\u0081Â§Ã£Â\u0081â„¢Ã£â‚¬â€š";
            return "Procedure completed. The result below is from the current run.";
        }

        /// <summary>
        /// Prefix placed before the display result in the popup, separated by one space.
        /// </summary>
        private string TextProcedureResultLabel()
        {
            string eLang = SelectedUiLanguage();
            if (eLang == "Dansk") return "Resultat:";
            if (eLang == "Italiano") return "Risultato:";
            if (eLang == "Français") return "RÃ©sultat :";
            if (eLang == "Español") return "Resultado:";
            if (eLang == "Deutsch") return "Ergebnis:";
            if (IsJapaneseLanguageName(eLang)) return "Ã§ÂµÂ\u0090Ã¦Å¾Å“:";
            return "Result:";
        }

        /// <summary>
        /// Uses the same language comparison as the other Text* methods, with English as the
        /// fallback.
        /// </summary>
        private string TextProcedureSelectedAnswersIntro()
        {
            string eLang = SelectedUiLanguage();
            if (eLang == "Dansk") return "Brugerens valgte/indtastede svar:";
            if (eLang == "Italiano") return "Risposte selezionate/inserite dall'utente:";
            if (eLang == "Français") return "RÃ©ponses sÃ©lectionnÃ©es/saisies par l'utilisateur :";
            if (eLang == "Español") return "Respuestas seleccionadas/introducidas por el usuario:";
            if (eLang == "Deutsch") return "Vom Benutzer ausgewÃ¤hlte/eingegebene Antworten:";
            if (IsJapaneseLanguageName(eLang)) return "Ã£Æ’Â¦Ã£Æ’Â¼Ã£â€šÂ¶Ã£Æ’Â¼Ã£Â\u0081Å’Ã©Â\u0081Â¸Ã¦Å\u00A0Å¾/Ã¥â€¦Â¥Ã¥Å\u00A0â€ºÃ£Â\u0081â€”Ã£Â\u0081Å¸Ã¥â€ºÅ¾Ã§Â\u00ADâ€\u009D:";
            return "User selected/entered answers:";
        }

        /// <summary>
        /// Every language, including the fallback, returns "OK".
        /// </summary>
        private string TextOperatorOk()
        {
            string eLang = SelectedUiLanguage();
            if (eLang == "Dansk") return "OK";
            if (eLang == "Italiano") return "OK";
            if (eLang == "Français") return "OK";
            if (eLang == "Español") return "OK";
            if (eLang == "Deutsch") return "OK";
            if (IsJapaneseLanguageName(eLang)) return "OK";
            return "OK";
        }

        /// <summary>
        /// Follows the same language order as the other Text* methods: five exact names, then the
        /// Japanese check, then English.
        /// </summary>
        private string TextSimulationProcedureResultIntro()
        {
            string eLang = SelectedUiLanguage();
            if (eLang == "Dansk") return "Simulation procedure/status registreret. Ingen real ECU/VCI trafik blev sendt.";
            if (eLang == "Italiano") return "Procedura/stato di simulazione registrato. Nessun traffico ECU/VCI reale inviato.";
            if (eLang == "Français") return "ProcÃ©dure/Ã©tat de simulation enregistrÃ©. Aucun trafic ECU/VCI rÃ©el envoyÃ©.";
            if (eLang == "Español") return "Procedimiento/estado de simulaciÃƒÂ³n registrado. No se enviÃƒÂ³ trÃƒÂ¡fico ECU/VCI real.";
            if (eLang == "Deutsch") return "Simulationsprozedur/-status erfasst. Kein realer ECU/VCI-Verkehr gesendet.";
            if (IsJapaneseLanguageName(eLang)) return "Ã£â€šÂ·Ã£Æ’Å¸Ã£Æ’Â¥Ã£Æ’Â¬Ã£Æ’Â¼Ã£â€šÂ·Ã£Æ’Â§Ã£Æ’Â³Ã¦â€°â€¹Ã©Â\u00A0â€\u00A0/Ã§Å\u00A0Â¶Ã¦â€¦â€¹Ã£â€šâ€™Ã¨Â¨ËœÃ©Å’Â²Ã£Â\u0081â€”Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â‚¬â€šÃ¥Â®Å¸Ã©Å¡â€ºÃ£Â\u0081Â®ECU/VCIÃ©â‚¬Å¡Ã¤Â¿Â¡Ã£Â\u0081Â¯Ã©â‚¬Â\u0081Ã¤Â¿Â¡Ã£Â\u0081â€¢Ã£â€šÅ’Ã£Â\u0081Â¦Ã£Â\u0081â€žÃ£Â\u0081Â¾Ã£Â\u0081â€ºÃ£â€šâ€œÃ£â‚¬â€š";
            return "Simulation procedure/status recorded. No real ECU/VCI traffic was sent.";
        }

        /// <summary>
        /// The live-run counterpart of TextSimulationProcedureResultIntro, with the same language
        /// order.
        /// </summary>
        private string TextRealProcedureResultIntro()
        {
            string eLang = SelectedUiLanguage();
            if (eLang == "Dansk") return "Procedure/status registreret under real kÃ¸rsel.";
            if (eLang == "Italiano") return "Procedura/stato registrato durante l'esecuzione reale.";
            if (eLang == "Français") return "ProcÃ©dure/Ã©tat enregistrÃ© pendant l'exÃ©cution rÃ©elle.";
            if (eLang == "Español") return "Procedimiento/estado registrado durante la ejecuciÃƒÂ³n real.";
            if (eLang == "Deutsch") return "Prozedur/Status wÃ¤hrend realer AusfÃ¼hrung erfasst.";
            if (IsJapaneseLanguageName(eLang)) return "Ã¥Â®Å¸Ã¨Â¡Å’Ã¤Â¸Â\u00ADÃ£Â\u0081Â«Ã¦â€°â€¹Ã©Â\u00A0â€\u00A0/Ã§Å\u00A0Â¶Ã¦â€¦â€¹Ã£â€šâ€™Ã¨Â¨ËœÃ©Å’Â²Ã£Â\u0081â€”Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â‚¬â€š";
            return "Procedure/status recorded during real execution.";
        }

        /// <summary>
        /// The plan is not null-checked here; the caller has already returned on null. The banner
        /// and closing lines have three variants: bridge in simulate mode, bridge forwarding, or no
        /// bridge.
        /// </summary>
        private string BuildSimulationFunctionRecord(SafeFunctionPlan plan)
        {
            List<string> lines = new List<string>();
            // Read once and used for the banner, the status line and the closing section, so all
            // three describe the same bridge state.
            bool bridgeRunning = IsWsdc32BridgeRunning();
            string banner = bridgeRunning
                ? (_wsdc32SimulateMode
                    ? "SIMULATION MODE - SYNTHETIC COMMUNICATION, NOT REAL DATA"
                    : "SDX COMMUNICATION HOST ARMED - FORWARDED SOURCE")
                : "SIMULATION MODE - NO REAL VCI TX";
            lines.Add(banner);
            lines.Add(string.Empty);
            lines.Add(TextFunctionActionTitle(plan) + ": " + (plan.Name ?? string.Empty));
            // Without a bridge the status is the simulation mode name; with a bridge it is the
            // armed status, in both bridge modes.
            lines.Add("Status: " + (!bridgeRunning ? CommunicationModeSimulation : Wsdc32ArmedStatusShort()));
            if (!string.IsNullOrWhiteSpace(plan.StartHex))
            {
                lines.Add("Static TX candidate held for review: " + plan.StartHex);
            }
            // Any one of the three conditions adds the line; missing type, payload or trailer
            // values appear as empty text after the "=" sign.
            if (plan.IsKwp71Command || !string.IsNullOrWhiteSpace(plan.CommandType) || !string.IsNullOrWhiteSpace(plan.PayloadHex))
            {
                lines.Add("KWP71 command data held for review: type=" + (plan.CommandType ?? string.Empty) + " payload=" + (plan.PayloadHex ?? string.Empty) + " trailer=" + (plan.TrailerHex ?? string.Empty));
            }
            lines.Add(string.Empty);
            if (bridgeRunning && _wsdc32SimulateMode)
            {
                lines.Add("No real tool, ECU, or J2534 device is involved. The host generated synthetic communication for this click and logged it only to *_SIMULATE capture files -- it can never be used as promotion evidence.");
                lines.Add("Bridge state: " + Wsdc32BridgeModeText() + " (SIMULATE)");
            }
            else if (bridgeRunning)
            {
                lines.Add(TextWsdc32ForwardArmedLong());
                lines.Add("Bridge state: " + Wsdc32BridgeModeText());
                // With the forwarding bridge, this line reports J2534 forwarding as enabled only
                // when HasRealJ2534SelectedForBridge is true.
                lines.Add(!HasRealJ2534SelectedForBridge() ? "J2534 forwarding: not active while SIMULATION is selected; forwarded log is active only." : "J2534 forwarding: enabled through selected VCI DLL.");
            }
            else
            {
                lines.Add("Simulation mode only. Real VCI communication is used only with live vehicle communication.");
            }
            // Joined with Environment.NewLine, which the caller replaces with " | " for its single
            // log line.
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Writes the capture as separate log lines bracketed by CAPTURE SIMULATION START and END.
        /// It follows the same three-way bridge split as BuildSimulationFunctionRecord, but checks
        /// the bridge state again.
        /// </summary>
        private void AppendSimulationCapture(SafeFunctionPlan plan, string simulationRecord)
        {
            if (plan == null)
            {
                return;
            }
            bool bridgeRunning = IsWsdc32BridgeRunning();
            AppendLog("CAPTURE SIMULATION START");
            // A null current vehicle or ECU is logged as an empty value rather than skipping the
            // line.
            AppendLog("CAPTURE VEHICLE=" + (_currentVehicle == null ? string.Empty : _currentVehicle.name) + " ECU=" + (_currentCatalogEcu == null ? string.Empty : DisplayEcuName(_currentCatalogEcu)));
            // Programming/coding is tested before cycle, matching the live result log order.
            AppendLog("CAPTURE FUNCTION_TYPE=" + (plan.ProgrammingCodingProcedure ? "programming/coding" : (plan.Cycle ? "cycle" : "actuator")) + " NAME=" + (plan.Name ?? string.Empty));
            AppendCaptureProcedureSteps(plan);
            if (!string.IsNullOrWhiteSpace(plan.StartHex))
            {
                AppendLog("CAPTURE UI_TX_CANDIDATE_HELD=" + plan.StartHex);
            }
            if (plan.IsKwp71Command || !string.IsNullOrWhiteSpace(plan.CommandType) || !string.IsNullOrWhiteSpace(plan.PayloadHex))
            {
                AppendLog("CAPTURE UI_KWP71_CANDIDATE_HELD type=" + (plan.CommandType ?? string.Empty) + " payload=" + (plan.PayloadHex ?? string.Empty) + " trailer=" + (plan.TrailerHex ?? string.Empty));
            }
            AppendLog("CAPTURE BACKEND_BRIDGE_STATE=" + Wsdc32BridgeModeText());
            if (bridgeRunning && _wsdc32SimulateMode)
            {
                AppendLog("CAPTURE SYNTHETIC=1 SOURCE=Bridge simulate mode (no real Backend, no real ECU, no J2534)");
                AppendLog("CAPTURE UI_CLICK_TAG_ONLY=1");
                AppendLog("CAPTURE J2534_FORWARDING=0 REASON=SIMULATE mode never forwards to J2534");
            }
            else if (bridgeRunning)
            {
                AppendLog("CAPTURE BACKEND_FORWARD_ARMED=1 SOURCE=Backend pipe traffic");
                AppendLog("CAPTURE UI_CLICK_TAG_ONLY=1");
                AppendLog(!HasRealJ2534SelectedForBridge() ? "CAPTURE J2534_FORWARDING=0 REASON=SIMULATION selected / forwarded log only" : "CAPTURE J2534_FORWARDING=1");
            }
            else
            {
                // Without the bridge, only this single UI-only line is written between the START
                // and END markers.
                AppendLog("SIMULATION UI_ONLY=1 REASON=SDx communication host is not running");
            }
            AppendLog("CAPTURE SIMULATION END");
        }
    }
}
