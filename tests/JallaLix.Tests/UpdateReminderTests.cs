/*
 * Serves the stub update folder with Python's http.server on a free loopback port and points a
 * local update.ini beside the test binary at it. It then calls the reminder's private static
 * ReadManifest by reflection. The expected values show served keys replacing local ones, such as
 * Message, while Channel equals the local file's value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace JallaLix.Tests
{
    public class UpdateReminderTests
    {
        [Fact]
        public void ManifestFromTheServerIsMergedOverTheLocalFile()
        {
            int port = AiEnv.FreePort();
            string served = Path.Combine(TestPaths.RepoRoot, "stubs", "update-server");
            string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.ini");
            using (Process server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 -d \"" + served + "\"") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true }))
            {
                try
                {
                    File.WriteAllText(local, "UpdatesBaseUrl=http://127.0.0.1:" + port + "\nMessage=local message\nChannel=stable\n");
                    AiEnv.WaitForPort(port);
                    MethodInfo read = typeof(JalvalixUpdateReminder).GetMethod("ReadManifest", BindingFlags.NonPublic | BindingFlags.Static);
                    var manifest = (Dictionary<string, string>)read.Invoke(null, null);

                    Assert.Equal("true", manifest["UpdateAvailable"]);
                    Assert.Equal("1.3.6", manifest["Version"]);
                    Assert.Equal("A newer SelsaNex SDx J2534 build is available.", manifest["Message"]);
                    Assert.Equal("stable", manifest["Channel"]);
                }
                finally
                {
                    // The finally block removes the local file and stops the server even when an
                    // assertion fails, so later runs start without them.
                    File.Delete(local);
                    server.Kill();
                }
            }
        }
    }
}
