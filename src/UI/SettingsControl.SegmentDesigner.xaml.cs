/*
 * Drives the interactive part of the segment designer: choosing, grouping, moving and resizing the
 * light zones drawn over the product image, and undoing those edits. Mouse handlers share state
 * between down, move and up events, so a down always sets the flags that the matching move and up
 * read. Every editing path first takes a snapshot with PushUndo, then changes regions or groups
 * through the plugin, persists them, and redraws with RefreshZones or RefreshGroupVisuals. The
 * selection set _selectedTargets is shared by styling, status text, flashing, grouping, dragging
 * and keyboard nudges.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using RendaTro.Interop;
using SimHub.Plugins;

namespace RendaTro.UI
{
    /// <summary>
    /// Reactive Ambience settings - the Simulight-style designer SimHub shows inside the
    /// plugin's settings tab. Visually per-segment: the tinted image of the physical
    /// product sits behind a canvas of thin draggable zones (one per physical segment),
    /// so it reads as a pure segment designer rather than a coarse wall/seat editor.
    ///
    /// Group shape: BAR -> ZONE (the selectable group) -> SEGMENT (named, reorderable leaf).
    /// Zone = the smallest selectable unit: a bonded row of segments that stay together as
    /// one group when segments are added/removed. A bar is a named, collapsible group of
    /// zones. Groups can also be built by hand from any segment selection (drag a box,
    /// right-click -> New group from selection / Add to group).
    /// </summary>
    public partial class SettingsControl
    {
        // ---------------- Zone styling / selection ----------------

        /// <summary>
        /// Highlights the current selection: selected zones are brighter with a handle-visible
        /// stroke, unselected ones dim. The drag grip only shows while exactly one zone is
        /// selected (for now), so multi-selections aren't accidentally resized.
        /// </summary>
        private void ApplySelectionStyles()
        {
            // Computed once before the loop because grip visibility for every zone depends on the
            // total selection size, not on the zone itself.
            bool singleSelection = _selectedTargets.Count == 1;
            foreach (var entry in _zones)
            {
                bool selected = _selectedTargets.Contains(entry.Key);
                ZoneVisual v = entry.Value;
                v.Body.StrokeThickness = selected ? 3.0 : 1.5;
                v.Grip.Visibility = selected && singleSelection ? Visibility.Visible : Visibility.Collapsed;

                // Selected zones must sit at the top of the canvas's child stack, above
                // every other (possibly overlapping) zone.
                int zIndex = selected ? 100 : 0;
                // Selected parts get z-index 100 and 101 and unselected parts get 0 and 1. The
                // grip and label stay one above their own body, so they are never hidden behind
                // it.
                Panel.SetZIndex(v.Body, zIndex);
                Panel.SetZIndex(v.Grip, zIndex + 1);
                Panel.SetZIndex(v.Label, zIndex + 1);
            }
        }

        /// <summary>
        /// Flashes the currently selected segments on the rig (immersion off).
        /// </summary>
        private void FlashButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty selection sends nothing to the hardware rather than an empty identify
            // request.
            if (_selectedTargets.Count > 0) _plugin.SimuLight.IdentifySegments(_selectedTargets);
        }

        /// <summary>
        /// Toggles the calibration test pattern (one segment per slat, with its id and bar
        /// drawn on it). Live ambience yields while it's on.
        /// </summary>
        private void TestPatternToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Turning the pattern on always forces live output off. Turning it off re-ticks the
            // live toggle only when the plugin settings say ambience is enabled, so a disabled
            // plugin stays dark.
            _plugin.TestPatternActive = TestPatternToggle.IsChecked == true;
            if (_plugin.TestPatternActive)
            {
                LiveToggle.IsChecked = false;
                _plugin.LiveActive = false;
            }
            else if (_plugin.Settings.Enabled)
            {
                LiveToggle.IsChecked = true;
            }
            // Runs on both branches so the hardware reflects the new pattern or live state
            // straight away.
            RefreshDevicesNow();
        }

        /// <summary>
        /// Refreshes the numeric panel first and then writes one of four status texts: empty, a
        /// matched group name, one segment's bar, segment and light index, or a plain count.
        /// </summary>
        private void UpdateSelectedText()
        {
            UpdateNumericPanel();

            if (_selectedTargets.Count == 0)
            {
                SelectedText.Text = string.Empty;
                return;
            }

            // A group matches when its members that still have a zone equal the selection,
            // ignoring case and order. For example, members {A, B, X} with no zone for X match a
            // selection of {a, b}. Groups with no visible members never match.
            var matched = _plugin.Settings.Groups.FirstOrDefault(g =>
            {
                // SetEquals uses this set's OrdinalIgnoreCase comparer, so case differences
                // between stored ids and selected ids do not stop a match.
                var set = new HashSet<string>((g.Members ?? new List<string>())
                    .Where(m => _zones.ContainsKey(m)), StringComparer.OrdinalIgnoreCase);
                return set.Count > 0 && set.SetEquals(_selectedTargets);
            });

            if (matched != null)
            {
                SelectedText.Text = string.Format("Selected group: {0}  ({1} segments)",
                    matched.Name, _selectedTargets.Count);
            }
            else
            {
                ZoneVisual v;
                // The segment-detail text needs the selected id to still have a zone. A stale id
                // falls through to the count text.
                if (_selectedTargets.Count == 1 && _zones.TryGetValue(_selectedTargets.First(), out v))
                {
                    RegionInfo r = v.Info;
                    SelectedText.Text = string.Format("Selected: Bar {0} · Segment {1}  (light {2})",
                        r.BarIndex, r.SegIndex, r.EffectIndex);
                }
                else
                {
                    SelectedText.Text = string.Format("{0} segments selected", _selectedTargets.Count);
                }
            }
        }

        // ---------------- Groups ----------------

        private List<string> SelectedOrderedIds()
        {
            // Returns the selected ids in left-to-right light order (EffectIndex). Selected ids
            // that have no zone are dropped, so the result can be shorter than the selection.
            return _zones.Values
                .Select(z => z.Info)
                .Where(r => _selectedTargets.Contains(r.TargetId))
                .OrderBy(r => r.EffectIndex)
                .Select(r => r.TargetId)
                .ToList();
        }

        private int NextOrder()
        {
            // Always one past the highest existing Order, so a new group sorts last even when
            // earlier orders have gaps. With no groups it starts at 0.
            return _plugin.Settings.Groups.Count == 0 ? 0 : _plugin.Settings.Groups.Max(g => g.Order) + 1;
        }

        /// <summary>
        /// Creates a group from the current selection, detaching the selected segments from
        /// every other group and selecting the new group. Returns the group (null if empty).
        /// </summary>
        private SegmentGroup CreateGroupFromSelection()
        {
            // An empty result returns before PushUndo, so a no-op creates no undo entry.
            List<string> ids = SelectedOrderedIds();

            if (ids.Count == 0)
            {
                return null;
            }

            // The snapshot is taken before any group is touched, so undo brings back the groups
            // the segments were taken from.
            PushUndo();

            // A segment can belong to only one group. The selected ids are removed from every
            // existing group before the new one is built.
            foreach (SegmentGroup g in _plugin.Settings.Groups)
            {
                if (g.Members != null)
                {
                    g.Members.RemoveAll(m => ids.Contains(m, StringComparer.OrdinalIgnoreCase));
                }
            }

            // Groups left empty by the detach are deleted. The new name and palette colour below
            // are then based on the count that remains. For example, three groups with one emptied
            // gives "Group 3" and palette slot 2 modulo the palette length.
            _plugin.Settings.Groups.RemoveAll(grp => grp.Members == null || grp.Members.Count == 0);

            // Members is the ordered id list itself, so the group keeps the left-to-right
            // EffectIndex order from SelectedOrderedIds.
            var group = new SegmentGroup
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "Group " + (_plugin.Settings.Groups.Count + 1),
                Order = NextOrder(),
                Color = ColorToHex(Palette[_plugin.Settings.Groups.Count % Palette.Length]),
                Members = ids
            };
            _plugin.Settings.Groups.Add(group);
            _plugin.PersistGroups();
            RefreshGroupVisuals();
            // Re-selects the new group's members, which leaves the status text showing the new
            // group.
            SelectMembers(ids, false);
            return group;
        }

        /// <summary>
        /// "New group" button. With a whole-segment selection this is the existing behaviour
        /// (detach those segments into a brand new group). With NO segments selected it instead
        /// *arms* a fresh empty group, without touching segments already in other groups -
        /// those stay where they are. Right-click still works for exact control.
        /// </summary>
        private void NewGroup_Click(object sender, RoutedEventArgs e)
        {
            // Group edits are ignored unless IsTakenOver is true. PushUndo also records nothing in
            // that state.
            if (!_plugin.SimuLight.IsTakenOver)
            {
                return;
            }

            if (_selectedTargets.Count > 0)
            {
                CreateGroupFromSelection();
                return;
            }

            // The empty group is created even with nothing selected. Other groups are left
            // untouched, so no existing membership changes.
            PushUndo();

            var group = new SegmentGroup
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "Group " + (_plugin.Settings.Groups.Count + 1),
                Order = NextOrder(),
                Color = ColorToHex(Palette[_plugin.Settings.Groups.Count % Palette.Length]),
                Members = new List<string>()
            };
            _plugin.Settings.Groups.Add(group);
            _plugin.PersistGroups();

            // Arm it.
            _armedGroupId = group.Id;
            // The armed id blocks the zone context menu and turns canvas clicks into plain
            // deselects until it is cleared, for example by PerformUndo.
            RefreshGroupVisuals();
        }

        /// <summary>
        /// "Select bar" (the bloc's label) / right-click -> group whole bar. Groups every
        /// light cell of that bar into one new group, detaching those cells from whatever
        /// other groups they were in.
        /// </summary>
        private void GroupWholeBar(int bar)
        {
            // Replaces the selection with every zone whose BarIndex matches, and restyles before
            // grouping. If the bar has no zones, CreateGroupFromSelection returns null and nothing
            // changes.
            _selectedTargets.Clear();
            foreach (ZoneVisual v in _zones.Values.Where(z => z.Info.BarIndex == bar))
            {
                _selectedTargets.Add(v.Info.TargetId);
            }
            ApplySelectionStyles();
            UpdateSelectedText();
            // Any segments of this bar that sat in other groups are detached from them, and those
            // groups are deleted if they end up empty.
            CreateGroupFromSelection();
        }

        /// <summary>
        /// An unknown group id or an empty selection returns before PushUndo, so nothing is
        /// recorded.
        /// </summary>
        private void AddSelectionToGroup(string groupId)
        {
            SegmentGroup g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == groupId);
            if (g == null) return;

            List<string> ids = SelectedOrderedIds();
            if (ids.Count == 0) return;

            PushUndo();

            // The target group is skipped by reference so its own existing members are not
            // stripped before the merge.
            foreach (SegmentGroup other in _plugin.Settings.Groups)
            {
                if (!ReferenceEquals(other, g) && other.Members != null)
                {
                    other.Members.RemoveAll(m => ids.Contains(m, StringComparer.OrdinalIgnoreCase));
                }
            }

            // Only other groups that became empty are deleted. The target is kept even if it was
            // empty before, which is how an armed empty group gets its first members.
            _plugin.Settings.Groups.RemoveAll(grp => !ReferenceEquals(grp, g) && (grp.Members == null || grp.Members.Count == 0));

            // Duplicates are skipped without regard to case, so adding an already-member id leaves
            // the list unchanged.
            if (g.Members == null) g.Members = new List<string>();
            foreach (string id in ids)
            {
                if (!g.Members.Contains(id, StringComparer.OrdinalIgnoreCase))
                {
                    g.Members.Add(id);
                }
            }

            // The merged list is re-sorted by EffectIndex so a group always reads left to right,
            // whatever order the ids were added in.
            g.Members = OrderMembers(g.Members);
            _plugin.PersistGroups();
            RefreshGroupVisuals();
            SelectMembers(g.Members, false);
        }

        /// <summary>
        /// Pulls one segment out of its group back to the singleton state; an emptied group
        /// goes away entirely.
        /// </summary>
        private void RemoveFromGroup(string segId)
        {
            // Returns early when the segment is in no group, so no undo entry is recorded.
            SegmentGroup g = GroupOf(segId);
            if (g == null) return;

            PushUndo();

            // All case-insensitive copies of the id are removed. Then any group that became empty,
            // this one included, is deleted.
            g.Members.RemoveAll(m => string.Equals(m, segId, StringComparison.OrdinalIgnoreCase));
            _plugin.Settings.Groups.RemoveAll(x => x.Members == null || x.Members.Count == 0);
            _plugin.PersistGroups();
            RefreshGroupVisuals();
        }

        /// <summary>
        /// Click-toggle on a thin segment bar row: click adds the segment to that group
        /// (detaching it from any other group), or removes it if it's already a member.
        /// </summary>
        private void ToggleMembership(string groupId, string segId)
        {
            // Unlike RemoveFromGroup, the target group is kept even when this click removes its
            // last member.
            SegmentGroup g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == groupId);
            if (g == null) return;

            PushUndo();

            // A null member list is replaced before it is read, so the membership test below never
            // throws.
            if (g.Members == null) g.Members = new List<string>();

            // A click on a current member removes it. A click on a non-member moves the segment
            // here from whichever group held it.
            if (g.Members.Any(m => string.Equals(m, segId, StringComparison.OrdinalIgnoreCase)))
            {
                g.Members.RemoveAll(m => string.Equals(m, segId, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // Only the groups other than the target lose the segment. Any of them left empty
                // are then deleted, but never the target.
                foreach (SegmentGroup other in _plugin.Settings.Groups)
                {
                    if (!ReferenceEquals(other, g))
                    {
                        other.Members?.RemoveAll(m => string.Equals(m, segId, StringComparison.OrdinalIgnoreCase));
                    }
                }

                _plugin.Settings.Groups.RemoveAll(x => !ReferenceEquals(x, g) && (x.Members == null || x.Members.Count == 0));
                g.Members.Add(segId);
            }

            // Membership is re-sorted and re-selected on both branches, so the selection follows
            // the group's new contents.
            g.Members = OrderMembers(g.Members);
            _plugin.PersistGroups();
            RefreshGroupVisuals();
            SelectMembers(g.Members, false);
        }

        /// <summary>
        /// Orders members bar by bar, left to right (EffectIndex). Members without an effect
        /// entry (shouldn't happen for light zones) keep their relative order at the end.
        /// </summary>
        private List<string> OrderMembers(IEnumerable<string> members)
        {
            // Ids without a zone sort as int.MaxValue and so come after every real light.
            return members
                .OrderBy(m => { ZoneVisual v; return _zones.TryGetValue(m, out v) ? v.Info.EffectIndex : int.MaxValue; })
                .ToList();
        }

        // ---------------- Zone interaction ----------------

        /// <summary>
        /// Right-click menu on a zone: group/ungroup edits, plus the existing flash. While a
        /// group is armed, no menu is shown.
        /// </summary>
        private void Zone_RightClick(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            var id = fe == null ? null : fe.Tag as string;
            // A right-click with no id tag, or while a group is armed, shows no menu and leaves
            // the event unhandled.
            if (id == null || _armedGroupId != null) return;

            // Right-clicking outside the selection first selects the clicked segment's whole
            // group, or just that segment if it has none. The menu then acts on what the user sees
            // selected.
            if (!_selectedTargets.Contains(id))
            {
                SegmentGroup owner = GroupOf(id);
                SelectMembers(owner == null ? (IEnumerable<string>)new[] { id } : owner.Members, false);
            }

            // The menu is built fresh on every right-click, so the group list and the remove entry
            // always match the current settings.
            var menu = new ContextMenu { PlacementTarget = fe, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
            menu.Items.Add(MenuItemFor("New group from selection", delegate { CreateGroupFromSelection(); }));

            ZoneVisual self;
            if (_zones.TryGetValue(id, out self))
            {
                // The bar index is copied into a local so the menu delegate groups the bar that
                // was clicked.
                int bar = self.Info.BarIndex;
                menu.Items.Add(MenuItemFor(string.Format("Group whole bar {0}", bar),
                    delegate { GroupWholeBar(bar); }));
            }

            // Groups are listed in their Order value, not in list order.
            List<SegmentGroup> groups = _plugin.Settings.Groups.OrderBy(g => g.Order).ToList();
            if (groups.Count > 0)
            {
                var add = new MenuItem { Header = "Add selection to group" };
                foreach (SegmentGroup g in groups)
                {
                    // Each group's id is copied into a per-iteration local so every submenu entry
                    // adds to its own group.
                    string gid = g.Id;
                    add.Items.Add(MenuItemFor(g.Name, delegate { AddSelectionToGroup(gid); }));
                }
                menu.Items.Add(add);
            }

            if (GroupOf(id) != null)
            {
                // Shown only when the clicked segment currently belongs to a group.
                string thisId = id;
                menu.Items.Add(MenuItemFor("Remove from group", delegate { RemoveFromGroup(thisId); }));
            }

            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItemFor("Flash", delegate
            {
                if (_selectedTargets.Count > 0) _plugin.SimuLight.IdentifySegments(_selectedTargets);
            }));

            // The menu is opened by code and the event is marked handled, so the right-click does
            // not bubble on to other handlers.
            menu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Builds a menu item with a header and a click handler.
        /// </summary>
        private static MenuItem MenuItemFor(string header, RoutedEventHandler handler)
        {
            var item = new MenuItem { Header = header };
            item.Click += handler;
            return item;
        }

        /// <summary>
        /// The grip starts a resize, not a move. The event is marked handled only when the grip
        /// carries an id.
        /// </summary>
        private void Grip_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            var id = fe == null ? null : fe.Tag as string;
            if (id != null)
            {
                StartDrag(id, true, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Records everything the move handler needs: the target, the start point in canvas pixels,
        /// and either one zone's starting rectangle (resize) or every selected zone's rectangle and
        /// their shared bounding box (move).
        /// </summary>
        private void StartDrag(string id, bool resizing, MouseButtonEventArgs e)
        {
            ZoneVisual v;
            // Nothing starts if the zone is unknown or the canvas has no size. Later moves divide
            // by _canvasW and _canvasH.
            if (!_zones.TryGetValue(id, out v) || _canvasW <= 0 || _canvasH <= 0) return;

            _draggingZone = true;
            _resizing = resizing;
            _dragTarget = id;
            _dragStart = e.GetPosition(ZoneCanvas);
            // Cleared so the first real mouse move of this gesture pushes exactly one undo
            // snapshot. A press and release with no movement records nothing.
            _gestureUndoPushed = false;
            ZoneCanvas.Focus();

            if (resizing)
            {
                // Resize only ever applies to a single-selection (grip enforces this).
                _startRX = v.Info.RX; _startRY = v.Info.RY;
                _startRW = v.Info.RW; _startRH = v.Info.RH;
            }
            else
            {
                // If dragging a segment not yet in the selection, collapse the selection to
                // just this one first. Otherwise the WHOLE selection moves together - clicking
                // a member of the selected group and dragging moves that entire group block as
                // one unit (relative layout inside it preserved).
                if (!_selectedTargets.Contains(id))
                {
                    _selectedTargets.Clear();
                    _selectedTargets.Add(id);
                    ApplySelectionStyles();
                }

                // Rectangles are held as {RX, RY, RW, RH} in normalised 0–1 image coordinates.
                _dragStartRects.Clear();
                // Min starts at 1 and max at 0 so the first real rectangle replaces them. The
                // bounds then cover exactly the selected zones.
                _dragMinX = 1; _dragMinY = 1; _dragMaxX2 = 0; _dragMaxY2 = 0;
                foreach (string sid in _selectedTargets)
                {
                    ZoneVisual sv;
                    if (_zones.TryGetValue(sid, out sv))
                    {
                        _dragStartRects[sid] = new[] { sv.Info.RX, sv.Info.RY, sv.Info.RW, sv.Info.RH };
                        _dragMinX = Math.Min(_dragMinX, sv.Info.RX);
                        _dragMinY = Math.Min(_dragMinY, sv.Info.RY);
                        _dragMaxX2 = Math.Max(_dragMaxX2, sv.Info.RX + sv.Info.RW);
                        _dragMaxY2 = Math.Max(_dragMaxY2, sv.Info.RY + sv.Info.RH);
                    }
                }
            }
            // Capturing the mouse keeps move and up events arriving even when the pointer leaves
            // the canvas mid-drag.
            ZoneCanvas.CaptureMouse();
        }

        /// <summary>
        /// Empty canvas drag starts a rubber-band box selection. Clicking empty space with
        /// no modifier just deselects.
        /// </summary>
        private void ZoneCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // While a group is armed, clicking empty canvas only clears the selection and never
            // starts a rubber band.
            if (_armedGroupId != null)
            {
                _selectedTargets.Clear();
                ApplySelectionStyles();
                UpdateSelectedText();
                return;
            }

            // With no canvas size the rubber band cannot be converted to image coordinates, so the
            // click only deselects.
            if (_canvasW <= 0 || _canvasH <= 0)
            {
                _selectedTargets.Clear();
                ApplySelectionStyles();
                UpdateSelectedText();
                return;
            }

            ZoneCanvas.Focus();
            _marqueeing = true;
            // Ctrl or Shift makes the box add to the existing selection. The selection at press
            // time is kept in _marqueeBase.
            _marqueeAdditive = (Keyboard.Modifiers &
                                (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
            // Cleared on every press, so a non-additive box starts from an empty selection.
            _marqueeBase.Clear();
            if (_marqueeAdditive)
            {
                foreach (string id in _selectedTargets) _marqueeBase.Add(id);
            }
            else
            {
                _selectedTargets.Clear();
                ApplySelectionStyles();
                UpdateSelectedText();
            }

            _marqueeStart = e.GetPosition(ZoneCanvas);
            // The rectangle is created once and reused. Z-index 200 keeps it above the selected
            // zones at 100 and 101, and it ignores hit tests so it never steals the drag.
            if (_marqueeRect == null)
            {
                // A thin, dashed, translucent rubber band - dimmer than the selection
                // highlight itself so it doesn't compete.
                _marqueeRect = new Rectangle
                {
                    Stroke = new SolidColorBrush(Color.FromRgb(233, 235, 240)),
                    StrokeThickness = 1.0,
                    StrokeDashArray = new DoubleCollection { 2, 2 },
                    Fill = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                    IsHitTestVisible = false
                };
                Panel.SetZIndex(_marqueeRect, 200);
            }
            // The rectangle is added again if the canvas children were rebuilt since the last
            // drag.
            if (!ZoneCanvas.Children.Contains(_marqueeRect))
                ZoneCanvas.Children.Add(_marqueeRect);
            Canvas.SetLeft(_marqueeRect, _marqueeStart.X);
            Canvas.SetTop(_marqueeRect, _marqueeStart.Y);
            _marqueeRect.Width = 0; _marqueeRect.Height = 0;
            _marqueeRect.Visibility = Visibility.Visible;
            ZoneCanvas.CaptureMouse();
        }

        /// <summary>
        /// One handler serves three gestures: rubber-band selection, whole-selection move, and
        /// single-zone resize. The rubber band takes priority.
        /// </summary>
        private void ZoneCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (_canvasW <= 0 || _canvasH <= 0) return;

            if (_marqueeing)
            {
                Point cur = e.GetPosition(ZoneCanvas);
                // The box is rebuilt from its start corner and the pointer, so dragging up or left
                // still gives a positive width and height.
                double rx = Math.Min(cur.X, _marqueeStart.X);
                double ry = Math.Min(cur.Y, _marqueeStart.Y);
                double rw = Math.Abs(cur.X - _marqueeStart.X);
                double rh = Math.Abs(cur.Y - _marqueeStart.Y);
                Canvas.SetLeft(_marqueeRect, rx);
                Canvas.SetTop(_marqueeRect, ry);
                _marqueeRect.Width = rw;
                _marqueeRect.Height = rh;
                UpdateMarqueeSelection(rx, ry, rw, rh);
                return;
            }

            // The capture set in StartDrag is what makes these flags valid. Without an active
            // drag, a plain hover does nothing.
            if (!_draggingZone || _dragTarget == null) return;

            Point p = e.GetPosition(ZoneCanvas);
            // Pixel movement becomes a fraction of the image size. For example, an 80 px move on
            // an 800 px wide canvas gives dx = 0.1.
            double dx = (p.X - _dragStart.X) / _canvasW;
            double dy = (p.Y - _dragStart.Y) / _canvasH;

            // Only the first movement of a gesture takes a snapshot, so one drag undoes in one
            // step.
            if (!_gestureUndoPushed)
            {
                PushUndo();
                _gestureUndoPushed = true;
            }

            if (_resizing)
            {
                // Resize keeps the start corner fixed and adds the delta to width and height. For
                // example, RW 0.2 with dx 0.05 gives 0.25 before snapping.
                double w = SnapOn ? SnapVal(_startRW + dx) : (_startRW + dx);
                double h = SnapOn ? SnapVal(_startRH + dy) : (_startRH + dy);
                // The resized zone's info is read back from the plugin after the update rather
                // than computed here, so the visual shows what the plugin stored.
                _plugin.SimuLight.SetRegion(_dragTarget, _startRX, _startRY, w, h);

                RegionInfo updated = _plugin.SimuLight.GetRegions()
                    .FirstOrDefault(r => string.Equals(r.TargetId, _dragTarget, StringComparison.OrdinalIgnoreCase));
                ZoneVisual dv;
                if (updated != null && _zones.TryGetValue(_dragTarget, out dv))
                {
                    dv.Info = updated;
                    PositionZone(dv);
                }
            }
            else
            {
                // Clamp so the whole selection's bounding box stays inside the product image,
                // *before* snapping (clamping after snapping could push a zone off-grid).
                dx = Math.Max(-_dragMinX, Math.Min(dx, 1.0 - _dragMaxX2));
                // The clamp keeps the bounding box inside 0–1. For example, with a box from 0.1 to
                // 0.9, dx 0.2 becomes 0.1 and dx -0.3 becomes -0.1.
                dy = Math.Max(-_dragMinY, Math.Min(dy, 1.0 - _dragMaxY2));

                // Every selected zone moves by the SAME delta from its own drag-start
                // position - so a group block dragged as a whole keeps its internal
                // layout exactly, rather than each segment drifting independently.
                foreach (var kv in _dragStartRects)
                {
                    // Each zone moves from its drag-start rectangle, never from its current
                    // position, so the delta does not build up across mouse moves.
                    double[] sr = kv.Value;
                    double x = SnapOn ? SnapVal(sr[0] + dx) : (sr[0] + dx);
                    double y = SnapOn ? SnapVal(sr[1] + dy) : (sr[1] + dy);
                    _plugin.SimuLight.SetRegion(kv.Key, x, y, sr[2], sr[3]);

                    ZoneVisual sv;
                    if (_zones.TryGetValue(kv.Key, out sv))
                    {
                        // Only the cached position is updated here. Size is unchanged on a move,
                        // so the plugin is not queried again for every zone.
                        sv.Info.RX = x;
                        sv.Info.RY = y;
                        PositionZone(sv);
                    }
                }
            }

            // Group overlays are repositioned on every move so group outlines follow their zones
            // during the drag.
            PositionGroupOverlays();
        }

        /// <summary>
        /// Updates the current selection live from the rubber band (given in canvas pixels)
        /// while it is being dragged.
        /// </summary>
        private void UpdateMarqueeSelection(double x, double y, double w, double h)
        {
            // Pixels become normalised coordinates so they can be compared with the stored
            // regions.
            double nx = x / _canvasW, ny = y / _canvasH;
            double nx2 = (x + w) / _canvasW, ny2 = (y + h) / _canvasH;

            _selectedTargets.Clear();
            foreach (string id in _marqueeBase) _selectedTargets.Add(id);

            foreach (ZoneVisual v in _zones.Values)
            {
                RegionInfo r = v.Info;
                // The overlap test is inclusive, so a zone that only touches the box edge is
                // selected. For example, RX 0.5 with a box ending at nx2 = 0.5 counts.
                if (r.RX > nx2 || r.RX + r.RW < nx || r.RY > ny2 || r.RY + r.RH < ny) continue;
                _selectedTargets.Add(r.TargetId);
            }

            ApplySelectionStyles();
            UpdateSelectedText();
        }

        /// <summary>
        /// Ends whichever gesture is active. A rubber band flashes what it selected, and a move or
        /// resize persists regions.
        /// </summary>
        private void ZoneCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_marqueeing)
            {
                _marqueeing = false;
                if (_marqueeRect != null)
                    _marqueeRect.Visibility = Visibility.Collapsed;
                ZoneCanvas.ReleaseMouseCapture();

                // A click-drag selection flashes the affected segments on the rig. Skips the
                // flash if nothing got selected (e.g. a plain click on empty space).
                if (_selectedTargets.Count > 0)
                {
                    _plugin.SimuLight.IdentifySegments(_selectedTargets);
                }
                return;
            }

            // SetRegion was called on every move, but regions are persisted only once, here, when
            // the drag ends.
            if (!_draggingZone) return;

            _draggingZone = false;
            _resizing = false;
            _dragTarget = null;
            ZoneCanvas.ReleaseMouseCapture();

            _plugin.PersistRegions();
        }

        /// <summary>
        /// Like the other edits, reset records undo first, then persists and redraws.
        /// </summary>
        private void ResetZones_Click(object sender, RoutedEventArgs e)
        {
            if (!_plugin.SimuLight.IsTakenOver) return;
            PushUndo();
            _plugin.SimuLight.ResetRegionsToDefault();
            _plugin.PersistRegions();
            RefreshZones();
        }

        // ---------------- Undo ----------------

        /// <summary>
        /// Snapshot the design state (regions, groups, placements and the bar fan setting)
        /// so <see cref="PerformUndo"/> can restore it.
        /// </summary>
        private void PushUndo()
        {
            // Nothing is recorded while IsTakenOver is false. Edits made in that state cannot be
            // undone.
            if (!_plugin.SimuLight.IsTakenOver) return;
            var snap = new UiSnapshot
            {
                Regions = _plugin.SimuLight.GetRegions().Select(r => new RegionMapping
                {
                    TargetId = r.TargetId, RX = r.RX, RY = r.RY, RW = r.RW, RH = r.RH
                }).ToList(),
                Groups = (_plugin.Settings.Groups ?? new List<SegmentGroup>()).Select(g => new SegmentGroup
                {
                    Id = g.Id, Name = g.Name, Order = g.Order, Color = g.Color,
                    Uniform = g.Uniform, Interior = g.Interior, Expanded = g.Expanded,
                    Members = new List<string>(g.Members ?? new List<string>())
                }).ToList(),
                Placements = (_plugin.Settings.Placements ?? new List<PhysicalPlacement>()).Select(p => new PhysicalPlacement
                {
                    Key = p.Key, X = p.X, Y = p.Y, Rotation = p.Rotation, WidthDeg = p.WidthDeg
                }).ToList(),
                BarFan = _plugin.Settings.Immersion?.BarFan
            };
            // The stack is trimmed to UndoCap after each push. ToArray returns newest first, so
            // Take keeps the newest, and Reverse pushes them back oldest first to keep the order.
            // The loop body runs at most once because of the break.
            _undo.Push(snap);
            while (_undo.Count > UndoCap)
            {
                // Stack has no fixed-size bottom-evict, so rebuild keeping the newest UndoCap.
                var keep = _undo.ToArray().Take(UndoCap).Reverse().ToList();
                _undo.Clear();
                foreach (var k in keep) _undo.Push(k);
                break;
            }
            UpdateUndoButton();
        }

        private void UpdateUndoButton()
        {
            if (UndoButton != null)
            {
                // Disabled while the stack is empty and while IsTakenOver is false, matching what
                // PerformUndo accepts.
                UndoButton.IsEnabled = _undo.Count > 0 && _plugin.SimuLight.IsTakenOver;
            }
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            PerformUndo();
        }

        /// <summary>
        /// Pops one snapshot and writes every part of it back: regions, groups, placements and bar
        /// fan. It persists all three stores, then redraws and reports how many steps remain.
        /// </summary>
        private void PerformUndo()
        {
            // An empty stack, or IsTakenOver being false, makes undo a silent no-op and leaves the
            // stack untouched.
            if (_undo.Count == 0 || !_plugin.SimuLight.IsTakenOver) return;
            UiSnapshot snap = _undo.Pop();

            // Only regions in the snapshot are reset. A region the plugin gained after the
            // snapshot keeps its current values.
            foreach (RegionMapping rm in snap.Regions)
            {
                _plugin.SimuLight.SetRegion(rm.TargetId, rm.RX, rm.RY, rm.RW, rm.RH);
            }

            // Restore the design + placement state.
            _plugin.Settings.Groups = snap.Groups;
            // The snapshot's lists are assigned as they are. PushUndo built them as separate
            // copies and the snapshot has just been popped, so nothing else holds them.
            _plugin.Settings.Placements = snap.Placements;
            // Restore the bar fan setting too.
            if (snap.BarFan.HasValue && _plugin.Settings.Immersion != null)
            {
                // BarFan is restored only when the snapshot held a value and Immersion exists now.
                // Otherwise the current setting stays.
                _plugin.Settings.Immersion.BarFan = snap.BarFan.Value;
            }
            // All three stores are persisted because one snapshot can differ in any of them.
            _plugin.PersistRegions();
            _plugin.PersistGroups();
            _plugin.PersistPlacements();
            _armedGroupId = null; // don't leave a group armed after a restore
            RefreshZones();
            RefreshGroupVisuals();
            UpdateUndoButton();
            // The status text tells the user how many undo steps remain, for example "(2 more
            // available)".
            MappingHint.Text = _undo.Count > 0
                ? string.Format("Undid last change ({0} more available).", _undo.Count)
                : "Undid last change.";
            // Placement state was restored too, so the placement view is refreshed with the same
            // message.
            RefreshScreenAfterPlacementAction(MappingHint.Text);
        }

        /// <summary>
        /// Ctrl+Z on the settings canvas to undo. Arrow keys nudge the selected zones by one
        /// grid step while Snap is on, otherwise by a small step (Shift for a larger one).
        /// The canvas must have keyboard focus (clicking a zone gives it focus; clicking
        /// empty canvas does too).
        /// </summary>
        private void ZoneCanvas_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Z is checked before the selection test, so undo works even with nothing
            // selected.
            if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                PerformUndo();
                e.Handled = true;
                return;
            }

            // Arrow keys do nothing with an empty selection or while IsTakenOver is false. Any
            // other key returns unhandled so it can reach other controls.
            if (_selectedTargets.Count == 0 || !_plugin.SimuLight.IsTakenOver) return;
            double stepX = 0, stepY = 0;
            switch (e.Key)
            {
                case Key.Left: stepX = -1; break;
                case Key.Right: stepX = 1; break;
                case Key.Up: stepY = -1; break;
                case Key.Down: stepY = 1; break;
                default: return;
            }

            bool fine = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            // Step size: GridStep when Snap is on, whatever Shift is. With Snap off, 0.02 with
            // Shift and 0.004 without. For example, Shift+Left with Snap off asks for a −0.02
            // horizontal move.
            double scale = SnapOn ? GridStep : (fine ? 0.02 : 0.004);
            // Whether the key is auto-repeating is passed on with the delta. The event is marked
            // handled so the arrow keys do not also move keyboard focus.
            NudgeSelected(stepX * scale, stepY * scale, e.IsRepeat);
            e.Handled = true;
        }
    }
}
