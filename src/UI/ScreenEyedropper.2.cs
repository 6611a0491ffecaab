/*
 * Opens a window covering the whole virtual desktop, across every monitor, and uses it as a colour
 * picker. Pick shows it modally and returns the _result that the left-click handler sets. A 60 ms
 * timer and every mouse move call Refresh, which samples the screen, updates the swatch and HEX
 * text, and keeps the tag beside the cursor. Sampling copies a small block of screen pixels with
 * System.Drawing and averages them.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace RendaTro.UI
{
    /// <summary>
    /// Reusable fullscreen screen-colour eyedropper. This window samples the 9x9 screen
    /// average around the cursor with GDI, shows a live swatch + HEX chip, and
    /// returns "#RRGGBB" on left click. Esc or right-click cancels (null).
    /// </summary>
    public sealed class ScreenEyedropper : Window
    {
        /// <summary>
        /// Returns the cursor in screen coordinates, the same space CopyFromScreen takes.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }

        /// <summary>
        /// With 9, half is 4, so the block runs from cursor − 4 to cursor + 4 on each axis.
        /// </summary>
        private const int SampleSize = 9;
        private const double ChipOffset = 26;

        private readonly Border _chip;
        private readonly TextBlock _hexText;
        private readonly StackPanel _tag;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Stays null unless a left click sampled successfully.
        /// </summary>
        private string _result;

        private ScreenEyedropper()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            // An alpha of 1 keeps the window barely visible while still catching clicks. Fully
            // transparent areas of a transparent WPF window do not receive mouse input.
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = true;
            Cursor = Cursors.Cross;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;

            _chip = new Border
            {
                Width = 44, Height = 44,
                BorderBrush = Brushes.White, BorderThickness = new Thickness(2),
                Background = Brushes.Black
            };
            _hexText = new TextBlock
            {
                Foreground = Brushes.White, FontFamily = RafFonts.Sans, FontSize = 14,
                Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
            };
            var hint = new TextBlock
            {
                Text = "CLICK TO PICK · ESC CANCELS", Foreground = Brushes.White,
                Opacity = 0.75, FontFamily = RafFonts.Sans, FontSize = 11,
                Margin = new Thickness(8, 2, 8, 0)
            };
            var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            labels.Children.Add(_hexText);
            labels.Children.Add(hint);

            _tag = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Background = new SolidColorBrush(Color.FromArgb(230, 5, 6, 10)),
                IsHitTestVisible = false
            };
            _tag.Children.Add(_chip);
            _tag.Children.Add(labels);

            var root = new Canvas();
            root.Children.Add(_tag);
            Content = root;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
            _timer.Tick += (s, e) => Refresh();
            // Activate and Focus give the window keyboard focus so Esc reaches KeyDown. The first
            // Refresh places the tag before the timer's first tick.
            Loaded += (s, e) => { Activate(); Focus(); Refresh(); _timer.Start(); };
            Closed += (s, e) => _timer.Stop();

            MouseMove += (s, e) => Refresh();
            MouseLeftButtonDown += (s, e) =>
            {
                Color c;
                // Samples again at click time. A failed sample yields null, the same result as
                // cancelling.
                _result = TrySample(out c) ? Hex(c) : null;
                Close();
            };
            MouseRightButtonDown += (s, e) => Close();
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };
        }

        /// <summary>Show the eyedropper modally; returns "#RRGGBB" or null if cancelled.</summary>
        public static string Pick(Window owner)
        {
            var w = new ScreenEyedropper();
            if (owner != null)
                w.Owner = owner;
            // Blocks until one of the handlers calls Close, then reads the result.
            w.ShowDialog();
            return w._result;
        }

        private void Refresh()
        {
            Color c;
            if (TrySample(out c))
            {
                _chip.Background = new SolidColorBrush(c);
                _hexText.Text = Hex(c);
            }

            // position the tag to the cursor, flipping away from the screen edges
            Point p = Mouse.GetPosition(this);
            // Before the first layout ActualWidth and ActualHeight are 0, so fixed estimates stand
            // in.
            double tagW = _tag.ActualWidth > 0 ? _tag.ActualWidth : 220;
            double tagH = _tag.ActualHeight > 0 ? _tag.ActualHeight : 44;
            // Flips the tag to the other side of the cursor when it would overflow. Width 1920,
            // p.X 1800 and tagW 220 give 2046 > 1920, so left = 1800 − 26 − 220 = 1554.
            double left = p.X + ChipOffset + tagW > ActualWidth ? p.X - ChipOffset - tagW : p.X + ChipOffset;
            double top = p.Y + ChipOffset + tagH > ActualHeight ? p.Y - ChipOffset - tagH : p.Y + ChipOffset;
            // Clamping at 0 keeps a flipped tag from leaving the top or left edge.
            Canvas.SetLeft(_tag, Math.Max(0, left));
            Canvas.SetTop(_tag, Math.Max(0, top));
        }

        /// <summary>
        /// Alpha is dropped; the string is always #RRGGBB in uppercase hex.
        /// </summary>
        private static string Hex(Color c) { return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B); }

        /// <summary>Average the 9x9 region around the mouse via GDI BitBlt.</summary>
        private static bool TrySample(out Color color)
        {
            // Black is the value left behind whenever sampling fails.
            color = Colors.Black;
            POINT pt;
            if (!GetCursorPos(out pt))
                return false;
            try
            {
                const int half = SampleSize / 2;
                using (var bmp = new System.Drawing.Bitmap(SampleSize, SampleSize, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (var g = System.Drawing.Graphics.FromImage(bmp))
                        g.CopyFromScreen(pt.X - half, pt.Y - half, 0, 0, new System.Drawing.Size(SampleSize, SampleSize));

                    long r = 0, g0 = 0, b = 0;
                    for (int y = 0; y < SampleSize; y++)
                        for (int x = 0; x < SampleSize; x++)
                        {
                            System.Drawing.Color px = bmp.GetPixel(x, y);
                            r += px.R; g0 += px.G; b += px.B;
                        }
                    // Integer division truncates each channel. A red sum of 10000 over 81 pixels
                    // gives 123.
                    long n = SampleSize * SampleSize;
                    color = Color.FromRgb((byte)(r / n), (byte)(g0 / n), (byte)(b / n));
                    return true;
                }
            }
            catch
            {
                // Any exception from the capture or the pixel reads counts as a failed sample.
                return false;
            }
        }
    }
}
