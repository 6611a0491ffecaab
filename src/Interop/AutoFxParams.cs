/*
 * Holds the ambiance model's tunable values as settable properties with initializers, so a new
 * instance, which CreateDefault returns, already carries the full default look. Clone copies it
 * for independent editing.
 */
namespace RendaTro.Interop
{
    // Ambiance model settings: cabin hue, overlays, sampling, response and
    // day-time behaviour.
    public class AutoFxParams
    {
        /// <summary>
        /// These two have no initializer, so they start as false and null, unlike every property
        /// below.
        /// </summary>
        public bool CabinHueManual { get; set; }
        public string DefaultInteriorColor { get; set; }

        public bool CabinHueEnabled { get; set; } = true;
        public double CabinHueStrength { get; set; } = 0.5;
        public double CabinVibrance { get; set; } = 3.0;
        public string CabinHueColor { get; set; } = "#1660BE";
        public double IdleBrightness { get; set; } = 0.8;

        public bool FitBarsToScreen { get; set; } = true;
        public bool ShowMaskOverlay { get; set; } = true;
        public bool ShowZoneOverlay { get; set; } = true;
        public bool ShowBarOverlay { get; set; } = true;
        public bool GeometricMask { get; set; } = true;
        public string SampleRegion { get; set; } = "Whole";

        public double Reactivity { get; set; } = 4.0;

        public bool ResponseLab { get; set; } = true;
        public double ResponseTriggerLo { get; set; } = 1.6;
        public double ResponseTriggerHi { get; set; } = 5.0;
        public double ResponseSpeed { get; set; } = 4.0;
        public double ResponseSustain { get; set; } = 1.0;

        public bool DayResponse { get; set; } = true;
        public double DayBrightness { get; set; } = 0.16;
        public double DayContrast { get; set; } = 3.5;
        public double DayAdapt { get; set; } = 3.9;

        public static AutoFxParams CreateDefault() => new AutoFxParams();

        /// <summary>
        /// A memberwise copy is enough because every property is a bool, double or string, so
        /// changing the copy never alters the source.
        /// </summary>
        public AutoFxParams Clone() => (AutoFxParams)MemberwiseClone();
    }
}
