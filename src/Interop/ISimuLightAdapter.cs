/*
 * Declares the contract between the ambient engine, SimuLight and the screen-capture module. It
 * covers availability and takeover, lamp discovery, colour pushes, capture source and monitor
 * choice, read regions, section effects with their settings objects, interior learning, masks, the
 * heatmap, the flag and limiter overlays, and identify. The UpdateRegionsFrom calls each refresh
 * the region colours and report success as a bool. PushColors sends one colour per segment,
 * matched by segment name. Learn and test sessions follow one pattern: a Begin call with a
 * duration, an InProgress or Active property to poll, then a TryGet that returns false until a
 * result exists. Event overlays pair a state setter with an Apply call that puts the result on the
 * interior.
 */
using System;
using System.Collections.Generic;

namespace RendaTro.Interop
{
    /// <summary>
    /// Target ids are plain strings used across regions, interior targets, groups, azimuths and
    /// identify, so one target keeps the same id in every call.
    /// </summary>
    public interface ISimuLightAdapter
    {
        /// <summary>
        /// Read this before driving any lamps; StatusMessage is the text shown alongside it.
        /// </summary>
        bool IsAvailable { get; }
        string StatusMessage { get; }
        /// <summary>
        /// The version is kept as text rather than a Version, so it holds whatever form SimuLight
        /// reports.
        /// </summary>
        string DetectedVersion { get; }
        /// <summary>
        /// This reports the state that SetTakeover arms or disarms.
        /// </summary>
        bool IsTakenOver { get; }

        /// <summary>The current SimuLight night-tint intensity (0.0 – 1.0).</summary>
        double NightLevel { get; }

        /// <summary>The current SimuLight Day/Night level, 0 (Night) – 1 (Day).</summary>
        double SkyLevel { get; }

        /// <summary>Re-reads the lamps SimuLight has.</summary>
        IReadOnlyList<LampHandle> RefreshLamps();

        /// <summary>Which devices are live.</summary>
        IReadOnlyList<DeviceLiveness> ProbeDeviceLiveness();

        /// <summary>Discovered lamps, refreshed by <see cref="RefreshLamps"/>.</summary>
        IReadOnlyList<LampHandle> Lamps { get; }

        /// <summary>Arm/disarm takeover.</summary>
        void SetTakeover(bool active);

        /// <summary>Push one solid colour to every known lamp — the manual test-colour button.</summary>
        void PushColorToAll(byte r, byte g, byte b);

        /// <summary>Push one colour per segment (by segment Name) — the auto-mode drive.</summary>
        void PushColors(IReadOnlyList<SegmentColor> colors);

        /// <summary>The colour SimuLight is showing on LED slot <paramref name="ledIndex"/> right now, as <c>"#RRGGBB"</c>, or null when none resolves there.</summary>
        string GetEffectColor(int ledIndex);

        /// <summary>The number of LED slots behind <see cref="LedPropertyName"/>.</summary>
        int LedSlotCount { get; }

        /// <summary>The LED property name in use, or null when none resolves.</summary>
        string LedPropertyName { get; }

        /// <summary>Refresh each region's colour from the captured frame.</summary>
        bool UpdateRegionsFromFrame();

        /// <summary>
        /// The captured scene's average colour.
        /// </summary>
        bool TryGetSceneAverage(out byte r, out byte g, out byte b);

        /// <summary>One-line verdict on the capture module. Diagnostics only.</summary>
        string CaptureDiag { get; }

        /// <summary>The capture devices this PC has.</summary>
        IReadOnlyList<CaptureSourceInfo> GetCaptureSources();

        /// <summary>Which capture device the scene colour comes from — empty for automatic.</summary>
        bool SetCaptureSource(string id);

        /// <summary>What the chosen source device is doing right now, or empty.</summary>
        string CaptureSourceStatus { get; }

        /// <summary>The monitors this PC has.</summary>
        IReadOnlyList<MonitorInfo> GetMonitors();
        /// <summary>Full screens or one window, and which monitors.</summary>
        CaptureSelection GetCaptureSelection();
        /// <summary>Sets which monitors capture covers.</summary>
        bool SetCaptureMonitors(IReadOnlyList<string> keys);
        /// <summary>What is connected changed.</summary>
        event EventHandler MonitorsChanged;

        /// <summary>Reports the state of screen capture.</summary>
        CaptureProbe ProbeCapture();

        /// <summary>
        /// Whether SimHub runs its screen capture. Returns whether it had been on.
        /// </summary>
        bool SetScreenCaptureEnabled(bool on);

        /// <summary>Where SimuLight routes its output.</summary>
        string ProbeOutputRouting();

        /// <summary>The LED layers stacked above ours.</summary>
        IReadOnlyList<string> ProbeCoveringLayers();

        /// <summary>Whether our output went to the top of the stack.</summary>
        bool BringOutputToTop();

        /// <summary>What the other outputs read as right now.</summary>
        OtherOutputsProbe ProbeOtherOutputs();

