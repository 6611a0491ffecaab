/*
 * Chooses a screen and a dashboard edition for one design, given the monitor list, the game's
 * screen keys, the edition shapes and which screens are already taken. A user's explicit choice
 * goes through Picked, which resolves it, refuses a game screen unless that is allowed, and may
 * wait for an absent panel. Otherwise free screens are ranked by aspect band, distance from the
 * centre of the game's screens, area and number. The design keeps a screen it already holds before
 * it takes a free one or shares the best one. BestShape and Aspect supply the aspect comparison
 * that both paths use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RendaTro.Interop;

namespace RendaTro.Dashboards
{
    // DashPlacement.cs — which edition goes on which screen. Pure: the screens
    // are a list, the rest comes in.
    //
    // The rules of GDD §7.2–§7.3:
    //   · the screen goes to the edition whose aspect is CLOSEST to its own;
    //     a portrait panel takes the edition closest to 16:9;
    //   · a screen already carrying this design keeps it: moving needs a
    //     reason (§7.3), and a thing stays where it is.
    // Screens rank by how well they fit, then by distance from the game's
    // screens, then the larger, then by screen number.
    internal static class DashPlacement
    {
        /// <summary>
        /// Where a dashboard lands. A screen already holding this design keeps
        /// it; otherwise the best-ranked free screen; only when none is free
        /// does it share. <paramref name="takenBy"/> is screen id →
        /// dashboard id.
        /// </summary>
        public static DashTarget Plan(IReadOnlyList<MonitorInfo> screens,
            IReadOnlyList<string> gameKeys, IEnumerable<string> shapes,
            IDictionary<string, string> takenBy, string designId,
            string wanted = "auto", string? size = null,
            bool allowGame = false)
        {
            // Shapes that don't parse as "WxH" get aspect 0 and are dropped, so a null or
            // unreadable list ends in a None result.
            var editions = (shapes ?? Enumerable.Empty<string>())
                .Select(s => new { Shape = s, Aspect = Aspect(s) })
                .Where(e => e.Aspect > 0).ToList();
            // The size filter applies only when an exact, case-sensitive match exists; an unknown
            // size is ignored rather than leaving no editions.
            if (size != null && editions.Any(e => e.Shape == size))
                editions = editions.Where(e => e.Shape == size).ToList();
            if (screens == null || editions.Count == 0) return DashTarget.None("no screen or no edition to place");
            var game = new HashSet<string>(gameKeys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Defaulted so the lookups below, including those in Picked, need no null checks.
            takenBy ??= new Dictionary<string, string>();

            // §7.4 — the user's own choice comes first.
            if (DashScreenId.IsScreen(wanted))
                return Picked(screens, game, editions.Select(e => e.Shape).ToList(), takenBy, designId, wanted, allowGame);

            // Only attached, non-primary screens the game is not on (§7.2).
            var free = screens.Where(s => s != null && s.Attached && !s.IsPrimary && !game.Contains(s.Key ?? "")).ToList();
            // With no attached, non-primary, non-game screen left, the result is None, which reads
            // as needing a second screen.
            if (free.Count == 0) return DashTarget.None("Needs a second screen");

            // Despite its name, this collects the game's screens, falling back to every screen
            // when none of the game's keys match.
            var attached = screens.Where(s => s != null && game.Contains(s.Key ?? "")).ToList();
            if (attached.Count == 0) attached = screens.Where(s => s != null).ToList();
            // The centre of their bounding box: game screens spanning X 0–1920 and 1920–3840 with
            // Y 0–1080 give (1920, 540).
            double cx = (attached.Min(s => s.X) + attached.Max(s => s.X + s.Width)) / 2.0;
            double cy = (attached.Min(s => s.Y) + attached.Max(s => s.Y + s.Height)) / 2.0;

            var ranked = free.Select(s =>
            {
                string shape = BestShape(s, editions.Select(e => e.Shape), out double fit);
                double dx = s.X + s.Width / 2.0 - cx, dy = s.Y + s.Height / 2.0 - cy;
                // Fit is |ln(edition aspect / panel aspect)|. A 16:10 panel (1.6) against 16x9
                // (1.778) gives about 0.105, band 1; a 4:3 panel gives about 0.288, band 2; an
                // exact match is band 0. Area is widened to long before the multiply.
                return new { Screen = s, Id = DashScreenId.Of(s), Shape = shape,
                             Band = fit <= 0.05 ? 0 : fit <= 0.25 ? 1 : 2,
                             Distance = Math.Sqrt(dx * dx + dy * dy), Area = (long)s.Width * s.Height };
            }).OrderBy(r => r.Band).ThenBy(r => r.Distance).ThenByDescending(r => r.Area).ThenBy(r => r.Screen.Number).ToList();

            // Holding the design beats rank: the first ranked screen whose id maps to this
            // designId is kept, even when a better free one exists.
            var mine = ranked.FirstOrDefault(r => takenBy.TryGetValue(r.Id, out var d) && d == designId);
            if (mine != null) return new DashTarget { Screen = mine.Screen, Shape = mine.Shape };               // stays put
            var freeId = ranked.FirstOrDefault(r => !takenBy.ContainsKey(r.Id));
            if (freeId != null) return new DashTarget { Screen = freeId.Screen, Shape = freeId.Shape };         // takes a free one
            // ranked is non-empty because free was, so when every screen is taken, the top one is
            // shared and its current holder goes into Displaces.
            var first = ranked[0];                                                                              // all taken: shares the head
            return new DashTarget { Screen = first.Screen, Shape = first.Shape, Displaces = takenBy[first.Id] };
        }

        // §7.4 — the screen the user picked: found by the software Id they
        // chose (a panel that isn't there keeps the choice and waits — §9.4),
        // refused when it's the game's and that is not allowed (§7.1), and
        // filled with the edition it fits best, the game's head included when
        // that's where it was put.
        private static DashTarget Picked(IReadOnlyList<MonitorInfo> screens, ISet<string> game,
            IList<string> shapes, IDictionary<string, string> takenBy,
            string designId, string wanted, bool allowGame)
        {
            // This path checks neither Attached nor IsPrimary; a primary screen is allowed and
            // only flagged through OnPrimary.
            var s = DashScreenId.Resolve(wanted, screens);
            // An unresolved id still yields a Picked, Waiting target with no Screen; the wording
            // avoids "screen screen" when NameIn returns just "screen".
            if (s == null)
                return new DashTarget { Picked = true, Waiting = true,
                    Reason = "Waiting for your " + (DashScreenId.NameIn(wanted) == "screen" ? "screen" : $"{DashScreenId.NameIn(wanted)} screen") };
            bool onGame = game.Contains(s.Key ?? "");
            if (onGame && !allowGame)
                return new DashTarget { Picked = true, Refused = true, Blocked = s, Reason = "The game is on that screen" };
            // takenBy is looked up by the wanted id as given; Displaces stays null when the screen
            // is free or already holds this design.
            takenBy.TryGetValue(wanted, out string? theirs);
            return new DashTarget
            {
                Screen = s, Shape = BestShape(s, shapes, out _),
                Picked = true, OnGame = onGame, OnPrimary = s.IsPrimary,
                Displaces = theirs != null && theirs != designId ? theirs : null
            };
        }

        // The edition whose aspect the panel is closest to; a portrait panel
        // takes the edition closest to 16:9.
        private static string BestShape(MonitorInfo s, IEnumerable<string> shapes, out double fit)
        {
            // Both callers pass at least one shape with a positive aspect, so First always finds
            // one.
            var editions = shapes.Select(x => new { Shape = x, Aspect = Aspect(x) }).Where(e => e.Aspect > 0).ToList();
            bool tall = s.Height > s.Width;
            // A zero-height panel is treated as square to avoid dividing by zero.
            double panel = s.Height > 0 ? (double)s.Width / s.Height : 1;
            // The log of the ratio makes distance symmetric: an edition twice as wide as the panel
            // is as far off as one half as wide.
            var pick = tall
                ? editions.OrderBy(e => Math.Abs(Math.Log(e.Aspect / (16.0 / 9.0)))).First()
                : editions.OrderBy(e => Math.Abs(Math.Log(e.Aspect / panel))).First();
            // a portrait panel counts as a perfect fit (§7.2)
            fit = tall ? 0 : Math.Abs(Math.Log(pick.Aspect / panel));
            return pick.Shape;
        }

        /// <summary>
        /// Parses "WxH" with either case of x, in invariant culture, with both sides positive;
        /// anything else gives 0. For example, "16x9" and "1920X1080" both give 1.778, while
        /// exactly "21x9" maps to 2.37 instead of 21/9, and "21X9" does not.
        /// </summary>
        internal static double Aspect(string shape)
        {
            var p = (shape ?? "").Split('x', 'X');
            return p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var w)
                && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var h) && w > 0 && h > 0
                ? (shape == "21x9" ? 2.37 : w / h) : 0;
        }
    }
}
