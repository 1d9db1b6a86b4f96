/*
 * Sends a diagnostic report to the backend or asks the AI client for an explanation, packaging
 * either outcome as an upload result. UploadDiagnosticReport serialises all fields into one JSON
 * report, marks the status busy, calls the backend proxy and marks it online or failed, then saves
 * the report and the user text to history whatever the outcome. The three explanation methods
 * build a key=value prompt and share Ask, which calls the client with the default system prefix
 * plus one instruction.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace JallaLix
{
    /// <summary>
    /// Uploads diagnostic reports to the backend (/api/v1/diagnostic-reports) and asks the AI to
    /// explain faults, parameters or write a customer report. On failure UserText carries the
    /// offline guidance for uploads and stays null for the AI calls.
    /// </summary>
    internal static class JalvalixReportUploader
    {
        internal static JalvalixReportUploadResult UploadDiagnosticReport(string source, string model, string ecu, string vin, string faults, string parameters, string txrx, string context)
        {
            DateTime started = DateTime.UtcNow;
            // Null inputs become empty strings so the JSON always carries all nine keys;
            // created_utc uses the round-trip "o" format.
            string report = new JavaScriptSerializer().Serialize(new Dictionary<string, string>
            {
                { "source", source ?? string.Empty },
                { "model", model ?? string.Empty },
                { "ecu", ecu ?? string.Empty },
                { "vin", vin ?? string.Empty },
                { "faults", faults ?? string.Empty },
                { "parameters", parameters ?? string.Empty },
                { "txrx", txrx ?? string.Empty },
                { "context", context ?? string.Empty },
                { "created_utc", DateTime.UtcNow.ToString("o") }
            });
            JalvalixReportUploadResult result = new JalvalixReportUploadResult();
            // Busy is set before any check; each path below then ends in MarkOnline or MarkFailed.
            JalvalixAiStatus.MarkBusy();
            try
            {
                if (!JalvalixAiConfig.Enabled || !JalvalixAiConfig.UploadReports)
                {
                    // Throwing sends a disabled setting through the same catch as a failed call,
                    // so it also gets offline guidance and a failed status.
                    throw new InvalidOperationException("Report upload disabled in AI settings.");
                }
                JalvalixAiClient.AiCallResult call = JalvalixAiClient.CallBackendProxy(report, "upload_report", true);
                result.Ok = true;
                result.UploadedToBackend = true;
                result.Text = call.Text;
                result.UserText = call.Text;
                result.ReportId = call.ReportId;
                // Elapsed time is clamped at zero in case the system clock moves backwards.
                result.ResponseMs = (int)Math.Max(0, (DateTime.UtcNow - started).TotalMilliseconds);
                JalvalixAiStatus.MarkOnline(result.ResponseMs);
            }
            catch (Exception ex)
            {
                // A backend that cannot be reached (WebException) leaves Error empty, so the caller
                // shows its "saved locally; retry" guidance; a message from the backend is kept.
                string error = JalvalixAiOfflineFallback.FromException(ex);
                result.Error = ex is System.Net.WebException ? null : error;
                // The guidance is built from faults and context joined by a newline; a null in
                // either concatenates as empty text.
                result.UserText = JalvalixAiOfflineFallback.BuildGuidance(faults + Environment.NewLine + context, "upload_report");
                result.UsedOfflineFallback = true;
                JalvalixAiStatus.MarkFailed(error);
            }
            try
            {
                // History is saved after success or failure with the text the user is shown; a
                // save error is swallowed and HistoryPath stays unset.
                result.HistoryPath = JalvalixReportHistory.Save(vin, source, report, result.UserText);
            }
            catch { }
            return result;
        }

        internal static JalvalixReportUploadResult ExplainFaults(string model, string ecu, string vin, string faults)
        {
            // The prompt is one key=value line per field; a null field leaves nothing after its
            // "=".
            return Ask("model=" + model + Environment.NewLine + "ecu=" + ecu + Environment.NewLine + "vin=" + vin + Environment.NewLine + "faults=" + faults,
                " Explain fault codes in plain workshop language.", false, "explain_fault");
        }

        internal static JalvalixReportUploadResult ExplainParameters(string model, string ecu, string parameters)
        {
            return Ask("model=" + model + Environment.NewLine + "ecu=" + ecu + Environment.NewLine + "parameters=" + parameters,
                " Explain live parameters and abnormal values.", false, "explain_parameters");
        }

        internal static JalvalixReportUploadResult BuildCustomerReport(string model, string ecu, string vin, string faults, string parameters)
        {
            return Ask("model=" + model + Environment.NewLine + "ecu=" + ecu + Environment.NewLine + "vin=" + vin + Environment.NewLine + "faults=" + faults + Environment.NewLine + "parameters=" + parameters,
                " Customer-friendly report only.", true, "customer_report");
        }

        private static JalvalixReportUploadResult Ask(string prompt, string instruction, bool reportMode, string route)
        {
            // Each instruction starts with a space because it is appended straight onto the
            // default system prefix; only the customer report passes reportMode true.
            JalvalixAiClient.AiCallResult call = JalvalixAiClient.Call(prompt, JalvalixAiClient.DefaultSystemPrefix() + instruction, reportMode, route);
            return new JalvalixReportUploadResult
            {
                Ok = call.Ok,
                Text = call.Text,
                UserText = call.Ok ? call.Text : null,
                Error = call.Error,
                ResponseMs = call.ResponseMs,
                ReportId = call.ReportId
            };
        }
    }
}
