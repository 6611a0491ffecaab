/*
 * Creates every named element of the settings screen in code and routes their events to handlers
 * of this partial class. Each field initializer builds its element once per instance, before any
 * constructor body runs, so InitializeComponent can subscribe to all of them without null checks.
 * Most handlers serve several elements, and a few serve events of different kinds, so they tell
 * their sources apart by the sender. Nothing here places an element in a visual tree: the fields
 * hold instances and InitializeComponent adds routes. Call InitializeComponent exactly once per
 * instance, because every call adds another subscription and a second call would make each handler
 * run twice per event.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Shapes;
using SHToggleCheckbox = SimHub.Plugins.Styles.SHToggleCheckbox;
using SHButtonSecondary = SimHub.Plugins.Styles.SHButtonSecondary;
using ControlsEditor = SimHub.Plugins.UI.ControlsEditor;

namespace RendaTro.UI
{
    /// <summary>
    /// The tabbed settings screen: its named elements and the handlers they raise.
    /// </summary>
    public partial class SettingsControl
    {
        // ---- Header -------------------------------------------------------
        private Image HeaderMark = new Image();
        /// <summary>
        /// The subtitle is a click target: its left-button release runs HeaderVersion_Click. The
        /// event fires on release over the text, even if the press began outside it. A TextBlock
        /// only takes hits where glyphs or a background are drawn.
        /// </summary>
        private TextBlock HeaderSubtitle = new TextBlock();
        private StackPanel LedStrip = new StackPanel();
        private Border LivePill = new Border();
        private Ellipse LivePillDot = new Ellipse();
        private TextBlock LivePillText = new TextBlock();
        private Border NightPill = new Border();
        private Border ModePill = new Border();
        private TextBlock ModePillText = new TextBlock();
        private Border DevicesPill = new Border();
        private TextBlock DevicesPillText = new TextBlock();
        private Border HeaderLicenceBadge = new Border();
        private TextBlock HeaderLicenceText = new TextBlock();
        /// <summary>
        /// A Border used as a button, since a Border has no Click event: left-button release runs
        /// HeaderDashboards_Click. BasicDashTile is wired to the same handler, so both tiles reach
        /// the same code. A Border with a null Background does not take hits in its empty areas.
        /// </summary>
        private Border HeaderDashboardsButton = new Border();
        private TextBlock HeaderDashboardsText = new TextBlock();
        /// <summary>
        /// UiModeSimpleSeg and UiModeAdvSeg both raise UiModeSeg_Click, so the handler can tell the
        /// two modes apart only by its sender. A third segment would need the same wiring plus a
        /// sender case in the handler.
        /// </summary>
        private Border UiModeSimpleSeg = new Border();
        private TextBlock UiModeSimpleText = new TextBlock();
        private Border UiModeAdvSeg = new Border();
        private TextBlock UiModeAdvText = new TextBlock();
        /// <summary>
        /// Checked and Unchecked both go to HeaderPower_Changed, so it runs on every flip and must
        /// read the new state from the sender, since the wiring gives no direction. Both events
        /// also fire when IsChecked is set from code, so loading saved state into this toggle
        /// re-enters the handler. Setting IsChecked to the value it already has raises nothing. The
        /// same holds for every toggle below that wires both events.
        /// </summary>
        private SHToggleCheckbox HeaderPowerToggle = new SHToggleCheckbox();
        /// <summary>
        /// Only this Border's release is wired, to HeaderMenuButton_Click. HeaderMenuPopup and the
        /// items declared after it get no events here, apart from the theme, live, setup, welcome
        /// and skin elements that follow.
        /// </summary>
        private Border HeaderMenuButton = new Border();
        private Popup HeaderMenuPopup = new Popup();
        /// <summary>
        /// ThemeDarkSeg and ThemeLightSeg share ThemeSeg_Click, and the sender decides the theme.
        /// </summary>
        private Border ThemeDarkSeg = new Border();
        private TextBlock ThemeDarkText = new TextBlock();
        private Border ThemeLightSeg = new Border();
        private TextBlock ThemeLightText = new TextBlock();
        /// <summary>
        /// LiveToggle sends both directions of a flip to LiveToggle_Changed.
        /// </summary>
        private SHToggleCheckbox LiveToggle = new SHToggleCheckbox();
        private Border HeaderMenuSetupItem = new Border();
        /// <summary>
        /// Has its own handler, HeaderWelcomeToggle_Changed. WelcomeShowOnOpenCheck in the welcome
        /// overlay is wired separately to WelcomeShowOnOpen_Changed.
        /// </summary>
        private SHToggleCheckbox HeaderWelcomeToggle = new SHToggleCheckbox();
        /// <summary>
        /// SkinConsoleSeg and SkinCardsSeg share SkinSeg_Click. They follow the same pattern as the
        /// theme and mode segments: one handler per pair, chosen by sender.
        /// </summary>
        private Border SkinConsoleSeg = new Border();
        private TextBlock SkinConsoleText = new TextBlock();
        private Border SkinCardsSeg = new Border();
        private TextBlock SkinCardsText = new TextBlock();

        // ---- Banners ------------------------------------------------------
        private Border HealthBanner = new Border();
        private StackPanel HealthIssuesPanel = new StackPanel();
        private Border CaptureRealignBanner = new Border();
        private TextBlock CaptureRealignText = new TextBlock();
        /// <summary>
        /// Runs are inline text with no events. Nothing is wired to the realign title or detail, so
        /// only code that sets their Text changes them.
        /// </summary>
        private Run CaptureRealignTitleRun = new Run();
        private Run CaptureRealignDetailRun = new Run();
        /// <summary>
        /// The three realign buttons each have their own handler: CaptureRealignUndo_Click,
        /// CaptureRealignShow_Click and CaptureRealignOk_Click.
        /// </summary>
        private SHButtonSecondary CaptureRealignUndoButton = new SHButtonSecondary();
        private SHButtonSecondary CaptureRealignShowButton = new SHButtonSecondary();
        private SHButtonSecondary CaptureRealignOkButton = new SHButtonSecondary();
        private Border UpdateBanner = new Border();
        private TextBlock UpdateLineText = new TextBlock();
        private Run UpdateTitleRun = new Run();
        private Run UpdateNotesRun = new Run();
        private SHButtonSecondary UpdateWhatsNewButton = new SHButtonSecondary();
        /// <summary>
        /// The banner download button and UpdatesDownloadButton in the updates section both run
        /// UpdateNow_Click, so a download started from either place takes the same path.
        /// </summary>
        private SHButtonSecondary UpdateDownloadButton = new SHButtonSecondary();
        /// <summary>
        /// UpdateHide_Click is wired only to this banner button. No element in the updates section
        /// raises it.
        /// </summary>
        private SHButtonSecondary UpdateHideButton = new SHButtonSecondary();
        private Grid CloseBand = new Grid();
        private TextBlock CloseBandLabel = new TextBlock();
        private Grid SurfaceHost = new Grid();

        // ---- Basic surface ------------------------------------------------
        private ScrollViewer BasicSurface = new ScrollViewer();
        private TextBlock BasicRigPlugin = new TextBlock();
        private TextBlock BasicRigLightsBig = new TextBlock();
        private TextBlock BasicRigLights = new TextBlock();
        private TextBlock BasicRigCapture = new TextBlock();
        private TextBlock BasicRigCaptureSub = new TextBlock();
        private TextBlock BasicRigLook = new TextBlock();
        private TextBlock BasicRigLookSub = new TextBlock();
        private Border BasicDashTile = new Border();
        private TextBlock BasicDash = new TextBlock();
        private TextBlock BasicDashSub = new TextBlock();
        /// <summary>
        /// GuidedSetup_Click serves only this basic-surface button. RailGuidedSetup on the advanced
        /// rail has a separate handler, RailGuidedSetup_Click.
        /// </summary>
        private Button GuidedSetupButton = new Button();
        private TextBlock GuidedSetupStatus = new TextBlock();
        private ContentControl BasicLookHost = new ContentControl();
        private StackPanel LookSharedBlock = new StackPanel();
        private WrapPanel LookPresetsPanel = new WrapPanel();
        /// <summary>
        /// The four Ess sliders share Ess_Changed. ValueChanged fires on every step of a drag. It
        /// also fires when Value is set from code, or when a new Minimum or Maximum forces Value
        /// into range. So writing saved values into the four sliders runs the handler up to four
        /// times, once per slider that actually changes.
        /// </summary>
        private Slider EssBrightnessSlider = new Slider();
        private TextBlock EssBrightnessValue = new TextBlock();
        private Slider EssRichnessSlider = new Slider();
        private TextBlock EssRichnessValue = new TextBlock();
        private Slider EssSensitivitySlider = new Slider();
        private TextBlock EssSensitivityValue = new TextBlock();
        private Slider EssSmoothingSlider = new Slider();
        private TextBlock EssSmoothingValue = new TextBlock();
        /// <summary>
        /// EssResetButton runs EssReset_Click, which is separate from the slider handler.
        /// </summary>
        private SHButtonSecondary EssResetButton = new SHButtonSecondary();
        /// <summary>
        /// SelectionChanged runs PresetCombo_SelectionChanged when the user picks an item. It also
        /// runs when SelectedItem or SelectedIndex is set from code, and when the selected item is
        /// removed from Items.
        /// </summary>
        private ComboBox PresetCombo = new ComboBox();
        /// <summary>
        /// Apply, update, delete, save and rename each have their own handler. PresetNameBox has no
        /// events wired, so typing in it raises nothing.
        /// </summary>
        private Button PresetApplyButton = new Button();
        private SHButtonSecondary PresetUpdateButton = new SHButtonSecondary();
        private SHButtonSecondary PresetDeleteButton = new SHButtonSecondary();
        private TextBox PresetNameBox = new TextBox();
        private SHButtonSecondary PresetSaveButton = new SHButtonSecondary();
        private SHButtonSecondary PresetRenameButton = new SHButtonSecondary();
        /// <summary>
        /// DayNightToggle's Checked and Unchecked and the two preset combos' SelectionChanged all
        /// run DayNight_Changed. One method can serve both delegate kinds because
        /// SelectionChangedEventArgs derives from RoutedEventArgs. A handler whose second parameter
        /// is RoutedEventArgs, or a base of it, binds to RoutedEventHandler directly and to
        /// SelectionChangedEventHandler through parameter contravariance.
        /// </summary>
        private SHToggleCheckbox DayNightToggle = new SHToggleCheckbox();
        private ComboBox DayPresetCombo = new ComboBox();
        private ComboBox NightPresetCombo = new ComboBox();
        /// <summary>
        /// The two clock boxes have no TextChanged wired. They report through DayNightClock_Changed
        /// when focus leaves and through DayNightClock_KeyDown on key presses. Text typed halfway
        /// is therefore seen only when focus moves or the key handler acts on it.
        /// </summary>
        private TextBox DayNightNightStartBox = new TextBox();
        private TextBox DayNightDayStartBox = new TextBox();
        private TextBlock DayNightStatusText = new TextBlock();
        private TextBlock PresetHint = new TextBlock();

        // ---- Advanced surface rail ----------------------------------------
        private Grid AdvancedSurface = new Grid();
        private StackPanel AdvancedRail = new StackPanel();
        /// <summary>
        /// RailGuidedSetup has its own handler, RailGuidedSetup_Click, and is the only rail entry
        /// outside the shared routing.
        /// </summary>
        private Border RailGuidedSetup = new Border();
        private StackPanel GrpDash = new StackPanel();
        /// <summary>
        /// The group panels, heads, texts and counts take no events. Only the Rail entries are
        /// wired.
        /// </summary>
        private Border GrpDashHead = new Border();
        private TextBlock GrpDashText = new TextBlock();
        private TextBlock GrpDashCount = new TextBlock();
        /// <summary>
        /// This entry and thirteen more (DashInstall, Bars, Placement, Capture, Look, Response,
        /// Learning, Quiet, Flags, Diag, Licence, Updates and Help) all run AdvancedRail_Click, so
        /// that handler can identify the page only from its sender. A new rail entry stays inert
        /// until it is given the same subscription and the handler knows it.
        /// </summary>
        private Border RailDashboards = new Border();
        private TextBlock RailTextDashboards = new TextBlock();
        private Border RailDashInstall = new Border();
        private TextBlock RailTextDashInstall = new TextBlock();
        private StackPanel GrpRig = new StackPanel();
        private Border GrpRigHead = new Border();
        private TextBlock GrpRigText = new TextBlock();
        private TextBlock GrpRigCount = new TextBlock();
        private Border RailBars = new Border();
        private TextBlock RailTextBars = new TextBlock();
        private Border RailPlacement = new Border();
        private TextBlock RailTextPlacement = new TextBlock();
        private Border RailCapture = new Border();
        private TextBlock RailTextCapture = new TextBlock();
        private StackPanel GrpLight = new StackPanel();
        private Border GrpLightHead = new Border();
        private TextBlock GrpLightText = new TextBlock();
        private TextBlock GrpLightCount = new TextBlock();
        private Border RailLook = new Border();
        private TextBlock RailTextLook = new TextBlock();
        private Border RailResponse = new Border();
        private TextBlock RailTextResponse = new TextBlock();
        private Border RailLearning = new Border();
        private TextBlock RailTextLearning = new TextBlock();
        private Border RailQuiet = new Border();
        private TextBlock RailTextQuiet = new TextBlock();
        private StackPanel GrpRace = new StackPanel();
        private Border GrpRaceHead = new Border();
        private TextBlock GrpRaceText = new TextBlock();
        private TextBlock GrpRaceCount = new TextBlock();
        private Border RailFlags = new Border();
        private TextBlock RailTextFlags = new TextBlock();
        private StackPanel GrpSystem = new StackPanel();
        private Border GrpSystemHead = new Border();
        private TextBlock GrpSystemText = new TextBlock();
        private TextBlock GrpSystemCount = new TextBlock();
        private Border RailDiag = new Border();
        private TextBlock RailTextDiag = new TextBlock();
        private Border RailLicence = new Border();
        private TextBlock RailTextLicence = new TextBlock();
        private Border RailUpdates = new Border();
        private TextBlock RailTextUpdates = new TextBlock();
        private Border RailHelp = new Border();
        private TextBlock RailTextHelp = new TextBlock();
        private ScrollViewer AdvancedScroll = new ScrollViewer();

        // ---- Dashboards / bars --------------------------------------------
        private StackPanel SecDashboards = new StackPanel();
        private Border DashboardsHost = new Border();
        private StackPanel SecDashInstall = new StackPanel();
        private Border DashInstallHost = new Border();
        private StackPanel SecBars = new StackPanel();
        private TextBlock SetupDevicesSummary = new TextBlock();
        private TextBlock DevicesText = new TextBlock();
        private StackPanel BarsLedStrip = new StackPanel();
        private TextBlock BarsConnChip = new TextBlock();
        /// <summary>
        /// The four colour taps share TestColorTap_Click, chosen by sender. TestSweepTap and
        /// TestOffTap have their own handlers. The tour's sweep and stop buttons use separate ones
        /// again, TourTestSweep_Click and TourTestOff_Click.
        /// </summary>
        private Border TestColorTap1 = new Border();
        private Border TestColorTap2 = new Border();
        private Border TestColorTap3 = new Border();
        private Border TestColorTap4 = new Border();
        private Border TestSweepTap = new Border();
        private Border TestOffTap = new Border();
        private TextBlock TestHint = new TextBlock();
        /// <summary>
        /// The setup marks and verdict take no events.
        /// </summary>
        private TextBlock SetupMark1 = new TextBlock();
        private TextBlock SetupMark2 = new TextBlock();
        private TextBlock SetupMark3 = new TextBlock();
        private TextBlock SetupMark4 = new TextBlock();
        private Border SetupVerdictBorder = new Border();
        private TextBlock SetupVerdictText = new TextBlock();

        // ---- Placement ----------------------------------------------------
        private StackPanel SecPlacement = new StackPanel();
        private Border LayoutCard = new Border();
        /// <summary>
        /// The three layout radios wire only Checked, to FovLayout_Changed. The handler runs once,
        /// for the radio that becomes checked, and never for the one being cleared. Setting
        /// IsChecked to true from code also raises it. Setting an already checked radio again does
        /// not.
        /// </summary>
        private RadioButton FovSingleRadio = new RadioButton();
        private RadioButton FovTripleRadio = new RadioButton();
        private RadioButton FovCurvedRadio = new RadioButton();
        /// <summary>
        /// The unit radios follow the same Checked-only pattern through FovUnit_Changed.
        /// </summary>
        private RadioButton FovUnitCm = new RadioButton();
        private RadioButton FovUnitMm = new RadioButton();
        private RadioButton FovUnitIn = new RadioButton();
        private TextBlock FovWidthLabel = new TextBlock();
        /// <summary>
        /// The width, distance, angle and radius boxes each send TextChanged to
        /// FovInput_TextChanged and LostFocus to FovInput_LostFocus. TextChanged fires on every
        /// keystroke and on Text set from code, so it sees partial entries such as an empty string.
        /// LostFocus fires only when focus leaves, with the finished entry.
        /// </summary>
        private TextBox FovWidthBox = new TextBox();
        private TextBlock FovDistanceLabel = new TextBlock();
        private TextBox FovDistanceBox = new TextBox();
        private StackPanel FovAngleRow = new StackPanel();
        private TextBlock FovAngleLabel = new TextBlock();
        private TextBox FovAngleBox = new TextBox();
        private StackPanel FovAngleModeRow = new StackPanel();
        /// <summary>
        /// The two angle-mode radios raise FovAngleMode_Changed on Checked only.
        /// </summary>
        private RadioButton FovAngleFromFlat = new RadioButton();
        private RadioButton FovAngleIncluded = new RadioButton();
        private StackPanel FovRadiusRow = new StackPanel();
        private TextBlock FovRadiusLabel = new TextBlock();
        private TextBox FovRadiusBox = new TextBox();
        /// <summary>
        /// FovCompute_Click is reached only through this button.
        /// </summary>
        private SHButtonSecondary FovComputeButton = new SHButtonSecondary();
        private TextBlock FovCalcResult = new TextBlock();
        /// <summary>
        /// The screen and room view selectors are RadioButtons that wire only Checked, to
        /// PlaceView_Changed, so switching views raises the handler once.
        /// </summary>
        private RadioButton PlaceViewScreenSeg = new RadioButton();
        private RadioButton PlaceViewRoomSeg = new RadioButton();
        private StackPanel ScreenViewPanel = new StackPanel();
        /// <summary>
        /// SizeChanged runs ScreenFrameBorder_SizeChanged after layout whenever the actual width or
        /// height changes, including the first layout from zero size. Any drawing that depends on
        /// pixel size is refreshed there.
        /// </summary>
        private Border ScreenFrameBorder = new Border();
        private Grid ScreenFrameHost = new Grid();
        private Image ScreenFrameImage = new Image();
        private TextBlock ScreenNoFrameText = new TextBlock();
        /// <summary>
        /// This canvas wires SizeChanged, MouseMove, left-button release and right-button release,
        /// but no button press. Its handlers therefore react only to movement and release. A Canvas
        /// with a null Background takes mouse events only over its drawn children. With any
        /// Background, even a transparent one, it takes them across its whole area.
        /// </summary>
        private Canvas ScreenZoneCanvas = new Canvas();
        /// <summary>
        /// The rail canvas wires SizeChanged, MouseMove and left-button release, each to its own
        /// ScreenRail or ScreenRailCanvas handler.
        /// </summary>
        private Canvas ScreenRailCanvas = new Canvas();
        private TextBlock ScreenHint = new TextBlock();
        private Border ScreenSelBar = new Border();
        private TextBlock ScreenSelText = new TextBlock();
        private StackPanel ScreenSelActions = new StackPanel();
        private TextBox ScreenGroupNameBox = new TextBox();
        /// <summary>
        /// ScreenCombine_Click, ScreenFlash_Click and ScreenClear_Click are wired one-to-one.
        /// ScreenGroupNameBox has no events.
        /// </summary>
        private Button ScreenCombineButton = new Button();
        private SHButtonSecondary ScreenFlashButton = new SHButtonSecondary();
        private SHButtonSecondary ScreenClearButton = new SHButtonSecondary();
        private Border ScreenEditor = new Border();
        private TextBlock ScreenEditTitle = new TextBlock();
        private SHButtonSecondary ScreenEditFlash = new SHButtonSecondary();
        private SHButtonSecondary ScreenEditSplit = new SHButtonSecondary();
        private Button ScreenEditDone = new Button();
        /// <summary>
        /// TextChanged runs ScreenEditName_Changed on every keystroke and on every Text assignment
        /// from code, so filling the box programmatically also reaches the handler.
        /// </summary>
        private TextBox ScreenEditNameBox = new TextBox();
        private StackPanel ScreenEditColors = new StackPanel();
        private WrapPanel ScreenEditMembers = new WrapPanel();
        /// <summary>
        /// The uniform and interior toggles send both directions to ScreenGroupFlag_Changed, so the
        /// handler distinguishes the two flags by sender.
        /// </summary>
        private SHToggleCheckbox ScreenUniformToggle = new SHToggleCheckbox();
        private SHToggleCheckbox ScreenInteriorToggle = new SHToggleCheckbox();
        private StackPanel RoomViewPanel = new StackPanel();
        /// <summary>
        /// The room canvas routes SizeChanged, MouseMove, left-button release and MouseWheel to
        /// PhysicalCanvas handlers. The wheel event's Delta is positive when the wheel turns away
        /// from the user and is usually a multiple of 120 per notch.
        /// </summary>
        private Canvas PhysicalCanvas = new Canvas();
        /// <summary>
        /// The three zoom buttons each have their own handler, separate from the canvas wheel
        /// handler.
        /// </summary>
        private SHButtonSecondary RoomZoomOutButton = new SHButtonSecondary();
        private SHButtonSecondary RoomZoomInButton = new SHButtonSecondary();
        private SHButtonSecondary RoomZoomFitButton = new SHButtonSecondary();
        private Button AutoAlignButton = new Button();
        private SHButtonSecondary ResetPlacementsButton = new SHButtonSecondary();
        /// <summary>
        /// PlaceUndoButton and UndoButton in the mapping section both run Undo_Click, so either
        /// button takes the same undo path.
        /// </summary>
        private SHButtonSecondary PlaceUndoButton = new SHButtonSecondary();
        private TextBlock PhysicalHint = new TextBlock();
        /// <summary>
        /// AutoRefitToggle and AutoRealignToggle each send both flip directions to their own
        /// handler.
        /// </summary>
        private SHToggleCheckbox AutoRefitToggle = new SHToggleCheckbox();
        private TextBlock LightRefitText = new TextBlock();
        private SHToggleCheckbox AutoRealignToggle = new SHToggleCheckbox();
        private StackPanel ScreenLightsPanel = new StackPanel();
        private StackPanel ScreenLightsList = new StackPanel();

        // ---- Capture ------------------------------------------------------
        private StackPanel SecCapture = new StackPanel();
        private Border CaptureMapHost = new Border();
        /// <summary>
        /// No SelectionChanged is wired, so picking a source raises nothing. The choice is acted on
        /// only when CaptureSourceApply runs CaptureSourceApply_Click.
        /// </summary>
        private ComboBox CaptureSourceCombo = new ComboBox();
        private Button CaptureSourceApply = new Button();
        /// <summary>
        /// CaptureSourceRefresh_Click is separate from apply.
        /// </summary>
        private SHButtonSecondary CaptureSourceRefresh = new SHButtonSecondary();
        private TextBlock CaptureSourceStatusText = new TextBlock();

        // ---- Look ---------------------------------------------------------
        private StackPanel SecLook = new StackPanel();
        private ContentControl AdvLookHost = new ContentControl();
        private Expander ColorAdvancedExpander = new Expander();
        /// <summary>
        /// ColorEnableToggle and AutoExposureToggle share ColorToggle_Changed in both directions,
        /// chosen by sender.
        /// </summary>
        private SHToggleCheckbox ColorEnableToggle = new SHToggleCheckbox();
        private SHToggleCheckbox AutoExposureToggle = new SHToggleCheckbox();
        /// <summary>
        /// Saturation, brightness, gamma, black floor, exposure strength, attack and decay all run
        /// ColorSlider_Changed. That is seven senders for one handler, and any value written from
        /// code raises it as well.
        /// </summary>
        private Slider SaturationSlider = new Slider();
        private TextBlock SaturationValue = new TextBlock();
        private Slider BrightnessSlider = new Slider();
        private TextBlock BrightnessValue = new TextBlock();
        private Slider GammaSlider = new Slider();
        private TextBlock GammaValue = new TextBlock();
        private Slider BlackFloorSlider = new Slider();
        private TextBlock BlackFloorValue = new TextBlock();
        private Slider ExposureStrengthSlider = new Slider();
        private TextBlock ExposureStrengthValue = new TextBlock();
        private Slider AttackSlider = new Slider();
        private TextBlock AttackValue = new TextBlock();
        private Slider DecaySlider = new Slider();
        private TextBlock DecayValue = new TextBlock();
        /// <summary>
        /// A Rectangle used as a click target: its left-button release runs GlowColor_Click. A
        /// Rectangle takes hits only where its Fill or Stroke is drawn, so with a null Fill its
        /// interior passes clicks through.
        /// </summary>
        private Rectangle BlackFloorColorSwatch = new Rectangle();
        private TextBlock BlackFloorColorValue = new TextBlock();
        /// <summary>
        /// ColorReset_Click is wired only to this button.
        /// </summary>
        private SHButtonSecondary ColorResetButton = new SHButtonSecondary();

        // ---- Response -----------------------------------------------------
        private StackPanel SecResponse = new StackPanel();
        private Border ResponseTuningCard = new Border();
        private StackPanel AfxRespLabSection = new StackPanel();
        /// <summary>
        /// AfxRespLabToggle flips go to AfxRespLab_Changed, apart from the slider handler.
        /// </summary>
        private SHToggleCheckbox AfxRespLabToggle = new SHToggleCheckbox();
        private Grid AfxRespLabPanel = new Grid();
        /// <summary>
        /// The low, high, speed and sustain sliders share AfxRespSlider_Changed.
        /// </summary>
        private Slider AfxRespLoSlider = new Slider();
        private TextBlock AfxRespLoValue = new TextBlock();
        private Slider AfxRespHiSlider = new Slider();
        private TextBlock AfxRespHiValue = new TextBlock();
        private Slider AfxRespSpeedSlider = new Slider();
        private TextBlock AfxRespSpeedValue = new TextBlock();
        private Slider AfxRespSustainSlider = new Slider();
        private TextBlock AfxRespSustainValue = new TextBlock();
        private SHButtonSecondary AfxRespResetButton = new SHButtonSecondary();
        private StackPanel AfxDaySection = new StackPanel();
        /// <summary>
        /// AfxDayToggle has its own handler. The bright, contrast and adapt sliders share
        /// AfxDaySlider_Changed, and AfxDayResetButton runs AfxDayReset_Click.
        /// </summary>
        private SHToggleCheckbox AfxDayToggle = new SHToggleCheckbox();
        private Grid AfxDayPanel = new Grid();
        private Slider AfxDayBrightSlider = new Slider();
        private TextBlock AfxDayBrightValue = new TextBlock();
        private Slider AfxDayContrastSlider = new Slider();
        private TextBlock AfxDayContrastValue = new TextBlock();
        private Slider AfxDayAdaptSlider = new Slider();
        private TextBlock AfxDayAdaptValue = new TextBlock();
        private SHButtonSecondary AfxDayResetButton = new SHButtonSecondary();
        /// <summary>
        /// OverlayToggle_Click and OverlayMode_Click are each wired to one button.
        /// </summary>
        private SHButtonSecondary OverlayToggleButton = new SHButtonSecondary();
        private SHButtonSecondary OverlayModeButton = new SHButtonSecondary();

        // ---- Learning -----------------------------------------------------
        private StackPanel SecLearning = new StackPanel();
        /// <summary>
        /// AutoFxRadio, ClassicRadio, ImmersionRadio and LightCastRadio all wire only Checked to
        /// OutputMode_Changed, although they sit in different sections. The handler runs once per
        /// switch, for the radio that becomes checked, and identifies the mode by sender.
        /// </summary>
        private RadioButton AutoFxRadio = new RadioButton();
        private TextBlock AfxLearnStatusText = new TextBlock();
        private Button AfxResetLearningButton = new Button();
        /// <summary>
        /// The mask, zones and bars chips share AfxOverlayChip_Changed in both directions.
        /// </summary>
        private SHToggleCheckbox AfxChipMask = new SHToggleCheckbox();
        private SHToggleCheckbox AfxChipZones = new SHToggleCheckbox();
        private SHToggleCheckbox AfxChipBars = new SHToggleCheckbox();
        /// <summary>
        /// AfxShotOuter_SizeChanged runs whenever the outer grid's actual size changes, including
        /// its first layout.
        /// </summary>
        private Grid AfxShotOuter = new Grid();
        private Grid AfxShotHost = new Grid();
        private Image AfxShotImage = new Image();
        private Image AfxMaskImage = new Image();
        private Canvas AfxZoneCanvas = new Canvas();
        private TextBlock AfxShotNoFrame = new TextBlock();
        private TextBlock AfxShotCaption = new TextBlock();
        /// <summary>
        /// Back-to-live and retake have their own handlers.
        /// </summary>
        private SHButtonSecondary AfxShotBackLiveButton = new SHButtonSecondary();
        private SHButtonSecondary AfxShotRetakeButton = new SHButtonSecondary();
        private Expander AfxAdvSamplingExpander = new Expander();
        /// <summary>
        /// The interior, windows and whole region toggles share AfxRegion_Changed for both flip
        /// directions.
        /// </summary>
        private SHToggleCheckbox AfxRegionInteriorToggle = new SHToggleCheckbox();
        private SHToggleCheckbox AfxRegionWindowsToggle = new SHToggleCheckbox();
        private SHToggleCheckbox AfxRegionWholeToggle = new SHToggleCheckbox();
        /// <summary>
        /// AfxReactivitySlider has its own handler, AfxReactivity_Changed.
        /// </summary>
        private Slider AfxReactivitySlider = new Slider();
        private TextBlock AfxReactivityValue = new TextBlock();
        /// <summary>
        /// AfxFitBarsToggle and TestPatternToggle each wire both directions to their own handler.
        /// </summary>
        private SHToggleCheckbox AfxFitBarsToggle = new SHToggleCheckbox();
        private Border VisualMappingCard = new Border();
        private SHToggleCheckbox TestPatternToggle = new SHToggleCheckbox();
        private CheckBox SnapToggle = new CheckBox();
        /// <summary>
        /// PreviewHost_SizeChanged follows the preview grid's layout size.
        /// </summary>
        private Grid PreviewHost = new Grid();
        private Image PreviewImage = new Image();
        /// <summary>
        /// ZoneCanvas wires left-button press, MouseMove and left-button release, enough to follow
        /// a press-move-release sequence. It also wires KeyDown, which a panel receives only when
        /// it or a child has keyboard focus. A Canvas is not focusable by default.
        /// </summary>
        private Canvas ZoneCanvas = new Canvas();
        private TextBlock NoFrameText = new TextBlock();
        /// <summary>
        /// New group, flash and reset zones each have their own handler. UndoButton shares
        /// Undo_Click with PlaceUndoButton.
        /// </summary>
        private Button NewGroupButton = new Button();
        private SHButtonSecondary FlashButton = new SHButtonSecondary();
        private SHButtonSecondary UndoButton = new SHButtonSecondary();
        private SHButtonSecondary ResetZonesButton = new SHButtonSecondary();
        private TextBlock SelectedText = new TextBlock();
        private StackPanel NumericPanel = new StackPanel();
        /// <summary>
        /// The X, Y, W and H boxes each commit through NumericZone_Commit on LostFocus and send
        /// KeyDown to NumericZone_KeyDown. NumApply's Click also runs NumericZone_Commit, so the
        /// commit handler gets both boxes and a button as sender. If NumApply takes focus when
        /// clicked, the box's LostFocus fires first and the commit runs twice.
        /// </summary>
        private TextBox NumX = new TextBox();
        private TextBox NumY = new TextBox();
        private TextBox NumW = new TextBox();
        private TextBox NumH = new TextBox();
        private SHButtonSecondary NumApply = new SHButtonSecondary();
        private TextBlock MappingHint = new TextBlock();
        private Border ArmBannerBorder = new Border();
        private TextBlock ArmBanner = new TextBlock();
        private StackPanel GroupsList = new StackPanel();
        /// <summary>
        /// The game and car filter toggle buttons take no events. LibFilterClearButton alone runs
        /// LibFilterClear_Click.
        /// </summary>
        private ToggleButton LibGameFilterButton = new ToggleButton();
        private StackPanel LibGameFilterList = new StackPanel();
        private ToggleButton LibCarFilterButton = new ToggleButton();
        private StackPanel LibCarFilterList = new StackPanel();
        private SHButtonSecondary LibFilterClearButton = new SHButtonSecondary();
        private TextBlock LibraryEmptyText = new TextBlock();
        private StackPanel LibraryPanel = new StackPanel();

        // ---- Quiet / cabin ------------------------------------------------
        private StackPanel SecQuiet = new StackPanel();
        /// <summary>
        /// AfxCabinHueToggle sends both flip directions to AfxCabinToggle_Changed.
        /// </summary>
        private SHToggleCheckbox AfxCabinHueToggle = new SHToggleCheckbox();
        /// <summary>
        /// The default, learned and custom source toggles share AfxSource_Changed on both Checked
        /// and Unchecked. Code that clears one toggle and sets another therefore raises the handler
        /// twice, first for the cleared one.
        /// </summary>
        private SHToggleCheckbox AfxSrcDefaultToggle = new SHToggleCheckbox();
        /// <summary>
        /// Each source swatch is a Border click target with its own handler:
        /// AfxDefaultSwatch_Click, AfxLearnedSwatch_Click or AfxManualSwatch_Click.
        /// </summary>
        private Border AfxDefaultSwatch = new Border();
        private TextBlock AfxDefaultHexText = new TextBlock();
        private SHToggleCheckbox AfxSrcLearnedToggle = new SHToggleCheckbox();
        private Border AfxLearnedSwatch = new Border();
        private TextBlock AfxLearnedHexText = new TextBlock();
        /// <summary>
        /// The learned pick and resume buttons each have their own handler. AfxManualPickButton
        /// further down has AfxManualPick_Click.
        /// </summary>
        private Button AfxLearnedPickButton = new Button();
        private Button AfxLearnedResumeButton = new Button();
        private SHToggleCheckbox AfxSrcCustomToggle = new SHToggleCheckbox();
        private Border AfxManualSwatch = new Border();
        private TextBlock AfxManualHexText = new TextBlock();
        private Button AfxManualPickButton = new Button();
        private TextBlock AfxSrcCarText = new TextBlock();
        /// <summary>
        /// The idle brightness, strength and vibrance sliders share AfxCabinSlider_Changed.
        /// </summary>
        private Slider AfxIdleBrightSlider = new Slider();
        private TextBlock AfxIdleBrightValue = new TextBlock();
        private Slider AfxStrengthSlider = new Slider();
        private TextBlock AfxStrengthValue = new TextBlock();
        private Slider AfxVibranceSlider = new Slider();
        private TextBlock AfxVibranceValue = new TextBlock();
        private WrapPanel InteriorLampPanel = new WrapPanel();
        /// <summary>
        /// This box wires Click, not Checked. Click is raised by user interaction and not by
        /// setting IsChecked from code, so refreshing the box from saved state does not run
        /// IdleEnabled_Click.
        /// </summary>
        private CheckBox IdleEnabledCheck = new CheckBox();
        /// <summary>
        /// A Rectangle click target for IdleColor_Click. It takes hits only where Fill or Stroke is
        /// drawn.
        /// </summary>
        private Rectangle IdleSwatch = new Rectangle();
        /// <summary>
        /// IdleSlider_Changed and IdleTest_Click are each wired to one element.
        /// </summary>
        private Slider IdleBrightnessSlider = new Slider();
        private TextBlock IdleBrightnessValue = new TextBlock();
        private SHButtonSecondary IdleTestButton = new SHButtonSecondary();

        // ---- Flags --------------------------------------------------------
        private StackPanel SecFlags = new StackPanel();
        /// <summary>
        /// FlagsToggle_Changed serves nine toggles in both directions: this one, GreenFlashToggle,
        /// and the enable toggle of each of the seven flags. That makes eighteen subscriptions to
        /// one handler, which must work out which flag it is from the sender.
        /// </summary>
        private SHToggleCheckbox FlagsEnableToggle = new SHToggleCheckbox();
        /// <summary>
        /// FlagsSlider_Changed serves nine sliders: flag brightness, green flash seconds and the
        /// seven flag speed sliders.
        /// </summary>
        private Slider FlagBrightnessSlider = new Slider();
        private TextBlock FlagBrightnessValue = new TextBlock();
        private SHToggleCheckbox GreenFlashToggle = new SHToggleCheckbox();
        private Slider GreenFlashSecondsSlider = new Slider();
        private TextBlock GreenFlashSecondsValue = new TextBlock();
        /// <summary>
        /// Unlike the flag toggles, the pit limiter switch has its own handler,
        /// PitLimiterToggle_Changed.
        /// </summary>
        private SHToggleCheckbox PitLimiterEnableToggle = new SHToggleCheckbox();
        private Expander FlagsCustomizeExpander = new Expander();
        /// <summary>
        /// Every flag row (yellow, blue, green, white, orange, black, checkered) is wired the same
        /// way. Enable goes to FlagsToggle_Changed, the swatch to FlagColor_Click, the style combo
        /// to FlagsCombo_Changed, the speed slider to FlagsSlider_Changed and the test button to
        /// FlagTest_Click. A new row needs all five subscriptions.
        /// </summary>
        private SHToggleCheckbox FlagYellowEnable = new SHToggleCheckbox();
        /// <summary>
        /// The flag swatches are Rectangles, so they take clicks only where their Fill or Stroke is
        /// drawn.
        /// </summary>
        private Rectangle FlagYellowSwatch = new Rectangle();
        /// <summary>
        /// The style combos' SelectionChanged also fires when the selection is set from code, so
        /// filling them with saved styles reaches FlagsCombo_Changed.
        /// </summary>
        private ComboBox FlagYellowStyle = new ComboBox();
        private Slider FlagYellowSpeed = new Slider();
        private TextBlock FlagYellowSpeedValue = new TextBlock();
        private SHButtonSecondary FlagYellowTestButton = new SHButtonSecondary();
        private SHToggleCheckbox FlagBlueEnable = new SHToggleCheckbox();
        private Rectangle FlagBlueSwatch = new Rectangle();
        private ComboBox FlagBlueStyle = new ComboBox();
        private Slider FlagBlueSpeed = new Slider();
        private TextBlock FlagBlueSpeedValue = new TextBlock();
        private SHButtonSecondary FlagBlueTestButton = new SHButtonSecondary();
        private SHToggleCheckbox FlagGreenEnable = new SHToggleCheckbox();
        private Rectangle FlagGreenSwatch = new Rectangle();
        private ComboBox FlagGreenStyle = new ComboBox();
        private Slider FlagGreenSpeed = new Slider();
        private TextBlock FlagGreenSpeedValue = new TextBlock();
        private SHButtonSecondary FlagGreenTestButton = new SHButtonSecondary();
        private SHToggleCheckbox FlagWhiteEnable = new SHToggleCheckbox();
        private Rectangle FlagWhiteSwatch = new Rectangle();
        private ComboBox FlagWhiteStyle = new ComboBox();
        private Slider FlagWhiteSpeed = new Slider();
        private TextBlock FlagWhiteSpeedValue = new TextBlock();
        private SHButtonSecondary FlagWhiteTestButton = new SHButtonSecondary();
        private SHToggleCheckbox FlagOrangeEnable = new SHToggleCheckbox();
        private Rectangle FlagOrangeSwatch = new Rectangle();
        private ComboBox FlagOrangeStyle = new ComboBox();
        private Slider FlagOrangeSpeed = new Slider();
        private TextBlock FlagOrangeSpeedValue = new TextBlock();
        private SHButtonSecondary FlagOrangeTestButton = new SHButtonSecondary();
        private SHToggleCheckbox FlagBlackEnable = new SHToggleCheckbox();
        private Rectangle FlagBlackSwatch = new Rectangle();
        private ComboBox FlagBlackStyle = new ComboBox();
        private Slider FlagBlackSpeed = new Slider();
        private TextBlock FlagBlackSpeedValue = new TextBlock();
        private SHButtonSecondary FlagBlackTestButton = new SHButtonSecondary();
        private SHToggleCheckbox FlagCheckeredEnable = new SHToggleCheckbox();
        private Rectangle FlagCheckeredSwatch = new Rectangle();
        private ComboBox FlagCheckeredStyle = new ComboBox();
        private Slider FlagCheckeredSpeed = new Slider();
        private TextBlock FlagCheckeredSpeedValue = new TextBlock();
        private SHButtonSecondary FlagCheckeredTestButton = new SHButtonSecondary();
        /// <summary>
        /// Test-all and reset have their own handlers, FlagTestAll_Click and FlagsReset_Click.
        /// </summary>
        private SHButtonSecondary FlagsTestAllButton = new SHButtonSecondary();
        private SHButtonSecondary FlagsResetButton = new SHButtonSecondary();
        private Expander PitCustomizeExpander = new Expander();
        private Rectangle PitLimiterSwatch = new Rectangle();
        /// <summary>
        /// The pit limiter has its own set of handlers. The style combo goes to
        /// PitLimiterCombo_Changed and the swatch to PitLimiterColor_Click.
        /// </summary>
        private ComboBox PitLimiterStyle = new ComboBox();
        /// <summary>
        /// Speed and PitLimiterBrightnessSlider share PitLimiterSlider_Changed.
        /// </summary>
        private Slider PitLimiterSpeed = new Slider();
        private TextBlock PitLimiterSpeedValue = new TextBlock();
        private SHButtonSecondary PitLimiterTestButton = new SHButtonSecondary();
        private Slider PitLimiterBrightnessSlider = new Slider();
        private TextBlock PitLimiterBrightnessValue = new TextBlock();
        /// <summary>
        /// PitLimiterTest_Click and PitLimiterReset_Click are wired one-to-one.
        /// </summary>
        private SHButtonSecondary PitLimiterResetButton = new SHButtonSecondary();

        // ---- Diagnostics / licence / updates / help -----------------------
        private StackPanel SecDiag = new StackPanel();
        private TextBlock StatusText = new TextBlock();
        private TextBlock LiveDiagText = new TextBlock();
        private TextBlock LiveDiagDesc = new TextBlock();
        private StackPanel SecLicence = new StackPanel();
        private TextBlock LicenceTitleText = new TextBlock();
        private TextBlock LicenceDetailText = new TextBlock();
        private StackPanel LicenceKeyEntry = new StackPanel();
        private TextBox LicenceKeyBox = new TextBox();
        /// <summary>
        /// Activate, reveal, copy, deactivate, buy, lost and refresh each run their own Licence
        /// handler. LicenceKeyBox has no events wired.
        /// </summary>
        private Button LicenceActivateButton = new Button();
        private TextBlock LicenceResultText = new TextBlock();
        private StackPanel LicenceThisPc = new StackPanel();
        private TextBlock LicenceKeyText = new TextBlock();
        private SHButtonSecondary LicenceRevealButton = new SHButtonSecondary();
        private SHButtonSecondary LicenceCopyButton = new SHButtonSecondary();
        private SHButtonSecondary LicenceDeactivateButton = new SHButtonSecondary();
        private SHButtonSecondary LicenceBuyButton = new SHButtonSecondary();
        private SHButtonSecondary LicenceLostButton = new SHButtonSecondary();
        private SHButtonSecondary LicenceRefreshButton = new SHButtonSecondary();
        private TextBlock LicenceFootText = new TextBlock();
        private StackPanel SecUpdates = new StackPanel();
        private TextBlock UpdatesTitleText = new TextBlock();
        private TextBlock UpdatesDetailText = new TextBlock();
        /// <summary>
        /// Shares UpdateNow_Click with the banner's UpdateDownloadButton.
        /// </summary>
        private SHButtonSecondary UpdatesDownloadButton = new SHButtonSecondary();
        /// <summary>
        /// This button runs UpdatesDownloadPage_Click, and UpdatesCheckButton runs
        /// UpdatesCheck_Click.
        /// </summary>
        private SHButtonSecondary UpdatesPageButton = new SHButtonSecondary();
        private SHButtonSecondary UpdatesCheckButton = new SHButtonSecondary();
        private StackPanel ChangelogList = new StackPanel();
        private StackPanel SecHelp = new StackPanel();
        private Border TroubleshootCard = new Border();
        /// <summary>
        /// Wires Checked and Unchecked, not Click, so KeepControl_Changed also runs when IsChecked
        /// is set from code.
        /// </summary>
        private CheckBox KeepControlCheck = new CheckBox();

        // ---- Legacy output modes ------------------------------------------
        private StackPanel SecLegacy = new StackPanel();
        /// <summary>
        /// ClassicRadio is one of the four output-mode radios routed to OutputMode_Changed.
        /// </summary>
        private RadioButton ClassicRadio = new RadioButton();
        private Border ClassicCard = new Border();
        /// <summary>
        /// The dynamics, bounce and solo sliders share ClassicSlider_Changed. ClassicResetButton
        /// runs ClassicReset_Click.
        /// </summary>
        private Slider ClassicDynamicsSlider = new Slider();
        private TextBlock ClassicDynamicsValue = new TextBlock();
        private Slider ClassicBounceSlider = new Slider();
        private TextBlock ClassicBounceValue = new TextBlock();
        private Slider ClassicSoloSlider = new Slider();
        private TextBlock ClassicSoloValue = new TextBlock();
        private SHButtonSecondary ClassicResetButton = new SHButtonSecondary();
        private RadioButton ImmersionRadio = new RadioButton();
        private Border ImmersionCard = new Border();
        /// <summary>
        /// Ten sliders, from FovSlider to SoloFalloffSlider, share ImmersionSlider_Changed. This
        /// FovSlider is unrelated to the placement Fov text boxes and their FovInput handlers.
        /// </summary>
        private Slider FovSlider = new Slider();
        private TextBlock FovValue = new TextBlock();
        private Slider SpreadSlider = new Slider();
        private TextBlock SpreadValue = new TextBlock();
        private Slider ImmersionGainSlider = new Slider();
        private TextBlock ImmersionGainValue = new TextBlock();
        private Slider SurroundSlider = new Slider();
        private TextBlock SurroundValue = new TextBlock();
        private Slider PassBySlider = new Slider();
        private TextBlock PassByValue = new TextBlock();
        private Slider BounceSlider = new Slider();
        private TextBlock BounceValue = new TextBlock();
        private Slider BarFanSlider = new Slider();
        private TextBlock BarFanValue = new TextBlock();
        private Slider NightBoostSlider = new Slider();
        private TextBlock NightBoostValue = new TextBlock();
        private Slider DynamicsSlider = new Slider();
        private TextBlock DynamicsValue = new TextBlock();
        private Slider SoloFalloffSlider = new Slider();
        private TextBlock SoloFalloffValue = new TextBlock();
        /// <summary>
        /// ImmersionReset_Click is wired only here.
        /// </summary>
        private SHButtonSecondary ImmersionResetButton = new SHButtonSecondary();

        // ---- Light cast ---------------------------------------------------
        private RadioButton LightCastRadio = new RadioButton();
        private Border LightCastCard = new Border();
        /// <summary>
        /// LcPresetCombo_SelectionChanged runs on user picks and on selection set from code.
        /// </summary>
        private ComboBox LcPresetCombo = new ComboBox();
        /// <summary>
        /// Apply, update, delete, save, save-for-car and clear-for-car each have their own Lc
        /// handler. LcPresetNameBox has no events.
        /// </summary>
        private Button LcPresetApplyButton = new Button();
        private SHButtonSecondary LcPresetUpdateButton = new SHButtonSecondary();
        private SHButtonSecondary LcPresetDeleteButton = new SHButtonSecondary();
        private TextBox LcPresetNameBox = new TextBox();
        private SHButtonSecondary LcPresetSaveButton = new SHButtonSecondary();
        private SHButtonSecondary LcSaveForCarButton = new SHButtonSecondary();
        private SHButtonSecondary LcClearForCarButton = new SHButtonSecondary();
        private TextBlock LcPresetHint = new TextBlock();
        /// <summary>
        /// LcStrictLocalCheck sends both directions to LcStrictLocal_Changed, so code that sets it
        /// also runs the handler.
        /// </summary>
        private CheckBox LcStrictLocalCheck = new CheckBox();
        /// <summary>
        /// Seventeen sliders, LcFov through LcGrayscale, share LightCastSlider_Changed. Writing a
        /// full preset into them from code can therefore raise the handler up to seventeen times.
        /// </summary>
        private Slider LcFovSlider = new Slider();
        private TextBlock LcFovValue = new TextBlock();
        private Slider LcGainSlider = new Slider();
        private TextBlock LcGainValue = new TextBlock();
        private Slider LcFloorSlider = new Slider();
        private TextBlock LcFloorValue = new TextBlock();
        private Slider LcSensitivitySlider = new Slider();
        private TextBlock LcSensitivityValue = new TextBlock();
        private Slider LcThresholdSlider = new Slider();
        private TextBlock LcThresholdValue = new TextBlock();
        private Slider LcSpreadSlider = new Slider();
        private TextBlock LcSpreadValue = new TextBlock();
        private Slider LcCastSlider = new Slider();
        private TextBlock LcCastValue = new TextBlock();
        private Slider LcSweepSlider = new Slider();
        private TextBlock LcSweepValue = new TextBlock();
        private Slider LcSurroundSlider = new Slider();
        private TextBlock LcSurroundValue = new TextBlock();
        private Slider LcBounceSlider = new Slider();
        private TextBlock LcBounceValue = new TextBlock();
        private Slider LcDramaSlider = new Slider();
        private TextBlock LcDramaValue = new TextBlock();
        private Slider LcNightSlider = new Slider();
        private TextBlock LcNightValue = new TextBlock();
        private Slider LcNightDarkenSlider = new Slider();
        private TextBlock LcNightDarkenValue = new TextBlock();
        private Slider LcSaturationSlider = new Slider();
        private TextBlock LcSaturationValue = new TextBlock();
        private Slider LcBarFanSlider = new Slider();
        private TextBlock LcBarFanValue = new TextBlock();
        private Slider LcSourceCapSlider = new Slider();
        private TextBlock LcSourceCapValue = new TextBlock();
        private Slider LcGrayscaleSlider = new Slider();
        private TextBlock LcGrayscaleValue = new TextBlock();
        /// <summary>
        /// LightCastReset_Click is separate from the slider handler.
        /// </summary>
        private SHButtonSecondary LightCastResetButton = new SHButtonSecondary();
        private Border LightCast2Card = new Border();
        /// <summary>
        /// The second light cast set mirrors the preset controls of the first, with its own Lc2
        /// handlers, but has no strict-local check.
        /// </summary>
        private ComboBox Lc2PresetCombo = new ComboBox();
        private Button Lc2PresetApplyButton = new Button();
        private SHButtonSecondary Lc2PresetUpdateButton = new SHButtonSecondary();
        private SHButtonSecondary Lc2PresetDeleteButton = new SHButtonSecondary();
        private TextBox Lc2PresetNameBox = new TextBox();
        private SHButtonSecondary Lc2PresetSaveButton = new SHButtonSecondary();
        private SHButtonSecondary Lc2SaveForCarButton = new SHButtonSecondary();
        private SHButtonSecondary Lc2ClearForCarButton = new SHButtonSecondary();
        private TextBlock Lc2PresetHint = new TextBlock();
        /// <summary>
        /// Thirteen Lc2 sliders share LightCast2Slider_Changed. Its set differs from the first:
        /// contrast and dark gate are added, and sensitivity, threshold, cast, sweep, drama and
        /// source cap are absent.
        /// </summary>
        private Slider Lc2FovSlider = new Slider();
        private TextBlock Lc2FovValue = new TextBlock();
        private Slider Lc2GainSlider = new Slider();
        private TextBlock Lc2GainValue = new TextBlock();
        private Slider Lc2FloorSlider = new Slider();
        private TextBlock Lc2FloorValue = new TextBlock();
        private Slider Lc2SpreadSlider = new Slider();
        private TextBlock Lc2SpreadValue = new TextBlock();
        private Slider Lc2ContrastSlider = new Slider();
        private TextBlock Lc2ContrastValue = new TextBlock();
        private Slider Lc2SurroundSlider = new Slider();
        private TextBlock Lc2SurroundValue = new TextBlock();
        private Slider Lc2BounceSlider = new Slider();
        private TextBlock Lc2BounceValue = new TextBlock();
        private Slider Lc2NightSlider = new Slider();
        private TextBlock Lc2NightValue = new TextBlock();
        private Slider Lc2NightDarkenSlider = new Slider();
        private TextBlock Lc2NightDarkenValue = new TextBlock();
        private Slider Lc2SaturationSlider = new Slider();
        private TextBlock Lc2SaturationValue = new TextBlock();
        private Slider Lc2BarFanSlider = new Slider();
        private TextBlock Lc2BarFanValue = new TextBlock();
        private Slider Lc2DarkGateSlider = new Slider();
        private TextBlock Lc2DarkGateValue = new TextBlock();
        private Slider Lc2GrayscaleSlider = new Slider();
        private TextBlock Lc2GrayscaleValue = new TextBlock();
        /// <summary>
        /// Wires Click, so Lc2AutoLearn_Click runs only on user clicks and not when IsChecked is
        /// set from code.
        /// </summary>
        private CheckBox Lc2AutoLearnCheck = new CheckBox();
        /// <summary>
        /// LightCast2Reset_Click is wired only here.
        /// </summary>
        private SHButtonSecondary LightCast2ResetButton = new SHButtonSecondary();

        // ---- Glass --------------------------------------------------------
        private Border GlassCard = new Border();
        private TextBlock GlassCarLabel = new TextBlock();
        private Border AutoGlassStatusBar = new Border();
        private TextBlock AutoGlassStatusText = new TextBlock();
        /// <summary>
        /// The game, car and name combos each have their own handler. Changing any combo's items or
        /// selection from code, for instance while refilling one after another, raises that combo's
        /// handler too.
        /// </summary>
        private ComboBox GlassProfileGameCombo = new ComboBox();
        private ComboBox GlassProfileCarCombo = new ComboBox();
        private ComboBox GlassProfileNameCombo = new ComboBox();
        /// <summary>
        /// Delete, live, save, save-as and overwrite are wired one-to-one. The live button's
        /// handler is named GlassEditLive_Click.
        /// </summary>
        private SHButtonSecondary GlassProfileDeleteButton = new SHButtonSecondary();
        private SHButtonSecondary GlassLiveButton = new SHButtonSecondary();
        private TextBox GlassProfileNameBox = new TextBox();
        private SHButtonSecondary GlassSaveButton = new SHButtonSecondary();
        private SHButtonSecondary GlassSaveAsButton = new SHButtonSecondary();
        private SHButtonSecondary GlassOverwriteButton = new SHButtonSecondary();
        private TextBlock GlassManualCaption = new TextBlock();
        /// <summary>
        /// GlassHost_SizeChanged runs on every change of the host's actual size, including its
        /// first layout.
        /// </summary>
        private Grid GlassHost = new Grid();
        private Image GlassFrameImage = new Image();
        private Image GlassOverlayImage = new Image();
        private Image GlassHeatImage = new Image();
        private Border GlassHeatLegend = new Border();
        /// <summary>
        /// Left and right button presses both go to GlassInput_MouseDown, and both releases to
        /// GlassInput_MouseUp, so those handlers tell the buttons apart from the event's
        /// ChangedButton. MouseMove goes to GlassInput_MouseMove.
        /// </summary>
        private Canvas GlassInput = new Canvas();
        /// <summary>
        /// This canvas splits the presses into separate left and right handlers. It also wires
        /// MouseMove and left-button release, but no right-button release.
        /// </summary>
        private Canvas GlassZoneCanvas = new Canvas();
        private TextBlock GlassNoFrame = new TextBlock();
        private TextBlock GlassAutoCaption = new TextBlock();
        private Border GlassHostAutoBorder = new Border();
        private Grid GlassHostAuto = new Grid();
        private Image GlassFrameImageAuto = new Image();
        private Image GlassAutoOverlayImage = new Image();
        private WrapPanel GlassZoneToolbar = new WrapPanel();
        /// <summary>
        /// The six zone buttons (add include, add exclude, finish, include rest, delete and clear)
        /// each have their own handler.
        /// </summary>
        private SHButtonSecondary GlassZoneAddIncludeButton = new SHButtonSecondary();
        private SHButtonSecondary GlassZoneAddExcludeButton = new SHButtonSecondary();
        private SHButtonSecondary GlassZoneFinishButton = new SHButtonSecondary();
        private SHButtonSecondary GlassZoneIncludeRestButton = new SHButtonSecondary();
        private SHButtonSecondary GlassZoneDeleteButton = new SHButtonSecondary();
        private SHButtonSecondary GlassZoneClearButton = new SHButtonSecondary();
        private TextBlock GlassZoneHint = new TextBlock();
        /// <summary>
        /// GlassBrightSlider_Changed serves only this slider.
        /// </summary>
        private Slider GlassBrightSlider = new Slider();
        private TextBlock GlassBrightValue = new TextBlock();
        private SHButtonSecondary GlassFreezeButton = new SHButtonSecondary();
        /// <summary>
        /// Freeze5Button and Freeze10Button share GlassFreezeCountdown_Click, so the countdown
        /// length follows from the sender. GlassFreezeButton has a separate handler.
        /// </summary>
        private SHButtonSecondary GlassFreeze5Button = new SHButtonSecondary();
        private SHButtonSecondary GlassFreeze10Button = new SHButtonSecondary();
        /// <summary>
        /// Heat, clear, auto-detect, use-auto and back-to-manual each have their own handler.
        /// </summary>
        private SHButtonSecondary GlassHeatButton = new SHButtonSecondary();
        private SHButtonSecondary GlassClearButton = new SHButtonSecondary();
        private SHButtonSecondary GlassAutoDetectButton = new SHButtonSecondary();
        private SHButtonSecondary GlassUseAutoButton = new SHButtonSecondary();
        private SHButtonSecondary GlassBackToManualButton = new SHButtonSecondary();
        private TextBlock GlassStatus = new TextBlock();

        // ---- Cabin sense --------------------------------------------------
        private SHToggleCheckbox CabinSenseEnableToggle = new SHToggleCheckbox();
        /// <summary>
        /// The glow, world purity and sensitivity sliders share CabinSenseSlider_Changed.
        /// CabinSenseEnableToggle sends both directions to CabinSenseToggle_Changed.
        /// </summary>
        private Slider CabinGlowSlider = new Slider();
        private TextBlock CabinGlowValue = new TextBlock();
        private Slider CabinWorldPuritySlider = new Slider();
        private TextBlock CabinWorldPurityValue = new TextBlock();
        private Slider CabinSensitivitySlider = new Slider();
        private TextBlock CabinSensitivityValue = new TextBlock();
        /// <summary>
        /// Relearn and reset are wired one-to-one.
        /// </summary>
        private SHButtonSecondary CabinRelearnButton = new SHButtonSecondary();
        private SHButtonSecondary CabinSenseResetButton = new SHButtonSecondary();

        // ---- Welcome ------------------------------------------------------
        private Grid WelcomeOverlay = new Grid();
        /// <summary>
        /// A Border click target: left-button release runs WelcomeCloseTap_Click.
        /// </summary>
        private Border WelcomeCloseButton = new Border();
        private Grid WelcomePanel = new Grid();
        private TextBlock WelcomeLightsChip = new TextBlock();
        private TextBlock WelcomeCarVal = new TextBlock();
        private TextBlock WelcomeWatchVal = new TextBlock();
        private UniformGrid WelcomeLedStrip = new UniformGrid();
        /// <summary>
        /// The two fork tiles each have their own handler, WelcomeForkNew_Click and
        /// WelcomeForkReturning_Click.
        /// </summary>
        private Border WelcomeForkNew = new Border();
        private Border WelcomeForkReturning = new Border();
        /// <summary>
        /// Checked and Unchecked both go to WelcomeShowOnOpen_Changed, so setting the box from code
        /// runs the handler as well.
        /// </summary>
        private CheckBox WelcomeShowOnOpenCheck = new CheckBox();

        // ---- Tour ---------------------------------------------------------
        private Grid TourPanel = new Grid();
        private TextBlock TourFactLights = new TextBlock();
        private TextBlock TourFactWatch = new TextBlock();
        /// <summary>
        /// The four tour pills share TourPill_Click, so the sender gives the chosen step. The pill
        /// dots, numbers and texts take no events.
        /// </summary>
        private Border TourPill1 = new Border();
        private Border TourPillDot1 = new Border();
        private TextBlock TourPillNum1 = new TextBlock();
        private TextBlock TourPillText1 = new TextBlock();
        private Border TourPill2 = new Border();
        private Border TourPillDot2 = new Border();
        private TextBlock TourPillNum2 = new TextBlock();
        private TextBlock TourPillText2 = new TextBlock();
        private Border TourPill3 = new Border();
        private Border TourPillDot3 = new Border();
        private TextBlock TourPillNum3 = new TextBlock();
        private TextBlock TourPillText3 = new TextBlock();
        private Border TourPill4 = new Border();
        private Border TourPillDot4 = new Border();
        private TextBlock TourPillNum4 = new TextBlock();
        private TextBlock TourPillText4 = new TextBlock();
        /// <summary>
        /// Hyperlink is a content element with its own Click event, which runs TourBack_Click.
        /// </summary>
        private Hyperlink TourBackLink = new Hyperlink();
        private UniformGrid TourHorizonStrip = new UniformGrid();
        private Grid TourStep1 = new Grid();
        private TextBlock TourDevicesText = new TextBlock();
        /// <summary>
        /// Five Next buttons (Step1, Step2, Place, Learn and Step3) share TourNext_Click, so moving
        /// forward takes one path whichever step is shown. TourFinishButton has its own handler.
        /// </summary>
        private Border TourStep1NextButton = new Border();
        /// <summary>
        /// The tour's sweep and stop run TourTestSweep_Click and TourTestOff_Click, not the
        /// handlers of the bars section.
        /// </summary>
        private Border TourSweepButton = new Border();
        private Border TourStopButton = new Border();
        private TextBlock TourTestHint = new TextBlock();
        private StackPanel TourLedStrip = new StackPanel();
        private TextBlock TourConnChip = new TextBlock();
        /// <summary>
        /// EnableToggle sends both directions to EnableToggle_Changed.
        /// </summary>
        private SHToggleCheckbox EnableToggle = new SHToggleCheckbox();
        /// <summary>
        /// TourWheelLink runs TourWheelLink_Click. TourWheelBinding has no events wired here.
        /// </summary>
        private Hyperlink TourWheelLink = new Hyperlink();
        private ControlsEditor TourWheelBinding = new ControlsEditor();
        /// <summary>
        /// RefreshButton_Click is wired only to this button.
        /// </summary>
        private SHButtonSecondary RefreshButton = new SHButtonSecondary();
        private Grid TourStep2 = new Grid();
        private Border TourStep2NextButton = new Border();
        private WrapPanel TourScreensPanel = new WrapPanel();
        private TextBlock TourCaptureText = new TextBlock();
        private TextBlock TourCaptureDiag = new TextBlock();
        private Grid TourStepPlace = new Grid();
        /// <summary>
        /// The chip runs TourAutoAlign_Click, a different handler from the placement section's
        /// AutoAlign_Click.
        /// </summary>
        private Border TourAutoAlignChip = new Border();
        private TextBlock TourPlaceChipNote = new TextBlock();
        private TextBlock TourPlaceState = new TextBlock();
        private Border TourPlaceNextButton = new Border();
        /// <summary>
        /// Only SizeChanged is wired, to TourPlaceCanvas_SizeChanged. The canvas takes no mouse
        /// events here.
        /// </summary>
        private Canvas TourPlaceCanvas = new Canvas();
        private TextBlock TourPlaceReadout = new TextBlock();
        private Grid TourStepLearn = new Grid();
        private Border TourLearnNextButton = new Border();
        private Grid TourStep3 = new Grid();
        private TextBlock TourEssBValue = new TextBlock();
        /// <summary>
        /// The four tour sliders share TourEss_Changed, a handler separate from the Ess_Changed
        /// used by the basic surface sliders.
        /// </summary>
        private Slider TourEssB = new Slider();
        private TextBlock TourEssRValue = new TextBlock();
        private Slider TourEssR = new Slider();
        private TextBlock TourEssSValue = new TextBlock();
        private Slider TourEssS = new Slider();
        private TextBlock TourEssMValue = new TextBlock();
        private Slider TourEssM = new Slider();
        private Border TourStep3NextButton = new Border();
        private WrapPanel TourPresetsPanel = new WrapPanel();
        private TextBlock TourPresetHint = new TextBlock();
        private Grid TourStep4 = new Grid();
        /// <summary>
        /// TourFinish_Click is reached only through this Border's left-button release.
        /// </summary>
        private Border TourFinishButton = new Border();
        private TextBlock TourSummaryText = new TextBlock();

        // =================================================================
        // Handler wiring
        // =================================================================

        private void InitializeComponent()
        {
            // Header
            HeaderSubtitle.MouseLeftButtonUp += HeaderVersion_Click;
            HeaderLicenceBadge.MouseLeftButtonUp += HeaderLicenceBadge_Click;
            HeaderDashboardsButton.MouseLeftButtonUp += HeaderDashboards_Click;
            UiModeSimpleSeg.MouseLeftButtonUp += UiModeSeg_Click;
            UiModeAdvSeg.MouseLeftButtonUp += UiModeSeg_Click;
            HeaderPowerToggle.Checked += HeaderPower_Changed;
            HeaderPowerToggle.Unchecked += HeaderPower_Changed;
            HeaderMenuButton.MouseLeftButtonUp += HeaderMenuButton_Click;
            ThemeDarkSeg.MouseLeftButtonUp += ThemeSeg_Click;
            ThemeLightSeg.MouseLeftButtonUp += ThemeSeg_Click;
            LiveToggle.Checked += LiveToggle_Changed;
            LiveToggle.Unchecked += LiveToggle_Changed;
            HeaderMenuSetupItem.MouseLeftButtonUp += HeaderMenuSetup_Click;
            HeaderWelcomeToggle.Checked += HeaderWelcomeToggle_Changed;
            HeaderWelcomeToggle.Unchecked += HeaderWelcomeToggle_Changed;
            SkinConsoleSeg.MouseLeftButtonUp += SkinSeg_Click;
            SkinCardsSeg.MouseLeftButtonUp += SkinSeg_Click;

            // Banners
            CaptureRealignUndoButton.Click += CaptureRealignUndo_Click;
            CaptureRealignShowButton.Click += CaptureRealignShow_Click;
            CaptureRealignOkButton.Click += CaptureRealignOk_Click;
            UpdateWhatsNewButton.Click += UpdateWhatsNew_Click;
            UpdateDownloadButton.Click += UpdateNow_Click;
            UpdateHideButton.Click += UpdateHide_Click;

            // Basic surface
            BasicDashTile.MouseLeftButtonUp += HeaderDashboards_Click;
            GuidedSetupButton.Click += GuidedSetup_Click;
            EssBrightnessSlider.ValueChanged += Ess_Changed;
            EssRichnessSlider.ValueChanged += Ess_Changed;
            EssSensitivitySlider.ValueChanged += Ess_Changed;
            EssSmoothingSlider.ValueChanged += Ess_Changed;
            EssResetButton.Click += EssReset_Click;
            PresetCombo.SelectionChanged += PresetCombo_SelectionChanged;
            PresetApplyButton.Click += PresetApply_Click;
            PresetUpdateButton.Click += PresetUpdate_Click;
            PresetDeleteButton.Click += PresetDelete_Click;
            PresetSaveButton.Click += PresetSave_Click;
            PresetRenameButton.Click += PresetRename_Click;
            DayNightToggle.Checked += DayNight_Changed;
            DayNightToggle.Unchecked += DayNight_Changed;
            DayPresetCombo.SelectionChanged += DayNight_Changed;
            NightPresetCombo.SelectionChanged += DayNight_Changed;
            DayNightNightStartBox.LostFocus += DayNightClock_Changed;
            DayNightNightStartBox.KeyDown += DayNightClock_KeyDown;
            DayNightDayStartBox.LostFocus += DayNightClock_Changed;
            DayNightDayStartBox.KeyDown += DayNightClock_KeyDown;

            // Advanced rail
            RailGuidedSetup.MouseLeftButtonUp += RailGuidedSetup_Click;
            RailDashboards.MouseLeftButtonUp += AdvancedRail_Click;
            RailDashInstall.MouseLeftButtonUp += AdvancedRail_Click;
            RailBars.MouseLeftButtonUp += AdvancedRail_Click;
            RailPlacement.MouseLeftButtonUp += AdvancedRail_Click;
            RailCapture.MouseLeftButtonUp += AdvancedRail_Click;
            RailLook.MouseLeftButtonUp += AdvancedRail_Click;
            RailResponse.MouseLeftButtonUp += AdvancedRail_Click;
            RailLearning.MouseLeftButtonUp += AdvancedRail_Click;
            RailQuiet.MouseLeftButtonUp += AdvancedRail_Click;
            RailFlags.MouseLeftButtonUp += AdvancedRail_Click;
            RailDiag.MouseLeftButtonUp += AdvancedRail_Click;
            RailLicence.MouseLeftButtonUp += AdvancedRail_Click;
            RailUpdates.MouseLeftButtonUp += AdvancedRail_Click;
            RailHelp.MouseLeftButtonUp += AdvancedRail_Click;

            // Bars
            TestColorTap1.MouseLeftButtonUp += TestColorTap_Click;
            TestColorTap2.MouseLeftButtonUp += TestColorTap_Click;
            TestColorTap3.MouseLeftButtonUp += TestColorTap_Click;
            TestColorTap4.MouseLeftButtonUp += TestColorTap_Click;
            TestSweepTap.MouseLeftButtonUp += TestSweepTap_Click;
            TestOffTap.MouseLeftButtonUp += TestOffTap_Click;

            // Placement
            FovSingleRadio.Checked += FovLayout_Changed;
            FovTripleRadio.Checked += FovLayout_Changed;
            FovCurvedRadio.Checked += FovLayout_Changed;
            FovUnitCm.Checked += FovUnit_Changed;
            FovUnitMm.Checked += FovUnit_Changed;
            FovUnitIn.Checked += FovUnit_Changed;
            FovWidthBox.LostFocus += FovInput_LostFocus;
            FovWidthBox.TextChanged += FovInput_TextChanged;
            FovDistanceBox.LostFocus += FovInput_LostFocus;
            FovDistanceBox.TextChanged += FovInput_TextChanged;
            FovAngleBox.LostFocus += FovInput_LostFocus;
            FovAngleBox.TextChanged += FovInput_TextChanged;
            FovAngleFromFlat.Checked += FovAngleMode_Changed;
            FovAngleIncluded.Checked += FovAngleMode_Changed;
            FovRadiusBox.LostFocus += FovInput_LostFocus;
            FovRadiusBox.TextChanged += FovInput_TextChanged;
            FovComputeButton.Click += FovCompute_Click;
            PlaceViewScreenSeg.Checked += PlaceView_Changed;
            PlaceViewRoomSeg.Checked += PlaceView_Changed;
            ScreenFrameBorder.SizeChanged += ScreenFrameBorder_SizeChanged;
            ScreenZoneCanvas.SizeChanged += ScreenZoneCanvas_SizeChanged;
            ScreenZoneCanvas.MouseMove += ScreenZone_MouseMove;
            ScreenZoneCanvas.MouseLeftButtonUp += ScreenZone_MouseUp;
            ScreenZoneCanvas.MouseRightButtonUp += ScreenZone_RightClick;
            ScreenRailCanvas.SizeChanged += ScreenRailCanvas_SizeChanged;
            ScreenRailCanvas.MouseMove += ScreenRail_MouseMove;
            ScreenRailCanvas.MouseLeftButtonUp += ScreenRail_MouseUp;
            ScreenCombineButton.Click += ScreenCombine_Click;
            ScreenFlashButton.Click += ScreenFlash_Click;
            ScreenClearButton.Click += ScreenClear_Click;
            ScreenEditFlash.Click += ScreenEditFlash_Click;
            ScreenEditSplit.Click += ScreenEditSplit_Click;
            ScreenEditDone.Click += ScreenEditDone_Click;
            ScreenEditNameBox.TextChanged += ScreenEditName_Changed;
            ScreenUniformToggle.Checked += ScreenGroupFlag_Changed;
            ScreenUniformToggle.Unchecked += ScreenGroupFlag_Changed;
            ScreenInteriorToggle.Checked += ScreenGroupFlag_Changed;
            ScreenInteriorToggle.Unchecked += ScreenGroupFlag_Changed;
            PhysicalCanvas.SizeChanged += PhysicalCanvas_SizeChanged;
            PhysicalCanvas.MouseMove += PhysicalCanvas_MouseMove;
            PhysicalCanvas.MouseLeftButtonUp += PhysicalCanvas_MouseUp;
            PhysicalCanvas.MouseWheel += PhysicalCanvas_MouseWheel;
            RoomZoomOutButton.Click += RoomZoomOut_Click;
            RoomZoomInButton.Click += RoomZoomIn_Click;
            RoomZoomFitButton.Click += RoomZoomFit_Click;
            AutoAlignButton.Click += AutoAlign_Click;
            ResetPlacementsButton.Click += ResetPlacements_Click;
            PlaceUndoButton.Click += Undo_Click;
            AutoRefitToggle.Checked += AutoRefit_Changed;
            AutoRefitToggle.Unchecked += AutoRefit_Changed;
            AutoRealignToggle.Checked += AutoRealign_Changed;
            AutoRealignToggle.Unchecked += AutoRealign_Changed;

            // Capture
            CaptureSourceApply.Click += CaptureSourceApply_Click;
            CaptureSourceRefresh.Click += CaptureSourceRefresh_Click;

            // Look
            ColorEnableToggle.Checked += ColorToggle_Changed;
            ColorEnableToggle.Unchecked += ColorToggle_Changed;
            AutoExposureToggle.Checked += ColorToggle_Changed;
            AutoExposureToggle.Unchecked += ColorToggle_Changed;
            SaturationSlider.ValueChanged += ColorSlider_Changed;
            BrightnessSlider.ValueChanged += ColorSlider_Changed;
            GammaSlider.ValueChanged += ColorSlider_Changed;
            BlackFloorSlider.ValueChanged += ColorSlider_Changed;
            ExposureStrengthSlider.ValueChanged += ColorSlider_Changed;
            AttackSlider.ValueChanged += ColorSlider_Changed;
            DecaySlider.ValueChanged += ColorSlider_Changed;
            BlackFloorColorSwatch.MouseLeftButtonUp += GlowColor_Click;
            ColorResetButton.Click += ColorReset_Click;

            // Response
            AfxRespLabToggle.Checked += AfxRespLab_Changed;
            AfxRespLabToggle.Unchecked += AfxRespLab_Changed;
            AfxRespLoSlider.ValueChanged += AfxRespSlider_Changed;
            AfxRespHiSlider.ValueChanged += AfxRespSlider_Changed;
            AfxRespSpeedSlider.ValueChanged += AfxRespSlider_Changed;
            AfxRespSustainSlider.ValueChanged += AfxRespSlider_Changed;
            AfxRespResetButton.Click += AfxRespReset_Click;
            AfxDayToggle.Checked += AfxDayToggle_Changed;
            AfxDayToggle.Unchecked += AfxDayToggle_Changed;
            AfxDayBrightSlider.ValueChanged += AfxDaySlider_Changed;
            AfxDayContrastSlider.ValueChanged += AfxDaySlider_Changed;
            AfxDayAdaptSlider.ValueChanged += AfxDaySlider_Changed;
            AfxDayResetButton.Click += AfxDayReset_Click;
            OverlayToggleButton.Click += OverlayToggle_Click;
            OverlayModeButton.Click += OverlayMode_Click;

            // Learning
            AutoFxRadio.Checked += OutputMode_Changed;
            AfxResetLearningButton.Click += AfxResetLearning_Click;
            AfxChipMask.Checked += AfxOverlayChip_Changed;
            AfxChipMask.Unchecked += AfxOverlayChip_Changed;
            AfxChipZones.Checked += AfxOverlayChip_Changed;
            AfxChipZones.Unchecked += AfxOverlayChip_Changed;
            AfxChipBars.Checked += AfxOverlayChip_Changed;
            AfxChipBars.Unchecked += AfxOverlayChip_Changed;
            AfxShotOuter.SizeChanged += AfxShotOuter_SizeChanged;
            AfxShotBackLiveButton.Click += AfxShotBackLive_Click;
            AfxShotRetakeButton.Click += AfxShotRetake_Click;
            AfxRegionInteriorToggle.Checked += AfxRegion_Changed;
            AfxRegionInteriorToggle.Unchecked += AfxRegion_Changed;
            AfxRegionWindowsToggle.Checked += AfxRegion_Changed;
            AfxRegionWindowsToggle.Unchecked += AfxRegion_Changed;
            AfxRegionWholeToggle.Checked += AfxRegion_Changed;
            AfxRegionWholeToggle.Unchecked += AfxRegion_Changed;
            AfxReactivitySlider.ValueChanged += AfxReactivity_Changed;
            AfxFitBarsToggle.Checked += AfxFitBars_Changed;
            AfxFitBarsToggle.Unchecked += AfxFitBars_Changed;
            TestPatternToggle.Checked += TestPatternToggle_Changed;
            TestPatternToggle.Unchecked += TestPatternToggle_Changed;
            PreviewHost.SizeChanged += PreviewHost_SizeChanged;
            ZoneCanvas.MouseLeftButtonDown += ZoneCanvas_MouseDown;
            ZoneCanvas.MouseMove += ZoneCanvas_MouseMove;
            ZoneCanvas.MouseLeftButtonUp += ZoneCanvas_MouseUp;
            ZoneCanvas.KeyDown += ZoneCanvas_KeyDown;
            NewGroupButton.Click += NewGroup_Click;
            FlashButton.Click += FlashButton_Click;
            UndoButton.Click += Undo_Click;
            ResetZonesButton.Click += ResetZones_Click;
            NumX.LostFocus += NumericZone_Commit;
            NumX.KeyDown += NumericZone_KeyDown;
            NumY.LostFocus += NumericZone_Commit;
            NumY.KeyDown += NumericZone_KeyDown;
            NumW.LostFocus += NumericZone_Commit;
            NumW.KeyDown += NumericZone_KeyDown;
            NumH.LostFocus += NumericZone_Commit;
            NumH.KeyDown += NumericZone_KeyDown;
            NumApply.Click += NumericZone_Commit;
            LibFilterClearButton.Click += LibFilterClear_Click;

            // Quiet / cabin
            AfxCabinHueToggle.Checked += AfxCabinToggle_Changed;
            AfxCabinHueToggle.Unchecked += AfxCabinToggle_Changed;
            AfxSrcDefaultToggle.Checked += AfxSource_Changed;
            AfxSrcDefaultToggle.Unchecked += AfxSource_Changed;
            AfxDefaultSwatch.MouseLeftButtonUp += AfxDefaultSwatch_Click;
            AfxSrcLearnedToggle.Checked += AfxSource_Changed;
            AfxSrcLearnedToggle.Unchecked += AfxSource_Changed;
            AfxLearnedSwatch.MouseLeftButtonUp += AfxLearnedSwatch_Click;
            AfxLearnedPickButton.Click += AfxLearnedPick_Click;
            AfxLearnedResumeButton.Click += AfxLearnedResume_Click;
            AfxSrcCustomToggle.Checked += AfxSource_Changed;
            AfxSrcCustomToggle.Unchecked += AfxSource_Changed;
            AfxManualSwatch.MouseLeftButtonUp += AfxManualSwatch_Click;
            AfxManualPickButton.Click += AfxManualPick_Click;
            AfxIdleBrightSlider.ValueChanged += AfxCabinSlider_Changed;
            AfxStrengthSlider.ValueChanged += AfxCabinSlider_Changed;
            AfxVibranceSlider.ValueChanged += AfxCabinSlider_Changed;
            IdleEnabledCheck.Click += IdleEnabled_Click;
            IdleSwatch.MouseLeftButtonUp += IdleColor_Click;
            IdleBrightnessSlider.ValueChanged += IdleSlider_Changed;
            IdleTestButton.Click += IdleTest_Click;

            // Flags
            FlagsEnableToggle.Checked += FlagsToggle_Changed;
            FlagsEnableToggle.Unchecked += FlagsToggle_Changed;
            FlagBrightnessSlider.ValueChanged += FlagsSlider_Changed;
            GreenFlashToggle.Checked += FlagsToggle_Changed;
            GreenFlashToggle.Unchecked += FlagsToggle_Changed;
            GreenFlashSecondsSlider.ValueChanged += FlagsSlider_Changed;
            PitLimiterEnableToggle.Checked += PitLimiterToggle_Changed;
            PitLimiterEnableToggle.Unchecked += PitLimiterToggle_Changed;
            FlagYellowEnable.Checked += FlagsToggle_Changed;
            FlagYellowEnable.Unchecked += FlagsToggle_Changed;
            FlagYellowSwatch.MouseLeftButtonUp += FlagColor_Click;
            FlagYellowStyle.SelectionChanged += FlagsCombo_Changed;
            FlagYellowSpeed.ValueChanged += FlagsSlider_Changed;
            FlagYellowTestButton.Click += FlagTest_Click;
            FlagBlueEnable.Checked += FlagsToggle_Changed;
            FlagBlueEnable.Unchecked += FlagsToggle_Changed;
            FlagBlueSwatch.MouseLeftButtonUp += FlagColor_Click;
            FlagBlueStyle.SelectionChanged += FlagsCombo_Changed;
            FlagBlueSpeed.ValueChanged += FlagsSlider_Changed;
            FlagBlueTestButton.Click += FlagTest_Click;
            FlagGreenEnable.Checked += FlagsToggle_Changed;
            FlagGreenEnable.Unchecked += FlagsToggle_Changed;
            FlagGreenSwatch.MouseLeftButtonUp += FlagColor_Click;
            FlagGreenStyle.SelectionChanged += FlagsCombo_Changed;
            FlagGreenSpeed.ValueChanged += FlagsSlider_Changed;
            FlagGreenTestButton.Click += FlagTest_Click;
            FlagWhiteEnable.Checked += FlagsToggle_Changed;
            FlagWhiteEnable.Unchecked += FlagsToggle_Changed;
            FlagWhiteSwatch.MouseLeftButtonUp += FlagColor_Click;
            FlagWhiteStyle.SelectionChanged += FlagsCombo_Changed;
            FlagWhiteSpeed.ValueChanged += FlagsSlider_Changed;
            FlagWhiteTestButton.Click += FlagTest_Click;
            FlagOrangeEnable.Checked += FlagsToggle_Changed;
            FlagOrangeEnable.Unchecked += FlagsToggle_Changed;
            FlagOrangeSwatch.MouseLeftButtonUp += FlagColor_Click;
            FlagOrangeStyle.SelectionChanged += FlagsCombo_Changed;
            FlagOrangeSpeed.ValueChanged += FlagsSlider_Changed;
            FlagOrangeTestButton.Click += FlagTest_Click;
            FlagBlackEnable.Checked += FlagsToggle_Changed;
            FlagBlackEnable.Unchecked += FlagsToggle_Changed;
            FlagBlackSwatch.MouseLeftButtonUp += FlagColor_Click;
            FlagBlackStyle.SelectionChanged += FlagsCombo_Changed;
            FlagBlackSpeed.ValueChanged += FlagsSlider_Changed;
            FlagBlackTestButton.Click += FlagTest_Click;
            FlagCheckeredEnable.Checked += FlagsToggle_Changed;
            FlagCheckeredEnable.Unchecked += FlagsToggle_Changed;
            FlagCheckeredSwatch.MouseLeftButtonUp += FlagColor_Click;
            FlagCheckeredStyle.SelectionChanged += FlagsCombo_Changed;
            FlagCheckeredSpeed.ValueChanged += FlagsSlider_Changed;
            FlagCheckeredTestButton.Click += FlagTest_Click;
            FlagsTestAllButton.Click += FlagTestAll_Click;
            FlagsResetButton.Click += FlagsReset_Click;
            PitLimiterSwatch.MouseLeftButtonUp += PitLimiterColor_Click;
            PitLimiterStyle.SelectionChanged += PitLimiterCombo_Changed;
            PitLimiterSpeed.ValueChanged += PitLimiterSlider_Changed;
            PitLimiterTestButton.Click += PitLimiterTest_Click;
            PitLimiterBrightnessSlider.ValueChanged += PitLimiterSlider_Changed;
            PitLimiterResetButton.Click += PitLimiterReset_Click;

            // Licence / updates / help
            LicenceActivateButton.Click += LicenceActivate_Click;
            LicenceRevealButton.Click += LicenceReveal_Click;
            LicenceCopyButton.Click += LicenceCopy_Click;
            LicenceDeactivateButton.Click += LicenceDeactivate_Click;
            LicenceBuyButton.Click += LicenceBuy_Click;
            LicenceLostButton.Click += LicenceLost_Click;
            LicenceRefreshButton.Click += LicenceRefresh_Click;
            UpdatesDownloadButton.Click += UpdateNow_Click;
            UpdatesPageButton.Click += UpdatesDownloadPage_Click;
            UpdatesCheckButton.Click += UpdatesCheck_Click;
            KeepControlCheck.Checked += KeepControl_Changed;
            KeepControlCheck.Unchecked += KeepControl_Changed;

            // Legacy output modes
            ClassicRadio.Checked += OutputMode_Changed;
            ClassicDynamicsSlider.ValueChanged += ClassicSlider_Changed;
            ClassicBounceSlider.ValueChanged += ClassicSlider_Changed;
            ClassicSoloSlider.ValueChanged += ClassicSlider_Changed;
            ClassicResetButton.Click += ClassicReset_Click;
            ImmersionRadio.Checked += OutputMode_Changed;
            FovSlider.ValueChanged += ImmersionSlider_Changed;
            SpreadSlider.ValueChanged += ImmersionSlider_Changed;
            ImmersionGainSlider.ValueChanged += ImmersionSlider_Changed;
            SurroundSlider.ValueChanged += ImmersionSlider_Changed;
            PassBySlider.ValueChanged += ImmersionSlider_Changed;
            BounceSlider.ValueChanged += ImmersionSlider_Changed;
            BarFanSlider.ValueChanged += ImmersionSlider_Changed;
            NightBoostSlider.ValueChanged += ImmersionSlider_Changed;
            DynamicsSlider.ValueChanged += ImmersionSlider_Changed;
            SoloFalloffSlider.ValueChanged += ImmersionSlider_Changed;
            ImmersionResetButton.Click += ImmersionReset_Click;

            // Light cast
            LightCastRadio.Checked += OutputMode_Changed;
            LcPresetCombo.SelectionChanged += LcPresetCombo_SelectionChanged;
            LcPresetApplyButton.Click += LcPresetApply_Click;
            LcPresetUpdateButton.Click += LcPresetUpdate_Click;
            LcPresetDeleteButton.Click += LcPresetDelete_Click;
            LcPresetSaveButton.Click += LcPresetSave_Click;
            LcSaveForCarButton.Click += LcSaveForCar_Click;
            LcClearForCarButton.Click += LcClearForCar_Click;
            LcStrictLocalCheck.Checked += LcStrictLocal_Changed;
            LcStrictLocalCheck.Unchecked += LcStrictLocal_Changed;
            LcFovSlider.ValueChanged += LightCastSlider_Changed;
            LcGainSlider.ValueChanged += LightCastSlider_Changed;
            LcFloorSlider.ValueChanged += LightCastSlider_Changed;
            LcSensitivitySlider.ValueChanged += LightCastSlider_Changed;
            LcThresholdSlider.ValueChanged += LightCastSlider_Changed;
            LcSpreadSlider.ValueChanged += LightCastSlider_Changed;
            LcCastSlider.ValueChanged += LightCastSlider_Changed;
            LcSweepSlider.ValueChanged += LightCastSlider_Changed;
            LcSurroundSlider.ValueChanged += LightCastSlider_Changed;
            LcBounceSlider.ValueChanged += LightCastSlider_Changed;
            LcDramaSlider.ValueChanged += LightCastSlider_Changed;
            LcNightSlider.ValueChanged += LightCastSlider_Changed;
            LcNightDarkenSlider.ValueChanged += LightCastSlider_Changed;
            LcSaturationSlider.ValueChanged += LightCastSlider_Changed;
            LcBarFanSlider.ValueChanged += LightCastSlider_Changed;
            LcSourceCapSlider.ValueChanged += LightCastSlider_Changed;
            LcGrayscaleSlider.ValueChanged += LightCastSlider_Changed;
            LightCastResetButton.Click += LightCastReset_Click;
            Lc2PresetCombo.SelectionChanged += Lc2PresetCombo_SelectionChanged;
            Lc2PresetApplyButton.Click += Lc2PresetApply_Click;
            Lc2PresetUpdateButton.Click += Lc2PresetUpdate_Click;
            Lc2PresetDeleteButton.Click += Lc2PresetDelete_Click;
            Lc2PresetSaveButton.Click += Lc2PresetSave_Click;
            Lc2SaveForCarButton.Click += Lc2SaveForCar_Click;
            Lc2ClearForCarButton.Click += Lc2ClearForCar_Click;
            Lc2FovSlider.ValueChanged += LightCast2Slider_Changed;
            Lc2GainSlider.ValueChanged += LightCast2Slider_Changed;
            Lc2FloorSlider.ValueChanged += LightCast2Slider_Changed;
            Lc2SpreadSlider.ValueChanged += LightCast2Slider_Changed;
            Lc2ContrastSlider.ValueChanged += LightCast2Slider_Changed;
            Lc2SurroundSlider.ValueChanged += LightCast2Slider_Changed;
            Lc2BounceSlider.ValueChanged += LightCast2Slider_Changed;
            Lc2NightSlider.ValueChanged += LightCast2Slider_Changed;
            Lc2NightDarkenSlider.ValueChanged += LightCast2Slider_Changed;
            Lc2SaturationSlider.ValueChanged += LightCast2Slider_Changed;
            Lc2BarFanSlider.ValueChanged += LightCast2Slider_Changed;
            Lc2DarkGateSlider.ValueChanged += LightCast2Slider_Changed;
            Lc2GrayscaleSlider.ValueChanged += LightCast2Slider_Changed;
            Lc2AutoLearnCheck.Click += Lc2AutoLearn_Click;
            LightCast2ResetButton.Click += LightCast2Reset_Click;

            // Glass
            GlassProfileGameCombo.SelectionChanged += GlassProfileGame_Changed;
            GlassProfileCarCombo.SelectionChanged += GlassProfileCar_Changed;
            GlassProfileNameCombo.SelectionChanged += GlassProfileName_Changed;
            GlassProfileDeleteButton.Click += GlassProfileDelete_Click;
            GlassLiveButton.Click += GlassEditLive_Click;
            GlassSaveButton.Click += GlassSave_Click;
            GlassSaveAsButton.Click += GlassSaveAs_Click;
            GlassOverwriteButton.Click += GlassOverwrite_Click;
            GlassHost.SizeChanged += GlassHost_SizeChanged;
            GlassInput.MouseLeftButtonDown += GlassInput_MouseDown;
            GlassInput.MouseRightButtonDown += GlassInput_MouseDown;
            GlassInput.MouseMove += GlassInput_MouseMove;
            GlassInput.MouseLeftButtonUp += GlassInput_MouseUp;
            GlassInput.MouseRightButtonUp += GlassInput_MouseUp;
            GlassZoneCanvas.MouseLeftButtonDown += GlassZoneCanvas_MouseLeftButtonDown;
            GlassZoneCanvas.MouseRightButtonDown += GlassZoneCanvas_MouseRightButtonDown;
            GlassZoneCanvas.MouseMove += GlassZoneCanvas_MouseMove;
            GlassZoneCanvas.MouseLeftButtonUp += GlassZoneCanvas_MouseLeftButtonUp;
            // Presses the zone handlers leave unused (no trace, drag or selected zone; a right press not
            // handled) paint glass on the brush beneath, which then captures the stroke.
            GlassZoneCanvas.MouseLeftButtonDown += (s, e) => { if (!_glassDrawingActive && _glassDragZone == null && _glassSelectedZone == null) GlassInput_MouseDown(s, e); };
            GlassZoneCanvas.MouseRightButtonDown += GlassInput_MouseDown;
            GlassZoneAddIncludeButton.Click += GlassZoneAddInclude_Click;
            GlassZoneAddExcludeButton.Click += GlassZoneAddExclude_Click;
            GlassZoneFinishButton.Click += GlassZoneFinish_Click;
            GlassZoneIncludeRestButton.Click += GlassZoneIncludeRest_Click;
            GlassZoneDeleteButton.Click += GlassZoneDelete_Click;
            GlassZoneClearButton.Click += GlassZoneClear_Click;
            GlassBrightSlider.ValueChanged += GlassBrightSlider_Changed;
            GlassFreezeButton.Click += GlassFreeze_Click;
            GlassFreeze5Button.Click += GlassFreezeCountdown_Click;
            GlassFreeze10Button.Click += GlassFreezeCountdown_Click;
            GlassHeatButton.Click += GlassHeat_Click;
            GlassClearButton.Click += GlassClear_Click;
            GlassAutoDetectButton.Click += GlassAutoDetect_Click;
            GlassUseAutoButton.Click += GlassUseAuto_Click;
            GlassBackToManualButton.Click += GlassBackToManual_Click;

            // Cabin sense
            CabinSenseEnableToggle.Checked += CabinSenseToggle_Changed;
            CabinSenseEnableToggle.Unchecked += CabinSenseToggle_Changed;
            CabinGlowSlider.ValueChanged += CabinSenseSlider_Changed;
            CabinWorldPuritySlider.ValueChanged += CabinSenseSlider_Changed;
            CabinSensitivitySlider.ValueChanged += CabinSenseSlider_Changed;
            CabinRelearnButton.Click += CabinRelearn_Click;
            CabinSenseResetButton.Click += CabinSenseReset_Click;

            // Welcome
            WelcomeCloseButton.MouseLeftButtonUp += WelcomeCloseTap_Click;
            WelcomeForkNew.MouseLeftButtonUp += WelcomeForkNew_Click;
            WelcomeForkReturning.MouseLeftButtonUp += WelcomeForkReturning_Click;
            WelcomeShowOnOpenCheck.Checked += WelcomeShowOnOpen_Changed;
            WelcomeShowOnOpenCheck.Unchecked += WelcomeShowOnOpen_Changed;

            // Tour
            TourPill1.MouseLeftButtonUp += TourPill_Click;
            TourPill2.MouseLeftButtonUp += TourPill_Click;
            TourPill3.MouseLeftButtonUp += TourPill_Click;
            TourPill4.MouseLeftButtonUp += TourPill_Click;
            TourBackLink.Click += TourBack_Click;
            TourStep1NextButton.MouseLeftButtonUp += TourNext_Click;
            TourSweepButton.MouseLeftButtonUp += TourTestSweep_Click;
            TourStopButton.MouseLeftButtonUp += TourTestOff_Click;
            EnableToggle.Checked += EnableToggle_Changed;
            EnableToggle.Unchecked += EnableToggle_Changed;
            TourWheelLink.Click += TourWheelLink_Click;
            RefreshButton.Click += RefreshButton_Click;
            TourStep2NextButton.MouseLeftButtonUp += TourNext_Click;
            TourAutoAlignChip.MouseLeftButtonUp += TourAutoAlign_Click;
            TourPlaceNextButton.MouseLeftButtonUp += TourNext_Click;
            TourPlaceCanvas.SizeChanged += TourPlaceCanvas_SizeChanged;
            TourLearnNextButton.MouseLeftButtonUp += TourNext_Click;
            TourEssB.ValueChanged += TourEss_Changed;
            TourEssR.ValueChanged += TourEss_Changed;
            TourEssS.ValueChanged += TourEss_Changed;
            TourEssM.ValueChanged += TourEss_Changed;
            TourStep3NextButton.MouseLeftButtonUp += TourNext_Click;
            TourFinishButton.MouseLeftButtonUp += TourFinish_Click;
        }
    }
}
