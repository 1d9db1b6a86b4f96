#pragma warning disable CS0067, CS0169, CS0414
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
private void EnsureSimulationBridgeCaptureArmed()
{
    // Capture-only and simulate modes have no other UI requirement to keep the Bridge
    // running; disconnected/untested simulated communication must still not look complete.
    try
    {
        // This runs only in simulation mode and only starts the host when one is not already
        // running. This avoids the "already running" message box in StartWsdc32BridgeHost.
        if (!IsSimulationMode()) return;
        if (IsWsdc32BridgeRunning()) return;
        bool hasBridge =
            File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KSDx_WSDC32_Bridge.exe")) ||
            File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools\\KSDx_WSDC32_Bridge.exe"));
        // A missing host executable is skipped quietly here, unlike the warning shown by
        // StartWsdc32BridgeHost.
        if (!hasBridge) return;
        StartWsdc32BridgeHost();
    }
    catch { }
}

private string Wsdc32BridgeModeText()
{
    // Simulate is a managed test path, not an augmented vehicle communication path.
    if (!IsWsdc32BridgeRunning()) return "OFF";
    // "Armed" means the process is alive but no "Connected=1" line has been seen since it started.
    if (!_wsdc32BridgeConnected) return "ARMED / WAITING_FOR_BACKEND";
    return "CONNECTED";
}

// "Armed / waiting" wording: the app is merely listening for the REAL Backend's communication
// over the pipe. It must never imply the Bridge itself adds WSDC32/SD2/Tester Presence/etc. --
// this app does not implement J2534 Pass-Thru or serial-port communication at all, and it
// never presumes the operator's Backend works with this device or vehicle. Only the operator's
// own Backend communication is captured and forwarded.
private string TextWsdc32ForwardArmedShort()
{
    string lang = SelectedUiLanguage();
    if (lang == "Dansk") return "Live kommunikation klar";
    if (lang == "Italiano") return "Comunicazione live pronta";
    if (lang == "Français") return "Communication live prÃªte";
    if (lang == "Español") return "ComunicaciÃƒÂ³n en vivo lista";
    if (lang == "Deutsch") return "Live-Kommunikation bereit";
    // Japanese is matched through a helper rather than a fixed string, unlike the other languages,
    // and any unmatched language falls back to English.
    if (IsJapaneseLanguageName(lang)) return "Ã£Æ’Â©Ã£â€šÂ¤Ã£Æ’â€“Ã£Æ’â€¢Ã£â€šÂ©Ã£Æ’Â¯Ã£Æ’Â¼Ã£Æ’â€°Ã¦Âºâ€“Ã¥â€šâ„¢Ã¥Â®Å’Ã¤Âºâ€\u00A0";
    return "Live vehicle communication ready";
}

private string TextWsdc32ForwardArmedLong()
{
    string lang = SelectedUiLanguage();
    if (lang == "Dansk") return "Live kommunikation er klar. Den valgte model/ECU fÃ¸lger diagnoseflowet. OperatÃ¸ren fÃ¸lger de guidede trin i dette program.";
    if (lang == "Italiano") return "La comunicazione live Ã¨ pronta. Il modello/ECU selezionato segue il flusso diagnostico. L'operatore segue i passaggi guidati in questo programma.";
    if (lang == "Français") return "La communication live est prÃªte. Le modÃ¨le/ECU sÃ©lectionnÃ© suit le flux de diagnostic. L'opÃ©rateur suit les Ã©tapes guidÃ©es dans ce programme.";
    if (lang == "Español") return "La comunicaciÃƒÂ³n en vivo estÃƒÂ¡ lista. El modelo/ECU seleccionado sigue el flujo de diagnÃƒÂ³stico. El operador sigue los pasos guiados en este programa.";
    if (lang == "Deutsch") return "Die Live-Kommunikation ist bereit. Das ausgewÃ¤hlte Modell/ECU folgt dem Diagnoseablauf. Der Bediener folgt den gefÃ¼hrten Schritten in diesem Programm.";
    if (IsJapaneseLanguageName(lang)) return "Ã£Æ’Â©Ã£â€šÂ¤Ã£Æ’â€“Ã¨Â»Å\u00A0Ã¤Â¸Â¡Ã©â‚¬Å¡Ã¤Â¿Â¡Ã£Â\u0081Â®Ã¦Âºâ€“Ã¥â€šâ„¢Ã£Â\u0081Å’Ã¥Â®Å’Ã¤Âºâ€\u00A0Ã£Â\u0081â€”Ã£Â\u0081Â¾Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£â‚¬â€šÃ©Â\u0081Â¸Ã¦Å\u00A0Å¾Ã£Â\u0081â€”Ã£Â\u0081Å¸Ã£Æ’Â¢Ã£Æ’â€¡Ã£Æ’Â«/ECUÃ£Â\u0081Â¯Ã¨Â¨ÂºÃ¦â€“Â\u00ADÃ£Æ’â€¢Ã£Æ’Â\u00ADÃ£Æ’Â¼Ã£Â\u0081Â«Ã¥Â¾â€œÃ£Â\u0081â€žÃ£Â\u0081Â¾Ã£Â\u0081â„¢Ã£â‚¬â€šÃ£â€šÂªÃ£Æ’Å¡Ã£Æ’Â¬Ã£Æ’Â¼Ã£â€šÂ¿Ã£Æ’Â¼Ã£Â\u0081Â¯Ã¦Å“Â¬Ã£Æ’â€”Ã£Æ’Â\u00ADÃ£â€šÂ°Ã£Æ’Â©Ã£Æ’Â\u00A0Ã£Â\u0081Â®Ã£â€šÂ¬Ã£â€šÂ¤Ã£Æ’â€°Ã¦â€°â€¹Ã©Â\u00A0â€\u00A0Ã£Â\u0081Â«Ã¥Â¾â€œÃ£Â\u0081â€žÃ£Â\u0081Â¾Ã£Â\u0081â„¢Ã£â‚¬â€š";
    return "Live vehicle communication is ready. The selected model/ECU follows the diagnostic flow; the operator follows the guided steps in this program.";
}

