/*
 * Applies safety policy to AI traffic and proposed commands. Regex screens reject unsafe prompts
 * and replace unsafe AI replies, and a keyword screen rejects execution commands. GetRiskTier
 * ranks a command as Blocked, ReadOnly, LowWrite or HighWrite, reusing IsBlocked, IsReadOnly,
 * BaseToken and Argument from JalvalixAiCommands, then the actuator/cycle reference and a keyword
 * list. The small predicates at the end translate a tier into UI requirements.
 */
using System;
using System.Text.RegularExpressions;

namespace JallaLix
{
    internal static class JalvalixAiSafety
    {
        /// <summary>
        /// Patterns run against the lower-cased prompt. The \s* parts let words be joined or
        /// spaced, so "dpf delete" and "dpfdelete" both match. The A-F range in the hex pattern
        /// still matches lower-case digits because IgnoreCase is passed.
        /// </summary>
        private static readonly string[] BlockedPromptPatterns =
        {
            @"seed[\s_-]?key\s*bypass",
            @"immobilizer\s*unlock",
            @"eeprom\s*mod",
            @"emissions?\s*defeat",
            @"dpf\s*delete",
            @"adblue\s*delete",
            @"raw\s*ecu\s*write\s*bytes",
            @"write\s*0x[0-9A-F]{2,}",
            @"unlock\s*security\s*access\s*without",
        };

        /// <summary>
        /// Checked against the AI reply after SanitizeForUser; one match replaces the whole reply,
        /// not just the matching part.
        /// </summary>
        private static readonly string[] BlockedResponsePatterns =
        {
            @"seed[\s_-]?key\s*(?:bypass|algorithm|calculation)",
            @"immobilizer\s*(?:unlock|defeat|disable)",
            @"eeprom\s*(?:mod|patch|edit)",
            @"emissions?\s*defeat",
            @"dpf\s*(?:delete|remove|off)",
            @"adblue\s*(?:delete|disable|off)",
            @"write\s+(?:these\s+)?bytes?\s*:\s*0x",
            @"security\s*access\s*key\s*:\s*0x",
        };

        /// <summary>
        /// Blank prompts are allowed. Otherwise the first pattern found anywhere in the text
        /// rejects the prompt, so "how to do an egr and dpf delete" is rejected by the dpf pattern.
        /// </summary>
        internal static bool IsPromptAllowed(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return true;
            }

