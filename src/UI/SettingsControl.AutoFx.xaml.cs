/*
 * Keeps the settings panel's controls and the plugin's stored settings in step, in both
 * directions. Handlers write control values into `_plugin.Settings` (mostly its `AutoFx` block),
 * push them to the plugin and save. Sync methods write settings back into controls, and the flags
 * `_syncingAfx`, `_syncingRefit` and `_syncingEss` let them do so without those writes being
 * handled as new user edits. The Simple and Advanced views share one Look block and a section
 * rail. Colours come from resource tokens that a theme switch replaces, so code that paints
 * brushes directly is run again after each switch.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RendaTro.Interop;
using SimHub.Plugins.Styles;

namespace RendaTro.UI
{
    public partial class SettingsControl
    {
        private void UpdateAfxHostSize()
        {
            // Returns early before layout has run, when the outer box has no size yet; the
            // SizeChanged handler calls this again once it does.
            if (AfxShotOuter == null || AfxShotHost == null) return;
            double w = AfxShotOuter.ActualWidth, h = AfxShotOuter.ActualHeight;
            if (w <= 0 || h <= 0) return;
            // Uses the captured shot's aspect ratio when it is known and otherwise falls back to
            // 32:9.
            double aspect = _afxShotAspect > 0 ? _afxShotAspect : (32.0 / 9.0);
            // Fits the host inside the outer box at that aspect. Starting at full width, an
            // 800x300 box at 32:9 gives 800x225. An 800x200 box gives a height of 225, which is
            // too tall, so the height is clamped to 200 and the width becomes 711.1.
            double targetW = w;
            double targetH = targetW / aspect;
            if (targetH > h) { targetH = h; targetW = targetH * aspect; }
            AfxShotHost.Width = targetW;
            AfxShotHost.Height = targetH;
        }
        private void AfxShotOuter_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The host must be resized before the zones are redrawn, because the redraw works
            // inside the new host size.
            UpdateAfxHostSize();
            RedrawAfxZones();
        }

        // Fit the two bars in the shot. Redraw; the live renderer (and ambient) picks it up.
        private void AfxFitBars_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingAfx) return;
            // Creates default AutoFx parameters the first time they are needed. They are stored
            // back into Settings so that later edits and saves keep them.
            var p = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = AutoFxParams.CreateDefault());
            p.FitBarsToScreen = AfxFitBarsToggle == null ? false : (AfxFitBarsToggle.IsChecked ?? false);
            _plugin.SaveSettings();
            // This toggle saves at once and asks for a layout update; the slider handlers below
            // defer their saves through SaveSoon.
            _plugin.UpdateImmersionLayout(true);
            RedrawAfxOverlays();
        }

        // Exclusive three-way region. An unchecked toggle falls back to Interior.
        private void AfxRegion_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingAfx) return;
            // Any unchecked toggle, or a sender that is not a ToggleButton, resolves to Interior.
            // Checking Interior also ends on the fallback, so Interior is the default in both
            // cases.
            var tb = sender as ToggleButton;
            bool on = sender is ToggleButton && (tb.IsChecked ?? false);
            string v = !on ? "Interior"
                     : sender == (object)AfxRegionWindowsToggle ? "Windows"
                     : sender == (object)AfxRegionWholeToggle   ? "Whole" : "Interior";
            var p = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = AutoFxParams.CreateDefault());
            p.SampleRegion = v;
            _plugin.ApplyAutoFx(true);
            // Makes the three toggles exclusive again by clearing the two that were not clicked.
            SyncAfxRegionRows();
        }
        private void SyncAfxRegionRows()
        {
            // Maps the stored region onto the three toggles without regard to case. A null AutoFx,
            // a null region or any value other than Windows or Whole shows as Interior.
            if (AfxRegionInteriorToggle == null || AfxRegionWindowsToggle == null || AfxRegionWholeToggle == null) return;
            string r = (_plugin.Settings.AutoFx == null ? "Interior" : _plugin.Settings.AutoFx.SampleRegion) ?? "Interior";
            bool w = string.Equals(r, "Windows", StringComparison.OrdinalIgnoreCase);
            bool d = string.Equals(r, "Whole",   StringComparison.OrdinalIgnoreCase);
            bool ins = !w && !d;
            // Writes only when a toggle differs from the stored state, so a call while already in
            // step raises no events.
            if ((AfxRegionInteriorToggle.IsChecked ?? false) != ins || (AfxRegionWindowsToggle.IsChecked ?? false) != w || (AfxRegionWholeToggle.IsChecked ?? false) != d)
            {
                // While the flag is set, the Checked and Unchecked events raised by these
                // assignments are ignored by AfxRegion_Changed, which stops them from overwriting
                // SampleRegion.
                _syncingAfx = true;
                AfxRegionInteriorToggle.IsChecked = ins;
                AfxRegionWindowsToggle.IsChecked  = w;
                AfxRegionWholeToggle.IsChecked    = d;
                _syncingAfx = false;
            }
        }

        private void AfxReactivity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingAfx) return;
            var p = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = AutoFxParams.CreateDefault());
            // 1.6 is the value used when the slider does not exist; otherwise the value is read
            // through Dial.Raw.
            p.Reactivity = AfxReactivitySlider == null ? 1.6 : Dial.Raw(AfxReactivitySlider);
            Dial.Show(AfxReactivityValue, AfxReactivitySlider);
            _plugin.ApplyAutoFx(false);
            SaveSoon();
            // Mirrors the new value into the Essentials Sensitivity slider, so the Basic view
            // stays in step with this Advanced slider.
            SyncEssentialsFromRaw();
        }

        // The Response lab card (advanced-only).
        private void AfxRespLab_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingAfx) return;
            var p = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = AutoFxParams.CreateDefault());
            p.ResponseLab = AfxRespLabToggle == null ? false : (AfxRespLabToggle.IsChecked ?? false);
            // The tuning panel is shown only while the lab is on.
            if (AfxRespLabPanel != null)
                AfxRespLabPanel.Visibility = p.ResponseLab ? Visibility.Visible : Visibility.Collapsed;
            _plugin.ApplyAutoFx(true);
        }

        private void AfxRespSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingAfx) return;
            var p = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = AutoFxParams.CreateDefault());
            // All four values are read again on any slider change, so one handler serves every
            // slider in the card. Each literal is used only when its slider does not exist.
            p.ResponseTriggerLo = AfxRespLoSlider    == null ? 1.6 : Dial.Raw(AfxRespLoSlider);
            p.ResponseTriggerHi = AfxRespHiSlider    == null ? 3.5 : Dial.Raw(AfxRespHiSlider);
            p.ResponseSpeed     = AfxRespSpeedSlider == null ? 1.0 : Dial.Raw(AfxRespSpeedSlider);
            p.ResponseSustain   = AfxRespSustainSlider == null ? 0.0 : Dial.Raw(AfxRespSustainSlider);
            UpdateAfxRespValueLabels();
            _plugin.ApplyAutoFx(false);
            SaveSoon();
        }
        /// <summary>
        /// Only moves the sliders to these values. It writes nothing to AutoFx itself, so the
        /// stored values change only through whatever runs when the sliders' values change.
        /// </summary>
        private void AfxRespReset_Click(object sender, RoutedEventArgs e)
        {
            if (AfxRespLoSlider != null)    Dial.SetRaw(AfxRespLoSlider, 1.6);
            if (AfxRespHiSlider != null)    Dial.SetRaw(AfxRespHiSlider, 5.0);
            if (AfxRespSpeedSlider != null) Dial.SetRaw(AfxRespSpeedSlider, 4.0);
            if (AfxRespSustainSlider != null) Dial.SetRaw(AfxRespSustainSlider, 1.0);
        }
        private void UpdateAfxRespValueLabels()
        {
            Dial.Show(AfxRespLoValue, AfxRespLoSlider);
            Dial.Show(AfxRespHiValue, AfxRespHiSlider);
            Dial.Show(AfxRespSpeedValue, AfxRespSpeedSlider);
            Dial.Show(AfxRespSustainValue, AfxRespSustainSlider);
        }

        // Day Response lab (advanced-only).
        private void AfxDayToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingAfx) return;
            var p = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = AutoFxParams.CreateDefault());
            p.DayResponse = AfxDayToggle == null ? false : (AfxDayToggle.IsChecked ?? false);
            if (AfxDayPanel != null)
                AfxDayPanel.Visibility = p.DayResponse ? Visibility.Visible : Visibility.Collapsed;
            _plugin.ApplyAutoFx(true);
        }
        private void AfxDaySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingAfx) return;
            var p = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = AutoFxParams.CreateDefault());
            // As in the Response card, all three values are read together. The literals are used
            // only when a slider does not exist.
            p.DayBrightness = AfxDayBrightSlider   == null ? 0.16 : Dial.Raw(AfxDayBrightSlider);
            p.DayContrast   = AfxDayContrastSlider == null ? 3.5  : Dial.Raw(AfxDayContrastSlider);
            p.DayAdapt      = AfxDayAdaptSlider    == null ? 3.9  : Dial.Raw(AfxDayAdaptSlider);
            UpdateAfxDayValueLabels();
            _plugin.ApplyAutoFx(false);
            SaveSoon();
        }
        /// <summary>
        /// Like the Response reset, this writes only to the sliders.
        /// </summary>
        private void AfxDayReset_Click(object sender, RoutedEventArgs e)
        {
            if (AfxDayBrightSlider != null)   Dial.SetRaw(AfxDayBrightSlider, 0.16);
            if (AfxDayContrastSlider != null) Dial.SetRaw(AfxDayContrastSlider, 3.5);
            if (AfxDayAdaptSlider != null)    Dial.SetRaw(AfxDayAdaptSlider, 3.9);
        }
        private void UpdateAfxDayValueLabels()
        {
            Dial.Show(AfxDayBrightValue, AfxDayBrightSlider);
            Dial.Show(AfxDayContrastValue, AfxDayContrastSlider);
            Dial.Show(AfxDayAdaptValue, AfxDayAdaptSlider);
        }

        // ---- Light refit (Advanced) ------------------------------------------------

        private void UpdateLightRefitStatus()
        {
            // The flag stops AutoRefit_Changed from saving settings again when the toggle is set
            // here from the stored value.
            _syncingRefit = true;
            if (AutoRefitToggle != null) AutoRefitToggle.IsChecked = _plugin.Settings.AutoLightRefit;
            _syncingRefit = false;
            if (LightRefitText == null) return;
            string s = _plugin.LightRefitStatus;
            // An empty or null status hides the text entirely, so no blank line is left.
            if (string.IsNullOrEmpty(s)) { LightRefitText.Visibility = Visibility.Collapsed; }
            else { LightRefitText.Text = s; LightRefitText.Visibility = Visibility.Visible; }
        }
        private void AutoRefit_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingRefit) return;
            // A missing toggle or an indeterminate state counts as off.
            _plugin.Settings.AutoLightRefit = AutoRefitToggle != null && (AutoRefitToggle.IsChecked ?? false);
            _plugin.SaveSettings();
        }

        // ---- Relocate the shared [Look] block into Basic or Advanced ---------------

        private void HostLookBlock(bool adv)
        {
            // One LookSharedBlock instance is moved between the two hosts rather than duplicated,
            // so both views edit the same controls.
            if (LookSharedBlock == null || BasicLookHost == null || AdvLookHost == null) return;
            ContentControl from = adv ? BasicLookHost : AdvLookHost;
            ContentControl to   = adv ? AdvLookHost  : BasicLookHost;
            // Already hosted in the target, so nothing is moved.
            if (to.Content is UIElement && ReferenceEquals(to.Content, LookSharedBlock)) return;
            // WPF lets an element have only one parent, so the block is detached from the old host
            // before it is attached to the new one.
            from.Content = null;
            to.Content = LookSharedBlock;
        }

        // ---- UI MODE switcher (Simple / Advanced footer segmented control) ---------

        private void ApplyUiMode(bool? forceAdvanced = null)
        {
            // A forceAdvanced value overrides the stored UiMode for this call only; it is not
            // saved.
            bool adv = forceAdvanced ?? string.Equals(_plugin.Settings.UiMode, "Advanced", StringComparison.OrdinalIgnoreCase);
            if (BasicSurface != null)    BasicSurface.Visibility    = adv ? Visibility.Collapsed : Visibility.Visible;
            if (AdvancedSurface != null) AdvancedSurface.Visibility = adv ? Visibility.Visible   : Visibility.Collapsed;
            HostLookBlock(adv);
            // The first time Advanced shows with no section chosen, the rail opens on Bars.
            if (adv && _advSection == null) ShowAdvancedSection("Bars");

            if (UiModeSimpleSeg != null && UiModeAdvSeg != null)
            {
                // The active segment takes the RafDay fill with RafOnLight text, and the idle one
                // stays transparent with RafLabel text. The same scheme is used by
                // StyleThemeSegments.
                var accentB = (Brush)FindResource("RafDay");
                var dayB    = (Brush)FindResource("RafLabel");
                var ononB   = (Brush)FindResource("RafOnLight");
                UiModeSimpleSeg.Background = adv ? Brushes.Transparent : accentB;
                UiModeAdvSeg.Background    = adv ? accentB             : Brushes.Transparent;
                if (UiModeSimpleText != null) UiModeSimpleText.Foreground = adv ? dayB : ononB;
                if (UiModeAdvText    != null) UiModeAdvText.Foreground    = adv ? ononB : dayB;
            }

            // These blocks are only made visible and expanded here; returning to Simple does not
            // collapse them again in this method.
            if (adv)
            {
                // Uncurate the disclosed blocks the moment Advanced shows.
                if (ColorAdvancedExpander != null) { ColorAdvancedExpander.Visibility = Visibility.Visible; ColorAdvancedExpander.IsExpanded = true; }
                if (AfxAdvSamplingExpander != null) { AfxAdvSamplingExpander.Visibility = Visibility.Visible; AfxAdvSamplingExpander.IsExpanded = true; }
                if (AfxRespLabSection != null)        AfxRespLabSection.Visibility = Visibility.Visible;
                if (AfxDaySection != null)       AfxDaySection.Visibility = Visibility.Visible;
                if (ResponseTuningCard != null)  ResponseTuningCard.Visibility = Visibility.Visible;
            }
        }

        // ---- ADVANCED RAIL: swap the one scroll surface between sections -----------

        private void AdvancedRail_Click(object sender, MouseButtonEventArgs e)
        {
            // The clicked rail item's Tag carries the section key; an item without one does
            // nothing.
            string key = (sender as FrameworkElement)?.Tag as string;
            if (!string.IsNullOrEmpty(key)) ShowAdvancedSection(key);
        }

        private Brush GroupLitBrush()
        {
            // Builds a horizontal wash of the current accent colour. It starts at alpha 14 and
            // fades to fully transparent at 78% of the width.
            Color a = ((SolidColorBrush)FindResource("RafAccent")).Color;
            var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0),
                GradientStops = { new GradientStop(Color.FromArgb(14, a.R, a.G, a.B), 0.0),
                                  new GradientStop(Color.FromArgb(0, a.R, a.G, a.B), 0.78) } };
            // Freezing makes the brush immutable, so the same instance can be shared across
            // elements.
            b.Freeze();
            return b;
        }

        private void ShowAdvancedSection(string key)
        {
            // These maps are rebuilt on every call, so they always refer to the current named
            // elements. All of them ignore case in keys.
            var panels = new Dictionary<string, StackPanel>(StringComparer.OrdinalIgnoreCase)
            {
                { "Dashboards", SecDashboards }, { "DashInstall", SecDashInstall }, { "Bars", SecBars }, { "Placement", SecPlacement }, { "Capture", SecCapture }, { "Look", SecLook },
                { "Response", SecResponse }, { "Learning", SecLearning }, { "Quiet", SecQuiet },
                { "Flags", SecFlags }, { "Diag", SecDiag }, { "Licence", SecLicence }, { "Updates", SecUpdates }, { "Help", SecHelp }
            };
            var texts = new Dictionary<string, TextBlock>(StringComparer.OrdinalIgnoreCase)
            {
                { "Dashboards", RailTextDashboards }, { "DashInstall", RailTextDashInstall }, { "Bars", RailTextBars }, { "Placement", RailTextPlacement }, { "Capture", RailTextCapture }, { "Look", RailTextLook },
                { "Response", RailTextResponse }, { "Learning", RailTextLearning }, { "Quiet", RailTextQuiet },
                { "Flags", RailTextFlags }, { "Diag", RailTextDiag }, { "Licence", RailTextLicence }, { "Updates", RailTextUpdates }, { "Help", RailTextHelp }
            };
            var headers = new Dictionary<string, Panel>(StringComparer.OrdinalIgnoreCase)
            {
                { "Dash", GrpDash }, { "Rig", GrpRig }, { "Light", GrpLight }, { "Race", GrpRace }, { "System", GrpSystem }
            };
            var counts = new Dictionary<string, TextBlock[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "Dash", new[] { GrpDashText, GrpDashCount } },
                { "Rig", new[] { GrpRigText, GrpRigCount } },
                { "Light", new[] { GrpLightText, GrpLightCount } },
                { "Race", new[] { GrpRaceText, GrpRaceCount } },
                { "System", new[] { GrpSystemText, GrpSystemCount } }
            };

            // An unknown key leaves the current section and styling unchanged.
            if (!panels.ContainsKey(key)) return;
            _advSection = key;

            var accentB  = (Brush)FindResource("RafAccent");
            var textDimB = (Brush)FindResource("RafTextDim");
            var dayLblB  = (Brush)FindResource("RafLabel");
            var dayB     = (Brush)FindResource("RafDay");

            string parentGroup;
            // AdvGroupOf gives the rail group of the section. If the key has no entry, parentGroup
            // stays null.
            AdvGroupOf.TryGetValue(key, out parentGroup);

            foreach (var kv in panels)
            {
                bool match = string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase);
                if (kv.Value != null) kv.Value.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                TextBlock t;
                if (texts.TryGetValue(kv.Key, out t) && t != null)
                {
                    string g; AdvGroupOf.TryGetValue(kv.Key, out g);
                    bool sameGroup = string.Equals(g, parentGroup, StringComparison.OrdinalIgnoreCase);
                    // The selected item gets RafText, items in the same group RafTextDim, and the
                    // rest RafLabel. If the selected key has no group, every other item without a
                    // group also counts as same-group, because string.Equals treats two nulls as
                    // equal.
                    t.Foreground = match ? (Brush)FindResource("RafText") : (sameGroup ? textDimB : dayLblB);
                    t.FontWeight = match ? FontWeights.Medium : FontWeights.Normal;
                    var b = t.Parent as Border;
                    // Highlights the Border that wraps the rail text, when there is one.
                    if (b != null) b.Background = match ? (Brush)FindResource("RafRaise") : Brushes.Transparent;
                }
            }
            foreach (var kv in headers)
            {
                bool match = string.Equals(kv.Key, parentGroup, StringComparison.OrdinalIgnoreCase);
                // Group header panels are always cleared. Only the label and count of the active
                // group are recoloured, with RafDay and RafAccent.
                if (kv.Value != null) kv.Value.Background = Brushes.Transparent;
                TextBlock[] ct;
                if (counts.TryGetValue(kv.Key, out ct))
                {
                    if (ct[0] != null) ct[0].Foreground = match ? dayB : textDimB;
                    if (ct[1] != null) ct[1].Foreground = match ? accentB : dayLblB;
                }
            }

            // All sections share one scroll surface, so a newly shown section starts at the top.
            AdvancedScroll?.ScrollToTop();
        }

        // Switch to Advanced mode, go to a section, and persist.
        private void GoToAdvanced(string key)
        {
            // Saves only when the mode actually changes.
            if (!string.Equals(_plugin.Settings.UiMode, "Advanced", StringComparison.OrdinalIgnoreCase))
            {
                _plugin.Settings.UiMode = "Advanced";
                _plugin.SaveSettings();
            }
            // On the first visit ApplyUiMode may open Bars, and the next call then replaces it
            // with the requested section.
            ApplyUiMode();
            ShowAdvancedSection(key);
        }


        // ---- ESSENTIALS (Basic) ---------------------------------------------------

        private void SyncEssentialsFromRaw()
        {
            // Stops re-entry while Ess_Changed is driving the raw sliders, which would otherwise
            // copy the values straight back.
            if (_syncingEss) return;
            _syncingEss = true;
            if (EssBrightnessSlider  != null && BrightnessSlider != null) EssBrightnessSlider.Value  = BrightnessSlider.Value;
            if (EssRichnessSlider    != null && SaturationSlider != null) EssRichnessSlider.Value    = SaturationSlider.Value;
            if (EssSensitivitySlider != null && AfxReactivitySlider != null) EssSensitivitySlider.Value = AfxReactivitySlider.Value;
            if (EssSmoothingSlider != null && AttackSlider != null)
            {
                // Inverse of the exponential map: attack=15·4^(2x−1)  →  x = (log(attack/15)/log 4 + 1)/2.
                double x = (Math.Log(Math.Max(1.0, Dial.Raw(AttackSlider)) / 15.0) / Math.Log(4.0) + 1.0) / 2.0;
                EssSmoothingSlider.Value = Math.Max(0.0, Math.Min(1.0, x));
            }
            _syncingEss = false;
            // The labels are updated after the flag is cleared, because the slider assignments
            // above change the shown values.
            UpdateEssValueLabels();
        }

        private void Ess_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingEss) return;
            // While the flag is set, a raw slider handler that calls SyncEssentialsFromRaw, as
            // AfxReactivity_Changed does, returns at once instead of copying values back.
            _syncingEss = true;
            if (BrightnessSlider != null && EssBrightnessSlider != null)  BrightnessSlider.Value  = EssBrightnessSlider.Value;
            if (SaturationSlider != null && EssRichnessSlider != null)    SaturationSlider.Value   = EssRichnessSlider.Value;
            if (AfxReactivitySlider != null && EssSensitivitySlider != null) AfxReactivitySlider.Value = EssSensitivitySlider.Value;
            // One Smoothing value drives both attack and decay, which share the same 4^(2x−1)
            // factor. x = 1 gives 60 and 240, and x = 0 gives 3.75 and 15; both pairs are below
            // the 500 and 1000 caps.
            if (AttackSlider != null && DecaySlider != null && EssSmoothingSlider != null)
            {
                double x = EssSmoothingSlider.Value;        // 0.5 = normal (attack 15, decay 60)
                Dial.SetRaw(AttackSlider, Math.Min(500.0,  15.0 * Math.Pow(4.0, 2.0 * x - 1.0)));
                Dial.SetRaw(DecaySlider,  Math.Min(1000.0, 60.0 * Math.Pow(4.0, 2.0 * x - 1.0)));
            }
            _syncingEss = false;
            UpdateEssValueLabels();
        }

        /// <summary>
        /// Sets only the Essentials sliders. Any change then flows to the raw sliders through
        /// Ess_Changed when those sliders raise their change events.
        /// </summary>
        private void EssReset_Click(object sender, RoutedEventArgs e)
        {
            if (EssBrightnessSlider  != null) EssBrightnessSlider.Value  = 0.5;
            if (EssRichnessSlider    != null) EssRichnessSlider.Value    = 0.5;
            if (EssSensitivitySlider != null) EssSensitivitySlider.Value = 0.5;
            if (EssSmoothingSlider   != null) EssSmoothingSlider.Value   = 0.5;
        }

        private void UpdateEssValueLabels()
        {
            Dial.Show(EssBrightnessValue, EssBrightnessSlider);
            Dial.Show(EssRichnessValue,   EssRichnessSlider);
            Dial.Show(EssSensitivityValue, EssSensitivitySlider);
            Dial.Show(EssSmoothingValue,  EssSmoothingSlider);
        }

        /// <summary>Recolour every theme token from the chosen palette, then re-style.</summary>
        private void ApplyVisualLanguage()
        {
            // A set _themeOverride wins over the stored Theme. Any value other than Light, without
            // regard to case, gives the dark palette.
            bool light = string.Equals(_themeOverride ?? _plugin.Settings.Theme, "Light", StringComparison.OrdinalIgnoreCase);
            try
            {
                // Each token is replaced with a new brush in this control's Resources. Elements
                // that reference a token dynamically repaint by themselves, but brushes assigned
                // in code do not.
                if (light)
                {
                    SetTokenBrush("RafBg", "#EDE7DC");          SetTokenBrush("RafStrip", "#F4EFE6");
                    SetTokenBrush("RafCardBg", "#F4EFE6");      SetTokenBrush("RafRaise", "#E2DACD");
                    SetTokenBrush("RafVoid", "#DBD1C1");        SetTokenBrush("RafBorder", "#AB9C82");
                    SetTokenBrush("RafText", "#14171F");        SetTokenBrush("RafTextDim", "#4B5361");
                    SetTokenBrush("RafLabel", "#565D6B");       SetTokenBrush("RafAccent", "#8A560C");
                    SetTokenBrush("RafDay", "#191D26");         SetTokenBrush("RafOnLight", "#F4EFE6");
                    SetTokenBrush("RafCobalt", "#2B4C9B");      SetTokenBrush("RafRose", "#A83E55");
                    SetTokenBrush("RafAlert", "#B8342A");       SetTokenBrush("RafTabActiveBg", "#00000000");
                    SetTokenBrush("RafTabActiveLine", "#8A560C"); SetTokenBrush("RafTabActiveText", "#14171F");

                }
                else
                {
                    SetTokenBrush("RafBg", "#07080B");          SetTokenBrush("RafStrip", "#0B0D12");
                    SetTokenBrush("RafCardBg", "#0B0D12");      SetTokenBrush("RafRaise", "#12151C");
                    SetTokenBrush("RafVoid", "#05060A");        SetTokenBrush("RafBorder", "#242A36");
                    SetTokenBrush("RafText", "#E9EBF0");        SetTokenBrush("RafTextDim", "#AEB6C4");
                    SetTokenBrush("RafLabel", "#8790A0");       SetTokenBrush("RafAccent", "#E9A24A");
                    SetTokenBrush("RafDay", "#F2E9DC");         SetTokenBrush("RafOnLight", "#0A0B0E");
                    SetTokenBrush("RafCobalt", "#2B4C9B");      SetTokenBrush("RafRose", "#C4566B");
                    SetTokenBrush("RafAlert", "#E0483C");       SetTokenBrush("RafTabActiveBg", "#00000000");
                    SetTokenBrush("RafTabActiveLine", "#E9A24A"); SetTokenBrush("RafTabActiveText", "#F2E9DC");

                }
                // The tokens read as a colour, a font and styles; the styles take their colours from
                // the brush tokens by reference, so they follow each switch.
                Resources["RafAccentColor"] = ((SolidColorBrush)Resources["RafAccent"]).Color;
                Resources["RafStencil"] = new FontFamily("Bahnschrift");
                SetTokenStyle("RafCap", typeof(TextBlock), new Setter(TextBlock.FontSizeProperty, 11.0), new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold), new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("RafLabel")));
                SetTokenStyle("RafFieldDesc", typeof(TextBlock), new Setter(TextBlock.FontSizeProperty, 12.0), new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap), new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("RafTextDim")));
                SetTokenStyle("RafPillText", typeof(TextBlock), new Setter(TextBlock.FontSizeProperty, 10.0), new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold), new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("RafTextDim")));
                SetTokenStyle("RafPill", typeof(Border), new Setter(Border.BorderThicknessProperty, new Thickness(1)), new Setter(Border.CornerRadiusProperty, new CornerRadius(9)), new Setter(Border.PaddingProperty, new Thickness(8, 1, 8, 1)));
                // The dashboard views' cards and primary buttons.
                SetTokenStyle("RafCard", typeof(Border), new Setter(Border.BackgroundProperty, new DynamicResourceExtension("RafCardBg")), new Setter(Border.CornerRadiusProperty, new CornerRadius(6)), new Setter(Border.PaddingProperty, new Thickness(12)), new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 8)));
                SetTokenStyle("RafPrimary", typeof(Button), new Setter(Control.BackgroundProperty, new DynamicResourceExtension("RafAccent")), new Setter(Control.ForegroundProperty, new DynamicResourceExtension("RafOnLight")));
                // The close band is shown only in the dark palette.
                if (CloseBand != null) CloseBand.Visibility = light ? Visibility.Collapsed : Visibility.Visible;
                // These three calls repaint everything that code painted with the old brush
                // instances, including the selected rail section.
                StyleThemeSegments(light);
                ApplyUiMode();
                if (_advSection != null) ShowAdvancedSection(_advSection);
            }
            catch (Exception ex) { SimHub.Logging.Current.Warn("[BrilaZo] Theme apply failed: " + ex.Message); }
        }

        // The Dark / Light chip exactly: active = accent fill + inverse text, idle = transparent + low-contrast.
        private void StyleThemeSegments(bool light)
        {
            if (ThemeDarkSeg == null || ThemeLightSeg == null) return;
            var accentB = (Brush)FindResource("RafDay");
            var idleFill = (Brush)FindResource("RafLabel");
            var onB     = (Brush)FindResource("RafOnLight");
            // The selected theme segment takes the RafDay fill with RafOnLight text; the other is
            // transparent with RafLabel text.
            ThemeDarkSeg.Background  = light ? Brushes.Transparent : accentB;
            ThemeLightSeg.Background = light ? accentB             : Brushes.Transparent;
            if (ThemeDarkText  != null) ThemeDarkText.Foreground  = light ? idleFill : onB;
            if (ThemeLightText != null) ThemeLightText.Foreground = light ? onB      : idleFill;
        }

        private void ThemeSeg_Click(object sender, MouseButtonEventArgs e)
        {
            string v = (sender as FrameworkElement)?.Tag as string;
            if (string.IsNullOrEmpty(v)) return;
            // Clicking the theme already in use does nothing and saves nothing.
            if (string.Equals(_plugin.Settings.Theme, v, StringComparison.OrdinalIgnoreCase)) return;
            _plugin.Settings.Theme = v;
            _plugin.SaveSettings();
            ApplyVisualLanguage();
        }
        private void SetTokenBrush(string key, string hex)
        {
            // A string that cannot be parsed as a colour throws here, and the exception is caught
            // by ApplyVisualLanguage.
            var c = (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            this.Resources[key] = new SolidColorBrush(c);
        }

        private void SkinSeg_Click(object sender, MouseButtonEventArgs e)
        {
            string v = (sender as FrameworkElement)?.Tag as string;
            if (string.IsNullOrEmpty(v)) return;
            // Works like ThemeSeg_Click, but stores the value into VisualLanguage before the
            // palette is applied again.
            if (string.Equals(_plugin.Settings.VisualLanguage, v, StringComparison.OrdinalIgnoreCase)) return;
            _plugin.Settings.VisualLanguage = v;
            _plugin.SaveSettings();
            ApplyVisualLanguage();
        }

        // ---- Guided setup / header menu ------------------------------------------

        private void ShowGuidedSetupTap_Click(object sender, MouseButtonEventArgs e)
        {
            OpenWelcome();
        }

        private void RailGuidedSetup_Click(object sender, MouseButtonEventArgs e)
        {
            OpenWelcome();
        }

        // Show or hide the wheel-button binding row and flip the link caption.
        private void TourWheelLink_Click(object sender, RoutedEventArgs e)
        {
            if (TourWheelBinding == null) return;
            // The row's visibility is the only state kept, so each click flips between shown and
            // collapsed.
            bool show = TourWheelBinding.Visibility != Visibility.Visible;
            TourWheelBinding.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (TourWheelLink != null)
            {
                // Only the first inline is checked; if it is not a Run, the row still toggles but
                // the caption stays the same.
                var run = TourWheelLink.Inlines.FirstInline as Run;
                if (run != null) run.Text = show ? "Done" : "Set a button";
            }
        }

        private void HeaderMenuButton_Click(object sender, MouseButtonEventArgs e)
        {
            // Each click on the header button flips the popup between open and closed.
            HeaderMenuPopup.IsOpen = !HeaderMenuPopup.IsOpen;
        }

        private void HeaderMenuSetup_Click(object sender, MouseButtonEventArgs e)
        {
            // The popup is closed before the guided setup opens, so it is not left open behind it.
            HeaderMenuPopup.IsOpen = false;
            ShowGuidedSetupTap_Click(sender, e);
        }

        private void UiModeSeg_Click(object sender, MouseButtonEventArgs e)
        {
            string v = (sender as FrameworkElement)?.Tag as string;
            if (string.IsNullOrEmpty(v)) return;
            // Picking the mode already in use does nothing. Otherwise the new mode is saved before
            // ApplyUiMode reads it back from Settings.
            if (string.Equals(_plugin.Settings.UiMode, v, StringComparison.OrdinalIgnoreCase)) return;
            _plugin.Settings.UiMode = v;
            _plugin.SaveSettings();
            ApplyUiMode();
        }
    }
}
