/*
 * Lays out the physical-placement canvas: where light pucks sit and point, a short-lived aim aid,
 * the start of rotate and handle drags, splitting or merging bar groups, and the static screen
 * backdrop. Positions are kept in normalised units centred on the canvas, with half the canvas
 * height per unit, and stored as Placements that are looked up by key without regard to case.
 * _physW and _physH must be set before any geometry is drawn, since every method returns early or
 * falls back when either is zero. RebuildPhysicalDecor fills _screenScale, _screenCx and _screenCy
 * before it adds the screen handles, because MapWorldToCanvas reads them. The mouse-down handlers
 * only record drag state and capture the mouse on PhysicalCanvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using GameReaderCommon;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using RendaTro.Assist;

namespace RendaTro.UI
{
    public partial class SettingsControl
    {
        /// <summary>Places a puck's pointer line and rotation handle, and turns its body to
        /// follow the screen surface it faces plus its own rotation.</summary>
        private void PositionPuckPointer(PuckVisual p, double cx, double cy)
        {
            // A puck missing either element returns before its body is touched, so its body keeps
            // its previous angle.
            if (p.Pointer == null || p.RotHandle == null)
                return;

            // Degrees, where 0 means no stored placement for this key.
            double rotation = GetRotation(p.Key);

            if (p.Body != null)
            {
                double screenTangent = 0;
                if (_physW > 0 && _physH > 0)
                {
                    // Bearing of the puck from the canvas centre in degrees: 0 is straight up and
                    // positive is clockwise, because screen y grows downward. A puck straight
                    // right of centre gives Atan2(+, 0) = 90.
                    double bearing = Math.Atan2(cx - _physW / 2, -(cy - _physH / 2)) * 180 / Math.PI;
                    // When the bearing meets the screen, the body follows the screen's tangent
                    // there; otherwise only the puck's own rotation turns it.
                    if (ScreenHitNormalized(bearing, out _, out _, out double tangent))
                        screenTangent = tangent;
                }

                // Folds the angle into -90..90, so a turn past half a circle maps to the matching
                // angle on the other side. Example: tangent 150 plus rotation 40 is 190, which
                // becomes 10.
                double bodyAngle = screenTangent + rotation;
                while (bodyAngle > 90) bodyAngle -= 180;
                while (bodyAngle < -90) bodyAngle += 180;

                // Rotates the body about its own middle, not its top-left corner.
                p.Body.RenderTransformOrigin = new Point(0.5, 0.5);
                // Reuses the existing RotateTransform when there is one and only sets its angle.
                if (p.Body.RenderTransform is RotateTransform rt)
                    rt.Angle = bodyAngle;
                else
                    p.Body.RenderTransform = new RotateTransform(bodyAngle);
            }

            // The pointer is 24 px long in the rotation's direction, with 0 pointing up. Rotation
            // 90 puts the tip at (cx + 24, cy).
            double rad = rotation * Math.PI / 180;
            double tipX = cx + 24 * Math.Sin(rad);
            double tipY = cy - 24 * Math.Cos(rad);
            p.Pointer.X1 = cx;
            p.Pointer.Y1 = cy;
            p.Pointer.X2 = tipX;
            p.Pointer.Y2 = tipY;
            // Centres the rotation handle on the pointer tip.
            Canvas.SetLeft(p.RotHandle, tipX - p.RotHandle.Width / 2);
            Canvas.SetTop(p.RotHandle, tipY - p.RotHandle.Height / 2);
        }

        private double GetRotation(string key)
        {
            // The first placement whose key matches wins; no match gives rotation 0.
            return _plugin.Settings.Placements
                .FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))?.Rotation ?? 0;
        }

        private static Point PuckCentre(PuckVisual p)
        {
            // Before layout has run, ActualWidth and ActualHeight are 0, so the measured
            // DesiredSize stands in.
            double w = p.Body.ActualWidth > 0 ? p.Body.ActualWidth : p.Body.DesiredSize.Width;
            double h = p.Body.ActualHeight > 0 ? p.Body.ActualHeight : p.Body.DesiredSize.Height;
            return new Point(Canvas.GetLeft(p.Body) + w / 2, Canvas.GetTop(p.Body) + h / 2);
        }

        /// <summary>Pixels per normalised unit: half the canvas height.</summary>
        private double PuckUnit()
        {
            // The floor of 1 keeps PuckPxToNorm from dividing by zero on a canvas with no height.
            // A 400 px tall canvas gives 200 px per unit, so y from -1 to 1 spans the full height.
            return Math.Max(1, _physH / 2);
        }

        private Point PuckNormToPx(double nx, double ny)
        {
            // x and y share the same unit, so how far x can reach depends on the canvas's aspect
            // ratio.
            return new Point(_physW / 2 + nx * PuckUnit(), _physH / 2 + ny * PuckUnit());
        }

        private void PuckPxToNorm(double pxX, double pxY, out double nx, out double ny)
        {
            double unit = PuckUnit();
            // Example: a 600×400 canvas has unit 200 and maxX 1.5, so x is clamped to ±1.5 and y
            // to ±1, which keeps results on the canvas.
            double maxX = _physW / 2 / unit;
            nx = Math.Max(-maxX, Math.Min(maxX, (pxX - _physW / 2) / unit));
            ny = Math.Max(-1, Math.Min(1, (pxY - _physH / 2) / unit));
        }

        private void ClearAimAid()
        {
            // Removes only the elements the aim aid added, leaving pucks and decor alone.
            foreach (UIElement el in _aimAid)
                PhysicalCanvas.Children.Remove(el);
            _aimAid.Clear();
        }

        /// <summary>Keeps the aim aid visible for a few seconds, then clears it.</summary>
        private void AimAidLinger()
        {
            if (_aimAidTimer == null)
            {
                // Created lazily on first use. The Tick handler stops the timer, so each countdown
                // clears the aid exactly once.
                _aimAidTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                _aimAidTimer.Tick += (s, e) =>
                {
                    _aimAidTimer.Stop();
                    ClearAimAid();
                };
            }
            // Stop followed by Start restarts the 4-second countdown, so each call pushes the
            // clearing back.
            _aimAidTimer.Stop();
            _aimAidTimer.Start();
        }

        /// <summary>Draws the wedge of view a light reads, its centre line and a direction
        /// arrow; returns a short description of where it reads.</summary>
        private string ShowAimAid(string key)
        {
            // Drops any previous aid and cancels its pending clear, so a new aid stays up until
            // AimAidLinger is called again.
            ClearAimAid();
            _aimAidTimer?.Stop();

            // An unknown key or an unsized canvas draws nothing and returns an empty string.
            if (key == null || !_pucks.TryGetValue(key, out PuckVisual puck) || _physW <= 0 || _physH <= 0)
                return string.Empty;

            double cx = _physW / 2;
            double cy = _physH / 2;
            Point centre = PuckCentre(puck);
            PuckPxToNorm(centre.X, centre.Y, out double nx, out double ny);

            // Aim is the puck's bearing from the player plus its own rotation, wrapped to
            // -180..180. Example: a puck at (0.5, -0.5) has bearing 45, and with rotation 20 the
            // aim is 65.
            double aim = Math.Atan2(nx, -ny) * 180 / Math.PI + GetRotation(key);
            while (aim > 180) aim -= 360;
            while (aim < -180) aim += 360;

            // Falls back from LightCast2 to Immersion, then to 176 degrees. halfFov is at least 1.
            double fov = _plugin.Settings?.LightCast2?.Fov ?? _plugin.Settings?.Immersion?.Fov ?? 176;
            double halfFov = Math.Max(1, fov / 2);
            double spread = _plugin.Settings?.LightCast2?.Spread ?? 36;
            // Only pucks with two or more members (bars) add a fan. BarFan defaults to 30, and
            // negative values count as 0.
            double fan = (puck.Members == null || puck.Members.Count <= 1)
                ? 0
                : Math.Max(0, _plugin.Settings?.Immersion?.BarFan ?? 30);
            // The wedge covers the fan plus the spread, at least 10 degrees. With the defaults
            // this is 30 + 36 = 66.
            double width = Math.Max(10, fan + spread);
            bool fitBars = _plugin.Settings?.AutoFx?.FitBarsToScreen ?? false;

            string status;
            // Reach is how far the outer edge of the fan lies from straight ahead.
            double reach = Math.Abs(aim) + fan / 2;
            // With fitting on, aim and width shrink by the same factor so the reach lands on the
            // view edge. Example: fov 176 gives halfFov 88; aim 80 with fan 30 gives reach 95,
            // factor 88/95 ≈ 0.93 and aim ≈ 74.1.
            if (fitBars && reach > halfFov)
            {
                double factor = halfFov / reach;
                aim *= factor;
                width *= factor;
                status = string.Format("fits the screen (bar compressed ×{0:F2})", factor);
            }
            else if (Math.Abs(aim) > halfFov)
            {
                // The message takes its side from the aim before clamping, and only then is the
                // aim pinned to the edge.
                status = "points past the " + (aim < 0 ? "LEFT" : "RIGHT") + " screen edge — reads the edge (turn on 'Fit side bars' to spread)";
                aim = Math.Max(-halfFov, Math.Min(halfFov, aim));
            }
            else
            {
                // Maps aim onto 0–100%: -halfFov gives 0%, straight ahead 50%, +halfFov 100%.
                // Example: aim 44 with fov 176 gives 75%.
                status = string.Format("reads ~{0:F0}% across your view", (0.5 + aim / fov) * 100);
            }

            // A radius of 95% of the smaller half-dimension keeps the wedge inside the canvas.
            double radius = Math.Min(cx, cy) * 0.95;
            var wedgePoints = new PointCollection { new Point(cx, cy) };
            // Samples the arc every 3 degrees. The 0.01 allowance keeps the last edge sample from
            // being lost to rounding, but when the width is not a multiple of 3 the arc stops up
            // to 3 degrees short of the far edge.
            for (double deg = aim - width / 2; deg <= aim + width / 2 + 0.01; deg += 3)
            {
                double r = deg * Math.PI / 180;
                wedgePoints.Add(new Point(cx + radius * Math.Sin(r), cy - radius * Math.Cos(r)));
            }
            var wedge = new Polygon
            {
                Points = wedgePoints,
                Fill = new SolidColorBrush(Color.FromArgb(42, 233, 162, 74)),
                Stroke = new SolidColorBrush(Color.FromArgb(120, 233, 162, 74)),
                StrokeThickness = 1,
                IsHitTestVisible = false
            };
            // Z-index 1 draws the aid above the decor, which sits at 0.
            Panel.SetZIndex(wedge, 1);
            PhysicalCanvas.Children.Add(wedge);
            _aimAid.Add(wedge);

            double aimRad = aim * Math.PI / 180;
            // The dashed centre line follows the aim after any fitting or clamping, not the raw
            // aim.
            var centreLine = new Line
            {
                X1 = cx,
                Y1 = cy,
                X2 = cx + radius * Math.Sin(aimRad),
                Y2 = cy - radius * Math.Cos(aimRad),
                Stroke = new SolidColorBrush(Color.FromArgb(190, 233, 162, 74)),
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 4 },
                IsHitTestVisible = false
            };
            Panel.SetZIndex(centreLine, 1);
            PhysicalCanvas.Children.Add(centreLine);
            _aimAid.Add(centreLine);

            // The arrow shows only the puck's own rotation, drawn from the puck rather than the
            // player. Its tip is 34 px out, and its base corners sit 9 px back at ±0.45 rad.
            double rot = GetRotation(key) * Math.PI / 180;
            double tipX = centre.X + 34 * Math.Sin(rot);
            double tipY = centre.Y - 34 * Math.Cos(rot);
            var arrow = new Polygon
            {
                Points = new PointCollection
                {
                    new Point(tipX, tipY),
                    new Point(tipX - 9 * Math.Sin(rot - 0.45), tipY + 9 * Math.Cos(rot - 0.45)),
                    new Point(tipX - 9 * Math.Sin(rot + 0.45), tipY + 9 * Math.Cos(rot + 0.45))
                },
                Fill = new SolidColorBrush(Color.FromArgb(230, 233, 162, 74)),
                IsHitTestVisible = false
            };
            // Z-index 3 keeps the arrow above the wedge and the centre line.
            Panel.SetZIndex(arrow, 3);
            PhysicalCanvas.Children.Add(arrow);
            _aimAid.Add(arrow);

            return status;
        }

        private void RotHandle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The handle's Tag carries the puck key; handles for keys with no puck are ignored.
            if (!(sender is FrameworkElement fe) || !(fe.Tag is string key) || !_pucks.ContainsKey(key))
                return;

            // Makes sure a placement exists before the drag starts, so the rotation has a record
            // to live in.
            EnsurePlacement(key);
            _rotDragging = true;
            _rotKey = key;
            // Resets the per-gesture undo flag for this new drag.
            _gestureUndoPushed = false;
            // Captures on the canvas, not the handle, so the canvas keeps getting mouse events
            // when the pointer leaves the small handle.
            PhysicalCanvas.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>Returns the stored placement for a key, creating one at the puck's
        /// current position when none exists yet.</summary>
        private PhysicalPlacement EnsurePlacement(string key)
        {
            PhysicalPlacement placement = _plugin.Settings.Placements
                .FirstOrDefault(pl => string.Equals(pl.Key, key, StringComparison.OrdinalIgnoreCase));
            if (placement != null)
                return placement;

            double nx = 0, ny = 0;
            if (_pucks.TryGetValue(key, out PuckVisual puck) && _physW > 0 && _physH > 0)
            {
                Point centre = PuckCentre(puck);
                PuckPxToNorm(centre.X, centre.Y, out nx, out ny);
            }

            placement = new PhysicalPlacement { Key = key, X = nx, Y = ny };
            _plugin.Settings.Placements.Add(placement);
            return placement;
        }

        /// <summary>Stored position, or a default spot on an arc in front of the player.</summary>
        private void GetPlacementOrDefault(string key, int index, int total, out double nx, out double ny)
        {
            // Matches the key without regard to case, as the other placement lookups do.
            PhysicalPlacement placement = _plugin.Settings.Placements
                .FirstOrDefault(pl => string.Equals(pl.Key, key, StringComparison.OrdinalIgnoreCase));
            if (placement != null)
            {
                nx = placement.X;
                ny = placement.Y;
                return;
            }

            // Spreads unplaced pucks evenly over -60..60 degrees, 0.6 units from the player, with
            // a lone puck in the middle. Example with 3 pucks: index 0 goes to (-0.52, -0.3) and
            // index 1 to (0, -0.6).
            double t = total <= 1 ? 0.5 : (double)index / (total - 1);
            double rad = (-60 + 120 * t) * Math.PI / 180;
            nx = 0.6 * Math.Sin(rad);
            ny = -0.6 * Math.Cos(rad);
        }

        /// <summary>Keys of all pucks that rotate together with the clicked one.</summary>
        private List<string> BarPuckKeys(string clickedKey)
        {
            // A key that is a group's Id means the bar puck itself; otherwise GroupOf finds the
            // group the key belongs to.
            SegmentGroup group = _plugin.Settings.Groups
                .FirstOrDefault(g => string.Equals(g.Id, clickedKey, StringComparison.OrdinalIgnoreCase))
                ?? GroupOf(clickedKey);

            // Only an expanded group whose members have pucks rotates as a set. A collapsed group,
            // an unknown key or a group with no live members falls back to the clicked key alone.
            if (group != null && group.Expanded)
            {
                List<string> keys = (group.Members ?? new List<string>())
                    .Where(m => _pucks.ContainsKey(m))
                    .ToList();
                if (keys.Count > 0)
                    return keys;
            }
            return new List<string> { clickedKey };
        }

        private void BeginBarRotate(string clickedKey, Point mouse)
        {
            // Records each puck's starting centre and rotation, so the drag can work from fixed
            // start values rather than piling up changes.
            _barRotateKeys = BarPuckKeys(clickedKey);
            _barRotateStart = new Dictionary<string, (double, double, double)>(StringComparer.OrdinalIgnoreCase);

            double sumX = 0, sumY = 0;
            int count = 0;
            foreach (string key in _barRotateKeys)
            {
                if (_pucks.TryGetValue(key, out PuckVisual puck))
                {
                    Point centre = PuckCentre(puck);
                    // Keys with no puck are skipped and do not count toward the pivot.
                    _barRotateStart[key] = (centre.X, centre.Y, GetRotation(key));
                    sumX += centre.X;
                    sumY += centre.Y;
                    count++;
                }
            }

            // The pivot is the average puck centre. The floor of 1 avoids dividing by zero and
            // leaves the pivot at (0, 0) when no puck was found.
            int divisor = Math.Max(1, count);
            _barRotatePivotPx = new Point(sumX / divisor, sumY / divisor);
            // Start angle of the mouse around the pivot, in radians, with 0 up and positive
            // clockwise, which matches the degree convention used for rotations.
            _barRotateStartAngle = Math.Atan2(mouse.X - _barRotatePivotPx.X, _barRotatePivotPx.Y - mouse.Y);
            _barRotating = true;
            _gestureUndoPushed = false;
            PhysicalCanvas.CaptureMouse();
        }

        private void Puck_RightClick(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is FrameworkElement fe) || !(fe.Tag is string key))
                return;

            // Only groups with at least two members get a menu; a single light has nothing to
            // split or merge.
            SegmentGroup grp = _plugin.Settings.Groups
                .FirstOrDefault(g => string.Equals(g.Id, key, StringComparison.OrdinalIgnoreCase))
                ?? GroupOf(key);
            if (grp == null || grp.Members == null || grp.Members.Count <= 1)
                return;

            var menu = new ContextMenu { PlacementTarget = fe };
            // The menu offers the one action that changes the current state: collapse when the
            // group is expanded, expand otherwise.
            if (grp.Expanded)
            {
                var collapse = new MenuItem { Header = "Collapse to one puck" };
                collapse.Click += (s, _) => CollapseBar(grp);
                menu.Items.Add(collapse);
            }
            else
            {
                var expand = new MenuItem { Header = "Expand into separate lights" };
                expand.Click += (s, _) => ExpandBar(grp);
                menu.Items.Add(expand);
            }
            // The menu is built in code and opened directly, and marking the event handled stops
            // it going further.
            menu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>Splits a bar into its member lights, spread left-to-right around the
        /// bar's centre and sharing its rotation.</summary>
        private void ExpandBar(SegmentGroup grp)
        {
            // The undo snapshot is taken before any placement changes.
            PushUndo();

            // Members without a zone are dropped, and the rest are ordered by the horizontal
            // centre of their zone so they sit left to right.
            List<string> members = (grp.Members ?? new List<string>())
                .Where(m => _zones.ContainsKey(m))
                .OrderBy(m => _zones[m].Info.RX + _zones[m].Info.RW / 2)
                .ToList();

            GetGroupCenter(grp, out double gx, out double gy);
            double rotation = GetRotation(grp.Id);

            for (int i = 0; i < members.Count; i++)
            {
                string member = members[i];
                // Offsets are 0.08 apart and centred on the bar. Example with 3 members: -0.08, 0
                // and +0.08.
                double offset = (i - (members.Count - 1) / 2.0) * 0.08;
                PhysicalPlacement placement = _plugin.Settings.Placements
                    .FirstOrDefault(p => string.Equals(p.Key, member, StringComparison.OrdinalIgnoreCase));
                if (placement == null)
                {
                    placement = new PhysicalPlacement { Key = member };
                    _plugin.Settings.Placements.Add(placement);
                }
                // Existing member placements are overwritten. Both axes are clamped to -1..1,
                // which is narrower in x than the ±maxX allowed by PuckPxToNorm.
                placement.X = Math.Max(-1, Math.Min(1, gx + offset));
                placement.Y = Math.Max(-1, Math.Min(1, gy));
                placement.Rotation = rotation;
            }

            grp.Expanded = true;
            // Pucks are rebuilt from the new Expanded flag and placements before the placements
            // are persisted.
            RebuildPucks();
            _plugin.PersistPlacements();
        }

        private void CollapseBar(SegmentGroup grp)
        {
            PushUndo();
            // Member placements stay in the list; the next ExpandBar recomputes them anyway.
            grp.Expanded = false;
            RebuildPucks();
            _plugin.PersistPlacements();
        }

        private void GetGroupCenter(SegmentGroup grp, out double nx, out double ny)
        {
            // Uses the group's stored placement first, then the bar puck's current position, then
            // (0, -0.6), the middle of the default arc in GetPlacementOrDefault.
            PhysicalPlacement placement = _plugin.Settings.Placements
                .FirstOrDefault(p => string.Equals(p.Key, grp.Id, StringComparison.OrdinalIgnoreCase));
            if (placement != null)
            {
                nx = placement.X;
                ny = placement.Y;
                return;
            }

            if (_pucks.TryGetValue(grp.Id, out PuckVisual puck) && _physW > 0 && _physH > 0)
            {
                Point centre = PuckCentre(puck);
                PuckPxToNorm(centre.X, centre.Y, out nx, out ny);
                return;
            }

            nx = 0;
            ny = -0.6;
        }

        /// <summary>Redraws the static background: the player, labels, the screen layout
        /// with its field-of-view wedge and drag handles, or a generic monitor sketch when
        /// no screen geometry is available.</summary>
        private void RebuildPhysicalDecor()
        {
            // Removes all previous decor, handles included, along with the aim aid.
            foreach (UIElement el in _physDecor)
                PhysicalCanvas.Children.Remove(el);
            _physDecor.Clear();
            ClearAimAid();
            // Marks the screen as unmapped until a new geometry succeeds, so Handle_MouseDown
            // ignores handles while the mapping may be stale.
            _screenMapped = false;
            _screenPolyNorm = null;

            if (_physW <= 0 || _physH <= 0)
                return;

            double cx = _physW / 2;
            double cy = _physH / 2;
            double scale = 0;

            // World y points away from the player while canvas y points down, hence the
            // subtraction. The local function captures scale itself, so it sees the value assigned
            // further down, not the initial 0.
            Point ToCanvas(Point w) => new Point(cx + w.X * scale, cy - w.Y * scale);

            var grey = Color.FromRgb(135, 144, 160);

            var player = new Ellipse
            {
                Width = 16,
                Height = 16,
                Stroke = new SolidColorBrush(grey),
                StrokeThickness = 1.5,
                Fill = new SolidColorBrush(Color.FromRgb(18, 21, 28)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(player, cx - 8);
            Canvas.SetTop(player, cy - 8);
            AddDecor(player);

            var youLabel = new TextBlock
            {
                Text = "you",
                Foreground = new SolidColorBrush(grey),
                FontSize = 9,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(youLabel, cx - 9);
            Canvas.SetTop(youLabel, cy + 9);
            AddDecor(youLabel);

            var frontLabel = new TextBlock
            {
                Text = "FRONT",
                Foreground = new SolidColorBrush(grey),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(frontLabel, 8);
            Canvas.SetTop(frontLabel, 4);
            AddDecor(frontLabel);

            if (TryBuildScreenGeometry(out List<Point[]> panels, out double fov, out Point edgeL, out Point edgeR))
            {
                // Extents use the absolute x and only the positive y, so the fit covers the screen
                // in front of the player.
                double maxX = 0, maxY = 0;
                foreach (Point[] panel in panels)
                {
                    foreach (Point pt in panel)
                    {
                        maxX = Math.Max(maxX, Math.Abs(pt.X));
                        maxY = Math.Max(maxY, pt.Y);
                    }
                }

                if (maxX > 0 && maxY > 0)
                {
                    // Fits the extents inside an 18 px margin with another 10% to spare. Example:
                    // a 600×400 canvas with maxX 1.0 and maxY 0.8 gives min(282, 227.5) × 0.9 =
                    // 204.75.
                    scale = Math.Min((cx - 18) / maxX, (cy - 18) / maxY) * 0.9;
                    _screenScale = scale;
                    _screenCx = cx;
                    _screenCy = cy;
                    _screenMapped = true;

                    List<Point> outline;
                    // With three panels the outline is two points of panel 2, in reverse order,
                    // followed by the first two points of panel 1. Any other panel count uses the
                    // first panel as it is.
                    if (panels.Count != 3)
                    {
                        outline = new List<Point>(panels[0]);
                    }
                    else
                    {
                        outline = new List<Point>
                        {
                            panels[2][1],
                            panels[2][0],
                            panels[1][0],
                            panels[1][1]
                        };
                    }
                    // Stored as fractions of the canvas size, so the outline stays valid in 0..1
                    // terms.
                    _screenPolyNorm = outline.Select(w =>
                    {
                        Point c = ToCanvas(w);
                        return new Point(c.X / _physW, c.Y / _physH);
                    }).ToList();

                    Point left = ToCanvas(edgeL);
                    Point right = ToCanvas(edgeR);

                    // The view wedge runs from the player to the two mapped edge points.
                    var fovWedge = new Polygon
                    {
                        Points = new PointCollection { new Point(cx, cy), left, right },
                        Fill = new SolidColorBrush(Color.FromArgb(34, 43, 76, 155)),
                        IsHitTestVisible = false
                    };
                    AddDecor(fovWedge);

                    foreach (Point edge in new[] { left, right })
                    {
                        var ray = new Line
                        {
                            X1 = cx,
                            Y1 = cy,
                            X2 = edge.X,
                            Y2 = edge.Y,
                            Stroke = new SolidColorBrush(Color.FromRgb(43, 76, 155)),
                            StrokeThickness = 1,
                            StrokeDashArray = new DoubleCollection { 3, 3 },
                            Opacity = 0.6,
                            IsHitTestVisible = false
                        };
                        AddDecor(ray);
                    }

                    var screenBrush = new SolidColorBrush(Color.FromRgb(94, 111, 168));
                    // Each panel is drawn as segments joining its consecutive points.
                    foreach (Point[] panel in panels)
                    {
                        for (int i = 0; i + 1 < panel.Length; i++)
                        {
                            Point a = ToCanvas(panel[i]);
                            Point b = ToCanvas(panel[i + 1]);
                            AddDecor(MonitorLine(a.X, a.Y, b.X, b.Y, screenBrush));
                        }
                    }

                    var fovLabel = new TextBlock
                    {
                        Text = string.Format("{0:F0}° FOV", fov),
                        Foreground = new SolidColorBrush(Color.FromRgb(233, 235, 240)),
                        FontSize = 11,
                        FontWeight = FontWeights.Bold,
                        IsHitTestVisible = false,
                        Effect = MakeTextOutline()
                    };
                    // Measured first so the label can be right-aligned with an 8 px margin, but
                    // never placed left of x = 8.
                    fovLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    Canvas.SetLeft(fovLabel, Math.Max(8, _physW - fovLabel.DesiredSize.Width - 8));
                    Canvas.SetTop(fovLabel, 4);
                    AddDecor(fovLabel);

                    // Handles come after the mapping fields are set, because MapWorldToCanvas
                    // reads them. The return skips the fallback monitor sketch.
                    BuildScreenHandles(edgeR);
                    return;
                }
            }

            // The fallback is a flat centre bar 20% of the canvas width at 16% of its height, with
            // two side bars angled down and outward.
            var monitorBrush = new SolidColorBrush(Color.FromRgb(36, 42, 54));
            double top = _physH * 0.16;
            double centreWidth = _physW * 0.2;
            AddDecor(MonitorLine(cx - centreWidth / 2, top, cx + centreWidth / 2, top, monitorBrush));
            AddDecor(MonitorLine(cx - centreWidth / 2, top, cx - centreWidth * 1.4, top + _physH * 0.1, monitorBrush));
            AddDecor(MonitorLine(cx + centreWidth / 2, top, cx + centreWidth * 1.4, top + _physH * 0.1, monitorBrush));
        }

        private Line MonitorLine(double x1, double y1, double x2, double y2, Brush brush)
        {
            return new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = brush,
                StrokeThickness = 3,
                IsHitTestVisible = false
            };
        }

        private void AddDecor(UIElement el)
        {
            // Z-index 0 keeps decor under the pucks, the aim aid and the handles. The list entry
            // lets the next rebuild remove it.
            Panel.SetZIndex(el, 0);
            PhysicalCanvas.Children.Add(el);
            _physDecor.Add(el);
        }

        private Point MapWorldToCanvas(double wx, double wy)
        {
            // The inverse of CanvasToWorld, using the mapping from the last successful
            // RebuildPhysicalDecor.
            return new Point(_screenCx + wx * _screenScale, _screenCy - wy * _screenScale);
        }

        private void CanvasToWorld(Point c, out double wx, out double wy)
        {
            // With no mapping (scale 0) this returns (0, 0) rather than dividing by zero.
            wx = _screenScale > 0 ? (c.X - _screenCx) / _screenScale : 0;
            wy = _screenScale > 0 ? (_screenCy - c.Y) / _screenScale : 0;
        }

        /// <summary>Adds the drag handles that fit the chosen screen layout.</summary>
        private void BuildScreenHandles(Point edgeR)
        {
            // No handles are drawn unless both the width and distance boxes hold positive values.
            if (!TryPositive(FovWidthBox, out double width) || !TryPositive(FovDistanceBox, out double distance))
                return;

            if (FovCurvedRadio.IsChecked.GetValueOrDefault())
            {
                // Curved layout: a distance handle straight ahead at the viewing distance and a
                // width handle on the right edge point.
                AddHandle(MapWorldToCanvas(0, distance), "curveD", "Drag up/down to set viewing distance");
                AddHandle(MapWorldToCanvas(edgeR.X, edgeR.Y), "curveW", "Drag to widen/narrow the screen");
                return;
            }

            if (FovTripleRadio.IsChecked.GetValueOrDefault())
            {
                // Triple layout: a combined width-and-distance handle at (width / 2, distance) and
                // an angle handle on the right edge point; any other layout gets only the
                // width-and-distance handle.
                AddHandle(MapWorldToCanvas(width / 2, distance), "wd", "Drag to set screen width + viewing distance");
                AddHandle(MapWorldToCanvas(edgeR.X, edgeR.Y), "angle", "Drag to set the side-panel angle");
                return;
            }

            AddHandle(MapWorldToCanvas(width / 2, distance), "wd", "Drag to set screen width + viewing distance");
        }

        private void AddHandle(Point canvasPos, string kind, string tip)
        {
            // The 13 px handle is centred on its position by the 6.5 offsets. Its Tag carries the
            // kind string that Handle_MouseDown reads back.
            var handle = new Ellipse
            {
                Width = 13,
                Height = 13,
                Fill = new SolidColorBrush(Color.FromRgb(233, 162, 74)),
                Stroke = new SolidColorBrush(Color.FromRgb(233, 235, 240)),
                StrokeThickness = 1.5,
                Cursor = Cursors.SizeAll,
                Tag = kind,
                ToolTip = tip
            };
            Canvas.SetLeft(handle, canvasPos.X - 6.5);
            Canvas.SetTop(handle, canvasPos.Y - 6.5);
            // Z-index 20 keeps handles above all other canvas content, so they stay clickable.
            Panel.SetZIndex(handle, 20);
            handle.MouseLeftButtonDown += Handle_MouseDown;
            PhysicalCanvas.Children.Add(handle);
            // Tracked as decor, so each rebuild removes and recreates the handles together with
            // the backdrop.
            _physDecor.Add(handle);
        }

        private void Handle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Handles are ignored while the screen is unmapped, since the world-to-canvas mapping
            // would be invalid.
            if (!(sender is FrameworkElement fe) || !(fe.Tag is string kind) || !_screenMapped)
                return;

            _handleDragging = true;
            _handleKind = kind;
            PhysicalCanvas.CaptureMouse();
            e.Handled = true;
        }
    }
}
