/*
 * Holds the pit limiter indicator's settings as properties with defaults. CreateDefault returns
 * those defaults and Clone makes a memberwise copy.
 */
namespace RendaTro.Interop
{
    // Pit speed limiter indicator: colour, brightness and blink style.
    public class PitLimiterParams
    {
        public bool Enabled { get; set; } = true;
        public string Color { get; set; } = "#00B4FF";
        public double Brightness { get; set; } = 0.05;
        public FlagStyle Style { get; set; } = FlagStyle.Blink;
        public double Speed { get; set; } = 4.0;

        public static PitLimiterParams CreateDefault() => new PitLimiterParams();

        public PitLimiterParams Clone() => (PitLimiterParams)MemberwiseClone();
    }
}
