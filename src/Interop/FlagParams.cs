/*
 * Collects flag lighting settings: global switches, a list of per-flag specs looked up by kind
 * through GetSpec, a static priority order, and one bit per flag kind for building combined flag
 * masks. Clone duplicates the spec list so edits to a copy's list stay out of the original.
 */
using System.Collections.Generic;

namespace RendaTro.Interop
{
    // Flag lighting settings: master switches plus one spec per flag.
    public class FlagParams
    {
        /// <summary>
        /// Each flag gets a distinct power of two, so several can be OR-ed into one int and tested
        /// with AND; for example, Checkered is bit 6, value 64.
        /// </summary>
        public const int BitYellow   = 1 << 0;
        public const int BitBlue     = 1 << 1;
        public const int BitGreen    = 1 << 2;
        public const int BitWhite    = 1 << 3;
        public const int BitOrange   = 1 << 4;
        public const int BitBlack    = 1 << 5;
        public const int BitCheckered = 1 << 6;

        public static int BitFor(FlagKind kind)
        {
            switch (kind)
            {
                case FlagKind.Yellow:    return BitYellow;
                case FlagKind.Blue:      return BitBlue;
                case FlagKind.Green:     return BitGreen;
                case FlagKind.White:     return BitWhite;
                case FlagKind.Orange:    return BitOrange;
                case FlagKind.Black:     return BitBlack;
                case FlagKind.Checkered: return BitCheckered;
                // Kinds not listed above map to 0, which sets no bit in a mask.
                default:                 return 0;
            }
        }

        public bool Enabled { get; set; } = true;
        public double Brightness { get; set; } = 0.05;
        public bool GreenFlashOnStart { get; set; } = true;
        public double GreenFlashSeconds { get; set; } = 2.0;

        // Spec for the given flag, or null when none is configured.
        public FlagSpec GetSpec(FlagKind kind)
        {
            // A linear scan that returns the first match, so with duplicate kinds only the
            // earliest entry is ever used. A null list or null entries are passed over.
            if (Specs != null)
                for (int i = 0; i < Specs.Count; i++)
                    if (Specs[i] != null && Specs[i].Kind == kind) return Specs[i];
            return null;
        }

        public List<FlagSpec> Specs { get; set; } = DefaultSpecs();

        /// <summary>
        /// List order here does not matter for lookups, since GetSpec searches by kind; precedence
        /// between flags is kept separately in Priority.
        /// </summary>
        static List<FlagSpec> DefaultSpecs()
        {
            // Every flag starts on except white.
            return new List<FlagSpec>
            {
                new FlagSpec { Kind = FlagKind.Yellow,    On = true,  Color = "#FFC800", Style = FlagStyle.Blink, Speed = 2.0 },
                new FlagSpec { Kind = FlagKind.Blue,      On = true,  Color = "#1E64FF", Style = FlagStyle.Blink, Speed = 2.0 },
                new FlagSpec { Kind = FlagKind.Orange,    On = true,  Color = "#FF5A00", Style = FlagStyle.Blink, Speed = 2.0 },
                new FlagSpec { Kind = FlagKind.Black,     On = true,  Color = "#FF0000", Style = FlagStyle.Blink, Speed = 2.0 },
                new FlagSpec { Kind = FlagKind.Checkered, On = true,  Color = "#FFFFFF", Style = FlagStyle.Pattern, Speed = 1.5 },
                new FlagSpec { Kind = FlagKind.White,     On = false, Color = "#FFFFFF", Style = FlagStyle.Solid, Speed = 2.0 },
                new FlagSpec { Kind = FlagKind.Green,     On = true,  Color = "#00C800", Style = FlagStyle.Pulse, Speed = 2.0 },
            };
        }

        // Priority order, highest first.
        public static readonly FlagKind[] Priority = new[]
        {
            FlagKind.Checkered,
            FlagKind.Black,
            FlagKind.Orange,
            FlagKind.Yellow,
            FlagKind.Blue,
            FlagKind.White,
            FlagKind.Green,
        };

        public static FlagParams CreateDefault() => new FlagParams();

        public FlagParams Clone()
        {
            var c = (FlagParams)MemberwiseClone();
            if (Specs != null)
            {
                // A fresh list keeps the copy from sharing the original's list. Each entry is
                // replaced by its own Clone result, and null entries stay null.
                c.Specs = new List<FlagSpec>(Specs.Count);
                foreach (var s in Specs) c.Specs.Add(s?.Clone());
            }
            return c;
        }
    }
}
