/*
 * Draws the screen settings view on two canvases. One is a strip in which each light unit is a
 * band, sized by its width in degrees over the current field of view. The other is a top-down arc
 * on which the same units sit as draggable pads. RebuildScreenView clears both and redraws them
 * from the current placements, so every handler only changes a unit's fraction or width and then
 * calls it again. Edge grips on the strip set widths through _screenEdgeKey, and pads on the arc
 * set positions through _screenDragKey; each pushes a single undo step on the first real movement
 * and captures the mouse while dragging. ArcPoint and ArcFraction convert between view fractions
 * and arc points, using the centre and radii that DrawAzimuthPlot stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RendaTro.UI
{
    /// <summary>
    /// The screen view: a strip of the player's view with one band per light, and an arc seen from above
    /// on which each light can be aimed.
    /// </summary>
    public partial class SettingsControl
    {
        /// <summary>
        /// Redraws both canvases from scratch. Apart from _screenPills and the arc geometry fields,
        /// nothing survives between draws, so calling it repeatedly during a drag is how the view
        /// follows the pointer.
        /// </summary>
        private void RebuildScreenView()
        {
            // Returns quietly if the named canvases have not been created yet.
            if (ScreenZoneCanvas == null || ScreenRailCanvas == null) return;
            FitScreenFrame();

            // Clearing first means a redraw never stacks on top of the previous one, and
            // _screenPills ends up holding only the pads drawn in this pass.
            ScreenZoneCanvas.Children.Clear();
            ScreenRailCanvas.Children.Clear();
            _screenPills.Clear();

            double w  = ScreenZoneCanvas.ActualWidth;
            double r  = ScreenRailCanvas.ActualWidth;
            double zh = ScreenZoneCanvas.ActualHeight;
            // Before layout, ActualWidth is 0, so nothing is drawn here; a later rebuild after
            // layout fills the view.
            if (w <= 1.0 || r <= 1.0) return;

            DrawMonitorDividers(w, zh);

            // With no placeables, only a centred hint is drawn on the rail: no bands, no arc and
            // no frame.
            var placeables = BuildPlaceables();  // (key, label, colour, headKeys)
            if (placeables.Count == 0)
            {
                var hint = new TextBlock
                {
                    Text = _plugin.SimuLight.IsTakenOver
                        ? "No light bars to place yet."
                        : "Your lights appear here the moment SimHub hands them over.",
                    Foreground = (Brush)FindResource("RafLabel"),
                    IsHitTestVisible = false
                };
                // Measured against the rail width so the hint can be centred; Math.Max pins it to
                // the left edge when it is wider than the rail.
                hint.Measure(new Size(r, 40));
                Canvas.SetLeft(hint, Math.Max(0, (r - hint.DesiredSize.Width) / 2.0));
                Canvas.SetTop(hint, 40);
                ScreenRailCanvas.Children.Add(hint);
                return;
            }

            // View order, left to right.
            var ordered = placeables.Select(u => new { U = u, F = UnitFraction(u.Key) })
                                    .OrderBy(x => x.F).ToList();

            // Each band's half-width as a fraction of the view is its width in degrees over the
            // field of view, halved.
            double fov = CurrentFovDeg();
            for (int i = 0; i < ordered.Count; i++)
            {
                var u = ordered[i].U;
                double cf = ordered[i].F;
                // Example: a unit 30° wide in a 120° view gives half = 0.125. Centred at 0.5, it
                // spans 0.375 to 0.625, which on an 800 px strip is x = 300 with a width of 200
                // px.
                double half = (UnitWidthDeg(u.Key) / fov) / 2.0;
                double l = ClampUnit(cf - half), rt = ClampUnit(cf + half);
                // A unit is highlighted only when all of its heads are in _selectedTargets.
                bool lit = ScreenUnitSelected(u);

                // The stretch of the view this unit reads.
                var band = new Rectangle
                {
                    Width = Math.Max(2, (rt - l) * w),
                    Height = Math.Max(1, zh),
                    Fill = lit ? (Brush)new SolidColorBrush(Color.FromArgb(38, 233, 162, 74))
                               : Brushes.Transparent,
                    Stroke = lit ? (Brush)FindResource("RafAccent") : new SolidColorBrush(u.Colour),
                    StrokeThickness = lit ? 2 : 1,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(band, l * w);
                Canvas.SetTop(band, 0);
                ScreenZoneCanvas.Children.Add(band);

                // The name is printed on the band so the play area carries the fittings it represents.
                var name = new TextBlock
                {
                    Text = u.Label,
                    FontSize = 11, FontWeight = FontWeights.Bold,
                    Padding = new Thickness(5, 2, 5, 2),
                    Foreground = lit ? (Brush)FindResource("RafOnLight") : (Brush)FindResource("RafText"),
                    Background = lit ? (Brush)FindResource("RafAccent")
                                     : new SolidColorBrush(Color.FromArgb(210, 5, 6, 10)),
                    IsHitTestVisible = false
                };
                // Measuring with unbounded size gives the label's natural size, used to centre it
                // on the middle of the band.
                name.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(name, ClampUnit((l + rt) / 2.0) * w - name.DesiredSize.Width / 2.0);
                Canvas.SetTop(name, zh / 2.0 - name.DesiredSize.Height / 2.0);
                ScreenZoneCanvas.Children.Add(name);

                // A 9 px grip centred on each edge of the band.
                foreach (bool leftSide in new[] { true, false })
                {
                    // Each grip sits on one clamped edge of the band.
                    double gx = leftSide ? l : rt;
                    var grip = new Rectangle
                    {
                        Width = 9, Height = Math.Max(1, zh),
                        Fill = Brushes.Transparent,
                        Cursor = Cursors.SizeWE,
                        Tag = u.Key + "@@" + (leftSide ? "L" : "R"),
                        ToolTip = "Drag to change how wide " + u.Label + " reads (now " +
                                  (int)Math.Round(UnitWidthDeg(u.Key)) + "°).\n" +
                                  "Right-click the band to hand it back to the shared spread."
                    };
                    grip.MouseLeftButtonDown += ScreenEdge_MouseDown;
                    // The 4.5 offset is half the 9 px grip, so the grip straddles the band edge.
                    Canvas.SetLeft(grip, gx * w - 4.5); Canvas.SetTop(grip, 0);
                    ScreenZoneCanvas.Children.Add(grip);
                }
            }

            // The frame is added after the bands, so it draws above them.
            DrawCaptureFrame(w, zh);
            // The arc receives the same left-to-right order; in DrawAzimuthPlot the index picks
            // each light's ring radius.
            DrawAzimuthPlot(r, ScreenRailCanvas.ActualHeight, ordered.Select(o => (o.U, o.F)).ToList());

            // Only an empty hint is filled in, so a message just set by a handler is not
            // overwritten by the summary.
            if (ScreenHint != null && string.IsNullOrEmpty(ScreenHint.Text))
                ScreenHint.Text = string.Format("{0} lights across {1}° of view.",
                    ordered.Count, (int)Math.Round(CurrentFovDeg()));
        }

        // =================================================================================================
        //  The view seen from above: the field of view is laid out along an arc around the eye, and each
        //  light sits on it where it reads.
        // =================================================================================================

        // Fraction of the view -> point on the arc at the given relative radius.
        private Point ArcPoint(double f, double radius)
        {
            // Fraction 0.5 maps to angle 0, straight up from the eye, and 0 and 1 map to minus and
            // plus half the field of view. With a 180° view, f = 0 gives -90°, a point at (_arcCx
            // - _arcRx·radius, _arcCy).
            double a = (ClampUnit(f) - 0.5) * CurrentFovDeg() * Math.PI / 180.0;
            return new Point(_arcCx + Math.Sin(a) * _arcRx * radius,
                             _arcCy - Math.Cos(a) * _arcRy * radius);
        }

        /// <summary>
        /// Inverse of ArcPoint: the point is normalised by the radii, and Atan2(nx, ny) measures
        /// the angle from straight ahead, positive to the right. With a 120° view, a point 60°
        /// right of ahead gives 0.5 + 60/120 = 1.0.
        /// </summary>
        private double ArcFraction(Point p)
        {
            // Until DrawAzimuthPlot has set positive radii, every point reads as straight ahead.
            if (_arcRx <= 0 || _arcRy <= 0) return 0.5;
            double nx = (p.X - _arcCx) / _arcRx, ny = (_arcCy - p.Y) / _arcRy;
            if (Math.Abs(nx) < 1e-9 && Math.Abs(ny) < 1e-9) return 0.5;  // On the eye: ahead.
            double deg = Math.Atan2(nx, ny) * 180.0 / Math.PI;
            return ClampUnit(0.5 + deg / Math.Max(1.0, CurrentFovDeg()));
        }

        private void DrawAzimuthPlot(double w, double h,
            List<((string Key, string Label, Color Colour, List<string> HeadKeys) Unit, double Fraction)> ordered)
        {
            // Draws a stretch of the arc as 33 points, evenly spaced in fraction, at the given
            // relative radius.
            Polyline Arc(double from, double to, double radius, Brush stroke, double thickness, double opacity)
            {
                var line = new Polyline
                {
                    Stroke = stroke, StrokeThickness = thickness, Opacity = opacity,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
                };
                for (int step = 0; step <= 32; step++)
                    line.Points.Add(ArcPoint(from + (to - from) * step / 32.0, radius));
                return line;
            }

            void AddToRail(UIElement element) => ScreenRailCanvas.Children.Add(element);

            if (w <= 40 || h <= 40) return;    // First measurement pass arrives before the panel is laid out.
            // The eye sits 14 px above the bottom, with 26 px of side margin and 48 px of headroom
            // for captions. These fields are also what ArcFraction uses when the pads are dragged.
            _arcCx = w / 2; _arcCy = h - 14; _arcRx = w / 2 - 26;
            _arcRy = h - 48;

            var border = (Brush)FindResource("RafBorder");
            var grey = (Brush)FindResource("RafLabel");
            AddToRail(Arc(0, 1, 1, border, 1, 1));

            // In a triple layout the monitor seams fall at the thirds of the view, marked as
            // spokes from radius 0.16 to 1.1. A wide outer stroke is drawn first and a narrow
            // inner one over it, giving a two-tone line.
            if (string.Equals(_plugin?.Settings?.FovCalc?.Layout, "Triple", StringComparison.OrdinalIgnoreCase))
            {
                foreach (double frac in new[] { 1.0 / 3.0, 2.0 / 3.0 })
                {
                    Point a = ArcPoint(frac, 0.16);
                    Point b = ArcPoint(frac, 1.1);
                    foreach (var marker in new[] { (Brush: MarkerOuter, Width: 5.0), (Brush: MarkerInner, Width: 2.0) })
                        AddToRail(new Line
                        {
                            X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
                            Stroke = marker.Brush, StrokeThickness = marker.Width
                        });
                }
            }

            double fov = CurrentFovDeg();
            for (int i = 0; i < ordered.Count; i++)
            {
                var unit = ordered[i].Unit;
                double cf = ordered[i].Fraction;
                // Half the span of the swept arc, in fraction: half the width over the field of
                // view, capped at 0.48. A 15° unit in a 120° view gives 0.0625, so the arc covers cf
                // ± 0.0625 and is then clamped to 0..1.
                double hf = Math.Min(0.48, UnitWidthDeg(unit.Key) / Math.Max(1.0, fov) / 2.0);
                // The radius steps through six rings, from 0.58 to 0.855, so neighbouring lights'
                // arcs and pads sit apart; the seventh light reuses the first ring.
                double outer = 0.58 + (i % 6) * 0.055;
                bool lit = ScreenUnitSelected(unit);
                var col = new SolidColorBrush(unit.Colour);

                // The swept arc: the whole stretch of the view this light reads.
                AddToRail(Arc(Math.Max(0, cf - hf), Math.Min(1, cf + hf), outer, col, lit ? 9 : 7, lit ? 0.55 : 0.32));

                // A faint spoke runs from near the eye (radius 0.10) out to the pad.
                Point via = ArcPoint(cf, outer), head = ArcPoint(cf, 0.10);
                AddToRail(new Line { X1 = head.X, Y1 = head.Y, X2 = via.X, Y2 = via.Y, Stroke = col, StrokeThickness = 1, Opacity = 0.4 });

                // Pad on the arc. Tag = unit key so a drag knows which light it moves.
                var pill = new Ellipse
                {
                    Width = lit ? 15 : 12, Height = lit ? 15 : 12,
                    Fill = col,
                    Stroke = lit ? (Brush)FindResource("RafAccent") : MarkerOuter,
                    StrokeThickness = lit ? 2.5 : 1.5,
                    Cursor = Cursors.Hand,
                    Tag = unit.Key,
                    ToolTip = string.Format("{0} — reads {1}% across your view ", unit.Label, (int)Math.Round(cf * 100)) +
                              string.Format("({0}° wide). Drag to aim it; click to flash the real bar.", (int)Math.Round(UnitWidthDeg(unit.Key)))
                };
                pill.MouseLeftButtonDown += ScreenPill_MouseDown;
                Canvas.SetLeft(pill, via.X - pill.Width / 2);
                Canvas.SetTop(pill, via.Y - pill.Height / 2);
                ScreenRailCanvas.Children.Add(pill);
                // Maps each unit key to its pad for this draw; a repeated key keeps the later pad.
                _screenPills[unit.Key] = pill;

                var name = new TextBlock
                {
                    Text = unit.Label, FontSize = 10, FontWeight = FontWeights.Bold,
                    Foreground = lit ? (Brush)FindResource("RafAccent") : (Brush)FindResource("RafText")
                };
                name.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Point lab = ArcPoint(cf, outer + 0.085);
                // The label sits just outside the pad's ring and is clamped to stay 2 px inside
                // the rail.
                Canvas.SetLeft(name, Math.Max(2, Math.Min(w - name.DesiredSize.Width - 2, lab.X - name.DesiredSize.Width / 2)));
                Canvas.SetTop(name, Math.Max(0, lab.Y - name.DesiredSize.Height / 2));
                AddToRail(name);
            }

            // Marks the arc's centre.
            var hub = new Ellipse { Width = 9, Height = 9, Stroke = grey, StrokeThickness = 1.5, Fill = Brushes.Transparent };
            Canvas.SetLeft(hub, _arcCx - 4.5); Canvas.SetTop(hub, _arcCy - 4.5);
            AddToRail(hub);

            foreach (var caption in new[] { (Frac: 0.0, Text: "FULL LEFT"), (Frac: 0.5, Text: "AHEAD"), (Frac: 1.0, Text: "FULL RIGHT") })
            {
                var t = new TextBlock { Text = caption.Text, FontSize = 10, Foreground = grey };
                t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // AHEAD sits further out and is bottom-aligned above its point, clear of the top
                // of the arc; the side captions are centred vertically at radius 1.02.
                Point at = ArcPoint(caption.Frac, caption.Frac == 0.5 ? 1.16 : 1.02);
                Canvas.SetLeft(t, Math.Max(2, Math.Min(w - t.DesiredSize.Width - 2, at.X - t.DesiredSize.Width / 2)));
                Canvas.SetTop(t, Math.Max(0, at.Y - (caption.Frac == 0.5 ? t.DesiredSize.Height : t.DesiredSize.Height / 2)));
                AddToRail(t);
            }
        }

        // Left, centre, right thirds lines behind the placeables.
        private void DrawMonitorDividers(double w, double zh)
        {
            // Dividers are drawn only for a Triple layout. Otherwise a hint pointing to that
            // setting is shown, unless the capture shape is "One".
            if (!string.Equals(_plugin?.Settings?.FovCalc?.Layout, "Triple", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(_plugin?.Settings?.CaptureLayoutShape, "One", StringComparison.OrdinalIgnoreCase))
                    return;

                var hint = new TextBlock
                {
                    Text = "Set MEASURE YOUR SCREENS → layout to Triple to mark your monitor edges.",
                    FontSize = 11, Foreground = (Brush)FindResource("RafDay"),
                    Background = new SolidColorBrush(Color.FromArgb(190, 5, 6, 10)),
                    Padding = new Thickness(6, 2, 6, 2), IsHitTestVisible = false, Opacity = 0.9
                };
                hint.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(hint, 6);
                Canvas.SetTop(hint, Math.Max(0, zh - hint.DesiredSize.Height - 5));
                ScreenZoneCanvas.Children.Add(hint);
                return;
            }

            // Same two-tone marker as the arc seams: a wide outer stroke under a narrow inner one.
            foreach (double t in new[] { 1.0 / 3.0, 2.0 / 3.0 })
            {
                ScreenZoneCanvas.Children.Add(NewDividerLine(t * w, zh, MarkerOuter, 7));
                ScreenZoneCanvas.Children.Add(NewDividerLine(t * w, zh, MarkerInner, 3));
            }

            string[] names = { "LEFT", "CENTER", "RIGHT" };
            for (int index = 0; index < names.Length; index++)
            {
                var label = new TextBlock
                {
                    Text = names[index],
                    FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = MarkerOuter
                };
                var pill = new Border
                {
                    Background = MarkerInner,
                    Padding = new Thickness(8, 3, 8, 3),
                    CornerRadius = new CornerRadius(8),
                    BorderBrush = (Brush)FindResource("RafBorder"), BorderThickness = new Thickness(1),
                    Child = label, IsHitTestVisible = false
                };
                pill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Centre of each third; on a 900 px strip, 150, 450 and 750, clamped so the pill
                // stays inside.
                double centre = (index + 0.5) / 3.0 * w;
                Canvas.SetLeft(pill, Math.Max(0, Math.Min(w - pill.DesiredSize.Width, centre - pill.DesiredSize.Width / 2)));
                Canvas.SetTop(pill, 6);
                ScreenZoneCanvas.Children.Add(pill);
            }
        }

        /// <summary>
        /// A frozen brush cannot be changed afterwards, and WPF can share it across threads.
        /// </summary>
        private static Brush MakeFrozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        // Outlines the whole strip with the same two-tone marker as the monitor dividers.
        private void DrawCaptureFrame(double w, double zh)
        {
            // The rectangle is inset 3.5 px on every side, so it needs more than 7 px in each
            // direction.
            if (w <= 7 || zh <= 7) return;

            foreach (var marker in new[] { (Brush: MarkerOuter, Width: 7.0),
                                           (Brush: MarkerInner, Width: 3.0) })
            {
                // The inset is half the widest stroke (7 px), so the centred outer stroke stays
                // inside the canvas.
                double m = 3.5;
                var rail = new Rectangle
                {
                    Width = Math.Max(1, w - 7), Height = Math.Max(1, zh - 7),
                    Stroke = marker.Brush, StrokeThickness = marker.Width,
                    Fill = Brushes.Transparent, IsHitTestVisible = false,
                    SnapsToDevicePixels = true
                };
                Canvas.SetLeft(rail, m); Canvas.SetTop(rail, m);
                ScreenZoneCanvas.Children.Add(rail);
            }
        }

        // A vertical divider line over the full height of the strip.
        private static Line NewDividerLine(double x, double zh, Brush stroke, double thickness)
            => new Line
            {
                X1 = x, Y1 = 0, X2 = x, Y2 = Math.Max(1, zh),
                Stroke = stroke, StrokeThickness = thickness,
                IsHitTestVisible = false, SnapsToDevicePixels = true
            };

        // A unit counts as selected only when every one of its heads is.
        private bool ScreenUnitSelected((string Key, string Label, Color Colour, List<string> HeadKeys) u)
        {
            // If HeadKeys is null, the unit's own key stands in; an empty list is never selected.
            var ids = u.HeadKeys ?? new List<string> { u.Key };
            return ids.Count > 0 && ids.All(i => _selectedTargets.Contains(i));
        }

        // Gives a unit's width back to the shared spread.
        private void ClearUnitWidth(string key)
        {
            // A WidthDeg of 0 is what the messages below treat as following the shared spread. A
            // missing placement, or a null list, leaves nothing changed.
            var p = _plugin.Settings.Placements?.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (p != null) p.WidthDeg = 0;
        }

        private void ScreenZone_RightClick(object sender, MouseButtonEventArgs e)
        {
            if (ScreenZoneCanvas == null) return;
            double w = Math.Max(1, ScreenZoneCanvas.ActualWidth);
            // Pointer position as a fraction of the strip width; the width is floored at 1 to
            // avoid dividing by zero.
            double mp = ClampUnit(e.GetPosition(ScreenZoneCanvas).X / w);
            double fov = CurrentFovDeg();

            // The band under the pointer whose centre is nearest, using its OWN width rather than the spread.
            string hit = null;
            double bestD = double.MaxValue;
            foreach (var u in BuildPlaceables())
            {
                double cf = UnitFraction(u.Key);
                double half = (UnitWidthDeg(u.Key) / fov) / 2.0;
                // Only bands that contain the pointer count, and of those the nearest centre wins.
                // At 0.47, bands centred at 0.5 and 0.4 give distances of 0.03 and 0.07, so the
                // 0.5 band is chosen.
                if (mp < cf - half || mp > cf + half) continue;
                double d = Math.Abs(mp - cf);
                if (d < bestD) { bestD = d; hit = u.Key; }
            }
            // A click outside every band is left unhandled.
            if (hit == null) return;

            e.Handled = true;
            var p = _plugin.Settings.Placements?.FirstOrDefault(
                x => string.Equals(x.Key, hit, StringComparison.OrdinalIgnoreCase));
            // A unit that already uses the shared spread gets a message only; no undo step is
            // pushed and nothing is saved.
            if (p == null || p.WidthDeg <= 0) { ScreenHint.Text = ScreenUnitLabel(hit) + " already follows the shared spread (" + (int)Math.Round(UnitWidthDeg(hit)) + "°)."; return; }

            // Undo is recorded before the change, then the width is cleared, saved and redrawn.
            PushUndo();
            ClearUnitWidth(hit);
            _plugin.PersistPlacements();
            ScreenHint.Text = ScreenUnitLabel(hit) + " follows the shared spread again (" + (int)Math.Round(UnitWidthDeg(hit)) + "°).";
            RebuildScreenView();
        }

        // The edge grip. Pressing it flashes the unit's real lights so the player can see which bar is resized.
        private void ScreenEdge_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var g = sender as FrameworkElement;
            if (!(g?.Tag is string tag)) return;
            var parts = tag.Split(new[] { "@@" }, StringSplitOptions.None);
            if (parts.Length != 2) return;

            _screenEdgeKey = parts[0];
            _screenEdgeMoved = false;
            // If no unit matches, FirstOrDefault returns a default tuple whose HeadKeys is null,
            // so the key alone is flashed.
            var u = BuildPlaceables().FirstOrDefault(x => string.Equals(x.Key, _screenEdgeKey, StringComparison.OrdinalIgnoreCase));
            // Identify every head of the unit, not just its key.
            _plugin.SimuLight.IdentifySegments(u.HeadKeys ?? new List<string> { _screenEdgeKey });

            ScreenHint.Text = ScreenUnitLabel(_screenEdgeKey) + " — drag to set how much of the view it reads.";
            // Capturing the strip keeps MouseMove and MouseUp coming to it even when the pointer
            // leaves the strip.
            ScreenZoneCanvas.CaptureMouse();
            e.Handled = true;
        }

        private void ScreenZone_MouseMove(object sender, MouseEventArgs e)
        {
            // Resizing happens only while an edge press is active and the left button is still
            // down.
            if (_screenEdgeKey == null || e.LeftButton != MouseButtonState.Pressed) return;
            double w = Math.Max(1, ScreenZoneCanvas.ActualWidth);
            double frac = ClampUnit(e.GetPosition(ScreenZoneCanvas).X / w);
            // Undo is pushed on the first move only, so a whole drag is one undo step, and a press
            // with no movement pushes none.
            if (!_screenEdgeMoved) PushUndo();
            _screenEdgeMoved = true;
            // The pointer's distance from the unit's centre is half its width. With a 120° view, a
            // centre at 0.5 and the pointer at 0.625, the width is 0.125 × 2 × 120 = 30°. Because
            // of the absolute value, either grip gives the same result.
            double widthFrac = Math.Abs(frac - UnitFraction(_screenEdgeKey));
            SetUnitWidthDeg(_screenEdgeKey, widthFrac * 2 * CurrentFovDeg(), false);
            // The layout is updated live on every move; the placements are saved only on release.
            _plugin.UpdateImmersionLayout(false);
            RebuildScreenView();
        }

        private void ScreenZone_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_screenEdgeKey == null) return;
            ScreenZoneCanvas.ReleaseMouseCapture();
            // The key is cleared before saving, so any later MouseMove stops resizing.
            string key = _screenEdgeKey; _screenEdgeKey = null;
            _plugin.PersistPlacements();
            ScreenHint.Text = ScreenUnitLabel(key) + " now reads " + (int)Math.Round(UnitWidthDeg(key)) + "° of your view.";
            RebuildScreenView();
        }

        // ---- Rail pills (drag to aim, click to identify) ------------------------------------------------

        private void ScreenPill_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is FrameworkElement f) || !(f.Tag is string key)) return;
            var u = BuildPlaceables().FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            // A key with no matching unit yields a default tuple with a null Key, and the press is
            // ignored.
            if (u.Key == null) return;
            var p = e.GetPosition(ScreenRailCanvas);
            _screenDragKey = key;
            _screenDragIds = u.HeadKeys ?? new List<string> { key };
            _screenDragStartX = p.X;
            // Starting fraction for the move deltas below.
            _screenDragLastFrac = ArcFraction(p);
            _screenDragMoved = false;
            // Flash the real lights so the player sees which bar is being aimed.
            _plugin.SimuLight.IdentifySegments(_screenDragIds);
            ScreenHint.Text = u.Label + " is lit on your rig — drag to where it should read.";
            ScreenRailCanvas.CaptureMouse();
            e.Handled = true;
        }

        private void ScreenRail_MouseMove(object sender, MouseEventArgs e)
        {
            if (_screenDragKey == null || e.LeftButton != MouseButtonState.Pressed) return;
            Point p = e.GetPosition(ScreenRailCanvas);
            // Horizontal jitter below the system drag distance is ignored, so a plain click only
            // flashes the lights and changes nothing.
            if (!_screenDragMoved &&
                Math.Abs(p.X - _screenDragStartX) < SystemParameters.MinimumHorizontalDragDistance)
                return;
            double f = ArcFraction(p);
            // Moving by the *fractional change* rather than re-snapping to the cursor: grabbing a pill off
            // centre otherwise makes it jump to wherever the cursor already was.
            double delta = f - _screenDragLastFrac;
            // Changes below 0.0001 are skipped, avoiding needless redraws.
            if (Math.Abs(delta) < 0.0001) return;

            if (!_screenDragMoved) PushUndo();
            _screenDragMoved = true;
            // The pad moves by the change, not to the pointer. A pad at 0.40, grabbed at 0.43 with
            // the pointer then moved to 0.48, gets delta 0.05 and lands at 0.45.
            SetUnitFraction(_screenDragKey, ClampUnit(UnitFraction(_screenDragKey) + delta), false);
            // Updating the last fraction on each move keeps every delta relative to the previous
            // move.
            _screenDragLastFrac = f;
            RebuildScreenView();
        }
    }
}
