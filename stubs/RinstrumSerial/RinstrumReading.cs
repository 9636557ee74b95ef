// Stand-in for the maker's Rinstrum indicator library (RinstrumSerial): not served, so a small
// replacement with what the programs call: the decoding of the indicator's raw text, a sign and a
// number before the unit, e.g. "S+  0012.34kg" or "-  1.25 kN".
using System.Globalization;
using System.Text.RegularExpressions;

namespace RinstrumSerial
{
    public readonly struct RinstrumReading
    {
        private static readonly Regex RawTextRegex = new Regex(@"(?<sign>[+-])?\s*(?<number>\d+(?:\.\d*)?|\.\d+)", RegexOptions.Compiled);

        public RinstrumReading(double value)
        {
            Value = value;
        }

        /// <summary>
        /// The signed number of the text.
        /// </summary>
        public double Value { get; }

        public static bool TryParse(string raw, out RinstrumReading reading)
        {
            var match = raw == null ? Match.Empty : RawTextRegex.Match(raw);
            if (!match.Success)
            {
                reading = default;
                return false;
            }

            var number = double.Parse(match.Groups["number"].Value, CultureInfo.InvariantCulture);
            reading = new RinstrumReading(match.Groups["sign"].Value == "-" ? -number : number);
            return true;
        }
    }
}
