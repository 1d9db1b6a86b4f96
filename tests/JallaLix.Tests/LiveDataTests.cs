/*
 * Checks parameter reading, timed live reads, the view and graph dialogs, and saving and replaying
 * a live recording on the main form. Each test gets a fresh licensed App with its own dialog
 * answering turned off and the working folder moved to a temp folder. This lets the nested Dialogs
 * watcher type file names into the file dialogs, and Dispose restores the folder and empties it.
 * Live reads are counted from log lines, so the timing checks allow a range. One test compiles a C
 * source with gcc into a shared library once and selects it as a J2534 device.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace JallaLix.Tests
{
    /// <summary>Read Parameters, Live Data, the parameter view/graph and the live recording on the Log tab.</summary>
    [Collection("MainForm")]
    public class LiveDataTests : IDisposable
    {
        /// <summary>
        /// Initialised before the constructor body runs, so its timer has already started when App
        /// creates the form.
        /// </summary>
        private readonly Dialogs _dialogs = new Dialogs();
        private readonly App _app;
        /// <summary>
        /// Captured at construction and put back in Dispose, since the constructor changes the
        /// process-wide current folder.
        /// </summary>
        private readonly string _savedDirectory = Environment.CurrentDirectory;
        // Kept between runs: Mono's file dialog remembers the last folder and opens there next time.
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "jallalix-live");

        public LiveDataTests()
        {
            // CreateDirectory does nothing if the folder exists, which is the usual case because
            // Dispose removes only the files in it.
            Directory.CreateDirectory(_dir);
            // Mono's file dialogs open in the current folder.
            Environment.CurrentDirectory = _dir;
            _app = new App(licensed: true);
            // The file dialogs need a typed file name, so this test's own watcher answers every dialog.
            _app.Answering = false;
        }

        public void Dispose()
        {
            _app.Dispose();
            _dialogs.Dispose();
            Environment.CurrentDirectory = _savedDirectory;
            // Only the files are deleted; the folder itself is kept for the reason given at its
            // field.
            foreach (string file in Directory.GetFiles(_dir)) File.Delete(file);
        }

        private DataGridView Grid { get { return _app.Get<DataGridView>("_paramGrid"); } }

        [Fact]
        public void ReadFillsARowForEachDefinitionParameter()
        {
            _app.Connect();
            _app.Click("_readParamsButton");
            // The three definition parameters must appear in order, compared ignoring case. After
            // a single read, columns 3 and 4 must hold the same number as the value in column 1,
            // to three decimals.
            Assert.Equal(new[] { "Battery voltage", "Coolant temperature", "Engine speed" }, App.Column(Grid, 0), StringComparer.OrdinalIgnoreCase);
            Assert.Equal(new[] { "V", "°C", "rpm" }, App.Column(Grid, 2));
            foreach (DataGridViewRow row in Grid.Rows)
            {
                double value = double.Parse(Convert.ToString(row.Cells[1].Value), CultureInfo.InvariantCulture);
                Assert.Equal(value, double.Parse(Convert.ToString(row.Cells[3].Value), CultureInfo.InvariantCulture), 3);
                Assert.Equal(value, double.Parse(Convert.ToString(row.Cells[4].Value), CultureInfo.InvariantCulture), 3);
            }

            // A Japanese name is translated as a whole phrase before its single words.
            _app.Choose("_languageCombo", "日本語");
            _app.Click("_readParamsButton");
            Assert.Contains("冷却水温度", App.Column(Grid, 0));
        }

        [Fact]
        public void LiveReadsOnceASecondUntilStop()
        {
            _app.Connect();
            // Live is switched on, left for 2.5 seconds while messages are pumped, then switched
            // off. At one read a second, counting a read at the start, that gives three or four
            // accepted results.
            _app.Click("_liveButton");
            Wait(2.5);
            _app.Click("_liveButton");
            int reads = Reads();
            Assert.InRange(reads, 3, 4);
            Assert.Contains("Start Live Data", _app.Get<Button>("_liveButton").Text);
            // A further 1.3 seconds after stopping must add no reads, and the grid keeps one row
            // per parameter.
            Wait(1.3);
            Assert.Equal(reads, Reads());
            Assert.Equal(3, Grid.Rows.Count);
        }

        [Fact]
        public void ViewShowsTheTickedRowsAndGraphDrawsThem()
        {
            _app.Connect();
            _app.Click("_readParamsButton");
            // Ticks column 7 on rows 0 and 2, then clicks column 6 of row 1. The view dialog must
            // list only the ticked rows, and answering it with Graph opens the graph with two
            // series.
            App.ClickCell(Grid, 0, 7);
            App.ClickCell(Grid, 2, 7);
            _dialogs.Answers.Enqueue("Graph");
            App.ClickCell(Grid, 1, 6);
            Assert.Equal(2, _dialogs.Seen.Count);
            Assert.StartsWith("Selected Parameters - View", _dialogs.Seen[0]);
            Assert.Equal(new[] { App.Column(Grid, 0)[0], App.Column(Grid, 0)[2] }, _dialogs.Rows[0].Select(r => r[0]));
            Assert.StartsWith("Selected Parameters - Graph", _dialogs.Seen[1]);
            Assert.Contains("Series: 2", _dialogs.Seen[1]);
        }

        [Fact]
        public void ARecordingSavedAndPlayedBackGivesTheSamePoints()
        {
            _app.Connect();
            // Recording is switched on before live starts. Each counted read records one point per
            // parameter, hence the three points per read checked below.
            _app.Get<CheckBox>("_liveRecordSwitch").Checked = true;
            _app.Click("_liveButton");
            Wait(1.3);
            _app.Click("_liveButton");
            string file = Path.Combine(_dir, "rec.csv");
            // Both file dialogs get the same path, so the save writes rec.csv and playback reads
            // that same file straight back.
            _dialogs.Files.Enqueue(file);
            _app.Click("_saveLiveRecordingButton");
            _dialogs.Files.Enqueue(file);
            _app.Click("_playLiveRecordingButton");

            // Each recorded point becomes Time|Name|Value|Unit|Min|Max, with milliseconds on the
            // time and up to three decimals on the numbers. The values are read through
            // reflection.
            var recorded = _app.Get<System.Collections.IEnumerable>("_liveRecordingPoints").Cast<object>().Select(p => string.Join("|",
                ((DateTime)Field(p, "Time")).ToString("HH:mm:ss.fff"), Field(p, "Name"), Num(p, "Value"), Field(p, "Unit"), Num(p, "Min"), Num(p, "Max"))).ToList();
            Assert.Equal(3 * Reads(), recorded.Count);
            // The first text line of the last dialog is its title. Its grid rows after the first
            // three must match the recorded points one for one.
            Assert.Equal("Live Data Playback", _dialogs.Seen.Last().Split('\n')[0]);
            Assert.Equal(recorded, _dialogs.Rows.Last().Skip(3).Select(r => string.Join("|", r)));
        }

        [Fact]
        public void ReadOverJ2534ShowsTheStandInEcusValues()
        {
            ComboBox devices = _app.Get<ComboBox>("_deviceCombo");
            // Adds a device entry pointing at the compiled library and selects it, using the index
            // that Items.Add returns for the new item.
            devices.SelectedIndex = devices.Items.Add(new JDeviceInfo { key = "JallaLixStub", name = "J2534 stand-in (K-line ECU)", dll = Library.Value, source = "PassThruSupport.04.04" });
            _app.Connect();
            _app.Click("_readParamsButton");
            // One request frame is logged per parameter. The value column and column 5 must show
            // the library's answers in the order listed.
            Assert.Contains("TX sent: 82 10 F1 21 01 | 82 10 F1 21 02 | 82 10 F1 21 03", _app.Log);
            Assert.Equal(new[] { "879", "842", "805" }, App.Column(Grid, 1));
            Assert.Equal(new[] { "0x03", "0x02", "0x01" }, App.Column(Grid, 5));
        }

        [Fact]
        public void WithoutTheModelLicenceReadAndLiveShowOnlyTheLockedRow()
        {
            // Sets the licensed state to null after App was built licensed. Starting and stopping
            // live must then leave only the locked row and never log a parameter read.
            LicenseManager.SetLicensedStateForTests(null);
            _app.Connect();
            _app.Click("_liveButton");
            _app.Click("_liveButton");
            Assert.Equal(new[] { "Parameters locked" }, App.Column(Grid, 0));
            Assert.Contains("Parameters blocked by model license: Demo GT", _app.Log);
            Assert.DoesNotContain("Read Parameters: {", _app.Log);
        }

        /// <summary>
        /// Two inputs: an empty file, and one with a header, a row whose time and value don't
        /// parse, and a row with too few fields. Both must be rejected with the no-valid-samples
        /// message, shown as the second dialog after the file dialog.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("Time,Parameter,Value,Unit,Min,Max\nyesterday,Engine speed,fast,rpm,1,2\n2024-01-01 10:00:00.000,Engine speed\n")]
        public void PlaybackRefusesAFileWithNoValidRows(string text)
        {
            string file = Path.Combine(_dir, "bad.csv");
            File.WriteAllText(file, text);
            _dialogs.Files.Enqueue(file);
            _app.Click("_playLiveRecordingButton");
            Assert.Contains("No valid samples were found in this recording.", _dialogs.Seen.Last());
            Assert.Equal(2, _dialogs.Seen.Count);
        }

        /// <summary>
        /// Compiled on first use only. The process id in the file name keeps parallel test
        /// processes from overwriting each other's library, and a non-zero gcc exit fails the test
        /// that asked for it.
        /// </summary>
        private static readonly Lazy<string> Library = new Lazy<string>(delegate
        {
            string lib = Path.Combine(Path.GetTempPath(), "jallalix-live-" + System.Diagnostics.Process.GetCurrentProcess().Id + ".so");
            using (System.Diagnostics.Process gcc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("gcc", "-shared -fPIC -o \"" + lib + "\" \"" + Path.Combine(TestPaths.RepoRoot, "stubs", "j2534", "j2534stub.c") + "\"") { UseShellExecute = false }))
            {
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
            return lib;
        });

        /// <summary>
        /// Counts the accepted live results in the log, one line per read, which the recording
        /// test's three-points-per-read check relies on.
        /// </summary>
        private int Reads()
        {
            return _app.Log.Split('\n').Count(l => l.Contains("Result: Live Data Accepted"));
        }

        /// <summary>
        /// Waits while pumping the message loop so the form's timers keep ticking on this thread; a
        /// plain sleep would stop the live reads.
        /// </summary>
        private static void Wait(double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                App.Pump();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Looks up a field first and falls back to a property of the same name, public or not, so
        /// the lookup works whichever of the two the point type uses.
        /// </summary>
        private static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(o)
                ?? o.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o, null);
        }

        /// <summary>
        /// Formats with up to three decimals and no trailing zeros, so 1.23456 gives 1.235 and
        /// 879.0 gives 879.
        /// </summary>
        private static string Num(object o, string name)
        {
            return ((double)Field(o, name)).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Answers modal dialogs: a file dialog gets the next queued path typed in and its Open/Save
        /// pressed, any other dialog the next queued button or Close. Records each dialog's text and
        /// grid rows. Its timer starts before the form is created, so it ticks inside modal loops.
        /// </summary>
        private sealed class Dialogs : IDisposable
        {
            /// <summary>
            /// On every tick, the watcher walks all open forms.
            /// </summary>
            private readonly Timer _timer = new Timer { Interval = 30 };
            /// <summary>
            /// Answers are used one per dialog in the order the dialogs appear. A dialog with no
            /// queued answer, or whose answer matches no enabled button, is closed.
            /// </summary>
            internal readonly Queue<string> Answers = new Queue<string>();
            /// <summary>
            /// Used only when a dialog has a plain editable combo box, which is how a file dialog
            /// is recognised.
            /// </summary>
            internal readonly Queue<string> Files = new Queue<string>();
            /// <summary>
            /// Seen and Rows grow together, one entry per dialog, so the same index in both refers
            /// to the same dialog.
            /// </summary>
            internal readonly List<string> Seen = new List<string>();
            internal readonly List<List<string[]>> Rows = new List<List<string[]>>();

            internal Dialogs()
            {
                _timer.Tick += delegate { Answer(); };
                _timer.Start();
            }

            private void Answer()
            {
                // Copied to a list first, because closing a form changes Application.OpenForms
                // during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!f.Visible || !f.Modal) continue;
                    // A dialog still open after its answer is closed.
                    if (f.Tag as string == "seen")
                    {
                        f.Close();
                        continue;
                    }
                    // Marked before recording so each dialog is recorded and answered only once.
                    f.Tag = "seen";
                    List<Control> all = App.AllControls(f).ToList();
                    // Button captions are left out, so each Seen entry holds the title on its
                    // first line followed by the other controls' texts.
                    Seen.Add(f.Text + "\n" + string.Join("\n", all.Where(c => !(c is Button)).Select(c => c.Text)));
                    // The new-row placeholder is skipped, so only filled rows are recorded.
                    Rows.Add(all.OfType<DataGridView>().SelectMany(g => g.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                        .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray())).ToList());
                    List<Button> buttons = all.OfType<Button>().Where(b => b.Visible && b.Enabled).ToList();
                    // Matches only the exact ComboBox type, excluding subclasses, with an editable
                    // drop-down style.
                    ComboBox name = all.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox));
                    if (name != null && Files.Count > 0)
                    {
                        // Mono's dialog opens in its last folder, which another test may have deleted.
                        string file = Files.Dequeue();
                        // MWFFileView and ChangeDirectory are found by name through reflection, so
                        // this branch works only with Mono's file dialog.
                        Control view = all.First(c => c.GetType().Name == "MWFFileView");
                        view.GetType().GetMethod("ChangeDirectory", new[] { typeof(object), typeof(string) }).Invoke(view, new object[] { f, Path.GetDirectoryName(file) });
                        name.Text = Path.GetFileName(file);
                        Button open = buttons.First(b => b.Text == "Open" || b.Text == "Save");
                        f.BeginInvoke((Action)open.PerformClick);
                        continue;
                    }
                    string wanted = Answers.Count > 0 ? Answers.Dequeue() : null;
                    Button press = wanted == null ? null : buttons.FirstOrDefault(b => b.Text == wanted);
                    // Pressed from the message loop, not inside this tick, so a dialog it opens is answered too.
                    if (press != null) f.BeginInvoke((Action)press.PerformClick);
                    else f.Close();
                }
            }

            /// <summary>
            /// Once the timer stops, dialogs opened afterwards are no longer answered or recorded.
            /// </summary>
            public void Dispose()
            {
                _timer.Stop();
                _timer.Dispose();
            }
        }
    }
}
