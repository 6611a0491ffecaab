/*
 * Keeps the rig geometry typed into the FOV calculator as raw strings and turns it into a
 * horizontal field of view in degrees. TryComputeFov parses width and distance, then branches on
 * Layout into the single, triple or curved formula, and any other Layout value is treated as
 * single. TryParse accepts comma or dot decimals whatever the machine culture. Clone gives an
 * independent copy, because every member is an immutable string.
 */
using System;
using System.Globalization;

namespace RendaTro
{
    // FOV calculator inputs — the physical rig geometry, kept as settings. Pure data
    // plus a pure math core (TryComputeFov).
    public class FovCalcInputs
    {
        // Single panel: width = W, dist = D. Triple array: width = panel W, angle =
        // wing angle theta, dist = D. Curved segment: width = W, radius = R, dist = D.
        public string Layout { get; set; } = "Single"; // Single | Triple | Curved
        /// <summary>
        /// The math never reads Unit: lengths only appear as ratios, so any unit works as long as
        /// every field uses the same one.
        /// </summary>
        public string Unit { get; set; } = "cm";
        public string Width { get; set; } = "";        // panel width W
        public string Distance { get; set; } = "";     // viewing distance D
        public string Angle { get; set; } = "";        // Triple only: wing angle theta
        public string AngleMode { get; set; } = "flat";// Triple: flat | included
        public string Radius { get; set; } = "";       // Curved only: radius R

        // Returns the FOV in degrees for the current inputs, or false when
        // the geometry is incomplete/implausible. Pure math, no side effects.
        public bool TryComputeFov(out double fovDeg)
        {
            fovDeg = 0;
            double w, d;
            if (!TryParse(Width, out w) || w <= 0 || !TryParse(Distance, out d) || d <= 0)
                return false;

            if (string.Equals(Layout, "Triple", StringComparison.OrdinalIgnoreCase))
            {
                double theta;
                if (!TryParse(Angle, out theta)) return false;
                // An included angle is converted to its flat equivalent (180 - included).
                double flat = string.Equals(AngleMode, "included", StringComparison.OrdinalIgnoreCase)
                    ? 180.0 - theta : theta;
                // Worked example: W 60, D 60, flat 45 gives top 30 + 42.43 = 72.43 and bottom 60 -
                // 42.43 = 17.57, so the FOV is about 152.7 degrees; an included angle of 135 gives
                // the same flat 45.
                if (flat < 0 || flat >= 90) return false;
                double rad = flat * Math.PI / 180.0;
                double top = w / 2.0 + w * Math.Cos(rad);
                double bottom = d - w * Math.Sin(rad);
                fovDeg = 2.0 * Math.Atan2(top, bottom) * 180.0 / Math.PI;
            }
            else if (string.Equals(Layout, "Curved", StringComparison.OrdinalIgnoreCase))
            {
                // One cylindrical segment of radius R: half is half the angle it
                // subtends at the center of curvature.
                double radius;
                if (!TryParse(Radius, out radius) || radius <= 0) return false;
                // Worked example: W 60, R 100, D 60 gives half 0.3 rad, top 29.55 and bottom 95.53
                // - 40 = 55.53, so the FOV is about 56.0 degrees.
                double half = (w / 2.0) / radius;
                if (half <= 0 || half >= Math.PI) return false;
                double top = radius * Math.Sin(half);
                double bottom = radius * Math.Cos(half) - (radius - d);
                fovDeg = 2.0 * Math.Atan2(top, bottom) * 180.0 / Math.PI;
            }
            else // Single
            {
                // W 60 at D 60 gives 2 x atan(0.5), about 53.1 degrees.
                fovDeg = 2.0 * Math.Atan2(w / 2.0, d) * 180.0 / Math.PI;
            }

            return !double.IsNaN(fovDeg) && fovDeg > 0;
        }

        private static bool TryParse(string text, out double value)
        {
            // 60,5 becomes 60.5, but a grouped 1,000.5 becomes 1.000.5 and fails to parse; null is
            // treated as empty and also fails.
            var cleaned = (text ?? string.Empty).Trim().Replace(',', '.');
            return double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public FovCalcInputs Clone() { return (FovCalcInputs)this.MemberwiseClone(); }
    }
}
