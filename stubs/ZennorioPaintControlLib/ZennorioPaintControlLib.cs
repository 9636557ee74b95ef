// Stand-in for the maker's drawing library (ZennorioPaintControlLib). The drawn-biomechanics
// control is a renderer and is not rebuilt: a plain control that says so. The EN 1991-1-4 wind load
// is computed for real: q = 0.5 * 1.25 kg/m3 * v^2, F = cw * A * q, M = F * h.
using System.Drawing;
using System.Windows.Forms;

namespace ZennorioPaintControlLib
{
    public class DrawnBiomechControl : Control
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, "(drawing not available)", Font, ClientRectangle, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}

namespace ZennorioPaintControlLib.EN1991
{
    public class EN1991WindLoad
    {
        private const double AirDensity = 1.25;

        /// <summary>
        /// The velocity pressure [Pa].
        /// </summary>
        public double PressurePa { get; private set; }

        /// <summary>
        /// The wind force on the crown [N].
        /// </summary>
        public double ForceN { get; private set; }

        /// <summary>
        /// The wind moment at the stem base [Nm].
        /// </summary>
        public double MomentNm { get; private set; }

        /// <param name="windSpeed">[m/s]</param>
        /// <param name="crownArea">[m2]</param>
        /// <param name="crownCenterHeight">[m]</param>
        /// <param name="dragFactor">cw</param>
        public static EN1991WindLoad Calculate(double windSpeed, double crownArea, double crownCenterHeight, double dragFactor)
        {
            var q = 0.5 * AirDensity * windSpeed * windSpeed;
            var force = dragFactor * crownArea * q;
            return new EN1991WindLoad { PressurePa = q, ForceN = force, MomentNm = force * crownCenterHeight };
        }
    }
}
