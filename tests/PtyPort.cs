using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PullingTests
{
    /// <summary>
    /// A serial port for a test: a socat pty named like a COM port in a folder of its own, and the
    /// path of its other end to write to.
    /// </summary>
    internal sealed class PtyPort : IDisposable
    {
        private readonly Process socat;

        internal string DirPath { get; } = Path.Combine(Path.GetTempPath(), "PullingTests_" + Guid.NewGuid().ToString("N"));

        internal string PortName { get; }

        internal string PeerPath => Path.Combine(DirPath, PortName + ".peer");

        internal PtyPort(string portName)
        {
            PortName = portName;
            Directory.CreateDirectory(DirPath);
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,link={portName},raw,echo=0 pty,link={portName}.peer,raw,echo=0") { WorkingDirectory = DirPath, UseShellExecute = false });
            Wait.Until(() => File.Exists(Path.Combine(DirPath, portName)) && File.Exists(PeerPath), TimeSpan.FromSeconds(5));
        }

        internal void Write(byte[] bytes)
        {
            using (var peer = new FileStream(PeerPath, FileMode.Open, FileAccess.Write))
            {
                peer.Write(bytes, 0, bytes.Length);
            }
        }

        public void Dispose()
        {
            if (!socat.HasExited) { socat.Kill(); }
            socat.WaitForExit();
        }
    }

    internal static class Wait
    {
        /// <summary>
        /// Polls the condition (pumping window messages) until it holds; false on timeout.
        /// </summary>
        internal static bool Until(Func<bool> condition, TimeSpan timeout)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.Elapsed > timeout) { return false; }
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
