/*
 * Fills the Updates section, the capture-realign banner and the room view from the plugin's state,
 * and turns clicks into plugin calls. The update parts read the running version, the check status,
 * the feed and the install state, and show none of them while _suppressUpdateNotice is set.
 * Release notes are rebuilt only when the feed object itself changes. The realign banner tracks
 * which notice it has synced (_realignSyncedId) and which it shows (_realignShown), and snaps
 * pucks onto the drawn screens through TrySnapRealign. AfterLayoutChange settles the layout in a
 * fixed order, and the room view keeps a zoom and offset that the fit, the manual zoom and puck
 * positioning all share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RendaTro.Health;
using RendaTro.Updates;
using WPFTextVerticalAlignment = System.Windows.VerticalAlignment;

namespace RendaTro.UI
{
    public partial class SettingsControl
    {
        // Tooltip for the Update notice: the version, its release date and notes, then what installing it does.
        private static TextBlock BuildUpdateTooltip(ReleaseInfo r)
        {
            var text = new StringBuilder("Version " + r.Version);
            DateTime date;
            // The date is shown only when it parses exactly as yyyy-MM-dd in the invariant
            // culture; any other text is left out without an error.
            if (r.Date != null && DateTime.TryParseExact(r.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                text.Append(", released ").Append(date.ToString("d MMMM yyyy", CultureInfo.InvariantCulture));
            // The extra newline leaves a blank line between the heading and the bullets, and only
            // when there are notes.
            if (r.Notes.Count > 0) text.Append('\n');
            foreach (var note in r.Notes)
                text.Append("\n•  ").Append(note);
            text.Append("\n\nUpdate now installs it; it starts next time SimHub opens. Your settings, learned cars and licence key stay.");
            // Wrapping at a MaxWidth of 360 keeps long notes from making a very wide tooltip.
            return new TextBlock { Text = text.ToString(), TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
        }

        private void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            // A null InstallState means the plugin offers no in-panel install, so the click opens
            // the download page instead.
            if (_plugin.InstallState == null)
            {
                // Nothing to install from here: hand off to the download page.
                OpenUrl("https://product.example/download");
                return;
            }
            // The update UI is synced straight after StartInstall, so the new install stage shows
            // without waiting for the next sync.
            _plugin.StartInstall();
            SyncUpdateUi();
        }

        // Opens the download page.
        private void UpdatesDownloadPage_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://product.example/download");
        }

        // Clicking the version number opens the Updates section.
        private void HeaderVersion_Click(object sender, MouseButtonEventArgs e) => GoToAdvanced("Updates");
        /// <summary>
        /// The What's new button goes to the same Updates section as the version number.
        /// </summary>
        private void UpdateWhatsNew_Click(object sender, RoutedEventArgs e) => GoToAdvanced("Updates");

        private void UpdatesCheck_Click(object sender, RoutedEventArgs e)
        {
            // The section is re-synced after the check is requested, so a Checking status shows at
            // once.
            _plugin.CheckForUpdateNow();
            SyncUpdatesSection();
        }

        // Fills the Updates section: the running version, the check or install status, the buttons and the
        // release notes.
        private void SyncUpdatesSection()
        {
            // Nothing is filled while SecUpdates is null.
            if (SecUpdates == null) return;

            var running     = _plugin.RunningVersion;
            // While _suppressUpdateNotice is set, status, feed, install and updatedFrom are all
            // treated as null, so only the running version and the daily-check line show.
            var status      = _suppressUpdateNotice ? null : _plugin.UpdateStatus;
            var latest      = _suppressUpdateNotice ? null : _plugin.LatestFeed;
            // When the plugin names no feed host, a fixed host name is used in the texts.
            var host        = _plugin.UpdateFeedHost ?? "product.example";
            var install     = _suppressUpdateNotice ? null : _plugin.InstallState;
            // Installing means an install state past Idle, so Installed and Failed count as
            // installing too.
            bool installing = install != null && install.Stage != InstallStage.Idle;
            var updatedFrom = _suppressUpdateNotice ? null : _plugin.UpdatedFrom;

            UpdatesTitleText.Text = "You have version " + running.ToString(3);

            // Precedence for the detail line: the suppressed text first, then the install stage,
            // then an optional "Updated from" prefix before the check status.
            UpdatesDetailText.Text = _suppressUpdateNotice
                ? "BrilaZo checks " + host + " for a new version once a day."
                : installing
                    ? DescribeInstall(install)
                    : (updatedFrom != null ? "Updated from " + updatedFrom + ". " : "") + DescribeUpdateStatus(status, latest, host);

            // The install button is offered only when the feed reports a newer version.
            bool offering = latest != null && latest.IsNewer;
            // The button stays visible while downloading, checking or after a failure, and is
            // hidden once the stage is Installed.
            UpdatesDownloadButton.Visibility =
                (offering && (!installing || install.Stage != InstallStage.Installed)) ? Visibility.Visible : Visibility.Collapsed;
            // A busy install disables the button so a second install can't be started. With no
            // install running it is always enabled.
            UpdatesDownloadButton.IsEnabled = !installing || !install.Busy;

            // After a failure the manual download page is offered beside the retry.
            var failed = installing && install.Stage == InstallStage.Failed;
            UpdatesDownloadButton.Content   = failed ? "Try again" : "Update now";
            UpdatesPageButton.Visibility    = failed ? Visibility.Visible : Visibility.Collapsed;
            // Check now is always enabled while suppressed. Otherwise it needs a status that isn't
            // Checking and no busy install, so a null status leaves it disabled.
            UpdatesCheckButton.IsEnabled    = _suppressUpdateNotice || (status != null && !status.Checking && (!installing || !install.Busy));

            // Rebuild the release notes only when the feed object changes.
            if (_changelogBuilt && ReferenceEquals(latest, _changelogFeed)) return;
            // The flag covers the first call: with no feed, latest and _changelogFeed are both
            // null and ReferenceEquals would skip the first build.
            _changelogBuilt = true;
            _changelogFeed  = latest;
            BuildChangelog(running, latest);
        }

        /// <summary>
        /// Idle and any other stage return an empty string.
        /// </summary>
        private static string DescribeInstall(InstallState i)
        {
            switch (i.Stage)
            {
                case InstallStage.Downloading:
                    // A negative Percent means progress is unknown and only the ellipsis shows; 42
                    // gives "Downloading version 2.1.0… 42%".
                    return "Downloading version " + i.Version + (i.Percent >= 0 ? "… " + i.Percent + "%" : "…");
                case InstallStage.Checking:
                    return "Checking that version " + i.Version + " is genuine…";
                case InstallStage.Installed:
                    return "Version " + i.Version + " is installed. It starts next time SimHub opens: close SimHub and open it again when you're ready.";
                case InstallStage.Failed:
                    return "Couldn't install version " + i.Version + ": " + i.Message + ". Your current version is untouched. Try again, or use Download page to install it by hand.";
                default:
                    return "";
            }
        }

        private static string DescribeUpdateStatus(UpdateStatus s, ReleaseInfo feed, string host)
        {
            // A null status is read as a check that never started.
            if (s == null) return "The update check could not start. The SimHub log says why.";
            if (s.Checking) return "Checking " + host + "…";

            // The "Checked …" suffix is added only when a check time is known.
            string when = s.CheckedUtc.HasValue ? " Checked " + Ago(s.CheckedUtc.Value) + "." : "";
            switch (s.Outcome)
            {
                case UpdateOutcome.UpToDate:
                    return "You're up to date." + when;
                case UpdateOutcome.NewerOut:
                    // The version comes from the feed, falling back to the status Detail when
                    // there is no feed.
                    return "Version " + (feed?.Version ?? s.Detail) + " is out. Update now installs it; it starts next time SimHub opens." + when;
                case UpdateOutcome.RunningNewer:
                    return "This version is newer than the one on " + host + "." + when;
                case UpdateOutcome.NoRelease:
                    return host + " has no release published yet." + when;
                case UpdateOutcome.Unreachable:
                    return "Couldn't reach " + host + "." + when + " It tries again tomorrow, or press Check now.";
                case UpdateOutcome.Unreadable:
                    return host + " sent an answer this version couldn't read." + when;
                default:
                    // Any outcome not listed above gets the first-check text.
                    return "The first check runs shortly after SimHub starts, then once a day.";
            }
        }

        /// <summary>
        /// Turns a UTC time into a relative phrase for the status line.
        /// </summary>
        private static string Ago(DateTime utc)
        {
            var age = DateTime.UtcNow - utc;
            // Under one minute, including a time in the future (negative age), reads "just now".
            if (age.TotalMinutes < 1) return "just now";
            // Minutes are truncated, so 59.9 minutes gives "59 minutes ago" and exactly 1 gives "a
            // minute ago".
            if (age.TotalMinutes < 60) return (int)age.TotalMinutes == 1 ? "a minute ago" : (int)age.TotalMinutes + " minutes ago";

            // From an hour on, the local clock time is used: "today at 14:05" on the same calendar
            // day, otherwise "on 3 March at 09:30".
            var local = utc.ToLocalTime();
            var inv = CultureInfo.InvariantCulture;
            return local.Date == DateTime.Now.Date
                ? "today at " + local.ToString("HH:mm", inv)
                : "on " + local.ToString("d MMMM 'at' HH:mm", inv);
        }

        // Release notes. Versions from the feed that are newer than the running one come first, tagged NEW;
        // then the build's own notes for the running version (tagged) and older ones. A version the feed
        // names wins over the build's copy of it.
        //
        // Built once per new feed, not on every sync.
        private void BuildChangelog(Version running, ReleaseInfo feed)
        {
            // The list is cleared first, because each build replaces the whole changelog.
            ChangelogList.Children.Clear();

            // Versions are deduplicated by their exact version string, so "1.2" and "1.2.0" count
            // as different entries.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var acts = new List<(ReleaseInfo r, string tag)>();

            if (feed != null)
            {
                // A feed with an empty Releases list is treated as the single release it
                // describes.
                foreach (var r in feed.Releases.Count > 0 ? (IReadOnlyList<ReleaseInfo>)feed.Releases : new[] { feed })
                {
                    var v = ReleaseVersion.Parse(r.Version);
                    // A feed entry is added only when its version parses, is newer than the
                    // running one and hasn't been added yet; unparseable versions are dropped.
                    if (v != null && ReleaseVersion.Compare(v, running) > 0 && seen.Add(r.Version))
                        acts.Add((r, "NEW"));
                }
            }

            foreach (var r in _plugin.EmbeddedReleases)
            {
                var v = ReleaseVersion.Parse(r.Version);
                // Embedded notes newer than the running version, or with versions that don't
                // parse, are skipped.
                if (v == null || ReleaseVersion.Compare(v, running) > 0) continue;
                // Of several embedded entries with the same version string, only the first is
                // kept.
                if (!seen.Add(r.Version)) continue;
                // The running version is tagged; older versions get no badge.
                acts.Add((r, ReleaseVersion.Compare(v, running) == 0 ? "YOU HAVE THIS" : null));
            }

            // With nothing to show, a single placeholder line replaces the list.
            if (acts.Count == 0)
            {
                ChangelogList.Children.Add(new TextBlock { Text = "No release notes in this build.", Style = (Style)FindResource("RafFieldDesc") });
                return;
            }

            for (int i = 0; i < acts.Count; i++)
            {
                // A thin divider goes between blocks, never before the first one.
                if (i > 0) ChangelogList.Children.Add(Themed(new Border { Height = 1, Margin = new Thickness(0, 4, 0, 16) }, Border.BackgroundProperty, "RafBorder"));
                ChangelogList.Children.Add(BuildReleaseBlock(acts[i].r, acts[i].tag));
            }
        }

        /// <summary>
        /// SetResourceReference binds the property to a resource key, so the element follows theme
        /// changes. Returning the element lets it be built and themed inside one Add call.
        /// </summary>
        private static T Themed<T>(T element, System.Windows.DependencyProperty property, string key) where T : FrameworkElement
        {
            element.SetResourceReference(property, key);
            return element;
        }

        // One release as a block of its own: the version a little larger than the notes under it, then one
        // bullet per note.
        private FrameworkElement BuildReleaseBlock(ReleaseInfo r, string tag)
        {
            // Builds one release as a vertical block.
            var block = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };

            // The header row holds the version, then an optional date and badge, side by side.
            var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            head.Children.Add(Themed(new TextBlock { Text = "Version " + r.Version, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = WPFTextVerticalAlignment.Center }, TextBlock.ForegroundProperty, "RafText"));

            DateTime date;
            // The date uses the same strict parse as the tooltip and is left out when it doesn't
            // match.
            if (r.Date != null && DateTime.TryParseExact(r.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                head.Children.Add(Themed(new TextBlock { Text = date.ToString("d MMMM yyyy", CultureInfo.InvariantCulture), FontSize = 13, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = WPFTextVerticalAlignment.Center }, TextBlock.ForegroundProperty, "RafTextDim"));

            if (tag != null)
            {
                // A pill badge; NEW takes the accent colour for its text and border.
                bool isNew = tag == "NEW";
                var pillText = new TextBlock { Text = tag, Style = (Style)FindResource("RafPillText") };
                // Only the NEW badge overrides the pill style's text colour.
                if (isNew) pillText.SetResourceReference(TextBlock.ForegroundProperty, "RafAccent");
                head.Children.Add(Themed(new Border
                {
                    Style = (Style)FindResource("RafPill"),
                    Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = WPFTextVerticalAlignment.Center,
                    Child = pillText
                }, Border.BorderBrushProperty, isNew ? "RafAccent" : "RafBorder"));
            }

            block.Children.Add(head);

            foreach (var note in r.Notes)
            {
                // Each note is a two-column grid. The fixed 18-pixel bullet column keeps every
                // note's text lined up at the same indent.
                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.Children.Add(Themed(new TextBlock { Text = "•", Style = (Style)FindResource("RafFieldDesc"), Margin = new Thickness(0) }, TextBlock.ForegroundProperty, "RafLabel"));
                var body = new TextBlock { Text = note, Style = (Style)FindResource("RafFieldDesc"), Margin = new Thickness(0) };
                Grid.SetColumn(body, 1);
                row.Children.Add(body);
                block.Children.Add(row);
            }
            return block;
        }

        private void UpdateHide_Click(object sender, RoutedEventArgs e)
        {
            // _updateShown is the release whose notice is showing. When it is null nothing is
            // hidden, but the UI is still re-synced.
            var r = _updateShown;
            if (r != null) _plugin.HideUpdate(r.Version);
            SyncUpdateUi();
        }

        // ---- Placement: "Your capture changed" banner, plus the Auto re-align setting

        /// <summary>
        /// Shows/hides the re-realign banner and reflects the Auto re-align setting. Called from the plugin's once-a-second
        /// SyncPageUi, so there's NO early return at the top (that would skip setting the visibility, and the banner would
        /// never appear). Fills the banner only once when it first appears, then re-fills if a newer notice supersedes it.
        /// </summary>
        private void SyncCaptureRealignUi()
        {
            if (CaptureRealignBanner == null) return;

            if (AutoRealignToggle != null)
            {
                // The _syncingRealign flag makes AutoRealign_Changed ignore this programmatic
                // IsChecked change, so a sync never saves the settings.
                _syncingRealign = true;
                AutoRealignToggle.IsChecked = _plugin.Settings.AutoRealignOnCaptureChange;
                _syncingRealign = false;
            }

            // While update notices are suppressed, the realign banner is treated as having no
            // notice.
            var n = _suppressUpdateNotice ? null : _plugin.CaptureRealign;
            if (n == null)
            {
                CaptureRealignBanner.Visibility = System.Windows.Visibility.Collapsed;
                // Clearing _realignShown means the next notice, even the same object, fills the
                // banner text again.
                _realignShown = null;
                return;
            }

            // A new notice folds its layout into the controls and tries to snap.
            if (n.Id != _realignSyncedId)
            {
                // The id is recorded first, so the fold-in and snap run once per notice.
                _realignSyncedId = n.Id;
                RefreshLayoutUiAfterRealign(n);
                // The notice is re-read after the refresh so the banner uses the plugin's current
                // notice; the old one is kept if the plugin now returns none.
                n = _plugin.CaptureRealign ?? n;
            }
            else if (!n.Restored && !n.Snapped && SecPlacement?.IsVisible == true)
            {
                // Fallback: an unsnapped notice is retried while Placement is on screen.
                if (TrySnapRealign(n)) AfterLayoutChange();
                // Re-read for the same reason as above after a retried snap.
                n = _plugin.CaptureRealign ?? n;
            }
            // The comparison is by reference, so a replacement notice object refills the text even
            // when its id is unchanged.
            if (ReferenceEquals(n, _realignShown)) return;          // already showing this notice
            _realignShown = n;

            var to    = n.To == ScreenShape.Three ? "three screens" : "one screen";
            var toD   = n.To == ScreenShape.Three ? "three-screen" : "one-screen";
            var from  = n.From == ScreenShape.Three ? "three-screen" : "one-screen";
            // The view angle is rounded to whole degrees, e.g. 104.6 shows as "105°".
            var fov   = Math.Round(n.FovAfter).ToString("0");
            string title, detail;
            if (n.Restored)
            {
                title  = "Capture changed to " + to + ", so your lights went back to your " + toD + " layout.";
                detail = "The positions, layout and " + fov + "° view you had last time. Undo keeps the " + from + " layout instead.";
            }
            else
            {
                title  = n.To == ScreenShape.Three
                    ? "Capture changed to three screens, so your lights were re-aligned across them."
                    : "Capture changed to one screen, so your lights were re-aligned to it.";
                detail = "Layout is now " + n.LayoutAfter + " and the view is " + fov + "° wide. Undo puts back your " + from + " layout.";
            }
            // The measuring hint is appended only when the screens weren't measured.
            if (!n.Measured) detail += " Measure your screens under Placement for an exact fit.";
            CaptureRealignTitleRun.Text  = title;
            // The two leading spaces separate the detail run from the title run in the same text.
            CaptureRealignDetailRun.Text = "  " + detail;

            CaptureRealignBanner.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Fold a notice's layout changes into the controls and redraw everything that caches the
        /// layout, snapping the pucks onto the drawn screens where the notice still needs it.
        /// </summary>
        private void RefreshLayoutUiAfterRealign(CaptureRealignNotice n)
        {
            // Controls are synced before the snap and the redraw. A restored or already-snapped
            // notice skips the snap.
            SyncLayoutControls();
            if (n != null && !n.Restored && !n.Snapped) TrySnapRealign(n);
            AfterLayoutChange();
        }

        /// <summary>
        /// Put the layout-driven controls in step with the settings the notice just changed.
        /// </summary>
        private void SyncLayoutControls()
        {
            _roomViewManual = false;           // a new layout should fit, like any other layout change

            // Each group of layout-driven controls re-reads its settings.
            SyncImmersionControls();
            SyncLightCastControls();
            SyncLightCast2Controls();
            SyncFovCalc();
        }

        /// <summary>
        /// Everything that settles layout, in one order.
        /// </summary>
        private void AfterLayoutChange()
        {
            // Zones first, then pucks, the screen view and the overlays, in that order.
            RefreshZones();
            PositionPucks();
            RebuildScreenView();
            RedrawAfxOverlays();
            // The undo history is cleared because its steps were recorded against the layout that
            // just changed.
            _undo.Clear();
            UpdateUndoButton();
        }

        // True once the snap actually ran, so the caller can settle the layout.
        private bool TrySnapRealign(CaptureRealignNotice n)
        {
            // Returns false without doing anything for a null, restored or already-snapped notice.
            if (n == null || n.Restored || n.Snapped) return false;

            // No drawn screens to snap onto: the notice is marked done and not retried.
            if (!TryBuildScreenGeometry(out var polys, out _, out _, out _))
            {
                // Marking it snapped here stops both the Placement retry and the Show button from
                // trying again.
                _plugin.MarkRealignSnapped(n.Id);
                return false;
            }

            EnsureRoomGeometry();
            // Without normalized screen polygons it returns false without marking, so the notice
            // stays open for a later retry.
            if (_screenPolyNorm == null) return false;
            // The callback maps a bearing to a normalized [x, z] screen point, or null where the
            // bearing hits no drawn screen.
            var a = _plugin.AutoAlignPlacementsToScreens(az =>          // bearing → normalized screen point or null
            {
                if (!ScreenHitNormalized(az, out var px, out var pz, out _)) return null;
                return new[] { px, pz };
            });
            // A failed align also leaves the notice unmarked, so it is retried while Placement is
            // visible.
            if (!a) return false;

            _plugin.MarkRealignSnapped(n.Id);
            SimHub.Logging.Current.Info("[BrilaZo] Capture layout: pucks snapped onto the drawn screens");
            return true;
        }

        private void CaptureRealignUndo_Click(object s, RoutedEventArgs e)
        {
            // Undo acts on the notice the banner shows, not on whatever the plugin holds now.
            var n = _realignShown;
            if (n == null) return;
            _plugin.UndoCaptureRealign(n.Id);
            SyncLayoutControls();                  // refresh the controls backing those settings
            AfterLayoutChange();
            SyncCaptureRealignUi();                // hide the banner
            // A health refresh is requested because the layout settings changed.
            RefreshHealthSoon();
        }

        private void CaptureRealignOk_Click(object s, RoutedEventArgs e)
        {
            var n = _realignShown;
            if (n == null) return;
            // Dismissing keeps the realigned layout and only closes the notice.
            _plugin.DismissCaptureRealign(n.Id);
            SyncCaptureRealignUi();                // hide the banner immediately
        }

        /// <summary>
        /// Plugin notice changes re-sync the banner.
        /// </summary>
        private void OnCaptureRealignChanged(object s, EventArgs e) => SyncCaptureRealignUi();

        // ---- Banner "Show": open Advanced on Placement, then snap once it has been laid out.

        private void CaptureRealignShow_Click(object s, RoutedEventArgs e)
        {
            // Opening Advanced on Placement comes first so its drawing can be laid out.
            GoToAdvanced("Placement");
            // Loaded priority runs the snap after the layout pass, when the screen drawing exists.
            // The notice is read again then and may already be gone.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                var n = _plugin.CaptureRealign;
                if (n != null && TrySnapRealign(n)) AfterLayoutChange();   // keep banner showing so Undo/OK stay available
                SyncCaptureRealignUi();
            }));
        }

        // The Auto re-align toggle is live: persist straight away. Ignored while we refresh the toggle's own state.
        private void AutoRealign_Changed(object s, RoutedEventArgs e)
        {
            // Nothing is saved while the toggle is being synced or if the toggle is absent.
            if (_syncingRealign || AutoRealignToggle == null) return;
            // The setting is saved at once, and the capture map, if any, reloads to apply it.
            _plugin.Settings.AutoRealignOnCaptureChange = AutoRealignToggle.IsChecked == true;
            _plugin.SaveSettings();
            SimHub.Logging.Current.Info("[BrilaZo] Capture layout: re-align on capture change " + (_plugin.Settings.AutoRealignOnCaptureChange ? "ON" : "OFF"));
            _captureMap?.Reload();
            RefreshHealthSoon();
        }

        private void ScreenFrameBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Height-only changes are ignored; FitScreenFrame sets the height itself and would
            // otherwise trigger its own resize.
            if (e.WidthChanged) FitScreenFrame();      // keep the frame's height in step with its width
        }

        /// <summary>
        /// Resize the "screen" frame so it matches the captured screen's real shape (same
        /// aspect as the captured image), capped at the maximum height. No capture info falls back to the default height.
        /// </summary>
        private void FitScreenFrame()
        {
            if (ScreenFrameHost == null || ScreenFrameBorder == null) return;

            var border = ScreenFrameBorder.BorderThickness;
            // The usable width leaves out the left and right border thickness.
            double inner = ScreenFrameBorder.ActualWidth - border.Left - border.Right;
            // Widths of one pixel or less are ignored, since no frame can be fitted yet.
            if (inner <= 1) return;

            double aspect = 0;
            // The captured bitmap's own aspect is preferred; the plugin's CaptureAspect is used
            // only when there is no bitmap.
            if (_screenBmp != null && _screenBmp.PixelHeight > 0)
                aspect = (double)_screenBmp.PixelWidth / _screenBmp.PixelHeight;
            else if (_plugin.CaptureAspect > 0)
                aspect = _plugin.CaptureAspect;

            double w = inner;
            double h = ScreenFrameDefaultHeight;
            if (aspect > 0)
            {
                // Height follows width: inner 600 at 16:9 gives h 337.5. If that is over the cap,
                // say 300, then h is 300 and w becomes 533.3, keeping the aspect.
                h = inner / aspect;
                if (h > ScreenFrameMaxHeight)
                {
                    h = ScreenFrameMaxHeight;
                    w = h * aspect;
                }
            }
            w = Math.Floor(w);
            // Both sizes are floored, and the height never goes below 40.
            h = Math.Floor(Math.Max(40, h));

            // Width and height are set only when unset (NaN) or off by more than half a pixel,
            // which avoids a relayout on each size event.
            if (double.IsNaN(ScreenFrameHost.Width) || Math.Abs(ScreenFrameHost.Width - w) > 0.5) ScreenFrameHost.Width = w;
            if (double.IsNaN(ScreenFrameHost.Height) || Math.Abs(ScreenFrameHost.Height - h) > 0.5) ScreenFrameHost.Height = h;
        }

        // ---- Room view: fit, zoom and pan of the physical layout drawing

        private bool RoomGestureActive => _puckDragging || _rotDragging || _barRotating || _handleDragging;

        // A point in the unzoomed room drawing mapped into the current view.
        private Point RoomViewPt(Point basePt)
        {
            // Scales about the canvas centre, then adds the offset. With _physW 400, zoom 2 and
            // _viewOx 200, X 250 maps to 200 + 50×2 = 300.
            return new Point(_viewOx + (basePt.X - _physW / 2) * _viewZoom, _viewOy + (basePt.Y - _physH / 2) * _viewZoom);
        }

        private double BaseScreenScale(double maxX, double maxY)
        {
            double halfW = _physW / 2;
            double halfH = _physH / 2;
            // The smaller of the two axis scales is used, times 0.9. X spans both sides of the
            // centre, while Y uses only the half above it.
            return Math.Min((halfW - 18) / maxX, (halfH - RoomFitPadTop) / maxY) * 0.9;
        }

        // Three generic screen segments for when no screen geometry is known.
        private List<Point[]> FallbackArcBase()
        {
            // A flat centre segment at 16% of the height and 20% of the width, plus two side
            // segments that angle downward and outward to 1.4×w from the centre.
            double cx = _physW / 2;
            double y = _physH * 0.16;
            double w = _physW * 0.2;
            var segments = new List<Point[]>();
            segments.Add(new[] { new Point(cx - w / 2, y), new Point(cx + w / 2, y) });
            segments.Add(new[] { new Point(cx - w / 2, y), new Point(cx - w * 1.4, y + _physH * 0.1) });
            segments.Add(new[] { new Point(cx + w / 2, y), new Point(cx + w * 1.4, y + _physH * 0.1) });
            return segments;
        }

        private void RebuildPhysicalDecor()
        {
            // The decor is always redrawn; pucks are repositioned only when the view moved.
            bool viewChanged = UpdateRoomView();
            DrawPhysicalDecor();
            if (viewChanged && _pucks.Count > 0) PositionPucksCore();
        }

        private void PositionPucks()
        {
            // Pucks are always positioned; the decor is redrawn only when the view moved.
            if (UpdateRoomView()) DrawPhysicalDecor();
            PositionPucksCore();
        }

        private void RefitRoomView()
        {
            // Both are redrawn only when the fit changed the view.
            if (UpdateRoomView())
            {
                DrawPhysicalDecor();
                PositionPucksCore();
            }
        }

        // Recomputes the view's zoom and offset; true when they changed. A manual zoom is kept, clamped to the fit.
        private bool UpdateRoomView()
        {
            // A canvas with no size leaves the view untouched.
            if (_physW <= 0 || _physH <= 0) return false;
            // Once initialised, the view is frozen during a drag so points don't shift under the
            // pointer.
            if (_viewInit && RoomGestureActive) return false;

            ComputeRoomFit(out var fitZoom, out var fitOx, out var fitOy);
            double zoom, ox, oy;
            if (_roomViewManual && _viewInit)
            {
                // A manual zoom is clamped to 0.5–6× the current fit. The offset is then rescaled
                // so the canvas centre keeps its point: cx 200, _viewOx 180, zoom 2→1.5 gives ox
                // 200 − 1.5×20/2 = 185.
                zoom = Math.Max(fitZoom * 0.5, Math.Min(fitZoom * 6, _viewZoom));
                double cx = _physW / 2;
                double cy = _physH / 2;
                ox = cx - zoom * (cx - _viewOx) / _viewZoom;
                oy = cy - zoom * (cy - _viewOy) / _viewZoom;
            }
            else
            {
                zoom = fitZoom;
                ox = fitOx;
                oy = fitOy;
            }

            // A change is a relative zoom difference over 0.1% or an offset move over half a
            // pixel. The first call always counts as a change.
            bool changed = !_viewInit
                || Math.Abs(zoom - _viewZoom) > 0.001 * zoom
                || Math.Abs(ox - _viewOx) > 0.5
                || Math.Abs(oy - _viewOy) > 0.5;
            _viewZoom = zoom;
            _viewOx = ox;
            _viewOy = oy;
            _viewInit = true;
            return changed;
        }

        // The zoom and offset that fit the screens and every puck into the canvas.
        private void ComputeRoomFit(out double zoom, out double ox, out double oy)
        {
            double cx = _physW / 2;
            double cy = _physH / 2;
            // The canvas centre is always included, so the fit always contains it.
            var points = new List<Point> { new Point(cx, cy) };

            // Screen geometry is signed on X; only forward (Y) extents count, so the maximum Y
            // uses p.Y itself.
            if (TryBuildScreenGeometry(out var polys, out _, out _, out _))
            {
                double maxX = 0, maxY = 0;
                foreach (var poly in polys)
                    foreach (var p in poly)
                    {
                        maxX = Math.Max(maxX, Math.Abs(p.X));
                        maxY = Math.Max(maxY, p.Y);
                    }
                // Zero extents would divide by zero in BaseScreenScale, so the screens are then
                // left out.
                if (maxX > 0 && maxY > 0)
                {
                    double scale = BaseScreenScale(maxX, maxY);
                    foreach (var poly in polys)
                        foreach (var p in poly)
                            points.Add(new Point(cx + p.X * scale, cy - p.Y * scale));
                }
            }
            else
            {
                // The fallback segments are already in canvas coordinates.
                foreach (var segment in FallbackArcBase()) points.AddRange(segment);
            }

            double unit = PuckUnit();
            int count = _pucks.Count;
            int index = 0;
            foreach (var puck in _pucks.Values)
            {
                // Pucks without a stored placement get a default one from their index and count.
                GetPlacementOrDefault(puck.Key, index, count, out var px, out var py);
                points.Add(new Point(cx + px * unit, cy + py * unit));
                index++;
            }

            double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
            foreach (var p in points)
            {
                left = Math.Min(left, p.X);
                right = Math.Max(right, p.X);
                top = Math.Min(top, p.Y);
                bottom = Math.Max(bottom, p.Y);
            }

            // Room left for drawing: the width less 96 and the height less both pads, each at
            // least 40.
            double availW = Math.Max(40, _physW - 96);
            double availH = Math.Max(40, _physH - RoomFitPadTop - RoomFitPadBottom);
            // Spans are at least 1, so a single point doesn't divide by zero.
            double spanW = Math.Max(1, right - left);
            double spanH = Math.Max(1, bottom - top);
            // Zoom is the tighter of the two fits, kept within 0.3–8. Width 500 over span 250
            // gives 2 and height 300 over span 200 gives 1.5, so zoom is 1.5.
            zoom = Math.Max(0.3, Math.Min(8, Math.Min(availW / spanW, availH / spanH)));
            // The box's midpoint lands at the horizontal canvas centre and at the middle of the
            // padded height.
            ox = _physW / 2 - zoom * ((left + right) / 2 - cx);
            oy = RoomFitPadTop + availH / 2 - zoom * ((top + bottom) / 2 - cy);
        }

        // Zooms about a point in the canvas, within half to six times the fitted zoom.
        private void ZoomRoomView(double factor, Point about)
        {
            // Zooming is ignored during a drag or on an unsized canvas.
            if (_physW <= 0 || _physH <= 0 || RoomGestureActive) return;
            // The view is initialised first, so the zoom has a base to scale from.
            if (!_viewInit) UpdateRoomView();

            ComputeRoomFit(out var fitZoom, out _, out _);
            double oldZoom = _viewZoom;
            // Clamped against a freshly computed fit. At either limit the zoom doesn't change and
            // the call returns.
            double zoom = Math.Max(fitZoom * 0.5, Math.Min(fitZoom * 6, oldZoom * factor));
            if (Math.Abs(zoom - oldZoom) < 1e-6) return;

            // The point under the cursor stays fixed: about.X 300, _viewOx 200, zoom 1→2 gives 300
            // − 2×100/1 = 100.
            _viewOx = about.X - zoom * (about.X - _viewOx) / oldZoom;
            _viewOy = about.Y - zoom * (about.Y - _viewOy) / oldZoom;
            _viewZoom = zoom;
            // The manual flag makes later refits keep this zoom (clamped) instead of snapping back
            // to the fit.
            _roomViewManual = true;
            DrawPhysicalDecor();
            PositionPucksCore();
        }

        private void PhysicalCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel event is marked handled so it doesn't also scroll the page.
            e.Handled = true;
            if (e.Delta == 0) return;
            // Wheel up zooms by RoomZoomStep, wheel down by 0.8, about the cursor.
            ZoomRoomView(e.Delta > 0 ? RoomZoomStep : 0.8, e.GetPosition(PhysicalCanvas));
        }

        private void RoomZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // The buttons zoom about the canvas centre.
            ZoomRoomView(RoomZoomStep, new Point(_physW / 2, _physH / 2));
        }

        private void RoomZoomOut_Click(object sender, RoutedEventArgs e)
        {
            ZoomRoomView(0.8, new Point(_physW / 2, _physH / 2));
        }

        private void RoomZoomFit_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the manual flag makes the refit use the plain fit again.
            _roomViewManual = false;
            RefitRoomView();
        }

        // A hint for when SimHub has no live game data; null when data is coming in.
        private string NoGameDataHint()
        {
            // No hint without a plugin or while data is live; the game name is used when SimHub
            // reports one.
            if (_plugin == null || _plugin.SimHubDataLive) return null;
            var game = _plugin.SimHubGameName;
            if (!string.IsNullOrEmpty(game))
                return "SimHub isn't getting data from " + game + ". Driving a different game? Pick it in SimHub's game list.";
            return "SimHub isn't getting data from a game. Driving and nothing happens? Pick your game in SimHub's game list.";
        }
    }
}
