/*
 * Sets up the main window and decides how a selected ECU is routed through the backend-forward
 * provider for the active brand. The constructor reads settings, builds the UI, picks a brand,
 * creates the provider, loads data and wires the timers and close handler. The classification
 * helpers read the shared `_currentDefinition`, `_currentVehicle` and `_currentCatalogEcu`.
 * `ArmBackendForwardOnlyConnection` calls `LogRuntimeBackendForwardDecision`, which calls
 * `ClassifyBackendForwardDecision`; both use `ResolveBackendForwardSourceKeys`. The provider
 * fields are set by `InitializeBackendForwardProvider` to one shared instance, or both to null on
 * failure, in which case every classification returns null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace JallaLix {
    public sealed partial class MainForm : Form {
        /// <summary>
        /// Raises the serializer's length cap to int.MaxValue so that very large JSON payloads are
        /// not rejected by the default limit.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Keys are compared case-insensitively, so two keys that differ only in letter case map to
        /// the same definition entry.
        /// </summary>
        private readonly Dictionary<string, EcuDefIndexItem> _defByKey = new Dictionary<string, EcuDefIndexItem>(StringComparer.OrdinalIgnoreCase);
        private readonly List<EcuDefIndexItem> _definitions = new List<EcuDefIndexItem>();
        private readonly List<VehicleItem> _vehicles = new List<VehicleItem>();
        private readonly List<SafeFunctionCatalogueEntry> _safeFunctionCatalogue = new List<SafeFunctionCatalogueEntry>();
        private readonly Dictionary<string, string> _ecuDisplayNameCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each grid row maps to its vehicle, catalogue ECU and a string as one tuple, so a row can
        /// be traced back to its target without re-parsing the cells.
        /// </summary>
        private readonly Dictionary<DataGridViewRow, Tuple<VehicleItem, EcuCatalogItem, string>> _allObd2RowTargets = new Dictionary<DataGridViewRow, Tuple<VehicleItem, EcuCatalogItem, string>>();
        private readonly HashSet<string> _allObd2DetectedTargetKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Captured once when the form is constructed and not reassigned here.
        /// </summary>
        private readonly DateTime _appStartTime = DateTime.Now;
        /// <summary>
        /// Lives in the install folder, unlike the per-brand `_settingsPath` and
        /// `_legacySettingsPath` further down.
        /// </summary>
        private readonly string _installSettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.ini");
        private DateTime _liveStart = DateTime.Now;
        /// <summary>
        /// The three UI timers tick on the UI thread. Their intervals and handlers are set in the
        /// constructor, which does not start them.
        /// </summary>
        private readonly System.Windows.Forms.Timer _liveTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer _actionBlinkTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer _trafficPulseTimer = new System.Windows.Forms.Timer();
        private readonly List<LiveRecordPoint> _liveRecordingPoints = new List<LiveRecordPoint>();
        /// <summary>
        /// Per-key minimum and maximum values, with case-insensitive keys. A key that differs only
        /// in case updates the same entry.
        /// </summary>
        private readonly Dictionary<string, double> _liveRecordMin = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> _liveRecordMax = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private DateTime _liveRecordingStart = DateTime.MinValue;

        private string _detectedVin = string.Empty;
        /// <summary>
        /// Starting at DateTime.MinValue, this time is already in the past when the form opens.
        /// </summary>
        private DateTime _trafficVisibleUntil = DateTime.MinValue;
        private string _trafficIndicatorText = string.Empty;

        private DateTime _aiLastLiveDiagnosticUtc = DateTime.MinValue;
        private DateTime _aiLastAutoReportUtc = DateTime.MinValue;
        private string _aiLastSessionSignal = string.Empty;
        private string _aiLastErrorSignal = string.Empty;
        private string _aiCurrentOperatorContext = string.Empty;
        private List<string> _activeProcedureSteps = new List<string>();
        private readonly HashSet<int> _completedProcedureStepIndexes = new HashSet<int>();
        private string _selectedProcedureRestorePath = string.Empty;
        private string _restrictedWorkshopUnlockedFunction = string.Empty;
        private string _restrictedWorkshopUnlockedModelEcuScope = string.Empty;
        private string _restrictedWorkshopLastChallenge = string.Empty;
        /// <summary>
        /// Starting at DateTime.MinValue, this expiry is already in the past when the form opens.
        /// </summary>
        private DateTime _restrictedWorkshopUnlockExpiresUtc = DateTime.MinValue;
        private string _vipSdxUnlockPath = string.Empty;
        private string _lastFunctionDiscoverySummary = string.Empty;
        private readonly List<Button> _quickActionButtons = new List<Button>();
        private DateTime _lastFunctionClickTime = DateTime.MinValue;
        private readonly Dictionary<string, Dictionary<string, string>> _functionLanguageCache = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The middle view opens on "faults" until something switches it.
        /// </summary>
        private string _currentMiddleView = "faults";
        private readonly List<ExecutedReportEvent> _executedReportEvents = new List<ExecutedReportEvent>();
        private readonly Dictionary<string, string> _normalizedDefinitionJsonCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Order matters here. The developer and dark-mode settings are read before `BuildUi`, the
        /// brand is chosen before the provider is created, and the provider exists before
        /// `LoadData`. `ApplyDarkModeFromSettings` runs a second time after `LoadData` and
        /// `ClearModelEcuSelection`, so the theme is applied again to the form as it stands after
        /// those steps.
        /// </summary>
        public MainForm() {
            Text = AppTitle;
            BrandContext.TryApplyFormIcon(this);
            Width = 1560;
            Height = 1000;
            MinimumSize = new Size(1500, 940);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(248, 248, 248);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            _captureLogsEnabled = false;
            _developerModeRuntime = ReadDeveloperModeSetting();
            // The chained assignment gives the enabled flag and the active flag the same stored
            // value at startup.
            _darkModeEnabled = _darkModeActive = ReadDarkModeSetting();

            // Every later call that touches controls depends on `BuildUi` having created them
            // first.
            BuildUi();
            EnableGridDoubleBuffering(this);
            ApplyDarkModeFromSettings();
            InitializeBrandSelection();
            // Must follow `InitializeBrandSelection`, because the provider is built from
            // `BrandContext.Current.Key` and the brand's data root.
            InitializeBackendForwardProvider();
            LoadSavedLanguage();
            RescanDevices();

            // Intervals are 1000, 250 and 160 ms. Each handler only forwards to its update method.
            _liveTimer.Interval = 1000;
            _liveTimer.Tick += delegate { UpdateLiveValues(); };
            _actionBlinkTimer.Interval = 250;
            _actionBlinkTimer.Tick += delegate { TickActionBlink(); };
            _trafficPulseTimer.Interval = 160;
            _trafficPulseTimer.Tick += delegate { TickTrafficPulse(); };

            ApplyDiagnosticMode(false);
            ResetCatalogueUntilEcuConnected("startup");
            LoadData();
            ClearModelEcuSelection("startup");
            ApplyDarkModeFromSettings();
            // On close the steps run in this order: disconnect first, then save settings, then
            // clean up the session log.
            FormClosing += delegate { DisconnectBeforeExit(); SaveSettings(); CleanupSessionLogOnExit(); };
            // When all brands are selected, the log shows the fixed label "K-SDx" instead of a
            // brand display name.
            AppendLog("SelsaNex SDx J2534 | Brand: " + (!BrandContext.AllBrandsSelected ? BrandContext.Current.DisplayName : "K-SDx"));
            AppendLog(Backend.Version());
            // The line is written only when a license is loaded. The " / PRO Full Access" suffix
            // is added when `IsProLicense()` returns true.
            if (LicenseManager.CurrentLicense != null) AppendLog("License: " + LicenseManager.CurrentLicense.customer + " / " + LicenseManager.CurrentLicense.licenseId + (IsProLicense() ? " / PRO Full Access" : ""));
        }

        /// <summary>
        /// These are computed properties, not stored paths, so each read returns the path for
        /// whichever brand is current at that moment.
        /// </summary>
        private string _settingsDir { get { return BrandContext.BrandSettingsDir(); } }
        private string _settingsPath { get { return BrandContext.BrandSettingsPath(); } }
        private string _legacySettingsPath { get { return BrandContext.BrandLegacySettingsPath(); } }
        
        /// <summary>
        /// Assigns the same orchestrator to both provider fields. If anything throws, including a
        /// null `BrandContext.Current`, both fields are left null and the message is logged. The
        /// classification methods below then return null instead of failing.
        /// </summary>
        private void InitializeBackendForwardProvider() {
            try {
                string root = BrandContext.GetBrandDataRoot();
                _backendForward = new BackendForwardOrchestrator(BrandContext.Current.Key, root);
                _sourceBackendForward = _backendForward;
                AppendLog("SDx loaded for " + BrandContext.Current.DisplayName + ".");
            }
            catch (Exception ex) {
                _backendForward = null;
                _sourceBackendForward = null;
                AppendLog("SDx provider not loaded: " + ex.Message);
            }
        }

        /// <summary>
        /// Joins the definition's protocol family, J2534 transport and protocol id, source-map
        /// folder and mapping status into one uppercased string, then checks it for brand-specific
        /// marker substrings. For example, family "UDS" with status "not_mapped" gives
        /// "UDS||||NOT_MAPPED", which contains NOT_MAPPED, so the result is true. A null definition
        /// yields "||||", which matches nothing. Any exception returns false.
        /// </summary>
        private bool IsBackendForwardOrNotMappedForwardOnlyDefinition() {
            try {
                string protocolFamily = _currentDefinition != null && _currentDefinition.protocol != null ? _currentDefinition.protocol.family ?? string.Empty : string.Empty;
                string j2534Transport = _currentDefinition != null && _currentDefinition.j2534 != null ? _currentDefinition.j2534.transport ?? string.Empty : string.Empty;
                string j2534ProtocolId = _currentDefinition != null && _currentDefinition.j2534 != null ? _currentDefinition.j2534.protocolId ?? string.Empty : string.Empty;
                string sourceMapFolder = _currentDefinition != null && _currentDefinition.sourceMap != null ? _currentDefinition.sourceMap.folder ?? string.Empty : string.Empty;
                string mappingStatus = _currentDefinition != null ? _currentDefinition.mappingStatus ?? string.Empty : string.Empty;
                // Uppercasing makes every test case-insensitive. Because markers are matched as
                // plain substrings anywhere in the joined string, a marker can match part of a
                // longer value, such as "LEO_BACKEND_FORWARD" containing "BACKEND_FORWARD".
                string markers = (protocolFamily + "|" + j2534Transport + "|" + j2534ProtocolId + "|" + sourceMapFolder + "|" + mappingStatus).ToUpperInvariant();
                // With no current brand the Priroza rules apply, which fall through to the final
                // default marker set.
                string brand = BrandContext.Current == null ? "priroza" : BrandContext.Current.Key;
                if (string.Equals(brand, "maserati", StringComparison.OrdinalIgnoreCase)) {
                    // Maserati also accepts the vehicle-communication markers, in both the
                    // underscore and hyphen spellings.
                    return markers.Contains("NOT_MAPPED") || markers.Contains("BLOCKED") || markers.Contains("BACKEND_FORWARD") || markers.Contains("SOURCE RAW") || markers.Contains("VEHICLE_COMMUNICATION") || markers.Contains("VEHICLE-COMMUNICATION") || markers.Contains("BACKEND SOURCE_BACKEND_FORWARD") || markers.Contains("BACKEND SOURCERAWSOURCE");
                }
                if (string.Equals(brand, "lamborghini", StringComparison.OrdinalIgnoreCase)) {
                    return markers.Contains("NOT_MAPPED") || markers.Contains("BLOCKED") || markers.Contains("LEO_BACKEND_FORWARD") || markers.Contains("LEO RAW") || markers.Contains("VEHICLE_COMMUNICATION");
                }
                if (string.Equals(brand, "astonmartin", StringComparison.OrdinalIgnoreCase)) {
                    // Aston Martin accepts both the AMDS markers and the LEO markers, so
                    // definitions mapped through either source count.
                    return markers.Contains("NOT_MAPPED") || markers.Contains("BLOCKED") || markers.Contains("AMDS_BACKEND_FORWARD") || markers.Contains("AMDSRAWSOURCE") || markers.Contains("803DIAG") || markers.Contains("LEO_BACKEND_FORWARD") || markers.Contains("LEO RAW");
                }
                // Used for every other brand key, including the "priroza" fallback.
                return markers.Contains("NOT_MAPPED") || markers.Contains("BLOCKED") || markers.Contains("BACKEND_FORWARD") || markers.Contains("SOURCE RAW");
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Chooses the source model and ECU stem from the brand-specific fields of the current
        /// definition. The model falls back to the shown vehicle name. The stem falls back first to
        /// the definition's stem, then to the brand's raw stem in `sourceMap`, then to
        /// `sourceMap.rawStem`, and finally to empty. Both out values start empty, so a null
        /// definition yields an empty stem and the model from `_currentVehicle`, or empty if that
        /// is null too.
        /// </summary>
        private void ResolveBackendForwardSourceKeys(out string sourceModel, out string sourceEcuStem) {
            sourceModel = string.Empty;
            sourceEcuStem = string.Empty;
            // The current vehicle's name takes precedence. The definition's vehicle is used only
            // when no vehicle is selected.
            string sdxModel = _currentVehicle == null ? (_currentDefinition == null ? string.Empty : _currentDefinition.vehicle) : _currentVehicle.name;
            string brand = BrandContext.Current == null ? "priroza" : BrandContext.Current.Key;
            if (string.Equals(brand, "maserati", StringComparison.OrdinalIgnoreCase)) {
                sourceModel = _currentDefinition == null || string.IsNullOrWhiteSpace(_currentDefinition.backendVehicle) ? sdxModel : _currentDefinition.backendVehicle;
                sourceEcuStem = _currentDefinition == null ? string.Empty : _currentDefinition.sourceEcuStem ?? string.Empty;
                // `??` skips only null values. An empty-string `backendRawStem` is therefore taken
                // as is and does not fall through to `rawStem`.
                if (string.IsNullOrWhiteSpace(sourceEcuStem) && _currentDefinition != null && _currentDefinition.sourceMap != null) sourceEcuStem = _currentDefinition.sourceMap.backendRawStem ?? _currentDefinition.sourceMap.rawStem ?? string.Empty;
                return;
            }
            if (string.Equals(brand, "lamborghini", StringComparison.OrdinalIgnoreCase)) {
                sourceModel = _currentDefinition == null || string.IsNullOrWhiteSpace(_currentDefinition.leoVehicle) ? sdxModel : _currentDefinition.leoVehicle;
                sourceEcuStem = _currentDefinition == null ? string.Empty : _currentDefinition.leoEcuStem ?? string.Empty;
                if (string.IsNullOrWhiteSpace(sourceEcuStem) && _currentDefinition != null && _currentDefinition.sourceMap != null) sourceEcuStem = _currentDefinition.sourceMap.leoRawStem ?? _currentDefinition.sourceMap.rawStem ?? string.Empty;
                return;
            }
            if (string.Equals(brand, "astonmartin", StringComparison.OrdinalIgnoreCase)) {
                string status = _currentDefinition == null ? string.Empty : _currentDefinition.mappingStatus ?? string.Empty;
                // A mapping status containing "AMDS" or "803DIAG", in any letter case, switches
                // the Aston Martin lookup to the AMDS fields. Any other status uses the LEO
                // fields.
                bool amds = status.IndexOf("AMDS", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("803DIAG", StringComparison.OrdinalIgnoreCase) >= 0;
                if (amds) {
                    // Fallback chain for the model: `amdsVehicle`, then `leoVehicle`, then the
                    // shown model. Blank values are skipped at each step.
                    sourceModel = _currentDefinition == null || string.IsNullOrWhiteSpace(_currentDefinition.amdsVehicle) ? (_currentDefinition == null || string.IsNullOrWhiteSpace(_currentDefinition.leoVehicle) ? sdxModel : _currentDefinition.leoVehicle) : _currentDefinition.amdsVehicle;
                    sourceEcuStem = _currentDefinition == null ? string.Empty : _currentDefinition.amdsEcuStem ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(sourceEcuStem) && _currentDefinition != null && _currentDefinition.sourceMap != null) sourceEcuStem = _currentDefinition.sourceMap.amdsRawStem ?? _currentDefinition.sourceMap.rawStem ?? string.Empty;
                }
                else {
                    sourceModel = _currentDefinition == null || string.IsNullOrWhiteSpace(_currentDefinition.leoVehicle) ? sdxModel : _currentDefinition.leoVehicle;
                    sourceEcuStem = _currentDefinition == null ? string.Empty : _currentDefinition.leoEcuStem ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(sourceEcuStem) && _currentDefinition != null && _currentDefinition.sourceMap != null) sourceEcuStem = _currentDefinition.sourceMap.leoRawStem ?? _currentDefinition.sourceMap.rawStem ?? string.Empty;
                }
                return;
            }
            // Default path for brands other than the three named ones; it reads the generic
            // `source*` fields.
            sourceModel = _currentDefinition == null || string.IsNullOrWhiteSpace(_currentDefinition.sourceVehicle) ? sdxModel : _currentDefinition.sourceVehicle;
            sourceEcuStem = _currentDefinition == null ? string.Empty : _currentDefinition.sourceEcuStem ?? string.Empty;
            if (string.IsNullOrWhiteSpace(sourceEcuStem) && _currentDefinition != null && _currentDefinition.sourceMap != null) sourceEcuStem = _currentDefinition.sourceMap.sourceRawStem ?? _currentDefinition.sourceMap.rawStem ?? string.Empty;
        }

        /// <summary>
        /// Returns null when no provider exists. Otherwise it prefers `_backendForward` and passes
        /// it a full context with brand, shown and source model, ECU stem, ECU display name and
        /// function name. `_sourceBackendForward` is used only when `_backendForward` is null, and
        /// it receives just the source model, stem and function name.
        /// </summary>
        private BackendForwardDecision ClassifyBackendForwardDecision(string functionName) {
            if (_backendForward == null && _sourceBackendForward == null) return null;
            string sdxModel = _currentVehicle == null ? (_currentDefinition == null ? string.Empty : _currentDefinition.vehicle) : _currentVehicle.name;
            string sourceModel;
            string sourceEcuStem;
            ResolveBackendForwardSourceKeys(out sourceModel, out sourceEcuStem);
            // The catalogue ECU's display name takes precedence over the definition's raw `ecu`
            // field.
            string sdxEcu = _currentCatalogEcu == null ? (_currentDefinition == null ? string.Empty : _currentDefinition.ecu) : DisplayEcuName(_currentCatalogEcu);
            // A null or blank function name is classified as "Connect ECU".
            string fn = !string.IsNullOrWhiteSpace(functionName) ? functionName : "Connect ECU";
            if (_backendForward != null) {
                return _backendForward.Classify(new BackendForwardContext {
                    Brand = BrandContext.Current.BackendForwardBrandName,
                    SdxModel = sdxModel,
                    MappedSdxModel = sdxModel,
                    SourceModel = sourceModel,
                    SourceEcuStem = sourceEcuStem,
                    SdxEcu = sdxEcu,
                    FunctionName = fn
                });
            }
            return _sourceBackendForward.Classify(sourceModel, sourceEcuStem, fn);
        }

        /// <summary>
        /// Classifies the function, writes one log line with the result, and returns the decision
        /// so that callers do not need to classify again. The source keys and shown names are
        /// recomputed from the same current state, so they match what the classification used. A
        /// null decision logs CLASSIFICATION=none with every flag at 0.
        /// </summary>
        private BackendForwardDecision LogRuntimeBackendForwardDecision(string functionName) {
            if (_backendForward == null && _sourceBackendForward == null) return null;
            BackendForwardDecision decision = ClassifyBackendForwardDecision(functionName);
            // Each permission is logged as "1" only when the decision exists and its flag is set.
            string realTx = decision == null || !decision.RealTxAllowed ? "0" : "1";
            string functionTx = decision == null || !decision.FunctionTxAllowed ? "0" : "1";
            string rx = decision == null || !decision.RxAllowed ? "0" : "1";
            string sourceModel;
            string sourceEcuStem;
            ResolveBackendForwardSourceKeys(out sourceModel, out sourceEcuStem);
            string sdxModel = _currentVehicle == null ? (_currentDefinition == null ? string.Empty : _currentDefinition.vehicle) : _currentVehicle.name;
            string sdxEcu = _currentCatalogEcu == null ? (_currentDefinition == null ? string.Empty : _currentDefinition.ecu) : DisplayEcuName(_currentCatalogEcu);
            string fn = !string.IsNullOrWhiteSpace(functionName) ? functionName : "Connect ECU";
            AppendLog("SDX_FORWARD CLASSIFICATION=" + (decision == null ? "none" : decision.Classification) + " MODEL=" + CleanText(sourceModel) + " SDX_MODEL=" + CleanText(sdxModel) + " ECU=" + CleanText(sourceEcuStem) + " SDX_ECU=" + CleanText(sdxEcu) + " FUNCTION=" + CleanText(fn) + " REAL_TX=" + realTx + " FUNCTION_TX=" + functionTx + " RX=" + rx + " UI_STATE=" + CleanText(decision == null ? string.Empty : decision.UiStateLabel));
            // A note line is added only when the decision carries a non-blank reason.
            if (decision != null && !string.IsNullOrWhiteSpace(decision.Reason)) AppendLog("SDX_FORWARD NOTE=" + decision.Reason);
            return decision;
        }

        /// <summary>
        /// Marks the ECU as connected in backend-forward mode. The active ISO route must be
        /// captured before classification so that the route reflects the current selection. The
        /// connection lights and language are refreshed before the info rows are added. The
        /// catalogue is unlocked with a tag chosen by `RealTxAllowed`. VIN detection comes last,
        /// once the connected state is in place.
        /// </summary>
        private void ArmBackendForwardOnlyConnection(string reason) {
            CaptureActiveIsoRouteFromSelection();
            BackendForwardDecision bfDecision = LogRuntimeBackendForwardDecision(reason);
            // The VCI flag depends only on whether a real J2534 device is selected for the bridge;
            // the decision is not consulted.
            _vciConnected = HasRealJ2534SelectedForBridge();
            // Set to true unconditionally, even when the decision is null or denies transmission.
            _ecuConnected = true;
            UpdateConnectionLights();
            ApplyLanguage();
            // The row text depends on `RealTxAllowed`. A null decision gets the capture/map
            // wording.
            AddInfoRow("connection", bfDecision != null && bfDecision.RealTxAllowed ? "SDx - direct vehicle communication active" : "SDx - capture/map; native J2534 write path from SDx data layer not used");
            AddInfoRow("sdx_forward", bfDecision == null || string.IsNullOrWhiteSpace(bfDecision.UiStateLabel) ? "Waiting for vehicle communication backend traffic; SDx labels communication evidence" : "State: " + bfDecision.UiStateLabel);
            AddIsoSessionInfoRow(_currentCatalogEcu);
            // Called after all rows are added, so the connection rows appended above are moved to
            // the top.
            EnsureCurrentConnectionInfoRowsOnTop();
            // This tag is "source-live-forward-direct-txrx" only when real transmit is allowed;
            // otherwise it is "source-live-forward-observe-only".
            UnlockCatalogueAfterEcuConnect(bfDecision != null && bfDecision.RealTxAllowed ? "source-live-forward-direct-txrx" : "source-live-forward-observe-only");
            SetStatus(bfDecision != null && bfDecision.RealTxAllowed ? "SDx direct vehicle communication active. SDx runtime is command author and records communication." : "SDx armed. Use the SDx backend as command author.");
            TryDetectVinFromConnectedEcu();
        }
    }
}
