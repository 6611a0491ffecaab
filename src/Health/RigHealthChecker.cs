/*
 * Works out, from a snapshot of SimHub's Ambient Lights state, capture probe, monitors, devices
 * and other plugins' layers, a list of driver-facing issues, each with a severity, title, detail
 * text and suggested actions. Evaluate runs the checks in a fixed order while the plugin is on,
 * and EvaluateWhileOff reports only leftover layers and a competing plugin. Both build the result
 * through the shared Issue, AddLeftovers, DescribeOthers and TakeControlActions helpers. A stored
 * capture fingerprint (built by Record, read back by FingerprintScreens and RestoreTargets) is
 * compared against the live capture to spot a changed setup. Evaluate only sets RecordFingerprint
 * on the result and leaves saving to its caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RendaTro.Interop;

namespace RendaTro.Health
{
    /// <summary>
    /// Turns SimHub's Ambient Lights state and the capture report into what the driver cares about:
    /// the capture has gone off, the screens it reads have moved or gone, the layout doesn't match the
    /// picture, light bars are offline, another plugin is driving the lights.
    ///
    /// Two kinds of answer come out of it:
    ///  - <see cref="Evaluate"/> — everything live, while the plugin is on.
    ///  - <see cref="EvaluateWhileOff"/> — leftover layers and another plugin driving the lights,
    ///    while BrilaZo is off.
    ///
    /// Pure — given the same inputs each time it gives the same answer.
    /// </summary>
    public static class RigHealthChecker
    {
        public const double MultiScreenAspect = 2.4;

        /// <summary>Gap between your screens as a fraction of their width. SimHub draws black into it.</summary>
        public const double MaxEmptyShare = 0.05;

        /// <summary>How different two three-screen pictures' aspects can be and still be the same setup.</summary>
        public const double AspectTolerance = 0.03;

        /// <summary>How long the capture can have delivered nothing before we raise it.</summary>
        public const double NoPictureSeconds = 6.0;

        /// <summary>How long after capture changes before the lights are expected to follow it.</summary>
        public const double CaptureSettleSeconds = 10.0;

        /// <summary>
        /// Retakes inside a minute that count as a fight rather than a one-off.
        /// </summary>
        public const int FightRetakesPerMinute = 3;

        /// <summary>Widest a single screen's aspect can be and still read as one screen (16:9 is 1.78).</summary>
        public const double SpanAspect = 3.65;

        /// <summary>
        /// Turn what's been measured into what the driver is shown.
        ///
        /// Ordered roughly as the driver experiences it: the link to SimHub first, then the capture,
        /// which is what the lights are built from, then the lights themselves, then contention.
        /// </summary>
        public static RigHealthResult Evaluate(RigHealthInputs i)
        {
            // Issues are appended in check order, so the list reads top to bottom in the order the
            // checks run.
            var r = new RigHealthResult();

            // Without the adapter, the result holds this one error plus any dashboard advice, and
            // returns before any capture, device or plugin check.
            if (!i.AdapterAvailable)
            {
                // Everything else is measured off SimHub's Ambient Lights, so there is nothing honest
                // to say beneath this.
                r.Issues.Add(Issue("simhub-missing", RigSeverity.Error,
                    "SimHub's Ambient Lights can't be reached",
                    "BrilaZo drives your lights through SimHub's Ambient Lights plugin. "
                        + (string.IsNullOrWhiteSpace(i.AdapterStatus) ? string.Empty : i.AdapterStatus)));

                // Dashboard advice is still reported.
                if (i.Dashboards != null) r.Issues.AddRange(i.Dashboards);

                // Returning here means RecordFingerprint stays false, so no fingerprint is taken
                // while SimHub can't be read.
                return r;
            }

            // A missing probe or monitor list becomes an empty default, so the checks below read
            // defaults instead of failing on null; Selection itself may still be null and is
            // tested with ?. below.
            var cap = i.Capture ?? new CaptureProbe();
            var sel = cap.Selection;
            var monitors = i.Monitors ?? new List<MonitorInfo>();
            var mainRow = MonitorLayout.MainRow(monitors.ToList());
            // The screens the capture actually resolved to; empty when there is no selection.
            var resolved = sel?.Resolved ?? new List<MonitorInfo>();

            // Has capture had a chance to settle since it last changed?
            bool quiet = i.SecondsSinceCaptureChange >= CaptureSettleSeconds;
            // Starts true and is cleared by every check that finds the capture untrustworthy. It
            // is read only by the fingerprint step, so a fingerprint is never recorded while any
            // of those checks has fired.
            bool captureLive = true;

            // 1. The capture has gone off — the most basic thing, because nothing else can work with it.
            if (!cap.OutputOn)
            {
                // Output off and capture off are exclusive branches, so at most one of these two
                // errors is raised.
                captureLive = false;
                r.Issues.Add(Issue("output-off", RigSeverity.Error,
                    "SimHub's Ambient Lights isn't running",
                    "Its output is switched off, so nothing captures the screen and nothing reaches the bars. Turn it on in SimHub → Ambient Lights."));
            }
            else if (!cap.ScreenCaptureOn)
            {
                captureLive = false;
                r.Issues.Add(Issue("capture-off", RigSeverity.Error,
                    "Screen capture is off in SimHub",
                    "Ambient Lights' Light mode is set to \"Effects only\", so the lights have no picture to follow.",
                    new RigAction("enable-capture", "Turn screen capture on")));
            }

            // 2. A screen we're capturing isn't there. Surround turning on or off is exactly this.
            bool screensGone = false;
            // Missing counts chosen screens that aren't attached; with none missing this whole
            // block is skipped.
            if (sel != null && sel.Missing > 0)
            {
                captureLive = false;

                // Names each missing screen with its size text, e.g. two gone screens become one
                // comma-separated list.
                var gone = sel.Chosen.Where(m => !m.Attached).ToList();
                string names = string.Join(", ", gone.Select(m => m.Name + " " + m.SizeText));
                // Built once and shared by all three wordings below, so every variant offers the
                // same fix buttons.
                var fix = FixActions(mainRow, resolved);

                // In "Specific" mode the detail text says SimHub falls back to the main screen, so
                // this wording is chosen before the resolved-count test.
                if (string.Equals(sel.Mode, "Specific", StringComparison.OrdinalIgnoreCase))
                {
                    r.Issues.Add(Issue("screens-missing", RigSeverity.Error,
                        "The screen the lights watch isn't connected",
                        "SimHub was set to capture " + names + ", which isn't connected now, so it has fallen back to your main screen. The lights may be following the wrong screen.",
                        fix));
                }
                else if (resolved.Count == 0)
                {
                    // Every one we were capturing is gone. There is no picture at all, so this is the
                    // "Surround came off" case — say so rather than "(none)".
                    screensGone = true;

                    // screensGone is set for this branch only; it later suppresses the no-picture
                    // error and the fingerprint comparison, both of which would only repeat this
                    // one.
                    r.Issues.Add(Issue("screens-missing", RigSeverity.Error,
                        "The screens the lights watch aren't connected",
                        "SimHub is set to capture " + Count(sel.Chosen.Count, "screen") + ", and none of them is connected now, so there is no picture. This is what turning NVIDIA Surround on or off does.",
                        fix));
                }
                else
                {
                    // Some chosen screens remain, so this is a Warning, not an Error. Example: 1
                    // of 3 gone gives the title "1 of the 3 screens the lights watch is missing".
                    r.Issues.Add(Issue("screens-missing", RigSeverity.Warning,
                        $"{gone.Count} of the {sel.Chosen.Count} screens the lights watch {(gone.Count == 1 ? "is" : "are")} missing",
                        "Not connected: " + names + ". The picture is built from the screens that are left, so the lights are aimed at the wrong part of it.",
                        fix));
                }
            }

            // 3. Capture is on but nothing is coming out of it.
            if (cap.OutputOn && cap.ScreenCaptureOn && !screensGone && quiet
                && i.SecondsWithoutPicture >= NoPictureSeconds)
            {
                // Needs both a settled capture and at least NoPictureSeconds without a frame, so a
                // momentary stall right after a change doesn't raise it.
                captureLive = false;
                r.Issues.Add(Issue("no-picture", RigSeverity.Error,
                    "No picture is coming from the screens",
                    $"SimHub's capture is running but hasn't delivered a frame for over {NoPictureSeconds:0} seconds. Check which screens are picked, and that the game is on them.",
                    new RigAction("open-screens", "Open the screen picker")));
            }

            // 4. The gap between the screens is black in the picture, and the lights end up aimed at
            //    it.
            if (resolved.Count >= 2)
            {
                // Only two or more screens can leave a gap. Example: a gap share of 0.06 meets
                // MaxEmptyShare (0.05) and raises the warning, while 0.04 stays silent.
                double gap = MonitorLayout.EmptyShare(resolved);
                if (gap >= MaxEmptyShare)
                {
                    captureLive = false;
                    // The percentage is the share times 100, rounded, so 0.06 is shown as "6%".
                    r.Issues.Add(Issue("picture-gaps", RigSeverity.Warning,
                        "Part of the captured picture is empty",
                        "The screens being captured (" + MonitorLayout.Describe(resolved)
                            + ") aren't one flush row, so SimHub " + $"fills {Math.Round(gap * 100):0}% of the picture with black and the lights lose their aim.",
                        FixActions(mainRow, resolved)));
                }
            }

            // 5. What it's looking at is one screen while the layout is Triple, or three screens while
            //    it isn't.
            double aspect = PictureAspect(cap, resolved);
            // Any missing screen makes the shape Unknown, so the mismatch check below stays silent
            // while screens are gone.
            var captured = ClassifyCapture(resolved, cap.FrameWidth, cap.FrameHeight, sel?.Missing ?? 0);
            // Anything but "Triple" counts as One, including a null or empty layout.
            var wanted = LayoutShape(i.Layout);

            // With no measurable aspect (0) or a capture changed less than CaptureSettleSeconds
            // ago there is nothing to compare yet, so the shape check is skipped.
            if (!(aspect > 0 && quiet))
            {
                // Nothing to compare until there is a picture.
            }
            else if ((captured == ScreenShape.One || captured == ScreenShape.Three)
                     && captured != wanted && !i.LayoutWillFollow
                     && !string.Equals(i.LayoutKeptFor, captured.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                // Only One and Three shapes are checked. LayoutWillFollow, or LayoutKeptFor
                // matching the shape's enum name ("One" or "Three", case-insensitive), silences a
                // mismatch the driver has already dealt with.
                if (captured == ScreenShape.One)
                {
                    captureLive = false;

                    var actions = new List<RigAction>();
                    // Offering the main row only makes sense when it has at least three screens
                    // and isn't already what is captured.
                    if (mainRow.Count >= 3 && !SameScreens(mainRow, resolved))
                        actions.Add(new RigAction("main-row", $"Capture my {mainRow.Count} main screens"));
                    actions.Add(new RigAction("layout-single", "Switch layout to Single"));

                    // Ratio shows the aspect against a height of 9, e.g. a single 16:9 capture
                    // reads "16:9 wide".
                    r.Issues.Add(Issue("shape-mismatch", RigSeverity.Warning,
                        "Your layout is Triple, but the lights watch one screen",
                        "The captured picture is " + Ratio(aspect) + " wide — one screen. With three screens, capture all three so each light follows its own part of the view.",
                        actions.ToArray()));
                }
                else
                {
                    captureLive = false;

                    // A blank layout is named "Single", matching how LayoutShape treats it.
                    // Example: three flush 1920×1080 screens give 5760/1080 = 5.33, shown as
                    // "48:9".
                    r.Issues.Add(Issue("shape-mismatch", RigSeverity.Warning,
                        "The lights watch three screens, but your layout is " + (string.IsNullOrEmpty(i.Layout) ? "Single" : i.Layout),
                        "The captured picture is " + Ratio(aspect) + " wide. Set the layout to Triple so the light directions and the screen map match your rig.",
                        new RigAction("layout-triple", "Switch layout to Triple")));
                }
            }

            // 6. The setup has moved since the lights were set up.
            var fpScreens = FingerprintScreens(i.Fingerprint);
            // Compares only when there is a stored fingerprint, a resolved capture, and the
            // screens haven't all gone, which is already reported above.
            if (fpScreens.Count > 0 && resolved.Count > 0 && !screensGone)
            {
                MonitorLayout.Bounds(fpScreens, out int fpL, out int fpT, out int fpW, out int fpH);
                MonitorLayout.Bounds(resolved, out int nowL, out int nowT, out int nowW, out int nowH);

                // Aspects fall to 0 when a height is 0, and shapeChanged then stays false rather
                // than dividing by zero.
                double fpAspect = fpH > 0 ? (double)fpW / fpH : 0;
                double nowAspect = nowH > 0 ? (double)nowW / nowH : 0;

                bool countChanged = fpScreens.Count != resolved.Count;
                // Relative aspect change. Example: stored 5760×1080 (5.33) against now 1920×1080
                // (1.78) gives |5.33 − 1.78| / 5.33 ≈ 0.67, far above AspectTolerance (0.03).
                bool shapeChanged = fpAspect > 0 && nowAspect > 0
                    && Math.Abs(fpAspect - nowAspect) / fpAspect > AspectTolerance;

                if (countChanged || shapeChanged)
                {
                    var actions = new List<RigAction>();
                    // Restore is offered only when every stored screen is connected at exactly the
                    // same rectangle and the capture isn't already those screens.
                    if (CanRestore(fpScreens, monitors) && !SameBounds(fpScreens, resolved))
                        actions.Add(new RigAction("restore-screens", "Go back to those screens"));
                    actions.Add(new RigAction("accept-screens", "Keep the new setup"));
                    actions.Add(new RigAction("open-screens", "Open the screen picker"));

                    // The stored and current sizes here are the width and height
                    // MonitorLayout.Bounds reports for each set.
                    r.Issues.Add(Issue("screens-changed", RigSeverity.Warning,
                        "Your screen setup changed since the lights were set up",
                        $"Set up on {Count(fpScreens.Count, "screen")} ({MonitorLayout.Describe(fpScreens)}, {fpW}×{fpH}). "
                            + $"Now: {Count(resolved.Count, "screen")} ({MonitorLayout.Describe(resolved)}, {nowW}×{nowH}). "
                            + "The lights follow the picture, so they may now be aimed at the wrong screens.",
                        actions.ToArray()));

                    captureLive = false;
                }
                else if (captureLive && quiet && !SameBounds(fpScreens, resolved))
                {
                    // Nothing moved, just the arrangement. Quietly write the new one down.
                    r.RecordFingerprint = true;
                }
            }
            else if (fpScreens.Count == 0 && captureLive && quiet && resolved.Count > 0 && cap.FrameWidth > 0
                     && r.Issues.Count == 0)
            {
                // First time we're seeing a good capture. Remember it — quietly, and on a steady
                // screen, so it can't be remembered off a half-switched one.
                r.RecordFingerprint = true;
            }

            // 7. The bars themselves: any SimHub reports as not connected.
            if (i.Devices != null)
            {
                // Null Devices means the devices weren't measured and this check is skipped; an
                // empty list means none are set up, which is an error.
                if (i.Devices.Count == 0)
                {
                    r.Issues.Add(Issue("no-lights", RigSeverity.Error,
                        "No light bars found",
                        "SimHub's Ambient Lights has no devices set up, so there is nothing to drive. Add your lights in SimHub → Ambient Lights → Devices."));
                }
                else
                {
                    // Offline bars are named by Name, falling back to DeviceId when the name is
                    // blank.
                    var offline = i.Devices.Where(d => !d.Connected).ToList();
                    if (offline.Count > 0)
                    {
                        string which = string.Join(", ", offline.Select(d =>
                            string.IsNullOrWhiteSpace(d.Name) ? d.DeviceId : d.Name));
                        // All offline is an Error; only some offline is Info, with the advice
                        // depending on AutoRefit.
                        bool all = offline.Count == i.Devices.Count;

                        r.Issues.Add(Issue("lights-offline", all ? RigSeverity.Error : RigSeverity.Info,
                            all ? "None of your light bars is connected"
                                : Count(offline.Count, "light bar") + " offline",
                            which + (offline.Count == 1 ? " isn't" : " aren't") + " connected. "
                                + (all ? "Check they're powered and paired in SimHub → Ambient Lights."
                                       : (i.AutoRefit
                                            ? "The others are spread across the whole view until it's back."
                                            : "Its part of the view stays dark until it's back."))));
                    }
                }
            }

            // A null probe or null layer list becomes empty. allOthers keeps stopped layers for
            // the leftover and covering checks, while others keeps only running ones.
            var allOthers = (i.OtherOutputs != null ? i.OtherOutputs.Layers : null) ?? new List<OtherOutputLayer>();
            var others = allOthers.Where(o => o.Running).ToList();

            // 8. Something else has got or kept the lights while BrilaZo is on.
            if (i.KeepControl && i.RecentRetakes >= FightRetakesPerMinute)
            {
                // Raised once retakes reach FightRetakesPerMinute (3) while KeepControl is on.
                // Being an if/else, a fight replaces the plain "other plugin" issue rather than
                // adding to it.
                r.Issues.Add(Issue("control-fight", RigSeverity.Error,
                    "Another plugin keeps taking the lights back",
                    $"BrilaZo had to take the lights back {i.RecentRetakes} times in the last minute"
                        + (others.Count > 0 ? ", from " + DescribeOthers(others) : string.Empty)
                        + ". Two plugins can't share SimHub's Ambient Lights. Turn the other one off in SimHub → Add/remove features → Additional plugins, then restart SimHub.",
                    new RigAction("stop-keeping", "Stop taking them back")));
            }
            else if (others.Count > 0)
            {
                // Offers both take-control buttons unless control is already being kept, in which
                // case only "Take control" appears.
                r.Issues.Add(Issue("other-plugin", RigSeverity.Error,
                    "Another plugin is also driving your ambient lights",
                    Cap(DescribeOthers(others)) + (others.Count == 1 ? " is" : " are")
                        + " running in SimHub's Ambient Lights next to BrilaZo. It can cover or tint what your lights show, or take them back. Take control pauses it while BrilaZo runs; it comes back when you switch BrilaZo off. To end it for good, turn that plugin off in SimHub → Add/remove features → Additional plugins.",
                    TakeControlActions(i.KeepControl)));
            }

            // What other plugins left behind when they stopped.
            AddLeftovers(r, allOthers);

            // A non-empty Routing is itself the opening sentence of the detail. Lost control
            // outranks being covered, so at most one of these two issues is raised.
            if (!string.IsNullOrEmpty(i.Routing))
            {
                r.Issues.Add(Issue("output-lost", RigSeverity.Error,
                    "BrilaZo lost control of the lights",
                    i.Routing + " Something else — SimHub's own effects editor, a profile switch or another plugin — changed it.",
                    new RigAction("retake", "Take the lights back")));
            }
            else if (i.Covering != null && i.Covering.Count > 0)
            {
                // Layers another plugin owns are already reported above; name only the rest.
                var covering = i.Covering
                    .Where(c => allOthers.All(o => !string.Equals(o.Name, c, StringComparison.Ordinal)))
                    .ToList();

                // Covering names that exactly match any other plugin's layer (ordinal, running or
                // not) are dropped, because those were reported under the other-plugin or leftover
                // issues.
                if (covering.Count > 0)
                {
                    r.Issues.Add(Issue("output-covered", RigSeverity.Warning,
                        "Another effect is drawn on top of the lights",
                        "In SimHub's Ambient Lights effects, " + string.Join(", ", covering.Select(c => "\"" + c + "\""))
                            + (covering.Count == 1 ? " sits" : " sit")
                            + " above BrilaZo and can hide or tint what the bars show.",
                        new RigAction("on-top", "Put BrilaZo on top")));
                }
            }

            // 9. A game screen's arrangement changed in Windows.
            if (i.ScreenLayout != null && i.ScreenLayout.Count > 0)
            {
                // The ScreenLayout messages are joined with single spaces ahead of the fixed
                // advice.
                r.Issues.Add(Issue("screen-layout", RigSeverity.Warning,
                    "Your game screens changed in Windows",
                    string.Join(" ", i.ScreenLayout) + " The light bars read the screens left to right, so they can be wrong too. Fix it in Windows' display settings, or press \"This layout is right\" on the Dashboards page."));
            }

            // 10. Dashboard advice.
            if (i.Dashboards != null) r.Issues.AddRange(i.Dashboards);

            // RecordFingerprint is only a flag on the result; nothing here saves a fingerprint.
            return r;
        }

        /// <summary>
        /// What this says while BrilaZo is switched OFF: only the leftovers and another plugin
        /// driving the lights.
        /// </summary>
        public static RigHealthResult EvaluateWhileOff(OtherOutputsProbe probe, bool canSwitchOn)
        {
            var r = new RigHealthResult();

            // A null probe or null layer list is treated as no layers at all.
            var layers = probe != null ? probe.Layers : null;
            if (layers == null) layers = new List<OtherOutputLayer>();

            // Leftovers are added first so the plugin issue can be put in front of them.
            AddLeftovers(r, layers);

            var others = layers.Where(o => o.Running).ToList();
            // The short-circuit keeps probe from being read when it is null, since a null probe
            // leaves others empty. A running plugin routed to no segments isn't driving the lights
            // and raises nothing.
            if (others.Count == 0 || probe.SegmentsRoutedElsewhere == 0) return r;

            // Inserted at index 0 so it heads the list ahead of any leftover warning. Without
            // canSwitchOn it carries no actions.
            r.Issues.Insert(0, Issue("other-plugin-owns", RigSeverity.Error,
                "Another plugin is running your ambient lights",
                "SimHub's Ambient Lights are being driven by " + DescribeOthers(others)
                    + ". BrilaZo is off, so your lights show that plugin, not this one. "
                    + (canSwitchOn
                        ? "Take control switches BrilaZo on and pauses the other plugin's lighting. "
                        : "BrilaZo can't switch on right now (see Licence). ")
                    + "To end it for good, turn the other plugin off in SimHub → Add/remove features → Additional plugins.",
                canSwitchOn ? TakeControlActions(false) : new RigAction[0]));

            return r;
        }

        /// <summary>
        /// Layers that are no longer running — what a plugin left behind when it stopped.
        ///
        /// They can't light anything, but each one can cover or tint the bars, and switching it off is
        /// safe.
        /// </summary>
        private static void AddLeftovers(RigHealthResult r, IEnumerable<OtherOutputLayer> layers)
        {
            // Every stopped layer goes into one shared issue whose wording switches between
            // singular and plural.
            var leftovers = layers.Where(o => !o.Running).ToList();
            if (leftovers.Count == 0) return;

            bool one = leftovers.Count == 1;

            r.Issues.Add(Issue("leftover-layers", RigSeverity.Warning,
                one ? "A leftover lighting layer is still switched on" : "Leftover lighting layers are still switched on",
                Cap(DescribeOthers(leftovers)) + (one ? " was" : " were")
                    + " left in SimHub's Ambient Lights by a plugin that isn't running any more. "
                    + (one ? "It" : "They") + " can't light anything, but can cover your lights. "
                    + "Switching " + (one ? "it" : "them") + " off is safe; you can switch "
                    + (one ? "it" : "them") + " back on in SimHub's effects editor.",
                new RigAction("clear-leftovers", one ? "Switch it off" : "Switch them off")));
        }

        private static RigAction[] TakeControlActions(bool keeping)
        {
            // When control is already being kept, "Take control and keep it" would be redundant,
            // so only the plain action is returned.
            return keeping
                ? new[] { new RigAction("take-control", "Take control") }
                : new[] { new RigAction("take-control", "Take control"),
                          new RigAction("keep-control", "Take control and keep it") };
        }

        private static string DescribeOthers(IEnumerable<OtherOutputLayer> layers)
        {
            // Layers are grouped by name and source together. Example: two layers named "Glow"
            // from source "Glow" give "\"Glow\" ×2", while name "Rain" from source "Weather" gives
            // "\"Rain\" (from Weather)".
            return string.Join(", ", layers.GroupBy(l => Tuple.Create(l.Name, l.Source)).Select(g =>
            {
                string n = g.Count() > 1 ? $" ×{g.Count()}" : string.Empty;
                return string.Equals(g.Key.Item1, g.Key.Item2, StringComparison.OrdinalIgnoreCase)
                    ? "\"" + g.Key.Item1 + "\"" + n
                    : "\"" + g.Key.Item1 + "\"" + n + " (from " + g.Key.Item2 + ")";
            }));
        }

        /// <summary>
        /// Upper-cases only the first character with the invariant culture; null or empty input
        /// comes back unchanged.
        /// </summary>
        private static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        // ── The fingerprint ─────────────────────────────────────────────────────────────

        /// <summary>
        /// A fingerprint from what the capture resolved, ordered by X.
        /// </summary>
        public static CaptureFingerprint Record(IEnumerable<MonitorInfo> resolved, int frameW, int frameH)
        {
            // The timestamp is taken from the UTC clock here, so two calls with the same screens
            // differ in SavedTicks.
            var fp = new CaptureFingerprint
            {
                FrameWidth = frameW,
                FrameHeight = frameH,
                SavedTicks = DateTime.UtcNow.Ticks
            };

            // A null resolved list gives a fingerprint with no monitors. Sorting by X stores the
            // screens left to right regardless of input order.
            foreach (var m in (resolved ?? Enumerable.Empty<MonitorInfo>()).OrderBy(m => m.X))
                fp.Monitors.Add(new CaptureMonitorRecord
                {
                    Name = m.Name,
                    DeviceName = m.Key,
                    Position = m.Position,
                    X = m.X, Y = m.Y, Width = m.Width, Height = m.Height
                });

            return fp;
        }

        /// <summary>
        /// The connected monitors that match a remembered arrangement, in its order.
        /// Screens of it that aren't connected are left out.
        /// </summary>
        public static List<MonitorInfo> RestoreTargets(CaptureFingerprint fp, IEnumerable<MonitorInfo> monitors)
        {
            var live = monitors != null ? monitors.ToList() : new List<MonitorInfo>();
            // Each stored screen is matched to the first live monitor with exactly the same X, Y,
            // width and height. Unmatched ones are dropped, so the list can be shorter than the
            // fingerprint.
            return FingerprintScreens(fp)
                .Select(f => live.FirstOrDefault(m =>
                    m.X == f.X && m.Y == f.Y && m.Width == f.Width && m.Height == f.Height))
                .Where(m => m != null)
                .ToList();
        }

        public static List<MonitorInfo> FingerprintScreens(CaptureFingerprint fp)
        {
            // Null entries and screens with zero width or height are skipped. A null fingerprint
            // or monitor list yields an empty list, which Evaluate reads as no stored setup.
            return (fp?.Monitors?.Where(m => m != null && m.Width > 0 && m.Height > 0)
                .Select(m => new MonitorInfo
                {
                    Name = m.Name,
                    Key = m.DeviceName,
                    Position = m.Position,
                    X = m.X, Y = m.Y, Width = m.Width, Height = m.Height
                }).ToList()) ?? new List<MonitorInfo>();
        }

        private static bool CanRestore(List<MonitorInfo> fpScreens, IReadOnlyList<MonitorInfo> monitors)
        {
            // Requires an exact rectangle match for every stored screen; an empty list would pass,
            // but Evaluate only calls this with at least one screen.
            return fpScreens.All(f => monitors.Any(m =>
                m.X == f.X && m.Y == f.Y && m.Width == f.Width && m.Height == f.Height));
        }

        private static bool SameBounds(IEnumerable<MonitorInfo> a, IEnumerable<MonitorInfo> b)
        {
            // Order-insensitive key from sorted rectangles, e.g. "0,0,1920,1080;1920,0,1920,1080".
            // Names are ignored, so different screens at the same rectangles compare equal and
            // duplicates must match in count.
            string Key(IEnumerable<MonitorInfo> s) => string.Join(";",
                s.OrderBy(m => m.X).ThenBy(m => m.Y)
                    .Select(m => $"{m.X},{m.Y},{m.Width},{m.Height}"));
            return Key(a) == Key(b);
        }

        private static bool SameScreens(IEnumerable<MonitorInfo> a, IEnumerable<MonitorInfo> b)
        {
            // Screens are compared by rectangle only, through SameBounds.
            return SameBounds(a, b);
        }

        /// <summary>
        /// "Capture my main screens" when the main row isn't what's being captured, then always the
        /// screen picker.
        /// </summary>
        private static RigAction[] FixActions(List<MonitorInfo> mainRow, List<MonitorInfo> resolved)
        {
            var actions = new List<RigAction>();

            // An empty main row offers no main-row action. Otherwise the label is singular for one
            // screen and counted for more, e.g. "Capture my 3 main screens".
            if (mainRow.Count > 0 && !SameScreens(mainRow, resolved))
                actions.Add(new RigAction("main-row",
                    mainRow.Count == 1 ? "Capture my main screen" : $"Capture my {mainRow.Count} main screens"));

            // The screen picker is always the last action, so every fix list has at least one
            // button.
            actions.Add(new RigAction("open-screens", "Open the screen picker"));
            return actions.ToArray();
        }

        /// <summary>
        /// What the capture is a picture OF.
        /// </summary>
        public static ScreenShape ClassifyCapture(IReadOnlyList<MonitorInfo> resolved, int frameW, int frameH, int missing)
        {
            // Without resolved screens or a positive frame size the shape can't be judged.
            if (resolved == null || resolved.Count == 0 || frameW <= 0 || frameH <= 0) return ScreenShape.Unknown;

            // Only when ALL of what we asked for is there. With one missing that isn't the setup we
            // think it is.
            if (missing > 0) return ScreenShape.Unknown;

            MonitorLayout.Bounds(resolved, out _, out _, out int w, out int h);
            // A zero-sized bounding area also gives Unknown, which avoids dividing by zero below.
            if (w <= 0 || h <= 0) return ScreenShape.Unknown;

            double frame = (double)frameW / frameH;
            // Example: a 1920×1080 frame (1.78) against a 5760×1080 span (5.33) gives a frame/span
            // ratio of 0.33, off by 0.67. That is far over AspectTolerance, so the shape is
            // Unknown until a matching frame arrives.
            double span = (double)w / h;

            // A picture whose shape doesn't match the screens it's a picture OF is a stale frame of a
            // setting change, not the capture.
            if (Math.Abs(frame / span - 1) > AspectTolerance) return ScreenShape.Unknown;

            // Once the frame agrees with the screens, the shape is judged from the screens'
            // arrangement alone.
            return ClassifyScreens(resolved);
        }

        /// <summary>The number of screens a picture is a picture OF, from their arrangement.</summary>
        public static ScreenShape ClassifyScreens(IReadOnlyList<MonitorInfo> screens)
        {
            if (screens == null || screens.Count == 0) return ScreenShape.Unknown;

            MonitorLayout.Bounds(screens, out _, out _, out int w, out int h);
            if (w <= 0 || h <= 0) return ScreenShape.Unknown;

            double span = (double)w / h;

            // One screen of 5760×1080 has a span of 5.33, at least SpanAspect (3.65), so it counts
            // as Three. A 2560×1080 screen at 2.37 stays One.
            if (screens.Count == 1)
                return span >= SpanAspect ? ScreenShape.Three : ScreenShape.One;

            // More than one screen, and they have to be one flush row to be one picture.
            if (screens.Count == 3 && MonitorLayout.EmptyShare(screens) < MaxEmptyShare)
                return ScreenShape.Three;

            // Two screens, four or more, or three with a gap of MaxEmptyShare or more all count as
            // Other, which Evaluate never flags as a mismatch.
            return ScreenShape.Other;
        }

        /// <summary>What the layout setting says the capture ought to be a picture of.</summary>
        public static ScreenShape LayoutShape(string layout)
        {
            return string.Equals(layout, "Triple", StringComparison.OrdinalIgnoreCase)
                ? ScreenShape.Three : ScreenShape.One;
        }

        private static double PictureAspect(CaptureProbe cap, List<MonitorInfo> resolved)
        {
            // The real frame size wins. Example: 5760×1080 gives 5.33.
            if (cap.FrameWidth > 0 && cap.FrameHeight > 0)
                return (double)cap.FrameWidth / cap.FrameHeight;

            // With no frame yet, the aspect comes from the resolved screens' bounds; with no
            // height it is 0, which makes Evaluate skip the shape check.
            MonitorLayout.Bounds(resolved, out _, out _, out int w, out int h);
            return h > 0 ? (double)w / h : 0;
        }

        /// <summary>"2.4:9" — a capture's aspect, written against a height of 9.</summary>
        private static string Ratio(double aspect)
        {
            // Scaled to a height of 9, with at most one decimal and invariant culture. Example:
            // 5.333 × 9 = 48 gives "48:9", and 2.37 × 9 = 21.33 gives "21.3:9".
            return (aspect * 9).ToString("0.#", CultureInfo.InvariantCulture) + ":9";
        }

        /// <summary>
        /// Adds "s" for every count but 1, including 0. Example: Count(3, "light bar") gives "3
        /// light bars".
        /// </summary>
        private static string Count(int n, string noun) => n + " " + noun + (n == 1 ? string.Empty : "s");

        private static RigIssue Issue(string id, RigSeverity sev, string title, string detail,
            params RigAction[] actions)
        {
            var issue = new RigIssue { Id = id, Severity = sev, Title = title, Detail = detail };
            // Actions are added only when the array isn't null, which guards a call passing null
            // explicitly to the params array.
            if (actions != null) issue.Actions.AddRange(actions);
            return issue;
        }
    }
}
