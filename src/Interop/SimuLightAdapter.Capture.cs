/*
 * Turns per-slot colour samples into effect colours, and reads or changes which screens the
 * ambient-light capture engine watches. ApplyColorPipelineAndStore averages the accumulated
 * channel sums, reshapes them through interior, dynamics, bounce, exposure, gamma and saturation
 * steps, eases each slot toward the result and writes packed colours into _effectColors. Smoothing
 * state such as _nightLevel, _lonelyEased, _exposureGain, the interior colour and each slot's
 * PR/PG/PB carries over between calls, and Ease assumes 1/30 s per call. TryGetSceneAverage and
 * ProbeCapture read the latest frame under the engine's lock. The monitor methods map attached
 * monitors to and from the _simuLight settings, and the setters flag RecreateCaptureEngine and
 * save so the engine is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using RendaTro;
using SimHub.Logging;
using SimHub.Plugins.OutputPlugins.GraphicalDash;
using SimHub.Plugins.SimuLight;
using SimHub.Plugins.SimuLight.Core;
using SimHub.Plugins.SimuLight.Models;
using WoteverCommon.MonitorExtendedInfos;

namespace RendaTro.Interop
{
    public partial class SimuLightAdapter : ISimuLightAdapter
    {
        /// <summary>
        /// Turns the accumulated per-slot samples into effect colours: interior smoothing,
        /// classic dynamics/bounce, brightness / auto-exposure / gamma / saturation and
        /// attack/decay easing. Returns true if at least one effect colour was written.
        /// </summary>
        private bool ApplyColorPipelineAndStore(List<AreaSlot> slots, int n, bool autoExposureAllowed = true, double sceneLumaOverride = -1.0, double sceneROverride = -1.0, double sceneGOverride = -1.0, double sceneBOverride = -1.0, bool easeAmplify = false)
        {
            // Reading _color once means every step below uses the same parameter set, even if the
            // field is reassigned while this pass runs.
            ColorParams cp = _color;
            double attackMs = cp.AttackMs;
            double decayMs = cp.DecayMs;
            if (easeAmplify)
            {
                // Squaring makes short times shorter and long ones longer, with the crossover at
                // 80 ms for attack and 250 ms for decay: an attack of 40 ms becomes 20 ms, one of
                // 160 ms becomes 320 ms.
                attackMs = attackMs * attackMs / 80.0;
                decayMs = decayMs * decayMs / 250.0;
            }
            CabinSenseParams cabin = _cabinSense;
            // Stays 0 unless the cabin parameters exist, are enabled and both _cbReady and
            // _cabinHas are set; otherwise GlowStrength, clamped to 0..1, is the weight of the
            // pull toward the cabin colour below.
            double cabinBlend = cabin != null && cabin.Enabled && _cbReady && _cabinHas ? Clamp01(cabin.GlowStrength) : 0.0;

            // Per-slot raw average (0..1) plus scene sums over the slots that got samples.
            double lumaSum = 0.0, sumR = 0.0, sumG = 0.0, sumB = 0.0;
            int lit = 0;
            for (int i = 0; i < n; i++)
            {
                // A raw red of -1 marks a slot with no samples; every later loop skips negative
                // values, so such a slot keeps its previous effect colour.
                if (_accN[i] == 0) { _rawR[i] = -1.0; continue; }
                // The accumulators hold sums of 0..255 channel values, so dividing by the sample
                // count and then by 255 gives a 0..1 mean: a red sum of 510 over 4 samples gives
                // 127.5 / 255 = 0.5.
                double r = (double)_accR[i] / _accN[i] / 255.0;
                double g = (double)_accG[i] / _accN[i] / 255.0;
                double b = (double)_accB[i] / _accN[i] / 255.0;
                _rawR[i] = r; _rawG[i] = g; _rawB[i] = b;
                // Rec. 709 luma weights; the same weights are used for every luma in this method.
                lumaSum += 0.2126 * r + 0.7152 * g + 0.0722 * b;
                sumR += r; sumG += g; sumB += b;
                lit++;
            }
            // Returning here leaves all smoothing state (night level, exposure, interior colour,
            // slot history) untouched.
            if (lit == 0) return false;

            // A negative argument means no override was given; only values of 0 or more replace
            // the mean of the lit slots.
            double sceneLuma = sceneLumaOverride >= 0.0 ? sceneLumaOverride : lumaSum / lit;
            // Full night at luma 0.05 or less, none at 0.35 or more, linear between: a scene luma
            // of 0.2 gives (0.35 - 0.2) / 0.3 = 0.5.
            double nightTarget = sceneLuma <= 0.05 ? 1.0 : sceneLuma >= 0.35 ? 0.0 : (0.35 - sceneLuma) / 0.3;
            // Each call closes 1/120 of the gap, so after 120 calls about 63% of a step change has
            // been covered.
            _nightLevel += (nightTarget - _nightLevel) * (1.0 / 120.0);

            // Supplying a scene luma override selects the immersion parameters and skips the
            // classic dynamics/bounce block.
            bool hdr = sceneLumaOverride >= 0.0;
            _lonelyEased += (LonelyTarget - _lonelyEased) * (1.0 / 45.0);
            double soloFalloff = hdr ? _immersion.SoloFalloff : _classic.SoloFalloff;
            // Both factors are clamped to 0..1, so solo stays in 0..1; it later dims the
            // brightness scale by up to half and feeds Ease's decay time.
            double solo = Clamp01(_lonelyEased) * Clamp01(soloFalloff);

            // Interior cells follow a slow EMA of the scene mean (optionally pulled toward the cabin colour).
            HashSet<string> interior = _interiorTargets;
            // With no interior targets the whole interior step, including its EMA update, is
            // skipped.
            if (interior.Count > 0)
            {
                // Each channel override is used independently; without one, the mean covers lit
                // slots only, not all n.
                double meanR = sceneROverride >= 0.0 ? sceneROverride : sumR / lit;
                double meanG = sceneGOverride >= 0.0 ? sceneGOverride : sumG / lit;
                double meanB = sceneBOverride >= 0.0 ? sceneBOverride : sumB / lit;
                if (cabinBlend > 0.0)
                {
                    meanR += (_cabinR - meanR) * cabinBlend;
                    meanG += (_cabinG - meanG) * cabinBlend;
                    meanB += (_cabinB - meanB) * cabinBlend;
                }
                // The first call with interior targets snaps to the mean instead of fading in from
                // black.
                if (!_intHas)
                {
                    _intR = meanR; _intG = meanG; _intB = meanB;
                    _intHas = true;
                }
                else
                {
                    // Each call moves 1/45 of the way toward the (possibly cabin-blended) scene
                    // mean.
                    _intR += (meanR - _intR) * (1.0 / 45.0);
                    _intG += (meanG - _intG) * (1.0 / 45.0);
                    _intB += (meanB - _intB) * (1.0 / 45.0);
                }
                for (int i = 0; i < n; i++)
                {
                    // Interior slots are overwritten even when they had no samples, so an
                    // unsampled interior slot still gets a colour stored below.
                    if (interior.Contains(slots[i].TargetId))
                    {
                        _rawR[i] = _intR; _rawG[i] = _intG; _rawB[i] = _intB;
                    }
                }
            }

            // Classic package: spread around the scene mean (dynamics) and add a scene-coloured fill (bounce).
            if (!hdr)
            {
                ClassicParams classic = _classic;
                // Negative settings clamp to 0; dynamics of exactly 1 (within 0.001) leaves the
                // spread unchanged, so the block runs only if reshaping or bounce is needed.
                double dynamics = Math.Max(0.0, classic.Dynamics);
                double bounce = Math.Max(0.0, classic.Bounce);
                bool reshape = Math.Abs(dynamics - 1.0) > 0.001;
                if (reshape || bounce > 0.0)
                {
                    // These averages come from the raw lit-slot sums, not from the colour
                    // overrides or the interior replacement.
                    double avgR = sumR / lit, avgG = sumG / lit, avgB = sumB / lit;
                    // Contrast and saturation move together: dynamics 2 gives a saturation gain of
                    // 1.35, dynamics 0 gives 0.65.
                    double satGain = 1.0 + 0.35 * (dynamics - 1.0);
                    double fillR = avgR, fillG = avgG, fillB = avgB;
                    if (cabinBlend > 0.0)
                    {
                        fillR += (_cabinR - fillR) * cabinBlend;
                        fillG += (_cabinG - fillG) * cabinBlend;
                        fillB += (_cabinB - fillB) * cabinBlend;
                    }
                    for (int i = 0; i < n; i++)
                    {
                        // Interior slots keep their EMA colour and unsampled slots stay marked.
                        if (_rawR[i] < 0.0 || interior.Contains(slots[i].TargetId)) continue;
                        double r = _rawR[i], g = _rawG[i], b = _rawB[i];
                        if (reshape)
                        {
                            // Spreads each channel away from the scene mean: mean 0.4, sample 0.6
                            // and dynamics 1.5 give 0.4 + 0.2 × 1.5 = 0.7; values below 0 are cut
                            // off.
                            r = Math.Max(0.0, avgR + (r - avgR) * dynamics);
                            g = Math.Max(0.0, avgG + (g - avgG) * dynamics);
                            b = Math.Max(0.0, avgB + (b - avgB) * dynamics);
                            double luma = 0.2126 * r + 0.7152 * g + 0.0722 * b;
                            r = Math.Max(0.0, luma + (r - luma) * satGain);
                            g = Math.Max(0.0, luma + (g - luma) * satGain);
                            b = Math.Max(0.0, luma + (b - luma) * satGain);
                        }
                        if (bounce > 0.0)
                        {
                            // Bounce adds a scene-coloured fill proportional to the average; the
                            // clamp after it keeps the sum within 0..1.
                            r += fillR * bounce;
                            g += fillG * bounce;
                            b += fillB * bounce;
                        }
                        _rawR[i] = Clamp01(r); _rawG[i] = Clamp01(g); _rawB[i] = Clamp01(b);
                    }
                }
            }

            if (cp.Enabled && cp.AutoExposure && autoExposureAllowed)
            {
                double avgLuma = lumaSum / lit;
                // The 0.04 floor keeps a black scene from producing a huge ratio. Example: target
                // 0.3 at luma 0.1 gives wanted 3, and strength 0.5 gives gain 2, then the clamp
                // keeps it between 1 and MaxExposureGain, so exposure only ever brightens.
                double wanted = cp.AutoExposureTarget / Math.Max(avgLuma, 0.04);
                double gain = 1.0 + cp.AutoExposureStrength * (wanted - 1.0);
                gain = Math.Max(1.0, Math.Min(gain, Math.Max(1.0, cp.MaxExposureGain)));
                // The applied gain eases 8% of the way toward the new target per call.
                _exposureGain += (gain - _exposureGain) * 0.08;
            }
            else
            {
                // When auto exposure is off or not allowed, the gain resets to neutral, and a
                // later re-enable eases up from 1.
                _exposureGain = 1.0;
            }

            bool stored = false;
            for (int i = 0; i < n; i++)
            {
                if (_rawR[i] < 0.0) continue;
                AreaSlot slot = slots[i];
                // EffectIndex is 1-based and must lie in 1..SlotCount; slots outside that range
                // are processed but not stored.
                if (slot.EffectIndex < 1 || slot.EffectIndex > SlotCount) continue;
                double r = _rawR[i], g = _rawG[i], b = _rawB[i];
                // With the colour pipeline disabled the averaged colour is stored as-is, without
                // easing and without updating the slot's previous colour.
                if (cp.Enabled)
                {
                    // A solo factor of 1 halves the brightness; the exposure gain only counts
                    // while AutoExposure is on.
                    double scale = cp.Brightness * (cp.AutoExposure ? _exposureGain : 1.0) * (1.0 - 0.5 * solo);
                    r = Clamp01(r * scale);
                    g = Clamp01(g * scale);
                    b = Clamp01(b * scale);
                    // Inputs are already 0..1, so the power stays in 0..1; a gamma of 2.2 turns
                    // 0.5 into about 0.22.
                    if (cp.Gamma > 0.0 && Math.Abs(cp.Gamma - 1.0) > 0.001)
                    {
                        r = Math.Pow(r, cp.Gamma);
                        g = Math.Pow(g, cp.Gamma);
                        b = Math.Pow(b, cp.Gamma);
                    }
                    // Saturation scales each channel's distance from luma: 0 gives grey, values
                    // above 1 push colours outward before clamping.
                    if (Math.Abs(cp.Saturation - 1.0) > 0.001)
                    {
                        double luma = 0.2126 * r + 0.7152 * g + 0.0722 * b;
                        r = Clamp01(luma + cp.Saturation * (r - luma));
                        g = Clamp01(luma + cp.Saturation * (g - luma));
                        b = Clamp01(luma + cp.Saturation * (b - luma));
                    }
                    // A slot's first colour is taken directly; easing starts from the following
                    // call.
                    if (slot.HasPrev)
                    {
                        // The step is fixed at 1/30 s, so the real attack and decay times depend
                        // on this method being called at that rate.
                        r = Ease(slot.PR, r, attackMs, decayMs, 1.0 / 30.0, solo);
                        g = Ease(slot.PG, g, attackMs, decayMs, 1.0 / 30.0, solo);
                        b = Ease(slot.PB, b, attackMs, decayMs, 1.0 / 30.0, solo);
                    }
                    slot.PR = r; slot.PG = g; slot.PB = b;
                    slot.HasPrev = true;
                }
                // Each channel is clamped and rounded to a byte, then packed into the 0-based
                // effect colour array.
                _effectColors[slot.EffectIndex - 1] = ToArgb((byte)Math.Round(Clamp01(r) * 255.0), (byte)Math.Round(Clamp01(g) * 255.0), (byte)Math.Round(Clamp01(b) * 255.0));
                stored = true;
            }
            // Uniform groups are applied only after at least one colour was written this call.
            if (stored) ApplyUniformGroups(slots);
            return stored;
        }

        /// <summary>Exponential attack/decay step; decay is slowed by the solo factor.</summary>
        private static double Ease(double prev, double target, double attackMs, double decayMs, double dt, double solo = 0.0)
        {
            // Rising values use the attack time; falling values use the decay time multiplied by 1
            // - SoloDecayCut × solo.
            double tauMs = target >= prev ? attackMs : decayMs * (1.0 - SoloDecayCut * solo);
            // A zero or negative time means no easing: the target is returned at once.
            if (tauMs <= 0.0) return target;
            // k = 1 - e^(-dt/τ): with dt = 1/30 s and τ = 100 ms, k = 1 - e^(-0.333) ≈ 0.28, so
            // each call covers about 28% of the gap.
            double k = 1.0 - Math.Exp(-dt / (tauMs / 1000.0));
            return prev + (target - prev) * k;
        }

        public bool TryGetSceneAverage(out byte r, out byte g, out byte b)
        {
            // Outputs start at black so every failure path returns zeros.
            r = g = b = 0;
            if (!IsAvailable) { CaptureDiag = "adapter not available"; return false; }

            try
            {
                // CaptureEngine is a separate bg thread; guard with its built-in lock.
                CaptureEngine engine = _simuLight.CaptureEngine;
                if (engine == null || engine.IsDisposed) { CaptureDiag = engine == null ? "CaptureEngine is null" : "CaptureEngine disposed"; return false; }

                long sumR = 0, sumG = 0, sumB = 0; int count = 0;
                string diag = "no frame";
                // The lambda runs under the engine's lock and hands its results back through the
                // captured sums, count and diag.
                engine.GetLock(() =>
                {
                    CaptureState state = engine.GetLatestFrame();
                    Bitmap frame = state?.Capture;
                    if (state == null) { diag = "GetLatestFrame returned null"; return; }
                    if (frame == null || frame.Width == 0 || frame.Height == 0) { diag = $"frame.Capture null/empty (refreshed={state.Refreshed})"; return; }

                    // Uniform-grid average of the whole frame: one LockBits, then read whole
                    // rows with Marshal.Copy and sample every Nth pixel straight from the buffer.
                    Rectangle rect = new Rectangle(0, 0, frame.Width, frame.Height);
                    // Locking as 32bpp ARGB makes each pixel one int whose bits 16-23, 8-15 and
                    // 0-7 hold red, green and blue.
                    BitmapData locked = frame.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        // The row buffer is reused between calls and only grown when a wider frame
                        // arrives.
                        if (_rowBuffer == null || _rowBuffer.Length < frame.Width) _rowBuffer = new int[frame.Width];
                        // Samples a grid of roughly 48 rows by 64 columns: a 1920x1080 frame gives
                        // steps of 22 and 30, so 50 rows × 64 columns = 3200 samples.
                        int rowStep = Math.Max(1, frame.Height / 48);
                        int colStep = Math.Max(1, frame.Width / 64);
                        for (int y = 0; y < frame.Height; y += rowStep)
                        {
                            // Copies one whole row of width ints starting at the row's address,
                            // Scan0 plus y times Stride.
                            Marshal.Copy(locked.Scan0 + y * locked.Stride, _rowBuffer, 0, frame.Width);
                            for (int x = 0; x < frame.Width; x += colStep)
                            {
                                int px = _rowBuffer[x];
                                // Alpha is ignored; only the three colour channels are summed.
                                sumR += (px >> 16) & 0xFF; sumG += (px >> 8) & 0xFF; sumB += px & 0xFF; count++;
                            }
                        }
                    }
                    finally { frame.UnlockBits(locked); }
                    diag = $"ok {frame.Width}x{frame.Height} samples={count}";
                });

                // A zero count means the lambda returned early, so its diagnostic explains why.
                if (count == 0) { CaptureDiag = diag; return false; }
                // Integer division truncates the mean toward zero.
                r = (byte)(sumR / count); g = (byte)(sumG / count); b = (byte)(sumB / count);
                CaptureDiag = $"{diag} avg=({r},{g},{b})";
                return true;
            }
            catch (Exception ex) { Current.Warn("[BrilaZo] TryGetSceneAverage failed: " + ex.Message); return false; }
        }

        /// <summary>Every screen SimuLight currently sees, for the settings UI's capture-source chooser.</summary>
        public IReadOnlyList<CaptureSourceInfo> GetCaptureSources()
        {
            // The list is returned even on failure, so callers get an empty or partial list rather
            // than null.
            List<CaptureSourceInfo> list = new List<CaptureSourceInfo>();
            if (!IsAvailable || _simuLight?.Settings == null) { CaptureSourceStatus = "SimuLight unavailable"; return list; }
            try
            {
                SimuLightSettings s = _simuLight.Settings;
                CaptureMode mode = s.CaptureMode;
                Monitor target = s.TargetMonitor?.Monitor;
                // Monitors are listed by their Number, and a null monitor list is treated as
                // empty.
                List<Monitor> monitors = (MonitorHelper.AttachedMonitors ?? new List<Monitor>()).OrderBy(m => m.Number).ToList();

                // Device names are compared case-insensitively wherever monitors are matched
                // against saved choices.
                HashSet<string> chosenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (mode == CaptureMode.MultipleMonitors)
                {
                    // Choices are copied first and any choice that no longer resolves to a monitor
                    // is skipped.
                    foreach (MonitorChoice choice in s.TargetMonitors.MonitorChoices.ToList())
                    {
                        Monitor chosen = choice?.GetMonitor();
                        if (chosen != null) chosenKeys.Add(chosen.DeviceName);
                    }
                }

                // The "ALL" entry is always first; it counts as current only in multi-monitor mode
                // when every attached monitor is among the chosen ones, which also holds when no
                // monitor is attached.
                list.Add(new CaptureSourceInfo
                {
                    Id = "ALL",
                    Label = $"All monitors ({monitors.Count})",
                    IsCurrent = mode == CaptureMode.MultipleMonitors && monitors.All(m => chosenKeys.Contains(m.DeviceName))
                });
                foreach (Monitor m in monitors)
                {
                    // Falls back through the name properties in order, ending at "monitor" if all
                    // are blank.
                    string name = FirstNonBlank(m.FriendlyName, m.EdidFriendlyName, m.DisplayName, m.DeviceName);
                    // Single mode matches by monitor Number, multi mode by device name.
                    bool current = (mode == CaptureMode.SingleMonitor && target != null && target.Number == m.Number)
                                   || (mode == CaptureMode.MultipleMonitors && chosenKeys.Contains(m.DeviceName));
                    list.Add(new CaptureSourceInfo
                    {
                        Id = m.Number.ToString(CultureInfo.InvariantCulture),
                        Label = $"#{m.Number}  {name}  ({m.Bounds.Width}x{m.Bounds.Height}){(m.IsPrimary ? "  • primary" : string.Empty)}",
                        IsCurrent = current
                    });
                }

                // The status line summarises the saved selection; without a saved single target it
                // reports the primary monitor as default.
                CaptureSourceStatus = mode == CaptureMode.MultipleMonitors
                    ? DescribeMultiple(chosenKeys, s.TargetMonitors.MonitorChoices.Count)
                    : target != null
                        ? $"#{target.Number}  {FirstNonBlank(target.FriendlyName, target.DisplayName, target.DeviceName)}"
                        : "Primary monitor (default)";
            }
            catch (Exception ex)
            {
                CaptureSourceStatus = "read failed: " + ex.Message;
                Current.Warn("[BrilaZo] GetCaptureSources failed: " + ex.Message);
            }
            return list;
        }

        /// <summary>Point capture at one screen by its number, or at every screen ("ALL").</summary>
        public bool SetCaptureSource(string id)
        {
            // Blank ids are rejected before any settings are touched.
            if (!IsAvailable || _simuLight?.Settings == null || string.IsNullOrWhiteSpace(id)) return false;
            try
            {
                SimuLightSettings s = _simuLight.Settings;
                // "ALL" (any case) replaces the saved choices with every currently attached
                // monitor.
                if (string.Equals(id, "ALL", StringComparison.OrdinalIgnoreCase))
                {
                    List<Monitor> all = (MonitorHelper.AttachedMonitors ?? new List<Monitor>()).ToList();
                    s.TargetMonitors.MonitorChoices.Clear();
                    foreach (Monitor m in all) s.TargetMonitors.MonitorChoices.Add(new MonitorChoice().SetMonitor(m));
                    s.CaptureMode = CaptureMode.MultipleMonitors;
                }
                else
                {
                    // Any other id must be an integer monitor Number that matches an attached
                    // monitor, otherwise nothing changes.
                    if (!int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)) return false;
                    Monitor monitor = (MonitorHelper.AttachedMonitors ?? new List<Monitor>()).FirstOrDefault(x => x.Number == number);
                    if (monitor == null) return false;
                    s.TargetMonitor.SetMonitor(monitor);
                    s.CaptureMode = CaptureMode.SingleMonitor;
                }
                // Setting this flag asks the capture engine to be rebuilt with the new selection.
                s.RecreateCaptureEngine = true;
                // A failed save is ignored: the in-memory change stands and the method still
                // returns true.
                try { _simuLight.SaveSettings(); } catch { }
                Current.Info("[BrilaZo] Capture source set to '" + id + "' (SimuLight rebuilding engine)");
                return true;
            }
            catch (Exception ex)
            {
                CaptureSourceStatus = "set failed: " + ex.Message;
                Current.Warn("[BrilaZo] SetCaptureSource failed: " + ex.Message);
                return false;
            }
        }

        private string DescribeMultiple(HashSet<string> chosenKeys, int savedCount)
        {
            // Only chosen monitors that are attached now are described, matched on the device name
            // that ToInfo stores as Key.
            List<MonitorInfo> chosen = GetMonitors().Where(m => chosenKeys.Contains(m.Key)).ToList();
            MonitorLayout.Bounds(chosen, out int left, out int top, out int width, out int height);
            // Saved choices that matched no attached screen are reported: with 3 saved and 2
            // attached the text ends "— 1 saved screen is not connected".
            int missing = savedCount - chosen.Count;
            return string.Format("{0} screen{1}: {2} ({3}×{4})", chosen.Count, chosen.Count == 1 ? "" : "s", MonitorLayout.Describe(chosen), width, height)
                   + (missing > 0 ? string.Format(" — {0} saved screen{1} not connected", missing, missing == 1 ? " is" : "s are") : string.Empty);
        }

        /// <summary>
        /// Returns the first non-blank value, or "monitor" when every value is null, empty or
        /// whitespace.
        /// </summary>
        private static string FirstNonBlank(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return "monitor";
        }

        public event EventHandler MonitorsChanged;

        /// <summary>
        /// The flag makes the subscription happen once; it is set only after subscribing succeeded,
        /// so a failure is retried on the next GetMonitors call.
        /// </summary>
        private void HookMonitorEvents()
        {
            if (_monitorEventsHooked) return;
            try
            {
                // Re-announce layout changes so the screen list stays fresh.
                MonitorHelper.Instance.LayoutChanged += (s, e) => { try { MonitorsChanged?.Invoke(this, EventArgs.Empty); } catch { } };
                _monitorEventsHooked = true;
            }
            catch (Exception ex) { Current.Warn("[BrilaZo] Monitor change events unavailable: " + ex.Message); }
        }

        /// <summary>
        /// Key is the device name, which DescribeMultiple and SetCaptureMonitors use to match
        /// screens; Name prefers the EDID name first.
        /// </summary>
        private static MonitorInfo ToInfo(Monitor m, bool attached)
        {
            MonitorInfo info = new MonitorInfo();
            info.Key = m.DeviceName;
            info.Number = m.Number;
            info.Name = FirstNonBlank(m.EdidFriendlyName, m.FriendlyName, m.DisplayName, m.DeviceName);
            info.Serial = m.SerialNumber;
            info.Location = m.LocationIdentifier;
            info.X = m.Bounds.X;
            info.Y = m.Bounds.Y;
            info.Width = m.Bounds.Width;
            info.Height = m.Bounds.Height;
            info.IsPrimary = m.IsPrimary;
            info.Attached = attached;
            return info;
        }

        /// <summary>The attached screens, left to right, with their layout positions assigned.</summary>
        public IReadOnlyList<MonitorInfo> GetMonitors()
        {
            // Without the adapter an empty list is returned, and on an exception whatever was
            // collected so far.
            List<MonitorInfo> list = new List<MonitorInfo>();
            if (!IsAvailable) return list;
            try
            {
                HookMonitorEvents();
                // Ordering by the X coordinate lists screens left to right before positions are
                // assigned.
                foreach (Monitor m in (MonitorHelper.AttachedMonitors ?? new List<Monitor>()).OrderBy(x => x.Bounds.X))
                    list.Add(ToInfo(m, true));
                MonitorLayout.AssignPositions(list);
            }
            catch (Exception ex) { Current.Warn("[BrilaZo] GetMonitors failed: " + ex.Message); }
            return list;
        }

        /// <summary>The capture mode and the screens it resolves to; null if not available.</summary>
        public CaptureSelection GetCaptureSelection()
        {
            // Returns null both when unavailable and on failure, so callers must handle null.
            if (!IsAvailable || _simuLight?.Settings == null) return null;
            try
            {
                SimuLightSettings s = _simuLight.Settings;
                IReadOnlyList<MonitorInfo> attached = GetMonitors();
                CaptureSelection sel = new CaptureSelection();
                // The mode is reported as the enum's name.
                sel.Mode = s.CaptureMode.ToString();
                switch (s.CaptureMode)
                {
                    case CaptureMode.SingleMonitor:
                        // If the saved single target is not attached, the primary monitor stands
                        // in.
                        ResolveChoice(s.TargetMonitor, attached, sel);
                        if (sel.Resolved.Count == 0)
                        {
                            MonitorInfo primary = attached.FirstOrDefault(m => m.IsPrimary);
                            if (primary != null) sel.Resolved.Add(primary);
                        }
                        break;
                    // Multi mode has no fallback: Resolved can end up empty if no saved choice is
                    // attached.
                    case CaptureMode.MultipleMonitors:
                        foreach (MonitorChoice choice in s.TargetMonitors.MonitorChoices.ToList())
                            ResolveChoice(choice, attached, sel);
                        break;
                    // Any other mode resolves to the primary monitor, if one is attached.
                    default:
                        MonitorInfo defaultPrimary = attached.FirstOrDefault(m => m.IsPrimary);
                        if (defaultPrimary != null) sel.Resolved.Add(defaultPrimary);
                        break;
                }
                return sel;
            }
            catch (Exception ex)
            {
                Current.Warn("[BrilaZo] GetCaptureSelection failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>Point capture at the given screens (by device name): one screen uses single-monitor
        /// capture, several use multi-monitor capture ordered left to right.</summary>
        public bool SetCaptureMonitors(IReadOnlyList<string> keys)
        {
            // Null or empty key lists are rejected before any settings are touched.
            if (!IsAvailable || _simuLight?.Settings == null || keys == null || keys.Count == 0) return false;
            try
            {
                SimuLightSettings s = _simuLight.Settings;
                List<Monitor> attached = (MonitorHelper.AttachedMonitors ?? new List<Monitor>()).ToList();
                // Keys match device names case-insensitively; unknown keys are dropped, duplicates
                // resolving to the same attached monitor collapse, and the rest are sorted left to
                // right.
                List<Monitor> chosen = keys
                    .Select(k => attached.FirstOrDefault(m => string.Equals(m.DeviceName, k, StringComparison.OrdinalIgnoreCase)))
                    .Where(m => m != null)
                    .Distinct()
                    .OrderBy(m => m.Bounds.X)
                    .ToList();
                if (chosen.Count == 0) return false;

                // A single resolved screen uses single-monitor mode and leaves the saved
                // multi-monitor choices as they were.
                if (chosen.Count == 1)
                {
                    s.TargetMonitor.SetMonitor(chosen[0]);
                    s.CaptureMode = CaptureMode.SingleMonitor;
                }
                else
                {
                    s.TargetMonitors.MonitorChoices.Clear();
                    foreach (Monitor m in chosen) s.TargetMonitors.MonitorChoices.Add(new MonitorChoice().SetMonitor(m));
                    s.CaptureMode = CaptureMode.MultipleMonitors;
                }
                // Flags the engine for rebuild; a failed save is ignored as in SetCaptureSource.
                s.RecreateCaptureEngine = true;
                try { _simuLight.SaveSettings(); } catch { }
                Current.Info(string.Format("[BrilaZo] Capture set to {0} screen(s): {1} (SimuLight rebuilding engine)",
                    chosen.Count,
                    string.Join(", ", chosen.Select(m => $"{m.DeviceName} {m.Bounds.Width}x{m.Bounds.Height}@{m.Bounds.X},{m.Bounds.Y}"))));
                return true;
            }
            catch (Exception ex)
            {
                CaptureSourceStatus = "set failed: " + ex.Message;
                Current.Warn("[BrilaZo] SetCaptureMonitors failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// One diagnostic snapshot of the whole chain, for the settings page: is the
        /// plugin there at all, which screen(s) is its capture engine reading right
        /// now, and when did that engine last actually grab a frame.
        /// </summary>
        public CaptureProbe ProbeCapture()
        {
            // Without the adapter the probe is returned with only its default values.
            CaptureProbe p = new CaptureProbe();
            if (!IsAvailable || _simuLight?.Settings == null) return p;
            try
            {
                SimuLightSettings s = _simuLight.Settings;
                p.Available = true;
                p.ScreenCaptureOn = s.EnableCaptureEngine;
                // Output counts as on when either the wired or the Bluetooth output is enabled.
                p.OutputOn = s.OutputSettings?.IsEnabled == true || s.BluetoothSettings?.IsEnabled == true;
                // Selection can be null if resolving the capture selection failed.
                p.Selection = GetCaptureSelection();

                // One frame, just for its pixel dimensions (0x0 if nothing has been
                // captured yet - e.g. screen capture is switched off or a screen lock).
                CaptureEngine engine = _simuLight.CaptureEngine;
                if (engine != null && !engine.IsDisposed)
                {
                    int w = 0, h = 0;
                    // A separate try keeps a failed frame read from discarding the rest of the
                    // probe; the size then stays 0x0.
                    try
                    {
                        engine.GetLock(() =>
                        {
                            CaptureState state = engine.GetLatestFrame();
                            Bitmap frame = state?.Capture;
                            if (frame == null) return;
                            w = frame.Width; h = frame.Height;
                        });
                    }
                    catch { }
                    p.FrameWidth = w; p.FrameHeight = h;
                }
            }
            catch (Exception ex) { Current.Warn("[BrilaZo] ProbeCapture failed: " + ex.Message); }
            return p;
        }

        /// <summary>Turn SimuLight's own screen capture engine on or off (a UI convenience: it stops
        /// capturing without disabling output/LEDs). Returns false if not available.</summary>
        public bool SetScreenCaptureEnabled(bool on)
        {
            if (!IsAvailable || _simuLight?.Settings == null) return false;
            try
            {
                // Only the engine flag changes; no rebuild is requested here, unlike the capture
                // source setters.
                _simuLight.Settings.EnableCaptureEngine = on;
                // A failed save is ignored, so the method reports success once the flag is set in
                // memory.
                try { _simuLight.SaveSettings(); } catch { }
                Current.Info("[BrilaZo] Ambient Lights screen capture set " + (on ? "ON" : "OFF"));
                return true;
            }
            catch (Exception ex) { Current.Warn("[BrilaZo] SetScreenCaptureEnabled failed: " + ex.Message); return false; }
        }
    }
}
