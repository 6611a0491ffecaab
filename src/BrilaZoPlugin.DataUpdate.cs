/*
 * Drives the lights from live game data and learns per-car capture masks while the player drives.
 * Each `DataUpdate` tick reads the game state, pushes proximity, flags, pit limiter and motion to
 * `SimuLight`, and reloads the per-car profiles when the game/car key changes. It then runs small
 * armed/learning state machines for the Auto FX snapshot, interior colour promotion, interior
 * mask, cockpit weights and windshield mask, each keyed by that game/car key. `ApplyLightRefit`
 * and `ApplyBarFit` recompute segment azimuths across the configured FOV. `End` and the overlay
 * helpers marshal window work onto the WPF dispatcher and persist settings.
 */
using System;
using System.Collections.Generic;
using GameReaderCommon;
using RendaTro.Interop;
using SimHub.Plugins;
using Newtonsoft.Json;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Controls;
using RendaTro.UI;
using System.Drawing;

namespace RendaTro
{
    public partial class BrilaZoPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        // ---- Light refit / bar fit --------------------------------------

        /// <summary>Spread the connected lights across the whole FOV when some devices are offline.</summary>
        private bool ApplyLightRefit(HashSet<string> liveDevices, string missingNames)
        {
            // Without a takeover there are no regions to re-aim, so the refit reports that it did
            // nothing.
            if (!SimuLight.IsTakenOver) return false;
            var all = SimuLight.GetRegions().OrderBy(r => r.EffectIndex).ToList();
            var live = all.Where(r => liveDevices.Contains(DeviceIdOfTarget(r.TargetId))).ToList();
            // A refit only happens when some lights, but not all, are offline; with none or all
            // connected the method returns false and leaves the azimuths alone.
            if (live.Count == 0 || live.Count == all.Count) return false;

            var keys = new List<string>();
            var byKey = new Dictionary<string, List<RegionInfo>>(StringComparer.OrdinalIgnoreCase);
            var defaultAz = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            for (int idx = 0; idx < live.Count; idx++)
            {
                var r = live[idx];
                var group = Settings.Groups.FirstOrDefault(g => g.Members != null
                    && g.Members.Any(m => string.Equals(m, r.TargetId, StringComparison.OrdinalIgnoreCase)));
                // A collapsed group moves as one unit; an expanded one keeps its members apart.
                string groupKey = group != null && group.Expanded ? r.TargetId : (group?.Id ?? r.TargetId);
                if (!byKey.TryGetValue(groupKey, out var list))
                {
                    keys.Add(groupKey);
                    byKey[groupKey] = list = new List<RegionInfo>();
                    // The fallback azimuth comes from the index of the group's first live region,
                    // spread from -60° to +60°. For example, with 5 live regions, idx 0 gives
                    // -60°, idx 2 gives 0° and idx 4 gives +60°; a single live region sits at 0°.
                    double t = live.Count <= 1 ? 0.5 : (double)idx / (live.Count - 1);
                    defaultAz[groupKey] = -60.0 + 120.0 * t;
                }
                list.Add(r);
            }

            // Units are ordered left to right by a saved placement angle when one exists,
            // otherwise by the fallback above; only this order is kept, not the angle itself.
            var order = keys.OrderBy(k =>
            {
                var placement = Settings.Placements.FirstOrDefault(p => string.Equals(p.Key, k, StringComparison.OrdinalIgnoreCase));
                if (placement == null) return defaultAz[k];
                // The placement angle is atan2(X, -Y) in degrees plus its rotation. For example,
                // X=1, Y=-1 gives 45° before rotation.
                return Math.Atan2(placement.X, -placement.Y) * 180.0 / Math.PI + placement.Rotation;
            }).ToList();

            double fov = Settings?.LightCast2?.Fov ?? Settings?.Immersion?.Fov ?? 176.0;
            // Each unit gets an equal share of the FOV. For example, with 176° and 4 units each
            // slice is 44°, and the first centre is -88 + 0.5·44 = -66°.
            double slice = fov / order.Count;
            var azimuths = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            for (int u = 0; u < order.Count; u++)
            {
                double center = -fov / 2.0 + (u + 0.5) * slice;
                // Members of one unit are placed by the horizontal centre of their capture
                // rectangle, then by segment index, so the leftmost sample area gets the leftmost
                // azimuth.
                var members = byKey[order[u]].OrderBy(r => r.RX + r.RW / 2.0).ThenBy(r => r.SegIndex).ToList();
                for (int x = 0; x < members.Count; x++)
                {
                    // Members split their unit's slice evenly around its centre. For example, with
                    // 2 members in a 44° slice the offsets are -11° and +11°; a lone member sits
                    // exactly on the centre.
                    double offset = members.Count > 1 ? ((x + 0.5) / members.Count - 0.5) * slice : 0.0;
                    azimuths[members[x].TargetId] = center + offset;
                }
            }
            SimuLight.SetSegmentAzimuths(azimuths);
            NoteFxAzimuths(azimuths);
            LightRefitStatus = string.Format("{0} of {1} lights connected — spread across the whole screen (missing: {2})",
                live.Count, all.Count, missingNames);
            SimHub.Logging.Current.Info(string.Format("[BrilaZo] Light refit ON: {0} connected units × {1:F1}° slices (FOV {2:F1}°); missing: {3}",
                order.Count, slice, fov, missingNames));
            return true;
        }

