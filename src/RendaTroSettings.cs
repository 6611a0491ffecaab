/*
 * Holds the plugin's stored configuration as one plain object: on/off switches, monitor capture
 * and region layout, saved one- and three-screen arrangements, first-run and UI flags, the
 * parameter block for each lighting output, presets, the day/night schedule, FOV calculator inputs
 * and per-car profiles. It has no logic. Property initializers give a newly built instance its
 * defaults: every list starts empty and every parameter block comes from its CreateDefault
 * factory, so code reading a fresh instance needs no null checks there. Properties without an
 * initializer, such as CaptureSetup, the two layout snapshots and the preset and car names, start
 * null.
 */
using System.Collections.Generic;

namespace RendaTro
{
    public class RendaTroSettings
    {
        public int SettingsVersion { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public bool KeepOutputControl { get; set; }
        /// <summary>
        /// A #RRGGBB hex string.
        /// </summary>
        public string TestColorHex { get; set; } = "#FF4000";

        /// <summary>
        /// Regions, Groups and Placements start empty; Placements uses the same PhysicalPlacement
        /// type that each layout snapshot keeps its own list of.
        /// </summary>
        public List<RegionMapping> Regions { get; set; } = new List<RegionMapping>();

        public List<SegmentGroup> Groups { get; set; } = new List<SegmentGroup>();

        public List<PhysicalPlacement> Placements { get; set; } = new List<PhysicalPlacement>();

        public RendaTro.CaptureFingerprint CaptureSetup { get; set; }

        public string CaptureLayoutShape { get; set; }
        public string CaptureLayoutKeptFor { get; set; }
        public CaptureLayoutSnapshot LayoutOne { get; set; }   // last kept 1-screen arrangement
        public CaptureLayoutSnapshot LayoutThree { get; set; } // last kept 3-screen arrangement
        public bool AutoLightRefit { get; set; } = true;
        public bool AutoRealignOnCaptureChange { get; set; } = true;

        public bool FirstRunAutoDone { get; set; }
        public bool WelcomeSeen { get; set; }
        public string UpdateDismissedVersion { get; set; }
        public string ActivePresetName { get; set; }
        public string LastDrivenGame { get; set; }
        public string LastDrivenCar { get; set; }

        /// <summary>
        /// UiMode, Theme, VisualLanguage, OutputMode and OverlayMode are plain strings, not enums,
        /// so nothing in this class limits them to the values shown as defaults.
        /// </summary>
        public string UiMode { get; set; } = "Basic";
        public bool ShowWelcomeOnOpen { get; set; } = true;
        public string Theme { get; set; } = "Dark";
        public string VisualLanguage { get; set; } = "Cyclorama";
        public RendaTro.Interop.ColorParams Color { get; set; } = RendaTro.Interop.ColorParams.CreateDefault();

        public string OutputMode { get; set; } = "AutoFX";
        public string OverlayMode { get; set; } = "InPlace";
        public RendaTro.Interop.ImmersionParams Immersion { get; set; } = RendaTro.Interop.ImmersionParams.CreateDefault();
        public RendaTro.Interop.ClassicParams Classic { get; set; } = RendaTro.Interop.ClassicParams.CreateDefault();
        public RendaTro.Interop.LightCastParams LightCast { get; set; } = RendaTro.Interop.LightCastParams.CreateDefault();
        public RendaTro.Interop.FlagParams Flags { get; set; } = RendaTro.Interop.FlagParams.CreateDefault();
        public RendaTro.Interop.PitLimiterParams PitLimiter { get; set; } = RendaTro.Interop.PitLimiterParams.CreateDefault();
        public RendaTro.Interop.CabinSenseParams CabinSense { get; set; } = RendaTro.Interop.CabinSenseParams.CreateDefault();
        public RendaTro.FovCalcInputs FovCalc { get; set; } = new RendaTro.FovCalcInputs();
        public List<RendaTro.Interop.Preset> CustomPresets { get; set; } = new List<RendaTro.Interop.Preset>();
        public bool DayNightPresetsEnabled { get; set; }
        public string DayPresetName { get; set; }
        public string NightPresetName { get; set; }
        /// <summary>
        /// Minutes counted from midnight, like the day start below: 19 * 60 = 1140 is 19:00.
        /// </summary>
        public int DayNightNightStartMinutes { get; set; } = 19 * 60;
        public int DayNightDayStartMinutes { get; set; } = 7 * 60; // 7:00
        /// <summary>
        /// Given in minutes, the same unit as the two start times.
        /// </summary>
        public int DayNightTwilightMinutes { get; set; } = 90;
        /// <summary>
        /// Starts empty; the custom swatches are kept as strings.
        /// </summary>
        public List<string> CustomSwatches { get; set; } = new List<string>();
        public List<RendaTro.VehicleProfile> VehicleProfiles { get; set; } = new List<RendaTro.VehicleProfile>();
        public List<string> InteriorLampTargets { get; set; } = new List<string>();
        public List<RendaTro.Interop.LightCastPreset> CustomLightCastPresets { get; set; } = new List<RendaTro.Interop.LightCastPreset>();
        public RendaTro.Interop.LightCast2Params LightCast2 { get; set; } = RendaTro.Interop.LightCast2Params.CreateDefault();
        public RendaTro.Interop.AutoFxParams AutoFx { get; set; } = RendaTro.Interop.AutoFxParams.CreateDefault();
        public List<RendaTro.Interop.LightCast2Preset> CustomLightCast2Presets { get; set; } = new List<RendaTro.Interop.LightCast2Preset>();
        public RendaTro.Interop.IdleParams Idle { get; set; } = RendaTro.Interop.IdleParams.CreateDefault();
        public bool AutoLearnInterior { get; set; } = true;
        public bool AutoLearnGlass { get; set; } = true;
    }
}