        /// <summary>Shuts off other outputs.</summary>
        int SuspendOtherOutputs();
        /// <summary>Shuts off leftover outputs.</summary>
        int SwitchOffLeftoverOutputs();

        /// <summary>Current read positions, for the overlay editor.</summary>
        IReadOnlyList<RegionInfo> GetRegions();
        /// <summary>
        /// Moves the read position of one target, given as x, y, width and height. It changes only
        /// that target; ResetRegionsToDefault below throws away every such edit.
        /// </summary>
        void SetRegion(string targetId, double rx, double ry, double rw, double rh);
        /// <summary>
        /// Puts every region back at its default position, dropping the edits made through
        /// SetRegion.
        /// </summary>
        void ResetRegionsToDefault();
        /// <summary>
        /// Installs a whole set of regions at once, so a list read earlier from GetRegions can be
        /// put back as it was.
        /// </summary>
        void SetSavedRegions(IEnumerable<RegionInfo> regions);

        /// <summary>Latest captured frame as raw BGRA, downscaled so its width is at most <paramref name="maxWidth"/> (0 = full size). False if no frame yet.</summary>
        bool TryCopyPreviewFrame(int maxWidth, out byte[] bgra, out int width, out int height);

        /// <summary>Overlay a test pattern on every region.</summary>
        bool UpdateRegionsFromTestPattern();
        // Section effects — live analyses that override or suggest the read position.
        bool UpdateRegionsFromImmersion();
        /// <summary>
        /// LightCast and LightCast2 are separate effects, and each has its own settings type below.
        /// </summary>
        bool UpdateRegionsFromLightCast();
        bool UpdateRegionsFromLightCast2();
        /// <summary>
        /// Like the other UpdateRegionsFrom calls, this returns a bool rather than throwing, so the
        /// caller can tell whether any regions were painted.
        /// </summary>
        bool UpdateRegionsFromAutoCockpit();
        /// <summary>
        /// Every effect has its own settings type, so changing one effect's settings goes through
        /// its own call and leaves the other effects untouched.
        /// </summary>
        void SetImmersionParams(ImmersionParams parameters);
        /// <summary>
        /// Classic has a settings type but no UpdateRegionsFrom call of its own among the section
        /// effects.
        /// </summary>
        void SetClassicParams(ClassicParams parameters);
        void SetLightCastParams(LightCastParams parameters);
        void SetLightCast2Params(LightCast2Params parameters);
        /// <summary>
        /// These are the settings for the AutoCockpit analysis above, passed as one object per
        /// call.
        /// </summary>
        void SetAutoFxParams(AutoFxParams parameters);

        /// <summary>
        /// Drop everything the interior engine learned about the cabin hue.
        /// </summary>
        void ResetCabinHue();

        /// <summary>Sets or clears the interior hue pin. <c>"#RRGGBB"</c> pins the tint to that colour; null/empty releases it.</summary>
        void SetInteriorPin(string hexOrNull);

        /// <summary>The targets the interior mapping drives.</summary>
        void SetInteriorTargets(IEnumerable<string> targetIds);

        /// <summary>The lamp targets the interior mapping drives.</summary>
        void SetInteriorLampTargets(IEnumerable<string> targetIds);

        /// <summary>Selects what colour source the interior lights take.</summary>
        void SetInteriorSource(string source);

        /// <summary>Gates the Learn session.</summary>
        void SetInteriorTeachAllowed(bool allowed);

        /// <summary>Holds Learn open.</summary>
        void SetInteriorLearnHeld(bool held);

        /// <summary>Whether the learned colour is mature.</summary>
        bool InteriorLearnMature { get; }

        /// <summary>Records a seed colour and the runs it is worth.</summary>
        void SeedInteriorColor(string hex, int n);

        /// <summary>The last learned colour, as <c>#RRGGBB</c>, and the runs behind it.</summary>
        bool TryGetLearnedInteriorColor(out string hex, out int n);

        /// <summary>The resting interior colour. Returns false while there is none.</summary>
        bool TryGetRestingInteriorColor(out string hex);

        /// <summary>Starts the LightCast2 test cycle.</summary>
        void BeginLightCast2Test(double seconds);

        /// <summary>Whether the test cycle is still running.</summary>
        bool LightCast2TestActive { get; }

        /// <summary>Paints the test cycle — false once it ends.</summary>
        bool UpdateRegionsFromLightCast2Test();

        /// <summary>Drives every interior lamp to a colour, or stops driving (null colour).</summary>
        void FillIdle(string colorHex, double brightness);

        /// <summary>Install the interior hue mask directly: <c>null</c> disables masking.</summary>
        void SetInteriorMask(bool[] mask);

        /// <summary>The default interior mask.</summary>
        bool[] DefaultInteriorMask();

        /// <summary>Install the glass mask.</summary>
        void SetGlassMask(bool[] mask);

        /// <summary>Starts learning the glass mask.</summary>
        void BeginGlassLearn(double seconds);

        /// <summary>Whether the glass mask is being learned.</summary>
        bool GlassLearnInProgress { get; }

