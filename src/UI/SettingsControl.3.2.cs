using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using RendaTro.Interop;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using UserControl = System.Windows.Controls.UserControl;

namespace RendaTro.UI
{
    public partial class SettingsControl
    {
        // ==================================================================
        //  Screen-view (PLACE) surface
        //
        //  Two zones stacked: the TOP is the wall of light, each light laid
        //  out as a band by how wide a share of the view it reads, over the
        //  live frame capture. The BOTTOM is the azimuth plot: the same
        //  lights seen from above on a semicircle (ahead at the top, left
        //  and right across).
        // ==================================================================

        // Where each engine's reference mark sits by default: the average
        // angle of its mapped zones when there are any, otherwise dead centre.
        private double EngineDefaultFraction(string key)
        {
            if (_zones.Count == 0 || key == null) return 0.5;
            var ordered = _zones.Values.Select(z => z.Info).OrderBy(r => r.EffectIndex).ToList();
            int n = ordered.Count;
            var members = _plugin.Settings.Groups?.FirstOrDefault(g => string.Equals(g.Id, key, StringComparison.OrdinalIgnoreCase))?.Members
                          ?? new List<string> { key };
            var mapped = new List<double>();
            for (int i = 0; i < n; i++)
                if (members.Any(m => string.Equals(m, ordered[i].TargetId, StringComparison.OrdinalIgnoreCase)))
                {
                    double p = n <= 1 ? 0.5 : (double)i / (n - 1);  // 0 = left edge … 1 = right edge
                    mapped.Add(-60 + 120 * p);                       // −60°…+60°
                }
            if (mapped.Count == 0) return 0.5;
            double star = mapped.Average();                          // −60°…+60°
            return ClampUnit(0.5 + star / CurrentFovDeg()); // recentre for the current arc
        }

        // Move an engine's reference mark so it reads as the stored unit
        // fraction for the current placement view (the view shifts it).
        private void SetUnitFraction(string key, double frac, bool persist = true)
        {
            var p = _plugin.Settings.Placements?.FirstOrDefault(q => string.Equals(q.Key, key, StringComparison.OrdinalIgnoreCase));
            double x = p?.X ?? 0, y = p?.Y ?? -0.6;
            double r = Math.Sqrt(x * x + y * y); if (r < 0.2) r = 0.6;
            double theta = (ClampUnit(frac) - 0.5) * CurrentFovDeg() * Math.PI / 180.0;
            SavePlacement(key, Math.Max(-1, Math.Min(1, r * Math.Sin(theta))),
                               Math.Max(-1, Math.Min(1, -r * Math.Cos(theta))), persist);
        }

        // An engine's read-width in degrees (how wide a share of your view
        // the screen shows it as). Taken from its placement, falling back
        // to the global screen spread, then to 25°.
        private double UnitWidthDeg(string key)
        {
            var p = _plugin.Settings.Placements?.FirstOrDefault(q => string.Equals(q.Key, key, StringComparison.OrdinalIgnoreCase));
            if (p != null && p.WidthDeg > 0) return p.WidthDeg;
            double spread = _plugin.Settings?.LightCast2?.Spread ?? 0;
            return spread > 0 ? spread : 25.0;
        }

        private void SetUnitWidthDeg(string key, double deg, bool persist = true)
        {
            var p = _plugin.Settings.Placements?.FirstOrDefault(q => string.Equals(q.Key, key, StringComparison.OrdinalIgnoreCase));
            if (p == null)
            {
                // Materialise the placement so the width has somewhere to live.
                SetUnitFraction(key, UnitFraction(key), persist);
                p = _plugin.Settings.Placements?.FirstOrDefault(q => string.Equals(q.Key, key, StringComparison.OrdinalIgnoreCase));
                if (p == null) return;
            }
            p.WidthDeg = Math.Max(4, Math.Min(120, deg));
        }

        // The engine's bar-style label, for the screen view.
        private string ScreenUnitLabel(string key)
        {
            if (key == null) return string.Empty;
            List<(string Key, string Label, Color Tint, List<string> Members)> units = BuildPlaceables();
            var u = units.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(u.Label)) return u.Label;
            return Label(key);
        }

        // ---- Screen / Room surface switching ----

        private void PlaceView_Changed(object sender, RoutedEventArgs e)
        {
            if (ScreenViewPanel == null || RoomViewPanel == null) return;
            bool toScreen = PlaceViewScreenSeg?.IsChecked == true;
            ScreenViewPanel.Visibility = toScreen ? Visibility.Visible : Visibility.Collapsed;
            RoomViewPanel.Visibility = toScreen ? Visibility.Collapsed : Visibility.Visible;
            if (toScreen)
            {
                RebuildScreenView();
                RebuildScreenLightsList();
            }
            else
            {
                RebuildPucks();
            }
        }

