/*
 * Cleans and classifies the text captured from function procedures: display titles, step lists,
 * possible results, prompts and their choices. Each string passes through CleanText, has
 * whitespace and quotes trimmed, and is de-duplicated by its Normalize key compared
 * case-insensitively, keeping the first spelling and the input order. Keyword classifiers then
 * sort each string into one of several kinds: a selectable choice, an outcome or status, a
 * reference or readback value, an editable ECU field, or an internal tester self-check.
 * CleanProcedurePromptList is the main builder. It splits each prompt's raw choices into real
 * choices and reference values, and it stores the reference values inside the prompt comment
 * behind ProcedureReferenceValuesCommentPrefix. ProcedureReferenceValuesFromPrompt later reads
 * them back, so the comment format written by BuildProcedureReferenceValuesComment and
 * MergeProcedurePromptComment must stay in step with that parser.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds a readable title in a fixed order: strip hex bytes, drop cancellation words,
        /// collapse spaces, title-case all-caps text, then restore acronyms. Trace: "98 00 00 FA
        /// CANCELLING ANTI ROLL BAR" loses "98 00 00 FA " to give "CANCELLING ANTI ROLL BAR".
        /// Removing the cancellation word leaves " ANTI ROLL BAR", which collapses to "ANTI ROLL
        /// BAR". Because that text is all uppercase, it then goes to SmartTitle.
        /// </summary>
        private static string CleanFunctionDisplayTitle(string value)
        {
            // Whitespace is trimmed before the quotes so that quotes at the ends can be reached.
            // It is trimmed again afterwards to remove spaces that sat just inside the quotes.
            string title = CleanText(value).Trim().Trim('"', '\'').Trim();
            // Blank or null input yields an empty string, never null, so callers can concatenate
            // the result directly.
            if (string.IsNullOrWhiteSpace(title)) return string.Empty;

            // Remove leading raw hex command bytes shown by the data dictionary/procedure export.
            // Example exported name: "98 00 00 FA CANCELLING ANTI ROLL BAR".
            title = Regex.Replace(title, @"^(?:[0-9A-Fa-f]{2}\s+){1,4}", string.Empty, RegexOptions.IgnoreCase).Trim();

            // Cancellation is an execution action, not part of the useful operation title.
            // Remove the words instead of replacing them with words that did not exist in the original source.
            title = Regex.Replace(title, @"\b(cancelling|canceling|cancellation|cancelation)\b", string.Empty, RegexOptions.IgnoreCase);
            // Removing a word leaves double or edge spaces such as "ANTI  ROLL", and this
            // collapses them back to single spaces. The step has to come before the all-uppercase
            // test and the acronym fixes.
            title = Regex.Replace(title, @"\s+", " ").Trim();

            // Dictionary names are often uppercase. Convert only all-uppercase phrases to title case.
            if (title.Length > 2 && title == title.ToUpperInvariant()) title = SmartTitle(title);

            // Fix common acronym spelling after title-casing.
            title = Regex.Replace(title, @"\bIso\b", "ISO", RegexOptions.IgnoreCase);
            title = Regex.Replace(title, @"\bEcu\b", "ECU", RegexOptions.IgnoreCase);
            title = Regex.Replace(title, @"\bCan\b", "CAN", RegexOptions.IgnoreCase);
            title = Regex.Replace(title, @"\bAbs\b", "ABS", RegexOptions.IgnoreCase);
            title = Regex.Replace(title, @"\bAsr\b", "ASR", RegexOptions.IgnoreCase);
            // Covers both "Warn.Lights" and "WARN. LIGHTS" in any casing, since the space after
            // the dot is optional.
            title = Regex.Replace(title, @"Warn\.\s*Lights", "Warning Lights", RegexOptions.IgnoreCase);
            return title;
        }

        // Preserve the dashboard/data-dictionary page wording exactly. The page normally
        // includes the control/action word, e.g. INIZIO/BEGIN/START, and the script must
        // run those original choices instead of removing or translating them.
        private static List<string> CleanProcedureStepList(IEnumerable<string> input)
        {
            var list = new List<string>();
            // The set holds Normalize keys, compared case-insensitively, so two steps that differ
            // only in case or in whatever Normalize strips count as one. The first spelling seen
            // is the one kept.
            var exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null input returns a new empty list rather than null.
            if (input == null) return list;
            foreach (string step in input)
            {
                string text = CleanText(step).Trim().Trim('"', '\'').Trim();
                if (string.IsNullOrWhiteSpace(text)) continue;
                // A step whose Normalize key comes out blank is dropped even if its cleaned text
                // was not blank.
                string key = Normalize(text);
                if (string.IsNullOrWhiteSpace(key) || exact.Contains(key)) continue;
                exact.Add(key);
                list.Add(text);
            }
            return list;
        }

        /// <summary>
        /// Works like CleanProcedureStepList but also removes tester self-check names, so the
        /// possible-results list shown to the operator never contains them.
        /// </summary>
        private static List<string> CleanProcedureResultList(IEnumerable<string> input)
        {
            var list = new List<string>();
            var exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (input == null) return list;
            foreach (string result in input)
            {
                string text = CleanText(result).Trim().Trim('"', '\'').Trim();
                if (string.IsNullOrWhiteSpace(text)) continue;

                // Old captured keys include tester self-check rows such as
                // "TESTER COMMUN.INTER.". They are not function results and must never
                // be shown as possible/auto-answerable results.
                if (IsInternalTesterCheckName(text)) continue;

                // De-duplication happens after the tester-check filter, so a filtered row never
                // reserves a key.
                string key = Normalize(text);
                if (string.IsNullOrWhiteSpace(key) || exact.Contains(key)) continue;
                exact.Add(key);
                list.Add(text);
            }
            return list;
        }

        /// <summary>
        /// Gathers candidate outcomes from every prompt: the prompt text when it reads as an
        /// outcome, when resultOnly is set or when its kind is "status"; any reference values
        /// stored in its comment; and those choices that look like outcomes or reference values.
        /// The raw list may contain duplicates and tester checks until CleanProcedureResultList
        /// filters it at the end.
        /// </summary>
        private static List<string> ProcedurePossibleResultsFromPrompts(IEnumerable<ProcedurePromptDef> prompts)
        {
            var results = new List<string>();
            if (prompts == null) return results;
            foreach (ProcedurePromptDef p in prompts)
            {
                if (p == null) continue;
                string text = CleanText(p.text).Trim();
                if (string.IsNullOrWhiteSpace(text)) continue;
                // Kind is lowercased, so "Status" and "STATUS" also qualify.
                string kind = CleanText(p.kind).Trim().ToLowerInvariant();
                if (LooksLikeProcedureOutcomeText(text) || p.resultOnly || kind == "status")
                {
                    results.Add(text);
                }
                // Reference values from the comment are added whether or not the prompt text
                // itself qualified as an outcome.
                results.AddRange(ProcedureReferenceValuesFromPrompt(p));
                if (p.choices != null)
                {
                    foreach (string choice in p.choices)
                    {
                        // Choices are added uncleaned; quote trimming, blank removal and
                        // de-duplication all happen in the final CleanProcedureResultList call.
                        if (LooksLikeProcedureOutcomeText(choice) || IsProcedureReferenceValueToken(choice)) results.Add(choice);
                    }
                }
            }
            return CleanProcedureResultList(results);
        }

        /// <summary>
        /// Appends new results to the plan without repeating ones already there. Null plan or
        /// results is a no-op.
        /// </summary>
        private static void AddProcedurePossibleResults(SafeFunctionPlan plan, IEnumerable<string> results)
        {
            if (plan == null || results == null) return;
            // The plan's list is created on demand, so a plan that never receives results may keep
            // a null list.
            if (plan.ProcedurePossibleResults == null) plan.ProcedurePossibleResults = new List<string>();
            // The set is seeded from the entries already in the plan, so a result added in an
            // earlier call blocks a later duplicate. Existing entries are not re-checked against
            // the tester-check filter.
            HashSet<string> exact = new HashSet<string>(plan.ProcedurePossibleResults.Select(Normalize), StringComparer.OrdinalIgnoreCase);
            foreach (string result in results)
            {
                // Unlike CleanProcedureResultList, surrounding quotes are not trimmed here, so
                // "\"OK\"" and "OK" may produce different keys depending on Normalize.
                string clean = CleanText(result).Trim();
                string key = Normalize(clean);
                if (string.IsNullOrWhiteSpace(clean) || string.IsNullOrWhiteSpace(key) || exact.Contains(key)) continue;
                if (IsInternalTesterCheckName(clean)) continue;
                exact.Add(key);
                plan.ProcedurePossibleResults.Add(clean);
            }
        }

        /// <summary>
        /// Builds a cleaned prompt list from raw prompts, falling back to plain step text when no
        /// prompt survives. Each raw choice is split by classification: real answers go into
        /// choices, while reference values and outcomes are moved into the comment under
        /// ProcedureReferenceValuesCommentPrefix. New ProcedurePromptDef objects are created; the
        /// input prompts are not modified.
        /// </summary>
        private static List<ProcedurePromptDef> CleanProcedurePromptList(IEnumerable<ProcedurePromptDef> prompts, IEnumerable<string> fallbackSteps)
        {
            var result = new List<ProcedurePromptDef>();
            var exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (prompts != null)
            {
                foreach (ProcedurePromptDef prompt in prompts)
                {
                    if (prompt == null) continue;
                    string text = CleanText(prompt.text).Trim().Trim('"', '\'').Trim();
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    // Both lists come from the same raw choices. IsRealProcedureAppChoice rejects
                    // reference values and outcome text, so a value such as "Data write OK" ends
                    // up only in the comment and is never offered as an answer.
                    List<string> referenceValues = ProcedureReferenceValuesFromChoices(prompt.choices);
                    List<string> choices = CleanProcedureChoiceList(prompt.choices);
                    string referenceComment = BuildProcedureReferenceValuesComment(referenceValues);
                    string rawKind = CleanText(prompt.kind).Trim().ToLowerInvariant();
                    // Kind, method and action are derived from the already cleaned choices, so
                    // choices that were filtered out cannot influence them.
                    string kind = NormalizeProcedurePromptKind(text, rawKind, choices);
                    string method = ProcedurePromptMethod(kind, choices);
                    string rawAction = CleanText(prompt.action).Trim();
                    string action = NormalizeProcedurePromptAction(kind, choices, text, rawAction);
                    bool freeTextPromptHtml = ProcedurePromptNeedsFreeTextAnswer(text, kind, action, choices);
                    // A status or system kind forces result-only even when the source flag is
                    // false. A result-only prompt never requires an answer.
                    bool resultOnly = prompt.resultOnly || kind == "status" || kind == "system";
                    // The key joins text, kind, method, action and every choice. The same text
                    // with different choices is kept as two prompts, and only a full repeat is
                    // dropped. For example, "Key ON" with Yes|No appearing twice yields one
                    // prompt.
                    string key = Normalize(text + "|" + kind + "|" + method + "|" + action + "|" + string.Join("|", choices.ToArray()));
                    // A prompt with blank cleaned text was already skipped earlier; this second
                    // check also drops entries whose combined key normalizes to blank.
                    if (string.IsNullOrWhiteSpace(key) || exact.Contains(key)) continue;
                    exact.Add(key);
                    // requiresConfirmation is set on every prompt. requiresAnswer needs at least
                    // one real choice or a free-text need, and the prompt must not be result-only.
                    // Source defaults to "procedure" when blank, and the comment keeps the
                    // original text with the reference values appended.
                    result.Add(new ProcedurePromptDef
                    {
                        text = text,
                        kind = kind,
                        source = string.IsNullOrWhiteSpace(prompt.source) ? "procedure" : CleanText(prompt.source).Trim(),
                        method = method,
                        action = action,
                        section = CleanText(prompt.section).Trim(),
                        selector = CleanText(prompt.selector).Trim(),
                        item_index = CleanText(prompt.item_index).Trim(),
                        type_byte = CleanText(prompt.type_byte).Trim(),
                        entry_format = CleanText(prompt.entry_format).Trim(),
                        requiresConfirmation = true,
                        requiresAnswer = (choices.Count > 0 || freeTextPromptHtml) && !resultOnly,
                        resultOnly = resultOnly,
                        choices = choices,
                        comment = MergeProcedurePromptComment(CleanText(prompt.comment).Trim(), referenceComment)
                    });
                }
            }

            // The fallback runs whenever nothing survived: prompts was null or empty, or every
            // prompt was null, blank or a duplicate. Step cleaning supplies its own
            // de-duplication, so no key set is used here.
            if (result.Count == 0)
            {
                foreach (string step in CleanProcedureStepList(fallbackSteps))
                {
                    // Steps have no options, so kind, method and action are computed against an
                    // empty choice list. The same list instance becomes the prompt's choices.
                    List<string> choices = new List<string>();
                    string kind = NormalizeProcedurePromptKind(step, string.Empty, choices);
                    string action = NormalizeProcedurePromptAction(kind, choices, step, string.Empty);
                    bool freeTextPromptHtml = ProcedurePromptNeedsFreeTextAnswer(step, kind, action, choices);
                    // Only the derived kind can make a step result-only, because there is no
                    // source flag. requiresAnswer therefore depends solely on the free-text check.
                    bool resultOnly = kind == "status" || kind == "system";
                    result.Add(new ProcedurePromptDef
                    {
                        text = step,
                        kind = kind,
                        source = "procedure",
                        method = ProcedurePromptMethod(kind, choices),
                        action = action,
                        requiresConfirmation = true,
                        requiresAnswer = freeTextPromptHtml && !resultOnly,
                        resultOnly = resultOnly,
                        choices = choices,
                        comment = "Generated from procedure step text."
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps only the choices that IsRealProcedureAppChoice accepts, trimmed and de-duplicated
        /// by Normalize key with the first spelling kept and the original order preserved.
        /// </summary>
        private static List<string> CleanProcedureChoiceList(IEnumerable<string> input)
        {
            var list = new List<string>();
            var exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (input == null) return list;
            foreach (string choice in input)
            {
                string text = CleanText(choice).Trim().Trim('"', '\'').Trim();
                if (string.IsNullOrWhiteSpace(text)) continue;
                if (!IsRealProcedureAppChoice(text)) continue;
                string key = Normalize(text);
                if (string.IsNullOrWhiteSpace(key) || exact.Contains(key)) continue;
                exact.Add(key);
                list.Add(text);
            }
            return list;
        }

        /// <summary>
        /// The order of the checks decides the outcome. Save confirmations are accepted first, then
        /// menu options that double as tester-check names. After that, non-answer labels, tester
        /// checks, outcomes and reference values are rejected, followed by a length gate, explicit
        /// accept lists and a final short-label rule.
        /// </summary>
        private static bool IsRealProcedureAppChoice(string raw)
        {
            string text = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(text)) return false;
            // A save confirmation returns before the length and punctuation rules, so a long "Are
            // you sure you want to save: ..." still counts as a choice.
            if (IsProcedureSaveConfirmationToken(text)) return true;
            // A restricted-page menu option that shares its name with a tester check is a real choice.
            if (IsProcedureMenuOptionToken(text) && IsInternalTesterCheckName(text)) return true;
            // Completion text from the old tester, e.g. "TEST55 Positive", is a
            // possible outcome/status, not an answer the operator can choose.
            if (IsNonAnswerUiToken(text) || IsInternalTesterCheckName(text) || LooksLikeProcedureOutcomeText(text) || IsProcedureReferenceValueToken(text)) return false;

            // Everything below compares this lowercased, space-collapsed form, so "NOT   ACTIVE"
            // matches "not active".
            string lower = Regex.Replace(text.ToLowerInvariant(), @"\s+", " ").Trim();
            // Text over 90 characters is rejected unless it mentions activation. For example, a
            // 120-character "... activate relay ..." passes this gate and is accepted further
            // down.
            if (lower.Length > 90 && !lower.Contains("activate") && !lower.Contains("deactivate")) return false;

            // Menu options reach this point only if none of the rejection tests matched. They are
            // accepted regardless of length and colons.
            if (IsProcedureMenuOptionToken(text)) return true;
            // Bare "ok" or "nok" pass here because the outcome test only matches these words after
            // a space, as in "result ok".
            if (Regex.IsMatch(lower, @"^(yes|no|ok|nok|ko|passed|failed)$")) return true;
            // Only these exact single-character codes are accepted by this rule; any other single
            // character falls through to the short-label rule.
            if (Regex.IsMatch(lower, @"^(p|r|n|d|1|2|3|4|5|6)$")) return true;
            if (lower == "centered" || lower == "not centered") return true;
            if (lower == "left" || lower == "right" || lower == "left hand" || lower == "right hand" || lower == "lh" || lower == "rh") return true;
            if (lower == "present" || lower == "absent" || lower == "installed" || lower == "not installed") return true;
            if (lower == "activated" || lower == "not activated" || lower == "active" || lower == "not active") return true;
            if (lower == "on" || lower == "off" || lower == "open" || lower == "closed" || lower == "close") return true;
            if (lower == "new" || lower == "list" || lower == "next" || lower == "previous") return true;
            if (lower == "catalytic" || lower == "non catalytic" || lower == "unleaded fuel" || lower == "leaded fuel") return true;
            // Substring tests, so a longer label such as "Activate relay 2" is accepted; the
            // variant spelling "dactivate" is matched as well.
            if (lower.Contains("activate relay") || lower.Contains("deactivate relay") || lower.Contains("dactivate relay")) return true;
            if (lower.Contains("switch on") || lower.Contains("switch off")) return true;

            // Short lowercase/capitalized option labels from menu-driven procedures are allowed.
            // Long explanations/outcomes are excluded.
            if (lower.Length <= 45 && !lower.Contains(":") && !lower.Contains("%d") && !lower.Contains("stored") && !lower.Contains("response")) return true;
            // Reached only by texts longer than 45 characters, or by short ones containing an
            // excluded marker, that matched no earlier rule.
            return false;
        }

        /// <summary>
        /// Recognises function-page menu entries by exact phrase or substring on the lowercased,
        /// space-collapsed text. IsRealProcedureAppChoice accepts these even when they also match a
        /// tester-check name.
        /// </summary>
        private static bool IsProcedureMenuOptionToken(string raw)
        {
            string text = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(text)) return false;
            string normalized = Regex.Replace(text.ToLowerInvariant(), @"\s+", " ").Trim();

            // Bare navigation words can appear as real menu choices in some procedures.
            if (normalized == "exit" || normalized == "change" || normalized == "save") return true;

            // Restricted function-page menu options captured from XCaesar ECU pages.
            // These are real choices, not answerable values and not ECU outcome text.
            if (normalized == "configuration" || normalized == "programming" || normalized == "programming mode" ||
                normalized == "error check" || normalized == "iso code check" ||
                normalized == "reset initial settings" || normalized == "set programming mode" ||
                normalized == "delete data" || normalized == "programming mode setting" ||
                normalized == "dashboard ecu configuration" || normalized == "automatic dashboard diagnosis") return true;

            // Odometer / history / service-intervention pages captured from XCaesar.
            // These are real navigation choices inside function pages and must be
            // answerable, but they do not qualify the page as editable.
            if (normalized.Contains("historical data") || normalized.Contains("historic data") || normalized.Contains("history data") ||
                normalized.Contains("historical records")) return true;
            // Substring matches, so longer labels such as "Read car service intervention 3" also
            // count as menu options.
            if (normalized.Contains("service intervention") || normalized.Contains("car service intervention") ||
                normalized.Contains("vehicle intervention") || normalized.Contains("statistical data")) return true;
            // Exact phrases only; "Set odometer to zero now" would not match this rule.
            if (normalized == "read odometer settings" || normalized == "set odometer to zero" ||
                normalized == "do not set odometer to zero") return true;
            // Frame Number ECU Configuration real menu options — not answerable
            // values. Read/Write NEVER allowed here: they must not become Enter.
            if (normalized.Contains("faulty instrument panel") || normalized.Contains("new instrument panel") ||
                normalized.Contains("connect the new instrument panel")) return true;
            // Exact match only, so "Memory check failed" is not treated as a menu option here.
            if (normalized == "memory check") return true;
            return false;
        }

        /// <summary>
        /// Requires both "are you sure" and a save, write, delete or reset verb anywhere in the
        /// text. "Are you sure you want to save?" is true; "Are you sure?" is false.
        /// </summary>
        private static bool IsProcedureSaveConfirmationToken(string raw)
        {
            string text = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(text)) return false;
            string normalized = Regex.Replace(text.ToLowerInvariant(), @"\s+", " ").Trim();
            return normalized.Contains("are you sure") && (normalized.Contains("save") || normalized.Contains("write") || normalized.Contains("delete") || normalized.Contains("reset"));
        }

        /// <summary>
        /// Accepts bare "exit" or any label starting "exit -", such as "Exit - leave ECU page".
        /// "exit now" is false because the dash is required.
        /// </summary>
        private static bool IsProcedureExitMenuOption(string raw)
        {
            string text = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(text)) return false;
            string normalized = Regex.Replace(text.ToLowerInvariant(), @"\s+", " ").Trim();
            return normalized == "exit" || normalized == "exit - leave ecu page" || normalized.StartsWith("exit -");
        }

        /// <summary>
        /// Same shape as the exit test: bare "change" or a "change -" prefix, compared after
        /// lowercasing and collapsing spaces.
        /// </summary>
        private static bool IsProcedureChangeMenuOption(string raw)
        {
            string text = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(text)) return false;
            string normalized = Regex.Replace(text.ToLowerInvariant(), @"\s+", " ").Trim();
            return normalized == "change" || normalized.StartsWith("change -");
        }

        /// <summary>
        /// Bare "save" or a "save -" prefix. A question like "Are you sure you want to save?" is
        /// not a menu option here; IsProcedureSaveConfirmationToken handles that.
        /// </summary>
        private static bool IsProcedureSaveMenuOption(string raw)
        {
            string text = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(text)) return false;
            string normalized = Regex.Replace(text.ToLowerInvariant(), @"\s+", " ").Trim();
            return normalized == "save" || normalized.StartsWith("save -");
        }

        // Editable text/numeric fields on a restricted programming page (Frame
        // Number plant codes, Driver ID Recognition after Adaptation, etc.).
        // Deliberately a POSITIVE whitelist: the ECU's own error/status strings
        // must never qualify a page as editable.
        private static bool IsEditableEcuPageValueToken(string raw)
        {
            // Exclusions run before the accept lists. A status string that also contains
            // "configuration" or "setting" is therefore rejected before the broad substring rule
            // at the end. "Current configuration" is accepted, while "Error in ECU memory" is
            // rejected.
            string text = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(text)) return false;
            string normalized = Regex.Replace(text.ToLowerInvariant(), @"\s+", " ").Trim();
            if (IsProcedureSaveConfirmationToken(text)) return false;
            if (normalized.StartsWith("data write") || normalized.Contains("nbytes stored") || normalized.Contains("bytes stored")) return false;
            if (normalized.Contains("dashboard response") || normalized.Contains("error in dashboard response")) return false;
            // An error mention is rejected only when it also names a response, dashboard, ECU or
            // memory. The space in " error" means that "terror" would not match, while "Read error
            // code" continues to the later rules.
            if (normalized.StartsWith("error") || normalized.Contains(" error")) { if (normalized.Contains("response") || normalized.Contains("dashboard") || normalized.Contains("ecu") || normalized.Contains("memory")) return false; }
            // Readback messages such as "Odometer correctly set" describe a result and are
            // rejected even though they may contain "setting"-like words.
            if (normalized.Contains("correctly set") || normalized.Contains("value detected") || normalized.Contains("value not reached")) return false;
            if (normalized == "serial code" || normalized == "production date" ||
                normalized == "guarantee starting date" || normalized == "guarantee date") return true;
            // Defective Part / Failure Code intervention editing fields
            if (normalized == "progressive intervention number" || normalized == "name of client" ||
                normalized == "name of dealer" || normalized == "defective part" || normalized == "failure code") return true;
            // Read-only intervention fields (editable before saving, locked after)
            if (normalized == "license plate number" || normalized == "assembly number" ||
                normalized == "km / m" || normalized == "spare part code" || normalized == "notes") return true;
            // Statistical Data editable fields
            if (normalized == "work order starting date" || normalized == "work order ending date") return true;
            // Broad substring accept: any remaining text containing these words, for example
            // "Coding 2", counts as an editable field.
            if (normalized.Contains("current value") || normalized.Contains("configuration") ||
                normalized.Contains("coding") || normalized.Contains("setting")) return true;
            return false;
        }

        /// <summary>
        /// Reads the reference values stored in the prompt's comment, not its choices, and keeps
        /// those that name editable fields. A null prompt or a comment without the prefix gives an
        /// empty list.
        /// </summary>
        private static List<string> EditableEcuPageValuesFromPrompt(ProcedurePromptDef prompt)
        {
            List<string> refs = ProcedureReferenceValuesFromPrompt(prompt);
            var list = new List<string>();
            var exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string value in refs)
            {
                string text = CleanText(value).Trim();
                if (string.IsNullOrWhiteSpace(text)) continue;
                if (!IsEditableEcuPageValueToken(text)) continue;
                string key = Normalize(text);
                if (string.IsNullOrWhiteSpace(key) || exact.Contains(key)) continue;
                exact.Add(key);
                list.Add(text);
            }
            return list;
        }

        /// <summary>
        /// Covers the editable field names and also ECU readback or status messages, so both are
        /// removed from the choices and kept only as reference values in the comment.
        /// </summary>
        private static bool IsProcedureReferenceValueToken(string raw)
        {
            string text = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(text)) return false;
            string normalized = Regex.Replace(text.ToLowerInvariant(), @"\s+", " ").Trim();
            if (normalized == "serial code" || normalized == "production date" ||
                normalized == "guarantee starting date" || normalized == "guarantee date") return true;
            // Defective Part / Failure Code intervention editing fields
            if (normalized == "progressive intervention number" || normalized == "name of client" ||
                normalized == "name of dealer" || normalized == "defective part" || normalized == "failure code") return true;
            // Read-only intervention fields (editable before saving, locked after)
            if (normalized == "license plate number" || normalized == "assembly number" ||
                normalized == "km / m" || normalized == "spare part code" || normalized == "notes") return true;
            // Statistical Data editable fields
            if (normalized == "work order starting date" || normalized == "work order ending date") return true;
            // Write confirmations such as "Data write: 4 bytes stored" are reference values here,
            // while the editable-field test rejects them.
            if (normalized.StartsWith("data write") || normalized.Contains("nbytes stored") || normalized.Contains("bytes stored")) return true;
            if (normalized.Contains("dashboard response") || normalized.Contains("error in dashboard response")) return true;
            if (normalized.Contains("odometer has been correctly set") || normalized.Contains("correctly set to zero")) return true;
            if (normalized.Contains("current value") || normalized.Contains("value detected") ||
                normalized.Contains("value not reached")) return true;
            // "configuration" alone is not a reference value. The menu option "Dashboard ECU
            // configuration" therefore stays a real choice, whereas "Current configuration read"
            // is moved into the comment.
            if (normalized.Contains("configuration"))
            {
                if (normalized.Contains("current") || normalized.Contains("read") || normalized.Contains("stored")) return true;
            }
            if (normalized.StartsWith("error") || normalized.Contains(" error")) { if (normalized.Contains("response") || normalized.Contains("dashboard") || normalized.Contains("ecu") || normalized.Contains("memory")) return true; }
            // "configured" also matches "ECU not configured", so both configuration states become
            // reference values.
            if (normalized.Contains("no errors") || normalized.Contains("not configured") || normalized.Contains("configured")) return true;
            return false;
        }

        /// <summary>
        /// Collects the choices that are reference values or outcome texts, de-duplicated by
        /// Normalize key. These are exactly the choices IsRealProcedureAppChoice rejects at its
        /// outcome and reference-value checks.
        /// </summary>
        private static List<string> ProcedureReferenceValuesFromChoices(IEnumerable<string> input)
        {
            var list = new List<string>();
            var exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (input == null) return list;
            foreach (string choice in input)
            {
                string text = CleanText(choice).Trim().Trim('"', '\'').Trim();
                if (string.IsNullOrWhiteSpace(text)) continue;
                if (!IsProcedureReferenceValueToken(text) && !LooksLikeProcedureOutcomeText(text)) continue;
                string key = Normalize(text);
                if (string.IsNullOrWhiteSpace(key) || exact.Contains(key)) continue;
                exact.Add(key);
                list.Add(text);
            }
            return list;
        }

        /// <summary>
        /// Formats values as the prefix followed by the values joined with " | ". Duplicates are
        /// dropped case-insensitively, keeping the first spelling. ["Current value", "current
        /// value", "Data write OK"] gives prefix + "Current value | Data write OK".
        /// </summary>
        private static string BuildProcedureReferenceValuesComment(IEnumerable<string> values)
        {
            if (values == null) return string.Empty;
            List<string> clean = values.Select(x => CleanText(x).Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // An empty string is returned when nothing survives, which MergeProcedurePromptComment
            // treats as nothing to add.
            if (clean.Count == 0) return string.Empty;
            return ProcedureReferenceValuesCommentPrefix + string.Join(" | ", clean.ToArray());
        }

        /// <summary>
        /// Combines an existing comment with a reference-values comment, separated by " ; ". That
        /// separator is what ProcedureReferenceValuesFromPrompt uses to find where the values end.
        /// </summary>
        private static string MergeProcedurePromptComment(string comment, string referenceComment)
        {
            comment = CleanText(comment).Trim();
            referenceComment = CleanText(referenceComment).Trim();
            if (string.IsNullOrWhiteSpace(referenceComment)) return comment;
            if (string.IsNullOrWhiteSpace(comment)) return referenceComment;
            // If the comment already holds the prefix, it is returned unchanged and the new
            // reference values are not added, so repeated cleaning does not stack a second block.
            if (comment.IndexOf(ProcedureReferenceValuesCommentPrefix, StringComparison.OrdinalIgnoreCase) >= 0) return comment;
            return comment + " ; " + referenceComment;
        }

        /// <summary>
        /// Parses the block written by BuildProcedureReferenceValuesComment. It takes the text
        /// after the first prefix up to the next " ; ", splits it on '|', trims each part and drops
        /// case-insensitive repeats. For example, "note ; " + prefix + "A | B" yields ["A", "B"].
        /// </summary>
        private static List<string> ProcedureReferenceValuesFromPrompt(ProcedurePromptDef prompt)
        {
            var list = new List<string>();
            if (prompt == null) return list;
            string comment = CleanText(prompt.comment).Trim();
            int start = comment.IndexOf(ProcedureReferenceValuesCommentPrefix, StringComparison.OrdinalIgnoreCase);
            if (start < 0) return list;
            string raw = comment.Substring(start + ProcedureReferenceValuesCommentPrefix.Length);
            // The search uses Ordinal comparison on the exact " ; " separator; a value containing
            // that sequence or a '|' would be cut or split.
            int end = raw.IndexOf(" ; ", StringComparison.Ordinal);
            if (end >= 0) raw = raw.Substring(0, end);
            foreach (string part in raw.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string clean = CleanText(part).Trim();
                if (!string.IsNullOrWhiteSpace(clean) && !list.Contains(clean, StringComparer.OrdinalIgnoreCase)) list.Add(clean);
            }
            return list;
        }

        /// <summary>
        /// Scans the raw choices, not a cleaned list, for save-confirmation questions, keeping each
        /// distinct text once ignoring case. A prompt with null choices gives an empty list.
        /// </summary>
        private static List<string> ProcedureSaveConfirmationsFromPrompt(ProcedurePromptDef prompt)
        {
            var list = new List<string>();
            if (prompt == null || prompt.choices == null) return list;
            foreach (string choice in prompt.choices)
            {
                string clean = CleanText(choice).Trim().Trim('"', '\'').Trim();
                if (string.IsNullOrWhiteSpace(clean)) continue;
                if (!IsProcedureSaveConfirmationToken(clean)) continue;
                if (!list.Contains(clean, StringComparer.OrdinalIgnoreCase)) list.Add(clean);
            }
            return list;
        }

        /// <summary>
        /// Substring tests on lowercased, space-collapsed text, so longer rows such as "ISO CODE
        /// CHECK FAILED" or "Wrong code entered" also count as tester checks.
        /// </summary>
        private static bool IsInternalTesterCheckName(string raw)
        {
            string lower = CleanText(raw).Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(lower)) return false;
            lower = Regex.Replace(lower, @"\s+", " ");
            return lower.Contains("tester commun.inter") || lower.Contains("tester commun. inter") ||
                   lower.Contains("tester communication inter") || lower.Contains("ecu commun.inter") ||
                   lower.Contains("ecu commun. inter") || lower.Contains("ecu communication inter") ||
                   lower.Contains("wrong ecu check") || lower.Contains("wrong code") ||
                   lower.Contains("iso code check");
        }

        /// <summary>
        /// Unlike the other classifiers, blank input returns true here, so an empty string is
        /// always treated as a non-answer.
        /// </summary>
        private static bool IsNonAnswerUiToken(string raw)
        {
            string lower = CleanText(raw).Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(lower)) return true;
            lower = Regex.Replace(lower, @"\s+", " ");

            // These are dashboard operation status/input labels. They are useful as context,
            // but they are never a safe value to send when a prompt is answered automatically.
            if (lower == "continue" || lower == "cancel" ||
                lower == "previous" || lower == "prev" || lower == "next" ||
                lower == "press enter" || lower == "press enter to continue" ||
                lower == "press any key" || lower == "press a key" ||
                lower == "skip parameter" || lower == "exit cycle" ||
                lower == "update" || lower == "help" || lower == "print" ||
                lower == "step" || lower == "test" || lower == "operator" ||
                lower == "requested" || lower == "read" ||
                lower == "value requested" || lower == "value read" || lower == "cycle" ||
                lower == "cycle steps" || lower == "requested value" || lower == "result value" ||
                lower == "detected result" || lower == "signature" || lower == "skipped") return true;
            // Prefix matches catch variants such as "Press enter when ready" that the exact list
            // misses.
            return lower.StartsWith("press enter") || lower.StartsWith("press any");
        }

        /// <summary>
        /// Tester-check names count as outcomes too. The suffix rules need a preceding space:
        /// "TEST55 Positive" is an outcome, while bare "ok" is not and stays a valid choice.
        /// </summary>
        private static bool LooksLikeProcedureOutcomeText(string raw)
        {
            string text = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(text)) return false;
            string lower = Regex.Replace(text.ToLowerInvariant(), @"\s+", " ");
            if (IsInternalTesterCheckName(lower)) return true;
            if (lower.Contains("test positive") || lower.Contains("test negative") ||
                lower.Contains("positive test") || lower.Contains("negative test")) return true;
            if (lower.Contains("shift test positive") || lower.Contains("shift test negative")) return true;
            if (lower.Contains("positive result") || lower.Contains("negative result") ||
                lower.Contains("result ok") || lower.Contains("result nok")) return true;
            if (lower.Contains("ecu configured") || lower.Contains("ecu configurated") ||
                lower.Contains("ecu not configured") || lower.Contains("ecu not configurated") ||
                lower.Contains("no errors")) return true;
            if (lower.EndsWith(" positive") || lower.EndsWith(" negative")) return true;
            if (lower.EndsWith(" ok") || lower.EndsWith(" ko") ||
                lower.EndsWith(" passed") || lower.EndsWith(" failed")) return true;
            return false;
        }

        /// <summary>
        /// Matches operator actions by prefix or by phrase. Most prefixes end in a space, so "set"
        /// needs a following word, but "wait" has none and also matches "waiting".
        /// </summary>
        private static bool LooksLikeOperatorInstructionText(string raw)
        {
            string text = CleanText(raw).Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = Regex.Replace(text, @"\s+", " ");
            string[] starts = new string[]
            {
                "turn ", "switch ", "press ", "release ", "step on ", "depress ", "center ", "centre ",
                "put ", "set ", "move ", "position ", "keep ", "wait", "connect ", "disconnect ",
                "start ", "stop ", "insert key", "remove key", "engage ", "disengage ", "select gear"
            };
            foreach (string s in starts) if (text.StartsWith(s)) return true;
            string[] contains = new string[]
            {
                "turn the key", "key in off", "key in on", "ignition off", "ignition on",
                "center the wheels", "centre the wheels", "press the pedal", "release the pedal",
                "brake pedal", "gas pedal", "accelerator pedal", "clutch pedal", "steering wheel",
                "gear lever", "selector lever", "foot brake"
            };
            // Phrases are found anywhere in the text, so "Hold the steering wheel straight" counts
            // as an instruction.
            foreach (string s in contains) if (text.Contains(s)) return true;
            return false;
        }

        /// <summary>
        /// "run the" and "command" may appear anywhere and apart, so "Run the relay test command"
        /// matches, as does any text containing one of the fixed phrases.
        /// </summary>
        private static bool LooksLikeSingleEcuCommandPrompt(string raw)
        {
            string text = CleanText(raw).Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = Regex.Replace(text, @"\s+", " ");
            return (text.Contains("run the") && text.Contains("command")) ||
                   text.Contains("ecu command") ||
                   text.Contains("actuator command") ||
                   text.Contains("relay actuator command") ||
                   text.Contains("configuration command") ||
                   text.Contains("not a manual option list");
        }

        /// <summary>
        /// Operator instructions and tester checks are excluded first. "Insert key and enter value"
        /// is therefore false, even though it contains "enter value".
        /// </summary>
        private static bool LooksLikeRealFreeTextAnswerPrompt(string raw)
        {
            string text = CleanText(raw).Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (LooksLikeOperatorInstructionText(text)) return false;
            if (IsInternalTesterCheckName(text)) return false;
            string[] starts = new string[]
            {
                "enter value", "enter the value", "insert value", "input value", "type value",
                "write value", "enter code", "insert code", "input code", "type code",
                "enter number", "input number", "enter voltage", "enter pressure",
                "enter temperature", "enter current", "enter resistance", "enter mileage",
                "enter km", "enter rpm", "enter speed", "measured value", "numeric value"
            };
            // Although the array is named starts, Contains is used, so these phrases match
            // anywhere; "Please enter value" is true.
            foreach (string s in starts) if (text.Contains(s)) return true;
            // A prompt beginning with an input verb also needs a qualifying noun. "Enter oil
            // level" is true because it contains "level", while "Enter the workshop" is false.
            if (text.StartsWith("enter ") || text.StartsWith("input ") || text.StartsWith("insert ") || text.StartsWith("type ") || text.StartsWith("write ")) {
                if (text.Contains("value") || text.Contains("code") || text.Contains("number") || text.Contains("voltage") || text.Contains("level") || text.Contains("condition")) return true;
            }
            return false;
        }
    }
}
