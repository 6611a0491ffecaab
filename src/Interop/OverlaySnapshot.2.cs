using System.Collections.Generic;

namespace RendaTro.Interop
{
    // One frame of overlay data: the sampling grid, its weights and heat,
    // the bars, the field of view and optionally the captured frame.
    public sealed class OverlaySnapshot
    {
        public int Cols;
        public int Rows;
        public float[] Weights;
        public float[] Heat;
        public List<OverlayBar> Bars;
        public double FovDeg;
        public byte[] Frame;
        public bool HasFrame;
    }
}
