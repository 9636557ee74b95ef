/*
 * Tests the collector: port discovery and reading, closing of silent ports, the running form's log
 * and recording, command-line options, the SQLite datapoint table, inclinometer frame checks and
 * the byte queue. The port tests create a PtyPort and set the working directory to its folder
 * before searching. Console output is captured into a StringWriter and polled with Wait.Until for
 * a few seconds, and the recording is read back from its SQLite file after the form closes. The
 * command-line test runs the collector assembly as a separate process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using PullingCollect;
using PullingView;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PullingTests
{
    /// <summary>
    /// Tests run one at a time, as the assembly attribute sets, because they change process-wide
    /// state: Environment.CurrentDirectory and Console.Out.
    /// </summary>
    public class CollectorTests
    {
        /// <summary>
        /// A valid inclinometer frame: X = 16384 (30°), Y = -1000, CRC-16 over bytes 2..15.
        /// </summary>
        internal static readonly byte[] ValidFrame = { 0xF0, 0x01, 0, 0, 0, 0, 0, 0, 0x40, 0x18, 0xFC, 0, 0, 0, 0, 0, 0x23, 0x0C };

        /// <summary>
        /// Path of the assembly holding PortCollection; RunCollector starts it as its own process.
        /// </summary>
        private static readonly string CollectorExePath = typeof(PortCollection).Assembly.Location;

        private static string ReadLog(StringWriter log) { lock (log) { return log.ToString(); } }

        /// <summary>
        /// Console.Out is replaced for the whole process; the Synchronized wrapper lets the
        /// collector's threads write while the test reads.
        /// </summary>
        private static StringWriter CaptureConsole()
        {
            var log = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(log));
            return log;
        }

        [Fact]
        public void FoundPortIsOpenedAndItsBytesReachTheQueueWithTheirTime()
        {
            using (var pty = new PtyPort("COM21"))
            {
                Environment.CurrentDirectory = pty.DirPath;
                var ports = new PortCollection();
                ports.SearchAndUpdatePorts();
                var reader = Assert.Single(ports.GetActivePorts());
                Assert.Equal("COM21", reader.Info.PortName);

                // The allowed range begins 100 ms before the write, so a small clock or timer
                // difference does not fail the test; its end is taken after the bytes were
                // drained.
                var before = DateTime.UtcNow;
                pty.Write(new byte[] { 1, 2, 3 });
                Assert.True(Wait.Until(() => reader.Queue.Count == 3, TimeSpan.FromSeconds(5)));
                var bytes = new List<byte>();
                reader.Queue.RemoveAllTo(bytes, out var firstAppendTime);

                Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
                Assert.InRange(firstAppendTime, before.AddMilliseconds(-100), DateTime.UtcNow);
            }
        }

        [Fact]
        public void PortSilentForTooLongIsClosed()
        {
            using (var pty = new PtyPort("COM22"))
            {
                Environment.CurrentDirectory = pty.DirPath;
                var ports = new PortCollection();
                ports.SearchAndUpdatePorts();
                var reader = Assert.Single(ports.GetActivePorts());

                // A port that has just opened is kept; once its last-data time is set a minute
                // back the same call closes it, so the limit lies between the time since opening
                // and one minute.
                ports.ClosePortsBlockedForTooLong();
                Assert.Single(ports.GetActivePorts());

                reader.KnownPort.LastDataReceivedTime = DateTime.UtcNow.AddMinutes(-1);
                ports.ClosePortsBlockedForTooLong();
                Assert.Empty(ports.GetActivePorts());
            }
        }

        [Fact]
        public void CollectorLogsFramesRecordsBytesAndDropsPortOnRequest()
        {
            var log = CaptureConsole();
            using (var pty = new PtyPort("COM23"))
            {
                Environment.CurrentDirectory = pty.DirPath;
                var form = new PullingCollect.MainForm();
                form.Show();
                try
                {
                    Assert.True(Wait.Until(() => ReadLog(log).Contains("COM23: opening"), TimeSpan.FromSeconds(5)), ReadLog(log));

                    // Text before the frame checks that the parser skips bytes that are no frame;
                    // the log must still report the frame with X at 30°.
                    pty.Write(Encoding.ASCII.GetBytes("noise").Concat(ValidFrame).ToArray());
                    Assert.True(Wait.Until(() => ReadLog(log).Contains("COM23: 1 Murata inclino frame(s), X: 30.000°"), TimeSpan.FromSeconds(5)), ReadLog(log));

                    // A separate sender to the collector's IPC id asks it to drop COM23, in the
                    // form command:port name.
                    new InterProcessComm.Sender(InterProcessComm.CollectorIpcId).Send(InterProcessComm.DropCollectorComPortCommand + ":COM23");
                    Assert.True(Wait.Until(() => ReadLog(log).Contains("COM23: closing"), TimeSpan.FromSeconds(5)), ReadLog(log));
                }
                finally
                {
                    form.Close();
                }
            }

            // The recording path is the text after "Recording to " in the log, read once the form
            // has closed; the log must also hold "Recording saved".
            var recordingPath = ReadLog(log).Split('\n').Select(line => line.Trim()).First(line => line.Contains("Recording to ")).Split(new[] { "Recording to " }, StringSplitOptions.None)[1];
            Assert.Contains("Recording saved", ReadLog(log));
            var lines = ReadRecordingFile(recordingPath);
            var datapoint = JObject.Parse(Assert.Single(lines));
            Assert.Equal("COM23", (string)datapoint["port"]);
            // The one datapoint holds the bytes as received, noise included, base64-encoded under
            // data.
            Assert.Equal(Encoding.ASCII.GetBytes("noise").Concat(ValidFrame), Convert.FromBase64String((string)datapoint["data"]));
        }

        /// <summary>
        /// The lines of the one file that the recording was moved into; its rows are gone.
        /// </summary>
        private static string[] ReadRecordingFile(string recordingPath)
        {
            // After saving, the data table must be empty and the files table must hold exactly one
            // row, whose content is gzip text of CRLF-separated JSON lines.
            using (var connection = new SqliteConnection("Data Source=" + recordingPath))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT (SELECT COUNT(*) FROM data), content FROM files;";
                using (var r = command.ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal(0L, r.GetInt64(0));
                    using (var gzip = new GZipStream(new MemoryStream((byte[])r[1]), CompressionMode.Decompress))
                    using (var text = new StreamReader(gzip))
                    {
                        var lines = text.ReadToEnd().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        Assert.False(r.Read());
                        return lines;
                    }
                }
            }
        }

        private static string RunCollector(string workingDir, string configDir, string args, TimeSpan runTime)
        {
            // XDG_CONFIG_HOME moves the collector's settings, its debug log included, into the
            // test folder.
            var psi = new ProcessStartInfo("mono", $"\"{CollectorExePath}\" {args}") { WorkingDirectory = workingDir, UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = configDir;
            using (var process = Process.Start(psi))
            {
                var output = new StringBuilder();
                process.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
                process.BeginOutputReadLine();
                // The process gets runTime to end on its own and is killed after that; the second
                // WaitForExit, without a timeout, also waits until the redirected output has been
                // read to its end, so no late line is lost.
                process.WaitForExit((int)runTime.TotalMilliseconds);
                if (!process.HasExited) { process.Kill(); }
                process.WaitForExit();
                lock (output) { return output.ToString(); }
            }
        }

        [Fact]
        public void CommandLineSkipsPortWritesDebugLogAndReportsOnlyRealErrors()
        {
            using (var pty = new PtyPort("COM24"))
            {
                var configDir = Path.Combine(pty.DirPath, "config");
                // COM99 is no existing port yet is still reported as skipped, so each listed name
                // is reported; COM24 exists and must not be opened.
                var output = RunCollector(pty.DirPath, configDir, "--skipPort COM24,COM99 --debugLog", TimeSpan.FromSeconds(6));
                Assert.Contains("COM24: will not be opened", output);
                Assert.Contains("COM99: will not be opened", output);
                Assert.DoesNotContain("COM24: opening", output);
                // --debugLog writes a log file under the given config folder, holding the same
                // "Recording to" line.
                Assert.Contains("Recording to", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(configDir, "Zennorio", "PullingTest"), "PullingCollect_debug_*.log"))));

                // --help must not count as a parse failure, while an unknown option must.
                Assert.DoesNotContain("Failed to parse", RunCollector(pty.DirPath, configDir, "--help", TimeSpan.FromSeconds(3)));
                Assert.Contains("Failed to parse command line arguments", RunCollector(pty.DirPath, configDir, "--noSuchOption", TimeSpan.FromSeconds(3)));
            }
        }

        [Fact]
        public void DbDataTableAddsNonEmptyRowsAndMovesThemIntoOneFile()
        {
            using (var connection = new SqliteConnection("Data Source=:memory:"))
            {
                connection.Open();
                var table = new DbDataTable(connection);
                table.CreateTableIfMissing();
                // Empty objects and null are skipped and the order is kept across calls, so three
                // rows remain: a, b, c.
                table.AddDatapoints(new[] { new JObject { ["a"] = 1 }, new JObject(), null, new JObject { ["b"] = 2 } });
                table.AddDatapoints(new[] { new JObject() });
                table.AddDatapoints(new[] { new JObject { ["c"] = 3 } });

                // With compress: false the content is plain UTF-8, one JSON object per CRLF-ended
                // line, and the data table is emptied.
                table.MoveAllToFile("rec.jsonl", false, compress: false);

                var command = connection.CreateCommand();
                command.CommandText = "SELECT (SELECT COUNT(*) FROM data), name, content FROM files;";
                using (var r = command.ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal(0L, r.GetInt64(0));
                    Assert.Equal("rec.jsonl", r.GetString(1));
                    Assert.Equal("{\"a\":1}\r\n{\"b\":2}\r\n{\"c\":3}\r\n", Encoding.UTF8.GetString((byte[])r[2]));
                    Assert.False(r.Read());
                }
            }
        }

        [Fact]
        public void MurataFrameIsAcceptedOnlyWithHeaderChecksumAndLength()
        {
            Assert.True(MurataInclinoFrame.TryParse(ValidFrame, out var frame));
            Assert.Equal(30.0, frame.Deg_X, 3);

            // Each case changes one thing: a header byte, one bit inside the checksummed range, or
            // the length, 17 bytes being one short.
            var badHeader = (byte[])ValidFrame.Clone();
            badHeader[1] = 0x02;
            Assert.False(MurataInclinoFrame.TryParse(badHeader, out _));

            var badChecksum = (byte[])ValidFrame.Clone();
            badChecksum[9] ^= 0x01;
            Assert.False(MurataInclinoFrame.TryParse(badChecksum, out _));

            Assert.False(MurataInclinoFrame.TryParse(ValidFrame.Take(17).ToArray(), out _));
        }

        [Fact]
        public void LockFreeByteQueueKeepsOrderAndFirstAppendTime()
        {
            var queue = new PortCollection.LockFreeByteQueue();
            var t1 = new DateTime(2024, 1, 1, 0, 0, 1, DateTimeKind.Utc);
            // Append takes only the first count bytes: 1 and 2 from the first array, nothing from
            // the zero-count one, then 3.
            queue.Append(new byte[] { 1, 2, 9 }, 2, t1);
            queue.Append(new byte[] { 3 }, 0, t1.AddSeconds(1));
            queue.Append(new byte[] { 3 }, 1, t1.AddSeconds(2));

            var list = new List<byte>();
            queue.RemoveAllTo(list, out var firstTime);
            Assert.Equal(new byte[] { 1, 2, 3 }, list);
            Assert.Equal(t1, firstTime);

            // Once RemoveAllTo has drained the queue, the next append's time becomes the new
            // first-append time.
            queue.Append(new byte[] { 4 }, 1, t1.AddSeconds(5));
            queue.RemoveAllTo(list, out firstTime);
            Assert.Equal(t1.AddSeconds(5), firstTime);
        }
    }
}
