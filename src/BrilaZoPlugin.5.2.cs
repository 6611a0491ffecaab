using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using Newtonsoft.Json;
using SimHub.Logging;
using SimHub.Plugins;
using RendaTro.Interop;
using RendaTro.UI;

namespace RendaTro
{
    public partial class BrilaZoPlugin : IPlugin, IDataPlugin, IWPFSettingsV2, IWPFSettings
    {
        // Bar fit: scale each bar's angles so its outermost region fits inside half the FOV.
        // Only the log text is compared; it is cleared when the setting is off so flipping it
        // off/on logs the line again.
        private void ApplyBarFit(List<RegionInfo> ordered, Dictionary<string, double> dict)
        {
            var s = Settings;
            if (s == null || !(s.AutoFx?.FitBarsToScreen ?? false))
            {
                _lastBarFitLog = null;
                return;
            }

            double halfFov = (Settings?.LightCast2?.Fov ?? Settings?.Immersion?.Fov ?? 176.0) / 2.0;
            if (halfFov <= 1.0) return;

            var notes = new List<string>();
            foreach (var bar in ordered.GroupBy(r => r.BarIndex))
            {
                double outermost = 0.0;
                foreach (var region in bar)
                {
                    if (dict.TryGetValue(region.TargetId, out var angle))
                        outermost = Math.Max(outermost, Math.Abs(angle));
                }
                if (outermost <= halfFov) continue;

                double scale = halfFov / outermost;
                foreach (var region in bar)
                {
                    if (dict.TryGetValue(region.TargetId, out var angle))
                        dict[region.TargetId] = angle * scale;
                }
                notes.Add($"B{bar.Key} ×{scale:F2} (outermost {outermost:F0}°→{halfFov:F0}°)");
            }

            string line = notes.Count == 0 ? "no bar overflows the FOV" : string.Join(", ", notes);
            if (line != _lastBarFitLog)
            {
                _lastBarFitLog = line;
                Current.Info("[BrilaZo] Bar fit ON: " + line);
            }
        }

        private static IEnumerable<RegionInfo> ToRegionInfos(IEnumerable<RegionMapping> mappings)
        {
            if (mappings == null) return Enumerable.Empty<RegionInfo>();
            return mappings.Select(m => new RegionInfo { TargetId = m.TargetId, RX = m.RX, RY = m.RY, RW = m.RW, RH = m.RH });
        }

        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            // Proximity input: 0 with an opponent within 1 s, ramping up to 1 at a gap of 3 s
            // or more (or with nobody near).
            double proximity = 0.0;
            int flagStates = 0;
            bool pitLimiterOn = false;
            var gs = data.NewData;

            // "Sim rendering right now": game running, not paused, with live data.
            bool gameLive = data.GameRunning && !data.GamePaused && gs != null;
            _gameLive = gameLive;

            // Day/night preset follows the running game.
            UpdateDayNightPreset(pluginManager,
                data.GameName ?? pluginManager?.GameName,
                gameLive ? gs.SpeedKmh : 0,
                gameLive,
                data.GameRunning);

            if (data.GameRunning && gs != null)
            {
                // Spotter cars on either side take priority.
                if (gs.SpotterCarLeft > 0 || gs.SpotterCarRight > 0)
                {
                    proximity = 0.0;
                }
                else
                {
                    proximity = Clamp01((NearestOpponentGapSeconds(gs.Opponents) - 1.0) / 2.0);
                }

                // Flag bits for the LED effects and the pit limiter, only while the sim is live:
                // Yellow=1, Blue=2, Green=4, White=8, Orange=16, Black=32, Checkered=64.
                if (gameLive)
                {
                    if (gs.Flag_Yellow > 0) flagStates |= 1;
                    if (gs.Flag_Blue > 0) flagStates |= 2;
                    if (gs.Flag_Green > 0) flagStates |= 4;
                    if (gs.Flag_White > 0) flagStates |= 8;
                    if (gs.Flag_Orange > 0) flagStates |= 16;
                    if (gs.Flag_Black > 0) flagStates |= 32;
                    if (gs.Flag_Checkered > 0) flagStates |= 64;

                    pitLimiterOn = gs.PitLimiterOn > 0;
                }
            }

