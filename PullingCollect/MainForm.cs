/*
 * Serves as the collector's log window and runs its background work. AddLog queues timestamped
 * lines and posts them to the UI thread. On load it starts the IPC receiver, the reader module and
 * the recording, then scans ports every second on a timer. On close it stops these and saves the
 * settings.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;
using Zennorio.Log;
using static PullingView.InterProcessComm;

namespace PullingCollect
{
	/// <summary>
	/// The log window of the collector; it keeps the ports, the reader and the recording running.
	/// </summary>
	internal partial class MainForm : Form
	{
		private static readonly TimeSpan PortUpdateInterval = TimeSpan.FromSeconds(1);

		/// <summary>
		/// Log lines not shown yet: AddLog may run on any thread and before the window exists.
		/// </summary>
		private static readonly ConcurrentQueue<string> pendingLogLines = new();
		private static MainForm instance;

		private readonly PortCollection portCollection = new();
		private System.Threading.Timer portUpdateTimer;
		private int isUpdatingPorts;
		private Receiver collectorIpcReceiver;

		internal MainForm()
		{
			InitializeComponent();
			instance = this;
		}

		/// <summary>
		/// Callable from any thread: the line is queued first and only drained on the UI thread via
		/// BeginInvoke, and only once a window handle exists.
		/// </summary>
		internal static void AddLog(string text, Exception ex = null)
		{
			if (ex == null) { FLog.Info(text); }
			else { FLog.Warn(text, ex); }

			pendingLogLines.Enqueue($"{DateTime.Now:HH:mm:ss.fff} {text}");
			var form = instance;
			if (form != null && form.IsHandleCreated && !form.IsDisposed)
			{
				form.BeginInvoke(new Action(form.ShowPendingLogLines));
			}
		}

		private void ShowPendingLogLines()
		{
			while (pendingLogLines.TryDequeue(out var line))
			{
				tbLog.AppendText(line + Environment.NewLine);
			}
		}

		private void MainForm_Load(object sender, EventArgs e)
		{
			Text = $"PullingCollect v{PullingErrorReport.GetRawVersionString()}";
			// Lines queued before the handle existed get no BeginInvoke, so they are drained here.
			ShowPendingLogLines();

			collectorIpcReceiver = new Receiver(CollectorIpcId);
			collectorIpcReceiver.MessageReceived += CollectorIpcReceiver_MessageReceived;

			ComReaderModule.Start(portCollection);
			CollectorModule.Start();
			// Due time zero runs the first scan at once; later scans come every second on
			// thread-pool threads.
			portUpdateTimer = new System.Threading.Timer(_ => UpdatePorts(), null, TimeSpan.Zero, PortUpdateInterval);
		}

		private void UpdatePorts()
		{
			// A scan that takes longer than the interval is not run twice at once.
			if (Interlocked.Exchange(ref isUpdatingPorts, 1) != 0) { return; }
			try
			{
				portCollection.SearchAndUpdatePorts();
				portCollection.ClosePortsBlockedForTooLong();
			}
			catch (Exception ex)
			{
				AddLog($"Port update failed: {ex.Message}", ex);
			}
			finally
			{
				Interlocked.Exchange(ref isUpdatingPorts, 0);
			}
		}

		private void CollectorIpcReceiver_MessageReceived(string message)
		{
			if (message.StartsWith(DropCollectorComPortCommand + ":", StringComparison.Ordinal))
			{
				// Messages look like "command:portName"; skipping the command's length plus one
				// drops the colon.
				var portName = message.Substring(DropCollectorComPortCommand.Length + 1);
				AddLog($"{portName}: drop requested");
				PortCollection.DropComPortNamesQueue.Enqueue(portName);
			}
			else if (message == GetCurrentCollectorRecordingPathCommand)
			{
				// With no recording running, the reply ends in an empty path after the colon.
				new Sender(ViewerIpcId).Send(GetCurrentCollectorRecordingPathCommand + ":" + CollectorModule.Instance?.RecordingPath);
			}
			else
			{
				FLog.Warn("Unknown IPC command: " + message);
			}
		}

		private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Disposing the timer first means no new port scan is scheduled while the modules
			// stop.
			portUpdateTimer?.Dispose();
			CollectorModule.Stop();
			ComReaderModule.Stop();
			AppSettings.TrySaveSettingsIfChanged();
			// Once cleared, AddLog no longer posts to this closed form.
			instance = null;
		}
	}
}
