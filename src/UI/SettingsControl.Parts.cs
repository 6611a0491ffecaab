/*
 * The small pieces the settings page shares across its files: the visuals kept per zone, puck and
 * group overlay, the undo snapshot, the fixed colours and palettes, the rail's section groups and
 * the sections the design capture renders.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RendaTro.Interop;

namespace RendaTro.UI
{
    public partial class SettingsControl
    {
        // One screenshot region on the zone canvas: its rectangle, resize grip and label.
        private sealed class ZoneVisual
        {
            public Rectangle Body;
            public Rectangle Grip;
            public TextBlock Label;
            public RegionInfo Info;
        }

        // One placeable light or group on the room canvas; Members are the zone ids it drives.
        private sealed class PuckVisual
        {
            public string Key;
            public Border Body;
            public List<string> Members;
            public Line Pointer;
            public Ellipse RotHandle;
        }

        // A group's dashed outline and name on the zone canvas.
        private sealed class GroupOverlay
        {
            public string Id;
            public Rectangle Box;
            public TextBlock Name;
        }

        // What one undo step puts back; BarFan is null when Immersion had no settings.
        private sealed class UiSnapshot
        {
            public List<RegionMapping> Regions;
            public List<SegmentGroup> Groups;
            public List<PhysicalPlacement> Placements;
            public double? BarFan;
        }

        private static readonly Brush SetupOkBrush = Frozen("#4CAF7A");
        private static readonly Brush SetupPendingBrush = Frozen("#E9A24A");

        // The two-tone markers on the screen views: a dark wide stroke under a light narrow one.
        private static readonly Brush MarkerOuter = Frozen("#0A0B0E");
        private static readonly Brush MarkerInner = Frozen("#F2E9DC");

        // Colours handed to new groups in turn, and the LED strip's fallback when there are no regions.
        private static readonly Color[] Palette =
        {
            Color.FromRgb(0xE9, 0xA2, 0x4A), Color.FromRgb(0x4A, 0x90, 0xE2), Color.FromRgb(0x4C, 0xAF, 0x7A),
            Color.FromRgb(0xC4, 0x56, 0x6B), Color.FromRgb(0x9B, 0x6C, 0xD8), Color.FromRgb(0x3F, 0xC1, 0xC9)
        };

        // The swatches of the screen page's group editor.
        private static readonly string[] ScreenGroupPalette =
            { "#E9A24A", "#4A90E2", "#4CAF7A", "#C4566B", "#9B6CD8", "#3FC1C9" };

        // Named lights a segment can join on the screen page's list.
        private static readonly string[] ScreenZoneNames = { "Left", "Centre", "Right", "Dash" };

        // The rail group each Advanced section sits under.
        private static readonly Dictionary<string, string> AdvGroupOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Dashboards", "Dash" }, { "DashInstall", "Dash" },
            { "Bars", "Rig" }, { "Placement", "Rig" }, { "Capture", "Rig" },
            { "Look", "Light" }, { "Response", "Light" }, { "Learning", "Light" }, { "Quiet", "Light" },
            { "Flags", "Race" },
            { "Diag", "System" }, { "Licence", "System" }, { "Updates", "System" }, { "Help", "System" }
        };

        // The Advanced sections CaptureAsync renders, in rail order.
        private static readonly string[] CaptureSections =
            { "Dashboards", "DashInstall", "Bars", "Placement", "Capture", "Look", "Response", "Learning", "Quiet", "Flags", "Diag", "Licence", "Updates", "Help" };

        private static Brush Frozen(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
    }
}
