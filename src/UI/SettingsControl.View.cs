/*
 * Places the elements that SettingsControl.Elements.cs creates: each section's elements in a plain panel,
 * the sections in the control's content, and the Tags and slider ranges the handlers read. The
 * header, banners and the Basic/Advanced surfaces stack in one grid; the welcome overlay lies over
 * all of it. Dials are 0..1 sliders whose Dial Min/Def/Max give the native span of the setting they
 * write, with the default at the centre. Call BuildView once, before InitializeComponent wires the handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RendaTro.Interop;
using SimHub.Plugins.Styles;

namespace RendaTro.UI
{
    public partial class SettingsControl
    {
        /// <summary>
        /// Most elements placed here already exist as fields. This method only sets their layout
        /// properties, Tags and slider ranges, then nests them with the V* helpers. WPF lets an
        /// element have only one parent, so every Children.Add, Child or Content assignment below
        /// would throw on a second run for elements that already have a parent. Handlers that read
        /// Tags or slider Minimum/Maximum depend on those values being set here first.
        /// </summary>
        private void BuildView()
        {
            // A resource reference, not a one-off lookup: the control's background and text colour
            // follow whatever the RafBg and RafText resources hold at any moment, so replacing
            // those resources restyles the page without touching this code.
            SetResourceReference(BackgroundProperty, "RafBg");
            SetResourceReference(ForegroundProperty, "RafText");

            // ---- Header, its menu and the banners ----
            Orient(LedStrip, BarsLedStrip, TourLedStrip, LicenceKeyEntry, FovAngleRow, FovAngleModeRow, FovRadiusRow, ScreenSelActions, NumericPanel, ScreenEditColors);
            // Only the height is fixed, so the mark's width is left to its own sizing.
            HeaderMark.Height = 24;
            // Setting both sides to 8 keeps the live dot square.
            LivePillDot.Width = LivePillDot.Height = 8;
            // The two segments of each pair differ by their Tag string, which is how a shared
            // handler can tell which one was pressed.
            UiModeSimpleSeg.Tag = "Basic"; UiModeAdvSeg.Tag = "Advanced";
            ThemeDarkSeg.Tag = "Dark"; ThemeLightSeg.Tag = "Light";
            SkinConsoleSeg.Tag = "Console"; SkinCardsSeg.Tag = "Cards";
            // The menu is anchored to the ☰ button, and with StaysOpen false any press outside the
            // popup closes it.
            HeaderMenuPopup.PlacementTarget = HeaderMenuButton;
            HeaderMenuPopup.StaysOpen = false;
            // A press on ☰ while the menu is open closes it; the release that follows must not open it again.
            bool menuClosedOnButton = false;
            // The flag is true only when the popup closes while the left button is still down and
            // the pointer is inside the button's own bounds. For example, with a 24×24 button and
            // the pointer at (10, 5) in button coordinates, the popup was closed by a press on ☰
            // itself; a press elsewhere, or a close that happens for another reason, leaves it
            // false.
            HeaderMenuPopup.Closed += (s, e) => menuClosedOnButton = Mouse.LeftButton == MouseButtonState.Pressed
                && new Rect(HeaderMenuButton.RenderSize).Contains(Mouse.GetPosition(HeaderMenuButton));
            // Marking the preview event handled stops the release that finishes that same press
            // from reaching the button, so the menu is not reopened. The flag is cleared on every
            // release, so only the one release right after such a close is swallowed.
            HeaderMenuButton.PreviewMouseLeftButtonUp += (s, e) => { e.Handled = menuClosedOnButton; menuClosedOnButton = false; };
            // The menu lists these rows top to bottom: the theme pair, live output, guided setup,
            // the welcome-screen switch and the skin pair.
            var menu = new Border { Padding = new Thickness(8), Child = VCol(
                VRow(VTap(ThemeDarkSeg, VSay(ThemeDarkText, "Dark")), VTap(ThemeLightSeg, VSay(ThemeLightText, "Light"))),
                VCap(LiveToggle, "Live output"), VTap(HeaderMenuSetupItem, VText("Guided setup…")),
                VCap(HeaderWelcomeToggle, "Welcome screen on open"),
                VRow(VTap(SkinConsoleSeg, VSay(SkinConsoleText, "Console")), VTap(SkinCardsSeg, VSay(SkinCardsText, "Cards")))) };
            // Like the control's own colours, this is a resource reference, so the popup's card
            // colour follows theme changes.
            menu.SetResourceReference(Border.BackgroundProperty, "RafCardBg");
            // The popup shows its child in its own window, so the menu does not take space in the
            // header row.
            HeaderMenuPopup.Child = menu;
            // VRow gives each header item the same small margin and centres it vertically. The
            // popup is included so it has a parent in the tree; it takes no visible place in the
            // row.
            var header = VRow(HeaderMark, HeaderSubtitle, LedStrip,
                VTap(LivePill, VRow(LivePillDot, LivePillText)), VTap(NightPill, VText("NIGHT")), VTap(ModePill, ModePillText),
                VTap(DevicesPill, DevicesPillText), VTap(HeaderLicenceBadge, HeaderLicenceText),
                VTap(HeaderDashboardsButton, VSay(HeaderDashboardsText, "Dashboards")),
                VTap(UiModeSimpleSeg, VSay(UiModeSimpleText, "Basic")), VTap(UiModeAdvSeg, VSay(UiModeAdvText, "Advanced")),
                VCap(HeaderPowerToggle, "On"), VTap(HeaderMenuButton, VText("☰")), HeaderMenuPopup);

            // The health banner only frames the issues panel; its rows are whatever that panel is
            // given.
            HealthBanner.Child = HealthIssuesPanel;
            // Title and detail are kept as separate runs so each can be changed on its own without
            // rebuilding the text block. The line break is the only fixed part.
            CaptureRealignText.Inlines.Add(CaptureRealignTitleRun);
            CaptureRealignText.Inlines.Add(new LineBreak());
            CaptureRealignText.Inlines.Add(CaptureRealignDetailRun);
            // The banner stacks the message above a row of its three buttons.
            CaptureRealignBanner.Child = VCol(CaptureRealignText, VRow(VCap(CaptureRealignUndoButton, "Undo"),
                VCap(CaptureRealignShowButton, "Show me"), VCap(CaptureRealignOkButton, "OK")));
            // The update line reads title, a fixed " — " separator, then the notes. Only the two
            // field runs can be changed later; the separator is a local run with no other
            // reference.
            UpdateLineText.Inlines.Add(UpdateTitleRun);
            UpdateLineText.Inlines.Add(new Run(" — "));
            UpdateLineText.Inlines.Add(UpdateNotesRun);
            // UpdateDownloadButton is not passed through VCap, so it keeps whatever content it
            // already holds.
            UpdateBanner.Child = VCol(UpdateLineText, VRow(VCap(UpdateWhatsNewButton, "What's new"), UpdateDownloadButton, VCap(UpdateHideButton, "Hide")));
            // The close band's message is fixed text written into its existing label field.
            VFill(CloseBand, VSay(CloseBandLabel, "BrilaZo keeps running when this page is closed."));

            // ---- Basic surface; the Look block starts there and moves to Look in Advanced ----
            VFill(LookSharedBlock, VHead("Look"), LookPresetsPanel,
                VRange("Brightness", EssBrightnessSlider, EssBrightnessValue, 0, 1), VRange("Richness", EssRichnessSlider, EssRichnessValue, 0, 1),
                VRange("Sensitivity", EssSensitivitySlider, EssSensitivityValue, 0, 1), VRange("Smoothing", EssSmoothingSlider, EssSmoothingValue, 0, 1),
                VCap(EssResetButton, "Reset dials"),
                VRow(PresetCombo, VCap(PresetApplyButton, "Apply"), VCap(PresetUpdateButton, "Update"), VCap(PresetDeleteButton, "Delete")),
                VRow(PresetNameBox, VCap(PresetSaveButton, "Save as new"), VCap(PresetRenameButton, "Rename")),
                VCap(DayNightToggle, "Day / night presets"),
                VRow(VText("Day"), DayPresetCombo, VText("Night"), NightPresetCombo),
                VRow(VText("Night from"), DayNightNightStartBox, VText("Day from"), DayNightDayStartBox),
                DayNightStatusText, PresetHint);
            // LookSharedBlock is filled above but given no parent in this method. BasicLookHost is
            // the slot on this surface where a single copy of that block can sit, since an element
            // can have only one parent.
            BasicSurface.Content = VCol(BasicRigPlugin, VRow(BasicRigLightsBig, BasicRigLights), VRow(BasicRigCapture, BasicRigCaptureSub),
                VRow(BasicRigLook, BasicRigLookSub), VTap(BasicDashTile, VCol(BasicDash, BasicDashSub)),
                VRow(VCap(GuidedSetupButton, "Guided setup"), GuidedSetupStatus), BasicLookHost);

            // ---- Advanced rail: one entry per section key that ShowAdvancedSection knows ----
            var rail = new (StackPanel grp, Border head, TextBlock text, TextBlock count, string title, (Border b, TextBlock t, string key, string label)[] items)[]
            {
                (GrpDash, GrpDashHead, GrpDashText, GrpDashCount, "DASHBOARDS", new[] { (RailDashboards, RailTextDashboards, "Dashboards", "Your dashboards"), (RailDashInstall, RailTextDashInstall, "DashInstall", "Install") }),
                (GrpRig, GrpRigHead, GrpRigText, GrpRigCount, "RIG", new[] { (RailBars, RailTextBars, "Bars", "Bars"), (RailPlacement, RailTextPlacement, "Placement", "Placement"), (RailCapture, RailTextCapture, "Capture", "Capture") }),
                (GrpLight, GrpLightHead, GrpLightText, GrpLightCount, "LIGHT", new[] { (RailLook, RailTextLook, "Look", "Look"), (RailResponse, RailTextResponse, "Response", "Response"), (RailLearning, RailTextLearning, "Learning", "Learning"), (RailQuiet, RailTextQuiet, "Quiet", "Idle and cabin") }),
                (GrpRace, GrpRaceHead, GrpRaceText, GrpRaceCount, "RACE", new[] { (RailFlags, RailTextFlags, "Flags", "Flags and pit limiter") }),
                (GrpSystem, GrpSystemHead, GrpSystemText, GrpSystemCount, "SYSTEM", new[] { (RailDiag, RailTextDiag, "Diag", "Diagnostics"), (RailLicence, RailTextLicence, "Licence", "Licence"), (RailUpdates, RailTextUpdates, "Updates", "Updates"), (RailHelp, RailTextHelp, "Help", "Help") }),
            };
            // The guided-setup entry is added before the groups, so it heads the rail.
            VFill(AdvancedRail, VTap(RailGuidedSetup, VText("Guided setup")));
            // Each group header shows its title and a count that is the number of its entries. For
            // example, LIGHT has four items, so its count reads "4".
            foreach (var g in rail)
            {
                g.head.Child = VRow(VSay(g.text, g.title), VSay(g.count, g.items.Length.ToString()));
                VFill(g.grp, g.head);
                // The Tag holds the section key, not the shown label. For example, the entry
                // labelled "Idle and cabin" carries "Quiet", so the key a handler reads does not
                // change if the wording does.
                foreach (var r in g.items) { r.b.Tag = r.key; VFill(g.grp, VTap(r.b, VSay(r.t, r.label))); }
                VFill(AdvancedRail, g.grp);
            }
            // The sections follow the same order as the rail entries, so the rail reads in scroll
            // order.
            AdvancedScroll.Content = VCol(SecDashboards, SecDashInstall, SecBars, SecPlacement, SecCapture, SecLook,
                SecResponse, SecLearning, SecQuiet, SecFlags, SecDiag, SecLicence, SecUpdates, SecHelp);
            // The auto-width column fits the rail to its widest entry, and the star column gives
            // the sections the rest of the width.
            AdvancedSurface.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            AdvancedSurface.ColumnDefinitions.Add(new ColumnDefinition());
            // The rail's scroll viewer sets no column, so it stays in column 0. Only the sections
            // need moving to column 1.
            Grid.SetColumn(AdvancedScroll, 1);
            // The rail gets its own scroll viewer with a 12-unit gap on its right, so it scrolls
            // apart from the sections.
            VFill(AdvancedSurface, new ScrollViewer { Content = AdvancedRail, Margin = new Thickness(0, 0, 12, 0) }, AdvancedScroll);
            // Both surfaces are added to the same host. This method does not decide which one is
            // shown.
            VFill(SurfaceHost, BasicSurface, AdvancedSurface);

            // ---- Dashboards and bars ----
            VFill(SecDashboards, VHead("Your dashboards"), DashboardsHost);
            VFill(SecDashInstall, VHead("Install dashboards"), DashInstallHost);
            // Each test tap carries its colour as a hex string in its Tag, with a plain word as
            // its caption.
            var taps = new[] { (TestColorTap1, "#FF0000", "Red"), (TestColorTap2, "#00FF00", "Green"), (TestColorTap3, "#0000FF", "Blue"), (TestColorTap4, "#FFFFFF", "White") };
            var tapRow = VRow();
            // The colour taps go into the row first, so Sweep and Stop always follow White.
            foreach (var t in taps) { t.Item1.Tag = t.Item2; VFill(tapRow, VTap(t.Item1, VText(t.Item3))); }
            VFill(tapRow, VTap(TestSweepTap, VText("Sweep")), VTap(TestOffTap, VText("Stop")));
            // The verdict text sits inside a border, so the border's look can frame it.
            SetupVerdictBorder.Child = SetupVerdictText;
            // The four setup marks each sit in a row before their fixed caption, in the order the
            // setup steps are listed.
            VFill(SecBars, VHead("Bars"), SetupDevicesSummary, DevicesText, BarsLedStrip, BarsConnChip, tapRow, TestHint,
                VRow(SetupMark1, VText("Plugin on")), VRow(SetupMark2, VText("Lights found")),
                VRow(SetupMark3, VText("Screen captured")), VRow(SetupMark4, VText("Lights tested")), SetupVerdictBorder);

            // ---- Placement ----
            VFill(FovAngleRow, VSay(FovAngleLabel, "Angle (°)"), FovAngleBox);
            // FovAngleModeRow was turned horizontal by Orient above, so the two mode buttons sit
            // side by side.
            VFill(FovAngleModeRow, VCap(FovAngleFromFlat, "from flat"), VCap(FovAngleIncluded, "included"));
            // The radius label keeps its existing text; unlike the angle label, it is not passed
            // through VSay.
            VFill(FovRadiusRow, FovRadiusLabel, FovRadiusBox);
            // The layout card reads, top to bottom: screen shape, unit, width and distance, the
            // angle and radius rows, then the compute button and its result.
            LayoutCard.Child = VCol(VRow(VCap(FovSingleRadio, "Single"), VCap(FovTripleRadio, "Triple"), VCap(FovCurvedRadio, "Curved")),
                VRow(VCap(FovUnitCm, "cm"), VCap(FovUnitMm, "mm"), VCap(FovUnitIn, "in")),
                VRow(FovWidthLabel, FovWidthBox), VRow(FovDistanceLabel, FovDistanceBox), FovAngleRow, FovAngleModeRow, FovRadiusRow,
                VCap(FovComputeButton, "Compute FOV"), FovCalcResult);
            // In a panel, children added later draw over earlier ones. So if this host overlaps
            // its children, the zone canvas lies above the captured frame, and the waiting message
            // lies above both.
            VFill(ScreenFrameHost, ScreenFrameImage, ScreenZoneCanvas, VSay(ScreenNoFrameText, "Waiting for a picture of your screen — it appears once SimHub captures a frame."));
            // The border only frames the frame host.
            ScreenFrameBorder.Child = ScreenFrameHost;
            // Only the height is fixed; the rail canvas keeps the width its parent gives it.
            ScreenRailCanvas.Height = 40;
            // ScreenSelActions was made horizontal by Orient, so the name box and its three
            // buttons form one line under the selection text.
            VFill(ScreenSelActions, ScreenGroupNameBox, VCap(ScreenCombineButton, "Combine"), VCap(ScreenFlashButton, "Flash"), VCap(ScreenClearButton, "Clear"));
            ScreenSelBar.Child = VCol(ScreenSelText, ScreenSelActions);
            // The editor's first row pairs its title with Flash, Split and Done. The name box,
            // colours and members follow, and the two toggles close it.
            ScreenEditor.Child = VCol(VRow(ScreenEditTitle, VCap(ScreenEditFlash, "Flash"), VCap(ScreenEditSplit, "Split"), VCap(ScreenEditDone, "Done")),
                ScreenEditNameBox, ScreenEditColors, ScreenEditMembers, VRow(VCap(ScreenUniformToggle, "Uniform"), VCap(ScreenInteriorToggle, "Interior")));
            // The screen view stacks, top to bottom: frame, rail, hint, selection bar, editor.
            VFill(ScreenViewPanel, ScreenFrameBorder, ScreenRailCanvas, ScreenHint, ScreenSelBar, ScreenEditor);
            // The room canvas is fixed at 320 high; its width follows the panel.
            PhysicalCanvas.Height = 320;
            // The zoom, align, reset and undo buttons sit in one row under the room canvas, with
            // its hint below.
            VFill(RoomViewPanel, PhysicalCanvas, VRow(VCap(RoomZoomOutButton, "−"), VCap(RoomZoomInButton, "+"), VCap(RoomZoomFitButton, "Fit"),
                VCap(AutoAlignButton, "Auto-align"), VCap(ResetPlacementsButton, "Reset"), VCap(PlaceUndoButton, "Undo")), PhysicalHint);
            // ScreenLightsPanel holds only the list.
            VFill(ScreenLightsPanel, ScreenLightsList);
            PlaceViewScreenSeg.IsChecked = true; // the screen view shows first
            // Hiding the room view and its hint here matches the screen segment checked just
            // above, so the page opens in a consistent state.
            RoomViewPanel.Visibility = PhysicalHint.Visibility = Visibility.Collapsed;
            // Both views are added here. The Screen/Room segments in between only switch their
            // visibility, so neither view is rebuilt.
            VFill(SecPlacement, VHead("Placement"), LayoutCard, VRow(VCap(PlaceViewScreenSeg, "Screen"), VCap(PlaceViewRoomSeg, "Room")),
                ScreenViewPanel, RoomViewPanel, VCap(AutoRefitToggle, "Refit lights automatically"), LightRefitText,
                VCap(AutoRealignToggle, "Realign when the capture changes"), ScreenLightsPanel);

            // ---- Capture ----
            VFill(SecCapture, VHead("Capture"), CaptureMapHost, VRow(CaptureSourceCombo, VCap(CaptureSourceApply, "Use this source"),
                VCap(CaptureSourceRefresh, "Refresh")), CaptureSourceStatusText);

            // ---- Look ----
            BlackFloorColorSwatch.Width = BlackFloorColorSwatch.Height = 20;
            // The colour settings sit in an expander under the Look block.
            ColorAdvancedExpander.Header = "Colour details";
            // Each VDial below sets Minimum 0 and Maximum 1 on its slider and stores the native
            // span as attached values. For Gamma, 0 stands for 1.0, the centre 0.5 for 1.4, and 1
            // for 3.0.
            ColorAdvancedExpander.Content = VCol(VCap(ColorEnableToggle, "Colour processing"), VCap(AutoExposureToggle, "Auto exposure"),
                VDial("Richness", SaturationSlider, SaturationValue, Scale01.ColourMin, Scale01.ColourDef, Scale01.ColourMax),
                VDial("Brightness", BrightnessSlider, BrightnessValue, Scale01.BrightnessMin, Scale01.BrightnessDef, Scale01.BrightnessMax),
                VDial("Gamma", GammaSlider, GammaValue, 1.0, 1.4, 3.0),
                VDial("Black floor", BlackFloorSlider, BlackFloorValue, 0, 0, 0.3),
                VDial("Exposure strength", ExposureStrengthSlider, ExposureStrengthValue, 0, 0.7, 1),
                VDial("Attack (ms)", AttackSlider, AttackValue, 0, 15, 60),
                VDial("Decay (ms)", DecaySlider, DecayValue, 0, 60, 240),
                VRow(VText("Glow colour"), BlackFloorColorSwatch, BlackFloorColorValue), VCap(ColorResetButton, "Reset colour"));
            // AdvLookHost is the Advanced-side slot beside the colour expander. It is filled with
            // nothing here.
            VFill(SecLook, VHead("Look"), AdvLookHost, ColorAdvancedExpander);

            // ---- Response ----
            VFill(AfxRespLabPanel, VCol(
                VDial("Trigger point", AfxRespLoSlider, AfxRespLoValue, Scale01.TriggerPointMin, Scale01.TriggerPointDef, Scale01.TriggerPointMax),
                VDial("Full bright", AfxRespHiSlider, AfxRespHiValue, Scale01.FullBrightMin, Scale01.FullBrightDef, Scale01.FullBrightMax),
                VDial("Swing speed", AfxRespSpeedSlider, AfxRespSpeedValue, Scale01.SwingSpeedMin, Scale01.SwingSpeedDef, Scale01.SwingSpeedMax),
                VDial("Sustain", AfxRespSustainSlider, AfxRespSustainValue, Scale01.SustainMin, Scale01.SustainDef, Scale01.SustainMax),
                VCap(AfxRespResetButton, "Reset")));
            // The lab section pairs its on/off toggle with its dial panel.
            VFill(AfxRespLabSection, VCap(AfxRespLabToggle, "Light response lab"), AfxRespLabPanel);
            VFill(AfxDayPanel, VCol(
                VDial("Day brightness", AfxDayBrightSlider, AfxDayBrightValue, Scale01.DayBrightnessMin, Scale01.DayBrightnessDef, Scale01.DayBrightnessMax),
                VDial("Day contrast", AfxDayContrastSlider, AfxDayContrastValue, Scale01.DayContrastMin, Scale01.DayContrastDef, Scale01.DayContrastMax),
                VDial("Re-level speed", AfxDayAdaptSlider, AfxDayAdaptValue, Scale01.ReLevelSpeedMin, Scale01.ReLevelSpeedDef, Scale01.ReLevelSpeedMax),
                VCap(AfxDayResetButton, "Reset")));
            // The daytime section repeats the lab's layout: a toggle above its dials.
            VFill(AfxDaySection, VCap(AfxDayToggle, "Daytime response"), AfxDayPanel);
            // Both tuning sections share one card.
            ResponseTuningCard.Child = VCol(AfxRespLabSection, AfxDaySection);
            // The two overlay buttons keep their own content; neither is passed through VCap.
            VFill(SecResponse, VHead("Response"), ResponseTuningCard, VRow(OverlayToggleButton, OverlayModeButton));

            // ---- Learning (with the other output modes and the glass editor) ----
            AfxShotOuter.Height = 220;
            // The shot, mask, zone canvas and no-frame text share one host, added in drawing order
            // from bottom to top.
            VFill(AfxShotHost, AfxShotImage, AfxMaskImage, AfxZoneCanvas, AfxShotNoFrame);
            VFill(AfxShotOuter, AfxShotHost);
            // Sampling choices sit in a collapsed-by-default expander, with the region toggles
            // first.
            AfxAdvSamplingExpander.Header = "Sampling";
            AfxAdvSamplingExpander.Content = VCol(VRow(VCap(AfxRegionInteriorToggle, "Interior"), VCap(AfxRegionWindowsToggle, "Windows"), VCap(AfxRegionWholeToggle, "Whole")),
                VDial("Sensitivity", AfxReactivitySlider, AfxReactivityValue, Scale01.ReactivityMin, Scale01.ReactivityDef, Scale01.ReactivityMax),
                VCap(AfxFitBarsToggle, "Fit bars to the screen"));
            // As with the screen frame, the preview image is added first, so the zone canvas and
            // waiting message come after it.
            VFill(PreviewHost, PreviewImage, ZoneCanvas, VSay(NoFrameText, "Waiting for a captured frame — the preview appears by itself."));
            // A Canvas cannot take keyboard focus by default. Setting Focusable lets the zone
            // canvas receive key input once it has focus.
            ZoneCanvas.Focusable = true;
            // NumericPanel was made horizontal by Orient, so the labels and four boxes form a
            // single X/Y/W/H line with Apply at the end.
            VFill(NumericPanel, VText("X"), NumX, VText("Y"), NumY, VText("W"), NumW, VText("H"), NumH, VCap(NumApply, "Apply"));
            // The arm banner is framed by its border.
            ArmBannerBorder.Child = ArmBanner;
            // The mapping card stacks toggles, preview, edit buttons, the selection readout,
            // numeric entry, hint, the arm banner and the group list.
            VisualMappingCard.Child = VCol(VRow(VCap(TestPatternToggle, "Test pattern"), VCap(SnapToggle, "Snap")), PreviewHost,
                VRow(VCap(NewGroupButton, "New group"), VCap(FlashButton, "Flash"), VCap(UndoButton, "Undo"), VCap(ResetZonesButton, "Reset zones")),
                SelectedText, NumericPanel, MappingHint, ArmBannerBorder, GroupsList);
            // Each filter list is shown only while its toggle button is checked. The converter
            // maps true to Visible and false or unset to Collapsed, so both lists start hidden
            // unless their buttons start checked.
            LibGameFilterList.SetBinding(VisibilityProperty, new Binding("IsChecked") { Source = LibGameFilterButton, Converter = new BooleanToVisibilityConverter() });
            LibCarFilterList.SetBinding(VisibilityProperty, new Binding("IsChecked") { Source = LibCarFilterButton, Converter = new BooleanToVisibilityConverter() });
            // SecLegacy is nested at the end of Learning rather than being a rail section of its
            // own, so the other output modes appear under the learned-car library.
            VFill(SecLearning, VHead("Learning"), VCap(AutoFxRadio, "AutoFX: learns each car"), AfxLearnStatusText, VCap(AfxResetLearningButton, "Reset learning"),
                VRow(VCap(AfxChipMask, "Mask"), VCap(AfxChipZones, "Zones"), VCap(AfxChipBars, "Bars")), AfxShotOuter, AfxShotCaption,
                VRow(VCap(AfxShotBackLiveButton, "Back to live"), VCap(AfxShotRetakeButton, "Retake")), AfxAdvSamplingExpander, VisualMappingCard,
                VHead("Learned cars"), VRow(LibGameFilterButton, LibCarFilterButton, VCap(LibFilterClearButton, "Clear filters")),
                LibGameFilterList, LibCarFilterList, LibraryEmptyText, LibraryPanel, SecLegacy);

            // Classic dynamics runs 0 to 2 with 1 at the slider's centre. Bounce's default equals
            // its minimum, so the centre stands for 0.
            ClassicCard.Child = VCol(VDial("Dynamics", ClassicDynamicsSlider, ClassicDynamicsValue, 0, 1, 2), VDial("Bounce", ClassicBounceSlider, ClassicBounceValue, 0, 0, 1),
                VDial("Solo falloff", ClassicSoloSlider, ClassicSoloValue, 0, 0.5, 1), VCap(ClassicResetButton, "Reset"));
            // FOV uses VRange, not VDial, so its slider reads degrees directly from 30 to 180. The
            // other settings on this card are 0..1 dials.
            ImmersionCard.Child = VCol(VRange("FOV (°)", FovSlider, FovValue, 30, 180),
                VDial("Spread", SpreadSlider, SpreadValue, 1, 20, 60), VDial("Gain", ImmersionGainSlider, ImmersionGainValue, 0, 1, 2),
                VDial("Surround", SurroundSlider, SurroundValue, 0, 0.5, 1), VDial("Pass-by", PassBySlider, PassByValue, 0, 0.5, 1),
                VDial("Bounce", BounceSlider, BounceValue, 0, 0.05, 0.3), VDial("Bar fan", BarFanSlider, BarFanValue, 0, 30, 90),
                VDial("Night boost", NightBoostSlider, NightBoostValue, 0, 0.5, 1), VDial("Dynamics", DynamicsSlider, DynamicsValue, 0, 1, 2),
                VDial("Solo falloff", SoloFalloffSlider, SoloFalloffValue, 0, 0.5, 1), VCap(ImmersionResetButton, "Reset"));
            // This card starts with preset handling: pick and apply, update or delete, then save a
            // new preset or tie one to the current car.
            LightCastCard.Child = VCol(
                VRow(LcPresetCombo, VCap(LcPresetApplyButton, "Apply"), VCap(LcPresetUpdateButton, "Update"), VCap(LcPresetDeleteButton, "Delete")),
                VRow(LcPresetNameBox, VCap(LcPresetSaveButton, "Save as new"), VCap(LcSaveForCarButton, "Use for this car"), VCap(LcClearForCarButton, "Clear for this car")),
                LcPresetHint, VCap(LcStrictLocalCheck, "Strict local"),
                VRange("FOV (°)", LcFovSlider, LcFovValue, 30, 180), VDial("Gain", LcGainSlider, LcGainValue, 0, 1, 2),
                VDial("Ambient floor", LcFloorSlider, LcFloorValue, 0, 0.05, 0.3), VDial("Source sensitivity", LcSensitivitySlider, LcSensitivityValue, 0.2, 1, 2),
                VDial("Source threshold", LcThresholdSlider, LcThresholdValue, 1, 1.5, 3), VDial("Spread", LcSpreadSlider, LcSpreadValue, 1, 12, 60),
                VDial("Cast", LcCastSlider, LcCastValue, 0, 1.3, 3), VDial("Sweep", LcSweepSlider, LcSweepValue, 0, 1, 3),
                VDial("Surround", LcSurroundSlider, LcSurroundValue, 0, 0.5, 1), VDial("Bounce", LcBounceSlider, LcBounceValue, 0, 0.05, 0.3),
                VDial("Drama", LcDramaSlider, LcDramaValue, 0, 1.5, 4), VDial("Night response", LcNightSlider, LcNightValue, 0, 0.6, 1),
                VDial("Night darken", LcNightDarkenSlider, LcNightDarkenValue, 0, 0.6, 1), VDial("Saturation", LcSaturationSlider, LcSaturationValue, 0, 1.15, 2),
                VDial("Bar fan", LcBarFanSlider, LcBarFanValue, 0, 30, 90), VRange("Source cap", LcSourceCapSlider, LcSourceCapValue, 1, 12),
                VDial("Grayscale", LcGrayscaleSlider, LcGrayscaleValue, 0, 0, 1), VCap(LightCastResetButton, "Reset"));
            // This card follows the same layout as the Light Cast card above, with its own preset
            // row and its own set of dials.
            LightCast2Card.Child = VCol(VHead("Light Cast 2"),
                VRow(Lc2PresetCombo, VCap(Lc2PresetApplyButton, "Apply"), VCap(Lc2PresetUpdateButton, "Update"), VCap(Lc2PresetDeleteButton, "Delete")),
                VRow(Lc2PresetNameBox, VCap(Lc2PresetSaveButton, "Save as new"), VCap(Lc2SaveForCarButton, "Use for this car"), VCap(Lc2ClearForCarButton, "Clear for this car")),
                Lc2PresetHint,
                VRange("FOV (°)", Lc2FovSlider, Lc2FovValue, 30, 180), VDial("Gain", Lc2GainSlider, Lc2GainValue, 0, 1, 2),
                VDial("Ambient floor", Lc2FloorSlider, Lc2FloorValue, 0, 0.05, 0.3), VDial("Spread", Lc2SpreadSlider, Lc2SpreadValue, 1, 25, 60),
                VDial("Contrast", Lc2ContrastSlider, Lc2ContrastValue, 0, 1.8, 4), VDial("Surround", Lc2SurroundSlider, Lc2SurroundValue, 0, 0.5, 1),
                VDial("Bounce", Lc2BounceSlider, Lc2BounceValue, 0, 0.04, 0.3), VDial("Night response", Lc2NightSlider, Lc2NightValue, 0, 0.6, 1),
                VDial("Night darken", Lc2NightDarkenSlider, Lc2NightDarkenValue, 0, 0.6, 1), VDial("Saturation", Lc2SaturationSlider, Lc2SaturationValue, 0, 1.15, 2),
                VDial("Bar fan", Lc2BarFanSlider, Lc2BarFanValue, 0, 30, 90), VDial("Dark gate", Lc2DarkGateSlider, Lc2DarkGateValue, 0, 0, 0.5),
                VDial("Grayscale", Lc2GrayscaleSlider, Lc2GrayscaleValue, 0, 0, 1), VCap(Lc2AutoLearnCheck, "Auto-learn"), VCap(LightCast2ResetButton, "Reset"));

            // The glass layers share one host rect, so every layer fills it.
            foreach (var img in new[] { AfxShotImage, AfxMaskImage, PreviewImage, ScreenFrameImage, GlassFrameImage, GlassOverlayImage, GlassHeatImage, GlassFrameImageAuto, GlassAutoOverlayImage })
                img.Stretch = Stretch.Fill;
            // Only the heights of the two glass hosts are fixed. Every layer inside fills its
            // host, so each layer takes that height.
            GlassHost.Height = 240;
            GlassHostAuto.Height = 200;
            // GlassInput and GlassZoneCanvas are added after the three images, so they sit above
            // them, and the no-frame text comes last.
            VFill(GlassHost, GlassFrameImage, GlassOverlayImage, GlassHeatImage, GlassInput, GlassZoneCanvas,
                VSay(GlassNoFrame, "No frame yet — drive a moment, then press Freeze frame."));
            // The auto host has only the frame and its overlay, with no input canvas.
            VFill(GlassHostAuto, GlassFrameImageAuto, GlassAutoOverlayImage);
            // The auto mask is framed by its border.
            GlassHostAutoBorder.Child = GlassHostAuto;
            // The legend's text is fixed. Its visibility is switched together with the heat layer
            // below.
            GlassHeatLegend.Child = VText("Heat: brighter cells change more while driving.");
            // The status bar frames a single text block.
            AutoGlassStatusBar.Child = AutoGlassStatusText;
            // The Tag holds the freeze delay in seconds as text, matching the button's caption.
            GlassFreeze5Button.Tag = "5"; GlassFreeze10Button.Tag = "10";
            // The zone toolbar holds the six zone actions in one wrapping panel.
            VFill(GlassZoneToolbar, VCap(GlassZoneAddIncludeButton, "Add glass zone"), VCap(GlassZoneAddExcludeButton, "Add exclude zone"),
                VCap(GlassZoneFinishButton, "Finish zone"), VCap(GlassZoneIncludeRestButton, "Include the rest"), VCap(GlassZoneDeleteButton, "Delete zone"),
                VCap(GlassZoneClearButton, "Clear zones"));
            // The card runs from profile selection, through the manual and auto masks and the zone
            // tools, to the preview gain, the freeze and detect buttons, and the status line.
            GlassCard.Child = VCol(VHead("Glass response"), GlassCarLabel, AutoGlassStatusBar,
                VRow(GlassProfileGameCombo, GlassProfileCarCombo, GlassProfileNameCombo, VCap(GlassProfileDeleteButton, "Delete")),
                VRow(VCap(GlassLiveButton, "Edit the live car"), GlassProfileNameBox, VCap(GlassSaveButton, "Save"), VCap(GlassSaveAsButton, "Save as"), VCap(GlassOverwriteButton, "Overwrite")),
                VSay(GlassManualCaption, "Your mask (paint here)"), GlassHost, GlassHeatLegend, VSay(GlassAutoCaption, "Auto-detected mask"),
                GlassHostAutoBorder, GlassZoneToolbar,
                VSay(GlassZoneHint, "Left-click adds points; Finish closes the zone."),
                VDial("Preview gain", GlassBrightSlider, GlassBrightValue, 1, 2.2, 4),
                VRow(VCap(GlassFreezeButton, "Freeze frame"), VCap(GlassFreeze5Button, "Freeze in 5 s"), VCap(GlassFreeze10Button, "Freeze in 10 s"), GlassHeatButton,
                    VCap(GlassClearButton, "Clear"), VCap(GlassAutoDetectButton, "Auto-detect"), VCap(GlassUseAutoButton, "Use auto"), VCap(GlassBackToManualButton, "Back to manual")),
                GlassStatus);
            GlassBrightSlider.Value = 0.5; // the glass sync reads the slider as it stands: the centre gives the default gain
            // The heatmap button's caption starts as "off" to match the hidden heat layer below.
            GlassHeatButton.Content = "Heatmap: off";
            GlassHeatImage.Visibility = GlassHeatLegend.Visibility = Visibility.Collapsed; // the heat layer shows only while on
            // A shared GroupName makes these four radios mutually exclusive even though they sit
            // in different panels: AutoFxRadio is in Learning and the rest are in the other-modes
            // section.
            foreach (var r in new[] { AutoFxRadio, ClassicRadio, ImmersionRadio, LightCastRadio }) r.GroupName = "OutputMode";
            // Each radio sits directly above the card it selects. Light Cast 2 and the glass card
            // follow without radios of their own.
            VFill(SecLegacy, VHead("Other output modes"), VCap(ClassicRadio, "Classic"), ClassicCard, VCap(ImmersionRadio, "Immersion"), ImmersionCard,
                VCap(LightCastRadio, "Light Cast"), LightCastCard, LightCast2Card, GlassCard);

            // ---- Idle and cabin ----
            IdleSwatch.Width = IdleSwatch.Height = 20;
            // Each colour-source toggle shares a row with its tappable swatch and hex text. The
            // idle and cabin-sense dials follow.
            VFill(SecQuiet, VHead("Idle and cabin"), VCap(AfxCabinHueToggle, "Cabin hue"),
                VRow(VCap(AfxSrcDefaultToggle, "Default colour"), VTap(AfxDefaultSwatch, AfxDefaultHexText)),
                VRow(VCap(AfxSrcLearnedToggle, "Learned colour"), VTap(AfxLearnedSwatch, AfxLearnedHexText), VCap(AfxLearnedPickButton, "Pick"), VCap(AfxLearnedResumeButton, "Resume")),
                VRow(VCap(AfxSrcCustomToggle, "Custom colour"), VTap(AfxManualSwatch, AfxManualHexText), VCap(AfxManualPickButton, "Pick")), AfxSrcCarText,
                VDial("Idle brightness", AfxIdleBrightSlider, AfxIdleBrightValue, 0, 0.8, 2), VDial("Hue strength", AfxStrengthSlider, AfxStrengthValue, 0, 0.5, 1),
                VDial("Vibrance", AfxVibranceSlider, AfxVibranceValue, 1, 3, 5), InteriorLampPanel,
                VRow(VCap(IdleEnabledCheck, "Idle colour while paused"), IdleSwatch), VDial("Idle level", IdleBrightnessSlider, IdleBrightnessValue, 0, 0.3, 1),
                VCap(IdleTestButton, "Test"),
                VHead("Cabin sense"), VCap(CabinSenseEnableToggle, "Cabin sense"),
                VDial("Glow", CabinGlowSlider, CabinGlowValue, 0, 0, 1), VDial("World purity", CabinWorldPuritySlider, CabinWorldPurityValue, 0, 0, 1),
                VDial("Sensitivity", CabinSensitivitySlider, CabinSensitivityValue, 0, 0.5, 1),
                VRow(VCap(CabinRelearnButton, "Relearn"), VCap(CabinSenseResetButton, "Reset")));

            // ---- Flags and pit limiter: style combos list FlagStyle in enum order (index = style) ----
            var flags = new (FlagKind kind, SHToggleCheckbox on, Rectangle swatch, ComboBox style, Slider speed, TextBlock speedVal, SHButtonSecondary test)[]
            {
                (FlagKind.Yellow, FlagYellowEnable, FlagYellowSwatch, FlagYellowStyle, FlagYellowSpeed, FlagYellowSpeedValue, FlagYellowTestButton),
                (FlagKind.Blue, FlagBlueEnable, FlagBlueSwatch, FlagBlueStyle, FlagBlueSpeed, FlagBlueSpeedValue, FlagBlueTestButton),
                (FlagKind.Green, FlagGreenEnable, FlagGreenSwatch, FlagGreenStyle, FlagGreenSpeed, FlagGreenSpeedValue, FlagGreenTestButton),
                (FlagKind.White, FlagWhiteEnable, FlagWhiteSwatch, FlagWhiteStyle, FlagWhiteSpeed, FlagWhiteSpeedValue, FlagWhiteTestButton),
                (FlagKind.Orange, FlagOrangeEnable, FlagOrangeSwatch, FlagOrangeStyle, FlagOrangeSpeed, FlagOrangeSpeedValue, FlagOrangeTestButton),
                (FlagKind.Black, FlagBlackEnable, FlagBlackSwatch, FlagBlackStyle, FlagBlackSpeed, FlagBlackSpeedValue, FlagBlackTestButton),
                (FlagKind.Checkered, FlagCheckeredEnable, FlagCheckeredSwatch, FlagCheckeredStyle, FlagCheckeredSpeed, FlagCheckeredSpeedValue, FlagCheckeredTestButton),
            };
            // Every flag row goes into one column.
            var flagRows = VCol();
            // The loop takes the flags in the order the table lists them, so the rows appear
            // Yellow to Checkered.
            foreach (var f in flags)
            {
                // The swatch and the test button both carry the flag's enum name, for example
                // "Yellow", so a handler can tell which flag they belong to.
                f.swatch.Tag = f.test.Tag = f.kind.ToString();
                f.swatch.Width = f.swatch.Height = 20;
                // The flag's name is also used as its toggle caption. Speed runs from 0.5 to 8
                // with 2 at the slider's centre.
                VFill(flagRows, VRow(VCap(f.on, f.kind.ToString()), f.swatch, f.style, VDial("Speed", f.speed, f.speedVal, 0.5, 2, 8), VCap(f.test, "Test")));
            }
            // Test all and Reset come after the seven flag rows.
            VFill(flagRows, VRow(VCap(FlagsTestAllButton, "Test all"), VCap(FlagsResetButton, "Reset")));
            // The flag settings stay folded away in an expander.
            FlagsCustomizeExpander.Header = "Customise flags";
            FlagsCustomizeExpander.Content = flagRows;
            // The pit swatch matches the 20×20 flag swatches.
            PitLimiterSwatch.Width = PitLimiterSwatch.Height = 20;
            PitCustomizeExpander.Header = "Customise pit limiter";
            // The pit limiter row reuses the flag row layout, but its speed dial is centred on 4,
            // not 2.
            PitCustomizeExpander.Content = VCol(VRow(PitLimiterSwatch, PitLimiterStyle, VDial("Speed", PitLimiterSpeed, PitLimiterSpeedValue, 0.5, 4, 8), VCap(PitLimiterTestButton, "Test")),
                VDial("Brightness", PitLimiterBrightnessSlider, PitLimiterBrightnessValue, 0, 0.05, 1), VCap(PitLimiterResetButton, "Reset"));
            // Items are added rather than replaced, so every style combo gets one entry per
            // FlagStyle name in declaration order. Running this a second time would list each name
            // twice.
            foreach (var c in new[] { FlagYellowStyle, FlagBlueStyle, FlagGreenStyle, FlagWhiteStyle, FlagOrangeStyle, FlagBlackStyle, FlagCheckeredStyle, PitLimiterStyle })
                foreach (var s in Enum.GetNames(typeof(FlagStyle))) c.Items.Add(s);
            // The section opens with the master flag switch and shared brightness, then the
            // green-flash and pit switches. The per-flag details stay in the two expanders.
            VFill(SecFlags, VHead("Flags and pit limiter"), VCap(FlagsEnableToggle, "Flag lights"),
                VDial("Brightness", FlagBrightnessSlider, FlagBrightnessValue, 0, 0.05, 1), VCap(GreenFlashToggle, "Green flash at the start"),
                VDial("Green flash (s)", GreenFlashSecondsSlider, GreenFlashSecondsValue, 0.5, 2, 5), VCap(PitLimiterEnableToggle, "Pit limiter light"),
                FlagsCustomizeExpander, PitCustomizeExpander);

            // ---- Diagnostics, licence, updates, help ----
            VFill(SecDiag, VHead("Diagnostics"), StatusText, LiveDiagText, VSay(LiveDiagDesc, "Live figures from the light engine, refreshed while this page is open."));
            // A minimum width of 280 keeps a full key visible in the entry box.
            LicenceKeyBox.MinWidth = 280;
            // LicenceKeyEntry was made horizontal by Orient, so the box and Activate share a line.
            VFill(LicenceKeyEntry, LicenceKeyBox, VCap(LicenceActivateButton, "Activate"));
            // The reveal button keeps its own content; only Copy and Deactivate get captions here.
            VFill(LicenceThisPc, LicenceKeyText, VRow(LicenceRevealButton, VCap(LicenceCopyButton, "Copy"), VCap(LicenceDeactivateButton, "Deactivate on this PC")));
            // The licence section shows title and detail, the key entry and its result, this PC's
            // key, then the buy, lost-key and refresh actions and a footer.
            VFill(SecLicence, VHead("Licence"), LicenceTitleText, LicenceDetailText, LicenceKeyEntry, LicenceResultText, LicenceThisPc,
                VRow(VCap(LicenceBuyButton, "Buy"), VCap(LicenceLostButton, "Lost your key?"), VCap(LicenceRefreshButton, "Refresh")), LicenceFootText);
            // UpdatesDownloadButton keeps its own content; the other two buttons get fixed
            // captions.
            VFill(SecUpdates, VHead("Updates"), UpdatesTitleText, UpdatesDetailText,
                VRow(UpdatesDownloadButton, VCap(UpdatesPageButton, "Download page"), VCap(UpdatesCheckButton, "Check now")), ChangelogList);
            // The troubleshoot card pairs its explanation with the keep-control switch.
            TroubleshootCard.Child = VCol(VText("If another plug-in takes the lights over, BrilaZo can keep control of them."), VCap(KeepControlCheck, "Keep control of the lights"));
            // Help holds only the troubleshoot card.
            VFill(SecHelp, VHead("Help"), TroubleshootCard);

            // ---- Welcome overlay and tour ----
            foreach (var strip in new[] { WelcomeLedStrip, TourHorizonStrip })
            {
                // With one row, the strip lays its 12 swatches side by side.
                strip.Rows = 1;
                // The strip samples 12 evenly spaced positions, i / 12.0, giving 0, 0.083, …
                // 0.917. The position 1.0 is never sampled.
                for (int i = 0; i < 12; i++)
                {
                    // The three bytes returned become the swatch's fill.
                    TestPattern.ColorAt(i / 12.0, 0, out byte r, out byte g, out byte b);
                    // Each swatch is a new 6-high border with a 1-unit margin. The same loop runs
                    // once per strip, so both strips get identical colours.
                    strip.Children.Add(new Border { Height = 6, Margin = new Thickness(1), Background = new SolidColorBrush(Color.FromRgb(r, g, b)) });
                }
            }
            // The close ✕ shares the title row, and the two fork taps are the panel's main
            // choices.
            VFill(WelcomePanel, VCol(VRow(VHead("Welcome to BrilaZo"), VTap(WelcomeCloseButton, VText("✕"))), WelcomeLightsChip,
                WelcomeCarVal, VRow(VText("Watching:"), WelcomeWatchVal), WelcomeLedStrip,
                VRow(VTap(WelcomeForkNew, VText("New here: take the tour")), VTap(WelcomeForkReturning, VText("Been here before: go to the settings"))),
                VCap(WelcomeShowOnOpenCheck, "Show this when the page opens")));
            // Each tuple holds a pill border, its number-dot border, the number text, the label
            // text and the label.
            var pills = new[] { (TourPill1, TourPillDot1, TourPillNum1, TourPillText1, "Lights"), (TourPill2, TourPillDot2, TourPillNum2, TourPillText2, "Screen"),
                                (TourPill3, TourPillDot3, TourPillNum3, TourPillText3, "Look"), (TourPill4, TourPillDot4, TourPillNum4, TourPillText4, "Done") };
            var pillRow = VRow();
            // The index gives the step number. For example, i = 2 gives "3", which becomes both
            // the pill's Tag and the text in its dot.
            for (int i = 0; i < pills.Length; i++)
            {
                var p = pills[i];
                string step = (i + 1).ToString();
                p.Item1.Tag = step;
                p.Item2.Child = VSay(p.Item3, step);
                // Side padding keeps the number clear of its dot's edges.
                p.Item2.Padding = new Thickness(5, 0, 5, 0);
                // Each pill is a tappable row of its dot and label.
                VFill(pillRow, VTap(p.Item1, VRow(p.Item2, VSay(p.Item4, p.Item5))));
            }
            // The links get their text as runs and are placed later by wrapping each in a new
            // TextBlock.
            TourBackLink.Inlines.Add(new Run("Back"));
            TourWheelLink.Inlines.Add(new Run("Set a button"));
            // The binding control starts hidden, and its ActionName names the action it targets.
            TourWheelBinding.Visibility = Visibility.Collapsed;
            TourWheelBinding.ActionName = "BrilaZoPlugin.TogglePlugin";
            // Each Next button's Tag is the step it leads to. Step 1 leads to 2; Step 2 and the
            // placement block inside it lead to 3; Step 3 and the learning block inside it lead to
            // 4.
            TourStep1NextButton.Tag = "2"; TourStep2NextButton.Tag = "3"; TourPlaceNextButton.Tag = "3";
            TourStep3NextButton.Tag = "4"; TourLearnNextButton.Tag = "4";
            // The placement canvas in the tour is fixed at 200 high.
            TourPlaceCanvas.Height = 200;
            // Step 1 covers device detection, the sweep test, the plugin switch, the wheel-button
            // link and refresh, then Next.
            VFill(TourStep1, VCol(TourDevicesText, TourLedStrip, TourConnChip, VRow(VTap(TourSweepButton, VText("Sweep")), VTap(TourStopButton, VText("Stop"))),
                TourTestHint, VCap(EnableToggle, "BrilaZo on"), new TextBlock(TourWheelLink), TourWheelBinding, VCap(RefreshButton, "Refresh devices"),
                VTap(TourStep1NextButton, VText("Next"))));
            // The placement block is nested in Step 2 below, not shown as a step of its own.
            VFill(TourStepPlace, VCol(VRow(VTap(TourAutoAlignChip, VText("Auto-align")), VSay(TourPlaceChipNote, "Lines the bars up around you.")),
                TourPlaceState, TourPlaceCanvas, TourPlaceReadout, VTap(TourPlaceNextButton, VText("Next"))));
            // Step 2 includes TourStepPlace, so both its own Next and the placement Next are
            // visible together.
            VFill(TourStep2, VCol(TourScreensPanel, TourCaptureText, TourCaptureDiag, TourStepPlace, VTap(TourStep2NextButton, VText("Next"))));
            // The learning note is nested in Step 3 in the same way.
            VFill(TourStepLearn, VCol(VText("BrilaZo learns each car's colours while you drive."), VTap(TourLearnNextButton, VText("Next"))));
            // The tour's four sliders are plain 0..1 ranges, like the Basic surface's, not dials.
            VFill(TourStep3, VCol(VRange("Brightness", TourEssB, TourEssBValue, 0, 1), VRange("Richness", TourEssR, TourEssRValue, 0, 1),
                VRange("Sensitivity", TourEssS, TourEssSValue, 0, 1), VRange("Smoothing", TourEssM, TourEssMValue, 0, 1),
                TourPresetsPanel, TourPresetHint, TourStepLearn, VTap(TourStep3NextButton, VText("Next"))));
            // Step 4 is only the summary and Finish.
            VFill(TourStep4, VCol(TourSummaryText, VTap(TourFinishButton, VText("Finish"))));
            // All four steps start hidden, so nothing in the tour shows until a step is made
            // visible.
            foreach (var s in new[] { TourStep1, TourStep2, TourStep3, TourStep4 }) s.Visibility = Visibility.Collapsed;
            // The tour stacks its facts, the step pills, the back link and the colour strip above
            // the four step panels.
            VFill(TourPanel, VCol(VRow(TourFactLights, TourFactWatch), pillRow, new TextBlock(TourBackLink), TourHorizonStrip,
                VCol(TourStep1, TourStep2, TourStep3, TourStep4)));
            // The tour panel itself also starts hidden, leaving only the welcome panel inside the
            // overlay.
            TourPanel.Visibility = Visibility.Collapsed;
            // The overlay uses the same page background resource, so it covers what lies beneath
            // it.
            WelcomeOverlay.SetResourceReference(Panel.BackgroundProperty, "RafBg");
            // The overlay starts hidden, so the page opens on the settings unless it is shown
            // later.
            WelcomeOverlay.Visibility = Visibility.Collapsed;
            // A scroll viewer lets the welcome and tour panels scroll inside the overlay.
            VFill(WelcomeOverlay, new ScrollViewer { Content = VCol(WelcomePanel, TourPanel) });

            // ---- The control's content: header, banners, surfaces, close band, overlay on top ----
            foreach (var c in new[] { PresetCombo, DayPresetCombo, NightPresetCombo, CaptureSourceCombo, LcPresetCombo, Lc2PresetCombo,
                GlassProfileGameCombo, GlassProfileCarCombo, GlassProfileNameCombo }) c.MinWidth = 160;
            // A minimum width of 60 keeps short entry boxes from shrinking to nothing inside wrap
            // panels.
            foreach (var t in new[] { PresetNameBox, DayNightNightStartBox, DayNightDayStartBox, FovWidthBox, FovDistanceBox, FovAngleBox, FovRadiusBox,
                ScreenGroupNameBox, ScreenEditNameBox, NumX, NumY, NumW, NumH, LcPresetNameBox, Lc2PresetNameBox, GlassProfileNameBox }) t.MinWidth = 60;
            // A canvas with no background ignores clicks on its empty areas. A transparent fill
            // makes its whole area take mouse input.
            foreach (var c in new Canvas[] { ScreenZoneCanvas, ScreenRailCanvas, PhysicalCanvas, ZoneCanvas, GlassInput, GlassZoneCanvas }) c.Background = Brushes.Transparent;
            // The root grid has an 8-unit margin on all sides.
            var root = new Grid { Margin = new Thickness(8) };
            // Header, banners and close band take their natural height, and the surfaces get all
            // the remaining height.
            foreach (var h in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
                root.RowDefinitions.Add(new RowDefinition { Height = h });
            // The three banners share one stacked row.
            UIElement[] rows = { header, VCol(HealthBanner, CaptureRealignBanner, UpdateBanner), SurfaceHost, CloseBand };
            // Each element goes into the row that matches its index: 0 header, 1 banners, 2
            // surfaces, 3 close band.
            for (int i = 0; i < rows.Length; i++) { Grid.SetRow(rows[i], i); root.Children.Add(rows[i]); }
            // The overlay spans all four rows, so it covers the whole page.
            Grid.SetRowSpan(WelcomeOverlay, rows.Length);
            // It is added last, so it draws above everything else in the grid.
            root.Children.Add(WelcomeOverlay);
            // Replacing Content makes this grid the control's only visual child.
            Content = root;
        }

        /// <summary>A style resource for ApplyVisualLanguage, beside its brush tokens.</summary>
        private void SetTokenStyle(string key, Type target, params Setter[] setters)
        {
            // The style targets the given type but is stored under a string key, so it applies
            // only where that key is looked up, not to every element of that type.
            var style = new Style(target);
            foreach (var s in setters) style.Setters.Add(s);
            // Assigning through the indexer replaces any earlier resource with the same key
            // instead of throwing.
            Resources[key] = style;
        }

        // ---- plain layout helpers -------------------------------------------------

        private static StackPanel VCol(params UIElement[] items) => VFill(new StackPanel { Margin = new Thickness(0, 0, 0, 6) }, items);

        /// <summary>
        /// VFill gives every child of a row the same margin and vertical centring.
        /// </summary>
        private static WrapPanel VRow(params UIElement[] items) => VFill(new WrapPanel(), items);

        /// <summary>
        /// The panel is returned as its own type, so calls can nest inside each other and still
        /// hand back a StackPanel or WrapPanel.
        /// </summary>
        private static T VFill<T>(T panel, params UIElement[] items) where T : Panel
        {
            // Items are added in the order given, which is also the order they are laid out and
            // drawn.
            foreach (var i in items)
            {
                // Inside a WrapPanel this overwrites any margin the element already had. A VHead
                // placed in a row, for example, loses its 8-unit top margin.
                if (panel is WrapPanel && i is FrameworkElement fe) { fe.Margin = new Thickness(0, 2, 8, 2); fe.VerticalAlignment = VerticalAlignment.Center; }
                // WPF throws if the element already has a parent, so each element can be placed
                // through here only once.
                panel.Children.Add(i);
            }
            // The panel returned is the same one passed in.
            return panel;
        }

        /// <summary>
        /// Orient mutates the panels in place and returns nothing.
        /// </summary>
        private static void Orient(params StackPanel[] panels) { foreach (var p in panels) p.Orientation = Orientation.Horizontal; }

        /// <summary>
        /// Wrapping lets long text break across lines instead of widening its row.
        /// </summary>
        private static TextBlock VText(string text) => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };

        /// <summary>
        /// Headings get a larger, semi-bold font with more space above than below.
        /// </summary>
        private static TextBlock VHead(string text) => new TextBlock { Text = text, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) };

        /// <summary>
        /// VSay sets the text on an existing field and returns that same field, so it can be placed
        /// inline while code elsewhere keeps its reference.
        /// </summary>
        private static TextBlock VSay(TextBlock t, string text) { t.Text = text; return t; }

        /// <summary>
        /// The control itself is returned, so the caption can be set where the control is placed.
        /// </summary>
        private static T VCap<T>(T control, object content) where T : ContentControl { control.Content = content; return control; }

        /// <summary>A Border used as a button: a transparent fill so its whole area takes clicks.</summary>
        private static Border VTap(Border b, UIElement child)
        {
            // Any earlier child of the border is replaced.
            b.Child = child;
            // An existing background is kept; only a null one becomes transparent, since a null
            // background takes no clicks on its empty areas.
            if (b.Background == null) b.Background = Brushes.Transparent;
            // The padding is always overwritten, so every tap gets the same touch area.
            b.Padding = new Thickness(8, 3, 8, 3);
            // The hand cursor marks the border as clickable.
            b.Cursor = Cursors.Hand;
            return b;
        }

        /// <summary>A labelled slider with its value readout, spanning min..max.</summary>
        private static WrapPanel VRange(string label, Slider s, TextBlock value, double min, double max)
        {
            // Minimum is set before Maximum. A range above the slider's default maximum therefore
            // briefly raises Maximum to match Minimum, and the second line then sets the intended
            // value.
            s.Minimum = min;
            s.Maximum = max;
            // A fixed slider width and a fixed label width below line the sliders up in a column
            // across rows.
            s.Width = 220;
            SliderFeel.SetEnabled(s, true);
            // A click on the track moves the thumb to that point instead of stepping toward it.
            s.IsMoveToPointEnabled = true;
            var name = VText(label);
            name.Width = 150;
            // Each slider row reads label, slider, then readout.
            return VRow(name, s, value);
        }

        /// <summary>A 0..1 dial over the native span min..max of its setting, default at the centre.</summary>
        private static WrapPanel VDial(string label, Slider s, TextBlock value, double min, double def, double max)
        {
            // The native span is stored on the slider as three attached values, while the slider
            // itself always runs 0 to 1. For Gain (0, 1, 2), a reading of 0.5 stands for 1.
            Dial.SetMin(s, min);
            Dial.SetDef(s, def);
            Dial.SetMax(s, max);
            return VRange(label, s, value, 0, 1);
        }
    }
}
