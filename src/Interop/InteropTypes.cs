/*
 * The value types the adapter trades with the plug-in, the settings page and the health checks:
 * the per-mode parameter objects (each with CreateDefault and Clone, like the ones in
 * DataModels.cs), read regions, lamps, device liveness, capture sources and selection, the screens
 * and their layout, and what the other outputs read as.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RendaTro.Interop
{
    // ---- Coloration: brightness, saturation, gamma, auto-exposure, attack/decay easing ----
    public class ColorParams
    {
        public bool Enabled { get; set; } = true;
        public double Saturation { get; set; } = 0.5;           // Richness dial centre
        public double Brightness { get; set; } = 1.0;           // Brightness dial centre
        public double Gamma { get; set; } = 1.4;
        public double BlackFloor { get; set; } = 0.0;
        public string BlackFloorColor { get; set; } = "#FFFFFF";
        public bool AutoExposure { get; set; } = true;
        public double AutoExposureStrength { get; set; } = 0.7;
        public double AutoExposureTarget { get; set; } = 0.35;  // scene luma auto-exposure aims for
        public double MaxExposureGain { get; set; } = 3.0;
        public double AttackMs { get; set; } = 15.0;            // Smoothing dial centre
        public double DecayMs { get; set; } = 60.0;
        public static ColorParams CreateDefault() => new ColorParams();
        public ColorParams Clone() => (ColorParams)MemberwiseClone();
    }

    // ---- Classic: dynamics / bounce / solo falloff ----
    public class ClassicParams
    {
        public double Dynamics { get; set; } = 1.0;
        public double Bounce { get; set; } = 0.0;
        public double SoloFalloff { get; set; } = 0.5;
        public static ClassicParams CreateDefault() => new ClassicParams();
        public ClassicParams Clone() => (ClassicParams)MemberwiseClone();
    }

    // ---- Immersion: azimuth-binned spatial field ----
    public class ImmersionParams
    {
        public double Fov { get; set; } = 120.0;
        public double Spread { get; set; } = 20.0;              // v2 recalibration
        public double Gain { get; set; } = 1.0;
        public double Surround { get; set; } = 0.5;
        public double PassBy { get; set; } = 0.5;
        public double Bounce { get; set; } = 0.05;
        public double BarFan { get; set; } = 30.0;
        public double NightBoost { get; set; } = 0.5;
        public double Dynamics { get; set; } = 1.0;
        public double SoloFalloff { get; set; } = 0.5;
        public static ImmersionParams CreateDefault() => new ImmersionParams();
        public ImmersionParams Clone() => (ImmersionParams)MemberwiseClone();
    }

    // ---- Light Cast: spatial-field (directional ray-casting) source map ----
    public class LightCastParams
    {
        public double Fov { get; set; } = 120.0;
        public double Gain { get; set; } = 1.0;
        public double AmbientFloor { get; set; } = 0.05;
        public double SourceSensitivity { get; set; } = 1.0;
        public double SourceFloorMul { get; set; } = 1.5;
        public double Spread { get; set; } = 12.0;              // v-upgrade recalibration
        public double CastIntensity { get; set; } = 1.3;
        public double SweepPersistence { get; set; } = 1.0;
        public double Surround { get; set; } = 0.5;
        public double Bounce { get; set; } = 0.05;
        public double PhantomDrama { get; set; } = 1.5;
        public double NightResponse { get; set; } = 0.6;
        public double NightDarken { get; set; } = 0.6;
        public double Saturation { get; set; } = 1.15;
        public double BarFan { get; set; } = 30.0;
        public int SourceCap { get; set; } = 6;
        public double Grayscale { get; set; }                   // 0 colour .. 1 grayscale
        public bool StrictLocal { get; set; }
        public static LightCastParams CreateDefault() => new LightCastParams();
        public LightCastParams Clone() => (LightCastParams)MemberwiseClone();
    }

    /// <summary>One read region: which target it drives and where on the frame it reads (0..1).</summary>
    public class RegionInfo
    {
        public string TargetId { get; set; }
        public string DeviceName { get; set; }
        public string Title { get; set; }
        public int BarIndex { get; set; }
        public int SegIndex { get; set; }
        public int EffectIndex { get; set; }
        public double RX { get; set; }
        public double RY { get; set; }
        public double RW { get; set; }
        public double RH { get; set; }
    }

    /// <summary>One colour for one segment, matched by segment name.</summary>
    public class SegmentColor
    {
        public SegmentColor(string targetId, byte r, byte g, byte b) { TargetId = targetId; R = r; G = g; B = b; }
        public string TargetId { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
    }

    /// <summary>A lamp SimuLight knows, with its segment names.</summary>
    public class LampHandle
    {
        public string Name { get; set; }
        public string TypeName { get; set; }
        public bool IsConnected { get; set; }
        public bool IsEnabled { get; set; }
        public List<string> Segments { get; set; } = new List<string>();
    }

    public class DeviceLiveness
    {
        public string DeviceId { get; set; }
        public string Name { get; set; }
        public bool Connected { get; set; }
    }

    public class CaptureSourceInfo
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public bool IsCurrent { get; set; }
    }

    /// <summary>One screen: its device key, names, bounds and where it sits in the row.</summary>
    public class MonitorInfo
    {
        public string Key { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        public string Serial { get; set; }
        public string Location { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool IsPrimary { get; set; }
        public bool Attached { get; set; }
        public string Position { get; set; }
        public string SizeText => Width + "×" + Height;
    }

    /// <summary>The capture mode, the screens it names and the attached screens it resolves to.</summary>
    public class CaptureSelection
    {
        public string Mode { get; set; }
        public List<MonitorInfo> Chosen { get; set; } = new List<MonitorInfo>();
        public List<MonitorInfo> Resolved { get; set; } = new List<MonitorInfo>();
        public int Missing => Chosen.Count(m => !m.Attached);
    }

    public class CaptureProbe
    {
        public bool Available { get; set; }
        public bool ScreenCaptureOn { get; set; }
        public bool OutputOn { get; set; }
        public CaptureSelection Selection { get; set; }
        public int FrameWidth { get; set; }
        public int FrameHeight { get; set; }
    }

    /// <summary>An LED layer another plug-in put on SimuLight's stack.</summary>
    public class OtherOutputLayer
    {
        public string Name { get; set; }
        public string Source { get; set; }
        public bool Running { get; set; }
    }

    public class OtherOutputsProbe
    {
        public List<OtherOutputLayer> Layers { get; set; } = new List<OtherOutputLayer>();
        /// <summary>Light segments that read the effects output without BrilaZo routing them.</summary>
        public int SegmentsRoutedElsewhere { get; set; }
    }

    /// <summary>Pure geometry over screen lists: bounds, the main row, gaps and a short description.</summary>
    public static class MonitorLayout
    {
        /// <summary>The rectangle around all the screens; all zero for none.</summary>
        public static void Bounds(IEnumerable<MonitorInfo> screens, out int left, out int top, out int width, out int height)
        {
            var list = (screens ?? Enumerable.Empty<MonitorInfo>()).Where(m => m != null).ToList();
            if (list.Count == 0) { left = top = width = height = 0; return; }
            left = list.Min(m => m.X);
            top = list.Min(m => m.Y);
            width = list.Max(m => m.X + m.Width) - left;
            height = list.Max(m => m.Y + m.Height) - top;
        }

        /// <summary>The screens left to right as sizes, e.g. "1920×1080 + 1920×1080"; "(none)" for none.</summary>
        public static string Describe(IEnumerable<MonitorInfo> screens)
        {
            var list = (screens ?? Enumerable.Empty<MonitorInfo>()).Where(m => m != null).OrderBy(m => m.X).ToList();
            return list.Count == 0 ? "(none)" : string.Join(" + ", list.Select(m => m.SizeText));
        }

        /// <summary>The attached screens in the primary screen's row (overlapping its height), left to right.</summary>
        public static List<MonitorInfo> MainRow(List<MonitorInfo> screens)
        {
            var attached = (screens ?? new List<MonitorInfo>()).Where(m => m != null && m.Attached).ToList();
            var main = attached.FirstOrDefault(m => m.IsPrimary) ?? attached.FirstOrDefault();
            if (main == null) return new List<MonitorInfo>();
            return attached.Where(m => m.Y < main.Y + main.Height && main.Y < m.Y + m.Height).OrderBy(m => m.X).ToList();
        }

        /// <summary>The share (0..1) of the screens' bounding rectangle that no screen covers.</summary>
        public static double EmptyShare(IEnumerable<MonitorInfo> screens)
        {
            var list = (screens ?? Enumerable.Empty<MonitorInfo>()).Where(m => m != null).ToList();
            Bounds(list, out _, out _, out int w, out int h);
            if (w <= 0 || h <= 0) return 0.0;
            double covered = list.Sum(m => (double)m.Width * m.Height);
            return Math.Max(0.0, 1.0 - covered / ((double)w * h));
        }

        /// <summary>Names the main row's screens Left / Center / Right; a lone screen and screens off the row get none.</summary>
        public static void AssignPositions(List<MonitorInfo> screens)
        {
            if (screens == null) return;
            foreach (var m in screens) if (m != null) m.Position = null;
            var row = MainRow(screens);
            if (row.Count < 2) return;
            for (int i = 0; i < row.Count; i++)
                row[i].Position = i == 0 ? "Left" : i == row.Count - 1 ? "Right" : "Center";
        }
    }
}
