/*
 * Starts the viewer as a single instance. Command-line options are parsed first in the static
 * constructor; Main may then relaunch the process once after a DPI compatibility change, and
 * otherwise either hands a project file to an already running instance or runs the main form while
 * holding a named mutex.
 */
using Zennorio.Utils;
using Zennorio.WinForms.Utils;
using Zennorio.Log;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using static PullingView.InterProcessComm;
using CommandLine;

namespace PullingView
{
    static class Program
    {
        internal static CommandLineOptions CmdLineOptions { get; }

        static Program()
        {
            FLog.AllowCreatingLogFiles = false; // During processing of command-line options

            CommandLineOptions.Parse(out var c, out var errors);
            if (errors != null && errors.Any())
                CommandLineOptions.LogErrors(errors);

            CmdLineOptions = c;
        }

        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                var exePath = Assembly.GetEntryAssembly().Location;
                // When the flag was removed, a fresh process is started with the same arguments
                // plus the no-restart argument, which keeps the new process from doing this again;
                // any failure is only logged and startup continues.
                if (!(CmdLineOptions?.NoRestart ?? false)
                    && WinFormsUtils.TryRemoveAppCompatFlag_ApplicationDpiScaling(exePath))
                {
                    var psi = new ProcessStartInfo(exePath);
                    psi.SetArgumentList(args.Concat(new[] { CommandLineOptions.NoRestartCmdLineArg }).ToArray());
                    Process.Start(psi);
                    return;
                }
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to apply registry DPI fix!", ex);
            }

            using (var mutex = new Mutex(false, "Global\\4zb41688-59d6-419d-8b52-dfd18625a408"))
            {
                // Zero timeout makes this a non-blocking check; if another instance holds the
                // mutex, this one only forwards the project file, if any, and exits.
                if (!mutex.WaitOne(0, false))
                {
                    var filePath = CmdLineOptions?.ProjectFile;
                    if (File.Exists(filePath))
                    {
                        var sender = new Sender(ViewerIpcId);
                        // The running instance has a working folder of its own: the path goes
                        // as a full path.
                        sender.Send(Path.GetFullPath(filePath));
                    }

                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                WinFormsUtils.TryRequestPixelScaling();
                Application.Run(new MainForm());
            }
        }
    }
}
