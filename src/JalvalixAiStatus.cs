/*
 * Keeps one process-wide AI connection state behind a single lock and turns it into status text.
 * The Mark methods record busy, online, ready, offline or failed outcomes, along with the time of
 * the check, the last response time and whether the network was reached. Capture can first run a
 * probe that chooses between the local offline engine and a one-line cloud ping. It then copies
 * the fields into a JalvalixAiStatusSnapshot and builds a multi-line summary that also lists the
 * five newest saved reports.
 */
using System;
using System.Text;

namespace JallaLix
{
    /// <summary>
    /// Point-in-time copy of the status fields plus the config values current when Capture ran;
    /// Summary is filled last, from the other fields.
    /// </summary>
    internal sealed class JalvalixAiStatusSnapshot
    {
        public JalvalixAiConnectionState State;
        public string StatusLine;
        public string Summary;
        public string LastError;
        public DateTime LastCheckUtc;
        public int LastResponseMs;
        public bool KeyConfigured;
        public bool NetworkReachable;
        public string Mode;
        public string Model;
        public string Endpoint;
    }

    internal static class JalvalixAiStatus
    {
        /// <summary>
        /// Guards the underscore fields below; every read and write of them in this class takes
        /// this lock, so a snapshot never mixes two updates.
        /// </summary>
        private static readonly object Sync = new object();
        private static JalvalixAiConnectionState _state = JalvalixAiConnectionState.Unknown;
        private static string _lastError = string.Empty;
        private static DateTime _lastCheckUtc = DateTime.MinValue;
        private static int _lastResponseMs;
        private static bool _networkReachable;

        internal static JalvalixAiConnectionState State { get { lock (Sync) return _state; } }
        internal static string LastError { get { lock (Sync) return _lastError ?? string.Empty; } }
        internal static DateTime LastCheckUtc { get { lock (Sync) return _lastCheckUtc; } }
        internal static int LastResponseMs { get { lock (Sync) return _lastResponseMs; } }

        /// <summary>
        /// Clears the last error but keeps the last check time and response time, so
        /// BuildStatusLine shows only the thinking text until the next outcome is marked.
        /// </summary>
        internal static void MarkBusy()
        {
            lock (Sync)
            {
                _state = JalvalixAiConnectionState.Busy;
                _lastError = string.Empty;
            }
        }

        internal static void MarkOnline(int responseMs)
        {
            lock (Sync)
            {
                _state = JalvalixAiConnectionState.Online;
                _lastError = string.Empty;
                _lastCheckUtc = DateTime.UtcNow;
                // Negative response times are stored as 0.
                _lastResponseMs = Math.Max(0, responseMs);
                _networkReachable = true;
            }
        }

        internal static void MarkOffline(string reason)
        {
            lock (Sync)
            {
                _state = JalvalixAiConnectionState.Offline;
                _lastError = JalvalixAiClient.SanitizeForUser(reason ?? "AI unavailable.");
                _lastCheckUtc = DateTime.UtcNow;
                _networkReachable = false;
            }
        }

        /// <summary>
        /// Same Offline state as MarkOffline, but it clears the error text instead of storing a
        /// reason, and it stores the response time.
        /// </summary>
        internal static void MarkOfflineLocal(int responseMs)
        {
            lock (Sync)
            {
                _state = JalvalixAiConnectionState.Offline;
                _lastError = string.Empty;
                _lastCheckUtc = DateTime.UtcNow;
                _lastResponseMs = Math.Max(0, responseMs);
                _networkReachable = false;
            }
        }

        /// <summary>
        /// Reports Online without touching the network flag, so NetworkReachable keeps whatever the
        /// last online, offline or failed mark set.
        /// </summary>
        internal static void MarkReady(int responseMs)
        {
            lock (Sync)
            {
                _state = JalvalixAiConnectionState.Online;
                _lastError = string.Empty;
                _lastCheckUtc = DateTime.UtcNow;
                _lastResponseMs = Math.Max(0, responseMs);
            }
        }

        internal static void MarkFailed(string reason)
        {
            lock (Sync)
            {
                _state = JalvalixAiConnectionState.Failed;
                _lastError = JalvalixAiClient.SanitizeForUser(reason ?? "AI request failed.");
                _lastCheckUtc = DateTime.UtcNow;
                _networkReachable = false;
            }
        }

