/*
 * These are data holders for rig health checks. RigHealthInputs gathers one snapshot of the
 * adapter, capture, screen, device, layout and routing state. RigHealthResult carries RigIssue
 * entries, each with a severity, text and RigAction choices, plus a flag about recording the
 * capture fingerprint.
 */
using System.Collections.Generic;
using RendaTro.Interop;

namespace RendaTro.Health
{
    public class RigAction
    {
        /// <summary>
        /// Both values are fixed at construction and have no setters.
        /// </summary>
        public RigAction(string id, string label) { Id = id; Label = label; }
        public string Id { get; }
        public string Label { get; }
    }

    public class RigIssue
    {
        public string Id { get; set; }
        public RigSeverity Severity { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// The list is created empty with each issue and is never replaced, so actions are added to
        /// it in place.
        /// </summary>
        public List<RigAction> Actions { get; } = new List<RigAction>();
        /// <summary>
        /// Joins Id and Detail with a bar, so the same Id with a different Detail gives a different
        /// signature. For example, Id "a" and Detail "b" give "a|b".
        /// </summary>
        public string Signature => Id + "|" + Detail;
    }

    public class RigHealthInputs
    {
        public bool AdapterAvailable { get; set; }
        public string AdapterStatus { get; set; }
        public CaptureProbe Capture { get; set; }
        public IReadOnlyList<MonitorInfo> Monitors { get; set; }
        public CaptureFingerprint Fingerprint { get; set; }
        public string Layout { get; set; }
        public IReadOnlyList<DeviceLiveness> Devices { get; set; }
        public bool AutoRefit { get; set; }
        public string Routing { get; set; }
        public IReadOnlyList<string> Covering { get; set; }
        public OtherOutputsProbe OtherOutputs { get; set; }
        public bool KeepControl { get; set; }
        public int RecentRetakes { get; set; }
        public IReadOnlyList<string> ScreenLayout { get; set; }
        public bool LayoutWillFollow { get; set; }
        public string LayoutKeptFor { get; set; }
        public IReadOnlyList<RigIssue> Dashboards { get; set; }
        public double SecondsSinceCaptureChange { get; set; }
        public double SecondsWithoutPicture { get; set; }
    }

    public class RigHealthResult
    {
        public List<RigIssue> Issues { get; } = new List<RigIssue>();
        public bool RecordFingerprint { get; set; }
    }
}
