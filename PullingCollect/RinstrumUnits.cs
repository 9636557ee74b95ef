using RinstrumSerial;
using static PullingView.Util;

namespace PullingCollect
{
	/// <summary>
	/// The force units of the Rinstrum force indicator and the conversion of its raw text to kg.
	/// </summary>
	internal static class RinstrumUnits
	{
		internal enum Units
		{
			kg,
			t,
			N,
			kN,
			lb,
		}

		/// <summary>
		/// The force of the raw indicator text in kg, the number multiplied by FMUL first; NaN when
		/// the text holds no number.
		/// </summary>
		internal static float parseRawForceValue(Units unit, string raw, float FMUL)
		{
			if (!RinstrumReading.TryParse(raw, out var reading)) { return float.NaN; }

			var value = (float)reading.Value * FMUL;
			switch (unit)
			{
				case Units.kg: return value;
				case Units.t: return value * 1000f;
				case Units.N: return value / (float)KgToN(1);
				case Units.kN: return value * 1000f / (float)KgToN(1);
				case Units.lb: return value * 0.45359237f;
				default: return float.NaN;
			}
		}
	}
}
