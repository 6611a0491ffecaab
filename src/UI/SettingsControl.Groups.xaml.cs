/*
 * Draws the group layer of the settings panel: it colours the light zones on the preview canvas,
 * draws dashed labelled boxes around each group's lights, and builds one card per group whose
 * buttons edit the groups in plugin settings. Every card control stores its group's Id in Tag, and
 * each handler looks the group up by that Id. Edits follow one pattern: PushUndo, change the
 * group, PersistGroups, then refresh whichever visuals depend on the change. Clicks on preview
 * zones either toggle membership of the armed group (_armedGroupId) or change _selectedTargets,
 * with _lastClicked as the anchor for Shift ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GameReaderCommon;
using SimHub;
using Newtonsoft.Json;
using RendaTro;
using RendaTro.Interop;

namespace RendaTro.UI
{
    public partial class SettingsControl : System.Windows.Controls.UserControl
    {
        // ---- color map ----

        private Dictionary<string, Color> BuildColorMap()
        {
            // Keys compare case-insensitively, so member ids whose case differs from a zone's
            // TargetId still find their colour.
            var map = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);

            // Each group's colour comes from its own explicit `Color` hex (assigned by the user via the
            // colour swatch), falling back to a hue derived from the group's rank.
            var groups = _plugin.Settings.Groups.OrderBy(g => g.Order).ToList();
            // Groups are walked in Order, so a light listed in two groups ends up with the later
            // group's colour.
            for (int i = 0; i < groups.Count; i++)
            {
                // A group's own Color hex wins; otherwise the hue is the group's rank times 137.5,
                // so the first three groups get hues 0, 137.5 and 275 at full value and high
                // saturation.
                var c = ParseColorOrDefault(groups[i].Color, HsvToColor(i * 137.5, 0.9, 1.0));
                var members = groups[i].Members;
                // A null Members list is treated as empty, so a group without members adds nothing
                // to the map.
                foreach (var m in (members ?? Enumerable.Empty<string>()))
                    map[m] = c;
            }

            // Ungrouped zones: each gets a distinct (deterministic) colour from a fixed golden-angle hue spread.
            foreach (var zone in _zones.Values)
                if (!map.ContainsKey(zone.Info.TargetId))
                    map[zone.Info.TargetId] = HsvToColor(zone.Info.EffectIndex * 137.5, 0.30, 0.95);

            // Every zone on the canvas now has an entry: grouped lights have strong group colours,
            // and ungrouped lights have paler ones (saturation 0.30) keyed by EffectIndex.
            return map;
        }

        /// <summary>
        /// Repaints every zone from a freshly built colour map, so it must run after any change to
        /// group colours, membership or order.
        /// </summary>
        private void ApplyGroupColors()
        {
            var map = BuildColorMap();
            foreach (var z in _zones.Values)
            {
                // Gray only appears for a zone whose TargetId is not in the map.
                Color c = map.TryGetValue(z.Info.TargetId, out var col) ? col : Colors.Gray;
                // The body gets the group colour at alpha 56 of 255, so the preview still shows
                // through, while the outline and grip use the opaque colour.
                z.Body.Fill = new SolidColorBrush(Color.FromArgb(56, c.R, c.G, c.B));
                z.Body.Stroke = new SolidColorBrush(c);
                z.Grip.Fill = new SolidColorBrush(c);
            }
        }

        /// <summary>
        /// Rebuilds the group boxes and labels from scratch. The old ones are removed first so
        /// repeated calls do not stack duplicate shapes on the canvas.
        /// </summary>
        private void RebuildGroupOverlays()
        {
            ClearGroupOverlays();
            var groups = _plugin.Settings.Groups.OrderBy(g => g.Order).ToList();
            var map = BuildColorMap();
            foreach (var g in groups)
            {
                // Only members that exist as zones on this canvas count; a group with none of them
                // gets no overlay at all.
                var memberIds = (g.Members ?? new List<string>()).Where(m => _zones.ContainsKey(m)).ToList();
                if (memberIds.Count == 0) continue;
                // The box colour is read from the map through the first present member, not from
                // g.Color. A light shared with a later group therefore gives the box that later
                // group's colour.
                Color c = map.TryGetValue(memberIds[0], out var col) ? col : Colors.White;

                // Hit testing is off on both shapes so clicks pass through to the zones
                // underneath.
                var box = new Rectangle
                {
                    Stroke = new SolidColorBrush(c),
                    StrokeThickness = 1.5,
                    StrokeDashArray = new DoubleCollection { 3, 2 },
                    IsHitTestVisible = false
                };
                var name = new TextBlock
                {
                    Text = g.Name,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xE9, 0xEB, 0xF0)),
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    IsHitTestVisible = false,
                    Effect = MakeTextOutline()
                };
                // Z-index 1 for the box and 2 for the name keeps the label drawn over its own
                // dashed outline.
                System.Windows.Controls.Panel.SetZIndex(box, 1);
                System.Windows.Controls.Panel.SetZIndex(name, 2);
                ZoneCanvas.Children.Add(box);
                ZoneCanvas.Children.Add(name);
                _groupOverlays.Add(new GroupOverlay { Id = g.Id, Box = box, Name = name });
            }
            // Shapes are created with no size; positioning happens in a separate pass that can
            // also be rerun alone when the canvas size changes.
            PositionGroupOverlays();
        }

        /// <summary>
        /// Removes only the shapes listed in _groupOverlays, so zones and other canvas children
        /// stay.
        /// </summary>
        private void ClearGroupOverlays()
        {
            foreach (var o in _groupOverlays)
            {
                ZoneCanvas.Children.Remove(o.Box);
                ZoneCanvas.Children.Remove(o.Name);
            }
            _groupOverlays.Clear();
        }

        /// <summary>
        /// Sizes each overlay box to the bounding rectangle of its group's zones. Zone coordinates
        /// RX, RY, RW and RH are fractions of the canvas and are scaled by _canvasW and _canvasH.
        /// </summary>
        private void PositionGroupOverlays()
        {
            // Before the canvas has a real size there is nothing to scale against, so overlays
            // keep their old placement.
            if (_canvasW <= 0 || _canvasH <= 0) return;
            foreach (var o in _groupOverlays)
            {
                // The group is fetched again by Id, so renames and membership edits made since the
                // overlay was built are picked up; if the group is gone, the overlay is hidden.
                var g = _plugin.Settings.Groups.FirstOrDefault(gr => gr.Id == o.Id);
                // The minimums start at 1 and the maximums at 0, so the first member found
                // replaces them with its own edges.
                double minX = 1, minY = 1, maxX = 0, maxY = 0;
                bool any = false;
                if (g != null)
                {
                    var members = g.Members;
                    foreach (var m in (members ?? Enumerable.Empty<string>()))
                    {
                        if (!_zones.TryGetValue(m, out var z)) continue;
                        any = true;
                        minX = Math.Min(minX, z.Info.RX);
                        minY = Math.Min(minY, z.Info.RY);
                        maxX = Math.Max(maxX, z.Info.RX + z.Info.RW);
                        maxY = Math.Max(maxY, z.Info.RY + z.Info.RH);
                    }
                }
                // A group whose members are all missing from the canvas is collapsed rather than
                // drawn as an empty box.
                if (!any)
                {
                    o.Box.Visibility = Visibility.Collapsed;
                    o.Name.Visibility = Visibility.Collapsed;
                    continue;
                }
                o.Box.Visibility = Visibility.Visible;
                o.Name.Visibility = Visibility.Visible;
                // The box is padded 2 px on each side; for example RX 0.1 and RW 0.2 on a 500 px
                // canvas give left 48 and width 104.
                double px = minX * _canvasW - 2, py = minY * _canvasH - 2;
                o.Box.Width = Math.Max(1, (maxX - minX) * _canvasW + 4);
                o.Box.Height = Math.Max(1, (maxY - minY) * _canvasH + 4);
                Canvas.SetLeft(o.Box, px);
                Canvas.SetTop(o.Box, py);
                Canvas.SetLeft(o.Name, px + 2);
                // The label sits 13 px above the box but is clamped at 0, so a group at the top
                // edge keeps its name inside the canvas.
                Canvas.SetTop(o.Name, Math.Max(0, py - 13));
            }
        }

        /// <summary>
        /// Rebuilds the card list in Order. Every path ends in UpdateArmBanner so the banner
        /// matches the cards shown.
        /// </summary>
        private void RebuildGroupCards()
        {
            GroupsList.Children.Clear();
            // Until SimuLight reports IsTakenOver, a hint replaces the cards and no group can be
            // edited from here.
            if (!_plugin.SimuLight.IsTakenOver)
            {
                GroupsList.Children.Add(HintText("Enable the plugin to manage groups."));
                UpdateArmBanner();
                return;
            }
            var groups = _plugin.Settings.Groups.OrderBy(g => g.Order).ToList();
            if (groups.Count == 0)
            {
                GroupsList.Children.Add(HintText(
                    "No groups yet. Select lights on the preview (drag a box around them, or Ctrl/Shift+click), then click “New group” — or right-click a light."));
                UpdateArmBanner();
                return;
            }
            var map = BuildColorMap();
            foreach (var g in groups)
                GroupsList.Children.Add(BuildGroupCard(g, map));
            UpdateArmBanner();
        }

        private static TextBlock HintText(string text)
        {
            return new TextBlock
            {
                Text = text,
                Opacity = 0.7,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 4, 2, 4)
            };
        }

        /// <summary>
        /// Builds one card for a group. Every interactive child carries g.Id in Tag, and the
        /// handlers use it to find the group again.
        /// </summary>
        private FrameworkElement BuildGroupCard(SegmentGroup g, Dictionary<string, Color> map)
        {
            // The armed card shows "Done", a green button and a thicker green border.
            bool armed = g.Id == _armedGroupId;
            Color c;
            var members0 = g.Members;
            // The swatch uses the first member's mapped colour so it matches the preview. If that
            // member has no zone on the canvas, it falls back to the group's hex and then to gray.
            if (members0?.Count > 0 && map.TryGetValue(members0[0], out var c0)) c = c0;
            else c = ParseColorOrDefault(g.Color, Colors.Gray);

            var swatch = new System.Windows.Shapes.Rectangle
            {
                Width = 18, Height = 18,
                Fill = new SolidColorBrush(c),
                Stroke = new SolidColorBrush(Color.FromRgb(0xE9, 0xEB, 0xF0)), StrokeThickness = 1,
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Tag = g.Id,
                ToolTip = "Click to change colour"
            };
            swatch.MouseLeftButtonUp += GroupSwatch_Click;

            var nameBox = new TextBox
            {
                Text = g.Name ?? string.Empty,
                MinWidth = 110, MaxWidth = 150, Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                Tag = g.Id,
                Background = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A)),
                Foreground = new SolidColorBrush(Color.FromRgb(0xE9, 0xEB, 0xF0)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55))
            };
            nameBox.LostFocus += GroupName_Commit;
            nameBox.KeyDown += GroupName_KeyDown;

            // Lights are listed as bar and segment indexes; members with no zone on the canvas are
            // skipped.
            var segList = new List<string>();
            var members = g.Members;
            foreach (var m in (members ?? Enumerable.Empty<string>()))
            {
                if (!_zones.TryGetValue(m, out var z)) continue;
                segList.Add("B" + z.Info.BarIndex + "·" + z.Info.SegIndex);
            }
            var segs = new TextBlock
            {
                Text = segList.Count > 0 ? string.Join("  ", segList) : "(no lights — click “Add lights”)",
                Foreground = new SolidColorBrush(Color.FromRgb(0xE9, 0xEB, 0xF0)),
                Opacity = 0.85,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 8, 0)
            };

            var addBtn = MiniButton(armed ? "Done" : "Add lights", g.Id, EditMembers_Click);
            if (armed)
            {
                addBtn.Background = new SolidColorBrush(Color.FromRgb(0x3D, 0x6E, 0x3D));
                addBtn.Foreground = new SolidColorBrush(Color.FromRgb(0xE9, 0xEB, 0xF0));
            }

            // Uniform and Interior are built collapsed and hidden, but their handlers are still
            // attached and still persist changes.
            var uniform = new CheckBox
            {
                Content = "Uniform",
                IsChecked = g.Uniform,
                Foreground = new SolidColorBrush(Color.FromRgb(0xE9, 0xEB, 0xF0)),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 3, 0), Tag = g.Id,
                ToolTip = "Show one averaged colour across all of this group's segments (good for a continuous bar).",
                Visibility = Visibility.Collapsed
            };
            uniform.Checked += GroupUniform_Changed;
            uniform.Unchecked += GroupUniform_Changed;

            var interior = new CheckBox
            {
                Content = "Interior",
                IsChecked = g.Interior,
                Foreground = new SolidColorBrush(Color.FromRgb(0xE9, 0xEB, 0xF0)),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 3, 0), Tag = g.Id,
                ToolTip = "Cockpit-ambient layer: this group glows with the overall scene mood (a calm, slow whole-screen average) instead of tracking its own zone or direction. Leave off for screen-matched exterior lights.",
                Visibility = Visibility.Collapsed
            };
            interior.Checked += GroupInterior_Changed;
            interior.Unchecked += GroupInterior_Changed;

            var rowActions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            rowActions.Children.Add(interior);
            rowActions.Children.Add(uniform);
            rowActions.Children.Add(addBtn);
            rowActions.Children.Add(MiniButton("Flash", g.Id, GroupRowFlash_Click));
            rowActions.Children.Add(MiniButton("▲", g.Id, GroupUp_Click));
            rowActions.Children.Add(MiniButton("▼", g.Id, GroupDown_Click));
            rowActions.Children.Add(MiniButton("✕", g.Id, GroupRowUngroup_Click));

            var inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Only the segment list gets the star column, so it absorbs leftover width and trims
            // with an ellipsis while the swatch, name and buttons keep their size.
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(swatch, 0);
            Grid.SetColumn(nameBox, 1);
            Grid.SetColumn(segs, 2);
            Grid.SetColumn(rowActions, 3);
            inner.Children.Add(swatch);
            inner.Children.Add(nameBox);
            inner.Children.Add(segs);
            inner.Children.Add(rowActions);

            return new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x24)),
                BorderBrush = armed
                    ? (System.Windows.Media.Brush)new SolidColorBrush(Color.FromRgb(0x5C, 0xB8, 0x5C))
                    : new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44)),
                BorderThickness = new Thickness(armed ? 2 : 1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 6),
                Child = inner
            };
        }

        /// <summary>
        /// Small card button whose Tag carries the group Id for the handler.
        /// </summary>
        private Button MiniButton(string content, string id, RoutedEventHandler handler)
        {
            var b = new Button { Content = content, Tag = id, Margin = new Thickness(3, 0, 0, 0), Padding = new Thickness(6, 1, 6, 1), MinWidth = 24 };
            b.Click += handler;
            return b;
        }

        /// <summary>
        /// The banner is hidden both when nothing is armed and when the armed Id no longer matches
        /// any group.
        /// </summary>
        private void UpdateArmBanner()
        {
            if (_armedGroupId == null)
            {
                ArmBanner.Visibility = Visibility.Collapsed;
                return;
            }
            var target = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == _armedGroupId);
            if (target == null)
            {
                ArmBanner.Visibility = Visibility.Collapsed;
                return;
            }
            ArmBanner.Visibility = Visibility.Visible;
            ArmBanner.Text = "Editing “" + target.Name + "” — click lights on the preview to add/remove them. Click “Done” on the card when finished.";
        }

        private void GroupSwatch_Click(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            string id = fe?.Tag as string;
            if (id == null) return;
            var g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == id);
            if (g == null) return;
            // The settings change happens only in the callback, once a colour is chosen. A full
            // refresh follows because zone fills, overlays, cards and pucks all use group colours.
            ShowColorPalettePopup(fe, g.Color, hex =>
            {
                PushUndo();
                g.Color = hex;
                _plugin.PersistGroups();
                RefreshGroupVisuals();
            });
        }

        private void GroupName_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits and then clears focus. Clearing focus raises LostFocus, which commits
            // again; the equality check in CommitGroupName makes that second call a no-op.
            if (e.Key == Key.Return)
            {
                var tb = sender as TextBox;
                if (tb != null) { CommitGroupName(tb); Keyboard.ClearFocus(); }
            }
        }
        private void GroupName_Commit(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBox;
            if (tb != null) CommitGroupName(tb);
        }
        /// <summary>
        /// Skips the commit when the text is unchanged, so focus changes alone add no undo entry.
        /// Empty text is accepted as a name.
        /// </summary>
        private void CommitGroupName(TextBox tb)
        {
            string id = tb.Tag as string;
            if (id == null) return;
            var g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == id);
            if (g == null || g.Name == tb.Text) return;
            PushUndo();
            g.Name = tb.Text;
            _plugin.PersistGroups();
            // Only the overlays are rebuilt, because their labels show the name; the cards are not
            // rebuilt, so the TextBox being edited stays in place.
            RebuildGroupOverlays();
        }

        private void EditMembers_Click(object sender, RoutedEventArgs e)
        {
            string id = (sender as FrameworkElement)?.Tag as string;
            if (id == null) return;
            // Clicking the armed group's button again disarms it; clicking another group's button
            // moves the arm to that group.
            _armedGroupId = (_armedGroupId == id) ? null : id;
            if (_armedGroupId != null)
            {
                var g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == id);
                // On arming, the group's current members become the selection without a flash, so
                // the preview shows what is already in the group.
                if (g != null) SelectMembers(g.Members, false);
            }
            RebuildGroupCards();
        }

        private void GroupUp_Click(object sender, RoutedEventArgs e) { ReorderGroup(sender, -1); }
        private void GroupDown_Click(object sender, RoutedEventArgs e) { ReorderGroup(sender, 1); }
        /// <summary>
        /// Moves a group one place up (dir -1) or down (dir 1) in the card order.
        /// </summary>
        private void ReorderGroup(object sender, int dir)
        {
            string id = (sender as FrameworkElement)?.Tag as string;
            if (id == null) return;
            var ordered = _plugin.Settings.Groups.OrderBy(g => g.Order).ToList();
            int idx = ordered.FindIndex(g => g.Id == id);
            int target = idx + dir;
            // Moves past either end return before PushUndo, so they leave no undo entry.
            if (idx < 0 || target < 0 || target >= ordered.Count) return;
            PushUndo();
            // Orders are first renumbered 0..n-1 so the swap works even when stored values repeat
            // or have gaps: orders 5, 5, 9 become 0, 1, 2, and moving the third group up swaps it
            // with the second.
            for (int i = 0; i < ordered.Count; i++) ordered[i].Order = i;
            int t = ordered[idx].Order; ordered[idx].Order = ordered[target].Order; ordered[target].Order = t;
            _plugin.PersistGroups();
            RefreshGroupVisuals();
        }

        private void GroupRowFlash_Click(object sender, RoutedEventArgs e)
        {
            string id = (sender as FrameworkElement)?.Tag as string;
            if (id == null) return;
            var g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == id);
            // Flashes the group's stored member list, including ids that have no zone on this
            // canvas.
            if (g != null) _plugin.SimuLight.IdentifySegments(g.Members);
        }

        private void GroupUniform_Changed(object sender, RoutedEventArgs e)
        {
            string id = (sender as CheckBox)?.Tag as string;
            if (id == null) return;
            var g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == id);
            // IsChecked is nullable; a plain CheckBox never yields null, but guard against it anyway.
            if (g == null || g.Uniform == ((CheckBox)sender).IsChecked.GetValueOrDefault()) return;
            PushUndo();
            g.Uniform = ((CheckBox)sender).IsChecked.GetValueOrDefault();
            _plugin.PersistGroups();
        }

        private void GroupInterior_Changed(object sender, RoutedEventArgs e)
        {
            string id = (sender as CheckBox)?.Tag as string;
            if (id == null) return;
            var g = _plugin.Settings.Groups.FirstOrDefault(x => x.Id == id);
            if (g == null || g.Interior == ((CheckBox)sender).IsChecked.GetValueOrDefault()) return;
            PushUndo();
            g.Interior = ((CheckBox)sender).IsChecked.GetValueOrDefault();
            _plugin.PersistGroups();
        }

        private void GroupRowUngroup_Click(object sender, RoutedEventArgs e)
        {
            string id = (sender as FrameworkElement)?.Tag as string;
            if (id == null) return;
            // The arm is dropped first, so the banner and later zone clicks do not target a group
            // that is being removed.
            if (_armedGroupId == id) _armedGroupId = null;
            PushUndo();
            // RemoveAll drops every group that has this Id, not just the first one.
            _plugin.Settings.Groups.RemoveAll(g => g.Id == id);
            _plugin.PersistGroups();
            RefreshGroupVisuals();
        }

        /// <summary>
        /// Order matters: zone colours first, then overlays, cards and pucks, each rebuilt from the
        /// current settings.
        /// </summary>
        private void RefreshGroupVisuals()
        {
            ApplyGroupColors();
            RebuildGroupOverlays();
            RebuildGroupCards();
            RebuildPucks();
        }

        /// <summary>
        /// Click handling follows a fixed order: arm mode first, then Shift range, then Ctrl
        /// toggle, then a plain click. Each branch sets e.Handled so the canvas does not also
        /// handle the click.
        /// </summary>
        private void Zone_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            string id = fe?.Tag as string;
            if (id == null) return;

            // Arm mode: clicking a light toggles it in/out of the armed group.
            if (_armedGroupId != null)
            {
                // While a group is armed, every click edits membership and the modifier keys are
                // ignored.
                ToggleMembership(_armedGroupId, id);
                _lastClicked = id;
                e.Handled = true;
                return;
            }

            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            // Shift with no earlier click falls through to the Ctrl or plain-click branch.
            if (shift && _lastClicked != null)
            {
                SelectRange(_lastClicked, id);
                _lastClicked = id;
                e.Handled = true;
                return;
            }

            if (ctrl)
            {
                // Remove returns false when the id was not selected, and then the id is added, so
                // one call toggles it.
                if (!_selectedTargets.Remove(id)) _selectedTargets.Add(id);
                _lastClicked = id;
                ApplySelectionStyles();
                UpdateSelectedText();
                if (_selectedTargets.Count > 0) _plugin.SimuLight.IdentifySegments(_selectedTargets);
                e.Handled = true;
                return;
            }

            // Plain click: select this light (and its whole group, if it belongs to one) and arm a
            // potential drag.
            var g = GroupOf(id);
            // Clicking any member of a group selects and flashes the whole group.
            SelectMembers(g != null ? g.Members : new List<string> { id }, true);
            _lastClicked = id;
            // StartDrag runs after the selection change, so it sees the new selection.
            StartDrag(id, false, e);
            e.Handled = true;
        }

        /// <summary>
        /// Selects every light between a and b, both ends included, ordered by EffectIndex rather
        /// than by position on screen. If a is at index 3 and b at index 7, five lights are
        /// selected. The selection is replaced, not extended.
        /// </summary>
        private void SelectRange(string a, string b)
        {
            var ordered = _zones.Values.Select(z => z.Info).OrderBy(r => r.EffectIndex).ToList();
            int ia = ordered.FindIndex(r => string.Equals(r.TargetId, a, StringComparison.OrdinalIgnoreCase));
            int ib = ordered.FindIndex(r => string.Equals(r.TargetId, b, StringComparison.OrdinalIgnoreCase));
            // If either id is not among the current zones, the call returns and the existing
            // selection stays.
            if (ia < 0 || ib < 0) return;
            int lo = Math.Min(ia, ib), hi = Math.Max(ia, ib);
            _selectedTargets.Clear();
            for (int i = lo; i <= hi; i++) _selectedTargets.Add(ordered[i].TargetId);
            ApplySelectionStyles();
            UpdateSelectedText();
            _plugin.SimuLight.IdentifySegments(_selectedTargets);
        }

        /// <summary>
        /// Replaces the selection with the given ids, keeping only those that have a zone on the
        /// canvas. Null clears the selection, and the flash is skipped when nothing remains.
        /// </summary>
        private void SelectMembers(IEnumerable<string> ids, bool flash)
        {
            _selectedTargets.Clear();
            foreach (var id in ids ?? Enumerable.Empty<string>())
                if (_zones.ContainsKey(id)) _selectedTargets.Add(id);
            if (flash && _selectedTargets.Count > 0) _plugin.SimuLight.IdentifySegments(_selectedTargets);
            ApplySelectionStyles();
            UpdateSelectedText();
        }
    }
}