private string Wsdc32ArmedStatusLong()
{
    // Simulate mode deliberately ignores the UI language and always shows the English
    // synthetic-data warning.
    if (!_wsdc32SimulateMode)
        return TextWsdc32ForwardArmedLong();

    // The operator opted into simulate mode. Same armed state, but synthetic
    // ECU data -- human-on-the-loop testing, not a faked real ECU connection.
    return "SIMULATED TESTER REPLY -- SYNTHETIC, NOT REAL ECU DATA. No tool, ECU, or J2534 device was involved; logged only to *_SIMULATE capture files.";
}

private string Wsdc32ArmedStatusShort()
{
    return _wsdc32SimulateMode ? "Synthetic (sim)" : TextWsdc32ForwardArmedShort();
}

private Color Wsdc32ArmedColor()
{
    // A bright unmistakable color for the synthetic-data path so it can never be
    // mistaken for "connected"/"untested" if a screenshot is taken out of context.
    return _wsdc32SimulateMode ? Color.DarkOrchid : Color.DodgerBlue;
}

private bool HasRealJ2534SelectedForBridge()
{
    try
    {
        JDeviceInfo d = _deviceCombo == null ? null : _deviceCombo.SelectedItem as JDeviceInfo;
        // A device counts as real only if it is not the simulation device and its cleaned DLL path
        // is non-blank. Any exception reading the combo is treated as "no real device".
        return d != null && !IsSimulationDevice(d) && !string.IsNullOrWhiteSpace(CleanText(d.dll));
    }
    catch { return false; }
}

private void TagWsdc32BridgeFunctionSelection(SafeFunctionPlan plan, DataGridViewRow row)
{
    if (plan == null) return;
    string bridgeMode = Wsdc32BridgeModeText();
    // "FORWARDED" means no real J2534 DLL is selected, including the simulation device. "LIVE
    // COMMUNICATION" requires a non-simulation device with a non-blank DLL path.
    string bridgeOutcome = !HasRealJ2534SelectedForBridge() ? "FORWARDED" : "LIVE COMMUNICATION";
    AppendLog("SDx communication host armed for selected " + (!plan.ProgrammingCodingProcedure ? (!plan.Cycle ? "actuator" : "cycle") : "programming/coding") + ": " + (plan.Name ?? string.Empty) + " / state=" + bridgeMode + " / mode=" + bridgeOutcome);

    // The Backend the operator ran is either a built-in Backend's routed forwarding path
    // or its communication translator -- never this app. No new vehicle communication is
    // initiated by this UI; this records only the request/response the existing Read Faults path
    // already forwards/records, and only when the operator explicitly clicked a diagnostic procedure.
    AppendLog("CAPTURE BACKEND_UI_TAG START");
    AppendLog("CAPTURE VEHICLE=" + (_currentVehicle == null ? string.Empty : _currentVehicle.name) + " ECU=" + (_currentCatalogEcu == null ? string.Empty : DisplayEcuName(_currentCatalogEcu)));
    AppendLog("CAPTURE FUNCTION_TYPE=" + (!plan.ProgrammingCodingProcedure ? (!plan.Cycle ? "actuator" : "cycle") : "programming/coding") + " NAME=" + (plan.Name ?? string.Empty));
    AppendCaptureProcedureSteps(plan);
    AppendLog("CAPTURE BACKEND_BRIDGE_STATE=" + bridgeMode);
    AppendLog("CAPTURE BACKEND_BRIDGE_MODE=" + bridgeOutcome);
    AppendLog("CAPTURE UI_CLICK_TAG_ONLY=1");
    AppendLog("CAPTURE NOTE=Pipe traffic is the forwarding source.");
    AppendLog("CAPTURE BACKEND_UI_TAG END");

    SetStatus(TextWsdc32ForwardArmedLong());
    // The forward path always uses the blue armed color and text, even in simulate mode; only the
    // simulate tag path uses the orchid color.
    RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextWsdc32ForwardArmedShort(), Color.DodgerBlue);
    UpdateFunctionRowStatus(row, TextWsdc32ForwardArmedShort(), Color.DodgerBlue);
    AddInfoRow("last_action", DateTime.Now.ToString("HH:mm:ss") + "  SDx communication host armed / " + TextFunctionTypeTitle(plan) + " / " + plan.Name);
    // The second argument tells the popup whether the result came from the synthetic path: false
    // here, true in the simulate variant.
    ShowProcedureExecutionResultPopup(plan, false);
}

