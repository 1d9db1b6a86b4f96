using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        private static bool Is803BackendProcedureActive(BackendProcedureDef proc)
        {
            if (proc == null) return false;
            string type = (proc.type ?? string.Empty).ToLowerInvariant();
            return type.Contains("backend_forward_workshop_gated_active") ||
                type.Contains("backend-forward-workshop-gated-active") ||
                type.Contains("workshop_gated_active");
        }

        private List<GuidedProcedureUiRow> Build803BackendProcedureRows()
        {
            List<GuidedProcedureUiRow> rows = new List<GuidedProcedureUiRow>();
            if (_currentDefinition == null || _currentDefinition.procedures == null || _currentDefinition.procedures.Count == 0)
                return rows;

            foreach (BackendProcedureDef proc in _currentDefinition.procedures)
            {
                if (!Is803BackendProcedureActive(proc)) continue;
                string name = DisplayFunctionName(proc.name ?? string.Empty);
                if (string.IsNullOrWhiteSpace(name)) continue;
                rows.Add(new GuidedProcedureUiRow
                {
                    Name = name,
                    Category = !string.IsNullOrWhiteSpace(proc.category) ? proc.category : "803Diag Vehicle Communication",
                    License = "PRO",
                    Detail = !string.IsNullOrWhiteSpace(proc.comment)
                        ? proc.comment
                        : "803/AMDS vehicle communication active. PRO or 24-hour workshop pass required.",
                    Source = "803DiagMcS1 / " + (proc.id ?? string.Empty),
                    Steps = BuildStandardProcedureSteps(CurrentEcuTitle(), name)
                });
            }

            return rows;
        }

        private bool IsInstrumentClusterReplacementSupportedForCurrentEcu()
        {
            string ecuNorm = Normalize(CurrentEcuTitle() + " " + (_currentDefinition == null ? string.Empty : _currentDefinition.ecu));
            string sourceNorm = Normalize((_currentDefinition != null && _currentDefinition.sourceMap != null ? _currentDefinition.sourceMap.folder : string.Empty) + " " +
                                          (_currentCatalogEcu != null ? _currentCatalogEcu.dir : string.Empty) + " " +
                                          (_currentDefinitionPath ?? string.Empty));
            if (sourceNorm.Contains("dcru")) return true;
            return ecuNorm.Contains("cruscotto") || ecuNorm.Contains("instrument cluster") || ecuNorm.Contains("cluster") || ecuNorm.Contains("dashboard");
        }

        private static bool IsInstrumentClusterReplacementProcedure(GuidedProcedureUiRow plan)
        {
            string name = plan == null ? string.Empty : (plan.Name ?? string.Empty).ToLowerInvariant();
            return name.Contains("instrument cluster replacement") || name.Contains("cluster replacement");
        }

        private List<string> BuildInstrumentClusterReplacementSteps()
        {
            List<string> steps = new List<string>();
            steps.Add("Connect  cluster.");
            steps.Add("Read ECU info.");
            steps.Add("Backup cluster coding / variant / configuration data / mileage service data.");
            steps.Add("Backup current odometer value and data.");
            steps.Add("Save cluster backup as .kdsdx.");
            steps.Add("Install replacement/donor cluster.");
            steps.Add("Connect donor cluster.");
            steps.Add("Open cluster backup from .kdsdx.");
            steps.Add("Restore cluster backup.");
            steps.Add("Restore supported coding / variant / configuration data / mileage service data .kdsdx.");
            steps.Add("Run  supported service function if available.");
            steps.Add("Verify result and save report.");
            return steps;
        }

        private List<string> BuildMakeEcuBackupSteps()
        {
            List<string> steps = new List<string>();
            steps.Add("Confirm selected brand, model, ECU, VIN/job card and customer before backup.");
            steps.Add("Connect ECU and read ECU info from the selected control unit.");
            steps.Add("Read current coding / variant / configuration / adaptation snapshot where supported by this ECU.");
            steps.Add("Make ECU backup and save the selected ECU snapshot as .kdsdx.");
            steps.Add("Verify the backup file name, model, ECU and timestamp, then save report.");
            return steps;
        }

        private bool IsOdometerZeroServiceSupportedForCurrentEcu()
        {
            string ecuNorm = Normalize(CurrentEcuTitle() + " " + (_currentDefinition == null ? string.Empty : _currentDefinition.ecu));
            string sourceNorm = Normalize((_currentDefinition != null && _currentDefinition.sourceMap != null ? _currentDefinition.sourceMap.folder : string.Empty) + " " +
                                          (_currentCatalogEcu != null ? _currentCatalogEcu.dir : string.Empty) + " " +
                                          (_currentDefinitionPath ?? string.Empty));

            if (sourceNorm.Contains("dcru0050") || sourceNorm.Contains("dcru0188") ||
                sourceNorm.Contains("dcru0074") || sourceNorm.Contains("dcru0215") ||
                sourceNorm.Contains("dcru0227"))
                return true;
            if (!ecuNorm.Contains("cruscotto") && !ecuNorm.Contains("instrument") &&
                !ecuNorm.Contains("cluster") && !ecuNorm.Contains("dashboard"))
                return false;

            string discovery = BuildProcedureDiscoveryTextForCurrentEcu();
            string discoveryNorm = Normalize(discovery);
            return discoveryNorm.Contains("odometer zero setting") ||
                discoveryNorm.Contains("odometer reset") ||
                discoveryNorm.Contains("set odometer to zero") ||
                discoveryNorm.Contains("azzeramento odometro") ||
                discoveryNorm.Contains("remise a zero odometre");
        }

        private List<string> BuildOdometerZeroServiceSteps()
        {
            List<string> steps = new List<string>();
            steps.Add("24-Hour Workshop Pass is required for non-PRO odometer zero-setting service.");
            steps.Add("Read odometer settings and ECU information from the selected instrument cluster ECU.");
            steps.Add("Read current odometer. Below 999 km use Odometer Zero Setting. If ECU rejects zero (Porsche/Marelli sub-999 km rule) or mileage is above 999 km, use Manual Odometer Edit instead.");
            steps.Add("Ignition ON, engine OFF unless the guide says otherwise.");
            steps.Add("Run Odometer Zero Setting through live vehicle communication when Real VCI mode is active.");
            steps.Add("Verify result and save report.");
            return steps;
        }

        private bool IsVinEditWriteSupportedForCurrentEcu()
        {
            if (_currentDefinition == null && _currentCatalogEcu == null)
                return false;

            string discoveryNorm = Normalize(BuildProcedureDiscoveryTextForCurrentEcu());
            if (ContainsAny(discoveryNorm, new[] { "write vin", "vin write", "program vin", "vin programming", "master vin", "slave vin" }))
                return true;

            if (_currentDefinition != null && _currentDefinition.procedures != null)
            {
                foreach (BackendProcedureDef proc in _currentDefinition.procedures)
                {
                    string pid = Normalize(proc == null || proc.id == null ? string.Empty : Convert.ToString(proc.id));
                    if (pid.Contains("write_vin") || pid.Contains("bosch_write_vin"))
                        return true;
                }
            }

            string ecuNorm = Normalize(CurrentEcuTitle() + " " + (_currentDefinition == null ? string.Empty : _currentDefinition.ecu));
            if (ecuNorm.Contains("engine") || ecuNorm.Contains("motore") || ecuNorm.Contains("ems") ||
                ecuNorm.Contains("ecm") || ecuNorm.Contains("generic obd2") || ecuNorm.Contains("803diag") ||
                ecuNorm.Contains("ncm") || ecuNorm.Contains("bcm"))
            {
                if (ContainsAny(discoveryNorm, new[] { "write vin", "vin write", "program vin", "vin programming", "master vin", "slave vin" }))
                    return true;
            }

            if (ecuNorm.Contains("cluster") || ecuNorm.Contains("cruscotto") || ecuNorm.Contains("instrument") || ecuNorm.Contains("dashboard"))
            {
                if (ContainsAny(discoveryNorm, new[] { "vin", "vehicle identification", "chassis" }))
                    return true;
            }

            return false;
        }

        private bool IsManualOdometerEditSupportedForCurrentEcu()
        {
            return IsOdometerZeroServiceSupportedForCurrentEcu();
        }

        private List<string> BuildVinEditWriteSteps()
        {
            List<string> steps = new List<string>();
            steps.Add("24-Hour Workshop Pass is required for non-PRO VIN edit/write.");
            steps.Add("Read current VIN from ECU / Mode 09 where available.");
            steps.Add("Confirm selected brand, model, ECU and customer job card.");
            steps.Add("Open VIN Edit/Write page - open vin edit/write page and enter 17-character VIN (toolbar synced).");
            steps.Add("Run VIN write through live backend/vehicle communication when Real VCI mode is active.");
            steps.Add("Verify written VIN and save report.");
            return steps;
        }

        private List<string> BuildManualOdometerEditSteps()
        {
            List<string> steps = new List<string>();
            steps.Add("24-Hour Workshop Pass is required for non-PRO manual odometer edit.");
            steps.Add("Read current odometer from instrument cluster / ECU live data.");
            steps.Add("If Odometer Zero Setting is blocked by ECU mileage rules (Porsche/Marelli sub-999 km), use this manual edit path.");
            steps.Add("Open Manual Odometer Edit page - open manual odometer edit page and enter target odometer value (km).");
            steps.Add("Run manual odometer write through live backend/vehicle communication when Real VCI mode is active.");
            steps.Add("Verify result and save report.");
            return steps;
        }

        private static bool IsManualOdometerEditRestrictedWorkshopProcedure(GuidedProcedureUiRow plan)
        {
            string name = plan == null ? string.Empty : (plan.Name ?? string.Empty).ToLowerInvariant();
            return name.Contains("manual odometer edit");
        }

        private static bool IsVinEditWriteRestrictedWorkshopProcedure(GuidedProcedureUiRow plan)
        {
            string name = plan == null ? string.Empty : (plan.Name ?? string.Empty).ToLowerInvariant();
            return name.Contains("vin edit") || name.Contains("vin write");
        }

        private bool RunManualOdometerEditPage(GuidedProcedureUiRow plan)
        {
            ProcedurePromptDef prompt = new ProcedurePromptDef();
            prompt.text = "Odometer (km)";
            prompt.requiresAnswer = true;
            string label;
            string value;
            if (!ShowEcuPageEditValueDialog("Manual Odometer Edit", prompt, out label, out value))
            {
                AppendLog("Manual Odometer Edit cancelled by operator.");
                return false;
            }
            AppendLog("Manual Odometer Edit staged: " + value + " / ECU=" + CurrentEcuTitle());
            if (!IsSimulationMode())
            {
                ArmBackendForwardOnlyConnection("manual-odometer-edit");
                LogRuntimeBackendForwardDecision("manual-odometer-edit");
                TryRouteDiagnosticReadViaBackendForward("manual-odometer-edit", "Manual Odometer Edit");
            }
            AppendLog("Manual Odometer Edit prepared for live backend/vehicle communication.");
            return true;
        }

        private bool RunVinEditWritePage(GuidedProcedureUiRow plan)
        {
            string vin = VinFromTextBoxOrEmpty();
            if (!IsPlausibleVin(vin))
            {
                string typed;
                if (!ShowAnswerContinueCancelDialog("VIN Edit/Write", "Enter 17-character VIN to write (A-HJ-NPR-Z0-9):", "VIN", out typed))
                {
                    AppendLog("VIN Edit/Write cancelled by operator.");
                    return false;
                }
                vin = (typed ?? string.Empty).Trim().ToUpperInvariant();
            }
            if (!IsPlausibleVin(vin))
            {
                ShowGuidedOkDialog("VIN Edit/Write", "Invalid VIN. Enter exactly 17 valid characters.");
                return false;
            }
            _updatingVinTextBox = true;
            try
            {
                if (_vinTextBox != null)
                    _vinTextBox.Text = vin;
            }
            finally
            {
                _updatingVinTextBox = false;
            }
            AppendLog("VIN Edit/Write staged: " + vin + " / ECU=" + CurrentEcuTitle());
            if (!IsSimulationMode())
            {
                ArmBackendForwardOnlyConnection("AST_BOSCH_WRITE_VIN");
                LogRuntimeBackendForwardDecision("vin-write");
                TryRouteDiagnosticReadViaBackendForward("vin-write", "VIN Edit/Write");
            }
            AppendLog("VIN Edit/Write prepared for live backend/vehicle communication.");
            return true;
        }

        private void AddGuidedProcedure(List<GuidedProcedureUiRow> rows, HashSet<string> seen, string name, string category, string detail, string haystack, params string[] terms)
        {
            if (rows == null || seen == null) return;
            if (!IsSafeProfessionalProcedureName(name)) return;
            if (!IsBrandProcedureAllowed(name, detail, null)) return;
            int matches = CountProcedureTermMatches(haystack, terms);
            if (matches <= 0) return;
            if (!ProcedureAppliesToCurrentEcu(name, haystack)) return;

            string key = Normalize(name);
            if (!seen.Add(key)) return;

            rows.Add(new GuidedProcedureUiRow
            {
                Name = name,
                Category = category,
                License = "PRO",
                Detail = detail,
                Source = "Automatic Discovery match: " + matches,
                DiscoveryMatches = matches,
                Steps = BuildStandardProcedureSteps(CurrentEcuTitle(), name)
            });
        }

        private void AddAlwaysEcuProcedure(List<GuidedProcedureUiRow> rows, HashSet<string> seen, string name, string category, string detail, string source, IEnumerable<string> steps)
        {
            if (rows == null || seen == null) return;
            if (!IsSafeProfessionalProcedureName(name)) return;
            if (!IsBrandProcedureAllowed(name, source, null)) return;
            if (_currentDefinition == null && _currentCatalogEcu == null) return;

            string key = Normalize(name);
            if (!seen.Add(key)) return;
            List<string> cleanSteps = CleanProcedureStepList(steps).ToList();
            if (cleanSteps.Count == 0)
                cleanSteps = BuildStandardProcedureSteps(CurrentEcuTitle(), name);
            rows.Add(new GuidedProcedureUiRow
            {
                Name = name,
                Category = category,
                License = "PRO",
                Detail = detail,
                Source = string.IsNullOrWhiteSpace(source) ? "Selected ECU" : source,
                DiscoveryMatches = 1,
                Steps = cleanSteps
            });
        }

        private List<GuidedProcedureUiRow> BuildAutomaticDiscoveredProcedureRows(string haystack)
        {
            List<GuidedProcedureUiRow> rows = new List<GuidedProcedureUiRow>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            Action<string, string, string, IEnumerable<string>> addFromRawText = delegate(string name, string category, string source, IEnumerable<string> rawSteps)
            {
                name = DisplayFunctionName(name);
                if (string.IsNullOrWhiteSpace(name) || !IsSafeProfessionalProcedureName(name)) return;
                if (!IsBrandProcedureAllowed(name, source, null)) return;
                // Odometer Zero Setting is owned by the zero-service section only.
                if (Normalize(name).Contains("odometer zero setting"))
                    return;
                string raw = (name + " " + source + " " + string.Join(" ", (rawSteps ?? new string[0]).ToArray())).ToLowerInvariant();
                if (LooksLikeActionOrCycleProcedureText(raw)) return;
                if (!LooksLikeProfessionalProcedureText(raw)) return;

                string key = Normalize(name);
                if (!seen.Add(key)) return;
                List<string> cleanSteps = CleanProcedureStepList(rawSteps).ToList();
                if (cleanSteps.Count == 0)
                    cleanSteps = BuildStandardProcedureSteps(CurrentEcuTitle(), name);

                rows.Add(new GuidedProcedureUiRow
                {
                    Name = "Discovered: " + name,
                    Category = category,
                    License = "PRO",
                    Detail = "Automatic Procedure Discovery from selected ECU data",
                    Source = source,
                    DiscoveryMatches = 1,
                    Steps = cleanSteps
                });
            };

            if (_currentDefinition != null && _currentDefinition.sourceMap != null)
            {
                List<string> raw = new List<string>();
                if (_currentDefinition.sourceMap.menusEnglish != null) raw.AddRange(_currentDefinition.sourceMap.menusEnglish);
                if (_currentDefinition.sourceMap.screensEnglish != null) raw.AddRange(_currentDefinition.sourceMap.screensEnglish);
                if (_currentDefinition.sourceMap.testerStringsEnglish != null) raw.AddRange(_currentDefinition.sourceMap.testerStringsEnglish);

                foreach (string item in raw)
                {
                    string clean = CleanText(item);
                    if (clean.Length == 0) continue;
                    if (!LooksLikeProfessionalProcedureText(clean)) continue;
                    if (LooksLikeActionOrCycleProcedureText(clean)) continue;
                    if (!ProcedureAppliesToCurrentEcu(clean, clean)) continue;
                    addFromRawText(clean, "Discovered", "ECU source text", new[] { clean });
                    if (rows.Count >= 30) break;
                }
            }

            return rows;
        }

        private string BuildProcedureDiscoveryTextForCurrentEcu()
        {
            List<string> parts = new List<string>();
            parts.Add(CurrentEcuTitle());
            if (_currentVehicle != null)
                parts.Add(_currentVehicle.name);
            if (_currentCatalogEcu != null)
            {
                parts.Add(_currentCatalogEcu.name);
                parts.Add(_currentCatalogEcu.id);
                parts.Add(_currentCatalogEcu.files);
                parts.Add(_currentCatalogEcu.dir);
            }
            if (_currentDefinition != null)
            {
                parts.Add(_currentDefinition.vehicle);
                parts.Add(_currentDefinition.ecu);
                if (_currentDefinition.sourceMap != null)
                {
                    if (_currentDefinition.sourceMap.menusEnglish != null)
                        parts.AddRange(_currentDefinition.sourceMap.menusEnglish);
                    if (_currentDefinition.sourceMap.screensEnglish != null)
                        parts.AddRange(_currentDefinition.sourceMap.screensEnglish);
                    if (_currentDefinition.sourceMap.testerStringsEnglish != null)
                        parts.AddRange(_currentDefinition.sourceMap.testerStringsEnglish);
                }
            }

            return string.Join(" ", parts.Where(delegate(string x) { return !string.IsNullOrWhiteSpace(x); }).ToArray()).ToLowerInvariant();
        }

        private void RunAutomaticFunctionDiscoveryForCurrentEcu(string reason)
        {
            try
            {
                if (_currentDefinition == null && _currentCatalogEcu == null) return;

                List<ActuatorDef> raw = _currentDefinition == null
                    ? new List<ActuatorDef>()
                    : ((_currentDefinition.actuators != null && _currentDefinition.actuators.Count > 0)
                        ? _currentDefinition.actuators
                        : (_currentDefinition.activeDiagnoses ?? new List<ActuatorDef>()));

                HashSet<string> actionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ActuatorDef act in raw)
                {
                    if (act == null || !IsRealActuatorCandidate(act)) continue;
                    if (act.procedureStepOnly || IsProgrammingCodingProcedure(act)) continue;
                    if (IsUnsafeUserVisibleServiceFunction(act.name)) continue;
                    string key = BuildFunctionDuplicateKey(act);
                    if (!string.IsNullOrWhiteSpace(key)) actionKeys.Add(key);
                }

                HashSet<string> cycleKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (_currentDefinition != null && _currentDefinition.cycles != null)
                {
                    foreach (CycleDef cy in _currentDefinition.cycles)
                    {
                        if (cy == null || !IsRealCycleCandidate(cy)) continue;
                        if (cy.procedureStepOnly || IsProgrammingCodingProcedure(cy)) continue;
                        if (IsUnsafeUserVisibleServiceFunction(cy.name)) continue;
                        string key = BuildFunctionDuplicateKey(cy);
                        if (string.IsNullOrWhiteSpace(key) || actionKeys.Contains(key)) continue;
                        cycleKeys.Add(key);
                    }
                }

                HashSet<string> codingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ActuatorDef act in raw)
                {
                    if (act == null || !IsRealActuatorCandidate(act)) continue;
                    if (act.procedureStepOnly || !IsProgrammingCodingProcedure(act)) continue;
                    if (IsUnsafeUserVisibleServiceFunction(act.name)) continue;
                    string key = BuildFunctionDuplicateKey(act);
                    if (!string.IsNullOrWhiteSpace(key)) codingKeys.Add(key);
                }
                if (_currentDefinition != null && _currentDefinition.cycles != null)
                {
                    foreach (CycleDef cy in _currentDefinition.cycles)
                    {
                        if (cy == null || !IsRealCycleCandidate(cy)) continue;
                        if (cy.procedureStepOnly || !IsProgrammingCodingProcedure(cy)) continue;
                        if (IsUnsafeUserVisibleServiceFunction(cy.name)) continue;
                        string key = BuildFunctionDuplicateKey(cy);
                        if (!string.IsNullOrWhiteSpace(key)) codingKeys.Add(key);
                    }
                }

                int serviceProcedures = BuildGuidedProceduresForCurrentEcu().Count;
                _lastFunctionDiscoverySummary = "Actions=" + actionKeys.Count +
                    " / Cycles=" + cycleKeys.Count +
                    " / Coding=" + codingKeys.Count +
                    " / Procedures=" + serviceProcedures;
                AppendLog("Function Discovery automatic: " + CurrentEcuTitle() + " / " + (reason ?? string.Empty));
                AppendLog("Function Discovery result: " + _lastFunctionDiscoverySummary + ".");
                AddInfoRow("function_discovery", DateTime.Now.ToString("HH:mm:ss") + "  " + _lastFunctionDiscoverySummary + " / " + CurrentEcuTitle());
                EnsureCurrentConnectionInfoRowsOnTop();
                if (_faultStatusLabel != null)
                    _faultStatusLabel.Text = "Function Discovery: " + _lastFunctionDiscoverySummary;
            }
            catch (Exception ex)
            {
                AppendLog("Function Discovery automatic error: " + ex.Message);
            }
        }

        private bool ProcedureAppliesToCurrentEcu(string procedureName, string haystack)
        {
            string name = (procedureName ?? string.Empty).ToLowerInvariant();
            string ecu = (CurrentEcuTitle() + " " + (_currentCatalogEcu == null ? string.Empty : _currentCatalogEcu.name) + " " + (_currentDefinition == null ? string.Empty : _currentDefinition.ecu)).ToLowerInvariant();
            string hay = (haystack ?? string.Empty).ToLowerInvariant();

            if (name.Contains("ecu replacement") || name.Contains("restore previous")) return true;

            if (name.Contains("battery") || name.Contains("service") || name.Contains("maintenance"))
                return ecu.Contains("instrument") || ecu.Contains("cluster") || ecu.Contains("cruscotto") || ecu.Contains("body") || ecu.Contains("node") || ecu.Contains("engine") || ecu.Contains("motronic") || hay.Contains("service") || hay.Contains("maintenance") || hay.Contains("battery");
            if (name.Contains("clutch") || name.Contains("gearbox"))
                return ecu.Contains("clutch") || ecu.Contains("gear") || ecu.Contains("gearbox") || ecu.Contains("cambio") || ecu.Contains("f1") || ecu.Contains("transmission");
            if (name.Contains("steering"))
                return ecu.Contains("steering") || ecu.Contains("angle") || ecu.Contains("abs") || ecu.Contains("asr") || ecu.Contains("stability");
            if (name.Contains("suspension"))
                return ecu.Contains("suspension") || ecu.Contains("sospension") || ecu.Contains("bilstein") || ecu.Contains("damper");

            return true;
        }

        private static int CountProcedureTermMatches(string haystack, IEnumerable<string> terms)
        {
            int count = 0;
            string hay = (haystack ?? string.Empty).ToLowerInvariant();
            if (terms == null) return 0;
            foreach (string term in terms)
            {
                string t = (term ?? string.Empty).Trim().ToLowerInvariant();
                if (t.Length == 0) continue;
                if (hay.Contains(t)) count++;
            }
            return count;
        }

        private static bool LooksLikeProfessionalProcedureText(string raw)
        {
            string lower = (raw ?? string.Empty).ToLowerInvariant();
            if (lower.Length == 0) return false;

            // Statistical/help/screen names are not procedures.
            if (lower.Contains("statistical") || lower.Contains("parameter present") ||
                lower.Contains("no error present") || lower.Contains("list of statistical") ||
                lower.Contains("dashboard configuration"))
                return false;

            return lower.Contains("reset") ||
                lower.Contains("learning") ||
                lower.Contains("self-learning") ||
                lower.Contains("calibration") ||
                lower.Contains("calibrate") ||
                lower.Contains("adaptation") ||
                lower.Contains("bleed") ||
                lower.Contains("service") ||
                lower.Contains("replacement") ||
                lower.Contains("programming") ||
                lower.Contains("coding") ||
                lower.Contains("variant") ||
                lower.Contains("teach") ||
                lower.Contains("initialization") ||
                lower.Contains("re-initialization") ||
                lower.Contains("delete") ||
                lower.Contains("transfer");
        }

        private static bool LooksLikeActionOrCycleProcedureText(string raw)
        {
            string lower = (raw ?? string.Empty).ToLowerInvariant();
            if (lower.Length == 0) return false;
            string[] actionWords = new string[] {
                "cycle", "actuator", "activation", "activate", "actuate", "pump", "valve",
                "solenoid", "warning light", "warning lamp", "gauges", "gauge", "tachometer",
                "dashboard diagnosis", "automatic dashboard diagnosis", "iso code check",
                "error check", "sensor check", "display", "lamp"
            };
            foreach (string word in actionWords)
            {
                if (lower.Contains(word)) return true;
            }
            return false;
        }

        private static bool IsSafeProfessionalProcedureName(string raw)
        {
            string lower = (raw ?? string.Empty).ToLowerInvariant();
            if (lower.Length == 0) return false;
            if (lower.Contains("odometer zero setting") || lower.Contains("odometer reset service"))
                return true;

            string[] restricted = new string[]
            {
                "secret unlock", "immobilizer bypass", "mileage correction", "manual mileage",
                "manual odometer", "odometer correction", "emissions delete", "emission delete",
                "vin change", "key bypass", "security defeat", "bypass", "delete emissions",
                "disable immobilizer"
            };
            foreach (string word in restricted)
            {
                if (lower.Contains(word)) return false;
            }
            // Block raw odometer entry paths; allow only the dedicated zero setting procedure above.
            if (lower.Contains("odometer") && !lower.Contains("zero"))
                return false;
            return true;
        }

        private List<string> BuildStandardProcedureSteps(string ecu, string procedureName)
        {
            List<string> steps = new List<string>();
            string name = (procedureName ?? string.Empty).ToLowerInvariant();

            if (name.Contains("restore previous"))
            {
                steps.Add("Select previous .kdsdx backup file for this vehicle and ECU.");
                steps.Add("Confirm the selected backup belongs to the selected model and ECU.");
                steps.Add("Ignition ON, engine OFF unless the guide says otherwise.");
                steps.Add("Run restore through live vehicle communication when Real VCI mode is active.");
                steps.Add("Verify restored value and report the result.");
                return steps;
            }

            steps.Add("Connect stable workshop power supply 13.8-14.4V.");
            steps.Add("Ignition ON, engine OFF unless the guide says otherwise.");
            steps.Add("Confirm VCI connection and ECU communication.");
            steps.Add("Create/read backup where coding, calibration, reset, or replacement data is involved.");
            steps.Add("Run the selected ECU-specific procedure step from this guide.");
            steps.Add("Verify result and save before/after report.");
            return steps;
        }

        private string BuildProcedureInlineWarningText()
        {
            string batteryLine = BatteryVoltageLine();
            if (string.IsNullOrWhiteSpace(batteryLine))
                batteryLine = "Battery voltage (live): not available";
            return "Stable workshop power supply is required: 13.8-14.4V." + Environment.NewLine +
                batteryLine + Environment.NewLine +
                "Ignition must stay ON unless the guide says otherwise." + Environment.NewLine +
                "Do not disconnect VCI, battery charger, or ignition during the procedure." + Environment.NewLine +
                "Create/read backup before coding, replacement, calibration, or reset operations." + Environment.NewLine +
                "Continue at own responsibility.";
        }

        private void LoadInlineGuidedProcedure(GuidedProcedureUiRow plan)
        {
            if (plan == null) return;
            _selectedGuidedProcedure = plan;
            _activeProcedureSteps = BuildInlineGuidedProcedureSteps(plan);
            _activeProcedureStepIndex = 0;
            _completedProcedureStepIndexes.Clear();
            _activeProcedureWarningAccepted = false;
            _activeProcedureLastStepExecuted = false;
            if (_procedureGuideTitleLabel != null)
                _procedureGuideTitleLabel.Text = "Selected procedure: " + plan.Name;
            if (_procedureGuideContextLabel != null)
                _procedureGuideContextLabel.Text = string.Empty;
            RefreshProcedureStepsGrid();
            RefreshProcedureGuideControls();
            AppendLog("Live guided procedure ready: " + plan.Name + " (Step 1 of " + Math.Max(1, _activeProcedureSteps.Count) + ").");
        }
    }
}
