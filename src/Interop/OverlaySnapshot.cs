/*
 * Holds the preview data published for each grab tick: the grid size, per-cell weight and heat
 * arrays, the resolved bars with the field of view for projecting them, and a captured frame whose
 * presence HasFrame reports.
 */
namespace RendaTro.Interop
{
    /// <summary>
    /// Read-model published once per grab tick for the config preview. Holds only
    /// references to immutable snapshot arrays, so copying it is O(1). Zero IO.
    /// </summary>
    public sealed class OverlaySnapshot
    {
        public int Cols;
        public int Rows;
        public float[] Weights;          // written-mask coverage per zone, range [0..1], length Cols*Rows
        public float[] Heat;             // warmth share per zone, or null
        public System.Collections.Generic.List<OverlayBar> Bars;   // resolved projector bars
        public double FovDeg;          // for projecting bars to 2D
        public byte[] Frame;           // screen capture RGB (mask mode)
        public bool HasFrame;
    }
}
