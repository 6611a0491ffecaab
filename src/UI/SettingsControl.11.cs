/*
 * Builds the plugin's settings panel and keeps it in step with the plugin: the constructor wires
 * three repeating timers and fills every control from the saved settings, while the Loaded and
 * Unloaded handlers start and stop those timers and attach and detach the plugin's enabled and
 * licence events. A short-lived timer redraws the rig-health banner shortly after a recheck, and
 * the banner is rebuilt only when the plugin's health revision moves. Licence state feeds a header
 * badge and the Licence section, and activation and release run asynchronously behind a busy flag.
 * The welcome overlay, guided tour screen map and test tap handlers route back into shared
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using RendaTro.Health;
using RendaTro.Interop;
using RendaTro.Licensing;
using SimHub.Plugins.Styles;
using CaptureSourceInfo = RendaTro.Interop.CaptureSourceInfo;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Last health revision drawn into the banner; UpdateHealthBanner returns early while the
        /// plugin reports this same value, and each Loaded resets it to -1 so the banner is redrawn
        /// on reopening.
        /// </summary>
        private int _healthRevisionShown = -1;
        private Color _lastColor = Colors.Black;
        private bool _syncingColor = true;
        private bool _syncingAfx = true;
        private bool _syncingMode = true;

        private double _lastBarFan = -1.0;

        // Classic-mode manual config (synced from settings, no control re-fire).
        private bool _syncingClassic = true;
        private bool _syncingLightCast = true;
        private bool _syncingLightCast2 = true;
        private List<LightCastPreset> _allLcPresets = new List<LightCastPreset>();
        private List<LightCast2Preset> _allLc2Presets = new List<LightCast2Preset>();

        // "Screen off" settings (synced silently from the plugin settings).
        private bool _syncingIdle = true;
        private string _idleColorHex = "#1030FF";

        // ---- Automatic driver-view detection (screen map) ----
        private readonly OverlaySnapshot _afxSnap = new OverlaySnapshot();
        private readonly List<Ellipse> _afxDots = new List<Ellipse>();
        /// <summary>
        /// Default width divided by height for the screenshot map; 3.5555… is 32 divided by 9.
        /// </summary>
        private double _afxShotAspect = 3.5555555555555554;
        private readonly Dictionary<VehicleProfile, Border> _libRows =
            new Dictionary<VehicleProfile, Border>();
        // Eyes-only "Glass" mask editor, operating on the preview bar.
        private List<MaskZone> _glassZones = new List<MaskZone>();
        private int _glassDragIdx = -1;
        private bool _glassFollowLive = true;
        /// <summary>
        /// With _glassFollowLive set, the mask editor tracks the live bar rather than a frozen
        /// frame.
        /// </summary>
        private double _glassBrightness = 2.2;   // the freeze frame's display boost, for editing
        private int _glassBrushSize = 1;         // paint brush edge length (1,2,4,8), top resolution
        private bool _syncingFlags = true;

        // ---- Pit-limiter orange overlay ----
        private bool _syncingPitLimiter = true;
        private string _pitLimiterColorHex = "#00B4FF";

        // ---- Cabin-light driver view (synced from settings) ----
        private bool _syncingCabinSense = true;

        private bool _syncingFov = true;

        private readonly List<Rectangle> _ledCells = new List<Rectangle>();
        private List<RegionInfo> _headerRegions = new List<RegionInfo>();
        /// <summary>
        /// Default width divided by height for the LED preview; 5.333… is 16 divided by 3.
        /// </summary>
        private double _previewAspect = 5.333333333333333;
        private bool _ledFallback = true;
        private string _ledOrderSignature = string.Empty;
        /// <summary>
        /// These keyed collections compare names ignoring case, so "Left" and "left" address the
        /// same zone, selection or drag entry.
        /// </summary>
        private readonly Dictionary<string, ZoneVisual> _zones = new Dictionary<string, ZoneVisual>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _selectedTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double[]> _dragStartRects = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _marqueeBase = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Group marquee overlays
        private readonly List<GroupOverlay> _groupOverlays = new List<GroupOverlay>();
        private readonly Dictionary<string, PuckVisual> _pucks = new Dictionary<string, PuckVisual>(StringComparer.OrdinalIgnoreCase);
        private readonly List<UIElement> _physDecor = new List<UIElement>();
        // Physical-layout screen rectangles (numbered pills), sim-screen selection pop.
        private readonly Dictionary<string, FrameworkElement> _screenPills = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase);
        private readonly List<UIElement> _aimDecor = new List<UIElement>();                   // per-car silhouette + front marker
        // Game / car filters driven by the ratings (connected to Your sims)
        private readonly HashSet<string> _libGameFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _libCarFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private int _lampChipCount = -1;
        private List<CaptureSourceInfo> _captureSources = new List<CaptureSourceInfo>();
        // Edit history
        private readonly Stack<UiSnapshot> _undo = new Stack<UiSnapshot>();
        private string _blackFloorColorHex = "#FFFFFF";
        private List<Preset> _allPresets = new List<Preset>();
        private string _lastActiveShown = "\u0001";   // active-preset highlighting guard

        // Aiming aid: body + opacity (optional), car silhouette + shield normal. NEVER the beam/cabin zones.
        private readonly List<UIElement> _aimAid = new List<UIElement>();

        /// <summary>
        /// Wiring order matters here: timers and handlers are created first, then every Sync and
        /// Refresh call fills controls from the current settings, and finally the light-cast
        /// revisions are recorded as the baseline for later comparisons.
        /// </summary>
        public SettingsControl(BrilaZoPlugin plugin)
        {
            _plugin = plugin;
            InitializeComponent();

            _previewTimer = new DispatcherTimer();
            // 66 ms gives roughly 15 preview and dot redraws per second.
            _previewTimer.Interval = TimeSpan.FromMilliseconds(66);
            _previewTimer.Tick += delegate { UpdatePreview(); UpdateAfxBarDots(); };

            _colorPersistTimer = new DispatcherTimer();
            _colorPersistTimer.Interval = TimeSpan.FromMilliseconds(600);
            // Each tick stops the timer first, so one persist happens after the last restart; a
            // burst of colour edits within 600 ms of each other becomes a single save.
            _colorPersistTimer.Tick += delegate
            {
                _colorPersistTimer.Stop();
                _plugin.PersistColor();
            };

            _headerTimer = new DispatcherTimer();
            _headerTimer.Interval = TimeSpan.FromMilliseconds(100);
            _headerTimer.Tick += delegate { UpdateHeader(); };
            // The two-second timer carries the slow status refreshes, keeping the fast timers down
            // to preview and header drawing.
            _afxLearnedTimer = new DispatcherTimer();
            _afxLearnedTimer.Interval = TimeSpan.FromSeconds(2);
            _afxLearnedTimer.Tick += delegate
            {
                UpdateAfxLearnedSwatch();
                SyncAfxSourceRows();
                UpdateAfxLearnStatus();
                PollAutoFxShot();
                UpdateSetupChecklist();
                UpdateLightRefitStatus();
                SyncActivePresetUi();
                UpdateDayNightStatus();
                RebuildLearningLibraryIfChanged();
                RedrawAfxOverlays();
                RebuildInteriorLampChips();
                UpdateHealthBanner();
                SyncLicenceUi();
            };

            _plugin.EnabledChanged += OnPluginEnabledChanged;

            // Removing before adding leaves exactly one EnabledChanged handler, whether the
            // constructor's subscription is still attached or a previous Unloaded removed it.
            Loaded += delegate
            {
                _plugin.EnabledChanged -= OnPluginEnabledChanged;
                _plugin.EnabledChanged += OnPluginEnabledChanged;
                SyncEnabledUi(_plugin.Settings.Enabled);
                _previewTimer.Start();
                _headerRegionCountdown = 0;
                _headerTimer.Start();
                _afxLearnedTimer.Start();
                PollAutoFxShot();
                UpdateSetupChecklist();
                UpdateLightRefitStatus();
                _healthRevisionShown = -1;
                UpdateHealthBanner();
                // Reopening the panel re-marks the FOV carry as ready and tells the plugin the
                // settings UI is visible; Unloaded reverses the visible flag.
                _fovCarryReady = true;
                _plugin.SetSettingsUiOpen(true);
                AttachLicenceUi();
            };
            // Stopping the timers and dropping the plugin event handlers here keeps a closed panel
            // from being updated or kept reachable through the plugin's events.
            Unloaded += delegate
            {
                _previewTimer.Stop();
                _headerTimer.Stop();
                _afxLearnedTimer.Stop();
                _plugin.EnabledChanged -= OnPluginEnabledChanged;
                _plugin.SetSettingsUiOpen(false);
                DetachLicenceUi();
            };

            // Runs before Loaded as well, so controls already show the right state when the panel
            // first appears.
            SyncEnabledUi(_plugin.Settings.Enabled);
            RefreshDeviceList();
            RefreshCaptureSources();
            InitScreenPicker();
            SyncColorControls();
            SyncImmersionControls();
            SyncClassicControls();
            SyncLightCastControls();
            SyncLightCast2Controls();
            SyncGlassControls();
            SyncFlagsControls();
            SyncPitLimiterControls();
            SyncCabinSenseControls();
            SyncFovCalc();
            RefreshPresetCombo();
            SyncActivePresetUi();
            RefreshLcPresetCombo();
            RefreshLc2PresetCombo();
            SyncIdleControls();
            UpdateOverlayButtons();
            SyncAutoFxControls();
            RebuildLearningLibraryIfChanged();
            RebuildInteriorLampChips();
            ApplyUiMode();
            ApplyVisualLanguage();
            RafFonts.LogOnce(TryFindResource("RafStencil") as System.Windows.Media.FontFamily);
            SyncEssentialsFromRaw();
            ShowWelcomeIfNeeded();
            _lastLightCastRevision = _plugin.LightCastRevision;
            _lastLightCast2Revision = _plugin.LightCast2Revision;
        }

        /// <summary>
        /// Without the host element there is no picker; when it exists, an applied monitor change
        /// refreshes the capture list and schedules a health recheck.
        /// </summary>
        private void InitScreenPicker()
        {
            if (CaptureMapHost == null) return;
            _captureMap = new MonitorMapView(_plugin);
            _captureMap.Applied += delegate
            {
                RefreshCaptureSources();
                RefreshHealthSoon();
            };
            CaptureMapHost.Child = _captureMap;
        }

        /// <summary>
        /// Returns false only when the tour panel is absent. The map is created once and reused;
        /// when it is already in the panel it is reloaded rather than re-added, and otherwise the
        /// panel is cleared so the map is its only child.
        /// </summary>
        private bool BuildTourScreenMap()
        {
            if (TourScreensPanel == null) return false;
            if (_tourMap == null)
            {
                _tourMap = new MonitorMapView(_plugin);
                _tourMap.Applied += delegate
                {
                    // The switch time is stored so tour code can tell how long ago capture was
                    // rebuilt.
                    _tourCaptureSwitchUtc = DateTime.UtcNow;
                    if (TourCaptureText != null)
                        TourCaptureText.Text = "Switching capture — SimHub is rebuilding its capture engine (a few seconds)…";
                    RefreshCaptureSources();
                    RefreshHealthSoon();
                };
            }
            if (!TourScreensPanel.Children.Contains(_tourMap))
            {
                TourScreensPanel.Children.Clear();
                TourScreensPanel.Children.Add(_tourMap);
            }
            else
            {
                _tourMap.Reload();
            }
            return true;
        }

        /// <summary>
        /// Applies a screen choice left pending in the tour map; with no pending change nothing is
        /// written.
        /// </summary>
        private void CommitTourScreenPick()
        {
            if (_tourMap != null && _tourMap.HasPendingChange)
            {
                SimHub.Logging.Current.Info("[BrilaZo] Guided setup: applying the screens picked on step 2");
                _tourMap.CommitPending();
            }
        }

        /// <summary>
        /// Asks the plugin to recheck now, then redraws the banner 900 ms later. Any earlier
        /// pending timer is stopped and replaced, so rapid calls give one redraw 900 ms after the
        /// last call.
        /// </summary>
        private void RefreshHealthSoon()
        {
            _plugin.RecheckHealth();
            if (_healthSoonTimer != null) _healthSoonTimer.Stop();
            _healthSoonTimer = new DispatcherTimer();
            _healthSoonTimer.Interval = TimeSpan.FromMilliseconds(900);
            _healthSoonTimer.Tick += delegate
            {
                _healthSoonTimer.Stop();
                UpdateHealthBanner();
            };
            _healthSoonTimer.Start();
        }

        /// <summary>
        /// Clears and refills the issue list only on a new revision. An empty issue list collapses
        /// the whole banner.
        /// </summary>
        private void UpdateHealthBanner()
        {
            if (HealthBanner == null || HealthIssuesPanel == null) return;
            int revision = _plugin.HealthRevision;
            if (revision == _healthRevisionShown) return;
            _healthRevisionShown = revision;
            IReadOnlyList<RigIssue> issues = _plugin.HealthIssues;
            HealthIssuesPanel.Children.Clear();
            HealthBanner.Visibility = issues.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            for (int i = 0; i < issues.Count; i++)
                HealthIssuesPanel.Children.Add(BuildIssueRow(issues[i], i > 0));
        }

        /// <summary>
        /// Lays out one issue as a fixed 96-px severity column and a stretching body column of
        /// title, wrapped detail, action buttons and a HIDE link. Brushes and styles are resource
        /// references, so they follow theme changes.
        /// </summary>
        private FrameworkElement BuildIssueRow(RigIssue issue, bool ruled)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            bool isError = issue.Severity == RigSeverity.Error;
            var severity = new TextBlock
            {
                Text = isError ? "ERROR" : "WARNING",
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 0, 0)
            };
            severity.SetResourceReference(FrameworkElement.StyleProperty, "RafCap");
            severity.SetResourceReference(TextBlock.ForegroundProperty, isError ? "RafAlert" : "RafAccent");
            Grid.SetColumn(severity, 0);
            grid.Children.Add(severity);

            var body = new StackPanel();
            var title = new TextBlock
            {
                Text = issue.Title,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "RafText");
            body.Children.Add(title);

            var detail = new TextBlock { Text = issue.Detail };
            detail.SetResourceReference(FrameworkElement.StyleProperty, "RafFieldDesc");
            detail.MaxWidth = 640;
            detail.Margin = new Thickness(0, 2, 0, 6);
            body.Children.Add(detail);

            var actions = new WrapPanel();
            foreach (RigAction item in issue.Actions)
            {
                // A local copy per pass gives each button's handler its own action.
                RigAction action = item;
                var button = new SHButtonSecondary
                {
                    Content = action.Label,
                    Margin = new Thickness(0, 0, 6, 4)
                };
                button.Click += delegate { RunIssueAction(action); };
                actions.Children.Add(button);
            }

            var hide = new TextBlock
            {
                Text = "HIDE",
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 4),
                ToolTip = "Hide this until something about it changes. It comes back if the problem does."
            };
            hide.SetResourceReference(FrameworkElement.StyleProperty, "RafCap");
            // Hiding is keyed by the issue's signature; the recheck then rebuilds the banner
            // without it.
            hide.MouseLeftButtonUp += delegate
            {
                _plugin.HideIssue(issue.Signature);
                RefreshHealthSoon();
            };
            actions.Children.Add(hide);
            body.Children.Add(actions);

            Grid.SetColumn(body, 1);
            grid.Children.Add(body);

            var row = new Border
            {
                Padding = new Thickness(0, 8, 0, 6),
                Child = grid,
                BorderThickness = new Thickness(0, ruled ? 1 : 0, 0, 0)
            };
            row.SetResourceReference(Border.BorderBrushProperty, "RafBorder");
            return row;
        }

        /// <summary>
        /// Picking the screens returns early without any refresh. The layout radios and plugin-run
        /// actions fall through to refresh capture sources, reload the map and schedule a health
        /// recheck, so the banner reflects the result.
        /// </summary>
        private void RunIssueAction(RigAction action)
        {
            switch (action.Id)
            {
                case "open-screens":
                    OpenScreenPicker();
                    return;
                case "layout-triple":
                    if (FovTripleRadio != null) FovTripleRadio.IsChecked = true;
                    break;
                case "layout-single":
                    if (FovSingleRadio != null) FovSingleRadio.IsChecked = true;
                    break;
                default:
                    _plugin.RunHealthAction(action.Id);
                    break;
            }
            RefreshCaptureSources();
            if (_captureMap != null) _captureMap.Reload();
            RefreshHealthSoon();
        }

        /// <summary>
        /// The Capture section lives in Advanced mode, so a different mode is switched and saved
        /// first, then the section is shown and the map reloaded.
        /// </summary>
        private void OpenScreenPicker()
        {
            if (!string.Equals(_plugin.Settings.UiMode, "Advanced", StringComparison.OrdinalIgnoreCase))
            {
                _plugin.Settings.UiMode = "Advanced";
                _plugin.SaveSettings();
                ApplyUiMode();
            }
            ShowAdvancedSection("Capture");
            if (_captureMap != null) _captureMap.Reload();
        }

        /// <summary>
        /// Any state other than Licensed or Disabled, including LicensedOffline and trial states,
        /// triggers a fresh server check when the panel opens.
        /// </summary>
        private void AttachLicenceUi()
        {
            _plugin.LicenceChanged += OnLicenceChanged;
            _plugin.LicenceBlocked += OnLicenceBlocked;
            SyncLicenceUi();
            LicenceSnapshot status = _plugin.LicenceStatus;
            if (status != null && status.State != LicenceState.Licensed && status.State != LicenceState.Disabled)
                _plugin.RefreshLicence();
        }

        private void DetachLicenceUi()
        {
            _plugin.LicenceChanged -= OnLicenceChanged;
            _plugin.LicenceBlocked -= OnLicenceBlocked;
        }

        /// <summary>
        /// Plugin events are queued onto this control's dispatcher, so the UI is only touched on
        /// its own thread whatever thread raises them.
        /// </summary>
        private void OnLicenceChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(SyncLicenceUi));
        }

        private void OnLicenceBlocked(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => GoToAdvanced("Licence")));
        }

        /// <summary>
        /// Gate for turning output on: when the plugin refuses, it forces the plugin off, syncs the
        /// switch to off and opens the Licence section, returning false.
        /// </summary>
        private bool LicenceAllowsSwitchOn()
        {
            if (_plugin.CanEnable) return true;
            _plugin.SetEnabled(false);
            SyncEnabledUi(false);
            GoToAdvanced("Licence");
            return false;
        }

        /// <summary>
        /// A missing status or Disabled hides the badge and shows a fixed title. Otherwise each
        /// state maps to a badge and a title, and a null badge (licensed states) hides it.
        /// </summary>
        private void SyncLicenceUi()
        {
            LicenceSnapshot status = _plugin.LicenceStatus;
            if (HeaderLicenceBadge == null) return;
            if (status == null || status.State == LicenceState.Disabled)
            {
                HeaderLicenceBadge.Visibility = Visibility.Collapsed;
                if (LicenceTitleText != null)
                    LicenceTitleText.Text = "Licensing is off in this build";
                if (LicenceDetailText != null)
                    LicenceDetailText.Text = status?.Message ?? "";
                return;
            }

            string badge, title;
            bool blocked = !status.AllowsOutput;
            switch (status.State)
            {
                case LicenceState.Trial:
                    // One minute reads "1 min left"; twelve minutes reads "Trial · 12 min left".
                    badge = status.MinutesLeft == 1
                        ? "Trial · 1 min left"
                        : string.Format("Trial · {0} min left", status.MinutesLeft);
                    title = "Free trial";
                    break;
                case LicenceState.TrialExpired:
                    badge = "Trial ended";
                    title = "Your trial has ended";
                    break;
                case LicenceState.Refused:
                    badge = "Key problem";
                    title = "There's a problem with your key";
                    break;
                case LicenceState.Licensed:
                case LicenceState.LicensedOffline:
                    badge = null;
                    title = "Licensed";
                    break;
                default:
                    // Any other state splits on AllowsOutput: output still allowed reads as a
                    // trial starting, otherwise as an unreachable server.
                    badge = status.AllowsOutput ? "Starting trial" : "Licence check needed";
                    title = status.AllowsOutput ? "Starting your free trial" : "Can't reach the licence server";
                    break;
            }

            HeaderLicenceBadge.Visibility = badge == null ? Visibility.Collapsed : Visibility.Visible;
            HeaderLicenceText.Text = badge ?? "";
            // Accent colour marks the badge when output is blocked.
            HeaderLicenceText.Foreground = (Brush)FindResource(blocked ? "RafAccent" : "RafText");

            if (LicenceTitleText == null) return;
            LicenceTitleText.Text = title;
            LicenceDetailText.Text = status.Message ?? "";

            // Counted as activated here only with a non-empty key and a Licensed or
            // LicensedOffline state; that shows the key and machine name and hides key entry and
            // buying.
            bool activatedHere = !string.IsNullOrEmpty(status.Key)
                && (status.State == LicenceState.Licensed || status.State == LicenceState.LicensedOffline);
            LicenceThisPc.Visibility = activatedHere ? Visibility.Visible : Visibility.Collapsed;
            LicenceKeyEntry.Visibility = activatedHere ? Visibility.Collapsed : Visibility.Visible;
            LicenceBuyButton.Visibility = activatedHere ? Visibility.Collapsed : Visibility.Visible;
            if (activatedHere)
                LicenceKeyText.Text = status.Key + "  ·  this PC: " + status.MachineName;

            string foot;
            if (!status.LastContactUtc.HasValue)
                foot = "Not checked with the licence server yet in this session.";
            else
                foot = "Last checked with the licence server " + status.LastContactUtc.Value.ToLocalTime().ToString("g") + ".";
            LicenceFootText.Text = status.Environment == "staging"
                ? foot + "  (TEST BUILD: staging licence server)"
                : foot;
        }

        private void HeaderLicenceBadge_Click(object sender, MouseButtonEventArgs e)
        {
            GoToAdvanced("Licence");
        }

        /// <summary>
        /// The busy flag and disabled button stop a second activation while one is awaited; the
        /// finally block re-enables and resyncs even if the call throws. The key box is cleared
        /// only on success.
        /// </summary>
        private async void LicenceActivate_Click(object sender, RoutedEventArgs e)
        {
            if (_licenceBusy) return;
            string key = (LicenceKeyBox.Text ?? "").Trim();
            if (key.Length == 0)
            {
                ShowLicenceResult("Paste your key first. It starts SAFX-.", false);
                return;
            }
            _licenceBusy = true;
            LicenceActivateButton.IsEnabled = false;
            ShowLicenceResult("Checking the key…", true);
            try
            {
                LicenceClient.ActionResult result = await _plugin.ActivateLicenceAsync(key);
                ShowLicenceResult(result.Message, result.Ok);
                if (result.Ok) LicenceKeyBox.Text = "";
            }
            finally
            {
                _licenceBusy = false;
                LicenceActivateButton.IsEnabled = true;
                SyncLicenceUi();
            }
        }

        /// <summary>
        /// Nothing is sent unless the user confirms with OK; the busy flag guards the awaited
        /// release the same way as activation.
        /// </summary>
        private async void LicenceDeactivate_Click(object sender, RoutedEventArgs e)
        {
            if (_licenceBusy) return;
            if (MessageBox.Show(
                    "Release this PC?\n\nThe key's slot on this PC is freed so it can be used on another PC. BrilaZo stops driving your lights here until a key is activated again.",
                    "BrilaZo", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;
            _licenceBusy = true;
            LicenceDeactivateButton.IsEnabled = false;
            try
            {
                LicenceClient.ActionResult result = await _plugin.DeactivateLicenceAsync();
                ShowLicenceResult(result.Message, result.Ok);
            }
            finally
            {
                _licenceBusy = false;
                LicenceDeactivateButton.IsEnabled = true;
                SyncLicenceUi();
            }
        }

        private void LicenceBuy_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://lights-plugin.example/buy");
        }

        private void LicenceLost_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://lights-plugin.example/key");
        }

        /// <summary>
        /// Only the request is started here; the resulting status reaches the UI through
        /// LicenceChanged.
        /// </summary>
        private void LicenceRefresh_Click(object sender, RoutedEventArgs e)
        {
            _plugin.RefreshLicence();
            ShowLicenceResult("Checking with the licence server…", true);
        }

        /// <summary>
        /// Success text uses the dim brush and failures the accent brush; empty text collapses the
        /// line.
        /// </summary>
        private void ShowLicenceResult(string text, bool ok)
        {
            LicenceResultText.Text = text;
            LicenceResultText.Foreground = (Brush)FindResource(ok ? "RafTextDim" : "RafAccent");
            LicenceResultText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Shell execute hands the address to the system's default handler; any failure to launch
        /// is ignored, so the click simply does nothing.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        private void ShowWelcomeIfNeeded()
        {
            OpenWelcome();
        }

        /// <summary>
        /// Shows the welcome panel inside the overlay and hides the tour panel, refreshing the
        /// checklist before fading in.
        /// </summary>
        private void OpenWelcome()
        {
            if (WelcomeOverlay == null) return;
            WelcomeOverlay.Visibility = Visibility.Visible;
            WelcomePanel.Visibility = Visibility.Visible;
            TourPanel.Visibility = Visibility.Collapsed;
            UpdateSetupChecklist();
            FadeIn(WelcomePanel);
        }

        /// <summary>
        /// Opacity runs from 0 to 1 over 280 ms with a quadratic ease; starting a new animation
        /// replaces one already running on the element.
        /// </summary>
        private static void FadeIn(UIElement el)
        {
            if (el == null) return;
            var anim = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(280)));
            anim.EasingFunction = new QuadraticEase();
            el.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        /// <summary>
        /// Runs only while the welcome panel is on screen. Each LED border gets a glow in its own
        /// solid colour the first time, and its opacity follows a sine wave between 0.40 and 1.00.
        /// </summary>
        private void PulseWelcomeLedStrip()
        {
            if (WelcomeLedStrip == null || WelcomeOverlay == null
                || WelcomeOverlay.Visibility != Visibility.Visible
                || WelcomePanel == null || WelcomePanel.Visibility != Visibility.Visible)
                return;
            double now = Environment.TickCount / 1000.0;
            int i = 0;
            foreach (object child in WelcomeLedStrip.Children)
            {
                var b = child as Border;
                if (b == null) continue;
                if (b.Effect == null)
                {
                    var sb = b.Background as SolidColorBrush;
                    if (sb != null)
                        b.Effect = new System.Windows.Media.Effects.DropShadowEffect
                        {
                            Color = sb.Color, BlurRadius = 12, ShadowDepth = 0,
                            Opacity = 0.9
                        };
                }
                // One cycle lasts 2.6 s, and each LED lags the previous by 0.077 of a cycle (about
                // 0.2 s), so the brightness travels along the strip.
                double phase = (2.0 * Math.PI) * ((now / 2.6) - i * 0.077);
                b.Opacity = 0.40 + 0.60 * (0.5 + 0.5 * Math.Sin(phase));
                i++;
            }
        }

        /// <summary>
        /// Any screens picked in the tour are committed before leaving it, so going back does not
        /// lose the choice.
        /// </summary>
        private void TourBack_Click(object sender, RoutedEventArgs e)
        {
            CommitTourScreenPick();
            TourPanel.Visibility = Visibility.Collapsed;
            WelcomePanel.Visibility = Visibility.Visible;
            FadeIn(WelcomePanel);
        }

        private void TourTestSweep_Click(object sender, MouseButtonEventArgs e)
        {
            StartTestSweep();
        }

        /// <summary>
        /// Mouse taps reuse the button handlers; MouseButtonEventArgs is a RoutedEventArgs, so the
        /// arguments pass straight through.
        /// </summary>
        private void TestColorTap_Click(object sender, MouseButtonEventArgs e)
        {
            TestColor_Click(sender, e);
        }

        private void TestSweepTap_Click(object sender, MouseButtonEventArgs e)
        {
            StartTestSweep();
        }

        private void TestOffTap_Click(object sender, MouseButtonEventArgs e)
        {
            TestOff_Click(sender, e);
        }

        private void TourTestOff_Click(object sender, MouseButtonEventArgs e)
        {
            TestOff_Click(sender, e);
        }
    }
}
