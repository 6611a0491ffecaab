/*
 * Gates the LED output on a licence client, runs a feed-based update check with a self-installer,
 * and starts and probes the SimHub dashboards adapter for the Rig Health tile. It also exposes a
 * by-name action table and live properties to SimHub. Each Start method builds its service inside
 * a try block and leaves the field null on failure. Each entry point reads that field into a local
 * before use, so a failed or torn-down subsystem answers with false, null or a failure result
 * instead of throwing. The licence gate runs once per tick and owns the takeover switch while
 * output is disallowed. The installer is built from the update checker's feed URL and stop token,
 * so StartUpdateCheck must create the checker first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GameReaderCommon;
using RendaTro.Dashboards;
using RendaTro.Health;
using RendaTro.Licensing;
using RendaTro.UI;
using RendaTro.Updates;
using SimHub.Plugins;

namespace RendaTro
{
    public partial class BrilaZoPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        // ---- Licence layer ----

        /// <summary>Activate a licence key -- the entry point the settings page calls.</summary>
        public System.Threading.Tasks.Task<RendaTro.Licensing.LicenceClient.ActionResult> ActivateLicenceAsync(string key)
        {
            // The field is read once into a local, so the null test and the call act on the same
            // instance. With no client the caller still gets a completed task carrying Ok = false,
            // never a null task.
            var c = _licence;
            return c != null
                ? c.ActivateAsync(key)
                : System.Threading.Tasks.Task.FromResult(new RendaTro.Licensing.LicenceClient.ActionResult { Ok = false, Message = "Licensing is not running." });
        }

        /// <summary>Release the activated key's seat (frees capacity on the server).</summary>
        public System.Threading.Tasks.Task<RendaTro.Licensing.LicenceClient.ActionResult> DeactivateLicenceAsync()
        {
            // This follows the same pattern as activation: one read of the field, and a completed
            // failure result when licensing never started.
            var c = _licence;
            return c != null
                ? c.DeactivateAsync()
                : System.Threading.Tasks.Task.FromResult(new RendaTro.Licensing.LicenceClient.ActionResult { Ok = false, Message = "Licensing is not running." });
        }

        /// <summary>Re-read the licence store and re-evaluate (the settings page's Refresh).</summary>
        public void RefreshLicence() => _licence?.Nudge();

        private void StartLicence(PluginManager pluginManager)
        {
            try
            {
                // The store is a JSON file in SimHub's common storage path, so its location does
                // not depend on this DLL's folder.
                _licence = new RendaTro.Licensing.LicenceClient(pluginManager.GetCommonStoragePath("BrilaZo.licence.json"));
                // The handler is attached before Start, so any change raised from Start onward
                // reaches LicenceChanged listeners, with the plugin itself as sender.
                _licence.Changed += (s, e) => LicenceChanged?.Invoke(this, EventArgs.Empty);
                _licence.Start();
            }
            catch (Exception ex)
            {
                // Fails open: never block the plugin over a licensing bug.
                _licence = null;
                SimHub.Logging.Current.Error("[BrilaZo] [Licence] L1 could not start: " + ex);
            }
        }

        /// <summary>
        /// Accrues live session time and, the instant the licence stops allowing
        /// output, releases the takeover; when it allows output again, takes the
        /// outputs back.
        /// </summary>
        private void LicenceGateTick()
        {
            // The mark is advanced on every tick, including ticks with no client and ticks that
            // return early from a branch. As a result, elapsed is always the gap to the
            // immediately preceding tick, never an accumulated backlog.
            var now = _licenceClock.ElapsedMilliseconds;
            var elapsed = now - _licenceLastTickMs;   // gap since the previous tick
            _licenceLastTickMs = now;

            var lic = _licence;
            if (lic == null) return;   // failed to start: nothing to enforce

            // The flag is read once, so both branches and the accrual test act on one consistent
            // answer for this tick.
            var allowed = lic.AllowsOutput;

            // This release branch needs the user's Enabled setting and a held takeover. Once
            // SetTakeover(false) has dropped the takeover, the condition no longer holds, so the
            // branch acts once per loss of permission.
            if (!allowed && Settings.Enabled && SimuLight.IsTakenOver)
            {
                // Drive the outputs black and release the takeover.
                _liveActive = false;
                // Black is pushed while the takeover is still held, so the last frame this plugin
                // sends before letting go is black.
                SimuLight.PushColorToAll(0, 0, 0);
                SimuLight.SetTakeover(false);
                // The flag records that the gate, not the user, dropped the takeover. The restore
                // branch requires it, so only a takeover released here is ever retaken.
                // Settings.Enabled is left untouched, so the user's choice survives.
                _licenceReleased = true;
                SimHub.Logging.Current.Info("[BrilaZo] [Licence] L4 output released: " + lic.Snapshot.State);
                EnabledChanged?.Invoke(this, false);
                return;
            }
            else if (allowed && _licenceReleased && Settings.Enabled && !SimuLight.IsTakenOver)
            {
                // Licence restored mid-session: take the outputs back and
                // let the normal loop resume.
                _licenceReleased = false;
                // Restore is reached only with the release flag set, Enabled still on and no
                // takeover held, so it runs once per regained permission.
                SimuLight.SetTakeover(true);
                // The layout and both group sets are refreshed before live output is switched back
                // on.
                UpdateImmersionLayout(true);
                UpdateUniformGroups();
                UpdateInteriorGroups();
                // Live output stays off while a test pattern is running.
                if (!_testPatternActive) _liveActive = true;
                SimHub.Logging.Current.Info("[BrilaZo] [Licence] L4 output retaken: " + lic.Snapshot.State);
                EnabledChanged?.Invoke(this, true);
                return;
            }

            // Live time accrues only while controlling an active telemetry session.
            if (allowed && Settings.Enabled && SimuLight.IsTakenOver && _liveActive && _gameLive
                && elapsed > 0 && elapsed < 5000)
            {
                // Only gaps strictly between 0 and 5000 ms are credited, so the int cast cannot
                // overflow. A stall or a long idle adds nothing. For example, ticks at 1000 and
                // 1016 ms add 16 ms, but a 7000 ms gap adds nothing. Time also accrues only while
                // output is allowed, enabled, taken over, live and the game is live.
                lic.AddLiveTime((int)elapsed);
            }
        }

        // ---- Update check ----

        /// <summary>The version the running DLL reports -- what the page's "up to date" reads against.</summary>
        internal Version RunningVersion
        {
            get
            {
                var v = GetType().Assembly.GetName().Version;   // Math.Max clamps a possible -1
                return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
            }
        }

        /// <summary>The release history the same DLL ships -- the notes sheet's fallback.</summary>
        internal IReadOnlyList<ReleaseInfo> EmbeddedReleases
        {
            get
            {
                // A non-null result is cached, so loading and the log line below happen only on
                // the first read.
                if (_embeddedReleases != null) return _embeddedReleases;
                string why;
                // A null why means success. Otherwise why carries the reason, which is logged in
                // place of a release count.
                _embeddedReleases = ReleaseNotes.LoadEmbedded(RunningVersion, out why);
                SimHub.Logging.Current.Info(
                    why == null
                        ? "[BrilaZo] Release notes: " + _embeddedReleases.Count + " releases embedded"
                        : "[BrilaZo] Release notes: none embedded (" + why + ")");
                return _embeddedReleases;
            }
        }

        /// <summary>What the last poll concluded; null until the first has run.</summary>
        internal UpdateStatus UpdateStatus => _updates?.Status;

        /// <summary>The feed's newest release; null until a feed has been read.</summary>
        internal ReleaseInfo LatestFeed => _updates?.Latest;

        /// <summary>The host the feed was fetched from -- shown on the card.</summary>
        internal string UpdateFeedHost => _updates?.FeedHost;

        /// <summary>Polls once now.</summary>
        internal bool CheckForUpdateNow() => _updates?.CheckNow() ?? false;

        /// <summary>
        /// The release to show right now -- null if nothing is verified
        /// or the user has hidden it (at least the version they hid: a newer one surfaces again).
        /// </summary>
        internal ReleaseInfo UpdateToShow
        {
            get
            {
                var r = _updates?.Latest;
                // Only a release the checker flagged IsNewer than the running version is a
                // candidate.
                if (r == null || !r.IsNewer) return null;
                var hidden = ReleaseVersion.Parse(Settings?.UpdateDismissedVersion);
                var offered = ReleaseVersion.Parse(r.Version);
                // Suppose 2.1.0 is hidden and the feed offers 2.1.0: Compare returns 0, so the
                // result is null. When 2.2.0 appears, Compare is positive and the notice shows
                // again. If either string fails to parse, the hide is ignored and the release is
                // shown.
                return hidden != null && offered != null && ReleaseVersion.Compare(offered, hidden) <= 0
                    ? null : r;
            }
        }

        /// <summary>Hide the notice for a version. Idempotent; a no-op for a junk string.</summary>
        internal void HideUpdate(string version)
        {
            // Rejecting unparsable input keeps UpdateDismissedVersion parseable; UpdateToShow
            // ignores a hidden value it cannot parse and would show the notice again.
            if (Settings == null || ReleaseVersion.Parse(version) == null) return;
            Settings.UpdateDismissedVersion = version;
            // The setting is saved immediately, so the hidden version is kept in the stored
            // settings.
            SaveSettings();
            SimHub.Logging.Current.Info("[BrilaZo] Update check: notice for " + version + " hidden until a newer version is out");
        }

        private void StartUpdateCheck()
        {
            try
            {
                // The dismissed version is passed as a delegate rather than a value. The checker
                // therefore reads the current setting each time, and a later HideUpdate takes
                // effect without rebuilding the checker.
                _updates = new UpdateChecker(
                    LicenceConfig.UpdateFeedUrl(), RunningVersion,
                    () => Settings?.UpdateDismissedVersion);
                _updates.Start();
            }
            catch (Exception ex)
            {
                // Fails open: an update check that cannot start must never take the plugin with it.
                _updates = null;
                SimHub.Logging.Current.Error("[BrilaZo] Update check: could not start: " + ex.Message);
                // Returning here skips the installer entirely, because it is built from
                // _updates.FeedUrl and _updates.StopToken.
                return;
            }

            // Self-update. The store is an app-owned folder, never SimHub's tree.
            try
            {
                var store = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaZo", "updates");
                // Assembly.Location is empty for an assembly loaded from bytes. The fallback
                // assumes the DLL sits under this name in the application base folder.
                var dllLocation = GetType().Assembly.Location;
                if (string.IsNullOrEmpty(dllLocation))
                    dllLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrilaZo.dll");
                // The installer gets the checker's feed URL and stop token, so both use one feed
                // and share one cancellation signal.
                _installer = new UpdateInstaller(_updates.FeedUrl, RunningVersion, dllLocation, store, _updates.StopToken);
                // Finish an install staged before the restart.
                UpdatedFrom = _installer.FinishAfterRestart();
            }
            catch (Exception ex)
            {
                // Only the installer is dropped here. The update check keeps running, so notices
                // still appear, but StartInstall returns false.
                _installer = null;
                SimHub.Logging.Current.Error("[BrilaZo] Update install: could not start: " + ex.Message);
            }
        }

        // ---- One-click install ----

        /// <summary>
        /// Set on the launch that carried a completed one-click install -- the old
        /// version the staged update replaced -- so the card can report in one line
        /// that the last click actually landed. Null on ordinary launches.
        /// </summary>
        internal string UpdatedFrom { get; private set; }

        /// <summary>The client's current stage.</summary>
        internal RendaTro.Updates.InstallState InstallState => _installer?.State;

        /// <summary>
        /// Kick off the one-click install from the current settings-page update card.
        /// Returns false if there is nothing to install (no checker or no installer)
        /// or the installer declines to start.
        /// </summary>
        internal bool StartInstall()
        {
            // A local copy is used, so the callback below captures this checker even if _updates
            // is later replaced or cleared.
            var checker = _updates;
            if (checker == null || _installer == null) return false;
            // The installer gets the cached Latest for its immediate decision, plus a callback
            // that re-reads the feed and returns the fresh Latest. Whether it declines is the
            // installer's result, passed straight back.
            return _installer.Start(checker.Latest, async () =>
            {
                // Refresh before building the offer, so a plugin open for a long
                // time does not offer a stale feed read.
                await checker.RefreshAsync().ConfigureAwait(false);
                return checker.Latest;
            });
        }

        /// <summary>Feed the dashboards on-track gate from one update's status flags.</summary>
        private void FeedDashboardsGate(ref GameData data)
        {
            // The timestamp is UTC, so any timing the gate applies to state changes is not shifted
            // by local clock changes such as daylight saving.
            _dashGate.Update(new DashSessionState
            {
                GameRunning = data.GameRunning,
                InMenu = data.GameInMenu,
                Paused = data.GamePaused,
                Replay = data.GameReplay,
                // Spectating is not a GameData flag -- it ships as a property on
                // the game's telemetry payload.
                Spectating = data.NewData != null && data.NewData.Spectating,
            }, DateTime.UtcNow);
        }

        // ---- SimHub dashboards ----

        internal IDashboardsAdapter DashAdapter => _dashAdapter;

        /// <summary>
        /// These accessors return null after a failed start and after StopDashboards has run, so
        /// every caller must handle null.
        /// </summary>
        internal DashInstaller DashInstaller => _dashInstaller;

        internal DashboardsService DashService => _dashService;

        /// <summary>
        /// The dash-card source: a folder if one is given, else the plugin's
        /// embedded cards. Null when the adapter never started.
        /// </summary>
        internal IDashSource DashSource(string folder)
        {
            // Without a host no source is returned, even when a folder is given. A non-blank
            // folder takes precedence over the embedded cards.
            var host = _dashHost;
            if (host == null) return null;
            if (!string.IsNullOrWhiteSpace(folder)) return new FolderSource(folder);
            return new EmbeddedSource(host);
        }

        /// <summary>Start the SimHub-devices adapter and probe it in the background.</summary>
        private void StartDashboards()
        {
            // Wire the on-track gate up front, so it exists in any SimHub
            // state including a failed adapter start.
            this.AttachDelegate("Dashboards.OnTrack", () => _dashGate.Open);
            // Each object is built on the previous ones. The host wraps the plugin, the installer
            // takes the host and adapter, and the service takes all three plus a factory.
            try
            {
                _dashAdapter = new DashboardsAdapter(PluginManager, "[BrilaZo]");
                _dashHost = new DashHost(this);
                _dashInstaller = new DashInstaller(_dashHost, _dashAdapter);

                // The dash-card source: the plugin's embedded cards.
                var builtIn = new EmbeddedSource(_dashHost);
                // The factory returns the same EmbeddedSource instance on every call, so the
                // service always works from one built-in source.
                _dashService = new DashboardsService(
                    _dashHost, _dashAdapter, _dashInstaller,
                    () => builtIn);
                // The token source is kept in a field so StopDashboards can cancel the background
                // probe and its delays.
                _dashStop = new CancellationTokenSource();
                var stop = _dashStop.Token;
                // Poll until devices is ready rather than wait a fixed delay.
                Task.Run(() => ProbeDashboardsWhenReady(stop));
            }
            catch (Exception ex)
            {
                // Fails open: a dashboards failure must never take the plugin down. StopDashboards
                // clears and disposes what was built; the host goes too.
                StopDashboards();
                _dashHost = null;
                SimHub.Logging.Current.Error("[BrilaZo] Dashboards adapter: could not start: " + ex.Message);
            }
        }

        /// <summary>
        /// Poll the probe until devices is ready or absent, then stop.
        /// Fixed cadence, hard cap -- no backoff machinery for a short startup-only wait.
        /// </summary>
        private async Task ProbeDashboardsWhenReady(CancellationToken stop)
        {
            try
            {
                // Task.Delay with the stop token throws OperationCanceledException on cancel,
                // which the first catch below treats as a quiet shutdown.
                await Task.Delay(DashProbeFirstDelayMs, stop).ConfigureAwait(false);
                DashCapabilities caps = null;
                for (var attempt = 1; attempt <= DashProbeTries; attempt++)
                {
                    // The field is re-read on each attempt, so a StopDashboards that clears it
                    // ends the loop instead of probing a disposed adapter.
                    var adapter = _dashAdapter;
                    if (adapter == null) return;   // disposed during shutdown
                    caps = await adapter.ProbeAsync().ConfigureAwait(false);
                    // Ready devices, or a devices plugin that is absent, both end the wait at
                    // once.
                    if (caps.DevicesReady || !caps.DevicesPlugin) break;
                    // This skips the trailing delay after the final try. For example, with three
                    // tries there is one first delay and two retry delays, not three.
                    if (attempt == DashProbeTries) break;   // cap: no further idle polls
                    await Task.Delay(DashProbeRetryMs, stop).ConfigureAwait(false);
                }
                // A cancel that lands during the last probe also ends here, so capabilities are
                // neither logged nor published during shutdown.
                if (caps == null || stop.IsCancellationRequested) return;
                SimHub.Logging.Current.Info("[BrilaZo] Dashboards adapter: " + caps.Describe());

                // Publishing caps enables DashboardIssues, which starts refreshes only once
                // capabilities exist.
                _dashCaps = caps;
                var service = _dashService;
                if (service != null && caps.DevicesReady)
                {
                    // Start modes are upgraded before the start layout check, each awaited in
                    // turn. Neither runs when devices never became ready.
                    await service.UpgradeStartModesAsync().ConfigureAwait(false);
                    await service.CheckLayoutAsync("start").ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { /* disposing */ }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("[BrilaZo] Dashboards adapter: probe failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Dashboards subsystem issues for the Rig Health tile -- null
        /// when the adapter never started. Reads the current snapshot and
        /// starts a background refresh at most once per read interval.
        /// </summary>
        private List<RigIssue> DashboardIssues(DateTime now)
        {
            var service = _dashService;
            if (service == null) return null;
            var caps = _dashCaps;
            // Refreshes are throttled to one per DashHealthReadEvery, and the mark is moved before
            // the refresh starts. For example, with a 30 s interval, reads at 0 s, 10 s and 31 s
            // start refreshes only at 0 s and 31 s. No refresh starts before the probe has
            // published capabilities.
            if (caps != null && now - _dashHealthReadUtc >= DashHealthReadEvery)
            {
                _dashHealthReadUtc = now;
                // The refresh is fire-and-forget. This call returns issues from the existing
                // snapshot, so the refreshed data shows on a later read.
                Task.Run(() => service.RefreshAsync());
            }
            var page = service.Snapshot;
            // Each dashboards diagnosis becomes a Rig Health issue with a "dash-" prefixed id,
            // Error or Warning severity taken from its Error flag, and one action that opens the
            // Dashboards page.
            return DashHealth.Evaluate(new DashHealthInputs
            {
                Probed = caps != null,
                DevicesPlugin = caps?.DevicesPlugin == true,
                DevicesReady = caps?.DevicesReady == true,
                RestartPending = page.RestartLine != null,
                Cards = page.Cards,
            }).Select(d => new RigIssue
            {
                Id = "dash-" + d.Id,
                Severity = d.Error ? RigSeverity.Error : RigSeverity.Warning,
                Title = d.Title,
                Detail = d.Detail,
                Actions = { new RigAction("open-dashboards", "Open Dashboards") },
            }).ToList();
        }

        /// <summary>Cancel the probe retry and stop the event source (plugin Dispose).</summary>
        private void StopDashboards()
        {
            // Cancel throws ObjectDisposedException on an already disposed source. That is ignored
            // so the rest of the teardown still runs.
            try { _dashStop?.Cancel(); }
            catch (ObjectDisposedException) { }
            _dashInstaller = null;
            _dashService = null;
            // The field is cleared before Dispose, so the probe loop, which re-reads _dashAdapter
            // on each attempt, sees null and stops.
            var a = _dashAdapter;
            _dashAdapter = null;
            if (a == null) return;
            a.Dispose();
        }

        public bool TestSweepActive => _testSweepOn;

        // ---- Stream Deck bridge ----

        private void StartDeckBridge()
        {
            try
            {
                // On failure _deckBridge is left null and the error is logged at Info, not Error.
                _deckBridge = new DeckBridge(this);
                _deckBridge.Start();
            }
            catch (Exception ex)
            {
                // Never loud, never fatal.
                _deckBridge = null;
                SimHub.Logging.Current.Info("[BrilaZo] Deck bridge could not start: " + ex.Message);
            }
        }

        /// <summary>
        /// Write the settings-UI page images into an absolute folder. Dispatched
        /// onto the WPF thread; at most one capture runs at a time.
        /// </summary>
        internal bool StartUiCapture(string dir, string theme, out string error)
        {
            error = null;
            // Blank and relative paths are refused before any state changes, so a rejected call
            // never takes the capture flag.
            if (string.IsNullOrWhiteSpace(dir) || !Path.IsPathRooted(dir))
            {
                error = "capture-ui needs an absolute \"dir\"";
                return false;
            }
            var app = Application.Current;
            if (app == null)
            {
                error = "no WPF application";
                return false;
            }
            // CompareExchange moves the flag from 0 to 1 atomically and returns the old value. Of
            // two simultaneous callers, exactly one sees 0 and proceeds.
            if (Interlocked.CompareExchange(ref _uiCaptureRunning, 1, 0) != 0)
            {
                error = "a capture is already running";
                return false;
            }
            // InvokeAsync only queues the work, so true means the capture was scheduled, not
            // finished. Later failures reach only the log.
            app.Dispatcher.InvokeAsync<Task>(async () =>
            {
                try
                {
                    await SettingsControl.CaptureAsync(this, dir, 1400d, 1307d, 1.5, theme);
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Info("[BrilaZo] UI capture failed: " + ex);
                }
                finally
                {
                    // The flag is cleared in finally, so a failed capture does not block every
                    // later capture.
                    Interlocked.Exchange(ref _uiCaptureRunning, 0);
                }
            });
            return true;
        }

        // ---- Stream Deck bindable surface ----

        /// <summary>Invoke a named deck action. False for an unknown name.</summary>
        public bool InvokeDeckVerb(string name)
        {
            Action verb;
            // Lookup ignores case because the table uses OrdinalIgnoreCase. A null name, an
            // unknown name or a call before RegisterDeckActions returns false without running
            // anything.
            if (_deckVerbs == null || name == null || !_deckVerbs.TryGetValue(name, out verb)) return false;
            verb();
            return true;
        }

        /// <summary>
        /// The verb names the deck actions accept.
        /// Derived from the same table RegisterDeckActions fills, so the two can never drift.
        /// </summary>
        public IEnumerable<string> DeckVerbNames =>
            _deckVerbs == null ? Enumerable.Empty<string>()
                               : _deckVerbs.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase);

        /// <summary>The look and response dial names.</summary>
        public IEnumerable<string> DeckDialNames =>
            Enumerable.Concat(Enum.GetNames(typeof(LookDial)), Enum.GetNames(typeof(ResponseDial)));

        /// <summary>Register every deck verb by name with SimHub.</summary>
        private void RegisterDeckActions()
        {
            // This table is the single list of names for registration, InvokeDeckVerb and
            // DeckVerbNames. Because keys ignore case, two names differing only in case would make
            // the initializer throw.
            _deckVerbs = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
            {
                { "TogglePlugin",        () => SetEnabled(!Settings.Enabled) },
                { "PluginOn",            () => SetEnabled(true) },
                { "PluginOff",           () => SetEnabled(false) },

                { "BrightnessUp",        () => NudgeLookDial(LookDial.Brightness, DeckStep) },
                { "BrightnessDown",      () => NudgeLookDial(LookDial.Brightness, -DeckStep) },
                { "RichnessUp",          () => NudgeLookDial(LookDial.Richness, DeckStep) },
                { "RichnessDown",        () => NudgeLookDial(LookDial.Richness, -DeckStep) },
                { "SensitivityUp",       () => NudgeLookDial(LookDial.Sensitivity, DeckStep) },
                { "SensitivityDown",     () => NudgeLookDial(LookDial.Sensitivity, -DeckStep) },
                { "SmoothingUp",         () => NudgeLookDial(LookDial.Smoothing, DeckStep) },
                { "SmoothingDown",       () => NudgeLookDial(LookDial.Smoothing, -DeckStep) },
                { "LookReset",           () => ResetLookDials() },

                { "NextPreset",          () => StepPreset(1) },
                { "PreviousPreset",      () => StepPreset(-1) },
                { "PresetDefault",       () => ApplyPresetByName(DefaultProfileName, "deck") },
                { "PresetNightRace",     () => ApplyPresetByName("Night race", "deck") },
                { "PresetDayRace",       () => ApplyPresetByName("Day race", "deck") },
                { "PresetEndurance",     () => ApplyPresetByName("Endurance", "deck") },
                { "PresetRally",         () => ApplyPresetByName("Rally", "deck") },
                { "DayNightAuto",        () => ResumeDayNightAuto("deck") },

                { "ModeAutoFX",          () => SetOutputModeLive("AutoFX") },
                { "ModeClassic",         () => SetOutputModeLive("Classic") },
                { "ModeLightCast",       () => SetOutputModeLive("LightCast") },
                { "CycleMode",           () => CycleOutputMode() },
                { "ToggleFlags",         () => ToggleFlagsEnabled() },
                { "TogglePitLimiter",    () => TogglePitLimiterEnabled() },
                { "ToggleResponseLab",   () => ToggleResponseLabEnabled() },
                { "ToggleDayResponse",   () => ToggleDayResponseEnabled() },
                { "TriggerPointUp",      () => NudgeResponseDial(ResponseDial.TriggerPoint, DeckStep) },
                { "TriggerPointDown",    () => NudgeResponseDial(ResponseDial.TriggerPoint, -DeckStep) },
                { "FullBrightUp",        () => NudgeResponseDial(ResponseDial.FullBright, DeckStep) },
                { "FullBrightDown",      () => NudgeResponseDial(ResponseDial.FullBright, -DeckStep) },
                { "SwingSpeedUp",        () => NudgeResponseDial(ResponseDial.SwingSpeed, DeckStep) },
                { "SwingSpeedDown",      () => NudgeResponseDial(ResponseDial.SwingSpeed, -DeckStep) },
                { "SustainUp",           () => NudgeResponseDial(ResponseDial.Sustain, DeckStep) },
                { "SustainDown",         () => NudgeResponseDial(ResponseDial.Sustain, -DeckStep) },
                { "DayBrightnessUp",     () => NudgeResponseDial(ResponseDial.DayBrightness, DeckStep) },
                { "DayBrightnessDown",   () => NudgeResponseDial(ResponseDial.DayBrightness, -DeckStep) },
                { "DayContrastUp",       () => NudgeResponseDial(ResponseDial.DayContrast, DeckStep) },
                { "DayContrastDown",     () => NudgeResponseDial(ResponseDial.DayContrast, -DeckStep) },
                { "ReLevelSpeedUp",      () => NudgeResponseDial(ResponseDial.ReLevelSpeed, DeckStep) },
                { "ReLevelSpeedDown",    () => NudgeResponseDial(ResponseDial.ReLevelSpeed, -DeckStep) },

                { "CaptureWindshieldFrame", () => CaptureWindshieldFrame() },
                { "ToggleSampleOverlay", () => ToggleSampleOverlay() },
                { "ToggleTestSweep",     () => SetTestSweep(!_testSweepOn) },
                { "ResetCarMask",        () => ResetCockpitLearning(CurrentGame, CurrentCar) },
                { "ResetOutput",         () => ReclaimOutput() },
            };

            // Each entry becomes a SimHub action under the same name. The press delegate ignores
            // both of its arguments.
            foreach (var verb in _deckVerbs)
            {
                var run = verb.Value;   // captured: one delegate per name
                // No release action.
                this.AddAction(verb.Key, (a, b) => run(), null);
            }
            // The count logged is the table size, which matches the number of actions registered
            // in the loop above.
            SimHub.Logging.Current.Info(string.Format(
                CultureInfo.InvariantCulture, "[BrilaZo] {0} bindable actions registered", _deckVerbs.Count));
        }

        /// <summary>Expose the deck-relevant state as SimHub properties.</summary>
        private void AttachDeckProperties()
        {
            // Each property is a delegate evaluated when SimHub reads it, so values track current
            // state without any push on change.
            this.AttachDelegate("OutputMode", () => OutputMode);
            // Missing values are mapped to an empty string, false or 0, so each property always
            // yields a defined value even when a settings section, SimuLight or the car is null.
            this.AttachDelegate("ActivePreset", () => Settings.ActivePresetName ?? string.Empty);
            this.AttachDelegate("Brightness01", () => ReadLookDial(LookDial.Brightness));
            this.AttachDelegate("Richness01", () => ReadLookDial(LookDial.Richness));
            this.AttachDelegate("Sensitivity01", () => ReadLookDial(LookDial.Sensitivity));
            this.AttachDelegate("Smoothing01", () => ReadLookDial(LookDial.Smoothing));
            this.AttachDelegate("ResponseLab", () => Settings.AutoFx?.ResponseLab ?? false);
            this.AttachDelegate("DayResponse", () => Settings.AutoFx?.DayResponse ?? false);
            this.AttachDelegate("TriggerPoint01", () => ReadResponseDial(ResponseDial.TriggerPoint));
            this.AttachDelegate("FullBright01", () => ReadResponseDial(ResponseDial.FullBright));
            this.AttachDelegate("SwingSpeed01", () => ReadResponseDial(ResponseDial.SwingSpeed));
            this.AttachDelegate("Sustain01", () => ReadResponseDial(ResponseDial.Sustain));
            this.AttachDelegate("DayBrightness01", () => ReadResponseDial(ResponseDial.DayBrightness));
            this.AttachDelegate("DayContrast01", () => ReadResponseDial(ResponseDial.DayContrast));
            this.AttachDelegate("ReLevelSpeed01", () => ReadResponseDial(ResponseDial.ReLevelSpeed));
            this.AttachDelegate("FlagsEnabled", () => Settings.Flags?.Enabled ?? false);
            this.AttachDelegate("PitLimiterEnabled", () => Settings.PitLimiter?.Enabled ?? false);
            this.AttachDelegate("TestSweepActive", () => _testSweepOn);
            this.AttachDelegate("SampleOverlayVisible", () => _overlayOn);
            this.AttachDelegate("NightLevel", () => SimuLight?.NightLevel ?? 0d);
            this.AttachDelegate("Cue", () => CurrentCue());
            this.AttachDelegate("CurrentCar", () => CurrentCar ?? string.Empty);
            this.AttachDelegate("CarMaskBlocks", () => CockpitMaskBlockCount(CurrentGame, CurrentCar));
        }
    }
}
