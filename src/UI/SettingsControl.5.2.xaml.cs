/*
 * Binds the settings panel's lighting controls to the plugin's settings objects and pushes every
 * change to the light engine. Each section pairs a Sync method with an Apply method. Sync copies
 * stored values into the controls while a per-section `_syncing…` flag is set, so the change
 * handlers ignore those programmatic updates. Apply does the reverse: it reads the controls back
 * into the settings object (creating defaults when it is missing), sends the object to
 * `_plugin.SimuLight`, and restarts `_colorPersistTimer`. Colour swatches go through one shared
 * picker popup whose callback stores the hex and then runs the section's Apply. The preset combo
 * lists built-in presets followed by custom ones, and the day/night fields save straight through
 * `SaveSettings`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaDrawing = System.Windows.Media.Drawing;
using MediaImageBrush = System.Windows.Media.ImageBrush;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;
using RendaTro.Interop;
namespace RendaTro.UI
{
    /// <summary>
    /// Settings handlers for the look/colour controls (saturation, brightness,
    /// gamma, black floor, automatic exposure), flag lights, pit-limiter lights,
    /// cabin sense, presets, and day/night preset switching.
    /// </summary>
    public partial class SettingsControl
    {
        /// <summary>
        /// Standard HSV-to-RGB conversion: chroma `c`, the intermediate component `x` and offset
        /// `m` are placed by 60° sector. For example, hue 120, sat 1, val 1 gives c=1,
        /// x=1·(1−|0−1|)=0, m=0, which falls in the `hue &lt; 180` branch and yields (0,255,0). Sat
        /// and val are taken as 0..1 so each channel lands in 0..255.
        /// </summary>
        private static MediaColor HsvToColor(double hue, double sat, double val)
        {
            // Wraps any hue, including negatives, into 0..360; for example −30 becomes
            // (−30+360)%360 = 330.
            hue = ((hue % 360) + 360) % 360;
            double c = val * sat;
            double x = c * (1 - Math.Abs((hue / 60) % 2 - 1));
            double m = val - c;
            double r, g, b;
            if (hue < 60) { r = c; g = x; b = 0; }
            else if (hue < 120) { r = x; g = c; b = 0; }
            else if (hue < 180) { r = 0; g = c; b = x; }
            else if (hue < 240) { r = 0; g = x; b = c; }
            else if (hue < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            // Adds `m` back to each channel and scales 0..1 to 0..255 with rounding.
            byte R = (byte)Math.Round((r + m) * 255), G = (byte)Math.Round((g + m) * 255), B = (byte)Math.Round((b + m) * 255);
            return MediaColor.FromRgb(R, G, B);
        }

        private static MediaColor ParseColorOrDefault(string hex, MediaColor fallback)
        {
            if (!string.IsNullOrEmpty(hex))
            {
                // `ColorConverter` accepts forms such as "#RRGGBB" and "#AARRGGBB"; any string it
                // rejects throws, and the empty catch turns that into the fallback.
                try { return (MediaColor)MediaColorConverter.ConvertFromString(hex); }
                catch { }
            }
            return fallback;
        }

        /// <summary>
        /// Formats only R, G and B, so alpha is dropped; for example (255,0,128) becomes "#FF0080".
        /// </summary>
        private static string ColorToHex(MediaColor c)
            => string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);

        private void SyncColorControls()
        {
            // When no colour settings exist, the defaults are only displayed here and are not
            // stored; `ApplyColorControls` stores them on the first edit.
            var c = _plugin.Settings.Color ?? ColorParams.CreateDefault();
            // Set before touching any control, so `ColorSlider_Changed` and `ColorToggle_Changed`
            // return early instead of writing half-updated values back.
            _syncingColor = true;
            ColorEnableToggle.IsChecked = c.Enabled;
            AutoExposureToggle.IsChecked = c.AutoExposure;
            Dial.SetRaw(SaturationSlider, c.Saturation);
            Dial.SetRaw(BrightnessSlider, c.Brightness);
            Dial.SetRaw(GammaSlider, c.Gamma);
            Dial.SetRaw(BlackFloorSlider, c.BlackFloor);

            Dial.SetRaw(ExposureStrengthSlider, c.AutoExposureStrength);
            Dial.SetRaw(AttackSlider, c.AttackMs);
            Dial.SetRaw(DecaySlider, c.DecayMs);
            // A blank stored colour is shown as white, and this field is what `ApplyColorControls`
            // later writes back to `BlackFloorColor`.
            _blackFloorColorHex = string.IsNullOrWhiteSpace(c.BlackFloorColor) ? "#FFFFFF" : c.BlackFloorColor;
            // Cleared before the label, swatch and essentials refreshes, which only read the
            // controls.
            _syncingColor = false;
            UpdateColorValueLabels();
            UpdateGlowSwatch();
            SyncEssentialsFromRaw();
        }

        private void ColorSlider_Changed(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            // Programmatic slider moves during a sync must not count as user edits.
            if (_syncingColor) return;
            ApplyColorControls();
            // Slider edits also run `SyncEssentialsFromRaw`; toggle edits do not.
            SyncEssentialsFromRaw();
        }

        private void ColorToggle_Changed(object sender, RoutedEventArgs e)
        { if (!_syncingColor) ApplyColorControls(); }

        private void ApplyColorControls()
        {
            // Clears the active preset name first, because the values are about to diverge from
            // that preset.
            MarkPresetEdited();
            // Creates and stores a default object if none exists, so the edits below always land
            // in settings.
            var c = _plugin.Settings.Color ?? (_plugin.Settings.Color = ColorParams.CreateDefault());
            c.Enabled = ColorEnableToggle.IsChecked == true;
            c.AutoExposure = AutoExposureToggle.IsChecked == true;
            c.Saturation = Dial.Raw(SaturationSlider);
            c.Brightness = Dial.Raw(BrightnessSlider);
            c.Gamma = Dial.Raw(GammaSlider);
            c.BlackFloor = Dial.Raw(BlackFloorSlider);
            c.BlackFloorColor = _blackFloorColorHex;
            c.AutoExposureStrength = Dial.Raw(ExposureStrengthSlider);
            c.AttackMs = Dial.Raw(AttackSlider);
            c.DecayMs = Dial.Raw(DecaySlider);
            UpdateColorValueLabels();
            // Pushes the whole parameter object to the light engine at once, so every field must
            // be written before this call.
            _plugin.SimuLight.SetColorParams(c);
            SyncAutoFxControls();
            // Stop then Start restarts the timer's full interval. A run of slider drags therefore
            // lets it tick only once the edits have paused.
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
        }
        // -----------------------------------------------------------------
        // Flag lights
        //

        private List<FlagRow> FlagRows()
        {
            // Built once and cached in `_flagRows`. The list order (Yellow, Blue, Green, White,
            // Orange, Black, Checkered) is also the order used by the test-all cycle.
            return _flagRows ?? (_flagRows = new List<FlagRow>
            {
                new FlagRow { Kind = FlagKind.Yellow, Enable = FlagYellowEnable, Swatch = FlagYellowSwatch,
                    Style = FlagYellowStyle, Speed = FlagYellowSpeed, SpeedVal = FlagYellowSpeedValue },
                new FlagRow { Kind = FlagKind.Blue, Enable = FlagBlueEnable, Swatch = FlagBlueSwatch,
                    Style = FlagBlueStyle, Speed = FlagBlueSpeed, SpeedVal = FlagBlueSpeedValue },
                new FlagRow { Kind = FlagKind.Green, Enable = FlagGreenEnable, Swatch = FlagGreenSwatch,
                    Style = FlagGreenStyle, Speed = FlagGreenSpeed, SpeedVal = FlagGreenSpeedValue },
                new FlagRow { Kind = FlagKind.White, Enable = FlagWhiteEnable, Swatch = FlagWhiteSwatch,
                    Style = FlagWhiteStyle, Speed = FlagWhiteSpeed, SpeedVal = FlagWhiteSpeedValue },
                new FlagRow { Kind = FlagKind.Orange, Enable = FlagOrangeEnable, Swatch = FlagOrangeSwatch,
                    Style = FlagOrangeStyle, Speed = FlagOrangeSpeed, SpeedVal = FlagOrangeSpeedValue },
                new FlagRow { Kind = FlagKind.Black, Enable = FlagBlackEnable, Swatch = FlagBlackSwatch,
                    Style = FlagBlackStyle, Speed = FlagBlackSpeed, SpeedVal = FlagBlackSpeedValue },
                new FlagRow { Kind = FlagKind.Checkered, Enable = FlagCheckeredEnable, Swatch = FlagCheckeredSwatch,
                    Style = FlagCheckeredStyle, Speed = FlagCheckeredSpeed, SpeedVal = FlagCheckeredSpeedValue },
            });
        }

        private void SyncFlagsControls()
        {
            // Unlike the colour section, missing flag settings are created and stored here.
            var f = _plugin.Settings.Flags ?? (_plugin.Settings.Flags = FlagParams.CreateDefault());
            _syncingFlags = true;
            FlagsEnableToggle.IsChecked = f.Enabled;
            Dial.SetRaw(FlagBrightnessSlider, f.Brightness);
            GreenFlashToggle.IsChecked = f.GreenFlashOnStart;
            Dial.SetRaw(GreenFlashSecondsSlider, f.GreenFlashSeconds);
            foreach (var row in FlagRows())
            {
                var spec = f.GetSpec(row.Kind);
                // A flag with no stored spec shows a fresh `FlagSpec`'s values, but that spec is
                // not added to settings until `ApplyFlagControls` runs.
                if (spec == null) { spec = new FlagSpec { Kind = row.Kind }; }
                row.Enable.IsChecked = spec.On;
                // The combo's item order must match the `FlagStyle` enum values, because the index
                // is the enum cast directly.
                row.Style.SelectedIndex = (int)spec.Style;
                Dial.SetRaw(row.Speed, spec.Speed);
            }
            _syncingFlags = false;
            UpdateFlagSwatches();
            UpdateFlagValueLabels();
        }

        private void FlagsToggle_Changed(object sender, RoutedEventArgs e)
        { if (!_syncingFlags) ApplyFlagControls(); }

        private void FlagsSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        { if (!_syncingFlags) ApplyFlagControls(); }

        private void FlagsCombo_Changed(object sender, SelectionChangedEventArgs e)
        { if (!_syncingFlags) ApplyFlagControls(); }

        private void ApplyFlagControls()
        {
            var f = _plugin.Settings.Flags ?? (_plugin.Settings.Flags = FlagParams.CreateDefault());
            f.Enabled = FlagsEnableToggle.IsChecked == true;
            f.Brightness = Dial.Raw(FlagBrightnessSlider);
            f.GreenFlashOnStart = GreenFlashToggle.IsChecked == true;
            f.GreenFlashSeconds = Dial.Raw(GreenFlashSecondsSlider);
            // `GetSpec` may find nothing, and the missing specs below are appended to this list,
            // so it must exist first.
            if (f.Specs == null)
            {
                f.Specs = new List<FlagSpec>();
            }
            foreach (var row in FlagRows())
            {
                var spec = f.GetSpec(row.Kind);
                if (spec == null)
                {
                    spec = new FlagSpec { Kind = row.Kind };
                    // Adds one spec per missing flag, so after an apply every row has a stored
                    // spec.
                    f.Specs.Add(spec);
                }
                spec.On = row.Enable.IsChecked == true;
                // A combo with no selection reports −1; `Math.Max` maps that to style 0.
                spec.Style = (FlagStyle)Math.Max(0, row.Style.SelectedIndex);
                spec.Speed = Dial.Raw(row.Speed);
            }
            UpdateFlagValueLabels();
            _plugin.SimuLight.SetFlagParams(f);
            // Flag edits restart the same persistence timer as colour edits but do not clear the
            // active preset name.
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
        }

        private void UpdateFlagSwatches()
        {
            var f = _plugin.Settings.Flags;
            if (f == null) return;
            foreach (var row in FlagRows())
            {
                var spec = f.GetSpec(row.Kind);
                // A flag with no spec, or with a colour string that fails to parse, is drawn
                // white.
                row.Swatch.Fill = new MediaSolidColorBrush(
                    ParseColorOrDefault(spec?.Color, MediaColors.White));
            }
        }

        private void UpdateFlagValueLabels()
        {
            Dial.Show(FlagBrightnessValue, FlagBrightnessSlider);
            Dial.Show(GreenFlashSecondsValue, GreenFlashSecondsSlider);
            foreach (var row in FlagRows())
            {
                Dial.Show(row.SpeedVal, row.Speed);
            }
        }

        private void FlagColor_Click(object sender, MouseButtonEventArgs e)
        {
            // Each flag swatch's `Tag` holds the `FlagKind` name as a string, which is how a
            // single handler serves all seven rows.
            var el = sender as FrameworkElement;
            string tag = el?.Tag as string;
            FlagKind kind;
            if (tag == null || !Enum.TryParse(tag, out kind)) return;
            var f = _plugin.Settings.Flags ?? (_plugin.Settings.Flags = FlagParams.CreateDefault());
            var spec = f.GetSpec(kind);
            // Only an existing spec can be recoloured; if none is stored yet, the click does
            // nothing.
            if (spec == null) return;
            ShowColorPalettePopup(el, spec.Color, hex =>
            {
                // The callback runs after the picker closes and writes the colour straight into
                // the spec. The swatch is then refreshed, and the apply step pushes the change to
                // the light engine and schedules persistence.
                spec.Color = hex;
                UpdateFlagSwatches();
                ApplyFlagControls();
            });
        }

        /// <summary>Preview one flag, live, on the real hardware.</summary>
        private void FlagTest_Click(object sender, RoutedEventArgs e)
        {
            string tag = (sender as FrameworkElement)?.Tag as string;
            FlagKind kind;
            if (tag == null || !Enum.TryParse(tag, out kind)) return;
            // Sends the flag's bit from `FlagParams.BitFor` with a preview length of 4.0, whether
            // or not the flag is enabled.
            _plugin.SimuLight.PreviewFlag(FlagParams.BitFor(kind), 4.0);
        }

        /// <summary>
        /// Cycle through every flag, ~1.3 s each, so each one can
        /// be judged on its own.
        /// </summary>
        private void FlagTestAll_Click(object sender, RoutedEventArgs e)
        {
            // The timer and its Tick handler are created only once, so repeated clicks reuse one
            // timer and never stack handlers.
            if (_flagCycleTimer == null)
            {
                _flagCycleTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(1300),
                };
                _flagCycleTimer.Tick += (s2, e2) => { CycleNextFlag(); };
            }
            // Restarts from the first row. The first flag is shown immediately, and each later
            // tick shows the next.
            _flagCycleIdx = 0;
            CycleNextFlag();
            _flagCycleTimer.Start();
        }

        private void CycleNextFlag()
        {
            var rows = FlagRows();
            // With seven rows, the immediate call shows row 0 and ticks one to six show rows 1–6.
            // The seventh tick finds the index at 7 and stops the timer.
            if (_flagCycleIdx >= rows.Count)
            {
                _flagCycleTimer?.Stop();
                return;
            }
            var kind = rows[_flagCycleIdx].Kind;
            _flagCycleIdx++;
            // Each step previews with length 1.4, against a 1300 ms tick interval.
            _plugin.SimuLight.PreviewFlag(FlagParams.BitFor(kind), 1.4);
        }

        private void FlagsReset_Click(object sender, RoutedEventArgs e)
        {
            _plugin.Settings.Flags = FlagParams.CreateDefault();
            // The sync runs under `_syncingFlags`, so it does not apply. That is why the engine
            // update and persistence restart follow explicitly.
            SyncFlagsControls();
            _plugin.SimuLight.SetFlagParams(_plugin.Settings.Flags);
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
        }

        // -----------------------------------------------------------------
        // Pit-lane / speed-limiter lights
        //

        private void SyncPitLimiterControls()
        {
            var p = _plugin.Settings.PitLimiter ?? (_plugin.Settings.PitLimiter = PitLimiterParams.CreateDefault());
            _syncingPitLimiter = true;
            PitLimiterEnableToggle.IsChecked = p.Enabled;
            // A blank stored colour is shown as the section's built-in default hex.
            _pitLimiterColorHex = string.IsNullOrWhiteSpace(p.Color) ? "#00B4FF" : p.Color;
            // The pit-limiter style reuses the `FlagStyle` enum, so this combo's item order must
            // match it too.
            PitLimiterStyle.SelectedIndex = (int)p.Style;
            Dial.SetRaw(PitLimiterSpeed, p.Speed);
            Dial.SetRaw(PitLimiterBrightnessSlider, p.Brightness);
            _syncingPitLimiter = false;
            UpdatePitLimiterSwatch();
            UpdatePitLimiterValueLabels();
        }

        private void PitLimiterToggle_Changed(object sender, RoutedEventArgs e)
        { if (!_syncingPitLimiter) ApplyPitLimiterControls(); }

        private void PitLimiterSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        { if (!_syncingPitLimiter) ApplyPitLimiterControls(); }

        private void PitLimiterCombo_Changed(object sender, SelectionChangedEventArgs e)
        { if (!_syncingPitLimiter) ApplyPitLimiterControls(); }

        private void ApplyPitLimiterControls()
        {
            var p = _plugin.Settings.PitLimiter ?? (_plugin.Settings.PitLimiter = PitLimiterParams.CreateDefault());
            p.Enabled = PitLimiterEnableToggle.IsChecked == true;
            p.Color = _pitLimiterColorHex;
            // As with flags, an index of −1 for no selection maps to style 0.
            p.Style = (FlagStyle)Math.Max(0, PitLimiterStyle.SelectedIndex);
            p.Speed = Dial.Raw(PitLimiterSpeed);
            p.Brightness = Dial.Raw(PitLimiterBrightnessSlider);
            UpdatePitLimiterValueLabels();
            _plugin.SimuLight.SetPitLimiterParams(p);
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
        }

        private void UpdatePitLimiterSwatch()
        {
            PitLimiterSwatch.Fill = new MediaSolidColorBrush(
                ParseColorOrDefault(_pitLimiterColorHex, MediaColors.White));
        }

        private void UpdatePitLimiterValueLabels()
        {
            Dial.Show(PitLimiterBrightnessValue, PitLimiterBrightnessSlider);
            Dial.Show(PitLimiterSpeedValue, PitLimiterSpeed);
        }

        private void PitLimiterColor_Click(object sender, MouseButtonEventArgs e)
        {
            // `sender` is cast directly to `UIElement` and used as the popup anchor.
            ShowColorPalettePopup((UIElement)sender, _pitLimiterColorHex, hex =>
            {
                // Only the cached hex is updated here; `ApplyPitLimiterControls` copies it into
                // `p.Color`.
                _pitLimiterColorHex = hex;
                UpdatePitLimiterSwatch();
                ApplyPitLimiterControls();
            });
        }

        /// <summary>One immediate pulse on the real hardware, whatever the state.</summary>
        private void PitLimiterTest_Click(object sender, RoutedEventArgs e)
        {
            // Previews with length 4.0 regardless of the enable toggle or the stored style.
            _plugin.SimuLight.PreviewPitLimiter(4.0);
        }

        private void PitLimiterReset_Click(object sender, RoutedEventArgs e)
        {
            _plugin.Settings.PitLimiter = PitLimiterParams.CreateDefault();
            // The sync is guarded and does not apply, so the defaults are pushed to the engine and
            // persistence is scheduled explicitly.
            SyncPitLimiterControls();
            _plugin.SimuLight.SetPitLimiterParams(_plugin.Settings.PitLimiter);
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
        }

        // -----------------------------------------------------------------
        // Cabin sense
        //

        private void SyncCabinSenseControls()
        {
            // Missing cabin-sense settings are created and stored before the controls are filled.
            var c = _plugin.Settings.CabinSense ?? (_plugin.Settings.CabinSense = CabinSenseParams.CreateDefault());
            _syncingCabinSense = true;
            CabinSenseEnableToggle.IsChecked = c.Enabled;
            Dial.SetRaw(CabinGlowSlider, c.GlowStrength);
            Dial.SetRaw(CabinWorldPuritySlider, c.WorldPurity);
            Dial.SetRaw(CabinSensitivitySlider, c.Sensitivity);
            _syncingCabinSense = false;
            UpdateCabinSenseValueLabels();
        }

        private void CabinSenseToggle_Changed(object sender, RoutedEventArgs e)
        { if (!_syncingCabinSense) ApplyCabinSenseControls(); }

        private void CabinSenseSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        { if (!_syncingCabinSense) ApplyCabinSenseControls(); }

        private void ApplyCabinSenseControls()
        {
            // Writes the enable toggle and all three sliders, then pushes the full object to the
            // engine.
            var c = _plugin.Settings.CabinSense ?? (_plugin.Settings.CabinSense = CabinSenseParams.CreateDefault());
            c.Enabled = CabinSenseEnableToggle.IsChecked == true;
            c.GlowStrength = Dial.Raw(CabinGlowSlider);
            c.WorldPurity = Dial.Raw(CabinWorldPuritySlider);
            c.Sensitivity = Dial.Raw(CabinSensitivitySlider);
            UpdateCabinSenseValueLabels();
            _plugin.SimuLight.SetCabinSenseParams(c);
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
        }

        private void UpdateCabinSenseValueLabels()
        {
            Dial.Show(CabinGlowValue, CabinGlowSlider);
            Dial.Show(CabinWorldPurityValue, CabinWorldPuritySlider);
            Dial.Show(CabinSensitivityValue, CabinSensitivitySlider);
        }

        private void CabinRelearn_Click(object sender, RoutedEventArgs e)
        {
            _plugin.SimuLight.RelearnCabin();
        }

        private void CabinSenseReset_Click(object sender, RoutedEventArgs e)
        {
            _plugin.Settings.CabinSense = CabinSenseParams.CreateDefault();
            SyncCabinSenseControls();
            _plugin.SimuLight.SetCabinSenseParams(_plugin.Settings.CabinSense);
            // After a reset, the engine is told to relearn the cabin once the default parameters
            // are in place.
            _plugin.SimuLight.RelearnCabin();
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
        }

        private void UpdateColorValueLabels()
        {
            Dial.Show(SaturationValue, SaturationSlider);
            Dial.Show(BrightnessValue, BrightnessSlider);
            Dial.Show(GammaValue, GammaSlider);
            Dial.Show(BlackFloorValue, BlackFloorSlider);
            Dial.Show(ExposureStrengthValue, ExposureStrengthSlider);
            Dial.Show(AttackValue, AttackSlider);
            Dial.Show(DecayValue, DecaySlider);
        }
        private void ColorReset_Click(object sender, RoutedEventArgs e)
        {
            // The colour reset pushes the defaults to the engine before resyncing the controls. It
            // also saves at once through `PersistColor` rather than through the debounce timer.
            _plugin.Settings.Color = ColorParams.CreateDefault();
            _plugin.SimuLight.SetColorParams(_plugin.Settings.Color);
            // Runs under `_syncingColor`, so it neither marks the preset as edited nor calls
            // `ApplyColorControls`.
            SyncColorControls();
            _plugin.PersistColor();
        }

        private void GlowColor_Click(object sender, MouseButtonEventArgs e)
        {
            ShowColorPalettePopup((UIElement)sender, _blackFloorColorHex, hex =>
            {
                // The picked hex replaces the cached glow colour. `ApplyColorControls` then writes
                // it to settings and clears the active preset name.
                _blackFloorColorHex = hex;
                UpdateGlowSwatch();
                ApplyColorControls();
            });
        }

        private void UpdateGlowSwatch()
        {
            BlackFloorColorSwatch.Fill = new MediaSolidColorBrush(
                ParseColorOrDefault(_blackFloorColorHex, MediaColors.White));
            // Shows the stored hex text as-is, even when it failed to parse and the swatch fell
            // back to white.
            BlackFloorColorValue.Text = _blackFloorColorHex;
        }

        // -----------------------------------------------------------------
        // Local popups
        //

        private void ShowColorPalettePopup(UIElement anchor, string currentHex, Action<string> onPick)
        {
            // Ensures the custom swatch list exists and is stored, so the picker can add to it in
            // place.
            var customs = _plugin.Settings.CustomSwatches ?? (_plugin.Settings.CustomSwatches = new List<string>());
            bool changedCustoms;
            // A null anchor falls back to this control's own window.
            var picked = ColorPickerDialog.ShowPick(Window.GetWindow(anchor ?? (UIElement)this), currentHex, customs, out changedCustoms);
            // Settings are saved only when the picker reports that the custom swatches changed.
            if (changedCustoms) _plugin.SaveSettings();
            // A null result means no colour was chosen, and the callback is skipped.
            if (picked != null) onPick(picked);
        }

        // -----------------------------------------------------------------
        // Presets - one-click starting points
        //

        private void RefreshPresetCombo()
        {
            if (PresetCombo == null) return;
            // Remembers the currently selected preset name before the list is rebuilt, so the
            // selection can survive the rebuild.
            string selected = (PresetCombo.SelectedIndex >= 0 && PresetCombo.SelectedIndex < _allPresets.Count)
                ? _allPresets[PresetCombo.SelectedIndex].Name : null;
            // Keeps `PresetCombo_SelectionChanged` from reacting while items are cleared and
            // re-added.
            _syncingPresets = true;
            var builtIns = Preset.BuiltIns();
            _builtInCount = builtIns.Count;
            // Built-in presets come first and custom ones follow. `_builtInCount` marks the
            // boundary used for the "(custom)" suffix.
            _allPresets = new List<Preset>(builtIns);
            _allPresets.AddRange(_plugin.Settings.CustomPresets ?? new List<Preset>());
            PresetCombo.Items.Clear();
            for (int i = 0; i < _allPresets.Count; i++)
            {
                bool custom = i >= _builtInCount;
                PresetCombo.Items.Add(new ComboBoxItem
                {
                    Content = custom ? _allPresets[i].Name + "  (custom)" : _allPresets[i].Name,
                });
            }
            // Falls back to the active preset name when nothing was selected before.
            string want = selected ?? _plugin.Settings.ActivePresetName;
            // Matches names case-insensitively and takes the first hit, so a built-in preset wins
            // over a custom one with the same name. If nothing matches, index 0 is chosen.
            int idx = _allPresets.FindIndex(p =>
                string.Equals(p.Name, want, StringComparison.OrdinalIgnoreCase));
            PresetCombo.SelectedIndex = idx >= 0 ? idx : 0;
            _syncingPresets = false;
            // The guarded selection change skipped the name suggestion, so it is updated once
            // here.
            UpdatePresetNameSuggestion();
            // The day/night combos index into `_allPresets`, so they must be refilled whenever it
            // is rebuilt.
            RefreshDayNightCombos();
        }

        /// <summary>
        /// Keep the "Active" line current, after rebuilding the Look presets
        /// if they changed.
        /// </summary>
        private void SyncActivePresetUi()
        {
            RebuildLookPresetsIfChanged();
            if (PresetCombo == null || PresetHint == null) return;
            string active = _plugin.Settings.ActivePresetName;
            // The UI is updated only when the active name changes, compared case-insensitively;
            // null against null also counts as unchanged.
            if (string.Equals(active, _lastActiveShown, StringComparison.OrdinalIgnoreCase)) return;
            _lastActiveShown = active;
            if (!string.IsNullOrEmpty(active))
            {
                int idx = _allPresets.FindIndex(p => string.Equals(p.Name, active, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                {
                    // Selecting the combo item under the guard keeps the selection handler from
                    // running; the name suggestion is then refreshed directly.
                    _syncingPresets = true;
                    PresetCombo.SelectedIndex = idx;
                    _syncingPresets = false;
                    UpdatePresetNameSuggestion();
                }
                PresetHint.Text = "Active: \u201C" + active + "\u201D.";
            }
            else
            {
                PresetHint.Text = "Active: your own hand-tuned settings (no preset).";
            }
        }

        /// <summary>
        /// A value was edited by hand - whatever preset was active is no longer
        /// exactly what the user is looking at.
        /// </summary>
        private void MarkPresetEdited()
        {
            // Once the name is already null, later edits return here, so a slider drag does not
            // refresh the preset UI on every step.
            if (_plugin.Settings.ActivePresetName == null) return;
            _plugin.Settings.ActivePresetName = null;
            SyncActivePresetUi();
        }

        // -----------------------------------------------------------------
        // Color of day - automatic day/night preset switching
        //

        /// <summary>Fill both preset combos from the current preset list.</summary>
        private void RefreshDayNightCombos()
        {
            if (DayPresetCombo == null || NightPresetCombo == null) return;
            // Guards `DayNight_Changed` and the clock handlers against saving while the combos and
            // boxes are being filled.
            _syncingDayNight = true;
            FillDayNightCombo(DayPresetCombo, _plugin.Settings.DayPresetName);
            FillDayNightCombo(NightPresetCombo, _plugin.Settings.NightPresetName);
            if (DayNightToggle != null) DayNightToggle.IsChecked = _plugin.Settings.DayNightPresetsEnabled;
            if (DayNightNightStartBox != null && DayNightDayStartBox != null)
            {
                DayNightNightStartBox.Text = DayNightClockText(_plugin.Settings.DayNightNightStartMinutes);
                DayNightDayStartBox.Text = DayNightClockText(_plugin.Settings.DayNightDayStartMinutes);
            }
            _syncingDayNight = false;
            UpdateDayNightStatus();
        }

        /// <summary>Minutes after midnight as "HH:mm".</summary>
        private static string DayNightClockText(int minutes)
        {
            // Wraps the value into one day and then splits it into hours and minutes. For example,
            // 1500 becomes 60 ("01:00") and −60 becomes 1380 ("23:00").
            minutes = ((minutes % 1440) + 1440) % 1440;
            return string.Format("{0:00}:{1:00}", minutes / 60, minutes % 60);
        }

        /// <summary>
        /// Accepted clock inputs: "22", "2230", "22:30", "22.30", "22h30".
        /// </summary>
        private static int? DayNightParseClock(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Dots and 'h' become colons, so "22.30" and "22h30" are parsed the same way as
            // "22:30".
            text = text.Trim().Replace('.', ':').Replace('h', ':');
            string[] parts = text.Split(':');
            int h, m = 0;
            if (parts.Length == 1)
            {
                int value;
                if (!int.TryParse(parts[0], out value)) return null;
                // Three or more digits are split as HHMM: "2230" gives 22 and 30, and "930" gives
                // 9 and 30. One or two digits are hours only.
                if (parts[0].Length >= 3) { h = value / 100; m = value % 100; }
                else h = value;
            }
            else if (parts.Length == 2)
            {
                if (!int.TryParse(parts[0], out h) || !int.TryParse(parts[1], out m)) return null;
            }
            else return null;
            // Hour 24 is accepted and wraps through the `% 1440`: "24:00" becomes 0 and "24:30"
            // becomes 30.
            if (h < 0 || h > 24 || m < 0 || m > 59) return null;
            return (h * 60 + m) % 1440;
        }

        private void DayNightClock_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return && e.Key != Key.Return) return;
            DayNightClock_Changed(sender, e);
            // Marks the key as handled once the boxes have been committed.
            e.Handled = true;
        }

        /// <summary>Take both clock boxes, enabled or not, reformat, and save.</summary>
        private void DayNightClock_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingDayNight || DayNightNightStartBox == null || DayNightDayStartBox == null) return;
            var s = _plugin.Settings;
            int? night = DayNightParseClock(DayNightNightStartBox.Text);
            int? day = DayNightParseClock(DayNightDayStartBox.Text);
            // A box that fails to parse keeps its previous stored value; only the box that parses
            // is updated.
            if (night.HasValue) s.DayNightNightStartMinutes = night.Value;
            if (day.HasValue) s.DayNightDayStartMinutes = day.Value;
            // Saves even when neither box parsed.
            _plugin.SaveSettings();
            _syncingDayNight = true;
            // Rewrites both boxes in canonical "HH:mm" form. Invalid entries therefore revert to
            // the saved time, and the guard makes this handler return at once if the rewrite
            // raises it again.
            DayNightNightStartBox.Text = DayNightClockText(s.DayNightNightStartMinutes);
            DayNightDayStartBox.Text = DayNightClockText(s.DayNightDayStartMinutes);
            _syncingDayNight = false;
        }

        /// <summary>"Now: ..." status line.</summary>
        private void UpdateDayNightStatus()
        {
            if (DayNightStatusText == null) return;
            string s = _plugin.DayNightStatus;
            // An empty status or "Off" leaves the line blank instead of showing "Now: Off".
            DayNightStatusText.Text = string.IsNullOrEmpty(s) || s == "Off" ? "" : "Now: " + s;
        }

        private void FillDayNightCombo(ComboBox combo, string selectedName)
        {
            combo.Items.Clear();
            // Position 0 is the "(none)" entry, so preset i appears at i + 1.
            combo.Items.Add(new ComboBoxItem { Content = "(none)" });
            int idx = 0;
            for (int i = 0; i < _allPresets.Count; i++)
            {
                combo.Items.Add(new ComboBoxItem { Content = _allPresets[i].Name });
                // The loop keeps overwriting on each match, so among duplicate names the last one
                // is selected. No match leaves index 0, which is "(none)".
                if (string.Equals(_allPresets[i].Name, selectedName, StringComparison.OrdinalIgnoreCase)) idx = i + 1;
            }
            combo.SelectedIndex = idx;
        }

        /// <summary>Enable toggle or a combo changed - save immediately.</summary>
        private void DayNight_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingDayNight || DayPresetCombo == null || NightPresetCombo == null || DayNightToggle == null) return;
            var s = _plugin.Settings;
            // Reads all three controls together, so any one change saves the full day/night
            // choice.
            s.DayNightPresetsEnabled = DayNightToggle.IsChecked == true;
            s.DayPresetName = DayNightComboName(DayPresetCombo);
            s.NightPresetName = DayNightComboName(NightPresetCombo);
            _plugin.SaveSettings();
        }

        private string DayNightComboName(ComboBox combo)
        {
            int idx = combo.SelectedIndex - 1;          // position 0 is "(none)"
            // A selection of "(none)" or no selection (−1) becomes null. This relies on the combo
            // having been filled from the current `_allPresets`.
            if (idx < 0 || idx >= _allPresets.Count) return null;
            return _allPresets[idx].Name;
        }

        private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only user-driven selection changes refresh the name suggestion; rebuilds update it
            // themselves.
            if (!_syncingPresets) UpdatePresetNameSuggestion();
        }
    }
}
