/*
 * Holds the state of the application's main Windows Forms window: a Win32 WinHelp import with its
 * context command, fixed strings for the title, sentinel ids, communication modes and native
 * profiles, and private fields for the form's controls, selections, paths and bool flags. Because
 * the class is sealed it cannot be subclassed, and because it is partial these fields belong to
 * the single MainForm type. No method is declared here, so none of this state is read or written
 * in this text.
 */
namespace JallaLix {
    using System;
    using System.Drawing.Imaging;
    using System.Drawing.Printing;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using System.Diagnostics;
    using System.Web.Script.Serialization;

    public sealed partial class MainForm : Form {
        /// <summary>
        /// The import binds to the Win32 WinHelp function. SetLastError = true lets
        /// Marshal.GetLastWin32Error report the cause after a false return. CharSet.Auto marshals
        /// the help-file path as Unicode and picks the wide entry point on Unicode Windows. dwData
        /// is a UIntPtr, so it is pointer-sized on both 32-bit and 64-bit processes.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool WinHelp(IntPtr hWnd, string lpHelpFile, uint uCommand, UIntPtr dwData);
        /// <summary>
        /// This is the WinHelp command that shows the topic whose context number is passed in
        /// dwData. It is declared uint to match the uCommand parameter with no cast.
        /// </summary>
        private const uint HELP_CONTEXT = 0x0001;
        private const string AppTitle = "SelsaNex SDx J2534";
        private const string SupportEmail = "SelsaNexSupport@support.example";
        /// <summary>
        /// Only the interface type is fixed here, so any IBackendForwardProvider implementation can
        /// be stored. The next field needs the concrete BackendForwardOrchestrator.
        /// </summary>
        private IBackendForwardProvider _sourceBackendForward;
        private BackendForwardOrchestrator _backendForward;
        private WorkshopFaultFindingIndex _workshopFaultFindingIndex;
        private bool _workshopFaultFindingIndexLoaded;

