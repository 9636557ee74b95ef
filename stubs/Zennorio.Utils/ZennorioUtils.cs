// Stand-in for the maker's helper library (Zennorio.Utils): not served, so a small replacement
// with the members that the programs call.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Zennorio.Utils
{
    public static class ZennorioUtils
    {
        /// <summary>
        /// Adds TLS 1.2 to the protocols that web requests may use.
        /// </summary>
        public static bool TryApplyWin7TlsFix(out Exception exception)
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                exception = null;
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// The child of an object by name, or null for a missing child or a token that is no object.
        /// </summary>
        public static JToken GetPropertyValue(this JToken token, string name) => (token as JObject)?[name];

        /// <summary>
        /// Sets the Arguments so that each element arrives as one argument.
        /// </summary>
        public static void SetArgumentList(this ProcessStartInfo psi, string[] args)
        {
            psi.UseShellExecute = false;
            psi.Arguments = string.Join(" ", args.Select(arg => "\"" + arg.Replace("\"", "\\\"") + "\""));
        }
    }

    public static class NumberFormatter
    {
        public static string Format(double value, int decimals) => value.ToString("F" + decimals, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Holds a file open (and so locked against other writers) while a project is open.
    /// </summary>
    public class FileLocker : IDisposable
    {
        private readonly FileStream stream;

        public string FilePath { get; }

        public FileLocker(string filePath)
        {
            FilePath = Path.GetFullPath(filePath);
            stream = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        }

        /// <summary>
        /// A stream over the locked file, as if the file was opened anew; disposing it does not
        /// release the lock.
        /// </summary>
        public Stream SimulateOpen(bool forReading, SeekOrigin origin)
        {
            if (!forReading) { stream.SetLength(0); }
            stream.Seek(0, origin);
            return new NonClosingStream(stream);
        }

        public void Dispose() => stream.Dispose();

        private sealed class NonClosingStream : Stream
        {
            private readonly Stream inner;

            public NonClosingStream(Stream inner) { this.inner = inner; }

            public override bool CanRead => inner.CanRead;
            public override bool CanSeek => inner.CanSeek;
            public override bool CanWrite => inner.CanWrite;
            public override long Length => inner.Length;
            public override long Position { get => inner.Position; set => inner.Position = value; }
            public override void Flush() => inner.Flush();
            public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
            public override void SetLength(long value) => inner.SetLength(value);
            public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);

            protected override void Dispose(bool disposing)
            {
                if (disposing) { inner.Flush(); }
                base.Dispose(disposing);
            }
        }
    }
}
