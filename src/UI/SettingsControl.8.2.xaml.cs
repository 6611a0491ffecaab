/*
 * Turns physical screen measurements into a field-of-view for FovSlider, forwards the immersion
 * sliders to the plugin settings and its light driver, and draws the room view, where each light
 * or group is a draggable puck with an aim cone. TryBuildScreenGeometry and FovCompute_Click work
 * in the same top-down frame: the eye is at the origin, +Y points toward the screen, and a flat,
 * three-panel or curved layout gives two edge points. RebuildPucks turns BuildPlaceables into
 * canvas visuals stored in _pucks. PositionPucks places them from normalized coordinates and ends
 * with RedrawPuckAims, which removes every cone held in _aimDecor and draws it again. The canvas
 * size is cached in _physW/_physH by PhysicalCanvas_SizeChanged, and the positioning methods skip
 * their work until both are positive.
 */
using RendaTro.Interop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Whenever the view is computed from the calculator's inputs, apply the number to the FOV
        /// slider, clamped to its range.
        /// </summary>
        private void AutoApplyComputedFov()
        {
            // Bails out until _fovCarryReady is set, and while _syncingFov is set; both flags are
            // kept outside this method.
            if (!_fovCarryReady || _syncingFov)
            {
                return;
            }
            List<Point[]> panels;
            double fovDeg;
            Point edgeL, edgeR;
            // Any missing, non-positive or out-of-range input leaves the slider unchanged with no
            // message, unlike FovCompute_Click, which explains the problem.
            if (!TryBuildScreenGeometry(out panels, out fovDeg, out edgeL, out edgeR))
            {
                return;
            }
            // Clamps into the slider's range; with a Minimum of 30 and a Maximum of 120, for
            // example, a computed 138.3° is applied as 120.
            double applied = Math.Max(FovSlider.Minimum, Math.Min(FovSlider.Maximum, fovDeg));
            // A difference under 0.05° counts as already applied, so repeated calls with unchanged
            // inputs leave the slider value and the result text alone.
            if (Math.Abs(FovSlider.Value - applied) < 0.05)
            {
                return;
            }
            FovSlider.Value = applied;
            if (FovCalcResult != null)
            {
                // Unlike the button path, this adds no clamp note and does not call SaveFovCalc.
                FovCalcResult.Text = string.Format("Computed FOV = {0:F1}° — applied {1:F1}° automatically.", fovDeg, applied);
            }
        }

        /// <summary>
        /// Build the screen straight from the FOV Calculator's inputs - width, viewing distance and
        /// arrangement.
        /// </summary>
        private bool TryBuildScreenGeometry(out List<Point[]> panels, out double fovDeg, out Point edgeL, out Point edgeR)
        {
            // All outputs are set before any early return, so a false result leaves an empty panel
            // list, zero FOV and default edge points.
            panels = new List<Point[]>();
            fovDeg = 0;
            edgeL = default(Point);
            edgeR = default(Point);
            double w, dist;
            if (FovWidthBox == null || !TryPositive(FovWidthBox, out w) || !TryPositive(FovDistanceBox, out dist))
            {
                return false;
            }

            if (FovTripleRadio.IsChecked == true)
            {
                // Side panels rotated about their inner edges by the from-flat angle
                // (an included angle is converted first). 0 = all coplanar.
                double theta;
                if (!TryParseAngleRaw(FovAngleBox, out theta)) return false;
                // An included angle of 135° between the centre and side panels becomes 45° from
                // flat; a from-flat angle is used as typed.
                double ang = FovAngleIncluded.IsChecked == true ? (180 - theta) : theta;
                // 90° or more from flat is rejected, as is a negative result, which comes from an
                // included angle above 180°.
                if (ang < 0 || ang >= 90) return false;
                double th = ang * Math.PI / 180;
                // The right panel, also of width w, hinges at the centre panel's right edge (w/2,
                // dist) and swings toward the viewer. For example, w=60, dist=70 and 45° put its
                // outer edge at about (72.43, 27.57); the left panel mirrors it in X.
                Point rOut = new Point(w / 2 + w * Math.Cos(th), dist - w * Math.Sin(th));
                Point lOut = new Point(-rOut.X, rOut.Y);
                // Panels are stored as centre, right, left, each a two-point segment; the two
                // outer corners become the FOV edges.
                panels.Add(new[] { new Point(-w / 2, dist), new Point(w / 2, dist) });
                panels.Add(new[] { new Point(w / 2, dist), rOut });
                panels.Add(new[] { new Point(-w / 2, dist), lOut });
                edgeL = lOut;
                edgeR = rOut;
            }
            else if (FovCurvedRadio.IsChecked == true)
            {
                // Curved: sample the arc of the given radius, centred on the view axis.
                double radius;
                if (!TryPositive(FovRadiusBox, out radius)) return false;
                // half is the arc's half-angle in radians, because arc length equals radius times
                // the full angle; w=60 and radius=100 give 0.3 rad.
                double half = w / 2 / radius;
                // A half-angle of π or more would wrap the arc past a full circle, so such inputs
                // fail.
                if (half <= 0 || half >= Math.PI) return false;
                Point[] arc = new Point[17];
                for (int i = 0; i <= 16; i++)
                {
                    // phi steps evenly from -half to +half in 16 intervals, giving 17 points, with
                    // the middle sample (i=8) at phi=0.
                    double phi = -half + (2 * half) * i / 16;
                    // The circle's centre sits at (0, dist - radius), so the arc's midpoint lands
                    // at (0, dist) and its ends curve toward the viewer. With w=60, radius=100 and
                    // dist=70 the ends are at about (±29.55, 65.53).
                    arc[i] = new Point(radius * Math.Sin(phi), radius * Math.Cos(phi) - (radius - dist));
                }
                panels.Add(arc);
                edgeL = arc[0];
                edgeR = arc[16];
            }
            else
            {
                // Single flat screen from width + distance: FOV = 2 * atan2(W/2, d).
                Point l = new Point(-w / 2, dist), r = new Point(w / 2, dist);
                panels.Add(new[] { l, r });
                edgeL = l;
                edgeR = r;
            }

            // All three layouts are mirror-symmetric, so twice the right edge's angle off the view
            // axis is the full FOV. Atan2 keeps going past 90° when the edge lies behind the eye
            // (negative Y), so a wide triple layout can exceed 180°. The 45° triple example above
            // gives about 138.3°.
            fovDeg = 2 * Math.Atan2(edgeR.X, edgeR.Y) * 180 / Math.PI;
            // A NaN or non-positive angle counts as failure.
            return !double.IsNaN(fovDeg) && fovDeg > 0;
        }

        /// <summary>
        /// Button handler that repeats the TryBuildScreenGeometry formulas inline but writes a
        /// message to FovCalcResult for each invalid input. On success it applies the clamped value
        /// and calls SaveFovCalc. A formula change must be made in both places to keep the button
        /// and automatic paths in agreement.
        /// </summary>
        private void FovCompute_Click(object sender, RoutedEventArgs e)
        {
            double w, dist;
            if (!TryPositive(FovWidthBox, out w) || !TryPositive(FovDistanceBox, out dist))
            {
                FovCalcResult.Text = "Enter a positive screen width and viewing distance (same units).";
                return;
            }
            double fov;
            if (FovTripleRadio.IsChecked == true)
            {
                double theta;
                if (!TryParseAngleRaw(FovAngleBox, out theta))
                {
                    FovCalcResult.Text = "Enter the side panel angle in degrees.";
                    return;
                }
                // Same included-to-from-flat conversion and 0 to under 90° range as the automatic
                // path; only the error text differs by mode.
                double ang = FovAngleIncluded.IsChecked == true ? (180 - theta) : theta;
                if (ang < 0 || ang >= 90)
                {
                    FovCalcResult.Text = FovAngleIncluded.IsChecked == true
                        ? "That included angle gives an out-of-range rotation. Typical 'V' angles are ~90–180° (e.g. 135°)."
                        : "Enter a from-flat angle of 0 to under 90° (0 = all coplanar; ~45–60 is typical).";
                    return;
                }
                double th = ang * Math.PI / 180;
                double outX = w / 2 + w * Math.Cos(th);
                double outY = dist - w * Math.Sin(th);
                fov = 2 * Math.Atan2(outX, outY) * 180 / Math.PI;
            }
            else if (FovCurvedRadio.IsChecked == true)
            {
                double radius;
                if (!TryPositive(FovRadiusBox, out radius))
                {
                    FovCalcResult.Text = "Enter the curve radius (e.g. 1000 for 1000R), same units as width/distance.";
                    return;
                }
                double half = w / 2 / radius;
                // Same arc-end formula as the sampled arc, evaluated only at phi = +half; the
                // example inputs give about 48.5°.
                double edgeX = radius * Math.Sin(half);
                double edgeY = radius * Math.Cos(half) - (radius - dist);
                fov = 2 * Math.Atan2(edgeX, edgeY) * 180 / Math.PI;
            }
            else
            {
                // Flat screen: the same 2·atan(W/2 / d) as TryBuildScreenGeometry.
                fov = 2 * Math.Atan2(w / 2, dist) * 180 / Math.PI;
            }
            if (double.IsNaN(fov) || fov <= 0)
            {
                FovCalcResult.Text = "Could not compute a valid FOV from those values - check the measurements.";
                return;
            }
            double min = FovSlider.Minimum;
            double max = FovSlider.Maximum;
            double applied = Math.Max(min, Math.Min(max, fov));
            FovSlider.Value = applied;
            // The note appears only when clamping moved the value by more than half a degree, so a
            // 0.3° trim stays silent.
            string clampNote = Math.Abs(applied - fov) > 0.5
                ? string.Format(" (clamped to the {0:F0}-{1:F0}° slider range)", min, max)
                : string.Empty;
            FovCalcResult.Text = string.Format("Computed FOV = {0:F1}° — applied {1:F1}°{2}.", fov, applied, clampNote);
            SaveFovCalc();
        }

        /// <summary>
        /// Parses a strictly positive number and accepts a comma as the decimal separator ("1,5"
        /// reads as 1.5) whatever the user's culture. A null box, blank or unparsable text, zero or
        /// a negative all return false; value is 0 when parsing itself fails.
        /// </summary>
        private static bool TryPositive(TextBox box, out double value)
        {
            value = 0;
            if (box == null)
            {
                return false;
            }
            return double.TryParse((box.Text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0;
        }

        /// <summary>
        /// Parses like TryPositive but accepts zero and negatives, because the callers check the
        /// angle range themselves.
        /// </summary>
        private static bool TryParseAngleRaw(TextBox box, out double value)
        {
            value = 0;
            if (box == null)
            {
                return false;
            }
            return double.TryParse((box.Text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Copies every immersion slider into the settings, not just the one that moved, then
        /// pushes the whole set to the light driver.
        /// </summary>
        private void ImmersionSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Ignored while _syncingMode is set.
            if (_syncingMode)
            {
                return;
            }
            // Creates and stores default params when the settings have none, so the assignments
            // below never hit null.
            ImmersionParams p = _plugin.Settings.Immersion ?? (_plugin.Settings.Immersion = ImmersionParams.CreateDefault());
            p.Fov = FovSlider.Value;
            // FOV is taken straight from the slider value; every other value goes through
            // Dial.Raw.
            p.Spread = Dial.Raw(SpreadSlider);
            p.Gain = Dial.Raw(ImmersionGainSlider);
            p.Surround = Dial.Raw(SurroundSlider);
            p.PassBy = Dial.Raw(PassBySlider);
            p.Bounce = Dial.Raw(BounceSlider);
            p.BarFan = Dial.Raw(BarFanSlider);
            p.NightBoost = Dial.Raw(NightBoostSlider);
            p.Dynamics = Dial.Raw(DynamicsSlider);
            p.SoloFalloff = Dial.Raw(SoloFalloffSlider);
            UpdateImmersionValueLabels();
            // Labels are refreshed first, then the params object is handed to _plugin.SimuLight.
            _plugin.SimuLight.SetImmersionParams(p);
            // A bar fan change reshapes the layout.
            if (Math.Abs(p.BarFan - _lastBarFan) > 0.01)
            {
                // _lastBarFan remembers the value that last triggered a layout update, so drifts
                // under 0.01 do not trigger another.
                _lastBarFan = p.BarFan;
                _plugin.UpdateImmersionLayout(true);
            }
            // Stop followed by Start restarts the timer's interval, so a run of slider moves leads
            // to one tick after the last change rather than one per move.
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
        }

        private void UpdateImmersionValueLabels()
        {
            // FOV is shown as a whole degree; the other values are formatted by Dial.Show.
            FovValue.Text = ((int)Math.Round(FovSlider.Value)).ToString();
            Dial.Show(SpreadValue, SpreadSlider);
            Dial.Show(ImmersionGainValue, ImmersionGainSlider);
            Dial.Show(SurroundValue, SurroundSlider);
            Dial.Show(PassByValue, PassBySlider);
            Dial.Show(BounceValue, BounceSlider);
            Dial.Show(BarFanValue, BarFanSlider);
            Dial.Show(NightBoostValue, NightBoostSlider);
            Dial.Show(DynamicsValue, DynamicsSlider);
            Dial.Show(SoloFalloffValue, SoloFalloffSlider);
        }

        // --- Physical rig layout (inventory pucks on the room view) ---

        private void PhysicalCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double w = PhysicalCanvas.ActualWidth;
            double h = PhysicalCanvas.ActualHeight;
            // A zero size, as while the canvas is collapsed or not yet laid out, is ignored so
            // _physW/_physH keep their last positive values.
            if (w <= 0 || h <= 0)
            {
                return;
            }
            _physW = w;
            _physH = h;
            // Decor is rebuilt for the new size before the pucks are placed, and the empty-state
            // panel is centred last.
            RebuildPhysicalDecor();
            PositionPucks();
            PositionCanvasEmptyState();
        }

        /// <summary>
        /// Run a layout pass on the room view while it is not visible (briefly marking it Hidden) so the
        /// canvas gets its real size.
        /// </summary>
        private void EnsureRoomGeometry()
        {
            if (RoomViewPanel == null || PhysicalCanvas == null) return;
            // An already visible panel has a real size, so nothing is done.
            if (RoomViewPanel.Visibility == Visibility.Visible) return;
            Visibility prev = RoomViewPanel.Visibility;
            // Hidden, unlike Collapsed, still takes part in layout, so UpdateLayout gives
            // PhysicalCanvas a real ActualWidth/ActualHeight without the panel appearing; the
            // previous visibility is restored right after.
            RoomViewPanel.Visibility = Visibility.Hidden;
            RoomViewPanel.UpdateLayout();
            RoomViewPanel.Visibility = prev;
        }

        /// <summary>
        /// Each tuple is (key, label, tint, member ids): Item1 becomes the puck's Tag and its
        /// _pucks key, Item2 its text, Item3 its colour and Item4 the zones it stands for.
        /// </summary>
        private List<ValueTuple<string, string, Color, List<string>>> BuildPlaceables()
        {
            List<ValueTuple<string, string, Color, List<string>>> result = new List<ValueTuple<string, string, Color, List<string>>>();
            // Nothing is placeable until the lights are taken over; the empty result then leads to
            // the explanatory canvas message.
            if (!_plugin.SimuLight.IsTakenOver)
            {
                return result;
            }
            Dictionary<string, Color> colors = BuildColorMap();
            foreach (SegmentGroup g in _plugin.Settings.Groups.OrderBy(g => g.Order))
            {
                // Missing members (disconnected bars) are treated like ones SimuLight removed.
                List<string> live = (g.Members ?? new List<string>()).Where(m => _zones.ContainsKey(m)).ToList();
                // A group with no member present in _zones produces no puck at all.
                if (live.Count == 0)
                {
                    continue;
                }
                if (g.Expanded)
                {
                    // Expanded: one puck per member, in slot order along the bar.
                    List<string> ordered = live.OrderBy(m => _zones[m].Info.RX + _zones[m].Info.RW / 2.0).ToList();
                    // Members are ordered by RX + RW/2, so labels count up from the lowest value;
                    // centres of 0.1, 0.5 and 0.9 get ·1, ·2 and ·3.
                    for (int i = 0; i < ordered.Count; i++)
                    {
                        string mid = ordered[i];
                        Color tint = colors.TryGetValue(mid, out Color tc) ? tc : Colors.Gray;
                        result.Add(new ValueTuple<string, string, Color, List<string>>(
                            mid, string.Format("{0}·{1}", g.Name, i + 1), tint, new List<string> { mid }));
                    }
                }
                else
                {
                    // A collapsed group becomes one puck keyed by the group Id, tinted by its
                    // first live member and carrying all live members.
                    Color tint = colors.TryGetValue(live[0], out Color tc) ? tc : Colors.Gray;
                    result.Add(new ValueTuple<string, string, Color, List<string>>(
                        g.Id, g.Name, tint, live));
                }
            }
            // Zones in no group follow, ordered by EffectIndex and labelled by bar and segment
            // index, for example "B2·3".
            foreach (SettingsControl.ZoneVisual zv in _zones.Values.OrderBy(z => z.Info.EffectIndex))
            {
                if (GroupOf(zv.Info.TargetId) == null)
                {
                    Color tint = colors.TryGetValue(zv.Info.TargetId, out Color tc) ? tc : Colors.Gray;
                    result.Add(new ValueTuple<string, string, Color, List<string>>(
                        zv.Info.TargetId, string.Format("B{0}·{1}", zv.Info.BarIndex, zv.Info.SegIndex), tint, new List<string> { zv.Info.TargetId }));
                }
            }
            return result;
        }

        /// <summary>Rebuild the physical rig pucks from the live SimuLight zone list (only when taken over).</summary>
        private void RebuildPucks()
        {
            // Old visuals and their handlers are removed first, so each rebuild starts from an
            // empty _pucks.
            ClearPucks();
            foreach (var item in BuildPlaceables())
            {
                // Each placeable gets three canvas elements: a body showing the label, a pointer
                // line and a rotation handle. The body and the handle carry Item1 in Tag so the
                // mouse handlers can find their puck.
                var puck = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(220, item.Item3.R, item.Item3.G, item.Item3.B)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(233, 235, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(7, 3, 7, 3),
                    Cursor = Cursors.SizeAll,
                    Tag = item.Item1,
                    ToolTip = "Drag to move  ·  Shift+drag to rotate the whole bar  ·  right-click a bar to expand into separate lights  ·  click to flash",
                    Child = new TextBlock
                    {
                        Text = item.Item2,
                        Foreground = new SolidColorBrush(Color.FromRgb(233, 235, 240)),
                        FontSize = 10.0,
                        FontWeight = FontWeights.Bold,
                        IsHitTestVisible = false,
                        Effect = MakeTextOutline()
                    }
                };
                puck.MouseLeftButtonDown += Puck_MouseDown;
                // Right-click a group bar to expand it into one draggable light per member.
                puck.MouseRightButtonUp += Puck_RightClick;
                System.Windows.Controls.Panel.SetZIndex(puck, TestHoldSeconds);
                // Pointer line; its ends are set later by PositionPuckPointer.
                var line = new Line
                {
                    Stroke = new SolidColorBrush(Color.FromArgb(220, item.Item3.R, item.Item3.G, item.Item3.B)),
                    StrokeThickness = 2.0,
                    IsHitTestVisible = false
                };
                // The pointer is at z-index 11 and the handle at 12, so the handle is drawn over
                // the line.
                System.Windows.Controls.Panel.SetZIndex(line, 11);
                // White dot: drag it to rotate the light (which way its bar faces). Put above the puck
                // so it's grabbable when it overlaps one.
                var rotHandle = new Ellipse
                {
                    Width = 11,
                    Height = 11,
                    Fill = new SolidColorBrush(Color.FromRgb(233, 235, 240)),
                    Stroke = new SolidColorBrush(Color.FromArgb(255, item.Item3.R, item.Item3.G, item.Item3.B)),
                    StrokeThickness = 2.0,
                    Cursor = Cursors.Hand,
                    Tag = item.Item1,
                    ToolTip = "Drag to rotate this light (which way the bar faces)"
                };
                rotHandle.MouseLeftButtonDown += RotHandle_MouseDown;
                System.Windows.Controls.Panel.SetZIndex(rotHandle, 12);

                PhysicalCanvas.Children.Add(line);
                PhysicalCanvas.Children.Add(puck);
                PhysicalCanvas.Children.Add(rotHandle);
                // Registered by key so that ClearPucks can detach the visuals and the positioning
                // code can look them up.
                _pucks[item.Item1] = new SettingsControl.PuckVisual
                {
                    Key = item.Item1,
                    Body = puck,
                    Members = item.Item4,
                    Pointer = line,
                    RotHandle = rotHandle
                };
            }
            // Positions are set first, then the empty-state panel, which only removes itself when
            // pucks exist.
            PositionPucks();
            ShowCanvasEmptyState();
            // The hint text depends on whether any puck was created.
            PhysicalHint.Text = _pucks.Count == 0
                            ? "Enable the plugin to place lights."
                            : $"{_pucks.Count} lights/groups — drag to position, Shift+drag to rotate the whole bar, drag the white dot to aim, right-click a bar to expand into separate lights, click to flash.";
        }

        /// <summary>Explain an empty rig canvas (why there are no pucks to place).</summary>
        private void ShowCanvasEmptyState()
        {
            if (PhysicalCanvas == null)
            {
                return;
            }
            // Any earlier message is removed first, so repeated calls never stack panels.
            if (_physEmptyMsg != null)
            {
                PhysicalCanvas.Children.Remove(_physEmptyMsg);
                _physEmptyMsg = null;
            }
            // Once pucks exist, the removal above is all that is needed.
            if (_pucks.Count > 0)
            {
                return;   // bars are placeable — no need to explain why there are none
            }
            var sl = _plugin?.SimuLight;
            bool taken = sl != null && sl.IsTakenOver;
            string status = sl?.StatusMessage ?? string.Empty;
            string title;
            string body;
            // The checks run in order and the first match wins: driver unavailable, then two
            // status phrases matched case-insensitively, then not yet taken over. Only a
            // taken-over driver with nothing to place reaches the last case.
            if (sl == null || !sl.IsAvailable)
            {
                title = "SIMHUB'S AMBIENT LIGHTS ISN'T RUNNING";
                body = "BrilaZo drives SimHub's own Ambient Lights. Enable that plugin in SimHub first — then your bars show up here.";
            }
            else if (status.IndexOf("no configured light devices", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                title = "NO LIGHT DEVICES IN SIMHUB";
                body = "SimHub's Ambient Lights page has no devices yet. Add your light bars there, and they appear here to place.";
            }
            else if (status.IndexOf("effects profile", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                title = "NO AMBIENT LIGHTS PROFILE SELECTED";
                body = "We place the areas from SimHub's active Ambient Lights profile, and it has none selected. Pick or create one on SimHub's Ambient Lights page — the pucks appear the moment it exists.";
            }
            else if (!taken)
            {
                title = "LIGHTS NOT HANDED OVER YET";
                body = "Your screens are drawn here already. The pucks appear the moment SimHub hands the bars over — switch BrilaZo on and give it a few seconds.";
            }
            else
            {
                title = "NO BARS TO PLACE";
                body = "SimHub is handing the lights over but reports no areas on them. Check the areas on your devices in SimHub's Ambient Lights page.";
            }
            // Not hit-testable, so it never blocks drags or clicks on the canvas; its z-index of
            // 60 keeps it above the pucks.
            var panel = new StackPanel
            {
                IsHitTestVisible = false,
                MaxWidth = 360
            };
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = (System.Windows.Media.FontFamily)FindResource("RafStencil"),
                FontStretch = FontStretches.Condensed,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Foreground = (Brush)FindResource("RafLabel"),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = body,
                FontSize = 13,
                LineHeight = 19,
                Foreground = (Brush)FindResource("RafTextDim"),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0)
            });
            _physEmptyMsg = panel;
            System.Windows.Controls.Panel.SetZIndex(panel, 60);
            PhysicalCanvas.Children.Add(panel);
            // Placed right away; PhysicalCanvas_SizeChanged centres it again on resize.
            PositionCanvasEmptyState();
        }

        /// <summary>Centre the canvas empty-state panel over the screen area.</summary>
        private void PositionCanvasEmptyState()
        {
            // With no panel, or no known canvas size, there is nothing to centre.
            if (_physEmptyMsg == null || _physW <= 0 || _physH <= 0)
            {
                return;
            }
            // Measuring at width 340 makes the wrapped body text report its height. On a 600×400
            // canvas, a 340×120 panel lands at left 130, top 140.
            _physEmptyMsg.Measure(new Size(340, _physH));
            Size s = _physEmptyMsg.DesiredSize;
            // Math.Max pins a panel larger than the canvas to the top or left edge instead of
            // giving it a negative offset.
            Canvas.SetLeft(_physEmptyMsg, Math.Max(0, (_physW - s.Width) / 2));
            Canvas.SetTop(_physEmptyMsg, Math.Max(0, _physH * 0.5 - s.Height / 2));
        }

        /// <summary>Remove all pucks and their connector lines from the canvas.</summary>
        private void ClearPucks()
        {
            // Handlers are detached before removal, so the discarded elements no longer call the
            // puck handlers.
            foreach (SettingsControl.PuckVisual pv in _pucks.Values)
            {
                pv.Body.MouseLeftButtonDown -= Puck_MouseDown;
                pv.Body.MouseRightButtonUp -= Puck_RightClick;
                PhysicalCanvas.Children.Remove(pv.Body);
                // Pointer and RotHandle are null-checked; Body is used without a check.
                if (pv.Pointer != null)
                {
                    PhysicalCanvas.Children.Remove(pv.Pointer);
                }
                if (pv.RotHandle != null)
                {
                    pv.RotHandle.MouseLeftButtonDown -= RotHandle_MouseDown;
                    PhysicalCanvas.Children.Remove(pv.RotHandle);
                }
            }
            _pucks.Clear();
        }

        /// <summary>
        /// Reposition every puck from its saved (or default) normalized placement, then redraw the aims.
        /// </summary>
        private void PositionPucks()
        {
            // Even with nothing to place, RedrawPuckAims runs, so cones from an earlier pass are
            // removed.
            if (_physW <= 0 || _physH <= 0 || _pucks.Count == 0)
            {
                RedrawPuckAims();
                return;
            }
            int count = _pucks.Count;
            int i = 0;
            foreach (SettingsControl.PuckVisual pv in _pucks.Values)
            {
                // The index and count let GetPlacementOrDefault choose a spot for a puck with no
                // saved placement; the index follows the enumeration order of _pucks.
                GetPlacementOrDefault(pv.Key, i, count, out double dnx, out double dny);
                PlacePuckAt(pv, dnx, dny);
                i++;
            }
            RedrawPuckAims();
        }

        /// <summary>
        /// Place a puck body at a normalized spot (center-anchored) and update its pointer.
        /// </summary>
        private void PlacePuckAt(SettingsControl.PuckVisual p, double nx, double ny)
        {
            // Measure to get the puck's real size, then anchor its centre on the placement.
            p.Body.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double bw = p.Body.DesiredSize.Width;
            double bh = p.Body.DesiredSize.Height;
            // PuckNormToPx converts the normalized placement to canvas pixels, and the body's
            // top-left is offset by half its size. A 60×20 body centred at (300, 200) is placed at
            // (270, 190).
            Point centre = PuckNormToPx(nx, ny);
            double cx = centre.X, cy = centre.Y;
            Canvas.SetLeft(p.Body, cx - bw / 2);
            Canvas.SetTop(p.Body, cy - bh / 2);
            // The pointer is moved using the same centre.
            PositionPuckPointer(p, cx, cy);
        }

        /// <summary>
        /// Intersect the direction "azimuth deg off the centre line (+ right)" from the rig centre with the
        /// normalized screen polyline. Returns the hit point of the first crossed edge and that edge's
        /// bearing in degrees, folded into -90..90.
        /// </summary>
        private bool ScreenHitNormalized(double azDeg, out double nx, out double ny, out double tiltDeg)
        {
            // Outputs start at zero, so a false return still leaves them defined.
            nx = ny = tiltDeg = 0;
            List<Point> poly = _screenPolyNorm;
            // Needs at least one edge and a known canvas size.
            if (poly == null || poly.Count < 2 || _physW <= 0 || _physH <= 0)
            {
                return false;
            }
            double az = azDeg * Math.PI / 180.0;
            // Az 0 points along -Y (up the canvas, straight ahead) and +90 along +X; the ray
            // starts at normalized (0, 0), the rig centre.
            double dx = Math.Sin(az), dy = -Math.Cos(az);     // unit aim direction
            for (int i = 0; i + 1 < poly.Count; i++)
            {
                Point a = poly[i], b = poly[i + 1];
                double ex = b.X - a.X, ey = b.Y - a.Y;
                // Solves t·d = a + s·e by Cramer's rule. den is the cross product of d and e and
                // is zero when ray and edge are parallel; such edges are skipped.
                double den = dx * ey - dy * ex;
                if (Math.Abs(den) < 1e-9)
                {
                    continue;
                }
                double t = (a.X * ey - a.Y * ex) / den;        // distance along the ray
                double s = (a.X * dy - a.Y * dx) / den;        // position along the edge (0 = a .. 1 = b)
                // Only forward hits count, and s may overshoot each end by 0.02 so a ray through a
                // joint is not lost to rounding. The first edge in polyline order wins, not the
                // nearest. Az 0 against an edge from (-0.5,-0.6) to (0.5,-0.6) gives den 1, t 0.6
                // and s 0.5: a hit at (0,-0.6) with tilt 0.
                if (t > 0.0 && s >= -0.02 && s <= 1.02)
                {
                    nx = dx * t;
                    ny = dy * t;
                    tiltDeg = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180.0 / Math.PI;   // edge bearing
                    // Folding maps an edge drawn right-to-left (bearing 180°) to 0°, so the tilt
                    // does not depend on which way the polyline runs.
                    if (tiltDeg > 90)
                    {
                        tiltDeg -= 180;
                    }
                    if (tiltDeg < -90)
                    {
                        tiltDeg += 180;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Redraw every light's cone and aim line from the rig centre: its facing is the puck's direction
        /// from the centre plus its rotation, and the cone's width is the bar fan setting.
        /// </summary>
        private void RedrawPuckAims()
        {
            // Project a normalized screen point to canvas px.
            Point Px(double x, double y)
            {
                // Px is a short alias for PuckNormToPx.
                return PuckNormToPx(x, y);
            }
            // Where a ray from the rig centre, az degrees off straight ahead (+ right), lands; a ray that
            // misses the screens ends at a fixed radius.
            Point EndPoint(double az)
            {
                // The tilt from the hit is not used here.
                if (ScreenHitNormalized(az, out double hnx, out double hny, out double ht))
                {
                    return Px(hnx, hny);
                }
                // A miss ends 0.85 normalized units from the origin in the same direction.
                double th = az * Math.PI / 180.0;
                return Px(0.85 * Math.Sin(th), -0.85 * Math.Cos(th));
            }
            // Everything from the previous pass is removed before any early return, so calls with
            // no pucks or no size still clear the old drawing.
            foreach (UIElement d in _aimDecor)
            {
                PhysicalCanvas.Children.Remove(d);
            }
            _aimDecor.Clear();
            if (_pucks.Count == 0 || _physW <= 0 || _physH <= 0)
            {
                return;
            }
            // The rig centre is taken as the canvas centre in pixels.
            double cx = _physW / 2, cy = _physH / 2;
            // Cone width in degrees is the bar fan setting, or 30 when no immersion params exist,
            // and never below 4.
            double open = Math.Max(4, _plugin.Settings.Immersion?.BarFan ?? 30);
            foreach (SettingsControl.PuckVisual pv in _pucks.Values)
            {
                Point pc = PuckCentre(pv);
                // Direction from the rig centre out to the puck.
                double dirDeg = Math.Atan2(pc.X - cx, -(pc.Y - cy)) * 180.0 / Math.PI;
                double rot = GetRotation(pv.Key);           // the puck's steering, + right
                double facing = dirDeg + rot;
                // The cone colour is read back from the puck body's brush, with an amber fallback.
                Color tint = (pv.Body?.Background is SolidColorBrush sb) ? sb.Color : Color.FromRgb(233, 162, 74);
                // Light cone: translucent, drawn behind the screens, in the puck's colour.
                PointCollection cone = new PointCollection { new Point(cx, cy) };
                // Seven rays spread evenly over the cone; with open 30 and facing 10 they point at
                // -5, 0, 5 and so on up to 25 degrees.
                for (int i = 0; i <= 6; i++)
                {
                    cone.Add(EndPoint(facing - open / 2 + (open * i / 6.0)));
                }
                var fan = new Polygon
                {
                    Points = cone,
                    Fill = new SolidColorBrush(Color.FromArgb(26, tint.R, tint.G, tint.B)),
                    IsHitTestVisible = false
                };
                // Negative z-indices keep the cone (-6) and the aim line (-5) behind elements at
                // z-index 0 or higher.
                System.Windows.Controls.Panel.SetZIndex(fan, -6);
                PhysicalCanvas.Children.Add(fan);
                _aimDecor.Add(fan);
                // Dashed aim line from the rig centre to where the light faces.
                Point ln = EndPoint(facing);
                var line = new Line
                {
                    X1 = cx,
                    Y1 = cy,
                    X2 = ln.X,
                    Y2 = ln.Y,
                    Stroke = new SolidColorBrush(Color.FromArgb(150, tint.R, tint.G, tint.B)),
                    StrokeThickness = 1.3,
                    StrokeDashArray = new DoubleCollection { 4, 4 },
                    IsHitTestVisible = false
                };
                System.Windows.Controls.Panel.SetZIndex(line, -5);
                PhysicalCanvas.Children.Add(line);
                _aimDecor.Add(line);

                // Rotation readout in degrees, placed between the puck and the rig centre; hidden when
                // the light isn't rotated.
                if (!(Math.Abs(rot) < 0.5))
                {
                    // Reached when the rotation is at least half a degree either way; the badge
                    // sits 28% of the way from the puck toward the rig centre.
                    Color ink = Color.FromRgb(174, 182, 196);
                    var tag = new TextBlock { Text = $"{rot:F0}°", FontSize = 9.5, Foreground = new SolidColorBrush(ink) };
                    var wheel = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(210, 18, 21, 28)),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(36, 42, 54)),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(5, 0, 5, 1),
                        IsHitTestVisible = false,
                        Child = tag
                    };
                    wheel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    // A puck at (400, 100) with the centre at (300, 200) puts the badge at (372,
                    // 128).
                    double wx = pc.X + (cx - pc.X) * 0.28, wy = pc.Y + (cy - pc.Y) * 0.28;
                    Canvas.SetLeft(wheel, wx - wheel.DesiredSize.Width / 2);
                    Canvas.SetTop(wheel, wy - wheel.DesiredSize.Height / 2);
                    System.Windows.Controls.Panel.SetZIndex(wheel, 12);   // over its puck
                    PhysicalCanvas.Children.Add(wheel);
                    // Tracked in _aimDecor so the next redraw removes it together with the cone
                    // and the line.
                    _aimDecor.Add(wheel);
                }
            }
        }
    }
}