        /// <summary>Scale each bar's azimuths down so its outermost light stays inside the FOV.</summary>
        private void ApplyBarFit(List<RegionInfo> ordered, Dictionary<string, double> dict)
        {
            var settings = Settings;
            // Clearing the last log text when the feature is off makes the summary log again as
            // soon as it is switched back on.
            if (settings == null || settings.AutoFx?.FitBarsToScreen != true)
            {
                _lastBarFitLog = null;
                return;
            }
            double halfFov = (Settings?.LightCast2?.Fov ?? Settings?.Immersion?.Fov ?? 176.0) / 2.0;
            // An FOV of 2° or less is treated as unusable; the method returns here without
            // touching the log text.
            if (halfFov <= 1.0) return;

            var fits = new List<string>();
            foreach (var bar in ordered.GroupBy(r => r.BarIndex))
            {
                double outermost = 0.0;
                foreach (var r in bar)
                {
                    // Regions with no entry in the dictionary are skipped both when measuring and
                    // when scaling.
                    if (dict.TryGetValue(r.TargetId, out double az))
                        outermost = Math.Max(outermost, Math.Abs(az));
                }
                // Bars are only ever shrunk, never widened, and every azimuth in a bar is scaled
                // by the same factor so their spacing stays proportional. For example, with a half
                // FOV of 88° and an outermost light at 110°, the scale is 0.8, so 110° becomes 88°
                // and 55° becomes 44°.
                if (outermost > halfFov)
                {
                    double scale = halfFov / outermost;
                    foreach (var r in bar)
                    {
                        if (dict.TryGetValue(r.TargetId, out double az))
                            dict[r.TargetId] = az * scale;
                    }
                    fits.Add(string.Format("B{0} ×{1:F2} (outermost {2:F0}°→{3:F0}°)", bar.Key, scale, outermost, halfFov));
                }
            }
            string summary = fits.Count == 0 ? "no bar overflows the FOV" : string.Join(", ", fits);
            // This logs only when the result changes, so a stable configuration writes a single
            // line rather than one per call.
            if (summary != _lastBarFitLog)
            {
                _lastBarFitLog = summary;
                SimHub.Logging.Current.Info("[BrilaZo] Bar fit ON: " + summary);
            }
        }

        private static IEnumerable<RegionInfo> ToRegionInfos(IEnumerable<RegionMapping> mappings)
        {
            // A null input yields an empty sequence; only the target Id and the rectangle are
            // copied, and every other `RegionInfo` field keeps its default.
            if (mappings == null) return Enumerable.Empty<RegionInfo>();
            return mappings.Select(m => new RegionInfo { TargetId = m.TargetId, RX = m.RX, RY = m.RY, RW = m.RW, RH = m.RH });
        }

        // ---- Per-tick game data -----------------------------------------

        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            FeedDashboardsGate(ref data);

