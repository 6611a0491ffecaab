/*
 * Handles mouse gestures on the physical-layout canvas: moving a light puck, Shift-dragging to
 * rotate a whole bar of pucks about a pivot, rotating a single puck, and dragging screen-geometry
 * handles that rewrite the FOV text boxes. Puck_MouseDown starts a gesture and captures the mouse.
 * PhysicalCanvas_MouseMove checks the gesture flags in a fixed priority (handle, bar rotate,
 * single rotate, puck move), and PhysicalCanvas_MouseUp clears the active flag, releases capture
 * and persists. Undo is pushed on the first movement of a gesture, guarded by a flag. Placements
 * are kept as normalized coordinates from PuckPxToNorm, and SavePlacement drops entries whose keys
 * are no longer placeable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ambiance;
using MediaPoint = System.Windows.Point;

namespace RendaTro.UI
{
    public partial class SettingsControl : System.Windows.Controls.UserControl
    {
        private void DragScreenHandle(System.Windows.Point mouse)
        {
            double wmx;
            double wmy;
            // The mouse is converted to world units, so the handle cases below work in the same
            // units as the FOV boxes.
            this.CanvasToWorld(mouse, out wmx, out wmy);
            double fovH;
            double dist;
            // Width and distance must both parse as positive, otherwise the drag changes nothing.
            // The angle and curve cases also depend on them.
            if (!this.TryPositive(this.FovWidthBox, out fovH) || !this.TryPositive(this.FovDistanceBox, out dist))
            {
                return;
            }
            switch (this._handleKind)
            {
                case "wd":
                {
                    // The screen is symmetric about x = 0, so the width is twice the horizontal
                    // offset. For example, a mouse at (-40, 60) gives width 80 and distance 60.
                    // Both values are floored at 1.
                    double rx = Math.Max(1.0, Math.Abs(wmx) * 2.0);
                    double rd = Math.Max(1.0, wmy);
                    this.SetFovBox(this.FovWidthBox, rx);
                    this.SetFovBox(this.FovDistanceBox, rd);
                    break;
                }
                case "angle":
                {
                    // The angle is measured at the screen's right end (fovH/2, dist). With
                    // fovH=100, dist=60 and the mouse at (80, 30), Atan2(30, 30) gives 45°. The
                    // value is then clamped to 0–89°.
                    double triFromVertex = Math.Atan2(dist - wmy, wmx - fovH / 2.0) * 180.0 / 3.141592653589793;
                    triFromVertex = Math.Max(0.0, Math.Min(89.0, triFromVertex));
                    bool included = this.FovAngleIncluded.IsChecked ?? false;
                    // When "included" is checked the supplementary angle is reported, so 45°
                    // becomes 135°.
                    double angle = included ? 180.0 - triFromVertex : triFromVertex;
                    this.SetFovBox(this.FovAngleBox, angle);
                    break;
                }
                case "curveD":
                {
                    this.SetFovBox(this.FovDistanceBox, Math.Max(1.0, wmy));
                    break;
                }
                case "curveW":
                {
                    double r;
                    if (this.TryPositive(this.FovRadiusBox, out r))
                    {
                        // The curved screen is treated as an arc whose centre sits at (0, dist −
                        // r). With r=100, dist=60 and the mouse at (50, 10), the half angle is
                        // Atan2(50, 50) = π/4. The width is the arc length 2·r·halfAngle ≈ 157.1.
                        double halfAngle = Math.Atan2(Math.Abs(wmx), wmy - (dist - r));
                        // Degenerate or reversed angles are ignored, so the width box keeps its
                        // last value.
                        if (halfAngle > 0.0 && halfAngle < 3.141592653589793)
                        {
                            this.SetFovBox(this.FovWidthBox, Math.Max(1.0, 2.0 * r * halfAngle));
                        }
                    }
                    break;
                }
            }
            List<MediaPoint[]> polys;
            double computed;
            MediaPoint sc;
            MediaPoint hv;
            // This only shows a preview. The slider is set on mouse up.
            if (this.TryBuildScreenGeometry(out polys, out computed, out sc, out hv))
            {
                this.FovCalcResult.Text = string.Format("Computed FOV = {0:F1}° (release to apply to the slider).", computed);
            }
        }
        private void SetFovBox(TextBox box, double value)
        {
            if (box == null)
            {
                return;
            }
            // The value is written with at most one decimal in invariant culture, so 157.08
            // becomes "157.1" and 80.0 becomes "80".
            box.Text = value.ToString("0.#", CultureInfo.InvariantCulture);
        }
        private void Puck_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            System.Windows.FrameworkElement fe = sender as System.Windows.FrameworkElement;
            if (fe == null)
            {
                return;
            }
            // The puck's key comes from the element's Tag. Any element without a known key is
            // ignored.
            string key = fe.Tag as string;
            SettingsControl.PuckVisual pv;
            if (key == null || !this._pucks.TryGetValue(key, out pv))
            {
                return;
            }
            // Shift turns the press into a bar rotation, but only once the canvas has a positive
            // physical size.
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift && this._physW > 0.0 && this._physH > 0.0)
            {
                this.BeginBarRotate(key, e.GetPosition(this.PhysicalCanvas));
                e.Handled = true;
                return;
            }
            this._puckDragging = true;
            this._puckMoved = false;
            this._puckKey = key;
            // The puck's segments are lit on the rig so the user can tell which light they
            // grabbed.
            this._plugin.SimuLight.IdentifySegments(pv.Members);
            this.PhysicalHint.Text = key + " is lit on your rig — drag it to where that light sits.";
            System.Windows.Point mouse = e.GetPosition(this.PhysicalCanvas);
            double cl = System.Windows.Controls.Canvas.GetLeft(pv.Body);
            double ct = System.Windows.Controls.Canvas.GetTop(pv.Body);
            double bodyCx = cl + pv.Body.ActualWidth / 2.0;
            double bodyCy = ct + pv.Body.ActualHeight / 2.0;
            // The offset from the body centre is kept so the puck does not jump to the cursor.
            // MouseMove subtracts it to recover the centre position.
            this._puckGrab = new System.Windows.Point(mouse.X - bodyCx, mouse.Y - bodyCy);
            // Capturing the mouse keeps move and up events arriving even when the cursor leaves
            // the canvas.
            this.PhysicalCanvas.CaptureMouse();
            e.Handled = true;
        }
        private void PhysicalCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (this._handleDragging)
            {
                this.DragScreenHandle(e.GetPosition(this.PhysicalCanvas));
                return;
            }
            SettingsControl.PuckVisual pv;
            if (this._barRotating && this._barRotateKeys != null)
            {
                System.Windows.Point mB = e.GetPosition(this.PhysicalCanvas);
                // The angle is measured clockwise from straight up, since screen y points down.
                // Subtracting the start angle makes tB the rotation since the gesture began.
                double tB = Math.Atan2(mB.X - this._barRotatePivotPx.X, this._barRotatePivotPx.Y - mB.Y) - this._barRotateStartAngle;
                if (!this._gestureUndoPushed)
                {
                    this.PushUndo();
                    this._gestureUndoPushed = true;
                }
                double cB = Math.Cos(tB);
                double sB = Math.Sin(tB);
                // Each puck is rotated from its recorded start centre (Item1, Item2) and start
                // rotation (Item3), not from its current position. This stops error from building
                // up over many move events.
                foreach (KeyValuePair<string, ValueTuple<double, double, double>> kvB in this._barRotateStart)
                {
                    SettingsControl.PuckVisual pB;
                    if (!this._pucks.TryGetValue(kvB.Key, out pB))
                    {
                        continue;
                    }
                    double dxB = kvB.Value.Item1 - this._barRotatePivotPx.X;
                    double dyB = this._barRotatePivotPx.Y - kvB.Value.Item2;
                    // This rotates clockwise on screen about the pivot. With the pivot at
                    // (100,100), a start point of (100,50) and tB = 90°, dx=0 and dy=50, so the
                    // new point is (150,100), directly right of the pivot.
                    MediaPoint newPxB = new MediaPoint(this._barRotatePivotPx.X + dxB * cB + dyB * sB, this._barRotatePivotPx.Y - (dyB * cB - dxB * sB));
                    double nxB;
                    double nyB;
                    this.PuckPxToNorm(newPxB.X, newPxB.Y, out nxB, out nyB);
                    PhysicalPlacement plB = this.EnsurePlacement(kvB.Key);
                    plB.X = nxB;
                    plB.Y = nyB;
                    // Each light's own rotation advances by the same angle, converted to degrees.
                    plB.Rotation = kvB.Value.Item3 + tB * 180.0 / 3.141592653589793;
                    this.PlacePuckAt(pB, nxB, nyB);
                }
                this.RedrawPuckAims();
                this.PhysicalHint.Text = this._barRotateKeys.Count > 1
                    ? string.Format("Rotating bar ({0} lights): {1:F0}°", this._barRotateKeys.Count, tB * 180.0 / 3.141592653589793)
                    : string.Format("Rotating bar: {0:F0}°", tB * 180.0 / 3.141592653589793);
                return;
            }
            if (this._rotDragging && this._rotKey != null && this._pucks.TryGetValue(this._rotKey, out pv))
            {
                System.Windows.Point m = e.GetPosition(this.PhysicalCanvas);
                MediaPoint c = this.PuckCentre(pv);
                // This angle is absolute, not relative to where the drag started. A mouse directly
                // right of the puck centre gives 90 and one directly above gives 0.
                double t = Math.Atan2(m.X - c.X, c.Y - m.Y) * 180.0 / 3.141592653589793;
                if (!this._gestureUndoPushed)
                {
                    this.PushUndo();
                    this._gestureUndoPushed = true;
                }
                // EnsurePlacement creates the entry if needed, so rotating an unplaced puck still
                // records it.
                this.EnsurePlacement(this._rotKey).Rotation = t;
                this.PositionPuckPointer(pv, c.X, c.Y);
                this.RedrawPuckAims();
                string aim = this.ShowAimAid(this._rotKey);
                this.PhysicalHint.Text = string.Format("Rotation: {0:F0}°  (0 = flush with where it sits, +90 = twisted right, −90 = left)", t) + (string.IsNullOrEmpty(aim) ? "" : "  ·  " + aim);
                return;
            }
            if (!this._puckDragging || this._puckKey == null || this._physW <= 0.0 || this._physH <= 0.0)
            {
                return;
            }
            if (!this._pucks.TryGetValue(this._puckKey, out pv))
            {
                return;
            }
            System.Windows.Point mouse = e.GetPosition(this.PhysicalCanvas);
            // Despite the names, left/top are the puck's centre, because the grab offset was
            // measured from the centre.
            double left = mouse.X - this._puckGrab.X;
            double top = mouse.Y - this._puckGrab.Y;
            double nx;
            double ny;
            this.PuckPxToNorm(left, top, out nx, out ny);
            // Undo is pushed only on the first real movement. _puckMoved also tells MouseUp
            // whether this was a click or a drag.
            if (!this._puckMoved)
            {
                this.PushUndo();
            }
            this._puckMoved = true;
            this.PlacePuckAt(pv, nx, ny);
            this.RedrawPuckAims();
            this.ShowAimAid(this._puckKey);
        }
        private void PhysicalCanvas_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this._handleDragging)
            {
                this._handleDragging = false;
                this._handleKind = null;
                this.PhysicalCanvas.ReleaseMouseCapture();
                // The FOV inputs are saved before the computed value is applied to the slider.
                this.SaveFovCalc();
                List<MediaPoint[]> polys;
                double computed;
                MediaPoint sc;
                MediaPoint hv;
                if (this.TryBuildScreenGeometry(out polys, out computed, out sc, out hv) && computed > 0.0)
                {
                    // The result is clamped to the slider range. With a computed value of 130 and
                    // a maximum of 120, the slider gets 120 and the clamp note is shown, because
                    // the gap exceeds 0.5.
                    double applied = Math.Max(this.FovSlider.Minimum, Math.Min(this.FovSlider.Maximum, computed));
                    this.FovSlider.Value = applied;
                    string note = Math.Abs(applied - computed) > 0.5 ? string.Format(" (clamped to the {0:F0}-{1:F0}° slider range)", this.FovSlider.Minimum, this.FovSlider.Maximum) : string.Empty;
                    this.FovCalcResult.Text = string.Format("Computed FOV = {0:F1}° — applied {1:F1}°{2}.", computed, applied, note);
                }
                return;
            }
            if (this._barRotating)
            {
                this._barRotating = false;
                this._barRotateKeys = null;
                this._barRotateStart = null;
                this.PhysicalCanvas.ReleaseMouseCapture();
                // The placements were already updated in memory during the moves, so only
                // persistence remains.
                this._plugin.PersistPlacements();
                return;
            }
            if (this._rotDragging)
            {
                this._rotDragging = false;
                this._rotKey = null;
                this.PhysicalCanvas.ReleaseMouseCapture();
                this._plugin.PersistPlacements();
                this.AimAidLinger();
                return;
            }
            if (!this._puckDragging)
            {
                return;
            }
            this.PhysicalCanvas.ReleaseMouseCapture();
            // Key and moved flag are copied before the drag state is cleared.
            string key = this._puckKey;
            bool moved = this._puckMoved;
            this._puckDragging = false;
            this._puckKey = null;
            SettingsControl.PuckVisual pv;
            if (key == null || !this._pucks.TryGetValue(key, out pv))
            {
                return;
            }
            // A press without movement counts as a click. It re-identifies the light and shows the
            // aim hint without saving a position.
            if (!moved)
            {
                this._plugin.SimuLight.IdentifySegments(pv.Members);
                string aim = this.ShowAimAid(key);
                if (!string.IsNullOrEmpty(aim))
                {
                    this.PhysicalHint.Text = key + ": " + aim;
                }
                this.AimAidLinger();
                return;
            }
            double left = System.Windows.Controls.Canvas.GetLeft(pv.Body);
            double top = System.Windows.Controls.Canvas.GetTop(pv.Body);
            double nx;
            double ny;
            // The body centre is stored in normalized coordinates, matching the centre used during
            // the drag.
            this.PuckPxToNorm(left + pv.Body.ActualWidth / 2.0, top + pv.Body.ActualHeight / 2.0, out nx, out ny);
            this.SavePlacement(key, nx, ny, true);
            this.AimAidLinger();
        }
        private void SavePlacement(string key, double nx, double ny, bool persist = true)
        {
            // Keys are matched case-insensitively, and a missing entry is created and added.
            PhysicalPlacement existing = this._plugin.Settings.Placements.FirstOrDefault((PhysicalPlacement pl) => string.Equals(pl.Key, key, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                existing = new PhysicalPlacement
                {
                    Key = key
                };
                this._plugin.Settings.Placements.Add(existing);
            }
            existing.X = nx;
            existing.Y = ny;
            // With persist false, only the in-memory placement changes and no pruning happens.
            if (!persist)
            {
                return;
            }
            // Item1 of each placeable tuple is its key. Placements for keys that are no longer
            // placeable are removed before saving.
            HashSet<string> liveKeys = new HashSet<string>(this.BuildPlaceables().Select((ValueTuple<string, string, System.Windows.Media.Color, List<string>> pl) => pl.Item1), StringComparer.OrdinalIgnoreCase);
            this._plugin.Settings.Placements.RemoveAll((PhysicalPlacement pl) => !liveKeys.Contains(pl.Key));
            this._plugin.PersistPlacements();
        }
        private void ResetPlacements_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.PushUndo();
            HashSet<string> liveKeys = new HashSet<string>(this._pucks.Keys, StringComparer.OrdinalIgnoreCase);
            // Only placements for pucks currently on the canvas are removed. Entries for other
            // keys stay in the settings.
            this._plugin.Settings.Placements.RemoveAll((PhysicalPlacement pl) => liveKeys.Contains(pl.Key));
            this._plugin.PersistPlacements();
            this.PositionPucks();
        }
        private void AutoAlign_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.PushUndo();
            this.EnsureRoomGeometry();
            // This is read after EnsureRoomGeometry so the message reflects whether screen
            // geometry is now available.
            bool hadGeometry = this._screenPolyNorm != null;
            // The callback maps an azimuth to the normalized point where it hits a screen, or null
            // when there is no hit. A false return shows the enable hint, and the pucks are not
            // repositioned.
            if (!this._plugin.AutoAlignPlacementsToScreens((double az) =>
            {
                double cx;
                double cy;
                double halfPerp;
                return this.ScreenHitNormalized(az, out cx, out cy, out halfPerp) ? new double[]
                {
                    cx,
                    cy
                } : null;
            }))
            {
                this.PhysicalHint.Text = "Enable the plugin first (SETUP step 1) so your lights are mapped, then align.";
                return;
            }
            this.PositionPucks();
            this.RedrawAfxOverlays();
            this.PhysicalHint.Text = hadGeometry
                ? "Aligned: each bar sits flush on its monitor, covering its own equal slice of the view."
                : "Aligned: each bar covers its own equal slice of the view. Enter your screen measurements above to snap bars onto the monitors too.";
        }
    }
}
