// Stand-in for the maker's WinForms helper library (Zennorio.WinForms.Utils): not served, so a
// small replacement with the members that the programs call.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Zennorio.WinForms.Utils
{
    public static class WinFormsUtils
    {
        private const string AppCompatLayersKeyPath = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
        private static readonly string[] DpiLayerFlags = { "HIGHDPIAWARE", "DPIUNAWARE", "GDIDPISCALING" };

        /// <summary>
        /// Raised for task exceptions that nobody observed: (exception, file, method, line).
        /// </summary>
        public static event Action<(Exception ex, string file, string method, int line)> UnhandledException;

        static WinFormsUtils()
        {
            TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                e.SetObserved();
                UnhandledException?.Invoke((e.Exception, null, null, 0));
            };
        }

        /// <summary>
        /// Removes the DPI compatibility layer flags of the exe from the registry; true when a flag
        /// was removed (the process must restart for it to take effect).
        /// </summary>
        public static bool TryRemoveAppCompatFlag_ApplicationDpiScaling(string exePath)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(AppCompatLayersKeyPath, writable: true))
            {
                if (!(key?.GetValue(exePath) is string layers)) { return false; }

                var flags = layers.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (flags.RemoveAll(flag => DpiLayerFlags.Contains(flag, StringComparer.OrdinalIgnoreCase)) == 0) { return false; }

                // "~" alone marks the value as set by the user and carries no layer.
                if (flags.All(flag => flag == "~")) { key.DeleteValue(exePath); }
                else { key.SetValue(exePath, string.Join(" ", flags)); }
                return true;
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Asks the system not to scale the windows' bitmaps; false where the system refuses it.
        /// </summary>
        public static bool TryRequestPixelScaling()
        {
            try
            {
                return SetProcessDPIAware();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The bounds and state of a window, to restore it at the next start.
    /// </summary>
    public class WindowStatus
    {
        public Rectangle Bounds { get; set; }

        public FormWindowState State { get; set; }

        public static WindowStatus From(Form form) => new WindowStatus
        {
            Bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds,
            State = form.WindowState == FormWindowState.Minimized ? FormWindowState.Normal : form.WindowState,
        };

        public void ApplyTo(Form form)
        {
            form.StartPosition = FormStartPosition.Manual;
            form.Bounds = Bounds;
            form.WindowState = State;
        }
    }

    /// <summary>
    /// An open-file dialog that another part of the program can close while it is shown.
    /// </summary>
    public class ClosableFileDialog : IDisposable
    {
        private readonly OpenFileDialog dialog = new OpenFileDialog();
        private List<Form> formsBeforeShow;

        public string Filter { get => dialog.Filter; set => dialog.Filter = value; }

        public string FileName => dialog.FileName;

        public DialogResult ShowDialog(IWin32Window owner)
        {
            formsBeforeShow = Application.OpenForms.Cast<Form>().ToList();
            return dialog.ShowDialog(owner);
        }

        /// <summary>
        /// Closes the shown dialog (as cancelled) and forgets it.
        /// </summary>
        public static void ForceClose(ref ClosableFileDialog fileDialog)
        {
            var shown = fileDialog;
            fileDialog = null;
            if (shown?.formsBeforeShow == null) { return; }

            foreach (var form in Application.OpenForms.Cast<Form>().Except(shown.formsBeforeShow).ToList())
            {
                form.DialogResult = DialogResult.Cancel;
                form.Close();
            }
        }

        public void Dispose() => dialog.Dispose();
    }
}
