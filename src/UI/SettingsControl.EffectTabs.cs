/*
 * Provides the plugin settings panel's code-behind for zone editing and for the colour, flag,
 * pit-limiter, cabin-glow and preset tabs. Zone edits (arrow-key nudges and typed percentages) go
 * to the SimuLight region store, read the stored region back, reposition the zone visuals and
 * persist the regions. Each effect tab follows one pattern: a Sync method copies settings into the
 * controls while a syncing flag silences their change handlers. An Apply method then copies the
 * controls back into the settings, pushes them live to SimuLight and restarts the shared debounce
 * timer that saves later. Colour swatches open a palette dialog whose pick comes back through a
 * callback, and the preset combo is rebuilt from built-in presets followed by custom ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Win32;
using WoteverCommon;
using RendaTro.Interop;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Moves every selected zone by ddx and ddy, given as fractions of the 0..1 surface, as one
        /// rigid group; isRepeat is true for key auto-repeat events, so only the first event of a
        /// held key records an undo step.
        /// </summary>
        private void NudgeSelected(double ddx, double ddy, bool isRepeat)
        {
            // One undo step per nudge BURST, not per repeat event.
            if (!isRepeat) PushUndo();
            // Clamp the whole group to the surface if any member would exit.
            double minX = 1, minY = 1, maxR = 0, maxB = 0;
            // The starting bounds sit at the opposite extremes of the surface, so the first found
            // zone replaces them; ids missing from _zones are skipped and do not affect the
            // bounds.
            foreach (var id in _selectedTargets)
            {
                ZoneVisual zv;
                if (_zones.TryGetValue(id, out zv))
                {
                    minX = Math.Min(minX, zv.Info.RX);
                    minY = Math.Min(minY, zv.Info.RY);
                    maxR = Math.Max(maxR, zv.Info.RX + zv.Info.RW);
                    maxB = Math.Max(maxB, zv.Info.RY + zv.Info.RH);
                }
            }
            // Worked example: the group spans RX 0.10 to right edge 0.95 and ddx is 0.10, so
            // min(0.10, 0.05) = 0.05 and max(-0.10, 0.05) = 0.05. A ddx of -0.20 becomes
            // max(-0.10, -0.20) = -0.10, so the group stops flush at the left edge.
            ddx = Math.Max(-minX, Math.Min(ddx, 1.0 - maxR));
            ddy = Math.Max(-minY, Math.Min(ddy, 1.0 - maxB));
            foreach (var id in _selectedTargets)
            {
                ZoneVisual zv;
                if (!_zones.TryGetValue(id, out zv)) continue;
                // Snapping runs per zone after the group clamp and rounds only the position to the
                // grid; width and height are passed through unchanged.
                double nx = SnapOn ? SnapVal(zv.Info.RX + ddx)
                                   : zv.Info.RX + ddx;
                double ny = SnapOn ? SnapVal(zv.Info.RY + ddy)
                                   : zv.Info.RY + ddy;
                // The region is re-read from the store instead of trusting nx and ny, so the
                // visual shows whatever the store actually kept; ids match case-insensitively.
                _plugin.SimuLight.SetRegion(id, nx, ny, zv.Info.RW, zv.Info.RH);
                var updated = _plugin.SimuLight.GetRegions().FirstOrDefault(
                    r => string.Equals(r.TargetId, id, StringComparison.OrdinalIgnoreCase));
                // When no stored region matches, the visual keeps its old Info and position.
                if (updated != null) { zv.Info = updated; PositionZone(zv); }
            }
            // Group overlays are laid out once after all members moved; regions are persisted on
            // every nudge event, including repeats.
            PositionGroupOverlays();
            _plugin.PersistRegions();
            UpdateNumericPanel();
        }

        // --------------------------------------------------------------
        // Precision tools: snap, numeric edit, undo.
        // --------------------------------------------------------------

        private bool SnapOn =>
            SnapToggle != null && SnapToggle.IsChecked == true;

        /// <summary>
        /// Rounds to the nearest multiple of GridStep. With a step of 0.05, 0.37 gives 7.4, which
        /// rounds to 7 and returns 0.35.
        /// </summary>
        private static double SnapVal(double v)
        {
            double step = SettingsControl.GridStep;
            return Math.Round(v / step) * step;
        }

        /// <summary>
        /// The panel is shown only when exactly one known zone is selected; a multi-selection or
        /// empty selection collapses it. Fractions are shown as percentages with at most one
        /// decimal in the invariant culture, so an RX of 0.1234 displays as "12.3".
        /// </summary>
        private void UpdateNumericPanel()
        {
            if (NumericPanel == null) return;
            ZoneVisual zv;
            if (_selectedTargets.Count == 1 &&
                _zones.TryGetValue(_selectedTargets.First(), out zv))
            {
                NumericPanel.Visibility = Visibility.Visible;
                var c = System.Globalization.CultureInfo.InvariantCulture;
                NumX.Text = (zv.Info.RX * 100).ToString("0.#", c);
                NumY.Text = (zv.Info.RY * 100).ToString("0.#", c);
                NumW.Text = (zv.Info.RW * 100).ToString("0.#", c);
                NumH.Text = (zv.Info.RH * 100).ToString("0.#", c);
            }
            else NumericPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Return commits the four boxes, and marking the event handled stops the key from routing
        /// further.
        /// </summary>
        private void NumericZone_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                CommitNumericZone();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shares CommitNumericZone with the Return-key path, so both routes parse, record undo and
        /// persist the same way.
        /// </summary>
        private void NumericZone_Commit(object sender, System.Windows.RoutedEventArgs e)
            => CommitNumericZone();

        /// <summary>
        /// Applies the typed X, Y, W and H percentages to the single selected zone. Each box is
        /// parsed independently with the zone's current value as fallback, so one unreadable box
        /// leaves only that coordinate unchanged.
        /// </summary>
        private void CommitNumericZone()
        {
            if (_selectedTargets.Count != 1) return;
            string id = _selectedTargets.First();
            ZoneVisual zv;
            if (!_zones.TryGetValue(id, out zv)) return;

            double x = ParsePercent(NumX, zv.Info.RX);
            double y = ParsePercent(NumY, zv.Info.RY);
            double w = ParsePercent(NumW, zv.Info.RW);
            double h = ParsePercent(NumH, zv.Info.RH);
            // The undo snapshot is taken after parsing but before SetRegion, so it holds the
            // pre-edit region.
            PushUndo();
            _plugin.SimuLight.SetRegion(id, x, y, w, h);
            var updated = _plugin.SimuLight.GetRegions().FirstOrDefault(
                r => string.Equals(r.TargetId, id, StringComparison.OrdinalIgnoreCase));
            // After the store read-back, UpdateNumericPanel rewrites the boxes from the stored
            // region, so typed text is replaced by the values actually kept. Persistence and that
            // refresh run even when no region matched.
            if (updated != null)
            {
                zv.Info = updated;
                PositionZone(zv);
                PositionGroupOverlays();
            }
            _plugin.PersistRegions();
            UpdateNumericPanel();
        }

        /// <summary>
        /// Converts a percentage box to a fraction. A comma is treated as the decimal point, so
        /// "12,5" becomes 12.5 and then 0.125; a null box reads as empty text and returns the
        /// fallback.
        /// </summary>
        private static double ParsePercent(System.Windows.Controls.TextBox box, double fallback)
        {
            double d;
            string s = (box?.Text ?? string.Empty).Trim().Replace(',', '.');
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture,
                                 out d))
                return fallback; // unparseable → keep current value
            return d / 100.0;
        }

        /// <summary>
        /// The checks run in priority order: a disabled plugin or a surface not taken over wins
        /// first, then an armed group, and otherwise the general mapping instructions are shown.
        /// </summary>
        private void UpdateMappingHint()
        {
            if (!_plugin.Settings.Enabled || !_plugin.SimuLight.IsTakenOver)
                MappingHint.Text = "Enable the plugin to map zones.";
            else if (_armedGroupId != null)
                MappingHint.Text =
                    "Adding lights to a group: click lights on the preview to add/remove them.";
            else
                MappingHint.Text =
                    "Drag a box around lights to select (or Ctrl/Shift+click). " +
                    "Drag a box to move, corner to resize. Arrow keys nudge " +
                    "(Shift = bigger); type exact %; Ctrl+Z undoes. " +
                    "Right-click for group actions.";
        }

        // --------------------------------------------------------------
        // Colour tab — load/save + handlers.
        // --------------------------------------------------------------

        private static Color HsvToColor(double hue, double sat, double val)
        {
            // Wraps any hue into 0..360, including negatives: -30 gives -30 % 360 = -30, plus 360
            // is 330. 725 gives 5.
            hue = ((hue % 360) + 360) % 360;
            // Chroma c, the secondary component x and the offset m follow the standard HSV-to-RGB
            // conversion. sat and val are fractions in 0..1, so every channel ends in 0..255.
            double c = val * sat;
            double x = c * (1 - Math.Abs((hue / 60.0) % 2 - 1));
            double m = val - c;
            double r1, g1, b1;
            // Worked example: hue 200, sat 1, val 1 gives c = 1 and x = 1 - |3.333 % 2 - 1| =
            // 0.667, with m = 0. The 180..240 sector sets r = 0, g = 0.667, b = 1, which yields
            // RGB (0, 170, 255).
            if (hue < 60) { r1 = c; g1 = x; b1 = 0; }
            else if (hue < 120) { r1 = x; g1 = c; b1 = 0; }
            else if (hue < 180) { r1 = 0; g1 = c; b1 = x; }
            else if (hue < 240) { r1 = 0; g1 = x; b1 = c; }
            else if (hue < 300) { r1 = x; g1 = 0; b1 = c; }
            else { r1 = c; g1 = 0; b1 = x; }
            return Color.FromRgb(
                (byte)Math.Round((r1 + m) * 255.0),
                (byte)Math.Round((g1 + m) * 255.0),
                (byte)Math.Round((b1 + m) * 255.0));
        }

        /// <summary>Parse a "#RRGGBB" hex string (empty/garbage → fallback).</summary>
        private static Color ParseColorOrDefault(string hex, Color fallback)
        {
            // WPF's ColorConverter throws on text it cannot read, which the catch turns into the
            // fallback. A "#RRGGBB" string comes back with full alpha.
            if (string.IsNullOrEmpty(hex)) return fallback;
            try { return (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex); }
            catch { return fallback; }
        }

        /// <summary>
        /// Writes two upper-case hex digits per channel and drops alpha, so (0, 170, 255) becomes
        /// "#00AAFF".
        /// </summary>
        private static string ColorToHex(Color c) => string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);

        /// <summary>
        /// Copies the colour settings into the controls. A null Color is shown as defaults without
        /// being stored, and it is only created in settings once ApplyColorControls runs.
        /// </summary>
        private void SyncColorControls()
        {
            var col = _plugin.Settings.Color ?? ColorParams.CreateDefault();
            // While _syncingColor is set, the slider and toggle handlers return early, so loading
            // values does not write them back, mark the preset edited or restart the save timer.
            _syncingColor = true;
            ColorEnableToggle.IsChecked = col.Enabled;
            AutoExposureToggle.IsChecked = col.AutoExposure;
            Dial.SetRaw(SaturationSlider, col.Saturation);
            Dial.SetRaw(BrightnessSlider, col.Brightness);
            Dial.SetRaw(GammaSlider, col.Gamma);
            Dial.SetRaw(BlackFloorSlider, col.BlackFloor);
            Dial.SetRaw(ExposureStrengthSlider, col.AutoExposureStrength);
            Dial.SetRaw(AttackSlider, col.AttackMs);
            Dial.SetRaw(DecaySlider, col.DecayMs);
            // A blank glow colour is shown, and later saved by ApplyColorControls, as white.
            _blackFloorColorHex = string.IsNullOrWhiteSpace(col.BlackFloorColor) ? "#FFFFFF" : col.BlackFloorColor;
            _syncingColor = false;
            // Labels, swatch and essentials are refreshed after the flag is cleared, from the
            // values just loaded.
            UpdateColorValueLabels();
            UpdateGlowSwatch();
            SyncEssentialsFromRaw();
        }

        /// <summary>
        /// Besides applying, a slider move keeps the essentials view in step with the raw dials;
        /// toggles do not do this.
        /// </summary>
        private void ColorSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingColor) return;
            ApplyColorControls();
            SyncEssentialsFromRaw();
        }

        private void ColorToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingColor) return;
            ApplyColorControls();
        }

        /// <summary>
        /// Any colour edit marks the active preset as edited, then copies every control into
        /// settings, creating them if absent. The result is pushed to SimuLight at once for a live
        /// preview.
        /// </summary>
        private void ApplyColorControls()
        {
            MarkPresetEdited();
            var col = _plugin.Settings.Color ?? (_plugin.Settings.Color = ColorParams.CreateDefault());
            col.Enabled = ColorEnableToggle.IsChecked == true;
            col.AutoExposure = AutoExposureToggle.IsChecked == true;
            col.Saturation = Dial.Raw(SaturationSlider);
            col.Brightness = Dial.Raw(BrightnessSlider);
            col.Gamma = Dial.Raw(GammaSlider);
            col.BlackFloor = Dial.Raw(BlackFloorSlider);
            // The glow colour comes from the cached hex field, which the palette callback sets
            // before calling this method.
            col.BlackFloorColor = _blackFloorColorHex;
            col.AutoExposureStrength = Dial.Raw(ExposureStrengthSlider);
            col.AttackMs = Dial.Raw(AttackSlider);
            col.DecayMs = Dial.Raw(DecaySlider);
            UpdateColorValueLabels();
            _plugin.SimuLight.SetColorParams(col);
            SyncAutoFxControls();
            // Drag-friendly: persist shortly after the user STOPS moving.
            _colorPersistTimer.Stop();
            // Stopping before starting resets the countdown, so a steady drag keeps postponing the
            // save until the input pauses.
            _colorPersistTimer.Start();
        }

        // ----- Flags ------------------------------------------------------

        /// <summary>One flag row's controls (enable check + colour swatch +
        /// style combo + speed slider), keyed by the flag it drives.</summary>
        private sealed class FlagRow
        {
            public FlagKind Kind;
            public CheckBox Enable;
            public System.Windows.Shapes.Rectangle Swatch;
            public ComboBox Style;
            public Slider Speed;
            public TextBlock SpeedVal;
        }
        /// <summary>
        /// The rows are built on first call and cached, capturing the named controls, so it must
        /// first run after those controls exist. The list order is also the order used to sync rows
        /// and to cycle flags in the test-all preview.
        /// </summary>
        private List<FlagRow> FlagRows()
        {
            return _flagRows ?? (_flagRows = new List<FlagRow>
            {
                new FlagRow { Kind = FlagKind.Yellow,     Enable = FlagYellowEnable,     Swatch = FlagYellowSwatch,     Style = FlagYellowStyle,     Speed = FlagYellowSpeed,     SpeedVal = FlagYellowSpeedValue },
                new FlagRow { Kind = FlagKind.Blue,       Enable = FlagBlueEnable,       Swatch = FlagBlueSwatch,       Style = FlagBlueStyle,       Speed = FlagBlueSpeed,       SpeedVal = FlagBlueSpeedValue },
                new FlagRow { Kind = FlagKind.Green,      Enable = FlagGreenEnable,      Swatch = FlagGreenSwatch,      Style = FlagGreenStyle,      Speed = FlagGreenSpeed,      SpeedVal = FlagGreenSpeedValue },
                new FlagRow { Kind = FlagKind.White,      Enable = FlagWhiteEnable,      Swatch = FlagWhiteSwatch,      Style = FlagWhiteStyle,      Speed = FlagWhiteSpeed,      SpeedVal = FlagWhiteSpeedValue },
                new FlagRow { Kind = FlagKind.Orange,     Enable = FlagOrangeEnable,     Swatch = FlagOrangeSwatch,     Style = FlagOrangeStyle,     Speed = FlagOrangeSpeed,     SpeedVal = FlagOrangeSpeedValue },
                new FlagRow { Kind = FlagKind.Black,      Enable = FlagBlackEnable,      Swatch = FlagBlackSwatch,      Style = FlagBlackStyle,      Speed = FlagBlackSpeed,      SpeedVal = FlagBlackSpeedValue },
                new FlagRow { Kind = FlagKind.Checkered,  Enable = FlagCheckeredEnable,  Swatch = FlagCheckeredSwatch,  Style = FlagCheckeredStyle,  Speed = FlagCheckeredSpeed,  SpeedVal = FlagCheckeredSpeedValue },
            });
        }

        private void SyncFlagsControls()
        {
            // Unlike the colour sync, missing flag settings are created and stored here.
            var f = _plugin.Settings.Flags ?? (_plugin.Settings.Flags = FlagParams.CreateDefault());
            _syncingFlags = true;
            FlagsEnableToggle.IsChecked = f.Enabled;
            Dial.SetRaw(FlagBrightnessSlider, f.Brightness);
            GreenFlashToggle.IsChecked = f.GreenFlashOnStart;
            Dial.SetRaw(GreenFlashSecondsSlider, f.GreenFlashSeconds);
            foreach (var row in FlagRows())
            {
                // A flag without a spec is displayed from a fresh FlagSpec but not added to the
                // list; ApplyFlagControls adds it.
                FlagSpec s = f.GetSpec(row.Kind) ?? new FlagSpec { Kind = row.Kind };
                row.Enable.IsChecked = s.On;
                // The FlagStyle value is used as the combo index, so the combo's item order must
                // match the enum order.
                row.Style.SelectedIndex = (int)s.Style;
                Dial.SetRaw(row.Speed, s.Speed);
            }
            _syncingFlags = false;
            UpdateFlagSwatches();
            UpdateFlagValueLabels();
        }

        private void FlagsToggle_Changed(object sender, RoutedEventArgs e)
        { if (_syncingFlags) return; ApplyFlagControls(); }
        private void FlagsSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        { if (_syncingFlags) return; ApplyFlagControls(); }
        private void FlagsCombo_Changed(object sender, SelectionChangedEventArgs e)
        { if (_syncingFlags) return; ApplyFlagControls(); }

        /// <summary>
        /// Copies the flag controls into settings, creating missing objects, the Specs list and any
        /// missing per-flag spec. After one apply, every row has a stored spec.
        /// </summary>
        private void ApplyFlagControls()
        {
            var f = _plugin.Settings.Flags ?? (_plugin.Settings.Flags = FlagParams.CreateDefault());
            f.Enabled = FlagsEnableToggle.IsChecked == true;
            f.Brightness = Dial.Raw(FlagBrightnessSlider);
            f.GreenFlashOnStart = GreenFlashToggle.IsChecked == true;
            f.GreenFlashSeconds = Dial.Raw(GreenFlashSecondsSlider);
            if (f.Specs == null) f.Specs = new List<FlagSpec>();
            foreach (var row in FlagRows())
            {
                FlagSpec s = f.GetSpec(row.Kind);
                if (s == null) { s = new FlagSpec { Kind = row.Kind }; f.Specs.Add(s); }
                s.On    = row.Enable.IsChecked == true;
                // With no combo selection SelectedIndex is -1, which is clamped to style 0.
                s.Style = (FlagStyle)Math.Max(0, row.Style.SelectedIndex);
                s.Speed = Dial.Raw(row.Speed);
            }
            UpdateFlagValueLabels();
            _plugin.SimuLight.SetFlagParams(f);
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
        }

        /// <summary>
        /// Flag colours live only in the specs. A missing spec or unreadable hex paints the swatch
        /// white, and nothing is drawn when Flags is null.
        /// </summary>
        private void UpdateFlagSwatches()
        {
            var f = _plugin.Settings.Flags;
            if (f == null) return;
            foreach (var row in FlagRows())
            {
                FlagSpec s = f.GetSpec(row.Kind);
                row.Swatch.Fill = new SolidColorBrush(
                    ParseColorOrDefault(s != null ? s.Color : null, System.Windows.Media.Colors.White));
            }
        }

        private void UpdateFlagValueLabels()
        {
            Dial.Show(FlagBrightnessValue, FlagBrightnessSlider);
            Dial.Show(GreenFlashSecondsValue, GreenFlashSecondsSlider);
            foreach (var row in FlagRows()) Dial.Show(row.SpeedVal, row.Speed);
        }

        /// <summary>
        /// The clicked element's Tag must hold a FlagKind name; Enum.TryParse is case-sensitive
        /// here. Flags without a stored spec open no picker.
        /// </summary>
        private void FlagColor_Click(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            string tag = fe != null ? fe.Tag as string : null;
            FlagKind kind;
            if (tag == null || !Enum.TryParse(tag, out kind)) return;
            var f = _plugin.Settings.Flags ?? (_plugin.Settings.Flags = FlagParams.CreateDefault());
            FlagSpec spec = f.GetSpec(kind);
            if (spec == null) return;
            // The callback writes the colour straight into the spec. ApplyFlagControls does not
            // touch Color, so the pick survives the apply that pushes and schedules the save.
            ShowColorPalettePopup(fe, spec.Color, hex =>
            {
                spec.Color = hex;
                UpdateFlagSwatches();
                ApplyFlagControls();
            });
        }

        private void FlagTest_Click(object sender, RoutedEventArgs e)
        {
            // The kind comes from the element's Tag, as in FlagColor_Click, and the preview is
            // sent as the flag's bit from FlagParams.BitFor.
            string tag = (sender as FrameworkElement) != null ? (sender as FrameworkElement).Tag as string : null;
            FlagKind kind;
            if (tag == null || !Enum.TryParse(tag, out kind)) return;
            _plugin.SimuLight.PreviewFlag(FlagParams.BitFor(kind), 4.0);
        }

        /// <summary>
        /// The timer is created once and reused. Each click resets the index, so pressing again
        /// restarts the sequence from the first row. The first flag shows at once and later ones
        /// follow on each 1300 ms tick.
        /// </summary>
        private void FlagTestAll_Click(object sender, RoutedEventArgs e)
        {
            if (_flagCycleTimer == null)
            {
                _flagCycleTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(1300)
                };
                _flagCycleTimer.Tick += (s2, e2) => CycleNextFlag();
            }
            _flagCycleIdx = 0;
            CycleNextFlag();
            _flagCycleTimer.Start();
        }

        /// <summary>
        /// Called once per tick with rows in FlagRows order; with seven rows, the tick that finds
        /// index 7 stops the timer instead of previewing.
        /// </summary>
        private void CycleNextFlag()
        {
            var rows = FlagRows();
            if (_flagCycleIdx >= rows.Count)
            {
                _flagCycleTimer?.Stop();
                return;
            }
            FlagKind kind = rows[_flagCycleIdx].Kind;
            _flagCycleIdx++;
            _plugin.SimuLight.PreviewFlag(FlagParams.BitFor(kind), 1.4);
        }

        /// <summary>
        /// Replaces the whole flag settings object, custom colours included. It then syncs the
        /// controls with handlers silenced, pushes the result live and schedules the save.
        /// </summary>
        private void FlagsReset_Click(object sender, RoutedEventArgs e)
        {
            _plugin.Settings.Flags = FlagParams.CreateDefault();
            SyncFlagsControls();
            _plugin.SimuLight.SetFlagParams(_plugin.Settings.Flags);
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
        }

        // ----- Pit-limiter LEDs (single colour) ---------------------------

        private void SyncPitLimiterControls()
        {
            // A blank stored colour is shown as "#00B4FF" through the cached hex field;
            // ApplyPitLimiterControls later writes that value back.
            var pl = _plugin.Settings.PitLimiter ?? (_plugin.Settings.PitLimiter = PitLimiterParams.CreateDefault());
            _syncingPitLimiter = true;
            PitLimiterEnableToggle.IsChecked = pl.Enabled;
            _pitLimiterColorHex = string.IsNullOrWhiteSpace(pl.Color) ? "#00B4FF" : pl.Color;
            PitLimiterStyle.SelectedIndex = (int)pl.Style;
            Dial.SetRaw(PitLimiterSpeed, pl.Speed);
            Dial.SetRaw(PitLimiterBrightnessSlider, pl.Brightness);
            _syncingPitLimiter = false;
            UpdatePitLimiterSwatch();
            UpdatePitLimiterValueLabels();
        }

        private void PitLimiterToggle_Changed(object sender, RoutedEventArgs e)
        { if (_syncingPitLimiter) return; ApplyPitLimiterControls(); }
        private void PitLimiterSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        { if (_syncingPitLimiter) return; ApplyPitLimiterControls(); }
        private void PitLimiterCombo_Changed(object sender, SelectionChangedEventArgs e)
        { if (_syncingPitLimiter) return; ApplyPitLimiterControls(); }

        /// <summary>
        /// The colour is taken from the cached hex field rather than from settings, so a palette
        /// pick must set the field before this runs, as PitLimiterColor_Click does.
        /// </summary>
        private void ApplyPitLimiterControls()
        {
            var pl = _plugin.Settings.PitLimiter ?? (_plugin.Settings.PitLimiter = PitLimiterParams.CreateDefault());
            pl.Enabled = PitLimiterEnableToggle.IsChecked == true;
            pl.Color = _pitLimiterColorHex;
            // A missing combo selection is clamped to style 0, as with the flag rows.
            pl.Style = (FlagStyle)Math.Max(0, PitLimiterStyle.SelectedIndex);
            pl.Speed = Dial.Raw(PitLimiterSpeed);
            pl.Brightness = Dial.Raw(PitLimiterBrightnessSlider);
            UpdatePitLimiterValueLabels();
            _plugin.SimuLight.SetPitLimiterParams(pl);
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
        }

        private void UpdatePitLimiterSwatch()
        {
            PitLimiterSwatch.Fill = new SolidColorBrush(
                ParseColorOrDefault(_pitLimiterColorHex, System.Windows.Media.Colors.White));
        }

        private void UpdatePitLimiterValueLabels()
        {
            Dial.Show(PitLimiterBrightnessValue, PitLimiterBrightnessSlider);
            Dial.Show(PitLimiterSpeedValue, PitLimiterSpeed);
        }

        /// <summary>
        /// The sender becomes the dialog anchor. The callback stores the pick, repaints the swatch
        /// and then applies, which pushes and schedules the save.
        /// </summary>
        private void PitLimiterColor_Click(object sender, MouseButtonEventArgs e)
        {
            ShowColorPalettePopup((UIElement)sender, _pitLimiterColorHex, hex =>
            {
                _pitLimiterColorHex = hex;
                UpdatePitLimiterSwatch();
                ApplyPitLimiterControls();
            });
        }

        private void PitLimiterTest_Click(object sender, RoutedEventArgs e)
        {
            _plugin.SimuLight.PreviewPitLimiter(4.0);
        }

        private void PitLimiterReset_Click(object sender, RoutedEventArgs e)
        {
            // Resetting rebuilds defaults, syncs the controls silently and pushes them explicitly,
            // because the silenced handlers do not push.
            _plugin.Settings.PitLimiter = PitLimiterParams.CreateDefault();
            SyncPitLimiterControls();
            _plugin.SimuLight.SetPitLimiterParams(_plugin.Settings.PitLimiter);
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
        }

        // ----- Cabin Sense (in-cabin glow) --------------------------------

        private void SyncCabinSenseControls()
        {
            // Missing cabin settings are created and stored here, the same as for flags and the
            // pit limiter.
            var cs = _plugin.Settings.CabinSense ?? (_plugin.Settings.CabinSense = CabinSenseParams.CreateDefault());
            _syncingCabinSense = true;
            CabinSenseEnableToggle.IsChecked = cs.Enabled;
            Dial.SetRaw(CabinGlowSlider, cs.GlowStrength);
            Dial.SetRaw(CabinWorldPuritySlider, cs.WorldPurity);
            Dial.SetRaw(CabinSensitivitySlider, cs.Sensitivity);
            _syncingCabinSense = false;
            UpdateCabinSenseValueLabels();
        }

        private void CabinSenseToggle_Changed(object sender, RoutedEventArgs e)
        { if (_syncingCabinSense) return; ApplyCabinSenseControls(); }
        private void CabinSenseSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        { if (_syncingCabinSense) return; ApplyCabinSenseControls(); }

        /// <summary>
        /// Copies the enable toggle and the three dials into settings, pushes them live and
        /// schedules the debounced save.
        /// </summary>
        private void ApplyCabinSenseControls()
        {
            var cs = _plugin.Settings.CabinSense ?? (_plugin.Settings.CabinSense = CabinSenseParams.CreateDefault());
            cs.Enabled = CabinSenseEnableToggle.IsChecked == true;
            cs.GlowStrength = Dial.Raw(CabinGlowSlider);
            cs.WorldPurity = Dial.Raw(CabinWorldPuritySlider);
            cs.Sensitivity = Dial.Raw(CabinSensitivitySlider);
            UpdateCabinSenseValueLabels();
            _plugin.SimuLight.SetCabinSenseParams(cs);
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
            // A reset also asks SimuLight to relearn the cabin, after the default parameters are
            // in place.
            _plugin.Settings.CabinSense = CabinSenseParams.CreateDefault();
            SyncCabinSenseControls();
            _plugin.SimuLight.SetCabinSenseParams(_plugin.Settings.CabinSense);
            _plugin.SimuLight.RelearnCabin();
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
        }

        /// <summary>Show each colour dial's value next to its slider.</summary>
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
            // The defaults are pushed to SimuLight before the controls resync. Because syncing
            // silences the handlers, ApplyColorControls does not run and the preset is not marked
            // edited. The save happens at once through PersistColor rather than through the timer.
            _plugin.Settings.Color = ColorParams.CreateDefault();
            _plugin.SimuLight.SetColorParams(_plugin.Settings.Color);
            SyncColorControls();
            _plugin.PersistColor();
        }
        private void GlowColor_Click(object sender, MouseButtonEventArgs e)
        {
            // The pick is stored in the cached glow hex, and ApplyColorControls then copies it
            // into the colour settings.
            ShowColorPalettePopup((UIElement)sender, _blackFloorColorHex, hex =>
            {
                _blackFloorColorHex = hex; UpdateGlowSwatch(); ApplyColorControls();
            });
        }

        private void UpdateGlowSwatch()
        {
            BlackFloorColorSwatch.Fill = new SolidColorBrush(ParseColorOrDefault(_blackFloorColorHex, System.Windows.Media.Colors.White));
            BlackFloorColorValue.Text = _blackFloorColorHex;
        }

        /// <summary>Show the palette picker for a swatch. Saves the settings
        /// when the custom swatches changed and hands a picked colour to
        /// onPick.</summary>
        private void ShowColorPalettePopup(UIElement anchor, string currentHex, Action<string> onPick)
        {
            // When no anchor is given, the dialog is owned by this control's window.
            var ownerWindow = Window.GetWindow(anchor ?? (DependencyObject)this);
            // The settings' custom swatch list is created if needed and passed to the dialog,
            // which reports through changed whether it altered the list; the whole settings are
            // then saved.
            var swatches = _plugin.Settings.CustomSwatches ?? (_plugin.Settings.CustomSwatches = new List<string>());
            bool changed;
            string picked = ColorPickerDialog.ShowPick(ownerWindow, currentHex, swatches, out changed);
            if (changed) _plugin.SaveSettings();
            // onPick runs only when the dialog returns a colour; a null result leaves everything
            // unchanged.
            if (picked != null) onPick(picked);
        }


        // --------------------------------------------------------------
        // Preset selector.
        // --------------------------------------------------------------

        private void RefreshPresetCombo()
        {
            // The selected preset's name is captured before the rebuild, because adding or
            // removing custom presets shifts the indices.
            if (PresetCombo == null) return;
            string keep = PresetCombo.SelectedIndex >= 0 && PresetCombo.SelectedIndex < _allPresets.Count
                ? _allPresets[PresetCombo.SelectedIndex].Name : null;
            // Built-ins always come first, and _builtInCount marks where custom presets start;
            // _syncingPresets silences selection handling while items are cleared and re-added.
            _syncingPresets = true;
            var builtIns = Preset.BuiltIns();
            _builtInCount = builtIns.Count;
            _allPresets = new List<Preset>(builtIns);
            _allPresets.AddRange(_plugin.Settings.CustomPresets ?? new List<Preset>());
            PresetCombo.Items.Clear();
            for (int i = 0; i < _allPresets.Count; i++)
            {
                bool custom = i >= _builtInCount;
                PresetCombo.Items.Add(new ComboBoxItem
                {
                    Content = custom ? _allPresets[i].Name + "  (custom)" : _allPresets[i].Name
                });
            }
            // Keep the previous selection, else the active preset; the first
            // entry when neither is found.
            string want = keep ?? _plugin.Settings.ActivePresetName;
            // Names match case-insensitively and the first hit wins, so a custom preset named like
            // a built-in resolves to the built-in entry.
            int idx = _allPresets.FindIndex(p => string.Equals(p.Name, want, StringComparison.OrdinalIgnoreCase));
            // An unmatched name falls back to index 0, the first built-in preset.
            PresetCombo.SelectedIndex = idx >= 0 ? idx : 0;
            _syncingPresets = false;
            UpdatePresetNameSuggestion();
            RefreshDayNightCombos();
        }
    }
}
