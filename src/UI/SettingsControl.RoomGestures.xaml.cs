/*
 * Handles the pointer work on a top-down canvas of the rig. World coordinates are converted to
 * canvas pixels and back, so screen-geometry handles can rewrite the width, distance, angle and
 * radius boxes, and light pucks can be moved or rotated and saved as placements. Mouse-down
 * handlers set one gesture flag and capture the mouse on the canvas. The shared move handler
 * checks the flags in a fixed order: handle drag, bar rotation, puck rotation, then plain move.
 * The shared mouse-up handler clears the active flag, releases capture, persists the result and
 * refits the view. Each gesture pushes one undo snapshot, on its first real movement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using Microsoft.Win32;

namespace RendaTro.UI
{
    public partial class SettingsControl
    {
        // ------- Physical-screens view: top-down room preview -------

        /// <summary>World metres → canvas pixels.</summary>
        private Point MapWorldToCanvas(double wx, double wy)
            => new Point(_screenCx + wx * _screenScale, _screenCy - wy * _screenScale);

        /// <summary>
        /// Inverse of MapWorldToCanvas; canvas y grows downward, so world y is measured up from
        /// _screenCy. With centre (200,300) and scale 100, canvas (250,200) gives world (0.5,1.0),
        /// which maps back to the same pixel.
        /// </summary>
        private void CanvasToWorld(Point c, out double wx, out double wy)
        {
            // A zero scale returns the origin instead of dividing by zero.
            wx = _screenScale > 0 ? (c.X - _screenCx) / _screenScale : 0;
            wy = _screenScale > 0 ? (_screenCy - c.Y) / _screenScale : 0;
        }

        /// <summary>
        /// Adds the screen-geometry drag handles (width/distance, angle, curve
        /// radius) for the current screen type. Adds nothing while the width or
        /// distance box is incomplete.
        /// </summary>
        private void BuildScreenHandles(Point edgeR)
        {
            if (!TryPositive(FovWidthBox, out double width)
                || !TryPositive(FovDistanceBox, out double dist)) return;

            // Curved screens get a distance handle on the centre line at (0,dist) and a width
            // handle at the right arc edge edgeR, which is given in world coordinates.
            if (FovCurvedRadio.IsChecked == true)
            {
                AddHandle(MapWorldToCanvas(0, dist), "curveD",
                    "Drag up/down to set viewing distance");
                AddHandle(MapWorldToCanvas(edgeR.X, edgeR.Y), "curveW",
                    "Drag to widen/narrow the screen");
            }
            else if (FovTripleRadio.IsChecked == true)
            {
                // Triple screens: "wd" sits on the centre panel's right inner corner, and "angle"
                // sits on the outer edge of the right side panel.
                AddHandle(MapWorldToCanvas(width / 2, dist), "wd",
                    "Drag to set screen width + viewing distance");
                AddHandle(MapWorldToCanvas(edgeR.X, edgeR.Y), "angle",
                    "Drag to set the side-panel angle");
            }
            else
            {
                // A flat single screen only needs the corner handle.
                AddHandle(MapWorldToCanvas(width / 2, dist), "wd",
                    "Drag to set screen width + viewing distance");
            }
        }

        private void AddHandle(Point canvasPos, string kind, string tip)
        {
            // Tag carries the handle kind that Handle_MouseDown reads and DragScreenHandle
            // switches on.
            var h = new Ellipse
            {
                Width = 13, Height = 13,
                Fill = new SolidColorBrush(Color.FromRgb(0xE9, 0xA2, 0x4A)),
                Stroke = new SolidColorBrush(Color.FromRgb(0xE9, 0xEB, 0xF0)),
                StrokeThickness = 1.5,
                Cursor = Cursors.SizeAll,
                Tag = kind,
                ToolTip = tip
            };
            // Shifting by half of the 13-pixel size centres the ellipse on the target point.
            Canvas.SetLeft(h, canvasPos.X - 6.5);
            Canvas.SetTop(h, canvasPos.Y - 6.5);
            Panel.SetZIndex(h, 20);
            h.MouseLeftButtonDown += Handle_MouseDown;
            PhysicalCanvas.Children.Add(h);
            _physDecor.Add(h);
        }

        private void Handle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A drag only starts once _screenMapped is set, because the world conversion depends
            // on the current scale and centre.
            if (!(sender is FrameworkElement fe) || !(fe.Tag is string kind) || !_screenMapped)
                return;
            _handleDragging = true;
            _handleKind = kind;
            // Capture goes to the canvas, not the small ellipse, so PhysicalCanvas_MouseMove keeps
            // receiving moves when the cursor slips off the handle.
            PhysicalCanvas.CaptureMouse();
            e.Handled = true;
        }

        private void DragScreenHandle(Point mouse)
        {
            CanvasToWorld(mouse, out double wx, out double wy);
            // Width and distance are read before any box is rewritten, because the angle and curve
            // cases need the values from before this move.
            if (!TryPositive(FovWidthBox, out double width)
                || !TryPositive(FovDistanceBox, out double dist)) return;

            switch (_handleKind)
            {
                case "wd": // screen width from the handle's offset + viewing distance
                    // The handle marks the right corner, so |wx| is half the width. A handle at x
                    // = -35, y = 80 gives width 70 and distance 80. Values below 1 are held at 1,
                    // so the boxes never turn zero or negative.
                    double bendD = Math.Max(1, Math.Abs(wx) * 2.0);
                    double viewD = Math.Max(1, wy);
                    SetFovBox(FovWidthBox, bendD);
                    SetFovBox(FovDistanceBox, viewD);
                    break;
                case "angle": // side-panel angle from the inner corner up to the edge
                    // This is the direction from the inner corner (width/2, dist) to the cursor,
                    // with y measured back toward the viewer. With the corner at (30,60) and the
                    // cursor at (40,50), atan2(10,10) gives 45°.
                    double a = Math.Atan2(dist - wy, wx - width / 2) * 180 / Math.PI;
                    a = Math.Max(0, Math.Min(89, a));
                    // In "included" mode the box holds the angle between the panels, so 45 becomes
                    // 135.
                    double angleD = FovAngleIncluded.IsChecked == true ? 180 - a : a;
                    SetFovBox(FovAngleBox, angleD);
                    break;
                case "curveD": // viewing distance straight down from the vertex
                    SetFovBox(FovDistanceBox, Math.Max(1, wy));
                    break;
                case "curveW": // arc width from the angle at the circle's centre (radius kept)
                    if (TryPositive(FovRadiusBox, out double rD))
                    {
                        // The circle's centre is taken at (0, dist − rD), and along is the
                        // half-angle at that centre up to the cursor. Arc length is radius × angle
                        // on each side, so rD = 100 and along = 0.3 give width 60.
                        double along = Math.Atan2(Math.Abs(wx), wy - (dist - rD));
                        // atan2 with a non-negative x stays within [0, π]. The endpoints would
                        // mean a zero width or a full circle, so they are skipped.
                        if (along > 0 && along < Math.PI)
                            SetFovBox(FovWidthBox, Math.Max(1, 2 * rD * along));
                    }
                    break;
            }

            // Only the text previews the FOV during the drag; the slider changes at mouse-up.
            if (TryBuildScreenGeometry(out _, out double fovNow, out _, out _))
                FovCalcResult.Text =
                    $"Computed FOV = {fovNow:F1}° (release to apply to the slider).";
        }

        private void SetFovBox(TextBox box, double value)
        {
            if (box == null) return;
            // "0.#" keeps at most one decimal, and the invariant culture writes a '.' separator,
            // so 70.46 becomes "70.5".
            box.Text = value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private void Puck_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is FrameworkElement fe) || !(fe.Tag is string key)
                || !_pucks.TryGetValue(key, out var p)) return;

            // Shift+drag on a bar = rotate it.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift
                && _physW > 0 && _physH > 0)
            {
                // Shift-press starts a bar rotation instead of a move, and only once the canvas
                // has a measured size.
                BeginBarRotate(key, e.GetPosition(PhysicalCanvas));
                e.Handled = true;
                return;
            }

            _puckDragging = true;
            _puckMoved = false;
            _puckKey = key;
            // Light this unit's (or screen's) LEDs so you can see where it is.
            _plugin.SimuLight.IdentifySegments(p.Members);
            PhysicalHint.Text = ScreenUnitLabel(key)
                + " is lit on your rig — drag it to where that light sits.";

            // Remember where on the puck the cursor grabbed it, so the puck
            // doesn't snap to the cursor.
            var cursor = e.GetPosition(PhysicalCanvas);
            double left = Canvas.GetLeft(p.Body), top = Canvas.GetTop(p.Body);
            double centreX = left + p.Body.ActualWidth / 2;
            double centreY = top + p.Body.ActualHeight / 2;
            // Example: a body centred at (100,50) grabbed at (104,47) stores an offset of (4,−3).
            _puckGrab = new Point(cursor.X - centreX, cursor.Y - centreY);
            // The canvas captures the mouse so the drag continues when the cursor leaves the puck.
            PhysicalCanvas.CaptureMouse();
            e.Handled = true;
        }

        private void PhysicalCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Screens view: screen-geometry handle drag.
            if (_handleDragging)
            {
                DragScreenHandle(e.GetPosition(PhysicalCanvas));
                return;
            }

            // Bar rotation about the pivot.
            if (_barRotating && _barRotateKeys != null)
            {
                var cur = e.GetPosition(PhysicalCanvas);
                // Compass angle of the cursor about the pivot (0 = screen-up,
                // clockwise positive — canvas y is flipped for clockwise-up).
                double curAngle = Math.Atan2(cur.X - _barRotatePivotPx.X,
                    _barRotatePivotPx.Y - cur.Y);
                // Rotation is relative to the angle at gesture start, so the bar does not jump
                // when the press begins.
                double delta = curAngle - _barRotateStartAngle;
                if (!_gestureUndoPushed)
                {
                    PushUndo();
                    _gestureUndoPushed = true;
                }
                double cos = Math.Cos(delta), sin = Math.Sin(delta);
                // Every puck is rotated from its start position (Item1, Item2) and start rotation
                // (Item3), not step by step, so repeated moves cannot add up errors.
                foreach (var kv in _barRotateStart)
                {
                    if (!_pucks.TryGetValue(kv.Key, out var puck)) continue;
                    double relX = kv.Value.Item1 - _barRotatePivotPx.X;
                    // relY flips canvas y to point up, then the point is turned clockwise by
                    // delta. A puck 10 above the pivot turned by 90° gets nx = 10, ny = 0, so it
                    // moves to the right.
                    double relY = _barRotatePivotPx.Y - kv.Value.Item2;
                    double nx = relX * cos + relY * sin;
                    double ny = relY * cos - relX * sin;
                    double newPx = _barRotatePivotPx.X + nx;
                    // Flipped back to canvas y before converting to normalized placement
                    // coordinates.
                    double newPy = _barRotatePivotPx.Y - ny;
                    PuckPxToNorm(newPx, newPy, out double nxn, out double nyn);
                    var plc = EnsurePlacement(kv.Key);
                    plc.X = nxn;
                    plc.Y = nyn;
                    // The stored facing is the start facing plus the turn, in degrees.
                    plc.Rotation = kv.Value.Item3 + delta * 180 / Math.PI;
                    PlacePuckAt(puck, nxn, nyn);
                }
                RedrawPuckAims();
                PhysicalHint.Text = _barRotateKeys.Count > 1
                    ? $"Rotating bar ({_barRotateKeys.Count} lights): {delta * 180 / Math.PI:F0}°"
                    : $"Rotating bar: {delta * 180 / Math.PI:F0}°";
                return;
            }

            // Light puck direct rotation about its own centre.
            if (_rotDragging && _rotKey != null
                && _pucks.TryGetValue(_rotKey, out var pr))
            {
                var q = e.GetPosition(PhysicalCanvas);
                var centre = PuckCentre(pr);
                // Compass angle of the cursor from the bar centre (0 = screen-up,
                // clockwise positive — canvas y is flipped for clockwise-up).
                double rotDeg = Math.Atan2(q.X - centre.X, centre.Y - q.Y) * 180 / Math.PI;
                if (!_gestureUndoPushed)
                {
                    PushUndo();
                    _gestureUndoPushed = true;
                }
                // Sets an absolute facing toward the cursor, not a delta. A cursor straight right
                // of the centre gives atan2(dx, 0) = 90°.
                EnsurePlacement(_rotKey).Rotation = rotDeg;
                PositionPuckPointer(pr, centre.X, centre.Y);
                RedrawPuckAims();
                string rotAid = ShowAimAid(_rotKey);
                PhysicalHint.Text = $"Rotation: {rotDeg:F0}°"
                    + "  (0 = flush with where it sits, +90 = twisted right, −90 = left)"
                    + (string.IsNullOrEmpty(rotAid) ? "" : "  ·  " + rotAid);
                return;
            }

            // A plain move needs a measured canvas for the pixel-to-normalized conversion.
            if (!_puckDragging || _puckKey == null || _physW <= 0 || _physH <= 0)
                return;
            if (!_pucks.TryGetValue(_puckKey, out var p)) return;

            var pos = e.GetPosition(PhysicalCanvas);
            // Keep the original grab offset so the puck doesn't jump to centre.
            double pl = pos.X - _puckGrab.X;
            double pt = pos.Y - _puckGrab.Y;
            // Cursor minus the grab offset is the new body centre, the same point that mouse-up
            // converts and saves.
            PuckPxToNorm(pl, pt, out double nx2, out double ny2);
            if (!_puckMoved) PushUndo(); // one snapshot per drag, not per frame
            _puckMoved = true;
            // Only the puck is moved here; mouse-up saves its placement from the body's final
            // centre.
            PlacePuckAt(p, nx2, ny2);
            // Re-aim live while dragging.
            RedrawPuckAims();
            ShowAimAid(_puckKey);
        }

        private void PhysicalCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Finish a screen-handle drag: save the calculator values, apply the
            // computed FOV to the slider and refit the view.
            if (_handleDragging)
            {
                _handleDragging = false;
                _handleKind = null;
                PhysicalCanvas.ReleaseMouseCapture();
                // The calculator values are saved before the geometry is rebuilt for the final
                // FOV.
                SaveFovCalc();
                if (TryBuildScreenGeometry(out _, out double fovNow, out _, out _)
                    && fovNow > 0)
                {
                    // Clamp to the slider's range so an awkward measurement can
                    // never produce an impossible angle.
                    double sliderVal = Math.Max(FovSlider.Minimum,
                        Math.Min(FovSlider.Maximum, fovNow));
                    FovSlider.Value = sliderVal;
                    // The note appears only when clamping moved the value by more than 0.5°. For
                    // example, a computed 150° with a slider maximum of 120 shows 120° and the
                    // range.
                    string clampNote = Math.Abs(sliderVal - fovNow) > 0.5
                        ? $" (clamped to the {FovSlider.Minimum:F0}-{FovSlider.Maximum:F0}° slider range)"
                        : string.Empty;
                    FovCalcResult.Text = $"Computed FOV = {fovNow:F1}° — applied {sliderVal:F1}°{clampNote}.";
                }
                RefitRoomView();
                return;
            }

            // Finish a bar rotation: keep the rotated placements.
            if (_barRotating)
            {
                _barRotating = false;
                _barRotateKeys = null;
                _barRotateStart = null;
                PhysicalCanvas.ReleaseMouseCapture();
                // Placements were already updated on every move through EnsurePlacement, so only
                // persisting is left.
                _plugin.PersistPlacements();
                RefitRoomView();
                return;
            }

            // Finish a puck rotation: keep the new facing.
            if (_rotDragging)
            {
                _rotDragging = false;
                _rotKey = null;
                PhysicalCanvas.ReleaseMouseCapture();
                _plugin.PersistPlacements();
                RefitRoomView();
                AimAidLinger();
                return;
            }

            if (!_puckDragging) return;
            PhysicalCanvas.ReleaseMouseCapture();

            // Key and moved state are copied before the gesture fields are cleared.
            string key = _puckKey;
            bool wasMoved = _puckMoved;
            _puckDragging = false;
            _puckKey = null;

            if (key == null || !_pucks.TryGetValue(key, out var p)) return;

            // Not a drag — just a click: light it and show its aim.
            if (!wasMoved)
            {
                _plugin.SimuLight.IdentifySegments(p.Members);
                string aid = ShowAimAid(key);
                if (!string.IsNullOrEmpty(aid))
                    PhysicalHint.Text = ScreenUnitLabel(key) + ": " + aid;
                AimAidLinger();
                return;
            }

            double left = Canvas.GetLeft(p.Body), top = Canvas.GetTop(p.Body);
            // Converts the body's final centre, matching the point tracked while dragging.
            PuckPxToNorm(left + p.Body.ActualWidth / 2, top + p.Body.ActualHeight / 2, out double nx, out double ny);
            SavePlacement(key, nx, ny, persist: true);
            RefitRoomView();
            AimAidLinger();
        }

        private void SavePlacement(string key, double nx, double ny, bool persist = true)
        {
            // Keys match without regard to case; the first save for a key adds a new entry.
            var existing = _plugin.Settings.Placements.FirstOrDefault(pl =>
                string.Equals(pl.Key, key, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                existing = new PhysicalPlacement { Key = key };
                _plugin.Settings.Placements.Add(existing);
            }
            existing.X = nx;
            existing.Y = ny;

            if (!persist) return; // position only, no disk I/O
            // Prune placements whose unit has gone away so they don't linger forever.
            var liveKeys = new HashSet<string>(
                BuildPlaceables().Select(pl => pl.Item1),
                StringComparer.OrdinalIgnoreCase);
            // Drops every placement whose key is missing from BuildPlaceables, compared without
            // regard to case. Any placement for a unit not currently listed is lost on the next
            // persisted save.
            _plugin.Settings.Placements.RemoveAll(pl => !liveKeys.Contains(pl.Key));
            _plugin.PersistPlacements();
        }

        /// <summary>Clears the placements of every shown light (back to the default layout).</summary>
        private void ResetPlacements_Click(object sender, RoutedEventArgs e)
        {
            // The snapshot is taken before removal, so undo restores the cleared positions.
            PushUndo();
            var liveKeys = new HashSet<string>(_pucks.Keys, StringComparer.OrdinalIgnoreCase);
            // Only placements of pucks shown now are removed; entries for other keys stay.
            _plugin.Settings.Placements.RemoveAll(pl => liveKeys.Contains(pl.Key));
            _plugin.PersistPlacements();
            // With the placements gone, the pucks are redrawn in their default layout.
            PositionPucks();
            RefreshScreenAfterPlacementAction(
                "Positions and widths reset: every light is back on its default spread.");
        }

        /// <summary>
        /// Refreshes the screen preview and its lights list after a placement
        /// action; does nothing while the preview is not visible.
        /// </summary>
        private void RefreshScreenAfterPlacementAction(string hint)
        {
            // A hidden preview is skipped, so the hint and lists update only when the screen view
            // is shown.
            if (ScreenViewPanel == null || ScreenViewPanel.Visibility != Visibility.Visible) return;
            if (ScreenHint != null && !string.IsNullOrEmpty(hint)) ScreenHint.Text = hint;
            RebuildScreenView();
            RebuildScreenLightsList();
        }

        /// <summary>
        /// Aligns every bar onto the measured screens; when no screens are
        /// measured yet, each bar covers an equal slice of the view.
        /// </summary>
        private void AutoAlign_Click(object sender, RoutedEventArgs e)
        {
            // The undo snapshot is pushed before alignment is tried, so it is also pushed when
            // alignment fails.
            PushUndo();
            // Make sure the current screen geometry is measured before aligning,
            // so the auto-place knows where the monitors actually are.
            EnsureRoomGeometry();
            // Checked after EnsureRoomGeometry, so it reflects any geometry just measured and
            // decides which hint is shown.
            bool hasScreens = _screenPolyNorm != null;
            // For each az value the plugin gets the normalized screen hit as [h, v], or null when
            // ScreenHitNormalized finds no hit. A false return stops the action and leaves the
            // pucks unmoved.
            if (!_plugin.AutoAlignPlacementsToScreens(
                    az => ScreenHitNormalized(az, out double h, out double v, out _) ? new[] { h, v } : null))
            {
                PhysicalHint.Text = "Enable the plugin first (SETUP step 1) so your lights are mapped, then align.";
                RefreshScreenAfterPlacementAction(PhysicalHint.Text);
                return;
            }
            // After a successful alignment the pucks and overlays are redrawn from the new
            // placements.
            PositionPucks();
            RedrawAfxOverlays();
            PhysicalHint.Text = hasScreens
                ? "Aligned: each bar sits flush on its monitor, covering its own equal slice of the view."
                : "Aligned: each bar covers its own equal slice of the view. Enter your screen measurements above to snap bars onto the monitors too.";
            RefreshScreenAfterPlacementAction(PhysicalHint.Text);
        }
    }
}
