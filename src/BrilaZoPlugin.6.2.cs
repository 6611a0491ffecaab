/*
 * Runs the plugin's recurring side work. A rig-health check runs at most every 2 s: it reads
 * capture, monitor, device, routing and layer probes from SimuLight, passes them to
 * RigHealthChecker, filters out hidden issues and publishes them. Screen-reactive zones run at
 * most every 30 ms: lit regions are sorted into three lateral zones and exposed as colours, levels
 * and an eased glow through property delegates. Licence code starts the client, releases and
 * retakes output as the licence changes, and adds up live driving time. Deck code registers one
 * verb table that both the deck bridge and SimHub bindable actions use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GameReaderCommon;
using SimHub.Plugins;
using WoteverCommon;


using RendaTro.Health;
using RendaTro.Interop;
using RendaTro.Licensing;

namespace RendaTro
{
    public partial class BrilaZoPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        // ---- Rig health ----------------------------------------------------
        private void CheckRigHealth()
        {
            // The timestamp is set before the try block, so a check that throws also waits 2 s
            // before the next attempt.
            DateTime now = DateTime.UtcNow;
            if ((now - _healthCheckUtc).TotalMilliseconds < 2000) return;
            _healthCheckUtc = now;

            try
            {
                // This runs inside the try on every pass that gets past the throttle, so an
                // exception from it is logged as a failed health check.
                SubscribeMonitorEvents();

                RigHealthResult result;
                CaptureProbe capture = null;
                // When the plugin is disabled or the licence has released output, SimuLight is not
                // probed at all and a default-constructed result is used.
                if (!Settings.Enabled || _licenceReleased)
                {
                    result = new RigHealthResult();
                }
                else
                {
                    // _noPictureSinceUtc keeps the first moment that output and screen capture
                    // were on with a zero frame width. The ?? keeps that first moment on later
                    // passes, and it clears as soon as any condition fails. For example, if the
                    // picture is first lost at t=0, passes at t=2 and t=4 report 2 and 4 seconds
                    // without a picture.
                    capture = SimuLight.IsAvailable ? SimuLight.ProbeCapture() : null;
                    if (capture != null && capture.OutputOn && capture.ScreenCaptureOn && capture.FrameWidth == 0)
                        _noPictureSinceUtc = _noPictureSinceUtc ?? now;
                    else
                        _noPictureSinceUtc = null;

                    // Every input that comes from SimuLight is null when the adapter is
                    // unavailable. Device liveness goes through DebounceOffline with the same
                    // `now` that is used for the two elapsed-seconds values.
                    result = RigHealthChecker.Evaluate(new RigHealthInputs
                    {
                        AdapterAvailable = SimuLight.IsAvailable,
                        AdapterStatus = SimuLight.StatusMessage,
                        Capture = capture,
                        Monitors = SimuLight.IsAvailable ? SimuLight.GetMonitors() : null,
                        Fingerprint = Settings.CaptureSetup,
                        Layout = Settings.FovCalc?.Layout,
                        Devices = SimuLight.IsAvailable ? DebounceOffline(SimuLight.ProbeDeviceLiveness(), now) : null,
                        AutoRefit = Settings.AutoLightRefit,
                        Routing = SimuLight.IsAvailable ? SimuLight.ProbeOutputRouting() : null,
                        Covering = SimuLight.IsAvailable ? SimuLight.ProbeCoveringLayers() : null,
                        SecondsSinceCaptureChange = (now - _captureChangedUtc).TotalSeconds,
                        SecondsWithoutPicture = _noPictureSinceUtc.HasValue ? (now - _noPictureSinceUtc.Value).TotalSeconds : 0
                    });
                }

                // The capture setup is stored only when the checker asks for it and the probe
                // returned a selection. It is saved at once, and each recording is logged.
                if (result.RecordFingerprint && capture?.Selection != null)
                {
                    Settings.CaptureSetup = RigHealthChecker.Record(capture.Selection.Resolved, capture.FrameWidth, capture.FrameHeight);
                    SaveSettings();
                    SimHub.Logging.Current.Info("[BrilaZo] Capture setup recorded: "
                        + MonitorLayout.Describe(capture.Selection.Resolved) + " "
                        + string.Format("frame={0}x{1}", capture.FrameWidth, capture.FrameHeight));
                }

                List<RigIssue> visible;
                // _hiddenIssueSignatures is read only under _healthLock, which guards that set.
                lock (_healthLock)
                {
                    visible = result.Issues.Where(x => !_hiddenIssueSignatures.Contains(x.Signature)).ToList();
                }

                // The joined signatures act as a change key. HealthIssues, HealthRevision and the
                // log change only when the visible set or its order changes, so an unchanged state
                // is logged once. For example, issues A and B give "A||B", and hiding B gives "A",
                // which publishes again.
                string signature = string.Join("||", visible.Select(x => x.Signature));
                if (!string.Equals(signature, _healthLogSig, StringComparison.Ordinal))
                {
                    _healthLogSig = signature;
                    HealthIssues = visible;
                    HealthRevision++;

                    string message;
                    // The all-clear line also logs the number of resolved screens. The issue line
                    // logs each issue's id, severity and title instead.
                    if (visible.Count == 0)
                    {
                        message = "[BrilaZo] Rig health: all clear"
                            + (capture != null
                                ? string.Format(" (capture frame={0}x{1}, mode={2}, screens={3})",
                                    capture.FrameWidth, capture.FrameHeight, capture.Selection?.Mode, capture.Selection?.Resolved.Count)
                                : string.Empty);
                    }
                    else
                    {
                        message = string.Format("[BrilaZo] Rig health: {0} issue(s): ", visible.Count)
                            + string.Join("; ", visible.Select(x => string.Format("{0} [{1}] {2}", x.Id, x.Severity, x.Title)))
                            + (capture != null
                                ? string.Format(" (capture frame={0}x{1}, mode={2})",
                                    capture.FrameWidth, capture.FrameHeight, capture.Selection?.Mode)
                                : string.Empty);
                    }
                    SimHub.Logging.Current.Info(message);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, and the throttle has already
                // advanced.
                SimHub.Logging.Current.Warn("[BrilaZo] Rig health check failed: " + ex.Message);
            }
        }

        // Screen-reactive zones: keys, colours and levels for the three lateral
        // zones. Pure accessors behind a throttle; nothing here writes to a light,
        // and with the plugin off or not taken over the zones are dark.
        private void NoteFxAzimuths(IDictionary<string, double> azByTarget)
        {
            // The map is copied with case-insensitive keys, and null becomes an empty map.
            // UpdateFxZones can then call TryGetValue without a null check, and later changes to
            // the caller's dictionary do not reach this copy.
            _fxAzimuths = azByTarget == null
                ? new Dictionary<string, double>()
                : new Dictionary<string, double>(azByTarget, StringComparer.OrdinalIgnoreCase);
        }

        private void AttachFxZoneProperties()
        {
            // Every delegate reads _fxZones when SimHub asks for the value, so these properties
            // can be attached before any zone update has run.
            this.AttachDelegate("Fx.Active", () => Settings.Enabled && SimuLight.IsTakenOver);

            for (int zone = 0; zone < FxZoneKeys.Length; zone++)
            {
                // zi, ni and ci are loop-local copies. Each lambda keeps its own index instead of
                // the loop variable's final value, which would index past the arrays.
                int zi = zone;
                string prefix = "Fx." + FxZoneKeys[zone] + ".";

                this.AttachDelegate(prefix + "Color", () => _fxZones[zi].Color);
                this.AttachDelegate(prefix + "Glow", () => _fxZones[zi].Glow);
                for (int rung = 0; rung < FxGlowLadder.Length; rung++)
                {
                    int ni = rung;
                    this.AttachDelegate(prefix + "Glow." + FxGlowLadder[rung].ToString(), () => _fxZones[zi].GlowLadder[ni]);
                }
                this.AttachDelegate(prefix + "Level", () => _fxZones[zi].Level);
                this.AttachDelegate(prefix + "Count", () => _fxZones[zi].Count);
                // Six cells are exposed per zone. They are named from 1 to 6 in the property name
                // but indexed from 0 to 5 in Cells.
                for (int cell = 0; cell < 6; cell++)
                {
                    int ci = cell;
                    this.AttachDelegate(prefix + (cell + 1).ToString(), () => _fxZones[zi].Cells[ci]);
                }
            }
        }

        private void UpdateFxZones()
        {
            DateTime now = DateTime.UtcNow;
            // The 30 ms throttle caps updates at about 33 per second, and the timestamp advances
            // even when the pass later throws.
            if ((now - _fxZonesUtc).TotalMilliseconds < 30) return;
            _fxZonesUtc = now;

            try
            {
                // Each pass builds new zones and replaces _fxZones in one assignment, so readers
                // never see a half-filled array.
                var zones = new[] { new FxZone(), new FxZone(), new FxZone() };
                if (!Settings.Enabled || !SimuLight.IsTakenOver)
                {
                    // The lights are off, but the glow is still eased with no hues. This lets the
                    // stored glow fade toward zero instead of stopping in place.
                    EaseFxGlow(zones, null);
                    _fxZones = zones;
                    return;
                }

                // The three zones split the field of view into equal thirds at ±fov/6. With the
                // 176 fallback the edges are at about ±29.33, so an azimuth of -40 goes to zone 0,
                // 10 to zone 1 and 35 to zone 2.
                double fov = Settings?.LightCast2?.Fov ?? (Settings?.Immersion?.Fov ?? 176);
                double sideEdge = fov / 6;
                // The reference is read once, so if NoteFxAzimuths swaps in a new map mid-pass,
                // this pass keeps using one consistent map.
                Dictionary<string, double> azimuths = _fxAzimuths;

                var buckets = new[]
                {
                    new List<Tuple<double, string>>(),
                    new List<Tuple<double, string>>(),
                    new List<Tuple<double, string>>()
                };
                var hues = new double[3][];

                foreach (Interop.RegionInfo region in SimuLight.GetRegions())
                {
                    double az;
                    // With no recorded azimuth, the region's horizontal centre is mapped across
                    // the field of view, treating RX and RW as fractions of the width. For
                    // example, RX 0.8 and RW 0.2 give a centre of 0.9, and (0.9-0.5)*176 = 70.4
                    // falls in the right zone.
                    if (!azimuths.TryGetValue(region.TargetId, out az))
                        az = (region.RX + region.RW / 2 - 0.5) * fov;
                    int bucket = az < -sideEdge ? 0 : az > sideEdge ? 2 : 1;
                    buckets[bucket].Add(Tuple.Create(az, SimuLight.GetEffectColor(region.EffectIndex)));
                }

                for (int zone = 0; zone < 3; zone++)
                {
                    // Colours are ordered by azimuth, so cell 1 is the leftmost region in the
                    // zone.
                    List<string> colors = buckets[zone].OrderBy(t => t.Item1).Select(t => t.Item2).ToList();
                    FxZone fx = zones[zone];
                    fx.Count = colors.Count;
                    if (colors.Count == 0) continue;

                    // Cells sample the sorted colours evenly using integer division. With 4
                    // colours, cells map to indices 0,0,1,2,2,3. With 10 colours they map to
                    // 0,1,3,5,6,8. Math.Min keeps the index in range.
                    for (int cell = 0; cell < 6; cell++)
                        fx.Cells[cell] = colors[Math.Min(colors.Count - 1, cell * colors.Count / 6)];

                    double sumR = 0, sumG = 0, sumB = 0, level = 0;
                    foreach (string color in colors)
                    {
                        int alpha, red, green, blue;
                        if (TryParseArgb(color, out alpha, out red, out green, out blue) && alpha != 0)
                        {
                            sumR += red;
                            sumG += green;
                            sumB += blue;
                            level += Math.Max(red, Math.Max(green, blue)) / 255.0;
                        }
                    }
                    // Example: #FFFF0000 and #00000000 give sumR 255 and level 1/2 = 0.5. The
                    // averaged red 127.5 rounds to 128, so the colour is #FF800000.
                    level /= colors.Count;

                    fx.Level = Math.Round(Math.Max(0, Math.Min(1, level)), 3);
                    // A level at or below 0.001 shows FxDark instead of the averaged colour.
                    fx.Color = level <= 0.001
                        ? FxDark
                        : "#FF" + ToHex(sumR / colors.Count) + ToHex(sumG / colors.Count) + ToHex(sumB / colors.Count);

                    // The hue is scaled so its strongest channel is 255, which keeps brightness
                    // separate from colour. Sums of R 100 and G 50 become 255 and 127.5. Dark
                    // zones leave their hue null so their glow fades.
                    double peak = Math.Max(sumR, Math.Max(sumG, sumB));
                    if (level > 0.001 && peak > 0)
                        hues[zone] = new[] { sumR / peak * 255, sumG / peak * 255, sumB / peak * 255, level };
                }

                EaseFxGlow(zones, hues);
                _fxZones = zones;
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Warn("[BrilaZo] FX zones update failed: " + ex.Message);
            }
        }

        // Glow: alpha is the brightness, rgb is the zone's own eased hue. A zone
        // coming up from dark takes its hue at once; otherwise hue and brightness
        // both ease toward the target.
        private void EaseFxGlow(FxZone[] zones, double[][] hues)
        {
            // _fxGlow holds r, g, b and an alpha from 0 to 1 for each zone. It carries over from
            // pass to pass, which makes it the smoothing state.
            for (int zone = 0; zone < 3; zone++)
            {
                double[] glow = _fxGlow[zone];
                double[] hue = hues != null ? hues[zone] : null;
                // The target brightness is FxGlowFloor plus FxGlowGain times the zone level,
                // capped at 1. It is zero when the zone has no hue.
                double target = hue == null ? 0 : Math.Min(1, FxGlowFloor + FxGlowGain * hue[3]);

                if (hue != null)
                {
                    // Below 0.02 the glow counts as dark, so the hue jumps straight to the target
                    // and does not fade in from a stale colour.
                    bool fromDark = glow[3] < 0.02;
                    for (int ch = 0; ch < 3; ch++)
                        glow[ch] = fromDark ? hue[ch] : glow[ch] + (hue[ch] - glow[ch]) * FxGlowEase;
                }

                glow[3] += (target - glow[3]) * FxGlowEase;
                // Alpha below 0.004 snaps to zero. A dark zone then keeps the glow values that
                // FxZone was constructed with.
                if (glow[3] < 0.004) glow[3] = 0;
                if (glow[3] <= 0) continue;

                string rgb = ToHex(glow[0]) + ToHex(glow[1]) + ToHex(glow[2]);
                zones[zone].Glow = "#" + ToHex(glow[3] * 255) + rgb;
                for (int rung = 0; rung < FxGlowLadder.Length; rung++)
                    zones[zone].GlowLadder[rung] = "#" + ToHex(glow[3] * FxGlowLadder[rung] * 2.55) + rgb;
            }
        }

        private static string ToHex(double v)
        {
            // The value is clamped to 0–255, rounded and written as two uppercase hex digits. 300
            // gives FF, -5 gives 00, and 127.5 gives 80.
            return ((int)Math.Max(0, Math.Min(255, Math.Round(v)))).ToString("X2", CultureInfo.InvariantCulture);
        }

        private static bool TryParseArgb(string hex, out int a, out int r, out int g, out int b)
        {
            a = r = g = b = 0;
            // Only the nine-character #AARRGGBB form is accepted, so "#RRGGBB" returns false. On
            // failure the outputs are left at zero or partly filled.
            if (string.IsNullOrEmpty(hex) || hex[0] != '#' || hex.Length != 9) return false;
            return int.TryParse(hex.Substring(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out a)
                && int.TryParse(hex.Substring(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r)
                && int.TryParse(hex.Substring(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g)
                && int.TryParse(hex.Substring(7, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b);
        }

        public event EventHandler LicenceChanged;
        public event EventHandler LicenceBlocked;
        /// <summary>
        /// This is null while no licence client is running.
        /// </summary>
        public LicenceSnapshot LicenceStatus { get { return _licence?.Snapshot; } }
        /// <summary>
        /// This reports true when _licence is null, for example after StartLicence failed.
        /// </summary>
        public bool CanEnable { get { return _licence == null || _licence.AllowsOutput; } }

        public Task<LicenceClient.ActionResult> ActivateLicenceAsync(string key)
        {
            // With no client, `?.` yields a null task. `??` swaps in a completed failure result,
            // so callers can always await the returned task.
            return _licence?.ActivateAsync(key)
                ?? Task.FromResult(new LicenceClient.ActionResult { Ok = false, Message = "Licensing is not running." });
        }

        public Task<LicenceClient.ActionResult> DeactivateLicenceAsync()
        {
            return _licence?.DeactivateAsync()
                ?? Task.FromResult(new LicenceClient.ActionResult { Ok = false, Message = "Licensing is not running." });
        }

        /// <summary>
        /// This does nothing while licensing is not running.
        /// </summary>
        public void RefreshLicence() { _licence?.Nudge(); }

        // Failure must not take the plugin down with it: a gate we cannot
        // evaluate leaves licensing off rather than failing the plugin start.
        private void StartLicence(PluginManager pluginManager)
        {
            try
            {
                // The licence state lives in SimHub's common storage. The client's Changed event
                // is passed on as LicenceChanged with the plugin as sender.
                _licence = new LicenceClient(pluginManager.GetCommonStoragePath("BrilaZo.licence.json"));
                _licence.Changed += delegate { LicenceChanged?.Invoke(this, EventArgs.Empty); };
                _licence.Start();
            }
            catch (Exception ex) { _licence = null; SimHub.Logging.Current.Error("[BrilaZo] [Licence] L1 could not start: " + ex.ToString()); }
        }

        // Releases output when the licence stops allowing it, retakes it when it
        // allows again, and otherwise counts live driving time.
        private void LicenceGateTick()
        {
            // Elapsed time is measured before the null check, so the tick base stays current even
            // while licensing is off.
            long nowMs = _licenceClock.ElapsedMilliseconds;
            long elapsedMs = nowMs - _licenceLastTickMs;
            _licenceLastTickMs = nowMs;

            LicenceClient licence = _licence;
            if (licence == null) return;

            bool allows = licence.AllowsOutput;
            // When the licence stops allowing output: lights go black, takeover is dropped, and
            // _licenceReleased is set. That flag makes the health check skip probing, and it lets
            // the branch below tell a licence release apart from a user disable.
            if (!allows && Settings.Enabled && SimuLight.IsTakenOver)
            {
                _liveActive = false;
                SimuLight.PushColorToAll(0, 0, 0);
                SimuLight.SetTakeover(false);
                _licenceReleased = true;
                SimHub.Logging.Current.Info("[BrilaZo] [Licence] L4 output released: " + licence.Snapshot.State.ToString());
                EnabledChanged?.Invoke(this, false);
                return;
            }

            // Output is retaken only if the licence released it. The layout and group state are
            // rebuilt before live output resumes, and live output stays off while a test pattern
            // is active.
            if (allows && _licenceReleased && Settings.Enabled && !SimuLight.IsTakenOver)
            {
                _licenceReleased = false;
                SimuLight.SetTakeover(true);
                UpdateImmersionLayout(true);
                UpdateUniformGroups();
                UpdateInteriorGroups();
                if (!_testPatternActive) _liveActive = true;
                SimHub.Logging.Current.Info("[BrilaZo] [Licence] L4 output retaken: " + licence.Snapshot.State.ToString());
                EnabledChanged?.Invoke(this, true);
                return;
            }

            // Live time counts only while output is allowed, taken over, live and the game is
            // running. Gaps of 5 s or more, such as a stalled or suspended tick, are not credited.
            if (allows && Settings.Enabled && SimuLight.IsTakenOver && _liveActive && _gameLive && elapsedMs > 0 && elapsedMs < 5000)
                licence.AddLiveTime((int)elapsedMs);
        }

        public bool TestSweepActive { get { return _testSweepOn; } }

        private void StartDeckBridge()
        {
            try
            {
                _deckBridge = new DeckBridge(this);
                _deckBridge.Start();
            }
            catch (Exception ex)
            {
                // A bridge that fails to start is dropped and logged at info level. The rest of
                // the plugin carries on without it.
                _deckBridge = null;
                SimHub.Logging.Current.Info("[BrilaZo] Deck bridge could not start: " + ex.Message);
            }
        }

        public bool InvokeDeckVerb(string name)
        {
            Action verb;
            // Lookup is case-insensitive. This returns false for a null name, an unknown name, or
            // before registration, and any exception the verb throws reaches the caller.
            if (_deckVerbs == null || name == null || !_deckVerbs.TryGetValue(name, out verb)) return false;
            verb();
            return true;
        }

        public IEnumerable<string> DeckVerbNames
        {
            get
            {
                if (_deckVerbs == null) return Enumerable.Empty<string>();
                // Names are sorted case-insensitively, so the list stays stable for display.
                return _deckVerbs.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase);
            }
        }

        public IEnumerable<string> DeckDialNames
        {
            // LookDial names come first, followed by ResponseDial names.
            get { return Enum.GetNames(typeof(LookDial)).Concat(Enum.GetNames(typeof(ResponseDial))); }
        }

        // Names are shared by the deck bridge and SimHub's bindable actions.
        private void RegisterDeckActions()
        {
            // A new table replaces any earlier one. Because keys ignore case, assigning the same
            // name twice keeps only the last action.
            _deckVerbs = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, Action> verbs = _deckVerbs;

            verbs["TogglePlugin"] = () => SetEnabled(!Settings.Enabled);
            verbs["PluginOn"] = () => SetEnabled(true);
            verbs["PluginOff"] = () => SetEnabled(false);

            verbs["BrightnessUp"] = () => NudgeLookDial(LookDial.Brightness, DeckStep);
            verbs["BrightnessDown"] = () => NudgeLookDial(LookDial.Brightness, -DeckStep);
            verbs["RichnessUp"] = () => NudgeLookDial(LookDial.Richness, DeckStep);
            verbs["RichnessDown"] = () => NudgeLookDial(LookDial.Richness, -DeckStep);
            verbs["SensitivityUp"] = () => NudgeLookDial(LookDial.Sensitivity, DeckStep);
            verbs["SensitivityDown"] = () => NudgeLookDial(LookDial.Sensitivity, -DeckStep);
            verbs["SmoothingUp"] = () => NudgeLookDial(LookDial.Smoothing, DeckStep);
            verbs["SmoothingDown"] = () => NudgeLookDial(LookDial.Smoothing, -DeckStep);
            verbs["LookReset"] = () => ResetLookDials();

            verbs["NextPreset"] = () => StepPreset(1);
            verbs["PreviousPreset"] = () => StepPreset(-1);
            verbs["PresetDefault"] = () => ApplyPresetByName(DefaultProfileName, "deck");
            verbs["PresetNightRace"] = () => ApplyPresetByName("Night race", "deck");
            verbs["PresetDayRace"] = () => ApplyPresetByName("Day race", "deck");
            verbs["PresetEndurance"] = () => ApplyPresetByName("Endurance", "deck");
            verbs["PresetRally"] = () => ApplyPresetByName("Rally", "deck");
            verbs["DayNightAuto"] = () => ResumeDayNightAuto("deck");

            verbs["ModeAutoFX"] = () => SetOutputModeLive("AutoFX");
            verbs["ModeClassic"] = () => SetOutputModeLive("Classic");
            verbs["ModeLightCast"] = () => SetOutputModeLive("LightCast");
            verbs["CycleMode"] = () => CycleOutputMode();

            verbs["ToggleFlags"] = () => ToggleFlagsEnabled();
            verbs["TogglePitLimiter"] = () => TogglePitLimiterEnabled();
            verbs["ToggleResponseLab"] = () => ToggleResponseLabEnabled();
            verbs["ToggleDayResponse"] = () => ToggleDayResponseEnabled();

            verbs["TriggerPointUp"] = () => NudgeResponseDial(ResponseDial.TriggerPoint, DeckStep);
            verbs["TriggerPointDown"] = () => NudgeResponseDial(ResponseDial.TriggerPoint, -DeckStep);
            verbs["FullBrightUp"] = () => NudgeResponseDial(ResponseDial.FullBright, DeckStep);
            verbs["FullBrightDown"] = () => NudgeResponseDial(ResponseDial.FullBright, -DeckStep);
            verbs["SwingSpeedUp"] = () => NudgeResponseDial(ResponseDial.SwingSpeed, DeckStep);
            verbs["SwingSpeedDown"] = () => NudgeResponseDial(ResponseDial.SwingSpeed, -DeckStep);
            verbs["SustainUp"] = () => NudgeResponseDial(ResponseDial.Sustain, DeckStep);
            verbs["SustainDown"] = () => NudgeResponseDial(ResponseDial.Sustain, -DeckStep);
            verbs["DayBrightnessUp"] = () => NudgeResponseDial(ResponseDial.DayBrightness, DeckStep);
            verbs["DayBrightnessDown"] = () => NudgeResponseDial(ResponseDial.DayBrightness, -DeckStep);
            verbs["DayContrastUp"] = () => NudgeResponseDial(ResponseDial.DayContrast, DeckStep);
            verbs["DayContrastDown"] = () => NudgeResponseDial(ResponseDial.DayContrast, -DeckStep);
            verbs["ReLevelSpeedUp"] = () => NudgeResponseDial(ResponseDial.ReLevelSpeed, DeckStep);
            verbs["ReLevelSpeedDown"] = () => NudgeResponseDial(ResponseDial.ReLevelSpeed, -DeckStep);

            verbs["CaptureWindshieldFrame"] = () => CaptureWindshieldFrame();
            verbs["ToggleSampleOverlay"] = () => ToggleSampleOverlay();
            verbs["ToggleTestSweep"] = () => SetTestSweep(!_testSweepOn);
            verbs["ResetCarMask"] = () => ResetCockpitLearning(CurrentGame, CurrentCar);
            verbs["ResetOutput"] = () => ReclaimOutput();

            foreach (KeyValuePair<string, Action> entry in verbs)
            {
                // run is a loop-local copy, so each SimHub action invokes its own verb.
                Action run = entry.Value;
                this.AddAction(entry.Key, (manager, action) => run(), null);
            }

            SimHub.Logging.Current.Info(string.Format("[BrilaZo] {0} bindable actions registered", verbs.Count));
        }
    }
}
