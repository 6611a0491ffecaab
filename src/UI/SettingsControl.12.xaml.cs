using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using RendaTro.Config;
using RendaTro.Interop;
using SimHub.Plugins.Styles;

namespace RendaTro.UI
{
    public partial class SettingsControl : UserControl
    {
        private MonitorMapView _captureMap;
        private MonitorMapView _tourMap;
        private DispatcherTimer _healthSoonTimer;
        private bool _licenceBusy;
        private const double TestHoldLevel = 0.45;
        private const int TestHoldSeconds = 10;
        private readonly BrilaZoPlugin _plugin;
        private DispatcherTimer _testHoldTimer;
        private bool _testHoldOn;
        private bool _testSweepOn;
        private bool _setupTestClicked;   // Quick Setup's test step ended as intended (Stop pressed)
        private bool _syncing;

        // ----------------------------------------------------------------
        // Undo (legacy Mapping editor). Pushed once per drag/resize/numeric-apply gesture.
        // ----------------------------------------------------------------
        private const int UndoCap = 30;
        private bool _gestureUndoPushed;

        private List<FlagRow> _flagRows;
        private readonly DispatcherTimer _colorPersistTimer;
        private const double GridStep = 0.025;
        private int _builtInCount;                     // built-in presets occupy the top of the combo's list
        private bool _syncingPresets;                  // suppress combo events during programmatic sync/populate
        private bool _syncingDayNight;                 // suppress day/night handlers while reflecting state in the UI
        private DispatcherTimer _aimAidTimer;
        private readonly bool _glassEditInterior;      // which zone set the manual mask editor is editing
        private int _lcBuiltInCount;                   // Light Cast: built-in presets at the combo top
        private bool _syncingLcPresets;
        private int _lastLightCastRevision;
        private int _lc2BuiltInCount;                  // Light Cast 2: built-ins at the combo top
        private bool _syncingLc2Presets;
        private int _lastLightCast2Revision;
        private WriteableBitmap _glassFrameBmp;        // captured primary frame shown in the mask editor
        private WriteableBitmap _glassOverlayBmp;      // 3-colour mask preview (view only)
        private WriteableBitmap _afxShotBmp;           // the live Auto FX shot shown while a region is drawn
        private int _afxShotLastSeq = -1;
        private VehicleProfile _libViewProfile;
        private BitmapSource _afxSavedShotBmp;         // the shot a saved learned region was made from
        private string _afxSavedShotKey;               // its game,car,track key
        private WriteableBitmap _afxMaskBmp;           // that shot painted by which zones learned it
        private List<string> _afxDotNames;             // the dot order of _afxMaskBmp's colours
        private string _libFingerprint;                // last-seen Library signature, to detect capture saves
        private bool[] _glassEdit;                     // mask being edited (true = include)
        private bool[] _glassBase;                     // mask changed by JSON / row edits (diff base)
        private bool _glassDrawingActive;
        private MaskZone _glassDrawingZone;
        private MaskZone _glassSelectedZone;
        private MaskZone _glassDragZone;
        private int _glCols;
        private int _glRows;
        private bool _glassPainting;
        private bool _glassPaintValue;
        private bool _glassLearning;                   // brightness learning mode: paint alters only full-bright cells
        private string _glassLabelKey;
        private int _lastGlassProfileRevision;
        private bool _glassAutoMode;                   // editing the auto-detect mask (per car/device)
        private bool _glassCompareActive;              // comparing smart detection against the manual mask
        private bool[] _glassAutoCandidate;            // smart-detected mask (current grid size)
        private bool[] _glassCompareManual;            // manual mask held aside during compare
        private string _glassEditGame, _glassEditCar;  // the car whose mask is being edited
        private string _glassEditName;                 // the saved profile whose mask is being edited (null = current)
        private bool _syncingGlassProfiles;
        private byte[] _glassFrameRaw;                 // raw RGBX frame for the heatmap diagnostic
        private int _glassFrameRawW, _glassFrameRawH;
        private DispatcherTimer _glassCountdownTimer;  // 3-2-1 before the snap, like phone cameras
        private int _glassCountdownLeft;
        private int _glassLastCapSeq;                  // _lastPrimarySeq at the last snap, for the fresh-frame wait
        private bool _glassHeatOn;
        private WriteableBitmap _glassHeatBmp;
        private WriteableBitmap _glassAutoOverlayBmp;  // smart detection: included = white overlay
        private bool _glassAutoViewActive;             // showing a capture of the smart detection's frame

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

        private string _advSection;
        private bool _syncingEss;                      // suppress ESS slider handlers while syncing from settings
        private bool _syncingLibFilters;
        private DispatcherTimer _flagCycleTimer;
        private int _flagCycleIdx;
        private string _armedGroupId;
        private double _physW, _physH;                 // metres, 0 = not measured (fall back to assumptions)
        private FrameworkElement _physEmptyMsg;        // the "No screens on a known monitor" hint (removable)
        private WriteableBitmap _screenBmp;
        private string _screenDragKey;                 // light being dragged for reposition ("monitor|lightId")
        private List<string> _screenDragIds;
        private double _screenDragLastFrac;
        private double _screenDragStartX;
        private bool _screenDragMoved;
        private bool _puckDragging;                    // legacy edge-puck drag
        private bool _puckMoved;
        private string _puckKey;
        private double _screenScale, _screenCx, _screenCy;
        private bool _screenMapped;
        private List<Point> _screenPolyNorm;           // static layout poly for hit-testing (normalised to screen)
        private bool _handleDragging;                  // group-rotate arc drag
        private string _handleKind;
        private Point _puckGrab;
        private bool _rotDragging;                     // legacy single-light rotation drag
        private string _rotKey;
        private double _arcCx, _arcCy, _arcRx, _arcRy;
        private bool _barRotating;                     // fine bar-offset rotation drag
        private List<string> _barRotateKeys;           // the bar's direct segments, captured at drag start
        private Point _barRotatePivotPx;               // the bar midpoint (canvas px) the angle is measured around
        private double _barRotateStartAngle;
        private Dictionary<string, (double x, double y, double angleDeg)> _barRotateStart; // each segment's trim at start
        private bool _syncingTourEss;
        private DateTime _tourCaptureSwitchUtc;
        private string _lookPresetChipKey;
        private const double DividerOuter = 7, DividerInner = 3;
        private string _screenEdgeKey;
        private bool _screenEdgeMoved;
        private string _screenEditGroupId;
        private string _screenSelAnchor;
        private const string ScreenZoneNone = "Where it points";
        private bool _syncingScreenList;
        private bool _syncingScreenEditor;
        private bool _syncingRefit;
    }
}
