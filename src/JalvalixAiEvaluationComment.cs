/*
 * Turns an evaluation result into text for the operator. Build lists the non-blank findings under
 * a header and adds one status line chosen by the outcome. BuildBriefSafe returns a single
 * sentence for results that are to proceed.
 */
using System;
using System.Text;

namespace JallaLix
{
    internal static class JalvalixAiEvaluationComment
    {
        /// <summary>
        /// Each optional field is sanitized as it is appended, and the finished block is sanitized
        /// again after trailing whitespace is trimmed, so the header and status lines pass through
        /// the same filter. A null result yields an empty string, not a bare header.
        /// </summary>
        internal static string Build(JalvalixAiEvaluationResult result)
        {
            if (result == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            sb.AppendLine("--- AI evaluation ---");
            if (!string.IsNullOrWhiteSpace(result.SituationSummary))
            {
                sb.AppendLine("Situation: " + JalvalixAiSanitize.ForEvaluationComment(result.SituationSummary));
            }

            if (!string.IsNullOrWhiteSpace(result.ReferenceMatch))
            {
                sb.AppendLine("Reference: " + JalvalixAiSanitize.ForEvaluationComment(result.ReferenceMatch));
            }

            if (!string.IsNullOrWhiteSpace(result.RiskReason))
            {
                sb.AppendLine("Risk: " + JalvalixAiSanitize.ForEvaluationComment(result.RiskReason));
            }

            if (!string.IsNullOrWhiteSpace(result.ProposedAction))
            {
                sb.AppendLine("Proposed: " + JalvalixAiSanitize.ForEvaluationComment(result.ProposedAction));
            }

            // Outcomes other than Safe, Warning and Blocked add no status line. Safe splits on
            // IsReadOnly, so only a read-only result is described as proceeding without ALLOW.
            switch (result.Outcome)
            {
                case JalvalixAiEvaluationOutcome.Safe:
                    if (result.IsReadOnly)
                    {
                        sb.AppendLine("Status: Safe read — proceeding automatically.");
                    }
                    else
                    {
                        sb.AppendLine("Status: Evaluated safe — operator ALLOW still required before execution.");
                    }
                    break;
                case JalvalixAiEvaluationOutcome.Warning:
                    sb.AppendLine("Status: Write action — press ALLOW to confirm after reviewing the above.");
                    break;
                case JalvalixAiEvaluationOutcome.Blocked:
                    sb.AppendLine("Status: Blocked — this action will not run.");
                    break;
            }

            return JalvalixAiSanitize.ForEvaluationComment(sb.ToString().TrimEnd());
        }

        internal static string BuildBriefSafe(JalvalixAiEvaluationResult result)
        {
            if (result == null)
            {
                return string.Empty;
            }

            // The second test is needed because "mismatch" itself contains "match". "Exact match"
            // picks the catalog sentence, while "Part mismatch" passes the first test, fails the
            // second and falls through to the generic sentence.
            if (!string.IsNullOrWhiteSpace(result.ReferenceMatch) &&
                result.ReferenceMatch.IndexOf("match", StringComparison.OrdinalIgnoreCase) >= 0 &&
                result.ReferenceMatch.IndexOf("mismatch", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return "Verified against catalog for this ECU — proceeding.";
            }

            return "Evaluated as safe read-only — proceeding.";
        }
    }
}
