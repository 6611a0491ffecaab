/*
 * Draws and edits the top-down room view: the player, the assumed monitors with their field of
 * view, each light puck's beam, and a short-lived aim overlay for one puck. Positions move between
 * canvas pixels and a normalized puck grid through PuckUnit, _viewZoom and the player point
 * _viewOx/_viewOy, and bearings share one convention: 0° is straight ahead (up) and positive turns
 * clockwise. DrawPhysicalDecor rebuilds the screen outline and scale that the beam drawing reads,
 * and it clears any aim overlay. Placements in the plugin settings are matched by key without
 * regard to case and hold each puck's position and rotation. Bar rotation, expansion and collapse
 * change these placements, rebuild the pucks and persist them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Removes and redraws every puck's beam wedge, dashed aim line and angle badge, tracking
        /// them in _aimDecor so the next call can remove them.
        /// </summary>
        private void RedrawPuckAims()
        {
            // Maps a normalized point to canvas pixels.
            System.Windows.Point Px(double x, double y) { return this.PuckNormToPx(x, y); }
            // Beam end point on the screen polygon, or on a fixed arc when the bearing misses it.
            System.Windows.Point EndPoint(double az)
            {
                // The endpoint comes from the screen outline when ScreenHitNormalized finds a hit
                // for this bearing.
                if (this.ScreenHitNormalized(az, out double px, out double py, out _)) { return Px(px, py); }
                // With no hit, the endpoint falls on a circle of radius 0.85 grid units around the
                // player. For example, az = 90 gives (0.85, 0), directly to the right.
                double theta = az * Math.PI / 180.0;
                return Px(0.85 * Math.Sin(theta), -0.85 * Math.Cos(theta));
            }
            // Removes the previous pass's shapes first, so repeated calls never stack overlays.
            foreach (var e in this._aimDecor) { this.PhysicalCanvas.Children.Remove(e); }
            this._aimDecor.Clear();
            // With no pucks or an unsized canvas there is nothing to aim, and the old shapes stay
            // removed.
            if (this._pucks.Count == 0 || this._physW <= 0 || this._physH <= 0) { return; }
            double cx = this._viewOx, cy = this._viewOy;   // player position
            // Wedge width in degrees: BarFan, or 30 when it is unset, and never less than 4.
            double spread = Math.Max(4, this._plugin.Settings.Immersion?.BarFan ?? 30);
            foreach (PuckVisual p in this._pucks.Values)
            {
                Point pc = PuckCentre(p);
                // atan2(dx, -dy) turns canvas offsets into a bearing where up is 0°. A puck
                // directly right of the player gives atan2(+, 0) = 90.
                double baseAngle = Math.Atan2(pc.X - cx, -(pc.Y - cy)) * 180.0 / Math.PI;   // bearing from the player to the puck
                double rot = this.GetRotation(p.Key);
                double center = baseAngle + rot;   // where the beam actually aims
                // Falls back to the amber accent when the body's background is not a solid colour.
                Color col = (p.Body?.Background as SolidColorBrush)?.Color ?? Color.FromRgb(233, 162, 74);
                // This puck's beam wedge.
                var wedge = new System.Windows.Media.PointCollection { new Point(cx, cy) };
                // Seven rays split the wedge into six equal steps. With center 20 and spread 30,
                // they run 5, 10, … 35.
                for (int s = 0; s <= 6; s++) { wedge.Add(EndPoint((center - spread / 2) + (spread * s / 6))); }
                var sweep = new System.Windows.Shapes.Polygon { Points = wedge, Fill = new SolidColorBrush(Color.FromArgb(26, col.R, col.G, col.B)), IsHitTestVisible = false };
                // Negative Z-indexes keep the beam and its line behind the pucks.
                Canvas.SetZIndex(sweep, -6); this.PhysicalCanvas.Children.Add(sweep); this._aimDecor.Add(sweep);
                var fwd = EndPoint(center);
                var line = new System.Windows.Shapes.Line { X1 = cx, Y1 = cy, X2 = fwd.X, Y2 = fwd.Y, Stroke = new SolidColorBrush(Color.FromArgb(150, col.R, col.G, col.B)), StrokeThickness = 1.3, StrokeDashArray = new DoubleCollection { 4, 4 }, IsHitTestVisible = false };
                Canvas.SetZIndex(line, -5); this.PhysicalCanvas.Children.Add(line); this._aimDecor.Add(line);
                // Rotations under half a degree would show as "0°", so no badge is drawn for them.
                if (Math.Abs(rot) >= 0.5)   // only a rotated puck displays the angle badge
                {
                    Color muted = Color.FromRgb(174, 182, 196);
                    var label = new System.Windows.Controls.Border { Background = new SolidColorBrush(Color.FromArgb(210, 18, 21, 28)), BorderBrush = new SolidColorBrush(Color.FromRgb(36, 42, 54)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(5, 0, 5, 1), IsHitTestVisible = false, Child = new System.Windows.Controls.TextBlock { Text = string.Format("{0:F0}°", rot), FontSize = 9.5, Foreground = new SolidColorBrush(muted) } };
                    label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    // The badge sits 28% of the way from the puck towards the player.
                    double labelX = pc.X + (cx - pc.X) * 0.28, labelY = pc.Y + (cy - pc.Y) * 0.28;
                    Canvas.SetLeft(label, labelX - label.DesiredSize.Width / 2); Canvas.SetTop(label, labelY - label.DesiredSize.Height / 2);
                    Canvas.SetZIndex(label, 12); this.PhysicalCanvas.Children.Add(label); this._aimDecor.Add(label);
                }
            }
        }
        /// <summary>
        /// Turns the puck body and places its rotation pointer and handle. The body angle is the
        /// third output of ScreenHitNormalized for the player-to-puck bearing, plus the rotation.
        /// It is folded into −90..90, so 130 becomes −50. The handle sits 24 px from the centre
        /// along the rotation alone. Nothing is done when the pointer or handle is missing.
        /// </summary>
        private void PositionPuckPointer(SettingsControl.PuckVisual p, double cx, double cy) { if (p.Pointer == null || p.RotHandle == null) { return; } double r = GetRotation(p.Key); if (p.Body != null) { double inward = 0; if (this._physW > 0 && this._physH > 0) { double spAz = Math.Atan2(cx - _viewOx, -(cy - _viewOy)) * 180.0 / Math.PI; if (this.ScreenHitNormalized(spAz, out _, out _, out double inw)) { inward = inw; } } double baseRot = inward + r; while (baseRot > 90) { baseRot -= 180; } while (baseRot < -90) { baseRot += 180; } p.Body.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5); if (p.Body.RenderTransform is System.Windows.Media.RotateTransform rt) { rt.Angle = baseRot; } else { p.Body.RenderTransform = new System.Windows.Media.RotateTransform(baseRot); } } var rad = r * Math.PI / 180.0; double hx = cx + 24 * Math.Sin(rad), hy = cy - 24 * Math.Cos(rad);
            p.Pointer.X1 = cx; p.Pointer.Y1 = cy; p.Pointer.X2 = hx; p.Pointer.Y2 = hy; Canvas.SetLeft(p.RotHandle, hx - p.RotHandle.Width / 2); Canvas.SetTop(p.RotHandle, hy - p.RotHandle.Height / 2); }
        // Rotation offset for a placed key (0 if not placed or unset).
        private double GetRotation(string key) => this._plugin.Settings.Placements.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))?.Rotation ?? 0;
        // Centre of a puck's body in canvas pixels.
        private static Point PuckCentre(SettingsControl.PuckVisual p) { double w = p.Body.ActualWidth > 0 ? p.Body.ActualWidth : p.Body.DesiredSize.Width, h = p.Body.ActualHeight > 0 ? p.Body.ActualHeight : p.Body.DesiredSize.Height; return new System.Windows.Point(Canvas.GetLeft(p.Body) + w / 2, Canvas.GetTop(p.Body) + h / 2); }
        /// <summary>
        /// Half the canvas height is one grid unit. The floor of 1 keeps later divisions away from
        /// zero.
        /// </summary>
        private double PuckUnit() => Math.Max(1.0, this._physH / 2);
        /// <summary>
        /// Grid to pixels: an offset from the player point, scaled by unit and zoom.
        /// </summary>
        private Point PuckNormToPx(double nx, double ny) { double u = this.PuckUnit(), z = this._viewZoom; return new System.Windows.Point(this._viewOx + nx * u * z, this._viewOy + ny * u * z); }
        /// <summary>
        /// Pixels to grid, the inverse of PuckNormToPx. Y is clamped to ±1 and X to ±half the
        /// canvas width in units. A 600×400 canvas gives u = 200 and an X range of ±1.5. The zoom
        /// floor avoids division by zero.
        /// </summary>
        private void PuckPxToNorm(double pxX, double pxY, out double nx, out double ny) { double u = this.PuckUnit(), z = Math.Max(1e-6, this._viewZoom), hw = this._physW / 2.0 / u; nx = Math.Max(-hw, Math.Min(hw, (pxX - this._viewOx) / (u * z))); ny = Math.Max(-1.0, Math.Min(1.0, (pxY - this._viewOy) / (u * z))); }
        /// <summary>
        /// Removes only the aim-aid shapes and leaves the beam decor alone.
        /// </summary>
        private void ClearAimAid()
        {
            foreach (var e in this._aimAid) { this.PhysicalCanvas.Children.Remove(e); }
            this._aimAid.Clear();
        }
        // Lingering aim aid: cleared after 4 s; each call restarts the timer.
        private void AimAidLinger()
        {
            // The timer is created on first use and kept. Its tick stops it, so the overlay is
            // cleared once per start.
            if (this._aimAidTimer == null)
            {
                this._aimAidTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                this._aimAidTimer.Tick += (s, e) => { this._aimAidTimer.Stop(); this.ClearAimAid(); };
            }
            // Stopping before starting restarts the full 4 s count.
            this._aimAidTimer.Stop();
            this._aimAidTimer.Start();
        }
        /// <summary>
        /// Draws the aim overlay for one puck and returns a status text for it. The text is empty
        /// when the key has no drawn puck or the canvas is unsized.
        /// </summary>
        private string ShowAimAid(string key)
        {
            this.ClearAimAid();
            // Stopping a pending linger keeps an earlier timer from wiping the overlay that is
            // about to be drawn.
            this._aimAidTimer?.Stop();
            if (key == null || !this._pucks.TryGetValue(key, out PuckVisual p) || this._physW <= 0 || this._physH <= 0) { return string.Empty; }
            double ox = this._viewOx, oy = this._viewOy;                  // player/eye position
            Point pc = PuckCentre(p);
            this.PuckPxToNorm(pc.X, pc.Y, out double pnx, out double pny);
            // The bearing is taken in grid coordinates. Zoom scales both axes alike, so the
            // direction matches the pixel bearing.
            double baseAngle = Math.Atan2(pnx, -pny) * 180.0 / Math.PI + this.GetRotation(key);   // the puck's ray incl. its rotation
            // Wraps into −180..180, so 200 becomes −160 and its sign tells left from right.
            while (baseAngle > 180) { baseAngle -= 360; } while (baseAngle < -180) { baseAngle += 360; }
            // FOV comes from LightCast2, then Immersion, then 176°. Half of it is the frame edge,
            // for example 88°.
            double horiz = this._plugin.Settings?.LightCast2?.Fov ?? this._plugin.Settings?.Immersion?.Fov ?? 176.0;
            double frameH = Math.Max(1.0, horiz / 2.0);                  // half of the field of view — the edge for the badge %
            double spreadDeg = this._plugin.Settings?.LightCast2?.Spread ?? 36.0;
            // Only a bar with more than one member adds its fan width.
            double barExt = (p.Members != null && p.Members.Count > 1) ? Math.Max(0.0, this._plugin.Settings?.Immersion?.BarFan ?? 30.0) : 0.0;   // members fan across this bar width (0 for a lone puck)
            // The wedge is drawn centred on the angle, ext/2 to each side, and is never narrower
            // than 10°.
            double beamHalf = Math.Max(10.0, barExt + spreadDeg);         // beam width incl. the bar's fan
            double angle = baseAngle, ext = beamHalf;
            bool edge = this._plugin.Settings?.AutoFx?.FitBarsToScreen ?? false;
            // How far from straight ahead the bar's outer end reaches.
            double escapeMax = Math.Abs(angle) + barExt / 2.0;                     // outermost beam end
            string span;
            if (edge && escapeMax > frameH)
            {
                // "Fit side bars to your screens": scale the angle and the beam width uniformly so the
                // outermost beam end lands at the frame edge.
                double f = frameH / escapeMax;
                // Worked case: frameH 88, angle 100, barExt 30 gives escapeMax 115 and f ≈ 0.77.
                // The angle becomes ≈76.5 and a width of 66 becomes ≈50.5.
                angle *= f; ext *= f;
                span = string.Format("fits the screen (bar compressed ×{0:F2})", f);
            }
            else if (Math.Abs(angle) > frameH)
            {
                // The side is named from the angle's sign before the clamp. The clamp then pins
                // the drawn ray to the frame edge.
                span = "points past the " + (angle < 0 ? "LEFT" : "RIGHT") + " screen edge — reads the edge (turn on 'Fit side bars' to spread)";
                angle = Math.Max(-frameH, Math.Min(frameH, angle));
            }
            else { span = string.Format("reads ~{0:F0}% across your view", (0.5 + angle / horiz) * 100.0); }
            // The overlay radius is 95% of half the smaller canvas side, scaled by zoom.
            double arcR = Math.Min(this._physW, this._physH) / 2.0 * 0.95 * this._viewZoom;
            // The beam's reach: the wedge it will sweep.
            var beam = new System.Windows.Media.PointCollection { new Point(ox, oy) };
            // Samples the arc every 3°. The 0.01 margin keeps an end that lands exactly on a step
            // despite rounding.
            for (double deg = angle - ext / 2; deg <= angle + ext / 2 + 0.01; deg += 3)
            {
                double r = deg * Math.PI / 180;
                beam.Add(new Point(ox + arcR * Math.Sin(r), oy - arcR * Math.Cos(r)));
            }
            var wedge = new System.Windows.Shapes.Polygon { Points = beam,
                Fill = new SolidColorBrush(Color.FromArgb(42, 233, 162, 74)), Stroke = new SolidColorBrush(Color.FromArgb(120, 233, 162, 74)), StrokeThickness = 1, IsHitTestVisible = false };
            Canvas.SetZIndex(wedge, 1);
            this.PhysicalCanvas.Children.Add(wedge);
            this._aimAid.Add(wedge);
            // The aim line.
            var ar = angle * Math.PI / 180;
            var aim = new System.Windows.Shapes.Line { X1 = ox, Y1 = oy, X2 = ox + arcR * Math.Sin(ar), Y2 = oy - arcR * Math.Cos(ar), Stroke = new SolidColorBrush(Color.FromArgb(190, 233, 162, 74)), StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 4, 4 }, IsHitTestVisible = false };
            Canvas.SetZIndex(aim, 1);
            this.PhysicalCanvas.Children.Add(aim);
            this._aimAid.Add(aim);
            // An arrow head in front of the puck body, pointing along its rotation.
            double inwardRad = this.GetRotation(key) * Math.PI / 180;
            // The tip is 34 px ahead of the puck centre.
            double rayX = pc.X + 34 * Math.Sin(inwardRad), rayY = pc.Y - 34 * Math.Cos(inwardRad);   // view = sin/-cos
            var ray = new System.Windows.Shapes.Polygon
            {
                Points = new System.Windows.Media.PointCollection
                {
                    new Point(rayX, rayY),
                    new Point(rayX - 9 * Math.Sin(inwardRad - SettingsControl.TestHoldLevel), rayY + 9 * Math.Cos(inwardRad - SettingsControl.TestHoldLevel)),
                    new Point(rayX - 9 * Math.Sin(inwardRad + SettingsControl.TestHoldLevel), rayY + 9 * Math.Cos(inwardRad + SettingsControl.TestHoldLevel))
                },
                Fill = new SolidColorBrush(Color.FromArgb(230, 233, 162, 74)), IsHitTestVisible = false
            };
            Canvas.SetZIndex(ray, 3);
            this.PhysicalCanvas.Children.Add(ray);
            this._aimAid.Add(ray);
            return span;
        }
        /// <summary>
        /// Starts a rotate drag on a handle whose Tag names a drawn puck. A placement is ensured
        /// first, so the drag has a record to write its rotation to. The undo flag is reset for the
        /// new gesture, and the canvas captures the mouse, so moves outside it still arrive.
        /// </summary>
        private void RotHandle_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { var el = sender as System.Windows.FrameworkElement; if (!(el != null && el.Tag is string k) || !this._pucks.ContainsKey(k)) { return; } this.EnsurePlacement(k); this._rotDragging = true; this._rotKey = k; this._gestureUndoPushed = false; this.PhysicalCanvas.CaptureMouse(); e.Handled = true; }
        /// <summary>
        /// Returns the key's placement, creating one at the puck's current grid position when none
        /// exists.
        /// </summary>
        private PhysicalPlacement EnsurePlacement(string key)
        {
            PhysicalPlacement ex = this._plugin.Settings.Placements.FirstOrDefault(pl => string.Equals(pl.Key, key, StringComparison.OrdinalIgnoreCase));
            if (ex != null) { return ex; }
            // Falls back to the origin (the player) when the puck isn't drawn or the canvas is
            // unsized. The rotation keeps its default.
            double nx = 0, ny = 0; if (this._pucks.TryGetValue(key, out PuckVisual p) && this._physW > 0 && this._physH > 0) { var c = PuckCentre(p); this.PuckPxToNorm(c.X, c.Y, out nx, out ny); }
            ex = new PhysicalPlacement { Key = key, X = nx, Y = ny };
            this._plugin.Settings.Placements.Add(ex);
            return ex;
        }
        // Current placement position for a key in normalized coords, or its default:
        // the defaults are spread across the front arc.
        private void GetPlacementOrDefault(string key, int index, int total, out double nx, out double ny)
        {
            PhysicalPlacement pl = this._plugin.Settings.Placements.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
            if (pl != null) { nx = pl.X; ny = pl.Y; return; }
            // A single puck gets frac 0.5, which is straight ahead at (0, −0.6).
            double frac = total <= 1 ? 0.5 : (double)index / (total - 1);
            double ang = (-60 + 120 * frac) * Math.PI / 180;   // -60..+60 degrees relative to front
            // Defaults sit on a 0.6-unit ring. With 5 pucks, index 1 gives frac 0.25 and −30°, so
            // (−0.3, −0.52).
            nx = 0.6 * Math.Sin(ang);
            ny = -0.6 * Math.Cos(ang);
        }
        // All keys a rotate of a bar should affect: the expanded group's members, else just this puck.
        private List<string> BarPuckKeys(string clickedKey)
        {
            // Looks for a group whose Id is the key, then falls back to the group GroupOf returns.
            SegmentGroup g = this._plugin.Settings.Groups.FirstOrDefault(gr => string.Equals(gr.Id, clickedKey, StringComparison.OrdinalIgnoreCase)) ?? this.GroupOf(clickedKey);
            // Only an expanded group returns its drawn members. A collapsed or unmatched bar, or
            // one with none drawn, rotates just the clicked key.
            if (g != null && g.Expanded) { List<string> keys = (g.Members ?? new List<string>()).Where(m => this._pucks.ContainsKey(m)).ToList(); if (keys.Count > 0) { return keys; } }
            return new List<string> { clickedKey };
        }
        /// <summary>
        /// Records each affected puck's start centre and rotation and the pivot at their mean
        /// centre. It also records the mouse's start bearing around that pivot, in radians, with up
        /// as 0.
        /// </summary>
        private void BeginBarRotate(string clickedKey, Point mouse)
        {
            this._barRotateKeys = this.BarPuckKeys(clickedKey);
            this._barRotateStart = new Dictionary<string, (double px, double py, double rot)>(StringComparer.OrdinalIgnoreCase);
            double sx = 0, sy = 0; int n = 0;
            foreach (string k in this._barRotateKeys)
            {
                if (!this._pucks.TryGetValue(k, out PuckVisual p)) { continue; }
                Point pc = PuckCentre(p);
                this._barRotateStart[k] = (pc.X, pc.Y, this.GetRotation(k));
                sx += pc.X; sy += pc.Y; n++;
            }
            // With no drawn pucks the divisor stays 1, and the pivot becomes (0, 0) instead of
            // dividing by zero.
            int nd = Math.Max(1, n);
            this._barRotatePivotPx = new Point(sx / nd, sy / nd);
            this._barRotateStartAngle = Math.Atan2(mouse.X - this._barRotatePivotPx.X, this._barRotatePivotPx.Y - mouse.Y);
            this._barRotating = true; this._gestureUndoPushed = false;
            this.PhysicalCanvas.CaptureMouse();
        }
        // Right-click a puck → expand/collapse that bar into separate pucks.
        private void Puck_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!(sender is System.Windows.FrameworkElement fe && fe.Tag is string key)) { return; }
            SegmentGroup g = this._plugin.Settings.Groups.FirstOrDefault(gr => string.Equals(gr.Id, key, StringComparison.OrdinalIgnoreCase)) ?? this.GroupOf(key);
            // Groups with at most one member get no menu.
            if (g == null || g.Members == null || g.Members.Count <= 1) { return; }   // lone puck: nothing to expand
            var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = fe };
            if (g.Expanded)
            { var mi = new System.Windows.Controls.MenuItem { Header = "Collapse to one puck" }; mi.Click += (s, _) => this.CollapseBar(g); menu.Items.Add(mi); }
            else
            { var mi = new System.Windows.Controls.MenuItem { Header = "Expand into separate lights" }; mi.Click += (s, _) => this.ExpandBar(g); menu.Items.Add(mi); }
            menu.IsOpen = true;
            // Marks the click handled so it goes no further.
            e.Handled = true;
        }
        /// <summary>
        /// Splits a bar into its member pucks at the bar's current place and rotation. Undo is
        /// pushed before any change.
        /// </summary>
        private void ExpandBar(SegmentGroup g)
        {
            this.PushUndo();
            // Members without a zone are dropped, and the rest are ordered left to right by their
            // zone's horizontal centre.
            var members = (g.Members ?? new List<string>()).Where(m => this._zones.ContainsKey(m)).OrderBy(m => { var i = this._zones[m].Info; return i.RX + i.RW / 2.0; }).ToList();
            this.GetGroupCenter(g, out double cnx, out double cny);   // where the bar sits NOW
            double br = this.GetRotation(g.Id);   // bar rotation carries to the members
            for (int i = 0; i < members.Count; i++)
            {
                string m = members[i];
                // Offsets of 0.08 are centred on the bar. Four members get −0.12, −0.04, 0.04 and
                // 0.12.
                double off = (i - (members.Count - 1) / 2.0) * 0.08;   // small offsets, order preserved
                PhysicalPlacement pl = this._plugin.Settings.Placements.FirstOrDefault(p => string.Equals(p.Key, m, StringComparison.OrdinalIgnoreCase));
                if (pl == null) { pl = new PhysicalPlacement { Key = m }; this._plugin.Settings.Placements.Add(pl); }
                // Existing member placements are overwritten. Positions are clamped to ±1 and
                // every member takes the bar's rotation.
                pl.X = Math.Max(-1, Math.Min(1, cnx + off)); pl.Y = Math.Max(-1, Math.Min(1, cny)); pl.Rotation = br;
            }
            g.Expanded = true;
            // Pucks are rebuilt before persisting, so the view shows the new state.
            this.RebuildPucks();
            this._plugin.PersistPlacements();
        }
        /// <summary>
        /// Collapsing keeps the members' placements and only clears the flag, so a later expand
        /// lays them out again.
        /// </summary>
        private void CollapseBar(SegmentGroup g) { this.PushUndo(); g.Expanded = false; this.RebuildPucks(); this._plugin.PersistPlacements(); }
        // The group-puck's centre in normalized coords (dragged placement, or where it's drawn).
        private void GetGroupCenter(SegmentGroup g, out double nx, out double ny)
        {
            PhysicalPlacement pl = this._plugin.Settings.Placements.FirstOrDefault(p => string.Equals(p.Key, g.Id, StringComparison.OrdinalIgnoreCase));
            if (pl != null) { nx = pl.X; ny = pl.Y; return; }
            // Without a stored placement, the drawn position is read back, when there is one.
            if (this._pucks.TryGetValue(g.Id, out PuckVisual puck) && this._physW > 0 && this._physH > 0)
            {
                Point c = PuckCentre(puck); this.PuckPxToNorm(c.X, c.Y, out nx, out ny); return;
            }
            // Matches the single-puck default from GetPlacementOrDefault.
            nx = 0; ny = -0.6;   // default: ahead
        }
        // Physical-position canvas: the player, the assumed screens and the field of view they cover.
        private void DrawPhysicalDecor()
        {
            // Z-index 0 puts the decor above the beam shapes (−6, −5) and below the aim overlay (1
            // and up).
            void AddDecor(System.Windows.UIElement el) { Panel.SetZIndex(el, 0); this.PhysicalCanvas.Children.Add(el); this._physDecor.Add(el); }
            foreach (System.Windows.UIElement e in this._physDecor) { this.PhysicalCanvas.Children.Remove(e); }
            this._physDecor.Clear();
            this.ClearAimAid();                     // a redraw invalidates any open aim overlay
            // Reset first, so an early return or a failed geometry build leaves no stale screen
            // mapping.
            this._screenMapped = false; this._screenPolyNorm = null;   // rebuilt below
            // An unsized canvas gets no decor at all.
            if (this._physW <= 0 || this._physH <= 0) { return; }
            double cx = this._viewOx, cy = this._viewOy;                // player = eye point, may be off-centre
            // The player.
            var head = new System.Windows.Shapes.Ellipse { Width = 16, Height = 16, Stroke = new SolidColorBrush(Color.FromRgb(135, 144, 160)), StrokeThickness = 1.5, Fill = new SolidColorBrush(Color.FromRgb(18, 21, 28)), IsHitTestVisible = false };
            Canvas.SetLeft(head, cx - 8); Canvas.SetTop(head, cy - 8); AddDecor(head);
            var youLbl = new System.Windows.Controls.TextBlock { Text = "you", Foreground = new SolidColorBrush(Color.FromRgb(135, 144, 160)), FontSize = 9, IsHitTestVisible = false };
            Canvas.SetLeft(youLbl, cx - 9); Canvas.SetTop(youLbl, cy + 9); AddDecor(youLbl);

            var frontLbl = new System.Windows.Controls.TextBlock
            {
                Text = "FRONT",
                Foreground = new SolidColorBrush(Color.FromRgb(135, 144, 160)),
                FontSize = 10, FontWeight = System.Windows.FontWeights.Bold, IsHitTestVisible = false
            };
            Canvas.SetLeft(frontLbl, 8); Canvas.SetTop(frontLbl, 4); AddDecor(frontLbl);

            // The assumed screens and the field of view they span.
            if (this.TryBuildScreenGeometry(out var segs, out double totalDeg, out Point leftEdge, out Point rightEdge))
            {
                // Plot the monitor panels, fit to the room at one uniform scale, with blue dotted lines to the player.
                double sMaxU = 0, sMaxH = 0;
                // Finds the widest lateral reach and the deepest forward point, so the panels fit
                // at one scale.
                foreach (var seg in segs) { foreach (var p in seg) { sMaxU = Math.Max(sMaxU, Math.Abs(p.X)); sMaxH = Math.Max(sMaxH, p.Y); } }
                if (sMaxU > 0 && sMaxH > 0)
                {
                    double baseScale = this.BaseScreenScale(sMaxU, sMaxH);
                    // The scale is stored for other code. Pucks and the render share the same
                    // zoom.
                    double scale = baseScale * this._viewZoom;   // fit ×zoom, shared with pucks + render
                    this._screenScale = scale;
                    // Screen-space Y grows forward, so it is subtracted on the canvas, where
                    // forward is up.
                    Point Project(Point sp) { return new Point(cx + sp.X * scale, cy - sp.Y * scale); }
                    this._screenCx = cx; this._screenCy = cy; this._screenMapped = true;
                    List<System.Windows.Point> corners;   // the screen frame outline
                    // With three segments, the outline uses the end points of the second and third
                    // segments. Otherwise it is the first segment's point list.
                    if (segs.Count == 3)
                    {
                        corners = new List<Point>();
                        corners.Add(segs[2][1]); corners.Add(segs[2][0]); corners.Add(segs[1][0]); corners.Add(segs[1][1]);
                    }
                    else
                    {
                        corners = new List<Point>(segs[0]);
                    }
                    double puckUnit = this.PuckUnit();   // puck-grid unit (normalizes the frame outline)
                    // Uses the unzoomed baseScale over the grid unit. PuckNormToPx then applies
                    // the zoom, so an outline point lands on the same pixel Project gives it. Y is
                    // negated because forward is negative in the grid.
                    this._screenPolyNorm = corners.Select(mp => new Point(mp.X * baseScale / puckUnit, -mp.Y * baseScale / puckUnit)).ToList();
                    Point lp = Project(leftEdge), rp = Project(rightEdge);
                    // A translucent triangle from the player to both frame edges shades the field
                    // of view.
                    var tint = new Polygon { Points = new PointCollection { new Point(cx, cy), lp, rp }, Fill = new SolidColorBrush(Color.FromArgb(34, 43, 76, 155)), IsHitTestVisible = false };
                    AddDecor(tint);
                    foreach (var p in new[] { lp, rp })
                    {
                        var line = new Line { X1 = cx, Y1 = cy, X2 = p.X, Y2 = p.Y, Stroke = new SolidColorBrush(Color.FromRgb(43, 76, 155)), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 3 }, Opacity = 0.6, IsHitTestVisible = false };
                        AddDecor(line);
                    }
                    var pan = new SolidColorBrush(Color.FromRgb(94, 111, 168));
                    foreach (var po in segs)
                    {
                        // Consecutive points of each segment become one panel line.
                        for (int i = 0; i + 1 < po.Length; i++)
                        {
                            var p1 = Project(po[i]); var p2 = Project(po[i + 1]);
                            AddDecor(this.MonitorLine(p1.X, p1.Y, p2.X, p2.Y, pan));
                        }
                    }
                    var fovLbl = new System.Windows.Controls.TextBlock
                    {
                        Text = string.Format("{0:F0}° FOV", totalDeg),
                        Foreground = new SolidColorBrush(Color.FromRgb(233, 235, 240)),
                        FontSize = 11,
                        FontWeight = System.Windows.FontWeights.Bold,
                        IsHitTestVisible = false,
                        Effect = MakeTextOutline()
                    };
                    fovLbl.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    // Right-aligned with an 8 px margin, but never pushed past the left margin.
                    Canvas.SetLeft(fovLbl, Math.Max(8, this._physW - fovLbl.DesiredSize.Width - 8));
                    Canvas.SetTop(fovLbl, 4); AddDecor(fovLbl);
                    this.BuildScreenHandles(rightEdge);
                    // Returning here skips the fallback drawing below.
                    return;
                }
            }
            // Fallback: draw the base arc of screens so the decor never goes blank.
            {
                var fallback = new SolidColorBrush(Color.FromRgb(36, 42, 54));
                // Reached when the geometry build fails or its extents are zero.
                foreach (var pair in this.FallbackArcBase())
                {
                    var p1 = this.RoomViewPt(pair[0]);
                    var p2 = this.RoomViewPt(pair[1]);
                    AddDecor(this.MonitorLine(p1.X, p1.Y, p2.X, p2.Y, fallback));
                }
            }
        }
        // One monitor panel, drawn as a thick line.
        private System.Windows.Shapes.Line MonitorLine(double x1, double y1, double x2, double y2, System.Windows.Media.Brush brush) { return new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = brush, StrokeThickness = 3, IsHitTestVisible = false }; }
    }
}
