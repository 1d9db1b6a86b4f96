/*
 * Checks that each way a licence can be refused gives its own message and grants nothing, and that
 * the full search finds a licence file in the brand's settings folder. LicenceJson builds a
 * licence object for the default brand, bound to this machine's hardware id and valid from ten
 * days ago to ten days ahead. It can replace one field, then serializes the object to JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

// The licence state is process-wide (LicenseManager is static), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JallaLix.Tests
{
    public class LicenseTests
    {
        private static string LicenceJson(string field, string value)
        {
            var l = new Dictionary<string, object>
            {
                { "product", LicenseManager.ExpectedProduct("priroza") },
                { "licenseId", "L-1" },
                { "customer", "Workshop" },
                { "issuer", "Vendor" },
                { "hwid", LicenseManager.CurrentHwid() },
                { "features", new[] { "PRO" } },
                { "issued", DateTime.UtcNow.AddDays(-10).ToString("yyyy-MM-dd") },
                { "expires", DateTime.UtcNow.AddDays(10).ToString("yyyy-MM-dd") },
                { "signature", Convert.ToBase64String(new byte[256]) }
            };
            // A null field leaves the object unchanged; a field with a null value, as in the
            // features row, stores null in that field.
            if (field != null) l[field] = value;
            return new JavaScriptSerializer().Serialize(l);
        }

        /// <summary>
        /// Each row writes at most one file into an empty temporary folder; a file with neither
        /// field nor value gets text that is not JSON.
        /// </summary>
        [Theory]
        [InlineData(null, null, null, "No licence file found")]
        [InlineData("license.json", null, null, "could not be read")]
        [InlineData("license.json", "product", "SelsaNex Other SDx", "another product or brand")]
        [InlineData("customer.lic", "hwid", "0000-0000-0000-0000", "bound to another machine")]
        [InlineData("license.json", "expires", "2020-01-01", "expired on 2020-01-01")]
        [InlineData("license.json", "features", null, "grants no features")]
        [InlineData("license.json", "licenseId", "L-1", "no vendor public key")]
        public void EachRefusalHasItsOwnMessageAndGrantsNothing(string file, string field, string value, string message)
        {
            // A GUID-named folder keeps the runs apart and holds nothing besides the file this row
            // writes.
            string dir = Path.Combine(Path.GetTempPath(), "jl-lic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                if (file != null)
                    File.WriteAllText(Path.Combine(dir, file), field == null && value == null ? "{ not json" : LicenceJson(field, value));

                LicenseCheckResult r = LicenseManager.CheckFolders("priroza", dir);

                Assert.False(r.Ok);
                Assert.Null(r.License);
                Assert.Contains(message, r.Message);
                // A written file counts as checked even when it cannot be read; with no file,
                // nothing is checked.
                Assert.Equal(file == null ? 0 : 1, r.CheckedFiles.Count);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void CheckAllFindsTheBrandsLicenceFileAndLeavesEveryGateClosed()
        {
            // Starts from no licensed state, so nothing left by an earlier test opens a gate.
            LicenseManager.SetLicensedStateForTests(null);
            string key = BrandContext.Current.Key;
            string path = Path.Combine(BrandContext.BrandSettingsDir(key), "license-test-" + Guid.NewGuid().ToString("N") + ".json");
            // The product matches the current brand, yet refusal is still expected, as the
            // unchanged licence in the licenseId row of the theory is refused too.
            File.WriteAllText(path, LicenceJson("product", LicenseManager.ExpectedProduct(key)));
            try
            {
                LicenseCheckResult r = LicenseManager.CheckAll();

                Assert.False(r.Ok);
                // CheckedFiles holds full paths, so this random file name shows that the brand
                // settings folder was searched.
                Assert.Contains(path, r.CheckedFiles);
                Assert.Null(LicenseManager.CurrentLicense);
                Assert.False(LicenseManager.HasProFullAccess());
                Assert.False(LicenseManager.HasVehicleAccess(new VehicleItem { id = "demo-gt", name = "Demo GT" }));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