        private void ScreenZoneCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => RebuildScreenView();
        private void ScreenRailCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => RebuildScreenView();

        // Push the latest preview frame into the rail as the backdrop.
        // No-ops when the screen view is hidden (frame isn't rendered) or when
        // we don't have a frame yet (we keep the existing image source).
        private void UpdateScreenFrame()
        {
            if (ScreenFrameImage == null || ScreenViewPanel == null) return;
            if (ScreenViewPanel.Visibility != Visibility.Visible) return;
            byte[] argb; int w, h;
            if (_plugin.SimuLight.TryCopyPreviewFrame(480, out argb, out w, out h) && w > 0 && h > 0)
            {
                if (_screenBmp == null || _screenBmp.PixelWidth != w || _screenBmp.PixelHeight != h)
                    _screenBmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                _screenBmp.WritePixels(new Int32Rect(0, 0, w, h), argb, w * 4, 0);
                ScreenFrameImage.Source = _screenBmp;
                ScreenNoFrameText.Visibility = Visibility.Hidden;
            }
            else if (ScreenFrameImage.Source == null)
            {
                ScreenNoFrameText.Visibility = Visibility.Visible;
            }
        }

        private void RebuildScreenView()
        {
            if (ScreenZoneCanvas == null || ScreenRailCanvas == null) return;
            ScreenZoneCanvas.Children.Clear();
            ScreenRailCanvas.Children.Clear();
            _screenPills.Clear();

            double zw = ScreenZoneCanvas.ActualWidth, rw = ScreenRailCanvas.ActualWidth;
            double zh = ScreenZoneCanvas.ActualHeight;
            if (zw <= 1 || rw <= 1) return;

            DrawMonitorDividers(zw, zh);

            List<(string Key, string Label, Color Tint, List<string> Members)> units = BuildPlaceables();
            if (units.Count == 0)
            {
                var empty = new TextBlock
                {
                    Text = _plugin.SimuLight.IsTakenOver
                        ? "No light bars to place yet."
                        : "Your lights appear here the moment SimHub hands them over.",
                    Foreground = (Brush)FindResource("RafLabel"),
                    IsHitTestVisible = false,
                };
                empty.Measure(new Size(rw, 40));
                Canvas.SetLeft(empty, Math.Max(0, (rw - empty.DesiredSize.Width) / 2));
                Canvas.SetTop(empty, 40);
                ScreenRailCanvas.Children.Add(empty);
                return;
            }

            // Order left->right and lay each one out by its share of the
            // view: centred on its view fraction, as wide as its read-width.
            var ordered = units.Select(u => (u, f: UnitFraction(u.Key)))
                               .OrderBy(x => x.f).ToList();
            double fov = CurrentFovDeg();
            for (int i = 0; i < ordered.Count; i++)
            {
                var (u, cf) = ordered[i];

                // Half the read-width, as a fraction of the view.
                double half = (UnitWidthDeg(u.Key) / fov) / 2.0;
                double lo = ClampUnit(cf - half);
                double hi = ClampUnit(cf + half);

                // ---- The wall: the band, its label, and one grip per edge.
                bool sel = ScreenUnitSelected(u);
                var band = new Rectangle
                {
                    Width = Math.Max(2, (hi - lo) * zw),
                    Height = Math.Max(1, zh),
                    // Selected = a faint warm tint and an accent border.
                    Fill = sel ? (Brush)new SolidColorBrush(Color.FromArgb(0x26, 0xE9, 0xA2, 0x4A)) : Brushes.Transparent,
                    Stroke = sel ? (Brush)FindResource("RafAccent") : (Brush)new SolidColorBrush(u.Tint),
                    StrokeThickness = sel ? 2 : 1,
                    IsHitTestVisible = false,
                };
                Canvas.SetLeft(band, lo * zw);
                Canvas.SetTop(band, 0);
                ScreenZoneCanvas.Children.Add(band);

                // A flat label plate centred on the band.
                var bandText = new TextBlock
                {
                    Text = u.Label, FontSize = 11, FontWeight = FontWeights.Bold,
                    Padding = new Thickness(5, 2, 5, 2),
                    Foreground = sel ? (Brush)FindResource("RafOnLight") : (Brush)FindResource("RafText"),
                    Background = sel ? (Brush)FindResource("RafAccent")
                                     : new SolidColorBrush(Color.FromArgb(0xD2, 0x05, 0x06, 0x0A)),
                    IsHitTestVisible = false,
                };
                bandText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(bandText, ClampUnit((lo + hi) / 2) * zw - bandText.DesiredSize.Width / 2);
                Canvas.SetTop(bandText, zh / 2 - bandText.DesiredSize.Height / 2);
                ScreenZoneCanvas.Children.Add(bandText);

                // One grip per edge, so the read-width is dragged rather than
                // typed as a number: a 9px hit strip straddling the boundary.
                foreach (bool left in new[] { true, false })
                {
                    double bnd = left ? lo : hi;
                    var grip = new Rectangle
                    {
                        Width = 9, Height = Math.Max(1, zh),
                        Fill = Brushes.Transparent, Cursor = Cursors.SizeWE,
                        Tag = u.Key + (left ? "@@L" : "@@R"),
                        ToolTip = "Drag to change how wide " + u.Label + " reads (now "
                                  + (int)Math.Round(UnitWidthDeg(u.Key)) + "°).\n"
                                  + "Right-click the band to hand it back to the shared spread.",
                    };
                    grip.MouseLeftButtonDown += ScreenEdge_MouseDown;
                    Canvas.SetLeft(grip, bnd * zw - 4.5);
                    Canvas.SetTop(grip, 0);
                    ScreenZoneCanvas.Children.Add(grip);
                }
            }

            // A two-tone border around the zone canvas, over the bands.
            DrawCaptureFrame(zw, zh);

            // ---- The dots, on the azimuth plot in the rail below: where an
            // engine's mark lands across the arc is how far left or right of
            // dead ahead its light points.
            DrawAzimuthPlot(rw, ScreenRailCanvas.ActualHeight,
                ordered.Select(o => (o.u, o.f)).ToList());

            // Hint: the standing explanation of the surface, written only
            // while it is still empty.
            if (ScreenHint != null && string.IsNullOrEmpty(ScreenHint.Text))
            {
                ScreenHint.Text = $"{ordered.Count} lights across {(int)Math.Round(CurrentFovDeg())}° of view.";
            }
        }

