/*
 * Runs the viewer's main window and turns stored pulling-test samples into data for the graph and
 * the data box. Loading applies settings, runs the updater, sets up translations, axis formatting
 * and layout, can open a project named on the command line, and starts the upload queue. Closing
 * asks about unsaved changes, then releases the project file, stops the queue and saves settings.
 * The static converters read the project's JSON samples into force–tilt or force–elongation lists,
 * using the project's force unit, multiplier and tare, and smooth them with a three-point median.
 * The drawing and display methods put those lists on the graph and in the data text box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZennorioPaintControlLib;
using ZennorioPaintControlLib.EN1991;
using Zennorio.Updater2;
using Zennorio.Utils;
using RinstrumSerial.ZennorioPullForceUtils;
using static PullingView.InterProcessComm;
using System.Diagnostics;
using ZedGraph;
using System.Drawing;
using ZennorioMeasurementProjectFile;
using Zennorio.WinForms.Utils;
using Newtonsoft.Json.Linq;
using PullingCollect;
using PullingView.ProjectUpload;
using SerialCommunicationLib;
using static PullingView.Util;
using static PullingCollect.PullingErrorReport;
using static PullingCollect.RinstrumUnits;
using Zennorio.Log;
using RinstrumSerial;

namespace PullingView
{
public partial class MainForm : Form
{
    /// <summary>
    /// The open project. The field copy, the title and the unsaved-changes check all read this
    /// instance.
    /// </summary>
    internal ProjectFile document = ProjectFile.CreateNew();

    /// <summary>
    /// The case-insensitive comparer lets the same path, written with different letter case, count
    /// as one entry.
    /// </summary>
    private readonly HashSet<string> fitErrorReportProjectPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Completed in the finally of MainForm_Load, so it finishes even when loading fails or closes
    /// early. TrySetResult keeps a second completion from throwing.
    /// </summary>
    private readonly TaskCompletionSource<object> hasMainFormLoadFinished = new TaskCompletionSource<object>();

    private readonly Pen ResultsTableCellBorderPen = new Pen(Color.FromArgb(160, 160, 160));

    public MainForm()
    {
        Instance = this;

        InitializeComponent();

        RegisterUnhandledExceptionHandlers();

        var ipc = InitializeIPC();
        viewerIpcReceiver = ipc.Item1;
        collectorIpcSender = ipc.Item2;

        FLog.Debug("MainForm ctor.");
    }

    /// <summary>
    /// The version text is read from version.txt beside the executing assembly. If the file is
    /// missing, versionText keeps its previous value. Trimming keeps a trailing newline out of the
    /// window title.
    /// </summary>
    internal void LoadVersionText()
    {
        var versionTextPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "version.txt");
        if (File.Exists(versionTextPath))
        {
            versionText = File.ReadAllText(versionTextPath).Trim();
        }
    }

    /// <summary>
    /// The order matters here. File logging is switched on before the updater runs so that its
    /// failures are logged. An updater failure is only logged and loading goes on. When an update
    /// is to be applied, the form closes and returns, and the finally block still completes
    /// hasMainFormLoadFinished.
    /// </summary>
    private async void MainForm_Load(object sender, EventArgs e)
    {
        try
        {
            if (!ZennorioUtils.TryApplyWin7TlsFix(out var tlsFixException))
            {
                FLog.Error("Failed to apply Win7 TLS fix!", tlsFixException);
            }

            LoadVersionText();

            AppSettings.TryLoadSettings();

            WinFormsUtils.UnhandledException += t =>
            {
                FLog.Error("Unhandled exception! (WinFormsUtils)", t.ex, t.file, t.method, t.line);
                HandleException(t.ex, file: t.file, method: t.method, line: t.line);
            };

            AppSettings.EnableFileLogging();

            try
            {
                // The second argument is true only when IsPullingCollectRunning reports false.
                RunUpdater(AppSettings.SettingsDirPath, !IsPullingCollectRunning(), out var shouldApply);
                if (shouldApply)
                {
                    Close();
                    return;
                }
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to run updater!", ex);
            }

            SetTranslations();
            FillLanguagesComboBox();

            gbRecent.Location = new Point(0, 0);
            ShowInclino2Controls(false);
            ShowElastoControls(false);
            SetResultLabelVisibility(false);
            SetPlotAndAxisTitles(false);

            // All four axes share one label-format handler.
            zedGraph.GraphPane.XAxis.ScaleFormatEvent += GraphAxis_ScaleFormatEvent;
            zedGraph.GraphPane.YAxis.ScaleFormatEvent += GraphAxis_ScaleFormatEvent;
            zedGraph.GraphPane.X2Axis.ScaleFormatEvent += GraphAxis_ScaleFormatEvent;
            zedGraph.GraphPane.Y2Axis.ScaleFormatEvent += GraphAxis_ScaleFormatEvent;

            InitializeDrawnBiomech();
            UpdateEN1991Labels(null);
            biomechTabControl.SelectedTab = en1991BiomechTabPage;
            deleteBiomechanicsMenuItem.Enabled = false;

            InitializeTreeSpecies();

            if (AppSettings.PullingView_MainWindowStatus != null)
            {
                AppSettings.PullingView_MainWindowStatus.ApplyTo(this);
            }

            AdjustMeasurementsGroupBoxForVerticalScrollBar();

            BeginSendUnsentReports();

            // Marks the document unchanged after the controls are set up, so the setup does not
            // count as an edit and does not trigger the save prompt on closing.
            document.ClearHasChanged();

            SetFormEnabled(false);

            // CmdLineOptions may be null. File.Exists returns false for a null path, so with no
            // option given nothing is opened.
            var filePath = Program.CmdLineOptions?.ProjectFile;
            if (File.Exists(filePath))
            {
                // A project that cannot be opened is reported here, so the rest of the loading
                // (the upload queue among it) still runs.
                try
                {
                    await doOpenAsync(filePath);
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }

            btOpen.Focus();

            try
            {
                // The uploaded-names list is loaded before the queue starts. A failure in either
                // is only logged and does not stop the rest of loading.
                UploadedFileNamesList.Load();
                UploadTask.Start();
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to start queue!", ex);
            }

            // Vertical Autosize of `resultsTableLayoutPanel` and `en1991BiomechTabPage`
            {
                // If the panel's client area is shorter than the table, tcResults moves up and
                // grows by the shortfall, so its bottom edge stays put. For example, a 300-pixel
                // table in a 260-pixel client area gives Top −40 and Height +40.
                var resultsTableLayoutPanelPreferredSize = resultsTableLayoutPanel.Size;
                var pnResultsClientSize = pnResults.ClientSize;
                if (pnResultsClientSize.Height < resultsTableLayoutPanelPreferredSize.Height)
                {
                    var heightDiff = resultsTableLayoutPanelPreferredSize.Height - pnResultsClientSize.Height;
                    tcResults.Top -= heightDiff;
                    tcResults.Height += heightDiff;
                }

                // The height the tab page needs is the table's bottom edge plus its bottom margin
                // plus the page's bottom padding. The tab control only ever grows, by exactly the
                // missing height.
                var tableLayoutPanel1PreferredSize = new Size(tableLayoutPanel1.Width, tableLayoutPanel1.Bottom + tableLayoutPanel1.Margin.Bottom + en1991BiomechTabPage.Padding.Bottom);
                var en1991BiomechTabPageClientSize = en1991BiomechTabPage.ClientSize;
                if (en1991BiomechTabPageClientSize.Height < tableLayoutPanel1PreferredSize.Height)
                {
                    var heightDiff = tableLayoutPanel1PreferredSize.Height - en1991BiomechTabPageClientSize.Height;
                    biomechTabControl.Height += heightDiff;
                }
            }

            // Runs on the thread pool without being awaited, so its exceptions escape this try
            // block.
            Task.Run(() => { BluetoothClassicDeviceList.LoadAndSend(); });

            FLog.Debug("MainForm_Load finished.");
        }
        catch (Exception ex)
        {
            HandleException(ex);
        }
        finally
        {
            hasMainFormLoadFinished.TrySetResult(null);
        }
    }

    /// <summary>
    /// Cancel takes the dialog's result. The window position is stored even when closing is
    /// cancelled.
    /// </summary>
    private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        try
        {
            ShowUnsavedChangesDialogIfNecessary(out var dialogCancelled);
            e.Cancel = dialogCancelled;

            AppSettings.PullingView_MainWindowStatus = WindowStatus.From(this);
        }
        catch (Exception ex)
        {
            HandleException(ex);
        }
    }

    /// <summary>
    /// Asks only when a project is open and changed. A null document counts as unchanged. Yes saves
    /// through the Save button handler and No backs up with force; both let the form close. Cancel,
    /// or dismissing the box, returns dialogCancelled = true and keeps the form open.
    /// </summary>
    private void ShowUnsavedChangesDialogIfNecessary(out bool dialogCancelled)
    {
        if (!(HasOpenedProjectFile && document?.HasChanged == true))
        {
            dialogCancelled = false;
            return;
        }

        var answ = MessageBox.Show(this, string.Format(Translations.Get("saveProjectChanges_MsgBoxText"), Path.GetFileNameWithoutExtension(document.FilePath)), Translations.Get("saveProjectChanges_MsgBoxTitle"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
        if (answ == DialogResult.Yes)
        {
            btSave_Click(btSave, EventArgs.Empty);
            dialogCancelled = false;
            return;
        }

        if (answ == DialogResult.No)
        {
            BackupCurrentProject(force: true);
            dialogCancelled = false;
            return;
        }

        dialogCancelled = true;
    }

    /// <summary>
    /// Each step has its own try, so one failure does not skip the others. The file and queue
    /// failures are only logged, while a settings failure goes to HandleException.
    /// </summary>
    private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
    {
        try
        {
            document?.CloseLockedFile();
        }
        catch (Exception ex)
        {
            FLog.Error("Failed to close project file!", ex);
        }

        try
        {
            UploadTask.Abort();
        }
        catch (Exception ex)
        {
            FLog.Error("Failed to stop queue!", ex);
        }

        try
        {
            AppSettings.TrySaveSettingsIfChanged();
        }
        catch (Exception ex)
        {
            HandleException(ex);
        }
    }

    /// <summary>
    /// The caller must pass idx from 1 to Count−2, because both neighbours are read. The item is
    /// replaced by the median of itself and its neighbours only when its f value is more than limit
    /// away from the median's. For example, with values 10, 50, 12 and a limit of 5, the median is
    /// 12; since 38 &gt; 5, the item holding 12 is returned.
    /// </summary>
    public static T GetMedianFilteredItem<T>(List<T> L, Func<T, float> f, int idx, float limit)
    {
        // Returns whichever of the three lies between the other two. If no comparison holds, as
        // with NaN values, it falls back to the middle item p.
        T GetMedian(T a, T p, T c)
        {
            // decreased or increased
            if (f(a) <= f(p) && f(p) <= f(c) || f(a) >= f(p) && f(p) >= f(c))
            {
                return p;
            }

            if (f(p) <= f(a) && f(a) <= f(c) || f(p) >= f(a) && f(a) >= f(c))
            {
                return a;
            }

            if (f(a) <= f(c) && f(c) <= f(p) || f(a) >= f(c) && f(c) >= f(p))
            {
                return c;
            }

            return p;
        }

        var median = GetMedian(L[idx - 1], L[idx], L[idx + 1]);

        if (Math.Abs(f(L[idx]) - f(median)) > limit) // max kln ero a szomszedokhoz kepest
        {
            return median;
        }

        return L[idx];
    }

    /// <summary>
    /// Returns null for fewer than three items. The median step drops the first and last items, so
    /// 5 inputs give 3 outputs. Tare, monotone-force and monotone-tilt filters then run in that
    /// order, each when its checkbox is ticked or useAllFilters is true.
    /// </summary>
    private List<ForceInclino> FilterRawDoc(List<ForceInclino> unfilteredList, bool useAllFilters = false)
    {
        if (unfilteredList.Count < 3)
        {
            return null;
        }

        // A limit of 1000 means only spikes larger than 1000 units from the local median are
        // replaced.
        var medianFilteredList = Enumerable.Range(1, unfilteredList.Count - 2).Select(idx => GetMedianFilteredItem(unfilteredList, e => e.ForceKg, idx, 1000)).ToList();

        if (useAllFilters || ckFilterTareForce.Checked)
        {
            medianFilteredList = FilterTaraForce(medianFilteredList);
        }

        if (useAllFilters || ckFilterMonoF.Checked)
        {
            medianFilteredList = FilterMonoF(medianFilteredList);
        }

        if (useAllFilters || ckFilterMonoI.Checked)
        {
            medianFilteredList = FilterMonoI(medianFilteredList);
        }

        return medianFilteredList;
    }

    /// <summary>
    /// Only samples with a force.val are used. When force.raw exists, it is parsed with the unit
    /// and the multiplier, which is detected only for kN. NaN results are skipped, and the tare is
    /// subtracted only when useManualForceTara is true. Without a raw value, the stored val is used
    /// as it is. Raw tilt readings take priority over stored tilt values.
    /// </summary>
    private static List<ForceInclino> jsonToFiDataList(ProjectFile doc, string inclino_key, bool useManualForceTara)
    {
        var inclino_list = new List<ForceInclino>();
        var jArray_obj = doc.GetData();
        var signFixedArray = ProjectFile.OldRinstrumForce_SignFix(jArray_obj);
        var unit = doc.RinstrumForceUnit;
        var FMUL = unit == RinstrumUnits.Units.kN ? ProjectFile.DetectFMUL(jArray_obj, doc.ForceTara.GetValueOrDefault()) : 1;
        var forceTara = doc.ForceTara.GetValueOrDefault();

        var inclinoRawDataList = new List<(float force, float inclinoX, float inclinoY)>();
        var inclinoNormalDataList = new List<ForceInclino>();

        // NaN marks that no base tilt has been seen yet. The first stored value becomes the base,
        // so that list starts at 0.
        var accBaseInclinoDeg = float.NaN;
        var inclinoRawCntlIsV2 = false;
        foreach (var j in signFixedArray)
        {
            if (j?.GetPropertyValue("force")?.GetPropertyValue("val") is JToken forceVal)
            {
                float forceN;

                if (j?.GetPropertyValue("force")?.GetPropertyValue("raw") is JToken forceRaw)
                {
                    forceN = parseRawForceValue(unit, forceRaw.ToString(), FMUL);

                    if (float.IsNaN(forceN))
                    {
                        continue;
                    }

                    if (useManualForceTara)
                    {
                        forceN -= forceTara; // A nyers erteket tarazik (pl. heves erovaltozasra).
                    }
                }
                else
                {
                    forceN = (float)forceVal;
                }

                if (j?.GetPropertyValue(inclino_key)?.GetPropertyValue("raw") is JToken inclinoKeyRawVal)
                {
                    if (parseRawInclino(inclinoKeyRawVal.Value<string>(), out var inclino, out var isV2))
                    {
                        inclinoRawDataList.Add((forceN, inclino.Item1, inclino.Item2));
                        // A single V2 reading is enough to switch the whole series to the
                        // averaging path below.
                        inclinoRawCntlIsV2 |= isV2;
                    }
                }
                else if (j?.GetPropertyValue(inclino_key)?.GetPropertyValue("val") is JToken inclinoKeyVal)
                {
                    var inclinoDeg = (float)inclinoKeyVal;

                    if (float.IsNaN(accBaseInclinoDeg))
                    {
                        accBaseInclinoDeg = inclinoDeg;
                    }

                    var accInclinoDeg = inclinoDeg - accBaseInclinoDeg;

                    inclinoNormalDataList.Add(new ForceInclino(forceN, accInclinoDeg));
                }
            }
        }

        // The stored-value list is returned only when no raw tilt parsed at all. When both kinds
        // are present, the raw series wins and the stored values are discarded.
        if (inclinoRawDataList.Count == 0 && inclinoNormalDataList.Count > 0)
        {
            return inclinoNormalDataList;
        }

        // Fewer than three raw readings give an empty list rather than null, because the median
        // needs neighbours.
        if (inclinoRawDataList.Count < 3)
        {
            return inclino_list;
        }

        var inclinoX = inclinoRawDataList.Select(t => t.inclinoX).ToArray(); // Deg
        var inclinoY = inclinoRawDataList.Select(t => t.inclinoY).ToArray(); // Deg
        var F = inclinoRawDataList.Select(t => t.force).ToArray(); // N

        var inclinoXMedianFiltered = Enumerable.Range(1, inclinoX.Length - 2).Select(i => GetMedian3(inclinoX[i - 1], inclinoX[i], inclinoX[i + 1])).ToArray();
        var inclinoYMedianFiltered = Enumerable.Range(1, inclinoY.Length - 2).Select(i => GetMedian3(inclinoY[i - 1], inclinoY[i], inclinoY[i + 1])).ToArray();

        float[] inclinoXNormal, inclinoYNormal, FNow;

        // Takes a 20-sample moving average when there are more than 200 samples or any V2 reading,
        // and both median series are longer than 20. For 100 raw readings there are 98 medians and
        // 78 averages, since Length−20 windows are taken. Skip(21).Take(100−22) then yields 78
        // forces, matching the averages.
        if ((signFixedArray.Count() > 200 || inclinoRawCntlIsV2) && inclinoXMedianFiltered.Length > 20 && inclinoYMedianFiltered.Length > 20)
        {
            var inclinoXAveraged = Enumerable.Range(0, inclinoXMedianFiltered.Length - 20).Select(i => inclinoXMedianFiltered.Skip(i).Take(20).Average()).ToArray();
            var inclinoYAveraged = Enumerable.Range(0, inclinoYMedianFiltered.Length - 20).Select(i => inclinoYMedianFiltered.Skip(i).Take(20).Average()).ToArray();

            // Subtracting the first value makes each tilt relative to the start of the test.
            inclinoXNormal = inclinoXAveraged.Select(inclinox => inclinox - inclinoXAveraged[0]).ToArray(); // Deg
            inclinoYNormal = inclinoYAveraged.Select(inclinoy => inclinoy - inclinoYAveraged[0]).ToArray(); // Deg
            FNow = F.Skip(21).Take(F.Length - 20 - 2).ToArray(); // N - arra kell vissza
        }
        else
        {
            // Without averaging there are n−2 medians. Skip(1).Take(n−2) pairs each median with
            // the force at the centre of its triple.
            inclinoXNormal = inclinoXMedianFiltered.Select(inclinox => inclinox - inclinoXMedianFiltered[0]).ToArray(); // Deg
            inclinoYNormal = inclinoYMedianFiltered.Select(inclinoy => inclinoy - inclinoYMedianFiltered[0]).ToArray(); // Deg
            FNow = F.Skip(1).Take(F.Length - 2).ToArray(); // N - arra kell vissza
        }

        // Pairing stops at the shortest series, so no index runs past any array.
        var normalMinLength = new[] { inclinoXNormal.Length, inclinoYNormal.Length, FNow.Length }.Min();

        foreach (var i in Enumerable.Range(0, normalMinLength))
        {
            // The tilts are combined as the length of the (x, y) vector; e.g. x = 0.3 and y = 0.4
            // give 0.5.
            var inclinoCompositeDeg = Math.Sqrt(Math.Pow(inclinoXNormal[i], 2) + Math.Pow(inclinoYNormal[i], 2)); // Deg

            inclino_list.Add(new ForceInclino(FNow[i], (float)inclinoCompositeDeg));
        }

        return inclino_list;
    }

    /// <summary>
    /// idx picks dlen.val1 or dlen.val2; any other value returns null. A sample needs both
    /// force.val and a non-null elongation value. Unlike the tilt converter, the tare is always
    /// subtracted from raw force. Negative or NaN forces are skipped.
    /// </summary>
    internal static List<ForceElasto> jsonToElastoDataList(ProjectFile doc, int idx)
    {
        if (idx != 1 && idx != 2)
        {
            return null;
        }

        var jArray_obj = doc.GetData();
        var signFixedArray = ProjectFile.OldRinstrumForce_SignFix(jArray_obj);
        var unit = doc.RinstrumForceUnit;
        var FMUL = unit == RinstrumUnits.Units.kN ? ProjectFile.DetectFMUL(jArray_obj, doc.ForceTara.GetValueOrDefault()) : 1;
        var forceTara = doc.ForceTara.GetValueOrDefault();
        var forceElastoList = new List<ForceElasto>();

        foreach (var j in signFixedArray)
        {
            if (j?.GetPropertyValue("force")?.GetPropertyValue("val") is JToken forceVal)
            {
                if (j?.GetPropertyValue("dlen")?.GetPropertyValue("val" + idx) is JToken dlenVal)
                {
                    if (dlenVal.Type == JTokenType.Null)
                    {
                        continue;
                    }

                    float forceKg;
                    if (j?.GetPropertyValue("force")?.GetPropertyValue("raw") is JToken forceRaw)
                    {
                        forceKg = parseRawForceValue(unit, forceRaw.ToString(), FMUL) - forceTara;
                    }
                    else
                    {
                        forceKg = (float)forceVal;
                    }

                    if (forceKg < 0 || float.IsNaN(forceKg))
                    {
                        continue;
                    }

                    forceElastoList.Add(new ForceElasto(forceKg, (float)dlenVal));
                }
            }
        }

        // Three or fewer points return null. The median step then drops the first and last points,
        // so 5 points give 3.
        if (forceElastoList.Count <= 3)
        {
            return null;
        }

        forceElastoList = Enumerable.Range(1, forceElastoList.Count - 2).Select(y => GetMedianFilteredItem(forceElastoList, e => e.ForceKg, y, 1000)).ToList();

        return forceElastoList;
    }

    /// <summary>
    /// Plots 101 evenly spaced points from fitStartAtForceN to the force of the list's last item,
    /// which need not be the largest. X is the force divided by 1000. For example, 2000 N to 12000
    /// N gives steps of 100 N and x from 2 to 12.
    /// </summary>
    public void drawFiCurve(List<ForceInclino> filtered_fi, double fmax_N, double fitStartAtForceN)
    {
        if (filtered_fi == null || filtered_fi.Count == 0)
        {
            return;
        }

        var fi_begin = fitStartAtForceN;
        var fi_end = Util.KgToN(filtered_fi.Last().ForceKg);

        var myPoints = new PointPairList();
        for (var i = 0; i <= 100; i++)
        {
            var f_N = fi_begin + (fi_end - fi_begin) / 100 * i;
            myPoints.Add(f_N / 1000.0, CalcUtil.CalcPhi(f_N, fmax_N, fitStartAtForceN));
        }

        var curve = zedGraph.GraphPane.AddCurve("Function", myPoints, Color.Crimson);
        curve.Line.Width = 2.0f;
        curve.Line.IsVisible = true;
        curve.Symbol.IsVisible = false;
        zedGraph.Invalidate();
        zedGraph.Update();
    }

    /// <summary>
    /// The alternate key is read only when the primary key is absent. The error mark is always
    /// cleared. A missing value empties the box. Otherwise the value is formatted to two decimals
    /// and written only when it differs from the current text.
    /// </summary>
    public void assignMetaToTb(string metaKey, TextBox tb, string altMetaKey = null)
    {
        double? metaValue = null;
        if (document.ContainsKey(metaKey))
        {
            metaValue = document.GetDouble(metaKey);
        }
        else if (!string.IsNullOrEmpty(altMetaKey) && document.ContainsKey(altMetaKey))
        {
            metaValue = document.GetDouble(altMetaKey);
        }

        SetTextBoxError(tb, false);
        if (!metaValue.HasValue)
        {
            tb.Text = string.Empty;
        }
        else
        {
            var textBoxValue = NumberFormatter.Format((float)metaValue.Value, 2);
            if (tb.Text != textBoxValue)
            {
                tb.Text = textBoxValue;
            }
        }
    }

    /// <summary>
    /// A file counts as legacy when its first two bytes are 0 then 1. A file shorter than two bytes
    /// makes ReadBytes return a shorter array, and the indexing exception, like any other, gives
    /// false.
    /// </summary>
    private bool isLegacyFile(FileLocker lockedFile)
    {
        try
        {
            byte[] first2Bytes;
            using (var stream = lockedFile.SimulateOpen(true, SeekOrigin.Begin))
            using (var reader = new BinaryReader(stream))
            {
                first2Bytes = reader.ReadBytes(2);
            }

            return first2Bytes[0] == 0 && first2Bytes[1] == 1;
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// ignoreTextChanged is raised around these writes and lowered at the end. The name box is
    /// cleared when the key is absent, so a previous project's name does not remain.
    /// </summary>
    internal void documentToFields(ProjectFile document)
    {
        ignoreTextChanged = true;

        if (document.ContainsKey("name"))
        {
            tbName.Text = document.GetString("name");
        }
        else
        {
            tbName.Clear();
        }

        assignMetaToTb("rope_height", tbRopeHeight);
        assignMetaToTb("tree_anchor_level", tbAnchorTreeLevel);
        assignMetaToTb("tree_anchor_distance", tbAnchorTreeDistance);

        UpdateDragFactorTextBoxText(writeTbTrimIfEmpty: false);

        assignMetaToTb("wind_speed", tbWind);
        assignMetaToTb("crown_area", tbCrownArea);
        assignMetaToTb("center_height", tbCrownCenterHeight);

        UpdateElasticLimitTextBoxText(writeTbTrimIfEmpty: false);

        SetElastoHeight(tbElasto1Height, document.Elasto1HeightM);
        SetElastoHeight(tbElasto2Height, document.Elasto2HeightM);

        ignoreTextChanged = false;
    }

    /// <summary>
    /// Each line is put in front of the text built so far, so the last list item appears at the
    /// top. Force is shown in N with no decimals, tilt with three.
    /// </summary>
    public void showFiDataList(List<ForceInclino> fiDataList)
    {
        var dataText = "";
        foreach (var fi in fiDataList)
        {
            var incline = NumberFormatter.Format(fi.InclinoDeg, 3);
            var force = NumberFormatter.Format(Util.KgToN(fi.ForceKg), 0);
            dataText = string.Format("{0,8}N {1,12}°\r\n", force, incline) + dataText;
        }

        tbData.Text = dataText;
    }

    public void showElastoDataList(List<ForceElasto> elastoDataList)
    {
        if (elastoDataList == null || elastoDataList.Count == 0)
        {
            ClearDataTextBox();
            return;
        }

        var dataText = "";
        // Sorts the caller's list in place by ascending force. Because lines are prepended, the
        // box shows the largest force first.
        elastoDataList.Sort((x, y) => Math.Sign(x.ForceKg - y.ForceKg));
        foreach (var e in elastoDataList)
        {
            var elasto = NumberFormatter.Format(e.ElastoPerMille, 3);
            var force = NumberFormatter.Format(Util.KgToN(e.ForceKg), 0);
            dataText = string.Format("{0,8}N {1,12}\r\n", force, elasto) + dataText;
        }

        tbData.Text = dataText;
    }

    private void ClearDataTextBox()
    {
        tbData.Text = "";
    }

    /// <summary>
    /// Builds the title as the translated name, then " v" and the version if one was read, then " -
    /// " and the project's file name without extension when a project is open.
    /// </summary>
    public void UpdateFormTitle()
    {
        Text = Translations.Get("MainForm", "Zennorio Pulling-test Viewer");
        if (!string.IsNullOrEmpty(versionText))
        {
            Text += " v" + versionText;
        }

        if (HasOpenedProjectFile)
        {
            Text += " - " + Path.GetFileNameWithoutExtension(document.FilePath);
        }
    }
}
}
