/*
 * Exercises the dashboards service end to end in a temp folder. Each test builds a new host,
 * adapter, installer and service over its own directory, installs the embedded pack, then drives
 * installs, screen placement and layout checks. Results are read back from the saved state file
 * and the service snapshot. The Host and FakeAdapter classes below supply folders, the game's
 * screen keys and in-memory lists of screens and devices, so a test steers the outcome by filling
 * Screens and GameKeys before it calls the service. The last test checks the on-track gate's
 * timing on its own, with no service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RendaTro.Dashboards;
using RendaTro.Interop;
using Xunit;

namespace BrilaZo.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and calls Dispose after it, so every test gets
    /// its own directory and its own service, and no state carries over between tests.
    /// </summary>
    public class DashboardsTests : IDisposable
    {
        /// <summary>
        /// Edition code of the dashboard the tests install: it names the templates subfolder and
        /// the .djson inside it, and it is the key in the state's Installed map.
        /// </summary>
        private const string Code = "BrilaZo - Blank";
        /// <summary>
        /// The GUID in "N" format (32 hex digits, no hyphens) makes the folder unique to this test
        /// instance.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dash-" + Guid.NewGuid().ToString("N"));
        private readonly Host _host;
        private readonly FakeAdapter _adapter;
        private readonly DashInstaller _installer;
        private readonly DashboardsService _service;

        public DashboardsTests()
        {
            // Created before the host and adapter, whose folders all sit under it.
            Directory.CreateDirectory(_dir);
            // Built the way StartDashboards builds them: host, installer over host and adapter,
            // service over all three with the embedded pack as its built-in source.
            _host = new Host(_dir);
            // The adapter keeps its DashTemplates and DashFonts folders under the same directory,
            // so the installer's output is visible to DescribeAsync.
            _adapter = new FakeAdapter(_dir);
            // The installer shares the host and adapter with the service, so an install made
            // directly through _installer (as in the folder test) lands where the service reads
            // it.
            _installer = new DashInstaller(_host, _adapter);
            var builtIn = new EmbeddedSource(_host);
            // The factory returns the same EmbeddedSource on every call; the first test expects
            // InstallAsync(null) to install from it.
            _service = new DashboardsService(_host, _adapter, _installer, () => builtIn);
        }

        public void Dispose()
        {
            // Recursive delete. An IOException, for example from a file still held open, is
            // swallowed so that cleanup can't fail a test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Expected install path: TemplatesFolder/&lt;code&gt;/&lt;code&gt;.djson, here
        /// DashTemplates/BrilaZo - Blank/BrilaZo - Blank.djson.
        /// </summary>
        private string Installed => Path.Combine(_adapter.TemplatesFolder, Code, Code + ".djson");

        /// <summary>
        /// Loads the state file from disk on every read, so each assertion sees what the service
        /// last saved rather than a cached copy.
        /// </summary>
        private DashState State => DashState.Load(_host.StatePath, _host.UtcNow);

        [Fact]
        public async Task Installing_the_built_in_pack_writes_the_dashboard_and_records_it()
        {
            await _service.InstallAsync(null);

            Assert.True(File.Exists(Installed));
            // 1.0.0 is the version the embedded catalogue gives this edition; the folder test
            // rewrites it to 1.1.0 so that the installer has a newer version to put over it.
            Assert.Equal("1.0.0", State.Installed[Code].Version);
            Assert.True(_service.Snapshot.Installed);
            Assert.Equal("1 dashboard installed.", _service.Snapshot.ResultLine);
        }

        [Fact]
        public async Task Installing_from_a_folder_writes_its_pack_and_a_package_with_another_hash_is_refused()
        {
            string good = Path.Combine(_dir, "good");
            // Unzips the embedded pack into a plain folder, so that FolderSource reads the same
            // catalogue and package files as the built-in source.
            using (var pack = _host.OpenEmbeddedPack()) new ZipArchive(pack).ExtractToDirectory(good);

            await _service.InstallAsync(new FolderSource(good));
            Assert.True(File.Exists(Installed));
            Assert.Equal("1.0.0", State.Installed[Code].Version);

            // Same pack, a newer version, but its package is not the one the catalogue hashed.
            string bad = Path.Combine(_dir, "bad");
            using (var pack = _host.OpenEmbeddedPack()) new ZipArchive(pack).ExtractToDirectory(bad);
            string catalog = Path.Combine(bad, "catalog.json");
            // Only the quoted version text changes. Everything else in the catalogue, including
            // the package hash it lists, stays as it was.
            File.WriteAllText(catalog, File.ReadAllText(catalog).Replace("\"1.0.0\"", "\"1.1.0\""));
            // One extra byte is enough. The test expects the package to be refused by its
            // checksum, whatever the zip still holds.
            File.AppendAllText(Path.Combine(bad, "blank-16x9.zip"), " ");
            // Captured so the test can show that the refused update leaves the installed file byte
            // for byte as it was.
            string before = File.ReadAllText(Installed);

            // Called on the installer directly to get the per-item report with each code's outcome
            // and detail.
            DashInstallReport report = await _installer.InstallAsync(new FolderSource(bad));

            Assert.Equal("rejected", report.Items.Single(i => i.Code == Code).Outcome);
            Assert.Contains("checksum", report.Items.Single().Detail);
            Assert.Equal(before, File.ReadAllText(Installed));
            // Only the two files from the first install may remain, so no temporary or
            // half-extracted file is left beside them. Ordinal sorting puts ".djson" before
            // ".djson.metadata", because it is a prefix of it.
            Assert.Equal(new[] { Code + ".djson", Code + ".djson.metadata" },
                Directory.GetFiles(Path.GetDirectoryName(Installed)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // The state still records 1.0.0: a refused package changes neither the disk nor the
            // state.
            Assert.Equal("1.0.0", State.Installed[Code].Version);
        }

        [Fact]
        public async Task Switching_on_places_the_dashboard_on_a_free_screen_never_the_game_s_or_the_main_one()
        {
            // Three 1920×1080 screens side by side at x 0, 1920 and 3840; only MAIN is primary.
            _adapter.Screens.AddRange(new[]
            {
                Screen("MAIN", 0, primary: true),
                Screen("GAME", 1920),
                Screen("FREE", 3840),
            });
            // GameKeys feeds the host's GameScreenKeys, which marks GAME as a screen the game
            // uses.
            _host.GameKeys.Add("GAME");
            await _service.InstallAsync(null);

            // "blank" is the design id; the device spec created for it carries the edition code.
            await _service.SetOnAsync("blank", true);

            // Exactly one device is created. With MAIN and GAME excluded, FREE is the only screen
            // left.
            DashDeviceSpec spec = _adapter.Devices.Values.Single();
            Assert.Equal("FREE", spec.Screen.Key);
            Assert.Equal(Code, spec.Code);
            Assert.Equal(DashStart.OnTrack, spec.Start);
            Assert.Equal(_host.OnTrackExpression, spec.OpenWhen);
            // The chosen screen is also stored in the design's Applied map, as the value
            // SaveScreenAsync returned, which in this adapter is the screen's Key.
            Assert.Equal("FREE", (string)State.Designs["blank"].Applied["Screen"]);
            Assert.True(_service.Snapshot.Cards.Single().On);
        }

        [Fact]
        public async Task Without_a_free_screen_nothing_is_switched_on_and_the_card_says_why()
        {
            // Only the primary and the game's screen, so once both are excluded nothing remains.
            _adapter.Screens.AddRange(new[] { Screen("MAIN", 0, primary: true), Screen("GAME", 1920) });
            _host.GameKeys.Add("GAME");
            await _service.InstallAsync(null);

            await _service.SetOnAsync("blank", true);

            // Neither a device nor a design entry is created, so the refusal leaves no partial
            // state behind.
            Assert.Empty(_adapter.Devices);
            Assert.False(State.Designs.ContainsKey("blank"));
            DashCard card = _service.Snapshot.Cards.Single();
            Assert.Equal(DashCardProblem.NoFreeScreen, card.Problem);
            Assert.StartsWith("Needs a second screen", card.Message);
        }

        [Fact]
        public async Task A_dashboard_on_a_screen_the_game_takes_over_moves_to_a_free_one_or_pauses()
        {
            // No game screens are set yet; the test expects LEFT to be chosen over RIGHT.
            _adapter.Screens.AddRange(new[] { Screen("MAIN", 0, primary: true), Screen("LEFT", 1920), Screen("RIGHT", 3840) });
            await _service.InstallAsync(null);
            await _service.SetOnAsync("blank", true);
            Assert.Equal("LEFT", _adapter.Devices.Values.Single().Screen.Key);

            // The game now spans LEFT: the dashboard moves to RIGHT.
            _host.GameKeys.Add("LEFT");
            // The layout check reads the game's screens from the host again and moves the device
            // off a screen the game now takes.
            await _service.CheckLayoutAsync("test");
            Assert.Equal("RIGHT", _adapter.Devices.Values.Single().Screen.Key);
            // The message gives the design title, the new screen's size and its side.
            Assert.Equal("Blank moved to your 1920×1080 (right).", _service.Snapshot.Cards.Single().Message);

            // The game takes RIGHT too: nowhere free is left, so it pauses (device switched off).
            _host.GameKeys.Add("RIGHT");
            await _service.CheckLayoutAsync("test");
            // The device is switched off but not removed. RemoveAsync would also drop its Enabled
            // entry, and then this indexer would throw KeyNotFoundException.
            Assert.False(_adapter.Enabled[DashIds.DeviceId("blank")]);
            // The pause is recorded in the state file's Applied map, so it is still there after a
            // reload.
            Assert.True((bool)State.Designs["blank"].Applied["Paused"]);
            Assert.Equal(DashCardProblem.GameOnScreen, _service.Snapshot.Cards.Single().Problem);

            // RIGHT is free again: it goes back on, and the card no longer says paused.
            _host.GameKeys.Remove("RIGHT");
            await _service.CheckLayoutAsync("test");
            // Back on, on RIGHT, and the card shows the move message again in place of the
            // GameOnScreen problem.
            Assert.True(_adapter.Enabled[DashIds.DeviceId("blank")]);
            Assert.Equal("Blank moved to your 1920×1080 (right).", _service.Snapshot.Cards.Single().Message);
        }

        [Fact]
        public void The_on_track_gate_opens_after_the_time_on_track_and_closes_after_the_time_off()
        {
            // The gate needs no host: Update takes the session state and the current time and
            // returns whether the gate is open.
            var gate = new DashSessionGate();
            var on = new DashSessionState { GameRunning = true };
            DateTime t = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);

            // The first sample starts the clock. At 1.9 s the gate is still shut and at OpenAfter
            // it opens, so OpenAfter is longer than 1.9 s.
            Assert.False(gate.Update(on, t));
            Assert.False(gate.Update(on, t + TimeSpan.FromSeconds(1.9)));
            Assert.True(gate.Update(on, t + DashSessionGate.OpenAfter));

            // A replay is off track: the gate holds until the time off has passed.
            var replay = new DashSessionState { GameRunning = true, Replay = true };
            DateTime off = t + TimeSpan.FromSeconds(5);
            // Going off track doesn't shut the gate at once. It is still open 9.9 s later and
            // shuts at CloseAfter, so CloseAfter is longer than 9.9 s.
            Assert.True(gate.Update(replay, off));
            Assert.True(gate.Update(replay, off + TimeSpan.FromSeconds(9.9)));
            Assert.False(gate.Update(replay, off + DashSessionGate.CloseAfter));
        }

        private static MonitorInfo Screen(string key, int x, bool primary = false)
        {
            // Every test screen is 1920×1080 on one row at y 0. Key, Name and Location all take
            // the given key, so lookups and messages use it throughout.
            return new MonitorInfo { Key = key, Name = key, Location = key, X = x, Y = 0, Width = 1920, Height = 1080, IsPrimary = primary, Attached = true };
        }

        /// <summary>The plug-in's DashHost, with its folders in a temp folder.</summary>
        private sealed class Host : IDashboardsHost
        {
            /// <summary>
            /// The host keeps every path under the test directory. Log and Warn discard their
            /// messages.
            /// </summary>
            private readonly string _dir;
            public Host(string dir) { _dir = dir; }
            public readonly List<string> GameKeys = new List<string>();
            public string LogTag => "[BrilaZo]";
            public string DataFolder => Path.Combine(_dir, "BrilaZo");
            public string StatePath => Path.Combine(_dir, "BrilaZo.Dashboards.json");
            /// <summary>
            /// The plug-in version comes from the assembly that holds DashInstaller, the code under
            /// test.
            /// </summary>
            public Version PluginVersion => typeof(DashInstaller).Assembly.GetName().Version;
            public DateTime UtcNow => DateTime.UtcNow;
            /// <summary>
            /// Fixed when the host is built, while UtcNow moves on with the clock.
            /// </summary>
            public DateTime SimHubStartedUtc { get; } = DateTime.UtcNow;
            /// <summary>
            /// The embedded pack is read from that same assembly's manifest resources; the caller
            /// owns the stream, and the tests dispose it with using.
            /// </summary>
            public Stream OpenEmbeddedPack() => typeof(DashInstaller).Assembly.GetManifestResourceStream("SafxDashPack.zip");
            /// <summary>
            /// Returns a copy, so a test that edits GameKeys later doesn't change a list the
            /// service already holds.
            /// </summary>
            public IReadOnlyList<string> GameScreenKeys() => GameKeys.ToList();
            public string OnTrackExpression => "[BrilaZoPlugin.Dashboards.OnTrack]";
            public void Log(string message) { }
            public void Warn(string message) { }
        }

        /// <summary>
        /// SimHub's side as the adapter shows it: Dash Studio lists what is in DashTemplates, and
        /// devices are kept by id.
        /// </summary>
        private sealed class FakeAdapter : IDashboardsAdapter
        {
            public FakeAdapter(string dir)
            {
                TemplatesFolder = Path.Combine(dir, "DashTemplates");
                FontsFolder = Path.Combine(dir, "DashFonts");
            }

            /// <summary>
            /// Tests add screens here before calling the service; ScreensAsync hands out a new copy
            /// on each call.
            /// </summary>
            public readonly List<MonitorInfo> Screens = new List<MonitorInfo>();
            /// <summary>
            /// Device specs by id, as CreateAsync or UpdateAsync last stored them.
            /// </summary>
            public readonly Dictionary<Guid, DashDeviceSpec> Devices = new Dictionary<Guid, DashDeviceSpec>();
            /// <summary>
            /// Kept apart from the spec so that SetEnabledAsync can switch a device without
            /// touching its spec; UpdateAsync overwrites it from spec.Enabled.
            /// </summary>
            public readonly Dictionary<Guid, bool> Enabled = new Dictionary<Guid, bool>();

            public string TemplatesFolder { get; }
            public string FontsFolder { get; }
            /// <summary>
            /// No dashboard window is ever reported open.
            /// </summary>
            public IReadOnlyList<DashWindow> Windows => new DashWindow[0];
            /// <summary>
            /// Handlers are neither stored nor raised, so this event never fires.
            /// </summary>
            public event EventHandler ScreensChanged { add { } remove { } }

            public Task<DashCapabilities> ProbeAsync() => Task.FromResult(new DashCapabilities { DevicesPlugin = true, DevicesReady = true });
            public Task<IReadOnlyList<MonitorInfo>> ScreensAsync() => Task.FromResult<IReadOnlyList<MonitorInfo>>(Screens.ToList());
            /// <summary>
            /// A screen is saved as its Key and found by that Key. FirstOrDefault returns null once
            /// the screen is no longer in Screens.
            /// </summary>
            public Task<string> SaveScreenAsync(MonitorInfo screen) => Task.FromResult(screen.Key);
            public Task<MonitorInfo> FindScreenAsync(string saved) => Task.FromResult(Screens.FirstOrDefault(s => s.Key == saved));

            /// <summary>
            /// A dashboard counts as listed exactly when its folder exists under TemplatesFolder,
            /// so the listing follows what the installer wrote.
            /// </summary>
            public Task<DashListing> DescribeAsync(string code) =>
                Task.FromResult(new DashListing { Code = code, Listed = Directory.Exists(Path.Combine(TemplatesFolder, code)) });

            public Task<DashResult> RefreshFontsAsync() => Task.FromResult(DashResult.Done("refreshed"));
            public bool FontFacesDeclare(string family) => true;
            /// <summary>
            /// No dashboard is ever reported in use.
            /// </summary>
            public Task<ISet<string>> DashboardsInUseAsync() => Task.FromResult<ISet<string>>(new HashSet<string>());
            public Task<DashResult> PinHtmlRendererAsync(string code) => Task.FromResult(DashResult.Done("pinned"));

            /// <summary>
            /// Returns only requested ids that exist. Enabled[d.Id] is always present for them,
            /// because UpdateAsync sets both maps together.
            /// </summary>
            public Task<IReadOnlyList<DashDevice>> DevicesAsync(IEnumerable<Guid> ids) =>
                Task.FromResult<IReadOnlyList<DashDevice>>(Devices.Values.Where(d => ids.Contains(d.Id))
                    .Select(d => new DashDevice { Id = d.Id, Name = d.Name, Code = d.Code, Enabled = Enabled[d.Id], Screen = d.Screen }).ToList());

            public Task<DashResult> CreateAsync(DashDeviceSpec spec)
            {
                // Creating an id that already exists fails with "exists"; otherwise creating a
                // device is the same as an update.
                if (Devices.ContainsKey(spec.Id)) return Task.FromResult(DashResult.Fail("exists", "exists"));
                return UpdateAsync(spec);
            }

            public Task<DashResult> UpdateAsync(DashDeviceSpec spec)
            {
                Devices[spec.Id] = spec;
                Enabled[spec.Id] = spec.Enabled;
                return Task.FromResult(DashResult.Done("done"));
            }

            public Task<DashResult> SetEnabledAsync(Guid id, bool enabled)
            {
                // Switching an unknown id fails with "missing" instead of adding an Enabled entry,
                // which keeps the two maps in step.
                if (!Devices.ContainsKey(id)) return Task.FromResult(DashResult.Fail("missing", "no device"));
                Enabled[id] = enabled;
                return Task.FromResult(DashResult.Done("switched"));
            }

            public Task<DashResult> RemoveAsync(Guid id)
            {
                // Removing an unknown id still succeeds; only the message changes from "removed"
                // to "not there".
                Enabled.Remove(id);
                return Task.FromResult(DashResult.Done(Devices.Remove(id) ? "removed" : "not there"));
            }

            public Task<DashResult> ShowNowAsync(Guid id) => Task.FromResult(DashResult.Done("shown"));
            /// <summary>
            /// Opening a window always fails here, so nothing in these tests is shown in a plain
            /// window.
            /// </summary>
            public Task<DashResult> OpenWindowAsync(string key, string code, MonitorInfo screen) => Task.FromResult(DashResult.Fail("no-wpf", "no windows here"));
            public Task<DashResult> CloseWindowAsync(string key) => Task.FromResult(DashResult.Done("not open"));
            public void KeepOnScreens(IReadOnlyList<DashKeepTarget> targets) { }
            public void Dispose() { }
        }
    }
}
