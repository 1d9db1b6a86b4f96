/*
 * Decides how an actuator or cycle may run by building a SafeFunctionPlan from its name,
 * reference, catalogue tier and safety strings, and its ExecutionDef. Keyword matching and
 * evidence strings sort each function into dangerous, verified, candidate-map, PRO-only or
 * map-needed. The plan then drives the safety and license labels, the row colours and the grid
 * comments. A row click passes a 1.5-second duplicate filter, builds a plan, asks for confirmation
 * and runs it. License cells are recomputed from the row's Tag, and functions are blocked while
 * Real VCI mode has no confirmed ECU connection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Classifies one function in four steps: keyword and tier flags, normalised ExecutionDef
        /// fields, timing defaults and caps, and the filled plan. Every string is read through
        /// CleanText, and a null execution yields empty strings and 1000 ms timings. The result is
        /// a plan without a start command and with MapMissing set. A plan has a verified command
        /// only with an enabled execution that passes IsTrustedExecutionSource and has a recognised
        /// mode.
        /// </summary>
        private SafeFunctionPlan BuildBaseSafeFunctionPlan(bool cycle, string name, string reference, ExecutionDef execution, string catalogueTier, string catalogueSafety, string catalogueGridStatus)
        {
            // The vehicle and ECU text of the loaded definition is searched along with the name.
            // If the ECU description contains "abs", every function of that ECU matches the
            // dangerous list unless its command is a verified catalogue command.
            string lower = ((name ?? string.Empty) + " " + (reference ?? string.Empty) + " " + (_currentDefinition == null ? string.Empty : ((_currentDefinition.vehicle ?? string.Empty) + " " + (_currentDefinition.ecu ?? string.Empty)))).ToLowerInvariant();
            string tier = (catalogueTier ?? string.Empty).Trim().ToLowerInvariant();
            // The tier must be exactly "locked", "pro" or "safe" after trim and lowercasing. Any
            // other value, such as an empty one, sets none of the three flags.
            bool lockedByCatalogue = tier == "locked";
            bool proByCatalogue = tier == "pro";
            bool safeByCatalogue = tier == "safe";
            bool trustedSource = IsTrustedExecutionSource(execution);
            bool hasStart = execution != null && !string.IsNullOrWhiteSpace(execution.startHex);
            // Only these two modes, backed by a start hex from a passing source, override both the
            // keyword danger check and the "locked" tier.
            bool verifiedCatalogueCommand =
                execution != null && execution.enabled && trustedSource && hasStart &&
                (
                    string.Equals(CleanText(execution.mode), "verified-safe-command", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(CleanText(execution.mode), "mapped-catalogue-command", StringComparison.OrdinalIgnoreCase)
                );
            // Matches are case-insensitive substrings, not whole words. "Reverse gear lights"
            // contains "gear", so it is dangerous, and its entry in the list below only matters
            // when the tier is "safe".
            bool isDangerous =
                !verifiedCatalogueCommand &&
                (lockedByCatalogue ||
                    ContainsAny(lower, new string[]
                    {
                        "airbag", "srs", "abs", "asr", "brake", "freno", "bleed", "bleeding", "spurgo",
                        "clutch", "frizione", "gear", "shift", "selection", "engagement", "cambio", "hydraulic",
                        "injector", "electroinjector", "iniett", "fuel", "pump on", "fuel pump", "benzina",
                        "immobil", "anti-theft", "antifurto", "key", "chiave", "throttle", "farfalla",
                        "self-learning", "learning", "customization", "erase", "delete", "deletion", "learnt value",
                        "sollevatore", "lift", "roof", "capote", "soft top", "seat", "sedile"
                    }));
            // A "safe" tier marks the function as a candidate even when isDangerous is true. The
            // keyword path needs the function to be neither dangerous nor PRO-tier.
            bool safeCandidate = safeByCatalogue ||
                (!isDangerous && !proByCatalogue &&
                    ContainsAny(lower, new string[]
                    {
                        "display", "buzzer", "lamp", "light", "spia", "warning", "fan", "ventilator", "blower",
                        "water solenoid", "distribution motor", "recirculation", "flap", "heater", "a/c",
                        "air conditioning", "condizion", "climate", "reverse gear lights", "dashboard light"
                    }));
    
            // This fallback applies only to actuators (cycle false). It trusts the execution's own
            // safe flag, provided it is enabled and has a start hex, whatever the evidence source.
            if (!safeCandidate && !isDangerous && !cycle)
            {
                safeCandidate = execution != null && execution.enabled && execution.safe && !string.IsNullOrWhiteSpace(execution.startHex);
            }

            string startHex = execution == null ? string.Empty : CleanText(execution.startHex);
            string stopHex = execution == null ? string.Empty : CleanText(execution.stopHex);
            string execMode = execution == null ? string.Empty : CleanText(execution.mode).ToLowerInvariant();
            string candidateMapStatus = execution == null ? string.Empty : CleanText(execution.mapStatus);
            string candidateStart = execution == null ? string.Empty : CleanText(execution.candidateStartHex);
            string execEvidenceStatus = execution == null ? string.Empty : CleanText(execution.evidenceStatus);
            string execEvidenceSource = execution == null ? string.Empty : CleanText(execution.evidenceSource);
            string execCommandSource = execution == null ? string.Empty : CleanText(execution.commandSource);
            string commandKind = execution == null ? string.Empty : CleanText(execution.commandKind);
            string commandProtocol = execution == null ? string.Empty : CleanText(execution.commandProtocol);
            string commandType = execution == null ? string.Empty : CleanText(execution.commandType);
            string payloadHex = execution == null ? string.Empty : CleanText(execution.payloadHex);
            // The KWP71 payload may come from either payloadHex or commandPayload; payloadHex wins
            // when both are set.
            if (string.IsNullOrWhiteSpace(payloadHex) && execution != null) payloadHex = CleanText(execution.commandPayload);
            string trailerHex = execution == null ? string.Empty : CleanText(execution.trailerHex);
            string sequenceId = execution == null ? string.Empty : CleanText(execution.sequence);

            // A start hex from a source that fails IsTrustedExecutionSource is treated as a
            // candidate map, not as a command.
            bool untrustedStartCommand = hasStart && !trustedSource;
            // Any command kind other than "static-startHex", compared without case, marks the
            // command as derived and therefore a candidate.
            bool commandKindIsDerived =
                !String.IsNullOrWhiteSpace(commandKind) &&
                !String.Equals(commandKind, "static-startHex", StringComparison.OrdinalIgnoreCase);

            // Any one of these four signals is enough, so a non-empty candidateStartHex makes the
            // function a candidate even with a passing source.
            bool candidateMap =
                untrustedStartCommand ||
                commandKindIsDerived ||
                !String.IsNullOrWhiteSpace(candidateStart) ||
                candidateMapStatus.IndexOf("candidate", StringComparison.OrdinalIgnoreCase) >= 0;

            // Missing or non-positive timings default to 1000 ms before the caps below are
            // applied.
            int maxRunMs = execution == null || execution.maxRunMs <= 0 ? 1000 : execution.maxRunMs;
            int timeoutMs = execution == null || execution.timeoutMs <= 0 ? 1000 : execution.timeoutMs;
            // True only when a positive maxRunMs is smaller than timeoutMs, for example maxRunMs
            // 800 and timeoutMs 1200.
            bool timingNeedsRepair = execution != null && execution.maxRunMs > 0 && execution.timeoutMs > execution.maxRunMs;

            // For verified catalogue commands the default timeout rises to 1500 ms. With both
            // timings 0 this gives maxRunMs 1000 and timeoutMs 1500, which is why
            // timingNeedsRepair is recomputed here.
            if (verifiedCatalogueCommand && !timingNeedsRepair)
            {
                maxRunMs = execution == null || execution.maxRunMs <= 0 ? 1000 : execution.maxRunMs;
                timeoutMs = execution == null || execution.timeoutMs <= 0 ? 1500 : execution.timeoutMs;
                timingNeedsRepair = timeoutMs > maxRunMs;
            }

            // This list also accepts "captured-static-tx", which verifiedCatalogueCommand does
            // not. Such a command counts as verified but can still be flagged dangerous by a
            // keyword.
            bool hasDirectStartCommand =
                execution != null && execution.enabled && trustedSource && !string.IsNullOrWhiteSpace(startHex) &&
                (
                    string.Equals(execMode, "verified-safe-command", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(execMode, "captured-static-tx", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(execMode, "mapped-catalogue-command", StringComparison.OrdinalIgnoreCase)
                );

            // The KWP71 route needs no start hex: a command type and a payload from a passing,
            // enabled execution are enough.
            bool hasVerifiedKwp71CommandDataStart =
                execution != null && execution.enabled && trustedSource &&
                (string.Equals(execMode, "kwp71-command-data", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(execMode, "verified-kwp71-command-data", StringComparison.OrdinalIgnoreCase)) &&
                !string.IsNullOrWhiteSpace(commandType) &&
                !string.IsNullOrWhiteSpace(payloadHex);

            bool hasVerifiedCommand = hasDirectStartCommand || hasVerifiedKwp71CommandDataStart;

            // Caps are applied after the defaults, so an execution asking for 5000 ms runs with at
            // most 2500 ms, and timeouts never exceed 3000 ms.
            if (maxRunMs > 2500)
            {
                maxRunMs = 2500;
            }
            if (timeoutMs > 3000)
            {
                timeoutMs = 3000;
            }

            SafeFunctionPlan plan = new SafeFunctionPlan();
            plan.Cycle = cycle;
            plan.Name = name ?? string.Empty;
            plan.Reference = reference ?? string.Empty;
            plan.Safety = BuildReleaseSafetyLabel(catalogueSafety, isDangerous, hasVerifiedCommand, candidateMap, proByCatalogue);
            // KWP71 takes precedence over a direct start. With neither, the mode string tells
            // later code that the backend must forward the function live.
            plan.Mode = hasVerifiedKwp71CommandDataStart ? "kwp71-command-data" : (hasDirectStartCommand ? execMode : "backend-live-forward-required");
            // The reason is chosen in this order: dangerous, verified, candidate, PRO, map needed.
            // The candidate text shows candidateStartHex, else the untrusted start hex, else the
            // command kind and protocol.
            plan.Reason = isDangerous ? TextDangerousFunctionLocked() : (hasVerifiedCommand ? TextVerifiedCommandReady() : (candidateMap ? TextCandidateMapNeedsValidation(string.IsNullOrWhiteSpace(candidateStart) ? (untrustedStartCommand ? startHex : (commandKind + " " + commandProtocol)) : candidateStart) : (proByCatalogue ? (IsSimulationMode() ? "PRO-only (Simulation Mode)." : "PRO-only group license.") : TextCommandMapNeeded())));
            plan.Tier = tier;
            plan.ProOnly = proByCatalogue;
            // Start and stop hex are copied only for a direct start command, so candidate or
            // untrusted hex never reaches the plan's send fields.
            plan.StartHex = hasDirectStartCommand ? startHex : string.Empty;
            plan.StopHex = hasDirectStartCommand ? stopHex : string.Empty;
            plan.EvidenceStatus = execEvidenceStatus;
            plan.EvidenceSource = execEvidenceSource;
            plan.CommandSource = execCommandSource;
            plan.CommandKind = commandKind;
            plan.CommandProtocol = commandProtocol;
            plan.IsKwp71Command = hasVerifiedKwp71CommandDataStart;
            plan.CommandType = hasVerifiedKwp71CommandDataStart ? commandType : string.Empty;
            plan.PayloadHex = hasVerifiedKwp71CommandDataStart ? payloadHex : string.Empty;
            // A blank trailer defaults to "03" for KWP71 commands.
            plan.TrailerHex = hasVerifiedKwp71CommandDataStart ? (String.IsNullOrWhiteSpace(trailerHex) ? "03" : trailerHex) : string.Empty;
            plan.Sequence = hasVerifiedKwp71CommandDataStart ? sequenceId : string.Empty;
            plan.MaxRunMs = maxRunMs;
            plan.TimeoutMs = timeoutMs;
            plan.SafeCandidate = safeCandidate;
            plan.Dangerous = isDangerous;
            plan.HasVerifiedCommand = hasVerifiedCommand;
            // Without a verified command, standard use needs both the "safe" tier and the
            // candidate flag.
            plan.StandardAllowed = hasVerifiedCommand || (safeByCatalogue && safeCandidate);
            // Plans built here are never programming/coding procedures, so all procedure fields
            // start empty.
            plan.ProgrammingCodingProcedure = false;
            plan.ProcedureGroup = String.Empty;
            plan.ProcedureSteps = new List<string>();
            plan.ProcedurePrompts = new List<ProcedurePromptDef>();
            plan.ProcedureAnswers = new List<string>();
            plan.ProcedurePossibleResults = new List<string>();
            plan.ProcedureMethod = String.Empty;
            plan.ProcedureMethodSource = String.Empty;

            // MapMissing is the exact inverse of HasVerifiedCommand for every plan built here.
            plan.MapMissing = !hasVerifiedCommand;
            plan.RequiresRestrictedWorkshopMapMissing = false;
            plan.MapMissingReason = hasVerifiedCommand
                ? String.Empty
                : "Active in Real VCI through live vehicle communication only.";
            return plan;
        }
        /// <summary>
        /// Adds the live-communication marker only when the plan lacks a verified command and the
        /// text does not already mention it. A blank comment becomes the marker alone, and
        /// "Function: Fan" becomes "Function: Fan / live vehicle communication only".
        /// </summary>
        private string BuildFunctionCommentWithMapState(string baseComment, SafeFunctionPlan plan)
        {
            string baseText = !string.IsNullOrWhiteSpace(baseComment) ? baseComment.Trim() : string.Empty;
            if (plan != null && plan.MapMissing)
            {
                string marker = "live vehicle communication only";
                if (baseText.IndexOf("live vehicle communication", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    baseText = string.IsNullOrWhiteSpace(baseText) ? marker : baseText + " / " + marker;
                }
            }
            return baseText;
        }

        private string TextMapMissingShort()
        {
            return "live vehicle communication";
        }
        /// <summary>
        /// A catalogue safety of exactly "safe", "locked" or "pro" decides the label. Any other
        /// non-blank value without "safe" in it, such as "restricted", is shown verbatim. Values
        /// like "unsafe" fall through to the label computed from the flags, checked in the same
        /// order as plan.Reason.
        /// </summary>
        private string BuildReleaseSafetyLabel(string catalogueSafety, bool dangerous, bool verified, bool candidateMap, bool tierPro)
        {
            string cat = CleanText(catalogueSafety).Trim();
            if (String.Equals(cat, "safe", StringComparison.OrdinalIgnoreCase))
                return TextSafetySafeCandidate();
            if (String.Equals(cat, "locked", StringComparison.OrdinalIgnoreCase))
                return TextSafetyLocked();
            if (String.Equals(cat, "pro", StringComparison.OrdinalIgnoreCase))
                return "PRO-only";
            if (!String.IsNullOrWhiteSpace(cat) && cat.IndexOf("safe", StringComparison.OrdinalIgnoreCase) < 0)
                return cat;
            return dangerous ? TextSafetyLocked() : (verified ? TextSafetyVerified() : (candidateMap ? "Candidate map" : (tierPro ? "PRO-only" : TextSafetyMapNeeded())));
        }
        /// <summary>
        /// Returns false for a null execution. Otherwise it lowercases evidenceStatus and a joined
        /// string of evidenceSource, commandSource, notes and promotionStatus, then applies the
        /// exclusions before any positive marker.
        /// </summary>
        private static bool IsTrustedExecutionSource(ExecutionDef execution)
        {
            if (execution == null) return false;
            string evidence = CleanText(execution.evidenceStatus).ToLowerInvariant();
            string source = (CleanText(execution.evidenceSource) + " " + CleanText(execution.commandSource) + " " + CleanText(execution.notes) + " " + CleanText(execution.promotionStatus)).ToLowerInvariant();

            // Candidate/pending remains excluded even if a source string contains 'verified'.
            if (evidence.Contains("candidate") || evidence.Contains("pending")) return false;
            if (source.Contains("candidate") || source.Contains("pending")) return false;

            // The runtime-catalogue markers are accepted before any of the "verified" markers are
            // checked.
            if (evidence.Contains("addon-catalogue-runtime") ||
                evidence.Contains("group-catalogue-runtime") ||
                source.Contains("backend catalogue runtime")) return true;
            // All checks are substring checks, so "observed-on-wire-verified" would also pass the
            // "wire-verified" test.
            if (evidence.Contains("two-run-verified") || evidence.Contains("promoted-verified-capture") || evidence.Contains("wire-verified")) return true;
            if (evidence.Contains("logic-analyzer-verified") || evidence.Contains("observed-on-wire-verified")) return true;
            if (evidence.Contains("manual-verified") || evidence.Contains("bench-verified")) return true;
            if (source.Contains("two-run-verified") || source.Contains("promoted-verified-capture")) return true;
            if (source.Contains("wire-verified") || source.Contains("bench-verified") || source.Contains("manual-verified")) return true;
            return false;
        }
        /// <summary>
        /// A blank text or a null needle array gives false, and blank needles are skipped, so an
        /// empty string in the list never matches everything.
        /// </summary>
        private static bool ContainsAny(string text, params string[] needles)
        {
            if (String.IsNullOrWhiteSpace(text) || needles == null) return false;
            foreach (string n in needles)
            {
                if (!String.IsNullOrWhiteSpace(n) && text.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }
        /// <summary>
        /// The label depends only on the procedure and cycle flags, not on the plan's safety
        /// classification; a null plan gets the map-needed text.
        /// </summary>
        private string SafeFunctionSafetyLabel(SafeFunctionPlan plan)
        {
            if (plan == null) return ReleaseUiText(TextSafetyMapNeeded());
            if (plan.ProgrammingCodingProcedure) return "PRO only";
            return plan.Cycle ? "AddOn Cycles / PRO" : "AddOn Actuators / PRO";
        }
        private string SafeFunctionStatusLabel(SafeFunctionPlan plan)
        {
            return SafeFunctionLicenseLabel(plan);
        }
        /// <summary>
        /// Colour precedence: no group access gives Firebrick; then Simulation Mode gives
        /// DodgerBlue, a missing map DarkOrange, and a verified command DarkGreen. Candidates and
        /// dangerous functions get DarkGoldenrod, and everything else Black. The try block drops
        /// any styling exception, so a failure leaves the row as it was.
        /// </summary>
        private void ApplySafeFunctionRowStyle(DataGridViewRow row, SafeFunctionPlan plan)
        {
            try
            {
                if (row == null || plan == null) return;
                Color c = HasFunctionGroupAccess(plan) ? (IsSimulationMode() ? Color.DodgerBlue : (plan.MapMissing ? Color.DarkOrange : (plan.HasVerifiedCommand ? Color.DarkGreen : ((plan.SafeCandidate || plan.Dangerous) ? Color.DarkGoldenrod : Color.Black)))) : Color.Firebrick;
                if (_darkModeEnabled)
                {
                    ApplyDarkFunctionRowStyle(row, c);
                }
                else
                {
                    row.DefaultCellStyle.ForeColor = (c == Color.Black) ? Color.Black : c;
                    // Firebrick, DarkGreen and Black rows select with white text; the lighter
                    // colours select with black.
                    row.DefaultCellStyle.SelectionForeColor = (c == Color.Firebrick || c == Color.DarkGreen || c == Color.Black) ? Color.White : Color.Black;
                }
            }
            catch { }
        }
        /// <summary>
        /// Column 2 is refilled with a license label recomputed from the row's Tag. The passed
        /// colour sets the foreground, or goes through the dark-mode styler.
        /// </summary>
        private void UpdateFunctionRowStatus(DataGridViewRow row, string status, Color color)
        {
            try
            {
                if (row == null || row.IsNewRow) return;
                if (row.Cells.Count > 2) row.Cells[2].Value = ReleaseUiText(FunctionLicenseLabelForRow(row));
                if (_darkModeEnabled)
                {
                    ApplyDarkFunctionRowStyle(row, color);
                }
                else
                {
                    row.DefaultCellStyle.ForeColor = color;
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds a plan from the row's Tag, which must be an ActuatorDef or a CycleDef. New rows
        /// give the locked label, and an unknown Tag or an exception gives the simulation or locked
        /// label.
        /// </summary>
        private string FunctionLicenseLabelForRow(DataGridViewRow row)
        {
            try
            {
                if (row == null || row.IsNewRow) return TextLockedShort();
                ActuatorDef a = row.Tag as ActuatorDef;
                if (a != null) return SafeFunctionLicenseLabel(BuildSafeFunctionPlan(a));
                CycleDef c = row.Tag as CycleDef;
                if (c != null) return SafeFunctionLicenseLabel(BuildSafeFunctionPlan(c));
            }
            catch { }
            return IsSimulationMode() ? TextSimulationShort() : TextLockedShort();
        }

        /// <summary>
        /// Programming procedures are checked against PRO coding access, and all other plans
        /// against function-group access.
        /// </summary>
        private string SafeFunctionLicenseLabel(SafeFunctionPlan plan)
        {
            if (plan == null) return TextLockedShort();
            bool allowed = plan.ProgrammingCodingProcedure ? HasProgrammingCodingProAccess() : HasFunctionGroupAccess(plan);
            string label = allowed ? TextUnlockedShort() : TextLockedShort();
            return ReleaseUiText(label);
        }
        /// <summary>
        /// The catalogue phrases are replaced before bare "safe", so "Safe-Catalogue section"
        /// becomes "AddOn catalogue section" rather than "AddOn-Catalogue section". Word boundaries
        /// keep "unsafe" unchanged.
        /// </summary>
        private static string CleanCatalogueRefForDisplay(string value)
        {
            string s = CleanText(value).Trim();
            if (String.IsNullOrWhiteSpace(s)) return String.Empty;
            s = System.Text.RegularExpressions.Regex.Replace(s, @"(?i)\bsafe[-_ ]*catalogue\b", "AddOn catalogue");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"(?i)\bsafe[-_ ]*catalog\b", "AddOn catalogue");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"(?i)\bsafe\b", "AddOn");
            // Collapses the whitespace left or doubled by the replacements into single spaces.
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
            return s;
        }
        /// <summary>
        /// Joins the reference, function and ID parts with " / " and skips the blank ones; a null
        /// actuator gives an empty string.
        /// </summary>
        private string BuildActuatorComment(ActuatorDef a)
        {
            List<string> parts = new List<string>();
            if (a == null) return string.Empty;
            string sec = CleanCatalogueRefForDisplay(a.section);
            string funz = CleanText(a.funz);
            string gen = CleanGeneralForDisplay(a.general);
            if (!string.IsNullOrWhiteSpace(sec)) parts.Add("Reference: " + sec);
            if (!string.IsNullOrWhiteSpace(funz)) parts.Add("Function: " + funz);
            if (!string.IsNullOrWhiteSpace(gen))
            {
                // Text that LooksLikeCommandSequence judges to be a command sequence is replaced
                // by a fixed note instead of being shown as an ID.
                if (LooksLikeCommandSequence(gen))
                {
                    parts.Add("Command sequence mapped");
                }
                else
                {
                    parts.Add("ID: " + gen);
                }
            }
            // A placeholder is used so the comment column is never blank for an actuator that has
            // no metadata.
            if (parts.Count == 0) parts.Add("Backend active diagnosis metadata");
            return string.Join(" / ", parts.ToArray());
        }

        private string BuildCycleComment(CycleDef c)
        {
            List<string> parts = new List<string>();
            if (c == null) return string.Empty;
            string sec = CleanCatalogueRefForDisplay(c.section);
            string funz = CleanText(c.funz);
            string gen = CleanGeneralForDisplay(c.general);
            if (!string.IsNullOrWhiteSpace(sec)) parts.Add("Reference: " + sec);
            if (!string.IsNullOrWhiteSpace(funz)) parts.Add("Function: " + funz);
            if (!string.IsNullOrWhiteSpace(gen))
            {
                if (LooksLikeCommandSequence(gen))
                {
                    parts.Add("Command sequence mapped");
                }
                else
                {
                    parts.Add("ID: " + gen);
                }
            }
            // Shows at most the first three non-blank outcomes, comma-separated.
            if (c.outcomes != null && c.outcomes.Count > 0)
            {
                string outc = String.Join(", ", c.outcomes.Where(x => !String.IsNullOrWhiteSpace(x)).Take(3).ToArray());
                if (!String.IsNullOrWhiteSpace(outc)) parts.Add("Outcome: " + outc);
            }
            if (parts.Count == 0) parts.Add("Backend cycle metadata");
            return string.Join(" / ", parts.ToArray());
        }

        /// <summary>
        /// Returns true when the same key, compared without case, was accepted less than 1500 ms
        /// earlier. Suppressed clicks do not move the timestamp, so clicks at 0, 1000 and 1600 ms
        /// run the first and third. The clock is local time from DateTime.Now.
        /// </summary>
        private bool SuppressDuplicateFunctionClick(string key)
        {
            DateTime now = DateTime.Now;
            if (string.Equals(_lastFunctionClickKey, key, StringComparison.OrdinalIgnoreCase) && (now - _lastFunctionClickTime).TotalMilliseconds < 1500)
            {
                return true;
            }
            _lastFunctionClickKey = key;
            _lastFunctionClickTime = now;
            return false;
        }

        private void RunActuatorRowClick(int rowIndex)
        {
            if (rowIndex < 0) return;
            // The grid prefix keeps row 3 of the actuator grid from suppressing a click on row 3
            // of another grid.
            if (SuppressDuplicateFunctionClick("A:" + rowIndex.ToString())) return;
            AppendLog("Actuator function selected: row " + rowIndex.ToString());
            ConfirmAndShowActuatorFunctionMessage(rowIndex);
        }

        private void RunCycleRowClick(int rowIndex)
        {
            if (rowIndex < 0) return;
            if (SuppressDuplicateFunctionClick("C:" + rowIndex.ToString())) return;
            AppendLog("Cycle function selected: row " + rowIndex.ToString());
            ConfirmAndShowCycleFunctionMessage(rowIndex);
        }

        private void RunProgrammingRowClick(int rowIndex)
        {
            if (rowIndex < 0) return;
            if (SuppressDuplicateFunctionClick("P:" + rowIndex.ToString())) return;
            AppendLog("Programming/Coding function selected: row " + rowIndex.ToString());
            ConfirmAndShowProgrammingFunctionMessage(rowIndex);
        }

        /// <summary>
        /// Steps run in order: bounds check, Tag check, OBD2 row context, plan, confirmation, run.
        /// Any exception is logged instead of propagating to the grid event.
        /// </summary>
        private void ConfirmAndShowActuatorFunctionMessage(int rowIndex)
        {
            try
            {
                if (_actuatorGrid == null || rowIndex < 0 || rowIndex >= _actuatorGrid.Rows.Count) return;
                DataGridViewRow row = _actuatorGrid.Rows[rowIndex];
                ActuatorDef a = row.Tag as ActuatorDef;
                if (a == null)
                {
                    MessageBox.Show(this, TextOnlyRealDiagnosisMetadata(), TextActuatorsTitle(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Stops only when the row context could not be applied and an all-scan selection
                // is active; otherwise execution continues.
                if (!ApplyAllObd2RowContext(row) && IsAllScanSelection()) return;
                SafeFunctionPlan plan = BuildSafeFunctionPlan(a);
                if (!ConfirmSafeFunctionExecution(plan, row)) return;
                RunSafeFunctionPlan(plan, row);
            }
            catch (Exception ex) { AppendLog("Actuator function click error: " + ex.Message); }
        }

        private void ConfirmAndShowCycleFunctionMessage(int rowIndex)
        {
            try
            {
                if (_cycleGrid == null || rowIndex < 0 || rowIndex >= _cycleGrid.Rows.Count) return;
                DataGridViewRow row = _cycleGrid.Rows[rowIndex];
                CycleDef c = row.Tag as CycleDef;
                if (c == null)
                {
                    MessageBox.Show(this, TextOnlyRealCycleMetadata(), TextCyclesTitle(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (!ApplyAllObd2RowContext(row) && IsAllScanSelection()) return;
                SafeFunctionPlan plan = BuildSafeFunctionPlan(c);
                if (!ConfirmSafeFunctionExecution(plan, row)) return;
                RunSafeFunctionPlan(plan, row);
            }
            catch (Exception ex) { AppendLog("Cycle function click error: " + ex.Message); }
        }
        /// <summary>
        /// Picks the message by the selected UI language name, with a Japanese check through
        /// IsJapaneseLanguageName and English for any other language.
        /// </summary>
        private string TextConnectEcuFirstForActiveFunction(bool cycle)
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Forbind ECU fÃ¸rst. " + (!cycle ? "Aktuatorer" : "Cyklusser") + " kan ikke startes fÃ¸r ECU-init er bekrÃ¦ftet.";
            if (lang == "Italiano") return "Collegare prima la ECU. " + (!cycle ? "Gli attuatori" : "I cicli") + " non possono essere avviati finchÃ© l'init ECU non Ã¨ confermato.";
            if (lang == "Français") return "Connectez d'abord l'ECU. " + (!cycle ? "Les actionneurs" : "Les cycles") + " ne peuvent pas dÃ©marrer avant confirmation de l'initialisation ECU.";
            if (lang == "Español") return "Conecte primero la ECU. " + (!cycle ? "Los actuadores" : "Los ciclos") + " no pueden iniciarse hasta confirmar la inicializaciÃƒÂ³n de la ECU.";
            if (lang == "Deutsch") return "Zuerst ECU verbinden. " + (!cycle ? "Aktoren" : "Zyklen") + " kÃ¶nnen erst nach bestÃ¤tigter ECU-Initialisierung gestartet werden.";
            if (IsJapaneseLanguageName(lang)) return "Ã¥â€¦Ë†Ã£Â\u0081Â«ECUÃ£Â\u0081Â«Ã¦Å½Â¥Ã§Â¶Å¡Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€šECUÃ¥Ë†Â\u009DÃ¦Å“Å¸Ã¥Å’â€“Ã£Â\u0081Å’Ã§Â¢ÂºÃ¨ÂªÂ\u008DÃ£Â\u0081â€¢Ã£â€šÅ’Ã£â€šâ€¹Ã£Â\u0081Â¾Ã£Â\u0081Â§" + (!cycle ? "Ã£â€šÂ¢Ã£â€šÂ¯Ã£Æ’Â\u0081Ã£Æ’Â¥Ã£â€šÂ¨Ã£Æ’Â¼Ã£â€šÂ¿" : "Ã£â€šÂµÃ£â€šÂ¤Ã£â€šÂ¯Ã£Æ’Â«") + "Ã£Â\u0081Â¯Ã©â€“â€¹Ã¥Â§â€¹Ã£Â\u0081Â§Ã£Â\u0081Â\u008DÃ£Â\u0081Â¾Ã£Â\u0081â€ºÃ£â€šâ€œÃ£â‚¬â€š";
            return "Connect ECU first. " + (!cycle ? "Actuators" : "Cycles") + " cannot start until ECU initialization is confirmed.";
        }
        /// <summary>
        /// Programming/coding plans get their own message. Other plans, and a null plan, use the
        /// actuator or cycle text chosen by plan.Cycle.
        /// </summary>
        private string TextConnectEcuFirstForActiveFunction(SafeFunctionPlan plan)
        {
            string lang = SelectedUiLanguage();
            if (plan != null && plan.ProgrammingCodingProcedure)
            {
                if (lang == "Dansk") return "Forbind ECU fÃ¸rst. Programmering/Kodning kan ikke startes fÃ¸r ECU-init er bekrÃ¦ftet.";
                if (lang == "Italiano") return "Collegare prima la ECU. Programmazione/Codifica non puÃƒÂ² essere avviata finchÃ© l'init ECU non Ã¨ confermato.";
                if (lang == "Français") return "Connectez d'abord l'ECU. La programmation/le codage ne peut pas dÃ©marrer avant confirmation de l'initialisation ECU.";
                if (lang == "Español") return "Conecte primero la ECU. ProgramaciÃƒÂ³n/CodificaciÃƒÂ³n no puede iniciarse hasta confirmar la inicializaciÃƒÂ³n de la ECU.";
                if (lang == "Deutsch") return "Zuerst ECU verbinden. Programmierung/Codierung kann erst nach bestÃ¤tigter ECU-Initialisierung gestartet werden.";
                if (IsJapaneseLanguageName(lang)) return "Ã¥â€¦Ë†Ã£Â\u0081Â«ECUÃ£Â\u0081Â«Ã¦Å½Â¥Ã§Â¶Å¡Ã£Â\u0081â€”Ã£Â\u0081Â¦Ã£Â\u0081Â\u008FÃ£Â\u0081Â\u00A0Ã£Â\u0081â€¢Ã£Â\u0081â€žÃ£â‚¬â€šECUÃ¥Ë†Â\u009DÃ¦Å“Å¸Ã¥Å’â€“Ã£Â\u0081Å’Ã§Â¢ÂºÃ¨ÂªÂ\u008DÃ£Â\u0081â€¢Ã£â€šÅ’Ã£â€šâ€¹Ã£Â\u0081Â¾Ã£Â\u0081Â§Ã£Æ’â€”Ã£Æ’Â\u00ADÃ£â€šÂ°Ã£Æ’Â©Ã£Æ’Å¸Ã£Æ’Â³Ã£â€šÂ°/Ã£â€šÂ³Ã£Æ’Â¼Ã£Æ’â€¡Ã£â€šÂ£Ã£Æ’Â³Ã£â€šÂ°Ã£Â\u0081Â¯Ã©â€“â€¹Ã¥Â§â€¹Ã£Â\u0081Â§Ã£Â\u0081Â\u008DÃ£Â\u0081Â¾Ã£Â\u0081â€ºÃ£â€šâ€œÃ£â‚¬â€š";
                return "Connect ECU first. Programming/Coding cannot start until ECU initialization is confirmed.";
            }
            return TextConnectEcuFirstForActiveFunction(plan != null && plan.Cycle);
        }

        /// <summary>
        /// Reports the block in four places: the status bar, the recorded visual status, the grid
        /// row and the log. A null plan does nothing.
        /// </summary>
        private void BlockFunctionUntilEcuConnected(SafeFunctionPlan plan, DataGridViewRow row)
        {
            if (plan == null) return;
            string msg = TextConnectEcuFirstForActiveFunction(plan);
            SetStatus(msg);
            RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionBlocked(), Color.Firebrick);
            UpdateFunctionRowStatus(row, TextFunctionBlocked(), Color.Firebrick);
            AppendLog((!plan.ProgrammingCodingProcedure ? (!plan.Cycle ? "Actuator blocked - ECU not connected: " : "Cycle blocked - ECU not connected: ") : "Programming/Coding blocked - ECU not connected: ") + (plan.Name ?? String.Empty));
        }

        /// <summary>
        /// Same reporting for callers that have only the cycle flag and a name, without a plan.
        /// </summary>
        private void BlockFunctionUntilEcuConnected(bool cycle, string name, DataGridViewRow row)
        {
            string msg = TextConnectEcuFirstForActiveFunction(cycle);
            SetStatus(msg);
            RecordFunctionVisualStatus(cycle, name, TextFunctionBlocked(), Color.Firebrick);
            UpdateFunctionRowStatus(row, TextFunctionBlocked(), Color.Firebrick);
            AppendLog((!cycle ? "Actuator blocked - ECU not connected: " : "Cycle blocked - ECU not connected: ") + (name ?? String.Empty));
        }

        /// <summary>
        /// Simulation Mode never requires a connection; Real VCI mode requires _ecuConnected.
        /// </summary>
        private bool RealVciFunctionRequiresEcuConnection()
        {
            return !IsSimulationMode() && !_ecuConnected;
        }

        /// <summary>
        /// Opens the continue window with the guided-procedure text and passes it the action that
        /// logs the selection, adds a timestamped info row and runs the coding assistant. A null
        /// guide does nothing.
        /// </summary>
        private void StartCodingAssistantWorkflow(GuidedProcedureUiRow guide)
        {
            if (guide == null) return;
            string msg = BuildGuidedProcedureDialogText(guide);
            OpenFunctionContinueWindow(guide.Name, msg, () =>
            {
                AppendLog("Coding Assistant selected: " + guide.Name + " / " + guide.Source);
                AddInfoRow("coding_assistant", DateTime.Now.ToString("HH:mm:ss") + "  " + guide.Name + " / " + CurrentEcuTitle());
                RunCodingAssistantAction(guide);
            });
        }
    }
}
