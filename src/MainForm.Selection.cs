/*
 * Runs the catalogue pickers and the ECU info grid of the main form. Choosing a model makes
 * PopulateEcuCombo rebuild the ECU list, with ALL OBD2 and PIN ALL entries ahead of the real ECUs.
 * Choosing an ECU makes SelectCurrentEcu drop a stale definition, load the new one, rebuild the
 * ISO route selector and refill the grid. Whether an ECU is reached over OBD2 or over the model's
 * own pin plug comes only from the bracketed plug suffix at the end of the model name, and that
 * suffix also sets the release sort order and the "supported under" list. Grid rows carry their
 * key in Tag, so they can be updated in place, relabelled or moved to the top. ConnectAllObd2Scan
 * probes each target of the model and keeps the ones that answer in _allObd2DetectedTargetKeys,
 * which then narrows GetAllObd2MainDiagnosticTargets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        // ------------------------------------------------------------------
        // Catalogue, model and ECU selection; ECU info grid
        // ------------------------------------------------------------------

        /// <summary>
        /// Raised while a combo only redraws its items, so the selection handlers that fire on
        /// the redraw do not rebuild lists or reload definitions.
        /// </summary>
        private bool _refreshingComboDisplay;

        /// <summary>
        /// The last ECU picked; a list rebuild that re-selects the same ECU keeps its definition.
        /// </summary>
        private EcuCatalogItem _lastSelectedCatalogEcu;

        /// <summary>
        /// A model name may end in its diagnostic plug, e.g. "F40 (3 PIN)" or "360 Modena [OBD2]".
        /// </summary>
        private static readonly Regex ModelPlugSuffixRegex = new Regex(@"\s*[\(\[]\s*([^\(\)\[\]]*\b(?:OBD\s*-?\s*(?:2|II)|PIN)\b[^\(\)\[\]]*)[\)\]]\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Connection rows in the order EnsureCurrentConnectionInfoRowsOnTop puts them on top.
        /// </summary>
        private static readonly string[] ConnectionInfoRowKeys =
        {
            "connection", "mode", "sdx_forward", "native_provider", "iso_session", "protocol_engine",
            "sdx_protocol", "sdxnet_baud", "sdxnet_addressword", "sdxnet_tester", "sdxnet_keyport",
            "sdxnet_start_session", "traffic_probe", "init_address", "init_warning"
        };

        /// <summary>
        /// Last known value of each connection row, keyed case-insensitively. It is filled only
        /// while _ecuConnected is true and emptied by EnsureCurrentConnectionInfoRowsOnTop once it
        /// is false.
        /// </summary>
        private readonly Dictionary<string, string> _connectionInfoRows = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Fixed labels that replace the word-by-word label InfoRowLabel builds from a key. Without
        /// this table, "iso1" would come out as "Iso1". The lookup ignores case.
        /// </summary>
        private static readonly Dictionary<string, string> InfoRowLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "_sd2_languages", "Languages" },
            { "wsdc32_ecu_id", "ECU ID" },
            { "wsdc32_name", "ECU name" },
            { "diagnostic_pin", "ECU diagnostic pin" },
            { "supported_under_models", "Supported under / also named" },
            { "iso1", "ISO1 address" },
            { "iso2", "ISO2 address" },
            { "lines", "Lines" },
            { "vehicle_vin", "VIN" }
        };

        /// <summary>
        /// Rebuilds the ECU list for the model now in the model combo. It returns at once during a
        /// display-only redraw, so reformatting the model combo cannot wipe the ECU list.
        /// </summary>
        private void PopulateEcuCombo()
        {
            if (_ecuCombo == null || _refreshingComboDisplay) return;
            VehicleItem vehicle = _modelCombo == null ? null : _modelCombo.SelectedItem as VehicleItem;
            // The VIN-detect entry of the model combo is not a model, so it is treated as no
            // selection and leaves the ECU list empty.
            if (vehicle != null && JalvalixVinDetect.IsDetectOption(vehicle)) vehicle = null;
            // _currentVehicle still holds the previous model here, so the reference test is true
            // only when the model really changed. A connect that preserves the connection keeps
            // its definition.
            if (_currentDefinition != null && !ReferenceEquals(vehicle, _currentVehicle) && !_preserveConnectionDuringCatalogueSelection) ClearCurrentEcuDefinition("model-selection-changed");
            _currentVehicle = vehicle;
            // The list is rebuilt with nothing selected, so no catalogue ECU stays current.
            _currentCatalogEcu = null;

            // The flag marks the clear and re-fill below as a rebuild rather than a user choice.
            // Restoring the saved value, rather than false, keeps an outer caller's raised flag
            // intact.
            bool oldLoading = _loadingSelections;
            _loadingSelections = true;
            try
            {
                _ecuCombo.Items.Clear();
                if (vehicle != null)
                {
                    // A null ecus list gives an empty list. Null entries and runtime
                    // backend-forward pseudo ECUs never reach the combo.
                    List<EcuCatalogItem> ecus = (vehicle.ecus ?? new List<EcuCatalogItem>())
                        .Where(e => e != null && !IsRuntimeBackendForwardPseudoEcu(e))
                        .ToList();
                    if (SupportsVinBasedEcuSort())
                    {
                        string vin = GetEffectiveVinForFiltering();
                        // OrderBy is a stable sort, so ECUs with the same VIN rank keep their
                        // catalogue order.
                        ecus = ecus.OrderBy(e => EcuVinPrefixSortRank(e, vin)).ToList();
                    }
                    int pin = GetModelDiagnosticPinNumber(vehicle);
                    // Access depends only on the model's plug, so both pseudo entries are either
                    // present or absent for the whole list. For "F40 (3 PIN)", only "3 PIN ALL
                    // ECUs" is added. An unsuffixed model gets only "ALL OBD2 ECUs". The ALL
                    // entries go in before the real ECUs.
                    if (ecus.Any(e => EcuAccessIncludesObd2(vehicle, e)))
                        _ecuCombo.Items.Add(new EcuCatalogItem { id = AllObd2EcuId, name = "ALL OBD2 ECUs" });
                    if (ecus.Any(e => EcuAccessIncludesPin(vehicle, e)))
                        _ecuCombo.Items.Add(new EcuCatalogItem { id = AllPinEcuId, name = FormatVehiclePinLabel(pin) + " ALL ECUs" });
                    foreach (EcuCatalogItem e in ecus) _ecuCombo.Items.Add(e);
                }
                // No ECU is preselected, so the user must pick one. Clearing Text removes any
                // leftover typed or displayed name.
                _ecuCombo.SelectedIndex = -1;
                _ecuCombo.Text = string.Empty;
            }
            finally
            {
                _loadingSelections = oldLoading;
            }

            // Passing null hides the ISO route selector until an ECU is chosen.
            UpdateIsoRouteSelector(null);
            if (vehicle != null && _infoGrid != null) ShowVehicleInfo(vehicle);
        }

        /// <summary>
        /// Handles a new ECU choice in the ECU combo and pushes it to the definition, the ISO route
        /// selector, the info grid and the quick actions.
        /// </summary>
        private void SelectCurrentEcu()
        {
            if (_refreshingComboDisplay) return;
            // Falls back to the model combo when no model has been recorded yet, so ShowEcuInfo
            // gets a vehicle.
            if (_currentVehicle == null && _modelCombo != null) _currentVehicle = _modelCombo.SelectedItem as VehicleItem;
            EcuCatalogItem ecu = _ecuCombo == null ? null : _ecuCombo.SelectedItem as EcuCatalogItem;
            _currentCatalogEcu = ecu;
            // A loaded definition belongs to the previous ECU, unless a connect is running.
            if (ecu != null && !ReferenceEquals(ecu, _lastSelectedCatalogEcu))
            {
                // Remembering the ECU means a list rebuild that lands on the same item object does
                // not count as a change.
                _lastSelectedCatalogEcu = ecu;
                if (_currentDefinition != null && !_preserveConnectionDuringCatalogueSelection) ClearCurrentEcuDefinition("ecu-selection-changed");
            }
            // Runs after the possible clear above, so the definition it finds belongs to the newly
            // selected ECU.
            EnsureSelectedEcuDefinitionLoaded();
            UpdateIsoRouteSelector(ecu);
            if (ecu != null && _infoGrid != null)
            {
                // An ALL OBD2 or PIN ALL entry has no single definition, so it shows the scan
                // summary instead of per-ECU details.
                if (IsAllScanEcu(ecu)) ShowAllObd2Info();
                else ShowEcuInfo(_currentVehicle, ecu);
            }
            UpdateQuickActionsForCurrentEcu();
        }

        /// <summary>
        /// Returns the localized ECU name, memoized per language, model name, ECU id and ECU name,
        /// so the same ECU under another model or language is cached separately. The order of
        /// attempts is the per-language name, then the shared translation, then the cleaned
        /// catalogue name. Whatever results, even an empty string, is cached.
        /// </summary>
        private string DisplayEcuName(EcuCatalogItem ecu)
        {
            if (ecu == null) return string.Empty;
            string lang = SelectedUiLanguage();
            string cacheKey = lang + "|" + (_currentVehicle == null ? string.Empty : _currentVehicle.name) + "|" + ecu.id + "|" + ecu.name;
            string name;
            if (_ecuDisplayNameCache.TryGetValue(cacheKey, out name)) return name;

            string code = SelectedLanguageCode();
            // A blank language code, or the code "ing", skips the per-language lookup and goes
            // straight to the shared translation.
            name = string.IsNullOrWhiteSpace(code) || code == "ing" ? string.Empty : EcuNameFromLanguage(ecu, code);
            if (string.IsNullOrWhiteSpace(name)) name = TranslateCommonEcuName(ecu.name, lang);
            if (string.IsNullOrWhiteSpace(name)) name = CleanText(ecu.name);
            _ecuDisplayNameCache[cacheKey] = name;
            return name;
        }

        private string DisplayEcuComboName(EcuCatalogItem ecu)
        {
            if (ecu == null) return string.Empty;
            if (IsAllObd2Ecu(ecu)) return "ALL OBD2 ECUs";
            // The pin count comes from the current model, so for "F40 (3 PIN)" this reads "3 PIN
            // ALL ECUs" and for a bare "PIN" suffix it reads "PIN ALL ECUs".
            if (IsAllPinEcu(ecu)) return FormatVehiclePinLabel(GetModelDiagnosticPinNumber(_currentVehicle)) + " ALL ECUs";
            return DisplayEcuName(ecu);
        }

        private string DisplayModelName(VehicleItem vehicle)
        {
            return vehicle == null ? string.Empty : CleanText(vehicle.name);
        }

        private void RefreshModelComboDisplay()
        {
            RefreshComboDisplay(_modelCombo);
        }

        private void RefreshEcuComboDisplay()
        {
            RefreshComboDisplay(_ecuCombo);
        }

        /// <summary>
        /// Toggling FormattingEnabled makes the combo re-read every item through its Format
        /// handler; the selection stays on the same item.
        /// </summary>
        private void RefreshComboDisplay(ComboBox combo)
        {
            // An empty combo has nothing to redraw, so the flags are not raised at all.
            if (combo == null || combo.Items.Count == 0) return;
            bool oldLoading = _loadingSelections;
            _loadingSelections = true;
            // While this flag is set, PopulateEcuCombo and SelectCurrentEcu return early if
            // toggling formatting raises selection events. The finally block lowers the flag even
            // if the redraw throws.
            _refreshingComboDisplay = true;
            try
            {
                combo.FormattingEnabled = false;
                combo.FormattingEnabled = true;
            }
            finally
            {
                _refreshingComboDisplay = false;
                _loadingSelections = oldLoading;
            }
        }

        private string StripModelPlugSuffix(string name)
        {
            // Null gives an empty string. "F40 (3 PIN)" gives "F40", and a name without a plug
            // suffix is returned trimmed.
            return ModelPlugSuffixRegex.Replace(name ?? string.Empty, string.Empty).Trim();
        }

        /// <summary>
        /// The plug named in the model name's suffix; a model without one uses the OBD2 plug.
        /// </summary>
        private string GetModelPlugType(VehicleItem vehicle)
        {
            // A null vehicle or name is matched as an empty string, which never matches and so
            // yields "OBD2".
            Match m = ModelPlugSuffixRegex.Match(vehicle == null ? string.Empty : vehicle.name ?? string.Empty);
            // The bracket contents are trimmed, runs of spaces are collapsed and the text is
            // upper-cased, because the pattern ignores case. So "[obd  2]" becomes "OBD 2".
            return m.Success ? Regex.Replace(m.Groups[1].Value.Trim(), @"\s+", " ").ToUpperInvariant() : "OBD2";
        }

        /// <summary>
        /// Pin count of the model's own diagnostic plug, e.g. 3 for "(3 PIN)"; 0 for OBD2 only.
        /// </summary>
        private int GetModelDiagnosticPinNumber(VehicleItem vehicle)
        {
            // "3 PIN" and "3-PIN" both give 3. "OBD2" has no pin count, so the result is 0. A
            // digit run too large for int also gives 0.
            Match m = Regex.Match(GetModelPlugType(vehicle), @"(\d+)\s*-?\s*PIN");
            int pin;
            return m.Success && int.TryParse(m.Groups[1].Value, out pin) ? pin : 0;
        }

        private string FormatVehiclePinLabel(int pin)
        {
            // With no count known, the label is just "PIN".
            return pin > 0 ? pin.ToString() + " PIN" : "PIN";
        }

        private string GetEcuDiagnosticPinLabel(VehicleItem vehicle, EcuCatalogItem ecu)
        {
            List<string> parts = new List<string>();
            // The PIN ALL entry always gets the pin label. The ALL OBD2 entry fails both access
            // checks, so it ends with an empty label.
            if (IsAllPinEcu(ecu) || EcuAccessIncludesPin(vehicle, ecu)) parts.Add(FormatVehiclePinLabel(GetModelDiagnosticPinNumber(vehicle)));
            if (!IsAllPinEcu(ecu) && EcuAccessIncludesObd2(vehicle, ecu))
                parts.Add(ecu != null && ecu.lines != null && ecu.lines.can ? "OBD2 pins 6/14 (CAN)" : "OBD2 pin 7 (K-line)");
            return string.Join(" + ", parts.ToArray());
        }

        /// <summary>
        /// An unsuffixed model gives "OBD2", "(3 PIN)" gives "3 PIN", and a plug naming both OBD
        /// and a pin count gives "OBD2 + 3 PIN". A null or ALL entry fails both checks and also
        /// returns "OBD2".
        /// </summary>
        private string GetEcuAccessType(VehicleItem vehicle, EcuCatalogItem ecu)
        {
            bool obd2 = EcuAccessIncludesObd2(vehicle, ecu);
            bool pin = EcuAccessIncludesPin(vehicle, ecu);
            string pinLabel = FormatVehiclePinLabel(GetModelDiagnosticPinNumber(vehicle));
            if (obd2 && pin) return "OBD2 + " + pinLabel;
            return pin ? pinLabel : "OBD2";
        }

        /// <summary>
        /// Access follows the model's plug: an OBD2 plug (or a plug type naming OBD2 beside its
        /// pins) reaches every ECU over OBD2, a pin plug reaches every ECU over its pins.
        /// </summary>
        private bool EcuAccessIncludesObd2(VehicleItem vehicle, EcuCatalogItem ecu)
        {
            if (ecu == null || IsAllScanEcu(ecu)) return false;
            // A pin plug still counts as OBD2 when its plug text also contains "OBD". Apart from
            // the null and ALL checks, the ECU itself does not affect the result.
            return GetModelDiagnosticPinNumber(vehicle) == 0 || GetModelPlugType(vehicle).Contains("OBD");
        }

        private bool EcuAccessIncludesPin(VehicleItem vehicle, EcuCatalogItem ecu)
        {
            if (ecu == null || IsAllScanEcu(ecu)) return false;
            // Only a model suffix with a pin count gives pin access.
            return GetModelDiagnosticPinNumber(vehicle) > 0;
        }

        /// <summary>
        /// Every catalogue entry of the same model, whatever its plug suffix.
        /// </summary>
        private string GetSupportedUnderModelsText(VehicleItem vehicle)
        {
            // The family is the normalized name without its plug suffix, so "F40" and "F40 (3
            // PIN)" of the same brand list each other. Names that differ only in case appear once.
            if (vehicle == null) return string.Empty;
            string family = Normalize(StripModelPlugSuffix(vehicle.name));
            List<string> names = _vehicles
                .Where(v => v != null && string.Equals(VehicleBrandKey(v), VehicleBrandKey(vehicle), StringComparison.OrdinalIgnoreCase)
                    && Normalize(StripModelPlugSuffix(v.name)) == family)
                .Select(v => DisplayModelName(v))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Falls back to the model's own name when no entry in _vehicles matches it or every
            // match has a blank display name.
            if (names.Count == 0) names.Add(DisplayModelName(vehicle));
            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Sorts unnamed entries last, puts unsuffixed models before plug variants, then orders by
        /// natural name. The sort is deferred and runs when the result is enumerated. A null list
        /// gives an empty sequence.
        /// </summary>
        private IEnumerable<VehicleItem> SortVehiclesForRelease(List<VehicleItem> vehicles)
        {
            return (vehicles ?? new List<VehicleItem>())
                .OrderBy(v => VehicleReleaseFamilyRank(v == null ? string.Empty : v.name))
                .ThenBy(v => VehicleReleaseVariantRank(v == null ? string.Empty : v.name))
                .ThenBy(v => ReleaseNaturalSortKey(v == null ? string.Empty : v.name), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The catalogue carries no family table, so every named model is one family and the
        /// natural name order decides; entries without a name go last.
        /// </summary>
        private static int VehicleReleaseFamilyRank(string modelName)
        {
            return string.IsNullOrWhiteSpace(modelName) ? 99 : 0;
        }

        /// <summary>
        /// Within a model the entry without a plug suffix comes first, then its plug variants.
        /// </summary>
        private int VehicleReleaseVariantRank(string modelName)
        {
            // Returning 99 keeps unnamed entries after both variant ranks, matching
            // VehicleReleaseFamilyRank.
            if (string.IsNullOrWhiteSpace(modelName)) return 99;
            return ModelPlugSuffixRegex.IsMatch(modelName) ? 1 : 0;
        }

        /// <summary>
        /// Digit runs are zero-padded, so "F12" sorts after "F8" and "308" before "3200".
        /// </summary>
        private static string ReleaseNaturalSortKey(string name)
        {
            // Leading zeros are dropped before padding, so "007" and "7" give the same key, and
            // "0" becomes ten zeros. Runs longer than ten digits are not cut, so they sort after
            // shorter runs.
            return Regex.Replace(CleanText(name), @"\d+", m => m.Value.TrimStart('0').PadLeft(10, '0'));
        }

        private IEnumerable<Tuple<VehicleItem, EcuCatalogItem>> EnumerateModelReleaseEcus(VehicleItem vehicle)
        {
            // Runs lazily, so a caller such as GetAllObd2ScanTargets reads vehicle.ecus only when
            // it enumerates. A missing list yields nothing.
            if (vehicle == null || vehicle.ecus == null) yield break;
            foreach (EcuCatalogItem ecu in vehicle.ecus)
            {
                // ALL entries and backend-forward pseudo ECUs are not real units, so they are
                // never scan targets.
                if (ecu == null || IsAllScanEcu(ecu) || IsRuntimeBackendForwardPseudoEcu(ecu)) continue;
                yield return Tuple.Create(vehicle, ecu);
            }
        }

        /// <summary>
        /// Keys match LoadData: brand|vehicle|ecu in ALL-brand mode, vehicle|ecu otherwise. A blank
        /// vehicle name finds the first definition for the ECU name alone.
        /// </summary>
        private EcuDefIndexItem FindDefinition(string vehicleName, string ecuName, string brandKey = null)
        {
            bool allBrands = IsAllBrandMode();
            // Without an explicit brand, the brand key of the current model is used. This matters
            // only in ALL-brand mode.
            string brand = string.IsNullOrWhiteSpace(brandKey) ? VehicleBrandKey(_currentVehicle) : brandKey;
            if (string.IsNullOrWhiteSpace(vehicleName))
            {
                string ecu = Normalize(ecuName);
                // This is a linear scan that returns the first match in _definitions order.
                // Outside ALL-brand mode, a definition of any brand can match.
                return _definitions.FirstOrDefault(d => d != null && Normalize(d.ecu) == ecu
                    && (!allBrands || string.Equals(d.brandKey, brand, StringComparison.OrdinalIgnoreCase)));
            }
            EcuDefIndexItem def;
            // Both parts go through Normalize, so a lookup only hits when LoadData normalized its
            // keys the same way.
            string key = allBrands ? Normalize(brand + "|" + vehicleName + "|" + ecuName) : Normalize(vehicleName + "|" + ecuName);
            return _defByKey.TryGetValue(key, out def) ? def : null;
        }

        private bool TryLoadDefinitionForTarget(VehicleItem vehicle, EcuCatalogItem ecu, out EcuDefinition def, out string path)
        {
            def = null;
            path = null;
            if (vehicle == null || ecu == null) return false;
            try
            {
                EcuDefIndexItem idx = FindDefinition(vehicle.name, ecu.name, VehicleBrandKey(vehicle));
                // A missing index entry, a blank file or a missing file returns false without
                // logging. In the missing-file case, path stays set to the expected location.
                if (idx == null || string.IsNullOrWhiteSpace(idx.file)) return false;
                path = DefinitionPathForIndex(idx);
                if (!File.Exists(path)) return false;
                def = DeserializeDataFile<EcuDefinition>(path);
                return def != null;
            }
            catch (Exception ex)
            {
                // Any read or parse error is logged and turned into false, so one bad file does
                // not stop a scan loop over many targets.
                AppendLog("Definition load error: " + ex.Message);
                def = null;
                return false;
            }
        }

        private string InfoRowLabel(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return string.Empty;
            string label;
            if (!InfoRowLabels.TryGetValue(key, out label))
            {
                // "ecu_access" gives "ECU access", "sdxnet_baud" gives "SDx.NET baud".
                string[] words = key.Trim('_').Split('_');
                for (int i = 0; i < words.Length; i++)
                {
                    string w = words[i].ToLowerInvariant();
                    // Words are compared in lower case, so "ECU" and "Ecu" in a key both become
                    // "ECU".
                    if (w == "ecu" || w == "iso" || w == "vin" || w == "id" || w == "j2534") words[i] = w.ToUpperInvariant();
                    else if (w == "sdx") words[i] = "SDx";
                    else if (w == "sdxnet") words[i] = "SDx.NET";
                    else if (i == 0 && w.Length > 0) words[i] = char.ToUpperInvariant(w[0]) + w.Substring(1);
                    else words[i] = w;
                }
                label = string.Join(" ", words);
            }
            // Both table labels and generated labels go through the UI translation and CleanText.
            return CleanText(TranslateFaultFindingBlockForUi(label));
        }

        private DataGridViewRow FindInfoRow(string key)
        {
            if (_infoGrid == null) return null;
            foreach (DataGridViewRow row in _infoGrid.Rows)
            {
                // Keys match by ordinal comparison, so case matters here, unlike the InfoRowLabels
                // lookup. The grid's new-row placeholder is skipped.
                if (row != null && !row.IsNewRow && string.Equals(row.Tag as string, key, StringComparison.Ordinal)) return row;
            }
            return null;
        }

        /// <summary>
        /// The row's Tag holds the key; a key already shown gets its value updated in place.
        /// </summary>
        private void AddInfoRow(string key, string value)
        {
            if (_infoGrid == null) return;
            DataGridViewRow row = FindInfoRow(key);
            if (row != null)
            {
                // The label is rebuilt as well as the value, so an update also picks up the
                // current UI language.
                row.Cells[0].Value = InfoRowLabel(key);
                row.Cells[1].Value = value ?? string.Empty;
                return;
            }
            int index = _infoGrid.Rows.Add(InfoRowLabel(key), value ?? string.Empty);
            // Tag is set right after the add, so FindInfoRow, RelabelInfoRows and the upserts can
            // find the row by key later.
            _infoGrid.Rows[index].Tag = key;
        }

        /// <summary>
        /// Puts the key's row at position order (moving it if shown elsewhere), then advances order.
        /// </summary>
        private void UpsertInfoRowAtTop(ref int order, string key, string value)
        {
            if (_infoGrid == null) return;
            DataGridViewRow existing = FindInfoRow(key);
            // The old row is removed before the index is computed. The clamp then keeps the insert
            // position within the row count that remains.
            if (existing != null) _infoGrid.Rows.Remove(existing);
            int index = Math.Max(0, Math.Min(order, _infoGrid.Rows.Count));
            _infoGrid.Rows.Insert(index, InfoRowLabel(key), value ?? string.Empty);
            _infoGrid.Rows[index].Tag = key;
            // For example, with order 0 and the key shown at row 5, the row moves to row 0 and
            // order becomes 1 for the next key.
            order = index + 1;
        }

        /// <summary>
        /// Moves the connection rows to the top. While the ECU is connected their values are kept,
        /// so they come back after ShowEcuInfo has cleared the grid.
        /// </summary>
        private void EnsureCurrentConnectionInfoRowsOnTop()
        {
            // Once the ECU is not connected, cached values are dropped, so an earlier session's
            // values cannot come back.
            if (!_ecuConnected) _connectionInfoRows.Clear();
            int order = 0;
            foreach (string key in ConnectionInfoRowKeys)
            {
                DataGridViewRow row = FindInfoRow(key);
                string value;
                // A value already in the grid wins over the cached one. A key found in neither
                // place is skipped and does not take a slot.
                if (row != null) value = Convert.ToString(row.Cells[1].Value);
                else if (!_connectionInfoRows.TryGetValue(key, out value)) continue;
                // Caching only while connected lets these values outlive the grid clear in
                // ShowEcuInfo for as long as the session lasts.
                if (_ecuConnected) _connectionInfoRows[key] = value;
                UpsertInfoRowAtTop(ref order, key, value);
            }
        }

        private void RelabelInfoRows()
        {
            if (_infoGrid == null) return;
            foreach (DataGridViewRow row in _infoGrid.Rows)
            {
                string key = row.Tag as string;
                // Labels are rebuilt from each row's key, so a language change can relabel the
                // grid without touching the values.
                if (!row.IsNewRow && !string.IsNullOrEmpty(key)) row.Cells[0].Value = InfoRowLabel(key);
            }
        }

        // ------------------------------------------------------------------
        // ISO route (ISO1 / ISO2 five-baud address of the selected ECU)
        // ------------------------------------------------------------------

        /// <summary>
        /// The selector is shown only for ECUs with an ISO2 address; it then offers ISO1 and ISO2.
        /// </summary>
        private void UpdateIsoRouteSelector(EcuCatalogItem ecu)
        {
            if (_isoRouteCombo == null) return;
            bool show = HasIso2Address(ecu);
            // The flag stays raised while the items change and is lowered in finally, even if the
            // rebuild throws.
            _updatingIsoRouteSelector = true;
            try
            {
                _isoRouteCombo.Items.Clear();
                if (show)
                {
                    _isoRouteCombo.Items.Add(MakeIsoRouteOption("ISO1", ecu.iso1));
                    _isoRouteCombo.Items.Add(MakeIsoRouteOption("ISO2", ecu.iso2));
                    // ISO1 is preselected, so the ECU's own address is the default route.
                    _isoRouteCombo.SelectedIndex = 0;
                }
                // Without an ISO2 address the combo is both emptied and hidden, so no earlier
                // ECU's route can stay selected.
                _isoRouteCombo.Visible = show;
                if (_isoRouteLabel != null)
                {
                    _isoRouteLabel.Text = show ? "ISO route" : string.Empty;
                    _isoRouteLabel.Visible = show;
                }
            }
            finally
            {
                _updatingIsoRouteSelector = false;
            }
        }

        private IsoRouteOption MakeIsoRouteOption(string id, string address)
        {
            IsoRouteOption o = new IsoRouteOption { Id = id, Display = id };
            // A blank address, or the fallback given to ParseUInt, is 0x100, which is above a
            // byte. Any value over 0xFF leaves SlowInitAddress unset and Display just "ISO1" or
            // "ISO2". A parsed 0x33 would give "ISO2 (0x33)".
            uint value = string.IsNullOrWhiteSpace(address) ? 0x100u : ParseUInt(address.Trim(), 0x100u);
            if (value <= 0xFF)
            {
                o.SlowInitAddress = (byte)value;
                o.InitBytes = "0x" + value.ToString("X2");
                o.Display = id + " (" + o.InitBytes + ")";
            }
            return o;
        }

        private bool HasIso2Address(EcuCatalogItem ecu)
        {
            return ecu != null && !string.IsNullOrWhiteSpace(ecu.iso2);
        }

        private string GetSelectedIsoRouteDisplay()
        {
            IsoRouteOption o = _isoRouteCombo == null ? null : _isoRouteCombo.SelectedItem as IsoRouteOption;
            // With the selector hidden or nothing selected, the text says the definition's own
            // address is used.
            return o == null ? "ISO1 (definition address)" : o.Display;
        }

        private uint GetSelectedIsoRouteSlowInitAddress(uint fallback)
        {
            IsoRouteOption o = _isoRouteCombo == null ? null : _isoRouteCombo.SelectedItem as IsoRouteOption;
            // The fallback is used when no option is selected or the chosen option has no byte
            // address.
            return o != null && o.SlowInitAddress.HasValue ? o.SlowInitAddress.Value : fallback;
        }

        private void CaptureActiveIsoRouteFromSelection()
        {
            IsoRouteOption o = _isoRouteCombo == null ? null : _isoRouteCombo.SelectedItem as IsoRouteOption;
            // Copies the selection into the _activeIsoRoute fields, so GetIsoSessionInfoValue
            // keeps reporting this route even if the combo changes later. Each field is null when
            // nothing is selected.
            _activeIsoRouteId = o == null ? null : o.Id;
            _activeIsoRouteDisplay = o == null ? null : o.Display;
            _activeIsoRouteInitBytes = o == null ? null : o.InitBytes;
        }

        private void ClearActiveIsoRoute()
        {
            _activeIsoRouteId = null;
            _activeIsoRouteDisplay = null;
            _activeIsoRouteInitBytes = null;
        }

        private void AddIsoSessionInfoRow(EcuCatalogItem ecu)
        {
            // The row is added only for ECUs with an ISO2 address, the same rule that shows the
            // selector.
            if (HasIso2Address(ecu)) AddInfoRow("iso_session", GetIsoSessionInfoValue());
        }

        private string GetIsoSessionInfoValue()
        {
            if (string.IsNullOrWhiteSpace(_activeIsoRouteDisplay)) return GetSelectedIsoRouteDisplay();
            // Once a route has been captured, it reads, for example, "ISO2 (0x33) - active" while
            // connected and "- selected" otherwise.
            return _activeIsoRouteDisplay + " - " + (_ecuConnected ? "active" : "selected");
        }

        // ------------------------------------------------------------------
        // ALL OBD2 / ALL PIN scan of the selected model
        // ------------------------------------------------------------------

        private bool IsAllScanSelection()
        {
            // The recorded catalogue ECU wins, and the combo's item is used only when nothing is
            // recorded.
            EcuCatalogItem ecu = _currentCatalogEcu ?? (_ecuCombo == null ? null : _ecuCombo.SelectedItem as EcuCatalogItem);
            if (IsAllScanEcu(ecu)) return true;
            // Also true when the model itself is the ALL OBD2 vehicle, whatever ECU is chosen.
            return IsAllObd2Vehicle(_currentVehicle ?? (_modelCombo == null ? null : _modelCombo.SelectedItem as VehicleItem));
        }

        private bool IsAllScanEcu(EcuCatalogItem ecu)
        {
            return IsAllObd2Ecu(ecu) || IsAllPinEcu(ecu);
        }

        private bool IsAllObd2Ecu(EcuCatalogItem ecu)
        {
            return ecu != null && string.Equals(ecu.id, AllObd2EcuId, StringComparison.Ordinal);
        }

        private bool IsAllPinEcu(EcuCatalogItem ecu)
        {
            return ecu != null && string.Equals(ecu.id, AllPinEcuId, StringComparison.Ordinal);
        }

        private bool IsAllObd2Vehicle(VehicleItem vehicle)
        {
            return vehicle != null && string.Equals(vehicle.id, AllObd2VehicleId, StringComparison.Ordinal);
        }

        private bool IsAllPinSelection()
        {
            EcuCatalogItem ecu = _currentCatalogEcu ?? (_ecuCombo == null ? null : _ecuCombo.SelectedItem as EcuCatalogItem);
            // A PIN ALL entry counts only with a model set, because its pin count comes from that
            // model.
            return _currentVehicle != null && IsAllPinEcu(ecu);
        }

        /// <summary>
        /// The selected model's ECUs reachable over the scanned plug, narrowed and ordered by VIN.
        /// </summary>
        private List<Tuple<VehicleItem, EcuCatalogItem>> GetAllObd2ScanTargets()
        {
            bool pin = IsAllPinSelection();
            // The pin or OBD2 test depends only on the model, so the filter keeps either every
            // real ECU of the model or none of them.
            List<Tuple<VehicleItem, EcuCatalogItem>> targets = EnumerateModelReleaseEcus(_currentVehicle)
                .Where(t => pin ? EcuAccessIncludesPin(t.Item1, t.Item2) : EcuAccessIncludesObd2(t.Item1, t.Item2))
                .ToList();
            return ApplyVinFilterAndSortToAllScanTargets(targets, _currentVehicle);
        }

        /// <summary>
        /// After a scan that detected ECUs only those are used; otherwise every scan target.
        /// </summary>
        private List<Tuple<VehicleItem, EcuCatalogItem>> GetAllObd2MainDiagnosticTargets()
        {
            List<Tuple<VehicleItem, EcuCatalogItem>> targets = GetAllObd2ScanTargets();
            // An empty detected set means no scan has found anything yet, so every scan target is
            // returned.
            if (_allObd2DetectedTargetKeys.Count == 0) return targets;
            return targets.Where(t => _allObd2DetectedTargetKeys.Contains(AllObd2TargetKey(t.Item1, t.Item2))).ToList();
        }

        private string AllObd2TargetKey(VehicleItem vehicle, EcuCatalogItem ecu)
        {
            // The id is used where present, with the name as a fallback. The brand prefix keeps
            // same-named models of different brands apart.
            string v = vehicle == null ? string.Empty : (vehicle.id ?? vehicle.name);
            string e = ecu == null ? string.Empty : (ecu.id ?? ecu.name);
            return VehicleBrandKey(vehicle) + "|" + v + "|" + e;
        }

        private string AllScanSelectionLabel()
        {
            return !IsAllPinSelection() ? "ALL OBD2 ECUs" : (FormatVehiclePinLabel(GetModelDiagnosticPinNumber(_currentVehicle)) + " ALL ECUs");
        }

        /// <summary>
        /// Connect for an ALL selection: each target of the model is probed with its five-baud
        /// init (Simulation marks every target with a definition as detected). The ECU counts as
        /// connected when at least one target answered.
        /// </summary>
        private void ConnectAllObd2Scan()
        {
            string label = AllScanSelectionLabel();
            List<Tuple<VehicleItem, EcuCatalogItem>> targets = GetAllObd2ScanTargets();
            // Earlier detections are cleared before any check, so a blocked or failed connect
            // leaves none behind.
            _allObd2DetectedTargetKeys.Clear();
            if (targets.Count == 0)
            {
                SetStatus(label + ": no ECU targets in the selected model.");
                AppendLog("ALL connect blocked: no ECU targets for " + (_currentVehicle == null ? string.Empty : _currentVehicle.name) + ".");
                return;
            }

            bool simulation = IsSimulationMode();
            // Simulation skips the VCI entirely and treats every target with a definition as
            // answering.
            if (!simulation)
            {
                JDeviceInfo d = _deviceCombo == null ? null : _deviceCombo.SelectedItem as JDeviceInfo;
                if (d == null)
                {
                    _vciConnected = false;
                    _ecuConnected = false;
                    UpdateConnectionLights();
                    SetStatus("No J2534 VCI selected.");
                    return;
                }
                SaveSettings();
                AppendLog("ALL connect started: " + d.name + " / " + targets.Count + " ECU target(s)");
                string open = Backend.OpenDll(d.dll);
                AppendLog("PassThruOpen: " + open);
                // The ISO9141 test at 9600 runs only when the open succeeded. A null value here
                // therefore means the open failed.
                string iso = JsonOk(open) ? Backend.TestIso9141(9600) : null;
                if (iso != null) AppendLog("ISO9141 connect @ 9600: " + iso);
                if (iso == null || !JsonOk(iso))
                {
                    // Close is called only when the open succeeded and the ISO9141 test then
                    // failed.
                    if (iso != null) AppendLog("Close J2534 after ISO9141 connect failed: " + Backend.Close());
                    _vciConnected = false;
                    _ecuConnected = false;
                    UpdateConnectionLights();
                    SetStatus("Connect ECU failed. See Log.");
                    return;
                }
                _vciConnected = true;
                UpdateConnectionLights();
            }

            AddAllObd2SummaryRows();
            foreach (Tuple<VehicleItem, EcuCatalogItem> target in targets)
            {
                EcuDefinition def;
                string path;
                if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out def, out path))
                {
                    AppendLog("ALL connect: " + AllObd2GroupTitle(target.Item1, target.Item2) + " / no definition - skipped");
                    continue;
                }
                // A definition without a J2534 slow-init address uses 0x10 for the five-baud init.
                uint addr = def.j2534 == null || def.j2534.slowInitAddress == null ? 0x10u : ParseUInt(def.j2534.slowInitAddress, 0x10u);
                bool ok = true;
                if (!simulation)
                {
                    BeginTrafficIndicator("ALL connect: TX init 0x" + addr.ToString("X2"));
                    // A target counts as answering when the five-baud reply has initOk set or
                    // while the WSDC32 bridge is running.
                    ok = JsonBool(Backend.TryFiveBaud(addr), "initOk") || IsWsdc32BridgeRunning();
                    EndTrafficIndicator((ok ? "ALL connect: RX ready 0x" : "ALL connect: no reply 0x") + addr.ToString("X2"), ok);
                }
                if (ok) _allObd2DetectedTargetKeys.Add(AllObd2TargetKey(target.Item1, target.Item2));
                AppendLog("ALL connect: " + AllObd2GroupTitle(target.Item1, target.Item2) + " / addr=0x" + addr.ToString("X2") + " / " + (ok ? "detected" : "no reply"));
            }

            int detected = _allObd2DetectedTargetKeys.Count;
            // With no target answering, the real VCI is closed, both lights go off, and the
            // catalogue is reset until an ECU connects.
            if (detected == 0)
            {
                if (!simulation) AppendLog("Close J2534 after ALL scan without ECU reply: " + Backend.Close());
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                ApplyLanguage();
                ResetCatalogueUntilEcuConnected("all-scan-no-ecu-detected");
                RestoreAllObd2EcuScanPage();
                SetStatus(label + ": no ECU answered. Check vehicle power, selected model, VCI and wiring, then reconnect.");
                return;
            }

            _vciConnected = true;
            _ecuConnected = true;
            UpdateConnectionLights();
            ApplyLanguage();
            UnlockCatalogueAfterEcuConnect(simulation ? "all-scan-simulation" : "all-scan-real");
            ShowAllObd2Info();
            // The connection row is written before EnsureCurrentConnectionInfoRowsOnTop runs, so
            // it is cached and moved to the top of the grid.
            AddInfoRow("connection", label + " connected: " + detected + " / " + targets.Count + " ECU(s) detected");
            EnsureCurrentConnectionInfoRowsOnTop();
            RestoreAllObd2EcuScanPage();
            ShowMiddleView("faults");
            SetStatus(label + " connected: " + detected + " of " + targets.Count + " ECU(s) detected. Use Rescan on a row to read that ECU.");
        }
    }
}
