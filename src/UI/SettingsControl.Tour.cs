/*
 * Runs the Getting Started overlay and the settings screens it leads into. The welcome fork either
 * opens the four-step tour or dismisses everything through FinishWelcome. TourGo drives the tour,
 * and each step change first commits the step-2 screen pick and stops any test hold. Preset chips
 * on the Look tab and in the tour both apply presets through ApplyPresetNamed and then rebuild
 * their chip rows. Bar positions are stored as X/Y pairs in Settings.Placements, where negative Y
 * is ahead; they become angles via atan2(x, -y) and become 0..1 fractions by dividing by the
 * current field of view. The screen view paints preview frames into one reused bitmap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using RendaTro.Interop;

namespace RendaTro.UI
{
    public partial class SettingsControl : System.Windows.Controls.UserControl
    {
        // Reconcile the Look tab's preset chip row with the current preset list without
        // re-cloning the chips when nothing has changed.
        private void RebuildLookPresetsIfChanged()
        {
            // With no chip row there is nothing to reconcile.
            WrapPanel look = LookPresetsPanel;
            if (look == null) return;
            // Built-in names come first and custom names after them; a null custom list counts as
            // empty.
            IEnumerable<string> names = Preset.BuiltIns().Select((Preset p) => p.Name).Concat(((_plugin.Settings.CustomPresets != null) ? _plugin.Settings.CustomPresets : new List<Preset>()).Select((Preset p) => p.Name));
            string key = _plugin.Settings.ActivePresetName + "\u0001" + string.Join("\u0002", names);
            // The cached key starts out null, so the first call always builds the row.
            if (!string.Equals(key, _lookPresetChipKey, StringComparison.Ordinal))
            {
                _lookPresetChipKey = key;
                // Each chip's Tag carries the name that LookPreset_Click reads back when the chip
                // is clicked.
                BuildPresetChipRow(look, LookPreset_Click);
            }
        }
        // Apply a preset by name and mirror it onto the Look tab's master dials.
        private void LookPreset_Click(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            // A sender without a string Tag yields null, and the click is ignored.
            string name = ((fe != null) ? (fe.Tag as string) : null);
            if (!string.IsNullOrEmpty(name))
            {
                // The hint changes only when ApplyPresetNamed reports success; a failed lookup
                // leaves the old text.
                if (ApplyPresetNamed(name) && PresetHint != null)
                {
                    PresetHint.Text = "“" + name + "” applied — the four dials moved with it.";
                }

                // Clearing the cache forces a rebuild even when the key would match, such as a
                // click on the preset that is already active.
                _lookPresetChipKey = null;
                RebuildLookPresetsIfChanged();
            }
        }

        private void TourPreset_Click(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            string name = ((fe != null) ? (fe.Tag as string) : null);
            if (!string.IsNullOrEmpty(name))
            {
                bool ok = ApplyPresetNamed(name);
                if (TourPresetHint != null)
                {
                    // Unlike the Look tab, the tour also reports a name that couldn't be applied.
                    TourPresetHint.Text = (ok ? ("“" + name + "” is on. The sliders moved with it.") : ("Couldn't find a preset called “" + name + "”."));
                }

                // The tour chips are rebuilt after every click so the active chip matches the
                // settings.
                BuildTourPresets();
            }
        }
        private void WelcomeForkNew_Click(object sender, MouseButtonEventArgs e)
        {
            // New users start the tour at step 1; returning users go straight to FinishWelcome.
            TourGo(1);
        }

        private void WelcomeForkReturning_Click(object sender, MouseButtonEventArgs e)
        {
            FinishWelcome();
        }

        private void WelcomeClose_Click(object sender, RoutedEventArgs e)
        {
            FinishWelcome();
        }

        private void WelcomeCloseTap_Click(object sender, MouseButtonEventArgs e)
        {
            FinishWelcome();
        }

        private void TourPill_Click(object sender, MouseButtonEventArgs e)
        {
            int n;
            FrameworkElement fe = sender as FrameworkElement;
            // The Tag holds the target step as text, e.g. "3" calls TourGo(3); a missing or
            // non-numeric Tag does nothing. TourNext_Click uses the same rule.
            if (int.TryParse((fe != null) ? (fe.Tag as string) : null, out n))
            {
                TourGo(n);
            }
        }

        private void TourNext_Click(object sender, MouseButtonEventArgs e)
        {
            int n;
            FrameworkElement fe = sender as FrameworkElement;
            if (int.TryParse((fe != null) ? (fe.Tag as string) : null, out n))
            {
                TourGo(n);
            }
        }

        private void TourFinish_Click(object sender, MouseButtonEventArgs e)
        {
            FinishWelcome();
        }

        /// <summary>
        /// The step is 1-based. A value outside 1..4 shows no step grid; e.g. 5 marks all four
        /// pills as done.
        /// </summary>
        private void TourGo(int step)
        {
            if (TourPanel == null) return;
            // Leaving any step saves the step-2 screen choice and ends a running test hold first,
            // in the same order FinishWelcome uses.
            CommitTourScreenPick();
            StopTestHold();
            WelcomePanel.Visibility = Visibility.Collapsed;
            TourPanel.Visibility = Visibility.Visible;
            Grid[] steps = new Grid[4] { TourStep1, TourStep2, TourStep3, TourStep4 };
            for (int j = 0; j < steps.Length; j++)
            {
                // Only the grid whose 1-based index matches the step stays visible.
                if (steps[j] != null) steps[j].Visibility = ((j + 1 == step) ? Visibility.Visible : Visibility.Collapsed);
            }
            Border[] pills = new Border[4] { TourPill1, TourPill2, TourPill3, TourPill4 };
            TextBlock[] pillTexts = new TextBlock[4] { TourPillText1, TourPillText2, TourPillText3, TourPillText4 };
            Border[] pillDots = new Border[4] { TourPillDot1, TourPillDot2, TourPillDot3, TourPillDot4 };
            TextBlock[] pillNums = new TextBlock[4] { TourPillNum1, TourPillNum2, TourPillNum3, TourPillNum4 };
            Color amberCore = Color.FromRgb(233, 162, 74);
            // Each pill is current, done (an earlier step) or upcoming; e.g. at step 3, pills 1
            // and 2 are done, pill 3 is current and pill 4 is upcoming.
            for (int i = 0; i < pills.Length; i++)
            {
                if (pills[i] != null)
                {
                    bool cur = i + 1 == step;
                    bool done = i + 1 < step;
                    // The current pill gets a faint tint (alpha 31 of 255) of the core colour; the
                    // others stay transparent.
                    pills[i].Background = (Brush)(cur ? new SolidColorBrush(Color.FromArgb(31, amberCore.R, amberCore.G, amberCore.B)) : Brushes.Transparent);
                    pills[i].BorderBrush = (Brush)((!cur) ? new SolidColorBrush(Color.FromRgb(38, 44, 62)) : new SolidColorBrush(Color.FromArgb(153, amberCore.R, amberCore.G, amberCore.B)));
                    if (pillTexts[i] != null)
                    {
                        pillTexts[i].Foreground = (Brush)new SolidColorBrush(cur ? Color.FromRgb(242, 233, 220) : Color.FromRgb(174, 182, 196));
                    }

                    if (pillDots[i] != null)
                    {
                        pillDots[i].Background = (Brush)new SolidColorBrush(cur ? amberCore : done ? Color.FromArgb(64, amberCore.R, amberCore.G, amberCore.B) : Color.FromRgb(26, 31, 48));
                    }

                    if (pillNums[i] != null)
                    {
                        pillNums[i].Foreground = (Brush)new SolidColorBrush(cur ? Color.FromRgb(10, 11, 14) : done ? amberCore : Color.FromRgb(174, 182, 196));
                    }
                }
            }
            // Step 2 needs its screen list built; step 3 first copies the main dials into the tour
            // dials so its presets start from the live values.
            if (step == 2) BuildTourScreens();
            if (step == 3)
            {
                SyncTourEssFromEss();
                BuildTourPresets();
            }
            // The checklist is refreshed on every step change.
            UpdateSetupChecklist();
            for (int k = 0; k < steps.Length; k++)
            {
                // The fade runs last, after the step's content has been built, and only on the
                // visible grid.
                if (k + 1 == step) FadeIn(steps[k]);
            }
        }

        // Dismissing Getting Started ("Let's go", the ✕, or the click-outside) lands here;
        // the seen flag is only saved the first time.
        private void FinishWelcome()
        {
            CommitTourScreenPick();
            StopTestHold();
            // The overlay is hidden on every dismissal, whatever the saved flag says.
            if (WelcomeOverlay != null) WelcomeOverlay.Visibility = Visibility.Collapsed;
            if (!_plugin.Settings.WelcomeSeen)
            {
                _plugin.Settings.WelcomeSeen = true;
                _plugin.SaveSettings();
            }
        }

        private void TourEss_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While the flag is set, any change event that reaches this handler during the copy
            // returns at once, so the copy cannot loop.
            if (_syncingTourEss) return;
            _syncingTourEss = true;
            // Each tour dial maps one-to-one onto a main slider: B to brightness, R to richness, S
            // to sensitivity and M to smoothing.
            if (EssBrightnessSlider != null && TourEssB != null) EssBrightnessSlider.Value = TourEssB.Value;
            if (EssRichnessSlider != null && TourEssR != null) EssRichnessSlider.Value = TourEssR.Value;
            if (EssSensitivitySlider != null && TourEssS != null) EssSensitivitySlider.Value = TourEssS.Value;
            if (EssSmoothingSlider != null && TourEssM != null) EssSmoothingSlider.Value = TourEssM.Value;
            _syncingTourEss = false;
            // The labels are refreshed after the flag is cleared, from the tour dials' values.
            UpdateTourEssValueLabels();
        }

        // Step 2's top-down field of view: each bar sits on the arc around the listener, at
        // angle atan2(x, -y) from dead ahead.
        // Re-layout once the canvas actually has a size.
        private void TourPlaceCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            BuildTourPlacement();
        }

        private void TourAutoAlign_Click(object sender, MouseButtonEventArgs e)
        {
            // Reuses the main auto-align handler with an empty RoutedEventArgs, then redraws
            // because the positions may have moved.
            AutoAlign_Click(sender, new RoutedEventArgs());
            BuildTourPlacement();
        }

        private void BuildTourPlacement()
        {
            if (TourPlaceCanvas == null || _plugin?.Settings == null) return;
            // Every call redraws the map from scratch.
            TourPlaceCanvas.Children.Clear();
            double w = TourPlaceCanvas.ActualWidth;
            double h = TourPlaceCanvas.ActualHeight;
            // Before layout the canvas reports no size; SizeChanged calls back once it has one.
            if (w <= 1 || h <= 1) return;
            double cx = w / 2.0;
            double cy = h * 0.86; // listener sits near the bottom edge
            // Maps an angle in radians (0 = ahead, positive = right) and a radius to a canvas
            // point; Y is subtracted because canvas Y grows downward, so angle 0 at radius R gives
            // (cx, cy - R).
            Func<double, double, Point> onArc = (double cb, double rad) => new Point(cx + Math.Sin(cb) * rad, cy - Math.Cos(cb) * rad);
            // The radius must fit both the half width, less a 16 px margin, and the height; e.g. a
            // 400×300 canvas gives cx 200, cy 258 and R = min(184, 216) = 184.
            double R = Math.Min(cx - 16, h * 0.72);
            if (R <= 4) return;

            SolidColorBrush faint = new SolidColorBrush(Color.FromRgb(135, 144, 160));
            Color amber = Color.FromRgb(43, 76, 155);

            // The field of view falls back from measured screens to the Immersion setting and then
            // to 176°.
            bool measured = TryBuildScreenGeometry(out List<Point[]> shapes, out double fov, out Point _, out Point _);
            if (!measured || fov <= 1) fov = (_plugin.Settings.Immersion?.Fov) ?? 0;
            if (fov <= 1) fov = 176;
            // Capping at 179° keeps the half angle under 90°, so the wedge never folds below the
            // listener; e.g. 176° gives a half angle of 88°, about 1.536 rad.
            double half = Math.Min(179, fov) / 2.0 * Math.PI / 180.0;

            Polygon wedge = new Polygon
            {
                Fill = new SolidColorBrush(Color.FromArgb(30, amber.R, amber.G, amber.B)),
                IsHitTestVisible = false
            };
            wedge.Points.Add(new Point(cx, cy));
            // The step is half/24 but never below 0.02 rad; the 1e-6 tolerance keeps the +half
            // sample when rounding lands just past it.
            for (double f = -half; f <= half + 1e-6; f += Math.Max(0.02, half / 24.0)) wedge.Points.Add(onArc(f, R));
            TourPlaceCanvas.Children.Add(wedge);

            Polyline arc = new Polyline
            {
                Stroke = new SolidColorBrush(Color.FromRgb(94, 111, 168)),
                StrokeThickness = 1.5,
                IsHitTestVisible = false
            };
            for (double g = -half; g <= half + 1e-6; g += Math.Max(0.02, half / 24.0)) arc.Points.Add(onArc(g, R));
            TourPlaceCanvas.Children.Add(arc);

            Ellipse hub = new Ellipse
            {
                Width = 11,
                Height = 11,
                Stroke = faint,
                StrokeThickness = 1.2,
                Fill = new SolidColorBrush(Color.FromRgb(18, 21, 28)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(hub, cx - 5.5);
            Canvas.SetTop(hub, cy - 5.5);
            TourPlaceCanvas.Children.Add(hub);

            List<(string Key, string Label, Color Core, List<string> Samples)> items = BuildPlaceables();
            int placed = 0;
            for (int i = 0; i < items.Count; i++)
            {
                (string Key, string Label, Color Core, List<string> Samples) it = items[i];
                // Placements match bar keys case-insensitively.
                PhysicalPlacement pl = _plugin.Settings.Placements?.FirstOrDefault((PhysicalPlacement x) => string.Equals(x.Key, it.Key, StringComparison.OrdinalIgnoreCase));
                // A stored (0, 0) counts as unplaced, because it is the listener's own spot.
                bool hasPos = pl != null && (Math.Abs(pl.X) > 1e-6 || Math.Abs(pl.Y) > 1e-6);
                double frac;
                if (hasPos)
                {
                    // atan2(x, -y) is 0 straight ahead and positive to the right; e.g. X 0.6, Y 0
                    // gives π/2.
                    frac = Math.Atan2(pl.X, -pl.Y);
                    placed++;
                }
                else
                {
                    // Unplaced bars take the centres of equal slices; e.g. 4 bars with an 88° half
                    // angle land at -66°, -22°, 22° and 66°.
                    frac = ((items.Count <= 1) ? 0.0 : (-half + (2.0 * half * (i + 0.5) / items.Count)));
                }
                // Saved angles outside the field of view are pinned to the nearest edge of the
                // wedge.
                frac = Math.Max(-half, Math.Min(half, frac));
                // A bar is drawn at 62% of an equal slice, with a minimum of 0.06 rad; e.g. 176°
                // split over 4 bars gives a 44° slice and a 27.3° bar.
                double span = Math.Max(0.06, 2.0 * half / Math.Max(1, items.Count) * 0.62);
                Point p0 = onArc(frac - span / 2.0, R);
                Point p1 = onArc(frac + span / 2.0, R);
                Line stroke = new Line
                {
                    X1 = p0.X,
                    Y1 = p0.Y,
                    X2 = p1.X,
                    Y2 = p1.Y,
                    Stroke = new SolidColorBrush(Color.FromArgb(235, it.Core.R, it.Core.G, it.Core.B)),
                    StrokeThickness = 4,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    IsHitTestVisible = false
                };
                TourPlaceCanvas.Children.Add(stroke);
                Point face = onArc(frac, R);
                // Rotation is stored in degrees and added to the bar's angle. The 7 px tick points
                // inward toward the listener when the rotation is 0, showing the beam's direction.
                double beam = frac + (pl?.Rotation ?? 0.0) * Math.PI / 180.0;
                Point tip = new Point(face.X - Math.Sin(beam) * 7, face.Y + Math.Cos(beam) * 7);
                TourPlaceCanvas.Children.Add(new Line
                {
                    X1 = face.X,
                    Y1 = face.Y,
                    X2 = tip.X,
                    Y2 = tip.Y,
                    Stroke = faint,
                    StrokeThickness = 1,
                    IsHitTestVisible = false
                });
            }

            // The readout uses the invariant culture, so its numbers format the same in every
            // locale.
            List<string> lines = new List<string>
            {
                string.Format(CultureInfo.InvariantCulture, "bars      {0} of {1} placed", placed, items.Count)
            };
            if (measured && shapes != null && shapes.Count > 0) lines.Add(string.Format(CultureInfo.InvariantCulture, "screens   {0} · measured", shapes.Count));
            lines.Add(string.Format(CultureInfo.InvariantCulture, "fov       {0}°", Math.Round(fov)));
            // The slice is the field of view divided evenly, to one decimal; e.g. 176° over 4 bars
            // gives 44°.
            if (items.Count > 0) lines.Add(string.Format(CultureInfo.InvariantCulture, "slice     {0}° each", Math.Round(fov / (double)items.Count, 1)));
            if (TourPlaceReadout != null) TourPlaceReadout.Text = string.Join("\n", lines);
            if (TourPlaceState != null)
            {
                // Three messages: no bars yet, all bars placed, or a count of the bars placed so
                // far.
                TourPlaceState.Text = items.Count == 0
                    ? "No light bars yet — step 1 connects them."
                    : placed >= items.Count
                        ? string.Format(CultureInfo.InvariantCulture, "{0} bars · {1}° field of view", items.Count, Math.Round(fov))
                        : string.Format(CultureInfo.InvariantCulture, "{0} of {1} bars placed · {2}° field of view", placed, items.Count, Math.Round(fov));
            }
        }

        // Working field of view as seen from this HUD.
        private double CurrentFovDeg()
        {
            // A value of 1 or less counts as unset. LightCast2 wins over Immersion, the default is
            // 176° and the cap is 359°.
            double f = _plugin?.Settings?.LightCast2?.Fov ?? 0;
            if (f <= 1) f = _plugin?.Settings?.Immersion?.Fov ?? 0;
            return (f <= 1) ? 176 : Math.Min(359, f);
        }

        // Angular fraction (0..1, 0.5 = dead ahead) of a unit around the listener, from its saved
        // position, or the engine's default layout when it has none yet.
        private double UnitFraction(string key)
        {
            PhysicalPlacement pl = _plugin.Settings.Placements?.FirstOrDefault((PhysicalPlacement p) => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
            if (pl != null && (Math.Abs(pl.X) > 1e-6 || Math.Abs(pl.Y) > 1e-6))
            {
                // Converts to degrees and centres on 0.5; e.g. 44° right with a 176° view gives
                // 0.5 + 0.25 = 0.75, passed through ClampUnit.
                double deg = Math.Atan2(pl.X, -pl.Y) * 180.0 / Math.PI;
                return ClampUnit(0.5 + deg / CurrentFovDeg());
            }

            return EngineDefaultFraction(key);
        }

        // Default fraction: the mean position of the unit's member zones, spread over ±60°.
        private double EngineDefaultFraction(string key)
        {
            if (_zones.Count == 0 || key == null) return 0.5;
            // Zones are ranked by EffectIndex, and their ranks spread evenly from -60° to +60°.
            List<RendaTro.Interop.RegionInfo> ordered = _zones.Values.Select((ZoneVisual z) => z.Info).OrderBy((RendaTro.Interop.RegionInfo r) => r.EffectIndex).ToList();
            int n = ordered.Count;
            // A group id stands for its members; any other key stands for itself alone.
            List<string> members = _plugin.Settings.Groups?.FirstOrDefault((SegmentGroup g) => string.Equals(g.Id, key, StringComparison.OrdinalIgnoreCase))?.Members ?? new List<string> { key };
            List<double> degs = new List<double>();
            for (int i = 0; i < n; i++)
            {
                if (members.Any((string m) => string.Equals(m, ordered[i].TargetId, StringComparison.OrdinalIgnoreCase)))
                {
                    // E.g. with 5 zones, a member at rank 3 gets f = 0.75, which is 30°. The mean
                    // over all members then gives 0.5 + 30/176 ≈ 0.67.
                    double f = ((n <= 1) ? 0.5 : ((double)i / (double)(n - 1)));
                    degs.Add(-60.0 + 120.0 * f);
                }
            }
            // A key that matches no zone points dead ahead.
            if (degs.Count == 0) return 0.5;
            double mean = degs.Average();
            return ClampUnit(0.5 + mean / CurrentFovDeg());
        }

        // Point a unit at an angular fraction (0..1 around the head), keeping its distance — a bar
        // must never decode to the listener's own position.
        private void SetUnitFraction(string key, double frac, bool persist = true)
        {
            PhysicalPlacement pl = _plugin.Settings.Placements?.FirstOrDefault((PhysicalPlacement p) => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
            // A unit with no placement starts from (0, -0.6), which is 0.6 straight ahead.
            double dx = pl?.X ?? 0.0;
            double dy = pl?.Y ?? (-0.6);
            double r = Math.Sqrt(dx * dx + dy * dy);
            // A distance under 0.2 is reset to 0.6.
            if (r < 0.2) r = 0.6;
            // This inverts UnitFraction. E.g. 0.75 with a 176° view gives 44°, and at distance 0.6
            // that saves X ≈ 0.417 and Y ≈ -0.432.
            double rad = (ClampUnit(frac) - 0.5) * CurrentFovDeg() * Math.PI / 180.0;
            // Each coordinate is clamped to -1..1 before saving.
            SavePlacement(key, Math.Max(-1.0, Math.Min(1.0, r * Math.Sin(rad))), Math.Max(-1.0, Math.Min(1.0, (-r) * Math.Cos(rad))), persist);
        }

        private double UnitWidthDeg(string key)
        {
            PhysicalPlacement pl = _plugin.Settings.Placements?.FirstOrDefault((PhysicalPlacement p) => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
            // A width of 0 or less falls back to the LightCast2 spread, then to 25°.
            if (pl != null && pl.WidthDeg > 0) return pl.WidthDeg;
            double s = _plugin.Settings?.LightCast2?.Spread ?? 0;
            return ((s > 0) ? s : 25.0);
        }

        private void SetUnitWidthDeg(string key, double deg, bool persist = true)
        {
            PhysicalPlacement pl = _plugin.Settings.Placements?.FirstOrDefault((PhysicalPlacement p) => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
            if (pl == null)
            {
                // With no placement yet, the current fraction is saved first and the list is
                // searched again; if still nothing is found, the width is dropped.
                SetUnitFraction(key, UnitFraction(key), persist);
                pl = _plugin.Settings.Placements?.FirstOrDefault((PhysicalPlacement p) => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
                if (pl == null) return;
            }
            // The width is clamped to 4..120 degrees.
            pl.WidthDeg = Math.Max(4.0, Math.Min(120.0, deg));
            if (persist) _plugin.PersistPlacements();
        }

        private string ScreenUnitLabel(string key)
        {
            if (key == null) return string.Empty;
            var item = BuildPlaceables().FirstOrDefault((x) => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            // An unknown key gets a default tuple with a null Label, so the label comes from
            // Label(key) instead.
            if (!string.IsNullOrEmpty(item.Label)) return item.Label;
            return Label(key);
        }

        // Switch step 2 between the screen view and the room view.
        private void PlaceView_Changed(object sender, RoutedEventArgs e)
        {
            if (ScreenViewPanel == null || RoomViewPanel == null) return;
            // IsChecked can be null; only true selects the screen view.
            bool screen = PlaceViewScreenSeg?.IsChecked == true;
            ScreenViewPanel.Visibility = (screen ? Visibility.Visible : Visibility.Collapsed);
            RoomViewPanel.Visibility = (screen ? Visibility.Collapsed : Visibility.Visible);
            if (ScreenLightsPanel != null) ScreenLightsPanel.Visibility = (screen ? Visibility.Visible : Visibility.Collapsed);
            // The room-only footnote is hidden in screen mode.
            if (PhysicalHint != null) PhysicalHint.Visibility = (screen ? Visibility.Collapsed : Visibility.Visible);
            if (screen)
            {
                // The screen view rebuilds its zones and its light list; the room view rebuilds
                // only the pucks.
                RebuildScreenView();
                RebuildScreenLightsList();
            }
            else
            {
                RebuildPucks();
            }
        }

        // Re-layout the screen view whenever one of its canvases resizes.
        private void ScreenZoneCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RebuildScreenView();
        }

        private void ScreenRailCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RebuildScreenView();
        }

        // Pull the latest preview frame and paint it; skipped while the screen view is hidden.
        private void UpdateScreenFrame()
        {
            if (ScreenFrameImage == null || ScreenViewPanel == null || ScreenViewPanel.Visibility != Visibility.Visible) return;
            byte[] img;
            int w;
            int h;
            // A frame is used only when the copy succeeds with positive dimensions.
            if (_plugin.SimuLight.TryCopyPreviewFrame(480, out img, out w, out h) && w > 0 && h > 0)
            {
                // The bitmap is reused across frames and replaced, then re-fitted, only when the
                // frame size changes.
                if (_screenBmp == null || _screenBmp.PixelWidth != w || _screenBmp.PixelHeight != h)
                {
                    _screenBmp = new WriteableBitmap(w, h, 96.0, 96.0, PixelFormats.Bgra32, null);
                    FitScreenFrame();
                }
                // The stride is 4 bytes per Bgra32 pixel; e.g. a 640-pixel-wide frame uses 2560
                // bytes per row.
                _screenBmp.WritePixels(new Int32Rect(0, 0, w, h), img, w * 4, 0);
                ScreenFrameImage.Source = _screenBmp;
                ScreenNoFrameText.Visibility = Visibility.Collapsed;
            }
            else if (ScreenFrameImage.Source == null)
            {
                ScreenNoFrameText.Visibility = Visibility.Visible;
            }
        }
    }
}
