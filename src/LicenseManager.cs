/*
 * Decides whether this machine holds a valid licence for a brand, and answers feature and model
 * questions from the licence that passed. CheckFolders scans the brand's folders in order.
 * CheckFile refuses a file at the first failed rule: readable JSON, product name, HWID, date
 * window, at least one feature, then signature. CheckAll stores the winning licence in
 * CurrentLicense for the active brand. CheckAllBrandsAggregate checks every brand and keeps a
 * per-brand status list for ALL mode, but never puts a brand licence into CurrentLicense. The Has*
 * gates read CurrentLicense, or for a vehicle in ALL mode its brand's status, so they answer false
 * until a check has passed or the test state is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace JallaLix
{
    /// <summary>
    /// Finds and checks the JSON licence files of a brand (product and brand, HWID, validity
    /// dates, features and, last, the vendor's signature) and answers the feature gates.
    /// </summary>
    internal static class LicenseManager
    {
        /// <summary>
        /// The vendor's RSA public key (XML form). This build holds none, so the signature step
        /// refuses every licence file.
        /// </summary>
        private const string VendorPublicKeyXml = "";

        /// <summary>
        /// The HWID is computed on first request and reused for the life of the process, so later
        /// hardware changes are not seen.
        /// </summary>
        private static string _hwid;
        /// <summary>
        /// When set, CheckBrand reads no files and reports every brand as licensed with this
        /// licence.
        /// </summary>
        private static LicenseInfo _licensedStateForTests;

        /// <summary>
        /// One entry per brand profile from the last aggregate check. HasVehicleAccess and
        /// AllModeProLicenseForBrand read it.
        /// </summary>
        internal sealed class AllModeBrandLicenseStatus
        {
            public string BrandKey;
            public bool Ok;
            public string Message;
            public LicenseInfo License;
        }

        public static LicenseInfo CurrentLicense { get; private set; }
        public static List<AllModeBrandLicenseStatus> LastAllModeStatuses { get; private set; }
        /// <summary>
        /// True only when the list is non-empty and every brand both passed and carries PRO. One
        /// brand without PRO makes it false.
        /// </summary>
        public static bool AllModeAggregateProFullAccess { get; private set; }

        /// <summary>Test-only: treats <paramref name="license"/> as checked and valid for every brand; null clears it.</summary>
        internal static void SetLicensedStateForTests(LicenseInfo license)
        {
            _licensedStateForTests = license;
            CurrentLicense = license;
            // Aggregate results are dropped so that earlier ALL mode statuses cannot mix with the
            // test state.
            LastAllModeStatuses = null;
            AllModeAggregateProFullAccess = false;
        }

        public static string ExpectedProduct(string brandKey)
        {
            BrandProfile p = BrandContext.FindByKey(brandKey);
            // An unknown brand key falls back to the fixed product string. CheckFile compares it
            // with the trimmed product field, ignoring case.
            return "SelsaNex " + (p == null ? "K-SDx" : p.DisplayName + " SDx");
        }

        public static LicenseCheckResult CheckAll()
        {
            LicenseCheckResult result = CheckBrand(BrandContext.Current.Key);
            // A failed check clears CurrentLicense, which closes every feature gate that reads it.
            CurrentLicense = result.Ok ? result.License : null;
            return result;
        }

        public static LicenseCheckResult CheckAllBrandsAggregate()
        {
            LicenseCheckResult aggregate = new LicenseCheckResult();
            List<AllModeBrandLicenseStatus> statuses = new List<AllModeBrandLicenseStatus>();
            foreach (BrandProfile p in BrandContext.AllProfiles)
            {
                LicenseCheckResult r = CheckBrand(p.Key);
                statuses.Add(new AllModeBrandLicenseStatus { BrandKey = p.Key, Ok = r.Ok, Message = r.Message, License = r.License });
                // Shared folders such as the ALL folder and the exe folder are scanned once per
                // brand, so checked files are de-duplicated. Errors carry the brand's display name
                // so the same file refused per brand can be told apart.
                aggregate.CheckedFiles.AddRange(r.CheckedFiles.Where(f => !aggregate.CheckedFiles.Contains(f)));
                aggregate.Errors.AddRange(r.Errors.Select(e => p.DisplayName + ": " + e));
            }
            LastAllModeStatuses = statuses;
            AllModeAggregateProFullAccess = statuses.Count > 0 && statuses.All(s => s.Ok && HasFeature(s.License, "PRO"));
            // Passing brands are listed in profile order. Example: with two brands where only the
            // first passes, Ok is true, the message names that brand, and
            // AllModeAggregateProFullAccess is false.
            string[] ok = statuses.Where(s => s.Ok).Select(s => BrandContext.FindByKey(s.BrandKey).DisplayName).ToArray();
            aggregate.Ok = ok.Length > 0;
            aggregate.Message = aggregate.Ok ? "Licensed brands: " + string.Join(", ", ok) : "No brand has a valid licence.";
            // No brand is active yet, so no licence is current (outside the test state).
            CurrentLicense = _licensedStateForTests;
            return aggregate;
        }

        public static LicenseInfo AllModeProLicenseForBrand(string brandKey)
        {
            AllModeBrandLicenseStatus st = StatusForBrand(brandKey);
            // The brand must have passed and must carry PRO. A brand licensed only for named
            // models yields null.
            return st != null && st.Ok && HasFeature(st.License, "PRO") ? st.License : null;
        }

        private static AllModeBrandLicenseStatus StatusForBrand(string brandKey)
        {
            if (LastAllModeStatuses == null) return null;
            // Returns null before any aggregate check has run. Brand keys match ignoring case.
            return LastAllModeStatuses.FirstOrDefault(s => string.Equals(s.BrandKey, brandKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Folders searched for a brand's licence files: its settings folder, the ALL folder, the exe folder.</summary>
        public static string[] LicenseFolders(string brandKey)
        {
            // Folder order is search priority. Distinct drops repeated paths, as can happen for
            // brand key "all", so a folder is never scanned twice.
            return new[] { BrandContext.BrandSettingsDir(brandKey), BrandContext.BrandSettingsDir("all"), AppDomain.CurrentDomain.BaseDirectory }
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        private static LicenseCheckResult CheckBrand(string brandKey)
        {
            if (_licensedStateForTests != null)
                return new LicenseCheckResult { Ok = true, License = _licensedStateForTests, Message = "Licensed to " + _licensedStateForTests.customer + " (test state)." };
            // Outside the test state every call rescans the folders. Nothing is cached between
            // checks.
            return CheckFolders(brandKey, LicenseFolders(brandKey));
        }

        /// <summary>Checks every licence file (*.lic, license*.json) in the folders; the first that passes wins.</summary>
        internal static LicenseCheckResult CheckFolders(string brandKey, params string[] folders)
        {
            LicenseCheckResult result = new LicenseCheckResult();
            // Missing folders are skipped silently. An earlier folder's passing file beats
            // anything in a later folder.
            foreach (string folder in folders.Where(Directory.Exists))
            {
                // Within a folder both patterns are merged and sorted ordinally by full path, so
                // upper-case names come before lower-case ones. The first file that passes ends
                // the scan.
                foreach (string file in Directory.GetFiles(folder, "*.lic").Concat(Directory.GetFiles(folder, "license*.json")).OrderBy(f => f, StringComparer.Ordinal))
                {
                    result.CheckedFiles.Add(file);
                    LicenseInfo license;
                    string refusal = CheckFile(file, brandKey, out license);
                    if (refusal == null)
                    {
                        result.Ok = true;
                        result.License = license;
                        result.Message = "Licensed to " + license.customer + " (" + license.licenseId + ").";
                        return result;
                    }
                    result.Errors.Add(Path.GetFileName(file) + ": " + refusal);
                    // Message keeps the first refusal as the headline, while Errors collects every
                    // refused file.
                    if (result.Message == null) result.Message = refusal;
                }
            }
            if (result.Message == null)
                result.Message = "No licence file found (looked in: " + string.Join("; ", folders) + ").";
            return result;
        }

        private static string CheckFile(string file, string brandKey, out LicenseInfo license)
        {
            license = null;
            try
            {
                // Any read or JSON exception becomes a refusal text instead of ending the scan.
                license = new JavaScriptSerializer().Deserialize<LicenseInfo>(File.ReadAllText(file));
            }
            catch (Exception ex)
            {
                return "Licence file could not be read: " + ex.Message;
            }
            if (license == null) return "Licence file could not be read: it is empty.";
            // Set after parsing, so any sourcePath value in the file itself is overwritten with
            // the real path.
            license.sourcePath = file;

            string expected = ExpectedProduct(brandKey);
            if (!string.Equals((license.product ?? string.Empty).Trim(), expected, StringComparison.OrdinalIgnoreCase))
                return "Licence is for another product or brand (\"" + license.product + "\", expected \"" + expected + "\").";

            string hwid = CurrentHwid();
            // The hwids list and the single hwid field both count. Each is trimmed and compared
            // with the four-group hex id ignoring case.
            IEnumerable<string> hwids = (license.hwids ?? new string[0]).Concat(new[] { license.hwid });
            if (!hwids.Any(h => string.Equals((h ?? string.Empty).Trim(), hwid, StringComparison.OrdinalIgnoreCase)))
                return "Licence is bound to another machine (this HWID is " + hwid + ").";

            DateTime issued, expires;
            // Both dates are required. A date without a zone is read as midnight UTC at the start
            // of that day.
            if (!TryParseDate(license.issued, out issued) || !TryParseDate(license.expires, out expires))
                return "Licence dates (issued/expires) are missing or unreadable.";
            DateTime now = DateTime.UtcNow;
            if (now < issued) return "Licence is not valid before " + license.issued + ".";
            // Exact boundary instants are accepted. A date-only expires value stops at the start
            // of that day, so the named day itself is not covered.
            if (now > expires) return "Licence expired on " + license.expires + ".";

            // At least one non-blank feature is required, even though only PRO, add-on and Model:
            // names are looked up later.
            if (license.features == null || !license.features.Any(f => !string.IsNullOrWhiteSpace(f)))
                return "Licence grants no features.";

            // The signature is checked only after every content rule has passed.
            if (string.IsNullOrWhiteSpace(license.signature)) return "Licence is not signed.";
            if (VendorPublicKeyXml.Length == 0)
                return "Licence signature cannot be verified: this build holds no vendor public key.";
            if (!VerifySignature(license)) return "Licence signature is invalid.";
            return null;
        }

        private static bool TryParseDate(string text, out DateTime value)
        {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value);
        }

        private static bool VerifySignature(LicenseInfo l)
        {
            // Fields are joined with '|' in this fixed order and lists with ','. Null fields
            // become empty strings. sourcePath and signature are not part of the payload, and any
            // change to order or separators changes the bytes that are verified.
            string payload = string.Join("|", l.product, l.licenseId, l.customer, l.issuer, l.hwid,
                string.Join(",", l.hwids ?? new string[0]), string.Join(",", l.features ?? new string[0]), l.issued, l.expires);
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(VendorPublicKeyXml);
                    // Verifies an RSA signature with SHA-256 over the UTF-8 payload. The signature
                    // field must be base64.
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(payload), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(l.signature));
                }
            }
            catch
            {
                // Bad base64, an unusable key or any cryptographic error counts as an invalid
                // signature rather than throwing.
                return false;
            }
        }

        /// <summary>Hardware id of this machine: SHA-256 of the machine id (Linux) or of the sorted physical MAC addresses.</summary>
        public static string CurrentHwid()
        {
            if (_hwid != null) return _hwid;
            string source = string.Empty;
            try
            {
                // The machine id file is the first source. A read error is ignored and falls
                // through to the MAC addresses.
                if (File.Exists("/etc/machine-id")) source = File.ReadAllText("/etc/machine-id").Trim();
            }
            catch { }
            if (source.Length == 0)
            {
                try
                {
                    // Uses only Ethernet and Wi-Fi adapters. Empty and all-zero addresses are
                    // dropped, and the rest are de-duplicated and sorted so that adapter
                    // enumeration order cannot change the id.
                    source = string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        .Select(n => n.GetPhysicalAddress().ToString())
                        .Where(m => m.Length > 0 && m.Trim('0').Length > 0)
                        .Distinct().OrderBy(m => m, StringComparer.Ordinal));
                }
                catch { }
            }
            // The machine name is the last source, so an id is always produced.
            if (source.Length == 0) source = Environment.MachineName;
            using (SHA256 sha = SHA256.Create())
            {
                // SHA-256 gives 64 upper-case hex characters. Only the first 16 are used, as four
                // groups of four, e.g. "1A2B-3C4D-5E6F-7A8B".
                string hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", string.Empty);
                _hwid = string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
            }
            return _hwid;
        }

        private static bool HasFeature(LicenseInfo license, string feature)
        {
            // Feature names are trimmed and compared ignoring case, so " pro " grants PRO. A null
            // licence or feature list grants nothing.
            return license != null && license.features != null && license.features.Any(f => string.Equals((f ?? string.Empty).Trim(), feature, StringComparison.OrdinalIgnoreCase));
        }

        public static bool HasFeature(string feature)
        {
            return HasFeature(CurrentLicense, feature);
        }

        public static bool HasProFullAccess()
        {
            return HasFeature("PRO");
        }

        public static bool HasAddOnActuators()
        {
            return HasFeature("AddOnActuators");
        }

        public static bool HasAddOnCycles()
        {
            return HasFeature("AddOnCycles");
        }

        public static bool HasAddOnHelp()
        {
            return HasFeature("AddOnHelp");
        }

        private static bool GrantsModel(LicenseInfo license, string model)
        {
            // PRO grants every model. Otherwise the trimmed model must appear as a "Model:"
            // feature, e.g. model " Alpha " needs "Model:Alpha", and "model:alpha" also matches. A
            // blank model is never granted without PRO.
            return HasFeature(license, "PRO") || (!string.IsNullOrWhiteSpace(model) && HasFeature(license, "Model:" + model.Trim()));
        }

        public static bool HasModelAccess(string modelName)
        {
            return GrantsModel(CurrentLicense, modelName);
        }

        /// <summary>Model licence for a vehicle (by name or id); in ALL mode taken from the licence of the vehicle's brand.</summary>
        public static bool HasVehicleAccess(VehicleItem vehicle)
        {
            if (vehicle == null) return false;
            LicenseInfo license = CurrentLicense;
            if (BrandContext.AllBrandsSelected)
            {
                // A vehicle without a brandKey uses the current brand. If that brand failed or was
                // never checked, access is denied even when another brand is licensed.
                AllModeBrandLicenseStatus st = StatusForBrand(string.IsNullOrWhiteSpace(vehicle.brandKey) ? BrandContext.Current.Key : vehicle.brandKey);
                if (st == null || !st.Ok) return false;
                license = st.License;
            }
            // Either the vehicle's name or its id is enough to grant access.
            return GrantsModel(license, vehicle.name) || GrantsModel(license, vehicle.id);
        }

        /// <summary>The models named by "Model:&lt;name&gt;" features of the current licence.</summary>
        public static IEnumerable<string> LicensedModelFeatures()
        {
            if (CurrentLicense == null || CurrentLicense.features == null) return new string[0];
            // The prefix test ignores case, so Substring(6) strips any casing of "Model:". For
            // example "MODEL: Beta" yields "Beta". The result is a snapshot list.
            return CurrentLicense.features.Where(f => f != null && f.StartsWith("Model:", StringComparison.OrdinalIgnoreCase)).Select(f => f.Substring(6).Trim()).ToList();
        }
    }
}
