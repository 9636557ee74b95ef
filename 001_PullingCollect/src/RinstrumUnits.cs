using RinstrumSerial;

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

		private const float StandardGravity = 9.80665f;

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
				case Units.N: return value / StandardGravity;
				case Units.kN: return value * 1000f / StandardGravity;
				case Units.lb: return value * 0.45359237f;
				default: return float.NaN;
			}
		}
	}
}
