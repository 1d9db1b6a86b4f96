/*
 * Decides, for a function of the selected ECU, whether the program may transmit and receive, from
 * marker fields in that ECU's JSON definition. The constructor loads the brand's ecu-index.json
 * into a map from a trimmed "model|ecu" key to a definition file. Classify resolves that file,
 * reads and caches its markers on first use, and turns them into a decision. When no definition is
 * indexed, the result is direct communication.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace JallaLix
{
    public interface IBackendForwardProvider
    {
        BackendForwardDecision Classify(string sourceModel, string sourceEcuStem, string functionName);
    }

    /// <summary>The selection a forward decision is asked for.</summary>
    public sealed class BackendForwardContext
    {
        public string Brand;
        /// <summary>
        /// Classify tries SdxModel with SdxEcu first, and uses SourceModel with SourceEcuStem only
        /// when that first pair has no indexed, readable definition.
        /// </summary>
        public string SdxModel;
        public string MappedSdxModel;
        public string SourceModel;
        public string SourceEcuStem;
        public string SdxEcu;
        public string FunctionName;
    }

    public sealed class BackendForwardDecision
    {
        public string Classification;
        /// <summary>
        /// Both transmit flags always get the same value: false for BLOCKED and NOT_MAPPED_OBSERVE,
        /// true otherwise. RxAllowed is false only for BLOCKED.
        /// </summary>
        public bool RealTxAllowed;
        public bool FunctionTxAllowed;
        public bool RxAllowed;
        public string UiStateLabel;
        public string Reason;
    }

    /// <summary>
    /// Classifies a function of the selected ECU from the markers of its definition (protocol
    /// family, J2534 transport and protocol id, source-map folder, mapping status), found through
    /// the brand's ecu-index.json: BLOCKED sends and receives nothing, NOT_MAPPED only observes,
    /// a forward marker (BACKEND_FORWARD, SOURCE/LEO RAW, AMDS, 803DIAG, VEHICLE_COMMUNICATION)
    /// forwards live, and any other definition communicates directly.
    /// </summary>
    public sealed class BackendForwardOrchestrator : IBackendForwardProvider
    {
        private static readonly string[] ForwardMarkers = { "BACKEND_FORWARD", "SOURCE RAW", "LEO RAW", "AMDSRAWSOURCE", "BACKEND SOURCERAWSOURCE", "803DIAG", "VEHICLE_COMMUNICATION", "VEHICLE-COMMUNICATION" };
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly string _brandKey;
        private readonly string _dataRoot;
        private readonly Dictionary<string, string> _files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Caches null for a definition that failed to read, so a bad file is tried once and
        /// afterwards treated as unindexed.
        /// </summary>
        private readonly Dictionary<string, string> _markers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public BackendForwardOrchestrator(string brandKey, string brandDataRoot)
        {
            _brandKey = brandKey ?? string.Empty;
            _dataRoot = brandDataRoot ?? string.Empty;
            // This read is not wrapped, so a missing or malformed index throws out of the
            // constructor. An index without definitions leaves every classification on the direct
            // path.
            EcuIndex index = _json.Deserialize<EcuIndex>(File.ReadAllText(Path.Combine(_dataRoot, "ecu-index.json")));
            if (index == null || index.definitions == null) return;
            foreach (EcuDefIndexItem item in index.definitions)
            {
                // A later entry with the same vehicle and ecu overwrites an earlier one.
                if (item != null && !string.IsNullOrWhiteSpace(item.file)) _files[Key(item.vehicle, item.ecu)] = item.file;
            }
        }

        public BackendForwardDecision Classify(string sourceModel, string sourceEcuStem, string functionName)
        {
            // Only the source fields are set, so the first lookup uses the key "|". That key
            // matches only an index entry whose vehicle and ecu are both blank.
            return Classify(new BackendForwardContext { SourceModel = sourceModel, SourceEcuStem = sourceEcuStem, FunctionName = functionName });
        }

        public BackendForwardDecision Classify(BackendForwardContext context)
        {
            string markers = Markers(context.SdxModel, context.SdxEcu) ?? Markers(context.SourceModel, context.SourceEcuStem) ?? string.Empty;
            string function = context.FunctionName ?? string.Empty;
            // BLOCKED wins over NOT_MAPPED when both appear. Matching is by substring over all
            // five joined fields, so a marker can come from any of them.
            if (markers.Contains("BLOCKED")) return Decision("BLOCKED", false, false, "Blocked", _brandKey + " definition is BLOCKED: no vehicle communication for " + function + ".");
            if (markers.Contains("NOT_MAPPED")) return Decision("NOT_MAPPED_OBSERVE", false, true, "Not mapped - observe only", _brandKey + " definition is NOT_MAPPED: " + function + " is only observed, nothing is sent.");
            foreach (string marker in ForwardMarkers)
            {
                // Example: family "kwp", no j2534, folder "803Diag" and status "ok" join to
                // "KWP|||803DIAG|OK", which contains 803DIAG.
                if (markers.Contains(marker)) return Decision("SDX_LIVE_FORWARD", true, true, "Live forward", null);
            }
            return Decision("SDX_LIVE", true, true, string.Empty, null);
        }

        private static BackendForwardDecision Decision(string classification, bool tx, bool rx, string label, string reason)
        {
            return new BackendForwardDecision { Classification = classification, RealTxAllowed = tx, FunctionTxAllowed = tx, RxAllowed = rx, UiStateLabel = label, Reason = reason };
        }

        /// <summary>The joined, upper-cased marker fields of the indexed definition, or null when none is indexed or readable.</summary>
        private string Markers(string model, string ecu)
        {
            string file;
            if (!_files.TryGetValue(Key(model, ecu), out file)) return null;
            string markers;
            if (_markers.TryGetValue(file, out markers)) return markers;
            try
            {
                EcuDefinition def = _json.Deserialize<EcuDefinition>(File.ReadAllText(Path.Combine(_dataRoot, file)));
                // Null parts join as empty text, keeping all five slots. Upper-casing lets the
                // case-sensitive Contains checks in Classify match any spelling.
                markers = ((def.protocol == null ? null : def.protocol.family) + "|" + (def.j2534 == null ? null : def.j2534.transport) + "|" + (def.j2534 == null ? null : def.j2534.protocolId)
                    + "|" + (def.sourceMap == null ? null : def.sourceMap.folder) + "|" + def.mappingStatus).ToUpperInvariant();
            }
            catch
            {
                markers = null;
            }
            _markers[file] = markers;
            return markers;
        }

        private static string Key(string model, string ecu)
        {
            // For example, (" F12 ", null) becomes "F12|".
            return (model ?? string.Empty).Trim() + "|" + (ecu ?? string.Empty).Trim();
        }
    }
}