private void TagWsdc32SimulateFunctionSelection(SafeFunctionPlan plan, DataGridViewRow row)
{
    if (plan == null) return;
    int ecuNum; int ecuParsed;
    // The ECU number is taken from the digits in the catalog id, e.g. "ECU_17" gives 17 and "A1B2"
    // gives 12. No digits, a missing id or a value too large for an int all give 0.
    ecuNum = _currentCatalogEcu != null && !string.IsNullOrWhiteSpace(_currentCatalogEcu.id) && int.TryParse(Regex.Replace(_currentCatalogEcu.id, "[^0-9]", string.Empty), out ecuParsed) ? ecuParsed : 0;
    // The name and cycle flag are stored before the RUN command is sent, so an RX line that comes
    // back quickly can still be paired in AppendWsdc32HostLine.
    _wsdc32PendingResultFunctionName = plan.Name;
    _wsdc32PendingResultCycle = plan.Cycle;
    // The ECU command goes before RUN so the host knows the target when the run starts; both are
    // silently dropped unless simulate mode and a redirected stdin are active.
    SendWsdc32SimulateCommand("ECU " + ecuNum.ToString());
    SendWsdc32SimulateCommand("RUN");
    SendWsdc32SimulateProcedureSteps(plan);
    string simCapName = !plan.ProgrammingCodingProcedure ? (!plan.Cycle ? "actuator" : "cycle") : "programming/coding";
    AppendLog("SIMULATE bridge: synthetic RUN sent for selected " + simCapName + ": " + (plan.Name ?? string.Empty) + " (no real tool, no real ECU, no J2534 -- see *_SIMULATE capture files)");

    AppendLog("CAPTURE BACKEND_UI_TAG START");
    // Recorded as human-initiated only; synthetic=1 means the bridge's reply came from
    // the local test handler, never a physical ECU. BACKEND/UI tag
    // alone never claims ECU communication.
    AppendLog("CAPTURE VEHICLE=" + (_currentVehicle == null ? string.Empty : _currentVehicle.name) + " ECU=" + (_currentCatalogEcu == null ? string.Empty : DisplayEcuName(_currentCatalogEcu)));
    AppendLog("CAPTURE FUNCTION_TYPE=" + (!plan.ProgrammingCodingProcedure ? (!plan.Cycle ? "actuator" : "cycle") : "programming/coding") + " NAME=" + (plan.Name ?? string.Empty));
    AppendCaptureProcedureSteps(plan);
    AppendLog("CAPTURE SYNTHETIC=1 SOURCE=Bridge simulate mode (no real Backend, no real ECU, no J2534)");
    AppendLog("CAPTURE UI_CLICK_TAG_ONLY=1");
    AppendLog("Simulation capture only; no real vehicle communication is written to live capture files.");
    AppendLog("CAPTURE BACKEND_UI_TAG END");

    // The status and row text say synthetic before any reply arrives; the actual reply is only
    // logged later by AppendWsdc32HostLine.
    SetStatus("Synthetic test reply -- not real ECU data.");
    RecordFunctionVisualStatus(plan.Cycle, plan.Name, "Synthetic (sim)", Color.DarkOrchid);
    UpdateFunctionRowStatus(row, "Synthetic (sim)", Color.DarkOrchid);
    AddInfoRow("last_action", DateTime.Now.ToString("HH:mm:ss") + "  SYNTHETIC (bridge simulate) / " + TextFunctionTypeTitle(plan) + " / " + plan.Name);
    ShowProcedureExecutionResultPopup(plan, true);
}

