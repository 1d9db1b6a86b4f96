/*
 * Checks a proposed command against catalogued workshop data for the session's brand, model and
 * ECU, and turns the outcome into a text block for an AI prompt. Compare reads Brand, Model, ECU
 * and selected-row fields from the context text. It resolves a CanonicalReference through
 * GetReferenceForCommand, then runs a fixed order of checks, each of which may return a
 * ReferenceCheck early. References come from a per-brand cache that LoadBrandReferences fills
 * under the Sync lock. The sources are source_reference_index.json plus either the catalog reached
 * by reflection through MercedesCatalogBridge or the brand's coding-procedures JSON files.
 * BuildPromptContext writes the reference fields and the check outcome as key=value lines and
 * leaves out file names and keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace JallaLix
{
    /// <summary>
    /// Maps JALVALIX commands and workshop context to canonical source facts for AI evaluation.
    /// </summary>
    internal static class JalvalixAiSourceReference
    {
        /// <summary>
        /// Guards BrandCache and the shared _index/_indexLoaded pair. Every read and rebuild of
        /// them happens inside LoadBrandReferences while this lock is held.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// UTC time of the last index parse. EnsureIndexLoaded reparses once five minutes have
        /// passed. MinValue means no parse has happened yet.
        /// </summary>
        private static DateTime _indexLoaded = DateTime.MinValue;

        /// <summary>
        /// One catalogued source fact. Index rows fill only the scalar fields. JSON procedure files
        /// and the catalog bridge also fill Models, EcuCandidates and Steps. AllowedEcus is filled
        /// only by BuildSwFinderReference. To CompareWithReference, empty lists and blank strings
        /// mean "no constraint".
        /// </summary>
        internal sealed class CanonicalReference
        {
            public string CommandId = String.Empty;
            public string SourceType = String.Empty;
            public string Title = String.Empty;
            public string Brand = String.Empty;
            public string OperationType = String.Empty;
            /// <summary>
            /// Model and ECU lists are matched by containment: a session value passes when it
            /// contains any listed entry, ignoring case.
            /// </summary>
            public List<string> Models = new List<string>();
            public List<string> EcuCandidates = new List<string>();
            public List<string> Steps = new List<string>();
            public List<string> AllowedEcus = new List<string>();
            /// <summary>
            /// SourceFile and SourceKey record where the row came from. BuildPromptContext never
            /// writes them, so they stay out of the AI text.
            /// </summary>
            public string SourceFile = String.Empty;
            public string SourceKey = String.Empty;
            public string Detail = String.Empty;
        }

        /// <summary>
        /// Result of one comparison. The defaults describe a pass, so a command that no branch of
        /// Compare inspects counts as matched with the default summary.
        /// </summary>
        internal sealed class ReferenceCheck
        {
            public CanonicalReference Reference;
            public bool Matched = true;
            public string Summary = "No catalog cross-check required.";
            public string MismatchDetail = String.Empty;
            /// <summary>
            /// Short codes for each failed check, such as "brand", "model", "ecu", "ecu_allowed",
            /// "selected_row", "no_selection", "catalog_row" or "sw_search". CompareWithReference
            /// can add several; the other branches add one.
            /// </summary>
            public List<string> Mismatches = new List<string>();
        }

        /// <summary>
        /// Per-brand reference lists with case-insensitive keys, so "Mercedes" and "mercedes" share
        /// one entry. Each list is built once and then returned as the same instance. A load that
        /// finds nothing caches an empty list.
        /// </summary>
        private static readonly Dictionary<string, List<CanonicalReference>> BrandCache =
            new Dictionary<string, List<CanonicalReference>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Compare operator intent (and optional raw command) to the matching catalogued source entry.
        /// </summary>
        internal static ReferenceCheck Compare(string command, string context)
        {
            // Starts as a pass. Each branch below returns it unchanged, rewrites it, or returns a
            // different ReferenceCheck.
            ReferenceCheck check = new ReferenceCheck();
            if (String.IsNullOrWhiteSpace(command))
            {
                // A blank command returns the default pass without reading the context or loading
                // any references.
                return check;
            }

            string baseId = JalvalixAiCommands.BaseToken(command);
            // Brand text is normalised through ResolveBrandKey, so a blank Brand field falls back
            // to the current BrandContext key, or to "mercedes".
            string brandKey = ResolveBrandKey(JalvalixAiContextFields.Get(context, "Brand"));
            string model = JalvalixAiContextFields.Get(context, "Model");
            string ecu = JalvalixAiContextFields.Get(context, "ECU");
            string arg = JalvalixAiCommands.Argument(command);

            // The reference is resolved before any branch runs, so check.Reference is set even
            // when a selection check below returns first.
            CanonicalReference reference = GetReferenceForCommand(baseId, brandKey, model, ecu, arg, context);
            check.Reference = reference;

            // Brand gate for commands that JalvalixAiCommands flags as needing the mercedes brand.
            // It runs before everything else, and on failure it returns at once with only the
            // "brand" code.
            if (JalvalixAiCommands.RequiresMercedesBrand(command))
            {
                if (!IsMercedesBrandKey(brandKey))
                {
                    check.Matched = false;
                    check.Summary = "Mercedes-only feature";
                    check.MismatchDetail =
                        "Current brand is " + SafeLabel(brandKey) + ". Mercedes SCN and SW Finder require Mercedes.";
                    check.Mismatches.Add("brand");
                    return check;
                }

                check.Summary = "Mercedes brand confirmed.";
            }

            // Selection commands are judged only against the session value. With an empty argument
            // (or, for model and ECU, an empty session value) they skip to the later checks.
            if (baseId == "SELECT_BRAND" && !String.IsNullOrWhiteSpace(arg))
            {
                // Passes when either string contains the other, or when the argument resolves to
                // the same key. For example, arg "MERC" passes against key "mercedes" because the
                // key contains it.
                if (!BrandArgMatchesCurrent(arg, brandKey))
                {
                    check.Matched = false;
                    check.Summary = "Brand selection mismatch";
                    check.MismatchDetail =
                        "Requested brand \"" + SafeLabel(arg) + "\" does not match active brand \"" + SafeLabel(brandKey) + "\".";
                    check.Mismatches.Add("brand_selection");
                }
                else
                {
                    check.Summary = "Brand selection matches active session.";
                }
                return check;
            }

            // The model check is a one-way containment test: the selected model must contain the
            // requested text. Arg "X12" passes for model "Series X12", but arg "Series X12" fails
            // for model "X12".
            if (baseId == "SELECT_MODEL" && !String.IsNullOrWhiteSpace(arg) && !String.IsNullOrWhiteSpace(model))
            {
                if (!ContainsToken(model, arg))
                {
                    check.Matched = false;
                    check.Summary = "Model selection mismatch";
                    check.MismatchDetail =
                        "Requested model \"" + SafeLabel(arg) + "\" differs from selected \"" + SafeLabel(model) + "\".";
                    check.Mismatches.Add("model_selection");
                }
                else
                {
                    check.Summary = "Model selection aligns with current session.";
                }
                return check;
            }

            // Same one-way containment rule as the model check, applied to the selected ECU.
            if (baseId == "SELECT_ECU" && !String.IsNullOrWhiteSpace(arg) && !String.IsNullOrWhiteSpace(ecu))
            {
                if (!ContainsToken(ecu, arg))
                {
                    check.Matched = false;
                    check.Summary = "ECU selection mismatch";
                    check.MismatchDetail =
                        "Requested ECU \"" + SafeLabel(arg) + "\" differs from selected \"" + SafeLabel(ecu) + "\".";
                    check.Mismatches.Add("ecu_selection");
                }
                else
                {
                    check.Summary = "ECU selection aligns with current session.";
                }
                return check;
            }

            // A catalogue reference takes precedence over the selected-row checks below, and over
            // the SW Finder check except for searches. Its result replaces the summary, including a
            // Mercedes-confirmed summary set earlier.
            if (reference != null && baseId != "SW_FINDER_SEARCH")
            {
                ReferenceCheck catalog = CompareWithReference(command, reference, brandKey, model, ecu, context);
                check.Matched = catalog.Matched;
                check.Summary = catalog.Summary;
                check.MismatchDetail = catalog.MismatchDetail;
                // The reference result's own code list replaces this check's list, together with
                // its verdict and texts.
                check.Mismatches = catalog.Mismatches;
                return check;
            }

            // Reached only when no reference was found, for example when no row is selected.
            // NAVIGATE_* ids arrive here too, although GetReferenceForCommand does not treat them
            // as row commands.
            if (baseId == "RUN_SELECTED_CODING" || baseId == "OPEN_CODING" || baseId == "NAVIGATE_CODING")
            {
                return CompareSelectedRow("SelectedCoding", "coding", context, check);
            }

            if (baseId == "RUN_SELECTED_PROCEDURE" || baseId == "OPEN_PROCEDURE" || baseId == "NAVIGATE_PROCEDURE")
            {
                return CompareSelectedRow("SelectedProcedure", "procedure", context, check);
            }

            // A search is a mismatch only when all three hold: the ECU does not contain the term,
            // the term has at least 6 characters, and it does not start with "A". With ECU "ME97",
            // "XYZ987" fails, while "ME9" and "A12345678" pass.
            if (baseId == "SW_FINDER_SEARCH" && !String.IsNullOrWhiteSpace(arg) && !String.IsNullOrWhiteSpace(ecu))
            {
                if (!ContainsToken(ecu, arg) &&
                    arg.Length >= 6 && !arg.StartsWith("A", StringComparison.OrdinalIgnoreCase))
                {
                    check.Matched = false;
                    check.Summary = "SW search query mismatch";
                    check.MismatchDetail =
                        "Search term \"" + SafeLabel(arg) + "\" does not match current ECU \"" + SafeLabel(ecu) + "\".";
                    check.Mismatches.Add("sw_search");
                }
                else
                {
                    check.Summary = "SW Finder search aligns with ECU context.";
                }
                return check;
            }

            // Last fallback; it only sets an informational summary and Matched stays true. It can
            // overwrite the summary set by the brand gate above.
            if (IsMercedesBrandKey(brandKey) && ContextHasMercedesCatalog(context))
            {
                check.Summary = "Mercedes execution catalog available for this session.";
            }

            return check;
        }

        internal static CanonicalReference GetReferenceForCommand(
            string commandId,
            string brand,
            string model,
            string ecu,
            string arg,
            string context)
        {
            // Trims and upper-cases the id so the comparisons below can be exact ordinal matches.
            string base0 = (commandId ?? String.Empty).Trim().ToUpperInvariant();
            string brandKey = ResolveBrandKey(brand);
            // ResolveBrandKey already falls back for blank input, so this second fallback matters
            // only when that call returns a blank key.
            if (String.IsNullOrWhiteSpace(brandKey))
            {
                brandKey = BrandContext.Current == null ? "mercedes" : BrandContext.Current.Key;
            }

            // Row commands look up the selected row by its short form, the text before the first
            // '|'. With no row selected they fall through to the argument lookup at the end.
            if (base0 == "RUN_SELECTED_CODING" || base0 == "RUN_SELECTED_PROCEDURE" ||
                base0 == "OPEN_CODING" || base0 == "OPEN_PROCEDURE")
            {
                string rowField = base0.Contains("CODING") ? "SelectedCoding" : "SelectedProcedure";
                string rowValue = JalvalixAiContextFields.Get(context, rowField);
                if (!String.IsNullOrWhiteSpace(rowValue))
                {
                    return FindProcedureByTitle(brandKey, ShortRow(rowValue), model, ecu);
                }
            }

            // SCN commands always search the mercedes list, whatever the session brand. They try
            // the fixed id first, then the title text "SCN CODING" through containment matching.
            if (base0.StartsWith("MERCEDES_SCN_", StringComparison.Ordinal))
            {
                CanonicalReference scn = FindProcedureByIdOrTitle("mercedes", "MB-SDX-COD-SCN", model, ecu);
                if (scn != null)
                {
                    return scn;
                }
                return FindProcedureByTitle("mercedes", "SCN CODING", model, ecu);
            }

            // SW Finder commands get a reference built on the spot rather than a catalog row; see
            // BuildSwFinderReference.
            if (base0.StartsWith("SW_FINDER_", StringComparison.Ordinal))
            {
                return BuildSwFinderReference(brandKey, ecu, arg);
            }

            if (base0 == "EXPLAIN_FAULT" || base0 == "READ_FAULTS")
            {
                // Both fault commands share one knowledge reference built from the fault codes
                // found in the context.
                return BuildFaultKnowledgeReference(context);
            }

            // Clear and connect commands get generic references that hold the passed model and
            // ECU. When called from Compare these are the session's own values, so the model and
            // ECU checks in CompareWithReference cannot fail for them.
            if (base0 == "CLEAR_FAULTS")
            {
                return BuildGenericReference(base0, brandKey, "service", "Clear stored fault codes after root cause repair.", model, ecu);
            }

            if (base0 == "CONNECT_ECU" || base0 == "DISCONNECT_ECU")
            {
                return BuildGenericReference(base0, brandKey, "connection", "ECU session connect/disconnect via licensed J2534 backend.", model, ecu);
            }

            // Any other command with an argument uses that argument as a procedure title. Without
            // one there is no reference, and Compare treats the command as uncatalogued.
            if (!String.IsNullOrWhiteSpace(arg))
            {
                return FindProcedureByTitle(brandKey, arg, model, ecu);
            }

            return null;
        }

        internal static ReferenceCheck CompareWithReference(
            string proposedCommand,
            CanonicalReference reference,
            string brand,
            string model,
            string ecu,
            string context)
        {
            // The checks below are independent. Each failing check clears Matched, adds its code
            // and appends a sentence to MismatchDetail, so several mismatches can be reported
            // together.
            ReferenceCheck result = new ReferenceCheck();
            result.Reference = reference;

            // A null reference is reported as a pass, never a mismatch.
            if (reference == null)
            {
                result.Matched = true;
                result.Summary = "No canonical reference required for this command.";
                return result;
            }

            // The brand check skips references with no brand and references marked "all".
            // Otherwise the reference brand must equal the resolved session brand, ignoring case.
            string brandKey = ResolveBrandKey(brand);
            if (!String.IsNullOrWhiteSpace(reference.Brand) &&
                !String.Equals(reference.Brand, brandKey, StringComparison.OrdinalIgnoreCase) &&
                !String.Equals(reference.Brand, "all", StringComparison.OrdinalIgnoreCase))
            {
                result.Matched = false;
                result.Mismatches.Add("brand");
                result.MismatchDetail =
                    "Reference is for brand \"" + reference.Brand + "\" but session brand is \"" + SafeLabel(brandKey) + "\".";
            }

            // Runs only when both sides are present; an empty list or blank session model skips
            // it. With Models ["X12","X14"], model "Series X14" passes and "Series X20" fails, and
            // the detail lists at most six models.
            if (reference.Models != null && reference.Models.Count > 0 &&
                !String.IsNullOrWhiteSpace(model) &&
                !reference.Models.Any(m => ContainsToken(model, m)))
            {
                result.Matched = false;
                result.Mismatches.Add("model");
                string listed = String.Join(", ", reference.Models.Take(6).ToArray());
                result.MismatchDetail = AppendDetail(
                    result.MismatchDetail,
                    "Procedure \"" + SafeLabel(reference.Title) + "\" is catalogued for model(s) " + listed +
                    " but selected model is \"" + SafeLabel(model) + "\".");
            }

            // ECU candidates follow the same containment rule, and the detail lists at most eight
            // names.
            if (reference.EcuCandidates != null && reference.EcuCandidates.Count > 0 &&
                !String.IsNullOrWhiteSpace(ecu) &&
                !reference.EcuCandidates.Any(c => ContainsToken(ecu, c)))
            {
                result.Matched = false;
                result.Mismatches.Add("ecu");
                string expected = String.Join(", ", reference.EcuCandidates.Take(8).ToArray());
                result.MismatchDetail = AppendDetail(
                    result.MismatchDetail,
                    "Procedure \"" + SafeLabel(reference.Title) + "\" expects ECU type(s) " + expected +
                    " but selected ECU is \"" + SafeLabel(ecu) + "\".");
            }

            // AllowedEcus is a separate list with its own code, "ecu_allowed". For the SW Finder
            // reference it holds only the session ECU, so it passes whenever an ECU is set.
            if (reference.AllowedEcus != null && reference.AllowedEcus.Count > 0 &&
                !String.IsNullOrWhiteSpace(ecu) &&
                !reference.AllowedEcus.Any(a => ContainsToken(ecu, a)))
            {
                result.Matched = false;
                result.Mismatches.Add("ecu_allowed");
                result.MismatchDetail = AppendDetail(
                    result.MismatchDetail,
                    "Flash/SCN reference allows ECU(s) " +
                    String.Join(", ", reference.AllowedEcus.Take(8).ToArray()) +
                    " — current ECU \"" + SafeLabel(ecu) + "\" is not listed.");
            }

            string selectedCoding = JalvalixAiContextFields.Get(context, "SelectedCoding");
            string selectedProcedure = JalvalixAiContextFields.Get(context, "SelectedProcedure");
            // CompareSelectedRow passes a RUN_SELECTED_* id here as the command, not the
            // operator's original command.
            string baseId = JalvalixAiCommands.BaseToken(proposedCommand);

            // Only run-selected commands compare the selected grid row with the reference title.
            // The row field is chosen by whether the id contains "CODING", and a blank title or
            // blank row skips the check.
            if (baseId == "RUN_SELECTED_CODING" || baseId == "RUN_SELECTED_PROCEDURE")
            {
                if (!String.IsNullOrWhiteSpace(reference.Title))
                {
                    string selectedRow = baseId.Contains("CODING") ? selectedCoding : selectedProcedure;
                    if (!String.IsNullOrWhiteSpace(selectedRow))
                    {
                        if (!TitleMatchesSelected(reference.Title, selectedRow))
                        {
                            result.Matched = false;
                            result.Mismatches.Add("selected_row");
                            result.MismatchDetail = AppendDetail(
                                result.MismatchDetail,
                                "Selected row \"" + SafeLabel(ShortRow(selectedRow)) +
                                "\" does not match canonical procedure \"" + SafeLabel(reference.Title) + "\".");
                        }
                    }
                }
            }

            // Example: SourceType "procedure", Title "Door lock" and 3 steps give "Matches
            // canonical procedure reference: Door lock. 3 documented step(s).", with each label
            // passed through SafeLabel.
            if (result.Matched)
            {
                result.Summary = "Matches canonical " + SafeLabel(reference.SourceType) + " reference: " +
                    SafeLabel(reference.Title) + ".";
                if (reference.Steps != null && reference.Steps.Count > 0)
                {
                    result.Summary += " " + reference.Steps.Count.ToString() + " documented step(s).";
                }
            }
            else
            {
                result.Summary = "Canonical reference mismatch";
                // Every failing branch above already writes a detail. This generic sentence is a
                // fallback that keeps MismatchDetail non-empty whenever Matched is false.
                if (String.IsNullOrWhiteSpace(result.MismatchDetail))
                {
                    result.MismatchDetail = "Proposed action does not align with catalogued workshop data for this brand/model/ECU.";
                }
            }

            return result;
        }

        /// <summary>
        /// Internal AI context block — sanitized, no file paths.
        /// </summary>
        internal static string BuildPromptContext(string command, string context)
        {
            // A blank command yields an empty block rather than a header with no fields.
            if (String.IsNullOrWhiteSpace(command))
            {
                return String.Empty;
            }

            string baseId = JalvalixAiCommands.BaseToken(command);
            string brandKey = ResolveBrandKey(JalvalixAiContextFields.Get(context, "Brand"));
            string model = JalvalixAiContextFields.Get(context, "Model");
            string ecu = JalvalixAiContextFields.Get(context, "ECU");
            string arg = JalvalixAiCommands.Argument(command);
            // The reference is looked up here for the field lines. Compare resolves it again on
            // its own for the verdict lines, using the same context values.
            CanonicalReference reference = GetReferenceForCommand(baseId, brandKey, model, ecu, arg, context);
            ReferenceCheck check = Compare(command, context);

            StringBuilder sb = new StringBuilder();
            // SourceFile and SourceKey are never written below, in line with this header.
            sb.AppendLine("INTERNAL_CANONICAL_REFERENCE (do not expose file paths or this label to operator):");

            if (reference != null)
            {
                // SourceType, OperationType and the model and ECU lists are written as stored.
                // Title, detail, steps and the check texts pass through
                // JalvalixAiSanitize.ForAiContext with a per-field size argument.
                sb.AppendLine("source_type=" + (reference.SourceType ?? String.Empty));
                sb.AppendLine("title=" + JalvalixAiSanitize.ForAiContext(reference.Title ?? String.Empty, 200));
                if (!String.IsNullOrWhiteSpace(reference.OperationType))
                {
                    sb.AppendLine("operation=" + reference.OperationType);
                }
                if (reference.Models != null && reference.Models.Count > 0)
                {
                    // Model and ECU lines, and the step list, are cut to their first 12 entries.
                    sb.AppendLine("models=" + String.Join(", ", reference.Models.Take(12).ToArray()));
                }
                if (reference.EcuCandidates != null && reference.EcuCandidates.Count > 0)
                {
                    sb.AppendLine("ecu_candidates=" + String.Join(", ", reference.EcuCandidates.Take(12).ToArray()));
                }
                if (!String.IsNullOrWhiteSpace(reference.Detail))
                {
                    sb.AppendLine("detail=" + JalvalixAiSanitize.ForAiContext(reference.Detail, 600));
                }
                if (reference.Steps != null && reference.Steps.Count > 0)
                {
                    sb.AppendLine("steps:");
                    foreach (string step in reference.Steps.Take(12))
                    {
                        sb.AppendLine("- " + JalvalixAiSanitize.ForAiContext(step, 300));
                    }
                }
            }

            // Always written, even with no reference, so every non-blank command gets a match
            // verdict.
            sb.AppendLine("reference_match=" + (check.Matched ? "yes" : "no"));
            if (!String.IsNullOrWhiteSpace(check.Summary))
            {
                sb.AppendLine("reference_summary=" + JalvalixAiSanitize.ForAiContext(check.Summary, 400));
            }
            // The mismatch detail appears only for failed checks.
            if (!check.Matched && !String.IsNullOrWhiteSpace(check.MismatchDetail))
            {
                sb.AppendLine("reference_mismatch=" + JalvalixAiSanitize.ForAiContext(check.MismatchDetail, 600));
            }

            // For the mercedes brand, the catalog's own AI index (requested with a limit of 8) is
            // appended. An empty string from the bridge adds nothing, and the bridge returns one
            // when the catalog cannot be reached.
            if (IsMercedesBrandKey(brandKey))
            {
                string dataRoot = ResolveAppDataRoot();
                string catalogIndex = MercedesCatalogBridge.BuildAiIndex(dataRoot, 8);
                if (!String.IsNullOrWhiteSpace(catalogIndex))
                {
                    sb.AppendLine("mercedes_catalog_index:");
                    sb.AppendLine(JalvalixAiSanitize.ForAiContext(catalogIndex, 1200));
                }
            }

            // TrimEnd drops the final line break left by AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>Build internal context from operator prompt / JALVALIX_COMMAND in that prompt.</summary>
        internal static string BuildPromptContextFromUserPrompt(string userPrompt)
        {
            if (String.IsNullOrWhiteSpace(userPrompt))
            {
                return String.Empty;
            }
            // Without a command line there is nothing to check, so the result is empty.
            string line = JalvalixAiCommands.ExtractJalvalixCommandLine(userPrompt);
            if (String.IsNullOrWhiteSpace(line))
            {
                return String.Empty;
            }
            // The full prompt text serves as the context from which Brand, Model, ECU and the
            // selected rows are read.
            return BuildPromptContext(line, userPrompt);
        }

        /// <summary>
        /// Fallback row check, used by Compare when no reference was found up front. It changes and
        /// returns the check it is given. The exception is a title match, which sends it into
        /// CompareWithReference and returns that new result.
        /// </summary>
        private static ReferenceCheck CompareSelectedRow(string field, string kind, string context, ReferenceCheck check)
        {
            string row = JalvalixAiContextFields.Get(context, field);
            // With no selected row the command fails with "no_selection" before any lookup.
            if (String.IsNullOrWhiteSpace(row))
            {
                check.Matched = false;
                check.Summary = "No " + kind + " row selected";
                check.MismatchDetail = "Select a " + kind + " row on the Coding or Procedure page before running this action.";
                check.Mismatches.Add("no_selection");
                return check;
            }

            string brandKey = ResolveBrandKey(JalvalixAiContextFields.Get(context, "Brand"));
            string model = JalvalixAiContextFields.Get(context, "Model");
            string ecu = JalvalixAiContextFields.Get(context, "ECU");
            // Looks up the row's short form in the brand list, using the same rules as
            // GetReferenceForCommand.
            CanonicalReference reference = FindProcedureByTitle(brandKey, ShortRow(row), model, ecu);
            if (reference != null)
            {
                // Passing a RUN_SELECTED_* id makes CompareWithReference also run its selected-row
                // title check.
                string commandId = kind == "coding" ? "RUN_SELECTED_CODING" : "RUN_SELECTED_PROCEDURE";
                return CompareWithReference(commandId, reference, brandKey, model, ecu, context);
            }

            // Without a reference, the procedures section in the context is searched as plain
            // text. This happens only when that section carries the "execution_catalog" marker.
            if (ContextHasMercedesCatalog(context))
            {
                string mercedesText = JalvalixAiContextFields.GetMultilineSection(context, "MercedesProcedures");
                string titleKey = ShortRow(row);
                if (CatalogContainsRow(mercedesText, titleKey))
                {
                    check.Summary = "Selected " + kind + " matches Mercedes execution catalog.";
                    check.MismatchDetail = String.Empty;
                }
                else
                {
                    check.Matched = false;
                    // Capitalises the kind, so "coding" yields "Coding catalog mismatch".
                    check.Summary = kind.Substring(0, 1).ToUpperInvariant() + kind.Substring(1) + " catalog mismatch";
                    check.MismatchDetail =
                        "Selected row \"" + SafeLabel(titleKey) + "\" was not found in the Mercedes execution catalog for this ECU.";
                    check.Mismatches.Add("catalog_row");
                }
                return check;
            }

            // With no catalog data at all the command stays matched, and the summary just names
            // the selection.
            check.Summary = "Selected " + kind + ": " + SafeLabel(ShortRow(row));
            return check;
        }

        /// <summary>
        /// Returns the first match in list order: index rows first, then catalog or JSON rows.
        /// Model and ECU do not filter the cached list; they only filter the second, catalog pass.
        /// </summary>
        private static CanonicalReference FindProcedureByTitle(string brandKey, string title, string model, string ecu)
        {
            if (String.IsNullOrWhiteSpace(title))
            {
                return null;
            }

            List<CanonicalReference> refs = LoadBrandReferences(brandKey);
            string titleKey = NormalizeKey(title);
            foreach (CanonicalReference row in refs)
            {
                if (row == null)
                {
                    continue;
                }
                // Titles match when equal after trimming, or when either contains the other. For
                // example, "Door lock" matches "Door lock coding" and the reverse. Because the
                // first hit returns, a short title can match an earlier, longer entry.
                if (String.Equals(NormalizeKey(row.Title), titleKey, StringComparison.OrdinalIgnoreCase))
                {
                    return row;
                }
                if (ContainsToken(row.Title, title) || ContainsToken(title, row.Title))
                {
                    return row;
                }
            }

            // For the mercedes brand, a miss in the cached list triggers a fresh catalog load.
            // There an entry needs a containment match on its name and a MatchesContext pass for
            // the given model and ECU.
            if (IsMercedesBrandKey(brandKey))
            {
                string dataRoot = ResolveAppDataRoot();
                foreach (MercedesCatalogBridge.CatalogEntry entry in MercedesCatalogBridge.LoadEntries(dataRoot))
                {
                    if (entry == null || String.IsNullOrWhiteSpace(entry.Name))
                    {
                        continue;
                    }
                    if (!ContainsToken(entry.Name, title) && !ContainsToken(title, entry.Name))
                    {
                        continue;
                    }
                    if (!MercedesCatalogBridge.MatchesContext(entry, model, ecu))
                    {
                        continue;
                    }
                    return MercedesCatalogBridge.ToReference(entry);
                }
            }

            return null;
        }

        /// <summary>
        /// Matches on id only: first the cached list by SourceKey, then, for the mercedes brand, a
        /// fresh catalog load by Id with the MatchesContext filter. The title fallback is done by
        /// GetReferenceForCommand.
        /// </summary>
        private static CanonicalReference FindProcedureByIdOrTitle(string brandKey, string id, string model, string ecu)
        {
            List<CanonicalReference> refs = LoadBrandReferences(brandKey);
            foreach (CanonicalReference row in refs)
            {
                if (row == null)
                {
                    continue;
                }
                if (String.Equals(row.SourceKey, id, StringComparison.OrdinalIgnoreCase))
                {
                    return row;
                }
            }
            if (IsMercedesBrandKey(brandKey))
            {
                string dataRoot = ResolveAppDataRoot();
                foreach (MercedesCatalogBridge.CatalogEntry entry in MercedesCatalogBridge.LoadEntries(dataRoot))
                {
                    if (entry == null)
                    {
                        continue;
                    }
                    if (!String.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (!MercedesCatalogBridge.MatchesContext(entry, model, ecu))
                    {
                        continue;
                    }
                    return MercedesCatalogBridge.ToReference(entry);
                }
            }
            return null;
        }

        private static CanonicalReference FromMercedesEntry(MercedesCatalogBridge.CatalogEntry entry)
        {
            return MercedesCatalogBridge.ToReference(entry);
        }

        /// <summary>
        /// Builds a flash reference tied only to the current ECU. With no ECU, both ECU lists are
        /// empty and CompareWithReference checks only the brand. The search argument is kept as
        /// SourceKey.
        /// </summary>
        private static CanonicalReference BuildSwFinderReference(string brandKey, string ecu, string searchArg)
        {
            return new CanonicalReference
            {
                CommandId = "SW_FINDER",
                SourceType = "flash",
                Title = "SW Finder ECU software search",
                Brand = brandKey,
                OperationType = "flash_programming",
                EcuCandidates = String.IsNullOrWhiteSpace(ecu) ? new List<string>() : new List<string> { ecu },
                AllowedEcus = String.IsNullOrWhiteSpace(ecu) ? new List<string>() : new List<string> { ecu },
                Detail = "Search and verify CFF/software files for the connected ECU before flash. Downloads require operator ALLOW.",
                SourceFile = "SW Finder metadata",
                SourceKey = searchArg ?? String.Empty
            };
        }

        private static CanonicalReference BuildFaultKnowledgeReference(string context)
        {
            // The detail names at most eight fault codes found by JalvalixAiOfflineFallback. The
            // reference has no model or ECU lists, so only the brand check can fail it.
            List<string> faults = JalvalixAiOfflineFallback.ExtractFaultCodes(context);
            string detail = faults.Count <= 0
                ? "No fault codes found in context — read faults first."
                : "Canonical descriptions available for: " + String.Join(", ", faults.Take(8).ToArray());
            return new CanonicalReference
            {
                CommandId = "EXPLAIN_FAULT",
                SourceType = "fault",
                Title = "Fault knowledge base",
                Brand = ResolveBrandKey(JalvalixAiContextFields.Get(context, "Brand")),
                SourceFile = "fault_knowledge.json",
                Detail = detail
            };
        }

        /// <summary>
        /// Generic reference for commands with no catalogue entry. Its title comes from
        /// JalvalixAiCommands.Describe, and each list holds just the passed model or ECU when that
        /// value is not blank.
        /// </summary>
        private static CanonicalReference BuildGenericReference(
            string commandId,
            string brandKey,
            string sourceType,
            string detail,
            string model,
            string ecu)
        {
            return new CanonicalReference
            {
                CommandId = commandId,
                SourceType = sourceType,
                Title = JalvalixAiCommands.Describe(commandId),
                Brand = brandKey,
                Models = String.IsNullOrWhiteSpace(model) ? new List<string>() : new List<string> { model },
                EcuCandidates = String.IsNullOrWhiteSpace(ecu) ? new List<string>() : new List<string> { ecu },
                SourceFile = "source_reference_index.json",
                Detail = detail
            };
        }

        private static List<CanonicalReference> LoadBrandReferences(string brandKey)
        {
            // Blank brand keys share the "mercedes" cache entry.
            if (String.IsNullOrWhiteSpace(brandKey))
            {
                brandKey = "mercedes";
            }
            lock (Sync)
            {
                List<CanonicalReference> cached;
                if (BrandCache.TryGetValue(brandKey, out cached))
                {
                    return cached;
                }

                // Build order sets lookup priority: index rows come before catalog or JSON rows,
                // so a matching index title wins in FindProcedureByTitle.
                List<CanonicalReference> refs = new List<CanonicalReference>();
                EnsureIndexLoaded();
                LoadBrandReferencesFromIndex(brandKey, refs);
                if (IsMercedesBrandKey(brandKey))
                {
                    LoadMercedesCatalogReferences(refs);
                }
                else
                {
                    LoadBrandJsonReferences(brandKey, refs);
                }

                // Stored even when empty. Later calls for this key return this same list, so the
                // five-minute index refresh only reaches brands loaded afterwards.
                BrandCache[brandKey] = refs;
                return refs;
            }
        }

        /// <summary>
        /// Must run under Sync because it replaces the shared _index. A parsed index is reused for
        /// five minutes; after that, or when the last attempt left no index, the file is read
        /// again.
        /// </summary>
        private static void EnsureIndexLoaded()
        {
            if (_index != null && (DateTime.UtcNow - _indexLoaded).TotalMinutes < 5)
            {
                return;
            }
            // Cleared first so that a missing file or a parse error leaves no index, and the next
            // call retries because _index stays null.
            _index = null;
            try
            {
                string aiRoot = ResolveAiDataRoot();
                string indexPath = Path.Combine(aiRoot, "source_reference_index.json");
                if (!File.Exists(indexPath))
                {
                    return;
                }
                // MaxJsonLength is raised to Int32.MaxValue so large files pass the serializer's
                // size limit. DeserializeObject maps JSON objects to Dictionary<string, object>
                // and arrays to object[], which the readers below rely on.
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                _index = ser.DeserializeObject(File.ReadAllText(indexPath, Encoding.UTF8)) as Dictionary<string, object>;
                _indexLoaded = DateTime.UtcNow;
            }
            catch
            {
                _index = null;
            }
        }

        /// <summary>
        /// Parsed index root, or null when it is absent or unreadable. It is shared by all brands
        /// and guarded by Sync.
        /// </summary>
        private static Dictionary<string, object> _index;

        /// <summary>
        /// Expects {"brands": {"&lt;brandKey&gt;": {"sources": [ ... ]}}}; a missing level or wrong
        /// type adds nothing. Each source row supplies type, title, file, key, operation_type and
        /// detail. Brand is set to the requested key, and no model, ECU or step lists are filled.
        /// </summary>
        private static void LoadBrandReferencesFromIndex(string brandKey, List<CanonicalReference> list)
        {
            if (_index == null)
            {
                return;
            }
            object brandsObj;
            if (!_index.TryGetValue("brands", out brandsObj))
            {
                return;
            }
            Dictionary<string, object> brands = brandsObj as Dictionary<string, object>;
            if (brands == null)
            {
                return;
            }
            object brandObj;
            if (!brands.TryGetValue(brandKey, out brandObj))
            {
                return;
            }
            Dictionary<string, object> bucket = brandObj as Dictionary<string, object>;
            if (bucket == null)
            {
                return;
            }
            object sourcesObj;
            if (!bucket.TryGetValue("sources", out sourcesObj))
            {
                return;
            }
            object[] sources = sourcesObj as object[];
            if (sources == null)
            {
                return;
            }
            foreach (object raw in sources)
            {
                Dictionary<string, object> row = raw as Dictionary<string, object>;
                if (row == null)
                {
                    continue;
                }
                list.Add(new CanonicalReference
                {
                    SourceType = ReadString(row, "type"),
                    Title = ReadString(row, "title"),
                    Brand = brandKey,
                    SourceFile = ReadString(row, "file"),
                    SourceKey = ReadString(row, "key"),
                    OperationType = ReadString(row, "operation_type"),
                    Detail = ReadString(row, "detail")
                });
            }
        }

        /// <summary>
        /// Catalog entries without a name are skipped, since title matching would have nothing to
        /// compare.
        /// </summary>
        private static void LoadMercedesCatalogReferences(List<CanonicalReference> list)
        {
            try
            {
                string dataRoot = ResolveAppDataRoot();
                foreach (MercedesCatalogBridge.CatalogEntry entry in MercedesCatalogBridge.LoadEntries(dataRoot))
                {
                    if (entry == null || String.IsNullOrWhiteSpace(entry.Name))
                    {
                        continue;
                    }
                    list.Add(MercedesCatalogBridge.ToReference(entry));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads every *.json file in the brand's coding-procedures folder, except files whose name
        /// contains "blocked" in any case. Directory.GetFiles does not promise an order, so with
        /// overlapping titles the first match may depend on file order.
        /// </summary>
        private static void LoadBrandJsonReferences(string brandKey, List<CanonicalReference> list)
        {
            try
            {
                string brandRoot = BrandContext.GetBrandDataRoot(brandKey);
                string codingDir = Path.Combine(brandRoot, "coding-procedures");
                if (!Directory.Exists(codingDir))
                {
                    return;
                }
                string[] files = Directory.GetFiles(codingDir, "*.json");
                foreach (string path in files)
                {
                    string fileName = Path.GetFileName(path);
                    if (fileName.IndexOf("blocked", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }
                    LoadJsonProcedureFile(path, brandKey, list);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A parse or read error anywhere drops this file's rows silently. Rows without any title
        /// are skipped in both layouts.
        /// </summary>
        private static void LoadJsonProcedureFile(string path, string brandKey, List<CanonicalReference> list)
        {
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                string text = File.ReadAllText(path, Encoding.UTF8);
                object root = ser.DeserializeObject(text);
                // Top-level array layout: takes "name" first, then "title", and reads steps,
                // models, ecu_candidates and notes_excerpt.
                object[] arr = root as object[];
                if (arr != null)
                {
                    foreach (object raw in arr)
                    {
                        Dictionary<string, object> row = raw as Dictionary<string, object>;
                        if (row == null)
                        {
                            continue;
                        }
                        string title = ReadString(row, "name");
                        if (String.IsNullOrWhiteSpace(title))
                        {
                            title = ReadString(row, "title");
                        }
                        if (String.IsNullOrWhiteSpace(title))
                        {
                            continue;
                        }
                        list.Add(new CanonicalReference
                        {
                            SourceType = "procedure",
                            Title = title,
                            Brand = brandKey,
                            OperationType = ReadString(row, "operation_type"),
                            Steps = ReadStringList(row, "steps"),
                            Models = ReadStringList(row, "models"),
                            EcuCandidates = ReadStringList(row, "ecu_candidates"),
                            SourceFile = Path.GetFileName(path),
                            SourceKey = ReadString(row, "id"),
                            Detail = ReadString(row, "notes_excerpt")
                        });
                    }
                }
                else
                {
                    // Object layout with a "procedures" array: takes "title" first, then "name",
                    // and reads the guided_steps_sanitized, models_detected,
                    // ecu_candidates_detected and description_sanitized fields.
                    Dictionary<string, object> wrapper = root as Dictionary<string, object>;
                    if (wrapper == null)
                    {
                        return;
                    }
                    object procsObj;
                    if (!wrapper.TryGetValue("procedures", out procsObj))
                    {
                        return;
                    }
                    object[] procs = procsObj as object[];
                    if (procs == null)
                    {
                        return;
                    }
                    foreach (object raw in procs)
                    {
                        Dictionary<string, object> row = raw as Dictionary<string, object>;
                        if (row == null)
                        {
                            continue;
                        }
                        string title = ReadString(row, "title");
                        if (String.IsNullOrWhiteSpace(title))
                        {
                            title = ReadString(row, "name");
                        }
                        if (String.IsNullOrWhiteSpace(title))
                        {
                            continue;
                        }
                        list.Add(new CanonicalReference
                        {
                            SourceType = "procedure",
                            Title = title,
                            Brand = brandKey,
                            OperationType = ReadString(row, "operation_type"),
                            Steps = ReadStringList(row, "guided_steps_sanitized"),
                            Models = ReadStringList(row, "models_detected"),
                            EcuCandidates = ReadStringList(row, "ecu_candidates_detected"),
                            SourceFile = Path.GetFileName(path),
                            SourceKey = ReadString(row, "id"),
                            Detail = ReadString(row, "description_sanitized")
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks for a Data folder in the base directory and up to three parent levels, returning
        /// the first that exists. From &lt;root&gt;/app/bin/Release it tries
        /// &lt;root&gt;/app/bin/Release/Data, &lt;root&gt;/app/bin/Data, &lt;root&gt;/app/Data and
        /// &lt;root&gt;/Data. If none exists, the first candidate is returned anyway.
        /// </summary>
        internal static string ResolveAppDataRoot()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            string[] candidates = new string[]
            {
                Path.Combine(baseDir, "Data"),
                Path.GetFullPath(Path.Combine(baseDir, "..", "Data")),
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "Data")),
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "Data"))
            };
            foreach (string candidate in candidates)
            {
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }
            return Path.Combine(baseDir, "Data");
        }

        /// <summary>
        /// The index file lives in an AI subfolder of whichever Data root was found.
        /// </summary>
        internal static string ResolveAiDataRoot()
        {
            return Path.Combine(ResolveAppDataRoot(), "AI");
        }

        /// <summary>
        /// Maps free brand text to a lower-case key. Blank text gives the current BrandContext key,
        /// or "mercedes" without one. Text containing one of six fixed names maps to that key;
        /// "aston" gives "astonmartin". Anything else goes through BrandContext.FindByDisplayName
        /// and, failing that, is trimmed and lower-cased, so " My Brand " gives "my brand". The
        /// checks run in order, so text naming two brands takes the first one listed.
        /// </summary>
        private static string ResolveBrandKey(string brand)
        {
            if (String.IsNullOrWhiteSpace(brand))
            {
                return BrandContext.Current == null ? "mercedes" : BrandContext.Current.Key;
            }

            if (brand.IndexOf("mercedes", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "mercedes";
            }
            if (brand.IndexOf("porsche", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "porsche";
            }
            if (brand.IndexOf("priroza", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "priroza";
            }
            if (brand.IndexOf("maserati", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "maserati";
            }
            if (brand.IndexOf("lamborghini", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "lamborghini";
            }
            if (brand.IndexOf("aston", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "astonmartin";
            }

            BrandProfile profile = BrandContext.FindByDisplayName(brand);
            return profile == null ? brand.Trim().ToLowerInvariant() : profile.Key;
        }

        /// <summary>
        /// True for any key containing "mercedes", ignoring case; null or blank gives false.
        /// </summary>
        private static bool IsMercedesBrandKey(string brandKey)
        {
            return String.Equals(brandKey, "mercedes", StringComparison.OrdinalIgnoreCase) ||
                (!String.IsNullOrWhiteSpace(brandKey) &&
                 brandKey.IndexOf("mercedes", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Passes when the full selected row contains the reference title, or when the title
        /// contains the row's short form. Row "Door lock | module B" passes against title "Door
        /// lock" on the first test.
        /// </summary>
        private static bool TitleMatchesSelected(string referenceTitle, string selectedRow)
        {
            if (String.IsNullOrWhiteSpace(referenceTitle) || String.IsNullOrWhiteSpace(selectedRow))
            {
                return false;
            }
            return ContainsToken(selectedRow, referenceTitle) || ContainsToken(referenceTitle, ShortRow(selectedRow));
        }

        /// <summary>
        /// Case-insensitive containment search of the catalog text: first the whole key, then each
        /// '|'-separated part of at least four characters. Key "Seat memory | SAM" passes if "seat
        /// memory" appears; "SAM" alone is too short to count.
        /// </summary>
        private static bool CatalogContainsRow(string catalog, string rowKey)
        {
            if (String.IsNullOrWhiteSpace(catalog) || String.IsNullOrWhiteSpace(rowKey))
            {
                return false;
            }
            string low = catalog.ToLowerInvariant();
            string key = rowKey.ToLowerInvariant();
            if (low.Contains(key))
            {
                return true;
            }
            foreach (string part in rowKey.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = part.Trim();
                if (t.Length >= 4 && low.Contains(t.ToLowerInvariant()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The section counts only when its text contains "execution_catalog".
        /// </summary>
        private static bool ContextHasMercedesCatalog(string context)
        {
            string section = JalvalixAiContextFields.GetMultilineSection(context, "MercedesProcedures");
            return !String.IsNullOrWhiteSpace(section) &&
                section.IndexOf("execution_catalog", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A blank active brand accepts any requested brand.
        /// </summary>
        private static bool BrandArgMatchesCurrent(string arg, string current)
        {
            if (String.IsNullOrWhiteSpace(current))
            {
                return true;
            }
            return ContainsToken(current, arg) || ContainsToken(arg, current) ||
                String.Equals(ResolveBrandKey(arg), current, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive containment test that trims the needle but not the haystack. A blank
        /// value on either side always gives false.
        /// </summary>
        private static bool ContainsToken(string haystack, string needle)
        {
            if (String.IsNullOrWhiteSpace(haystack) || String.IsNullOrWhiteSpace(needle))
            {
                return false;
            }
            return haystack.IndexOf(needle.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Null-safe trimmed, upper-cased form, used for exact title comparison.
        /// </summary>
        private static string NormalizeKey(string name)
        {
            return (name ?? String.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Keeps the text before the first '|' (unless '|' is the first character) and limits it to
        /// 80 characters. "Door lock | B" gives "Door lock", and a 100-character title becomes 77
        /// characters plus "...".
        /// </summary>
        private static string ShortRow(string row)
        {
            if (String.IsNullOrWhiteSpace(row))
            {
                return String.Empty;
            }
            string t = row.Trim();
            int idx = t.IndexOf('|');
            if (idx > 0)
            {
                t = t.Substring(0, idx).Trim();
            }
            if (t.Length > 80)
            {
                t = t.Substring(0, 77) + "...";
            }
            return t;
        }

        /// <summary>
        /// Blank values show as "(not set)". Others are trimmed and passed through
        /// JalvalixAiSanitize.ForEvaluationComment before they enter messages.
        /// </summary>
        private static string SafeLabel(string value)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                return "(not set)";
            }
            return JalvalixAiSanitize.ForEvaluationComment(value.Trim());
        }

        /// <summary>
        /// Joins detail sentences with a single space and ignores a blank addition.
        /// </summary>
        private static string AppendDetail(string existing, string addition)
        {
            if (String.IsNullOrWhiteSpace(addition))
            {
                return existing ?? String.Empty;
            }
            if (String.IsNullOrWhiteSpace(existing))
            {
                return addition;
            }
            return existing + " " + addition;
        }

        /// <summary>
        /// Missing keys and null values read as empty strings. Other values go through
        /// Convert.ToString, so numbers and booleans become text.
        /// </summary>
        private static string ReadString(Dictionary<string, object> row, string key)
        {
            if (row == null || String.IsNullOrWhiteSpace(key))
            {
                return String.Empty;
            }
            object value;
            if (!row.TryGetValue(key, out value) || value == null)
            {
                return String.Empty;
            }
            return Convert.ToString(value) ?? String.Empty;
        }

        /// <summary>
        /// Only JSON arrays are read; any other value gives an empty list. Items are converted to
        /// text and trimmed, and blank ones are dropped, so ["A ", "", null] gives ["A"].
        /// </summary>
        private static List<string> ReadStringList(Dictionary<string, object> row, string key)
        {
            List<string> list = new List<string>();
            if (row == null)
            {
                return list;
            }
            object value;
            if (!row.TryGetValue(key, out value) || value == null)
            {
                return list;
            }
            object[] arr = value as object[];
            if (arr == null)
            {
                return list;
            }
            foreach (object item in arr)
            {
                string text = Convert.ToString(item);
                if (!String.IsNullOrWhiteSpace(text))
                {
                    list.Add(text.Trim());
                }
            }
            return list;
        }

        /// <summary>Optional bridge to Mercedes catalog at runtime (no hard compile dependency on internal types).</summary>
        private static class MercedesCatalogBridge
        {
            /// <summary>
            /// Plain copy of one catalog row. The catalog's own entry type is reached only by
            /// reflection on JallaLix.MercedesCodingProcedureCatalog in this assembly.
            /// </summary>
            internal sealed class CatalogEntry
            {
                public string Id;
                public string Name;
                public string Detail;
                public string OperationType;
                public List<string> Models = new List<string>();
                public List<string> EcuCandidates = new List<string>();
                public List<string> Steps = new List<string>();
            }

            /// <summary>
            /// Calls the catalog's static Load(string) with the data root and copies each row's
            /// properties by name. Nothing is cached, so every call reloads. A missing type or
            /// method, or a result that is not enumerable, gives an empty list. An exception part
            /// way keeps the rows copied so far.
            /// </summary>
            internal static List<CatalogEntry> LoadEntries(string dataRoot)
            {
                List<CatalogEntry> list = new List<CatalogEntry>();
                try
                {
                    Type catalogType = typeof(JalvalixAiSourceReference).Assembly.GetType("JallaLix.MercedesCodingProcedureCatalog");
                    if (catalogType == null)
                    {
                        return list;
                    }
                    MethodInfo load = catalogType.GetMethod("Load", new[] { typeof(string) });
                    if (load == null)
                    {
                        return list;
                    }
                    object raw = load.Invoke(null, new object[] { dataRoot });
                    System.Collections.IEnumerable enumerable = raw as System.Collections.IEnumerable;
                    if (enumerable == null)
                    {
                        return list;
                    }
                    foreach (object row in enumerable)
                    {
                        if (row == null)
                        {
                            continue;
                        }
                        Type rowType = row.GetType();
                        list.Add(new CatalogEntry
                        {
                            Id = ReadProp(rowType, row, "Id"),
                            Name = ReadProp(rowType, row, "Name"),
                            Detail = ReadProp(rowType, row, "Detail"),
                            OperationType = ReadProp(rowType, row, "OperationType"),
                            Models = ReadPropList(rowType, row, "Models"),
                            EcuCandidates = ReadPropList(rowType, row, "EcuCandidates"),
                            Steps = ReadPropList(rowType, row, "Steps")
                        });
                    }
                }
                catch
                {
                }
                return list;
            }

            /// <summary>
            /// Hands a rebuilt runtime entry to the catalog's MatchesCurrentContext(entry, model,
            /// ecu). If that cannot be done (type, method or entry unavailable, or the call
            /// throws), the entry counts as matching. A result that is not a bool counts as not
            /// matching.
            /// </summary>
            internal static bool MatchesContext(CatalogEntry entry, string model, string ecu)
            {
                if (entry == null)
                {
                    return false;
                }
                try
                {
                    Type catalogType = typeof(JalvalixAiSourceReference).Assembly.GetType("JallaLix.MercedesCodingProcedureCatalog");
                    if (catalogType == null)
                    {
                        return true;
                    }
                    MethodInfo match = catalogType.GetMethod("MatchesCurrentContext");
                    if (match == null)
                    {
                        return true;
                    }
                    object runtimeEntry = CreateRuntimeEntry(entry);
                    if (runtimeEntry == null)
                    {
                        return true;
                    }
                    object ok = match.Invoke(null, new object[] { runtimeEntry, model, ecu });
                    return ok is bool && (bool)ok;
                }
                catch
                {
                    return true;
                }
            }

            /// <summary>
            /// Returns the text from the catalog's BuildAiProcedureIndex(dataRoot, maxItems), or an
            /// empty string when the type, the method or the call fails.
            /// </summary>
            internal static string BuildAiIndex(string dataRoot, int maxItems)
            {
                try
                {
                    Type catalogType = typeof(JalvalixAiSourceReference).Assembly.GetType("JallaLix.MercedesCodingProcedureCatalog");
                    if (catalogType == null)
                    {
                        return string.Empty;
                    }
                    MethodInfo index = catalogType.GetMethod("BuildAiProcedureIndex", new[] { typeof(string), typeof(int) });
                    if (index == null)
                    {
                        return string.Empty;
                    }
                    object raw = index.Invoke(null, new object[] { dataRoot, maxItems });
                    return Convert.ToString(raw) ?? string.Empty;
                }
                catch
                {
                    return string.Empty;
                }
            }

            /// <summary>
            /// Copies a catalog row into a mercedes "procedure" reference. Id fills both CommandId
            /// and SourceKey, and the list instances are the entry's own, not copies.
            /// </summary>
            internal static CanonicalReference ToReference(CatalogEntry entry)
            {
                if (entry == null)
                {
                    return null;
                }
                return new CanonicalReference
                {
                    CommandId = entry.Id ?? String.Empty,
                    SourceType = "procedure",
                    Title = entry.Name ?? String.Empty,
                    Brand = "mercedes",
                    OperationType = entry.OperationType ?? String.Empty,
                    Models = entry.Models ?? new List<string>(),
                    EcuCandidates = entry.EcuCandidates ?? new List<string>(),
                    Steps = entry.Steps ?? new List<string>(),
                    SourceFile = "MercedesCodingProcedureCatalog",
                    SourceKey = entry.Id ?? String.Empty,
                    Detail = entry.Detail ?? String.Empty
                };
            }

            /// <summary>
            /// Rebuilds the catalog's nested MercedesCodingProcedureEntry from Id, Name, Models and
            /// EcuCandidates only, so MatchesCurrentContext sees no other fields.
            /// Activator.CreateInstance needs a public parameterless constructor. Any failure
            /// yields null, which MatchesContext treats as a match.
            /// </summary>
            private static object CreateRuntimeEntry(CatalogEntry entry)
            {
                try
                {
                    Type catalogType = typeof(JalvalixAiSourceReference).Assembly.GetType("JallaLix.MercedesCodingProcedureCatalog");
                    if (catalogType == null)
                    {
                        return null;
                    }
                    Type innerType = catalogType.GetNestedType("MercedesCodingProcedureEntry", BindingFlags.NonPublic | BindingFlags.Public);
                    if (innerType == null)
                    {
                        return null;
                    }
                    object inner = Activator.CreateInstance(innerType);
                    SetProp(innerType, inner, "Id", entry.Id);
                    SetProp(innerType, inner, "Name", entry.Name);
                    SetProp(innerType, inner, "Models", entry.Models);
                    SetProp(innerType, inner, "EcuCandidates", entry.EcuCandidates);
                    return inner;
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// A missing property reads as an empty string; other values are converted with
            /// Convert.ToString.
            /// </summary>
            private static string ReadProp(Type t, object row, string name)
            {
                PropertyInfo p = t.GetProperty(name);
                if (p == null)
                {
                    return String.Empty;
                }
                return Convert.ToString(p.GetValue(row, null)) ?? String.Empty;
            }

            /// <summary>
            /// Only a property whose value is a List&lt;string&gt; is read. Other types, such as
            /// arrays, give an empty list.
            /// </summary>
            private static List<string> ReadPropList(Type t, object row, string name)
            {
                PropertyInfo p = t.GetProperty(name);
                if (p == null)
                {
                    return new List<string>();
                }
                List<string> list = p.GetValue(row, null) as List<string>;
                return list ?? new List<string>();
            }

            /// <summary>
            /// Missing properties are skipped. A value of the wrong type makes SetValue throw,
            /// which CreateRuntimeEntry catches.
            /// </summary>
            private static void SetProp(Type t, object row, string name, object value)
            {
                PropertyInfo p = t.GetProperty(name);
                if (p != null)
                {
                    p.SetValue(row, value, null);
                }
            }
        }
    }
}
