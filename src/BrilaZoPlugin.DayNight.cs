/*
 * Chooses day or night lighting presets from game telemetry and lays out the lights around the
 * driver from the screen layout, the field of view and which devices are connected. Each frame,
 * UpdateDayNightPreset finds and polls the clock and headlight properties, advances the slow
 * picture trackers, and then votes. It applies a preset only after the vote has held for a
 * confirmation window. All of this state lives in the shared _dn fields. UpdateImmersionLayout
 * turns placements into per-segment azimuths and then reapplies any active device refit.
 * CheckLightRoster (every 2 s) and TryFirstRunAutoSetup (every 3 s, until it is marked done) drive
 * that layout and the initial capture and placement choices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using GameReaderCommon;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using RendaTro.Interop;

namespace RendaTro
{
    public partial class BrilaZoPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        // Day/night presets switch on in-game signals, in this order: the in-game clock
        // (outside the twilight band around the day/night start times), then the headlights
        // (60 s after they last changed), then the picture darkness behind a moving car as
        // the fallback. A new side must hold for a confirmation window before it is applied.
        private void UpdateDayNightPreset(PluginManager pm, string game, double speedKmh, bool live, bool gameRunning)
        {
            var s = Settings;
            // When the feature is off, every confirmed, pending and smoothed value is reset, so
            // re-enabling starts with no side and re-seeds the picture trackers.
            if (s == null || !s.DayNightPresetsEnabled)
            {
                _dnSide = 0;
                _dnPendingSide = 0;
                _dnSlow = -1;
                _dnSkySlow = -1;
                _dnManualHold = false;
                DayNightStatus = "Off";
                return;
            }
            // This fires only on the not-running to running transition, because _dnWasRunning is
            // updated just after, so it runs once per game start.
            if (gameRunning && !_dnWasRunning)
                ResumeDayNightAuto("game started");
            _dnWasRunning = gameRunning;
            // While not live, nothing below runs, so _dnSlowUtc keeps its old stamp; the dt clamp
            // in AdvanceDayNightPicture keeps the first live frame from integrating over the gap.
            if (!live) return;

            DateTime now = DateTime.UtcNow;
            DiscoverDayNightProps(pm, game, now);
            PollDayNightProps(pm, now);
            // Below 5 km/h, the headlight and picture signals are ignored, and the picture
            // trackers stop advancing.
            bool moving = speedKmh >= 5;
            AdvanceDayNightPicture(moving, now);

            // Votes use the side encoding 0 = none, 1 = day, 2 = night.
            int clockVote = 0;
            bool twilight = false;
            if (_dnClockMinutes >= 0)
                clockVote = DayNightClockSide(s, _dnClockMinutes, out twilight);

            int lightsVote = 0;
            // The headlights count only when the clock gave no vote and the state has been
            // unchanged for 60 s. For example, lights switched on at 20:00:00 vote night from
            // 20:01:00.
            if (clockVote == 0 && _dnLightsOn >= 0 && moving
                && (now - _dnLightsSinceUtc).TotalSeconds >= 60)
                lightsVote = _dnLightsOn == 1 ? 2 : 1;

            // Sky-only games vote night on low sky brightness, while the others vote night on high
            // scene darkness. Values between the two thresholds vote 0, which gives a hysteresis
            // band.
            bool skyOnly = game != null && Array.IndexOf(DayNightSkyOnlyGames, game) >= 0;
            int pictureVote = 0;
            if (clockVote == 0 && lightsVote == 0 && moving)
            {
                if (skyOnly)
                    pictureVote = _dnSkySlow < 0 ? 0
                        : _dnSkySlow <= DayNightSkyNightThreshold ? 2
                        : _dnSkySlow >= DayNightSkyDayThreshold ? 1 : 0;
                else
                    pictureVote = _dnSlow < 0 ? 0
                        : _dnSlow >= DayNightNightThreshold ? 2
                        : _dnSlow <= DayNightDayThreshold ? 1 : 0;
            }

            // Priority is clock, then headlights, then picture, so a lower source only decides
            // when every higher one abstains.
            int vote = clockVote != 0 ? clockVote : lightsVote != 0 ? lightsVote : pictureVote;
            string src = clockVote != 0 ? "clock"
                : lightsVote != 0 ? "lights"
                : pictureVote != 0 ? (skyOnly ? "sky" : "picture")
                : twilight ? "twilight" : "none";
            // Headlights need no extra wait because they are already held for 60 s; the noisier
            // picture must hold for 30 s.
            double confirmSeconds = clockVote != 0 ? 5 : lightsVote != 0 ? 0 : 30;
            // Minutes are shown as hh:mm wrapped to 24 h. For example, 1505.5 gives
            // (int)(1505.5/60) % 24 = 1 and 1505 % 60 = 5, so the text is "01:05".
            string clockText = _dnClockMinutes >= 0
                ? string.Format("{0:00}:{1:00}", (int)(_dnClockMinutes / 60) % 24, (int)_dnClockMinutes % 60)
                : "n/a";
            string lightsText = _dnLightsOn < 0 ? "n/a" : _dnLightsOn == 1 ? "on" : "off";

            // once-a-minute signal dump
            if ((now - _dnDiagUtc).TotalSeconds >= 60)
            {
                _dnDiagUtc = now;
                SimHub.Logging.Current.Info(string.Format(
                    "[BrilaZo] day/night: src={0} clock={1}{2} lights={3} slow={4:F2} sky={5:F3} moving={6} side={7} vote={8}{9}",
                    src, clockText, twilight ? "(twilight)" : "", lightsText, _dnSlow, _dnSkySlow, moving ? 1 : 0,
                    DayNightSideName(_dnSide), DayNightSideName(vote), _dnManualHold ? " MANUAL" : ""));
            }

            // A manual hold stops automatic switching, but the diagnostic dump above still runs,
            // so the logs keep showing what auto mode would have voted.
            if (_dnManualHold)
            {
                DayNightStatus = "Manual — " + _dnManualWhat;
                return;
            }

            if (src == "clock")
                DayNightStatus = "In-game clock " + clockText + " → " + DayNightSideName(vote);
            else if (src == "lights")
                DayNightStatus = "Headlights " + lightsText + " → " + DayNightSideName(vote);
            else if (src == "sky")
                DayNightStatus = string.Format("Sky brightness {0:F3} → {1}", _dnSkySlow, DayNightSideName(vote));
            else if (src == "picture")
                DayNightStatus = string.Format("Scene darkness {0:F2} → {1}", _dnSlow, DayNightSideName(vote));
            else if (src == "twilight")
                DayNightStatus = "In-game clock " + clockText + " (twilight) — waiting on headlights / the picture";
            else if (_dnClockMinutes < 0 && !moving)
                DayNightStatus = "Waiting for the car to move";
            else
                DayNightStatus = "No signal yet — holding";

            // Any abstaining or already-applied vote clears the pending side, so an interruption
            // restarts the confirmation window from zero.
            if (vote == 0 || vote == _dnSide)
            {
                _dnPendingSide = 0;
                return;
            }
            // A change of either side or source restarts the timer. With a 0 s window
            // (headlights), execution falls through and applies on this same call. For example, a
            // picture night vote first seen at t = 0 applies on the first call at t ≥ 30 s.
            if (_dnPendingSide != vote || _dnPendingSrc != src)
            {
                _dnPendingSide = vote;
                _dnPendingSrc = src;
                _dnPendingSinceUtc = now;
                if (confirmSeconds > 0) return;
            }
            else if ((now - _dnPendingSinceUtc).TotalSeconds < confirmSeconds)
            {
                return;
            }

            // The side is recorded even when the preset name is blank, so the same vote does not
            // try again every frame.
            _dnPendingSide = 0;
            _dnSide = vote;
            string preset = vote == 2 ? s.NightPresetName : s.DayPresetName;
            if (!string.IsNullOrWhiteSpace(preset))
            {
                ApplyPresetByName(preset, string.Format(
                    "day/night auto-switch, src={0} clock={1} lights={2} slow={3:F2} sky={4:F3}",
                    src, clockText, lightsText, _dnSlow, _dnSkySlow));
            }
        }

        // 1 = day, 2 = night, 0 = within the twilight band around either start time.
        private static int DayNightClockSide(RendaTroSettings s, double minutes, out bool twilight)
        {
            // Both start times are normalised into 0..1439 even when negative; for example, -60
            // becomes 1380.
            int nightStart = (s.DayNightNightStartMinutes % 1440 + 1440) % 1440;
            int dayStart = (s.DayNightDayStartMinutes % 1440 + 1440) % 1440;
            int band = Math.Max(0, s.DayNightTwilightMinutes);
            double t = (minutes % 1440 + 1440) % 1440;

            // Distances are measured around the 24 h circle. For example, t = 1430 and nightStart
            // = 10 give min(1420, 20) = 20 minutes.
            double toNight = Math.Abs(t - nightStart);
            toNight = Math.Min(toNight, 1440 - toNight);
            double toDay = Math.Abs(t - dayStart);
            toDay = Math.Min(toDay, 1440 - toDay);
            twilight = Math.Min(toNight, toDay) <= band;
            if (twilight) return 0;

            // Night is the arc from nightStart forward to dayStart. For example, with nightStart
            // 1200 and dayStart 360, nightLength = 600; t = 60 gives sinceNight = 300, which is
            // night, and t = 720 gives 960, which is day. When both starts are equal, nightLength
            // is 0 and the result is always day.
            double sinceNight = (t - nightStart + 1440) % 1440;
            double nightLength = (dayStart - nightStart + 1440) % 1440;
            return sinceNight < nightLength ? 2 : 1;
        }

        // Slow trackers of the scene darkness and sky brightness, advanced only while the car moves.
        private void AdvanceDayNightPicture(bool moving, DateTime now)
        {
            // Clearing the stamp when stopped means the first moving frame only re-stamps, so time
            // spent standing still is never blended in.
            if (!moving)
            {
                _dnSlowUtc = default(DateTime);
                return;
            }
            // A missing SimuLight reads as full daylight darkness 0. A sky value of -1 marks sky
            // brightness as unavailable.
            double night = SimuLight?.NightLevel ?? 0;
            double sky = SimuLight?.SkyLevel ?? -1;
            // The first moving frame seeds the darkness tracker with DayNightSlowSeed; the sky
            // tracker is seeded only if a sky reading exists.
            if (_dnSlow < 0)
            {
                _dnSlow = DayNightSlowSeed;
                if (sky >= 0) _dnSkySlow = 0.0375;
            }
            else if (_dnSlowUtc != default(DateTime))
            {
                // faster catch-up while no side is confirmed yet
                double tau = _dnSide == 0 ? 40 : DayNightSlowTauSeconds;
                // This is exponential smoothing with dt capped at 1 s. For example, with tau 40
                // and dt 0.5, k = 0.0125; _dnSlow 0.2 moving toward 1.0 becomes 0.21.
                double dt = Math.Min(1, Math.Max(0, (now - _dnSlowUtc).TotalSeconds));
                double k = Math.Min(1, dt / tau);
                _dnSlow += (night - _dnSlow) * k;
                if (sky >= 0)
                    _dnSkySlow = _dnSkySlow < 0 ? sky : _dnSkySlow + (sky - _dnSkySlow) * k;
            }
            _dnSlowUtc = now;
        }

        // Finds the in-game clock and headlights properties among the published SimHub properties.
        // Re-discovers on a game change, or once a minute while either source is still missing.
        private void DiscoverDayNightProps(PluginManager pm, string game, DateTime now)
        {
            if (pm == null || string.IsNullOrEmpty(game)) return;
            bool gameChanged = !string.Equals(game, _dnPropsGame, StringComparison.Ordinal);
            // Rescanning is skipped for the same game when both sources are known, or when the
            // last scan was under 60 s ago.
            if (!gameChanged
                && ((_dnClockProp != null && _dnLightsProp != null) || (now - _dnPropsUtc).TotalSeconds < 60))
                return;
            // A new game drops every clock and headlight value from the previous game, so stale
            // readings can't vote.
            if (gameChanged)
            {
                _dnPropsGame = game;
                _dnClockProp = null;
                _dnLightsProp = null;
                _dnClockRaw = double.NaN;
                _dnClockMax = 0;
                _dnClockTicked = false;
                _dnClockMinutes = -1;
                _dnLightsOn = -1;
            }
            // The stamp is set before the scan, so a failed scan is also retried only after 60 s,
            // unless the game changes.
            _dnPropsUtc = now;

            List<string> names;
            try
            {
                names = pm.GetAllPropertiesNames()?.ToList() ?? new List<string>();
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Warn("[BrilaZo] day/night: property discovery failed: " + ex.Message);
                return;
            }

            var clocks = new List<string>();
            var lights = new List<string>();
            foreach (string name in names)
            {
                // Names containing these substrings are never candidates, even if their suffix
                // matches.
                if (name.IndexOf("Replay", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Clockwise", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("TimeLeft", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Opponent", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                if (name.EndsWith(".SessionTimeOfDay", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".mTimeOfDay", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".TimeOfDay", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".Clock", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".clock", StringComparison.Ordinal))
                    clocks.Add(name);
                else if (name.EndsWith(".mHeadlights", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".Headlights", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".Headlight", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".LightsStage", StringComparison.OrdinalIgnoreCase))
                    lights.Add(name);
            }

            // raw game data first, then the shortest name
            Func<string, int> rank = n => (n.IndexOf("GameRawData", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 1000) + n.Length;
            string clockProp = clocks.OrderBy(rank).FirstOrDefault();
            // For iRacing games, no headlights source is ever chosen, so only the clock and the
            // picture can vote there.
            string lightsProp = game.IndexOf("IRacing", StringComparison.OrdinalIgnoreCase) >= 0
                ? null
                : lights.OrderBy(rank).FirstOrDefault();

            // Sources are logged only when they change, or on a game change, to keep the log quiet
            // during the 60 s rescans.
            if (clockProp != _dnClockProp || lightsProp != _dnLightsProp || gameChanged)
            {
                _dnClockProp = clockProp;
                _dnLightsProp = lightsProp;
                SimHub.Logging.Current.Info(string.Format(
                    "[BrilaZo] day/night sources for {0}: clock={1} lights={2} | clock candidates=[{3}] light candidates=[{4}] ({5} properties)",
                    game, clockProp ?? "none", lightsProp ?? "none",
                    string.Join(", ", clocks), string.Join(", ", lights), names.Count));
            }
        }

        // Reads the discovered sources once per second. The clock only counts once it has been
        // seen ticking and has not been frozen for more than 30 s.
        private void PollDayNightProps(PluginManager pm, DateTime now)
        {
            // Reads are throttled to once per second, independent of the discovery timer.
            if (pm == null || (now - _dnPropPollUtc).TotalSeconds < 1) return;
            _dnPropPollUtc = now;

            if (_dnClockProp != null)
            {
                double raw = DayNightReadDouble(pm, _dnClockProp);
                // An unreadable clock stops voting at once but keeps its last raw value, so
                // ticking detection continues when readings return.
                if (double.IsNaN(raw))
                {
                    _dnClockMinutes = -1;
                }
                else
                {
                    // The first reading only sets a baseline. _dnClockTicked turns true only after
                    // a change of more than 1e-6, so a clock that never moves never votes.
                    if (double.IsNaN(_dnClockRaw))
                    {
                        _dnClockRaw = raw;
                        _dnClockChangedUtc = now;
                    }
                    else if (Math.Abs(raw - _dnClockRaw) > 1e-6)
                    {
                        _dnClockRaw = raw;
                        _dnClockChangedUtc = now;
                        _dnClockTicked = true;
                    }
                    // The unit is inferred from the largest value seen: above 1440 it is seconds,
                    // above 24 it is minutes, and otherwise hours. For example, a 45000 maximum
                    // with raw 45000 gives 750 minutes, which is 12:30.
                    if (raw > _dnClockMax) _dnClockMax = raw;
                    // unit from the highest value seen: seconds, minutes or hours
                    double minutes = _dnClockMax > 1440 ? raw / 60 : _dnClockMax > 24 ? raw : raw * 60;
                    // A clock unchanged for more than 30 s, for example while paused, stops voting
                    // until it moves again.
                    bool ticking = _dnClockTicked && (now - _dnClockChangedUtc).TotalSeconds <= 30;
                    _dnClockMinutes = ticking && raw >= 0 ? minutes : -1;
                }
            }

            if (_dnLightsProp != null)
            {
                double value = DayNightReadDouble(pm, _dnLightsProp);
                // A LightsStage property counts as on from value 2 upward; the other headlight
                // properties count as on from 1.
                double onAt = _dnLightsProp.EndsWith("LightsStage", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
                int state = double.IsNaN(value) ? -1 : value >= onAt ? 1 : 0;
                // The timestamp moves only on a state change, which feeds the 60 s hold in the
                // headlights vote.
                if (state != _dnLightsOn)
                {
                    _dnLightsOn = state;
                    _dnLightsSinceUtc = now;
                }
            }
        }

        /// <summary>
        /// Bools map to 1 or 0, strings are parsed with the invariant culture, and other values are
        /// converted. Null, unparsable input or any exception yields NaN, which callers treat as
        /// unknown.
        /// </summary>
        private static double DayNightReadDouble(PluginManager pm, string prop)
        {
            try
            {
                object value = pm.GetPropertyValue(prop);
                if (value == null) return double.NaN;
                if (value is bool flag) return flag ? 1 : 0;
                if (value is string text)
                    return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : double.NaN;
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return double.NaN;
            }
        }

        public bool ApplyLayoutFov()
        {
            var fc = Settings?.FovCalc;
            var im = Settings?.Immersion;
            double fov;
            // This returns false when either settings block is missing or no FOV can be computed
            // from the layout.
            if (fc == null || im == null || !fc.TryComputeFov(out fov)) return false;
            // Manual trigger from the Layout FOV button, clamped to the 30-180° safety range.
            double clamped = Math.Max(30, Math.Min(180, fov));
            // It also returns false when the Immersion FOV is already within 0.05°, even if a
            // Light Cast FOV was updated.
            if (!SetDirectionalFov(clamped)) return false;
            SimHub.Logging.Current.Info($"[BrilaZo] Immersion/Light Cast FOV calibrated from screen layout: {clamped:F1}°");
            return true;
        }

        // Applies a FOV to Immersion and both Light Cast modes, each only when it actually moves.
        // Returns true only when the Immersion FOV changed.
        public bool SetDirectionalFov(double fovDeg)
        {
            var im = Settings?.Immersion;
            if (im == null || double.IsNaN(fovDeg)) return false;
            // The value is clamped again here because this method is also called directly, not
            // only from ApplyLayoutFov.
            double clamped = Math.Max(30, Math.Min(180, fovDeg));
            const double step = 0.05; // skip float dust so apply isn't re-run every probe tick
            var lc = Settings?.LightCast;
            // Each Light Cast mode is pushed to SimuLight independently and only when its own FOV
            // differs by at least the step.
            if (lc != null && Math.Abs(lc.Fov - clamped) >= step)
            {
                lc.Fov = clamped;
                SimuLight.SetLightCastParams(lc);
            }
            var lc2 = Settings?.LightCast2;
            if (lc2 != null && Math.Abs(lc2.Fov - clamped) >= step)
            {
                lc2.Fov = clamped;
                SimuLight.SetLightCast2Params(lc2);
            }
            if (Math.Abs(im.Fov - clamped) < step) return false;
            im.Fov = clamped;
            SimuLight.SetImmersionParams(im);
            return true;
        }

        public void UpdateImmersionLayout(bool log = true)
        {
            // Nothing is laid out unless SimuLight has taken over the lights; an empty region list
            // also leaves the current azimuths untouched.
            if (!SimuLight.IsTakenOver) return;

            // Order immersion segments to follow the screen capture left-to-right
            var regions = SimuLight.GetRegions();
            if (regions.Count == 0) return;

            // The EffectIndex order is the left-to-right order used for the even fallback spread
            // below.
            var sorted = regions.OrderBy(r => r.EffectIndex).ToList();
            int n = sorted.Count;

            // Azimuth = horizontal centre measured from straight ahead (-60°..+60°).
            // Honour placements the user configured in the screen mapper.
            double deckExpand = 0.0; // legacy deck fields retired
            // 'Sweep' follows the active output mode's fan
            double sweep;
            // Sweep comes from the active output mode's BarFan, defaulting to 30° when that
            // settings block is absent.
            if (string.Equals(_outputMode, "LightCast", StringComparison.OrdinalIgnoreCase)) sweep = Settings.LightCast?.BarFan ?? 30.0;
            else if (string.Equals(_outputMode, "LightCast2", StringComparison.OrdinalIgnoreCase)) sweep = Settings.LightCast2?.BarFan ?? 30.0;
            else sweep = Settings.Immersion?.BarFan ?? 30.0;
            double barSweep = Math.Max(deckExpand, sweep);

            // Position of each region within its collapsed group (left to right) and the group's size.
            var shareN = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var shareOrd = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Only collapsed groups with members are indexed. Members are ranked by horizontal
            // centre RX + RW/2, and then by SegIndex, to get each one's ordinal and the group
            // size.
            foreach (var grp in Settings.Groups)
            {
                if (grp.Members == null || grp.Members.Count == 0 || grp.Expanded) continue;
                var members = sorted
                    .Where(r => grp.Members.Any(m => string.Equals(m, r.TargetId, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(r => r.RX + r.RW / 2.0).ThenBy(r => r.SegIndex).ToList();
                for (int ord = 0; ord < members.Count; ord++)
                {
                    shareOrd[members[ord].TargetId] = ord;
                    shareN[members[ord].TargetId] = members.Count;
                }
            }
            var az = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var specs = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < n; i++)
            {
                var r = sorted[i];
                // An expanded group's members look up their own placement by TargetId, a collapsed
                // group's members use the group Id, and ungrouped regions use their own TargetId.
                var grp = Settings.Groups.FirstOrDefault(g => g.Members != null &&
                    g.Members.Any(m => string.Equals(m, r.TargetId, StringComparison.OrdinalIgnoreCase)));
                bool repKeepsSpan = grp != null && grp.Expanded;
                string groupId = repKeepsSpan ? r.TargetId : (grp?.Id ?? r.TargetId);
                var p = Settings.Placements.FirstOrDefault(pp => string.Equals(pp.Key, groupId, StringComparison.OrdinalIgnoreCase));

                double deg;
                if (p != null)
                {
                    // Degrees from straight ahead: atan2(x, -y) + z-axis rotation
                    deg = Math.Atan2(p.X, -p.Y) * 180.0 / Math.PI + p.Rotation;
                    // Members of a collapsed group share its placement, spread across the bar sweep.
                    if (!repKeepsSpan && grp != null
                        && shareN.TryGetValue(r.TargetId, out int gCount) && gCount > 1)
                        deg += ((shareOrd[r.TargetId] + 0.5) / gCount - 0.5) * barSweep;
                }
                else
                {
                    // Without a placement, regions spread evenly by sort order: with n = 5 this
                    // gives -60, -30, 0, 30 and 60, and a single region sits at 0°.
                    double t = n <= 1 ? 0.5 : (double)i / (n - 1);
                    deg = -60.0 + 120.0 * t;
                }
                az[r.TargetId] = deg;
                // Only placements with a positive WidthDeg add a spread; other segments get no
                // entry in specs.
                if (p != null && p.WidthDeg > 0) specs[r.TargetId] = p.WidthDeg;
            }

            // ApplyBarFit gets the same az dictionary before it is pushed, so any change it makes
            // is what SimuLight and NoteFxAzimuths receive.
            ApplyBarFit(sorted, az);
            SimuLight.SetSegmentAzimuths(az);

            NoteFxAzimuths(az);

            SimuLight.SetSegmentSpreads(specs);

            if (log)
            {
                SimHub.Logging.Current.Info(
                    "[BrilaZo] Immersion azimuths: " +
                    string.Join(", ", sorted.Select(r => $"B{r.BarIndex}·{r.SegIndex}={az[r.TargetId]:F0}°")));
            }

            // An active refit is reapplied after every layout pass, using the remembered
            // live-device set and missing names.
            if (_lightRefitActive && _lightLiveDevices != null)
                ApplyLightRefit(_lightLiveDevices, _lightMissingNames);
        }

        public string LightRefitStatus { get; private set; }

        private void CheckLightRoster()
        {
            // The roster is probed at most every 2 s.
            if ((DateTime.UtcNow - _lightRosterCheckUtc).TotalMilliseconds < 2000) return;
            _lightRosterCheckUtc = DateTime.UtcNow;
            if (!Settings.AutoLightRefit)
            {   // opted out: release a previously-applied refit and stand still until re-enabled
                // Turning auto-refit off releases an active refit and clears the signature, so
                // re-enabling re-evaluates the roster from scratch.
                if (_lightRefitActive)
                {
                    _lightRefitActive = false;
                    _lightLiveDevices = null;
                    _lightMissingNames = null;
                    _lightRosterSig = null;
                    LightRefitStatus = null;
                    UpdateImmersionLayout();
                }
                return;
            }
            var live = SimuLight.ProbeDeviceLiveness();
            // An empty or missing probe result leaves the current refit state as it is.
            if (live == null || live.Count == 0) return;
            // The signature lists device IDs in order with a +/- connection mark, for example
            // "a+|b-". An unchanged signature means nothing to do.
            string sig = string.Join("|", live.OrderBy(d => d.DeviceId, StringComparer.OrdinalIgnoreCase)
                .Select(d => d.DeviceId + (d.Connected ? "+" : "-")));
            if (string.Equals(sig, _lightRosterSig, StringComparison.Ordinal)) return;
            _lightRosterSig = sig;

            var missing = live.Where(d => !d.Connected).ToList();
            // A refit applies only when some but not all devices are missing. For example, 1 of 3
            // missing refits; all 3 missing falls to the release branch if a refit is active.
            if (missing.Count > 0 && missing.Count < live.Count)
            {
                _lightLiveDevices = new HashSet<string>(live.Where(d => d.Connected).Select(d => d.DeviceId), StringComparer.OrdinalIgnoreCase);
                _lightMissingNames = string.Join(", ", missing.Select(d => d.Name));
                _lightRefitActive = ApplyLightRefit(_lightLiveDevices, _lightMissingNames);
                // The signature was already stored, so a failed refit is not retried on every
                // check.
                if (!_lightRefitActive)
                {   // retry on the next roster change
                    _lightLiveDevices = null;
                    _lightMissingNames = null;
                }
            }
            else if (_lightRefitActive)
            {
                _lightRefitActive = false;
                _lightLiveDevices = null;
                _lightMissingNames = null;
                LightRefitStatus = null;
                SimHub.Logging.Current.Info("[BrilaZo] Light refit OFF: all devices connected — normal layout restored");
                UpdateImmersionLayout();
            }
        }

        private void TryFirstRunAutoSetup()
        {
            // Once FirstRunAutoDone is saved, this never runs again. Until then, it runs at most
            // every 3 s.
            if (Settings.FirstRunAutoDone) return;
            if ((DateTime.UtcNow - _firstRunCheckUtc).TotalMilliseconds < 3000) return;
            _firstRunCheckUtc = DateTime.UtcNow;

            try
            {
                // 1) capture source — a preview frame proves a live source; without one, pick the
                // only concrete source (if there is exactly one) and try again on the next pass
                bool probed = SimuLight.TryCopyPreviewFrame(32, out byte[] _, out int _, out int _);
                string capNote = "kept";
                if (!probed)
                {
                    var srcs = SimuLight.GetCaptureSources();
                    // The "ALL" entry is excluded. A source is auto-selected only when exactly one
                    // concrete source exists, and the pass returns either way, so the flag is not
                    // set until a later probe succeeds.
                    var concrete = srcs?.Where(s => !string.Equals(s.Id, "ALL", StringComparison.OrdinalIgnoreCase)).ToList();
                    if (concrete != null && concrete.Count == 1)
                        SimuLight.SetCaptureSource(concrete[0].Id);
                    return;
                }

                // 2) placements — only if the user never placed anything
                bool placed = false;
                // Auto-alignment runs only when there are no placements at all; existing
                // placements are never overwritten.
                if (Settings.Placements == null || Settings.Placements.Count == 0)
                {
                    placed = AutoAlignPlacementsToScreens(null);
                    if (!placed) return; // monitors don't cover the lights yet — don't commit; retry later
                }
                // Saving the flag right away makes completion persist across restarts.
                Settings.FirstRunAutoDone = true;
                SaveSettings();
                SimHub.Logging.Current.Info(
                    $"[BrilaZo] First-run auto-setup complete: capture={capNote}, lights {(placed ? "auto-aligned" : "already placed")}");
            }
            catch (Exception ex)
            {
                // Any exception ends first-run setup for good, by marking it done, rather than
                // retrying every 3 s.
                SimHub.Logging.Current.Warn("[BrilaZo] First-run auto-setup skipped: " + ex.Message);
                Settings.FirstRunAutoDone = true;
                SaveSettings();
            }
        }

        // Base device of a target: regions of the same physical device are sub-segments of one output.
        private static string DeviceIdOfTarget(string targetId)
        {
            // For "dev#2" this returns "dev". A target with no '#', or with '#' at index 0, is
            // returned unchanged, and null stays null.
            int hash = targetId?.IndexOf('#') ?? -1;
            return hash > 0 ? targetId.Substring(0, hash) : targetId;
        }
    }
}
