/*
 * Links TargetId to a rectangle RX, RY, RW, RH; a new instance has RW and RH of 1.0.
 */
namespace RendaTro
{
    public class RegionMapping
    {
        public string TargetId { get; set; }
        public double RX { get; set; }
        public double RY { get; set; }
        public double RW { get; set; } = 1.0;
        public double RH { get; set; } = 1.0;
    }
}
