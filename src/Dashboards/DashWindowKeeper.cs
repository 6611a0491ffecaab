/*
 * Keeps each dashboard window at its placed position and size. A thread-pool timer runs Tick,
 * which lists every titled top-level window of this process and matches each title to a target by
 * its code. A visible, non-minimised window whose position or size differs is moved back and made
 * topmost. Each move is timed per handle in Fought, and when there are too many the window is
 * minimised and ignored until it closes. Keep starts or stops the timer under a lock, and a busy
 * flag stops two ticks from running at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace RendaTro.Dashboards
{
    /// <summary>
    /// Opening on the chosen screen is not enough: a page or an overlay can move
    /// the window off its screen again, covering the sim.
    /// <para>
    /// So while dashboards are enabled this watches every window the app owns
    /// (found by process and title rather than by class name) and puts a window
    /// that drifted from its screen back where it was placed. After too many
    /// putbacks in a short time it gives up on that window and minimises it, so
    /// it cannot cover the game.
    /// </para>
    /// </summary>
    internal sealed class DashWindowKeeper : IDisposable
    {
        /// <summary>
        /// Used as both the first delay and the period of the timer, so a drifted window is caught
        /// within about a quarter of a second.
        /// </summary>
        public const int TickMs = 250;

        // Too many moves within this window, and the keeper stops.
        public const int MaxFights = 6;
        /// <summary>
        /// Fought keeps only the moves younger than this, so with MaxFights at 6 the seventh move
        /// within 20 seconds is the one that gives up.
        /// </summary>
        public static readonly TimeSpan FightWindow = TimeSpan.FromSeconds(20);

        private readonly object _gate = new object();
        /// <summary>
        /// Maps each window handle to the UTC times of its recent moves, and is touched only inside
        /// Tick, whose busy flag keeps runs from overlapping.
        /// </summary>
        private readonly Dictionary<IntPtr, List<DateTime>> _fights = new Dictionary<IntPtr, List<DateTime>>();
        /// <summary>
        /// Holds the handles that were minimised for drifting too often; Tick skips them and drops
        /// them once the window no longer exists.
        /// </summary>
        private readonly HashSet<IntPtr> _gaveUp = new HashSet<IntPtr>();
        private readonly Action<string> _log;
        private readonly Action<string> _warn;
        private System.Threading.Timer _timer;
        /// <summary>
        /// Holds 1 while a Tick runs and 0 otherwise, and is set and cleared with Interlocked.
        /// </summary>
        private int _busy;
        private IReadOnlyList<DashKeepTarget> _targets = new DashKeepTarget[0];

        // The virtual screen is in physical pixels, so the process must be
        // per-monitor aware (v2) while we call SetWindowPos, or on a DPI-scaled
        // screen the window lands on the nearest PHYSICAL pixel — one physical
        // pixel off the placement every tick, and the keeper keeps "correcting"
        // a window that never moved. GetWindowRect reports physical pixels too,
        // so the two sides of the comparison then agree.
        //
        // Set on the THREAD, around the SetWindowPos calls, and restored: other
        // plugins' timers run on other threads, and the point of the keeper is
        // to place one window, not to change the app's whole process.
        private static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4);

        // A window that is put back is also placed topmost, so it stays above
        // the other windows rather than being covered by them.
        private static readonly IntPtr HwndTopmost = new IntPtr(-1);

        public DashWindowKeeper(Action<string> log, Action<string> warn)
        {
            _log = log;
            _warn = warn;
        }

        /// <summary>Arm the keeper with the current dashboard windows; an empty list stops it.</summary>
        public void Keep(IReadOnlyList<DashKeepTarget> targets)
        {
            lock (_gate)
            {
                // A null list counts as empty, so it also stops the timer.
                _targets = targets ?? new DashKeepTarget[0];
                if (_targets.Count == 0)
                {
                    _timer?.Dispose();
                    _timer = null;
                    return;
                }

                // An existing timer is reused, so re-arming only swaps the list, which Tick reads
                // again on every run.
                if (_timer == null)
                {
                    // The callback runs on a thread-pool thread, not the WPF UI thread.
                    _timer = new System.Threading.Timer(_ => Tick(), null, TickMs, TickMs);
                }
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _timer?.Dispose();
                _timer = null;
                // The list is cleared as well, so a callback already queued when the timer is
                // disposed finds no targets and returns.
                _targets = new DashKeepTarget[0];
            }
        }

        // ---- Win32 ---------------------------------------------------------

        [StructLayout(LayoutKind.Sequential)]
        private struct Rect { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// EnumWindows calls this once for each top-level window, and returning true keeps the
        /// enumeration going.
        /// </summary>
        private delegate bool EnumProc(IntPtr h, IntPtr l);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc f, IntPtr l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out Rect r);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

        private const uint SwpNoActivate = 0x0010;
        private const uint SwpNoOwnerZOrder = 0x0200;
        private const uint SwpAsync = 0x4000;
        private const int SwMinimize = 6;

        private void Tick()
        {
            // Exchange returns the old value, so 1 means a previous tick still runs and this one
            // leaves without touching the shared sets.
            if (Interlocked.Exchange(ref _busy, 1) == 1)
            {
                return;
            }

            IntPtr perMonitor = IntPtr.Zero;
            try
            {
                // The call returns the thread's previous context, which is kept so finally can
                // restore it; if the call throws, the variable stays zero.
                perMonitor = SetThreadDpiAwarenessContext(PerMonitorAwareV2);
                // The list is read once into a local, so a Keep call that swaps it does not change
                // it partway through the loop.
                IReadOnlyList<DashKeepTarget> targets = _targets;
                if (targets.Count == 0)
                {
                    return;
                }

                foreach (var (h, title) in OurWindows())
                {
                    // A title matches when it equals the code or starts with the code plus " (".
                    // For example, code "Lap" matches "Lap" and "Lap (2)" but not "Laptimes". The
                    // first matching target wins.
                    var target = targets.FirstOrDefault(x => title == x.Code || title.StartsWith(x.Code + " (", StringComparison.Ordinal));
                    // Hidden and minimised windows are left alone, so a window minimised here is
                    // never pulled back by this code.
                    if (target == null || IsWindowVisible(h) == false || IsIconic(h) || _gaveUp.Contains(h))
                    {
                        continue;
                    }

                    if (!GetWindowRect(h, out var rect))
                    {
                        continue;
                    }

                    // Position and size are compared in physical pixels, and a one-pixel
                    // difference in any of the four counts as a move.
                    if (rect.Left != target.X || rect.Top != target.Y
                        || rect.Right - rect.Left != target.Width || rect.Bottom - rect.Top != target.Height)
                    {
                        var now =
                            $"{rect.Left},{rect.Top} {rect.Right - rect.Left}×{rect.Bottom - rect.Top}";
                        // Fought records this move before it answers, so the count includes the
                        // current one.
                        if (Fought(h))
                        {
                            _gaveUp.Add(h);
                            ShowWindow(h, SwMinimize);
                            _warn($"Dashboards: {target.Code} keeps being moved off its screen (now {now}); minimised it so it can't cover the game");
                        }
                        else
                        {
                            // SwpAsync posts the change to the window's own thread without
                            // waiting, and SwpNoActivate keeps focus where it is. Whether the move
                            // took effect is only seen on the next tick.
                            SetWindowPos(h, HwndTopmost, target.X, target.Y, target.Width, target.Height, SwpNoActivate | SwpNoOwnerZOrder | SwpAsync);
                            _log($"Dashboards: put {target.Code} back on its screen ({target.X},{target.Y} {target.Width}×{target.Height}; it was at {now})");
                        }
                    }
                }

                // Forget windows that have closed.
                var alive = new HashSet<IntPtr>(OurWindows().Select(w => w.Handle));
                // The keys are copied with ToList first, because removing from the dictionary
                // while enumerating its Keys would throw.
                foreach (var h in _fights.Keys.Where(h => !alive.Contains(h)).ToList())
                {
                    _fights.Remove(h);
                }
                _gaveUp.RemoveWhere(h => !alive.Contains(h));
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException or InvalidOperationException or ExternalException)
            {
                _warn("Dashboards: window keeper: " + ex.Message);
            }
            finally
            {
                // The context is restored only if the earlier call returned one.
                if (perMonitor != IntPtr.Zero)
                {
                    SetThreadDpiAwarenessContext(perMonitor);
                }
                // The flag is cleared last, after the context is restored, so the next tick can
                // start.
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        private bool Fought(IntPtr h)
        {
            var now = DateTime.UtcNow;
            if (!_fights.TryGetValue(h, out var times))
            {
                times = new List<DateTime>();
                _fights[h] = times;
            }
            // Old times are dropped before now is added. For example, with moves at 0s and 5s, a
            // move at 25s removes 0s (25 > 20) but keeps 5s (exactly 20), which leaves 2 entries.
            times.RemoveAll(t => now - t > FightWindow);
            times.Add(now);
            return times.Count > MaxFights;
        }

        private static List<(IntPtr Handle, string Title)> OurWindows()
        {
            // Windows are picked by owning process, whatever their class.
            var pid = (uint)Process.GetCurrentProcess().Id;
            var found = new List<(IntPtr, string)>();
            EnumWindows((h, _) =>
            {
                GetWindowThreadProcessId(h, out var p);
                if (p == pid)
                {
                    // Titles are read into a 256-character buffer and cut to fit, and untitled
                    // windows are skipped below.
                    var sb = new StringBuilder(256);
                    GetWindowText(h, sb, sb.Capacity);
                    var title = sb.ToString();
                    if (title.Length > 0)
                    {
                        found.Add((h, title));
                    }
                }
                return true;
            }, IntPtr.Zero);
            return found;
        }
    }
}
