/*
 * Runs the "Where it points" screen of the settings control, where lights are placed and sized
 * along an arc of the view. Mouse handlers on the zone canvas drag a light's band edge to set its
 * width, and handlers on the rail canvas drag a light's pill to set its position. Each drag keeps
 * its state in fields set on mouse down, changed on move and cleared on mouse up, with the canvas
 * capturing the mouse in between. The first real movement pushes one undo step, moves save with
 * save: false, and placements are persisted on release. Selection, combine, flash and the
 * per-segment group dropdowns all end by rebuilding the screen view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Shapes = System.Windows.Shapes;
using RendaTro.Interop;

namespace RendaTro.UI
{
    // ---------------------------------------------------------
    // Screen-zone placement mode — the "Where it points" screen
    // takes over the main area.
    //
    //   pill        → drag along the arc: that light now reads here.
    //   band edge   → drag to widen or narrow it.
    //
    // Each drag is a single undoable step. Right-clicking a band removes
    // that light's own width and lets it follow the shared spread again.
    // ---------------------------------------------------------
    public partial class SettingsControl
    {
        /// <summary>
        /// Reset one light to the spread shared with every other light.
        /// </summary>
        private void ClearUnitWidth(string key)
        {
            // Placements may be null, and keys match case-insensitively; a WidthDeg of 0 is what
            // the right-click handler treats as "no own width".
            var p = _plugin.Settings.Placements?.FirstOrDefault(q => string.Equals(q.Key, key, StringComparison.OrdinalIgnoreCase));
            if (p != null) p.WidthDeg = 0;
        }

        /// <summary>
        /// Right-click a light's band to give it the shared spread back. Only does
        /// anything where the light actually has its own width.
        /// </summary>
        private void ScreenZone_RightClick(object sender, MouseButtonEventArgs e)
        {
            if (ScreenZoneCanvas == null) return;
            // Math.Max(1, …) keeps the division safe when the canvas has not been laid out yet and
            // ActualWidth is 0.
            double trackW    = Math.Max(1, ScreenZoneCanvas.ActualWidth);
            double f         = ClampUnit(e.GetPosition(ScreenZoneCanvas).X / trackW);
            double fov       = CurrentFovDeg();

            string hit = null;
            double bestD = double.MaxValue;
            foreach (var u in BuildPlaceables())
            {
                double af = UnitFraction(u.Key);
                // Half the band width as a fraction of the field of view: a 30° band in a 120°
                // view gives (30/120)/2 = 0.125, so the band covers af ± 0.125.
                double w  = (UnitWidthDeg(u.Key) / fov) / 2;
                // Edges count as inside, so a click exactly on a band border still hits that
                // light.
                if (f < af - w || f > af + w) continue;
                // Where bands overlap, the light whose centre is nearest the click wins.
                double d = Math.Abs(f - af);
                if (d < bestD) { bestD = d; hit = u.Key; }
            }

            // Without a hit the event is left unhandled, so other handlers still see the
            // right-click.
            if (hit == null) return;

            e.Handled = true;
            var p = _plugin.Settings.Placements?.FirstOrDefault(q => string.Equals(q.Key, hit, StringComparison.OrdinalIgnoreCase));
            // No placement record, or a width of zero or less, means the light already uses the
            // shared spread, so only a hint is shown and nothing is saved or undone.
            if (p == null || p.WidthDeg <= 0)
            {
                ScreenHint.Text = ScreenUnitLabel(hit) + " already follows the shared spread (" + (int)Math.Round(UnitWidthDeg(hit)) + "°).";
                return;
            }

            // Undo is pushed before the width is cleared, so undoing brings the light's own width
            // back.
            PushUndo();
            ClearUnitWidth(hit);
            // A right-click is a single step, so it is saved at once rather than on a later mouse
            // up.
            _plugin.PersistPlacements();
            // UnitWidthDeg is read after clearing, so the hint reports the shared spread the light
            // now follows.
            ScreenHint.Text = ScreenUnitLabel(hit) + " follows the shared spread again (" + (int)Math.Round(UnitWidthDeg(hit)) + "°).";
            RebuildScreenView();
        }

        // ---------------------------------------------------------
        // Band edges — drag to set how much of your view a light behind them
        // reads.
        // ---------------------------------------------------------
        private void ScreenEdge_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            string tag = fe != null ? fe.Tag as string : null;
            if (tag == null) return;
            // The edge tag holds the light key and a second part joined by "@@"; only the key is
            // used here.
            var kids = tag.Split(new[] { "@@" }, StringSplitOptions.None);
            // Tags that do not split into exactly two parts are ignored and no drag starts.
            if (kids.Length != 2) return;

            _screenEdgeKey   = kids[0];
            _screenEdgeMoved = false;
            // If the key is not found, one.Members is null and only the key itself is lit on the
            // rig.
            var one = BuildPlaceables().FirstOrDefault(x =>
                string.Equals(x.Key, _screenEdgeKey, StringComparison.OrdinalIgnoreCase));
            _plugin.SimuLight.IdentifySegments(one.Members ?? new List<string> { _screenEdgeKey });
            ScreenHint.Text = ScreenUnitLabel(_screenEdgeKey) + " — drag to set how much of the view it reads.";
            // Capturing the canvas keeps move and up events coming while the cursor leaves it
            // mid-drag.
            ScreenZoneCanvas.CaptureMouse();
            e.Handled = true;
        }

        private void ScreenZone_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves only count while an edge drag is active and the left button is still down.
            if (_screenEdgeKey == null || e.LeftButton != MouseButtonState.Pressed) return;

            double trackW = Math.Max(1, ScreenZoneCanvas.ActualWidth);
            double fraction = ClampUnit(e.GetPosition(ScreenZoneCanvas).X / trackW);
            // Undo is pushed only on the first move, so the whole drag undoes as one step.
            if (!_screenEdgeMoved) PushUndo();
            _screenEdgeMoved = true;

            // Half the distance from the light's own position to wherever the
            // cursor is now: dragging that edge out past it makes the band
            // symmetric about the light. The far edge then shifts identically,
            // so the borders track the cursor one-to-one instead of lagging.
            double mid = UnitFraction(_screenEdgeKey);
            double halfFrac = Math.Abs(fraction - mid);
            // Width is twice the cursor's distance from the light's centre: centre 0.5, cursor 0.6
            // and a 100° view give 0.1 × 2 × 100 = 20°.
            SetUnitWidthDeg(_screenEdgeKey, halfFrac * 2 * CurrentFovDeg(), save: false);
            // The layout updates live on each move, while saving waits for mouse up.
            _plugin.UpdateImmersionLayout(save: false);
            RebuildScreenView();
        }

        private void ScreenZone_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_screenEdgeKey == null) return;
            ScreenZoneCanvas.ReleaseMouseCapture();
            string moved = _screenEdgeKey;
            // The key is cleared before saving, so any later move event finds no active drag.
            _screenEdgeKey = null;
            // Placements are saved on release even when the edge never moved.
            _plugin.PersistPlacements();
            ScreenHint.Text = ScreenUnitLabel(moved) + " now reads " + (int)Math.Round(UnitWidthDeg(moved)) + "° of your view.";
            RebuildScreenView();
        }

        // ---------------------------------------------------------
        // Pills — along the arc these move the light to where it should read.
        // ---------------------------------------------------------

        private void ScreenPill_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            string key = fe != null ? fe.Tag as string : null;
            if (key == null) return;

            var u = BuildPlaceables().FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            // An unknown key starts no drag.
            if (u.Key == null) return;

            var p = e.GetPosition(ScreenRailCanvas);
            _screenDragKey       = key;
            _screenDragIds       = u.Members ?? new List<string> { key };
            // The start X is kept only for the drag threshold; the last arc fraction drives the
            // movement.
            _screenDragStartX    = p.X;
            _screenDragLastFrac  = ArcFraction(p);
            _screenDragMoved     = false;
            _plugin.SimuLight.IdentifySegments(_screenDragIds);
            ScreenHint.Text = u.Label + " is lit on your rig — drag to where it should read.";
            ScreenRailCanvas.CaptureMouse();
            e.Handled = true;
        }

        private void ScreenRail_MouseMove(object sender, MouseEventArgs e)
        {
            if (_screenDragKey == null || e.LeftButton != MouseButtonState.Pressed) return;

            var p = e.GetPosition(ScreenRailCanvas);
            // Until the cursor passes the system drag distance the gesture stays a click, which
            // mouse up then handles as selection.
            if (!_screenDragMoved && Math.Abs(p.X - _screenDragStartX) < SystemParameters.MinimumHorizontalDragDistance) return;

            double frac = ArcFraction(p);
            // Movement is applied as a change since the last event, not as an absolute position.
            double df   = frac - _screenDragLastFrac;
            // Changes under 0.0001 are dropped, so jitter neither pushes undo nor rebuilds the
            // view.
            if (Math.Abs(df) < 0.0001) return;

            if (!_screenDragMoved) PushUndo();
            _screenDragMoved = true;
            // The delta is added to the light's own fraction, so the pill keeps its offset from
            // the cursor: a light at 0.30 with the cursor going from 0.50 to 0.55 ends at 0.35.
            SetUnitFraction(_screenDragKey, ClampUnit(UnitFraction(_screenDragKey) + df), save: false);
            // The last fraction is updated only after a move is applied, so dropped small steps
            // add up until they pass the threshold.
            _screenDragLastFrac = frac;
            RebuildScreenView();
        }

        private void ScreenRail_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_screenDragKey == null) return;
            ScreenRailCanvas.ReleaseMouseCapture();

            string key  = _screenDragKey;
            // The moved flag is read before the drag state is cleared below.
            bool moved  = _screenDragMoved;
            _screenDragKey = null;
            _screenDragIds = null;

            // Only a real drag saves placements and reports the new position as a percentage.
            if (moved)
            {
                _plugin.PersistPlacements();
                ScreenHint.Text = string.Format("{0} now reads {1}% across your view.",
                                  ScreenUnitLabel(key), (int)Math.Round(UnitFraction(key) * 100));
                RebuildScreenView();
                return;
            }

            // A click rather than a drag: open the light's flash-mapping editor
            // and select it. Nothing moves, so nothing is saved.
            var u = BuildPlaceables().FirstOrDefault(q => string.Equals(q.Key, key, StringComparison.OrdinalIgnoreCase));
            // Only a light whose key is a group id opens the group editor; a lone segment has no
            // group to edit.
            var g = _plugin.Settings.Groups.FirstOrDefault(x => string.Equals(x.Id, key, StringComparison.OrdinalIgnoreCase));
            if (g != null) ScreenEditOpen(g.Id);

            // Click toggles the light in the selection; shift-click a second light
            // takes the whole run between them.
            ScreenSelectUnit(key, u.Members, (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift);
        }

        // Segments in the order they run across your view, light by light.
        private List<string> ScreenOrderedTargets()
        {
            // Lights are sorted by arc position and then flattened into their members, so a
            // group's segments stay next to each other in the order.
            return BuildPlaceables()
                .Select(u => new { U = u, F = UnitFraction(u.Key) })
                .OrderBy(x => x.F)
                .SelectMany(x => x.U.Members ?? new List<string> { x.U.Key })
                .ToList();
        }

        private void ScreenSelectUnit(string key, List<string> members, bool shift)
        {
            var mem = members ?? new List<string> { key };
            // A shift-click needs an earlier anchor; without one it falls back to a plain toggle.
            if (shift && _screenSelAnchor != null)
            {
                var ordered = ScreenOrderedTargets();
                int a = ordered.IndexOf(_screenSelAnchor);
                // The clicked light is placed by its first member; if either end is missing from
                // the order, the selection stays as it was.
                int b = ordered.IndexOf(mem[0]);
                if (a >= 0 && b >= 0)
                {
                    _selectedTargets.Clear();
                    // The inclusive range replaces the selection, and the anchor stays put, so
                    // further shift-clicks reach out from the same light.
                    for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++) _selectedTargets.Add(ordered[i]);
                }
            }
            else
            {
                // Toggle, so every member of the light is selected together.
                bool all = mem.All(i => _selectedTargets.Contains(i));
                // If every member was already selected they are all removed; otherwise they are
                // all added.
                foreach (var i in mem)
                {
                    if (all) _selectedTargets.Remove(i);
                    else _selectedTargets.Add(i);
                }
                // A plain click makes the light's first member the anchor for the next
                // shift-click.
                _screenSelAnchor = mem[0];
            }
            UpdateSelectedText();
            RefreshScreenSelBar();
            RebuildScreenView();
        }

        private void RefreshScreenSelBar()
        {
            if (ScreenSelText == null) return;
            int n = _selectedTargets.Count;
            if (n == 0)
            {
                ScreenSelText.Text = "Click a light to select it — shift-click a second to take the whole run between them.";
                ScreenSelActions.Visibility = Visibility.Collapsed;
                return;
            }
            var ids = SelectedOrderedIds();
            ScreenSelText.Text = n == 1 ? "1 light selected: " + Label(ids[0])
                : string.Format("{0} lights selected: {1}", n, string.Join(", ", ids.Select(Label)));
            ScreenSelActions.Visibility = Visibility.Visible;
            // Combining needs at least two selected segments.
            ScreenCombineButton.IsEnabled = n >= 2;
        }

        private string Label(string targetId)
        {
            ZoneVisual z;
            // Known segments show as bar and segment index; any other id, such as a group id, is
            // shown as it is.
            return _zones.TryGetValue(targetId, out z)
                ? string.Format("B{0}·{1}", z.Info.BarIndex, z.Info.SegIndex)
                : targetId;
        }

        private void ScreenCombine_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedTargets.Count < 2) return;
            var g = CreateGroupFromSelection();
            // If no group comes back from the selection, nothing changes.
            if (g == null) return;
            string name = ScreenGroupNameBox != null ? ScreenGroupNameBox.Text?.Trim() : null;
            if (!string.IsNullOrEmpty(name)) g.Name = name;
            // A group without a colour gets the first palette entry.
            if (string.IsNullOrEmpty(g.Color)) g.Color = ScreenGroupPalette[0];
            _plugin.PersistGroups();
            // Selection, anchor and name box are reset only after the group is saved.
            _selectedTargets.Clear();
            _screenSelAnchor = null;
            if (ScreenGroupNameBox != null) ScreenGroupNameBox.Text = string.Empty;
            ScreenHint.Text = "Combined — \"" + g.Name + "\" now moves and reads as one light.";
            ScreenEditOpen(g.Id);
            UpdateSelectedText();
            RefreshScreenSelBar();
            RebuildScreenView();
        }

        private void ScreenFlash_Click(object sender, RoutedEventArgs e)
        {
            var ids = SelectedOrderedIds();
            // An empty selection lights nothing.
            if (ids.Count == 0) return;
            // Same mechanism the pills use: whatever the selection covers, lit on
            // your rig, so you can feel it while you pick.
            _plugin.SimuLight.IdentifySegments(ids);
            ScreenHint.Text = string.Join(", ", ids.Select(Label)) + " lit on your rig.";
        }

        private void ScreenClear_Click(object sender, RoutedEventArgs e)
        {
            _selectedTargets.Clear();
            _screenSelAnchor = null;
            UpdateSelectedText();
            RefreshScreenSelBar();
            RebuildScreenView();
        }


        /// <summary>
        /// Every segment you actually use, listed bar by bar, end to end.
        /// Choosing from a dropdown next to a segment puts it into a named
        /// light, and segments with the same name move together there.
        /// </summary>
        private void RebuildScreenLightsList()
        {
            if (ScreenLightsList == null) return;
            ScreenLightsList.Children.Clear();

            // Segments are taken in effect order and then grouped and sorted by bar and segment
            // index for display.
            var all = _zones.Values.Select(z => z.Info).OrderBy(r => r.EffectIndex).ToList();
            if (all.Count == 0) return;

            // While this flag is set, ScreenZone_Changed ignores selection changes; finally clears
            // it even if building fails.
            _syncingScreenList = true;
            try
            {
                foreach (var barG in all.GroupBy(r => r.BarIndex).OrderBy(g => g.Key))
                {
                    ScreenLightsList.Children.Add(new TextBlock
                    {
                        Text = string.Format("BAR {0}", barG.Key), FontWeight = FontWeights.SemiBold, FontSize = 12,
                        Foreground = (Brush)FindResource("RafLabel"), Margin = new Thickness(0, 8, 0, 4)
                    });

                    foreach (var r in barG.OrderBy(x => x.SegIndex))
                    {
                        // GroupOf decides both the name suffix and which key the position is read
                        // from.
                        var g = GroupOf(r.TargetId);

                        var row = new Grid { Margin = new Thickness(0, 0, 0, 3) };
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                        var name = new TextBlock
                        {
                            Text = string.Format("B{0}·{1}", r.BarIndex, r.SegIndex) + (g != null ? "  —  " + g.Name : string.Empty),
                            VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("RafTextDim")
                        };
                        Grid.SetColumn(name, 0);
                        row.Children.Add(name);

                        // Where this segment reads in your view — read straight
                        // off the same arc the pills move it along.
                        var pos = new TextBlock
                        {
                            Text = string.Format("reads {0}% across", (int)Math.Round(UnitFraction(g?.Id ?? r.TargetId) * 100)),
                            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
                            FontFamily = new FontFamily("Consolas"), FontSize = 12, Foreground = (Brush)FindResource("RafLabel")
                        };
                        Grid.SetColumn(pos, 1);
                        row.Children.Add(pos);

                        var combo = new ComboBox
                        {
                            Width = 150, Tag = r.TargetId, VerticalAlignment = VerticalAlignment.Center,
                            ToolTip = "Put this segment into a named light. Segments sharing a name move, aim and read together."
                        };
                        combo.Items.Add(ScreenZoneNone);
                        foreach (var z in ScreenZoneNames) combo.Items.Add(z);
                        // A group name outside the preset list is added, so the current group can
                        // still be shown as selected.
                        if (g != null && !combo.Items.Contains(g.Name)) combo.Items.Add(g.Name);
                        combo.SelectedItem = g?.Name ?? ScreenZoneNone;
                        // The handler is attached after the initial selection is set, so filling
                        // the box does not count as a change.
                        combo.SelectionChanged += ScreenZone_Changed;
                        Grid.SetColumn(combo, 2);
                        row.Children.Add(combo);

                        ScreenLightsList.Children.Add(row);
                    }
                }
            }
            finally { _syncingScreenList = false; }
        }

        private void ScreenZone_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Changes made while the list is being rebuilt are not user choices and are skipped.
            if (_syncingScreenList) return;
            var cb = sender as ComboBox;
            string targetId = cb != null ? cb.Tag as string : null;
            if (targetId == null) return;
            string zone = cb.SelectedItem as string;

            // One undo step covers the whole regrouping below.
            PushUndo();
            // Strip it out of whatever group it was in, then drop any group the
            // move left empty.
            foreach (var g in _plugin.Settings.Groups)
                g.Members?.RemoveAll(m => string.Equals(m, targetId, StringComparison.OrdinalIgnoreCase));
            // This also drops groups that were already empty or had null members, not only the one
            // just emptied.
            _plugin.Settings.Groups.RemoveAll(grp => grp.Members == null || grp.Members.Count == 0);

            // An empty choice or the "none" entry leaves the segment ungrouped.
            if (!string.IsNullOrEmpty(zone) && !string.Equals(zone, ScreenZoneNone, StringComparison.Ordinal))
            {
                // Names match case-insensitively, so two spellings that differ only in case join
                // the same group.
                var g = _plugin.Settings.Groups.FirstOrDefault(x => string.Equals(x.Name, zone, StringComparison.OrdinalIgnoreCase));
                if (g == null)
                {
                    g = new SegmentGroup
                    {
                        Id = Guid.NewGuid().ToString("N"), Name = zone, Order = NextOrder(),
                        Color = ScreenGroupPalette[_plugin.Settings.Groups.Count % ScreenGroupPalette.Length],
                        Members = new List<string>()
                    };
                    _plugin.Settings.Groups.Add(g);
                }
                // An existing group found by name may have null members, so the list is created
                // before adding.
                if (g.Members == null) g.Members = new List<string>();
                g.Members.Add(targetId);
                ScreenHint.Text = Label(targetId) + " answers to \"" + zone + "\".";
            }
            else
            {
                ScreenHint.Text = Label(targetId) + " reads on its own again.";
            }

            _plugin.PersistGroups();
            RefreshGroupVisuals();
            RefreshScreenEditor();
            RebuildScreenView();
            // The list is rebuilt last, so every dropdown shows the new group names and
            // membership.
            RebuildScreenLightsList();
        }

        /// <summary>
        /// Any colour string that fails to parse shows as gray instead of throwing.
        /// </summary>
        private static Color ScreenSwatchColor(string hex) { try { return (Color)ColorConverter.ConvertFromString(hex); } catch { return Colors.Gray; } }

        /// <summary>
        /// The group is looked up by id on each call, so it returns null once the group has been
        /// removed.
        /// </summary>
        private SegmentGroup ScreenEditGroup() { return _screenEditGroupId == null ? null : _plugin.Settings.Groups.FirstOrDefault(g => g.Id == _screenEditGroupId); }

        /// <summary>
        /// The id is set before the refresh, so the editor shows the new group straight away.
        /// </summary>
        private void ScreenEditOpen(string groupId) { _screenEditGroupId = groupId; RefreshScreenEditor(); }
    }
}
