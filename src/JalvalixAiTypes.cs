namespace JallaLix
{
    internal enum JalvalixAiRiskTier
    {
        ReadOnly,
        LowWrite,
        HighWrite,
        Blocked
    }

    internal enum JalvalixAiRouteMode
    {
        Auto,
        ForceOffline,
        SecondOpinion,
        Merge
    }

    internal enum JalvalixAiConnectionState
    {
        Unknown,
        Busy,
        Online,
        Offline,
        Failed
    }

    /// <summary>
    /// Pass and Safe are one value: the evaluation produces Pass for a matched read, and the
    /// router and comment builder test it as Safe (auto-run, "Safe read" status line).
    /// </summary>
    internal enum JalvalixAiEvaluationOutcome
    {
        Pass,
        Safe = Pass,
        Warning,
        Blocked
    }

    internal enum JalvalixScnAction
    {
        GuidedChoice,
        ReadSave,
        Restore,
        Write
    }

    /// <summary>Text stays null on failure.</summary>
    internal sealed class JalvalixAiRouterResult
    {
        public bool Ok;
        public string Text;
        public string Error;
        public int ResponseMs;
        public string ReportId;
        public string SourceLabel;
        public bool UsedOffline;
        public bool UsedCloud;
        public bool Escalated;
    }

    internal sealed class JalvalixAiCommandRouteResult
    {
        public JalvalixAiEvaluationResult Evaluation;
        public string Comment;
        public bool ShouldAutoExecute;
        public bool ShouldPromptAllow;
        public bool IsBlocked;
    }
}
