/*
 * Runs the settings screen: the constructor fills every control from the plugin's settings, and
 * three DispatcherTimers keep the screen current. The preview runs at about 15 ticks a second, the
 * header at about 10, and a group of status refreshes every 2 s. The timers start on Loaded and
 * stop on Unloaded, which also tells the plugin whether the settings UI is open. A welcome overlay
 * can open on start, switching between its welcome panel and a tour panel. The tour panel offers
 * LED tests, a capture-screen picker built from _captureSources, and preset chips drawn from the
 * built-in and custom presets. The _syncing flags carry the usual guard: while code is writing a
 * value into a control, the change handlers ignore the events that write raises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SimHub.Plugins;
using RendaTro.Interop;

namespace RendaTro.UI
{
    public partial class SettingsControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// -1 matches no real revision, so the first UpdateHealthBanner after a reset sees a
        /// change. Loaded sets it back to -1 for the same reason.
        /// </summary>
        private int _healthRevisionShown = -1;
        private double _viewZoom = 1.0;
        private Color _lastColor = Colors.Black;
        /// <summary>
        /// These flags start true, so change handlers that check them ignore events until the
        /// matching Sync method has filled its controls.
        /// </summary>
        private bool _syncingColor = true;
        private bool _syncingAfx = true;
        private bool _syncingMode = true;
        private double _lastBarFan = -1.0;
        private bool _syncingClassic = true;
        private bool _syncingLightCast = true;
        private bool _syncingLightCast2 = true;
        private List<LightCastPreset> _allLcPresets = new List<LightCastPreset>();
        private List<LightCast2Preset> _allLc2Presets = new List<LightCast2Preset>();
        private bool _syncingIdle = true;
        private string _idleColorHex = "#1030FF";
        /// <summary>
        /// Starting width-to-height ratio for the AutoFX shot view: 32/9 ≈ 3.56.
        /// </summary>
        private double _afxShotAspect = 32.0 / 9.0;
        private readonly OverlaySnapshot _afxSnap = new OverlaySnapshot();
        private readonly List<Ellipse> _afxDots = new List<Ellipse>();
        private readonly Dictionary<VehicleProfile, Border> _libRows = new Dictionary<VehicleProfile, Border>();
        private List<MaskZone> _glassZones = new List<MaskZone>();
        private int _glassDragIdx = -1;
        private bool _glassFollowLive = true;
        private double _glassBrightness = 2.2;
        private int _glassBrushSize = 1;
        private bool _syncingFlags = true;
        private bool _syncingPitLimiter = true;
        private string _pitLimiterColorHex = "#00B4FF";
        private bool _syncingCabinSense = true;
        private bool _syncingFov = true;
        private List<RegionInfo> _headerRegions = new List<RegionInfo>();
        private readonly List<Rectangle> _ledCells = new List<Rectangle>();
        private bool _ledFallback = true;
        private string _ledOrderSignature = string.Empty;
        /// <summary>
        /// Starting width-to-height ratio for the LED preview: 16/3 ≈ 5.33.
        /// </summary>
        private double _previewAspect = 16.0 / 3.0;
        /// <summary>
        /// Zone keys, selections and drag-start rectangles compare ordinally without case, so
        /// "Left" and "left" are the same entry in all of them.
        /// </summary>
        private readonly Dictionary<string, ZoneVisual> _zones = new Dictionary<string, ZoneVisual>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _selectedTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double[]> _dragStartRects = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _marqueeBase = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<GroupOverlay> _groupOverlays = new List<GroupOverlay>();
        private readonly Dictionary<string, PuckVisual> _pucks = new Dictionary<string, PuckVisual>(StringComparer.OrdinalIgnoreCase);
        private readonly List<UIElement> _physDecor = new List<UIElement>();
        private readonly Dictionary<string, FrameworkElement> _screenPills = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase);
        private readonly List<UIElement> _aimDecor = new List<UIElement>();
        private readonly HashSet<string> _libGameFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _libCarFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private int _lampChipCount = -1;
        private List<CaptureSourceInfo> _captureSources = new List<CaptureSourceInfo>();
        /// <summary>
        /// Snapshots are taken back newest-first, so repeated undo walks back through edits in
        /// reverse order.
        /// </summary>
        private readonly Stack<UiSnapshot> _undo = new Stack<UiSnapshot>();
        private string _blackFloorColorHex = "#FFFFFF";
        private List<Preset> _allPresets = new List<Preset>();
        /// <summary>
        /// Holds a control character that no real preset name equals, so the first comparison with
        /// the active preset name finds a difference and forces a redraw.
        /// </summary>
        private string _lastActiveShown = "\u0001";
        private readonly List<UIElement> _aimAid = new List<UIElement>();

        public SettingsControl(BrilaZoPlugin plugin)
        {
            // _plugin is set before InitializeComponent, because XAML can raise change events
            // while it loads, and handlers that reach _plugin would otherwise meet a null.
            _plugin = plugin;
            // The view is placed before the handlers are wired, so setting its ranges and first
            // states raises nothing.
            BuildView();
            InitializeComponent();
            // The Raf* theme resources are defined before anything below looks one up.
            ApplyVisualLanguage();
            // 66 ms works out to about 15 redraws a second of the LED preview and the AutoFX bar
            // dots.
            _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(66) }; // ~15 fps: smooth enough, cheap
            _previewTimer.Tick += (s, e) =>
            {
                UpdatePreview();
                UpdateAfxBarDots();
            };

            // Persist a colour edit after ~0.6 s of quiet, but not while a slider is still being dragged.
            _colorPersistTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _colorPersistTimer.Tick += (s, e) =>
            {
                // While a slider is still being dragged the timer keeps running, so it checks
                // again every 600 ms until the drag ends.
                if (SliderFeel.IsDragging) return;
                // The timer stops before the save, so a burst of edits ends in one PersistColor
                // call; the elapsed time is logged next.
                _colorPersistTimer.Stop();
                Stopwatch sw = Stopwatch.StartNew();
                _plugin.PersistColor();
                SimHub.Logging.Current.Info("[BrilaZo] Settings saved after an edit: " + sw.ElapsedMilliseconds + " ms");
            };

            _headerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) }; // ~10 fps
            _headerTimer.Tick += (s, e) => UpdateHeader();

            // AutoFX learned colours and the status rows: refresh every ~2 s
            _afxLearnedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // All fifteen refreshes run in order on the UI thread, because DispatcherTimer ticks
            // on the dispatcher, so each one may touch controls directly. A slow step delays the
            // rest of the chain.
            _afxLearnedTimer.Tick += (s, e) => { UpdateAfxLearnedSwatch(); SyncAfxSourceRows(); UpdateAfxLearnStatus(); PollAutoFxShot(); UpdateSetupChecklist(); UpdateLightRefitStatus(); SyncActivePresetUi(); UpdateDayNightStatus(); RebuildLearningLibraryIfChanged(); RedrawAfxOverlays(); RebuildInteriorLampChips(); UpdateHealthBanner(); SyncLicenceUi(); SyncUpdateUi(); SyncCaptureRealignUi(); };

            _plugin.EnabledChanged += OnPluginEnabledChanged;

            Loaded += (s, e) =>
            {
                // Loaded can fire more than once, for example when a host tab is shown again, so
                // everything here is written to be repeatable.
                _previewTimer.Start();
                _headerRegionCountdown = 0;
                _headerTimer.Start();
                _afxLearnedTimer.Start();
                PollAutoFxShot();
                UpdateSetupChecklist();
                UpdateLightRefitStatus();
                // Going back to the sentinel makes UpdateHealthBanner redraw even if the health
                // revision hasn't moved since the screen was last shown.
                _healthRevisionShown = -1;
                UpdateHealthBanner();
                _fovCarryReady = true;
                _plugin.SetSettingsUiOpen(true);
                AttachLicenceUi();
                SyncUpdateUi();
                SyncCaptureRealignUi();
                // The handler is removed before it is added, so repeated Loaded events leave
                // exactly one subscription instead of stacking duplicates.
                _plugin.CaptureRealignChanged -= OnCaptureRealignChanged;
                _plugin.CaptureRealignChanged += OnCaptureRealignChanged;
                _plugin.EnabledChanged -= OnPluginEnabledChanged;
                _plugin.EnabledChanged += OnPluginEnabledChanged;
                SyncEnabledUi(_plugin.Settings.Enabled);
            };
            Unloaded += (s, e) =>
            {
                // Stopping the timers matters because a running DispatcherTimer stays referenced
                // by the dispatcher and would keep this control ticking while off-screen.
                _previewTimer.Stop();
                _headerTimer.Stop();
                _afxLearnedTimer.Stop();
                _plugin.EnabledChanged -= OnPluginEnabledChanged;
                _plugin.CaptureRealignChanged -= OnCaptureRealignChanged;
                // Mirrors the SetSettingsUiOpen(true) in Loaded, so the plugin's flag follows what
                // is really visible.
                _plugin.SetSettingsUiOpen(false);
                DetachLicenceUi();
            };

            SyncEnabledUi(_plugin.Settings.Enabled);
            RefreshDeviceList();
            // The source list comes before the pickers, because BuildTourScreens and the screen
            // picker draw their cards from _captureSources.
            RefreshCaptureSources();
            InitScreenPicker();
            InitDashboards();
            // Brand mark in the header; hidden when there is nothing to show.
            if (HeaderMark != null) { HeaderMark.Source = BrandMark.Full as System.Windows.Media.ImageSource; if (HeaderMark.Source == null) HeaderMark.Visibility = System.Windows.Visibility.Collapsed; }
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
            // The preset combo is filled before SyncActivePresetUi, so the active preset has an
            // item to select.
            RefreshPresetCombo();
            SyncActivePresetUi();
            RefreshLcPresetCombo();
            RefreshLc2PresetCombo();
            SyncIdleControls();
            UpdateOverlayButtons();
            SyncAutoFxControls();
            RebuildLearningLibraryIfChanged(); // initial fill
            RebuildInteriorLampChips(); // initial fill
            ApplyUiMode();
            RafFonts.LogOnce(TryFindResource("RafStencil") as System.Windows.Media.FontFamily);
            SyncEssentialsFromRaw();
            // The welcome overlay is handled last, so every control behind it already shows the
            // current settings when it fades in.
            ShowWelcomeIfNeeded();
            // Stores the current LightCast revision numbers as the starting point, so later
            // comparisons see only changes made after the screen opened.
            _lastLightCastRevision = _plugin.LightCastRevision;
            _lastLightCast2Revision = _plugin.LightCast2Revision;
        }

        private void ShowWelcomeIfNeeded()
        {
            // The switches are synced even when the overlay stays hidden, so the header toggle
            // shows the saved setting.
            SyncWelcomeSwitches();
            if (!_plugin.Settings.ShowWelcomeOnOpen) return;
            OpenWelcome();
        }

        // ------------------------------------------------------ first-run welcome / credit tour

        private void WelcomeShowOnOpen_Changed(object sender, RoutedEventArgs e)
        {
            // SyncWelcomeSwitches sets IsChecked on both switches, which raises this event again;
            // the guard stops that echo from being saved back. IsChecked == true treats an
            // indeterminate (null) box as off.
            if (_syncingWelcomeCheck || WelcomeShowOnOpenCheck == null) return;
            SetShowWelcomeOnOpen(WelcomeShowOnOpenCheck.IsChecked == true);
        }

        private void HeaderWelcomeToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingWelcomeCheck || HeaderWelcomeToggle == null) return;
            SetShowWelcomeOnOpen(HeaderWelcomeToggle.IsChecked == true);
        }

        /// <summary>
        /// Saves and logs only when the value really changes, then always re-mirrors both switches.
        /// For example, ticking the panel checkbox saves true and checks the header toggle; the
        /// toggle's own Changed event is swallowed by the guard.
        /// </summary>
        private void SetShowWelcomeOnOpen(bool on)
        {
            if (_plugin.Settings.ShowWelcomeOnOpen != on)
            {
                _plugin.Settings.ShowWelcomeOnOpen = on;
                _plugin.SaveSettings();
                SimHub.Logging.Current.Info("[BrilaZo] Welcome screen on open: " + (on ? "on" : "off"));
            }
            SyncWelcomeSwitches();
        }

        /// <summary>Keep the welcome-panel checkbox and the header ribbon switch mirroring Settings.ShowWelcomeOnOpen.</summary>
        private void SyncWelcomeSwitches()
        {
            // try/finally makes sure the flag drops back even if setting IsChecked throws;
            // otherwise every later user click would be ignored.
            _syncingWelcomeCheck = true;
            try
            {
                bool on = _plugin.Settings.ShowWelcomeOnOpen;
                if (WelcomeShowOnOpenCheck != null) WelcomeShowOnOpenCheck.IsChecked = on;
                if (HeaderWelcomeToggle != null) HeaderWelcomeToggle.IsChecked = on;
            }
            finally { _syncingWelcomeCheck = false; }
        }

        /// <summary>Shows the welcome panel (checklist + "Take the tour").</summary>
        private void OpenWelcome()
        {
            if (WelcomeOverlay == null) return;
            SyncWelcomeSwitches();
            // The welcome panel is shown and the tour hidden, so the overlay always opens on the
            // welcome step.
            WelcomeOverlay.Visibility = Visibility.Visible;
            WelcomePanel.Visibility = Visibility.Visible;
            TourPanel.Visibility = Visibility.Collapsed;
            // Refresh the checklist every time the panel opens.
            UpdateSetupChecklist();
            FadeIn(WelcomePanel);
        }

        private static void FadeIn(UIElement el)
        {
            if (el == null) return;
            // Animates opacity from 0 to 1 over 280 ms with a quadratic ease. BeginAnimation
            // replaces any opacity animation already running on the element, so a quick reopen
            // restarts the fade cleanly.
            el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)) { EasingFunction = new QuadraticEase() });
        }

        /// <summary>Runs a soft left-to-right wave through the LED strip of whichever overlay panel is showing
        /// (welcome or tour); each cell gets a glow in its own colour the first time round.</summary>
        private void PulseWelcomeLedStrip()
        {
            // Each call sets every cell's opacity from the clock, so the wave only moves if this
            // is called again and again. When neither panel is visible it does nothing.
            if (WelcomeOverlay == null || WelcomeOverlay.Visibility != Visibility.Visible) return;
            // The welcome strip wins when both panels could qualify; the tour's horizon strip is
            // used only when the tour is showing.
            UniformGrid ug = (WelcomePanel != null && WelcomePanel.Visibility == Visibility.Visible)
                ? WelcomeLedStrip : (TourPanel != null && TourPanel.Visibility == Visibility.Visible ? TourHorizonStrip : null);
            if (ug == null) return;
            double t = Environment.TickCount / 1000.0;
            int idx = 0;
            foreach (object child in ug.Children)
            {
                Border b = child as Border;
                if (b == null) continue;
                // The glow is added once, in the cell's current background colour. A cell whose
                // background isn't a SolidColorBrush gets no glow, and the check repeats on every
                // call.
                if (b.Effect == null)
                {
                    SolidColorBrush sb = b.Background as SolidColorBrush;
                    if (sb != null) b.Effect = new DropShadowEffect { Color = sb.Color, BlurRadius = 12, ShadowDepth = 0, Opacity = 0.90 };
                }
                // One cycle takes 2.6 s, and each later cell lags 0.077 of a cycle, about 0.2 s,
                // so the bright crest moves left to right. Opacity then swings between 0.40 and
                // 1.0; for example, when sin = -1 the cell sits at 0.40.
                double phase = Math.PI * 2 * (t / 2.6 - idx * 0.077);
                b.Opacity = 0.40 + 0.60 * (0.5 + 0.5 * Math.Sin(phase));
                idx++;
            }
        }

        /// <summary>Back from the tour to the welcome panel, committing the screen picked on the tour.</summary>
        private void TourBack_Click(object sender, RoutedEventArgs e)
        {
            // The pick is committed before the tour is hidden, so a screen chosen on the tour
            // takes effect on the way back.
            CommitTourScreenPick();
            TourPanel.Visibility = Visibility.Collapsed;
            WelcomePanel.Visibility = Visibility.Visible;
            FadeIn(WelcomePanel);
        }

        /// <summary>The tour panel's sweep button.</summary>
        private void TourTestSweep_Click(object sender, MouseButtonEventArgs e) { StartTestSweep(); }

        /// <summary>Tap version of the colour test.</summary>
        private void TestColorTap_Click(object sender, MouseButtonEventArgs e) { TestColor_Click(sender, e); }

        /// <summary>Tap version of the LED sweep.</summary>
        private void TestSweepTap_Click(object sender, MouseButtonEventArgs e) { StartTestSweep(); }

        /// <summary>Tap version of "Off": cancels any live test/sweep.</summary>
        private void TestOffTap_Click(object sender, MouseButtonEventArgs e) { TestOff_Click(sender, e); }

        /// <summary>Tour panel's own "Off" button in its test row.</summary>
        private void TourTestOff_Click(object sender, MouseButtonEventArgs e) { TestOff_Click(sender, e); }

        // ------------------------------------------ screen picker on the tour

        /// <summary>Fills the tour's screen picker: the monitor map when it can be built, otherwise one card per capture source.</summary>
        private void BuildTourScreens()
        {
            // The monitor map is preferred; when BuildTourScreenMap succeeds, whatever it built is
            // kept and no cards are drawn.
            if (TourScreensPanel == null) return;
            if (BuildTourScreenMap()) return;
            // Clearing first makes a rebuild replace the old cards rather than append new ones.
            TourScreensPanel.Children.Clear();

            Brush accent = (Brush)FindResource("RafAccent");
            SolidColorBrush line = new SolidColorBrush(Color.FromRgb(0x2A, 0x32, 0x3D));
            foreach (CaptureSourceInfo c in _captureSources)
            {
                // The "ALL" entry is skipped in any case, because a card picks exactly one screen.
                if (string.Equals(c.Id, "ALL", StringComparison.OrdinalIgnoreCase)) continue;
                // The current screen gets a 2 px accent border, bold text and a ✓. A null Label
                // falls back to "Screen " + Id, so Id "2" reads "Screen 2". Tag carries the Id
                // that TourScreen_Click reads.
                Border card = new Border
                {
                    CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 12, 18, 12), Margin = new Thickness(0, 0, 10, 10), MinWidth = 100,
                    Cursor = Cursors.Hand, Tag = c.Id,
                    Background = c.IsCurrent ? new SolidColorBrush(Color.FromArgb(34, 0xE9, 0xA2, 0x4A)) : new SolidColorBrush(Color.FromRgb(0x16, 0x1B, 0x22)),
                    BorderBrush = c.IsCurrent ? accent : line, BorderThickness = new Thickness(c.IsCurrent ? 2 : 1),
                    ToolTip = c.IsCurrent ? "This is the captured screen." : "Click to capture this screen instead.",
                    Child = new TextBlock
                    {
                        Text = (c.Label ?? "Screen " + c.Id) + (c.IsCurrent ? " ✓" : ""), FontSize = 12.5,
                        FontWeight = c.IsCurrent ? FontWeights.Bold : FontWeights.Normal,
                        Foreground = c.IsCurrent ? new SolidColorBrush(Color.FromRgb(0xE8, 0xEB, 0xEF)) : new SolidColorBrush(Color.FromRgb(0x96, 0xA0, 0xAC)),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                };
                card.MouseLeftButtonUp += TourScreen_Click;
                // Only cards for other screens get hover handlers, so the current card's accent
                // border is never swapped out by a MouseLeave.
                if (!c.IsCurrent)
                {
                    card.MouseEnter += (s, _) => ((Border)s).BorderBrush = accent;
                    card.MouseLeave += (s, _) => ((Border)s).BorderBrush = line;
                }
                TourScreensPanel.Children.Add(card);
            }
        }

        private void TourScreen_Click(object sender, MouseButtonEventArgs e)
        {
            // Cards without a string Tag are ignored, so no empty id reaches SetCaptureSource.
            string tag = (sender as FrameworkElement) == null ? null : (sender as FrameworkElement).Tag as string;
            if (string.IsNullOrEmpty(tag)) return;
            if (_plugin.SimuLight.SetCaptureSource(tag))
            {
                // Records when the switch began; the status text warns that the capture takes a
                // few seconds to rebuild.
                _tourCaptureSwitchUtc = DateTime.UtcNow;
                if (TourCaptureText != null) TourCaptureText.Text = "Switching capture. SimHub takes a few seconds to rebuild it…";
            }
            else if (TourCaptureText != null)
            {
                TourCaptureText.Text = "Couldn't switch capture source (" + _plugin.SimuLight.CaptureSourceStatus + ").";
            }
            // The list is refreshed and the cards redrawn whether or not the switch worked, so the
            // ✓ shows what the capture source really is now.
            RefreshCaptureSources();
            BuildTourScreens();
        }

        /// <summary>Each built-in preset's own tint; custom presets share one colour.</summary>
        private static Color PresetTint(string name)
        {
            // Each built-in preset gets its own colour, consistent across surfaces.
            if (Eq(name, "Night race"))  return Color.FromRgb(0x2B, 0x4C, 0x9B);
            // Names match without case, so a custom preset named "rally" gets Rally's tint. Any
            // name not listed gets the shared custom colour.
            if (Eq(name, "Day race"))    return Color.FromRgb(0xE9, 0xA2, 0x4A);
            if (Eq(name, "Endurance"))   return Color.FromRgb(0x8A, 0x5F, 0x8E);
            if (Eq(name, "Rally"))       return Color.FromRgb(0xC4, 0x56, 0x6B);
            if (Eq(name, "Default"))     return Color.FromRgb(0x87, 0x90, 0xA0);
            return Color.FromRgb(0x5E, 0x6F, 0xA8); // custom presets: a calm slate blue
        }

        private static bool Eq(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        /// <summary>Draws a preset's tiny glyph (24 px, in the given ink).
        /// Built-ins: night (crescent + star), day (sun with rays), endurance (stopwatch), rally (terrain over a horizon),
        /// default (half-filled ring); custom presets: three slider rows with knobs.</summary>
        private static System.Windows.UIElement PresetGlyph(string name, Brush ink)
        {
            // IsHitTestVisible is false, so clicks pass through the glyph to the chip underneath.
            Canvas box = new Canvas { Width = 24, Height = 24, IsHitTestVisible = false };
            // local helpers (small enough to read) ----------------------------------------------------
            Path Shape(string data)
            {
                // Geometry.Parse reads the path mini-language; round joins and caps keep thin
                // strokes soft at 24 px.
                Path p = new Path { Data = Geometry.Parse(data), StrokeLineJoin = PenLineJoin.Round, StrokeEndLineCap = PenLineCap.Round, StrokeStartLineCap = PenLineCap.Round };
                return p;
            }
            UIElement Stroke(string data, double w) { var p = Shape(data); p.Stroke = ink; p.StrokeThickness = w; return p; }
            UIElement Fill(string data) { var p = Shape(data); p.Fill = ink; return p; }
            // Sets the Canvas left and top attached properties and returns the same element, so
            // placement fits inside a Children.Add call.
            UIElement Place(UIElement el, double x, double y) { Canvas.SetLeft(el, x); Canvas.SetTop(el, y); return el; }

            if (Eq(name, "Night race"))
            {
                box.Children.Add(Fill("M 16.4,4.6 A 8,8 0 1 0 16.4,19.4 A 6.4,6.4 0 1 1 16.4,4.6 Z"));          // crescent
                box.Children.Add(Fill("M 18.6,6.2 L 19.5,8.4 L 21.7,9.3 L 19.5,10.2 L 18.6,12.4 L 17.7,10.2 L 15.5,9.3 L 17.7,8.4 Z")); // star
            }
            else if (Eq(name, "Day race"))
            {
                // A 9 px disc placed at 12 − 4.5 = 7.5 is centred on the canvas midpoint (12,12).
                box.Children.Add(Place(new Ellipse { Width = 9, Height = 9, Fill = ink }, 12 - 4.5, 12 - 4.5));
                for (int k = 0; k < 8; k++)
                {
                    // Eight rays at 45° steps run from radius 7.6 to 10.4 around (12,12). For
                    // example, k = 0 gives the segment from (19.60,12.00) to (22.40,12.00).
                    double ang = k * Math.PI / 4.0;
                    double x1 = 12 + Math.Cos(ang) * 7.6, y1 = 12 + Math.Sin(ang) * 7.6;
                    double x2 = 12 + Math.Cos(ang) * 10.4, y2 = 12 + Math.Sin(ang) * 10.4;
                    // InvariantCulture keeps the decimal point a dot; under a culture that writes
                    // "19,60", the commas would be read as coordinate separators and the path
                    // would break.
                    box.Children.Add(Stroke(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "M {0:F2},{1:F2} L {2:F2},{3:F2}", x1, y1, x2, y2), 1.8));
                }
            }
            else if (Eq(name, "Endurance"))
            {
                // A 15 px ring placed at (4.5,6.5) is centred on (12,14), below the crown strokes
                // drawn at y 3.6.
                box.Children.Add(Place(new Ellipse { Width = 15, Height = 15, Stroke = ink, StrokeThickness = 1.8 }, 4.5, 6.5)); // ring
                box.Children.Add(Stroke("M 12,10.5 L 12,14 L 14.6,15.4", 1.8));                                  // two hands
                box.Children.Add(Stroke("M 9.6,3.6 L 14.4,3.6", 1.8));                                           // crown
                box.Children.Add(Stroke("M 12,3.6 L 12,6.4", 1.8));
            }
            else if (Eq(name, "Rally"))
            {
                box.Children.Add(Fill("M 2.4,17.4 L 8.6,7.2 L 13.2,14.8 L 15.4,11.4 L 21.6,17.4 Z"));            // two dunes
                box.Children.Add(Stroke("M 3.2,20.4 L 20.8,20.4", 1.8));                                          // horizon
            }
            else if (Eq(name, "Default"))
            {
                box.Children.Add(Place(new Ellipse { Width = 15, Height = 15, Stroke = ink, StrokeThickness = 1.8 }, 4.5, 4.5)); // ring
                // The arc runs from the ring's top (12,4.5) to its bottom (12,19.5) through the
                // right side, so only the right half is filled.
                box.Children.Add(Fill("M 12,4.5 A 7.5,7.5 0 0 1 12,19.5 Z"));                                    // solid half-circle, lit edge on the right
            }
            else // custom presets: three slider rows, each with a knob
            {
                box.Children.Add(Stroke("M 4.4,7.2 L 19.6,7.2", 1.8));
                box.Children.Add(Stroke("M 4.4,12 L 19.6,12", 1.8));
                box.Children.Add(Stroke("M 4.4,16.8 L 19.6,16.8", 1.8));
                // Each 5.2 px knob is offset by half its size (2.6), so it sits centred on its
                // slider line at (cx,cy).
                foreach (var mk in new[] { new { cx = 9.0, cy = 7.2 }, new { cx = 15.0, cy = 12.0 }, new { cx = 7.5, cy = 16.8 } })
                    box.Children.Add(Place(new Ellipse { Width = 5.2, Height = 5.2, Fill = ink }, mk.cx - 2.6, mk.cy - 2.6));
            }
            return box;
        }

        /// <summary>One preset chip: glyph + name. Tapping applies the look; the active one gets an accent ring and glow.</summary>
        private Border BuildPresetChip(string name, bool on, MouseButtonEventHandler click)
        {
            Color tint = PresetTint(name);
            // FindResource throws if the key is missing, and the unboxing cast needs the resource
            // to be a Color, not a brush.
            Color accent = (Color)FindResource("RafAccentColor");
            Color edge = Color.FromRgb(0x24, 0x2A, 0x36);

            // glyph: a rounded square with a radial gradient in the preset's tint, the 24x24 glyph centred on top.
            Grid box = new Grid { Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Center };
            // The active chip gets a stronger gradient (alpha 0x6E to 0x1E) and border (0x88) than
            // an inactive one (0x3C to 0x12, and 0x44). The gradient origin is off-centre toward
            // the top-left.
            box.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
                Background = new RadialGradientBrush(Color.FromArgb(on ? (byte)0x6E : (byte)0x3C, tint.R, tint.G, tint.B),
                                                     Color.FromArgb(on ? (byte)0x1E : (byte)0x12, tint.R, tint.G, tint.B))
                             { GradientOrigin = new Point(0.36, 0.30), Center = new Point(0.5, 0.5) },
                BorderBrush = new SolidColorBrush(Color.FromArgb(on ? (byte)0x88 : (byte)0x44, tint.R, tint.G, tint.B))
            });
            // The active glyph is drawn in light ink; an inactive one uses its own tint at alpha
            // 0xE0.
            UIElement glyph = PresetGlyph(name, new SolidColorBrush(on ? Color.FromRgb(0xE9, 0xEB, 0xF0) : Color.FromArgb(0xE0, tint.R, tint.G, tint.B)));
            glyph.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            glyph.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            box.Children.Add(glyph);

            TextBlock label = new TextBlock
            {
                Text = name, FontSize = 14, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(9, 0, 2, 0),
                Foreground = new SolidColorBrush(on ? Color.FromRgb(0xE9, 0xEB, 0xF0) : Color.FromRgb(0xAE, 0xB6, 0xC4))
            };

            StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(box);
            content.Children.Add(label);

            // Tag holds the preset name for the click handler. Only the active chip gets the
            // accent border and a soft accent glow.
            Border chip = new Border
            {
                CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Padding = new Thickness(6, 6, 16, 6),
                Margin = new Thickness(0, 0, 8, 8), Cursor = Cursors.Hand, Tag = name, Child = content,
                Background = on ? new LinearGradientBrush(Color.FromRgb(0x1E, 0x1A, 0x12), Color.FromRgb(0x10, 0x15, 0x1E), 135) : (Brush)new SolidColorBrush(Color.FromRgb(0x16, 0x1B, 0x22)),
                BorderBrush = new SolidColorBrush(on ? accent : edge),
                Effect = on ? new DropShadowEffect { Color = accent, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.34 } : null,
                ToolTip = on ? "“" + name + "” is the look you're running." : "Apply “" + name + "” — the four dials move with it."
            };
            chip.MouseLeftButtonUp += click;
            // Inactive chips brighten their border to the accent at alpha 0x8C on hover and go
            // back to the edge colour on leave. The active chip has no hover handlers, so its ring
            // stays.
            if (!on) { chip.MouseEnter += (s, _) => ((Border)s).BorderBrush = new SolidColorBrush(Color.FromArgb(0x8C, accent.R, accent.G, accent.B)); chip.MouseLeave += (s, _) => ((Border)s).BorderBrush = new SolidColorBrush(edge); }
            return chip;
        }

        /// <summary>Fills a WrapPanel with one chip per preset (selected = the active one); tapping applies it.</summary>
        private void BuildPresetChipRow(WrapPanel panel, MouseButtonEventHandler click)
        {
            // The panel is cleared before refilling, so a redraw never leaves stale chips behind.
            if (panel == null) return;
            panel.Children.Clear();
            string active = _plugin.Settings.ActivePresetName;
            // Built-ins come first and custom presets follow; a null CustomPresets list counts as
            // empty. A chip is marked on when its name matches ActivePresetName, ignoring case.
            List<string> names = RendaTro.Interop.Preset.BuiltIns().Select(p => p.Name).ToList();
            names.AddRange((_plugin.Settings.CustomPresets ?? new List<Preset>()).Select(p => p.Name));
            foreach (string nm in names) panel.Children.Add(BuildPresetChip(nm, Eq(nm, active), click));
        }

        /// <summary>
        /// The tour's chips use TourPreset_Click, so the same chip builder can serve other rows
        /// with their own handlers.
        /// </summary>
        private void BuildTourPresets() { BuildPresetChipRow(TourPresetsPanel, TourPreset_Click); }
    }
}
