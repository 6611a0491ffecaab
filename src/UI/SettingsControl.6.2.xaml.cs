/*
 * Code-behind for the lighting settings panel. It covers Light Cast 2 tuning presets and per-car
 * tunings, idle lighting, the output-mode selector with its Immersion, Classic, Light Cast and
 * Light Cast 2 tuning cards, and the glass/interior mask editor. Each tuning card has a matching
 * set of methods. Sync copies the plugin's stored params into the controls while a _syncing flag
 * is raised, so the Changed handlers skip their write-back. The Changed handler writes every
 * control back into that same params object, pushes it to SimuLight and saves it at once or after
 * a debounce. Reset swaps in defaults and then re-syncs. The glass editor keeps a base mask plus
 * zones, composes them into _glassEdit, and paints that onto a one-pixel-per-cell bitmap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using RendaTro.Interop;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Saves the current Light Cast 2 tuning as a new named custom preset. It only saves when
        /// the trimmed name is non-empty and not already taken; otherwise it writes a suggestion
        /// into the name box and explains why in the hint.
        /// </summary>
        private void Lc2PresetSave_Click(object sender, RoutedEventArgs e)
        {
            // A null Text becomes empty, and surrounding spaces are dropped, so a name of "  "
            // counts as empty.
            string name = (Lc2PresetNameBox.Text ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                // Empty name — hand back a fresh suggestion rather than nothing, so the
                // typical flow is "type a name (or keep the suggestion), click Save".
                Lc2PresetNameBox.Text = SuggestLc2PresetName("My tuning");
                // Nothing is saved on this path; the user must click Save again.
                Lc2PresetHint.Text = "Give the tuning a name (a suggestion is filled in), then Save.";
                return;
            }
            // Never overwrite — built-in or saved. If the name is taken, return a
            // de-duplicated suggestion (e.g. "My tuning (2)") for the user to edit or
            // confirm; only a free name saves directly.
            if (Lc2PresetNameExists(name))
            {
                // The existing name seeds the suggestion, so the suggestion is derived from what
                // the user typed.
                string fresh = SuggestLc2PresetName(name);
                Lc2PresetNameBox.Text = fresh;
                // Selecting the whole suggestion lets the user type straight over it.
                Lc2PresetNameBox.SelectAll();
                Lc2PresetHint.Text = "A tuning named “" + name + "” already exists — saving as “" + fresh + "” instead (edit if you like, then Save).";
                return;
            }
            // The preset holds a Clone rather than the live params object, because
            // LightCast2Slider_Changed mutates Settings.LightCast2 in place and would otherwise
            // keep changing the saved preset. If no live tuning exists yet, the defaults are
            // saved.
            var preset = new LightCast2Preset
            {
                Name = name,
                LightCast2 = (_plugin.Settings.LightCast2 ?? LightCast2Params.CreateDefault()).Clone()
            };
            // The custom list may be null in loaded settings, so it is created on first save.
            if (_plugin.Settings.CustomLightCast2Presets == null)
                _plugin.Settings.CustomLightCast2Presets = new List<LightCast2Preset>();
            _plugin.Settings.CustomLightCast2Presets.Add(preset);
            // The new preset is persisted before the combo is rebuilt, so the rebuilt list can
            // include it.
            _plugin.PersistLightCast2();
            // RefreshLc2PresetCombo rebuilds _allLc2Presets, so any index read before this call
            // would be stale.
            RefreshLc2PresetCombo();
            // The same case-insensitive comparison as delete is used to find the new entry. If the
            // name is not found, the selection is left alone.
            int idx = _allLc2Presets.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) Lc2PresetCombo.SelectedIndex = idx;
            Lc2PresetHint.Text = "Saved tuning “" + name + "”.";
        }

        /// <summary>
        /// Deletes the selected custom preset. Entries below _lc2BuiltInCount in _allLc2Presets are
        /// built-ins and are refused, so custom presets sit after them in the combo's order.
        /// </summary>
        private void Lc2PresetDelete_Click(object sender, RoutedEventArgs e)
        {
            int idx = Lc2PresetCombo.SelectedIndex;
            // A SelectedIndex of -1 (nothing picked) or an index beyond the list after a refresh
            // both land here.
            if (idx < 0 || idx >= _allLc2Presets.Count) { Lc2PresetHint.Text = "Pick a tuning to delete."; return; }
            if (idx < _lc2BuiltInCount) { Lc2PresetHint.Text = "Built-in tunings can't be deleted."; return; }
            // The name is read before the refresh, because RefreshLc2PresetCombo rebuilds
            // _allLc2Presets and shifts indices.
            string name = _allLc2Presets[idx].Name;
            // Removes every custom preset whose name matches ignoring case. For example, deleting
            // "Night" also removes "night". If the list is null, nothing is removed, but the
            // persist and refresh still run.
            _plugin.Settings.CustomLightCast2Presets?.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            _plugin.PersistLightCast2();
            RefreshLc2PresetCombo();
            Lc2PresetHint.Text = "Deleted tuning “" + name + "”.";
        }

        /// <summary>
        /// Links the current Light Cast 2 tuning to the current game and car through the plugin,
        /// falling back to defaults when no tuning exists yet. The hint reports that it will
        /// auto-load for that car.
        /// </summary>
        private void Lc2SaveForCar_Click(object sender, RoutedEventArgs e)
        {
            // Without a car name there is no key to store under, so nothing is saved.
            if (string.IsNullOrEmpty(_plugin.CurrentCar))
            {
                Lc2PresetHint.Text = "No car detected yet — get into a car to link a tuning to it.";
                return;
            }
            _plugin.SaveVehicleLightCast2(_plugin.CurrentGame, _plugin.CurrentCar,
                _plugin.Settings.LightCast2 ?? LightCast2Params.CreateDefault());
            Lc2PresetHint.Text = "Saved this tuning for " + _plugin.CurrentCar + ". It will auto-load for this car.";
        }

        /// <summary>
        /// Removes the per-car Light Cast 2 tuning for the current game and car.
        /// Settings.LightCast2 is not touched, so the tuning now in use stays active.
        /// </summary>
        private void Lc2ClearForCar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_plugin.CurrentCar))
            {
                Lc2PresetHint.Text = "No car detected yet.";
                return;
            }
            // This check lets the user get a specific message instead of a silent no-op when there
            // is nothing to clear.
            if (!_plugin.HasVehicleLightCast2(_plugin.CurrentGame, _plugin.CurrentCar))
            {
                Lc2PresetHint.Text = _plugin.CurrentCar + " has no per-car Light Cast 2 tuning saved.";
                return;
            }
            _plugin.ClearVehicleLightCast2(_plugin.CurrentGame, _plugin.CurrentCar);
            Lc2PresetHint.Text = "Cleared " + _plugin.CurrentCar + "'s per-car Light Cast 2 tuning (current tuning stays in use).";
        }

        // ---------------- IDLE LIGHTING (the cockpit doing nothing) ----------------

        private void SyncIdleControls()
        {
            // If no idle params exist, defaults are created and stored in Settings, so later edits
            // go into that stored object.
            IdleParams p = _plugin.Settings.Idle ?? (_plugin.Settings.Idle = IdleParams.CreateDefault());
            // While _syncingIdle is true, the control writes below leave ApplyIdleControls early,
            // so loading the UI does not save anything.
            _syncingIdle = true;
            // A blank stored colour is replaced with a fixed hex fallback for the swatch and for
            // the next save.
            _idleColorHex = string.IsNullOrWhiteSpace(p.ColorHex) ? "#1030FF" : p.ColorHex;
            IdleEnabledCheck.IsChecked = p.Enabled;
            Dial.SetRaw(IdleBrightnessSlider, p.Brightness);
            // The flag is lowered before the swatch and label refresh, because those only update
            // visuals.
            _syncingIdle = false;
            UpdateIdleSwatch();
            Dial.Show(IdleBrightnessValue, IdleBrightnessSlider);
        }

        /// <summary>
        /// Repaints the idle colour swatch from _idleColorHex. If the hex cannot be parsed, the
        /// swatch shows RoyalBlue, but _idleColorHex keeps the text it had.
        /// </summary>
        private void UpdateIdleSwatch()
        {
            // The swatch element can be null if this runs before the XAML has built it.
            if (IdleSwatch != null)
                IdleSwatch.Fill = new SolidColorBrush(ParseColorOrDefault(_idleColorHex, Colors.RoyalBlue));
        }

        /// <summary>
        /// Copies the checkbox, the current colour and the brightness dial into the idle params,
        /// refreshes the value label and persists straight away with no debounce. All four idle
        /// handlers route through here.
        /// </summary>
        private void ApplyIdleControls()
        {
            // Suppressed while SyncIdleControls is writing the controls.
            if (_syncingIdle) return;
            IdleParams p = _plugin.Settings.Idle ?? (_plugin.Settings.Idle = IdleParams.CreateDefault());
            // IsChecked is nullable, so an indeterminate checkbox counts as disabled.
            p.Enabled = IdleEnabledCheck.IsChecked == true;
            p.ColorHex = _idleColorHex;
            p.Brightness = Dial.Raw(IdleBrightnessSlider);
            Dial.Show(IdleBrightnessValue, IdleBrightnessSlider);
            _plugin.PersistIdle();
        }

        private void IdleEnabled_Click(object sender, RoutedEventArgs e) => ApplyIdleControls();

        private void IdleSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => ApplyIdleControls();

        private void IdleColor_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The palette opens at the clicked swatch. When a colour is picked, the callback
            // stores it, repaints the swatch and saves, in that order.
            ShowColorPalettePopup((UIElement)sender, _idleColorHex, hex => { _idleColorHex = hex; UpdateIdleSwatch(); ApplyIdleControls(); });
        }

        /// <summary>Hold a dim idle on the cockpit for a few seconds so you can set the colour + brightness
        /// to taste — normally the idle only shows when the rim is otherwise dark.</summary>
        private void IdleTest_Click(object sender, RoutedEventArgs e) { ApplyIdleControls(); _plugin.PreviewIdle(4d); }

        /// <summary>
        /// Loads the mode radios and the Immersion dials from Settings. Unlike the other Sync
        /// methods, a missing Immersion object is replaced by defaults only for display; nothing is
        /// stored in Settings.
        /// </summary>
        private void SyncImmersionControls()
        {
            ImmersionParams i = _plugin.Settings.Immersion ?? ImmersionParams.CreateDefault();
            // _syncingMode makes OutputMode_Changed ignore the radio toggles fired by the
            // assignments below.
            _syncingMode = true;
            // A null mode shows as AutoFX. Mode names are compared ignoring case.
            string mode = _plugin.Settings.OutputMode ?? "AutoFX";
            bool au = string.Equals(mode, "AutoFX", StringComparison.OrdinalIgnoreCase);
            bool im = string.Equals(mode, "Immersion", StringComparison.OrdinalIgnoreCase);
            bool lc = string.Equals(mode, "LightCast", StringComparison.OrdinalIgnoreCase);
            bool lc2 = string.Equals(mode, "LightCast2", StringComparison.OrdinalIgnoreCase);
            AutoFxRadio.IsChecked = au;
            ImmersionRadio.IsChecked = im;
            LightCastRadio.IsChecked = lc || lc2;   // LightCast 2.0 piggybacks on the Light Cast radio
            // Classic is the fallback, so any mode string other than the four recognised ones
            // selects the Classic radio.
            ClassicRadio.IsChecked = !au && !im && !lc && !lc2;
            FovSlider.Value = i.Fov;
            Dial.SetRaw(SpreadSlider, i.Spread);
            Dial.SetRaw(ImmersionGainSlider, i.Gain);
            Dial.SetRaw(SurroundSlider, i.Surround);
            Dial.SetRaw(PassBySlider, i.PassBy);
            Dial.SetRaw(BounceSlider, i.Bounce);
            Dial.SetRaw(BarFanSlider, i.BarFan);
            Dial.SetRaw(NightBoostSlider, i.NightBoost);
            Dial.SetRaw(DynamicsSlider, i.Dynamics);
            Dial.SetRaw(SoloFalloffSlider, i.SoloFalloff);
            // Baseline for detecting Bar-Fan changes by slider drag (vs via select/reset).
            _lastBarFan = i.BarFan;
            // Because the flag is lowered before UpdateModeUi, the card dimming always reflects
            // the radios just set.
            _syncingMode = false;
            UpdateImmersionValueLabels();
            UpdateModeUi();
        }

        /// <summary>Dim whichever engine(s) aren't selected (the layout dial is common to all).
        /// </summary>
        private void UpdateModeUi()
        {
            // Radio Checked events can fire during XAML load, before the cards exist, so this
            // exits until they are built.
            if (LayoutCard == null || ImmersionCard == null) return;
            // Only AutoFxRadio is null-checked, so it is the one radio this method tolerates being
            // absent.
            bool au = AutoFxRadio?.IsChecked == true;
            bool im = ImmersionRadio.IsChecked == true;
            bool lc = LightCastRadio.IsChecked == true;
            // The layout card stays at full opacity in every mode, because the layout is shared by
            // all modes.
            LayoutCard.Opacity = 1.0;
            // Cards for modes not in use drop to the TestHoldLevel opacity. Classic counts as
            // selected when none of AutoFX, Immersion or Light Cast is checked.
            ImmersionCard.Opacity = im ? 1.0 : TestHoldLevel;
            if (ClassicCard != null) ClassicCard.Opacity = (!au && !im && !lc) ? 1.0 : TestHoldLevel;
            if (LightCastCard != null) LightCastCard.Opacity = lc ? 1.0 : TestHoldLevel;
        }

        private void OutputMode_Changed(object sender, RoutedEventArgs e)
        {
            // Radio changes caused by SyncImmersionControls are ignored, so loading settings does
            // not re-run the mode switch.
            if (_syncingMode) return;
            ApplyOutputMode();
        }

        /// <summary>
        /// Commits the mode chosen by the radios. It updates the card dimming, stores the mode in
        /// both Settings and the plugin, re-applies the shared layout, persists, engages live
        /// output when appropriate and refreshes the device list.
        /// </summary>
        private void ApplyOutputMode()
        {
            UpdateModeUi();
            // The radios are tested in a fixed priority order (AutoFX, Immersion, Light Cast),
            // with Classic when none is checked.
            string mode = AutoFxRadio.IsChecked == true ? "AutoFX"
                       : ImmersionRadio.IsChecked == true ? "Immersion"
                       : LightCastRadio.IsChecked == true ? "LightCast" : "Classic";
            _plugin.Settings.OutputMode = mode;
            _plugin.OutputMode = mode;
            // Re-apply the (shared) layout/FOV before switching, so the preset
            // doesn't inherit stale FOV/spread/Z-order from the outgoing mode.
            _plugin.UpdateImmersionLayout(forceApply: true);
            // Persisting happens after the layout update, so the saved settings include whatever
            // the forced layout apply changed.
            _plugin.PersistImmersion();
            // If the plugin is enabled but LIVE isn't engaged yet, engage it so the rig
            // lights for the just-selected mode; otherwise just re-assert LiveActive.
            if (_plugin.Settings.Enabled && !_plugin.TestPatternActive)
            {
                // If the toggle is off, checking it is how live output gets engaged; if it is
                // already on, only the plugin flag is set again. Both paths are skipped while a
                // test pattern is running or the plugin is disabled.
                if (LiveToggle.IsChecked != true)
                    LiveToggle.IsChecked = true;
                else
                    _plugin.LiveActive = true;
            }
            // The device list is refreshed after every mode change, including when live output was
            // not touched.
            RefreshDevicesNow();
        }

        /// <summary>Switch the mode selector to Light Cast if it isn't already.</summary>
        private void EnsureLightCastMode()
        {
            // Changes IsChecked only when needed, so no Checked event is raised if Light Cast is
            // already selected.
            if (LightCastRadio.IsChecked != true)
                LightCastRadio.IsChecked = true;
        }

        /// <summary>
        /// Replaces the Immersion params with defaults and pushes them to SimuLight before the
        /// layout FOV is re-applied. The controls are then re-synced under the flag, so their
        /// Changed handlers do not write back, and finally the reset is persisted.
        /// </summary>
        private void ImmersionReset_Click(object sender, RoutedEventArgs e)
        {
            _plugin.Settings.Immersion = ImmersionParams.CreateDefault();
            _plugin.SimuLight.SetImmersionParams(_plugin.Settings.Immersion);
            _plugin.ApplyLayoutFov();
            SyncImmersionControls();
            _plugin.PersistImmersion();
        }

        private void SyncClassicControls()
        {
            // Missing Classic params are created and stored, so the slider handler always has a
            // stored object to write into.
            ClassicParams cl = _plugin.Settings.Classic ?? (_plugin.Settings.Classic = ClassicParams.CreateDefault());
            _syncingClassic = true;
            Dial.SetRaw(ClassicDynamicsSlider, cl.Dynamics);
            Dial.SetRaw(ClassicBounceSlider, cl.Bounce);
            Dial.SetRaw(ClassicSoloSlider, cl.SoloFalloff);
            _syncingClassic = false;
            UpdateClassicValueLabels();
        }

        /// <summary>
        /// Writes all three Classic dials into the stored params on every change, even though only
        /// one dial moved. The new values go to SimuLight straight away.
        /// </summary>
        private void ClassicSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingClassic) return;
            ClassicParams cl = _plugin.Settings.Classic ?? (_plugin.Settings.Classic = ClassicParams.CreateDefault());
            cl.Dynamics = Dial.Raw(ClassicDynamicsSlider);
            cl.Bounce = Dial.Raw(ClassicBounceSlider);
            cl.SoloFalloff = Dial.Raw(ClassicSoloSlider);
            UpdateClassicValueLabels();
            _plugin.SimuLight.SetClassicParams(cl);
            // Stop then Start restarts the timer's interval. A rapid drag therefore produces one
            // save after the last movement, not one save per tick.
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();   // debounced save
        }

        private void UpdateClassicValueLabels()
        {
            Dial.Show(ClassicDynamicsValue, ClassicDynamicsSlider);
            Dial.Show(ClassicBounceValue, ClassicBounceSlider);
            Dial.Show(ClassicSoloValue, ClassicSoloSlider);
        }

        /// <summary>
        /// Same order as the Immersion reset, but without a layout FOV re-apply, since Classic has
        /// no FOV dial.
        /// </summary>
        private void ClassicReset_Click(object sender, RoutedEventArgs e)
        {
            _plugin.Settings.Classic = ClassicParams.CreateDefault();
            _plugin.SimuLight.SetClassicParams(_plugin.Settings.Classic);
            SyncClassicControls();
            _plugin.PersistClassic();
        }

        /// <summary>
        /// Loads every Light Cast control from the stored params. FOV and SourceCap set
        /// Slider.Value directly; every other dial goes through Dial.SetRaw.
        /// </summary>
        private void SyncLightCastControls()
        {
            LightCastParams lc = _plugin.Settings.LightCast ?? (_plugin.Settings.LightCast = LightCastParams.CreateDefault());
            _syncingLightCast = true;
            LcFovSlider.Value = lc.Fov;
            Dial.SetRaw(LcGainSlider, lc.Gain);
            Dial.SetRaw(LcFloorSlider, lc.AmbientFloor);
            Dial.SetRaw(LcSensitivitySlider, lc.SourceSensitivity);
            Dial.SetRaw(LcThresholdSlider, lc.SourceFloorMul);
            Dial.SetRaw(LcSpreadSlider, lc.Spread);
            Dial.SetRaw(LcCastSlider, lc.CastIntensity);
            Dial.SetRaw(LcSweepSlider, lc.SweepPersistence);
            Dial.SetRaw(LcSurroundSlider, lc.Surround);
            Dial.SetRaw(LcBounceSlider, lc.Bounce);
            Dial.SetRaw(LcDramaSlider, lc.PhantomDrama);
            Dial.SetRaw(LcNightSlider, lc.NightResponse);
            Dial.SetRaw(LcNightDarkenSlider, lc.NightDarken);
            Dial.SetRaw(LcSaturationSlider, lc.Saturation);
            Dial.SetRaw(LcBarFanSlider, lc.BarFan);
            LcSourceCapSlider.Value = lc.SourceCap;
            Dial.SetRaw(LcGrayscaleSlider, lc.Grayscale);
            LcStrictLocalCheck.IsChecked = lc.StrictLocal;
            _syncingLightCast = false;
            UpdateLightCastValueLabels();
        }

        /// <summary>
        /// Writes every Light Cast control back into the stored params, applies them live to
        /// SimuLight, re-lays out if Bar Fan moved, and starts a debounced save.
        /// </summary>
        private void LightCastSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingLightCast) return;
            LightCastParams lc = _plugin.Settings.LightCast ?? (_plugin.Settings.LightCast = LightCastParams.CreateDefault());
            lc.Fov = LcFovSlider.Value;
            lc.Gain = Dial.Raw(LcGainSlider);
            lc.AmbientFloor = Dial.Raw(LcFloorSlider);
            lc.SourceSensitivity = Dial.Raw(LcSensitivitySlider);
            lc.SourceFloorMul = Dial.Raw(LcThresholdSlider);
            lc.Spread = Dial.Raw(LcSpreadSlider);
            lc.CastIntensity = Dial.Raw(LcCastSlider);
            lc.SweepPersistence = Dial.Raw(LcSweepSlider);
            lc.Surround = Dial.Raw(LcSurroundSlider);
            lc.Bounce = Dial.Raw(LcBounceSlider);
            lc.PhantomDrama = Dial.Raw(LcDramaSlider);
            lc.NightResponse = Dial.Raw(LcNightSlider);
            lc.NightDarken = Dial.Raw(LcNightDarkenSlider);
            lc.Saturation = Dial.Raw(LcSaturationSlider);
            lc.BarFan = Dial.Raw(LcBarFanSlider);
            // SourceCap is stored as an integer. Math.Round rounds halves to even, so 7.6 becomes
            // 8 and 2.5 becomes 2.
            lc.SourceCap = (int)Math.Round(LcSourceCapSlider.Value);
            lc.Grayscale = Dial.Raw(LcGrayscaleSlider);
            UpdateLightCastValueLabels();
            _plugin.SimuLight.SetLightCastParams(lc);
            // A full layout re-apply is done only when Bar Fan moved by more than 0.01 since the
            // last baseline. For example, 0.500 to 0.505 does not trigger a re-layout; 0.500 to
            // 0.52 does. The baseline _lastBarFan is shared by the Immersion, Light Cast and Light
            // Cast 2 paths.
            if (Math.Abs(lc.BarFan - _lastBarFan) > 0.01)
            {
                // The baseline is updated before the layout call, so the next small drag is
                // measured from this value.
                _lastBarFan = lc.BarFan;
                _plugin.UpdateImmersionLayout(forceApply: true);
            }
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();   // debounced save
        }

        private void UpdateLightCastValueLabels()
        {
            // FOV is shown as a whole number by rounding the slider value, not through Dial.Show.
            LcFovValue.Text = ((int)Math.Round(LcFovSlider.Value)).ToString();
            Dial.Show(LcGainValue, LcGainSlider);
            Dial.Show(LcFloorValue, LcFloorSlider);
            Dial.Show(LcSensitivityValue, LcSensitivitySlider);
            Dial.Show(LcThresholdValue, LcThresholdSlider);
            Dial.Show(LcSpreadValue, LcSpreadSlider);
            Dial.Show(LcCastValue, LcCastSlider);
            Dial.Show(LcSweepValue, LcSweepSlider);
            Dial.Show(LcSurroundValue, LcSurroundSlider);
            Dial.Show(LcBounceValue, LcBounceSlider);
            Dial.Show(LcDramaValue, LcDramaSlider);
            Dial.Show(LcNightValue, LcNightSlider);
            Dial.Show(LcNightDarkenValue, LcNightDarkenSlider);
            Dial.Show(LcSaturationValue, LcSaturationSlider);
            Dial.Show(LcBarFanValue, LcBarFanSlider);
            LcSourceCapValue.Text = ((int)Math.Round(LcSourceCapSlider.Value)).ToString();
            Dial.Show(LcGrayscaleValue, LcGrayscaleSlider);
        }

        /// <summary>
        /// Resets Light Cast to defaults. SimuLight gets the new params before the layout FOV
        /// re-apply, and the controls are re-synced before the reset is persisted.
        /// </summary>
        private void LightCastReset_Click(object sender, RoutedEventArgs e)
        {
            _plugin.Settings.LightCast = LightCastParams.CreateDefault();
            _plugin.SimuLight.SetLightCastParams(_plugin.Settings.LightCast);
            _plugin.ApplyLayoutFov();
            SyncLightCastControls();
            _plugin.PersistLightCast();
        }

        /// <summary>
        /// The Strict Local checkbox saves immediately rather than through the debounce timer. It
        /// also ignores changes made by SyncLightCastControls.
        /// </summary>
        private void LcStrictLocal_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingLightCast) return;
            LightCastParams lc = _plugin.Settings.LightCast ?? (_plugin.Settings.LightCast = LightCastParams.CreateDefault());
            lc.StrictLocal = LcStrictLocalCheck.IsChecked == true;
            _plugin.SimuLight.SetLightCastParams(lc);
            _plugin.PersistLightCast();
        }

        /// <summary>
        /// Loads the Light Cast 2 controls, including the auto-learn checkbox, which reads a
        /// top-level Settings flag rather than a field of the Light Cast 2 params.
        /// </summary>
        private void SyncLightCast2Controls()
        {
            LightCast2Params lc = _plugin.Settings.LightCast2 ?? (_plugin.Settings.LightCast2 = LightCast2Params.CreateDefault());
            _syncingLightCast2 = true;
            Lc2FovSlider.Value = lc.Fov;
            Dial.SetRaw(Lc2GainSlider, lc.Gain);
            Dial.SetRaw(Lc2FloorSlider, lc.AmbientFloor);
            Dial.SetRaw(Lc2SpreadSlider, lc.Spread);
            Dial.SetRaw(Lc2ContrastSlider, lc.Contrast);
            Dial.SetRaw(Lc2SurroundSlider, lc.Surround);
            Dial.SetRaw(Lc2BounceSlider, lc.Bounce);
            Dial.SetRaw(Lc2NightSlider, lc.NightResponse);
            Dial.SetRaw(Lc2NightDarkenSlider, lc.NightDarken);
            Dial.SetRaw(Lc2SaturationSlider, lc.Saturation);
            Dial.SetRaw(Lc2BarFanSlider, lc.BarFan);
            Dial.SetRaw(Lc2DarkGateSlider, lc.DarkGate);
            Dial.SetRaw(Lc2GrayscaleSlider, lc.Grayscale);
            Lc2AutoLearnCheck.IsChecked = _plugin.Settings.AutoLearnInterior;
            _syncingLightCast2 = false;
            UpdateLightCast2ValueLabels();
        }

        /// <summary>
        /// Auto-learn is saved through the Light Cast 2 persist call, even though it is stored
        /// directly on Settings.
        /// </summary>
        private void Lc2AutoLearn_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingLightCast2) return;
            _plugin.Settings.AutoLearnInterior = Lc2AutoLearnCheck.IsChecked == true;
            _plugin.PersistLightCast2();
        }

        /// <summary>
        /// Same write-back, live apply, Bar Fan check and debounce pattern as the Light Cast
        /// handler, applied to the Light Cast 2 field set. The params object is mutated in place,
        /// which is why saved presets hold clones.
        /// </summary>
        private void LightCast2Slider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingLightCast2) return;
            LightCast2Params lc = _plugin.Settings.LightCast2 ?? (_plugin.Settings.LightCast2 = LightCast2Params.CreateDefault());
            lc.Fov = Lc2FovSlider.Value;
            lc.Gain = Dial.Raw(Lc2GainSlider);
            lc.AmbientFloor = Dial.Raw(Lc2FloorSlider);
            lc.Spread = Dial.Raw(Lc2SpreadSlider);
            lc.Contrast = Dial.Raw(Lc2ContrastSlider);
            lc.Surround = Dial.Raw(Lc2SurroundSlider);
            lc.Bounce = Dial.Raw(Lc2BounceSlider);
            lc.NightResponse = Dial.Raw(Lc2NightSlider);
            lc.NightDarken = Dial.Raw(Lc2NightDarkenSlider);
            lc.Saturation = Dial.Raw(Lc2SaturationSlider);
            lc.BarFan = Dial.Raw(Lc2BarFanSlider);
            lc.DarkGate = Dial.Raw(Lc2DarkGateSlider);
            lc.Grayscale = Dial.Raw(Lc2GrayscaleSlider);
            UpdateLightCast2ValueLabels();
            _plugin.SimuLight.SetLightCast2Params(lc);
            // Shares _lastBarFan with the other modes, so switching modes and dragging compares
            // against the last Bar Fan value set by any path.
            if (Math.Abs(lc.BarFan - _lastBarFan) > 0.01)
            {
                _lastBarFan = lc.BarFan;
                _plugin.UpdateImmersionLayout(forceApply: true);
            }
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();   // debounced save
        }

        private void UpdateLightCast2ValueLabels()
        {
            Lc2FovValue.Text = ((int)Math.Round(Lc2FovSlider.Value)).ToString();
            Dial.Show(Lc2GainValue, Lc2GainSlider);
            Dial.Show(Lc2FloorValue, Lc2FloorSlider);
            Dial.Show(Lc2SpreadValue, Lc2SpreadSlider);
            Dial.Show(Lc2ContrastValue, Lc2ContrastSlider);
            Dial.Show(Lc2SurroundValue, Lc2SurroundSlider);
            Dial.Show(Lc2BounceValue, Lc2BounceSlider);
            Dial.Show(Lc2NightValue, Lc2NightSlider);
            Dial.Show(Lc2NightDarkenValue, Lc2NightDarkenSlider);
            Dial.Show(Lc2SaturationValue, Lc2SaturationSlider);
            Dial.Show(Lc2BarFanValue, Lc2BarFanSlider);
            Dial.Show(Lc2DarkGateValue, Lc2DarkGateSlider);
            Dial.Show(Lc2GrayscaleValue, Lc2GrayscaleSlider);
        }

        /// <summary>
        /// Resets Light Cast 2 to defaults in the same order as the Light Cast reset. Saved presets
        /// and per-car tunings are not touched.
        /// </summary>
        private void LightCast2Reset_Click(object sender, RoutedEventArgs e)
        {
            _plugin.Settings.LightCast2 = LightCast2Params.CreateDefault();
            _plugin.SimuLight.SetLightCast2Params(_plugin.Settings.LightCast2);
            _plugin.ApplyLayoutFov();
            SyncLightCast2Controls();
            _plugin.PersistLightCast2();
        }

        // ---------------- GLASS TUNING (per-car driver/passenger window mask) ----------------

        private void SyncGlassControls()
        {
            // Grid sizes below 1 are raised to 1. A WriteableBitmap needs positive dimensions, and
            // the cell count n is derived from these values.
            _glCols = Math.Max(1, _plugin.SimuLight.GlassGridCols);
            _glRows = Math.Max(1, _plugin.SimuLight.GlassGridRows);
            // The overlay bitmap is one pixel per grid cell, in Bgra32 at 96 DPI. The tile
            // stretches it for display, and RepaintGlassOverlay writes into it with a stride of
            // _glCols * 4.
            _glassOverlayBmp = new WriteableBitmap(_glCols, _glRows, 96d, 96d, PixelFormats.Bgra32, null);
            GlassOverlayImage.Source = _glassOverlayBmp;
            // The editor starts out following the live car, so the target game and car are taken
            // from the plugin here.
            _glassFollowLive = true;
            _glassEditGame = _plugin.CurrentGame;
            _glassEditCar = _plugin.CurrentCar;
            // The brightness is read from the dial, not from the profile, so it carries over
            // between cars.
            _glassBrightness = Dial.Raw(GlassBrightSlider);
            Dial.Show(GlassBrightValue, GlassBrightSlider);
            // The mask must load before the dropdowns and label are refreshed, because loading
            // sets _glassEditName.
            LoadGlassMaskForCurrentCar();
            RefreshGlassProfileDropdowns();   // the car's profiles in the switcher
            UpdateGlassCarLabel();
            PollCapturedFrame();   // start refreshing the captured frame the tuner shows
        }

        /// <summary>
        /// Load the baked mask for the car currently in the tuner and mirror it into the editable overlay.
        /// </summary>
        private void LoadGlassMaskForCurrentCar()
        {
            LoadGlassMaskForTarget(_plugin.CurrentGame, _plugin.CurrentCar, null);
        }

        /// <summary>
        /// Load the mask (base + zones) of the given car's profile — the named one, or the car's active
        /// window profile when no name is given — into the editor, along with its reference frame.
        /// </summary>
        private void LoadGlassMaskForTarget(string game, string car, string name = null)
        {
            HideGlassAutoView();
            VehicleProfile profile = name == null ? _plugin.FindGlassProfile(game, car) : _plugin.FindProfile(game, car, name);
            // With no matching profile, the normalised requested name is kept, so a later save can
            // create the profile under that name.
            _glassEditName = profile != null ? BrilaZoPlugin.NormProfileName(profile.Name) : BrilaZoPlugin.NormProfileName(name);
            if (GlassProfileNameBox != null)
                GlassProfileNameBox.Text = _glassEditName;
            // Every mask array must hold exactly n = _glCols * _glRows cells. For example, a 32 ×
            // 18 grid needs 576 entries, and arrays of any other length are skipped.
            int n = _glCols * _glRows;
            // _glassEditInterior chooses whether the interior or the glass arrays and zones are
            // edited.
            bool[] mask = _glassEditInterior ? profile?.InteriorMask : profile?.GlassMask;
            bool[] baseMask = _glassEditInterior ? profile?.InteriorBase : profile?.GlassBase;
            List<MaskZone> zones = _glassEditInterior ? profile?.InteriorZones : profile?.GlassZones;
            bool[] defaults = _glassEditInterior ? _plugin.SimuLight.DefaultInteriorMask() : _plugin.SimuLight.DefaultGlassMask();
            // Prefer the saved base, then the older composited mask, then the engine default.
            bool[] source = baseMask != null && baseMask.Length == n ? baseMask
                          : mask != null && mask.Length == n ? mask : defaults;
            // The source is cloned, so edits never write into the profile's arrays or the engine
            // defaults. If even the defaults have the wrong length, the base starts all clear
            // (false).
            _glassBase = source != null && source.Length == n ? (bool[])source.Clone() : new bool[n];
            // Zones are copied too, and a null result becomes an empty list, so the zone code can
            // iterate without null checks.
            _glassZones = MaskCompositor.CloneZones(zones) ?? new List<MaskZone>();
            // Any half-drawn, selected or dragged zone from the previous target is dropped.
            // Otherwise it could be committed into the wrong car's mask.
            _glassDrawingZone = null;
            _glassDrawingActive = false;
            _glassSelectedZone = null;
            _glassDragZone = null;
            _glassDragIdx = -1;
            // Composes first, so the overlay and any live apply show the loaded mask before the
            // zone shapes are drawn.
            RecomposeGlass();
            RenderGlassZones();
            byte[] raw;
            int rawW, rawH;
            // If the profile has a reference JPEG that decodes, it becomes the backdrop. Otherwise
            // the frame is cleared and the no-frame placeholder is shown.
            if (profile?.ReferenceJpeg != null && TryDecodeGlassReference(profile.ReferenceJpeg, out raw, out rawW, out rawH))
            {
                _glassFrameRaw = raw;
                _glassFrameRawW = rawW;
                _glassFrameRawH = rawH;
                RenderGlassFrame();
                GlassNoFrame.Visibility = Visibility.Collapsed;
                return;
            }
            _glassFrameRaw = null;
            // A zero size marks that no reference frame is loaded.
            _glassFrameRawW = _glassFrameRawH = 0;
            GlassFrameImage.Source = null;
            GlassNoFrame.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows which car the editor targets: the live car with an auto-learned tag when following
        /// live, or the fixed saved game and car otherwise. A missing game shows as "?".
        /// </summary>
        private void UpdateGlassCarLabel()
        {
            if (_glassFollowLive)
            {
                // Live editing: show the current car and whether its window profile was auto-learned.
                string g = _plugin.CurrentGame, c = _plugin.CurrentCar;
                VehicleProfile live = _plugin.FindGlassProfile(g, c);
                bool learned = live?.GlassAuto ?? false;
                string tag = learned ? "  · auto-learned" : "";
                GlassCarLabel.Text = string.IsNullOrEmpty(c)
                    ? "Editing: live car (waiting for a car — start driving)"
                    : "Editing: " + (string.IsNullOrEmpty(g) ? "?" : g) + " · " + c + "  (live)" + tag;
            }
            else
            {
                GlassCarLabel.Text = "Editing saved car: " + (string.IsNullOrEmpty(_glassEditGame) ? "?" : _glassEditGame) + " · " + _glassEditCar;
            }
        }

        /// <summary>
        /// Paint the coarse highlight grid: glass pops green, interior pops orange.
        /// Each cell shows the composited mask, so what you see is what will light.
        /// </summary>
        private void RepaintGlassOverlay()
        {
            if (_glassOverlayBmp == null || _glassEdit == null) return;
            // The blue channel is zero in both modes. Glass cells get green 200, and interior
            // cells get red 255 with green 140.
            byte b = _glassEditInterior ? (byte)0 : (byte)0;   // B
            byte g = _glassEditInterior ? (byte)140 : (byte)200;// G
            byte r = _glassEditInterior ? (byte)255 : (byte)0;  // R
            // A fresh zeroed buffer means every cell not in the mask stays fully transparent, so
            // cells cleared since the last paint also disappear.
            var px = new byte[_glCols * _glRows * 4];           // BGRA, transparent by default
            for (int i = 0; i < _glassEdit.Length; i++)
            {
                // _glassEdit is the composited mask (base + zones) — the actual clear set.
                if (!_glassEdit[i]) continue;
                // Four bytes per cell in B, G, R, A order. For example, cell 33 starts at offset
                // 132; on a 32-column grid that is row 1, column 1.
                int o = i * 4;
                px[o] = b; px[o + 1] = g; px[o + 2] = r; px[o + 3] = 255;
            }
            // The stride is one row of cells times four bytes, matching the bitmap created in
            // SyncGlassControls.
            _glassOverlayBmp.WritePixels(new Int32Rect(0, 0, _glCols, _glRows), px, _glCols * 4, 0);
        }

        /// <summary>Recompose the live mask from the base plus all zones and repaint the overlay. Called after
        /// any zone change.</summary>
        private void RecomposeGlass()
        {
            int n = _glCols * _glRows;
            // If the grid size changed, the base mask is replaced by an all-clear one of the new
            // size rather than reused.
            if (_glassBase == null || _glassBase.Length != n) _glassBase = new bool[n];
            // _glassEdit is rebuilt from the base and the zones each time, so deleting a zone
            // fully restores the base cells under it.
            _glassEdit = MaskCompositor.Compose(_glassBase, _glassZones, _glCols, _glRows);
            RepaintGlassOverlay();
            // Runs after the repaint, so the overlay and the live rig are updated from the same
            // composed mask.
            LiveApplyGlassIfFollowing();
        }

        /// <summary>Zone overlay: one shape per zone over the preview tile, plus the zone being drawn.</summary>
        private void RenderGlassZones()
        {
            if (GlassZoneCanvas == null) return;
            GlassZoneCanvas.Children.Clear();
            // ActualWidth and ActualHeight are 0 before layout, so nothing is drawn until the
            // canvas has been measured. The canvas is still cleared first.
            double w = GlassZoneCanvas.ActualWidth, h = GlassZoneCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;
            if (_glassZones != null)
                for (int i = 0; i < _glassZones.Count; i++)
                    DrawZone(_glassZones[i], w, h, committed: true, selected: ReferenceEquals(_glassZones[i], _glassSelectedZone), handleNo: i + 1);
            // The zone still being drawn is added last, drawn as selected, with the next free
            // number.
            if (_glassDrawingActive && _glassDrawingZone != null)
                DrawZone(_glassDrawingZone, w, h, committed: false, selected: true, handleNo: (_glassZones?.Count ?? 0) + 1);
        }
    }
}
