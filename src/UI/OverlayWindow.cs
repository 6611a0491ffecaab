/*
 * Shows, above the game, how sampled screen cells turn into lamp colour, in a window that lets
 * every mouse click pass through to what lies beneath it. Activate tells the adapter the overlay
 * is live and starts a 70 ms timer. Each tick fills one reused snapshot, reallocates the bitmap
 * only when the grid size changes, and writes a BGRA value per cell into a shared byte buffer. It
 * then copies that buffer into the bitmap, which the Image stretches over the whole window, and
 * rebuilds the bar dots on a canvas layered above it. Position and size come from the primary
 * screen's pixel bounds, divided by DPI factors that are read once the window handle exists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using SWFE = System.Windows.Forms.Screen;
using RendaTro.Interop;

namespace RendaTro.UI
{
    /// <summary>
    /// The LED preview as a click-through, topmost overlay window.
    ///
    /// Two modes:
    ///   InPlace   — covers the primary screen with the sampled cell grid,
    ///               coloured by heat and faded by weight.
    ///   Thumbnail — a small view pinned near the top-left corner that shows
    ///               the captured screen frame tinted by the same heat ramp.
    /// Both draw one marker per LED bar at its azimuth along the bottom edge.
    ///
    /// Rendering is one WriteableBitmap, upscaled by WPF.
    /// </summary>
    public sealed class OverlayWindow : Window
    {
        /// <summary>
        /// Extended-style index and flags, OR-ed onto the handle in OnSourceInitialized:
        /// transparent plus layered sends mouse input through to the window below, and toolwindow
        /// keeps the overlay out of Alt+Tab.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_LAYERED = 0x80000;
        private const int WS_EX_TOOLWINDOW = 0x80;

        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        private readonly ISimuLightAdapter _adapter;
        private readonly DispatcherTimer _timer;
        private readonly Image _image;
        private readonly Canvas _canvas;
        private readonly TextBlock _label;
        /// <summary>
        /// Passed to TryGetOverlaySnapshot on every tick and read straight afterwards, so one
        /// object serves the whole life of the window.
        /// </summary>
        private readonly OverlaySnapshot _snap = new OverlaySnapshot();

        /// <summary>
        /// The pixel buffer holds _cols * _rows * 4 bytes. _cols and _rows record the size the
        /// bitmap was built for, so EnsureBitmap can tell when the snapshot grid has changed.
        /// </summary>
        private WriteableBitmap _bmp;
        private byte[] _pixels;
        private int _cols, _rows;

        private OverlayMode _mode;
        /// <summary>
        /// Device pixels per DIP; they stay 1.0 until OnSourceInitialized can read the real values.
        /// </summary>
        private double _dpiX = 1.0, _dpiY = 1.0;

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

            // Fill stretches the few-cells-wide bitmap across the window; nearest-neighbour
            // scaling keeps each cell a sharp block instead of blending it into its neighbours.
            _image = new Image { Stretch = Stretch.Fill, SnapsToDevicePixels = false };
            RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.NearestNeighbor);

            _canvas = new Canvas { IsHitTestVisible = false };
            _label = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(8, 6, 0, 0),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black, BlurRadius = 4, ShadowDepth = 0, Opacity = 0.9
                },
                Text = "AUTO FX · sampling",
            };
            _canvas.Children.Add(_label);

            Grid root = new Grid();
            root.Children.Add(_image);
            root.Children.Add(_canvas);
            Content = root;

            _timer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(70),   // ~14 Hz
            };
            _timer.Tick += delegate { RenderTick(); };
        }

        /// <summary>
        /// The setter lays the window out again at once but neither starts nor stops the timer.
        /// </summary>
        public OverlayMode Mode
        {
            get { return _mode; }
            set { _mode = value; ApplyLayout(); }
        }

        /// <summary>
        /// This is the first point at which a window handle exists, so the style bits can only be
        /// changed from here on. The new flags are OR-ed onto the current extended style so the
        /// bits WPF already set for the layered window are kept.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IntPtr h = new WindowInteropHelper(this).Handle;
            int ex = GetWindowLong(h, GWL_EXSTYLE);
            SetWindowLong(h, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW);

            var src = PresentationSource.FromVisual(this);
            if (src != null && src.CompositionTarget != null)
            {
                // TransformToDevice holds the scale on its diagonal, for example 1.5 at 150%
                // display scaling; a value of zero or less falls back to 1.
                _dpiX = src.CompositionTarget.TransformToDevice.M11;
                _dpiY = src.CompositionTarget.TransformToDevice.M22;
                if (_dpiX <= 0) _dpiX = 1.0;
                if (_dpiY <= 0) _dpiY = 1.0;
            }
            ApplyLayout();
        }

        /// <summary>Shows the overlay in the given mode and starts rendering.</summary>
        public void Activate(OverlayMode mode)
        {
            _mode = mode;
            if (_adapter != null) _adapter.SetOverlayActive(true);
            // On the first Show, OnSourceInitialized runs and already lays the window out with the
            // real DPI.
            if (!IsVisible) Show();                       // Show() must not steal focus
            // On later activations the window is already visible and only the mode may have
            // changed, so layout is applied again here.
            ApplyLayout();
            _timer.Start();
        }

        public void Deactivate()
        {
            _timer.Stop();
            if (_adapter != null) _adapter.SetOverlayActive(false);
            Hide();
        }

        private void ApplyLayout()
        {
            // Dividing physical pixels by the DPI factors gives DIPs: a 2560 x 1440 screen at 1.5
            // becomes 1706.67 x 960.
            var b = SWFE.PrimaryScreen.Bounds;          // physical pixels, primary monitor
            double l = b.Left / _dpiX, t = b.Top / _dpiY;
            double w = b.Width / _dpiX, h = b.Height / _dpiY;

            if (_mode == OverlayMode.InPlace)
            {
                Left = l; Top = t; Width = w; Height = h;
                _label.FontSize = 14;
            }
            else
            {
                // Fixed near the top-left corner.
                double tw = Math.Min(560.0, w - 48.0);
                double th = tw / 5.33 + 26.0;
                Left = l + 24; Top = t + 24; Width = tw; Height = th;
                _label.FontSize = 11;
            }
        }

        // -------------------------------------------------------------- render

        private void RenderTick()
        {
            // When no snapshot is available the tick returns early, so the last drawn frame and
            // dots stay on screen.
            if (_adapter == null) return;
            // The captured frame is asked for only in Thumbnail mode, because only Composite's
            // photo branch reads it.
            bool withFrame = (_mode == OverlayMode.Thumbnail);
            if (!_adapter.TryGetOverlaySnapshot(_snap, withFrame)) return;

            EnsureBitmap(_snap.Cols, _snap.Rows);
            Composite(_snap);

            // The stride is one row of Bgra32 in bytes, four per cell.
            _bmp.WritePixels(new Int32Rect(0, 0, _cols, _rows), _pixels, _cols * 4, 0);

            DrawBars(_snap);
        }

        private void EnsureBitmap(int cols, int rows)
        {
            // Non-positive sizes leave the current bitmap and buffer in place.
            if (cols <= 0 || rows <= 0) return;
            if (_bmp != null && _cols == cols && _rows == rows) return;

            _cols = cols; _rows = rows;
            _bmp = new WriteableBitmap(cols, rows, 96, 96, PixelFormats.Bgra32, null);
            _pixels = new byte[cols * rows * 4];
            // Pointing the Image at the new bitmap is what makes a size change visible.
            _image.Source = _bmp;
        }

        /// <summary>
        /// Weight gates emission: cells below a low floor go dark (a faint
        /// ghost in InPlace mode, a dimmed photo in Thumbnail mode). Above the
        /// floor, the cell takes the heat colour, weighted by the cell's weight.
        /// </summary>
        private void Composite(OverlaySnapshot s)
        {
            float[] weights = s.Weights;
            float[] heat = s.Heat;
            byte[] frame = s.Frame;
            bool usePhoto = (_mode == OverlayMode.Thumbnail && s.HasFrame && frame != null);

            int n = _cols * _rows;
            for (int i = 0; i < n; i++)
            {
                // A weights or heat array shorter than the grid reads as 0 for the cells it lacks.
                float w = (weights != null && i < weights.Length) ? weights[i] : 0f;
                float h = (heat != null && i < heat.Length) ? heat[i] : 0f;
                if (h < 0f) h = 0f; else if (h > 1f) h = 1f;

                // Heat ramp: black -> red -> yellow -> white.
                double r = Clamp01(2.0 * h);
                double g = Clamp01(2.0 * h - 0.7);
                double b = Clamp01(2.0 * h - 1.4);

                double R, G, B, A;
                if (usePhoto)
                {
                    // Screen photo, tinted toward the heat ramp by heat and
                    // weight. The snapshot frame is BGRA.
                    int si = i * 4;
                    double pb = frame[si], pg = frame[si + 1], pr = frame[si + 2];

                    if (w < 0.12)
                    {
                        // Unlit cell: a dim photo ghost.
                        B = pb * 0.30; G = pg * 0.30; R = pr * 0.30;
                    }
                    else
                    {
                        // The mix is strongest at h = w = 1, where tintAmt = 0.55: a photo blue of
                        // 100 with ramp blue 1 becomes 100 * 0.45 + 255 * 0.55 ≈ 185.
                        double tintAmt = 0.55 * h * w;        // tint toward the heat colour
                        B = pb * (1.0 - tintAmt) + b * 255 * tintAmt;
                        G = pg * (1.0 - tintAmt) + g * 255 * tintAmt;
                        R = pr * (1.0 - tintAmt) + r * 255 * tintAmt;
                    }
                    A = 255;
                }
                else if (w < 0.12)
                {
                    R = G = B = 0;
                    // Alpha fades linearly from 158 at w = 0 to 0 at w = 0.12, so the
                    // least-weighted cells show the darkest ghost.
                    A = 255 * (0.62 * (1.0 - w / 0.12));      // faint ghost of the lamp grid
                }
                else
                {
                    R = r * 255; G = g * 255; B = b * 255;
                    // Alpha rises with heat and is scaled by the weight.
                    A = 255 * (0.14 + 0.55 * h) * Clamp01(w);
                }

                int p = i * 4;
                // Bytes are written in B, G, R, A order to match PixelFormats.Bgra32.
                _pixels[p] = (byte)B;
                _pixels[p + 1] = (byte)G;
                _pixels[p + 2] = (byte)R;
                _pixels[p + 3] = (byte)A;
            }
        }

        private void DrawBars(OverlaySnapshot s)
        {
            // Clear the previous markers; child 0 is the label.
            for (int i = _canvas.Children.Count - 1; i >= 1; i--) _canvas.Children.RemoveAt(i);

            List<OverlayBar> bars = s.Bars;
            if (bars == null || bars.Count == 0) return;

            double vw = ActualWidth, vh = ActualHeight;
            if (vw <= 0 || vh <= 0) return;

            // The floor of 1 degree keeps the division below away from zero.
            double fov = Math.Max(1.0, s.FovDeg);
            double dotSize = (_mode == OverlayMode.InPlace) ? 13 : 7;

            // Markers sit along the bottom of the view at their azimuth.
            double bottomMargin = (_mode == OverlayMode.InPlace) ? 36 : 16;
            double y = vh - bottomMargin;

            foreach (OverlayBar bar in bars)
            {
                // u = 0.5 is the view centre: with fov 90, az = -30 gives u ≈ 0.167. Bars beyond
                // half the FOV are clamped so they stay pinned to the left or right edge.
                double u = 0.5 + bar.AzDeg / fov;
                if (u < 0) u = 0; else if (u > 1) u = 1;
                double x = u * vw;

                Ellipse dot = new Ellipse
                {
                    Width = dotSize * 2, Height = dotSize * 2,
                    Fill = new SolidColorBrush(Color.FromRgb(bar.R, bar.G, bar.B)),
                    Stroke = Brushes.White,
                    StrokeThickness = (_mode == OverlayMode.InPlace) ? 2 : 1,
                    IsHitTestVisible = false,
                };
                // dotSize is a radius and the ellipse is twice that across, so offsetting by
                // dotSize centres the dot on (x, y).
                Canvas.SetLeft(dot, x - dotSize);
                Canvas.SetTop(dot, y - dotSize);
                _canvas.Children.Add(dot);
            }
        }

        private static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
    }
}
