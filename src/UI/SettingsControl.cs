/*
 * Declares the settings control as a WPF UserControl and holds its instance state. That state
 * covers the owning plugin, map and dashboard views, DispatcherTimer fields, WriteableBitmap and
 * BitmapSource fields, and bookkeeping for drag, resize, marquee, puck and rotation gestures. It
 * also has many bool flags and constants for frame heights, zoom, padding, dividers, test holds,
 * undo and grid spacing. Fields without initializers start at their type defaults: null for
 * references, lists and arrays, false for bools and zero for numbers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using RendaTro.Dashboards;
using RendaTro.Dashboards.UI;
using RendaTro.Interop;
using RendaTro.Updates;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        private MonitorMapView _captureMap;
        private MonitorMapView _tourMap;
        /// <summary>
        /// This timer is neither readonly nor initialized here, so it stays null until it is
        /// assigned, and any Start or Stop call on it needs a null check first. The same holds for
        /// every other timer declared without readonly.
        /// </summary>
        private DispatcherTimer _healthSoonTimer;
        private bool _licenceBusy;
        private bool _licenceKeyRevealed;
        private YourDashboardsView _dashView;
        private DashInstallView _dashInstallView;
        private int _basicDashTicks;
        private string _themeOverride;
        private bool _suppressUpdateNotice;
        private ReleaseInfo _updateShown;
        private InstallState _installShown;
        private bool _changelogBuilt;
        private ReleaseInfo _changelogFeed;
        private CaptureRealignNotice _realignShown;
        private int _realignSyncedId;
        private bool _syncingRealign;

        /// <summary>
        /// 360 is the upper value and 190 the starting one, so the default is a little over half
        /// the cap (190 / 360 ≈ 0.53).
        /// </summary>
        private const double ScreenFrameMaxHeight = 360d;
        private const double ScreenFrameDefaultHeight = 190d;
        private const double RoomZoomStep = 1.25;
        /// <summary>
        /// The two limits, 0.5 and 6, are a factor of 12 apart. If each step multiplies by 1.25,
        /// eleven steps reach about 11.6 and twelve reach about 14.6, so a full sweep takes eleven
        /// or twelve steps.
        /// </summary>
        private const double RoomZoomMinOfFit = 0.5;
        private const double RoomZoomMaxOfFit = 6d;
        /// <summary>
        /// The padding is uneven: 56 at the top and 40 at the bottom, 96 vertically in all, against
        /// one 48 value for the horizontal direction.
        /// </summary>
        private const double RoomFitPadX = 48d;
        private const double RoomFitPadTop = 56d;
        private const double RoomFitPadBottom = 40d;

        private double _viewOx;
        private double _viewOy;
        private bool _viewInit;
        private bool _roomViewManual;
        /// <summary>
        /// Because the field is readonly, it can only be set in an initializer or the constructor,
        /// so the control keeps the same plugin reference for its whole lifetime.
        /// </summary>
        private readonly BrilaZoPlugin _plugin;
        private bool _testHoldOn;
        private bool _syncing;
        /// <summary>
        /// This and the other readonly timers never change instance after construction.
        /// DispatcherTimer raises Tick on its dispatcher's thread, so tick handlers can touch WPF
        /// elements directly.
        /// </summary>
        private readonly DispatcherTimer _colorPersistTimer;
        private readonly bool _glassEditInterior;
        private int _lcBuiltInCount;
        private bool _syncingLcPresets;
        private int _lastLightCastRevision;
        private int _lc2BuiltInCount;
        private bool _syncingLc2Presets;
        private int _lastLightCast2Revision;
        /// <summary>
        /// WriteableBitmap is a DispatcherObject, so while unfrozen this and the other writeable
        /// bitmaps may only be written from the thread that created them.
        /// </summary>
        private WriteableBitmap _afxShotBmp;
        private int _afxShotLastSeq;
        private int _afxCaptureRev;

        /// <summary>
        /// Both messages are const strings, so they are compiled into every place that uses them
        /// and changing the wording needs a rebuild.
        /// </summary>
        private const string AfxNoFrameWaiting = "Waiting for your first on-track moment — the picture appears by itself.";
        private const string AfxNoFrameNewScreens = "Your screen setup changed — a new picture appears the next time you're on track.";

        private VehicleProfile _libViewProfile;
        private BitmapSource _afxSavedShotBmp;
        private string _afxSavedShotKey;
        private WriteableBitmap _afxMaskBmp;
        private List<string> _afxDotNames;
        private string _libFingerprint;
        private WriteableBitmap _glassFrameBmp;
        private WriteableBitmap _glassOverlayBmp;
        private bool[] _glassEdit;
        private bool[] _glassBase;
        private bool _glassDrawingActive;
        private MaskZone _glassDrawingZone;
        private MaskZone _glassSelectedZone;
        private MaskZone _glassDragZone;
        private int _glCols;
        private int _glRows;
        private bool _glassPainting;
        private bool _glassPaintValue;
        private bool _glassLearning;
        private string _glassLabelKey;
        private int _lastGlassProfileRevision;
        private bool _glassAutoMode;
        private bool _glassCompareActive;
        private bool[] _glassAutoCandidate;
        private bool[] _glassCompareManual;
        private string _glassEditGame;
        private string _glassEditCar;
        private string _glassEditName;
        private bool _syncingGlassProfiles;
        /// <summary>
        /// The raw byte buffer is paired with its own width and height ints. Until they are
        /// assigned, the buffer is null and both sizes are 0.
        /// </summary>
        private byte[] _glassFrameRaw;
        private int _glassFrameRawW;
        private int _glassFrameRawH;
        private DispatcherTimer _glassCountdownTimer;
        private int _glassCountdownLeft;
        private int _glassLastCapSeq;
        private bool _glassHeatOn;
        private WriteableBitmap _glassHeatBmp;
        private WriteableBitmap _glassAutoOverlayBmp;
        private bool _glassAutoViewActive;
        private DispatcherTimer _flagCycleTimer;
        private int _flagCycleIdx;
        private bool _fovCarryReady;
        private readonly DispatcherTimer _headerTimer;
        private readonly DispatcherTimer _afxLearnedTimer;
        private int _headerRegionCountdown;
        private bool _headerErrorLogged;
        private readonly DispatcherTimer _previewTimer;
        private WriteableBitmap _previewBmp;
        private bool _draggingZone;
        private bool _resizing;
        private string _dragTarget;
        /// <summary>
        /// Point is a value type, so this field and the other Point fields read as (0, 0) until
        /// first assigned, never null.
        /// </summary>
        private Point _dragStart;
        private double _startRX;
        private double _startRY;
        private double _startRW;
        private double _startRH;
        private double _canvasW;
        private double _canvasH;
        private string _lastClicked;
        private WriteableBitmap _rainbowBmp;
        private double _dragMinX;
        private double _dragMaxX2;
        private double _dragMinY;
        private double _dragMaxY2;
        private bool _marqueeing;
        private Point _marqueeStart;
        private Rectangle _marqueeRect;
        private bool _marqueeAdditive;
        private string _armedGroupId;
        private double _physW;
        private double _physH;
        private FrameworkElement _physEmptyMsg;
        private WriteableBitmap _screenBmp;
        private string _screenDragKey;
        private List<string> _screenDragIds;
        private double _screenDragLastFrac;
        private double _screenDragStartX;
        private bool _screenDragMoved;
        private bool _puckDragging;
        private bool _puckMoved;
        private string _puckKey;
        private Point _puckGrab;
        private double _screenScale;
        private double _screenCx;
        private double _screenCy;
        private bool _screenMapped;
        private List<Point> _screenPolyNorm;
        private bool _handleDragging;
        private string _handleKind;
        private bool _rotDragging;
        private string _rotKey;
        private bool _barRotating;
        private List<string> _barRotateKeys;
        private Point _barRotatePivotPx;
        private double _barRotateStartAngle;
        /// <summary>
        /// Each value is an unnamed tuple of three doubles, so reads go through Item1, Item2 and
        /// Item3. The dictionary itself is null until it is created.
        /// </summary>
        private Dictionary<string, (double, double, double)> _barRotateStart;
        private bool _syncingTourEss;
        private bool _syncingWelcomeCheck;
        /// <summary>
        /// DateTime is a value type, so before assignment this reads as DateTime.MinValue, and any
        /// elapsed time measured from it is very large.
        /// </summary>
        private DateTime _tourCaptureSwitchUtc;
        private string _lookPresetChipKey;
        private double _arcCx;
        private double _arcCy;
        private double _arcRx;
        private double _arcRy;

        /// <summary>
        /// The outer value of 7 exceeds the inner value of 3 by 4. Both are compile-time constants.
        /// </summary>
        private const double DividerOuter = 7d;
        private const double DividerInner = 3d;

        private string _screenEdgeKey;
        private bool _screenEdgeMoved;
        private string _screenEditGroupId;
        private string _screenSelAnchor;

        private const string ScreenZoneNone = "Where it points";

        private bool _syncingScreenList;
        private bool _syncingScreenEditor;
        private bool _syncingRefit;
        private string _advSection;
        private bool _syncingEss;
        private bool _syncingLibFilters;
        private string _headerDotLabel;

        /// <summary>
        /// The level is a double but the duration is an int, so the hold can only be a whole number
        /// of seconds.
        /// </summary>
        private const double TestHoldLevel = 0.45;
        private const int TestHoldSeconds = 10;

        private DispatcherTimer _testHoldTimer;
        private bool _testSweepOn;
        private bool _setupTestClicked;

        private const int UndoCap = 30;

        private bool _gestureUndoPushed;

        /// <summary>
        /// 0.025 divides a span of 1 into 40 equal steps. The value has no exact binary double
        /// form, so adding many steps together can drift slightly from exact multiples.
        /// </summary>
        private const double GridStep = 0.025;

        /// <summary>
        /// This list is null until assigned, like the other List and array fields, such as the
        /// screen drag ids and the glass bool arrays.
        /// </summary>
        private List<FlagRow> _flagRows;
        private int _builtInCount;
        private bool _syncingPresets;
        private bool _syncingDayNight;
        private DispatcherTimer _aimAidTimer;
    }
}
