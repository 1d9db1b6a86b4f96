/*
 * Shared setup for the AI tests, none of which run in parallel. AiEnv writes ai_settings.ini, sets
 * or clears the API key variable and can start a Python server on a free loopback port; its
 * Dispose undoes the file changes. PanelDriver hosts an AiControlPanel, clicks its private buttons
 * by reflection, and pumps the message loop until the panel is no longer busy. Both belong in a
 * using block so cleanup runs even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace JallaLix.Tests
{
    /// <summary>
    /// These tests share the settings folder and a process environment variable, so this collection
    /// never runs alongside another.
    /// </summary>
    [CollectionDefinition("AI", DisableParallelization = true)]
    public class AiCollection
    {
    }

    /// <summary>
    /// Writes ai_settings.ini for one test, optionally runs the AI stand-in, and removes what the
    /// test wrote in the AI settings folder afterwards.
    /// </summary>
    internal sealed class AiEnv : IDisposable
    {
        /// <summary>
        /// Key and Token are passed to the server on its command line; Key is also the API key
        /// variable when withKey is true, and Get sends Token as its header.
        /// </summary>
        internal const string Key = "test-key";
        internal const string Token = "test-token";
        private readonly string _savedSettings;
        private readonly HashSet<string> _before;
        private readonly bool _createdFolder;
        private Process _server;

        internal int Port { get; private set; }
        internal string BaseUrl { get { return "http://127.0.0.1:" + Port; } }

        internal AiEnv(bool withServer, bool withKey, params string[] settings)
        {
            Port = FreePort();
            // Records whether the parent of SettingsDirectory was missing, so that Dispose deletes
            // that parent only if this instance created it.
            _createdFolder = !Directory.Exists(Path.GetDirectoryName(JalvalixAiConfig.SettingsDirectory));
            Directory.CreateDirectory(JalvalixAiConfig.SettingsDirectory);
            // Snapshot of the files already present: Dispose deletes everything else, including a
            // settings file that did not exist before.
            _before = new HashSet<string>(Directory.GetFiles(JalvalixAiConfig.SettingsDirectory, "*", SearchOption.AllDirectories));
            _savedSettings = File.Exists(JalvalixAiConfig.SettingsPath) ? File.ReadAllText(JalvalixAiConfig.SettingsPath) : null;
            File.WriteAllLines(JalvalixAiConfig.SettingsPath, settings.Select(s => s.Replace("{url}", BaseUrl)));
            Environment.SetEnvironmentVariable("JALVALIX_AI_API_KEY", withKey ? Key : null);
            if (withServer)
            {
                string script = Path.Combine(TestPaths.RepoRoot, "stubs", "ai-server", "ai_server.py");
                _server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --port " + Port + " --key " + Key + " --token " + Token)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                // Returns once the server accepts a connection or the wait runs out.
                WaitForPort(Port);
            }
        }

        internal string Get(string path)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers["X-JALVALIX-Upload-Token"] = Token;
                return client.DownloadString(BaseUrl + path);
            }
        }

        /// <summary>
        /// A settings file that existed beforehand is in the snapshot, so it is not deleted; its
        /// saved text is written back instead.
        /// </summary>
        public void Dispose()
        {
            if (_server != null && !_server.HasExited)
            {
                _server.Kill();
            }
            Environment.SetEnvironmentVariable("JALVALIX_AI_API_KEY", null);
            foreach (string file in Directory.GetFiles(JalvalixAiConfig.SettingsDirectory, "*", SearchOption.AllDirectories))
            {
                if (!_before.Contains(file)) File.Delete(file);
            }
            if (_savedSettings != null) File.WriteAllText(JalvalixAiConfig.SettingsPath, _savedSettings);
            if (_createdFolder) Directory.Delete(Path.GetDirectoryName(JalvalixAiConfig.SettingsDirectory), true);
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free loopback port, and the listener stops at
        /// once so the server can take that port.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Makes up to 100 attempts 100 ms apart, about ten seconds in all, then returns without an
        /// error if none succeeds.
        /// </summary>
        internal static void WaitForPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    /// <summary>Drives an AiControlPanel: clicks its buttons and waits for the background AI job.</summary>
    internal sealed class PanelDriver : IDisposable
    {
        internal readonly AiControlPanel Panel;
        internal readonly List<string> Executed = new List<string>();
        internal string Data = string.Empty;
        /// <summary>
        /// The panel reads this through a delegate on each call, so a test can change it between
        /// clicks; Data is likewise returned for every data request whatever its kind and argument.
        /// </summary>
        internal string Context = "Brand=Mercedes-Benz" + Environment.NewLine + "Model=C200" + Environment.NewLine + "ECU=ME97" + Environment.NewLine + "ECUConnected=True";

        internal PanelDriver(string prompt)
        {
            // The command delegate records each command in Executed and answers "done: " plus the
            // command, so tests see what the panel ran.
            Panel = new AiControlPanel("Test", () => Context, (kind, arg) => Data, cmd => { Executed.Add(cmd); return "done: " + cmd; }, null, s => { }, string.Empty, prompt);
            Panel.Show();
            Application.DoEvents();
        }

        internal T Field<T>(string name)
        {
            return (T)typeof(AiControlPanel).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Panel);
        }

        /// <summary>Clicks the button and returns the response text once the panel is idle again.</summary>
        internal string Click(string button)
        {
            Field<Button>(button).PerformClick();
            // Polls _busy every 20 ms for at most 30 seconds while pumping messages so the
            // background job can update the controls; after a timeout it returns whatever the
            // response box holds.
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            do
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            while (Field<bool>("_busy") && DateTime.UtcNow < until);
            Application.DoEvents();
            return Field<TextBox>("_responseBox").Text;
        }

        public void Dispose()
        {
            Panel.Close();
            Panel.Dispose();
        }
    }
}
