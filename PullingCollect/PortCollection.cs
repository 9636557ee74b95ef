/*
 * Runs one reader thread for each open COM port and keeps the set of open ports in step with the
 * ports the system reports. SearchAndUpdatePorts finds and filters the ports, opens the new ones
 * and closes the ones that went away. Each SerialPortReader thread timestamps the bytes it reads
 * and passes them to the raw log writer, the database collector and its own LockFreeByteQueue,
 * then wakes ComReaderModule. KnownSerialPort lasts across reopenings and keeps its times through
 * interlocked calls, since reader threads, update passes and the timeout check all touch it. When
 * a reader thread ends, OnReaderClosed removes it from openPorts and queues the port so its partly
 * read bytes are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Nito.Collections;
using Zennorio.Utils;
using System.IO.Ports;
using System.Diagnostics;
using Zennorio.Log;

namespace PullingCollect
{
	/// <summary>
	/// Handles the Serial Port reading of the Pulling test computer.
	/// </summary>
	class PortCollection
	{
		/// <summary>
		/// Each SearchAndUpdatePorts call drains this queue and hides those names for that pass
		/// only, so an open port with such a name is closed. A later pass sees the port again and
		/// may reopen it once ReopenDelay has passed.
		/// </summary>
		internal static readonly ConcurrentQueue<string> DropComPortNamesQueue = new();
		/// <summary>
		/// Pads names to five characters so log columns line up: "COM3" becomes "COM3 ", "COM12"
		/// stays as it is, and null becomes five spaces.
		/// </summary>
		private static string PaddedPortName(string portName) => (portName ?? string.Empty).PadRight(5);
		private static string PaddedPortName(SerialPort serialPort) => PaddedPortName(serialPort?.PortName);
		private static string PaddedPortName(in SerialPortInfo serialPort) => PaddedPortName(serialPort.PortName);

		internal static string PaddedPortName(KnownSerialPort knownPort) => PaddedPortName(knownPort?.Info.PortName);

		private const ThreadPriority SerialPortThreadPriority = ThreadPriority.AboveNormal;
		/// <summary>
		/// Keyed by port info and only ever added to here, so open/close times and the last data
		/// time outlive each reader.
		/// </summary>
		private readonly ConcurrentDictionary<SerialPortInfo, KnownSerialPort> knownPorts = new();
		/// <summary>
		/// Except in SearchAndUpdatePorts compares these keys with freshly found infos, so the key
		/// type's equality decides which ports count as unchanged.
		/// </summary>
		private readonly ConcurrentDictionary<SerialPortInfo, SerialPortReader> openPorts = new();

		/// <summary>
		/// Used both inside the reader thread and by ClosePortsBlockedForTooLong, which catches
		/// threads stuck inside Read.
		/// </summary>
		private static readonly TimeSpan NoDataTimeout = TimeSpan.FromSeconds(15);
		private static readonly TimeSpan ReopenDelay = TimeSpan.FromSeconds(10);
		internal static readonly TimeSpan UnknownDataClearInterval = TimeSpan.FromSeconds(10);

		/// <summary>
		/// Two threads may each build an instance; TryAdd lets one win and the loser returns the
		/// stored one, so all callers share a single KnownSerialPort per port.
		/// </summary>
		private KnownSerialPort AddOrGetKnownSerialPort(in SerialPortInfo portInfo)
		{
			if (knownPorts.TryGetValue(portInfo, out var knownPort)) { return knownPort; }

			knownPort = new(in portInfo);

			if (knownPorts.TryAdd(portInfo, knownPort)) { return knownPort; }

			return knownPorts[portInfo];
		}

		private void Open(SerialPortInfo info, BluetoothSerialPortInfo bluetoothInfo)
		{
			var knownPort = AddOrGetKnownSerialPort(in info);
			SerialPort serialPort = null;
			try
			{
				if (openPorts.ContainsKey(info)) { return; }
				// Refuses to reopen until more than ReopenDelay has passed since the last open,
				// close or failed open.
				if (!knownPort.CanReopen) { return; }

				serialPort = knownPort.CreateSerialPort();
				MainForm.AddLog($"{PaddedPortName(serialPort)}: opening");
				serialPort.Open();

				// Stamps the open time before the reader thread starts, so the silence checks
				// count from the open.
				knownPort.HandleSuccessfulPortOpen(serialPort);
				knownPort.LatestBluetoothSerialPortInfo = bluetoothInfo;

				var serialPortReader = SerialPortReader.StartNew(this, knownPort, serialPort);
				// If a reader for this key is already stored, the new one is closed and the stored
				// one stays.
				if (!openPorts.TryAdd(info, serialPortReader))
				{
					serialPortReader.Close();
				}
			}
			catch (Exception ex)
			{
				// A failed open also stamps the time, so CanReopen holds off retries for
				// ReopenDelay.
				knownPort.SetLastOpenOrCloseTime();
				MainForm.AddLog($"{PaddedPortName(in info)}: open failed: {ex.Message}", ex);
				try
				{
					serialPort?.Dispose();
				}
				catch (Exception ex2)
				{
					FLog.Warn($"SerialPort cleanup failed!", ex2);
				}
			}
		}

		private void Close(SerialPortInfo info)
		{
			try
			{
				// Removing first means only one caller closes a given reader; the reader thread
				// then runs OnReaderClosed by itself.
				if (!openPorts.TryRemove(info, out var reader)) { return; }
				reader.Close();
			}
			catch (Exception ex)
			{
				MainForm.AddLog($"{PaddedPortName(in info)}: close failed: {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Called at the end of every reader thread, whether the close came from this class or from
		/// the port.
		/// </summary>
		private void OnReaderClosed(SerialPortReader reader)
		{
			// Handles the case when the SerialPort was closed "by itself", not caused by our code
			try
			{
				var info = reader.Info;
				var knownPort = AddOrGetKnownSerialPort(in info);
				knownPort.SetLastOpenOrCloseTime();
				// MaxValue makes now minus this time negative, so ClosePortsBlockedForTooLong
				// skips the port until a new reader sets a real time.
				knownPort.LastDataReceivedTime = KnownSerialPort.InvalidLastDataReceivedTime;
				openPorts.TryRemove(knownPort.Info, out _);
				// ComReaderModule drains this queue on its next wake and forgets the bytes it held
				// for the port.
				ComReaderModule.ClosedSerialPorts.Enqueue(knownPort.Info);
			}
			catch (Exception ex)
			{
				FLog.Error($"Failed to clean up after serial port close!", ex);
			}
		}

		/// <summary>
		/// Read once at type load; missing options or a missing list give an empty array.
		/// </summary>
		private static string[] PortNamesToSkip { get; } = Program.CmdLineOptions?.PortsToSkip?.ToArray() ?? Array.Empty<string>();
		internal static string[] PortNamesToDrop { get; } = Program.CmdLineOptions?.PortsToDrop?.ToArray() ?? Array.Empty<string>();

		/// <summary>
		/// Checks if the <see cref="SerialPort"/>, defined by its <paramref name="portName"/> is to be skipped.
		/// </summary>
		private static bool SkipPortName(string portName) =>
			PortNamesToSkip.Any(name =>
				string.Equals(name, portName, StringComparison.OrdinalIgnoreCase));


		static PortCollection()
		{
			PortNamesToSkip.ToList().ForEach((skippedPortName) => 
				MainForm.AddLog($"{PaddedPortName(skippedPortName)}: will not be opened"));
		}

		#region Port Updating

		/// <summary>
		/// Finds the available serial ports, opens the newly found ones and closes the ones no longer available.
		/// </summary>
		internal void SearchAndUpdatePorts()
		{
			// Keeps only names starting with COM, drops ports whose IsBluetoothOutgoing is false
			// and drops the skipped names.
			var availablePorts = FindSerialPorts(out var bluetoothPorts)
				.Where(info => info.PortName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && info.IsBluetoothOutgoing != false && !SkipPortName(info.PortName))
				.ToArray();

			if (!DropComPortNamesQueue.IsEmpty)
			{
				while (DropComPortNamesQueue.TryDequeue(out var portName))
				{
					availablePorts = availablePorts
						.Where(info =>
							!string.Equals(info.PortName, portName, StringComparison.OrdinalIgnoreCase))
						.ToArray();
				}
			}

			// ConcurrentDictionary.Keys is a snapshot, so readers closing during this pass do not
			// change the sets below.
			var currentlyOpenPorts = this.openPorts.Keys;

			// For example, with COM3 and COM4 open and COM4 and COM5 found, COM3 is closed and
			// COM5 is opened.
			var portsClosed = currentlyOpenPorts.Except(availablePorts).ToList();
			var portsOpened = availablePorts.Except(currentlyOpenPorts).ToList();

			// Bluetooth details are matched by port name and are null when none match or the
			// Bluetooth lookup failed.
			portsOpened.ForEach(info => Open(info, bluetoothPorts?.FirstOrDefault(btinfo => string.Equals(btinfo.PortName, info.PortName, StringComparison.OrdinalIgnoreCase))));
			portsClosed.ForEach(Close);
		}

		/// <summary>
		/// Finds serial ports, filtering exceptions to simply make us not find anything.
		/// </summary>
		private static SerialPortInfo[] FindSerialPorts(out /* nullable */ BluetoothSerialPortInfo[] bluetoothSerialPorts)
		{
			SerialPortInfo[] ports = null;
			bluetoothSerialPorts = null;
			try
			{
				// NOTE: This might throw an exception...
				ports = SerialPortInfo.FindQuick();
				bluetoothSerialPorts = BluetoothSerialPortInfo.FindPorts();

				// If FindQuick succeeded but a later step threw, the catch still returns the plain
				// port list.
				return SerialPortInfo.Merge(ports, bluetoothSerialPorts);
			}
			catch
			{
				return ports ?? Array.Empty<SerialPortInfo>();
			}
		}
		#endregion

		/// <summary>
		/// Finds readers whose thread is still alive but that have had no data for NoDataTimeout,
		/// which covers threads blocked inside Read.
		/// </summary>
		internal void ClosePortsBlockedForTooLong()
		{
			var now = DateTime.UtcNow;
			var portsBlockedForTooLong = openPorts.Values
				.Where(reader => !reader.IsClosed && now - reader.KnownPort.LastDataReceivedTime >= NoDataTimeout)
				.ToList();

			portsBlockedForTooLong.ForEach(reader => Close(reader.Info));
		}

		internal ICollection<SerialPortReader> GetActivePorts() => openPorts.Values;

		/// <summary>
		/// A byte queue that multiple writers can write to and one reader can read from without additional locking
		/// Location: https://stackoverflow.com/a/61990614
		/// </summary>
		/// <remarks>
		/// The size of the queue should be small; not gigabytes of data!
		/// </remarks>
		internal class LockFreeByteQueue
		{
			/// <summary>
			/// <para>Enqueue a new byte batch; this method is thread-safe (or theoretically multiple writer thread-safe, at least).</para>
			/// </summary>
			internal void Append(byte[] buffer, int count, in DateTime utcNow)
			{
				// The timestamp flag is swapped to 0 atomically, so only the first Append after
				// each drain records FirstAppendTime.
				if (count == 0) { return; }

				if (ShouldUpdateTimestamp())
				{
					FirstAppendTime = utcNow;
				}

				for (int i = 0; i < count; i++)
				{
					queue.Enqueue(buffer[i]);
				}
			}

			internal int Count => queue.Count;

			/// <summary>
			/// Meant for the single consumer: it takes every queued byte, reports when the first of
			/// them arrived and re-arms the flag for the next batch. For example, appends at t1 and
			/// t2 followed by a drain report t1.
			/// </summary>
			internal void RemoveAllTo(List<byte> list, out DateTime firstAppendTime)
			{
				while (queue.TryDequeue(out var value))
				{
					list.Add(value);
				}

				firstAppendTime = FirstAppendTime;
				UpdateTimestampOnNextAppend();
			}

			private readonly ConcurrentQueue<byte> queue = new();
			private int _shouldUpdateTimestamp = 1;

			private bool ShouldUpdateTimestamp()
				=> Interlocked.Exchange(ref _shouldUpdateTimestamp, 0) != 0;

			private void UpdateTimestampOnNextAppend()
				=> Interlocked.Exchange(ref _shouldUpdateTimestamp, 1);

			private long _firstAppendTimeTicks;

			private DateTime FirstAppendTime
			{
				// CompareExchange with equal values is an atomic 64-bit read; before any Append
				// the ticks are 0, which gives DateTime.MinValue.
				get => new(Interlocked.CompareExchange(ref _firstAppendTimeTicks, 0, 0), DateTimeKind.Utc);
				set => Interlocked.Exchange(ref _firstAppendTimeTicks, value.ToUniversalTime().Ticks);
			}
		}

		/// <summary>
		/// Class to store values for a Port Handle/Controller class.
		/// </summary>
		internal class SerialPortReader
		{
			private readonly PortCollection parent;
			private readonly KnownSerialPort knownPort;
			private readonly SerialPort serialPort;

			private readonly CancellationTokenSource cts;
			private readonly Thread backgroundThread;

			internal LockFreeByteQueue Queue { get; } = new();

			private SerialPortReader(PortCollection parent, KnownSerialPort knownSerialPort, SerialPort port)
			{
				this.parent = parent ?? throw new ArgumentNullException(nameof(parent));
				this.knownPort = knownSerialPort ?? throw new ArgumentNullException(nameof(knownSerialPort));
				this.serialPort = port ?? throw new ArgumentNullException(nameof(port));

				this.cts = new CancellationTokenSource();
				// The thread starts in the constructor, so StartNew returns a reader that is
				// already running.
				this.backgroundThread = new Thread(() => ThreadWork(cts.Token)) { IsBackground = true, Priority = SerialPortThreadPriority };
				this.backgroundThread.Start();
			}

			internal static SerialPortReader StartNew(PortCollection parent, KnownSerialPort knownPort, SerialPort openPort) => new(parent, knownPort, openPort);

			internal KnownSerialPort KnownPort => knownPort;
			internal SerialPortInfo Info => knownPort.Info;

			private void ThreadWork(CancellationToken cancellationToken)
			{
				try
				{
					// The buffer is reused for each read, so every consumer below takes what it
					// needs before the next read.
					var buffer = new byte[1024 * 4];

					var startTime = DateTime.UtcNow;
					var sw = Stopwatch.StartNew();
					knownPort.LastDataReceivedTime = startTime;


					while (!cancellationToken.IsCancellationRequested)
					{
						int num = ReadBytes(buffer, in cancellationToken);
						// The time is derived from one start time plus the stopwatch, so stamps
						// only move forward within a reader.
						var utcNow = startTime + sw.Elapsed; // Stopwatch is more accurate than DateTime.UtcNow
						// ReadBytes returns -1 after a failed or cancelled read, which ends the
						// loop.
						if (num == -1) { break; }
						// A zero count counts as silence: with the last data at 0 s and now at 16
						// s, 16 s is past the 15 s timeout, so the port is closed.
						if (num == 0)
						{
							var timeElapsed = utcNow - knownPort.LastDataReceivedTime;
							if (timeElapsed <= NoDataTimeout) { continue; }

							Close();
							break;
						}

						// The time is stored before the data is handed on, and the signal comes
						// last so ComReaderModule finds the bytes already queued.
						knownPort.LastDataReceivedTime = utcNow;
						ComReaderModule.SerialMultiWriter.BeginWrite(serialPort.PortName, buffer, 0, num, utcNow);
						CollectorModule.Instance?.AppendCopyToDB_IfRecording(serialPort.PortName, in utcNow, buffer, 0, num);
						Queue.Append(buffer, num, in utcNow);
						ComReaderModule.SetDataAvailableFlag();
					}
				}
				catch (Exception ex)
				{
					// Exceptions after cancellation come from the close itself and are not logged.
					if (!cancellationToken.IsCancellationRequested)
					{
						MainForm.AddLog($"{PaddedPortName(serialPort)}: unhandled exception: {ex.Message}", ex);
						try
						{
							Close();
						}
						catch (Exception ex2)
						{
							MainForm.AddLog($"{PaddedPortName(serialPort)}: close failed: {ex2.Message}", ex2);
						}
					}
				}
				// Reached after both a normal exit and an exception, so the parent cleans up once
				// per thread.
				parent.OnReaderClosed(this);
			}



			private int ReadBytes(byte[] buffer, in CancellationToken cancellationToken)
			{
				try
				{
					return serialPort.Read(buffer, 0, buffer.Length);
				}
				catch (Exception ex)
				{
					// Mostly when we stopped reading.
					if (cancellationToken.IsCancellationRequested) { return -1; }
					// Else, do the fallback plan to close the other.
					MainForm.AddLog($"{PaddedPortName(serialPort)}: read failed: {ex.Message}", ex);
					try
					{
						Close();
					}
					catch (Exception ex2)
					{
						MainForm.AddLog($"{PaddedPortName(serialPort)}: close failed: {ex2.Message}", ex2);
					}
					return -1;
				}
			}

			internal void Close()
			{
				// The cancelled token makes Close run only once; ReadBytes also checks it and then
				// turns a read exception into -1 without logging.
				if (this.cts.IsCancellationRequested) { return; }

				this.cts.Cancel();
				MainForm.AddLog($"{PaddedPortName(serialPort)}: closing");
				this.serialPort.Dispose();
			}

			/// <summary>
			/// True only once the thread has ended, not as soon as Close was called.
			/// </summary>
			internal bool IsClosed => !this.backgroundThread.IsAlive;
		}

		/// <summary>
		/// Class to store statistics on already found ports.
		/// </summary>
		/// <remarks>
		/// The mutable state is accessed through interlocked operations, which makes it thread-safe.
		/// </remarks>
		internal class KnownSerialPort
		{
			private long _lastOpenOrCloseTime;
			private long _lastDataReceivedTimeTicks;
			private BluetoothSerialPortInfo _latestBluetoothSerialPortInfo;

			/// <summary>
			/// Stored while a port is closed, so the no-data check never picks it.
			/// </summary>
			internal static readonly DateTime InvalidLastDataReceivedTime = new(DateTime.MaxValue.Ticks, DateTimeKind.Utc);
			internal SerialPortInfo Info { get; }

			internal KnownSerialPort(in SerialPortInfo info)
			{
				Info = info;
			}

			internal DateTime LastOpenOrCloseTime => Get(ref _lastOpenOrCloseTime);
			internal void SetLastOpenOrCloseTime() => Set(ref _lastOpenOrCloseTime, DateTime.UtcNow);

			internal DateTime LastDataReceivedTime 
			{
				get => Get(ref _lastDataReceivedTimeTicks);
				set => Set(ref _lastDataReceivedTimeTicks, value);
			}

			/// <summary>
			/// Gets a <see cref="DateTime"/> that is interlockedly stored into <paramref name="ticksField"/>.
			/// Assumes <see cref="DateTimeKind.Utc"/>.
			/// </summary>
			private static DateTime Get(ref long ticksField) => new(Interlocked.CompareExchange(ref ticksField, 0, 0), kind: DateTimeKind.Utc);

			/// <summary>
			/// Sets the interlocked <paramref name="ticksField"/> to the passed <paramref name="dt"/>'s ticks.
			/// Throws an exception if the <paramref name="dt"/>'s <see cref="DateTime.Kind"/> is <see cref="DateTimeKind.Unspecified"/>.
			/// </summary>
			private static void Set(ref long ticksField, in DateTime dt)
			{
				// Local times are turned into UTC before storing; Unspecified is rejected, as it
				// could not be turned reliably.
				if (dt.Kind == DateTimeKind.Unspecified) { throw new ArgumentException("DateTimeKind.Unspecified is not supported!"); }
				Interlocked.Exchange(ref ticksField, dt.ToUniversalTime().Ticks);
			}

			/// <summary>
			/// The check is strictly greater than the delay; the initial 0 ticks read as MinValue,
			/// so a first open is allowed.
			/// </summary>
			internal bool CanReopen => DateTime.UtcNow - LastOpenOrCloseTime > ReopenDelay;

			internal SerialPort CreateSerialPort()
			{
				var sp = new SerialPort(Info.PortName);

				// Ports whose hardware IDs contain that USB ID string get 57600 baud; others keep
				// the SerialPort default.
				if (IsEsp32H2) { sp.BaudRate = 57_600; }
				if (IsLineScale3SerialPort) { sp.BaudRate = 230_400; }
				GC.SuppressFinalize(sp); // NOTE: Might be temporary.
				return sp;
			}

			internal void HandleSuccessfulPortOpen(SerialPort sp)
			{
				// Store time we opened it; the silence check counts from here until the first read.
				SetLastOpenOrCloseTime();
				// Both times get the same instant, so the no-data timeout starts at the open.
				LastDataReceivedTime = LastOpenOrCloseTime;

				// Special case not to mess up the port reader for the bluetooth connection.
				if (IsLineScale3SerialPort)
				{
					Write(sp, BleReader.LineScale3.Select10HzCommand);
					// Waits 50 ms between the two commands.
					Thread.Sleep(50);
					Write(sp, BleReader.LineScale3.StartDataStreamCommand);
				}
			}

			internal bool IsLineScale3SerialPort => false;
			internal bool IsEsp32H2 => Info.HardwareIDs?.Any(e => e.Contains(@"USB\VID_303A&PID_1001")) == true;

			private static void Write(SerialPort sp, byte[] array)
			{
				sp.Write(array, 0, array.Length);
			}

			internal BluetoothSerialPortInfo LatestBluetoothSerialPortInfo
			{
				// CompareExchange with null and null reads the reference atomically without
				// changing it.
				get => Interlocked.CompareExchange(ref _latestBluetoothSerialPortInfo, null, null);
				set => Interlocked.Exchange(ref _latestBluetoothSerialPortInfo, value);
			}
		}
	}
}
