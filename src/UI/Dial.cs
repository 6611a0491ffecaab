/*
 * Stores a Min/Def/Max range on any element as attached doubles, and uses them to turn a Slider's
 * 0..1 Value into a raw setting and back through Scale01. Show prints the slider position itself,
 * not the raw value, as a whole percentage.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace RendaTro.UI
{
    public static class Dial
    {
        /// <summary>
        /// With the defaults 0, 0.5 and 1, Def sits at the middle, so Scale01 maps both halves
        /// linearly and Raw returns Value unchanged (0.3 gives 0.3).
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

        /// <summary>
        /// A null slider gives 0. Value is clamped to 0..1 inside ToRaw before it is mapped.
        /// </summary>
        public static double Raw(this Slider s)
        {
            if (s == null) return 0;
            return Scale01.ToRaw(s.Value, GetMin(s), GetDef(s), GetMax(s));
        }

        public static void SetRaw(this Slider s, double raw)
        {
            if (s == null) return;
            s.Value = Scale01.FromRaw(raw, GetMin(s), GetDef(s), GetMax(s));
        }

        public static void Show(TextBlock t, Slider s)
        {
            if (t == null || s == null) return;
            // Rounds half away from zero, so a Value of 0.125 gives 12.5 and then 13.
            int pct = (int)System.Math.Round(s.Value * 100.0, System.MidpointRounding.AwayFromZero);
            t.Text = pct.ToString(CultureInfo.InvariantCulture) + "%";
        }
    }
}
