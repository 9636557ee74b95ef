/*
 * Handles messages from other processes after the main form has loaded: a prefixed reply completes
 * a pending recording-path request, an existing file path is opened as a project, and anything
 * else is logged.
 */
using PullingCollect;
using Zennorio.Log;
using Zennorio.WinForms.Utils;
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using static PullingCollect.PullingErrorReport;
using static PullingView.InterProcessComm;

namespace PullingView
{
    public partial class MainForm : Form
    {
        #region Fields

        private static readonly object exceptionHandlerLock = new object();

        private static readonly string ProjectBackupDirPath = Path.Combine(AppSettings.SettingsDirPath, "backup");

        #endregion

        #region Helpers

        /// <summary>
        /// Returns null rather than the text when the control is hidden.
        /// </summary>
        internal static string TextIfVisible(Control ctrl) => ctrl.Visible ? ctrl.Text : null;

        #endregion

        #region InterProcessReceiver message received

        private async void InterProcessReceiver_MessageReceived(string message)
        {
            try
            {
                // Messages may arrive before loading ends; they wait here, and the form is
                // rechecked afterwards since it may have closed meanwhile.
                await this.hasMainFormLoadFinished.Task;
                if (Instance == null || !IsHandleCreated || IsDisposed)
                    return;

                // Exchange takes and clears the pending request at once, so only one reply
                // completes it; for command X, "X:D:\rec" yields "D:\rec".
                if (message?.StartsWith(GetCurrentCollectorRecordingPathCommand + ":", StringComparison.Ordinal) ?? false)
                    Interlocked.Exchange(ref collectorRecordingPathCommand, null)?
                        .TrySetResult(message.Substring(GetCurrentCollectorRecordingPathCommand.Length + 1));
                else if (File.Exists(message))
                {
                    ClosableFileDialog.ForceClose(ref lastOpenFileDialog);
                    await this.doOpenAsync(message, true);
                }
                else
                    FLog.Warn("Unknown IPC command: " + message);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        #endregion
    }
}
