/*
 * Feeds the auto-effects preview and its status lines from the plugin, and maps the settings
 * controls back onto the plugin's settings. The learning status and swatch methods format the
 * cockpit mask and learned colour for the live car, or for the last session's profile when no car
 * is live. PollAutoFxShot paints the newest captured frame into a reused WriteableBitmap, or falls
 * back to a decoded saved JPEG. Both paths update _afxShotAspect, which UpdateAfxHostSize uses to
 * letterbox the preview. Handlers write into Settings.AutoFx, creating it with defaults when
 * missing. The _syncingAfx, _syncingRefit and _syncingEss flags stop code-driven control changes
 * from re-entering those handlers.
 */
using System;
using System.Windows;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RendaTro.Interop;
using WoteverCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RendaTro.UI
{
    public partial class SettingsControl : System.Windows.Controls.UserControl
    {
        // ------------------------------------------------------------------
        // Learning status — the cockpit mask and the learned cockpit colour.
        // ------------------------------------------------------------------
        private void UpdateAfxLearnStatus()
        {
            // With no status text element there is nothing to update, so the method returns before
            // reading any plugin state.
            if (AfxLearnStatusText == null) return;
            string car = _plugin.CurrentCar;
            // A null or empty CurrentCar counts as "no car live"; the reset button is disabled in
            // that state because nothing live can be reset.
            bool online = !string.IsNullOrEmpty(car);
            if (AfxResetLearningButton != null) AfxResetLearningButton.IsEnabled = online;

            if (!online)
            {
                // With no live car, the line describes the profile FindSavedShotProfile picks
                // instead: the last car driven, else the one with the newest shot. Its mask count
                // is asked of the plugin by that profile's game and car.
                var p = FindSavedShotProfile();
                if (p != null)
                {
                    int save = _plugin.CockpitMaskBlockCount(p.Game, p.Car);
                    // Colour counts as taught only when InteriorLearned holds text. N0 groups
                    // thousands, so an InteriorLearnedN of 12345 shows as "12,345 frames taught"
                    // under an English culture.
                    string islSave = !string.IsNullOrEmpty(p.InteriorLearned)
                        ? string.Format("{0:N0} frames taught", p.InteriorLearnedN) : "—";
                    AfxLearnStatusText.Text = "Last session — " + p.Car
                        + " · Mask: " + (save > 0 ? string.Format("{0:N0} blocks", save) : "—")
                        + " · Colour: " + islSave;
                    return;
                }
                AfxLearnStatusText.Text = "Mask: — · Colour: — (no car live)";
                return;
            }

            int blocks = _plugin.CockpitMaskBlockCount(_plugin.CurrentGame, car);
            // A zero block count reads as still learning, never as an empty mask.
            string mask = blocks > 0 ? string.Format("{0:N0} blocks", blocks) : "learning…";

            DateTime when = _plugin.LastCockpitLearnUtc;
            // default(DateTime) stands for "never learned" and drops the age part. Minutes
            // truncate toward zero, so 90 seconds ago shows "refreshed 1 min ago". Math.Max clamps
            // a timestamp ahead of the clock to 0.
            string age = when != default(DateTime)
                ? string.Format(" · refreshed {0} min ago",
                    Math.Max(0, (int)(DateTime.UtcNow - when).TotalMinutes)) : "";

            string isl;
            int islN;
            string learned;
            // A null SimuLight, or a failed TryGet, both show "learning…". Only the frame count is
            // used here; the learned string itself is discarded.
            if (_plugin.SimuLight != null && _plugin.SimuLight.TryGetLearnedInteriorColor(out learned, out islN))
                isl = string.Format("{0:N0} frames taught", islN);
            else
                isl = "learning…";

            // While another process is in front of the game, learning is paused —
            // the line must say so, or the counters appear to sit still for no reason.
            string hold = _plugin.LearningHoldProcessName;
            string heldNote = string.IsNullOrEmpty(hold) ? ""
                : " · paused: '" + hold + "' is in front of the game";

            // Order of parts: mask, optional age, colour, optional pause note, e.g. "Mask: 1,024
            // blocks · refreshed 3 min ago · Colour: learning…".
            AfxLearnStatusText.Text = "Mask: " + mask + age + " · Colour: " + isl + heldNote;
        }

        // The resting cockpit colour, as a swatch beside its hex text.
        private void UpdateAfxLearnedSwatch()
        {
            // Both the swatch and its hex label must exist, since each branch writes both.
            if (AfxLearnedSwatch == null || AfxLearnedHexText == null) return;
            string hex;
            if (_plugin.SimuLight != null
                && _plugin.SimuLight.TryGetRestingInteriorColor(out hex))
            {
                try
                {
                    // ConvertFromString returns an object, hence the cast to Color. A string it
                    // cannot parse throws before either control changes.
                    AfxLearnedSwatch.Background = new SolidColorBrush(
                        (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
                }
                catch { return; } // odd hex — leave the previous values
                // A colour held by the driver is marked as such.
                bool held = _plugin.FindGlassProfile(_plugin.CurrentGame, _plugin.CurrentCar)
                                   ?.InteriorLearnedHeld ?? false;
                // The held flag comes from the glass profile for the current game and car; a
                // missing profile counts as not held through the null-conditional and ?? false.
                AfxLearnedHexText.Text = held ? hex + " · set by you" : hex;
            }
            else
            {
                // With no resting colour, the swatch is reset to black rather than keeping an
                // earlier car's colour.
                AfxLearnedSwatch.Background = Brushes.Black;
                AfxLearnedHexText.Text = "learning…";
            }
        }

        // Sequence number of the live frame last shown, so an unchanged frame
        // isn't redrawn. 0 = nothing live shown yet.
        private int _afxShotLastSeq;
        // Replayed captures, keyed game::car, so flipping back and forth between
        // cars doesn't re-decode.
        private string _afxSavedShotKey;
        /// <summary>
        /// Decoded, frozen image for _afxSavedShotKey. It is replaced only when the key changes or
        /// it is still null, so repeated polls of the same profile reuse it.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage _afxSavedShotBmp;

        /// <summary>
        /// Target for live frames. It is recreated only when a frame's pixel size differs and is
        /// otherwise written in place.
        /// </summary>
        private System.Windows.Media.Imaging.WriteableBitmap _afxShotBmp;
        // Width / height of the frame currently in view. Captured frames are
        // viewport-aspect (16:9, 32:9…); defaulting to 32:9 keeps the preview
        // pane sized sensibly before the first frame arrives or when the feature
        // is off and we're falling back to the saved library image. Updated to
        // the exact native value each time a new frame lands.
        private double _afxShotAspect = 3.5555555555555554;

        // Pulls the most recent auto-captured frame, recreates the WriteableBitmap
        // on size changes, and paints it. If no live frame has landed yet, falls
        // back to the saved shot for the focused game::car.
        private void PollAutoFxShot()
        {
            // Without the image element there is nowhere to paint.
            if (AfxShotImage == null) return;
            // A library row being viewed takes priority over live frames on every poll.
            // ShowSavedShot then hits its cache unless the profile's key changed.
            if (_libViewProfile != null) { ShowSavedShot(_libViewProfile); return; }

            // A sequence of 0 means the plugin has no captured frame yet, so the method goes
            // straight to the saved-shot fallback.
            int seq = _plugin.AutoFxShotSeq;
            if (seq != 0)
            {
                byte[] px; int w2, h2; string shotGame, shotCar;
                // If the fetch fails despite a nonzero sequence, control falls through to the
                // fallback below.
                if (_plugin.TryGetAutoFxShot(out px, out w2, out h2, out shotGame, out shotCar))
                {
                    // Checked after the fetch: an unchanged sequence returns with no repaint, no
                    // resize and no overlay redraw.
                    if (seq == _afxShotLastSeq) return;
                    _afxShotLastSeq = seq;
                    // Ensure bitmap is current size.
                    if (_afxShotBmp == null || _afxShotBmp.PixelWidth != w2
                        || _afxShotBmp.PixelHeight != h2)
                    {
                        // Bgra32 is 4 bytes per pixel, which matches the w2 * 4 stride below. A
                        // 1920×540 frame therefore needs px to hold 1920 × 4 × 540 = 4,147,200
                        // bytes.
                        _afxShotBmp = new System.Windows.Media.Imaging.WriteableBitmap(
                            w2, h2, 96, 96,
                            System.Windows.Media.PixelFormats.Bgra32, null);
                    }
                    // Stride is bytes per row, and offset 0 means px starts at the top-left pixel.
                    _afxShotBmp.WritePixels(new System.Windows.Int32Rect(0, 0, w2, h2),
                        px, w2 * 4, 0);
                    AfxShotImage.Source = _afxShotBmp;
                    // For example, 1920×540 gives 3.5556. A zero height keeps the previous ratio
                    // instead of dividing by zero.
                    _afxShotAspect = h2 > 0 ? (double)w2 / h2 : _afxShotAspect;
                    if (AfxShotNoFrame != null)
                        AfxShotNoFrame.Visibility = System.Windows.Visibility.Collapsed;
                    if (AfxShotCaption != null)
                        AfxShotCaption.Text = "Auto-captured · "
                            + (shotGame ?? "?") + " · " + (shotCar ?? "?");
                    // The back-to-live button is hidden because live is what is showing.
                    if (AfxShotBackLiveButton != null)
                        AfxShotBackLiveButton.Visibility = System.Windows.Visibility.Collapsed;
                    // Resizing runs after the aspect update so the host's letterbox matches the
                    // frame just painted.
                    UpdateAfxHostSize();

                    // A new snapshot is a new base image: both overlay cues are
                    // stale against it.
                    RedrawAfxOverlays();
                    return;
                }
            }

            // Live ring is empty — show the saved image for the focused car (or
            // for the most-recently-saved profile if nothing's focused).
            if (_afxShotLastSeq != 0 || AfxShotImage.Source != null) return; // already showing something
            // Reached only when no live frame has been painted since the last reset and no image
            // is set. Passing true labels the caption "Saved (last session)".
            var saved = FindSavedShotProfile();
            if (saved != null) ShowSavedShot(saved, true);
        }

        private void AfxShotRetake_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clearing the library view first means the next poll goes to the live ring rather
            // than back to the library shot.
            _libViewProfile = null;
            SelectLibraryRow(null);
            // The caption is a placeholder; the next new live frame replaces it in PollAutoFxShot.
            _plugin.RetakeAutoFxScreenshot();
            if (AfxShotCaption != null)
                AfxShotCaption.Text = "Retaking — get on track with the game in focus…";
        }

        private void AfxShotBackLive_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Dropping the library view lets PollAutoFxShot skip its early ShowSavedShot branch.
            _libViewProfile = null;
            SelectLibraryRow(null);
            _afxShotLastSeq = 0;      // force redraw from the live ring
            AfxShotImage.Source = null;
            PollAutoFxShot();         // might grab a live frame, or fall back to saved
            // The poll only redraws overlays when it paints something. This call covers the case
            // where neither a live nor a saved frame exists.
            RedrawAfxOverlays();
        }

        // Decode + show a saved per-profile shot. `fromLastSession` adjusts the
        // caption so it's honest about what the user is looking at on cold open.
        private void ShowSavedShot(VehicleProfile p, bool fromLastSession = false)
        {
            // A null profile or a missing image element returns with nothing changed, including
            // the caption.
            if (p == null || AfxShotImage == null) return;
            // No saved shot — clear any image still showing.
            if (p.AfxShotJpeg == null)
            {
                // Clearing the key as well forces a fresh decode the next time a profile with a
                // shot is shown.
                AfxShotImage.Source = null;
                _afxSavedShotKey = null;
            }
            else
            {
                // The key joins game and car with "::", with a missing game written as "?" (e.g.
                // "?::GT3"). It is compared case-insensitively.
                string key = (p.Game ?? "?") + "::" + p.Car;
                // Decoding happens only when the profile differs from the cached one or no bitmap
                // is cached.
                if (!string.Equals(_afxSavedShotKey, key, StringComparison.OrdinalIgnoreCase)
                    || _afxSavedShotBmp == null)
                {
                    try
                    {
                        using (var ms = new System.IO.MemoryStream(p.AfxShotJpeg))
                        {
                            var b = new System.Windows.Media.Imaging.BitmapImage();
                            b.BeginInit();
                            // OnLoad reads the whole stream during EndInit, so the MemoryStream
                            // can be disposed when the using block ends. Freeze makes the image
                            // immutable before it is cached.
                            b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            b.StreamSource = ms;
                            b.EndInit();
                            b.Freeze();
                            _afxSavedShotBmp = b;
                        }
                        // The key is set only after a successful decode. A corrupt JPEG hits the
                        // catch and returns with the previous bitmap, key, caption and overlays
                        // untouched.
                        _afxSavedShotKey = key;
                    }
                    catch { return; }
                }
                AfxShotImage.Source = _afxSavedShotBmp;
                // The aspect comes from the decoded pixel size; a zero height keeps the previous
                // value.
                _afxShotAspect = _afxSavedShotBmp.PixelHeight > 0
                    ? (double)_afxSavedShotBmp.PixelWidth / _afxSavedShotBmp.PixelHeight
                    : _afxShotAspect;
            }
            // The no-frame hint is visible exactly when no image source ended up set.
            if (AfxShotNoFrame != null)
                AfxShotNoFrame.Visibility = AfxShotImage.Source == null
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (AfxShotCaption != null)
                AfxShotCaption.Text = (fromLastSession ? "Saved (last session)" : "Saved")
                    + " · " + (p.Game ?? "?") + " · " + p.Car;
            // The back-to-live button appears only while a library row is being viewed; the
            // cold-open fallback hides it.
            if (AfxShotBackLiveButton != null)
                AfxShotBackLiveButton.Visibility = _libViewProfile != null
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            UpdateAfxHostSize();

            // The saved shot is the same undistorted base the overlay geometry is
            // expressed against, so the cues read over either base frame.
            RedrawAfxOverlays();
        }

        // The car the zones tab should fall back to when there's no live game:
        // the LAST car actually driven (by design — not merely the most recently
        // *saved*, which opening/capturing a slot would otherwise clobber), else
        // the most-recently-saved profile.
        private VehicleProfile FindSavedShotProfile()
        {
            // An empty list gives null, and callers then show their "no car" text.
            var profiles = _plugin.LearnedProfiles();
            if (profiles.Count == 0) return null;
            var s = _plugin.Settings;
            // A null Settings is skipped by the null-conditional. The last-driven match needs both
            // game and car to equal, ignoring case.
            if (!string.IsNullOrEmpty(s?.LastDrivenCar))
                foreach (var p in profiles)
                    if (string.Equals(p.Game, s.LastDrivenGame, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(p.Car, s.LastDrivenCar, StringComparison.OrdinalIgnoreCase))
                        return p;
            // Otherwise the profile with the largest AfxShotTicks is returned. The strict > keeps
            // the earlier profile on ties, so equal ticks return the first one in the list.
            VehicleProfile best = null;
            foreach (var p in profiles) if (best == null || p.AfxShotTicks > best.AfxShotTicks) best = p;
            return best;
        }

        // Keep AfxShotHost sized to its container while preserving the frame's
        // aspect ratio; the available size depends on the window width, so it is
        // computed at layout time.
        private void UpdateAfxHostSize()
        {
            // Both elements are needed: the outer one gives the space, the host gets the size.
            if (AfxShotOuter == null || AfxShotHost == null) return;
            double containerW = AfxShotOuter.ActualWidth;
            double containerH = AfxShotOuter.ActualHeight;
            // Before the first layout pass ActualWidth/Height are 0. AfxShotOuter_SizeChanged
            // calls this again once real sizes exist.
            if (containerW <= 0 || containerH <= 0) return;
            // The fallback 16 / 4.5 = 3.5556 matches the field's 32:9 default.
            double ratio = _afxShotAspect > 0 ? _afxShotAspect : (16d / 4.5);
            double w = containerW;
            double h = w / ratio;
            // Width is fitted first, then height if needed. For a 800×300 container at 3.5556, h =
            // 225 fits, giving 800×225. For 1200×300, h = 337.5 is too tall, so h = 300 and w ≈
            // 1066.7.
            if (h > containerH) { h = containerH; w = h * ratio; }
            AfxShotHost.Width = w;
            AfxShotHost.Height = h;
        }

        private void AfxShotOuter_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // The host is resized before the zones are redrawn, so the redraw sees the new size.
            UpdateAfxHostSize();
            RedrawAfxZones();
        }

        // ------------------------------------------------------------------
        // Detection regions. Three mutually exclusive regions:
        //   Interior = the cockpit only; Windows = glass + beyond; Whole = both.
        // ------------------------------------------------------------------

        private void AfxFitBars_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // _syncingAfx is set while code writes these toggles, so the write is not treated as a
            // user change.
            if (_syncingAfx) return;
            // A missing AutoFx is created with defaults and stored in Settings, so this change and
            // later ones land on the persisted object.
            var afx = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = RendaTro.Interop.AutoFxParams.CreateDefault());
            afx.FitBarsToScreen = AfxFitBarsToggle?.IsChecked == true;
            _plugin.SaveSettings();
            _plugin.UpdateImmersionLayout(true);
            RedrawAfxOverlays();
        }

        private void AfxRegion_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_syncingAfx) return;
            string mode;
            // Unchecking any toggle, or a sender that is not a ToggleButton, yields Interior. For
            // example, unchecking Windows goes back to Interior.
            bool on = sender is ToggleButton clicked && clicked.IsChecked == true;
            if (!on)
                mode = "Interior";   // unchecked — fall back to Interior
            else if (sender == AfxRegionWindowsToggle) mode = "Windows";
            else if (sender == AfxRegionWholeToggle) mode = "Whole";
            else mode = "Interior";
            var afx = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = RendaTro.Interop.AutoFxParams.CreateDefault());
            afx.SampleRegion = mode;
            _plugin.ApplyAutoFx();
            // Rewrites all three toggles to match the stored mode, so only the chosen one stays
            // checked.
            SyncAfxRegionRows();
        }

        private void SyncAfxRegionRows()
        {
            if (AfxRegionInteriorToggle == null || AfxRegionWindowsToggle == null
                || AfxRegionWholeToggle == null)
                return;
            // A missing AutoFx or region reads as Interior, as does any value other than Windows
            // or Whole.
            string mode = _plugin.Settings.AutoFx?.SampleRegion ?? "Interior";
            bool win = string.Equals(mode, "Windows", StringComparison.OrdinalIgnoreCase);
            bool whole = string.Equals(mode, "Whole", StringComparison.OrdinalIgnoreCase);
            bool inter = !win && !whole;
            // Toggles are written only when one differs from the mode. While they are written,
            // _syncingAfx makes AfxRegion_Changed ignore the Checked/Unchecked events those writes
            // raise.
            if (AfxRegionInteriorToggle.IsChecked.GetValueOrDefault() != inter
                || AfxRegionWindowsToggle.IsChecked.GetValueOrDefault() != win
                || AfxRegionWholeToggle.IsChecked.GetValueOrDefault() != whole)
            {
                _syncingAfx = true;
                AfxRegionInteriorToggle.IsChecked = inter;
                AfxRegionWindowsToggle.IsChecked = win;
                AfxRegionWholeToggle.IsChecked = whole;
                _syncingAfx = false;
            }
        }

        // ------------------------------------------------------------------
        // Zones tab — reactivity + response lab.
        // ------------------------------------------------------------------
        private void AfxReactivity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingAfx) return;
            var afx = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = RendaTro.Interop.AutoFxParams.CreateDefault());
            // 1.6 applies only when the slider element is missing.
            afx.Reactivity = AfxReactivitySlider != null ? Dial.Raw(AfxReactivitySlider) : 1.6;
            Dial.Show(AfxReactivityValue, AfxReactivitySlider);
            _plugin.ApplyAutoFx();
            // Mirrors the new reactivity onto Basic's Sensitivity slider.
            SyncEssentialsFromRaw();
        }

        private void AfxRespLab_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingAfx) return;
            var afx = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = RendaTro.Interop.AutoFxParams.CreateDefault());
            // The lab panel's visibility follows the stored flag, not the toggle directly.
            afx.ResponseLab = AfxRespLabToggle?.IsChecked == true;
            if (AfxRespLabPanel != null)
                AfxRespLabPanel.Visibility = afx.ResponseLab ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _plugin.ApplyAutoFx();
        }

        private void AfxRespSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingAfx) return;
            var afx = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = RendaTro.Interop.AutoFxParams.CreateDefault());
            // All four values are re-read on any one slider's change, so each write reflects every
            // slider's current position. The literals apply only to a missing slider.
            afx.ResponseTriggerLo = AfxRespLoSlider != null ? Dial.Raw(AfxRespLoSlider) : 1.6;
            afx.ResponseTriggerHi = AfxRespHiSlider != null ? Dial.Raw(AfxRespHiSlider) : 3.5;
            afx.ResponseSpeed = AfxRespSpeedSlider != null ? Dial.Raw(AfxRespSpeedSlider) : 1.0;
            afx.ResponseSustain = AfxRespSustainSlider != null ? Dial.Raw(AfxRespSustainSlider) : 0.0;
            UpdateAfxRespValueLabels();
            _plugin.ApplyAutoFx();
        }

        private void AfxRespReset_Click(object sender, RoutedEventArgs e)
        {
            // Each SetRaw moves a slider, and its change handler writes the value and applies it,
            // one slider at a time.
            if (AfxRespLoSlider != null) Dial.SetRaw(AfxRespLoSlider, 1.6);
            if (AfxRespHiSlider != null) Dial.SetRaw(AfxRespHiSlider, 5.0);
            if (AfxRespSpeedSlider != null) Dial.SetRaw(AfxRespSpeedSlider, 4.0);
            if (AfxRespSustainSlider != null) Dial.SetRaw(AfxRespSustainSlider, 1.0);
            // _syncingAfx (false here) lets the Slider_Changed handlers above apply.
        }

        private void UpdateAfxRespValueLabels()
        {
            // Dial.Show refreshes each label from its slider's current value.
            Dial.Show(AfxRespLoValue, AfxRespLoSlider);
            Dial.Show(AfxRespHiValue, AfxRespHiSlider);
            Dial.Show(AfxRespSpeedValue, AfxRespSpeedSlider);
            Dial.Show(AfxRespSustainValue, AfxRespSustainSlider);
        }

        // ------------------------------------------------------------------
        // Daytime tab — daylight gain + contrast-adapt.
        // ------------------------------------------------------------------
        private void AfxDayToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingAfx) return;
            var afx = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = RendaTro.Interop.AutoFxParams.CreateDefault());
            // The day panel's visibility follows the stored DayResponse flag.
            afx.DayResponse = AfxDayToggle?.IsChecked == true;
            if (AfxDayPanel != null)
                AfxDayPanel.Visibility = afx.DayResponse ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _plugin.ApplyAutoFx();
        }

        private void AfxDaySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingAfx) return;
            var afx = _plugin.Settings.AutoFx ?? (_plugin.Settings.AutoFx = RendaTro.Interop.AutoFxParams.CreateDefault());
            // As with the response sliders, all three are re-read together, and the literals stand
            // in only for a missing slider.
            afx.DayBrightness = AfxDayBrightSlider != null ? Dial.Raw(AfxDayBrightSlider) : 0.16;
            afx.DayContrast = AfxDayContrastSlider != null ? Dial.Raw(AfxDayContrastSlider) : 3.5;
            afx.DayAdapt = AfxDayAdaptSlider != null ? Dial.Raw(AfxDayAdaptSlider) : 3.9;
            UpdateAfxDayValueLabels();
            _plugin.ApplyAutoFx();
        }

        private void AfxDayReset_Click(object sender, RoutedEventArgs e)
        {
            // Same reset pattern as the response lab: each slider move runs AfxDaySlider_Changed.
            if (AfxDayBrightSlider != null) Dial.SetRaw(AfxDayBrightSlider, 0.16);
            if (AfxDayContrastSlider != null) Dial.SetRaw(AfxDayContrastSlider, 3.5);
            if (AfxDayAdaptSlider != null) Dial.SetRaw(AfxDayAdaptSlider, 3.9);
            // _syncingAfx (false here) lets the Slider_Changed handlers above apply.
        }

        private void UpdateAfxDayValueLabels()
        {
            Dial.Show(AfxDayBrightValue, AfxDayBrightSlider);
            Dial.Show(AfxDayContrastValue, AfxDayContrastSlider);
            Dial.Show(AfxDayAdaptValue, AfxDayAdaptSlider);
        }

        // ------------------------------------------------------------------
        // Light refit — auto toggle and status line.
        // ------------------------------------------------------------------
        private void UpdateLightRefitStatus()
        {
            // The flag wraps the code-driven IsChecked write, so AutoRefit_Changed does not save
            // settings as a side effect of a refresh.
            _syncingRefit = true;
            if (AutoRefitToggle != null) AutoRefitToggle.IsChecked = _plugin.Settings.AutoLightRefit;
            _syncingRefit = false;

            if (LightRefitText == null) return;
            string status = _plugin.LightRefitStatus;
            // An empty status hides the line entirely rather than leaving a blank row.
            if (string.IsNullOrEmpty(status))
                LightRefitText.Visibility = System.Windows.Visibility.Collapsed;
            else
            {
                LightRefitText.Text = status;
                LightRefitText.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void AutoRefit_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingRefit) return;
            // Saved straight away; this is the only write path for AutoLightRefit here.
            _plugin.Settings.AutoLightRefit = AutoRefitToggle?.IsChecked == true;
            _plugin.SaveSettings();
        }

        // The one surface shown in both modes — hosted in Basic's or Advanced's
        // Look host depending on which mode's chrome is up, never both at once
        // (a control can only have one parent).
        private void HostLookBlock(bool adv)
        {
            // If any of the three elements is missing, the block stays where it is.
            if (LookSharedBlock == null || BasicLookHost == null || AdvLookHost == null) return;
            var target = adv ? AdvLookHost : BasicLookHost;
            // Already in the target host: nothing to move.
            if (target.Content == LookSharedBlock) return;
            (adv ? BasicLookHost : AdvLookHost).Content = null;
            // Order matters: the other host is emptied before the target takes the block,
            // otherwise assigning Content would throw because the element still has a parent.
            target.Content = LookSharedBlock;
        }

        private void ApplyUiMode()
        {
            // Any value other than "Advanced" (case-insensitive), including null, means Basic.
            bool adv = string.Equals(_plugin.Settings.UiMode, "Advanced", StringComparison.OrdinalIgnoreCase);
            if (BasicSurface != null) BasicSurface.Visibility = adv ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (AdvancedSurface != null) AdvancedSurface.Visibility = adv ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            HostLookBlock(adv);
            // Advanced's default view the first time the mode opens in a session —
            // later opens remember whichever section is already showing.
            if (adv && _advSection == null) ShowAdvancedSection("Bars");
            // The active segment gets the RafDay background and RafOnLight text; the other is
            // transparent with RafLabel text. FindResource throws if a key is missing.
            if (UiModeSimpleSeg != null && UiModeAdvSeg != null)
            {
                var sa = (Brush)FindResource("RafDay"); var lbl = (Brush)FindResource("RafLabel"); var oL = (Brush)FindResource("RafOnLight");
                UiModeSimpleSeg.Background = adv ? Brushes.Transparent : sa;
                UiModeAdvSeg.Background = adv ? sa : Brushes.Transparent;
                if (UiModeSimpleText != null) UiModeSimpleText.Foreground = adv ? lbl : oL;
                if (UiModeAdvText != null) UiModeAdvText.Foreground = adv ? oL : lbl;
            }
            // Advanced shows the expanders and sections Basic keeps hidden.
            if (adv)
            {
                // In Advanced these expanders are made visible and also opened, not just shown.
                if (ColorAdvancedExpander != null) { ColorAdvancedExpander.Visibility = System.Windows.Visibility.Visible; ColorAdvancedExpander.IsExpanded = true; }
                if (AfxAdvSamplingExpander != null) { AfxAdvSamplingExpander.Visibility = System.Windows.Visibility.Visible; AfxAdvSamplingExpander.IsExpanded = true; }
                if (AfxRespLabSection != null) AfxRespLabSection.Visibility = System.Windows.Visibility.Visible;
                if (AfxDaySection != null) AfxDaySection.Visibility = System.Windows.Visibility.Visible;
                if (ResponseTuningCard != null) ResponseTuningCard.Visibility = System.Windows.Visibility.Visible;
            }
        }

        // ------------------------------------------------------------------
        // Advanced's rail section switcher: one card per section, shown one at
        // a time, plus a rail item per section grouped under headings.
        // ------------------------------------------------------------------
        private void AdvancedRail_Click(object sender, MouseButtonEventArgs e)
        {
            // Rail items carry their section key in Tag; a non-string Tag is ignored.
            if ((sender as FrameworkElement)?.Tag is string key) ShowAdvancedSection(key);
        }

        // Faint accent wash, fading out from left to right.
        private Brush GroupLitBrush()
        {
            // The cast requires RafAccent to be a SolidColorBrush. Alpha 14 of 255 (about 5.5%) at
            // the left edge fades to 0 by 78% of the width and stays transparent after that.
            // Freeze makes the brush immutable.
            var a = ((SolidColorBrush)FindResource("RafAccent")).Color;
            var br = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 0)
            };
            br.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(14, a.R, a.G, a.B), 0));
            br.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0, a.R, a.G, a.B), 0.78));
            br.Freeze();
            return br;
        }

        private void ShowAdvancedSection(string key)
        {
            // The maps are rebuilt on every call from the named elements and are case-insensitive,
            // so "bars" matches "Bars".
            var cards = new System.Collections.Generic.Dictionary<string, StackPanel>(StringComparer.OrdinalIgnoreCase)
            {
                { "Bars", SecBars }, { "Placement", SecPlacement }, { "Capture", SecCapture }, { "Look", SecLook },
                { "Response", SecResponse }, { "Learning", SecLearning }, { "Quiet", SecQuiet }, { "Flags", SecFlags },
                { "Diag", SecDiag }, { "Licence", SecLicence }, { "Help", SecHelp }
            };
            var items = new System.Collections.Generic.Dictionary<string, TextBlock>(StringComparer.OrdinalIgnoreCase)
            {
                { "Bars", RailTextBars }, { "Placement", RailTextPlacement }, { "Capture", RailTextCapture }, { "Look", RailTextLook },
                { "Response", RailTextResponse }, { "Learning", RailTextLearning }, { "Quiet", RailTextQuiet }, { "Flags", RailTextFlags },
                { "Diag", RailTextDiag }, { "Licence", RailTextLicence }, { "Help", RailTextHelp }
            };
            var groupPanels = new System.Collections.Generic.Dictionary<string, Panel>(StringComparer.OrdinalIgnoreCase)
            {
                { "Rig", GrpRig }, { "Light", GrpLight }, { "Race", GrpRace }, { "System", GrpSystem }
            };
            // [Heading, Count] per group.
            var groups = new System.Collections.Generic.Dictionary<string, TextBlock[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "Rig", new[] { GrpRigText, GrpRigCount } },
                { "Light", new[] { GrpLightText, GrpLightCount } },
                { "Race", new[] { GrpRaceText, GrpRaceCount } },
                { "System", new[] { GrpSystemText, GrpSystemCount } }
            };
            // An unknown key returns before _advSection changes, so the current view stays.
            if (!cards.ContainsKey(key)) return;
            _advSection = key;
            // Brushes from the control's own resources.
            var accent = (Brush)FindResource("RafAccent");
            var textDim = (Brush)FindResource("RafTextDim");
            var label = (Brush)FindResource("RafLabel");
            var baseBrush = (Brush)FindResource("RafDay");
            // A section missing from AdvGroupOf leaves chosenGroup null.
            AdvGroupOf.TryGetValue(key, out string chosenGroup);
            foreach (var kv in cards)
            {
                bool on = string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase);
                if (kv.Value != null) kv.Value.Visibility = on ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                if (items.TryGetValue(kv.Key, out var rt) && rt != null)
                {
                    AdvGroupOf.TryGetValue(kv.Key, out string grp);
                    bool groupOn = string.Equals(grp, chosenGroup, StringComparison.OrdinalIgnoreCase);
                    // Chosen item: RafText colour, Medium weight, and a RafRaise background on its
                    // parent Border. Items in the same group use the dim text colour; all others
                    // use the label colour.
                    rt.Foreground = on ? (Brush)FindResource("RafText") : (groupOn ? textDim : label);
                    rt.FontWeight = on ? FontWeights.Medium : FontWeights.Normal;
                    if (rt.Parent is Border rtIb) rtIb.Background = on ? (Brush)FindResource("RafRaise") : Brushes.Transparent;
                }
            }
            foreach (var kv in groupPanels)
            {
                bool on = string.Equals(kv.Key, chosenGroup, StringComparison.OrdinalIgnoreCase);
                if (kv.Value != null)
                    kv.Value.Background = Brushes.Transparent;
                if (groups.TryGetValue(kv.Key, out var tb))
                {
                    // The chosen group's heading uses RafDay and its count uses the accent; other
                    // groups fall back to dim text and the label colour.
                    if (tb[0] != null) tb[0].Foreground = on ? baseBrush : textDim;
                    if (tb[1] != null) tb[1].Foreground = on ? accent : label;
                }
            }
            // Scrolls back to the top so the new card starts at its top.
            AdvancedScroll?.ScrollToTop();
        }

        // For callers in Basic: switch to Advanced (remembered in settings) and
        // show the given section.
        private void GoToAdvanced(string key)
        {
            // Settings are saved only when the mode actually changes.
            if (!string.Equals(_plugin.Settings.UiMode, "Advanced", StringComparison.OrdinalIgnoreCase))
            {
                _plugin.Settings.UiMode = "Advanced";
                _plugin.SaveSettings();
            }
            // ApplyUiMode runs first, and on a first open it shows "Bars". ShowAdvancedSection
            // then replaces that with the requested key.
            ApplyUiMode();
            ShowAdvancedSection(key);
        }

        // ==================================================================
        // Essentials (Basic) ↔ raw sliders (Advanced) — the Basic sliders drive
        // the same underlying state as the Advanced ones.
        // ==================================================================

        // Smoothing maps onto Attack/Decay exponentially; Brightness, Richness
        // and Sensitivity mirror their raw sliders one to one.
        private void SyncEssentialsFromRaw()
        {
            // Setting the Ess sliders raises Ess_Changed. The flag makes it return, so the raw
            // sliders are not written back from rounded values.
            if (_syncingEss) return;
            _syncingEss = true;
            if (EssBrightnessSlider != null && BrightnessSlider != null)
                EssBrightnessSlider.Value = BrightnessSlider.Value;
            if (EssRichnessSlider != null && SaturationSlider != null)
                EssRichnessSlider.Value = SaturationSlider.Value;
            if (EssSensitivitySlider != null && AfxReactivitySlider != null)
                EssSensitivitySlider.Value = AfxReactivitySlider.Value;
            if (EssSmoothingSlider != null && AttackSlider != null)
            {
                // AttackSlider = 15 * 4^(2s - 1) (Decay = 4 × Attack → 60 × 4^(2s - 1));
                // invert s = (log(AttackMs / 15) / log(4) + 1) / 2 — read off Attack
                // only (Decay is always exactly 4× it).
                double attackMsSave = Dial.Raw(AttackSlider);
                // Worked values: Attack 15 ms gives log(1) = 0, so s = 0.5. Attack 60 gives 1, so
                // s = 1. Attack 3.75 gives -1, so s = 0. Math.Max(1.0, …) keeps the log defined
                // for 0 or negative input.
                double sSave = (Math.Log(Math.Max(1.0, attackMsSave) / 15.0) / Math.Log(4.0) + 1.0) / 2.0;
                // The result is clamped to 0..1; for example Attack 1 ms computes about -0.48 and
                // shows 0.
                EssSmoothingSlider.Value = Math.Max(0.0, Math.Min(1.0, sSave));
            }
            _syncingEss = false;
            // Labels are refreshed after the flag is cleared, in both directions.
            UpdateEssValueLabels();
        }

        private void Ess_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The flag stops this handler reacting to SyncEssentialsFromRaw's own writes, and
            // stops SyncEssentialsFromRaw running while the raw sliders are set here.
            if (_syncingEss) return;
            _syncingEss = true;
            if (BrightnessSlider != null && EssBrightnessSlider != null)
                BrightnessSlider.Value = EssBrightnessSlider.Value;
            if (SaturationSlider != null && EssRichnessSlider != null)
                SaturationSlider.Value = EssRichnessSlider.Value;
            if (AfxReactivitySlider != null && EssSensitivitySlider != null)
                AfxReactivitySlider.Value = EssSensitivitySlider.Value;
            if (AttackSlider != null && DecaySlider != null && EssSmoothingSlider != null)
            {
                double sEss = EssSmoothingSlider.Value;
                // For example, s = 0 gives Attack 3.75 and Decay 15; s = 0.5 gives 15 and 60; s =
                // 1 gives 60 and 240. The caps bind only above s ≈ 1.51 for Decay and s ≈ 1.76 for
                // Attack.
                Dial.SetRaw(AttackSlider, Math.Min(500, 15 * Math.Pow(4, 2 * sEss - 1)));
                Dial.SetRaw(DecaySlider, Math.Min(1000, 60 * Math.Pow(4, 2 * sEss - 1)));
            }
            _syncingEss = false;
            // Both the brightness/richness/sensitivity labels and the smoothing label update after
            // the raw sliders have moved.
            UpdateEssValueLabels();
        }
    }
}
