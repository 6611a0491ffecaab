/*
 * Keeps block-grid masks of the screen and learns them from per-block luma while the car moves:
 * glass blocks whose content stays static, and a still interior region that yields cockpit
 * weights. The frame code fills _glLumaSum and _glCount for each block. UpdateGlassLearn,
 * UpdateInteriorLearn and UpdateHeatmap each read those per-frame sums. Each learn is armed by a
 * Begin call that clears its statistics and sets a frame countdown; the result is fetched with the
 * matching TryGetLearned call once ready. The remaining members store a learned interior colour,
 * drive an orange test pattern, build overlay snapshots and store effect parameters, using
 * Interlocked or Volatile for fields shared across threads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using SimHub.Plugins.SimuLight;
using SimHub.Plugins.SimuLight.Core;

namespace RendaTro.Interop
{
    public partial class SimuLightAdapter : ISimuLightAdapter
    {
        /// <summary>
        /// Unlike SetInteriorMask, an all-false mask of the right size is kept as given, and
        /// GlassMaskEmpty reports it.
        /// </summary>
        public void SetGlassMask(bool[] mask)
        {
            // A null or wrong-length mask cannot be indexed on the block grid, so the default band
            // is used and the mask counts as not empty.
            if (mask == null || mask.Length != GlassBlockCount)
            {
                _glassMask = BuildDefaultGlassMask();
                _glassMaskEmpty = false;
                return;
            }
            // Stops at the first set block, because only whether any block is set matters.
            bool any = false;
            for (int i = 0; i < mask.Length; i++)
            {
                if (mask[i])
                {
                    any = true;
                    break;
                }
            }
            // The copy means later edits to the caller's array do not change the stored mask.
            _glassMask = (bool[])mask.Clone();
            _glassMaskEmpty = !any;
        }

        public bool GlassMaskEmpty { get { return _glassMaskEmpty; } }

        /// <summary>The block grid the glass and interior masks are laid out on.</summary>
        public int GlassGridCols { get { return GlassBlocksX; } }
        public int GlassGridRows { get { return GlassBlocksY; } }

        /// <summary>The default glass mask, row-major over the block grid.</summary>
        public bool[] DefaultGlassMask() { return BuildDefaultGlassMask(); }

        /// <summary>
        /// Marks whole rows by where each row's centre falls as a fraction of the grid height, so
        /// every column gets the same pattern.
        /// </summary>
        private static bool[] BuildDefaultGlassMask()
        {
            // A horizontal band of rows, the same at every column.
            bool[] mask = new bool[GlassBlockCount];
            for (int r = 0; r < GlassBlocksY; r++)
            {
                // The row centre as a fraction of the height; with 10 rows, row 0 gives 0.05 and
                // row 9 gives 0.95.
                double band = (r + 0.5) / GlassBlocksY;
                // The lower edge is IdleRestValueRef (inclusive) and the upper edge is 0.62
                // (exclusive).
                bool inWindow = band >= IdleRestValueRef && band < 0.62;
                for (int x = 0; x < GlassBlocksX; x++)
                {
                    // Masks are row-major: index = row * GlassBlocksX + column.
                    mask[r * GlassBlocksX + x] = inWindow;
                }
            }
            return mask;
        }

        /// <summary>
        /// Sets the interior mask.  Null, wrong-size or all-empty masks
        /// restore the default.</summary>
        public void SetInteriorMask(bool[] mask)
        {
            // Null or wrong-length input falls back to the default frame.
            if (mask == null || mask.Length != GlassBlockCount)
            {
                _interiorMask = BuildDefaultInteriorMask();
                return;
            }
            bool any = false;
            for (int i = 0; i < mask.Length; i++)
            {
                if (mask[i])
                {
                    any = true;
                    break;
                }
            }
            // An all-false mask is replaced by the default, so the stored interior mask is never
            // empty after this call.
            _interiorMask = any ? (bool[])mask.Clone() : BuildDefaultInteriorMask();
        }

        public bool[] DefaultInteriorMask() { return BuildDefaultInteriorMask(); }

        /// <summary>
        /// A block is set when its row centre or its column centre lies outside the thresholds,
        /// which leaves a frame around an unset middle.
        /// </summary>
        private static bool[] BuildDefaultInteriorMask()
        {
            // The default interior is the frame around the screen: the top and
            // bottom rows plus the left and right columns.
            bool[] mask = new bool[GlassBlockCount];
            for (int r = 0; r < GlassBlocksY; r++)
            {
                double band = (r + 0.5) / GlassBlocksY;
                for (int x = 0; x < GlassBlocksX; x++)
                {
                    // The column centre as a fraction of the width, computed the same way as the
                    // row fraction.
                    double az = (x + 0.5) / GlassBlocksX;
                    // SkyBandRowFrac is the lower limit for both rows and columns;
                    // SkyBandWidthFrac is the upper row limit and 0.88 is the upper column limit.
                    bool inSky = band < SkyBandRowFrac || band > SkyBandWidthFrac
                              || (az < SkyBandRowFrac || az > 0.88);
                    mask[r * GlassBlocksX + x] =
                        inSky;
                }
            }
            return mask;
        }
        public void SetLightCast2Params(LightCast2Params parameters)
        {
            // A null argument becomes the defaults; the copy keeps later edits by the caller out
            // of the stored parameters.
            _lightCast2 = (parameters ?? LightCast2Params.CreateDefault()).Clone();
        }
        public void SetAutoFxParams(AutoFxParams parameters)
        {
            // Stored by reference without a copy, so later changes to the caller's object are seen
            // here.
            _autoFx = parameters ?? AutoFxParams.CreateDefault();
        }

        /// <summary>
        /// Forgets the learned interior hue and the per-slot state.
        /// </summary>
        public void ResetCabinHue()
        {
            // Zeroing _murkN makes both interior colour getters return false until a colour is
            // learned or seeded again.
            _murkR = _murkG = _murkB = 0;
            _murkN = 0;
            // Also clears the per-slot arrays, one entry per effect slot.
            for (int i = 0; i < SlotCount; i++)
            {
                _barFloor[i] = 0;
                _bedEase[i] = 0;
                _dayRef[i] = 0;
            }
        }

        public void SetInteriorPin(string hexOrNull)
        {
            _interiorPin = hexOrNull;
        }

        public void SetInteriorLampTargets(IEnumerable<string> targetIds)
        {
            // Ids compare case-insensitively; duplicates collapse into one entry.
            HashSet<string> set = targetIds == null
                ? null
                : new HashSet<string>(targetIds, StringComparer.OrdinalIgnoreCase);
            // An empty set is stored as null, the same as passing null.
            _interiorLamps = set != null && set.Count > 0 ? set : null;
        }

        public void SetInteriorSource(string source)
        {
            _interiorSource = source;
        }

        public void SetInteriorTeachAllowed(bool allowed)
        {
            _interiorTeachAllowed = allowed;
        }

        public void SetInteriorLearnHeld(bool held)
        {
            _interiorLearnHeld = held;
        }

        /// <summary>
        /// True once the sample count reaches MurkWarmupFrames; a seeded count counts the same as
        /// learned frames.
        /// </summary>
        public bool InteriorLearnMature { get { return _murkN >= MurkWarmupFrames; } }

        /// <summary>
        /// Seeds the running mean directly from a colour with a sample count
        /// of n.  A non-positive n or an unparsable colour resets the hue.</summary>
        public void SeedInteriorColor(string hex, int n)
        {
            int r, g, b;
            // Both a positive count and a parsable colour are needed; if either fails, the whole
            // cabin state is reset, per-slot arrays included.
            if (n > 0 && TryParseArgb(hex, out r, out g, out b))
            {
                // The running mean holds LINEAR working values.
                _murkR = SrgbToLinearLut[r];
                _murkG = SrgbToLinearLut[g];
                _murkB = SrgbToLinearLut[b];
                _murkN = n;
            }
            else
            {
                ResetCabinHue();
            }
        }

        /// <summary>
        /// The idle gain scales IdleRestValueRef and the result is clamped to 0..1.
        /// </summary>
        private static double RestingValue(double idleGain)
        {
            return Clamp01(idleGain * IdleRestValueRef);
        }

        /// <summary>
        /// Vibrance below 1 is treated as 1, so it can raise saturation but never lower it.
        /// </summary>
        private static double RestingSaturation(double learnedSat, double vibrance)
        {
            return Clamp01(learnedSat * Math.Max(1.0, vibrance));
        }

        /// <summary>
        /// The resting interior colour: the learned hue with its saturation
        /// lifted by the cabin vibrance and its value set from the idle
        /// brightness, faded in over the first samples.  False until a
        /// colour has been learned or seeded.
        /// </summary>
        public bool TryGetRestingInteriorColor(out string hex)
        {
            hex = null;
            // No colour has been learned or seeded yet.
            if (_murkN <= 0) return false;
            var af = _autoFx;
            double h, s, v, rr, gg, bb;
            // Hue and saturation come from the linear running mean; only saturation and value are
            // replaced below.
            RgbToHsv(_murkR, _murkG, _murkB, out h, out s, out v);
            HsvToRgb(
                h,
                RestingSaturation(s, Math.Max(0.0, af == null ? 1.0 : af.CabinVibrance)),
                RestingValue(Math.Max(0.0, af == null ? 1.0 : af.IdleBrightness))
                    * Clamp01(_murkN / 300.0),
                out rr, out gg, out bb);
            // rr/gg/bb are LINEAR working values — convert back to sRGB
            // for the hex.
            hex = "#" + ((int)Math.Round(LinearToSrgb01(rr) * 255.0)).ToString("X2")
                + ((int)Math.Round(LinearToSrgb01(gg) * 255.0)).ToString("X2")
                + ((int)Math.Round(LinearToSrgb01(bb) * 255.0)).ToString("X2");
            return true;
        }

        public bool TryGetLearnedInteriorColor(out string hex, out int n)
        {
            n = _murkN;
            if (_murkN <= 0) { hex = null; return false; }
            // Converts each linear channel back to sRGB and rounds it to a byte for the hex
            // string.
            int r = (int)Math.Round(LinearToSrgb01(_murkR) * 255.0);
            int g = (int)Math.Round(LinearToSrgb01(_murkG) * 255.0);
            int b = (int)Math.Round(LinearToSrgb01(_murkB) * 255.0);
            hex = "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
            return true;
        }

        public void BeginLightCast2Test(double seconds)
        {
            // The duration becomes a frame count at 30 per second, with at least one frame; 2
            // seconds gives 60 frames and 0 seconds gives 1.
            _lc2TestFrames = Math.Max(1, (int)(seconds * 30.0));   // 30 fps
        }

        public bool LightCast2TestActive { get { return _lc2TestFrames > 0; } }

        /// <summary>
        /// Test pattern: lights each segment orange in proportion to how much
        /// of the painted interior lies around its azimuth.</summary>
        public bool UpdateRegionsFromLightCast2Test()
        {
            // Reads _orderedSlots once into a local, so the loop uses one list even if the field
            // is replaced meanwhile.
            List<AreaSlot> slots = _orderedSlots;
            if (slots == null || slots.Count == 0)
            {
                CaptureDiag = "no segments mapped";
                return false;
            }
            // The counter only drives LightCast2TestActive; the pattern is still computed after it
            // reaches 0.
            if (_lc2TestFrames > 0)
            {
                _lc2TestFrames--;
            }

            LightCast2Params lc = _lightCast2;
            Dictionary<string, double> segAz = _segAz;
            // A spread of at least 1 degree keeps the Gaussian below from dividing by zero.
            double spread = Math.Max(1.0, lc.Spread);
            double halfFov = lc.Fov / 2.0;
            bool[] interior = _interiorMask;

            // Interior coverage (fraction of painted rows) per azimuth bin.
            double[] coverage = new double[ImmersionBins];
            int[] columns = new int[ImmersionBins];
            // Each column's fraction of interior rows is added into the azimuth bin the column
            // falls in.
            for (int x = 0; x < GlassBlocksX; x++)
            {
                int painted = 0;
                for (int y = 0; y < GlassBlocksY; y++)
                {
                    if (interior[y * GlassBlocksX + x])
                    {
                        painted++;
                    }
                }
                // The long product keeps x * ImmersionBins from overflowing int before the
                // division.
                int bin = (int)(x * (long)ImmersionBins / GlassBlocksX);
                // A guard so the last column cannot index past the final bin.
                if (bin >= ImmersionBins)
                {
                    bin = ImmersionBins - 1;
                }
                // A column with 3 of 10 rows painted adds 0.3 to its bin.
                coverage[bin] += painted / (double)GlassBlocksY;
                columns[bin]++;
            }
            for (int bin = 0; bin < ImmersionBins; bin++)
            {
                if (columns[bin] > 0)
                {
                    // Turns each bin's sum into a mean over the columns it received; empty bins
                    // stay 0.
                    coverage[bin] /= columns[bin];
                }
            }

            int count = slots.Count;
            for (int i = 0; i < count; i++)
            {
                AreaSlot slot = slots[i];
                double found;
                // A segment with no mapped azimuth is treated as straight ahead (0 degrees).
                double az = segAz.TryGetValue(slot.TargetId, out found) ? found : 0.0;
                // Clamps the azimuth to the field of view, so a segment outside it uses the
                // nearest edge bin.
                double clamped = az < -halfFov ? -halfFov : az > halfFov ? halfFov : az;
                double sum = 0.0;
                double weightSum = 0.0;
                for (int bin = 0; bin < ImmersionBins; bin++)
                {
                    // Bin centres run from -Fov/2 to +Fov/2; with Fov 110 and 11 bins, bin 0 sits
                    // at -50 degrees and bin 5 at 0.
                    double binAz = ((bin + 0.5) / ImmersionBins - 0.5) * lc.Fov;
                    // The weight is a Gaussian over the angle between bin and segment, with the
                    // spread as its standard deviation.
                    double z = AngDiffDeg(binAz, clamped) / spread;
                    double weight = Math.Exp(-0.5 * z * z);
                    sum += coverage[bin] * weight;
                    weightSum += weight;
                }
                // The weighted mean coverage is tripled and clamped: a mean of 0.2 gives a level
                // of 0.6, and anything from about 0.34 up gives full level.
                double level = Clamp01((weightSum > 1e-9 ? sum / weightSum : 0.0) * 3.0);
                // Level 0.6 gives R 153 and G 84 with B 0, an orange that scales with coverage.
                _accR[i] = (long)Math.Round(level * 255.0);
                _accG[i] = (long)Math.Round(level * 140.0);
                _accB[i] = 0;
                // A count of 1 makes the pipeline treat these values as a single sample.
                _accN[i] = 1;
            }

            // The accumulators filled above pass through the normal colour pipeline, so the test
            // goes through the same output path as live colours.
            bool stored = ApplyColorPipelineAndStore(slots, count, true, -1.0, -1.0, -1.0, -1.0, false);
            CaptureDiag = string.Format("lightcast2 TEST regions={0} (orange = bars facing your painted interior)", count);
            return stored;
        }

        public void BeginGlassLearn(double seconds)
        {
            // Clears every statistic so a new learn does not mix with an earlier one.
            Array.Clear(_glActivity, 0, GlassBlockCount);
            Array.Clear(_glPrevMean, 0, GlassBlockCount);
            Array.Clear(_glMaxLuma, 0, GlassBlockCount);
            Array.Clear(_glLumaAccum, 0, GlassBlockCount);
            Array.Clear(_glObs, 0, GlassBlockCount);
            _glInit = false;
            _glassLearnReady = false;
            _glassLearned = null;
            // Frames at 30 per second, with at least one; only frames taken while moving count
            // down this number.
            _glassLearnFrames = Math.Max(1, (int)(seconds * 30.0));
        }

        public bool GlassLearnInProgress { get { return _glassLearnFrames > 0; } }

        public bool TryGetLearnedGlassMask(out bool[] mask)
        {
            mask = _glassLearned;
            // Ready only after a learn has finished; a learn in progress reports false because
            // BeginGlassLearn clears both fields.
            return _glassLearnReady && mask != null;
        }

        private void UpdateGlassLearn()
        {
            // Each frame updates per-block maximum luma, summed luma, observation count and, while
            // moving, the summed frame-to-frame change.
            bool moving = Volatile.Read(ref _moving) != 0;
            for (int i = 0; i < GlassBlockCount; i++)
            {
                if (_glCount[i] == 0)
                {
                    continue;
                }
                // This frame's mean luma for the block; blocks without samples this frame are
                // skipped entirely.
                double mean = _glLumaSum[i] / _glCount[i];
                if (mean > _glMaxLuma[i])
                {
                    _glMaxLuma[i] = mean;
                }
                _glLumaAccum[i] += mean;
                _glObs[i]++;
                // Change is summed only after the first frame has set _glPrevMean, and only while
                // moving.
                if (_glInit && moving)
                {
                    _glActivity[i] += Math.Abs(mean - _glPrevMean[i]);
                }
                _glPrevMean[i] = mean;
            }
            // The statistics above are gathered even while stationary; only the countdown and the
            // final decision wait for movement.
            _glInit = true;
            if (!moving)
            {
                return;
            }
            // The mask is built on the moving frame that brings the countdown to zero.
            if (--_glassLearnFrames > 0)
            {
                return;
            }

            // Blocks whose content keeps changing while driving.
            bool[] dynamicBlocks = new bool[GlassBlockCount];
            for (int i = 0; i < GlassBlockCount; i++)
            {
                // At least two observations are needed for the obs - 1 divisor.
                int obs = _glObs[i];
                if (obs >= 2)
                {
                    double meanLuma = _glLumaAccum[i] / obs;
                    double activity = _glActivity[i] / (obs - 1);
                    // The 0.03 keeps near-black blocks from making the relative change huge;
                    // activity 0.011 at mean luma 0.02 gives 0.22, which is above 0.2.
                    double relative = activity / (meanLuma + 0.03);
                    // A block is dynamic if its mean change exceeds 0.008 in absolute terms or 0.2
                    // relative to its brightness.
                    dynamicBlocks[i] = activity > 0.008 || relative > 0.2;
                }
            }
            // Closing joins nearby dynamic blocks and the following opening drops lone specks
            // before the dynamic blocks are excluded from the glass.
            dynamicBlocks = MorphClose(dynamicBlocks, 2);
            dynamicBlocks = MorphOpen(dynamicBlocks, 1);

            bool[] glass = new bool[GlassBlockCount];
            int lit = 0;
            for (int i = 0; i < GlassBlockCount; i++)
            {
                // Integer division gives the row; its centre fraction keeps only rows between 4%
                // and 95% of the height.
                double rowFrac = (i / GlassBlocksX + 0.5) / GlassBlocksY;
                // Glass blocks were lit at some point (peak above 0.012) and stayed static while
                // driving.
                if (rowFrac >= 0.04 && rowFrac <= 0.95 && _glMaxLuma[i] > 0.012 && !dynamicBlocks[i])
                {
                    glass[i] = true;
                    lit++;
                }
            }
            // Opening removes isolated glass blocks, then closing fills small gaps.
            glass = MorphOpen(glass, 1);
            glass = MorphClose(glass, 2);

            int floorRows = 131;
            // lit was counted before the morphology. Below this threshold the static test is
            // dropped and every lit block inside the row band becomes glass, with no morphology
            // applied.
            if (lit < floorRows * GlassBlocksX / 8)
            {
                // Too little static content: fall back to every lit block.
                glass = new bool[GlassBlockCount];
                for (int i = 0; i < GlassBlockCount; i++)
                {
                    double rowFrac = (i / GlassBlocksX + 0.5) / GlassBlocksY;
                    if (rowFrac >= 0.04 && rowFrac <= 0.95 && _glMaxLuma[i] > 0.012)
                    {
                        glass[i] = true;
                    }
                }
            }
            // Publishes the mask before setting the ready flag.
            _glassLearned = glass;
            _glassLearnReady = true;
        }

        /// <summary>
        /// Also drops any earlier cockpit weights, since they are rebuilt only when this learn
        /// finishes.
        /// </summary>
        public void BeginInteriorLearn(double seconds)
        {
            Array.Clear(_inActivity, 0, GlassBlockCount);
            Array.Clear(_inPrevMean, 0, GlassBlockCount);
            Array.Clear(_inMeanLuma, 0, GlassBlockCount);
            Array.Clear(_inPeakAct, 0, GlassBlockCount);
            _inInit = false;
            _interiorLearnReady = false;
            _interiorLearned = null;
            _cockpitWeightsReady = false;
            _cockpitWeights = null;
            _interiorLearnFrames = Math.Max(1, (int)(seconds * 30.0));
        }

        public bool InteriorLearnInProgress { get { return _interiorLearnFrames > 0; } }

        public bool TryGetLearnedInteriorMask(out bool[] mask)
        {
            mask = _interiorLearned;
            return _interiorLearnReady && mask != null;
        }

        /// <summary>
        /// Keeps a slow average of each block's luma (1/30 per frame) and, while moving, a faster
        /// average of its frame-to-frame change (1/15 per frame) plus that change's peak.
        /// </summary>
        private void UpdateInteriorLearn()
        {
            bool moving = Volatile.Read(ref _moving) != 0;
            for (int i = 0; i < GlassBlockCount; i++)
            {
                if (_glCount[i] == 0)
                {
                    continue;
                }
                double mean = _glLumaSum[i] / _glCount[i];
                if (_inInit)
                {
                    // Exponential average: mean 0.5 against a stored 0.2 moves it to 0.21.
                    _inMeanLuma[i] += (mean - _inMeanLuma[i]) * (1.0 / 30.0);
                    if (moving)
                    {
                        double delta = Math.Abs(mean - _inPrevMean[i]);
                        // Activity is a smoothed change, so one sudden jump only adds a fifteenth
                        // of its size.
                        _inActivity[i] += (delta - _inActivity[i]) * (1.0 / 15.0);
                        if (_inActivity[i] > _inPeakAct[i])
                        {
                            _inPeakAct[i] = _inActivity[i];
                        }
                    }
                }
                else
                {
                    // The first sample seeds the average directly instead of easing up from zero.
                    _inMeanLuma[i] = mean;
                }
                _inPrevMean[i] = mean;
            }
            _inInit = true;
            if (!moving)
            {
                return;
            }
            // As with the glass learn, only moving frames count down.
            if (--_interiorLearnFrames > 0)
            {
                return;
            }

            double maxAct = 0.0;
            for (int i = 0; i < GlassBlockCount; i++)
            {
                if (_inActivity[i] > maxAct)
                {
                    maxAct = _inActivity[i];
                }
            }
            // A block is still when its activity is under a quarter of the largest, but never
            // under 0.01; a maximum of 0.08 gives 0.02.
            double stillThreshold = Math.Max(0.01, maxAct * 0.25);

            // The interior is what stays still while the car moves.
            bool[] interior = new bool[GlassBlockCount];
            for (int i = 0; i < GlassBlockCount; i++)
            {
                // Blocks with no samples keep both values at zero and are left out.
                bool seen = _inMeanLuma[i] > 0.0 || _inActivity[i] > 0.0;
                // Interior blocks must also be brighter than MinSpan.
                interior[i] = seen && _inActivity[i] < stillThreshold && _inMeanLuma[i] > MinSpan;
            }
            // Cleans the mask in place before it is published.
            CleanupMask(interior);
            _interiorLearned = interior;
            _interiorLearnReady = true;

            // The geometric builder is used when there are no AutoFx parameters or GeometricMask
            // is set; if it returns null, the activity-based builder is used instead.
            bool geometric = _autoFx == null || _autoFx.GeometricMask;
            byte[] weights = geometric ? BuildCockpitWeightsGeometric() : null;
            _cockpitWeights = weights ?? BuildCockpitWeights(maxAct);
            _cockpitWeightsReady = true;
        }

        /// <summary>
        /// Weights blocks in the lower 70% of rows by stillness, loosening the stillness cut until
        /// enough blocks qualify.
        /// </summary>
        private byte[] BuildCockpitWeights(double maxAct)
        {
            // Activity is scaled against a quarter of the largest activity, floored so the
            // division stays finite.
            double actScale = Math.Max(0.0001, maxAct * 0.25);
            double[] stillness = new double[GlassBlockCount];
            bool[] candidate = new bool[GlassBlockCount];
            for (int i = 0; i < GlassBlockCount; i++)
            {
                double rowFrac = (i / GlassBlocksX + 0.5) / GlassBlocksY;
                // Rows whose centre lies between 30% and 99% of the height are candidates; the
                // rest keep stillness 0.
                if (!(rowFrac < 0.3) && !(rowFrac > 0.99))
                {
                    candidate[i] = _inMeanLuma[i] > 0.0025;
                    // Activity at or above the scale gives stillness 0; no activity gives 1.
                    stillness[i] = Clamp01(1.0 - _inActivity[i] / actScale);
                }
            }

            // Loosen the stillness threshold until enough blocks qualify.
            int minBlocks = 99 * GlassBlocksX / 12;
            bool[] cockpit = new bool[GlassBlockCount];
            // Tries each cut in turn and stops at the first with minBlocks blocks; if none gets
            // there, the 0.0 pass, which takes every candidate, is kept.
            foreach (double threshold in new double[] { 0.35, 0.2, 0.0 })
            {
                cockpit = new bool[GlassBlockCount];
                int count = 0;
                for (int i = 0; i < GlassBlockCount; i++)
                {
                    if (candidate[i] && stillness[i] >= threshold)
                    {
                        cockpit[i] = true;
                        count++;
                    }
                }
                if (count >= minBlocks)
                {
                    break;
                }
            }
            // Closing then opening smooths the chosen region.
            cockpit = MorphClose(cockpit, 2);
            cockpit = MorphOpen(cockpit, 1);

            byte[] weights = new byte[GlassBlockCount];
            for (int i = 0; i < GlassBlockCount; i++)
            {
                double rowFrac = (i / GlassBlocksX + 0.5) / GlassBlocksY;
                // The row band is checked again because closing can add blocks outside it.
                if (cockpit[i] && !(rowFrac < 0.3) && !(rowFrac > 0.99))
                {
                    // Weights run from 115 (stillness 0: round(0.45 * 255)) to 255 (stillness 1);
                    // blocks outside the region get 0.
                    int w = (int)Math.Round(Clamp01(0.45 + 0.55 * stillness[i]) * 255.0);
                    weights[i] = (byte)w;
                }
            }
            return weights;
        }

        /// <summary>
        /// Finds the window as connected, bright, active regions, and gives full weight to every
        /// other bright block; returns null if the window is too small.
        /// </summary>
        private byte[] BuildCockpitWeightsGeometric()
        {
            const int minWindowBlocks = 368;
            // Sorts a copy, so the peak activity array stays in block order.
            double[] sorted = (double[])_inPeakAct.Clone();
            Array.Sort(sorted);
            // The 99.5th-percentile peak is the scale, so a few extreme blocks do not set it; the
            // floor keeps thresholds above zero on a still screen.
            double peakMax = Math.Max(1e-06, sorted[(int)(GlassBlockCount * 0.995)]);
            // Seeds need 10% of that scale and region blocks 4%, so a region can spread out from
            // stronger seed blocks.
            double seedThreshold = 0.1 * peakMax;
            double regionThreshold = 0.04 * peakMax;

            bool[] seed = new bool[GlassBlockCount];
            bool[] region = new bool[GlassBlockCount];
            for (int i = 0; i < GlassBlockCount; i++)
            {
                // Both seed and region blocks must have a mean luma of at least 0.04.
                bool bright = _inMeanLuma[i] >= 0.04;
                seed[i] = bright && _inPeakAct[i] >= seedThreshold;
                region[i] = bright && _inPeakAct[i] >= regionThreshold;
            }
            // Closing joins the region before components are counted.
            region = MorphClose(region, 2);
            // Only regions that contain a seed and have at least minWindowBlocks blocks survive.
            bool[] window = KeepSeededComponents(region, seed, minWindowBlocks);
            // Enclosed gaps inside the window become window before a final opening.
            window = FillHoles(window);
            window = MorphOpen(window, 1);

            int windowCount = 0;
            for (int i = 0; i < GlassBlockCount; i++)
            {
                if (window[i])
                {
                    windowCount++;
                }
            }
            // Too small a window makes the geometric result unusable; the caller then falls back.
            if (windowCount < minWindowBlocks)
            {
                return null;
            }

            byte[] weights = new byte[GlassBlockCount];
            int interiorCount = 0;
            for (int i = 0; i < GlassBlockCount; i++)
            {
                // Weight 255 for non-window blocks with mean luma above 0.006; all others stay 0.
                if (!window[i] && _inMeanLuma[i] > 0.006)
                {
                    weights[i] = 255;
                    interiorCount++;
                }
            }
            // Logs the window and interior counts with the peak scale.
            SimHub.Logging.Current.Info(string.Format("[BrilaZo] Cockpit mask (geometric): window={0} interior={1} blocks, peakMax={2:F3}", windowCount, interiorCount, peakMax));
            return weights;
        }

        /// <summary>Keeps the 4-connected components of region that contain a
        /// seed block and have at least minSize blocks.</summary>
        private static bool[] KeepSeededComponents(bool[] region, bool[] seed, int minSize)
        {
            // Each block is marked visited when pushed, so it is pushed at most once and a stack
            // of GlassBlockCount entries cannot overflow.
            bool[] kept = new bool[GlassBlockCount];
            bool[] visited = new bool[GlassBlockCount];
            int[] stack = new int[GlassBlockCount];
            int[] component = new int[GlassBlockCount];
            for (int start = 0; start < GlassBlockCount; start++)
            {
                if (visited[start] || !region[start])
                {
                    continue;
                }
                int top = 0;
                int size = 0;
                bool seeded = false;
                // Depth-first flood over 4-neighbours, with an explicit stack instead of
                // recursion.
                stack[top++] = start;
                visited[start] = true;
                while (top > 0)
                {
                    int idx = stack[--top];
                    component[size++] = idx;
                    if (seed[idx])
                    {
                        seeded = true;
                    }
                    int x = idx % GlassBlocksX;
                    int y = idx / GlassBlocksX;
                    if (x > 0 && region[idx - 1] && !visited[idx - 1])
                    {
                        visited[idx - 1] = true;
                        stack[top++] = idx - 1;
                    }
                    if (x < GlassBlocksX - 1 && region[idx + 1] && !visited[idx + 1])
                    {
                        visited[idx + 1] = true;
                        stack[top++] = idx + 1;
                    }
                    if (y > 0 && region[idx - GlassBlocksX] && !visited[idx - GlassBlocksX])
                    {
                        visited[idx - GlassBlocksX] = true;
                        stack[top++] = idx - GlassBlocksX;
                    }
                    if (y < GlassBlocksY - 1 && region[idx + GlassBlocksX] && !visited[idx + GlassBlocksX])
                    {
                        visited[idx + GlassBlocksX] = true;
                        stack[top++] = idx + GlassBlocksX;
                    }
                }
                // The component is recorded while it is traversed, so it can be copied to the
                // result only if it qualifies.
                if (seeded && size >= minSize)
                {
                    for (int i = 0; i < size; i++)
                    {
                        kept[component[i]] = true;
                    }
                }
            }
            return kept;
        }

        /// <summary>Fills every background area that is not connected to the
        /// screen border.</summary>
        private static bool[] FillHoles(bool[] win)
        {
            // Floods the background from every border block; background blocks the flood cannot
            // reach are enclosed and become set.
            bool[] outside = new bool[GlassBlockCount];
            int[] stack = new int[GlassBlockCount];
            int top = 0;
            // Corner blocks are met twice, but the outside flag stops a second push.
            for (int x = 0; x < GlassBlocksX; x++)
            {
                int topIdx = x;
                int bottomIdx = (GlassBlocksY - 1) * GlassBlocksX + x;
                if (!win[topIdx] && !outside[topIdx])
                {
                    outside[topIdx] = true;
                    stack[top++] = topIdx;
                }
                if (!win[bottomIdx] && !outside[bottomIdx])
                {
                    outside[bottomIdx] = true;
                    stack[top++] = bottomIdx;
                }
            }
            for (int y = 0; y < GlassBlocksY; y++)
            {
                int leftIdx = y * GlassBlocksX;
                int rightIdx = y * GlassBlocksX + GlassBlocksX - 1;
                if (!win[leftIdx] && !outside[leftIdx])
                {
                    outside[leftIdx] = true;
                    stack[top++] = leftIdx;
                }
                if (!win[rightIdx] && !outside[rightIdx])
                {
                    outside[rightIdx] = true;
                    stack[top++] = rightIdx;
                }
            }
            // Pushes are guarded by the outside flag, so each block enters the stack at most once.
            while (top > 0)
            {
                int idx = stack[--top];
                int x = idx % GlassBlocksX;
                int y = idx / GlassBlocksX;
                if (x > 0)
                {
                    int next = idx - 1;
                    if (!win[next] && !outside[next])
                    {
                        outside[next] = true;
                        stack[top++] = next;
                    }
                }
                if (x < GlassBlocksX - 1)
                {
                    int next = idx + 1;
                    if (!win[next] && !outside[next])
                    {
                        outside[next] = true;
                        stack[top++] = next;
                    }
                }
                if (y > 0)
                {
                    int next = idx - GlassBlocksX;
                    if (!win[next] && !outside[next])
                    {
                        outside[next] = true;
                        stack[top++] = next;
                    }
                }
                if (y < GlassBlocksY - 1)
                {
                    int next = idx + GlassBlocksX;
                    if (!win[next] && !outside[next])
                    {
                        outside[next] = true;
                        stack[top++] = next;
                    }
                }
            }
            // Starts from a copy so the input mask is left unchanged.
            bool[] filled = (bool[])win.Clone();
            for (int i = 0; i < GlassBlockCount; i++)
            {
                if (!win[i] && !outside[i])
                {
                    filled[i] = true;
                }
            }
            return filled;
        }

        /// <summary>
        /// The grid size is returned even when no weights are ready.
        /// </summary>
        public bool TryGetLearnedCockpitWeights(out byte[] weights, out int cols, out int rows)
        {
            cols = GlassBlocksX;
            rows = GlassBlocksY;
            weights = _cockpitWeights;
            return _cockpitWeightsReady && weights != null;
        }

        public void SetHeatmapActive(bool on)
        {
            // Heat is cleared only when turning on from off, so repeated enables keep the history.
            if (on && !_heatmapActive)
            {
                Array.Clear(_glHeat, 0, GlassBlockCount);
            }
            _heatmapActive = on;
        }

        public bool HeatmapActive { get { return _heatmapActive; } }

        public void ResetHeatmap()
        {
            Array.Clear(_glHeat, 0, GlassBlockCount);
        }

        public void SetOverlayActive(bool on)
        {
            // Clears heat only when neither the overlay nor the heatmap was already active, so a
            // running heatmap keeps its history.
            if (on && !_overlayActive && !_heatmapActive)
            {
                Array.Clear(_glHeat, 0, GlassBlockCount);
            }
            _overlayActive = on;
        }

        /// <summary>
        /// Fills the caller's snapshot and reuses its arrays when their sizes already match the
        /// grid, which avoids allocating each frame.
        /// </summary>
        public bool TryGetOverlaySnapshot(OverlaySnapshot snap, bool includeFrame)
        {
            if (snap == null)
            {
                return false;
            }
            snap.Cols = GlassBlocksX;
            snap.Rows = GlassBlocksY;
            // Uses 110 degrees without LightCast2 parameters, with a minimum of 1.
            snap.FovDeg = Math.Max(1.0, _lightCast2?.Fov ?? 110.0);

            float[] weights = _cockpitWeightsF;
            // Falls back to default cockpit weights when no learned float weights of grid size
            // exist.
            if (weights == null || weights.Length != GlassBlockCount)
            {
                weights = BuildDefaultCockpitWeights();
            }
            if (snap.Weights == null || snap.Weights.Length != GlassBlockCount)
            {
                snap.Weights = new float[GlassBlockCount];
            }
            Array.Copy(weights, snap.Weights, GlassBlockCount);

            if (snap.Heat == null || snap.Heat.Length != GlassBlockCount)
            {
                snap.Heat = new float[GlassBlockCount];
            }
            for (int i = 0; i < GlassBlockCount; i++)
            {
                snap.Heat[i] = (float)_glHeat[i];
            }

            List<AreaSlot> slots = _orderedSlots;
            Dictionary<string, double> segAz = _segAz;
            // Creates the bar list on first use and clears it on every later call.
            List<OverlayBar> bars = snap.Bars ?? (snap.Bars = new List<OverlayBar>());
            bars.Clear();
            if (slots != null)
            {
                foreach (AreaSlot slot in slots)
                {
                    // Slots whose EffectIndex is outside 1..SlotCount have no colour entry and are
                    // left out.
                    if (slot.EffectIndex < 1 || slot.EffectIndex > SlotCount)
                    {
                        continue;
                    }
                    double found;
                    // A null azimuth map or a missing id puts the bar at 0 degrees.
                    double az = segAz != null && segAz.TryGetValue(slot.TargetId, out found) ? found : 0.0;
                    int r, g, b;
                    // The effect colour is stored one-based by EffectIndex.
                    TryParseArgb(_effectColors[slot.EffectIndex - 1], out r, out g, out b);
                    bars.Add(new OverlayBar
                    {
                        Name = string.Format("B{0}·{1}", slot.BarIndex, slot.SegIndex),
                        AzDeg = az,
                        R = (byte)r,
                        G = (byte)g,
                        B = (byte)b
                    });
                }
            }

            // Cleared first, so the flag stays false when no frame is requested or none can be
            // read.
            snap.HasFrame = false;
            if (includeFrame)
            {
                FillOverlayFrame(snap);
            }
            return true;
        }

        private void FillOverlayFrame(OverlaySnapshot snap)
        {
            // Samples one pixel at the centre of each block from the latest capture into a B, G,
            // R, 255 byte array.
            CaptureEngine engine = _simuLight?.CaptureEngine;
            if (engine == null || engine.IsDisposed)
            {
                return;
            }
            int frameSize = GlassBlockCount * 4;
            if (snap.Frame == null || snap.Frame.Length != frameSize)
            {
                snap.Frame = new byte[frameSize];
            }
            // Reads the latest frame while holding the capture engine's lock.
            engine.GetLock(() =>
            {
                Bitmap capture = engine.GetLatestFrame()?.Capture;
                if (capture == null || capture.Width == 0 || capture.Height == 0)
                {
                    return;
                }
                int width = capture.Width;
                int height = capture.Height;
                // Locks the bitmap as 32-bit ARGB so each pixel can be read as one int.
                BitmapData data = capture.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // The row buffer grows to the widest capture seen and is reused after that.
                    if (_rowBuffer == null || _rowBuffer.Length < width)
                    {
                        _rowBuffer = new int[width];
                    }
                    for (int row = 0; row < GlassBlocksY; row++)
                    {
                        // The source row is the block's vertical centre, clamped to the last row;
                        // block row 0 of 10 on a 1080-pixel image reads row 54.
                        int srcY = (int)((row + 0.5) / GlassBlocksY * height);
                        if (srcY >= height)
                        {
                            srcY = height - 1;
                        }
                        // Copies one source row, using the stride because rows can be padded.
                        Marshal.Copy(data.Scan0 + srcY * data.Stride, _rowBuffer, 0, width);
                        for (int col = 0; col < GlassBlocksX; col++)
                        {
                            int srcX = (int)((col + 0.5) / GlassBlocksX * width);
                            if (srcX >= width)
                            {
                                srcX = width - 1;
                            }
                            int pixel = _rowBuffer[srcX];
                            int dst = (row * GlassBlocksX + col) * 4;
                            // A 32-bit ARGB int holds blue in its low byte, then green, then red,
                            // so the output bytes are B, G, R and an opaque alpha.
                            snap.Frame[dst] = (byte)(pixel & 255);
                            snap.Frame[dst + 1] = (byte)(pixel >> 8 & 255);
                            snap.Frame[dst + 2] = (byte)(pixel >> 16 & 255);
                            snap.Frame[dst + 3] = 255;
                        }
                    }
                    snap.HasFrame = true;
                }
                finally
                {
                    // Unlocks even if the copy throws, so the bitmap is not left locked.
                    capture.UnlockBits(data);
                }
            });
        }

        /// <summary>
        /// Returns a fresh float copy, so callers never hold the live heat array; false unless the
        /// heatmap or overlay is active.
        /// </summary>
        public bool TryGetHeatmap(out float[] heat, out int cols, out int rows)
        {
            cols = GlassBlocksX;
            rows = GlassBlocksY;
            if (!_heatmapActive && !_overlayActive)
            {
                heat = null;
                return false;
            }
            float[] copy = new float[GlassBlockCount];
            for (int i = 0; i < GlassBlockCount; i++)
            {
                copy[i] = (float)_glHeat[i];
            }
            heat = copy;
            return true;
        }

        /// <summary>
        /// Each block's heat follows its luma quickly upward and slowly downward, and fades when
        /// the block has no samples.
        /// </summary>
        private void UpdateHeatmap()
        {
            for (int i = 0; i < GlassBlockCount; i++)
            {
                if (_glCount[i] == 0)
                {
                    // Without samples, heat decays by 3% per frame.
                    _glHeat[i] *= 0.97;
                }
                else
                {
                    double mean = _glLumaSum[i] / _glCount[i];
                    // Rising uses 0.5 and falling 0.03: heat 0.2 with mean 0.8 becomes 0.5, while
                    // heat 0.5 with mean 0 becomes 0.485.
                    double rate = mean > _glHeat[i] ? 0.5 : 0.03;
                    _glHeat[i] += (mean - _glHeat[i]) * rate;
                }
            }
        }

        /// <summary>Drops isolated blocks and fills single-block gaps in place.</summary>
        private static void CleanupMask(bool[] m)
        {
            // Reads from a copy so that changes made in this pass do not affect the neighbour
            // counts of later blocks.
            bool[] src = (bool[])m.Clone();
            for (int y = 0; y < GlassBlocksY; y++)
            {
                for (int x = 0; x < GlassBlocksX; x++)
                {
                    int idx = y * GlassBlocksX + x;
                    int neighbours = 0;
                    if (x > 0 && src[idx - 1]) neighbours++;
                    if (x < GlassBlocksX - 1 && src[idx + 1]) neighbours++;
                    if (y > 0 && src[idx - GlassBlocksX]) neighbours++;
                    if (y < GlassBlocksY - 1 && src[idx + GlassBlocksX]) neighbours++;
                    // A set block stays only with at least 2 of its 4 neighbours set; an unset
                    // block becomes set with 3 or more.
                    m[idx] = src[idx] ? neighbours >= 2 : neighbours >= 3;
                }
            }
        }

        /// <summary>
        /// A block becomes set if it or any 4-neighbour is set; cells outside the grid count as
        /// unset.
        /// </summary>
        private static bool[] MorphDilate(bool[] m)
        {
            bool[] result = new bool[m.Length];
            for (int y = 0; y < GlassBlocksY; y++)
            {
                for (int x = 0; x < GlassBlocksX; x++)
                {
                    int idx = y * GlassBlocksX + x;
                    result[idx] = m[idx]
                        || (x > 0 && m[idx - 1])
                        || (x < GlassBlocksX - 1 && m[idx + 1])
                        || (y > 0 && m[idx - GlassBlocksX])
                        || (y < GlassBlocksY - 1 && m[idx + GlassBlocksX]);
                }
            }
            return result;
        }

        /// <summary>
        /// A block stays set only if it and every 4-neighbour are set; cells outside the grid count
        /// as set, so shapes touching the edge do not shrink from it.
        /// </summary>
        private static bool[] MorphErode(bool[] m)
        {
            bool[] result = new bool[m.Length];
            for (int y = 0; y < GlassBlocksY; y++)
            {
                for (int x = 0; x < GlassBlocksX; x++)
                {
                    int idx = y * GlassBlocksX + x;
                    result[idx] = m[idx]
                        && (x == 0 || m[idx - 1])
                        && (x == GlassBlocksX - 1 || m[idx + 1])
                        && (y == 0 || m[idx - GlassBlocksX])
                        && (y == GlassBlocksY - 1 || m[idx + GlassBlocksX]);
                }
            }
            return result;
        }

        /// <summary>
        /// Closing: iter dilations then iter erosions, which fill gaps and holes up to about twice
        /// iter blocks wide.
        /// </summary>
        private static bool[] MorphClose(bool[] m, int iter)
        {
            for (int i = 0; i < iter; i++)
            {
                m = MorphDilate(m);
            }
            for (int i = 0; i < iter; i++)
            {
                m = MorphErode(m);
            }
            return m;
        }

        /// <summary>
        /// Opening: iter erosions then iter dilations, which remove specks and strands too thin to
        /// survive the erosions.
        /// </summary>
        private static bool[] MorphOpen(bool[] m, int iter)
        {
            for (int i = 0; i < iter; i++)
            {
                m = MorphErode(m);
            }
            for (int i = 0; i < iter; i++)
            {
                m = MorphDilate(m);
            }
            return m;
        }

        public void SetProximity(double lonely)
        {
            // The clamped value is stored as its 64-bit pattern with an atomic exchange, so
            // another thread never reads half of an update.
            Interlocked.Exchange(ref _lonelyBits, BitConverter.DoubleToInt64Bits(Clamp01(lonely)));
        }

        public void SetFlagParams(FlagParams parameters)
        {
            // A null argument becomes the defaults; the copy keeps later edits by the caller out
            // of the stored parameters.
            _flags = (parameters ?? FlagParams.CreateDefault()).Clone();
        }

        public void SetFlagStates(int flagMask)
        {
            _flagMask = flagMask;
        }

        public void PreviewFlag(int bit, double seconds)
        {
            _previewMask = bit;
            // The preview deadline is the flag stopwatch time plus the duration in milliseconds;
            // 2.5 seconds adds 2500.
            Interlocked.Exchange(ref _previewUntilMs, _flagClock.ElapsedMilliseconds + (long)(seconds * 1000.0));
        }

        public void SetPitLimiterParams(PitLimiterParams parameters)
        {
            _pitLimiter = (parameters ?? PitLimiterParams.CreateDefault()).Clone();
        }

        public void SetPitLimiterState(bool on)
        {
            // Stored as 1 or 0 rather than a bool.
            _pitLimiterOn = on ? 1 : 0;
        }

        public void PreviewPitLimiter(double seconds)
        {
            Interlocked.Exchange(ref _pitPreviewUntilMs, _flagClock.ElapsedMilliseconds + (long)(seconds * 1000.0));
        }

        public void SetCabinSenseParams(CabinSenseParams parameters)
        {
            _cabinSense = (parameters ?? CabinSenseParams.CreateDefault()).Clone();
        }

        public void SetMovingState(bool moving)
        {
            // Written atomically because the learn updates read it with Volatile.Read.
            Interlocked.Exchange(ref _moving, moving ? 1 : 0);
        }

        public void RelearnCabin()
        {
            // Raises the relearn request flag with an atomic write.
            Interlocked.Exchange(ref _relearnReq, 1);
        }
    }
}
