/*
 * Watches the shape of the captured screen area and, once a one-screen or three-screen shape has
 * held for eight seconds and differs from the saved baseline, re-aligns layout, field of view,
 * spreads and light placements. Each shape keeps its own remembered snapshot, so switching back
 * restores it exactly. NoteCaptureLayout (per probe, queued to the WPF dispatcher) and
 * RequestCaptureRealign (manual, synchronous) both lead into ApplyCaptureLayoutChange, which
 * leaves a numbered CaptureRealignNotice that undo, dismiss and snap calls act on by id. The
 * shared _layoutRealignInFlight flag keeps to one re-align at a time. UpdateFxZones separately
 * sorts light regions into three azimuth zones, averages their colours and eases a glow that
 * AttachFxZoneProperties publishes as properties.
 */
using RendaTro.Health;
using RendaTro.Interop;
using RendaTro.Licensing;
using SimHub.Plugins;
using System;
using System.Collections.Generic;
using System.IO;

using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Logger = SimHub.Logging.Current;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using System.Globalization;

namespace RendaTro
{
    public partial class BrilaZoPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        /// <summary>
        /// Called with each capture probe. A failure anywhere is logged only when its message
        /// differs from the last logged one, so a repeating error doesn't flood the log.
        /// </summary>
        private void NoteCaptureLayout(CaptureProbe cap, DateTime now)
        {
            try
            {
                CaptureSelection sel = cap?.Selection;
                // A null probe classifies as Unknown, and a missing selection counts as zero
                // missing screens.
                ScreenShape shape = cap == null
                    ? ScreenShape.Unknown
                    : RigHealthChecker.ClassifyCapture(
                        sel?.Resolved, cap.FrameWidth, cap.FrameHeight,
                        sel?.Missing ?? 0);

                // The settle timer restarts whenever the candidate shape changes. For example, a
                // shape first seen at t=0 that flips at t=5 starts a fresh eight-second wait from
                // t=5.
                if (shape != _layoutCandidate)
                {
                    _layoutCandidate = shape;
                    _layoutCandidateSinceUtc = now;
                }
                // An empty or absent layout counts as "Single", the same default
                // ApplyCaptureLayoutChange uses, so both derive the same baseline.
                string layout = string.IsNullOrEmpty(Settings.FovCalc?.Layout)
                    ? "Single" : Settings.FovCalc.Layout;
                ScreenShape layoutShape = RigHealthChecker.LayoutShape(layout);
                ScreenShape? stored = ParseShape(Settings.CaptureLayoutShape);
                bool proper = shape == ScreenShape.One || shape == ScreenShape.Three;
                // This is set before the settle check, so it already reports a coming re-align
                // during the eight-second wait. It is always true while a re-align is in flight.
                _layoutWillFollow = _layoutRealignInFlight
                    || (proper && shape != layoutShape
                        && shape != (stored ?? layoutShape)
                        && Settings.AutoRealignOnCaptureChange
                        && Settings.FirstRunAutoDone && SimuLight.IsTakenOver);

                // Before the first-run step the candidate is wiped on every call, so no settle
                // time builds up. The wait starts fresh once that step is done.
                if (!Settings.FirstRunAutoDone)
                {
                    _layoutCandidate = ScreenShape.Unknown;
                    return;
                }
                if (shape == ScreenShape.Unknown
                    || (now - _layoutCandidateSinceUtc).TotalSeconds < 8)
                    return;

                // Shapes other than One and Three change nothing. They are logged once per
                // signature of screen count plus description.
                if (!proper)
                {
                    int n = sel?.Resolved.Count ?? 0;
                    string sig = n.ToString(CultureInfo.InvariantCulture) + "|" + MonitorLayout.Describe(sel?.Resolved);
                    if (!string.Equals(sig, _layoutOtherLogSig, StringComparison.Ordinal))
                    {
                        _layoutOtherLogSig = sig;
                        Logger.Info(string.Format(
                            "[BrilaZo] Capture layout: {0} screens ({1}): " +
                            "no matching layout, lights left as they are",
                            n, MonitorLayout.Describe(sel?.Resolved)));
                    }
                    return;
                }
                // Clearing the signature lets the same odd capture be logged again after a proper
                // shape has been seen in between.
                _layoutOtherLogSig = null;

                // Only settled one- or three-screen probes reach this point; _layoutLastProbe is
                // what RequestCaptureRealign aligns to.
                var probe = new LayoutProbe
                {
                    Shape = shape,
                    Screens = sel.Resolved.ToList(),
                    FrameW = cap.FrameWidth,
                    FrameH = cap.FrameHeight
                };
                _layoutLastProbe = probe;

                // With no stored baseline, it is taken from the current layout. For example, a
                // Triple layout gives a Three baseline, so a settled One capture then carries on
                // to the re-align path below.
                if (stored == null)
                {
                    stored = layoutShape;
                    Settings.CaptureLayoutShape = stored.Value.ToString();
                    SaveSettings();
                    Logger.Info("[BrilaZo] Capture layout baseline: " + Describe(stored.Value)
                        + " (taken from the " + layout + " layout); capture now " + Describe(shape));
                }
                // The capture matches the baseline, so its screens are kept as the "before" list
                // for a later re-align.
                if (shape == stored.Value)
                {
                    _layoutBaselineScreens = probe.Screens;
                    return;
                }
                // The capture changed but the layout already suits it, so the new shape simply
                // becomes the baseline and any kept-for marker is cleared.
                if (shape == layoutShape)
                {
                    Settings.CaptureLayoutShape = shape.ToString();
                    Settings.CaptureLayoutKeptFor = null;
                    SaveSettings();
                    _layoutBaselineScreens = probe.Screens;
                    Logger.Info("[BrilaZo] Capture layout: " + Describe(stored.Value) + " -> "
                        + Describe(shape) + ": layout " + layout + " already fits, nothing to re-align");
                    return;
                }
                // These are the same gates as _layoutWillFollow, plus there must be at least one
                // light region to align.
                if (_layoutRealignInFlight || !Settings.AutoRealignOnCaptureChange
                    || !Settings.FirstRunAutoDone || !SimuLight.IsTakenOver
                    || SimuLight.GetRegions().Count == 0)
                    return;

                // The re-align is queued to the dispatcher. The in-flight flag is set before
                // queuing, so probes that keep arriving while it waits don't queue a second one.
                System.Windows.Application app = System.Windows.Application.Current;
                if (app?.Dispatcher == null) return;

                ScreenShape from = stored.Value;
                _layoutRealignInFlight = true;
                _layoutWillFollow = true;
                try
                {
                    app.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // The state is checked again when the queued work runs, since a manual
                            // re-align or a stopped capture may have come in between queuing and
                            // running.
                            ScreenShape? again = ParseShape(Settings.CaptureLayoutShape);
                            if (_captureRunning && again == from && RigHealthChecker.LayoutShape(
                                    Settings.FovCalc?.Layout) != shape)
                                ApplyCaptureLayoutChange(from, shape, probe, "probe");
                            else
                                Logger.Info("[BrilaZo] Capture layout: re-align skipped, already handled ("
                                    + Describe(from) + " -> " + Describe(shape) + ")");
                        }
                        catch (Exception ex)
                        {
                            // On failure the new shape is still stored as the baseline, so the
                            // same change isn't retried on every later settled probe.
                            Settings.CaptureLayoutShape = shape.ToString();
                            SaveSettings();
                            Logger.Warn("[BrilaZo] Capture layout: re-align failed, lights left as they are: " + ex.Message);
                        }
                        finally
                        {
                            _layoutRealignInFlight = false;
                            RecheckHealth();
                        }
                    }));
                }
                catch (Exception e)
                {
                    // If BeginInvoke throws, nothing was queued and the inner finally never runs,
                    // so the flag is cleared here.
                    _layoutRealignInFlight = false;
                    Logger.Warn("[BrilaZo] Capture layout: couldn't reach the UI thread: " + e.Message);
                }
            }
            catch (Exception ex)
            {
                if (!string.Equals(ex.Message, _layoutErrorLogged, StringComparison.Ordinal))
                {
                    _layoutErrorLogged = ex.Message;
                    Logger.Warn("[BrilaZo] Capture layout check failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Manual re-align, run on the caller's thread. It returns true when a re-align is applied
        /// or already in flight, and false when there is no settled probe, the layout already fits,
        /// or the re-align fails. The "from" shape is taken from the current layout, not from the
        /// stored baseline.
        /// </summary>
        public bool RequestCaptureRealign(string why)
        {
            LayoutProbe probe = _layoutLastProbe;
            if (probe == null)
            {
                Logger.Info("[BrilaZo] Capture layout: no settled capture to align to (" + why + ")");
                return false;
            }
            // Returns true without acting, because the re-align already running will carry the
            // change through.
            if (_layoutRealignInFlight) return true;

            ScreenShape from = RigHealthChecker.LayoutShape(Settings.FovCalc?.Layout);
            if (from == probe.Shape) return false;

            _layoutRealignInFlight = true;
            try
            {
                return ApplyCaptureLayoutChange(from, probe.Shape, probe, why);
            }
            catch (Exception ex)
            {
                Logger.Warn("[BrilaZo] Capture layout: re-align failed (" + why + "): " + ex.Message);
                return false;
            }
            finally
            {
                _layoutRealignInFlight = false;
                RecheckHealth();
            }
        }

        /// <summary>
        /// The order matters: the current state is snapshotted before anything is overwritten,
        /// stored as memory for "from" only if the layout really was "from", and then either the
        /// memory for "to" is restored or new values are computed.
        /// </summary>
        private bool ApplyCaptureLayoutChange(ScreenShape from, ScreenShape to, LayoutProbe probe, string why)
        {
            RendaTroSettings st = Settings;

            // The "before" screens are chosen in this order: the cached baseline if it still
            // classifies as "from", else the recorded CaptureSetup fingerprint, else an empty
            // list, which leaves the snapshot without panel sizes.
            List<MonitorInfo> before = _layoutBaselineScreens;
            if (before == null || RigHealthChecker.ClassifyScreens(before) != from)
                before = null;
            if (before == null)
            {
                List<MonitorInfo> rec = RigHealthChecker.FingerprintScreens(st.CaptureSetup);
                before = RigHealthChecker.ClassifyScreens(rec) == from
                    ? rec : new List<MonitorInfo>();
            }

            string prevLayout = string.IsNullOrEmpty(st.FovCalc?.Layout) ? "Single" : st.FovCalc.Layout;
            double prevFov = DirectionalFov();
            // prevSnap serves both as the remembered state for "from" and as the undo point in the
            // notice.
            CaptureLayoutSnapshot prevSnap = TakeLayoutSnapshot(PanelSizes(before));

            if (RigHealthChecker.LayoutShape(prevLayout) == from)
                SetLayoutMemory(from, prevSnap);

            CaptureLayoutSnapshot mem = LayoutMemory(to);
            List<string> keys = PlacementUnitKeys();
            // Restoring needs a saved placement for every current key, compared
            // case-insensitively. If any light is missing, or there are no keys, the values are
            // computed instead.
            bool restored = mem?.Placements != null && keys.Count > 0
                && keys.All(k => mem.Placements.Any(p => string.Equals(p.Key, k, StringComparison.OrdinalIgnoreCase)));

            // The capture record, baseline shape and screens are updated whichever branch runs
            // below.
            st.CaptureSetup = RigHealthChecker.Record(probe.Screens, probe.FrameW, probe.FrameH);
            st.CaptureLayoutShape = to.ToString();
            st.CaptureLayoutKeptFor = null;
            _layoutBaselineScreens = probe.Screens;

            bool fovMeasured;
            double fovVal;
            string detail;

            if (restored)
            {
                RestoreLayoutSnapshot(mem);
                fovMeasured = mem.FovCalc != null && mem.FovCalc.TryComputeFov(out fovVal);
                PersistPlacements();
                detail = string.Format("restored the {0} layout saved {1} ({2} lights)",
                    Describe(to), SavedText(mem.SavedTicks), keys.Count);
            }
            else
            {
                FovCalcInputs baseFov = mem?.FovCalc ?? st.FovCalc ?? new FovCalcInputs();
                FovCalcInputs fc = baseFov.Clone();
                // With no memory for the target, only the layout name changes. If some new panel
                // size was not among the old ones, the width is cleared so FOV can't be computed
                // from the old panel. For example, 2560x1440 panels replaced by 1920x1080 ones
                // clear it.
                if (mem?.FovCalc == null)
                {
                    fc.Layout = to == ScreenShape.Three ? "Triple" : "Single";
                    List<string> nowSizes = PanelSizes(probe.Screens);
                    if (nowSizes.Count > 0 && prevSnap.MonitorSizes.Count > 0
                        && !nowSizes.All(prevSnap.MonitorSizes.Contains))
                        fc.Width = string.Empty; 
                }
                st.FovCalc = fc;
                // A measured FOV is applied. Otherwise FOV is scaled by the screen count: 180°
                // becomes 60° for one screen, and 60° becomes 180° for three.
                fovMeasured = fc.TryComputeFov(out fovVal);
                if (fovMeasured) ApplyLayoutFov();
                else SetDirectionalFov(to == ScreenShape.One ? prevFov / 3.0 : prevFov * 3.0);

                // Spreads and placement widths scale by the same ratio. For example, 60° to 180°
                // gives ×3.00. A previous FOV of 0 gives a ratio of 1, so nothing is scaled.
                double ratio = prevFov > 0 ? DirectionalFov() / prevFov : 1.0;
                ScaleSpreads(ratio);
                // When auto-align reports nothing done, the scaled widths are still persisted
                // here.
                bool realigned = AutoAlignPlacementsToScreens(null);
                if (!realigned) PersistPlacements();
                detail = "spread ×" + ratio.ToString("0.00", CultureInfo.InvariantCulture) + ", "
                    + (realigned ? string.Format("{0} lights re-aligned (ring)", keys.Count)
                                : "no lights to re-align");
            }

            string newLayout = string.IsNullOrEmpty(st.FovCalc?.Layout) ? "Single" : st.FovCalc.Layout;
            double newFov = DirectionalFov();

            // Each notice gets a fresh id from an atomic increment. Undo, dismiss and snap act
            // only on a matching id, so a stale button can't act on a newer notice.
            _captureRealign = new CaptureRealignNotice(
                System.Threading.Interlocked.Increment(ref _captureRealignSeq),
                from, to, restored, prevSnap,
                prevFov, newFov, newLayout,
                fovMeasured, false);

            Logger.Info("[BrilaZo] Capture layout: " + Describe(from) + " -> " + Describe(to)
                + " " + string.Format("({0} screen{1} {2}x{3}, via {4}): ",
                    probe.Screens.Count, probe.Screens.Count == 1 ? "" : "s", probe.FrameW, probe.FrameH, why)
                + string.Format("layout {0} -> {1}, FOV {2:F1}° -> {3:F1}° ({4}), ",
                    prevLayout, newLayout, prevFov, newFov,
                    fovMeasured ? "measured" : "not measured")
                + detail + "; Undo offered");
            RaiseCaptureRealignChanged();
            return true;
        }

        /// <summary>
        /// Puts back the pre-change snapshot but leaves CaptureSetup and CaptureLayoutShape at the
        /// new capture. CaptureLayoutKeptFor records which shape the old layout is now kept for. A
        /// stale or unknown id returns false.
        /// </summary>
        public bool UndoCaptureRealign(int id)
        {
            CaptureRealignNotice note = _captureRealign;
            if (note == null || note.Id != id) return false;

            RestoreLayoutSnapshot(note.Before);
            Settings.CaptureLayoutKeptFor = note.To.ToString();
            _captureRealign = null;
            PersistPlacements();
            Logger.Info("[BrilaZo] Capture layout: undo — layout " + (Settings.FovCalc?.Layout ?? "Single")
                + " and FOV " + DirectionalFov().ToString("F1") + "° put back, "
                + "kept for " + Describe(note.To) + " (the capture stays as it is)");
            RecheckHealth();
            RaiseCaptureRealignChanged();
            return true;
        }

        private void RaiseCaptureRealignChanged()
        {
            // Exceptions thrown by handlers are swallowed, so a failing subscriber can't abort the
            // re-align or undo that raised the event.
            try { CaptureRealignChanged?.Invoke(this, EventArgs.Empty); } catch { }
        }

        /// <summary>
        /// Only clears the notice; the applied settings stay as they are.
        /// </summary>
        public void DismissCaptureRealign(int id)
        {
            CaptureRealignNotice note = _captureRealign;
            if (note != null && note.Id == id) _captureRealign = null;
        }

        /// <summary>
        /// The notice is replaced by a snapped copy rather than changed in place, and only once per
        /// notice.
        /// </summary>
        public void MarkRealignSnapped(int id)
        {
            CaptureRealignNotice note = _captureRealign;
            if (note != null && note.Id == id && !note.Snapped) _captureRealign = note.WithSnapped();
        }

        /// <summary>
        /// Reads LightCast2 first, then Immersion, and falls back to 176 when neither is set.
        /// </summary>
        private double DirectionalFov()
        {
            return Settings?.LightCast2?.Fov ?? Settings?.Immersion?.Fov ?? 176;
        }

        /// <summary>
        /// FovCalc and placements are cloned, so later edits to the live settings don't alter the
        /// snapshot. A missing parameter block is recorded as 0.
        /// </summary>
        private CaptureLayoutSnapshot TakeLayoutSnapshot(List<string> monitorSizes)
        {
            RendaTroSettings st = Settings;
            return new CaptureLayoutSnapshot
            {
                FovCalc = (st.FovCalc ?? new FovCalcInputs()).Clone(),
                ImmersionFov = st.Immersion?.Fov ?? 0,
                LightCastFov = st.LightCast?.Fov ?? 0,
                LightCast2Fov = st.LightCast2?.Fov ?? 0,
                ImmersionSpread = st.Immersion?.Spread ?? 0,
                LightCastSpread = st.LightCast?.Spread ?? 0,
                LightCast2Spread = st.LightCast2?.Spread ?? 0,
                BarFan = st.Immersion?.BarFan ?? 0,
                Placements = CopyPlacements(st.Placements),
                MonitorSizes = monitorSizes ?? new List<string>(),
                SavedTicks = DateTime.UtcNow.Ticks
            };
        }

        /// <summary>
        /// A zero FOV or spread in the snapshot means "not recorded" and leaves the current value
        /// alone. BarFan is always restored, including 0. Each block present is pushed to
        /// SimuLight, and placements are replaced only when the snapshot has them.
        /// </summary>
        private void RestoreLayoutSnapshot(CaptureLayoutSnapshot snap)
        {
            if (snap == null) return;
            RendaTroSettings st = Settings;

            if (snap.FovCalc != null) st.FovCalc = snap.FovCalc.Clone();

            ImmersionParams im = st.Immersion;
            if (im != null)
            {
                if (snap.ImmersionFov > 0) im.Fov = snap.ImmersionFov;
                if (snap.ImmersionSpread > 0) im.Spread = snap.ImmersionSpread;
                im.BarFan = snap.BarFan;
                SimuLight.SetImmersionParams(im);
            }
            LightCastParams lc = st.LightCast;
            if (lc != null)
            {
                if (snap.LightCastFov > 0) lc.Fov = snap.LightCastFov;
                if (snap.LightCastSpread > 0) lc.Spread = snap.LightCastSpread;
                SimuLight.SetLightCastParams(lc);
            }
            LightCast2Params lc2 = st.LightCast2;
            if (lc2 != null)
            {
                if (snap.LightCast2Fov > 0) lc2.Fov = snap.LightCast2Fov;
                if (snap.LightCast2Spread > 0) lc2.Spread = snap.LightCast2Spread;
                SimuLight.SetLightCast2Params(lc2);
            }

            if (snap.Placements != null) st.Placements = CopyPlacements(snap.Placements);
        }

        private void ScaleSpreads(double ratio)
        {
            // Ratios that are NaN, not positive, or within 0.1% of 1 do nothing.
            if (double.IsNaN(ratio) || ratio <= 0 || Math.Abs(ratio - 1.0) < 0.001) return;
            RendaTroSettings st = Settings;
            if (st.LightCast2 != null)
            {
                // LightCast spreads are clamped to 8–45 and Immersion to 5–90. For example, a
                // spread of 20 × 3 = 60 becomes 45.
                st.LightCast2.Spread = Clamp(st.LightCast2.Spread * ratio, 8, 45);
                SimuLight.SetLightCast2Params(st.LightCast2);
            }
            if (st.LightCast != null)
            {
                st.LightCast.Spread = Clamp(st.LightCast.Spread * ratio, 8, 45);
                SimuLight.SetLightCastParams(st.LightCast);
            }
            if (st.Immersion != null)
            {
                st.Immersion.Spread = Clamp(st.Immersion.Spread * ratio, 5, 90);
                SimuLight.SetImmersionParams(st.Immersion);
            }
            foreach (PhysicalPlacement p in st.Placements ?? new List<PhysicalPlacement>())
            {
                // Only positive widths are scaled, within 4..120 degrees.
                if (p.WidthDeg > 0) p.WidthDeg = Clamp(p.WidthDeg * ratio, 4, 120);
            }
        }

        private static double Clamp(double v, double lo, double hi)
        {
            return Math.Max(lo, Math.Min(hi, v));
        }

        /// <summary>
        /// Only One and Three have memory slots. Any other shape reads null here, and writes for it
        /// are ignored below.
        /// </summary>
        private CaptureLayoutSnapshot LayoutMemory(ScreenShape shape)
        {
            return shape == ScreenShape.Three ? Settings.LayoutThree
                 : shape == ScreenShape.One ? Settings.LayoutOne : null;
        }
        private void SetLayoutMemory(ScreenShape shape, CaptureLayoutSnapshot snap)
        {
            if (shape == ScreenShape.Three) Settings.LayoutThree = snap;
            else if (shape == ScreenShape.One) Settings.LayoutOne = snap;
        }

        /// <summary>
        /// A null source gives an empty list, null entries are dropped, and every placement is
        /// cloned.
        /// </summary>
        private static List<PhysicalPlacement> CopyPlacements(IEnumerable<PhysicalPlacement> source)
        {
            return (source ?? Enumerable.Empty<PhysicalPlacement>())
                .Where(p => p != null).Select(p => p.Clone()).ToList();
        }

        /// <summary>
        /// A monitor with an aspect ratio of 3.65 or more counts as three panels side by side. For
        /// example, 5760x1080 (5.33) gives three "1920x1080" entries, while 2560x1440 gives one.
        /// Monitors with a missing or non-positive size are skipped.
        /// </summary>
        private static List<string> PanelSizes(IEnumerable<MonitorInfo> screens)
        {
            var list = new List<string>();
            foreach (MonitorInfo m in screens ?? Enumerable.Empty<MonitorInfo>())
            {
                if (m == null || m.Width <= 0 || m.Height <= 0) continue;
                if ((double)m.Width / m.Height >= 3.65)
                {
                    string p = (m.Width / 3).ToString(CultureInfo.InvariantCulture) + "x"
                             + m.Height.ToString(CultureInfo.InvariantCulture);
                    list.Add(p); list.Add(p); list.Add(p);
                }
                else
                    list.Add(m.Width.ToString(CultureInfo.InvariantCulture) + "x"
                           + m.Height.ToString(CultureInfo.InvariantCulture));
            }
            return list;
        }

        /// <summary>
        /// Parsing ignores case. Anything that doesn't parse to One or Three, null included, gives
        /// null.
        /// </summary>
        private static ScreenShape? ParseShape(string text)
        {
            ScreenShape s;
            return Enum.TryParse(text, true, out s) && (s == ScreenShape.One || s == ScreenShape.Three)
                 ? s : (ScreenShape?)null;
        }

        private static string Describe(ScreenShape shape)
        {
            return shape == ScreenShape.Three ? "three screens"
                 : shape == ScreenShape.One ? "one screen" : "an unknown capture";
        }

        /// <summary>
        /// Ticks of zero or less read as "earlier"; otherwise the UTC ticks are shown as local time
        /// to the minute.
        /// </summary>
        private static string SavedText(long ticks)
        {
            if (ticks <= 0) return "earlier";
            var t = new DateTime(ticks, DateTimeKind.Utc).ToLocalTime();
            return t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        public event EventHandler LicenceChanged;

        public event EventHandler LicenceBlocked;

        public LicenceSnapshot LicenceStatus
        {
            get { return _licence?.Snapshot; }
        }

        /// <summary>
        /// Output is allowed when no licence object exists.
        /// </summary>
        public bool CanEnable
        {
            get { return _licence == null || _licence.AllowsOutput; }
        }

        /// <summary>
        /// The map is copied with case-insensitive keys so lookups by TargetId ignore case. It is
        /// replaced whole rather than edited, and null gives an empty map.
        /// </summary>
        private void NoteFxAzimuths(IDictionary<string, double> azByTarget)
        {
            _fxAzimuths = azByTarget == null
                ? new Dictionary<string, double>()
                : new Dictionary<string, double>(azByTarget, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Publishes "Fx.Active" plus, per zone key, Color, Glow, one Glow.&lt;step&gt; per ladder
        /// entry, Level, Count and cells "1" to "6". The delegates read _fxZones when called, so
        /// each new array is picked up, and every loop index is copied into a local so each lambda
        /// keeps its own. FxZoneKeys must not be longer than the zone array.
        /// </summary>
        private void AttachFxZoneProperties()
        {
            this.AttachDelegate("Fx.Active", () => Settings.Enabled && SimuLight.IsTakenOver);
            for (int i = 0; i < FxZoneKeys.Length; i++)
            {
                int zi = i;
                string p = "Fx." + FxZoneKeys[i] + ".";
                this.AttachDelegate(p + "Color", () => _fxZones[zi].Color);
                this.AttachDelegate(p + "Glow", () => _fxZones[zi].Glow);
                for (int j = 0; j < FxGlowLadder.Length; j++)
                {
                    int ni = j;
                    this.AttachDelegate(p + "Glow." + FxGlowLadder[j],
                        () => _fxZones[zi].GlowLadder[ni]);
                }
                this.AttachDelegate(p + "Level", () => _fxZones[zi].Level);
                this.AttachDelegate(p + "Count", () => _fxZones[zi].Count);
                for (int c = 0; c < 6; c++)
                {
                    int ci = c;
                    this.AttachDelegate(p + (c + 1), () => _fxZones[zi].Cells[ci]);
                }
            }
        }

        private void UpdateFxZones()
        {
            DateTime now = DateTime.UtcNow;
            // Runs at most once every 30 ms. A fresh array of three zones is built and swapped in
            // whole.
            if ((now - _fxZonesUtc).TotalMilliseconds < 30) return;
            _fxZonesUtc = now;
            try
            {
                FxZone[] zones = { new FxZone(), new FxZone(), new FxZone() };
                // While output is off, the glow still eases toward zero instead of cutting out.
                if (!Settings.Enabled || !SimuLight.IsTakenOver)
                {
                    EaseFxGlow(zones, null);
                    _fxZones = zones;
                    return;
                }
                RendaTroSettings st = Settings;
                double fov = st?.LightCast2?.Fov ?? st?.Immersion?.Fov ?? 176;
                // The zone boundaries sit at ±fov/6, which is ±29.3° at the 176° default.
                double thr = fov / 6.0;
                Dictionary<string, double> az = _fxAzimuths;

                List<Tuple<double, string>>[] bins = {
                    new List<Tuple<double, string>>(), new List<Tuple<double, string>>(),
                    new List<Tuple<double, string>>() };
                double[][] hues = new double[3][];
                foreach (RendaTro.Interop.RegionInfo r in SimuLight.GetRegions())
                {
                    double x;
                    // A region with no known azimuth is placed by its horizontal centre. For
                    // example, RX 0.1 and RW 0.2 give (0.2 − 0.5) × 176 = −52.8, which puts it in
                    // the left zone, 0.
                    if (!az.TryGetValue(r.TargetId, out x)) x = (r.RX + r.RW / 2.0 - 0.5) * fov;
                    int b = x < -thr ? 0 : (x > thr ? 2 : 1);
                    bins[b].Add(Tuple.Create(x, SimuLight.GetEffectColor(r.EffectIndex)));
                }
                for (int b = 0; b < 3; b++)
                {
                    // Colours are sorted left to right, and six cells sample them evenly. With
                    // four colours, i*4/6 picks indices 0, 0, 1, 2, 2, 3.
                    List<string> colors = bins[b].OrderBy(t => t.Item1).Select(t => t.Item2).ToList();
                    FxZone z = zones[b];
                    z.Count = colors.Count;
                    if (colors.Count == 0) continue;
                    for (int i = 0; i < 6; i++)
                        z.Cells[i] = colors[Math.Min(colors.Count - 1, i * colors.Count / 6)];
                    // Transparent or unparsable colours add nothing but still count in the
                    // divisor, so they darken the average. For example, #FFFF0000 with #00000000
                    // gives a Level of 0.5 and a Color of #FF800000.
                    double sr = 0, sg = 0, sb = 0, lit = 0;
                    foreach (string col in colors)
                    {
                        int a, r, g, bl;
                        if (!TryParseArgb(col, out a, out r, out g, out bl) || a == 0) continue;
                        sr += r; sg += g; sb += bl;
                        lit += Math.Max(r, Math.Max(g, bl)) / 255.0;
                    }
                    lit /= colors.Count;
                    z.Level = Math.Round(Math.Max(0, Math.Min(1, lit)), 3);
                    z.Color = lit <= 0.001 ? FxDark
                        : "#FF" + ToHex(sr / colors.Count) + ToHex(sg / colors.Count) + ToHex(sb / colors.Count);
                    // The hue is scaled so its strongest channel is 255, with brightness as a
                    // fourth value. For example, sums of 200, 100, 0 become 255, 127.5, 0.
                    double mx = Math.Max(sr, Math.Max(sg, sb));
                    if (lit > 0.001 && mx > 0)
                        hues[b] = new double[] { sr / mx * 255, sg / mx * 255, sb / mx * 255, lit };
                }
                EaseFxGlow(zones, hues);
                _fxZones = zones;
            }
            catch (Exception ex)
            {
                Logger.Warn("[BrilaZo] FX zones update failed: " + ex.Message);
            }
        }

        /// <summary>
        /// _fxGlow keeps r, g, b and alpha per zone across calls. The target alpha is FxGlowFloor
        /// plus gain times brightness, capped at 1, or 0 for a dark zone.
        /// </summary>
        private void EaseFxGlow(FxZone[] zones, double[][] hues)
        {
            for (int b = 0; b < 3; b++)
            {
                double[] g = _fxGlow[b];
                double[] hue = hues != null ? hues[b] : null;
                double tgt = hue == null ? 0 : Math.Min(1, FxGlowFloor + FxGlowGain * hue[3]);
                if (hue != null)
                {
                    // When the glow is nearly off, the colour jumps straight to the new hue
                    // instead of fading from an old one. Otherwise it moves a FxGlowEase fraction
                    // of the way.
                    bool snap = g[3] < 0.02;
                    for (int c = 0; c < 3; c++)
                        g[c] = snap ? hue[c] : g[c] + (hue[c] - g[c]) * FxGlowEase;
                }
                g[3] += (tgt - g[3]) * FxGlowEase;
                // Tiny alphas snap to 0, and the zone then keeps the FxZone default Glow.
                if (g[3] < 0.004) g[3] = 0;
                if (g[3] <= 0) continue;
                string rgb = ToHex(g[0]) + ToHex(g[1]) + ToHex(g[2]);
                zones[b].Glow = "#" + ToHex(g[3] * 255) + rgb;
                for (int ri = 0; ri < FxGlowLadder.Length; ri++)
                    zones[b].GlowLadder[ri] = "#" + ToHex(g[3] * FxGlowLadder[ri] * 2.55) + rgb;
            }
        }

        /// <summary>
        /// Rounds and clamps to 0–255. For example, 300 gives "FF", −4 gives "00", and 127.5 gives
        /// "80".
        /// </summary>
        private static string ToHex(double v) => ((int)Math.Max(0, Math.Min(255, Math.Round(v)))).ToString("X2", CultureInfo.InvariantCulture);

        /// <summary>
        /// Only the nine-character "#AARRGGBB" form is accepted. A six-digit "#RRGGBB" returns
        /// false and is skipped when averaging.
        /// </summary>
        private static bool TryParseArgb(string hex, out int a, out int r, out int g, out int b)
        {
            a = r = g = b = 0;
            if (string.IsNullOrEmpty(hex) || hex[0] != '#' || hex.Length != 9) return false;
            return int.TryParse(hex.Substring(1, 2), System.Globalization.NumberStyles.HexNumber,
                       CultureInfo.InvariantCulture, out a)
                && int.TryParse(hex.Substring(3, 2), System.Globalization.NumberStyles.HexNumber,
                       CultureInfo.InvariantCulture, out r)
                && int.TryParse(hex.Substring(5, 2), System.Globalization.NumberStyles.HexNumber,
                       CultureInfo.InvariantCulture, out g)
                && int.TryParse(hex.Substring(7, 2), System.Globalization.NumberStyles.HexNumber,
                       CultureInfo.InvariantCulture, out b);
        }
    }
}
