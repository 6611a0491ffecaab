using System.Collections.Generic;
using RendaTro.Interop;

namespace RendaTro
{
    public class RendaTroSettings
    {
        public int SettingsVersion { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public string TestColorHex { get; set; } = "#FF4000";
        public List<RegionMapping> Regions { get; set; } = new List<RegionMapping>();
        public List<SegmentGroup> Groups { get; set; } = new List<SegmentGroup>();
        // Per-segment physical geometry (editor coordinates: x/y normalized, width degrees).
        public List<PhysicalPlacement> Placements { get; set; } = new List<PhysicalPlacement>();
        public bool AutoLightRefit { get; set; } = true;
        // Presentation
        public string Theme { get; set; } = "Dark";       // "Light" | "Dark"
        public string UiMode { get; set; } = "Basic";      // "Basic" | "Full"
        // Selected visual language; persisted. Default "Cyclorama".
        public string VisualLanguage { get; set; } = "Cyclorama";
        public ColorParams Color { get; set; } = ColorParams.CreateDefault();
        /// <summary>
        /// Output mode, e.g. "Basic", "Ambient", "Effects" or "AutoFX".
        /// </summary>
        public string OutputMode { get; set; } = "AutoFX";
        public string OverlayMode { get; set; } = "InPlace"; // "InPlace" | "Docked"
        public ImmersionParams Immersion { get; set; } = ImmersionParams.CreateDefault();
        public ClassicParams Classic { get; set; } = ClassicParams.CreateDefault();
        public LightCastParams LightCast { get; set; } = LightCastParams.CreateDefault();
        public FlagParams Flags { get; set; } = FlagParams.CreateDefault();
        public PitLimiterParams PitLimiter { get; set; } = PitLimiterParams.CreateDefault();
        public CabinSenseParams CabinSense { get; set; } = CabinSenseParams.CreateDefault();
        public FovCalcInputs FovCalc { get; set; } = new FovCalcInputs();
        public List<Preset> CustomPresets { get; set; } = new List<Preset>();
        // Day/Night: opt-in paired presets. Minutes since local midnight.
        public bool DayNightPresetsEnabled { get; set; } = false;
        public int DayNightNightStartMinutes { get; set; } = 1140;
        public int DayNightDayStartMinutes { get; set; } = 420;
        public int DayNightTwilightMinutes { get; set; } = 90;
        public string DayPresetName { get; set; } = null;
        public string NightPresetName { get; set; } = null;
        public List<string> CustomSwatches { get; set; } = new List<string>();
        public List<VehicleProfile> VehicleProfiles { get; set; } = new List<VehicleProfile>();
        public string LastDrivenGame { get; set; } = null;
        public string LastDrivenCar { get; set; } = null;
        public CaptureFingerprint CaptureSetup { get; set; } = null;   // null = first run (nothing saved yet)
        public bool FirstRunAutoDone { get; set; } = false;
        public bool WelcomeSeen { get; set; } = false;
        public string ActivePresetName { get; set; } = null;
        // Interior-lamp target names. Empty by default.
        public List<string> InteriorLampTargets { get; set; } = new List<string>();
        public List<LightCastPreset> CustomLightCastPresets { get; set; } = new List<LightCastPreset>();
        public LightCast2Params LightCast2 { get; set; } = LightCast2Params.CreateDefault();
        public AutoFxParams AutoFx { get; set; } = AutoFxParams.CreateDefault();
        public List<LightCast2Preset> CustomLightCast2Presets { get; set; } = new List<LightCast2Preset>();
        public IdleParams Idle { get; set; } = IdleParams.CreateDefault();
        // Per-profile auto-learn toggles.
        public bool AutoLearnInterior { get; set; } = true;
        public bool AutoLearnGlass { get; set; } = true;
    }

    /// <summary>One remembered car's profile. Identity = (Game, Car).</summary>
    public class VehicleProfile
    {
        public string Game { get; set; }
        public string Car { get; set; }
        public string Name { get; set; }                 // friendly name for the Car-group chip
        public long LastUsedTicks { get; set; }          // most-recent car-change stamp; 0 for legacy migrated entries

        public bool[] GlassMask { get; set; }            // per-zone "is glass" truth; null = not captured
        public bool GlassAuto { get; set; }
        public LightCastParams LightCast { get; set; }
        public LightCast2Params LightCast2 { get; set; }
        public bool[] InteriorMask { get; set; }          // per-zone is-interior-lamp truth (same zone indexing as GlassMask); null = none for this car
        public byte[] CockpitWeights { get; set; }        // per-zone 0..255 cockpit-bias weight
        public bool[] GlassBase { get; set; }
        public List<MaskZone> GlassZones { get; set; }    // glass channel zones; null = none
        public bool[] InteriorBase { get; set; }
        public List<MaskZone> InteriorZones { get; set; } // interior-lamps channel zones
        public byte[] ReferenceJpeg { get; set; }         // reference image (raw JPEG bytes); null = not captured
        public string InteriorPin { get; set; } = null;
        public string InteriorSource { get; set; } = null; // null = never captured
        public bool InteriorAutoPromoted { get; set; }
        public string InteriorLearned { get; set; }
        public int InteriorLearnedN { get; set; }
        public bool InteriorLearnedHeld { get; set; }
        public byte[] AfxShotJpeg { get; set; }
        public long AfxShotTicks { get; set; }
        public long CockpitLearnedTicks { get; set; }     // 0 = never/legacy
    }