        internal static JalvalixAiStatusSnapshot Capture(bool probeNetwork)
        {
            // With probeNetwork false, or AI disabled, nothing is probed and the current fields
            // are copied as they are.
            if (probeNetwork && JalvalixAiConfig.Enabled)
            {
                // Combined mode with the local engine enabled and available counts as ready
                // without any cloud call. Only otherwise does a configured key lead to a blocking
                // ping.
                if (JalvalixAiConfig.IsCombinedMode && JalvalixAiConfig.OfflineMasterEnabled && JalvalixOfflineAiMaster.IsAvailable())
                {
                    MarkReady(0);
                }
                else if (JalvalixAiClient.HasConfiguredKey())
                {
                    try
                    {
                        // The ping result decides the state: Ok marks online with its response
                        // time, and anything else marks offline with the error or "Unreachable". A
                        // thrown exception also marks offline with its message.
                        JalvalixAiClient.AiCallResult probe = JalvalixAiClient.CallCloudDirect("Reply OK only.", "ping", false);
                        if (probe.Ok) MarkOnline(probe.ResponseMs); else MarkOffline(probe.Error ?? "Unreachable");
                    }
                    catch (Exception ex)
                    {
                        MarkOffline(ex.Message);
                    }
                }
                else if (JalvalixOfflineAiMaster.IsAvailable())
                {
                    MarkReady(0);
                }
                else
                {
                    MarkOffline("AI unavailable.");
                }
            }

            lock (Sync)
            {
                // C# locks are re-entrant on the same thread, so calling BuildStatusLine, which
                // takes Sync again, inside this block does not deadlock.
                JalvalixAiStatusSnapshot snap = new JalvalixAiStatusSnapshot
                {
                    State = _state,
                    StatusLine = BuildStatusLine(),
                    LastError = _lastError,
                    LastCheckUtc = _lastCheckUtc,
                    LastResponseMs = _lastResponseMs,
                    KeyConfigured = JalvalixAiClient.HasConfiguredKey(),
                    NetworkReachable = _networkReachable,
                    Mode = JalvalixAiConfig.Mode,
                    Model = JalvalixAiConfig.Model,
                    Endpoint = JalvalixAiConfig.ApiBaseUrl()
                };

                StringBuilder sb = new StringBuilder();
                sb.AppendLine(snap.StatusLine);
                sb.AppendLine("Key configured: " + (snap.KeyConfigured ? "yes" : "no"));
                sb.AppendLine("Mode: " + snap.Mode);
                // The endpoint line appears only in backend proxy mode.
                if (JalvalixAiConfig.IsBackendProxy)
                {
                    sb.AppendLine("Endpoint: " + snap.Endpoint);
                }
                sb.AppendLine("Network: " + (snap.NetworkReachable ? "reachable" : "offline"));
                if (!string.IsNullOrWhiteSpace(snap.LastError))
                {
                    sb.AppendLine("Last error: " + snap.LastError);
                }
                sb.AppendLine();
                sb.AppendLine("Recent AI reports:");
                // Report history is read from disk while the lock is held, so concurrent Mark
                // calls wait until it finishes.
                foreach (JalvalixReportHistoryEntry entry in JalvalixReportHistory.ListRecent(5))
                {
                    sb.AppendLine("- " + entry.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + " | " + entry.RequestKind + " | VIN=" + (entry.Vin ?? string.Empty));
                }
                snap.Summary = sb.ToString();
                return snap;
            }
        }

        /// <summary>
        /// Precedence: Busy comes first. Combined mode then shows "AI ready" when Online, or when
        /// Offline while the local engine is available. Everything else gets the generic line with
        /// state, mode label, last check and any error. Example: Offline, no check yet, error
        /// "timeout" gives "AI Status: Offline | mode=&lt;label&gt; | last=never | timeout".
        /// </summary>
        internal static string BuildStatusLine()
        {
            lock (Sync)
            {
                // DateTime.MinValue is the never-checked value the field starts with; real check
                // times are shown in local time.
                string checkAt = _lastCheckUtc == DateTime.MinValue ? "never" : _lastCheckUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                string err = !string.IsNullOrWhiteSpace(_lastError) ? " | " + _lastError : string.Empty;
                string modeLabel = JalvalixAiConfig.IsCombinedMode ? JalvalixAiRouter.NeutralStatusLabel() : (JalvalixAiConfig.IsBackendProxy ? "Backend Proxy" : (JalvalixAiConfig.IsDirectOpenAi ? "Direct OpenAI" : JalvalixAiConfig.Mode));
                if (_state == JalvalixAiConnectionState.Busy)
                {
                    return "AI thinking...";
                }
                if (_state == JalvalixAiConnectionState.Online && JalvalixAiConfig.IsCombinedMode)
                {
                    return "AI ready | last=" + checkAt + " | " + _lastResponseMs + " ms";
                }
                if (JalvalixAiConfig.IsCombinedMode && JalvalixOfflineAiMaster.IsAvailable() && _state == JalvalixAiConnectionState.Offline)
                {
                    return "AI ready | last=" + checkAt + " | " + _lastResponseMs + " ms";
                }
                return "AI Status: " + _state + " | mode=" + modeLabel + " | last=" + checkAt + err;
            }
        }
    }
}
