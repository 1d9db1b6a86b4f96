/*
 * Calls the VIN matcher directly against the priroza data folder, without the form.
 */
using System.IO;
using Xunit;

namespace JallaLix.Tests
{
    public class VinDetectTests
    {
        private static readonly string Priroza = BrandContext.GetBrandDataRoot("priroza");

        [Fact]
        public void SampleVinSelectsItsModelFromTheCatalogue()
        {
            Assert.True(File.Exists(Path.Combine(Priroza, "vehicles.json")));
            Assert.True(JalvalixVinDetect.BrandSupportsVinDetect("priroza", Priroza));

            // The lower-case VIN still matches Demo Spider, so the match does not depend on letter
            // case here.
            JalvalixVinMatchResult m = JalvalixVinDetect.MatchVehicle("priroza", Priroza, null, "zprsp2a0000012345");

            Assert.True(m.Success);
            Assert.Equal("demo-spider", m.MatchedModelId);
            Assert.Equal("Demo Spider", m.MatchedModelName);
        }

        [Theory]
        [InlineData("ZPRGT1A000001234", false)]
        [InlineData("ZPRGT1I0000012345", false)]
        [InlineData("ZZZAB1C2345678901", true)]
        public void ImplausibleOrUnknownVinMatchesNothing(string vin, bool plausible)
        {
            // The first VIN has 16 characters and the second differs from the sample only in its
            // seventh character, and both are expected to be implausible; the third is plausible
            // yet unknown, and none of the three may match.
            JalvalixVinMatchResult m = JalvalixVinDetect.MatchVehicle("priroza", Priroza, null, vin);

            Assert.False(m.Success);
            Assert.Null(m.MatchedModelId);
            Assert.Equal(plausible, JalvalixVinDetect.IsPlausibleVin(vin));
        }
    }
}
