/*
 * Builds the rows of the function grid and the plans used to run each function. Loading the grid
 * picks an actuator list from the current definition, or from a fallback catalogue. It removes
 * programming/coding entries and hidden names, keeps preferred-language rows, orders them and
 * skips repeated keys. Each remaining row gets a plan and a status. Plan building changes the
 * definition object in place: matching entries are marked pro-only and may get a default guide
 * prompt, then cleaned procedure data is copied into the plan. Separate helpers fold text and map
 * multilingual function names to one English key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.ComponentModel;
namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Turns a function name into a comparison key. The text is folded first, then checked
        /// against groups of multilingual phrases in order, and the first group that matches
        /// returns a fixed English label, so the order of the checks matters. For example, "Témoins
        /// 1-2" folds to "temoins 1 2", matches the warning-light group and returns "warning lights
        /// 1 2". Names that match no group fall through to the word stripping at the end.
        /// </summary>
        private static string NormalizeFunctionDuplicateKey(string value)
        {
            string key = FoldDuplicateKeyText(value);
            // Null, empty or all-punctuation input folds to an empty string, which is returned as
            // the key.
            if (String.IsNullOrWhiteSpace(key)) return String.Empty;
            // The lambda captures this separate variable, so every has check reads the folded text
            // even though key is reassigned further down.
            string source = key;
            Func<string, bool> has = delegate(string x) { return source.Contains(x); };
            // Collects every run of digits in order, joined by single spaces. Only the
            // warning-light label uses it, so "warning lamp 2" and "warning lights 2" share a key
            // while different numbers stay apart.
            string digits = String.Join(" ", Regex.Matches(source, @"\d+").Cast<Match>().Select(m => m.Value).ToArray());
            // "multitestigos" contains "testigos", so it is excluded here and left for the
            // multi-function display check below.
            if (has("warning lights") || has("warning lignts") || has("warning lamp") || has("temoins") || has("spie") || (has("testigos") && !has("multitestigos")) || has("kontrollleuchten")) return ("warning lights " + digits).Trim();
            if (has("automatic dashboard diagnosis") || has("diagnostic automatique tableau de bord") || has("diagnosi automatica cruscotto") || has("diagnostico automatico salpicadero")) return "automatic dashboard diagnosis";
            if (has("multi function display") || has("multifunction display") || has("afficheur") || has("multispia") || has("multitestigos")) return "multi function display";
            if (has("pointers") || has("pointer") || has("aiguilles") || has("lancette") || has("agujas") || has("anzeiger")) return "pointers";
            if (has("gauges") || has("gauge") || has("manometres") || has("strumenti") || has("instrumentos") || has("anzeigen")) return "gauges";
            if (has("odometer zero setting") || has("remise a zero odometre") || has("azzeramento odometro") || has("aceramiento odometro") || has("nulleinstellung") || has("hodometer") || has("odometro") || has("odometre") || has("odometer zero")) return "odometer zero setting";
            // Fuel LED phrases and buzzer phrases share one label, so a name containing either one
            // maps to the same key.
            if (has("fuel led") || has("led kraftstof") || has("led carburant") || has("del carburant") || has("led carburante") || has("led combustible") || has("buzzer") || has("cicalino") || has("avertisseur sonore")) return "fuel display buzzer";
            if (has("ecu configuration") || has("market type") || has("dashboard configuration") || has("configuration tableau") || has("configurazione cruscotto") || has("configuracion salpicadero") || has("type marche") || has("tipo mercato") || has("tipo mercado")) return "configuration market dashboard";
            if (has("historical records") || has("donnees historiques") || has("dati storici") || has("datos historicos")) return "car historical records";
            if (has("service interventions") || has("interventions sur voiture") || has("interventi vettura") || has("intervenciones vehiculo")) return "car service interventions";
            if (has("statistical data transfer") || has("transfert donnees statistiques") || has("trasferimento dati statistici") || has("transferencia datos estadisticos")) return "statistical data transfer";
            if (has("iso code check") || has("controle code iso") || has("controllo codice iso") || has("control codigo iso")) return "iso code check";
            if (has("error check") || has("controle erreurs") || has("controllo errori") || has("control errores")) return "error check";
            if (has("child safety") || has("sicurezzabambini") || has("sicurezza bambini")) return "child safety";
            // "input" and "present" are plain substring checks placed late in the chain. Any name
            // not caught earlier that contains them, even inside a longer word, collapses to that
            // single word.
            if (has("input")) return "input";
            if (has("present")) return "present";
            // Rewrites the other engine term to "engine" so both spellings produce the same key.
            if (has("engine") || has("motronic")) key = key.Replace("motronic", "engine");
            // Removes generic procedure words as whole words in several languages. For example,
            // "fan test" and "fan actuator" both end up as "fan".
            key = Regex.Replace(key, "\\b(actuator|actuators|cycle|cycles|procedure|procedures|test|check|control|controle|controllo|prueba|pruefung)\\b", " ");
            // Collapses the gaps left by the removed words.
            key = Regex.Replace(key, "\\s+", " ").Trim();
            return key;
        }
        /// <summary>
        /// Strips accents and case and turns all punctuation into single spaces. The text is
        /// decomposed, nonspacing marks are dropped and it is recomposed. Letters with no
        /// decomposed ASCII form, such as "ß", become spaces. For example, "Remise à Zéro_Odomètre"
        /// becomes "remise a zero odometre".
        /// </summary>
        private static string FoldDuplicateKeyText(string value)
        {
            // Null is treated as an empty string, so the method never throws on missing names.
            string normalized = (value ?? String.Empty).Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(normalized.Length);
            foreach (char ch in normalized)
            {
                UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(ch);
                // Only combining marks are dropped; the base letters they followed are kept.
                if (cat != UnicodeCategory.NonSpacingMark) sb.Append(ch);
            }
            string folded = sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
            folded = folded.Replace(".", " ").Replace("/", " ").Replace("-", " ").Replace("_", " ");
            // Any run of characters outside lowercase ASCII letters and digits, spaces included,
            // becomes one space.
            folded = Regex.Replace(folded, "[^a-z0-9]+", " ");
            folded = Regex.Replace(folded, "\\s+", " ").Trim();
            return folded;
        }
        /// <summary>
        /// Rebuilds the function grid from scratch. Each listed row carries a display object as its
        /// Tag and is styled from that object's plan. An empty result produces one placeholder row
        /// instead.
        /// </summary>
        private void LoadActuatorRowsFromDefinition()
        {
            // Nothing is done before the grid exists.
            if (_actuatorGrid == null) return;
            // Existing rows are removed first, so repeated calls never leave rows behind.
            _actuatorGrid.Rows.Clear();
            // In the all-scan view the rows come from a separate loader, and the definition lists
            // are ignored.
            if (IsAllScanSelection())
            {
                LoadAllObd2ActuatorRows();
                return;
            }
            // Uses the actuators list when it has at least one entry, otherwise activeDiagnoses.
            // It falls back to an empty list when the definition or activeDiagnoses is null.
            List<ActuatorDef> actuators = _currentDefinition == null || _currentDefinition.actuators == null || _currentDefinition.actuators.Count <= 0 ? (_currentDefinition == null || _currentDefinition.activeDiagnoses == null ? new List<ActuatorDef>() : _currentDefinition.activeDiagnoses) : _currentDefinition.actuators;
            // Programming/coding procedures are excluded here, so they never appear as rows in
            // this grid. Step-only entries and hidden service names are dropped as well.
            List<ActuatorDef> functionRows = actuators.Where(a => a != null && IsRealActuatorCandidate(a) && !a.procedureStepOnly && !IsProgrammingCodingProcedure(a) && !IsUnsafeUserVisibleServiceFunction(a.name)).ToList();
            // The catalogue is used only when the definition gave no usable rows. Entries that
            // fail to convert come back as null and are removed.
            if (functionRows.Count == 0)
                functionRows = SafeCatalogueRowsForCurrentEcu(false).Select(ActuatorFromSafeCatalogue).Where(a => a != null).ToList();
            // This placeholder row has no Tag, so code reading Tags must allow a missing object.
            if (functionRows.Count == 0)
            {
                _actuatorGrid.Rows.Add(TextNoActuatorsMapped(), TextOnlyRealDiagnosisMetadata(), TextFunctionBlocked(), "Run");
                return;
            }
            // If any row matches the preferred language, only those rows are kept; otherwise every
            // filtered row stays.
            List<ActuatorDef> preferred = functionRows.Where(a => a != null && IsPreferredLanguageRow(a.name)).ToList();
            if (preferred.Count > 0) functionRows = preferred;
            // Keys are compared without regard to case.
            HashSet<string> seenFunctionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Sorting by language score and then by display name decides which row wins a shared
            // key. The dedupe below keeps only the first row seen for each key.
            foreach (ActuatorDef a in functionRows.OrderBy(x => LanguagePreferenceScore(x == null ? String.Empty : x.name)).ThenBy(x => DisplayFunctionName(x == null ? String.Empty : x.name), StringComparer.OrdinalIgnoreCase))
            {
                string displayName = DisplayFunctionName(a.name);
                // Checked again on the display name, because it can differ from the raw name
                // tested during filtering.
                if (IsUnsafeUserVisibleServiceFunction(displayName)) continue;
                string duplicateKey = BuildFunctionDuplicateKey(a);
                // Add returns false for a key already seen, so later rows with that key are
                // skipped. Blank keys bypass this check, so such rows are never merged.
                if (!String.IsNullOrWhiteSpace(duplicateKey) && !seenFunctionKeys.Add(duplicateKey)) continue;
                ActuatorDef displayCopy = DisplayActuatorCopy(a, displayName);
                // Building the plan may rewrite the tier, safety, grid status and procedure fields
                // of displayCopy. The object stored in the Tag therefore carries those changes.
                MainForm.SafeFunctionPlan plan = BuildSafeFunctionPlan(displayCopy);
                int idx = _actuatorGrid.Rows.Add(displayName, BuildFunctionCommentWithMapState(BuildActuatorComment(displayCopy), plan), SafeFunctionStatusLabel(plan), "Run");
                // Guards the index before the new row is touched.
                if (idx >= 0 && idx < _actuatorGrid.Rows.Count)
                {
                    _actuatorGrid.Rows[idx].Tag = displayCopy;
                    ApplySafeFunctionRowStyle(_actuatorGrid.Rows[idx], plan);
                }
            }
        }
        private static bool IsRealProFeatureActive()
        {
            return LicenseManager.HasProFullAccess();
        }

        /// <summary>
        /// True with full pro access, or when any one of the five listed feature flags is present.
        /// </summary>
        private static bool HasProgrammingCodingProAccess()
        {
            return IsRealProFeatureActive() || LicenseManager.HasFeature("ProProgramming") || LicenseManager.HasFeature("ProgrammingPro") || LicenseManager.HasFeature("ProCoding") || LicenseManager.HasFeature("CodingPro") || LicenseManager.HasFeature("ProgrammingCodingPro");
        }

        /// <summary>
        /// Joins the non-blank descriptive fields with spaces into one cleaned string for keyword
        /// matching. A null entry gives an empty string.
        /// </summary>
        private static string ProgrammingCodingSearchText(ActuatorDef a)
        {
            if (a == null) return String.Empty;
            return CleanText(String.Join(" ", new[] {
                a.name, a.section, a.type, a.funz, a.general, a.source, a.status, a.comment, a.tier,
                a.safety, a.grid_status, a.procedureMethod, a.procedureGroup
            }.Where(x => !String.IsNullOrWhiteSpace(x)).ToArray()));
        }

        /// <summary>
        /// Same fields as the actuator overload, read from a cycle definition.
        /// </summary>
        private static string ProgrammingCodingSearchText(CycleDef c)
        {
            if (c == null) return String.Empty;
            return CleanText(String.Join(" ", new[] {
                c.name, c.section, c.type, c.funz, c.general, c.source, c.status, c.comment, c.tier,
                c.safety, c.grid_status, c.procedureMethod, c.procedureGroup
            }.Where(x => !String.IsNullOrWhiteSpace(x)).ToArray()));
        }

        private static bool IsProgrammingCodingProcedure(ActuatorDef a)
        {
            return IsProgrammingCodingProcedureText(ProgrammingCodingSearchText(a));
        }

        private static bool IsProgrammingCodingProcedure(CycleDef c)
        {
            return IsProgrammingCodingProcedureText(ProgrammingCodingSearchText(c));
        }

        /// <summary>
        /// Treats text as programming/coding when the normalized text contains any listed term.
        /// Blank text returns false. The list spans English, Italian, French, Spanish and German,
        /// and some terms appear in several spellings. Because all searched fields are included, a
        /// word such as "reset" in a comment or status is enough to match.
        /// </summary>
        private static bool IsProgrammingCodingProcedureText(string raw)
        {
            string n = Normalize(raw ?? String.Empty);
            if (String.IsNullOrWhiteSpace(n)) return false;

            return ContainsAny(n,
                "configuration", "configurazione", "configuracion", "configuraciÃƒÂ³n", "konfiguration",
                "codage", "coding", "codifica", "codificacion", "codificaciÃƒÂ³n",
                "programming", "programmazione", "programmation", "programmierung", "id programming", "correct id programming",
                "initialization", "initialisation", "inizializzazione", "inicializacion", "inicializaciÃƒÂ³n", "initialisierung",
                "reinitialization", "re-initialization", "re initialisation", "re-initialisation",
                "self-learning", "self learning", "selflearning", "auto learning", "apprendimento", "apprentissage", "selbstlernen", "guide self-learning",
                "calibration", "calibrazione", "calibrage", "kalibrierung", "steering angle reset",
                "adaptation", "adaption", "adaptamento", "adattamento",
                "reset", "resetting", "controller reset", "disc wear reset", "forced resetting",
                "deletion", "delete", "erase", "cancelling", "cancellation", "cancellazione",
                "cancellare", "effacement", "loeschung", "lÃ¶schung", "error deletion", "errors deletion",
                "statistical data transfer", "transfert donnees statistiques", "trasferimento dati statistici",
                "transferencia datos estadisticos", "transferencia datos estadÃƒÂ\u00ADsticos", "ubertragung statistische daten", "Ã¼bertragung statistische daten",
                "replacement", "replace", "faulty instrument panel", "new instrument panel",
                "sostituzione", "remplacement", "austausch");
        }

        /// <summary>
        /// Gives an entry at least one guided step. When there are no prompts, one confirm-step
        /// instruction is added, and its text is appended to the steps. If steps already exist,
        /// that text lands after them. Existing prompts are never changed.
        /// </summary>
        private static void EnsureProgrammingCodingGuide(ActuatorDef a)
        {
            if (a == null) return;
            // Null lists are replaced so that the additions below and later readers never see
            // null.
            if (a.procedurePrompts == null) a.procedurePrompts = new List<ProcedurePromptDef>();
            if (a.procedureSteps == null) a.procedureSteps = new List<String>();
            if (a.procedurePrompts.Count == 0)
            {
                // A blank name falls back to a fixed label, so the prompt text is never empty.
                string text = String.IsNullOrWhiteSpace(a.name) ? "Programming/Coding procedure" : a.name;
                a.procedurePrompts.Add(new ProcedurePromptDef
                {
                    text = text,
                    kind = "instruction",
                    source = "Backend",
                    method = "backend-guided-programming-coding",
                    action = "confirm-step",
                    requiresConfirmation = true,
                    requiresAnswer = false,
                    resultOnly = false,
                    choices = new List<String>(),
                    comment = "Advanced guided procedure. Follow the exact Backend prompt/options."
                });
                a.procedureSteps.Add(text);
            }
        }

        /// <summary>
        /// Cycle counterpart of the actuator guide, with the same rules.
        /// </summary>
        private static void EnsureProgrammingCodingGuide(CycleDef c)
        {
            if (c == null) return;
            if (c.procedurePrompts == null) c.procedurePrompts = new List<ProcedurePromptDef>();
            if (c.procedureSteps == null) c.procedureSteps = new List<String>();
            if (c.procedurePrompts.Count == 0)
            {
                string text = String.IsNullOrWhiteSpace(c.name) ? "Programming/Coding procedure" : c.name;
                c.procedurePrompts.Add(new ProcedurePromptDef
                {
                    text = text,
                    kind = "instruction",
                    source = "Backend",
                    method = "backend-guided-programming-coding",
                    action = "confirm-step",
                    requiresConfirmation = true,
                    requiresAnswer = false,
                    resultOnly = false,
                    choices = new List<String>(),
                    comment = "Advanced guided procedure. Follow the exact Backend prompt/options."
                });
                c.procedureSteps.Add(text);
            }
        }

        /// <summary>
        /// Marks an entry in place as pro-only programming/coding. Tier, safety, grid status and
        /// group are always overwritten. Method and method source are filled only when blank. A
        /// guide prompt is then guaranteed.
        /// </summary>
        private static void MarkProgrammingCodingProcedure(ActuatorDef a)
        {
            if (a == null) return;
            a.tier = "pro";
            a.safety = "PRO-only";
            a.grid_status = "PRO";
            a.procedureGroup = "Programming/Coding";
            if (String.IsNullOrWhiteSpace(a.procedureMethod)) a.procedureMethod = "backend-guided-programming-coding";
            if (String.IsNullOrWhiteSpace(a.procedureMethodSource)) a.procedureMethodSource = "FIX52 advanced procedure grouping";
            EnsureProgrammingCodingGuide(a);
        }

        /// <summary>
        /// Cycle counterpart with the same overwrite and fill rules.
        /// </summary>
        private static void MarkProgrammingCodingProcedure(CycleDef c)
        {
            if (c == null) return;
            c.tier = "pro";
            c.safety = "PRO-only";
            c.grid_status = "PRO";
            c.procedureGroup = "Programming/Coding";
            if (String.IsNullOrWhiteSpace(c.procedureMethod)) c.procedureMethod = "backend-guided-programming-coding";
            if (String.IsNullOrWhiteSpace(c.procedureMethodSource)) c.procedureMethodSource = "FIX52 advanced procedure grouping";
            EnsureProgrammingCodingGuide(c);
        }
        /// <summary>
        /// Returns the classifier's UI label for a function name. It returns empty when neither
        /// forward source is set, when the definition is not forward-only, or when the classifier
        /// returns null.
        /// </summary>
        private string ResolveBackendForwardUiStateLabel(string functionName)
        {
            if (_backendForward == null && _sourceBackendForward == null) return String.Empty;
            if (!IsBackendForwardOrNotMappedForwardOnlyDefinition()) return String.Empty;
            BackendForwardDecision decision = ClassifyBackendForwardDecision(functionName);
            return decision == null ? String.Empty : (decision.UiStateLabel ?? String.Empty);
        }
        /// <summary>
        /// Order matters here. Marking and the forward label update the object before the base plan
        /// reads its tier, safety and grid status. The procedure fields are then copied, and
        /// pro-only settings override the base values. The two prompt adjustments run last, so the
        /// single-command rewrite also sees any prompt inserted just before it.
        /// </summary>
        private MainForm.SafeFunctionPlan BuildSafeFunctionPlan(ActuatorDef a)
        {
            if (a != null && IsProgrammingCodingProcedure(a)) MarkProgrammingCodingProcedure(a);
            if (a != null && IsBackendForwardOrNotMappedForwardOnlyDefinition())
            {
                string backendForwardState = ResolveBackendForwardUiStateLabel(a.name);
                // A blank label leaves the existing grid status unchanged.
                if (!String.IsNullOrWhiteSpace(backendForwardState)) a.grid_status = backendForwardState;
            }
            // A null definition yields an empty name and comment, with null execution, tier,
            // safety and status.
            MainForm.SafeFunctionPlan plan = BuildBaseSafeFunctionPlan(false, a == null ? String.Empty : a.name, a == null ? String.Empty : BuildActuatorComment(a), a == null ? null : a.execution, a == null ? null : a.tier, a == null ? null : a.safety, a == null ? null : a.grid_status);
            plan.ProcedureSteps = a == null ? new List<string>() : CleanProcedureStepList(a.procedureSteps);
            // Steps are passed along with the prompts, so prompt cleaning can draw on them.
            plan.ProcedurePrompts = a == null ? new List<ProcedurePromptDef>() : CleanProcedurePromptList(a.procedurePrompts, a.procedureSteps);
            // Each plan starts with no answers.
            plan.ProcedureAnswers = new List<string>();
            plan.ProcedurePossibleResults = CleanProcedureResultList(a == null ? null : a.outcomes);
            // Results from the outcomes come first; results derived from the prompts are then
            // added.
            AddProcedurePossibleResults(plan, ProcedurePossibleResultsFromPrompts(plan.ProcedurePrompts));
            plan.ProcedureMethod = a == null ? String.Empty : CleanText(a.procedureMethod);
            plan.ProcedureMethodSource = a == null ? String.Empty : CleanText(a.procedureMethodSource);
            plan.ProcedureGroup = a == null ? String.Empty : CleanText(a.procedureGroup);
            // Evaluated again on the object, which may already carry the marks set above.
            plan.ProgrammingCodingProcedure = a != null && IsProgrammingCodingProcedure(a);
            // Forces pro-only settings, overriding whatever the base plan set, and disallows
            // standard use.
            if (plan.ProgrammingCodingProcedure) { plan.ProOnly = true; plan.Tier = "pro"; plan.Safety = "PRO-only"; plan.StandardAllowed = false; }
            EnsureRuntimeContinuousOutputPrompt(plan);
            EnsureSingleCommandDoesNotRequestText(plan);
            return plan;
        }
        /// <summary>
        /// Cycle counterpart of the actuator plan builder. It skips the continuous-output prompt
        /// step but still applies the single-command rewrite.
        /// </summary>
        private MainForm.SafeFunctionPlan BuildSafeFunctionPlan(CycleDef c)
        {
            if (c != null && IsProgrammingCodingProcedure(c)) MarkProgrammingCodingProcedure(c);
            if (c != null && IsBackendForwardOrNotMappedForwardOnlyDefinition())
            {
                string backendForwardState = ResolveBackendForwardUiStateLabel(c.name);
                if (!String.IsNullOrWhiteSpace(backendForwardState)) c.grid_status = backendForwardState;
            }
            MainForm.SafeFunctionPlan plan = BuildBaseSafeFunctionPlan(true, c == null ? String.Empty : c.name, c == null ? String.Empty : BuildCycleComment(c), c == null ? null : c.execution, c == null ? null : c.tier, c == null ? null : c.safety, c == null ? null : c.grid_status);
            plan.ProcedureSteps = c == null ? new List<string>() : CleanProcedureStepList(c.procedureSteps);
            plan.ProcedurePrompts = c == null ? new List<ProcedurePromptDef>() : CleanProcedurePromptList(c.procedurePrompts, c.procedureSteps);
            plan.ProcedureAnswers = new List<string>();
            plan.ProcedurePossibleResults = CleanProcedureResultList(c == null ? null : c.outcomes);
            AddProcedurePossibleResults(plan, ProcedurePossibleResultsFromPrompts(plan.ProcedurePrompts));
            plan.ProcedureMethod = c == null ? String.Empty : CleanText(c.procedureMethod);
            plan.ProcedureMethodSource = c == null ? String.Empty : CleanText(c.procedureMethodSource);
            plan.ProcedureGroup = c == null ? String.Empty : CleanText(c.procedureGroup);
            plan.ProgrammingCodingProcedure = c != null && IsProgrammingCodingProcedure(c);
            if (plan.ProgrammingCodingProcedure) { plan.ProOnly = true; plan.Tier = "pro"; plan.Safety = "PRO-only"; plan.StandardAllowed = false; }
            EnsureSingleCommandDoesNotRequestText(plan);
            return plan;
        }
        /// <summary>
        /// Adds an activate/deactivate choice for functions whose names look like outputs. Cycle
        /// plans and non-matching names are skipped. Nothing is added when an existing prompt
        /// already qualifies as a continuous command choice. Otherwise an answer prompt with
        /// default choices becomes the first prompt.
        /// </summary>
        private void EnsureRuntimeContinuousOutputPrompt(MainForm.SafeFunctionPlan plan)
        {
            if (plan == null || plan.Cycle) return;
            if (!LooksLikeContinuousOutputFunctionName(plan.Name)) return;
            if (plan.ProcedurePrompts == null) plan.ProcedurePrompts = new List<ProcedurePromptDef>();
            foreach (ProcedurePromptDef existing in plan.ProcedurePrompts) if (IsContinuousCommandChoicePrompt(existing, plan)) return;
            ProcedurePromptDef prompt = new ProcedurePromptDef
            {
                text = "Select whether to activate or deactivate this output.",
                kind = "answer",
                method = "operator-choice",
                action = "select-answer",
                source = "Backend",
                requiresConfirmation = true,
                requiresAnswer = true,
                resultOnly = false,
                choices = BuildDefaultContinuousCommandChoices(plan),
                comment = "FIX43 runtime guide: continuous output command. Continue sends selected command and keeps the window open; Cancel Procedure exits."
            };
            // Inserted at index 0 so the operator chooses the command before any other step.
            plan.ProcedurePrompts.Insert(0, prompt);
            if (plan.ProcedureSteps == null) plan.ProcedureSteps = new List<string>();
            // The text becomes the first step unless an equal step exists, compared after
            // Normalize and ignoring case.
            if (!plan.ProcedureSteps.Any(x => String.Equals(Normalize(x), Normalize(prompt.text), StringComparison.OrdinalIgnoreCase)))
                plan.ProcedureSteps.Insert(0, prompt.text);
            // The method fields are filled only when blank, so existing values win.
            if (String.IsNullOrWhiteSpace(plan.ProcedureMethod)) plan.ProcedureMethod = "backend-continuous-output-command";
            if (String.IsNullOrWhiteSpace(plan.ProcedureMethodSource)) plan.ProcedureMethodSource = "FIX43 runtime guided output layer";
        }
        /// <summary>
        /// Turns a prompt into a plain confirm-step instruction that asks for no answer. This
        /// applies to prompts that read like a single command, and to every prompt when the plan
        /// name contains "clutch configuration". requiresConfirmation is left as it was.
        /// </summary>
        private void EnsureSingleCommandDoesNotRequestText(MainForm.SafeFunctionPlan plan)
        {
            if (plan == null || plan.ProcedurePrompts == null) return;
            foreach (ProcedurePromptDef prompt in plan.ProcedurePrompts)
            {
                // Null prompts in the list are skipped rather than rejected.
                if (prompt == null) continue;
                if (LooksLikeSingleEcuCommandPrompt(prompt.text) || Normalize(plan.Name).Contains("clutch configuration"))
                {
                    prompt.kind = "instruction";
                    prompt.method = "operator-instruction";
                    prompt.action = "confirm-step";
                    prompt.requiresAnswer = false;
                    prompt.resultOnly = false;
                    // Choices are kept for other prompts but cleared for clutch configuration, so
                    // no option list is shown there.
                    if (prompt.choices == null) prompt.choices = new List<String>();
                    if (Normalize(plan.Name).Contains("clutch configuration")) prompt.choices.Clear();
                }
            }
        }
        /// <summary>
        /// The exclusion words are checked first. A name whose normalized text contains "learning"
        /// returns false even if it also contains "fan". After that, any single output word such as
        /// "fan" or "relay" returns true.
        /// </summary>
        private static bool LooksLikeContinuousOutputFunctionName(string name)
        {
            string n = Normalize(name ?? String.Empty);
            if (String.IsNullOrWhiteSpace(n)) return false;
            if (n.Contains("configuration") || n.Contains("configur") || n.Contains("coding") || n.Contains("calibration") || n.Contains("learning") || n.Contains("adaptation") || n.Contains("memorization") || n.Contains("customization") || n.Contains("qualification") || n.Contains("clutch configuration")) return false;
            string[] needles = new[] { "relay", "fan", "compressor", "pump", "solenoid", "sol. valve", "valve", "electroinjector", "injector", "iniett", "motor", "actuator", "buzzer", "lamp", "light", "warning light", "heater", "blower", "recirculation", "distribution", "by-pass", "bypass", "variable intake" };
            foreach (string needle in needles) if (n.Contains(needle)) return true;
            return false;
        }

    }
}
