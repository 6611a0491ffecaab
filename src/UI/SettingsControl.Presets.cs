/*
 * Drives the preset part of the settings page: colour presets (apply, save, update, rename,
 * delete), day/night preset slots with clock-time boundaries, and light-cast and extra-light
 * tuning presets with a per-car link. Each dropdown mirrors a list (_allPresets, _allLcPresets,
 * _allLc2Presets) whose first built-in-count entries are built-ins and the rest are the user's
 * customs. A combo's SelectedIndex therefore doubles as an index into that list and decides
 * whether editing is allowed. Handlers change _plugin.Settings, call the matching Persist or Save
 * method, rebuild the list and reselect by case-insensitive name, because a rebuild can shift
 * indices. The _syncing* flags are set around programmatic control changes so the change handlers
 * ignore them and write nothing back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RendaTro.Interop;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        /// Keep the "active" preset readout in sync with whatever the plugin is
        /// actually using right now — this read-only info line doesn't live inside any
        /// other bound control (unlike the sliders below it), so it would otherwise go
        /// stale the instant another control changes the settings. Cheap no-op whenever
        /// nothing changed, so it's fine to call from multiple places (load, preset
        /// apply, telemetry UI refresh).
        private void SyncActivePresetUi()
        {
            // The LookFX list is rebuilt only when it actually changed, so this is
            // cheap to call on every UI refresh tick.
            RebuildLookPresetsIfChanged();

            // Nothing else here is cheap/readable enough to sync on every UI tick (it's
            // called from the telemetry-poll loop, not just on preset-apply), so bail
            // out as soon as the readout already matches the current active preset.
            if (PresetCombo == null || PresetHint == null) return;
            // _lastActiveShown holds the name last written to the readout. The case-insensitive
            // compare also treats null against null as equal, so a repeated "no preset" state, or
            // the same name in other casing, returns here.
            var active = _plugin.Settings.ActivePresetName;
            if (string.Equals(active, _lastActiveShown, StringComparison.OrdinalIgnoreCase)) return;
            _lastActiveShown = active;

            // A name that isn't in _allPresets, such as a custom deleted after it was applied,
            // still gets the "Active:" hint but leaves the combo selection as it was.
            if (!string.IsNullOrEmpty(active))
            {
                int idx = _allPresets.FindIndex(p => string.Equals(p.Name, active, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                {
                    // The flag makes PresetCombo_SelectionChanged ignore this programmatic change,
                    // and the name suggestion is then refreshed once explicitly below.
                    _syncingPresets = true;
                    PresetCombo.SelectedIndex = idx;
                    _syncingPresets = false;
                    UpdatePresetNameSuggestion();
                }
                PresetHint.Text = "Active: “" + active + "”.";
            }
            else
            {
                PresetHint.Text = "Active: your own hand-tuned settings (no preset).";
            }
        }
        /// <summary>
        /// Clears the active-preset name so the readout switches to the hand-tuned text. Once the
        /// name is null, further calls return at once.
        /// </summary>
        private void MarkPresetEdited()
        {
            if (_plugin.Settings.ActivePresetName == null) return;
            _plugin.Settings.ActivePresetName = null;
            SyncActivePresetUi();
        }

        // ---- Day/night presets ----
        private void RefreshDayNightCombos()
        {
            if (DayPresetCombo == null || NightPresetCombo == null) return;
            // _syncingDayNight stays set while the combos, toggle and clock boxes are filled, so
            // DayNight_Changed and DayNightClock_Changed return early instead of saving
            // half-filled values.
            _syncingDayNight = true;
            FillDayNightCombo(DayPresetCombo, _plugin.Settings.DayPresetName);
            FillDayNightCombo(NightPresetCombo, _plugin.Settings.NightPresetName);
            if (DayNightToggle != null) DayNightToggle.IsChecked = _plugin.Settings.DayNightPresetsEnabled;
            if (DayNightNightStartBox != null && DayNightDayStartBox != null)
            {
                // Stored minutes are shown normalised as HH:mm by DayNightClockText.
                DayNightNightStartBox.Text = DayNightClockText(_plugin.Settings.DayNightNightStartMinutes);
                DayNightDayStartBox.Text = DayNightClockText(_plugin.Settings.DayNightDayStartMinutes);
            }
            _syncingDayNight = false;
            UpdateDayNightStatus();
        }

        /// Clock-time schedule fields. "21:30" (or "21.30"/"21h30"/"2130")
        /// → minutes since midnight; anything unparseable returns null so the caller
        /// leaves the setting untouched.
        private static string DayNightClockText(int minutes)
        {
            // Formats minutes since midnight as HH:mm after folding any integer into 0–1439. For
            // example, -30 becomes 1410 and shows "23:30", and 1500 becomes 60 and shows "01:00".
            minutes = ((minutes % 1440) + 1440) % 1440;
            return string.Format("{0:00}:{1:00}", minutes / 60, minutes % 60);
        }
        /// <summary>
        /// Returns minutes since midnight or null. Dots and lowercase h become colons, so "21.30"
        /// and "21h30" read as 21:30, which is 1290. A bare number of three or more digits splits
        /// as hhmm ("930" gives 570), and a shorter one is whole hours ("7" gives 420). Other part
        /// counts, a non-numeric or empty part (as in "7h"), hours over 24 or minutes over 59 give
        /// null.
        /// </summary>
        private static int? DayNightParseClock(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Trim().Replace('.', ':').Replace('h', ':');
            var parts = text.Split(':');
            int hh, mm = 0;
            if (parts.Length == 1)
            {
                int n;
                if (!int.TryParse(parts[0], out n)) return null;
                if (parts[0].Length >= 3) { hh = n / 100; mm = n % 100; } else hh = n;
            }
            else if (parts.Length == 2)
            {
                if (!int.TryParse(parts[0], out hh) || !int.TryParse(parts[1], out mm)) return null;
            }
            else return null;
            if (hh < 0 || hh > 24 || mm < 0 || mm > 59) return null;
            return (hh * 60 + mm) % 1440;   // 24:00 wraps to midnight
        }
        private void DayNightClock_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits the clock boxes at once, without waiting for focus to leave. Setting
            // Handled stops the key from being processed further.
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                DayNightClock_Changed(sender, e);
                e.Handled = true;
            }
        }
        private void DayNightClock_Changed(object sender, RoutedEventArgs e)
        {
            // Both boxes are read and stored together, so committing either box also picks up a
            // pending edit in the other.
            if (_syncingDayNight || DayNightNightStartBox == null || DayNightDayStartBox == null) return;
            var s = _plugin.Settings;
            int? night = DayNightParseClock(DayNightNightStartBox.Text);
            int? day = DayNightParseClock(DayNightDayStartBox.Text);
            // An unreadable box leaves its stored minutes unchanged, and the settings are still
            // saved.
            if (night.HasValue) s.DayNightNightStartMinutes = night.Value;
            if (day.HasValue) s.DayNightDayStartMinutes = day.Value;
            _plugin.SaveSettings();
            // Normalise the display (and put back what couldn't be read).
            _syncingDayNight = true;
            DayNightNightStartBox.Text = DayNightClockText(s.DayNightNightStartMinutes);
            DayNightDayStartBox.Text = DayNightClockText(s.DayNightDayStartMinutes);
            _syncingDayNight = false;
        }

        private void UpdateDayNightStatus()
        {
            if (DayNightStatusText == null) return;
            var st = _plugin.DayNightStatus;
            // An empty status or "Off" blanks the line. Any other status reads "Now: " followed by
            // the plugin's status text.
            DayNightStatusText.Text = string.IsNullOrEmpty(st) || st == "Off" ? "" : "Now: " + st;
        }

        private void FillDayNightCombo(ComboBox combo, string selectedName)
        {
            // Item 0 is always "(none)" and preset i sits at item i+1, an offset DayNightComboName
            // reverses, so the combo must be refilled whenever _allPresets changes. A name with no
            // match selects "(none)". If several names match case-insensitively, the last one
            // wins.
            combo.Items.Clear();
            combo.Items.Add(new ComboBoxItem { Content = "(none)" });
            int sel = 0;
            for (int i = 0; i < _allPresets.Count; i++)
            {
                combo.Items.Add(new ComboBoxItem { Content = _allPresets[i].Name });
                if (string.Equals(_allPresets[i].Name, selectedName, StringComparison.OrdinalIgnoreCase)) sel = i + 1;
            }
            combo.SelectedIndex = sel;
        }

        private void DayNight_Changed(object sender, RoutedEventArgs e)
        {
            // Writes the toggle and both slot names from the current control state, whichever
            // control fired, then saves.
            if (_syncingDayNight || DayPresetCombo == null || NightPresetCombo == null || DayNightToggle == null) return;
            var s = _plugin.Settings;
            s.DayNightPresetsEnabled = DayNightToggle.IsChecked == true;
            s.DayPresetName = DayNightComboName(DayPresetCombo);
            s.NightPresetName = DayNightComboName(NightPresetCombo);
            _plugin.SaveSettings();
        }

        private string DayNightComboName(ComboBox combo)
        {
            // SelectedIndex -1 (nothing selected), 0 ("(none)") and any index past the list all
            // give null.
            int i = combo.SelectedIndex - 1; // 0 is the "(none)" entry
            if (i < 0 || i >= _allPresets.Count) return null;
            return _allPresets[i].Name;
        }

        private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic reselections set _syncingPresets and refresh the suggestion themselves.
            if (_syncingPresets) return;
            UpdatePresetNameSuggestion();
        }

        /// Keep the preset-name box showing a sensible default: a suggestion based on the
        /// selected preset ("Day Bright 2", "Day Bright 3", ...), or on "My preset" when
        /// nothing is selected. Also disables Update/Delete for built-ins.
        private void UpdatePresetNameSuggestion()
        {
            if (PresetNameBox == null) return;
            int idx = PresetCombo?.SelectedIndex ?? -1;
            // Example: if index 5 holds "Day Bright", baseName is "Day Bright" and the box shows
            // "Day Bright 2" when that name is free.
            string baseName = idx >= 0 && idx < _allPresets.Count ? _allPresets[idx].Name : "My preset";
            PresetNameBox.Text = SuggestPresetName(baseName);

            // Customs sit at or after _builtInCount in _allPresets. Only they may be updated or
            // deleted, and both buttons are disabled for -1 or an out-of-range selection.
            bool isCustom = idx >= _builtInCount && idx < _allPresets.Count;
            if (PresetUpdateButton != null) PresetUpdateButton.IsEnabled = isCustom;
            if (PresetDeleteButton != null) PresetDeleteButton.IsEnabled = isCustom;
        }

        private bool PresetNameExists(string name)
        {
            // Names clash case-insensitively against built-ins and customs, so "night 3" is taken
            // if "Night 3" exists. A null CustomPresets list counts as no customs.
            bool builtIn = RendaTro.Interop.Preset.BuiltIns().Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
            if (builtIn) return true;
            var customs = _plugin.Settings.CustomPresets;
            return customs != null && customs.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// A default save-as name: the base with the lowest unused " <n>" suffix
        /// (starting at 2) appended. If the base already ends in a number (e.g. you
        /// selected "Night 3" and hit Save as…), that's treated as a root rather than
        /// as part of the base name — so the suggestion is "Night 4", not "Night 3 2" —
        /// counting upward from there until a free name is found.
        private string SuggestPresetName(string baseName)
        {
            // Only a last space-separated token that parses as an int counts as a counter. "Night
            // 3" gives root "Night" and start 4, while "Night" keeps start 2 and tries "Night 2"
            // first. The spaceIdx > 0 test keeps a name made only of a number, such as "7", whole.
            string trimmed = (baseName ?? "My preset").Trim();
            int start = 2;
            int spaceIdx = trimmed.LastIndexOf(' ');
            int trailingNum;
            if (spaceIdx > 0 && int.TryParse(trimmed.Substring(spaceIdx + 1), out trailingNum))
            {
                trimmed = trimmed.Substring(0, spaceIdx);
                start = trailingNum + 1;
            }
            // Up to 1000 consecutive numbers are tried, each one checked with PresetNameExists. If
            // all are taken, the root plus " copy" is returned.
            for (int i = start; i < start + 1000; i++)
            {
                string candidate = string.Format("{0} {1}", trimmed, i);
                if (!PresetNameExists(candidate)) return candidate;
            }
            return trimmed + " copy";
        }

        private void PresetApply_Click(object sender, RoutedEventArgs e)
        {
            // Apply works on the combo selection, not on the text in the name box.
            int idx = PresetCombo.SelectedIndex;
            if (idx < 0 || idx >= _allPresets.Count) { PresetHint.Text = "Pick a preset to apply."; return; }
            ApplyPresetNamed(_allPresets[idx].Name);
        }

        /// Applies a preset by name (case-insensitive) straight onto the plugin's
        /// settings + SimuLight + persisted store, and refreshes the settings UI's
        /// sliders to match. Used by the manual "Apply" button above.
        private bool ApplyPresetNamed(string name)
        {
            // The preset is looked up through the plugin by name rather than taken from
            // _allPresets. An unknown name returns false with nothing changed.
            var p = _plugin.FindPresetByName(name);
            if (p == null) return false;
            // Settings receive Clone() results of the preset's parameters, with defaults for any
            // part the preset lacks, rather than being given the preset's own instances.
            _plugin.Settings.Color = (p.Color ?? ColorParams.CreateDefault()).Clone();
            _plugin.Settings.Immersion = (p.Immersion ?? ImmersionParams.CreateDefault()).Clone();
            // SimuLight gets the new colour and immersion values before the layout field of view
            // and the look are applied on top.
            _plugin.SimuLight.SetColorParams(_plugin.Settings.Color);
            _plugin.SimuLight.SetImmersionParams(_plugin.Settings.Immersion);
            // A preset is an ambiance, not a screen layout — keep the calibrated
            // Field of view (updates SimuLight live without dirtying the Light-cast
            // material cache; only touches LightCastField if the user has toggled
            // that deliberately).
            bool fovPreserved = _plugin.ApplyLayoutFov();
            // A preset can carry a LookFX style (AutoFX /
            // NoFX-on-dark) — apply it as part of the same concept.
            _plugin.ApplyAutoFxLook(p.AutoFx);
            // The controls are re-read from the updated settings only after every plugin-side
            // change is in place.
            SyncColorControls();
            SyncImmersionControls();
            SyncAutoFxControls();
            SyncEssentialsFromRaw();
            SyncTourEssFromEss();
            // _lastActiveShown is set together with ActivePresetName, so the next
            // SyncActivePresetUi returns early. That keeps the more detailed hint written below
            // from being overwritten.
            _plugin.Settings.ActivePresetName = p.Name;
            _lastActiveShown = p.Name;
            // Colour settings and the active name are persisted, and the manual choice is reported
            // to the plugin along with its source.
            _plugin.PersistColor();
            _plugin.NoteManualPreset(p.Name, "settings page");
            if (PresetHint != null) PresetHint.Text = fovPreserved ? ("Applied preset “" + p.Name + "” (Field of view kept calibrated to your screen layout).") : ("Applied preset “" + p.Name + "”.");
            // Keep the preset-name box and dropdown highlight in step with whatever is now applied.
            int idx = _allPresets.FindIndex(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
            // The combo is reselected only if it shows another entry, so applying from the Apply
            // button leaves the name box untouched.
            if (idx >= 0 && PresetCombo != null && PresetCombo.SelectedIndex != idx)
            {
                _syncingPresets = true;
                PresetCombo.SelectedIndex = idx;
                _syncingPresets = false;
                UpdatePresetNameSuggestion();
            }
            return true;
        }

        private void PresetUpdate_Click(object sender, RoutedEventArgs e)
        {
            int idx = PresetCombo.SelectedIndex;
            if (idx < 0 || idx >= _allPresets.Count) { PresetHint.Text = "Pick a custom preset to save changes into."; return; }
            if (idx < _builtInCount) { PresetHint.Text = "Built-in presets can't be changed — use “Save current as…” to make your own."; return; }
            var name = _allPresets[idx].Name;
            // The custom is found in Settings.CustomPresets by case-insensitive name and changed
            // in place. A null list or no match reports failure and changes nothing.
            var existing = _plugin.Settings.CustomPresets?.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing == null) { PresetHint.Text = "Couldn't find that preset to update."; return; }
            // Colour, immersion and the look are stored as Clone() results of the current
            // settings, with defaults for missing parts. ActivePresetName is not changed here.
            existing.Color = (_plugin.Settings.Color ?? ColorParams.CreateDefault()).Clone();
            existing.Immersion = (_plugin.Settings.Immersion ?? ImmersionParams.CreateDefault()).Clone();
            // Keep this preset's LookFX (NoFX/AutoFX) look in step with the
            // colour/immersion actually applied, like every other parameter above.
            existing.AutoFx = (_plugin.Settings.AutoFx ?? AutoFxParams.CreateDefault()).Clone();
            _plugin.PersistPresets();
            // The rebuild can move indices, so the preset is reselected by name afterwards.
            RefreshPresetCombo();
            int newIdx = _allPresets.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (newIdx >= 0) PresetCombo.SelectedIndex = newIdx;
            PresetHint.Text = "Saved current settings into preset “" + name + "”.";
        }

        private void PresetSave_Click(object sender, RoutedEventArgs e)
        {
            // The name box is trimmed first. An empty name gets a suggestion based on "My preset"
            // and waits for another click.
            var name = (PresetNameBox.Text ?? string.Empty).Trim();
            if (name.Length == 0) { PresetNameBox.Text = SuggestPresetName("My preset"); PresetHint.Text = "Give the preset a name (a suggestion is filled in), then Save."; return; }
            if (PresetNameExists(name))
            {
                // Don't silently clobber an existing preset (built-in or custom): put a
                // fresh, free name into the box and ask to confirm it with another Save.
                string suggestion = SuggestPresetName(name);
                // Example: saving "Day Bright" when it already exists puts "Day Bright 2", or the
                // next free number, in the box, selected so the user can type over it.
                PresetNameBox.Text = suggestion;
                PresetNameBox.SelectAll();
                PresetHint.Text = "A preset named “" + name + "” already exists — saving as “" + suggestion + "” instead (edit if you like, then Save).";
                return;
            }
            // A clashing name never gets this far, so the new entry's name is unique among
            // built-ins and customs, ignoring case.
            var p = new Preset
            {
                Name = name,
                Color = (_plugin.Settings.Color ?? ColorParams.CreateDefault()).Clone(),
                Immersion = (_plugin.Settings.Immersion ?? ImmersionParams.CreateDefault()).Clone(),
                // A preset saved from the page remembers its LookFX
                // (NoFX/AutoFX) look too.
                AutoFx = (_plugin.Settings.AutoFx ?? AutoFxParams.CreateDefault()).Clone()
            };
            // A null custom list is created on the first save.
            if (_plugin.Settings.CustomPresets == null) _plugin.Settings.CustomPresets = new List<Preset>();
            _plugin.Settings.CustomPresets.Add(p);
            _plugin.PersistPresets();
            RefreshPresetCombo();
            int idx = _allPresets.FindIndex(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) PresetCombo.SelectedIndex = idx;
            PresetHint.Text = "Saved preset “" + name + "”.";
        }

        /// Rename the selected CUSTOM preset to the name typed in the box (built-ins
        /// can't be renamed). Keeps its settings; if it was the active preset the
        /// ActivePresetName follows, and any day/night slot that referenced the old
        /// name follows too (RenamePreset handles persistence).
        private void PresetRename_Click(object sender, RoutedEventArgs e)
        {
            int idx = PresetCombo.SelectedIndex;
            if (idx < 0 || idx >= _allPresets.Count) { PresetHint.Text = "Pick the preset to rename, type its new name, then Rename."; return; }
            if (idx < _builtInCount) { PresetHint.Text = "Built-in presets can't be renamed — “Save current as…” makes your own copy."; return; }
            var oldName = _allPresets[idx].Name;
            var newName = (PresetNameBox.Text ?? string.Empty).Trim();
            // An empty box, or the unchanged name compared exactly with case included, resets the
            // box to the old name instead of renaming.
            if (newName.Length == 0 || string.Equals(newName, oldName, StringComparison.Ordinal))
            {
                PresetNameBox.Text = oldName;
                PresetNameBox.SelectAll();
                PresetHint.Text = "Type the new name in the box, then Rename.";
                return;
            }
            // The new name must be free among built-ins and customs, checked case-insensitively;
            // the preset's own name in another case is allowed.
            if (!string.Equals(newName, oldName, StringComparison.OrdinalIgnoreCase) && PresetNameExists(newName))
            {
                PresetHint.Text = "A preset named “" + newName + "” already exists — pick another name.";
                return;
            }
            // RenamePreset does the rename and its persistence. A false result means the old name
            // was not found.
            if (!_plugin.RenamePreset(oldName, newName))
            {
                PresetHint.Text = "Couldn't find that preset to rename.";
                return;
            }
            // The list is rebuilt before SyncActivePresetUi so a renamed active preset can be
            // found and highlighted under its new name.
            RefreshPresetCombo();
            SyncActivePresetUi();
            int newIdx = _allPresets.FindIndex(p => string.Equals(p.Name, newName, StringComparison.OrdinalIgnoreCase));
            if (newIdx >= 0) PresetCombo.SelectedIndex = newIdx;
            PresetHint.Text = "Renamed “" + oldName + "” → “" + newName + "” — the active preset and day/night automation follow.";
        }

        private void PresetDelete_Click(object sender, RoutedEventArgs e)
        {
            int idx = PresetCombo.SelectedIndex;
            if (idx < 0 || idx >= _allPresets.Count) { PresetHint.Text = "Pick a preset to delete."; return; }
            if (idx < _builtInCount) { PresetHint.Text = "Built-in presets can't be deleted."; return; }
            var name = _allPresets[idx].Name;
            // Every custom matching case-insensitively is removed. Only the custom list changes
            // here; ActivePresetName and the day/night slot names are left as they were.
            _plugin.Settings.CustomPresets?.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            _plugin.PersistPresets();
            RefreshPresetCombo();
            PresetHint.Text = "Deleted preset “" + name + "”.";
        }

        // ---- Lighting-Cast tuning presets ----

        /// Repopulate the tuning preset combo: the built-ins, then the user's custom
        /// presets tagged "(custom)". Keeps the currently-selected name highlighted
        /// if it still exists.
        private void RefreshLcPresetCombo()
        {
            if (LcPresetCombo == null) return;
            // The selected name is captured before the rebuild because indices can shift. If that
            // name is gone afterwards, for example after a delete, index 0, the first built-in, is
            // selected.
            string prevName = (LcPresetCombo.SelectedIndex >= 0 && LcPresetCombo.SelectedIndex < _allLcPresets.Count)
                ? _allLcPresets[LcPresetCombo.SelectedIndex].Name : null;
            _syncingLcPresets = true;

            // _lcBuiltInCount is recomputed on every rebuild and marks where customs begin in
            // _allLcPresets, the boundary that the edit buttons and handlers check.
            var builtIns = LightCastPreset.BuiltIns();
            _lcBuiltInCount = builtIns.Count;
            _allLcPresets = new List<LightCastPreset>(builtIns);
            _allLcPresets.AddRange(_plugin.Settings.CustomLightCastPresets ?? new List<LightCastPreset>());

            LcPresetCombo.Items.Clear();
            for (int i = 0; i < _allLcPresets.Count; i++)
            {
                bool isCustom = i >= _lcBuiltInCount;
                // The "(custom)" tag is for display only; _allLcPresets keeps the plain names used
                // for lookups.
                LcPresetCombo.Items.Add(new ComboBoxItem { Content = isCustom ? _allLcPresets[i].Name + "  (custom)" : _allLcPresets[i].Name });
            }
            int prevIdx = _allLcPresets.FindIndex(p => string.Equals(p.Name, prevName, StringComparison.OrdinalIgnoreCase));
            LcPresetCombo.SelectedIndex = prevIdx >= 0 ? prevIdx : 0;

            // The guard is cleared before the suggestion refresh so later user selections are
            // handled normally, and the suggestion is updated once here.
            _syncingLcPresets = false;
            UpdateLcPresetNameSuggestion();
        }

        private void LcPresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingLcPresets) return;
            UpdateLcPresetNameSuggestion();
        }

        private void UpdateLcPresetNameSuggestion()
        {
            if (LcPresetNameBox == null) return;
            int idx = LcPresetCombo?.SelectedIndex ?? -1;
            // No selection falls back to "My tuning". Custom status uses the same index ranges as
            // the colour presets.
            string baseName = idx >= 0 && idx < _allLcPresets.Count ? _allLcPresets[idx].Name : "My tuning";
            LcPresetNameBox.Text = SuggestLcPresetName(baseName);

            bool isCustom = idx >= _lcBuiltInCount && idx < _allLcPresets.Count;
            if (LcPresetUpdateButton != null) LcPresetUpdateButton.IsEnabled = isCustom;
            if (LcPresetDeleteButton != null) LcPresetDeleteButton.IsEnabled = isCustom;
        }

        private bool LcPresetNameExists(string name)
        {
            // Same case-insensitive clash rule as PresetNameExists, checked against the tuning
            // built-ins and the custom tunings.
            bool builtIn = RendaTro.Interop.LightCastPreset.BuiltIns().Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
            if (builtIn) return true;
            var customs = _plugin.Settings.CustomLightCastPresets;
            return customs != null && customs.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// Same logic as SuggestPresetName for the colour presets: a default
        /// save-as name based on the selected tuning's name, incrementing past any
        /// existing one — and treating a trailing " <n>" as a root/copy-count to be
        /// replaced rather than part of the base name (so building up from "Warmer 2"
        /// suggests "Warmer 3", not "Warmer 2 2").
        private string SuggestLcPresetName(string baseName)
        {
            // Traced: "Warmer 2" gives root "Warmer" and tries "Warmer 3" upward, while "Warmer"
            // tries "Warmer 2" first.
            string trimmed = (baseName ?? "My tuning").Trim();
            int start = 2;
            int spaceIdx = trimmed.LastIndexOf(' ');
            int trailingNum;
            if (spaceIdx > 0 && int.TryParse(trimmed.Substring(spaceIdx + 1), out trailingNum))
            {
                trimmed = trimmed.Substring(0, spaceIdx);
                start = trailingNum + 1;
            }
            for (int i = start; i < start + 1000; i++)
            {
                string candidate = string.Format("{0} {1}", trimmed, i);
                if (!LcPresetNameExists(candidate)) return candidate;
            }
            return trimmed + " copy";
        }

        private void LcPresetApply_Click(object sender, RoutedEventArgs e)
        {
            int idx = LcPresetCombo.SelectedIndex;
            if (idx < 0 || idx >= _allLcPresets.Count) { LcPresetHint.Text = "Pick a tuning to apply."; return; }
            // Applied straight from the list entry, not looked up by name, and with no
            // active-tuning bookkeeping.
            var p = _allLcPresets[idx];
            // Settings take a Clone() of the tuning's parameters, or defaults if it has none, and
            // SimuLight gets them before the field of view is reapplied.
            _plugin.Settings.LightCast = (p.LightCast ?? LightCastParams.CreateDefault()).Clone();
            _plugin.SimuLight.SetLightCastParams(_plugin.Settings.LightCast);
            // A tuning is light geometry, not a screen layout — keep the calibrated
            // Field of view (updates SimuLight live without dirtying the Light-cast
            // material cache; only touches LightCastField if the user has toggled
            // that deliberately).
            bool fovPreserved = _plugin.ApplyLayoutFov();
            SyncLightCastControls();
            // Persisted only after the controls are synced from the new settings.
            _plugin.PersistLightCast();
            LcPresetHint.Text = fovPreserved ? ("Applied tuning “" + p.Name + "” (Field of view kept calibrated to your screen layout).") : ("Applied tuning “" + p.Name + "”.");
        }

        private void LcPresetUpdate_Click(object sender, RoutedEventArgs e)
        {
            int idx = LcPresetCombo.SelectedIndex;
            if (idx < 0 || idx >= _allLcPresets.Count) { LcPresetHint.Text = "Pick a custom tuning to save changes into."; return; }
            if (idx < _lcBuiltInCount) { LcPresetHint.Text = "Built-in tunings can't be changed — use “Save current as…” to make your own."; return; }
            var name = _allLcPresets[idx].Name;
            // Changed in place in Settings.CustomLightCastPresets. Custom tunings are written by
            // PersistLightCast, not PersistPresets.
            var existing = _plugin.Settings.CustomLightCastPresets?.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing == null) { LcPresetHint.Text = "Couldn't find that tuning to update."; return; }
            existing.LightCast = (_plugin.Settings.LightCast ?? LightCastParams.CreateDefault()).Clone();
            _plugin.PersistLightCast();
            // The rebuild keeps the selection by name, and the reselect below does the same for
            // this name.
            RefreshLcPresetCombo();
            int newIdx = _allLcPresets.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (newIdx >= 0) LcPresetCombo.SelectedIndex = newIdx;
            LcPresetHint.Text = "Saved current sliders into tuning “" + name + "”.";
        }

        private void LcPresetSave_Click(object sender, RoutedEventArgs e)
        {
            // Same two-step clash handling as PresetSave_Click: an existing name is replaced by a
            // suggestion and needs another Save.
            var name = (LcPresetNameBox.Text ?? string.Empty).Trim();
            if (name.Length == 0) { LcPresetNameBox.Text = SuggestLcPresetName("My tuning"); LcPresetHint.Text = "Give the tuning a name (a suggestion is filled in), then Save."; return; }
            if (LcPresetNameExists(name))
            {
                string suggestion = SuggestLcPresetName(name);
                LcPresetNameBox.Text = suggestion;
                LcPresetNameBox.SelectAll();
                LcPresetHint.Text = "A tuning named “" + name + "” already exists — saving as “" + suggestion + "” instead (edit if you like, then Save).";
                return;
            }
            var p = new LightCastPreset
            {
                Name = name,
                LightCast = (_plugin.Settings.LightCast ?? LightCastParams.CreateDefault()).Clone()
            };
            // A null custom tuning list is created on the first save. The new tuning stores a
            // Clone() of the current light-cast settings.
            if (_plugin.Settings.CustomLightCastPresets == null) _plugin.Settings.CustomLightCastPresets = new List<LightCastPreset>();
            _plugin.Settings.CustomLightCastPresets.Add(p);
            _plugin.PersistLightCast();
            RefreshLcPresetCombo();
            int idx = _allLcPresets.FindIndex(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) LcPresetCombo.SelectedIndex = idx;
            LcPresetHint.Text = "Saved tuning “" + name + "”.";
        }

        private void LcPresetDelete_Click(object sender, RoutedEventArgs e)
        {
            int idx = LcPresetCombo.SelectedIndex;
            if (idx < 0 || idx >= _allLcPresets.Count) { LcPresetHint.Text = "Pick a tuning to delete."; return; }
            if (idx < _lcBuiltInCount) { LcPresetHint.Text = "Built-in tunings can't be deleted."; return; }
            var name = _allLcPresets[idx].Name;
            // Removes every case-insensitive match. The current Settings.LightCast and any per-car
            // tuning stay as they are.
            _plugin.Settings.CustomLightCastPresets?.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            _plugin.PersistLightCast();
            RefreshLcPresetCombo();
            LcPresetHint.Text = "Deleted tuning “" + name + "”.";
        }

        private void LcSaveForCar_Click(object sender, RoutedEventArgs e)
        {
            // A per-car link needs a detected car, and the tuning is stored under CurrentGame and
            // CurrentCar.
            if (string.IsNullOrEmpty(_plugin.CurrentCar)) { LcPresetHint.Text = "No car detected yet — get into a car to link a tuning to it."; return; }
            // Passes the current light-cast settings, or defaults when none are set.
            _plugin.SaveVehicleLightCast(_plugin.CurrentGame, _plugin.CurrentCar, _plugin.Settings.LightCast ?? LightCastParams.CreateDefault());
            LcPresetHint.Text = "Saved this tuning for " + _plugin.CurrentCar + ". It will auto-load for this car.";
        }

        private void LcClearForCar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_plugin.CurrentCar)) { LcPresetHint.Text = "No car detected yet."; return; }
            // Checked first so a car without a saved tuning gets its own message instead of a
            // silent clear.
            if (!_plugin.HasVehicleLightCast(_plugin.CurrentGame, _plugin.CurrentCar))
            {
                LcPresetHint.Text = _plugin.CurrentCar + " has no per-car tuning saved.";
                return;
            }
            // Only the stored per-car link is removed; Settings.LightCast keeps the tuning now in
            // use.
            _plugin.ClearVehicleLightCast(_plugin.CurrentGame, _plugin.CurrentCar);
            LcPresetHint.Text = "Cleared " + _plugin.CurrentCar + "'s per-car tuning (current tuning stays in use).";
        }

        // ---- Lighting-Cast extra-light (LightCast2) tuning presets ----

        /// Repopulate the LC2 tuning combo: built-ins first, then the user's custom
        /// presets tagged "(custom)".
        private void RefreshLc2PresetCombo()
        {
            if (Lc2PresetCombo == null) return;
            // Same rebuild as RefreshLcPresetCombo. The selected name is captured first,
            // _lc2BuiltInCount marks where customs begin, and a vanished name falls back to index
            // 0.
            string prevName = (Lc2PresetCombo.SelectedIndex >= 0 && Lc2PresetCombo.SelectedIndex < _allLc2Presets.Count)
                ? _allLc2Presets[Lc2PresetCombo.SelectedIndex].Name : null;
            _syncingLc2Presets = true;

            var builtIns = LightCast2Preset.BuiltIns();
            _lc2BuiltInCount = builtIns.Count;
            _allLc2Presets = new List<LightCast2Preset>(builtIns);
            _allLc2Presets.AddRange(_plugin.Settings.CustomLightCast2Presets ?? new List<LightCast2Preset>());

            Lc2PresetCombo.Items.Clear();
            for (int i = 0; i < _allLc2Presets.Count; i++)
            {
                bool isCustom = i >= _lc2BuiltInCount;
                Lc2PresetCombo.Items.Add(new ComboBoxItem { Content = isCustom ? _allLc2Presets[i].Name + "  (custom)" : _allLc2Presets[i].Name });
            }
            int prevIdx = _allLc2Presets.FindIndex(p => string.Equals(p.Name, prevName, StringComparison.OrdinalIgnoreCase));
            Lc2PresetCombo.SelectedIndex = prevIdx >= 0 ? prevIdx : 0;

            _syncingLc2Presets = false;
            // Runs once after the guard is cleared, so the name box and buttons match the final
            // selection.
            UpdateLc2PresetNameSuggestion();
        }

        private void Lc2PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made during RefreshLc2PresetCombo, which refreshes the
            // suggestion itself.
            if (_syncingLc2Presets) return;
            UpdateLc2PresetNameSuggestion();
        }
    }
}
