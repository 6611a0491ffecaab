/*
 * Turns the cards built for the page, plus what is known about SimHub's Devices, into a list of
 * findings. Evaluate reports failed switches first, for any card, and stops there unless some card
 * is on. It then gives Devices problems, a pending restart and one grouped finding per kind of
 * screen problem, naming the affected dashboards in a single sentence through Names. As an
 * iterator, it does no work until the result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RendaTro.Dashboards
{
    /// <summary>One finding about the dashboards: <see cref="Error"/> when they
    /// can't do their job, false when they're off or may want attention.</summary>
    internal sealed class DashIssue
    {
        public DashIssue(string id, bool error, string title, string detail)
        {
            Id = id;
            Error = error;
            Title = title;
            Detail = detail;
        }

        /// <summary>
        /// A fixed key per kind of finding, such as "switch-failed", so callers can tell findings
        /// apart without parsing the wording.
        /// </summary>
        public string Id { get; }
        public bool Error { get; }
        public string Title { get; }
        public string Detail { get; }
    }

    /// <summary>
    /// The facts Evaluate reads. It never queries anything itself.
    /// </summary>
    internal sealed class DashHealthInputs
    {
        public IReadOnlyList<DashCard> Cards { get; set; } = new DashCard[0];
        /// <summary>The device system answered its queries. False means absence is
        /// not evidence — the check didn't get an answer — so no claim is made.</summary>
        public bool Probed { get; set; }
        /// <summary>Devices itself is switched on; only when this is true can its
        /// absence be read as "the dashboards can't open".</summary>
        public bool DevicesPlugin { get; set; }
        /// <summary>DeviceManager is registered. A promise, not a fact — the driver's own
        /// device may still not show up, so a switch button's state is still the only proof.</summary>
        public bool DevicesReady { get; set; }
        public bool RestartPending { get; set; }
    }

    /// <summary>
    /// What's wrong with the dashboards, in plain terms — from what's already known,
    /// checking nothing in SimHub's managed files. Pure: testable without SimHub.
    /// Absence of a finding proves nothing: every message is about what
    /// this plugin knows, never about the game's install.
    /// </summary>
    internal static class DashHealth
    {
        public static IEnumerable<DashIssue> Evaluate(DashHealthInputs i)
        {
            // A null Cards reads as none, which yields nothing at all.
            var cards = i.Cards ?? new DashCard[0];
            var on = cards.Where(c => c.On).ToList();

            // A switch we couldn't make is an error about a switched-on dashboard, so it
            // shows even if that dashboard has since finished.
            var failed = cards.Where(c => c.Message != null && c.Message.StartsWith("Couldn't")).ToList();
            // A failure is recognised only by a message beginning with "Couldn't", compared
            // case-sensitively under the current culture. Each message ends with exactly one full
            // stop, so "Couldn't reach it." becomes "Name: Couldn't reach it."
            if (failed.Count > 0)
                yield return new DashIssue("switch-failed", true,
                    "A dashboard couldn't be switched",
                    string.Join(" ", failed.Select(c => c.Name + ": " + c.Message.TrimEnd('.') + ".")));

            if (on.Count == 0) yield break;   // nothing switched on: nothing else wrong to say

            // Devices — SimHub opens dashboards through its Devices system, so Devices
            // being switched off is the one cause of a dashboard that won't open.
            if (i.Probed && !i.DevicesPlugin)
                yield return new DashIssue("devices-off", true,
                    "Your dashboards can't open",
                    "They open through SimHub's Devices, which is switched off. Turn Devices back on in SimHub's list of plugins, then restart SimHub.");
            else if (i.Probed && !i.DevicesReady)
                yield return new DashIssue("devices-unavailable", false,
                    "Your dashboards may not open",
                    "SimHub's Devices didn't answer when BrilaZo started. Restart SimHub if a dashboard doesn't open.");

            // The restart is reported only when some card is on; the page's own restart line does
            // not depend on that.
            if (i.RestartPending)
                yield return new DashIssue("restart-needed", false,
                    "Restart SimHub to finish the dashboards",
                    "New dashboard files are installed. SimHub picks them up after a restart.");

            // Screens — only about dashboards that are on.
            var onGame = on.Where(c => c.Problem == DashCardProblem.GameOnScreen).ToList();
            // For example, cards A and B give "A and B are paused so it doesn't cover the game.
            // Pick another screen for them on the Dashboards page."
            if (onGame.Count > 0)
                yield return new DashIssue("screen-is-game", false,
                    "A dashboard is on the game's screen",
                    Names(onGame) + (onGame.Count == 1 ? " is" : " are")
                    + " paused so it doesn't cover the game. Pick another screen for "
                    + (onGame.Count == 1 ? "it" : "them") + " on the Dashboards page.");

            // Waiting cards that are off are left out, even though their card still carries
            // ScreenMissing.
            var missing = on.Where(c => c.Problem == DashCardProblem.ScreenMissing).ToList();
            if (missing.Count > 0)
                yield return new DashIssue("screen-missing", false,
                    "A dashboard's screen isn't connected",
                    Names(missing) + (missing.Count == 1 ? " waits" : " wait")
                    + " for the screen you picked. Turn it on, or pick another screen.");

            var noFree = on.Where(c => c.Problem == DashCardProblem.NoFreeScreen).ToList();
            if (noFree.Count > 0)
                yield return new DashIssue("no-free-screen", false,
                    "No free screen for a dashboard",
                    Names(noFree) + (noFree.Count == 1 ? " needs" : " need")
                    + " a screen the game isn't using. Connect one, or switch "
                    + (noFree.Count == 1 ? "it" : "them") + " off.");
        }

        /// <summary>
        /// Three names give "A, B and C", and one name stands alone. Every caller checks for a
        /// non-empty group first, which Last needs.
        /// </summary>
        private static string Names(IEnumerable<DashCard> cards)
        {
            var names = cards.Select(c => c.Name).ToList();
            return names.Count == 1 ? names[0]
                : string.Join(", ", names.Take(names.Count - 1)) + " and " + names.Last();
        }
    }
}
