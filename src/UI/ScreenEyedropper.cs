/*
 * Picks one colour from anywhere on screen through a modal, almost invisible window that covers
 * every monitor. Pick shows the window and, once ShowDialog returns, hands back whatever the
 * left-click handler stored. While the window is open, a 60 ms timer and every mouse move both
 * call Refresh, which samples under the cursor and moves the swatch tag beside it. A left click
 * takes one fresh sample and stores it as hex, or null if sampling fails. A right click or Esc
 * closes the window and leaves the result null.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DColor = System.Drawing.Color;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace RendaTro.UI
{
    /// <summary>
    /// A one-shot screen colour picker. A nearly invisible, topmost,
    /// borderless window covers the whole virtual screen; a swatch and hex
    /// readout follow the cursor. Samples with GDI CopyFromScreen, averaging
    /// a small box of pixels centred on the cursor.
    /// </summary>
    public sealed class ScreenEyedropper : Window
    {
        /// <summary>
        /// Odd so that SampleSize / 2 = 4 pixels lie on each side of the cursor pixel.
        /// </summary>
        private const int SampleSize = 9;                 // odd, centred on the cursor
        private const double ChipOffset = 26.0;           // cursor -> tag offset

        private readonly Border _chip;
        private readonly TextBlock _hexText;
        private readonly StackPanel _tag;
        private readonly System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Stays null unless the left-click handler sampled successfully before closing.
        /// </summary>
        private string _result;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        private ScreenEyedropper()
        {
            // Borderless, topmost, layered window. The background alpha of 1
            // keeps it effectively invisible while still receiving mouse input.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = true;
            Cursor = Cursors.Cross;

            WindowStartupLocation = WindowStartupLocation.Manual;
            // Virtual-screen values are in DIPs and span every monitor; the origin is negative
            // when a monitor sits left of or above the primary one.
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;

            _chip = new Border
            {
                Width = 44, Height = 44,
                BorderBrush = Brushes.White, BorderThickness = new Thickness(2),
                Background = Brushes.Black,
            };
            _hexText = new TextBlock
            {
                Foreground = Brushes.White, FontFamily = RafFonts.Sans, FontSize = 14,
                Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            TextBlock hint = new TextBlock
            {
                Text = "CLICK TO PICK · ESC CANCELS",
                Foreground = Brushes.White, Opacity = 0.75,
                FontFamily = RafFonts.Sans, FontSize = 11,
                Margin = new Thickness(8, 2, 8, 0),
            };
            StackPanel hexStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            hexStack.Children.Add(_hexText);
            hexStack.Children.Add(hint);

            _tag = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Background = new SolidColorBrush(Color.FromArgb(230, 5, 6, 10)),
                IsHitTestVisible = false,
            };
            _tag.Children.Add(_chip);
            _tag.Children.Add(hexStack);

            Canvas canvas = new Canvas();
            canvas.Children.Add(_tag);
            Content = canvas;

            // The timer keeps the swatch current while the mouse is still but the content under it
            // changes.
            _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
            _timer.Tick += delegate { Refresh(); };

            // Activating and focusing the window on load lets KeyDown receive Esc; the timer
            // starts only once the window is on screen.
            Loaded += delegate { Activate(); Focus(); Refresh(); _timer.Start(); };
            // Stopping the timer on close ends the screen sampling once the picker is gone.
            Closed += delegate { _timer.Stop(); };
            MouseMove += delegate { Refresh(); };
            MouseLeftButtonDown += delegate
            {
                Color c;
                // Sampling again at the moment of the click means the stored colour is the one
                // under the cursor then, not the last timer sample.
                _result = TrySample(out c) ? Hex(c) : null;
                Close();
            };
            MouseRightButtonDown += delegate { Close(); };
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape) Close(); };
        }

        /// <summary>
        /// Shows the picker modally. Returns an "#RRGGBB" hex string on a
        /// successful pick, or null on Esc/right-click/capture failure.
        /// </summary>
        public static string Pick(Window owner)
        {
            ScreenEyedropper picker = new ScreenEyedropper();
            if (owner != null) picker.Owner = owner;
            // ShowDialog blocks until one of the handlers calls Close, so _result is final once it
            // returns.
            picker.ShowDialog();
            return picker._result;
        }

        private void Refresh()
        {
            Color c;
            if (TrySample(out c))
            {
                _chip.Background = new SolidColorBrush(c);
                _hexText.Text = Hex(c);
            }

            Point cur = Mouse.GetPosition(this);
            // Before the first layout pass ActualWidth and ActualHeight are 0, so fallback sizes
            // stand in.
            double tw = _tag.ActualWidth > 0 ? _tag.ActualWidth : 220;
            double th = _tag.ActualHeight > 0 ? _tag.ActualHeight : 44;

            // Invert the tag's offset axis-wise once it runs out of room, so
            // it never clips off an edge.
            double x = (cur.X + ChipOffset + tw > ActualWidth) ? (cur.X - ChipOffset - tw) : (cur.X + ChipOffset);
            double y = (cur.Y + ChipOffset + th > ActualHeight) ? (cur.Y - ChipOffset - th) : (cur.Y + ChipOffset);
            Canvas.SetLeft(_tag, Math.Max(0, x));
            Canvas.SetTop(_tag, Math.Max(0, y));
        }

        private static string Hex(Color c)
        {
            // Each channel is written as two uppercase hex digits; alpha is left out.
            return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }

        /// <summary>
        /// Box-averages a SampleSize x SampleSize screen patch centred on the
        /// cursor's physical-pixel position. CopyFromScreen takes physical
        /// pixel coordinates, independent of WPF's per-monitor DPI scaling.
        /// </summary>
        private static bool TrySample(out Color color)
        {
            color = Colors.Black;
            POINT p;
            if (!GetCursorPos(out p)) return false;
            try
            {
                using (Bitmap bmp = new Bitmap(SampleSize, SampleSize, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(p.X - SampleSize / 2, p.Y - SampleSize / 2, 0, 0, new System.Drawing.Size(SampleSize, SampleSize));
                    long sumR = 0, sumG = 0, sumB = 0;
                    for (int y = 0; y < SampleSize; y++)
                        for (int x = 0; x < SampleSize; x++)
                        {
                            DColor px = bmp.GetPixel(x, y);
                            sumR += px.R; sumG += px.G; sumB += px.B;
                        }
                    const int count = SampleSize * SampleSize;
                    // Integer division truncates each channel: a red sum of 10000 over 81 pixels
                    // gives 123.
                    color = Color.FromRgb((byte)(sumR / count), (byte)(sumG / count), (byte)(sumB / count));
                    return true;
                }
            }
            catch
            {
                // Any exception from bitmap creation or screen capture is turned into false, and
                // the caller keeps its previous colour.
                return false;
            }
        }
    }
}
