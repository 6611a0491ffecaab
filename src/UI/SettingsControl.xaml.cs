/*
 * Drives the add-on's settings page: two monitor-arrangement maps (Capture section and
 * guided-setup step 2), the rig-issue banner with its fix buttons, the licence badge and page, the
 * dashboards tile and the update banner. Most actions call into _plugin and then resync the
 * affected widgets from plugin state rather than editing them directly. Every rig-state change
 * goes through RefreshHealthSoon, which asks for a recheck and redraws the banner 900 ms later.
 * Plugin licence events arrive through handlers that AttachLicenceUi subscribes and
 * DetachLicenceUi removes. CaptureAsync renders every page off-screen to PNG files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SimHub.Logging;
using SimHub.Plugins;
using SimHub.Plugins.Styles;
using RendaTro.Dashboards;
using RendaTro.Dashboards.UI;
using RendaTro.Health;
using RendaTro.Licensing;
using RendaTro.Updates;

namespace RendaTro.UI
{
    public partial class SettingsControl
    {
        // ----- selection: the monitor arrangement picker --------------------------------

        // The monitor arrangement picker on the Capture section.
        private void InitScreenPicker()
        {
            // Without a host there is nowhere to show the map, so _captureMap stays null; later
            // callers use ?. for that reason.
            if (CaptureMapHost == null) return;
            _captureMap = new MonitorMapView(_plugin, 560);
            // After the user applies a new arrangement, the capture source list and the health
            // banner are refreshed because either may now be out of date.
            _captureMap.Applied += delegate { RefreshCaptureSources(); RefreshHealthSoon(); };
            CaptureMapHost.Child = _captureMap;
        }

        // ----- guided setup ---------------------------------------------------------------

        // Step 2 of the guided setup has its own monitor map; what is picked there
        // is applied by CommitTourScreenPick.
        private bool BuildTourScreenMap()
        {
            // Returns false only when the step-2 panel does not exist; the map itself is created
            // once and reused on later visits to the step.
            if (TourScreensPanel == null) return false;
            if (_tourMap == null)
            {
                _tourMap = new MonitorMapView(_plugin, 400);
                _tourMap.Applied += delegate
                {
                    // Records when the capture switch began; the status text set below tells the
                    // user the rebuild takes a few seconds.
                    _tourCaptureSwitchUtc = DateTime.UtcNow;
                    if (TourCaptureText != null)
                        TourCaptureText.Text = "Switching capture. SimHub takes a few seconds to rebuild it…";
                    RefreshCaptureSources(); RefreshHealthSoon();
                };
            }
            // On the first visit the panel is emptied and the map added; on later visits the map
            // is already there and only reloads its data.
            if (!TourScreensPanel.Children.Contains(_tourMap))
            {
                TourScreensPanel.Children.Clear();
                TourScreensPanel.Children.Add(_tourMap);
            }
            else _tourMap.Reload();
            return true;
        }

        private void CommitTourScreenPick()
        {
            // Nothing is applied unless the step-2 map exists and still holds a pick that was not
            // committed, so calling this twice is harmless.
            if (_tourMap != null && _tourMap.HasPendingChange)
            {
                SimHub.Logging.Current.Info("[BrilaZo] Guided setup: applying the screens picked on step 2");
                _tourMap.CommitPending();
            }
        }

        // ----- health / alert banner and the calibration screen's buttons ----------------

        // Right after anything that changes rig state, check again and redraw the
        // banner a moment later.
        private void RefreshHealthSoon()
        {
            _plugin.RecheckHealth();
            // Each call stops the previous timer and starts a new one, so a burst of calls
            // produces one redraw 900 ms after the last of them.
            _healthSoonTimer?.Stop();
            _healthSoonTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
            _healthSoonTimer.Tick += delegate { _healthSoonTimer.Stop(); UpdateHealthBanner(); };
            _healthSoonTimer.Start();
        }

        private void UpdateHealthBanner()
        {
            if (HealthBanner == null || HealthIssuesPanel == null) return;
            int rev = _plugin.HealthRevision;
            // The plugin bumps HealthRevision when its issue list changes; comparing against the
            // last shown revision skips clearing and rebuilding identical rows on every call.
            if (rev == _healthRevisionShown) return;        // unchanged revision: nothing to redraw
            _healthRevisionShown = rev;

            // The keep-control checkbox is resynced here as well, because health actions can
            // change KeepOutputControl.
            SyncKeepControl();
            IReadOnlyList<RigIssue> issues = _plugin.HealthIssues;
            HealthIssuesPanel.Children.Clear();
            // The banner is collapsed when the list is empty; otherwise one row per issue follows,
            // and every row but the first gets a top rule.
            HealthBanner.Visibility = issues.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            for (int i = 0; i < issues.Count; i++)
                HealthIssuesPanel.Children.Add(BuildIssueRow(issues[i], ruled: i > 0));
        }

        // One row per issue, with the buttons that fix it.
        private FrameworkElement BuildIssueRow(RigIssue issue, bool ruled)
        {
            // Two columns: a fixed 96-unit column for the severity badge and the remaining width
            // for title, detail and buttons.
            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            bool error = issue.Severity == RigSeverity.Error;
            TextBlock badge = new TextBlock { Text = error ? "ERROR" : "WARNING", VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 0, 0) };
            // Styles and brushes are set by resource reference, so a theme change restyles
            // existing rows without rebuilding them.
            badge.SetResourceReference(FrameworkElement.StyleProperty, "RafCap");
            badge.SetResourceReference(TextBlock.ForegroundProperty, error ? "RafAlert" : "RafAccent");
            Grid.SetColumn(badge, 0);
            row.Children.Add(badge);

            StackPanel body = new StackPanel();
            TextBlock title = new TextBlock { Text = issue.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            title.SetResourceReference(TextBlock.ForegroundProperty, "RafText");
            body.Children.Add(title);
            TextBlock detail = new TextBlock { Text = issue.Detail, MaxWidth = 640, Margin = new Thickness(0, 2, 0, 6) };
            detail.SetResourceReference(FrameworkElement.StyleProperty, "RafFieldDesc");
            body.Children.Add(detail);

            WrapPanel buttons = new WrapPanel();
            foreach (RigAction action in issue.Actions)
            {
                // Each button's click handler runs the action of its own loop iteration.
                RigAction a = action;
                SHButtonSecondary b = new SHButtonSecondary { Content = a.Label, Margin = new Thickness(0, 0, 6, 4) };
                b.Click += delegate { RunIssueAction(a); };
                buttons.Children.Add(b);
            }
            TextBlock hide = new TextBlock
            {
                Text = "HIDE", Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 4), ToolTip = "Hide this until something about it changes. It comes back if the problem does.",
            };
            hide.SetResourceReference(FrameworkElement.StyleProperty, "RafCap");
            // Hiding is keyed by the issue's Signature; the follow-up refresh removes the row once
            // the plugin's revision changes.
            hide.MouseLeftButtonUp += delegate { _plugin.HideIssue(issue.Signature); RefreshHealthSoon(); };
            buttons.Children.Add(hide);

            body.Children.Add(buttons);
            Grid.SetColumn(body, 1);
            row.Children.Add(body);

            Border cell = new Border { Padding = new Thickness(0, 8, 0, 6), Child = row, BorderThickness = new Thickness(0, ruled ? 1 : 0, 0, 0) };
            cell.SetResourceReference(Border.BorderBrushProperty, "RafBorder");
            return cell;
        }

        private void RunIssueAction(RigAction action)
        {
            // Navigation actions return straight away; every other case breaks to the shared
            // refresh at the bottom, since it may have changed capture or rig state.
            switch (action.Id)
            {
                // Jump to where the screens are pointed
                case "open-screens":
                    OpenScreenPicker();
                    return;

                // Open the Advanced page to the Dashboards tab
                case "open-dashboards":
                    GoToAdvanced("Dashboards");
                    return;

                // Ask the plugin to realign the capture; if it does not, mark the
                // matching layout radio instead.
                case "layout-triple":
                case "layout-single":
                    // If the plugin accepts the realign, the realign UI is synced and the radio
                    // buttons are left alone; only a refusal falls back to checking the layout
                    // radio that matches the action.
                    if (_plugin.RequestCaptureRealign("health button"))
                    {
                        SyncCaptureRealignUi();
                        break;
                    }
                    if (action.Id == "layout-triple") { if (FovTripleRadio != null) FovTripleRadio.IsChecked = true; }
                    else                              { if (FovSingleRadio != null) FovSingleRadio.IsChecked = true; }
                    break;

                // Every other action is handled by the plugin
                default:
                    _plugin.RunHealthAction(action.Id);
                    break;
            }
            // Any action that changed rig state can change the capture source list, the monitor
            // map and the issue list, so all three are refreshed.
            RefreshCaptureSources();
            _captureMap?.Reload();
            RefreshHealthSoon();
        }

        // The "keep the lights ours" checkbox. Set from code under a guard flag so
        // the Changed handler ignores that update.
        private bool _syncingKeepControl;

        private void SyncKeepControl()
        {
            if (KeepControlCheck == null) return;
            // Setting IsChecked raises the checkbox's change event; the flag makes
            // KeepControl_Changed ignore that event so syncing never runs a health action.
            _syncingKeepControl = true;
            KeepControlCheck.IsChecked = _plugin.Settings.KeepOutputControl;
            _syncingKeepControl = false;
        }

        private void KeepControl_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingKeepControl) return;
            // A checked box sends "keep-control" and an unchecked or indeterminate one sends
            // "stop-keeping".
            _plugin.RunHealthAction(KeepControlCheck.IsChecked == true ? "keep-control" : "stop-keeping");
            RefreshHealthSoon();
        }

        // Reveal the Capture section. It lives on the Advanced page, so switch to
        // Advanced mode first if needed.
        private void OpenScreenPicker()
        {
            // The mode change is saved before ApplyUiMode redraws the page, so the Advanced choice
            // persists.
            if (!string.Equals(_plugin.Settings.UiMode, "Advanced", StringComparison.OrdinalIgnoreCase))
            {
                _plugin.Settings.UiMode = "Advanced";
                _plugin.SaveSettings();
                ApplyUiMode(null);
            }
            ShowAdvancedSection("Capture");
            // The map reloads so it shows the current monitors when the section opens.
            _captureMap?.Reload();
        }

        // ----- licence ---------------------------------------------------------- #

        private void AttachLicenceUi()
        {
            // Plugin events may be raised from any thread; each handler below hands its work to
            // the UI dispatcher.
            _plugin.LicenceChanged += OnLicenceChanged;
            _plugin.LicenceBlocked += OnLicenceBlocked;
            SyncLicenceUi();
            // Unless licensed or licensing is off, ask for a fresh check when the page opens.
            LicenceSnapshot s = _plugin.LicenceStatus;
            // A missing snapshot, a licensed state or licensing switched off skips the refresh;
            // every other state asks the server again.
            if (s != null && s.State != LicenceState.Licensed && s.State != LicenceState.NotEnforced)
                _plugin.RefreshLicence();
        }

        private void DetachLicenceUi()
        {
            // Removes the subscriptions made in AttachLicenceUi so the plugin's events no longer
            // reach this control.
            _plugin.LicenceChanged -= OnLicenceChanged;
            _plugin.LicenceBlocked -= OnLicenceBlocked;
        }

        /// <summary>
        /// BeginInvoke queues SyncLicenceUi on the UI thread without blocking the caller.
        /// </summary>
        private void OnLicenceChanged(object sender, EventArgs e) =>
            Dispatcher.BeginInvoke(new Action(SyncLicenceUi));

        private void OnLicenceBlocked(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // When the plugin reports output blocked by the licence, the Advanced page opens
                // on its Licence section.
                GoToAdvanced("Licence");
            }));
        }

        private bool LicenceAllowsSwitchOn()
        {
            // Returns true when the plugin allows switching on; otherwise the enabled UI is
            // resynced, the Licence section opens and the caller gets false.
            if (_plugin.CanEnable) return true;
            _plugin.SetEnabled(true);
            SyncEnabledUi(false);
            GoToAdvanced("Licence");
            return false;
        }

        private void SyncLicenceUi()
        {
            LicenceSnapshot s = _plugin.LicenceStatus;
            // The header badge is the one control needed in every case, so nothing is drawn until
            // it exists.
            if (HeaderLicenceBadge == null) return;

            // With no snapshot or licensing off, the badge is hidden and the page shows a fixed
            // title plus the snapshot message, or empty text when the snapshot is null.
            if (s == null || s.State == LicenceState.NotEnforced)
            {
                HeaderLicenceBadge.Visibility = Visibility.Collapsed;
                if (LicenceTitleText != null)
                    LicenceTitleText.Text = "Licensing is off in this build";
                if (LicenceDetailText != null)
                    LicenceDetailText.Text = s?.Message ?? "";
                return;
            }

            string badge;
            // The badge uses the accent colour only when the state stops the lights from being
            // driven.
            bool badgeAccent = !s.AllowsOutput;
            switch (s.State)
            {
                case LicenceState.Trial:
                    // Singular for one minute: 1 gives "Trial · 1 min left", 12 gives "Trial · 12
                    // min left".
                    badge = s.MinutesLeft == 1 ? "Trial · 1 min left" : "Trial · " + s.MinutesLeft + " min left";
                    break;
                case LicenceState.TrialExpired:
                    badge = "Trial ended";
                    break;
                case LicenceState.Refused:
                    badge = "Key problem";
                    break;
                case LicenceState.Licensed:
                case LicenceState.LicensedOffline:
                    // A null badge collapses the header badge for both licensed states.
                    badge = null;
                    break;
                default:
                    // Any other state is worded by AllowsOutput: still allowed reads as a trial
                    // starting, not allowed as a check that is needed.
                    badge = s.AllowsOutput ? "Starting trial" : "Licence check needed";
                    break;
            }

            HeaderLicenceBadge.Visibility = badge == null ? Visibility.Collapsed : Visibility.Visible;
            HeaderLicenceText.Text = badge ?? "";
            HeaderLicenceText.SetResourceReference(TextBlock.ForegroundProperty, badgeAccent ? "RafAccent" : "RafText");

            // The header badge may exist before the Licence page controls; the page part waits
            // until they are built.
            if (LicenceTitleText == null) return;     // page not built yet

            string title;
            switch (s.State)
            {
                case LicenceState.Trial:        title = "Free trial"; break;
                case LicenceState.TrialExpired: title = "Your trial has ended"; break;
                case LicenceState.Refused:      title = "There's a problem with your key"; break;
                case LicenceState.Licensed:
                case LicenceState.LicensedOffline:
                                                title = "Licensed"; break;
                default:                        title = s.AllowsOutput ? "Starting your free trial" : "Can't reach the licence server"; break;
            }
            LicenceTitleText.Text = title;
            LicenceDetailText.Text = s.Message ?? "";

            // The "this PC" panel replaces key entry and the buy button only when a key is known
            // and the state is licensed, licensed offline or unverified.
            bool showKey = !string.IsNullOrEmpty(s.Key)
                && (s.State == LicenceState.Licensed || s.State == LicenceState.LicensedOffline
                    || s.State == LicenceState.Unverified);
            LicenceThisPc.Visibility = showKey ? Visibility.Visible : Visibility.Collapsed;
            LicenceKeyEntry.Visibility = showKey ? Visibility.Collapsed : Visibility.Visible;
            LicenceBuyButton.Visibility = showKey ? Visibility.Collapsed : Visibility.Visible;
            if (showKey)
            {
                // The key stays masked unless the user has pressed Show; the button text names the
                // opposite action.
                LicenceKeyText.Text = _licenceKeyRevealed ? s.Key : MaskKey(s.Key);
                LicenceRevealButton.Content = _licenceKeyRevealed ? "Hide" : "Show";
            }

            // Last contact is shown in local time in the short "g" format, or a note that no
            // contact happened in this session.
            string foot = s.LastContactUtc.HasValue
                ? "Last checked with the licence server " + s.LastContactUtc.Value.ToLocalTime().ToString("g") + "."
                : "Not checked with the licence server yet in this session.";
            // A staging environment appends a test-build marker so a non-production licence server
            // is obvious.
            LicenceFootText.Text = s.Environment == "staging" ? foot + "  (TEST BUILD: staging licence server)" : foot;
        }

        private void HeaderLicenceBadge_Click(object sender, MouseButtonEventArgs e)
        {
            GoToAdvanced("Licence");
        }

        private async void LicenceActivate_Click(object sender, RoutedEventArgs e)
        {
            // _licenceBusy keeps a second activation or deactivation from starting while one is
            // awaited.
            if (_licenceBusy) return;
            // Surrounding spaces from a paste are trimmed; an empty or whitespace-only key is
            // refused before any network call.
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
                LicenceClient.ActionResult r = await _plugin.ActivateLicenceAsync(key);
                ShowLicenceResult(r.Message, r.Ok);
                // The box is cleared only on success, so a refused key stays for the user to
                // correct.
                if (r.Ok) LicenceKeyBox.Text = "";
            }
            finally
            {
                // The finally block re-enables the button and resyncs the page even when the await
                // throws.
                _licenceBusy = false;
                LicenceActivateButton.IsEnabled = true;
                SyncLicenceUi();
            }
        }

        private async void LicenceDeactivate_Click(object sender, RoutedEventArgs e)
        {
            if (_licenceBusy) return;
            // Deactivation needs an explicit OK; Cancel or closing the dialog returns with nothing
            // changed.
            if (MessageBox.Show("Release this PC?\n\nThe key's slot on this PC is freed so it can be used on another PC. BrilaZo stops driving your lights here until a key is activated again.",
                "BrilaZo", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;
            _licenceBusy = true;
            LicenceDeactivateButton.IsEnabled = false;
            try
            {
                LicenceClient.ActionResult r = await _plugin.DeactivateLicenceAsync();
                ShowLicenceResult(r.Message, r.Ok);
            }
            finally
            {
                _licenceBusy = false;
                LicenceDeactivateButton.IsEnabled = true;
                SyncLicenceUi();
            }
        }

        // What is shown of a key by default: only its last four characters.
        private static string MaskKey(string key)
        {
            // Null, empty and keys shorter than four characters come back unchanged; otherwise a
            // fixed masked prefix is followed by the last four characters.
            if (string.IsNullOrEmpty(key) || key.Length < 4) return key;
            return "SAFX-••••-••••-" + key.Substring(key.Length - 4);
        }

        private void LicenceReveal_Click(object sender, RoutedEventArgs e)
        {
            _licenceKeyRevealed = !_licenceKeyRevealed;
            SyncLicenceUi();
        }

        private void LicenceCopy_Click(object sender, RoutedEventArgs e)
        {
            // Copies the key held in the plugin's snapshot, not the masked text, and does nothing
            // when there is no key.
            string key = _plugin.LicenceStatus?.Key;
            if (string.IsNullOrEmpty(key)) return;
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard; the catch
                // turns that into a message pointing to Show.
                Clipboard.SetText(key);
                ShowLicenceResult("Key copied.", true);
            }
            catch
            {
                ShowLicenceResult("Couldn't copy. Press Show and copy it by hand.", false);
            }
        }

        private void LicenceBuy_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://store.example/buy");
        }

        private void LicenceLost_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://store.example/key");
        }

        private void LicenceRefresh_Click(object sender, RoutedEventArgs e)
        {
            _plugin.RefreshLicence();
            ShowLicenceResult("Checking with the licence server…", true);
            // The checking message hides itself after five seconds.
            _licenceResultTimer.Interval = TimeSpan.FromSeconds(5);
            _licenceResultTimer.Start();
        }

        /// <summary>
        /// Created on first use by ShowLicenceResult and shared by every licence message; its Tick
        /// hides LicenceResultText.
        /// </summary>
        private DispatcherTimer _licenceResultTimer;

        private void ShowLicenceResult(string text, bool ok)
        {
            if (_licenceResultTimer == null)
            {
                // One handler is attached when the timer is created, so repeated calls never stack
                // Tick handlers.
                _licenceResultTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
                _licenceResultTimer.Tick += delegate { _licenceResultTimer.Stop(); LicenceResultText.Visibility = Visibility.Collapsed; };
            }
            _licenceResultTimer.Stop();
            // An error has to be read and fixed; a success names itself and gets out of the way
            _licenceResultTimer.Interval = TimeSpan.FromSeconds(8);
            // Only a successful, non-empty message that does not end in "…" auto-hides after 8 s;
            // errors and in-progress texts stay until replaced.
            if (ok && !string.IsNullOrEmpty(text) && !text.EndsWith("…")) _licenceResultTimer.Start();
            LicenceResultText.Text = text;
            LicenceResultText.SetResourceReference(TextBlock.ForegroundProperty, ok ? "RafTextDim" : "RafAccent");
            // An empty text hides the line at once.
            LicenceResultText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private static void OpenUrl(string url)
        {
            // UseShellExecute opens the URL with the user's default handler instead of treating it
            // as an executable path.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* no browser is a user setting, not an error here */ }
        }

        // ----- design QA: render every screen to PNG --------------------------------

        // Renders the welcome screen, each guided-setup step, the Basic page and every
        // Advanced section off-screen to PNG files in dir, and lists them in done.txt.
        internal static async Task<List<string>> CaptureAsync(
            BrilaZoPlugin plugin, string dir, double width, double height, double scale, string theme = null)
        {
            // The output folder is created if missing, and each saved path is collected for
            // done.txt.
            Directory.CreateDirectory(dir);
            var files = new List<string>();
            var sw = Stopwatch.StartNew();

            // _suppressUpdateNotice keeps the update banner out of the renders, and _themeOverride
            // lets the caller pick the theme.
            var ctl = new SettingsControl(plugin);
            ctl._suppressUpdateNotice = true;
            ctl._themeOverride = theme;
            // A borderless, non-activated window far off-screen gives the control a real layout
            // and render pass without appearing or taking focus.
            var win = new Window
            {
                Title = "BrilaZo capture",
                Content = ctl,
                Width = width,
                Height = height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -32000,
                Top = -32000,
            };
            try
            {
                win.Show();
                // The longer first wait lets the freshly shown control load and lay out before
                // anything is captured.
                await Settle(1500);
                // A theme override needs the visual language applied again.
                if (theme != null)
                {
                    ctl.ApplyVisualLanguage();
                    await Settle(300);
                }

                ctl.OpenWelcome();
                await Settle(500);
                // Screens are named by a two-digit order prefix: welcome is 00, tour steps 01 to
                // 04, Basic 10, Advanced sections from 11.
                Save(ctl, ctl, scale, dir, "00-welcome", files);

                for (int step = 1; step <= 4; step++)
                {
                    ctl.TourGo(step);
                    await Settle(700);
                    // With step 3 the name is "03-tour-3"; the single "0" prefix keeps two digits
                    // for these four steps.
                    Save(ctl, ctl, scale, dir, "0" + step + "-tour-" + step, files);
                }

                // Stop the guided setup's test pattern before leaving it.
                ctl.StopTestHold();
                // The welcome overlay is hidden by hand so it does not cover the Basic page in the
                // next render.
                ctl.WelcomeOverlay.Visibility = Visibility.Collapsed;
                ctl.ApplyUiMode(false);
                // Scrolling to the top makes the viewport render start at the top of the Basic
                // page.
                ctl.BasicSurface.ScrollToTop();
                await Settle(700);
                Save(ctl, ctl, scale, dir, "10-basic", files);

                // The Basic page at its full height, not cut to the visible area.
                var basicFull = ctl.BasicSurface.Content as FrameworkElement;
                // Rendering the scroll viewer's content instead of the control captures the whole
                // page; Save skips it if it has no size.
                if (basicFull != null) Save(ctl, basicFull, scale, dir, "10-basic-full", files);

                ctl.ApplyUiMode(true);
                int n = 11;
                foreach (string key in CaptureSections)
                {
                    ctl.ShowAdvancedSection(key);
                    await Settle(700);
                    // The {0:00} format pads the counter, so with n = 11 and key "Capture" the
                    // file is "11-capture".
                    string name = string.Format("{0:00}-{1}", n, key.ToLowerInvariant());
                    Save(ctl, ctl, scale, dir, name, files);

                    // Each section again at its full height.
                    var column = ctl.AdvancedScroll?.Content as FrameworkElement;
                    if (column != null)
                    {
                        Save(ctl, column, scale, dir, name + "-full", files);
                        // Placement also has a room view.
                        if (key == "Placement" && ctl.PlaceViewRoomSeg != null)
                        {
                            ctl.PlaceViewRoomSeg.IsChecked = true;
                            await Settle(700);
                            Save(ctl, column, scale, dir, name + "-room-full", files);
                        }
                    }
                    n++;
                }
            }
            finally
            {
                // The window is closed even when a render or write throws; done.txt is written
                // only after every image succeeded.
                win.Close();
            }

            File.WriteAllLines(Path.Combine(dir, "done.txt"), files);
            // Logs the image count, elapsed milliseconds and folder once the list file exists.
            Current.Info(string.Format("[BrilaZo] UI capture: {0} images in {1} ms -> {2}", files.Count, sw.ElapsedMilliseconds, dir));
            return files;
        }

        // Wait, then let the dispatcher finish pending layout and rendering.
        private static async Task Settle(int ms)
        {
            await Task.Delay(ms);
            // Yielding at ApplicationIdle returns only after the dispatcher has run the queued
            // layout and render work above that priority.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        }

        // The theme's board colour is painted under the element so its edges do not
        // show another background, and scale > 1 renders at a higher DPI.
        private static void Save(SettingsControl ctl, FrameworkElement el, double scale, string dir, string name, List<string> files)
        {
            double w = el.ActualWidth, h = el.ActualHeight;
            // An element with no size, such as a collapsed one, is skipped and adds no file.
            if (w < 1 || h < 1) return;
            // Pixel size is rounded up: a 560.4 by 300 element at scale 2 gives a 1121 by 600
            // bitmap, drawn at 192 DPI so layout units still fill it.
            int pw = (int)Math.Ceiling(w * scale), ph = (int)Math.Ceiling(h * scale);

            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                Brush board = ctl.TryFindResource("RafBg") as Brush ?? Brushes.Black;
                // The board rectangle goes down first, then the element through a VisualBrush
                // unstretched and pinned top-left, so it renders at its own size over the theme
                // background.
                dc.DrawRectangle(board, null, new Rect(0, 0, w, h));
                dc.DrawRectangle(new VisualBrush(el) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, new Rect(0, 0, w, h));
            }

            var bmp = new RenderTargetBitmap(pw, ph, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            bmp.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            string path = Path.Combine(dir, name + ".png");
            // File.Create overwrites an existing PNG of the same name, so repeated runs into one
            // folder replace earlier images.
            using (FileStream fs = File.Create(path)) enc.Save(fs);
            files.Add(path);
        }
        // ----- Dashboards ---------------------------------------------------------

        private void InitDashboards()
        {
            DashboardsService svc = _plugin.DashService;
            // Hiding both entry points when the service or a host is missing means no control
            // leads to an empty Dashboards page.
            if (svc == null || DashboardsHost == null || DashInstallHost == null)
            {
                // No dashboards service: hide the header button and the Basic page tile.
                if (HeaderDashboardsButton != null) HeaderDashboardsButton.Visibility = Visibility.Collapsed;
                if (BasicDashTile != null) BasicDashTile.Visibility = Visibility.Collapsed;
                return;
            }
            _dashView = new YourDashboardsView(svc);
            _dashInstallView = new DashInstallView(svc);
            DashboardsHost.Child = _dashView;
            DashInstallHost.Child = _dashInstallView;
            // The first refresh runs on a pool thread and is not awaited, so the page opens before
            // dashboard data arrives.
            _ = System.Threading.Tasks.Task.Run(svc.RefreshAsync);
        }

        // The "Dashboards" header button: open Advanced on the Dashboards page.
        private void HeaderDashboards_Click(object sender, MouseButtonEventArgs e)
            => GoToAdvanced("Dashboards");

        // The Basic-page Dashboards tile: a short summary of the dashboards.
        private void UpdateBasicDashTile()
        {
            if (BasicDash == null || BasicDashSub == null) return;
            DashboardsService svc = _plugin.DashService;
            if (svc == null) return;
            // The counter advances only while the tile is visible, starting at a refresh: calls 0,
            // 5, 10 and so on start a background refresh, the rest only redraw from the current
            // snapshot.
            if (BasicDashTile.IsVisible && _basicDashTicks++ % 5 == 0)
                _ = System.Threading.Tasks.Task.Run(svc.RefreshAsync);
            DashPageSnapshot s = svc.Snapshot;
            var on = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(s.Cards, c => c.On));
            if (on.Count > 0)
            {
                // One active dashboard is named; three read "3 on".
                BasicDash.Text = on.Count == 1 ? on[0].Name : on.Count + " on";
                BasicDashSub.Text = "Opens with the game";
            }
            else if (s.Installed)
            { BasicDash.Text = "Off"; BasicDashSub.Text = s.Cards.Count + " ready · switch one on"; }
            else
            { BasicDash.Text = "Off"; BasicDashSub.Text = s.Cards.Count > 0 ? "Not installed yet" : "…"; }
        }

        // ----- updates ------------------------------------------------------ #

        private void SyncUpdateUi()
        {
            // The Updates section is synced first, so it stays current even when the banner
            // control does not exist.
            SyncUpdatesSection();
            if (UpdateBanner == null) return;

            // With the notice suppressed both inputs are treated as null, which takes the collapse
            // path below.
            ReleaseInfo info = _suppressUpdateNotice ? null : _plugin.UpdateToShow;
            InstallState install = _suppressUpdateNotice ? null : _plugin.InstallState;
            // An install counts as running for every stage except Idle, including Installed and
            // Failed, so their outcome keeps the banner up.
            bool installing = install != null
                && install.Stage != InstallStage.Idle;

            if (info == null && !installing)
            {
                UpdateBanner.Visibility = Visibility.Collapsed;
                // Clearing the remembered objects makes the next update or install repaint the
                // banner.
                _updateShown = null;
                _installShown = null;
                return;
            }
            // Repaint happens only when the plugin hands over a different release or install
            // object; the comparison is by reference, not by content.
            if (ReferenceEquals(info, _updateShown) && ReferenceEquals(install, _installShown))
                return;                       // nothing changed: no need to repaint

            _updateShown = info;
            _installShown = install;

            // During an install the version comes from the install state, which also covers the
            // case where no release info is available.
            string version = installing ? install.Version : info.Version;
            // Buttons and notes are reset to their defaults first so each stage only changes what
            // differs from them.
            UpdateDownloadButton.Visibility = Visibility.Visible;
            UpdateDownloadButton.IsEnabled = true;
            UpdateDownloadButton.Content = "Update now";
            UpdateHideButton.Visibility = Visibility.Visible;
            UpdateNotesRun.Text = "";

            switch (installing ? install.Stage : InstallStage.Idle)
            {
                case InstallStage.Downloading:
                    // A negative Percent shows "…" with no number; 42 gives "Downloading version
                    // X… 42%".
                    UpdateTitleRun.Text = "Downloading version " + version + (install.Percent >= 0 ? "… " + install.Percent + "%" : "…");
                    UpdateDownloadButton.IsEnabled = false;
                    UpdateHideButton.Visibility = Visibility.Collapsed;
                    break;
                case InstallStage.Checking:
                    UpdateTitleRun.Text = "Checking version " + version + "…";
                    UpdateDownloadButton.IsEnabled = false;
                    UpdateHideButton.Visibility = Visibility.Collapsed;
                    break;
                case InstallStage.Installed:
                    UpdateTitleRun.Text = "Version " + version + " is installed.";
                    UpdateNotesRun.Text = "  It starts next time SimHub opens.";
                    UpdateDownloadButton.Visibility = Visibility.Collapsed;
                    UpdateHideButton.Visibility = Visibility.Collapsed;
                    break;
                case InstallStage.Failed:
                    UpdateTitleRun.Text = "Couldn't install version " + version + ":";
                    UpdateNotesRun.Text = " " + install.Message + ".";
                    // After a failure the Update button stays enabled and visible, now labelled as
                    // a retry.
                    UpdateDownloadButton.Content = "Try again";
                    break;
                default:
                    UpdateTitleRun.Text = "Version " + info.Version + " is out.";
                    // Release notes are joined with two spaces into one line after the title, or
                    // left empty when there are none.
                    UpdateNotesRun.Text = info.Notes.Count == 0 ? "" : "  " + string.Join("  ", info.Notes);
                    break;
            }

            // The tooltip is built from release info only, so an install without it has no
            // tooltip.
            UpdateLineText.ToolTip = info != null ? BuildUpdateTooltip(info) : null;
            UpdateBanner.Visibility = Visibility.Visible;
        }
    }
}
