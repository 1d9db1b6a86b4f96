/*
 * Holds the program-wide brand selection and derives every per-brand path, title and file prefix
 * from it. The static constructor restores the key saved in last-brand.txt through SetBrand, which
 * either enters ALL mode or picks a concrete profile. In ALL mode, a later
 * SetRuntimeBrandForAllMode call chooses the brand that Current reports. Data paths, report
 * prefixes and the icon follow Current, while the settings folder and product title follow the
 * selection, so in ALL mode the two can differ.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace JallaLix
{
    /// <summary>
    /// One brand the program can be switched to: its key (data folder name) and the texts and
    /// folder names that differ per brand.
    /// </summary>
    public sealed class BrandProfile
    {
        /// <summary>
        /// Key is also the folder name under brands and under the per-user settings folder.
        /// </summary>
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public string BackendForwardBrandName { get; set; }
        public string DefaultModelFallbackName { get; set; }
        public string DevModeEnvironmentVariable { get; set; }
        public string ReportFilePrefix { get; set; }
        public string SessionLogSubfolder { get; set; }

        public override string ToString()
        {
            return DisplayName ?? string.Empty;
        }
    }

    /// <summary>
    /// The selected brand (or ALL mode), the runtime brand picked by a model in ALL mode, and the
    /// brand's data root, settings location, titles and logo.
    /// </summary>
    public static class BrandContext
    {
        /// <summary>
        /// Every brand the program knows. AllProfiles narrows this list to brands with data on
        /// disk, while FindByKey and FindByDisplayName search the whole list.
        /// </summary>
        private static readonly BrandProfile[] KnownProfiles =
        {
            Profile("priroza", "Priroza"),
            Profile("maserati", "Maserati"),
            Profile("lamborghini", "Lamborghini"),
            Profile("astonmartin", "Aston Martin"),
            Profile("mercedes", "Mercedes-Benz")
        };

        /// <summary>
        /// Current reports this profile in ALL mode until a runtime brand is set. It is not in
        /// KnownProfiles, so FindByKey("all") returns null.
        /// </summary>
        private static readonly BrandProfile AllProfile = Profile("all", "ALL");

        private static List<BrandProfile> _available;
        private static BrandProfile _selected;
        private static BrandProfile _runtime;
        private static bool _allSelected;

        static BrandContext()
        {
            SetBrand(LoadLastBrandKey());
        }

        private static BrandProfile Profile(string key, string displayName)
        {
            // Spaces and hyphens are removed for file names: "Mercedes-Benz" gives report prefix
            // "MercedesBenz_SDx", and key "mercedes" gives "SDX_MERCEDES_DEV".
            string prefix = displayName.Replace(" ", string.Empty).Replace("-", string.Empty);
            return new BrandProfile
            {
                Key = key,
                DisplayName = displayName,
                BackendForwardBrandName = displayName,
                DefaultModelFallbackName = prefix + "_Vehicle",
                DevModeEnvironmentVariable = "SDX_" + key.ToUpperInvariant() + "_DEV",
                ReportFilePrefix = prefix + "_SDx",
                SessionLogSubfolder = prefix
            };
        }

        /// <summary>The runtime brand; in ALL mode before a model is picked, a profile keyed "all".</summary>
        public static BrandProfile Current
        {
            get { return _allSelected ? (_runtime ?? AllProfile) : _selected; }
        }

        /// <summary>Brands whose catalogue (Data/brands/&lt;key&gt;/vehicles.json) ships with this install.</summary>
        public static IReadOnlyList<BrandProfile> AllProfiles
        {
            get
            {
                // Computed once and cached, so brand folders added while the program runs are not
                // seen.
                if (_available == null)
                    _available = KnownProfiles.Where(p => File.Exists(Path.Combine(GetBrandDataRoot(p.Key), "vehicles.json"))).ToList();
                return _available;
            }
        }

        public static bool AllBrandsSelected
        {
            get { return _allSelected; }
        }

        public static bool AllModeWithoutRuntimeBrand
        {
            get { return _allSelected && _runtime == null; }
        }

        /// <summary>"all" enters ALL mode; an unknown key falls back to the first available brand.</summary>
        public static void SetBrand(string key)
        {
            _runtime = null;
            // ALL mode needs more than one available brand. With one or none, "all" falls through
            // to the line below, where FindByKey finds nothing and the first available brand is
            // chosen, or the first known brand when none is available.
            _allSelected = string.Equals(key, "all", StringComparison.OrdinalIgnoreCase) && AllProfiles.Count > 1;
            // In ALL mode _selected keeps its previous value, which is null if the first call
            // entered ALL mode. The members that read it test _allSelected first.
            if (_allSelected) return;
            _selected = FindByKey(key) ?? AllProfiles.FirstOrDefault() ?? KnownProfiles[0];
        }

        public static void SetRuntimeBrandForAllMode(string key)
        {
            // An unknown key stores null, so Current falls back to the ALL profile. Outside ALL
            // mode the value is kept, but Current ignores it, and the next SetBrand clears it.
            _runtime = FindByKey(key);
        }

        public static bool IsAllBrandDisplayName(string name)
        {
            return string.Equals((name ?? string.Empty).Trim(), AllProfile.DisplayName, StringComparison.OrdinalIgnoreCase);
        }

        public static BrandProfile FindByDisplayName(string name)
        {
            string n = (name ?? string.Empty).Trim();
            // Searches every known profile, including those without data on disk, and never
            // matches the ALL profile.
            return KnownProfiles.FirstOrDefault(p => string.Equals(p.DisplayName, n, StringComparison.OrdinalIgnoreCase));
        }

        public static BrandProfile FindByKey(string key)
        {
            string k = (key ?? string.Empty).Trim();
            return KnownProfiles.FirstOrDefault(p => string.Equals(p.Key, k, StringComparison.OrdinalIgnoreCase));
        }

        public static string GetBrandDataRoot()
        {
            return GetBrandDataRoot(Current.Key);
        }

        public static string GetBrandDataRoot(string key)
        {
            // A blank key maps to the "all" folder. Other keys are trimmed and lower-cased, so "
            // Maserati " resolves to brands\maserati under the application data root.
            return Path.Combine(JalvalixAiSourceReference.ResolveAppDataRoot(), "brands", string.IsNullOrWhiteSpace(key) ? "all" : key.Trim().ToLowerInvariant());
        }

        private static string UserRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelsaNex");
        }

        /// <summary>Per-brand folder for settings, reports, backups and licence files; follows the selected brand (ALL has its own).</summary>
        public static string BrandSettingsDir()
        {
            // Uses the selection, not the runtime brand, so in ALL mode settings stay in the "all"
            // folder whichever model's brand is active.
            return BrandSettingsDir(_allSelected ? AllProfile.Key : _selected.Key);
        }

        public static string BrandSettingsDir(string key)
        {
            string dir = Path.Combine(UserRoot(), key);
            // Creation errors are ignored, and the path is returned whether or not the folder
            // exists.
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        public static string BrandSettingsPath()
        {
            return Path.Combine(BrandSettingsDir(), "settings.ini");
        }

        /// <summary>The single settings file used before settings were kept per brand; read only.</summary>
        public static string BrandLegacySettingsPath()
        {
            return Path.Combine(UserRoot(), "settings.ini");
        }

        private static string LastBrandPath()
        {
            return Path.Combine(UserRoot(), "last-brand.txt");
        }

        private static string LoadLastBrandKey()
        {
            try
            {
                // A missing or unreadable file gives an empty key, which SetBrand turns into the
                // first available brand.
                if (File.Exists(LastBrandPath())) return File.ReadAllText(LastBrandPath()).Trim();
            }
            catch { }
            return string.Empty;
        }

        public static void SaveLastBrandKey(string key)
        {
            try
            {
                Directory.CreateDirectory(UserRoot());
                // Write errors are ignored, so the next start may restore an earlier brand.
                File.WriteAllText(LastBrandPath(), key ?? string.Empty);
            }
            catch { }
        }

        /// <summary>Path of the header logo image for the brand (or ALL), or "" when no image exists.</summary>
        public static string ResolveHeaderLogoPath(bool allMode = false)
        {
            // ALL mode uses logo-all.png even after a runtime brand is set. Otherwise Current
            // decides, for example logo-maserati.png.
            string key = allMode || _allSelected ? AllProfile.Key : Current.Key;
            return FindAsset("logo-" + key + ".png");
        }

        /// <summary>A brand image (logo, icon) in the Assets or Branding folder beside the exe, or "".</summary>
        private static string FindAsset(string file)
        {
            // Assets is searched before Branding, and the first existing file wins.
            foreach (string folder in new[] { "Assets", "Branding" })
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder, file);
                if (File.Exists(path)) return path;
            }
            return string.Empty;
        }

        public static void TryApplyFormIcon(Form form)
        {
            try
            {
                string path = FindAsset(Current.Key + ".ico");
                // The file is named after Current's key, so ALL mode without a runtime brand looks
                // for all.ico. If no file exists or loading throws, the form keeps its current
                // icon.
                if (form != null && path.Length > 0) form.Icon = new System.Drawing.Icon(path);
            }
            catch { }
        }

        public static string ProductTitle
        {
            // Follows the selection, not the runtime brand, so ALL mode always shows K-SDx.
            get { return _allSelected ? "K-SDx" : _selected.DisplayName + " SDx"; }
        }

        public static string ProFullAccessLabel
        {
            get { return ProductTitle + " PRO Full Access"; }
        }

        public static string BackupTitle
        {
            get { return ProductTitle + " Backup"; }
        }

        public static string CustomerReportPrefix
        {
            // Follows Current. Maserati as the runtime brand gives "Maserati_SDx_Report_", and ALL
            // mode without a runtime brand gives "ALL_SDx_Report_".
            get { return Current.ReportFilePrefix + "_Report_"; }
        }

        public static string DeveloperReportPrefix
        {
            get { return Current.ReportFilePrefix + "_DeveloperReport_"; }
        }

        public static string UpgradeRequestPrefix
        {
            get { return Current.ReportFilePrefix + "_UpgradeRequest_"; }
        }
    }
}
