using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GameReaderCommon;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using RendaTro.Interop;
using SimHub.Plugins.Styles;
using Wotever;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using PixelFormat = System.Windows.Media.PixelFormat;
using PixelFormats = System.Windows.Media.PixelFormats;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using UserControl = System.Windows.Controls.UserControl;

namespace RendaTro.UI
{
    public partial class SettingsControl
    {
        // ---------------------------------------------------------------------
        //  ZONE DRAWING (polygon zones composed on top of the painted glass) [v1.13]
        // ---------------------------------------------------------------------

        // Draws one zone's outline + vertex dots + label onto the zone canvas,
        // scaling the normalized 0..1 points to the canvas's current size. Include zones
        // render green, exclude zones red.
        private void DrawZone(MaskZone z, double w, double h, bool closed, bool selected, int number)
        {
            if (z?.Points == null || z.Points.Count == 0) return;

            var col = z.Exclude ? Color.FromRgb(235, 45, 45) : Color.FromRgb(0, 215, 0);
            var fill = z.Exclude ? Color.FromArgb(70, 210, 0, 0) : Color.FromArgb(70, 0, 200, 0);

            var pc = new PointCollection();
            foreach (var p in z.Points) pc.Add(new Point(p.X * w, p.Y * h));

            if (closed && z.Points.Count >= 3)
            {
                var poly = new System.Windows.Shapes.Polygon
                {
                    Points = pc,
                    Stroke = new SolidColorBrush(col),
                    StrokeThickness = selected ? 2.5 : 1.5,
                    Fill = new SolidColorBrush(fill),
                    IsHitTestVisible = false
                };
                GlassZoneCanvas.Children.Add(poly);
            }
            else
            {
                // Still drawing — open polyline through the points placed so far.
                var line = new System.Windows.Shapes.Polyline
                {
                    Points = pc,
                    Stroke = new SolidColorBrush(col),
                    StrokeThickness = 2.0,
                    IsHitTestVisible = false
                };
                GlassZoneCanvas.Children.Add(line);
            }

            double r = selected ? 5.5 : 4.0;
            for (int i = 0; i < z.Points.Count; i++)
            {
                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = r * 2, Height = r * 2,
                    Fill = new SolidColorBrush(Colors.White),
                    Stroke = new SolidColorBrush(col),
                    StrokeThickness = 1.5,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(dot, z.Points[i].X * w - r);
                Canvas.SetTop(dot, z.Points[i].Y * h - r);
                GlassZoneCanvas.Children.Add(dot);
            }

            if (number > 0 && z.Points.Count >= 3)
            {
                double cx = 0, cy = 0;
                foreach (var p in z.Points) { cx += p.X; cy += p.Y; }
                cx = cx / z.Points.Count * w;
                cy = cy / z.Points.Count * h;
                var label = new TextBlock
                {
                    Text = z.Exclude ? $"Zone {number} (exclude)" : $"Zone {number}",
                    Foreground = new SolidColorBrush(Colors.White),
                    Background = new SolidColorBrush(Color.FromArgb(selected ? (byte)210 : (byte)150, 0, 0, 0)),
                    FontSize = 11,
                    FontWeight = selected ? FontWeights.Bold : FontWeights.Normal,
                    Padding = new Thickness(4, 1, 4, 1),
                    IsHitTestVisible = false
                };
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(label, cx - label.DesiredSize.Width / 2);
                Canvas.SetTop(label, cy - label.DesiredSize.Height / 2);
                GlassZoneCanvas.Children.Add(label);
            }
        }

        private void GlassZoneAddInclude_Click(object sender, RoutedEventArgs e) => BeginNewZone(exclude: false);
        private void GlassZoneAddExclude_Click(object sender, RoutedEventArgs e) => BeginNewZone(exclude: true);

        private void BeginNewZone(bool exclude)
        {
            FinishOrCancelDrawing(commit: true);
            _glassDrawingZone = new MaskZone { Exclude = exclude, Points = new List<MaskPoint>() };
            _glassDrawingActive = true;
            _glassSelectedZone = null;
            RenderGlassZones();
            int n = (_glassZones?.Count ?? 0) + 1;
            GlassStatus.Text = exclude
                ? $"Zone {n} (EXCLUDE) — click points around the area to REMOVE. When you're back near the start, click the first dot to close (or double-click / right-click)."
                : $"Zone {n} (INCLUDE) — click points around where light reads best. When you're back near the start, click the first dot to close (or double-click / right-click).";
        }

