/*
 * Drives the lights adapter against a lights module held in memory. The constructor registers one
 * device with two capture areas in a plug-in manager, lets the adapter find it, reads its lamps
 * and switches takeover on. Every test therefore starts with two regions and the adapter's LED
 * container in place. Tests then publish a two-colour frame or set overlay, pattern or idle
 * parameters, run one of the adapter's update passes, and read each region's colour back as an
 * "#AARRGGBB" string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using RendaTro.Interop;
using SimHub.Plugins;
using SimHub.Plugins.DataPlugins.RGBDriver.LedsContainers;
using SimHub.Plugins.SimuLight;
using SimHub.Plugins.SimuLight.Models;
using Xunit;

namespace BrilaZo.Tests
{
    public class InteropTests
    {
        /// <summary>
        /// xUnit builds the class again for every test, so the module, the bar and the adapter are
        /// new each time.
        /// </summary>
        private readonly SimuLightPlugin _host = new SimuLightPlugin();
        private readonly LightDeviceBase _bar = new LightDeviceBase { Name = "Bar" };
        private readonly SimuLightAdapter _adapter;

        public InteropTests()
        {
            // As Init does: the adapter finds the lights module through the plug-in manager.
            var pm = new PluginManager(Path.Combine(Path.GetTempPath(), "brilazo-interop-" + Guid.NewGuid().ToString("N")));
            // Two areas, which the tests expect to become two regions, one for each half of the
            // frame.
            _bar.CaptureAreas.Add(new CaptureArea { Name = "Left" });
            _bar.CaptureAreas.Add(new CaptureArea { Name = "Right" });
            _host.Devices.Add(_bar);
            pm.AddPlugin(_host);
            _adapter = new SimuLightAdapter(pm);
            // The lamps are read before takeover is switched on; the takeover test checks that
            // each area then points at its region's effect index.
            _adapter.RefreshLamps();
            _adapter.SetTakeover(true);
        }

        private void Publish(Color left, Color right)
        {
            // A 64×36 (16:9) frame: columns 0–31 take the left colour and 32–63 the right one, so
            // each half-width region sees a single colour.
            var bmp = new Bitmap(64, 36, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                using (var l = new SolidBrush(left)) g.FillRectangle(l, 0, 0, 32, 36);
                using (var r = new SolidBrush(right)) g.FillRectangle(r, 32, 0, 32, 36);
            }
            _host.CaptureEngine.Publish(bmp);
        }

        private int[] Rgb(RegionInfo region)
        {
            // GetEffectColor returns "#AARRGGBB"; offsets 3, 5 and 7 skip "#" and the alpha pair
            // and take the red, green and blue pairs. For example, "#FF00B4FF" gives 0, 180, 255.
            string hex = _adapter.GetEffectColor(region.EffectIndex);
            return new[] { 3, 5, 7 }.Select(i => int.Parse(hex.Substring(i, 2), System.Globalization.NumberStyles.HexNumber)).ToArray();
        }

        /// <summary>
        /// Regions are told apart by their left edge: the smallest RX is Left and the largest is
        /// Right.
        /// </summary>
        private RegionInfo Left => _adapter.GetRegions().OrderBy(r => r.RX).First();
        private RegionInfo Right => _adapter.GetRegions().OrderBy(r => r.RX).Last();

        [Theory]
        [InlineData("Classic")]
        [InlineData("AutoFX")]
        public void RedLeftBlueRightFrameLeansEachSideItsWayAndBlackGoesDark(string mode)
        {
            // Azimuths are keyed by TargetId: −40 for the left segment and +40 for the right one.
            _adapter.SetSegmentAzimuths(new Dictionary<string, double> { [Left.TargetId] = -40, [Right.TargetId] = 40 });
            // Both update passes take no arguments and return bool, so one test body covers the
            // frame mode and the auto mode.
            Func<bool> update = mode == "Classic" ? (Func<bool>)_adapter.UpdateRegionsFromFrame : _adapter.UpdateRegionsFromAutoCockpit;

            Publish(Color.Red, Color.Blue);
            // Ten passes give any blending over several frames time to settle before the colours
            // are read.
            for (int i = 0; i < 10; i++) Assert.True(update());
            int[] left = Rgb(Left), right = Rgb(Right);
            // Leaning means red beats blue by more than 20 on the left, and blue beats red on the
            // right; the mode and the RGB values go into the failure message.
            Assert.True(left[0] > left[2] + 20, mode + " left " + string.Join(",", left));
            Assert.True(right[2] > right[0] + 20, mode + " right " + string.Join(",", right));

            Publish(Color.Black, Color.Black);
            // Sixty passes over an all-black frame, with their results ignored; afterwards every
            // channel of both regions must be below 16.
            for (int i = 0; i < 60; i++) update();
            Assert.All(new[] { Left, Right }, r => Assert.True(Rgb(r).Max() < 16, mode + " dark " + string.Join(",", Rgb(r))));
        }

        [Fact]
        public void PitLimiterAndFlagOverlaysStampOverTheModeOutput()
        {
            Publish(Color.Red, Color.Blue);
            _adapter.UpdateRegionsFromFrame();

            // At brightness 1 with a solid style, every region takes exactly the given colour with
            // full alpha.
            _adapter.SetPitLimiterParams(new PitLimiterParams { Color = "#00B4FF", Brightness = 1, Style = FlagStyle.Solid });
            _adapter.SetPitLimiterState(true);
            _adapter.ApplyPitLimiterOverlay();
            Assert.All(_adapter.GetRegions(), r => Assert.Equal("#FF00B4FF", _adapter.GetEffectColor(r.EffectIndex)));

            var flags = FlagParams.CreateDefault();
            flags.Brightness = 1;
            flags.GetSpec(FlagKind.Yellow).Style = FlagStyle.Solid;
            _adapter.SetFlagParams(flags);
            // Only the yellow bit is set. The pit limiter is still on, yet the flag overlay
            // applied after it stamps its colour over the pit colour.
            _adapter.SetFlagStates(FlagParams.BitYellow);
            _adapter.ApplyFlagOverlay();
            Assert.All(_adapter.GetRegions(), r => Assert.Equal("#FFFFC800", _adapter.GetEffectColor(r.EffectIndex)));
        }

        [Fact]
        public void TestPatternAndIdleFillGiveTheirColours()
        {
            // With colour processing off, each region's colour must equal the pattern colour
            // exactly.
            _adapter.SetColorParams(new ColorParams { Enabled = false });
            Assert.True(_adapter.UpdateRegionsFromTestPattern());
            foreach (RegionInfo r in _adapter.GetRegions())
            {
                // Each region gets the pattern colour at its centre, in the same normalised
                // coordinates as RX, RY, RW and RH.
                TestPattern.ColorAt(r.RX + r.RW / 2, r.RY + r.RH / 2, out byte pr, out byte pg, out byte pb);
                Assert.Equal(string.Format("#FF{0:X2}{1:X2}{2:X2}", pr, pg, pb), _adapter.GetEffectColor(r.EffectIndex));
            }

            // Brightness 0.5 halves each channel: 0x10→0x08, 0x30→0x18, and 0xFF→0x80 (127.5
            // becomes 128).
            _adapter.FillIdle("#1030FF", 0.5);
            Assert.All(_adapter.GetRegions(), r => Assert.Equal("#FF081880", _adapter.GetEffectColor(r.EffectIndex)));
        }

        [Fact]
        public void TakeoverPutsTheRafLedContainerInTheProfileAndTakesItBackOut()
        {
            // Takeover adds a JavaScript LED container to the current effects profile; exactly one
            // container of that type is expected.
            var containers = _host.Settings.BluetoothSettings.EffectsDriver.Settings.CurrentProfile.LedContainers;
            var ours = containers.OfType<JavascriptLedsContainer>().Single();
            Assert.True(_adapter.IsTakenOver);
            Assert.StartsWith("BrilaZo", ours.Description);
            // The formula reads the adapter's numbered LED properties under the plug-in's property
            // prefix, and its n<= bound is the slot count.
            Assert.Contains("$prop('BrilaZoPlugin." + _adapter.LedPropertyName + "'+n)", ours.Formula);
            Assert.Contains("n<=" + _adapter.LedSlotCount, ours.Formula);
            // Regions and capture areas are paired in order, and each area must use effects at its
            // own region's index.
            Assert.All(_adapter.GetRegions().Zip(_bar.CaptureAreas, (r, a) => new { r, a }),
                x => Assert.True(x.a.UseEffects && x.a.EffectsIndex == x.r.EffectIndex));

            _adapter.SetTakeover(false);
            Assert.False(_adapter.IsTakenOver);
            // Switching takeover off removes the container again, leaving the profile empty, and
            // every area stops using effects.
            Assert.Empty(containers);
            Assert.All(_bar.CaptureAreas, a => Assert.False(a.UseEffects));
        }

        [Fact]
        public void SavedRegionsArrivingAfterTheLampsReachTheirSegment()
        {
            string left = Left.TargetId, right = Right.TargetId;
            // Saved regions arrive after the lamps were read. Only Left has one, so Right keeps
            // its default.
            _adapter.SetSavedRegions(new[] { new RegionInfo { TargetId = left, RX = 0.30, RY = 0.20, RW = 0.15, RH = 0.40 } });
            var regions = _adapter.GetRegions().ToDictionary(r => r.TargetId);
            Assert.Equal(new[] { 0.30, 0.20, 0.15, 0.40 }, new[] { regions[left].RX, regions[left].RY, regions[left].RW, regions[left].RH });
            // Right's default is the right half of the frame: x 0.5, width 0.5, full height.
            Assert.Equal(new[] { 0.5, 0.0, 0.5, 1.0 }, new[] { regions[right].RX, regions[right].RY, regions[right].RW, regions[right].RH });
        }

        [Fact]
        public void WithoutTheLightsModuleTheAdapterSaysSoAndDoesNotThrow()
        {
            // A plug-in manager with no lights module registered.
            var adapter = new SimuLightAdapter(new PluginManager(Path.Combine(Path.GetTempPath(), "brilazo-interop-none")));
            Assert.False(adapter.IsAvailable);
            Assert.Contains("not found", adapter.StatusMessage);
            // Every call gives an empty or false result instead of throwing, and takeover stays
            // off.
            Assert.Empty(adapter.RefreshLamps());
            adapter.SetTakeover(true);
            Assert.False(adapter.IsTakenOver);
            Assert.False(adapter.UpdateRegionsFromFrame());
            Assert.False(adapter.UpdateRegionsFromAutoCockpit());
        }
    }
}