            double proxTarget = 0.0;
            int flags = 0;
            bool pitLimiter = false;
            var d = data.NewData;
            // "Live" excludes a paused game, whereas the data-received flag below and `liveCode`
            // ignore pause.
            bool gameLive = data.GameRunning && !data.GamePaused && d != null;
            _gameLive = gameLive;
            int liveCode = data.GameRunning && d != null ? 1 : 0;
            // The received/none message is written only when the 1/0 state flips, not on every
            // tick.
            if (liveCode != _simHubDataLogged)
            {
                _simHubDataLogged = liveCode;
                SimHub.Logging.Current.Info(data.GameRunning && d != null
                    ? "[BrilaZo] Game data: receiving from " + (data.GameName ?? "?")
                    : string.Format("[BrilaZo] Game data: none (SimHub is set to {0}, GameRunning={1})",
                        data.GameName ?? pluginManager?.GameName ?? "?", data.GameRunning));
            }
            _simHubDataLive = data.GameRunning && d != null;
            _simHubGameName = data.GameName ?? pluginManager?.GameName;
            // The day/night logic receives a speed of 0 whenever the game is not live, which also
            // covers a null `d`.
            UpdateDayNightPreset(pluginManager, data.GameName ?? pluginManager?.GameName,
                gameLive ? d.SpeedKmh : 0.0, gameLive, data.GameRunning);

            if (data.GameRunning && d != null)
            {
                // A spotter car alongside forces proximity straight to 0. Otherwise the proximity
                // is (gap - 1) / 2 clamped to 0..1. For example, a gap of 2 gives 0.5, a gap of 1
                // or less gives 0, and a gap of 3 or more (or no opponent, giving +infinity) gives
                // 1.
                if (d.SpotterCarLeft > 0 || d.SpotterCarRight > 0)
                    proxTarget = 0.0;
                else
                    proxTarget = Clamp01((NearestOpponentGapSeconds(d.Opponents) - 1.0) / 2.0);

                // Flags and the pit limiter are read only while unpaused, so a pause sends 0 and
                // false and the lights drop those effects.
                if (gameLive)
                {
                    // Each flag sets its own bit. For example, yellow plus blue gives 1 | 2 = 3.
                    if (d.Flag_Yellow > 0) flags |= 1;
                    if (d.Flag_Blue > 0) flags |= 2;
                    if (d.Flag_Green > 0) flags |= 4;
                    if (d.Flag_White > 0) flags |= 8;
                    if (d.Flag_Orange > 0) flags |= 16;
                    if (d.Flag_Black > 0) flags |= 32;
                    if (d.Flag_Checkered > 0) flags |= 64;
                    pitLimiter = d.PitLimiterOn > 0;
                }
            }

            // These four calls run on every tick, including with no game running, so the defaults
            // clear any earlier effect.
            SimuLight?.SetProximity(proxTarget);
            SimuLight?.SetFlagStates(flags);
            SimuLight?.SetPitLimiterState(pitLimiter);
            SimuLight?.SetMovingState(gameLive && d.SpeedKmh > 5.0);

            // Teach the interior only while the car moves and the game window is in front.
            bool gameInFront = GameWindowInForeground(data.GameName ?? pluginManager?.GameName);
            bool moving = gameLive && d.SpeedKmh > 5.0;
            SimuLight?.SetInteriorTeachAllowed(moving && gameInFront);
            // While the car moves with another window in front, the foreground process name is
            // kept here; in every other case it is cleared to null.
            _teachHoldProcName = moving && !gameInFront ? _fgProcName : null;

            string game = data.GameName ?? pluginManager?.GameName;
            string car = d?.CarModel;
            // The key has the form "game::car", with "?" for a missing part; every per-car state
            // machine below compares against it.
            string key = (game ?? "?") + "::" + (car ?? "?");
            if (key != _lastGlassKey)
            {
                // This must run before `CurrentGame`/`CurrentCar` are reassigned, because it
                // stores the running interior learn under the car that was just left; moving it
                // later would file that learn under the new car.
                SaveInteriorColorLearned(CurrentGame, CurrentCar);
                _lastGlassKey = key;
                CurrentGame = game;
                CurrentCar = car;
                // The last-driven car is recorded only when a car name is known, so menus without
                // a car do not overwrite it.
                if (!string.IsNullOrEmpty(car))
                {
                    Settings.LastDrivenGame = game;
                    Settings.LastDrivenCar = car;
                }
                AutoGlassStatus = null;
                ApplyInteriorColorProfile(game, car);
                ApplyGlassProfile(game, car);
                ApplyInteriorProfile(game, car);
                ApplyCockpitProfile(game, car);
                ApplyVehicleLightCast(game, car);
                ApplyVehicleLightCast2(game, car);
            }
            ApplyCaptureShapeChange(game, car, key);

