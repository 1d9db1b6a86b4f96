/*
 * Sends operator prompts to an AI service and returns the reply as an AiCallResult that callers
 * can show directly. Call checks the enabled flag and the prompt safety rule, then either hands
 * the whole request to JalvalixAiRouter in combined mode or wraps the prompt with BuildInput. That
 * input goes either to the backend proxy (CallBackendProxy, with a route chosen by
 * MapBackendRoute) or straight to the responses endpoint with a bearer key (CallDirectOpenAi).
 * Replies are read with regexes rather than a JSON parser, then passed through SanitizeForUser and
 * JalvalixAiSafety.GuardAiOutput. Call and UploadDiagnosticReport mark JalvalixAiStatus busy on
 * entry and online, failed or offline on exit, and turn exceptions into results with Ok false.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace JallaLix
{
    internal static class JalvalixAiClient
    {
        /// <summary>
        /// Outcome of one AI call: Text is set when Ok is true, and Error holds a sanitized message
        /// when it is false. ResponseMs counts from the caller's start time. ReportId comes only
        /// from the backend proxy path, and is empty when the body has no report_id.
        /// </summary>
        internal sealed class AiCallResult
        {
            public bool Ok;
            public string Text;
            public string Error;
            public int ResponseMs;
            public string ReportId;
        }

        /// <summary>
        /// Reports whether any key is set, whatever the transport mode, by reading it through
        /// ResolveApiKey.
        /// </summary>
        internal static bool HasConfiguredKey()
        {
            return !string.IsNullOrWhiteSpace(ResolveApiKey());
        }

        /// <summary>
        /// Answers false in backend-proxy mode even when a key exists, because on that path Call
        /// never reads the key; only CallDirectOpenAi does.
        /// </summary>
        internal static bool HasApiKey()
        {
            if (JalvalixAiConfig.IsBackendProxy)
            {
                return false;
            }
            return !string.IsNullOrWhiteSpace(ResolveApiKey());
        }

        internal static string ResolveApiKey()
        {
            return JalvalixAiConfig.GetApiKey();
        }

        /// <summary>
        /// Same as Call with no route, so the request uses the "general" route.
        /// </summary>
        internal static AiCallResult Complete(string userPrompt, string systemPrefix, bool reportMode)
        {
            return Call(userPrompt, systemPrefix, reportMode);
        }

        /// <summary>
        /// "general" is not one of MapBackendRoute's named routes, so on the proxy path it goes to
        /// the diagnostic-reports path when reportMode is true and to fault-guide otherwise.
        /// </summary>
        internal static AiCallResult Call(string userPrompt, string systemPrefix, bool reportMode)
        {
            return Call(userPrompt, systemPrefix, reportMode, "general");
        }

        /// <summary>
        /// Always takes the direct key path, skipping both the router and the backend proxy, but
        /// keeps the same enabled and prompt-safety checks as Call. ResponseMs is set before
        /// GuardAiOutput runs, so the guard's time is not counted here, unlike in Call.
        /// </summary>
        internal static AiCallResult CallCloudDirect(string userPrompt, string systemPrefix, bool reportMode)
        {
            DateTime started = DateTime.UtcNow;
            JalvalixAiStatus.MarkBusy();
            if (!JalvalixAiConfig.Enabled)
            {
                return new AiCallResult { Ok = false, Error = "AI is disabled in settings." };
            }
            if (!JalvalixAiSafety.IsPromptAllowed(userPrompt))
            {
                return new AiCallResult { Ok = false, Error = "Blocked unsafe AI request." };
            }
            try
            {
                string input = BuildInput(userPrompt, systemPrefix, reportMode);
                AiCallResult result = CallDirectOpenAi(input);
                result.ResponseMs = (int)Math.Max(0, (DateTime.UtcNow - started).TotalMilliseconds);
                if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
                {
                    result.Text = JalvalixAiSafety.GuardAiOutput(result.Text);
                }
                return result;
            }
            catch (Exception ex)
            {
                return new AiCallResult
                {
                    Ok = false,
                    Error = SanitizeForUser(ex.Message)
                };
            }
        }

        /// <summary>
        /// Main entry point: check settings and safety, pick the router or a transport, guard the
        /// output, time the call and update status. Failures come back as results and are not
        /// thrown.
        /// </summary>
        internal static AiCallResult Call(string userPrompt, string systemPrefix, bool reportMode, string apiRoute)
        {
            DateTime started = DateTime.UtcNow;
            JalvalixAiStatus.MarkBusy();

            if (!JalvalixAiConfig.Enabled)
            {
                JalvalixAiStatus.MarkOffline("AI is disabled in settings.");
                return new AiCallResult { Ok = false, Error = "AI is disabled in settings." };
            }
            if (!JalvalixAiSafety.IsPromptAllowed(userPrompt))
            {
                JalvalixAiStatus.MarkFailed("Blocked unsafe AI request.");
                return new AiCallResult { Ok = false, Error = "Blocked unsafe AI request." };
            }

            // In combined mode with the offline master on, the router handles the whole request in
            // Auto mode, and its result is copied field by field. This method applies no
            // GuardAiOutput and no final status mark on this path.
            if (JalvalixAiConfig.IsCombinedMode && JalvalixAiConfig.OfflineMasterEnabled)
            {
                JalvalixAiRouterResult routed = JalvalixAiRouter.Route(
                    userPrompt,
                    systemPrefix,
                    reportMode,
                    JalvalixAiRouteMode.Auto,
                    apiRoute ?? "general");
                return new AiCallResult
                {
                    Ok = routed.Ok,
                    Text = routed.Text,
                    Error = routed.Error,
                    ResponseMs = routed.ResponseMs,
                    ReportId = routed.ReportId
                };
            }

            try
            {
                string input = BuildInput(userPrompt, systemPrefix, reportMode);
                // The backend proxy gets the route so it can choose an endpoint; the direct path
                // ignores both the route and reportMode beyond what BuildInput already used.
                AiCallResult result = JalvalixAiConfig.IsBackendProxy ? CallBackendProxy(input, apiRoute, reportMode) : CallDirectOpenAi(input);

                // Only successful, non-blank text is guarded; error text has already passed
                // through SanitizeForUser.
                if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
                {
                    result.Text = JalvalixAiSafety.GuardAiOutput(result.Text);
                }
                // Measured after the guard, so ResponseMs includes the guard's time.
                result.ResponseMs = (int)Math.Max(0, (DateTime.UtcNow - started).TotalMilliseconds);

                // A blank Error gets a generic message, so the failed status always carries some
                // text.
                if (result.Ok)
                {
                    JalvalixAiStatus.MarkOnline(result.ResponseMs);
                }
                else if (string.IsNullOrWhiteSpace(result.Error))
                {
                    JalvalixAiStatus.MarkFailed("AI request failed.");
                }
                else
                {
                    JalvalixAiStatus.MarkFailed(result.Error);
                }
                return result;
            }
            catch (Exception ex)
            {
                // Network errors land here, including the InvalidOperationException that
                // PostBackendJson throws with the backend's own message, and are shown only after
                // sanitizing.
                string safeError = SanitizeForUser(ex.Message);
                JalvalixAiStatus.MarkFailed(safeError);
                return new AiCallResult { Ok = false, Error = safeError };
            }
        }

        /// <summary>
        /// Sends a diagnostic JSON payload for analysis. It always uses the backend proxy's
        /// upload_report route, even when IsBackendProxy is false, and needs both Enabled and
        /// UploadReports.
        /// </summary>
        internal static AiCallResult UploadDiagnosticReport(string jsonPayload)
        {
            DateTime started = DateTime.UtcNow;
            JalvalixAiStatus.MarkBusy();

            if (!JalvalixAiConfig.Enabled || !JalvalixAiConfig.UploadReports)
            {
                JalvalixAiStatus.MarkOffline("Report upload disabled.");
                return new AiCallResult { Ok = false, Error = "Report upload disabled in AI settings." };
            }

            try
            {
                // A blank payload is sent as "{}", so the backend's report route always gets a
                // JSON document to analyze.
                string report = (!string.IsNullOrWhiteSpace(jsonPayload) ? jsonPayload : "{}");
                // The payload gets a fixed instruction line in front of it instead of going
                // through BuildInput, so no system prefix or prompt safety check applies here.
                string wrapped = "Analyze this diagnostic JSON. Respond with operator-facing fault codes, descriptions, next steps. No developer internals.\r\n\r\n" + report;
                AiCallResult result = CallBackendProxy(wrapped, "upload_report", true);
                int ms = (int)Math.Max(0, (DateTime.UtcNow - started).TotalMilliseconds);
                result.ResponseMs = ms;
                if (result.Ok)
                {
                    JalvalixAiStatus.MarkOnline(ms);
                }
                else
                {
                    JalvalixAiStatus.MarkFailed(result.Error ?? "Upload analysis failed.");
                }
                return result;
            }
            catch (Exception ex)
            {
                string safeError = SanitizeForUser(ex.Message);
                JalvalixAiStatus.MarkFailed(safeError);
                return new AiCallResult { Ok = false, Error = safeError };
            }
        }

        /// <summary>
        /// Builds the single text input sent to the model: the system prefix (DefaultSystemPrefix
        /// when the given one is blank), report fields when reportMode is set, four fixed rules
        /// added even to a custom prefix, then the sanitized user request. For example,
        /// BuildInput("x", null, false) ends with "\r\n\r\nUSER REQUEST:\r\nx".
        /// </summary>
        internal static string BuildInput(string userPrompt, string systemPrefix, bool reportMode)
        {
            string prefix = !string.IsNullOrWhiteSpace(systemPrefix) ? systemPrefix : DefaultSystemPrefix();
            if (reportMode)
            {
                prefix += " Return structured guidance with severity, fault_summary, likely_causes, checks, related_parameters, and customer_report fields when possible. ";
            }
            prefix += " Never expose developer internals, file paths, stack traces, API keys, class names, or raw backend hex unless the operator explicitly asked for codes. ";
            prefix += " Never mention offline models, cloud models, dual AI, escalation, or second opinions to the operator. ";
            prefix += " Never suggest seed-key bypass, immobilizer unlock, EEPROM modification, or emissions defeat. ";
            prefix += " Always explain your evaluation in plain language before requesting ALLOW or warning about risk. ";

            // A null prompt becomes empty, so the USER REQUEST block is always present.
            return prefix + "\r\n\r\nUSER REQUEST:\r\n" + SanitizeForAiContext(userPrompt ?? string.Empty);
        }

        /// <summary>
        /// Default instructions for the model. They ask for a single "JALVALIX_COMMAND:" line when
        /// an app action is needed; SanitizeForUser keeps line breaks, so that line reaches the
        /// caller on its own line.
        /// </summary>
        internal static string DefaultSystemPrefix()
        {
            return "You are the K-Diagnostics in-app diagnostic assistant. " +
                   "ONLY answer K-Diagnostics app, vehicle, ECU diagnostics, fault finding, backend TX/RX, service, actuator, cycle, coding, procedure, VIN/model/support, and report questions. " +
                   "For anything outside app/vehicle/diagnostics, refuse briefly and redirect to diagnostics. " +
                   "Never claim a backend send succeeded unless backend TX/RX evidence is present in context. " +
                   "Never mention offline models, cloud models, dual AI, escalation, second opinions, or routing to the operator. " +
                   "Present one unified assistant voice. " +
                   "If an app action is needed, output exactly one line: JALVALIX_COMMAND: <COMMAND> [optional args]. " +
                   "Read-only commands (navigation, read faults/parameters, ACTUATOR_READ_STATUS, open pages, VIN/model selection, reports) may auto-run; actuator activation, cycle start, write/execution commands require operator ALLOW. " +
                   "Evaluate actuators and guided cycles the same as coding: check brand, model, ECU, preconditions (ignition, engine off, speed 0), and reference match before proposing activation. Never activate without precondition check. " +
                   "Always explain your evaluation in plain language before requesting ALLOW or warning about risk. ";
        }

        /// <summary>
        /// Strips details that should not reach the operator or the model, using regex passes
        /// applied in order, then normalizes whitespace. Blank input returns an empty string.
        /// </summary>
        internal static string SanitizeForUser(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            string sanitized = text;
            // Removes whole stack-frame lines such as "   at Ns.Type.Method(int x)".
            sanitized = Regex.Replace(sanitized, @"(?m)^\s*at\s+[\w\.`<>\+\[\]]+\(.*\)\s*$", string.Empty);
            // Windows drive paths, e.g. C:\Temp\log.txt, become "[path removed]"; the match stops
            // at whitespace or a quote.
            sanitized = Regex.Replace(sanitized, @"[A-Za-z]:\\[^\s\r\n""']+", "[path removed]");
            // Unix paths are replaced only under the /Users, /home, /var and /tmp roots.
            sanitized = Regex.Replace(sanitized, @"/(?:Users|home|var|tmp)/[^\s\r\n""']+", "[path removed]");
            // Key/value credentials, e.g. "api_key=abc123", become "[credential removed]".
            sanitized = Regex.Replace(sanitized, @"(?i)(api[_-]?key|authorization|bearer)\s*[:=]\s*\S+", "[credential removed]");
            // Tokens starting with "sk-" followed by at least ten letters or digits are replaced.
            sanitized = Regex.Replace(sanitized, @"(?i)sk-[A-Za-z0-9]{10,}", "[credential removed]");
            sanitized = Regex.Replace(sanitized, @"\bat\s+[\w\.]+(?:\.cs|\.vb):line\s+\d+", string.Empty);
            // Dotted pairs of capitalized identifiers are treated as internal names, e.g.
            // "JalvalixAiStatus.MarkBusy" becomes "[internal removed]".
            sanitized = Regex.Replace(sanitized, @"\b[A-Z][a-zA-Z0-9_]*\.[A-Z][a-zA-Z0-9_]+\b", "[internal removed]");
            // This runs last, so the gaps left by the removals above fold into single spaces. A gap
            // holding line breaks folds into one line break, so a JALVALIX_COMMAND line stays on
            // its own line.
            sanitized = Regex.Replace(sanitized, @"\s*\n\s*", Environment.NewLine);
            // Runs of spaces or tabs collapse to one space; line breaks have already been folded
            // by the pass above.
            sanitized = Regex.Replace(sanitized, @"[ \t]{2,}", " ");

            return sanitized.Trim();
        }

        /// <summary>
        /// Text going into a prompt gets exactly the same cleaning as text shown to the operator.
        /// </summary>
        internal static string SanitizeForAiContext(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return SanitizeForUser(text);
        }

        /// <summary>
        /// Appends labelled FAULTS, PARAMETERS, TX_RX_LOG and APP_LOG_TAIL sections in that fixed
        /// order and skips blank ones. A given builder is changed in place, and a null one is
        /// replaced by a new one. The result is the builder's full text, including anything already
        /// in it. The last section has no trailing blank line.
        /// </summary>
        internal static string AppendContextSections(
            StringBuilder sb,
            string faultsSection,
            string parametersSection,
            string txRxSection,
            string appLogTail)
        {
            if (sb == null)
            {
                sb = new StringBuilder();
            }

            if (!string.IsNullOrWhiteSpace(faultsSection))
            {
                sb.AppendLine("FAULTS:");
                sb.AppendLine(SanitizeForAiContext(faultsSection.Trim()));
                sb.AppendLine();
            }
            if (!string.IsNullOrWhiteSpace(parametersSection))
            {
                sb.AppendLine("PARAMETERS:");
                sb.AppendLine(SanitizeForAiContext(parametersSection.Trim()));
                sb.AppendLine();
            }
            if (!string.IsNullOrWhiteSpace(txRxSection))
            {
                sb.AppendLine("TX_RX_LOG:");
                sb.AppendLine(SanitizeForAiContext(txRxSection.Trim()));
                sb.AppendLine();
            }
            if (!string.IsNullOrWhiteSpace(appLogTail))
            {
                sb.AppendLine("APP_LOG_TAIL:");
                sb.AppendLine(SanitizeForAiContext(appLogTail.Trim()));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Uses the configured key to call the responses endpoint directly. A missing key returns a
        /// fallback message with Ok false; when reached through Call, that result is then marked
        /// failed after this offline mark.
        /// </summary>
        private static AiCallResult CallDirectOpenAi(string input)
        {
            string apiKey = ResolveApiKey();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                JalvalixAiStatus.MarkOffline("AI key missing. Embed key at build time or use dev override.");
                return new AiCallResult { Ok = false, Error = JalvalixAiOfflineFallback.MissingKeyMessage() };
            }

            string text = CallOpenAiResponsesApi(apiKey, JalvalixAiConfig.Model, input);
            // Ok is true whenever the HTTP call returns, even if the text is the raw body because
            // no "text" field was found.
            return new AiCallResult { Ok = true, Text = SanitizeForUser(text) };
        }

        /// <summary>
        /// Posts the input to the mapped backend route. It has no catch, so HTTP errors reach the
        /// caller's catch block. The JSON route field carries the raw apiRoute name, while the URL
        /// carries the mapped path.
        /// </summary>
        internal static AiCallResult CallBackendProxy(string input, string apiRoute, bool reportMode)
        {
            string route = MapBackendRoute(apiRoute, reportMode);
            string payload = BuildBackendPayload(input, apiRoute);
            string body = PostBackendJson(route, payload);
            // Named fields are tried first, then every "text" value, then the raw body.
            string text = ExtractBackendText(body);
            if (string.IsNullOrWhiteSpace(text))
            {
                text = FormatStructuredResponse(body);
            }
            return new AiCallResult
            {
                Ok = true,
                Text = SanitizeForUser(text),
                ReportId = ExtractJsonField(body, "report_id")
            };
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces, e.g. " Live_Data " maps to
        /// live-data-summary. Null and unknown names fall back to diagnostic-reports when
        /// reportMode is set and to fault-guide otherwise.
        /// </summary>
        private static string MapBackendRoute(string apiRoute, bool reportMode)
        {
            string route = (apiRoute ?? string.Empty).Trim().ToLowerInvariant();
            if (route == "upload_report" || route == "diagnostic_report")
            {
                return "/api/v1/diagnostic-reports";
            }
            if (route == "explain_fault" || route == "fault_guide")
            {
                return "/api/v1/ai/fault-guide";
            }
            if (route == "explain_parameters" || route == "live_data")
            {
                return "/api/v1/ai/live-data-summary";
            }
            if (route == "procedure" || route == "procedure_explain")
            {
                return "/api/v1/ai/procedure-explain";
            }
            if (route == "customer_report")
            {
                return "/api/v1/ai/customer-report";
            }
            if (reportMode)
            {
                return "/api/v1/diagnostic-reports";
            }
            return "/api/v1/ai/fault-guide";
        }

        /// <summary>
        /// Builds the JSON body by hand. Every string goes through EscapeJson, so null config
        /// values become empty strings, and a null route is sent as "general".
        /// </summary>
        private static string BuildBackendPayload(string input, string apiRoute)
        {
            return "{"
                + "\"provider\":\"" + EscapeJson(JalvalixAiConfig.Provider) + "\","
                + "\"model\":\"" + EscapeJson(JalvalixAiConfig.Model) + "\","
                + "\"language\":\"" + EscapeJson(JalvalixAiConfig.Language) + "\","
                + "\"route\":\"" + EscapeJson(apiRoute ?? "general") + "\","
                + "\"hwid\":\"" + EscapeJson(JalvalixAiConfig.Hwid) + "\","
                + "\"input\":\"" + EscapeJson(input) + "\""
                + "}";
        }

        /// <summary>
        /// Posts JSON to the configured base URL plus the relative path and returns the response
        /// body. Setting SecurityProtocol affects the whole process. The 120000 ms timeout is two
        /// minutes.
        /// </summary>
        private static string PostBackendJson(string relativePath, string jsonBody)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string url = JalvalixAiConfig.ApiBaseUrl() + relativePath;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.Timeout = 120000;
            string uploadToken = JalvalixAiConfig.UploadToken;
            if (!string.IsNullOrWhiteSpace(uploadToken))
            {
                // The upload token header is added only when a token is configured.
                request.Headers["X-JALVALIX-Upload-Token"] = uploadToken.Trim();
            }
            byte[] bytes = Encoding.UTF8.GetBytes(jsonBody ?? "{}");
            using (Stream reqStream = request.GetRequestStream())
            {
                reqStream.Write(bytes, 0, bytes.Length);
            }
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // On an HTTP error, the body is read to find a backend "message". Any failure
                // while reading it is ignored, so the original WebException still surfaces.
                string errorBody = string.Empty;
                try
                {
                    if (ex.Response != null)
                    {
                        using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                        {
                            errorBody = reader.ReadToEnd();
                        }
                    }
                }
                catch
                {
                }
                if (!string.IsNullOrWhiteSpace(errorBody))
                {
                    string message = ExtractJsonField(errorBody, "message");
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        // The backend's message becomes the exception text, which Call or
                        // UploadDiagnosticReport then sanitize and show.
                        throw new InvalidOperationException(message);
                    }
                }
                // Rethrows the original exception with its stack intact when the body gives no
                // message.
                throw;
            }
        }

        /// <summary>
        /// Returns the first non-blank value among the listed keys, checked in list order, not body
        /// order. For example, {"summary":"A","text":"B"} yields "B". A key can match at any
        /// nesting depth.
        /// </summary>
        private static string ExtractBackendText(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return string.Empty;
            }
            string[] keys = { "text", "summary", "customer_report", "fault_summary", "analysis", "message" };
            foreach (string key in keys)
            {
                string val = ExtractJsonField(body, key);
                if (!string.IsNullOrWhiteSpace(val))
                {
                    return UnescapeJsonString(val);
                }
            }
            return ExtractResponseText(body);
        }

        /// <summary>
        /// Builds "Severity:", "Summary:" and "Customer report:" lines from the matching fields,
        /// leaving their values still JSON-escaped. When none of these fields is present it returns
        /// the raw body.
        /// </summary>
        private static string FormatStructuredResponse(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            string severity = ExtractJsonField(body, "severity");
            string summary = ExtractJsonField(body, "fault_summary");
            string customerReport = ExtractJsonField(body, "customer_report");
            if (!string.IsNullOrWhiteSpace(severity))
            {
                sb.AppendLine("Severity: " + severity);
            }
            if (!string.IsNullOrWhiteSpace(summary))
            {
                sb.AppendLine("Summary: " + summary);
            }
            if (!string.IsNullOrWhiteSpace(customerReport))
            {
                sb.AppendLine();
                sb.AppendLine("Customer report:");
                sb.AppendLine(customerReport);
            }
            string text = sb.ToString().Trim();
            return !string.IsNullOrWhiteSpace(text) ? text : body;
        }

        /// <summary>
        /// Finds the first occurrence of the key anywhere in the text with a regex. Blank body or
        /// key returns empty.
        /// </summary>
        private static string ExtractJsonField(string body, string key)
        {
            if (string.IsNullOrWhiteSpace(body) || string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }
            // String values are returned with their JSON escapes still in place; callers unescape
            // them when needed.
            Match m = Regex.Match(body, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"])*)\"");
            if (m.Success && m.Groups.Count > 1)
            {
                return m.Groups[1].Value;
            }
            // Non-string values, e.g. "report_id": 42, yield "42"; a JSON null yields the text
            // "null".
            m = Regex.Match(body, "\"" + Regex.Escape(key) + "\"\\s*:\\s*([^,}\\]]+)");
            if (m.Success && m.Groups.Count > 1)
            {
                return m.Groups[1].Value.Trim().Trim('"');
            }
            return string.Empty;
        }

        /// <summary>
        /// Sends the input as one string with bearer authorization and a cap of 1800 output tokens.
        /// A null model falls back to a built-in name. Errors are not caught here.
        /// </summary>
        private static string CallOpenAiResponsesApi(string apiKey, string model, string input)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(JalvalixAiConfig.ResponsesUrl);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers["Authorization"] = "Bearer " + apiKey.Trim();
            request.Timeout = 120000;

            string jsonBody = "{"
                + "\"model\":\"" + EscapeJson(model ?? "gpt-5.5") + "\","
                + "\"input\":\"" + EscapeJson(input) + "\","
                + "\"max_output_tokens\":1800"
                + "}";

            byte[] bytes = Encoding.UTF8.GetBytes(jsonBody);
            using (Stream reqStream = request.GetRequestStream())
            {
                reqStream.Write(bytes, 0, bytes.Length);
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string body = reader.ReadToEnd();
                string text = ExtractResponseText(body);
                // A reply with no "text" values is returned as its raw body.
                return !string.IsNullOrWhiteSpace(text) ? text : body;
            }
        }

        private static string EscapeJson(string s)
        {
            if (s == null)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(s.Length + 64);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    default:
                        if (c < 32)
                        {
                            sb.Append("\\u" + ((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Collects every "text" string value anywhere in the body, unescapes it and joins the
        /// non-blank ones with Environment.NewLine. For example, two output blocks holding "Hello"
        /// and "World" give "Hello" and "World" on separate lines. With no match it returns the
        /// body unchanged.
        /// </summary>
        private static string ExtractResponseText(string body)
        {
            if (string.IsNullOrEmpty(body))
            {
                return string.Empty;
            }

            MatchCollection matches = Regex.Matches(body, "\\\"text\\\"\\s*:\\s*\\\"((?:\\\\.|[^\\\"])*)\\\"");
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            foreach (Match m in matches)
            {
                if (m.Groups.Count > 1)
                {
                    string unescaped = UnescapeJsonString(m.Groups[1].Value);
                    // Only the first twelve non-blank parts are kept; later matches are still
                    // scanned but dropped.
                    if (!string.IsNullOrWhiteSpace(unescaped) && parts.Count < 12)
                    {
                        parts.Add(unescaped);
                    }
                }
            }
            if (parts.Count > 0)
            {
                return string.Join(Environment.NewLine, parts.ToArray());
            }
            return body;
        }

        private static string UnescapeJsonString(string s)
        {
            if (s == null)
            {
                return string.Empty;
            }
            return s
                .Replace("\\n", Environment.NewLine)
                .Replace("\\r", string.Empty)
                .Replace("\\t", "\t")
                .Replace("\\\"", "\"")
                .Replace("\\\\", "\\");
        }
    }
}
