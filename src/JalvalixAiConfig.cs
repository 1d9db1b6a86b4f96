/*
 * Reads AI settings from a key=value file in a machine-wide folder and exposes them as typed
 * properties with fallbacks. Every property goes through Get, which asks Values for the current
 * dictionary; Values rereads the file only when its write time or length changes and replaces the
 * shared dictionary as a whole. Mode names are normalised by ModeKey before the three mode flags
 * test them. The API key is read apart from the settings, from an environment variable or its own
 * file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace JallaLix
{
    /// <summary>
    /// AI settings from ai_settings.ini (key=value) in the AI settings folder. The file is read
    /// again only when it changes; each read swaps in a new dictionary, so worker threads never
    /// see a half-read file.
    /// </summary>
    internal static class JalvalixAiConfig
    {
        private const string DefaultResponsesUrl = "https://api.openai.com/v1/responses";
        private static Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static DateTime _stamp = DateTime.MinValue;

        internal static string SettingsDirectory
        {
            // CommonApplicationData is shared by all users of the machine, so these settings are
            // not per user.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelsaNex", "AI"); }
        }

        internal static string SettingsPath
        {
            get { return Path.Combine(SettingsDirectory, "ai_settings.ini"); }
        }

        internal static string LocalReportsDir
        {
            get { return Path.Combine(SettingsDirectory, "Reports"); }
        }

        internal static void EnsureDirectories()
        {
            Directory.CreateDirectory(SettingsDirectory);
            // Reports lies inside the settings folder; CreateDirectory does nothing for a folder
            // that already exists, so this can run on every start.
            Directory.CreateDirectory(LocalReportsDir);
        }

        /// <summary>Mode names: Combined, BackendProxy, DirectOpenAI (default).</summary>
        internal static string Mode { get { return Get("Mode", "DirectOpenAI"); } }
        internal static bool IsCombinedMode { get { return ModeKey.Contains("combined"); } }
        internal static bool IsBackendProxy { get { return ModeKey.Contains("backend") || ModeKey.Contains("proxy"); } }
        /// <summary>
        /// Direct mode is simply neither of the other two, so an unrecognised Mode value counts as
        /// direct.
        /// </summary>
        internal static bool IsDirectOpenAi { get { return !IsCombinedMode && !IsBackendProxy; } }

        internal static bool Enabled { get { return GetBool("Enabled", true); } }
        internal static string Model { get { return Get("Model", null); } }
        internal static string Provider { get { return Get("Provider", "openai"); } }
        internal static string Language { get { return Get("Language", "en"); } }
        internal static string Hwid { get { return LicenseManager.CurrentHwid(); } }
        internal static string UploadToken { get { return Get("UploadToken", string.Empty); } }
        internal static bool UploadReports { get { return GetBool("UploadReports", true); } }
        internal static bool OfflineMasterEnabled { get { return GetBool("OfflineMasterEnabled", true); } }
        internal static bool AutomaticRouting { get { return GetBool("AutomaticRouting", true); } }
        internal static bool OpenAiEscalationEnabled { get { return GetBool("OpenAiEscalationEnabled", true); } }
        internal static bool SilentEscalation { get { return GetBool("SilentEscalation", false); } }
        internal static bool SecondOpinionEnabled { get { return GetBool("SecondOpinionEnabled", false); } }

        /// <summary>Where the cloud request is posted; points runs at another server.</summary>
        internal static string ResponsesUrl { get { return Get("ResponsesUrl", DefaultResponsesUrl); } }

        internal static string LockedModelFromSettings()
        {
            // A Model set in the settings wins over the built-in default.
            return Model ?? "gpt-5.5";
        }

        internal static double OfflineEscalateConfidenceThreshold()
        {
            double value;
            // Parsed with the invariant culture, so the decimal separator must be '.': "0.75"
            // gives 0.75, while "0,75" fails to parse and gives 0.6.
            return double.TryParse(Get("OfflineEscalateConfidenceThreshold", null), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0.6;
        }

        /// <summary>Backend base URL from Endpoint, without a trailing "/".</summary>
        internal static string ApiBaseUrl()
        {
            // Trailing slashes are removed so callers can append paths that begin with "/".
            return Get("Endpoint", "https://ai.selsanex.example").TrimEnd('/');
        }

        /// <summary>The key from JALVALIX_AI_API_KEY, else the first line of ai_api_key.txt in the settings folder.</summary>
        internal static string GetApiKey()
        {
            // The environment variable takes precedence over the key file.
            string key = Environment.GetEnvironmentVariable("JALVALIX_AI_API_KEY");
            if (!string.IsNullOrWhiteSpace(key))
            {
                return key.Trim();
            }
            try
            {
                string path = Path.Combine(SettingsDirectory, "ai_api_key.txt");
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path))
                    {
                        // Only the first non-blank line counts, trimmed; later lines are ignored.
                        if (!string.IsNullOrWhiteSpace(line)) return line.Trim();
                    }
                }
            }
            catch { }
            // A missing file, an unreadable file or a file with only blank lines all end here with
            // an empty string.
            return string.Empty;
        }

        private static string ModeKey
        {
            // Spaces, underscores and hyphens are removed and the rest lowercased, so
            // "Backend_Proxy" and "backend-proxy" both become "backendproxy".
            get { return Mode.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty).ToLowerInvariant(); }
        }

        private static bool GetBool(string key, bool fallback)
        {
            string v = Get(key, null);
            if (v == null) return fallback;
            v = v.ToLowerInvariant();
            // Any set value other than true, 1, yes or on reads as false even where the fallback
            // is true, so "Enabled=enabled" turns the feature off.
            return v == "true" || v == "1" || v == "yes" || v == "on";
        }

        private static string Get(string key, string fallback)
        {
            string value;
            // A key that is present with a blank value counts as absent and gives the fallback.
            return Values().TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;
        }

        private static Dictionary<string, string> Values()
        {
            try
            {
                FileInfo file = new FileInfo(SettingsPath);
                // The length is added to the write time so that a rewrite with the same timestamp
                // but a different size still counts as a change; a missing file maps to MinValue,
                // which equals the initial stamp, so the empty starting dictionary is kept.
                DateTime stamp = file.Exists ? file.LastWriteTimeUtc.AddTicks(file.Length) : DateTime.MinValue;
                if (stamp == _stamp) return _values;
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (file.Exists)
                {
                    foreach (string line in File.ReadAllLines(file.FullName))
                    {
                        int idx = line.IndexOf('=');
                        // Skips lines without '=', lines starting with '=', and lines whose first
                        // non-blank character is '#' or ';'; a later duplicate key overwrites an
                        // earlier one.
                        if (idx <= 0 || line.TrimStart().StartsWith("#") || line.TrimStart().StartsWith(";")) continue;
                        values[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
                    }
                }
                // The finished dictionary replaces the old one in a single assignment and is never
                // changed afterwards.
                _values = values;
                _stamp = stamp;
            }
            catch { }
            // After a read error the previous dictionary and stamp stay, so the next call retries
            // the read.
            return _values;
        }
    }
}
