/*
 * Captures the attached monitors as a layout sorted left to right by desktop X, then Y, and marks
 * the game's screens by key. It then compares a saved layout with the live one and turns each
 * difference into a finding for the user. Compare matches screens by id, keeping only the first
 * screen for each id. It reports paused dashboards even when there is no saved layout, then
 * missing, new, renumbered, primary, resolution, row-order and stepped-row changes. Screen names
 * and row positions are read from each layout's game row, so the same index always means the same
 * left, centre or right.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RendaTro.Interop;

namespace RendaTro.Dashboards {
    /// <summary>
    /// The physical screen arrangement, built from the live monitor list. Geometry and identity only.
    /// </summary>
    internal sealed class DashLayout {
        public DateTime TakenUtc { get; set; }
        /// <summary>
        /// Take fills this in left-to-right order, but a layout built any other way keeps whatever
        /// order it was given.
        /// </summary>
        public List<DashLayoutScreen> Screens { get; set; } = new List<DashLayoutScreen>();

        /// <summary>
        /// Builds a layout from live monitors. Left to right is Windows' desktop X, with Y to
        /// break ties. That is what the user means by left and right, and it is what the rows
        /// check compares.
        /// </summary>
        public static DashLayout Take(IEnumerable<MonitorInfo> screens, IEnumerable<string> gameKeys, DateTime nowUtc) {
            // A null key list counts as no game screens, and matching ignores case, so "DISPLAY1"
            // and "display1" are the same key.
            HashSet<string> game = new HashSet<string>(
                gameKeys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Null and detached monitors are dropped. For example, screens at X 1920, -1920 and 0
            // are stored in the order -1920, 0, 1920.
            return new DashLayout {
                TakenUtc = nowUtc,
                Screens = (screens ?? Enumerable.Empty<MonitorInfo>()).Where(s => s != null && s.Attached)
                    .Select(s => new DashLayoutScreen {
                        Id = DashScreenId.Of(s), Name = s.Name, Number = s.Number,
                        X = s.X, Y = s.Y, Width = s.Width, Height = s.Height,
                        Primary = s.IsPrimary, Game = game.Contains(s.Key ?? ""),
                    })
                    .OrderBy(s => s.X).ThenBy(s => s.Y).ToList(),
            };
        }

        /// <summary>
        /// The game's screens, left to right.
        /// </summary>
        internal List<DashLayoutScreen> GameRow() {
            // OrderBy is a stable sort, so game screens that share an X keep the Y order the
            // Screens list already has.
            return Screens.Where(s => s.Game).OrderBy(s => s.X).ToList();
        }
    }

    /// <summary>
    /// Screens are matched across layouts by Id alone. Number is only compared for the renumbering
    /// finding, and Game is fixed when the layout is taken.
    /// </summary>
    internal sealed class DashLayoutScreen {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Number { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool Primary { get; set; }
        public bool Game { get; set; }
    }

    /// <summary>How much a layout finding matters.</summary>
    internal enum DashSeverity { Ok, Info, Warning, Error }

    /// <summary>
    /// Kind is a fixed code such as "missing" or "row-order", and Text is the sentence shown to the
    /// user.
    /// </summary>
    internal sealed class DashLayoutFinding {
        public string Kind { get; set; }
        public DashSeverity Severity { get; set; }
        public string Text { get; set; }

        /// <summary>True when the finding concerns the game's row.</summary>
        public bool GameRow { get; set; }
    }

    /// <summary>
    /// The companion check. Compares the saved layout with the live one and says which screen
    /// changed how, in user terms. The rows test is not a diff of two layouts but a reading of
    /// the live one.
    /// </summary>
    internal static class DashLayoutCheck {
        /// <summary>
        /// How far apart the tops of the game's screens may be before it counts as a stepped row.
        /// </summary>
        public const int AlignTolerancePx = 8;

        /// <param name="dashboards">
        /// Companion item id keyed by screen id, for naming a dashboard that just got paused.
        /// </param>
        public static List<DashLayoutFinding> Compare(DashLayout known, DashLayout now,
                IDictionary<string, string> dashboards = null) {
            List<DashLayoutFinding> findings = new List<DashLayoutFinding>();
            // Without a live layout there is nothing to read, so an empty list is returned rather
            // than null.
            if (now == null) return findings;

            // A dashboard that lands on a game screen is paused; say so.
            if (dashboards != null) {
                // This runs before the saved-layout check, so it also works on a first run. The
                // dashboard's name is the dictionary value for the screen id.
                foreach (DashLayoutScreen s in now.Screens.Where(s => s.Game && s.Id != null && dashboards.ContainsKey(s.Id)))
                    findings.Add(new DashLayoutFinding {
                        Kind = "dash-on-game", Severity = DashSeverity.Error,
                        Text = dashboards[s.Id] + " was on a screen the game now uses, so it is paused.",
                    });
            }

            // Every check below compares against the saved layout.
            if (known == null) return findings;

            // First match per id: two screens may share an id, and ToDictionary would throw.
            Dictionary<string, DashLayoutScreen> before = known.Screens.Where(s => s.Id != null)
                .GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
            Dictionary<string, DashLayoutScreen> after = now.Screens.Where(s => s.Id != null)
                .GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());

            // Unplugged screen.
            foreach (DashLayoutScreen gone in known.Screens.Where(s => s.Id != null && !after.ContainsKey(s.Id) && before[s.Id] == s))
                findings.Add(new DashLayoutFinding {
                    Kind = "missing", Severity = DashSeverity.Warning, GameRow = gone.Game,
                    Text = "Your " + Name(gone, known) + " isn't connected.",
                });

            // Added screen: never a warning.
            foreach (DashLayoutScreen added in now.Screens.Where(s => s.Id != null && !before.ContainsKey(s.Id)))
                findings.Add(new DashLayoutFinding {
                    Kind = "new", Severity = DashSeverity.Info,
                    Text = "A new screen is connected: " + (added.Name ?? "screen")
                        + " " + added.Width + "×" + added.Height + ".",
                });

            // Every screen here has an id present in before, so the before[s.Id] lookups below
            // cannot fail.
            List<DashLayoutScreen> kept = now.Screens.Where(s => s.Id != null && before.ContainsKey(s.Id)).ToList();

            // Reshuffled numbering is cosmetic but worth saying once.
            if (kept.Any(s => before[s.Id].Number != s.Number))
                findings.Add(new DashLayoutFinding {
                    Kind = "renumbered", Severity = DashSeverity.Info,
                    Text = "Windows renumbered the screens.",
                });

            // Main screen moved.
            string oldPrimary = known.Screens.FirstOrDefault(s => s.Primary)?.Id;
            // If either layout has no primary screen, the main-screen finding is skipped rather
            // than guessed.
            string newPrimary = now.Screens.FirstOrDefault(s => s.Primary)?.Id;
            if (oldPrimary != null && newPrimary != null && oldPrimary != newPrimary)
                findings.Add(new DashLayoutFinding {
                    Kind = "primary-moved", Severity = DashSeverity.Info,
                    Text = "Windows moved its main screen.",
                });

            // Different resolution on a kept screen.
            foreach (DashLayoutScreen s in kept.Where(s => before[s.Id].Width != s.Width || before[s.Id].Height != s.Height)) {
                DashLayoutScreen old = before[s.Id];
                // The finding is tied to the game row if the screen was a game screen before or is
                // one now. It is named from the saved layout, so its position reflects the old
                // row.
                findings.Add(new DashLayoutFinding {
                    Kind = "resolution", Severity = DashSeverity.Warning,
                    GameRow = s.Game || old.Game,
                    Text = "Your " + Name(old, known) + " changed from " + old.Width + "×" + old.Height
                        + " to " + s.Width + "×" + s.Height + ".",
                });
            }

            // Row order. Only game screens present in both layouts count; if their left-to-right
            // order differs, left and right are swapped.
            List<string> bKnown = known.GameRow().Select(s => s.Id).ToList();
            List<string> bNow = now.GameRow().Select(s => s.Id).ToList();
            // Intersect keeps the saved order. For example, a saved row A,B,C and a live row C,A,D
            // share A and C.
            List<string> common = bKnown.Intersect(bNow).ToList();
            List<string> oldOrder = bKnown.Where(common.Contains).ToList();
            List<string> newOrder = bNow.Where(common.Contains).ToList();
            // In that example the saved order is A,C and the live order is C,A, so a swap is
            // reported. One shared screen cannot be out of order.
            if (common.Count >= 2 && !oldOrder.SequenceEqual(newOrder))
                findings.Add(new DashLayoutFinding {
                    Kind = "row-order", Severity = DashSeverity.Warning, GameRow = true,
                    Text = "Your game screens are in a different order in Windows than before, "
                        + "so left and right are swapped.",
                });

            // Stepped row — judged on the live layout, and skipped when the saved layout was
            // already stepped.
            string step = Misalignment(now);
            // If the saved layout was already stepped, no warning is given, even if the step is
            // now larger.
            if (step != null && Misalignment(known) == null)
                findings.Add(new DashLayoutFinding {
                    Kind = "row-misaligned", Severity = DashSeverity.Warning, GameRow = true,
                    Text = step,
                });

            return findings;
        }

        /// <summary>The game's screens at different heights, or null. Internal for the tests.</summary>
        internal static string Misalignment(DashLayout layout) {
            List<DashLayoutScreen> row = layout.GameRow();
            // A single game screen cannot be out of line.
            if (row.Count < 2) return null;

            // The line the screens agree on: the median of the tops. The screen furthest from it
            // is the one to name.
            List<int> tops = row.Select(s => s.Y).OrderBy(y => y).ToList();
            // With an even count this takes the upper middle. For example, tops 0 and 20 give a
            // line of 20.
            int line = tops[tops.Count / 2];
            // Ties go to the earliest screen in row order, because OrderByDescending is stable.
            // With tops 0 and 20, the screen at Y 0 is 20 away and is chosen.
            DashLayoutScreen worst = row.OrderByDescending(s => Math.Abs(s.Y - line)).First();
            int delta = worst.Y - line;
            // A gap of exactly 8 px still counts as aligned.
            if (Math.Abs(delta) <= AlignTolerancePx) return null;

            // Desktop Y grows downward, so a positive delta means lower. With tops 0, 0 and 30,
            // the line is 0, so the screen at 30 is 30 px lower.
            return "Your game screens don't line up in Windows: the " + RowPosition(worst, row)
                + " one is " + Math.Abs(delta) + " px " + (delta > 0 ? "lower" : "higher")
                + " than the others.";
        }

        private static string Name(DashLayoutScreen s, DashLayout layout) {
            string res = " (" + s.Width + "×" + s.Height + ")";
            // A game screen is named by its place in the given layout's row, for example "left
            // game screen (2560×1440)".
            if (s.Game) return RowPosition(s, layout.GameRow()) + " game screen" + res;
            // A blank or whitespace name falls back to "screen".
            return (string.IsNullOrWhiteSpace(s.Name) ? "screen" : s.Name) + res;
        }

        private static string RowPosition(DashLayoutScreen s, List<DashLayoutScreen> row) {
            // Matching is by id, not by reference, so a screen from one layout can be placed in
            // another layout's row.
            int i = row.FindIndex(x => x.Id == s.Id);
            // Three screens read as left, centre and right.
            if (row.Count == 3) return i == 1 ? "centre" : (i == 0 ? "left" : "right");
            if (row.Count == 2) return i == 0 ? "left" : "right";
            // One screen, or four or more, gets an ordinal such as "4th from the left". An id that
            // is not in the row gives "game".
            return i >= 0 ? Ordinal(i + 1) + " from the left" : "game";
        }

        private static string Ordinal(int n) {
            // Only 1 to 3 get special suffixes, so 4 becomes "4th".
            switch (n) { case 1: return "1st"; case 2: return "2nd"; case 3: return "3rd"; default: return n + "th"; }
        }
    }
}
