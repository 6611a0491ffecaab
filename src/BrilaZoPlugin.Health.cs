/*
 * Watches the health of the lighting rig and tracks the shape and monitors of the captured
 * picture. CheckRigHealth runs at most once per two seconds, as gated by _healthCheckUtc. Each
 * pass probes the capture, feeds NoteCaptureFrame, runs the keep-control retake, debounces device
 * outages, hands everything to RigHealthChecker and publishes the filtered issue list. User
 * actions from the health cards go through RunHealthAction, and almost every path resets
 * _healthCheckUtc to DateTime.MinValue so the next pass evaluates at once. Width, height, screens
 * and a revision counter share _captureShapeLock. A detected change only sets
 * _captureShapePending, which ApplyCaptureShapeChange later consumes to drop stale pictures and
 * masks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RendaTro.Dashboards;
using RendaTro.Health;
using RendaTro.Interop;
using RendaTro.Licensing;
using SimHub.Plugins;
using MediaBrushes = System.Windows.Media.Brushes;

namespace RendaTro
{
    public partial class BrilaZoPlugin : IPlugin, IDataPlugin, IWPFSettingsV2, IWPFSettings
    {
        public event EventHandler CaptureRealignChanged;

        // Fired after Windows reports a display change. The extractor-PC tab uses it to rebuild its mapping list.
        public event EventHandler MonitorsChanged;

        /// <summary>
        /// Read-only view of _captureRealign; while it is non-null, CheckRigHealth withholds the
        /// game-row dashboard layout findings from the health inputs.
        /// </summary>
        public CaptureRealignNotice CaptureRealign
        {
            get { return _captureRealign; }
        }

        /// <summary>
        /// Hooks SimuLight.MonitorsChanged at most once. While SimuLight is null the flag stays
        /// unset, so a later health pass can still subscribe. The handler restarts the capture
        /// clocks through NoteCaptureChanged before forwarding the event, and it swallows
        /// exceptions thrown by subscribers.
        /// </summary>
        private void SubscribeMonitorEvents()
        {
            if (_monitorEventsSubscribed || SimuLight == null) return;
            _monitorEventsSubscribed = true;
            SimuLight.MonitorsChanged += delegate
            {
                SimHub.Logging.Current.Info(
                    "[BrilaZo] Windows reported a display change — re-checking the capture");
                NoteCaptureChanged();
                try { MonitorsChanged?.Invoke(this, EventArgs.Empty); } catch { }
            };
        }

        // A thin stroked symbol: the extractor's eye over a beam, with the decorative rays.
        private static ImageSource BuildMenuIcon()
        {
            // Coordinates span roughly x 3 to 21 and y 1 to 19.5. Freezing the DrawingImage makes
            // it immutable, so it can be used from threads other than the one that built it.
            DrawingGroup art = new DrawingGroup();
            using (DrawingContext dc = art.Open())
            {
                // One white pen of thickness 1.6 gives every stroke the same weight; the fill
                // brushes are null, so only outlines are drawn.
                Pen stroke = new Pen(MediaBrushes.White, 1.6);
                // The eye.
                dc.DrawEllipse(null, stroke,
                    new System.Windows.Point(12, 10), 6.0, 6.0);
                // The beam under it.
                dc.DrawLine(stroke, new System.Windows.Point(10, 17), new System.Windows.Point(14, 17));
                dc.DrawLine(stroke, new System.Windows.Point(10.5, 19.5), new System.Windows.Point(13.5, 19.5));
                // Rays.
                dc.DrawLine(stroke, new System.Windows.Point(12, 1), new System.Windows.Point(12, 3));
                dc.DrawLine(stroke, new System.Windows.Point(3, 10), new System.Windows.Point(5, 10));
                dc.DrawLine(stroke, new System.Windows.Point(19, 10), new System.Windows.Point(21, 10));
                // The two diagonal rays mirror each other around x = 12 (5.5 with 18.5, 7 with
                // 17).
                dc.DrawLine(stroke, new System.Windows.Point(5.5, 3.5), new System.Windows.Point(7, 5));
                dc.DrawLine(stroke, new System.Windows.Point(18.5, 3.5), new System.Windows.Point(17, 5));
            }
            DrawingImage img = new DrawingImage(art);
            img.Freeze();
            return img;
        }

        // Rig health monitor. Runs on SimHub's data thread, at most every two seconds; the issue
        // list shown to the user is replaced wholesale under the health lock.

        // Bumped whenever the visible health issues change.
        public int HealthRevision { get; private set; }

        /// <summary>
        /// The stored time becomes SecondsSinceCaptureChange in CheckRigHealth. Resetting
        /// _healthCheckUtc makes the next pass run without waiting out the two-second throttle.
        /// </summary>
        public void NoteCaptureChanged()
        {
            _captureChangedUtc = DateTime.UtcNow;
            // A capture change restarts the no-picture clock too.
            _noPictureSinceUtc = null;
            _healthCheckUtc = DateTime.MinValue;
        }

        /// <summary>
        /// DateTime.MinValue makes the elapsed time in CheckRigHealth far above 2000 ms, so the
        /// next call evaluates at once; nothing is checked here directly.
        /// </summary>
        public void RecheckHealth()
        {
            _healthCheckUtc = DateTime.MinValue;
        }

        // Accept the given capture monitors as the reference setup.
        public void RecordCaptureSetup(IReadOnlyList<MonitorInfo> screens)
        {
            // The reference is recorded with a 0 by 0 frame, unlike the automatic record in
            // CheckRigHealth, which passes the probe's measured size. A null list is logged as 0
            // screens.
            Settings.CaptureSetup = RigHealthChecker.Record(screens, 0, 0);
            SaveSettings();
            SimHub.Logging.Current.Info(
                "[BrilaZo] Capture setup recorded: " + MonitorLayout.Describe(screens) +
                " (" + (screens?.Count ?? 0) + " screen(s))");
            _healthCheckUtc = DateTime.MinValue;
        }

        public void HideIssue(string signature)
        {
            // Null or empty signatures are ignored. A hidden issue is still produced by
            // RigHealthChecker on every pass and is only filtered out when the visible list is
            // built.
            if (string.IsNullOrEmpty(signature)) return;
            lock (_healthLock) { _hiddenIssueSignatures.Add(signature); }
            _healthCheckUtc = DateTime.MinValue;
        }

        public bool RunHealthAction(string id)
        {
            // Returns true for every known id, even when the action found nothing to do, and false
            // for an unknown id.
            switch (id)
            {
                case "enable-capture":
                    // The capture-health card's fix: the "screen capture is off" issue
                    // exists because the capture is not switched on, so the action switches it on.
                    SimuLight.SetScreenCaptureEnabled(true);
                    NoteCaptureChanged();
                    return true;
                case "main-row":
                    // Only a non-empty main row is applied. The reference setup is recorded only
                    // when SetCaptureMonitors reports success, so a refused switch leaves the
                    // stored fingerprint untouched.
                    List<MonitorInfo> row =
                        MonitorLayout.MainRow(SimuLight.GetMonitors().ToList());
                    if (row.Count > 0 &&
                        SimuLight.SetCaptureMonitors(row.Select(m => m.Key).ToList()))
                    {
                        RecordCaptureSetup(row);
                        NoteCaptureChanged();
                    }
                    return true;
                case "restore-screens":
                    // Applies the monitors that RestoreTargets derives from the stored
                    // fingerprint. The fingerprint is not re-recorded here; only the
                    // capture-change clock restarts.
                    List<MonitorInfo> restored =
                        RigHealthChecker.RestoreTargets(Settings.CaptureSetup, SimuLight.GetMonitors());
                    if (restored.Count > 0 &&
                        SimuLight.SetCaptureMonitors(restored.Select(m => m.Key).ToList()))
                        NoteCaptureChanged();
                    return true;
                case "accept-screens":
                    // Takes whatever the capture resolves to now as the new reference. A null
                    // selection, or one with no resolved monitors, leaves the fingerprint as it
                    // was, yet the action still returns true.
                    CaptureSelection c = SimuLight.GetCaptureSelection();
                    if (c != null && c.Resolved.Count > 0)
                        RecordCaptureSetup(c.Resolved);
                    return true;
                case "retake":
                    // The user-triggered retake: takes the output back and re-applies the layout.
                    SimuLight.RefreshLamps();
                    SimuLight.SetTakeover(true);
                    UpdateImmersionLayout(true);
                    UpdateUniformGroups();
                    UpdateInteriorGroups();
                    _healthCheckUtc = DateTime.MinValue;
                    return true;
                case "on-top":
                    // "Show in front": lift the output above the other plugins' layers.
                    SimuLight.BringOutputToTop();
                    _healthCheckUtc = DateTime.MinValue;
                    return true;
                case "keep-control":
                    // The setting is saved before control is taken, so later passes of
                    // KeepControlTick repeat the retake whenever a probe fails.
                    Settings.KeepOutputControl = true;
                    SaveSettings();
                    SimHub.Logging.Current.Info("[BrilaZo] Keep control: ON (the lights are taken back whenever something else takes them)");
                    TakeControl("keep control");
                    return true;
                case "take-control":
                    TakeControl("user");
                    return true;
                case "clear-leftovers":
                    SimuLight.SwitchOffLeftoverOutputs();
                    _healthCheckUtc = DateTime.MinValue;
                    return true;
                case "stop-keeping":
                    Settings.KeepOutputControl = false;
                    SaveSettings();
                    // Clearing the retake history resets the RecentRetakes count given to the
                    // evaluator, so an earlier burst is not counted again after keep control is
                    // turned back on.
                    lock (_healthLock) { _retakesUtc.Clear(); }
                    SimHub.Logging.Current.Info("[BrilaZo] Keep control: OFF");
                    _healthCheckUtc = DateTime.MinValue;
                    return true;
            }
            return false;
        }

        // Put the output in front: re-take the output route, re-apply the layout and groups,
        // pause other plugins' output layers and bring ours on top. Switches the plugin on first
        // when it is off, unless the licence refuses it. Also used by the keep-control check.
        public bool TakeControl(string why)
        {
            // The licence is checked at the action, not only at startup.
            if (!Settings.Enabled || _licenceReleased)
            {
                // When the plugin is off or the licence was released, CanEnable decides. A refusal
                // logs the licence state, raises LicenceBlocked and returns false without touching
                // the output; otherwise the plugin is enabled first.
                if (!CanEnable)
                {
                    SimHub.Logging.Current.Info(
                        "[BrilaZo] Take control: refused by the licence (" +
                        (_licence?.Snapshot?.State).ToString() + ")");
                    LicenceBlocked?.Invoke(this, EventArgs.Empty);
                    return false;
                }
                SetEnabled(true);
            }

            SimuLight.RefreshLamps();
            SimuLight.SetTakeover(true);
            UpdateImmersionLayout(true);
            UpdateUniformGroups();
            UpdateInteriorGroups();

            // _liveActive is left untouched while a test pattern is active.
            if (!_testPatternActive) _liveActive = true;
            // The number of paused layers is used only in the log line.
            int suspended = SimuLight.SuspendOtherOutputs();
            SimuLight.BringOutputToTop();
            SimHub.Logging.Current.Info(
                $"[BrilaZo] Take control ({why}): takeover re-applied, {suspended} other plugin layer(s) paused, output on top");
            _healthCheckUtc = DateTime.MinValue;
            return true;
        }

        // Keep control fires only on a failed check of something that should hold, and only
        // outside the grace window.
        private void KeepControlTick(DateTime now)
        {
            if (!Settings.KeepOutputControl || !Settings.Enabled || _licenceReleased ||
                !SimuLight.IsAvailable || now < _keepControlGraceUntilUtc) return;

            // The probes are checked in order, and the first failure names the reason: a lost
            // takeover or a routing finding, then another plugin's layer, then a covering layer.
            // The later probes run only when the earlier ones pass.
            string reason = null;
            if (!SimuLight.IsTakenOver || SimuLight.ProbeOutputRouting() != null)
                reason = "our output was taken or re-routed";
            else if (SimuLight.ProbeOtherOutputs().Layers.Count > 0)
                reason = "another plugin's layer came back";
            else if (SimuLight.ProbeCoveringLayers().Count > 0)
                reason = "another layer was drawn on top";
            if (reason == null) return;

            // Each retake is timestamped for RecentRetakes. The queue is shared with stop-keeping
            // and RecentRetakes, so it is touched only under _healthLock. TakeControl also resets
            // _healthCheckUtc, so the next pass runs at once.
            lock (_healthLock) { _retakesUtc.Enqueue(now); }
            TakeControl("keep control: " + reason);
        }

        private int RecentRetakes(DateTime now)
        {
            lock (_healthLock)
            {
                // Drops timestamps older than 60 seconds from the front, which works because they
                // are enqueued in time order. For example, retakes at now−90 s, now−30 s and now−5
                // s leave a count of 2.
                while (_retakesUtc.Count > 0 && (now - _retakesUtc.Peek()).TotalSeconds > 60)
                    _retakesUtc.Dequeue();
                return _retakesUtc.Count;
            }
        }

        // A device that has not answered for less than the grace period is reported as connected.
        // Bookkeeping is per device, so one device re-opening does not reset another's clock. Once a
        // device is reported connected again its entry is cleared, so the next outage starts the
        // clock afresh — otherwise a second, unrelated drop would be believed immediately.
        private IReadOnlyList<DeviceLiveness> DebounceOffline(
            IReadOnlyList<DeviceLiveness> roster, DateTime now)
        {
            // Returns a new list and never changes the roster's objects; a null roster passes
            // through as null.
            if (roster == null) return null;
            List<DeviceLiveness> output = new List<DeviceLiveness>(roster.Count);
            foreach (DeviceLiveness d in roster)
            {
                // Devices are keyed by id, then by name, then by the empty string, so two devices
                // that have neither share one clock.
                string key = d.DeviceId ?? d.Name ?? string.Empty;
                // Only an explicit false counts as offline and starts a clock; any other value
                // clears the device's entry.
                bool offline = d.Connected == false;

                if (!offline) _deviceOfflineSinceUtc.Remove(key);
                else if (!_deviceOfflineSinceUtc.ContainsKey(key))
                    _deviceOfflineSinceUtc[key] = now;

                // If DeviceOfflineGraceSeconds were 5, a device first seen offline at t = 0 s is
                // reported connected at t = 2 s and 4 s, and offline from t = 6 s on.
                bool held = offline &&
                    (now - _deviceOfflineSinceUtc[key]).TotalSeconds < DeviceOfflineGraceSeconds;

                output.Add(new DeviceLiveness
                {
                    DeviceId  = d.DeviceId,
                    Name      = d.Name,
                    Connected = held ? true : d.Connected,
                });
            }
            return output;
        }

        private void CheckRigHealth()
        {
            DateTime now = DateTime.UtcNow;
            // Passes less than 2000 ms apart return at once. The timestamp is stored before the
            // work, so a failing pass still waits out the interval.
            if ((now - _healthCheckUtc).TotalMilliseconds < 2000) return;
            _healthCheckUtc = now;
            try
            {
                // One subscription, however many times Init has run.
                SubscribeMonitorEvents();

                // While off, only whether anything else is drawing on the outputs
                // and the dashboard problems are read.
                RigHealthResult result;
                CaptureProbe probe = null;
                // The off branch never calls KeepControlTick or probes the capture, so probe stays
                // null and the fingerprint block below cannot record anything.
                if (!Settings.Enabled || _licenceReleased)
                {
                    result = RigHealthChecker.EvaluateWhileOff(
                        SimuLight.IsAvailable ? SimuLight.ProbeOtherOutputs() : null, CanEnable);
                    // Dashboard problems refresh too — while Off,
                    // since they are properties of the PCs:
                    List<RigIssue> dashIssues = DashboardIssues(now);
                    // The dashboard issues are appended to the list EvaluateWhileOff returned; a
                    // null from DashboardIssues adds nothing.
                    if (dashIssues != null) result.Issues.AddRange(dashIssues);
                }
                else
                {
                    // Keep control runs before the capture probe, so the probes below see the
                    // output as it stands after any retake.
                    KeepControlTick(now);
                    probe = SimuLight.IsAvailable ? SimuLight.ProbeCapture() : null;

                    if (probe != null)
                    {
                        CaptureSelection live = probe.Selection;
                        // The screens signature is passed only when no selected monitor is missing
                        // (Missing at or below zero). Otherwise NoteCaptureFrame gets null and
                        // keeps the screens it already knows.
                        string frameScreens =
                            live != null && live.Missing <= 0 ? ScreensSignature(live.Resolved) : null;
                        NoteCaptureFrame(probe.FrameWidth, probe.FrameHeight, frameScreens);
                        NoteCaptureLayout(probe, now);
                    }

                    // A signal with no picture only counts once it has lasted: the first refused
                    // reply after a capture change must not reach the toast or the status report.
                    if (probe != null && probe.OutputOn && probe.ScreenCaptureOn
                        && probe.FrameWidth == 0)
                        _noPictureSinceUtc = _noPictureSinceUtc ?? now;
                    else _noPictureSinceUtc = null;

                    // Every probe is null while SimuLight is unavailable. Device liveness goes
                    // through DebounceOffline, and SecondsWithoutPicture stays 0 unless a
                    // no-picture spell is running.
                    result = RigHealthChecker.Evaluate(new RigHealthInputs
                    {
                        AdapterAvailable = SimuLight.IsAvailable,
                        AdapterStatus = SimuLight.StatusMessage,
                        Capture = probe,
                        Monitors = SimuLight.IsAvailable ? SimuLight.GetMonitors() : null,
                        Fingerprint = Settings.CaptureSetup,
                        Layout = Settings.FovCalc?.Layout,
                        Devices = SimuLight.IsAvailable
                            ? DebounceOffline(SimuLight.ProbeDeviceLiveness(), now)
                            : null,
                        AutoRefit = Settings.AutoLightRefit,
                        Routing = SimuLight.IsAvailable ? SimuLight.ProbeOutputRouting() : null,
                        Covering = SimuLight.IsAvailable ? SimuLight.ProbeCoveringLayers() : null,
                        OtherOutputs = SimuLight.IsAvailable ? SimuLight.ProbeOtherOutputs() : null,
                        KeepControl = Settings.KeepOutputControl,
                        RecentRetakes = RecentRetakes(now),
                        SecondsSinceCaptureChange = (now - _captureChangedUtc).TotalSeconds,
                        SecondsWithoutPicture = _noPictureSinceUtc.HasValue
                            ? (now - _noPictureSinceUtc.Value).TotalSeconds : 0,
                        // The game-row dashboard layout findings, unless the layout follows by itself
                        // or a realign is already on offer.
                        ScreenLayout = (!_layoutWillFollow && _captureRealign == null)
                            ? _dashService?.LayoutFindings
                                .Where(f => f.GameRow && f.Severity != DashSeverity.Ok)
                                .Select(f => f.Text).ToList()
                            : null,
                        LayoutWillFollow = _layoutWillFollow,
                        LayoutKeptFor = Settings.CaptureLayoutKeptFor,
                        Dashboards = DashboardIssues(now)
                    });
                }
                // A fingerprint can be recorded only in the on branch, because probe is null while
                // off. Unlike RecordCaptureSetup, this record includes the measured frame size.
                if (result.RecordFingerprint)
                {
                    if (probe?.Selection != null)
                    {
                        Settings.CaptureSetup = RigHealthChecker.Record(
                            probe.Selection.Resolved, probe.FrameWidth, probe.FrameHeight);
                        SaveSettings();
                        SimHub.Logging.Current.Info(
                            "[BrilaZo] Capture setup recorded: " +
                            MonitorLayout.Describe(probe.Selection.Resolved) + " " +
                            $"frame={probe.FrameWidth}x{probe.FrameHeight}");
                    }
                }

                List<RigIssue> visible;
                // Filtered under _healthLock because HideIssue adds to the same set.
                lock (_healthLock)
                {
                    // Hidden issues are only kept out of the user-facing list.
                    visible = result.Issues.Where(x => !_hiddenIssueSignatures.Contains(x.Signature)).ToList();
                }

                // Log only on change, so a stable machine adds one line.
                string sig = string.Join("||", visible.Select(x => x.Signature));
                // The key is the signatures in issue order, so a reordered list also counts as a
                // change. HealthIssues and HealthRevision change only with the key, giving one
                // revision bump per distinct list.
                if (!string.Equals(sig, _healthLogSig, StringComparison.Ordinal))
                {
                    _healthLogSig = sig;
                    HealthIssues = visible;
                    HealthRevision++;
                    SimHub.Logging.Current.Info(
                        visible.Count == 0
                            ? "[BrilaZo] Rig health: all clear" +
                              (probe != null
                                  ? $" (capture frame={probe.FrameWidth}x{probe.FrameHeight}, mode={probe.Selection?.Mode}, screens={probe.Selection?.Resolved.Count})"
                                  : string.Empty)
                            : $"[BrilaZo] Rig health: {visible.Count} issue(s): " +
                              string.Join("; ", visible.Select(x => $"{x.Id} [{x.Severity}] {x.Title}")) +
                              (probe != null ? $" (capture frame={probe.FrameWidth}x{probe.FrameHeight}, mode={probe.Selection?.Mode})" : string.Empty));
                }
            }
            catch (Exception e)
            {
                // Only the message is logged. Because the timestamp was already stored, the next
                // attempt comes two seconds later.
                SimHub.Logging.Current.Warn("[BrilaZo] Rig health check failed: " + e.Message);
            }
        }

        public double CaptureAspect
        {
            // Gives 0 until a frame has been measured; a 5760 by 1080 capture gives about 5.33.
            get { lock (_captureShapeLock) { return _captureFrameH > 0 ? (double)_captureFrameW / _captureFrameH : 0; } }
        }

        // Canonical signature of which monitors the capture covers; null until measured.
        public string CaptureScreens
        {
            get { lock (_captureShapeLock) { return _captureScreens; } }
        }

        public static string ScreensSignature(IEnumerable<MonitorInfo> screens)
        {
            // Sorting by X and then Y makes the same set of monitors give the same string whatever
            // order they arrive in. Each monitor becomes its DashScreenId.Of id, joined with ';'.
            // Null input, or only null entries, returns null.
            List<string> sorted = screens?.Where(m => m != null)
                .OrderBy(m => m.X).ThenBy(m => m.Y).Select(DashScreenId.Of).ToList();
            return sorted != null && sorted.Count > 0 ? string.Join(";", sorted) : null;
        }

        /// <summary>
        /// A null on either side counts as a match. Masks and pictures without recorded screens, or
        /// a capture whose screens are not known yet, are never stale by screens.
        /// </summary>
        public static bool SameCaptureScreens(string a, string b) =>
            a == null || b == null || string.Equals(a, b, StringComparison.Ordinal);

        // Screen-bound only: the stored picture relative to the capture this machine has now.
        public bool IsSavedShotStale(VehicleProfile p) =>
            p?.AfxShotJpeg != null && !SameCaptureScreens(p.AfxShotScreens, CaptureScreens);

        public int CaptureShapeRevision
        {
            // Bumped in NoteCaptureFrame when the frame size or the screens change, but not when
            // screens are learned for the first time.
            get { lock (_captureShapeLock) { return _captureShapeRevision; } }
        }

        public static bool SameCaptureShape(double a, double b)
        {
            // Compares the two aspects as a ratio. If the tolerance were 0.02, then 1.78 against
            // 1.77 gives 1.0056, within 0.02 of 1, so they match. Zero or negative on either side
            // never matches.
            return a > 0 && b > 0 && Math.Abs((a / b) - 1.0) <= CaptureAspectTolerance;
        }

        public bool IsCockpitMaskStale(VehicleProfile p)
        {
            // A profile without a mask is never stale. Shape counts only when both aspects are
            // known, so a mask saved without an aspect is judged on screens alone.
            if (p == null || p.CockpitWeights == null) return false;
            double currentAspect = CaptureAspect;
            return (p.CockpitAspect > 0 && currentAspect > 0 && !SameCaptureShape(p.CockpitAspect, currentAspect)) ||
                   !SameCaptureScreens(p.CockpitScreens, CaptureScreens);
        }

        // A mask is "current" only if it exists AND is not shape/screen stale.
        public bool HasCurrentCockpitMask(string game, string car)
        {
            VehicleProfile p = FindGlassProfile(game, car);
            return p?.CockpitWeights != null && !IsCockpitMaskStale(p);
        }

        // Record/compare the capture picture's shape and monitors from a health probe. A change
        // of shape or screens, or the first shape measurement, re-arms the Auto FX extract and the
        // live car's cockpit mask. Screens seen for the first time are stamped onto profiles that
        // have none yet.
        private void NoteCaptureFrame(int w, int h, string screens)
        {
            // A zero or negative size, meaning no picture, is ignored, so an outage neither clears
            // the known shape nor counts as a change.
            if (w <= 0 || h <= 0) return;
            double oldAspect;
            string oldScreens;
            bool layoutChanged, screensChanged,
                screensNew;
            lock (_captureShapeLock)
            {
                // Decided and stored under one lock, so CaptureAspect and CaptureScreens read a
                // matching width, height and screens.
                layoutChanged = w != _captureFrameW || h != _captureFrameH;
                oldScreens = _captureScreens;
                // A null screens argument never counts as new or changed. The first signature
                // updates _captureScreens and triggers stamping, but does not bump the revision.
                screensNew = screens != null && oldScreens == null;
                screensChanged = screens != null && oldScreens != null && !string.Equals(screens, oldScreens, StringComparison.Ordinal);
                if (!layoutChanged && !screensChanged && !screensNew) return;
                // The old aspect is read before the fields are overwritten; it is 0 on the first
                // measurement, which the restart branch below relies on.
                oldAspect = _captureFrameH > 0 ? (double)_captureFrameW / _captureFrameH : 0;
                _captureFrameW = w;
                _captureFrameH = h;
                if (screens != null) _captureScreens = screens;
                if (layoutChanged || screensChanged) _captureShapeRevision++;
            }
            // Stamping runs after the lock is released; it may decode stored JPEGs and save
            // settings.
            if (screensNew) StampUnknownScreens(screens, (double)w / h);
            double newAspect = (double)w / h;
            // A screen change re-arms unless the frame size also changed to a different shape,
            // which the shape checks below handle.
            if (screensChanged && (!layoutChanged || SameCaptureShape(oldAspect, newAspect)))
            {
                SimHub.Logging.Current.Info(
                    $"[BrilaZo] Capture screens changed ({w}x{h}): {oldScreens} -> {screens} - " +
                    "retaking the Auto FX picture and re-learning the live car's cockpit mask");
                _captureShapePending = true;
                return;
            }
            // Reached with an unchanged size only when the screens were merely learned for the
            // first time, which re-arms nothing.
            if (!layoutChanged) return;

            if (oldAspect <= 0)
            {
                // First measurement after a restart: a mask learned on another screen setup
                // must not outlive this session.
                SimHub.Logging.Current.Info(
                    $"[BrilaZo] Capture shape: {w}x{h} (aspect {newAspect:0.00})");
                _captureShapePending = true;
                return;
            }
            // Same-shape resizes such as 1920 by 1080 to 2560 by 1440 bump the revision but re-arm
            // nothing.
            if (!SameCaptureShape(oldAspect, newAspect))
            {
                SimHub.Logging.Current.Info(
                    $"[BrilaZo] Capture shape changed: aspect {oldAspect:0.00} -> {newAspect:0.00} ({w}x{h}) — " +
                    "retaking the Auto FX picture and re-learning the live car's cockpit mask");
                _captureShapePending = true;
            }
        }

        // Act on a pending capture-shape change. Drops an Auto FX picture of another shape or other
        // screens, drops the live car's cockpit mask when it was learned on another setup, and in
        // Auto FX mode restarts a running learn or re-arms one for a stale mask.
        private void ApplyCaptureShapeChange(string game, string car, string key)
        {
            if (!_captureShapePending) return;
            // The flag is cleared first, so each change is handled at most once, even when a later
            // step returns early.
            _captureShapePending = false;

            double newAspect = CaptureAspect;
            // Screens too: a picture of another monitor set no longer matches.
            string newScreens = CaptureScreens;
            lock (_afxShotLock)
            {
                // The held picture is dropped when its aspect or its screens differ from the
                // capture now; a null _afxShotScreens matches any screens.
                if (_afxShotBgra != null && _afxShotH > 0 &&
                    (!SameCaptureShape((double)_afxShotW / _afxShotH, newAspect) ||
                     !SameCaptureScreens(_afxShotScreens, newScreens)))
                {
                    _afxShotBgra = null;       // don't extend a mask off a stale-shape picture
                    _afxShotKey = null;
                    _afxShotSeq++;             // supersede any injected picture of the old shape
                }
            }
            // The arm counter is reset on every handled change, whether or not the picture was
            // dropped.
            _afxShotArmTicks = 0;

            // Without a car or SimuLight, only the held picture is handled.
            if (string.IsNullOrEmpty(car) || SimuLight == null) return;
            VehicleProfile profile = FindGlassProfile(game, car);
            bool staleMask = IsCockpitMaskStale(profile);

            // Drop a mask learned at another shape or on other screens.
            if (staleMask)
            {
                SimuLight.SetCockpitWeights(null);
                SimHub.Logging.Current.Info(
                    $"[BrilaZo] Auto FX: '{car}' mask was learned on another screen setup — default band until it re-learns");
                _autoCockpitKey = null;
            }

            // The output mode is compared case-insensitively. In any other mode, a stale mask is
            // cleared but no learn is restarted or armed.
            if (!string.Equals(_outputMode, "AutoFX", StringComparison.OrdinalIgnoreCase)) return;

            // A learn started against the old picture is restarted on the new one.
            if (_autoCockpitLearnKey != null)
            {
                _autoCockpitLearnKey = null;
                _autoCockpitArmed = true;
                // Refreshing is set only when the car still holds a mask that is current for the
                // new setup.
                _autoCockpitRefreshing = !staleMask && HasCurrentCockpitMask(game, car);
                SimHub.Logging.Current.Info(
                    $"[BrilaZo] Auto FX: learn for '{car}' restarted on the new screen setup");
                return;
            }

            // A stale mask is re-learned on the new shape.
            if (staleMask) { _autoCockpitKey = key; _autoCockpitArmed = true; _autoCockpitRefreshing = false; }
        }

        // Record the capture monitors on masks and pictures saved without them, once per session,
        // when their shape matches the current capture.
        private void StampUnknownScreens(string screens, double aspect)
        {
            // Runs at most once per session. The flag is set before the work, so a failed pass is
            // not retried.
            if (_captureScreensStamped || screens == null) return;
            _captureScreensStamped = true;
            try
            {
                // Iterates a copy of the list made by ToList; only the profiles' fields are
                // edited.
                List<VehicleProfile> profiles = Settings?.VehicleProfiles?.ToList();
                if (profiles == null) return;
                int masks = 0, shots = 0;
                foreach (VehicleProfile p in profiles)
                {
                    if (p == null) continue;
                    // A mask whose CockpitAspect is 0 never matches the shape, so it stays without
                    // screens.
                    if (p.CockpitWeights != null && p.CockpitScreens == null && SameCaptureShape(p.CockpitAspect, aspect))
                    {
                        p.CockpitScreens = screens;
                        masks++;
                    }
                    // AfxShotJpeg carries no dimensions of its own — measure the picture before comparing.
                    if (p.AfxShotJpeg != null && p.AfxShotScreens == null &&
                        SameCaptureShape(JpegAspect(p.AfxShotJpeg), aspect))
                    {
                        p.AfxShotScreens = screens;
                        shots++;
                    }
                }
                // Settings are saved only when something was stamped.
                if (masks + shots > 0)
                {
                    SaveSettings();
                    SimHub.Logging.Current.Info(
                        $"[BrilaZo] Capture screens: {screens}; {masks} cockpit mask(s) and {shots} picture(s) stamped with them");
                }
            }
            catch (Exception e) { SimHub.Logging.Current.Warn("[BrilaZo] Stamping capture screens failed: " + e.Message); }
        }

        private static double JpegAspect(byte[] jpeg)
        {
            if (jpeg == null) return 0;
            try
            {
                using (MemoryStream ms = new MemoryStream(jpeg))
                {
                    // DelayCreation defers decoding and nothing is cached. An undecodable, empty
                    // or zero-height picture gives 0, which SameCaptureShape never matches.
                    BitmapFrame f = BitmapFrame.Create(ms, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    return f.PixelHeight > 0 ? (double)f.PixelWidth / f.PixelHeight : 0;
                }
            }
            catch { return 0; }
        }

        public bool WouldRealignTo(ScreenShape shape)
        {
            // Only one- and three-screen shapes are candidates, and only with auto realign on and
            // the first run done.
            if (shape != ScreenShape.One && shape != ScreenShape.Three) return false;
            if (!Settings.AutoRealignOnCaptureChange || !Settings.FirstRunAutoDone) return false;
            ScreenShape layoutShape = RigHealthChecker.LayoutShape(Settings.FovCalc?.Layout);
            // A shape equal to the dashboard layout's own needs no realign.
            if (shape == layoutShape) return false;
            // The capture shape is compared with the stored CaptureLayoutShape, or with the layout
            // shape when ParseShape returns null. For example, layout One, kept Three, capture
            // Three gives false, while layout One, nothing kept, capture Three gives true.
            return shape != (ParseShape(Settings.CaptureLayoutShape) ?? layoutShape);
        }
    }
}
