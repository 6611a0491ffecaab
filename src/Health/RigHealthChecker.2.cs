using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RendaTro.Interop;

namespace RendaTro.Health
{
    // Read-only health checks over things the pipeline already has.
    //
    // The aspect rule compares the capture shape with the rig's layout: a mismatch means the
    // lights are aimed at the wrong screens while every light still gets a colour.
    public static class RigHealthChecker
    {
        // A picture 24:9 wide is several screens in a row; 16:9 , 16:10 and 21:9 are one
        // widescreen. At 2.4 no legitimate single-monitor aspect is mistaken for a row —
        // the smallest of them, 16:10, is 1.6.
        public const double MultiScreenAspect = 2.4;

        // SimHub's source image is black wherever no monitor is assigned.
        public const double MaxEmptyShare = 0.05;

        public const double AspectTolerance = 0.03;

        public const double NoPictureSeconds       = 6.0;

        // How long the captured screens must have stayed put before the aspect rule and the
        // fingerprint record are trusted.
        public const double CaptureSettleSeconds   = 10.0;

        public static RigHealthResult Evaluate(RigHealthInputs i)
        {
            var r = new RigHealthResult();

            if (!i.AdapterAvailable)
            {
                r.Issues.Add(Issue("simhub-missing", RigSeverity.Error,
                    "SimHub's Ambient Lights can't be reached",
                    "BrilaZo drives your lights through SimHub's Ambient Lights plugin. "
                    + (string.IsNullOrWhiteSpace(i.AdapterStatus) ? "" : i.AdapterStatus)));
                return r;  // every other check reads adapter state that doesn't exist
            }

            // A missing probe is treated as an empty one.
            var cap      = i.Capture ?? new CaptureProbe();
            var sel      = cap.Selection;
            var monitors = i.Monitors ?? new List<MonitorInfo>();
            var mainRow  = MonitorLayout.MainRow(monitors.ToList());
            var resolved = sel?.Resolved ?? new List<MonitorInfo>();

            bool settled = i.SecondsSinceCaptureChange >= CaptureSettleSeconds;

            // Whether the lights are being driven by a sound picture; a fingerprint is only
            // recorded while this holds.
            bool driven = true;

            if (!cap.OutputOn)
            {
                driven = false;
                r.Issues.Add(Issue("output-off", RigSeverity.Error,
                    "SimHub's Ambient Lights isn't running",
                    "Its output is switched off, so nothing captures the screen and nothing reaches the bars. "
                    + "Turn it on in SimHub → Ambient Lights."));
            }
            else if (!cap.ScreenCaptureOn)
            {
                driven = false;
                r.Issues.Add(Issue("capture-off", RigSeverity.Error,
                    "Screen capture is off in SimHub",
                    "Ambient Lights' Light mode is set to \"Effects only\", so the lights have no picture to follow.",
                    new RigAction("enable-capture", "Turn screen capture on")));
            }

            // Any chosen screen that is missing is flagged.
            bool nothingCaptured = false;
            if (sel != null && sel.Missing > 0)
            {
                driven = false;
                var missing = sel.Chosen.Where(m => !m.Attached).ToList();
                var missingText = string.Join(", ", missing.Select(m => $"{m.Name} {m.SizeText}"));
                var fix = FixActions(mainRow, resolved);

                if (string.Equals(sel.Mode, "Specific", StringComparison.OrdinalIgnoreCase))
                {
                    r.Issues.Add(Issue("screens-missing", RigSeverity.Error,
                        "The screen the lights watch isn't connected",
                        $"SimHub was set to capture {missingText}, which isn't connected now, so it has fallen back to "
                        + "your main screen. The lights may be following the wrong screen.",
                        fix));
                }
                else if (resolved.Count == 0)
                {
                    // None of the chosen screens exists, so nothing is captured at all.
                    nothingCaptured = true;
                    r.Issues.Add(Issue("screens-missing", RigSeverity.Error,
                        "The screens the lights watch aren't connected",
                        $"SimHub is set to capture {Count(sel.Chosen.Count, "screen")}, and none of them is "
                        + "connected now, so there is no picture. This is what turning NVIDIA Surround on or off does.",
                        fix));
                }
                else
                {
                    r.Issues.Add(Issue("screens-missing", RigSeverity.Warning,
                        $"{missing.Count} of the {sel.Chosen.Count} screens the lights watch {(missing.Count == 1 ? "is" : "are")} missing",
                        $"Not connected: {missingText}. The picture is built from the screens that are left, so the "
                        + "lights are aimed at the wrong part of it.",
                        fix));
                }
            }

            // Capture is on and settled, yet no frame has arrived for a while.
            if (cap.OutputOn && cap.ScreenCaptureOn && !nothingCaptured && settled
                && i.SecondsWithoutPicture >= NoPictureSeconds)
            {
                driven = false;
                r.Issues.Add(Issue("no-picture", RigSeverity.Error,
                    "No picture is coming from the screens",
                    $"SimHub's capture is running but hasn't delivered a frame for over {NoPictureSeconds:0} seconds. "
                    + "Check which screens are picked, and that the game is on them.",
                    new RigAction("open-screens", "Open the screen picker")));
            }

            // Several captured screens that don't form one flush row leave black areas in the picture.
            if (resolved.Count >= 2)
            {
                double emptyShare = MonitorLayout.EmptyShare(resolved);
                if (emptyShare >= MaxEmptyShare)
                {
                    driven = false;
                    r.Issues.Add(Issue("picture-gaps", RigSeverity.Warning,
                        "Part of the captured picture is empty",
                        $"The screens being captured ({MonitorLayout.Describe(resolved)}) aren't one flush row, so SimHub "
                        + $"fills {Math.Round(emptyShare * 100)}% of the picture with black and the lights lose their aim.",
                        FixActions(mainRow, resolved)));
                }
            }

            // The aspect rule: the captured shape against the rig's layout, once the capture
            // has settled.
            double aspect = PictureAspect(cap, resolved);
            if (aspect > 0 && settled)
            {
                bool captureIsWide = string.Equals(i.Layout, "Triple", StringComparison.OrdinalIgnoreCase);
                bool captureIsOne  = string.IsNullOrEmpty(i.Layout) || string.Equals(i.Layout, "Single", StringComparison.OrdinalIgnoreCase);

                if (captureIsWide && aspect < MultiScreenAspect)
                {
                    driven = false;
                    var fix = new List<RigAction>();
                    if (mainRow.Count >= 3 && !SameScreens(mainRow, resolved))
                        fix.Add(new RigAction("main-row", $"Capture my {mainRow.Count} main screens"));
                    fix.Add(new RigAction("layout-single", "Switch layout to Single"));

                    r.Issues.Add(Issue("shape-mismatch", RigSeverity.Warning,
                        "Your layout is Triple, but the lights watch one screen",
                        $"The captured picture is {Ratio(aspect)} wide — one screen. With three screens, "
                        + "capture all three so each light follows its own part of the view.",
                        fix.ToArray()));
                }
                else if (captureIsOne && aspect >= MultiScreenAspect)
                {
                    driven = false;
                    r.Issues.Add(Issue("shape-mismatch", RigSeverity.Warning,
                        "The lights watch several screens, but your layout is Single",
                        $"The captured picture is {Ratio(aspect)} wide. Set the layout to Triple so the "
                        + "light directions and the screen map match your rig.",
                        new RigAction("layout-triple", "Switch layout to Triple")));
                }
            }

            // Comparison against the setup the lights were set up on: a different screen count
            // or a different picture aspect is reported as a changed setup.
            var fpScreens = FingerprintScreens(i.Fingerprint);
            if (fpScreens.Count > 0 && resolved.Count > 0 && !nothingCaptured)
            {
                MonitorLayout.Bounds(fpScreens, out int fpMinX, out int fpMinY, out int fpW, out int fpH);
                MonitorLayout.Bounds(resolved,  out int capMinX, out int capMinY, out int capW, out int capH);

                double fpAspect  = fpH  > 0 ? (double)fpW  / fpH  : 0;
                double capAspect = capH > 0 ? (double)capW / capH : 0;

                bool countDiffers  = fpScreens.Count != resolved.Count;
                bool aspectDiffers = fpAspect > 0 && capAspect > 0
                    && Math.Abs(fpAspect - capAspect) / fpAspect > AspectTolerance;

                if (countDiffers || aspectDiffers)
                {
                    var fix = new List<RigAction>();
                    if (CanRestore(fpScreens, monitors) && !SameBounds(fpScreens, resolved))
                        fix.Add(new RigAction("restore-screens", "Go back to those screens"));
                    fix.Add(new RigAction("accept-screens", "Keep the new setup"));
                    fix.Add(new RigAction("open-screens", "Open the screen picker"));

                    r.Issues.Add(Issue("screens-changed", RigSeverity.Warning,
                        "Your screen setup changed since the lights were set up",
                        $"Set up on {Count(fpScreens.Count, "screen")} ({MonitorLayout.Describe(fpScreens)}, {fpW}×{fpH}). "
                        + $"Now: {Count(resolved.Count, "screen")} ({MonitorLayout.Describe(resolved)}, {capW}×{capH}). "
                        + "The lights follow the picture, so they may now be aimed at the wrong screens.",
                        fix.ToArray()));

                    // A changed setup is not remembered while it is reported.
                    driven = false;
                }
                else if (driven && settled && !SameBounds(fpScreens, resolved))
                {
                    // Same count and aspect, but the screens sit elsewhere: record the setup again.
                    r.RecordFingerprint = true;
                }
            }
            else if (fpScreens.Count == 0 && driven && settled && resolved.Count > 0 && cap.FrameWidth > 0
                     && r.Issues.Count == 0)
            {
                // First clean, settled read: remember what a good setup looks like.
                r.RecordFingerprint = true;
            }

            // Light bars that can't be reached.
            if (i.Devices != null)
            {
                if (i.Devices.Count == 0)
                {
                    r.Issues.Add(Issue("no-lights", RigSeverity.Error,
                        "No light bars found",
                        "SimHub's Ambient Lights has no devices set up, so there is nothing to drive. "
                        + "Add your lights in SimHub → Ambient Lights → Devices."));
                }
                else
                {
                    var offline = i.Devices.Where(d => !d.Connected).ToList();
                    if (offline.Count > 0)
                    {
                        string names = string.Join(", ", offline.Select(d => string.IsNullOrWhiteSpace(d.Name) ? d.DeviceId : d.Name));
                        bool all = offline.Count == i.Devices.Count;
                        r.Issues.Add(Issue("lights-offline",
                            all ? RigSeverity.Error : RigSeverity.Warning,
                            all ? "None of your light bars is connected" : $"{Count(offline.Count, "light bar")} offline",
                            $"{names} {(offline.Count == 1 ? "isn't" : "aren't")} connected. "
                            + (all ? "Check they're powered and paired in SimHub → Ambient Lights."
                                   : i.AutoRefit
                                       ? "The others are spread across the whole view until it's back."
                                       : "Its part of the view stays dark until it's back.")));
                    }
                }
            }

            if (!string.IsNullOrEmpty(i.Routing))
            {
                r.Issues.Add(Issue("output-lost", RigSeverity.Error,
                    "BrilaZo lost control of the lights", i.Routing + " Something else — "
                    + "SimHub's own effects editor, a profile switch or another plugin — changed it.",
                    new RigAction("retake", "Take the lights back")));
            }
            else if (i.Covering != null && i.Covering.Count > 0)
            {
                r.Issues.Add(Issue("output-covered", RigSeverity.Warning,
                    "Another effect is drawn on top of the lights",
                    "In SimHub's Ambient Lights effects, " + string.Join(", ", i.Covering.Select(c => $"\"{c}\""))
                    + $" {(i.Covering.Count == 1 ? "sits" : "sit")} above BrilaZo and can hide or tint what the bars show.",
                    new RigAction("on-top", "Put BrilaZo on top")));
            }

            return r;
        }

