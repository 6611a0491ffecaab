/*
 * Samples the latest captured game frame into horizontal colour bins and per-block accumulators,
 * then turns those bins into one colour per mapped light segment. UpdateRegionsFromImmersion
 * drives each tick: CaptureColumnBins fills the bins under the capture engine's lock, the segment
 * loop reads them around each segment's azimuth, UpdateCabinSense folds the same frame into the
 * learned cabin profile, and ApplyColorPipelineAndStore receives the result. The setters build a
 * fresh collection and swap the field in one assignment, so a reader that copies the field into a
 * local sees one whole set. The cabin weights learned on one tick shape the bin weighting of the
 * next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SimHub.Logging;
using SimHub.Plugins.SimuLight;
using SimHub.Plugins.SimuLight.Core;

namespace RendaTro.Interop
{
    public partial class SimuLightAdapter : ISimuLightAdapter
    {
        // Group-uniform: each group's segments share the average of their
        // current colours.
        public void SetUniformGroups(IEnumerable<IReadOnlyList<string>> groups)
        {
            // Null groups and empty groups are dropped, so every stored group has at least one id.
            var list = new List<string[]>();
            if (groups != null)
            {
                foreach (var g in groups)
                {
                    if (g != null && g.Count > 0)
                        list.Add(g.ToArray());
                }
            }
            // The whole list is replaced rather than edited, so ApplyUniformGroups, which reads
            // the field once into a local, never sees a half-built set.
            _uniformGroups = list;
        }

        // Interior-cockpit target ids.
        public void SetInteriorTargets(IEnumerable<string> targetIds)
        {
            // Lookups into this set ignore case, so "Left" and "left" count as the same target.
            // Null or empty ids are skipped.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (targetIds != null)
            {
                foreach (var id in targetIds)
                {
                    if (!string.IsNullOrEmpty(id))
                        set.Add(id);
                }
            }
            _interiorTargets = set;
        }

        /// <summary>
        /// For each group, reads the current effect colour of every member that has an active slot
        /// and averages the RGB channels. It then writes that average back to all contributing
        /// members. Members with no slot, an out-of-range EffectIndex or an unparseable colour keep
        /// their own colour and do not shift the average.
        /// </summary>
        private void ApplyUniformGroups(List<AreaSlot> slots)
        {
            // The field is read once into a local so one pass uses a single group list even if
            // SetUniformGroups swaps it meanwhile.
            List<string[]> groups = _uniformGroups;
            if (groups.Count == 0 || slots == null || slots.Count == 0)
                return;

            foreach (string[] group in groups)
            {
                long sr = 0, sg = 0, sb = 0;
                int n = 0;
                var members = new List<int>(group.Length);
                foreach (string id in group)
                {
                    // Active slots are few (one per affected light), so a
                    // linear scan per member beats maintaining a per-frame
                    // dictionary.
                    AreaSlot slot = null;
                    // The first slot whose TargetId matches, ignoring case, wins. An id listed
                    // twice in a group is found twice and counts twice toward the average.
                    for (int s = 0; s < slots.Count; s++)
                    {
                        if (string.Equals(slots[s].TargetId, id, StringComparison.OrdinalIgnoreCase))
                        {
                            slot = slots[s];
                            break;
                        }
                    }
                    // EffectIndex is 1-based. Values from 1 to SlotCount map to
                    // _effectColors[0..SlotCount-1], and anything else is skipped.
                    if (slot == null || slot.EffectIndex < 1 || slot.EffectIndex > SlotCount)
                        continue;

                    // This is the zero-based index into _effectColors that is read now and
                    // overwritten below.
                    int idx = slot.EffectIndex - 1;
                    if (!TryParseArgb(_effectColors[idx], out int r, out int g, out int bb))
                        continue;
                    sr += r; sg += g; sb += bb;
                    n++;
                    members.Add(idx);
                }

                // A group where no member contributed is left as it is, which also avoids dividing
                // by zero.
                if (n == 0)
                    continue;
                // Integer division truncates. For example, #FF0000 and #0000FF average to (127, 0,
                // 127). Alpha is not carried over.
                string avg = ToArgb((byte)(sr / n), (byte)(sg / n), (byte)(sb / n));
                foreach (int idx in members)
                    _effectColors[idx] = avg;
            }
        }

        /// <summary>
        /// Parses "#RRGGBB" or "#AARRGGBB" into 0..255 channels. It returns false, with all outputs
        /// 0, on null, a missing '#', any other length or a non-hex pair.
        /// </summary>
        private static bool TryParseArgb(string hex, out int r, out int g, out int b)
        {
            r = g = b = 0;
            // A null or empty string, or one without a leading '#', fails before any substring is
            // taken.
            if (string.IsNullOrEmpty(hex) || hex[0] != '#')
                return false;
            // This is the text after '#'. For "#80FF8000" it is "80FF8000", the offset is 2, and
            // r, g and b parse from "FF", "80" and "00".
            string h = hex.Substring(1);
            // Accept #AARRGGBB or #RRGGBB; alpha is ignored.
            int o = h.Length == 8 ? 2 : 0;
            // The offset above is computed before this length check, but it is only used once the
            // length is known to be 6 or 8.
            if (h.Length != 6 && h.Length != 8)
                return false;
            // The && chain stops at the first bad pair, so later outputs can stay 0 when an
            // earlier channel fails.
            return int.TryParse(h.Substring(o + 0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r)
                && int.TryParse(h.Substring(o + 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g)
                && int.TryParse(h.Substring(o + 4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b);
        }

        /// <summary>
        /// Copies into a case-insensitive map. Source keys that differ only in case collapse to one
        /// entry, and the one enumerated last wins.
        /// </summary>
        public void SetSegmentAzimuths(IReadOnlyDictionary<string, double> azByTarget)
        {
            // A new map is built and assigned whole, so the segment loop, which reads _segAz once
            // per tick, keeps one consistent view.
            var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (azByTarget != null)
            {
                foreach (var kv in azByTarget)
                    map[kv.Key] = kv.Value;
            }
            // A null input yields an empty map, and segments without an entry are read as azimuth
            // 0 in the immersion loop.
            _segAz = map;
        }

        // Angular spread (deg) per segment; only positive spreads are kept.
        public void SetSegmentSpreads(IReadOnlyDictionary<string, double> spreadByTarget)
        {
            // A zero or negative spread is dropped instead of stored, so a missing key and a
            // non-positive value look the same to readers.
            var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (spreadByTarget != null)
            {
                foreach (var kv in spreadByTarget)
                {
                    if (kv.Value > 0d)
                        map[kv.Key] = kv.Value;
                }
            }
            _segSpread = map;
        }

        /// <summary>Samples the latest captured frame into the column bins and, when requested, the glass-block luminance, tint-hue and cabin-block accumulators, all under one CaptureEngine.GetLock.</summary>
        private bool CaptureColumnBins(out double rawR, out double rawG, out double rawB,
            out double rawLuma, out bool cabinLearn, out CabinSenseParams cs0,
            bool[] glassMask = null, float[] glassWeights = null, float[] tintWeights = null)
        {
            // All outputs are zero on every early return, and callers only use them when the
            // method returns true.
            rawR = rawG = rawB = rawLuma = 0d;
            CabinSenseParams cs = _cabinSense;
            cs0 = cs;
            // Cabin learning is enabled only when cabin-sense parameters exist and are switched
            // on. The same snapshot is handed out as cs0, so the caller's later UpdateCabinSense
            // uses the same settings as this pass.
            bool learn = cs != null && cs.Enabled;
            cabinLearn = learn;
            // Block world-purity weight: 1 when a block's learned profile shows
            // zero cabin content, down to (1 - cabinWeight) for observed cabin.
            // Only applied once the profile is ready.
            double wp = learn ? Clamp01(cs.WorldPurity) : 0d;
            CaptureEngine captureEngine = _simuLight.CaptureEngine;
            // When the engine is missing or disposed, the method returns before any accumulator is
            // cleared, and the caller gets false.
            if (captureEngine == null || captureEngine.IsDisposed)
            {
                CaptureDiag = "CaptureEngine unavailable";
                return false;
            }

            // Every per-bin and per-hue accumulator is zeroed at the start of each pass because
            // the pixel loop only adds to them.
            Array.Clear(_binR, 0, ImmersionBins);
            Array.Clear(_binG, 0, ImmersionBins);
            Array.Clear(_binB, 0, ImmersionBins);
            Array.Clear(_binN, 0, ImmersionBins);
            Array.Clear(_binUL, 0, ImmersionBins);
            Array.Clear(_binUC, 0, ImmersionBins);
            Array.Clear(_binMaxL, 0, ImmersionBins);
            Array.Clear(_pxHueR, 0, TintHueBins);
            Array.Clear(_pxHueG, 0, TintHueBins);
            Array.Clear(_pxHueB, 0, TintHueBins);
            Array.Clear(_pxHueW, 0, TintHueBins);
            Array.Clear(_pxHueV, 0, TintHueBins);
            Array.Clear(_pxHueVW, 0, TintHueBins);
            _pxTeachW = 0d;
            if (learn)
                CabinClearFrame();

            // Block-mean luminance, filled in the same pass when something
            // will read it. Cleared before the lock so no stale count survives
            // an early bail-out.
            bool wantGlass = _glassLearnFrames > 0 || _interiorLearnFrames > 0;
            // Block luminance is also gathered when the heatmap or overlay needs it, not only
            // while glass or interior learning is counting down frames.
            bool fillGlassBlocks = wantGlass || _heatmapActive || _overlayActive;
            if (fillGlassBlocks)
            {
                Array.Clear(_glLumaSum, 0, GlassBlockCount);
                Array.Clear(_glCount, 0, GlassBlockCount);
            }
            double rawRSum = 0d;
            double rawGSum = 0d;
            double rawBSum = 0d;
            long rawCnt = 0L;
            bool gotFrame = false;
            double skySum = 0d;
            long skyCnt = 0L;
            // Only locals and fields are written inside the delegate. The totals are read after it
            // returns, and gotFrame tells whether the pixel loop finished.
            captureEngine.GetLock(delegate
            {
                Bitmap bitmap = captureEngine.GetLatestFrame()?.Capture;
                if (bitmap == null || bitmap.Width == 0 || bitmap.Height == 0)
                    return;
                int width = bitmap.Width;
                int height = bitmap.Height;
                // The sky band is the top SkyBandRowFrac of rows, with at least one row, and is
                // centred horizontally. For example, with width 1920 and a width fraction of 0.5,
                // skyX0 is 480 and skyX1 is 1440.
                int skyRows = Math.Max(1, (int)(height * SkyBandRowFrac));
                int skyX0 = (int)(width * (1.0 - SkyBandWidthFrac) * 0.5);
                int skyX1 = width - skyX0;
                // The frame is locked as 32-bit ARGB so that each int read below has blue in bits
                // 0-7, green in 8-15 and red in 16-23.
                BitmapData srcData = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // The row buffer only grows and is reused between frames, so a narrower frame
                    // reads into the front of a larger buffer.
                    if (_rowBuffer == null || _rowBuffer.Length < width)
                        _rowBuffer = new int[width];
                    // The grid is denser vertically when a glass mask is given. For a 1080-row
                    // frame, every 6th row is read with a mask and every 27th row without one. At
                    // 1920 wide, every 5th column is read.
                    int vStep = Math.Max(1, height / (glassMask != null ? 180 : 40));
                    int hStep = Math.Max(1, width / 384);
                    for (int y = 0; y < height; y += vStep)
                    {
                        // One full row is copied into managed memory, and only every hStep-th
                        // pixel of it is then examined.
                        Marshal.Copy(srcData.Scan0 + y * srcData.Stride, _rowBuffer, 0, width);
                        for (int x = 0; x < width; x += hStep)
                        {
                            // Columns map to bins in proportion to x, and the long cast keeps x *
                            // ImmersionBins from overflowing. The clamp guards the last column.
                            int bin = (int)(x * (long)ImmersionBins / width);
                            if (bin >= ImmersionBins)
                                bin = ImmersionBins - 1;
                            int pixel = _rowBuffer[x];
                            int r8 = (pixel >> 16) & 0xFF;
                            int g8 = (pixel >> 8) & 0xFF;
                            int b8 = pixel & 0xFF;

                            if (fillGlassBlocks)
                            {
                                int gx = (int)(x * (long)GlassBlocksX / width);
                                if (gx >= GlassBlocksX)
                                    gx = GlassBlocksX - 1;
                                int gy = (int)(y * (long)GlassBlocksY / height);
                                if (gy >= GlassBlocksY)
                                    gy = GlassBlocksY - 1;
                                int gi = gy * GlassBlocksX + gx;
                                // Glass-block luminance uses gamma-encoded 0..1 values, while the
                                // sky and bin paths below use linearised values from
                                // SrgbToLinearLut.
                                _glLumaSum[gi] += 0.2126 * (r8 / 255.0) + 0.7152 * (g8 / 255.0) + 0.0722 * (b8 / 255.0);
                                _glCount[gi]++;
                            }

                            if (y < skyRows && x >= skyX0 && x < skyX1)
                            {
                                skySum += 0.2126 * SrgbToLinearLut[r8] + 0.7152 * SrgbToLinearLut[g8] + 0.0722 * SrgbToLinearLut[b8];
                                skyCnt++;
                            }

                            // The block index stays -1 unless a mask or weight array is passed,
                            // and every array lookup by block sits inside a branch that needs one
                            // of those arrays.
                            int block = -1;
                            if (glassWeights != null || glassMask != null || tintWeights != null)
                            {
                                int tx = (int)(x * (long)GlassBlocksX / width);
                                if (tx >= GlassBlocksX)
                                    tx = GlassBlocksX - 1;
                                int ty = (int)(y * (long)GlassBlocksY / height);
                                if (ty >= GlassBlocksY)
                                    ty = GlassBlocksY - 1;
                                block = ty * GlassBlocksX + tx;
                            }

                            // Tint teaching only counts pixels that are fairly saturated (sat of
                            // at least 0.15) and neither near-black nor very bright (linear luma
                            // between 0.004 and 0.75).
                            if (tintWeights != null)
                            {
                                double tw = tintWeights[block];
                                if (tw > 0.0)
                                {
                                    double lr = SrgbToLinearLut[r8];
                                    double lg = SrgbToLinearLut[g8];
                                    double lb = SrgbToLinearLut[b8];
                                    double max = Math.Max(lr, Math.Max(lg, lb));
                                    if (max > 1e-5)
                                    {
                                        double min = Math.Min(lr, Math.Min(lg, lb));
                                        double sat = (max - min) / max;
                                        double luma = 0.2126 * lr + 0.7152 * lg + 0.0722 * lb;
                                        if (sat >= 0.15 && luma >= 0.004 && luma <= 0.75)
                                        {
                                            // The weight grows with the cube of the block's tint
                                            // weight and the square of saturation, so strongly
                                            // tinted, vivid pixels dominate each hue bin.
                                            double hw = tw * tw * tw * sat * sat;
                                            double chroma = max - min;
                                            double hue;
                                            // This is the standard six-sector RGB hue, giving a
                                            // value in [0,6).
                                            if (max == lr)
                                                hue = ((lg - lb) / chroma + 6.0) % 6.0;
                                            else if (max == lg)
                                                hue = (lb - lr) / chroma + 2.0;
                                            else
                                                hue = (lr - lg) / chroma + 4.0;
                                            // Four bins per sector: hue 0..6 maps to bins 0..23
                                            // before the clamp to TintHueBins - 1.
                                            int hueBin = (int)(hue * 4.0);
                                            if (hueBin >= TintHueBins)
                                                hueBin = TintHueBins - 1;
                                            // Dividing by max stores each colour at unit value.
                                            // For example, a pure red with lr = 0.5 adds exactly
                                            // hw to _pxHueR, so _pxHueR divided by _pxHueW comes
                                            // out as 1.
                                            double vw = hw / max;
                                            _pxHueR[hueBin] += lr * vw;
                                            _pxHueG[hueBin] += lg * vw;
                                            _pxHueB[hueBin] += lb * vw;
                                            _pxHueW[hueBin] += hw;
                                            // _pxHueV gathers max squared and _pxHueVW gathers
                                            // max, each weighted by hw, as per-hue brightness
                                            // sums.
                                            _pxHueV[hueBin] += max * max * hw;
                                            _pxHueVW[hueBin] += max * hw;
                                            _pxTeachW += hw;
                                        }
                                    }
                                }
                            }

                            // Glass weights take priority over the boolean mask. Pixels in a
                            // zero-weight or unmasked block skip the bins, the cabin sums and the
                            // raw totals, but they have already counted toward glass luminance,
                            // sky and tint above.
                            double glassW = 1.0;
                            if (glassWeights != null)
                            {
                                glassW = glassWeights[block];
                                if (glassW <= 0.0)
                                    continue;
                            }
                            else if (glassMask != null && !glassMask[block])
                            {
                                continue;
                            }

                            double linR = SrgbToLinearLut[r8];
                            double linG = SrgbToLinearLut[g8];
                            double linB = SrgbToLinearLut[b8];
                            double lum = 0.2126 * linR + 0.7152 * linG + 0.0722 * linB;
                            // The colour weight grows with squared luminance plus a 0.05 floor, so
                            // bright pixels set each bin's hue while dark pixels still count a
                            // little.
                            double colorW = 0.05 + lum * lum;
                            double cabinW = 1.0;
                            if (learn)
                            {
                                // Cabin blocks use their own grid, which may differ from the glass
                                // grid, so the block index is recomputed here.
                                int cx = (int)(x * (long)CabinBlocksX / width);
                                if (cx >= CabinBlocksX)
                                    cx = CabinBlocksX - 1;
                                int cy = (int)(y * (long)CabinBlocksY / height);
                                if (cy >= CabinBlocksY)
                                    cy = CabinBlocksY - 1;
                                int ci = cy * CabinBlocksX + cx;
                                double normR = r8 / 255.0;
                                double normG = g8 / 255.0;
                                double normB = b8 / 255.0;
                                _cbRSum[ci] += normR;
                                _cbGSum[ci] += normG;
                                _cbBSum[ci] += normB;
                                _cbLumaSum[ci] += 0.2126 * normR + 0.7152 * normG + 0.0722 * normB;
                                _cbCount[ci]++;
                                // Cabin down-weighting starts only once warm-up has made the
                                // profile ready. A block whose learned weight is 1, meaning a
                                // still block that moves with the camera, is scaled down to 1 -
                                // wp.
                                if (wp > 0.0 && _cbReady)
                                {
                                    cabinW = 1.0 - _cbWeight[ci] * wp;
                                    if (cabinW < 0.0)
                                        cabinW = 0.0;
                                }
                            }

                            double sw = colorW * cabinW * glassW;
                            _binR[bin] += linR * sw;
                            _binG[bin] += linG * sw;
                            _binB[bin] += linB * sw;
                            _binN[bin] += sw;
                            // UL and UC gather luminance weighted only by the cabin and glass
                            // factors, without the colour weight. The bin rescale after the lock
                            // uses them as the bin's plain mean luminance.
                            _binUL[bin] += lum * cabinW * glassW;
                            _binUC[bin] += cabinW * glassW;
                            // The per-bin peak luminance leaves out the glass weight but includes
                            // the cabin factor.
                            double maxL = lum * cabinW;
                            if (maxL > _binMaxL[bin])
                                _binMaxL[bin] = maxL;
                            rawRSum += linR;
                            rawGSum += linG;
                            rawBSum += linB;
                            rawCnt++;
                        }
                    }
                    gotFrame = true;
                }
                finally
                {
                    bitmap.UnlockBits(srcData);
                }
            });
            // A missing or zero-sized bitmap returns from the delegate without setting gotFrame.
            // The bins were already cleared, so no stale colour is read.
            if (!gotFrame)
            {
                CaptureDiag = "no frame";
                return false;
            }

            // Luminance-decoupled bins: rescale each bin's weighted colour to
            // the bin's unweighted mean luminance (UL/UC), capped at 1x.
            for (int i = 0; i < ImmersionBins; i++)
            {
                double nb = _binN[i];
                double uc = _binUC[i];
                // A bin with no weight is marked empty by setting _binN to 0. Readers skip bins
                // whose _binN is zero.
                if (nb <= 0.0 || uc <= 0.0)
                {
                    _binN[i] = 0.0;
                    continue;
                }
                double colR = _binR[i] / nb;
                double colG = _binG[i] / nb;
                double colB = _binB[i] / nb;
                double colLum = 0.2126 * colR + 0.7152 * colG + 0.0722 * colB;
                double targetLum = _binUL[i] / uc;
                // Example: one white pixel and one black pixel in a bin. The weighted colour is
                // about 0.955 grey because white has weight 1.05 against 0.05, but the plain mean
                // luminance is 0.5, so s is about 0.524 and the bin becomes 0.5 grey. The scale
                // never brightens a bin.
                double s = colLum > 1e-6 ? Math.Min(1.0, targetLum / colLum) : 0.0;
                _binR[i] = colR * s;
                _binG[i] = colG * s;
                _binB[i] = colB * s;
                // Normalise away the accumulation scale; the bin now holds
                // its colour mean.
                _binN[i] = 1.0;
            }

            // The raw mean is taken over the pixels that passed the glass filter, without any
            // colour weighting. It later tints the floor and flash terms.
            rawR = rawCnt > 0 ? rawRSum / rawCnt : 0.0;
            rawG = rawCnt > 0 ? rawGSum / rawCnt : 0.0;
            rawB = rawCnt > 0 ? rawBSum / rawCnt : 0.0;
            rawLuma = 0.2126 * rawR + 0.7152 * rawG + 0.0722 * rawB;

            if (skyCnt > 0)
            {
                double skyLin = skySum / skyCnt;
                // A negative _skyLevel is treated as having no reading yet and takes the first
                // value directly. After that, each call moves 1/120 of the way toward the new sky
                // luminance.
                _skyLevel = _skyLevel < 0.0 ? skyLin : _skyLevel + (skyLin - _skyLevel) * (1.0 / 120.0);
            }
            return true;
        }

        // Backdrop immersion: each segment is coloured from the column bins
        // around its azimuth.
        public bool UpdateRegionsFromImmersion()
        {
            // Every early exit leaves a reason in CaptureDiag and returns false, so the caller can
            // show why no colours were produced.
            if (!IsAvailable)
            {
                CaptureDiag = "adapter not available";
                return false;
            }

            List<AreaSlot> slots = _orderedSlots;
            if (slots == null || slots.Count == 0)
            {
                CaptureDiag = "no segments mapped";
                return false;
            }

            try
            {

                // The bins are filled here. If sampling fails, CaptureColumnBins has already set
                // the diagnostic.
                if (!CaptureColumnBins(out var rawR, out var rawG, out var rawB, out var rawLuma, out var cabinLearn, out var csSnap))
                    return false;

                ImmersionParams p = _immersion;
                int nSlots = slots.Count;
                Dictionary<string, double> azMap = _segAz;
                // The spread is floored at 1 degree because it is the divisor in every Gaussian
                // distance below.
                double spread = Math.Max(1.0, p.Spread);
                double halfFov = p.Fov / 2.0;
                double surroundFrac = Clamp01(p.Surround);
                // Surround width is a fraction (0..1) of 180 deg, floored
                // at 1 deg so the Gaussian sigma never hits zero.
                double surroundSigma = Math.Max(1.0, surroundFrac * 180.0);

                // Delta-time between background ticks for the tick-rate-independent
                // decay constants. Cold-start uses ~30 Hz (the timer cadence) so the
                // first frame behaves on the nominal schedule; clamp absurd gaps
                // (background stall after a long pause) to 250 ms.
                long nowTicks = DateTime.UtcNow.Ticks;
                // Ticks are 100 ns, so dividing by 1e7 gives seconds. The clamp keeps dt between 5
                // ms and 250 ms.
                double dt = _lastImmersionTicks != 0L
                    ? (nowTicks - _lastImmersionTicks) / 1e7
                    : 1.0 / 30.0;
                _lastImmersionTicks = nowTicks;
                if (dt < 0.005) dt = 0.005; else if (dt > 0.250) dt = 0.250;

                // Straight arithmetic mean of per-bin mean colours.
                double sR = 0d, sG = 0d, sB = 0d;
                int lit = 0;
                for (int i = 0; i < ImmersionBins; i++)
                {
                    if (_binN[i] != 0d)
                    {
                        sR += _binR[i] / _binN[i];
                        sG += _binG[i] / _binN[i];
                        sB += _binB[i] / _binN[i];
                        lit++;
                    }
                }
                // Only lit bins count in the scene mean. If every bin is empty, the scene colour
                // stays black.
                if (lit > 0)
                {
                    sR /= lit;
                    sG /= lit;
                    sB /= lit;
                }

                // Frame-to-frame scene luma delta drives a brief flash pulse.
                // A positive jump above 0.1 (e.g. a strong headlight flash, but
                // not normal head/shadow motion) raises the boost.
                double sceneLuma = 0.2126 * sR + 0.7152 * sG + 0.0722 * sB;
                // A negative _prevSceneLumaImm means there is no previous frame yet. Example: luma
                // rising from 0.3 to 0.5 adds 0.5 to the boost, and the boost is capped at 1.
                if (_prevSceneLumaImm >= 0.0 && sceneLuma - _prevSceneLumaImm > 0.1)
                    _flashBoost = Math.Min(1.0, _flashBoost + (sceneLuma - _prevSceneLumaImm) * 2.5);
                _prevSceneLumaImm = sceneLuma;
                // Per-tick decay of the flash boost, normalised by dt. Time
                // constant 0.15 s.
                _flashBoost *= Math.Exp(-dt / 0.15);
                if (_flashBoost < 0.01)
                    _flashBoost = 0.0;

                // Off-screen pass-by tracking.
                UpdatePassByTracking(p.PassBy, p.Fov, dt, halfFov, sceneLuma);

                // Gaussian normalisation weight over the bins around the
                // centre; shared by all segments.
                double wSum = 0d;
                // Bin centres are spread evenly from -Fov/2 to +Fov/2. wSum is the Gaussian mass
                // of a segment facing straight ahead over all bins, whether lit or not.
                for (int i = 0; i < ImmersionBins; i++)
                {
                    double bAz = (((i + 0.5) / ImmersionBins) - 0.5) * p.Fov;
                    double wz = bAz / spread;
                    wSum += Math.Exp(-0.5 * wz * wz);
                }
                // wSum is a denominator for the fallback and for phantom weights below, so a
                // non-positive sum stops the tick.
                if (wSum <= 0d)
                    return false;

                double floorLin = Math.Max(0.0, p.Bounce);

                // Night boost: while it is dark (_nightLevel, scaled by the
                // NightBoost slider) the floor is reduced and phantom sources
                // are strengthened.
                double nl = _nightLevel * Clamp01(p.NightBoost);
                floorLin *= 1.0 - SkyBandWidthFrac * nl;
                // The phantom multiplier rises linearly with the night term and reaches 3 when nl
                // is 1.
                double phantomNight = 1.0 + 2.0 * nl;

                for (int k = 0; k < nSlots; k++)
                {
                    AreaSlot slot = slots[k];

                    // Clamp the segment's azimuth into [-halfFov, +halfFov]
                    // for the bin weighting.
                    double segAz = azMap.TryGetValue(slot.TargetId, out double azVal) ? azVal : 0.0;
                    // Azimuths outside the FOV are clamped to its edge for reading bins, while the
                    // unclamped value still drives the toe-in penalty and phantom distance.
                    double sAz = Math.Max(-halfFov, Math.Min(halfFov, segAz));

                    // Toe-in roll-off: segments aimed past the FOV edge fade
                    // with a Gaussian over the surround width.
                    double surroundPenalty = 1.0;
                    double excessToe = Math.Abs(segAz) - halfFov;
                    if (excessToe > 0.0)
                    {
                        // Example: with Fov 100 and Surround 0.25 (sigma 45 degrees), a segment at
                        // 70 degrees is 20 degrees past the edge. Its penalty is about 0.906.
                        surroundPenalty = Math.Exp(-0.5 * (excessToe / surroundSigma) * (excessToe / surroundSigma));

                    }

                    // Gaussian-weighted read of the bins around the segment's
                    // azimuth.
                    double row = 0d, gw = 0d, bb = 0d, acc = 0d;
                    for (int i = 0; i < ImmersionBins; i++)
                    {
                        if (_binN[i] != 0d)
                        {
                            double bAz = (((i + 0.5) / ImmersionBins) - 0.5) * p.Fov;
                            double d = AngDiffDeg(bAz, sAz) / spread;
                            double w = Math.Exp(-0.5 * d * d);
                            double nw = w / _binN[i];
                            row += _binR[i] * nw;
                            gw += _binG[i] * nw;
                            bb += _binB[i] * nw;
                            acc += w;
                        }
                    }
                    // acc sums the weights of lit bins only, so empty bins do not darken a
                    // segment. If nothing near it is lit, the result is divided by wSum instead,
                    // which leaves it near black.
                    double inv = acc > 1e-9 ? acc : wSum;
                    double llr = row / inv;
                    double llg = gw / inv;
                    double llb = bb / inv;

                    // Immersion Dynamics: scale each segment's deviation from
                    // the scene mean, then its saturation.
                    double dyn = Math.Max(0.0, p.Dynamics);
                    // A Dynamics value of about 1 skips this step. Example: with dyn 2 and a scene
                    // red of 0.2, a segment red of 0.3 becomes 0.4, and then its distance from its
                    // own grey is scaled by 1.35. Negative results are clamped to 0.
                    if (Math.Abs(dyn - 1.0) > 0.001)
                    {
                        llr = Math.Max(0.0, sR + (llr - sR) * dyn);
                        llg = Math.Max(0.0, sG + (llg - sG) * dyn);
                        llb = Math.Max(0.0, sB + (llb - sB) * dyn);
                        double dynSatBoost = 1.0 + 0.35 * (dyn - 1.0);
                        double llLum = 0.2126 * llr + 0.7152 * llg + 0.0722 * llb;
                        llr = Math.Max(0.0, llLum + (llr - llLum) * dynSatBoost);
                        llg = Math.Max(0.0, llLum + (llg - llLum) * dynSatBoost);
                        llb = Math.Max(0.0, llLum + (llb - llLum) * dynSatBoost);
                    }

                    // Per-segment toe-in factor — applied to the per-segment hit
                    // AFTER the dynamics saturation boost so the roll-off stays a
                    // pure luminance taper (floor-free, independent of chroma).
                    llr *= surroundPenalty;
                    llg *= surroundPenalty;
                    llb *= surroundPenalty;

                    // Phantom sources use the unclamped azimuth and scale with Surround, so a
                    // Surround of 0 removes them.
                    foreach (PhantomSource ph in _phantoms)
                    {
                        double phD = AngDiffDeg(ph.Az, segAz) / spread;
                        double phW = Math.Exp(-0.5 * phD * phD) * surroundFrac * (ph.Span / wSum) * phantomNight * ph.Geo;
                        llr += ph.R * phW;
                        llg += ph.G * phW;
                        llb += ph.B * phW;
                    }

                    double eff = floorLin + _flashBoost * 0.8;
                    // Floor and flash boost are added after the dynamics and
                    // toe-in steps, tinted by the raw scene colour.
                    llr += rawR * eff;
                    llg += rawG * eff;
                    llb += rawB * eff;

                    // Write the segment's colour into the background accumulator.
                    int accIdx = k;
                    // The linear colour is scaled by Gain, converted to sRGB 0..1 and rounded to
                    // 0..255. _accN is set to 1, so each slot holds exactly one sample per tick.
                    _accR[accIdx] = (long)Math.Round(LinearToSrgb01(llr * p.Gain) * 255.0);
                    _accG[accIdx] = (long)Math.Round(LinearToSrgb01(llg * p.Gain) * 255.0);
                    _accB[accIdx] = (long)Math.Round(LinearToSrgb01(llb * p.Gain) * 255.0);
                    _accN[accIdx] = 1;
                }

                // Cabin learning runs after the bins are read. The weights it updates only affect
                // the next frame's sampling.
                if (cabinLearn)
                    UpdateCabinSense(csSnap);

                // Colour pipeline and store.
                bool accumulated = ApplyColorPipelineAndStore(slots, nSlots, false,
                    LinearToSrgb01(rawLuma), LinearToSrgb01(rawR), LinearToSrgb01(rawG), LinearToSrgb01(rawB),
                    false);
                // The diagnostic depends on whether the pipeline accepted the colours, not on the
                // sampling step alone.
                CaptureDiag = accumulated
                    ? string.Format(
                        "immersion regions={0} fov={1:F0} spread={2:F0} dyn={3:F1} phantoms={4} night={5:F2} scene={6:F3} solofall={7:F2} lonely={8:F2}{9}",
                        nSlots, p.Fov, p.Spread, p.Dynamics, _phantoms.Count, _nightLevel, rawLuma, p.SoloFalloff, _lonelyEased, CabinDiagSuffix())
                    : "immersion no output";
                return accumulated;
            }
            catch (Exception ex)
            {
                // Any exception in the tick is caught here, logged with its message and turned
                // into a false return.
                CaptureDiag = "immersion error: " + ex.Message;
                Current.Warn((object)("[BrilaZo] UpdateRegionsFromImmersion failed: " + ex.Message));
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Capture-sense: driver-cabin rejection. Per-block activity is an EMA
        // updated while the car moves; the block weight is one minus the
        // smoothstep of that activity.
        // ------------------------------------------------------------------

        /// <summary>Clears every per-frame per-block channel (luma/R/G/B sums + cnt).</summary>
        private void CabinClearFrame()
        {
            // Only the per-frame sums and counts are cleared here. The learned activity, weights
            // and previous means persist across frames.
            Array.Clear(_cbLumaSum, 0, CabinBlockCount);
            Array.Clear(_cbRSum, 0, CabinBlockCount);
            Array.Clear(_cbGSum, 0, CabinBlockCount);
            Array.Clear(_cbBSum, 0, CabinBlockCount);
            Array.Clear(_cbCount, 0, CabinBlockCount);
        }

        /// <summary>Capture-thread, synchronous called from UpdateRegionsFromImmersion; owns all per-block EMA state and the weighted cabin colour.</summary>
        private void UpdateCabinSense(CabinSenseParams cs)
        {
            // Learn window: after a car toggle the first moving frames must
            // not fold in the prior car's interior. Consumed on the capture
            // thread only, so both cabin arrays stay single-writer.
            if (Interlocked.Exchange(ref _relearnReq, 0) != 0)
            {
                // A relearn request resets the learned activity and weights, the warm-up count and
                // the readiness flag. Exchange reads and clears the request in one step, so each
                // request is handled once.
                Array.Clear(_cbActivity, 0, CabinBlockCount);
                Array.Clear(_cbWeight, 0, CabinBlockCount);
                _cbInit = false;
                _cbWarmFrames = 0;
                _cbReady = false;
                _cabinHas = false;
                _cbCoverage = 0.0;
            }
            // Activity is only updated while the car is moving, because a still camera would make
            // cabin and world look the same.
            bool moving = Volatile.Read(ref _moving) != 0;

            double sens = Clamp01(cs.Sensitivity);
            // Sensitivity moves both thresholds: at 0 they are 0.008 and 0.035, and at 1 they are
            // 0.020 and 0.080. loHi is kept above zero because it is a divisor.
            double lo = 0.008 + 0.012 * sens;
            double hi = 0.035 + 0.045 * sens;
            double loHi = Math.Max(1e-4, hi - lo);

            double cr = 0.0, cg = 0.0, cb = 0.0, cw = 0.0;
            int touched = 0;

            for (int i = 0; i < CabinBlockCount; i++)
            {
                int n = _cbCount[i];
                // Blocks that got no samples this frame are skipped entirely, including their
                // previous mean, and are left out of the coverage count.
                if (n == 0)
                    continue;
                touched++;
                double mean = _cbLumaSum[i] / n;
                double w;
                // On the first frame after a start or relearn there is no previous mean to diff
                // against. That frame only seeds _cbPrevMean and uses the stored weights, which a
                // relearn has zeroed.
                if (!_cbInit)
                {
                    w = _cbWeight[i];
                }
                else
                {
                    if (moving)
                    {
                        double diff = Math.Abs(mean - _cbPrevMean[i]);
                        // Activity is an EMA of the frame-to-frame change in block luminance,
                        // moving 1/45 of the way toward each new difference.
                        _cbActivity[i] += (diff - _cbActivity[i]) * (1.0 / 45.0);
                    }
                    double t = Clamp01((_cbActivity[i] - lo) / loHi);
                    // Smoothstep: activity at or below lo gives weight 1, meaning a still,
                    // cabin-like block, and activity at or above hi gives weight 0. Example: with
                    // sens 0, activity 0.0215 is halfway and gives weight 0.5.
                    w = 1.0 - t * t * (3.0 - 2.0 * t);
                    _cbWeight[i] = w;
                }
                _cbPrevMean[i] = mean;
                cr += (_cbRSum[i] / n) * w;
                cg += (_cbGSum[i] / n) * w;
                cb += (_cbBSum[i] / n) * w;
                cw += w;
            }
            _cbInit = true;

            // The cabin colour is the weighted mean of block colours, and it counts as present
            // only when the total weight is not negligible.
            if (cw > 0.0001)
            {
                _cabinR = cr / cw;
                _cabinG = cg / cw;
                _cabinB = cb / cw;
                _cabinHas = true;
            }
            else
            {
                _cabinHas = false;
            }
            // Coverage is the mean weight over the blocks sampled this frame, from 0 to 1.
            _cbCoverage = touched > 0 ? cw / touched : 0.0;

            if (moving)
            {
                // Warm-up counts moving frames at an assumed 30 per second, with at least 1. For
                // example, 2 seconds needs 60 moving frames before _cbReady turns on.
                int needed = Math.Max(1, (int)(cs.WarmupSeconds * 30.0));
                if (_cbWarmFrames < needed)
                    _cbWarmFrames++;
                _cbReady = _cbWarmFrames >= needed;
            }
        }

        private string CabinDiagSuffix()
        {
            CabinSenseParams cs = _cabinSense;
            if (cs == null || !cs.Enabled)
                return " cabin=off";
            // This mirrors the warm-up target in UpdateCabinSense, so the reported warm fraction
            // reaches 1 when cabin weighting turns on.
            int needed = Math.Max(1, (int)(cs.WarmupSeconds * 30.0));
            double warm = _cbReady ? 1.0 : Clamp01(_cbWarmFrames / (double)needed);
            return string.Format(" cabin={0} cov={1:F2} warm={2:F2}",
                _cbReady ? "on" : "warm", _cbCoverage, warm);
        }
    }
}