        private string _dataDir;
        private string _currentDefinitionPath;
        private EcuDefinition _currentDefinition;
        private EcuCatalogItem _currentCatalogEcu;
        private VehicleItem _currentVehicle;
        /// <summary>
        /// These are fixed id strings for vehicle and ECU selection. As consts their text is
        /// compiled into each place that uses them, so changing one changes every use together.
        /// </summary>
        private const string AllObd2VehicleId = "__ALL_OBD2_SCAN__";
        private const string AllObd2EcuId = "__ALL_OBD2_ECUS__";
        private const string AllPinEcuId = "__ALL_PIN_ECUS__";
        private bool _loadingDevices;
        private bool _loadingSelections;
        private bool _catalogueUnlocked;
        private bool _developerModeRuntime;
        private bool _updatingDeveloperModeSwitch;
        private bool _preserveConnectionDuringCatalogueSelection;
        private ComboBox _deviceCombo;
        private Label _nativeProviderStatusLabel;
        private Button _nativeProviderStatusButton;
        private Button _nativeReplayImportButton;
        private DataGridView _nativeProviderGrid;
        private NativeProviderDetectionResult _nativeProviderLastResult;
        /// <summary>
        /// These are display strings for the three communication modes. They live in one place, so
        /// any code that selects or compares by mode text shares the same exact wording.
        /// </summary>
        private const string CommunicationModeJ2534 = "J2534 PassThru";
        private const string CommunicationModeNativeProvider = "Installed Native Provider / Original Backend";
        private const string CommunicationModeSimulation = "Simulation";
        /// <summary>
        /// These are profile names for the native provider choices. Like the mode strings, they are
        /// compile-time constants.
        /// </summary>
        private const string NativeProfileAmdsMcs1 = "AMDS / MCS1";
        private const string NativeProfileSdcSd2 = "SDC / SD2 (COM)";
        private const string NativeProfileSd3Sdx = "SD3 / SDx (USB)";
        private const string NativeProfileLeoDigitool = "LEO DigiTool";
        private CheckBox _liveRecordSwitch;
        private CheckBox _developerModeSwitch;
        private Button _saveLiveRecordingButton;
        private Button _playLiveRecordingButton;
        /// <summary>
        /// Both flags are set to false explicitly, which is the same value a bool field gets by
        /// default. Capture and simulation are therefore off until something assigns them.
        /// </summary>
        private bool _captureLogsEnabled = false;
        private bool _simulationMode = false;
        private ComboBox _brandCombo;
        private ComboBox _sourceGroupCombo;
        private ComboBox _modelCombo;
        private PictureBox _headerLogo;
        private Panel _headerLogoHost;
        private bool _switchingBrand;
        private ComboBox _ecuCombo;
        private TextBox _vinTextBox;
        private Label _vinLabel;
        private bool _updatingVinTextBox;
        private ComboBox _isoRouteCombo;
        private Label _isoRouteLabel;
        private bool _updatingIsoRouteSelector;
        private string _activeIsoRouteId;
        private string _activeIsoRouteDisplay;
        private string _activeIsoRouteInitBytes;
        private TextBox _statusBox;
        private TextBox _rawLog;
        private Button _saveRawLogButton;
        private Button _clearLogButton;
        private Button _aiReplyButton;
        private ProgressBar _modeSwitchProgress;
        private StartupSplash _busySplash;
        private bool _modeSwitchBusyOwner;
        private string _savedRawLogPath;
        private string _autoRawLogPath;
        private bool _autoRawLogArchiving;
        private bool _vinDetectAttempted;
        /// <summary>
        /// Archive threshold for the combined size of every .log file in the AutoRaw folder, not
        /// just the current one: 10L * 1024L * 1024L is 10,485,760 bytes. The L suffixes keep the
        /// multiplication in 64-bit long arithmetic, so larger multipliers would not overflow int.
        /// </summary>
        private const long AutoRawLogArchiveThresholdBytes = 10L * 1024L * 1024L;
        private bool _rawLogSaved;
        private Panel _redDot;
        private Panel _yellowDot;
        private Panel _greenDot;
        private Panel _actionDot;
        private Label _actionLabel;
        private bool _actionBlinkOn;
        private int _actionBlinkTicks;
        private bool _trafficPulseOn;
        private bool _trafficIndicatorActive;
        private bool _aiLiveAssistantActive;
        private bool _aiAutoReportBusy;
        private bool _aiLiveDiagnosticBusy;
        private bool _aiSuppressLiveLog;
        private Label _safeMode;
        private ComboBox _languageCombo;
        private Panel _headerCommandPanel;
        private Button _simulationFaultsButton;
        private bool _simulationFaultsLoadedIntoMainDiagnostics;
        private Label _titleLabel;
        private GroupBox _j2534Panel;
        private GroupBox _modelPanel;
        private GroupBox _ecuPanel;
        private GroupBox _connectionPanel;
        private GroupBox _sessionPanel;
        private TabControl _middleTabs;
        private TabControl _tabs;
        private Panel _middleContentPanel;
        private Button _viewFaultsButton;
        private Button _viewParamsButton;
        private Button _viewActuatorsButton;
        private Button _viewCyclesButton;
        private Button _viewProgrammingButton;
        private Button _viewProcedureButton;
        private DataGridView _faultResultsGrid;
        private DataGridView _infoGrid;
        private DataGridView _paramGrid;
        private DataGridView _actuatorGrid;
        private DataGridView _cycleGrid;
        private DataGridView _programmingGrid;
        private DataGridView _procedureGrid;
        private GroupBox _actuatorsGroupBox;
        private GroupBox _cyclesGroupBox;
        private GroupBox _ecuProceduresGroupBox;
        private GroupBox _procedureGuideGroupBox;
        private Panel _procedurePanel;
        private Label _procedureGuideTitleLabel;
        private Label _procedureGuideContextLabel;
        private TextBox _procedureWarningTextBox;
        private DataGridView _procedureStepsGrid;
        private Button _procedureBackButton;
        private Button _procedureNextButton;
        private Button _procedureRunStepButton;
        private Button _procedureFinishButton;
        private Button _procedureCancelButton;
        private TextBox _procedureGuideTextBox;
        private Button _procedureContinueButton;
        private GuidedProcedureUiRow _selectedGuidedProcedure;
        /// <summary>
        /// The int field defaults to 0, so with no assignment it points at the first step index.
        /// </summary>
        private int _activeProcedureStepIndex;
        private bool _activeProcedureWarningAccepted;
        private bool _activeProcedureLastStepExecuted;
        private bool _restrictedWorkshopUnlockedForSession;
        /// <summary>
        /// The value is a count of hours as a plain int, not milliseconds and not a TimeSpan.
        /// </summary>
        private const int RestrictedWorkshopUnlockHours = 24;
        private bool _vipSdxWorkshopUnlocked;
        private Panel _workshopPanel;
        private Button _workshopActuatorsNav;
        private Button _workshopCyclesNav;
        private Button _workshopGuidedNav;
        private Button _workshopActionsNav;
        private GroupBox _quickActionsGroup;
        private Label _guidedProcedureTitleLabel;
        private Label _guidedProcedureStepLabel;
        private TextBox _guidedProcedureTextBox;
        private Label _faultStatusLabel;
        private Button _checkVciButton;
        private Button _liveButton;
        private Button _readFaultsButton;
        private Button _clearFaultsButton;
        private Button _printButton;
        private Button _connectEcuButton;
        private Button _readParamsButton;
        /// <summary>
        /// PrintDocument is an IDisposable component, so whoever creates it is responsible for
        /// releasing it.
        /// </summary>
        private PrintDocument _printDocument;
        private Button _saveReportButton;
        private Button _aiControlButton;
        private Button _openHelpButton;
        private FaultDef _selectedFaultHelp;
        private string _sessionLogPath;
        private bool _ecuConnected;
        private bool _vciConnected;
        /// <summary>
        /// Giving the field "" keeps it non-null before its first assignment, so string methods
        /// called on it do not throw a NullReferenceException.
        /// </summary>
        private string _lastFunctionClickKey = "";
        /// <summary>
        /// A Process object holds an operating-system handle and implements IDisposable. Its
        /// lifetime is separate from the flags that follow it.
        /// </summary>
        private System.Diagnostics.Process _wsdc32BridgeProcess;
        private bool _wsdc32BridgeConnected;
        private bool _wsdc32SimulateMode;
        private string _wsdc32PendingResultFunctionName;
        private bool _wsdc32PendingResultCycle;
        private string _wsdc32LastSimulationTx;
        /// <summary>
        /// The prefix is 11 characters long, counting the trailing '=', so text after the prefix
        /// starts at index 11.
        /// </summary>
        private const string ProcedureReferenceValuesCommentPrefix = "ECU_VALUES=";
        private int _logThrottle;
        private bool _darkModeEnabled;
        /// <summary>
        /// This field is static, unlike _darkModeEnabled, so one value is shared by every MainForm
        /// instance in the process, while the other flag is stored per window.
        /// </summary>
        private static bool _darkModeActive = false;
        private bool _darkModeSourceLogged = false;
        
    }
}
