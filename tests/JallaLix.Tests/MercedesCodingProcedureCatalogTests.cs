/*
 * Loads the sample procedure catalogue for a second brand from the parent of that brand's data
 * root, after clearing the cache. It then checks the entry count, one entry's step count and
 * matching by model and ECU, where one entry matches any model and ECU. It also checks that the
 * generated index names the reset entry and leaves out the ambient light entry.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace JallaLix.Tests
{
    public class MercedesCodingProcedureCatalogTests
    {
        [Fact]
        public void SampleCatalogueLoadsFromTheDataRootAndMatchesByModelAndEcu()
        {
            string dataRoot = Path.GetDirectoryName(BrandContext.GetBrandDataRoot("mercedes"));
            // Clears the cached entries so that Load reads the files again instead of reusing an
            // earlier load.
            MercedesCodingProcedureCatalog.InvalidateCache();

            var entries = MercedesCodingProcedureCatalog.Load(dataRoot);
            var reset = entries.Single(e => e.Id == "mb-svc-reset");

            Assert.Equal(4, entries.Count);
            Assert.Equal(3, reset.Steps.Count);
            Assert.True(MercedesCodingProcedureCatalog.MatchesCurrentContext(reset, "Demo Coupe", "Central Gateway Demo"));
            Assert.False(MercedesCodingProcedureCatalog.MatchesCurrentContext(reset, "Other model", "Central Gateway Demo"));
            Assert.True(MercedesCodingProcedureCatalog.MatchesCurrentContext(entries.Single(e => e.Id == "mb-tpms-teach"), "Other model", "Any ECU"));

            string index = MercedesCodingProcedureCatalog.BuildAiProcedureIndex(dataRoot, 120);
            Assert.Contains("execution_catalog", index);
            Assert.Contains("Service interval reset | mb-svc-reset | service_reset", index);
            Assert.DoesNotContain("Ambient light colour", index);
        }
    }
}
