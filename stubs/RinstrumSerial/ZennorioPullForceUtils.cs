// Stand-in for the maker's pulling-test calculations (RinstrumSerial.ZennorioPullForceUtils): not
// served, so a small replacement. The tipping curve: the tilt grows with the load as
// phi = 2.5° * x^2.5, x = (F - F0) / (Fmax - F0), so it reaches 0.25° at 40 % of the way to Fmax
// and 2.5° at Fmax; Fmax is fitted to the samples by least squares.
using System;
using System.Collections.Generic;
using System.Linq;

namespace RinstrumSerial.ZennorioPullForceUtils
{
    public class ForceInclino
    {
        public ForceInclino(float forceKg, float inclinoDeg)
        {
            ForceKg = forceKg;
            InclinoDeg = inclinoDeg;
        }

        public float ForceKg { get; }

        public float InclinoDeg { get; }
    }

    public class ForceElasto
    {
        public ForceElasto(float forceKg, float elastoPerMille)
        {
            ForceKg = forceKg;
            ElastoPerMille = elastoPerMille;
        }

        public float ForceKg { get; }

        public float ElastoPerMille { get; }
    }

    public static class CalcUtil
    {
        private const double PhiAtFmaxDeg = 2.5;
        private const double Exponent = 2.5;

        /// <summary>
        /// The tilt of the tipping curve [°] at the force f [N]; 0 at and below fitStart.
        /// </summary>
        public static double CalcPhi(double f, double fmax, double fitStart)
        {
            var x = (f - fitStart) / (fmax - fitStart);
            return x <= 0 ? 0 : PhiAtFmaxDeg * Math.Pow(x, Exponent);
        }

        /// <summary>
        /// The Fmax [N] whose tipping curve fits the samples above fitStart [N] best (least squares);
        /// the curve is linear in (Fmax - F0)^-2.5, so the fit has a closed form.
        /// </summary>
        public static double FitFmax(IEnumerable<ForceInclino> samples, double fitStart)
        {
            var points = samples
                .Select(s => (g: Math.Pow(PullingView.Util.KgToN(s.ForceKg) - fitStart, Exponent), phi: (double)s.InclinoDeg))
                .Where(p => !double.IsNaN(p.g) && p.g > 0)
                .ToList();
            var u = points.Sum(p => p.phi * p.g) / (PhiAtFmaxDeg * points.Sum(p => p.g * p.g));
            if (points.Count < 2 || !(u > 0)) { throw new InvalidOperationException("The tipping curve cannot be fitted to the samples!"); }

            return fitStart + Math.Pow(u, -1 / Exponent);
        }
    }
}
