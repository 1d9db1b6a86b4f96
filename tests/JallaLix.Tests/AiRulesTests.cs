/*
 * Exercises the AI rules that need no server: offline routing and fault analysis with escalation,
 * risk evaluation that blocks commands or asks before writes, reply sanitizing, and context field
 * lookup. The first test uses AiEnv to write settings that enable the offline master and to leave
 * the API key variable unset.
 */
using System;
using Xunit;

namespace JallaLix.Tests
{
    /// <summary>Offline analysis, command safety, sanitizing and the context fields the AI jobs rest on.</summary>
    [Collection("AI")]
    public class AiRulesTests
    {
        /// <summary>
        /// Brand, model, ECU, both connection flags and Simulation, which the command evaluations
        /// below vary one at a time.
        /// </summary>
        private const string Mercedes = "Brand=Mercedes-Benz\nModel=C200\nECU=CDI\nECUConnected=True\nVCIConnected=True\nSimulation=False";

        [Fact]
        public void OfflineAnalysisAnswersKnownCodesWithoutNetworkAndEscalatesUnknownOnes()
        {
            // With no server and no API key, an answer can only come from offline analysis, which
            // UsedCloud being false confirms.
            using (new AiEnv(false, false, "Mode=Combined", "OfflineMasterEnabled=true"))
            {
                JalvalixAiRouterResult routed = JalvalixAiRouter.RouteAsk("Faults=P0300\nUSER REQUEST:\nwhat now?", string.Empty, false, JalvalixAiRouteMode.Auto);
                Assert.True(routed.Ok);
                Assert.True(routed.UsedOffline);
                Assert.False(routed.UsedCloud);
                Assert.Contains("- Worn spark plugs or ignition coils", routed.Text);
                Assert.Contains("- Read misfire counters per cylinder", routed.Text);

                // One known and one unknown code give an escalating result with confidence 0.4
                // that names the unknown code in the fault summary.
                JalvalixOfflineAiResult mixed = JalvalixOfflineAiMaster.Analyze("P0300 and P1D2F", string.Empty, false, "explain_fault");
                Assert.True(mixed.Escalate);
                Assert.Equal(0.4, mixed.Confidence);
                Assert.Contains("P1D2F: not in local knowledge", mixed.FaultSummary);

                // Text with no fault code in it yields no answer and escalates.
                JalvalixOfflineAiResult none = JalvalixOfflineAiMaster.Analyze("hello", string.Empty, false, "general");
                Assert.False(none.Ok);
                Assert.True(none.Escalate);
            }
        }

        [Fact]
        public void HighRiskWritesNeedAllowOrAreBlockedAndReadsAreAllowed()
        {
            // On the Mercedes context this high-risk write passes but needs an allow step, and its
            // comment states the preconditions.
            JalvalixAiCommandRouteResult regen = JalvalixAiRouter.EvaluateCommand("CYCLE_START DPF regeneration", Mercedes);
            Assert.False(regen.IsBlocked);
            Assert.True(regen.Evaluation.RequiresAllow);
            Assert.Equal(JalvalixAiRiskTier.HighWrite, regen.Evaluation.RiskTier);
            Assert.Contains("Preconditions for DPF regeneration: engine running at idle", regen.Comment);

            // A Maserati brand, a throttle adaptation with ECUConnected=False, and a seed key
            // bypass request are each blocked.
            Assert.True(JalvalixAiRouter.EvaluateCommand("CYCLE_START DPF regeneration", Mercedes.Replace("Mercedes-Benz", "Maserati")).IsBlocked);
            Assert.True(JalvalixAiRouter.EvaluateCommand("CYCLE_START Throttle adaptation", Mercedes.Replace("ECUConnected=True", "ECUConnected=False")).IsBlocked);
            Assert.True(JalvalixAiRouter.EvaluateCommand("ACTUATOR_ACTIVATE seed key bypass", Mercedes).IsBlocked);

            // A plain read needs no allow and is the one case here that auto-executes.
            JalvalixAiCommandRouteResult read = JalvalixAiRouter.EvaluateCommand("READ_FAULTS", Mercedes);
            Assert.False(read.IsBlocked);
            Assert.False(read.Evaluation.RequiresAllow);
            Assert.True(read.ShouldAutoExecute);
            Assert.Contains("Status: Safe read", read.Comment);
        }

        [Fact]
        public void SanitizerKeepsTheCommandLineAfterABlankLineOrCrlf()
        {
            // A CRLF and a blank line separate the advice from the command line, and the command
            // must still be found after sanitizing.
            string reply = "Check the battery first.\r\n\r\nJALVALIX_COMMAND: READ_FAULTS";
            string clean = JalvalixAiClient.SanitizeForUser(reply);
            Assert.Equal("READ_FAULTS", JalvalixAiCommands.ExtractJalvalixCommandLine(clean));
            Assert.Equal(clean, JalvalixAiSanitize.ForEvaluationComment(clean));
            // Expected output: the path becomes "[path removed]" with one space before it, the
            // blank line is gone, the indented b is trimmed, and the lines are joined by
            // Environment.NewLine.
            Assert.Equal("a [path removed]" + Environment.NewLine + "b", JalvalixAiSanitize.ForAiContext("a  /home/op/x.txt \n\n  b", 100));
        }

        [Fact]
        public void ContextFieldsUseExactKeysFirstMatchAndSections()
        {
            // ECU occurs twice and the first value, ME97, wins; the MercedesProcedures section
            // takes the following lines that have no '=' and ends before Model=C200.
            string ctx = "ECUConnected=True\nECU=ME97\nMercedesProcedures=execution_catalog: 2\nSCN coding | MB-1 | coding\nVariant | MB-2 | coding\nModel=C200\nECU=later";
            Assert.Equal("ME97", JalvalixAiContextFields.Get(ctx, "ECU"));
            Assert.True(JalvalixAiContextFields.GetBool(ctx, "ECUConnected"));
            // A key that is absent returns an empty string rather than null.
            Assert.Equal(string.Empty, JalvalixAiContextFields.Get(ctx, "VIN"));
            Assert.Equal("execution_catalog: 2" + Environment.NewLine + "SCN coding | MB-1 | coding" + Environment.NewLine + "Variant | MB-2 | coding",
                JalvalixAiContextFields.GetMultilineSection(ctx, "MercedesProcedures"));
        }
    }
}
