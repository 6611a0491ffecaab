using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RendaTro.Interop;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        /// <summary>Resets the four essentials sliders to their midpoint.</summary>
        private void EssReset_Click(object sender, RoutedEventArgs e)
        {
            if (EssBrightnessSlider != null) EssBrightnessSlider.Value = 0.5;
            if (EssRichnessSlider != null) EssRichnessSlider.Value = 0.5;
            if (EssSensitivitySlider != null) EssSensitivitySlider.Value = 0.5;
            if (EssSmoothingSlider != null) EssSmoothingSlider.Value = 0.5;
        }

        /// <summary>Refreshes the value read-outs beside the essentials sliders.</summary>
        private void UpdateEssValueLabels()
        {
            Dial.Show(EssBrightnessValue, EssBrightnessSlider);
            Dial.Show(EssRichnessValue, EssRichnessSlider);
            Dial.Show(EssSensitivityValue, EssSensitivitySlider);
            Dial.Show(EssSmoothingValue, EssSmoothingSlider);
        }

        /// <summary>
        /// Theme switch: writes the <c>RafBg / RafCardBg / …</c> brushes into the Settings
        /// resources so every <c>{DynamicResource …}</c> token re-resolves to the Light or Dark
        /// value live, then restyles the theme segments and re-applies the UI mode.
        /// </summary>
        private void ApplyVisualLanguage()
        {
            bool day = string.Equals(_plugin.Settings.Theme, "Light", StringComparison.OrdinalIgnoreCase);
            try
            {
                if (day)
                {
                    SetTokenBrush("RafBg",        "#EDE7DC");  // day = warm parchment
                    SetTokenBrush("RafStrip",     "#F4EFE6");
                    SetTokenBrush("RafCardBg",    "#F4EFE6");
                    SetTokenBrush("RafRaise",     "#E2DACD");
                    SetTokenBrush("RafVoid",      "#DBD1C1");
                    SetTokenBrush("RafBorder",    "#AB9C82");  // clear divider over parchment cards
                    SetTokenBrush("RafText",      "#14171F");
                    SetTokenBrush("RafTextDim",   "#4B5361");
                    SetTokenBrush("RafLabel",     "#565D6B");
                    SetTokenBrush("RafAccent",    "#8A560C");
                    SetTokenBrush("RafDay",       "#191D26");  // inverse ink for light CTA
                    SetTokenBrush("RafOnLight",   "#F4EFE6");
                    SetTokenBrush("RafCobalt",    "#2B4C9B");
                    SetTokenBrush("RafRose",      "#A83E55");
                    SetTokenBrush("RafAlert",     "#B8342A");
                    SetTokenBrush("RafTabActiveBg",   "#00000000");  // 'borderless-active' over the parchment workspace
                    SetTokenBrush("RafTabActiveLine", "#8A560C");
                    SetTokenBrush("RafTabActiveText", "#14171F");
                }
                else
                {
                    SetTokenBrush("RafBg",        "#07080B");  // dark = #07080B (almost black)
                    SetTokenBrush("RafStrip",     "#0B0D12");
                    SetTokenBrush("RafCardBg",    "#0B0D12");
                    SetTokenBrush("RafRaise",     "#12151C");
                    SetTokenBrush("RafVoid",      "#05060A");
                    SetTokenBrush("RafBorder",    "#242A36");  // cool graphite edge
                    SetTokenBrush("RafText",      "#E9EBF0");
                    SetTokenBrush("RafTextDim",   "#AEB6C4");
                    SetTokenBrush("RafLabel",     "#8790A0");
                    SetTokenBrush("RafAccent",    "#E9A24A");
                    SetTokenBrush("RafDay",       "#F2E9DC");  // inverse ink for dark CTA
                    SetTokenBrush("RafOnLight",   "#0A0B0E");
                    SetTokenBrush("RafCobalt",    "#2B4C9B");
                    SetTokenBrush("RafRose",      "#C4566B");
                    SetTokenBrush("RafAlert",     "#E0483C");
                    SetTokenBrush("RafTabActiveBg",   "#00000000");  // 'borderless-active' over the dark workspace
                    SetTokenBrush("RafTabActiveLine", "#E9A24A");
                    SetTokenBrush("RafTabActiveText", "#F2E9DC");
                }
                if (CloseBand != null) CloseBand.Visibility = day ? Visibility.Collapsed : Visibility.Visible;
                StyleThemeSegments(day);
                ApplyUiMode();
                // Re-flow the current tab header so the day/night outlines match the new theme.
                if (_advSection != null) ShowAdvancedSection(_advSection);
            }
            catch (Exception ex) { SimHub.Logging.Current.Warn("[BrilaZo] Theme apply failed: " + ex.Message); }
        }

        /// <summary>
        /// Restyle the day/night segmented control: the segment of the active theme is filled
        /// with the <c>RafDay</c> ink and its label drawn in <c>RafOnLight</c>; the inactive
        /// segment stays transparent with a <c>RafLabel</c> label.
        /// </summary>
        private void StyleThemeSegments(bool light)
        {
            if (ThemeDarkSeg == null || ThemeLightSeg == null) return;
            Brush dayInk   = (Brush)FindResource("RafDay");     // light ink in dark, charcoal ink in light
            Brush darkInk  = (Brush)FindResource("RafLabel");   // muted ink for the inactive label
            Brush onLight  = (Brush)FindResource("RafOnLight"); // label ink over the filled segment
            // The SHOWN segment is the ACTIVE theme and pops in its own colour.
            ThemeDarkSeg.Background  = light ? Brushes.Transparent : dayInk;
            ThemeLightSeg.Background = light ? dayInk : Brushes.Transparent;
            if (ThemeDarkText  != null) ThemeDarkText.Foreground  = light ? darkInk : onLight;
            if (ThemeLightText != null) ThemeLightText.Foreground  = light ? onLight : darkInk;
        }

        /// <summary>Clicking a segment of the day/night control sets the theme explicitly (Dark/Light).</summary>
        private void ThemeSeg_Click(object sender, MouseButtonEventArgs e)
        {
            string tag = (sender as FrameworkElement)?.Tag as string;
            if (string.IsNullOrEmpty(tag)) return;
            if (string.Equals(_plugin.Settings.Theme, tag, StringComparison.OrdinalIgnoreCase)) return;
            _plugin.Settings.Theme = tag;  // Dark | Light
            _plugin.SaveSettings();
            ApplyVisualLanguage();
        }

        /// <summary>
        /// Parse a <c>#RRGGBB</c> string and write a fresh <see cref="SolidColorBrush"/> into
        /// this control's <see cref="FrameworkElement.Resources"/> dictionary under <paramref name="key"/>.
        /// Resources entries placed at the FrameworkElement root cascade DOWN to every child
        /// FrameworkElement scope, so the entire Settings tree gets the new token value
        /// immediately when any <c>{DynamicResource …}</c> consumer re-evaluates.
        /// </summary>
        private void SetTokenBrush(string key, string hex)
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            Resources[key] = new SolidColorBrush(color);
        }

        /// <summary>Skin segmented control → persist the visual language and re-apply it.</summary>
        private void SkinSeg_Click(object sender, MouseButtonEventArgs e)
        {
            string tag = (sender as FrameworkElement)?.Tag as string;
            if (string.IsNullOrEmpty(tag)) return;
            if (string.Equals(_plugin.Settings.VisualLanguage, tag, StringComparison.OrdinalIgnoreCase)) return;
            _plugin.Settings.VisualLanguage = tag;
            _plugin.SaveSettings();
            ApplyVisualLanguage();
        }

        /// <summary>
        /// Manual entry to the Welcome Tour — opens the Welcome screen and starts the tour at step 1.
        /// </summary>
        private void ShowGuidedSetupTap_Click(object sender, MouseButtonEventArgs e)
        {
            OpenWelcome();
            TourGo(1);
        }

        /// <summary>UI mode segmented control → persist + apply.</summary>
        private void UiModeSeg_Click(object sender, MouseButtonEventArgs e)
        {
            string tag = (sender as FrameworkElement)?.Tag as string;
            if (string.IsNullOrEmpty(tag)) return;
            if (string.Equals(_plugin.Settings.UiMode, tag, StringComparison.OrdinalIgnoreCase)) return;
            _plugin.Settings.UiMode = tag;
            _plugin.SaveSettings();
            ApplyUiMode();
        }

        // ----- Shot overlays -----

        /// <summary>Overlay chips (Mask / Zones / Bars) bound straight to <see cref="AutoFxParams"/>.</summary>
        private void AfxOverlayChip_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingAfx) return;
            var afx = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = AutoFxParams.CreateDefault());
            afx.ShowMaskOverlay = AfxChipMask?.IsChecked == true;
            afx.ShowZoneOverlay = AfxChipZones?.IsChecked == true;
            afx.ShowBarOverlay  = AfxChipBars?.IsChecked == true;
            _plugin.SaveSettings();
            RedrawAfxOverlays();
        }

        /// <summary>Redraw both shot overlays (mask + zones) — cheap on selection/toggle/refresh.</summary>
        private void RedrawAfxOverlays()
        {
            RedrawAfxMask();
            RedrawAfxZones();
        }

        /// <summary>The profile the zone/mask overlay draws: the auditioned library row over
        /// everything, else the driven car's learned profile (none if it has not been learned),
        /// and only when no car is driven, the profile that owns the saved shot.</summary>
        private VehicleProfile CurrentViewerProfile()
        {
            if (_libViewProfile != null) return _libViewProfile;
            string car = _plugin.CurrentCar;
            if (!string.IsNullOrEmpty(car))
            {
                foreach (var p in _plugin.LearnedProfiles())
                    if (string.Equals(p.Game, _plugin.CurrentGame, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(p.Car, car, StringComparison.OrdinalIgnoreCase)) return p;
                return null;
            }
            return FindSavedShotProfile();
        }

        /// <summary>The cockpit-mask overlay: averages the viewed profile's per-window cockpit
        /// weights over 4×4 window blocks and paints each block over the glass shot — blocks
        /// averaging above 24 in the hot tint, the rest in the cold tint. Transparent where no
        /// car / no mask. <b>Live, not stored</b>: pure overlay.</summary>
        private void RedrawAfxMask()
        {
            if (AfxMaskImage == null) return;
            var afx = _plugin.Settings.AutoFx;
            bool want = afx?.ShowMaskOverlay == true;
            byte[] w = want ? CurrentViewerProfile()?.CockpitWeights : null;  // audition → live → shot car
            int cols = _plugin.SimuLight?.GlassGridCols ?? 0, rows = _plugin.SimuLight?.GlassGridRows ?? 0;
            if (w == null || cols <= 0 || rows <= 0 || w.Length != cols * rows) { AfxMaskImage.Source = null; return; }

            int mCols = (cols + 3) / 4, mRows = (rows + 3) / 4;   // 4-window blocks
            int dw = mCols * 16, dh = mRows * 16;                 // 16 px per block
            if (_afxMaskBmp == null || _afxMaskBmp.PixelWidth != dw || _afxMaskBmp.PixelHeight != dh)
                _afxMaskBmp = new WriteableBitmap(dw, dh, 96, 96, PixelFormats.Bgra32, null);

            var pix = new byte[dw * dh * 4];   // transparent base; only lit blocks filled
            for (int by = 0; by < mRows; by++)
                for (int bx = 0; bx < mCols; bx++)
                {
                    int sum = 0, n = 0;
                    int rMax = Math.Min(rows, by * 4 + 4), cMax = Math.Min(cols, bx * 4 + 4);
                    for (int r = by * 4; r < rMax; r++)
                        for (int c = bx * 4; c < cMax; c++) { sum += w[r * cols + c]; n++; }
                    bool hot = (n > 0 ? sum / n : 0) > 24;
                    byte R = hot ? (byte)40 : (byte)240, G = hot ? (byte)235 : (byte)58, B = hot ? (byte)90 : (byte)58, A = hot ? (byte)72 : (byte)140;
                    for (int py = by * 16; py < by * 16 + 16 - 1; py++)
                        for (int px = bx * 16; px < bx * 16 + 16 - 1; px++)  // 1px gap = grid lines
                        {
                            int o = (py * dw + px) * 4;
                            pix[o] = B; pix[o + 1] = G; pix[o + 2] = R; pix[o + 3] = A;
                        }
                }
            _afxMaskBmp.WritePixels(new Int32Rect(0, 0, dw, dh), pix, dw * 4, 0);
            AfxMaskImage.Source = _afxMaskBmp;
        }

        /// <summary>The zone overlay: draws where each driven light falls on the shot, from the
        /// overlay snapshot's azimuth per bar. Bar dots are drawn only for the driven car (no
        /// auditioned library profile).</summary>
        private void RedrawAfxZones()
        {
            if (AfxZoneCanvas == null) return;
            AfxZoneCanvas.Children.Clear();
            _afxDots.Clear();
            _afxDotNames = null;
            var afx = _plugin.Settings.AutoFx;
            bool libView = _libViewProfile == null && !string.IsNullOrEmpty(_plugin.CurrentCar);
            bool wantZones = afx?.ShowZoneOverlay == true;
            bool wantDots  = afx?.ShowBarOverlay == true && libView;
            if (!wantZones && !wantDots) return;
            double w = AfxShotHost?.Width ?? double.NaN, h = AfxShotHost?.Height ?? double.NaN;
            if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0) return;
            if (_plugin.SimuLight == null || !_plugin.SimuLight.TryGetOverlaySnapshot(_afxSnap, false)) return;
            var bars = _afxSnap.Bars;
            if (bars == null || bars.Count == 0) return;
            double fov = Math.Max(1, _afxSnap.FovDeg);
            var centers = bars.Select(b => new { b.Name,
                        X = Math.Max(0, Math.Min(1, 0.5 + b.AzDeg / fov)) * w, b.R, b.G, b.B })
                .OrderBy(m => m.X).ToList();

            var tickBrush = new SolidColorBrush(Color.FromArgb(90, 143, 180, 204)); tickBrush.Freeze();
            var gapBrush  = new SolidColorBrush(Color.FromArgb(210, 143, 180, 204)); gapBrush.Freeze();   // cool between-zone line
            var nameBrush = new SolidColorBrush(Color.FromArgb(220, 143, 180, 204)); nameBrush.Freeze();  // cool zone label
            if (wantZones)
            {
                double[] tracks = { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
                string prevFamily = null;
                foreach (var m in centers)
                {
                    string family = m.Name != null && m.Name.Contains("·") ? m.Name.Substring(0, m.Name.IndexOf('·')) : m.Name;
                    bool between = prevFamily != null && !string.Equals(family, prevFamily, StringComparison.OrdinalIgnoreCase);
                    prevFamily = family;
                    var tick = new System.Windows.Shapes.Rectangle { Width = between ? 2 : 1, Height = h, Fill = between ? gapBrush : tickBrush };
                    Canvas.SetLeft(tick, Math.Min(w - 2, m.X)); Canvas.SetTop(tick, 0); AfxZoneCanvas.Children.Add(tick);
                    for (int t = 0; t < tracks.Length; t++)
                    {
                        if (m.X - tracks[t] < 34) continue;
                        var l = new TextBlock { Text = m.Name ?? "?", FontSize = 10, FontWeight = FontWeights.SemiBold,
                            Foreground = nameBrush, Effect = MakeTextOutline() };
                        Canvas.SetLeft(l, Math.Min(w - 32, m.X + 2)); Canvas.SetTop(l, 2 + t * 12); AfxZoneCanvas.Children.Add(l);
                        tracks[t] = m.X + 34; break;
                    }
                }
            }
            if (wantDots)
            {
                _afxDotNames = new List<string>();
                double prev = double.NegativeInfinity;
                foreach (var m in centers)
                {
                    double cx = Math.Max(m.X, prev + 12); prev = cx;   // live per-light target colours
                    var dot = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10,
                        Fill = new SolidColorBrush(Color.FromRgb(m.R, m.G, m.B)),
                        Stroke = Brushes.Black, StrokeThickness = 2, ToolTip = m.Name };
                    Canvas.SetLeft(dot, Math.Max(0, Math.Min(w - 10, cx - 5)));
                    Canvas.SetTop(dot, h - 14);      // bottom rail: keeps it clear of the name row
                    AfxZoneCanvas.Children.Add(dot);
                    _afxDots.Add(dot);
                    _afxDotNames.Add(m.Name);
                }
            }
        }

        /// <summary>Live recolour of the existing bar dots — no rebuild, so the label
        /// layout placed at selection time stays still. Only while the dots mirror the
        /// DRIVEN car (Bars ON + no audition), so an auditioned profile's dots are never
        /// recoloured with live data.</summary>
        private void UpdateAfxBarDots()
        {
            if (_afxDots.Count == 0 || _afxDotNames == null || _plugin.SimuLight == null) return;
            if (_libViewProfile != null || _plugin.Settings.AutoFx?.ShowBarOverlay != true) return;
            if (!_plugin.SimuLight.TryGetOverlaySnapshot(_afxSnap, false)) return;
            var bars = _afxSnap.Bars;
            if (bars == null) return;
            foreach (var b in bars)
            {
                int i = _afxDotNames.IndexOf(b.Name);
                if (i >= 0 && i < _afxDots.Count && _afxDots[i].Fill is SolidColorBrush sb)
                    sb.Color = Color.FromRgb(b.R, b.G, b.B);
            }
        }

        // ----- Learning Library -----

        private static long ProfileRecency(VehicleProfile p) =>
            Math.Max(p.LastUsedTicks, Math.Max(p.CockpitLearnedTicks, p.AfxShotTicks));

        /// <summary>
        /// Rebuild the per-game/per-car library only when the learned profile set, the active
        /// vehicle or the filters changed — cheap string compare, full rebuild only on real change.
        /// </summary>
        private void RebuildLearningLibraryIfChanged()
        {
            if (LibraryPanel == null) return;
            var profs = _plugin.LearnedProfiles();
            long maxRecency = 0;
            foreach (var p in profs) { long r = ProfileRecency(p); if (r > maxRecency) maxRecency = r; }
            var fp = profs.Count + "|"
                   + _plugin.CurrentGame + "::" + _plugin.CurrentCar + "|" + maxRecency
                   + "|g:" + string.Join(",", _libGameFilter.OrderBy(x => x))
                   + "|c:" + string.Join(",", _libCarFilter.OrderBy(x => x));
            if (fp == _libFingerprint) return;
            _libFingerprint = fp;
            RebuildLibraryFilters(profs);
            RebuildLearningLibrary(profs);
        }

        private void RebuildLearningLibrary(List<VehicleProfile> profs)
        {
            // Tear down + rebuild from CURRENT data only when something changed (RebuildLearningLibraryIfChanged
            // gates this).
            LibraryPanel.Children.Clear();
            _libRows.Clear();
            if (_libViewProfile != null && !profs.Contains(_libViewProfile)) _libViewProfile = null;   // auditioned profile vanished
            var filtered = profs.Where(p => (_libGameFilter.Count == 0 || _libGameFilter.Contains(p.Game ?? "?"))
                                         && (_libCarFilter.Count == 0 || _libCarFilter.Contains(p.Car))).ToList();
            if (LibraryEmptyText != null)
            {
                LibraryEmptyText.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                LibraryEmptyText.Text = profs.Count == 0
                    ? "Nothing learned yet — it fills in as you drive."
                    : "No cars match the filters.";
            }
            bool unfiltered = _libGameFilter.Count == 0 && _libCarFilter.Count == 0;
            foreach (var grp in filtered.GroupBy(p => p.Game ?? "?").OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                LibraryPanel.Children.Add(new TextBlock
                {
                    Text = grp.Key.ToUpperInvariant(), FontSize = 11, Opacity = 0.55,
                    Margin = new Thickness(0, 8, 0, 3)
                });
                var ordered = grp.OrderByDescending(ProfileRecency).ToList();
                // Bound the DEFAULT view: show the few most recent per game; the Games/Vehicles
                // filters above dig into the full library.
                var shown = unfiltered ? ordered.Take(3).ToList() : ordered;
                foreach (var p in shown) LibraryPanel.Children.Add(BuildLibraryRow(p));
                if (unfiltered && ordered.Count > shown.Count)
                    LibraryPanel.Children.Add(new TextBlock
                    {
                        Text = string.Format("… {0} more — use the Games/Vehicles filters above to see them.", ordered.Count - shown.Count),
                        Opacity = 0.5, FontSize = 11.5, Margin = new Thickness(2, 0, 0, 4)
                    });
            }
            SelectLibraryRow(_libViewProfile);
        }

        // ----- Learning Library: game + vehicle filters -----

        /// <summary>
        /// Populate the Games + Vehicles dropdown panels from the learned profile set. Preserves
        /// existing checks where the corresponding name still exists in the data so a refresh
        /// never wipes the user's filter setup; drops checks that no longer match (game removed,
        /// every car for that game forgotten).
        /// </summary>
        private void RebuildLibraryFilters(System.Collections.Generic.List<VehicleProfile> profs)
        {
            if (LibGameFilterList == null || LibCarFilterList == null) return;
            _syncingLibFilters = true;
            try
            {
                // Games: unique Game labels, alpha-sorted, case-insensitive.
                var games = profs.Select(p => p.Game ?? "?").Distinct(StringComparer.OrdinalIgnoreCase)
                                 .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                _libGameFilter.RemoveWhere(gf => !System.Linq.Enumerable.Contains(games, gf, StringComparer.OrdinalIgnoreCase));
                LibGameFilterList.Children.Clear();
                foreach (var g in games)
                {
                    var cb = new CheckBox
                    {
                        Content = g,
                        IsChecked = _libGameFilter.Contains(g),
                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0xE8, 0xEA)),
                        Margin = new Thickness(0, 2, 0, 2),
                        Tag = g,
                    };
                    cb.Checked += LibGameFilter_Changed;
                    cb.Unchecked += LibGameFilter_Changed;
                    LibGameFilterList.Children.Add(cb);
                }

                // Vehicles: unique Car labels restricted to the currently-filtered game rows
                // (so picking a single game narrows the vehicle list to that game's cars).
                var cars = profs.Where(p => _libGameFilter.Count == 0 || _libGameFilter.Contains(p.Game ?? "?"))
                                .Select(p => p.Car).Where(c => !string.IsNullOrEmpty(c))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                _libCarFilter.RemoveWhere(cf => !System.Linq.Enumerable.Contains(cars, cf, StringComparer.OrdinalIgnoreCase));
                LibCarFilterList.Children.Clear();
                foreach (var c in cars)
                {
                    var cb = new CheckBox
                    {
                        Content = c,
                        IsChecked = _libCarFilter.Contains(c),
                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0xE8, 0xEA)),
                        Margin = new Thickness(0, 2, 0, 2),
                        Tag = c,
                    };
                    cb.Checked += LibCarFilter_Changed;
                    cb.Unchecked += LibCarFilter_Changed;
                    LibCarFilterList.Children.Add(cb);
                }

                if (LibGameFilterButton != null) LibGameFilterButton.Content = _libGameFilter.Count == 0 ? "Games: all ▾" : $"Games: {_libGameFilter.Count} ▾";
                if (LibCarFilterButton != null)  LibCarFilterButton.Content  = _libCarFilter.Count == 0  ? "Vehicles: all ▾" : $"Vehicles: {_libCarFilter.Count} ▾";
                if (LibFilterClearButton != null) LibFilterClearButton.Visibility = (_libGameFilter.Count + _libCarFilter.Count) > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            finally { _syncingLibFilters = false; }
        }

        private void LibGameFilter_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingLibFilters || !(sender is CheckBox cb) || !(cb.Tag is string g)) return;
            if (cb.IsChecked == true) _libGameFilter.Add(g); else _libGameFilter.Remove(g);
            // A new game filter changes the available vehicles list — invalidate the fingerprint
            // so the rebuild below runs in full.
            _libFingerprint = null;
            RebuildLearningLibraryIfChanged();
        }

        private void LibCarFilter_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingLibFilters || !(sender is CheckBox cb) || !(cb.Tag is string c)) return;
            if (cb.IsChecked == true) _libCarFilter.Add(c); else _libCarFilter.Remove(c);
            _libFingerprint = null;
            RebuildLearningLibraryIfChanged();
        }

        private void LibFilterClear_Click(object sender, RoutedEventArgs e)
        {
            _libGameFilter.Clear();
            _libCarFilter.Clear();
            _libFingerprint = null;
            RebuildLearningLibraryIfChanged();
        }
    }
}