        private void GlassZoneFinish_Click(object sender, RoutedEventArgs e) => FinishOrCancelDrawing(commit: true);

        // Ends the current in-progress zone. commit=true keeps it (≥3 points) and selects it;
        // commit=false (or fewer than 3 points) discards it.
        private void FinishOrCancelDrawing(bool commit) 
        {
            if (!_glassDrawingActive || _glassDrawingZone == null)
            {
                _glassDrawingActive = false;
                _glassDrawingZone = null;
                return;
            }
            bool added = false;
            if (commit && _glassDrawingZone.Points.Count >= 3)
            {
                _glassZones.Add(_glassDrawingZone);
                _glassSelectedZone = _glassDrawingZone;
                added = true;
            }
            _glassDrawingZone = null;
            _glassDrawingActive = false;
            RecomposeGlass();
            RenderGlassZones();
            if (added && GlassStatus != null)
                GlassStatus.Text = $"Zone {_glassZones.Count} added ({(_glassSelectedZone.Exclude ? "exclude" : "include")}). Add another zone, drag its points to reshape, or Save.";
        }

        private void GlassZoneDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_glassSelectedZone == null)
            {
                GlassStatus.Text = "Click a zone to select it first, then Delete.";
                return;
            }
            _glassZones.Remove(_glassSelectedZone);
            _glassSelectedZone = null;
            RecomposeGlass();
            RenderGlassZones();
            GlassStatus.Text = "Zone deleted.";
        }

        private void GlassZoneClear_Click(object sender, RoutedEventArgs e)
        {
            if ((_glassZones == null || _glassZones.Count == 0) && !_glassDrawingActive) return;
            _glassZones.Clear();
            _glassDrawingZone = null;
            _glassDrawingActive = false;
            _glassSelectedZone = null;
            RecomposeGlass();
            RenderGlassZones();
            GlassStatus.Text = "All zones cleared.";
        }

        // v1.20.3a — add a full-frame INCLUDE zone so exclude zones have something to
        // carve out of: with nothing but exclude zones the composed mask is empty, and once
        // a full-frame include exists the exclude zones carve their areas out of it.
        //
        // It's a NORMAL zone — rendered, selectable, and draggable/deletable via the usual
        // corner handles if you only want to include part of the frame.
        private void GlassZoneIncludeRest_Click(object sender, RoutedEventArgs e)
        {
            FinishOrCancelDrawing(commit: true);

            var existing = _glassZones?.FirstOrDefault(IsFullFrameInclude);
            if (existing != null)
            {
                _glassSelectedZone = existing;
                RenderGlassZones();
                GlassStatus.Text = "There's already an “include everything” zone — drag its corners to resize, or Delete it.";
                return;
            }

            var z = new MaskZone
            {
                Exclude = false,
                Points = new List<MaskPoint>
                {
                    new MaskPoint { X = 0, Y = 0 },
                    new MaskPoint { X = 1, Y = 0 },
                    new MaskPoint { X = 1, Y = 1 },
                    new MaskPoint { X = 0, Y = 1 }
                }
            };
            _glassZones.Insert(0, z);
            _glassSelectedZone = z;
            RecomposeGlass();
            RenderGlassZones();

            int excludes = _glassZones.Count(o => o != null && o.Exclude);
            GlassStatus.Text = excludes > 0
                ? $"Added an “include everything” zone; your {excludes} exclude zone(s) carve out of it. Drag its corners or Delete it."
                : "Added an “include everything” zone (green). Add exclude zones to carve out areas. Drag its corners or Delete it.";
        }

        // True if the zone is an include zone whose outline is (almost exactly) the full
        // normalized frame.
        private static bool IsFullFrameInclude(MaskZone z)
        {
            if (z == null || z.Exclude || z.Points == null || z.Points.Count != 4) return false;
            foreach (var p in z.Points)
            {
                bool nearX = p.X <= 0.0001 || p.X >= 0.9999;
                bool nearY = p.Y <= 0.0001 || p.Y >= 0.9999;
                if (!(nearX && nearY)) return false;
            }
            return true;
        }

        // ---- mouse interaction over the fixed capture frame ---------------

        private void GlassZoneCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double w = GlassZoneCanvas.ActualWidth, h = GlassZoneCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;
            var pos = e.GetPosition(GlassZoneCanvas);

            if (_glassDrawingActive && _glassDrawingZone != null) // adding points, polygon style
            {
                var pts = _glassDrawingZone.Points;
                if (e.ClickCount >= 2) { if (pts.Count >= 3) FinishOrCancelDrawing(true); return; }
                if (pts.Count >= 3)
                {
                    double dx = pos.X - pts[0].X * w, dy = pos.Y - pts[0].Y * h;
                    if (dx * dx + dy * dy <= 12 * 12) { FinishOrCancelDrawing(true); return; }
                }
                pts.Add(new MaskPoint { X = ClampUnit(pos.X / w), Y = ClampUnit(pos.Y / h) });
                RenderGlassZones();
                if (pts.Count >= 3) RecomposeGlass();
                int n = (_glassZones?.Count ?? 0) + 1;
                GlassStatus.Text = pts.Count < 3
                    ? $"Zone {n}: {pts.Count} point{(pts.Count == 1 ? "" : "s")} — keep clicking to trace the shape (at least 3)."
                    : $"Zone {n}: {pts.Count} points — click the first dot, double-click, or right-click to finish.";
                return;
            }

            if (e.ClickCount >= 2 && TryHitEdge(pos, w, h, out var edgeZone, out var insertAt))
            {
                edgeZone.Points.Insert(insertAt, new MaskPoint { X = ClampUnit(pos.X / w), Y = ClampUnit(pos.Y / h) });
                _glassSelectedZone = edgeZone;
                RecomposeGlass();
                RenderGlassZones();
                return;
            }

            if (TryHitVertex(pos, w, h, out var zone, out int idx))
            {
                _glassDragZone = zone;
                _glassDragIdx = idx;
                _glassSelectedZone = zone;
                GlassZoneCanvas.CaptureMouse();
                RenderGlassZones();
                return;
            }

            _glassSelectedZone = HitZone(ClampUnit(pos.X / w), ClampUnit(pos.Y / h));
            RenderGlassZones();
        }

        private void GlassZoneCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (_glassDragZone == null || _glassDragIdx < 0 || _glassDragIdx >= _glassDragZone.Points.Count) return;
            double w = GlassZoneCanvas.ActualWidth, h = GlassZoneCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;
            var p = e.GetPosition(GlassZoneCanvas);
            _glassDragZone.Points[_glassDragIdx].X = ClampUnit(p.X / w);
            _glassDragZone.Points[_glassDragIdx].Y = ClampUnit(p.Y / h);
            RenderGlassZones();
            RecomposeGlass();
        }

        private void GlassZoneCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_glassDragZone != null)
            {
                _glassDragZone = null;
                _glassDragIdx = -1;
                GlassZoneCanvas.ReleaseMouseCapture();
            }
        }

        // Right-click a vertex to delete it (keep at least 3), or right-click empty space
        // to finish an in-progress zone so right-click can only ever help, never hurt.
        private void GlassZoneCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_glassDrawingActive) { FinishOrCancelDrawing(commit: true); e.Handled = true; return; }
            double w = GlassZoneCanvas.ActualWidth, h = GlassZoneCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;
            var pos = e.GetPosition(GlassZoneCanvas);
            if (TryHitVertex(pos, w, h, out var zone, out int idx) && zone.Points.Count > 3)
            {
                zone.Points.RemoveAt(idx);
                _glassSelectedZone = zone;
                RecomposeGlass();
                RenderGlassZones();
                e.Handled = true;
            }
        }

        private static double ClampUnit(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        // Topmost vertex (newest zone first) within the 9px grab radius of a click.
        private bool TryHitVertex(Point pos, double w, double h, out MaskZone zone, out int idx)
        {
            zone = null; idx = -1;
            if (_glassZones == null) return false;
            for (int zi = _glassZones.Count - 1; zi >= 0; zi--)
            {
                var z = _glassZones[zi];
                if (z?.Points == null) continue;
                for (int pi = 0; pi < z.Points.Count; pi++)
                {
                    double dx = z.Points[pi].X * w - pos.X, dy = z.Points[pi].Y * h - pos.Y;
                    if (dx * dx + dy * dy <= 81)
                    {
                        zone = z; idx = pi; return true;
                    }
                }
            }
            return false;
        }

        // Topmost zone EDGE (segment between two of a zone's points) within a 8px grab band of
        // the click → the zone + the index at which to insert the new vertex so it falls on that
        // edge (a double-click on an edge adds a point there). Checked only after TryHitVertex
        // misses, so near a corner the vertex grab wins. Returns false if no edge is near
        // (caller falls back to inside-hit).
        private bool TryHitEdge(Point pos, double w, double h, out MaskZone zone, out int insertIdx)
        {
            zone = null; insertIdx = -1;
            if (_glassZones == null) return false;
            double bestSq = 8.0 * 8.0; // tighter than the 9px vertex disc so corners still win
            for (int zi = _glassZones.Count - 1; zi >= 0; zi--)
            {
                var z = _glassZones[zi];
                if (z?.Points == null || z.Points.Count < 2) continue;
                int n = z.Points.Count;
                for (int i = 0; i < n; i++)
                {
                    var a = z.Points[i]; var b = z.Points[(i + 1) % n]; // wrap: last→first edge
                    double d = PointSegDistSq(pos.X, pos.Y, a.X * w, a.Y * h, b.X * w, b.Y * h);
                    if (d <= bestSq)
                    {
                        bestSq = d; zone = z; insertIdx = i + 1; // inserted between a and b
                    }
                }
                if (zone != null) return true;
            }
            return zone != null;
        }

        private static double PointSegDistSq(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay;
            double lenSq = dx * dx + dy * dy;
            double u = lenSq <= 1e-9 ? 0 : ((px - ax) * dx + (py - ay) * dy) / lenSq;
            u = u < 0 ? 0 : (u > 1 ? 1 : u);
            double cx = ax + u * dx, cy = ay + u * dy;
            double ex = px - cx, ey = py - cy;
            return ex * ex + ey * ey;
        }

        // Topmost (newest first) zone whose closed outline contains the click.
        private MaskZone HitZone(double nx, double ny)
        {
            if (_glassZones == null) return null;
            for (int i = _glassZones.Count - 1; i >= 0; i--)
            {
                var z = _glassZones[i];
                if (z?.Points == null || z.Points.Count < 3) continue;
                if (PointInPolyNorm(z.Points, nx, ny)) return z;
            }
            return null;
        }

        private static bool PointInPolyNorm(List<MaskPoint> pts, double x, double y)
        {
            bool inside = false;
            int n = pts.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = pts[i].X, yi = pts[i].Y, xj = pts[j].X, yj = pts[j].Y;
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }

        // The game pushes the current simulator frame over with its hotkey into a
        // bounded in-memory slot. Polling watches the slot's sequence number and
        // re-freezes the editor onto each newly captured frame.
        private void PollCapturedFrame()
        {
            int seq = _plugin.CapturedFrameSeq;
            if (seq == _glassLastCapSeq) return;
            _glassLastCapSeq = seq;
            if (seq != 0 && _plugin.TryGetCapturedFrame(out byte[] pixels, out int cw, out int ch))
            {
                _glassFrameRaw = pixels;
                _glassFrameRawW = cw;
                _glassFrameRawH = ch;
                RenderGlassFrame();
                GlassNoFrame.Visibility = Visibility.Collapsed;
                GlassStatus.Text = "Captured from game (hotkey) — paint the glass, then Save.";
            }
        }

        // Driven by the glass tab's dashboard timer.
        private void UpdateGlassEditor()
        {
            if (GlassCarLabel == null) return;
            PollCapturedFrame();

            // Game + car key: a change refreshes the dropdowns and, when following the
            // live game, reloads that car's mask.
            string labelKey = (_plugin.CurrentGame ?? "?") + "::" + (_plugin.CurrentCar ?? "?");
            if (labelKey != _glassLabelKey)
            {
                _glassLabelKey = labelKey;
                RefreshGlassProfileDropdowns();   // populates / refreshes the Game+Car dropdowns
                if (_glassFollowLive)
                {
                    UpdateGlassCarLabel();
                    // v1.14.2: follow the game live. A car/game change lands here while NOT
                    // mid-paint/learn/compare — reload ITS mask.
                    if (!_glassPainting && !_glassLearning && !_glassCompareActive)
                    {
                        _glassEditGame = _plugin.CurrentGame;
                        _glassEditCar = _plugin.CurrentCar;
                        LoadGlassMaskForCurrentCar();
                    }
                }
            }

            // A running detection finishes by itself — apply the result the moment it
            // completes. In auto mode the candidate is shown next to your mask and applied
            // to the lights; it is only saved via "Use auto mask".
            if (_glassLearning)
            {
                bool[] learned = null;
                bool running, done;
                if (_glassEditInterior)
                {
                    running = _plugin.SimuLight.InteriorLearnInProgress;
                    done = _plugin.SimuLight.TryGetLearnedInteriorMask(out learned);
                }
                else
                {
                    running = _plugin.SimuLight.GlassLearnInProgress;
                    done = _plugin.SimuLight.TryGetLearnedGlassMask(out learned);
                }
                if (running)
                {
                    GlassStatus.Text = _glassAutoMode
                        ? "Auto-detecting the cockpit… keep driving (motion separates cabin from world)."
                        : "Detecting… keep driving.";
                }
                else if (done && learned != null && learned.Length == _glCols * _glRows)
                {
                    _glassLearning = false;
                    // Auto-detect paints over whatever is captured — a frozen old car
                    // would falsely suggest it applies to the new car (v1.11.5).
                    if (GlassFrameImage.Source == null) GlassFreeze_Click(null, null);
                    if (_glassAutoMode)
                    {
                        _glassAutoCandidate = (bool[])learned.Clone();
                        _glassCompareActive = true;   // LiveApply now applies the candidate
                        _plugin.SimuLight.SetGlassMask(_glassAutoCandidate);
                        ShowGlassAutoView(_glassAutoCandidate);
                        double iou = MaskIoU(_glassCompareManual, _glassAutoCandidate);
                        GlassStatus.Text = $"Auto-detected cockpit shown below your mask · overlap {iou:P0}. "
                                         + "Lights now show AUTO — “Use auto mask” to keep it or “Back to my mask”.";
                        if (_glassFrameBmp == null)
                            GlassStatus.Text += "  (Freeze a frame to see the cockpit behind the auto mask.)";
                        GlassUseAutoButton.Visibility = Visibility.Visible;
                        GlassBackToManualButton.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        _glassBase = (bool[])learned.Clone();
                        RecomposeGlass();
                        RenderGlassZones();
                        GlassStatus.Text = _glassEditInterior
                            ? "Auto-detected interior — tweak (left=add, right=erase) and Save."
                            : "Auto-detected — tweak (left=glass, right=erase) and Save.";
                    }
                }
            }

            if (AutoGlassStatusBar != null)
            {
                string agStatus = _plugin.AutoGlassStatus;
                if (string.IsNullOrEmpty(agStatus))
                {
                    AutoGlassStatusBar.Visibility = Visibility.Collapsed;
                }
                else
                {
                    AutoGlassStatusText.Text = agStatus;
                    AutoGlassStatusBar.Visibility = Visibility.Visible;
                }
            }

            // v1.20.3b — the plugin raises GlassProfileRevision whenever a stored glass
            // profile changes. Refresh the dropdowns, and when following the live game with
            // nothing in progress, reload that car's mask and freeze a frame if none is shown.
            if (_plugin.GlassProfileRevision != _lastGlassProfileRevision)
            {
                _lastGlassProfileRevision = _plugin.GlassProfileRevision;
                RefreshGlassProfileDropdowns();
                if (_glassFollowLive && !_glassPainting && !_glassLearning && !_glassCompareActive)
                {
                    LoadGlassMaskForCurrentCar();
                    UpdateGlassCarLabel();
                    if (GlassFrameImage.Source == null) GlassFreeze_Click(null, null);
                }
            }

            if (_glassHeatOn) RenderGlassHeat();
        }

        // v1.15.0 — GLASS auto-detection. Driving does the job: the cabin stays still
        // while the world moves past the glass. The result is shown next to the saved
        // mask as a candidate; keeping it is a separate choice (GlassUseAuto_Click).

        private void GlassAutoDetect_Click(object sender, RoutedEventArgs e)
        {
            if (_plugin?.SimuLight == null) return;
            if (!_glassFollowLive)
            {
                GlassStatus.Text = "Click \"Edit live car\" first — auto-detect reads the car you're driving.";
                return;
            }
            HideGlassAutoView();
            // The saved mask, for the overlap shown once the candidate is ready.
            _glassCompareManual = _plugin.FindGlassProfile(_plugin.CurrentGame, _plugin.CurrentCar)?.GlassMask;
            _glassAutoMode = true;
            _glassLearning = true;
            _plugin.SimuLight.BeginGlassLearn(20.0);
            GlassStatus.Text = "Auto-detecting the cockpit… keep driving ~20 s.";
        }

        private void GlassUseAuto_Click(object sender, RoutedEventArgs e)
        {
            if (_glassAutoCandidate == null) return;
            _plugin.SaveAutoGlassProfile(_plugin.CurrentGame, _plugin.CurrentCar, _glassAutoCandidate);
            LoadGlassMaskForCurrentCar();
            GlassStatus.Text = "Saved the auto-detected cockpit mask for this car.";
        }

        private void GlassBackToManual_Click(object sender, RoutedEventArgs e)
        {
            LoadGlassMaskForCurrentCar();
            GlassStatus.Text = "Back to your saved mask.";
        }

        // Auto view: the auto mask over the same still frame, next to the manual one.
        // Hide restores the card to its single-view state.
        private void ShowGlassAutoView(bool[] auto)
        {
            _glassAutoViewActive = true;
            if (GlassFrameImageAuto != null) GlassFrameImageAuto.Source = _glassFrameBmp;
            RenderGlassAutoMask(auto);
            if (GlassHostAutoBorder   != null) GlassHostAutoBorder.Visibility   = Visibility.Visible;
            if (GlassAutoCaption      != null) GlassAutoCaption.Visibility      = Visibility.Visible;
            if (GlassManualCaption    != null) GlassManualCaption.Visibility     = Visibility.Visible;
        }

        private void HideGlassAutoView()
        {
            _glassAutoViewActive = false;
            _glassAutoMode       = false;
            _glassCompareActive  = false;
            _glassLearning       = false;
            _glassAutoCandidate  = null;
            if (GlassHostAutoBorder   != null) GlassHostAutoBorder.Visibility   = Visibility.Collapsed;
            if (GlassAutoCaption      != null) GlassAutoCaption.Visibility      = Visibility.Collapsed;
            if (GlassManualCaption    != null) GlassManualCaption.Visibility     = Visibility.Collapsed;
            if (GlassUseAutoButton    != null) GlassUseAutoButton.Visibility    = Visibility.Collapsed;
            if (GlassBackToManualButton != null) GlassBackToManualButton.Visibility = Visibility.Collapsed;
        }

        // Paints the auto candidate as a green/red overlay on the dim frame: green =
        // predicted glass, red = predicted cabin. Zones are NOT applied here — they're
        // manual edits, not part of the proposal.
        private void RenderGlassAutoMask(bool[] auto)
        {
            if (auto == null) return;
            if (_glassAutoOverlayBmp == null
                || _glassAutoOverlayBmp.PixelWidth != _glCols
                || _glassAutoOverlayBmp.PixelHeight != _glRows)
            {
                _glassAutoOverlayBmp = new WriteableBitmap(_glCols, _glRows, 96, 96, PixelFormats.Bgra32, null);
                GlassAutoOverlayImage.Source = _glassAutoOverlayBmp;
            }
            int n = _glCols * _glRows;
            byte[] px = new byte[n * 4];
            for (int i = 0; i < n; i++)
            {
                bool g = i < auto.Length && auto[i];
                int o = i * 4;
                if (g)
                {
                    px[o] = 0; px[o + 1] = 200; px[o + 2] = 0; px[o + 3] = 175;   // green = glass (BGRA)
                }
                else
                {
                    px[o] = 40; px[o + 1] = 40; px[o + 2] = 210; px[o + 3] = 95;  // red = cabin
                }
            }
            _glassAutoOverlayBmp.WritePixels(new Int32Rect(0, 0, _glCols, _glRows), px, _glCols * 4, 0);
        }

        private static double MaskIoU(bool[] a, bool[] b)
        {
            if (a == null || b == null) return 0;
            int inter = 0, union = 0, n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                if (a[i] && b[i]) inter++;
                if (a[i] || b[i]) union++;
            }
            return union <= 0 ? 0.0 : (double)inter / union;
        }


        private void GlassHost_SizeChanged(object sender, SizeChangedEventArgs e) => RenderGlassZones();

        // ---- mouse painting --------------------------------------------------------

        private void GlassInput_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_glassEdit == null) return;
            _glassPainting = true;
            _glassPaintValue = e.ChangedButton == MouseButton.Left; // left paints, right erases
            GlassInput.CaptureMouse();
            PaintGlassAt(e.GetPosition(GlassInput));
        }

        private void GlassInput_MouseMove(object sender, MouseEventArgs e)
        {
            if (_glassPainting) PaintGlassAt(e.GetPosition(GlassInput));
        }

        private void GlassInput_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _glassPainting = false;
            GlassInput.ReleaseMouseCapture();
        }

        // v1.14.0: paints into the BASE layer, then RECOMPOSES the effective mask
        // (base overlaid by zones) so the displayed grid + the tinted frame stay in sync.
        // The brush is a disc of cells centered on the cursor cell, its diameter the brush
        // size; every covered cell gets the same value (left=add, right=erase). Cells off
        // the grid are skipped.
        private void PaintGlassAt(Point p)
        {
            double w = GlassInput.ActualWidth, h = GlassInput.ActualHeight;
            int n = _glCols * _glRows;
            if (w <= 0 || h <= 0) return;
            if (_glassBase == null || _glassBase.Length != n) _glassBase = new bool[n];

            double nx = p.X / w; if (nx < 0) nx = 0; else if (nx > 0.999) nx = 0.999;
            double ny = p.Y / h; if (ny < 0) ny = 0; else if (ny > 0.999) ny = 0.999;
            int col = (int)(nx * _glCols);
            int row = (int)(ny * _glRows);

            double half = (_glassBrushSize - 1) / 2.0;
            int reach = (int)Math.Floor(half);
            double reachSq = (half + 0.5) * (half + 0.5);
            bool changed = false;
            for (int dy = -reach; dy <= reach; dy++)
            {
                int rr = row + dy;
                if (rr < 0 || rr >= _glRows) continue;
                for (int dx = -reach; dx <= reach; dx++)
                {
                    int cc = col + dx;
                    if (cc < 0 || cc >= _glCols) continue;
                    if (_glassBrushSize > 1 && dx * dx + dy * dy > reachSq) continue;
                    var ci = rr * _glCols + cc;
                    if (_glassBase[ci] != _glassPaintValue) { _glassBase[ci] = _glassPaintValue; changed = true; }
                }
            }

            if (changed)
            {
                RecomposeGlass();
                // v1.18.6: painting into a zone-covered spot had NO visible effect and
                // no explanation — zones are composed over the painted base. Warn live.
                int ci = row * _glCols + col;
                if (_glassZones != null && _glassZones.Count > 0
                    && _glassEdit != null && ci >= 0 && ci < _glassEdit.Length
                    && _glassEdit[ci] != _glassPaintValue)
                {
                    GlassStatus.Text = "Heads-up: a ZONE covers this spot, and zones sit on top "
                        + "of the brush — so the brush won't show here. Move/Delete the zone "
                        + "(Zones tool) to let the brush through.";
                }
            }
        }

        // Push the working mask to the LIVE engine while the editor follows the current
        // game and a car is known.
        private void LiveApplyGlassIfFollowing()
        {
            if (_glassFollowLive && _glassEdit != null && !string.IsNullOrEmpty(_plugin.CurrentCar))
            {
                // v1.14.5: the editor drives the surface it's showing — interior
                // scripts get their mask live, glass applies stay untouched.
                if (_glassEditInterior) _plugin.SimuLight.SetInteriorMask(_glassEdit);
                else _plugin.SimuLight.SetGlassMask(_glassEdit);
            }
        }
        // Brightness slider: store the value, show it, and re-render the frame.
        private void GlassBrightSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _glassBrightness = Dial.Raw(GlassBrightSlider);
            Dial.Show(GlassBrightValue, GlassBrightSlider);
            RenderGlassFrame();
        }
    }
}