        // Build the fingerprint from the screens being captured right now, ordered left to right.
        public static CaptureFingerprint Record(IEnumerable<MonitorInfo> resolved, int frameW, int frameH)
        {
            var fp = new CaptureFingerprint { FrameWidth = frameW, FrameHeight = frameH, SavedTicks = DateTime.UtcNow.Ticks };
            foreach (var m in (resolved ?? Enumerable.Empty<MonitorInfo>()).OrderBy(m => m.X))
                fp.Monitors.Add(new CaptureMonitorRecord { Name = m.Name, DeviceName = m.Key, Position = m.Position,
                                                           X = m.X, Y = m.Y, Width = m.Width, Height = m.Height });
            return fp;
        }

        // The connected monitors at the bounds a fingerprint recorded — the same match
        // CanRestore uses. Never null.
        public static List<MonitorInfo> RestoreTargets(CaptureFingerprint fp, IEnumerable<MonitorInfo> monitors)
        {
            var connected = (monitors ?? new List<MonitorInfo>()).ToList();
            return FingerprintScreens(fp)
                .Select(f => connected.FirstOrDefault(m => m.X == f.X && m.Y == f.Y && m.Width == f.Width && m.Height == f.Height))
                .Where(m => m != null)
                .ToList();
        }

        // The fingerprint's screens with a real size. Never null, also for a fingerprint
        // without a Monitors list.
        private static List<MonitorInfo> FingerprintScreens(CaptureFingerprint fp)
        {
            return fp?.Monitors?
                .Where(m => m != null && m.Width > 0 && m.Height > 0)
                .Select(m => new MonitorInfo { Name = m.Name, Key = m.DeviceName, Position = m.Position,
                                               X = m.X, Y = m.Y, Width = m.Width, Height = m.Height })
                .ToList() ?? new List<MonitorInfo>();
        }

