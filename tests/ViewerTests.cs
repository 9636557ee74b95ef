/*
 * Drives the real viewer window in-process to check what it shows, how its filters change the list
 * and fit, and how it handles editing, saving, closing, failed opens and menus. Each test copies
 * the sample project to a fresh temporary file, opens it through the same IPC channel a second
 * launch uses, and reads the form's private controls by reflection. AnswerDialogs must be armed
 * before the call that raises a modal dialog, because that call blocks until the dialog closes.
 * Every test closes its form in a finally block so later tests start without a viewer open.
 */
extern alias view;

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;
using ViewerForm = view::PullingView.MainForm;
using ViewerIpc = view::PullingView.InterProcessComm;

namespace PullingTests
{
    public class ViewerTests
    {
        /// <summary>
        /// Reads a private instance field of the form by name; GetField returns null for a missing
        /// name, so a misspelled control name fails with a NullReferenceException rather than an
        /// assertion.
        /// </summary>
        private static T Get<T>(ViewerForm form, string name) => (T)typeof(ViewerForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

        /// <summary>
        /// The optional callback edits the parsed JSON before it is written, so a test can plant
        /// odd data without touching the shared sample file.
        /// </summary>
        private static string CopySample(Action<JObject> change = null)
        {
            var project = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(ViewerTests).Assembly.Location), "sample_project.json")));
            change?.Invoke(project);
            // The "N" format gives 32 hex digits with no dashes, so each call writes its own file
            // and tests never share or overwrite a project.
            var path = Path.Combine(Path.GetTempPath(), $"project_{Guid.NewGuid():N}.json");
            File.WriteAllText(path, project.ToString());
            return path;
        }

        /// <summary>
        /// Starts the viewer window and opens the file as a second launch hands it on (IPC).
        /// </summary>
        private static ViewerForm StartAndOpen(string path)
        {
            // As under Application.Run, window messages and IPC messages come on this thread.
            System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new ViewerForm();
            form.Show();
            // Waits until the controls exist and the title contains " v", which is taken as the
            // sign that startup has finished.
            Assert.True(Wait.Until(() => Get<TextBox>(form, "tbData") != null && form.Text.Contains(" v"), TimeSpan.FromSeconds(10)));
            if (path != null)
            {
                // Sends the path over IPC under the viewer's id, which is how a second launch
                // hands its file to a running viewer.
                new ViewerIpc.Sender(ViewerIpc.ViewerIpcId).Send(path);
                // A title ending in the file name without its extension shows that the open has
                // completed; on timeout the current title is reported.
                Assert.True(Wait.Until(() => form.Text.EndsWith(Path.GetFileNameWithoutExtension(path)), TimeSpan.FromSeconds(10)), form.Text);
            }
            return form;
        }

        /// <summary>
        /// Answers the next modal dialog (within the seconds given); returns the texts of the dialogs answered.
        /// </summary>
        private static System.Collections.Generic.List<string> AnswerDialogs(DialogResult answer, double withinSeconds = double.PositiveInfinity)
        {
            var texts = new System.Collections.Generic.List<string>();
            // A Windows Forms timer ticks on the UI thread, and a modal dialog runs its own
            // message loop, so ticks still fire while the call that opened the dialog is blocked.
            var timer = new Timer { Interval = 200 };
            var elapsed = System.Diagnostics.Stopwatch.StartNew();
            timer.Tick += (s, e) =>
            {
                // The tick that passes the time limit stops the timer but still answers any dialog
                // already open on that tick.
                if (elapsed.Elapsed.TotalSeconds > withinSeconds) { timer.Stop(); }
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    // Records the dialog title followed by each child control's text, joined with
                    // "|", so tests can search the message.
                    texts.Add(string.Join("|", new[] { dialog.Text }.Concat(dialog.Controls.Cast<Control>().Select(c => c.Text))));
                    // Setting DialogResult on a modal form closes it and returns this value to the
                    // code that showed it.
                    dialog.DialogResult = answer;
                    timer.Stop();
                }
            };
            timer.Start();
            // The list is returned empty and filled later by the timer, so callers read it only
            // after the dialog-raising call has returned.
            return texts;
        }

        [Fact]
        public void OpenedProjectShowsDataCurveResultsAndWindLoad()
        {
            var form = StartAndOpen(CopySample());
            try
            {
                Assert.Contains("English", Get<ComboBox>(form, "cbLanguage").Items.Cast<string>());
                Assert.Equal("Sample oak", Get<TextBox>(form, "tbName").Text);
                Assert.Equal("8.00", Get<TextBox>(form, "tbRopeHeight").Text);
                var lines = Get<TextBox>(form, "tbData").Lines.Where(l => l.Length > 0).ToArray();
                Assert.Equal(20, lines.Length);
                Assert.StartsWith("28300N", lines[0].Trim());
                Assert.Equal(2, Get<ZedGraph.ZedGraphControl>(form, "zedGraph").GraphPane.CurveList.Count);
                // The pattern accepts only a force from 50.00 to 59.99 kN with two decimals.
                Assert.Matches(@"^5\d\.\d\d kN$", Get<Label>(form, "lbFmax").Text);
                Assert.EndsWith("kNm", Get<Label>(form, "lbTippingMoment").Text);
                Assert.Equal("668 Pa", Get<Label>(form, "lbWindPressure").Text);
                Assert.NotEqual("-", Get<Label>(form, "lbSafetyFactor").Text);
                Assert.True(Get<RadioButton>(form, "rbInclino2").Visible && Get<RadioButton>(form, "rbElasto1").Visible);

                // Choosing the other sensor rebuilds the list from its readings and draws a single
                // curve instead of two.
                Get<RadioButton>(form, "rbElasto1").Checked = true;
                Assert.StartsWith("29600N", Get<TextBox>(form, "tbData").Lines[0].Trim());
                Assert.Single(Get<ZedGraph.ZedGraphControl>(form, "zedGraph").GraphPane.CurveList);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void FiltersChangeTheListAndTheFit()
        {
            // A force dip and a tilt dip in the middle of the sample.
            var form = StartAndOpen(CopySample(project =>
            {
                var data = (JArray)project["data"];
                // Row 10 gets a force far below its neighbours, so the monotonic force filter has
                // a row to drop.
                data[10]["force"]["val"] = 900.0;
                data[10]["force"]["raw"] = "+   8.83kN";
                // Rows 14 and 15 get the same inclinometer reading, giving the tilt filter
                // something to change.
                data[14]["inclino1"]["raw"] = data[15]["inclino1"]["raw"] = "0.4000;-0.1500";
            }));
            try
            {
                var tbData = Get<TextBox>(form, "tbData");
                var fmax = Get<Label>(form, "lbFmax");
                var plainList = tbData.Text;
                var plainFmax = fmax.Text;

                Get<CheckBox>(form, "ckFilterMonoF").Checked = true;
                // Text separates lines with "\r\n", so splitting on '\n' leaves a trailing '\r' on
                // each piece; Trim keeps the two counts comparable.
                Assert.True(tbData.Lines.Count(l => l.Length > 0) < plainList.Split('\n').Count(l => l.Trim().Length > 0));
                // Each filter is switched off before the next is tried, so every assertion
                // measures one filter alone.
                Get<CheckBox>(form, "ckFilterMonoF").Checked = false;

                Get<CheckBox>(form, "ckFilterTareForce").Checked = true;
                // With tare on, the last row reads 0N, and the changed forces must also change the
                // fitted maximum.
                Assert.StartsWith("0N", tbData.Lines.Last(l => l.Length > 0).Trim());
                Assert.NotEqual(plainFmax, fmax.Text);
                Get<CheckBox>(form, "ckFilterTareForce").Checked = false;

                Get<CheckBox>(form, "ckFilterMonoI").Checked = true;
                Assert.NotEqual(plainList, tbData.Text);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void EditingSavingAndClosingAskAndKeepTheChanges()
        {
            var path = CopySample();
            var form = StartAndOpen(path);
            var tbRopeHeight = Get<TextBox>(form, "tbRopeHeight");
            // Text that is not a number colours the box differently from a valid one and must not
            // mark the document as changed.
            tbRopeHeight.Text = "abc";
            Assert.NotEqual(tbRopeHeight.BackColor, Get<TextBox>(form, "tbName").BackColor);
            Assert.False(form.document.HasChanged);
            tbRopeHeight.Text = "9";
            Assert.True(form.document.HasChanged);
            Get<Button>(form, "btSave").PerformClick();
            // Saving writes the new value straight to the opened file as a number.
            Assert.Equal(9.0, (double)JObject.Parse(File.ReadAllText(path))["rope_height"]);

            Get<TextBox>(form, "tbName").Text = "Renamed";
            // Cancelling the unsaved-changes prompt must abort the close, so the form stays
            // undisposed.
            AnswerDialogs(DialogResult.Cancel);
            form.Close();
            Assert.False(form.IsDisposed);

            var backupDir = Path.Combine(view::PullingCollect.AppSettings.SettingsDirPath, "backup");
            // Counts existing backups first, since other runs may already have left files in the
            // backup folder.
            var backupsBefore = Directory.Exists(backupDir) ? Directory.GetFiles(backupDir).Length : 0;
            // Sets a distinctive size so the restarted window can show that the bounds were stored
            // on close.
            form.Bounds = new System.Drawing.Rectangle(30, 40, 900, 650);
            // Answering No discards the rename: the file keeps its old name, one new backup
            // appears and only one prompt was shown.
            var asked = AnswerDialogs(DialogResult.No);
            form.Close();
            Assert.True(Wait.Until(() => form.IsDisposed, TimeSpan.FromSeconds(5)));
            Assert.Contains("Unsaved changes", Assert.Single(asked));
            Assert.Equal("Sample oak", (string)JObject.Parse(File.ReadAllText(path))["name"]);
            Assert.Equal(backupsBefore + 1, Directory.GetFiles(backupDir).Length);

            var restarted = StartAndOpen(null);
            try
            {
                Assert.Equal(new System.Drawing.Size(900, 650), restarted.Size);
            }
            finally
            {
                restarted.Close();
            }
        }

        [Fact]
        public void FailedOpenAtStartKeepsUploadsAndReopeningTheOpenProjectIsNoError()
        {
            var brokenPath = Path.Combine(Path.GetTempPath(), $"broken_{Guid.NewGuid():N}.json");
            File.WriteAllText(brokenPath, "{\"name\": \"broken");
            // Reads and writes the static CmdLineOptions property's storage field by reflection,
            // since the test has no other way to set a start file.
            var optionsField = typeof(view::PullingView.Program).GetField("<CmdLineOptions>k__BackingField", BindingFlags.Static | BindingFlags.NonPublic);
            var options = optionsField.GetValue(null);
            // Truncated JSON as the start file makes the form's startup open fail with one
            // reported dialog.
            optionsField.SetValue(null, new view::PullingView.CommandLineOptions { ProjectFile = brokenPath });
            var reported = AnswerDialogs(DialogResult.OK);
            var path = CopySample();
            ViewerForm form;
            try
            {
                form = StartAndOpen(path);
            }
            finally
            {
                // Restores the options even if startup throws, so later tests do not try to open
                // the broken file.
                optionsField.SetValue(null, options);
            }
            try
            {
                Assert.Single(reported);
                // Watches for dialogs for three seconds; sending the project that is already open
                // must raise none within four seconds and must keep the same path.
                var reopenDialogs = AnswerDialogs(DialogResult.OK, withinSeconds: 3);
                new ViewerIpc.Sender(ViewerIpc.ViewerIpcId).Send(path);
                Assert.False(Wait.Until(() => reopenDialogs.Count > 0, TimeSpan.FromSeconds(4)));
                Assert.Equal(path, form.document.FilePath);

                Get<Button>(form, "btSave").PerformClick();
                // After a save, a copy of the file is expected in a fixed uploads folder under the
                // local application data directory.
                var uploadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZennorioWebService", "uploads", Path.GetFileName(path));
                Assert.True(Wait.Until(() => File.Exists(uploadPath), TimeSpan.FromSeconds(10)));
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void LegacyFileIsRefusedAndAboutAndBiomechanicsDeletionWork()
        {
            var legacyPath = Path.Combine(Path.GetTempPath(), $"legacy_{Guid.NewGuid():N}.dat");
            // Four arbitrary bytes with a .dat extension stand for a file the viewer must refuse;
            // afterwards no document path may be set.
            File.WriteAllBytes(legacyPath, new byte[] { 0, 1, 2, 3 });
            var form = StartAndOpen(null);
            try
            {
                var refused = AnswerDialogs(DialogResult.OK);
                new ViewerIpc.Sender(ViewerIpc.ViewerIpcId).Send(legacyPath);
                Assert.True(Wait.Until(() => refused.Count > 0, TimeSpan.FromSeconds(10)));
                Assert.False(form.document.FilePath != null);

                var about = AnswerDialogs(DialogResult.OK);
                form.MainMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Name == "aboutToolStripMenuItem").PerformClick();
                Assert.Matches(@"PullingView v\d+\.\d+\.\d+", Assert.Single(about));
                Assert.Contains("Copyright ©", about[0]);

                var path = CopySample();
                new ViewerIpc.Sender(ViewerIpc.ViewerIpcId).Send(path);
                Assert.True(Wait.Until(() => form.Text.EndsWith(Path.GetFileNameWithoutExtension(path)), TimeSpan.FromSeconds(10)));
                // Deleting biomechanics removes the wind speed and drag factor keys, clears the
                // wind box and resets the pressure label to "-".
                Get<ToolStripMenuItem>(form, "deleteBiomechanicsMenuItem").PerformClick();
                Assert.False(form.document.ContainsKey("wind_speed") || form.document.ContainsKey("drag_factor"));
                Assert.Equal("-", Get<Label>(form, "lbWindPressure").Text);
                Assert.Equal(string.Empty, Get<TextBox>(form, "tbWind").Text);
            }
            finally
            {
                // Answers any unsaved-changes prompt with No, so the form closes without writing
                // to the sample copy.
                AnswerDialogs(DialogResult.No);
                form.Close();
            }
        }
    }
}
