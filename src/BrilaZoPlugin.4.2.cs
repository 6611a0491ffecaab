/*
 * Drives a day/night picture and decides where each light region points across the screen.
 * DiscoverDayNightProps picks a clock property and a headlight property from the game's property
 * names, and PollDayNightProps reads them at most once a second into cached fields.
 * DayNightClockSide sorts a time of day into twilight, day or night, and AdvanceDayNightPicture
 * eases smoothed night and sky levels toward SimuLight's live values. UpdateImmersionLayout turns
 * placements and groups into per-region azimuths. When only some devices are connected,
 * CheckLightRoster switches to ApplyLightRefit, whose azimuths replace the normal ones until the
 * roster changes again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RendaTro.Interop;
using SimHub;
using SimHub.Plugins;
using SimHub.Plugins.Styles;

namespace RendaTro
{
    public partial class BrilaZoPlugin : IPlugin, IDataPlugin, IWPFSettingsV2, IWPFSettings
    {
        /// <summary>
        /// Returns 0 for twilight, 2 for night and 1 for day, and sets twilight to match. Both
        /// boundaries and the time are wrapped into 0..1439 minutes, so negative or over-a-day
        /// settings still work. Example: night 1200, day 360, twilight 30, time 60 gives distances
        /// of 300 to each boundary, so it is not twilight. sinceNight is 300 and nightLen is 600,
        /// so the result is 2. If night and day are equal, nightLen is 0 and the result is never 2.
        /// </summary>
        private static int DayNightClockSide(RendaTroSettings s, double minutes, out bool twilight)
        {
            int night = ((s.DayNightNightStartMinutes % 1440) + 1440) % 1440;
            int day = ((s.DayNightDayStartMinutes % 1440) + 1440) % 1440;
            int twi = Math.Max(0, s.DayNightTwilightMinutes);
            double t = ((minutes % 1440.0) + 1440.0) % 1440.0;
            double dn = Math.Abs(t - night);
            // Distance on a circular clock, so 23:50 and 00:10 are 20 minutes apart rather than
            // 1420.
            dn = Math.Min(dn, 1440.0 - dn);
            double dd = Math.Abs(t - day);
            dd = Math.Min(dd, 1440.0 - dd);
            twilight = Math.Min(dn, dd) <= twi;
            if (twilight) return 0;
            double sinceNight = (t - night + 1440.0) % 1440.0;
            double nightLen = (day - night + 1440.0) % 1440.0;
            return sinceNight < nightLen ? 2 : 1;
        }

        /// <summary>
        /// Call once per update; the blend depends on the wall-clock gap since the previous moving
        /// call.
        /// </summary>
        private void AdvanceDayNightPicture(bool moving, DateTime now)
        {
            if (!moving)
            {
                // Clearing the timestamp makes the first call after a pause only restamp, without
                // blending. A long stop therefore cannot cause one large jump.
                _dnSlowUtc = DateTime.MinValue;
                return;
            }
            // Fallbacks when SimuLight is null: night level 0, and sky level -1, which means no
            // sky value.
            double isNight = SimuLight?.NightLevel ?? 0.0;
            double skyN = SimuLight?.SkyLevel ?? -1.0;
            // A negative _dnSlow means not yet seeded. The first call starts from the seed instead
            // of blending from nothing.
            if (_dnSlow < 0.0)
            {
                _dnSlow = DayNightSlowSeed;
                if (skyN >= 0.0) _dnSkySlow = 0.0375;
            }
            else if (_dnSlowUtc != DateTime.MinValue)
            {
                // Easing is slower while _dnSide is 0. Example: tau 40 and 0.5 s elapsed give
                // blend 0.0125, so _dnSlow 0.2 moving toward 1 becomes 0.21.
                double tau = _dnSide == 0 ? 40.0 : DayNightSlowTauSeconds;
                // Elapsed time is capped at 1 s, so a stall cannot move the level more than one
                // second's share.
                double elapsed = Math.Min(1.0, Math.Max(0.0, (now - _dnSlowUtc).TotalSeconds));
                double blend = Math.Min(1.0, elapsed / tau);
                _dnSlow += (isNight - _dnSlow) * blend;
                if (skyN >= 0.0)
                    _dnSkySlow = _dnSkySlow < 0.0 ? skyN : _dnSkySlow + (skyN - _dnSkySlow) * blend;
            }
            _dnSlowUtc = now;
        }

        /// <summary>
        /// Chooses which game properties supply the clock and the headlights. It rescans on a game
        /// change, or every 60 s while either source is still missing.
        /// </summary>
        private void DiscoverDayNightProps(PluginManager pm, string game, DateTime now)
        {
            if (pm == null || string.IsNullOrEmpty(game)) return;
            bool gameChanged = !string.Equals(game, _dnPropsGame, StringComparison.Ordinal);
            if (!gameChanged && ((_dnClockProp != null && _dnLightsProp != null)
                || (now - _dnPropsUtc).TotalSeconds < 60.0))
                return;
            // A new game invalidates every cached reading, including the maximum clock value that
            // PollDayNightProps uses to infer units.
            if (gameChanged)
            {
                _dnPropsGame = game;
                _dnClockProp = null;
                _dnLightsProp = null;
                _dnClockRaw = double.NaN;
                _dnClockMax = 0.0;
                _dnClockTicked = false;
                _dnClockMinutes = -1.0;
                _dnLightsOn = -1;
            }
            // Stamped before the scan, so a failed scan is not retried for another 60 s.
            _dnPropsUtc = now;
            List<string> names;
            try { names = pm.GetAllPropertiesNames()?.ToList() ?? new List<string>(); }
            catch (Exception e)
            {
                SimHub.Logging.Current.Warn("[BrilaZo] day/night: property discovery failed: " + e.Message);
                return;
            }
            var clockCands = new List<string>();
            var lightsCands = new List<string>();
            foreach (string nm in names)
            {
                // Names containing these words are skipped before suffix matching, so they never
                // become candidates.
                if (nm.IndexOf("Replay", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (nm.IndexOf("Clockwise", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (nm.IndexOf("TimeLeft", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (nm.IndexOf("Opponent", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (nm.EndsWith(".SessionTimeOfDay", StringComparison.OrdinalIgnoreCase)
                    || nm.EndsWith(".mTimeOfDay", StringComparison.OrdinalIgnoreCase)
                    || nm.EndsWith(".TimeOfDay", StringComparison.OrdinalIgnoreCase)
                    || nm.EndsWith(".Clock", StringComparison.OrdinalIgnoreCase)
                    || nm.EndsWith(".clock", StringComparison.Ordinal))
                {
                    clockCands.Add(nm);
                }
                else if (nm.EndsWith(".mHeadlights", StringComparison.OrdinalIgnoreCase)
                    || nm.EndsWith(".Headlights", StringComparison.OrdinalIgnoreCase)
                    || nm.EndsWith(".Headlight", StringComparison.OrdinalIgnoreCase)
                    || nm.EndsWith(".LightsStage", StringComparison.OrdinalIgnoreCase))
                {
                    lightsCands.Add(nm);
                }
            }
            // Prefers names containing GameRawData, then shorter names. Example: a GameRawData
            // name of length 40 scores 40 and beats a plain name of length 20, which scores 1020.
            Func<string, int> rank = n =>
                (n.IndexOf("GameRawData", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 1000) + n.Length;
            string clock = clockCands.OrderBy(rank).FirstOrDefault();
            // For games whose name contains IRacing, no headlight property is chosen.
            string lights = game.IndexOf("IRacing", StringComparison.OrdinalIgnoreCase) >= 0
                ? null
                : lightsCands.OrderBy(rank).FirstOrDefault();
            // Logs only when the choice changes or the game changed, so the periodic rescans stay
            // quiet.
            if (clock != _dnClockProp || lights != _dnLightsProp || gameChanged)
            {
                _dnClockProp = clock;
                _dnLightsProp = lights;
                SimHub.Logging.Current.Info("[BrilaZo] day/night sources for " + game
                    + ": clock=" + (clock ?? "none") + " lights=" + (lights ?? "none")
                    + " | clock candidates=[" + string.Join(", ", clockCands)
                    + "] light candidates=[" + string.Join(", ", lightsCands)
                    + "] (" + names.Count + " properties)");
            }
        }

        /// <summary>
        /// Throttled to once per second. It publishes _dnClockMinutes, where -1 means unknown, and
        /// _dnLightsOn, which is -1, 0 or 1 and is stamped when it changes.
        /// </summary>
        private void PollDayNightProps(PluginManager pm, DateTime now)
        {
            if (pm == null || (now - _dnPropPollUtc).TotalSeconds < 1.0) return;
            _dnPropPollUtc = now;
            if (_dnClockProp != null)
            {
                double raw = DayNightReadDouble(pm, _dnClockProp);
                if (double.IsNaN(raw))
                {
                    _dnClockMinutes = -1.0;
                }
                else
                {
                    // The first reading only records a baseline. _dnClockTicked becomes true only
                    // once the value actually changes, so a clock stuck at one value is never
                    // trusted.
                    if (double.IsNaN(_dnClockRaw)) { _dnClockRaw = raw; _dnClockChangedUtc = now; }
                    else if (Math.Abs(raw - _dnClockRaw) > 1e-6) { _dnClockRaw = raw; _dnClockChangedUtc = now; _dnClockTicked = true; }
                    if (raw > _dnClockMax) _dnClockMax = raw;
                    // Units are inferred from the largest value seen since the game was picked:
                    // above 1440 means seconds, above 24 means minutes, otherwise hours. Example:
                    // 45000 becomes 750 minutes, and 13.5 with a maximum of 13.5 becomes 810.
                    double m = _dnClockMax > 1440.0 ? raw / 60.0 : (_dnClockMax > 24.0 ? raw : raw * 60.0);
                    // If the clock has not moved for 30 s, for example when it stops advancing,
                    // the minutes revert to -1.
                    bool fresh = _dnClockTicked && (now - _dnClockChangedUtc).TotalSeconds <= 30.0;
                    _dnClockMinutes = (fresh && raw >= 0.0) ? m : -1.0;
                }
            }
            if (_dnLightsProp != null)
            {
                double v = DayNightReadDouble(pm, _dnLightsProp);
                // LightsStage counts as on from stage 2 upward. The other headlight properties
                // count as on from 1.
                double thresh = _dnLightsProp.EndsWith("LightsStage", StringComparison.OrdinalIgnoreCase) ? 2.0 : 1.0;
                int state = double.IsNaN(v) ? -1 : (v >= thresh ? 1 : 0);
                if (state != _dnLightsOn)
                {
                    _dnLightsOn = state;
                    _dnLightsSinceUtc = now;
                }
            }
        }

        /// <summary>
        /// Converts a property value to a double. Null, unparsable strings and any exception all
        /// give NaN, and booleans become 1 or 0.
        /// </summary>
        private static double DayNightReadDouble(PluginManager pm, string prop)
        {
            try
            {
                var v = pm.GetPropertyValue(prop);
                if (v == null) return double.NaN;
                if (v is bool b) return b ? 1.0 : 0.0;
                if (v is string str)
                    return double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                        ? d : double.NaN;
                return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            }
            catch { return double.NaN; }
        }

        /// <summary>
        /// Returns true only when the immersion FOV changed. The two LightCast settings may already
        /// have been updated even when it returns false.
        /// </summary>
        public bool ApplyLayoutFov()
        {
            var inputs = Settings?.FovCalc;
            var immersion = Settings?.Immersion;
            if (inputs == null || immersion == null || !inputs.TryComputeFov(out double fov))
                return false;
            // The computed FOV is clamped to 30..180 degrees before it is compared or stored.
            fov = Math.Max(30.0, Math.Min(180.0, fov));
            var lc = Settings?.LightCast;
            // Changes smaller than DeckStep are ignored, so tiny layout jitter does not resend
            // parameters.
            if (lc != null && Math.Abs(lc.Fov - fov) >= DeckStep)
            {
                lc.Fov = fov;
                SimuLight.SetLightCastParams(lc);
            }
            var lc2 = Settings?.LightCast2;
            if (lc2 != null && Math.Abs(lc2.Fov - fov) >= DeckStep)
            {
                lc2.Fov = fov;
                SimuLight.SetLightCast2Params(lc2);
            }
            if (Math.Abs(immersion.Fov - fov) < DeckStep)
                return false;
            immersion.Fov = fov;
            SimuLight.SetImmersionParams(immersion);
            SimHub.Logging.Current.Info("[BrilaZo] Immersion/Light Cast FOV calibrated from screen layout: " + fov.ToString("F1") + "°");
            return true;
        }

        /// <summary>
        /// Recomputes every region's azimuth and spread from placements and groups, then pushes
        /// them to SimuLight. It does nothing unless SimuLight is taken over and has regions.
        /// </summary>
        public void UpdateImmersionLayout(bool log = true)
        {
            if (!SimuLight.IsTakenOver) return;
            var regions = SimuLight.GetRegions();
            if (regions.Count == 0) return;
            var ordered = regions.OrderBy(r => r.EffectIndex).ToList();
            int n = ordered.Count;
            // The bar fan used to spread collapsed group members comes from the settings for the
            // current output mode, and defaults to 30.
            double maxBar = string.Equals(_outputMode, "LightCast", StringComparison.OrdinalIgnoreCase)
                ? (Settings.LightCast?.BarFan ?? 30.0)
                : (string.Equals(_outputMode, "LightCast2", StringComparison.OrdinalIgnoreCase)
                    ? (Settings.LightCast2?.BarFan ?? 30.0)
                    : (Settings.Immersion?.BarFan ?? 30.0));
            double inGroup = Math.Max(0.0, maxBar);

            var expandSeg = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var expandCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // For each collapsed group, its regions are ranked left to right by horizontal centre,
            // then by SegIndex. The rank and count are used below to fan the members apart.
            foreach (var group in Settings.Groups)
            {
                if (group.Members == null || group.Members.Count == 0 || group.Expanded) continue;
                var members = ordered.Where(r => group.Members.Any(m => string.Equals(m, r.TargetId, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(r => r.RX + r.RW / 2.0).ThenBy(r => r.SegIndex).ToList();
                for (int i = 0; i < members.Count; i++)
                {
                    expandSeg[members[i].TargetId] = i;
                    expandCount[members[i].TargetId] = members.Count;
                }
            }
            var azimuths = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var spreads = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < n; i++)
            {
                var r = ordered[i];
                var g = Settings.Groups.FirstOrDefault(x => x.Members != null
                    && x.Members.Any(m => string.Equals(m, r.TargetId, StringComparison.OrdinalIgnoreCase)));
                bool expanded = g != null && g.Expanded;
                // Members of a collapsed group share the group's placement. Expanded members and
                // ungrouped regions use their own placement.
                string key = expanded ? r.TargetId : (g?.Id ?? r.TargetId);
                var place = Settings.Placements.FirstOrDefault(p =>
                    string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
                double az;
                if (place != null)
                {
                    // A placement at X 0 with negative Y points straight ahead at 0°, and X 1 with
                    // Y 0 gives 90°, before Rotation is added.
                    az = Math.Atan2(place.X, -place.Y) * 180.0 / Math.PI + place.Rotation;
                    if (!expanded && g != null && expandCount.TryGetValue(r.TargetId, out int cnt) && cnt > 1)
                        az += ((expandSeg[r.TargetId] + 0.5) / cnt - 0.5) * inGroup;
                }
                else
                {
                    // Without a placement, regions are spaced evenly from -60 to +60 in effect
                    // order. Five regions get -60, -30, 0, 30 and 60, and a single region gets 0.
                    double t = n <= 1 ? 0.5 : (double)i / (n - 1);
                    az = -60.0 + 120.0 * t;
                }
                azimuths[r.TargetId] = az;
                // A spread is sent only for placements with a positive width.
                if (place != null && place.WidthDeg > 0.0)
                    spreads[r.TargetId] = place.WidthDeg;
            }
            // ApplyBarFit gets the azimuths before they are sent, so its result is what SimuLight
            // receives.
            ApplyBarFit(ordered, azimuths);
            SimuLight.SetSegmentAzimuths(azimuths);
            NoteFxAzimuths(azimuths);
            SimuLight.SetSegmentSpreads(spreads);
            if (log)
                SimHub.Logging.Current.Info("[BrilaZo] Immersion azimuths: " +
                    string.Join(", ", ordered.Select(r => $"B{r.BarIndex}·{r.SegIndex}={azimuths[r.TargetId]:F0}°")));
            // While a refit is active it is applied again, so its azimuths replace the normal ones
            // that were just sent.
            if (_lightRefitActive && _lightLiveDevices != null)
                ApplyLightRefit(_lightLiveDevices, _lightMissingNames ?? "");
        }

        /// <summary>
        /// Holds a message while a partial-roster refit is active, and null otherwise.
        /// </summary>
        public string LightRefitStatus { get; private set; }

        /// <summary>
        /// Runs at most every 2 s. It re-evaluates only when the connected/disconnected signature
        /// of the devices changes.
        /// </summary>
        private void CheckLightRoster()
        {
            if ((DateTime.UtcNow - _lightRosterCheckUtc).TotalMilliseconds < 2000.0) return;
            _lightRosterCheckUtc = DateTime.UtcNow;
            if (!Settings.AutoLightRefit)
            {
                if (_lightRefitActive)
                {
                    _lightRefitActive = false;
                    _lightLiveDevices = null;
                    _lightMissingNames = null;
                    // Clearing the signature forces a fresh evaluation if auto refit is turned
                    // back on with an unchanged roster.
                    _lightRosterSig = null;
                    LightRefitStatus = null;
                    UpdateImmersionLayout(true);
                }
                return;
            }
            var roster = SimuLight.ProbeDeviceLiveness();
            if (roster == null || roster.Count == 0) return;
            // Example signature: A+|B- means device A is connected and B is not. Sorting by id
            // keeps the signature stable regardless of probe order.
            string sig = string.Join("|", roster.OrderBy(d => d.DeviceId, StringComparer.OrdinalIgnoreCase)
                .Select(d => d.DeviceId + (d.Connected ? "+" : "-")));
            if (string.Equals(sig, _lightRosterSig, StringComparison.Ordinal)) return;
            _lightRosterSig = sig;
            var missing = roster.Where(d => !d.Connected).ToList();
            // A refit happens only when some but not all devices are missing. With none missing,
            // or all missing, any active refit is undone below.
            if (missing.Count > 0 && missing.Count < roster.Count)
            {
                var live = new HashSet<string>(roster.Where(d => d.Connected).Select(d => d.DeviceId), StringComparer.OrdinalIgnoreCase);
                _lightLiveDevices = live;
                _lightMissingNames = string.Join(", ", missing.Select(d => d.Name));
                _lightRefitActive = ApplyLightRefit(live, _lightMissingNames);
                // If the refit could not apply, the cached device state is dropped, so
                // UpdateImmersionLayout will not retry it.
                if (!_lightRefitActive) { _lightLiveDevices = null; _lightMissingNames = null; }
            }
            else if (_lightRefitActive)
            {
                _lightRefitActive = false;
                _lightLiveDevices = null;
                _lightMissingNames = null;
                LightRefitStatus = null;
                SimHub.Logging.Current.Info("[BrilaZo] Light refit OFF: all devices connected — normal layout restored");
                UpdateImmersionLayout(log: true);
            }
        }

        /// <summary>
        /// Tried every 3 s until FirstRunAutoDone is set. A missing preview frame or a failed
        /// alignment returns without setting it, so a later call tries again.
        /// </summary>
        private void TryFirstRunAutoSetup()
        {
            if (Settings.FirstRunAutoDone) return;
            if ((DateTime.UtcNow - _firstRunCheckUtc).TotalMilliseconds < 3000.0) return;
            _firstRunCheckUtc = DateTime.UtcNow;
            try
            {
                bool framed = SimuLight.TryCopyPreviewFrame(32, out _, out _, out _);
                string source = "kept";
                if (!framed)
                {
                    // With no frame yet, the capture source is set only when exactly one source
                    // other than ALL exists. It then returns, so the next attempt can check for a
                    // frame.
                    var picked = SimuLight.GetCaptureSources()
                        ?.Where(s => !string.Equals(s.Id, "ALL", StringComparison.OrdinalIgnoreCase)).ToList();
                    if (picked != null && picked.Count == 1)
                        SimuLight.SetCaptureSource(picked[0].Id);
                    return;
                }
                bool aligned = false;
                if (Settings.Placements == null || Settings.Placements.Count == 0)
                {
                    aligned = AutoAlignPlacementsToScreens(null);
                    if (!aligned) return;
                }
                Settings.FirstRunAutoDone = true;
                SaveSettings();
                SimHub.Logging.Current.Info("[BrilaZo] First-run auto-setup complete: capture=" + source
                    + ", lights " + (aligned ? "auto-aligned" : "already placed"));
            }
            catch (Exception e)
            {
                SimHub.Logging.Current.Warn("[BrilaZo] First-run auto-setup skipped: " + e.Message);
                // After an exception, setup is marked done so the failure is not repeated on every
                // call.
                Settings.FirstRunAutoDone = true;
                SaveSettings();
            }
        }

        /// <summary>
        /// Returns the part before the first '#'. Example: dev1#3 gives dev1. With no '#', or '#'
        /// at index 0, the whole id is returned, and null stays null.
        /// </summary>
        private static string DeviceIdOfTarget(string targetId)
        {
            int i = targetId?.IndexOf('#') ?? -1;
            return i > 0 ? targetId.Substring(0, i) : targetId;
        }

        /// <summary>
        /// Returns false, changing nothing, when there is no takeover, no regions, or when none or
        /// all regions belong to live devices.
        /// </summary>
        private bool ApplyLightRefit(HashSet<string> liveDevices, string missingNames)
        {
            if (!SimuLight.IsTakenOver) return false;
            var regions = SimuLight.GetRegions();
            if (regions.Count == 0) return false;
            var ordered = regions.OrderBy(r => r.EffectIndex).ToList();
            var liveRegions = ordered.Where(r => liveDevices.Contains(DeviceIdOfTarget(r.TargetId))).ToList();
            if (liveRegions.Count == 0 || liveRegions.Count == ordered.Count) return false;

            var units = new List<string>();
            var unitRegions = new Dictionary<string, List<RegionInfo>>(StringComparer.OrdinalIgnoreCase);
            var defaultAz = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Live regions are grouped into units using the same keys as UpdateImmersionLayout. A
            // unit's fallback angle is spaced from -60 to +60 by the index of its first live
            // region.
            for (int i = 0; i < liveRegions.Count; i++)
            {
                var r = liveRegions[i];
                var g = Settings.Groups.FirstOrDefault(x => x.Members != null
                    && x.Members.Any(m => string.Equals(m, r.TargetId, StringComparison.OrdinalIgnoreCase)));
                string key = g != null && g.Expanded ? r.TargetId : (g?.Id ?? r.TargetId);
                if (!unitRegions.TryGetValue(key, out var list))
                {
                    units.Add(key);
                    unitRegions[key] = list = new List<RegionInfo>();
                    double t = liveRegions.Count <= 1 ? 0.5 : (double)i / (liveRegions.Count - 1);
                    defaultAz[key] = -60.0 + 120.0 * t;
                }
                list.Add(r);
            }
            // Units keep their left-to-right order from placement azimuths, or from the fallback
            // angle for units without a placement.
            var sameStrip = units.OrderBy(key =>
            {
                var p = Settings.Placements.FirstOrDefault(pl => string.Equals(pl.Key, key, StringComparison.OrdinalIgnoreCase));
                return p == null ? defaultAz[key] : Math.Atan2(p.X, -p.Y) * 180.0 / Math.PI + p.Rotation;
            }).ToList();

            // FOV comes from LightCast2, then Immersion, then 176 degrees.
            double fov = Settings?.LightCast2?.Fov ?? Settings?.Immersion?.Fov ?? 176.0;
            double slice = fov / sameStrip.Count;
            var azimuths = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            for (int u = 0; u < sameStrip.Count; u++)
            {
                // Each unit gets an equal slice of the FOV. Example: FOV 120 with 3 units gives
                // 40° slices centred at -40, 0 and 40. Two members within a slice sit at -10 and
                // +10 from its centre.
                double center = -fov / 2.0 + (u + 0.5) * slice;
                var members = unitRegions[sameStrip[u]].OrderBy(r => r.RX + r.RW / 2.0).ThenBy(r => r.SegIndex).ToList();
                for (int m = 0; m < members.Count; m++)
                {
                    double within = members.Count > 1 ? ((m + 0.5) / members.Count - 0.5) * slice : 0.0;
                    azimuths[members[m].TargetId] = center + within;
                }
            }
            // Only azimuths are replaced here. The spreads and the bar-fit step from
            // UpdateImmersionLayout are not applied.
            SimuLight.SetSegmentAzimuths(azimuths);
            NoteFxAzimuths(azimuths);
            LightRefitStatus = $"{liveRegions.Count} of {ordered.Count} lights connected — spread across the whole screen (missing: {missingNames})";
            SimHub.Logging.Current.Info($"[BrilaZo] Light refit ON: {sameStrip.Count} connected units × {slice:F1}° slices (FOV {fov:F1}°); missing: {missingNames}");
            return true;
        }
    }
}