private void StartWsdc32BridgeHost()
{
    try
    {
        // A running host is never restarted here. The existing process keeps its original mode and
        // arguments even if the selected device has changed since.
        if (_wsdc32BridgeProcess != null && !_wsdc32BridgeProcess.HasExited)
        {
            MessageBox.Show(this, "Backend Host is already running.", "K-SDx Host", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KSDx_WSDC32_Bridge.exe");
        // The base directory is checked first, then Tools; EnsureSimulationBridgeCaptureArmed
        // checks the same two paths in the same order.
        if (!File.Exists(exe)) exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools\\KSDx_WSDC32_Bridge.exe");
        if (!File.Exists(exe))
        {
            MessageBox.Show(this, "SDx communication host executable was not found. Install the v1.1 Release files first.", "K-SDx Host", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
    JDeviceInfo selectedDevice = _deviceCombo == null ? null : _deviceCombo.SelectedItem as JDeviceInfo;
    bool selectedDeviceIsSimDevice = selectedDevice != null && IsSimulationDevice(selectedDevice);
    bool faultForwardTestEnabled = false; // Fake RX / selftest path is off in release I/O.
    string selectedRealJ2534Dll = selectedDevice == null || IsSimulationDevice(selectedDevice) ? string.Empty : CleanText(selectedDevice.dll);
    // Mode selection: a real J2534 DLL gives "live-forward"; a selected simulation device gives
    // "live-forward-sim"; anything else, including no selection, gives "capture".
    string hostMode = string.IsNullOrWhiteSpace(selectedRealJ2534Dll) ? (selectedDeviceIsSimDevice ? "live-forward-sim" : "capture") : "live-forward";
    bool simulateMode = string.Equals(hostMode, "simulate", StringComparison.OrdinalIgnoreCase);
    // Both the plain simulate mode and the simulation-device forward mode count as simulate for
    // status text, colors and the commands sent over stdin.
    _wsdc32SimulateMode = simulateMode || string.Equals(hostMode, "live-forward-sim", StringComparison.OrdinalIgnoreCase);
        string args = "--mode " + QuoteArg(hostMode);
        // Every mode except plain simulate listens on the same fixed named pipe, so only one host
        // instance can own it at a time.
        if (!simulateMode) args += " --pipe " + QuoteArg(@"\\.\pipe\sd2-port");
        // A selected simulation J2534 device is still "not a real vehicle connection
        // yet" as far as logging goes -- force capture on for that case even if the checkbox is
        // off, since simulation ISN'T an
        // untested/assumed ECU connection either way.
        if (_captureLogsEnabled || IsSimulationMode() || selectedDeviceIsSimDevice || faultForwardTestEnabled) args += " --capture-base " + QuoteArg(BuildWsdc32CaptureBase());
        else args += " --no-capture";
        // Only live-forward passes a J2534 DLL path to the host; capture and simulation modes
        // never hand it a device library.
        if (string.Equals(hostMode, "live-forward", StringComparison.OrdinalIgnoreCase))
        {
            // Live forwarding: verified pipe traffic is forwarded through the SELECTED J2534 DLL
            // and the ECU reply is returned unchanged.
            args += " --j2534 " + QuoteArg(selectedRealJ2534Dll) + " --selftest";
            if (faultForwardTestEnabled) args += " --fake-rx";
        }
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = exe;
        psi.Arguments = args;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        // Stdin is redirected in both simulate modes. SendWsdc32SimulateCommand and the EXIT line
        // in StopWsdc32BridgeHost both check this flag and do nothing without it.
        psi.RedirectStandardInput = _wsdc32SimulateMode;
        _wsdc32BridgeProcess = new Process();
_wsdc32BridgeProcess.StartInfo = psi;
        _wsdc32BridgeProcess.EnableRaisingEvents = true;
        _wsdc32BridgeProcess.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { AppendWsdc32HostLine(e.Data); };
        _wsdc32BridgeProcess.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { AppendWsdc32HostLine(e.Data); };
        // The Exited handler feeds a synthetic "Connected=0" line through the normal path, so the
        // connected flag drops to false when the host process ends.
        _wsdc32BridgeProcess.Exited += delegate(object s, EventArgs e) { AppendWsdc32HostLine("Connected=0 HOST_EXITED"); };
        try { _wsdc32BridgeProcess.Start(); }
        catch { _wsdc32BridgeProcess = null; throw; }
        // The flag is reset only after Start succeeds, so a failed start leaves the previous
        // value. Only a later "Connected=1" host line makes it true.
        _wsdc32BridgeConnected = false;
        _wsdc32BridgeProcess.BeginOutputReadLine();
        _wsdc32BridgeProcess.BeginErrorReadLine();
        AppendLog("Started Backend Host: " + exe + " " + args);
        if (string.Equals(hostMode, "live-forward", StringComparison.OrdinalIgnoreCase))
        {
        AppendLog("Vehicle communication mode: LIVE. ECU communication uses the selected J2534 device. VCI selftest starts when the communication pipe connects.");
        if (faultForwardTestEnabled) AppendLog("Release audit bridge: simulation reply mode enabled. Vehicle requests use J2534; missing replies are written to simulation capture files.");
        }
        else if (string.Equals(hostMode, "live-forward-sim", StringComparison.OrdinalIgnoreCase))
        {
        AppendLog("SDx communication host mode: simulation. The host records forwarded communication over the pipe with synthetic ECU response. No real ECU/J2534. Written to *_SIMULATE capture files.");
        }
        else if (simulateMode)
        {
        AppendLog("Vehicle communication mode: SIMULATE. No real tool, ECU, or J2534 communication; simulation capture only.");
        }
        else
        {
        AppendLog("SDx communication host mode: forwarded. Communication traffic will be logged; select a real J2534 VCI instead of SIMULATION for live vehicle communication.");
        }
        if (!simulateMode) { AppendLog("Connected=WAITING for Backend pipe traffic on \\\\.\\pipe\\sd2-port"); SetStatus(!_wsdc32SimulateMode ? "K-SDx host started. Waiting for Backend traffic." : "K-SDx host started in simulation-forward mode. Waiting for vehicle communication traffic."); }
        else SetStatus("K-SDx host started in simulation mode.");
    }
    catch (Exception ex) { MessageBox.Show(this, ex.Message, "K-SDx Host", MessageBoxButtons.OK, MessageBoxIcon.Error); }
}

private static string RegexValue(string text, string pattern)
{
    try
    {
        Match m = Regex.Match(text ?? string.Empty, pattern, RegexOptions.IgnoreCase);
        // Group 1 is returned trimmed. A pattern with no group, or an invalid pattern, yields an
        // empty string instead of throwing.
        return m.Success ? m.Groups[1].Value.Trim() : string.Empty;
    }
    catch { return string.Empty; }
}

private bool IsBridgeUiLine(string clean)
{
    if (string.IsNullOrWhiteSpace(clean)) return false;
    // Keep the UI log human-readable even in developer forward mode. J2534 DLL debugger
    // internals stay out of the app log; Bridge/pipe/scope lines still appear because they show
    // that the selected vehicle-communication path is active.
    return clean.IndexOf("K-SDxConnected", StringComparison.OrdinalIgnoreCase) >= 0 ||
           clean.StartsWith("Connected", StringComparison.OrdinalIgnoreCase) ||
           clean.StartsWith("Simulation ", StringComparison.OrdinalIgnoreCase) ||
           clean.IndexOf("[PIPE]", StringComparison.OrdinalIgnoreCase) >= 0 ||
           clean.IndexOf("[SDx]", StringComparison.OrdinalIgnoreCase) >= 0 ||
           clean.IndexOf("[J2534]", StringComparison.OrdinalIgnoreCase) >= 0 ||
           clean.IndexOf("[INFO]", StringComparison.OrdinalIgnoreCase) >= 0 ||
           clean.IndexOf("ECU_TX", StringComparison.OrdinalIgnoreCase) >= 0 ||
           clean.IndexOf("ECU_RX", StringComparison.OrdinalIgnoreCase) >= 0 ||
           clean.IndexOf("VCI_SELFTEST", StringComparison.OrdinalIgnoreCase) >= 0 ||
           clean.IndexOf("[ERR]", StringComparison.OrdinalIgnoreCase) >= 0;
}

private string NormalizeBridgeLogLineForUi(string clean)
{
    if (string.IsNullOrWhiteSpace(clean)) return clean;
    string raw = clean.Trim();
    bool alreadyConnectedToken = raw.StartsWith("K-SDxConnected", StringComparison.OrdinalIgnoreCase);
    // A leading "K-SDxConnected" token is renamed, e.g. "K-SDxConnected=1 pipe" becomes
    // "Connected=1 pipe", so the Connected=1 and Connected=0 checks downstream match it.
    string normalized = alreadyConnectedToken ? ("Connected" + raw.Substring("K-SDxConnected".Length)) : raw;

    // Simulation lines are rewritten into short "Simulation ..." wording; all other lines pass
    // through unchanged.
    if (_wsdc32SimulateMode || normalized.IndexOf("mode=simulate", StringComparison.OrdinalIgnoreCase) >= 0 || normalized.IndexOf("SIMULATE", StringComparison.OrdinalIgnoreCase) >= 0 || normalized.IndexOf("SYNTHETIC", StringComparison.OrdinalIgnoreCase) >= 0)
    {
        // The order of these checks matters: a line is rewritten by the first rule it matches, so
        // SIMULATE_ECU and ECU_TX win over the CAPTURE_RECORD rules.
        if (normalized.IndexOf("SIMULATE_ECU", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            string simEcu = RegexValue(normalized, @"ecu=([^\s]+)");
            return "Simulation ECU connected: ecu=" + simEcu;
        }
        if (normalized.IndexOf("ECU_TX", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            string simTxEcu = RegexValue(normalized, @"ecu=([^\s]+)");
            string simTx = RegexValue(normalized, @"hex=([0-9A-Fa-f ]+)");
            return "Simulation TX ecu=" + simTxEcu + " hex=" + simTx;
        }
        // Non-synthetic and synthetic capture records are told apart only by whether the word
        // SYNTHETIC appears anywhere in the line.
        if (normalized.IndexOf("CAPTURE_RECORD", StringComparison.OrdinalIgnoreCase) >= 0 && normalized.IndexOf("SYNTHETIC", StringComparison.OrdinalIgnoreCase) < 0)
        {
            string cmd = RegexValue(normalized, @"cmd=([^\s]+)");
            string ecu = RegexValue(normalized, @"ecu=([^\s]+)");
            // TX is extracted only when "rx=" follows it, and RX only when "note=" follows it. A
            // record missing these neighbours yields empty fields rather than the whole remainder
            // of the line.
            string tx = RegexValue(normalized, @"tx=([0-9A-Fa-f ]*)\s+rx=");
            string rx = RegexValue(normalized, @"rx=([0-9A-Fa-f ]*)\s+note=");
            return "Simulation record cmd=" + cmd + " ecu=" + ecu + " tx=" + tx + " rx=" + rx;
        }
        if (normalized.IndexOf("CAPTURE_RECORD", StringComparison.OrdinalIgnoreCase) >= 0 && normalized.IndexOf("SYNTHETIC", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            string ecu = RegexValue(normalized, @"ecu=([^\s]+)");
            string rx = RegexValue(normalized, @"rx=([0-9A-Fa-f ]*)\s+note=");
            return "Simulation RX ecu=" + ecu + " hex=" + rx;
        }
        if (normalized.IndexOf("SYNTHETIC_RECORD", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "Simulation mode: generated test response only. No real Backend, ECU, or J2534 communication.";
        }
        if (normalized.StartsWith("Connected=1", StringComparison.OrdinalIgnoreCase) && normalized.IndexOf("simulate", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "Simulation mode: connected. No real Backend, ECU, or J2534 communication.";
        }
        if (normalized.IndexOf("SIMULATE_EXIT", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "Simulation mode: exit.";
        }
    }
    return normalized;
}

private void AppendWsdc32HostLine(string line)
{
    if (string.IsNullOrWhiteSpace(line)) return;
    try
    {
        string clean = line.Trim();
        // Lines that match no known tag are dropped before normalization, so host output without
        // one of these markers never reaches the app log or the connection flag.
        if (!IsBridgeUiLine(clean)) return;
        clean = NormalizeBridgeLogLineForUi(clean);
        // The connection flag is updated here, on the output-reader thread, before marshalling to
        // the UI thread. The re-entered call sees an already normalized line that still starts
        // with "Connected" or "Simulation ", so it passes IsBridgeUiLine again and sets the same
        // flag value a second time without changing it.
        if (clean.StartsWith("Connected=1", StringComparison.OrdinalIgnoreCase)) _wsdc32BridgeConnected = true;
        else if (clean.StartsWith("Connected=0", StringComparison.OrdinalIgnoreCase)) _wsdc32BridgeConnected = false;
        // Output and error events arrive on thread-pool threads, so the log and controls are
        // touched only after re-posting the cleaned line to the UI thread with BeginInvoke.
        if (InvokeRequired)
        {
            BeginInvoke((Action<string>)AppendWsdc32HostLine, clean);
            return;
        }
        // Lines already reworded as "Connected..." or "Simulation ..." are logged as they stand;
        // every other host line gets the "K-SDxHost: " prefix so its source stays visible in the
        // app log.
        bool alreadyReworded = clean.StartsWith("Connected", StringComparison.OrdinalIgnoreCase) || clean.StartsWith("Simulation ", StringComparison.OrdinalIgnoreCase);
        AppendLog(alreadyReworded ? clean : ("K-SDxHost: " + clean));

        // Pair a Bridge "Simulation RX" reply with the pending procedure/test name
        // captured in TagWsdc32SimulateFunctionSelection. Bridge line format:
        // "Simulation RX ecu=... hex=..."
        if (clean.StartsWith("Simulation TX", StringComparison.OrdinalIgnoreCase)) _wsdc32LastSimulationTx = RegexValue(clean, @"hex=([0-9A-Fa-f ]+)");
        // Only the first "Simulation RX" after a procedure click is paired with that procedure.
        // The pending name is cleared right after, so later RX lines are logged but not attributed
        // to any procedure.
        if (!string.IsNullOrEmpty(_wsdc32PendingResultFunctionName) && clean.StartsWith("Simulation RX", StringComparison.OrdinalIgnoreCase))
        {
            string rx = RegexValue(clean, @"hex=([0-9A-Fa-f ]*)");
            // The TX shown is the last "Simulation TX" hex seen, which may belong to an earlier
            // request if no TX line came in between.
            string tx = _wsdc32LastSimulationTx ?? string.Empty;
            string functionName = _wsdc32PendingResultFunctionName;
            bool cycle = _wsdc32PendingResultCycle;
            _wsdc32PendingResultFunctionName = null;
            AppendLog("Simulation test reply received for " + (!cycle ? "actuator" : "cycle") + ": " + functionName + " / TX=" + (!string.IsNullOrEmpty(tx) ? tx : "-") + " / RX=" + (!string.IsNullOrEmpty(rx) ? rx : "-"));
        }
    }
    catch { }
}

private void StopWsdc32BridgeHost()
{
    try
    {
        if (_wsdc32BridgeProcess != null && !_wsdc32BridgeProcess.HasExited)
        {
            // EXIT is written first so a stdin-driven host gets a chance to stop on its own. Kill
            // follows regardless, and any failure to write is ignored.
            if (_wsdc32BridgeProcess.StartInfo.RedirectStandardInput)
            {
                try { _wsdc32BridgeProcess.StandardInput.WriteLine("EXIT"); } catch { } // Tell the simulate host to stop cleanly first
            }
            _wsdc32BridgeProcess.Kill();
            // The process field is cleared only when a live process was found. If the host already
            // exited, the old Process object and the simulate flag stay as they were.
            _wsdc32BridgeProcess = null;
            _wsdc32SimulateMode = false;
            _wsdc32PendingResultFunctionName = null;
            SetStatus("K-SDx host stopped.");
            AppendLog("Stopped Backend Host.");
        }
    }
    catch { }
}

private void SendWsdc32SimulateCommand(string line)
{
    // Only meaningful for a real simulate-mode Bridge process -- never forwarded
    // traffic, never a physical TP2.0 channel or tool.
    if (!_wsdc32SimulateMode) return;
    try
    {
        if (_wsdc32BridgeProcess == null || _wsdc32BridgeProcess.HasExited) return;
        if (!_wsdc32BridgeProcess.StartInfo.RedirectStandardInput) return;
        _wsdc32BridgeProcess.StandardInput.WriteLine(line);
        _wsdc32BridgeProcess.StandardInput.Flush();
    }
    catch { }
}

/// <summary>
/// Embedded quotes are backslash-escaped and the whole value wrapped, e.g. a"b becomes "a\"b". Null
/// becomes "".
/// </summary>
private static string QuoteArg(string s) { return "\"" + (s ?? string.Empty).Replace("\"", "\\\"") + "\""; }

private static TabPage MakePage(string title, Control control) { TabPage p = new TabPage(title); p.Padding = new Padding(4); p.Controls.Add(control); return p; }

private void ClearFaultResultsPlaceholder()
{
    ConfigureFaultResultsGridColumns();
    _faultResultsGrid.Rows.Clear();
    // Restore the normal enabled-but-empty state. The grid must stay enabled:
    // once the DataGridView is disabled, BackgroundColor/DefaultCellStyle changes make no visual
    // change, so the Read Faults panel would look exactly like the not-found banner. Return it to the app's normal
    // light cell look so the Reset is actually visible, and render NullValue as blank.
    _faultResultsGrid.Enabled = true;
    _faultResultsGrid.ClearSelection();
    // This app's reliable visible blank state is a NORMAL enabled DataGridView that is
    // then styled explicitly. White BackgroundColor/DefaultCellStyle sets the stable pane and
    // row background; NullValue renders cleared cells as blank instead of the framework
    // "{NULL}" sentinel.
    _faultResultsGrid.BackgroundColor = Color.White;
    // NullValue is set to empty so cleared cells render blank rather than showing a placeholder
    // text.
    _faultResultsGrid.DefaultCellStyle.NullValue = string.Empty;
    // The "empty" tag marks the grid as holding no read results; any code checking this marker
    // relies on this exact string.
    _faultResultsGrid.Tag = "empty";
    if (_faultStatusLabel != null) _faultStatusLabel.Text = "Not read";
}

private bool IsReadFaultsPageActive()
{
    // The faults page counts as active either by the current view name or by the grid being
    // visible, so a mismatch between the two still routes to the clear-confirm dialog.
    return string.Equals(_currentMiddleView, "faults", StringComparison.OrdinalIgnoreCase)
        || (_faultResultsGrid != null && _faultResultsGrid.Visible);
}

private void HandleClearResultsClick()
{
    if (IsReadFaultsPageActive())
    {
        ShowFaultClearConfirmDialog();
        return;
    }
    ClearCurrentMiddleWindowOnly();
}

private void ShowFaultClearConfirmDialog()
{
    try
    {
        using (Form dlg = new Form())
        using (TableLayoutPanel layout = new TableLayoutPanel())
        using (Label msg = new Label())
        using (FlowLayoutPanel buttons = new FlowLayoutPanel())
        using (Button clearBtn = MakeActionButton(TranslateUiRuntimeText("Delete Errors"), 140))
        using (Button clearScanBtn = MakeActionButton(TranslateUiRuntimeText("Delete + Re-scan"), 150))
        using (Button cancelBtn = MakeActionButton(TranslateUiRuntimeText("Cancel"), 90))
        {
            dlg.Text = TranslateUiRuntimeText("Clear Fault Codes");
            // The icon copy is best-effort so that a missing owner icon cannot stop the dialog
            // from opening.
            try { dlg.Icon = this.Icon; } catch { }
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.MaximizeBox = false;
            dlg.MinimizeBox = false;
            dlg.ClientSize = new Size(500, 130);
            // Initial colors are selected through Dm/ApplyDarkTheme below; no startup blue flash.
            dlg.BackColor = Dm(SystemColors.Control, DarkBase);
            // Mirror the importer's consistent dark theme.
            if (_darkModeEnabled) { try { ApplyDarkTheme(dlg); } catch { } }
            dlg.Font = new Font("Segoe UI", 9f);

            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 1;
            layout.RowCount = 2;
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            layout.Padding = new Padding(10, 10, 10, 4);

            msg.Text = TranslateUiRuntimeText("What would you like to do with the fault codes?");
            msg.Dock = DockStyle.Fill;
            msg.TextAlign = ContentAlignment.MiddleLeft;
            msg.Font = new Font("Segoe UI", 9.5f);

            buttons.Dock = DockStyle.Fill;
            buttons.FlowDirection = FlowDirection.LeftToRight;
            buttons.WrapContents = false;
            buttons.Padding = new Padding(0, 4, 0, 0);

            cancelBtn.DialogResult = DialogResult.Cancel;
            // Retry is reused only as a distinct result code for "delete and re-scan"; it carries
            // no retry meaning.
            clearScanBtn.DialogResult = DialogResult.Retry;
            clearBtn.DialogResult = DialogResult.Yes;

            buttons.Controls.Add(clearBtn);
            buttons.Controls.Add(clearScanBtn);
            buttons.Controls.Add(cancelBtn);
            layout.Controls.Add(msg, 0, 0);
            layout.Controls.Add(buttons, 0, 1);
            dlg.Controls.Add(layout);
            // Enter maps to plain delete and Escape to Cancel, so a re-scan only happens by
            // clicking its button.
            dlg.AcceptButton = clearBtn;
            dlg.CancelButton = cancelBtn;

            DialogResult result = dlg.ShowDialog(this);
            if (result == DialogResult.Yes)
            {
                RunMainDiagnosticButtonAction("Delete Errors", delegate { ClearFaultCodesForCurrentSelection(); });
            }
            else if (result == DialogResult.Retry)
            {
                // The delete runs before the re-read inside one action, so the re-scan shows the
                // state after clearing.
                RunMainDiagnosticButtonAction("Delete + Re-scan", delegate { ClearFaultCodesForCurrentSelection(); ReadFaultResults(); });
            }
        }
    }
    catch (Exception ex)
    {
        // Any failure while building or showing the dialog is only logged, and no clear is
        // attempted.
        AppendLog("Clear dialog error: " + ex.Message);
    }
}
    }
}
