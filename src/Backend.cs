/*
 * Exposes the diagnostic operations as static methods that each run under one lock and return a
 * serialized dictionary carrying at least ok and message. The expected call order is OpenDll,
 * TestIso9141, TryFiveBaud, then reads, clears and function runs. InitBlocked refuses ECU traffic
 * until a channel is open and the 5-baud init has succeeded. Definition files are loaded through a
 * cache checked against their write time. The nested Family class turns a definition's protocol
 * family into request frames, expected positive service bytes and parsing offsets. In simulation
 * most methods answer before touching J2534 state, building faults and values from the definition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace JallaLix
{
    /// <summary>
    /// The communication layer. Every member answers with a JSON object and never throws. In
    /// real mode it drives the selected J2534 04.04 library (Backend.J2534.cs); in simulation
    /// it answers reads and clears from the definition file it is given.
    /// Reads use the standard services of the definition's protocol family: KWP71 blocks
    /// (07 faults, 05 clear, 08 channel), ISO 14230 KWP2000 (18 faults, 14 clear, 21 local id)
    /// and otherwise ISO 9141-2 OBD (03 faults, 04 clear, 01 pid).
    /// </summary>
    public static partial class Backend
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Gate serializes every public call, because all J2534 handles, flags and the KWP71
        /// counter are static and shared.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Definition paths whose faults were cleared in simulation; SimulationFaults returns no
        /// faults for them. Case is ignored.
        /// </summary>
        private static readonly HashSet<string> SimulationClearedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Definition cache keyed by path, holding the file's last write time together with the
        /// parsed object.
        /// </summary>
        private static readonly Dictionary<string, Tuple<DateTime, EcuDefinition>> Definitions = new Dictionary<string, Tuple<DateTime, EcuDefinition>>(StringComparer.OrdinalIgnoreCase);
        private static bool _simulation;

        public static bool NativeAvailable
        {
            // True once a library is loaded and PassThruOpen has succeeded. No channel or ECU init
            // is required.
            get { return _library != IntPtr.Zero && _deviceOpen; }
        }

        public static string Version()
        {
            return Guard(delegate
            {
                return Result(true, "Managed J2534 04.04 backend " + typeof(Backend).Assembly.GetName().Version, "simulation", _simulation);
            });
        }

        public static string SetSimulation(bool on)
        {
            return Guard(delegate
            {
                _simulation = on;
                return Result(true, on ? "Simulation on" : "Simulation off", "simulation", on);
            });
        }

        public static string OpenDll(string dllPath)
        {
            return Guard(delegate
            {
                // In simulation no library is loaded and J2534 state is left untouched.
                if (_simulation) return SimulationOnly();
                if (string.IsNullOrWhiteSpace(dllPath)) return Result(false, "No J2534 library given.");
                // Asking again for the same path while the device is open only re-reads the
                // version strings. A different path first closes the channel, device and library
                // of the old one.
                if (_deviceOpen && string.Equals(_libraryPath, dllPath, StringComparison.Ordinal)) return OpenInfo("J2534 device already open");
                CloseJ2534();
                string error = LoadJ2534(dllPath);
                if (error != null) return Result(false, error, "dll", dllPath);
                // A null name asks the library for its default device. If opening fails, the
                // library is unloaded again, so NativeAvailable stays false.
                int rc = _open(IntPtr.Zero, out _deviceId);
                if (rc != 0)
                {
                    error = ErrorText("PassThruOpen", rc);
                    UnloadJ2534();
                    return Result(false, error, "dll", dllPath);
                }
                _deviceOpen = true;
                return OpenInfo("J2534 device open");
            });
        }

        public static string TestIso9141(uint baud)
        {
            return Guard(delegate
            {
                if (_simulation) return SimulationOnly();
                if (!_deviceOpen) return Result(false, "VCI not open. Check VCI first.");
                // Any earlier channel is disconnected first, which also clears the init flag.
                // Flags 0 selects the default channel options.
                CloseChannel();
                int rc = _connect(_deviceId, ProtocolIso9141, 0, baud, out _channelId);
                if (rc != 0) return Result(false, ErrorText("PassThruConnect", rc), "baud", baud);
                _channelOpen = true;
                // Loopback is turned off and a pass-all filter started. If either step fails, the
                // new channel is disconnected so no half-configured channel stays open.
                rc = SetLoopbackOff(_channelId);
                if (rc == 0) rc = StartPassAllFilter(_channelId);
                if (rc != 0)
                {
                    string error = ErrorText("ISO9141 channel setup", rc);
                    CloseChannel();
                    return Result(false, error, "baud", baud);
                }
                return Result(true, "ISO9141 channel open", "channelId", _channelId, "protocol", "ISO9141", "baud", baud);
            });
        }

        /// <summary>Listens on the open K-line channel and reads the battery voltage; nothing is sent.</summary>
        public static string KLineActivityProbe()
        {
            return Guard(delegate
            {
                if (_simulation) return SimulationOnly();
                if (!_channelOpen) return Result(false, "No ISO9141 channel open.");
                uint millivolts;
                // The voltage is best effort: a failed READ_VBATT gives volts null while the call
                // still reports ok. The frame count covers only non-echo frames seen within 100
                // ms.
                int rc = ReadVbatt(out millivolts);
                int frames = Read(100, false).Count;
                return Result(true, "K-line listened 100 ms", "rxFrames", frames, "volts", rc == 0 ? (object)Math.Round(millivolts / 1000.0, 2) : null);
            });
        }

        public static string TryFiveBaud(uint addr)
        {
            return Guard(delegate
            {
                // In simulation, init is reported as confirmed without any channel.
                if (_simulation) return SimulationOnly("initOk", true);
                // Only the low byte is shown and sent; for example, addr 0x133 shows as 0x33.
                string address = "0x" + (addr & 0xFF).ToString("X2");
                if (!_channelOpen) return Result(false, "No ISO9141 channel open. ECU not connected.", "initOk", false, "address", address);
                byte[] keys;
                int rc = FiveBaudInit(addr, out keys);
                _initOk = rc == 0;
                // Every attempt restarts the KWP71 block counter and records the address that
                // KWP2000 frames will target, even when the init fails. _initOk gates all later
                // ECU traffic.
                _kwCounter = 0;
                _ecuAddress = (byte)addr;
                if (!_initOk) return Result(false, "5-baud init not confirmed: " + ErrorText("FIVE_BAUD_INIT", rc), "initOk", false, "warning", true, "address", address);
                return Result(true, "5-baud init confirmed", "initOk", true, "address", address, "keyBytes", Hex(keys));
            });
        }

        /// <summary>Sends the family's idle frame (KWP71 ACK block, KWP2000 TesterPresent, OBD PID 00) and reports the answer.</summary>
        public static string ProtocolTrafficProbe(string family)
        {
            return Guard(delegate
            {
                if (_simulation) return SimulationOnly();
                string blocked = InitBlocked();
                if (blocked != null) return Result(false, blocked);
                Family f = Family.For(family);
                // needPositive is false, so silence from the ECU still counts as ok. Only a
                // transmit failure or a negative answer fails.
                return Exchange(f, f.Frame(f.Idle), "Protocol " + f.Name + " traffic probe", false);
            });
        }

        public static string ReadFaults(string definitionPath)
        {
            return Guard(delegate
            {
                EcuDefinition def = LoadDefinition(definitionPath);
                // Fault entries come from faults when it has items, else from faultcodes. A
                // missing definition gives an empty list, which simulation still accepts.
                List<FaultDef> entries = def == null ? new List<FaultDef>() : (def.faults != null && def.faults.Count > 0 ? def.faults : def.faultcodes ?? new List<FaultDef>());
                if (_simulation) return SimulationFaults(definitionPath, entries);
                string blocked = InitBlocked();
                if (blocked != null) return Result(false, blocked, "faults", new object[0]);
                if (def == null) return Result(false, "Definition file could not be read: " + definitionPath, "faults", new object[0]);
                Family f = Family.For(def.protocol == null ? null : def.protocol.family);
                // The family comes from the definition and defaults to OBD when no family is
                // named.
                byte[] tx = f.Frame(f.FaultRequest);
                string error = Write(tx);
                if (error != null) return Result(false, "Transmit failed: " + error, "noTx", true, "faults", new object[0]);
                // Only the first non-echo frame received within one second is used.
                byte[] rx = Read(1000, true).FirstOrDefault();
                byte[] body = rx == null ? null : f.Unframe(rx);
                // The reply starts as a failure carrying both hex dumps. It is returned as is when
                // no frame came, when the frame does not fit the family, or when its first service
                // byte is not the positive answer; in that last case the message shows the body.
                Dictionary<string, object> r = Result(false, "No fault data returned.", "commandSent", true, "ecuResponseSeen", rx != null, "txHex", Hex(tx), "rxHex", Hex(rx), "faults", new object[0]);
                if (body == null || body.Length == 0 || body[0] != f.FaultPositive)
                {
                    if (body != null) r["message"] = "ECU rejected the fault read: " + Hex(body);
                    return r;
                }
                List<Dictionary<string, object>> faults = new List<Dictionary<string, object>>();
                // Records start after FaultSkip bytes and are FaultRecord bytes long; a partial
                // trailing record is ignored. Example for OBD: 48 6B 10 43 01 33 00 00 unframes to
                // 43 01 33 00 00; after skipping 1, record 01 33 is kept and 00 00 is dropped.
                for (int i = f.FaultSkip; i + f.FaultRecord <= body.Length; i += f.FaultRecord)
                {
                    // 00 00 pads an OBD answer frame and is no fault.
                    int raw = (body[i] << 8) | body[i + 1];
                    if (raw == 0) continue;
                    // Only three-byte KWP2000 records have a status byte. A fault is current when
                    // both 0x60 bits are set: status E0 counts as current, status 20 does not.
                    faults.Add(FaultItem(entries, raw, f.FaultRecord > 2 && (body[i + 2] & 0x60) == 0x60));
                }
                r["ok"] = true;
                r["faults"] = faults;
                r["message"] = faults.Count == 0 ? "ECU reports no stored faults." : faults.Count + " fault(s) read.";
                return r;
            });
        }

        public static string ReadLiveData(string definitionPath)
        {
            return Guard(delegate
            {
                EcuDefinition def = LoadDefinition(definitionPath);
                List<ParameterDef> parameters = def == null || def.parameters == null ? new List<ParameterDef>() : def.parameters;
                if (_simulation) return SimulationLive(parameters);
                string blocked = InitBlocked();
                if (blocked != null) return Result(false, blocked, "values", new object[0]);
                if (def == null) return Result(false, "Definition file could not be read: " + definitionPath, "values", new object[0]);
                Family f = Family.For(def.protocol == null ? null : def.protocol.family);
                List<Dictionary<string, object>> values = new List<Dictionary<string, object>>();
                List<string> txs = new List<string>();
                List<string> rxs = new List<string>();
                // All parameters share a 2.5 s budget. Once it is used up, the remaining
                // parameters are skipped without sending.
                DateTime budget = DateTime.UtcNow.AddMilliseconds(2500);
                foreach (ParameterDef p in parameters)
                {
                    int id;
                    // The address, or else the id, is parsed as in TryParseId, and parameters that
                    // do not parse are skipped. Only the low 8 bits of the number go into the
                    // request.
                    if (p == null || !TryParseId(p.address ?? p.id, out id) || DateTime.UtcNow > budget) continue;
                    byte[] tx = f.Frame(f.DataRequest((byte)id));
                    // A transmit failure skips only this parameter; txs records only the frames
                    // that went out.
                    if (Write(tx) != null) continue;
                    txs.Add(Hex(tx));
                    byte[] rx = Read(300, true).FirstOrDefault();
                    byte[] body = rx == null ? null : f.Unframe(rx);
                    if (body == null || body.Length <= f.DataSkip || body[0] != f.DataPositive) continue;
                    rxs.Add(Hex(rx));
                    long raw = 0;
                    // The bytes after DataSkip are joined big-endian into one unscaled number. For
                    // example, OBD body 41 0C 1A F8 gives 0x1AF8 = 6904.
                    for (int i = f.DataSkip; i < body.Length; i++) raw = (raw << 8) | body[i];
                    values.Add(Map("name", p.name, "value", raw.ToString(CultureInfo.InvariantCulture), "unit", p.units, "address", FormatValue(p.address ?? p.id)));
                }
                // ok needs at least one value. commandSent and ecuResponseSeen tell a silent ECU
                // apart from a case where nothing was sent.
                return Result(values.Count > 0, values.Count > 0 ? values.Count + " parameter(s) read." : "No live parameter data returned.", "commandSent", txs.Count > 0, "ecuResponseSeen", rxs.Count > 0, "txHex", string.Join(" | ", txs), "rxHex", string.Join(" | ", rxs), "values", values);
            });
        }

        public static string ClearFaultMemory(string requestJson)
        {
            return Guard(delegate
            {
                Dictionary<string, object> request = ParseRequest(requestJson);
                string path = Text(request, "definitionPath");
                if (_simulation)
                {
                    // An empty path is not recorded, so a simulated clear without a path hides no
                    // faults.
                    if (path.Length > 0) SimulationClearedPaths.Add(path);
                    return Result(true, "Simulation: fault memory clear simulated; no ECU traffic.", "simulation", true, "noTx", true, "commandSent", false);
                }
                string blocked = InitBlocked();
                if (blocked != null) return Result(false, blocked);
                EcuDefinition def = LoadDefinition(path);
                Family f = Family.For(def == null || def.protocol == null ? null : def.protocol.family);
                // Explicit hex, from clearHex or else startHex, is sent unchanged without framing.
                // Only when neither is given is the family's clear request built; an unreadable
                // definition falls back to the OBD frame.
                string clearHex = Text(request, "clearHex").Length > 0 ? Text(request, "clearHex") : Text(request, "startHex");
                byte[] tx = clearHex.Length > 0 ? ParseHex(clearHex) : f.Frame(f.ClearRequest);
                // needPositive is true, so a clear with no answer is reported as failed.
                return Exchange(f, tx, "Fault memory clear", true);
            });
        }

        public static string RunSafeFunction(string requestJson)
        {
            return Guard(delegate
            {
                Dictionary<string, object> request = ParseRequest(requestJson);
                // startHex is sent exactly as given. Run refuses to send while init is not
                // confirmed.
                return Run(request, ParseHex(Text(request, "startHex")));
            });
        }

        /// <summary>Sends the KWP71 block commandType + payloadHex + trailer, with its length and counter bytes in front.</summary>
        public static string RunActuatorKwp71(string requestJson)
        {
            return Guard(delegate
            {
                Dictionary<string, object> request = ParseRequest(requestJson);
                // The three fields are joined with spaces, and ParseHex drops every non-hex
                // character. Example: commandType 30, payload 01 02 and trailer 03 with counter 4
                // give 05 05 30 01 02 03. An empty block is passed unwrapped, so Run reports that
                // nothing was sent.
                byte[] block = ParseHex(Text(request, "commandType") + " " + Text(request, "payloadHex") + " " + Text(request, "trailer"));
                return Run(request, block.Length == 0 ? block : Family.Kwp71.Wrap(block));
            });
        }

        public static string ReadBatteryVoltage()
        {
            return Guard(delegate
            {
                if (_simulation) return SimulationOnly();
                // Needs only an open device, not a channel.
                if (!_deviceOpen) return Result(false, "VCI not open.");
                uint millivolts;
                int rc = ReadVbatt(out millivolts);
                if (rc != 0) return Result(false, ErrorText("READ_VBATT", rc));
                // Millivolts are rounded to two decimal volts; for example, 13812 mV gives 13.81.
                return Result(true, "Battery voltage read", "volts", Math.Round(millivolts / 1000.0, 2));
            });
        }

        public static string Close()
        {
            return Guard(delegate
            {
                // The message only tells whether a library was loaded; everything is closed either
                // way.
                bool wasOpen = _library != IntPtr.Zero;
                CloseJ2534();
                return Result(true, wasOpen ? "J2534 closed" : "Nothing open");
            });
        }

        private static Dictionary<string, object> Run(Dictionary<string, object> request, byte[] start)
        {
            if (_simulation) return SimulationOnly();
            string blocked = InitBlocked();
            if (blocked != null) return Result(false, blocked);
            // An empty start frame means there is no command: the result is ok with noTx set.
            if (start.Length == 0) return Result(true, "No verified function frame; nothing transmitted. Backend live-forward is required for this function.", "noTx", true, "commandSent", false);
            string error = Write(start);
            if (error != null) return Result(false, "Transmit failed: " + error, "noTx", true, "txHex", Hex(start));
            // timeoutMs is clamped to 100..3000 ms with default 1000, and maxRunMs to 0..2500 ms
            // with default 0. Number treats zero or negative values as missing, so timeoutMs 50
            // becomes 100 and 9000 becomes 3000.
            int timeoutMs = Math.Max(100, Math.Min(3000, Number(request, "timeoutMs", 1000)));
            int maxRunMs = Math.Max(0, Math.Min(2500, Number(request, "maxRunMs", 0)));
            // The run window starts right after the start frame goes out, so time spent waiting
            // for the first answer counts against it.
            DateTime runEnd = DateTime.UtcNow.AddMilliseconds(maxRunMs);
            List<byte[]> rx = Read(timeoutMs, true);
            TimeSpan rest = runEnd - DateTime.UtcNow;
            if (rest > TimeSpan.Zero) Thread.Sleep(rest);
            // After the window, frames already buffered are drained without waiting.
            rx.AddRange(Read(0, false));
            byte[] stop = ParseHex(Text(request, "stopHex"));
            List<byte[]> stopRx = new List<byte[]>();
            // The stop frame is sent only when one is given, and its answer is read with the same
            // timeout. A failed stop makes the whole result fail.
            string stopError = stop.Length == 0 ? null : Write(stop);
            if (stop.Length > 0 && stopError == null) stopRx = Read(timeoutMs, true);
            // A negative answer to the start frame fails the result. Answers to the stop frame are
            // reported but not judged.
            bool rejected = rx.Any(IsNegative);
            string message = stopError != null ? "Command transmitted, but the stop command failed: " + stopError
                : rejected ? "Command transmitted; the ECU rejected it. Check ECU response."
                : rx.Count > 0 ? "Command transmitted; check ECU response and vehicle reaction."
                : "Command transmitted; no ECU response seen. Check ECU response and vehicle reaction.";
            return Result(stopError == null && !rejected, message, "commandSent", true, "noTx", false, "ecuResponseSeen", rx.Count > 0,
                "txHex", Hex(start) + (stop.Length > 0 ? " | " + Hex(stop) : string.Empty),
                "rx", rx.Select(b => Map("hex", Hex(b))).ToList(), "stopRx", stopRx.Select(b => Map("hex", Hex(b))).ToList());
        }

        private static Dictionary<string, object> Exchange(Family f, byte[] tx, string what, bool needPositive)
        {
            string error = Write(tx);
            if (error != null) return Result(false, what + ": transmit failed: " + error, "noTx", true, "txHex", Hex(tx));
            byte[] rx = Read(1000, true).FirstOrDefault();
            // An answer that is not negative is ok. No answer is ok only when needPositive is
            // false. A negative answer always fails.
            bool ok = rx != null && !IsNegative(rx);
            string message = rx == null ? what + " transmitted; no ECU response. Check ECU response." : ok ? what + " transmitted; ECU answered." : what + " transmitted; the ECU rejected it.";
            return Result(ok || (!needPositive && rx == null), message, "family", f.Name, "commandSent", true, "noTx", false, "ecuResponseSeen", rx != null, "txHex", Hex(tx), "rxHex", Hex(rx));
        }

        private static bool IsNegative(byte[] frame)
        {
            // && binds before ||, so there are three tests: a 7F first byte (a negative answer
            // without header), a 7F after a three-byte header, or a KWP71 block whose title byte
            // is 0A.
            return frame.Length > 0 && frame[0] == 0x7F || frame.Length > 3 && frame[3] == 0x7F || Family.Kwp71.IsBlock(frame) && frame[2] == 0x0A;
        }

        private static string InitBlocked()
        {
            // Returns the message for the first missing step, or null when ECU traffic may be
            // sent.
            if (!_channelOpen) return "ECU not connected. Connect ECU first.";
            return _initOk ? null : "ECU init is not confirmed. Connect ECU first.";
        }

        private static Dictionary<string, object> OpenInfo(string message)
        {
            System.Text.StringBuilder firmware = new System.Text.StringBuilder(80), dll = new System.Text.StringBuilder(80), api = new System.Text.StringBuilder(80);
            // The three version strings are left empty when PassThruReadVersion fails; the open
            // still counts as ok.
            int rc = _readVersion(_deviceId, firmware, dll, api);
            return Result(true, message, "dll", _libraryPath, "deviceId", _deviceId, "firmware", rc == 0 ? firmware.ToString() : string.Empty, "dllVersion", rc == 0 ? dll.ToString() : string.Empty, "apiVersion", rc == 0 ? api.ToString() : string.Empty);
        }

        private static Dictionary<string, object> FaultItem(List<FaultDef> entries, int raw, bool present)
        {
            // Builds the SAE text from two bytes: bits 15-14 pick P, C, B or U, bits 13-12 give
            // the next digit, and the low 12 bits give three hex digits. For example, 0x0133 gives
            // P0133 and 0xC123 gives U0123.
            string sae = "PCBU"[(raw >> 14) & 3] + ((raw >> 12) & 3).ToString() + (raw & 0xFFF).ToString("X3");
            // The first definition entry whose code, id or address matches is used. Without a
            // match, the SAE text is reported with a fixed description.
            FaultDef match = entries.FirstOrDefault(e => e != null && SameCode(FormatValue(e.code ?? e.id ?? e.address), raw, sae));
            return Map("code", match == null ? sae : FormatValue(match.code ?? match.id ?? match.address),
                "description", match == null ? "Fault code not in the ECU definition" : match.description ?? match.name,
                "status", present ? "Current" : "Stored", "current", present,
                "details", match == null ? null : match.details, "translations", match == null ? null : match.translations);
        }

        private static bool SameCode(string key, int raw, string sae)
        {
            int number;
            // A key matches by SAE text ignoring case or by its parsed number, so P0133, 0x0133,
            // 133h and 307 all match raw 0x0133.
            return string.Equals(key, sae, StringComparison.OrdinalIgnoreCase) || (TryParseId(key, out number) && number == raw);
        }

        // ---- Simulation ----

        private static Dictionary<string, object> SimulationOnly(params object[] extra)
        {
            Dictionary<string, object> r = Result(true, "Simulation: no ECU traffic.", "simulation", true, "noTx", true, "commandSent", false);
            // Extra pairs overwrite the standard keys, as TryFiveBaud does with initOk.
            for (int i = 0; i + 1 < extra.Length; i += 2) r[(string)extra[i]] = extra[i + 1];
            return r;
        }

        private static Dictionary<string, object> SimulationFaults(string path, List<FaultDef> entries)
        {
            List<Dictionary<string, object>> faults = new List<Dictionary<string, object>>();
            // A path cleared in simulation yields no faults; a null path is looked up as empty
            // text.
            if (!SimulationClearedPaths.Contains(path ?? string.Empty))
            {
                // At most three entries are shown, skipping catalogue markers. The first is
                // Current and the rest Stored, and rxHex carries the count in hex, e.g. SIM 43 02.
                foreach (FaultDef e in entries.Where(e => e != null && !SourceOnlyMarker(e)).Take(3))
                {
                    bool first = faults.Count == 0;
                    faults.Add(Map("code", FormatValue(e.code ?? e.id ?? e.address), "description", e.description ?? e.name, "status", first ? "Current" : "Stored", "current", first, "details", e.details, "translations", e.translations));
                }
            }
            string message = faults.Count == 0 ? "Simulation: no fault data returned" : "Simulation: " + faults.Count + " fault(s) from the ECU definition.";
            return Result(true, message, "simulation", true, "noTx", true, "commandSent", false, "txHex", "SIM 03", "rxHex", "SIM 43 " + faults.Count.ToString("X2"), "faults", faults);
        }

        private static bool SourceOnlyMarker(FaultDef e)
        {
            // Null fields add nothing to the joined text, so a marker in any single field is
            // enough.
            string text = (e.description + " " + e.name + " " + e.status + " " + e.details).ToUpperInvariant();
            return text.Contains("DTC SOURCE") || text.Contains("LEO_DTC_SOURCE") || text.Contains("DTC CATALOG");
        }

        /// <summary>A plausible value per unit with a small wobble over time.</summary>
        private static Dictionary<string, object> SimulationLive(List<ParameterDef> parameters)
        {
            // wobble runs between -1 and 1 with a period of 6π, about 18.8 s, so rpm moves between
            // 825 and 875.
            double wobble = Math.Sin(DateTime.Now.TimeOfDay.TotalSeconds / 3.0);
            List<Dictionary<string, object>> values = new List<Dictionary<string, object>>();
            foreach (ParameterDef p in parameters.Where(p => p != null))
            {
                string unit = (p.units ?? string.Empty).Trim().ToLowerInvariant();
                // Units are compared trimmed and lowercased. Any unit ending in c counts as a
                // temperature and is checked before the others, and unknown units give 1.
                double value = unit == "rpm" ? 850 + 25 * wobble
                    : unit.EndsWith("c") ? 88 + wobble
                    : unit == "v" ? 13.8 + 0.1 * wobble
                    : unit == "%" ? 12.5 + wobble
                    : unit == "km/h" ? 0
                    : unit == "bar" ? 3.5 + 0.05 * wobble
                    : unit == "ms" ? 2.4 + 0.1 * wobble
                    : 1;
                values.Add(Map("name", p.name, "value", value.ToString("0.##", CultureInfo.InvariantCulture), "unit", p.units, "address", FormatValue(p.address ?? p.id)));
            }
            // ok needs at least one parameter.
            return Result(values.Count > 0, values.Count > 0 ? "Simulation: " + values.Count + " value(s)." : "Simulation: no live parameter data returned", "simulation", true, "noTx", true, "commandSent", false, "values", values);
        }

        // ---- Helpers ----

        private static string Guard(Func<Dictionary<string, object>> body)
        {
            // The lock is held during serialization too. Any exception from the body becomes an ok
            // false reply, so callers always receive JSON.
            lock (Gate)
            {
                try
                {
                    return Json.Serialize(body());
                }
                catch (Exception ex)
                {
                    return Json.Serialize(Result(false, "Backend error: " + ex.Message));
                }
            }
        }

        private static Dictionary<string, object> Result(bool ok, string message, params object[] pairs)
        {
            Dictionary<string, object> r = Map(pairs);
            // ok and message are set after the pairs, so they overwrite those keys if a pair used
            // them.
            r["ok"] = ok;
            r["message"] = message;
            return r;
        }

        private static Dictionary<string, object> Map(params object[] pairs)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            // Pairs are read as key, value in order. A trailing key without a value is dropped,
            // and a non-string key throws an InvalidCastException.
            for (int i = 0; i + 1 < pairs.Length; i += 2) r[(string)pairs[i]] = pairs[i + 1];
            return r;
        }

        private static Dictionary<string, object> ParseRequest(string json)
        {
            // JSON that is not an object gives an empty request. Malformed JSON throws, and Guard
            // reports the error.
            return string.IsNullOrWhiteSpace(json) ? new Dictionary<string, object>() : Json.DeserializeObject(json) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        private static string Text(Dictionary<string, object> request, string key)
        {
            object value;
            // Missing or null keys read as empty text. Values are converted invariantly and
            // trimmed.
            return request.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture).Trim() : string.Empty;
        }

        private static int Number(Dictionary<string, object> request, string key, int fallback)
        {
            int n;
            // Zero, negative or unparsable values fall back to the default, so a request cannot
            // ask for 0.
            return int.TryParse(Text(request, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 0 ? n : fallback;
        }

        private static EcuDefinition LoadDefinition(string path)
        {
            // A missing file gives null without throwing. An existing file is reparsed only when
            // its last write time differs from the cached one.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            DateTime stamp = File.GetLastWriteTimeUtc(path);
            Tuple<DateTime, EcuDefinition> cached;
            if (Definitions.TryGetValue(path, out cached) && cached.Item1 == stamp) return cached.Item2;
            EcuDefinition def = Json.Deserialize<EcuDefinition>(File.ReadAllText(path));
            Definitions[path] = Tuple.Create(stamp, def);
            return def;
        }

        private static string FormatValue(object value)
        {
            // Null becomes empty text, and numbers keep invariant formatting.
            return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>"0x1A" and "1Ah" are hex, other text and numbers decimal.</summary>
        internal static bool TryParseId(object value, out int id)
        {
            string s = FormatValue(value);
            // Examples: 0x1A and 1Ah give 26, plain 26 gives 26, and empty text fails.
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return int.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out id);
            if (s.EndsWith("h", StringComparison.OrdinalIgnoreCase)) return int.TryParse(s.Substring(0, s.Length - 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out id);
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
        }

        private static byte[] ParseHex(string hex)
        {
            // Every non-hex character is dropped and the remaining digits are read in pairs. An
            // odd last digit is ignored, so 7F 1 gives the single byte 7F.
            string digits = new string((hex ?? string.Empty).Where(Uri.IsHexDigit).ToArray());
            byte[] bytes = new byte[digits.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = byte.Parse(digits.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return bytes;
        }

        private static string Hex(byte[] bytes)
        {
            // Null gives empty text, so absent frames serialize as an empty hex field.
            return bytes == null ? string.Empty : string.Join(" ", bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>Frames and services of one protocol family.</summary>
        private sealed class Family
        {
            /// <summary>
            /// Header is null for KWP71, which uses blocks instead. FaultSkip and DataSkip count
            /// the bytes before the first record or value, and FaultRecord is the length of one
            /// fault record.
            /// </summary>
            public static readonly Family Kwp71 = new Family { Name = "KWP71", FaultRequest = new byte[] { 0x07 }, FaultPositive = 0xFC, FaultSkip = 1, FaultRecord = 2, ClearRequest = new byte[] { 0x05 }, DataService = 0x08, DataPositive = 0xFB, DataSkip = 1, Idle = new byte[] { 0x09 } };
            public static readonly Family Kwp2000 = new Family { Name = "KWP2000", Header = new byte[] { 0x80, 0x10, 0xF1 }, FaultRequest = new byte[] { 0x18, 0x00, 0xFF, 0x00 }, FaultPositive = 0x58, FaultSkip = 2, FaultRecord = 3, ClearRequest = new byte[] { 0x14, 0xFF, 0x00 }, DataService = 0x21, DataPositive = 0x61, DataSkip = 2, Idle = new byte[] { 0x3E } };
            public static readonly Family Obd = new Family { Name = "ISO9141-2", Header = new byte[] { 0x68, 0x6A, 0xF1 }, FaultRequest = new byte[] { 0x03 }, FaultPositive = 0x43, FaultSkip = 1, FaultRecord = 2, ClearRequest = new byte[] { 0x04 }, DataService = 0x01, DataPositive = 0x41, DataSkip = 2, Idle = new byte[] { 0x01, 0x00 } };

            public string Name;
            public byte[] Header;
            public byte[] FaultRequest;
            public byte FaultPositive;
            public int FaultSkip;
            public int FaultRecord;
            public byte[] ClearRequest;
            public byte DataService;
            public byte DataPositive;
            public int DataSkip;
            public byte[] Idle;

            public static Family For(string family)
            {
                // KWP71 is tested before plain KWP because its name also contains KWP. Anything
                // else, null included, is treated as ISO 9141-2 OBD.
                string f = (family ?? string.Empty).ToUpperInvariant();
                if (f.Contains("KWP71") || f.Contains("KW71")) return Kwp71;
                return f.Contains("KWP") || f.Contains("14230") ? Kwp2000 : Obd;
            }

            public byte[] DataRequest(byte id)
            {
                // For example, OBD with id 0C gives 01 0C, which Frame turns into 68 6A F1 01 0C.
                return new byte[] { DataService, id };
            }

            /// <summary>KWP71: [length counter title data.. 03]; others: header (KWP2000: length in the format byte, the init address as target) + service.</summary>
            public byte[] Frame(byte[] service)
            {
                // KWP71 gets the end byte 03 and is then wrapped: fault request 07 with counter 0
                // gives 03 01 07 03.
                if (Header == null) return Wrap(service.Concat(new byte[] { 0x03 }).ToArray());
                byte[] frame = Header.Concat(service).ToArray();
                // The KWP2000 format byte carries the service length and the second byte the init
                // address. Fault request 18 00 FF 00 to address 0x11 gives 84 11 F1 18 00 FF 00.
                if (this == Kwp2000)
                {
                    frame[0] = (byte)(0x80 | service.Length);
                    frame[1] = _ecuAddress;
                }
                return frame;
            }

            /// <summary>Puts the KWP71 length and block counter in front of title, data and end byte.</summary>
            public byte[] Wrap(byte[] block)
            {
                // The length byte counts counter, title, data and end byte. The prefix ++ advances
                // the shared counter before it is used, and the counter wraps from 255 to 0.
                return new byte[] { (byte)(block.Length + 1), ++_kwCounter }.Concat(block).ToArray();
            }

            public bool IsBlock(byte[] frame)
            {
                // A block has at least four bytes, a first byte equal to the remaining length and
                // a last byte of 03.
                return frame.Length >= 4 && frame[0] == frame.Length - 1 && frame[frame.Length - 1] == 0x03;
            }

            /// <summary>The service answer without header (or the KWP71 title and data); null when the frame is not of this family.</summary>
            public byte[] Unframe(byte[] frame)
            {
                if (Header == null)
                {
                    if (!IsBlock(frame)) return null;
                    // The ECU's counter is taken over, so the next Wrap continues from it.
                    _kwCounter = frame[1];
                    // Length, counter and end byte are stripped: 05 02 FC 01 33 03 gives FC 01 33.
                    return frame.Skip(2).Take(frame.Length - 3).ToArray();
                }
                // Other families drop the three header bytes; a frame of three bytes or fewer
                // gives null.
                return frame.Length > 3 ? frame.Skip(3).ToArray() : null;
            }
        }
    }
}