            // ---- Auto FX snapshot: taken once per car after the game has settled in front.
            if (data.GameRunning && !_afxWasRunning)
            {
                // Every write to the `_afxShot*` fields here happens under `_afxShotLock`.
                lock (_afxShotLock)
                {
                    _afxShotKey = null;
                }
                _afxShotArmTicks = 0;
            }
            _afxWasRunning = data.GameRunning;

            if (moving && gameInFront && car != null)
            {
                bool needShot;
                lock (_afxShotLock)
                {
                    // A snapshot is needed whenever the stored key differs from the current one,
                    // compared case-insensitively.
                    needShot = !string.Equals(_afxShotKey, key, StringComparison.OrdinalIgnoreCase);
                }
                if (!needShot)
                {
                    _afxShotArmTicks = 0;
                }
                else if (++_afxShotArmTicks >= AfxShotSettleTicks)
                {
                    _afxShotArmTicks = 0;
                    if (SimuLight != null && SimuLight.TryCopyPreviewFrame(1280, out byte[] bgra, out int w, out int h))
                    {
                        lock (_afxShotLock)
                        {
                            _afxShotBgra = bgra;
                            _afxShotW = w;
                            _afxShotH = h;
                            _afxShotScreens = CaptureScreens;
                            _afxShotKey = key;
                            _afxShotGame = game;
                            _afxShotCar = car;
                            // The sequence number is bumped on every stored snapshot, which gives
                            // each one a distinct value.
                            _afxShotSeq++;
                        }
                        SimHub.Logging.Current.Info(string.Format("[BrilaZo] Auto FX snapshot auto-captured ({0}x{1}) for {2} / {3}.",
                            w, h, game, car));
                        PersistAutoFxShot(bgra, w, h, game, car);
                    }
                }
            }
            else
            {
                _afxShotArmTicks = 0;
            }

            // ---- Interior colour: promote a matured learn from Default to Learned once per car.
            if (++_interiorPromoteTick >= 60)
            {
                _interiorPromoteTick = 0;
                if (!string.IsNullOrEmpty(car) && SimuLight != null && SimuLight.InteriorLearnMature)
                {
                    var profile = FindGlassProfile(game, car);
                    string source = profile?.InteriorSource ?? "Default";
                    // Promotion happens once per car and only from "Default". A profile already
                    // marked as auto-promoted is never switched again, even if its source is later
                    // set back to "Default".
                    if (profile?.InteriorAutoPromoted != true
                        && string.Equals(source, "Default", StringComparison.OrdinalIgnoreCase))
                    {
                        // A car without a profile gets a new one here so the promotion can be
                        // saved.
                        if (profile == null)
                        {
                            if (Settings.VehicleProfiles == null)
                                Settings.VehicleProfiles = new List<VehicleProfile>();
                            profile = new VehicleProfile { Game = game, Car = car };
                            Settings.VehicleProfiles.Add(profile);
                        }
                        profile.InteriorSource = "Learned";
                        profile.InteriorAutoPromoted = true;
                        SimuLight.SetInteriorSource("Learned");
                        this.SaveCommonSettings("GeneralSettings", Settings);
                        SimHub.Logging.Current.Info("[BrilaZo] Interior colour matured for '" + car + "' — switched Default (black) -> Learned");
                    }
                }
            }

