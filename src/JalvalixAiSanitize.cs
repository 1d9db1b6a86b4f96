namespace JallaLix
{
    /// <summary>
    /// Operator- and model-facing sanitizing; all go through JalvalixAiClient.SanitizeForUser,
    /// which keeps line breaks and gives the same text when run again.
    /// </summary>
    internal static class JalvalixAiSanitize
    {
        internal static string ForAiContext(string text, int max)
        {
            string clean = JalvalixAiClient.SanitizeForAiContext(text);
            return max > 0 && clean.Length > max ? clean.Substring(0, max) : clean;
        }

        internal static string ForEvaluationComment(string text)
        {
            return JalvalixAiClient.SanitizeForUser(text);
        }

        internal static string ForUserDisplay(string text)
        {
            return JalvalixAiClient.SanitizeForUser(text);
        }
    }
}
