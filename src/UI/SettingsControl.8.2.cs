/*
 * Handles the glass-mask editor: freezing a preview frame from the plugin's SimuLight, showing it
 * brightened, storing it as a downscaled JPEG reference, toggling a per-cell heatmap overlay,
 * clearing zones, and saving, loading, overwriting and deleting named per-car profiles. It also
 * syncs and saves the FOV calculator inputs. The frozen frame lives in _glassFrameRaw with its
 * size, and the editable mask lives in _glassEdit, _glassBase and _glassZones. _glassFollowLive
 * picks whether the target is the plugin's live game and car or the pair held in _glassEditGame
 * and _glassEditCar. The _syncingGlassProfiles and _syncingFov flags stop programmatic combo and
 * control updates from re-entering the change handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using RendaTro.Interop;

namespace RendaTro.UI {
    /// <summary>Interaction logic for SettingsControl.xaml</summary>
    public partial class SettingsControl : UserControl
    {
        // ---- Light Cast: Glass ----

        /// <summary>Re-tints the raw frozen capture with the glass brightness and shows it.</summary>
        void RenderGlassFrame()
        {
            // The field is read once into a local, so the null check, the loop and WritePixels all
            // use the same array.
            byte[] raw = _glassFrameRaw;
            // There is nothing to draw until a freeze has stored a frame with positive dimensions.
            if (raw == null || _glassFrameRawW <= 0 || _glassFrameRawH <= 0) return;
            int w = _glassFrameRawW, h = _glassFrameRawH;
            // The bitmap is reused across calls and only recreated when the frame size changes;
            // raw must hold w*h*4 BGRA bytes to fit it.
            if (_glassFrameBmp == null || _glassFrameBmp.PixelWidth != w || _glassFrameBmp.PixelHeight != h)
                _glassFrameBmp = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            // f is the brightness multiplier applied to the colour channels.
            double f = _glassBrightness;
            // Only values above 1 (with a small tolerance) brighten. At or below that, the raw
            // bytes are shown as they are, so this path never dims. For example, with f=1.5 a
            // channel of 100 becomes 150, and 200 becomes 300, which is clamped to 255.
            if (f > 1.0001)
            {
                // The tinted copy goes into a new buffer so the frozen capture stays unchanged,
                // and a later brightness change re-tints from the original.
                byte[] buf = new byte[raw.Length];
                for (int i = 0; i < raw.Length; i += 4)
                {
                    buf[i]   = (byte)Math.Min(255.0, raw[i]   * f);
                    buf[i+1] = (byte)Math.Min(255.0, raw[i+1] * f);
                    buf[i+2] = (byte)Math.Min(255.0, raw[i+2] * f);
                    // Alpha is copied without scaling.
                    buf[i+3] = raw[i+3];
                }
                // The stride is w*4 bytes per row because Bgra32 uses 4 bytes per pixel.
                _glassFrameBmp.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), buf, w * 4, 0);
            }
            else _glassFrameBmp.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), raw, w * 4, 0);
            GlassFrameImage.Source = _glassFrameBmp;
            // Mirror the frozen frame into the auto-view panel when that view is shown.
            if (_glassAutoViewActive && GlassFrameImageAuto != null) GlassFrameImageAuto.Source = _glassFrameBmp;
        }

        /// <summary>
        /// Asks SimuLight for a copy of the current preview frame. On success it stores the frame
        /// and redraws it; on failure any earlier frozen frame is kept. Status text is only written
        /// when sender is non-null, and the countdown passes the control itself, so it still gets
        /// the messages.
        /// </summary>
        void GlassFreeze_Click(object sender, RoutedEventArgs e)
        {
            byte[] raw; int w, h;
            if (_plugin.SimuLight.TryCopyPreviewFrame(1280, out raw, out w, out h))
            {
                // The bytes and their dimensions are stored together, because RenderGlassFrame and
                // EncodeGlassReference both depend on them matching.
                _glassFrameRaw = raw; _glassFrameRawW = w; _glassFrameRawH = h;
                RenderGlassFrame();
                GlassNoFrame.Visibility = Visibility.Collapsed;
                if (sender != null) GlassStatus.Text = "Frame frozen — paint the glass (left=glass, right=erase), then Save.";
            }
            else if (sender != null) GlassStatus.Text = "No screen capture available yet (is SimHub capturing the game?).";
        }

        /// <summary>Counts down then freezes — gives you a few seconds to get into the in-game pose you want
        /// the mask/heatmap reference from. The Tag holds the count in seconds (0 = freeze now).</summary>
        void GlassFreezeCountdown_Click(object sender, RoutedEventArgs e)
        {
            // Five seconds is used when the Tag is missing or doesn't parse as an integer.
            int secs = 5;
            var fe = sender as FrameworkElement;
            // For example, a Tag of "3" gives a three-second countdown, while "0" or a negative
            // value freezes at once.
            if (fe != null && fe.Tag != null) { int t; if (int.TryParse(fe.Tag.ToString(), out t)) secs = t; }
            // The timer is created lazily once, and its Tick handler is attached only then, so
            // repeated clicks never stack handlers.
            if (_glassCountdownTimer == null)
            {
                _glassCountdownTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _glassCountdownTimer.Tick += GlassCountdown_Tick;
            }
            // Stopping first means a click during a running countdown restarts it from the new
            // count.
            _glassCountdownTimer.Stop();
            if (secs <= 0) { GlassFreeze_Click(this, null); return; }
            _glassCountdownLeft = secs;
            GlassStatus.Text = "Freezing in " + _glassCountdownLeft + "… get in position.";
            // The timer ticks once per second, and each tick counts one second down.
            _glassCountdownTimer.Start();
        }

        void GlassCountdown_Tick(object sender, EventArgs e)
        {
            // For example, with secs=3 the first two ticks show 2 and 1, and the third reaches 0,
            // stops the timer and freezes, about three seconds after the click.
            _glassCountdownLeft--;
            if (_glassCountdownLeft > 0)
            {
                GlassStatus.Text = "Freezing in " + _glassCountdownLeft + "…";
                return;
            }
            _glassCountdownTimer.Stop();
            GlassFreeze_Click(this, null);
            // The success message is only set when a frozen frame exists; otherwise
            // GlassFreeze_Click's failure text stays.
            if (_glassFrameRaw != null) GlassStatus.Text = "Frame frozen — paint the glass (left=glass, right=erase), then Save.";
        }

        /// <summary>Frozen capture → small JPEG bytes to store as the game-mask reference (null if none).</summary>
        byte[] EncodeGlassReference()
        {
            byte[] raw = _glassFrameRaw;
            // Returns null when no frame has been frozen, and the save paths pass that on as the
            // reference.
            if (raw == null || _glassFrameRawW <= 0 || _glassFrameRawH <= 0) return null;
            try
            {
                // Wraps the raw BGRA bytes with stride width*4.
                BitmapSource src = BitmapSource.Create(_glassFrameRawW, _glassFrameRawH, 96, 96,
                    System.Windows.Media.PixelFormats.Bgra32, null, raw, _glassFrameRawW * 4);
                const int maxW = 640;
                // Frames wider than 640 are scaled down uniformly, keeping their aspect ratio. For
                // example, 1280x720 gives sc=0.5 and a 640x360 JPEG. Narrower frames keep their
                // native size.
                if (_glassFrameRawW > maxW)
                {
                    double sc = (double)maxW / _glassFrameRawW;
                    src = new TransformedBitmap(src, new System.Windows.Media.ScaleTransform(sc, sc));
                }
                // JPEG stores no alpha channel, so only the colours are kept in the reference.
                var enc = new JpegBitmapEncoder { QualityLevel = 75 };
                enc.Frames.Add(BitmapFrame.Create(src));
                // The encoded bytes are copied out of the stream before it is disposed.
                using (var ms = new System.IO.MemoryStream()) { enc.Save(ms); return ms.ToArray(); }
            }
            catch { return null; }
        }

        /// <summary>Saved JPEG → raw BGRA (no vertical flip). Returns false on any decode problem.</summary>
        bool TryDecodeGlassReference(byte[] jpeg, out byte[] bgra, out int w, out int h)
        {
            // The out values are set first, so callers see null and 0 on every failure path.
            bgra = null; w = 0; h = 0;
            // An empty or null buffer is rejected without trying to decode it.
            if (jpeg == null || jpeg.Length == 0) return false;
            try
            {
                // BitmapCacheOption.OnLoad decodes the whole image during construction instead of
                // on first use.
                var decoder = new JpegBitmapDecoder(new System.IO.MemoryStream(jpeg), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                // Converting to Bgra32 gives 4 bytes per pixel whatever format the JPEG decodes
                // to, which matches the layout of the frozen capture.
                var conv = new System.Windows.Media.Imaging.FormatConvertedBitmap(decoder.Frames[0], System.Windows.Media.PixelFormats.Bgra32, null, 0);
                w = conv.PixelWidth; h = conv.PixelHeight;
                // The buffer is sized w*h*4, and CopyPixels fills it row by row with stride w*4.
                bgra = new byte[w * h * 4];
                conv.CopyPixels(bgra, w * 4, 0);
                return true;
            }
            catch { return false; }
        }

        void GlassHeat_Click(object sender, RoutedEventArgs e)
        {
            // A single flag drives the button label, SimuLight's heatmap state and which overlay
            // is visible.
            _glassHeatOn = !_glassHeatOn;
            GlassHeatButton.Content = _glassHeatOn ? "Heatmap: on" : "Heatmap: off";
            _plugin.SimuLight.SetHeatmapActive(_glassHeatOn);
            if (_glassHeatOn)
            {
                // The heatmap is shown for Light Cast — switch to that mode if the app is in another one.
                bool switchedMode = !string.Equals(_plugin.OutputMode, "LightCast", StringComparison.OrdinalIgnoreCase);
                if (switchedMode) EnsureLightCastMode();
                GlassHeatImage.Visibility = Visibility.Visible;
                GlassHeatLegend.Visibility = Visibility.Visible;
                // The heatmap and the mask tint overlay are shown one at a time; turning the
                // heatmap off restores the overlay.
                GlassOverlayImage.Visibility = Visibility.Collapsed;  // heatmap replaces the mask tint
                // Draws the current heatmap right away instead of leaving the image empty until
                // the next update.
                RenderGlassHeat();
                GlassStatus.Text = (switchedMode ? "Switched to Light Cast for this — " : "")
                    + "Heatmap on — drive; red = where the most light is landing inside your zones. Tweak the zones to match.";
            }
            else
            {
                GlassHeatImage.Visibility = Visibility.Collapsed;
                GlassHeatLegend.Visibility = Visibility.Collapsed;
                GlassOverlayImage.Visibility = Visibility.Visible;
                GlassStatus.Text = "Heatmap off.";
            }
        }

        /// <summary>Paints the heat overlay from SimuLight's latest per-cell shares, one pixel per grid cell.</summary>
        void RenderGlassHeat()
        {
            float[] cells; int c, r;
            // If SimuLight has no heatmap data yet, the method returns without drawing.
            if (!_plugin.SimuLight.TryGetHeatmap(out cells, out c, out r) || cells == null) return;
            // The grid must match the editor grid, so that cell index i, mask index i and pixel i
            // all refer to the same cell.
            if (c != _glCols || r != _glRows) return;   // grid size changed — skip until the next frame
            // There is one bitmap pixel per grid cell. The Source is only rebound when a new
            // bitmap is created.
            if (_glassHeatBmp == null || _glassHeatBmp.PixelWidth != _glCols || _glassHeatBmp.PixelHeight != _glRows)
            {
                _glassHeatBmp = new WriteableBitmap(_glCols, _glRows, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
                GlassHeatImage.Source = _glassHeatBmp;
            }
            bool[] mask = _glassEdit;  // null = no mask → show all

            // Max over the cells actually counted (inside the mask if defined) — the highlight tops out at 1.0.
            float maxV = 0f;
            for (int i = 0; i < cells.Length; i++)
                if (mask == null || i >= mask.Length || mask[i])
                    if (cells[i] > maxV) maxV = cells[i];
            // The floor prevents a division by zero when every counted cell is 0; those cells then
            // get t=0, which shows as faint blue.
            if (maxV < 1e-4f) maxV = 1e-4f;

            // New byte arrays are all zero, so every pixel that is skipped stays fully
            // transparent.
            byte[] buf = new byte[_glCols * _glRows * 4];   // BGRA, fully transparent by default
            for (int i = 0; i < cells.Length; i++)
            {
                // Cells beyond the end of the mask count as inside it, matching the max loop
                // above.
                if (mask != null && i < mask.Length && !mask[i]) continue;   // outside the mask
                float t = cells[i] / maxV;
                // The clamp keeps negative shares at 0 and caps any value above the max.
                if (t < 0f) t = 0f; else if (t > 1f) t = 1f;
                byte rr, gg, bb, aa;
                HeatColor(t, out rr, out gg, out bb, out aa);
                // The cells are in row-major order, so the byte offset is simply the index times
                // 4.
                int off = i * 4;                 // y=0 is the top row (no vertical flip)
                buf[off]   = bb; buf[off + 1] = gg; buf[off + 2] = rr; buf[off + 3] = aa;
            }
            _glassHeatBmp.WritePixels(new System.Windows.Int32Rect(0, 0, _glCols, _glRows), buf, _glCols * 4, 0);
        }

        /// <summary>Heat palette: blue (0) → cyan → green (0.5) → yellow → red (1).</summary>
        static void HeatColor(double t, out byte r, out byte g, out byte b, out byte a)
        {
            // The range 0..1 is split into four linear segments of width 0.25. For example, t=0.6
            // falls in the third: rr=(0.6-0.5)/0.25=0.4, giving r=102, g=255 and b=0.
            double rr, gg, bb;
            if (t < 0.25)      { rr = 0; gg = t / 0.25; bb = 1; }
            else if (t < 0.5)  { rr = 0; gg = 1; bb = 1 - (t - 0.25) / 0.25; }
            else if (t < 0.75) { rr = (t - 0.5) / 0.25; gg = 1; bb = 0; }
            else               { rr = 1; gg = 1 - (t - 0.75) / 0.25; bb = 0; }
            // Adding 0.5 before the byte cast rounds non-negative values to the nearest integer.
            r = (byte)(rr * 255 + 0.5); g = (byte)(gg * 255 + 0.5); b = (byte)(bb * 255 + 0.5);
            // For example, t=0.6 gives alpha 0.66, which becomes 168; t=0 gives 38.
            double alpha = 0.15 + 0.85 * t;   // barely there in the cool cells, strong in the hot ones
            // The cap keeps the result within a byte if t ever exceeds 1.
            a = (byte)(Math.Min(1.0, alpha) * 255 + 0.5);
        }

        void GlassClear_Click(object sender, RoutedEventArgs e)
        {
            // The new base has one false entry per grid cell.
            int nc = _glCols * _glRows;
            _glassBase = new bool[nc];    // no glass at all anymore — painting only adds to the include zones
            _glassZones.Clear();
            // The in-progress drawing and the selection are reset, so no half-drawn zone or
            // selected zone refers to the cleared list.
            _glassDrawingZone = null;
            _glassDrawingActive = false;
            _glassSelectedZone = null;
            // The mask is recomposed and the zones redrawn, so the editor reflects the empty
            // layout before anything is saved.
            RecomposeGlass();
            RenderGlassZones();
            GlassStatus.Text = "Cleared all zones — the bars show your idle colour until you add include zones, then Save.";
        }

        void GlassSave_Click(object sender, RoutedEventArgs e)
        {
            // Without an edited mask there is nothing to save.
            if (_glassEdit == null) return;
            // The target is the live game and car when following live, otherwise the pair picked
            // in the dropdowns; most handlers below use the same choice.
            string game = _glassFollowLive ? _plugin.CurrentGame : _glassEditGame;
            string car = _glassFollowLive ? _plugin.CurrentCar : _glassEditCar;
            // Profiles are stored per car, so an empty car stops the save before anything is
            // written.
            if (string.IsNullOrEmpty(car)) { GlassStatus.Text = "No car detected yet — get into a car (so it can be saved per-vehicle)."; return; }
            SaveCurrentMaskToProfile(game, car, _glassEditName);
            // An empty profile name is shown to the user as "Default".
            string shown = string.IsNullOrEmpty(_glassEditName) ? "Default" : _glassEditName;
            GlassStatus.Text = _glassEditInterior
                ? "Saved INTERIOR mask to profile \"" + shown + "\" for " + car + " (Light Cast 2)."
                : "Saved GLASS mask to profile \"" + shown + "\" for " + car + " (Light Cast).";
            // Refreshes the dropdowns so a newly created name or game appears in them.
            RefreshGlassProfileDropdowns();
        }

        /// <summary>Writes the current glass-edit mask into the (car, profile-name) profile — glass or interior half
        /// per the current mode — together with the bar layout (when defined) and the reference image.</summary>
        void SaveCurrentMaskToProfile(string game, string car, string name)
        {
            // This repeats the callers' checks so the method can also be called directly, as the
            // Overwrite path does.
            if (_glassEdit == null || string.IsNullOrEmpty(car)) return;
            // Save the bar layout too (base + include zones) when defined.
            bool hasLayout = _glassZones != null && _glassZones.Count > 0;
            // Array.Clone copies the arrays, so later painting in the editor does not change what
            // was handed to the plugin.
            bool[] baseCopy = hasLayout && _glassBase != null ? (bool[])_glassBase.Clone() : null;
            List<MaskZone> zoneCopy = hasLayout ? MaskCompositor.CloneZones(_glassZones) : null;
            // _glassEditInterior decides whether the glass half or the interior half of the
            // profile is written.
            if (_glassEditInterior)
                _plugin.SaveInteriorProfile(game, car, (bool[])_glassEdit.Clone(), EncodeGlassReference(), name, baseCopy, zoneCopy);
            else
                _plugin.SaveGlassProfile(game, car, (bool[])_glassEdit.Clone(), EncodeGlassReference(), name, baseCopy, zoneCopy);
        }

        void RefreshGlassProfileDropdowns()
        {
            if (GlassProfileGameCombo == null) return;
            // The flag makes the combos' SelectionChanged handlers return early while ItemsSource
            // and SelectedItem are set from code. The finally block clears it even if a refresh
            // throws.
            _syncingGlassProfiles = true;
            try
            {
                // Lists the distinct games from profiles that have a car, case-insensitively and
                // sorted. A null game becomes the empty string.
                var games = (_plugin.Settings?.VehicleProfiles ?? new List<VehicleProfile>())
                    .Where(p => p != null && !string.IsNullOrEmpty(p.Car))
                    .Select(p => p.Game ?? string.Empty)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g, StringComparer.OrdinalIgnoreCase).ToList();
                GlassProfileGameCombo.ItemsSource = games;
                string wantGame = _glassFollowLive ? _plugin.CurrentGame : (_glassEditGame ?? string.Empty);
                // Selects the list's own string that matches case-insensitively, so SelectedItem
                // is always one of the items; for example, "acc" selects "ACC". With no match the
                // selection is null.
                GlassProfileGameCombo.SelectedItem = wantGame != null && games.Any(g => string.Equals(g, wantGame, StringComparison.OrdinalIgnoreCase))
                    ? games.First(g => string.Equals(g, wantGame, StringComparison.OrdinalIgnoreCase)) : null;
                // The order matters: the car list reads the game combo's selection, which has just
                // been set.
                RefreshGlassCarList();
                RefreshGlassProfileNameList();
                UpdateGlassProfileButtons();
            }
            finally { _syncingGlassProfiles = false; }
        }

        /// <summary>(Re)builds the profile-name list for the currently selected car.</summary>
        void RefreshGlassProfileNameList()
        {
            if (GlassProfileNameCombo == null) return;
            string game = _glassFollowLive ? _plugin.CurrentGame : _glassEditGame;
            string car = _glassFollowLive ? _plugin.CurrentCar : _glassEditCar;
            // Names are normalised with NormProfileName before sorting, and the current
            // _glassEditName is selected case-insensitively, or nothing if it is absent.
            var names = _plugin.ProfilesFor(game, car).Select(p => BrilaZoPlugin.NormProfileName(p.Name))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            GlassProfileNameCombo.ItemsSource = names;
            GlassProfileNameCombo.SelectedItem = names.FirstOrDefault(n => string.Equals(n, _glassEditName, StringComparison.OrdinalIgnoreCase));
        }

        void RefreshGlassCarList()
        {
            var profiles = _plugin.Settings?.VehicleProfiles ?? new List<VehicleProfile>();
            // The cars are filtered by the game combo's current selection, not by _glassEditGame;
            // with no game selected the list is empty.
            string game = GlassProfileGameCombo.SelectedItem as string;
            var cars = game == null ? new List<string>() : profiles
                .Where(p => p != null && !string.IsNullOrEmpty(p.Car) && string.Equals(p.Game ?? string.Empty, game, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Car).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
            GlassProfileCarCombo.ItemsSource = cars;
            string wantCar = _glassFollowLive ? _plugin.CurrentCar : _glassEditCar;
            GlassProfileCarCombo.SelectedItem = wantCar != null && cars.Any(c => string.Equals(c, wantCar, StringComparison.OrdinalIgnoreCase))
                ? cars.First(c => string.Equals(c, wantCar, StringComparison.OrdinalIgnoreCase)) : null;
        }

        void UpdateGlassProfileButtons()
        {
            string car = _glassFollowLive ? _plugin.CurrentCar : _glassEditCar;
            bool haveCar = !string.IsNullOrEmpty(car);
            string profile = _glassEditName;   // the name box
            // Delete needs a name that actually exists as a profile, while the save buttons only
            // need a car. The Live button is disabled while already following the live car.
            bool canModify = haveCar && !string.IsNullOrEmpty(profile) &&
                             _plugin.FindProfile(_glassFollowLive ? _plugin.CurrentGame : _glassEditGame, car, profile) != null;
            if (GlassProfileDeleteButton != null) GlassProfileDeleteButton.IsEnabled = canModify;
            if (GlassSaveButton != null) GlassSaveButton.IsEnabled = haveCar;
            if (GlassSaveAsButton != null) GlassSaveAsButton.IsEnabled = haveCar;
            if (GlassOverwriteButton != null) GlassOverwriteButton.IsEnabled = haveCar;
            if (GlassLiveButton != null) GlassLiveButton.IsEnabled = !_glassFollowLive;
        }

        /// <summary>Game box changed: re-list the known cars for it.</summary>
        void GlassProfileGame_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Code-driven changes are ignored. The flag is also set here so that the car combo
            // changing during the refresh does not trigger a mask load.
            if (_syncingGlassProfiles) return;
            _syncingGlassProfiles = true;
            try { RefreshGlassCarList(); UpdateGlassProfileButtons(); }
            finally { _syncingGlassProfiles = false; }
        }

        /// <summary>Car box changed (you picked a known car): load its default mask for editing — like clicking "Edit this car's saved mask".</summary>
        void GlassProfileCar_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingGlassProfiles) return;
            string game = GlassProfileGameCombo.SelectedItem as string;
            string car  = GlassProfileCarCombo.SelectedItem as string;
            // A cleared car selection only updates the buttons.
            if (string.IsNullOrEmpty(car)) { UpdateGlassProfileButtons(); return; }
            // Picking a car leaves live mode, and the picked game and car become the editing
            // target.
            _glassFollowLive = false; _glassEditGame = game; _glassEditCar = car;
            LoadGlassMaskForTarget(game, car, null);                 // load the Default profile
            // The name list is refreshed under the flag, so setting its selection does not fire
            // GlassProfileName_Changed and load a second time.
            _syncingGlassProfiles = true; try { RefreshGlassProfileNameList(); } finally { _syncingGlassProfiles = false; }
            UpdateGlassCarLabel(); UpdateGlassProfileButtons();
            GlassStatus.Text = "Loaded saved car: " + car + ". Pick a profile or paint and Save (this won't change the car you're driving).";
        }

        /// <summary>A profile was picked: load it for editing, or (in Edit-live mode) apply it to the running vehicle.</summary>
        void GlassProfileName_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingGlassProfiles) return;
            string name = GlassProfileNameCombo.SelectedItem as string;
            // A null selection, such as after the list was cleared, is ignored.
            if (string.IsNullOrEmpty(name)) return;
            string game = _glassFollowLive ? _plugin.CurrentGame : _glassEditGame;
            string car = _glassFollowLive ? _plugin.CurrentCar : _glassEditCar;
            _glassEditName = name;
            // In live mode with a car, the profile is applied to the running vehicle and also
            // loaded into the editor. Otherwise it is only loaded into the editor.
            if (_glassFollowLive && !string.IsNullOrEmpty(car))
            {
                _plugin.ApplyProfileToLive(game, car, name);          // live: switch the vehicle's profile now
                LoadGlassMaskForTarget(game, car, name);
                GlassStatus.Text = "Applied profile \"" + name + "\" to the live car.";
            }
            else
            {
                LoadGlassMaskForTarget(game, car, name);              // editing: load it into the editor
                GlassStatus.Text = "Loaded profile \"" + name + "\".";
            }
            UpdateGlassProfileButtons();
        }

        void GlassEditLive_Click(object sender, RoutedEventArgs e)
        {
            // Switches back to the live car, copying its game and car into the edit fields as
            // well.
            _glassFollowLive = true;
            _glassEditGame = _plugin.CurrentGame; _glassEditCar = _plugin.CurrentCar;
            LoadGlassMaskForCurrentCar();
            RefreshGlassProfileDropdowns(); UpdateGlassCarLabel();
            GlassStatus.Text = string.IsNullOrEmpty(_plugin.CurrentCar) ? "Back to the live car (waiting for a car — start driving)." : "Back to the live car: " + _plugin.CurrentCar + ".";
        }

        void GlassProfileDelete_Click(object sender, RoutedEventArgs e)
        {
            string game = _glassFollowLive ? _plugin.CurrentGame : _glassEditGame;
            string car = _glassFollowLive ? _plugin.CurrentCar : _glassEditCar;
            string name = _glassEditName;
            // Only an existing saved profile can be deleted.
            if (string.IsNullOrEmpty(car) || string.IsNullOrEmpty(name) || _plugin.FindProfile(game, car, name) == null)
            { GlassStatus.Text = "Pick a saved profile to delete first."; return; }
            // Any answer other than Yes cancels the delete.
            if (MessageBox.Show("Delete the profile \"" + name + "\" for \"" + car + "\"?\nThe car's other profiles are kept; if this was the last one it falls back to the default.",
                "Delete profile", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            _plugin.DeleteGlassProfile(game, car, name);
            // After deleting, the editor loads the car's default profile, passing null as the
            // name.
            LoadGlassMaskForTarget(game, car, null);                 // fall back to the Default profile for editing
            RefreshGlassProfileDropdowns(); UpdateGlassCarLabel(); UpdateGlassProfileButtons();
            GlassStatus.Text = "Deleted profile \"" + name + "\".";
        }

        /// <summary>"Save as new": stores the current masks under the name typed in the box (fails if that name already exists for the car).</summary>
        void GlassSaveAs_Click(object sender, RoutedEventArgs e)
        {
            string game = _glassFollowLive ? _plugin.CurrentGame : _glassEditGame;
            string car = _glassFollowLive ? _plugin.CurrentCar : _glassEditCar;
            if (string.IsNullOrEmpty(car)) { GlassStatus.Text = "No car detected yet — get into a car (so it can be saved per-vehicle)."; return; }
            // The name is taken from the text box, trimmed, not from the combo.
            string name = (GlassProfileNameBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(name)) { GlassStatus.Text = "Type a profile title first (in the “Profile name” box), then Save as new."; return; }
            // An existing name is refused here. A false result from CreateProfile is also reported
            // below.
            if (_plugin.FindProfile(game, car, name) != null)
            { GlassStatus.Text = "A profile named \"" + name + "\" already exists for this car — use Overwrite to replace it, or pick another title."; return; }
            // gObj is null when no mask is being edited.
            bool[] gObj = _glassEdit != null ? (bool[])_glassEdit.Clone() : null;
            bool hasLayout = _glassZones != null && _glassZones.Count > 0;
            bool[] baseObj = hasLayout && _glassBase != null ? (bool[])_glassBase.Clone() : null;
            List<MaskZone> zoneObj = hasLayout ? MaskCompositor.CloneZones(_glassZones) : null;
            if (_plugin.CreateProfile(game, car, name, _glassEditInterior, gObj, baseObj, zoneObj, EncodeGlassReference()))
            {
                // The normalised name is stored so it matches the entries that
                // RefreshGlassProfileNameList builds.
                _glassEditName = BrilaZoPlugin.NormProfileName(name);
                RefreshGlassProfileDropdowns(); UpdateGlassProfileButtons();
                GlassStatus.Text = "Saved new profile \"" + name + "\" for " + car + ". It will auto-load (last used) for this car.";
            }
            else GlassStatus.Text = "Couldn't save that profile (title already in use, or no car).";
        }

        /// <summary>"Overwrite": replaces the selected profile's masks with what's in the editor (with a confirmation).</summary>
        void GlassOverwrite_Click(object sender, RoutedEventArgs e)
        {
            string game = _glassFollowLive ? _plugin.CurrentGame : _glassEditGame;
            string car = _glassFollowLive ? _plugin.CurrentCar : _glassEditCar;
            if (string.IsNullOrEmpty(car)) { GlassStatus.Text = "No car detected yet — get into a car first."; return; }
            string name = (GlassProfileNameBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(name)) { GlassStatus.Text = "Type the title of the profile to overwrite (in the “Profile name” box)."; return; }
            // Overwrite only works on an existing profile; new names go through Save As.
            if (_plugin.FindProfile(game, car, name) == null) { GlassStatus.Text = "No profile named \"" + name + "\" for this car — use Save As to make a new one."; return; }
            if (MessageBox.Show("Overwrite the profile \"" + name + "\" for \"" + car + "\" with the current masks, zones and tunings?",
                "Overwrite profile", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The name is normalised before saving, so the stored name matches the list entries.
            _glassEditName = BrilaZoPlugin.NormProfileName(name);
            SaveCurrentMaskToProfile(game, car, _glassEditName);
            RefreshGlassProfileDropdowns(); UpdateGlassProfileButtons();
            GlassStatus.Text = "Overwrote profile \"" + _glassEditName + "\".";
        }
        /// <summary>
        /// Layout and unit changes relabel the inputs and then save. Losing text focus and changing
        /// the angle mode only save.
        /// </summary>
        void FovLayout_Changed(object sender, RoutedEventArgs e) { UpdateFovLabels(); SaveFovCalc(); }
        void FovUnit_Changed(object sender, RoutedEventArgs e) { UpdateFovLabels(); SaveFovCalc(); }
        void FovInput_LostFocus(object sender, RoutedEventArgs e) { SaveFovCalc(); }
        void FovAngleMode_Changed(object sender, RoutedEventArgs e) => SaveFovCalc();

        /// <summary>
        /// Copies the stored FOV inputs into the controls. _syncingFov stops SaveFovCalc from
        /// writing back half-updated values while the checked and text change events fire. Missing
        /// settings use a fresh FovCalcInputs, which is not stored.
        /// </summary>
        void SyncFovCalc()
        {
            var f = _plugin.Settings.FovCalc ?? new FovCalcInputs();
            _syncingFov = true;
            FovTripleRadio.IsChecked  = string.Equals(f.Layout, "Triple", StringComparison.OrdinalIgnoreCase);
            FovCurvedRadio.IsChecked  = string.Equals(f.Layout, "Curved", StringComparison.OrdinalIgnoreCase);
            // Single is checked only when neither of the others is, so an unknown layout string
            // falls back to Single; the unit falls back to cm and the angle mode to flat in the
            // same way.
            FovSingleRadio.IsChecked  = !FovTripleRadio.IsChecked == true && !FovCurvedRadio.IsChecked == true;
            FovUnitMm.IsChecked = string.Equals(f.Unit, "mm", StringComparison.OrdinalIgnoreCase);
            FovUnitIn.IsChecked = string.Equals(f.Unit, "in", StringComparison.OrdinalIgnoreCase);
            FovUnitCm.IsChecked = !FovUnitMm.IsChecked == true && !FovUnitIn.IsChecked == true;
            FovAngleIncluded.IsChecked = string.Equals(f.AngleMode, "included", StringComparison.OrdinalIgnoreCase);
            FovAngleFromFlat.IsChecked = !FovAngleIncluded.IsChecked == true;
            FovWidthBox.Text = f.Width ?? string.Empty; FovDistanceBox.Text = f.Distance ?? string.Empty;
            FovAngleBox.Text = f.Angle ?? string.Empty; FovRadiusBox.Text = f.Radius ?? string.Empty;
            // The flag is cleared before the labels are updated.
            _syncingFov = false; UpdateFovLabels();
        }

        void SaveFovCalc()
        {
            // Saving is skipped during a sync, or when FovWidthBox doesn't exist yet.
            if (_syncingFov || FovWidthBox == null) return;
            // Creates and stores a FovCalcInputs object if none exists yet.
            var f = _plugin.Settings.FovCalc ?? (_plugin.Settings.FovCalc = new FovCalcInputs());
            // Uses the same value mapping as SyncFovCalc, so the values round-trip.
            f.Layout = FovTripleRadio.IsChecked == true ? "Triple" : (FovCurvedRadio.IsChecked == true ? "Curved" : "Single");
            f.Unit = FovUnitIn.IsChecked == true ? "in" : (FovUnitMm.IsChecked == true ? "mm" : "cm");
            f.AngleMode = FovAngleIncluded.IsChecked == true ? "included" : "flat";
            f.Width = FovWidthBox.Text; f.Distance = FovDistanceBox.Text; f.Angle = FovAngleBox.Text; f.Radius = FovRadiusBox.Text;
            // The inputs are persisted first and then the layout FOV is applied.
            _plugin.PersistFovCalc();
            _plugin.ApplyLayoutFov();
        }

        void UpdateFovLabels()
        {
            // Returns if any of the rows or labels has not been created yet.
            if (FovAngleRow == null || FovAngleModeRow == null || FovRadiusRow == null || FovWidthLabel == null || FovDistanceLabel == null || FovRadiusLabel == null) return;

            bool triple = FovTripleRadio.IsChecked == true;
            bool curved = FovCurvedRadio.IsChecked == true;

            string u = FovUnitIn.IsChecked == true ? "in" : (FovUnitMm.IsChecked == true ? "mm" : "cm");

            // The angle rows are shown only for Triple, and the radius row only for Curved.
            FovAngleRow.Visibility    = triple ? Visibility.Visible : Visibility.Collapsed;
            FovAngleModeRow.Visibility = triple ? Visibility.Visible : Visibility.Collapsed;
            FovRadiusRow.Visibility   = curved ? Visibility.Visible : Visibility.Collapsed;

            string widthMeaning = triple ? "Screen width per panel" : (curved ? "Screen width across curve" : "Screen width");
            FovWidthLabel.Text    = widthMeaning + " (" + u + ")";
            FovDistanceLabel.Text = "Viewing distance to centre (" + u + ")";
            // The hints are the same radius in each unit: 1000 mm is 100 cm, or about 39.4 inches.
            string radiusHint    = (u == "mm" ? "1000R = 1000" : u == "cm" ? "1000R = 100" : "1000R ≈ 39");
            FovRadiusLabel.Text   = "Curve radius (" + u + "; " + radiusHint + ")";
            OnFovInputsChanged();
        }

        void FovInput_TextChanged(object sender, TextChangedEventArgs e) { OnFovInputsChanged(); }

        void OnFovInputsChanged()
        {
            // The physical decor is only rebuilt when both physical dimensions are positive; the
            // computed FOV is applied either way.
            if (_physW > 0 && _physH > 0) RebuildPhysicalDecor();
            AutoApplyComputedFov();
        }
    }
}
