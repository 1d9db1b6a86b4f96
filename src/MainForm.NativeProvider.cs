/*
 * Drives the main form's small status indicators and detects locally installed native diagnostic
 * backends. Log lines are sorted by UpdateTrafficIndicatorFromLogText into
 * Begin/EndTrafficIndicator calls. Those calls set shared state (_trafficIndicatorActive,
 * _trafficVisibleUntil, _trafficPulseOn) that TickTrafficPulse reads on each call until the
 * deadline passes, and a separate blink timer drives the action dot through StartActionBlink and
 * TickActionBlink. The communication mode and backend profile come from the device combo
 * selection, or from saved settings when nothing is selected. DetectNativeProvider gathers
 * evidence from the J2534 registry key, candidate folders and, for one profile, serial ports;
 * RefreshNativeProviderStatus stores, logs and shows that result in the grid built by
 * BuildNativeProviderStatusPage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;


namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Starts or extends the traffic display for an outgoing request. Each call moves the
        /// deadline to 1.8 s from now, so a burst of TX lines keeps the indicator pulsing until 1.8
        /// s after the last one.
        /// </summary>
        private void BeginTrafficIndicator(string text)
        {
            _trafficIndicatorActive = true;
            _trafficIndicatorText = string.IsNullOrWhiteSpace(text) ? "Traffic active" : text.Trim();
            _trafficVisibleUntil = DateTime.Now.AddMilliseconds(1800);
            _trafficPulseOn = true;

            // The progress bar is left untouched while _modeSwitchBusyOwner is set, so a running
            // mode switch keeps its own bar style and visibility.
            if (_modeSwitchProgress != null && !_modeSwitchBusyOwner)
            {
                _modeSwitchProgress.Style = ProgressBarStyle.Marquee;
                _modeSwitchProgress.MarqueeAnimationSpeed = 45;
                _modeSwitchProgress.Visible = true;
            }
            if (_actionLabel != null)
            {
                _actionLabel.Text = ShortActionText(_trafficIndicatorText);
                _actionLabel.ForeColor = Color.Black;
            }
            if (_actionDot != null)
            {
                _actionDot.ForeColor = Color.DodgerBlue;
            }
            // The connection dot is recoloured only while an ECU is connected, so the disconnected
            // colour set by UpdateConnectionLights is not overwritten.
            if (_greenDot != null && _ecuConnected)
            {
                _greenDot.ForeColor = Color.DodgerBlue;
            }
            if (_trafficPulseTimer != null)
            {
                _trafficPulseTimer.Start();
            }
        }

        /// <summary>
        /// Shows the end of a traffic burst, but keeps _trafficIndicatorActive true so the result
        /// stays up for 1.4 s. The pulse timer keeps running, and on its next tick TickTrafficPulse
        /// switches the dots back to the two blues until the deadline passes.
        /// </summary>
        private void EndTrafficIndicator(string text, bool ok)
        {
            _trafficIndicatorActive = true;
            // With no text, ok picks the default: true gives "Traffic complete" and false gives
            // "Traffic failed".
            _trafficIndicatorText = string.IsNullOrWhiteSpace(text) ? (ok ? "Traffic complete" : "Traffic failed") : text.Trim();
            _trafficVisibleUntil = DateTime.Now.AddMilliseconds(1400);

            if (_modeSwitchProgress != null && !_modeSwitchBusyOwner)
            {
                _modeSwitchProgress.Style = ProgressBarStyle.Marquee;
                // Uses a marquee period of 30 ms per update instead of the 45 used by
                // BeginTrafficIndicator.
                _modeSwitchProgress.MarqueeAnimationSpeed = 30;
                _modeSwitchProgress.Visible = true;
            }
            if (_actionLabel != null)
            {
                _actionLabel.Text = ShortActionText(_trafficIndicatorText);
                _actionLabel.ForeColor = Color.Black;
            }
            if (_actionDot != null)
            {
                _actionDot.ForeColor = ok ? Color.ForestGreen : Color.Firebrick;
            }
            if (_greenDot != null && _ecuConnected)
            {
                _greenDot.ForeColor = ok ? Color.LightGreen : Color.Goldenrod;
            }
            if (_trafficPulseTimer != null)
            {
                _trafficPulseTimer.Start();
            }
        }

        /// <summary>
        /// Runs once per pulse-timer tick and returns at once when idle. When the deadline has
        /// passed it stops the timer, hides the progress bar unless a mode switch owns it, and
        /// calls UpdateConnectionLights so the dots get their normal colours back.
        /// </summary>
        private void TickTrafficPulse()
        {
            if (!_trafficIndicatorActive)
            {
                return;
            }
            if (DateTime.Now >= _trafficVisibleUntil)
            {
                _trafficIndicatorActive = false;
                if (_trafficPulseTimer != null)
                {
                    _trafficPulseTimer.Stop();
                }
                if (_modeSwitchProgress != null && !_modeSwitchBusyOwner)
                {
                    _modeSwitchProgress.MarqueeAnimationSpeed = 0;
                    _modeSwitchProgress.Visible = false;
                }
                UpdateConnectionLights();
                return;
            }
            // Toggles between DodgerBlue and LightSkyBlue on each tick, which gives the pulse
            // effect on both dots.
            _trafficPulseOn = !_trafficPulseOn;
            Color visible = _trafficPulseOn ? Color.DodgerBlue : Color.LightSkyBlue;
            if (_actionDot != null)
            {
                _actionDot.ForeColor = visible;
            }
            if (_greenDot != null && _ecuConnected)
            {
                _greenDot.ForeColor = visible;
            }
        }

        /// <summary>
        /// Sorts one log line by prefix or pattern, and the order of the checks matters. TX is
        /// tested before RX, so a line that matches both starts a burst instead of ending one. For
        /// example "TX sent: 22 F1 90" calls BeginTrafficIndicator, and "ECU response ok" calls
        /// EndTrafficIndicator with ok true. Blank or null text changes nothing.
        /// </summary>
        private void UpdateTrafficIndicatorFromLogText(string text)
        {
            string value = text ?? string.Empty;
            string clean = value.Trim();
            if (clean.Length == 0)
            {
                return;
            }
            // \bTX\b needs word boundaries, so "TXT" does not match. The "tx=" and "tx:"
            // alternatives have no boundary and match anywhere in the line, case-insensitively.
            if (clean.StartsWith("TX sent:", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(clean, @"(?i)(\bTX\b|tx=|tx:|transmit|sent to ecu)"))
            {
                BeginTrafficIndicator("Traffic: TX sent -> waiting for RX");
                return;
            }
            if (clean.StartsWith("RX Received:", StringComparison.OrdinalIgnoreCase) || clean.StartsWith("RX Recived:", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(clean, @"(?i)(\bRX\b|rx=|rx:|received from ecu|ecu response)"))
            {
                EndTrafficIndicator("Traffic: RX received", true);
                return;
            }
            if (clean.StartsWith("Result:", StringComparison.OrdinalIgnoreCase))
            {
                // A failure word always wins over a success word. "Result: Failed, OK to retry"
                // gives fail true and is shown as a failure. "Result: Done" contains neither word,
                // so ok stays false and it is also shown as a failure.
                bool ok = clean.IndexOf("Accepted", StringComparison.OrdinalIgnoreCase) >= 0 || clean.IndexOf("OK", StringComparison.OrdinalIgnoreCase) >= 0 || clean.IndexOf("Completed", StringComparison.OrdinalIgnoreCase) >= 0;
                bool fail = clean.IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0 || clean.IndexOf("Rejected", StringComparison.OrdinalIgnoreCase) >= 0 || clean.IndexOf("Cancelled", StringComparison.OrdinalIgnoreCase) >= 0;
                EndTrafficIndicator("Traffic: " + clean, fail ? false : ok);
                return;
            }
            if (clean.StartsWith("Function Discovery automatic:", StringComparison.OrdinalIgnoreCase))
            {
                BeginTrafficIndicator("Discovery: reading ECU functions");
                return;
            }
            if (clean.StartsWith("Function Discovery result:", StringComparison.OrdinalIgnoreCase))
            {
                EndTrafficIndicator("Discovery complete", true);
                return;
            }
            // This is the only branch that starts a burst without a matching end. The substring
            // check catches the phrase anywhere in the line, not only as a prefix.
            if (clean.StartsWith("Live vehicle communication:", StringComparison.OrdinalIgnoreCase) || clean.IndexOf("live vehicle communication", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                BeginTrafficIndicator("Vehicle communication active");
            }
        }
        /// <summary>
        /// Stops any running blink first, so a later blink tick cannot overwrite the dot colour
        /// chosen here. A Gainsboro dot marks an idle state, and the label is then greyed to match.
        /// </summary>
        private void SetActionStatus(string text, Color dotColor)
        {
            if (_actionBlinkTimer != null)
            {
                _actionBlinkTimer.Stop();
            }
            _actionBlinkTicks = 0;
            _actionBlinkOn = false;
            if (_actionDot != null)
            {
                _actionDot.ForeColor = dotColor;
            }
            if (_actionLabel != null)
            {
                _actionLabel.Text = ShortActionText(text);
                _actionLabel.ForeColor = dotColor == Color.Gainsboro ? Color.DimGray : Color.Black;
            }
        }

        /// <summary>
        /// Starts a blink that TickActionBlink ends after 24 ticks. _actionBlinkOn starts true, so
        /// the first tick turns the dot Gainsboro.
        /// </summary>
        private void StartActionBlink(string text)
        {
            _actionBlinkTicks = 0;
            _actionBlinkOn = true;
            if (_actionLabel != null)
            {
                _actionLabel.Text = ShortActionText(text);
                _actionLabel.ForeColor = Color.Black;
            }
            if (_actionDot != null)
            {
                _actionDot.ForeColor = Color.DodgerBlue;
            }
            if (_actionBlinkTimer != null)
            {
                _actionBlinkTimer.Start();
            }
        }

        /// <summary>
        /// Each tick flips the dot colour and counts. After 24 ticks (12 on/off cycles) it stops
        /// the timer and leaves the dot solid blue, whatever phase the blink was in.
        /// </summary>
        private void TickActionBlink()
        {
            if (_actionDot == null)
            {
                return;
            }
            _actionBlinkTicks++;
            _actionBlinkOn = !_actionBlinkOn;
            _actionDot.ForeColor = _actionBlinkOn ? Color.DodgerBlue : Color.Gainsboro;
            if (_actionBlinkTicks >= 24)
            {
                if (_actionBlinkTimer != null)
                {
                    _actionBlinkTimer.Stop();
                }
                _actionDot.ForeColor = Color.DodgerBlue;
            }
        }

        /// <summary>
        /// Flattens the text to one line and keeps at most 42 characters. For example, a
        /// 50-character text becomes its first 42 characters plus "...", 45 characters in all. Only
        /// Environment.NewLine is replaced, so a lone "\n" stays in the text.
        /// </summary>
        private string ShortActionText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            text = text.Replace(Environment.NewLine, " ").Trim();
            return text.Length <= 42 ? text : text.Substring(0, 42) + "...";
        }

        /// <summary>
        /// Builds text such as "Started: &lt;title&gt; - &lt;name&gt;", where the title comes from
        /// the cycles or actuators text depending on cycle. The " - name" part is dropped when the
        /// cleaned name is blank. The text goes to the action label and, with an HH:mm:ss
        /// timestamp, to the "last_action" info row.
        /// </summary>
        private void RecordFunctionVisualStatus(bool cycle, string name, string stateText, Color dotColor)
        {
            string title = cycle ? TextCyclesTitle() : TextActuatorsTitle();
            string cleanName = CleanText(name);
            string actionText = stateText + ": " + title + (string.IsNullOrWhiteSpace(cleanName) ? string.Empty : " - " + cleanName);
            SetActionStatus(actionText, dotColor);
            AddInfoRow("last_action", DateTime.Now.ToString("HH:mm:ss") + "  " + actionText);
        }

        /// <summary>
        /// Builds the interface panel as a one-column grid: a fixed title cell in row 0 and the
        /// Check VCI button in row 1. The padding, and whether row 1 gets its own 28 px style,
        /// depend on the standalone-build check.
        /// </summary>
        private void BuildJ2534Panel()
        {
            bool mercedesBuild = IsMercedesStandaloneBuild();
            if (_j2534Panel != null)
            {
                _j2534Panel.Text = "SDconnect";
            }

            TableLayoutPanel grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.RowCount = 2;
            grid.ColumnCount = 1;
            grid.Padding = mercedesBuild ? new Padding(12, 38, 12, 0) : new Padding(12, 34, 12, 6);
            grid.Margin = new Padding(0);
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            if (!mercedesBuild)
            {
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            }
            _j2534Panel.Controls.Add(grid);

            // The device combo is created hidden and disabled and is not added to the grid here.
            // It still holds the selection that SelectedCommunicationMode,
            // SelectedNativeBackendProfile and IsSimulationMode read.
            _deviceCombo = new ComboBox();
            _deviceCombo.Dock = DockStyle.Fill;
            _deviceCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _deviceCombo.Margin = new Padding(0);
            _deviceCombo.Height = 24;
            _deviceCombo.IntegralHeight = false;
            _deviceCombo.MinimumSize = new Size(0, 24);
            _deviceCombo.MaximumSize = new Size(10000, 24);
            _deviceCombo.Visible = false;
            grid.Controls.Add(new Label { Text = "SDconnect", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(0) }, 0, 0);
            _deviceCombo.Visible = false;
            _deviceCombo.Enabled = false;

            grid.Controls.Add(new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Text = "SDconnect", Margin = new Padding(0), BorderStyle = BorderStyle.FixedSingle }, 0, 0);

            _checkVciButton = MakeActionButton("Check VCI", 0);
            _checkVciButton.Dock = DockStyle.Fill;
            _checkVciButton.Margin = new Padding(0);
            _checkVciButton.MinimumSize = new Size(0, 24);
            _checkVciButton.MaximumSize = new Size(10000, 28);
            grid.Controls.Add(_checkVciButton, 0, 1);

            // These stay null in this layout, so the null checks in RefreshNativeProviderStatus
            // skip the status label.
            _nativeProviderStatusLabel = null;
            _nativeProviderStatusButton = null;
            _nativeReplayImportButton = null;

            _checkVciButton.Click += delegate { CheckSelectedVci(); };
            // While devices are being loaded programmatically, a selection change only applies the
            // mode with false and saves nothing. A change made by the user applies the mode, saves
            // the settings and reruns detection without a message box.
            _deviceCombo.SelectedIndexChanged += delegate
            {
                if (_loadingDevices)
                {
                    ApplyDiagnosticMode(false);
                    return;
                }

                ApplyDiagnosticMode(true);
                SaveSettings();

                RefreshNativeProviderStatus(false);
            };
        }

        /// <summary>
        /// True if any of three sources says simulation: the selected mode, the _simulationMode
        /// flag, or the selected device itself.
        /// </summary>
        private bool IsSimulationMode()
        {
            return IsSelectedCommunicationMode(CommunicationModeSimulation) || _simulationMode || IsSimulationDevice(_deviceCombo == null ? null : _deviceCombo.SelectedItem);
        }

        /// <summary>
        /// A device counts as simulation if its key, its name (two spellings) or its source
        /// matches, all compared case-insensitively. A device from MakeSimulationDevice matches on
        /// key, name and source.
        /// </summary>
        private static bool IsSimulationDevice(object item)
        {
            JDeviceInfo d = item as JDeviceInfo;
            if (d == null)
            {
                return false;
            }
            return string.Equals(d.key, "SIMULATION", StringComparison.OrdinalIgnoreCase)
                || string.Equals(d.name, "SIMULATION", StringComparison.OrdinalIgnoreCase)
                || string.Equals(d.name, "SIMULATION - unlocked", StringComparison.OrdinalIgnoreCase)
                || string.Equals(d.source, "internal-simulation", StringComparison.OrdinalIgnoreCase);
        }

        private static JDeviceInfo MakeSimulationDevice()
        {
            JDeviceInfo d = new JDeviceInfo();
            d.key = "SIMULATION";
            d.name = "SIMULATION";
            d.dll = string.Empty;
            d.source = "internal-simulation";
            return d;
        }

        /// <summary>
        /// A device is a native provider by its source or by its "NATIVE_PROVIDER:" key prefix, so
        /// a device from MakeNativeProviderDevice passes both checks.
        /// </summary>
        private static bool IsNativeProviderDevice(object item)
        {
            JDeviceInfo d = item as JDeviceInfo;
            if (d == null)
            {
                return false;
            }
            return string.Equals(d.source, "native-provider", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(d.key) && d.key.StartsWith("NATIVE_PROVIDER:", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// For example, profile "X" gives key "NATIVE_PROVIDER:X" and name "X". A null profile
        /// gives key "NATIVE_PROVIDER:" and an empty name, and NativeProviderProfileFromDevice
        /// turns that back into an empty string.
        /// </summary>
        private static JDeviceInfo MakeNativeProviderDevice(string profile)
        {
            JDeviceInfo d = new JDeviceInfo();
            d.key = "NATIVE_PROVIDER:" + (profile ?? string.Empty);
            d.name = profile ?? string.Empty;
            d.dll = string.Empty;
            d.source = "native-provider";
            return d;
        }

        /// <summary>
        /// Returns the trimmed name first. It falls back to the text after the key prefix only when
        /// the name is blank, and returns empty for anything that is not a native-provider device.
        /// </summary>
        private static string NativeProviderProfileFromDevice(object item)
        {
            JDeviceInfo d = item as JDeviceInfo;
            if (d == null || !IsNativeProviderDevice(d))
            {
                return string.Empty;
            }
            if (!string.IsNullOrWhiteSpace(d.name))
            {
                return d.name.Trim();
            }
            if (!string.IsNullOrWhiteSpace(d.key) && d.key.StartsWith("NATIVE_PROVIDER:", StringComparison.OrdinalIgnoreCase))
            {
                return d.key.Substring("NATIVE_PROVIDER:".Length).Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Lists the four backend profile constants in a fixed order.
        /// </summary>
        private static string[] NativeBackendProfiles()
        {
            return new string[] { NativeProfileAmdsMcs1, NativeProfileSdcSd2, NativeProfileSd3Sdx, NativeProfileLeoDigitool };
        }

        /// <summary>
        /// Order of precedence: a selected combo item alone decides the mode. Only when nothing is
        /// selected is the saved "CommunicationMode" setting read. Any other saved value, an empty
        /// setting or an exception gives CommunicationModeJ2534.
        /// </summary>
        private string SelectedCommunicationMode()
        {
            try
            {
                object item = _deviceCombo == null ? null : _deviceCombo.SelectedItem;
                if (item != null)
                {
                    if (IsNativeProviderDevice(item))
                    {
                        return CommunicationModeNativeProvider;
                    }
                    return IsSimulationDevice(item) ? CommunicationModeSimulation : CommunicationModeJ2534;
                }
                string saved = GetSetting("CommunicationMode");
                if (!string.IsNullOrWhiteSpace(saved))
                {
                    if (string.Equals(saved, CommunicationModeNativeProvider, StringComparison.OrdinalIgnoreCase))
                    {
                        return CommunicationModeNativeProvider;
                    }
                    if (string.Equals(saved, CommunicationModeSimulation, StringComparison.OrdinalIgnoreCase))
                    {
                        return CommunicationModeSimulation;
                    }
                }
            }
            catch { }
            return CommunicationModeJ2534;
        }

        private bool IsSelectedCommunicationMode(string mode)
        {
            return string.Equals(SelectedCommunicationMode(), mode, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsNativeProviderMode()
        {
            return IsSelectedCommunicationMode(CommunicationModeNativeProvider);
        }

        /// <summary>
        /// The profile of a selected native-provider device wins. Without one, the saved
        /// "NativeBackendProfile" setting is returned as stored. Blank values and exceptions fall
        /// back to NativeProfileAmdsMcs1.
        /// </summary>
        private string SelectedNativeBackendProfile()
        {
            try
            {
                string profile = NativeProviderProfileFromDevice(_deviceCombo == null ? null : _deviceCombo.SelectedItem);
                if (!string.IsNullOrWhiteSpace(profile))
                {
                    return profile;
                }
                string saved = GetSetting("NativeBackendProfile");
                if (!string.IsNullOrWhiteSpace(saved))
                {
                    return saved;
                }
            }
            catch { }
            return NativeProfileAmdsMcs1;
        }

        /// <summary>
        /// Keeps only letters and digits and upper-cases them, so separators and case never affect
        /// matching. For example, "Mcs1-V2 32" becomes "MCS1V232".
        /// </summary>
        private static string NormalizeNativeProviderText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(char.ToUpperInvariant(ch));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Normalizes both sides and then does a substring test. "803Diag.exe" becomes "803DIAGEXE"
        /// and matches the token "803". Empty text never matches, and tokens that normalize to
        /// empty are skipped.
        /// </summary>
        private static bool NativeTextMatches(string text, IEnumerable<string> tokens)
        {
            string norm = NormalizeNativeProviderText(text);
            if (norm.Length == 0)
            {
                return false;
            }
            foreach (string token in tokens)
            {
                string t = NormalizeNativeProviderText(token);
                if (t.Length > 0 && norm.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gives the name fragments that mark each profile in folder names and registry entries. An
        /// unknown profile uses its own name as its only token.
        /// </summary>
        private string[] NativeProviderTokens(string profile)
        {
            if (string.Equals(profile, NativeProfileAmdsMcs1, StringComparison.OrdinalIgnoreCase))
            {
                return new string[] { "AMDS", "MCS1", "MCS132", "MCS1V232", "803", "803DIAG", "FTD2XX" };
            }
            if (string.Equals(profile, NativeProfileSdcSd2, StringComparison.OrdinalIgnoreCase))
            {
                return new string[] { "SDC", "SD2", "WSDC32", "DIGCOMM32", "COM", "SERIAL" };
            }
            if (string.Equals(profile, NativeProfileSd3Sdx, StringComparison.OrdinalIgnoreCase))
            {
                return new string[] { "SD3", "SDX", "SDXNET", "PASSTHRU", "USB" };
            }
            if (string.Equals(profile, NativeProfileLeoDigitool, StringComparison.OrdinalIgnoreCase))
            {
                return new string[] { "LEO", "DIGITOOL", "DIGI", "LEODIGITOOL" };
            }
            return new string[] { profile ?? string.Empty };
        }

        /// <summary>
        /// Gives the exact file names probed in each root and in each matching folder. An unknown
        /// profile gets no hints, so only folder-name and registry matches can detect it.
        /// </summary>
        private string[] NativeProviderFileHints(string profile)
        {
            if (string.Equals(profile, NativeProfileAmdsMcs1, StringComparison.OrdinalIgnoreCase))
            {
                return new string[] { "mcs132.dll", "mcs1v232.dll", "ftd2xx.dll", "AMDS.exe", "803Diag.exe" };
            }
            if (string.Equals(profile, NativeProfileSdcSd2, StringComparison.OrdinalIgnoreCase))
            {
                return new string[] { "WSDC32.exe", "DIGCOMM32.dll", "SDC.exe", "SD2.exe" };
            }
            if (string.Equals(profile, NativeProfileSd3Sdx, StringComparison.OrdinalIgnoreCase))
            {
                return new string[] { "SD3.exe", "SDx.exe", "SDX.exe", "PassThru.dll", "J2534.dll" };
            }
            if (string.Equals(profile, NativeProfileLeoDigitool, StringComparison.OrdinalIgnoreCase))
            {
                return new string[] { "LEO.exe", "DigiTool.exe", "DIGITOOL.exe", "LeoBackend.exe" };
            }
            return new string[0];
        }

        /// <summary>
        /// Collects the app folder, its Data and Tools subfolders and the Program Files locations.
        /// Each lookup is wrapped on its own, so one failure skips only that root. Blank entries
        /// are dropped and duplicates are removed case-insensitively, keeping the first one. Paths
        /// are yielded lazily as the caller enumerates.
        /// </summary>
        private IEnumerable<string> NativeProviderCandidateRoots()
        {
            List<string> roots = new List<string>();
            try { roots.Add(AppDomain.CurrentDomain.BaseDirectory); } catch { }
            try { roots.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data")); } catch { }
            try { roots.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools")); } catch { }
            try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)); } catch { }
            try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)); } catch { }
            try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86)); } catch { }

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in roots)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }
                string root = raw.Trim();
                if (seen.Add(root))
                {
                    yield return root;
                }
            }
        }

        /// <summary>
        /// Gathers evidence from the registry, the file system and, for one profile, serial ports.
        /// Each source has its own try block, so a failure there becomes a warning and the other
        /// sources still run.
        /// </summary>
        private NativeProviderDetectionResult DetectNativeProvider()
        {
            NativeProviderDetectionResult result = new NativeProviderDetectionResult();
            result.Profile = SelectedNativeBackendProfile();
            result.CommunicationMode = SelectedCommunicationMode();
            string[] tokens = NativeProviderTokens(result.Profile);
            string[] fileHints = NativeProviderFileHints(result.Profile);

            try
            {
                AddNativeProviderJ2534Evidence(result, tokens);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("J2534 registry scan warning: " + ex.Message);
            }

            try
            {
                foreach (string root in NativeProviderCandidateRoots())
                {
                    if (!Directory.Exists(root))
                    {
                        continue;
                    }

                    // Probes the hint file names directly in the root. Further down, the same
                    // hints are probed inside each top-level subfolder whose name matches a token;
                    // the scan goes only one level deep.
                    foreach (string hint in fileHints)
                    {
                        try
                        {
                            string candidate = Path.Combine(root, hint);
                            if (File.Exists(candidate))
                            {
                                result.FileOrFolderDetected = true;
                                result.Evidence.Add("File: " + candidate);
                            }
                        }
                        catch { }
                    }

                    string[] directories = new string[0];
                    try
                    {
                        directories = Directory.GetDirectories(root);
                    }
                    catch { }
                    foreach (string dir in directories)
                    {
                        string dirName = Path.GetFileName(dir);
                        if (!NativeTextMatches(dirName, tokens))
                        {
                            continue;
                        }
                        result.FileOrFolderDetected = true;
                        result.Evidence.Add("Folder: " + dir);
                        // A hint file inside a matched folder only adds evidence. The folder match
                        // has already set FileOrFolderDetected.
                        foreach (string hint in fileHints)
                        {
                            try
                            {
                                string candidate = Path.Combine(dir, hint);
                                if (File.Exists(candidate))
                                {
                                    result.Evidence.Add("File: " + candidate);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Warnings.Add("File/folder scan warning: " + ex.Message);
            }

            try
            {
                // The COM scan runs only for the SDC/SD2 profile. Any serial port that Windows
                // lists counts as detection, whether or not a device is attached.
                if (string.Equals(result.Profile, NativeProfileSdcSd2, StringComparison.OrdinalIgnoreCase))
                {
                    string[] ports = System.IO.Ports.SerialPort.GetPortNames();
                    if (ports != null && ports.Length > 0)
                    {
                        result.FileOrFolderDetected = true;
                        result.Evidence.Add("COM ports visible to Windows: " + string.Join(", ", ports));
                    }
                }
            }
            catch (Exception ex)
            {
                result.Warnings.Add("COM scan warning: " + ex.Message);
            }

            // Either flag is enough. The status always says "Not verified" because only
            // installation evidence is checked; no communication with the device is tried.
            result.Detected = result.J2534ProviderDetected || result.FileOrFolderDetected;
            if (result.Detected)
            {
                result.Status = "Detected / Not verified";
                result.Summary = result.Profile + " native provider/backend evidence found. Driver installation remains customer-side; SDx will use only installed native/J2534 providers.";
            }
            else
            {
                result.Status = "Missing / Not verified";
                result.Summary = result.Profile + " native provider/backend was not found on this PC. Install the original/native driver/software first; SDx does not install drivers.";
            }

            return result;
        }

        /// <summary>
        /// Reads the 32-bit registry view of HKLM under the J2534 v04.04 PassThruSupport key, where
        /// each subkey is one device. All exceptions are swallowed here, so a registry failure
        /// leaves the result without J2534 evidence instead of adding a warning.
        /// </summary>
        private void AddNativeProviderJ2534Evidence(NativeProviderDetectionResult result, string[] tokens)
        {
            if (result == null)
            {
                return;
            }
            try
            {
                using (Microsoft.Win32.RegistryKey nativeRoot = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                using (Microsoft.Win32.RegistryKey key = nativeRoot.OpenSubKey("SOFTWARE\\PassThruSupport.04.04"))
                {
                    if (key == null)
                    {
                        return;
                    }
                    string[] names = key.GetSubKeyNames();
                    foreach (string name in names)
                    {
                        try
                        {
                            using (Microsoft.Win32.RegistryKey child = key.OpenSubKey(name))
                            {
                                if (child == null)
                                {
                                    continue;
                                }
                                // Falls back to the subkey name when there is no Name value. The
                                // subkey name is also part of the haystack, so it can match even
                                // when the values say nothing.
                                string deviceName = Convert.ToString(child.GetValue("Name") ?? name);
                                string library = Convert.ToString(child.GetValue("FunctionLibrary") ?? string.Empty);
                                string vendor = Convert.ToString(child.GetValue("Vendor") ?? string.Empty);
                                string haystack = deviceName + " " + library + " " + vendor + " " + name;
                                if (!NativeTextMatches(haystack, tokens))
                                {
                                    continue;
                                }
                                result.J2534ProviderDetected = true;
                                result.Evidence.Add("J2534 provider: " + deviceName + (string.IsNullOrWhiteSpace(library) ? string.Empty : " | " + library));
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs a full detection on every call and caches the result in _nativeProviderLastResult.
        /// The log gets at most 12 evidence lines and 6 warnings, while the grid shows up to 20
        /// evidence lines and every warning.
        /// </summary>
        private void RefreshNativeProviderStatus(bool showMessage)
        {
            _nativeProviderLastResult = DetectNativeProvider();
            NativeProviderDetectionResult result = _nativeProviderLastResult;
            if (_nativeProviderStatusLabel != null)
            {
                _nativeProviderStatusLabel.Text = "Native provider: " + result.Status;
            }
            PopulateNativeProviderGrid(result);
            AddInfoRow("native_provider", result.Profile + " - " + result.Status);
            AppendLog("Native Provider profile: " + result.Profile + " / " + result.Status);
            foreach (string item in result.Evidence.Take(12))
            {
                AppendLog("Native Provider evidence: " + item);
            }
            foreach (string warning in result.Warnings.Take(6))
            {
                AppendLog("Native Provider warning: " + warning);
            }
            if (showMessage)
            {
                MessageBox.Show(result.Summary, "Native Provider", MessageBoxButtons.OK, result.Detected ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Does nothing until BuildNativeProviderStatusPage has created the grid. A null result
        /// starts a fresh detection, but that result is not stored in _nativeProviderLastResult.
        /// </summary>
        private void PopulateNativeProviderGrid(NativeProviderDetectionResult r)
        {
            if (_nativeProviderGrid == null)
            {
                return;
            }
            _nativeProviderGrid.Rows.Clear();
            if (r == null)
            {
                r = DetectNativeProvider();
            }
            _nativeProviderGrid.Rows.Add("Communication mode", r.CommunicationMode, "J2534 stays the default runtime path unless Native Provider or Simulation is selected.");
            _nativeProviderGrid.Rows.Add("Backend profile", r.Profile, "Profiles: AMDS/MCS1, SDC/SD2 (COM), SD3/SDx (USB), LEO DigiTool.");
            _nativeProviderGrid.Rows.Add("Detection", r.Status, r.Summary);
            _nativeProviderGrid.Rows.Add("Driver boundary", "Customer-side", "SDx does not install, repair, or bundle interface drivers.");
            _nativeProviderGrid.Rows.Add("Live action/procedure state", "Unlocked", "Execution remains through the existing SDx SafetyGate/provider path; raw legacy files are not executed directly.");
            _nativeProviderGrid.Rows.Add("Raw legacy files", "Reference/import only", ".DEF/.PAR/.DTC/.ATT/.COD/.LST stay quarantined until converted and audited into SDx JSON.");
            _nativeProviderGrid.Rows.Add("Replay/log import", "Available", "Imports existing backend logs for review/demo; it does not send traffic.");

            // Only the first evidence row gets "Found" in the Status column, and evidence stops
            // after 20 rows. Warnings have no limit.
            int evidenceLine = 0;
            foreach (string item in r.Evidence)
            {
                _nativeProviderGrid.Rows.Add("Evidence", evidenceLine == 0 ? "Found" : string.Empty, item);
                evidenceLine++;
                if (evidenceLine >= 20)
                {
                    break;
                }
            }
            foreach (string warning in r.Warnings)
            {
                _nativeProviderGrid.Rows.Add("Warning", "Review", warning);
            }
        }

        /// <summary>
        /// Lays out a 44 px button row above a grid that fills the rest. Assigning
        /// _nativeProviderGrid here is what lets PopulateNativeProviderGrid write rows.
        /// </summary>
        private Control BuildNativeProviderStatusPage()
        {
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.RowCount = 2;
            root.ColumnCount = 1;
            root.Padding = new Padding(4);
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.FlowDirection = FlowDirection.LeftToRight;
            actions.WrapContents = false;
            actions.Padding = new Padding(0, 4, 0, 2);

            Button detect = MakeActionButton("Detect Native Provider", 170);
            detect.Click += delegate { RefreshNativeProviderStatus(true); };

            Button importReplay = MakeActionButton("Import Replay Log", 145);
            importReplay.Click += delegate { ImportNativeProviderReplayLog(); };

            actions.Controls.Add(detect);
            actions.Controls.Add(importReplay);

            root.Controls.Add(actions, 0, 0);

            _nativeProviderGrid = MakeGrid(new string[] { "Item", "Status", "Details" });
            // The column widths are set inside a try block, so a grid with fewer columns keeps its
            // default sizing instead of throwing.
            try
            {
                _nativeProviderGrid.Columns[0].Width = 180;
                _nativeProviderGrid.Columns[1].Width = 170;
                _nativeProviderGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            }
            catch { }
            root.Controls.Add(_nativeProviderGrid, 0, 1);

            return root;
        }
    }
}
