/*
 * Holds the adapter's state and its link to SimHub's SimuLight module. The constructor looks the
 * module up and sets IsAvailable. RefreshLamps turns every device's capture areas into numbered
 * slots. SetTakeover adds a JavaScript LED container to the effects profile and points each area
 * at its slot's LED, snapshotting the old routing so that disarming can put it back.
 * PushColorToAll and PushColors write ARGB strings into _effectColors, which GetEffectColor serves
 * by LED number. Slot lists, routing and colours change only under _sync, and RefreshLamps must
 * run before a takeover has any slots to route.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using SimHub.Logging;
using SimHub.Plugins;
using SimHub.Plugins.DataPlugins.RGBDriver.LedsContainers;
using SimHub.Plugins.DataPlugins.RGBDriver.LedsContainers.Base;
using SimHub.Plugins.SimuLight;
using SimHub.Plugins.SimuLight.Models;
using WoteverCommon.MonitorExtendedInfos;

namespace RendaTro.Interop
{
    /// <summary>
    /// The adapter's ground: finding SimuLight, its lamps and segments, taking its output over
    /// through an LED container whose formula reads our RafLed properties, the other plugins'
    /// layers, the settings setters, and the shared constants, fields and helpers.
    /// </summary>
    public partial class SimuLightAdapter : ISimuLightAdapter
    {
        // ---- constants ----
        private const int GlassBlocksX = 256;               // block grid over the frame (16:9)
        private const int GlassBlocksY = 144;
        /// <summary>
        /// 256 × 144 gives 36,864 cells, and every glass and interior array below is sized by this
        /// count.
        /// </summary>
        private const int GlassBlockCount = GlassBlocksX * GlassBlocksY;
        private const int ImmersionBins = 64;               // azimuth column bins across the frame
        private const int TintHueBins = 24;                 // 6 hue sectors x 4
        private const int CabinBlocksX = 16;
        private const int CabinBlocksY = 9;
        /// <summary>
        /// 16 × 9 gives 144 cabin blocks.
        /// </summary>
        private const int CabinBlockCount = CabinBlocksX * CabinBlocksY;
        /// <summary>
        /// Sets the container's LED count, the length of _effectColors and the 1..64 range that
        /// GetEffectColor and both push methods accept.
        /// </summary>
        private const int SlotCount = 64;                   // RafLed1..RafLed64
        private const int MurkWarmupFrames = 300;           // learned interior hue is mature after this many samples
        private const double SkyBandRowFrac = 0.12;         // top band of rows read as sky
        private const double SkyBandWidthFrac = 0.88;       // central width of that band
        private const double IdleRestValueRef = 0.2;        // resting interior value at idle brightness 1
        private const double MinSpan = 0.02;                // smallest region width/height
        private const double CockpitWeightGamma = 1.5;
        private const double SoloDecayCut = 0.5;            // how much being alone shortens the decay
        private const string IdentifyOnColor = "#FFFFFFFF";
        private const string ContainerLabelPrefix = "BrilaZo";
        private const string LegacyContainerLabelPrefix = "RendaTro";
        private const string LedProperty = "RafLed";

        // ---- host ----
        private readonly object _sync = new object();
        private readonly PluginManager _pluginManager;
        private readonly SimuLightPlugin _simuLight;
        /// <summary>
        /// RefreshLamps builds these three lists locally and swaps them in together under _sync.
        /// </summary>
        private List<DeviceEntry> _deviceEntries = new List<DeviceEntry>();
        private List<AreaSlot> _orderedSlots = new List<AreaSlot>();
        private IReadOnlyList<LampHandle> _lamps = new List<LampHandle>();
        /// <summary>
        /// Null while not taken over. Otherwise it holds each routed area's UseEffects and
        /// EffectsIndex from before the takeover.
        /// </summary>
        private List<AreaSnapshot> _areaSnapshots;
        private LedsContainerBase _container;
        private object _containerProfile;
        /// <summary>
        /// Keyed by TargetId. RefreshLamps only uses an entry that has exactly four values: x, y,
        /// width and height.
        /// </summary>
        private Dictionary<string, double[]> _savedRegions;
        private bool _monitorEventsHooked;
        /// <summary>
        /// Indexed by EffectIndex − 1. An entry stays null until a push writes it.
        /// </summary>
        private readonly string[] _effectColors = new string[SlotCount];

        // ---- parameters ----
        private ColorParams _color = ColorParams.CreateDefault();
        private ClassicParams _classic = ClassicParams.CreateDefault();
        private ImmersionParams _immersion = ImmersionParams.CreateDefault();
        private LightCastParams _lightCast = LightCastParams.CreateDefault();
        private LightCast2Params _lightCast2 = LightCast2Params.CreateDefault();
        private AutoFxParams _autoFx = AutoFxParams.CreateDefault();
        private CabinSenseParams _cabinSense = CabinSenseParams.CreateDefault();
        private FlagParams _flags = FlagParams.CreateDefault();
        private PitLimiterParams _pitLimiter = PitLimiterParams.CreateDefault();

        // ---- per-slot accumulators and pipeline state ----
        private long[] _accR = new long[SlotCount], _accG = new long[SlotCount], _accB = new long[SlotCount];
        private int[] _accN = new int[SlotCount];
        private double[] _rawR = new double[SlotCount], _rawG = new double[SlotCount], _rawB = new double[SlotCount];
        private int[] _rowBuffer;
        private double _exposureGain = 1.0;
        private double _nightLevel;
        private double _skyLevel = -1.0;
        private double _lonelyEased;
        /// <summary>
        /// Holds a double's bits in a long so that LonelyTarget can read it with one atomic
        /// Interlocked.Read.
        /// </summary>
        private long _lonelyBits;
        private double _intR, _intG, _intB;
        private bool _intHas;
        private HashSet<string> _interiorTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<string[]> _uniformGroups = new List<string[]>();
        private Dictionary<string, double> _segAz = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, double> _segSpread = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // ---- immersion bins, light-cast sources, pass-by tracking ----
        private readonly double[] _binR = new double[ImmersionBins], _binG = new double[ImmersionBins], _binB = new double[ImmersionBins];
        private readonly double[] _binN = new double[ImmersionBins], _binUL = new double[ImmersionBins], _binUC = new double[ImmersionBins];
        private readonly double[] _binMaxL = new double[ImmersionBins];
        private readonly double[] _srcAz = new double[ImmersionBins], _srcExcess = new double[ImmersionBins], _srcSort = new double[ImmersionBins];
        private readonly double[] _srcR = new double[ImmersionBins], _srcG = new double[ImmersionBins], _srcB = new double[ImmersionBins];
        private readonly double[] _lcLumaScratch = new double[ImmersionBins];
        private double _lcBgEased;
        private long _lastImmersionTicks;
        private double _prevSceneLumaImm = -1.0;
        private double _flashBoost;
        private readonly List<TrackedPeak> _tracked = new List<TrackedPeak>();
        private readonly List<PhantomSource> _phantoms = new List<PhantomSource>();

        // ---- cabin sense ----
        private readonly double[] _cbLumaSum = new double[CabinBlockCount], _cbRSum = new double[CabinBlockCount];
        private readonly double[] _cbGSum = new double[CabinBlockCount], _cbBSum = new double[CabinBlockCount];
        private readonly int[] _cbCount = new int[CabinBlockCount];
        private readonly double[] _cbActivity = new double[CabinBlockCount], _cbWeight = new double[CabinBlockCount], _cbPrevMean = new double[CabinBlockCount];
        private bool _cbInit, _cbReady, _cabinHas;
        private int _cbWarmFrames;
        private double _cbCoverage, _cabinR, _cabinG, _cabinB;
        private int _moving;
        private int _relearnReq;

        // ---- glass / interior learning, heatmap, cockpit weights ----
        private readonly double[] _glLumaSum = new double[GlassBlockCount];
        private readonly int[] _glCount = new int[GlassBlockCount];
        private readonly double[] _glActivity = new double[GlassBlockCount], _glPrevMean = new double[GlassBlockCount];
        private readonly double[] _glMaxLuma = new double[GlassBlockCount], _glLumaAccum = new double[GlassBlockCount];
        private readonly int[] _glObs = new int[GlassBlockCount];
        private readonly double[] _glHeat = new double[GlassBlockCount];
        private bool _glInit;
        private int _glassLearnFrames;
        private bool _glassLearnReady;
        private bool[] _glassLearned;
        private bool[] _glassMask = BuildDefaultGlassMask();
        private bool _glassMaskEmpty;
        private readonly double[] _inActivity = new double[GlassBlockCount], _inPrevMean = new double[GlassBlockCount];
        private readonly double[] _inMeanLuma = new double[GlassBlockCount], _inPeakAct = new double[GlassBlockCount];
        private bool _inInit;
        private int _interiorLearnFrames;
        private bool _interiorLearnReady;
        private bool[] _interiorLearned;
        private bool[] _interiorMask = BuildDefaultInteriorMask();
        private byte[] _cockpitWeights;
        private bool _cockpitWeightsReady;
        private byte[] _cockpitActiveWeights;
        private float[] _cockpitWeightsF;
        private bool[] _cockpitMask;
        private float[] _sampleWeightsF, _sampleWeightsSrc;
        private string _sampleWeightsMode;
        private bool _heatmapActive, _overlayActive;
        private int _lc2TestFrames;

        // ---- Auto FX interior hue ----
        private readonly double[] _pxHueR = new double[TintHueBins], _pxHueG = new double[TintHueBins], _pxHueB = new double[TintHueBins];
        private readonly double[] _pxHueW = new double[TintHueBins], _pxHueV = new double[TintHueBins], _pxHueVW = new double[TintHueBins];
        private double _pxTeachW;
        private double _murkR, _murkG, _murkB;
        private int _murkN;
        private readonly double[] _barFloor = new double[SlotCount], _bedEase = new double[SlotCount], _dayRef = new double[SlotCount];
        private string _interiorPin;
        private string _interiorSource;
        private HashSet<string> _interiorLamps;
        private bool _interiorTeachAllowed, _interiorLearnHeld;

        // ---- overlays, identify ----
        private readonly Stopwatch _flagClock = Stopwatch.StartNew();
        private int _flagMask, _previewMask, _pitLimiterOn;
        private long _previewUntilMs, _pitPreviewUntilMs;
        private double _greenFlashUntil;
        private bool _prevGreenActive;
        private readonly HashSet<string> _identifyTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private int _identifyFramesLeft;

        /// <summary>Finds SimHub's Ambient Lights module; without it the adapter stays unavailable and says so.</summary>
        public SimuLightAdapter(PluginManager pluginManager)
        {
            _pluginManager = pluginManager;
            // Runs before the lookup, so it happens even when the lookup returns early or throws.
            SetCockpitWeights(null);
            try
            {
                // A null result leaves IsAvailable false. RefreshLamps, ProbeDeviceLiveness,
                // SetTakeover and ProbeOtherOutputs then return early.
                _simuLight = pluginManager?.GetPlugin<SimuLightPlugin>();
                if (_simuLight == null)
                {
                    StatusMessage = "SimHub's Ambient Lights module (SimuLight) was not found — is it installed and enabled?";
                    return;
                }
                // Read from the SimuLight assembly's version. An empty string is used when the
                // assembly has none.
                DetectedVersion = _simuLight.GetType().Assembly.GetName().Version?.ToString() ?? string.Empty;
                IsAvailable = true;
                StatusMessage = "SimuLight " + DetectedVersion + " found";
            }
            catch (Exception ex) { Degrade("SimuLight lookup failed", ex); }
        }

        public bool IsAvailable { get; private set; }
        public string StatusMessage { get; private set; }
        public string DetectedVersion { get; private set; }
        public bool IsTakenOver { get; private set; }
        public string CaptureDiag { get; private set; }
        public string CaptureSourceStatus { get; private set; }
        public double NightLevel => _nightLevel;
        public double SkyLevel => _skyLevel;
        public IReadOnlyList<LampHandle> Lamps => _lamps;
        public int LedSlotCount => SlotCount;
        public string LedPropertyName => LedProperty;

        /// <summary>
        /// Turns the stored bits back into the double that was written.
        /// </summary>
        private double LonelyTarget => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _lonelyBits));

        /// <summary>
        /// The index is 1-based. For example, 1 reads _effectColors[0], while 0 or 65 return null.
        /// </summary>
        public string GetEffectColor(int ledIndex)
            => ledIndex >= 1 && ledIndex <= SlotCount ? _effectColors[ledIndex - 1] : null;

        /// <summary>
        /// Each setter stores a clone, so later edits to the caller's object don't reach the
        /// adapter. A null argument falls back to the defaults.
        /// </summary>
        public void SetColorParams(ColorParams parameters) { _color = (parameters ?? ColorParams.CreateDefault()).Clone(); }
        public void SetClassicParams(ClassicParams parameters) { _classic = (parameters ?? ClassicParams.CreateDefault()).Clone(); }
        public void SetImmersionParams(ImmersionParams parameters) { _immersion = (parameters ?? ImmersionParams.CreateDefault()).Clone(); }
        public void SetLightCastParams(LightCastParams parameters) { _lightCast = (parameters ?? LightCastParams.CreateDefault()).Clone(); }

        // ---- lamps ----

        /// <summary>Re-reads SimuLight's devices: one slot per capture area, numbered in order
        /// (EffectIndex 1..), target "device#segment", read rectangle from the saved regions or an even split.</summary>
        public IReadOnlyList<LampHandle> RefreshLamps()
        {
            // Returns the cached list, which is empty until a refresh succeeds.
            if (!IsAvailable) return _lamps;
            try
            {
                // The new lists are only swapped in at the end, so other locked readers see either
                // the old set or the new set.
                lock (_sync)
                {
                    var entries = new List<DeviceEntry>();
                    var slots = new List<AreaSlot>();
                    var lamps = new List<LampHandle>();
                    int bar = 0;
                    // ToList copies the device collection before it is walked.
                    foreach (ILightDevice device in _simuLight.Devices.ToList())
                    {
                        if (device == null) continue;
                        // Bar numbers count non-null devices from 1. Segment numbers restart at 1
                        // for each device, and a null area still gets a slot.
                        bar++;
                        var entry = new DeviceEntry { Device = device };
                        string id = GetStableDeviceId(device);
                        int seg = 0;
                        foreach (CaptureArea area in device.CaptureAreas ?? new List<CaptureArea>())
                        {
                            seg++;
                            var slot = new AreaSlot
                            {
                                Area = area, TargetId = id + "#" + seg, DeviceName = device.Name,
                                Title = FirstNonBlank(area?.Name, "Segment " + seg),
                                BarIndex = bar, SegIndex = seg, EffectIndex = slots.Count + 1
                            };
                            entry.Slots.Add(slot);
                            slots.Add(slot);
                        }
                        entries.Add(entry);
                        lamps.Add(new LampHandle
                        {
                            Name = device.Name, TypeName = device.GetType().Name, IsConnected = device.IsConnected,
                            IsEnabled = device.IsEnabled, Segments = entry.Slots.Select(s => s.Title).ToList()
                        });
                    }
                    for (int i = 0; i < slots.Count; i++)
                    {
                        double[] saved;
                        // Saved values pass through Clamp01, and ClampSpan also takes the start.
                        // Anything other than exactly four values falls to the even split.
                        if (_savedRegions != null && _savedRegions.TryGetValue(slots[i].TargetId, out saved) && saved.Length == 4)
                        {
                            slots[i].RX = Clamp01(saved[0]); slots[i].RY = Clamp01(saved[1]);
                            slots[i].RW = ClampSpan(saved[2], slots[i].RX); slots[i].RH = ClampSpan(saved[3], slots[i].RY);
                        }
                        else
                        {
                            // Splits the width evenly. With four slots, i = 1 gets RX 0.25 and RW
                            // 0.25.
                            slots[i].RX = (double)i / slots.Count; slots[i].RW = 1.0 / slots.Count;
                        }
                    }
                    // The arrays only grow, never shrink. Growing drops any sums already held in
                    // them.
                    if (slots.Count > _accR.Length)
                    {
                        int n = slots.Count;
                        _accR = new long[n]; _accG = new long[n]; _accB = new long[n]; _accN = new int[n];
                        _rawR = new double[n]; _rawG = new double[n]; _rawB = new double[n];
                    }
                    _deviceEntries = entries;
                    _orderedSlots = slots;
                    _lamps = lamps;
                    // Re-routes while taken over, so new areas point at the container and get a
                    // snapshot of their own first.
                    if (IsTakenOver) RouteSlotsToEffects();
                }
                // The log line is written after the lock is released.
                Current.Info(string.Format("[BrilaZo] SimuLight lamps: {0} device(s), {1} segment(s)", _lamps.Count, _orderedSlots.Count));
            }
            catch (Exception ex) { Current.Warn("[BrilaZo] RefreshLamps failed: " + ex.Message); }
            // After a failure this is whatever _lamps held at that moment.
            return _lamps;
        }

        /// <summary>
        /// Takes no lock. It reads each device's connected state at the moment of the call.
        /// </summary>
        public IReadOnlyList<DeviceLiveness> ProbeDeviceLiveness()
        {
            var list = new List<DeviceLiveness>();
            if (!IsAvailable) return list;
            foreach (ILightDevice d in _simuLight.Devices.ToList())
                if (d != null) list.Add(new DeviceLiveness { DeviceId = GetStableDeviceId(d), Name = d.Name, Connected = d.IsConnected });
            return list;
        }

        // ---- takeover ----

        /// <summary>Arms: puts our LED container (formula over BrilaZoPlugin.RafLed1..n) on top of the
        /// effects profile and routes every segment to its LED of it, remembering the old routing.
        /// Disarms: removes the container and puts the old routing back.</summary>
        public void SetTakeover(bool active)
        {
            if (!IsAvailable) return;
            try
            {
                lock (_sync)
                {
                    if (active)
                    {
                        object profile = GetEffectsProfile();
                        var collection = GetLedContainers(profile);
                        // With no collection it reports and returns. IsTakenOver stays unchanged
                        // and SaveSettings is not called.
                        if (collection == null)
                        {
                            StatusMessage = "SimuLight has no effects profile to put BrilaZo's output in";
                            Current.Warn("[BrilaZo] " + StatusMessage);
                            return;
                        }
                        // ToList lets the old containers with our label be removed while walking
                        // the collection, so repeated arming never stacks two containers.
                        foreach (var old in collection.Where(c => c != null && IsOurContainerLabel(c.Description)).ToList())
                            collection.Remove(old);
                        _container = new JavascriptLedsContainer
                        {
                            Description = ContainerLabelPrefix + " output", LedCount = SlotCount,
                            Formula = BuildFormula(SlotCount), IsEnabled = true
                        };
                        collection.Add(_container);
                        // The profile is remembered so that disarming removes the container from
                        // the same profile it went into.
                        _containerProfile = profile;
                        // Routing happens before IsTakenOver is set, so a throw here leaves the
                        // flag false.
                        RouteSlotsToEffects();
                        IsTakenOver = true;
                    }
                    else
                    {
                        // Restores each area's own values. Nulling the list afterwards makes the
                        // next arm take a fresh snapshot.
                        if (_areaSnapshots != null)
                            foreach (AreaSnapshot snap in _areaSnapshots)
                            {
                                snap.Area.UseEffects = snap.UseEffects;
                                snap.Area.EffectsIndex = snap.EffectsIndex;
                            }
                        _areaSnapshots = null;
                        // Removal goes through the remembered profile, not the current one.
                        if (_container != null) GetLedContainers(_containerProfile)?.Remove(_container);
                        _container = null;
                        _containerProfile = null;
                        IsTakenOver = false;
                    }
                }
                // Save failures are swallowed, so the in-memory change stands either way.
                try { _simuLight.SaveSettings(); } catch { }
                Current.Info("[BrilaZo] SimuLight takeover " + (active ? "armed" : "released"));
            }
            catch (Exception ex) { Current.Warn("[BrilaZo] SetTakeover failed: " + ex.Message); }
        }

        /// <summary>
        /// An area is snapshotted only the first time it is seen, compared by reference. Re-routing
        /// after a refresh therefore never overwrites the true original with this adapter's own
        /// routing.
        /// </summary>
        private void RouteSlotsToEffects()
        {
            if (_areaSnapshots == null) _areaSnapshots = new List<AreaSnapshot>();
            foreach (AreaSlot s in _orderedSlots)
            {
                if (s.Area == null) continue;
                if (!_areaSnapshots.Any(a => ReferenceEquals(a.Area, s.Area)))
                    _areaSnapshots.Add(new AreaSnapshot { Area = s.Area, UseEffects = s.Area.UseEffects, EffectsIndex = s.Area.EffectsIndex });
                s.Area.UseEffects = true;
                // The area now reads LED number EffectIndex of the container.
                s.Area.EffectsIndex = s.EffectIndex;
            }
        }

        /// <summary>
        /// Gives every slot in 1..64 the same colour string. Slots past 64 get nothing.
        /// </summary>
        public void PushColorToAll(byte r, byte g, byte b)
        {
            string argb = ToArgb(r, g, b);
            lock (_sync)
                foreach (AreaSlot s in _orderedSlots)
                    if (s.EffectIndex >= 1 && s.EffectIndex <= SlotCount) _effectColors[s.EffectIndex - 1] = argb;
        }

        /// <summary>
        /// Matches on TargetId, ignoring case. Unknown IDs are skipped, and a later entry for the
        /// same target overwrites an earlier one.
        /// </summary>
        public void PushColors(IReadOnlyList<SegmentColor> colors)
        {
            if (colors == null) return;
            lock (_sync)
                foreach (SegmentColor c in colors)
                    foreach (AreaSlot s in _orderedSlots)
                        if (string.Equals(s.TargetId, c.TargetId, StringComparison.OrdinalIgnoreCase) && s.EffectIndex >= 1 && s.EffectIndex <= SlotCount)
                            _effectColors[s.EffectIndex - 1] = ToArgb(c.R, c.G, c.B);
        }

        // ---- other plugins' layers ----

        private static readonly Regex PropOwner = new Regex(@"\$prop\(\s*['""]([A-Za-z0-9_]+)\.", RegexOptions.Compiled);

        /// <summary>The enabled layers of the effects profile that read another plugin's properties;
        /// a layer runs while that plugin still publishes properties.</summary>
        public OtherOutputsProbe ProbeOtherOutputs()
        {
            // An empty probe comes back when the module is missing. After a failure the probe
            // holds whatever was filled in before it.
            var probe = new OtherOutputsProbe();
            if (!IsAvailable) return probe;
            try
            {
                // Keeps the part of each published property name before the first dot. For
                // example, "Foo.Bar" contributes "Foo".
                var names = new HashSet<string>(_pluginManager.GetAllPropertiesNames().Select(n => n.Split('.')[0]), StringComparer.OrdinalIgnoreCase);
                lock (_sync)
                {
                    // When not taken over, every area with effects on counts. When taken over,
                    // only areas pointing at an index other than their own slot's count.
                    probe.SegmentsRoutedElsewhere = _orderedSlots.Count(s => s.Area != null && s.Area.UseEffects
                        && !(IsTakenOver && s.Area.EffectsIndex == s.EffectIndex));
                    var collection = GetLedContainers(GetEffectsProfile());
                    if (collection == null) return probe;
                    foreach (LedsContainerBase layer in collection)
                    {
                        // Skips disabled layers and this adapter's own container, whether matched
                        // by reference or by label.
                        if (layer == null || !layer.IsEnabled || ReferenceEquals(layer, _container) || IsOurContainerLabel(layer.Description)) continue;
                        // Only JavaScript container formulas are read, and only the first $prop
                        // owner counts. For example, $prop('Foo.Led1') gives "Foo".
                        Match m = PropOwner.Match((layer as JavascriptLedsContainer)?.Formula ?? string.Empty);
                        if (!m.Success) continue;
                        // A layer counts as running while its owner name is among the published
                        // prefixes.
                        string source = m.Groups[1].Value;
                        probe.Layers.Add(new OtherOutputLayer
                        {
                            Name = FirstNonBlank(layer.Description, layer.GetType().Name),
                            Source = source,
                            Running = names.Contains(source)
                        });
                    }
                }
            }
            catch (Exception ex) { Current.Warn("[BrilaZo] ProbeOtherOutputs failed: " + ex.Message); }
            return probe;
        }

        /// <summary>Switches off the other plugins' running layers; returns how many.</summary>
        public int SuspendOtherOutputs() => SwitchOffOthers(true);

        /// <summary>Switches off layers whose plugin has stopped; returns how many.</summary>
        public int SwitchOffLeftoverOutputs() => SwitchOffOthers(false);

        /// <summary>
        /// Probes first, then filters the layers again under the lock. Layers are matched by
        /// display name, so two layers sharing a name are switched off together.
        /// </summary>
        private int SwitchOffOthers(bool running)
        {
            // true selects running layers, while false selects leftovers whose plugin no longer
            // publishes.
            var layers = ProbeOtherOutputs().Layers.Where(l => l.Running == running).Select(l => l.Name).ToList();
            int n = 0;
            lock (_sync)
            {
                var collection = GetLedContainers(GetEffectsProfile());
                if (collection == null) return 0;
                foreach (LedsContainerBase layer in collection)
                {
                    if (layer == null || !layer.IsEnabled || ReferenceEquals(layer, _container) || IsOurContainerLabel(layer.Description)) continue;
                    Match m = PropOwner.Match((layer as JavascriptLedsContainer)?.Formula ?? string.Empty);
                    if (!m.Success || !layers.Contains(FirstNonBlank(layer.Description, layer.GetType().Name))) continue;
                    // The layer stays in the collection and is only disabled.
                    layer.IsEnabled = false;
                    n++;
                }
            }
            // Logs only when at least one layer was switched off.
            if (n > 0) Current.Info(string.Format("[BrilaZo] Switched off {0} {1} lighting layer(s)", n, running ? "other plugins'" : "leftover"));
            return n;
        }

        // ---- capture selection ----

        /// <summary>Adds the screen a choice names to Chosen, and to Resolved when it is attached.</summary>
        private static void ResolveChoice(MonitorChoice choice, IReadOnlyList<MonitorInfo> attached, CaptureSelection sel)
        {
            // Prefers the live monitor's device name and falls back to the name stored in the
            // choice. A choice with no name is ignored.
            string key = choice?.GetMonitor()?.DeviceName ?? choice?.DeviceName;
            if (string.IsNullOrEmpty(key)) return;
            // The key is compared with attached screens, ignoring case.
            MonitorInfo live = attached.FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
            if (live != null)
            {
                sel.Chosen.Add(live);
                sel.Resolved.Add(live);
            }
            else sel.Chosen.Add(new MonitorInfo { Key = key, Name = key, Attached = false });
        }

        // ---- colour helpers ----

        private static double[] BuildSrgbToLinearLut()
        {
            // Holds the sRGB decoding curve for each 8-bit level. For example, 10 gives c ≈
            // 0.0392, which is below 0.04045, so the result is c / 12.92 ≈ 0.00304.
            var lut = new double[256];
            for (int i = 0; i < 256; i++)
            {
                double c = i / 255.0;
                lut[i] = c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
            }
            return lut;
        }

        private static double LinearToSrgb01(double v)
        {
            v = Clamp01(v);
            // The sRGB encoding curve, applied after clamping to 0..1.
            return v <= 0.0031308 ? v * 12.92 : 1.055 * Math.Pow(v, 1.0 / 2.4) - 0.055;
        }

        /// <summary>The signed difference a − b in degrees, wrapped into −180..180.</summary>
        private static double AngDiffDeg(double a, double b)
        {
            // C# % keeps the sign of a − b. For a = 10 and b = 350, the remainder is −340, which
            // becomes 20 after adding 360.
            double d = (a - b) % 360.0;
            if (d > 180.0) d -= 360.0; else if (d < -180.0) d += 360.0;
            return d;
        }

        /// <summary>Linear luma of one immersion bin's mean colour.</summary>
        private double BinLuma(int b)
        {
            double n = _binN[b];
            // Rec. 709 weights are applied to the summed channels and divided by the sample count.
            // An empty bin gives 0.
            return n > 0 ? (0.2126 * _binR[b] + 0.7152 * _binG[b] + 0.0722 * _binB[b]) / n : 0.0;
        }

        /// <summary>Parses "#RRGGBB" / "#AARRGGBB" into 0..1 channels; leaves them as they are when it can't.</summary>
        private static void ParseHex01(string hex, ref double r, ref double g, ref double b)
        {
            int ri, gi, bi;
            // When parsing fails, r, g and b keep the caller's values.
            if (!TryParseArgb(hex, out ri, out gi, out bi)) return;
            r = ri / 255.0; g = gi / 255.0; b = bi / 255.0;
        }

        /// <summary>h in degrees 0..360, s and v 0..1.</summary>
        private static void RgbToHsv(double r, double g, double b, out double h, out double s, out double v)
        {
            double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), c = max - min;
            v = max;
            // Saturation is chroma over max, and black gives 0 instead of dividing by zero.
            s = max > 1e-9 ? c / max : 0.0;
            if (c <= 1e-9) h = 0.0;
            else if (max == r) h = 60.0 * (((g - b) / c + 6.0) % 6.0);
            else if (max == g) h = 60.0 * ((b - r) / c + 2.0);
            else h = 60.0 * ((r - g) / c + 4.0);
        }

        private static void HsvToRgb(double h, double s, double v, out double r, out double g, out double b)
        {
            // Wraps any hue into 0..360, so −30 becomes 330.
            h = ((h % 360.0) + 360.0) % 360.0;
            double c = v * s, x = c * (1 - Math.Abs((h / 60.0) % 2 - 1)), m = v - c;
            if (h < 60) { r = c; g = x; b = 0; }
            else if (h < 120) { r = x; g = c; b = 0; }
            else if (h < 180) { r = 0; g = c; b = x; }
            else if (h < 240) { r = 0; g = x; b = c; }
            else if (h < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            // Adds m to every channel to lift them from chroma back to value. For example, s = 0
            // makes c = 0, so r = g = b = v.
            r += m; g += m; b += m;
        }
    }
}
