namespace RendaTro.Interop
{
    // Settings for the cabin-sensing strip.
    public class CabinSenseParams
    {
        public bool Enabled { get; set; } = false;

        // 0..1 → how much deviation maps to full brightness.
        public double Sensitivity { get; set; } = 0.5;

        public double GlowStrength { get; set; }
        public double WorldPurity { get; set; }

        // Warmup time of the per-cell reference.
        public double WarmupSeconds { get; set; } = 8.0;

        public static CabinSenseParams CreateDefault() => new CabinSenseParams();

        public CabinSenseParams Clone() => (CabinSenseParams)MemberwiseClone();
    }
}
