/*
 * Keeps the settings panel's light-group editor, welcome tour labels, sample-overlay buttons and
 * cockpit interior-colour controls in step with the plugin's state. Each handler follows the same
 * order: change the model through _plugin, persist it, then rebuild whichever views show that
 * data. The flags _syncingScreenEditor, _syncingTourEss and _syncingAfx are raised while code
 * writes values into controls, so change handlers that check them return early instead of saving
 * the values just read back. Group handlers act on whatever ScreenEditGroup returns, and clearing
 * _screenEditGroupId before a refresh is how they close the editor.
 */
using GameReaderCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using WoteverCommon;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Rebuilds the group editor from the group ScreenEditGroup returns: title, name box, flag
        /// toggles, one swatch per palette entry, a removable chip per member, and an add button
        /// for selected lights not yet in the group. The group handlers call it after each change,
        /// and every child is cleared and recreated, so event handlers are attached afresh on each
        /// rebuild.
        /// </summary>
        private void RefreshScreenEditor()
        {
            // Until the editor element exists there is nothing to fill.
            if (ScreenEditor == null)
                return;
            var g = ScreenEditGroup();
            if (g == null)
            {
                // With no group to edit, the panel is hidden and the stored id is dropped.
                ScreenEditor.Visibility = Visibility.Collapsed;
                _screenEditGroupId = null;
                return;
            }

            ScreenEditor.Visibility = Visibility.Visible;
            ScreenEditTitle.Text = "EDITING — " + (g.Name ?? "").ToUpperInvariant();
            // Raised while the name box and toggles are filled, so ScreenEditName_Changed and
            // ScreenGroupFlag_Changed ignore these writes; the finally block lowers it even if an
            // assignment throws.
            _syncingScreenEditor = true;
            try
            {
                ScreenEditNameBox.Text = g.Name ?? "";
                ScreenUniformToggle.IsChecked = g.Uniform;
                ScreenInteriorToggle.IsChecked = g.Interior;
            }
            finally
            {
                _syncingScreenEditor = false;
            }

            ScreenEditColors.Children.Clear();
            // Each swatch carries its hex in Tag for ScreenEditColor_Click. The group's current
            // colour, matched case-insensitively (for example "#abcdef" against a palette
            // "#ABCDEF"), gets a 2-pixel RafDay border and the others a 1-pixel RafBorder one.
            foreach (var hex in ScreenGroupPalette)
            {
                var swatch = new Border
                {
                    Width = 24,
                    Height = 24,
                    Margin = new Thickness(0, 0, 6, 0),
                    Cursor = Cursors.Hand,
                    Tag = hex,
                    Background = new SolidColorBrush(ScreenSwatchColor(hex)),
                    BorderThickness = new Thickness(
                        string.Equals(g.Color, hex, StringComparison.OrdinalIgnoreCase) ? 2 : 1),
                    BorderBrush = string.Equals(g.Color, hex, StringComparison.OrdinalIgnoreCase)
                        ? (Brush)FindResource("RafDay")
                        : (Brush)FindResource("RafBorder"),
                    ToolTip = "Use this colour for the light on the layout views.",
                };
                swatch.MouseLeftButtonUp += ScreenEditColor_Click;
                ScreenEditColors.Children.Add(swatch);
            }

            ScreenEditMembers.Children.Clear();
            // A null member list is treated as empty, and the loop runs over a copy.
            var members = (g.Members ?? new List<string>()).ToList();
            foreach (var id in members)
            {
                var chip = new Border
                {
                    Margin = new Thickness(0, 0, 6, 6),
                    Padding = new Thickness(8, 3, 5, 3),
                    Background = (Brush)FindResource("RafVoid"),
                    BorderBrush = (Brush)FindResource("RafBorder"),
                    BorderThickness = new Thickness(1),
                };
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new TextBlock
                {
                    Text = Label(id),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)FindResource("RafTextDim"),
                });
                // The × keeps the member id in Tag, which tells ScreenEditRemoveMember_Click which
                // light to drop.
                var x = new TextBlock
                {
                    Text = "  ×",
                    Cursor = Cursors.Hand,
                    Tag = id,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)FindResource("RafLabel"),
                    ToolTip = "Take this light back out of the group.",
                };
                x.MouseLeftButtonUp += ScreenEditRemoveMember_Click;
                row.Children.Add(x);
                chip.Child = row;
                ScreenEditMembers.Children.Add(chip);
            }

            // Selected lights not yet in this group: grab them in one click.
            if (_selectedTargets.Count > 0)
            {
                // Same case-insensitive filter as ScreenEditAddMembers_Click, so the label lists
                // what a click would add. For example, with A, B and C selected and the group
                // already holding "b", the button reads "+ add" with the labels of A and C.
                var addable = SelectedOrderedIds()
                    .Where(i => !(g.Members ?? new List<string>()).Contains(i, StringComparer.OrdinalIgnoreCase))
                    .ToList();
                if (addable.Count > 0)
                {
                    var add = new Border
                    {
                        Margin = new Thickness(0, 0, 6, 6),
                        Padding = new Thickness(8, 3, 8, 3),
                        Cursor = Cursors.Hand,
                        BorderBrush = (Brush)FindResource("RafAccent"),
                        BorderThickness = new Thickness(1),
                        Background = Brushes.Transparent,
                        Child = new TextBlock
                        {
                            Text = "+ add " + string.Join(", ", addable.Select(Label)),
                            Foreground = (Brush)FindResource("RafAccent"),
                        },
                    };
                    add.MouseLeftButtonUp += ScreenEditAddMembers_Click;
                    ScreenEditMembers.Children.Add(add);
                }
            }
        }

        /// <summary>
        /// Saves the name on every text change. Only the title is updated here, not the whole
        /// editor, so the text box the user is typing in is not rewritten.
        /// </summary>
        private void ScreenEditName_Changed(object sender, TextChangedEventArgs e)
        {
            if (_syncingScreenEditor)
                return;
            var g = ScreenEditGroup();
            if (g == null)
                return;
            // "  Dash  " is stored as "Dash"; an empty or whitespace-only box stores "Unnamed".
            g.Name = string.IsNullOrWhiteSpace(ScreenEditNameBox.Text) ? "Unnamed" : ScreenEditNameBox.Text.Trim();
            ScreenEditTitle.Text = "EDITING — " + g.Name.ToUpperInvariant();
            _plugin.PersistGroups();
            RebuildScreenView();
        }

        /// <summary>
        /// Reads the hex from the swatch Tag set in RefreshScreenEditor and ignores senders without
        /// a string Tag. The editor is rebuilt so the highlighted border moves to the new colour,
        /// and the group visuals and screen view are rebuilt to repaint the light.
        /// </summary>
        private void ScreenEditColor_Click(object sender, MouseButtonEventArgs e)
        {
            var g = ScreenEditGroup();
            if (g == null || !(sender is FrameworkElement f) || !(f.Tag is string hex))
                return;
            g.Color = hex;
            _plugin.PersistGroups();
            RefreshScreenEditor();
            RefreshGroupVisuals();
            RebuildScreenView();
        }

        private void ScreenEditRemoveMember_Click(object sender, MouseButtonEventArgs e)
        {
            var g = ScreenEditGroup();
            if (g == null || !(sender is FrameworkElement f) || !(f.Tag is string id))
                return;
            // Removes every entry matching the id, ignoring case.
            g.Members?.RemoveAll(m => string.Equals(m, id, StringComparison.OrdinalIgnoreCase));
            // A group never stays empty. Once its last member goes, it is deleted by Id and the
            // edit id cleared, so the refresh below hides the editor.
            if (g.Members == null || g.Members.Count == 0)
            {
                // Last light gone — the group dissolves, nothing empty is left behind.
                _plugin.Settings.Groups.RemoveAll(x => x.Id == g.Id);
                _screenEditGroupId = null;
                ScreenHint.Text = "Last light removed — that name is gone.";
            }
            _plugin.PersistGroups();
            RefreshScreenEditor();
            RefreshGroupVisuals();
            RebuildScreenView();
        }

        /// <summary>
        /// Recomputes the addable ids at click time rather than trusting the button text.
        /// </summary>
        private void ScreenEditAddMembers_Click(object sender, MouseButtonEventArgs e)
        {
            var g = ScreenEditGroup();
            if (g == null)
                return;
            var addable = SelectedOrderedIds()
                .Where(i => !(g.Members ?? new List<string>()).Contains(i, StringComparer.OrdinalIgnoreCase))
                .ToList();
            if (addable.Count == 0)
                return;
            // A light ends up in one group only: it is taken out of every other group first. For
            // example, editing A = {1,2} while B = {3} and lights 3 and 4 are selected leaves B
            // empty, which deletes it, and A becomes {1,2,3,4}.
            foreach (var z in _plugin.Settings.Groups.Where(x => x.Id != g.Id))
                z.Members?.RemoveAll(m => addable.Contains(m, StringComparer.OrdinalIgnoreCase));
            // Only other groups emptied by the move are removed; the edited group is exempt.
            _plugin.Settings.Groups.RemoveAll(x => x.Id != g.Id && (x.Members == null || x.Members.Count == 0));
            if (g.Members == null)
                g.Members = new List<string>();
            g.Members.AddRange(addable);
            // Clearing the selection and its anchor empties the addable list, so the rebuilt
            // editor shows no add button. The selection text and bar are then refreshed to match.
            _selectedTargets.Clear();
            _screenSelAnchor = null;
            _plugin.PersistGroups();
            UpdateSelectedText();
            RefreshScreenSelBar();
            RefreshScreenEditor();
            RefreshGroupVisuals();
            RebuildScreenView();
        }

        /// <summary>
        /// One handler serves both toggles, so both flags are read on every change. After saving,
        /// the plugin recomputes its uniform and interior group sets.
        /// </summary>
        private void ScreenGroupFlag_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingScreenEditor)
                return;
            var g = ScreenEditGroup();
            if (g == null)
                return;
            g.Uniform = ScreenUniformToggle.IsChecked == true;
            g.Interior = ScreenInteriorToggle.IsChecked == true;
            _plugin.PersistGroups();
            _plugin.UpdateUniformGroups();
            _plugin.UpdateInteriorGroups();
        }

        private void ScreenEditFlash_Click(object sender, RoutedEventArgs e)
        {
            var g = ScreenEditGroup();
            // Needs a group with a member list; nothing is saved, the members are only lit for
            // identification.
            if (g?.Members == null)
                return;
            _plugin.SimuLight.IdentifySegments(g.Members);
            ScreenHint.Text = g.Name + " lit on your rig.";
        }

        /// <summary>
        /// Deletes the whole group by Id. Its members are not moved anywhere else, so each reads on
        /// its own.
        /// </summary>
        private void ScreenEditSplit_Click(object sender, RoutedEventArgs e)
        {
            var g = ScreenEditGroup();
            if (g == null)
                return;
            // Whole-group unbind: every segment reads on its own again.
            _plugin.Settings.Groups.RemoveAll(x => x.Id == g.Id);
            _screenEditGroupId = null;
            _plugin.PersistGroups();
            ScreenHint.Text = "Split apart — those segments read on their own again.";
            RefreshScreenEditor();
            RefreshGroupVisuals();
            RebuildScreenView();
        }

        /// <summary>
        /// Edits are saved as they happen, so Done only drops the edit id and refreshes.
        /// </summary>
        private void ScreenEditDone_Click(object sender, RoutedEventArgs e)
        {
            _screenEditGroupId = null;
            RefreshScreenEditor();
        }

        /// <summary>
        /// Copies the four main slider values into the tour's sliders, skipping any pair where
        /// either control is missing. The flag lets handlers that check it tell these writes from
        /// user drags; labels are refreshed after it is lowered.
        /// </summary>
        private void SyncTourEssFromEss()
        {
            _syncingTourEss = true;
            if (TourEssB != null && EssBrightnessSlider != null)
                TourEssB.Value = EssBrightnessSlider.Value;
            if (TourEssR != null && EssRichnessSlider != null)
                TourEssR.Value = EssRichnessSlider.Value;
            if (TourEssS != null && EssSensitivitySlider != null)
                TourEssS.Value = EssSensitivitySlider.Value;
            if (TourEssM != null && EssSmoothingSlider != null)
                TourEssM.Value = EssSmoothingSlider.Value;
            _syncingTourEss = false;
            UpdateTourEssValueLabels();
        }

        /// <summary>
        /// Pairs each tour value label with its slider through Dial.Show.
        /// </summary>
        private void UpdateTourEssValueLabels()
        {
            Dial.Show(TourEssBValue, TourEssB);
            Dial.Show(TourEssRValue, TourEssR);
            Dial.Show(TourEssSValue, TourEssS);
            Dial.Show(TourEssMValue, TourEssM);
        }

        /// <summary>
        /// Refreshes the welcome tour's live status from counts passed in by the caller, and does
        /// nothing unless the welcome overlay is visible.
        /// </summary>
        private void UpdateTourLiveLabels(bool enabled, bool devicesOk, bool captureOk,
            int devs, int segs, int disconnected)
        {
            // Only while the welcome overlay is showing
            if (WelcomeOverlay == null || WelcomeOverlay.Visibility != Visibility.Visible)
                return;

            if (WelcomeLightsChip != null)
            {
                // For example, segs 12 with 2 disconnected gives "10 of 12 units lit"; segs 0 or
                // below gives "no lights found yet".
                WelcomeLightsChip.Text = segs <= 0
                    ? "no lights found yet"
                    : disconnected > 0
                        ? $"{segs - disconnected} of {segs} units lit"
                        : $"{segs} of {segs} units lit";
            }

            if (WelcomeWatchVal != null)
            {
                var cap = _plugin.SimuLight?.CaptureSourceStatus;
                // The capture source name is shown only when capture is OK and the plugin reports
                // a non-blank status.
                WelcomeWatchVal.Text = captureOk && !string.IsNullOrWhiteSpace(cap)
                    ? cap
                    : "no screen picked yet";
            }

            // Connection panel
            if (TourDevicesText != null)
            {
                // Plurals follow the counts: devs 1 and segs 5 give "1 device · 5 light units
                // found automatically".
                TourDevicesText.Text = devs == 0
                    ? "No devices yet — add them in SimHub → Ambient Lights, then hit Refresh there."
                    : $"{devs} device{(devs == 1 ? "" : "s")} · {segs} light unit{(segs == 1 ? "" : "s")} found automatically";
            }

            if (TourConnChip != null)
            {
                // Three states in order: no devices, some disconnected (with counts), or all
                // connected.
                if (devs == 0)
                {
                    TourConnChip.Text = "SEARCHING…";
                    TourConnChip.Foreground = new SolidColorBrush(Color.FromRgb(0xE9, 0xA2, 0x4A));
                }
                else if (disconnected > 0)
                {
                    TourConnChip.Text = $"{segs - disconnected}/{segs} CONNECTED — RE-SPREAD ACTIVE";
                    TourConnChip.Foreground = new SolidColorBrush(Color.FromRgb(0xE9, 0xA2, 0x4A));
                }
                else
                {
                    TourConnChip.Text = $"ALL {segs} CONNECTED";
                    TourConnChip.Foreground = new SolidColorBrush(Color.FromRgb(0xE9, 0xA2, 0x4A));
                }
            }

            // Within 10 seconds of _tourCaptureSwitchUtc, a down capture counts as restarting.
            // During that window the capture text keeps its previous message and the footer reads
            // "rebuilding". For example, 4 s after a switch it shows rebuilding; at 11 s it shows
            // "No capture yet".
            bool captureRestarting =
                !captureOk
                && (DateTime.UtcNow - _tourCaptureSwitchUtc).TotalSeconds < 10;
            if (TourCaptureText != null && !captureRestarting)
            {
                TourCaptureText.Text = captureOk
                    ? "Capture is live — you're seeing what the lights see."
                    : "No capture yet — click the screen the game runs on above.";
            }

            // Diagnostic footer under Capture.
            if (TourCaptureDiag != null)
            {
                TourCaptureDiag.Text = captureRestarting
                    ? "capture — engine rebuilding…"
                    : captureOk
                        ? "capture OK · sampling live"
                        : "capture — waiting for a source";
            }

            // The screen picker is built once, only when it is still empty, sources are known and
            // step 2 is visible. The empty check stops it being rebuilt on every status update.
            if (TourScreensPanel != null
                && TourScreensPanel.Children.Count == 0
                && _captureSources.Count > 0
                && TourStep2 != null
                && TourStep2.Visibility == Visibility.Visible)
            {
                BuildTourScreens();
            }

            // Summary card
            if (TourSummaryText != null)
            {
                // One tick or circle per flag passed in; the unit count is pluralised as above,
                // and the last line is fixed text.
                TourSummaryText.Text =
                    (enabled ? "✓" : "○") + " plugin enabled\n" +
                    (devicesOk ? "✓" : "○") + $" lights connected      {segs} unit{(segs == 1 ? "" : "s")}\n" +
                    (captureOk ? "✓" : "○") + " capture               live\n" +
                    "→ first car learns itself on your first drive";
            }

        }

        private void OverlayToggle_Click(object sender, RoutedEventArgs e)
        {
            // Labels are read back from the plugin after the toggle rather than assumed.
            _plugin.ToggleSampleOverlay();
            UpdateOverlayButtons();
        }

        private void OverlayMode_Click(object sender, RoutedEventArgs e)
        {
            // Thumbnail flips to FullScreen, and any other mode flips to Thumbnail.
            var next = _plugin.OverlayModePref == OverlayMode.Thumbnail
                ? OverlayMode.FullScreen
                : OverlayMode.Thumbnail;
            _plugin.SetOverlayMode(next);
            UpdateOverlayButtons();
        }

        /// <summary>
        /// Each button is skipped if its control does not exist yet.
        /// </summary>
        private void UpdateOverlayButtons()
        {
            if (OverlayToggleButton != null)
            {
                OverlayToggleButton.Content = _plugin.SampleOverlayOn ? "Sample overlay: on" : "Sample overlay: off";
            }

            if (OverlayModeButton != null)
            {
                OverlayModeButton.Content = _plugin.OverlayModePref == OverlayMode.Thumbnail ? "View: Corner" : "View: Full-screen";
            }
        }

        /// <summary>
        /// Loads every AutoFx control from the saved parameters under _syncingAfx, so their change
        /// handlers do not write back. Each sub-panel is visible only while its mode is on. Source
        /// rows, swatches and value labels are refreshed after the flag drops.
        /// </summary>
        private void SyncAutoFxControls()
        {
            // Creates default parameters on first use and stores them in settings; the other
            // AutoFx handlers use the same pattern, so whichever runs first creates them.
            var p = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = RendaTro.Interop.AutoFxParams.CreateDefault());
            _syncingAfx = true;
            if (AfxCabinHueToggle != null) AfxCabinHueToggle.IsChecked = p.CabinHueEnabled;
            if (AfxFitBarsToggle != null) AfxFitBarsToggle.IsChecked = p.FitBarsToScreen;
            if (AfxChipMask != null) AfxChipMask.IsChecked = p.ShowMaskOverlay;
            if (AfxChipZones != null) AfxChipZones.IsChecked = p.ShowZoneOverlay;
            if (AfxChipBars != null) AfxChipBars.IsChecked = p.ShowBarOverlay;
            if (AfxStrengthSlider != null) Dial.SetRaw(AfxStrengthSlider, p.CabinHueStrength);
            if (AfxVibranceSlider != null) Dial.SetRaw(AfxVibranceSlider, p.CabinVibrance);
            if (AfxIdleBrightSlider != null) Dial.SetRaw(AfxIdleBrightSlider, p.IdleBrightness);
            if (AfxReactivitySlider != null) Dial.SetRaw(AfxReactivitySlider, p.Reactivity);
            if (AfxRespLabToggle != null) AfxRespLabToggle.IsChecked = p.ResponseLab;
            if (AfxRespLoSlider != null) Dial.SetRaw(AfxRespLoSlider, p.ResponseTriggerLo);
            if (AfxRespHiSlider != null) Dial.SetRaw(AfxRespHiSlider, p.ResponseTriggerHi);
            if (AfxRespSpeedSlider != null) Dial.SetRaw(AfxRespSpeedSlider, p.ResponseSpeed);
            if (AfxRespSustainSlider != null) Dial.SetRaw(AfxRespSustainSlider, p.ResponseSustain);
            if (AfxRespLabPanel != null) AfxRespLabPanel.Visibility = p.ResponseLab ? Visibility.Visible : Visibility.Collapsed;
            if (AfxDayToggle != null) AfxDayToggle.IsChecked = p.DayResponse;
            if (AfxDayBrightSlider != null) Dial.SetRaw(AfxDayBrightSlider, p.DayBrightness);
            if (AfxDayContrastSlider != null) Dial.SetRaw(AfxDayContrastSlider, p.DayContrast);
            if (AfxDayAdaptSlider != null) Dial.SetRaw(AfxDayAdaptSlider, p.DayAdapt);
            if (AfxDayPanel != null) AfxDayPanel.Visibility = p.DayResponse ? Visibility.Visible : Visibility.Collapsed;
            _syncingAfx = false;

            SyncAfxSourceRows();
            SyncAfxRegionRows();
            UpdateAfxLearnedSwatch();
            UpdateAfxValueLabels();
        }

        /// <summary>
        /// Maps a source toggle click to the car's interior colour source. Without a current car it
        /// only resyncs the rows, which disables them.
        /// </summary>
        private void AfxSource_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingAfx)
                return;

            var game = _plugin.CurrentGame;
            var car = _plugin.CurrentCar;
            if (string.IsNullOrEmpty(car))
            {
                SyncAfxSourceRows();
                return;
            }

            string src;
            // A checked toggle names its own source. An unchecked one falls back: Custom goes to
            // Learned when a learned colour exists, and Learned or Default go to Default, which
            // the resync re-checks.
            var checkedToggle = sender is ToggleButton tb && tb.IsChecked == true;
            if (checkedToggle)
            {
                src = sender == AfxSrcCustomToggle ? "Custom"
                    : sender == AfxSrcLearnedToggle ? "Learned" : "Default";
            }
            else
            {
                // Unchecking a row falls back: Custom goes to Learned when a learned
                // colour exists, everything else goes to Default.
                var haveLearned = _plugin.SimuLight != null
                    && _plugin.SimuLight.TryGetLearnedInteriorColor(out _, out _);
                src = sender == AfxSrcCustomToggle && haveLearned ? "Learned" : "Default";
            }

            // Picking Custom without a saved colour seeds one from the cabin hue colour.
            if (src == "Custom" && _plugin.FindGlassProfile(game, car)?.InteriorPin == null)
            {
                var ap = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = RendaTro.Interop.AutoFxParams.CreateDefault());
                _plugin.SetInteriorPinForCar(game, car, ap.CabinHueColor ?? "#281D56");
            }

            _plugin.SetInteriorSourceForCar(game, car, src);
            // The resync makes the toggles show the one source just stored.
            SyncAfxSourceRows();
        }

        /// <summary>
        /// Shows the car's saved interior source on the three toggles, enabled only when a car is
        /// current. A missing or unrecognised source reads as Default, and matching ignores case.
        /// </summary>
        private void SyncAfxSourceRows()
        {
            if (AfxSrcDefaultToggle == null || AfxSrcLearnedToggle == null || AfxSrcCustomToggle == null)
                return;
            var haveCar = !string.IsNullOrEmpty(_plugin.CurrentCar);
            var src = haveCar
                ? _plugin.FindGlassProfile(_plugin.CurrentGame, _plugin.CurrentCar)?.InteriorSource ?? "Default"
                : "Default";
            var learned = string.Equals(src, "Learned", StringComparison.OrdinalIgnoreCase);
            var custom = string.Equals(src, "Custom", StringComparison.OrdinalIgnoreCase);
            var def = !learned && !custom;

            // The Default toggle's enabled state stands in for all three. Controls are written
            // only when something differs, and under _syncingAfx, so setting IsChecked does not
            // re-enter AfxSource_Changed.
            if (AfxSrcDefaultToggle.IsEnabled != haveCar
                || (AfxSrcDefaultToggle.IsChecked == true) != def
                || (AfxSrcLearnedToggle.IsChecked == true) != learned
                || (AfxSrcCustomToggle.IsChecked == true) != custom)
            {
                _syncingAfx = true;
                AfxSrcDefaultToggle.IsEnabled = haveCar;
                AfxSrcLearnedToggle.IsEnabled = haveCar;
                AfxSrcCustomToggle.IsEnabled = haveCar;
                AfxSrcDefaultToggle.IsChecked = def;
                AfxSrcLearnedToggle.IsChecked = learned;
                AfxSrcCustomToggle.IsChecked = custom;
                _syncingAfx = false;
                UpdateAfxManualSwatch();
            }

            if (AfxLearnedPickButton != null)
                AfxLearnedPickButton.IsEnabled = haveCar;
            if (AfxManualPickButton != null)
                AfxManualPickButton.IsEnabled = haveCar;
            if (AfxLearnedResumeButton != null)
            {
                // The resume button appears only when the car's profile has InteriorLearnedHeld
                // set.
                var held = haveCar && _plugin.FindGlassProfile(_plugin.CurrentGame, _plugin.CurrentCar)?.InteriorLearnedHeld == true;
                AfxLearnedResumeButton.Visibility = held ? Visibility.Visible : Visibility.Collapsed;
            }
            UpdateAfxDefaultSwatch();
        }

        /// <summary>
        /// Shows the global default interior colour; a missing value reads as "#000000".
        /// </summary>
        private void UpdateAfxDefaultSwatch()
        {
            if (AfxDefaultSwatch == null || AfxDefaultHexText == null)
                return;
            var hex = _plugin.Settings.AutoFx?.DefaultInteriorColor ?? "#000000";
            try
            {
                AfxDefaultSwatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            }
            catch
            {
                hex = "#000000";
                AfxDefaultSwatch.Background = Brushes.Black;
            }

            AfxDefaultHexText.Text = hex;
        }

        private void AfxDefaultSwatch_Click(object sender, MouseButtonEventArgs e)
        {
            var p = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = RendaTro.Interop.AutoFxParams.CreateDefault());
            // The popup starts on the current default. Its callback stores the pick, passes the
            // parameters to SimuLight when present, saves settings and repaints the swatch.
            ShowColorPalettePopup((UIElement)sender, p.DefaultInteriorColor ?? "#000000", hex =>
            {
                p.DefaultInteriorColor = hex;
                _plugin.SimuLight?.SetAutoFxParams(p);
                _plugin.SaveSettings();
                UpdateAfxDefaultSwatch();
            });
        }

        private void AfxLearnedSwatch_Click(object sender, MouseButtonEventArgs e)
        {
            if (string.IsNullOrEmpty(_plugin.CurrentCar))
                return;
            var cur = AfxLearnedHexText?.Text;
            // The label can hold longer text, such as the message ApplyLearnedPick writes, so only
            // the first 7 characters are kept. Anything that does not start with "#" gets the
            // fallback colour.
            cur = cur != null && cur.Length >= 7 ? cur.Substring(0, 7) : cur;
            if (string.IsNullOrEmpty(cur) || !cur.StartsWith("#"))
                cur = "#2A2043";
            ShowColorPalettePopup((UIElement)sender, cur, ApplyLearnedPick);
        }

        private void AfxLearnedPick_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_plugin.CurrentCar))
                return;
            // A null result from the eyedropper leaves everything unchanged.
            var picked = ScreenEyedropper.Pick(Window.GetWindow(this));
            if (picked != null)
                ApplyLearnedPick(picked);
        }

        // Store a hand-picked learned tint and reflect it.
        private void ApplyLearnedPick(string hex)
        {
            // When the plugin rejects the colour, the learned label shows why and nothing is
            // refreshed.
            if (!_plugin.SetLearnedInteriorColorForCar(_plugin.CurrentGame, _plugin.CurrentCar, hex)
                && AfxLearnedHexText != null)
            {
                AfxLearnedHexText.Text = "too dark to read a colour — pick a lit pixel";
                return;
            }

            SyncAfxSourceRows();
            UpdateAfxLearnedSwatch();
            UpdateAfxLearnStatus();
        }

        private void AfxLearnedResume_Click(object sender, RoutedEventArgs e)
        {
            // Resyncs so the resume button reflects the car's held state.
            _plugin.ResumeInteriorLearning(_plugin.CurrentGame, _plugin.CurrentCar);
            SyncAfxSourceRows();
        }

        private void AfxManualPick_Click(object sender, RoutedEventArgs e)
        {
            var game = _plugin.CurrentGame;
            var car = _plugin.CurrentCar;
            if (string.IsNullOrEmpty(car))
                return;
            var picked = ScreenEyedropper.Pick(Window.GetWindow(this));
            if (picked == null)
                return;
            // An eyedropper pick becomes both the global cabin hue colour and the car's pin.
            // Without a current car, nothing happens at all.
            var p = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = RendaTro.Interop.AutoFxParams.CreateDefault());
            p.CabinHueColor = picked;
            _plugin.SetInteriorPinForCar(game, car, picked);
            // An explicit manual pick becomes the cockpit's colour source.
            _plugin.SetInteriorSourceForCar(game, car, "Custom");
            SyncAfxSourceRows();
            UpdateAfxManualSwatch();
        }

        private void AfxManualSwatch_Click(object sender, MouseButtonEventArgs e)
        {
            var p = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = RendaTro.Interop.AutoFxParams.CreateDefault());
            var game = _plugin.CurrentGame;
            var car = _plugin.CurrentCar;
            // The popup starts from the car's pin, then the global cabin hue colour, then a fixed
            // fallback hex.
            var current = (!string.IsNullOrEmpty(car)
                ? _plugin.FindGlassProfile(game, car)?.InteriorPin
                : null) ?? p.CabinHueColor ?? "#281D56";

            ShowColorPalettePopup((UIElement)sender, current, hex =>
            {
                // The global colour is always updated; the car pin and the Custom source are set
                // only when a car was current when the popup opened.
                p.CabinHueColor = hex;
                if (!string.IsNullOrEmpty(car))
                {
                    _plugin.SetInteriorPinForCar(game, car, hex);
                    _plugin.SetInteriorSourceForCar(game, car, "Custom");
                }

                SyncAfxSourceRows();
                UpdateAfxManualSwatch();
            });
        }

        private void UpdateAfxManualSwatch()
        {
            var car = _plugin.CurrentCar;
            // Same lookup order as AfxManualSwatch_Click, so the swatch shows the colour a popup
            // would open on.
            var hex =
                (!string.IsNullOrEmpty(car)
                    ? _plugin.FindGlassProfile(_plugin.CurrentGame, car)?.InteriorPin
                    : null) ?? _plugin.Settings.AutoFx?.CabinHueColor ?? "#281D56";

            if (AfxManualSwatch != null)
            {
                // A value that cannot be parsed leaves the previous background, while the text
                // still shows the raw hex.
                try
                {
                    AfxManualSwatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                }
                catch
                {
                }
            }

            if (AfxManualHexText != null)
                AfxManualHexText.Text = hex;
        }

        private void AfxResetLearning_Click(object sender, RoutedEventArgs e)
        {
            var car = _plugin.CurrentCar;
            if (string.IsNullOrEmpty(car))
                return;
            // Needs a current car; after the reset, the source rows, learned swatch and learn
            // status are refreshed to match.
            _plugin.ResetCockpitLearning(_plugin.CurrentGame, car);
            SyncAfxSourceRows();
            UpdateAfxLearnedSwatch();
            UpdateAfxLearnStatus();
        }
    }
}
