/*
 * Exercises the static Backend against a J2534 library that gcc compiles from j2534stub.c, and in
 * simulation mode. Every call returns JSON, which Parse turns into a dictionary; arrays are read
 * as IEnumerable of dictionaries. Connect performs the library open, the ISO9141 open and the
 * 5-baud init at 0x10 that the reading tests need first. Definition writes the ECU definition that
 * faults and live values are mapped against. The constructor and Dispose reset simulation and
 * close the backend so no connection carries into the next test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace JallaLix.Tests
{
    /// <summary>Backend against the stand-in J2534 library (built here with gcc) and in simulation.</summary>
    public class BackendTests : IDisposable
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// The library is compiled once, on first use, and shared by every test in this class.
        /// </summary>
        private static readonly Lazy<string> Library = new Lazy<string>(BuildStub);
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "jallalix-backend-" + Guid.NewGuid().ToString("N"));

        public BackendTests()
        {
            Directory.CreateDirectory(_dir);
            Backend.SetSimulation(false);
        }

        public void Dispose()
        {
            Backend.Close();
            Backend.SetSimulation(false);
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ConnectInitsAtTheKnownAddressAndWarnsAtAnUnknownOne()
        {
            Assert.True(Ok(Backend.OpenDll(Library.Value)));
            // Opening the already opened library again still reports ok.
            Assert.True(Ok(Backend.OpenDll(Library.Value)));
            Assert.True(Ok(Backend.TestIso9141(9600)));

            // At 0x33 the init is not confirmed, which counts as a warning; reads made afterwards
            // report that the init is not confirmed.
            var unknown = Parse(Backend.TryFiveBaud(0x33));
            Assert.False((bool)unknown["initOk"]);
            Assert.True((bool)unknown["warning"]);
            Assert.Contains("init is not confirmed", (string)Parse(Backend.ReadFaults(Definition("KWP71")))["message"]);

            // At 0x10 the init succeeds and the key bytes come back as spaced hex.
            var known = Parse(Backend.TryFiveBaud(0x10));
            Assert.True((bool)known["initOk"]);
            Assert.Equal("08 08", known["keyBytes"]);
            Assert.True(Backend.NativeAvailable);
            Assert.Equal(12.6m, Convert.ToDecimal(Parse(Backend.ReadBatteryVoltage())["volts"]));
        }

        [Fact]
        public void FaultsMapToDefinitionEntriesAndStayClearedAfterAClear()
        {
            string def = Definition("KWP71");
            Connect();
            var read = Parse(Backend.ReadFaults(def));
            Assert.True((bool)read["ok"]);
            var faults = ((IEnumerable)read["faults"]).Cast<Dictionary<string, object>>().ToList();
            // P0100 takes its description from the definition, while P0335 is not listed there and
            // gets the fallback text.
            Assert.Equal(new[] { "P0100", "P0335" }, faults.Select(f => (string)f["code"]));
            Assert.Equal("Air flow meter signal implausible", faults[0]["description"]);
            Assert.Equal("Fault code not in the ECU definition", faults[1]["description"]);

            // The clear counts only if all three flags hold: ok, the command sent and an ECU reply
            // seen.
            var clear = Parse(Backend.ClearFaultMemory(Json.Serialize(new Dictionary<string, object> { { "action", "clear-fault-memory" }, { "definitionPath", def } })));
            Assert.True((bool)clear["ok"] && (bool)clear["commandSent"] && (bool)clear["ecuResponseSeen"]);
            var after = Parse(Backend.ReadFaults(def));
            Assert.True((bool)after["ok"]);
            Assert.Empty((IEnumerable)after["faults"]);
        }

        [Fact]
        public void LiveValuesMapToParameterNames()
        {
            string def = Definition("ISO14230 KWP2000");
            Connect();
            var live = Parse(Backend.ReadLiveData(def));
            Assert.True((bool)live["ok"]);
            var values = ((IEnumerable)live["values"]).Cast<Dictionary<string, object>>().ToList();
            // Engine speed is keyed by address and Coolant temperature by id; the third parameter
            // has neither and is missing from the result.
            Assert.Equal(new[] { "Engine speed", "Coolant temperature" }, values.Select(v => (string)v["name"]));
            Assert.Equal(new[] { "805", "879" }, values.Select(v => (string)v["value"]));
            Assert.Equal("rpm", values[0]["unit"]);
        }

        [Fact]
        public void ActuatorRunsSendStartAndStopFrames()
        {
            Connect();
            // txHex lists the start and stop frames in that order, joined by " | ", and their
            // replies come back separately in rx and stopRx.
            var run = Parse(Backend.RunSafeFunction(Json.Serialize(new Dictionary<string, object> { { "startHex", "30 01 07 01" }, { "stopHex", "30 01 00" }, { "maxRunMs", 200 }, { "timeoutMs", 500 } })));
            Assert.True((bool)run["ok"] && (bool)run["commandSent"] && (bool)run["ecuResponseSeen"]);
            Assert.Equal("30 01 07 01 | 30 01 00", run["txHex"]);
            Assert.Equal("70 01 07 01", Hex(run["rx"]));
            Assert.Equal("70 01 00", Hex(run["stopRx"]));

            var kwp71 = Parse(Backend.RunActuatorKwp71(Json.Serialize(new Dictionary<string, object> { { "commandType", "04" }, { "payloadHex", "2A" }, { "trailer", "03" } })));
            Assert.True((bool)kwp71["commandSent"]);
            Assert.Equal("04 01 04 2A 03", kwp71["txHex"]);
            Assert.Equal("03 02 09 03", Hex(kwp71["rx"]));

            // With only a mode and no frames, nothing is transmitted, yet the call is ok with noTx
            // set.
            var noFrame = Parse(Backend.RunSafeFunction(Json.Serialize(new Dictionary<string, object> { { "mode", "backend-live-forward-required" } })));
            Assert.True((bool)noFrame["ok"] && (bool)noFrame["noTx"]);
            Assert.False((bool)noFrame["commandSent"]);
        }

        [Fact]
        public void CloseTwiceIsHarmlessAndAWrongLibraryFailsWithAMessage()
        {
            Connect();
            Assert.True(Ok(Backend.Close()));
            Assert.True(Ok(Backend.Close()));
            // After Close, NativeAvailable is false and reads ask for an ECU connection first.
            Assert.False(Backend.NativeAvailable);
            Assert.Contains("Connect ECU first", (string)Parse(Backend.ReadLiveData(Definition("KWP71")))["message"]);

            // A library path that does not exist gives ok false and a message instead of an
            // exception.
            var wrong = Parse(Backend.OpenDll(Path.Combine(_dir, "missing.so")));
            Assert.False((bool)wrong["ok"]);
            Assert.Contains("could not be loaded", (string)wrong["message"]);
        }

        [Fact]
        public void SimulationReadsTheDefinitionsFaultsAndNoneAfterAClear()
        {
            string def = Definition("KWP71");
            Backend.SetSimulation(true);
            var read = Parse(Backend.ReadFaults(def));
            Assert.True((bool)read["simulation"]);
            var faults = ((IEnumerable)read["faults"]).Cast<Dictionary<string, object>>().ToList();
            // In simulation both faults come from the definition, including P0200, which has a
            // name instead of a description, and the first one is marked current.
            Assert.Equal(new[] { "P0100", "P0200" }, faults.Select(f => (string)f["code"]));
            Assert.True((bool)faults[0]["current"]);

            // This clear request has no action key and still succeeds in simulation.
            Assert.True(Ok(Backend.ClearFaultMemory(Json.Serialize(new Dictionary<string, object> { { "definitionPath", def } }))));
            Assert.Empty((IEnumerable)Parse(Backend.ReadFaults(def))["faults"]);
        }

        /// <summary>
        /// Loads the library, opens ISO9141 at 9600 baud, then runs the 5-baud init at 0x10, the
        /// address the definition also names.
        /// </summary>
        private static void Connect()
        {
            Assert.True(Ok(Backend.OpenDll(Library.Value)));
            Assert.True(Ok(Backend.TestIso9141(9600)));
            Assert.True((bool)Parse(Backend.TryFiveBaud(0x10))["initOk"]);
        }

        /// <summary>
        /// Each call rewrites the same engine.json, so the latest call wins; only the protocol
        /// family varies.
        /// </summary>
        private string Definition(string family)
        {
            string path = Path.Combine(_dir, "engine.json");
            File.WriteAllText(path, "{\"vehicle\":\"Demo GT\",\"ecu\":\"Engine\",\"protocol\":{\"family\":\"" + family + "\",\"baud\":9600,\"address\":\"0x10\"},"
                + "\"parameters\":[{\"name\":\"Engine speed\",\"address\":\"0x01\",\"units\":\"rpm\"},{\"name\":\"Coolant temperature\",\"id\":3,\"units\":\"C\"},{\"name\":\"No address\"}],"
                + "\"faults\":[{\"code\":\"P0100\",\"description\":\"Air flow meter signal implausible\"},{\"code\":\"P0200\",\"name\":\"Injector circuit\"}]}");
            return path;
        }

        private static string BuildStub()
        {
            // The folder name carries the process id, so concurrent test processes each build
            // their own library.
            string dir = Path.Combine(Path.GetTempPath(), "jallalix-j2534-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dir);
            string lib = Path.Combine(dir, "libj2534stub.so");
            string source = Path.Combine(TestPaths.RepoRoot, "stubs", "j2534", "j2534stub.c");
            // Standard error is read to the end before WaitForExit so that a full pipe cannot
            // stall gcc, and its text becomes the assertion message if the build fails.
            using (Process gcc = Process.Start(new ProcessStartInfo("gcc", "-shared -fPIC -o \"" + lib + "\" \"" + source + "\"") { UseShellExecute = false, RedirectStandardError = true }))
            {
                string errors = gcc.StandardError.ReadToEnd();
                gcc.WaitForExit();
                Assert.True(gcc.ExitCode == 0, errors);
            }
            return lib;
        }

        private static bool Ok(string json)
        {
            return (bool)Parse(json)["ok"];
        }

        /// <summary>
        /// JSON objects deserialize to Dictionary&lt;string, object&gt;, which the casts in every
        /// test rely on.
        /// </summary>
        private static Dictionary<string, object> Parse(string json)
        {
            return (Dictionary<string, object>)Json.DeserializeObject(json);
        }

        private static string Hex(object frames)
        {
            // Joins the hex field of each frame with " | ", so frames "70 01" and "70 02" become
            // "70 01 | 70 02".
            return string.Join(" | ", ((IEnumerable)frames).Cast<Dictionary<string, object>>().Select(f => (string)f["hex"]));
        }
    }
}