            SimuLight?.SetProximity(proximity);
            SimuLight?.SetFlagStates(flagStates);
            SimuLight?.SetPitLimiterState(pitLimiterOn);

            // Moving = live and above 5 km/h.
            SimuLight?.SetMovingState(gameLive && gs.SpeedKmh > 5.0);

            bool gameFg = GameWindowInForeground(data.GameName ?? pluginManager?.GameName);
            bool moving = gameLive && gs.SpeedKmh > 5.0;

            // TEACH gate: only a moving car with the game in front may be taught; otherwise the
            // ready banner names the foreground process.
            SimuLight?.SetInteriorTeachAllowed(moving && gameFg);
            _teachHoldProcName = (moving && !gameFg) ? _fgProcName : null;

            // Profiles are keyed by Game + CarModel, so switching cars loads that car's masks.
            string curGame = data.GameName ?? pluginManager?.GameName;
            string curCar = gs?.CarModel;
            string glassKey = (curGame ?? "?") + "::" + (curCar ?? "?");
            if (glassKey != _lastGlassKey)
            {
                // Flush the car we're leaving before the current game/car names switch.
                SaveInteriorColorLearned(CurrentGame, CurrentCar);

                _lastGlassKey = glassKey;
                CurrentGame = curGame;
                CurrentCar = curCar;
                if (!string.IsNullOrEmpty(curCar))
                {
                    Settings.LastDrivenGame = curGame;
                    Settings.LastDrivenCar = curCar;
                }
                // The new car's status comes from its own background learn.
                AutoGlassStatus = null;
                ApplyInteriorColorProfile(curGame, curCar);
                ApplyGlassProfile(curGame, curCar);
                ApplyInteriorProfile(curGame, curCar);
                ApplyCockpitProfile(curGame, curCar);
                ApplyVehicleLightCast(curGame, curCar);
                ApplyVehicleLightCast2(curGame, curCar);
            }

            // Auto FX snapshot re-arm: every fresh race entry (running false→true) takes the image again.
            if (data.GameRunning && !_afxWasRunning)
            {
                lock (_afxShotLock) { _afxShotKey = null; }
                _afxShotArmTicks = 0;
            }
            _afxWasRunning = data.GameRunning;

            // Auto FX snapshot: once this car has been driven with the game in front for the settle
            // window, copy the preview frame once per Game::Car and persist it.
            if (moving && gameFg && curCar != null)
            {
                bool needShot;
                lock (_afxShotLock) { needShot = !string.Equals(_afxShotKey, glassKey, StringComparison.OrdinalIgnoreCase); }
                if (!needShot)
                {
                    _afxShotArmTicks = 0;
                }
                else if (++_afxShotArmTicks >= AfxShotSettleTicks)
                {
                    _afxShotArmTicks = 0;
                    if (SimuLight != null && SimuLight.TryCopyPreviewFrame(1280, out var shot, out var shotW, out var shotH))
                    {
                        lock (_afxShotLock)
                        {
                            _afxShotBgra = shot;
                            _afxShotW = shotW;
                            _afxShotH = shotH;
                            _afxShotKey = glassKey;
                            _afxShotGame = curGame;
                            _afxShotCar = curCar;
                            _afxShotSeq++;
                        }
                        Current.Info($"[BrilaZo] Auto FX snapshot auto-captured ({shotW}x{shotH}) for {curGame} / {curCar}.");
                        PersistAutoFxShot(shot, shotW, shotH, curGame, curCar);
                    }
                }
            }
            else
            {
                _afxShotArmTicks = 0;
            }

