using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using SimHub.Logging;
using SimHub.Plugins.SimuLight.Core;

namespace RendaTro.Interop
{
    /// <summary>
    /// Classic (each region averages its own rectangle of the frame), Auto FX (one master
    /// brightness response over the track colour, blended toward the learned / pinned interior
    /// hue) and the off-screen pass-by tracking the spatial modes share.
    /// </summary>
    public partial class SimuLightAdapter
    {
        /// <summary>Classic: sample each region's RX/RY/RW/RH rectangle of the frame, then the colour pipeline.</summary>
        public bool UpdateRegionsFromFrame()
        {
            if (!IsAvailable) { CaptureDiag = "adapter not available"; return false; }
            List<AreaSlot> slots = _orderedSlots;
            if (slots == null || slots.Count == 0) { CaptureDiag = "no segments mapped"; return false; }
            try
            {
                CaptureEngine engine = _simuLight.CaptureEngine;
                if (engine == null || engine.IsDisposed) { CaptureDiag = "CaptureEngine unavailable"; return false; }
                int n = slots.Count;
                bool gotFrame = false;
                engine.GetLock(() =>
                {
                    Bitmap frame = engine.GetLatestFrame()?.Capture;
                    if (frame == null || frame.Width == 0 || frame.Height == 0) return;
                    int w = frame.Width, h = frame.Height;
                    BitmapData data = frame.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        if (_rowBuffer == null || _rowBuffer.Length < w) _rowBuffer = new int[w];
                        for (int i = 0; i < n; i++)
                        {
                            AreaSlot s = slots[i];
                            _accR[i] = _accG[i] = _accB[i] = 0; _accN[i] = 0;
                            int x0 = Math.Min(w - 1, (int)(s.RX * w)), y0 = Math.Min(h - 1, (int)(s.RY * h));
                            int x1 = Math.Max(x0 + 1, Math.Min(w, (int)Math.Ceiling((s.RX + s.RW) * w)));
                            int y1 = Math.Max(y0 + 1, Math.Min(h, (int)Math.Ceiling((s.RY + s.RH) * h)));
                            // About 24 x 24 samples per region.
                            int xs = Math.Max(1, (x1 - x0) / 24), ys = Math.Max(1, (y1 - y0) / 24);
                            for (int y = y0; y < y1; y += ys)
                            {
                                Marshal.Copy(data.Scan0 + y * data.Stride, _rowBuffer, 0, w);
                                for (int x = x0; x < x1; x += xs)
                                {
                                    int px = _rowBuffer[x];
                                    _accR[i] += (px >> 16) & 0xFF; _accG[i] += (px >> 8) & 0xFF; _accB[i] += px & 0xFF; _accN[i]++;
                                }
                            }
                        }
                        gotFrame = true;
                    }
                    finally { frame.UnlockBits(data); }
                });
                if (!gotFrame) { CaptureDiag = "no frame"; return false; }
                bool stored = ApplyColorPipelineAndStore(slots, n);
                CaptureDiag = stored ? string.Format("classic regions={0} night={1:F2}", n, _nightLevel) : "classic no output";
                return stored;
            }
            catch (Exception ex)
            {
                CaptureDiag = "classic error: " + ex.Message;
                Current.Warn("[BrilaZo] UpdateRegionsFromFrame failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Auto FX: the track colour comes from the sample region (EffectiveSampleWeights over the
        /// cockpit weights), read around each bar's azimuth; one master brightness responds to it
        /// (Reactivity, or the Response Lab trigger over each bar's floor, and the day response
        /// around each bar's daylight reference). The interior hue is learned from the cockpit
        /// blocks (the tint weights) while teaching is allowed, and the interior colour (Default,
        /// Learned or Custom pin) drives the interior lamps and tints the other bars by
        /// CabinHueStrength.
        /// </summary>
        public bool UpdateRegionsFromAutoCockpit()
        {
            if (!IsAvailable) { CaptureDiag = "adapter not available"; return false; }
            List<AreaSlot> slots = _orderedSlots;
            if (slots == null || slots.Count == 0) { CaptureDiag = "no segments mapped"; return false; }
            try
            {
                AutoFxParams af = _autoFx ?? AutoFxParams.CreateDefault();
                float[] cockpit = _cockpitWeightsF;
                bool[] mask = _cockpitMask;
                float[] tint = null;
                if (af.CabinHueEnabled && cockpit != null)
                {
                    tint = new float[GlassBlockCount];
                    for (int i = 0; i < GlassBlockCount; i++) tint[i] = mask == null || mask[i] ? cockpit[i] : 0f;
                }
                double sceneR, sceneG, sceneB, sceneLuma;
                bool cabinSensed;
                CabinSenseParams cabinSense;
                if (!CaptureColumnBins(out sceneR, out sceneG, out sceneB, out sceneLuma, out cabinSensed, out cabinSense,
                        null, EffectiveSampleWeights(cockpit), tint))
                    return false;
                if (_interiorLearnFrames > 0) UpdateInteriorLearn();
                if (_glassLearnFrames > 0) UpdateGlassLearn();
                if (_heatmapActive || _overlayActive) UpdateHeatmap();
                if (tint != null) LearnInteriorHue();

                long nowTicks = DateTime.UtcNow.Ticks;
                double dt = _lastImmersionTicks == 0 ? 1.0 / 30.0 : (nowTicks - _lastImmersionTicks) / 1e7;
                _lastImmersionTicks = nowTicks;
                if (dt < 0.005) dt = 0.005; else if (dt > 0.25) dt = 0.25;

                LightCast2Params geo = _lightCast2 ?? LightCast2Params.CreateDefault();
                double spread = Math.Max(1.0, geo.Spread), halfFov = geo.Fov / 2.0;
                double ir, ig, ib;
                bool hasInterior = InteriorColorLinear(af, out ir, out ig, out ib);
                double ih = 0, isat = 0, iv = 0;
                if (hasInterior) RgbToHsv(ir, ig, ib, out ih, out isat, out iv);
                double hueMix = af.CabinHueEnabled && hasInterior ? Clamp01(af.CabinHueStrength) : 0.0;
                double day = af.DayResponse ? 1.0 - Clamp01(_nightLevel) : 0.0;
                double kSpeed = 1.0 - Math.Exp(-dt * Math.Max(0.1, af.ResponseSpeed));
                double kSustain = 1.0 - Math.Exp(-dt / Math.Max(0.05, af.ResponseSustain));
                double kAdapt = 1.0 - Math.Exp(-dt * Math.Max(0.1, af.DayAdapt) / 10.0);
                HashSet<string> lamps = _interiorLamps;

                int n = slots.Count, lit = 0;
                for (int k = 0; k < n; k++)
                {
                    AreaSlot slot = slots[k];
                    int si = slot.EffectIndex - 1;
                    _accN[k] = 0;
                    if (si < 0 || si >= SlotCount) continue;
                    double r, g, b;
                    if (lamps != null && lamps.Contains(slot.TargetId))
                    {
                        // Interior lamps show the interior colour (dark when there is none).
                        r = ir; g = ig; b = ib;
                        if (!hasInterior) r = g = b = 0.0;
                    }
                    else
                    {
                        // Track colour: Gaussian read of the bins around the bar's azimuth.
                        double az;
                        if (!_segAz.TryGetValue(slot.TargetId, out az)) az = (slot.RX + slot.RW / 2.0 - 0.5) * geo.Fov;
                        double caz = Math.Max(-halfFov, Math.Min(halfFov, az));
                        double cr = 0, cg = 0, cb = 0, cw = 0;
                        for (int i = 0; i < ImmersionBins; i++)
                        {
                            if (_binN[i] == 0) continue;
                            double d = AngDiffDeg(((i + 0.5) / ImmersionBins - 0.5) * geo.Fov, caz) / spread;
                            double w = Math.Exp(-0.5 * d * d);
                            cr += _binR[i] / _binN[i] * w; cg += _binG[i] / _binN[i] * w; cb += _binB[i] / _binN[i] * w; cw += w;
                        }
                        if (cw > 1e-9) { cr /= cw; cg /= cw; cb /= cw; }
                        double luma = 0.2126 * cr + 0.7152 * cg + 0.0722 * cb;

                        // Master brightness: Reactivity, or the trigger over the bar's floor.
                        double level = Clamp01(luma * af.Reactivity);
                        if (af.ResponseLab)
                        {
                            if (luma < _barFloor[si] || _barFloor[si] <= 0) _barFloor[si] = luma;
                            else _barFloor[si] += (luma - _barFloor[si]) * kSustain * 0.1;
                            double ratio = luma / Math.Max(0.004, _barFloor[si]);
                            double t = Clamp01((ratio - af.ResponseTriggerLo) / Math.Max(0.01, af.ResponseTriggerHi - af.ResponseTriggerLo));
                            level = Clamp01(level * (0.6 + 0.4 * t * t * (3 - 2 * t)));
                        }
                        if (day > 0)
                        {
                            // Daylight: a steady brightness that swings with the change from the bar's reference.
                            _dayRef[si] += (luma - _dayRef[si]) * kAdapt;
                            double dayLevel = Clamp01(af.DayBrightness + af.DayContrast * (luma - _dayRef[si]));
                            level += (dayLevel - level) * day;
                        }
                        _bedEase[si] += (level - _bedEase[si]) * (level > _bedEase[si] ? kSpeed : kSustain);

                        // Chroma at the eased level, pulled toward the interior hue.
                        double h, s, v;
                        RgbToHsv(cr, cg, cb, out h, out s, out v);
                        if (hueMix > 0)
                        {
                            h += AngDiffDeg(ih, h) * hueMix;
                            s += (Clamp01(isat * Math.Max(1.0, af.CabinVibrance)) - s) * hueMix;
                        }
                        HsvToRgb(h, s, v > 1e-6 ? _bedEase[si] : 0.0, out r, out g, out b);
                    }
                    _accR[k] = (long)Math.Round(LinearToSrgb01(r) * 255.0);
                    _accG[k] = (long)Math.Round(LinearToSrgb01(g) * 255.0);
                    _accB[k] = (long)Math.Round(LinearToSrgb01(b) * 255.0);
                    _accN[k] = 1;
                    lit++;
                }

                if (cabinSensed) UpdateCabinSense(cabinSense);
                bool stored = ApplyColorPipelineAndStore(slots, n, false,
                    LinearToSrgb01(sceneLuma), LinearToSrgb01(sceneR), LinearToSrgb01(sceneG), LinearToSrgb01(sceneB), true);
                CaptureDiag = stored
                    ? string.Format("autofx regions={0} scene={1:F3} night={2:F2} interior={3} hue={4:F2} learned={5}{6}",
                        lit, sceneLuma, _nightLevel, _interiorSource ?? "Default", hueMix, _murkN, CabinDiagSuffix())
                    : "autofx no output";
                return stored;
            }
            catch (Exception ex)
            {
                CaptureDiag = "autofx error: " + ex.Message;
                Current.Warn("[BrilaZo] UpdateRegionsFromAutoCockpit failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Folds this frame's dominant cockpit hue into the learned interior colour (linear
        /// running mean) while teaching is allowed and the learned colour is not held.</summary>
        private void LearnInteriorHue()
        {
            if (!_interiorTeachAllowed || _interiorLearnHeld || _pxTeachW <= 1e-6) return;
            int best = 0;
            double bestW = 0;
            for (int i = 0; i < TintHueBins; i++)
            {
                double w = _pxHueW[i] + 0.5 * (_pxHueW[(i + 1) % TintHueBins] + _pxHueW[(i + TintHueBins - 1) % TintHueBins]);
                if (w > bestW) { bestW = w; best = i; }
            }
            double bw = _pxHueW[best];
            // A frame with no clear hue (the top bin under a quarter of the weight) teaches nothing.
            if (bw <= 1e-9 || bw < 0.25 * _pxTeachW || _pxHueVW[best] <= 1e-9) return;
            double value = _pxHueV[best] / _pxHueVW[best];
            double r = _pxHueR[best] / bw * value, g = _pxHueG[best] / bw * value, b = _pxHueB[best] / bw * value;
            _murkN++;
            double k = 1.0 / Math.Min(_murkN, MurkWarmupFrames);
            _murkR += (r - _murkR) * k;
            _murkG += (g - _murkG) * k;
            _murkB += (b - _murkB) * k;
        }

        /// <summary>The interior colour (linear) for the source: Custom = the pin, Learned = the
        /// resting learned colour, Default = the claimed default interior colour. False when there is none.</summary>
        private bool InteriorColorLinear(AutoFxParams af, out double r, out double g, out double b)
        {
            r = g = b = 0;
            string hex;
            if (string.Equals(_interiorSource, "Custom", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(_interiorPin)) hex = _interiorPin;
            else if (string.Equals(_interiorSource, "Learned", StringComparison.OrdinalIgnoreCase)) { if (!TryGetRestingInteriorColor(out hex)) return false; }
            else hex = af.DefaultInteriorColor;
            int ri, gi, bi;
            if (!TryParseArgb(hex, out ri, out gi, out bi)) return false;
            r = SrgbToLinearLut[ri]; g = SrgbToLinearLut[gi]; b = SrgbToLinearLut[bi];
            return true;
        }

        /// <summary>
        /// Off-screen pass-by: follows the bright peaks of the bins across the view; one that leaves
        /// past a side edge becomes a phantom source that keeps moving outward and fades, the fade
        /// lasting longer with a higher persistence (PassBy / SweepPersistence).
        /// </summary>
        private void UpdatePassByTracking(double persistence, double fov, double dt, double halfFov, double sceneLuma)
        {
            // Phantoms drift on and fade.
            double life = 0.6 * Math.Max(0.05, persistence);
            for (int i = _phantoms.Count - 1; i >= 0; i--)
            {
                PhantomSource ph = _phantoms[i];
                ph.ExitS2 += dt;
                ph.Az += ph.PeakVel * dt;
                ph.Geo = Math.Exp(-ph.ExitS2 / life);
                if (ph.Geo < 0.02 || Math.Abs(ph.Az) > 180.0) _phantoms.RemoveAt(i);
            }
            if (persistence <= 0 || fov <= 0) { _tracked.Clear(); return; }

            // This frame's peaks: local maxima well above the scene.
            double floor = Math.Max(0.05, sceneLuma * 2.0);
            var peaks = new List<TrackedPeak>();
            for (int b = 1; b < ImmersionBins - 1; b++)
            {
                double v = _binMaxL[b];
                if (_binN[b] == 0 || v < floor || v < _binMaxL[b - 1] || v < _binMaxL[b + 1]) continue;
                int lo = b, hi = b;
                while (lo > 0 && _binMaxL[lo - 1] >= v * 0.5) lo--;
                while (hi < ImmersionBins - 1 && _binMaxL[hi + 1] >= v * 0.5) hi++;
                peaks.Add(new TrackedPeak
                {
                    Az = ((b + 0.5) / ImmersionBins - 0.5) * fov, Lum = v, Span = hi - lo + 1,
                    R = _binR[b] / _binN[b], G = _binG[b] / _binN[b], B = _binB[b] / _binN[b]
                });
                b = hi;
            }

            // Match to the tracked peaks (nearest within 12 degrees), updating their velocity.
            foreach (TrackedPeak t in _tracked) t.Misses++;
            foreach (TrackedPeak p in peaks)
            {
                TrackedPeak near = null;
                foreach (TrackedPeak t in _tracked)
                    if (t.Misses > 0 && Math.Abs(AngDiffDeg(p.Az, t.Az)) < 12.0 && (near == null || Math.Abs(p.Az - t.Az) < Math.Abs(p.Az - near.Az)))
                        near = t;
                if (near == null) { _tracked.Add(p); continue; }
                near.Vel += ((p.Az - near.Az) / dt - near.Vel) * 0.5;
                near.Az = p.Az; near.Lum = p.Lum; near.Span = p.Span; near.R = p.R; near.G = p.G; near.B = p.B;
                near.Misses = 0;
            }

            // A lost peak near a side edge, moving outward, passes by.
            for (int i = _tracked.Count - 1; i >= 0; i--)
            {
                TrackedPeak t = _tracked[i];
                if (t.Misses == 0) continue;
                int dir = Math.Sign(t.Az);
                if (t.Misses == 1 && Math.Abs(t.Az) > halfFov - 12.0 && t.Vel * dir > 5.0)
                    _phantoms.Add(new PhantomSource
                    {
                        Az = t.Az, PeakVel = t.Vel, Dir = dir, Geo = 1.0, Lum = t.Lum, Span = t.Span,
                        R = t.R, G = t.G, B = t.B
                    });
                if (t.Misses > 2) _tracked.RemoveAt(i);
            }
        }
    }
}
