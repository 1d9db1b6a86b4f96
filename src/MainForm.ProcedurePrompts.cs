/*
 * Classifies the prompts of a guided ECU procedure, walks the operator through them one dialog at
 * a time, and sends the selected commands to the backend. ShowProcedureStepPrompts is the driver.
 * For each prompt it first applies function-specific overrides, then recomputes kind, action and
 * method with the normalizers, then applies the overrides again before choosing a dialog.
 * Relay-like outputs are turned into a two-choice command loop, and each send goes through
 * ExecuteContinuousCommandSelection. Answers, possible results and send counters are written back
 * onto the SafeFunctionPlan, which later code reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Checks run in a fixed order and the first match wins, so the order decides the result.
        /// Internal checks, single ECU commands and outcome texts are classified before the choice
        /// list is looked at. Any prompt with choices becomes "configuration" or "answer" before
        /// the instruction and keyword tests can run. For example, "Calibration" with choices
        /// ["Yes","No"] gives "answer", because "calibration" is not in the keyword list used for
        /// choice prompts.
        /// </summary>
        private static string NormalizeProcedurePromptKind(string text, string rawKind, List<string> choices)
        {
            // The text is trimmed, stripped of surrounding quotes and lowercased, so every keyword
            // test below compares against lowercase words.
            string lower = CleanText(text).Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            string raw = CleanText(rawKind).Trim().ToLowerInvariant();

            // The raw kind is only consulted near the end, so a stored kind never overrides a
            // match from the text tests.
            if (IsInternalTesterCheckName(lower))
                return "system";
            if (LooksLikeSingleEcuCommandPrompt(lower))
                return "instruction";
            if (LooksLikeProcedureOutcomeText(lower))
                return "status";
            // A non-empty choice list forces a selectable kind here, even when the text reads like
            // an operator instruction, because this test comes before
            // LooksLikeOperatorInstructionText.
            if (choices != null && choices.Count > 0)
            {
                if (lower.Contains("configuration") || lower.Contains("configure") || lower.Contains("setting")
                    || lower.Contains("market") || lower.Contains("coding") || lower.Contains("configurazione")
                    || lower.Contains("konfiguration")) return "configuration";
                return "answer";
            }
            // Reached only when there are no choices.
            if (LooksLikeOperatorInstructionText(lower))
                return "instruction";
            // A free-text prompt becomes "configuration" only for the four words tested here; any
            // other free-text prompt is an "answer".
            if (LooksLikeRealFreeTextAnswerPrompt(lower))
                return (lower.Contains("configuration") || lower.Contains("configure") || lower.Contains("setting") || lower.Contains("coding")) ? "configuration" : "answer";
            // This keyword list is broader than the one used for choice prompts. For example,
            // "Throttle adaptation" with no choices becomes "configuration" if the earlier helpers
            // do not match it.
            if (lower.Contains("configuration") || lower.Contains("configure") || lower.Contains("setting")
                || lower.Contains("market") || lower.Contains("coding") || lower.Contains("calibration")
                || lower.Contains("adaptation") || lower.Contains("learning") || lower.Contains("qualification")
                || lower.Contains("memorization") || lower.Contains("customization") || lower.Contains("configurazione")
                || lower.Contains("konfiguration")) return "configuration";
            // Suffix tests need a leading space, so "Pedal pressed" matches " pressed" but the
            // single word "pressed" does not. "Fan relay on" ends with " on" and becomes "status"
            // when nothing earlier matched.
            if (lower.Contains("status") || lower.Contains("result") || lower.Contains("level") || lower.EndsWith(" ok")
                || lower.EndsWith(" ko") || lower.EndsWith(" on") || lower.EndsWith(" off") || lower.EndsWith(" pressed")
                || lower.EndsWith(" released") || lower.Contains("not centered") || lower.Contains("centered")) return "status";
            if (raw == "answer" && LooksLikeRealFreeTextAnswerPrompt(lower))
                return "answer";
            // The stored kind is the fallback only when no text rule applied; anything left
            // unmatched becomes "instruction".
            if (raw == "configuration") return "configuration";
            if (raw == "status" || raw == "choice") return "status";
            return "instruction";
        }
        /// <summary>
        /// Runs the same rules with an empty raw kind, so only the text and the choices decide.
        /// </summary>
        private static string ClassifyProcedurePromptKind(string text, List<string> choices)
        {
            return NormalizeProcedurePromptKind(text, string.Empty, choices);
        }

        /// <summary>
        /// Maps a kind to a method name. The kind is lowercased but not trimmed, so " answer" falls
        /// through to "operator-instruction". Configuration and answer split on whether there are
        /// any choices; for example, "answer" with two choices gives "operator-choice".
        /// </summary>
        private static string ProcedurePromptMethod(string kind, List<string> choices)
        {
            string k = (kind ?? string.Empty).ToLowerInvariant();
            if (k == "configuration")
                return (choices == null || choices.Count == 0) ? "configuration-entry" : "configuration-selection";
            if (k == "answer")
                return (choices == null || choices.Count == 0) ? "operator-answer" : "operator-choice";
            // "choice" is treated as a status display, not as a selection.
            if (k == "status" || k == "choice")
                return "status-result";
            if (k == "system")
                return "system-check";
            return "operator-instruction";
        }

        /// <summary>
        /// Mirrors ProcedurePromptMethod with action names. The result depends only on the kind and
        /// on whether choices exist.
        /// </summary>
        private static string NormalizeProcedurePromptAction(string kind, List<string> choices, string text, string rawAction)
        {
            string k = (kind ?? string.Empty).ToLowerInvariant();
            if (k == "configuration")
                return (choices == null || choices.Count == 0) ? "enter-configuration-value" : "select-configuration";
            if (k == "answer")
                return (choices == null || choices.Count == 0) ? "enter-answer" : "select-answer";
            if (k == "status" || k == "choice")
                return "display-status-result";
            if (k == "system")
                return "display-system-check";
            return "confirm-step";
        }

        /// <summary>
        /// Shorthand that passes empty text and an empty raw action.
        /// </summary>
        private static string ProcedurePromptAction(string kind, List<string> choices)
        {
            return NormalizeProcedurePromptAction(kind, choices, string.Empty, string.Empty);
        }

        /// <summary>
        /// Decides whether a prompt with no choices gets a text-entry box. A prompt with choices
        /// never gets one, and neither does a single ECU command or an instruction-like text.
        /// </summary>
        private static bool ProcedurePromptNeedsFreeTextAnswer(string text, string kind, string action, List<string> choices)
        {
            // A choice list always wins over free-text entry.
            if (choices != null && choices.Count > 0) return false;
            if (LooksLikeSingleEcuCommandPrompt(text)) return false;
            if (LooksLikeOperatorInstructionText(text)) return false;
            string k = (kind ?? string.Empty).ToLowerInvariant();
            string a = (action ?? string.Empty).ToLowerInvariant();
            // These kinds only display or confirm, so they never ask for typed input.
            if (k == "system" || k == "status" || k == "instruction") return false;
            if (k == "configuration") return true;
            // An "answer" needs free text only if its wording looks like a real question or its
            // action asks for entry. The action check uses Contains on the lowercased action.
            if (k == "answer") return LooksLikeRealFreeTextAnswerPrompt(text) || a.Contains("enter-answer");
            return false;
        }

        /// <summary>
        /// Builds a space-separated metadata line such as "method=operator-choice
        /// action=select-answer". Blank fields are omitted, and a null prompt or all-blank fields
        /// give an empty string.
        /// </summary>
        private static string ProcedurePromptMethodLine(ProcedurePromptDef prompt)
        {
            if (prompt == null) return string.Empty;
            string method = CleanText(prompt.method).Trim();
            string action = CleanText(prompt.action).Trim();
            string section = CleanText(prompt.section).Trim();
            List<string> meta = new List<string>();
            if (!string.IsNullOrWhiteSpace(method)) meta.Add("method=" + method);
            if (!string.IsNullOrWhiteSpace(action)) meta.Add("action=" + action);
            if (!string.IsNullOrWhiteSpace(section)) meta.Add("section=" + section);
            return meta.Count == 0 ? string.Empty : string.Join(" ", meta.ToArray());
        }

        /// <summary>
        /// True when the plan has prompts or raw steps; either list is enough.
        /// </summary>
        private static bool HasProcedureSteps(SafeFunctionPlan plan)
        {
            return plan != null && ((plan.ProcedurePrompts != null && plan.ProcedurePrompts.Count > 0) || (plan.ProcedureSteps != null && plan.ProcedureSteps.Count > 0));
        }


        /// <summary>
        /// When the plan has prompts, the same list instance is returned, so changes made to its
        /// prompts stay on the plan. Otherwise the prompts are built from ProcedureSteps through
        /// CleanProcedurePromptList.
        /// </summary>
        private static List<ProcedurePromptDef> ProcedurePromptsForPlan(SafeFunctionPlan plan)
        {
            if (plan == null) return new List<ProcedurePromptDef>();
            // Prepared prompts take priority over raw steps.
            if (plan.ProcedurePrompts != null && plan.ProcedurePrompts.Count > 0) return plan.ProcedurePrompts;
            return CleanProcedurePromptList(null, plan.ProcedureSteps);
        }

        /// <summary>
        /// Writes the whole procedure to the log between START and END markers, without showing any
        /// dialog.
        /// </summary>
        private void AppendProcedureSteps(SafeFunctionPlan plan)
        {
            if (!HasProcedureSteps(plan)) return;
            List<ProcedurePromptDef> prompts = ProcedurePromptsForPlan(plan);
            AppendLog("Guided procedure text START: " + (plan.Name ?? string.Empty));
            for (int i = 0; i < prompts.Count; i++)
            {
                ProcedurePromptDef p = prompts[i];
                // Choices are shown as " choices=[A / B]" and the suffix is omitted when the list
                // is null or empty. The step counter is 1-based, as in "Procedure step 2/5".
                string choices = (p.choices == null || p.choices.Count == 0) ? string.Empty : " choices=[" + string.Join(" / ", p.choices.ToArray()) + "]";
                AppendLog("Procedure step " + (i + 1) + "/" + prompts.Count + ": " + (p.text ?? string.Empty) + choices);
            }
            AppendLog("Guided procedure text END: " + (plan.Name ?? string.Empty));
        }

        /// <summary>
        /// A relay-like function is any name that LooksLikeContinuousOutputFunctionName accepts.
        /// </summary>
        private static bool IsRelayLikeFunctionName(string name)
        {
            return LooksLikeContinuousOutputFunctionName(name);
        }

        /// <summary>
        /// Phrase match on the lowercased text; blank text is never a relay command. "test
        /// duration" also counts.
        /// </summary>
        private static bool LooksLikeRelayCommandInstruction(string text)
        {
            string s = CleanText(text).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(s))
                return false;
            return s.Contains("relay actuator command")
                || s.Contains("relay command")
                || s.Contains("controls the relay")
                || s.Contains("test duration")
                || s.Contains("compressor relay")
                || s.Contains("fan relay");
        }

        /// <summary>
        /// Always returns exactly two entries, activate or switch-on first. The first matching
        /// keyword in the normalized plan name decides the pair. For example, a name containing
        /// both "compressor" and "fan" gets the compressor pair, because compressor is tested
        /// first.
        /// </summary>
        private static List<string> BuildDefaultContinuousCommandChoices(SafeFunctionPlan plan)
        {
            string n = Normalize(plan == null ? string.Empty : plan.Name);
            List<string> choices = new List<string>();
            if (n.Contains("compressor"))
            {
                choices.Add("Activate compressor relay");
                choices.Add("Deactivate compressor relay");
            }
            else if (n.Contains("fan"))
            {
                choices.Add("Activate fan relay");
                choices.Add("Deactivate fan relay");
            }
            else if (n.Contains("pump"))
            {
                choices.Add("Activate pump");
                choices.Add("Deactivate pump");
            }
            else if (n.Contains("solenoid") || n.Contains("valve"))
            {
                choices.Add("Activate output");
                choices.Add("Deactivate output");
            }
            else if (n.Contains("electroinjector") || n.Contains("injector") || n.Contains("iniett"))
            {
                choices.Add("Activate injector");
                choices.Add("Deactivate injector");
            }
            else if (n.Contains("motor"))
            {
                choices.Add("Activate motor");
                choices.Add("Deactivate motor");
            }
            else if (n.Contains("buzzer"))
            {
                choices.Add("Activate buzzer");
                choices.Add("Deactivate buzzer");
            }
            else if (n.Contains("lamp") || n.Contains("light"))
            {
                choices.Add("Switch ON");
                choices.Add("Switch OFF");
            }
            else if (n.Contains("actuator"))
            {
                choices.Add("Activate actuator");
                choices.Add("Deactivate actuator");
            }
            else
            {
                // A name with no known keyword falls back to the generic output pair.
                choices.Add("Activate output");
                choices.Add("Deactivate output");
            }
            return choices;
        }

        /// <summary>
        /// Changes the prompt in place. Relay-like functions get a two-choice command prompt, and
        /// other single ECU commands become plain confirm steps. Prompts that already have choices
        /// are left unchanged.
        /// </summary>
        private void NormalizePromptForFunction(ProcedurePromptDef prompt, SafeFunctionPlan plan)
        {
            if (prompt == null || plan == null)
                return;
            // Replacing null with an empty list lets every later Count check run without a null
            // test.
            if (prompt.choices == null)
                prompt.choices = new List<string>();

            // The relay override applies only when the prompt has no choices yet. The function
            // name must be relay-like, and the text must read as a relay or single ECU command.
            bool relay = IsRelayLikeFunctionName(plan.Name);
            if (prompt.choices.Count == 0 && relay && (LooksLikeRelayCommandInstruction(prompt.text) || LooksLikeSingleEcuCommandPrompt(prompt.text)))
            {
                prompt.kind = "answer";
                prompt.method = "operator-choice";
                prompt.action = "select-answer";
                prompt.requiresAnswer = true;
                prompt.resultOnly = false;
                prompt.choices = BuildDefaultContinuousCommandChoices(plan);
                // The original command wording is replaced by a generic activate/deactivate
                // question, because the choices now carry the command.
                if (string.IsNullOrWhiteSpace(prompt.text) || LooksLikeRelayCommandInstruction(prompt.text) || LooksLikeSingleEcuCommandPrompt(prompt.text))
                    prompt.text = "Select whether to activate or deactivate this output.";
            }
            else if (prompt.choices.Count == 0 && LooksLikeSingleEcuCommandPrompt(prompt.text))
            {
                // Without a relay-like function name, a single ECU command is only confirmed,
                // never answered.
                prompt.kind = "instruction";
                prompt.method = "operator-instruction";
                prompt.action = "confirm-step";
                prompt.requiresAnswer = false;
                prompt.resultOnly = false;
            }
        }

        /// <summary>
        /// Sends one selection from the continuous command dialog and returns a short status line
        /// in the form "&lt;status&gt;: &lt;command&gt;". The selection is recorded before anything
        /// is sent, so it is kept even when the send fails or throws.
        /// </summary>
        private string ExecuteContinuousCommandSelection(SafeFunctionPlan plan, DataGridViewRow row, string selectedDisplay, string backendChoice)
        {
            RecordProcedureCommandSelection(plan, row, selectedDisplay, backendChoice, false);
            // The command text is taken from the display label first, then the backend value, then
            // the literal "Command", so the request and the log always carry a non-blank
            // selection.
            string command = CleanText(selectedDisplay).Trim();
            if (string.IsNullOrWhiteSpace(command))
                command = CleanText(backendChoice).Trim();
            if (string.IsNullOrWhiteSpace(command))
                command = "Command";

            // In simulation mode the backend is never called. The WSDC32 bridge gets the command
            // only when its simulate mode is on and the bridge is running.
            if (IsSimulationMode())
            {
                if (_wsdc32SimulateMode && IsWsdc32BridgeRunning())
                    SendWsdc32SimulateCommand("COMMAND " + command);
                AppendLog("Simulation continuous command sent: " + command + " (no real ECU/VCI traffic). ");
                return TextSimulationCommandSelectedShort() + ": " + command;
            }

            try
            {
                // The fallback-probe flag below is the inverse of this check: without a verified
                // TX/RX frame the backend is asked to probe.
                bool verifiedFrameForBackend = HasVerifiedTxRxFrameForBackendForward(plan);
                Dictionary<string, object> req = BuildSafeFunctionBackendRequest(plan);
                req["procedureCommandSelection"] = command;
                req["continuousCommand"] = true;
                req["continuousCommandTxrxComplete"] = true;
                req["backendForwardFallbackProbe"] = !verifiedFrameForBackend;
                req["backendForwardContinuousCommandSelection"] = command;
                req["backendForwardRelease"] = "BUILD322_TXRX_COMPLETE_RELEASE_NO_FAKE";
                AppendLog("Continuous command execute: " + (plan == null ? "Command" : TextFunctionTypeTitle(plan)) + " / " + (plan == null ? string.Empty : (plan.Name ?? string.Empty)) + " / selection=" + command);
                // KWP71 command plans go to RunActuatorKwp71; every other plan, and a null plan,
                // goes to RunSafeFunction. Both receive the same serialized request.
                string result = (plan != null && plan.IsKwp71Command)
                    ? Backend.RunActuatorKwp71(_json.Serialize(req))
                    : Backend.RunSafeFunction(_json.Serialize(req));
                AppendLog("Continuous command result: " + result);
                AppendCommandExecutionTraceFromBackend(plan, result);
                // ContinuousCommandTxSent is overwritten on every call, so it reflects only the
                // latest send. ContinuousCommandTxCount grows by one for each send that reports
                // commandSent.
                if (plan != null)
                {
                    plan.ContinuousCommandTxSent = JsonBool(result, "commandSent");
                    if (plan.ContinuousCommandTxSent)
                        plan.ContinuousCommandTxCount++;
                }
                // When the backend gives no message, one is chosen from JsonOk. For example,
                // {"ok":false} with no message yields the short failure text followed by the
                // command.
                string msg = JsonString(result, "message");
                if (string.IsNullOrWhiteSpace(msg)) msg = !JsonOk(result) ? TextSafeFunctionFailedShort() : TextCommandSentShort();
                // A reported send takes priority over any backend message.
                if (JsonBool(result, "commandSent"))
                    return TextCommandSentShort() + ": " + command;
                return TranslateBackendMessage(msg) + ": " + command;
            }
            catch (Exception ex)
            {
                // On an exception the plan counters are not touched, and the exception message is
                // returned in place of the command.
                AppendLog("Continuous command send exception: " + ex.Message);
                return TextSafeFunctionFailedShort() + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Shows every prompt of the plan in order and returns false as soon as the operator
        /// cancels any dialog. In that case the status line and the function row are marked
        /// cancelled before returning. It returns true when all prompts were passed or an exit menu
        /// option ended the procedure. A plan without steps returns true immediately.
        /// </summary>
        private bool ShowProcedureStepPrompts(SafeFunctionPlan plan, DataGridViewRow row)
        {
            if (!HasProcedureSteps(plan)) return true;
            if (plan.ProcedureAnswers == null) plan.ProcedureAnswers = new List<string>();
            // Answers from an earlier run are cleared, so ProcedureAnswers holds only this run's
            // answers.
            plan.ProcedureAnswers.Clear();
            // These prompts are changed in place below, so a plan that carries its own prompt list
            // keeps the normalized kind, action, method and choices.
            List<ProcedurePromptDef> prompts = ProcedurePromptsForPlan(plan);
            string title = TextProcedurePromptTitle(plan);

            for (int i = 0; i < prompts.Count; i++)
            {
                var prompt = prompts[i];
                // The first override can add choices or replace the text, and that changes what
                // the kind normalizer sees next.
                NormalizePromptForFunction(prompt, plan);
                string raw = CleanText(prompt.text).Trim();
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string translated = TranslateProcedurePromptText(prompt);
                string kind = NormalizeProcedurePromptKind(raw, prompt.kind, prompt.choices ?? new List<string>());
                prompt.kind = kind;
                prompt.action = NormalizeProcedurePromptAction(kind, prompt.choices ?? new List<string>(), raw, prompt.action);
                prompt.method = ProcedurePromptMethod(kind, prompt.choices ?? new List<string>());
                // Applying the overrides again after kind, action and method were recomputed makes
                // them win over the generic classification. The text is re-read afterwards because
                // the override may have replaced it.
                NormalizePromptForFunction(prompt, plan);
                kind = string.IsNullOrWhiteSpace(prompt.kind) ? kind : prompt.kind.Trim().ToLowerInvariant();
                raw = CleanText(prompt.text).Trim();
                translated = TranslateProcedurePromptText(prompt);
                translated = MakeProcedurePromptBeginnerFriendly(translated, prompt, plan);

                // Reference values are collected for every prompt, including internal checks that
                // are skipped just below.
                AddProcedurePossibleResults(plan, ProcedureReferenceValuesFromPrompt(prompt));

                // Internal checks are only logged and never shown to the operator.
                if (kind == "system")
                {
                    AppendLog("Procedure internal check " + (i + 1) + "/" + prompts.Count + ": " + raw);
                    continue;
                }

                // An outcome text with no choices is stored as a possible result instead of being
                // shown as a dialog.
                if (LooksLikeProcedureOutcomeText(raw) && (prompt.choices == null || prompt.choices.Count == 0))
                {
                    AddProcedurePossibleResults(plan, new string[] { translated });
                    AppendLog("Procedure possible result " + (i + 1) + "/" + prompts.Count + ": " + translated);
                    continue;
                }

                // Command prompts for outputs open a dialog that stays open. Each press of Send
                // runs the delegate, which maps the display label back to its backend value and
                // calls ExecuteContinuousCommandSelection.
                if (IsContinuousCommandChoicePrompt(prompt, plan))
                {
                    string bodyCmd = BuildContinuousCommandPromptBody(plan, prompt, translated, raw, i + 1, prompts.Count);
                    Dictionary<string, string> loopChoiceMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    List<string> loopChoices = BuildProcedureChoiceDisplayList(prompt.choices, loopChoiceMap);
                    string finalLoopResult;
                    // The map ignores case, so a display label whose case differs still finds its
                    // backend value; any label not in the map is sent as it is.
                    bool loopOk = ShowContinuousCommandChoiceDialog(title, bodyCmd, loopChoices, delegate(string selectedDisplay)
                    {
                        string backendChoice = loopChoiceMap.ContainsKey(selectedDisplay) ? loopChoiceMap[selectedDisplay] : selectedDisplay;
                        string execResult = ExecuteContinuousCommandSelection(plan, row, selectedDisplay, backendChoice);
                        AppendLog("Continuous guided command completed: " + execResult);
                    }, out finalLoopResult);
                    // The loop counts as handled even when cancelled, and the operator's final
                    // verdict is stored on the plan in both cases.
                    plan.ContinuousCommandLoopHandled = true;
                    plan.OperatorFinalResult = finalLoopResult;
                    // Cancelling the command loop ends the whole procedure; otherwise the next
                    // prompt follows.
                    if (!loopOk)
                    {
                        SetStatus(TextProcedureCancelledByUser());
                        RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionCancelledShort(), Color.DimGray);
                        UpdateFunctionRowStatus(row, TextFunctionCancelledShort(), Color.DimGray);
                        return false;
                    }
                    continue;
                }

                string body = BuildProcedurePromptBody(plan, prompt, translated, raw, i + 1, prompts.Count);
                string selected = string.Empty;
                string selectedValue = string.Empty;
                bool ok;
                AppendLog("Procedure popup " + (i + 1) + "/" + prompts.Count + " " + TextProcedureKindLabel(kind) + ": " + translated);
                // With choices, an ECU page menu gets its own runner, a normal list gets a choice
                // dialog, and an empty display list gets an information-only dialog.
                if (prompt.choices != null && prompt.choices.Count > 0)
                {
                    Dictionary<string, string> choiceMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    List<string> labels = BuildProcedureChoiceDisplayList(prompt.choices, choiceMap);
                    if (labels.Count > 0)
                    {
                        // The menu runner handles its own selections, so nothing after the dialog
                        // block runs for this prompt.
                        if (PromptContainsEcuPageMenu(prompt.choices))
                        {
                            bool exitMenuAccepted;
                            ok = RunEcuPageMenuChoices(title, body, labels, choiceMap, plan, row, prompt, out exitMenuAccepted);
                            if (!ok)
                            {
                                SetStatus(TextProcedureCancelledByUser());
                                RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionCancelledShort(), Color.DimGray);
                                UpdateFunctionRowStatus(row, TextFunctionCancelledShort(), Color.DimGray);
                                AppendLog((plan.ProgrammingCodingProcedure ? "Programming/Coding ECU cancelled at prompt " : (plan.Cycle ? "Cycle ECU cancelled at prompt " : "Actuator ECU cancelled at prompt ")) + (i + 1) + ": " + raw);
                                return false;
                            }
                            AppendLog("Procedure ECU menu accepted " + (i + 1) + "/" + prompts.Count + ": " + translated);
                            // Accepting an exit entry in the menu ends the loop over all remaining
                            // prompts.
                            if (exitMenuAccepted)
                                break;
                            continue;
                        }
                        ok = ShowChoiceContinueCancelDialog(title, body, labels, out selected);
                        // The backend value comes from the display map; if the map lacks the
                        // label, the display text is used further down.
                        if (!string.IsNullOrWhiteSpace(selected) && choiceMap.ContainsKey(selected)) selectedValue = choiceMap[selected];
                    }
                    else
                    {
                        // When no choice produced a display label, the entries are read-only ECU
                        // values and the operator can only continue or cancel.
                        ok = ShowContinueCancelDialog(title, body + Environment.NewLine + Environment.NewLine + "No ECU command is selectable at this moment; the entries above are live ECU values/status fields.");
                    }
                }
                else if (ProcedurePromptNeedsFreeTextAnswer(raw, kind, prompt.action, prompt.choices) && !prompt.resultOnly)
                {
                    // Typed text serves as both the display answer and the backend value.
                    ok = ShowAnswerContinueCancelDialog(title, body, TextProcedureAnswerHint(prompt), out selected);
                    selectedValue = selected;
                }
                else
                {
                    ok = ShowContinueCancelDialog(title, body);
                }

                if (!ok)
                {
                    SetStatus(TextProcedureCancelledByUser());
                    RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionCancelledShort(), Color.DimGray);
                    UpdateFunctionRowStatus(row, TextFunctionCancelledShort(), Color.DimGray);
                    AppendLog((plan.ProgrammingCodingProcedure ? "Programming/Coding procedure cancelled at prompt " : (plan.Cycle ? "Cycle procedure cancelled at prompt " : "Actuator procedure cancelled at prompt ")) + (i + 1) + ": " + raw);
                    return false;
                }
                // A blank selection skips recording and sending, so a plain continue dialog never
                // sends anything.
                if (!string.IsNullOrWhiteSpace(selected))
                {
                    string clean = selected.Trim();
                    string actionValue = !string.IsNullOrWhiteSpace(selectedValue) ? selectedValue : clean;
                    // A menu command may need its own confirmation, and refusing it cancels the
                    // procedure like any other cancel.
                    if (!ConfirmAndRecordMenuCommandIfNeeded(plan, row, prompt, clean, actionValue))
                    {
                        SetStatus(TextProcedureCancelledByUser());
                        RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionCancelledShort(), Color.DimGray);
                        UpdateFunctionRowStatus(row, TextFunctionCancelledShort(), Color.DimGray);
                        return false;
                    }
                    // Only a menu option whose normalized value contains "save" triggers the ECU
                    // page's save confirmation.
                    if (IsProcedureMenuOptionToken(actionValue) && Normalize(actionValue).Contains("save"))
                    {
                        if (!PromptSaveConfirmationIfEcuPageAsks(plan, row, prompt))
                        {
                            SetStatus(TextProcedureCancelledByUser());
                            RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionCancelledShort(), Color.DimGray);
                            UpdateFunctionRowStatus(row, TextFunctionCancelledShort(), Color.DimGray);
                            return false;
                        }
                    }
                    string answerText = TextProcedureAnswerLabel() + " " + clean;
                    if (plan.ProcedureAnswers == null) plan.ProcedureAnswers = new List<string>();
                    // The same answer text is stored only once, even if several prompts produce
                    // it.
                    if (!plan.ProcedureAnswers.Contains(answerText)) plan.ProcedureAnswers.Add(answerText);
                    AppendLog("Procedure answer " + (i + 1) + ": " + clean);
                    AddInfoRow("procedure_answer", DateTime.Now.ToString("HH:mm:ss") + "  " + TextFunctionTypeTitle(plan) + " / " + (plan.Name ?? string.Empty) + " / " + clean);
                    // Menu options and save confirmations are navigation, so only real answers are
                    // sent as a TX/RX exchange.
                    if (!IsProcedureMenuOptionToken(actionValue) && !IsProcedureSaveConfirmationToken(actionValue))
                        ExecuteProcedureSelectionTxRx(plan, row, clean, actionValue, "procedure-answer");
                    // An exit option ends the loop right after its answer has been recorded.
                    if (IsProcedureExitMenuOption(actionValue)) { AppendLog("Procedure menu closed by EXIT selection: " + (plan.Name ?? string.Empty)); break; }
                }
                else if (kind == "status" || prompt.resultOnly)
                {
                    // A status or result-only prompt the operator just acknowledged is kept as a
                    // possible result and shown in the info grid.
                    AddProcedurePossibleResults(plan, new string[] { translated });
                    AppendLog("Procedure status/result " + (i + 1) + ": " + translated);
                    AddInfoRow("procedure_status", DateTime.Now.ToString("HH:mm:ss") + "  " + TextFunctionTypeTitle(plan) + " / " + (plan.Name ?? string.Empty) + " / " + translated);
                }
                AppendLog("Procedure prompt accepted " + (i + 1) + "/" + prompts.Count + ": " + translated);
            }

            AppendLog("Guided procedure completed: " + (plan.Name ?? string.Empty));
            return true;
        }

        /// <summary>
        /// A prompt counts as a continuous output command only if it has at least two choices,
        /// contains a command word and names an output. The text, the choices and the plan name are
        /// searched together. For example, choices "Activate"/"Deactivate" on a plan named "Cooling
        /// fan" qualify through the plan name.
        /// </summary>
        private bool IsContinuousCommandChoicePrompt(ProcedurePromptDef prompt, SafeFunctionPlan plan)
        {
            // A single choice never opens the continuous loop.
            if (prompt == null || prompt.choices == null || prompt.choices.Count < 2)
                return false;
            // Searching the plan name lets a generic prompt qualify through the function it
            // belongs to.
            string text = Normalize((prompt.text ?? string.Empty) + " " + string.Join(" ", prompt.choices.ToArray()) + " " + (plan == null ? string.Empty : plan.Name));
            bool commandWords = text.Contains("activate") || text.Contains("activat") || text.Contains("deactivate") || text.Contains("dactivate")
                || text.Contains("switch on") || text.Contains("switch off") || text.Contains("enable") || text.Contains("disable");
            // Both tests must pass: a command word alone, or an output word alone, is not enough.
            if (!commandWords)
                return false;
            return text.Contains("relay") || text.Contains("compressor") || text.Contains("solenoid") || text.Contains("valve")
                || text.Contains("pump") || text.Contains("fan") || text.Contains("actuator") || text.Contains("output")
                || text.Contains("electroinjector") || text.Contains("injector") || text.Contains("motor") || text.Contains("lamp")
                || text.Contains("light") || text.Contains("buzzer") || text.Contains("blower") || text.Contains("heater")
                || text.Contains("recirculation") || text.Contains("distribution") || text.Contains("anti-evaporation") || text.Contains("by-pass") || text.Contains("bypass") || text.Contains("intake");
        }

        /// <summary>
        /// Hint shown under the command loop. It tells the operator that the window stays open for
        /// more sends and that the final verdict is Confirmed OK or Failed. Unknown languages get
        /// the English text.
        /// </summary>
        private string TextContinuousCommandLoopHint()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "VÃ¦lg kommandoen og tryk Send kommando. Vinduet bliver Ã¥bent, sÃ¥ du kan sende flere kommandoer. Tryk BekrÃ¦ftet OK hvis udgangen reagerede korrekt, eller Fejlet hvis den ikke gjorde.";
            if (lang == "Italiano") return "Selezionare il comando e premere Invia comando. La finestra rimane aperta per inviare altri comandi. Premere Confermato OK se l'uscita reagisce correttamente, oppure Fallito se non reagisce.";
            if (lang == "Français") return "SÃ©lectionnez la commande puis Envoyer commande. La fenÃªtre reste ouverte pour envoyer plusieurs commandes. Choisissez ConfirmÃ© OK si la sortie rÃ©agit correctement, ou Ãƒâ€°chec si elle ne rÃ©agit pas.";
            if (lang == "Español") return "Seleccione el comando y pulse Enviar comando. La ventana permanece abierta para enviar mÃƒÂ¡s comandos. Pulse Confirmado OK si la salida responde correctamente, o Fallido si no responde.";
            if (lang == "Deutsch") return "Befehl auswÃ¤hlen und Befehl senden drÃ¼cken. Das Fenster bleibt offen, damit weitere Befehle gesendet werden kÃ¶nnen. BestÃ¤tigt OK wÃ¤hlen, wenn der Ausgang korrekt reagiert, oder Fehlgeschlagen, wenn nicht.";
            if (IsJapaneseLanguageName(lang)) return "Ã£â€šÂ³Ã£Æ’Å¾Ã£Æ’Â³Ã£Æ’â€°Ã£â€šâ€™Ã©Â\u0081Â¸Ã¦Å\u00A0Å¾Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£â‚¬Å’Ã£â€šÂ³Ã£Æ’Å¾Ã£Æ’Â³Ã£Æ’â€°Ã©â‚¬Â\u0081Ã¤Â¿Â¡Ã£â‚¬Â\u008DÃ£â€šâ€™Ã¦Å\u00A0Â¼Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€šÃ§Â¶Å¡Ã£Â\u0081â€˜Ã£Â\u0081Â¦Ã£â€šÂ³Ã£Æ’Å¾Ã£Æ’Â³Ã£Æ’â€°Ã£â€šâ€™Ã©â‚¬Â\u0081Ã¤Â¿Â¡Ã£Â\u0081Â§Ã£Â\u0081Â\u008DÃ£Â\u0081Â¾Ã£Â\u0081â„¢Ã£â‚¬â€š";
            return "Select the command and press Send Command. The window stays open so you can send more commands. Choose Confirmed OK if the output reacted correctly, or Failed if it did not.";
        }

        /// <summary>
        /// Heading word for the step counter line in the command body. Unknown languages get the
        /// English text.
        /// </summary>
        private string TextProcedureCommandControlLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Kommandostyring";
            if (lang == "Italiano") return "Controllo comando";
            if (lang == "Français") return "Commande de sortie";
            if (lang == "Español") return "Control de comando";
            if (lang == "Deutsch") return "Befehlssteuerung";
            if (IsJapaneseLanguageName(lang)) return "Ã£â€šÂ³Ã£Æ’Å¾Ã£Æ’Â³Ã£Æ’â€°Ã¥Ë†Â¶Ã¥Â¾Â¡";
            return "Command control";
        }

        /// <summary>
        /// Label placed above the command prompt text in the command body.
        /// </summary>
        private string TextProcedureCommandLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Kommando:";
            if (lang == "Italiano") return "Comando:";
            if (lang == "Français") return "Commande :";
            if (lang == "Español") return "Comando:";
            if (lang == "Deutsch") return "Befehl:";
            if (IsJapaneseLanguageName(lang)) return "Ã£â€šÂ³Ã£Æ’Å¾Ã£Æ’Â³Ã£Æ’â€°:";
            return "Command:";
        }

        /// <summary>
        /// Used when the translated prompt text is blank, so the command body never shows an empty
        /// prompt line.
        /// </summary>
        private string TextProcedureDefaultOutputCommandPrompt()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "VÃ¦lg den kommando, der skal sendes til denne udgang.";
            if (lang == "Italiano") return "Selezionare il comando da inviare a questa uscita.";
            if (lang == "Français") return "SÃ©lectionnez la commande ÃƒÂ\u00A0 envoyer ÃƒÂ\u00A0 cette sortie.";
            if (lang == "Español") return "Seleccione el comando que se enviarÃƒÂ¡ a esta salida.";
            if (lang == "Deutsch") return "Den Befehl auswÃ¤hlen, der an diesen Ausgang gesendet werden soll.";
            if (IsJapaneseLanguageName(lang)) return "Ã£Â\u0081â€œÃ£Â\u0081Â®Ã¥â€¡ÂºÃ¥Å\u00A0â€ºÃ£Â\u0081Â«Ã©â‚¬Â\u0081Ã¤Â¿Â¡Ã£Â\u0081â„¢Ã£â€šâ€¹Ã£â€šÂ³Ã£Æ’Å¾Ã£Æ’Â³Ã£Æ’â€°Ã£â€šâ€™Ã©Â\u0081Â¸Ã¦Å\u00A0Å¾Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€š";
            return "Select the command to send to this output.";
        }

        /// <summary>
        /// Builds the text of the command loop dialog as lines joined with Environment.NewLine:
        /// function title, step counter, a blank line, the command label with its prompt, a blank
        /// line, and the loop hint.
        /// </summary>
        private string BuildContinuousCommandPromptBody(SafeFunctionPlan plan, ProcedurePromptDef prompt, string translated, string sourceText, int index, int total)
        {
            string typeTitle = TextFunctionTypeTitle(plan);
            string functionName = CleanText(plan == null ? string.Empty : plan.Name).Trim();
            List<string> lines = new List<string>();
            // The title line is left out when the function name is blank, so the body then starts
            // with the step counter.
            if (!string.IsNullOrWhiteSpace(functionName))
                lines.Add(typeTitle + ": " + functionName);
            lines.Add(TextProcedureStepCounter(index, total) + " " + TextProcedureCommandControlLabel());
            lines.Add(string.Empty);
            lines.Add(TextProcedureCommandLabel());
            // Falls back to the default output prompt when the translated text is blank.
            lines.Add(!string.IsNullOrWhiteSpace(translated) ? translated : TextProcedureDefaultOutputCommandPrompt());
            lines.Add(string.Empty);
            lines.Add(TextContinuousCommandLoopHint());
            return string.Join(Environment.NewLine, lines.ToArray());
        }
    }
}
