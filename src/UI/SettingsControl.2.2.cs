/*
 * Builds the welcome tour's interactive parts and the preset chip rows in code: screen tiles that
 * switch the capture source, preset chips with small drawn glyphs, step navigation, mirroring of
 * the tour sliders into the main Ambience sliders, and a top-down sketch of light bars across the
 * field of view. Each builder clears its panel or canvas and re-adds every child. Click handlers
 * read the clicked element's Tag (a screen id, a preset name or a step number), act on it, then
 * rebuild their row so the highlighting follows the new settings. Both TourGo and FinishWelcome
 * call CommitTourScreenPick and StopTestHold before they change what is shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using RendaTro.Interop;
using RendaTro.UI;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        // --- Welcome tour: screen picker (step 2) ---

        private void BuildTourScreens()
        {
            // Returns quietly while the named panel field is still null, so this can run before
            // the layout is loaded.
            if (TourScreensPanel == null)
            {
                return;
            }
            // When BuildTourScreenMap returns true, the flat tile list below is skipped entirely.
            if (BuildTourScreenMap())
            {
                return;
            }
            // Clearing first means repeated calls replace the tiles instead of appending
            // duplicates.
            TourScreensPanel.Children.Clear();
            // FindResource throws if the key is missing, so "RafAccent" must resolve from this
            // control's resources.
            Brush accent = (Brush)FindResource("RafAccent");
            SolidColorBrush line = new SolidColorBrush(Color.FromRgb(42, 50, 61));
            foreach (CaptureSourceInfo source in _captureSources)
            {
                // The "ALL" entry is matched case-insensitively and never gets a tile.
                if (string.Equals(source.Id, "ALL", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Tag carries the source id that TourScreen_Click reads back. The current source
                // gets a 2px accent border, a translucent warm fill, bold text and a check mark. A
                // null Label falls back to "Screen " plus the id.
                Border tile = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(18, 12, 18, 12),
                    Margin = new Thickness(0, 0, 10, 10),
                    MinWidth = 100,
                    Cursor = Cursors.Hand,
                    Tag = source.Id,
                    Background = source.IsCurrent
                        ? new SolidColorBrush(Color.FromArgb(34, 233, 162, 74))
                        : new SolidColorBrush(Color.FromRgb(22, 27, 34)),
                    BorderBrush = source.IsCurrent ? accent : line,
                    BorderThickness = new Thickness(source.IsCurrent ? 2 : 1),
                    ToolTip = source.IsCurrent ? "This is the captured screen." : "Click to capture this screen instead.",
                    Child = new TextBlock
                    {
                        Text = (source.Label ?? "Screen " + source.Id) + (source.IsCurrent ? " ✓" : ""),
                        FontSize = 12.5,
                        FontWeight = source.IsCurrent ? FontWeights.Bold : FontWeights.Normal,
                        Foreground = source.IsCurrent
                            ? new SolidColorBrush(Color.FromRgb(232, 235, 239))
                            : new SolidColorBrush(Color.FromRgb(150, 160, 172)),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                };
                tile.MouseLeftButtonUp += TourScreen_Click;
                // Only non-current tiles get hover feedback; the current tile keeps its accent
                // border. Both lambdas share the accent and line brushes captured above.
                if (!source.IsCurrent)
                {
                    tile.MouseEnter += (s, _) => ((Border)s).BorderBrush = accent;
                    tile.MouseLeave += (s, _) => ((Border)s).BorderBrush = line;
                }
                TourScreensPanel.Children.Add(tile);
            }
        }

        private void TourScreen_Click(object sender, MouseButtonEventArgs e)
        {
            // The id comes from the tile's Tag; an element without a string Tag is ignored.
            string id = (sender as FrameworkElement)?.Tag as string;
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            // SetCaptureSource reports success as a bool. On success the switch time is stored in
            // _tourCaptureSwitchUtc.
            if (_plugin.SimuLight.SetCaptureSource(id))
            {
                _tourCaptureSwitchUtc = DateTime.UtcNow;
                if (TourCaptureText != null)
                {
                    TourCaptureText.Text = "Switching capture — SimHub is rebuilding its capture engine (a few seconds)…";
                }
            }
            else if (TourCaptureText != null)
            {
                // On failure the message includes CaptureSourceStatus.
                TourCaptureText.Text = "Couldn't switch capture source (" + _plugin.SimuLight.CaptureSourceStatus + ").";
            }
            // RefreshCaptureSources runs before BuildTourScreens, which reads _captureSources, so
            // the tiles are redrawn after the refresh.
            RefreshCaptureSources();
            BuildTourScreens();
        }

        // --- Preset chips ---

        private static Color PresetTint(string name)
        {
            // The five built-in names are matched case-insensitively. Any other name, including
            // custom presets and null, gets the shared blue tint at the end.
            if (Eq(name, "Night race"))
            {
                return Color.FromRgb(43, 76, 155);
            }
            if (Eq(name, "Day race"))
            {
                return Color.FromRgb(233, 162, 74);
            }
            if (Eq(name, "Endurance"))
            {
                return Color.FromRgb(138, 95, 142);
            }
            if (Eq(name, "Rally"))
            {
                return Color.FromRgb(196, 86, 107);
            }
            if (Eq(name, "Default"))
            {
                return Color.FromRgb(135, 144, 160);
            }
            return Color.FromRgb(94, 111, 168);
        }

        private static bool Eq(string a, string b)
        {
            // The static string.Equals accepts null on either side, so a null name simply fails to
            // match.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static UIElement PresetGlyph(string name, Brush ink)
        {
            // A 24x24 canvas that is not hit-testable, so clicks pass through to the chip that
            // hosts it.
            Canvas box = new Canvas { Width = 24, Height = 24, IsHitTestVisible = false };

            // Geometry.Parse reads path mini-language strings. Filled paths use ink as fill;
            // Stroked paths use ink as a round-capped stroke.
            System.Windows.Shapes.Path Filled(string data)
            {
                return new System.Windows.Shapes.Path { Data = Geometry.Parse(data), Fill = ink };
            }

            System.Windows.Shapes.Path Stroked(string data, double thickness)
            {
                return new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(data),
                    Stroke = ink,
                    StrokeThickness = thickness,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };
            }

            void Add(UIElement element)
            {
                box.Children.Add(element);
            }

            // Place positions an element by its top-left corner, so callers subtract half the
            // element's size to centre it.
            void Place(UIElement element, double left, double top)
            {
                Canvas.SetLeft(element, left);
                Canvas.SetTop(element, top);
                box.Children.Add(element);
            }

            if (Eq(name, "Night race"))
            {
                // A crescent made from two arcs, plus a four-pointed star to its right.
                Add(Filled("M 16.4,4.6 A 8,8 0 1 0 16.4,19.4 A 6.4,6.4 0 1 1 16.4,4.6 Z"));
                Add(Filled("M 18.6,6.2 L 19.5,8.4 L 21.7,9.3 L 19.5,10.2 L 18.6,12.4 L 17.7,10.2 L 15.5,9.3 L 17.7,8.4 Z"));
                return box;
            }
            if (Eq(name, "Day race"))
            {
                // A 9-unit disc at (7.5, 7.5), which centres it on (12, 12).
                Place(new Ellipse { Width = 9, Height = 9, Fill = ink }, 7.5, 7.5);
                for (int ray = 0; ray < 8; ray++)
                {
                    // Eight rays, 45° apart, each running from radius 7.6 to 10.4. Ray 0 at angle
                    // 0 runs from (19.60, 12.00) to (22.40, 12.00).
                    double angle = ray * Math.PI / 4;
                    double x1 = 12 + Math.Cos(angle) * 7.6;
                    double y1 = 12 + Math.Sin(angle) * 7.6;
                    double x2 = 12 + Math.Cos(angle) * 10.4;
                    double y2 = 12 + Math.Sin(angle) * 10.4;
                    // InvariantCulture keeps '.' as the decimal point. Under a culture with comma
                    // decimals, Geometry.Parse would misread the numbers.
                    Add(Stroked(string.Format(CultureInfo.InvariantCulture, "M {0:F2},{1:F2} L {2:F2},{3:F2}", x1, y1, x2, y2), 1.8));
                }
                return box;
            }
            if (Eq(name, "Endurance"))
            {
                // An outlined 15-unit circle centred on (12, 14), with a bent two-segment stroke
                // inside it and a short bar and stem above it.
                Place(new Ellipse { Width = 15, Height = 15, Stroke = ink, StrokeThickness = 1.8 }, 4.5, 6.5);
                Add(Stroked("M 12,10.5 L 12,14 L 14.6,15.4", 1.8));
                Add(Stroked("M 9.6,3.6 L 14.4,3.6", 1.8));
                Add(Stroked("M 12,3.6 L 12,6.4", 1.8));
                return box;
            }
            if (Eq(name, "Rally"))
            {
                // A filled jagged polygon standing on a horizontal base stroke.
                Add(Filled("M 2.4,17.4 L 8.6,7.2 L 13.2,14.8 L 15.4,11.4 L 21.6,17.4 Z"));
                Add(Stroked("M 3.2,20.4 L 20.8,20.4", 1.8));
                return box;
            }
            if (Eq(name, "Default"))
            {
                // An outlined circle centred on (12, 12). The filled path arcs from its top to its
                // bottom through the right side and closes straight back, filling the right half.
                Place(new Ellipse { Width = 15, Height = 15, Stroke = ink, StrokeThickness = 1.8 }, 4.5, 4.5);
                Add(Filled("M 12,4.5 A 7.5,7.5 0 0 1 12,19.5 Z"));
                return box;
            }
            // Custom presets: a little mixer (three faders with knobs).
            Add(Stroked("M 4.4,7.2 L 19.6,7.2", 1.8));
            Add(Stroked("M 4.4,12 L 19.6,12", 1.8));
            Add(Stroked("M 4.4,16.8 L 19.6,16.8", 1.8));
            // Knob centres sit on the three fader lines. Place receives each centre minus the 2.6
            // radius; for example (9, 7.2) is placed at (6.4, 4.6).
            foreach ((double x, double y) in new[] { (9d, 7.2), (15d, 12d), (7.5, 16.8) })
            {
                Place(new Ellipse { Width = 5.2, Height = 5.2, Fill = ink }, x - 2.6, y - 2.6);
            }
            return box;
        }

        /// <summary>
        /// "on" marks the active preset. It raises the tint alpha of the icon gradient (110/30
        /// instead of 60/18) and of the icon border (136 instead of 68), whitens the glyph and
        /// label, and adds an accent glow.
        /// </summary>
        private Border BuildPresetChip(string name, bool on, MouseButtonEventHandler click)
        {
            Color tint = PresetTint(name);
            // "RafAccentColor" must resolve to a Color resource; FindResource throws on a missing
            // key, and the cast fails for any other type.
            Color accent = (Color)FindResource("RafAccentColor");
            Color edge = Color.FromRgb(36, 42, 54);

            // A lit chip gets the accent colour at alpha 34; an unlit chip gets the same dark fill
            // the screen tiles use.
            Brush ChipBackground(bool lit)
            {
                return lit
                    ? new SolidColorBrush(Color.FromArgb(34, accent.R, accent.G, accent.B))
                    : new SolidColorBrush(Color.FromRgb(22, 27, 34));
            }

            Grid icon = new Grid { Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Center };
            icon.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Background = new RadialGradientBrush(
                    Color.FromArgb(on ? (byte)110 : (byte)60, tint.R, tint.G, tint.B),
                    Color.FromArgb(on ? (byte)30 : (byte)18, tint.R, tint.G, tint.B))
                {
                    GradientOrigin = new Point(0.36, 0.3),
                    Center = new Point(0.5, 0.5)
                },
                BorderBrush = new SolidColorBrush(Color.FromArgb(on ? (byte)136 : (byte)68, tint.R, tint.G, tint.B))
            });
            // PresetGlyph always returns a Canvas, so the casts to FrameworkElement below hold. An
            // unlit glyph is drawn in the preset's tint at alpha 224.
            UIElement glyph = PresetGlyph(name, new SolidColorBrush(on ? Color.FromRgb(233, 235, 240) : Color.FromArgb(224, tint.R, tint.G, tint.B)));
            ((FrameworkElement)glyph).HorizontalAlignment = HorizontalAlignment.Center;
            ((FrameworkElement)glyph).VerticalAlignment = VerticalAlignment.Center;
            icon.Children.Add(glyph);

            TextBlock label = new TextBlock
            {
                Text = name,
                FontSize = 14,
                FontWeight = FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(9, 0, 2, 0),
                Foreground = new SolidColorBrush(on ? Color.FromRgb(233, 235, 240) : Color.FromRgb(174, 182, 196))
            };
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(icon);
            row.Children.Add(label);

            // Tag holds the preset name that LookPreset_Click and TourPreset_Click read back.
            Border chip = new Border
            {
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 6, 16, 6),
                Margin = new Thickness(0, 0, 8, 8),
                Cursor = Cursors.Hand,
                Tag = name,
                Background = ChipBackground(on)
            };
            chip.BorderBrush = new SolidColorBrush(on ? accent : edge);
            chip.Child = row;
            chip.ToolTip = on ? "“" + name + "” is the look you're running." : "Apply “" + name + "” — the four dials move with it.";
            // The zero-depth drop shadow acts as a glow around the active chip only.
            chip.Effect = on
                ? new DropShadowEffect { Color = accent, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.34 }
                : null;
            chip.MouseLeftButtonUp += click;
            // Hover handlers are added only to inactive chips. They capture the chip variable
            // instead of casting the sender.
            if (!on)
            {
                chip.MouseEnter += (s, _) => chip.BorderBrush = new SolidColorBrush(accent);
                chip.MouseLeave += (s, _) => chip.BorderBrush = new SolidColorBrush(edge);
            }
            return chip;
        }

        private void BuildPresetChipRow(WrapPanel panel, MouseButtonEventHandler click)
        {
            if (panel == null)
            {
                return;
            }
            // Built-in presets come first and custom presets follow; a null custom list counts as
            // empty. Every chip whose name equals ActivePresetName ignoring case is lit, so a
            // custom preset sharing a built-in's name lights both chips.
            panel.Children.Clear();
            string active = _plugin.Settings.ActivePresetName;
            List<string> names = Preset.BuiltIns().Select(p => p.Name).ToList();
            names.AddRange((_plugin.Settings.CustomPresets ?? new List<Preset>()).Select(p => p.Name));
            foreach (string presetName in names)
            {
                panel.Children.Add(BuildPresetChip(presetName, Eq(presetName, active), click));
            }
        }

        private void BuildTourPresets()
        {
            // Rebuilds the tour row unconditionally, unlike the cached rebuild used for the Look
            // row.
            BuildPresetChipRow(TourPresetsPanel, TourPreset_Click);
        }

        // Rebuilt only when the active preset or the list of names changes.
        private void RebuildLookPresetsIfChanged()
        {
            if (LookPresetsPanel == null)
            {
                return;
            }
            IEnumerable<string> names = Preset.BuiltIns().Select(p => p.Name)
                .Concat((_plugin.Settings.CustomPresets ?? new List<Preset>()).Select(p => p.Name));
            string key = _plugin.Settings.ActivePresetName + "\u0001" + string.Join("\u0002", names);
            // An unchanged key means the chips already match the settings, and the rebuild is
            // skipped.
            if (string.Equals(key, _lookPresetChipKey, StringComparison.Ordinal))
            {
                return;
            }
            _lookPresetChipKey = key;
            BuildPresetChipRow(LookPresetsPanel, LookPreset_Click);
        }

        private void LookPreset_Click(object sender, MouseButtonEventArgs e)
        {
            string presetName = (sender as FrameworkElement)?.Tag as string;
            if (string.IsNullOrEmpty(presetName))
            {
                return;
            }
            // The hint changes only when ApplyPresetNamed succeeds; a failed apply leaves the old
            // text in place.
            if (ApplyPresetNamed(presetName) && PresetHint != null)
            {
                PresetHint.Text = "“" + presetName + "” applied — the four dials moved with it.";
            }
            // Clearing the cached key forces the rebuild even when the key is unchanged, for
            // example when the running preset is clicked again.
            _lookPresetChipKey = null;
            RebuildLookPresetsIfChanged();
        }

        private void TourPreset_Click(object sender, MouseButtonEventArgs e)
        {
            string presetName = (sender as FrameworkElement)?.Tag as string;
            if (string.IsNullOrEmpty(presetName))
            {
                return;
            }
            bool applied = ApplyPresetNamed(presetName);
            if (TourPresetHint != null)
            {
                // Unlike the Look row, the tour always rewrites its hint, including a message when
                // no preset has that name.
                TourPresetHint.Text = applied
                    ? "“" + presetName + "” applied — the four dials above moved with it."
                    : "Couldn't find a preset called “" + presetName + "”.";
            }
            BuildTourPresets();
        }

        // --- Welcome tour navigation ---

        private void WelcomeForkNew_Click(object sender, MouseButtonEventArgs e)
        {
            // The new-user fork starts the tour at step 1; the returning-user fork closes the
            // welcome.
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
            // Tag holds the target step as a string; a missing or non-numeric Tag does nothing.
            if (int.TryParse((sender as FrameworkElement)?.Tag as string, out int step))
            {
                TourGo(step);
            }
        }

        private void TourNext_Click(object sender, MouseButtonEventArgs e)
        {
            if (int.TryParse((sender as FrameworkElement)?.Tag as string, out int step))
            {
                TourGo(step);
            }
        }

        private void TourFinish_Click(object sender, MouseButtonEventArgs e)
        {
            FinishWelcome();
        }

        // Stepping is a visibility swap on the four step grids plus a restyle of the pills.
        private void TourGo(int step)
        {
            if (TourPanel == null)
            {
                return;
            }
            // A pending screen pick is committed and any test hold is stopped before the step
            // changes.
            CommitTourScreenPick();
            StopTestHold();
            WelcomePanel.Visibility = Visibility.Collapsed;
            TourPanel.Visibility = Visibility.Visible;

            // Steps are 1-based: step n shows TourStep{n} and collapses the rest. A step outside
            // 1..4 collapses all four grids.
            Grid[] steps = { TourStep1, TourStep2, TourStep3, TourStep4 };
            for (int i = 0; i < steps.Length; i++)
            {
                if (steps[i] != null)
                {
                    steps[i].Visibility = i + 1 == step ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            Border[] pills = { TourPill1, TourPill2, TourPill3, TourPill4 };
            TextBlock[] pillTexts = { TourPillText1, TourPillText2, TourPillText3, TourPillText4 };
            Brush current = (Brush)FindResource("RafAccent");
            // Done pills use a cream foreground; their text opacity of 0.6 below does the dimming,
            // not this brush.
            SolidColorBrush done = new SolidColorBrush(Color.FromRgb(242, 233, 220)) { Opacity = 1 };
            Brush upcoming = (Brush)FindResource("RafLabel");
            for (int i = 0; i < pills.Length; i++)
            {
                if (pills[i] == null)
                {
                    continue;
                }
                bool isCurrent = i + 1 == step;
                bool isDone = i + 1 < step;
                pills[i].Background = Brushes.Transparent;
                pills[i].BorderBrush = Brushes.Transparent;
                if (pillTexts[i] != null)
                {
                    // Each pill's text is styled from its position relative to the step: current,
                    // done (earlier) or upcoming (later).
                    pillTexts[i].Foreground = isCurrent ? current : isDone ? done : upcoming;
                    pillTexts[i].Opacity = isDone ? 0.6 : 1;
                }
            }

            // Step 2 redraws the screen tiles, and step 3 first copies the main slider values into
            // the tour sliders and then rebuilds the preset chips.
            if (step == 2)
            {
                BuildTourScreens();
            }
            if (step == 3)
            {
                SyncTourEssFromEss();
                BuildTourPresets();
            }
            UpdateSetupChecklist();
            // The fade runs last, after the visible step's content has been rebuilt.
            for (int i = 0; i < steps.Length; i++)
            {
                if (i + 1 == step)
                {
                    FadeIn(steps[i]);
                }
            }
        }

        private void FinishWelcome()
        {
            CommitTourScreenPick();
            StopTestHold();
            if (WelcomeOverlay != null)
            {
                WelcomeOverlay.Visibility = Visibility.Collapsed;
            }
            // Settings are saved only the first time the welcome is finished, so later closes
            // write nothing.
            if (!_plugin.Settings.WelcomeSeen)
            {
                _plugin.Settings.WelcomeSeen = true;
                _plugin.SaveSettings();
            }
        }

        // The tour's four sliders drive the real Ambience sliders.
        private void TourEss_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The flag blocks re-entry while values are copied. Setting the main sliders can raise
            // their own change handlers, and any of them that checks this flag returns early.
            if (_syncingTourEss)
            {
                return;
            }
            _syncingTourEss = true;
            // The pairs are TourEssB→Brightness, TourEssR→Richness, TourEssS→Sensitivity and
            // TourEssM→Smoothing. Each is copied only when both sliders exist.
            if (EssBrightnessSlider != null && TourEssB != null)
            {
                EssBrightnessSlider.Value = TourEssB.Value;
            }
            if (EssRichnessSlider != null && TourEssR != null)
            {
                EssRichnessSlider.Value = TourEssR.Value;
            }
            if (EssSensitivitySlider != null && TourEssS != null)
            {
                EssSensitivitySlider.Value = TourEssS.Value;
            }
            if (EssSmoothingSlider != null && TourEssM != null)
            {
                EssSmoothingSlider.Value = TourEssM.Value;
            }
            _syncingTourEss = false;
            UpdateTourEssValueLabels();
        }

        // --- Welcome tour: placement preview (step 4) ---

        private void TourPlaceCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The sketch depends on ActualWidth and ActualHeight, so it is redrawn whenever the
            // canvas resizes.
            BuildTourPlacement();
        }

        private void TourAutoAlign_Click(object sender, MouseButtonEventArgs e)
        {
            // Reuses the main AutoAlign_Click handler with a fresh RoutedEventArgs, then redraws
            // with the new placements.
            AutoAlign_Click(sender, new RoutedEventArgs());
            BuildTourPlacement();
        }

        private void BuildTourPlacement()
        {
            if (TourPlaceCanvas == null || _plugin?.Settings == null)
            {
                return;
            }
            // The canvas is cleared before the size check, so a canvas of 1px or less in either
            // dimension is left empty.
            TourPlaceCanvas.Children.Clear();
            double width = TourPlaceCanvas.ActualWidth;
            double height = TourPlaceCanvas.ActualHeight;
            if (width <= 1 || height <= 1)
            {
                return;
            }
            double cx = width / 2;
            // The seat sits at 86% of the height, so the arc opens upward. In OnArc, angle 0
            // points straight up and positive angles lean right.
            double cy = height * 0.86;

            Point OnArc(double angle, double arcRadius)
            {
                return new Point(cx + Math.Sin(angle) * arcRadius, cy - Math.Cos(angle) * arcRadius);
            }

            // For a 400x200 canvas: cx = 200, cy = 172, and radius = min(184, 144) = 144.
            double radius = Math.Min(cx - 16, height * 0.72);
            if (radius <= 4)
            {
                return;
            }
            SolidColorBrush muted = new SolidColorBrush(Color.FromRgb(135, 144, 160));
            Color fieldTint = Color.FromRgb(43, 76, 155);

            // Measured screen geometry supplies the field of view first, then Immersion.Fov, then
            // 176°. CurrentFovDeg instead prefers LightCast2.Fov.
            bool measured = TryBuildScreenGeometry(out List<Point[]> screens, out double fov, out _, out _);
            if (!measured || fov <= 1)
            {
                fov = _plugin.Settings.Immersion?.Fov ?? 0d;
                if (fov <= 1)
                {
                    fov = 176;
                }
            }
            // The angle is capped at 179° and halved into radians: 176° gives 88°, about 1.536
            // rad.
            double half = Math.Min(179, fov) / 2 * Math.PI / 180;

            // Field of view wedge and its rim.
            Polygon field = new Polygon
            {
                Fill = new SolidColorBrush(Color.FromArgb(30, fieldTint.R, fieldTint.G, fieldTint.B)),
                IsHitTestVisible = false
            };
            field.Points.Add(new Point(cx, cy));
            // Steps of half/24 give about 48 segments across the wedge, with a 0.02 rad minimum.
            // The 1e-6 slack keeps the final point despite floating-point drift.
            for (double a = -half; a <= half + 1e-6; a += Math.Max(0.02, half / 24))
            {
                field.Points.Add(OnArc(a, radius));
            }
            TourPlaceCanvas.Children.Add(field);

            Polyline rim = new Polyline
            {
                Stroke = new SolidColorBrush(Color.FromRgb(94, 111, 168)),
                StrokeThickness = 1.5,
                IsHitTestVisible = false
            };
            for (double a = -half; a <= half + 1e-6; a += Math.Max(0.02, half / 24))
            {
                rim.Points.Add(OnArc(a, radius));
            }
            TourPlaceCanvas.Children.Add(rim);

            // The driver's seat.
            Ellipse seat = new Ellipse
            {
                Width = 11,
                Height = 11,
                Stroke = muted,
                StrokeThickness = 1.2,
                Fill = new SolidColorBrush(Color.FromRgb(18, 21, 28)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(seat, cx - 5.5);
            Canvas.SetTop(seat, cy - 5.5);
            TourPlaceCanvas.Children.Add(seat);

            var placeables = BuildPlaceables();
            int placed = 0;
            for (int i = 0; i < placeables.Count; i++)
            {
                var bar = placeables[i];
                // A placement counts only when its Key matches ignoring case and X or Y is
                // nonzero; an all-zero placement is treated as unplaced.
                PhysicalPlacement placement = _plugin.Settings.Placements?.FirstOrDefault(
                    x => string.Equals(x.Key, bar.Item1, StringComparison.OrdinalIgnoreCase));
                double angle;
                if (placement != null && (Math.Abs(placement.X) > 1e-6 || Math.Abs(placement.Y) > 1e-6))
                {
                    // atan2(X, -Y) maps straight ahead (X = 0, Y = -1) to 0 and directly right (X
                    // = 1, Y = 0) to +90°.
                    angle = Math.Atan2(placement.X, -placement.Y);
                    placed++;
                }
                else
                {
                    // Unplaced bars are spread evenly across the field of view.
                    angle = placeables.Count <= 1 ? 0 : -half + 2 * half * (i + 0.5) / placeables.Count;
                }
                angle = Math.Max(-half, Math.Min(half, angle));
                // Each bar spans 62% of its equal share of the wedge, at least 0.06 rad. With 4
                // bars and half = 1.536, that is 2·1.536/4·0.62 ≈ 0.476 rad.
                double span = Math.Max(0.06, 2 * half / Math.Max(1, placeables.Count) * 0.62);
                Point from = OnArc(angle - span / 2, radius);
                Point to = OnArc(angle + span / 2, radius);
                TourPlaceCanvas.Children.Add(new Line
                {
                    X1 = from.X,
                    Y1 = from.Y,
                    X2 = to.X,
                    Y2 = to.Y,
                    Stroke = new SolidColorBrush(Color.FromArgb(235, bar.Item3.R, bar.Item3.G, bar.Item3.B)),
                    StrokeThickness = 4,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    IsHitTestVisible = false
                });

                // A short tick showing which way the bar faces.
                Point mid = OnArc(angle, radius);
                double facing = angle + (placement?.Rotation ?? 0d) * Math.PI / 180;
                // With zero Rotation the 7px tick points from the arc back toward the seat;
                // Rotation in degrees turns it.
                Point tip = new Point(mid.X - Math.Sin(facing) * 7, mid.Y + Math.Cos(facing) * 7);
                TourPlaceCanvas.Children.Add(new Line
                {
                    X1 = mid.X,
                    Y1 = mid.Y,
                    X2 = tip.X,
                    Y2 = tip.Y,
                    Stroke = muted,
                    StrokeThickness = 1,
                    IsHitTestVisible = false
                });
            }

            // Readout lines are joined with newlines. The "screens" line appears only for measured
            // geometry, and "slice" divides the field of view evenly (176° over 4 bars gives 44°).
            List<string> readout = new List<string>
            {
                string.Format(CultureInfo.InvariantCulture, "bars      {0} of {1} placed", placed, placeables.Count)
            };
            if (measured && screens != null && screens.Count > 0)
            {
                readout.Add(string.Format(CultureInfo.InvariantCulture, "screens   {0} · measured", screens.Count));
            }
            readout.Add(string.Format(CultureInfo.InvariantCulture, "fov       {0}°", Math.Round(fov)));
            if (placeables.Count > 0)
            {
                readout.Add(string.Format(CultureInfo.InvariantCulture, "slice     {0}° each", Math.Round(fov / placeables.Count, 1)));
            }
            if (TourPlaceReadout != null)
            {
                TourPlaceReadout.Text = string.Join("\n", readout);
            }
            if (TourPlaceState != null)
            {
                // The status text covers three cases: no bars, all bars placed, or only some
                // placed.
                TourPlaceState.Text = placeables.Count == 0
                    ? "No light bars yet — step 1 connects them."
                    : placed >= placeables.Count
                        ? string.Format(CultureInfo.InvariantCulture, "{0} bars · {1}° field of view", placeables.Count, Math.Round(fov))
                        : string.Format(CultureInfo.InvariantCulture, "{0} of {1} bars placed · {2}° field of view", placed, placeables.Count, Math.Round(fov));
            }
        }

        private double CurrentFovDeg()
        {
            // Uses LightCast2.Fov, then Immersion.Fov, and values of 1 or less count as unset. The
            // result is capped at 359°, with 176° as the default.
            double fov = _plugin?.Settings?.LightCast2?.Fov ?? 0d;
            if (fov <= 1)
            {
                fov = _plugin?.Settings?.Immersion?.Fov ?? 0d;
            }
            if (fov > 1)
            {
                return Math.Min(359, fov);
            }
            return 176;
        }

        // Where a bar sits across the field of view, 0..1 from left to right.
        private double UnitFraction(string key)
        {
            PhysicalPlacement placement = _plugin.Settings.Placements?.FirstOrDefault(
                p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
            // A placed bar's angle from straight ahead is turned into a fraction of the field of
            // view around the centre 0.5. X = 1, Y = -1 gives 45°, which under 180° gives 0.75
            // before ClampUnit. Unplaced bars use EngineDefaultFraction.
            if (placement != null && (Math.Abs(placement.X) > 1e-6 || Math.Abs(placement.Y) > 1e-6))
            {
                double degrees = Math.Atan2(placement.X, -placement.Y) * 180 / Math.PI;
                return ClampUnit(0.5 + degrees / CurrentFovDeg());
            }
            return EngineDefaultFraction(key);
        }
    }

}
