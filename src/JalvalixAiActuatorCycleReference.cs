/*
 * Looks up actuator and cycle entries from a JSON reference file so that commands can be checked
 * for risk and preconditions. Compare takes the name from the command argument, or else from the
 * context's selected field, reads brand, model and ECU from the context, and hands them to Find.
 * Find and BuildAiContextSnippet both filter through Applies and Lists over the list that Load
 * caches in two static fields, and that list is refreshed when the file's write time changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace JallaLix
{
    /// <summary>
    /// Reference table of actuators and cycles per brand, model and ECU, with preconditions and
    /// risk flags, from Data/AI/actuator_cycle_reference.json. Brand "all" applies to every brand;
    /// empty model or ECU lists apply to every model or ECU.
    /// </summary>
    internal static class JalvalixAiActuatorCycleReference
    {
        /// <summary>
        /// Shape of one element of the JSON array; property names must match the file's keys for
        /// JavaScriptSerializer to fill them, and a list left out of the file stays null, which
        /// every reader here treats as empty.
        /// </summary>
        internal sealed class RefEntry
        {
            public string Brand { get; set; }
            public string Kind { get; set; }
            public string Name { get; set; }
            public List<string> Aliases { get; set; }
            public List<string> Models { get; set; }
            public List<string> Ecus { get; set; }
            public List<string> Preconditions { get; set; }
            public List<string> SafetyFlags { get; set; }
            public string Risk { get; set; }
        }

        internal sealed class CompareResult
        {
            /// <summary>
            /// Null when no entry of the requested kind applies to the vehicle and matches the
            /// name.
            /// </summary>
            public RefEntry Entry;
            /// <summary>
            /// Stays empty unless the entry has at least one precondition.
            /// </summary>
            public string PreconditionSummary = string.Empty;
        }

        /// <summary>
        /// Null until the first successful read; shared by every lookup.
        /// </summary>
        private static List<RefEntry> _entries;
        /// <summary>
        /// The file write time that _entries was read at; a different write time forces a reread.
        /// </summary>
        private static DateTime _stamp = DateTime.MinValue;

        internal static RefEntry GetCycleReference(string brand, string model, string ecu, string name)
        {
            return Find("cycle", brand, model, ecu, name);
        }

        internal static CompareResult CompareActuatorActivation(string cmd, string ctx)
        {
            return Compare("actuator", "SelectedActuator", cmd, ctx);
        }

        internal static CompareResult CompareCycleStart(string cmd, string ctx)
        {
            return Compare("cycle", "SelectedCycle", cmd, ctx);
        }

        internal static bool IsHighRiskEntry(RefEntry entry)
        {
            // The risk is compared ignoring case; a null entry or a null Risk gives false.
            return entry != null && string.Equals(entry.Risk, "high", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsMediumRiskEntry(RefEntry entry)
        {
            return entry != null && string.Equals(entry.Risk, "medium", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>One line listing the entries valid for the vehicle, for the AI context.</summary>
        internal static string BuildAiContextSnippet(string brand, string model, string ecu, int max)
        {
            // A negative max is clamped to zero and gives an empty string; entries keep file
            // order.
            IEnumerable<RefEntry> rows = Load().Where(e => Applies(e, brand, model, ecu)).Take(Math.Max(0, max));
            // A missing risk prints as "low" and missing preconditions as an empty list, e.g.
            // "actuator Fan (risk high; needs engine off) || cycle ...".
            return string.Join(" || ", rows.Select(e => e.Kind + " " + e.Name + " (risk " + (e.Risk ?? "low") + "; needs " +
                string.Join(", ", (e.Preconditions ?? new List<string>()).ToArray()) + ")").ToArray());
        }

        private static CompareResult Compare(string kind, string selectedField, string cmd, string ctx)
        {
            string name = JalvalixAiCommands.Argument(cmd);
            if (string.IsNullOrWhiteSpace(name))
            {
                // The selected field may hold several '|'-separated parts and only the first is
                // the name; an absent field gives an empty string, which makes Find return null.
                name = JalvalixAiContextFields.Get(ctx, selectedField).Split('|')[0];
            }
            CompareResult result = new CompareResult
            {
                Entry = Find(kind, JalvalixAiContextFields.Get(ctx, "Brand"), JalvalixAiContextFields.Get(ctx, "Model"), JalvalixAiContextFields.Get(ctx, "ECU"), name)
            };
            if (result.Entry != null && result.Entry.Preconditions != null && result.Entry.Preconditions.Count > 0)
            {
                result.PreconditionSummary = "Preconditions for " + result.Entry.Name + ": " + string.Join(", ", result.Entry.Preconditions.ToArray()) + ".";
            }
            return result;
        }

        private static RefEntry Find(string kind, string brand, string model, string ecu, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string n = name.Trim().ToLowerInvariant();
            // Matching runs both ways and ignores case: "run fuel pump test" matches the alias
            // "fuel pump", and "pump" matches the name "Fuel pump". The first entry in file order
            // wins.
            return Load().FirstOrDefault(e => string.Equals(e.Kind, kind, StringComparison.OrdinalIgnoreCase) && Applies(e, brand, model, ecu) &&
                new[] { e.Name }.Concat(e.Aliases ?? new List<string>()).Any(a => !string.IsNullOrWhiteSpace(a) && (n.Contains(a.ToLowerInvariant()) || a.ToLowerInvariant().Contains(n))));
        }

        private static bool Applies(RefEntry e, string brand, string model, string ecu)
        {
            // Spaces are stripped from the vehicle brand before the containment test, so "Land
            // Rover" becomes "landrover"; the entry's own brand is only lowercased.
            string b = (brand ?? string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
            bool brandOk = string.Equals(e.Brand, "all", StringComparison.OrdinalIgnoreCase) || (e.Brand != null && b.Contains(e.Brand.ToLowerInvariant()));
            return brandOk && Lists(e.Models, model) && Lists(e.Ecus, ecu);
        }

        private static bool Lists(List<string> allowed, string value)
        {
            // A missing or empty allowed list, or a blank vehicle value, accepts the entry;
            // otherwise the vehicle value must contain one allowed item ignoring case, e.g. model
            // "Golf VII" passes with "golf".
            return allowed == null || allowed.Count == 0 || string.IsNullOrWhiteSpace(value) ||
                allowed.Any(a => value.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static List<RefEntry> Load()
        {
            try
            {
                FileInfo file = new FileInfo(Path.Combine(JalvalixAiSourceReference.ResolveAiDataRoot(), "actuator_cycle_reference.json"));
                // A missing file gives a fresh empty list and leaves the cache as it was.
                if (!file.Exists) return new List<RefEntry>();
                if (_entries == null || file.LastWriteTimeUtc != _stamp)
                {
                    // A JSON null becomes an empty list, so callers never enumerate null.
                    _entries = new JavaScriptSerializer().Deserialize<List<RefEntry>>(File.ReadAllText(file.FullName, Encoding.UTF8)) ?? new List<RefEntry>();
                    _stamp = file.LastWriteTimeUtc;
                }
                return _entries;
            }
            catch
            {
                // Read or parse errors give an empty list, so lookups find nothing instead of
                // throwing; cache and stamp are not replaced, so the next call tries again.
                return new List<RefEntry>();
            }
        }
    }
}
