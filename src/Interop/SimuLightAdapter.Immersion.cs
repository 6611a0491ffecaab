using System;
using SimHub.Logging;

namespace RendaTro.Interop
{
    /// <summary>
    ///     Scene-light projection from the shared immersion bins, and the cockpit weight maps
    ///     that decide which screen blocks feed the sampling.
    /// </summary>
    public partial class SimuLightAdapter
    {
        /// <summary>
        /// Lightcast path: build the per-segment light from ONE painted room colour plus a
        /// few LOCAL hot sources extracted from the immersion bins. Each segment picks up
        /// the sources near its azimuth, the out-of-view phantoms, the ambient floor and
        /// the bounce/flash fade; night fades toward the floor.
        /// </summary>
        public bool UpdateRegionsFromLightCast()
        {
            if (!IsAvailable)
            {
                CaptureDiag = "adapter not available";
                return false;
            }

            var slots = _orderedSlots;
            if (slots == null || slots.Count == 0)
            {
                CaptureDiag = "no segments mapped";
                return false;
            }

            try
            {
                // One sample pass through the glass mask: scene colour, scene luma and cabin sense.
                var glassMask = _glassMask;
                double sceneR, sceneG, sceneB, sceneLuma;
                bool cabinSensed;
                CabinSenseParams cabinSense;
                if (!CaptureColumnBins(out sceneR, out sceneG, out sceneB, out sceneLuma, out cabinSensed, out cabinSense, glassMask, null, null))
                {
                    return false;
                }

                var slotCount = slots.Count;

                // Learn glass weights from decode frames, one frame per call.
                if (_glassLearnFrames > 0)
                {
                    UpdateGlassLearn();
                }

                // Region tint cockpit sense. Both consumers poll on their own cadence; decode only flags activity.
                if (_heatmapActive || _overlayActive) UpdateHeatmap();

                var p = _lightCast;
                var segAz = _segAz;

                double spread = Math.Max(1.0, p.Spread);
                double halfFov = p.Fov / 2.0;
                double surroundClamp = Clamp01(p.Surround);
                double salience = Math.Max(1.0, surroundClamp * 180.0);

                // Time constants are wall-clock.
                long nowTicks = DateTime.UtcNow.Ticks;
                double dtSec = _lastImmersionTicks == 0 ? 1.0 / 30.0 : (nowTicks - _lastImmersionTicks) / 1e7;
                _lastImmersionTicks = nowTicks;
                if (dtSec < 0.005) dtSec = 0.005; else if (dtSec > 0.25) dtSec = 0.25;

                // Mean linear colour across the lit immersion bins.
                double immersionMeanR = 0;
                double immersionMeanG = 0;
                double immersionMeanB = 0;
                int immersionMeanCount = 0;
                for (int bi = 0; bi < ImmersionBins; bi++)
                {
                    if (_binN[bi] == 0) continue;
                    immersionMeanR += _binR[bi] / _binN[bi];
                    immersionMeanG += _binG[bi] / _binN[bi];
                    immersionMeanB += _binB[bi] / _binN[bi];
                    immersionMeanCount++;
                }
                if (immersionMeanCount > 0)
                {
                    immersionMeanR /= immersionMeanCount;
                    immersionMeanG /= immersionMeanCount;
                    immersionMeanB /= immersionMeanCount;
                }

                // Scene luma for flash detection (Rec. 709 weighted immersion mean).
                double curSceneLumaImm = 0.2126 * immersionMeanR + 0.7152 * immersionMeanG + 0.0722 * immersionMeanB;

                // Detect scene luma rising sharply = flash. Rise > 0.1 kicks the impulse (gain 2.5), capped at 1.0.
                if (_prevSceneLumaImm >= 0 && (curSceneLumaImm - _prevSceneLumaImm) > 0.1)
                {
                    _flashBoost = Math.Min(1.0, _flashBoost + (curSceneLumaImm - _prevSceneLumaImm) * 2.5);
                }
                _prevSceneLumaImm = curSceneLumaImm;

                // Exponential decay with a 0.15 s time constant.
                _flashBoost *= Math.Exp(-dtSec / 0.15);
                if (_flashBoost < 0.01) _flashBoost = 0;
                UpdatePassByTracking(p.SweepPersistence, p.Fov, dtSec, halfFov, curSceneLumaImm);

                // Total Gaussian weight across the bins: normalises the phantom contributions.
                double totalW = 0;
                for (int b = 0; b < ImmersionBins; b++)
                {
                    double angB = ((b + 0.5) / ImmersionBins - 0.5) * p.Fov;
                    double dB = angB / spread;
                    totalW += Math.Exp(-0.5 * dB * dB);
                }
                if (totalW <= 0) return false;

                // Floor = 25th percentile of lit-bin luma; unlit bins are ignored.
                int litCount = 0;
                for (int b = 0; b < ImmersionBins; b++)
                {
                    if (_binN[b] == 0) continue;
                    _lcLumaScratch[litCount++] = BinLuma(b);
                }
                // With fewer than four lit bins the scene luma stands in.
                double bgEs;
                if (litCount < 4)
                {
                    bgEs = sceneLuma;
                }
                else
                {
                    Array.Sort(_lcLumaScratch, 0, litCount);
                    bgEs = _lcLumaScratch[(int)(litCount * 0.25)];
                }

                // Single background master: one eased value feeds ratio, floor and excess.
                if (_lcBgEased <= 0) _lcBgEased = bgEs; else _lcBgEased += (bgEs - _lcBgEased) * 0.3;
                double bg = _lcBgEased;

                // Room paint = scene colour scaled by the background-to-scene luma ratio.
                double denom = sceneLuma > 1e-6 ? sceneLuma : 1.0;
                double ratio = bg / denom;
                double paintR = sceneR * ratio;
                double paintG = sceneG * ratio;
                double paintB = sceneB * ratio;

                // The ONE night drama term — boosts phantoms, fades the bounce and darkens the floor.
                double nightGate = Clamp01(_nightLevel * Clamp01(p.NightResponse) * 1.6);
                double phantomBoost = 1.0 + Math.Max(0.0, p.PhantomDrama) * nightGate;
                double effBounce = Math.Max(0.0, p.Bounce) * (1.0 - SkyBandWidthFrac * nightGate);
                double effFloor = Math.Max(0.0, p.AmbientFloor) * (1.0 - Clamp01(p.NightDarken) * nightGate);

                // Extraction: local peaks above the excess floor, standing out from the bins 6 away, narrow enough to be a source; then the cap on the largest excess.
                double sensitivity = Math.Max(0.05, p.SourceSensitivity);
                double strictExcess = Math.Max(Math.Min(0.97, 0.5 / sensitivity), sceneLuma * Math.Max(1.0, p.SourceFloorMul));
                int bandHalf = Math.Max(6, 12);
                int raw = 0;
                for (int b = 1; b < ImmersionBins - 1; b++)
                {
                    if (_binN[b] == 0) continue;
                    double v = _binMaxL[b];
                    if (v < strictExcess) continue;
                    if (v < _binMaxL[b - 1] || v < _binMaxL[b + 1]) continue;

                    // The peak must rise above the bins 6 either side.
                    {
                        int edgeLo = Math.Max(0, b - 6);
                        int edgeHi = Math.Min(ImmersionBins - 1, b + 6);
                        double horizon = Math.Max(_binMaxL[edgeLo], _binMaxL[edgeHi]);
                        if (v - horizon < SkyBandRowFrac) continue;
                    }

                    // The source is the contiguous lit run around the peak at or above half its luma. A run wider than 12 bins is skipped.
                    double edgeNoise = v * 0.5;
                    int runLo = b;
                    while (runLo > 0 && _binN[runLo - 1] > 0 && _binMaxL[runLo - 1] >= edgeNoise) runLo--;
                    int runHi = b;
                    while (runHi < ImmersionBins - 1 && _binN[runHi + 1] > 0 && _binMaxL[runHi + 1] >= edgeNoise) runHi++;
                    int runLen = runHi - runLo + 1;
                    if (runLen > bandHalf) { b = runHi; continue; }

                    // Luma-weighted azimuth centroid and mean colour across the run — one pass.
                    double sumW = 0; double centroidAz = 0;
                    double meanR = 0; double meanG = 0; double meanB = 0;
                    for (int rb = runLo; rb <= runHi; rb++)
                    {
                        double rLuma = _binMaxL[rb];
                        double rWc = (rb + 0.5) / ImmersionBins;
                        sumW += rLuma;
                        centroidAz += rLuma * ((rWc - 0.5) * p.Fov);
                        meanR += _binR[rb] / _binN[rb];
                        meanG += _binG[rb] / _binN[rb];
                        meanB += _binB[rb] / _binN[rb];
                    }
                    meanR /= runLen; meanG /= runLen; meanB /= runLen;

                    // Normalise the colour to its peak channel, preserving hue.
                    double blobPeak = Math.Max(meanR, Math.Max(meanG, meanB));
                    if (blobPeak > 1e-6) { meanR /= blobPeak; meanG /= blobPeak; meanB /= blobPeak; }

                    _srcAz[raw] = (sumW > 0) ? (centroidAz / sumW) : (((b + 0.5) / ImmersionBins - 0.5) * p.Fov);
                    _srcExcess[raw] = Math.Max(0.0, v - bg) * sensitivity;
                    _srcR[raw] = meanR;
                    _srcG[raw] = meanG;
                    _srcB[raw] = meanB;
                    raw++;

                    // One slot per source — skip past it so a wide source cannot claim two.
                    b = runHi;
                    if (raw >= ImmersionBins) break;
                }

                // Cap: keep the Cap largest Excess sources.
                int cap = Math.Max(1, p.SourceCap);
                if (raw > cap)
                {
                    // Scratch-copy ranking: parallel arrays move in lockstep; no per-frame index/tuple.
                    Array.Copy(_srcExcess, _srcSort, raw);
                    Array.Sort(_srcSort, 0, raw);
                    double keepFloor = _srcSort[raw - cap];
                    int kept = 0;
                    for (int k = 0; k < raw && kept < cap; k++)
                    {
                        if (_srcExcess[k] < keepFloor) continue;
                        _srcAz[kept] = _srcAz[k];
                        _srcExcess[kept] = _srcExcess[k];
                        _srcR[kept] = _srcR[k];
                        _srcG[kept] = _srcG[k];
                        _srcB[kept] = _srcB[k];
                        kept++;
                    }
                    raw = kept;
                }

                double gain = Math.Max(0.0, p.CastIntensity);
                double saturation = Math.Max(0.0, p.Saturation);
                double gray = Clamp01(p.Grayscale);
                int n = slotCount;
                for (int areaIdx = 0; areaIdx < n; areaIdx++)
                {
                    var slot = slots[areaIdx];

                    double az = segAz.TryGetValue(slot.TargetId, out var azHit) ? azHit : 0.0;

                    double clampAz = az < -halfFov ? -halfFov : (az > halfFov ? halfFov : az);
                    double outDeg = Math.Abs(az) - halfFov;
                    double surround = outDeg <= 0 ? 1.0 : Math.Exp(-0.5 * (outDeg / salience) * (outDeg / salience));

                    // LOCAL lighting (StrictLocal) samples the lit-bin window around the segment's own azimuth; out-of-view segments use the phantom sum.
                    double flashBoostGlobal = _flashBoost;
                    if (p.StrictLocal)
                    {
                        double rLocal;
                        double gLocal;
                        double bLocal;
                        if (outDeg <= 0)
                        {
                            int centerBin = (int)Math.Floor((az / p.Fov + 0.5) * ImmersionBins);
                            int halfBins = Math.Max(0, (int)Math.Round((p.BarFan / p.Fov) * ImmersionBins / 2.0));
                            double stdBins = Math.Max(1.0, halfBins);
                            double wsum = 0; rLocal = 0; gLocal = 0; bLocal = 0;
                            for (int k = centerBin - halfBins; k <= centerBin + halfBins; k++)
                            {
                                if (k < 0 || k >= ImmersionBins) continue;
                                if (_binN[k] == 0) continue;
                                double dx = k - centerBin;
                                double gw = Math.Exp(-0.5 * dx * dx / (stdBins * stdBins));
                                rLocal += (_binR[k] / _binN[k]) * gw;
                                gLocal += (_binG[k] / _binN[k]) * gw;
                                bLocal += (_binB[k] / _binN[k]) * gw;
                                wsum += gw;
                            }
                            if (wsum > 0) { rLocal /= wsum; gLocal /= wsum; bLocal /= wsum; }
                            rLocal *= gain; gLocal *= gain; bLocal *= gain;
                        }
                        else
                        {
                            // OUT OF VIEW: the phantom sum stands in for the off-screen world.
                            rLocal = 0; gLocal = 0; bLocal = 0;
                            foreach (var ph in _phantoms)
                            {
                                double d = AngDiffDeg(ph.Az, az) / spread;
                                double gw = Math.Exp(-0.5 * d * d) * surroundClamp * (ph.Span / totalW) * phantomBoost * ph.Geo;
                                rLocal += ph.R * gw; gLocal += ph.G * gw; bLocal += ph.B * gw;
                            }
                        }

                        // Saturation pull-to-luma.
                        if (Math.Abs(saturation - 1.0) > 0.001)
                        {
                            if (rLocal > 0 || gLocal > 0 || bLocal > 0)
                            {
                                double luma = 0.2126 * rLocal + 0.7152 * gLocal + 0.0722 * bLocal;
                                rLocal = Math.Max(0.0, luma + (rLocal - luma) * saturation);
                                gLocal = Math.Max(0.0, luma + (gLocal - luma) * saturation);
                                bLocal = Math.Max(0.0, luma + (bLocal - luma) * saturation);
                            }
                        }

                        // Grayscale blend toward luma.
                        if (gray > 0)
                        {
                            if (rLocal > 0 || gLocal > 0 || bLocal > 0)
                            {
                                double luma = 0.2126 * rLocal + 0.7152 * gLocal + 0.0722 * bLocal;
                                rLocal = rLocal + (luma - rLocal) * gray;
                                gLocal = gLocal + (luma - gLocal) * gray;
                                bLocal = bLocal + (luma - bLocal) * gray;
                            }
                        }

                        _accR[areaIdx] = (long)Math.Round(LinearToSrgb01(rLocal * p.Gain) * 255.0);
                        _accG[areaIdx] = (long)Math.Round(LinearToSrgb01(gLocal * p.Gain) * 255.0);
                        _accB[areaIdx] = (long)Math.Round(LinearToSrgb01(bLocal * p.Gain) * 255.0);
                        _accN[areaIdx] = 1;
                        continue;
                    }

                    {
                        // Extracted sources, Gaussian-weighted by their distance to the segment's clamped azimuth.
                        double rSum = 0;
                        double gSum = 0;
                        double bSum = 0;
                        for (int b = 0; b < raw; b++)
                        {
                            double peakAngD = AngDiffDeg(_srcAz[b], clampAz) / spread;
                            double peakGw = Math.Exp(-0.5 * peakAngD * peakAngD) * _srcExcess[b] * gain * surround;
                            rSum += _srcR[b] * peakGw;
                            gSum += _srcG[b] * peakGw;
                            bSum += _srcB[b] * peakGw;
                        }

                        // Saturation pull-to-luma.
                        if (Math.Abs(saturation - 1.0) > 0.001)
                        {
                            if (rSum > 0 || gSum > 0 || bSum > 0)
                            {
                                double luma = 0.2126 * rSum + 0.7152 * gSum + 0.0722 * bSum;
                                rSum = Math.Max(0.0, luma + (rSum - luma) * saturation);
                                gSum = Math.Max(0.0, luma + (gSum - luma) * saturation);
                                bSum = Math.Max(0.0, luma + (bSum - luma) * saturation);
                            }
                        }

                        // Phantoms: phantomBoost scales them as night drama.
                        foreach (var ph in _phantoms)
                        {
                            double d = AngDiffDeg(ph.Az, az) / spread;
                            double gw = Math.Exp(-0.5 * d * d) * surroundClamp * (ph.Span / totalW) * phantomBoost * ph.Geo;
                            rSum += ph.R * gw;
                            gSum += ph.G * gw;
                            bSum += ph.B * gw;
                        }

                        // Edge proximity: how strongly the nearest source faces this segment, floored at 0.15.
                        double aheadServing = 0;
                        for (int b = 0; b < raw; b++)
                        {
                            double srcD = AngDiffDeg(_srcAz[b], clampAz) / spread;
                            double srcBehind = Math.Exp(-0.5 * srcD * srcD);
                            if (srcBehind > aheadServing) aheadServing = srcBehind;
                        }
                        double edgeProximity = 0.15 + 0.85 * aheadServing;

                        // Ambient floor from the room's paint.
                        rSum += paintR * effFloor;
                        gSum += paintG * effFloor;
                        bSum += paintB * effFloor;

                        // Bounce follows edge proximity; the flash impulse lifts the scene colour.
                        double sceneFade = effBounce * edgeProximity + flashBoostGlobal * 0.8;
                        rSum += sceneR * sceneFade;
                        gSum += sceneG * sceneFade;
                        bSum += sceneB * sceneFade;

                        // Grayscale blend toward luma — no brightness added.
                        if (gray > 0)
                        {
                            if (rSum > 0 || gSum > 0 || bSum > 0)
                            {
                                double luma = 0.2126 * rSum + 0.7152 * gSum + 0.0722 * bSum;
                                rSum = rSum + (luma - rSum) * gray;
                                gSum = gSum + (luma - gSum) * gray;
                                bSum = bSum + (luma - bSum) * gray;
                            }
                        }

                        _accR[areaIdx] = (long)Math.Round(LinearToSrgb01(rSum * p.Gain) * 255.0);
                        _accG[areaIdx] = (long)Math.Round(LinearToSrgb01(gSum * p.Gain) * 255.0);
                        _accB[areaIdx] = (long)Math.Round(LinearToSrgb01(bSum * p.Gain) * 255.0);
                        _accN[areaIdx] = 1;
                    }
                }

                if (cabinSensed)
                {
                    UpdateCabinSense(cabinSense);
                }

                // One shared seam ahead of the broadcast.
                bool commit = ApplyColorPipelineAndStore(
                    slots, slotCount, false,
                    LinearToSrgb01(sceneLuma), LinearToSrgb01(sceneR), LinearToSrgb01(sceneG), LinearToSrgb01(sceneB), false);

                var ab = "";
                for (int i = 0; i < raw && i < 6; i++)
                {
                    ab += (i == 0 ? "" : " ") + string.Format("{0:F0}:{1:F2}", _srcAz[i], _srcExcess[i]);
                }
                CaptureDiag = commit
                    ? string.Format("lightcast regions={0} fov={1:F0} spread={2:F0} floor={3:F2} cast={4:F1} sources={5} src=[{6}] phantoms={7} bg={8:F3} night={9:F2} scene={10:F3} gray={11:F2}{12}",
                        n, p.Fov, p.Spread, p.AmbientFloor, p.CastIntensity, raw, ab, _phantoms.Count, bg, _nightLevel, sceneLuma, gray, CabinDiagSuffix())
                    : "lightcast no output";
                return commit;
            }
            catch (Exception ex)
            {
                CaptureDiag = "lightcast error: " + ex.Message;
                SimHub.Logging.Current.Warn("[BrilaZo] UpdateRegionsFromLightCast failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// LightCast 2.0: each segment crops the immersion bins around its azimuth (FoV + Spread),
        /// keeps only the crop's luma excess over the room's background scaled by Contrast, then adds
        /// the ambient floor, bounce and flash, with saturation, grayscale and a dark-scene gate.
        /// While the interior mask is being learned, no light is produced.
        /// </summary>
        public bool UpdateRegionsFromLightCast2()
        {
            if (!IsAvailable)
            {
                CaptureDiag = "adapter not available";
                return false;
            }

            var slots = _orderedSlots;
            if (slots == null || slots.Count == 0)
            {
                CaptureDiag = "no segments mapped";
                return false;
            }

            try
            {
                // While learning the interior the whole frame is sampled; afterwards the learned mask applies.
                var interiorMask = _interiorMask;
                var sampleMask = _interiorLearnFrames > 0 ? null : interiorMask;
                double sceneR, sceneG, sceneB, sceneLuma;
                bool cabinSensed;
                CabinSenseParams cabinSense;
                if (!CaptureColumnBins(out sceneR, out sceneG, out sceneB, out sceneLuma, out cabinSensed, out cabinSense, sampleMask, null, null))
                {
                    return false;
                }

                if (_interiorLearnFrames > 0)
                {
                    UpdateInteriorLearn();
                    CaptureDiag = string.Format("interior auto-detect: {0} frames left", _interiorLearnFrames);
                    return false;
                }

                if (_heatmapActive || _overlayActive) UpdateHeatmap();

                var p = _lightCast2;
                var segAz = _segAz;

                double spread = Math.Max(1.0, p.Spread);
                double halfFov = p.Fov / 2.0;
                double surroundClamp = Clamp01(p.Surround);
                double salience = Math.Max(1.0, surroundClamp * 180.0);
                double contrastGain = Math.Max(0.0, p.Contrast) * 6.0;

                long nowTicks = DateTime.UtcNow.Ticks;
                double dtSec = _lastImmersionTicks == 0 ? 1.0 / 30.0 : (nowTicks - _lastImmersionTicks) / 1e7;
                _lastImmersionTicks = nowTicks;
                if (dtSec < 0.005) dtSec = 0.005; else if (dtSec > 0.25) dtSec = 0.25;

                // Mean linear colour across the lit immersion bins, for flash detection.
                double meanR = 0;
                double meanG = 0;
                double meanB = 0;
                int meanCount = 0;
                for (int b = 0; b < ImmersionBins; b++)
                {
                    if (_binN[b] == 0) continue;
                    meanR += _binR[b] / _binN[b];
                    meanG += _binG[b] / _binN[b];
                    meanB += _binB[b] / _binN[b];
                    meanCount++;
                }
                if (meanCount > 0)
                {
                    meanR /= meanCount;
                    meanG /= meanCount;
                    meanB /= meanCount;
                }

                double curSceneLumaImm = 0.2126 * meanR + 0.7152 * meanG + 0.0722 * meanB;
                if (_prevSceneLumaImm >= 0 && (curSceneLumaImm - _prevSceneLumaImm) > 0.1)
                {
                    _flashBoost = Math.Min(1.0, _flashBoost + (curSceneLumaImm - _prevSceneLumaImm) * 2.5);
                }
                _prevSceneLumaImm = curSceneLumaImm;

                _flashBoost *= Math.Exp(-dtSec / 0.15);
                if (_flashBoost < 0.01) _flashBoost = 0;

                // Total Gaussian weight across the bins: fallback normaliser for an empty crop.
                double totalW = 0;
                for (int b = 0; b < ImmersionBins; b++)
                {
                    double dB = ((b + 0.5) / ImmersionBins - 0.5) * p.Fov / spread;
                    totalW += Math.Exp(-0.5 * dB * dB);
                }
                if (totalW <= 0) return false;

                // Background = 25th percentile of lit-bin luma, eased.
                int litCount = 0;
                for (int b = 0; b < ImmersionBins; b++)
                {
                    if (_binN[b] == 0) continue;
                    _lcLumaScratch[litCount++] = BinLuma(b);
                }
                double bgEs;
                if (litCount < 4)
                {
                    bgEs = sceneLuma;
                }
                else
                {
                    Array.Sort(_lcLumaScratch, 0, litCount);
                    bgEs = _lcLumaScratch[(int)(litCount * 0.25)];
                }

                if (_lcBgEased <= 0) _lcBgEased = bgEs; else _lcBgEased += (bgEs - _lcBgEased) * 0.3;
                double bg = _lcBgEased;

                double denom = sceneLuma > 1e-6 ? sceneLuma : 1.0;
                double ratio = bg / denom;
                double paintR = sceneR * ratio;
                double paintG = sceneG * ratio;
                double paintB = sceneB * ratio;

                double nightGate = _nightLevel * Clamp01(p.NightResponse);
                double effBounce = Math.Max(0.0, p.Bounce) * (1.0 - SkyBandWidthFrac * nightGate);
                double effFloor = Math.Max(0.0, p.AmbientFloor) * (1.0 - Clamp01(p.NightDarken) * nightGate);
                double saturation = Math.Max(0.0, p.Saturation);
                double gray = Clamp01(p.Grayscale);

                // Dark gate: a dark scene (sRGB luma below the knee) fades the output quadratically.
                double darkGate = 1.0;
                double darkGateStrength = Clamp01(p.DarkGate);
                if (darkGateStrength > 0)
                {
                    double sceneSrgb = LinearToSrgb01(sceneLuma);
                    double gateKnee = MinSpan + 0.2 * darkGateStrength;
                    double gateLevel = gateKnee > 1e-6 ? sceneSrgb / gateKnee : 1.0;
                    if (gateLevel > 1.0) gateLevel = 1.0;
                    darkGate = gateLevel * gateLevel;
                }

                int n = slots.Count;
                for (int areaIdx = 0; areaIdx < n; areaIdx++)
                {
                    var slot = slots[areaIdx];

                    double az = segAz.TryGetValue(slot.TargetId, out var azHit) ? azHit : 0.0;
                    double clampAz = az < -halfFov ? -halfFov : (az > halfFov ? halfFov : az);
                    double outDeg = Math.Abs(az) - halfFov;
                    double surround = outDeg <= 0 ? 1.0 : Math.Exp(-0.5 * (outDeg / salience) * (outDeg / salience));

                    // Crop: Gaussian-weighted mean colour of the bins around the segment's azimuth.
                    double cropR = 0;
                    double cropG = 0;
                    double cropB = 0;
                    double cropW = 0;
                    for (int b = 0; b < ImmersionBins; b++)
                    {
                        if (_binN[b] == 0) continue;
                        double d = AngDiffDeg(((b + 0.5) / ImmersionBins - 0.5) * p.Fov, clampAz) / spread;
                        double gw = Math.Exp(-0.5 * d * d);
                        double perSample = gw / _binN[b];
                        cropR += _binR[b] * perSample;
                        cropG += _binG[b] * perSample;
                        cropB += _binB[b] * perSample;
                        cropW += gw;
                    }
                    double norm = cropW > 1e-9 ? cropW : totalW;
                    double r = cropR / norm;
                    double g = cropG / norm;
                    double bl = cropB / norm;

                    // Only the crop's excess over the room's background survives, scaled by Contrast.
                    double cropLuma = 0.2126 * r + 0.7152 * g + 0.0722 * bl;
                    double excess = Math.Max(0.0, cropLuma - bg) * contrastGain;
                    double scale = cropLuma > 1e-6 ? excess / cropLuma : 0.0;
                    r *= scale;
                    g *= scale;
                    bl *= scale;

                    // Saturation pull-to-luma.
                    if (Math.Abs(saturation - 1.0) > 0.001)
                    {
                        if (r > 0 || g > 0 || bl > 0)
                        {
                            double luma = 0.2126 * r + 0.7152 * g + 0.0722 * bl;
                            r = Math.Max(0.0, luma + (r - luma) * saturation);
                            g = Math.Max(0.0, luma + (g - luma) * saturation);
                            bl = Math.Max(0.0, luma + (bl - luma) * saturation);
                        }
                    }

                    r *= surround;
                    g *= surround;
                    bl *= surround;

                    // Ambient floor from the room's paint.
                    r += paintR * effFloor;
                    g += paintG * effFloor;
                    bl += paintB * effFloor;

                    // Bounce and flash impulse lift the scene colour.
                    double sceneFade = effBounce + _flashBoost * 0.8;
                    r += sceneR * sceneFade;
                    g += sceneG * sceneFade;
                    bl += sceneB * sceneFade;

                    // Grayscale blend toward luma.
                    if (gray > 0)
                    {
                        if (r > 0 || g > 0 || bl > 0)
                        {
                            double luma = 0.2126 * r + 0.7152 * g + 0.0722 * bl;
                            r += (luma - r) * gray;
                            g += (luma - g) * gray;
                            bl += (luma - bl) * gray;
                        }
                    }

                    r *= darkGate;
                    g *= darkGate;
                    bl *= darkGate;

                    _accR[areaIdx] = (long)Math.Round(LinearToSrgb01(r * p.Gain) * 255.0);
                    _accG[areaIdx] = (long)Math.Round(LinearToSrgb01(g * p.Gain) * 255.0);
                    _accB[areaIdx] = (long)Math.Round(LinearToSrgb01(bl * p.Gain) * 255.0);
                    _accN[areaIdx] = 1;
                }

                if (cabinSensed)
                {
                    UpdateCabinSense(cabinSense);
                }

                bool commit = ApplyColorPipelineAndStore(
                    slots, n, false,
                    LinearToSrgb01(sceneLuma), LinearToSrgb01(sceneR), LinearToSrgb01(sceneG), LinearToSrgb01(sceneB), false);

                CaptureDiag = commit
                    ? string.Format("lightcast2 regions={0} fov={1:F0} spread={2:F0} floor={3:F2} contrast={4:F1} bg={5:F3} night={6:F2} scene={7:F3} gate={8:F2} gray={9:F2}{10}",
                        n, p.Fov, p.Spread, p.AmbientFloor, p.Contrast, bg, _nightLevel, sceneLuma, darkGate, gray, CabinDiagSuffix())
                    : "lightcast2 no output";
                return commit;
            }
            catch (Exception ex)
            {
                CaptureDiag = "lightcast2 error: " + ex.Message;
                SimHub.Logging.Current.Warn("[BrilaZo] UpdateRegionsFromLightCast2 failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        ///     Set the cockpit weight map: GlassBlockCount bytes, row-major, GlassBlocksX blocks per row
        ///     (0–255 weights). Null or a wrong size resets to the built-in bottom rectangle.
        ///     Builds the pow(w/255, Gamma) weight field and the cockpit mask (weight > TintHueBins).
        /// </summary>
        public void SetCockpitWeights(byte[] weights)
        {
            if (weights == null || weights.Length != GlassBlockCount)
            {
                _cockpitActiveWeights = null;
                _cockpitWeightsF = BuildDefaultCockpitWeights();
                _cockpitMask = BuildDefaultCockpitMask();
                return;
            }

            var weightsF = new float[GlassBlockCount];
            var mask = new bool[GlassBlockCount];
            for (int i = 0; i < GlassBlockCount; i++)
            {
                weightsF[i] = (float)Math.Pow(weights[i] / 255.0, CockpitWeightGamma);
                mask[i] = weights[i] > TintHueBins;
            }

            _cockpitActiveWeights = weights;
            _cockpitWeightsF = weightsF;
            _cockpitMask = mask;
        }

        // Default cockpit mask: block rows whose centre lies between 45 % and 98 % of the screen height.
        private bool[] BuildDefaultCockpitMask()
        {
            var mask = new bool[GlassBlockCount];
            for (int i = 0; i < GlassBlockCount; i++)
            {
                double rowFrac = (i / GlassBlocksX + 0.5) / 144.0;
                mask[i] = rowFrac >= 0.45 && rowFrac <= 0.98;
            }
            return mask;
        }

        // Default cockpit weights: zero outside 50–98 % of the height, ramping up to 1 by 80 %,
        // full to 94 %, then easing down to 0.5 at 98 %.
        private float[] BuildDefaultCockpitWeights()
        {
            var weightsF = new float[GlassBlockCount];
            for (int i = 0; i < GlassBlockCount; i++)
            {
                double rowFrac = (i / GlassBlocksX + 0.5) / 144.0;
                if (rowFrac < 0.5 || rowFrac > 0.98) continue;

                double w;
                if (rowFrac < 0.8)
                {
                    w = (rowFrac - 0.5) / 0.3;
                }
                else if (rowFrac < 0.94)
                {
                    w = 1.0;
                }
                else
                {
                    w = 1.0 - (rowFrac - 0.94) / 0.04 * 0.5;
                }

                if (w < 0.0) w = 0.0; else if (w > 1.0) w = 1.0;
                weightsF[i] = (float)Math.Pow(w, CockpitWeightGamma);
            }
            return weightsF;
        }

        // Sample weights for the configured SampleRegion: "Whole" = every block, "Windows" = the
        // inverse of the base weights, anything else = the base weights. Cached per base field and mode.
        private float[] EffectiveSampleWeights(float[] baseW)
        {
            if (baseW == null)
            {
                return null;
            }

            string mode = _autoFx?.SampleRegion;
            var cached = _sampleWeightsF;
            if (cached != null && _sampleWeightsSrc == baseW && string.Equals(_sampleWeightsMode, mode, StringComparison.OrdinalIgnoreCase))
            {
                return cached;
            }

            float[] result;
            if (string.Equals(mode, "Whole", StringComparison.OrdinalIgnoreCase))
            {
                result = new float[baseW.Length];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = 1f;
                }
            }
            else if (string.Equals(mode, "Windows", StringComparison.OrdinalIgnoreCase))
            {
                result = new float[baseW.Length];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = 1f - baseW[i];
                }
            }
            else
            {
                result = baseW;
            }

            _sampleWeightsSrc = baseW;
            _sampleWeightsMode = mode;
            _sampleWeightsF = result;
            return result;
        }
    }
}
