// The plug-in class itself can't load under Mono (its _overlay field is a WPF window), so these
// tests reach the plug-in's settings logic that runs without it: the FOV calculator inputs that
// ApplyLayoutFov turns into the lights' field of view.
using RendaTro;
using Xunit;

namespace BrilaZo.Tests
{
    public class PluginTests
    {
        [Theory]
        [InlineData("Single", "60", "60", "", "flat", "", 53.13)]
        [InlineData("Triple", "60", "60", "135", "included", "", 152.72)]
        [InlineData("Curved", "60", "60", "", "flat", "100", 56.04)]
        public void FovCalc_gives_the_field_of_view_for_each_layout(
            string layout, string width, string distance, string angle, string angleMode, string radius, double expected)
        {
            var fov = new FovCalcInputs
            {
                Layout = layout, Width = width, Distance = distance,
                Angle = angle, AngleMode = angleMode, Radius = radius
            };

            Assert.True(fov.TryComputeFov(out double deg));
            Assert.Equal(expected, deg, 2);
        }

        [Fact]
        public void FovCalc_reads_comma_decimals_and_refuses_incomplete_or_impossible_geometry()
        {
            Assert.True(new FovCalcInputs { Width = "60,0", Distance = "60" }.TryComputeFov(out double deg));
            Assert.Equal(53.13, deg, 2);

            Assert.False(new FovCalcInputs { Width = "", Distance = "60" }.TryComputeFov(out _));
            Assert.False(new FovCalcInputs { Layout = "Triple", Width = "60", Distance = "60", Angle = "90" }.TryComputeFov(out _));
            Assert.False(new FovCalcInputs { Layout = "Curved", Width = "60", Distance = "60", Radius = "0" }.TryComputeFov(out _));
        }
    }
}
