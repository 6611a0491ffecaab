/*
 * Holds the lighting add-on's settings as plain objects with built-in defaults, and the few pure
 * helpers that work on them. Each parameter class has a CreateDefault factory and a Clone method,
 * so callers can edit a copy without touching the original. Preset classes pair a name with one or
 * more parameter objects, and their BuiltIns methods build new instances on every call. FlagParams
 * maps each flag kind to a bit value and a per-kind spec. MaskCompositor turns normalized polygons
 * into a cell grid and resamples grids, and TestPattern maps normalized coordinates to an HSV
 * rainbow colour.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace RendaTro.Interop
{
    public class LightCastPreset // LightCast-only preset 1.13.2
    {
        public string Name { get; set; }
        public LightCastParams LightCast { get; set; }
        /// <summary>
        /// A null LightCast is replaced by LightCastParams.CreateDefault(), so a cloned preset
        /// always carries parameters; otherwise the parameters are copied through their own Clone.
        /// </summary>
        public LightCastPreset Clone() => new LightCastPreset { Name = Name, LightCast = LightCast?.Clone() ?? LightCastParams.CreateDefault() };

        /// <summary>
        /// Every call builds a new list with new parameter objects, so a caller may change the
        /// returned presets without affecting later calls.
        /// </summary>
        public static List<LightCastPreset> BuiltIns() => new List<LightCastPreset>
        {
            new LightCastPreset { Name = "Default", LightCast = LightCastParams.CreateDefault() },
            // Night City = vibrant night-racing preset.
            new LightCastPreset { Name = "Night City", LightCast = new LightCastParams { Gain = 1.0, AmbientFloor = 0.04, SourceSensitivity = 1.2, SourceFloorMul = 1.2,
                Spread = 20, CastIntensity = 1.7, SweepPersistence = 1.6, Surround = 0.7, Bounce = 0.05, PhantomDrama = 2.6, NightResponse = 0.85, NightDarken = 0.85, Saturation = 1.25, BarFan = 30, SourceCap = 7 } },
            // Daylight = soft natural preset.
            new LightCastPreset { Name = "Daylight", LightCast = new LightCastParams { Gain = 0.9, AmbientFloor = 0.12, SourceSensitivity = 0.8, SourceFloorMul = 1.8,
                Spread = 26, CastIntensity = 1.2, SweepPersistence = 0.8, Surround = 0.45, Bounce = 0.07, PhantomDrama = 0.6, NightResponse = 0.30, NightDarken = 0.40, Saturation = 1.1, BarFan = 30, SourceCap = 4 } },
            // Stadium / Floodlit = bright standing-light look.
            new LightCastPreset { Name = "Stadium / Floodlit", LightCast = new LightCastParams { Gain = 1.0, AmbientFloor = 0.08, SourceSensitivity = 1.0, SourceFloorMul = 1.4,
                Spread = 30, CastIntensity = 1.3, SweepPersistence = 1.0, Surround = 0.6, Bounce = 0.06, PhantomDrama = 1.2, NightResponse = 0.6, NightDarken = 0.6, Saturation = 1.1, BarFan = 30, SourceCap = 9 } },
            // Subtle = gentle LightCast look for mellow ambiance.
            new LightCastPreset { Name = "Subtle", LightCast = new LightCastParams { Gain = 0.7, AmbientFloor = 0.05, SourceSensitivity = 0.9, SourceFloorMul = 1.4,
                Spread = 24, CastIntensity = 1.0, SweepPersistence = 1.0, Surround = 0.4, Bounce = 0.04, PhantomDrama = 1.5, NightResponse = 0.7, NightDarken = 0.6, Saturation = 1.1, BarFan = 30, SourceCap = 5 } },
        };
    }

    // -------- LightCast 2.0 (reactive lighting engine) params --------
    public class LightCast2Params
    {
        /// <summary>
        /// Every property except DarkGate and Grayscale has an initializer, so CreateDefault gives
        /// Fov 120 and leaves those two at 0.
        /// </summary>
        public double Fov { get; set; } = 120.0;
        public double Gain { get; set; } = 1.0;
        public double AmbientFloor { get; set; } = 0.05;
        public double Spread { get; set; } = 25.0;
        public double Contrast { get; set; } = 1.8;
        public double Surround { get; set; } = 0.5;
        public double Bounce { get; set; } = 0.04;
        public double NightResponse { get; set; } = 0.6;
        public double NightDarken { get; set; } = 0.6;
        public double Saturation { get; set; } = 1.15;
        public double BarFan { get; set; } = 30.0;
		/// <summary>
		/// With the default of 0, no luma level falls below the gate.
		/// </summary>
		public double DarkGate { get; set; }       // luma below which nothing happens
		public double Grayscale { get; set; }       // 0 colour .. 1 grayscale
		public static LightCast2Params CreateDefault() => new LightCast2Params();
		/// <summary>
		/// Every member is a double, so this shallow MemberwiseClone already gives a fully
		/// independent copy.
		/// </summary>
		public LightCast2Params Clone() => (LightCast2Params)MemberwiseClone();
    }

    public class LightCast2Preset
    {
        public string Name { get; set; }
        public LightCast2Params LightCast2 { get; set; }
        /// <summary>
        /// LightCast2Params.Clone copies every value, so this copy shares nothing with the source;
        /// a null LightCast2 becomes the defaults.
        /// </summary>
        public LightCast2Preset Clone() => new LightCast2Preset { Name = Name, LightCast2 = LightCast2?.Clone() ?? LightCast2Params.CreateDefault() };

        /// <summary>
        /// None of these presets sets Fov, DarkGate or Grayscale, so all of them keep 120, 0 and 0.
        /// </summary>
        public static List<LightCast2Preset> BuiltIns() => new List<LightCast2Preset>
        {
            new LightCast2Preset { Name = "Default", LightCast2 = LightCast2Params.CreateDefault() },
            new LightCast2Preset { Name = "Night Cabin", LightCast2 = new LightCast2Params { Gain = 1.0, AmbientFloor = 0.03, Spread = 22, Contrast = 2.4, Surround = 0.6, Bounce = 0.04, NightResponse = 0.85, NightDarken = 0.85, Saturation = 1.2, BarFan = 30 } },
            new LightCast2Preset { Name = "Bright Reflections", LightCast2 = new LightCast2Params { Gain = 1.2, AmbientFloor = 0.08, Spread = 28, Contrast = 3.0, Surround = 0.55, Bounce = 0.06, NightResponse = 0.50, NightDarken = 0.50, Saturation = 1.15, BarFan = 30 } },
            new LightCast2Preset { Name = "Subtle Glow", LightCast2 = new LightCast2Params { Gain = 0.8, AmbientFloor = 0.04, Spread = 26, Contrast = 1.2, Surround = 0.4, Bounce = 0.03, NightResponse = 0.7, NightDarken = 0.6, Saturation = 1.1, BarFan = 30 } },
        };
    }

    /// <summary>
    /// Off by default; when enabled it carries a hex colour and a brightness.
    /// </summary>
    public class IdleParams
    {
        public bool Enabled { get; set; } = false;
        public string ColorHex { get; set; } = "#1030FF";
        public double Brightness { get; set; } = 0.30;
        public static IdleParams CreateDefault() => new IdleParams();
        /// <summary>
        /// The members are a bool, a double and an immutable string, so a shallow copy is
        /// independent.
        /// </summary>
        public IdleParams Clone() => (IdleParams)MemberwiseClone();
    }

	// ---------------------------------------------------------------------------------
	// Reactive strip flags: one spec per kind (Yellow / Blue / Orange / Black / Checkered / White / Green),
	// each with its own On switch, Color, Style and Speed. Clone-based persistence.

	public class FlagSpec
	{
		/// <summary>
		/// GetSpec matches specs by this value, so each kind should appear in Specs only once; a
		/// duplicate after the first is never returned.
		/// </summary>
		public FlagKind Kind { get; set; } = FlagKind.Yellow;
		public bool On { get; set; } = true;
		public string Color { get; set; } = "#FFFFFF";        // hex #RRGGBB
		public FlagStyle Style { get; set; } = FlagStyle.Blink;
		public double Speed { get; set; } = 2.0;
		/// <summary>
		/// All members are value types or strings, so the copy can be edited freely.
		/// </summary>
		public FlagSpec Clone() => (FlagSpec)MemberwiseClone();
	}

	/// <summary>
	/// Global switches for the flag lights, plus one FlagSpec per kind; a kind's bit comes from
	/// BitFor and its spec from GetSpec, both looked up by kind.
	/// </summary>
	public class FlagParams
	{
		public bool Enabled { get; set; } = true;
		public double Brightness { get; set; } = 0.05;
		public bool GreenFlashOnStart { get; set; } = true; // one-shot green on entering driving
		public double GreenFlashSeconds { get; set; } = 2.0;

		/// <summary>
		/// Each kind has its own power of two, so several active flags can be OR-ed into one int
		/// and tested separately; for example Yellow and Blue together give 3.
		/// </summary>
		public const int BitYellow = 1;
		public const int BitBlue = 2;
		public const int BitGreen = 4;
		public const int BitWhite = 8;
		public const int BitOrange = 16;
		public const int BitBlack = 32;
		public const int BitCheckered = 64;

		/// <summary>
		/// Any kind not listed falls to the default case and returns 0, which sets no bit in a
		/// mask.
		/// </summary>
		public static int BitFor(FlagKind kind) {
			switch (kind) {
				case FlagKind.Yellow: return BitYellow;
				case FlagKind.Blue: return BitBlue;
				case FlagKind.Green: return BitGreen;
				case FlagKind.White: return BitWhite;
				case FlagKind.Orange: return BitOrange;
				case FlagKind.Black: return BitBlack;
				case FlagKind.Checkered: return BitCheckered;
				default: return 0;
			}
		}

		/// <summary>
		/// The initializer runs for each instance, so every FlagParams owns its own list rather
		/// than sharing one.
		/// </summary>
		public List<FlagSpec> Specs { get; set; } = DefaultSpecs();

		// Priority order for multiple simultaneous flags.
		public static readonly FlagKind[] Priority = new[] {
			FlagKind.Checkered, FlagKind.Black, FlagKind.Orange, FlagKind.Yellow, FlagKind.Blue, FlagKind.White, FlagKind.Green };

		/// <summary>
		/// Linear scan that skips null entries and returns the first spec of the requested kind; it
		/// returns null when Specs is null or has no such kind, so callers must handle null.
		/// </summary>
		public FlagSpec GetSpec(FlagKind kind) {
			if (Specs == null) return null;
			for (int i = 0; i < Specs.Count; i++) if (Specs[i] != null && Specs[i].Kind == kind) return Specs[i];
			return null;
		}

		/// <summary>
		/// One entry per kind; list order does not matter, because lookups match by Kind. White is
		/// the only kind off by default, and Checkered the only one using the Pattern style.
		/// </summary>
		private static List<FlagSpec> DefaultSpecs() => new List<FlagSpec> {
			new FlagSpec { Kind = FlagKind.Yellow,    On = true,  Color = "#FFC800", Style = FlagStyle.Blink,   Speed = 2 },
			new FlagSpec { Kind = FlagKind.Blue,      On = true,  Color = "#1E64FF", Style = FlagStyle.Blink,   Speed = 2 },
			new FlagSpec { Kind = FlagKind.Orange,    On = true,  Color = "#FF5A00", Style = FlagStyle.Blink,   Speed = 2 },
			new FlagSpec { Kind = FlagKind.Black,     On = true,  Color = "#FF0000", Style = FlagStyle.Blink,   Speed = 2 },
			new FlagSpec { Kind = FlagKind.Checkered, On = true,  Color = "#FFFFFF", Style = FlagStyle.Pattern, Speed = 1.5 },
			new FlagSpec { Kind = FlagKind.White,     On = false, Color = "#FFFFFF", Style = FlagStyle.Solid,   Speed = 2 },
			new FlagSpec { Kind = FlagKind.Green,     On = true,  Color = "#00C800", Style = FlagStyle.Pulse,   Speed = 2 },
		};

		public static FlagParams CreateDefault() => new FlagParams();
		/// <summary>
		/// MemberwiseClone alone would leave both objects sharing one Specs list, so a new list is
		/// built from per-spec clones, keeping null entries in their places; a null Specs stays
		/// null in the copy.
		/// </summary>
		public FlagParams Clone() { var c = (FlagParams)MemberwiseClone(); if (Specs != null) { c.Specs = new List<FlagSpec>(Specs.Count); foreach (var s in Specs) c.Specs.Add(s == null ? null : s.Clone()); } return c; }
	}

	// ---------------------------------------------------------------------------------
	// Pit-limiter indicator: lights the strip while the pit limiter is active.

	public class PitLimiterParams
	{
		public bool Enabled { get; set; } = true;
		public string Color { get; set; } = "#00B4FF";
		public double Brightness { get; set; } = 0.05;
		public FlagStyle Style { get; set; } = FlagStyle.Blink;
		public double Speed { get; set; } = 4.0;
		public static PitLimiterParams CreateDefault() => new PitLimiterParams();
		/// <summary>
		/// Only value types and a string, so a shallow copy is independent.
		/// </summary>
		public PitLimiterParams Clone() => (PitLimiterParams)MemberwiseClone();
	}

	// ---------------- Cabin Sense ----------------
	public class CabinSenseParams
	{
		public bool Enabled { get; set; } = false;   // opt-in
		public double Sensitivity { get; set; } = 0.5;  // reach at full warmup
		public double GlowStrength { get; set; } = 0.0;  // informational: how bright the cabin glows (ramp level)
		public double WorldPurity { get; set; } = 0.0;   // informational: chroma headroom left to the world (0..1)
		public double WarmupSeconds { get; set; } = 8.0; // seconds from frame 1 to full sensitivity
		public static CabinSenseParams CreateDefault() => new CabinSenseParams();
		public CabinSenseParams Clone() => (CabinSenseParams)MemberwiseClone();
	}

	// ---------------------------------------------------------------------------------
	// Sculpted zone mask: polygon regions (normalized frame 0..1, y down),
	// combined with include/exclude onto a caller-supplied base layer. Fully headless (no UI).

	public class MaskPoint
	{
		public double X { get; set; }
		public double Y { get; set; }
	}

	public class MaskZone
	{
		public bool Exclude { get; set; } // false = include sensing; true = exclude
		/// <summary>
		/// Starts empty; Compose skips zones with fewer than three points, and both Compose and
		/// CloneZones tolerate a null list.
		/// </summary>
		public List<MaskPoint> Points { get; set; } = new List<MaskPoint>();
	}

	// Pure normalized point-in-polygon mask compositor.
	public static class MaskCompositor
	{
		// Build a cols*rows boolean mask. Each cell centre is tested against every zone (normalized 0..1);
		// include zones set cells, exclude zones clear them. baseLayer==null -> start all false.
		public static bool[] Compose(bool[] baseLayer, IList<MaskZone> zones, int cols, int rows)
		{
			// Math.Max turns a negative product into an empty mask; for example, cols -2 and rows
			// 3 give n 0.
			int n = Math.Max(0, cols * rows);
			var mask = new bool[n];
			// The base layer is copied only when its length matches exactly; otherwise it is
			// ignored and every cell starts false. The caller's array is never written.
			if (baseLayer != null && baseLayer.Length == n) Array.Copy(baseLayer, mask, n);
			// With no zones, or an empty grid, the result is just the copied base layer.
			if (zones == null || zones.Count == 0 || n == 0) return mask;
			for (int row = 0; row < rows; row++)
			{
				// Cells are tested at their centres; with rows 4, row 0 tests y 0.125 and row 3
				// tests y 0.875.
				double py = (row + 0.5) / rows;
				for (int col = 0; col < cols; col++)
				{
					double px = (col + 0.5) / cols;
					int idx = row * cols + col;
					// Zones are applied in list order, and the last zone containing the cell
					// decides it. An include zone listed after an exclude zone switches the
					// overlapping cells back on.
					for (int z = 0; z < zones.Count; z++)
					{
						var zone = zones[z];
						// A zone with fewer than three points has no area, so it is skipped.
						if (zone == null || zone.Points == null || zone.Points.Count < 3) continue;
						if (PointInPolygon(zone.Points, px, py)) mask[idx] = !zone.Exclude;
					}
				}
			}
			return mask;
		}

		// Resample a mask bitmap (any aspect) onto a cols*rows mask via simple nearest-neighbor.
		public static bool[] ResampleNearest(bool[] src, int srcCols, int srcRows, int dstCols, int dstRows)
		{
			// A non-positive destination size gives null, not an empty array, so callers must
			// check for null.
			if (dstCols <= 0 || dstRows <= 0) return null;
			var dst = new bool[dstCols * dstRows];
			// When the source is missing or its length does not equal srcCols*srcRows, the result
			// is an all-false grid of the destination size.
			if (src == null || srcCols <= 0 || srcRows <= 0 || src.Length != srcCols * srcRows) return dst;
			for (int dr = 0; dr < dstRows; dr++)
			{
				// Maps the destination cell centre into source rows; with dstRows 2 and srcRows 5,
				// row 0 reads source row 1 (1.25) and row 1 reads source row 3 (3.75).
				int sr = (int)((dr + 0.5) / dstRows * srcRows);
				// Keeps the index in range even if floating-point rounding lands on srcRows.
				if (sr >= srcRows) sr = srcRows - 1;
				for (int dc = 0; dc < dstCols; dc++)
				{
					int sc = (int)((dc + 0.5) / dstCols * srcCols);
					if (sc >= srcCols) sc = srcCols - 1;
					dst[dr * dstCols + dc] = src[sr * srcCols + sc];
				}
			}
			return dst;
		}

		/// <summary>
		/// Deep copy of every zone and point, so edits to the copy never reach the source; null
		/// input gives null.
		/// </summary>
		public static List<MaskZone> CloneZones(IList<MaskZone> zones)
		{
			if (zones == null) return null;
			var copy = new List<MaskZone>(zones.Count);
			foreach (var z in zones)
			{
				// Null zones are dropped, so the copy can be shorter than the input and indices
				// after a null entry shift down.
				if (z == null) continue;
				// A null Points list becomes an empty list in the copy.
				var zc = new MaskZone { Exclude = z.Exclude, Points = new List<MaskPoint>() };
				if (z.Points != null) for (int i = 0; i < z.Points.Count; i++) zc.Points.Add(new MaskPoint { X = z.Points[i].X, Y = z.Points[i].Y });
				copy.Add(zc);
			}
			return copy;
		}

		// Ray-cast (even-odd) in normalized coords. Closed-loop safe (wraps last->first).
		private static bool PointInPolygon(List<MaskPoint> pts, double x, double y)
		{
			// Casts a ray from the point towards +x and flips inside at each edge it crosses
			// (even-odd rule); for example, the square (0,0),(1,0),(1,1),(0,1) tested at (0.5,0.5)
			// crosses only the edge at x 1, giving true.
			bool inside = false;
			// j trails i, starting at the last point, so the first edge runs from the last point
			// to the first and closes the polygon.
			int j = pts.Count - 1;
			for (int i = 0; i < pts.Count; j = i++)
			{
				double xi = pts[i].X, yi = pts[i].Y;
				double xj = pts[j].X, yj = pts[j].Y;
				// Strict comparisons count a vertex lying exactly at the ray's y on one side only,
				// so it is not counted twice. An edge passes this test only when yi and yj differ,
				// so the division below never divides by zero.
				bool crosses = (yi > y) != (yj > y);
				if (crosses)
				{
					double xIntersect = (xj - xi) * (y - yi) / (yj - yi) + xi;
					if (x < xIntersect) inside = !inside;
				}
			}
			return inside;
		}
	}

	public class Preset
	{
		public string Name { get; set; }
		public ColorParams Color { get; set; }
		public ImmersionParams Immersion { get; set; }
		public AutoFxParams AutoFx { get; set; }   // 1.17.0

		/// <summary>
		/// Color and Immersion fall back to their defaults when null, but AutoFx stays null, so
		/// code reading a cloned preset must handle a missing AutoFx.
		/// </summary>
		public Preset Clone() => new Preset
		{
			Name = Name,
			Color = Color?.Clone() ?? ColorParams.CreateDefault(),
			Immersion = Immersion?.Clone() ?? ImmersionParams.CreateDefault(),
			AutoFx = AutoFx?.Clone(),
		};

		/// <summary>
		/// Built fresh on every call, and every built-in gets its AutoFx through Look, so none of
		/// them has a null AutoFx.
		/// </summary>
		public static List<Preset> BuiltIns() => new List<Preset>
		{
			new Preset { Name = "Default", Color = ColorParams.CreateDefault(), Immersion = ImmersionParams.CreateDefault(), AutoFx = Look(4,0.5,3.0,0.8) },
			new Preset { Name = "Night race",
				Color = new ColorParams { Enabled = true, Saturation = 0.62, Brightness = 0.84, Gamma = 1.6, BlackFloor = 0, BlackFloorColor = "#1F49FF", AutoExposure = true, AutoExposureStrength = 0.85, AttackMs = 12, DecayMs = 48 },
				Immersion = new ImmersionParams { Fov = 120, Spread = 20, Gain = 0.8 },
				AutoFx = Look(5.2,0.6,3.4,0.6) },
			new Preset { Name = "Day race",
				Color = new ColorParams { Enabled = true, Saturation = 0.48, Brightness = 1.28, Gamma = 1.3, BlackFloor = 0, BlackFloorColor = "#FFFFFF", AutoExposure = false, AutoExposureStrength = 0.5, AttackMs = 30, DecayMs = 120 },
				Immersion = new ImmersionParams { Fov = 120, Spread = 26, Gain = 0.95 },
				AutoFx = Look(2.6,0.35,2.4,1.0) },
			new Preset { Name = "Endurance",
				Color = new ColorParams { Enabled = true, Saturation = 0.44, Brightness = 0.78, Gamma = 1.55, BlackFloor = 0, BlackFloorColor = "#FFFFFF", AutoExposure = true, AutoExposureStrength = 0.8, AttackMs = 60, DecayMs = 240 },
				Immersion = new ImmersionParams { Fov = 120, Spread = 34, Gain = 0.75 },
				AutoFx = Look(2.2,0.45,2.2,0.7) },
			new Preset { Name = "Rally",
				Color = new ColorParams { Enabled = true, Saturation = 0.86, Brightness = 1.12, Gamma = 1.25, BlackFloor = 0, BlackFloorColor = "#FFFFFF", AutoExposure = false, AutoExposureStrength = 0.6, AttackMs = 6, DecayMs = 26 },
				Immersion = new ImmersionParams { Fov = 120, Spread = 18, Gain = 1.0 },
				AutoFx = Look(6.4,0.7,3.8,0.55) },
		};

		/// <summary>
		/// Starts from AutoFxParams defaults and overrides four values. Look(4,0.5,3.0,0.8), used
		/// by Default, matches those defaults exactly, so the Default preset's AutoFx equals
		/// CreateDefault().
		/// </summary>
		private static AutoFxParams Look(double reactivity, double hue, double vibrance, double idle)
		{
			var a = AutoFxParams.CreateDefault();
			a.Reactivity = reactivity;
			a.CabinHueEnabled = true;
			a.CabinHueStrength = hue;
			a.CabinVibrance = vibrance;
			a.IdleBrightness = idle;
			return a;
		}
	}


	// Deterministic 2D colour map for the test pattern (rainbow hue across x, vertical
	// brightness falloff).
	public static class TestPattern
	{
		// nx,ny in 0..1. Hue sweeps 0..360 along x; sat=1 across; brightness falls with ny.
		public static void ColorAt(double nx, double ny, out byte r, out byte g, out byte b)
		{
			// Clamping makes coordinates outside 0..1 take the colour of the nearest edge.
			if (nx < 0) nx = 0; else if (nx > 1) nx = 1;
			if (ny < 0) ny = 0; else if (ny > 1) ny = 1;
			// Hue runs from 0 to 360 across x, and HsvToRgb wraps 360 to 0, so both side edges are
			// the same red. Value falls from 1 at the top to 0.45 at the bottom; for example, nx
			// 0.5 and ny 1 give hue 180 and v 0.45, which yields RGB (0,115,115).
			double h = nx * 360.0;
			double v = 1.0 - 0.55 * ny; // luma falloff top->bottom
			HsvToRgb(h, 1.0, v, out r, out g, out b);
		}

		private static void HsvToRgb(double hue, double sat, double val, out byte r, out byte g, out byte b)
		{
			// Wraps any hue into 0 up to but not including 360, negatives included; for example,
			// -30 becomes 330.
			hue = ((hue % 360) + 360) % 360;
			double c = val * sat;
			// c is the largest channel, and x is the middle channel that rises and falls within
			// each 60-degree sector.
			double x = c * (1 - Math.Abs(((hue / 60) % 2) - 1));
			// m lifts all channels equally and is 0 at full saturation, which is what ColorAt
			// always passes.
			double m = val - c;
			double rr, gg, bb;
			if (hue < 60) { rr = c; gg = x; bb = 0; }
			else if (hue < 120) { rr = x; gg = c; bb = 0; }
			else if (hue < 180) { rr = 0; gg = c; bb = x; }
			else if (hue < 240) { rr = 0; gg = x; bb = c; }
			else if (hue < 300) { rr = x; gg = 0; bb = c; }
			else { rr = c; gg = 0; bb = x; }
			// With ColorAt's inputs each channel stays within 0..1 before scaling, so the rounded
			// results fit a byte.
			r = (byte)Math.Round((rr + m) * 255.0);
			g = (byte)Math.Round((gg + m) * 255.0);
			b = (byte)Math.Round((bb + m) * 255.0);
		}
	}

	// ---- Auto Light FX (1.17.0): one master + an interior blend ----
	public class AutoFxParams
	{
		public bool CabinHueEnabled { get; set; } = true;
		public double CabinHueStrength { get; set; } = 0.50;   // 0 = follows track+colour, 1 = follows interior
		public double CabinVibrance { get; set; } = 3.0;       // tint saturation boost
		public string CabinHueColor { get; set; } = "#1660BE"; // optional target hex
		public double IdleBrightness { get; set; } = 0.8;     // lifts the idle/pause edges (1.17.1b fix)
		public bool CabinHueManual { get; set; } = false; // 1.17.1: true once the user sets the colour by hand
		public bool FitBarsToScreen { get; set; } = true; // 1.17.2: edge bars fit the projector screen height
		public bool ShowMaskOverlay { get; set; } = true;  // 1.17.9a
		public bool ShowZoneOverlay { get; set; } = true;  // 1.17.9b: pixel-view zone overlay
		public bool ShowBarOverlay { get; set; } = true;   // 1.17.9b: pixel-view bar outline + fan
		public bool GeometricMask { get; set; } = true;   // 1.17.10: drive sensing from the drawn bars
		public string DefaultInteriorColor { get; set; }   // claimed interior colour (preset/recommended), before any sampled colour
		public string SampleRegion { get; set; } = "Whole"; // 1.17.12: single-region manual override point
		public double Reactivity { get; set; } = 4.0;        // how strongly brightness responds to the track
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
		/// Every property is a value type or string, so this shallow copy is independent;
		/// Preset.Clone relies on it.
		/// </summary>
		public AutoFxParams Clone() => (AutoFxParams)MemberwiseClone();
    }

}
