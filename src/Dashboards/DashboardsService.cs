/*
 * Keeps racing dashboards, their devices and a saved state file in step with a dashboard pack's
 * catalog and the screens the PC reports. Every public operation goes through Run, which holds a
 * one-permit semaphore, so reading the state, deciding and saving never interleave with another
 * operation. Before and after each operation the page snapshot is rebuilt from a fresh read.
 * ReadAsync gathers the state, catalog, installed editions, devices and screens, and asks
 * DashPlacement for a target for every design. SwitchOnAsync, SwitchOffAsync, PlaceAsync and
 * PauseAsync act on those targets through the adapter and then rewrite the state. A screen change
 * restarts a settle timer, and when it fires a check moves or pauses the dashboards on a screen
 * the game now uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RendaTro.Interop;
using Newtonsoft.Json.Linq;

namespace RendaTro.Dashboards
{
    /// <summary>
    /// The dashboards page and the operations on it.
    /// One at a time: each one reads the files it is about to change, decides, and writes.
    /// </summary>
    internal sealed class DashboardsService
    {
        /// <summary>How long after the screens last changed before what stopped being true is checked.</summary>
        public const int LayoutSettleMs = 3000;

        /// <summary>
        /// SwitchOnAsync names each device with this prefix followed by the design's catalog name.
        /// </summary>
        public const string DeviceNamePrefix = "BrilaZo dashboard - ";

        private readonly IDashboardsHost _host;
        private readonly IDashboardsAdapter _adapter;
        private readonly DashInstaller _installer;
        /// <summary>
        /// Called whenever no installed source has been recorded, so it can run on every read and
        /// every install given a null source.
        /// </summary>
        private readonly Func<IDashSource> _builtIn;
        /// <summary>
        /// Single permit: Run waits for it, RefreshAsync only tries it, and it is held through both
        /// the work and the final page rebuild.
        /// </summary>
        private readonly SemaphoreSlim _one = new SemaphoreSlim(1, 1);

        /// <summary>Messages about the last operation, per dashboard.</summary>
        private readonly Dictionary<string, string> _messages = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Set only after an install that reported no error, so later reads use the pack that was
        /// actually installed; null means the built-in source.
        /// </summary>
        private IDashSource _catalogSource;
        /// <summary>
        /// Page-wide message; it stays until the next install or a failed operation replaces it.
        /// </summary>
        private string _pageMessage;
        /// <summary>
        /// Busy text of the running operation, or null when idle; ReadAsync copies it into every
        /// page it builds.
        /// </summary>
        private volatile string _busy;
        /// <summary>
        /// Placeholder picture until the first refresh or operation builds a real one; the field is
        /// replaced whole, never edited, so the Settings tab always reads a complete page.
        /// </summary>
        private volatile DashPageSnapshot _snapshot = new DashPageSnapshot
        {
            Heading = "Dashboards that open with the game.",
            Eyebrow = "DASHBOARDS",
            Prose = "Turn one on and it opens by itself when you're on track, on a screen the game isn't using."
        };

        /// <summary>What stopped being true since the first setup, refreshed at every layout check.</summary>
        private readonly object _layoutGate = new object();
        /// <summary>
        /// At most one pending settle timer; each screen change disposes the previous one, so only
        /// the last change in a burst leads to a check.
        /// </summary>
        private Timer _layoutTimer;
        /// <summary>
        /// Always replaced with a new list, never changed in place, so readers on other threads see
        /// a complete list.
        /// </summary>
        private volatile IReadOnlyList<DashLayoutFinding> _layoutFindings = new DashLayoutFinding[0];

        public DashboardsService(IDashboardsHost host, IDashboardsAdapter adapter,
            DashInstaller installer, Func<IDashSource> builtIn)
        {
            // From here on, every screen change reported by the adapter re-arms the settle timer.
            _host = host; _adapter = adapter; _installer = installer; _builtIn = builtIn;
            _adapter.ScreensChanged += OnScreensChanged;
        }

        /// <summary>What changed since this PC's screens and the installs were first seen.</summary>
        public IReadOnlyList<DashLayoutFinding> LayoutFindings => _layoutFindings;

        /// <summary>Compares the screens with the ones first seen, and moves or pauses the dashboards whose screen the game now uses.</summary>
        public Task CheckLayoutAsync(string why)
        {
            // A null busy text means the check shows no busy state and builds no preview page
            // before it runs.
            return Run(null, async () =>
            {
                DashPageInput input = await ReadAsync().ConfigureAwait(false);
                // With no catalog or no screens there is nothing to compare, so the saved layout
                // and the findings stay as they were.
                if (input.Catalog == null || input.Screens.Count == 0) return;
                DashState state = input.State;
                // Game keys are compared ignoring case; a null list from the host means no screen
                // is the game's.
                HashSet<string> game = new HashSet<string>(input.GameKeys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                // Ids of the attached screens whose key the game reports; a screen with a null key
                // is matched as an empty key.
                HashSet<string> gameIds = new HashSet<string>(input.Screens.Where(s => game.Contains(s.Key ?? "")).Select(DashScreenId.Of), StringComparer.Ordinal);
                // Ids of every screen attached now; the second loop uses this to leave alone
                // dashboards applied to a screen that is gone.
                HashSet<string> attached = new HashSet<string>(input.Screens.Select(DashScreenId.Of), StringComparer.Ordinal);
                // The dashboards that are on, not paused and not allowed on the game's screen,
                // but still applied to a screen the game uses: by name, for the check.
                Dictionary<string, string> away = new Dictionary<string, string>(StringComparer.Ordinal);
                // Keyed by screen id, so when two such dashboards sit on the same game screen only
                // the name of the last one is kept.
                foreach (KeyValuePair<string, DashDesignState> kv in state.Designs.Where(p => p.Value.On && !IsPaused(p.Value) && !p.Value.AllowGame))
                {
                    // Falls back to the design id as the name when the catalog has no design with
                    // that id.
                    string id = AppliedScreenId(kv.Value, input.Screens);
                    if (id != null && gameIds.Contains(id))
                        away[id] = input.Catalog.Designs.FirstOrDefault(d => d.Id == kv.Key)?.Name ?? kv.Key;
                }
                DashLayout now = DashLayout.Take(input.Screens, input.GameKeys, _host.UtcNow);
                // The saved layout is null on the first setup, and DashLayoutCheck receives it as
                // it is.
                IReadOnlyList<DashLayoutFinding> found = DashLayoutCheck.Compare(state.Layout, now, away);
                // First setup, and again once nothing but information was found: the layout is kept as it is now.
                if (state.Layout == null || !found.Any(f => f.Severity != DashSeverity.Info && f.Kind != "dash-on-game"))
                {
                    // Saved only on the first setup or when every finding is Info or dash-on-game.
                    // Any other finding leaves the old layout saved, so it is reported again at
                    // each check until AcceptLayoutAsync takes the screens as they are now.
                    state.Layout = now;
                    Save(state);
                }
                // Published whether or not the layout was saved, so the page always shows the
                // latest comparison.
                _layoutFindings = found;
                if (found.Count > 0)
                    _host.Log(_host.LogTag + " Dashboards: layout (" + why + "): " + found.Count + " finding(s): "
                        + string.Join(", ", found.Select(f => f.Kind + "/" + f.Severity.ToString().ToLowerInvariant())));

                // A dashboard on a screen the game has taken moves away or pauses; a paused one
                // is placed again.
                foreach (KeyValuePair<string, DashDesignState> kv in state.Designs.Where(p => p.Value.On).ToList())
                {
                    // This reads the state from the start of the check; PlaceAsync and PauseAsync
                    // re-read and save the state themselves, and the ToList above keeps this loop
                    // independent of those saves.
                    string at = AppliedScreenId(kv.Value, input.Screens);
                    // A dashboard applied to a screen that is not attached now is skipped. One
                    // whose applied screen can't be found at all (null) falls through and is
                    // handled only if it is paused.
                    if (at != null && !attached.Contains(at)) continue;
                    // Only dashboards that are running, may not share the game's screen and sit on
                    // one of the game's screens are moved or paused here.
                    if (at != null && gameIds.Contains(at) && !IsPaused(kv.Value) && !kv.Value.AllowGame)
                    {
                        // Another screen for the dashboard if the target has one, and if none is there, it pauses.
                        DashTarget target;
                        // PlaceAsync and PauseAsync are called directly, not through Run: this
                        // code already holds the single permit, and waiting for it again would
                        // never return.
                        input.Targets.TryGetValue(kv.Key, out target);
                        // The target was planned at the start of this check. If it names a
                        // different screen, the dashboard is switched on there; otherwise it
                        // pauses. In the other branch, a paused dashboard goes to PlaceAsync,
                        // which never skips a paused one: it is switched on again where its target
                        // now is, or gets a message saying why it can't be placed.
                        if (target?.Screen != null && target.ScreenId != at)
                            await PlaceAsync(kv.Key).ConfigureAwait(false);
                        else
                            await PauseAsync(kv.Key).ConfigureAwait(false);
                    }
                    else if (IsPaused(kv.Value))
                        await PlaceAsync(kv.Key).ConfigureAwait(false);
                }
            });
        }

        /// <summary>Keeps the screens as they are now, and clears what the page reported about them.</summary>
        public Task AcceptLayoutAsync()
        {
            // Unlike the check, this takes the current screens as the new layout even while
            // findings other than Info remain.
            return Run(null, async () =>
            {
                DashPageInput input = await ReadAsync().ConfigureAwait(false);
                // With no screens there is nothing to take, and the saved layout stays.
                if (input.Screens.Count == 0) return;
                DashState state = input.State;
                state.Layout = DashLayout.Take(input.Screens, input.GameKeys, _host.UtcNow);
                Save(state);
                // Only dash-on-game findings survive, because they concern dashboards on the
                // game's screen, which accepting the layout does not change.
                _layoutFindings = _layoutFindings.Where(f => f.Kind == "dash-on-game").ToList();
                _host.Log(_host.LogTag + " Dashboards: layout accepted as it is now (" + state.Layout.Screens.Count + " screens)");
            });
        }

        /// <summary>A screen was plugged in or out: the check runs when they have settled.</summary>
        private void OnScreensChanged(object sender, EventArgs e)
        {
            // The lock keeps two screen events on different threads from each creating a timer and
            // leaving one undisposed.
            lock (_layoutGate)
            {
                _layoutTimer?.Dispose();
                // One-shot timer (no period). For example, events at 0 s and 1 s give a single
                // check at 4 s. The callback starts the check on the thread pool without awaiting
                // it, and the check then waits its turn for the permit.
                _layoutTimer = new Timer(_ => Task.Run(() => CheckLayoutAsync("screens changed")), null, LayoutSettleMs, Timeout.Infinite);
            }
        }

        /// <summary>A dashboard that is on but whose device is disabled: its screen is lent to the game.</summary>
        private static bool IsPaused(DashDesignState design) => ((bool?)design?.Applied?["Paused"]).GetValueOrDefault();

        /// <summary>Stops showing the dashboard for now, so the game gets its screen back.</summary>
        private async Task PauseAsync(string designId)
        {
            // The device is disabled, not removed, so the state keeps On = true; SwitchOnAsync
            // later enables the same device again.
            DashResult removed = await _adapter.SetEnabledAsync(DashIds.DeviceId(designId), false).ConfigureAwait(false);
            // On failure the state is left unchanged, so the dashboard is not marked as paused and
            // the next check tries again.
            if (!removed.Ok)
            {
                _messages[designId] = "Couldn't pause it: " + removed.Message;
                return;
            }
            // The state is re-read after the adapter call instead of taking the caller's copy, so
            // saves made earlier in the same check are kept.
            DashState state = _installer.ReadState();
            DashDesignState design;
            if (state.Designs.TryGetValue(designId, out design))
            {
                // The flag is stored inside Applied. SwitchOnAsync writes a fresh Applied without
                // it, and that is how a pause ends.
                design.Applied = design.Applied ?? new JObject();
                design.Applied["Paused"] = true;
                Save(state);
            }
            _messages[designId] = "Paused: the game is on its screen now. Pick another screen.";
            _host.Log(_host.LogTag + " Dashboards: " + designId + " paused (the game uses its screen now)");
        }

        /// <summary>What the last refresh built: for the Settings tab to draw without waiting for a read.</summary>
        public DashPageSnapshot Snapshot => _snapshot;

        /// <summary>Reads what is on disk and builds the page. Quick: reads files, never installs.</summary>
        public async Task RefreshAsync()
        {
            // WaitAsync(0) returns false at once while an operation holds the permit; that
            // operation rebuilds the page when it finishes, so skipping loses nothing.
            if (!await _one.WaitAsync(0).ConfigureAwait(false)) return; // busy: keep the last picture
            try
            {
                DashPageInput input = await ReadAsync().ConfigureAwait(false);
                // A failed read leaves the previous snapshot in place; only a warning is logged.
                _snapshot = DashPage.Build(input);
            }
            catch (Exception ex)
            {
                _host.Warn(_host.LogTag + " Dashboards: the page could not be read: " + ex.Message);
            }
            finally { _one.Release(); }
        }

        /// <summary>
        /// Installs the dashboards from the catalog: the plugin's own, or the source given.
        /// </summary>
        public Task InstallAsync(IDashSource source)
        {
            return Run("Installing the dashboards…", async () =>
            {
                // A null source means the plugin's own pack.
                source = source ?? _builtIn();
                DashInstallReport report = await _installer.InstallAsync(source).ConfigureAwait(false);
                // Only a clean install changes the source that later reads use, so a failed
                // install of another pack leaves the page on the previous one.
                if (report.Error == null) _catalogSource = source;
                _pageMessage = report.Error != null ? "Not installed: " + report.Error : Describe(report);
            });
        }

        /// <summary>Switches a dashboard on on its screen, or puts it off.</summary>
        public Task SetOnAsync(string designId, bool on)
        {
            return Run(on ? "Switching on…" : "Switching off…", async () =>
            {
                // The old message is cleared first, so the page shows only the outcome of this
                // switch.
                _messages.Remove(designId);
                if (on) await SwitchOnAsync(designId).ConfigureAwait(false);
                else await SwitchOffAsync(designId, null).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// A dashboard that was on with the old start modes opened by itself outside sessions too.
        /// Switching it on again writes the new rule, one device each.
        /// </summary>
        public Task UpgradeStartModesAsync()
        {
            return Run(null, async () =>
            {
                DashState state = _installer.ReadState();
                foreach (KeyValuePair<string, DashDesignState> kv in state.Designs.Where(p => p.Value.On).ToList())
                {
                    // Only entries whose applied StartMode is exactly "ontrack" are skipped; a
                    // missing Applied or StartMode reads as null, so those entries are switched on
                    // again.
                    if (string.Equals((string)kv.Value.Applied?["StartMode"], "ontrack", StringComparison.Ordinal)) continue;
                    _host.Log(_host.LogTag + " Dashboards: " + kv.Key + " moves to the on-track rule (opens only in a session)");
                    // SwitchOnAsync writes StartMode "ontrack", so running the upgrade a second
                    // time finds nothing left to do.
                    await SwitchOnAsync(kv.Key).ConfigureAwait(false);
                }
            });
        }

        /// <summary>Opens it right now, whatever the game says: this time only.</summary>
        public Task ShowNowAsync(string designId)
        {
            return Run(null, async () =>
            {
                // The state is not touched: the next session follows the saved rule again.
                DashResult shown = await _adapter.ShowNowAsync(DashIds.DeviceId(designId)).ConfigureAwait(false);
                if (!shown.Ok) _messages[designId] = "Couldn't show it: " + shown.Message;
            });
        }

        /// <summary>Where the dashboards go by default, for every one left on automatic.</summary>
        public Task SetDefaultScreenAsync(string choice)
        {
            return Run("Moving…", async () =>
            {
                // Anything other than "auto" or a screen id is ignored and nothing is saved;
                // "default" is refused because the default can't follow itself.
                if (choice != "auto" && !DashScreenId.IsScreen(choice)) return;
                DashState state = _installer.ReadState();
                state.DefaultScreen = choice;
                Save(state);
                _host.Log(_host.LogTag + " Dashboards: default screen → " + Text(choice));
                // Only designs that are on and follow the default (Screen null or "default") move.
                // Those with their own screen or "auto" stay where they are.
                foreach (KeyValuePair<string, DashDesignState> kv in state.Designs.Where(p => p.Value.On && (p.Value.Screen ?? "default") == "default").ToList())
                    await PlaceAsync(kv.Key).ConfigureAwait(false);
            });
        }

        /// <summary>Where one dashboard goes: a chosen screen, or follows the default.</summary>
        public Task SetScreenAsync(string designId, string choice, bool allowGame = false)
        {
            return Run("Moving…", async () =>
            {
                if (choice != "auto" && choice != "default" && !DashScreenId.IsScreen(choice)) return;
                _messages.Remove(designId);
                DashState state = _installer.ReadState();
                DashDesignState design;
                // An unknown design gets an entry that is off, so the choice is kept for when it
                // is switched on.
                if (!state.Designs.TryGetValue(designId, out design)) { design = new DashDesignState { On = false }; state.Designs[designId] = design; }
                design.Screen = choice;
                // AllowGame holds only for an explicit screen; choosing "auto" or "default" always
                // clears it.
                design.AllowGame = allowGame && DashScreenId.IsScreen(choice);
                Save(state);
                _host.Log(_host.LogTag + " Dashboards: " + designId + " screen → " + Text(choice) + (design.AllowGame ? " (on the game's screen, by choice)" : ""));
                // A dashboard that is off only has its choice saved; nothing is placed.
                if (design.On) await PlaceAsync(designId).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// The shape the dashboard is cut to; "auto" is the automatic fit. A size whose aspect
        /// can't be read is not applied, and nothing changes.
        /// </summary>
        public Task SetSizeAsync(string designId, string size)
        {
            return Run("Changing the size…", async () =>
            {
                // Both null and "auto" are stored as null, which means the automatic fit.
                string cut = size == null || size == "auto" ? null : size;
                // A size whose aspect is zero or below returns before anything is saved, and no
                // message is left.
                if (cut != null && DashPlacement.Aspect(cut) <= 0) return;
                _messages.Remove(designId);
                DashState state = _installer.ReadState();
                DashDesignState design;
                if (!state.Designs.TryGetValue(designId, out design)) { design = new DashDesignState { On = false }; state.Designs[designId] = design; }
                design.Size = cut;
                Save(state);
                _host.Log(_host.LogTag + " Dashboards: " + designId + " size → " + (cut ?? "automatic"));
                if (design.On) await PlaceAsync(designId).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Moves a dashboard that is on to the screen it should be on now, by switching it on
        /// again there. Nothing moves when it is already there; a place it can't use is reported.
        /// </summary>
        private async Task PlaceAsync(string designId)
        {
            // Reads afresh, because earlier steps in the same operation may have saved new state
            // or moved another dashboard.
            DashPageInput input = await ReadAsync().ConfigureAwait(false);
            DashTarget target;
            input.Targets.TryGetValue(designId, out target);
            DashDesignState design;
            input.State.Designs.TryGetValue(designId, out design);
            // Designs missing from the catalog (no target), designs without saved state and
            // designs that are off are not placed.
            if (target == null || design == null || !design.On) return;
            // No screen for the target: a message is left and the device stays where it is.
            if (target.Screen == null)
            {
                // Why it can't be placed, so it doesn't look stuck.
                _messages[designId] = target.Waiting
                    ? target.Reason + ". It opens there once it's connected."
                    : target.Refused
                        ? "The game is on the screen you picked, so it stays where it was. Pick another screen."
                        : "Needs a second screen: the game and the Windows main screen are never used.";
                return;
            }
            // Nothing to do when the applied screen id matches the target, the target's shape
            // matches the saved Edition, nothing would be displaced and the dashboard isn't
            // paused. Any difference, a pause included, means switching on again.
            if (target.ScreenId == AppliedScreenId(design, input.Screens) && target.Shape == design.Edition && target.Displaces == null
                && !IsPaused(design)) return;

            // The name is read before switching on, for the moved message; it falls back to the
            // design id.
            string name = input.Catalog?.Designs.FirstOrDefault(d => d.Id == designId)?.Name ?? designId;
            _messages.Remove(designId);
            await SwitchOnAsync(designId).ConfigureAwait(false);
            // SwitchOnAsync sets a message for this design only when it fails, so a failure is
            // kept instead of being overwritten by "moved".
            if (!_messages.ContainsKey(designId))
                _messages[designId] = name + " moved to your " + DashScreenId.Describe(target.Screen) + ".";
        }

        /// <summary>What a saved screen is called, the resolution re-read from the PC.</summary>
        private static string Text(string choice)
        {
            // Values that are not screen ids are shown as they are, except "auto", which reads
            // "automatic".
            if (!DashScreenId.IsScreen(choice)) return choice == "auto" ? "automatic" : choice;
            // For a screen id starting with 'l', the text after the last backslash is appended to
            // the name.
            return DashScreenId.NameIn(choice) + (choice[0] == 'l' ? " " + choice.Substring(choice.LastIndexOf('\\') + 1) : "");
        }

        // ---- the actions ------------------------------------------------

        private async Task SwitchOnAsync(string designId)
        {
            // Reads its own input rather than taking the caller's, because a displaced dashboard
            // may have just been switched off.
            DashPageInput input = await ReadAsync().ConfigureAwait(false);
            DashDesign design = input.Catalog?.Designs.FirstOrDefault(d => d.Id == designId);
            // Designs with no installed edition at all get a message and change nothing.
            if (design == null) { _messages[designId] = "This dashboard isn't in the pack."; return; }
            if (!design.Editions.Any(e => input.Installed.Contains(e.Code)))
            { _messages[designId] = "Install the dashboards first."; return; }
            DashTarget target;
            input.Targets.TryGetValue(designId, out target);
            // No target or no screen: the message explains why, and no device is created.
            if (target == null || target.Screen == null)
            {
                _messages[designId] = target != null && target.Waiting
                    ? target.Reason + ": it isn't connected. Connect it, or pick another screen."
                    : target != null && target.Refused
                        ? "The game is on the screen you picked. Pick another screen."
                        : "Needs a second screen: the game and the Windows main screen are never used.";
                return;
            }

            // The installed edition of the target's shape, else the first installed one.
            DashEdition edition = design.Editions.FirstOrDefault(e => e.Shape == target.Shape && input.Installed.Contains(e.Code))
                                  ?? design.Editions.First(e => input.Installed.Contains(e.Code));

            // One dashboard per screen: whatever already showed on the place this one took stops.
            if (target.Displaces != null && target.Displaces != designId)
                await SwitchOffAsync(target.Displaces, "Switched off: " + design.Name + " took its screen (one dashboard per screen).").ConfigureAwait(false);

            // Every call in this class derives the device id from the design id the same way, so
            // the device found, updated, paused or removed here is always this design's device.
            Guid id = DashIds.DeviceId(designId);
            var spec = new DashDeviceSpec
            {
                Id = id,
                Name = DeviceNamePrefix + design.Name,
                Code = edition.Code,
                Screen = target.Screen,
                Start = DashStart.OnTrack,
                OpenWhen = _host.OnTrackExpression,
                Enabled = true
            };

            // Updates when the listed devices include this id, and creates it otherwise.
            DashResult made = input.Devices != null && input.Devices.Any(d => d.Id == id)
                ? await _adapter.UpdateAsync(spec).ConfigureAwait(false) // already exists: update
                : await _adapter.CreateAsync(spec).ConfigureAwait(false);
            // A create rejected with kind "exists" means the device exists but was not listed (for
            // example when the list was null), so it is updated instead.
            if (!made.Ok && made.Kind == "exists")
                made = await _adapter.UpdateAsync(spec).ConfigureAwait(false);
            // If the adapter fails, the state is not changed, so the page still shows the
            // dashboard as it was.
            if (!made.Ok) { _messages[designId] = "Couldn't switch it on: " + made.Message; return; }

            // Re-read here because switching off a displaced dashboard saved the state in the
            // meantime.
            DashState state = _installer.ReadState();
            state.Designs.TryGetValue(designId, out var prior);
            // The whole entry is replaced. Screen, Size and AllowGame carry over from the previous
            // entry; the new Applied has no Paused flag, so this also ends a pause.
            state.Designs[designId] = new DashDesignState
            {
                On = true,
                Screen = prior?.Screen ?? "default",
                Size = prior?.Size,
                AllowGame = prior?.AllowGame ?? false,
                Edition = edition.Shape,
                Start = "ontrack",
                DeviceId = id,
                OnSinceUtc = _host.UtcNow,
                Applied = new JObject
                {
                    ["Code"] = edition.Code,
                    ["Screen"] = target.Screen.Key,
                    ["ScreenId"] = target.ScreenId,
                    ["StartMode"] = "ontrack"
                }
            };
            Save(state);
            _host.Log(_host.LogTag + " Dashboards: " + design.Name + " on: \"" + edition.Code + "\" opens on track, on "
                + target.Screen.Key + " " + target.Screen.Width + "×" + target.Screen.Height);
        }

        /// <summary>
        /// A non-null why is shown as the design's message (a dashboard displaced by another); a
        /// null why leaves the message as it is.
        /// </summary>
        private async Task SwitchOffAsync(string designId, string why)
        {
            // Removes the device entirely, unlike a pause, which only disables it.
            DashResult removed = await _adapter.RemoveAsync(DashIds.DeviceId(designId)).ConfigureAwait(false);
            if (!removed.Ok)
            {
                _messages[designId] = "Couldn't switch it off: " + removed.Message;
                return;
            }
            DashState state = _installer.ReadState();
            if (state.Designs.TryGetValue(designId, out var design))
            {
                // Screen and Size are kept, so switching on again lands where it was.
                design.On = false;
                design.OnSinceUtc = null;
            }
            else state.Designs[designId] = new DashDesignState { On = false };
            Save(state);
            if (why != null) _messages[designId] = why;
            _host.Log(_host.LogTag + " Dashboards: " + designId + " off" + (why != null ? " (" + why + ")" : ""));
        }

        // Everything the page is built from: the saved state, the catalog, what is installed, the devices and the screens.
        private async Task<DashPageInput> ReadAsync()
        {
            // The messages are copied, so edits made while the page is built don't change it.
            var input = new DashPageInput
            {
                State = _installer.ReadState(),
                Messages = new Dictionary<string, string>(_messages, StringComparer.Ordinal),
                PageMessage = _pageMessage,
                LayoutFindings = _layoutFindings,
                Busy = _busy,
                RestartPending = _installer.RestartPending()
            };

            IDashSource source = _catalogSource ?? _builtIn();
            string whyNot = null;
            // A null source gives a null raw catalog; the error is then whyNot if set, else "no
            // dashboard pack".
            string raw = source?.ReadCatalog(out whyNot);
            input.Catalog = raw == null ? null : DashCatalog.Parse(raw, _host.PluginVersion, out whyNot);
            input.CatalogError = input.Catalog == null ? whyNot ?? "no dashboard pack" : null;
            // Without a catalog the read stops here: no devices, screens or targets are read and
            // KeepWindows is not called.
            if (input.Catalog == null) return input;

            HashSet<string> installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> previews = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DashEdition edition in input.Catalog.Editions)
            {
                // An edition counts as installed when a folder named after its code exists under
                // the templates folder; its contents are not checked.
                string folder = Path.Combine(_adapter.TemplatesFolder, edition.Code);
                if (!Directory.Exists(folder)) continue;
                installed.Add(edition.Code);
                // The preview sits inside that folder: code "x" gives "x.djson.png" under folder
                // "x".
                string png = Path.Combine(folder, edition.Code + ".djson.png");
                if (File.Exists(png)) previews[edition.Code] = png;
            }
            input.Installed = installed;
            input.Previews = previews;

            List<Guid> ids = input.Catalog.Designs.Select(d => DashIds.DeviceId(d.Id)).ToList();
            // Only devices for the catalog's designs are asked for; a null answer is kept as null,
            // and SwitchOnAsync then tries create first.
            IReadOnlyList<DashDevice> devices = await _adapter.DevicesAsync(ids).ConfigureAwait(false);
            input.Devices = devices == null ? null : devices.ToList();

            // The screens the PC sees, and the keys of the screens the game is on.
            IReadOnlyList<MonitorInfo> found = await _adapter.ScreensAsync().ConfigureAwait(false);
            List<MonitorInfo> screens = found == null ? new List<MonitorInfo>() : found.ToList();
            // Positions are assigned only when there are screens to lay out.
            if (screens.Count > 0) MonitorLayout.AssignPositions(screens);
            IReadOnlyList<string> game = _host.GameScreenKeys();
            // Which dashboard that is on holds each screen, by the screen it was applied to.
            Dictionary<string, string> holderOn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // When two running dashboards claim the same screen id, the later one in the state
            // wins the entry.
            foreach (KeyValuePair<string, DashDesignState> kv in input.State.Designs.Where(p => p.Value.On))
            {
                string id = AppliedScreenId(kv.Value, screens);
                if (id != null) holderOn[id] = kv.Key;
            }
            input.Screens = screens;
            input.GameKeys = game;
            // Called on every read, so every refresh and operation gives the adapter the full
            // current list.
            KeepWindows(input.State, screens, input.Devices);
            foreach (DashDesign design in input.Catalog.Designs)
            {
                input.State.Designs.TryGetValue(design.Id, out var saved);
                // Each design's target is planned from the same screens, game keys and holders,
                // together with its own shapes, wanted screen, size and AllowGame.
                input.Targets[design.Id] = DashPlacement.Plan(screens, game,
                    design.Editions.Select(e => e.Shape), holderOn, design.Id,
                    Wanted(saved, input.State), saved?.Size, saved?.AllowGame ?? false);
            }
            return input;
        }

        /// <summary>What it wants: its own, or the default it follows.</summary>
        internal static string Wanted(DashDesignState design, DashState state)
        {
            // For example, Screen null with DefaultScreen "auto" gives "auto"; Screen "default"
            // with a screen id as the default gives that id. Any value that is not a screen id
            // becomes "auto".
            string choice = design?.Screen ?? "default";
            if (choice == "default") choice = state.DefaultScreen;
            return DashScreenId.IsScreen(choice) ? choice : "auto";
        }

        /// <summary>Which screen what this dashboard put on its device takes: by its key, then where it lay before.</summary>
        private static string AppliedScreenId(DashDesignState design, IReadOnlyList<MonitorInfo> screens)
        {
            // The stored ScreenId is used first whenever it is a valid screen id, even if that
            // screen is not attached now.
            string key = (string)design.Applied?["ScreenId"];
            if (DashScreenId.IsScreen(key)) return key;
            // What it wrote before the key existed: find that screen in what is there now.
            string screen = (string)design.Applied?["Screen"];
            // Entries without a ScreenId are matched on the stored key, ignoring case, against the
            // screens attached now; an empty key or no match passes no screen to DashScreenId.Of.
            return DashScreenId.Of(string.IsNullOrEmpty(screen) ? null
                : screens.FirstOrDefault(s => string.Equals(s.Key, screen, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Tells the adapter where the dashboards that are on belong, so their windows are kept
        /// on their screens. A paused dashboard is left out, and so is one whose device is
        /// known and not enabled.
        /// </summary>
        private void KeepWindows(DashState state, IReadOnlyList<MonitorInfo> screens, IReadOnlyList<DashDevice> devices)
        {
            List<DashKeepTarget> held = new List<DashKeepTarget>();
            // Paused dashboards are left out, so their screen stays free for the game.
            foreach (KeyValuePair<string, DashDesignState> kv in state.Designs.Where(p => p.Value.On && !IsPaused(p.Value)))
            {
                string code = (string)kv.Value.Applied?["Code"];
                MonitorInfo screen = DashScreenId.Resolve(AppliedScreenId(kv.Value, screens), screens);
                // An entry with no applied code, or whose screen isn't attached now, is skipped.
                if (string.IsNullOrEmpty(code) || screen == null) continue;
                // When the device list is null the enabled check is skipped; otherwise a dashboard
                // whose device is missing or disabled is left out.
                if (devices != null && !devices.Any(d => d.Id == DashIds.DeviceId(kv.Key) && d.Enabled)) continue;
                held.Add(new DashKeepTarget { Code = code, X = screen.X, Y = screen.Y, Width = screen.Width, Height = screen.Height });
            }
            // The full list is always passed, even when empty, so the adapter holds nothing that
            // was dropped.
            _adapter.KeepOnScreens(held);
        }

        /// <summary>
        /// Runs at most one operation and keeps the page pointing at what the disk holds now;
        /// what busy is said while it goes. The page is rebuilt again afterwards whatever happened.
        /// </summary>
        private async Task Run(string busy, Func<Task> work)
        {
            // Waits with no timeout; the next operation starts only after the previous one has
            // released the permit.
            await _one.WaitAsync().ConfigureAwait(false);
            try
            {
                _busy = busy;
                if (busy != null)
                {
                    // The preview shows the busy text while the work runs.
                    DashPageInput preview = await ReadAsync().ConfigureAwait(false);
                    _snapshot = DashPage.Build(preview);
                }
                await work().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The exception is not rethrown: callers see the task complete normally, and the
                // page shows the message.
                _pageMessage = "Something went wrong: " + ex.Message;
                _host.Warn(_host.LogTag + " Dashboards: " + ex);
            }
            finally
            {
                // Busy is cleared before the final read, so the rebuilt page no longer shows it.
                _busy = null;
                try
                {
                    DashPageInput after = await ReadAsync().ConfigureAwait(false);
                    _snapshot = DashPage.Build(after);
                }
                catch (Exception ex) { _host.Warn(_host.LogTag + " Dashboards: the page could not be read: " + ex.Message); }
                // Released only after the rebuild, so a waiting operation or refresh never sees a
                // page older than this operation's result.
                _one.Release();
            }
        }

        private void Save(DashState state)
        {
            // A failed save only logs a warning; changes already made through the adapter stay in
            // place.
            if (!state.Save(_host.StatePath, out var error)) _host.Warn(_host.LogTag + " Dashboards: " + error);
        }

        private static string Describe(DashInstallReport report)
        {
            // Installed and updated count together. For example, items installed, updated, failed,
            // failed and rejected give "2 dashboards installed. 3 couldn't be installed: "
            // followed by the first two failures only.
            int installed = report.Items.Count(i => i.Outcome == "installed" || i.Outcome == "updated");
            string summary = installed == 1 ? "1 dashboard installed." : installed == 0 ? "Everything was already installed." : installed + " dashboards installed.";
            int bad = report.Items.Count(i => i.Outcome == "failed" || i.Outcome == "rejected");
            if (bad > 0) summary += " " + bad + " couldn't be installed: " + string.Join("; ", report.Items.Where(i => i.Outcome == "failed" || i.Outcome == "rejected").Take(2).Select(i => i.Code + ": " + i.Detail));
            return summary;
        }
    }
}
