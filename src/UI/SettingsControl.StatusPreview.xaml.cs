/*
 * Keeps the settings panel in step with the plugin and its SimuLight host. It reads plugin flags,
 * settings and lamps to paint the header pills, status lines, setup checklist and basic dash, and
 * it sends the user's toggles and test clicks back to the plugin. Enable changes all pass through
 * SyncEnabledUi, whose _syncing flag stops its own switch writes from re-entering the toggle
 * handlers. Test colours and the light sweep share one hold flag and one ten-second
 * DispatcherTimer that ends either of them. UpdatePreview paints the captured frame, or a cached
 * rainbow while the test pattern runs, and keeps the zone shapes on ZoneCanvas matched to the
 * host's regions by target id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfButton = System.Windows.Controls.Button;

namespace RendaTro.UI
{
    public partial class SettingsControl
    {
        /// <summary>
        /// Writes one line per lamp with its name, type, segment count and connection state, adding
        /// "(disabled)" for disabled lamps. The status lines are refreshed first and the setup
        /// checklist last, on every path including the empty one.
        /// </summary>
        private void RefreshDeviceList()
        {
            RefreshStatus();
            var lamps = _plugin.SimuLight.Lamps;
            // A null or empty lamp list clears the text, but the checklist still runs so that its
            // device step shows as pending.
            if (lamps == null || lamps.Count == 0) { DevicesText.Text = string.Empty; UpdateSetupChecklist(); return; }
            var sb = new System.Text.StringBuilder();
            foreach (var lamp in lamps)
                sb.AppendLine($"{lamp.Name}  [{lamp.TypeName}]  {lamp.Segments.Count} segments  {(lamp.IsConnected ? "connected" : "DISCONNECTED")}{(lamp.IsEnabled ? string.Empty : "  (disabled)")}");
            // TrimEnd drops the trailing newline that AppendLine leaves after the last lamp.
            DevicesText.Text = sb.ToString().TrimEnd();
            UpdateSetupChecklist();
        }

        // ---- shared header controls -------------------------------------------------

        private void UpdateHeaderPills()
        {
            // The LIVE/TEST/IDLE pill dot is driven from code so it stays in sync
            // with the runtime flags.
            string label; Color dot;
            // The checks run in priority order. A disabled plugin reads OFF even if its live or
            // test flags are still set, and TEST outranks LIVE when both are on.
            if (!_plugin.Settings.Enabled)            { label = "OFF";  dot = Color.FromRgb( 92, 102, 117); }
            else if (_plugin.TestPatternActive)       { label = "TEST"; dot = Color.FromRgb(242, 233, 220); }
            else if (_plugin.LiveActive)              { label = "LIVE"; dot = Color.FromRgb(233, 162,  74); }
            else                                      { label = "IDLE"; dot = Color.FromRgb(135, 144, 160); }
            // _headerDotLabel caches the last label, so the dot brush is only rebuilt when the
            // label actually changes.
            if (_headerDotLabel != label)
            {
                _headerDotLabel      = label;
                LivePillDot.Fill     = new SolidColorBrush(dot);
            }
            // Mode chip — one short mode word in plain English.
            var mode = _plugin.Settings.OutputMode ?? "AutoFX";
            bool isAuto  = string.Equals(mode, "AutoFX",     StringComparison.OrdinalIgnoreCase);
            bool isImmer = string.Equals(mode, "Immersion",  StringComparison.OrdinalIgnoreCase);
            bool isLc    = string.Equals(mode, "LightCast",  StringComparison.OrdinalIgnoreCase);
            bool isLc2   = string.Equals(mode, "LightCast2", StringComparison.OrdinalIgnoreCase);
            ModePillText.Text = isAuto ? "AUTO FX" : isImmer ? "IMMERSION" : isLc ? "LIGHT CAST · GLASS" : isLc2 ? "LIGHT CAST · INTERIOR" : "CLASSIC";
            // LightCast and LightCast2 each read their own NightResponse. Every other mode, AutoFX
            // and classic included, reads Immersion.NightBoost, and a missing settings block
            // counts as 0.
            var nightResp = isLc ? (_plugin.Settings.LightCast?.NightResponse ?? 0)
                          : isLc2 ? (_plugin.Settings.LightCast2?.NightResponse ?? 0)
                          : (_plugin.Settings.Immersion?.NightBoost ?? 0);
            // NIGHT needs three things: the plugin on, a night setting above 0.01 and the host's
            // NightLevel past 0.5. For example, NightBoost 0.3 with NightLevel 0.7 qualifies,
            // while NightLevel 0.4 does not.
            bool nightOn = _plugin.Settings.Enabled && nightResp > 0.01
                        && _plugin.SimuLight.NightLevel > 0.5;
            // NIGHT is an inline "· NIGHT" suffix in LivePillText (set below).
            NightPill.Visibility = System.Windows.Visibility.Collapsed;
            // The chip counts the LED bars, not segments.
            if (_headerRegions.Count == 0) DevicesPillText.Text = "NO DEVICES";
            else
            {
                // Several regions can share a bar, so bars are counted as distinct BarIndex
                // values. Regions on bars 0, 0 and 1 give "2 BARS · 3 LEDS".
                int barCount = _headerRegions.Select(r => r.BarIndex).Distinct().Count();
                DevicesPillText.Text = $"{barCount} BAR{(barCount == 1 ? "" : "S")}" +
                                       $" · {_headerRegions.Count} LEDS";
            }
            // This is the same distinct-bar count, worded for the LIVE pill, which reads "NO
            // LIGHTS" when there are no regions.
            int lampCount = _headerRegions.Select(r => r.BarIndex).Distinct().Count();
            string barsText = lampCount == 0 ? "NO LIGHTS"
                            : $"{lampCount} BAR{(lampCount == 1 ? "" : "S")}";

            // For example, live output in AutoFX with two bars and night engaged gives "LIVE ·
            // AUTO FX · 2 BARS · NIGHT". OFF drops every other part.
            var liveText = label == "OFF" ? "OFF"
                         : $"{label} · {ModePillText.Text} · {barsText}" + (nightOn ? " · NIGHT" : "");
            // The tooltip is rewritten only together with the pill text, when the composed text
            // differs from what is shown.
            if (LivePillText.Text != liveText)
            {
                LivePillText.Text   = liveText;
                // The tooltip is built from the lower-cased device chip, for example "2 bars · 3
                // leds driven by BrilaZo".
                LivePill.ToolTip    = label == "OFF"
                    ? "BrilaZo is off. SimHub's own Ambient Lights output has the lights."
                    : DevicesPillText.Text.ToLowerInvariant() + " driven by BrilaZo" + (nightOn ? ", night adaptation engaged" : "");
            }
        }

        private void UpdateLiveDiag()
        {
            if (LiveDiagText == null) return;
            string text;
            // The enabled check comes first, so a disabled plugin never shows capture stats. Stats
            // appear only while live output or the test pattern runs, and a null CaptureDiag reads
            // "(none)".
            if (!_plugin.Settings.Enabled)
                text = "(enable the plugin to see live capture stats)";
            else if (!_plugin.LiveActive && !_plugin.TestPatternActive)
                text = "idle — flip Live output on to start sampling the screen";
            else
                text = _plugin.SimuLight.CaptureDiag ?? "(none)";
            // The write is skipped when the text is unchanged.
            if (LiveDiagText.Text != text) LiveDiagText.Text = text;
        }

        private void SyncEnabledUi(bool enabled)
        {
            // While _syncing is set, EnableToggle_Changed and HeaderPower_Changed return at once.
            // Setting both switches here therefore neither calls SetEnabled again nor bounces
            // between the two switches.
            _syncing = true;
            EnableToggle.IsChecked     = enabled;
            if (HeaderPowerToggle != null) HeaderPowerToggle.IsChecked = enabled;
            _syncing = false;

            // Switching off ends everything the panel started, in both the plugin and the toggles:
            // the held test colour, the sweep, live output and the test pattern.
            if (!enabled)
            {
                _plugin.ClearTestHold();
                _plugin.SetTestSweep(false);
                _testSweepOn = false;
                _testHoldOn  = false;
                LiveToggle.IsChecked   = false;
                _plugin.LiveActive     = false;
                TestPatternToggle.IsChecked = false;
                _plugin.TestPatternActive   = false;
            }
            else
            {
                // On enable, the live toggle only mirrors the plugin's current LiveActive flag;
                // after a switch-off this is false.
                LiveToggle.IsChecked = _plugin.LiveActive;
            }
            UpdateTestHint();
            RefreshStatus();
        }

        private void EnableToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            bool v = EnableToggle.IsChecked == true;
            // Unlicensed: the UI may switch OFF but not ON.
            if (v && !LicenceAllowsSwitchOn()) return;
            // The plugin is switched before the UI sync. Lamps are re-detected only when switching
            // on, and the checklist repaints last.
            _plugin.SetEnabled(v);
            SyncEnabledUi(v);
            if (v) RefreshDevicesNow();
            UpdateSetupChecklist();
        }

        private void HeaderPower_Changed(object sender, RoutedEventArgs e)
        {
            // The header switch follows the same path as EnableToggle_Changed. SyncEnabledUi sets
            // both switches, so the two always end up agreeing.
            if (_syncing) return;
            bool v = HeaderPowerToggle.IsChecked == true;
            if (v && !LicenceAllowsSwitchOn()) return;  // unlicensed: off stays allowed, on doesn't
            _plugin.SetEnabled(v);
            SyncEnabledUi(v);
            if (v) RefreshDevicesNow();
            UpdateSetupChecklist();
        }

        // ---- shared Output-card buttons ---------------------------------------------

        private void GuidedSetup_Click(object sender, RoutedEventArgs e) => OpenWelcome();

        private void RefreshButton_Click(object sender, RoutedEventArgs e) => RefreshDevicesNow();

        // Lamp detection after plugging lights in: refresh the host's lamps, then
        // repaint the list.
        private void RefreshDevicesNow()
        {
            _plugin.SimuLight.RefreshLamps();
            // RefreshDeviceList also refreshes the status lines and the checklist.
            RefreshDeviceList();
        }

        // ---- shared wiring test buttons ---------------------------------------------

        private void TestColor_Click(object sender, RoutedEventArgs e)
        {
            // With the plugin off, a click only refreshes the hint, which then asks the user to
            // turn the plugin on.
            if (!_plugin.Settings.Enabled) { UpdateTestHint(); return; }
            // The colour comes from the clicked element's Tag as a colour string such as
            // "#FF8000". A sender without a string Tag is ignored, and a string ColorConverter
            // cannot parse leaves _lastColor and the plugin untouched.
            if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not string hex) return;
            try { _lastColor = (Color)ColorConverter.ConvertFromString(hex); } catch { return; }

            // Each channel is scaled by TestHoldLevel and truncated by the byte cast. At a level
            // of 0.5, #FF8000 gives 127, 64, 0. _lastColor keeps the unscaled colour.
            byte r = (byte)(_lastColor.R * TestHoldLevel);
            byte g = (byte)(_lastColor.G * TestHoldLevel);
            byte b = (byte)(_lastColor.B * TestHoldLevel);
            _plugin.SetTestHold(r, g, b);
            _testHoldOn = true;
            // A held colour is time-limited: the shared timer clears it after ten seconds, and
            // each new click restarts that countdown.
            StartTestHoldTimeout();
            UpdateTestHint();
            // Any test click ticks step 4 of the checklist.
            _setupTestClicked = true;
            UpdateSetupChecklist();
        }

        private void StartTestSweep()
        {
            if (!_plugin.Settings.Enabled) { UpdateTestHint(); return; }
            _plugin.ClearTestHold();          // a sweep supersedes a held solid colour
            _plugin.SetTestSweep(true);
            _testSweepOn = true;
            // _testHoldOn is set for the sweep as well, because StopTestHold and the timeout only
            // act while that flag is set.
            _testHoldOn  = true;
            StartTestHoldTimeout();
            UpdateTestHint();
            _setupTestClicked = true;
            UpdateSetupChecklist();
        }

        private void StartTestHoldTimeout()
        {
            // The timer is created once and reused. Its Tick handler is attached only at creation,
            // so repeated calls never stack handlers.
            if (_testHoldTimer == null)
            {
                _testHoldTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(10),
                };
                _testHoldTimer.Tick += (s, e) => StopTestHold();
            }
            // Stop followed by Start restarts the full interval from now, so a second test click
            // extends the hold rather than keeping the first deadline.
            _testHoldTimer.Stop();
            _testHoldTimer.Start();
        }

        private void StopTestHold()
        {
            // The timer is stopped first, even when nothing is held, because a DispatcherTimer
            // keeps ticking every interval until it is stopped.
            _testHoldTimer?.Stop();
            // When no test is running, the method returns before touching the plugin. A timeout or
            // Stop click after the test has already ended therefore changes nothing.
            if (!_testHoldOn) return;
            _plugin.ClearTestHold();
            _plugin.SetTestSweep(false);
            _testSweepOn = false;
            _testHoldOn  = false;
            UpdateTestHint();
            UpdateSetupChecklist();
        }

        private void TestOff_Click(object sender, RoutedEventArgs e)
        {
            if (!_plugin.Settings.Enabled) { UpdateTestHint(); return; }
            // Stop also counts as a test click, so pressing only Stop still ticks step 4.
            StopTestHold();
            _setupTestClicked = true;
            UpdateSetupChecklist();
        }

        // ---- shared Live telemetry --------------------------------------------------

        private void LiveToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Live output can only be on while the plugin is enabled. A checked toggle on a
            // disabled plugin leaves LiveActive false.
            _plugin.LiveActive = LiveToggle.IsChecked == true && _plugin.Settings.Enabled;
            if (_plugin.LiveActive)
            {
                // Live output and the test pattern exclude each other, so turning live on switches
                // the test pattern off in both the toggle and the plugin.
                TestPatternToggle.IsChecked = false;
                _plugin.TestPatternActive   = false;
            }
        }

        private void UpdateTestHint()
        {
            string msg, tourMsg;
            // The priority is plugin off, then sweep, then held colour. Because the sweep also
            // sets _testHoldOn, its branch must come before the hold branch. The tour gets shorter
            // wording for the sweep and the same text for a held colour.
            if (!_plugin.Settings.Enabled)
            {
                msg    = "The plugin is off — turn it on to test.";
                tourMsg = "BrilaZo is off. Turn it on to test.";
            }
            else if (_testSweepOn)
            {
                tourMsg = $"Lighting each bar in turn, left to right. It stops by itself after {TestHoldSeconds} seconds.";
                msg    = $"Running the light sweep across every bar — it stops by itself after {TestHoldSeconds} seconds, or click Stop. " +
                         "Each bar should light in order, left to right; a bar out of place is a placement problem, not a wiring one.";
            }
            else if (_testHoldOn)
            {
                // This shows the picked colour before TestHoldLevel scaling, for example R=255
                // G=128 B=0 for #FF8000.
                msg    = $"Holding R={_lastColor.R} G={_lastColor.G} B={_lastColor.B} on every light — click Stop to resume normal output.";
                tourMsg = msg;
            }
            else
            {
                msg    = string.Empty;
                tourMsg = string.Empty;
            }
            if (TestHint     != null) TestHint.Text     = msg;
            if (TourTestHint != null) TourTestHint.Text = tourMsg;
            // The tour's Stop button is visible only while the plugin is on and a sweep or held
            // colour is running.
            if (TourStopButton != null)
                TourStopButton.Visibility = _plugin.Settings.Enabled && (_testSweepOn || _testHoldOn)
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        // Compact status lines only; the setup checklist and the mapping window own
        // their own detail.
        private void RefreshStatus()
        {
            var lamp = _plugin.SimuLight;
            string takenInfo = lamp.IsTakenOver ? "TAKEN OVER" : "released";
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            StatusText.Text = $"BrilaZo v{ver}  |  {takenInfo}\n" +
                              $"SimuLight: {lamp.StatusMessage} (SimuLight v{lamp.DetectedVersion})";
            if (HeaderSubtitle != null)
                HeaderSubtitle.Text = $"v{ver.Major}.{ver.Minor}.{ver.Build}";
        }

        // Live setup checklist under Devices: pre-flight status so the driver sees
        // a missing lamp or an off toggle before driving, and the verdict names
        // what to fix.
        private void UpdateSetupChecklist()
        {
            // The basic dash tile is updated before the null check below, so it runs even when the
            // checklist marks are absent.
            UpdateBasicDashTile();
            // If the first mark or the verdict text is absent, everything below is skipped,
            // including the basic dash labels, the bar chip and the tour labels.
            if (SetupMark1 == null || SetupVerdictText == null) return;
            bool enabled = _plugin.Settings.Enabled;
            int lamps = 0, segments = 0, disconnected = 0;
            // A null host or lamp list is read as empty, and a lamp with null Segments counts zero
            // segments.
            foreach (var lamp in _plugin.SimuLight?.Lamps ?? (IReadOnlyList<RendaTro.Interop.LampHandle>)System.Array.Empty<RendaTro.Interop.LampHandle>())
            {
                lamps++;
                segments += lamp.Segments?.Count ?? 0;
                if (!lamp.IsConnected) disconnected++;
            }
            // Lamps alone are not enough: step 2 needs at least one segment across all lamps.
            bool devicesOk = lamps > 0 && segments > 0;
            // Capture is judged by copying a small preview frame (32) and discarding it. The step
            // passes only when the host actually returns a frame.
            bool captureOk = _plugin.SimuLight != null
                             && _plugin.SimuLight.TryCopyPreviewFrame(32, out _, out _, out _);

            MarkSetupStep(SetupMark1, enabled);
            MarkSetupStep(SetupMark2, devicesOk);
            MarkSetupStep(SetupMark3, captureOk);
            // Step 4 reflects _setupTestClicked and takes no part in the verdict below.
            MarkSetupStep(SetupMark4, _setupTestClicked);

            if (SetupDevicesSummary != null)
                SetupDevicesSummary.Text = lamps == 0
                    ? "No Ambient Lights devices found yet."
                    : $"{lamps} device{(lamps == 1 ? "" : "s")} · {segments} light segment{(segments == 1 ? "" : "s")}" +
                      (disconnected > 0 ? $" · {disconnected} DISCONNECTED" : " · all connected");

            // Compact one-line status for the guided setup.
            if (GuidedSetupStatus != null)
            {
                // For example, plugin on with 6 segments and no capture gives "✓ plugin on ✓ 6
                // light units ○ capture not picked". It uses the pending brush because not all
                // three steps pass.
                GuidedSetupStatus.Text =
                    $"{(enabled ? "✓" : "○")} plugin {(enabled ? "on" : "off")}   " +
                    $"{(devicesOk ? "✓" : "○")} {(lamps == 0 ? "no lights yet" : $"{segments} light unit{(segments == 1 ? "" : "s")}")}   " +
                    $"{(captureOk ? "✓" : "○")} capture {(captureOk ? "live" : "not picked")}";
                GuidedSetupStatus.Foreground = (enabled && devicesOk && captureOk) ? SetupOkBrush : SetupPendingBrush;
            }

            // ---- Basic dash — same live state ----------------------------------------
            if (BasicRigPlugin != null)
            {
                BasicRigPlugin.Text = enabled ? "On — driving your lights" : "Off — SimHub's own output has the lights";
                BasicRigPlugin.Foreground = enabled ? SetupOkBrush : SetupPendingBrush;
            }
            if (BasicRigLightsBig != null)
            {
                BasicRigLightsBig.Text = lamps == 0
                    ? "No lights yet"
                    : $"{segments} light unit{(segments == 1 ? "" : "s")}";
                // FindResource throws when a key is missing, so RafText and RafTextDim must be
                // reachable from this control.
                BasicRigLightsBig.Foreground = devicesOk
                    ? (Brush)FindResource("RafText") : SetupPendingBrush;
            }
            if (BasicRigLights != null)
            {
                BasicRigLights.Text = lamps == 0
                    ? "Add them in SimHub → Ambient Lights"
                    : $"{lamps} device{(lamps == 1 ? "" : "s")}" +
                      (disconnected > 0 ? $" · {disconnected} offline, the rest re-spread" : " · all connected");
                BasicRigLights.Foreground = devicesOk
                    ? (Brush)FindResource("RafTextDim") : SetupPendingBrush;
            }
            if (BasicRigCapture != null)
            {
                var src = _plugin.SimuLight?.CaptureSourceStatus;
                // The source name appears only when the capture probe succeeded. Otherwise, or
                // when the name is blank, the tile reads "No screen yet".
                BasicRigCapture.Text = !captureOk || string.IsNullOrWhiteSpace(src)
                    ? "No screen yet"
                    : src;
                BasicRigCapture.Foreground = captureOk
                    ? (Brush)FindResource("RafText") : SetupPendingBrush;
            }
            if (BasicRigCaptureSub != null)
                BasicRigCaptureSub.Text = captureOk ? "Capture live" : "Pick one in the guided setup";
            if (BarsConnChip != null)
                BarsConnChip.Text = lamps == 0
                    ? "SEARCHING…"
                    : disconnected > 0
                        ? $"{lamps - disconnected}/{lamps} CONNECTED — RE-SPREAD ACTIVE"
                        : $"ALL {segments} CONNECTED";
            if (BasicRigLook != null)
            {
                var preset = _plugin.Settings.ActivePresetName;
                // A null or empty ActivePresetName is shown as hand-tuned settings.
                BasicRigLook.Text = string.IsNullOrEmpty(preset) ? "Hand-tuned" : preset;
                if (BasicRigLookSub != null)
                    BasicRigLookSub.Text = string.IsNullOrEmpty(preset) ? "Your own settings" : "Preset";
            }

            // "All set" needs steps 1 to 3 only; the test step is optional.
            if (enabled && devicesOk && captureOk)
            {
                SetupVerdictText.Text = "All set — go drive. The lights learn your car by themselves on the first drive; the settings header shows LIVE while they're running.";
                SetupVerdictText.Foreground = SetupOkBrush;
            }
            else
            {
                // Each failing step adds one phrase, and the phrases are joined with ", then ".
                // For example, plugin on with no devices and no capture gives "Almost there — add
                // devices in SimHub's Ambient Lights (step 2), then pick + apply a capture source
                // (step 3).".
                var missing = new List<string>();
                if (!enabled)     missing.Add("enable the plugin (step 1)");
                if (!devicesOk)   missing.Add("add devices in SimHub's Ambient Lights (step 2)");
                if (!captureOk)   missing.Add("pick + apply a capture source (step 3)");
                SetupVerdictText.Text = "Almost there — " + string.Join(", then ", missing) + ".";
                SetupVerdictText.Foreground = SetupPendingBrush;
            }
            // The guided tour mirrors the same state.
            UpdateTourLiveLabels(enabled, devicesOk, captureOk,
                                 lamps, segments, disconnected);
        }

        private static void MarkSetupStep(System.Windows.Controls.TextBlock mark, bool ok)
        {
            // Absent marks are tolerated. SetupOkBrush and SetupPendingBrush must be static, since
            // this method is.
            if (mark == null) return;
            mark.Text       = ok ? "✓" : "○";
            mark.Foreground = ok ? SetupOkBrush : SetupPendingBrush;
        }

        // ---- capture source ("Screen capture" box) ----------------------------------

        private void RefreshCaptureSources()
        {
            if (CaptureSourceCombo == null) return;
            // The sources are kept in _captureSources so that combo index i always maps to
            // _captureSources[i] in CaptureSourceApply_Click.
            _captureSources = _plugin.SimuLight.GetCaptureSources().ToList();
            CaptureSourceCombo.Items.Clear();
            int current = -1;
            for (int i = 0; i < _captureSources.Count; i++)
            {
                CaptureSourceCombo.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = _captureSources[i].Label,
                });
                // Only the first source flagged as current is selected. With none flagged the
                // first entry is picked, and an empty list leaves nothing selected.
                if (_captureSources[i].IsCurrent && current < 0) current = i;
            }
            CaptureSourceCombo.SelectedIndex = current >= 0 ? current : (_captureSources.Count > 0 ? 0 : -1);

            // With no sources, the combo and Apply button are disabled and the status line shows
            // the host's CaptureSourceStatus.
            bool ok = _captureSources.Count > 0;
            CaptureSourceCombo.IsEnabled = ok;
            CaptureSourceApply.IsEnabled = ok;
            CaptureSourceStatusText.Text = ok
                ? "Currently capturing: " + _plugin.SimuLight.CaptureSourceStatus
                : "Capture source unavailable (" + _plugin.SimuLight.CaptureSourceStatus + ").";
        }

        private void CaptureSourceRefresh_Click(object sender, RoutedEventArgs e) => RefreshCaptureSources();

        private void CaptureSourceApply_Click(object sender, RoutedEventArgs e)
        {
            int i = CaptureSourceCombo.SelectedIndex;
            // This guards against an empty selection and against an index past the cached list.
            if (i < 0 || i >= _captureSources.Count) { CaptureSourceStatusText.Text = "Pick a capture source first."; return; }
            var pick = _captureSources[i];
            // On true, the status says a capture rebuild is under way. On false, it shows the
            // host's CaptureSourceStatus instead.
            if (_plugin.SimuLight.SetCaptureSource(pick.Id))
                CaptureSourceStatusText.Text = $"Switching capture to “{pick.Label}” — SimHub is rebuilding its capture engine (a few seconds)…";
            else
                CaptureSourceStatusText.Text = "Couldn't switch capture source (" + _plugin.SimuLight.CaptureSourceStatus + ").";
        }

        // ---- live preview: capture frame + zone regions -----------------------------

        private void UpdatePreview()
        {
            // Preview only when the Mapping section is open (hidden sections cost nothing).
            try
            {
                if (VisualMappingCard != null && VisualMappingCard.Visibility == System.Windows.Visibility.Visible)
                {
                    // While the test pattern runs, the rainbow image replaces the captured frame.
                    if (_plugin.TestPatternActive)
                    {
                        ShowRainbowPreview();
                        NoFrameText.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    else if (_plugin.SimuLight.TryCopyPreviewFrame(480, out var bgra, out int w, out int h))
                    {
                        // The bitmap is reused from frame to frame and reallocated only when the
                        // frame size changes.
                        if (_previewBmp == null || _previewBmp.PixelWidth != w || _previewBmp.PixelHeight != h)
                            _previewBmp = new System.Windows.Media.Imaging.WriteableBitmap(w, h, 96, 96,
                                              System.Windows.Media.PixelFormats.Bgra32, null);
                        // Each row is w*4 bytes because Bgra32 uses four bytes per pixel, so a
                        // 480×270 frame writes 518400 bytes.
                        _previewBmp.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), bgra, w * 4, 0);
                        PreviewImage.Source = _previewBmp;
                        NoFrameText.Visibility = System.Windows.Visibility.Collapsed;
                        // The aspect is width over height, so 480×270 gives 1.778. The host is
                        // resized only when the aspect moves by more than 0.01.
                        double aspect = (double)w / h;
                        if (Math.Abs(aspect - _previewAspect) > 0.01)
                        {
                            _previewAspect = aspect;
                            UpdatePreviewHostSize();
                        }
                    }
                    else
                    {
                        // With no frame, the last image stays in place and the no-frame message is
                        // shown over it.
                        NoFrameText.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            }
            catch { }

            // Errors while copying or drawing the frame are swallowed above, so the zone, screen
            // and hint updates below still run. Zones are not refreshed during a zone drag or
            // marquee, so the shapes under the pointer aren't moved back to the host's stored
            // positions mid-gesture.
            if (!_draggingZone && !_marqueeing) RefreshZones();
            UpdateScreenFrame();
            // The screen view is left alone while _screenDragKey is set.
            if (_screenDragKey == null) RebuildScreenView();
            UpdateMappingHint();
        }

        private void ShowRainbowPreview()
        {
            const int w = 480, h = 90;
            // The rainbow is built once at 480×90 and cached; later calls only reassign the image
            // source.
            if (_rainbowBmp == null)
            {
                _rainbowBmp = new System.Windows.Media.Imaging.WriteableBitmap(w, h, 96, 96,
                                  System.Windows.Media.PixelFormats.Bgra32, null);
                var px = new byte[w * h * 4];
                int idx = 0;
                for (int y = 0; y < h; y++)
                {
                    // Dividing by h-1 and w-1 maps the first and last pixel to exactly 0 and 1, so
                    // x=479 gives 1.0.
                    double ny = y / (double)(h - 1);
                    for (int x = 0; x < w; x++)
                    {
                        RendaTro.Interop.TestPattern.ColorAt(x / (double)(w - 1), ny, out byte r, out byte g, out byte b);
                        px[idx++] = b; px[idx++] = g; px[idx++] = r; px[idx++] = 255; // Bgra32
                    }
                }
                _rainbowBmp.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), px, w * 4, 0);
            }
            PreviewImage.Source = _rainbowBmp;
        }

        private void PreviewHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The host height follows the new width. Zones are then repositioned for the new size
            // unless a drag or marquee is in progress.
            UpdatePreviewHostSize();
            if (!_draggingZone && !_marqueeing) RefreshZones();
        }

        // Resize the preview host (not the image) to the preview's aspect ratio, so
        // any frame size / display aspect just works.
        private void UpdatePreviewHostSize()
        {
            double w = PreviewHost.ActualWidth;
            // Nothing happens before layout gives a width or before a frame has set an aspect.
            if (w <= 0 || _previewAspect <= 0) return;
            // For example, 640 px wide at aspect 1.778 gives 360 px.
            double h = w / _previewAspect;
            if (double.IsNaN(h) || h <= 0) return;
            // The 0.5 px tolerance keeps sub-pixel differences from reassigning Height, since each
            // assignment starts another layout pass.
            if (Math.Abs(PreviewHost.Height - h) > 0.5) PreviewHost.Height = h;
        }

        private void RefreshZones()
        {
            // With the plugin off or the host not taken over, zones, overlays, pucks, selection,
            // armed group, group cards and undo history are all cleared. This runs once, while
            // _zones still holds entries.
            if (!_plugin.Settings.Enabled || !_plugin.SimuLight.IsTakenOver)
            {
                if (_zones.Count > 0) { ClearZones(); ClearGroupOverlays(); ClearPucks(); RebuildScreenLightsList(); _selectedTargets.Clear(); _armedGroupId = null; UpdateSelectedText(); RebuildGroupCards(); _undo.Clear(); UpdateUndoButton(); }
                return;
            }
            var regions = _plugin.SimuLight.GetRegions();
            if (regions.Count == 0)
            {
                // An empty region list clears the visuals and selection but keeps the undo history
                // and the armed group, unlike the branch above.
                if (_zones.Count > 0) { ClearZones(); ClearGroupOverlays(); ClearPucks(); RebuildScreenLightsList(); _selectedTargets.Clear(); UpdateSelectedText(); }
                return;
            }
            // A full rebuild happens only when the set of target ids changes, meaning the count
            // differs or an id is new. Otherwise the existing shapes are kept and only moved.
            if (regions.Count != _zones.Count || !regions.All(r => _zones.ContainsKey(r.TargetId)))
                RebuildZones(regions);

            _canvasW = ZoneCanvas.ActualWidth;
            _canvasH = ZoneCanvas.ActualHeight;
            // Before layout the canvas measures 0×0 and every zone would collapse, so positioning
            // waits for a later call.
            if (_canvasW <= 0 || _canvasH <= 0) return;

            foreach (var r in regions)
                if (_zones.TryGetValue(r.TargetId, out var z)) { z.Info = r; PositionZone(z); }
            PositionGroupOverlays();
        }

        private void RebuildZones(IReadOnlyList<RendaTro.Interop.RegionInfo> regions)
        {
            ClearZones();
            foreach (var r in regions)
            {
                // Each region gets a body to drag, an 11×11 grip to resize from and a label. The
                // body and grip carry the target id in Tag so the mouse handlers can find their
                // region.
                var body = new System.Windows.Shapes.Rectangle
                {
                    StrokeThickness = 1.5, Cursor = System.Windows.Input.Cursors.SizeAll, Tag = r.TargetId,
                };
                body.MouseLeftButtonDown += Zone_MouseDown;
                body.MouseRightButtonUp  += Zone_RightClick;
                var grip = new System.Windows.Shapes.Rectangle
                {
                    Width = 11, Height = 11, Stroke = new SolidColorBrush(Color.FromRgb(233, 235, 240)), StrokeThickness = 1,
                    Cursor = System.Windows.Input.Cursors.SizeNWSE, Tag = r.TargetId,
                };
                grip.MouseLeftButtonDown += Grip_MouseDown;
                // The label reads bar and segment, for example B1·3. It ignores hit testing, so
                // clicks on it reach the body beneath.
                var label = new System.Windows.Controls.TextBlock
                {
                    Text = $"B{r.BarIndex}·{r.SegIndex}", Foreground = new SolidColorBrush(Color.FromRgb(233, 235, 240)),
                    FontSize = 10, FontWeight = FontWeights.Bold, IsHitTestVisible = false,
                    Effect = MakeTextOutline(),
                };
                // Adding the shapes in this order draws the grip and label above the body.
                ZoneCanvas.Children.Add(body);
                ZoneCanvas.Children.Add(grip);
                ZoneCanvas.Children.Add(label);
                _zones[r.TargetId] = new ZoneVisual { Body = body, Grip = grip, Label = label, Info = r };
            }
            // Group colours, overlays, cards, pucks, the lights list and selection styles all read
            // _zones, so they are rebuilt only after it is filled.
            ApplyGroupColors();
            RebuildGroupOverlays();
            RebuildGroupCards();
            RebuildPucks();
            RebuildScreenLightsList();
            ApplySelectionStyles();
        }

        private void ClearZones()
        {
            foreach (var z in _zones.Values)
            {
                // Handlers are detached before the shapes leave the canvas, so the discarded
                // shapes keep no link to this control's handlers.
                z.Body.MouseLeftButtonDown -= Zone_MouseDown;
                z.Body.MouseRightButtonUp  -= Zone_RightClick;
                z.Grip.MouseLeftButtonDown -= Grip_MouseDown;
                ZoneCanvas.Children.Remove(z.Body);
                ZoneCanvas.Children.Remove(z.Grip);
                ZoneCanvas.Children.Remove(z.Label);
            }
            _zones.Clear();
        }

        // Position a zone body/grip/label from its target's normalized rect (screen px).
        private void PositionZone(ZoneVisual z)
        {
            var r = z.Info;
            // Region coordinates are fractions scaled to canvas pixels: RX 0.25 on a 400 px canvas
            // puts the left edge at 100. Width and height never go below 1 px.
            double left = r.RX * _canvasW, top = r.RY * _canvasH;
            double w = Math.Max(1, r.RW * _canvasW), h = Math.Max(1, r.RH * _canvasH);
            z.Body.Width = w; z.Body.Height = h;
            Canvas.SetLeft(z.Body, left); Canvas.SetTop(z.Body, top);
            // The grip sits inside the bottom-right corner, set back from the edges by its own
            // size. The label is inset 3 px right and 1 px down.
            Canvas.SetLeft(z.Grip, left + w - z.Grip.Width); Canvas.SetTop(z.Grip, top + h - z.Grip.Height);
            Canvas.SetLeft(z.Label, left + 3); Canvas.SetTop(z.Label, top + 1);
        }

        private static System.Windows.Media.Effects.Effect MakeTextOutline()
            => new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black, BlurRadius = 4, ShadowDepth = 0, Opacity = 1.0,
            };

        private SegmentGroup GroupOf(string targetId)
        {
            // Returns the first group whose members include the target id, compared
            // case-insensitively. Groups with null Members are skipped, and null means the target
            // belongs to no group.
            foreach (var g in _plugin.Settings.Groups)
                if (g.Members != null && g.Members.Any(m => string.Equals(m, targetId, StringComparison.OrdinalIgnoreCase)))
                    return g;
            return null;
        }

    }
}
