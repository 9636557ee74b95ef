/*
 * Starts the collector. The static constructor parses the command line while log files are still
 * off. Main then sets up logging and may relaunch the program once. If another instance is already
 * running, Main sends it the ports to drop and exits; otherwise it runs the main form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Zennorio.Log;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;
using static PullingView.InterProcessComm;

namespace PullingCollect
{
	static class Program
	{
		internal static CommandLineOptions CmdLineOptions { get; }

		static Program()
		{
			// No log file is made before the options that control logging are known.
			FLog.AllowCreatingLogFiles = false;

			CommandLineOptions.Parse(out var options, out var errors);
			if (errors != null && errors.Any()) { CommandLineOptions.LogErrors(errors); }

			// The options may stay null, so Main reads them through ?. and a null counts as
			// neither DebugLog nor NoRestart.
			CmdLineOptions = options;
		}

		[STAThread]
		static void Main(string[] args)
		{
			if (CmdLineOptions?.DebugLog == true)
			{
				Directory.CreateDirectory(AppSettings.SettingsDirPath);
				FLog.DebugLogFilePath = Path.Combine(AppSettings.SettingsDirPath, $"PullingCollect_debug_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");
			}

			AppSettings.TryLoadSettings();
			AppSettings.EnableFileLogging();

			try
			{
				var exePath = Assembly.GetEntryAssembly().Location;
				if (!(CmdLineOptions?.NoRestart ?? false) && WinFormsUtils.TryRemoveAppCompatFlag_ApplicationDpiScaling(exePath))
				{
					var psi = new ProcessStartInfo(exePath);
					// The new process gets the same arguments plus the no-restart argument, so it
					// skips this relaunch; this process then exits.
					psi.SetArgumentList(args.Concat(new[] { CommandLineOptions.NoRestartCmdLineArg }).ToArray());
					Process.Start(psi);
					return;
				}
			}
			catch (Exception ex)
			{
				FLog.Error("Failed to apply registry DPI fix!", ex);
			}

			// A running collector keeps the ports: it is told which ones to drop, and this one exits.
			var otherInstances = GetOtherProcessInstances();
			if (otherInstances.Length > 0)
			{
				var sender = new Sender(CollectorIpcId);
				foreach (var portName in PortCollection.PortNamesToDrop)
				{
					// Each message is the command and the port name joined by a colon, one message
					// per port.
					sender.Send(DropCollectorComPortCommand + ":" + portName);
				}
				BringToFront(otherInstances[0]);
				return;
			}

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			WinFormsUtils.TryRequestPixelScaling();
			Application.Run(new MainForm());
		}
	}
}
