/*
 * Builds a per-car boolean cell mask of _glCols × _glRows cells from a base mask plus an ordered
 * list of include/exclude polygon zones, and lets the user edit those zones over a captured or
 * stored reference frame. The zones are kept in normalized 0..1 coordinates. Loading a profile
 * picks the base, resets all drawing, drag and selection state, and then calls RecomposeGlass and
 * RenderGlassZones. Every later edit (adding a zone, dragging, inserting or removing a vertex,
 * deleting, clearing) changes _glassZones and then calls the same two methods. UpdateGlassEditor
 * runs repeatedly: it polls for new captured frames, reloads when the live car changes, and
 * applies learned masks, either as the new base or, in auto mode, as a side-by-side candidate the
 * user keeps or discards. The _glassDrawingActive, drag, learning and compare flags gate one
 * another, so one mode's input or reload never overwrites another mode's work.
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
using RendaTro.Interop;
using Screen = System.Windows.Forms.Screen;

namespace RendaTro.UI
{
    // The Glass editor, vehicle-profile dropdowns, and zone drawing.
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Loads the Interior or Glass data, chosen by _glassEditInterior, from one profile. With a
        /// name it looks up that exact profile; without one it takes the car's glass profile. A
        /// missing profile still leaves the editor in a usable empty-or-default state.
        /// </summary>
        private void LoadGlassMaskForTarget(string game, string car, string name = null)
        {
            // Runs first because it clears _glassLearning and the compare flags, so a learn result
            // arriving later cannot overwrite the mask loaded here.
            HideGlassAutoView();
            var p = name != null ? _plugin.FindProfile(game, car, name) : _plugin.FindGlassProfile(game, car);

            // A found profile's own name wins; otherwise the requested name is normalized, and
            // that may be null when none was given.
            _glassEditName = p != null ? BrilaZoPlugin.NormProfileName(p.Name) : BrilaZoPlugin.NormProfileName(name);
            if (GlassProfileNameBox != null) GlassProfileNameBox.Text = _glassEditName;

            int n = _glCols * _glRows;
            var savedFlat = _glassEditInterior ? p?.InteriorMask : p?.GlassMask;
            var savedBase = _glassEditInterior ? p?.InteriorBase : p?.GlassBase;
            var savedZones = _glassEditInterior ? p?.InteriorZones : p?.GlassZones;
            var fallback = _glassEditInterior ? _plugin.SimuLight.DefaultInteriorMask() : _plugin.SimuLight.DefaultGlassMask();
            // Preference order: saved base, then saved flat mask, then the plugin default, each
            // used only at the exact grid size. For example, on a 64×36 grid (2304 cells) a stored
            // 2000-cell base is skipped.
            var start = savedBase != null && savedBase.Length == n ? savedBase
                      : (savedFlat != null && savedFlat.Length == n ? savedFlat : fallback);

            // Cloned so that painting never writes into the profile's or the default's array; if
            // even the default has the wrong size, the base starts all-false.
            _glassBase = start != null && start.Length == n ? (bool[])start.Clone() : new bool[n];
            // A null result from CloneZones, such as for a profile without zones, becomes an empty
            // list, so later Add/Remove calls need no null check.
            _glassZones = MaskCompositor.CloneZones(savedZones) ?? new List<MaskZone>();
            // References left from the previous profile would point at zones that are no longer in
            // _glassZones, so drawing, selection and drag state are all reset.
            _glassDrawingZone = null;
            _glassDrawingActive = false;
            _glassSelectedZone = null;
            _glassDragZone = null;
            _glassDragIdx = -1;

            RecomposeGlass();
            RenderGlassZones();

            byte[] pixels; int w, h;
            // Only a successfully decoded reference image replaces the frame; on any failure the
            // stored frame is cleared and the "no frame" hint shows.
            if (p?.ReferenceJpeg != null && TryDecodeGlassReference(p.ReferenceJpeg, out pixels, out w, out h))
            {
                _glassFrameRaw = pixels; _glassFrameRawW = w; _glassFrameRawH = h;
                RenderGlassFrame();
                GlassNoFrame.Visibility = Visibility.Collapsed;
            }
            else
            {
                _glassFrameRaw = null; _glassFrameRawW = _glassFrameRawH = 0;
                GlassFrameImage.Source = null;
                GlassNoFrame.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Live mode shows the plugin's current game and car, with "?" standing in for an unknown
        /// game; saved mode shows the pair being edited.
        /// </summary>
        private void UpdateGlassCarLabel()
        {
            if (_glassFollowLive)
            {
                string live = _plugin.CurrentGame;
                string car = _plugin.CurrentCar;
                // NOTE: deliberately NOT naming the Interior/Glass TARGET here — the editor's
                // mode toggle already labels it (highlighted button). Mentioning it as "TARGET"
                // here could collide with the LSI "target region" concept in a new user's head.
                bool auto = _plugin.FindGlassProfile(live, car)?.GlassAuto == true;
                GlassCarLabel.Text = string.IsNullOrEmpty(car)
                    ? "Editing: live car (waiting for a car — start driving)"
                    : "Editing: " + (string.IsNullOrEmpty(live) ? "?" : live) + " · " + car + "  (live)" + (auto ? "  · auto-learned" : "");
            }
            else
            {
                GlassCarLabel.Text = "Editing saved car: " + (string.IsNullOrEmpty(_glassEditGame) ? "?" : _glassEditGame)
                    + " · " + _glassEditCar;
            }
        }

        // Paint the current edit BITMASK (_glassEdit = composed result)
        // onto the frame overlay in place. Used by _glassLearning (which paints straight into
        // _glassEdit). NOTE: the composed OVERLAY ALWAYS shows the GLASS (light) result.
        // GLASS vs INTERIOR only applies to the lighting mask in GLASS mode; INTERIOR is a
        // standalone per-mode overlay (see RenderInteriorOverlay)
        private void RepaintGlassOverlay()
        {
            // Does nothing until both the overlay bitmap and a composed mask exist, for example
            // before the first RecomposeGlass.
            if (_glassOverlayBmp == null || _glassEdit == null) return;
            // Light is GREEN in glass mode; the INTERIOR overlay is ORANGE (full red, some green).
            byte b = _glassEditInterior ? (byte)0 : (byte)0;
            byte gr = _glassEditInterior ? (byte)140 : (byte)200;   // toned down to keep the overlay unobtrusive
            byte r = _glassEditInterior ? (byte)255 : (byte)0;
            // One BGRA pixel per mask cell in row-major order. Cells that are off keep alpha 0, so
            // the frame underneath shows through.
            var px = new byte[_glCols * _glRows * 4];
            for (int i = 0; i < _glassEdit.Length; i++)
            {
                if (!_glassEdit[i]) continue;
                int o = i * 4;
                px[o + 0] = b;       // blue
                px[o + 1] = gr;      // green
                px[o + 2] = r;       // red
                px[o + 3] = 255;
            }
            // Stride is one row of cells times 4 bytes; the whole grid is rewritten on every call.
            _glassOverlayBmp.WritePixels(new Int32Rect(0, 0, _glCols, _glRows), px, _glCols * 4, 0);
        }

        // Recompose _glassEdit from (_glassBase + _glassZones) and repaint + live-apply.
        private void RecomposeGlass()
        {
            // A base of the wrong size, for example after the grid changes, is replaced by an
            // all-false one so Compose gets a base matching _glCols × _glRows.
            int n = _glCols * _glRows;
            if (_glassBase == null || _glassBase.Length != n) _glassBase = new bool[n];
            // The zones are passed in list order, which is why "include everything" is inserted at
            // the front.
            var zones = _glassDrawingActive && _glassZones != null && _glassDrawingZone?.Points != null && _glassDrawingZone.Points.Count >= 3
                ? new List<MaskZone>(_glassZones) { _glassDrawingZone } : _glassZones;
            _glassEdit = MaskCompositor.Compose(_glassBase, zones, _glCols, _glRows);
            RepaintGlassOverlay();
            LiveApplyGlassIfFollowing();
        }

        // Draw all zones (+ the one being drawn) as numbered, color-coded
        // (green = include, red = exclude) polygons with labelled vertex dots, on the canvas
        // (same geometry as the canvas so a polygon spans the captured image)
        private void RenderGlassZones()
        {
            // Both guards cover the time before layout: a missing canvas or zero size draws
            // nothing, and the next render after layout fills it in.
            if (GlassZoneCanvas == null) return;
            GlassZoneCanvas.Children.Clear();
            double w = GlassZoneCanvas.ActualWidth, h = GlassZoneCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;
            if (_glassZones != null)
                for (int i = 0; i < _glassZones.Count; i++)
                {
                    var z = _glassZones[i];
                    // The badge number is the 1-based list position, and selection is matched by
                    // reference, so numbers shift down when an earlier zone is deleted.
                    DrawZone(z, w, h, true, z == _glassSelectedZone, i + 1);
                }
            // The zone being traced is drawn open (closed=false) and numbered as the next zone,
            // but it is never in _glassZones, so hit tests ignore it.
            if (_glassDrawingActive && _glassDrawingZone != null)
                DrawZone(_glassDrawingZone, w, h, false, true, (_glassZones?.Count ?? 0) + 1);   // in-progress outline, not selectable
        }

        /// <summary>
        /// Every element gets IsHitTestVisible=false so clicks fall through to the canvas handlers,
        /// which do their own geometric hit testing.
        /// </summary>
        private void DrawZone(MaskZone z, double w, double h, bool closed, bool selected, int number)
        {
            if (z?.Points == null || z.Points.Count == 0) return;
            // net effect (subtract) vs add (union) — distinct colors so the user can see what's helping
            Color stroke = z.Exclude ? Color.FromRgb(235, 45, 45) : Color.FromRgb(0, 215, 0);
            Color fill = z.Exclude ? Color.FromArgb(70, 210, 0, 0) : Color.FromArgb(70, 0, 200, 0);
            var pc = new PointCollection();
            // Normalized points scale to canvas pixels: (0.5, 0.25) on an 800×450 canvas is drawn
            // at (400, 112.5).
            foreach (var p in z.Points) pc.Add(new Point(p.X * w, p.Y * h));
            // A filled closed polygon needs at least 3 points; with fewer, or while drawing, an
            // open polyline is drawn instead.
            if (closed && z.Points.Count >= 3)
                GlassZoneCanvas.Children.Add(new Polygon { Points = pc, Stroke = new SolidColorBrush(stroke), StrokeThickness = selected ? 2.5 : 1.5,
                    Fill = new SolidColorBrush(fill), IsHitTestVisible = false });
            else
                GlassZoneCanvas.Children.Add(new Polyline { Points = pc, Stroke = new SolidColorBrush(stroke), StrokeThickness = 2, IsHitTestVisible = false });
            double r = selected ? 5.5 : 4.0;   // big, clear vertex dots (drag grip AND click; double-click an edge inserts)
            for (int i = 0; i < z.Points.Count; i++)
            {
                var dot = new Ellipse { Width = r * 2, Height = r * 2, Fill = new SolidColorBrush(Colors.White),
                    Stroke = new SolidColorBrush(stroke), StrokeThickness = 1.5, IsHitTestVisible = false };
                // The dot is offset by its radius so its centre sits exactly on the vertex.
                Canvas.SetLeft(dot, z.Points[i].X * w - r); Canvas.SetTop(dot, z.Points[i].Y * h - r);
                GlassZoneCanvas.Children.Add(dot);
            }
            // Zones with fewer than 3 points get no badge, and number 0 or less turns the badge
            // off.
            if (number > 0 && z.Points.Count >= 3)   // number badge at the polygon centroid
            {
                double cx = 0, cy = 0;
                foreach (var p in z.Points) { cx += p.X; cy += p.Y; }
                // This is the mean of the vertices, not the area centroid: the corners (0,0),
                // (1,0), (1,1), (0,1) give (0.5, 0.5) before scaling.
                cx = cx / z.Points.Count * w; cy = cy / z.Points.Count * h;
                var lbl = new TextBlock { Text = z.Exclude ? $"Zone {number} (exclude)" : $"Zone {number}",
                    Foreground = new SolidColorBrush(Colors.White),
                    Background = new SolidColorBrush(Color.FromArgb((byte)(selected ? 210 : 150), 0, 0, 0)),
                    FontSize = 11, FontWeight = selected ? FontWeights.Bold : FontWeights.Normal, Padding = new Thickness(4, 1, 4, 1), IsHitTestVisible = false };
                // Measuring against infinite space fills DesiredSize before the block is placed,
                // so the label can be centred on the point.
                lbl.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(lbl, cx - lbl.DesiredSize.Width / 2); Canvas.SetTop(lbl, cy - lbl.DesiredSize.Height / 2);
                GlassZoneCanvas.Children.Add(lbl);
            }
        }

        private void GlassZoneAddInclude_Click(object sender, RoutedEventArgs e) => BeginNewZone(false);
        private void GlassZoneAddExclude_Click(object sender, RoutedEventArgs e) => BeginNewZone(true);

        private void BeginNewZone(bool exclude)
        {
            // Commits any zone still being traced, if it has at least 3 points, before a new one
            // starts, so switching between include and exclude never drops work.
            FinishOrCancelDrawing(true);
            _glassDrawingZone = new MaskZone { Exclude = exclude, Points = new List<MaskPoint>() };
            _glassDrawingActive = true;
            _glassSelectedZone = null;
            RenderGlassZones();
            int n = (_glassZones?.Count ?? 0) + 1;
            GlassStatus.Text = exclude
                ? $"Zone {n} (EXCLUDE) — click points around the area to REMOVE. When you're back near the start, click the first dot to close (or double-click / right-click)."
                : $"Zone {n} (INCLUDE) — click points around where light reads best. When you're back near the start, click the first dot to close (or double-click / right-click).";
        }

        private void GlassZoneFinish_Click(object sender, RoutedEventArgs e) => FinishOrCancelDrawing(true);

        /// <summary>
        /// With commit=false, or fewer than 3 points, the traced points are thrown away; only a
        /// committed zone becomes the selection.
        /// </summary>
        private void FinishOrCancelDrawing(bool commit)
        {
            // Called even when idle (Begin, IncludeRest, the Finish button), so this path only
            // makes the two drawing fields agree.
            if (!_glassDrawingActive || _glassDrawingZone == null) { _glassDrawingActive = false; _glassDrawingZone = null; return; }
            bool added = false;
            if (commit && _glassDrawingZone.Points.Count >= 3)
            {
                _glassZones.Add(_glassDrawingZone);
                _glassSelectedZone = _glassDrawingZone;
                added = true;
            }
            _glassDrawingZone = null;
            _glassDrawingActive = false;
            // Recomposes after the drawing state is reset, so the mask reflects only _glassZones.
            RecomposeGlass();           // bake it in (or no-op if nothing was added)
            RenderGlassZones();
            if (added && GlassStatus != null)
                GlassStatus.Text = $"Zone {_glassZones.Count} added ({(_glassSelectedZone.Exclude ? "exclude" : "include")}). Add another zone, drag its points to reshape, or Save.";
        }

        private void GlassZoneDelete_Click(object sender, RoutedEventArgs e)
        {
            // Deletion works only on the zone chosen by a click inside it, a vertex grab, an edge
            // insert or a fresh commit.
            if (_glassSelectedZone == null) { GlassStatus.Text = "Click a zone to select it first, then Delete."; return; }
            _glassZones.Remove(_glassSelectedZone);
            _glassSelectedZone = null;
            RecomposeGlass();
            RenderGlassZones();
            GlassStatus.Text = "Zone deleted.";
        }

        private void GlassZoneClear_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to do when there are no zones and no trace in progress.
            if ((_glassZones == null || _glassZones.Count == 0) && !_glassDrawingActive) return;
            _glassZones.Clear();
            _glassDrawingZone = null;
            _glassDrawingActive = false;
            _glassSelectedZone = null;
            RecomposeGlass();
            RenderGlassZones();
            GlassStatus.Text = "All zones cleared.";
        }

        private void GlassZoneIncludeRest_Click(object sender, RoutedEventArgs e)
        {
            FinishOrCancelDrawing(true);
            // At most one full-frame include zone is added; pressing the button again selects the
            // existing one instead.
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
                    new MaskPoint { X = 0, Y = 0 }, new MaskPoint { X = 1, Y = 0 },
                    new MaskPoint { X = 1, Y = 1 }, new MaskPoint { X = 0, Y = 1 },
                },
            };
            // Inserted at index 0 so it comes before every exclude zone in the order passed to
            // Compose.
            _glassZones.Insert(0, z);   // first, so any exclude zone carves out FROM this = RECT MINUS EXCEPT
            _glassSelectedZone = z;
            RecomposeGlass();
            RenderGlassZones();
            int exN = _glassZones.Count(za => za != null && za.Exclude);
            GlassStatus.Text = exN > 0
                ? $"Added an “include everything” zone; your {exN} exclude zone(s) carve out of it. Drag its corners or Delete it."
                : "Added an “include everything” zone (green). Add exclude zones to carve out areas. Drag its corners or Delete it.";
        }

        /// <summary>
        /// True only for a non-exclude zone with exactly 4 points, each within 0.0001 of some frame
        /// corner; the point order is not checked. A point at (0.5, 0) fails this.
        /// </summary>
        private static bool IsFullFrameInclude(MaskZone z)
        {
            if (z == null || z.Exclude || z.Points == null || z.Points.Count != 4) return false;
            foreach (var p in z.Points)
            {
                bool atX = p.X <= 0.0001 || p.X >= 0.9999;
                bool atY = p.Y <= 0.0001 || p.Y >= 0.9999;
                if (!(atX && atY)) return false;
            }
            return true;
        }

        // ---------- drawing input ----------
        private void GlassZoneCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Zero canvas size would make the normalized division below meaningless, so the click
            // is ignored.
            double w = GlassZoneCanvas.ActualWidth, h = GlassZoneCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;
            Point pos = e.GetPosition(GlassZoneCanvas);

            // If a zone is being DRAWN, let the canvas handle every click itself (a
            // double-click FINISHES; a left-click on the FIRST dot closes) — and do NOT hit-test.
            // Without this, a double-click mid-draw was eaten by the edge-INSERT path (a spurious
            // vertex) and untestable near the start (the dot-hit below is after the edge-insert, so
            // on a small/low-vertex zone an edge insert could swallow the close click).
            if (_glassDrawingActive && _glassDrawingZone != null)
            {
                var pts = _glassDrawingZone.Points;
                // The first press of a double-click already added a vertex, so the second press
                // only closes, and only once there are at least 3 points.
                if (e.ClickCount >= 2) { if (pts.Count >= 3) FinishOrCancelDrawing(true); return; }
                if (pts.Count >= 3)
                {
                    // Distance to the first vertex in canvas pixels; 144 is 12 px squared. A click
                    // 10 px right and 5 px below gives 125, which closes the zone.
                    double dxs = pos.X - pts[0].X * w, dys = pos.Y - pts[0].Y * h;
                    if (dxs * dxs + dys * dys <= 144.0) { FinishOrCancelDrawing(true); return; }   // click the first dot → close & commit
                }
                // Clamping keeps points dragged or clicked past the edge inside 0..1.
                pts.Add(new MaskPoint { X = ClampUnit(pos.X / w), Y = ClampUnit(pos.Y / h) });
                RenderGlassZones();
                // Recomposes once the trace has 3 points, mirroring the closed-shape threshold
                // used elsewhere.
                if (pts.Count >= 3) RecomposeGlass();   // live bit-level preview of the area being traced
                int nd = (_glassZones?.Count ?? 0) + 1;
                GlassStatus.Text = pts.Count < 3
                    ? $"Zone {nd}: {pts.Count} point{(pts.Count == 1 ? "" : "s")} — keep clicking to trace the shape (at least 3)."
                    : $"Zone {nd}: {pts.Count} points — click the first dot, double-click, or right-click to finish.";
                return;
            }

            // double-click an edge of a finished zone → INSERT a vertex there (more points)
            if (e.ClickCount >= 2 && TryHitEdge(pos, w, h, out var zEdge, out int insIdx))
            {
                // The insert index puts the new vertex between points i and i+1 of the edge that
                // was hit.
                zEdge.Points.Insert(insIdx, new MaskPoint { X = ClampUnit(pos.X / w), Y = ClampUnit(pos.Y / h) });
                _glassSelectedZone = zEdge;
                RecomposeGlass();
                RenderGlassZones();
                return;
            }

            // grab a vertex of a finished zone to start dragging it
            if (TryHitVertex(pos, w, h, out var z, out int idx))
            {
                _glassDragZone = z;
                _glassDragIdx = idx;
                _glassSelectedZone = z;
                GlassZoneCanvas.CaptureMouse();
                RenderGlassZones();
                return;
            }

            // click inside a finished zone to SELECT it (for Delete); else just deselect
            _glassSelectedZone = HitZone(ClampUnit(pos.X / w), ClampUnit(pos.Y / h));
            RenderGlassZones();
        }

        private void GlassZoneCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            // The bounds check guards against a drag index that no longer fits, for example after
            // points were removed.
            if (_glassDragZone == null || _glassDragIdx < 0 || _glassDragIdx >= _glassDragZone.Points.Count) return;
            double w = GlassZoneCanvas.ActualWidth, h = GlassZoneCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;
            Point pos = e.GetPosition(GlassZoneCanvas);
            // The point is changed in place inside the zone's list, so the polygon in _glassZones
            // changes directly; this compiles only because MaskPoint is a class.
            _glassDragZone.Points[_glassDragIdx].X = ClampUnit(pos.X / w);
            _glassDragZone.Points[_glassDragIdx].Y = ClampUnit(pos.Y / h);
            RenderGlassZones();
            RecomposeGlass();   // live update while dragging
        }

        private void GlassZoneCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_glassDragZone != null)
            {
                // Clearing the drag fields ends live updates in MouseMove.
                _glassDragZone = null;
                _glassDragIdx = -1;
                GlassZoneCanvas.ReleaseMouseCapture();
            }
        }

        // right-click removes a vertex of the zone under the cursor (keeps at least 3)
        private void GlassZoneCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // while drawing a zone, right-click also finishes it (handy, no keyboard needed)
            if (_glassDrawingActive)
            {
                // While tracing, right-click ends the zone like double-click (at least 3 points
                // kept) and marks the event handled.
                FinishOrCancelDrawing(true);
                e.Handled = true;
                return;
            }

            double w = GlassZoneCanvas.ActualWidth, h = GlassZoneCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;
            Point pos = e.GetPosition(GlassZoneCanvas);
            // Removes a vertex only while more than 3 remain, so a finished zone never drops below
            // a closed triangle.
            if (TryHitVertex(pos, w, h, out var z, out int idx) && z.Points.Count > 3)
            {
                z.Points.RemoveAt(idx);
                _glassSelectedZone = z;
                RecomposeGlass();
                RenderGlassZones();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clamps to [0, 1]; NaN fails both comparisons and is returned unchanged.
        /// </summary>
        private static double ClampUnit(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        /// <summary>
        /// Zones are searched from the end of the list, which is drawn last and so on top, and the
        /// first vertex within 9 px wins.
        /// </summary>
        private bool TryHitVertex(Point pos, double w, double h, out MaskZone zone, out int idx)
        {
            zone = null; idx = -1;
            if (_glassZones == null) return false;
            // newest zone first; hit radius ~9px
            for (int zi = _glassZones.Count - 1; zi >= 0; zi--)
            {
                var z = _glassZones[zi];
                if (z?.Points == null) continue;
                for (int i = 0; i < z.Points.Count; i++)
                {
                    double dx = z.Points[i].X * w - pos.X, dy = z.Points[i].Y * h - pos.Y;
                    if (dx * dx + dy * dy <= 81.0)   // 9^2 px
                    { zone = z; idx = i; return true; }
                }
            }
            return false;
        }

        // hit an EDGE (segment) of an existing zone → returns the zone + the vertex index to insert at
        private bool TryHitEdge(Point pos, double w, double h, out MaskZone zone, out int insertIdx)
        {
            zone = null; insertIdx = -1;
            if (_glassZones == null) return false;
            // Starts at 8 px squared, so only edges within 8 px can match.
            double best = 8.0 * 8.0;   // px²
            for (int zi = _glassZones.Count - 1; zi >= 0; zi--)
            {
                var z = _glassZones[zi];
                if (z?.Points == null || z.Points.Count < 2) continue;
                for (int i = 0; i < z.Points.Count; i++)
                {
                    // The modulo wraps to point 0, so the closing edge is tested as well; for it
                    // i+1 equals Count, which appends the new vertex after the last point.
                    var a = z.Points[i]; var b = z.Points[(i + 1) % z.Points.Count];
                    double d = PointSegDistSq(pos.X, pos.Y, a.X * w, a.Y * h, b.X * w, b.Y * h);
                    // Within one zone the closest edge wins.
                    if (d <= best) { best = d; zone = z; insertIdx = i + 1; }
                }
                // The first zone from the top with any edge in range is taken, even if a lower
                // zone has a closer edge.
                if (zone != null) return true;
            }
            return zone != null;
        }

        /// <summary>
        /// Squared distance from p to the segment a–b: p is projected onto the line and t is
        /// clamped to [0, 1]. For a=(0,0), b=(10,0), p=(15,3): t=1.5 becomes 1, the closest point
        /// is (10,0), and the result is 34.
        /// </summary>
        private static double PointSegDistSq(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay;
            // A segment of near-zero length uses t=0, which gives the distance to a and avoids
            // dividing by zero.
            double t = (dx * dx + dy * dy) <= 1e-9 ? 0 : ((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy);
            if (t < 0) t = 0; else if (t > 1) t = 1;
            double cx = ax + t * dx, cy = ay + t * dy;
            double ex = px - cx, ey = py - cy;
            return ex * ex + ey * ey;
        }

        // the selected zone = the one whose polygon contains the click point (newest first)
        private MaskZone HitZone(double nx, double ny)
        {
            // Searches from the top zone down and skips zones with fewer than 3 points, so the
            // zone drawn on top wins where zones overlap.
            if (_glassZones == null) return null;
            for (int zi = _glassZones.Count - 1; zi >= 0; zi--)
            {
                var z = _glassZones[zi];
                if (z?.Points == null || z.Points.Count < 3) continue;
                if (PointInPolyNorm(z.Points, nx, ny)) return z;
            }
            return null;
        }

        // even-odd / ray-cast point-in-polygon, points normalized 0..1, matches MaskCompositor's math
        private static bool PointInPolyNorm(List<MaskPoint> pts, double x, double y)
        {
            // Even-odd ray casting: each edge crossing the horizontal line through y to the right
            // of x flips the result. Self-overlapping regions count as outside.
            bool inside = false;
            int j = pts.Count - 1;
            for (int i = 0; i < pts.Count; i++)
            {
                double xi = pts[i].X, yi = pts[i].Y, xj = pts[j].X, yj = pts[j].Y;
                // The first test ensures yi != yj before the division, so horizontal edges never
                // divide by zero.
                if (((yi > y) != (yj > y)) && (x < (xj - xi) * (y - yi) / (yj - yi) + xi))
                    inside = !inside;
                j = i;
            }
            return inside;
        }

        private void PollCapturedFrame()
        {
            // The plugin bumps CapturedFrameSeq when a new frame is captured; an unchanged value
            // means nothing new.
            int seq = _plugin.CapturedFrameSeq;
            if (seq == _glassLastCapSeq) return;
            _glassLastCapSeq = seq;   // adopt "now" on first tick too (don't auto-load a stale frame)
            // Sequence 0 is treated as "no capture yet", and the frame is loaded only when the
            // plugin actually returns one.
            if (seq != 0 && _plugin.TryGetCapturedFrame(out var px, out int w, out int h))
            {
                _glassFrameRaw = px; _glassFrameRawW = w; _glassFrameRawH = h;
                RenderGlassFrame();
                GlassNoFrame.Visibility = Visibility.Collapsed;
                GlassStatus.Text = "Captured from game (hotkey) — paint the glass, then Save.";
            }
        }

        /// <summary>
        /// Periodic tick, in this order: captured frame, live car change, learn result, status bar,
        /// profile revision, heat view. Each step is guarded so it can run on every tick.
        /// </summary>
        private void UpdateGlassEditor()
        {
            if (GlassCarLabel == null) return;
            PollCapturedFrame();
            // Null game or car becomes "?", so the key changes exactly when the live game/car pair
            // changes.
            string key = (_plugin.CurrentGame ?? "?") + "::" + (_plugin.CurrentCar ?? "?");
            if (key != _glassLabelKey)
            {
                _glassLabelKey = key;
                RefreshGlassProfileDropdowns();   // pretty car name resolves once per session
                if (_glassFollowLive)
                {
                    UpdateGlassCarLabel();
                    // Painting, learning and comparing all hold unsaved work, so a car switch then
                    // updates only the label and not the mask.
                    if (!_glassPainting && !_glassLearning && !_glassCompareActive && _glassDragZone == null)
                    {
                        _glassEditGame = _plugin.CurrentGame;
                        _glassEditCar = _plugin.CurrentCar;
                        LoadGlassMaskForCurrentCar();
                    }
                }
            }
            if (_glassLearning)
            {
                bool[] mask = null;
                bool done;
                bool got;
                // Interior and Glass have separate learn sessions, and only the one matching the
                // editor's current target is read.
                if (_glassEditInterior)
                {
                    // Interior has its own ~20 s learn session + result. Off by default; opt-in.
                    done = _plugin.SimuLight.InteriorLearnInProgress;
                    got = _plugin.SimuLight.TryGetLearnedInteriorMask(out mask);
                }
                else
                {
                    done = _plugin.SimuLight.GlassLearnInProgress;
                    got = _plugin.SimuLight.TryGetLearnedGlassMask(out mask);
                }
                // The variable done holds the in-progress flag: while it is true, progress text is
                // shown; once it is false, a learned mask of exact grid size is applied once.
                if (done)
                {
                    GlassStatus.Text = _glassAutoMode
                        ? "Auto-detecting the cockpit… keep driving (motion separates cabin from world)."
                        : "Detecting… keep driving.";
                }
                else if (got && mask != null && mask.Length == _glCols * _glRows)
                {
                    // Clearing the flag first makes sure the result is applied only once.
                    _glassLearning = false;
                    // With no frame showing, one is frozen so the learned mask has an image to be
                    // checked against.
                    if (GlassFrameImage.Source == null)
                        GlassFreeze_Click(null, null); // pair the mask with a fresh reference frame
                    if (_glassAutoMode)
                    {
                        // Snap-back compare. mask is a stable array (TryGetLearnedGlassMask
                        // re-allocates per call), so it's safe to keep as the candidate.
                        _glassAutoCandidate = (bool[])mask.Clone();
                        _glassCompareActive = true;
                        _plugin.SimuLight.SetGlassMask(_glassAutoCandidate);   // lights follow the mode toggle
                        ShowGlassAutoView(_glassAutoCandidate);
                        // The manual snapshot from the start of learning is compared with the
                        // candidate, and the result is shown as a percentage: 0.73 displays as
                        // about 73%.
                        double iou = MaskIoU(_glassCompareManual, _glassAutoCandidate);
                        GlassStatus.Text = $"Auto-detected cockpit shown below your mask · overlap {iou:P0}. Lights now show AUTO — “Use auto mask” to keep it or “Back to my mask”.";
                        if (_glassFrameBmp == null) GlassStatus.Text += "  (Freeze a frame to see the cockpit behind the auto mask.)";
                        GlassUseAutoButton.Visibility = Visibility.Visible;
                        GlassBackToManualButton.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // Outside auto mode the learned mask replaces the base; the existing zones
                        // stay and are composed on top.
                        _glassBase = (bool[])mask.Clone();
                        RecomposeGlass();   // live glass etc. only when the target is GLASS (not for INTERIOR)
                        RenderGlassZones();
                        GlassStatus.Text = _glassEditInterior ? "Auto-detected interior — tweak (left=add, right=erase) and Save." : "Auto-detected — tweak (left=glass, right=erase) and Save.";
                    }
                }
            }
            if (AutoGlassStatusBar != null)
            {
                string msg = _plugin.AutoGlassStatus;
                // The bar is hidden whenever the plugin has no auto-glass message.
                if (string.IsNullOrEmpty(msg))
                {
                    AutoGlassStatusBar.Visibility = Visibility.Collapsed;
                }
                else
                {
                    AutoGlassStatusText.Text = msg;
                    AutoGlassStatusBar.Visibility = Visibility.Visible;
                }
            }

            // A profile was deleted / cleared as auto-detected elsewhere in the UI.
            if (_plugin.GlassProfileRevision != _lastGlassProfileRevision)
            {
                _lastGlassProfileRevision = _plugin.GlassProfileRevision;
                RefreshGlassProfileDropdowns();
                // The CURRENT car's profile may just have been removed — refresh the editor and, if it
                // was frozen, reload the live frame so the user can immediately re-capture (no need to
                // switch tabs / cars). Guarded so we never stomp an in-progress paint or learn.
                if (_glassFollowLive && !_glassPainting && !_glassLearning && !_glassCompareActive && _glassDragZone == null)
                {
                    LoadGlassMaskForCurrentCar();
                    UpdateGlassCarLabel();
                    if (GlassFrameImage.Source == null) GlassFreeze_Click(null, null);
                }
            }

            // Refresh the "overhead" heat view on a slow timer (~5 fps)
            if (_glassHeatOn) RenderGlassHeat();
        }

        // Auto-detect entry point. Clearly-labelled button; kicks off a ~20 s
        // LEARN that pushes straight to the LSI.
        // The Builder picks the result up via TryGetLearned*Mask in UpdateGlassEditor.
        // ---------- auto-learned mask comparison ----------
        private void GlassAutoDetect_Click(object sender, RoutedEventArgs e)
        {
            if (_plugin?.SimuLight == null) return;
            // Auto-detect learns from the car being driven, so saved-car editing is refused.
            if (!_glassFollowLive)
            {
                GlassStatus.Text = "Click \"Edit live car\" first — auto-detect reads the car you're driving.";
                return;
            }
            // Resets any earlier candidate or compare state before a new session starts.
            HideGlassAutoView();
            // Snapshots the saved flat GlassMask for the overlap figure; with no profile it stays
            // null.
            _glassCompareManual = _plugin.FindGlassProfile(_plugin.CurrentGame, _plugin.CurrentCar)?.GlassMask;
            _glassAutoMode = true;
            _glassLearning = true;
            // Starts a glass learn with a 20.0 argument; its result is collected by
            // UpdateGlassEditor while _glassLearning and _glassAutoMode are set.
            _plugin.SimuLight.BeginGlassLearn(20.0);
            GlassStatus.Text = "Auto-detecting the cockpit… keep driving ~20 s.";
        }

        private void GlassUseAuto_Click(object sender, RoutedEventArgs e)
        {
            if (_glassAutoCandidate == null) return;
            // Saves the candidate as this car's auto profile, then reloads so the editor shows
            // what was stored.
            _plugin.SaveAutoGlassProfile(_plugin.CurrentGame, _plugin.CurrentCar, _glassAutoCandidate);
            LoadGlassMaskForCurrentCar();
            GlassStatus.Text = "Saved the auto-detected cockpit mask for this car.";
        }

        private void GlassBackToManual_Click(object sender, RoutedEventArgs e)
        {
            // Reloads the saved profile, discarding the candidate without saving it.
            LoadGlassMaskForCurrentCar();
            GlassStatus.Text = "Back to your saved mask.";
        }

        private void ShowGlassAutoView(bool[] auto)
        {
            _glassAutoViewActive = true;
            // Reuses the same frame bitmap, so both views show the same frame behind the two
            // masks.
            if (GlassFrameImageAuto != null) GlassFrameImageAuto.Source = _glassFrameBmp;
            RenderGlassAutoMask(auto);
            if (GlassHostAutoBorder != null) GlassHostAutoBorder.Visibility = Visibility.Visible;
            if (GlassAutoCaption != null) GlassAutoCaption.Visibility = Visibility.Visible;
            if (GlassManualCaption != null) GlassManualCaption.Visibility = Visibility.Visible;
        }

        private void HideGlassAutoView()
        {
            // Resets every auto-detect flag, including _glassLearning, so a session still running
            // is no longer collected.
            _glassAutoViewActive = false;
            _glassAutoMode = false;
            _glassCompareActive = false;
            _glassLearning = false;
            _glassAutoCandidate = null;
            if (GlassHostAutoBorder != null) GlassHostAutoBorder.Visibility = Visibility.Collapsed;
            if (GlassAutoCaption != null) GlassAutoCaption.Visibility = Visibility.Collapsed;
            if (GlassManualCaption != null) GlassManualCaption.Visibility = Visibility.Collapsed;
            if (GlassUseAutoButton != null) GlassUseAutoButton.Visibility = Visibility.Collapsed;
            if (GlassBackToManualButton != null) GlassBackToManualButton.Visibility = Visibility.Collapsed;
        }

        // Solid green overlay where the auto mask is ON, semi-red where OFF.
        private void RenderGlassAutoMask(bool[] auto)
        {
            if (auto == null) return;
            // The bitmap is recreated only when the grid size differs from the current one.
            if (_glassAutoOverlayBmp == null || _glassAutoOverlayBmp.PixelWidth != _glCols || _glassAutoOverlayBmp.PixelHeight != _glRows)
            {
                _glassAutoOverlayBmp = new WriteableBitmap(_glCols, _glRows, 96, 96, PixelFormats.Bgra32, null);
                GlassAutoOverlayImage.Source = _glassAutoOverlayBmp;
            }
            int n = _glCols * _glRows;
            var px = new byte[n * 4];
            for (int i = 0; i < n; i++)
            {
                // Indexes past the end of auto count as off, so a short mask shows red in its
                // missing cells.
                bool on = i < auto.Length && auto[i];
                int o = i * 4;
                if (on)
                {
                    // Bytes are B, G, R, A: full green at alpha 175 where the mask is on; off
                    // cells get mostly red at alpha 95.
                    px[o + 0] = 0; px[o + 1] = 200; px[o + 2] = 0; px[o + 3] = 175;   // solid green
                }
                else
                {
                    px[o + 0] = 40; px[o + 1] = 40; px[o + 2] = 210; px[o + 3] = 95;   // semi red
                }
            }
            _glassAutoOverlayBmp.WritePixels(new Int32Rect(0, 0, _glCols, _glRows), px, _glCols * 4, 0);
        }
    }
}
