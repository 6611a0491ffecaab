/*
 * Manages lighting groups in the settings control: it draws a bounding box and name label over the
 * preview canvas for each group, builds one card per group in the groups panel, and turns clicks
 * on preview zones into selections or, while a group is armed, into membership changes. The
 * methods share state: `_zones` is keyed by target id, and `_selectedTargets`, `_armedGroupId` and
 * `_lastClicked` carry the current selection, the armed group and the range anchor from one
 * handler to the next. Every group edit here calls `PushUndo` before changing
 * `_plugin.Settings.Groups` and then persists the groups. `RefreshGroupVisuals` recolours zones,
 * then rebuilds overlays, cards and pucks, so all views follow the saved settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RendaTro.Interop;
using SimHub.Plugins.Styles;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        // --------------------------------------------------------------- layout

        private void PositionGroupOverlays()
        {
            // Positions are computed in canvas pixels, so the overlays can't be placed before the
            // canvas has a size; until then they keep their previous positions.
            if (_canvasW <= 0 || _canvasH <= 0) return;
            foreach (var o in _groupOverlays)
            {
                var g = _plugin.Settings.Groups.FirstOrDefault(gr => gr.Id == o.Id);
                // Seeding l/t with 1 and r/b with 0 lets the first member replace them, given
                // member rectangles in the 0..1 range implied by scaling with the canvas size. For
                // example, members at RX 0.1 RW 0.2 and RX 0.5 RW 0.1 give l 0.1 and r 0.6; on a
                // 500px canvas that is x 48 and width 254.
                double l = 1, t = 1, r = 0, b = 0;
                bool any = false;
                if (g != null)
                    foreach (var id in g.Members ?? Enumerable.Empty<string>())
                    {
                        ZoneVisual z;
                        // Member ids with no zone on the preview are skipped, so they neither
                        // stretch the box nor count toward making it visible.
                        if (!_zones.TryGetValue(id, out z)) continue;
                        any = true;
                        l = Math.Min(l, z.Info.RX);
                        t = Math.Min(t, z.Info.RY);
                        r = Math.Max(r, z.Info.RX + z.Info.RW);
                        b = Math.Max(b, z.Info.RY + z.Info.RH);
                    }
                // A group with no matching group record or no visible members hides its box and
                // label, rather than drawing the inverted seed rectangle.
                if (!any) { o.Box.Visibility = Visibility.Collapsed; o.Name.Visibility = Visibility.Collapsed; continue; }

                o.Box.Visibility = Visibility.Visible; o.Name.Visibility = Visibility.Visible;
                // The box sits 2px outside the members on every side, which is why 4 is added to
                // the size; Max(1, …) keeps the size positive.
                var x = l * _canvasW - 2;
                var y = t * _canvasH - 2;
                o.Box.Width = Math.Max(1, (r - l) * _canvasW + 4);
                o.Box.Height = Math.Max(1, (b - t) * _canvasH + 4);
                Canvas.SetLeft(o.Box, x); Canvas.SetTop(o.Box, y);
                // The label sits 13px above the box, clamped at 0 so a box touching the top edge
                // still has its label on the canvas, over the box.
                Canvas.SetLeft(o.Name, x + 2); Canvas.SetTop(o.Name, Math.Max(0, y - 13));
            }
        }

        // -------------------------------------------------------- groups panel

        private void RebuildGroupCards()
        {
            // Cards are recreated from scratch on every call, so per-card state such as a
            // half-typed name is lost on rebuild.
            GroupsList.Children.Clear();

            // Until the device is taken over, only a hint is shown. The arm banner is still
            // updated on every exit path.
            if (!_plugin.SimuLight.IsTakenOver)
            {
                GroupsList.Children.Add(HintText("Enable the plugin to manage groups."));
                UpdateArmBanner();
                return;
            }

            // Cards follow the Order field, the same ordering that ReorderGroup swaps.
            var all = _plugin.Settings.Groups.OrderBy(g => g.Order).ToList();
            if (all.Count == 0)
            {
                GroupsList.Children.Add(HintText("No groups yet. Select lights on the preview (drag a box around them, or Ctrl/Shift+click), then click “New group” — or right-click a light."));
                UpdateArmBanner();
                return;
            }

            // The colour map is built once and shared by all cards.
            var colorMap = BuildColorMap();
            foreach (var g in all)
                GroupsList.Children.Add(BuildGroupCard(g, colorMap));
            UpdateArmBanner();
        }

        /// <summary>
        /// Shared style for the panel's placeholder messages.
        /// </summary>
        private static TextBlock HintText(string text) => new TextBlock
        {
            Text = text, Opacity = 0.7, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 4, 2, 4)
        };

        private FrameworkElement BuildGroupCard(SegmentGroup g, Dictionary<string, System.Windows.Media.Color> map)
        {
            // An armed card gets a green 2px border and a "Done" button in place of "Add lights".
            bool armed = g.Id == _armedGroupId;

            System.Windows.Media.Color c;
            // The swatch prefers the map's colour for the first member id, so it matches the
            // preview. Otherwise it parses the stored group colour, with gray as the default.
            var col = (g.Members?.Count > 0 && map.TryGetValue(g.Members[0], out c)) ? c : ParseColorOrDefault(g.Color, System.Windows.Media.Colors.Gray);

            // colour swatch (opens the colour palette)
            var swatch = new Rectangle
            {
                Width = 18, Height = 18, Fill = new SolidColorBrush(col),
                Stroke = new SolidColorBrush(Color.FromRgb(233, 235, 240)), StrokeThickness = 1,
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                Tag = g.Id, ToolTip = "Click to change colour"
            };
            // Each card control carries the group id in Tag; the handlers look the group up by
            // that id instead of holding a reference.
            swatch.MouseLeftButtonUp += GroupSwatch_Click;

            // rename box (editable in place; commits on Enter or when focus leaves)
            var name = new TextBox
            {
                Text = g.Name ?? string.Empty, MinWidth = 110, MaxWidth = 150,
                Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center, Tag = g.Id,
                Background = new SolidColorBrush(Color.FromRgb(42, 42, 42)),
                Foreground = new SolidColorBrush(Color.FromRgb(233, 235, 240)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85))
            };
            // Enter and focus loss both commit. CommitGroupName ignores unchanged text, so a
            // second commit adds no undo step.
            name.LostFocus += GroupName_Commit;
            name.KeyDown += GroupName_KeyDown;

            // segments summary
            var memberTags = (g.Members ?? new List<string>())
                .Select(m => { ZoneVisual z; return _zones.TryGetValue(m, out z) ? $"B{z.Info.BarIndex}·{z.Info.SegIndex}" : null; })
                .Where(s => s != null).ToList();
            // Tags read like "B2·3" (bar 2, segment 3). Members without a zone are dropped, so a
            // group whose ids all miss shows the "no lights" prompt.
            var segText = new TextBlock
            {
                Text = memberTags.Count > 0 ? string.Join("  ", memberTags) : "(no lights — click “Add lights”)",
                Foreground = new SolidColorBrush(Color.FromRgb(233, 235, 240)), Opacity = 0.85,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 8, 0)
            };

            // action buttons
            var editBtn = MiniButton(armed ? "Done" : "Add lights", g.Id, EditMembers_Click);
            // Green fill marks the button that ends member editing.
            if (armed)
            {
                editBtn.Background = new SolidColorBrush(Color.FromRgb(61, 110, 61));
                editBtn.Foreground = new SolidColorBrush(Color.FromRgb(233, 235, 240));
            }

            // per-group options (not shown)
            var uniformCheck = new CheckBox
            {
                Content = "Uniform", IsChecked = g.Uniform,
                Foreground = new SolidColorBrush(Color.FromRgb(233, 235, 240)),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 3, 0),
                Tag = g.Id,
                ToolTip = "Show one averaged colour across all of this group's segments (good for a continuous bar).",
                Visibility = Visibility.Collapsed
            };
            // Checked and Unchecked share one handler, which reads IsChecked instead of the event
            // kind.
            uniformCheck.Checked += GroupUniform_Changed; uniformCheck.Unchecked += GroupUniform_Changed;

            // Like the Uniform box, this stays collapsed but keeps its handlers wired.
            var interiorCheck = new CheckBox
            {
                Content = "Interior", IsChecked = g.Interior,
                Foreground = new SolidColorBrush(Color.FromRgb(233, 235, 240)),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 3, 0),
                Tag = g.Id,
                ToolTip = "Cockpit-ambient layer: this group glows with the overall scene mood (a calm, slow whole-screen average) instead of tracking its own zone or direction. Leave off for screen-matched exterior lights.",
                Visibility = Visibility.Collapsed
            };
            interiorCheck.Checked += GroupInterior_Changed; interiorCheck.Unchecked += GroupInterior_Changed;

            // Right-aligned action strip: options, edit, flash, move up, move down, remove.
            var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            right.Children.Add(interiorCheck);
            right.Children.Add(uniformCheck);
            right.Children.Add(editBtn);
            right.Children.Add(MiniButton("Flash", g.Id, GroupRowFlash_Click));
            right.Children.Add(MiniButton("▲", g.Id, GroupUp_Click));
            right.Children.Add(MiniButton("▼", g.Id, GroupDown_Click));
            right.Children.Add(MiniButton("✕", g.Id, GroupRowUngroup_Click));

            // Swatch, name and actions size to content; the star column gives the summary the
            // remaining width, where the ellipsis trims it.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(swatch, 0); Grid.SetColumn(name, 1); Grid.SetColumn(segText, 2); Grid.SetColumn(right, 3);
            grid.Children.Add(swatch); grid.Children.Add(name); grid.Children.Add(segText); grid.Children.Add(right);

            // The border colour and thickness distinguish the armed card.
            return new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(36, 36, 36)),
                BorderBrush = armed ? new SolidColorBrush(Color.FromRgb(92, 184, 92)) : new SolidColorBrush(Color.FromRgb(68, 68, 68)),
                BorderThickness = new Thickness(armed ? 2 : 1),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 6),
                Child = grid
            };
        }

        /// <summary>
        /// Every mini button stores the group id in Tag, so one handler serves all cards.
        /// </summary>
        private Button MiniButton(string content, string id, RoutedEventHandler handler)
        {
            var b = new Button
            {
                Content = content, Tag = id, Margin = new Thickness(3, 0, 0, 0),
                Padding = new Thickness(6, 1, 6, 1), MinWidth = 24
            };
            b.Click += handler;
            return b;
        }

        /// <summary>
        /// The banner hides when nothing is armed, or when the armed id no longer matches any
        /// group.
        /// </summary>
        private void UpdateArmBanner()
        {
            if (_armedGroupId == null) { ArmBanner.Visibility = Visibility.Collapsed; return; }
            var g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == _armedGroupId);
            if (g == null) { ArmBanner.Visibility = Visibility.Collapsed; return; }
            ArmBanner.Visibility = Visibility.Visible;
            ArmBanner.Text = $"Editing “{g.Name}” — click lights on the preview to add/remove them. Click “Done” on the card when finished.";
        }

        // --- card event handlers

        private void GroupSwatch_Click(object sender, MouseButtonEventArgs e)
        {
            // Ignores senders without a string Tag.
            if (!(sender is FrameworkElement fe) || !(fe.Tag is string id)) return;
            var g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == id);
            if (g == null) return;
            // Undo is pushed inside the callback, when a colour is applied, not when the palette
            // opens.
            ShowColorPalettePopup(fe, g.Color, hex =>
            {
                PushUndo(); g.Color = hex; _plugin.PersistGroups(); RefreshGroupVisuals();
            });
        }

        private void GroupName_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return commits from the keyboard; clearing focus ends editing.
            if (e.Key == Key.Return && sender is TextBox tb)
            {
                CommitGroupName(tb);
                Keyboard.ClearFocus();
            }
        }

        private void GroupName_Commit(object sender, RoutedEventArgs e)
        {
            // Commit on focus loss.
            if (sender is TextBox tb) CommitGroupName(tb);
        }

        private void CommitGroupName(TextBox tb)
        {
            if (!(tb.Tag is string id)) return;
            var g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == id);
            // An unknown id or unchanged text returns early, so no undo step or save happens.
            if (g == null || g.Name == tb.Text) return;
            PushUndo();
            g.Name = tb.Text;
            _plugin.PersistGroups();
            // Only overlays are rebuilt; cards are not, so the TextBox that raised the event stays
            // in place.
            RebuildGroupOverlays();   // name shows on the bounding box
        }

        private void EditMembers_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe) || !(fe.Tag is string id)) return;
            // Clicking the armed group's button disarms it; clicking another group's button moves
            // the arm to that group.
            _armedGroupId = (_armedGroupId == id) ? null : id;
            if (_armedGroupId != null)
            {
                var g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == _armedGroupId);
                // Arming selects the current members without flashing the device.
                if (g != null) SelectMembers(g.Members, flashOnDevice: false);   // show current members as selection
            }
            // Rebuilding the cards also updates the arm banner and the Done/Add label.
            RebuildGroupCards();
        }

        private void GroupUp_Click(object sender, RoutedEventArgs e) => ReorderGroup(sender, -1);
        private void GroupDown_Click(object sender, RoutedEventArgs e) => ReorderGroup(sender, +1);

        /// <summary>
        /// Swaps a group with its neighbour in display order; dir is -1 for up and +1 for down.
        /// </summary>
        private void ReorderGroup(object sender, int dir)
        {
            if (!(sender is FrameworkElement fe) || !(fe.Tag is string id)) return;
            var ordered = _plugin.Settings.Groups.OrderBy(g => g.Order).ToList();
            int i = ordered.FindIndex(g => g.Id == id);
            int j = i + dir;
            // Moving the first group up, the last group down, or an unknown id does nothing and
            // records no undo.
            if (i < 0 || j < 0 || j >= ordered.Count) return;

            PushUndo();
            // Orders are normalised to 0..n-1 before swapping, so gaps or duplicates don't break
            // the swap. For example, Orders 5,5,9 become 0,1,2, and moving the second group down
            // gives 0,2,1.
            for (int k = 0; k < ordered.Count; k++) ordered[k].Order = k;   // normalise
            int t = ordered[i].Order; ordered[i].Order = ordered[j].Order; ordered[j].Order = t;
            _plugin.PersistGroups();
            RefreshGroupVisuals();
        }

        private void GroupRowFlash_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe) || !(fe.Tag is string id)) return;
            var g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == id);
            // Only flashes the members on the device; the preview selection is unchanged.
            if (g != null) _plugin.SimuLight.IdentifySegments(g.Members);
        }

        private void GroupUniform_Changed(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox cb) || !(cb.Tag is string id)) return;
            var g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == id);
            // A null (indeterminate) IsChecked counts as off.
            bool on = cb.IsChecked == true;
            // When the value doesn't change, there is no undo step and no save. Nothing is
            // refreshed, since the flag has no preview visual here.
            if (g == null || g.Uniform == on) return;
            PushUndo();
            g.Uniform = on;
            _plugin.PersistGroups();
        }

        private void GroupInterior_Changed(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox cb) || !(cb.Tag is string id)) return;
            var g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == id);
            bool on = cb.IsChecked == true;
            // Same no-change guard as Uniform.
            if (g == null || g.Interior == on) return;
            PushUndo();
            g.Interior = on;
            _plugin.PersistGroups();
        }

        private void GroupRowUngroup_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe) || !(fe.Tag is string id)) return;
            // The group is disarmed before removal, so the banner and cards don't point at a group
            // that is gone.
            if (_armedGroupId == id) _armedGroupId = null;
            PushUndo();
            // RemoveAll drops every group carrying this id.
            _plugin.Settings.Groups.RemoveAll(g => g.Id == id);
            _plugin.PersistGroups();
            RefreshGroupVisuals();
        }

        // ------------------------------------------------------ groups

        private void RefreshGroupVisuals()
        {
            // Colours are applied first, then each view is rebuilt from the saved groups.
            ApplyGroupColors();
            RebuildGroupOverlays();
            RebuildGroupCards();
            RebuildPucks();
        }

        // ------------------------------------------------------ interaction

        private void Zone_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A zone's Tag is its target id.
            if (!(sender is FrameworkElement fe) || !(fe.Tag is string id)) return;

            // Group-edit mode: a click toggles membership in the armed group.
            if (_armedGroupId != null)
            {
                // While a group is armed, modifiers are ignored and no drag starts; each click
                // adds or removes one light.
                ToggleMembership(_armedGroupId, id);
                _lastClicked = id;
                e.Handled = true;
                return;
            }

            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            // Shift needs an anchor from an earlier click. Without one, the click falls through to
            // the Ctrl or plain-click handling.
            if (shift && _lastClicked != null)
            {
                SelectRange(_lastClicked, id);
                _lastClicked = id;
                e.Handled = true;
                return;
            }
            if (ctrl)
            {
                // If Remove returns false the id was absent, so it is added, which toggles it.
                if (!_selectedTargets.Remove(id)) _selectedTargets.Add(id);
                _lastClicked = id;
                ApplySelectionStyles();
                UpdateSelectedText();
                // Only a non-empty selection is flashed, so deselecting the last item sends
                // nothing.
                if (_selectedTargets.Count > 0) _plugin.SimuLight.IdentifySegments(_selectedTargets);
                e.Handled = true;
                return;
            }

            // Plain click: select this item. If it belongs to a group, select the whole group and
            // flash it on the device — that's the common "select a bar" action — then start a drag.
            var owning = GroupOf(id);
            // A plain click replaces the selection with the owning group's members, or with the
            // single zone if it has no group.
            SelectMembers(owning == null ? (IEnumerable<string>)new[] { id } : owning.Members, flashOnDevice: true);
            _lastClicked = id;

            // The drag starts after the selection is set.
            StartDrag(id, false, e);
            e.Handled = true;
        }

        private void SelectRange(string a, string b)
        {
            var ordered = _zones.Values.Select(z => z.Info)
                .OrderBy(r => r.EffectIndex).ToList();
            // Ids are matched case-insensitively by position in EffectIndex order across all
            // zones.
            int ia = ordered.FindIndex(r => string.Equals(r.TargetId, a, StringComparison.OrdinalIgnoreCase));
            int ib = ordered.FindIndex(r => string.Equals(r.TargetId, b, StringComparison.OrdinalIgnoreCase));
            // If either end is not a known zone, the selection is left unchanged.
            if (ia < 0 || ib < 0) return;
            // Click order doesn't matter: an anchor at position 4 and a click at 1 select
            // positions 1 through 4.
            int lo = Math.Min(ia, ib), hi = Math.Max(ia, ib);
            // The range replaces the current selection instead of extending it.
            _selectedTargets.Clear();
            for (int i = lo; i <= hi; i++) _selectedTargets.Add(ordered[i].TargetId);
            ApplySelectionStyles();
            UpdateSelectedText();
            _plugin.SimuLight.IdentifySegments(_selectedTargets);
        }

        private void SelectMembers(IEnumerable<string> ids, bool flashOnDevice)
        {
            // Ids with no zone are filtered out, so a group's stale members are never selected.
            _selectedTargets.Clear();
            foreach (var id in ids ?? Enumerable.Empty<string>())
                if (_zones.ContainsKey(id)) _selectedTargets.Add(id);
            // Flashing is optional; arming a group uses false so the device stays quiet.
            if (flashOnDevice && _selectedTargets.Count > 0) _plugin.SimuLight.IdentifySegments(_selectedTargets);
            ApplySelectionStyles();
            UpdateSelectedText();
        }

        private void ApplySelectionStyles()
        {
            // The resize grip shows only when exactly one zone is selected.
            bool single = _selectedTargets.Count == 1;
            foreach (var kv in _zones)
            {
                bool selected = _selectedTargets.Contains(kv.Key);
                var v = kv.Value;
                v.Body.StrokeThickness = selected ? 3 : 1.5;
                v.Grip.Visibility = (selected && single) ? Visibility.Visible : Visibility.Collapsed;
                // Selected zones move to z-index 100, above unselected ones, with the grip and
                // label one step above their body.
                int z = selected ? 100 : 0;
                Panel.SetZIndex(v.Body, z); Panel.SetZIndex(v.Grip, z + 1); Panel.SetZIndex(v.Label, z + 1);
            }
        }

        private void FlashButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedTargets.Count > 0)
                _plugin.SimuLight.IdentifySegments(_selectedTargets);
        }

        private void TestPatternToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Test pattern and live output are kept apart: enabling one forces live off.
            _plugin.TestPatternActive = TestPatternToggle.IsChecked == true;
            if (_plugin.TestPatternActive)
            {
                // Guarantee live is off so the test pattern and live don't interleave.
                LiveToggle.IsChecked = false; _plugin.LiveActive = false;
            }
            else if (_plugin.Settings.Enabled)
            {
                // Live is turned back on only when the plugin is enabled.
                LiveToggle.IsChecked = true;   // turning diag off resumes live if enabled
            }
            // Devices are refreshed in both directions.
            RefreshDevicesNow();
        }

        // ---------------------------------------------------------- selection text

        private void UpdateSelectedText()
        {
            // The numeric panel is refreshed first, even when the selection is empty.
            UpdateNumericPanel();
            if (_selectedTargets.Count == 0) { SelectedText.Text = ""; return; }
            // Picks the first group in list order, not by Order, whose members that exist on the
            // preview equal the selection, ignoring case. For example, group {a, b, x} with no
            // zone for x matches the selection {a, b}.
            var group = _plugin.Settings.Groups.FirstOrDefault(x =>
            {
                var members = new HashSet<string>(
                    (x.Members ?? new List<string>()).Where(m => _zones.ContainsKey(m)), StringComparer.OrdinalIgnoreCase);
                return members.Count > 0 && members.SetEquals(_selectedTargets);
            });
            if (group != null) { SelectedText.Text = $"Selected group: {group.Name}  ({_selectedTargets.Count} segments)"; return; }
            ZoneVisual only;
            // Shows bar, segment and light index only when one zone is selected and it belongs to
            // no matching group.
            if (_selectedTargets.Count == 1 && _zones.TryGetValue(_selectedTargets.First(), out only))
            {
                var info = only.Info;
                SelectedText.Text = $"Selected: Bar {info.BarIndex} · Segment {info.SegIndex}  (light {info.EffectIndex})";
            }
            else SelectedText.Text = $"{_selectedTargets.Count} segments selected";
        }

        /// <summary>
        /// Returns the selected ids in EffectIndex order; ids with no zone are not included.
        /// </summary>
        private List<string> SelectedOrderedIds() =>
            _zones.Values.Select(z => z.Info)
                  .Where(r => _selectedTargets.Contains(r.TargetId))
                  .OrderBy(r => r.EffectIndex).Select(r => r.TargetId).ToList();

        /// <summary>
        /// The next Order is one above the current maximum, so gaps remain: orders 0 and 3 give 4.
        /// </summary>
        private int NextOrder() => _plugin.Settings.Groups.Count == 0 ? 0 : _plugin.Settings.Groups.Max(g => g.Order) + 1;
    }
}
