/*
 * Maps a slider position in 0..1 to a raw setting between min and max, and back. Def sits at the
 * midpoint, and each half is linear. When Def lies within 15% of either end of the range, one
 * straight line is used instead.
 */
namespace RendaTro.UI
{
    internal static class Scale01
    {
        private const double EdgeGuard = 0.15;

        public const double BrightnessMin = 0.0, BrightnessDef = 1.0, BrightnessMax = 2.0;
        public const double ColourMin = 0.0, ColourDef = 0.5, ColourMax = 2.0;
        public const double ReactivityMin = 1.0, ReactivityDef = 4.0, ReactivityMax = 7.0;
        public const double TriggerPointMin = 1.05, TriggerPointDef = 1.6, TriggerPointMax = 2.5;
        public const double FullBrightMin = 1.5, FullBrightDef = 5.0, FullBrightMax = 7.5;
        public const double SwingSpeedMin = 1.0, SwingSpeedDef = 4.0, SwingSpeedMax = 4.0;
        public const double SustainMin = 0.0, SustainDef = 1.0, SustainMax = 1.0;
        public const double DayBrightnessMin = 0.04, DayBrightnessDef = 0.16, DayBrightnessMax = 0.30;
        public const double DayContrastMin = 1.0, DayContrastDef = 3.5, DayContrastMax = 4.0;
        public const double ReLevelSpeedMin = 0.25, ReLevelSpeedDef = 3.9, ReLevelSpeedMax = 5.85;

        /// <summary>
        /// Example with Colour (0, 0.5, 2): Def is 25% along, so the halves apply. s = 0.5 gives
        /// 0.5, and s = 0.75 gives 0.5 + 1.5*0.5 = 1.25.
        /// </summary>
        public static double ToRaw(double s, double min, double def, double max)
        {
            s = Clamp01(s);
            double span = max - min;
            // A zero or reversed range returns min here. FromRaw returns 0 for the same range.
            if (span <= 1e-9) return min;
            // For SwingSpeed (1, 4, 4) Def is 100% along, so the mapping is linear: s = 0.5 gives
            // 2.5.
            if (IsEndStop(min, def, max))
                return min + span * s;
            if (s <= 0.5)
                return min + (def - min) * (s / 0.5);
            return def + (max - def) * ((s - 0.5) / 0.5);
        }

        public static double FromRaw(double v, double min, double def, double max)
        {
            double span = max - min;
            if (span <= 1e-9) return 0.0;
            if (IsEndStop(min, def, max))
                return Clamp01((v - min) / span);
            // Inverts ToRaw. For Colour, v = 1.25 gives 0.5 + 0.5*0.75/1.5 = 0.75, and raw values
            // outside the range clamp to 0 or 1.
            if (v <= def)
            {
                double down = def - min;
                return down <= 1e-9 ? 0.0 : Clamp01(0.5 * (v - min) / down);
            }
            double up = max - def;
            return up <= 1e-9 ? 1.0 : Clamp01(0.5 + 0.5 * (v - def) / up);
        }

        private static bool IsEndStop(double min, double def, double max)
        {
            // Called only after span has been checked as positive, so the division is defined.
            double f = (def - min) / (max - min);
            return f < EdgeGuard || f > 1.0 - EdgeGuard;
        }

        private static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
    }
}
