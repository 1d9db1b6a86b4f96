/*
 * Builds the model and ECU lists from catalogue data files and turns Function AddOn catalogue rows
 * into actuator and cycle definitions for the selected ECU. LoadData clears the shared indexes,
 * then either hands off to LoadAllBrandCatalogueData, which merges the ecu-index.json and
 * vehicles.json of each visible brand, or reads one data directory itself. Both paths filter by
 * data source, log definition coverage, refill the model combo while _loadingSelections is set,
 * and set the status text. For the selected ECU, SafeCatalogueRowsForCurrentEcu picks rows in
 * fallback stages, and each row is mapped with a runtime execution assembled from its hex fields.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns rows whose function_type is "cycle" when cycles is true, otherwise "actuator".
        /// Outside simulation mode the result is always empty. Three stages run in order (module
        /// key, model/ECU match, directory prefix), and the first stage that yields any row wins.
        /// </summary>
        private List<SafeFunctionCatalogueEntry> SafeCatalogueRowsForCurrentEcu(bool cycles)
        {
            if (!IsSimulationMode())
                return new List<SafeFunctionCatalogueEntry>();

            // Loads the catalogue on first use. If loading still leaves it empty, every stage
            // below finds nothing and an empty list comes back.
            if (IsSimulationMode() && _safeFunctionCatalogue.Count == 0)
                LoadSafeFunctionCatalogue();

            // Function AddOn simulation owns the generic modules. Do NOT use ECU descriptor
            // fields such as selector/item_index/type_byte as runtime bindings here.
            var keys = new List<string>();
            if (_currentCatalogEcu != null)
            {
                // The ECU directory and files fields become module keys as they stand.
                // AddUniqueKey drops blanks and case-insensitive duplicates.
                AddUniqueKey(keys, _currentCatalogEcu.dir);
                AddUniqueKey(keys, _currentCatalogEcu.files);

                string ecuId = CleanText(_currentCatalogEcu.id);
                string ecuDir = CleanText(_currentCatalogEcu.dir);
                // A derived key is the first four characters of the directory plus the id
                // left-padded to four digits. For example, dir "ABCD_X" with id "12" gives
                // "ABCD0012". It is skipped when either value is blank or the directory is shorter
                // than four characters.
                if (!string.IsNullOrWhiteSpace(ecuId) && !string.IsNullOrWhiteSpace(ecuDir) && ecuDir.Length >= 4)
                    AddUniqueKey(keys, ecuDir.Substring(0, 4) + ecuId.PadLeft(4, '0'));
            }

            // The loaded definition's source map folder is one more candidate module name.
            if (_currentDefinition != null && _currentDefinition.sourceMap != null)
                AddUniqueKey(keys, _currentDefinition.sourceMap.folder);

            string wantedType = cycles ? "cycle" : "actuator";
            string currentModel = _currentVehicle == null ? string.Empty : CleanText(_currentVehicle.name);
            // Leading zeros are trimmed so that an ECU id "0012" in the descriptor still equals
            // "12" or "012" in a catalogue row.
            string currentEcuId = _currentCatalogEcu == null ? string.Empty : CleanText(_currentCatalogEcu.id).TrimStart('0');
            string currentEcuName = _currentCatalogEcu == null ? string.Empty : Normalize(_currentCatalogEcu.name);

            // Null rows and rows whose function name is a UI-only diagnostic string are dropped
            // once here, so every stage below works on the same type-filtered set.
            var typeFiltered = _safeFunctionCatalogue
                .Where(r => r != null &&
                            string.Equals(CleanText(r.function_type), wantedType, StringComparison.OrdinalIgnoreCase) &&
                            !IsUiOnlyDiagnosticString(r.function_name))
                .ToList();

            // Prefer exact converted SDC/J2534 module or modelId-derived module.
            var rows = typeFiltered.Where(r => keys.Any(k => string.Equals(CleanText(r.module), k, StringComparison.OrdinalIgnoreCase))).ToList();
            // Stage one: a row's cleaned module equals any key, compared case-insensitively.
            if (rows.Count > 0)
                return rows;

            // Then explicit model / ECU match. This avoids bleeding generic engine
            // modules into gearbox, chassis, body, instrument or other ECU views.
            var exact = typeFiltered
                .Where(r => (string.IsNullOrWhiteSpace(currentModel) || string.Equals(CleanText(r.model), currentModel, StringComparison.OrdinalIgnoreCase)) &&
                            ((!string.IsNullOrWhiteSpace(currentEcuId) && CleanText(r.ecu_id).TrimStart('0') == currentEcuId) ||
                             (!string.IsNullOrWhiteSpace(currentEcuName) && !string.IsNullOrWhiteSpace(Normalize(r.ecu_desc)) && (Normalize(r.ecu_desc).Contains(currentEcuName) || currentEcuName.Contains(Normalize(r.ecu_desc))))))
                .ToList();
            // Stage two: the row's model must equal the current vehicle name unless that name is
            // blank. The ECU must then match either by id with zeros trimmed, or by normalized
            // description where either text contains the other, so "engine" matches "engine
            // control".
            if (exact.Count > 0)
                return exact;

            // Only if a module prefix can be derived from the ECU directory, allow prefix-generated SDX modules.
            string prefix = string.Empty;
            // The prefix comes from the raw directory, not the cleaned one, and directories
            // shorter than four characters disable stage three.
            if (_currentCatalogEcu != null && !string.IsNullOrWhiteSpace(_currentCatalogEcu.dir) && _currentCatalogEcu.dir.Length >= 4)
                prefix = _currentCatalogEcu.dir.Substring(0, 4);
            if (!string.IsNullOrWhiteSpace(prefix))
            {
                // Rows are grouped on module, name and type, and only the first of each group is
                // kept, so a function repeated in the catalogue is listed once.
                var generated = typeFiltered
                    .Where(r => !string.IsNullOrWhiteSpace(r.module) && r.module.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(r => CleanText(r.module) + "|" + CleanText(r.function_name) + "|" + CleanText(r.function_type))
                    .Select(g => g.First())
                    .ToList();
                if (generated.Count > 0)
                    return generated;
            }

            // No stage matched, so no AddOn functions are offered for this ECU.
            return new List<SafeFunctionCatalogueEntry>();
        }

        /// <summary>
        /// Appends the cleaned value unless it is blank or already present ignoring case. Insertion
        /// order is kept.
        /// </summary>
        private static void AddUniqueKey(List<string> keys, string value)
        {
            string k = CleanText(value);
            if (string.IsNullOrWhiteSpace(k)) return;
            if (!keys.Any(x => string.Equals(x, k, StringComparison.OrdinalIgnoreCase)))
                keys.Add(k);
        }

        /// <summary>
        /// Builds the row's display comment. The text says "mapped command" only when a start
        /// command can be assembled from the row.
        /// </summary>
        private static string SafeCatalogueComment(SafeFunctionCatalogueEntry r)
        {
            if (r == null) return string.Empty;
            string tier = ReleaseTierLabel(r.tier);
            string startHex = BuildCatalogueRuntimeStartHex(r);
            if (!string.IsNullOrWhiteSpace(startHex))
                return "Simulation AddOn: mapped command / " + tier + ".";
            return "Simulation AddOn: " + tier + ".";
        }

        /// <summary>
        /// Maps a tier to a label. Blank and "safe" both show as "AddOn", "locked" as "Caution" and
        /// "pro" as "PRO", compared ignoring case. Any other value is shown as it stands.
        /// </summary>
        private static string ReleaseTierLabel(string value)
        {
            string t = CleanText(value).Trim();
            if (string.IsNullOrWhiteSpace(t)) return "AddOn";
            if (string.Equals(t, "safe", StringComparison.OrdinalIgnoreCase)) return "AddOn";
            if (string.Equals(t, "locked", StringComparison.OrdinalIgnoreCase)) return "Caution";
            if (string.Equals(t, "pro", StringComparison.OrdinalIgnoreCase)) return "PRO";
            return t;
        }

        /// <summary>
        /// An explicit startHex on the row wins, then one on its execution. Otherwise hex tokens
        /// from the KWP init keyword, selector, item index and type byte are joined in that order.
        /// For example, "8F", "21", "5" and "01" give "8F 21 05 01". If no tokens are found, the
        /// result is empty.
        /// </summary>
        private static string BuildCatalogueRuntimeStartHex(SafeFunctionCatalogueEntry r)
        {
            if (r == null) return string.Empty;
            string explicitStart = CleanText(r.startHex);
            if (string.IsNullOrWhiteSpace(explicitStart) && r.execution != null)
                explicitStart = CleanText(r.execution.startHex);
            if (!string.IsNullOrWhiteSpace(explicitStart))
                return NormalizeHexByteList(explicitStart);

            var parts = new List<string>();
            AddHexTokens(parts, r.kwp_init_keyword);
            AddHexTokens(parts, r.selector);
            AddHexTokens(parts, r.item_index);
            AddHexTokens(parts, r.type_byte);
            return parts.Count <= 0 ? string.Empty : string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// Re-tokenizes a hex string into space-separated, two-digit upper-case bytes, so "a 0b,1"
        /// becomes "0A 0B 01".
        /// </summary>
        private static string NormalizeHexByteList(string value)
        {
            var parts = new List<string>();
            AddHexTokens(parts, value);
            return parts.Count <= 0 ? string.Empty : string.Join(" ", parts.ToArray());
        }

        private static void AddHexTokens(List<string> parts, string value)
        {
            if (parts == null) return;
            string t = CleanText(value).Trim();
            if (string.IsNullOrWhiteSpace(t)) return;
            // Only standalone runs of one or two hex digits match. A run joined to other word
            // characters, such as "0x1F" or "ABC", yields no token.
            foreach (Match m in Regex.Matches(t, "(?i)\\b[0-9a-f]{1,2}\\b"))
            {
                // Pads a single digit to two and makes it upper case, so "f" becomes "0F".
                string token = m.Value.PadLeft(2, '0').ToUpperInvariant();
                // A token is kept only after it parses as a byte. A failed parse drops it without
                // aborting the scan.
                try { Convert.ToByte(token, 16); parts.Add(token); } catch { }
            }
        }

        /// <summary>
        /// If no start command can be built, the row's execution is returned untouched. Otherwise
        /// the row's own ExecutionDef object is updated in place, or a new one is created, and it
        /// is marked as a mapped catalogue command.
        /// </summary>
        private static ExecutionDef CatalogueRuntimeExecution(SafeFunctionCatalogueEntry r)
        {
            if (r == null) return null;
            string startHex = BuildCatalogueRuntimeStartHex(r);
            if (string.IsNullOrWhiteSpace(startHex)) return r.execution;

            var ex = r.execution ?? new ExecutionDef();
            ex.enabled = true;
            // Marked safe only when the tier is literally "safe" ignoring case. Blank, "locked",
            // "pro" and other tiers are not.
            ex.safe = string.Equals(CleanText(r.tier), "safe", StringComparison.OrdinalIgnoreCase);
            ex.mode = "mapped-catalogue-command";
            ex.startHex = startHex;
            // Stop command, limits, expected replies and risk are filled only where the execution
            // left them blank or non-positive. Row values come next, and limits default to 1000 ms
            // run time and a 1500 ms timeout.
            if (string.IsNullOrWhiteSpace(ex.stopHex)) ex.stopHex = CleanText(r.stopHex);
            if (ex.maxRunMs <= 0) ex.maxRunMs = r.maxRunMs > 0 ? r.maxRunMs : 1000;
            if (ex.timeoutMs <= 0) ex.timeoutMs = r.timeoutMs > 0 ? r.timeoutMs : 1500;
            if (string.IsNullOrWhiteSpace(ex.expectedPositive)) ex.expectedPositive = CleanText(r.expectedPositive);
            if (string.IsNullOrWhiteSpace(ex.expectedNegative)) ex.expectedNegative = CleanText(r.expectedNegative);
            if (string.IsNullOrWhiteSpace(ex.risk)) ex.risk = CleanText(r.tier);
            // These provenance fields are always overwritten, even on an execution that came with
            // the row.
            ex.mapStatus = "Runtime catalogue command";
            ex.evidenceStatus = "addon-catalogue-runtime";
            ex.evidenceSource = "Function AddOn catalogue";
            ex.commandSource = "Backend catalogue runtime";
            ex.commandKind = "static-startHex";
            ex.commandProtocol = "KWP71/ISO9141";
            ex.notes = "Real VCI command assembled from Function AddOn catalogue fields.";
            return ex;
        }

        /// <summary>
        /// Maps one catalogue row to an actuator. Its id is the item index, or the selector when
        /// the item index is blank, and its execution comes from CatalogueRuntimeExecution.
        /// </summary>
        private ActuatorDef ActuatorFromSafeCatalogue(SafeFunctionCatalogueEntry r)
        {
            if (r == null) return null;
            var a = new ActuatorDef();
            a.name = r.function_name;
            a.id = string.IsNullOrWhiteSpace(r.item_index) ? r.selector : r.item_index;
            a.section = "ADDON-CATALOGUE";
            a.type = "active-diagnosis";
            a.funz = r.function_type;
            a.general = r.item_index;
            a.source = "FUNCTION_ADDON_CATALOGUE";
            a.locked = false; // simulation AddOn functions: no VIN/model gating
            a.status = r.grid_status;
            a.comment = SafeCatalogueComment(r);
            a.tier = r.tier;
            a.safety = r.safety;
            a.grid_status = r.grid_status;
            a.module_class = r.module_class;
            a.selector = r.selector;
            a.item_index = r.item_index;
            a.type_byte = r.type_byte;
            a.entry_format = r.entry_format;
            a.execution = CatalogueRuntimeExecution(r);
            return a;
        }

        /// <summary>
        /// Mirrors the actuator mapping for cycle rows. The differences are type "cycle" and an
        /// empty outcomes list.
        /// </summary>
        private CycleDef CycleFromSafeCatalogue(SafeFunctionCatalogueEntry r)
        {
            if (r == null) return null;
            var c = new CycleDef();
            c.name = r.function_name;
            c.id = string.IsNullOrWhiteSpace(r.item_index) ? r.selector : r.item_index;
            c.section = "ADDON-CATALOGUE";
            c.type = "cycle";
            c.funz = r.function_type;
            c.general = r.item_index;
            c.source = "FUNCTION_ADDON_CATALOGUE";
            c.locked = false; // simulation AddOn functions: no VIN/model gating
            c.status = r.grid_status;
            c.comment = SafeCatalogueComment(r);
            c.tier = r.tier;
            c.safety = r.safety;
            c.grid_status = r.grid_status;
            c.module_class = r.module_class;
            c.selector = r.selector;
            c.item_index = r.item_index;
            c.type_byte = r.type_byte;
            c.entry_format = r.entry_format;
            c.execution = CatalogueRuntimeExecution(r);
            c.outcomes = new List<string>();
            return c;
        }

        /// <summary>
        /// Counts every non-null ECU of every vehicle as expected. Those with an indexed definition
        /// whose file exists on disk count as available. Nothing is logged when the list is empty
        /// or no ECUs were seen.
        /// </summary>
        private void LogCatalogueDefinitionCoverage(List<VehicleItem> vehicles)
        {
            try
            {
                if (vehicles == null || vehicles.Count == 0) return;
                int expected = 0;
                int available = 0;
                foreach (var v in vehicles)
                {
                    if (v == null || v.ecus == null) continue;
                    foreach (var e in v.ecus)
                    {
                        if (e == null) continue;
                        expected++;
                        // The definition is looked up by vehicle name, ECU name and brand key. A
                        // missing definition or a blank file name leaves the ECU counted as
                        // expected but unavailable.
                        var def = FindDefinition(v.name, e.name, VehicleBrandKey(v));
                        if (def == null || string.IsNullOrWhiteSpace(def.file)) continue;
                        string p = DefinitionPathForIndex(def);
                        if (File.Exists(p)) available++;
                    }
                }
                if (expected > 0)
                    AppendLog("J2534 converted definitions indexed: " + available.ToString() + " / " + expected.ToString() + " catalogue ECUs available. ECU definition files load only when an ECU is selected.");
            }
            catch (Exception ex)
            {
                // Any failure during the check is logged and swallowed, so loading continues
                // without the coverage line.
                AppendLog("J2534 definition coverage check skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Merges the catalogue of every brand profile into _definitions, _defByKey and _vehicles.
        /// It expects LoadData to have cleared them first.
        /// </summary>
        private void LoadAllBrandCatalogueData()
        {
            var allVehicles = new List<VehicleItem>();
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The license snapshot is taken before IsBrandVisibleInAllMode is queried for each
            // brand.
            EnsureAllModeLicenseSnapshot();
            foreach (var brand in BrandContext.AllProfiles)
            {
                if (!IsBrandVisibleInAllMode(brand.Key))
                {
                    // A brand without a valid license contributes neither definitions nor
                    // vehicles.
                    AppendLog("ALL catalogue locked: " + brand.DisplayName + " hidden because no valid brand license is present.");
                    continue;
                }

                string brandRoot = BrandContext.GetBrandDataRoot(brand.Key);
                string defIndex = Path.Combine(brandRoot, "ecu-index.json");
                if (File.Exists(defIndex))
                {
                    var eidx = DeserializeDataFile<EcuIndex>(defIndex);
                    if (eidx != null && eidx.definitions != null)
                    {
                        foreach (var def in eidx.definitions)
                        {
                            if (def == null) continue;
                            def.brandKey = brand.Key;
                            def.brandDisplayName = brand.DisplayName;
                            def.dataRoot = brandRoot;
                            _definitions.Add(def);
                            // The brand key is part of the lookup key so that equal vehicle/ECU
                            // names from different brands stay apart. A repeat within one brand
                            // overwrites the earlier entry.
                            _defByKey[Normalize(brand.Key + "|" + def.vehicle + "|" + def.ecu)] = def;
                        }
                    }
                }

                string vehiclePath = Path.Combine(brandRoot, "vehicles.json");
                if (!File.Exists(vehiclePath))
                {
                    // The brand's definitions, already added above, stay indexed even though its
                    // vehicles are skipped.
                    AppendLog("ALL catalogue warning: missing " + vehiclePath);
                    continue;
                }

                var cat = DeserializeDataFile<VehicleCatalog>(vehiclePath);
                if (cat == null || cat.vehicles == null) continue;
                foreach (var v in SortVehiclesForRelease(cat.vehicles))
                {
                    if (v == null) continue;
                    v.brandKey = brand.Key;
                    v.brandDisplayName = brand.DisplayName;
                    v.dataRoot = brandRoot;
                    // Source groups are counted for every vehicle before the hidden-alias and
                    // data-source filters, so the logged counts are totals, not the selected
                    // subset.
                    foreach (string group in VehicleSourceGroups(v))
                    {
                        int current;
                        counts.TryGetValue(group, out current);
                        counts[group] = current + 1;
                    }
                    allVehicles.Add(v);
                }
            }

            string selectedMode = SelectedDataSourceMode();
            // Sorted by brand rank, then release family, variant and a natural name key compared
            // ignoring case.
            allVehicles = allVehicles
                .Where(v => v != null && !v.hiddenAlias)
                .Where(VehicleMatchesSelectedDataSource)
                .OrderBy(v => VehicleBrandSortRank(v))
                .ThenBy(v => VehicleReleaseFamilyRank(v == null ? string.Empty : v.name))
                .ThenBy(v => VehicleReleaseVariantRank(v == null ? string.Empty : v.name))
                .ThenBy(v => ReleaseNaturalSortKey(v == null ? string.Empty : v.name), StringComparer.OrdinalIgnoreCase)
                .ToList();
            int cSdc = counts.ContainsKey("SDC") ? counts["SDC"] : 0;
            int cWsdc = counts.ContainsKey("WSDC32") ? counts["WSDC32"] : 0;
            // The SDx figure adds the SDx_NET and BACKEND_FORWARD groups together.
            int cSdx = (counts.ContainsKey("SDx_NET") ? counts["SDx_NET"] : 0) + (counts.ContainsKey("BACKEND_FORWARD") ? counts["BACKEND_FORWARD"] : 0);
            AppendLog("ALL brand vehicle catalogue: " + cSdc + " SDC / " + cWsdc + " WSDC32 / " + cSdx + " SDx. Selected: " + selectedMode + " => " + allVehicles.Count + " model(s).");

            _vehicles.AddRange(allVehicles.Where(v => v != null));
            LogCatalogueDefinitionCoverage(_vehicles);
            // Counts models that are listed but lack vehicle access. They stay visible, and only
            // the log reports them.
            int allLocked = _vehicles.Count(v => v != null && !LicenseManager.HasVehicleAccess(v));
            if (allLocked > 0)
                AppendLog("ALL catalogue visible: " + _vehicles.Count + " model(s); " + allLocked + " model(s) require their brand license before protected functions run.");
            InsertAllObd2VehicleOption();
            try
            {
                // The flag stays set while the combos and current selections are reset. The
                // finally block clears it even if filling throws.
                _loadingSelections = true;
                _modelCombo.Items.Clear();
                _ecuCombo.Items.Clear();
                _currentVehicle = null;
                _currentCatalogEcu = null;
                _currentDefinition = null;
                _currentDefinitionPath = null;
                foreach (var v in _vehicles)
                {
                    if (!IsVehicleVisibleToCurrentMode(v)) continue;
                    _modelCombo.Items.Add(v);
                }

                // When the visibility filter hides every model but vehicles exist, outside
                // all-brand mode all non-null vehicles are restored to the combo.
                if (!IsAllBrandMode() && _modelCombo.Items.Count == 0 && _vehicles.Count > 0)
                {
                    foreach (var v in _vehicles)
                    {
                        if (v != null) _modelCombo.Items.Add(v);
                    }
                    AppendLog("Catalogue visibility fallback: restored " + _modelCombo.Items.Count.ToString() + " model(s).");
                }

                _modelCombo.DisplayMember = string.Empty;
                RefreshModelComboDisplay();
                InsertVinDetectModelOption();
                // Leaves nothing selected, so the user must pick a model before any ECU list is
                // built.
                _modelCombo.SelectedIndex = -1;
                _modelCombo.Text = string.Empty;
                _ecuCombo.SelectedIndex = -1;
                _ecuCombo.Text = string.Empty;
            }
            finally
            {
                _loadingSelections = false;
            }

            // With no model rows, the ECU combo is emptied and the method stops before the
            // availability UI is refreshed.
            if (_modelCombo.Items.Count == 0)
            {
                _ecuCombo.Items.Clear();
                SetStatus("No vehicle catalogue available in ALL mode. Check installed Data/brands/*/vehicles.json and ecu-index.json.");
                AppendLog("No ALL brand vehicle catalogue rows available.");
                return;
            }

            SetStatus("ALL brand Model/ECU list ready. Select a model and ECU, then press Connect ECU in Main Diagnostics.");
            UpdateCatalogueAvailabilityUi();
        }

        /// <summary>
        /// Orders brands by a fixed rank on the lower-cased brand key, for example "maserati" gives
        /// 20. Any unlisted brand gets 99 and sorts after them.
        /// </summary>
        private int VehicleBrandSortRank(VehicleItem vehicle)
        {
            string key = VehicleBrandKey(vehicle).ToLowerInvariant();
            if (key == "priroza") return 10;
            if (key == "maserati") return 20;
            if (key == "lamborghini") return 30;
            if (key == "astonmartin") return 40;
            if (key == "mercedes") return 50;
            return 99;
        }

        /// <summary>
        /// Entry point that rebuilds the whole catalogue. It clears the indexes first, then follows
        /// either the all-brand path or the single data-directory path.
        /// </summary>
        private void LoadData()
        {
            bool loadBusy = false;
            // The busy window opens only when the form is visible. The outer finally closes it on
            // every exit, including the early returns.
            if (Visible)
                loadBusy = BeginBusyWindow("Loading catalogue list...");
            try
            {
            _dataDir = LocateDataDir();
            _definitions.Clear();
            _defByKey.Clear();
            _vehicles.Clear();

            if (IsAllBrandMode())
            {
                LoadAllBrandCatalogueData();
                // All-brand mode returns here, and the finally block still ends the busy window.
                return;
            }

            string defIndex = Path.Combine(_dataDir, "ecu-index.json");
            if (File.Exists(defIndex))
            {
                var eidx = DeserializeDataFile<EcuIndex>(defIndex);
                if (eidx != null && eidx.definitions != null)
                {
                    _definitions.AddRange(eidx.definitions);
                    // Unlike the all-brand path, these keys have no brand prefix. A later
                    // definition with the same vehicle and ECU replaces an earlier one.
                    foreach (var def in eidx.definitions) _defByKey[Normalize(def.vehicle + "|" + def.ecu)] = def;
                }
            }

            // The AddOn catalogue is loaded only in simulation mode with the catalogue unlocked
            // and an ECU connected. Otherwise it is emptied, and SafeCatalogueRowsForCurrentEcu
            // reloads it lazily.
            if (IsSimulationMode() && _catalogueUnlocked && _ecuConnected)
                LoadSafeFunctionCatalogue();
            else
                _safeFunctionCatalogue.Clear();

            string vehiclePath = Path.Combine(_dataDir, "vehicles.json");
            if (!File.Exists(vehiclePath))
            {
                // Without vehicles.json, definitions remain indexed, but no models are listed and
                // the status text is left unchanged.
                AppendLog("Data not found: " + vehiclePath);
                return;
            }
            var cat = DeserializeDataFile<VehicleCatalog>(vehiclePath);
            var allVehicles = new List<VehicleItem>();
            if (cat != null && cat.vehicles != null) allVehicles.AddRange(SortVehiclesForRelease(cat.vehicles));
            string selectedMode = SelectedDataSourceMode();
            // Groups are counted across all vehicles before the hidden-alias and data-source
            // filters are applied on the next line.
            var counts = allVehicles.SelectMany(v => VehicleSourceGroups(v)).GroupBy(g => g).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            allVehicles = allVehicles.Where(v => v != null && !v.hiddenAlias).Where(VehicleMatchesSelectedDataSource).ToList();
            int cSdx = (counts.ContainsKey("SDx_NET") ? counts["SDx_NET"] : 0) + (counts.ContainsKey("BACKEND_FORWARD") ? counts["BACKEND_FORWARD"] : 0);
            AppendLog("Vehicle source catalogue: " + (counts.ContainsKey("SDC") ? counts["SDC"] : 0) + " SDC / " + (counts.ContainsKey("WSDC32") ? counts["WSDC32"] : 0) + " WSDC32 / " + cSdx + " SDx. Selected: " + selectedMode + " => " + allVehicles.Count + " model(s).");
            LogCatalogueDefinitionCoverage(allVehicles);
            _vehicles.AddRange(allVehicles.Where(v => v != null));
            // Counts the models lacking vehicle access. They stay listed, and only the log notes
            // them.
            int licensedCount = _vehicles.Count(v => v != null && !LicenseManager.HasVehicleAccess(v));
            if (licensedCount > 0)
                AppendLog("Catalogue visible: " + _vehicles.Count + " model(s); " + licensedCount + " model(s) require license before protected functions run.");
            if (IsSimulationMode())
                AppendLog("Simulation mode: catalogue remains visible; model/function license gates remain active. Backend capture can still log traffic.");
            InsertAllObd2VehicleOption();

            try
            {
                _loadingSelections = true;
                _modelCombo.Items.Clear();
                _ecuCombo.Items.Clear();
                _currentVehicle = null;
                _currentCatalogEcu = null;
                _currentDefinition = null;
                _currentDefinitionPath = null;

                foreach (var v in _vehicles)
                {
                    if (!IsVehicleVisibleToCurrentMode(v)) continue;
                    _modelCombo.Items.Add(v);
                }

                if (!IsAllBrandMode() && _modelCombo.Items.Count == 0 && _vehicles.Count > 0)
                {
                    foreach (var v in _vehicles)
                    {
                        if (v != null) _modelCombo.Items.Add(v);
                    }
                    AppendLog("Catalogue visibility fallback: restored " + _modelCombo.Items.Count.ToString() + " model(s).");
                }

                _modelCombo.DisplayMember = string.Empty;
                RefreshModelComboDisplay();
                InsertVinDetectModelOption();
                _modelCombo.SelectedIndex = -1;
                _modelCombo.Text = string.Empty;
                _ecuCombo.SelectedIndex = -1;
                _ecuCombo.Text = string.Empty;
            }
            finally
            {
                _loadingSelections = false;
            }

            // An empty combo is reported differently depending on whether any vehicles loaded at
            // all or all were hidden by the current mode.
            if (_modelCombo.Items.Count == 0)
            {
                _ecuCombo.Items.Clear();
                if (_vehicles.Count == 0)
                {
                    SetStatus("No vehicle catalogue available. Check installed Data/brands/<brand>/vehicles.json and ecu-index.json.");
                    AppendLog("No vehicle catalogue available from brand Data path: " + _dataDir);
                }
                else
                {
                    SetStatus("No vehicle models are visible in the current mode.");
                    AppendLog("Vehicle catalogue loaded but no visible model rows are enabled for this UI mode. Features: " + string.Join(", ", LicenseManager.LicensedModelFeatures()));
                }
                return;
            }

            // The status tells the user whether selecting an ECU will load functions now or after
            // connecting.
            if (_catalogueUnlocked && _ecuConnected)
                SetStatus("Function list refreshed from " + _dataDir + ". Select ECU to load its definition.");
            else
                SetStatus("Model/ECU list ready. Select ECU, then press Connect ECU in Main Diagnostics.");
            UpdateCatalogueAvailabilityUi();
            }
            finally
            {
                EndBusyWindow(loadBusy);
            }
        }

        /// <summary>
        /// Treats an ECU as a backend-forward pseudo entry when its id, name or directory starts
        /// with the given prefix, compared ignoring case. Null fields count as empty strings.
        /// </summary>
        private static bool IsRuntimeBackendForwardPseudoEcu(EcuCatalogItem e)
        {
            if (e == null) return false;
            string id = (e.id ?? string.Empty).Trim();
            string name = (e.name ?? string.Empty).Trim();
            string dir = (e.dir ?? string.Empty).Trim();
            return id.StartsWith("SOURCE", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("Vehicle Communication", StringComparison.OrdinalIgnoreCase) ||
                   dir.StartsWith("BACKEND_FORWARD", StringComparison.OrdinalIgnoreCase);
        }
    }
}
