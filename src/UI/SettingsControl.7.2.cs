/*
 * Manages three parallel named-preset lists on the settings page: colour presets (colour,
 * immersion and AutoFx settings), LightCast tunings and LightCast 2.0 tunings. Each list is
 * indexed by its combo box, with the built-ins first and the user presets from the plugin settings
 * after them, so an index below the matching built-in count means a built-in. Name checks are
 * case-insensitive across built-ins and user presets. Applying clones the preset into the plugin
 * settings, pushes it to the SimuLight worker, re-applies the layout field of view, resyncs the
 * controls and persists. Saving, updating and deleting edit the user list, persist it, rebuild the
 * combo and reselect by name, while a syncing flag keeps the rebuild from re-running the selection
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RendaTro.Interop;
using SimHub.Plugins;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        // ---------------------------------------------------------------------
        // Named presets (Colour) — suggest names, apply, save, update, rename, delete
        // ---------------------------------------------------------------------

        // The name to pre-fill in the Name box for a new preset based on an existing one:
        // the base with any trailing " N" (a previous suggestion) stripped, then the next
        // number not already taken — "My preset" → "My preset 2" → "My preset 3" → …
        private void UpdatePresetNameSuggestion()
        {
            // Nothing happens while the name box is null, so the Update and Delete button states
            // are also left as they were.
            if (PresetNameBox == null) return;
            // A missing selection (-1) or an index past the list falls back to the base "My
            // preset", so the box shows "My preset 2" if that name is free.
            int sel = PresetCombo?.SelectedIndex ?? -1;
            string baseName = (sel >= 0 && sel < _allPresets.Count) ? _allPresets[sel].Name : "My preset";
            PresetNameBox.Text = SuggestPresetName(baseName);

            // Only user presets can be updated or deleted.
            bool isUserPreset = sel >= _builtInCount && sel < _allPresets.Count;
            if (PresetUpdateButton != null) PresetUpdateButton.IsEnabled = isUserPreset;
            if (PresetDeleteButton != null) PresetDeleteButton.IsEnabled = isUserPreset;
        }

        private bool PresetNameExists(string name)
        {
            // Built-ins are checked first, with BuiltIns() called on every check, so each
            // candidate tried by SuggestPresetName pays for that call.
            if (Preset.BuiltIns().Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))) return true;
            // The custom list can be null before any user preset exists, and then only the
            // built-in names count as taken.
            var custom = _plugin.Settings.CustomPresets;
            return custom != null && custom.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        // Next free "<base> N" (N ≥ 2): "My preset" → "My preset 2" → "My preset 3" → …
        private string SuggestPresetName(string baseName)
        {
            // Trimming keeps a trailing space from ending up as the last space, which would make
            // the number test below look at an empty tail.
            string b = (baseName ?? "My preset").Trim();
            int start = 2;
            int sp = b.LastIndexOf(' ');
            // A trailing integer is peeled off and counting resumes after it: "Dusk 3" gives sp =
            // 4, n = 3, base "Dusk", start 4, so "Dusk 4" is tried first. A name with no space (sp
            // = -1) keeps start 2. int.TryParse also accepts a sign, so "Test -1" gives start 0.
            if (sp > 0 && int.TryParse(b.Substring(sp + 1), out int n))
            {
                b = b.Substring(0, sp);
                start = n + 1;
            }
            // At most 1000 consecutive numbers are tried; if all are taken the "<base> copy"
            // fallback is returned without checking it, and PresetSave_Click still rejects it
            // later if it already exists.
            for (int k = start; k < start + 1000; k++)
            {
                string cand = b + " " + k;
                if (!PresetNameExists(cand)) return cand;
            }
            return b + " copy";
        }

        /// <summary>
        /// The preset is applied by name rather than by index, so ApplyPresetNamed looks it up
        /// again through the plugin.
        /// </summary>
        private void PresetApply_Click(object sender, RoutedEventArgs e)
        {
            int sel = PresetCombo.SelectedIndex;
            if (sel < 0 || sel >= _allPresets.Count) { PresetHint.Text = "Pick a preset to apply."; return; }
            ApplyPresetNamed(_allPresets[sel].Name);
        }

        // Applies the named preset by copying it into the plugin's settings (clone, so
        // manual edits never touch the preset) and pushing it to the worker.
        // Returns false if the preset no longer exists.
        private bool ApplyPresetNamed(string name)
        {
            // Lookup goes through the plugin by name; null means the preset has gone since the
            // list was built, and nothing is changed.
            Preset p = _plugin.FindPresetByName(name);
            if (p == null) return false;
            // A null part of the preset is replaced by defaults, and cloning keeps later slider
            // edits to Settings from changing the preset object.
            _plugin.Settings.Color = (p.Color ?? ColorParams.CreateDefault()).Clone();
            _plugin.Settings.Immersion = (p.Immersion ?? ImmersionParams.CreateDefault()).Clone();
            // The worker is given the same objects that are now held in Settings, after both have
            // been replaced.
            _plugin.SimuLight.SetColorParams(_plugin.Settings.Color);
            _plugin.SimuLight.SetImmersionParams(_plugin.Settings.Immersion);
            // The field of view is re-applied after the preset's parameters are in place; its
            // result only picks which hint text is shown.
            bool kept = _plugin.ApplyLayoutFov();
            // The preset's AutoFx is handed to the plugin here rather than cloned into Settings
            // like the colour and immersion parts.
            _plugin.ApplyAutoFxLook(p.AutoFx);
            // All control groups are resynced from the new settings so the sliders show the
            // applied values.
            SyncColorControls();
            SyncImmersionControls();
            SyncAutoFxControls();
            SyncEssentialsFromRaw();
            SyncTourEssFromEss();
            // Mark the preset as active before persisting.
            _plugin.Settings.ActivePresetName = p.Name;
            // The name is recorded as last shown together with the active-preset setting, so both
            // hold the same value.
            _lastActiveShown = p.Name;
            _plugin.PersistColor();
            // The plugin is told the preset was picked by hand, with "settings page" as the
            // source.
            _plugin.NoteManualPreset(p.Name, "settings page");
            if (PresetHint != null)
                PresetHint.Text = kept
                    ? "Applied preset “" + p.Name + "” (Field of view kept calibrated to your screen layout)."
                    : "Applied preset “" + p.Name + "”.";
            // The combo is moved to the applied preset when the method was called by name and the
            // selection differs; a preset missing from _allPresets (idx -1) leaves it alone.
            int idx = _allPresets.FindIndex(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0 && PresetCombo != null && PresetCombo.SelectedIndex != idx)
            {
                // The flag is raised around the index change, the same guard the LightCast
                // handlers check, and the name suggestion is then refreshed once by hand.
                _syncingPresets = true;
                PresetCombo.SelectedIndex = idx;
                _syncingPresets = false;
                UpdatePresetNameSuggestion();
            }
            // Returns true only when a preset of that name was found and applied.
            return true;
        }

        // Overwrites the selected user preset with the current settings.
        private void PresetUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Three outcomes: no valid selection, a built-in, or a user preset that is overwritten
            // with the current settings.
            int sel = PresetCombo.SelectedIndex;
            if (sel < 0 || sel >= _allPresets.Count)
            {
                PresetHint.Text = "Pick a custom preset to save changes into.";
                return;
            }
            if (sel < _builtInCount)
            {
                PresetHint.Text = "Built-in presets can't be changed — use “Save current as…” to make your own.";
                return;
            }
            string name = _allPresets[sel].Name;
            // The stored preset is looked up again by name in the settings list, so the overwrite
            // lands on the object that gets persisted, not only on the combo's entry.
            Preset p = _plugin.Settings.CustomPresets?.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (p == null) { PresetHint.Text = "Couldn't find that preset to update."; return; }
            // Unlike applying, updating also stores AutoFx, taken from Settings.AutoFx, with every
            // part cloned so later edits leave the preset unchanged.
            p.Color = (_plugin.Settings.Color ?? ColorParams.CreateDefault()).Clone();
            p.Immersion = (_plugin.Settings.Immersion ?? ImmersionParams.CreateDefault()).Clone();
            p.AutoFx = (_plugin.Settings.AutoFx ?? AutoFxParams.CreateDefault()).Clone();
            _plugin.PersistPresets();
            // The combo is rebuilt after persisting and then reselected by name, because the
            // rebuild can shift indices.
            RefreshPresetCombo();
            int idx = _allPresets.FindIndex(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) PresetCombo.SelectedIndex = idx;
            PresetHint.Text = "Saved current settings into preset “" + name + "”.";
        }

        // Adds a new user preset from the current settings under the typed name. If the name is
        // already taken (by a built-in or a user preset) a free variant is suggested in the box
        // instead — the user can edit it and hit Save again — so nothing overwrites an existing
        // preset by accident.
        private void PresetSave_Click(object sender, RoutedEventArgs e)
        {
            // A null box text counts as empty and surrounding spaces are dropped, so "  Dusk " is
            // saved as "Dusk".
            string name = (PresetNameBox.Text ?? string.Empty).Trim();
            // An empty name saves nothing; the box gets a free "My preset N" and the user must
            // press Save again.
            if (name.Length == 0) { PresetNameBox.Text = SuggestPresetName("My preset"); PresetHint.Text = "Give the preset a name (a suggestion is filled in), then Save."; return; }
            // A taken name also saves nothing: "Dusk" with "Dusk" taken puts "Dusk 2" (or the next
            // free number) in the box, selected so typing replaces it.
            if (PresetNameExists(name))
            {
                string suggestion = SuggestPresetName(name);
                PresetNameBox.Text = suggestion;
                PresetNameBox.SelectAll();
                PresetHint.Text = "A preset named “" + name + "” already exists — saving as “" + suggestion + "” instead (edit if you like, then Save).";
                return;
            }
            // A new preset is built from clones of the current settings, with defaults for any
            // null part.
            var p = new Preset
            {
                Name = name,
                Color = (_plugin.Settings.Color ?? ColorParams.CreateDefault()).Clone(),
                Immersion = (_plugin.Settings.Immersion ?? ImmersionParams.CreateDefault()).Clone(),
                AutoFx = (_plugin.Settings.AutoFx ?? AutoFxParams.CreateDefault()).Clone()
            };
            // The user list is created on first save, since it can be null until then.
            if (_plugin.Settings.CustomPresets == null) _plugin.Settings.CustomPresets = new List<Preset>();
            _plugin.Settings.CustomPresets.Add(p);
            _plugin.PersistPresets();
            RefreshPresetCombo();
            // The new preset's index is looked up by name after the rebuild; user presets follow
            // the built-ins.
            int idx = _allPresets.FindIndex(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) PresetCombo.SelectedIndex = idx;
            PresetHint.Text = "Saved preset “" + name + "”.";
        }

        // Renames the selected user preset in place (the name box must hold the new name).
        // The active preset and day/night automation follow the new name.
        private void PresetRename_Click(object sender, RoutedEventArgs e)
        {
            // Renaming needs a selected user preset and a different name typed into the box.
            int sel = PresetCombo.SelectedIndex;
            if (sel < 0 || sel >= _allPresets.Count) { PresetHint.Text = "Pick the preset to rename, type its new name, then Rename."; return; }
            if (sel < _builtInCount) { PresetHint.Text = "Built-in presets can't be renamed — “Save current as…” makes your own copy."; return; }
            string oldName = _allPresets[sel].Name;
            string newName = (PresetNameBox.Text ?? string.Empty).Trim();
            // The ordinal compare treats only an exact match as "unchanged", so a change of case
            // alone ("dusk" to "Dusk") counts as a real rename.
            if (newName.Length == 0 || string.Equals(newName, oldName, StringComparison.Ordinal))
            {
                // An empty or unchanged name puts the current name back into the box, selected,
                // and renames nothing.
                PresetNameBox.Text = oldName;        // show the current name again (cursor = rename)
                PresetNameBox.SelectAll();
                PresetHint.Text = "Type the new name in the box, then Rename.";
                return;
            }
            // The existence check is skipped for a case-only rename, because PresetNameExists
            // would match the preset itself and block it.
            if (!string.Equals(newName, oldName, StringComparison.OrdinalIgnoreCase) && PresetNameExists(newName))
            {
                PresetHint.Text = "A preset named “" + newName + "” already exists — pick another name.";
                return;
            }
            // The plugin does the rename; false means no preset of the old name was found, and the
            // UI is left unchanged.
            if (!_plugin.RenamePreset(oldName, newName)) { PresetHint.Text = "Couldn't find that preset to rename."; return; }
            RefreshPresetCombo();
            // Active-preset UI is resynced after the rebuild so it shows the new name.
            SyncActivePresetUi();
            int idx = _allPresets.FindIndex(x => string.Equals(x.Name, newName, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) PresetCombo.SelectedIndex = idx;
            PresetHint.Text = "Renamed “" + oldName + "” → “" + newName + "” — the active preset and day/night automation follow.";
        }

        // Deletes the selected user preset.
        private void PresetDelete_Click(object sender, RoutedEventArgs e)
        {
            // Only a selected user preset can be deleted; built-ins are refused by index.
            int sel = PresetCombo.SelectedIndex;
            if (sel < 0 || sel >= _allPresets.Count) { PresetHint.Text = "Pick a preset to delete."; return; }
            if (sel < _builtInCount) { PresetHint.Text = "Built-in presets can't be deleted."; return; }
            string name = _allPresets[sel].Name;
            // Every user preset matching the name case-insensitively is removed; a null list skips
            // removal, but the presets are still persisted and the combo rebuilt.
            _plugin.Settings.CustomPresets?.RemoveAll(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            _plugin.PersistPresets();
            RefreshPresetCombo();
            PresetHint.Text = "Deleted preset “" + name + "”.";
        }

        // ---------------------------------------------------------------------
        // LightCast (1.0) — named presets + per-car memory.
        // ---------------------------------------------------------------------

        // Refresh the LightCast preset list (built-ins + user-defined) and try to keep
        // the current selection by name. User presets get a "(custom)" suffix; built-ins
        // can be neither updated nor deleted. (Parallel of RefreshLc2PresetCombo.)
        private void RefreshLcPresetCombo()
        {
            // Nothing is done before the combo exists; the previous name is read first because the
            // index refers to the old list.
            if (LcPresetCombo == null) return;
            string prevName = (LcPresetCombo.SelectedIndex >= 0 && LcPresetCombo.SelectedIndex < _allLcPresets.Count)
                ? _allLcPresets[LcPresetCombo.SelectedIndex].Name : null;
            // Clearing and refilling the items changes the selection, and this flag makes
            // LcPresetCombo_SelectionChanged ignore those changes.
            _syncingLcPresets = true;
            var builtIns = LightCastPreset.BuiltIns();
            _lcBuiltInCount = builtIns.Count;
            // A new combined list is built each time: built-ins first, then the user tunings, so
            // _lcBuiltInCount marks where the custom entries begin.
            _allLcPresets = new List<LightCastPreset>(builtIns);
            // A null user list adds nothing.
            _allLcPresets.AddRange(_plugin.Settings.CustomLightCastPresets ?? new List<LightCastPreset>());

            LcPresetCombo.Items.Clear();
            for (int k = 0; k < _allLcPresets.Count; k++)
            {
                bool isUserPreset = k >= _lcBuiltInCount;
                // User entries show the "(custom)" suffix only in the combo; the stored names have
                // none.
                LcPresetCombo.Items.Add(new ComboBoxItem
                {
                    Content = isUserPreset ? _allLcPresets[k].Name + "  (custom)" : _allLcPresets[k].Name
                });
            }
            // With no previous selection prevName is null, no name matches, and the first entry (a
            // built-in, if any) is selected.
            int newIdx = _allLcPresets.FindIndex(p => string.Equals(p.Name, prevName, StringComparison.OrdinalIgnoreCase));
            LcPresetCombo.SelectedIndex = newIdx >= 0 ? newIdx : 0;
            _syncingLcPresets = false;
            // The suggestion is refreshed once, after the flag is cleared, so the buttons match
            // the final selection.
            UpdateLcPresetNameSuggestion();
        }

        private void LcPresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the selection events fired during a rebuild.
            if (_syncingLcPresets) return;
            UpdateLcPresetNameSuggestion();
        }

        private void UpdateLcPresetNameSuggestion()
        {
            // Works like UpdatePresetNameSuggestion, with "My tuning" as the fallback base and the
            // LightCast lists and counts.
            if (LcPresetNameBox == null) return;
            int sel = LcPresetCombo?.SelectedIndex ?? -1;
            string baseName = (sel >= 0 && sel < _allLcPresets.Count) ? _allLcPresets[sel].Name : "My tuning";
            LcPresetNameBox.Text = SuggestLcPresetName(baseName);

            // Only user tunings can be updated or deleted.
            bool isUserPreset = sel >= _lcBuiltInCount && sel < _allLcPresets.Count;
            if (LcPresetUpdateButton != null) LcPresetUpdateButton.IsEnabled = isUserPreset;
            if (LcPresetDeleteButton != null) LcPresetDeleteButton.IsEnabled = isUserPreset;
        }

        private bool LcPresetNameExists(string name)
        {
            // Same case-insensitive test as PresetNameExists, over the LightCast built-ins and the
            // user tunings.
            if (LightCastPreset.BuiltIns().Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))) return true;
            var custom = _plugin.Settings.CustomLightCastPresets;
            return custom != null && custom.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        // Next free "<base> N" (N ≥ 2): "My tuning" → "My tuning 2" → "My tuning 3" → …
        private string SuggestLcPresetName(string baseName)
        {
            // Same numbering as SuggestPresetName: "Wet 2" with "Wet 3" taken gives "Wet 4"; after
            // 1000 taken numbers it returns "<base> copy" unchecked.
            string b = (baseName ?? "My tuning").Trim();
            int start = 2;
            int sp = b.LastIndexOf(' ');
            if (sp > 0 && int.TryParse(b.Substring(sp + 1), out int n))
            {
                b = b.Substring(0, sp);
                start = n + 1;
            }
            for (int k = start; k < start + 1000; k++)
            {
                string cand = b + " " + k;
                if (!LcPresetNameExists(cand)) return cand;
            }
            return b + " copy";
        }

        /// <summary>
        /// Unlike the colour presets, the list entry is applied directly without a lookup by name,
        /// and no active preset name is recorded.
        /// </summary>
        private void LcPresetApply_Click(object sender, RoutedEventArgs e)
        {
            int sel = LcPresetCombo.SelectedIndex;
            if (sel < 0 || sel >= _allLcPresets.Count) { LcPresetHint.Text = "Pick a tuning to apply."; return; }
            var preset = _allLcPresets[sel];
            // A null tuning falls back to defaults, and the clone keeps slider edits out of the
            // stored preset.
            _plugin.Settings.LightCast = (preset.LightCast ?? LightCastParams.CreateDefault()).Clone();
            _plugin.SimuLight.SetLightCastParams(_plugin.Settings.LightCast);
            // The field of view is re-applied after the worker has the new parameters; its result
            // only picks the hint text.
            bool kept = _plugin.ApplyLayoutFov();
            SyncLightCastControls();
            // Persisting comes last, after the controls show the new values.
            _plugin.PersistLightCast();
            LcPresetHint.Text = kept
                ? "Applied tuning “" + preset.Name + "” (Field of view kept calibrated to your screen layout)."
                : "Applied tuning “" + preset.Name + "”.";
        }

        /// <summary>
        /// Same guards as PresetUpdate_Click, returning early for a missing selection or a
        /// built-in.
        /// </summary>
        private void LcPresetUpdate_Click(object sender, RoutedEventArgs e)
        {
            int sel = LcPresetCombo.SelectedIndex;
            if (sel < 0 || sel >= _allLcPresets.Count)
            {
                LcPresetHint.Text = "Pick a custom tuning to save changes into.";
                return;
            }
            if (sel < _lcBuiltInCount)
            {
                LcPresetHint.Text = "Built-in tunings can't be changed — use “Save current as…” to make your own.";
                return;
            }
            string name = _allLcPresets[sel].Name;
            // The tuning is found again by name in the settings list so the stored object gets the
            // new values.
            var preset = _plugin.Settings.CustomLightCastPresets?.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (preset == null) { LcPresetHint.Text = "Couldn't find that tuning to update."; return; }
            // Only the LightCast parameters are stored, cloned from the current settings; the user
            // list is then saved through PersistLightCast.
            preset.LightCast = (_plugin.Settings.LightCast ?? LightCastParams.CreateDefault()).Clone();
            _plugin.PersistLightCast();
            RefreshLcPresetCombo();
            int idx = _allLcPresets.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) LcPresetCombo.SelectedIndex = idx;
            LcPresetHint.Text = "Saved current sliders into tuning “" + name + "”.";
        }

        // Adds a new user tuning from the current LightCast settings under the typed
        // name. If the name is already taken (built-in or user), a free variant is
        // suggested in the box. (Parallel of PresetSave_Click.)
        private void LcPresetSave_Click(object sender, RoutedEventArgs e)
        {
            // Works like PresetSave_Click: an empty name fills in "My tuning N", and a taken name
            // fills in a free variant, without saving.
            string name = (LcPresetNameBox.Text ?? string.Empty).Trim();
            if (name.Length == 0) { LcPresetNameBox.Text = SuggestLcPresetName("My tuning"); LcPresetHint.Text = "Give the tuning a name (a suggestion is filled in), then Save."; return; }
            if (LcPresetNameExists(name))
            {
                string suggestion = SuggestLcPresetName(name);
                LcPresetNameBox.Text = suggestion;
                LcPresetNameBox.SelectAll();
                LcPresetHint.Text = "A tuning named “" + name + "” already exists — saving as “" + suggestion + "” instead (edit if you like, then Save).";
                return;
            }
            // The saved tuning holds a clone, so later slider moves don't change it.
            var p = new LightCastPreset
            {
                Name = name,
                LightCast = (_plugin.Settings.LightCast ?? LightCastParams.CreateDefault()).Clone()
            };
            // The user list is created on first save.
            if (_plugin.Settings.CustomLightCastPresets == null) _plugin.Settings.CustomLightCastPresets = new List<LightCastPreset>();
            _plugin.Settings.CustomLightCastPresets.Add(p);
            _plugin.PersistLightCast();
            RefreshLcPresetCombo();
            // The new tuning is reselected by name after the rebuild.
            int idx = _allLcPresets.FindIndex(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) LcPresetCombo.SelectedIndex = idx;
            LcPresetHint.Text = "Saved tuning “" + name + "”.";
        }

        private void LcPresetDelete_Click(object sender, RoutedEventArgs e)
        {
            // Built-ins are refused by index; a user tuning is removed by case-insensitive name.
            int sel = LcPresetCombo.SelectedIndex;
            if (sel < 0 || sel >= _allLcPresets.Count) { LcPresetHint.Text = "Pick a tuning to delete."; return; }
            if (sel < _lcBuiltInCount) { LcPresetHint.Text = "Built-in tunings can't be deleted."; return; }
            string name = _allLcPresets[sel].Name;
            // Every matching user tuning is removed; a null list skips removal, but persisting and
            // rebuilding still run.
            _plugin.Settings.CustomLightCastPresets?.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            _plugin.PersistLightCast();
            // After the rebuild the deleted name no longer matches, so the selection falls back to
            // index 0.
            RefreshLcPresetCombo();
            LcPresetHint.Text = "Deleted tuning “" + name + "”.";
        }

        // Per-car LightCast — save the current tuning as the current car's own, or
        // clear it. Auto-loaded for that car once saved.
        private void LcSaveForCar_Click(object sender, RoutedEventArgs e)
        {
            // A car must be known; only the car is checked, and the game is passed as it stands.
            if (string.IsNullOrEmpty(_plugin.CurrentCar))
            {
                LcPresetHint.Text = "No car detected yet — get into a car to link a tuning to it.";
                return;
            }
            // The current tuning, or defaults when it is null, is stored under the game and car
            // pair.
            _plugin.SaveVehicleLightCast(_plugin.CurrentGame, _plugin.CurrentCar, _plugin.Settings.LightCast ?? LightCastParams.CreateDefault());
            LcPresetHint.Text = "Saved this tuning for " + _plugin.CurrentCar + ". It will auto-load for this car.";
        }

        private void LcClearForCar_Click(object sender, RoutedEventArgs e)
        {
            // Clearing also needs a known car.
            if (string.IsNullOrEmpty(_plugin.CurrentCar)) { LcPresetHint.Text = "No car detected yet."; return; }
            // Checked first so a car with nothing saved gets its own message and no clear call.
            if (!_plugin.HasVehicleLightCast(_plugin.CurrentGame, _plugin.CurrentCar))
            {
                LcPresetHint.Text = _plugin.CurrentCar + " has no per-car tuning saved.";
                return;
            }
            // Only the stored entry for this game and car is removed; Settings.LightCast stays as
            // it is.
            _plugin.ClearVehicleLightCast(_plugin.CurrentGame, _plugin.CurrentCar);
            LcPresetHint.Text = "Cleared " + _plugin.CurrentCar + "'s per-car tuning (current tuning stays in use).";
        }

        // ---------------------------------------------------------------------
        // LightCast 2.0 — named presets (parallel of the LightCast 1.0 block above).
        // ---------------------------------------------------------------------

        // Refresh the LightCast 2.0 preset list (built-ins + user-defined) and try to
        // keep the current selection by name. User presets get a "(custom)" suffix;
        // built-ins can be neither updated nor deleted. (Parallel of RefreshLcPresetCombo.)
        private void RefreshLc2PresetCombo()
        {
            // Same rebuild as RefreshLcPresetCombo over the LightCast 2.0 lists, guarded by
            // _syncingLc2Presets; with no match it falls back to index 0.
            if (Lc2PresetCombo == null) return;
            string prevName = (Lc2PresetCombo.SelectedIndex >= 0 && Lc2PresetCombo.SelectedIndex < _allLc2Presets.Count)
                ? _allLc2Presets[Lc2PresetCombo.SelectedIndex].Name : null;
            _syncingLc2Presets = true;
            var builtIns = LightCast2Preset.BuiltIns();
            _lc2BuiltInCount = builtIns.Count;
            // A new list with built-ins first and the user tunings after them; a null user list
            // adds nothing.
            _allLc2Presets = new List<LightCast2Preset>(builtIns);
            _allLc2Presets.AddRange(_plugin.Settings.CustomLightCast2Presets ?? new List<LightCast2Preset>());

            Lc2PresetCombo.Items.Clear();
            for (int k = 0; k < _allLc2Presets.Count; k++)
            {
                bool isUserPreset = k >= _lc2BuiltInCount;
                Lc2PresetCombo.Items.Add(new ComboBoxItem
                {
                    Content = isUserPreset ? _allLc2Presets[k].Name + "  (custom)" : _allLc2Presets[k].Name
                });
            }
            int newIdx = _allLc2Presets.FindIndex(p => string.Equals(p.Name, prevName, StringComparison.OrdinalIgnoreCase));
            Lc2PresetCombo.SelectedIndex = newIdx >= 0 ? newIdx : 0;
            _syncingLc2Presets = false;
            UpdateLc2PresetNameSuggestion();
        }

        /// <summary>
        /// Skips the selection events fired while the 2.0 combo is rebuilt.
        /// </summary>
        private void Lc2PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingLc2Presets) return;
            UpdateLc2PresetNameSuggestion();
        }

        private void UpdateLc2PresetNameSuggestion()
        {
            // Same as the 1.0 version: fallback base "My tuning", and the buttons are enabled only
            // for a user tuning.
            if (Lc2PresetNameBox == null) return;
            int sel = Lc2PresetCombo?.SelectedIndex ?? -1;
            string baseName = (sel >= 0 && sel < _allLc2Presets.Count) ? _allLc2Presets[sel].Name : "My tuning";
            Lc2PresetNameBox.Text = SuggestLc2PresetName(baseName);

            // Only user tunings can be updated or deleted.
            bool isUserPreset = sel >= _lc2BuiltInCount && sel < _allLc2Presets.Count;
            if (Lc2PresetUpdateButton != null) Lc2PresetUpdateButton.IsEnabled = isUserPreset;
            if (Lc2PresetDeleteButton != null) Lc2PresetDeleteButton.IsEnabled = isUserPreset;
        }

        private bool Lc2PresetNameExists(string name)
        {
            // Same case-insensitive test over the 2.0 built-ins and user tunings.
            if (LightCast2Preset.BuiltIns().Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))) return true;
            var custom = _plugin.Settings.CustomLightCast2Presets;
            return custom != null && custom.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        // Next free "<base> N" (N ≥ 2): "My tuning" → "My tuning 2" → "My tuning 3" → …
        private string SuggestLc2PresetName(string baseName)
        {
            // Same numbering as SuggestLcPresetName, checking names against the 2.0 lists.
            string b = (baseName ?? "My tuning").Trim();
            int start = 2;
            int sp = b.LastIndexOf(' ');
            if (sp > 0 && int.TryParse(b.Substring(sp + 1), out int n))
            {
                b = b.Substring(0, sp);
                start = n + 1;
            }
            for (int k = start; k < start + 1000; k++)
            {
                string cand = b + " " + k;
                if (!Lc2PresetNameExists(cand)) return cand;
            }
            return b + " copy";
        }

        /// <summary>
        /// Applies the selected 2.0 entry directly: clone into Settings.LightCast2, push it to the
        /// worker, re-apply the field of view, sync the controls, then persist.
        /// </summary>
        private void Lc2PresetApply_Click(object sender, RoutedEventArgs e)
        {
            int sel = Lc2PresetCombo.SelectedIndex;
            if (sel < 0 || sel >= _allLc2Presets.Count) { Lc2PresetHint.Text = "Pick a tuning to apply."; return; }
            var preset = _allLc2Presets[sel];
            _plugin.Settings.LightCast2 = (preset.LightCast2 ?? LightCast2Params.CreateDefault()).Clone();
            _plugin.SimuLight.SetLightCast2Params(_plugin.Settings.LightCast2);
            bool kept = _plugin.ApplyLayoutFov();
            SyncLightCast2Controls();
            _plugin.PersistLightCast2();
            Lc2PresetHint.Text = kept
                ? "Applied tuning “" + preset.Name + "” (Field of view kept calibrated to your screen layout)."
                : "Applied tuning “" + preset.Name + "”.";
        }

        /// <summary>
        /// Same flow as LcPresetUpdate_Click: refuse a missing selection or a built-in, find the
        /// stored tuning by name, overwrite it with a clone, persist, rebuild and reselect by name.
        /// </summary>
        private void Lc2PresetUpdate_Click(object sender, RoutedEventArgs e)
        {
            int sel = Lc2PresetCombo.SelectedIndex;
            if (sel < 0 || sel >= _allLc2Presets.Count)
            {
                Lc2PresetHint.Text = "Pick a custom tuning to save changes into.";
                return;
            }
            if (sel < _lc2BuiltInCount)
            {
                Lc2PresetHint.Text = "Built-in tunings can't be changed — use “Save current as…” to make your own.";
                return;
            }
            string name = _allLc2Presets[sel].Name;
            // A null 2.0 user list or a missing name gives null, and the hint then reports that
            // the tuning could not be found.
            var preset = _plugin.Settings.CustomLightCast2Presets?.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (preset == null) { Lc2PresetHint.Text = "Couldn't find that tuning to update."; return; }
            preset.LightCast2 = (_plugin.Settings.LightCast2 ?? LightCast2Params.CreateDefault()).Clone();
            _plugin.PersistLightCast2();
            RefreshLc2PresetCombo();
            int idx = _allLc2Presets.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) Lc2PresetCombo.SelectedIndex = idx;
            Lc2PresetHint.Text = "Saved current sliders into tuning “" + name + "”.";
        }
    }
}
