/*
 * Base WPF panel for a dashboard page: subclasses implement Draw, and the base decides when it
 * runs. While the page is visible, a two-second UI-thread timer calls Refresh. Refresh paints at
 * once from the service's snapshot and again after RefreshAsync finishes on the thread pool.
 * Render skips drawing when the snapshot is the same object as last shown or while HoldRedraw is
 * set. Act follows the same paint-now, paint-later pattern for user actions. The class also
 * supplies style-bound cards, text, buttons and sections, plus a screen chooser menu that holds
 * redraws while it is open.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace RendaTro.Dashboards.UI
{
    /// <summary>
    /// One Dashboards page: a snapshot in, visuals out. All the redrawing goes
    /// through the service's own shared store, so leaving and re-entering the
    /// page repaints instantly from what is already known.
    /// </summary>
    internal abstract class DashViewBase : StackPanel
    {
        protected readonly DashboardsService Service;
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so Refresh can touch the visuals directly.
        /// </summary>
        private readonly DispatcherTimer _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Holds the snapshot last passed to Draw, compared by reference, so a page redraws only
        /// when the service hands out a new snapshot object.
        /// </summary>
        private DashPageSnapshot _shown;

        protected DashViewBase(DashboardsService service)
        {
            Service = service;
            _poll.Tick += (_, _) => Refresh();

            // Poll the service only while the page is shown.
            IsVisibleChanged += (_, _) => { if (IsVisible) { Refresh(); _poll.Start(); } else { _poll.Stop(); } };
            // Unloading also stops the timer.
            Unloaded += (_, _) => _poll.Stop();
        }

        /// <summary>Draw from the current snapshot.</summary>
        protected abstract void Draw(DashPageSnapshot snap);

        protected void Refresh()
        {
            // Paints first from what is already cached, so the page appears at once.
            Render();
            // The continuation runs whether RefreshAsync succeeded or failed and sends Render back
            // to the UI thread; if no new snapshot arrived, the reference check skips the draw.
            Task.Run(Service.RefreshAsync).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(Render)));
        }

        /// <summary>Run a user action, then repaint (immediately from cache, then once more when fresh).</summary>
        protected void Act(Func<Task> action)
        {
            // After the action finishes or fails, Render runs again on the UI thread to show the
            // result.
            Task.Run(action).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(Render)));
            // Queued at Background priority, so this repaint runs after pending input and layout
            // work rather than inside the click handler.
            Dispatcher.BeginInvoke(new Action(Render), DispatcherPriority.Background);
        }

        /// <summary>
        /// Hold the redraws while a popup is open. A poll landing mid-menu rebuilt
        /// the panel under it, and the rebuild wiped the mouse capture the menu
        /// relies on — it closed the instant it opened.
        /// </summary>
        protected bool HoldRedraw { get; set; }

        private void Render()
        {
            var snap = Service.Snapshot;
            // While held, the method returns without setting _shown, so the first Render after the
            // hold lifts still draws the newer snapshot.
            if (ReferenceEquals(snap, _shown) || HoldRedraw)
            {
                return;
            }
            _shown = snap;
            Draw(snap);
        }

        /// <summary>Redraw from the current snapshot even if it has not changed — e.g. after editing a setting locally.</summary>
        protected void Redraw()
        {
            // Does nothing before the first draw or while a popup holds redraws.
            if (_shown != null && !HoldRedraw)
            {
                Draw(_shown);
            }
        }

        // ---- small helpers for the views -------------------------------------

        protected static Border Card(UIElement content)
        {
            var card = new Border { Child = content };
            // The style is bound by resource key with SetResourceReference rather than set once,
            // so a later change to that resource still applies.
            card.SetResourceReference(StyleProperty, "RafCard");
            return card;
        }

        protected static TextBlock Text(string text, string style = null, double size = 0, string brush = null, FontWeight? weight = null)
        {
            // Null text becomes empty, and a null style, brush or weight or a zero size leaves the
            // TextBlock default.
            var t = new TextBlock { Text = text ?? string.Empty, TextWrapping = TextWrapping.Wrap };
            if (style != null) t.SetResourceReference(StyleProperty, style);
            if (size > 0) t.FontSize = size;
            if (brush != null) t.SetResourceReference(TextBlock.ForegroundProperty, brush);
            if (weight != null) t.FontWeight = weight.Value;
            return t;
        }

        protected static Button Primary(string text, Action click)
        {
            var b = new Button
            {
                Content = text,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 8, 0),
            };
            b.SetResourceReference(StyleProperty, "RafPrimary");
            // click runs synchronously on the UI thread inside the handler.
            b.Click += (_, _) => click();
            return b;
        }

        protected static SimHub.Plugins.Styles.SHButtonSecondary Secondary(string text, Action click)
        {
            var b = new SimHub.Plugins.Styles.SHButtonSecondary
            {
                Content = text,
                Margin = new Thickness(0, 4, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            b.Click += (_, _) => click();
            return b;
        }

        protected static SimHub.Plugins.Styles.SHSection Section(string title, UIElement content) =>
            new SimHub.Plugins.Styles.SHSection { Title = title, ShowSeparator = true, Content = content };

        /// <summary>
        /// A screen chooser as a bare context menu (the label is its own button):
        /// "Default", "Automatic", then the screens.
        /// </summary>
        protected TextBlock ScreenMenu(string text, string current, bool withDefault, string defaultLabel,
            IReadOnlyList<DashScreenOption> screens, Func<string, Task> choose)
        {
            var link = Text(text + "  ▾", "RafCap");
            link.Cursor = Cursors.Hand;
            link.ToolTip = "Choose the screen";
            link.MouseLeftButtonUp += (_, e) =>
            {
                OpenScreenMenu(link, current, withDefault, defaultLabel, screens, choose, null);
                // The event is marked handled so the click does not bubble to parent elements
                // after the menu opens.
                e.Handled = true;
            };
            return link;
        }

        /// <summary>
        /// Pop the screen menu under an anchor.
        /// </summary>
        protected void OpenScreenMenu(FrameworkElement anchor, string current, bool withDefault, string defaultLabel,
            IReadOnlyList<DashScreenOption> screens, Func<string, Task> choose, Action<DashScreenOption> onGame)
        {
            var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

            // The automatic choices first, then one entry per screen.
            if (withDefault)
            {
                // These two entries pass "default" and "auto" to choose, while screen entries pass
                // their Id.
                menu.Items.Add(Choice("Default (" + defaultLabel + ")", "default", current, true, choose));
            }
            menu.Items.Add(Choice("Automatic: a spare screen near the game", "auto", current, true, choose));
            // The separator is added only when screens follow it.
            if (screens.Count > 0)
            {
                menu.Items.Add(new Separator());
            }

            foreach (var screen in screens)
            {
                var note = screen.Role == DashScreenRole.Game ? "  ·  the game is here"
                    : screen.Role == DashScreenRole.Main ? "  ·  main Windows screen"
                    : string.Empty;
                var used = screen.UsedBy != null ? "  ·  " + screen.UsedBy : string.Empty;
                var label = screen.Label + note + used;
                // Only when onGame is given does the game's screen get an enabled entry of its
                // own.
                if (screen.Role == DashScreenRole.Game && onGame != null)
                {
                    // The game's screen is handed to the caller instead of being chosen directly.
                    var game = screen;
                    var gameItem = new MenuItem { Header = label, IsChecked = screen.Id == current };
                    gameItem.Click += (_, _) => onGame(game);
                    menu.Items.Add(gameItem);
                    continue;
                }
                // The entry is enabled for every role except Game, so without onGame the game's
                // screen is listed but cannot be picked.
                menu.Items.Add(Choice(label, screen.Id, current, screen.Role != DashScreenRole.Game, choose));
            }

            // Lifting the hold and refreshing on close catches up with any snapshot that arrived
            // while the menu was open.
            menu.Closed += (_, _) => { HoldRedraw = false; Refresh(); };
            // The hold is set before the menu opens, so a poll landing during the open cannot
            // rebuild the panel under it.
            HoldRedraw = true;
            menu.IsOpen = true;
        }

        private MenuItem Choice(string header, string value, string current, bool enabled, Func<string, Task> choose)
        {
            // The tick shows on the entry whose value equals current, and with IsCheckable false a
            // click does not toggle it.
            var item = new MenuItem { Header = header, IsCheckable = false, IsChecked = value == current, IsEnabled = enabled };
            // The choice goes through Act, so choose runs on the thread pool and the page repaints
            // now and again when it finishes.
            item.Click += (_, _) => Act(() => choose(value));
            return item;
        }
    }
}
