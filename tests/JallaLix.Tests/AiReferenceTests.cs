/*
 * Checks that the SCN write command resolves to a catalogue reference whose title, operation type,
 * source key and detail form an SCN write procedure with its dialog. It also checks that comparing
 * the selected coding row with the catalogue passes for a matching context and reports mismatches
 * when the brand or ECU differs.
 */
using Xunit;

namespace JallaLix.Tests
{
    /// <summary>SCN coding and source references answered from the sample data.</summary>
    [Collection("AI")]
    public class AiReferenceTests
    {
        /// <summary>
        /// The context is newline-separated Key=Value pairs, and SelectedCoding holds a title and a
        /// key split by " | ".
        /// </summary>
        private const string Coupe = "Brand=Mercedes-Benz\nModel=Demo Coupe\nECU=Central Gateway Demo\nECUConnected=True\nSelectedCoding=Service interval reset | mb-svc-reset";

        [Fact]
        public void ScnCommandFindsTheScnReferenceAndItsDialog()
        {
            JalvalixAiSourceReference.CanonicalReference scn = JalvalixAiSourceReference.GetReferenceForCommand("MERCEDES_SCN_WRITE", "Mercedes-Benz", "Demo Coupe", "Central Gateway Demo", string.Empty, Coupe);
            var ctx = new JalvalixScnProcedureContext { Name = scn.Title, OperationType = scn.OperationType, ProcedureId = scn.SourceKey, Detail = scn.Detail };

            Assert.True(JalvalixScnCoding.IsScnProcedure(ctx));
            Assert.Equal(JalvalixScnAction.Write, JalvalixScnCoding.DetectAction(ctx));
            Assert.StartsWith("SCN WRITE:", JalvalixScnCoding.BuildDialogMessage(ctx, JalvalixScnCoding.DetectAction(ctx)));
            // Only the brand differs from Coupe, so "brand" must be among the mismatches.
            Assert.Contains("brand", JalvalixAiSourceReference.Compare("MERCEDES_SCN_BACKUP", Coupe.Replace("Mercedes-Benz", "Priroza")).Mismatches);
        }

        [Fact]
        public void SelectedCodingRowIsComparedWithTheCatalogue()
        {
            JalvalixAiSourceReference.ReferenceCheck match = JalvalixAiSourceReference.Compare("RUN_SELECTED_CODING", Coupe);
            Assert.True(match.Matched);
            Assert.Equal("Matches canonical procedure reference: Service interval reset. 3 documented step(s).", match.Summary);

            // Only the ECU name changes, to "Engine", so the ECU type check is the one that fails.
            JalvalixAiSourceReference.ReferenceCheck wrongEcu = JalvalixAiSourceReference.Compare("RUN_SELECTED_CODING", Coupe.Replace("Central Gateway Demo", "Engine"));
            Assert.False(wrongEcu.Matched);
            Assert.Contains("expects ECU type(s) Gateway", wrongEcu.MismatchDetail);
        }
    }
}
