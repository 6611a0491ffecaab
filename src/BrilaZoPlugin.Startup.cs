/*
 * Runs startup for a SimHub plugin that drives ambient lighting from screen capture. Init first
 * copies a legacy settings file into place, then loads the settings and walks them forward through
 * numbered version steps. It then creates the lamp adapter, starts the licence client, publishes
 * properties, and starts the deck bridge, update check and dashboards. Next it pushes the
 * parameter groups to the adapter and decides whether the lamps are taken over, and it starts the
 * background capture thread last. The file also holds a 900 ms cached foreground-window probe and
 * a layered process-name matcher behind it. Test-colour helpers pack the hold colour and
 * interpolate the sweep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using RendaTro.Interop;
using SimHub.Plugins;

namespace RendaTro
{
    [PluginDescription("Screen-capture driven ambient lighting with visual region mapping")]
    [PluginAuthor("lightplugin.example")]
    [PluginName("BrilaZo")]
    public partial class BrilaZoPlugin :
        IPlugin, IDataPlugin, SimHub.Plugins.IWPFSettingsV2, SimHub.Plugins.IWPFSettings
    {
        // Capture state
        private Thread _captureThread;
        /// <summary>
        /// Set true just before the capture thread starts. Volatile, so a write from one thread is
        /// not held in a cached copy by another.
        /// </summary>
        private volatile bool _captureRunning;
        private volatile bool _liveActive;
        /// <summary>
        /// Volatile for the same reason as the capture flags: the property below writes it from the
        /// caller's thread.
        /// </summary>
        private volatile bool _testPatternActive; // plugin-rendered calibration pattern

        /// <summary>
        /// The _fg fields cache the last foreground-focus answer and the time it was taken, for
        /// GameWindowInForeground.
        /// </summary>
        private string _lastGlassKey;
        private int _interiorPromoteTick;
        private DateTime _fgCheckUtc;
        private bool _fgIsGame;
        private int _ownPid;
        /// <summary>
        /// Exposed read-only through LearningHoldProcessName. Volatile because readers may sit on
        /// another thread.
        /// </summary>
        private volatile string _teachHoldProcName;

        /// <summary>
        /// Win32 handle of the window that currently has keyboard focus. It is paired with the next
        /// import to find the owning process.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Writes the owning process id into pid. The id is 0 when the handle is not a valid
        /// window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

        public RendaTroSettings Settings { get; private set; }
        public ISimuLightAdapter SimuLight { get; private set; }
        public PluginManager PluginManager { get; set; }

        public bool LiveActive
        {
            get { return _liveActive; }
            set { _liveActive = value; }
        }

        public bool TestPatternActive
        {
            get { return _testPatternActive; }
            set { _testPatternActive = value; }
        }

        public string OutputMode
        {
            get { return _outputMode; }
            // A null assignment falls back to "Classic", so this setter never stores null. Init
            // writes the field directly and uses "AutoFX" as its own fallback.
            set { _outputMode = value ?? "Classic"; }
        }

        /// <summary>Exact process name the learning hold is listening to right now — null
        /// outside that window. Read-only; not persisted.</summary>
        public string LearningHoldProcessName => _teachHoldProcName;

        /// <summary>Foreground focus probe: true when the foreground window belongs to a process
        /// that matches the game. Cached for 900ms; focus transitions are logged.</summary>
        private bool GameWindowInForeground(string gameName)
        {
            // Returns the cached answer for up to 900 ms, so frequent callers pay for the Win32
            // and process lookups at most about once per second.
            if ((DateTime.UtcNow - _fgCheckUtc).TotalMilliseconds < 900.0) return _fgIsGame;
            // The timestamp is stamped before the probe, so a probe that throws is also cached for
            // the full 900 ms instead of being retried on every call.
            _fgCheckUtc = DateTime.UtcNow;
            try
            {
                // The own process id is looked up once and reused. Zero is never a real process
                // id, so it marks "not yet read".
                if (_ownPid == 0) _ownPid = Process.GetCurrentProcess().Id;
                GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
                // A pid of 0 means no usable foreground window. Our own pid means a SimHub window
                // has focus. Both count as "not the game".
                if (pid == 0 || pid == _ownPid)
                {
                    _fgProcName = pid != 0 ? "SimHub (this app)" : "?";
                    _fgIsGame = false; // SimHub itself — the game is behind it
                }
                else
                {
                    // GetProcessById throws if the process has exited since the handle was read;
                    // the catch below turns that into "not the game". The using block releases the
                    // Process handle.
                    using (Process p = Process.GetProcessById((int)pid))
                    {
                        string pn = p.ProcessName ?? string.Empty;
                        _fgProcName = pn;
                        // A null game name becomes empty. ProcessMatchesGame then rejects it on
                        // length.
                        _fgIsGame = ProcessMatchesGame(pn, gameName ?? string.Empty);
                    }
                }
            }
            catch { _fgProcName = "?"; _fgIsGame = false; }
            // Logs only when the answer flips, so a steady state produces no repeated log lines.
            if (_fgIsGame != _fgLastLogged)
            {
                _fgLastLogged = _fgIsGame;
                SimHub.Logging.Current.Info("[BrilaZo] Learning " +
                    (_fgIsGame ? "RESUMED — game window in focus"
                               : "PAUSED — foreground is '" + _fgProcName + "', game is '" + gameName + "'"));
            }
            return _fgIsGame;
        }

        /// <summary>
        /// Tries progressively looser tests and returns true at the first that passes: two-way
        /// substring after stripping, then the alias table, then a capitals-and-digits initialism,
        /// then an anchored subsequence. Both names must keep at least 3 letters or digits after
        /// stripping.
        /// </summary>
        internal static bool ProcessMatchesGame(string processName, string gameName)
        {
            // Spaces and punctuation are dropped before comparing. For example, "Assetto Corsa
            // Competizione" becomes "AssettoCorsaCompetizione".
            string pn = StripNonAlphaNum(processName);
            string gn = StripNonAlphaNum(gameName);
            // The 3-character floor also guarantees IsAnchoredSubsequence below never indexes into
            // an empty game name.
            if (pn.Length < 3 || gn.Length < 3) return false; // too short to match reliably
            if (pn.IndexOf(gn, StringComparison.OrdinalIgnoreCase) >= 0
                || gn.IndexOf(pn, StringComparison.OrdinalIgnoreCase) >= 0) return true; // post-strip, the longer side contains the shorter
            // Removes variant endings from the process name so the alias and subsequence tests
            // compare the bare title.
            string trimmed = TrimVariantSuffixes(pn);
            // Probe both the stripped and the suffix-trimmed process name against the alias list;
            // an alias ending in '*' matches as a prefix.
            if (FgGameProcessAliases.TryGetValue(gn, out string[] alias))
                foreach (string a in alias)
                    if (string.Equals(a, pn, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(a, trimmed, StringComparison.OrdinalIgnoreCase)
                        || a.EndsWith("*") && pn.StartsWith(a.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)) return true;
            // Initialism of the process name's capitals and digits, matched against the game name.
            var cap = new System.Text.StringBuilder();
            // Reads the raw process name, because stripping would not change which characters are
            // upper case or digits. For "LeMansUltimate" this collects "LMU", which equals a game
            // name "LMU" once the earlier tests have failed.
            foreach (char c in processName)
                if (char.IsUpper(c) || char.IsDigit(c)) cap.Append(c);
            // Needs at least 3 collected characters, so one or two capitals cannot match common
            // words.
            if (cap.Length >= 3 && (string.Equals(cap.ToString(), gn, StringComparison.OrdinalIgnoreCase)
                || gn.IndexOf(cap.ToString(), StringComparison.OrdinalIgnoreCase) >= 0)) return true;
            // Anchored subsequence as the general layer underneath the alias list.
            return trimmed.Length >= 3 && IsAnchoredSubsequence(trimmed, gn);
        }

        /// <summary>
        /// Null input yields an empty string, so callers never see null back.
        /// </summary>
        private static string StripNonAlphaNum(string s)
        {
            var sb = new System.Text.StringBuilder((s ?? string.Empty).Length);
            foreach (char c in s ?? string.Empty) if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Returns the input unchanged when no suffix matches.
        /// </summary>
        private static string TrimVariantSuffixes(string s)
        {
            // Loop: several suffixes may need trimming in turn. The length floor stops the
            // title itself from trimming to the empty string.
            bool trimmed = true;
            // The loop keeps passing while some suffix was removed in the last pass and more than
            // 3 characters remain. Each pass restarts the suffix list from the top after a
            // removal.
            while (trimmed && s.Length > 3)
            {
                trimmed = false;
                // A suffix is removed only if at least 3 characters stay in front of it.
                foreach (string v in FgVariantSuffixes)
                    if (s.Length > v.Length + 2 && s.EndsWith(v, StringComparison.OrdinalIgnoreCase))
                    { s = s.Substring(0, s.Length - v.Length); trimmed = true; break; }
            }
            return s;
        }

        /// <summary>
        /// Precondition: both strings are non-empty, because index 0 is read. The only caller
        /// guarantees this through its length checks.
        /// </summary>
        private static bool IsAnchoredSubsequence(string needle, string hay)
        {
            // Subsequence in order, not membership; first characters must agree.
            if (char.ToUpperInvariant(needle[0]) != char.ToUpperInvariant(hay[0])) return false;
            // i walks through hay exactly once across all needle characters, so the order of
            // matches is enforced and each hay character is used at most once.
            int i = 0;
            // Example with needle "acc" and hay "AssettoCorsaCompetizione": the A matches at 0,
            // the first c finds C at 7, and the second c finds C at 12, so the result is true.
            foreach (char c in needle)
            {
                char up = char.ToUpperInvariant(c);
                while (i < hay.Length && char.ToUpperInvariant(hay[i]) != up) i++;
                // Running out of hay before a needle character is found means the needle is not an
                // ordered subsequence.
                if (i >= hay.Length) return false;
                // Steps past the matched character so a repeated needle letter must find a later
                // occurrence.
                i++;
            }
            return true;
        }

        /// <summary>
        /// The three _autoInteriorKey/_autoGlassKey/_autoCockpitKey groups hold per-kind key, armed
        /// and learn-key state.
        /// </summary>
        public string AutoGlassStatus { get; private set; }
        private string _autoInteriorKey, _autoGlassKey, _autoCockpitKey;
        private bool _autoInteriorArmed, _autoGlassArmed, _autoCockpitArmed;
        private string _autoInteriorLearnKey, _autoGlassLearnKey, _autoCockpitLearnKey;
        private bool _autoCockpitRefreshing;
        private DateTime _lastCockpitLearnUtc;
        private string _lastSessionKey;

        public DateTime LastCockpitLearnUtc { get { return _lastCockpitLearnUtc; } }

        public const string DefaultProfileName = "Default";

        // Day/Night tuning
        private const double DayNightNightThreshold = 0.35;
        private const double DayNightDayThreshold = 0.08;
        private const double DayNightSkyNightThreshold = 0.015;
        private const double DayNightSkyDayThreshold = 0.06;
        private const double DayNightDwellSeconds = 30.0;
        private const double DayNightClockDwellSeconds = 5.0;
        private const double DayNightLightsDwellSeconds = 60.0;
        private const double DayNightSlowTauSeconds = 120.0;
        private const double DayNightSlowSeed = 0.2;
        private const double DayNightMoveThresholdKmh = 5.0;
        private const double DayNightDiagSeconds = 60.0;
        private const double DayNightPropPollSeconds = 1.0;
        private const double DayNightPropRediscoverSeconds = 60.0;
        private const double DayNightClockStaleSeconds = 30.0;

        // Day/Night operational state
        private int _dnSide;
        private int _dnPendingSide;
        private string _dnPendingSrc;                 // which input proposed the pending side
        private DateTime _dnPendingSinceUtc;
        private DateTime _dnSlowUtc;
        private DateTime _dnDiagUtc;
        private bool _dnManualHold;
        private string _dnManualWhat;
        private bool _dnWasRunning;

        private string _dnPropsGame;
        private DateTime _dnPropsUtc;
        private string _dnClockProp;
        private string _dnLightsProp;
        private DateTime _dnPropPollUtc;

        private double _dnClockMax;
        private bool _dnClockTicked;
        private DateTime _dnClockChangedUtc;

        private DateTime _dnLightsSinceUtc;
        private DateTime _lightRosterCheckUtc;
        private string _lightRosterSig;
        private volatile bool _lightRefitActive;
        private HashSet<string> _lightLiveDevices;
        private string _lightMissingNames;
        private DateTime _firstRunCheckUtc;

        private int _autoGlassDiagTick;
        private string _lastBarFitLog;

        private const double NearSec = 1.0;
        private const double FarSec = 3.0;
        private const double CabinMoveThresholdKmh = 5.0;

        // Health monitoring
        private DateTime _healthCheckUtc;
        private DateTime? _noPictureSinceUtc;
        private string _healthLogSig;
        private bool _monitorEventsSubscribed;
        /// <summary>
        /// Seconds a device may be missing before it is treated as offline.
        /// </summary>
        private const double DeviceOfflineGraceSeconds = 10.0;

        // FX zone properties
        public const int FxCellsPerZone = 6;
        /// <summary>
        /// An 8-digit hex colour string. The fixed value is used as the dark cell colour.
        /// </summary>
        private const string FxDark = "#00000000";
        private DateTime _fxZonesUtc;
        private const double FxGlowEase = 0.22;
        private const double FxGlowFloor = 0.4;
        private const double FxGlowGain = 1.2;

        // Licensing
        private RendaTro.Licensing.LicenceClient _licence;
        /// <summary>
        /// Set during Init when lighting is enabled but CanEnable is false. In that case capture
        /// still starts but the lamps are not taken.
        /// </summary>
        private volatile bool _licenceReleased;
        private long _licenceLastTickMs;

        // Deck bridge
        private const double DeckStep = 0.05;
        private DeckBridge _deckBridge;
        private Dictionary<string, Action> _deckVerbs;

        private RendaTro.UI.OverlayWindow _overlay;
        private bool _overlayOn;
        // Bumped when the shared glass profile changes.
        private volatile int _glassProfileRevision;
        public int GlassProfileRevision { get { return _glassProfileRevision; } }

        public string CurrentGame { get; private set; }
        public string CurrentCar { get; private set; }

        // Light cast: latest capture frame handoff.
        private byte[] _capBgra;
        private int _capW, _capH, _capSeq;

        // AFX car-shot handoff.
        private byte[] _afxShotBgra;
        private int _afxShotW, _afxShotH, _afxShotSeq;
        private string _afxShotKey, _afxShotGame, _afxShotCar;
        private int _afxShotArmTicks;
        private bool _afxWasRunning;
        private const int AfxShotSettleTicks = 60;

        private int _lightCastRevision;
        public int LightCastRevision { get { return _lightCastRevision; } }
        private int _lightCast2Revision;
        public int LightCast2Revision { get { return _lightCast2Revision; } }

        // True while a game instance is capturing.
        private volatile bool _gameLive;
        // Idle-color preview frames remaining.
        private volatile int _idlePreviewFrames;

        // Open-settings count.
        private int _settingsUiOpen;

        public void PreviewIdle(double seconds)
        {
            // Converts seconds to frames at 30 per second, with a floor of 1. For example, 2.5 s
            // gives 75 frames, while 0 or a negative value still gives 1 frame.
            _idlePreviewFrames = Math.Max(1, (int)(seconds * 30.0));
        }

        private void MigrateSettingsFromRaceAmbiance(PluginManager pluginManager)
        {
            try
            {
                // The target name follows the runtime class name, so it is the file
                // ReadCommonSettings later reads under "GeneralSettings".
                string target = pluginManager.GetCommonStoragePath(new[] { GetType().Name + ".GeneralSettings.json" });
                string legacy = pluginManager.GetCommonStoragePath(new[] { "RendaTroPlugin.GeneralSettings.json" });
                // Copies only when no current settings file exists, so an existing file is never
                // overwritten. The legacy file is left in place.
                if (!File.Exists(target) && File.Exists(legacy))
                {
                    File.Copy(legacy, target);
                    SimHub.Logging.Current.Info("[BrilaZo] Settings migrated from RendaTro: " + legacy + " -> " + target);
                }
            }
            catch (Exception ex)
            {
                // A failed copy is logged and startup continues with whatever settings file
                // exists.
                SimHub.Logging.Current.Warn("[BrilaZo] Settings migration from RendaTro failed: " + ex.Message);
            }
        }

        private void ApplyIdleColor()
        {
            // Does nothing when the settings or the idle group is missing. The adapter call is
            // also skipped when SimuLight is null.
            IdleParams idle = Settings?.Idle;
            if (idle != null)
                SimuLight?.FillIdle(idle.ColorHex, idle.Brightness);
        }

        public void SetSettingsUiOpen(bool open)
        {
            // Open and close calls may arrive from several pages, so the counter is changed
            // atomically. Two opens give 2, and two closes bring it back to 0.
            int n = open
                ? Interlocked.Increment(ref _settingsUiOpen)
                : Interlocked.Decrement(ref _settingsUiOpen);
            // A close without a matching open would drive the count to -1. It is reset to 0 so the
            // next open turns the preview on again.
            if (n < 0) { Interlocked.Exchange(ref _settingsUiOpen, 0); n = 0; } // unpaired close
            SimHub.Logging.Current.Info(string.Format(
                "[BrilaZo] Tuning preview {0} (settings pages open = {1})", n > 0 ? "ON" : "off", n));
        }

        /// <summary>True while a settings page is open (tuning preview).</summary>
        public bool TuningPreviewActive => Volatile.Read(ref _settingsUiOpen) > 0;

        // Menu icon: the app's own logo.
        public System.Windows.Media.ImageSource PictureIcon { get { return BuildMenuIcon(); } }
        // Left-menu title shown for the plugin's settings entry.
        public string LeftMenuTitle { get { return "BrilaZo"; } }

        // Older-package DLL compatibility: one notice per retired name still found next to
        // this DLL (leftover copies load on top of the current build).
        private void WarnAboutOldDllNames()
        {
            try
            {
                // Looks only in the folder the running assembly was loaded from. An empty
                // location, as for an assembly loaded from memory, skips the check.
                string dir = System.IO.Path.GetDirectoryName(GetType().Assembly.Location);
                if (string.IsNullOrEmpty(dir)) return;
                // Warns once for each retired file name that is present. Errors from the file
                // system are swallowed.
                foreach (string old in new[] { "SimHub.BrilaZo.dll", "SimHub.RendaTro.dll" })
                    if (System.IO.File.Exists(System.IO.Path.Combine(dir, old)))
                        SimHub.Logging.Current.Warn("[BrilaZo] An old copy of this plugin, " + old + ", is also in " + dir + ". Close SimHub and delete it: two copies fight over the lights.");
            }
            catch { /* best effort */ }
        }

        // ── IDataPlugin ────────────────────────────────────────────────

        public void Init(PluginManager pluginManager)
        {
            // The order matters. The legacy file must be copied before ReadCommonSettings, and the
            // settings must be loaded before migrations and adapter setup.
            SimHub.Logging.Current.Info("[BrilaZo] Starting plugin");

            WarnAboutOldDllNames();
            MigrateSettingsFromRaceAmbiance(pluginManager);

            // Falls back to a new default settings object when nothing can be read.
            Settings = this.ReadCommonSettings<RendaTroSettings>(
                "GeneralSettings", () => new RendaTroSettings());

            // Settings version migrations: bring older saved settings forward to the
            // current defaults/semantics, then stamp the version.
            if (Settings.SettingsVersion < 2)
            {
                // Each version step is guarded by "< N" and stamps N on finish. A file saved at
                // version 5 therefore runs only steps 6 through 18, in ascending order. Any Spread
                // above 25 is clamped to 20.
                if (Settings.Immersion != null && Settings.Immersion.Spread > 25)
                    Settings.Immersion.Spread = 20;
                // A null preset list is replaced with an empty one, so the loop simply does not
                // run.
                foreach (var p in Settings.CustomPresets ?? new System.Collections.Generic.List<RendaTro.Interop.Preset>())
                {
                    if (p != null && p.Immersion != null && p.Immersion.Spread > 25)
                        p.Immersion.Spread = 20;
                }
                Settings.SettingsVersion = 2;
                SimHub.Logging.Current.Info("[BrilaZo] Settings upgraded to v2: immersion Spread recalibrated to 20°");
            }

            // Replaces the whole flags group, so any per-flag values saved before version 3 are
            // dropped.
            if (Settings.SettingsVersion < 3)
            {
                // Reset the race-flags group to the new per-flag defaults.
                Settings.Flags = RendaTro.Interop.FlagParams.CreateDefault();
                Settings.SettingsVersion = 3;
                SimHub.Logging.Current.Info("[BrilaZo] Settings upgraded to v3: race-flags reset to new per-flag defaults");
            }

            if (Settings.SettingsVersion < 4)
            {
                // Flag brightness lowered to 0.05.
                if (Settings.Flags != null)
                    Settings.Flags.Brightness = DeckStep;
                Settings.SettingsVersion = 4;
                SimHub.Logging.Current.Info("[BrilaZo] Settings upgraded to v4: flag brightness lowered to 0.05");
            }

            // SimuLight adapter
            SimuLight = new RendaTro.Interop.SimuLightAdapter(pluginManager);
            SimuLight.RefreshLamps();
            SimHub.Logging.Current.Info("[BrilaZo] SimuLight adapter: " + SimuLight.StatusMessage);

            if (Settings.SettingsVersion < 5)
            {
                MigrateMaskResolution();
                Settings.SettingsVersion = 5;
            }

            if (Settings.SettingsVersion < 6)
            {
                // Light Cast 2 folds into Light Cast; interior masks consolidate to glass.
                if (string.Equals(Settings.OutputMode, "LightCast2", System.StringComparison.OrdinalIgnoreCase))
                    Settings.OutputMode = "LightCast";
                MigrateInteriorMaskToGlass();
                Settings.SettingsVersion = 6;
                SimHub.Logging.Current.Info("[BrilaZo] Settings upgraded to v6: Light Cast 2 folded into Light Cast (through glass); interior masks consolidated to glass");
            }

            if (Settings.SettingsVersion < 7)
            {
                // Immersion is hidden: remap the saved output mode to Classic.
                if (string.Equals(Settings.OutputMode, "Immersion", System.StringComparison.OrdinalIgnoreCase))
                    Settings.OutputMode = "Classic";
                Settings.SettingsVersion = 7;
                SimHub.Logging.Current.Info("[BrilaZo] Settings upgraded to v7: Immersion hidden; OutputMode remapped to Classic where needed");
            }

            if (Settings.SettingsVersion < 8)
            {
                // Cabin Sense is hidden: switch it off in saved settings.
                if (Settings.CabinSense != null)
                    Settings.CabinSense.Enabled = false;
                Settings.SettingsVersion = 8;
                SimHub.Logging.Current.Info("[BrilaZo] Settings upgraded to v8: Cabin Sense disabled (feature removed/hidden)");
            }

            // No step stamps 14, so a file at 13 or 14 goes straight to the "< 15" step.
            if (Settings.SettingsVersion < 9)
            {
                // Light Cast Spread 20 -> 12; values below 20 survive.
                if (Settings.LightCast != null && Settings.LightCast.Spread >= 20.0)
                    Settings.LightCast.Spread = 12.0;
                foreach (var p in Settings.VehicleProfiles ?? new List<VehicleProfile>())
                    if (p != null && p.LightCast != null && p.LightCast.Spread >= 20.0)
                        p.LightCast.Spread = 12.0;
                Settings.SettingsVersion = 9;
                SimHub.Logging.Current.Info("[BrilaZo] Settings upgraded to v9: Light Cast Spread recalibrated to 12° for locality");
            }

            if (Settings.SettingsVersion < 10)
            {
                // "AutoCockpit" renamed to "AutoFX".
                if (string.Equals(Settings.OutputMode, "AutoCockpit", System.StringComparison.OrdinalIgnoreCase))
                    Settings.OutputMode = "AutoFX";
                Settings.SettingsVersion = 10;
                SimHub.Logging.Current.Info("[BrilaZo] Settings upgraded to v10: output mode 'AutoCockpit' renamed to 'AutoFX' (Sim Ambiance Auto FX)");
            }

            // After this step every saved output mode is "AutoFX", whatever it was before.
            if (Settings.SettingsVersion < 11)
            {
                // Any saved output mode remaps to AutoFX.
                if (!string.Equals(Settings.OutputMode, "AutoFX", System.StringComparison.OrdinalIgnoreCase))
                    Settings.OutputMode = "AutoFX";
                Settings.SettingsVersion = 11;
                SimHub.Logging.Current.Info("[BrilaZo] Settings upgraded to v11: Auto FX-only public lineup; OutputMode remapped to AutoFX where needed");
            }

            if (Settings.SettingsVersion < 12)
            {
                // Per-group Interior/Uniform options retired: force the flags off.
                if (Settings.Groups != null)
                    foreach (var g in Settings.Groups) { g.Uniform = false; g.Interior = false; }
                Settings.SettingsVersion = 12;
                SimHub.Logging.Current.Info("[BrilaZo] Settings upgraded to v12: per-group Interior/Uniform options retired (flags forced off)");
            }

            if (Settings.SettingsVersion < 13)
            {
                // First-run auto-setup is armed only while nothing is placed yet.
                Settings.FirstRunAutoDone = Settings.Placements != null && Settings.Placements.Count > 0;
                Settings.SettingsVersion = 13;
                SimHub.Logging.Current.Info("[BrilaZo] Settings upgraded to v13: first-run auto-setup " + (Settings.FirstRunAutoDone ? "skipped (rig already placed)" : "armed"));
            }

            if (Settings.SettingsVersion < 15)
            {
                // Overwrites whatever visual language was saved.
                Settings.VisualLanguage = "Cyclorama";
                Settings.SettingsVersion = 15;
                SimHub.Logging.Current.Info("[BrilaZo] Settings upgraded to v15: visual language re-pointed to Cyclorama");
            }

            if (Settings.SettingsVersion < 16)
            {
                // Remap renamed preset names and log the previous values.
                var renamed = new System.Collections.Generic.Dictionary<string, string>(
                    System.StringComparer.OrdinalIgnoreCase)
                {
                    { "Night", "Night race" }, { "Calm", "Endurance" },
                    { "Cinematic", "Endurance" }, { "Vivid", "Rally" }, { "Neon", "Rally" }
                };
                // Null and unknown names pass through unchanged. The comparer ignores case, so
                // "neon" also becomes "Rally".
                string Repoint(string n)
                {
                    string o;
                    return n != null && renamed.TryGetValue(n, out o) ? o : n;
                }
                Settings.ActivePresetName = Repoint(Settings.ActivePresetName);
                Settings.DayPresetName = Repoint(Settings.DayPresetName);
                Settings.NightPresetName = Repoint(Settings.NightPresetName);
                // Missing groups are replaced with defaults only for this log line. They are not
                // written back into Settings here.
                var c = Settings.Color ?? RendaTro.Interop.ColorParams.CreateDefault();
                var af = Settings.AutoFx ?? RendaTro.Interop.AutoFxParams.CreateDefault();
                SimHub.Logging.Current.Info("[BrilaZo] Settings upgraded to v16: pre-0-1 values were " +
                    string.Format("Brightness={0:0.###} Saturation={1:0.###} ", c.Brightness, c.Saturation) +
                    string.Format("Reactivity={0:0.###} Attack={1:0}ms Decay={2:0}ms ", af.Reactivity, c.AttackMs, c.DecayMs) +
                    "(active preset '" + (Settings.ActivePresetName ?? "none") + "')");
                Settings.SettingsVersion = 16;
            }

            if (Settings.SettingsVersion < 17)
            {
                // UiMode is either Advanced or Basic.
                Settings.UiMode = string.Equals(Settings.UiMode, "Advanced",
                    System.StringComparison.OrdinalIgnoreCase) ? "Advanced" : "Basic";
                SimHub.Logging.Current.Info("[BrilaZo] Settings upgraded to v17: UiMode = '" + Settings.UiMode + "' (surface, not visibility)");
                Settings.SettingsVersion = 17;
            }

            if (Settings.SettingsVersion < 18)
            {
                // Black floor retired: zero it wherever it was left above zero.
                int reset = 0;
                if (Settings.Color != null && Settings.Color.BlackFloor > 0.0)
                {
                    Settings.Color.BlackFloor = 0.0;
                    reset++;
                }
                if (Settings.CustomPresets != null)
                    foreach (var p in Settings.CustomPresets)
                        if (p?.Color != null && p.Color.BlackFloor > 0.0)
                        {
                            p.Color.BlackFloor = 0.0;
                            reset++;
                        }
                SimHub.Logging.Current.Info("[BrilaZo] Settings upgraded to v18: black floor retired, " + reset + " value(s) zeroed " +
                    "(the interior colour is now the resting colour)");
                Settings.SettingsVersion = 18;
            }

            // Started before the properties below are attached. Those delegates read _licence
            // through null-conditional access and report 0 minutes when no snapshot exists.
            StartLicence(pluginManager);

            // External properties
            this.AttachDelegate<BrilaZoPlugin, bool>("Enabled", () => Settings.Enabled);
            this.AttachDelegate<BrilaZoPlugin, string>("Licence.State", Licence_State);
            this.AttachDelegate<BrilaZoPlugin, int>("Licence.TrialMinutesLeft", () => _licence?.Snapshot?.MinutesLeft ?? 0);
            this.AttachDelegate<BrilaZoPlugin, string>("SimuLightStatus", () => SimuLight.StatusMessage);
            // Publishes one property per LED slot, named by the adapter's prefix followed by the
            // slot number from 1 to LedSlotCount.
            string prefix = SimuLight.LedPropertyName;
            for (int s = 1; s <= SimuLight.LedSlotCount; s++)
            {
                // Copies the loop counter into a local. Each delegate then captures its own slot
                // number instead of the single shared loop variable.
                int slot = s;
                this.AttachDelegate<BrilaZoPlugin, string>(prefix + slot, () => SimuLight.GetEffectColor(slot));
            }
            AttachFxZoneProperties();

            // Deck bridge (macro-button verb surface)
            RegisterDeckActions();
            AttachDeckProperties();
            StartDeckBridge();

            // Update check and dashboards (End disposes / stops both)
            StartUpdateCheck();
            StartDashboards();

            // Apply settings
            SimuLight.SetSavedRegions(ToRegionInfos(Settings.Regions));
            SimuLight.SetColorParams(Settings.Color);
            ApplyLayoutFov();
            SimuLight.SetImmersionParams(Settings.Immersion);
            // Each "??" with assignment both supplies a default and stores it in Settings. Later
            // code can then rely on these groups being non-null.
            SimuLight.SetClassicParams(Settings.Classic ?? (Settings.Classic = ClassicParams.CreateDefault()));
            SimuLight.SetLightCastParams(Settings.LightCast ?? (Settings.LightCast = LightCastParams.CreateDefault()));
            SimuLight.SetLightCast2Params(Settings.LightCast2 ?? (Settings.LightCast2 = LightCast2Params.CreateDefault()));
            SimuLight.SetAutoFxParams(Settings.AutoFx ?? (Settings.AutoFx = AutoFxParams.CreateDefault()));
            ApplyInteriorLamps();
            SimuLight.SetFlagParams(Settings.Flags ?? (Settings.Flags = FlagParams.CreateDefault()));
            SimuLight.SetPitLimiterParams(Settings.PitLimiter ?? (Settings.PitLimiter = PitLimiterParams.CreateDefault()));
            SimuLight.SetCabinSenseParams(Settings.CabinSense ?? (Settings.CabinSense = CabinSenseParams.CreateDefault()));
            // Falls back to "AutoFX" when the saved mode is null. The OutputMode setter uses
            // "Classic" instead.
            _outputMode = Settings.OutputMode ?? "AutoFX";

            // Three outcomes follow. Enabled but not licensed holds the takeover. Enabled and
            // licensed takes the lamps and goes live. Disabled does neither. The capture loop
            // starts in all three cases.
            if (Settings.Enabled && !CanEnable)
            {
                // Held at startup: capture comes up, lamps stay un-taken until the licence resolves.
                _licenceReleased = true;
                SimHub.Logging.Current.Info("[BrilaZo] [Licence] L4 startup takeover held: " + (_licence?.Snapshot?.State));
            }
            else if (Settings.Enabled)
            {
                SimuLight.SetTakeover(true);
                UpdateImmersionLayout(true);
                UpdateUniformGroups();
                UpdateInteriorGroups();
                _liveActive = true;
            }

            // Started last, after settings, adapter and properties are all in place.
            StartCaptureLoop();
        }

        private void StartCaptureLoop()
        {
            // The flag is raised before Start, so the loop never observes a false flag at its
            // first check.
            _captureRunning = true;
            // A background thread does not keep the process alive when SimHub exits.
            _captureThread = new Thread(CaptureLoop) { IsBackground = true, Name = "BrilaZo.Capture" };
            _captureThread.Start();
        }

        /// <summary>Pick preview target (ARGB with alpha forced); 0 releases.</summary>
        private volatile int _testHoldArgb;
        /// <summary>Swatch-preview sweep switch.</summary>
        private volatile bool _testSweepOn;
        /// <summary>Swatch-preview brightness.</summary>
        private const double TestSweepLevel = 0.45;

        public void SetTestHold(byte r, byte g, byte b)
        {
            // Alpha is forced to 0xFF, so even black (0,0,0) packs to 0xFF000000 and stays
            // distinct from 0, which means "released". For example, r=255, g=128, b=0 gives
            // 0xFFFF8000.
            _testHoldArgb = unchecked((int)0xFF000000 | (r << 16) | (g << 8) | b);
        }

        public void ClearTestHold()
        {
            _testHoldArgb = 0;
        }

        public void SetTestSweep(bool on)
        {
            _testSweepOn = on;
        }

        private static void SweepColor(double u, out byte r, out byte g, out byte b)
        {
            // Linear interpolation between adjacent hue stops.
            double t = System.Math.Max(0.0, System.Math.Min(1.0, u)) * (SweepStops.Length - 1);
            // At u=1 the index would be the last stop and i+1 would overrun. Clamping to the
            // second-last stop with f=1.0 yields the last stop exactly.
            int i = (int)t; if (i > SweepStops.Length - 2) i = SweepStops.Length - 2;
            double f = t - i;
            int s0 = SweepStops[i], s1 = SweepStops[i + 1];
            // Shift binds tighter than "&", so each term extracts one 8-bit channel from the
            // 0xRRGGBB stop. The blended value is truncated by the byte cast.
            r = (byte)((s0 >> 16 & 0xFF) + ((s1 >> 16 & 0xFF) - (s0 >> 16 & 0xFF)) * f);
            g = (byte)((s0 >> 8 & 0xFF) + ((s1 >> 8 & 0xFF) - (s0 >> 8 & 0xFF)) * f);
            b = (byte)((s0 & 0xFF) + ((s1 & 0xFF) - (s0 & 0xFF)) * f);
        }
    }
}
