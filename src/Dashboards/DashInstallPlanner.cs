/*
 * Turns a dashboard catalog, the remembered install state and the folders found on disk into a
 * list of actions. There is one action per catalog edition, followed by one per folder carrying
 * the legacy prefix. Each edition is judged in a fixed order: a refusal wins, then a missing
 * folder means install, then versions decide between update and keep. Prefixed folders are then
 * judged by author and by whether SimHub's screens still use them. DashFolder is the input,
 * DashAction carries each verdict with its versions and reason, and DashTarget describes where one
 * dashboard was placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RendaTro.Dashboards
{
    // DashInstallPlanner.cs — what is installed versus what is wanted,
    // working on names and versions alone. No SimHub, no disk: the caller
    // hands in the catalog, the state and the folders.
    //
    // The kinds it hands back:
    //
    //   reject      the catalog refused the entry → the reason is kept
    //   install     not there → put it in
    //   keep        there, current            → untouched
    //   update      there, older              → replaced (§11.4)
    //   legacy      a folder carrying our prefix → §11.4: kept while its
    //               author is not ours, while SimHub's screens can't be read
    //               or while a screen still uses it; removed once nothing does
    //
    // A folder that does not carry our prefix is never touched: a user's own
    // dashboard survives (§11.3).
    internal static class DashInstallPlanner
    {
        /// <summary>
        /// Only folders whose names start with this, compared ignoring case, ever reach the second
        /// pass.
        /// </summary>
        public const string LegacyPrefix = "RendaTro Dashboard - ";
        /// <summary>
        /// Matched ordinally and case-sensitively, so a differently cased or null author keeps the
        /// folder.
        /// </summary>
        public const string LegacyAuthor = "RendaTro";

        /// <summary>
        /// What has to happen so that the folders ARE the catalog. `folders` is
        /// the folders installed now (their names, authors and versions),
        /// `rejected` is code → why, for the entries the catalog refused,
        /// and `codesInUse` is what SimHub's screens use (null: the check could
        /// not run, so the old naming stays — §11.4). `state` supplies the
        /// remembered version; a folder without one takes its own (§6.3).
        /// </summary>
        public static List<DashAction> Plan(DashCatalog catalog, DashState state,
            IEnumerable<DashFolder> folders, ISet<string> codesInUse,
            IDictionary<string, string> rejected)
        {
            // Folder names are keyed ignoring case; when two folders differ only in case, the
            // first one seen wins and the other is never considered.
            var byCode = folders
                .GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var actions = new List<DashAction>();

            foreach (var edition in catalog.Editions)
            {
                var action = new DashAction
                {
                    Code = edition.Code,
                    DesignId = edition.DesignId,
                    Edition = edition,
                    ToVersion = Text(edition.Version)
                };
                actions.Add(action);

                // Rejection is checked before presence, so a refused code gets Reject even when
                // its folder is installed, and its FromVersion stays null.
                if (rejected != null && rejected.TryGetValue(edition.Code, out var why))
                {
                    action.Kind = DashActionKind.Reject;
                    action.Reason = why;
                    continue;
                }
                // No folder with the code's name means Install; FromVersion is left null because
                // there is nothing to compare against.
                if (!byCode.TryGetValue(edition.Code, out var there))
                {
                    action.Kind = DashActionKind.Install;
                    continue;
                }

                Version current;
                // The remembered version is used only when it parses; an entry that exists but
                // cannot be parsed falls through to the folder's version, just like a missing one.
                if (state.Installed.TryGetValue(edition.Code, out var remembered)
                    && Updates.ReleaseVersion.Parse(remembered.Version) != null)
                {
                    current = Updates.ReleaseVersion.Parse(remembered.Version)!;
                }
                else
                {
                    // §6.3 — a preset with no remembered version takes the
                    // folder's own version (or 0.0.0), once.
                    current = there.Version ?? new Version(0, 0, 0);
                    // Adopt marks that the starting version came from the folder, or from 0.0.0,
                    // rather than from state.
                    action.Adopt = true;
                }
                action.FromVersion = Text(current);

                // When Compare reports the catalog ahead, for example 1.3.0 over a current 1.2.5,
                // the result is Update; a tie, or an installed version ahead of the catalog,
                // yields Keep.
                if (Updates.ReleaseVersion.Compare(edition.Version, current) > 0)
                {
                    action.Kind = DashActionKind.Update;
                    // Adopt is cleared on update because the folder is replaced, so its version is
                    // not taken over.
                    action.Adopt = false;
                }
                else
                {
                    action.Kind = DashActionKind.Keep;
                }
            }

            // Every folder carrying our prefix.
            foreach (var legacy in byCode.Values.Where(
                         f => f.Name.StartsWith(LegacyPrefix, StringComparison.OrdinalIgnoreCase)))
            {
                // Legacy actions carry only the folder name as Code; DesignId, Edition and both
                // versions stay null.
                var action = new DashAction { Code = legacy.Name };
                actions.Add(action);

                // The first check that holds wins: a foreign author, then an unreadable screen
                // list, then a screen still using the folder. Only a folder that passes all three
                // becomes CleanLegacy. A null author fails the match and shows as empty quotes in
                // the reason.
                if (!string.Equals(legacy.Author, LegacyAuthor, StringComparison.Ordinal))
                {
                    action.Kind = DashActionKind.LeaveLegacy;
                    action.Reason = $"its author is \"{legacy.Author}\", not ours";
                }
                else if (codesInUse == null)
                {
                    // A null set means the usage check couldn't run, so removal is put off rather
                    // than guessed.
                    action.Kind = DashActionKind.LeaveLegacy;
                    action.Reason = "couldn't read SimHub's screens, so it stays until the next install";
                }
                else if (codesInUse.Contains(legacy.Name))
                {
                    action.Kind = DashActionKind.LeaveLegacy;
                    action.Reason = "a SimHub screen uses it";
                }
                else
                {
                    action.Kind = DashActionKind.CleanLegacy;
                }
            }

            return actions;
        }

        private static string? Text(Version? v) => v == null
            ? null
            : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }

    internal enum DashActionKind { Install, Keep, Update, Reject, LeaveLegacy, CleanLegacy }

    internal sealed class DashAction
    {
        public DashActionKind Kind { get; set; }
        /// <summary>
        /// For edition actions this is the catalog code; for legacy actions it is the folder name.
        /// </summary>
        public string Code { get; set; }
        public string? DesignId { get; set; }
        public DashEdition? Edition { get; set; }
        /// <summary>
        /// Set only for Keep and Update, because only an existing catalog folder has a version to
        /// start from.
        /// </summary>
        public string? FromVersion { get; set; }
        public string? ToVersion { get; set; }
        /// <summary>
        /// §6.3 — the state remembers no version, so the folder's own is
        /// taken, once. Shown for what it is.
        /// </summary>
        public bool Adopt { get; set; }
        public string? Reason { get; set; }
    }

    /// <summary>One installed dashboard folder: its name, author and version.</summary>
    internal sealed class DashFolder
    {
        /// <summary>
        /// Compared ignoring case against catalog codes and against the legacy prefix.
        /// </summary>
        public string Name { get; set; }
        public string? Author { get; set; }
        public Version? Version { get; set; }
    }

    /// <summary>
    /// Where one dashboard lands, for the reveal card and the manager's tiles.
    /// </summary>
    internal sealed class DashTarget
    {
        /// <summary>No screen could be chosen — <see cref="Reason"/> says what is missing.</summary>
        public static DashTarget None(string reason) => new DashTarget { Reason = reason };

        /// <summary>
        /// Null for None, Waiting and Refused results.
        /// </summary>
        public Interop.MonitorInfo? Screen { get; set; }
        public string? Shape { get; set; }
        /// <summary>The other dashboard that would be displaced, when there is one (§7.4).</summary>
        public string? Displaces { get; set; }

        /// <summary>
        /// The picked screen is the game's and that is not allowed (§7.1):
        /// <see cref="Blocked"/> names the screen.
        /// </summary>
        public bool Refused { get; set; }
        public Interop.MonitorInfo? Blocked { get; set; }

        /// <summary>
        /// Also true for any None result, whatever its Reason, because such a target has no screen
        /// and is neither waiting nor refused.
        /// </summary>
        public bool NeedsSecondScreen => Screen == null && !Waiting && !Refused;
        /// <summary>§7.4 — the user chose this screen.</summary>
        public bool Picked { get; set; }
        /// <summary>
        /// OnPrimary and OnGame are set only on the user-picked path; automatic placement skips
        /// primary and game screens, so both stay false there.
        /// </summary>
        public bool OnPrimary { get; set; }
        public bool OnGame { get; set; }
        /// <summary>§9.4 — the chosen screen isn't there: say what it is and wait for it.</summary>
        public bool Waiting { get; set; }
        /// <summary>The id of the chosen screen.</summary>
        public string ScreenId => DashScreenId.Of(Screen);
        public string? Reason { get; set; }
    }
}
