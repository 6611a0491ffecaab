/*
 * The monitor arrangement picker (Capture section and guided-setup step 2): the attached screens
 * drawn to scale where they sit on the desktop, the ones in the pick lit. Clicking a screen adds it
 * to or takes it out of the pick. Apply (or CommitPending) points the capture at the picked
 * screens, records them as the reference setup and raises Applied. Reload redraws from the light
 * adapter and drops a pick that was not applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RendaTro.Interop;

namespace RendaTro.UI
{
    public sealed class MonitorMapView : StackPanel
    {
        private readonly BrilaZoPlugin _plugin;
        private readonly double _width;
        private readonly Canvas _map = new Canvas { Margin = new Thickness(0, 0, 0, 6) };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        private readonly Button _apply = new Button { Content = "Use these screens", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 3, 10, 3) };
        private List<MonitorInfo> _screens = new List<MonitorInfo>();
        private HashSet<string> _current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _picked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public event EventHandler Applied;

        public MonitorMapView(BrilaZoPlugin plugin, double width)
        {
            _plugin = plugin;
            _width = width;
            Width = width;
            _status.SetResourceReference(TextBlock.ForegroundProperty, "RafTextDim");
            _apply.Click += delegate { CommitPending(); };
            Children.Add(_map);
            Children.Add(_status);
            Children.Add(_apply);
            Reload();
        }

        // A pick that differs from what the capture reads now, and is not empty.
        public bool HasPendingChange => _picked.Count > 0 && !_picked.SetEquals(_current);

        public void Reload()
        {
            ISimuLightAdapter lights = _plugin.SimuLight;
            _screens = lights?.GetMonitors()?.ToList() ?? new List<MonitorInfo>();
            CaptureSelection sel = lights?.GetCaptureSelection();
            _current = new HashSet<string>((sel?.Resolved ?? new List<MonitorInfo>()).Select(m => m.Key), StringComparer.OrdinalIgnoreCase);
            _picked = new HashSet<string>(_current, StringComparer.OrdinalIgnoreCase);
            Draw();
        }

        public void CommitPending()
        {
            if (!HasPendingChange) return;
            List<MonitorInfo> chosen = _screens.Where(m => _picked.Contains(m.Key)).ToList();
            // A refused switch leaves the recorded setup as it was, as the plug-in's own fixes do.
            if (!_plugin.SimuLight.SetCaptureMonitors(chosen.Select(m => m.Key).ToList())) return;
            _plugin.RecordCaptureSetup(chosen);
            _plugin.NoteCaptureChanged();
            Reload();
            Applied?.Invoke(this, EventArgs.Empty);
        }

        private void Draw()
        {
            _map.Children.Clear();
            MonitorLayout.Bounds(_screens, out int left, out int top, out int width, out int height);
            double scale = width > 0 ? _width / width : 0;
            _map.Width = _width;
            _map.Height = height * scale;
            foreach (MonitorInfo m in _screens)
            {
                bool on = _picked.Contains(m.Key);
                var tile = new Border
                {
                    Width = Math.Max(0, m.Width * scale - 4),
                    Height = Math.Max(0, m.Height * scale - 4),
                    BorderThickness = new Thickness(on ? 2 : 1),
                    Cursor = Cursors.Hand,
                    Tag = m.Key,
                    ToolTip = "Click to add this screen to the capture or take it out.",
                    Child = new TextBlock
                    {
                        Text = m.Name + "\n" + m.SizeText + (m.IsPrimary ? " · main" : string.Empty),
                        TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    }
                };
                tile.SetResourceReference(Border.BorderBrushProperty, on ? "RafAccent" : "RafBorder");
                tile.SetResourceReference(Border.BackgroundProperty, on ? "RafRaise" : "RafVoid");
                ((TextBlock)tile.Child).SetResourceReference(TextBlock.ForegroundProperty, on ? "RafText" : "RafTextDim");
                tile.MouseLeftButtonUp += Tile_Click;
                Canvas.SetLeft(tile, (m.X - left) * scale + 2);
                Canvas.SetTop(tile, (m.Y - top) * scale + 2);
                _map.Children.Add(tile);
            }
            List<MonitorInfo> picked = _screens.Where(m => _picked.Contains(m.Key)).ToList();
            _status.Text = _screens.Count == 0
                ? "No screens found. SimuLight reports the monitors once it is running."
                : (picked.Count == 0 ? "No screen picked." : "Capture: " + MonitorLayout.Describe(picked) + (HasPendingChange ? " (not applied yet)" : string.Empty));
            _apply.IsEnabled = HasPendingChange;
        }

        private void Tile_Click(object sender, MouseButtonEventArgs e)
        {
            string key = (sender as FrameworkElement)?.Tag as string;
            if (key == null) return;
            if (!_picked.Remove(key)) _picked.Add(key);
            Draw();
        }
    }
}
