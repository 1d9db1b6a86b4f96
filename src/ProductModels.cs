/*
 * Plain data shapes for a vehicle catalog, an index of ECU definition entries, and the protocol
 * and cycle details of a definition. They hold values and have no behaviour. VehicleCatalog and
 * EcuIndex each pair a format string with a list of entries, and CycleDef nests execution and
 * prompt data. Every auto-property starts as null, zero or false until it is assigned.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace JallaLix
{
    public sealed class VehicleCatalog
    {
        public string format { get; set; }
        /// <summary>
        /// Stays null, not empty, until set, so loops over it must guard against null.
        /// </summary>
        public List<VehicleItem> vehicles { get; set; }
    }

    public sealed class EcuIndex
    {
        public string format { get; set; }
        /// <summary>
        /// Null until assigned, like the vehicle list.
        /// </summary>
        public List<EcuDefIndexItem> definitions { get; set; }
    }

    public sealed class EcuDefIndexItem
    {
        public string vehicle { get; set; }
        public string ecu { get; set; }
        public string protocol { get; set; }
        public string file { get; set; }
        public string source { get; set; }
        public string supportLevel { get; set; }
        public string brandKey { get; set; }
        public string brandDisplayName { get; set; }
        public string dataRoot { get; set; }
    }

    public sealed class ProtocolDef
    {
        public string family { get; set; }
        public string variant { get; set; }
        /// <summary>
        /// As an int, an unset baud reads as 0, which looks the same as an explicit zero.
        /// </summary>
        public int baud { get; set; }
        /// <summary>
        /// Typed as object, so it may hold a number, a string or a nested value; check its runtime
        /// type before casting.
        /// </summary>
        public object address { get; set; }
    }

    public sealed class CycleDef
    {
        public string name { get; set; }
        /// <summary>
        /// Both are object for the same reason, and == between two of them compares references, so
        /// compare values with Equals.
        /// </summary>
        public object id { get; set; }
        public object code { get; set; }
        public string section { get; set; }
        public string type { get; set; }
        public string funz { get; set; }
        public string general { get; set; }
        public string source { get; set; }
        /// <summary>
        /// An unset value reads as false, as does procedureStepOnly.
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
        public string item_index { get; set; }
        public string type_byte { get; set; }
        public string entry_format { get; set; }
        /// <summary>
        /// Null when not assigned, so check it before reading its members.
        /// </summary>
        public ExecutionDef execution { get; set; }
        public List<string> procedureSteps { get; set; }
        public List<ProcedurePromptDef> procedurePrompts { get; set; }
        public string procedureMethod { get; set; }
        public string procedureMethodSource { get; set; }
        public string procedureGroup { get; set; }
        public bool procedureStepOnly { get; set; }
    }
}
