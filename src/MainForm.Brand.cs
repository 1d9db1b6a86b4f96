/*
 * Builds the main form's brand and model selectors and keeps the active brand, data root, caches
 * and license state in step with what is selected. BuildModelPanel creates the dropdowns. A brand
 * change runs OnBrandSelectionChanged, which does a full reload. A model change in ALL mode runs
 * ActivateRuntimeBrandForSelectedModel, which switches only the runtime brand to that vehicle's
 * brand. The _switchingBrand and _loadingSelections flags stop those handlers from firing during
 * programmatic selection. InitializeBrandSelection does nothing until BuildModelPanel has created
 * the brand combo. A second group filters catalog procedure entries for the brand that
 * IsMercedesBrandActive detects, turns them into UI rows and routes them to backup, restore, flash
 * or SCN workflows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Lays out a one-column table with the brand combo in row 0 and the model combo in row 1.
        /// In the single-brand layout the model combo moves to row 0 and the brand combo stays
        /// hidden. Event handlers are attached only after the initial items and selection are set.
        /// </summary>
        private void BuildModelPanel()
        {
            // Evaluated once here, so the layout does not follow later brand-mode changes until
            // the panel is rebuilt.
            bool singleBrandBuild = IsSingleBrandStandaloneBuild();
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 34, 12, 6), Margin = new Padding(0), ColumnCount = 1, RowCount = singleBrandBuild ? 1 : 2 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));

            // Multi-brand: show ALL plus each visible brand.
            // Standalone builds: hide dropdown, lock to this brand.
            _brandCombo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = false, Margin = new Padding(0), Height = 24, IntegralHeight = false };
            _brandCombo.MinimumSize = new Size(0, 24);
            _brandCombo.MaximumSize = new Size(10000, 24);
            if (!singleBrandBuild)
            {
                // "ALL" sits at index 0, so combo index i+1 maps to AllProfiles[i].
                // InitializeBrandSelection relies on this offset.
                _brandCombo.Items.Add("ALL");
                // The license snapshot is loaded before the loop so that IsBrandVisibleInAllMode
                // can filter profiles without recomputing it for each brand.
                EnsureAllModeLicenseSnapshot();
                foreach (BrandProfile profile in BrandContext.AllProfiles)
                {
                    // Profiles are filtered only when ALL mode is already active at build time.
                    // Otherwise every profile is listed, which keeps the index offset above exact.
                    if (BrandContext.AllBrandsSelected && !IsBrandVisibleInAllMode(profile.Key))
                        continue;
                    _brandCombo.Items.Add(profile.DisplayName);
                }
            }
            else
            {
                // Falls back to an empty entry when no current profile exists, so SelectedIndex 0
                // is always valid.
                _brandCombo.Items.Add(BrandContext.Current == null ? string.Empty : BrandContext.Current.DisplayName);
                // This selection runs before the SelectedIndexChanged handler below is attached,
                // so it does not trigger a brand switch.
                _brandCombo.SelectedIndex = 0;
            }
            _brandCombo.SelectedIndexChanged += delegate
            {
                // Skips selections made by code (brand initialisation or settings loading), so
                // only user picks cause the expensive switch.
                if (_switchingBrand || _loadingSelections) return;
                OnBrandSelectionChanged();
            };
            // In the single-brand layout the combo is created but kept out of the layout and
            // hidden. Other methods can still read its SelectedItem without null checks failing.
            if (!singleBrandBuild)
                root.Controls.Add(_brandCombo, 0, 0);
            else
                _brandCombo.Visible = false;

            // Source group is kept for save/startup compatibility, but the combobox is hidden.
            _sourceGroupCombo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = false, Visible = false };
            _sourceGroupCombo.Items.Add("All vehicle sources");
            _sourceGroupCombo.SelectedIndex = 0;

            _modelCombo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true, Margin = new Padding(0), Height = 24, IntegralHeight = false };
            _modelCombo.MinimumSize = new Size(0, 24);
            _modelCombo.MaximumSize = new Size(10000, 24);
            // Display text is computed per item at render time, so VehicleItem objects stay in the
            // list while the user sees a friendly name.
            _modelCombo.Format += delegate(object sender, ListControlConvertEventArgs e)
            {
                // The type test comes before the "as" cast, so IsDetectOption never receives null
                // from this check.
                if (e.ListItem is VehicleItem && JalvalixVinDetect.IsDetectOption(e.ListItem as VehicleItem))
                {
                    e.Value = "Detect (VIN)";
                    return;
                }
                e.Value = DisplayModelName(e.ListItem as VehicleItem);
            };
            root.Controls.Add(_modelCombo, 0, singleBrandBuild ? 0 : 1);
            _modelPanel.Controls.Add(root);

            _modelCombo.SelectedIndexChanged += delegate
            {
                // The VIN-detect entry is a pseudo-model. It is handed to
                // HandleVinDetectModelSelection and skips the ECU repopulation below, but only for
                // user selections and not while settings load.
                if (!_loadingSelections && _modelCombo != null && _modelCombo.SelectedItem is VehicleItem && JalvalixVinDetect.IsDetectOption(_modelCombo.SelectedItem as VehicleItem))
                {
                    HandleVinDetectModelSelection();
                    return;
                }
                // Any model change invalidates the simulation faults previously pushed into the
                // main diagnostics view.
                _simulationFaultsLoadedIntoMainDiagnostics = false;
                // Runs before PopulateEcuCombo, so in ALL mode the runtime brand and _dataDir
                // already point to the chosen vehicle's brand when the ECU list is rebuilt.
                ActivateRuntimeBrandForSelectedModel();
                PopulateEcuCombo();
                // Persists only user-driven model changes. During settings loading the saved
                // values are being applied, not changed.
                if (!_loadingSelections) SaveSettings();
            };
        }
        /// <summary>
        /// Sets the brand combo to match BrandContext at startup without firing
        /// OnBrandSelectionChanged, then runs a license check that shows no dialog.
        /// </summary>
        private void InitializeBrandSelection()
        {
            if (_brandCombo == null) return;
            // Standalone builds: no Priroza/Maserati/Lamborghini dropdown — one branded product only.
            if (IsSingleBrandStandaloneBuild())
            {
                // Raised inside try/finally so the flag is cleared even if setting the index
                // throws. A stuck flag would block every later brand change.
                _switchingBrand = true;
                try
                {
                    string one = BrandContext.Current == null ? string.Empty : BrandContext.Current.DisplayName;
                    // Adds the single entry only when BuildModelPanel did not already add it.
                    if (_brandCombo.Items.Count == 0) _brandCombo.Items.Add(one);
                    _brandCombo.SelectedIndex = 0;
                }
                finally { _switchingBrand = false; }
                ValidateLicenseForCurrentBrand(false);
                return;
            }

            _switchingBrand = true;
            try
            {
                // Stays 0 (the "ALL" entry) when ALL mode is selected or the current key matches
                // no profile.
                int index = 0;
                if (!BrandContext.AllBrandsSelected)
                {
                    for (int i = 0; i < BrandContext.AllProfiles.Count; i++)
                    {
                        if (string.Equals(BrandContext.AllProfiles[i].Key, BrandContext.Current.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            // Offset by one for the "ALL" entry. For example, a current key equal
                            // to AllProfiles[2].Key gives combo index 3.
                            index = i + 1;
                            break;
                        }
                    }
                }
                _brandCombo.SelectedIndex = index;
            }
            finally { _switchingBrand = false; }
            ValidateLicenseForCurrentBrand(false);
            // The log hint only appears for ALL mode, where no brand license is active until a
            // model is chosen.
            if (IsAllBrandMode())
                AppendLog("Brand mode: ALL. Select a model to activate its brand-specific license/provider while keeping the MultiBrand header logo.");
        }

        /// <summary>
        /// Handles a user pick in the brand combo. Choosing ALL again while ALL data is loaded only
        /// refreshes visuals. Any other pick disconnects, clears unlock state and reloads
        /// everything under a progress indicator.
        /// </summary>
        private void OnBrandSelectionChanged()
        {
            if (_brandCombo == null || _brandCombo.SelectedItem == null) return;
            string selection = Convert.ToString(_brandCombo.SelectedItem);
            bool all = BrandContext.IsAllBrandDisplayName(selection);

            // All three conditions must hold. If no vehicles are loaded yet, the full ALL path
            // still runs so that LoadData fills the model list.
            if (all && BrandContext.AllBrandsSelected && _vehicles.Count > 0)
            {
                UpdateBrandVisuals();
                return;
            }

            RunUiProgress("Switching brand", delegate
            {
                // Disconnects first, so no live session keeps running against the previous brand's
                // backend or data.
                DisconnectBeforeExit();
                // Workshop unlocks belong to a brand, so they are cleared before any brand state
                // changes.
                ClearRestrictedWorkshopUnlockState();
                _vipSdxWorkshopUnlocked = false;
                if (all)
                {
                    BrandContext.SetBrand("all");
                    BrandContext.SaveLastBrandKey("all");
                    UpdateBrandVisuals();
                    ValidateLicenseForCurrentBrand(false);
                    // Both caches are cleared before LoadData, so names and languages are not
                    // served from the previous brand's data.
                    _ecuDisplayNameCache.Clear();
                    _functionLanguageCache.Clear();
                    LoadData();
                    InitializeBackendForwardProvider();
                    ClearModelEcuSelection("brand-switch-all");
                    ReloadCodingProcedurePagesAfterBrandChange();
                    AppendLog("Brand switched to ALL. MultiBrand logo restored; all brand models are visible in one dropdown.");
                    return;
                }
                BrandProfile p = BrandContext.FindByDisplayName(selection);
                // Re-selecting the already active concrete brand stops here. The disconnect and
                // unlock reset above have already run by this point.
                if (string.Equals(p.Key, BrandContext.Current.Key, StringComparison.OrdinalIgnoreCase) && !BrandContext.AllBrandsSelected) return;
                BrandContext.SetBrand(p.Key);
                BrandContext.SaveLastBrandKey(p.Key);
                UpdateBrandVisuals();
                ValidateLicenseForCurrentBrand(true);
                _ecuDisplayNameCache.Clear();
                _functionLanguageCache.Clear();
                LoadData();
                InitializeBackendForwardProvider();
                ClearModelEcuSelection("brand-switch");
                ReloadCodingProcedurePagesAfterBrandChange();
                AppendLog("Brand switched to " + BrandContext.Current.DisplayName + ". Data root: " + (_dataDir ?? string.Empty));
            });
        }

        /// <summary>
        /// Returns a fixed false, so every short-circuit that tests it in the methods below never
        /// takes its branch.
        /// </summary>
        private static bool IsMercedesStandaloneBuild()
        {
            return false;
        }

        /// <summary>True when only a single brand profile is available and ALL mode is not selected.</summary>
        private static bool IsSingleBrandStandaloneBuild()
        {
            if (IsMercedesStandaloneBuild()) return true;
            // A BrandContext exception counts as not single-brand. Zero or one profile outside ALL
            // mode counts as single-brand.
            try { return !BrandContext.AllBrandsSelected && BrandContext.AllProfiles != null && BrandContext.AllProfiles.Count <= 1; } catch { }
            return false;
        }

        /// <summary>
        /// Decides in priority order: the single-brand layout is never ALL, then the combo's
        /// current selection decides, then BrandContext.AllBrandsSelected is used when the combo is
        /// missing, empty or throws.
        /// </summary>
        private bool IsAllBrandMode()
        {
            if (IsSingleBrandStandaloneBuild()) return false;
            try
            {
                if (_brandCombo != null && _brandCombo.SelectedItem != null)
                    return BrandContext.IsAllBrandDisplayName(Convert.ToString(_brandCombo.SelectedItem));
            }
            catch { }
            return BrandContext.AllBrandsSelected;
        }

        /// <summary>
        /// Matches a case-insensitive substring in the combo selection, falling back to the current
        /// profile's display name. In ALL mode the selected item is "ALL", so this returns false
        /// even after a runtime brand is set from a model.
        /// </summary>
        private bool IsMercedesBrandActive()
        {
            if (IsMercedesStandaloneBuild()) return true;
            try
            {
                if (_brandCombo != null && _brandCombo.SelectedItem != null)
                {
                    string selection = Convert.ToString(_brandCombo.SelectedItem);
                    return selection != null && selection.IndexOf("Mercedes", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch { }
            return BrandContext.Current != null && BrandContext.Current.DisplayName != null && BrandContext.Current.DisplayName.IndexOf("Mercedes", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Never returns the pseudo-key "all". ALL mode with no usable runtime brand yields an
        /// empty string.
        /// </summary>
        private string GetActiveBrandKey()
        {
            if (IsMercedesStandaloneBuild()) return "mercedes";
            try
            {
                if (BrandContext.Current != null && !string.IsNullOrWhiteSpace(BrandContext.Current.Key) && !string.Equals(BrandContext.Current.Key, "all", StringComparison.OrdinalIgnoreCase))
                    return BrandContext.Current.Key;
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Procedures whose name, id or source carry one of the listed markers are restricted to
        /// the brand IsMercedesBrandActive detects. All other procedures pass, and an empty name is
        /// always rejected. For example, id "mb-17" is restricted, while a name "Window
        /// calibration" with no markers is allowed for every brand.
        /// </summary>
        private bool IsBrandProcedureAllowed(string procedureName, string procedureSource, string procedureId)
        {
            if (string.IsNullOrWhiteSpace(procedureName)) return false;
            string name = procedureName.ToLowerInvariant();
            string source = (procedureSource ?? string.Empty).ToLowerInvariant();
            string id = (procedureId ?? string.Empty).ToLowerInvariant();
            // The checks are plain lowercase substring and prefix tests. "scn " needs a trailing
            // space, so a name that merely ends in "scn" matches only through other markers.
            bool mercedesOnly = name.Contains("apple carplay") || name.Contains("applecarplay") || name.Contains("android auto") || name.Contains("scn coding") || name.Contains("scn ") || name.Contains("adblue") || name.Contains("scr counter") || name.Contains("mirror link") || name.Contains("mirorr link") || id.StartsWith("mb-") || id.StartsWith("safe-") || source.Contains("mbcoding") || source.Contains("mercedes mbcoding") || source.Contains("mercedes scn") || source.Contains("mercedes generated") || source.Contains("mercedes mbcoding execution catalog");
            return !mercedesOnly || IsMercedesBrandActive();
        }

        /// <summary>
        /// Returns a data root, not the procedures folder. It tries _dataDir, then the brand data
        /// root, then that root's parent (matching the sibling layout), and finally _dataDir again.
        /// The last fallback does not check that any procedures folder exists.
        /// </summary>
        private string ResolveMercedesCatalogDataRoot()
        {
            if (!IsMercedesBrandActive()) return string.Empty;
            if (!string.IsNullOrWhiteSpace(_dataDir))
            {
                string current = Path.Combine(_dataDir, "brands", "mercedes", "coding-procedures");
                if (Directory.Exists(current)) return _dataDir;
            }
            try
            {
                string brandRoot = BrandContext.GetBrandDataRoot();
                if (!string.IsNullOrWhiteSpace(brandRoot))
                {
                    string candidate = Path.Combine(brandRoot, "brands", "mercedes", "coding-procedures");
                    if (Directory.Exists(candidate)) return brandRoot;
                    // Example: a brand root of "X\\brand" checks "X\\mercedes\\coding-procedures"
                    // and, if found, returns "X".
                    string parent = Path.Combine(Path.GetDirectoryName(brandRoot) ?? string.Empty, "mercedes", "coding-procedures");
                    if (Directory.Exists(parent)) return Path.GetDirectoryName(brandRoot) ?? brandRoot;
                }
            }
            catch { }
            return _dataDir ?? string.Empty;
        }

        /// <summary>
        /// Builds the free text that MatchesCurrentContext searches. If a step throws, the parts
        /// gathered up to that point are still returned.
        /// </summary>
        private string BuildMercedesContextHaystack()
        {
            List<string> parts = new List<string>();
            try
            {
                parts.Add(BuildProcedureDiscoveryTextForCurrentEcu());
                parts.Add(CurrentEcuTitle());
                if (_modelCombo != null) parts.Add(_modelCombo.Text ?? string.Empty);
                if (_brandCombo != null) parts.Add(_brandCombo.Text ?? string.Empty);
            }
            catch { }
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// Returns null for a missing or restricted entry. Blank catalog fields are filled with
        /// fixed defaults, so every row has a category, license, source and exposure mode.
        /// </summary>
        private GuidedProcedureUiRow MercedesEntryToUiRow(MercedesCodingProcedureCatalog.MercedesCodingProcedureEntry entry)
        {
            if (entry == null) return null;
            if (!IsBrandProcedureAllowed(entry.Name, entry.Source, entry.Id)) return null;
            GuidedProcedureUiRow row = new GuidedProcedureUiRow();
            row.Name = entry.Name;
            row.Category = !string.IsNullOrWhiteSpace(entry.Category) ? entry.Category : "Mercedes Coding";
            row.License = !string.IsNullOrWhiteSpace(entry.License) ? entry.License : "PRO";
            row.Detail = entry.Detail;
            row.Source = !string.IsNullOrWhiteSpace(entry.Source) ? entry.Source : "Mercedes MBcoding execution catalog";
            // Copies the steps into a new list, so editing the row does not change the loaded
            // entry. Entries with no steps get the generic five-step sequence.
            row.Steps = entry.Steps != null && entry.Steps.Count > 0 ? new List<string>(entry.Steps) : BuildMercedesDefaultExecutionSteps(entry.Name);
            row.MercedesProcedureId = entry.Id;
            row.ExposureMode = !string.IsNullOrWhiteSpace(entry.ExposureMode) ? entry.ExposureMode : "execution";
            row.OperationType = entry.OperationType;
            return row;
        }

        /// <summary>
        /// Produces five fixed instructions: identity check, backup, power and backend check,
        /// execution, and a re-read with a report. A null title is replaced by a generic procedure
        /// label.
        /// </summary>
        private static List<string> BuildMercedesDefaultExecutionSteps(string title)
        {
            List<string> steps = new List<string>();
            steps.Add("Read ECU identity and verify vehicle/model/ECU match for " + (title ?? "Mercedes procedure") + ".");
            steps.Add("Create .kdsdx backup before any write or service routine.");
            steps.Add("Confirm stable 13.8-14.4V power and Real mode backend connection.");
            steps.Add("Execute guided Mercedes procedure through CAESAR/J2534 backend live-forward.");
            steps.Add("Re-read DTCs/counters and save before/after report.");
            return steps;
        }

        /// <summary>
        /// Appends matching catalog entries to rows, skipping entries for view only, restricted
        /// entries, entries outside the current vehicle/ECU context, and names already present in
        /// rows. The catalog is loaded again on every call.
        /// </summary>
        private void AddMercedesCatalogCodingRows(List<GuidedProcedureUiRow> rows)
        {
            if (!IsMercedesBrandActive() || rows == null) return;
            string root = ResolveMercedesCatalogDataRoot();
            if (string.IsNullOrWhiteSpace(root)) return;
            string haystack = BuildMercedesContextHaystack();
            string ecu = CurrentEcuTitle() ?? string.Empty;
            // The duplicate check compares Normalize(name) without regard to case, so catalog
            // entries never repeat a row the caller already built. Names added during the loop
            // also block later duplicates within the catalog itself.
            var seen = new HashSet<string>(rows.Select(r => Normalize(r == null ? string.Empty : r.Name)), StringComparer.OrdinalIgnoreCase);
            foreach (MercedesCodingProcedureCatalog.MercedesCodingProcedureEntry entry in MercedesCodingProcedureCatalog.Load(root))
            {
                if (entry == null || string.Equals(entry.ExposureMode, "view", StringComparison.OrdinalIgnoreCase)) continue;
                if (!IsBrandProcedureAllowed(entry.Name, entry.Source, entry.Id)) continue;
                if (!MercedesCodingProcedureCatalog.MatchesCurrentContext(entry, haystack, ecu)) continue;
                if (!seen.Add(Normalize(entry.Name))) continue;
                GuidedProcedureUiRow row = MercedesEntryToUiRow(entry);
                if (row != null) rows.Add(row);
            }
        }

        /// <summary>
        /// Same filtering as AddMercedesCatalogCodingRows, but the duplicate set belongs to the
        /// caller and is changed in place. Names added here stay blocked for any rows the caller
        /// adds afterwards.
        /// </summary>
        private void AddMercedesCatalogProcedureRows(List<GuidedProcedureUiRow> rows, HashSet<string> seen)
        {
            if (!IsMercedesBrandActive() || rows == null || seen == null) return;
            string root = ResolveMercedesCatalogDataRoot();
            if (string.IsNullOrWhiteSpace(root)) return;
            string haystack = BuildMercedesContextHaystack();
            string ecu = CurrentEcuTitle() ?? string.Empty;
            foreach (MercedesCodingProcedureCatalog.MercedesCodingProcedureEntry entry in MercedesCodingProcedureCatalog.Load(root))
            {
                if (entry == null || string.Equals(entry.ExposureMode, "view", StringComparison.OrdinalIgnoreCase)) continue;
                if (!IsBrandProcedureAllowed(entry.Name, entry.Source, entry.Id)) continue;
                if (!MercedesCodingProcedureCatalog.MatchesCurrentContext(entry, haystack, ecu)) continue;
                string norm = Normalize(entry.Name);
                if (!seen.Add(norm)) continue;
                GuidedProcedureUiRow row = MercedesEntryToUiRow(entry);
                if (row != null) rows.Add(row);
            }
        }

        /// <summary>
        /// Any row with a catalog procedure id counts. Rows without an id count only when their
        /// exposure mode is "execution" and their source names one of the catalog origins.
        /// </summary>
        private bool IsMercedesCatalogExecutionRow(GuidedProcedureUiRow guide)
        {
            if (guide == null) return false;
            if (!string.IsNullOrWhiteSpace(guide.MercedesProcedureId)) return true;
            if (!string.Equals(guide.ExposureMode, "execution", StringComparison.OrdinalIgnoreCase)) return false;
            string source = (guide.Source ?? string.Empty).ToLowerInvariant();
            return source.Contains("mbcoding") || source.Contains("mercedes mbcoding") || source.Contains("mercedes generated");
        }

        /// <summary>
        /// Picks a workflow by the first matching rule: flash, then service, then SCN, then the
        /// default coding backup/restore. Order matters: an operation type "SCN service" contains
        /// "service" and takes the service branch, never the SCN one.
        /// </summary>
        private void RunMercedesCatalogExecution(GuidedProcedureUiRow guide)
        {
            if (guide == null) return;

            string opType = (guide.OperationType ?? string.Empty).ToLowerInvariant();
            string name = (guide.Name ?? string.Empty).ToLowerInvariant();

            if (opType.Contains("flash") || name.Contains("carplay") || name.Contains("android auto"))
            {
                RunFlashBackupRestoreManager(guide, guide.Name);
                return;
            }

            // Substring tests, so any name containing "scr" also takes this branch.
            if (name.Contains("adblue") || name.Contains("scr") || opType.Contains("calibration") || opType.Contains("service"))
            {
                RunCodingAssistantBackupRestoreWorkflow(guide);
                AppendLog("Mercedes service execution staged: " + guide.Name + " / " + CurrentEcuTitle());
                SetStatus("Mercedes execution staged: " + guide.Name);
                return;
            }

            if (opType.Contains("scn") || name.Contains("scn"))
            {
                RunMercedesScnCodingWorkflow(guide);
                return;
            }

            RunCodingAssistantBackupRestoreWorkflow(guide);
            AppendLog("Mercedes coding execution staged: " + guide.Name + " / " + CurrentEcuTitle());
            SetStatus("Mercedes coding execution staged: " + guide.Name);
        }

        /// <summary>
        /// Runs the backup or restore choice for an SCN procedure. When the detected action already
        /// implies backup or restore, that choice runs directly and the method returns. Otherwise
        /// the operator chooses in a dialog. A cancelled file picker (empty path) logs nothing.
        /// </summary>
        private void RunMercedesScnCodingWorkflow(GuidedProcedureUiRow guide)
        {
            if (guide == null) return;

            JalvalixScnProcedureContext ctx = new JalvalixScnProcedureContext { Name = guide.Name, OperationType = guide.OperationType, ProcedureId = guide.MercedesProcedureId, Detail = guide.Detail };
            JalvalixScnAction action = JalvalixScnCoding.DetectAction(ctx);
            string prefix = JalvalixScnCoding.BuildLogPrefix(ctx);
            // An empty result means the action implies neither backup nor restore, so control
            // falls through to the choice dialog.
            string initial = JalvalixScnCoding.MapBackupRestoreChoice(action);

            if (!string.IsNullOrWhiteSpace(initial))
            {
                if (initial == "backup")
                {
                    string savedPath = SaveGuidedProcedureBackupFile(guide, JalvalixScnCoding.BuildDialogTitle(ctx) + " backup.");
                    if (!string.IsNullOrWhiteSpace(savedPath))
                    {
                        AppendLog(prefix + " backup saved: " + savedPath);
                        SetStatus(prefix + " backup saved.");
                        ShowGuidedOkDialog(JalvalixScnCoding.BuildDialogTitle(ctx), "SCN backup created:" + Environment.NewLine + savedPath);
                    }
                    return;
                }

                if (initial == "restore")
                {
                    string selectedPath = SelectGuidedProcedureRestoreFile(guide, JalvalixScnCoding.BuildDialogTitle(ctx) + " restore.");
                    if (!string.IsNullOrWhiteSpace(selectedPath))
                    {
                        // Only records the restore file for a later write. Nothing is written to
                        // the ECU here.
                        _selectedProcedureRestorePath = selectedPath;
                        AppendLog(prefix + " restore selected: " + selectedPath);
                        SetStatus(prefix + " restore prepared - operator ALLOW required before write.");
                        ShowGuidedOkDialog(JalvalixScnCoding.BuildDialogTitle(ctx), "SCN restore file selected:" + Environment.NewLine + selectedPath + Environment.NewLine + Environment.NewLine + "Confirm ECU match before writing.");
                    }
                    return;
                }
            }

            // Any answer other than "backup" or "restore" (such as a cancel) leaves the method
            // without doing anything.
            string choice = ShowBackupRestoreChoiceDialog(JalvalixScnCoding.BuildDialogTitle(ctx), JalvalixScnCoding.BuildDialogMessage(ctx, action));
            if (choice == "backup")
            {
                string savedPath = SaveGuidedProcedureBackupFile(guide, prefix + " backup.");
                if (!string.IsNullOrWhiteSpace(savedPath))
                {
                    AppendLog(prefix + " backup saved: " + savedPath);
                    SetStatus(prefix + " backup saved.");
                }
            }
            else if (choice == "restore")
            {
                string selectedPath = SelectGuidedProcedureRestoreFile(guide, prefix + " restore.");
                if (!string.IsNullOrWhiteSpace(selectedPath))
                {
                    _selectedProcedureRestorePath = selectedPath;
                    AppendLog(prefix + " restore selected: " + selectedPath);
                    SetStatus(prefix + " restore prepared.");
                }
            }
        }

        /// <summary>
        /// Computes the all-brand license aggregate once, lazily. Later calls reuse
        /// LastAllModeStatuses. Exceptions are swallowed so that building the brand list never
        /// fails on licensing.
        /// </summary>
        private void EnsureAllModeLicenseSnapshot()
        {
            try
            {
                if (LicenseManager.LastAllModeStatuses == null)
                    LicenseManager.CheckAllBrandsAggregate();
            }
            catch { }
        }

        /// <summary>
        /// Aggregate PRO full access makes every non-blank brand visible. Otherwise a brand is
        /// visible only if the snapshot has an Ok entry with a matching key (case-insensitive). A
        /// missing snapshot hides everything.
        /// </summary>
        private bool IsBrandVisibleInAllMode(string brandKey)
        {
            if (string.IsNullOrWhiteSpace(brandKey)) return false;
            if (LicenseManager.AllModeAggregateProFullAccess) return true;
            EnsureAllModeLicenseSnapshot();
            List<LicenseManager.AllModeBrandLicenseStatus> snap = LicenseManager.LastAllModeStatuses;
            if (snap == null) return false;
            foreach (LicenseManager.AllModeBrandLicenseStatus st in snap)
            {
                if (st == null || !st.Ok) continue;
                if (string.Equals(st.BrandKey, brandKey, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Generic OBD2 vehicles are always allowed. Other vehicles follow their brand's visibility
        /// in ALL mode.
        /// </summary>
        private bool IsVehicleBrandLicensedInAllMode(VehicleItem vehicle)
        {
            if (vehicle == null) return false;
            if (IsAllObd2Vehicle(vehicle)) return true;
            return IsBrandVisibleInAllMode(VehicleBrandKey(vehicle));
        }

        private string VehicleBrandKey(VehicleItem vehicle)
        {
            if (vehicle != null && !string.IsNullOrWhiteSpace(vehicle.brandKey))
                return vehicle.brandKey;
            // Vehicles without their own brand key fall back to the current profile, or to
            // "priroza" when no profile is set.
            return BrandContext.Current == null ? "priroza" : BrandContext.Current.Key;
        }

        /// <summary>
        /// Prefers the vehicle's own display name, then the profile found by VehicleBrandKey, else
        /// an empty string.
        /// </summary>
        private string VehicleBrandDisplayName(VehicleItem vehicle)
        {
            if (vehicle != null && !string.IsNullOrWhiteSpace(vehicle.brandDisplayName))
                return vehicle.brandDisplayName;
            BrandProfile p = BrandContext.FindByKey(VehicleBrandKey(vehicle));
            return p == null ? string.Empty : p.DisplayName;
        }

        /// <summary>
        /// Only acts in ALL mode. When the chosen vehicle's brand differs from the runtime brand,
        /// or no runtime brand is set, it switches the runtime brand, data root, backend provider
        /// and license UI. Otherwise it only re-points _dataDir. Errors are logged, not thrown.
        /// </summary>
        private void ActivateRuntimeBrandForSelectedModel()
        {
            try
            {
                if (!IsAllBrandMode()) return;
                VehicleItem vehicle = _modelCombo == null ? null : _modelCombo.SelectedItem as VehicleItem;
                if (vehicle == null) return;
                string key = VehicleBrandKey(vehicle);
                if (string.IsNullOrWhiteSpace(key)) return;
                if (BrandContext.Current == null || BrandContext.AllModeWithoutRuntimeBrand || !string.Equals(BrandContext.Current.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    BrandContext.SetRuntimeBrandForAllMode(key);
                    _dataDir = BrandContext.GetBrandDataRoot(key);
                    InitializeBackendForwardProvider();
                    // The per-brand license check runs only when a PRO license exists for that
                    // brand key.
                    if (LicenseManager.AllModeProLicenseForBrand(key) != null)
                        LicenseManager.CheckAll();
                    ValidateLicenseForCurrentBrand(false);
                    RefreshLicenseDependentUiAfterBrandChange();
                    AppendLog("ALL brand model selected: " + VehicleBrandDisplayName(vehicle) + " / " + (vehicle.name ?? string.Empty) + ". MultiBrand header logo remains active.");
                }
                else
                {
                    // Same brand as before: only the data root is refreshed, without
                    // reinitialising the provider or licenses.
                    _dataDir = BrandContext.GetBrandDataRoot(key);
                }
            }
            catch (Exception ex) { AppendLog("ALL brand runtime activation warning: " + ex.Message); }
        }

        /// <summary>
        /// ALL mode without a runtime brand uses the aggregate license check. Otherwise the current
        /// brand is checked. Every path refreshes the locked UI and the brand text, and the dialog
        /// appears only when requested and the check failed.
        /// </summary>
        private void ValidateLicenseForCurrentBrand(bool showDialog)
        {
            if (BrandContext.AllModeWithoutRuntimeBrand)
            {
                LicenseCheckResult aggregate = LicenseManager.CheckAllBrandsAggregate();
                AppendLog("License (ALL mode): " + aggregate.Message + (LicenseManager.AllModeAggregateProFullAccess ? " / PRO Full Access (all brands)" : string.Empty));
                UpdateLicenseLockedUi();
                RefreshDarkModeBrandText();
                if (showDialog && !aggregate.Ok)
                {
                    using (LicenseDialog dialog = new LicenseDialog(aggregate)) dialog.ShowDialog(this);
                }
                return;
            }
            LicenseCheckResult result = LicenseManager.CheckAll();
            if (result.Ok)
            {
                AppendLog("License: " + result.Message + (IsProLicense() ? " / PRO Full Access" : string.Empty));
                UpdateLicenseLockedUi(); RefreshDarkModeBrandText();
                return;
            }
            AppendLog("License check (" + BrandContext.Current.DisplayName + "): " + result.Message);
            UpdateLicenseLockedUi(); RefreshDarkModeBrandText();
            if (showDialog)
            {
                using (LicenseDialog dialog = new LicenseDialog(result)) dialog.ShowDialog(this);
            }
        }

        private void ApplyHeaderLogoPresentation()
        {
            if (_headerLogoHost == null || _headerLogo == null) return;
            // ALL mode forces the key "all", which falls to the default layout. Otherwise the
            // current profile key is used in lowercase, or an empty key when there is no profile.
            string key = IsAllBrandMode() ? "all" : (BrandContext.Current == null ? string.Empty : BrandContext.Current.Key ?? string.Empty).ToLowerInvariant();

            Padding normal = new Padding(12, 10, 8, 10);
            Color frameColor = Color.Transparent;
            Color logoColor = Color.Transparent;
            switch (key)
            {
                case "maserati":
                case "lamborghini":
                    // The first two case keys get a tight 4px padding. Every other key uses
                    // 12/10/8/10.
                    normal = new Padding(4, 4, 4, 4);
                    frameColor = Color.Transparent;
                    logoColor = Color.Transparent;
                    break;
                case "astonmartin":
                    normal = new Padding(12, 10, 8, 10);
                    frameColor = this.BackColor;
                    logoColor = Color.Transparent;
                    break;
                case "priroza":
                    normal = new Padding(12, 10, 8, 10);
                    // The Priroza frame only takes a color in dark mode.
                    frameColor = _darkModeEnabled ? DarkBase : Color.Transparent;
                    logoColor = Color.Transparent;
                    break;
                default:
                    normal = new Padding(12, 10, 8, 10);
                    frameColor = Color.Transparent;
                    logoColor = Color.Transparent;
                    break;
            }

            _headerLogoHost.Padding = normal;
            _headerLogoHost.BackColor = frameColor;
            _headerLogo.BackColor = logoColor;
            _headerLogo.SizeMode = PictureBoxSizeMode.Zoom;
        }

        /// <summary>
        /// Applies the padding and colors first, then swaps the header image, then the title. Any
        /// exception ends the method silently, so a logo failure also skips the title update.
        /// </summary>
        private void UpdateBrandVisuals()
        {
            try
            {
                ApplyHeaderLogoPresentation();
                if (_headerLogo != null)
                {
                    string path = BrandContext.ResolveHeaderLogoPath(IsAllBrandMode());
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        // The previous image is disposed before replacement to release its GDI
                        // resources.
                        if (_headerLogo.Image != null) _headerLogo.Image.Dispose();
                        // The file is loaded, copied into a new Bitmap, and the loaded image is
                        // disposed at once. The PictureBox then holds only the copy, and the file
                        // is not kept locked.
                        using (Image img = Image.FromFile(path))
                        {
                            _headerLogo.Image = new Bitmap(img);
                        }
                    }
                }
                if (_titleLabel != null) _titleLabel.Text = AppTitle;
            }
            catch { }
        }

        /// <summary>
        /// Maps the saved source-group text to an index. For example, "SDC4" gives 1, "WSDC32x"
        /// gives 2, and "SDx Pro" gives 3, because it contains "SDx" but not "SDC". Anything else
        /// gives 0.
        /// </summary>
        private void SelectSavedSourceGroup()
        {
            try
            {
                if (_sourceGroupCombo == null) return;
                string saved = GetSetting("VehicleSourceGroup");
                int index = 0;
                // "SDC" is tested first. The "SDx" rule excludes any value containing "SDC".
                if (saved.StartsWith("SDC", StringComparison.OrdinalIgnoreCase)) index = 1;
                else if (saved.StartsWith("WSDC32", StringComparison.OrdinalIgnoreCase)) index = 2;
                else if (saved.IndexOf("SDx", StringComparison.OrdinalIgnoreCase) >= 0 && saved.IndexOf("SDC", StringComparison.OrdinalIgnoreCase) < 0) index = 3;
                _sourceGroupCombo.SelectedIndex = index;
            }
            catch
            {
                // Any exception, including a null setting or an index the list cannot take, falls
                // back to the first item when one exists.
                try { if (_sourceGroupCombo != null && _sourceGroupCombo.Items.Count > 0) _sourceGroupCombo.SelectedIndex = 0; } catch { }
            }
        }
    }
}
