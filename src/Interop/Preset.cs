/*
 * Bundles a name with colour, immersion and ambiance model settings as one selectable look. Clone
 * copies each sub-object so edits stay local. BuiltIns builds a fresh list of five ready looks on
 * each call, and Look starts from the ambiance defaults and overrides only reactivity, cabin hue
 * strength, vibrance and idle brightness.
 */
using System.Collections.Generic;
using System.Drawing;

namespace RendaTro.Interop
{
    // A named snapshot of the ambiance look — the Coloration params, the
    // immersion (spatial) params and the Ambiance model params.
    // Masking zones are geometry, not a look, so presets never carry them.
    public class Preset
    {
        public string Name { get; set; }
        public ColorParams Color { get; set; }
        public ImmersionParams Immersion { get; set; }
        public AutoFxParams AutoFx { get; set; }

        // Deep-ish copy: sub-objects are cloned so editing the result never
        // reaches back into the source.
        public Preset Clone()
        {
            // Missing colour or immersion settings are replaced by defaults, but a null AutoFx
            // stays null in the copy.
            return new Preset
            {
                Name = Name,
                Color = Color?.Clone() ?? ColorParams.CreateDefault(),
                Immersion = Immersion?.Clone() ?? ImmersionParams.CreateDefault(),
                AutoFx = AutoFx?.Clone(),
            };
        }

        // Ready-made looks covering common race conditions.
        public static List<Preset> BuiltIns()
        {
            // A new list and new settings objects are built on every call, so a caller can edit
            // the presets it gets without changing the next call's result.
            return new List<Preset>
            {
                new Preset
                {
                    // The values passed to Look here equal the AutoFxParams initializers, so this
                    // ambiance part matches CreateDefault.
                    Name = "Default",
                    Color = ColorParams.CreateDefault(),
                    Immersion = ImmersionParams.CreateDefault(),
                    AutoFx = Look(reactivity: 4.0, hue: 0.5, vibrance: 3.0, idle: 0.8),
                },
                new Preset
                {
                    Name = "Night race",
                    Color = new ColorParams { Enabled = true, Saturation = 0.62, Brightness = 0.84,
                        Gamma = 1.6, BlackFloor = 0.0, BlackFloorColor = "#1F49FF",
                        AutoExposure = true, AutoExposureStrength = 0.85, AttackMs = 12, DecayMs = 48 },
                    Immersion = new ImmersionParams { Fov = 120, Spread = 20, Gain = 0.8 },
                    AutoFx = Look(reactivity: 5.2, hue: 0.6, vibrance: 3.4, idle: 0.6),
                },
                new Preset
                {
                    Name = "Day race",
                    Color = new ColorParams { Enabled = true, Saturation = 0.48, Brightness = 1.28,
                        Gamma = 1.3, BlackFloor = 0.0, BlackFloorColor = "#FFFFFF",
                        AutoExposure = false, AutoExposureStrength = 0.5, AttackMs = 30, DecayMs = 120 },
                    Immersion = new ImmersionParams { Fov = 120, Spread = 26, Gain = 0.95 },
                    AutoFx = Look(reactivity: 2.6, hue: 0.35, vibrance: 2.4, idle: 1.0),
                },
                new Preset // long session — calm
                {
                    Name = "Endurance",
                    Color = new ColorParams { Enabled = true, Saturation = 0.44, Brightness = 0.78,
                        Gamma = 1.55, BlackFloor = 0.0, BlackFloorColor = "#FFFFFF",
                        AutoExposure = true, AutoExposureStrength = 0.8, AttackMs = 60, DecayMs = 240 },
                    Immersion = new ImmersionParams { Fov = 120, Spread = 34, Gain = 0.75 },
                    AutoFx = Look(reactivity: 2.2, hue: 0.45, vibrance: 2.2, idle: 0.7),
                },
                new Preset // twitchy and colourful
                {
                    Name = "Rally",
                    Color = new ColorParams { Enabled = true, Saturation = 0.86, Brightness = 1.12,
                        Gamma = 1.25, BlackFloor = 0.0, BlackFloorColor = "#FFFFFF",
                        AutoExposure = false, AutoExposureStrength = 0.6, AttackMs = 6, DecayMs = 26 },
                    Immersion = new ImmersionParams { Fov = 120, Spread = 18, Gain = 1.0 },
                    AutoFx = Look(reactivity: 6.4, hue: 0.7, vibrance: 3.8, idle: 0.55),
                },
            };
        }

        // The Ambiance defaults plus just the look-relevant fields.
        private static AutoFxParams Look(double reactivity, double hue, double vibrance, double idle)
        {
            // Starting from CreateDefault keeps every response, day and overlay setting at its
            // default, so presets differ only in the fields set below. For example, Rally passes
            // reactivity 6.4 against the default 4.0.
            var a = AutoFxParams.CreateDefault();
            a.Reactivity = reactivity;
            // Set explicitly, so every built-in look has the cabin hue on regardless of the
            // property's initializer.
            a.CabinHueEnabled = true;
            a.CabinHueStrength = hue;
            a.CabinVibrance = vibrance;
            a.IdleBrightness = idle;
            return a;
        }
    }
}
