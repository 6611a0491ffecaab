/*
 * Wires the settings panel's controls to the plugin's settings and lighting engine. Each tuning
 * group follows one cycle: a Sync method fills the controls while a _syncing flag makes the change
 * handlers return early. The handlers read every control back into Settings, push the values to
 * _plugin.SimuLight, and persist either at once or through _colorPersistTimer or SaveSoon. Light
 * Cast 2 tunings are picked by index into _allLc2Presets, whose first _lc2BuiltInCount entries are
 * built-ins, and user entries are matched back by case-insensitive name. _lastBarFan is shared by
 * the Immersion, Light Cast and Light Cast 2 code to decide when to rebuild the layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Linq;
using RendaTro.Interop;

namespace RendaTro.UI
{
    public partial class SettingsControl
    {
        #region Light Cast 2 — interior-light presets

        /// <summary>
        /// Refresh the read-only suggested name in the "Save current as…" row
        /// from the loaded preset, and gate the Update / Delete buttons on
        /// whether the loaded preset is one the user owns
        /// (index ≥ _lc2BuiltInCount) — built-in tunings are immutable so we
        /// refuse those actions up front.
        /// </summary>
        private void UpdateLc2PresetNameSuggestion()
        {
            if (Lc2PresetNameBox == null) return; // panel not loaded yet
            // A null combo and an empty selection both give -1. That falls through to the "My
            // tuning" base name and disables Update and Delete.
            int i = Lc2PresetCombo?.SelectedIndex ?? -1;
            string baseName = (i >= 0 && i < _allLc2Presets.Count) ? _allLc2Presets[i].Name : "My tuning";
            // Example: a loaded "Dusk 2" yields "Dusk 3", or "Dusk 4" if "Dusk 3" is already
            // taken.
            Lc2PresetNameBox.Text = SuggestLc2PresetName(baseName);

            // The index test relies on _allLc2Presets listing the built-ins first. With three
            // built-ins, index 3 is the first user-saved entry; -1 fails the lower bound.
            bool userOwned = i >= _lc2BuiltInCount && i < _allLc2Presets.Count;
            if (Lc2PresetUpdateButton != null) Lc2PresetUpdateButton.IsEnabled = userOwned;
            if (Lc2PresetDeleteButton != null) Lc2PresetDeleteButton.IsEnabled = userOwned;
        }

        // True if a tuning named `name` already exists — built-ins or user-saved,
        // case-insensitively.
        private bool Lc2PresetNameExists(string name)
        {
            // Built-ins are checked first and short-circuit. A null user list makes the second
            // test null, and null == true is false, so only built-ins count then.
            if (Interop.LightCast2Preset.BuiltIns().Any(b =>
                    string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))) return true;
            return _plugin.Settings.CustomLightCast2Presets?.Any(p =>
                       string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) == true;
        }

        // First free "stem N": a trailing number on baseName is bumped,
        // otherwise counting starts at 2.
        private string SuggestLc2PresetName(string baseName)
        {
            // A null base name falls back to "My tuning", and trimming keeps a trailing space from
            // hiding the number.
            string stem = (baseName ?? "My tuning").Trim();
            int next = 2;
            // Only the text after the last space is tried as a counter. "Night 3" gives stem
            // "Night" and a first candidate of "Night 4". "My tuning" doesn't parse, so the whole
            // text stays the stem and candidates start at "My tuning 2". A name with no space, or
            // with its only space at position 0, keeps the whole text as the stem.
            int space = stem.LastIndexOf(' ');
            if (space > 0 && int.TryParse(stem.Substring(space + 1), out int trailing))
            {
                stem = stem.Substring(0, space);
                next = trailing + 1;
            }
            // At most 1000 consecutive numbers are tried. Each goes through Lc2PresetNameExists,
            // so clashes are found case-insensitively across built-ins and user tunings.
            for (int n = next; n < next + 1000; n++)
            {
                string candidate = $"{stem} {n}";
                if (!Lc2PresetNameExists(candidate)) return candidate;
            }
            return stem + " copy"; // pathological fallback
        }

        private void Lc2PresetApply_Click(object sender, RoutedEventArgs e)
        {
            // The index points into _allLc2Presets, which holds built-ins and user-saved tunings
            // alike, so both kinds can be applied.
            int i = Lc2PresetCombo.SelectedIndex;
            if (i < 0 || i >= _allLc2Presets.Count) { Lc2PresetHint.Text = "Pick a tuning to apply."; return; }
            var preset = _allLc2Presets[i];
            // Settings get the Clone() result rather than the preset's own object. A preset
            // without parameters falls back to CreateDefault().
            _plugin.Settings.LightCast2 = (preset.LightCast2 ?? LightCast2Params.CreateDefault()).Clone();
            _plugin.SimuLight.SetLightCast2Params(_plugin.Settings.LightCast2);
            // FOV tracks the layout, never the tuning.
            bool kept = _plugin.ApplyLayoutFov();
            // Controls are synced only after ApplyLayoutFov, so the FOV slider shows the layout
            // value. The sync runs under _syncingLightCast2, so any slider event it raises returns
            // early in LightCast2Slider_Changed.
            SyncLightCast2Controls();
            _plugin.PersistLightCast2();
            // kept is what ApplyLayoutFov returned; only when it is true does the hint mention the
            // calibrated field of view.
            Lc2PresetHint.Text = kept
                ? "Applied tuning “" + preset.Name + "” (Field of view kept calibrated to your screen layout)."
                : "Applied tuning “" + preset.Name + "”.";
        }

        private void Lc2PresetUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Overwrite the currently-loaded user-saved preset with the
            // current sliders' state. Refuses anything in the built-in
            // region so built-in tunings never get re-tuned by accident.
            int i = Lc2PresetCombo.SelectedIndex;
            if (i < 0 || i >= _allLc2Presets.Count)
            {
                Lc2PresetHint.Text = "Pick a custom tuning to save changes into.";
                return;
            }
            if (i < _lc2BuiltInCount)
            {
                Lc2PresetHint.Text = "Built-in tunings can't be changed — use “Save current as…” to make your own.";
                return;
            }
            // The combo index does not match positions in CustomLightCast2Presets, so the entry is
            // found again by case-insensitive name in the persisted list.
            string targetName = _allLc2Presets[i].Name;
            var dest = _plugin.Settings.CustomLightCast2Presets?
                .FirstOrDefault(p => string.Equals(p.Name, targetName, StringComparison.OrdinalIgnoreCase));
            // Reached when the user list is null or holds no entry with that name; nothing is
            // written then.
            if (dest == null) { Lc2PresetHint.Text = "Couldn't find that tuning to update."; return; }
            // Stores the Clone() result of the live settings, or of defaults when they are null,
            // rather than Settings.LightCast2 itself.
            dest.LightCast2 = (_plugin.Settings.LightCast2 ?? LightCast2Params.CreateDefault()).Clone();
            _plugin.PersistLightCast2();
            // The old index is not relied on after the rebuild. The entry is found by name below;
            // on a miss, the selection stays as the rebuild left it.
            RefreshLc2PresetCombo();
            // Keep the just-overwritten preset selected so the user can keep tweaking.
            int again = _allLc2Presets.FindIndex(p => string.Equals(p.Name, targetName, StringComparison.OrdinalIgnoreCase));
            if (again >= 0) Lc2PresetCombo.SelectedIndex = again;
            Lc2PresetHint.Text = "Saved current sliders into tuning “" + targetName + "”.";
        }

        private void Lc2PresetSave_Click(object sender, RoutedEventArgs e)
        {
            // A null Text counts as empty.
            string name = (Lc2PresetNameBox.Text ?? string.Empty).Trim();
            // An empty name saves nothing. A suggestion is filled in, and the user must press Save
            // again.
            if (name.Length == 0)
            {
                Lc2PresetNameBox.Text = SuggestLc2PresetName("My tuning");
                Lc2PresetHint.Text = "Give the tuning a name (a suggestion is filled in), then Save.";
                return;
            }

            // Collision → suggest the next free one rather than silently
            // overwriting a known-good preset (built-ins or a user-saved one).
            if (Lc2PresetNameExists(name))
            {
                // Example: typing "Dusk" when "Dusk" exists gives "Dusk 2". Nothing is saved yet,
                // and SelectAll lets the user type over the suggestion before saving again.
                string suggested = SuggestLc2PresetName(name);
                Lc2PresetNameBox.Text = suggested;
                Lc2PresetNameBox.SelectAll();
                Lc2PresetHint.Text = "A tuning named “" + name + "” already exists — saving as “" + suggested + "” instead (edit if you like, then Save).";
                return;
            }

            // Reaching here means the name clashes with no built-in or user-saved tuning, ignoring
            // case.
            var preset = new LightCast2Preset
            {
                Name = name,
                LightCast2 = (_plugin.Settings.LightCast2 ?? LightCast2Params.CreateDefault()).Clone()
            };
            // The user list may be null in loaded settings; it is created on the first save.
            if (_plugin.Settings.CustomLightCast2Presets == null)
                _plugin.Settings.CustomLightCast2Presets = new List<LightCast2Preset>();
            _plugin.Settings.CustomLightCast2Presets.Add(preset);
            _plugin.PersistLightCast2();
            RefreshLc2PresetCombo();
            // Pre-select the just-saved preset so the next gesture is one click
            // (Apply) or a quick rename + Save copy.
            int newIdx = _allLc2Presets.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            // The name was checked unique before Add, so the look-up finds exactly the new entry.
            // newIdx is -1 only if the rebuilt list lacks it, and the selection is then left
            // alone.
            if (newIdx >= 0) Lc2PresetCombo.SelectedIndex = newIdx;
            Lc2PresetHint.Text = "Saved tuning “" + name + "”.";
        }

        private void Lc2PresetDelete_Click(object sender, RoutedEventArgs e)
        {
            int i = Lc2PresetCombo.SelectedIndex;
            if (i < 0 || i >= _allLc2Presets.Count) { Lc2PresetHint.Text = "Pick a tuning to delete."; return; }
            // Built-ins are not in the persisted list, so this can only ever
            // target a user-saved one — but keep the guard explicit for clarity.
            if (i < _lc2BuiltInCount) { Lc2PresetHint.Text = "Built-in tunings can't be deleted."; return; }
            string deletedName = _allLc2Presets[i].Name;
            // Removal matches case-insensitively, so every user entry with that name goes,
            // including ones that differ only in case. A null list skips removal, but the persist,
            // refresh and hint still run.
            _plugin.Settings.CustomLightCast2Presets?.RemoveAll(p =>
                string.Equals(p.Name, deletedName, StringComparison.OrdinalIgnoreCase));
            _plugin.PersistLightCast2();
            RefreshLc2PresetCombo();
            Lc2PresetHint.Text = "Deleted tuning “" + deletedName + "”.";
        }

        private void Lc2SaveForCar_Click(object sender, RoutedEventArgs e)
        {
            // The per-car tuning is keyed by both CurrentGame and CurrentCar, but only the car is
            // checked for emptiness.
            if (string.IsNullOrEmpty(_plugin.CurrentCar)) { Lc2PresetHint.Text = "No car detected yet — get into a car to link a tuning to it."; return; }
            _plugin.SaveVehicleLightCast2(_plugin.CurrentGame, _plugin.CurrentCar, _plugin.Settings.LightCast2 ?? LightCast2Params.CreateDefault());
            Lc2PresetHint.Text = "Saved this tuning for " + _plugin.CurrentCar + ". It will auto-load for this car.";
        }

        private void Lc2ClearForCar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_plugin.CurrentCar)) { Lc2PresetHint.Text = "No car detected yet."; return; }
            // Checking first gives a distinct message when nothing is stored, instead of calling
            // ClearVehicleLightCast2.
            if (!_plugin.HasVehicleLightCast2(_plugin.CurrentGame, _plugin.CurrentCar))
            {
                Lc2PresetHint.Text = _plugin.CurrentCar + " has no per-car Light Cast 2 tuning saved.";
                return;
            }
            // Only the stored per-car entry is removed. Settings.LightCast2 and the engine
            // parameters are untouched, so the current tuning stays active.
            _plugin.ClearVehicleLightCast2(_plugin.CurrentGame, _plugin.CurrentCar);
            Lc2PresetHint.Text = "Cleared " + _plugin.CurrentCar + "'s per-car Light Cast 2 tuning (current tuning stays in use).";
        }

        #endregion

        #region Idle ambience — ambient light while the game isn't running

        private void SyncIdleControls()
        {
            // Creates and stores default idle settings when none exist, so this method and
            // ApplyIdleControls work on the same object.
            var p = _plugin.Settings.Idle ?? (_plugin.Settings.Idle = IdleParams.CreateDefault());
            // While _syncingIdle is set, ApplyIdleControls returns at once. Any change event
            // raised by setting the controls therefore can't write half-updated values back.
            _syncingIdle = true;
            // A blank stored colour is replaced by the fixed default only in the field. Settings
            // keep the blank until the next apply writes _idleColorHex.
            _idleColorHex = string.IsNullOrWhiteSpace(p.ColorHex) ? "#1030FF" : p.ColorHex;
            IdleEnabledCheck.IsChecked = p.Enabled;
            Dial.SetRaw(IdleBrightnessSlider, p.Brightness);
            _syncingIdle = false;
            // The swatch and value label are refreshed after the flag is cleared; neither goes
            // through ApplyIdleControls.
            UpdateIdleSwatch();
            Dial.Show(IdleBrightnessValue, IdleBrightnessSlider);
        }

        private void UpdateIdleSwatch()
        {
            // Skips when the swatch element is null. ParseColorOrDefault receives RoyalBlue as its
            // fallback argument.
            if (IdleSwatch != null)
                IdleSwatch.Fill = new System.Windows.Media.SolidColorBrush(
                    ParseColorOrDefault(_idleColorHex, System.Windows.Media.Colors.RoyalBlue));
        }

        private void ApplyIdleControls()
        {
            // The parameterless overload saves immediately. It serves the checkbox, the colour
            // picker and the test button.
            ApplyIdleControls(saveNow: true);
        }

        /// <param name="saveNow">true for discrete changes (checkbox/colour); false while dragging.</param>
        private void ApplyIdleControls(bool saveNow)
        {
            if (_syncingIdle) return;
            var p = _plugin.Settings.Idle ?? (_plugin.Settings.Idle = IdleParams.CreateDefault());
            // All three values are read back on every call, whichever control fired. A null
            // checkbox state counts as off.
            p.Enabled = IdleEnabledCheck.IsChecked == true;
            p.ColorHex = _idleColorHex;
            p.Brightness = Dial.Raw(IdleBrightnessSlider);
            Dial.Show(IdleBrightnessValue, IdleBrightnessSlider);
            // Discrete changes persist right away. Slider drags go through SaveSoon, so repeated
            // ticks don't each call PersistIdle.
            if (saveNow) _plugin.PersistIdle(); else SaveSoon();
        }

        private void IdleEnabled_Click(object sender, RoutedEventArgs e) => ApplyIdleControls();
        private void IdleSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => ApplyIdleControls(saveNow: false);

        private void IdleColor_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The popup starts from the current hex. Its callback sets the colour first, then
            // refreshes the swatch, then applies with an immediate save.
            ShowColorPalettePopup((System.Windows.UIElement)sender, _idleColorHex, hex => { _idleColorHex = hex; UpdateIdleSwatch(); ApplyIdleControls(); });
        }

        private void IdleTest_Click(object sender, RoutedEventArgs e)
        {
            // Applying with an immediate save first means the preview runs on the values now on
            // screen.
            ApplyIdleControls();
            _plugin.PreviewIdle(4);
        }

        #endregion

        #region Output mode (driven surround = Immersion, spatial preset = AutoFX, spatial-field = Light Cast, legacy speed + gear)

        private void SyncImmersionControls()
        {
            // A null Immersion block is shown from CreateDefault() without being stored into
            // Settings.
            var p = _plugin.Settings.Immersion ?? ImmersionParams.CreateDefault();
            // _syncingMode makes OutputMode_Changed return while the four radios are set below, so
            // syncing never re-applies the mode.
            _syncingMode = true;
            // Case-insensitive; defaults to AutoFX so the Settings UI lands on
            // the recommended Mode picker.
            string mode = _plugin.Settings.OutputMode ?? "AutoFX";
            // A stored "lightcast2" matches isLightCast2 and checks the Light Cast radio. A null
            // mode reads as "AutoFX". Any unrecognised string, such as "Classic", leaves only the
            // Classic radio checked.
            bool isAutoFx = string.Equals(mode, "AutoFX", StringComparison.OrdinalIgnoreCase);
            bool isImmersion = string.Equals(mode, "Immersion", StringComparison.OrdinalIgnoreCase);
            bool isLightCast = string.Equals(mode, "LightCast", StringComparison.OrdinalIgnoreCase);
            bool isLightCast2 = string.Equals(mode, "LightCast2", StringComparison.OrdinalIgnoreCase);
            AutoFxRadio.IsChecked = isAutoFx;
            ImmersionRadio.IsChecked = isImmersion;
            // Light Cast radio covers both LightCast and LightCast2.
            LightCastRadio.IsChecked = isLightCast || isLightCast2;
            // Classic is the only radio left true when neither of the other
            // three modes is active.
            ClassicRadio.IsChecked = !isAutoFx && !isImmersion && !isLightCast && !isLightCast2;
            FovSlider.Value = p.Fov;
            Dial.SetRaw(SpreadSlider, p.Spread);
            Dial.SetRaw(ImmersionGainSlider, p.Gain);
            Dial.SetRaw(SurroundSlider, p.Surround);
            Dial.SetRaw(PassBySlider, p.PassBy);
            Dial.SetRaw(BounceSlider, p.Bounce);
            Dial.SetRaw(BarFanSlider, p.BarFan);
            Dial.SetRaw(NightBoostSlider, p.NightBoost);
            Dial.SetRaw(DynamicsSlider, p.Dynamics);
            Dial.SetRaw(SoloFalloffSlider, p.SoloFalloff);
            // _lastBarFan is the reference that the Light Cast and Light Cast 2 slider handlers
            // compare against when deciding on a layout rebuild. It is seeded here from the
            // Immersion value.
            _lastBarFan = p.BarFan;
            _syncingMode = false;
            // Labels and card opacity are updated after the flag is cleared, from the radios' new
            // state.
            UpdateImmersionValueLabels();
            UpdateModeUi();
        }

        /// <summary>Fade the mode cards that don't currently drive the device; the layout card
        /// stays fully bright.</summary>
        private void UpdateModeUi()
        {
            // Returns while the layout or Immersion card is null. The Classic and Light Cast cards
            // are null-checked one by one below.
            if (LayoutCard == null || ImmersionCard == null) return;
            // A null AutoFxRadio counts as unchecked.
            bool auto = AutoFxRadio?.IsChecked == true;
            bool imm = ImmersionRadio.IsChecked == true;
            bool lc = LightCastRadio.IsChecked == true;
            LayoutCard.Opacity = 1.0; // shared across AutoFX / Classic / LightCast(2)
            // Inactive cards drop to TestHoldLevel opacity. With Light Cast selected, the
            // Immersion and Classic cards fade and the Light Cast card is full. With AutoFX, all
            // three mode cards fade.
            ImmersionCard.Opacity = imm ? 1.0 : TestHoldLevel;
            if (ClassicCard != null) ClassicCard.Opacity = (!auto && !imm && !lc) ? 1.0 : TestHoldLevel;
            if (LightCastCard != null) LightCastCard.Opacity = lc ? 1.0 : TestHoldLevel;
        }

        private void OutputMode_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores radio changes made by SyncImmersionControls.
            if (_syncingMode) return;
            ApplyOutputMode();
        }

        /// <summary>Apply the selected output mode (AutoFX / Immersion / Light Cast / Classic);
        /// switching rebuilds the layout and turns live output on.</summary>
        private void ApplyOutputMode()
        {
            UpdateModeUi();
            // Radios are tested in the order AutoFX, Immersion, Light Cast; with none checked, the
            // mode is "Classic". The Light Cast radio maps to "LightCast".
            string mode = AutoFxRadio.IsChecked == true ? "AutoFX" :
                          ImmersionRadio.IsChecked == true ? "Immersion" :
                          LightCastRadio.IsChecked == true ? "LightCast" :
                          "Classic";
            // The mode goes into both the stored setting, which PersistImmersion saves, and the
            // plugin's running property.
            _plugin.Settings.OutputMode = mode;
            _plugin.OutputMode = mode;
            _plugin.UpdateImmersionLayout(log: true);
            _plugin.PersistImmersion();
            // Live output is switched on only when the plugin is enabled and no test pattern is
            // showing.
            if (_plugin.Settings.Enabled && !_plugin.TestPatternActive)
            {
                // Checking an unchecked toggle lets its own handler turn live output on. An
                // already-checked toggle raises no change, so LiveActive is set directly.
                if (LiveToggle.IsChecked != true) LiveToggle.IsChecked = true; else _plugin.LiveActive = true;
            }
            RefreshDevicesNow();
        }

        private void EnsureLightCastMode()
        {
            // Leaves an already-checked radio alone, so no change event fires for it.
            if (LightCastRadio.IsChecked != true) LightCastRadio.IsChecked = true;
        }

        private void ImmersionReset_Click(object sender, RoutedEventArgs e)
        {
            // Order matters here. Defaults are pushed to the engine, ApplyLayoutFov then replaces
            // their FOV with the layout's, and only then are the controls synced so the FOV slider
            // shows that value before saving.
            _plugin.Settings.Immersion = ImmersionParams.CreateDefault();
            _plugin.SimuLight.SetImmersionParams(_plugin.Settings.Immersion);
            _plugin.ApplyLayoutFov();             // the layout's FOV
            SyncImmersionControls();
            _plugin.PersistImmersion();
        }

        #endregion

        #region Classic preset — dynamics / bounce / solo falloff tuning

        private void SyncClassicControls()
        {
            // Creates and stores defaults when Classic is null.
            var p = _plugin.Settings.Classic ?? (_plugin.Settings.Classic = ClassicParams.CreateDefault());
            // _syncingClassic makes ClassicSlider_Changed return for events raised while the three
            // sliders are set.
            _syncingClassic = true;
            Dial.SetRaw(ClassicDynamicsSlider, p.Dynamics);
            Dial.SetRaw(ClassicBounceSlider, p.Bounce);
            Dial.SetRaw(ClassicSoloSlider, p.SoloFalloff);
            _syncingClassic = false;
            UpdateClassicValueLabels();
        }

        private void ClassicSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingClassic) return;
            // Every change reads all three sliders back and pushes them to the engine at once,
            // whichever slider moved.
            var p = _plugin.Settings.Classic ?? (_plugin.Settings.Classic = ClassicParams.CreateDefault());
            p.Dynamics = Dial.Raw(ClassicDynamicsSlider);
            p.Bounce = Dial.Raw(ClassicBounceSlider);
            p.SoloFalloff = Dial.Raw(ClassicSoloSlider);
            UpdateClassicValueLabels();
            _plugin.SimuLight.SetClassicParams(p);
            // Stop then Start restarts _colorPersistTimer's countdown. During a drag the timer
            // fires only once the sliders have been still for a full interval, and nothing is
            // saved here directly.
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
        }

        private void UpdateClassicValueLabels()
        {
            Dial.Show(ClassicDynamicsValue, ClassicDynamicsSlider);
            Dial.Show(ClassicBounceValue, ClassicBounceSlider);
            Dial.Show(ClassicSoloValue, ClassicSoloSlider);
        }

        private void ClassicReset_Click(object sender, RoutedEventArgs e)
        {
            _plugin.Settings.Classic = ClassicParams.CreateDefault();
            // Reset pushes defaults to the engine before syncing, and persists immediately rather
            // than through the timer.
            _plugin.SimuLight.SetClassicParams(_plugin.Settings.Classic);
            SyncClassicControls();
            _plugin.PersistClassic();
        }

        #endregion

        #region Light Cast preset — spatial-field (directional ray-casting) source map

        private void SyncLightCastControls()
        {
            // Creates and stores defaults when LightCast is null.
            var p = _plugin.Settings.LightCast ?? (_plugin.Settings.LightCast = LightCastParams.CreateDefault());
            _syncingLightCast = true;
            LcFovSlider.Value = p.Fov;
            Dial.SetRaw(LcGainSlider, p.Gain);
            Dial.SetRaw(LcFloorSlider, p.AmbientFloor);
            Dial.SetRaw(LcSensitivitySlider, p.SourceSensitivity);
            Dial.SetRaw(LcThresholdSlider, p.SourceFloorMul);   // "Source threshold" = event-shape threshold knob
            Dial.SetRaw(LcSpreadSlider, p.Spread);
            Dial.SetRaw(LcCastSlider, p.CastIntensity);
            Dial.SetRaw(LcSweepSlider, p.SweepPersistence);
            Dial.SetRaw(LcSurroundSlider, p.Surround);
            Dial.SetRaw(LcBounceSlider, p.Bounce);
            Dial.SetRaw(LcDramaSlider, p.PhantomDrama);
            Dial.SetRaw(LcNightSlider, p.NightResponse);
            Dial.SetRaw(LcNightDarkenSlider, p.NightDarken);
            Dial.SetRaw(LcSaturationSlider, p.Saturation);
            Dial.SetRaw(LcBarFanSlider, p.BarFan);
            LcSourceCapSlider.Value = p.SourceCap;
            Dial.SetRaw(LcGrayscaleSlider, p.Grayscale);
            // The strict-local checkbox is set under the same flag, so LcStrictLocal_Changed also
            // returns during the sync.
            LcStrictLocalCheck.IsChecked = p.StrictLocal;
            _syncingLightCast = false;
            UpdateLightCastValueLabels();
        }

        private void LightCastSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingLightCast) return;
            var p = _plugin.Settings.LightCast ?? (_plugin.Settings.LightCast = LightCastParams.CreateDefault());
            // One handler serves every Light Cast slider and rewrites all fields from the
            // controls, whichever one moved.
            p.Fov = LcFovSlider.Value;
            p.Gain = Dial.Raw(LcGainSlider);
            p.AmbientFloor = Dial.Raw(LcFloorSlider);
            p.SourceSensitivity = Dial.Raw(LcSensitivitySlider);
            p.SourceFloorMul = Dial.Raw(LcThresholdSlider);
            p.Spread = Dial.Raw(LcSpreadSlider);
            p.CastIntensity = Dial.Raw(LcCastSlider);
            p.SweepPersistence = Dial.Raw(LcSweepSlider);
            p.Surround = Dial.Raw(LcSurroundSlider);
            p.Bounce = Dial.Raw(LcBounceSlider);
            p.PhantomDrama = Dial.Raw(LcDramaSlider);
            p.NightResponse = Dial.Raw(LcNightSlider);
            p.NightDarken = Dial.Raw(LcNightDarkenSlider);
            p.Saturation = Dial.Raw(LcSaturationSlider);
            p.BarFan = Dial.Raw(LcBarFanSlider);
            // Source cap is stored as a whole number. 7.5 rounds to 8 and 6.5 to 6, because
            // Math.Round defaults to rounding half to even.
            p.SourceCap = (int)Math.Round(LcSourceCapSlider.Value);
            p.Grayscale = Dial.Raw(LcGrayscaleSlider);
            UpdateLightCastValueLabels();
            _plugin.SimuLight.SetLightCastParams(p);
            // Only a bar-fan change above 0.01 rebuilds the layout. With a last value of 0.50,
            // moving to 0.505 keeps the layout, while 0.52 rebuilds it and becomes the new
            // reference.
            if (Math.Abs(p.BarFan - _lastBarFan) > 0.01)
            {
                _lastBarFan = p.BarFan;
                _plugin.UpdateImmersionLayout(log: true);
            }
            // Persistence is left to the restarted timer, as for the Classic sliders.
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
        }

        private void UpdateLightCastValueLabels()
        {
            // FOV and source cap show rounded integers; the other labels are formatted by
            // Dial.Show.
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

        private void LightCastReset_Click(object sender, RoutedEventArgs e)
        {
            _plugin.Settings.LightCast = LightCastParams.CreateDefault();
            _plugin.SimuLight.SetLightCastParams(_plugin.Settings.LightCast);
            // ApplyLayoutFov runs after the defaults are pushed, so the layout FOV replaces the
            // default FOV before the controls are synced.
            _plugin.ApplyLayoutFov();
            SyncLightCastControls();
            _plugin.PersistLightCast();
        }

        private void LcStrictLocal_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingLightCast) return;
            var p = _plugin.Settings.LightCast ?? (_plugin.Settings.LightCast = LightCastParams.CreateDefault());
            p.StrictLocal = LcStrictLocalCheck.IsChecked == true;
            _plugin.SimuLight.SetLightCastParams(p);
            // The checkbox is a discrete change, so it persists right away instead of through the
            // timer.
            _plugin.PersistLightCast();
        }

        // ----- Light Cast 2 (interior-light) tab handlers -----

        private void SyncLightCast2Controls()
        {
            var p = _plugin.Settings.LightCast2 ?? (_plugin.Settings.LightCast2 = LightCast2Params.CreateDefault());
            _syncingLightCast2 = true;
            Lc2FovSlider.Value = p.Fov;
            Dial.SetRaw(Lc2GainSlider, p.Gain);
            Dial.SetRaw(Lc2FloorSlider, p.AmbientFloor);
            Dial.SetRaw(Lc2SpreadSlider, p.Spread);
            Dial.SetRaw(Lc2ContrastSlider, p.Contrast);
            Dial.SetRaw(Lc2SurroundSlider, p.Surround);
            Dial.SetRaw(Lc2BounceSlider, p.Bounce);
            Dial.SetRaw(Lc2NightSlider, p.NightResponse);
            Dial.SetRaw(Lc2NightDarkenSlider, p.NightDarken);
            Dial.SetRaw(Lc2SaturationSlider, p.Saturation);
            Dial.SetRaw(Lc2BarFanSlider, p.BarFan);
            Dial.SetRaw(Lc2DarkGateSlider, p.DarkGate);
            Dial.SetRaw(Lc2GrayscaleSlider, p.Grayscale);
            // Lc2AutoLearnCheck is set under _syncingLightCast2 too, so Lc2AutoLearn_Click ignores
            // sync-time changes.
            Lc2AutoLearnCheck.IsChecked = _plugin.Settings.AutoLearnInterior;
            _syncingLightCast2 = false;
            UpdateLightCast2ValueLabels();
        }

        private void Lc2AutoLearn_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingLightCast2) return;
            // AutoLearnInterior lives at the Settings level, not inside the tuning, yet it is
            // saved through PersistLightCast2.
            _plugin.Settings.AutoLearnInterior = Lc2AutoLearnCheck.IsChecked == true;
            _plugin.PersistLightCast2();
        }

        private void LightCast2Slider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingLightCast2) return;
            var p = _plugin.Settings.LightCast2 ?? (_plugin.Settings.LightCast2 = LightCast2Params.CreateDefault());
            // Uses the same read-all pattern as the Light Cast handler. _lastBarFan is shared with
            // that handler and with SyncImmersionControls, so a bar-fan change is measured from
            // the last value any of them recorded.
            p.Fov = Lc2FovSlider.Value;
            p.Gain = Dial.Raw(Lc2GainSlider);
            p.AmbientFloor = Dial.Raw(Lc2FloorSlider);
            p.Spread = Dial.Raw(Lc2SpreadSlider);
            p.Contrast = Dial.Raw(Lc2ContrastSlider);
            p.Surround = Dial.Raw(Lc2SurroundSlider);
            p.Bounce = Dial.Raw(Lc2BounceSlider);
            p.NightResponse = Dial.Raw(Lc2NightSlider);
            p.NightDarken = Dial.Raw(Lc2NightDarkenSlider);
            p.Saturation = Dial.Raw(Lc2SaturationSlider);
            p.BarFan = Dial.Raw(Lc2BarFanSlider);
            p.DarkGate = Dial.Raw(Lc2DarkGateSlider);
            p.Grayscale = Dial.Raw(Lc2GrayscaleSlider);
            UpdateLightCast2ValueLabels();
            _plugin.SimuLight.SetLightCast2Params(p);
            if (Math.Abs(p.BarFan - _lastBarFan) > 0.01)
            {
                _lastBarFan = p.BarFan;
                _plugin.UpdateImmersionLayout(log: true);
            }
            _colorPersistTimer.Stop();
            _colorPersistTimer.Start();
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

        private void LightCast2Reset_Click(object sender, RoutedEventArgs e)
        {
            // Reset follows the same order as the other resets: defaults, engine push, layout FOV,
            // then sync and persist. Saved tunings are not touched.
            _plugin.Settings.LightCast2 = LightCast2Params.CreateDefault();
            _plugin.SimuLight.SetLightCast2Params(_plugin.Settings.LightCast2);
            _plugin.ApplyLayoutFov();
            SyncLightCast2Controls();
            _plugin.PersistLightCast2();
        }

        #endregion

        #region Light Cast 2 § Glass response (multiplicative attenuation mask)

        private void SyncGlassControls()
        {
            // Grid sizes below 1 are raised to 1, because WriteableBitmap rejects a zero width or
            // height.
            _glCols = Math.Max(1, _plugin.SimuLight.GlassGridCols);
            _glRows = Math.Max(1, _plugin.SimuLight.GlassGridRows);
            // The overlay uses one Bgra32 pixel per grid cell at 96 DPI. A new bitmap is created
            // on every sync so its size matches the current grid, and the image is pointed at it.
            _glassOverlayBmp = new WriteableBitmap(_glCols, _glRows, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            GlassOverlayImage.Source = _glassOverlayBmp;
            // Editing starts on the current game and car, following the live car.
            _glassFollowLive = true;
            _glassEditGame = _plugin.CurrentGame;
            _glassEditCar = _plugin.CurrentCar;
            // The brightness field is taken from the slider as it stands, not from settings.
            _glassBrightness = Dial.Raw(GlassBrightSlider);
            Dial.Show(GlassBrightValue, GlassBrightSlider);
            // The mask is loaded after the edit target is set, then the dropdowns and car label
            // are refreshed.
            LoadGlassMaskForCurrentCar();
            RefreshGlassProfileDropdowns();
            UpdateGlassCarLabel();
            PollCapturedFrame();   // show the current dashboard frame immediately, not after the next poll tick
        }

        private void LoadGlassMaskForCurrentCar()
        {
            // The target here is the plugin's current game and car, not the _glassEdit fields,
            // with null as the third argument.
            LoadGlassMaskForTarget(_plugin.CurrentGame, _plugin.CurrentCar, null);
        }

        #endregion
    }
}
