/*
 * Checks whether a string is a well-formed 17-character VIN and finds the catalogue model whose
 * ECU-listed prefix is the longest start of that VIN. LoadCatalogue reads vehicles.json from a
 * brand data folder. It returns an empty list when the file is missing or unreadable, so callers
 * get no exception from it. CreateDetectOption builds a sentinel vehicle that stands for the
 * detect action in model lists, and IsDetectOption recognises it by its reserved id so that
 * matching skips it. MatchVehicle and BrandSupportsVinDetect both gather prefixes through
 * Prefixes, which merges each ECU's list field with its single-value field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace JallaLix
{
    /// <summary>Outcome of matching a VIN against the vehicle catalogue.</summary>
    public sealed class JalvalixVinMatchResult
    {
        /// <summary>
        /// True only when a model matched, and only then are MatchedModelId and MatchedModelName
        /// set. Message is filled on both success and failure.
        /// </summary>
        public bool Success { get; set; }
        public string MatchedModelId { get; set; }
        public string MatchedModelName { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// VIN-based model detection: the "Detect (VIN)" model entry and matching a VIN against the
    /// VIN prefixes (vinPrefix / vinPrefixes) the ECUs of the catalogue carry.
    /// </summary>
    public static class JalvalixVinDetect
    {
        /// <summary>
        /// Reserved id of the detect entry. Its ECU list is empty, so it never contributes a
        /// prefix.
        /// </summary>
        private const string DetectOptionId = "__VIN_DETECT__";
        /// <summary>
        /// Accepts 17 digits or upper-case letters other than I, O and Q. Callers trim and
        /// upper-case the input before testing it, so lower-case input still passes.
        /// </summary>
        private static readonly Regex VinPattern = new Regex("^[A-HJ-NPR-Z0-9]{17}$");

        public static bool IsPlausibleVin(string vin)
        {
            // Null is rejected before Trim is reached. Surrounding whitespace and lower case do
            // not make a VIN implausible.
            return vin != null && VinPattern.IsMatch(vin.Trim().ToUpperInvariant());
        }

        public static VehicleItem CreateDetectOption()
        {
            return new VehicleItem { id = DetectOptionId, name = "Detect (VIN)", ecus = new List<EcuCatalogItem>() };
        }

        public static bool IsDetectOption(VehicleItem vehicle)
        {
            return vehicle != null && string.Equals(vehicle.id, DetectOptionId, StringComparison.Ordinal);
        }

        /// <summary>True when the brand's catalogue (or, for "all", any brand's) carries VIN prefixes.</summary>
        public static bool BrandSupportsVinDetect(string brandKey, string dataDir)
        {
            // In "all" mode every brand profile's own data root is loaded and dataDir is ignored.
            // A single brand with any non-blank prefix is enough to return true.
            if (string.Equals(brandKey, "all", StringComparison.OrdinalIgnoreCase))
                return BrandContext.AllProfiles.Any(p => LoadCatalogue(BrandContext.GetBrandDataRoot(p.Key)).Any(v => Prefixes(v).Any()));
            return LoadCatalogue(dataDir).Any(v => Prefixes(v).Any());
        }

        /// <summary>The listed model whose VIN prefix is the longest start of the VIN; the catalogue in dataDir when no list is given.</summary>
        public static JalvalixVinMatchResult MatchVehicle(string brandKey, string dataDir, List<VehicleItem> vehicles, string vin)
        {
            if (!IsPlausibleVin(vin))
                return new JalvalixVinMatchResult { Message = "Invalid VIN. Enter exactly 17 valid characters (A-HJ-NPR-Z0-9)." };
            string v17 = vin.Trim().ToUpperInvariant();
            VehicleItem best = null;
            int bestLength = 0;
            // A null list falls back to the catalogue in dataDir. The strict greater-than keeps
            // the earlier vehicle when two prefixes have equal length. Example: with prefixes
            // "ABC" and "ABC12", VIN "ABC12345678901234" matches "ABC12" at length 5.
            foreach (VehicleItem vehicle in vehicles ?? LoadCatalogue(dataDir))
            {
                // Null entries, hidden aliases and the detect sentinel are never candidates.
                if (vehicle == null || vehicle.hiddenAlias || IsDetectOption(vehicle)) continue;
                foreach (string prefix in Prefixes(vehicle))
                {
                    if (prefix.Length > bestLength && v17.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        best = vehicle;
                        bestLength = prefix.Length;
                    }
                }
            }
            if (best == null)
                return new JalvalixVinMatchResult { Message = "No model in the catalogue matches VIN " + v17 + "." };
            return new JalvalixVinMatchResult { Success = true, MatchedModelId = best.id, MatchedModelName = best.name, Message = "VIN " + v17 + " matches " + best.name + "." };
        }

        private static IEnumerable<string> Prefixes(VehicleItem vehicle)
        {
            // Null ECU lists and null ECUs are skipped, and the single vinPrefix is appended after
            // the list. Blank values are dropped, and the rest are trimmed and upper-cased so they
            // compare ordinally with the normalised VIN. Duplicates stay, which does not change
            // the longest match.
            return (vehicle.ecus ?? new List<EcuCatalogItem>())
                .Where(e => e != null)
                .SelectMany(e => (e.vinPrefixes ?? new List<string>()).Concat(new[] { e.vinPrefix }))
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim().ToUpperInvariant());
        }

        private static List<VehicleItem> LoadCatalogue(string dataDir)
        {
            try
            {
                // A null dataDir becomes empty, so the lookup falls back to a relative
                // "vehicles.json" in the current directory.
                string path = Path.Combine(dataDir ?? string.Empty, "vehicles.json");
                if (!File.Exists(path)) return new List<VehicleItem>();
                VehicleCatalog catalogue = new JavaScriptSerializer().Deserialize<VehicleCatalog>(File.ReadAllText(path));
                return catalogue == null || catalogue.vehicles == null ? new List<VehicleItem>() : catalogue.vehicles;
            }
            catch
            {
                // Any read or parse failure is treated like a missing file, so a broken catalogue
                // shows up only as "no model matches".
                return new List<VehicleItem>();
            }
        }
    }
}