    /// <summary>The monitor configuration a setup was saved against. Lives in <c>RendaTroSettings.CaptureSetup</c>.</summary>
    public class CaptureFingerprint
    {
        public List<CaptureMonitorRecord> Monitors { get; set; } = new List<CaptureMonitorRecord>();
        public int FrameWidth { get; set; }
        public int FrameHeight { get; set; }
        public long SavedTicks { get; set; }
    }

    public class CaptureMonitorRecord
    {
        public string Name { get; set; }
        public string DeviceName { get; set; }            // raw Screen.DeviceName, e.g. "\\.\DISPLAY2"
        public string Position { get; set; }              // Left/Right/Top/Bottom/Middle
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class FovCalcInputs
    {
        public string Layout { get; set; } = "Single";    // "Single" | "Curved" | "Triple"
        public string Unit { get; set; } = "cm";          // "cm" | "in"
        public string Width { get; set; } = "";           // screen-group width, as typed text
        public string Distance { get; set; } = "";        // eyes-to-screen distance
        public string Angle { get; set; } = "";           // Triple: side-panel angle as typed text
        public string AngleMode { get; set; } = "flat";   // "flat" | "included" — how the Triple side-panel angle is read
        public string Radius { get; set; } = "";          // Curved: radius of curvature

        public bool TryComputeFov(out double fovDeg)
        {
            fovDeg = 0;
            double w, d;
            if (!TryParse(Width, out w) || w <= 0 || !TryParse(Distance, out d) || d <= 0) return false;
            if (string.Equals(Layout, "Triple", System.StringComparison.OrdinalIgnoreCase))
            {
                double theta;
                if (!TryParse(Angle, out theta)) return false;
                // "included" = the angle between the center and side panels; convert it
                // to the side panel's deviation from flat.
                double perpDeg = string.Equals(AngleMode, "included", System.StringComparison.OrdinalIgnoreCase) ? 180 - theta : theta;
                if (perpDeg < 0 || perpDeg >= 90) return false;
                double g = perpDeg * System.Math.PI / 180.0;   // angle from straight-ahead, in radians
                // Outer edge of the side panel in horizontal/forward coordinates; the
                // center monitor's edge and the side monitor's edge meet at the hinge.
                double sx = w / 2.0 + w * System.Math.Cos(g);
                double sz = d - w * System.Math.Sin(g);
                fovDeg = 2 * System.Math.Atan2(sx, sz) * 180.0 / System.Math.PI;
            }
            else if (string.Equals(Layout, "Curved", System.StringComparison.OrdinalIgnoreCase))
            {
                double rc;
                if (!TryParse(Radius, out rc) || rc <= 0) return false;
                double theta = w / 2.0 / rc;                   // arc angle from center to edge, radians
                if (theta <= 0 || theta >= System.Math.PI) return false;
                double sx = rc * System.Math.Sin(theta);
                double sz = rc * System.Math.Cos(theta) - (rc - d);
                   // edge depth: the arc's middle sits at `d`, its centre at d - rc
                fovDeg = 2 * System.Math.Atan2(sx, sz) * 180.0 / System.Math.PI;
            }
            else
            {
                fovDeg = 2 * System.Math.Atan2(w / 2.0, d) * 180.0 / System.Math.PI;
            }
            return !double.IsNaN(fovDeg) && fovDeg > 0;
        }

        static bool TryParse(string text, out double value)
        {
            return double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }

    public class PhysicalPlacement
    {
        public string Key { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Rotation { get; set; }
        public double WidthDeg { get; set; }
    }

    public class SegmentGroup
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Order { get; set; }
        public List<string> Members { get; set; } = new List<string>();
        public string Color { get; set; }                // null = default white
        public bool Uniform { get; set; } = false;       // per-group; off by default
        public bool Interior { get; set; } = false;      // true marks this group's members as interior lamps
        public bool Expanded { get; set; } = false;      // editor member-list UI state, same pattern as Color/Uniform
    }

    public class RegionMapping
    {
        public string TargetId { get; set; }             // LightCapture Id, or any non-empty string for non-capture-based groups
        public double RX { get; set; }
        public double RY { get; set; }
        public double RW { get; set; } = 1.0;
        public double RH { get; set; } = 1.0;
    }
}
