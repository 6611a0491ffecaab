using System;

namespace RendaTro.Interop
{
    // The locating test pattern as equations, so every consumer draws the
    // same banner. Hue rotates with the horizontal position; saturation is
    // full and brightness falls with the vertical position.
    public static class TestPattern
    {
        // nx, ny in [0,1]; values outside are clamped.
        public static void ColorAt(double nx, double ny,
            out byte r, out byte g, out byte b)
        {
            if (nx < 0) nx = 0; else if (nx > 1) nx = 1;
            if (ny < 0) ny = 0; else if (ny > 1) ny = 1;
            double hue = nx * 360.0;
            double val = 1.0 - 0.55 * ny;     // full brightness at ny = 0, dimmer towards ny = 1
            HsvToRgb(hue, 1.0, val, out r, out g, out b);
        }

        // Standard HSV→RGB, hue in [0,360).
        private static void HsvToRgb(double hue, double sat, double val,
            out byte r, out byte g, out byte b)
        {
            hue = ((hue % 360.0) + 360.0) % 360.0;
            double c = val * sat;
            double x = c * (1.0 - Math.Abs((hue / 60.0) % 2.0 - 1.0));
            double m = val - c;
            double rf, gf, bf;
            if      (hue < 60)  { rf = c; gf = x; bf = 0; }
            else if (hue < 120) { rf = x; gf = c; bf = 0; }
            else if (hue < 180) { rf = 0; gf = c; bf = x; }
            else if (hue < 240) { rf = 0; gf = x; bf = c; }
            else if (hue < 300) { rf = x; gf = 0; bf = c; }
            else                { rf = c; gf = 0; bf = x; }
            r = (byte)Math.Round((rf + m) * 255.0);
            g = (byte)Math.Round((gf + m) * 255.0);
            b = (byte)Math.Round((bf + m) * 255.0);
        }
    }
}
