/*
 * Handles the output side of the Ambient Lights adapter: checking that its LED container is still
 * in place in the current effects profile, keeping each mapped segment's screen region, writing
 * overlay colours, and copying a small preview frame. _orderedSlots holds one AreaSlot per mapped
 * segment in a fixed order, and _sync guards it together with _effectColors. Overlays write an
 * ARGB hex string into _effectColors at each slot's EffectIndex − 1. Regions are rectangles given
 * as fractions of the captured frame; SetSavedRegions keeps a saved copy per target id and applies
 * it at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using GameReaderCommon;
using Logging = SimHub.Logging;
using SimHub.Plugins;
using SimHub.Plugins.DataPlugins.RGBDriver;
using SimHub.Plugins.DataPlugins.RGBDriver.LedsContainers;
using SimHub.Plugins.DataPlugins.RGBDriver.LedsContainers.Base;
using SimHub.Plugins.DataPlugins.RGBDriver.Settings;
using SimHub.Plugins.OutputPlugins.GraphicalDash;
using SimHub.Plugins.SimuLight;
using SimHub.Plugins.SimuLight.Models;
using WoteverCommon;
using HubCfg = SimHub.Plugins.SimuLight.Config;

namespace RendaTro.Interop
{
    public partial class SimuLightAdapter : ISimuLightAdapter
    {
        private class DeviceEntry
        {
            public ILightDevice Device;
            public List<AreaSlot> Slots = new List<AreaSlot>();
        }
        private class AreaSlot
        {
            public CaptureArea Area;
            public string TargetId;
            public string DeviceName;
            public string Title;
            public int BarIndex;
            public int SegIndex;
            /// <summary>
            /// One-based position in _effectColors; writers skip a slot whose index falls outside
            /// 1..SlotCount.
            /// </summary>
            public int EffectIndex;
            /// <summary>
            /// RX and RY are the region's origin, RW and RH its size, each a fraction of the frame;
            /// SetRegion and ResetRegionsToDefault keep the origin in 0..1.
            /// </summary>
            public double RX;
            public double RY;
            public double RW;
            /// <summary>
            /// A new slot spans the full frame height until a region is set.
            /// </summary>
            public double RH = 1.0;
            public double PR;
            public double PG;
            public double PB;
            public bool HasPrev;
        }
        private sealed class TrackedPeak
        {
            public double Az, Vel, Lum, R, G, B, Span;
            public int Misses;
        }
        private sealed class PhantomSource
        {
            public double Az, PeakVel;
            public int Dir;
            public double ExitS2, Geo, Lum, R, G, B, Span;
        }

        private class AreaSnapshot
        {
            public CaptureArea Area;
            public bool UseEffects;
            public int EffectsIndex;
        }

        /// <summary>
        /// Returns text for the first problem found, or null when routing looks intact, when the
        /// adapter is unavailable or not taken over, or when a check throws. The missing-container
        /// check comes first so the later checks can dereference _container and _containerProfile.
        /// </summary>
        public string ProbeOutputRouting()
        {
            if (!IsAvailable || !IsTakenOver) return null;
            try
            {
                lock (_sync)
                {
                    if (_container == null || _containerProfile == null)
                        return "BrilaZo's output layer is missing from SimHub's Ambient Lights effects.";
                    // Profiles are compared by reference, so an equal-looking but different
                    // profile object still counts as a switch.
                    if (GetEffectsProfile() is object current && !ReferenceEquals(current, _containerProfile))
                        return "SimHub switched to a different Ambient Lights effects profile, which doesn't carry BrilaZo's output.";
                    var collection = GetLedContainers(_containerProfile);
                    // When the profile has no readable LedContainers list, this check is skipped
                    // rather than reported.
                    if (collection != null && !collection.Contains(_container))
                        return "BrilaZo's output layer was removed from SimHub's Ambient Lights effects.";
                    if (!_container.IsEnabled)
                        return "BrilaZo's output layer was switched off in SimHub's Ambient Lights effects.";
                    // A slot counts as re-routed when its area no longer uses effects or points at
                    // another index, e.g. area EffectsIndex 3 on a slot whose EffectIndex is 5.
                    int rerouted = _orderedSlots.Count(s => s.Area != null && (!s.Area.UseEffects || s.Area.EffectsIndex != s.EffectIndex));
                    if (rerouted > 0)
                        return rerouted + " light segment" + (rerouted == 1 ? " was" : "s were") + " re-routed away from BrilaZo in SimHub's Ambient Lights.";
                }
            }
            catch {}
            return null;
        }

        /// <summary>
        /// Lists enabled layers that come after this container in the profile's list, the end that
        /// BringOutputToTop moves it to; each is named by its description, else its type name.
        /// Returns an empty list when the container isn't in the list.
        /// </summary>
        public IReadOnlyList<string> ProbeCoveringLayers()
        {
            var result = new List<string>();
            if (!IsAvailable || !IsTakenOver) return result;
            try
            {
                lock (_sync)
                {
                    var collection = GetLedContainers(_containerProfile);
                    if (collection == null || _container == null) return result;
                    int ourIndex = collection.IndexOf(_container);
                    if (ourIndex < 0) return result;
                    for (int i = ourIndex + 1; i < collection.Count; i++)
                    {
                        var layer = collection[i];
                        if (layer != null && layer.IsEnabled)
                            result.Add(FirstNonBlank(layer.Description, layer.GetType().Name));
                    }
                }
            }
            catch {}
            return result;
        }

        /// <summary>
        /// Removing and re-adding moves the container to the end of the collection; if it was
        /// absent, Add still appends it. The layer is also re-enabled, and any exception is logged
        /// and reported as false.
        /// </summary>
        public bool BringOutputToTop()
        {
            if (!IsAvailable || !IsTakenOver) return false;
            try
            {
                lock (_sync)
                {
                    var collection = GetLedContainers(_containerProfile);
                    if (collection == null || _container == null) return false;
                    collection.Remove(_container);
                    collection.Add(_container);
                    _container.IsEnabled = true;
                }
                Logging.Current.Info("[BrilaZo] Output layer moved to the top of the Ambient Lights effects");
                return true;
            }
            catch (Exception ex)
            {
                Logging.Current.Warn("[BrilaZo] BringOutputToTop failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies the fields under the lock so callers get values that later region edits can't
        /// change.
        /// </summary>
        public IReadOnlyList<RegionInfo> GetRegions()
        {
            lock (_sync)
            {
                var list = new List<RegionInfo>(_orderedSlots.Count);
                foreach (var s in _orderedSlots)
                    list.Add(new RegionInfo {
                        TargetId = s.TargetId, DeviceName = s.DeviceName, Title = s.Title,
                        BarIndex = s.BarIndex, SegIndex = s.SegIndex, EffectIndex = s.EffectIndex,
                        RX = s.RX, RY = s.RY, RW = s.RW, RH = s.RH });
                return list;
            }
        }

        /// <summary>
        /// Only the first slot whose id matches, ignoring case, is changed; an unknown id changes
        /// nothing. Sizes are clamped against the already clamped origin, so rx 0.9 with rw 0.5
        /// gives RW 0.1 unless MinSpan is larger.
        /// </summary>
        public void SetRegion(string targetId, double rx, double ry, double rw, double rh)
        {
            lock (_sync)
            {
                foreach (var s in _orderedSlots)
                {
                    if (!string.Equals(s.TargetId, targetId, StringComparison.OrdinalIgnoreCase)) continue;
                    s.RX = Clamp01(rx);
                    s.RY = Clamp01(ry);
                    s.RW = ClampSpan(rw, s.RX);
                    s.RH = ClampSpan(rh, s.RY);
                    return;
                }
            }
        }

        /// <summary>
        /// Splits the frame into equal full-height strips in slot order: with four slots RX is 0,
        /// 0.25, 0.5 and 0.75, each with RW 0.25. With no slots the loop never runs.
        /// </summary>
        public void ResetRegionsToDefault()
        {
            lock (_sync)
            {
                int n = _orderedSlots.Count;
                for (int i = 0; i < n; i++)
                {
                    var s = _orderedSlots[i];
                    s.RX = (double)i / n;
                    s.RW = 1.0 / n;
                    s.RY = 0.0;
                    s.RH = 1.0;
                }
            }
        }

        /// <summary>
        /// Null clears the saved map. Entries with an empty id are skipped, and a repeated id keeps
        /// its last values. SetRegion takes _sync again, which is allowed because a thread may
        /// re-enter a lock it already holds.
        /// </summary>
        public void SetSavedRegions(IEnumerable<RegionInfo> regions)
        {
            lock (_sync)
            {
                if (regions == null)
                {
                    _savedRegions = null;
                    return;
                }
                _savedRegions = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
                foreach (var g in regions)
                    if (!string.IsNullOrEmpty(g.TargetId))
                    {
                        _savedRegions[g.TargetId] = new[] { g.RX, g.RY, g.RW, g.RH };
                        SetRegion(g.TargetId, g.RX, g.RY, g.RW, g.RH);
                    }
            }
        }

        /// <summary>
        /// Feeds the colour pipeline one test-pattern sample per slot instead of captured pixels,
        /// sampled at the region's centre: RX 0.25 with RW 0.25 gives cx 0.375. Each accumulator
        /// count is set to 1, so the sample counts as a single pixel.
        /// </summary>
        public bool UpdateRegionsFromTestPattern()
        {
            List<AreaSlot> slots = _orderedSlots;
            if (slots == null || slots.Count == 0)
            {
                CaptureDiag = "no segments mapped";
                return false;
            }
            int n = slots.Count;
            for (int i = 0; i < n; i++)
            {
                AreaSlot slot = slots[i];
                double cx = slot.RX + slot.RW / 2.0;
                double cy = slot.RY + slot.RH / 2.0;
                byte r, g, b;
                TestPattern.ColorAt(cx, cy, out r, out g, out b);
                _accR[i] = r; _accG[i] = g; _accB[i] = b; _accN[i] = 1;
            }
            bool ok = ApplyColorPipelineAndStore(slots, n, true, -1, -1, -1, -1, false);
            CaptureDiag = string.Format("test pattern regions={0}", n);
            return ok;
        }
        public void IdentifySegment(string targetId)
        {
            if (targetId == null) return;
            IdentifySegments(new[] { targetId });
        }
        /// <summary>
        /// Replaces the previous target set; empty ids are dropped, and an empty set stops any
        /// blink in progress by setting the frame count to 0.
        /// </summary>
        public void IdentifySegments(IEnumerable<string> targetIds)
        {
            if (targetIds == null) return;
            lock (_sync)
            {
                _identifyTargets.Clear();
                foreach (var t in targetIds) if (!string.IsNullOrEmpty(t)) _identifyTargets.Add(t);
                _identifyFramesLeft = _identifyTargets.Count > 0 ? 72 : 0;
            }
        }
        /// <summary>
        /// Runs once per frame after the normal colours are written; the chosen flag's style then
        /// overwrites every mapped slot.
        /// </summary>
        public void ApplyFlagOverlay()
        {
            FlagParams p = _flags;
            if (p == null) return;
            long now = _flagClock.ElapsedMilliseconds;
            double t = now / 1000.0;
            bool greenActive = (_flagMask & 4) != 0;
            // The rising edge of the green bit is tracked before any early return, so a green flag
            // that starts while overlays are off still opens a flash window, 2 s when
            // GreenFlashSeconds isn't positive.
            if (greenActive && !_prevGreenActive)
                _greenFlashUntil = t + (p.GreenFlashSeconds > 0 ? p.GreenFlashSeconds : 2.0);
            _prevGreenActive = greenActive;
            bool preview = now < Volatile.Read(ref _previewUntilMs);
            if (!preview && !p.Enabled) return; 
            // During a preview the preview mask is shown, and the Enabled switch and each flag's
            // On setting are ignored.
            int mask = preview ? _previewMask : _flagMask;
            if (mask == 0) return;
            FlagSpec spec = null;
            FlagKind kind = FlagKind.Green;
            // The first flag in FlagParams.Priority that is set in the mask and has a spec wins;
            // green is passed over once its start flash has ended when GreenFlashOnStart is set.
            foreach (FlagKind kk in FlagParams.Priority)
            {
                if ((mask & FlagParams.BitFor(kk)) == 0) continue;
                FlagSpec fs = p.GetSpec(kk);
                if (fs == null) continue;
                if (!fs.On && !preview) continue;
                if (kk == FlagKind.Green && p.GreenFlashOnStart && !preview && t >= _greenFlashUntil)
                    continue; 
                spec = fs;
                kind = kk;
                break;
            }
            if (spec == null) return;
            double cr = 1, cg = 1, cb = 1;
            ParseHex01(spec.Color, ref cr, ref cg, ref cb);
            double bright = Clamp01(p.Brightness);
            RenderAlertOverlay(cr, cg, cb, bright, spec.Style, spec.Speed, t);
            CaptureDiag = CaptureDiag + " | FLAG=" + kind.ToString().ToUpperInvariant() + (preview ? "*" : "");
        }
        /// <summary>
        /// Speeds of zero or below fall back to 2 Hz. Pattern alternates slots by their position in
        /// _orderedSlots and swaps them every half cycle (every 0.25 s at 2 Hz). Blink is on for
        /// the first half of each cycle, Pulse follows a sine between 0 and full brightness, and
        /// any other style is steady.
        /// </summary>
        private void RenderAlertOverlay(double cr, double cg, double cb, double bright,
                                        FlagStyle style, double hz, double t)
        {
            if (hz <= 0) hz = 2.0;
            string bodyOn = ToArgb((byte)Math.Round(Clamp01(cr * bright) * 255.0),
                                   (byte)Math.Round(Clamp01(cg * bright) * 255.0),
                                   (byte)Math.Round(Clamp01(cb * bright) * 255.0));
            string black = ToArgb(0, 0, 0);
            if (style == FlagStyle.Pattern)
            {
                bool flip = ((t * hz) % 1.0) >= 0.5;
                lock (_sync)
                {
                    int i = 0;
                    foreach (AreaSlot s in _orderedSlots)
                    {
                        if (s.EffectIndex >= 1 && s.EffectIndex <= SlotCount)
                        {
                            // i counts every slot, including those skipped for a bad index, so the
                            // on/off parity follows list position.
                            bool on = ((i % 2 == 0) != flip);
                            _effectColors[s.EffectIndex - 1] = on ? bodyOn : black;
                        }
                        i++;
                    }
                }
                return;
            }
            double scale;
            switch (style)
            {
                case FlagStyle.Blink:
                    scale = ((t * hz) % 1.0) < 0.5 ? 1.0 : 0.0;
                    break;
                case FlagStyle.Pulse:
                    scale = 0.5 + 0.5 * Math.Sin(2 * Math.PI * hz * t);
                    break;
                default:
                    scale = 1.0;
                    break;
            }
            // A scale at or near 1 reuses the full-brightness string instead of formatting it
            // again.
            string color = (scale >= 0.999) ? bodyOn
                : ToArgb((byte)Math.Round(Clamp01(cr * bright * scale) * 255.0),
                         (byte)Math.Round(Clamp01(cg * bright * scale) * 255.0),
                         (byte)Math.Round(Clamp01(cb * bright * scale) * 255.0));
            lock (_sync)
            {
                foreach (AreaSlot s in _orderedSlots)
                    if (s.EffectIndex >= 1 && s.EffectIndex <= SlotCount)
                        _effectColors[s.EffectIndex - 1] = color;
            }
        }
        /// <summary>
        /// Shows while the limiter flag is non-zero and the overlay is enabled, or during a preview
        /// whatever the settings; it reuses the flag renderer.
        /// </summary>
        public void ApplyPitLimiterOverlay()
        {
            PitLimiterParams p = _pitLimiter;
            if (p == null) return;
            long now = _flagClock.ElapsedMilliseconds;
            bool previewing = now < Volatile.Read(ref _pitPreviewUntilMs);
            if (!previewing && (!p.Enabled || _pitLimiterOn == 0)) return;
            double t = now / 1000.0;
            double cr = 1, cg = 1, cb = 1;
            ParseHex01(p.Color, ref cr, ref cg, ref cb);
            double bright = Clamp01(p.Brightness);
            RenderAlertOverlay(cr, cg, cb, bright, p.Style, p.Speed, t);
            CaptureDiag = CaptureDiag + " | PITLIM" + (previewing ? "*" : "");
        }
        /// <summary>
        /// Scales the colour by brightness before rounding, e.g. channels 1 and 0.5 at brightness
        /// 0.5 give 128 and 64, so red 128, green 64, blue 0 becomes "#FF804000".
        /// </summary>
        public void FillIdle(string colorHex, double brightness)
        {
            double r = 1, g = 1, b = 1;
            ParseHex01(colorHex, ref r, ref g, ref b);
            double f = Clamp01(brightness);
            byte br = (byte)Math.Round(Clamp01(r * f) * 255.0);
            byte bgB = (byte)Math.Round(Clamp01(g * f) * 255.0);
            byte bb = (byte)Math.Round(Clamp01(b * f) * 255.0);
            string argb = ToArgb(br, bgB, bb);
            lock (_sync)
            {
                foreach (AreaSlot s in _orderedSlots)
                    if (s.EffectIndex >= 1 && s.EffectIndex <= SlotCount)
                        _effectColors[s.EffectIndex - 1] = argb;
            }
            CaptureDiag = "idle color";
        }

        /// <summary>
        /// The unlocked check skips the lock on most frames; the count is checked again under the
        /// lock because another thread may have changed it.
        /// </summary>
        public void ApplyIdentify()
        {
            if (_identifyFramesLeft <= 0) return;
            lock (_sync)
            {
                if (_identifyFramesLeft <= 0 || _identifyTargets.Count == 0) return;
                // Alternates in runs of nine frames from 72 down: 72 is on, 71 to 63 off, 62 to 54
                // on, and so on. Slots that aren't targets keep their colours.
                bool on = ((_identifyFramesLeft / 9) % 2) == 0;
                _identifyFramesLeft--;
                foreach (AreaSlot s in _orderedSlots)
                {
                    if (!_identifyTargets.Contains(s.TargetId)) continue;
                    if (s.EffectIndex < 1 || s.EffectIndex > SlotCount) continue;
                    _effectColors[s.EffectIndex - 1] = on ? IdentifyOnColor : "#FF000000";
                }
            }
        }

        /// <summary>
        /// Scales the newest capture down by nearest-neighbour sampling to at most maxWidth wide,
        /// keeping the aspect ratio and never enlarging: 1920×1080 with maxWidth 480 gives 480×270,
        /// where row y reads source row 4y. Products are widened to long so large frames can't
        /// overflow int.
        /// </summary>
        public bool TryCopyPreviewFrame(int maxWidth, out byte[] bgra, out int width, out int height)
        {
            bgra = null; width = 0; height = 0;
            if (!IsAvailable || maxWidth < 1) return false;
            try
            {
                var engine = _simuLight.CaptureEngine;
                if (engine == null || engine.IsDisposed) return false;
                byte[] result = null; int outW = 0, outH = 0;
                engine.GetLock(() =>
                {
                    var bmp = engine.GetLatestFrame()?.Capture;
                    if (bmp == null || bmp.Width == 0 || bmp.Height == 0) return;
                    int cw = bmp.Width, ch = bmp.Height;
                    int dw = Math.Min(maxWidth, cw);
                    int dh = Math.Max(1, (int)((long)ch * dw / cw));
                    var bd = bmp.LockBits(new Rectangle(0, 0, cw, ch), ImageLockMode.ReadOnly,
                                          PixelFormat.Format32bppArgb);
                    try
                    {
                        // The row buffer is reused across calls and grows only when a wider frame
                        // arrives.
                        if (_rowBuffer == null || _rowBuffer.Length < cw) _rowBuffer = new int[cw];
                        var dst = new byte[dw * dh * 4];
                        for (int y = 0; y < dh; y++)
                        {
                            int sy = (int)((long)y * ch / dh);
                            Marshal.Copy(bd.Scan0 + sy * bd.Stride, _rowBuffer, 0, cw);
                            int o = y * dw * 4;
                            for (int x = 0; x < dw; x++)
                            {
                                int px = _rowBuffer[(int)((long)x * cw / dw)];
                                // In 32bppArgb the integer's low byte is blue, so the output is
                                // laid out B, G, R, A, with alpha forced opaque.
                                dst[o++] = (byte)( px        & 0xFF);   
                                dst[o++] = (byte)((px >>  8) & 0xFF);
                                dst[o++] = (byte)((px >> 16) & 0xFF);
                                dst[o++] = 0xFF;
                            }
                        }
                        result = dst; outW = dw; outH = dh;
                    }
                    finally { bmp.UnlockBits(bd); }
                });
                if (result == null) return false;
                bgra = result; width = outW; height = outH;
                return true;
            }
            catch (Exception ex)
            {
                Logging.Current.Warn("[BrilaZo] TryCopyPreviewFrame failed: " + ex.Message);
                return false;
            }
        }

        private static double Clamp01(double v)
        {
            if (v < 0) return 0;
            if (v > 1) return 1;
            return v;
        }

        /// <summary>
        /// Keeps a span between MinSpan and the room left after the origin. The cap itself never
        /// drops below MinSpan, so an origin close to 1 still gets MinSpan.
        /// </summary>
        private static double ClampSpan(double span, double origin)
        {
            double cap = 1.0 - origin;
            if (cap < MinSpan) cap = MinSpan;
            if (span < MinSpan) return MinSpan;
            if (span > cap) return cap;
            return span;
        }

        /// <summary>
        /// Any null link in the settings chain gives null; an exception is logged and also gives
        /// null.
        /// </summary>
        private object GetEffectsProfile()
        {
            try { return _simuLight.Settings?.BluetoothSettings?.EffectsDriver?.Settings?.CurrentProfile; }
            catch (Exception ex) { Logging.Current.Warn("[BrilaZo] GetEffectsProfile failed: " + ex.Message); return null; }
        }

        /// <summary>
        /// Reads the list by reflection; null when the profile is null, has no LedContainers
        /// property, or holds another collection type.
        /// </summary>
        private static ObservableCollection<LedsContainerBase> GetLedContainers(object profile)
        {
            var prop = profile?.GetType().GetProperty("LedContainers");
            return prop?.GetValue(profile) as ObservableCollection<LedsContainerBase>;
        }

        /// <summary>
        /// A null description counts as empty; either the current or the older label prefix marks
        /// the container as this adapter's, compared ordinally.
        /// </summary>
        private static bool IsOurContainerLabel(string description)
        {
            string label = description ?? string.Empty;
            return label.StartsWith(ContainerLabelPrefix, StringComparison.Ordinal)
                || label.StartsWith(LegacyContainerLabelPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds a script that returns ledCount colours read from the reserved variable's
        /// properties numbered from 1, with transparent black where a value is empty. With ledCount
        /// 3 it reads RafLed1 to RafLed3. The count uses invariant formatting so no separators
        /// appear.
        /// </summary>
        private static string BuildFormula(int ledCount)
        {
            string reservedVariable = "BrilaZoPlugin.RafLed";
            return "var out=[];for(var n=1;n<=" + ledCount.ToString(CultureInfo.InvariantCulture) + ";n++){var v=$prop('" + reservedVariable + "'+n);out.push(v?v:'#00000000');}return out;";
        }

        private static string ToArgb(byte r, byte g, byte b)
        {
            return "#FF" + r.ToString("X2", CultureInfo.InvariantCulture)
                 + g.ToString("X2", CultureInfo.InvariantCulture)
                 + b.ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Devices with a vendor ID are prefixed with the vendor's tag, base-class devices use
        /// their Id in "D" format, and any other device uses its name, else its hash code.
        /// </summary>
        private static string GetStableDeviceId(ILightDevice device)
        {
            if (device is AssociatedGoveeDevice govee && !string.IsNullOrEmpty(govee.ID))
                return "govee_" + govee.ID;
            if (device is LightDeviceBase lightDevice)
                return lightDevice.Id.ToString("D");
            return device.Name ?? device.GetHashCode().ToString();
        }

        /// <summary>
        /// Clearing IsAvailable makes the public probes, the move-to-top call and the preview copy
        /// return early from then on.
        /// </summary>
        private void Degrade(string message, Exception ex)
        {
            IsAvailable = false;
            StatusMessage = message + ": " + ex.GetType().Name + " - " + ex.Message;
            Logging.Current.Error("[BrilaZo] " + StatusMessage);
            Logging.Current.Error(ex);
        }

        private static readonly double[] SrgbToLinearLut = BuildSrgbToLinearLut();
    }
}
