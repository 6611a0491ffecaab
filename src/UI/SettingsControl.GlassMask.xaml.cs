/*
 * Runs the glass and interior mask editor. A game frame is frozen from the plugin's preview
 * capture, either at once or after a countdown, and shown with an optional brightness gain. The
 * user paints on a _glCols × _glRows boolean grid: brush strokes change _glassBase, and
 * RecomposeGlass then rebuilds _glassEdit, the mask that is shown, saved and sent to SimuLight.
 * The heatmap toggle pulls a light field from SimuLight and colours only the cells _glassEdit
 * allows. Save, Save As and Overwrite store clones of the mask, the base, the zones and a JPEG of
 * the frozen frame into a named per-game, per-car profile, working on the live car or a picked one
 * as _glassFollowLive selects. Dropdown rebuilds run under _syncingGlassProfiles, so selection
 * changes made in code don't trigger loads.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SimHub.Plugins;
using RendaTro.Interop;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Intersection-over-union of two masks, compared only over the shorter array's length; a
        /// null mask, or two masks with no true cells, scores 0. Example: a = [T,T,F] and b =
        /// [T,F,F] give intersection 1 and union 2, so 0.5.
        /// </summary>
        private static double MaskIoU(bool[] a, bool[] b)
        {
            if (a == null || b == null) return 0;
            int inter = 0, uni = 0, n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                if (a[i] && b[i]) inter++;
                if (a[i] || b[i]) uni++;
            }
            // The uni == 0 check covers empty or all-false masks, returning 0 instead of dividing
            // by zero.
            return uni == 0 ? 0 : (double)inter / uni;
        }

        // ---------- Background-glass fine tune -------------------------------------
        // Edits a separate on/off GLASS mask (or the interior mask when _glassEditInterior is set) on the
        // editor grid. Below: the grid's size, painting the on/off base mask with the mouse, the
        // brightness preview of the frozen frame, the heatmap, and the saved profile list.
        private void GlassHost_SizeChanged(object sender, SizeChangedEventArgs e) { RenderGlassZones(); }

        // ---- freehand glass brushing on the editor grid (left = glass on, right = off) ---
        private void GlassInput_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Painting is ignored until an edited mask exists, so no strokes are recorded before a
            // mask is loaded.
            if (_glassEdit == null) return;
            _glassPainting = true;
            // The left button paints glass on (true); any other button, right or middle, paints
            // off (false).
            _glassPaintValue = e.ChangedButton == MouseButton.Left;
            // Capturing the mouse keeps MouseMove and MouseUp arriving while the pointer is
            // outside the grid, so a drag that leaves the grid still ends with the release.
            GlassInput.CaptureMouse();
            // Painting on press makes a click without movement still mark the cell under the
            // pointer.
            PaintGlassAt(e.GetPosition(GlassInput));
        }
        private void GlassInput_MouseMove(object sender, MouseEventArgs e) { if (_glassPainting) PaintGlassAt(e.GetPosition(GlassInput)); }
        /// <summary>
        /// Releasing always ends the stroke and the capture, even if no painting started.
        /// </summary>
        private void GlassInput_MouseUp(object sender, MouseButtonEventArgs e) { _glassPainting = false; GlassInput.ReleaseMouseCapture(); }
        private void PaintGlassAt(Point p)
        {
            double w = GlassInput.ActualWidth, h = GlassInput.ActualHeight;
            int total = _glCols * _glRows;
            // A grid with no laid-out size paints nothing, which also avoids dividing by zero
            // below.
            if (w <= 0 || h <= 0) return;
            // The base mask is created, or replaced with an empty one, whenever its length doesn't
            // match the grid. A change in grid size therefore drops earlier brush strokes.
            if (_glassBase == null || _glassBase.Length != total) _glassBase = new bool[total];
            // The fractions are clamped to [0, 0.999] so the cell index stays below _glCols and
            // _glRows, even for captured pointer positions past the edge. Example: width 400,
            // _glCols 40 and p.X 400 give fx 0.999, so cx is 39.
            double fx = p.X / w; if (fx < 0) fx = 0; else if (fx > 0.999) fx = 0.999;
            double fy = p.Y / h; if (fy < 0) fy = 0; else if (fy > 0.999) fy = 0.999;
            int cx = (int)(fx * _glCols), cy = (int)(fy * _glRows);
            // Brush shape from its size. Size 1 gives r 0 and ir 0, a single cell. Size 4 gives r
            // 1.5 and a 3×3 window with r2 4.0; the corner at (1,1) has distance² 2, so all 9
            // cells are painted. Size 5 gives ir 2 and r2 6.25; the corners at (2,2) with 8 are
            // dropped, while (2,1) with 5 is kept, giving a 21-cell disc.
            double r = (_glassBrushSize - 1) / 2.0;
            int ir = (int)Math.Floor(r);
            double r2 = (r + 0.5) * (r + 0.5);
            // changed records whether any cell actually flipped, so dragging over cells already
            // painted doesn't recompose or touch the status.
            bool changed = false;
            for (int dy = -ir; dy <= ir; dy++)
            {
                int y = cy + dy; if (y < 0 || y >= _glRows) continue;
                for (int dx = -ir; dx <= ir; dx++)
                {
                    int x = cx + dx; if (x < 0 || x >= _glCols) continue;
                    // Size 1 skips the distance test; larger brushes keep only cells inside the
                    // rounded circle.
                    if (_glassBrushSize > 1 && (double)(dx * dx + dy * dy) > r2) continue;
                    // Cells are stored row-major: row y starts at y * _glCols.
                    int idx = y * _glCols + x;
                    // Only cells that differ from the paint value are written and counted as
                    // changes.
                    if (_glassBase[idx] != _glassPaintValue) { _glassBase[idx] = _glassPaintValue; changed = true; }
                }
            }
            if (changed)
            {
                RecomposeGlass();
                // Zones composite ON TOP of the brush (zone wins), so a brushed spot that a zone also
                // covers won't visibly change; flag the spot being brushed, only when zones exist.
                int brushedIdx = cy * _glCols + cx;
                // The warning fires only when zones exist and the recomposed cell under the brush
                // centre still differs from what was painted, which shows a zone overrode the
                // stroke there.
                if (_glassZones != null && _glassZones.Count > 0 && _glassEdit != null && brushedIdx >= 0 && brushedIdx < _glassEdit.Length && _glassEdit[brushedIdx] != _glassPaintValue)
                    GlassStatus.Text = "Heads-up: a ZONE covers this spot, and zones sit on top of the brush — so the brush won't show here. Move/Delete the zone (Zones tool) to let the brush through.";
            }
        }
        // relight the live game while the editor is open (only if we're following the live car and painted)
        private void LiveApplyGlassIfFollowing()
        {
            // Pushes the edited mask to the running light output only when following the live car,
            // with a mask and a known live car name. _glassEditInterior chooses the interior or
            // glass target.
            if (_glassFollowLive && _glassEdit != null && !string.IsNullOrEmpty(_plugin.CurrentCar))
            {
                if (_glassEditInterior)
                {
                    _plugin.SimuLight.SetInteriorMask(_glassEdit);
                }
                else
                {
                    _plugin.SimuLight.SetGlassMask(_glassEdit);
                }
            }
        }
        private void GlassBrightSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider's value becomes the preview gain, and the frame is re-rendered from the
            // untouched raw buffer.
            _glassBrightness = Dial.Raw(GlassBrightSlider);
            Dial.Show(GlassBrightValue, GlassBrightSlider);
            RenderGlassFrame();
        }
        // Show the frozen frame, brightened by the slider's gain (gains at or below 1 show it unchanged).
        private void RenderGlassFrame()
        {
            var raw = _glassFrameRaw;
            // With no frozen frame, the image is left as it is.
            if (raw == null || _glassFrameRawW <= 0 || _glassFrameRawH <= 0) return;
            int w = _glassFrameRawW, h = _glassFrameRawH;
            // The bitmap is reused between renders and rebuilt only when the frame size changes.
            if (_glassFrameBmp == null || _glassFrameBmp.PixelWidth != w || _glassFrameBmp.PixelHeight != h)
                _glassFrameBmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            double gain = _glassBrightness;
            // The small tolerance treats slider values that sit a hair above 1 as 1. Gains at or
            // below 1 copy the raw pixels, so the preview is never darkened.
            if (gain <= 1.0001)
            {
                // The stride is w * 4 because Bgra32 uses four bytes per pixel.
                _glassFrameBmp.WritePixels(new Int32Rect(0, 0, w, h), raw, w * 4, 0);
            }
            else
            {
                // Brightening goes into a new buffer so _glassFrameRaw stays unscaled and repeated
                // slider moves don't compound. Example at gain 1.8: channel 100 becomes 180, and
                // 200 becomes 360, clamped to 255. Alpha is copied unchanged.
                var lit = new byte[raw.Length];
                for (int i = 0; i < raw.Length; i += 4)
                {
                    lit[i] = (byte)Math.Min(255.0, raw[i] * gain);
                    lit[i + 1] = (byte)Math.Min(255.0, raw[i + 1] * gain);
                    lit[i + 2] = (byte)Math.Min(255.0, raw[i + 2] * gain);
                    lit[i + 3] = raw[i + 3];
                }
                _glassFrameBmp.WritePixels(new Int32Rect(0, 0, w, h), lit, w * 4, 0);
            }
            GlassFrameImage.Source = _glassFrameBmp;
            // The auto view shows the same bitmap only while it is active.
            if (_glassAutoViewActive && GlassFrameImageAuto != null) GlassFrameImageAuto.Source = _glassFrameBmp;
        }
        private void GlassFreeze_Click(object sender, RoutedEventArgs e)
        {
            // On success the buffer and its size become the frozen frame, which is rendered and
            // replaces the no-frame placeholder. A null sender suppresses both status messages, so
            // a caller can freeze silently.
            if (_plugin.SimuLight.TryCopyPreviewFrame(1280, out var b, out int w, out int h))
            { _glassFrameRaw = b; _glassFrameRawW = w; _glassFrameRawH = h; RenderGlassFrame(); GlassNoFrame.Visibility = Visibility.Collapsed; if (sender != null) GlassStatus.Text = "Frame frozen — paint the glass (left=glass, right=erase), then Save."; }
            else if (sender != null) GlassStatus.Text = "No screen capture available yet (is SimHub capturing the game?).";
        }
        // Countdown-then-freeze: lets the user get in position before the frame is grabbed
        // (the button's Tag can set the number of seconds, default 5).
        private void GlassFreezeCountdown_Click(object sender, RoutedEventArgs e)
        {
            int seconds = 5;
            // The button's Tag, if it parses as an integer, overrides the 5-second default. Zero
            // or negative values still wait for one tick, because the first tick decrements before
            // the check.
            if (sender is FrameworkElement fe && fe.Tag != null && int.TryParse(fe.Tag.ToString(), out int parsed)) seconds = parsed;
            // The timer is created and its Tick handler attached only once, so repeated clicks
            // never stack handlers.
            if (_glassCountdownTimer == null)
            {
                _glassCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _glassCountdownTimer.Tick += GlassCountdown_Tick;
            }
            // Stopping before resetting makes a click during a countdown restart it from the full
            // count.
            _glassCountdownTimer.Stop();
            _glassCountdownLeft = seconds;
            GlassStatus.Text = $"Freezing in {_glassCountdownLeft}… get in position.";
            _glassCountdownTimer.Start();
        }
        private void GlassCountdown_Tick(object sender, EventArgs e)
        {
            // With 5 seconds the status shows 4, 3, 2 and 1 on the first four ticks, and the fifth
            // tick, 5 seconds after the click, freezes the frame.
            _glassCountdownLeft--;
            if (_glassCountdownLeft > 0) { GlassStatus.Text = $"Freezing in {_glassCountdownLeft}…"; return; }
            _glassCountdownTimer.Stop();
            GlassFreeze_Click(this, null);
            // Replaces the freeze status with the painting hint whenever a frozen frame is
            // present.
            if (_glassFrameRaw != null) GlassStatus.Text = "Frame frozen — paint the glass (left=glass, right=erase), then Save.";
        }

        // JPEG-encode the FROZEN background frame, downscaled to 640 px wide, so it can travel with
        // the profile. Null when no frame was captured yet.
        private byte[] EncodeGlassReference()
        {
            var raw = _glassFrameRaw;
            // With no frozen frame there is nothing to encode, so the profile gets no reference
            // image.
            if (raw == null || _glassFrameRawW <= 0 || _glassFrameRawH <= 0) return null;
            // Any failure while building or encoding returns null, just as a missing frame does,
            // so saving goes on without a reference.
            try
            {
                var full = BitmapSource.Create(_glassFrameRawW, _glassFrameRawH, 96, 96,
                    PixelFormats.Bgra32, null, raw, _glassFrameRawW * 4);
                BitmapSource src = full;
                // Only frames wider than 640 px are scaled, by one uniform factor that keeps the
                // aspect ratio. Example: 1280×720 gives s = 0.5, so 640×360. Narrower frames are
                // encoded at their own size.
                if (_glassFrameRawW > 640)
                {
                    double s = 640.0 / _glassFrameRawW;
                    src = new TransformedBitmap(full, new ScaleTransform(s, s));
                }
                // Quality 75 trades image detail for a smaller profile.
                var enc = new JpegBitmapEncoder { QualityLevel = 75 };
                enc.Frames.Add(BitmapFrame.Create(src));
                using (var ms = new MemoryStream()) { enc.Save(ms); return ms.ToArray(); }
            }
            catch { return null; }
        }

        // Decode a profile's stored JPEG reference back to BGRA.
        private bool TryDecodeGlassReference(byte[] jpeg, out byte[] bgra, out int w, out int h)
        {
            // The out values are set first, so every failure path returns null and zero sizes.
            bgra = null; w = 0; h = 0;
            if (jpeg == null || jpeg.Length == 0) return false;
            try
            {
                // The decoded frame is converted to Bgra32 so the result has the same layout as
                // captured frames. OnLoad reads all pixels while the stream is open, and only the
                // first frame is used.
                var conv = new FormatConvertedBitmap(new JpegBitmapDecoder(new MemoryStream(jpeg),
                    BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0],
                    PixelFormats.Bgra32, null, 0);
                w = conv.PixelWidth; h = conv.PixelHeight;
                // The buffer holds w × h pixels at 4 bytes each, copied with a stride of w * 4.
                bgra = new byte[w * h * 4];
                conv.CopyPixels(bgra, w * 4, 0);
                return true;
            }
            catch { return false; }
        }
        private void GlassHeat_Click(object sender, RoutedEventArgs e)
        {
            // The flag drives the button label, SimuLight's heatmap state and which preview layer
            // is visible.
            _glassHeatOn = !_glassHeatOn;
            GlassHeatButton.Content = _glassHeatOn ? "Heatmap: on" : "Heatmap: off";
            _plugin.SimuLight.SetHeatmapActive(_glassHeatOn);
            if (_glassHeatOn)
            {
                // The heatmap comes from Light Cast, so switch to it while the heatmap's on.
                bool switchedToLC = !string.Equals(_plugin.OutputMode, "LightCast", StringComparison.OrdinalIgnoreCase);
                if (switchedToLC) EnsureLightCastMode();
                GlassHeatImage.Visibility = Visibility.Visible; // heat replaces the overlay
                GlassHeatLegend.Visibility = Visibility.Visible;
                GlassOverlayImage.Visibility = Visibility.Collapsed;
                // Paints at once from the field SimuLight currently holds, instead of waiting for
                // a later update.
                RenderGlassHeat(); // paint from whatever's already there
                GlassStatus.Text = (switchedToLC ? "Switched to Light Cast for this — " : "") + "Heatmap on — drive; red = where the most light is landing inside your zones. Tweak the zones to match.";
            }
            else
            {
                GlassHeatImage.Visibility = Visibility.Collapsed;
                GlassHeatLegend.Visibility = Visibility.Collapsed;
                GlassOverlayImage.Visibility = Visibility.Visible;
                GlassStatus.Text = "Heatmap off.";
            }
        }
        // Paint the heatmap frame, normalized to the brightest lit pixel INSIDE the zones (max-normalize,
        // so even a dim spot reads as hot relative to the rest). Out-of-zone pixels are left
        // transparent. Same cols×rows grid as the composite, so it aligns with the base/zones.
        private void RenderGlassHeat()
        {
            // Without a field the previous heat bitmap stays on screen.
            if (!_plugin.SimuLight.TryGetHeatmap(out var field, out int hw, out int hh) || field == null) return;
            // Field index i is used directly as the grid cell index, so a field of any other size
            // is skipped rather than drawn out of alignment.
            if (hw != _glCols || hh != _glRows) return; // grid changed under us; skip this frame
            // The bitmap is rebuilt and rebound to the image only when the grid size changes.
            if (_glassHeatBmp == null || _glassHeatBmp.PixelWidth != _glCols || _glassHeatBmp.PixelHeight != _glRows)
            {
                _glassHeatBmp = new WriteableBitmap(_glCols, _glRows, 96, 96, PixelFormats.Bgra32, null);
                GlassHeatImage.Source = _glassHeatBmp;
            }

            // A null mask lets every cell in, and cells past the end of a shorter mask are treated
            // as in-zone too.
            var allow = _glassEdit; // in-zone cells (null ⇒ everything in-zone)
            // Normalize to the INSIDE-ZONE max.
            float max = 0f;
            // The maximum is taken only over allowed cells, so bright light outside the zones
            // can't dim the in-zone colours.
            for (int i = 0; i < field.Length; i++)
            {
                if (allow != null && i < allow.Length && !allow[i]) continue; // masked-off cells can't be hot
                if (field[i] > max) max = field[i];
            }
            // The floor avoids dividing by zero. For a completely dark field every allowed cell
            // gets t = 0 and shows the faint blue floor colour.
            if (max < 1e-4f) max = 1e-4f;

            // A fresh array starts at zero, so skipped cells keep alpha 0 and stay fully
            // transparent.
            var px = new byte[_glCols * _glRows * 4];
            for (int i = 0; i < field.Length; i++)
            {
                if (allow != null && i < allow.Length && !allow[i]) continue; // stays transparent
                // t is clamped to [0, 1]; negative field values become 0.
                float t = field[i] / max; if (t < 0f) t = 0f; else if (t > 1f) t = 1f;
                byte r, g, b, a;
                HeatColor(t, out r, out g, out b, out a);
                // Each cell is 4 bytes, written in Bgra32 order: blue, green, red, alpha.
                int o = i * 4;
                // Bgra32
                px[o] = b; px[o + 1] = g; px[o + 2] = r; px[o + 3] = a;
            }
            _glassHeatBmp.WritePixels(new Int32Rect(0, 0, _glCols, _glRows), px, _glCols * 4, 0);
        }
        // blue → cyan → green → yellow → red, alpha = intensity (faint spill → subtle tint, peak → bold).
        private static void HeatColor(double t, out byte r, out byte g, out byte b, out byte a)
        {
            // Four linear segments, each a quarter of t wide. Example: t = 0.6 falls in
            // green→yellow, so rr = 0.4 and the colour is r 102, g 255, b 0, with alpha (0.15 +
            // 0.51) × 255 → 168. t = 1 reaches the last branch and gives pure red at alpha 255.
            double rr, gg, bb;
            if (t < 0.25) { rr = 0; gg = t / 0.25; bb = 1; }                 // blue → cyan
            else if (t < 0.5) { rr = 0; gg = 1; bb = 1 - (t - 0.25) / 0.25; } // cyan → green
            else if (t < 0.75) { rr = (t - 0.5) / 0.25; gg = 1; bb = 0; }     // green → yellow
            else { rr = 1; gg = 1 - (t - 0.75) / 0.25; bb = 0; }              // yellow → red
            // Adding 0.5 before truncating rounds each channel to the nearest byte.
            r = (byte)(rr * 255 + 0.5); g = (byte)(gg * 255 + 0.5); b = (byte)(bb * 255 + 0.5);
            double op = 0.15 + 0.85 * t; // linear ramp with a floor so small fills show faintly
            // The Min guard keeps alpha within 255 even for t slightly above 1. t = 0 still gives
            // alpha 38.
            a = (byte)(Math.Min(1.0, op) * 255 + 0.5);
        }
        private void GlassClear_Click(object sender, RoutedEventArgs e)
        {
            // Clearing resets the base to an all-false mask of the current grid size. It also
            // drops every zone and any zone being drawn or selected, so the zone tools don't keep
            // a removed zone, then recomposes and redraws. Nothing is saved until Save.
            int total = _glCols * _glRows;
            _glassBase = new bool[total]; // nothing included by default
            _glassZones.Clear();
            _glassDrawingZone = null; _glassDrawingActive = false; _glassSelectedZone = null;
            RecomposeGlass();
            RenderGlassZones();
            GlassStatus.Text = "Cleared all zones — the bars show your idle colour until you add include zones, then Save.";
        }
        private void GlassSave_Click(object sender, RoutedEventArgs e)
        {
            // Nothing can be saved until an edited mask exists.
            if (_glassEdit == null) return;
            // The target is the live car while following it, otherwise the car picked in the
            // dropdowns. The same rule is repeated in every handler below.
            string game = _glassFollowLive ? _plugin.CurrentGame : _glassEditGame;
            string car = _glassFollowLive ? _plugin.CurrentCar : _glassEditCar;
            if (string.IsNullOrEmpty(car)) { GlassStatus.Text = "No car detected yet — get into a car (so it can be saved per-vehicle)."; return; }
            // _glassEditName may be empty, and the status then reports it as "Default".
            SaveCurrentMaskToProfile(game, car, _glassEditName);
            string prof = string.IsNullOrEmpty(_glassEditName) ? "Default" : _glassEditName;
            string what = _glassEditInterior ? "INTERIOR mask" : "GLASS mask";
            GlassStatus.Text = $"Saved {what} to profile \"{prof}\" for {car} (Light Cast" + (_glassEditInterior ? " 2" : "") + ").";
            // Rebuilds the dropdowns so a newly created game, car or profile appears at once.
            RefreshGlassProfileDropdowns();
        }
        // Single place the edited mask persists (used by Save and Overwrite): the profile records its
        // own zone set and the frozen frame as its reference.
        private void SaveCurrentMaskToProfile(string game, string car, string name)
        {
            // Needs both an edited mask and a car; otherwise it returns without saving.
            if (_glassEdit == null || string.IsNullOrEmpty(car)) return;
            bool hasZones = _glassZones != null && _glassZones.Count > 0;
            // The base mask and zones are stored only when zones exist. Without zones, _glassEdit
            // alone carries the mask and the base is stored as null.
            bool[] baseMask = hasZones && _glassBase != null ? (bool[])_glassBase.Clone() : null;
            // Clone the zones so this profile owns its own list — otherwise profiles sharing one list
            // would all change when you edit any one of them.
            var cloned = hasZones ? MaskCompositor.CloneZones(_glassZones) : null;
            // Every mask is cloned, so later painting can't change the stored profile. The
            // reference JPEG is encoded fresh on each save and may be null.
            if (_glassEditInterior)
                _plugin.SaveInteriorProfile(game, car, (bool[])_glassEdit.Clone(), EncodeGlassReference(), name, baseMask, cloned);
            else
                _plugin.SaveGlassProfile(game, car, (bool[])_glassEdit.Clone(), EncodeGlassReference(), name, baseMask, cloned);
        }
        // ---- Manage (list / select / delete / save) the SAVED PROFILES.
        // Repopulate the game dropdown (games with ≥1 car profile), then the car and profile lists.
        private void RefreshGlassProfileDropdowns()
        {
            // The controls can be null before the control's content is loaded, and then there is
            // nothing to fill.
            if (GlassProfileGameCombo == null) return;
            // The flag makes the dropdown handlers ignore the selection changes this rebuild
            // causes. The finally resets it even if the rebuild throws.
            _syncingGlassProfiles = true;
            try
            {
                // Only profiles with a car count. A null game becomes an empty string, and names
                // differing only in case, such as "GameA" and "gamea", appear once.
                var games = (_plugin.Settings?.VehicleProfiles ?? new List<VehicleProfile>()).Where(p => p != null && !string.IsNullOrEmpty(p.Car))
                    .Select(p => p.Game ?? string.Empty).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(g => g, StringComparer.OrdinalIgnoreCase).ToList();
                GlassProfileGameCombo.ItemsSource = games;
                string wantGame = _glassFollowLive ? _plugin.CurrentGame : (_glassEditGame ?? string.Empty);
                // Selects the list's own string that matches the wanted game, ignoring case, so
                // SelectedItem is a real item; with no match, nothing is selected.
                GlassProfileGameCombo.SelectedItem = wantGame != null && games.Any(g => string.Equals(g, wantGame, StringComparison.OrdinalIgnoreCase))
                    ? games.First(g => string.Equals(g, wantGame, StringComparison.OrdinalIgnoreCase)) : null;
                // The order matters: the car list reads the game just selected, and the name list
                // and buttons read the target car.
                RefreshGlassCarList(); RefreshGlassProfileNameList(); UpdateGlassProfileButtons();
            }
            finally { _syncingGlassProfiles = false; }
        }
        // Repopulate the profile dropdown for the currently-targeted car, select the edited one.
        private void RefreshGlassProfileNameList()
        {
            if (GlassProfileNameCombo == null) return;
            string game = _glassFollowLive ? _plugin.CurrentGame : _glassEditGame;
            string car = _glassFollowLive ? _plugin.CurrentCar : _glassEditCar;
            // Names go through NormProfileName, as _glassEditName does after Save As and
            // Overwrite, so the match on the next line can find the edited profile. With no match,
            // nothing is selected.
            var names = _plugin.ProfilesFor(game, car)
                .Select(p => BrilaZoPlugin.NormProfileName(p.Name))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            GlassProfileNameCombo.ItemsSource = names;
            GlassProfileNameCombo.SelectedItem = names.FirstOrDefault(n => string.Equals(n, _glassEditName, StringComparison.OrdinalIgnoreCase));
        }
        // Repopulate the car dropdown for the currently-selected game — just the cars that have ≥1 profile for that game.
        private void RefreshGlassCarList()
        {
            var all = _plugin.Settings?.VehicleProfiles ?? new List<VehicleProfile>();
            var game = GlassProfileGameCombo.SelectedItem as string;
            // With no game selected the car list is empty; otherwise it holds the distinct cars,
            // ignoring case, that have a profile for that game.
            var cars = game == null ? new List<string>()
                : all.Where(p => p != null && !string.IsNullOrEmpty(p.Car) && string.Equals(p.Game ?? string.Empty, game, StringComparison.OrdinalIgnoreCase))
                     .Select(p => p.Car).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
            GlassProfileCarCombo.ItemsSource = cars;
            string wantCar = _glassFollowLive ? _plugin.CurrentCar : _glassEditCar;
            // The target car is selected only if it appears in the list; otherwise the selection
            // is cleared.
            GlassProfileCarCombo.SelectedItem = wantCar != null && cars.Any(c => string.Equals(c, wantCar, StringComparison.OrdinalIgnoreCase))
                ? cars.First(c => string.Equals(c, wantCar, StringComparison.OrdinalIgnoreCase)) : null;
        }
        private void UpdateGlassProfileButtons()
        {
            string car = _glassFollowLive ? _plugin.CurrentCar : _glassEditCar;
            bool carSelected = !string.IsNullOrEmpty(car);
            // Delete needs the edited name to resolve to a stored profile. The save buttons need
            // only a target car, and the live button is off while already following the live car.
            bool hasProfile = carSelected && !string.IsNullOrEmpty(_glassEditName)
                && _plugin.FindProfile(_glassFollowLive ? _plugin.CurrentGame : _glassEditGame, car, _glassEditName) != null;
            if (GlassProfileDeleteButton != null) GlassProfileDeleteButton.IsEnabled = hasProfile;
            if (GlassSaveButton != null) GlassSaveButton.IsEnabled = carSelected;
            if (GlassSaveAsButton != null) GlassSaveAsButton.IsEnabled = carSelected;
            if (GlassOverwriteButton != null) GlassOverwriteButton.IsEnabled = carSelected;
            if (GlassLiveButton != null) GlassLiveButton.IsEnabled = !_glassFollowLive;
        }
        private void GlassProfileGame_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made while the lists are being rebuilt are ignored.
            if (_syncingGlassProfiles) return;
            _syncingGlassProfiles = true;
            // A game change only refills the cars. The guard stops that refill from firing the car
            // handler and loading a car.
            try { RefreshGlassCarList(); UpdateGlassProfileButtons(); }
            finally { _syncingGlassProfiles = false; }
        }
        // Picking a saved car stops following the live car and edits that car's mask instead.
        private void GlassProfileCar_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingGlassProfiles) return;
            string gm = GlassProfileGameCombo.SelectedItem as string;
            string car = GlassProfileCarCombo.SelectedItem as string;
            // A cleared car selection only refreshes the buttons; the edit target stays as it was.
            if (string.IsNullOrEmpty(car)) { UpdateGlassProfileButtons(); return; }
            // The target is switched before loading, so the load and the refreshes that follow
            // read the picked game and car. A null name loads whatever mask applies to that car.
            _glassFollowLive = false;
            _glassEditGame = gm;
            _glassEditCar = car;
            LoadGlassMaskForTarget(gm, car, null);
            // Guarded so refilling the names doesn't fire the name handler and load a profile.
            _syncingGlassProfiles = true;
            try { RefreshGlassProfileNameList(); }
            finally { _syncingGlassProfiles = false; }
            UpdateGlassCarLabel();
            UpdateGlassProfileButtons();
            GlassStatus.Text = "Loaded saved car: " + car + ". Pick a profile or paint and Save (this won't change the car you're driving).";
        }
        private void GlassProfileName_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingGlassProfiles) return;
            string n = GlassProfileNameCombo.SelectedItem as string;
            // A cleared name selection, such as during a list refill, changes nothing.
            if (string.IsNullOrEmpty(n)) return;
            string game = _glassFollowLive ? _plugin.CurrentGame : _glassEditGame;
            string car = _glassFollowLive ? _plugin.CurrentCar : _glassEditCar;
            _glassEditName = n;
            // While following the live car, the picked profile is applied to the live output and
            // loaded into the editor. Otherwise it is only loaded for editing.
            if (_glassFollowLive && !string.IsNullOrEmpty(car))
            {
                // Following the live car: apply the picked profile to it as well.
                _plugin.ApplyProfileToLive(game, car, n);
                LoadGlassMaskForTarget(game, car, n);
                GlassStatus.Text = "Applied profile \"" + n + "\" to the live car.";
            }
            else
            {
                LoadGlassMaskForTarget(game, car, n);
                GlassStatus.Text = "Loaded profile \"" + n + "\".";
            }
            UpdateGlassProfileButtons();
        }
        // Go back to following the car you're driving.
        private void GlassEditLive_Click(object sender, RoutedEventArgs e)
        {
            // Switches the target back to the live game and car before reloading and rebuilding,
            // so every later step uses them.
            _glassFollowLive = true;
            _glassEditGame = _plugin.CurrentGame;
            _glassEditCar = _plugin.CurrentCar;
            LoadGlassMaskForCurrentCar();
            RefreshGlassProfileDropdowns();
            UpdateGlassCarLabel();
            GlassStatus.Text = string.IsNullOrEmpty(_plugin.CurrentCar)
                ? "Back to the live car (waiting for a car — start driving)."
                : "Back to the live car: " + _plugin.CurrentCar + ".";
        }
        // Delete the profile currently being edited for the targeted car.
        private void GlassProfileDelete_Click(object sender, RoutedEventArgs e)
        {
            string game = _glassFollowLive ? _plugin.CurrentGame : _glassEditGame;
            string car = _glassFollowLive ? _plugin.CurrentCar : _glassEditCar;
            string name = _glassEditName;
            // Deleting needs a target car, an edited name and a matching stored profile.
            if (string.IsNullOrEmpty(car) || string.IsNullOrEmpty(name) || _plugin.FindProfile(game, car, name) == null)
            {
                GlassStatus.Text = "Pick a saved profile to delete first.";
                return;
            }
            var ask = MessageBox.Show($"Delete the profile \"{name}\" for \"{car}\"?\nThe car's other profiles are kept; if this was the last one it falls back to the default.",
                "Delete profile", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Any answer other than Yes cancels without changes.
            if (ask != MessageBoxResult.Yes) return;
            _plugin.DeleteGlassProfile(game, car, name);
            // Reloads with no name, so the editor shows whatever mask now applies to that car.
            LoadGlassMaskForTarget(game, car, null); // show whatever mask now applies to that car (else the default)
            RefreshGlassProfileDropdowns();
            UpdateGlassCarLabel();
            UpdateGlassProfileButtons();
            GlassStatus.Text = $"Deleted profile \"{name}\".";
        }
        // Save the current mask, zones and frame as a NEW profile under the typed title.
        private void GlassSaveAs_Click(object sender, RoutedEventArgs e)
        {
            string game = _glassFollowLive ? _plugin.CurrentGame : _glassEditGame;
            string car = _glassFollowLive ? _plugin.CurrentCar : _glassEditCar;
            if (string.IsNullOrEmpty(car)) { GlassStatus.Text = "No car detected yet — get into a car (so it can be saved per-vehicle)."; return; }
            // The title is trimmed, so a title made only of spaces counts as empty.
            string title = (GlassProfileNameBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(title)) { GlassStatus.Text = "Type a profile title first (in the “Profile name” box), then Save as new."; return; }
            // A title that already resolves to a profile for this car is refused here. Replacing a
            // profile goes through Overwrite.
            if (_plugin.FindProfile(game, car, title) != null)
            {
                GlassStatus.Text = $"A profile named \"{title}\" already exists for this car — use Overwrite to replace it, or pick another title.";
                return;
            }
            // The mask, base and zones are cloned exactly as in SaveCurrentMaskToProfile, so the
            // new profile owns its data. The mask is null if nothing has been edited.
            bool[] mask = _glassEdit != null ? (bool[])_glassEdit.Clone() : null;
            bool hasZones = _glassZones != null && _glassZones.Count > 0;
            bool[] baseMask = hasZones && _glassBase != null ? (bool[])_glassBase.Clone() : null;
            var cloned = hasZones ? MaskCompositor.CloneZones(_glassZones) : null;
            // CreateProfile reports failure by returning false, which leads to the fallback
            // status.
            if (_plugin.CreateProfile(game, car, title, _glassEditInterior, mask, baseMask, cloned, EncodeGlassReference()))
            {
                // The normalised name is kept so the rebuilt name dropdown can select it.
                _glassEditName = BrilaZoPlugin.NormProfileName(title);
                RefreshGlassProfileDropdowns();
                UpdateGlassProfileButtons();
                GlassStatus.Text = $"Saved new profile \"{title}\" for {car}. It will auto-load (last used) for this car.";
                return;
            }
            GlassStatus.Text = "Couldn't save that profile (title already in use, or no car).";
        }
        // Replace an existing profile (named in the title box) with the current mask and zones.
        private void GlassOverwrite_Click(object sender, RoutedEventArgs e)
        {
            string game = _glassFollowLive ? _plugin.CurrentGame : _glassEditGame;
            string car = _glassFollowLive ? _plugin.CurrentCar : _glassEditCar;
            if (string.IsNullOrEmpty(car)) { GlassStatus.Text = "No car detected yet — get into a car first."; return; }
            string title = (GlassProfileNameBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(title)) { GlassStatus.Text = "Type the title of the profile to overwrite (in the “Profile name” box)."; return; }
            // Overwrite needs a stored profile by this title, the reverse of Save As.
            if (_plugin.FindProfile(game, car, title) == null)
            {
                GlassStatus.Text = $"No profile named \"{title}\" for this car — use Save As to make a new one.";
                return;
            }
            var ask = MessageBox.Show($"Overwrite the profile \"{title}\" for \"{car}\" with the current masks, zones and tunings?",
                "Overwrite profile", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer other than Yes leaves the profile untouched.
            if (ask != MessageBoxResult.Yes) return;
            // The name is normalised before saving, so the stored profile and the dropdown
            // selection use the same form.
            _glassEditName = BrilaZoPlugin.NormProfileName(title);
            SaveCurrentMaskToProfile(game, car, _glassEditName);
            RefreshGlassProfileDropdowns();
            UpdateGlassProfileButtons();
            GlassStatus.Text = $"Overwrote profile \"{_glassEditName}\".";
        }

        // ---- FOV calculator inputs
        private void FovLayout_Changed(object sender, RoutedEventArgs e)
        {
            // A layout change clears the manual room-view flag before the labels are refreshed and
            // the calculator is saved.
            _roomViewManual = false;
            UpdateFovLabels();
            SaveFovCalc();
        }
        private void FovUnit_Changed(object sender, RoutedEventArgs e)
        {
            // A unit change refreshes the labels, then persists the calculator.
            UpdateFovLabels();
            SaveFovCalc();
        }
        /// <summary>
        /// Typed values are persisted when the box loses focus, not on every keystroke.
        /// </summary>
        private void FovInput_LostFocus(object sender, RoutedEventArgs e) { SaveFovCalc(); }
        private void FovAngleMode_Changed(object sender, RoutedEventArgs e) { SaveFovCalc(); }
    }
}
