/*
 * Handles the zone-mapping preview: grouping lights into groups where no light belongs to two
 * groups, a right-click menu, dragging to move or resize on ZoneCanvas, box (marquee) selection,
 * arrow-key nudging, grid snapping, typed percentages and an undo stack. Edits call PushUndo
 * before changing anything. They then write through _plugin.SimuLight.SetRegion or
 * Settings.Groups, persist, and redraw. The handlers share _selectedTargets, the _zones map keyed
 * by target id, and _armedGroupId. StartDrag sets the drag fields, which ZoneCanvas_MouseMove
 * reads and ZoneCanvas_MouseUp clears. Region rectangles are fractions of the preview (0..1), so
 * pixel distances are divided by _canvasW and _canvasH.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SimHub.Plugins.Styles;
using Seg = RendaTro.Interop.RegionInfo;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        /// <summary>Create a group from the current selection (non-overlapping membership). Returns the group, or null if nothing selected.</summary>
        private SegmentGroup CreateGroupFromSelection()
        {
            var members = SelectedOrderedIds();
            // An empty selection returns null before any undo snapshot is taken, so nothing
            // changes.
            if (members.Count == 0) return null;
            // The snapshot is taken before any group is touched, so undo brings back the old
            // grouping, including groups deleted below.
            PushUndo();

            // strip these members out of whatever groups had them; retire emptied ones
            foreach (var g in _plugin.Settings.Groups)
                g.Members?.RemoveAll(m => members.Contains(m, StringComparer.OrdinalIgnoreCase));
            // Groups emptied by the move are deleted first, so the name and colour below use the
            // count left over. Example: 3 groups, one emptied, leaves 2, so the new group is
            // "Group 3" and takes Palette[2 % Palette.Length].
            _plugin.Settings.Groups.RemoveAll(grp => grp.Members == null || grp.Members.Count == 0);

            // The Id is a GUID in "N" format: 32 hex digits, no hyphens.
            var group = new SegmentGroup
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "Group " + (_plugin.Settings.Groups.Count + 1),
                Order = NextOrder(),
                Color = ColorToHex(Palette[_plugin.Settings.Groups.Count % Palette.Length]),
                Members = members,
            };
            _plugin.Settings.Groups.Add(group);
            _plugin.PersistGroups();
            RefreshGroupVisuals();
            // The selection becomes exactly the new group's members.
            SelectMembers(members, false);
            return group;
        }

        private void NewGroup_Click(object sender, RoutedEventArgs e)
        {
            // Grouping does nothing unless SimuLight is taken over.
            if (!_plugin.SimuLight.IsTakenOver) return;
            // "New group from selection" when something's selected (mixing varied hardware is the point);
            // otherwise arm a new EMPTY group and click lights to build it.
            if (_selectedTargets.Count > 0) { CreateGroupFromSelection(); return; }
            // With nothing selected, an empty group is created and armed instead.
            PushUndo();
            var group = new SegmentGroup
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "Group " + (_plugin.Settings.Groups.Count + 1),
                Order = NextOrder(),
                Color = ColorToHex(Palette[_plugin.Settings.Groups.Count % Palette.Length]),
                Members = new List<string>(),
            };
            _plugin.Settings.Groups.Add(group);
            _plugin.PersistGroups();
            // While a group is armed, ZoneCanvas_MouseDown only clears the selection and
            // Zone_RightClick opens no menu; lights are added by clicking them.
            _armedGroupId = group.Id;
            RefreshGroupVisuals();
        }

        /// <summary>Select every region on a height bar and make that bar a group (enables "Uniform" quickly).</summary>
        private void GroupWholeBar(int bar)
        {
            // The earlier selection is replaced, not extended.
            _selectedTargets.Clear();
            foreach (var z in _zones.Values)
                if (z.Info.BarIndex == bar) _selectedTargets.Add(z.Info.TargetId);
            ApplySelectionStyles();
            UpdateSelectedText();
            // If no zone is on that bar, CreateGroupFromSelection returns null; the selection is
            // simply left empty.
            CreateGroupFromSelection();
        }

        private void AddSelectionToGroup(string groupId)
        {
            // An unknown id returns before the undo snapshot, so no empty undo step is added.
            var g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == groupId);
            if (g == null) return;
            var ids = SelectedOrderedIds();
            if (ids.Count == 0) return;
            PushUndo();
            // Keeps the no-light-in-two-groups rule: the selected ids leave every other group,
            // matched case-insensitively.
            foreach (var other in _plugin.Settings.Groups)
                if (!ReferenceEquals(other, g)) other.Members?.RemoveAll(m => ids.Contains(m, StringComparer.OrdinalIgnoreCase));
            // Other groups left empty are deleted, but the target group is kept even if it started
            // empty.
            _plugin.Settings.Groups.RemoveAll(grp => !ReferenceEquals(grp, g) && (grp.Members == null || grp.Members.Count == 0));
            if (g.Members == null) g.Members = new List<string>();
            foreach (var id in ids)
                if (!g.Members.Contains(id, StringComparer.OrdinalIgnoreCase)) g.Members.Add(id);
            // Members are re-sorted by effect index after the merge.
            g.Members = OrderMembers(g.Members);
            _plugin.PersistGroups();
            RefreshGroupVisuals();
            SelectMembers(g.Members, false);
        }

        private void RemoveFromGroup(string segId)
        {
            var g = GroupOf(segId);
            if (g == null) return;
            PushUndo();
            // Removes every case-insensitive match of the id from its group.
            g.Members.RemoveAll(m => string.Equals(m, segId, StringComparison.OrdinalIgnoreCase));
            // Deletes any group left with no members, not only this one.
            _plugin.Settings.Groups.RemoveAll(x => x.Members == null || x.Members.Count == 0);
            _plugin.PersistGroups();
            RefreshGroupVisuals();
        }

        // add/remove one light to/from a group, then recompute that group's outline (used while a group is armed)
        private void ToggleMembership(string groupId, string segId)
        {
            var g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == groupId);
            if (g == null) return;
            PushUndo();
            if (g.Members == null) g.Members = new List<string>();
            // Membership is tested case-insensitively, matching how ids are removed.
            bool wasIn = g.Members.Any(m => string.Equals(m, segId, StringComparison.OrdinalIgnoreCase));
            if (wasIn)
            {
                g.Members.RemoveAll(m => string.Equals(m, segId, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // no light in two groups: move it here (strip from any other group)
                foreach (var other in _plugin.Settings.Groups)
                    if (!ReferenceEquals(other, g)) other.Members?.RemoveAll(m => string.Equals(m, segId, StringComparison.OrdinalIgnoreCase));
                // A group that just lost its only light to this one is deleted; the target group
                // survives even when empty.
                _plugin.Settings.Groups.RemoveAll(grp => !ReferenceEquals(grp, g) && (grp.Members == null || grp.Members.Count == 0));
                g.Members.Add(segId);
            }
            // Re-sorted on both paths, so a removal keeps the remaining order consistent too.
            g.Members = OrderMembers(g.Members);
            _plugin.PersistGroups();
            RefreshGroupVisuals();
            SelectMembers(g.Members, false);   // reflect the change as the selection
        }

        /// <summary>
        /// Sorts ids by their zone's EffectIndex; ids with no zone sort last (int.MaxValue).
        /// OrderBy is stable, so equal keys keep their order.
        /// </summary>
        private List<string> OrderMembers(IEnumerable<string> members) =>
            members.OrderBy(m => _zones.TryGetValue(m, out var z) ? z.Info.EffectIndex : int.MaxValue).ToList();

        private void Zone_RightClick(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement; if (fe == null) return;
            // A sender without a string Tag is ignored; while a group is armed the click handler
            // toggles membership, so no menu opens.
            var t = fe.Tag as string; if (t == null || _armedGroupId != null) return;   // not while armed (click handler does the toggle)
            // Right-clicking a light outside the selection first replaces the selection with that
            // light's whole group, or the light alone if it has none.
            if (!_selectedTargets.Contains(t)) { var g = GroupOf(t); SelectMembers(g == null ? (IEnumerable<string>)new[] { t } : g.Members, false); }

            var menu = new ContextMenu { PlacementTarget = fe, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
            menu.Items.Add(MenuItemFor("New group from selection", (s2, e2) => { CreateGroupFromSelection(); }));
            // The whole-bar entry appears only when the clicked id has a zone to read BarIndex
            // from.
            if (_zones.TryGetValue(t, out var clicked))
            {
                int bar = clicked.Info.BarIndex;
                menu.Items.Add(MenuItemFor($"Group whole bar {bar}", (s2, e2) => { GroupWholeBar(bar); }));
            }
            // Lists every group by Order, including the one the clicked light is already in.
            var others = _plugin.Settings.Groups.OrderBy(g => g.Order).ToList();
            if (others.Count > 0)
            {
                var sub = new MenuItem { Header = "Add selection to group" };
                foreach (var og in others)
                {
                    // Copied into a loop-local so each menu item's lambda captures its own group
                    // id.
                    var gid = og.Id;
                    sub.Items.Add(MenuItemFor(og.Name, (s2, e2) => { AddSelectionToGroup(gid); }));
                }
                menu.Items.Add(sub);
            }
            if (GroupOf(t) != null)
            {
                var thisId = t;
                menu.Items.Add(MenuItemFor("Remove from group", (s2, e2) => { RemoveFromGroup(thisId); }));
            }
            menu.Items.Add(new Separator());
            // Flash reads the selection when the item is clicked, not when the menu was built.
            menu.Items.Add(MenuItemFor("Flash", (s2, e2) => { if (_selectedTargets.Count > 0) _plugin.SimuLight.IdentifySegments(_selectedTargets); }));
            // Marking the event handled stops the right-click from reaching the canvas handlers.
            menu.IsOpen = true; e.Handled = true;
        }

        private static MenuItem MenuItemFor(string header, RoutedEventHandler handler)
        {
            var mi = new MenuItem { Header = header };
            mi.Click += handler;
            return mi;
        }

        private void Grip_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement; if (fe == null) return;
            var id = fe.Tag as string; if (id == null) return;
            // true puts StartDrag in resize mode for this one grip's target.
            StartDrag(id, true, e);     // grip = resize
            e.Handled = true;
        }

        private void StartDrag(string id, bool resizing, MouseButtonEventArgs e)
        {
            // No drag starts for an unknown id or before the canvas has a size, since deltas are
            // divided by these sizes.
            if (!_zones.TryGetValue(id, out var z) || _canvasW <= 0 || _canvasH <= 0) return;
            _draggingZone = true; _resizing = resizing; _dragTarget = id;
            _dragStart = e.GetPosition(ZoneCanvas);
            // The snapshot is pushed on first movement in ZoneCanvas_MouseMove, so a click without
            // movement adds no undo step.
            _gestureUndoPushed = false;   // one undo snapshot per drag gesture
            ZoneCanvas.Focus();             // so arrow keys nudge

            if (resizing)
            {
                // resize ONLY the grabbed target, from its current size
                _startRX = z.Info.RX; _startRY = z.Info.RY; _startRW = z.Info.RW; _startRH = z.Info.RH;
            }
            else
            {
                // Dragging an unselected light makes it the only selection; dragging a selected
                // one moves the whole selection.
                if (!_selectedTargets.Contains(id)) { _selectedTargets.Clear(); _selectedTargets.Add(id); ApplySelectionStyles(); }
                // moving the selection: snapshot every selected rect + the selection bounding box (for edge clamping)
                _dragStartRects.Clear();
                // Min starts at 1 and max at 0, so the first rectangle sets the bounds. Example:
                // RX 0.2, RW 0.3 gives _dragMinX 0.2 and _dragMaxX2 0.5.
                _dragMinX = 1; _dragMinY = 1; _dragMaxX2 = 0; _dragMaxY2 = 0;
                foreach (var tid in _selectedTargets)
                    if (_zones.TryGetValue(tid, out var zz))
                    {
                        // Stored as [RX, RY, RW, RH]; each mouse move offsets from these start
                        // values, so the move is not added up step by step.
                        _dragStartRects[tid] = new[] { zz.Info.RX, zz.Info.RY, zz.Info.RW, zz.Info.RH };
                        _dragMinX = Math.Min(_dragMinX, zz.Info.RX);      _dragMinY = Math.Min(_dragMinY, zz.Info.RY);
                        _dragMaxX2 = Math.Max(_dragMaxX2, zz.Info.RX + zz.Info.RW);   _dragMaxY2 = Math.Max(_dragMaxY2, zz.Info.RY + zz.Info.RH);
                    }
            }
            // Capturing the mouse keeps MouseMove and MouseUp coming here when the pointer leaves
            // the canvas.
            ZoneCanvas.CaptureMouse();
        }

        // ---------- marquee + canvas-level move/resize ----------

        private void ZoneCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // while a group is armed, clicks on empty canvas just clear the selection
            if (_armedGroupId != null || _canvasW <= 0 || _canvasH <= 0) { _selectedTargets.Clear(); ApplySelectionStyles(); UpdateSelectedText(); return; }
            ZoneCanvas.Focus();
            _marqueeing = true;
            // Ctrl or Shift makes the box add to the current selection rather than replace it.
            _marqueeAdditive = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
            _marqueeBase.Clear();
            if (_marqueeAdditive) foreach (var id in _selectedTargets) _marqueeBase.Add(id);      // ctrl/shift: extend existing selection
            _marqueeStart = e.GetPosition(ZoneCanvas);
            // The marquee rectangle is built once and reused; IsHitTestVisible false keeps it from
            // catching clicks meant for the canvas.
            if (_marqueeRect == null)
            {
                _marqueeRect = new Rectangle { Stroke = new SolidColorBrush(Color.FromRgb(233, 235, 240)), StrokeThickness = 1,
                                               StrokeDashArray = new DoubleCollection { 2, 2 },
                                               Fill = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), IsHitTestVisible = false };
                Panel.SetZIndex(_marqueeRect, 200);
            }
            // It is re-added only if missing, for example after the canvas children were rebuilt.
            if (!ZoneCanvas.Children.Contains(_marqueeRect)) ZoneCanvas.Children.Add(_marqueeRect);
            Canvas.SetLeft(_marqueeRect, _marqueeStart.X); Canvas.SetTop(_marqueeRect, _marqueeStart.Y); _marqueeRect.Width = 0; _marqueeRect.Height = 0;
            _marqueeRect.Visibility = Visibility.Visible;
            ZoneCanvas.CaptureMouse();
        }

        private void ZoneCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (_canvasW <= 0 || _canvasH <= 0) return;

            if (_marqueeing)
            {
                var c = e.GetPosition(ZoneCanvas);
                // Min and Abs normalise the box so dragging up or left still gives a positive
                // width and height.
                double x = Math.Min(c.X, _marqueeStart.X), y = Math.Min(c.Y, _marqueeStart.Y);
                double w = Math.Abs(c.X - _marqueeStart.X), h = Math.Abs(c.Y - _marqueeStart.Y);
                Canvas.SetLeft(_marqueeRect, x); Canvas.SetTop(_marqueeRect, y); _marqueeRect.Width = w; _marqueeRect.Height = h;
                UpdateMarqueeSelection(x, y, w, h);
                return;
            }

            if (!_draggingZone || _dragTarget == null) return;
            var p = e.GetPosition(ZoneCanvas);
            // Deltas become canvas fractions. Example: 40 px on a 400 px wide canvas gives ddx
            // 0.1.
            double ddx = (p.X - _dragStart.X) / _canvasW, ddy = (p.Y - _dragStart.Y) / _canvasH;
            if (!_gestureUndoPushed) { PushUndo(); _gestureUndoPushed = true; }   // one undo step per gesture, captured at first movement
            if (_resizing)
            {
                // anchored top-left; snapped to the grid when snap is on
                double nw = SnapOn ? SnapVal(_startRW + ddx) : _startRW + ddx;
                double nh = SnapOn ? SnapVal(_startRH + ddy) : _startRH + ddy;
                // Resizing keeps the starting top-left and changes only width and height from the
                // starting size.
                _plugin.SimuLight.SetRegion(_dragTarget, _startRX, _startRY, nw, nh);
                // The region is read back from GetRegions rather than using nw and nh directly.
                var info = _plugin.SimuLight.GetRegions().FirstOrDefault(r => string.Equals(r.TargetId, _dragTarget, StringComparison.OrdinalIgnoreCase));
                if (info != null && _zones.TryGetValue(_dragTarget, out var zr)) { zr.Info = info; PositionZone(zr); }
            }
            else
            {
                // group move: clamp the whole selection bounding box so it stays inside the preview
                ddx = Math.Max(-_dragMinX, Math.Min(ddx, 1 - _dragMaxX2));
                ddy = Math.Max(-_dragMinY, Math.Min(ddy, 1 - _dragMaxY2));
                foreach (var kv in _dragStartRects)
                {
                    var s = kv.Value;
                    double nx = SnapOn ? SnapVal(s[0] + ddx) : s[0] + ddx;
                    double ny = SnapOn ? SnapVal(s[1] + ddy) : s[1] + ddy;
                    _plugin.SimuLight.SetRegion(kv.Key, nx, ny, s[2], s[3]);
                    // Here the local Info is updated directly instead of being read back from
                    // GetRegions.
                    if (_zones.TryGetValue(kv.Key, out var zg)) { zg.Info.RX = nx; zg.Info.RY = ny; PositionZone(zg); }
                }
            }
            // Group outlines follow every move.
            PositionGroupOverlays();
        }

        private void UpdateMarqueeSelection(double x, double y, double w, double h)
        {
            // Converts the pixel box to fractions; a light is picked if its rectangle overlaps the
            // box or touches its edge.
            double rx = x / _canvasW, ry = y / _canvasH, rx2 = (x + w) / _canvasW, ry2 = (y + h) / _canvasH;
            _selectedTargets.Clear();
            // The selection is rebuilt from the base on each move, so shrinking the box deselects
            // lights again.
            foreach (var id in _marqueeBase) _selectedTargets.Add(id);   // ctrl/shift: start from what was already selected
            foreach (var z in _zones.Values)
            {
                var r = z.Info;
                if (r.RX <= rx2 && r.RX + r.RW >= rx && r.RY <= ry2 && r.RY + r.RH >= ry) _selectedTargets.Add(r.TargetId);
            }
            ApplySelectionStyles();
            UpdateSelectedText();
        }

        private void ZoneCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_marqueeing)
            {
                _marqueeing = false;
                if (_marqueeRect != null) _marqueeRect.Visibility = Visibility.Collapsed;
                ZoneCanvas.ReleaseMouseCapture();
                if (_selectedTargets.Count > 0)   // flash the now-selected lights — visual confirmation of what got selected
                    _plugin.SimuLight.IdentifySegments(_selectedTargets);
                return;
            }
            if (!_draggingZone) return;

            _draggingZone = false; _resizing = false; _dragTarget = null;
            ZoneCanvas.ReleaseMouseCapture();
            // Regions are persisted once on release; during the drag only SetRegion is called.
            _plugin.PersistRegions();
        }

        private void ResetZones_Click(object sender, RoutedEventArgs e)
        {
            if (!_plugin.SimuLight.IsTakenOver) return;
            PushUndo();
            // Pushed beforehand, so a reset can be undone.
            _plugin.SimuLight.ResetRegionsToDefault();
            _plugin.PersistRegions();
            RefreshZones();
        }

        // ---------- Undo ----------

        // Snapshot the current mapping (regions + groups + placements) BEFORE any change, so Ctrl+Z / Undo can revert.
        private void PushUndo()
        {
            if (!_plugin.SimuLight.IsTakenOver) return;
            // Group members and all lists are copied into new objects, so later edits to the live
            // settings don't change the snapshot.
            var snap = new UiSnapshot
            {
                Regions = _plugin.SimuLight.GetRegions().Select(r => new RegionMapping {
                    TargetId = r.TargetId, RX = r.RX, RY = r.RY, RW = r.RW, RH = r.RH }).ToList(),
                Groups = (_plugin.Settings.Groups ?? new List<SegmentGroup>()).Select(g => new SegmentGroup {
                    Id = g.Id, Name = g.Name, Order = g.Order, Color = g.Color, Uniform = g.Uniform, Interior = g.Interior, Expanded = g.Expanded,
                    Members = new List<string>(g.Members ?? new List<string>()) }).ToList(),
                Placements = (_plugin.Settings.Placements ?? new List<PhysicalPlacement>()).Select(p => new PhysicalPlacement {
                    Key = p.Key, X = p.X, Y = p.Y, Rotation = p.Rotation, WidthDeg = p.WidthDeg }).ToList(),
                BarFan = _plugin.Settings.Immersion?.BarFan,
            };
            _undo.Push(snap);
            // Acts as a single trim. ToArray lists newest first, so Take keeps the newest UndoCap
            // entries, and Reverse pushes the oldest first so the newest ends on top. Example with
            // UndoCap 3: [e,d,c,b] becomes [e,d,c], pushed as c,d,e.
            while (_undo.Count > UndoCap)
            {
                // drop the oldest entries (keep the most recent UndoCap)
                var bottom = _undo.ToArray().Take(UndoCap).Reverse().ToList();   // stack order is newest-first; take newest UndoCap
                _undo.Clear(); foreach (var b in bottom) _undo.Push(b);
                break;
            }
            UpdateUndoButton();
        }

        private void UpdateUndoButton()
        {
            if (UndoButton == null) return;
            // Undo stays disabled while SimuLight is not taken over, matching the guard in
            // PerformUndo.
            UndoButton.IsEnabled = _undo.Count > 0 && _plugin.SimuLight.IsTakenOver;
        }
        private void Undo_Click(object sender, RoutedEventArgs e) => PerformUndo();

        // Restore the most recent snapshot: push its region rects live + restore groups/placements and refresh the UI.
        private void PerformUndo()
        {
            if (_undo.Count == 0 || !_plugin.SimuLight.IsTakenOver) return;
            // The popped snapshot is discarded; there is no redo.
            var snap = _undo.Pop();
            foreach (var m in snap.Regions) _plugin.SimuLight.SetRegion(m.TargetId, m.RX, m.RY, m.RW, m.RH);
            // The snapshot's lists are assigned directly as the live settings.
            _plugin.Settings.Groups = snap.Groups;
            _plugin.Settings.Placements = snap.Placements;
            // BarFan is restored only if it was captured and Immersion still exists.
            if (snap.BarFan.HasValue && _plugin.Settings.Immersion != null) _plugin.Settings.Immersion.BarFan = snap.BarFan.Value;
            _plugin.PersistRegions(); _plugin.PersistGroups(); _plugin.PersistPlacements();
            // Undo also disarms any armed group so clicks stop toggling membership.
            _armedGroupId = null;
            RefreshZones(); RefreshGroupVisuals(); UpdateUndoButton();
            MappingHint.Text = _undo.Count > 0 ? $"Undid last change ({_undo.Count} more available)." : "Undid last change.";
        }

        private void ZoneCanvas_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Z works even with nothing selected, unlike the arrow keys below.
            if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                PerformUndo();
                e.Handled = true; return;
            }
            if (_selectedTargets.Count == 0 || !_plugin.SimuLight.IsTakenOver) return;
            double ddx = 0, ddy = 0;
            switch (e.Key)
            {
                case Key.Left: ddx = -1; break;
                case Key.Right: ddx = 1; break;
                case Key.Up: ddy = -1; break;
                case Key.Down: ddy = 1; break;
                default: return;
            }
            bool fine = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            // Without snap, a plain arrow moves 0.004 and Shift+arrow 0.02; Shift+Right gives ddx
            // 0.02.
            double step = SnapOn ? GridStep : fine ? 0.02 : 0.004;   // snap: 2.5% per keypress; else 0.4%, Shift = 2%
            // Key-repeat events skip the undo snapshot, so holding a key counts as one undo step.
            NudgeSelected(ddx * step, ddy * step, e.IsRepeat);
            e.Handled = true;
        }

        /// <summary>Move every selected region by (ddx, ddy) in canvas-fraction terms, staying inside the preview, then persist once. Used by arrow keys.
        /// isRepeat = true when called from a key-repeat event — skips the undo snapshot so holding an arrow key doesn't spam the undo stack.</summary>
        private void NudgeSelected(double ddx, double ddy, bool isRepeat)
        {
            if (!isRepeat) PushUndo();   // first press of the gesture only
            // Same bounding-box clamp as the mouse move, computed from the current rectangles.
            double minX = 1, minY = 1, maxX2 = 0, maxY2 = 0;
            foreach (var id in _selectedTargets)
                if (_zones.TryGetValue(id, out var z))
                { minX = Math.Min(minX, z.Info.RX); minY = Math.Min(minY, z.Info.RY); maxX2 = Math.Max(maxX2, z.Info.RX + z.Info.RW); maxY2 = Math.Max(maxY2, z.Info.RY + z.Info.RH); }
            // clamp the whole group so its bounding box stays on the preview; individual origins snap below when the grid is on
            ddx = Math.Max(-minX, Math.Min(ddx, 1 - maxX2));
            ddy = Math.Max(-minY, Math.Min(ddy, 1 - maxY2));
            foreach (var id in _selectedTargets)
            {
                if (!_zones.TryGetValue(id, out var z)) continue;
                // Each origin is snapped on its own, so after snapping the offset between lights
                // can differ from ddx.
                double nx = SnapOn ? SnapVal(z.Info.RX + ddx) : z.Info.RX + ddx;   // snap each target's origin → relative grid offsets kept
                double ny = SnapOn ? SnapVal(z.Info.RY + ddy) : z.Info.RY + ddy;
                _plugin.SimuLight.SetRegion(id, nx, ny, z.Info.RW, z.Info.RH);
                // Reads back the stored region so the drawn zone matches what SimuLight kept.
                var info = _plugin.SimuLight.GetRegions().FirstOrDefault(r => string.Equals(r.TargetId, id, StringComparison.OrdinalIgnoreCase));
                if (info != null) { z.Info = info; PositionZone(z); }
            }
            PositionGroupOverlays();
            // Unlike mouse drags, every keypress persists at once.
            _plugin.PersistRegions();
            UpdateNumericPanel();
        }

        // ---------- Snap to grid ----------
        private bool SnapOn => SnapToggle != null && SnapToggle.IsChecked == true;
        /// <summary>
        /// Rounds to the nearest multiple of GridStep. Example with step 0.025: 0.137 / 0.025 =
        /// 5.48, rounded to 5, gives 0.125.
        /// </summary>
        private static double SnapVal(double v) => Math.Round(v / GridStep) * GridStep;

        // ---------- Numeric entry for spot-on positioning ----------
        private void UpdateNumericPanel()
        {
            if (NumericPanel == null) return;
            // The numeric panel shows only when exactly one light is selected; otherwise it is
            // hidden.
            if (_selectedTargets.Count == 1 && _zones.TryGetValue(_selectedTargets.First(), out var z))
            {
                NumericPanel.Visibility = Visibility.Visible;
                // Shown as a percent with at most one decimal in invariant culture. Example:
                // 0.1234 shows as "12.3".
                NumX.Text = (z.Info.RX * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                NumY.Text = (z.Info.RY * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                NumW.Text = (z.Info.RW * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                NumH.Text = (z.Info.RH * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            }
            else NumericPanel.Visibility = Visibility.Collapsed;
        }

        private void NumericZone_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) { CommitNumericZone(); e.Handled = true; }
        }
        private void NumericZone_Commit(object sender, RoutedEventArgs e) => CommitNumericZone();

        private void CommitNumericZone()
        {
            // Numeric entry applies only with exactly one light selected, the same rule the panel
            // is shown by.
            if (_selectedTargets.Count != 1) return;
            string id = _selectedTargets.First();
            if (!_zones.TryGetValue(id, out var z)) return;
            // A box that fails to parse keeps the region's current value for that field.
            double nx = ParsePercent(NumX, z.Info.RX), ny = ParsePercent(NumY, z.Info.RY);
            double nw = ParsePercent(NumW, z.Info.RW), nh = ParsePercent(NumH, z.Info.RH);
            PushUndo();
            _plugin.SimuLight.SetRegion(id, nx, ny, nw, nh);
            var info = _plugin.SimuLight.GetRegions().FirstOrDefault(r => string.Equals(r.TargetId, id, StringComparison.OrdinalIgnoreCase));
            if (info != null) { z.Info = info; PositionZone(z); PositionGroupOverlays(); }
            _plugin.PersistRegions();
            // Refreshing rewrites the boxes with the stored values, replacing whatever text was
            // typed.
            UpdateNumericPanel();   // normalize what's shown (e.g. clamped value)
        }

        private static double ParsePercent(TextBox box, double fallback)
        {
            // A comma is accepted as the decimal mark, and input is read as percent. Example:
            // "12,5" becomes 0.125; empty or invalid text returns the fallback.
            var s = (box?.Text ?? string.Empty).Trim().Replace(',', '.');
            return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v / 100.0 : fallback;
        }

        private void UpdateMappingHint()
        {
            // The hint tells the user why editing is blocked, that a group is armed, or how to use
            // the preview.
            if (!_plugin.Settings.Enabled || !_plugin.SimuLight.IsTakenOver)
            { MappingHint.Text = "Enable the plugin to map zones."; return; }
            if (_armedGroupId != null)
            { MappingHint.Text = "Adding lights to a group: click lights on the preview to add/remove them."; return; }
            MappingHint.Text = "Drag a box around lights to select (or Ctrl/Shift+click). Drag a box to move, corner to resize. Arrow keys nudge (Shift = bigger); type exact %; Ctrl+Z undoes. Right-click for group actions.";
        }
    }
}
