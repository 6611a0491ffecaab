/*
 * Records one capture setup: a record per monitor with two names, a position string and integer
 * bounds, plus the frame size and a save time. Monitors starts empty; everything else starts at
 * zero or null.
 */
using System.Collections.Generic;

namespace RendaTro
{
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
        public string DeviceName { get; set; }
        public string Position { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
