/*
 * Declares the contract between the app and a lighting adapter: lamp and device discovery, pushing
 * colours, screen capture with region sampling, per-mode effect parameters, learned masks and
 * weights, heatmap and overlay snapshots, flag and pit-limiter overlays, and segment
 * identification. Only signatures are declared here, so behaviour, threading and any required call
 * order belong to implementations. OverlayBar is a small mutable struct pairing a name and an
 * azimuth in degrees with an RGB colour.
 */
using System;
using System.Collections.Generic;

namespace RendaTro.Interop
{
    public interface ISimuLightAdapter
    {
        bool IsAvailable { get; }
        string StatusMessage { get; }
        string DetectedVersion { get; }
        bool IsTakenOver { get; }
        double NightLevel { get; }
        double SkyLevel { get; }

        /// <summary>
        /// Returns IReadOnlyList, so callers cannot add or remove lamps through the returned list.
        /// </summary>
        IReadOnlyList<LampHandle> RefreshLamps();
        IReadOnlyList<DeviceLiveness> ProbeDeviceLiveness();
        IReadOnlyList<LampHandle> Lamps { get; }

        void SetTakeover(bool active);
        /// <summary>
        /// Each channel is a byte, so the type itself limits values to 0–255.
        /// </summary>
        void PushColorToAll(byte r, byte g, byte b);
        void PushColors(IReadOnlyList<SegmentColor> colors);
        string GetEffectColor(int ledIndex);
        int LedSlotCount { get; }
        string LedPropertyName { get; }

        bool UpdateRegionsFromFrame();
        /// <summary>
        /// Under C# rules the out bytes are assigned even when this returns false, so only a true
        /// result tells the caller the values are meaningful.
        /// </summary>
        bool TryGetSceneAverage(out byte r, out byte g, out byte b);
        string CaptureDiag { get; }

        IReadOnlyList<CaptureSourceInfo> GetCaptureSources();
        bool SetCaptureSource(string id);
        string CaptureSourceStatus { get; }

        IReadOnlyList<MonitorInfo> GetMonitors();
        CaptureSelection GetCaptureSelection();
        bool SetCaptureMonitors(IReadOnlyList<string> keys);
        /// <summary>
        /// EventHandler passes no monitor data, so subscribers call GetMonitors again to see the
        /// current list.
        /// </summary>
        event EventHandler MonitorsChanged;

        CaptureProbe ProbeCapture();
        bool SetScreenCaptureEnabled(bool on);
        string ProbeOutputRouting();
        IReadOnlyList<string> ProbeCoveringLayers();
        bool BringOutputToTop();

        IReadOnlyList<RegionInfo> GetRegions();
        void SetRegion(string targetId, double rx, double ry, double rw, double rh);
        void ResetRegionsToDefault();
        void SetSavedRegions(IEnumerable<RegionInfo> regions);
        bool TryCopyPreviewFrame(int maxWidth, out byte[] bgra, out int width, out int height);

        /// <summary>
        /// There is one update method per effect mode, and each returns a bool.
        /// </summary>
        bool UpdateRegionsFromTestPattern();
        bool UpdateRegionsFromImmersion();
        bool UpdateRegionsFromLightCast();
        bool UpdateRegionsFromLightCast2();
        bool UpdateRegionsFromAutoCockpit();

        void SetImmersionParams(ImmersionParams parameters);
        void SetClassicParams(ClassicParams parameters);
        void SetLightCastParams(LightCastParams parameters);
        void SetLightCast2Params(LightCast2Params parameters);
        void SetAutoFxParams(AutoFxParams parameters);

        void ResetCabinHue();
        void SetInteriorPin(string hexOrNull);
        void SetInteriorLampTargets(IEnumerable<string> targetIds);
        void SetInteriorSource(string source);
        void SetInteriorTeachAllowed(bool allowed);
        void SetInteriorLearnHeld(bool held);
        bool InteriorLearnMature { get; }
        void SeedInteriorColor(string hex, int n);
        bool TryGetLearnedInteriorColor(out string hex, out int n);
        bool TryGetRestingInteriorColor(out string hex);

        void BeginLightCast2Test(double seconds);
        bool LightCast2TestActive { get; }
        bool UpdateRegionsFromLightCast2Test();
        void FillIdle(string colorHex, double brightness);

        /// <summary>
        /// The bool[] masks carry no dimensions of their own. The interface gives a grid size only
        /// for the glass grid, through GlassGridCols and GlassGridRows.
        /// </summary>
        void SetInteriorMask(bool[] mask);
        bool[] DefaultInteriorMask();
        void SetGlassMask(bool[] mask);
        void BeginGlassLearn(double seconds);
        bool GlassLearnInProgress { get; }
        bool TryGetLearnedGlassMask(out bool[] mask);
        void BeginInteriorLearn(double seconds);
        bool InteriorLearnInProgress { get; }
        bool TryGetLearnedInteriorMask(out bool[] mask);
        /// <summary>
        /// The weights come back as a flat array with cols and rows returned separately, while
        /// SetCockpitWeights takes only the array, so no size travels with it.
        /// </summary>
        bool TryGetLearnedCockpitWeights(out byte[] weights, out int cols, out int rows);
        void SetCockpitWeights(byte[] weights);

        void SetHeatmapActive(bool on);
        bool HeatmapActive { get; }
        void ResetHeatmap();
        /// <summary>
        /// The heat values are also flat, with cols and rows needed to index them.
        /// </summary>
        bool TryGetHeatmap(out float[] heat, out int cols, out int rows);

        void SetOverlayActive(bool on);
        bool TryGetOverlaySnapshot(OverlaySnapshot snap, bool includeFrame);

        bool GlassMaskEmpty { get; }
        int GlassGridCols { get; }
        int GlassGridRows { get; }
        bool[] DefaultGlassMask();

        void SetProximity(double lonely);

        void SetFlagParams(FlagParams parameters);
        /// <summary>
        /// flagMask packs several flag states into the bits of one int, and PreviewFlag names a
        /// single bit.
        /// </summary>
        void SetFlagStates(int flagMask);
        void PreviewFlag(int bit, double seconds);
        void ApplyFlagOverlay();

        void SetPitLimiterParams(PitLimiterParams parameters);
        void SetPitLimiterState(bool on);
        void PreviewPitLimiter(double seconds);
        void ApplyPitLimiterOverlay();

        void SetCabinSenseParams(CabinSenseParams parameters);
        void SetMovingState(bool moving);
        void RelearnCabin();

        void SetUniformGroups(IEnumerable<IReadOnlyList<string>> groups);
        void SetInteriorTargets(IEnumerable<string> targetIds);
        void SetSegmentAzimuths(IReadOnlyDictionary<string, double> azByTarget);
        void SetSegmentSpreads(IReadOnlyDictionary<string, double> spreadByTarget);
        void SetColorParams(ColorParams parameters);

        void IdentifySegment(string targetId);
        void IdentifySegments(IEnumerable<string> targetIds);
        void ApplyIdentify();
    }

    /// <summary>
    /// As a struct with public fields, an OverlayBar is copied field by field on assignment, so
    /// editing a copy leaves the original unchanged.
    /// </summary>
    public struct OverlayBar
    {
        public string Name;
        public double AzDeg;
        public byte R, G, B;
    }
}
