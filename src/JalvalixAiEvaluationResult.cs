/*
 * Holds the verdict for one evaluated command as public fields: the outcome, the read-only and
 * ALLOW flags, a risk tier, and text fields that start empty rather than null.
 */
namespace JallaLix
{
    internal sealed class JalvalixAiEvaluationResult
    {
        public JalvalixAiEvaluationOutcome Outcome;
        public bool IsReadOnly;
        public bool RequiresAllow;
        public JalvalixAiRiskTier RiskTier;
        public string SituationSummary = string.Empty;
        public string RiskReason = string.Empty;
        public string ProposedAction = string.Empty;
        public string ReferenceMatch = string.Empty;
        public string Command = string.Empty;
    }
}
