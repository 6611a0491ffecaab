/*
 * Builds the dashboards settings page from a DashPageSnapshot and turns clicks into calls on the
 * dashboards service. Each Draw throws away the previous content and rebuilds it top to bottom:
 * the heading and status lines, the install button, the screen-change banner, a scaled map of the
 * screens, the default-screen menu and a two-column grid of dashboard tiles. Three pieces of state
 * outlive a redraw: the selected dashboard's DesignId, a game screen waiting for confirmation, and
 * a cache of decoded preview images. Tile clicks and screen-menu picks change the selection or the
 * pending warning and then call Redraw. Service changes go through Act.
 */
using RendaTro.UI;
using SimHub.Plugins.Styles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RendaTro.Dashboards.UI
{
    /// <summary>
    /// Your dashboards: each one's preview, an on/off switch, the screen it opens
    /// on and its size, with a map of your screens to move the selected one.
    /// </summary>
    internal sealed class YourDashboardsView : DashViewBase
    {
        /// <summary>
        /// DesignId of the highlighted tile. The screen map moves this dashboard, and Draw re-picks
        /// it whenever the card is no longer in the snapshot.
        /// </summary>
        private string _selected;
        /// <summary>
        /// A game screen the user clicked for the selected dashboard. While it is set, Draw shows
        /// the confirmation panel, and every path out of that panel clears it.
        /// </summary>
        private DashScreenOption _gameWarn;
        /// <summary>
        /// Decoded previews keyed by file path, ignoring case. A null value marks a path that
        /// failed to load, so it is not read again.
        /// </summary>
        private readonly Dictionary<string, BitmapImage> _previews =
            new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);

        public YourDashboardsView(DashboardsService service) : base(service)
        {
            Margin = new Thickness(4, 2, 4, 8);
        }

        protected override void Draw(DashPageSnapshot snap)
        {
            // Every call rebuilds the whole view from the snapshot, so the old content must go
            // first or the pages would stack.
            Children.Clear();

            var page = new StackPanel();
            page.Children.Add(Text(snap.Heading, null, 18, "RafText", FontWeights.Medium));
            var prose = Text(snap.Prose, "RafFieldDesc");
            prose.Margin = new Thickness(0, 4, 0, 8);
            page.Children.Add(prose);
            // A non-null Busy message takes the place of the normal page line and is drawn in the
            // accent colour.
            var run = Text(snap.Busy ?? snap.PageLine, "RafFieldDesc");
            if (snap.Busy != null)
            {
                run.SetResourceReference(TextBlock.ForegroundProperty, "RafAccent");
            }
            page.Children.Add(run);
            if (snap.RestartLine != null)
            {
                page.Children.Add(Text(snap.RestartLine, "RafFieldDesc", 0, "RafAccent"));
            }

            // Offered only when nothing is installed yet and there is at least one dashboard to
            // install. It is disabled while an operation is busy.
            if (!snap.Installed && snap.Cards.Count > 0)
            {
                var go = Primary(snap.InstallButton, () => Act(() => Service.InstallAsync(null)));
                go.IsEnabled = snap.Busy == null;
                go.Margin = new Thickness(0, 0, 0, 14);
                page.Children.Add(go);
            }

            if (snap.LayoutLines.Count > 0)
            {
                page.Children.Add(LayoutBanner(snap));
            }

            // Keeps the selection across redraws if the card still exists. Otherwise it picks the
            // first switched-on card, then the first card, and is null when there are no cards.
            if (_selected == null || snap.Cards.All(c => c.DesignId != _selected))
            {
                _selected = (snap.Cards.FirstOrDefault(c => c.On)
                             ?? snap.Cards.FirstOrDefault())?.DesignId;
            }
            var selected = snap.Cards.FirstOrDefault(c => c.DesignId == _selected);

            // The screen map and default menu need installed dashboards and at least one screen.
            // Strip also calls Min and Max on the screen list, which throw on an empty list.
            if (snap.Installed && snap.Screens.Count > 0)
            {
                page.Children.Add(Strip(snap, selected));
                // The game-screen confirmation sits right under the map, and only while a
                // dashboard is selected.
                if (_gameWarn != null && selected != null)
                {
                    page.Children.Add(GameWarning(selected, _gameWarn));
                }

                var defaults = new WrapPanel { Margin = new Thickness(0, 8, 0, 6) };
                var dLabel = Text("Default screen:", "RafFieldDesc");
                dLabel.Margin = new Thickness(0, 0, 8, 0);
                dLabel.VerticalAlignment = VerticalAlignment.Center;
                defaults.Children.Add(dLabel);
                var menu = ScreenMenu(
                    snap.DefaultLabel, snap.DefaultScreen, false, null, snap.Screens,
                    choice => Service.SetDefaultScreenAsync(choice));
                menu.SetResourceReference(TextBlock.ForegroundProperty, "RafText");
                menu.VerticalAlignment = VerticalAlignment.Center;
                defaults.Children.Add(menu);
                page.Children.Add(defaults);
            }

            // Negative side margins cancel the 6-unit margin each tile adds, so the tiles line up
            // with the text above them.
            var tiles = new UniformGrid { Columns = 2, Margin = new Thickness(-6, 4, -6, 0) };
            foreach (var card in snap.Cards)
            {
                tiles.Children.Add(Tile(card, snap));
            }
            page.Children.Add(tiles);

            Children.Add(Card(Section("YOUR DASHBOARDS", page)));
        }

        /// <summary>
        /// Shown only when the snapshot lists layout-change lines. The accept button appears only
        /// when the snapshot allows it.
        /// </summary>
        private UIElement LayoutBanner(DashPageSnapshot snap)
        {
            var panel = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 10, 0, 4),
                BorderThickness = new Thickness(1.5),
            };
            panel.SetResourceReference(Border.BackgroundProperty, "RafRaise");
            panel.SetResourceReference(Border.BorderBrushProperty, "RafAccent");
            var box = new StackPanel();
            box.Children.Add(Text("Your screens changed", null, 15, "RafText", FontWeights.SemiBold));
            foreach (var line in snap.LayoutLines)
            {
                var row = Text(line, "RafFieldDesc", 0, "RafText");
                row.Margin = new Thickness(0, 4, 0, 0);
                box.Children.Add(row);
            }
            var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            if (snap.LayoutAccept)
            {
                buttons.Children.Add(Primary("This layout is right", () => Act(Service.AcceptLayoutAsync)));
            }
            buttons.Children.Add(Secondary("Open Windows display settings", () =>
            {
                // Launching the Windows display settings can fail on systems without that handler.
                // Only those two exception types are swallowed, and any other exception
                // propagates.
                try { System.Diagnostics.Process.Start("ms-settings:display"); }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception
                                          || e is InvalidOperationException)
                { /* nothing to open */ }
            }));
            box.Children.Add(buttons);
            panel.Child = box;
            return panel;
        }

        /// <summary>
        /// What is on each of your screens, drawn to scale as they are arranged.
        /// Click one to move the selected dashboard there.
        /// </summary>
        private UIElement Strip(DashPageSnapshot snap, DashCard selected)
        {
            var screens = snap.Screens;
            var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 2) };
            var heading = new WrapPanel();
            heading.Children.Add(Text(
                selected != null ? "Where " + selected.Name + " opens" : "Your screens",
                null, 15, "RafText", FontWeights.SemiBold));
            var hint = Text(
                selected != null ? "Click a screen to move it there."
                                 : "Select a dashboard below, then click a screen.",
                "RafFieldDesc");
            hint.Margin = new Thickness(10, 1, 0, 0);
            heading.Children.Add(hint);
            panel.Children.Add(heading);

            // The bounding box of all screens in desktop coordinates. Screens left of or above the
            // main one have negative X or Y, and subtracting the minimum shifts everything to
            // start at zero.
            int minX = screens.Min(o => o.X);
            int minY = screens.Min(o => o.Y);
            int width = screens.Max(o => o.X + o.Width) - minX;
            int height = screens.Max(o => o.Y + o.Height) - minY;
            // One scale for both axes keeps the proportions while fitting within 640×120. For
            // example, two 1920×1080 screens side by side give width 3840 and height 1080, so
            // min(0.167, 0.111) = 0.111 and the canvas is about 427×120. Math.Max(1, …) avoids
            // dividing by zero.
            double scale = Math.Min(640.0 / Math.Max(1, width), 120.0 / Math.Max(1, height));
            var canvas = new Canvas
            {
                Width = width * scale,
                Height = height * scale,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 4),
            };
            foreach (var option in screens)
            {
                // The screen currently holding the selected dashboard gets a thicker accent border
                // and the dashboard's own name as its label.
                bool here = selected != null && selected.ScreenId == option.Id;
                // Lists the other dashboards on this screen, without the selected one. For
                // example, UsedBy "Alpha, Beta" with Beta selected leaves "Alpha". A null UsedBy
                // becomes an empty string.
                string others = selected == null ? option.UsedBy
                    : string.Join(", ", (option.UsedBy ?? string.Empty)
                        .Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(n => n != selected.Name));
                // Each box is 4 units smaller than its scaled screen to leave a gap between
                // neighbours, and never smaller than 4. In the 0.111 example a 1920×1080 screen
                // becomes about 209×116.
                var box = new Border
                {
                    Width = Math.Max(4, option.Width * scale - 4),
                    Height = Math.Max(4, option.Height * scale - 4),
                    CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(here ? 2.5 : 1.5),
                    Cursor = selected != null ? Cursors.Hand : Cursors.Arrow,
                    ToolTip = option.Label + (option.Role == DashScreenRole.Game
                            ? " · the game is here"
                            : option.Role == DashScreenRole.Main ? " · main Windows screen" : string.Empty)
                        + (selected != null && !here ? " · click to put " + selected.Name + " here" : string.Empty),
                };
                box.SetResourceReference(Border.BackgroundProperty,
                    option.Role == DashScreenRole.Game ? "RafVoid" : "RafRaise");
                box.SetResourceReference(Border.BorderBrushProperty, here ? "RafAccent" : "RafBorder");
                // Label priority: the selected dashboard if it is here, then the other dashboards
                // here, then a role word for an empty screen.
                string label = here ? selected.Name
                    : !string.IsNullOrEmpty(others) ? others
                    : option.Role == DashScreenRole.Game ? "Game"
                    : option.Role == DashScreenRole.Main ? "Main · free" : "Free";
                var inside = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                var caption = Text(label, "RafCap", 0, here ? "RafAccent" : (option.Role == DashScreenRole.Game ? "RafTextDim" : "RafText"));
                caption.TextWrapping = TextWrapping.NoWrap;
                caption.TextTrimming = TextTrimming.CharacterEllipsis;
                caption.HorizontalAlignment = HorizontalAlignment.Center;
                inside.Children.Add(caption);
                // The resolution line is added only when the box is tall enough to hold a second
                // line. In the 0.111 example the 116-unit box qualifies.
                if (box.Height > 40)
                {
                    var dims = Text(option.Width + "×" + option.Height, null, 11, "RafLabel");
                    dims.HorizontalAlignment = HorizontalAlignment.Center;
                    inside.Children.Add(dims);
                }
                box.Child = inside;
                var option2 = option;
                box.MouseLeftButtonUp += (s, e) =>
                {
                    // Marks the click as handled so it stops bubbling to the containers.
                    e.Handled = true;
                    // With no selection, or a click on the screen the dashboard already uses,
                    // there is nothing to move.
                    if (selected == null || here)
                    {
                        return;
                    }
                    // A game screen is never applied straight away. It is stored in _gameWarn, and
                    // Redraw is called so Draw can add the confirmation panel.
                    if (option2.Role == DashScreenRole.Game)
                    {
                        _gameWarn = option2;
                        Redraw();
                    }
                    else
                    {
                        _gameWarn = null;
                        // The id is copied before the async call so the lambda passes the DesignId
                        // read at click time.
                        var id = selected.DesignId;
                        Act(() => Service.SetScreenAsync(id, option2.Id, false));
                    }
                };
                Canvas.SetLeft(box, (option.X - minX) * scale);
                Canvas.SetTop(box, (option.Y - minY) * scale);
                canvas.Children.Add(box);
            }
            panel.Children.Add(canvas);
            return panel;
        }

        /// <summary>
        /// Confirmation for placing a dashboard on the screen where the game runs. Each button
        /// clears _gameWarn so the panel does not come back on the next Draw.
        /// </summary>
        private UIElement GameWarning(DashCard card, DashScreenOption screen)
        {
            var panel = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 6, 0, 6),
                BorderThickness = new Thickness(1.5),
            };
            panel.SetResourceReference(Border.BackgroundProperty, "RafRaise");
            panel.SetResourceReference(Border.BorderBrushProperty, "RafAlert");
            var box = new StackPanel();
            box.Children.Add(Text("The game is on your " + screen.Label + ".", null, 15, "RafAlert", FontWeights.SemiBold));
            var body = Text(card.Name + " would open on top of your race and cover part of it.",
                            "RafFieldDesc", 0, "RafText");
            body.Margin = new Thickness(0, 4, 0, 8);
            box.Children.Add(body);
            var actions = new WrapPanel();
            string id = card.DesignId;
            actions.Children.Add(Primary("Use a free screen instead", () =>
            {
                _gameWarn = null;
                // "auto" is passed as the screen id here, where the user asks for a free screen
                // instead.
                Act(() => Service.SetScreenAsync(id, "auto", false));
            }));
            actions.Children.Add(Secondary("Put it there anyway", () =>
            {
                _gameWarn = null;
                // This is the only call in the view that passes true as the last argument, and it
                // happens after the user has confirmed the game screen.
                Act(() => Service.SetScreenAsync(id, screen.Id, true));
            }));
            // Cancel changes nothing in the service. It only drops the pending warning and
            // redraws.
            actions.Children.Add(Secondary("Cancel", () => { _gameWarn = null; Redraw(); }));
            box.Children.Add(actions);
            panel.Child = box;
            return panel;
        }

        /// <summary>
        /// One dashboard card. Its border shows its state: accent and thicker when selected, normal
        /// when switched on, transparent when off.
        /// </summary>
        private UIElement Tile(DashCard card, DashPageSnapshot snap)
        {
            bool busy = snap.Busy != null;
            var tile = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12),
                Margin = new Thickness(6),
                BorderThickness = new Thickness(1.5),
            };
            tile.SetResourceReference(Border.BackgroundProperty, "RafRaise");
            if (card.DesignId == _selected)
            {
                tile.BorderThickness = new Thickness(2.5);
                tile.SetResourceReference(Border.BorderBrushProperty, "RafAccent");
            }
            else if (card.On)
            {
                tile.SetResourceReference(Border.BorderBrushProperty, "RafBorder");
            }
            else
            {
                tile.BorderBrush = Brushes.Transparent;
            }
            tile.Cursor = Cursors.Hand;
            // Clicking anywhere on the tile selects it. The redraw happens only when the selection
            // changes, and any pending game warning is cleared because it belonged to the previous
            // selection.
            tile.MouseLeftButtonUp += (s, e) =>
            {
                if (_selected != card.DesignId)
                {
                    _selected = card.DesignId;
                    _gameWarn = null;
                    Redraw();
                }
            };

            var fields = new StackPanel();
            var frame = new Border
            {
                CornerRadius = new CornerRadius(8),
                Height = 150,
                Padding = new Thickness(6),
                Margin = new Thickness(0, 0, 0, 10),
            };
            frame.SetResourceReference(Border.BackgroundProperty, "RafVoid");
            // No preview path at all means the dashboard is not installed yet. A path that fails
            // to load shows "No preview" instead.
            var preview = Preview(card.PreviewPath);
            if (preview != null)
            {
                frame.Child = new System.Windows.Controls.Image
                {
                    Source = preview,
                    Stretch = Stretch.Uniform,
                };
            }
            else
            {
                var caption = Text(card.PreviewPath == null ? "Preview after installing" : "No preview",
                                   "RafFieldDesc");
                caption.HorizontalAlignment = HorizontalAlignment.Center;
                caption.VerticalAlignment = VerticalAlignment.Center;
                frame.Child = caption;
            }
            fields.Children.Add(frame);

            var titleRow = new DockPanel { LastChildFill = true };
            var toggle = new SHToggleCheckbox
            {
                IsChecked = card.On,
                IsEnabled = card.SwitchEnabled && !busy,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = card.On ? "Switch off" : "Switch on: it opens when you're on track",
            };
            string id = card.DesignId;
            // By the time Click fires, the checkbox has already flipped, so IsChecked holds the
            // state the user asked for.
            toggle.Click += (s, e) =>
            {
                bool on = toggle.IsChecked == true;
                Act(() => Service.SetOnAsync(id, on));
            };
            DockPanel.SetDock(toggle, Dock.Right);
            titleRow.Children.Add(toggle);
            var names = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            names.Children.Add(Text(card.Name, null, 16, "RafText", FontWeights.SemiBold));
            // A null Tags list is treated as empty.
            foreach (string tag in card.Tags ?? Array.Empty<string>())
            {
                var chip = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(7, 1, 7, 1),
                    Margin = new Thickness(8, 2, 0, 0),
                };
                chip.SetResourceReference(Border.BackgroundProperty, "RafCardBg");
                chip.Child = Text(tag, "RafCap");
                names.Children.Add(chip);
            }
            titleRow.Children.Add(names);
            fields.Children.Add(titleRow);

            var stateLine = Text(card.Status, "RafFieldDesc");
            stateLine.Margin = new Thickness(0, 6, 0, 2);
            if (card.Tone == DashTone.Accent) stateLine.SetResourceReference(TextBlock.ForegroundProperty, "RafAccent");
            if (card.Tone == DashTone.Alert) stateLine.SetResourceReference(TextBlock.ForegroundProperty, "RafAlert");
            fields.Children.Add(stateLine);
            if (!string.IsNullOrEmpty(card.Warning))
            {
                fields.Children.Add(Text(card.Warning, "RafFieldDesc", 0, "RafAccent"));
            }

            var actions = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
            if (card.ShowNow)
            {
                var show = Text("Show it now", null, 13, "RafAccent");
                show.Cursor = Cursors.Hand;
                show.TextDecorations = TextDecorations.Underline;
                show.MouseLeftButtonUp += (s, e) => Act(() => Service.ShowNowAsync(id));
                DockPanel.SetDock(show, Dock.Right);
                actions.Children.Add(show);
            }
            fields.Children.Add(actions);

            // The screen and size controls are skipped while the status reads "Not installed yet"
            // or when there are no screens. In that case only the card's Chip text is shown, if it
            // has one.
            if (card.Status != "Not installed yet" && snap.Screens.Count > 0)
            {
                fields.Children.Add(Controls(card, snap, busy));
            }
            else if (!string.IsNullOrEmpty(card.Chip))
            {
                fields.Children.Add(Text(card.Chip, "RafCap"));
            }
            if (card.DesignId == _selected && snap.Screens.Count > 0)
            {
                var hint = Text("Selected: click a screen above to move it.", "RafFieldDesc", 0, "RafAccent");
                hint.Margin = new Thickness(0, 6, 0, 0);
                fields.Children.Add(hint);
            }
            if (!string.IsNullOrEmpty(card.Message))
            {
                var note = Text(card.Message, "RafFieldDesc", 0, "RafText");
                note.Margin = new Thickness(0, 8, 0, 0);
                fields.Children.Add(note);
            }

            tile.Child = fields;
            return tile;
        }

        /// <summary>
        /// A two-column grid with a fixed 52-unit label column and the controls filling the rest.
        /// Rows: 0 screen, 1 size, 2 an optional aspect-ratio note.
        /// </summary>
        private UIElement Controls(DashCard card, DashPageSnapshot snap, bool busy)
        {
            var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < 3; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            string id = card.DesignId;

            var screenLabel = Text("Screen", "RafCap");
            screenLabel.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(screenLabel);
            // The button's own action does nothing. The Click handler below opens the menu
            // anchored to the button.
            var screenBtn = Secondary((card.Chip ?? "Choose") + "   ▾", () => { });
            screenBtn.Margin = new Thickness(0, 2, 0, 2);
            screenBtn.HorizontalAlignment = HorizontalAlignment.Left;
            screenBtn.IsEnabled = !busy;
            screenBtn.ToolTip = "Choose the screen it opens on";
            screenBtn.Click += (s, e) =>
            {
                // Opening the menu also makes this card the selection, so the next redraw
                // highlights it.
                _selected = id;
                OpenScreenMenu(
                    screenBtn,
                    card.ScreenChoice,
                    true, snap.DefaultLabel, snap.Screens,
                    choice => Service.SetScreenAsync(id, choice, false),
                    game => { _gameWarn = game; HoldRedraw = false; Redraw(); });
            };
            Grid.SetColumn(screenBtn, 1);
            grid.Children.Add(screenBtn);

            var sizeLabel = Text("Size", "RafCap");
            sizeLabel.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(sizeLabel, 1);
            grid.Children.Add(sizeLabel);
            var sizes = new WrapPanel { Margin = new Thickness(0, 4, 0, 2) };
            // "auto" always comes first, followed by the card's own sizes. A null Sizes list gives
            // only the auto button.
            foreach (string size in new[] { "auto" }.Concat(card.Sizes ?? Array.Empty<string>()))
            {
                // A null Size counts as "auto". When auto is chosen and the resolved Shape is
                // known, its label shows that shape, for example "Auto (…)".
                bool chosen = (card.Size ?? "auto") == size;
                string label = size == "auto"
                    ? (chosen && card.Shape != null ? "Auto (" + DashPage.ShapeText(card.Shape) + ")" : "Auto")
                    : DashPage.ShapeText(size);
                var button = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 0, 6, 0),
                    BorderThickness = new Thickness(1),
                };
                button.SetResourceReference(Border.BackgroundProperty, chosen ? "RafDay" : "RafCardBg");
                button.SetResourceReference(Border.BorderBrushProperty, chosen ? "RafDay" : "RafBorder");
                button.Child = Text(label, null, 13, chosen ? "RafOnLight" : "RafText", FontWeights.Medium);
                button.Cursor = busy ? Cursors.Arrow : Cursors.Hand;
                button.ToolTip = size == "auto" ? "The size that fits its screen"
                    : "Show the " + DashPage.ShapeText(size) + " version";
                string clicked = size;
                button.MouseLeftButtonUp += (s, e) =>
                {
                    // Handled stops the click from reaching the tile's own handler. Clicks on the
                    // already-chosen size, or any click while busy, do nothing.
                    e.Handled = true;
                    if (!busy && !chosen)
                    {
                        _selected = id;
                        Act(() => Service.SetSizeAsync(id, clicked));
                    }
                };
                sizes.Children.Add(button);
            }
            Grid.SetRow(sizes, 1);
            Grid.SetColumn(sizes, 1);
            grid.Children.Add(sizes);
            // The aspect note needs the card's screen, a known Shape and a non-zero height to
            // avoid dividing by zero.
            var screen = snap.Screens.FirstOrDefault(o => o.Id == card.ScreenId);
            if (screen != null && card.Shape != null && screen.Height > 0)
            {
                double wanted = DashPlacement.Aspect(card.Shape);
                double actual = (double)screen.Width / screen.Height;
                // The comparison uses the log of the ratio, so wider and narrower screens are
                // treated the same. 0.12 is roughly a 12.7% difference either way. Example: wanted
                // 1.778 and actual 2.333 give |ln 0.762| ≈ 0.27, so the note says "wider" with
                // bars at the sides.
                if (wanted > 0 && Math.Abs(Math.Log(wanted / actual)) > 0.12)
                {
                    var note = Text(
                        "Made for " + DashPage.ShapeText(card.Shape) + ", on a "
                        + (actual > wanted ? "wider" : "narrower") + " screen: it shows smaller, with bars at the "
                        + (actual > wanted ? "sides." : "top and bottom."),
                        "RafFieldDesc", 0, "RafAccent");
                    note.Margin = new Thickness(0, 2, 0, 0);
                    Grid.SetRow(note, 2);
                    Grid.SetColumn(note, 1);
                    grid.Children.Add(note);
                }
            }
            return grid;
        }

        /// <summary>
        /// Returns null for an empty path or an unreadable image. Results, including failures, are
        /// cached per path for the life of the view.
        /// </summary>
        private BitmapImage Preview(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            if (_previews.TryGetValue(path, out var cached))
            {
                return cached;
            }
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open
                // afterwards. IgnoreImageCache makes a rewritten file at the same path load fresh
                // instead of coming from WPF's URI cache.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // Decoding at 720 pixels wide limits memory. The aspect ratio is kept because only
                // the width is set.
                image.DecodePixelWidth = 720;
                // Absolute is required, so a relative path throws UriFormatException, which lands
                // in the catch below.
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                // Freezing makes the bitmap read-only, which lets the one cached instance be
                // shared by every redraw.
                image.Freeze();
                _previews[path] = image;
            }
            catch (Exception e) when (e is System.IO.IOException || e is NotSupportedException
                                     || e is UriFormatException || e is UnauthorizedAccessException
                                     || e is System.IO.FileFormatException)
            {
                // Caching the failure as null makes later redraws return null from TryGetValue
                // without touching the file again.
                _previews[path] = null;
                return null;
            }
            return _previews[path];
        }
    }
}
