/*
 * Plain data types filled by JavaScriptSerializer from the catalogue and ECU definition JSON files
 * and from backend results. Apart from ToString, they hold no logic. A key missing from the JSON
 * leaves its property at the default: null for strings, lists and objects, false for bools and 0
 * for ints. Vehicles list their catalogue ECUs, and each EcuDefinition gathers one ECU's protocol,
 * J2534, source-map, parameter, fault, actuator and procedure data. BackendForwardOrchestrator
 * reads only five marker fields from it.
 */
using System.Collections.Generic;

namespace JallaLix
{
    /// <summary>
    /// Data-file and backend-result types, read by JavaScriptSerializer: property names are the JSON keys.
    /// </summary>
    public sealed class VehicleItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public string source { get; set; }
        public string sourceGroup { get; set; }
        /// <summary>
        /// A single sourceGroup and a list of groups come from separate keys, and nothing here
        /// merges them.
        /// </summary>
        public List<string> sourceGroups { get; set; }
        /// <summary>
        /// False when the key is absent.
        /// </summary>
        public bool hiddenAlias { get; set; }
        public List<EcuCatalogItem> ecus { get; set; }
        /// <summary>
        /// A vehicle can carry its own brand key, display name and data root. Each one is null when
        /// the JSON lacks that key.
        /// </summary>
        public string brandKey { get; set; }
        public string brandDisplayName { get; set; }
        public string dataRoot { get; set; }

