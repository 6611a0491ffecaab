/*
 * Exposes the plugin's controls to a control deck. Named dials are read and written as positions
 * from 0 to 1, mapped onto colour and AutoFx settings, pushed to SimuLight and then saved or
 * re-applied. Mode switches, preset steps, toggles and output reclaim each change Settings, push
 * the change to SimuLight and log one line. DeckStateSnapshot gathers all of this into one
 * dictionary for the deck to display. The nested DashHost gives the dashboards module its paths,
 * clock, log and embedded pack. CaptureRealignNotice is an immutable record of one capture
 * realignment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Media;
using GameReaderCommon;
using Newtonsoft.Json;
using RendaTro.Dashboards;
using RendaTro.Health;
using RendaTro.Interop;
using RendaTro.Licensing;
using RendaTro.UI;
using SimHub.Plugins;

namespace RendaTro
{
    public partial class BrilaZoPlugin : IPlugin, IDataPlugin, IWPFSettingsV2, IWPFSettings
    {
        /// <summary>
        /// Marked volatile so a thread reading the mode sees the latest string without taking a
        /// lock.
        /// </summary>
        private volatile string _outputMode = "Classic";

        private bool _fgLastLogged = true;

        private string _fgProcName = "?";

        private int _simHubDataLogged = -1;

        private readonly object _capLock = new object();

        private readonly object _afxShotLock = new object();

        /// <summary>
        /// The day/night trackers start at -1, and the raw clock at NaN, before any reading has
        /// been stored.
        /// </summary>
        private double _dnSlow = -1.0;
        private double _dnSkySlow = -1.0;
        private double _dnClockRaw = double.NaN;
        private double _dnClockMinutes = -1.0;
        private int _dnLightsOn = -1;
        public string DayNightStatus { get; private set; } = "Off";

        private DateTime _captureChangedUtc = DateTime.UtcNow;
        /// <summary>
        /// Ordinal comparison, so signatures that differ only in case count as different entries.
        /// </summary>
        private readonly HashSet<string> _hiddenIssueSignatures = new HashSet<string>(StringComparer.Ordinal);

        private readonly object _healthLock = new object();
        /// <summary>
        /// Keys are compared ignoring case, so the same device name in any casing maps to one
        /// timestamp.
        /// </summary>
        private readonly Dictionary<string, DateTime> _deviceOfflineSinceUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Queue<DateTime> _retakesUtc = new Queue<DateTime>();
        /// <summary>
        /// Fixed at construction: the grace window ends 20 seconds after the plugin object is
        /// created.
        /// </summary>
        private readonly DateTime _keepControlGraceUntilUtc = DateTime.UtcNow.AddSeconds(20);
        public IReadOnlyList<RigIssue> HealthIssues { get; private set; } = new List<RigIssue>();
        private readonly object _captureShapeLock = new object();

        // Capture frame size, screens and revision, under _captureShapeLock.
        private int _captureFrameW, _captureFrameH, _captureShapeRevision;
        private string _captureScreens;
        // Set on the capture thread, consumed by ApplyCaptureShapeChange in DataUpdate.
        private volatile bool _captureShapePending;
        private bool _captureScreensStamped;
        private const double CaptureAspectTolerance = 0.02;
        // Screens of the held Auto FX picture, under _afxShotLock.
        private string _afxShotScreens;

        // Capture layout follow and re-align.
        private ScreenShape _layoutCandidate;
        private DateTime _layoutCandidateSinceUtc;
        private volatile bool _layoutWillFollow;
        private volatile bool _layoutRealignInFlight;
        private string _layoutOtherLogSig;
        private string _layoutErrorLogged;
        private volatile LayoutProbe _layoutLastProbe;
        private List<MonitorInfo> _layoutBaselineScreens;
        private volatile CaptureRealignNotice _captureRealign;
        private int _captureRealignSeq;

        // What DataUpdate last saw from SimHub; the settings page reads it.
        private volatile bool _simHubDataLive;
        private volatile string _simHubGameName;
        public bool SimHubDataLive => _simHubDataLive;
        public string SimHubGameName => _simHubGameName;

        private int _uiCaptureRunning;

        // Update check and one-click install.
        private IReadOnlyList<RendaTro.Updates.ReleaseInfo> _embeddedReleases;
        private RendaTro.Updates.UpdateChecker _updates;
        private RendaTro.Updates.UpdateInstaller _installer;

        // SimHub dashboards.
        private volatile IDashboardsAdapter _dashAdapter;
        private DashHost _dashHost;
        private volatile DashInstaller _dashInstaller;
        private volatile DashboardsService _dashService;
        private System.Threading.CancellationTokenSource _dashStop;
        private volatile DashCapabilities _dashCaps;
        private const int DashProbeFirstDelayMs = 3000;
        private const int DashProbeRetryMs = 2000;
        private const int DashProbeTries = 15;

        /// <summary>
        /// One zone per key in FxZoneKeys (L, C, R), so the array length must stay equal to that
        /// list's length.
        /// </summary>
        private volatile FxZone[] _fxZones = new FxZone[3] { new FxZone(), new FxZone(), new FxZone() };

        private volatile Dictionary<string, double> _fxAzimuths = new Dictionary<string, double>();

        /// <summary>
        /// One row of four values for each of the three zones, matching the order of _fxZones.
        /// </summary>
        private readonly double[][] _fxGlow = new double[3][] { new double[4], new double[4], new double[4] };

        private readonly Stopwatch _licenceClock = Stopwatch.StartNew();

        private readonly DashSessionGate _dashGate = new DashSessionGate();

        /// <summary>
        /// Starts at DateTime.MinValue, so the first comparison against DashHealthReadEvery is
        /// already past due.
        /// </summary>
        private DateTime _dashHealthReadUtc = DateTime.MinValue;

        /// <summary>
        /// Maps a game id to the process names used for it, with keys compared ignoring case.
        /// Several Forza ids share the same "forza*" pattern.
        /// </summary>
        private static readonly Dictionary<string, string[]> FgGameProcessAliases = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Automobilista2", new string[2] { "AMS2", "AMS2AVX" } },
            { "AssettoCorsaCompetizione", new string[1] { "AC2" } },
            { "AssettoCorsa", new string[1] { "ACS" } },
            { "FM8", new string[1] { "forza*" } },
            { "FM7", new string[1] { "forza*" } },
            { "FH6", new string[1] { "forza*" } },
            { "FH5", new string[1] { "forza*" } },
            { "FH4", new string[1] { "forza*" } },
            { "RBR", new string[1] { "RichardBurnsRally*" } },
            { "CodemastersDirtRally", new string[1] { "drt" } }
        };

        /// <summary>
        /// Longer forms such as "WIN64" and "X64" come before their bare tails "64" and "32" in
        /// this list.
        /// </summary>
        private static readonly string[] FgVariantSuffixes = new string[11]
        {
            "AVX", "DX12", "DX11", "DX9", "WIN64", "WIN32", "SHIPPING", "X64", "X86", "64",
            "32"
        };

        private static readonly int[] SweepStops = new int[7] { 1055290, 2837659, 6188968, 9068430, 12867179, 14251071, 15311434 };

        private static readonly string[] DayNightSkyOnlyGames = new string[1] { "AssettoCorsa" };

        private static readonly string[] FxZoneKeys = new string[3] { "L", "C", "R" };

        /// <summary>
        /// Eighteen rising steps from 2 to 100. FxZone.GlowLadder holds one colour string per step,
        /// so both lengths follow this array.
        /// </summary>
        public static readonly int[] FxGlowLadder = new int[18]
        {
            2, 4, 6, 8, 10, 13, 16, 20, 25, 30,
            35, 40, 50, 60, 70, 80, 90, 100
        };

        private static readonly TimeSpan DashHealthReadEvery = TimeSpan.FromSeconds(60.0);

        /// <summary>
        /// Reads _licence into a local once so the null checks and the read use the same object.
        /// Returns null when there is no licence or no snapshot yet.
        /// </summary>
        private string Licence_State()
        {
            LicenceClient licence = _licence;
            return (licence?.Snapshot)?.State.ToString();
        }

        /// <summary>
        /// Bundles one reading of the screen layout: its shape, the monitor list and the captured
        /// frame size.
        /// </summary>
        private sealed class LayoutProbe
        {
            public ScreenShape Shape;

            public List<MonitorInfo> Screens;

            public int FrameW;

            public int FrameH;
        }

        private enum LookDial
        {
            Brightness,
            Richness,
            Sensitivity,
            Smoothing
        }

        /// <summary>
        /// Also sets the order that CycleOutputMode steps through, and the canonical casing
        /// SetDeckMode passes on.
        /// </summary>
        private static readonly string[] DeckModes = new string[3] { "AutoFX", "Classic", "LightCast" };

        private enum ResponseDial
        {
            TriggerPoint,
            FullBright,
            SwingSpeed,
            Sustain,
            DayBrightness,
            DayContrast,
            ReLevelSpeed
        }

        /// <summary>
        /// Matches names ignoring case. On failure the out value is left at Brightness, so callers
        /// must check the return value.
        /// </summary>
        private static bool TryParseDial(string name, out LookDial dial)
        {
            dial = LookDial.Brightness;
            if (string.IsNullOrEmpty(name)) return false;
            if (name.Equals("Brightness", StringComparison.OrdinalIgnoreCase)) { dial = LookDial.Brightness; return true; }
            if (name.Equals("Richness", StringComparison.OrdinalIgnoreCase)) { dial = LookDial.Richness; return true; }
            if (name.Equals("Sensitivity", StringComparison.OrdinalIgnoreCase)) { dial = LookDial.Sensitivity; return true; }
            if (name.Equals("Smoothing", StringComparison.OrdinalIgnoreCase)) { dial = LookDial.Smoothing; return true; }
            return false;
        }

        /// <summary>
        /// Same pattern as TryParseDial. Its names do not overlap with the look dial names, so the
        /// order the two parsers are tried in never changes the result.
        /// </summary>
        private static bool TryParseResponseDial(string name, out ResponseDial dial)
        {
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
        /// Clamps the position into 0..1 before writing, so 1.4 is stored as 1.0. Returns false and
        /// changes nothing for an unknown name.
        /// </summary>
        public bool SetDeckDial(string dialName, double value01)
        {
            double s = Math.Max(0.0, Math.Min(1.0, value01));
            if (TryParseDial(dialName, out LookDial dial)) { WriteLookDial(dial, s); return true; }
            if (TryParseResponseDial(dialName, out ResponseDial rdial)) { WriteResponseDial(rdial, s); return true; }
            return false;
        }

        public bool NudgeDeckDial(string dialName, double delta)
        {
            if (TryParseDial(dialName, out LookDial dial)) { NudgeLookDial(dial, delta); return true; }
            if (TryParseResponseDial(dialName, out ResponseDial rdial)) { NudgeResponseDial(rdial, delta); return true; }
            return false;
        }

        /// <summary>
        /// Returns NaN for an unknown name, so the caller has to test with double.IsNaN before
        /// using the value.
        /// </summary>
        public double ReadDeckDial(string dialName)
        {
            if (TryParseDial(dialName, out LookDial dial)) return ReadLookDial(dial);
            if (TryParseResponseDial(dialName, out ResponseDial rdial)) return ReadResponseDial(rdial);
            return double.NaN;
        }

        public bool ApplyDeckPreset(string name)
        {
            return ApplyPresetByName(name, "deck bridge");
        }

        /// <summary>
        /// The match ignores case, and the casing stored in DeckModes is what gets applied, so
        /// "lightcast" becomes "LightCast".
        /// </summary>
        public bool SetDeckMode(string mode)
        {
            string target = DeckModes.FirstOrDefault(m => string.Equals(m, mode, StringComparison.OrdinalIgnoreCase));
            if (target == null) return false;
            SetOutputModeLive(target);
            return true;
        }

        /// <summary>
        /// Reading the dials here can create default Color or AutoFx objects in Settings when they
        /// are null. Flags, pit limiter and the lab toggles report false when their settings object
        /// is missing.
        /// </summary>
        public Dictionary<string, object> DeckStateSnapshot()
        {
            return new Dictionary<string, object>
            {
                ["enabled"] = Settings.Enabled,
                ["live"] = LiveActive,
                ["takenOver"] = SimuLight != null && SimuLight.IsTakenOver,
                ["outputMode"] = OutputMode,
                ["activePreset"] = Settings.ActivePresetName ?? string.Empty,
                ["presets"] = PresetCycleNames(),
                ["brightness"] = ReadLookDial(LookDial.Brightness),
                ["richness"] = ReadLookDial(LookDial.Richness),
                ["sensitivity"] = ReadLookDial(LookDial.Sensitivity),
                ["smoothing"] = ReadLookDial(LookDial.Smoothing),
                ["responseLab"] = Settings.AutoFx != null && Settings.AutoFx.ResponseLab,
                ["dayResponse"] = Settings.AutoFx != null && Settings.AutoFx.DayResponse,
                ["triggerPoint"] = ReadResponseDial(ResponseDial.TriggerPoint),
                ["fullBright"] = ReadResponseDial(ResponseDial.FullBright),
                ["swingSpeed"] = ReadResponseDial(ResponseDial.SwingSpeed),
                ["sustain"] = ReadResponseDial(ResponseDial.Sustain),
                ["dayBrightness"] = ReadResponseDial(ResponseDial.DayBrightness),
                ["dayContrast"] = ReadResponseDial(ResponseDial.DayContrast),
                ["reLevelSpeed"] = ReadResponseDial(ResponseDial.ReLevelSpeed),
                ["flags"] = Settings.Flags != null && Settings.Flags.Enabled,
                ["pitLimiter"] = Settings.PitLimiter != null && Settings.PitLimiter.Enabled,
                ["overlay"] = _overlayOn,
                ["testSweep"] = _testSweepOn,
                ["nightLevel"] = SimuLight != null ? SimuLight.NightLevel : 0.0,
                ["cue"] = CurrentCue(),
                ["game"] = CurrentGame ?? string.Empty,
                ["car"] = CurrentCar ?? string.Empty,
                ["maskBlocks"] = CockpitMaskBlockCount(CurrentGame, CurrentCar),
                ["status"] = (SimuLight == null) ? string.Empty : (SimuLight.StatusMessage ?? string.Empty)
            };
        }

        /// <summary>
        /// Thresholds are checked from highest to lowest, so the first one reached wins. Night 0.8
        /// gives NIGHT, night 0.1 gives DAY, and a disabled plugin gives BLACKOUT at any level.
        /// </summary>
        private string CurrentCue()
        {
            if (!Settings.Enabled) return "BLACKOUT";
            double night = (SimuLight != null) ? SimuLight.NightLevel : 0.0;
            if (night >= 0.75) return "NIGHT";
            if (night >= TestSweepLevel) return "FIRST LIGHT";
            if (night >= 0.15) return "DAWN";
            return "DAY";
        }

        /// <summary>
        /// Returns a dial position in 0..1. The three anchor numbers in each case must match those
        /// in WriteLookDial, or a value written and then read back would drift.
        /// </summary>
        private double ReadLookDial(LookDial dial)
        {
            ColorParams color = Settings.Color ?? (Settings.Color = ColorParams.CreateDefault());
            switch (dial)
            {
                case LookDial.Brightness:
                    return Scale01.FromRaw(color.Brightness, 0.0, 1.0, 2.0);
                case LookDial.Richness:
                    return Scale01.FromRaw(color.Saturation, 0.0, 0.5, 2.0);
                case LookDial.Sensitivity:
                    {
                        AutoFxParams afx = Settings.AutoFx ?? (Settings.AutoFx = AutoFxParams.CreateDefault());
                        return Scale01.FromRaw(afx.Reactivity, 1.0, 4.0, 7.0);
                    }
                default:
                    {
                        // Inverts the exponential mapping in WriteLookDial. AttackMs 30 gives
                        // log4(30/15) = 0.5, and (0.5 + 1) / 2 = 0.75. Max(1.0, …) keeps the
                        // logarithm away from zero and negative values.
                        double t = (Math.Log(Math.Max(1.0, color.AttackMs) / 15.0) / Math.Log(4.0) + 1.0) / 2.0;
                        return Math.Max(0.0, Math.Min(1.0, t));
                    }
            }
        }

        /// <summary>
        /// Adds delta to the current position and clamps it. A dial at 0.9 nudged by +0.2 ends at
        /// 1.0, and a negative delta moves it down.
        /// </summary>
        private void NudgeLookDial(LookDial dial, double delta)
        {
            double s = Math.Max(0.0, Math.Min(1.0, ReadLookDial(dial) + delta));
            WriteLookDial(dial, s);
            SimHub.Logging.Current.Info(string.Format("[BrilaZo] Deck: {0} -> {1:0.00}", dial, s));
        }

        /// <summary>
        /// Position 0.5 puts smoothing at 15 ms attack and 60 ms decay. Each write saves the
        /// settings, so this saves four times.
        /// </summary>
        private void ResetLookDials()
        {
            WriteLookDial(LookDial.Brightness, 0.5);
            WriteLookDial(LookDial.Richness, 0.5);
            WriteLookDial(LookDial.Sensitivity, 0.5);
            WriteLookDial(LookDial.Smoothing, 0.5);
            SimHub.Logging.Current.Info("[BrilaZo] Deck: LOOK dials reset to 0.50");
        }

        /// <summary>
        /// SimuLight must already be set, because every case calls it without a null check. The
        /// settings are saved after every write.
        /// </summary>
        private void WriteLookDial(LookDial dial, double s)
        {
            ColorParams color = Settings.Color ?? (Settings.Color = ColorParams.CreateDefault());
            switch (dial)
            {
                case LookDial.Brightness:
                    color.Brightness = Scale01.ToRaw(s, 0.0, 1.0, 2.0);
                    SimuLight.SetColorParams(color);
                    break;
                case LookDial.Richness:
                    color.Saturation = Scale01.ToRaw(s, 0.0, 0.5, 2.0);
                    SimuLight.SetColorParams(color);
                    break;
                case LookDial.Sensitivity:
                    {
                        AutoFxParams afx = Settings.AutoFx ?? (Settings.AutoFx = AutoFxParams.CreateDefault());
                        afx.Reactivity = Scale01.ToRaw(s, 1.0, 4.0, 7.0);
                        SimuLight.SetAutoFxParams(afx);
                        break;
                    }
                default:
                    // Smoothing is a relative dial: equal dial steps scale the
                    // attack and decay times by equal factors, so map it
                    // exponentially.
                    color.AttackMs = Math.Min(500.0, 15.0 * Math.Pow(4.0, 2.0 * s - 1.0));
                    // Across dial positions 0 to 1 this gives attack from 3.75 to 60 ms and decay
                    // from 15 to 240 ms, with the same factor applied to both.
                    color.DecayMs = Math.Min(1000.0, 60.0 * Math.Pow(4.0, 2.0 * s - 1.0));
                    SimuLight.SetColorParams(color);
                    break;
            }
            SaveSettings();
        }

        /// <summary>
        /// As with the look dials, each set of anchor numbers here must match the one in
        /// WriteResponseDial.
        /// </summary>
        private double ReadResponseDial(ResponseDial dial)
        {
            AutoFxParams afx = Settings.AutoFx ?? (Settings.AutoFx = AutoFxParams.CreateDefault());
            switch (dial)
            {
                case ResponseDial.TriggerPoint:
                    return Scale01.FromRaw(afx.ResponseTriggerLo, 1.05, 1.60, 2.5);
                case ResponseDial.FullBright:
                    return Scale01.FromRaw(afx.ResponseTriggerHi, 1.5, 5.0, 7.5);
                case ResponseDial.SwingSpeed:
                    return Scale01.FromRaw(afx.ResponseSpeed, 1.0, 4.0, 4.0);
                case ResponseDial.Sustain:
                    return Scale01.FromRaw(afx.ResponseSustain, 0.0, 1.0, 1.0);
                case ResponseDial.DayBrightness:
                    return Scale01.FromRaw(afx.DayBrightness, 0.04, 0.16, 0.30);
                case ResponseDial.DayContrast:
                    return Scale01.FromRaw(afx.DayContrast, 1.0, 3.5, 4.0);
                default:
                    return Scale01.FromRaw(afx.DayAdapt, 0.25, 3.9, 5.85);
            }
        }

        private void NudgeResponseDial(ResponseDial dial, double delta)
        {
            double s = Math.Max(0.0, Math.Min(1.0, ReadResponseDial(dial) + delta));
            WriteResponseDial(dial, s);
            SimHub.Logging.Current.Info(string.Format("[BrilaZo] Deck: {0} -> {1:0.00}", dial, s));
        }

        /// <summary>
        /// All response dials live on AutoFxParams, so one ApplyAutoFx(true) call after the switch
        /// passes on whichever field changed.
        /// </summary>
        private void WriteResponseDial(ResponseDial dial, double s)
        {
            AutoFxParams afx = Settings.AutoFx ?? (Settings.AutoFx = AutoFxParams.CreateDefault());
            switch (dial)
            {
                case ResponseDial.TriggerPoint: afx.ResponseTriggerLo = Scale01.ToRaw(s, 1.05, 1.60, 2.5); break;
                case ResponseDial.FullBright: afx.ResponseTriggerHi = Scale01.ToRaw(s, 1.5, 5.0, 7.5); break;
                case ResponseDial.SwingSpeed: afx.ResponseSpeed = Scale01.ToRaw(s, 1.0, 4.0, 4.0); break;
                case ResponseDial.Sustain: afx.ResponseSustain = Scale01.ToRaw(s, 0.0, 1.0, 1.0); break;
                case ResponseDial.DayBrightness: afx.DayBrightness = Scale01.ToRaw(s, 0.04, 0.16, 0.30); break;
                case ResponseDial.DayContrast: afx.DayContrast = Scale01.ToRaw(s, 1.0, 3.5, 4.0); break;
                default: afx.DayAdapt = Scale01.ToRaw(s, 0.25, 3.9, 5.85); break;
            }
            ApplyAutoFx(true);
        }

        /// <summary>
        /// Flips the flag in place and re-applies AutoFx. Calling it twice restores the previous
        /// state.
        /// </summary>
        private void ToggleResponseLabEnabled()
        {
            AutoFxParams afx = Settings.AutoFx ?? (Settings.AutoFx = AutoFxParams.CreateDefault());
            afx.ResponseLab = !afx.ResponseLab;
            ApplyAutoFx(true);
            SimHub.Logging.Current.Info("[BrilaZo] Deck: experimental light response " + (afx.ResponseLab ? "on" : "off"));
        }

        private void ToggleDayResponseEnabled()
        {
            AutoFxParams afx = Settings.AutoFx ?? (Settings.AutoFx = AutoFxParams.CreateDefault());
            afx.DayResponse = !afx.DayResponse;
            ApplyAutoFx(true);
            SimHub.Logging.Current.Info("[BrilaZo] Deck: daytime response " + (afx.DayResponse ? "on" : "off"));
        }

        /// <summary>
        /// Built-in presets come first, then custom presets with a non-blank name in stored order.
        /// Duplicate names are kept.
        /// </summary>
        private List<string> PresetCycleNames()
        {
            List<string> names = Preset.BuiltIns().Select(p => p.Name).ToList();
            if (Settings.CustomPresets != null)
            {
                names.AddRange(Settings.CustomPresets.Where(p => !string.IsNullOrWhiteSpace(p?.Name)).Select(p => p.Name));
            }
            return names;
        }

        /// <summary>
        /// C# % keeps the sign, so Count is added before taking the remainder again. With 5 names,
        /// current 0 and direction -1: (-1 % 5 + 5) % 5 = 4, the last name. When the active preset
        /// is not in the list, stepping forward goes to the first name and stepping back goes to
        /// the last.
        /// </summary>
        private void StepPreset(int direction)
        {
            List<string> names = PresetCycleNames();
            if (names.Count == 0) return;
            // FindIndex returns the first name that matches ignoring case, so of two duplicate
            // names the later one is never treated as current.
            int current = names.FindIndex(n => string.Equals(n, Settings.ActivePresetName, StringComparison.OrdinalIgnoreCase));
            int next = (current < 0) ? ((direction > 0) ? 0 : (names.Count - 1)) : (((current + direction) % names.Count + names.Count) % names.Count);
            ApplyPresetByName(names[next], "deck");
        }

        /// <summary>
        /// Writes both the stored setting and the live property, rebuilds the layout and persists
        /// it. Output is marked live again only when the plugin is enabled and no test pattern is
        /// showing.
        /// </summary>
        private void SetOutputModeLive(string mode)
        {
            Settings.OutputMode = mode;
            OutputMode = mode;
            UpdateImmersionLayout(true);
            PersistImmersion();
            if (Settings.Enabled && !TestPatternActive)
            {
                _liveActive = true;
            }
            SimHub.Logging.Current.Info("[BrilaZo] Deck: output mode -> " + mode);
        }

        /// <summary>
        /// An unknown current mode gives index -1, and (-1 + 1) % 3 = 0 selects AutoFX. Otherwise
        /// the list wraps from LightCast back to AutoFX.
        /// </summary>
        private void CycleOutputMode()
        {
            int current = Array.FindIndex(DeckModes, m => string.Equals(m, OutputMode, StringComparison.OrdinalIgnoreCase));
            string next = DeckModes[(current + 1) % DeckModes.Length];
            SetOutputModeLive(next);
        }

        /// <summary>
        /// Creates default flag settings if none exist, so the first toggle turns on the default's
        /// opposite state.
        /// </summary>
        private void ToggleFlagsEnabled()
        {
            FlagParams flags = Settings.Flags ?? (Settings.Flags = FlagParams.CreateDefault());
            flags.Enabled = !flags.Enabled;
            SimuLight.SetFlagParams(flags);
            SaveSettings();
            SimHub.Logging.Current.Info("[BrilaZo] Deck: race flags " + (flags.Enabled ? "on" : "off"));
        }

        private void TogglePitLimiterEnabled()
        {
            PitLimiterParams pit = Settings.PitLimiter ?? (Settings.PitLimiter = PitLimiterParams.CreateDefault());
            pit.Enabled = !pit.Enabled;
            SimuLight.SetPitLimiterParams(pit);
            SaveSettings();
            SimHub.Logging.Current.Info("[BrilaZo] Deck: pit limiter " + (pit.Enabled ? "on" : "off"));
        }

        /// <summary>
        /// Releasing and then re-taking control forces a fresh claim. The layout and both group
        /// sets are rebuilt afterwards so the new claim gets current zones.
        /// </summary>
        private void ReclaimOutput()
        {
            if (!Settings.Enabled)
            {
                SimHub.Logging.Current.Info("[BrilaZo] Deck: reset output ignored — plugin is off");
                return;
            }
            SimuLight.SetTakeover(false);
            SimuLight.SetTakeover(true);
            UpdateImmersionLayout(true);
            UpdateUniformGroups();
            UpdateInteriorGroups();
            _liveActive = true;
            SimHub.Logging.Current.Info("[BrilaZo] Deck: output re-claimed");
        }

        /// <summary>
        /// Adapter that gives the dashboards module the plugin's paths, version, clock, log and
        /// embedded pack.
        /// </summary>
        private sealed class DashHost : IDashboardsHost
        {
            private readonly BrilaZoPlugin _plugin;

            /// <summary>
            /// Static, so the process start time is read once for all DashHost instances.
            /// </summary>
            private static readonly DateTime StartedUtc = ProcessStartUtc();

            public DashHost(BrilaZoPlugin plugin)
            {
                _plugin = plugin;
            }

            public string LogTag => "[BrilaZo]";

            public string OnTrackExpression => "[BrilaZoPlugin.Dashboards.OnTrack]";

            /// <summary>
            /// Returns null when SimuLight or its capture selection is missing, or when reading
            /// fails. Otherwise returns the resolved screen keys, leaving out empty ones.
            /// </summary>
            public IReadOnlyList<string> GameScreenKeys()
            {
                try
                {
                    CaptureSelection cap = _plugin.SimuLight?.GetCaptureSelection();
                    return cap?.Resolved
                        .Select(m => m.Key)
                        .Where(k => !string.IsNullOrEmpty(k))
                        .ToList();
                }
                catch (Exception exc)
                {
                    SimHub.Logging.Current.Warn("[BrilaZo] Dashboards: the captured screens could not be read: " + exc.Message);
                    return null;
                }
            }

            /// <summary>
            /// GetFullPath resolves this relative path against the process's current directory.
            /// </summary>
            public string DataFolder => Path.GetFullPath("PluginsData\\Common\\BrilaZo");

            public string StatePath => Path.GetFullPath("PluginsData\\Common\\BrilaZo.Dashboards.json");

            public Version PluginVersion => typeof(BrilaZoPlugin).Assembly.GetName().Version;

            public DateTime UtcNow => DateTime.UtcNow;

            public DateTime SimHubStartedUtc => StartedUtc;

            /// <summary>
            /// GetManifestResourceStream returns null when no resource has that name. The caller
            /// owns the returned stream and must dispose of it.
            /// </summary>
            public Stream OpenEmbeddedPack()
            {
                return typeof(BrilaZoPlugin).Assembly.GetManifestResourceStream("SafxDashPack.zip");
            }

            public void Log(string message) => SimHub.Logging.Current.Info(message);

            public void Warn(string message) => SimHub.Logging.Current.Warn(message);

            /// <summary>
            /// Falls back to the current time if the process start time cannot be read, so the
            /// value is never earlier than the true start.
            /// </summary>
            private static DateTime ProcessStartUtc()
            {
                try
                {
                    using (Process self = Process.GetCurrentProcess())
                    {
                        return self.StartTime.ToUniversalTime();
                    }
                }
                catch (Exception)
                {
                    return DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Display state for one effect zone. The colour strings all start as the same blank value.
        /// </summary>
        private sealed class FxZone
        {
            public double Level;

            public int Count;

            public string Color = "#00000000";

            public string Glow = "#00000000";

            public string[] GlowLadder = Enumerable.Repeat("#00000000", FxGlowLadder.Length).ToArray();

            /// <summary>
            /// Always six cells per zone.
            /// </summary>
            public string[] Cells = Enumerable.Repeat("#00000000", 6).ToArray();
        }
    }
    /// <summary>
    /// Immutable. WithSnapped builds a copy instead of changing this object.
    /// </summary>
    public sealed class CaptureRealignNotice
    {
        public int Id { get; }

        public ScreenShape From { get; }

        public ScreenShape To { get; }

        public string Mode { get; }

        /// <summary>
        /// Derived from Mode, which the constructor sets from the restored flag, so the two always
        /// agree.
        /// </summary>
        public bool Restored => Mode == "Restored";

        public CaptureLayoutSnapshot Before { get; }

        public double FovBefore { get; }

        public double FovAfter { get; }

        public string LayoutAfter { get; }

        public bool Measured { get; }

        public bool Snapped { get; }

        internal CaptureRealignNotice(int id, ScreenShape from, ScreenShape to, bool restored, CaptureLayoutSnapshot before, double fovBefore, double fovAfter, string layoutAfter, bool measured, bool snapped)
        {
            Id = id;
            From = from;
            To = to;
            Mode = (restored ? "Restored" : "Aligned");
            Before = before;
            FovBefore = fovBefore;
            FovAfter = fovAfter;
            LayoutAfter = layoutAfter;
            Measured = measured;
            Snapped = snapped;
        }

        /// <summary>
        /// Passes Restored back in so the copy keeps the same Mode. Only Snapped changes.
        /// </summary>
        internal CaptureRealignNotice WithSnapped()
        {
            return new CaptureRealignNotice(Id, From, To, Restored, Before, FovBefore, FovAfter, LayoutAfter, Measured, snapped: true);
        }
    }
}
