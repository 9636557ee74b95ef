using System.IO;
using System.Text;

namespace PullingView
{
    public static class Util
    {
        private const double StandardGravity = 9.80665;

        public static double KgToN(double kg) => kg * StandardGravity;

        /// <summary>
        /// A UTF-8 writer without byte order mark.
        /// </summary>
        public static StreamWriter CreateStreamWriter(Stream stream, bool leaveOpen) => new StreamWriter(stream, new UTF8Encoding(false), 1024, leaveOpen);
    }
}