            // ---- Background interior learn (LightCast2 output).
            if (SimuLight != null && Settings != null && Settings.AutoLearnInterior
                && string.Equals(_outputMode, "LightCast2", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(car))
            {
                // The interior learn arms once per key, and only while the car has no saved
                // interior mask; returning to the same key does not re-arm it.
                if (key != _autoInteriorKey && FindGlassProfile(game, car)?.InteriorMask == null)
                {
                    _autoInteriorKey = key;
                    _autoInteriorArmed = true;
                }
                // Unlike the Auto FX learn below, this start does not require the game window to
                // be in front.
                if (_autoInteriorArmed && moving && !SimuLight.InteriorLearnInProgress)
                {
                    _autoInteriorArmed = false;
                    _autoInteriorLearnKey = key;
                    SimuLight.BeginInteriorLearn(15.0);
                }
                // The learn key ties the result to the car that started it, so a mask finished
                // after switching cars is not saved under the new car. It is also saved only if no
                // mask has appeared in the meantime.
                if (_autoInteriorLearnKey == key && SimuLight.TryGetLearnedInteriorMask(out bool[] interiorMask) && interiorMask != null)
                {
                    if (FindGlassProfile(game, car)?.InteriorMask == null)
                    {
                        SaveInteriorProfile(game, car, interiorMask, null, null, null, null);
                        _autoInteriorLearnKey = null;
                    }
                }
            }

            // ---- Auto FX cockpit mask learn (first learn, session refresh, rolling refresh).
            if (SimuLight != null && Settings != null
                && string.Equals(_outputMode, "AutoFX", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(car))
            {
                // A learn started for another car no longer belongs to this one; drop its key so
                // this car's learns and refreshes can run, and let the other car arm again later.
                if (_autoCockpitLearnKey != null && _autoCockpitLearnKey != key)
                {
                    _autoCockpitLearnKey = null;
                    _autoCockpitKey = null;
                }
                if (key != _autoCockpitKey && !HasCurrentCockpitMask(game, car))
                {
                    _autoCockpitKey = key;
                    _autoCockpitArmed = true;
                    _autoCockpitRefreshing = false;
                    AutoGlassStatus = "Auto FX armed — drive this car and I'll learn its dashboard.";
                    SimHub.Logging.Current.Info("[BrilaZo] Auto FX: armed for '" + car + "' (no saved weights)");
                }

                // `d` is non-null here because `car` came from `d?.CarModel` and the block
                // requires a non-empty car. The session key adds track and session type to the
                // game/car key.
                string sessionKey = key + "::" + (d.TrackId ?? "?") + "::" + (d.SessionTypeName ?? "?");
                if (sessionKey != _lastSessionKey)
                {
                    // The first session seen only records the key; it neither resumes the
                    // automatic day/night mode nor refreshes the mask.
                    bool firstSession = _lastSessionKey == null;
                    _lastSessionKey = sessionKey;
                    if (!firstSession) ResumeDayNightAuto("session changed");
                    // A session change refreshes an existing mask only when no learn is armed,
                    // pending or running.
                    if (!firstSession && !_autoCockpitArmed && !SimuLight.InteriorLearnInProgress
                        && _autoCockpitLearnKey == null && HasCurrentCockpitMask(game, car))
                    {
                        _autoCockpitArmed = true;
                        _autoCockpitRefreshing = true;
                        SimHub.Logging.Current.Info("[BrilaZo] Auto FX: session changed — refreshing the mask for '" + car + "'");
                    }
                }

                if (!_autoCockpitArmed && !SimuLight.InteriorLearnInProgress && _autoCockpitLearnKey == null && moving)
                {
                    // A rolling refresh is armed while driving once more than 10 minutes have
                    // passed since the last completed or abandoned learn, provided a mask already
                    // exists.
                    if ((DateTime.UtcNow - _lastCockpitLearnUtc).TotalMinutes > 10.0 && HasCurrentCockpitMask(game, car))
                    {
                        _autoCockpitArmed = true;
                        _autoCockpitRefreshing = true;
                        SimHub.Logging.Current.Info("[BrilaZo] Auto FX: rolling refresh of the mask for '" + car + "'");
                    }
                }

                // Starting the cockpit learn also requires the game window to be in front, so
                // captures of other windows do not feed it.
                if (_autoCockpitArmed && moving && gameInFront && !SimuLight.InteriorLearnInProgress)
                {
                    _autoCockpitArmed = false;
                    _autoCockpitLearnKey = key;
                    SimuLight.BeginInteriorLearn(15.0);
                    // Refreshes run silently; only a first learn updates the status text.
                    if (!_autoCockpitRefreshing)
                        AutoGlassStatus = "Learning the dashboard… keep driving (~15 s).";
                    SimHub.Logging.Current.Info("[BrilaZo] Auto FX: background learn started for '" + car + "'");
                }

                if (_autoCockpitLearnKey == key && SimuLight.TryGetLearnedCockpitWeights(out byte[] weights, out _, out _) && weights != null)
                {
                    if (_autoCockpitRefreshing || !HasCurrentCockpitMask(game, car))
                    {
                        // A learn counts as usable when at least 200 weights exceed 24.
                        int blocks = 0;
                        foreach (byte b in weights)
                        {
                            if (b > 24) blocks++;
                        }
                        if (blocks >= 200)
                        {
                            SaveCockpitProfile(game, car, weights, null);
                            SaveInteriorColorLearned(game, car);
                            _lastCockpitLearnUtc = DateTime.UtcNow;
                            _autoCockpitLearnKey = null;
                            if (_autoCockpitRefreshing)
                            {
                                _autoCockpitRefreshing = false;
                                SimHub.Logging.Current.Info(string.Format("[BrilaZo] Auto FX: mask refreshed for '{0}' ({1} blocks)", car, blocks));
                            }
                            else
                            {
                                AutoGlassStatus = "Auto FX learned and saved for this car.";
                                SimHub.Logging.Current.Info(string.Format("[BrilaZo] Auto FX: learned + saved for '{0}' ({1} blocks)", car, blocks));
                            }
                        }
                        else if (_autoCockpitRefreshing)
                        {
                            // A sparse refresh keeps the mask the car already has.
                            _autoCockpitLearnKey = null;
                            _autoCockpitRefreshing = false;
                            _lastCockpitLearnUtc = DateTime.UtcNow;
                            SimHub.Logging.Current.Info(string.Format("[BrilaZo] Auto FX: refresh too sparse ({0} blocks) for '{1}' — kept the old mask", blocks, car));
                        }
                        else
                        {
                            // A sparse first learn is re-armed, so it starts again on the next
                            // moving, in-front tick.
                            _autoCockpitLearnKey = null;
                            _autoCockpitArmed = true;
                            AutoGlassStatus = "Auto FX learn was too sparse — will retry as you keep driving.";
                            SimHub.Logging.Current.Info(string.Format("[BrilaZo] Auto FX: learn too sparse ({0} blocks) for '{1}' — re-armed", blocks, car));
                        }
                    }
                }
            }

            // ---- Background windshield learn (LightCast output).
            if (SimuLight != null && Settings != null && Settings.AutoLearnGlass
                && string.Equals(_outputMode, "LightCast", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(car))
            {
                // The windshield learn arms once per key, and only while the car has no saved
                // glass mask.
                if (key != _autoGlassKey && FindGlassProfile(game, car)?.GlassMask == null)
                {
                    _autoGlassKey = key;
                    _autoGlassArmed = true;
                    AutoGlassStatus = "Auto-learn armed — drive this car and I'll map its windshield.";
                    SimHub.Logging.Current.Info("[BrilaZo] AutoGlass: armed for '" + car + "' (no saved glass mask)");
                }
                if (_autoGlassArmed && moving && !SimuLight.GlassLearnInProgress)
                {
                    _autoGlassArmed = false;
                    _autoGlassLearnKey = key;
                    SimuLight.BeginGlassLearn(20.0);
                    AutoGlassStatus = "Mapping the windshield… keep driving (~20 s).";
                    SimHub.Logging.Current.Info("[BrilaZo] AutoGlass: background learn started (15 moving s) for '" + car + "'");
                }
                if (_autoGlassArmed || _autoGlassLearnKey == key)
                {
                    // While armed or learning, this diagnostic line is written at most every 2000
                    // ms of `Environment.TickCount`.
                    if (Environment.TickCount - _autoGlassDiagTick > 2000)
                    {
                        _autoGlassDiagTick = Environment.TickCount;
                        SimHub.Logging.Current.Info(string.Format("[BrilaZo] AutoGlass: '{0}' armed={1} live={2} speed={3:F0} learning={4} ready={5}",
                            car, _autoGlassArmed, gameLive, d?.SpeedKmh, SimuLight.GlassLearnInProgress, SimuLight.TryGetLearnedGlassMask(out _)));
                    }
                }
                if (_autoGlassLearnKey == key && SimuLight.TryGetLearnedGlassMask(out bool[] glassMask) && glassMask != null)
                {
                    if (FindGlassProfile(game, car)?.GlassMask == null)
                    {
                        // A failed save re-arms the learn so the windshield is mapped again.
                        bool saved = SaveAutoGlassProfile(game, car, glassMask);
                        _autoGlassLearnKey = null;
                        if (!saved) _autoGlassArmed = true;
                    }
                }
            }
        }

        private static double NearestOpponentGapSeconds(List<Opponent> opponents)
        {
            // Null entries, the player, disconnected cars and cars without a gap are ignored. The
            // absolute value is used, so a car ahead or behind counts the same, and no qualifying
            // opponent leaves +infinity.
            double nearest = double.PositiveInfinity;
            if (opponents == null) return nearest;
            foreach (var o in opponents)
            {
                if (o != null && !o.IsPlayer && o.IsConnected)
                {
                    double? gap = o.RelativeGapToPlayer;
                    if (gap.HasValue)
                    {
                        double abs = Math.Abs(gap.Value);
                        if (abs < nearest) nearest = abs;
                    }
                }
            }
            return nearest;
        }

        /// <summary>
        /// A NaN input fails both comparisons and is returned unchanged.
        /// </summary>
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
                // Clearing the flag before the join stops the capture loop; the join waits at most
                // 500 ms.
                _captureRunning = false;
                _captureThread?.Join(500);
                _updates?.Dispose();
                StopDashboards();
                _licence?.Dispose();
                _deckBridge?.Dispose(); _deckBridge = null;
                // Persist the in-flight interior learn before giving back the hardware.
                SaveInteriorColorLearned(CurrentGame, CurrentCar);
                SimuLight?.SetTakeover(false);
                // The overlay is closed on the UI thread with a synchronous `Invoke`. An exception
                // in any step skips the remaining steps, but the settings save below still runs
                // because it sits outside the try.
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    _overlay?.Close();
                    _overlay = null;
                });
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("[BrilaZo] Cleanup failed");
                SimHub.Logging.Current.Error(ex);
            }

            // Save settings
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        // ---- Sample Overlay & Auto FX sampling (overlay tools, no monitoring) ----

        /// <summary>Whether the sample overlay is currently on (drives the Sample button highlight).</summary>
        public bool SampleOverlayOn => _overlayOn;

        /// <summary>The user's saved presentation (InPlace/Thumbnail) used whenever the overlay turns on.</summary>
        public RendaTro.UI.OverlayMode OverlayModePref =>
            string.Equals(Settings?.OverlayMode, "Thumbnail", StringComparison.OrdinalIgnoreCase)
                ? RendaTro.UI.OverlayMode.Thumbnail : RendaTro.UI.OverlayMode.InPlace;

        /// <summary>Turn the sample overlay (slab) ON/OFF, same as the Sample button. Thread-agnostic.</summary>
        public void SetSampleOverlay(bool on)
        {
            var app = Application.Current;
            // With no WPF dispatcher, the method returns without changing `_overlayOn`.
            if (app?.Dispatcher == null) return;
            app.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (on)
                    {
                        // The window is created on first use and reused on later activations;
                        // turning the overlay off only deactivates it.
                        if (_overlay == null) _overlay = new RendaTro.UI.OverlayWindow(SimuLight);
                        _overlay.Activate(OverlayModePref);
                    }
                    else
                    {
                        _overlay?.Deactivate();
                    }
                }
                catch (Exception ex) { SimHub.Logging.Current.Warn("[BrilaZo] Sample overlay toggle failed: " + ex.Message); }
            });
            // The flag is set after the synchronous `Invoke`, and it is set even if the toggle
            // logged a failure.
            _overlayOn = on;
        }

        /// <summary>Toggle the sample overlay.</summary>
        public void ToggleSampleOverlay() => SetSampleOverlay(!_overlayOn);

        /// <summary>Re-apply the saved Auto FX params; persist=false skips saving the settings.</summary>
        public void ApplyAutoFx(bool persist = true)
        {
            // A missing `AutoFx` block is replaced by defaults, which are stored in the settings
            // before being applied.
            SimuLight?.SetAutoFxParams(Settings.AutoFx ?? (Settings.AutoFx = RendaTro.Interop.AutoFxParams.CreateDefault()));
            if (persist) this.SaveCommonSettings("GeneralSettings", Settings);
        }

        public void ApplyColor()
        {
            // A missing `Color` block is created with defaults, then applied and always saved.
            SimuLight?.SetColorParams(Settings.Color ?? (Settings.Color = RendaTro.Interop.ColorParams.CreateDefault()));
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>Change how the overlay is presented and switch it live.</summary>
        public void SetOverlayMode(RendaTro.UI.OverlayMode mode)
        {
            if (Settings != null)
            {
                Settings.OverlayMode = mode.ToString();
                this.SaveCommonSettings("GeneralSettings", Settings);
            }
            // The live window switches only while the overlay is on; otherwise the saved
            // preference takes effect on the next activation.
            if (_overlay != null && _overlayOn)
                Application.Current?.Dispatcher?.Invoke(() => _overlay.Mode = mode);
        }

        /// <summary>
        /// A new settings control is built on each call and given this plugin instance.
        /// </summary>
        public Control GetWPFSettingsControl(PluginManager pluginManager) => new RendaTro.UI.SettingsControl(this);
    }
}
