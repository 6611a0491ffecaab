/*
 * Keeps the settings page in step with the plugin. It refreshes the setup tour's labels from
 * counts passed in, switches the sample overlay, and edits each car's interior colour record
 * through three exclusive source buttons, palettes and an eyedropper. Every colour panel goes
 * through TryGetColourCar, so buttons, swatches and pick handlers all act on one car: the live
 * car, else the last driven car, else the car with a saved picture. The _syncingAfx flag mutes
 * change handlers while code sets toggle states. After each write through a plugin method, the
 * Sync and Update methods read the records again, so the controls show what was stored.
 * PollAutoFxShot can be called repeatedly: it compares a capture-shape revision and a shot
 * sequence with stored copies and only redraws when something changed, falling back to a saved
 * JPEG when no live frame exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RendaTro.Interop;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        // ════════════════════════════════════════════════════════════════════
        // Tour + connection pills
        // ════════════════════════════════════════════════════════════════════

        private void UpdateTourLiveLabels(bool enabled, bool devicesOk, bool captureOk, int devs, int segs, int disconnected)
        {
            // While the welcome overlay is hidden, nothing below runs, including the summary and
            // screen-button steps. The null checks on every named element let this run even when
            // an element is not there.
            if (WelcomeOverlay == null || WelcomeOverlay.Visibility != Visibility.Visible) return;
            // The lit count is segs minus disconnected. For example, segs 8 and disconnected 3
            // gives "5 of 8 units lit". With none disconnected it reads "8 of 8". When segs is
            // zero or less, the not-found text wins whatever disconnected holds.
            if (WelcomeLightsChip != null)
                WelcomeLightsChip.Text = segs <= 0
                    ? "no lights found yet"
                    : (disconnected > 0 ? (segs - disconnected) + " of " + segs + " units lit" : segs + " of " + segs + " units lit");
            if (WelcomeWatchVal != null)
            {
                // A missing SimuLight gives a null status through the null-conditional, so the
                // fallback text shows even when captureOk is true.
                string capSrc = _plugin.SimuLight?.CaptureSourceStatus;
                WelcomeWatchVal.Text = captureOk && !string.IsNullOrWhiteSpace(capSrc) ? capSrc : "no screen picked yet";
            }
            // The fact lines copy the texts just built for the welcome chips, so they must be set
            // after them. A null welcome chip leaves the matching fact line as it was.
            if (TourFactLights != null && WelcomeLightsChip != null) TourFactLights.Text = WelcomeLightsChip.Text;
            if (TourFactWatch != null && WelcomeWatchVal != null) TourFactWatch.Text = WelcomeWatchVal.Text;

            // For example, devs 1 and segs 3 gives "1 device, 3 light units". Devices and units
            // are counted separately, so devs can be non-zero while segs is zero.
            if (TourDevicesText != null)
                TourDevicesText.Text = devs == 0
                    ? "No lights yet. Add them in SimHub's Ambient Lights, then press Refresh devices."
                    : (devs + " device" + (devs == 1 ? "" : "s") + ", " + segs + " light unit" + (segs == 1 ? "" : "s"));
            if (TourConnChip != null)
            {
                // The choice is keyed on devs, not segs, so devices that report no units show "All
                // 0 connected".
                TourConnChip.Text = devs == 0
                    ? "Looking for your lights…"
                    : (disconnected > 0 ? (devs - disconnected) + " of " + devs + " connected. The rest spread to cover the gap." : "All " + segs + " connected");
                TourConnChip.Foreground = new SolidColorBrush(Color.FromRgb(0xE9, 0xA2, 0x4A));
            }
            // For up to 10 seconds after a capture switch, while capture
            // is not back yet, the capture text is left alone and the
            // diagnostic line says the engine is rebuilding.
            bool captureSwitching = !captureOk && (DateTime.UtcNow - _tourCaptureSwitchUtc).TotalSeconds < 10;
            if (TourCaptureText != null && !captureSwitching)
                TourCaptureText.Text = captureOk ? "Capture is live: you're seeing what the lights see." : "No capture yet. Click the screens the game is on.";
            // The diagnostic line has three states: rebuilding during the switch window, sampling
            // when capture is OK, otherwise waiting. For example, a switch 4 s ago with capture
            // down gives "rebuilding" and leaves the capture text alone; at 11 s the waiting text
            // returns.
            if (TourCaptureDiag != null)
                TourCaptureDiag.Text = captureSwitching ? "capture: engine rebuilding…"
                                      : (captureOk ? "capture OK · sampling live" : "capture: waiting for a source");

            // The screen list may arrive after the tour's screen step is
            // already showing; build its buttons as soon as it does.
            if (TourScreensPanel != null && TourScreensPanel.Children.Count == 0
                && _captureSources.Count > 0
                && TourStep2 != null && TourStep2.Visibility == Visibility.Visible)
                BuildTourScreens();

            // Each flag picks a tick or an open circle on its own line. The unit count shows even
            // when devicesOk is false.
            if (TourSummaryText != null)
                TourSummaryText.Text =
                    (enabled ? "✓" : "○") + " plugin on\n" +
                    (devicesOk ? "✓" : "○") + " lights connected   " + segs + " unit" + (segs == 1 ? "" : "s") + "\n" +
                    (captureOk ? "✓" : "○") + " capture            " + (captureOk ? "live" : "not yet") + "\n" +
                    "→ learns your car on the first drive";
        }

        // ── Sample overlay ──

        // Corner thumbnail vs full-screen only changes how the sample
        // overlay is drawn; the on/off toggle works in either view.
        private void OverlayToggle_Click(object sender, RoutedEventArgs e)
        {
            // The label is read back from SampleOverlayOn after the toggle, so it shows the state
            // the plugin ended in, not an assumed flip.
            _plugin.ToggleSampleOverlay();
            UpdateOverlayButtons();
        }

        private void OverlayMode_Click(object sender, RoutedEventArgs e)
        {
            // Only Thumbnail leads to InPlace. Any other current mode goes to Thumbnail, so
            // repeated clicks alternate between the two.
            var target = _plugin.OverlayModePref == OverlayMode.Thumbnail
                ? OverlayMode.InPlace : OverlayMode.Thumbnail;
            _plugin.SetOverlayMode(target);
            UpdateOverlayButtons();
        }

        /// <summary>
        /// Both labels come from plugin state rather than local fields, so they stay right even
        /// when the mode or toggle is changed from elsewhere.
        /// </summary>
        private void UpdateOverlayButtons()
        {
            if (OverlayToggleButton != null) OverlayToggleButton.Content = _plugin.SampleOverlayOn ? "Sample overlay: on" : "Sample overlay: off";
            if (OverlayModeButton != null) OverlayModeButton.Content = _plugin.OverlayModePref == OverlayMode.Thumbnail ? "View: Corner" : "View: Full-screen";
        }

        // ════════════════════════════════════════════════════════════════════
        // AutoFX controls
        // ════════════════════════════════════════════════════════════════════

        private void SyncAutoFxControls()
        {
            // Missing AutoFx settings are created and stored in place, so every later read has an
            // object. The same idiom is repeated in the handlers below.
            var a = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = AutoFxParams.CreateDefault());
            // The flag stays up while each control is set, so change handlers such as
            // AfxSource_Changed return at once instead of writing values back into the settings
            // they came from.
            _syncingAfx = true;
            if (AfxCabinHueToggle != null) AfxCabinHueToggle.IsChecked = a.CabinHueEnabled;
            if (AfxFitBarsToggle != null) AfxFitBarsToggle.IsChecked = a.FitBarsToScreen;
            if (AfxChipMask != null) AfxChipMask.IsChecked = a.ShowMaskOverlay;
            if (AfxChipZones != null) AfxChipZones.IsChecked = a.ShowZoneOverlay;
            if (AfxChipBars != null) AfxChipBars.IsChecked = a.ShowBarOverlay;
            if (AfxStrengthSlider != null) Dial.SetRaw(AfxStrengthSlider, a.CabinHueStrength);
            if (AfxVibranceSlider != null) Dial.SetRaw(AfxVibranceSlider, a.CabinVibrance);
            if (AfxIdleBrightSlider != null) Dial.SetRaw(AfxIdleBrightSlider, a.IdleBrightness);
            if (AfxReactivitySlider != null) Dial.SetRaw(AfxReactivitySlider, a.Reactivity);
            if (AfxRespLabToggle != null) AfxRespLabToggle.IsChecked = a.ResponseLab;
            if (AfxRespLoSlider != null) Dial.SetRaw(AfxRespLoSlider, a.ResponseTriggerLo);
            if (AfxRespHiSlider != null) Dial.SetRaw(AfxRespHiSlider, a.ResponseTriggerHi);
            if (AfxRespSpeedSlider != null) Dial.SetRaw(AfxRespSpeedSlider, a.ResponseSpeed);
            if (AfxRespSustainSlider != null) Dial.SetRaw(AfxRespSustainSlider, a.ResponseSustain);
            // The lab and day panels follow their toggles' stored values, hiding their sliders
            // when the feature is off.
            if (AfxRespLabPanel != null) AfxRespLabPanel.Visibility = a.ResponseLab ? Visibility.Visible : Visibility.Collapsed;
            if (AfxDayToggle != null) AfxDayToggle.IsChecked = a.DayResponse;
            if (AfxDayBrightSlider != null) Dial.SetRaw(AfxDayBrightSlider, a.DayBrightness);
            if (AfxDayContrastSlider != null) Dial.SetRaw(AfxDayContrastSlider, a.DayContrast);
            if (AfxDayAdaptSlider != null) Dial.SetRaw(AfxDayAdaptSlider, a.DayAdapt);
            if (AfxDayPanel != null) AfxDayPanel.Visibility = a.DayResponse ? Visibility.Visible : Visibility.Collapsed;
            _syncingAfx = false;
            // These run after the flag drops. SyncAfxSourceRows raises and clears the flag itself,
            // and the swatch and label refreshes read settings directly.
            SyncAfxSourceRows();
            SyncAfxRegionRows();
            UpdateAfxLearnedSwatch();
            UpdateAfxValueLabels();
        }

        // ── Interior sources: Default / Learned / Custom ──
        // Picking a custom colour also selects Custom for the car.

        // One handler for all three source buttons. A button that was
        // checked selects its own source. A button that was unchecked
        // falls back: leaving Custom goes to Learned when the car has a
        // learned colour, anything else goes to Default.
        private void AfxSource_Changed(object sender, RoutedEventArgs e)
        {
            // Events raised while code sets the buttons carry no user choice and are ignored.
            if (_syncingAfx) return;
            if (!TryGetColourCar(out var togGame, out var togModel, out bool togLive))
            {
                // No car to decide for: put the buttons back to what
                // the record says.
                SyncAfxSourceRows();
                return;
            }

            string newSource;
            // A sender that is not a ToggleButton, or whose state is false or null, counts as an
            // uncheck.
            if (!(sender is ToggleButton t) || t.IsChecked != true)
            {
                // Works out which source the user just left. Any sender that is neither the Custom
                // nor the Learned button counts as Default.
                var priorSource = sender == AfxSrcCustomToggle ? "Custom"
                                : sender == AfxSrcLearnedToggle ? "Learned" : "Default";
                if (priorSource == "Custom")
                {
                    // Leaving Custom: use the learned colour if there
                    // is one to fall back to.
                    bool haveLearn = false;
                    // For the live car the learned colour is asked of SimuLight's current
                    // learning. Otherwise the saved profile's InteriorLearned string decides. The
                    // out values are not used here.
                    if (togLive)
                    {
                        string tg; int tn;
                        if (_plugin.SimuLight != null && _plugin.SimuLight.TryGetLearnedInteriorColor(out tg, out tn))
                            haveLearn = true;
                    }
                    else
                    {
                        haveLearn = !string.IsNullOrEmpty(_plugin.FindGlassProfile(togGame, togModel)?.InteriorLearned);
                    }
                    // For example, unchecking Custom on a car with a learned colour gives Learned,
                    // and without one gives Default.
                    newSource = (sender == AfxSrcCustomToggle && haveLearn) ? "Learned" : "Default";
                }
                else
                {
                    // Unchecking Default or Learned also lands on Default, so the group never ends
                    // with nothing chosen. The resync below checks the right button again.
                    newSource = "Default";
                }
            }
            else
            {
                newSource = sender == AfxSrcCustomToggle ? "Custom"
                          : sender == AfxSrcLearnedToggle ? "Learned" : "Default";
            }
            if (newSource == "Custom")
            {
                // A car without its own custom colour gets the current
                // fallback custom colour pinned; an existing pin stays.
                var existing = _plugin.FindGlassProfile(togGame, togModel);
                // This also covers a car with no profile yet, since a null profile gives a null
                // pin.
                if (existing?.InteriorPin == null)
                {
                    var p = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = AutoFxParams.CreateDefault());
                    // The pin is written before the source is switched, so a car marked Custom has
                    // a pinned colour.
                    _plugin.SetInteriorPinForCar(togGame, togModel, p.CabinHueColor ?? "#281D56");
                }
            }
            // The resync reads the record back, which unchecks the other two buttons and disables
            // all three if the car lookup now fails.
            _plugin.SetInteriorSourceForCar(togGame, togModel, newSource);
            SyncAfxSourceRows();
        }

        // Shows on the buttons what the car's record says. The buttons
        // are only touched when something differs, with the change
        // handler muted while they are set.
        private void SyncAfxSourceRows()
        {
            // The method needs all three buttons; if any is missing it leaves them, the
            // eyedroppers and the labels untouched.
            if (AfxSrcDefaultToggle == null || AfxSrcLearnedToggle == null || AfxSrcCustomToggle == null) return;

            // Without any car to edit, the buttons show Default and are
            // disabled.
            bool live = TryGetColourCar(out string game, out string model, out bool driving);

            string target;
            // With no car, the target is Default and the buttons are disabled below.
            if (!live) target = "Default";
            else
            {
                var backingPick = _plugin.FindGlassProfile(game, model);
                // A missing profile or a null source gives Default. The comparisons below ignore
                // case, and any unknown string also ends up as Default.
                target = backingPick?.InteriorSource ?? "Default";
            }

            bool wantLearned = string.Equals(target, "Learned", StringComparison.OrdinalIgnoreCase);
            bool wantCustom  = string.Equals(target, "Custom",  StringComparison.OrdinalIgnoreCase);
            bool wantDefault = !wantLearned && !wantCustom;

            // IsEnabled is only checked on the Default button because all three are always set
            // together.
            if (AfxSrcDefaultToggle.IsEnabled != live
                || AfxSrcDefaultToggle.IsChecked.GetValueOrDefault() != wantDefault
                || AfxSrcLearnedToggle.IsChecked.GetValueOrDefault() != wantLearned
                || AfxSrcCustomToggle.IsChecked.GetValueOrDefault() != wantCustom)
            {
                _syncingAfx = true;
                AfxSrcDefaultToggle.IsEnabled = live;
                AfxSrcLearnedToggle.IsEnabled = live;
                AfxSrcCustomToggle.IsEnabled = live;
                AfxSrcDefaultToggle.IsChecked = wantDefault;
                AfxSrcLearnedToggle.IsChecked = wantLearned;
                AfxSrcCustomToggle.IsChecked = wantCustom;
                _syncingAfx = false;
                // The Custom swatch is refreshed here only when the button states really changed;
                // other callers refresh it themselves.
                UpdateAfxManualSwatch();
            }

            // eyedropper buttons aren't part of the button group, so
            // they are enabled on their own
            if (AfxLearnedPickButton != null) AfxLearnedPickButton.IsEnabled = live;
            if (AfxManualPickButton != null) AfxManualPickButton.IsEnabled = live;
            // Resume shows only for a car whose profile flags its learned colour as held.
            if (AfxLearnedResumeButton != null)
            {
                bool held = live && _plugin.FindGlassProfile(game, model)?.InteriorLearnedHeld == true;
                AfxLearnedResumeButton.Visibility = held ? Visibility.Visible : Visibility.Collapsed;
            }

            // The text names the model only; the driving flag tells whether the choice applies now
            // or on the next drive.
            if (AfxSrcCarText != null)
                AfxSrcCarText.Text = !live
                    ? "Drive any car once, then its colour can be chosen here at any time."
                    : driving
                        ? "For " + model + ", the car you're driving."
                        : "For " + model + ", the car you drove last. It takes effect the next time you drive it.";

            // The default swatch does not depend on the car, so it is refreshed on every sync.
            UpdateAfxDefaultSwatch();
        }

        // The car whose records these panels edit: the live car when
        // one is driving, otherwise the car that drove last, otherwise
        // the car with a saved picture. live says whether that car is
        // being driven right now.
        private bool TryGetColourCar(out string game, out string car, out bool live)
        {
            // A live car needs only a non-empty CurrentCar. CurrentGame is passed on as it is,
            // even when empty.
            live = !string.IsNullOrEmpty(_plugin.CurrentCar);
            if (live)
            {
                game = _plugin.CurrentGame;
                car  = _plugin.CurrentCar;
                return true;
            }
            // Null Settings give null game and car, so the saved-picture profile is tried next.
            var _s = _plugin.Settings;
            game = _s?.LastDrivenGame;
            car  = _s?.LastDrivenCar;
            if (string.IsNullOrEmpty(car))
            {
                // With no last-driven car, FindSavedShotProfile returns the profile with the
                // freshest screenshot.
                var _p = FindSavedShotProfile();
                game = _p?.Game;
                car  = _p?.Car;
            }
            // Success depends only on the car name, so game can still be null for callers.
            return !string.IsNullOrEmpty(car);
        }

        private void UpdateAfxDefaultSwatch()
        {
            if (AfxDefaultSwatch == null || AfxDefaultHexText == null) return;
            string hex = _plugin.Settings.AutoFx?.DefaultInteriorColor ?? "#000000";
            // A stored string that does not parse shows black, and the label then reads "#000000"
            // rather than the bad text.
            try { AfxDefaultSwatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
            catch { hex = "#000000"; AfxDefaultSwatch.Background = Brushes.Black; }
            AfxDefaultHexText.Text = hex;
        }

        // Opens the palette for the default interior colour, which is
        // applied and saved straight away.
        private void AfxDefaultSwatch_Click(object sender, MouseButtonEventArgs e)
        {
            var p = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = AutoFxParams.CreateDefault());
            // The callback holds p, so the chosen colour goes into the settings object the palette
            // opened from. It is pushed to SimuLight when present and then saved.
            ShowColorPalettePopup((UIElement)sender, p.DefaultInteriorColor ?? "#000000", hex =>
            {
                p.DefaultInteriorColor = hex;
                _plugin.SimuLight?.SetAutoFxParams(p);
                _plugin.SaveSettings();
                UpdateAfxDefaultSwatch();
            });
        }

        /// <summary>
        /// The palette result goes through ApplyLearnedPick, the same path the eyedropper uses.
        /// </summary>
        private void AfxLearnedSwatch_Click(object sender, MouseButtonEventArgs e)
        {
            // The palette works on the same car as the source buttons:
            // the live car, else the car that drove last.
            if (!TryGetColourCar(out _, out _, out _)) return;
            // The hex label may carry a note after the colour; only its
            // first seven characters are used, and a default when it
            // holds no colour.
            string cur = AfxLearnedHexText?.Text;
            // For example, "#A1B2C3 · set by you" becomes "#A1B2C3". "learning…" becomes
            // "learnin", and "not learned yet" becomes "not lea"; neither starts with '#', so both
            // take the default. Text under seven characters is kept whole.
            cur = cur != null && cur.Length >= 7 ? cur.Substring(0, 7) : cur;
            if (string.IsNullOrEmpty(cur) || !cur.StartsWith("#")) cur = "#2A2043";
            ShowColorPalettePopup((UIElement)sender, cur, ApplyLearnedPick);
        }

        // The dropper samples the pixel where the click lands; the
        // palette stays for anyone who wants a number rather than a pixel.
        private void AfxLearnedPick_Click(object sender, RoutedEventArgs e)
        {
            // Pick returns null when cancelled, and then nothing changes.
            if (!TryGetColourCar(out _, out _, out _)) return;
            var hex = ScreenEyedropper.Pick(Window.GetWindow(this));
            if (hex != null) ApplyLearnedPick(hex);
        }

        // Writes a picked colour as the car's learned colour. A colour
        // the plugin refuses as too dark is reported on the label, which
        // is then left as it is.
        private void ApplyLearnedPick(string hex)
        {
            // The car is looked up again when the colour is applied, not captured from the caller.
            TryGetColourCar(out var pickGame, out var pickCar, out _);
            // When the plugin refuses the colour and the label exists, only the label changes. If
            // the label is missing, the refusal falls through to the refreshes.
            if (!_plugin.SetLearnedInteriorColorForCar(pickGame, pickCar, hex) && AfxLearnedHexText != null)
            {
                AfxLearnedHexText.Text = "too dark to read a colour — pick a lit pixel";
                return;
            }
            // Order: button rows first, then the learned swatch, then the status line, each
            // reading the record just written.
            SyncAfxSourceRows();
            UpdateAfxLearnedSwatch();
            UpdateAfxLearnStatus();
        }

        private void AfxLearnedResume_Click(object sender, RoutedEventArgs e)
        {
            // The refreshes run even without a car, so the controls still show the current
            // records.
            if (TryGetColourCar(out var rGame, out var rCar, out _))
                _plugin.ResumeInteriorLearning(rGame, rCar);
            SyncAfxSourceRows();
            UpdateAfxLearnedSwatch();
        }

        private void AfxManualPick_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetColourCar(out var cGame, out var cCar, out _)) return;
            var hex = ScreenEyedropper.Pick(Window.GetWindow(this));
            if (hex == null) return;  // cancelled, not cleared
            // Set both the fallback colour and the car's own colour,
            // and select Custom for the car.
            (_plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = AutoFxParams.CreateDefault())).CabinHueColor = hex;
            // The pin is written before the source, as in AfxSource_Changed. The explicit swatch
            // refresh is needed because SyncAfxSourceRows only refreshes it when button states
            // change.
            _plugin.SetInteriorPinForCar(cGame, cCar, hex);
            _plugin.SetInteriorSourceForCar(cGame, cCar, "Custom");
            SyncAfxSourceRows();
            UpdateAfxManualSwatch();
        }

        private void AfxManualSwatch_Click(object sender, MouseButtonEventArgs e)
        {
            // Unlike the eyedropper, the palette opens even with no car; then only the fallback
            // colour changes.
            var p = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = AutoFxParams.CreateDefault());
            // The palette starts from the car's own colour if set, else
            // the fallback, the same as UpdateAfxManualSwatch shows.
            TryGetColourCar(out var mGame, out var mModel, out _);
            // The profile lookup is skipped when no car name was found.
            string cur = string.IsNullOrEmpty(mModel) ? null : _plugin.FindGlassProfile(mGame, mModel)?.InteriorPin;
            if (cur == null)
                cur = p.CabinHueColor ?? "#281D56";
            // The callback holds mGame and mModel from when the palette opened, so the colour goes
            // to that car.
            ShowColorPalettePopup((UIElement)sender, cur, hex =>
            {
                p.CabinHueColor = hex;
                if (!string.IsNullOrEmpty(mModel))
                {
                    _plugin.SetInteriorPinForCar(mGame, mModel, hex);
                    _plugin.SetInteriorSourceForCar(mGame, mModel, "Custom");
                }
                SyncAfxSourceRows();
                UpdateAfxManualSwatch();
            });
        }

        // Shows the car's own custom colour, else the fallback custom
        // colour, else the built-in default.
        private void UpdateAfxManualSwatch()
        {
            // The order is the car's own pin, then the fallback colour, then the constant. An
            // unparsable string keeps the previous background while the label shows the string.
            bool ok = TryGetColourCar(out var umGame, out var umModel, out _);
            string shown = (ok ? _plugin.FindGlassProfile(umGame, umModel)?.InteriorPin : null)
                ?? _plugin.Settings.AutoFx?.CabinHueColor ?? "#281D56";
            if (AfxManualSwatch != null)
                try { AfxManualSwatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(shown)); }
                catch { }
            if (AfxManualHexText != null) AfxManualHexText.Text = shown;
        }

        // Wipes the live car's learned colour and mask both, so they
        // are learned again from scratch.
        private void AfxResetLearning_Click(object sender, RoutedEventArgs e)
        {
            // Only a car being driven can be reset; a last-driven car is ignored, which matches
            // the button being disabled below without a live car.
            string car = _plugin.CurrentCar;
            if (string.IsNullOrEmpty(car)) return;
            _plugin.ResetCockpitLearning(_plugin.CurrentGame, car);
            SyncAfxSourceRows();
            UpdateAfxLearnedSwatch();
            UpdateAfxLearnStatus();
        }

        /// <summary>
        /// Builds one status line from the mask block count, the learn age, the colour frame count
        /// and the pause state.
        /// </summary>
        private void UpdateAfxLearnStatus()
        {
            if (AfxLearnStatusText == null) return;
            string car = _plugin.CurrentCar;
            bool hasCar = !string.IsNullOrEmpty(car);
            // Reset only applies to a car that is being driven.
            if (AfxResetLearningButton != null) AfxResetLearningButton.IsEnabled = hasCar;

            // maskText is only assigned in the live branch, because the other paths return.
            int mask = 0;
            string maskText;
            if (!hasCar)
            {
                // No live drive: show the car that last drove so its
                // counters are still there to read.
                var last = FindSavedShotProfile();
                if (last != null)
                {
                    // A stale mask counts as zero and shows "—". N0 groups thousands by the
                    // current culture, so 1234 blocks reads "1,234 blocks" in English.
                    mask = _plugin.IsCockpitMaskStale(last) ? 0 : _plugin.CockpitMaskBlockCount(last.Game, last.Car);
                    // Frames are only reported when the profile holds a learned colour string.
                    var lastLearn = !string.IsNullOrEmpty(last.InteriorLearned)
                        ? string.Format("{0:N0} frames taught", last.InteriorLearnedN) : "—";
                    // NoGameDataHint can return null; a hint goes on its own line only when there
                    // is one.
                    var lastHint = NoGameDataHint();
                    AfxLearnStatusText.Text = "Last session — " + last.Car + " · Mask: "
                        + (mask > 0 ? string.Format("{0:N0} blocks", mask) : "—") + " · Colour: " + lastLearn
                        + (lastHint != null ? "\n" + lastHint : "");
                    return;
                }
                string emptyHint = NoGameDataHint();
                AfxLearnStatusText.Text = "Mask: — · Colour: — (no car live)" + (emptyHint != null ? "\n" + emptyHint : "");
                return;
            }
            else
            {
                mask = _plugin.CockpitMaskBlockCount(_plugin.CurrentGame, car);
                // Staleness comes before the count, and a zero count reads as still learning.
                maskText = _plugin.IsCockpitMaskStale(_plugin.FindGlassProfile(_plugin.CurrentGame, car))
                    ? "re-learning for your new screen setup…"
                    : (mask > 0 ? string.Format("{0:N0} blocks", mask) : "learning…");
            }
            DateTime learnedAt = _plugin.LastCockpitLearnUtc;
            // A default DateTime means no learn time, so the age is left out. Negative spans clamp
            // to zero and minutes are cut down, so 90 seconds reads "1 min ago".
            string age = learnedAt == default(DateTime) ? ""
                : " · refreshed " + (int)Math.Max(0, (DateTime.UtcNow - learnedAt).TotalMinutes) + " min ago";

            // The frame count comes from SimuLight's live learning, not from the saved profile.
            string colourTaught = _plugin.SimuLight != null
                && _plugin.SimuLight.TryGetLearnedInteriorColor(out _, out int colourFrames)
                ? string.Format("{0:N0} frames taught", colourFrames) : "learning…";

            // Paused is a state the user should see before they guess
            // that the colour data is broken.
            string holder = _plugin.LearningHoldProcessName;
            // Any non-empty process name marks learning as paused and is shown in quotes.
            string pausedText = string.IsNullOrEmpty(holder) ? ""
                : " · paused: '" + holder + "' is in front of the game";

            AfxLearnStatusText.Text = "Mask: " + maskText + age + " · Colour: " + colourTaught + pausedText;
        }

        // Shows the learned colour: with no car driving, the one saved
        // for the car the panels edit; while driving, the resting colour
        // the lights hold now.
        private void UpdateAfxLearnedSwatch()
        {
            if (AfxLearnedSwatch == null || AfxLearnedHexText == null) return;
            // The branch depends on CurrentCar directly, not on TryGetColourCar's live flag.
            if (string.IsNullOrEmpty(_plugin.CurrentCar))
            {
                bool _ok = TryGetColourCar(out var sGame, out var sModel, out _);
                var profile = _ok ? _plugin.FindGlassProfile(sGame, sModel) : null;
                var col = profile?.InteriorLearned;
                Color c;
                // A string that does not parse lands in the catch, which nulls col, so the swatch
                // goes black and the label says not learned.
                try { c = (Color)ColorConverter.ConvertFromString(col); } catch { col = null; c = Colors.Black; }
                AfxLearnedSwatch.Background = col != null ? (Brush)new SolidColorBrush(c) : Brushes.Black;
                AfxLearnedHexText.Text = col == null ? "not learned yet"
                    : profile.InteriorLearnedHeld ? col + " · set by you" : col;
                return;
            }
            // The live car shows the resting colour the lights hold now, not the saved learned
            // value. A parse failure returns and leaves the previous label.
            if (_plugin.SimuLight != null && _plugin.SimuLight.TryGetRestingInteriorColor(out var hex))
            {
                try { AfxLearnedSwatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
                catch { return; }
                bool held = _plugin.FindGlassProfile(_plugin.CurrentGame, _plugin.CurrentCar)?.InteriorLearnedHeld == true;
                AfxLearnedHexText.Text = held ? hex + " · set by you" : hex;
            }
            else
            {
                AfxLearnedSwatch.Background = Brushes.Black;
                AfxLearnedHexText.Text = "learning…";
            }
        }

        /// <summary>
        /// Meant to be called repeatedly. It only redraws when the capture-shape revision or the
        /// shot sequence moves, or when a saved picture has to be shown.
        /// </summary>
        private void PollAutoFxShot()
        {
            if (AfxShotImage == null) return;
            // Shape of the current capture; a live shot of another shape
            // is not shown.
            double liveCapAspect = _plugin.CaptureAspect;

            // Screens changed while no saved row is being viewed: the
            // picture on show is stale, so drop it and wait for a fresh
            // auto-shot.
            int rev = _plugin.CaptureShapeRevision;
            // When the revision has moved and a library row is on show, only the revision is
            // stored; ShowSavedShot then decides whether that picture fits.
            if (rev != _afxCaptureRev)
            {
                _afxCaptureRev = rev;
                if (_libViewProfile == null)
                {
                    // Resetting the sequence to zero makes the next fitting auto-shot draw,
                    // whatever its number, and lets the saved fallback below run again.
                    _afxShotLastSeq = 0;
                    AfxShotImage.Source = null;
                    // Only a positive aspect is taken; otherwise the previous one keeps sizing the
                    // empty host.
                    if (liveCapAspect > 0) _afxShotAspect = liveCapAspect;
                    if (AfxShotNoFrame != null)
                    {
                        AfxShotNoFrame.Text = AfxNoFrameNewScreens;
                        AfxShotNoFrame.Visibility = Visibility.Visible;
                    }
                    if (AfxShotCaption != null) AfxShotCaption.Text = "";
                    UpdateAfxHostSize();
                    RedrawAfxOverlays();
                    UpdateAfxLearnStatus();
                }
            }

            // The library view wins on every poll; ShowSavedShot's decode cache keeps the repeated
            // calls cheap.
            if (_libViewProfile != null) { ShowSavedShot(_libViewProfile); return; }

            // If an AutoFX shot has arrived this session, show it.
            // WriteableBitmap is reused while dimensions are stable;
            // it only re-allocates when the capture resolution changes.
            int shotSeq = _plugin.AutoFxShotSeq;
            // A shot is shown when its sequence is non-zero, the plugin hands one over, and either
            // aspect is unknown or SameCaptureShape accepts its ratio. For example, 1920×1080
            // gives 1.777…. A rejected shot falls through to the fallback checks.
            if (shotSeq != 0 && _plugin.TryGetAutoFxShot(out var shotBgra, out var sw, out var sh, out var sgame, out var scar)
                && (liveCapAspect <= 0 || sh <= 0 || BrilaZoPlugin.SameCaptureShape((double)sw / sh, liveCapAspect)))
            {
                // The same sequence means this frame is already on screen, so it returns without
                // redrawing.
                if (shotSeq != _afxShotLastSeq)
                {
                    _afxShotLastSeq = shotSeq;
                    if (_afxShotBmp == null || _afxShotBmp.PixelWidth != sw || _afxShotBmp.PixelHeight != sh)
                        _afxShotBmp = new WriteableBitmap(sw, sh, 96, 96, PixelFormats.Bgra32, null);
                    // The stride is four bytes per Bgra32 pixel, so a 1920-wide shot has 7680-byte
                    // rows.
                    _afxShotBmp.WritePixels(new Int32Rect(0, 0, sw, sh), shotBgra, sw * 4, 0);
                    AfxShotImage.Source = _afxShotBmp;
                    // The overlays follow the aspect of the shot now shown.
                    _afxShotAspect = sh > 0 ? (double)sw / sh : _afxShotAspect;
                    if (AfxShotNoFrame != null) AfxShotNoFrame.Visibility = Visibility.Collapsed;
                    if (AfxShotCaption != null) AfxShotCaption.Text = "Auto-captured · " + (sgame ?? "?") + " · " + (scar ?? "?");
                    // Already showing the live shot: no way back needed.
                    if (AfxShotBackLiveButton != null) AfxShotBackLiveButton.Visibility = Visibility.Collapsed;
                    UpdateAfxHostSize();
                    RedrawAfxOverlays();
                }
                return;
            }

            // Once a live shot has been shown, or any image is up, the saved fallback is not
            // tried, so it cannot replace the picture on show.
            if (_afxShotLastSeq != 0 || AfxShotImage.Source != null) return;

            // No AutoFX frame: show the saved screenshot of the last
            // session's car, if there is one.
            var p = FindSavedShotProfile();
            // Passing true changes only the caption to mark the picture as from the last session.
            if (p != null) ShowSavedShot(p, true);
        }

        private void AfxShotRetake_Click(object sender, RoutedEventArgs e)
        {
            // The library selection is cleared before the retake, so later polls show the live
            // shot. The caption prefers the plugin's hint when there is one.
            _libViewProfile = null;
            SelectLibraryRow(null);
            _plugin.RetakeAutoFxScreenshot();
            if (AfxShotCaption != null) AfxShotCaption.Text = NoGameDataHint() ?? "Retaking — get on track with the game in focus…";
        }

        private void AfxShotBackLive_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the source and the sequence forces the poll to redraw. If no fitting shot
            // exists, the poll falls through to the saved picture.
            _libViewProfile = null;
            SelectLibraryRow(null);
            // Forget the shown sequence so the latest shot is loaded again.
            _afxShotLastSeq = 0;
            AfxShotImage.Source = null;
            PollAutoFxShot();
            RedrawAfxOverlays();
        }

        // The decoded saved picture is cached per game and car, so the
        // poll only decodes the JPEG again when another car's picture
        // is shown.
        private void ShowSavedShot(VehicleProfile p, bool fromLastSession = false)
        {
            // A null profile or a missing image control changes nothing.
            if (p == null || AfxShotImage == null) return;
            bool stale = false;
            // With no JPEG the cache key is cleared, so the next saved picture is always decoded
            // fresh.
            if (p.AfxShotJpeg == null) { AfxShotImage.Source = null; _afxSavedShotKey = null; }
            else
            {
                // The key is "Game::Car" compared without case, with "?" standing in for a null
                // game.
                string key = (p.Game ?? "?") + "::" + p.Car;
                if (!string.Equals(_afxSavedShotKey, key, StringComparison.OrdinalIgnoreCase) || _afxSavedShotBmp == null)
                { try { using (var ms = new System.IO.MemoryStream(p.AfxShotJpeg)) { var bi = new BitmapImage(); bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = ms; bi.EndInit(); bi.Freeze(); _afxSavedShotBmp = bi; _afxSavedShotKey = key; } } catch { return; } }
                AfxShotImage.Source = _afxSavedShotBmp;
                // The aspect comes from the decoded pixels; for example, 1280×720 gives 1.777….
                _afxShotAspect = _afxSavedShotBmp.PixelHeight > 0 ? (double)_afxSavedShotBmp.PixelWidth / _afxSavedShotBmp.PixelHeight : _afxShotAspect;
                // Outside the library view, a saved picture whose shape
                // doesn't match the current capture, or that the plugin
                // marks as stale, is from an old screen setup and is
                // not shown.
                double capAspect = _plugin.CaptureAspect;
                // In the library view a saved picture is shown whatever its shape.
                if (_libViewProfile == null && (
                        (capAspect > 0 && !BrilaZoPlugin.SameCaptureShape(_afxShotAspect, capAspect)) || _plugin.IsSavedShotStale(p)))
                {
                    stale = true;
                    // Clear the source so the host switches back to the
                    // no-frame sizing at the capture's aspect.
                    AfxShotImage.Source = null;
                    _afxShotAspect = capAspect;
                }
            }
            if (AfxShotNoFrame != null)
            {
                // Say why no frame has come, when the plugin knows.
                string hint = NoGameDataHint();
                // The stale or waiting text gets the plugin's hint on a second line when one is
                // reported.
                AfxShotNoFrame.Text = (stale ? AfxNoFrameNewScreens : AfxNoFrameWaiting) + (hint != null ? "\n" + hint : "");
                // Visibility follows the image source, so it covers both a missing JPEG and a
                // picture cleared as stale.
                AfxShotNoFrame.Visibility = AfxShotImage.Source == null ? Visibility.Visible : Visibility.Collapsed;
            }
            if (AfxShotCaption != null) AfxShotCaption.Text = stale
                ? "Saved picture is from your old screen setup · " + (p.Game ?? "?") + " · " + p.Car
                : (fromLastSession ? "Saved (last session)" : "Saved") + " · " + (p.Game ?? "?") + " · " + p.Car;
            // A saved row from the library is on show: offer the way
            // back to the live picture.
            if (AfxShotBackLiveButton != null)
                AfxShotBackLiveButton.Visibility = _libViewProfile != null ? Visibility.Visible : Visibility.Collapsed;
            // Host size is updated before the overlays are drawn, the same order PollAutoFxShot
            // uses.
            UpdateAfxHostSize();
            RedrawAfxOverlays();
        }

        // The profile of the car that drove last, else the learned
        // profile with the freshest screenshot.
        private VehicleProfile FindSavedShotProfile()
        {
            // An empty list gives null, which every caller checks.
            var list = _plugin.LearnedProfiles();
            if (list.Count == 0) return null;
            // Game and car must both match without case. A null LastDrivenGame only matches a
            // profile whose Game is also null.
            var s = _plugin.Settings;
            // LastDrivenCar first: distinct cars can share a display name.
            if (!string.IsNullOrEmpty(s?.LastDrivenCar))
                foreach (var q in list)
                    if (string.Equals(q.Game, s.LastDrivenGame, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(q.Car, s.LastDrivenCar, StringComparison.OrdinalIgnoreCase)) return q;
            // Ties keep the earlier profile in list order. A profile with no picture can still be
            // chosen when none has a later timestamp, and ShowSavedShot handles its null JPEG.
            VehicleProfile best = null;
            foreach (var q in list)
                if (best == null || q.AfxShotTicks > best.AfxShotTicks) best = q;
            return best;
        }
    }
}
