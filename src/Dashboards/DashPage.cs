/*
 * Turns a DashPageInput into a DashPageSnapshot without side effects, so the page's wording can be
 * checked from plain data. Build copies the fixed text and the layout findings, and stops early
 * with an error line when no catalogue was read. Otherwise it counts the installed editions,
 * builds one card per design through Card, lists the attached screens through ScreenOptions and
 * words the default choice through Label. Card looks up the design's target, stored state and
 * message by design id, then tries a fixed order of cases and keeps the first that matches. The
 * Problem value each card ends with is what DashHealth groups into findings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RendaTro.Interop;

namespace RendaTro.Dashboards
{
    /// <summary>
    /// What the Dashboards page shows, written on plain terms. Pure from data to data,
    /// so the page's words can be checked without SimHub or WPF under the test: the
    /// screens on offer, what each card does, and what is asked of the driver.
    /// </summary>
    internal static class DashPage
    {
        /// <summary>
        /// Fixed page text that Build copies onto every snapshot, including the one it returns when
        /// the catalogue is missing.
        /// </summary>
        public const string Eyebrow = "DASHBOARDS";
        public const string Heading = "Dashboards that open with the game.";
        public const string Prose =
            "Turn one on and it opens by itself when you're on track, on a screen the game isn't using.";

        /// <summary>
        /// A null Catalog is the only early exit. That snapshot has no cards or screens and keeps
        /// the class defaults for Installed, InstallButton and DefaultScreen.
        /// </summary>
        public static DashPageSnapshot Build(DashPageInput input)
        {
            // A null LayoutFindings reads as none. Every finding that is not Info becomes a line,
            // but only a Warning sets LayoutAccept, so findings of another severity show lines
            // without asking the driver to accept them.
            var snap = new DashPageSnapshot
            {
                Eyebrow = Eyebrow,
                Heading = Heading,
                Prose = Prose,
                Busy = input.Busy,
                ResultLine = input.PageMessage,
                RestartLine = input.RestartPending ? "Restart SimHub to finish installing." : null,
                LayoutLines = (input.LayoutFindings ?? new DashLayoutFinding[0])
                    .Where(f => f.Severity != DashSeverity.Info)
                    .Select(f => f.Text)
                    .ToList(),
                LayoutAccept = (input.LayoutFindings ?? new DashLayoutFinding[0])
                    .Any(f => f.Severity == DashSeverity.Warning),
            };

            var catalog = input.Catalog;
            if (catalog == null)
            {
                // CatalogError may itself be null, and the line then ends in "no catalogue". The
                // same text fills InstallLine, so both places give the reason.
                snap.PageLine = "The dashboards can't be read: " + (input.CatalogError ?? "no catalogue");
                snap.InstallLine = snap.PageLine;
                return snap;
            }

            // The fallback set compares codes ignoring case; a supplied set keeps whatever
            // comparer it was built with.
            var installed = input.Installed ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var editions = catalog.Editions.ToList();
            // Counts catalogue editions whose code is in the installed set, so Installed turns
            // true as soon as any one edition is installed.
            int installedCount = editions.Count(e => installed.Contains(e.Code));
            snap.Installed = installedCount > 0;
            snap.InstallButton = snap.Installed ? "Install again" : "Install the dashboards";
            snap.InstallLine = InstallLine(editions, installedCount, input.State);

            var devices = input.Devices;
            var cards = new List<DashCard>();
            // Cards keep the catalogue's design order.
            foreach (var design in catalog.Designs)
                cards.Add(Card(design, input, installed, devices));
            snap.Cards = cards;

            // A null stored default reads as Auto, which Label then words as "Automatic".
            snap.DefaultScreen = input.State.DefaultScreen ?? DashScreenId.Auto;
            snap.Screens = ScreenOptions(input, catalog);
            snap.DefaultLabel = Label(snap.DefaultScreen, snap.Screens);

            // PageMessage, when set, replaces the counted summary here and also fills ResultLine.
            // For example, two cards on gives "2 on · they open with the game."
            int on = cards.Count(c => c.On);
            snap.PageLine = input.PageMessage ?? (!snap.Installed
                ? "Install the dashboards to switch one on."
                : on == 1 ? "1 on · it opens with the game."
                    : on == 0 ? "None on yet."
                    : on + " on · they open with the game.");
            return snap;
        }

        /// <summary>
        /// TryGetValue leaves a missing target, state or message null, and each case below treats
        /// null as absent. Targets, State.Designs and Messages are read without null checks, so
        /// they must not be null.
        /// </summary>
        private static DashCard Card(DashDesign design, DashPageInput input,
            ISet<string> installed, IReadOnlyList<DashDevice> devices)
        {
            DashTarget target;
            input.Targets.TryGetValue(design.Id, out target);
            DashDesignState state;
            input.State.Designs.TryGetValue(design.Id, out state);
            string message;
            input.Messages.TryGetValue(design.Id, out message);

            // Takes the target's shape, else the stored edition, else the first edition's shape.
            // If that shape matches no edition, the first edition is used, so every design needs
            // at least one edition.
            string shape = target?.Shape ?? state?.Edition ?? design.Editions[0].Shape;
            var edition = design.Editions.FirstOrDefault(e => e.Shape == shape) ?? design.Editions[0];
            // Asks whether any edition of the design is installed, not only the chosen one, so an
            // installed card can show a shape that isn't installed.
            bool hasEdition = design.Editions.Any(e => installed.Contains(e.Code));
            var deviceId = DashIds.DeviceId(design.Id);
            // A dashboard only counts as on while SimHub knows its device.
            bool deviceOn = devices == null || devices.Any(d => d.Id == deviceId);
            // On needs all three: the stored switch, an installed edition and a known device. An
            // empty device list therefore turns every card off.
            bool on = state != null && state.On && hasEdition && deviceOn;

            var card = new DashCard
            {
                DesignId = design.Id,
                Name = design.Name,
                Tags = new[] { ShapeText(edition.Shape), design.Tier == "pro" ? "Pro" : "Free" },
                PreviewPath = Preview(design, edition, installed, input.Previews),
                On = on,
                Message = message,
                Tone = DashTone.Dim,
                ScreenChoice = state?.Screen ?? DashScreenId.Default,
                Size = state?.Size ?? "auto",
                Sizes = design.Editions.Select(e => e.Shape).ToList(),
                Shape = edition.Shape,
                ScreenId = target?.ScreenId,
                OnGame = target != null && target.OnGame,
            };

            // The cases below return on the first match, so their order decides what shows. An
            // uninstalled design never reports a screen problem, and a paused card that is on
            // takes precedence over a waiting or refused target.
            if (!hasEdition)
            {
                card.Status = "Not installed yet";
                // Chip gives "No free screen" when there is no target or screen; otherwise it
                // gives the screen's position or size followed by "automatic".
                card.Chip = Chip(target, "automatic");
                return card;
            }

            if (on)
            {
                // The dashboard is paused because its screen is the game's screen.
                if (((bool?)state?.Applied?["Paused"]).GetValueOrDefault())
                {
                    card.Status = "Paused · the game is on its screen now";
                    card.Chip = "Pick another screen";
                    card.Tone = DashTone.Alert;
                    // Shares GameOnScreen with the refused case below, so DashHealth reports both
                    // under one finding.
                    card.Problem = DashCardProblem.GameOnScreen;
                    card.ShowNow = false;
                    card.SwitchEnabled = true;
                    return card;
                }
            }

            // Problem is set even while the card is off, but DashHealth only reports cards that
            // are on. The target's Reason follows "On · " or "Off · ".
            if (target != null && target.Waiting)
            {
                card.Status = (on ? "On · " : "Off · ") + target.Reason;
                card.Chip = "Not connected";
                card.Problem = DashCardProblem.ScreenMissing;
                card.SwitchEnabled = on;     // turning it off is always possible
                card.ShowNow = false;
                return card;
            }

            if (target != null && target.Refused)
            {
                // Reached only when the target is not waiting. Its Status does not depend on
                // whether the card is on.
                card.Status = "The game is on the screen you picked";
                card.Chip = "Pick another screen";
                card.Tone = DashTone.Alert;
                card.Problem = DashCardProblem.GameOnScreen;
                card.SwitchEnabled = on;     // repick, or switch the dashboard off
                card.ShowNow = false;
                return card;
            }

            // A null target lands here too, so a design with no placement reads as needing a
            // second screen. The target's Reason replaces the default wording only while the card
            // is on.
            if (target == null || target.NeedsSecondScreen)
            {
                card.Status = on ? "On · " + (target?.Reason ?? "Needs a second screen") : "Needs a second screen";
                card.Chip = "No free screen";
                card.Problem = DashCardProblem.NoFreeScreen;
                card.SwitchEnabled = on;
                card.ShowNow = false;
                return card;
            }

            // Reached only with a target that is not waiting, not refused and not asking for a
            // second screen, so the switch is usable whether the card is on or off.
            card.SwitchEnabled = true;
            // "automatic" names the rule that picked it — the driver's own choice
            // when that's what chose, otherwise the plugin's screen order.
            string how = target.Picked && card.ScreenChoice == DashScreenId.Default
                ? DashScreenId.Default : target.Picked ? "picked" : "automatic";
            card.Chip = Chip(target, how);
            // OnGame is checked second, so its warning replaces the main-screen one when both
            // hold.
            if (target.OnPrimary)
                card.Warning = "Your main Windows screen: it can cover what you work on.";
            if (target.OnGame)
                card.Warning = "The game is on this screen: it opens on top of your race (your choice).";

            if (on)
            {
                // For example, a picked 2560×1440 screen with position "Left" reads "Opens when
                // you're on track · on your 2560×1440 screen (left) · picked". The suffix is
                // dropped when the screen was not picked and the game is not on it.
                card.Status = "Opens when you're on track · on your " + Where(target.Screen)
                    + (target.OnGame ? " · the game is on it"
                       : target.Picked ? " · " + how : string.Empty);
                card.Tone = DashTone.Accent;
                card.ShowNow = true;
            }
            else
            {
                // An off card keeps the Dim tone and ShowNow false, but still says where it would
                // open.
                card.Status = "Off · would open on your " + Where(target.Screen);
            }
            return card;
        }

        /// <summary>
        /// The count comes from the installed set, while the versions come from the stored install
        /// records for catalogue editions. Empty versions are dropped and repeats merged, so three
        /// editions at versions A, A and B read "3 dashboards installed · versions A, B".
        /// </summary>
        private static string InstallLine(IList<DashEdition> editions, int installedCount, DashState state)
        {
            if (installedCount == 0) return "Not installed yet.";
            var versions = editions
                .Where(e => state.Installed.ContainsKey(e.Code))
                .Select(e => state.Installed[e.Code].Version)
                .Where(v => !string.IsNullOrEmpty(v))
                .Distinct()
                .ToList();
            string line = installedCount == 1 ? "1 dashboard installed" : installedCount + " dashboards installed";
            if (versions.Count == 1) return line + " · version " + versions[0];
            if (versions.Count > 1) return line + " · versions " + string.Join(", ", versions);
            return line;
        }

        /// <summary>
        /// Tries the chosen edition first, then every edition in catalogue order, the chosen one
        /// again included. Only an installed edition with a non-empty path counts, so an
        /// uninstalled chosen edition falls through to an installed sibling. A null preview map
        /// gives no path.
        /// </summary>
        private static string Preview(DashDesign design, DashEdition edition, ISet<string> installed,
            IReadOnlyDictionary<string, string> previews)
        {
            if (previews == null) return null;
            // Prefer the chosen edition's preview; fall back to any installed one.
            foreach (var e in new[] { edition }.Concat(design.Editions))
            {
                string path;
                if (installed.Contains(e.Code) && previews.TryGetValue(e.Code, out path) && !string.IsNullOrEmpty(path))
                    return path;
            }
            return null;
        }

        /// <summary>
        /// For example, 1920, 1080 and position "Right" give "1920×1080 screen (right)"; with no
        /// position the brackets are left out.
        /// </summary>
        private static string Where(MonitorInfo screen)
        {
            string position = string.IsNullOrEmpty(screen.Position) ? string.Empty
                : " (" + screen.Position.ToLowerInvariant() + ")";
            return screen.Width + "×" + screen.Height + " screen" + position;
        }

        /// <summary>
        /// Position is title-cased, so "LEFT" and "left" both give "Left", as in "Left · picked".
        /// With no position the size stands in, as in "1920×1080 · automatic".
        /// </summary>
        private static string Chip(DashTarget target, string how)
        {
            if (target?.Screen == null) return "No free screen";
            string position = target.Screen.Position;
            return (string.IsNullOrEmpty(position)
                ? target.Screen.Width + "×" + target.Screen.Height
                : position.Substring(0, 1).ToUpperInvariant() + position.Substring(1).ToLowerInvariant())
                + " · " + how;
        }

        /// <summary>
        /// Lists only non-null, attached screens, sorted by X and then by Y. A screen whose key is
        /// in GameKeys, compared ignoring case, is the game's screen even when it is also the
        /// primary screen; a null key is matched as an empty string.
        /// </summary>
        private static IReadOnlyList<DashScreenOption> ScreenOptions(DashPageInput input, DashCatalog catalog)
        {
            var game = new HashSet<string>(input.GameKeys ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
            // Design id -> name, and per screen id the names of the switched-on designs on it.
            var names = catalog.Designs.ToDictionary(d => d.Id, d => d.Name, StringComparer.Ordinal);
            // Maps each target's screen id to the names of the switched-on designs placed there,
            // joined with ", " in State.Designs order. Designs without a target, a screen id or a
            // catalogue entry are skipped.
            var used = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in input.State.Designs.Where(kv => kv.Value.On))
            {
                DashTarget target;
                input.Targets.TryGetValue(kv.Key, out target);
                string chosen = target?.ScreenId;
                string name;
                if (chosen != null && names.TryGetValue(kv.Key, out name))
                    used[chosen] = used.TryGetValue(chosen, out var existing) ? existing + ", " + name : name;
            }
            return (input.Screens ?? new List<MonitorInfo>())
                .Where(s => s != null && s.Attached)
                .OrderBy(s => s.X).ThenBy(s => s.Y)
                .Select(s =>
                {
                    // UsedBy is found by matching this recomputed id against the target screen ids
                    // collected above, with an exact ordinal comparison.
                    string id = DashScreenId.Of(s);
                    used.TryGetValue(id, out var usedBy);
                    return new DashScreenOption
                    {
                        Id = id,
                        Label = DashScreenId.Describe(s),
                        Role = game.Contains(s.Key ?? "") ? DashScreenRole.Game
                             : s.IsPrimary ? DashScreenRole.Main : DashScreenRole.Free,
                        X = s.X, Y = s.Y, Width = s.Width, Height = s.Height,
                        UsedBy = usedBy,
                    };
                })
                .ToList();
        }

        /// <summary>What a screen choice reads as.</summary>
        internal static string Label(string choice, IReadOnlyList<DashScreenOption> screens)
        {
            // Any choice that isn't a screen id and isn't Default reads "Automatic", including
            // null. A screen id missing from the list reads as its stored name, so "s:Main|…"
            // gives "Main (not connected)".
            if (!DashScreenId.IsScreen(choice)) return choice == DashScreenId.Default ? "Default" : "Automatic";
            var screen = screens == null ? null : screens.FirstOrDefault(o => o.Id == choice);
            return screen == null ? DashScreenId.NameIn(choice) + " (not connected)" : screen.Label;
        }

        internal static string ShapeText(string shape)
        {
            // Only a lowercase x is replaced, and null becomes an empty string.
            return (shape ?? string.Empty).Replace('x', ':');
        }
    }

    /// <summary>
    /// Build's whole input. Catalog, CatalogError, Previews, GameKeys, LayoutFindings, Devices,
    /// Screens and Installed may be null and have fallbacks, but State, Targets and Messages are
    /// read without checks.
    /// </summary>
    internal sealed class DashPageInput
    {
        public DashCatalog Catalog { get; set; }
        public string CatalogError { get; set; }
        public DashState State { get; set; } = new DashState();
        public ISet<string> Installed { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public IReadOnlyDictionary<string, string> Previews { get; set; }
        public IReadOnlyList<string> GameKeys { get; set; }
        /// <summary>
        /// A null list means the devices are unknown and turns off Card's device check, while an
        /// empty list means none are known and no card reads as on.
        /// </summary>
        public List<DashDevice> Devices { get; set; } = new List<DashDevice>();
        public List<MonitorInfo> Screens { get; set; } = new List<MonitorInfo>();
        public Dictionary<string, DashTarget> Targets { get; set; } = new Dictionary<string, DashTarget>(StringComparer.Ordinal);
        public Dictionary<string, string> Messages { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public string PageMessage { get; set; }
        public IReadOnlyList<DashLayoutFinding> LayoutFindings { get; set; }
        public bool RestartPending { get; set; }
        public string Busy { get; set; }
    }

    /// <summary>
    /// One dashboard's display state as Card fills it. DashHealth reads Name, On, Message and
    /// Problem from it.
    /// </summary>
    internal sealed class DashCard
    {
        public string DesignId { get; set; }
        public string Name { get; set; }
        public IReadOnlyList<string> Tags { get; set; }
        public string PreviewPath { get; set; }
        public bool On { get; set; }
        /// <summary>
        /// Left false by the "Not installed yet" case; every other case sets it.
        /// </summary>
        public bool SwitchEnabled { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public DashTone Tone { get; set; }
        /// <summary>What is wrong with this dashboard, for the health findings.</summary>
        public DashCardProblem Problem { get; set; }
        /// <summary>The screen choice — `auto`, `default`, or a screen id — and the
        /// preferred size as a design shape or `auto`.</summary>
        public string ScreenChoice { get; set; }
        /// <summary>
        /// Sizes lists every edition's shape in catalogue order, whether or not it is installed.
        /// </summary>
        public string Size { get; set; } = "auto";
        public IReadOnlyList<string> Sizes { get; set; } = new string[0];
        /// <summary>The chosen edition's shape.</summary>
        public string Shape { get; set; }
        /// <summary>The id of the screen the dashboard is placed on, if any.</summary>
        public string ScreenId { get; set; }
        /// <summary>True when the game is on this card's own screen.</summary>
        public bool OnGame { get; set; }
        public string Chip { get; set; }
        /// <summary>True when the dashboard is on and has a screen to open on.</summary>
        public bool ShowNow { get; set; }
        /// <summary>A caution about the screen: the main Windows screen, or the game's.</summary>
        public string Warning { get; set; }
    }

    /// <summary>What one screen is to the page: the game's, Windows' main screen, or free.</summary>
    internal enum DashScreenRole { Game, Main, Free }

    /// <summary>What keeps a card's dashboard from opening where it should.</summary>
    internal enum DashCardProblem { None, GameOnScreen, ScreenMissing, NoFreeScreen }

    internal sealed class DashScreenOption
    {
        /// <summary>
        /// Made by DashScreenId.Of, in the same form that Label and the stored choices use.
        /// </summary>
        public string Id { get; set; }
        public string Label { get; set; }
        public DashScreenRole Role { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>The switched-on dashboards already placed on this screen, if any.</summary>
        public string UsedBy { get; set; }
    }

    /// <summary>
    /// Its defaults are what the page shows when Build returns early for a missing catalogue.
    /// </summary>
    internal sealed class DashPageSnapshot
    {
        public string Eyebrow { get; set; }
        public string Heading { get; set; }
        public string Prose { get; set; }
        public string PageLine { get; set; }
        public bool Installed { get; set; }
        public string InstallLine { get; set; }
        public string InstallButton { get; set; } = "Install the dashboards";
        public string RestartLine { get; set; }
        public string ResultLine { get; set; }
        public string Busy { get; set; }
        public IReadOnlyList<DashCard> Cards { get; set; } = new DashCard[0];
        /// <summary>The default screen choice: "auto" or a screen id, with
        /// <see cref="DefaultLabel"/> its wording.</summary>
        public string DefaultScreen { get; set; } = "auto";
        public string DefaultLabel { get; set; } = "Automatic";

        /// <summary>The layout findings worth showing: all but the informational ones.</summary>
        public IReadOnlyList<string> LayoutLines { get; set; } = new string[0];
        /// <summary>True when any layout finding is a warning.</summary>
        public bool LayoutAccept { get; set; }
        public IReadOnlyList<DashScreenOption> Screens { get; set; } = new DashScreenOption[0];
    }
}