        /// <summary>The learned glass mask, if any.</summary>
        bool TryGetLearnedGlassMask(out bool[] mask);

        /// <summary>Starts learning the interior mask.</summary>
        void BeginInteriorLearn(double seconds);

        /// <summary>Whether the interior mask is being learned.</summary>
        bool InteriorLearnInProgress { get; }

        /// <summary>The learned interior mask, if any.</summary>
        bool TryGetLearnedInteriorMask(out bool[] mask);

        /// <summary>The learned cockpit weights and their grid shape, if any.</summary>
        bool TryGetLearnedCockpitWeights(out byte[] weights, out int cols, out int rows);

        /// <summary>Installs the cockpit weights.</summary>
        void SetCockpitWeights(byte[] weights);

        /// <summary>Arms the heatmap accumulation.</summary>
        void SetHeatmapActive(bool on);

        /// <summary>Whether the heatmap is armed.</summary>
        bool HeatmapActive { get; }

        /// <summary>Clears the accumulated heat.</summary>
        void ResetHeatmap();

        /// <summary>The accumulated heat plus the grid shape. False when nothing has accumulated.</summary>
        bool TryGetHeatmap(out float[] heat, out int cols, out int rows);

        /// <summary>Arms the overlay preview.</summary>
        void SetOverlayActive(bool on);

        /// <summary>The overlay preview's current picture.</summary>
        bool TryGetOverlaySnapshot(OverlaySnapshot snap, bool includeFrame);

        /// <summary>Whether the glass mask is empty.</summary>
        bool GlassMaskEmpty { get; }

        /// <summary>The glass grid's column count.</summary>
        int GlassGridCols { get; }

        /// <summary>The glass grid's row count.</summary>
        int GlassGridRows { get; }

        /// <summary>The default glass mask.</summary>
        bool[] DefaultGlassMask();

        // Proximity — another car is there, so this car takes a colour.
        /// <summary>Sets the proximity state.</summary>
        void SetProximity(double lonely);

        // Flags — the game says a flag is out, the interior shows it.
        /// <summary>Stores the flag settings.</summary>
        void SetFlagParams(FlagParams parameters);
        /// <summary>The game's active flags as a bitmask.</summary>
        void SetFlagStates(int flagMask);
        /// <summary>Previews one flag without the game having it (Edit Test).</summary>
        void PreviewFlag(int bit, double seconds);
        /// <summary>Puts the flag on the interior right now.</summary>
        void ApplyFlagOverlay();

        // PIT limiter — the game says the limiter is on, the interior shows it.
        /// <summary>Stores the limiter settings.</summary>
        void SetPitLimiterParams(PitLimiterParams parameters);
        /// <summary>The game's limiter state.</summary>
        void SetPitLimiterState(bool on);
        /// <summary>Previews the limiter without the game having it (Edit Test).</summary>
        void PreviewPitLimiter(double seconds);
        /// <summary>Puts the limiter on the interior right now.</summary>
        void ApplyPitLimiterOverlay();

        /// <summary>Stores the cabin sensing settings.</summary>
        void SetCabinSenseParams(CabinSenseParams parameters);
        /// <summary>Tells the interior whether the car is moving.</summary>
        void SetMovingState(bool moving);
        /// <summary>Asks the interior to redo its sensing.</summary>
        void RelearnCabin();
        /// <summary>Declares groups of lights that share one colour.</summary>
        void SetUniformGroups(IEnumerable<IReadOnlyList<string>> groups);

        /// <summary>Per-segment azimuth in degrees, keyed by target.</summary>
        void SetSegmentAzimuths(IReadOnlyDictionary<string, double> azByTarget);

        /// <summary>Each segment's spread, keyed by target.</summary>
        void SetSegmentSpreads(IReadOnlyDictionary<string, double> spreadByTarget);

        /// <summary>Pushes the colour settings.</summary>
        void SetColorParams(ColorParams parameters);

        /// <summary>
        /// Lights only the named region briefly, then restores — the surface's Identify control.
        /// </summary>
        void IdentifySegment(string targetId);

        /// <summary>Identify several targets at once.</summary>
        void IdentifySegments(IEnumerable<string> targetIds);

        /// <summary>
        /// Pushes the armed identification colours, or clears them on expiry.
        /// </summary>
        void ApplyIdentify();
    }

    /// <summary>
    /// A named entry with an azimuth in degrees and a colour held as three separate bytes, each
    /// from 0 to 255.
    /// </summary>
    public struct OverlayBar
    {
        public string Name;
        /// <summary>
        /// Measured in degrees, the same unit as the per-target azimuths passed to
        /// SetSegmentAzimuths.
        /// </summary>
        public double AzDeg;
        /// <summary>
        /// The colour is held as raw bytes rather than the "#RRGGBB" string that GetEffectColor
        /// returns; for example, #FF8000 becomes R 255, G 128, B 0.
        /// </summary>
        public byte R;
        public byte G;
        public byte B;
    }
}