        private Point ArcPoint(double fraction, double r)
        {
            // Angle from ahead-centre: fraction 0.5 = 0°, 0 = −hfov/2, 1 = +hfov/2.
            double theta = (ClampUnit(fraction) - 0.5) * CurrentFovDeg() * Math.PI / 180.0;
            return new Point(_arcCx + Math.Sin(theta) * _arcRx * r,
                             _arcCy - Math.Cos(theta) * _arcRy * r);
        }

        // Inverse of ArcPoint: the 0..1 view fraction a tap at `p` reads.
        // At the arc's centre itself the angle is undefined, so it reads dead centre.
        private double ArcFraction(Point p)
        {
            if (_arcRx <= 0 || _arcRy <= 0) return 0.5;
            double x = (p.X - _arcCx) / _arcRx, y = (_arcCy - p.Y) / _arcRy;
            if (Math.Abs(x) < 1e-9 && Math.Abs(y) < 1e-9) return 0.5;
            double theta = Math.Atan2(x, y) * 180.0 / Math.PI;   // ±90 left/right, 0 ahead
            return ClampUnit(0.5 + theta / Math.Max(1, CurrentFovDeg()));
        }

        // The azimuth plot: a semicircle with the wearer at its foot, each
        // light's band carried onto it as an arc and a dot at its centre.
        private void DrawAzimuthPlot(double w, double h,
                                     List<((string Key, string Label, Color Tint, List<string> Members) u, double f)> ordered)
        {
            Polyline Arc(double from, double to, double r, Brush stroke, double thickness, double opacity)
            {
                var pl = new Polyline
                {
                    Stroke = stroke, StrokeThickness = thickness, Opacity = opacity,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                };
                const int steps = 32;
                for (int i = 0; i <= steps; i++)
                    pl.Points.Add(ArcPoint(from + (to - from) * i / steps, r));
                return pl;
            }

            if (w <= 40 || h <= 40) return;
            var plot = ScreenRailCanvas;
            // Wearer at the arc's chord, near the bottom of the rail.
            _arcCx = w / 2; _arcCy = h - 14;
            _arcRx = w / 2 - 26;
            _arcRy = h - 48;

            var outline = (Brush)FindResource("RafBorder");
            var axis = (Brush)FindResource("RafLabel");

            // The full extent, one untinted line.
            plot.Children.Add(Arc(0, 1, 1.0, outline, 1, 1));

            // Monitor-edge spokes on a triple-monitor rig: a thick outer
            // stroke with a thinner inner one, from near the wearer out
            // past the arc.
            if (string.Equals(_plugin?.Settings?.FovCalc?.Layout, "Triple", StringComparison.OrdinalIgnoreCase))
            {
                foreach (double frac in new[] { 1.0 / 3.0, 2.0 / 3.0 })
                {
                    var inner = ArcPoint(frac, 0.16);
                    var outer = ArcPoint(frac, 1.1);
                    foreach (var (stroke, thickness) in new[] { (MarkerOuter, 5.0), (MarkerInner, 2.0) })
                    {
                        plot.Children.Add(new Line
                        {
                            X1 = inner.X, Y1 = inner.Y, X2 = outer.X, Y2 = outer.Y,
                            Stroke = stroke, StrokeThickness = thickness,
                        });
                    }
                }
            }

            double fov = CurrentFovDeg();

            // Each light's cone in its tint, on its own ring so neighbouring
            // arcs don't bury each other.
            int rank = 0;
            for (int i = 0; i < ordered.Count; i++)
            {
                var u = ordered[i].u;
                double f = ordered[i].f;
                double bHalf = Math.Min(0.48, UnitWidthDeg(u.Key) / (2 * Math.Max(1, fov)));
                // Step the ring outwards per light, repeating every six.
                double lift = (rank++ % 6) * 0.055;
                double r = 0.58 + lift;
                bool em = ScreenUnitSelected(u);
                var fill = new SolidColorBrush(u.Tint);
                plot.Children.Add(Arc(Math.Max(0, f - bHalf), Math.Min(1, f + bHalf), r,
                                   fill, em ? 9 : 7, em ? 0.55 : 0.32));

                var dotUnit = ArcPoint(f, r);
                var tabUnit = ArcPoint(f, 0.1);
                var stem = new Line
                {
                    X1 = tabUnit.X, Y1 = tabUnit.Y, X2 = dotUnit.X, Y2 = dotUnit.Y,
                    Stroke = fill, StrokeThickness = 1, Opacity = 0.4,
                };
                plot.Children.Add(stem);

                var dot = new Ellipse
                {
                    Width = em ? 15 : 12, Height = em ? 15 : 12,
                    Fill = fill,
                    Stroke = em ? (Brush)FindResource("RafAccent") : MarkerOuter,
                    StrokeThickness = em ? 2.5 : 1.5,
                    Cursor = Cursors.Hand, Tag = u.Key,
                    ToolTip = u.Label + " — reads " + (int)Math.Round(f * 100) + "% across your view "
                              + "(" + (int)Math.Round(UnitWidthDeg(u.Key)) + "° wide). "
                              + "Drag to aim it; click to flash the real bar.",
                };
                dot.MouseLeftButtonDown += ScreenPill_MouseDown;
                Canvas.SetLeft(dot, dotUnit.X - dot.Width / 2);
                Canvas.SetTop(dot, dotUnit.Y - dot.Height / 2);
                plot.Children.Add(dot);
                _screenPills[u.Key] = dot;

                // The light's name, just outside its dot.
                var tabText = new TextBlock
                {
                    Text = u.Label, FontSize = 10, FontWeight = FontWeights.Bold,
                    Foreground = em ? (Brush)FindResource("RafAccent") : (Brush)FindResource("RafText"),
                };
                tabText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var labUnit = ArcPoint(f, r + 0.085);
                Canvas.SetLeft(tabText, Math.Max(2, Math.Min(w - tabText.DesiredSize.Width - 2,
                                     labUnit.X - tabText.DesiredSize.Width / 2)));
                Canvas.SetTop(tabText, Math.Max(0, labUnit.Y - tabText.DesiredSize.Height / 2));
                plot.Children.Add(tabText);
            }

            // The wearer, at the chord.
            var dash = new Ellipse
            {
                Width = 9, Height = 9, Stroke = axis, StrokeThickness = 1.5,
                Fill = Brushes.Transparent,
            };
            Canvas.SetLeft(dash, _arcCx - 4.5);
            Canvas.SetTop(dash, _arcCy - 4.5);
            plot.Children.Add(dash);

            foreach (var (frac, label) in new[] { (0.0, "FULL LEFT"), (0.5, "AHEAD"), (1.0, "FULL RIGHT") })
            {
                var t = new TextBlock
                {
                    Text = label, FontSize = 10,
                    Foreground = axis,
                };
                t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var lp = ArcPoint(frac, frac == 0.5 ? 1.16 : 1.02);
                Canvas.SetLeft(t, Math.Max(2, Math.Min(w - t.DesiredSize.Width - 2, lp.X - t.DesiredSize.Width / 2)));
                // AHEAD sits above its point; the side labels are centred on theirs.
                double top = Math.Max(0, lp.Y - (frac == 0.5 ? t.DesiredSize.Height : t.DesiredSize.Height / 2));
                Canvas.SetTop(t, top);
                plot.Children.Add(t);
            }
        }

