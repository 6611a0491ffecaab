/*
 * Exposes the plugin to a control deck: it publishes live properties, reads and writes tuning
 * dials as positions from 0 to 1, cycles presets and output modes, and toggles features. Look
 * dials map onto colour settings and AutoFx reactivity, and response dials map onto AutoFx
 * response fields. Each read and write pair shares one anchor triple for Scale01, and both sides
 * must change together. Writes store the value in Settings, push it to SimuLight or ApplyAutoFx,
 * and persist it. The same class keeps shared runtime state: output mode, day/night values, health
 * issues, effect zones and game-process alias tables.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Media;
using GameReaderCommon;
using Newtonsoft.Json;
using SimHub.Plugins;
using WoteverCommon;
using RendaTro.Interop;
using RendaTro.UI;

namespace RendaTro {
    public partial class BrilaZoPlugin : IPlugin, IDataPlugin, IWPFSettingsV2 {

        /// <summary>
        /// Volatile because it can be read and written from different threads without a lock; the
        /// default is one of the three DeckModes.
        /// </summary>
        private volatile string _outputMode = "Classic";
        private bool _fgLastLogged = true;
        private string _fgProcName = "?";
        private readonly object _capLock = new object();
        private readonly object _afxShotLock = new object();
        private double _dnSlow = -1, _dnSkySlow = -1, _dnClockRaw = double.NaN, _dnClockMinutes = -1;
        private int _dnLightsOn = -1;
        public string DayNightStatus { get; private set; } = "Off";

        private DateTime _captureChangedUtc = DateTime.UtcNow;
        /// <summary>
        /// Ordinal comparison, so two issue signatures that differ only in case count as different
        /// entries.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _hiddenIssueSignatures =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        private readonly object _healthLock = new object();
        /// <summary>
        /// Keys match device names whatever their case; each value is the UTC time that device was
        /// first seen offline.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, DateTime> _deviceOfflineSinceUtc =
            new System.Collections.Generic.Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        public System.Collections.Generic.IReadOnlyList<RendaTro.Health.RigIssue> HealthIssues { get; private set; } =
            new System.Collections.Generic.List<RendaTro.Health.RigIssue>();

        /// <summary>
        /// Three zones, one per entry in FxZoneKeys (L, C, R). The array reference is volatile, so
        /// a reader sees either the old array or a new one as a whole.
        /// </summary>
        private volatile FxZone[] _fxZones = { new FxZone(), new FxZone(), new FxZone() };

        private volatile System.Collections.Generic.Dictionary<string, double> _fxAzimuths =
            new System.Collections.Generic.Dictionary<string, double>();

        /// <summary>
        /// One four-slot array per zone, in the same order as _fxZones.
        /// </summary>
        private readonly double[][] _fxGlow = { new double[4], new double[4], new double[4] };

        /// <summary>
        /// Starts at construction, so its elapsed time counts from plugin creation.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _licenceClock =
            System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// Maps a game name, matched case-insensitively, to the process names it may run as.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]>
            FgGameProcessAliases = new System.Collections.Generic.Dictionary<string, string[]>(
                StringComparer.OrdinalIgnoreCase) {
                    { "Automobilista2", new[] { "AMS2", "AMS2AVX" } },
                    { "AssettoCorsaCompetizione", new[] { "AC2" } },
                    { "AssettoCorsa", new[] { "ACS" } },
                };

        private static readonly string[] FgVariantSuffixes = {
            "AVX", "DX12", "DX11", "DX9", "WIN64", "WIN32", "SHIPPING", "X64", "X86", "64", "32"
        };
        private static readonly int[] SweepStops = {
            0x101A3A, 0x2B4C9B, 0x5E6FA8, 0x8A5F8E, 0xC4566B, 0xD9743F, 0xE9A24A
        };
        private static readonly string[] DayNightSkyOnlyGames = { "AssettoCorsa" };
        private static readonly string[] FxZoneKeys = { "L", "C", "R" };

        /// <summary>
        /// The GlowLadder array of each FxZone is sized from this table, so both always have the
        /// same count (18).
        /// </summary>
        public static readonly int[] FxGlowLadder = {
            2, 4, 6, 8, 10, 13, 16, 20, 25, 30, 35, 40, 50, 60, 70, 80, 90, 100
        };

        private static readonly string[] DeckModes =
            { "AutoFX", "Classic", "LightCast" };

        /// <summary>
        /// Every colour starts as "#00000000", which as ARGB is fully transparent black, so an
        /// untouched zone draws nothing.
        /// </summary>
        private sealed class FxZone {
            public double Level;
            public int Count;
            public string Color = "#00000000";
            public string Glow = "#00000000";
            public string[] GlowLadder = Enumerable.Repeat("#00000000", FxGlowLadder.Length).ToArray();
            public string[] Cells = Enumerable.Repeat("#00000000", 6).ToArray();
        }

        /// <summary>
        /// The read and write switches handle Smoothing in their default branch, so any new member
        /// added here would be treated as Smoothing unless a case is added for it.
        /// </summary>
        private enum LookDial {
            Brightness = 0,
            Richness = 1,
            Sensitivity = 2,
            Smoothing = 3,
        }

        /// <summary>
        /// ReLevelSpeed is handled by the default branch of the read and write switches; a new
        /// member would fall into it too.
        /// </summary>
        private enum ResponseDial {
            TriggerPoint = 0,
            FullBright = 1,
            SwingSpeed = 2,
            Sustain = 3,
            DayBrightness = 4,
            DayContrast = 5,
            ReLevelSpeed = 6,
        }

        /// <summary>
        /// The licence client is copied to a local first, so the null check and the Snapshot read
        /// use the same instance. Returns null when there is no client or no snapshot, otherwise
        /// the name of the snapshot's state.
        /// </summary>
        private string gv() {
            RendaTro.Licensing.LicenceClient L = _licence;
            if (L == null) return null;
            var s = L.Snapshot;
            return s == null ? (string)null : s.State.ToString();
        }

        /// <summary>
        /// Each delegate is run again on every property read, so values stay live. Reading a dial
        /// property can create default Color or AutoFx settings if they are missing.
        /// </summary>
        private void AttachDeckProperties() {
            this.AttachDelegate("OutputMode", () => OutputMode);
            this.AttachDelegate("ActivePreset", () => Settings.ActivePresetName ?? string.Empty);
            this.AttachDelegate("Brightness01", () => ReadLookDial(LookDial.Brightness));
            this.AttachDelegate("Richness01", () => ReadLookDial(LookDial.Richness));
            this.AttachDelegate("Sensitivity01", () => ReadLookDial(LookDial.Sensitivity));
            this.AttachDelegate("Smoothing01", () => ReadLookDial(LookDial.Smoothing));
            this.AttachDelegate("ResponseLab", () => Settings.AutoFx?.ResponseLab ?? false);
            this.AttachDelegate("DayResponse", () => Settings.AutoFx?.DayResponse ?? false);
            this.AttachDelegate("TriggerPoint01", () => ReadResponseDial(ResponseDial.TriggerPoint));
            this.AttachDelegate("FullBright01", () => ReadResponseDial(ResponseDial.FullBright));
            this.AttachDelegate("SwingSpeed01", () => ReadResponseDial(ResponseDial.SwingSpeed));
            this.AttachDelegate("Sustain01", () => ReadResponseDial(ResponseDial.Sustain));
            this.AttachDelegate("DayBrightness01", () => ReadResponseDial(ResponseDial.DayBrightness));
            this.AttachDelegate("DayContrast01", () => ReadResponseDial(ResponseDial.DayContrast));
            this.AttachDelegate("ReLevelSpeed01", () => ReadResponseDial(ResponseDial.ReLevelSpeed));
            this.AttachDelegate("FlagsEnabled", () => Settings.Flags?.Enabled ?? false);
            this.AttachDelegate("PitLimiterEnabled", () => Settings.PitLimiter?.Enabled ?? false);
            this.AttachDelegate("TestSweepActive", () => _testSweepOn);
            this.AttachDelegate("SampleOverlayVisible", () => _overlayOn);
            this.AttachDelegate("NightLevel", () => SimuLight?.NightLevel ?? 0d);
            this.AttachDelegate("Cue", () => CurrentCue());
            this.AttachDelegate("CurrentCar", () => CurrentCar ?? string.Empty);
            this.AttachDelegate("CarMaskBlocks", () => CockpitMaskBlockCount(CurrentGame, CurrentCar));
        }

        /// <summary>
        /// Matching ignores case. On failure, dial is left as Brightness and false is returned, so
        /// callers must check the result.
        /// </summary>
        private static bool TryParseDial(string name, out LookDial dial) {
            dial = LookDial.Brightness;
            if (string.IsNullOrEmpty(name)) return false;
            if (name.Equals("Brightness", StringComparison.OrdinalIgnoreCase)) { dial = LookDial.Brightness; return true; }
            if (name.Equals("Richness", StringComparison.OrdinalIgnoreCase)) { dial = LookDial.Richness; return true; }
            if (name.Equals("Sensitivity", StringComparison.OrdinalIgnoreCase)) { dial = LookDial.Sensitivity; return true; }
            if (name.Equals("Smoothing", StringComparison.OrdinalIgnoreCase)) { dial = LookDial.Smoothing; return true; }
            return false;
        }

        private static bool TryParseResponseDial(string name, out ResponseDial dial) {
            dial = ResponseDial.TriggerPoint;
            if (string.IsNullOrEmpty(name)) return false;
            if (name.Equals("TriggerPoint", StringComparison.OrdinalIgnoreCase)) { dial = ResponseDial.TriggerPoint; return true; }
            if (name.Equals("FullBright", StringComparison.OrdinalIgnoreCase)) { dial = ResponseDial.FullBright; return true; }
            if (name.Equals("SwingSpeed", StringComparison.OrdinalIgnoreCase)) { dial = ResponseDial.SwingSpeed; return true; }
            if (name.Equals("Sustain", StringComparison.OrdinalIgnoreCase)) { dial = ResponseDial.Sustain; return true; }
            if (name.Equals("DayBrightness", StringComparison.OrdinalIgnoreCase)) { dial = ResponseDial.DayBrightness; return true; }
            if (name.Equals("DayContrast", StringComparison.OrdinalIgnoreCase)) { dial = ResponseDial.DayContrast; return true; }
            if (name.Equals("ReLevelSpeed", StringComparison.OrdinalIgnoreCase)) { dial = ResponseDial.ReLevelSpeed; return true; }
            return false;
        }

        /// <summary>
        /// The value is clamped to [0,1] before use, so 1.7 is written as 1 and -0.2 as 0. Look
        /// dial names are tried before response dial names, and an unknown name changes nothing and
        /// returns false.
        /// </summary>
        public bool SetDeckDial(string dialName, double value01) {
            double v = Math.Max(0d, Math.Min(1d, value01));
            LookDial look;
            if (TryParseDial(dialName, out look)) {
                WriteLookDial(look, v);
                return true;
            }
            ResponseDial response;
            if (TryParseResponseDial(dialName, out response)) {
                WriteResponseDial(response, v);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The delta is in dial units: a nudge of 0.05 moves a dial from 0.50 to 0.55. Clamping
        /// happens inside the nudge helpers.
        /// </summary>
        public bool NudgeDeckDial(string dialName, double delta) {
            LookDial look;
            if (TryParseDial(dialName, out look)) {
                NudgeLookDial(look, delta);
                return true;
            }
            ResponseDial response;
            if (TryParseResponseDial(dialName, out response)) {
                NudgeResponseDial(response, delta);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns NaN for an unknown name, so callers can tell "no such dial" apart from a real
        /// position of 0.
        /// </summary>
        public double ReadDeckDial(string dialName) {
            LookDial look;
            if (TryParseDial(dialName, out look)) return ReadLookDial(look);
            ResponseDial response;
            if (!TryParseResponseDial(dialName, out response)) return double.NaN;
            return ReadResponseDial(response);
        }

        public bool ApplyDeckPreset(string name) {
            return ApplyPresetByName(name, "deck bridge");
        }

        /// <summary>
        /// Matches without regard to case and then passes on the spelling from DeckModes, so
        /// "autofx" is stored as "AutoFX".
        /// </summary>
        public bool SetDeckMode(string mode) {
            string match = DeckModes.FirstOrDefault(m => string.Equals(m, mode, StringComparison.OrdinalIgnoreCase));
            if (match == null) return false;
            SetOutputModeLive(match);
            return true;
        }

        /// <summary>
        /// Returns a fresh dictionary of boxed values on each call. Flags are false and nightLevel
        /// is 0 when their settings or SimuLight are missing.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> DeckStateSnapshot() {
            var d = new System.Collections.Generic.Dictionary<string, object> {
                ["enabled"] = Settings.Enabled,
                ["live"] = LiveActive
            };
            d["takenOver"] = SimuLight != null && SimuLight.IsTakenOver;
            d["outputMode"] = OutputMode;
            d["activePreset"] = Settings.ActivePresetName ?? string.Empty;
            d["presets"] = PresetCycleNames();
            d["brightness"] = ReadLookDial(LookDial.Brightness);
            d["richness"] = ReadLookDial(LookDial.Richness);
            d["sensitivity"] = ReadLookDial(LookDial.Sensitivity);
            d["smoothing"] = ReadLookDial(LookDial.Smoothing);
            d["responseLab"] = Settings.AutoFx != null && Settings.AutoFx.ResponseLab;
            d["dayResponse"] = Settings.AutoFx != null && Settings.AutoFx.DayResponse;
            d["triggerPoint"] = ReadResponseDial(ResponseDial.TriggerPoint);
            d["fullBright"] = ReadResponseDial(ResponseDial.FullBright);
            d["swingSpeed"] = ReadResponseDial(ResponseDial.SwingSpeed);
            d["sustain"] = ReadResponseDial(ResponseDial.Sustain);
            d["dayBrightness"] = ReadResponseDial(ResponseDial.DayBrightness);
            d["dayContrast"] = ReadResponseDial(ResponseDial.DayContrast);
            d["reLevelSpeed"] = ReadResponseDial(ResponseDial.ReLevelSpeed);
            d["flags"] = Settings.Flags != null && Settings.Flags.Enabled;
            d["pitLimiter"] = Settings.PitLimiter != null && Settings.PitLimiter.Enabled;
            d["overlay"] = _overlayOn;
            d["testSweep"] = _testSweepOn;
            d["nightLevel"] = SimuLight != null ? SimuLight.NightLevel : 0d;
            d["cue"] = CurrentCue();
            d["game"] = CurrentGame ?? string.Empty;
            d["car"] = CurrentCar ?? string.Empty;
            d["maskBlocks"] = CockpitMaskBlockCount(CurrentGame, CurrentCar);
            d["status"] = SimuLight == null ? string.Empty : (SimuLight.StatusMessage ?? string.Empty);
            return d;
        }

        /// <summary>
        /// Thresholds are checked from highest to lowest: 0.80 gives NIGHT, 0.50 FIRST LIGHT, 0.20
        /// DAWN and 0.10 DAY. When the plugin is disabled the result is always BLACKOUT, whatever
        /// the night level.
        /// </summary>
        private string CurrentCue() {
            if (!Settings.Enabled) return "BLACKOUT";
            double night = SimuLight?.NightLevel ?? 0d;
            if (night >= 0.75) return "NIGHT";
            if (night >= 0.45) return "FIRST LIGHT";
            if (night >= 0.15) return "DAWN";
            return "DAY";
        }

        private double ReadLookDial(LookDial dial) {
            // If Settings.Color is missing it is created and stored, so even a read can change
            // Settings.
            ColorParams c = Settings.Color ?? (Settings.Color = ColorParams.CreateDefault());
            switch (dial) {
                case LookDial.Brightness:
                    return Scale01.FromRaw(c.Brightness, 0d, 1d, 2d);
                case LookDial.Richness:
                    return Scale01.FromRaw(c.Saturation, 0d, 0.5, 2d);
                case LookDial.Sensitivity:
                    return Scale01.FromRaw((Settings.AutoFx ?? (Settings.AutoFx = AutoFxParams.CreateDefault())).Reactivity, 1d, 4d, 7d);
                default:
                    // Inverse of the Smoothing write: an attack of 15 ms gives log(1)/log4 = 0, so
                    // (0+1)/2 = 0.5; 60 ms gives 1; 3.75 ms gives 0. The Max(1,…) keeps the log
                    // argument positive, and any result outside [0,1] is clamped.
                    double s = (Math.Log(Math.Max(1d, c.AttackMs) / 15d) / Math.Log(4d) + 1d) / 2d;
                    return Math.Max(0d, Math.Min(1d, s));
            }
        }

        /// <summary>
        /// Reads the current position, adds delta and clamps, so a repeated nudge stops at 0 or 1
        /// and does not wrap.
        /// </summary>
        private void NudgeLookDial(LookDial dial, double delta) {
            double v = Math.Max(0d, Math.Min(1d, ReadLookDial(dial) + delta));
            WriteLookDial(dial, v);
            SimHub.Logging.Current.Info(string.Format("[BrilaZo] Deck: {0} -> {1:0.00}", dial, v));
        }

        /// <summary>
        /// Each write saves on its own, so this saves settings four times.
        /// </summary>
        private void ResetLookDials() {
            WriteLookDial(LookDial.Brightness, 0.5);
            WriteLookDial(LookDial.Richness, 0.5);
            WriteLookDial(LookDial.Sensitivity, 0.5);
            WriteLookDial(LookDial.Smoothing, 0.5);
            SimHub.Logging.Current.Info("[BrilaZo] Deck: LOOK dials reset to 0.50");
        }

        /// <summary>
        /// s is expected in [0,1]; every caller shown here clamps before calling. After the change
        /// is pushed to SimuLight, settings are saved on every branch.
        /// </summary>
        private void WriteLookDial(LookDial dial, double s) {
            ColorParams c = Settings.Color ?? (Settings.Color = ColorParams.CreateDefault());
            switch (dial) {
                case LookDial.Brightness:
                    c.Brightness = Scale01.ToRaw(s, 0d, 1d, 2d);
                    SimuLight.SetColorParams(c);
                    break;
                case LookDial.Richness:
                    c.Saturation = Scale01.ToRaw(s, 0d, 0.5, 2d);
                    SimuLight.SetColorParams(c);
                    break;
                case LookDial.Sensitivity:
                    AutoFxParams fx = Settings.AutoFx ?? (Settings.AutoFx = AutoFxParams.CreateDefault());
                    // Sensitivity is stored in AutoFx.Reactivity, not in ColorParams, so it is
                    // pushed through SetAutoFxParams.
                    fx.Reactivity = Scale01.ToRaw(s, 1d, 4d, 7d);
                    SimuLight.SetAutoFxParams(fx);
                    break;
                default:
                    // Attack and decay both scale by 4^(2s−1): s=0 gives 3.75 ms and 15 ms, s=0.5
                    // gives 15 and 60, s=1 gives 60 and 240. The 500 and 1000 caps are not reached
                    // while s is in [0,1].
                    c.AttackMs = Math.Min(500d, 15d * Math.Pow(4d, 2d * s - 1d));
                    c.DecayMs = Math.Min(1000d, 60d * Math.Pow(4d, 2d * s - 1d));
                    SimuLight.SetColorParams(c);
                    break;
            }
            SaveSettings();
        }

        /// <summary>
        /// Each anchor triple here must stay identical to the one in the matching WriteResponseDial
        /// case, or a value written will read back at a different position.
        /// </summary>
        private double ReadResponseDial(ResponseDial dial) {
            AutoFxParams fx = Settings.AutoFx ?? (Settings.AutoFx = AutoFxParams.CreateDefault());
            switch (dial) {
                case ResponseDial.TriggerPoint:
                    return Scale01.FromRaw(fx.ResponseTriggerLo, 1.05, 1.6, 2.5);
                case ResponseDial.FullBright:
                    return Scale01.FromRaw(fx.ResponseTriggerHi, 1.5, 5d, 7.5);
                case ResponseDial.SwingSpeed:
                    return Scale01.FromRaw(fx.ResponseSpeed, 1d, 4d, 4d);
                case ResponseDial.Sustain:
                    return Scale01.FromRaw(fx.ResponseSustain, 0d, 1d, 1d);
                case ResponseDial.DayBrightness:
                    return Scale01.FromRaw(fx.DayBrightness, 0.04, 0.16, 0.3);
                case ResponseDial.DayContrast:
                    return Scale01.FromRaw(fx.DayContrast, 1d, 3.5, 4d);
                default:
                    return Scale01.FromRaw(fx.DayAdapt, 0.25, 3.9, 5.85);
            }
        }

        /// <summary>
        /// Clamps the same way NudgeLookDial does, then logs the new position to two decimals.
        /// </summary>
        private void NudgeResponseDial(ResponseDial dial, double delta) {
            double v = Math.Max(0d, Math.Min(1d, ReadResponseDial(dial) + delta));
            WriteResponseDial(dial, v);
            SimHub.Logging.Current.Info(string.Format("[BrilaZo] Deck: {0} -> {1:0.00}", dial, v));
        }

        /// <summary>
        /// Unlike the look dials, this does not save or push values directly; it hands off to
        /// ApplyAutoFx after changing the field.
        /// </summary>
        private void WriteResponseDial(ResponseDial dial, double s) {
            AutoFxParams fx = Settings.AutoFx ?? (Settings.AutoFx = AutoFxParams.CreateDefault());
            switch (dial) {
                case ResponseDial.TriggerPoint:
                    fx.ResponseTriggerLo = Scale01.ToRaw(s, 1.05, 1.6, 2.5);
                    break;
                case ResponseDial.FullBright:
                    fx.ResponseTriggerHi = Scale01.ToRaw(s, 1.5, 5d, 7.5);
                    break;
                case ResponseDial.SwingSpeed:
                    fx.ResponseSpeed = Scale01.ToRaw(s, 1d, 4d, 4d);
                    break;
                case ResponseDial.Sustain:
                    fx.ResponseSustain = Scale01.ToRaw(s, 0d, 1d, 1d);
                    break;
                case ResponseDial.DayBrightness:
                    fx.DayBrightness = Scale01.ToRaw(s, 0.04, 0.16, 0.3);
                    break;
                case ResponseDial.DayContrast:
                    fx.DayContrast = Scale01.ToRaw(s, 1d, 3.5, 4d);
                    break;
                default:
                    fx.DayAdapt = Scale01.ToRaw(s, 0.25, 3.9, 5.85);
                    break;
            }
            ApplyAutoFx();
        }

        /// <summary>
        /// Flips the flag, then applies it through ApplyAutoFx before logging the new state.
        /// </summary>
        private void ToggleResponseLabEnabled() {
            AutoFxParams fx = Settings.AutoFx ?? (Settings.AutoFx = AutoFxParams.CreateDefault());
            fx.ResponseLab = !fx.ResponseLab;
            ApplyAutoFx();
            SimHub.Logging.Current.Info("[BrilaZo] Deck: experimental light response " + (fx.ResponseLab ? "on" : "off"));
        }

        private void ToggleDayResponseEnabled() {
            AutoFxParams fx = Settings.AutoFx ?? (Settings.AutoFx = AutoFxParams.CreateDefault());
            fx.DayResponse = !fx.DayResponse;
            ApplyAutoFx();
            SimHub.Logging.Current.Info("[BrilaZo] Deck: daytime response " + (fx.DayResponse ? "on" : "off"));
        }

        /// <summary>
        /// Built-in presets come first, then custom ones with non-blank names, in stored order.
        /// Duplicate names are not removed.
        /// </summary>
        private System.Collections.Generic.List<string> PresetCycleNames() {
            var names = Preset.BuiltIns().Select(p => p.Name).ToList();
            if (Settings.CustomPresets != null) {
                names.AddRange(Settings.CustomPresets
                    .Where(p => !string.IsNullOrWhiteSpace(p?.Name))
                    .Select(p => p.Name));
            }
            return names;
        }

        /// <summary>
        /// Wraps in both directions: with 5 names, current 0 and direction -1, ((−1 % 5) + 5) % 5 =
        /// 4, the last preset. If the active name is not in the list, forward picks the first
        /// preset and backward picks the last.
        /// </summary>
        private void StepPreset(int direction) {
            var names = PresetCycleNames();
            if (names.Count == 0) return;
            // FindIndex returns the first name that matches without regard to case, so with
            // duplicate names stepping always starts from the earliest one.
            int current = names.FindIndex(n => string.Equals(n, Settings.ActivePresetName, StringComparison.OrdinalIgnoreCase));
            int next;
            if (current < 0)
                next = direction > 0 ? 0 : names.Count - 1;
            else
                next = ((current + direction) % names.Count + names.Count) % names.Count;
            ApplyPresetByName(names[next], "deck");
        }

        /// <summary>
        /// Stores the mode both in Settings and in the live OutputMode property, rebuilds the
        /// layout and persists it. Output is marked live only when the plugin is enabled and no
        /// test pattern is showing.
        /// </summary>
        private void SetOutputModeLive(string mode) {
            Settings.OutputMode = mode;
            OutputMode = mode;
            UpdateImmersionLayout(true);
            PersistImmersion();
            if (Settings.Enabled && !TestPatternActive) {
                _liveActive = true;
            }
            SimHub.Logging.Current.Info("[BrilaZo] Deck: output mode -> " + mode);
        }

        private void CycleOutputMode() {
            // If OutputMode is not one of DeckModes, FindIndex gives -1, so (−1+1) % 3 = 0 and the
            // cycle restarts at AutoFX.
            int current = Array.FindIndex(DeckModes, m => string.Equals(m, OutputMode, StringComparison.OrdinalIgnoreCase));
            SetOutputModeLive(DeckModes[(current + 1) % DeckModes.Length]);
        }

        /// <summary>
        /// Creates default flag settings if missing, flips Enabled, pushes the result to SimuLight
        /// and saves.
        /// </summary>
        private void ToggleFlagsEnabled() {
            FlagParams f = Settings.Flags ?? (Settings.Flags = FlagParams.CreateDefault());
            f.Enabled = !f.Enabled;
            SimuLight.SetFlagParams(f);
            SaveSettings();
            SimHub.Logging.Current.Info("[BrilaZo] Deck: race flags " + (f.Enabled ? "on" : "off"));
        }

        /// <summary>
        /// Follows the same pattern as the flags toggle: create if missing, flip, push, save, log.
        /// </summary>
        private void TogglePitLimiterEnabled() {
            PitLimiterParams p = Settings.PitLimiter ?? (Settings.PitLimiter = PitLimiterParams.CreateDefault());
            p.Enabled = !p.Enabled;
            SimuLight.SetPitLimiterParams(p);
            SaveSettings();
            SimHub.Logging.Current.Info("[BrilaZo] Deck: pit limiter " + (p.Enabled ? "on" : "off"));
        }

        /// <summary>
        /// Does nothing when the plugin is disabled, so takeover is never claimed for a plugin that
        /// is switched off.
        /// </summary>
        private void ReclaimOutput() {
            if (!Settings.Enabled) {
                SimHub.Logging.Current.Info("[BrilaZo] Deck: reset output ignored — plugin is off");
                return;
            }
            // Takeover is released and then claimed again, in that order, so the output is
            // acquired afresh. Layout and light groups are then rebuilt before output is marked
            // live again.
            SimuLight.SetTakeover(false);
            SimuLight.SetTakeover(true);
            UpdateImmersionLayout(true);
            UpdateUniformGroups();
            UpdateInteriorGroups();
            _liveActive = true;
            SimHub.Logging.Current.Info("[BrilaZo] Deck: output re-claimed");
        }
    }
}
