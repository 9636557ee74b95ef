using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using PullingView;

namespace PullingCollect
{
	/// <summary>
	/// Records the bytes of every port, while the collector runs, into a SQLite file under the
	/// settings folder; on stop the rows are moved into one file of that database.
	/// </summary>
	internal class CollectorModule
	{
		private const int MaxBatchSize = 1000;

		internal static CollectorModule Instance { get; private set; }

		internal string RecordingPath { get; }

		private readonly BlockingCollection<JObject> pending = new();
		private readonly Thread writerThread;

		private CollectorModule(string recordingPath)
		{
			RecordingPath = recordingPath;
			writerThread = new Thread(WriteBatches) { IsBackground = true, Name = nameof(CollectorModule) };
			writerThread.Start();
		}

		internal static void Start()
		{
			var dirPath = Path.Combine(AppSettings.SettingsDirPath, "recordings");
			Directory.CreateDirectory(dirPath);
			Instance = new CollectorModule(Path.Combine(dirPath, $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.sqlite"));
			MainForm.AddLog($"Recording to {Instance.RecordingPath}");
		}

		internal static void Stop()
		{
			var instance = Instance;
			Instance = null;
			if (instance == null) { return; }

			instance.pending.CompleteAdding();
			instance.writerThread.Join();
		}

		/// <summary>
		/// Queues a copy of the bytes; the caller may reuse its buffer at once.
		/// </summary>
		internal void AppendCopyToDB_IfRecording(string portName, in DateTime utcNow, byte[] buffer, int offset, int count)
		{
			if (pending.IsAddingCompleted) { return; }

			var datapoint = new JObject
			{
				["port"] = portName,
				["time"] = utcNow.ToString("o"),
				["data"] = Convert.ToBase64String(buffer, offset, count),
			};
			try
			{
				pending.Add(datapoint);
			}
			catch (InvalidOperationException)
			{
				// The recording stopped in the meantime.
			}
		}

		private void WriteBatches()
		{
			try
			{
				using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = RecordingPath }.ToString()))
				{
					connection.Open();
					var table = new DbDataTable(connection);
					table.CreateTableIfMissing();

					foreach (var datapoint in pending.GetConsumingEnumerable())
					{
						var batch = new List<JObject> { datapoint };
						while (batch.Count < MaxBatchSize && pending.TryTake(out var next))
						{
							batch.Add(next);
						}
						table.AddDatapoints(batch);
					}

					using (var transaction = connection.BeginTransaction())
					{
						table.MoveAllToFile(Path.GetFileNameWithoutExtension(RecordingPath) + ".jsonl", false, transaction);
						transaction.Commit();
					}
				}
				MainForm.AddLog($"Recording saved: {RecordingPath}");
			}
			catch (Exception ex)
			{
				// Nothing takes the queue any more: no more bytes are queued.
				pending.CompleteAdding();
				MainForm.AddLog($"Recording failed: {ex.Message}", ex);
			}
		}
	}
}
