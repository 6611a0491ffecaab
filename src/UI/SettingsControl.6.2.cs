/*
 * Builds and refreshes parts of a settings panel: one card per saved vehicle profile with View,
 * Copy and Reset actions, clickable chips that toggle interior lamp segments, handlers for the
 * cabin sliders and toggle, and a header strip that copies live LED colours and shows status
 * pills. UpdateHeader is the periodic tick. Every 20 calls it re-reads the regions, sorts them by
 * screen position, and rebuilds the LED cells only when the ordered signature changes. On every
 * call it repaints the cells, any visible mirror strips and the pills. Library cards are kept in
 * _libRows so SelectLibraryRow can restyle them later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using RendaTro.Interop;
using SimHub.Plugins;
using WPFColor = System.Windows.Media.Color;
using WPFColorConverter = System.Windows.Media.ColorConverter;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        // ---- Surface 3: Calibration library panel ----------------------------
        // One card per learned car: the saved view, car+game, mask, colour and an
        // age stamp, with per-card actions.

        private Border BuildLibraryRow(VehicleProfile p)
        {
            // The "driving now" tag marks which card is the live car.
            bool isCurrent = !string.IsNullOrEmpty(_plugin.CurrentCar) &&
                             string.Equals(p.Game, _plugin.CurrentGame, StringComparison.OrdinalIgnoreCase) &&
                             string.Equals(p.Car, _plugin.CurrentCar, StringComparison.OrdinalIgnoreCase);

            // The saved view (fall back to a dark swatch when none is saved)
            FrameworkElement thumb;
            // The JPEG is decoded only when bytes are present. Any decode failure falls back to
            // the same black 86×38 placeholder used when no shot is saved, so one bad image does
            // not break the card.
            if (p.AfxShotJpeg != null)
            {
                try
                {
                    BitmapImage bmp;
                    using (var ms = new MemoryStream(p.AfxShotJpeg))
                    {
                        bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad makes EndInit read the whole stream at once. This is required
                        // because the MemoryStream is disposed when the using block ends.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        // Decoding straight to 172 px wide, twice the 86 px slot, caps the decoded
                        // size whatever the stored image measures. The height scales to keep the
                        // aspect ratio.
                        bmp.DecodePixelWidth = 172;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        // Freezing makes the bitmap immutable, so it can be shared and used from
                        // any thread.
                        bmp.Freeze();
                    }
                    thumb = new Image { Source = bmp, Width = 86, Height = 38, Stretch = Stretch.Uniform };
                }
                catch
                {
                    thumb = new Border { Width = 86, Height = 38, Background = Brushes.Black };
                }
            }
            else
            {
                thumb = new Border { Width = 86, Height = 38, Background = Brushes.Black };
            }
            thumb.VerticalAlignment = VerticalAlignment.Center;

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
            var title = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 12.5 };
            title.Inlines.Add(p.Car);
            // isCurrent needs a non-empty current car and a case-insensitive match on both game
            // and car. The same car name saved under a different game is not tagged.
            if (isCurrent)
                title.Inlines.Add(new Run("   ● DRIVING NOW")
                {
                    Foreground = new SolidColorBrush(WPFColor.FromRgb(0xE9, 0xA2, 0x4A)),
                    FontSize = 10.5
                });

            // Mask size, colour, age stamp and frames taught.
            var sub = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            // A count of zero or less shows "Mask —" rather than "Mask 0 blocks".
            int blocks = _plugin.CockpitMaskBlockCount(p.Game, p.Car);
            sub.Children.Add(new TextBlock
            {
                Text = blocks > 0 ? string.Format("Mask {0:N0} blocks", blocks) : "Mask —",
                Opacity = 0.62, FontSize = 11.5
            });
            // With source "Custom" (any case) the pinned colour is shown, otherwise the learned
            // one. If the chosen string is null or empty, the whole colour group (label, swatch
            // and source word) is left out.
            string mixHex = string.Equals(p.InteriorSource, "Custom", StringComparison.OrdinalIgnoreCase)
                ? p.InteriorPin : p.InteriorLearned;
            if (!string.IsNullOrEmpty(mixHex))
            {
                sub.Children.Add(new TextBlock { Text = "  ·  Colour ", Opacity = 0.62, FontSize = 11.5 });
                Brush swatch = Brushes.Black;
                // A string the converter cannot parse leaves the swatch black instead of throwing,
                // and the source label after it still appears.
                try { swatch = new SolidColorBrush((WPFColor)WPFColorConverter.ConvertFromString(mixHex)); } catch {}
                sub.Children.Add(new Border
                {
                    Width = 10, Height = 10, Background = swatch,
                    BorderBrush = new SolidColorBrush(WPFColor.FromArgb(0x88, 255, 255, 255)),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0)
                });
                // A null source is labelled "learned", matching the branch above that picked the
                // learned colour for any non-Custom source.
                sub.Children.Add(new TextBlock
                {
                    Text = (p.InteriorSource ?? "Learned").ToLowerInvariant(),
                    Opacity = 0.62, FontSize = 11.5
                });
            }
            // The newer of the mask-learn and saved-shot timestamps sets the age. When both are
            // zero or less, AgeText returns a dash.
            sub.Children.Add(new TextBlock
            {
                Text = "  ·  refreshed " + AgeText(Math.Max(p.CockpitLearnedTicks, p.AfxShotTicks)),
                Opacity = 0.62, FontSize = 11.5
            });
            if (p.InteriorLearnedN > 0)
                sub.Children.Add(new TextBlock
                {
                    Text = string.Format("  ·  {0:N0} frames taught", p.InteriorLearnedN),
                    Opacity = 0.62, FontSize = 11.5
                });
            text.Children.Add(title);
            text.Children.Add(sub);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var view = new Button { Content = "View", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(3, 0, 0, 0) };
            view.Click += (_, e) => { e.Handled = true; LibraryView(p); };
            // Copy is disabled on the live car's own card and whenever no car is current. The
            // tooltip names whichever of those cases applies.
            var copy = new Button
            {
                Content = "Copy to current car", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(3, 0, 0, 0),
                IsEnabled = !isCurrent && !string.IsNullOrEmpty(_plugin.CurrentCar),
                ToolTip = isCurrent ? "This is the car you're driving."
                    : string.IsNullOrEmpty(_plugin.CurrentCar) ? "Get in a car first — there's nothing to copy onto."
                    : "Use this car's learned mask + colour for " + _plugin.CurrentCar + "."
            };
            copy.Click += (_, e) => { e.Handled = true; LibraryCopy(p); };
            var reset = new Button
            {
                Content = "Reset", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(3, 0, 0, 0),
                ToolTip = "Delete this car's learned mask, colour and saved view. It re-learns next drive."
            };
            reset.Click += (_, e) => { e.Handled = true; LibraryReset(p); };
            actions.Children.Add(view);
            actions.Children.Add(copy);
            actions.Children.Add(reset);

            // Thumbnail and action columns size to their content, and the text column takes
            // whatever width is left.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(thumb, 0);
            Grid.SetColumn(text, 1);
            Grid.SetColumn(actions, 2);
            grid.Children.Add(thumb);
            grid.Children.Add(text);
            grid.Children.Add(actions);

            // FindResource throws if the RafRaise or RafBorder keys cannot be found, so these
            // theme resources must be reachable from this control.
            var card = new Border
            {
                Background = (Brush)FindResource("RafRaise"),
                BorderBrush = (Brush)FindResource("RafBorder"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = Cursors.Hand,
                Child = grid
            };
            // Clicking anywhere on the card opens the same preview as the View button.
            card.MouseLeftButtonUp += (_, __) => LibraryView(p);
            // Cards are keyed by the profile object itself, so building a row again for the same
            // profile replaces the earlier entry, and selection matches by reference.
            _libRows[p] = card;
            return card;
        }

        /// <summary>Row click / View: send this car's cockpit view into the (now visible)
        /// Learning card below, so the colour/mask are shown but nothing changes about
        /// this car's learning without an explicit action.</summary>
        private void LibraryView(VehicleProfile p)
        {
            // Kept so LibraryReset can tell whether the profile being wiped is the one now on
            // preview.
            _libViewProfile = p;
            // The card is highlighted before the saved shot is loaded and the Learning section is
            // shown.
            SelectLibraryRow(p);
            ShowSavedShot(p, false);   // a SAVED result: the preview shows it, never restarts it
            GoToAdvanced("Learning"); // the card the view just loaded into
        }

        private void LibraryCopy(VehicleProfile p)
        {
            string current = _plugin.CurrentCar;
            // With no current car there is nothing to copy onto. The button is already disabled in
            // that case, and this return backs that up.
            if (string.IsNullOrEmpty(current)) return;
            // Nothing is copied unless the user answers Yes. Closing the dialog counts as No.
            if (MessageBox.Show(
                    "Use the learning from '" + p.Car + "' (" + p.Game + ") for '" + current + "'?\n\nIts learned mask and interior colour replace what this car has now (learning continues to refine from there).",
                    "BrilaZo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _plugin.CopyLearningToCar(p.Game, p.Car, _plugin.CurrentGame, current);
            // The cached fingerprint is cleared before the rebuild check so that check does not
            // compare against the pre-copy state.
            _libFingerprint = null;
            RebuildLearningLibraryIfChanged();
            // The overlays, learn status, source rows and swatch then refresh so the current car's
            // panel reflects the copied mask and colour.
            RedrawAfxOverlays();
            UpdateAfxLearnStatus();
            SyncAfxSourceRows();
            UpdateAfxLearnedSwatch();
        }

        private void LibraryReset(VehicleProfile p)
        {
            if (MessageBox.Show(
                    "Delete everything learned for '" + p.Car + "' (" + p.Game + ")?\n\nMask, interior colour and the saved view are wiped; it re-learns on the next drive.",
                    "BrilaZo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Only when the wiped profile is the one on preview does the preview go back to live.
            // Otherwise the current preview stays as it is.
            if (ReferenceEquals(_libViewProfile, p))
            {
                _libViewProfile = null;
                _afxShotLastSeq = 0;       // back to live — re-display the current car's view
                AfxShotImage.Source = null; // drop the last preview until the next capture arrives
                PollAutoFxShot();          // rebind / clear now — don't wait for the next poll cycle
            }
            // The learning is deleted only after the preview has been detached from this profile.
            _plugin.ResetCockpitLearning(p.Game, p.Car);
            _libFingerprint = null;
            RebuildLearningLibraryIfChanged();
            RedrawAfxOverlays();
            UpdateAfxLearnStatus();
        }

        private void SelectLibraryRow(VehicleProfile p)
        {
            // Every stored card is restyled on each selection: the chosen one gets the accent
            // border, all others the plain border. New brushes are created on each call.
            foreach (var kv in _libRows)
                kv.Value.BorderBrush = ReferenceEquals(kv.Key, p)
                    ? new SolidColorBrush(WPFColor.FromRgb(0xE9, 0xA2, 0x4A))
                    : new SolidColorBrush(WPFColor.FromRgb(0x2A, 0x2E, 0x33));
        }

        // ---- Surface 2: interior lamps (pick the dome segment) --------------

        /// <summary>Chips for every mapped effect segment (bar·segment, sorted by bar then
        /// segment); clicking one toggles it in <c>InteriorLampTargets</c>.</summary>
        private void RebuildInteriorLampChips()
        {
            // Nothing happens until both the panel and the light interface exist.
            if (InteriorLampPanel == null || _plugin.SimuLight == null) return;
            var infos = _plugin.SimuLight.GetRegions();
            // Rebuilding depends on the count alone. If the regions change but their number stays
            // the same, the existing chips are kept.
            if (infos.Count == _lampChipCount) return;
            _lampChipCount = infos.Count;
            InteriorLampPanel.Children.Clear();
            if (infos.Count == 0)
            {
                InteriorLampPanel.Children.Add(new TextBlock
                {
                    Text = "Segments appear here once the plugin is enabled and your lights are mapped.",
                    Opacity = 0.55, FontSize = 11.5
                });
                return;
            }
            // If settings have no target list, an empty one is created and stored, so later
            // toggles have a list to add to.
            var targets = _plugin.Settings.InteriorLampTargets ?? (_plugin.Settings.InteriorLampTargets = new List<string>());
            foreach (var r in infos.OrderBy(r => r.BarIndex).ThenBy(r => r.SegIndex))
            {
                string targetId = r.TargetId;
                // Membership is checked case-insensitively, the same comparison the click handler
                // uses to add and remove.
                bool on = targets.Contains(targetId, StringComparer.OrdinalIgnoreCase);
                // The chip's Tag carries the target id that InteriorLampChip_Click reads back.
                // Bold text and the accent border mark segments already targeted.
                var chip = new Border
                {
                    Background = (Brush)FindResource("RafRaise"),
                    BorderBrush = on ? (Brush)FindResource("RafAccent") : (Brush)FindResource("RafBorder"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 0, 6, 6),
                    Cursor = Cursors.Hand,
                    Tag = targetId,
                    ToolTip = "Click to toggle — this segment's real light flashes so you can find it.",
                    Child = new TextBlock
                    {
                        Text = $"B{r.BarIndex}·{r.SegIndex}",
                        FontSize = 11.5,
                        FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = new SolidColorBrush(on ? WPFColor.FromRgb(0xE9, 0xA2, 0x4A)
                                                            : WPFColor.FromRgb(0xE6, 0xE8, 0xEA))
                    }
                };
                chip.MouseLeftButtonUp += InteriorLampChip_Click;
                InteriorLampPanel.Children.Add(chip);
            }
        }

        private void InteriorLampChip_Click(object sender, MouseButtonEventArgs e)
        {
            // Senders that are not Border chips carrying a string id are ignored.
            if (!(sender is Border chip) || !(chip.Tag is string id)) return;
            var targets = _plugin.Settings.InteriorLampTargets ?? (_plugin.Settings.InteriorLampTargets = new List<string>());
            // The stored entry is found case-insensitively so that exact string can be removed. If
            // no entry matches, the segment is being switched on.
            var existing = targets.FirstOrDefault(t => string.Equals(t, id, StringComparison.OrdinalIgnoreCase));
            bool nowOn = existing == null;
            if (nowOn) targets.Add(id); else targets.Remove(existing);
            // The change is saved and applied to the lamps before the segment flashes. The chip is
            // then restyled in place instead of rebuilding the panel.
            _plugin.SaveSettings();
            _plugin.ApplyInteriorLamps();
            // Flash the actual light so the user can confirm WHICH segment it is.
            _plugin.SimuLight?.IdentifySegments(new[] { id });
            chip.BorderBrush = new SolidColorBrush(nowOn ? WPFColor.FromRgb(0xE9, 0xA2, 0x4A) : WPFColor.FromRgb(0x33, 0x37, 0x3D));
            if (chip.Child is TextBlock tb)
            {
                tb.FontWeight = nowOn ? FontWeights.SemiBold : FontWeights.Normal;
                tb.Foreground = new SolidColorBrush(nowOn ? WPFColor.FromRgb(0xE9, 0xA2, 0x4A) : WPFColor.FromRgb(0xE6, 0xE8, 0xEA));
            }
        }

        /// <summary>
        /// Formats an age from UTC ticks. For example, 45 minutes gives "45 min ago", 89.9 minutes
        /// gives "89 min ago", 2 hours (120 minutes, past the 90 limit) gives "2 h ago", and 40
        /// hours gives "1 days ago" because 40/24 is truncated.
        /// </summary>
        private static string AgeText(long utcTicks)
        {
            if (utcTicks <= 0L) return "—";
            // A timestamp in the future gives a negative age, which is under one minute and so
            // prints "just now".
            var age = DateTime.UtcNow - new DateTime(utcTicks, DateTimeKind.Utc);
            if (age.TotalMinutes < 1d) return "just now";
            if (age.TotalMinutes < 90d) return string.Format("{0} min ago", (int)age.TotalMinutes);
            if (age.TotalHours < 36d) return string.Format("{0} h ago", (int)age.TotalHours);
            return string.Format("{0} days ago", (int)age.TotalDays);
        }

        /// <summary>
        /// Refreshes the value labels for the four cabin sliders, then the response and day label
        /// groups.
        /// </summary>
        private void UpdateAfxValueLabels()
        {
            Dial.Show(AfxStrengthValue, AfxStrengthSlider);
            Dial.Show(AfxVibranceValue, AfxVibranceSlider);
            Dial.Show(AfxIdleBrightValue, AfxIdleBrightSlider);
            Dial.Show(AfxReactivityValue, AfxReactivitySlider);
            UpdateAfxRespValueLabels();
            UpdateAfxDayValueLabels();
        }

        private void AfxCabinToggle_Changed(object sender, RoutedEventArgs e)
        {
            // While _syncingAfx is set, changes are ignored and nothing is written to settings.
            if (_syncingAfx) return;
            ApplyAfxCabin();
        }

        private void AfxCabinSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingAfx) return;
            ApplyAfxCabin();
        }

        private void ApplyAfxCabin()
        {
            // The preset is marked as edited first, then the slider values are written into the
            // AutoFx parameters and applied.
            MarkPresetEdited();
            // If settings hold no AutoFx parameters, default ones are created and stored before
            // being written to.
            var p = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = AutoFxParams.CreateDefault());
            p.CabinHueEnabled = AfxCabinHueToggle.IsChecked == true;
            p.CabinHueStrength = Dial.Raw(AfxStrengthSlider);
            p.CabinVibrance = Dial.Raw(AfxVibranceSlider);
            // Only this slider is checked for null. When it is absent, the idle brightness keeps
            // its previous value.
            if (AfxIdleBrightSlider != null) p.IdleBrightness = Dial.Raw(AfxIdleBrightSlider);
            UpdateAfxValueLabels();
            _plugin.ApplyAutoFx();
        }

        private void OnPluginEnabledChanged(object sender, bool enabled)
        {
            // The UI update is queued on this control's dispatcher rather than run inline, so it
            // runs on the UI thread whichever thread raised the event.
            Dispatcher.BeginInvoke((Action)(() => SyncEnabledUi(enabled)));
        }

        // ---- Timer tick ------------------------------------------------------

        private void UpdateHeader()
        {
            // This call is outside the try block, so an exception from it reaches the caller
            // instead of the one-time log below.
            PulseWelcomeLedStrip();
            try
            {
                // Screen-order signature check (every 20 ticks): rebuild the cells
                // when the total or arrangement changes.
                if (--_headerRegionCountdown <= 0)
                {
                    // The countdown is reset before the regions are read, so the next re-check
                    // happens 20 ticks later even if this one throws.
                    _headerRegionCountdown = 20;
                    // LEFT→RIGHT by each region's horizontal centre, then top→bottom.
                    var raw = _plugin.SimuLight?.GetRegions();
                    // Sorted by horizontal centre, then vertical centre. For example, a region at
                    // RX 100, RW 40 (centre 120) comes before one at RX 110, RW 30 (centre 125). A
                    // missing light interface gives an empty list.
                    var ordered = raw == null ? new List<RegionInfo>()
                        : raw.OrderBy(r => r.RX + r.RW / 2.0).ThenBy(r => r.RY + r.RH / 2.0).ToList();
                    // The signature is the target ids joined in screen order, so it changes when
                    // regions are added, removed or rearranged.
                    var sig = string.Join("|", ordered.Select(r => r.TargetId));
                    // The region list is replaced on every check even without a rebuild, so
                    // UpdateLedStrip reads current region data by index.
                    _headerRegions = ordered;
                    if (sig != _ledOrderSignature)
                    {
                        _ledOrderSignature = sig;
                        RebuildLedStrip();
                    }
                }
                // These run on every tick, unlike the region check above.
                UpdateLedStrip();
                UpdateHeaderPills();
                UpdateLiveDiag();
                UpdateGlassEditor();
                // When the capture revision changes, sync the controls.
                if (_plugin.LightCastRevision != _lastLightCastRevision)
                {
                    // Controls are re-synced only when the plugin's revision counter has moved
                    // since the last tick.
                    _lastLightCastRevision = _plugin.LightCastRevision;
                    SyncLightCastControls();
                }
                // Same for the interior mode.
                if (_plugin.LightCast2Revision != _lastLightCast2Revision)
                {
                    _lastLightCast2Revision = _plugin.LightCast2Revision;
                    SyncLightCast2Controls();
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is logged. Once the flag is set, later failures are
                // swallowed silently.
                if (!_headerErrorLogged)
                {
                    _headerErrorLogged = true;
                    SimHub.Logging.Current.Warn(string.Format("[BrilaZo] Header LED strip update failed: {0}", ex));
                }
            }
        }

        private void RebuildLedStrip()
        {
            LedStrip.Children.Clear();
            _ledCells.Clear();
            // With no regions, the strip shows five static dots from Palette, and UpdateLedStrip
            // skips painting.
            _ledFallback = _headerRegions.Count == 0;
            if (_ledFallback)
            {
                foreach (var c in Palette.Take(5))
                    LedStrip.Children.Add(new Ellipse
                    {
                        Width = 7, Height = 7, Margin = new Thickness(2, 3.5, 2, 3.5),
                        Fill = new SolidColorBrush(c)
                    });
                return;
            }
            // Cells are added in _headerRegions order, so cell i belongs to region i when
            // painting.
            foreach (var r in _headerRegions)
            {
                // A rounded rod with a tight soft glow.
                var cell = new Rectangle
                {
                    Width = 9, Height = 14, RadiusX = 2.5, RadiusY = 2.5,
                    Margin = new Thickness(1.5, 0, 1.5, 0),
                    Fill = new SolidColorBrush(Colors.Black),
                    Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 7, ShadowDepth = 0, Opacity = 0.85 },
                    ToolTip = $"B{r.BarIndex}·{r.SegIndex}"
                };
                _ledCells.Add(cell);
                LedStrip.Children.Add(cell);
            }
            SimHub.Logging.Current.Info($"[BrilaZo] Header LED strip rebuilt: {_headerRegions.Count} cells, screen order " +
                string.Join(",", _headerRegions.Select(r => $"B{r.BarIndex}·{r.SegIndex}")));
        }

        private void UpdateLedStrip()
        {
            if (_ledFallback || _ledCells.Count == 0) return;
            // Paint each rod and its glow from its region's live effect colour.
            for (int i = 0; i < _ledCells.Count && i < _headerRegions.Count; i++)
            {
                // The effect's colour string is parsed, then lifted for visibility, and the result
                // is used for both the fill and the glow. The casts rely on the brush and effect
                // types created in RebuildLedStrip.
                var glowColour = BoostForDisplay(ParseEffectColor(
                    _plugin.SimuLight.GetEffectColor(_headerRegions[i].EffectIndex)));
                var cell = _ledCells[i];
                ((SolidColorBrush)cell.Fill).Color = glowColour;
                ((DropShadowEffect)cell.Effect).Color = glowColour;
            }
            // Mirrors are painted from the cells just updated, so they always show this tick's
            // colours.
            MirrorTourLedStrip();
        }

        /// <summary>Keep every mirrored LED surface identical to the header strip (called
        /// after each header repaint while any mirror is visible): the welcome tour's
        /// sketch and the Bars-section LED mesh.</summary>
        private void MirrorTourLedStrip()
        {
            // The tour sketch is painted only when the overlay, the tour panel and step 1 are all
            // visible.
            if (WelcomeOverlay != null && WelcomeOverlay.Visibility == Visibility.Visible &&
                TourPanel != null && TourPanel.Visibility == Visibility.Visible &&
                TourStep1 != null && TourStep1.Visibility == Visibility.Visible)
                PaintLedMirror(TourLedStrip);
            if (AdvancedSurface != null && AdvancedSurface.Visibility == Visibility.Visible &&
                SecBars != null && SecBars.Visibility == Visibility.Visible)
                PaintLedMirror(BarsLedStrip);
        }

        /// <summary>Paint a mirror LED rod from its header twin: the same colour fill inside
        /// a tight halo whose opacity follows the brightest channel.</summary>
        private void PaintLedMirror(StackPanel target)
        {
            if (target == null) return;
            // Mirror rods are recreated only when their count differs from the header cells, and
            // then they are recoloured in place.
            if (target.Children.Count != _ledCells.Count)
            {
                target.Children.Clear();
                for (int i = 0; i < _ledCells.Count; i++)
                    target.Children.Add(new Rectangle
                    {
                        Width = 15, Height = 26, RadiusX = 5, RadiusY = 5,
                        Margin = new Thickness(2.5, 0, 2.5, 0),
                        Fill = new SolidColorBrush(Colors.Black),
                        Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 18, ShadowDepth = 0, Opacity = 0.95 }
                    });
            }
            for (int i = 0; i < target.Children.Count && i < _ledCells.Count; i++)
            {
                var c = ((SolidColorBrush)_ledCells[i].Fill).Color;          // the real twin fill
                var rect = (Rectangle)target.Children[i];
                ((SolidColorBrush)rect.Fill).Color = c;
                if (rect.Effect is DropShadowEffect glow)
                {
                    glow.Color = c;
                    // Halo opacity ranges from 0.25 to 1.0 with the brightest channel. For
                    // example, a peak of 0 gives 0.25, 128 gives about 0.63, and 255 gives 1.0.
                    glow.Opacity = 0.25 + 0.75 * (Math.Max(c.R, Math.Max(c.G, c.B)) / 255.0);
                }
            }
        }

        private static Color ParseEffectColor(string hex)
        {
            // Only "#" followed by 6 or 8 characters gets to the converter. Anything else,
            // including null, becomes black.
            if (string.IsNullOrEmpty(hex) || hex[0] != '#' || (hex.Length != 7 && hex.Length != 9))
                return Colors.Black;
            try
            {
                var c = (Color)WPFColorConverter.ConvertFromString(hex);
                // For the 8-digit form, the parsed alpha is discarded.
                c.A = 255;   // cells are opaque
                return c;
            }
            catch { return Colors.Black; }
        }

        // Lifts dim colours for display (gamma 0.42 on the brightest channel) while
        // keeping the channel ratios, so hue survives.
        private static Color BoostForDisplay(Color c)
        {
            byte peak = Math.Max(c.R, Math.Max(c.G, c.B));
            // Black stays black, which also avoids dividing by a zero peak.
            if (peak == 0) return c;
            // k scales every channel by the same factor. For example, with (40, 20, 0) and peak
            // 40, 40/255 raised to 0.42 is about 0.459, times 255 is about 117, so k is about
            // 2.93, giving (117, 58, 0).
            double k = Math.Pow(peak / 255.0, 0.42) * 255.0 / peak;
            return Color.FromRgb(
                (byte)Math.Min(255d, c.R * k),
                (byte)Math.Min(255d, c.G * k),
                (byte)Math.Min(255d, c.B * k));
        }

        // ---- Surface 1: pill indicators -------------------------------------

        private void UpdateHeaderPills()
        {
            string driverState;
            Color dot;
            // Priority order is disabled, then test pattern, then live, otherwise idle.
            if (!_plugin.Settings.Enabled) { driverState = "OFF"; dot = WPFColor.FromRgb(0x5C, 0x66, 0x75); }
            else if (_plugin.TestPatternActive) { driverState = "TEST"; dot = WPFColor.FromRgb(0xF2, 0xE9, 0xDC); }
            else if (_plugin.LiveActive) { driverState = "LIVE"; dot = WPFColor.FromRgb(0xE9, 0xA2, 0x4A); }
            else { driverState = "IDLE"; dot = WPFColor.FromRgb(0x87, 0x90, 0xA0); }

            // Driver status pill: word and dot change only when the state changes.
            if (LivePillText.Text != driverState)
            {
                LivePillText.Text = driverState;
                LivePillDot.Fill = new SolidColorBrush(dot);
            }

            // A null mode counts as AutoFX. Any mode not matched below is shown as CLASSIC.
            string m = _plugin.Settings.OutputMode ?? "AutoFX";
            bool afx = string.Equals(m, "AutoFX", StringComparison.OrdinalIgnoreCase);
            bool imm = string.Equals(m, "Immersion", StringComparison.OrdinalIgnoreCase);
            bool lc = string.Equals(m, "LightCast", StringComparison.OrdinalIgnoreCase);
            bool lc2 = string.Equals(m, "LightCast2", StringComparison.OrdinalIgnoreCase);
            ModePillText.Text = afx ? "AUTO FX"
                : imm ? "IMMERSION"
                : lc ? "LIGHT CAST · GLASS"
                : lc2 ? "LIGHT CAST · INTERIOR"
                : "CLASSIC";

            // Night pill lights when the night response is set and it's dark (night level > 0.5).
            double nresp = lc ? _plugin.Settings.LightCast?.NightResponse ?? 0
                : lc2 ? _plugin.Settings.LightCast2?.NightResponse ?? 0
                : _plugin.Settings.Immersion?.NightBoost ?? 0;
            // Light Cast and its interior mode read their own NightResponse, while every other
            // mode, AutoFX included, reads the Immersion NightBoost. Missing settings count as 0,
            // so the pill stays hidden.
            bool nightOn = _plugin.Settings.Enabled && nresp > 0.01
                           && _plugin.SimuLight.NightLevel > 0.5;
            NightPill.Visibility = nightOn ? Visibility.Visible : Visibility.Collapsed;

            // With no regions the pill reads NO DEVICES. This check comes after the mode and night
            // pills, so those still update.
            if (_headerRegions.Count == 0)
            {
                DevicesPillText.Text = "NO DEVICES";
                return;
            }
            // Counts distinct bars. For example, regions on bars 0, 0 and 1 give "2 BARS · 3
            // LEDS".
            int bars = _headerRegions.Select(r => r.BarIndex).Distinct().Count();
            DevicesPillText.Text = $"{bars} BAR{(bars == 1 ? "" : "S")} · {_headerRegions.Count} LEDS";
        }
    }
}