        private static bool CanRestore(List<MonitorInfo> fpScreens, IReadOnlyList<MonitorInfo> monitors)
        {
            return fpScreens.All(f => monitors.Any(m => m.X == f.X && m.Y == f.Y && m.Width == f.Width && m.Height == f.Height));
        }

        // Two sets coincide when they hold the same monitors at the same places: an exact
        // comparison by position and size, not by the combined bounding box.
        private static bool SameBounds(IEnumerable<MonitorInfo> a, IEnumerable<MonitorInfo> b)
        {
            string Key(IEnumerable<MonitorInfo> s) =>
                string.Join(";", s.OrderBy(m => m.X).ThenBy(m => m.Y)
                                  .Select(m => $"{m.X},{m.Y},{m.Width},{m.Height}"));
            return Key(a) == Key(b);
        }

        private static bool SameScreens(IEnumerable<MonitorInfo> a, IEnumerable<MonitorInfo> b) => SameBounds(a, b);

        // The one-click fixes a screen problem can carry, in the order the panel shows them.
        // "Capture my main screens" is offered only when the main row isn't already what is
        // being captured.
        private static RigAction[] FixActions(List<MonitorInfo> mainRow, List<MonitorInfo> resolved)
        {
            var actions = new List<RigAction>();
            if (mainRow.Count > 0 && !SameScreens(mainRow, resolved))
                actions.Add(new RigAction("main-row", mainRow.Count == 1
                    ? "Capture my main screen"
                    : $"Capture my {mainRow.Count} main screens"));
            actions.Add(new RigAction("open-screens", "Open the screen picker"));
            return actions.ToArray();
        }

        // The frame size the capture reported, falling back to the bounds of the captured screens.
        private static double PictureAspect(CaptureProbe cap, List<MonitorInfo> resolved)
        {
            if (cap.FrameWidth > 0 && cap.FrameHeight > 0)
                return (double)cap.FrameWidth / cap.FrameHeight;
            MonitorLayout.Bounds(resolved, out _, out _, out int w, out int h);
            return h > 0 ? (double)w / h : 0;
        }

        // "3.2:9" rather than "3.2" — players think in 16:9, and the multi-screen threshold
        // is expressed the same way, so the warning quotes a number they can recognise.
        private static string Ratio(double aspect) =>
            (aspect * 9).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ":9";

        private static string Count(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";

        private static RigIssue Issue(string id, RigSeverity sev, string title, string detail,
                                      params RigAction[] actions)
        {
            var i = new RigIssue { Id = id, Severity = sev, Title = title, Detail = detail };
            if (actions != null) i.Actions.AddRange(actions);
            return i;
        }
    }
}
