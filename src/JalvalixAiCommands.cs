/*
 * Parses, classifies and evaluates the text commands an AI assistant proposes for the diagnostics
 * workshop UI. A command is a leading token, upper-cased for matching, optionally followed by a
 * space and a free-text argument. BaseToken and Argument split the command, and the classifiers
 * build on them. Evaluate runs the checks in a fixed order and fills a JalvalixAiEvaluationResult
 * whose Outcome and RequiresAllow drive the ALLOW prompt: Mercedes-brand gate, safety-policy
 * block, reference comparison, ECU-connection check, simulation check, then the risk-tier
 * branches. Risk tiers come from JalvalixAiSafety, which calls back into IsBlocked, IsReadOnly and
 * IsFlashPipelineCommand here.
 */
using System;

namespace JallaLix
{
    internal static class JalvalixAiCommands
    {
        /// <summary>
        /// Tokens are matched by the switch statements below, not by lookup in this array. A token
        /// added here also needs a place in IsReadOnly (otherwise it counts as a write), in
        /// Describe and in RequiresEcuConnection.
        /// </summary>
        internal static readonly string[] AllCommands = {
            "NAVIGATE_HOME", "NAVIGATE_ACTIONS", "NAVIGATE_FAULTS", "NAVIGATE_PARAMETERS", "NAVIGATE_LIVE_DATA",
            "NAVIGATE_CODING", "NAVIGATE_PROCEDURE",
            "SELECT_BRAND", "SELECT_MODEL", "SELECT_ECU", "VIN_DETECT",
            "CONNECT_ECU", "DISCONNECT_ECU",
            "READ_FAULTS", "CLEAR_FAULTS", "READ_PARAMETERS", "START_LIVE_DATA", "STOP_LIVE_DATA",
            "OPEN_FAULT_GUIDE", "OPEN_ACTUATORS", "OPEN_CYCLES", "OPEN_CODING", "OPEN_PROCEDURE",
            "RUN_SELECTED_ACTUATOR", "RUN_SELECTED_CYCLE", "RUN_SELECTED_CODING",
            "RUN_SELECTED_PROCEDURE",
            "ACTIVATE_OUTPUT", "DEACTIVATE_OUTPUT",
            "ACTUATOR_ACTIVATE", "ACTUATOR_DEACTIVATE", "ACTUATOR_READ_STATUS",
            "CYCLE_START", "CYCLE_STOP", "CYCLE_STEP", "ROUTINE_RUN",
            "MERCEDES_SCN_BACKUP", "MERCEDES_SCN_RESTORE", "MERCEDES_SCN_WRITE",
            "SW_FINDER_OPEN", "SW_FINDER_SEARCH", "SW_FINDER_DOWNLOAD", "SW_FINDER_USE_FOR_FLASH",
            "UPLOAD_AI_REPORT", "EXPLAIN_FAULT",
            "EXPLAIN_PARAMETERS", "GENERATE_CUSTOMER_REPORT", "SAVE_REPORT", "COLLECT_REPORT",
            "CLEAR_RESULTS", "SEND_REPORT_TO_AI"
        };