        /// <summary>
        /// Returns the name, or empty text when the name is null, so converting a vehicle to a
        /// string never yields null.
        /// </summary>
        public override string ToString()
        {
            return name ?? string.Empty;
        }
    }

    public sealed class EcuCatalogItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public string dir { get; set; }
        public string files { get; set; }
        public string helpDir { get; set; }
        /// <summary>
        /// Here iso1 and iso2 are text, while LineInfo uses the same names for flags, so the same
        /// key names carry different types in the two objects.
        /// </summary>
        public string iso1 { get; set; }
        public string iso2 { get; set; }
        public LineInfo lines { get; set; }
        /// <summary>
        /// A single VIN prefix and a list of prefixes are separate keys.
        /// </summary>
        public string vinPrefix { get; set; }
        public List<string> vinPrefixes { get; set; }

        public override string ToString()
        {
            return name ?? string.Empty;
        }
    }

    /// <summary>
    /// Four flags, one per line kind, each false when absent.
    /// </summary>
    public sealed class LineInfo
    {
        public bool iso1 { get; set; }
        public bool iso2 { get; set; }
        public bool can { get; set; }
        public bool rs232 { get; set; }
    }

    public sealed class EcuDefinition
    {
        public string vehicle { get; set; }
        public string ecu { get; set; }
        /// <summary>
        /// The fifth marker field. After upper-casing, a value containing BLOCKED or NOT_MAPPED
        /// decides the classification ahead of every forward marker.
        /// </summary>
        public string mappingStatus { get; set; }
        public string backendVehicle { get; set; }
        public string leoVehicle { get; set; }
        public string leoEcuStem { get; set; }
        public string amdsVehicle { get; set; }
        public string amdsEcuStem { get; set; }
        public string sourceVehicle { get; set; }
        public string sourceEcuStem { get; set; }
        /// <summary>
        /// Any of these three objects may be null, and the marker builder tests each one before
        /// reading it.
        /// </summary>
        public ProtocolDef protocol { get; set; }
        public J2534Def j2534 { get; set; }
        public SourceMapDef sourceMap { get; set; }
        public List<ParameterDef> parameters { get; set; }
        public List<FaultDef> faults { get; set; }
        /// <summary>
        /// Two keys share the same item type. Both lists are kept as read, and the same holds for
        /// actuators and activeDiagnoses.
        /// </summary>
        public List<FaultDef> faultcodes { get; set; }
        public Dictionary<string, List<string>> faultLanguageMap { get; set; }
        public List<ActuatorDef> actuators { get; set; }
        public List<ActuatorDef> activeDiagnoses { get; set; }
        public List<CycleDef> cycles { get; set; }
        public List<BackendProcedureDef> procedures { get; set; }
    }

    public sealed class J2534Def
    {
        public string transport { get; set; }
        /// <summary>
        /// transport and protocolId are the second and third marker fields. They are upper-cased
        /// and searched for forward markers.
        /// </summary>
        public string protocolId { get; set; }
        public string initType { get; set; }
        /// <summary>
        /// 0 when absent.
        /// </summary>
        public int baud { get; set; }
        /// <summary>
        /// Declared as object, so the JSON may give a number or a string. The property holds
        /// whatever value the serializer built for it.
        /// </summary>
        public object slowInitAddress { get; set; }
    }

    public sealed class SourceMapDef
    {
        /// <summary>
        /// The fourth marker field, so a folder named 803Diag, for example, makes the function
        /// forward live.
        /// </summary>
        public string folder { get; set; }
        public string rawStem { get; set; }
        public string backendRawStem { get; set; }
        public string leoRawStem { get; set; }
        public string amdsRawStem { get; set; }
        public string sourceRawStem { get; set; }
        public List<string> menusEnglish { get; set; }
        public List<string> screensEnglish { get; set; }
        public List<string> testerStringsEnglish { get; set; }
        /// <summary>
        /// Keyed by the language names the JSON uses. Each value holds that language's menu,
        /// screen, tester and error strings.
        /// </summary>
        public Dictionary<string, OriginalLangData> originalLanguages { get; set; }
    }

    public sealed class OriginalLangData
    {
        public List<string> menus { get; set; }
        public List<string> screens { get; set; }
        public List<string> tester { get; set; }
        public List<string> errors { get; set; }
    }

    public sealed class ParameterDef
    {
        public string name { get; set; }
        /// <summary>
        /// id and address are object-typed so the JSON may carry numbers or strings. Callers must
        /// test the runtime type before using them.
        /// </summary>
        public object id { get; set; }
        public object address { get; set; }
        public string units { get; set; }
        public string type { get; set; }
        public string general { get; set; }

        public override string ToString()
        {
            return name ?? string.Empty;
        }
    }

    public sealed class FaultDef
    {
        /// <summary>
        /// code, id and address accept numbers or text in the same way as in ParameterDef.
        /// </summary>
        public object code { get; set; }
        public object id { get; set; }
        public object address { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string source { get; set; }
        public string status { get; set; }
        public string section { get; set; }
        public string comment { get; set; }
        public string details { get; set; }
        public string referenceDetails { get; set; }
        public string general { get; set; }
        public string help { get; set; }
        public string guide { get; set; }
        /// <summary>
        /// Both maps take whatever keys the JSON gives. They are null when absent, not empty.
        /// </summary>
        public Dictionary<string, string> translations { get; set; }
        public Dictionary<string, string> guideTranslations { get; set; }
    }

    public sealed class ActuatorDef
    {
        public string name { get; set; }
        public object id { get; set; }
        public string section { get; set; }
        public string type { get; set; }
        public string funz { get; set; }
        public string general { get; set; }
        public string source { get; set; }
        /// <summary>
        /// False when absent.
        /// </summary>
        public bool locked { get; set; }
        public string status { get; set; }
        public string comment { get; set; }
        public Dictionary<string, string> translations { get; set; }
        public List<string> outcomes { get; set; }
        public string tier { get; set; }
        public string safety { get; set; }
        public string grid_status { get; set; }
        public string module_class { get; set; }
        public string selector { get; set; }
        /// <summary>
        /// Selector, index, type and format values are kept as text, in the form the JSON gave
        /// them.
        /// </summary>
        public string item_index { get; set; }
        public string type_byte { get; set; }
        public string entry_format { get; set; }
        /// <summary>
        /// Null when the JSON has no execution object.
        /// </summary>
        public ExecutionDef execution { get; set; }
        public List<string> procedureSteps { get; set; }
        public List<ProcedurePromptDef> procedurePrompts { get; set; }
        public string procedureMethod { get; set; }
        public string procedureMethodSource { get; set; }
        public string procedureGroup { get; set; }
        public bool procedureStepOnly { get; set; }
    }

    public sealed class ExecutionDef
    {
        public bool enabled { get; set; }
        public bool safe { get; set; }
        /// <summary>
        /// Both are 0 when absent, and nothing in this type limits their range.
        /// </summary>
        public int maxRunMs { get; set; }
        public int timeoutMs { get; set; }
        public string mode { get; set; }
        /// <summary>
        /// Hex values are stored as text, and nothing here checks that they are valid hex.
        /// </summary>
        public string startHex { get; set; }
        public string stopHex { get; set; }
        public string candidateStartHex { get; set; }
        public string expectedPositive { get; set; }
        public string expectedNegative { get; set; }
        public string risk { get; set; }
        public string mapStatus { get; set; }
        public string evidenceStatus { get; set; }
        public string evidenceSource { get; set; }
        public string commandSource { get; set; }
        public string commandKind { get; set; }
        public string commandProtocol { get; set; }
        public string commandType { get; set; }
        public string commandPayload { get; set; }
        public string payloadHex { get; set; }
        public string trailerHex { get; set; }
        public string sequence { get; set; }
        public string promotionStatus { get; set; }
        public string notes { get; set; }
    }

    public sealed class ProcedurePromptDef
    {
        public string text { get; set; }
        public string kind { get; set; }
        public string source { get; set; }
        public string method { get; set; }
        public string action { get; set; }
        public string section { get; set; }
        public string selector { get; set; }
        public string item_index { get; set; }
        public string type_byte { get; set; }
        public string entry_format { get; set; }
        public string comment { get; set; }
        /// <summary>
        /// Three independent flags, each false when the key is absent.
        /// </summary>
        public bool requiresConfirmation { get; set; }
        public bool requiresAnswer { get; set; }
        public bool resultOnly { get; set; }
        public List<string> choices { get; set; }
    }

    public sealed class BackendProcedureDef
    {
        public object id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string category { get; set; }
        public string comment { get; set; }
    }

    public sealed class SafeFunctionCatalogueEntry
    {
        /// <summary>
        /// Property names follow the JSON's snake_case where it uses it. The hex and timing fields
        /// appear both flat here and inside execution, and the two copies are read separately and
        /// not reconciled.
        /// </summary>
        public string module { get; set; }
        public string model { get; set; }
        public string ecu_id { get; set; }
        public string ecu_desc { get; set; }
        public string function_name { get; set; }
        public string function_type { get; set; }
        public string tier { get; set; }
        public string safety { get; set; }
        public string grid_status { get; set; }
        public string module_class { get; set; }
        public string kwp_init_keyword { get; set; }
        public string selector { get; set; }
        public string item_index { get; set; }
        public string type_byte { get; set; }
        public string entry_format { get; set; }
        public string startHex { get; set; }
        public string stopHex { get; set; }
        public string expectedPositive { get; set; }
        public string expectedNegative { get; set; }
        public int maxRunMs { get; set; }
        public int timeoutMs { get; set; }
        public ExecutionDef execution { get; set; }
    }

    public sealed class FaultReadResult
    {
        /// <summary>
        /// faults is null when the result has no faults key, even if ok is true.
        /// </summary>
        public bool ok { get; set; }
        public List<FaultResultItem> faults { get; set; }
        public string message { get; set; }
    }

    public sealed class FaultResultItem
    {
        /// <summary>
        /// Text here, unlike the object-typed code of FaultDef.
        /// </summary>
        public string code { get; set; }
        public string description { get; set; }
        public string status { get; set; }
        public string details { get; set; }
        /// <summary>
        /// False when absent.
        /// </summary>
        public bool current { get; set; }
        public Dictionary<string, string> translations { get; set; }
    }

    public sealed class LiveReadResult
    {
        public bool ok { get; set; }
        public List<LiveValueItem> values { get; set; }
        public string message { get; set; }
    }

    public sealed class LiveValueItem
    {
        public string name { get; set; }
        /// <summary>
        /// The value is text, so numeric readings need parsing before any arithmetic.
        /// </summary>
        public string value { get; set; }
        public string unit { get; set; }
        public string address { get; set; }
    }
}
