/*
 * Shows a borderless, topmost window that the mouse clicks through and that stays off the taskbar.
 * It draws an adapter's heat and weight grid as a small bitmap stretched either over the whole
 * primary screen (Thumbnail) or over a tile at its top-left. Activate sets the mode, tells the
 * adapter, shows and lays out the window, then starts a 70 ms timer. Each tick fills one reused
 * snapshot, resizes the bitmap if the grid changed, composites its pixels, uploads them and
 * redraws the bar dots. OnSourceInitialized adds the click-through styles and reads the DPI scale
 * that ApplyLayout uses to turn screen pixels into WPF units.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using RendaTro.Interop;

namespace RendaTro.UI
{
    public sealed class OverlayWindow : Window
    {
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        /// <summary>
        /// Extended-style bits: TRANSPARENT lets mouse input fall through to windows below, LAYERED
        /// goes with it, and TOOLWINDOW keeps the window out of Alt+Tab.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_LAYERED = 0x00080000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        private readonly ISimuLightAdapter _adapter;
        private readonly DispatcherTimer _timer;
        private readonly Image _image;
        private readonly Canvas _canvas;
        private readonly TextBlock _label;
        /// <summary>
        /// Filled in place by the adapter on every tick instead of being reallocated.
        /// </summary>
        private readonly OverlaySnapshot _snap = new OverlaySnapshot();

        private WriteableBitmap _bmp;
        /// <summary>
        /// BGRA buffer of _cols*_rows*4 bytes. It is always replaced together with _bmp in
        /// EnsureBitmap.
        /// </summary>
        private byte[] _pixels;
        private int _cols, _rows;
        private OverlayMode _mode;
        /// <summary>
        /// Device pixels per WPF unit. They start at 1, so a layout done before the source exists
        /// treats screen bounds as units.
        /// </summary>
        private double _dpiX = 1, _dpiY = 1;

        public OverlayWindow(ISimuLightAdapter adapter)
        {
            _adapter = adapter;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            ShowActivated = false;
            IsHitTestVisible = false;
            Title = "Sim Ambiance Auto FX — sample overlay";

            _image = new Image { Stretch = Stretch.Fill, SnapsToDevicePixels = false };
            // Nearest-neighbour scaling keeps each grid cell a hard-edged block when the small
            // bitmap is stretched.
            RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.NearestNeighbor);

            _canvas = new Canvas { IsHitTestVisible = false };
            _label = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(8, 6, 0, 0),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 4, ShadowDepth = 0, Opacity = 0.9 },
                Text = "RACE AMBIANCE AUTO FX · sampling"
            };
            _canvas.Children.Add(_label);

            var grid = new Grid();
            grid.Children.Add(_image);
            grid.Children.Add(_canvas);
            Content = grid;

            _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(70) };
            _timer.Tick += (s, e) => RenderTick();
        }

        public OverlayMode Mode
        {
            get { return _mode; }
            // The setter re-lays-out at once. Activate writes _mode directly and calls ApplyLayout
            // itself.
            set { _mode = value; ApplyLayout(); }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
            // ORs the bits into the existing style so the styles WPF set stay in place.
            SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW);

            var src = PresentationSource.FromVisual(this);
            if (src != null && src.CompositionTarget != null)
            {
                // M11/M22 are the scale factors, for example 1.5 at 144 DPI. Non-positive values
                // fall back to 1 so the divisions in ApplyLayout stay valid.
                _dpiX = src.CompositionTarget.TransformToDevice.M11;
                _dpiY = src.CompositionTarget.TransformToDevice.M22;
                if (_dpiX <= 0) _dpiX = 1;
                if (_dpiY <= 0) _dpiY = 1;
            }
            ApplyLayout();
        }

        public void Activate(OverlayMode mode)
        {
            _mode = mode;
            if (_adapter != null)
                _adapter.SetOverlayActive(true);
            if (!IsVisible)
                Show();
            ApplyLayout();
            _timer.Start();
        }

        public void Deactivate()
        {
            // The timer stops before the adapter is told the overlay is off, so no tick asks for a
            // snapshot afterwards.
            _timer.Stop();
            if (_adapter != null)
                _adapter.SetOverlayActive(false);
            Hide();
        }

        private void ApplyLayout()
        {
            // Screen bounds are in device pixels. Dividing by the DPI factor gives units, for
            // example 1920 / 1.5 = 1280.
            var b = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            double ox = b.Left / _dpiX, oy = b.Top / _dpiY;
            double w = b.Width / _dpiX, h = b.Height / _dpiY;

            if (_mode == OverlayMode.Thumbnail)
            {
                Left = ox; Top = oy; Width = w; Height = h;
                _label.FontSize = 14;
            }
            else
            {
                // The tile is at most 560 wide, or the screen width less a 24-unit margin on each
                // side. Its height follows the width: 560 gives 560 / 5.33 + 26 ≈ 131.
                double tw = Math.Min(560, w - 48);
                double tileH = tw / 5.33 + 26;
                Left = ox + 24; Top = oy + 24; Width = tw; Height = tileH;
                _label.FontSize = 11;
            }
        }

        private void RenderTick()
        {
            if (_adapter == null) return;
            // The full captured frame is requested only in Thumbnail mode. The tile shows heat
            // alone.
            bool wantFrame = _mode == OverlayMode.Thumbnail;
            bool ok = _adapter.TryGetOverlaySnapshot(_snap, wantFrame);
            if (!ok) return;

            EnsureBitmap(_snap.Cols, _snap.Rows);
            Composite(_snap);
            // Stride is _cols*4 because Bgra32 uses four bytes per pixel.
            _bmp.WritePixels(new Int32Rect(0, 0, _cols, _rows), _pixels, _cols * 4, 0);
            DrawBars(_snap);
        }

        private void EnsureBitmap(int cols, int rows)
        {
            // Non-positive sizes keep the current bitmap. Reallocation happens only when the grid
            // size changes.
            if (cols <= 0 || rows <= 0) return;
            if (_bmp != null && _cols == cols && _rows == rows) return;
            _cols = cols;
            _rows = rows;
            _bmp = new WriteableBitmap(cols, rows, 96, 96, PixelFormats.Bgra32, null);
            _pixels = new byte[cols * rows * 4];
            _image.Source = _bmp;
        }

        /// <summary>
        /// Turns each grid cell into one BGRA pixel. Weights or heat values that are missing or too
        /// short count as 0 for the cells past their end.
        /// </summary>
        private void Composite(OverlaySnapshot s)
        {
            float[] weights = s.Weights;
            float[] heat = s.Heat;
            byte[] frame = s.Frame;
            // Indexing frame by i*4 relies on it being BGRA with the same cols*rows layout as the
            // grid.
            bool useFrame = _mode == OverlayMode.Thumbnail && s.HasFrame && frame != null;
            int n = _cols * _rows;

            for (int i = 0; i < n; i++)
            {
                float w = (weights != null && i < weights.Length) ? weights[i] : 0f;
                float h = (heat != null && i < heat.Length) ? heat[i] : 0f;
                // Heat is clamped to 0..1 and mapped to a ramp that rises through red, then green,
                // then blue. h = 0.5 gives r = 1, g = 0.3, b = 0; h = 1 gives 1, 1, 0.6.
                if (h < 0f) h = 0f; else if (h > 1f) h = 1f;

                double r = Clamp01(2.0 * h);
                double g = Clamp01(2.0 * h - 0.7);
                double b = Clamp01(2.0 * h - 1.4);

                double rr, gg, bb, alpha;
                if (useFrame)
                {
                    int di = i * 4;
                    double sB = frame[di], sG = frame[di + 1], sR = frame[di + 2];
                    // Cells with weight under 0.12 show the frame dimmed to 30% and get no heat
                    // tint.
                    if (w < 0.12)
                    {
                        rr = sR * 0.30; gg = sG * 0.30; bb = sB * 0.30;
                    }
                    else
                    {
                        // Blend factor for the heat tint, at most 0.55 when h = w = 1. For example
                        // h = 0.5 and w = 0.8 give k = 0.22.
                        double k = 0.55 * h * w;
                        rr = sR * (1 - k) + r * 255 * k;
                        gg = sG * (1 - k) + g * 255 * k;
                        bb = sB * (1 - k) + b * 255 * k;
                    }
                    alpha = 255;
                }
                else
                {
                    if (w < 0.12)
                    {
                        rr = gg = bb = 0;
                        // With no frame, low-weight cells are black shading. Alpha falls from
                        // 0.62*255 ≈ 158 at w = 0 to 0 at w = 0.12; w = 0.06 gives 79.
                        alpha = 255 * (0.62 * (1.0 - w / 0.12));
                    }
                    else
                    {
                        rr = r * 255; gg = g * 255; bb = b * 255;
                        // Alpha grows with both heat and weight. h = 1 and w = 1 give 0.69*255 =
                        // 175.95, which the byte cast truncates to 175.
                        alpha = 255 * (0.14 + 0.55 * h) * Clamp01(w);
                    }
                }
                int oi = i * 4;
                // Bytes go in Bgra32 order: blue, green, red, alpha.
                _pixels[oi] = (byte)bb;
                _pixels[oi + 1] = (byte)gg;
                _pixels[oi + 2] = (byte)rr;
                _pixels[oi + 3] = (byte)alpha;
            }
        }

        private void DrawBars(OverlaySnapshot s)
        {
            // Removes every child except index 0, which is _label, the first child added in the
            // constructor.
            for (int i = _canvas.Children.Count - 1; i >= 1; i--)
                _canvas.Children.RemoveAt(i);
            List<OverlayBar> bars = s.Bars;
            if (bars == null || bars.Count == 0) return;
            double cw = ActualWidth, ch = ActualHeight;
            if (cw <= 0 || ch <= 0) return;

            // The field of view is floored at 1 degree so the division below cannot hit zero or a
            // negative.
            double fov = Math.Max(1, s.FovDeg);
            double dia = _mode == OverlayMode.Thumbnail ? 13 : 7;
            double y = ch - (_mode == OverlayMode.Thumbnail ? 36.0 : 16.0);
            foreach (var bar in bars)
            {
                // Maps azimuth linearly across the width, with 0 at the centre. FovDeg 90 and
                // AzDeg 30 give 0.5 + 0.333 = 0.833. Bars outside the view are clamped to the
                // edge.
                double frameU = 0.5 + bar.AzDeg / fov;
                if (frameU < 0) frameU = 0; else if (frameU > 1) frameU = 1;
                double x = frameU * cw;
                var dot = new Ellipse
                {
                    Width = dia * 2, Height = dia * 2,
                    Fill = new SolidColorBrush(Color.FromRgb(bar.R, bar.G, bar.B)),
                    Stroke = Brushes.White,
                    StrokeThickness = _mode == OverlayMode.Thumbnail ? 2 : 1,
                    IsHitTestVisible = false
                };
                // dia works as a radius (the ellipse is 2*dia wide), so subtracting it centres the
                // dot on x,y.
                System.Windows.Controls.Canvas.SetLeft(dot, x - dia);
                System.Windows.Controls.Canvas.SetTop(dot, y - dia);
                _canvas.Children.Add(dot);
            }
        }

        private static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
    }
}
