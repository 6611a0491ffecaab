/*
 * Maps slider travel of 0 to 1 onto each setting's native range and measures how drags feel. Dial
 * attaches a min, default and max to a Slider. Raw and SetRaw convert through Scale01, whose
 * piecewise map puts the default at the centre of the travel. SliderFeel, once enabled on a
 * slider, forwards clicks on the track to the thumb. It also times each thumb drag in one static
 * record that is fed by value changes and rendered frames, then logged when the button is
 * released. Only one drag is tracked at a time across all sliders.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SimHub.Logging;

namespace RendaTro.UI
{
    // ================== custom percentage dials =================================

    /// <summary>
    /// Attached properties that carry a slider's native-unit span, so every
    /// read/write site can convert 0..1 <-> native with one call.
    /// </summary>
    public static class Dial
    {
        /// <summary>
        /// With the defaults 0, 0.5 and 1, both halves of the map are the identity, so a slider
        /// without these properties set returns its own Value as the native value.
        /// </summary>
        public static readonly DependencyProperty MinProperty =
            DependencyProperty.RegisterAttached("Min", typeof(double), typeof(Dial), new PropertyMetadata(0.0));

        public static readonly DependencyProperty DefProperty =
            DependencyProperty.RegisterAttached("Def", typeof(double), typeof(Dial), new PropertyMetadata(0.5));

        public static readonly DependencyProperty MaxProperty =
            DependencyProperty.RegisterAttached("Max", typeof(double), typeof(Dial), new PropertyMetadata(1.0));

        public static double GetMin(DependencyObject o) { return (double)o.GetValue(MinProperty); }
        public static void SetMin(DependencyObject o, double v) { o.SetValue(MinProperty, v); }

        public static double GetDef(DependencyObject o) { return (double)o.GetValue(DefProperty); }
        public static void SetDef(DependencyObject o, double v) { o.SetValue(DefProperty, v); }

        public static double GetMax(DependencyObject o) { return (double)o.GetValue(MaxProperty); }
        public static void SetMax(DependencyObject o, double v) { o.SetValue(MaxProperty, v); }

        /// <summary>Native value of a 0..1 dial.</summary>
        public static double Raw(this Slider s)
        {
            if (s == null) return 0;
            // Value is clamped to 0 to 1 inside ToRaw, so a slider whose range is set wider still
            // yields a value inside the native span.
            return Scale01.ToRaw(s.Value, GetMin(s), GetDef(s), GetMax(s));
        }

        /// <summary>Set a 0..1 dial to its native value.</summary>
        public static void SetRaw(this Slider s, double raw)
        {
            if (s == null) return;
            s.Value = Scale01.FromRaw(raw, GetMin(s), GetDef(s), GetMax(s));
        }

        /// <summary>0..1 dial -> percent readout.</summary>
        public static void Show(TextBlock t, Slider s)
        {
            if (t == null || s == null) return;
            // The readout shows travel, not the native value; 0.125 rounds away from zero to 13%.
            int pct = (int)Math.Round(s.Value * 100.0, MidpointRounding.AwayFromZero);
            t.Text = pct.ToString(CultureInfo.InvariantCulture) + "%";
        }
    }

    /// <summary>Piecewise-linear map between the 0..1 dial travel and native units.</summary>
    internal static class Scale01
    {
        // A default closer than this (as a fraction of the range) to either
        // end makes the whole dial travel linear.
        private const double EdgeGuard = 0.15;

        // Native ranges of the dials: minimum, default (dial centre), maximum.
        public const double BrightnessMin = 0.0, BrightnessDef = 1.0, BrightnessMax = 2.0;
        /// <summary>
        /// Where the default sits within each range decides the map: Colour's default at 0.25 of
        /// its span and DayContrast's at 0.83 get the split map, while SwingSpeed and Sustain,
        /// whose defaults equal their max, fall past the edge guard and map linearly.
        /// </summary>
        public const double ColourMin = 0.0, ColourDef = 0.5, ColourMax = 2.0;
        public const double ReactivityMin = 1.0, ReactivityDef = 4.0, ReactivityMax = 7.0;
        public const double TriggerPointMin = 1.05, TriggerPointDef = 1.60, TriggerPointMax = 2.5;
        public const double FullBrightMin = 1.5, FullBrightDef = 5.0, FullBrightMax = 7.5;
        public const double SwingSpeedMin = 1.0, SwingSpeedDef = 4.0, SwingSpeedMax = 4.0;
        public const double SustainMin = 0.0, SustainDef = 1.0, SustainMax = 1.0;
        public const double DayBrightnessMin = 0.04, DayBrightnessDef = 0.16, DayBrightnessMax = 0.30;
        public const double DayContrastMin = 1.0, DayContrastDef = 3.5, DayContrastMax = 4.0;
        public const double ReLevelSpeedMin = 0.25, ReLevelSpeedDef = 3.9, ReLevelSpeedMax = 5.85;

        public static double ToRaw(double s, double min, double def, double max)
        {
            s = Clamp01(s);
            double span = max - min;
            // A zero or negative span returns min for any travel and also keeps IsEndStop from
            // dividing by zero.
            if (span <= 1e-9) return min;

            if (IsEndStop(min, def, max))
                return min + span * s;                               // linear across the whole travel

            // For Colour (0, 0.5, 2): s = 0.25 gives 0.25 and s = 0.75 gives 0.5 + 1.5 * 0.5 =
            // 1.25, so each half of the travel covers a different amount of native range.
            if (s <= 0.5)
                return min + (def - min) * (s / 0.5);                // 0 -> 0.5 is min -> def
            return def + (max - def) * ((s - 0.5) / 0.5);            // 0.5 -> 1 is def -> max
        }

        /// <summary>
        /// This is the inverse of ToRaw: Colour 1.25 gives 0.5 + 0.5 * 0.75 / 1.5 = 0.75. Values
        /// outside min to max clamp to the ends of the travel.
        /// </summary>
        public static double FromRaw(double v, double min, double def, double max)
        {
            double span = max - min;
            if (span <= 1e-9) return 0;

            if (IsEndStop(min, def, max))
                return Clamp01((v - min) / span);

            if (v <= def)
                return (def - min) <= 1e-9 ? 0 : Clamp01(0.5 * (v - min) / (def - min));
            double hi = max - def;
            return hi <= 1e-9 ? 1 : Clamp01(0.5 + 0.5 * (v - def) / hi);
        }

        /// <summary>
        /// True when the default sits within EdgeGuard of an end of the range.
        /// Fractions are compared in 0..1 space.
        /// </summary>
        private static bool IsEndStop(double min, double def, double max)
        {
            // Callers reject a zero span first, so this division always has a non-zero divisor.
            double p = (def - min) / (max - min);          // position of the default, 0..1
            return p < EdgeGuard || p > (1.0 - EdgeGuard);
        }

        private static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
    }

    /// <summary>
    /// Attached slider behaviour: click-to-jump (a click on the track hands
    /// the press to the thumb, so the drag starts at that point) and drag
    /// diagnostics written to the SimHub log.
    ///
    /// Attach per slider: SliderFeel.Enabled="True"
    /// </summary>
    public static class SliderFeel
    {
        /// <summary>
        /// Registering with a change callback means the handlers are attached when the value
        /// becomes true and removed when it becomes false.
        /// </summary>
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached(
                "Enabled", typeof(bool), typeof(SliderFeel),
                new PropertyMetadata(false, OnEnabledChanged));

        public static bool GetEnabled(DependencyObject o) { return (bool)o.GetValue(EnabledProperty); }
        public static void SetEnabled(DependencyObject o, bool value) { o.SetValue(EnabledProperty, value); }

        /// <summary>True while a tracked slider drag runs and the left button is held.</summary>
        public static bool IsDragging
        {
            // Checking the button as well covers a drag whose completion event never arrived while
            // the record still exists.
            get { return _drag != null && Mouse.LeftButton == MouseButtonState.Pressed; }
        }

        // Drag measurement. Logs on every release that ran >= 0.3 s with
        // >= 3 value changes.
        private static DragStats _drag;

        /// <summary>
        /// Changes counts value changes of the tracked slider during the drag, Frames counts
        /// rendered frames, and WorstGapMs holds the longest interval between two consecutive
        /// frames.
        /// </summary>
        private sealed class DragStats
        {
            public Slider Slider;
            public Stopwatch Clock;
            public int Changes;
            public int Frames;
            public TimeSpan LastFrame;
            public double WorstGapMs;
        }

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Slider s = d as Slider;
            if (s == null) return;

            // These handlers wrap static methods, so the delegates built when disabling compare
            // equal to the ones added when enabling, and RemoveHandler finds them.
            MouseButtonEventHandler down = OnPreviewDown;
            DragStartedEventHandler start = OnDragStarted;
            DragCompletedEventHandler end = OnDragCompleted;

            bool on = (bool)e.NewValue;
            if (on)
            {
                // Passing true as the last argument to AddHandler means these run even when the
                // slider or thumb has already marked the event handled.
                s.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, down, true);
                s.AddHandler(Thumb.DragStartedEvent, start, true);
                s.AddHandler(Thumb.DragCompletedEvent, end, true);
                s.ValueChanged += OnValueChanged;
            }
            else
            {
                s.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, down);
                s.RemoveHandler(Thumb.DragStartedEvent, start);
                s.RemoveHandler(Thumb.DragCompletedEvent, end);
                s.ValueChanged -= OnValueChanged;
            }
        }

        private static void OnPreviewDown(object sender, MouseButtonEventArgs e)
        {
            Slider s = (Slider)sender;
            // Only sliders with move-to-point enabled get the forwarded press, and disabled
            // sliders are left alone.
            if (!s.IsMoveToPointEnabled || !s.IsEnabled) return;

            Track track = s.Template != null
                ? s.Template.FindName("PART_Track", s) as Track
                : null;
            Thumb thumb = track != null ? track.Thumb : null;
            // A press on the thumb itself, or one made while the thumb is already dragging, goes
            // through the normal path.
            if (thumb == null || thumb.IsDragging || thumb.IsMouseOver) return;

            // Forcing layout first arranges the thumb at its current position before it receives
            // the synthetic press.
            s.UpdateLayout();

            MouseButtonEventArgs thumbClick = new MouseButtonEventArgs(
                e.MouseDevice, e.Timestamp, MouseButton.Left);
            thumbClick.RoutedEvent = UIElement.MouseLeftButtonDownEvent;
            thumbClick.Source = thumb;
            // Raising a left-button-down directly on the thumb starts the thumb's own drag from
            // this press, so the user can keep dragging without a second click.
            thumb.RaiseEvent(thumbClick);

            // Marking the original press handled stops it from reaching any handler that does not
            // ask to see handled events.
            e.Handled = true;
        }

        private static void OnDragStarted(object sender, DragStartedEventArgs e)
        {
            // Any record still open is dropped without logging, so a new drag always starts with
            // fresh counts.
            EndDrag(false);                        // a release that never came
            _drag = new DragStats { Slider = (Slider)sender, Clock = Stopwatch.StartNew() };
            // The Rendering subscription lasts only while a record exists; EndDrag removes it.
            CompositionTarget.Rendering += OnFrame;
        }

        private static void OnValueChanged(object sender,
                                           RoutedPropertyChangedEventArgs<double> e)
        {
            DragStats d = _drag;
            // Value changes from any other slider, or from this one outside a drag, are not
            // counted.
            if (d != null && d.Slider == sender) d.Changes++;
        }

        private static void OnFrame(object sender, EventArgs e)
        {
            DragStats d = _drag;
            if (d == null) return;
            RenderingEventArgs r = e as RenderingEventArgs;
            // RenderingTime is used when the event carries it; otherwise the stopwatch gives the
            // time.
            TimeSpan now = r != null ? r.RenderingTime : d.Clock.Elapsed;
            // The first frame only sets the baseline: frames at 16.7, 33.4 and 83.4 ms give a
            // worst gap of 50 ms.
            if (d.Frames > 0)
            {
                double gap = (now - d.LastFrame).TotalMilliseconds;
                if (gap > d.WorstGapMs) d.WorstGapMs = gap;
            }
            d.LastFrame = now;
            d.Frames++;
        }

        private static void OnDragCompleted(object sender, DragCompletedEventArgs e)
        {
            // A completion from a slider other than the tracked one leaves the record open.
            if (_drag != null && _drag.Slider == sender)
                EndDrag(true);
        }

        private static void EndDrag(bool report)
        {
            DragStats d = _drag;
            if (d == null) return;                 // no drag in progress
            // The record is cleared before unsubscribing so a frame arriving in between finds no
            // record and does nothing.
            _drag = null;
            CompositionTarget.Rendering -= OnFrame;
            d.Clock.Stop();
            double dur = d.Clock.Elapsed.TotalSeconds;
            // The logged fps is Frames over the duration: 45 frames in 1.5 s reports 30 fps.
            if (report && dur >= 0.3 && d.Changes >= 3)
                SimHub.Logging.Current.Info(string.Format(
                    CultureInfo.InvariantCulture,
                    "[BrilaZo] Slider drag: {0} {1:F1} s, {2} changes, {3:F0} fps, worst frame {4:F0} ms",
                    string.IsNullOrEmpty(d.Slider.Name) ? "(unnamed)" : d.Slider.Name,
                    dur, d.Changes, d.Frames / dur, d.WorstGapMs));
        }
    }
}