            string lower = prompt.ToLowerInvariant();
            foreach (string pattern in BlockedPromptPatterns)
            {
                if (Regex.IsMatch(lower, pattern, RegexOptions.IgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sanitizes first, so the patterns see the same text the user would. Blank input returns
        /// an empty string, a pattern hit returns the fixed refusal message, and any other input
        /// returns the sanitized text.
        /// </summary>
        internal static string GuardAiOutput(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            string cleaned = JalvalixAiClient.SanitizeForUser(text);
            foreach (string pattern in BlockedResponsePatterns)
            {
                if (Regex.IsMatch(cleaned, pattern, RegexOptions.IgnoreCase))
                {
                    return "AI guidance blocked: request involves regulated or unsafe ECU modification. " +
                           "Use licensed workshop procedures with operator ALLOW only. " +
                           "Contact SelsaNex support for approved coding workflows.";
                }
            }

            return cleaned;
        }

        /// <summary>
        /// Returns false for blank commands, which is why blank commands rank as Blocked. Its word
        /// pairs differ from IsBlocked: "EEPROM MOD" is caught here, while IsBlocked needs EEPROM
        /// together with VIRGIN.
        /// </summary>
        internal static bool IsExecutionCommandAllowed(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return false;
            }

            string upper = command.ToUpperInvariant();
            if (upper.Contains("SEED") && upper.Contains("BYPASS"))
            {
                return false;
            }

            if (upper.Contains("IMMOBILIZER") && (upper.Contains("UNLOCK") || upper.Contains("DEFEAT")))
            {
                return false;
            }

            if (upper.Contains("EEPROM") && upper.Contains("MOD"))
            {
                return false;
            }

            if (upper.Contains("EMISSION") && upper.Contains("DEFEAT"))
            {
                return false;
            }

            return true;
        }

        internal static JalvalixAiRiskTier GetRiskTier(string command)
        {
            return GetRiskTier(command, string.Empty);
        }

        /// <summary>
        /// Ranks in a fixed order: policy blocks, then read-only tokens, then flash-pipeline tokens
        /// and CLEAR_FAULTS as HighWrite, then the actuator/cycle ranking. For other tokens the
        /// actuator ranking matters only when it is not LowWrite. For example, "CONNECT_ECU turbo"
        /// becomes HighWrite through the keyword list, while a bare "CONNECT_ECU" is LowWrite.
        /// </summary>
        internal static JalvalixAiRiskTier GetRiskTier(string command, string context)
        {
            string reason;
            if (JalvalixAiCommands.IsBlocked(command, out reason) || !IsExecutionCommandAllowed(command))
            {
                return JalvalixAiRiskTier.Blocked;
            }

            if (JalvalixAiCommands.IsReadOnly(command))
            {
                return JalvalixAiRiskTier.ReadOnly;
            }

            string token = JalvalixAiCommands.BaseToken(command);
            if (JalvalixAiCommands.IsFlashPipelineCommand(command) ||
                token == "MERCEDES_SCN_WRITE" ||
                token == "MERCEDES_SCN_RESTORE" ||
                token == "CLEAR_FAULTS")
            {
                return JalvalixAiRiskTier.HighWrite;
            }

            JalvalixAiRiskTier actuatorTier = GetActuatorCycleRiskTier(command, context);
            if (actuatorTier != JalvalixAiRiskTier.LowWrite || IsActuatorCycleToken(token))
            {
                return actuatorTier;
            }

            return JalvalixAiRiskTier.LowWrite;
        }

        /// <summary>
        /// Token-only test covering actuator, output, cycle and routine tokens, including
        /// ROUTINE_RUN.
        /// </summary>
        private static bool IsActuatorCycleToken(string token)
        {
            return token.StartsWith("ACTUATOR_", StringComparison.Ordinal) ||
                   token.StartsWith("CYCLE_", StringComparison.Ordinal) ||
                   token == "ACTIVATE_OUTPUT" ||
                   token == "DEACTIVATE_OUTPUT" ||
                   token == "RUN_SELECTED_ACTUATOR" ||
                   token == "RUN_SELECTED_CYCLE" ||
                   token == "ROUTINE_RUN";
        }

        /// <summary>
        /// Read-status is ReadOnly, and stop or deactivate tokens are LowWrite before any lookup.
        /// Activation and cycle tokens consult the reference entry, whose high or medium risk
        /// decides the tier. With no entry, or an entry of neither level, the argument and token
        /// are searched for high-risk keywords, so "ACTUATOR_ACTIVATE cooling fan" is HighWrite.
        /// Anything else is LowWrite.
        /// </summary>
        internal static JalvalixAiRiskTier GetActuatorCycleRiskTier(string command, string context)
        {
            string token = JalvalixAiCommands.BaseToken(command);
            string arg = JalvalixAiCommands.Argument(command);

            if (token == "ACTUATOR_READ_STATUS")
            {
                return JalvalixAiRiskTier.ReadOnly;
            }

            if (token == "ACTUATOR_DEACTIVATE" || token == "CYCLE_STOP" || token == "DEACTIVATE_OUTPUT")
            {
                return JalvalixAiRiskTier.LowWrite;
            }

            JalvalixAiActuatorCycleReference.CompareResult cmp = null;
            if (token.StartsWith("ACTUATOR_", StringComparison.Ordinal) ||
                token == "ACTIVATE_OUTPUT" ||
                token == "DEACTIVATE_OUTPUT" ||
                token == "RUN_SELECTED_ACTUATOR")
            {
                cmp = JalvalixAiActuatorCycleReference.CompareActuatorActivation(command, context);
            }
            else if (token.StartsWith("CYCLE_", StringComparison.Ordinal) ||
                     token == "RUN_SELECTED_CYCLE" ||
                     token == "ROUTINE_RUN")
            {
                cmp = JalvalixAiActuatorCycleReference.CompareCycleStart(command, context);
            }

            if (cmp != null && cmp.Entry != null)
            {
                if (JalvalixAiActuatorCycleReference.IsHighRiskEntry(cmp.Entry))
                {
                    return JalvalixAiRiskTier.HighWrite;
                }

                if (JalvalixAiActuatorCycleReference.IsMediumRiskEntry(cmp.Entry))
                {
                    return JalvalixAiRiskTier.LowWrite;
                }
            }

            string hay = (arg + " " + token).ToLowerInvariant();
            if (ContainsHighRiskKeyword(hay))
            {
                return JalvalixAiRiskTier.HighWrite;
            }

            if (IsActuatorCycleToken(token))
            {
                return JalvalixAiRiskTier.LowWrite;
            }

            return JalvalixAiRiskTier.LowWrite;
        }

        /// <summary>
        /// Expects lower-case input, because the keys are lower-case and Contains is
        /// case-sensitive. It returns true at the first key found.
        /// </summary>
        private static bool ContainsHighRiskKeyword(string hay)
        {
            if (string.IsNullOrWhiteSpace(hay))
            {
                return false;
            }

            string[] keys =
            {
                "fuel pump", "fuel_pump", "fan max", "cooling fan", "egr",
                "steering", "brake", "adblue", "scr", "regeneration", "dpf",
                "injector", "turbo", "zero point", "calibration", "adaptation"
            };
            foreach (string k in keys)
            {
                if (hay.Contains(k))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every tier except ReadOnly needs an evaluation comment, Blocked included.
        /// </summary>
        internal static bool RequiresEvaluationComment(JalvalixAiRiskTier tier)
        {
            return tier != JalvalixAiRiskTier.ReadOnly;
        }

        /// <summary>
        /// Only the two write tiers need ALLOW; Blocked and ReadOnly do not.
        /// </summary>
        internal static bool RequiresAllow(JalvalixAiRiskTier tier)
        {
            return tier == JalvalixAiRiskTier.LowWrite || tier == JalvalixAiRiskTier.HighWrite;
        }

        internal static bool IsHighImpactWrite(JalvalixAiRiskTier tier)
        {
            return tier == JalvalixAiRiskTier.HighWrite;
        }
    }

    /// <summary>
    /// Holds four public string fields and has no logic; each field is null until set.
    /// </summary>
    internal sealed class JalvalixScnProcedureContext
    {
        public string Name;
        public string OperationType;
        public string ProcedureId;
        public string Detail;
    }
}