            // Interior-color promote: every settle window, switch a Default-black car to the learned
            // colour once the light-map has matured.
            if (++_interiorPromoteTick >= AfxShotSettleTicks)
            {
                _interiorPromoteTick = 0;
                if (!string.IsNullOrEmpty(curCar) && SimuLight != null && SimuLight.InteriorLearnMature)
                {
                    var gp = FindGlassProfile(curGame, curCar);
                    string src = gp?.InteriorSource ?? DefaultProfileName;
                    if (gp?.InteriorAutoPromoted != true
                        && string.Equals(src, DefaultProfileName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (gp == null)
                        {
                            if (Settings.VehicleProfiles == null) Settings.VehicleProfiles = new List<VehicleProfile>();
                            Settings.VehicleProfiles.Add(gp = new VehicleProfile { Game = curGame, Car = curCar });
                        }
                        gp.InteriorSource = "Learned";
                        gp.InteriorAutoPromoted = true;
                        SimuLight.SetInteriorSource("Learned");
                        SaveCommonSettings("GeneralSettings", Settings);
                        Current.Info($"[BrilaZo] Interior colour matured for '{curCar}' — switched Default (black) -> Learned");
                    }
                }
            }

            // Opt-in auto interior learn (LightCast2): arms once per new game::car when no mask is saved,
            // then runs a short background learn while driving, saves, and stops for this car.
            if (SimuLight != null && Settings != null && Settings.AutoLearnInterior
                && string.Equals(_outputMode, "LightCast2", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(curCar))
            {
                if (glassKey != _autoInteriorKey)
                {
                    var ip = FindGlassProfile(curGame, curCar);
                    if (ip?.InteriorMask == null) { _autoInteriorKey = glassKey; _autoInteriorArmed = true; }
                }
                if (_autoInteriorArmed && gameLive && gs.SpeedKmh > 5.0 && !SimuLight.InteriorLearnInProgress)
                {
                    _autoInteriorArmed = false; _autoInteriorLearnKey = glassKey;
                    SimuLight.BeginInteriorLearn(15);
                }
                if (_autoInteriorLearnKey == glassKey && SimuLight.TryGetLearnedInteriorMask(out var imask) && imask != null
                    && FindGlassProfile(curGame, curCar)?.InteriorMask == null)
                {
                    SaveInteriorProfile(curGame, curCar, imask, null, null, null, null);
                    _autoInteriorLearnKey = null;
                }
            }

            // Auto FX cockpit learn: arms once per new Game::Car when no cockpit weights are saved,
            // runs a background learn while driving with the game in front, saves, and stops.
            if (SimuLight != null && Settings != null
                && string.Equals(_outputMode, "AutoFX", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(curCar))
            {
                if (glassKey != _autoCockpitKey)
                {
                    if (FindGlassProfile(curGame, curCar)?.CockpitWeights == null)
                        { _autoCockpitKey = glassKey; _autoCockpitArmed = true; _autoCockpitRefreshing = false;
                          AutoGlassStatus = "Auto FX armed — drive this car and I'll learn its dashboard.";
                          Current.Info($"[BrilaZo] Auto FX: armed for '{curCar}' (no saved weights)"); }
                }

                // Session change (track or session type): resumes the day/night schedule and re-learns
                // a saved mask. The first session seen is only a baseline.
                string curSession = $"{glassKey}::{gs.TrackId ?? "?"}::{gs.SessionTypeName ?? "?"}";
                if (curSession != _lastSessionKey)
                {
                    bool first = _lastSessionKey == null;
                    _lastSessionKey = curSession;
                    if (!first)
                    {
                        ResumeDayNightAuto("session changed");
                    }
                    if (!first && !_autoCockpitArmed && !SimuLight.InteriorLearnInProgress
                        && _autoCockpitLearnKey == null)
                    {
                        if (FindGlassProfile(curGame, curCar)?.CockpitWeights != null)
                        {
                            _autoCockpitArmed = true; _autoCockpitRefreshing = true;
                            Current.Info($"[BrilaZo] Auto FX: session changed — refreshing the mask for '{curCar}'");
                        }
                    }
                }

                // Rolling refresh: re-learn a saved mask 10 minutes after the last learn while driving.
                if (!_autoCockpitArmed && !SimuLight.InteriorLearnInProgress
                    && _autoCockpitLearnKey == null && gameLive && gs.SpeedKmh > 5.0
                    && (DateTime.UtcNow - _lastCockpitLearnUtc) > TimeSpan.FromMinutes(10))
                {
                    if (FindGlassProfile(curGame, curCar)?.CockpitWeights != null)
                    {
                        _autoCockpitArmed = true; _autoCockpitRefreshing = true;
                        Current.Info($"[BrilaZo] Auto FX: rolling refresh of the mask for '{curCar}'");
                    }
                }

                if (_autoCockpitArmed && gameLive && gs.SpeedKmh > 5.0 && gameFg
                    && !SimuLight.InteriorLearnInProgress)
                {
                    _autoCockpitArmed = false; _autoCockpitLearnKey = glassKey;
                    SimuLight.BeginInteriorLearn(15);
                    if (!_autoCockpitRefreshing)
                        AutoGlassStatus = "Learning the dashboard… keep driving (~15 s).";
                    Current.Info($"[BrilaZo] Auto FX: background learn started for '{curCar}'");
                }

                // Only a learn with at least 200 blocks above 24 is saved; a thin first learn re-arms,
                // a thin refresh keeps the old mask.
                if (_autoCockpitLearnKey == glassKey
                    && SimuLight.TryGetLearnedCockpitWeights(out var cw, out var liveCount, out var deadCount)
                    && cw != null)
                {
                    if (_autoCockpitRefreshing || FindGlassProfile(curGame, curCar)?.CockpitWeights == null)
                    {
                        int szBlocks = 0;
                        foreach (var b in cw) if (b > 24) szBlocks++;
                        if (szBlocks >= 200)
                        {
                            SaveCockpitProfile(curGame, curCar, cw, null);
                            SaveInteriorColorLearned(curGame, curCar);
                            _lastCockpitLearnUtc = DateTime.UtcNow;
                            _autoCockpitLearnKey = null;
                            if (_autoCockpitRefreshing)
                            {
                                _autoCockpitRefreshing = false;
                                Current.Info($"[BrilaZo] Auto FX: mask refreshed for '{curCar}' ({szBlocks} blocks)");
                            }
                            else
                            {
                                AutoGlassStatus = "Auto FX learned and saved for this car.";
                                Current.Info($"[BrilaZo] Auto FX: learned + saved for '{curCar}' ({szBlocks} blocks)");
                            }
                        }
                        else if (_autoCockpitRefreshing)
                        {
                            // Too-thin refresh: keep the old mask, no retry loop.
                            _autoCockpitLearnKey = null; _autoCockpitRefreshing = false;
                            _lastCockpitLearnUtc = DateTime.UtcNow;   // consume the cooldown
                            Current.Info($"[BrilaZo] Auto FX: refresh too sparse ({szBlocks} blocks) for '{curCar}' — kept the old mask");
                        }
                        else
                        {
                            _autoCockpitLearnKey = null; _autoCockpitArmed = true;
                            AutoGlassStatus = "Auto FX learn was too sparse — will retry as you keep driving.";
                            Current.Info($"[BrilaZo] Auto FX: learn too sparse ({szBlocks} blocks) for '{curCar}' — re-armed");
                        }
                    }
                }
            }

            // Auto-learn glass (LightCast): arm once per new car when no glass mask is saved; once driving,
            // start a background learn; when the mask is ready, save it and stop (re-arm if it was rejected).
            if (SimuLight != null && Settings != null && Settings.AutoLearnGlass
                && string.Equals(_outputMode, "LightCast", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(curCar))
            {
                if (glassKey != _autoGlassKey)
                {
                    var gp = FindGlassProfile(curGame, curCar);
                    if (gp?.GlassMask == null)
                    { _autoGlassKey = glassKey; _autoGlassArmed = true;
                      AutoGlassStatus = "Auto-learn armed — drive this car and I'll map its windshield.";
                      Current.Info($"[BrilaZo] AutoGlass: armed for '{curCar}' (no saved glass mask)"); }
                }
                if (_autoGlassArmed && gameLive && gs.SpeedKmh > 5.0 && !SimuLight.GlassLearnInProgress)
                {
                    _autoGlassArmed = false; _autoGlassLearnKey = glassKey;
                    SimuLight.BeginGlassLearn(20);
                    AutoGlassStatus = "Mapping the windshield… keep driving (~20 s).";
                    Current.Info($"[BrilaZo] AutoGlass: background learn started (15 moving s) for '{curCar}'");
                }
                // Diagnostic (rate-limited): if it's armed but never starts, these lines show why.
                if ((_autoGlassArmed || _autoGlassLearnKey == glassKey) && Environment.TickCount - _autoGlassDiagTick > 2000)
                {
                    _autoGlassDiagTick = Environment.TickCount;
                    Current.Info($"[BrilaZo] AutoGlass: '{curCar}' armed={_autoGlassArmed} live={gameLive} speed={gs?.SpeedKmh:F0} learning={SimuLight.GlassLearnInProgress} ready={SimuLight.TryGetLearnedGlassMask(out _)}");
                }
                if (_autoGlassLearnKey == glassKey && SimuLight.TryGetLearnedGlassMask(out var gmask) && gmask != null)
                {
                    if (FindGlassProfile(curGame, curCar)?.GlassMask == null)
                    {
                        // Only a plausible learn is kept.
                        bool ok = SaveAutoGlassProfile(curGame, curCar, gmask);
                        _autoGlassLearnKey = null;
                        if (!ok) _autoGlassArmed = true;   // re-arm so we keep trying to get a good learn
                    }
                }
            }
        }

        // Smallest absolute gap (seconds) to a connected opponent; infinity when there is none.
        private static double NearestOpponentGapSeconds(List<GameReaderCommon.Opponent> opponents)
        {
            double nearest = double.PositiveInfinity;
            if (opponents == null) return nearest;
            foreach (var o in opponents)
            {
                if (o == null || o.IsPlayer || !o.IsConnected) continue;
                var gap = o.RelativeGapToPlayer;
                if (!gap.HasValue) continue;
                var abs = Math.Abs(gap.Value);
                if (abs < nearest) nearest = abs;
            }
            return nearest;
        }

        private static double Clamp01(double v)
        {
            if (v < 0.0) return 0.0;
            if (v > 1.0) return 1.0;
            return v;
        }

        public void End(PluginManager pluginManager)
        {
            try
            {
                _captureRunning = false;
                _captureThread?.Join(500);

                _licence?.Dispose();
                _deckBridge?.Dispose();
                _deckBridge = null;

                // Flush the current car's 'Learned' interior colour.
                SaveInteriorColorLearned(CurrentGame, CurrentCar);

                // Hand the lights back: clear the takeover flag.
                SimuLight?.SetTakeover(false);

                // Shut down the Topper sample overlay, if open.
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    _overlay?.Close();
                    _overlay = null;
                });
            }
            catch (Exception ex)
            {
                Current.Error("[BrilaZo] Cleanup failed");
                Current.Error(ex);
            }

            SaveCommonSettings("GeneralSettings", Settings);
        }

        // ============================================================
        // Topper preview / test pattern (sample output to all regions)
        // ============================================================

        // OverlayModePref is Thumbnail only when the setting says so; anything else is InPlace.
        public bool SampleOverlayOn { get { return _overlayOn; } }

        public OverlayMode OverlayModePref
        {
            get { return string.Equals(Settings?.OverlayMode, "Thumbnail", StringComparison.OrdinalIgnoreCase) ? OverlayMode.Thumbnail : OverlayMode.InPlace; }
        }

        // Show or hide the sample overlay on the UI thread: creates the window
        // on first use. Errors are logged.
        public void SetSampleOverlay(bool on)
        {
            var app = Application.Current;
            if (app?.Dispatcher == null) return;
            app.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (on)
                    {
                        if (_overlay == null) _overlay = new OverlayWindow(SimuLight);
                        _overlay.Activate(OverlayModePref);
                    }
                    else
                    {
                        _overlay?.Deactivate();
                    }
                }
                catch (Exception ex)
                {
                    Current.Warn($"[BrilaZo] Sample overlay toggle failed: {ex.Message}");
                }
            });
            _overlayOn = on;
        }

        // Flip the sample overlay's visibility.
        public void ToggleSampleOverlay()
        {
            SetSampleOverlay(!_overlayOn);
        }

        // Push the Auto FX params (defaults when missing) and persist them.
        public void ApplyAutoFx()
        {
            SimuLight?.SetAutoFxParams(Settings.AutoFx ?? (Settings.AutoFx = AutoFxParams.CreateDefault()));
            SaveCommonSettings("GeneralSettings", Settings);
        }

        // Colour analogue of ApplyAutoFx.
        public void ApplyColor()
        {
            SimuLight?.SetColorParams(Settings.Color ?? (Settings.Color = ColorParams.CreateDefault()));
            SaveCommonSettings("GeneralSettings", Settings);
        }

        // Change the Topper sample-overlay display mode from Settings (persist + apply live).
        public void SetOverlayMode(OverlayMode mode)
        {
            if (Settings != null)
            {
                Settings.OverlayMode = mode.ToString();
                SaveCommonSettings("GeneralSettings", Settings);
            }
            if (_overlay != null && _overlayOn)
            {
                Application.Current?.Dispatcher?.Invoke(() => _overlay.Mode = mode);
            }
        }

        public Control GetWPFSettingsControl(PluginManager pluginManager) => new SettingsControl(this);

        // Menu icon drawn in code so it scales cleanly: a circle with rays above a small base.
        private static ImageSource BuildMenuIcon()
        {
            var group = new DrawingGroup();
            using (var dc = group.Open())
            {
                var pen = new Pen(Brushes.White, 1.6);
                dc.DrawEllipse(null, pen, new Point(12, 10), 6, 6);
                dc.DrawLine(pen, new Point(10, 17), new Point(14, 17));
                dc.DrawLine(pen, new Point(10.5, 19.5), new Point(13.5, 19.5));
                dc.DrawLine(pen, new Point(12, 1), new Point(12, 3));
                dc.DrawLine(pen, new Point(3, 10), new Point(5, 10));
                dc.DrawLine(pen, new Point(19, 10), new Point(21, 10));
                dc.DrawLine(pen, new Point(5.5, 3.5), new Point(7, 5));
                dc.DrawLine(pen, new Point(18.5, 3.5), new Point(17, 5));
            }
            var img = new DrawingImage(group);
            img.Freeze();   // cross-thread reads must see an immutable image
            return img;
        }

        // ============================================================
        // Rig health (capture→mapping→devices chain)
        // ============================================================

        public int HealthRevision { get; private set; }

        public event EventHandler MonitorsChanged;

        // Capture or screens changed: clear the no-picture timer and re-check on the next pass.
        public void NoteCaptureChanged()
        {
            _captureChangedUtc = DateTime.UtcNow;
            _noPictureSinceUtc = null;
            _healthCheckUtc = DateTime.MinValue;
        }

        // Re-check on the next checker pass instead of waiting out the cadence.
        public void RecheckHealth()
        {
            _healthCheckUtc = DateTime.MinValue;
        }

        // Remember the given screens as the normal capture setup.
        public void RecordCaptureSetup(IReadOnlyList<MonitorInfo> screens)
        {
            Settings.CaptureSetup = RendaTro.Health.RigHealthChecker.Record(screens, 0, 0);
            SaveSettings();
            Current.Info($"[BrilaZo] Capture setup recorded: {RendaTro.Interop.MonitorLayout.Describe(screens)} ({(screens?.Count ?? 0)} screen(s))");
            _healthCheckUtc = DateTime.MinValue;
        }

        // Silence one notice by its signature.
        public void HideIssue(string signature)
        {
            if (string.IsNullOrEmpty(signature)) return;
            lock (_healthLock) _hiddenIssueSignatures.Add(signature);
            _healthCheckUtc = DateTime.MinValue;
        }

        // The checker's one-click fixes (re-checked on the next pass).
        public bool RunHealthAction(string id)
        {
            switch (id)
            {
                case "main-row":
                {
                    // Capture exactly the main row of monitors.
                    var main = RendaTro.Interop.MonitorLayout.MainRow(SimuLight.GetMonitors().ToList());
                    if (main.Count > 0
                        && SimuLight.SetCaptureMonitors(main.Select(m => m.Key).ToList()))
                    {
                        RecordCaptureSetup(main);
                        NoteCaptureChanged();
                    }
                    return true;
                }
                case "enable-capture":
                    SimuLight.SetScreenCaptureEnabled(true);
                    NoteCaptureChanged();
                    return true;
                case "restore-screens":
                {
                    var restore = RendaTro.Health.RigHealthChecker.RestoreTargets(Settings.CaptureSetup, SimuLight.GetMonitors());
                    if (restore.Count > 0
                        && SimuLight.SetCaptureMonitors(restore.Select(m => m.Key).ToList()))
                        NoteCaptureChanged();
                    return true;
                }
                case "accept-screens":
                {
                    // "Yes, this is the new normal": record the live selection as the capture setup.
                    var selection = SimuLight.GetCaptureSelection();
                    if (selection != null && selection.Resolved.Count > 0)
                        RecordCaptureSetup(selection.Resolved);
                    return true;
                }
                case "retake":
                    SimuLight.RefreshLamps();
                    SimuLight.SetTakeover(true);
                    UpdateImmersionLayout(true);
                    UpdateUniformGroups();
                    UpdateInteriorGroups();
                    _healthCheckUtc = DateTime.MinValue;
                    return true;
                case "on-top":
                    SimuLight.BringOutputToTop();
                    _healthCheckUtc = DateTime.MinValue;
                    return true;
                default:
                    return false;
            }
        }

        private void SubscribeMonitorEvents()
        {
            if (_monitorEventsSubscribed || SimuLight == null) return;
            _monitorEventsSubscribed = true;
            SimuLight.MonitorsChanged += (s, e) =>
            {
                Current.Info("[BrilaZo] Windows reported a display change — re-checking the capture");
                NoteCaptureChanged();
                try { MonitorsChanged?.Invoke(this, EventArgs.Empty); } catch { }
            };
        }

        // A device reads offline only after being not connected continuously for the grace period,
        // so a one-cycle blip in the roster never flags it.
        private IReadOnlyList<RendaTro.Interop.DeviceLiveness> DebounceOffline(
            IReadOnlyList<RendaTro.Interop.DeviceLiveness> roster, DateTime now)
        {
            if (roster == null) return null;
            var out_ = new List<RendaTro.Interop.DeviceLiveness>(roster.Count);
            foreach (var d in roster)
            {
                string key = d.DeviceId ?? d.Name ?? string.Empty;
                bool disconnected = !d.Connected;
                if (!disconnected) _deviceOfflineSinceUtc.Remove(key);
                else if (!_deviceOfflineSinceUtc.ContainsKey(key)) _deviceOfflineSinceUtc[key] = now;
                bool offline = disconnected && (now - _deviceOfflineSinceUtc[key]).TotalSeconds >= DeviceOfflineGraceSeconds;
                out_.Add(new RendaTro.Interop.DeviceLiveness { DeviceId = d.DeviceId, Name = d.Name, Connected = !offline });
            }
            return out_;
        }
    }
}