        // Monitor edges on the wall for a triple-monitor rig, with a header
        // per screen; otherwise one quiet line saying where to set it up.
        private void DrawMonitorDividers(double w, double zh)
        {
            if (!string.Equals(_plugin?.Settings?.FovCalc?.Layout, "Triple", StringComparison.OrdinalIgnoreCase))
            {
                var hintText = new TextBlock
                {
                    Text = "Set MEASURE YOUR SCREENS → layout to Triple to mark your monitor edges.",
                    FontSize = 11, Foreground = (Brush)FindResource("RafDay"),
                    Background = new SolidColorBrush(Color.FromArgb(0xBE, 0x05, 0x06, 0x0A)),
                    Padding = new Thickness(6, 2, 6, 2),
                    IsHitTestVisible = false, Opacity = 0.9,
                };
                hintText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(hintText, 6);
                Canvas.SetTop(hintText, Math.Max(0, zh - hintText.DesiredSize.Height - 5));
                ScreenZoneCanvas.Children.Add(hintText);
                return;
            }

            foreach (double frac in new[] { 1.0 / 3.0, 2.0 / 3.0 })
            {
                ScreenZoneCanvas.Children.Add(NewDividerLine(frac * w, zh, MarkerOuter, 7));
                ScreenZoneCanvas.Children.Add(NewDividerLine(frac * w, zh, MarkerInner, 3));
            }

            // The monitor headers: one tab per third, centred on it.
            var cols = new[] { "LEFT", "CENTER", "RIGHT" };
            for (int i = 0; i < cols.Length; i++)
            {
                var colLabel = new TextBlock
                {
                    Text = cols[i], FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = MarkerOuter,
                };
                var tab = new Border
                {
                    Background = MarkerInner,
                    Padding = new Thickness(8, 3, 8, 3),
                    CornerRadius = new CornerRadius(8),
                    BorderBrush = (Brush)FindResource("RafBorder"), BorderThickness = new Thickness(1),
                    Child = colLabel, IsHitTestVisible = false,
                };
                tab.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double cx = (i + 0.5) / 3.0 * w;
                Canvas.SetLeft(tab, Math.Max(0, Math.Min(w - tab.DesiredSize.Width, cx - tab.DesiredSize.Width / 2)));
                Canvas.SetTop(tab, 6);
                ScreenZoneCanvas.Children.Add(tab);
            }
        }

