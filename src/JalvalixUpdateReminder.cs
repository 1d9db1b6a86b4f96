/*
 * Shows an update prompt when a merged set of key=value manifests says an update is available:
 * once when the owner form first appears, then every hour. ReadManifest layers local files first,
 * then remote manifests whose addresses come from those files, and later non-blank values win. Yes
 * clears the install-later marker and opens an installer or download link through the shell. No
 * writes a marker time to a shared data folder, which suppresses only the prompt on form show
 * until that time passes. Exceptions during a check are swallowed, so it either prompts or
 * silently does nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace JallaLix
{
    internal static class JalvalixUpdateReminder
    {
        private const string ManifestFileName = "update.ini";
        private const string SharedConfigFileName = "CONFIG_SELSANEX_ONLINE.ini";
        private const string LaterFileName = "update_later_until.txt";
        private const string DefaultUpdatesBaseUrl = "https://updates.selsanex.example";
        /// <summary>
        /// Holds each timer created by Attach for the life of the process; nothing removes them, so
        /// each Attach call adds another hourly check.
        /// </summary>
        private static readonly List<Timer> Timers = new List<Timer>();

        /// <summary>
        /// A null owner does nothing. Each call wires one prompt to Shown and starts a timer with a
        /// 3,600,000 ms interval, which is one hour.
        /// </summary>
        internal static void Attach(Form owner)
        {
            if (owner == null)
            {
                return;
            }

            owner.Shown += delegate
            {
                CheckAndPrompt(owner, false);
            };

            // A Windows Forms timer raises Tick on the UI thread, so the message boxes and the
            // blocking manifest downloads run there.
            Timer timer = new Timer();
            timer.Interval = 60 * 60 * 1000;
            timer.Tick += delegate
            {
                CheckAndPrompt(owner, true);
            };
            timer.Start();
            Timers.Add(timer);
        }

        private static void CheckAndPrompt(IWin32Window owner, bool reminder)
        {
            try
            {
                Dictionary<string, string> manifest = ReadManifest();
                if (!IsTrue(Get(manifest, "UpdateAvailable")))
                {
                    return;
                }

                // The install-later marker suppresses only the check on Shown; hourly reminder
                // checks prompt even while it is active.
                if (IsInstallLaterActive() && !reminder)
                {
                    return;
                }

                string version = Get(manifest, "Version");
                string message = Get(manifest, "Message");
                string installer = Get(manifest, "InstallerPath");
                // DownloadUrl wins over ReleaseUrl when both are non-blank.
                string downloadUrl = FirstNonEmpty(Get(manifest, "DownloadUrl"), Get(manifest, "ReleaseUrl"));
                string title = string.IsNullOrWhiteSpace(version) ? "SelsaNex update available" : ("SelsaNex update " + version + " available");
                string body = (string.IsNullOrWhiteSpace(message) ? "A new SelsaNex update is available." : message.Trim())
                    + Environment.NewLine + Environment.NewLine
                    + "Choose Yes to download/install now, or No to install later. The app will remind you again.";

                DialogResult choice = MessageBox.Show(
                    owner,
                    body,
                    title,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1);

                if (choice == DialogResult.Yes)
                {
                    ClearInstallLater();
                    LaunchUpdate(installer, downloadUrl);
                }
                else
                {
                    // If writing the marker throws, the confirmation box is skipped and the outer
                    // catch ends the check.
                    RememberInstallLater(manifest);
                    MessageBox.Show(
                        owner,
                        "Install Later selected. I will remind you again to download and install this update.",
                        "SelsaNex update reminder",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Local files are read first, in ManifestPaths order, then remote URLs built from the
        /// merged local values. Each Merge overwrites earlier keys, so remote values take
        /// precedence over local ones and later files over earlier ones.
        /// </summary>
        private static Dictionary<string, string> ReadManifest()
        {
            Dictionary<string, string> combined = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in ManifestPaths())
            {
                Merge(combined, ReadManifestFile(path));
            }

            foreach (string url in RemoteManifestUrls(combined))
            {
                Merge(combined, DownloadManifest(url));
            }

            return combined;
        }

        /// <summary>
        /// A missing or unreadable file gives null, which Merge ignores.
        /// </summary>
        private static Dictionary<string, string> ReadManifestFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            try
            {
                return ParseManifest(File.ReadAllText(path, Encoding.UTF8));
            }
            catch
            {
                return null;
            }
        }

        private static Dictionary<string, string> DownloadManifest(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    return null;
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                // Each request is limited to four seconds for the response and for each read; any
                // network or HTTP error gives null.
                request.Timeout = 4000;
                request.ReadWriteTimeout = 4000;
                request.UserAgent = "SelsaNex-Updater/1.0";

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return ParseManifest(reader.ReadToEnd());
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// INI-like parsing: blank lines and lines starting with #, ; or [ are skipped, as are
        /// lines with no = or with = first. The key is the text before the first =, and the value
        /// is everything after it, both trimmed. Keys ignore case, and a repeated key keeps its
        /// last value. Example: " Version = 2 " gives Version -&gt; 2.
        /// </summary>
        private static Dictionary<string, string> ParseManifest(string text)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(text))
            {
                return result;
            }

            using (StringReader reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string trimmed = (line ?? string.Empty).Trim();
                    if (trimmed.Length == 0 || trimmed.StartsWith("#") || trimmed.StartsWith(";") || trimmed.StartsWith("["))
                    {
                        continue;
                    }

                    int equals = trimmed.IndexOf('=');
                    if (equals <= 0)
                    {
                        continue;
                    }

                    result[trimmed.Substring(0, equals).Trim()] = trimmed.Substring(equals + 1).Trim();
                }
            }

            return result;
        }

        /// <summary>
        /// Blank values are skipped, so a later source can add or replace a key but never clear
        /// one.
        /// </summary>
        private static void Merge(Dictionary<string, string> target, Dictionary<string, string> source)
        {
            if (target == null || source == null)
            {
                return;
            }

            foreach (KeyValuePair<string, string> pair in source)
            {
                if (!string.IsNullOrWhiteSpace(pair.Value))
                {
                    target[pair.Key] = pair.Value.Trim();
                }
            }
        }

        /// <summary>
        /// Order matters: the application folder comes before the common data folder, and the AI
        /// settings file is last, so its values override the others.
        /// </summary>
        private static IEnumerable<string> ManifestPaths()
        {
            string app = AppDomain.CurrentDomain.BaseDirectory;
            string programData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelsaNex");
            yield return Path.Combine(app, ManifestFileName);
            yield return Path.Combine(app, SharedConfigFileName);
            yield return Path.Combine(programData, ManifestFileName);
            yield return Path.Combine(programData, SharedConfigFileName);
            yield return Path.Combine(programData, "AI", "ai_settings.ini");
        }

        /// <summary>
        /// A lazy iterator: when an explicit URL is yielded first, its manifest is downloaded and
        /// merged into local before the base URL is read. That manifest can therefore change
        /// UpdatesBaseUrl for the two URLs that follow. The explicit URL is the first non-blank of
        /// three key names, and the base URL falls back to the built-in default.
        /// </summary>
        private static IEnumerable<string> RemoteManifestUrls(Dictionary<string, string> local)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string explicitUrl = FirstNonEmpty(Get(local, "ManifestUrl"), Get(local, "UpdateManifestUrl"), Get(local, "UpdatesManifestUrl"));
            if (!string.IsNullOrWhiteSpace(explicitUrl) && seen.Add(explicitUrl))
            {
                yield return explicitUrl;
            }

            string baseUrl = FirstNonEmpty(Get(local, "UpdatesBaseUrl"), DefaultUpdatesBaseUrl).TrimEnd('/');
            foreach (string name in new[] { ManifestFileName, "manifest.ini" })
            {
                string url = CombineUrl(baseUrl, name);
                // The set drops a base-derived URL equal to the explicit one, compared without
                // case, so it is not fetched twice.
                if (seen.Add(url))
                {
                    yield return url;
                }
            }
        }

        private static string CombineUrl(string baseUrl, string relative)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                baseUrl = DefaultUpdatesBaseUrl;
            }

            // Trimming both sides leaves exactly one slash between base and relative part.
            return baseUrl.TrimEnd('/') + "/" + (relative ?? string.Empty).TrimStart('/');
        }

        private static string StatePath()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelsaNex");
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch
            {
            }
            return Path.Combine(folder, LaterFileName);
        }

        private static bool IsInstallLaterActive()
        {
            DateTime until;
            // Active only while the file exists and holds a parsable time later than now;
            // StatePath runs twice here, each time ensuring the folder.
            return File.Exists(StatePath())
                && DateTime.TryParse(File.ReadAllText(StatePath()).Trim(), out until)
                && until > DateTime.Now;
        }

        private static void RememberInstallLater(Dictionary<string, string> manifest)
        {
            // The default delay is 240 minutes. ReminderMinutes replaces it only when it parses to
            // 15 or more, so "10" gives 240 and "30" gives 30.
            int minutes = 240;
            int parsed;
            if (int.TryParse(Get(manifest, "ReminderMinutes"), out parsed) && parsed >= 15)
            {
                minutes = parsed;
            }

            // Written in the round-trip "o" format, which DateTime.TryParse reads back in
            // IsInstallLaterActive.
            File.WriteAllText(StatePath(), DateTime.Now.AddMinutes(minutes).ToString("o"));
        }

        private static void ClearInstallLater()
        {
            try
            {
                if (File.Exists(StatePath()))
                {
                    File.Delete(StatePath());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// An existing installer path, after expanding environment variables, wins. Otherwise the
        /// download URL is used, but only if it is an absolute http or https address. Shell execute
        /// lets either a file or a web address open with its associated handler.
        /// </summary>
        private static void LaunchUpdate(string installerPath, string downloadUrl)
        {
            string target = string.Empty;
            if (!string.IsNullOrWhiteSpace(installerPath) && File.Exists(Environment.ExpandEnvironmentVariables(installerPath)))
            {
                target = Environment.ExpandEnvironmentVariables(installerPath);
            }
            else if (!string.IsNullOrWhiteSpace(downloadUrl))
            {
                Uri webUri;
                if (TryGetWebUri(downloadUrl, out webUri))
                {
                    target = webUri.AbsoluteUri;
                }
            }

            if (string.IsNullOrWhiteSpace(target))
            {
                MessageBox.Show(
                    "Update is available, but no installer path or download URL is configured in update.ini or the online manifest.",
                    "SelsaNex update",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = target;
            info.UseShellExecute = true;
            // A failure to start the target propagates to the catch in CheckAndPrompt.
            Process.Start(info);
        }

        private static bool TryGetWebUri(string value, out Uri uri)
        {
            // The only caller passes a non-blank value, so Trim never sees null.
            return Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }

        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return string.Empty;
            }

            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        private static string Get(Dictionary<string, string> map, string key)
        {
            string value;
            return map != null && map.TryGetValue(key, out value) ? value : string.Empty;
        }

        private static bool IsTrue(string value)
        {
            // Accepts true, yes and on in any case, or exactly "1"; anything else, including
            // empty, means no update.
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || value == "1"
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
        }
    }
}
