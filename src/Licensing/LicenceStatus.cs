/*
 * Plain data holders for licence state: LicenceSnapshot gathers the state, usage counters, token
 * expiry, messages and recorded activations into one object, and ActivationInfo describes one
 * entry in its Activations list.
 */
using System;
using System.Collections.Generic;

namespace RendaTro.Licensing
{
    public sealed class ActivationInfo
    {
        public string MachineName { get; set; }
        public string ActivatedAt { get; set; }
    }

    public sealed class LicenceSnapshot
    {
        public LicenceState State  { get; set; }
        public bool  AllowsOutput  { get; set; }
        public string Key          { get; set; }
        public int   MinutesUsed   { get; set; }
        public int   MinutesTotal  { get; set; }
        /// <summary>
        /// Clamped at zero, so usage past the total reads as none left; for example, 130 used of
        /// 120 gives 0 rather than -10.
        /// </summary>
        public int   MinutesLeft   { get { return Math.Max(0, MinutesTotal - MinutesUsed); } }
        public DateTime? TokenExpiryUtc { get; set; }
        public string    Message        { get; set; }
        public string    RefusalCode    { get; set; }
        /// <summary>
        /// Starts as an empty array, so readers see no activations rather than null unless
        /// something assigns null.
        /// </summary>
        public IReadOnlyList<ActivationInfo> Activations { get; set; } = new ActivationInfo[0];
        public DateTime? LastContactUtc { get; set; }
        public string    MachineName    { get; set; }
        public string    Environment    { get; set; }
    }
}
