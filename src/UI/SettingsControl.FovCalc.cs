/*
 * Turns measured screen dimensions into a horizontal field of view, writes it into the FOV slider
 * and saves the raw inputs. It also pushes the immersion dial values to the light adapter and runs
 * the room canvas where light pucks are placed. All FOV geometry puts the viewer at the origin,
 * looking along +Y, with the screen centre at (0, distance). The _syncingFov flag stops saving and
 * auto-apply while controls are loaded from settings. All canvas placement relies on the size
 * cached in _physW/_physH, which stays zero until the canvas has been laid out. _pucks maps each
 * placeable key to its visuals and is rebuilt from scratch every time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using GameReaderCommon;
using RendaTro.Interop;
using SimHub.Plugins;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Color = System.Windows.Media.Color;

namespace RendaTro.UI
{
    public partial class SettingsControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Copies the stored FOV inputs into the radios and boxes; with no stored inputs, a fresh
        /// FovCalcInputs supplies the values.
        /// </summary>
        private void SyncFovCalc()
        {
            FovCalcInputs m = _plugin.Settings.FovCalc ?? new FovCalcInputs();
            // Setting IsChecked and Text raises change events; this flag makes SaveFovCalc and
            // AutoApplyComputedFov return early so a half-loaded form is neither saved nor
            // applied.
            _syncingFov = true;
            FovTripleRadio.IsChecked = string.Equals(m.Layout, "Triple", StringComparison.OrdinalIgnoreCase);
            FovCurvedRadio.IsChecked = string.Equals(m.Layout, "Curved", StringComparison.OrdinalIgnoreCase);
            // Any layout string other than Triple or Curved, including null, falls back to Single,
            // so exactly one layout radio ends up checked.
            FovSingleRadio.IsChecked = !FovTripleRadio.IsChecked.GetValueOrDefault() && !FovCurvedRadio.IsChecked.GetValueOrDefault();
            FovUnitMm.IsChecked = string.Equals(m.Unit, "mm", StringComparison.OrdinalIgnoreCase);
            FovUnitIn.IsChecked = string.Equals(m.Unit, "in", StringComparison.OrdinalIgnoreCase);
            // Unit falls back to cm in the same way, and the angle mode below falls back to "from
            // flat".
            FovUnitCm.IsChecked = !FovUnitMm.IsChecked.GetValueOrDefault() && !FovUnitIn.IsChecked.GetValueOrDefault();
            FovAngleIncluded.IsChecked = string.Equals(m.AngleMode, "included", StringComparison.OrdinalIgnoreCase);
            FovAngleFromFlat.IsChecked = !FovAngleIncluded.IsChecked.GetValueOrDefault();
            FovWidthBox.Text = m.Width ?? string.Empty;
            FovDistanceBox.Text = m.Distance ?? string.Empty;
            FovAngleBox.Text = m.Angle ?? string.Empty;
            FovRadiusBox.Text = m.Radius ?? string.Empty;
            _syncingFov = false;
            // Runs after the flag is cleared, so the label refresh can also redraw the decor and
            // auto-apply the FOV for the loaded values.
            UpdateFovLabels();
        }

        /// <summary>
        /// Writes the form back into settings, then persists it and applies the layout FOV through
        /// the plugin. Called from change handlers and after a manual compute.
        /// </summary>
        private void SaveFovCalc()
        {
            // FovWidthBox is null until the XAML controls are connected, and change events can
            // fire before that.
            if (_syncingFov || FovWidthBox == null)
            {
                return;
            }
            // The inputs object is created and attached to settings on first save, so later saves
            // reuse it.
            FovCalcInputs fovCalcInputs = _plugin.Settings.FovCalc ?? (_plugin.Settings.FovCalc = new FovCalcInputs());
            bool? isChecked = FovTripleRadio.IsChecked;
            FovCalcInputs layoutInputs = fovCalcInputs;
            string layout;
            // Uses the same precedence as SyncFovCalc (Triple, then Curved, else Single), so a
            // save followed by a reload restores the same radio.
            if (!isChecked.GetValueOrDefault())
            {
                isChecked = FovCurvedRadio.IsChecked;
                layout = (isChecked.GetValueOrDefault() ? "Curved" : "Single");
            }
            else
            {
                layout = "Triple";
            }
            layoutInputs.Layout = layout;
            isChecked = FovUnitIn.IsChecked;
            FovCalcInputs unitInputs = fovCalcInputs;
            string unit;
            if (!isChecked.GetValueOrDefault())
            {
                isChecked = FovUnitMm.IsChecked;
                unit = (isChecked.GetValueOrDefault() ? "mm" : "cm");
            }
            else
            {
                unit = "in";
            }
            unitInputs.Unit = unit;
            isChecked = FovAngleIncluded.IsChecked;
            fovCalcInputs.AngleMode = ((!isChecked.GetValueOrDefault()) ? "flat" : "included");
            // The raw box text is stored unparsed, so invalid or empty entries survive a reload
            // exactly as typed.
            fovCalcInputs.Width = FovWidthBox.Text;
            fovCalcInputs.Distance = FovDistanceBox.Text;
            fovCalcInputs.Angle = FovAngleBox.Text;
            fovCalcInputs.Radius = FovRadiusBox.Text;
            _plugin.PersistFovCalc();
            _plugin.ApplyLayoutFov();
        }

        /// <summary>
        /// Changes labels and row visibility to match the chosen layout and unit, then redraws and
        /// re-applies. Returns quietly if any of the controls it touches is not yet created.
        /// </summary>
        private void UpdateFovLabels()
        {
            if (FovAngleRow == null || FovAngleModeRow == null || FovRadiusRow == null || FovWidthLabel == null || FovDistanceLabel == null || FovRadiusLabel == null)
            {
                return;
            }
            bool isTriple = FovTripleRadio.IsChecked.GetValueOrDefault();
            bool isCurved = FovCurvedRadio.IsChecked.GetValueOrDefault();
            string unit = FovUnitIn.IsChecked.GetValueOrDefault() ? "in" : (FovUnitMm.IsChecked.GetValueOrDefault() ? "mm" : "cm");
            // The side-panel angle and its mode only apply to Triple, and the radius only to
            // Curved; collapsed rows take no space.
            FovAngleRow.Visibility = (isTriple ? Visibility.Visible : Visibility.Collapsed);
            FovAngleModeRow.Visibility = (isTriple ? Visibility.Visible : Visibility.Collapsed);
            FovRadiusRow.Visibility = (isCurved ? Visibility.Visible : Visibility.Collapsed);
            string widthCaption = (isTriple ? "Screen width per panel" : (isCurved ? "Screen width across curve" : "Screen width"));
            FovWidthLabel.Text = widthCaption + " (" + unit + ")";
            FovDistanceLabel.Text = "Viewing distance to centre (" + unit + ")";
            // A 1000R monitor has a 1000 mm radius, which is 100 cm or about 39.4 in, so the hint
            // shows the number to type in the current unit.
            string radiusHint = (unit == "mm" ? "1000R = 1000" : (unit == "cm" ? "1000R = 100" : "1000R ≈ 39"));
            FovRadiusLabel.Text = "Curve radius (" + unit + "; " + radiusHint + ")";
            // A layout or unit change alters the geometry just as a text edit does, so it goes
            // through the same redraw-and-apply path.
            OnFovInputsChanged();
        }

        private void FovInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            OnFovInputsChanged();
        }

        /// <summary>
        /// Shared path for every FOV input change. The screen outline is redrawn only when the
        /// canvas has a measured size.
        /// </summary>
        private void OnFovInputsChanged()
        {
            if (_physW > 0.0 && _physH > 0.0)
            {
                RebuildPhysicalDecor();
            }
            AutoApplyComputedFov();
        }

        /// <summary>
        /// Applies the computed FOV to the slider without a button press, once _fovCarryReady
        /// allows it and no sync is in progress. Invalid inputs leave the slider untouched.
        /// </summary>
        private void AutoApplyComputedFov()
        {
            if (!_fovCarryReady || _syncingFov)
            {
                return;
            }
            double computedFov;
            List<Point[]> panels;
            Point leftEdge;
            Point rightEdge;
            if (!TryBuildScreenGeometry(out panels, out computedFov, out leftEdge, out rightEdge))
            {
                return;
            }
            // Clamps to the slider's range. A computed 200° on a slider that stops lower is
            // applied at its maximum, while the message still shows the unclamped value.
            double appliedFov = Math.Max(FovSlider.Minimum, Math.Min(FovSlider.Maximum, computedFov));
            // Changes under 0.05° are ignored, so repeated events for the same inputs do not keep
            // rewriting the slider value and the result text.
            if (Math.Abs(FovSlider.Value - appliedFov) < 0.05)
            {
                return;
            }
            FovSlider.Value = appliedFov;
            if (FovCalcResult != null)
            {
                FovCalcResult.Text = string.Format("Computed FOV = {0:F1}° — applied {1:F1}° automatically.", computedFov, appliedFov);
            }
        }

        /// <summary>
        /// Builds the screen outline as polylines in input units and returns the FOV in degrees,
        /// taken from the right edge point. Returns false on any missing or out-of-range input, or
        /// if the FOV is not positive.
        /// </summary>
        private bool TryBuildScreenGeometry(out List<Point[]> panels, out double fovDeg, out Point edgeL, out Point edgeR)
        {
            panels = new List<Point[]>();
            fovDeg = 0.0;
            edgeL = default(Point);
            edgeR = default(Point);
            double width;
            double distance;
            // Width and distance must both parse as numbers greater than zero; the unit does not
            // matter as long as all boxes use the same one.
            if (FovWidthBox == null || !TryPositive(FovWidthBox, out width) || !TryPositive(FovDistanceBox, out distance))
            {
                return false;
            }
            if (FovTripleRadio.IsChecked.GetValueOrDefault())
            {
                double enteredAngle;
                if (!TryParseAngleRaw(FovAngleBox, out enteredAngle))
                {
                    return false;
                }
                // An included angle is the V between the centre and side panels, so its rotation
                // from flat is 180 minus it. For example, 135° included becomes 45° from flat.
                double angleFromFlat = (FovAngleIncluded.IsChecked.GetValueOrDefault() ? (180.0 - enteredAngle) : enteredAngle);
                // At 90° or more the side panels would face each other or fold back, so those
                // angles are rejected; 0 gives one flat, three-panel-wide screen.
                if (angleFromFlat < 0.0 || angleFromFlat >= 90.0)
                {
                    return false;
                }
                double angleRad = angleFromFlat * Math.PI / 180.0;
                // The right panel starts at the centre panel's right edge and runs one width
                // toward the viewer. With W=60, D=80 and 45°, its far end is (30+42.43, 80−42.43)
                // = (72.43, 37.57).
                Point rightFarEnd = new Point(width / 2.0 + width * Math.Cos(angleRad), distance - width * Math.Sin(angleRad));
                // The left side panel is the mirror image across the viewer's axis.
                Point leftFarEnd = new Point(0.0 - rightFarEnd.X, rightFarEnd.Y);
                panels.Add(new Point[2]
                {
                    new Point(-width / 2.0, distance),
                    new Point(width / 2.0, distance)
                });
                panels.Add(new Point[2]
                {
                    new Point(width / 2.0, distance),
                    rightFarEnd
                });
                panels.Add(new Point[2]
                {
                    new Point(-width / 2.0, distance),
                    leftFarEnd
                });
                edgeL = leftFarEnd;
                edgeR = rightFarEnd;
            }
            else if (FovCurvedRadio.IsChecked.GetValueOrDefault())
            {
                double radius;
                if (!TryPositive(FovRadiusBox, out radius))
                {
                    return false;
                }
                // Width is the arc length, so the half angle in radians is (W/2)/R. For example,
                // W=120 and R=100 gives 0.6 rad.
                double halfAngle = width / 2.0 / radius;
                // A half angle of π or more would wrap the arc past a full circle, so it is
                // rejected.
                if (halfAngle <= 0.0 || halfAngle >= Math.PI)
                {
                    return false;
                }
                // The arc is sampled as 17 points at even angles from −half to +half, and the two
                // end points become the screen edges.
                Point[] arcPoints = new Point[17];
                for (int i = 0; i <= 16; i++)
                {
                    double sampleAngle = 0.0 - halfAngle + 2.0 * halfAngle * (double)i / 16.0;
                    // The circle's centre sits R behind the screen centre, at (0, D−R), so angle 0
                    // lands on (0, D). With R=100, D=80 and 0.6 rad, the edge is (56.46, 62.53).
                    arcPoints[i] = new Point(radius * Math.Sin(sampleAngle), radius * Math.Cos(sampleAngle) - (radius - distance));
                }
                panels.Add(arcPoints);
                edgeL = arcPoints[0];
                edgeR = arcPoints[16];
            }
            else
            {
                // A flat single screen is one segment at the viewing distance.
                Point leftEnd = new Point(-width / 2.0, distance);
                Point rightEnd = new Point(width / 2.0, distance);
                panels.Add(new Point[2] { leftEnd, rightEnd });
                edgeL = leftEnd;
                edgeR = rightEnd;
            }
            // Twice the angle from the view axis to the right edge. Examples: triple 72.43/37.57
            // gives about 125.2°, curved 56.46/62.53 about 84.2°, single W=60, D=60 gives 53.1°.
            fovDeg = 2.0 * Math.Atan2(edgeR.X, edgeR.Y) * 180.0 / Math.PI;
            if (!double.IsNaN(fovDeg))
            {
                return fovDeg > 0.0;
            }
            return false;
        }

        /// <summary>
        /// Runs the same FOV formulas as TryBuildScreenGeometry on a button press, but tells the
        /// user which input is wrong. On success it applies the clamped value and saves the inputs.
        /// </summary>
        private void FovCompute_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            double width;
            double distance;
            if (!TryPositive(FovWidthBox, out width) || !TryPositive(FovDistanceBox, out distance))
            {
                FovCalcResult.Text = "Enter a positive screen width and viewing distance (same units).";
                return;
            }
            double computedFov;
            if (FovTripleRadio.IsChecked.GetValueOrDefault())
            {
                double enteredAngle;
                if (!TryParseAngleRaw(FovAngleBox, out enteredAngle))
                {
                    FovCalcResult.Text = "Enter the side panel angle in degrees.";
                    return;
                }
                // Same from-flat conversion and 0–90° range as in the geometry builder; the
                // message depends on which angle mode failed.
                double angleFromFlat = (FovAngleIncluded.IsChecked.GetValueOrDefault() ? (180.0 - enteredAngle) : enteredAngle);
                if (angleFromFlat < 0.0 || angleFromFlat >= 90.0)
                {
                    FovCalcResult.Text = (FovAngleIncluded.IsChecked.GetValueOrDefault() ? "That included angle gives an out-of-range rotation. Typical 'V' angles are ~90–180° (e.g. 135°)." : "Enter a from-flat angle of 0 to under 90° (0 = all coplanar; ~45–60 is typical).");
                    return;
                }
                double angleRad = angleFromFlat * Math.PI / 180.0;
                // x and y of the right panel's far end; if the side panel reaches past the viewer,
                // y goes negative and the FOV exceeds 180°.
                double farEndX = width / 2.0 + width * Math.Cos(angleRad);
                double farEndY = distance - width * Math.Sin(angleRad);
                computedFov = 2.0 * Math.Atan2(farEndX, farEndY) * 180.0 / Math.PI;
            }
            else if (FovCurvedRadio.IsChecked.GetValueOrDefault())
            {
                double radius;
                if (!TryPositive(FovRadiusBox, out radius))
                {
                    FovCalcResult.Text = "Enter the curve radius (e.g. 1000 for 1000R), same units as width/distance.";
                    return;
                }
                // Same arc construction as the geometry builder, taken only at the right end
                // point.
                double halfAngle = width / 2.0 / radius;
                double edgeX = radius * Math.Sin(halfAngle);
                double edgeY = radius * Math.Cos(halfAngle) - (radius - distance);
                computedFov = 2.0 * Math.Atan2(edgeX, edgeY) * 180.0 / Math.PI;
            }
            else
            {
                // A single screen gives 2·atan((W/2)/D); for W=60 and D=80 that is about 73.7°.
                computedFov = 2.0 * Math.Atan2(width / 2.0, distance) * 180.0 / Math.PI;
            }
            if (double.IsNaN(computedFov) || computedFov <= 0.0)
            {
                FovCalcResult.Text = "Could not compute a valid FOV from those values - check the measurements.";
                return;
            }
            double minimum = FovSlider.Minimum;
            double maximum = FovSlider.Maximum;
            double appliedFov = Math.Max(minimum, Math.Min(maximum, computedFov));
            FovSlider.Value = appliedFov;
            // The clamp note appears only when the applied value is more than half a degree from
            // the computed one.
            string clampNote = ((Math.Abs(appliedFov - computedFov) > 0.5) ? string.Format(" (clamped to the {0:F0}-{1:F0}° slider range)", minimum, maximum) : string.Empty);
            FovCalcResult.Text = string.Format("Computed FOV = {0:F1}° — applied {1:F1}°{2}.", computedFov, appliedFov, clampNote);
            // Saving here also persists the inputs and applies the layout FOV through the plugin.
            SaveFovCalc();
        }

        /// <summary>
        /// Parses a box as a number greater than zero; zero, negative, empty or unparsable text all
        /// return false.
        /// </summary>
        private static bool TryPositive(System.Windows.Controls.TextBox box, out double value)
        {
            value = 0.0;
            if (box == null)
            {
                return false;
            }
            // A comma becomes a decimal point and invariant culture is used, so "60,5" reads as
            // 60.5 in any locale; "1,000" reads as 1.
            string normalizedText = (box.Text ?? string.Empty).Trim().Replace(',', '.');
            if (double.TryParse(normalizedText, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return value > 0.0;
            }
            return false;
        }

        /// <summary>
        /// Accepts any parsable number, including zero and negatives; callers check the range after
        /// applying the angle mode.
        /// </summary>
        private static bool TryParseAngleRaw(System.Windows.Controls.TextBox box, out double value)
        {
            value = 0.0;
            if (box == null)
            {
                return false;
            }
            string normalizedText = (box.Text ?? string.Empty).Trim().Replace(',', '.');
            return double.TryParse(normalizedText, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Copies every immersion slider into the settings object, pushes it live to the light
        /// adapter and schedules a save.
        /// </summary>
        private void ImmersionSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // _syncingMode is set while sliders are loaded from settings, so loading does not
            // write back or re-push the values.
            if (_syncingMode)
            {
                return;
            }
            // Immersion settings are created from defaults the first time a slider moves.
            ImmersionParams immersionParams = _plugin.Settings.Immersion ?? (_plugin.Settings.Immersion = ImmersionParams.CreateDefault());
            immersionParams.Fov = FovSlider.Value;
            immersionParams.Spread = Dial.Raw(SpreadSlider);
            immersionParams.Gain = Dial.Raw(ImmersionGainSlider);
            immersionParams.Surround = Dial.Raw(SurroundSlider);
            immersionParams.PassBy = Dial.Raw(PassBySlider);
            immersionParams.Bounce = Dial.Raw(BounceSlider);
            immersionParams.BarFan = Dial.Raw(BarFanSlider);
            immersionParams.NightBoost = Dial.Raw(NightBoostSlider);
            immersionParams.Dynamics = Dial.Raw(DynamicsSlider);
            immersionParams.SoloFalloff = Dial.Raw(SoloFalloffSlider);
            UpdateImmersionValueLabels();
            _plugin.SimuLight.SetImmersionParams(immersionParams);
            // Only a BarFan change over 0.01 triggers the layout update; the other dials take
            // effect through SetImmersionParams alone.
            if (Math.Abs(immersionParams.BarFan - _lastBarFan) > 0.01)
            {
                _lastBarFan = immersionParams.BarFan;
                _plugin.UpdateImmersionLayout(true);
            }
            // Restarting the timer on every change postpones its tick, so a drag leads to one
            // delayed save instead of one per step.
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
        }

        private void UpdateImmersionValueLabels()
        {
            // FOV is shown as a rounded whole number, so 84.2 displays as 84.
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

        /// <summary>
        /// Caches the canvas size for all placement code, then redraws the screen decor, the pucks
        /// and the empty-state message in that order.
        /// </summary>
        private void PhysicalCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double actualWidth = PhysicalCanvas.ActualWidth;
            double actualHeight = PhysicalCanvas.ActualHeight;
            // A collapsed or not yet measured canvas reports zero, and placement maths needs a
            // real size, so such events are ignored.
            if (!(actualWidth <= 0.0) && !(actualHeight <= 0.0))
            {
                _physW = actualWidth;
                _physH = actualHeight;
                RebuildPhysicalDecor();
                PositionPucks();
                PositionCanvasEmptyState();
            }
        }

        /// <summary>
        /// Lets the room canvas get a real size while its panel is not shown, so pucks can be
        /// positioned before the panel first appears.
        /// </summary>
        private void EnsureRoomGeometry()
        {
            if (RoomViewPanel == null || PhysicalCanvas == null)
            {
                return;
            }
            // A visible panel already takes part in layout.
            if (RoomViewPanel.Visibility == Visibility.Visible)
            {
                return;
            }
            Visibility visibility = RoomViewPanel.Visibility;
            // Hidden elements are measured and arranged but not drawn, so a forced UpdateLayout
            // sizes the canvas without showing it. The previous visibility is then restored.
            RoomViewPanel.Visibility = Visibility.Hidden;
            RoomViewPanel.UpdateLayout();
            RoomViewPanel.Visibility = visibility;
        }

        /// <summary>
        /// Lists what can be placed: each group once, or each of its members when the group is
        /// expanded, then every zone in no group. The list is empty unless SimuLight has taken over
        /// the lights.
        /// </summary>
        private List<(string Key, string Label, Color Colour, List<string> HeadKeys)> BuildPlaceables()
        {
            List<(string, string, Color, List<string>)> placeables = new List<(string, string, Color, List<string>)>();
            if (!_plugin.SimuLight.IsTakenOver)
            {
                return placeables;
            }
            Dictionary<string, Color> colors = BuildColorMap();
            foreach (SegmentGroup segmentGroup in _plugin.Settings.Groups.OrderBy((SegmentGroup g) => g.Order))
            {
                // Members without a known zone are dropped, and a group left with none is skipped
                // entirely.
                List<string> members = (segmentGroup.Members ?? new List<string>()).Where((string m) => _zones.ContainsKey(m)).ToList();
                if (members.Count == 0)
                {
                    continue;
                }
                if (segmentGroup.Expanded)
                {
                    // Expanded members are numbered left to right by horizontal centre RX+RW/2.
                    // Each is keyed by its own zone id, for example "Front·1", "Front·2".
                    List<string> orderedMembers = members.OrderBy((string m) => _zones[m].Info.RX + _zones[m].Info.RW / 2.0).ToList();
                    for (int i = 0; i < orderedMembers.Count; i++)
                    {
                        string memberId = orderedMembers[i];
                        Color memberColour = (colors.TryGetValue(memberId, out var foundColour) ? foundColour : Colors.Gray);
                        placeables.Add((memberId, string.Format("{0}·{1}", segmentGroup.Name, i + 1), memberColour, new List<string> { memberId }));
                    }
                    continue;
                }
                Color groupColour = (colors.TryGetValue(members[0], out var firstColour) ? firstColour : Colors.Gray);
                // A collapsed group is keyed by its group Id and shows its first member's colour,
                // or gray if that member has no colour.
                placeables.Add((segmentGroup.Id, segmentGroup.Name, groupColour, members));
            }
            // Zones in no group follow in EffectIndex order, named by bar and segment index, such
            // as "B2·3".
            foreach (ZoneVisual zone in _zones.Values.OrderBy((ZoneVisual z) => z.Info.EffectIndex))
            {
                if (GroupOf(zone.Info.TargetId) == null)
                {
                    Color zoneColour = (colors.TryGetValue(zone.Info.TargetId, out var foundZoneColour) ? foundZoneColour : Colors.Gray);
                    placeables.Add((zone.Info.TargetId, string.Format("B{0}·{1}", zone.Info.BarIndex, zone.Info.SegIndex), zoneColour, new List<string> { zone.Info.TargetId }));
                }
            }
            return placeables;
        }

        /// <summary>
        /// Throws away all puck visuals and builds them again from BuildPlaceables. Each puck has a
        /// draggable label, an aim line and a rotation dot, all tagged with the place key that the
        /// mouse handlers read.
        /// </summary>
        private void RebuildPucks()
        {
            ClearPucks();
            foreach (var place in BuildPlaceables())
            {
                TextBlock child = new TextBlock
                {
                    Text = place.Label,
                    Foreground = new SolidColorBrush(Color.FromRgb(233, 235, 240)),
                    FontSize = 10.0,
                    FontWeight = FontWeights.Bold,
                    IsHitTestVisible = false,
                    Effect = MakeTextOutline()
                };
                Border border = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(220, place.Colour.R, place.Colour.G, place.Colour.B)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(233, 235, 240)),
                    BorderThickness = new Thickness(1.0),
                    CornerRadius = new System.Windows.CornerRadius(9.0),
                    Padding = new Thickness(7.0, 3.0, 7.0, 3.0),
                    Cursor = System.Windows.Input.Cursors.SizeAll,
                    Tag = place.Key,
                    ToolTip = "Drag to move  ·  Shift+drag to rotate the whole bar  ·  right-click a bar to expand into separate lights  ·  click to flash",
                    Child = child
                };
                border.MouseLeftButtonDown += Puck_MouseDown;
                border.MouseRightButtonUp += Puck_RightClick;
                // Z-indexes 10, 11 and 12 stack the aim line over the label and keep the rotation
                // dot on top, so the dot can still be grabbed where they overlap.
                System.Windows.Controls.Panel.SetZIndex(border, 10);
                Line line = new Line
                {
                    Stroke = new SolidColorBrush(Color.FromArgb(220, place.Colour.R, place.Colour.G, place.Colour.B)),
                    StrokeThickness = 2.0,
                    IsHitTestVisible = false
                };
                System.Windows.Controls.Panel.SetZIndex(line, 11);
                Ellipse ellipse = new Ellipse
                {
                    Width = 11.0,
                    Height = 11.0,
                    Fill = new SolidColorBrush(Color.FromRgb(233, 235, 240)),
                    Stroke = new SolidColorBrush(Color.FromArgb(byte.MaxValue, place.Colour.R, place.Colour.G, place.Colour.B)),
                    StrokeThickness = 2.0,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = place.Key,
                    ToolTip = "Drag to rotate this light (which way the bar faces)"
                };
                ellipse.MouseLeftButtonDown += RotHandle_MouseDown;
                System.Windows.Controls.Panel.SetZIndex(ellipse, 12);
                PhysicalCanvas.Children.Add(line);
                PhysicalCanvas.Children.Add(border);
                PhysicalCanvas.Children.Add(ellipse);
                // Entries are keyed by place key; this key also links the puck to its saved
                // placement.
                _pucks[place.Key] = new PuckVisual
                {
                    Key = place.Key,
                    Body = border,
                    Members = place.HeadKeys,
                    Pointer = line,
                    RotHandle = ellipse
                };
            }
            PositionPucks();
            ShowCanvasEmptyState();
            // An empty _pucks is reported here as a plugin that needs enabling, while the canvas
            // message gives the specific cause.
            PhysicalHint.Text = ((_pucks.Count == 0) ? "Enable the plugin to place lights." : string.Format("{0} lights/groups — drag to position, Shift+drag to rotate the whole bar, drag the white dot to aim, right-click a bar to expand into separate lights, click to flash.", _pucks.Count));
        }

        /// <summary>
        /// The room canvas is the most visible surface in the app and would otherwise sit
        /// BLANK whenever there are no pucks — leaving a new user staring at an empty box.
        /// Say WHY, with the specific blocker, since the causes are genuinely different and
        /// "nothing to place" alone doesn't tell anyone what to do about it.
        /// </summary>
        private void ShowCanvasEmptyState()
        {
            if (PhysicalCanvas == null)
            {
                return;
            }
            // Any earlier message is removed first, so at most one is ever on the canvas, and none
            // remains once pucks exist.
            if (_physEmptyMsg != null)
            {
                PhysicalCanvas.Children.Remove(_physEmptyMsg);
                _physEmptyMsg = null;
            }
            if (_pucks.Count > 0)
            {
                return;
            }
            ISimuLightAdapter simuLight = _plugin?.SimuLight;
            bool takenOver = simuLight != null && simuLight.IsTakenOver;
            string status = (simuLight == null ? null : simuLight.StatusMessage) ?? string.Empty;
            string heading;
            string body;
            // Checks run from the most basic cause down: adapter missing or unavailable, then
            // known status-text phrases, then lights not yet taken over. Whatever is left means
            // takeover with no areas.
            if (simuLight == null || !simuLight.IsAvailable)
            {
                heading = "SIMHUB'S AMBIENT LIGHTS ISN'T RUNNING";
                body = "BrilaZo drives SimHub's own Ambient Lights. Enable that plugin in SimHub first — then your bars show up here.";
            }
            else if (status.IndexOf("no configured light devices", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                heading = "NO LIGHT DEVICES IN SIMHUB";
                body = "SimHub's Ambient Lights page has no devices yet. Add your light bars there, and they appear here to place.";
            }
            else if (status.IndexOf("effects profile", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                heading = "NO AMBIENT LIGHTS PROFILE SELECTED";
                body = "We place the areas from SimHub's active Ambient Lights profile, and it has none selected. Pick or create one on SimHub's Ambient Lights page — the pucks appear the moment it exists.";
            }
            else if (!takenOver)
            {
                heading = "LIGHTS NOT HANDED OVER YET";
                body = "Your screens are drawn here already. The pucks appear the moment SimHub hands the bars over — switch BrilaZo on and give it a few seconds.";
            }
            else
            {
                heading = "NO BARS TO PLACE";
                body = "SimHub is handing the lights over but reports no areas on them. Check the areas on your devices in SimHub's Ambient Lights page.";
            }
            // Not hit-testable, so clicks pass through the message to the canvas below it.
            StackPanel stackPanel = new StackPanel
            {
                IsHitTestVisible = false,
                MaxWidth = ScreenFrameMaxHeight
            };
            stackPanel.Children.Add(new TextBlock
            {
                Text = heading,
                FontFamily = (System.Windows.Media.FontFamily)FindResource("RafStencil"),
                FontStretch = FontStretches.Condensed,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14.0,
                Foreground = (System.Windows.Media.Brush)FindResource("RafLabel"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            stackPanel.Children.Add(new TextBlock
            {
                Text = body,
                FontSize = 13.0,
                LineHeight = 19.0,
                Foreground = (System.Windows.Media.Brush)FindResource("RafTextDim"),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
            });
            _physEmptyMsg = stackPanel;
            // Z-index 60 keeps the message above the screen decor and any puck layers.
            System.Windows.Controls.Panel.SetZIndex(stackPanel, 60);
            PhysicalCanvas.Children.Add(stackPanel);
            PositionCanvasEmptyState();
        }

        /// <summary>
        /// Centres the empty-state message on the canvas, once a size is known.
        /// </summary>
        private void PositionCanvasEmptyState()
        {
            if (_physEmptyMsg != null && !(_physW <= 0.0) && !(_physH <= 0.0))
            {
                // Measuring with a 340 width limit gives the wrapped size before layout; Left and
                // Top are clamped at 0 so a tall message starts at the top edge rather than
                // off-canvas.
                _physEmptyMsg.Measure(new System.Windows.Size(340.0, _physH));
                System.Windows.Size desiredSize = _physEmptyMsg.DesiredSize;
                System.Windows.Controls.Canvas.SetLeft(_physEmptyMsg, Math.Max(0.0, (_physW - desiredSize.Width) / 2.0));
                System.Windows.Controls.Canvas.SetTop(_physEmptyMsg, Math.Max(0.0, _physH * 0.5 - desiredSize.Height / 2.0));
            }
        }

        /// <summary>
        /// Unhooks the mouse handlers and removes every puck visual from the canvas, then empties
        /// the map. Pointer and dot are null-checked, while Body is always expected.
        /// </summary>
        private void ClearPucks()
        {
            foreach (PuckVisual puck in _pucks.Values)
            {
                puck.Body.MouseLeftButtonDown -= Puck_MouseDown;
                puck.Body.MouseRightButtonUp -= Puck_RightClick;
                PhysicalCanvas.Children.Remove(puck.Body);
                if (puck.Pointer != null)
                {
                    PhysicalCanvas.Children.Remove(puck.Pointer);
                }
                if (puck.RotHandle != null)
                {
                    puck.RotHandle.MouseLeftButtonDown -= RotHandle_MouseDown;
                    PhysicalCanvas.Children.Remove(puck.RotHandle);
                }
            }
            _pucks.Clear();
        }

        /// <summary>
        /// Places every puck from its normalized placement, then redraws the aim lines once all
        /// bodies are in place. Places nothing until the canvas has a size or if there are no pucks;
        /// the aim lines are still redrawn, so those of removed pucks go.
        /// </summary>
        private void PositionPucksCore()
        {
            if (!(_physW <= 0.0) && !(_physH <= 0.0) && _pucks.Count != 0)
            {
                int count = _pucks.Count;
                int puckIndex = 0;
                foreach (PuckVisual puck in _pucks.Values)
                {
                    // puckIndex is the puck's position in _pucks enumeration order and count is the
                    // total; both are passed to GetPlacementOrDefault together with the key.
                    GetPlacementOrDefault(puck.Key, puckIndex, count, out var nx, out var ny);
                    PlacePuckAt(puck, nx, ny);
                    puckIndex++;
                }
            }
            RedrawPuckAims();
        }

        /// <summary>
        /// Centres the puck label on the pixel point for its normalized position, then sets its aim
        /// line from that centre.
        /// </summary>
        private void PlacePuckAt(PuckVisual p, double nx, double ny)
        {
            // Measuring with unlimited space gives the label's natural size even before the first
            // layout pass, so centring works right after creation.
            p.Body.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = p.Body.DesiredSize.Width;
            double h = p.Body.DesiredSize.Height;
            Point pointA = PuckNormToPx(nx, ny);
            double px = pointA.X;
            double py = pointA.Y;
            System.Windows.Controls.Canvas.SetLeft(p.Body, px - w / 2.0);
            System.Windows.Controls.Canvas.SetTop(p.Body, py - h / 2.0);
            PositionPuckPointer(p, px, py);
        }

        /// <summary>
        /// Where the puck's beam meets the actual screen polyline, so the arrow stops at
        /// the rendered screen instead of running through it.
        /// </summary>
        private bool ScreenHitNormalized(double azDeg, out double nx, out double ny, out double tiltDeg)
        {
            nx = ny = tiltDeg = 0;
            var poly = _screenPolyNorm;
            // Needs a screen outline with at least one segment and a measured canvas; otherwise
            // there is no hit.
            if (poly == null || poly.Count < 2 || _physW <= 0 || _physH <= 0) return false;
            double az = azDeg * Math.PI / 180.0;
            // Unit direction along the physical bearing (0 deg = straight ahead, along -Y).
            double s = Math.Sin(az), c = -Math.Cos(az);

            // Segments are tested in polyline order and the first valid crossing is returned, not
            // necessarily the nearest one.
            for (int i = 0; i + 1 < poly.Count; i++)
            {
                var a = poly[i]; var b = poly[i + 1];
                double ex = b.X - a.X, ey = b.Y - a.Y;
                // ray P = t*(s,c) meets edge a + u*(ex,ey), u in [0,1]
                double det = s * ey - c * ex;
                // A ray parallel to the segment has no single crossing.
                if (Math.Abs(det) < 1e-9) continue;
                // Cramer's rule on t·(s,c) − u·(ex,ey) = a gives the distance t along the ray and
                // the position u along the edge.
                double t = (a.X * ey - a.Y * ex) / det;
                double u = (a.X * c - a.Y * s) / det;
                // Hits behind the origin are rejected. The 2% slack past each end catches rays
                // that pass exactly through a joint between two segments.
                if (t <= 0 || u < -0.02 || u > 1.02) continue;
                nx = s * t; ny = c * t;
                // Tilt is the segment's direction. A segment drawn right to left gives about 180°,
                // which the fold below turns into about 0°; 170° becomes −10°.
                tiltDeg = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180.0 / Math.PI;
                // Fold into [-90, 90] so a near-horizontal light is a SMALL rotation, not ~180deg.
                while (tiltDeg > 90) tiltDeg -= 180;
                while (tiltDeg < -90) tiltDeg += 180;
                return true;
            }
            return false;
        }
    }
}
