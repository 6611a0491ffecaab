/*
 * Records one saved screen arrangement: its FOV calculator inputs, the FOV and spread value for
 * each output, a bar fan value, a save time, and its own lists of physical placements and monitor
 * size strings. The lists start empty and FovCalc starts null. PhysicalPlacement.Clone makes a
 * full copy, since all of its members are numbers or a string.
 */
using System.Collections.Generic;

namespace RendaTro
{
    public class CaptureLayoutSnapshot
    {
        public FovCalcInputs FovCalc { get; set; }
        public double ImmersionFov { get; set; }
        public double LightCastFov { get; set; }
        public double LightCast2Fov { get; set; }
        public double ImmersionSpread { get; set; }
        public double LightCastSpread { get; set; }
        public double LightCast2Spread { get; set; }
        public double BarFan { get; set; }
        public long SavedTicks { get; set; }
        public List<PhysicalPlacement> Placements { get; set; } = new List<PhysicalPlacement>();
        public List<string> MonitorSizes { get; set; } = new List<string>();
    }

    public class PhysicalPlacement
    {
        public string Key { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Rotation { get; set; }
        public double WidthDeg { get; set; }
        public PhysicalPlacement Clone() { return (PhysicalPlacement)this.MemberwiseClone(); }
    }
}
