/*
 * Builds and drives part of the plugin's settings screen. It makes one card per car with learned
 * cockpit data, toggle chips for interior lamp segments, handlers for the cabin colour sliders,
 * and a header strip that previews each light region's live effect colour. Library cards are
 * registered in _libRows so that selection can recolour their borders. View, Copy and Reset act
 * through _plugin and then clear _libFingerprint before asking the library to rebuild.
 * UpdateHeader is the repeating entry point: it re-reads the region list every 20 calls, rebuilds
 * the strip only when the region order changes, then repaints the cells and mirrors them into the
 * welcome and bars strips.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using RendaTro.Interop;
using SimHub.Plugins.Styles;

namespace RendaTro.UI {
    public partial class SettingsControl : UserControl {
        /// <summary>
        /// Builds one library card as a three-column grid: thumbnail, title with metadata, and
        /// action buttons. The card is registered in _libRows under this exact profile instance
        /// before it is returned, so SelectLibraryRow can find it later.
        /// </summary>
        private Border BuildLibraryRow(VehicleProfile p) {
            // The "driving now" marker only counts if the current car is known — two empty
            // strings would otherwise light up every car.
            bool isCurrent = !string.IsNullOrEmpty(_plugin.CurrentCar)
                && string.Equals(p.Game, _plugin.CurrentGame, StringComparison.OrdinalIgnoreCase)
                && string.Equals(p.Car, _plugin.CurrentCar, StringComparison.OrdinalIgnoreCase);

            // Thumbnail: the learned full-colour shot when there is one, otherwise a black card.
            FrameworkElement thumbEl;
            // The JPEG bytes are decoded from memory. OnLoad caching makes the bitmap read the
            // whole stream during EndInit, which is needed because the MemoryStream is disposed
            // when the using block ends.
            if (p.AfxShotJpeg != null) {
                try {
                    using (var ms = new MemoryStream(p.AfxShotJpeg)) {
                        var img = new BitmapImage();
                        img.BeginInit();
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        // Decodes at 172 pixels, twice the 86-pixel display width, so the
                        // thumbnail keeps detail when scaled to fit. Freezing the bitmap
                        // afterwards makes it immutable.
                        img.DecodePixelWidth = 172;
                        img.StreamSource = ms;
                        img.EndInit();
                        img.Freeze();
                        thumbEl = new Image { Source = img, Width = 86, Height = 38, Stretch = Stretch.Uniform };
                    }
                } catch {
                    // Any decode failure falls back to the same black card used when there is no
                    // shot, so a corrupt image never breaks the row.
                    thumbEl = new Border { Width = 86, Height = 38, Background = Brushes.Black };
                }
            } else {
                thumbEl = new Border { Width = 86, Height = 38, Background = Brushes.Black };
            }
            thumbEl.VerticalAlignment = VerticalAlignment.Center;

            var title = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 12.5 };
            title.Inlines.Add(p.Car);
            if (isCurrent) {
                title.Inlines.Add(new Run("   ● DRIVING NOW") {
                    Foreground = new SolidColorBrush(Color.FromRgb(0xE9, 0xA2, 0x4A)), FontSize = 10.5
                });
            }

            // Mask size + learned-colour swatch + age + frames taught.
            var meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            // A count of zero or less shows a dash instead of a number; non-zero counts are shown
            // with thousands separators.
            int maskCount = _plugin.CockpitMaskBlockCount(p.Game, p.Car);
            meta.Children.Add(new TextBlock { Text = maskCount > 0 ? string.Format("Mask {0:N0} blocks", maskCount) : "Mask —", Opacity = 0.62, FontSize = 11.5 });
            // Only a source of "Custom" (any letter case) shows the pinned colour. Every other
            // source, including null, shows the learned colour.
            string col = string.Equals(p.InteriorSource, "Custom", StringComparison.OrdinalIgnoreCase) ? p.InteriorPin : p.InteriorLearned;
            if (!string.IsNullOrEmpty(col)) {
                meta.Children.Add(new TextBlock { Text = "  ·  Colour ", Opacity = 0.62, FontSize = 11.5 });
                Brush sw = Brushes.Black;
                // A colour string that ColorConverter cannot parse leaves the swatch black instead
                // of throwing.
                try { sw = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(col)); } catch { }
                meta.Children.Add(new Border { Width = 10, Height = 10, Background = sw, BorderBrush = new SolidColorBrush(Color.FromArgb(0x88, 0xFF, 0xFF, 0xFF)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0) });
                // A null source is labelled "learned", to match the learned colour chosen above.
                meta.Children.Add(new TextBlock { Text = (p.InteriorSource ?? "Learned").ToLowerInvariant(), Opacity = 0.62, FontSize = 11.5 });
            }
            // Uses the newer of the two timestamps. If both are zero, AgeText returns a dash.
            meta.Children.Add(new TextBlock { Text = "  ·  refreshed " + AgeText(Math.Max(p.CockpitLearnedTicks, p.AfxShotTicks)), Opacity = 0.62, FontSize = 11.5 });
            if (p.InteriorLearnedN > 0) {
                meta.Children.Add(new TextBlock { Text = string.Format("  ·  {0:N0} frames taught", p.InteriorLearnedN), Opacity = 0.62, FontSize = 11.5 });
            }

            var center = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
            center.Children.Add(title);
            center.Children.Add(meta);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var view = new Button { Content = "View", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(3, 0, 0, 0) };
            view.Click += (s, e) => { e.Handled = true; LibraryView(p); };
            // Copy is disabled on the current car's own row and when no car is being driven. The
            // tooltip gives the reason for whichever case applies.
            var copy = new Button {
                Content = "Copy to current car", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(3, 0, 0, 0),
                IsEnabled = !isCurrent && !string.IsNullOrEmpty(_plugin.CurrentCar),
                ToolTip = isCurrent ? "This is the car you're driving." : string.IsNullOrEmpty(_plugin.CurrentCar) ? "Get in a car first — there's nothing to copy onto." : "Use this car's learned mask + colour for " + _plugin.CurrentCar + "."
            };
            ToolTipService.SetShowOnDisabled(copy, true);
            copy.Click += (s, e) => { e.Handled = true; LibraryCopy(p); };
            var reset = new Button { Content = "Reset", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(3, 0, 0, 0), ToolTip = "Delete this car's learned mask, colour and saved view. It re-learns next drive." };
            reset.Click += (s, e) => { e.Handled = true; LibraryReset(p); };
            actions.Children.Add(view);
            actions.Children.Add(copy);
            actions.Children.Add(reset);

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(thumbEl, 0);
            Grid.SetColumn(center, 1);
            Grid.SetColumn(actions, 2);
            row.Children.Add(thumbEl);
            row.Children.Add(center);
            row.Children.Add(actions);

            var card = new Border {
                Background = (Brush)FindResource("RafRaise"),
                BorderBrush = (Brush)FindResource("RafBorder"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = row
            };
            // Whole card opens the view. The inner buttons mark the event handled, so
            // here it is always a row click and never doubles with a button's action.
            card.MouseLeftButtonUp += (s, e) => LibraryView(p);
            // A second build for the same profile instance replaces the earlier entry, so _libRows
            // keeps only the latest card per profile.
            _libRows[p] = card;
            return card;
        }

        /// <summary>
        /// Records which profile is on view, highlights its card, shows its saved shot without
        /// restoring the controls, then switches the advanced surface to the Learning section.
        /// </summary>
        private void LibraryView(VehicleProfile p) {
            _libViewProfile = p;
            SelectLibraryRow(p);
            ShowSavedShot(p, fromLastSession: false);
            GoToAdvanced("Learning");
        }

        private void LibraryCopy(VehicleProfile p) {
            // The current car name is read once, before the dialog opens, so the name shown in the
            // prompt is the same one passed to CopyLearningToCar.
            string cur = _plugin.CurrentCar;
            if (string.IsNullOrEmpty(cur)) return;
            if (MessageBox.Show("Use the learning from '" + p.Car + "' (" + p.Game + ") for '" + cur + "'?\n\nIts learned mask and interior colour replace what this car has now (learning continues to refine from there).",
                    "BrilaZo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _plugin.CopyLearningToCar(p.Game, p.Car, _plugin.CurrentGame, cur);
            // Nulling the fingerprint means the rebuild call cannot match the previous value, so
            // the library is redrawn with the copied data.
            _libFingerprint = null;
            RebuildLearningLibraryIfChanged();
            // The current car's mask and colour have just changed, so its overlays, learn status,
            // source rows and learned swatch are all refreshed.
            RedrawAfxOverlays();
            UpdateAfxLearnStatus();
            SyncAfxSourceRows();
            UpdateAfxLearnedSwatch();
        }

        private void LibraryReset(VehicleProfile p) {
            if (MessageBox.Show("Delete everything learned for '" + p.Car + "' (" + p.Game + ")?\n\nMask, interior colour and the saved view are wiped; it re-learns on the next drive.",
                    "BrilaZo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // If the reset car is the one on view, the view is dropped first. The last-seen shot
            // sequence goes back to 0 and the image is cleared before PollAutoFxShot runs again.
            if (ReferenceEquals(_libViewProfile, p)) { _libViewProfile = null; _afxShotLastSeq = 0; AfxShotImage.Source = null; PollAutoFxShot(); }
            // The plugin wipes the learned data only after the view state has been cleared.
            _plugin.ResetCockpitLearning(p.Game, p.Car);
            _libFingerprint = null;
            RebuildLearningLibraryIfChanged();
            RedrawAfxOverlays();
            UpdateAfxLearnStatus();
        }

        /// <summary>
        /// Walks every registered card and gives only the card for this exact profile instance the
        /// highlight border. All other cards get the normal border, so at most one card is
        /// highlighted.
        /// </summary>
        private void SelectLibraryRow(VehicleProfile p) {
            foreach (var kv in _libRows) {
                kv.Value.BorderBrush = ReferenceEquals(kv.Key, p)
                    ? (Brush)new SolidColorBrush(Color.FromRgb(0xE9, 0xA2, 0x4A))
                    : (Brush)new SolidColorBrush(Color.FromRgb(0x2A, 0x2E, 0x33));
            }
        }

        private void RebuildInteriorLampChips() {
            // Does nothing while the panel does not exist yet or the plugin has no SimuLight.
            if (InteriorLampPanel == null || _plugin.SimuLight == null) return;
            var regions = _plugin.SimuLight.GetRegions();
            if (regions.Count == _lampChipCount) return; // only re-layout when the segment count changes
            _lampChipCount = regions.Count;
            InteriorLampPanel.Children.Clear();
            if (regions.Count == 0) {
                InteriorLampPanel.Children.Add(new TextBlock { Text = "Segments appear here once the plugin is enabled and your lights are mapped.", Opacity = 0.55, FontSize = 11.5 });
                return;
            }
            // Creates the target list if it is missing and stores it back in settings, so the
            // chips and the click handler share one list.
            var targets = _plugin.Settings.InteriorLampTargets ?? (_plugin.Settings.InteriorLampTargets = new List<string>());
            // Chips are ordered by bar, then by segment within a bar.
            foreach (var r in regions.OrderBy(r => r.BarIndex).ThenBy(r => r.SegIndex)) {
                string id = r.TargetId;
                // Membership is checked without regard to letter case, matching the click handler.
                bool on = targets.Contains(id, StringComparer.OrdinalIgnoreCase);
                var chip = new Border {
                    Background = (Brush)FindResource("RafRaise"),
                    BorderBrush = on ? (Brush)FindResource("RafAccent") : (Brush)FindResource("RafBorder"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 0, 6, 6),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = id,
                    ToolTip = "Click to toggle — this segment's real light flashes so you can find it.",
                    Child = new TextBlock {
                        Text = string.Format("B{0}·{1}", r.BarIndex, r.SegIndex),
                        FontSize = 11.5, FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = new SolidColorBrush(on ? Color.FromRgb(0xE9, 0xA2, 0x4A) : Color.FromRgb(0xE6, 0xE8, 0xEA))
                    }
                };
                // The chip's Tag carries the target id, so one shared handler serves every chip.
                chip.MouseLeftButtonUp += InteriorLampChip_Click;
                InteriorLampPanel.Children.Add(chip);
            }
        }

        /// <summary>
        /// Toggles one segment in the saved target list, persists and applies the change, flashes
        /// the real light, then restyles the chip in place without rebuilding the panel.
        /// </summary>
        private void InteriorLampChip_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            var chip = sender as Border;
            if (chip == null || !(chip.Tag is string id)) return;
            var targets = _plugin.Settings.InteriorLampTargets ?? (_plugin.Settings.InteriorLampTargets = new List<string>());
            // The match ignores letter case, and the stored spelling is what gets removed. For
            // example, a stored "b1" is removed when the chip id is "B1".
            var existing = targets.FirstOrDefault(t => string.Equals(t, id, StringComparison.OrdinalIgnoreCase));
            bool on = existing == null;
            if (on) targets.Add(id); else targets.Remove(existing);
            _plugin.SaveSettings();
            _plugin.ApplyInteriorLamps();
            // Only the clicked segment is flashed, in both directions of the toggle.
            _plugin.SimuLight?.IdentifySegments(new[] { id });
            chip.BorderBrush = (Brush)new SolidColorBrush(on ? Color.FromRgb(0xE9, 0xA2, 0x4A) : Color.FromRgb(0x33, 0x37, 0x3D));
            if (chip.Child is TextBlock tb) {
                tb.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
                tb.Foreground = new SolidColorBrush(on ? Color.FromRgb(0xE9, 0xA2, 0x4A) : Color.FromRgb(0xE6, 0xE8, 0xEA));
            }
        }

        /// <summary>
        /// Formats a UTC tick count as a rough age. Worked values: 45 minutes gives "45 min ago".
        /// 90 minutes fails the under-90 test and gives "1 h ago". 36 hours gives "1 days ago".
        /// </summary>
        private static string AgeText(long utcTicks) {
            // Zero or negative ticks mean "never" and show a dash. A timestamp in the future gives
            // a negative age, which shows "just now".
            if (utcTicks <= 0) return "—";
            TimeSpan age = DateTime.UtcNow - new DateTime(utcTicks, DateTimeKind.Utc);
            if (age.TotalMinutes < 1) return "just now";
            if (age.TotalMinutes < 90) return string.Format("{0} min ago", (int)age.TotalMinutes);
            if (age.TotalHours < 36) return string.Format("{0} h ago", (int)age.TotalHours);
            return string.Format("{0} days ago", (int)age.TotalDays);
        }

        /// <summary>
        /// Refreshes the four cabin labels from their sliders, then the response and day label
        /// groups.
        /// </summary>
        private void UpdateAfxValueLabels() {
            Dial.Show(AfxStrengthValue, AfxStrengthSlider);
            Dial.Show(AfxVibranceValue, AfxVibranceSlider);
            Dial.Show(AfxIdleBrightValue, AfxIdleBrightSlider);
            Dial.Show(AfxReactivityValue, AfxReactivitySlider);
            UpdateAfxRespValueLabels();
            UpdateAfxDayValueLabels();
        }

        private void AfxCabinToggle_Changed(object sender, RoutedEventArgs e) {
            // While _syncingAfx is set, the controls are being filled from settings, so nothing is
            // written back.
            if (_syncingAfx) return;
            ApplyAfxCabin();
        }

        private void AfxCabinSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (_syncingAfx) return;
            ApplyAfxCabin();
        }

        private void ApplyAfxCabin() {
            MarkPresetEdited();
            // Creates default AutoFx parameters if none exist yet, and stores them so later edits
            // reuse the same object.
            var p = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = AutoFxParams.CreateDefault());
            // An indeterminate (null) toggle state counts as off.
            p.CabinHueEnabled = AfxCabinHueToggle.IsChecked == true;
            p.CabinHueStrength = Dial.Raw(AfxStrengthSlider);
            p.CabinVibrance = Dial.Raw(AfxVibranceSlider);
            // The idle-brightness slider is null-checked because it may not exist yet when this
            // runs.
            if (AfxIdleBrightSlider != null) p.IdleBrightness = Dial.Raw(AfxIdleBrightSlider);
            UpdateAfxValueLabels();
            _plugin.ApplyAutoFx(false);
            SaveSoon(); // persistent, but no restart — these are live patcher params
        }

        /// <summary>
        /// Restarting the timer debounces saving: a run of slider moves produces one save, one
        /// timer interval after the last move.
        /// </summary>
        private void SaveSoon() { _colorPersistTimer.Stop(); _colorPersistTimer.Start(); }

        private void OnPluginEnabledChanged(object sender, bool enabled) {
            // Queued on the Dispatcher, so SyncEnabledUi runs on the UI thread whichever thread
            // raises the event.
            Dispatcher.BeginInvoke(new Action(() => SyncEnabledUi(enabled)));
        }

        // ----- Live header diagnostic -----

        private void UpdateHeader() {
            // Runs once per tick. Cell colours are repainted on every call, while the region list
            // is re-read only when the countdown runs out.
            PulseWelcomeLedStrip();
            // Re-check the region order and count every 20 ticks (layout rebuilds only on change).
            try {
                // The pre-decrement fires whenever the counter reaches zero or less. If the
                // counter starts at zero, the very first call reads the regions.
                if (--_headerRegionCountdown <= 0) {
                    _headerRegionCountdown = 20;
                    // A null region list becomes empty, which makes RebuildLedStrip use its
                    // fallback palette.
                    var regions = _plugin.SimuLight?.GetRegions()
                        ?? new List<RendaTro.Interop.RegionInfo>();
                    var ordered = regions     // sorted by region centre:
                        .OrderBy(r => r.RX + r.RW / 2.0)   // left to right,
                        .ThenBy(r => r.RY + r.RH / 2.0)    // then top to bottom.
                        .ToList();
                    // The signature is the target ids in screen order. Any change in membership or
                    // order changes it and forces a rebuild.
                    string sig = string.Join("|", ordered.Select(r => r.TargetId));
                    // The ordered list is replaced on every check, even when the signature is
                    // unchanged, so each cell reads its effect colour from the newest region data.
                    _headerRegions = ordered;
                    if (sig != _ledOrderSignature) {
                        _ledOrderSignature = sig;
                        RebuildLedStrip();
                    }
                }
                UpdateLedStrip();
                UpdateHeaderPills();
                UpdateLiveDiag();
                UpdateGlassEditor();
                // The LightCast controls are re-synced only when the plugin's revision counter has
                // moved since the last sync. The same check is made for LightCast2 below.
                if (_plugin.LightCastRevision != _lastLightCastRevision) {
                    _lastLightCastRevision = _plugin.LightCastRevision;
                    SyncLightCastControls();
                }
                if (_plugin.LightCast2Revision != _lastLightCast2Revision) {
                    _lastLightCast2Revision = _plugin.LightCast2Revision;
                    SyncLightCast2Controls();
                }
            } catch (Exception ex) {
                // Only the first failure is logged. Later failures on every following tick are
                // caught silently, so the log is not flooded.
                if (!_headerErrorLogged) {
                    _headerErrorLogged = true;
                    SimHub.Logging.Current.Warn(
                        "[BrilaZo] Header LED strip update failed: " + ex);
                }
            }
        }

        // One cell per screenshot region, in screen order, painted with the live effect
        // colour after a display pre-boost. Every bar strip on this screen mirrors this
        // one. No regions in the feed → a small static palette instead.
        private void RebuildLedStrip() {
            LedStrip.Children.Clear();
            _ledCells.Clear();
            // Fallback mode is chosen only when there are no regions at all.
            _ledFallback = _headerRegions.Count == 0;
            if (_ledFallback) {
                foreach (var c in Palette.Take(5)) {
                    LedStrip.Children.Add(new Ellipse {
                        Width = 7, Height = 7, Margin = new Thickness(2, 3.5, 2, 3.5),
                        Fill = new SolidColorBrush(c)
                    });
                }
                return;
            }
            foreach (var r in _headerRegions) {
                var cell = new Rectangle {
                    Width = 9, Height = 14, RadiusX = 2.5, RadiusY = 2.5,
                    Margin = new Thickness(1.5, 0, 1.5, 0),
                    Fill = new SolidColorBrush(Colors.Black),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect {
                        Color = Colors.Black, BlurRadius = 7, ShadowDepth = 0, Opacity = 0.85 },
                    ToolTip = string.Format("B{0}·{1}", r.BarIndex, r.SegIndex)
                };
                // _ledCells is filled in the same order as _headerRegions, so cell i always shows
                // region i in UpdateLedStrip.
                _ledCells.Add(cell);
                LedStrip.Children.Add(cell);
            }
            SimHub.Logging.Current.Info(
                string.Format(
                    "[BrilaZo] Header LED strip rebuilt: {0} cells, screen order ", _headerRegions.Count)
                + string.Join(",", _headerRegions.Select(
                    r => string.Format("B{0}·{1}", r.BarIndex, r.SegIndex))));
        }

        private void UpdateLedStrip() {
            // In fallback, the palette is painted once in RebuildLedStrip.
            if (_ledFallback || _ledCells.Count == 0) return;
            // The loop is bounded by both lists, so a region list that changed length since the
            // last rebuild cannot overrun either one.
            for (int i = 0; i < _ledCells.Count && i < _headerRegions.Count; i++) {
                // The fill brush and shadow colour are changed in place. This works because
                // RebuildLedStrip created them as new, unfrozen objects.
                Color c = BoostForDisplay(ParseEffectColor(
                    _plugin.SimuLight?.GetEffectColor(_headerRegions[i].EffectIndex)));
                var cell = _ledCells[i];
                ((SolidColorBrush)cell.Fill).Color = c;
                ((System.Windows.Media.Effects.DropShadowEffect)cell.Effect).Color = c;
            }
            // On the welcome dialog the banner strip shows the identical LEDs.
            MirrorTourLedStrip();
        }

        // On the welcome dialog (tour step 1) the banner strip mirrors the very same
        // LedStrip cell colours and glow.
        private void MirrorTourLedStrip() {
            // The welcome strip is painted only while the overlay, tour panel and step 1 are all
            // visible. Each element is null-checked first.
            bool onWelcome = WelcomeOverlay != null && WelcomeOverlay.Visibility == Visibility.Visible
                && TourPanel != null && TourPanel.Visibility == Visibility.Visible
                && TourStep1 != null && TourStep1.Visibility == Visibility.Visible;
            if (onWelcome) PaintLedMirror(TourLedStrip);
            // Advanced surface, bars section: its strip mirrors the same cells.
            if (AdvancedSurface != null && AdvancedSurface.Visibility == Visibility.Visible
                && SecBars != null && SecBars.Visibility == Visibility.Visible)
                PaintLedMirror(BarsLedStrip);
        }

        private void PaintLedMirror(StackPanel target) {
            if (target == null) return;
            // The mirror's children are rebuilt only when their count differs from _ledCells;
            // otherwise the existing rectangles are recoloured.
            if (target.Children.Count != _ledCells.Count) {
                target.Children.Clear();
                for (int i = 0; i < _ledCells.Count; i++) {
                    // Big live LEDs, no effect colour of their own — never a yellow glow.
                    target.Children.Add(new Rectangle {
                        Width = 15, Height = 26, RadiusX = 5, RadiusY = 5,
                        Margin = new Thickness(2.5, 0, 2.5, 0),
                        Fill = new SolidColorBrush(Colors.Black),
                        Effect = new System.Windows.Media.Effects.DropShadowEffect {
                            Color = Colors.Black, BlurRadius = 18, ShadowDepth = 0, Opacity = 0.95 }
                    });
                }
            }
            for (int i = 0; i < target.Children.Count && i < _ledCells.Count; i++) {
                // Reads the colour already boosted for the header cell, so every mirror shows
                // exactly what the header strip shows.
                Color c = ((SolidColorBrush)_ledCells[i].Fill).Color; // the LED's own live color
                var cell = (Rectangle)target.Children[i];
                ((SolidColorBrush)cell.Fill).Color = c;
                var fx = cell.Effect as System.Windows.Media.Effects.DropShadowEffect;
                if (fx != null) {
                    fx.Color = c;
                    // The glow strength follows the brightest channel. Black gives 0.25, a channel
                    // at 255 gives 1.0, and a channel at 128 gives 0.25 + 0.75 × 0.502 ≈ 0.63.
                    fx.Opacity = 0.25 + 0.75 * (Math.Max(c.R, Math.Max(c.G, c.B)) / 255.0);
                }
            }
        }

        private static Color ParseEffectColor(string hex) {
            // Only strings that start with '#' and are 7 or 9 characters long are parsed. Any
            // other input, including null or empty, shows as black.
            if (string.IsNullOrEmpty(hex) || hex[0] != '#' || (hex.Length != 7 && hex.Length != 9))
                return Colors.Black;
            try {
                var c = (Color)ColorConverter.ConvertFromString(hex);
                // Alpha is forced to 255, so a 9-character value with low alpha still paints an
                // opaque cell.
                c.A = 255;
                return c;
            } catch { return Colors.Black; }
        }

        // Pre-boost each strip sample for display: scale all channels by a power law
        // (exponent 0.42) on the brightest channel, so dim hues stay visible while
        // black stays black and full-brightness colours are unchanged.
        private static Color BoostForDisplay(Color c) {
            // Works on the brightest channel, so every channel gets the same scale and the hue
            // ratio is kept.
            byte m = Math.Max(c.R, Math.Max(c.G, c.B));
            if (m == 0) return c;
            // Worked example for (64, 32, 0): m = 64, and (64/255)^0.42 × 255 ≈ 142.7, so scale ≈
            // 2.23. The result is (142, 71, 0), because the byte casts truncate.
            double scale = Math.Pow(m / 255.0, 0.42) * 255.0 / m;
            // Math.Min caps each channel at 255 in case floating-point rounding pushes it just
            // past 255 when m is 255 and scale is 1.
            return Color.FromRgb(
                (byte)Math.Min(255, c.R * scale),
                (byte)Math.Min(255, c.G * scale),
                (byte)Math.Min(255, c.B * scale));
        }
    }
}