        private static Brush MakeFrozen(Color c)
        {
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }

        // A thick outer border with a thinner inner one, inset so the
        // strokes stay inside the canvas.
        private void DrawCaptureFrame(double w, double zh)
        {
            if (w <= 7 || zh <= 7) return;
            foreach (var (stroke, thickness) in new[] { (MarkerOuter, 7.0), (MarkerInner, 3.0) })
            {
                double inset = 3.5;
                var frame = new Rectangle
                {
                    Width = Math.Max(1, w - 7), Height = Math.Max(1, zh - 7),
                    Stroke = stroke, StrokeThickness = thickness,
                    Fill = Brushes.Transparent,
                    IsHitTestVisible = false, SnapsToDevicePixels = true,
                };
                Canvas.SetLeft(frame, inset);
                Canvas.SetTop(frame, inset);
                ScreenZoneCanvas.Children.Add(frame);
            }
        }

        // One '|' = two of these: a bright strip over its dark line.
        private static Line NewDividerLine(double x, double zh, Brush stroke, double thickness)
        {
            return new Line
            {
                X1 = x, Y1 = 0, X2 = x, Y2 = Math.Max(1, zh),
                Stroke = stroke, StrokeThickness = thickness,
                IsHitTestVisible = false, SnapsToDevicePixels = true,
            };
        }

        private bool ScreenUnitSelected((string Key, string Label, Color Tint, List<string> Members) u)
        {
            var members = u.Members ?? new List<string> { u.Key };
            return members.Count > 0 && members.All(_selectedTargets.Contains);
        }
    }
}
