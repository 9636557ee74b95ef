using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PullingView;
using Zennorio.Log;
using Zennorio.Utils;

namespace PullingCollect
{
	/// <summary>
	/// Takes the bytes that the port readers queue, picks out the inclinometer frames and logs per
	/// port what was found.
	/// </summary>
	internal static class ComReaderModule
	{
		private static readonly TimeSpan WorkerWakeInterval = TimeSpan.FromSeconds(1);
		private static readonly TimeSpan FoundLogInterval = TimeSpan.FromSeconds(1);

		/// <summary>
		/// Ports whose reader has ended; the worker forgets their unprocessed bytes.
		/// </summary>
		internal static readonly ConcurrentQueue<SerialPortInfo> ClosedSerialPorts = new();

		private static readonly AutoResetEvent dataAvailable = new(false);
		private static readonly Dictionary<string, PortState> portStates = new(StringComparer.OrdinalIgnoreCase);
		private static Thread worker;
		private static volatile bool stopRequested;

		/// <summary>
		/// The bytes of one port that form no frame yet, and what was found since the last log line.
		/// </summary>
		private class PortState
		{
			internal readonly List<byte> Bytes = new();
			internal DateTime UnknownSince = DateTime.MaxValue;
			internal int FramesFound;
			internal MurataInclinoFrame LastFrame;
			internal DateTime LastFoundLogTime = DateTime.MinValue;
		}

		internal static void SetDataAvailableFlag() => dataAvailable.Set();

		internal static void Start(PortCollection ports)
		{
			stopRequested = false;
			worker = new Thread(() => Work(ports)) { IsBackground = true, Name = nameof(ComReaderModule) };
			worker.Start();
		}

		internal static void Stop()
		{
			stopRequested = true;
			dataAvailable.Set();
			worker?.Join();
			worker = null;
		}

		private static void Work(PortCollection ports)
		{
			while (!stopRequested)
			{
				dataAvailable.WaitOne(WorkerWakeInterval);
				try
				{
					while (ClosedSerialPorts.TryDequeue(out var closedPort))
					{
						portStates.Remove(closedPort.PortName);
					}

					foreach (var reader in ports.GetActivePorts())
					{
						if (!portStates.TryGetValue(reader.Info.PortName, out var state))
						{
							state = portStates[reader.Info.PortName] = new PortState();
						}

						reader.Queue.RemoveAllTo(state.Bytes, out var firstAppendTime);
						ProcessBytes(PortCollection.PaddedPortName(reader.KnownPort), state, firstAppendTime);
					}
				}
				catch (Exception ex)
				{
					MainForm.AddLog($"Reading the port data failed: {ex.Message}", ex);
				}
			}
		}

		private static void ProcessBytes(string paddedPortName, PortState state, DateTime firstAppendTime)
		{
			var bytes = state.Bytes;
			var processedCount = 0;
			for (var i = 0; i + MurataInclinoFrame.FRAME_SIZE <= bytes.Count;)
			{
				if (MurataInclinoFrame.TryParse(bytes.GetRange(i, MurataInclinoFrame.FRAME_SIZE), out var frame))
				{
					state.FramesFound++;
					state.LastFrame = frame;
					i += MurataInclinoFrame.FRAME_SIZE;
					processedCount = i;
				}
				else
				{
					i++;
				}
			}

			// Bytes before a frame can no longer become one; the bytes after the last frame may be
			// the start of the next one.
			if (processedCount > 0)
			{
				bytes.RemoveRange(0, processedCount);
				state.UnknownSince = DateTime.MaxValue;
			}
			if (bytes.Count > 0 && state.UnknownSince == DateTime.MaxValue)
			{
				state.UnknownSince = firstAppendTime;
			}

			var now = DateTime.UtcNow;
			if (state.FramesFound > 0 && now - state.LastFoundLogTime >= FoundLogInterval)
			{
				MainForm.AddLog($"{paddedPortName}: {state.FramesFound} Murata inclino frame(s), X: {state.LastFrame.Deg_X:F3}°, Y: {state.LastFrame.Deg_Y:F3}°");
				state.FramesFound = 0;
				state.LastFoundLogTime = now;
			}

			if (bytes.Count > 0 && now - state.UnknownSince >= PortCollection.UnknownDataClearInterval)
			{
				MainForm.AddLog($"{paddedPortName}: {bytes.Count} byte(s) of unknown data dropped");
				bytes.Clear();
				state.UnknownSince = DateTime.MaxValue;
			}
		}

		/// <summary>
		/// Writes the time-stamped bytes of every port, in the background, to one raw log file.
		/// </summary>
		internal static class SerialMultiWriter
		{
			private static readonly BlockingCollection<(string portName, DateTime utcTime, byte[] bytes)> pending = new();
			private static readonly Thread writerThread = new(WriteAll) { IsBackground = true, Name = nameof(SerialMultiWriter) };

			internal static string FilePath { get; } = Path.Combine(AppSettings.SettingsDirPath, "raw", $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");

			static SerialMultiWriter()
			{
				writerThread.Start();
			}

			/// <summary>
			/// Takes a copy of the bytes, so the caller may reuse its buffer at once.
			/// </summary>
			internal static void BeginWrite(string portName, byte[] buffer, int offset, int count, DateTime utcTime)
			{
				if (pending.IsAddingCompleted) { return; }

				var copy = new byte[count];
				Buffer.BlockCopy(buffer, offset, copy, 0, count);
				try
				{
					pending.Add((portName, utcTime, copy));
				}
				catch (InvalidOperationException)
				{
					// The writing failed in the meantime.
				}
			}

			private static void WriteAll()
			{
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
					using (var writer = new StreamWriter(FilePath, append: true))
					{
						foreach (var item in pending.GetConsumingEnumerable())
						{
							writer.WriteLine($"{item.utcTime:o} {item.portName} {BitConverter.ToString(item.bytes)}");
							if (pending.Count == 0) { writer.Flush(); }
						}
					}
				}
				catch (Exception ex)
				{
					// Nothing takes the queue any more: no more bytes are queued.
					pending.CompleteAdding();
					FLog.Error("Failed to write the raw serial data!", ex);
				}
			}
		}
	}
}
