/*
 * Smooths the on-track test. Update is called repeatedly with the session state and the current
 * UTC time, and keeps the start of the current on or off streak. The gate flips only once a streak
 * has lasted long enough, and any change of the condition restarts the timing.
 */
using System;

namespace RendaTro.Dashboards
{
    /// <summary>The game's status flags for one update, as the gate reads them.</summary>
    internal struct DashSessionState
    {
        public bool GameRunning { get; set; }
        public bool InMenu { get; set; }
        public bool Paused { get; set; }
        public bool Replay { get; set; }
        public bool Spectating { get; set; }
    }

    /// <summary>
    /// True while the driver is on track: a game is running, not in its menu,
    /// not a replay and not spectating. The gate opens once that has held for
    /// <see cref="OpenAfter"/> and closes once it has not held for
    /// <see cref="CloseAfter"/>. Reads only; owns no hardware.
    /// </summary>
    internal sealed class DashSessionGate
    {
        /// <summary>How long the driver must be on track before the gate opens.</summary>
        public static readonly TimeSpan OpenAfter = TimeSpan.FromSeconds(2);
        /// <summary>How long the driver must be off track before the gate closes.</summary>
        public static readonly TimeSpan CloseAfter = TimeSpan.FromSeconds(10);

        private DateTime? _onSince;
        private DateTime? _offSince;

        public bool Open { get; private set; }

        public bool Update(DashSessionState s, DateTime utcNow)
        {
            if (!s.GameRunning || s.InMenu || s.Replay || s.Spectating)
            {
                _onSince = null;
                _offSince = _offSince ?? utcNow;
                // For example, off from t=0: the gate stays open at 9 s and closes at 10 s. A
                // single on reading in between clears _offSince, so the wait starts over.
                if (Open && utcNow - _offSince.Value >= CloseAfter) Open = false;
            }
            else
            {
                _offSince = null;
                _onSince = _onSince ?? utcNow;
                // For example, on from t=0: the gate is still closed at 1 s and opens at 2 s. The
                // times passed in must not go backwards.
                if (!Open && utcNow - _onSince.Value >= OpenAfter) Open = true;
            }
            return Open;
        }
    }
}
