/*
 * Runs the viewer's main window for one pulling-test project at a time: it opens and locks a
 * project file, fills the boxes from the document's keys, writes each user edit back into the
 * document and redraws after every change. ShowMeasurement is the hub: it turns the chosen series
 * (tilt or elongation) into plot points, fits the tipping curve on tilt data and feeds Fmax, the
 * tipping moment and the wind-load labels. The shared document, the ignoreTextChanged flag and the
 * TreeSpecies table tie the handlers together. Saving queues the file for background upload, and a
 * changed project can be copied into the backup folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using PullingCollect;
using PullingView.ProjectUpload;
using RinstrumSerial.ZennorioPullForceUtils;
using ZedGraph;
using Zennorio.Log;
using Zennorio.Updater2;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;
using ZennorioMeasurementProjectFile;
using ZennorioPaintControlLib;
using ZennorioPaintControlLib.EN1991;
using static PullingCollect.PullingErrorReport;
using static PullingView.InterProcessComm;

namespace PullingView
{
    public partial class MainForm : Form
    {
        #region Fields

        internal static MainForm Instance { get; private set; }

        /// <summary>
        /// Keeps only the text before the first '+' of the raw version string, so any suffix after
        /// a '+' is dropped and a string without '+' is kept whole; this is the version handed to
        /// the updater check.
        /// </summary>
        private string versionText = GetRawVersionString().Split('+')[0];

        /// <summary>
        /// Set while the fields are filled from the document, so that filling is no user edit.
        /// </summary>
        private bool ignoreTextChanged;

        /// <summary>
        /// Listens on ViewerIpcId; its messages reach InterProcessReceiver_MessageReceived, as set
        /// up in InitializeIPC.
        /// </summary>
        private readonly Receiver viewerIpcReceiver;
        /// <summary>
        /// Sends commands to the collector process on CollectorIpcId.
        /// </summary>
        private readonly Sender collectorIpcSender;

        /// <summary>
        /// The pending request of the collector's recording path; its answer completes it.
        /// </summary>
        private TaskCompletionSource<string> collectorRecordingPathCommand;

        /// <summary>
        /// Held in a field while shown; the using in btOpen_Click disposes it before the chosen
        /// project is opened.
        /// </summary>
        private ClosableFileDialog lastOpenFileDialog;

        /// <summary>
        /// The keys that deleteBiomechanicsMenuItem removes and whose presence enables that item;
        /// drag_factor and elastic_limit are also the keys behind the two species-default boxes.
        /// </summary>
        private static readonly string[] BiomechanicsKeys = { "wind_speed", "crown_area", "center_height", "drag_factor", "elastic_limit" };

        /// <summary>
        /// The tree species with their drag factor and elastic limit [‰], the defaults of the two boxes.
        /// </summary>
        private static readonly (string name, double dragFactor, double elasticLimit)[] TreeSpecies =
        {
            ("Broadleaf", 0.25, 2.5),
            ("Conifer", 0.25, 2.0),
        };

        #endregion

        #region Start

        /// <summary>
        /// Exceptions on the UI thread go to HandleException and the program goes on; those from
        /// other threads are only logged, as the runtime ends the process after that event. An
        /// exception object that is not an Exception is logged as null.
        /// </summary>
        private void RegisterUnhandledExceptionHandlers()
        {
            Application.ThreadException += (sender, e) => HandleException(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => FLog.Error("Unhandled exception!", e.ExceptionObject as Exception);
        }

        /// <summary>
        /// Builds this viewer's receiver, already subscribed to
        /// InterProcessReceiver_MessageReceived, and a sender aimed at the collector; the caller
        /// stores them in the two readonly fields.
        /// </summary>
        private Tuple<Receiver, Sender> InitializeIPC()
        {
            var receiver = new Receiver(ViewerIpcId);
            receiver.MessageReceived += InterProcessReceiver_MessageReceived;
            return Tuple.Create(receiver, new Sender(CollectorIpcId));
        }

        /// <summary>
        /// With canApplyUpdate false, shouldApply is false and Updater is not asked at all, because
        /// of the short-circuiting &amp;&amp;.
        /// </summary>
        private void RunUpdater(string settingsDirPath, bool canApplyUpdate, out bool shouldApply)
        {
            // An update is not applied while the collector runs from the same installation.
            shouldApply = canApplyUpdate && Updater.IsUpdateReady(settingsDirPath, versionText);
        }

        /// <summary>
        /// Matches processes by name without extension, so any running instance of that name
        /// counts.
        /// </summary>
        private static bool IsPullingCollectRunning() => Process.GetProcessesByName("PullingCollect").Length > 0;

        /// <summary>
        /// Sets the language first, then walks the control tree recursively, so labels inside group
        /// boxes and tab pages are reached too. Only labels, ButtonBase controls, group boxes and
        /// tab pages are translated, keyed by control Name with the current text passed along. Menu
        /// items are not in Controls and are translated separately below; the form title is rebuilt
        /// last.
        /// </summary>
        private void SetTranslations()
        {
            Translations.CurrentLanguage = AppSettings.Language;
            void Translate(Control.ControlCollection controls)
            {
                foreach (Control control in controls)
                {
                    if (control is System.Windows.Forms.Label || control is ButtonBase || control is GroupBox || control is TabPage)
                    {
                        control.Text = Translations.Get(control.Name, control.Text);
                    }
                    Translate(control.Controls);
                }
            }
            Translate(Controls);
            foreach (var item in new[] { projectToolStripMenuItem, deleteBiomechanicsMenuItem, aboutToolStripMenuItem })
            {
                item.Text = Translations.Get(item.Name, item.Text);
            }
            UpdateFormTitle();
        }

        private void FillLanguagesComboBox()
        {
            cbLanguage.Items.Clear();
            cbLanguage.Items.AddRange(Translations.Languages.ToArray<object>());
            // Setting SelectedItem raises cbLanguage_SelectedIndexChanged, which returns at once
            // because the language is unchanged.
            cbLanguage.SelectedItem = AppSettings.Language;
        }

        private void cbLanguage_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A null or non-string item, or the language already active, does nothing, so filling
            // the combo box never retranslates the form.
            if (!(cbLanguage.SelectedItem is string language) || language == AppSettings.Language) { return; }
            AppSettings.Language = language;
            SetTranslations();
        }

        /// <summary>
        /// Appends a tab holding a DrawnBiomechControl that fills it; it comes after the tabs
        /// already in biomechTabControl.
        /// </summary>
        private void InitializeDrawnBiomech()
        {
            var page = new TabPage("Drawn biomechanics") { Name = "drawnBiomechTabPage" };
            page.Controls.Add(new DrawnBiomechControl { Dock = DockStyle.Fill });
            biomechTabControl.TabPages.Add(page);
        }

        /// <summary>
        /// The items keep the order of TreeSpecies, so cbSpecies.SelectedIndex indexes that array
        /// directly in UpdateSpeciesDefaultTextBoxText; reordering or sorting the items would pick
        /// the wrong defaults.
        /// </summary>
        private void InitializeTreeSpecies()
        {
            cbSpecies.Items.Clear();
            cbSpecies.Items.AddRange(TreeSpecies.Select(species => species.name).ToArray());
        }

        private void cbSpecies_SelectedIndexChanged(object sender, EventArgs e)
        {
            // writeTbTrimIfEmpty is true here: a species change may fill an empty box, but a value
            // already in the document or typed in stays.
            UpdateDragFactorTextBoxText(writeTbTrimIfEmpty: true);
            UpdateElasticLimitTextBoxText(writeTbTrimIfEmpty: true);
        }

        /// <summary>
        /// Widens the group box by the scroll bar's width when the panel shows a vertical scroll
        /// bar, so the bar does not cover its right edge; each call widens it again.
        /// </summary>
        private void AdjustMeasurementsGroupBoxForVerticalScrollBar()
        {
            if (pnMeasurements.VerticalScroll.Visible)
            {
                gbMeasurements.Width += SystemInformation.VerticalScrollBarWidth;
            }
        }

        #endregion

        #region Controls

        /// <summary>
        /// False with no document as well as with a document that has no file path.
        /// </summary>
        private bool HasOpenedProjectFile => document?.FilePath != null;

        private void SetFormEnabled(bool enabled)
        {
            gbMeasurements.Enabled = enabled;
            btSave.Enabled = enabled;
        }

        private void ShowInclino2Controls(bool show) => rbInclino2.Visible = show;

        private void ShowElastoControls(bool show)
        {
            foreach (var control in new Control[] { rbElasto1, rbElasto2, lbElasto1Height, tbElasto1Height, lbElasto2Height, tbElasto2Height, lbElasticLimit, tbElasticLimit })
            {
                control.Visible = show;
            }
        }

        private void SetResultLabelVisibility(bool visible)
        {
            lbFmax.Visible = visible;
            lbTippingMoment.Visible = visible;
        }

        private void SetPlotAndAxisTitles(bool isElasto)
        {
            var pane = zedGraph.GraphPane;
            pane.Title.Text = Translations.Get(isElasto ? "plotTitle_Elasto" : "plotTitle_Inclino");
            pane.XAxis.Title.Text = Translations.Get("xAxisTitle");
            pane.YAxis.Title.Text = Translations.Get(isElasto ? "yAxisTitle_Elasto" : "yAxisTitle_Inclino");
        }

        /// <summary>
        /// Axis labels always use a dot and up to three decimals, whatever the UI culture: 1.5
        /// shows as 1.5, 0.12345 as 0.123.
        /// </summary>
        private string GraphAxis_ScaleFormatEvent(GraphPane pane, Axis axis, double val, int index) => val.ToString("0.###", CultureInfo.InvariantCulture);

        private static void SetTextBoxError(TextBox tb, bool error) => tb.BackColor = error ? Color.LightPink : SystemColors.Window;

        /// <summary>
        /// A null height empties the box; any other height is written with two decimals by
        /// NumberFormatter.
        /// </summary>
        private void SetElastoHeight(TextBox tb, double? heightM) => tb.Text = heightM.HasValue ? NumberFormatter.Format(heightM.Value, 2) : string.Empty;

        /// <summary>
        /// Shows the drag factor of the document; without one, and when asked to, the default of the
        /// chosen species goes into an empty box (and so into the document).
        /// </summary>
        private void UpdateDragFactorTextBoxText(bool writeTbTrimIfEmpty) => UpdateSpeciesDefaultTextBoxText("drag_factor", tbDragFactor, writeTbTrimIfEmpty, species => species.dragFactor);

        private void UpdateElasticLimitTextBoxText(bool writeTbTrimIfEmpty) => UpdateSpeciesDefaultTextBoxText("elastic_limit", tbElasticLimit, writeTbTrimIfEmpty, species => species.elasticLimit);

        /// <summary>
        /// When the document has the key, or when called without writeTbTrimIfEmpty, the box just
        /// shows the document value. Otherwise a default is written only if a species is chosen and
        /// the box holds nothing but white space. Example: no drag_factor key, Conifer chosen
        /// (index 1), empty box: TreeSpecies[1].dragFactor 0.25 goes into the box with two
        /// decimals; a box holding "0.3" is left as it is.
        /// </summary>
        private void UpdateSpeciesDefaultTextBoxText(string metaKey, TextBox tb, bool writeTbTrimIfEmpty, Func<(string name, double dragFactor, double elasticLimit), double> defaultOf)
        {
            if (document.ContainsKey(metaKey) || !writeTbTrimIfEmpty)
            {
                assignMetaToTb(metaKey, tb);
            }
            else if (cbSpecies.SelectedIndex >= 0 && tb.Text.Trim().Length == 0)
            {
                tb.Text = NumberFormatter.Format(defaultOf(TreeSpecies[cbSpecies.SelectedIndex]), 2);
            }
        }

        /// <summary>
        /// Skipped while the document fills the fields; otherwise every keystroke stores the name
        /// and refreshes the title.
        /// </summary>
        private void tbName_TextChanged(object sender, EventArgs e)
        {
            if (ignoreTextChanged) { return; }
            document.SetValue("name", tbName.Text);
            UpdateFormTitle();
        }

        /// <summary>
        /// Writes the number of a box into the document key of its Tag; an empty box removes the key.
        /// </summary>
        private void MetaTextBox_TextChanged(object sender, EventArgs e)
        {
            // Each box's Tag must hold its document key as a string; it is used as the key for
            // both SetValue and Remove.
            var tb = (TextBox)sender;
            if (ignoreTextChanged) { return; }

            // Commas become dots and parsing uses the invariant culture, so "2,5" and "2.5" both
            // store 2.5.
            var text = tb.Text.Trim().Replace(',', '.');
            var isNumber = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value);
            // Text that is not a number turns the box pink and returns before the document is
            // touched, so the document keeps its last valid value and nothing is redrawn.
            SetTextBoxError(tb, text.Length > 0 && !isNumber);
            // An emptied box removes the key, so the value counts as not given rather than as
            // zero.
            if (text.Length == 0) { document.Remove((string)tb.Tag); }
            else if (isNumber) { document.SetValue((string)tb.Tag, value); }
            else { return; }

            ShowMeasurement();
        }

        private void SeriesChoice_CheckedChanged(object sender, EventArgs e)
        {
            // Radio buttons raise CheckedChanged both when checked and when unchecked; only the
            // checked one redraws, so one switch draws once. Senders that are not radio buttons
            // always redraw.
            if (!(sender is RadioButton rb) || rb.Checked) { ShowMeasurement(); }
        }

        private void resultsTableLayoutPanel_CellPaint(object sender, TableLayoutCellPaintEventArgs e)
        {
            var r = e.CellBounds;
            // Width and height are reduced by one because DrawRectangle puts the right and bottom
            // edges on X + Width and Y + Height, which would fall outside the cell.
            e.Graphics.DrawRectangle(ResultsTableCellBorderPen, r.X, r.Y, r.Width - 1, r.Height - 1);
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (var aboutForm = new AboutForm())
            {
                aboutForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Removes every BiomechanicsKeys entry, drag factor and elastic limit included, then
        /// refills the fields and redraws; the redraw also disables this menu item through
        /// UpdateEN1991Labels.
        /// </summary>
        private void deleteBiomechanicsMenuItem_Click(object sender, EventArgs e)
        {
            foreach (var key in BiomechanicsKeys)
            {
                document.Remove(key);
            }
            documentToFields(document);
            ShowMeasurement();
        }

        #endregion

        #region Open and save

        /// <summary>
        /// async void: nothing awaits this handler, so an exception from the dialog or from
        /// doOpenAsync is caught here and passed to HandleException. The dialog is disposed before
        /// opening starts.
        /// </summary>
        private async void btOpen_Click(object sender, EventArgs e)
        {
            try
            {
                string filePath;
                using (lastOpenFileDialog = new ClosableFileDialog { Filter = "Pulling-test project|*.json;*.pull|All files|*.*" })
                {
                    if (lastOpenFileDialog.ShowDialog(this) != DialogResult.OK) { return; }
                    filePath = lastOpenFileDialog.FileName;
                }
                await doOpenAsync(filePath);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Opens the project (and locks its file) after the changes of the open one were dealt with.
        /// </summary>
        private async Task doOpenAsync(string filePath, bool activateWindow = false)
        {
            // Only on request is the window restored from minimized and brought to front.
            if (activateWindow)
            {
                if (WindowState == FormWindowState.Minimized) { WindowState = FormWindowState.Normal; }
                Activate();
            }

            // The open project holds its file locked: opening it again only brings it to front.
            if (HasOpenedProjectFile && string.Equals(Path.GetFullPath(filePath), document.FilePath, StringComparison.OrdinalIgnoreCase)) { return; }

            // A cancelled unsaved-changes dialog leaves the current project open and untouched.
            ShowUnsavedChangesDialogIfNecessary(out var dialogCancelled);
            if (dialogCancelled) { return; }

            // The new file is locked before it is read; on the legacy path and on a failed load
            // this lock is released again, and the current document is closed only after the new
            // one has loaded, so a failed open leaves the old project open and locked.
            var lockedFile = new FileLocker(filePath);
            if (isLegacyFile(lockedFile))
            {
                lockedFile.Dispose();
                MessageBox.Show(this, string.Format(Translations.Get("legacyFile_MsgBoxText"), Path.GetFileName(filePath)), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            ProjectFile newDocument;
            try
            {
                // Loading runs on a thread-pool thread; the code after the await resumes on the UI
                // thread, where the fields are filled.
                newDocument = await Task.Run(() => ProjectFile.Load(lockedFile));
            }
            catch
            {
                lockedFile.Dispose();
                throw;
            }

            document.CloseLockedFile();
            document = newDocument;
            documentToFields(document);

            // Which controls show depends on whether any sample has the key: inclino2 shows the
            // second tilt choice, dlen the elongation controls. The first tilt series is chosen
            // when there is inclino1 data or no dlen data at all, so only a project with dlen and
            // without inclino1 opens on elongation 1.
            var data = document.GetData();
            bool Has(string key) => data.Any(sample => sample.GetPropertyValue(key) != null);
            ShowInclino2Controls(Has("inclino2"));
            ShowElastoControls(Has("dlen"));
            ignoreTextChanged = true;
            (Has("inclino1") || !Has("dlen") ? rbInclino1 : rbElasto1).Checked = true;
            ignoreTextChanged = false;

            ShowMeasurement();
            SetFormEnabled(true);
            // Cleared after the fields, the series choice and the plot were set up, so whatever
            // filling and drawing wrote into the document does not count as an unsaved change.
            document.ClearHasChanged();
            UpdateFormTitle();
        }

        /// <summary>
        /// Does nothing without a project file. After saving, the path is queued for upload; the
        /// upload thread skips it if the same file name with the same write time was uploaded
        /// before.
        /// </summary>
        private void btSave_Click(object sender, EventArgs e)
        {
            if (!HasOpenedProjectFile) { return; }
            document.Save();
            UploadTask.Enqueue(document.FilePath);
            UpdateFormTitle();
        }

        /// <summary>
        /// Writes the project as it is now (changes included) into the backup folder; unless forced,
        /// only a changed project.
        /// </summary>
        private void BackupCurrentProject(bool force)
        {
            // The copy is named after the project with the local time added, such as
            // tree_yyyy-MM-dd_HH-mm-ss.pull for tree.pull.
            if (!HasOpenedProjectFile || !(force || document.HasChanged)) { return; }
            Directory.CreateDirectory(ProjectBackupDirPath);
            var name = $"{Path.GetFileNameWithoutExtension(document.FilePath)}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}{Path.GetExtension(document.FilePath)}";
            document.SaveCopyTo(Path.Combine(ProjectBackupDirPath, name));
        }

        #endregion

        #region Data

        /// <summary>
        /// A raw tilt reading: 36 hex digits are an inclinometer frame (V2), else "x;y" in degrees.
        /// </summary>
        private static bool parseRawInclino(string raw, out (float, float) inclino, out bool isV2)
        {
            inclino = default;
            // A null raw fails both forms and returns false. Only text of exactly twice FRAME_SIZE
            // characters, all hex digits, is read as a frame, its digits taken in pairs as bytes;
            // a frame that fails TryParse returns false without trying the "x;y" form.
            isV2 = raw?.Length == MurataInclinoFrame.FRAME_SIZE * 2 && raw.All(Uri.IsHexDigit);
            if (isV2)
            {
                var bytes = Enumerable.Range(0, MurataInclinoFrame.FRAME_SIZE).Select(i => Convert.ToByte(raw.Substring(i * 2, 2), 16)).ToArray();
                if (!MurataInclinoFrame.TryParse(bytes, out var frame)) { return false; }
                inclino = (frame.Deg_X, frame.Deg_Y);
                return true;
            }

            // Otherwise exactly two parts are needed, each a float with a dot as decimal point:
            // "1.25;-0.5" gives (1.25, -0.5), while "1;2;3" or "1,5;2" fail.
            var parts = raw?.Split(';');
            if (parts?.Length != 2
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) { return false; }
            inclino = (x, y);
            return true;
        }

        /// <summary>
        /// Median of three without sorting: for 3, 1, 2 it takes min(3, 1) = 1 and min(max(3, 1),
        /// 2) = 2, and returns max(1, 2) = 2.
        /// </summary>
        private static float GetMedian3(float a, float b, float c) => Math.Max(Math.Min(a, b), Math.Min(Math.Max(a, b), c));

        /// <summary>
        /// Takes the first force off every sample.
        /// </summary>
        private static List<ForceInclino> FilterTaraForce(List<ForceInclino> list) =>
            list.Select(fi => new ForceInclino(fi.ForceKg - list[0].ForceKg, fi.InclinoDeg)).ToList();

        /// <summary>
        /// Keeps the samples whose force is above all earlier ones.
        /// </summary>
        private static List<ForceInclino> FilterMonoF(List<ForceInclino> list) => FilterMonotone(list, fi => fi.ForceKg);

        /// <summary>
        /// Keeps the samples whose tilt is above all earlier ones.
        /// </summary>
        private static List<ForceInclino> FilterMonoI(List<ForceInclino> list) => FilterMonotone(list, fi => fi.InclinoDeg);

        /// <summary>
        /// Keeps a sample only if its key is strictly greater than that of the last kept one, the
        /// first sample always; equal values are dropped. Forces 0, 5, 5, 3, 7 keep 0, 5, 7, and an
        /// empty list stays empty.
        /// </summary>
        private static List<ForceInclino> FilterMonotone(List<ForceInclino> list, Func<ForceInclino, float> key)
        {
            var result = new List<ForceInclino>();
            foreach (var fi in list)
            {
                if (result.Count == 0 || key(fi) > key(result[result.Count - 1])) { result.Add(fi); }
            }
            return result;
        }

        /// <summary>
        /// Shows the chosen series of the document: its list, points, the fitted tipping curve and
        /// the results (tilt), or the list and points (elongation).
        /// </summary>
        private void ShowMeasurement()
        {
            // The curve list is cleared and the result labels hidden first, so a series without
            // data or with a failed fit shows no curve or result left from the previous one.
            var pane = zedGraph.GraphPane;
            pane.CurveList.Clear();
            SetResultLabelVisibility(false);
            var isElasto = rbElasto1.Checked || rbElasto2.Checked;
            SetPlotAndAxisTitles(isElasto);
            double? tippingMomentNm = null;

            if (isElasto)
            {
                var elastoList = jsonToElastoDataList(document, rbElasto1.Checked ? 1 : 2);
                showElastoDataList(elastoList);
                AddPoints(elastoList?.Select(fe => (Util.KgToN(fe.ForceKg), (double)fe.ElastoPerMille)));
            }
            else
            {
                // The radio buttons choose inclino2 or inclino1; the last argument tells the
                // converter whether the document has a tara force. A null list clears the data box
                // and draws an empty curve.
                var fiList = FilterRawDoc(jsonToFiDataList(document, rbInclino2.Checked ? "inclino2" : "inclino1", document.ForceTara.HasValue));
                if (fiList == null) { ClearDataTextBox(); }
                else { showFiDataList(fiList); }
                AddPoints(fiList?.Select(fi => (Util.KgToN(fi.ForceKg), (double)fi.InclinoDeg)));

                // A fit needs at least two samples and starts at the force of the first one. A fit
                // that throws is always logged, but shown only when fitErrorReportProjectPaths.Add
                // returns true for the project path, an unsaved project counting as the empty
                // path; the results then stay hidden and the moment null.
                if (fiList?.Count > 1)
                {
                    try
                    {
                        var fitStartAtForceN = Util.KgToN(fiList[0].ForceKg);
                        var fmaxN = CalcUtil.FitFmax(fiList, fitStartAtForceN);
                        drawFiCurve(fiList, fmaxN, fitStartAtForceN);
                        tippingMomentNm = ShowResults(fmaxN);
                    }
                    catch (Exception ex)
                    {
                        FLog.Warn("Failed to fit the tipping curve!", ex);
                        if (fitErrorReportProjectPaths.Add(document.FilePath ?? string.Empty)) { HandleException(ex); }
                    }
                }
            }

            // Runs on every path, so the wind labels follow the document on the elongation series
            // too, where no tipping moment is passed.
            UpdateEN1991Labels(tippingMomentNm);
            // AxisChange rescales the axes to the new curves before Invalidate repaints.
            zedGraph.AxisChange();
            zedGraph.Invalidate();
        }

        /// <summary>
        /// Forces arrive in N and are plotted in kN. The curve is added even for a null sequence,
        /// and its line is hidden so only the circles show.
        /// </summary>
        private void AddPoints(IEnumerable<(double forceN, double value)> points)
        {
            var list = new PointPairList();
            foreach (var (forceN, value) in points ?? Enumerable.Empty<(double, double)>())
            {
                list.Add(forceN / 1000.0, value);
            }
            zedGraph.GraphPane.AddCurve("Data", list, Color.SteelBlue, SymbolType.Circle).Line.IsVisible = false;
        }

        /// <summary>
        /// Shows Fmax and, with the rope geometry, the tipping moment Fmax * cos(a) * rope height,
        /// a being the angle of the rope to the anchor; returns the moment [Nm] or null.
        /// </summary>
        private double? ShowResults(double fmaxN)
        {
            lbFmax.Text = NumberFormatter.Format(fmaxN / 1000.0, 2) + " kN";
            double? tippingMomentNm = null;
            var ropeHeight = document.GetDouble("rope_height");
            var anchorLevel = document.GetDouble("tree_anchor_level");
            var anchorDistance = document.GetDouble("tree_anchor_distance");
            // A missing value, or an anchor distance that is null, zero or negative, leaves the
            // moment null and shown as "-"; the > 0 test also keeps the division off zero.
            if (ropeHeight.HasValue && anchorLevel.HasValue && anchorDistance > 0)
            {
                // Example: rope height 5 m, anchor level 1 m and anchor distance 4 m give atan(4 /
                // 4) = 45°; with Fmax 10000 N the moment is 10000 × cos 45° × 5 ≈ 35355 Nm, shown
                // as 35.36 kNm.
                var ropeAngle = Math.Atan((ropeHeight.Value - anchorLevel.Value) / anchorDistance.Value);
                tippingMomentNm = fmaxN * Math.Cos(ropeAngle) * ropeHeight.Value;
            }
            lbTippingMoment.Text = tippingMomentNm.HasValue ? NumberFormatter.Format(tippingMomentNm.Value / 1000.0, 2) + " kNm" : "-";
            SetResultLabelVisibility(true);
            return tippingMomentNm;
        }

        /// <summary>
        /// The wind load by EN 1991-1-4 when wind speed, crown area, centre height and drag factor
        /// are given, and the safety factor (tipping moment / wind moment) with a tipping moment.
        /// </summary>
        private void UpdateEN1991Labels(double? tippingMomentNm)
        {
            // The menu item is live only with a project file that holds at least one biomechanics
            // key.
            deleteBiomechanicsMenuItem.Enabled = HasOpenedProjectFile && BiomechanicsKeys.Any(document.ContainsKey);
            // The inputs keep the order wind speed, crown area, centre height, drag factor in
            // which Calculate takes them; any missing one sets all three wind labels to "-".
            var inputs = new[] { "wind_speed", "crown_area", "center_height", "drag_factor" }.Select(document.GetDouble).ToArray();
            var windLoad = inputs.All(v => v.HasValue) ? EN1991WindLoad.Calculate(inputs[0].Value, inputs[1].Value, inputs[2].Value, inputs[3].Value) : null;
            lbWindPressure.Text = windLoad == null ? "-" : NumberFormatter.Format(windLoad.PressurePa, 0) + " Pa";
            lbWindForce.Text = windLoad == null ? "-" : NumberFormatter.Format(windLoad.ForceN / 1000.0, 2) + " kN";
            lbWindMoment.Text = windLoad == null ? "-" : NumberFormatter.Format(windLoad.MomentNm / 1000.0, 2) + " kNm";
            // Needs a positive wind moment and a tipping moment: a tipping moment of 35355 Nm over
            // a wind moment of 14000 Nm gives about 2.53.
            lbSafetyFactor.Text = windLoad?.MomentNm > 0 && tippingMomentNm.HasValue ? NumberFormatter.Format(tippingMomentNm.Value / windLoad.MomentNm, 2) : "-";
        }

        #endregion
    }
}
