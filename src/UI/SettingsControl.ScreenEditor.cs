/*
 * Drives the screen-layout page of the settings panel: clicking, shift-clicking and dragging
 * lights, building and editing named groups of segments, assigning segments to named lights from a
 * per-bar list, and mirroring the four main tuning sliders onto the tour. Selection lives in
 * _selectedTargets, with _screenSelAnchor as the pivot for shift ranges, and the open group editor
 * is tracked only by _screenEditGroupId. Each handler changes _plugin.Settings.Groups, saves it
 * through _plugin, and then redraws the selection bar, editor and layout views so all of them show
 * the same state. The _syncing flags mark updates made by code, so change handlers don't write
 * those values back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using RendaTro.Interop;

namespace RendaTro.UI {
    public partial class SettingsControl : UserControl {
        /// <summary>
        /// Ends a press started on the rail: a drag saves the new placement, while a press that
        /// never moved counts as a click. Returns at once when no press is in progress.
        /// </summary>
        private void ScreenRail_MouseUp(object sender, MouseButtonEventArgs e) {
            if (_screenDragKey == null) return;
            ScreenRailCanvas.ReleaseMouseCapture();
            // The key and the moved flag are copied before the drag state is cleared, so the rest
            // of the method still knows what was pressed.
            var key = _screenDragKey;
            var moved = _screenDragMoved;
            _screenDragKey = null;
            _screenDragIds = null;
            if (moved) {
                _plugin.PersistPlacements();
                // Reports the placement as a whole percentage. For example, a fraction of 0.437
                // gives Math.Round(43.7) = 44, shown as "44% across your view".
                ScreenHint.Text = string.Format("{0} now reads {1}% across your view.", ScreenUnitLabel(key), (int)Math.Round(UnitFraction(key) * 100d));
                RebuildScreenView();
                return;
            }
            // A click without a drag: select the light, and open the editor when it is a named group.
            var unit = BuildPlaceables().FirstOrDefault(u => string.Equals(u.Item1, key, StringComparison.OrdinalIgnoreCase));
            // Matching is case-insensitive, so a key that differs only in case still finds its
            // group and opens the editor.
            var group = _plugin.Settings.Groups.FirstOrDefault(g => string.Equals(g.Id, key, StringComparison.OrdinalIgnoreCase));
            if (group != null) ScreenEditOpen(group.Id);
            // Shift is read from the keyboard when the button is released, not when it was
            // pressed.
            ScreenSelectUnit(key, unit.Item4, (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift);
        }

        // Every segment id, in the order the lights read across the view.
        private List<string> ScreenOrderedTargets() {
            // Each placeable unit is sorted by its fraction and then expanded into its member ids;
            // a unit with no member list stands for its own key. For example, a group at 0.2 with
            // members x and y plus a lone segment z at 0.1 gives [z, x, y].
            return BuildPlaceables()
                .Select(u => new { U = u, F = UnitFraction(u.Item1) })
                .OrderBy(x => x.F)
                .SelectMany(x => (IEnumerable<string>)(x.U.Item4 ?? new List<string> { x.U.Item1 }))
                .ToList();
        }

        /// <summary>
        /// With shift and an anchor, the selection is replaced by the inclusive run between the
        /// anchor and the clicked unit's first id, in reading order. For example, with order
        /// [a,b,c,d,e], anchor b and a click on e, the selection becomes b, c, d, e. A shift-click
        /// doesn't move the anchor, so further shift-clicks pivot on the same light. If either id
        /// is missing from the order, the selection is left as it was.
        /// </summary>
        private void ScreenSelectUnit(string key, List<string> members, bool shift) {
            var ids = members ?? new List<string> { key };
            if (shift && _screenSelAnchor != null) {
                var ordered = ScreenOrderedTargets();
                int from = ordered.IndexOf(_screenSelAnchor);
                int to = ordered.IndexOf(ids[0]);
                if (from >= 0 && to >= 0) {
                    _selectedTargets.Clear();
                    for (int i = Math.Min(from, to); i <= Math.Max(from, to); i++) _selectedTargets.Add(ordered[i]);
                }
            } else {
                // A plain click toggles the whole unit. Members are removed only when every one is
                // already selected; a partly selected group is completed instead.
                if (ids.All(i => _selectedTargets.Contains(i))) {
                    foreach (var id in ids) _selectedTargets.Remove(id);
                } else {
                    foreach (var id in ids) _selectedTargets.Add(id);
                }
                // Only a plain click sets the anchor, and always to the unit's first id.
                _screenSelAnchor = ids[0];
            }
            UpdateSelectedText();
            RefreshScreenSelBar();
            RebuildScreenView();
        }

        private void RefreshScreenSelBar() {
            // Named elements are null until the XAML is loaded, so an early call returns quietly.
            if (ScreenSelText == null) return;
            int count = _selectedTargets.Count;
            if (count == 0) {
                ScreenSelText.Text = "Click a light to select it — shift-click a second to take the whole run between them.";
                ScreenSelActions.Visibility = Visibility.Collapsed;
                return;
            }
            // The count comes from _selectedTargets, while the listed names come from
            // SelectedOrderedIds in its order.
            var ids = SelectedOrderedIds();
            ScreenSelText.Text = count == 1
                ? "1 light selected: " + Label(ids[0])
                : string.Format("{0} lights selected: {1}", count, string.Join(", ", ids.Select(Label)));
            ScreenSelActions.Visibility = Visibility.Visible;
            // Combining needs at least two lights; the other actions in the bar stay usable with
            // one.
            ScreenCombineButton.IsEnabled = count >= 2;
        }

        private string Label(string targetId) {
            ZoneVisual zone;
            // An id with no known zone visual falls back to the raw id; otherwise bar 2, segment 5
            // reads "B2·5".
            if (!_zones.TryGetValue(targetId, out zone)) return targetId;
            return string.Format("B{0}·{1}", zone.Info.BarIndex, zone.Info.SegIndex);
        }

        private void ScreenCombine_Click(object sender, RoutedEventArgs e) {
            // Fewer than two selected segments does nothing. A null result from
            // CreateGroupFromSelection also stops here, before anything is saved.
            if (_selectedTargets.Count < 2) return;
            var g = CreateGroupFromSelection();
            if (g == null) return;
            var name = ScreenGroupNameBox?.Text?.Trim();
            // A typed name replaces the group's name; a blank or whitespace-only box keeps the
            // name the group came with.
            if (!string.IsNullOrEmpty(name)) g.Name = name;
            // A group without a colour gets the first palette entry.
            if (string.IsNullOrEmpty(g.Color)) g.Color = ScreenGroupPalette[0];
            _plugin.PersistGroups();
            // Selection and anchor are cleared so the segments now inside the group don't stay
            // selected, and a later shift-click doesn't pivot on them.
            _selectedTargets.Clear();
            _screenSelAnchor = null;
            if (ScreenGroupNameBox != null) ScreenGroupNameBox.Text = string.Empty;
            ScreenHint.Text = "Combined — \"" + g.Name + "\" now moves and reads as one light.";
            // The editor is opened before the redraws, so it appears with the new group already
            // loaded.
            ScreenEditOpen(g.Id);
            UpdateSelectedText();
            RefreshScreenSelBar();
            RebuildScreenView();
        }

        private void ScreenFlash_Click(object sender, RoutedEventArgs e) {
            var ids = SelectedOrderedIds();
            // Does nothing when no segment is selected. The ids go out in reading order, and the
            // hint lists them in the same order.
            if (ids.Count == 0) return;
            _plugin.SimuLight.IdentifySegments(ids);
            ScreenHint.Text = string.Join(", ", ids.Select(Label)) + " lit on your rig.";
        }

        private void ScreenClear_Click(object sender, RoutedEventArgs e) {
            _selectedTargets.Clear();
            _screenSelAnchor = null;
            UpdateSelectedText();
            RefreshScreenSelBar();
            RebuildScreenView();
        }

        /// <summary>
        /// Builds one row per segment under a header per bar. Bars are ordered by bar index and
        /// rows by segment index, whatever their placement on the layout.
        /// </summary>
        private void RebuildScreenLightsList() {
            if (ScreenLightsList == null) return;
            ScreenLightsList.Children.Clear();
            var regions = _zones.Values.Select(z => z.Info).OrderBy(r => r.EffectIndex).ToList();
            if (regions.Count == 0) return;
            // The flag makes ScreenZone_Changed ignore any selection change raised while the boxes
            // are filled. The finally clears it even if a resource lookup throws.
            _syncingScreenList = true;
            try {
                foreach (var bar in regions.GroupBy(r => r.BarIndex).OrderBy(g => g.Key)) {
                    var header = new TextBlock {
                        Text = string.Format("BAR {0}", bar.Key),
                        FontWeight = FontWeights.SemiBold,
                        FontSize = 12,
                        Foreground = (Brush)FindResource("RafLabel"),
                        Margin = new Thickness(0, 8, 0, 4)
                    };
                    ScreenLightsList.Children.Add(header);
                    foreach (var r in bar.OrderBy(x => x.SegIndex)) {
                        var group = GroupOf(r.TargetId);
                        var row = new Grid { Margin = new Thickness(0, 0, 0, 3) };
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                        var name = new TextBlock {
                            Text = string.Format("B{0}·{1}", r.BarIndex, r.SegIndex) + (group != null ? "  —  " + group.Name : string.Empty),
                            VerticalAlignment = VerticalAlignment.Center,
                            Foreground = (Brush)FindResource("RafTextDim")
                        };
                        Grid.SetColumn(name, 0);
                        row.Children.Add(name);

                        var reads = new TextBlock {
                            Text = string.Format("reads {0}% across", (int)Math.Round(UnitFraction(group?.Id ?? r.TargetId) * 100d)),
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 12, 0),
                            FontFamily = new FontFamily("Consolas"),
                            FontSize = 12,
                            Foreground = (Brush)FindResource("RafLabel")
                        };
                        Grid.SetColumn(reads, 1);
                        row.Children.Add(reads);

                        var zone = new ComboBox {
                            Width = 150,
                            Tag = r.TargetId,
                            VerticalAlignment = VerticalAlignment.Center,
                            ToolTip = "Put this segment into a named light. Segments sharing a name move, aim and read together."
                        };
                        zone.Items.Add(ScreenZoneNone);
                        foreach (var z in ScreenZoneNames) zone.Items.Add(z);
                        // A group name missing from the preset list is added to this box, so that
                        // SelectedItem has a matching item to show.
                        if (group != null && !zone.Items.Contains(group.Name)) zone.Items.Add(group.Name);
                        zone.SelectedItem = group?.Name ?? ScreenZoneNone;
                        zone.SelectionChanged += ScreenZone_Changed;
                        Grid.SetColumn(zone, 2);
                        row.Children.Add(zone);

                        ScreenLightsList.Children.Add(row);
                    }
                }
            } finally { _syncingScreenList = false; }
        }

        /// <summary>
        /// Moves one segment into the light named in its row, or makes it stand alone when the none
        /// entry is picked.
        /// </summary>
        private void ScreenZone_Changed(object sender, SelectionChangedEventArgs e) {
            if (_syncingScreenList) return;
            var box = sender as ComboBox;
            var targetId = box?.Tag as string;
            if (targetId == null) return;
            var zone = box.SelectedItem as string;
            // The undo snapshot is taken before any group is changed.
            PushUndo();
            // The segment is first taken out of every group, which keeps the rule that a segment
            // belongs to one light only. Groups left empty, or with a null member list, are then
            // dropped.
            foreach (var grp in _plugin.Settings.Groups)
                grp.Members?.RemoveAll(m => string.Equals(m, targetId, StringComparison.OrdinalIgnoreCase));
            _plugin.Settings.Groups.RemoveAll(grp => grp.Members == null || grp.Members.Count == 0);
            if (!string.IsNullOrEmpty(zone) && !string.Equals(zone, ScreenZoneNone, StringComparison.Ordinal)) {
                // The name match is case-insensitive, so "Dash" and "dash" join the same group.
                var g = _plugin.Settings.Groups.FirstOrDefault(x => string.Equals(x.Name, zone, StringComparison.OrdinalIgnoreCase));
                if (g == null) {
                    g = new SegmentGroup {
                        Id = Guid.NewGuid().ToString("N"),
                        Name = zone,
                        Order = NextOrder(),
                        Color = ScreenGroupPalette[_plugin.Settings.Groups.Count % ScreenGroupPalette.Length],
                        Members = new List<string>()
                    };
                    _plugin.Settings.Groups.Add(g);
                }
                // Guards a found group whose member list is null.
                if (g.Members == null) g.Members = new List<string>();
                g.Members.Add(targetId);
                ScreenHint.Text = Label(targetId) + " answers to \"" + zone + "\".";
            } else {
                ScreenHint.Text = Label(targetId) + " reads on its own again.";
            }
            _plugin.PersistGroups();
            RefreshGroupVisuals();
            RefreshScreenEditor();
            RebuildScreenView();
            // The list is rebuilt last, which replaces the box that raised this event.
            RebuildScreenLightsList();
        }

        private static Color ScreenSwatchColor(string hex) {
            // A palette string that ColorConverter can't parse shows as gray instead of throwing.
            try { return (Color)ColorConverter.ConvertFromString(hex); } catch { return Colors.Gray; }
        }

        private SegmentGroup ScreenEditGroup() {
            if (_screenEditGroupId == null) return null;
            // The Id is compared with ==, so the match is exact and case-sensitive, unlike the
            // lookups elsewhere. Returns null when nothing is open or the group has since been
            // removed.
            return _plugin.Settings.Groups.FirstOrDefault(g => g.Id == _screenEditGroupId);
        }

        private void ScreenEditOpen(string groupId) {
            _screenEditGroupId = groupId;
            RefreshScreenEditor();
        }

        private void RefreshScreenEditor() {
            if (ScreenEditor == null) return;
            var g = ScreenEditGroup();
            if (g == null) {
                ScreenEditor.Visibility = Visibility.Collapsed;
                // Clearing a stale id stops later refreshes from looking it up again.
                _screenEditGroupId = null;
                return;
            }
            ScreenEditor.Visibility = Visibility.Visible;
            ScreenEditTitle.Text = "EDITING — " + (g.Name ?? string.Empty).ToUpperInvariant();
            // The guard stops ScreenEditName_Changed and ScreenGroupFlag_Changed from writing back
            // the values being loaded into the controls.
            _syncingScreenEditor = true;
            try {
                ScreenEditNameBox.Text = g.Name ?? string.Empty;
                ScreenUniformToggle.IsChecked = g.Uniform;
                ScreenInteriorToggle.IsChecked = g.Interior;
            } finally { _syncingScreenEditor = false; }

            // Swatches are rebuilt on every refresh. The current colour is marked with a 2-pixel
            // border in a different brush; the others get 1 pixel.
            ScreenEditColors.Children.Clear();
            foreach (var hex in ScreenGroupPalette) {
                var current = string.Equals(g.Color, hex, StringComparison.OrdinalIgnoreCase);
                var swatch = new Border {
                    Width = 24,
                    Height = 24,
                    Margin = new Thickness(0, 0, 6, 0),
                    Cursor = Cursors.Hand,
                    Tag = hex,
                    Background = new SolidColorBrush(ScreenSwatchColor(hex)),
                    BorderThickness = new Thickness(current ? 2 : 1),
                    BorderBrush = current ? (Brush)FindResource("RafDay") : (Brush)FindResource("RafBorder"),
                    ToolTip = "Use this colour for the light on the layout views."
                };
                swatch.MouseLeftButtonUp += ScreenEditColor_Click;
                ScreenEditColors.Children.Add(swatch);
            }

            ScreenEditMembers.Children.Clear();
            // Loops over a copy of the member list, and a group with no list shows no chips.
            foreach (var id in (g.Members ?? new List<string>()).ToList()) {
                var chip = new Border {
                    Margin = new Thickness(0, 0, 6, 6),
                    Padding = new Thickness(8, 3, 5, 3),
                    Background = (Brush)FindResource("RafVoid"),
                    BorderBrush = (Brush)FindResource("RafBorder"),
                    BorderThickness = new Thickness(1)
                };
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                content.Children.Add(new TextBlock {
                    Text = Label(id),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)FindResource("RafTextDim")
                });
                var remove = new TextBlock {
                    Text = "  ×",
                    Cursor = Cursors.Hand,
                    Tag = id,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)FindResource("RafLabel"),
                    ToolTip = "Take this light back out of the group."
                };
                remove.MouseLeftButtonUp += ScreenEditRemoveMember_Click;
                content.Children.Add(remove);
                chip.Child = content;
                ScreenEditMembers.Children.Add(chip);
            }

            // The add chip offers only selected segments that aren't already members, compared
            // case-insensitively and listed in reading order.
            if (_selectedTargets.Count > 0) {
                var addable = SelectedOrderedIds()
                    .Where(i => !(g.Members ?? new List<string>()).Contains(i, StringComparer.OrdinalIgnoreCase))
                    .ToList();
                if (addable.Count > 0) {
                    var add = new Border {
                        Margin = new Thickness(0, 0, 6, 6),
                        Padding = new Thickness(8, 3, 8, 3),
                        Cursor = Cursors.Hand,
                        BorderBrush = (Brush)FindResource("RafAccent"),
                        BorderThickness = new Thickness(1),
                        Background = Brushes.Transparent,
                        Child = new TextBlock {
                            Text = "+ add " + string.Join(", ", addable.Select(Label)),
                            Foreground = (Brush)FindResource("RafAccent")
                        }
                    };
                    add.MouseLeftButtonUp += ScreenEditAddMembers_Click;
                    ScreenEditMembers.Children.Add(add);
                }
            }
        }

        /// <summary>
        /// Renames on every keystroke and saves each time. Blank or whitespace-only text is saved
        /// as "Unnamed", and other text is trimmed.
        /// </summary>
        private void ScreenEditName_Changed(object sender, TextChangedEventArgs e) {
            if (_syncingScreenEditor) return;
            var g = ScreenEditGroup();
            if (g == null) return;
            g.Name = string.IsNullOrWhiteSpace(ScreenEditNameBox.Text) ? "Unnamed" : ScreenEditNameBox.Text.Trim();
            ScreenEditTitle.Text = "EDITING — " + g.Name.ToUpperInvariant();
            _plugin.PersistGroups();
            RebuildScreenView();
        }

        private void ScreenEditColor_Click(object sender, MouseButtonEventArgs e) {
            var g = ScreenEditGroup();
            // The swatch Tag holds the palette string. The editor is rebuilt so that the border
            // mark moves to the chosen swatch.
            var hex = (sender as FrameworkElement)?.Tag as string;
            if (g == null || hex == null) return;
            g.Color = hex;
            _plugin.PersistGroups();
            RefreshScreenEditor();
            RefreshGroupVisuals();
            RebuildScreenView();
        }

        private void ScreenEditRemoveMember_Click(object sender, MouseButtonEventArgs e) {
            var g = ScreenEditGroup();
            if (g == null) return;
            var id = (sender as FrameworkElement)?.Tag as string;
            if (id == null) return;
            g.Members?.RemoveAll(m => string.Equals(m, id, StringComparison.OrdinalIgnoreCase));
            // Removing the last member deletes the group and clears the editor id, so
            // RefreshScreenEditor below hides the editor.
            if (g.Members == null || g.Members.Count == 0) {
                _plugin.Settings.Groups.RemoveAll(x => x.Id == g.Id);
                _screenEditGroupId = null;
                ScreenHint.Text = "Last light removed — that name is gone.";
            }
            _plugin.PersistGroups();
            RefreshScreenEditor();
            RefreshGroupVisuals();
            RebuildScreenView();
        }

        private void ScreenEditAddMembers_Click(object sender, MouseButtonEventArgs e) {
            var g = ScreenEditGroup();
            if (g == null) return;
            // Recomputed at click time from the current selection, by the same rule that built the
            // add chip.
            var addable = SelectedOrderedIds()
                .Where(i => !(g.Members ?? new List<string>()).Contains(i, StringComparer.OrdinalIgnoreCase))
                .ToList();
            if (addable.Count == 0) return;
            // A segment belongs to one light only: take the added ones out of every other group.
            foreach (var other in _plugin.Settings.Groups.Where(x => x.Id != g.Id))
                other.Members?.RemoveAll(m => addable.Contains(m, StringComparer.OrdinalIgnoreCase));
            // Other groups that this empties are dropped, while the edited group is always kept.
            _plugin.Settings.Groups.RemoveAll(x => x.Id != g.Id && (x.Members == null || x.Members.Count == 0));
            if (g.Members == null) g.Members = new List<string>();
            g.Members.AddRange(addable);
            // The selection is cleared because those segments now belong to this group.
            _selectedTargets.Clear();
            _screenSelAnchor = null;
            _plugin.PersistGroups();
            UpdateSelectedText();
            RefreshScreenSelBar();
            RefreshScreenEditor();
            RefreshGroupVisuals();
            RebuildScreenView();
        }

        private void ScreenGroupFlag_Changed(object sender, RoutedEventArgs e) {
            if (_syncingScreenEditor) return;
            var g = ScreenEditGroup();
            if (g == null) return;
            // Both flags are written from their toggles, whichever one fired; a null toggle state
            // counts as false. After saving, the plugin's uniform and interior sets are refreshed.
            g.Uniform = ScreenUniformToggle.IsChecked.GetValueOrDefault();
            g.Interior = ScreenInteriorToggle.IsChecked.GetValueOrDefault();
            _plugin.PersistGroups();
            _plugin.UpdateUniformGroups();
            _plugin.UpdateInteriorGroups();
        }

        private void ScreenEditFlash_Click(object sender, RoutedEventArgs e) {
            var g = ScreenEditGroup();
            // Does nothing when no group is open or it has no member list.
            if (g?.Members == null) return;
            _plugin.SimuLight.IdentifySegments(g.Members);
            ScreenHint.Text = g.Name + " lit on your rig.";
        }

        private void ScreenEditSplit_Click(object sender, RoutedEventArgs e) {
            var g = ScreenEditGroup();
            if (g == null) return;
            // Only the group record is removed. Its segments are not put in any other group, so
            // each one reads alone.
            _plugin.Settings.Groups.RemoveAll(x => x.Id == g.Id);
            _screenEditGroupId = null;
            _plugin.PersistGroups();
            ScreenHint.Text = "Split apart — those segments read on their own again.";
            RefreshScreenEditor();
            RefreshGroupVisuals();
            RebuildScreenView();
        }

        private void ScreenEditDone_Click(object sender, RoutedEventArgs e) {
            // Closes the editor and leaves the group unchanged.
            _screenEditGroupId = null;
            RefreshScreenEditor();
        }

        /// <summary>
        /// Copies the four main sliders onto their tour counterparts, each pair only when both
        /// controls exist. _syncingTourEss stays raised while the values are copied.
        /// </summary>
        private void SyncTourEssFromEss() {
            _syncingTourEss = true;
            if (TourEssB != null && EssBrightnessSlider != null) TourEssB.Value = EssBrightnessSlider.Value;
            if (TourEssR != null && EssRichnessSlider != null) TourEssR.Value = EssRichnessSlider.Value;
            if (TourEssS != null && EssSensitivitySlider != null) TourEssS.Value = EssSensitivitySlider.Value;
            if (TourEssM != null && EssSmoothingSlider != null) TourEssM.Value = EssSmoothingSlider.Value;
            _syncingTourEss = false;
            // The value labels are updated once, after all four sliders have been copied.
            UpdateTourEssValueLabels();
        }

        private void UpdateTourEssValueLabels() {
            // Each tour slider is paired with its value label through Dial.Show.
            Dial.Show(TourEssBValue, TourEssB);
            Dial.Show(TourEssRValue, TourEssR);
            Dial.Show(TourEssSValue, TourEssS);
            Dial.Show(TourEssMValue, TourEssM);
        }
    }
}
