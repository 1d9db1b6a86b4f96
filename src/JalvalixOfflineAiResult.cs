/*
 * Plain mutable record for one local AI answer; only the three lists and the source label start
 * with values, and every other field keeps its type default.
 */
using System.Collections.Generic;

namespace JallaLix
{
    internal sealed class JalvalixOfflineAiResult
    {
        public bool Ok;
        public string Text;
        public string Error;
        public double Confidence;
        public bool Escalate;
        /// <summary>
        /// These lists start empty rather than null, so callers can add items directly.
        /// </summary>
        public List<string> LikelyCauses = new List<string>();
        public List<string> Checks = new List<string>();
        public List<string> RelatedParameters = new List<string>();
        public string Severity;
        public string FaultSummary;
        public string CustomerReport;
        public string SourceLabel = "Local AI";
        public int ResponseMs;
    }
}
