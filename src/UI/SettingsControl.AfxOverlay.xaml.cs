/*
 * Draws the overlay preview and the remembered-vehicle library for the settings view. Chip toggles
 * write to the AutoFx settings, save them and call RedrawAfxMask and RedrawAfxZones, which draw
 * the cockpit-weight grid bitmap and the seams, labels and colour dots on a canvas. Both draw for
 * the profile chosen through _libViewProfile and the driven car. UpdateAfxBarDots recolours the
 * dots from the last zone redraw, so _afxDots and _afxDotNames must stay index-aligned. The
 * library computes a fingerprint and, only when it changes, rebuilds the filter checkbox lists
 * first (pruning dead selections) and then the grouped rows, so the rows always see the pruned
 * filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SimHub.Plugins;
using SimHub.Plugins.Styles;
using RendaTro.Interop;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        // ---------- overlay preview ----------

        // The chips toggle the overlay layers — mask / zones / bars each on their own.
        private void AfxOverlayChip_Changed(object sender, RoutedEventArgs e)
        {
            // While _syncingAfx is set, chip state changes return here without touching or saving
            // settings.
            if (_syncingAfx) return;
            // Creates and stores default AutoFx parameters when none exist, so the flags below
            // always have an object to land in.
            var f = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = AutoFxParams.CreateDefault());
            // A chip that is null or indeterminate counts as off.
            f.ShowMaskOverlay = AfxChipMask?.IsChecked ?? false;
            f.ShowZoneOverlay = AfxChipZones?.IsChecked ?? false;
            f.ShowBarOverlay  = AfxChipBars?.IsChecked  ?? false;
            _plugin.SaveSettings();
            RedrawAfxOverlays();
        }

        private void RedrawAfxOverlays()
        {
            RedrawAfxMask();
            RedrawAfxZones();
        }

        /// <summary>The profile the viewer shows: a library pick, else the car being driven
        /// (falling back to the saved screenshot's own profile for the game).</summary>
        private VehicleProfile CurrentViewerProfile()
        {
            // An explicit library pick wins over everything, even when a car is being driven.
            if (_libViewProfile != null) return _libViewProfile;
            var car = _plugin.CurrentCar;
            if (!string.IsNullOrEmpty(car))
            {
                foreach (var p in _plugin.LearnedProfiles())
                    if (string.Equals(p.Game, _plugin.CurrentGame, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(p.Car, car, StringComparison.OrdinalIgnoreCase)) return p;
                // With a car driven but no learned profile for that game and car, the result is
                // null; the saved-screenshot fallback is used only when no car is set at all.
                return null;
            }
            return FindSavedShotProfile();
        }

        private void RedrawAfxMask()
        {
            var img = AfxMaskImage;
            if (img == null) return;
            bool on = _plugin.Settings.AutoFx?.ShowMaskOverlay ?? false;
            var profile = on ? CurrentViewerProfile() : null;
            // A stale mask isn't shown for the driven car; library picks stay explicit.
            var w0d = (profile != null && (_libViewProfile != null || !_plugin.IsCockpitMaskStale(profile)))
                ? profile.CockpitWeights : null;
            int cols = _plugin.SimuLight?.GlassGridCols ?? 0;
            int rows = _plugin.SimuLight?.GlassGridRows ?? 0;
            // The weight array must cover the glass grid exactly; any size mismatch, missing
            // profile or empty grid clears the image instead of drawing a partial mask.
            if (w0d == null || cols <= 0 || rows <= 0 || w0d.Length != cols * rows)
            {
                img.Source = null;
                return;
            }
            // Each 4x4 grid cell becomes a 16x16 block with a 1px gap.
            int gridW = (cols + 3) / 4, gridH = (rows + 3) / 4;
            int blocksW = gridW * 16, blocksH = gridH * 16;
            // The bitmap is reused across redraws and recreated only when the grid size changes.
            if (_afxMaskBmp == null || _afxMaskBmp.PixelWidth != blocksW || _afxMaskBmp.PixelHeight != blocksH)
                _afxMaskBmp = new WriteableBitmap(blocksW, blocksH, 96, 96, PixelFormats.Bgra32, null);

            // A fresh zeroed buffer each time, so untouched pixels (the gap row and column of
            // every block) are fully transparent.
            var px = new byte[blocksW * blocksH * 4];
            for (int gy = 0; gy < gridH; gy++)
                for (int gx = 0; gx < gridW; gx++)
                {
                    // mean weight over the 4x4 cell
                    int m = 0, n = 0;
                    // Clamped to the grid edge, so a partial cell averages only the weights it
                    // really has.
                    int rend = Math.Min(rows, gy * 4 + 4), cend = Math.Min(cols, gx * 4 + 4);
                    for (int r = gy * 4; r < rend; r++)
                        for (int cidx = gx * 4; cidx < cend; cidx++) { m += w0d[r * cols + cidx]; n++; }
                    // Integer mean of the cell's weights; above 24 the block uses the first of two
                    // fixed colour sets, otherwise the second.
                    bool prot = (n > 0 ? m / n : 0) > 24;
                    byte fb = prot ? (byte)90 : (byte)58, fg = prot ? (byte)235 : (byte)58,
                         fr = prot ? (byte)40 : (byte)240,  fa = prot ? (byte)72 : (byte)140;
                    // paint the 16x16 block's top 15 rows/cols; the 1px gaps between blocks
                    // stay transparent.
                    for (int by = gy * 16; by < gy * 16 + 15; by++)
                    {
                        // Byte offset of this block row's first pixel: row index times bitmap
                        // width plus the block's x start, times 4 bytes per pixel.
                        int row = (by * blocksW + gx * 16) * 4;
                        for (int bx = 0; bx < 15; bx++)
                        {
                            int i = row + bx * 4;
                            px[i] = fb; px[i + 1] = fg; px[i + 2] = fr; px[i + 3] = fa;
                        }
                    }
                }
            // Stride is blocksW*4 because every pixel is 4 bytes.
            _afxMaskBmp.WritePixels(new Int32Rect(0, 0, blocksW, blocksH), px, blocksW * 4, 0);
            img.Source = _afxMaskBmp;
        }

        private void RedrawAfxZones()
        {
            var canvas = AfxZoneCanvas;
            if (canvas == null) return;
            // Every redraw discards the old seams, labels and dots and resets the dot lists, so
            // UpdateAfxBarDots does nothing until a redraw rebuilds them.
            canvas.Children.Clear();
            _afxDots.Clear();
            _afxDotNames = null;
            var f = _plugin.Settings.AutoFx;
            bool zones = f?.ShowZoneOverlay ?? false;
            // Bar targets are the current car's palette, so the dot preview follows the
            // driven car — never one pinned by a library pick.
            bool liveBars = _libViewProfile == null &&
                            !string.IsNullOrEmpty(_plugin.CurrentCar);
            // Bar dots are drawn only for the driven car; with a library pick or no current car,
            // only the zone overlay can appear.
            bool bars  = (f?.ShowBarOverlay ?? false) && liveBars;
            if (!zones && !bars) return;
            // WPF leaves Width and Height as NaN unless they are set explicitly, so the preview
            // draws nothing until the host has a fixed size.
            double w = AfxShotHost?.Width ?? double.NaN, h = AfxShotHost?.Height ?? double.NaN;
            if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0) return;
            // _afxSnap is one reusable snapshot object that TryGetOverlaySnapshot fills; a false
            // result leaves the canvas empty.
            if (_plugin.SimuLight == null || !_plugin.SimuLight.TryGetOverlaySnapshot(_afxSnap, false))
                return;
            var bs = _afxSnap.Bars;
            if (bs == null || bs.Count == 0) return;

            // Clamped to at least 1 degree so the division below can never be by zero or blow up.
            double fov = Math.Max(1, _afxSnap.FovDeg);
            // Bar -> screen X in the preview image (viewport maps to [0, w)).
            var positioned = bs.Select(b => new
            {
                b.Name, X = Math.Max(0d, Math.Min(1d, 0.5 + b.AzDeg / fov)) * w, b.R, b.G, b.B
            }).OrderBy(m => m.X).ToList();

            // The brushes are frozen because every seam and label created below shares the same
            // instances.
            var seam = new SolidColorBrush(Color.FromArgb(90, 0x8F, 0xB4, 0xCC)); seam.Freeze();
            var seamStrong = new SolidColorBrush(Color.FromArgb(210, 0x8F, 0xB4, 0xCC)); seamStrong.Freeze();
            var txt = new SolidColorBrush(Color.FromArgb(220, 0x8F, 0xB4, 0xCC)); txt.Freeze();
            if (zones)
            {
                // Seams between bars (stronger where the provider changes)
                // + names placed in up to three collision lanes.
                var lastX = new[] { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
                string prev = null;
                foreach (var m in positioned)
                {
                    // The provider is the text before the first '·' in the bar name; a name
                    // without one is its own provider.
                    string prov = m.Name != null && m.Name.Contains("·") ? m.Name.Substring(0, m.Name.IndexOf('·')) : m.Name;
                    // The first bar is never a boundary; after it, a change of provider prefix
                    // (ignoring case) draws a 2px strong seam instead of a 1px faint one.
                    bool boundary = prev != null && !string.Equals(prov, prev, StringComparison.OrdinalIgnoreCase);
                    prev = prov;
                    var sep = new Rectangle { Width = boundary ? 2 : 1, Height = h,
                                              Fill = boundary ? seamStrong : seam };
                    // Kept 2px inside the right edge so a seam at X=w stays visible.
                    Canvas.SetLeft(sep, Math.Min(w - 2, m.X));
                    Canvas.SetTop(sep, 0);
                    canvas.Children.Add(sep);
                    for (int lane = 0; lane < lastX.Length; lane++)
                    {
                        // A lane accepts a label only when it starts at least 34px past that
                        // lane's previous reservation. If all three lanes are blocked, the bar
                        // gets a seam but no label.
                        if (m.X - lastX[lane] < 34) continue;
                        var lbl = new TextBlock { Text = m.Name ?? "?", FontSize = 10, FontWeight = FontWeights.SemiBold,
                                              Foreground = txt,
                                              Effect = MakeTextOutline() };
                        // Shifted 2px right of its seam and clamped so the label starts no later
                        // than 32px before the right edge.
                        Canvas.SetLeft(lbl, Math.Min(w - 32, m.X + 2));
                        Canvas.SetTop(lbl, 2 + lane * 12);
                        canvas.Children.Add(lbl);
                        // Reserves 34px past this label's X. The next label in this lane therefore
                        // needs X at least 68px further on; for example, bars at 0, 40 and 80 go
                        // to lanes 0, 1 and 0.
                        lastX[lane] = m.X + 34;
                        break;
                    }
                }
            }
            if (bars)
            {
                // Live target dots along the bottom edge: the per-bar colour the engine is
                // pushing right now (updated in place by UpdateAfxBarDots).
                _afxDotNames = new List<string>();
                double lastDot = double.NegativeInfinity;
                foreach (var m in positioned)
                {
                    // Positions are sorted, so pushing each dot at least 12px past the previous
                    // one keeps order: X values 100, 105 and 106 become 100, 112 and 124.
                    double nx = Math.Max(m.X, lastDot + 12);     // de-collide, keep order
                    lastDot = nx;
                    // Each dot gets its own unfrozen brush, because UpdateAfxBarDots recolours it
                    // in place instead of rebuilding the canvas.
                    var dot = new Ellipse { Width = 10, Height = 10,
                        Fill = new SolidColorBrush(Color.FromRgb(m.R, m.G, m.B)),
                        Stroke = Brushes.Black, StrokeThickness = 2,
                        ToolTip = m.Name };
                    // Centres the 10px dot on nx, clamped so it stays fully inside the preview
                    // width.
                    Canvas.SetLeft(dot, Math.Max(0, Math.Min(w - 10, nx - 5)));
                    Canvas.SetTop(dot, h - 14);
                    canvas.Children.Add(dot);
                    _afxDots.Add(dot);
                    // Names are stored in the same order as the dots, so a name's index in
                    // _afxDotNames is its dot's index in _afxDots.
                    _afxDotNames.Add(m.Name);
                }
            }
        }

        /// <summary>Recolours the live bar dots with the engine's current bar targets
        /// (no-op unless the dots are drawn).
        /// Always drives the current car's targets — never a pinned library view.</summary>
        private void UpdateAfxBarDots()
        {
            if (_afxDots.Count == 0 || _afxDotNames == null || _plugin.SimuLight == null) return;
            // Mirrors the rule in RedrawAfxZones, so a library pick or a disabled bar overlay
            // leaves the existing dots unchanged.
            if (_libViewProfile != null || _plugin.Settings.AutoFx?.ShowBarOverlay != true) return;
            if (!_plugin.SimuLight.TryGetOverlaySnapshot(_afxSnap, false)) return;
            var bs = _afxSnap.Bars;
            if (bs == null) return;
            foreach (var b in bs)
            {
                // Matches by name, taking the first dot with that name; bars that appeared since
                // the last redraw have no dot and are skipped.
                int k = _afxDotNames.IndexOf(b.Name);
                if (k >= 0 && k < _afxDots.Count && _afxDots[k].Fill is SolidColorBrush br)
                    br.Color = Color.FromRgb(b.R, b.G, b.B);
            }
        }

        // ---------- learning library ----------

        /// <summary>Most recent real use of a profile, for ordering the library: the highest of
        /// its drive time, learned-mask time and screenshot time.</summary>
        private static long ProfileRecency(VehicleProfile p) => Math.Max(p.LastUsedTicks, Math.Max(p.CockpitLearnedTicks, p.AfxShotTicks));

        /// <summary>Cheap guard: skips the rebuild when the library and filters are unchanged.</summary>
        private void RebuildLearningLibraryIfChanged()
        {
            if (LibraryPanel == null) return;
            var profs = _plugin.LearnedProfiles();
            long recency = 0;
            // Only the newest recency across all profiles enters the fingerprint, not each
            // profile's own time.
            foreach (var p in profs) { long t = ProfileRecency(p); if (t > recency) recency = t; }
            // The fingerprint combines profile count, current game and car, newest recency and
            // both filter sets, sorted so that selection order doesn't matter.
            var fp = profs.Count + "|" + _plugin.CurrentGame + "::" + _plugin.CurrentCar + "|" + recency +
                     "|g:" + string.Join(",", _libGameFilter.OrderBy(x => x)) +
                     "|c:" + string.Join(",", _libCarFilter.OrderBy(x => x));
            if (fp == _libFingerprint) return;
            _libFingerprint = fp;
            // Filters are rebuilt before the rows, because that step prunes selections the row
            // filtering below relies on.
            RebuildLibraryFilters(profs);
            RebuildLearningLibrary(profs);
        }

        /// <summary>Rebuilds the grouped (by game) list of remembered vehicle models.</summary>
        private void RebuildLearningLibrary(List<VehicleProfile> profs)
        {
            LibraryPanel.Children.Clear();
            _libRows.Clear();
            // A pinned library view whose profile has left the list is dropped, so the viewer
            // falls back to the driven car.
            if (_libViewProfile != null && !profs.Contains(_libViewProfile)) _libViewProfile = null;

            // A missing game is keyed as "?" here and in the filter lists, so those profiles can
            // still be filtered.
            var filtered = profs.Where(p =>
                (_libGameFilter.Count == 0 || _libGameFilter.Contains(p.Game ?? "?")) &&
                (_libCarFilter.Count == 0 || _libCarFilter.Contains(p.Car))).ToList();
            if (LibraryEmptyText != null)
            {
                LibraryEmptyText.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // The message tells an empty library apart from filters that hide every entry.
                LibraryEmptyText.Text = profs.Count == 0 ? "Nothing learned yet — it fills in as you drive."
                                                         : "No cars match the filters.";
            }
            // Any active filter switches from the capped per-game summary to the full matching
            // list.
            bool showAllFromEachGame = _libGameFilter.Count == 0 && _libCarFilter.Count == 0;

            foreach (var g in filtered.GroupBy(p => p.Game ?? "?").OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                LibraryPanel.Children.Add(new TextBlock {
                    Text = g.Key.ToUpperInvariant(), FontSize = 11, Opacity = 0.55,
                    Margin = new Thickness(0, 8, 0, 3) });
                var byRecency = g.OrderByDescending(ProfileRecency).ToList();
                // With no filters, only the three most recently used cars per game are listed; for
                // example, a game with 5 cars shows 3 rows and "… 2 more".
                var shown = showAllFromEachGame ? byRecency.Take(3).ToList() : byRecency;
                foreach (var p in shown)
                    LibraryPanel.Children.Add(BuildLibraryRow(p));
                // Without filters, at most 3 cars per game are listed.
                if (showAllFromEachGame && byRecency.Count > shown.Count)
                    LibraryPanel.Children.Add(new TextBlock {
                        Text = "… " + (byRecency.Count - shown.Count) + " more — use the Games/Vehicles filters above to see them.",
                        Opacity = 0.5, FontSize = 11.5, Margin = new Thickness(2, 0, 0, 4) });
            }
            // Runs once all rows exist, passing the pick that survived the membership check above
            // (possibly null).
            SelectLibraryRow(_libViewProfile);
        }

        /// <summary>Rebuild both filter lists from the current library, dropping selections
        /// that no longer match a listed item. Suppresses per-checkbox events (<see cref="_syncingLibFilters"/>).</summary>
        private void RebuildLibraryFilters(List<VehicleProfile> profs)
        {
            if (LibGameFilterList == null || LibCarFilterList == null) return;
            // Stops the filter checkbox handlers from acting while the lists are rebuilt; finally
            // clears the flag even if a rebuild throws.
            _syncingLibFilters = true;
            try
            {
                var games = profs.Select(p => p.Game ?? "?").Distinct(StringComparer.OrdinalIgnoreCase)
                                 .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                // Game selections that match no listed game (ignoring case) are removed.
                _libGameFilter.RemoveWhere(gf => !games.Contains(gf, StringComparer.OrdinalIgnoreCase));
                LibGameFilterList.Children.Clear();
                foreach (var game in games) {
                    var cb = new CheckBox { Content = game, IsChecked = _libGameFilter.Contains(game),
                                            Foreground = new SolidColorBrush(Color.FromRgb(0xE6, 0xE8, 0xEA)),
                                            Margin = new Thickness(0, 2, 0, 2), Tag = game };
                    cb.Checked += LibGameFilter_Changed;
                    cb.Unchecked += LibGameFilter_Changed;
                    LibGameFilterList.Children.Add(cb);
                }
                // Car choices are limited to the selected games, which is why game pruning must
                // come first. Choosing a game drops car selections that belong only to other
                // games.
                var cars = profs.Where(p => _libGameFilter.Count == 0 || _libGameFilter.Contains(p.Game ?? "?"))
                                 .Select(p => p.Car).Where(c => !string.IsNullOrEmpty(c)).Distinct(StringComparer.OrdinalIgnoreCase)
                                 .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                _libCarFilter.RemoveWhere(cf => !cars.Contains(cf, StringComparer.OrdinalIgnoreCase));
                LibCarFilterList.Children.Clear();
                foreach (var car in cars) {
                    var cb = new CheckBox { Content = car, IsChecked = _libCarFilter.Contains(car),
                                            Foreground = new SolidColorBrush(Color.FromRgb(0xE6, 0xE8, 0xEA)),
                                            Margin = new Thickness(0, 2, 0, 2), Tag = car };
                    cb.Checked += LibCarFilter_Changed;
                    cb.Unchecked += LibCarFilter_Changed;
                    LibCarFilterList.Children.Add(cb);
                }
                // The button captions show "all" for an empty filter, otherwise the number
                // selected.
                if (LibGameFilterButton != null) LibGameFilterButton.Content = _libGameFilter.Count == 0 ? "Games: all ▾" : "Games: " + _libGameFilter.Count + " ▾";
                if (LibCarFilterButton != null) LibCarFilterButton.Content = _libCarFilter.Count == 0 ? "Vehicles: all ▾" : "Vehicles: " + _libCarFilter.Count + " ▾";
                if (LibFilterClearButton != null) LibFilterClearButton.Visibility = _libGameFilter.Count + _libCarFilter.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            finally { _syncingLibFilters = false; }
        }

        private void LibGameFilter_Changed(object sender, RoutedEventArgs e)
        {
            // The checkbox Tag carries the game name, so the handler does not depend on how
            // Content is displayed.
            if (_syncingLibFilters || !(sender is CheckBox cb) || !(cb.Tag is string g)) return;
            if (cb.IsChecked == true) _libGameFilter.Add(g); else _libGameFilter.Remove(g);
            // Clearing the fingerprint forces the rebuild path, which refreshes both filter lists
            // and rows.
            _libFingerprint = null; RebuildLearningLibraryIfChanged();
        }

        private void LibCarFilter_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingLibFilters || !(sender is CheckBox cb) || !(cb.Tag is string c)) return;
            // The Tag carries the car name; checking adds it to the car filter and unchecking
            // removes it.
            if (cb.IsChecked == true) _libCarFilter.Add(c); else _libCarFilter.Remove(c);
            _libFingerprint = null; RebuildLearningLibraryIfChanged();
        }

        private void LibFilterClear_Click(object sender, RoutedEventArgs e)
        {
            _libGameFilter.Clear(); _libCarFilter.Clear();
            // With both sets emptied, the rebuild returns to the unfiltered three-per-game view
            // and hides the clear button.
            _libFingerprint = null; RebuildLearningLibraryIfChanged();
        }
    }
}