        /// <summary>
        /// Returns the upper-cased text before the first space. For example, " select_brand Audi
        /// A4" trims to "select_brand Audi A4", the first space is at index 12, and the result is
        /// "SELECT_BRAND". Null, empty or whitespace input gives an empty string rather than null,
        /// so callers can call StartsWith on the result without a null check.
        /// </summary>
        internal static string BaseToken(string command)
        {
            string text = (command ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return string.Empty;
            }

            // After Trim the text cannot begin with a space, so a found space is always past the
            // token; with no space the whole text is the token.
            int space = text.IndexOf(' ');
            string token = space > 0 ? text.Substring(0, space) : text;
            return token.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Returns everything after the first space, trimmed, with its original case kept; for
        /// "SELECT_BRAND Audi A4" that is "Audi A4". Null input, or a command with no space, yields
        /// an empty string.
        /// </summary>
        internal static string Argument(string command)
        {
            string text = (command ?? string.Empty).Trim();
            int space = text.IndexOf(' ');
            if (space < 0 || space >= text.Length - 1)
            {
                return string.Empty;
            }

            return text.Substring(space + 1).Trim();
        }

        /// <summary>True for read-only/help tokens.</summary>
        internal static bool IsReadOnly(string command)
        {
            // Classification uses the token only and ignores the argument, so "SELECT_BRAND
            // anything" is read-only whatever follows. Any NAVIGATE_ prefix counts, including
            // tokens not in AllCommands. Every token not listed, including unknown ones, falls to
            // false, and IsWriteCommand relies on that.
            string token = BaseToken(command);
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            if (token.StartsWith("NAVIGATE_", StringComparison.Ordinal))
            {
                return true;
            }

            switch (token)
            {
                case "OPEN_FAULT_GUIDE":
                case "OPEN_ACTUATORS":
                case "OPEN_CYCLES":
                case "OPEN_CODING":
                case "OPEN_PROCEDURE":
                case "READ_FAULTS":
                case "READ_PARAMETERS":
                case "START_LIVE_DATA":
                case "STOP_LIVE_DATA":
                case "COLLECT_REPORT":
                case "UPLOAD_AI_REPORT":
                case "EXPLAIN_FAULT":
                case "EXPLAIN_PARAMETERS":
                case "GENERATE_CUSTOMER_REPORT":
                case "VIN_DETECT":
                case "SELECT_BRAND":
                case "SELECT_MODEL":
                case "SELECT_ECU":
                case "SAVE_REPORT":
                case "CLEAR_RESULTS":
                case "MERCEDES_SCN_BACKUP":
                case "SW_FINDER_OPEN":
                case "SW_FINDER_SEARCH":
                case "ACTUATOR_READ_STATUS":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>True for read-only report tokens handled by the panel.</summary>
        internal static bool IsPanelHandledReadOnly(string command)
        {
            // A subset of the IsReadOnly list: the five report and AI-explanation tokens, matched
            // on the token only. Empty input yields an empty token and returns false.
            string token = BaseToken(command);
            switch (token)
            {
                case "COLLECT_REPORT":
                case "UPLOAD_AI_REPORT":
                case "EXPLAIN_FAULT":
                case "EXPLAIN_PARAMETERS":
                case "GENERATE_CUSTOMER_REPORT":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>True for tokens that change ECU or workshop state — require ALLOW unless blocked.</summary>
        internal static bool IsWriteCommand(string command)
        {
            // A write is the complement of IsReadOnly for any non-empty token, so unknown or
            // misspelled tokens count as writes. Null or blank input is neither read-only nor
            // write.
            string token = BaseToken(command);
            return !string.IsNullOrWhiteSpace(token) && !IsReadOnly(command);
        }

        /// <summary>Pull first line starting with JALVALIX_COMMAND: from AI text.</summary>
        internal static string ExtractJalvalixCommandLine(string text)
        {
            // Returns the text after the first line that begins with the prefix, matched
            // case-insensitively and trimmed. For example, "  jalvalix_command: READ_FAULTS" gives
            // "READ_FAULTS". Later command lines are ignored, and the result is not upper-cased;
            // BaseToken does that later.
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // Splitting on both CR and LF with RemoveEmptyEntries handles CRLF line ends without
            // producing blank lines.
            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("JALVALIX_COMMAND:", StringComparison.OrdinalIgnoreCase))
                {
                    // The prefix has the same length in any letter case, so cutting by its length
                    // also works when the reply used lower-case letters.
                    return trimmed.Substring("JALVALIX_COMMAND:".Length).Trim();
                }
            }

            return string.Empty;
        }

        internal static bool IsBlocked(string command, out string reason)
        {
            reason = string.Empty;
            // Screens the whole upper-cased command, token and argument together, by substring.
            // Each rule needs a pair of words, so "RAW" alone passes but "ROUTINE_RUN raw hex" is
            // blocked. Keywords inside longer words also count. The first matching rule sets
            // reason, and reason is empty whenever false is returned.
            string upper = (command ?? string.Empty).ToUpperInvariant();

            if (upper.Contains("SEED") && (upper.Contains("KEY") || upper.Contains("BYPASS")))
            {
                reason = "seed-key bypass is blocked by safety policy";
                return true;
            }

            if (upper.Contains("EEPROM") && upper.Contains("VIRGIN"))
            {
                reason = "EEPROM virgin operations are blocked by safety policy";
                return true;
            }

            if (upper.Contains("EMISS") && (upper.Contains("DEFEAT") || upper.Contains("DELETE") || upper.Contains("REMOVE")))
            {
                reason = "emissions defeat operations are blocked by safety policy";
                return true;
            }

            if (upper.Contains("RAW") && (upper.Contains("WRITE") || upper.Contains("BYTES") || upper.Contains("HEX")))
            {
                reason = "raw ECU write bytes are blocked by safety policy";
                return true;
            }

            if (upper.Contains("IMMO") && (upper.Contains("UNLOCK") || upper.Contains("BYPASS")))
            {
                reason = "immobilizer bypass is blocked by safety policy";
                return true;
            }

            return false;
        }

        internal static bool IsFlashPipelineCommand(string command)
        {
            // Evaluate blocks these six tokens when the context reports simulation mode, and
            // JalvalixAiSafety.GetRiskTier ranks them HighWrite.
            string token = BaseToken(command);
            return token == "MERCEDES_SCN_WRITE" ||
                   token == "MERCEDES_SCN_RESTORE" ||
                   token == "SW_FINDER_DOWNLOAD" ||
                   token == "SW_FINDER_USE_FOR_FLASH" ||
                   token == "RUN_SELECTED_CODING" ||
                   token == "RUN_SELECTED_PROCEDURE";
        }

        internal static bool RequiresMercedesBrand(string command)
        {
            // A command is Mercedes-only in three cases. The first is any SW_FINDER_ or
            // MERCEDES_SCN_ token. The second is a cycle token or ROUTINE_RUN whose argument
            // mentions AdBlue, SCR regeneration or DPF regeneration. The third is such a command
            // whose argument resolves, through the cycle reference, to an entry whose Brand is
            // mercedes. Null input yields an empty token and returns false.
            string token = BaseToken(command);
            if (token.StartsWith("SW_FINDER_", StringComparison.Ordinal) ||
                token.StartsWith("MERCEDES_SCN_", StringComparison.Ordinal))
            {
                return true;
            }

            // Only cycle tokens and ROUTINE_RUN get the argument checks; actuator and all other
            // tokens return false here without looking at the argument.
            if (!IsCycleCommand(token) && token != "ROUTINE_RUN")
            {
                return false;
            }

            string arg = Argument(command);
            if (IsMercedesOnlyCycleArg(arg))
            {
                return true;
            }

            // The lookup uses a fixed "mercedes" brand with empty model and ECU. A null result, or
            // an entry of another brand, means the command is not Mercedes-only.
            JalvalixAiActuatorCycleReference.RefEntry entry =
                JalvalixAiActuatorCycleReference.GetCycleReference("mercedes", string.Empty, string.Empty, arg);
            return entry != null &&
                   string.Equals(entry.Brand, "mercedes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive substring test. "Start AdBlue dosing test" matches through "adblue",
        /// while "regeneration" on its own does not, because it needs the "scr " or "dpf " prefix
        /// with exactly one space.
        /// </summary>
        private static bool IsMercedesOnlyCycleArg(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                return false;
            }

            string lower = arg.ToLowerInvariant();
            return lower.Contains("adblue") ||
                   lower.Contains("scr regeneration") ||
                   lower.Contains("dpf regeneration");
        }

        /// <summary>
        /// Takes an already extracted token, not a full command, so it must be given BaseToken
        /// output. ROUTINE_RUN is not included, and callers test it separately.
        /// </summary>
        private static bool IsCycleCommand(string cmd)
        {
            switch (cmd)
            {
                case "RUN_SELECTED_CYCLE":
                case "CYCLE_START":
                case "CYCLE_STOP":
                case "CYCLE_STEP":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Human-readable line for AI / dialog / queue UI.</summary>
        internal static string Describe(string command)
        {
            // Maps the token to a fixed sentence, and tokens that take an argument append it
            // through SafeArg. "SELECT_ECU Engine" becomes "Select ECU: Engine", while a bare
            // "SELECT_ECU" becomes "Select ECU: (name from context)". Unlisted tokens, including
            // CLEAR_RESULTS and SEND_REPORT_TO_AI, echo the raw command, and null becomes an empty
            // string.
            string token = BaseToken(command);
            if (token != null) switch (token)
            {
                case "NAVIGATE_HOME":
                    return "Return to the main diagnostics home view";
                case "NAVIGATE_ACTIONS":
                    return "Open the Actions page (actuators and cycles)";
                case "NAVIGATE_FAULTS":
                    return "Open the fault codes view";
                case "NAVIGATE_PARAMETERS":
                    return "Open the parameters view";
                case "NAVIGATE_LIVE_DATA":
                    return "Open parameters and start live data polling";
                case "NAVIGATE_CODING":
                    return "Open the coding / programming page";
                case "NAVIGATE_PROCEDURE":
                    return "Open guided procedures";
                case "SELECT_BRAND":
                    return "Select vehicle brand: " + SafeArg(command);
                case "SELECT_MODEL":
                    return "Select vehicle model: " + SafeArg(command);
                case "SELECT_ECU":
                    return "Select ECU: " + SafeArg(command);
                case "VIN_DETECT":
                    return "Run VIN Detect model selection";
                case "CONNECT_ECU":
                    return "Connect to the selected ECU";
                case "DISCONNECT_ECU":
                    return "Disconnect from the ECU";
                case "READ_FAULTS":
                    return "Read fault codes from the ECU";
                case "CLEAR_FAULTS":
                    return "Clear stored fault codes";
                case "READ_PARAMETERS":
                    return "Read parameter snapshot";
                case "START_LIVE_DATA":
                    return "Start live data polling";
                case "STOP_LIVE_DATA":
                    return "Stop live data polling";
                case "OPEN_FAULT_GUIDE":
                    return "Open fault-finding help";
                case "OPEN_ACTUATORS":
                    return "Open actuators view";
                case "OPEN_CYCLES":
                    return "Open cycles view";
                case "OPEN_CODING":
                    return "Open coding view";
                case "OPEN_PROCEDURE":
                    return "Open procedures view";
                case "RUN_SELECTED_ACTUATOR":
                    return "Run the selected actuator row";
                case "RUN_SELECTED_CYCLE":
                    return "Run the selected cycle row";
                case "RUN_SELECTED_CODING":
                    return "Run the selected coding procedure";
                case "RUN_SELECTED_PROCEDURE":
                    return "Run the selected guided procedure";
                case "ACTIVATE_OUTPUT":
                    return "Activate the selected output";
                case "DEACTIVATE_OUTPUT":
                    return "Deactivate the selected output";
                case "ACTUATOR_ACTIVATE":
                    return "Activate actuator: " + SafeArg(command);
                case "ACTUATOR_DEACTIVATE":
                    return "Deactivate actuator: " + SafeArg(command);
                case "ACTUATOR_READ_STATUS":
                    return "Read actuator status: " + SafeArg(command);
                case "CYCLE_START":
                    return "Start test cycle / routine: " + SafeArg(command);
                case "CYCLE_STOP":
                    return "Stop running cycle: " + SafeArg(command);
                case "CYCLE_STEP":
                    return "Advance guided cycle step: " + SafeArg(command);
                case "ROUTINE_RUN":
                    return "Run service routine: " + SafeArg(command);
                case "MERCEDES_SCN_BACKUP":
                    return "Mercedes SCN: read and save backup";
                case "MERCEDES_SCN_RESTORE":
                    return "Mercedes SCN: restore from backup";
                case "MERCEDES_SCN_WRITE":
                    return "Mercedes SCN: write coding (high impact)";
                case "SW_FINDER_OPEN":
                    return "Open SW Finder dialog for ECU software files";
                case "SW_FINDER_SEARCH":
                    return "Search ECU software (CFF) files: " + SafeArg(command);
                case "SW_FINDER_DOWNLOAD":
                    return "Download selected ECU software file: " + SafeArg(command);
                case "SW_FINDER_USE_FOR_FLASH":
                    return "Use verified SW Finder download for flash workflow";
                case "UPLOAD_AI_REPORT":
                    return "Upload diagnostic report to AI";
                case "EXPLAIN_FAULT":
                    return "Ask AI to explain current faults";
                case "EXPLAIN_PARAMETERS":
                    return "Ask AI to explain current parameters";
                case "GENERATE_CUSTOMER_REPORT":
                    return "Generate customer-friendly report";
                case "SAVE_REPORT":
                    return "Save diagnostic report file";
                case "COLLECT_REPORT":
                    return "Collect AI context report locally";
                default:
                    return command ?? string.Empty;
            }

            return command ?? string.Empty;
        }

        /// <summary>
        /// Returns the command's argument, or placeholder text when none is given, so
        /// argument-taking descriptions never end at the colon.
        /// </summary>
        private static string SafeArg(string command)
        {
            string arg = Argument(command);
            return !string.IsNullOrWhiteSpace(arg) ? arg : "(name from context)";
        }

        /// <summary>Plain-language evaluation for workshop UI (with optional selected context).</summary>
        internal static JalvalixAiEvaluationResult Evaluate(string command, string context)
        {
            // Fills the result step by step, and each early return stops at the first hard block.
            // The brand gate comes before the policy screen, so a Mercedes-only command on another
            // brand reports the brand reason. RiskTier is taken from GetRiskTier up front, and
            // AppendActuatorCycleRiskNotes may raise it to HighWrite before the tier branches at
            // the end.
            JalvalixAiEvaluationResult result = new JalvalixAiEvaluationResult
            {
                Command = (command ?? string.Empty).Trim(),
                IsReadOnly = IsReadOnly(command),
                RiskTier = JalvalixAiSafety.GetRiskTier(command, context)
            };

            // Context values are read by key and used for the situation summary, the
            // Mercedes-brand gate, the ECU-connection gate and the simulation gate.
            string brand = JalvalixAiContextFields.Get(context, "Brand");
            string model = JalvalixAiContextFields.Get(context, "Model");
            string ecu = JalvalixAiContextFields.Get(context, "ECU");
            bool ecuConnected = JalvalixAiContextFields.GetBool(context, "ECUConnected");
            bool vciConnected = JalvalixAiContextFields.GetBool(context, "VCIConnected");
            bool simulation = JalvalixAiContextFields.GetBool(context, "Simulation");
            result.SituationSummary = BuildSituationSummary(brand, model, ecu, vciConnected, ecuConnected, simulation);

            result.ProposedAction = Describe(command);

            // A Mercedes-only command whose brand is blank or lacks "mercedes" or "mb " ends here
            // as Blocked, with no ALLOW option.
            if (RequiresMercedesBrand(command) && !IsMercedesBrand(brand))
            {
                result.Outcome = JalvalixAiEvaluationOutcome.Blocked;
                result.RiskReason = "This actuator/cycle is Mercedes-only — current brand is " + SafeEvalLabel(brand) + ".";
                result.RequiresAllow = false;
                return result;
            }

            string reason;
            // Two keyword screens are combined. IsBlocked supplies a reason, while
            // IsExecutionCommandAllowed only returns a bool, so a command rejected by the second
            // alone, or a blank command, gets the generic policy text.
            if (IsBlocked(command, out reason) || !JalvalixAiSafety.IsExecutionCommandAllowed(command))
            {
                result.Outcome = JalvalixAiEvaluationOutcome.Blocked;
                result.RiskReason = !string.IsNullOrWhiteSpace(reason)
                    ? reason
                    : "This command is blocked by workshop safety policy.";
                result.RequiresAllow = false;
                return result;
            }

            // The reference comparison is always recorded in ReferenceMatch, with the mismatch
            // detail appended after a dash when it does not match. It affects the outcome only
            // through the write warning below and the read-only branch.
            JalvalixAiSourceReference.ReferenceCheck refCheck = JalvalixAiSourceReference.Compare(command, context);
            result.ReferenceMatch = refCheck.Matched
                ? refCheck.Summary
                : refCheck.Summary + " — " + refCheck.MismatchDetail;
            // Runs before the tier branches because it can append precondition text to
            // SituationSummary and raise RiskTier to HighWrite, which changes the final warning
            // text.
            AppendActuatorCycleRiskNotes(command, context, result);

            // A reference mismatch on a write sets Warning and requires ALLOW here, but later
            // steps can still replace this with a Blocked return.
            if (!refCheck.Matched && IsWriteCommand(command))
            {
                result.Outcome = JalvalixAiEvaluationOutcome.Warning;
                result.RequiresAllow = true;
                result.RiskReason = AppendRisk(result.RiskReason,
                    !string.IsNullOrWhiteSpace(refCheck.MismatchDetail)
                        ? refCheck.MismatchDetail + " Press ALLOW only if you intentionally want to proceed."
                        : "Reference data does not match the current vehicle/ECU context. Review before ALLOW.");
            }

            // Without a connected ECU, write tokens from the RequiresEcuConnection list are
            // blocked outright, while read tokens continue with a note that the result may be
            // empty. Only the ECUConnected flag counts here, so a connected VCI alone does not
            // satisfy this check.
            if (RequiresEcuConnection(command) && !ecuConnected)
            {
                if (IsWriteCommand(command))
                {
                    result.Outcome = JalvalixAiEvaluationOutcome.Blocked;
                    result.RiskReason = "ECU is not connected. Connect to the ECU before attempting this write action.";
                    result.RequiresAllow = false;
                    return result;
                }

                result.RiskReason = AppendRisk(result.RiskReason,
                    "ECU is not connected — read result may be empty.");
            }

            // Simulation blocks only the flash-pipeline tokens; other writes, including actuator
            // and cycle commands, continue to the ALLOW path.
            if (JalvalixAiCommands.IsFlashPipelineCommand(command) && simulation)
            {
                result.Outcome = JalvalixAiEvaluationOutcome.Blocked;
                result.RiskReason = "Flash and SCN write actions are not available in simulation mode.";
                result.RequiresAllow = false;
                return result;
            }

            // Read-only tier: the outcome is Pass when the reference matched, otherwise Warning
            // with the mismatch detail added. ALLOW is not required on this path.
            if (result.RiskTier == JalvalixAiRiskTier.ReadOnly)
            {
                result.Outcome = refCheck.Matched
                    ? JalvalixAiEvaluationOutcome.Pass
                    : JalvalixAiEvaluationOutcome.Warning;
                if (!refCheck.Matched)
                {
                    result.RiskReason = AppendRisk(result.RiskReason, refCheck.MismatchDetail);
                }

                result.RequiresAllow = false;
                return result;
            }

            // Every command still here is a write, so it ends as Warning requiring ALLOW, with the
            // text chosen by whether the tier is HighWrite. For example, CLEAR_FAULTS with the ECU
            // connected and a matching reference has tier HighWrite and gets the high-impact
            // sentence.
            result.Outcome = JalvalixAiEvaluationOutcome.Warning;
            result.RequiresAllow = true;
            if (JalvalixAiSafety.IsHighImpactWrite(result.RiskTier))
            {
                result.RiskReason = AppendRisk(result.RiskReason,
                    "High-impact action — verify vehicle, ignition, battery, and backup before ALLOW.");
            }
            else
            {
                result.RiskReason = AppendRisk(result.RiskReason,
                    "Write action — operator ALLOW is required before execution.");
            }

            return result;
        }

        /// <summary>
        /// Builds one sentence of context, with placeholders for blank fields. Brand "Mercedes", a
        /// blank model, ECU "Engine", VCI connected, ECU not connected and simulation on give
        /// "Mercedes, model not set, Engine. VCI connected, ECU not connected, simulation mode." A
        /// connected ECU reports "ECU connected" whatever the VCI flag says.
        /// </summary>
        private static string BuildSituationSummary(
            string brand,
            string model,
            string ecu,
            bool vciConnected,
            bool ecuConnected,
            bool simulation)
        {
            string b = !string.IsNullOrWhiteSpace(brand) ? brand.Trim() : "brand not set";
            string m = !string.IsNullOrWhiteSpace(model) ? model.Trim() : "model not set";
            string e = !string.IsNullOrWhiteSpace(ecu) ? ecu.Trim() : "ECU not set";
            string connection = !ecuConnected
                ? (!vciConnected ? "not connected" : "VCI connected, ECU not connected")
                : "ECU connected";
            if (simulation)
            {
                connection += ", simulation mode";
            }

            return b + ", " + m + ", " + e + ". " + connection + ".";
        }

        /// <summary>
        /// Lists the tokens that need a live ECU. Evaluate is the only caller: a missing connection
        /// blocks the write tokens in this list and only annotates the read-only ones, which are
        /// READ_FAULTS, READ_PARAMETERS, START_LIVE_DATA, ACTUATOR_READ_STATUS and
        /// MERCEDES_SCN_BACKUP.
        /// </summary>
        private static bool RequiresEcuConnection(string command)
        {
            string token = BaseToken(command);
            switch (token)
            {
                case "READ_FAULTS":
                case "CLEAR_FAULTS":
                case "READ_PARAMETERS":
                case "START_LIVE_DATA":
                case "RUN_SELECTED_ACTUATOR":
                case "RUN_SELECTED_CYCLE":
                case "RUN_SELECTED_CODING":
                case "RUN_SELECTED_PROCEDURE":
                case "ACTIVATE_OUTPUT":
                case "DEACTIVATE_OUTPUT":
                case "ACTUATOR_ACTIVATE":
                case "ACTUATOR_DEACTIVATE":
                case "ACTUATOR_READ_STATUS":
                case "CYCLE_START":
                case "CYCLE_STOP":
                case "CYCLE_STEP":
                case "ROUTINE_RUN":
                case "MERCEDES_SCN_BACKUP":
                case "MERCEDES_SCN_RESTORE":
                case "MERCEDES_SCN_WRITE":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Joins sentences with one space, skipping a blank addition and never returning null.
        /// AppendRisk(null, "A.") gives "A.", and AppendRisk("A.", "B.") gives "A. B.". It also
        /// extends SituationSummary.
        /// </summary>
        private static string AppendRisk(string existing, string addition)
        {
            if (string.IsNullOrWhiteSpace(addition))
            {
                return existing ?? string.Empty;
            }

            return string.IsNullOrWhiteSpace(existing)
                ? addition
                : existing + " " + addition;
        }

        /// <summary>
        /// Only actuator, output and cycle tokens are looked up; ROUTINE_RUN and all other tokens
        /// return without changes, as does a lookup with no entry. When an entry is found, its
        /// precondition summary is appended to SituationSummary. A high-risk entry sets the tier to
        /// HighWrite, and a medium-risk entry adds the stationary-vehicle note only when the tier
        /// is already LowWrite.
        /// </summary>
        private static void AppendActuatorCycleRiskNotes(string command, string context, JalvalixAiEvaluationResult result)
        {
            string token = BaseToken(command);
            JalvalixAiActuatorCycleReference.CompareResult cmp = null;

            if (token.StartsWith("ACTUATOR_", StringComparison.Ordinal) ||
                token == "ACTIVATE_OUTPUT" ||
                token == "DEACTIVATE_OUTPUT" ||
                token == "RUN_SELECTED_ACTUATOR")
            {
                cmp = JalvalixAiActuatorCycleReference.CompareActuatorActivation(command, context);
            }
            else if (token.StartsWith("CYCLE_", StringComparison.Ordinal) || token == "RUN_SELECTED_CYCLE")
            {
                cmp = JalvalixAiActuatorCycleReference.CompareCycleStart(command, context);
            }

            if (cmp == null || cmp.Entry == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(cmp.PreconditionSummary))
            {
                result.SituationSummary = AppendRisk(result.SituationSummary, cmp.PreconditionSummary);
            }

            // The high-risk note lists the entry's safety flags joined by "/". Flags "brake" and
            // "steering" give "High-risk brake/steering — confirm ..."; with no flags the note
            // names "actuator/cycle".
            if (JalvalixAiActuatorCycleReference.IsHighRiskEntry(cmp.Entry))
            {
                result.RiskTier = JalvalixAiRiskTier.HighWrite;
                result.RiskReason = AppendRisk(result.RiskReason,
                    "High-risk " + (cmp.Entry.SafetyFlags != null && cmp.Entry.SafetyFlags.Count > 0
                        ? string.Join("/", cmp.Entry.SafetyFlags.ToArray())
                        : "actuator/cycle") +
                    " — confirm ignition, engine off, and vehicle secure before ALLOW.");
            }
            else if (JalvalixAiActuatorCycleReference.IsMediumRiskEntry(cmp.Entry) &&
                     result.RiskTier == JalvalixAiRiskTier.LowWrite)
            {
                result.RiskTier = JalvalixAiRiskTier.LowWrite;
                result.RiskReason = AppendRisk(result.RiskReason,
                    "Short actuator pulse or guided cycle — vehicle must be stationary.");
            }
        }

        /// <summary>
        /// Accepts any brand containing "mercedes" or "mb " (with a trailing space),
        /// case-insensitively. "Mercedes-Benz" and "MB trucks" match, but a bare "MB" does not. A
        /// blank brand returns false, so Mercedes-only commands are blocked until a brand is
        /// selected.
        /// </summary>
        private static bool IsMercedesBrand(string brand)
        {
            if (string.IsNullOrWhiteSpace(brand))
            {
                return false;
            }

            return brand.IndexOf("mercedes", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   brand.IndexOf("mb ", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Produces the brand label for the Mercedes-only block message: "(not set)" for a blank
        /// value, otherwise the trimmed value passed through
        /// JalvalixAiSanitize.ForEvaluationComment.
        /// </summary>
        private static string SafeEvalLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "(not set)";
            }

            return JalvalixAiSanitize.ForEvaluationComment(value.Trim());
        }
    }
}
