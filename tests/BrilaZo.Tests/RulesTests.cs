// Rules, branches and error paths the plug-in's jobs rest on, through the project's own code: the
// rig-health capture and fingerprint checks, the dashboards' layout check, state file, catalogue,
// package and install plan, and the update installer's download-address rule.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RendaTro.Dashboards;
using RendaTro.Health;
using RendaTro.Interop;
using RendaTro.Updates;
using Xunit;

namespace BrilaZo.Tests
{
    /// <summary>
    /// Each test instance gets its own temp directory, deleted in Dispose; an IOException during
    /// cleanup is ignored.
    /// </summary>
    public class RulesTests : IDisposable
    {
        /// <summary>
        /// Created in the field initialiser, so the directory exists before any test runs; FullName
        /// gives its absolute path.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "brilazo-rules-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        // ---- Rig health ----

        private static MonitorInfo Mon(int x, int w = 1920, int h = 1080, bool attached = true, bool primary = false) =>
            new MonitorInfo { Name = "Screen " + x, Key = "DISPLAY" + x, X = x, Y = 0, Width = w, Height = h, Attached = attached, IsPrimary = primary };

        /// <summary>
        /// Three 1920×1080 screens at x 0, 1920 and 3840, with the middle one primary: the
        /// arrangement the checker reads as three.
        /// </summary>
        private static List<MonitorInfo> Row() => new List<MonitorInfo> { Mon(0), Mon(1920, primary: true), Mon(3840) };

        /// <summary>
        /// Capture and output are on, one device is connected, and the capture last changed 60 s
        /// ago. Resolved keeps only the attached screens from Chosen, so a detached screen counts
        /// as chosen but not captured.
        /// </summary>
        private static RigHealthInputs Rig(List<MonitorInfo> monitors, List<MonitorInfo> resolved, int frameW, int frameH, string layout) =>
            new RigHealthInputs
            {
                AdapterAvailable = true,
                Capture = new CaptureProbe
                {
                    OutputOn = true, ScreenCaptureOn = true, FrameWidth = frameW, FrameHeight = frameH,
                    Selection = new CaptureSelection { Mode = "Main", Chosen = resolved.ToList(), Resolved = resolved.Where(m => m.Attached).ToList() }
                },
                Monitors = monitors,
                Layout = layout,
                Devices = new List<DeviceLiveness> { new DeviceLiveness { DeviceId = "bar-1", Name = "Left bar", Connected = true } },
                SecondsSinceCaptureChange = 60
            };

        private static string[] Ids(RigHealthResult r) => r.Issues.Select(i => i.Id).ToArray();

        [Fact]
        public void Screens_read_as_one_or_three_by_their_arrangement_and_a_capture_with_a_screen_missing_is_Unknown()
        {
            // One screen 2560 wide reads as one. A single screen 5760 wide, three times 1920,
            // reads as three.
            Assert.Equal(ScreenShape.One, RigHealthChecker.ClassifyScreens(new[] { Mon(0, 2560) }));
            Assert.Equal(ScreenShape.Three, RigHealthChecker.ClassifyScreens(new[] { Mon(0, 5760) }));   // Surround: one wide screen
            Assert.Equal(ScreenShape.Three, RigHealthChecker.ClassifyScreens(Row()));
            // The screens sit 2200 px apart, so 280 px separates each 1920-wide screen from the
            // next, and the row reads as Other.
            Assert.Equal(ScreenShape.Other, RigHealthChecker.ClassifyScreens(new[] { Mon(0), Mon(2200), Mon(4400) }));   // 9% gap
            // Two screens are neither one nor three.
            Assert.Equal(ScreenShape.Other, RigHealthChecker.ClassifyScreens(new[] { Mon(0), Mon(1920) }));

            // The same 5760×1080 frame over the row gives Three when the last argument is 0 and
            // Unknown when it is 1.
            Assert.Equal(ScreenShape.Three, RigHealthChecker.ClassifyCapture(Row(), 5760, 1080, 0));
            Assert.Equal(ScreenShape.Unknown, RigHealthChecker.ClassifyCapture(Row(), 5760, 1080, 1));

            // "triple" in lower case still maps to Three, and a null layout maps to One.
            Assert.Equal(ScreenShape.Three, RigHealthChecker.LayoutShape("triple"));
            Assert.Equal(ScreenShape.One, RigHealthChecker.LayoutShape(null));
        }

        [Fact]
        public void Layout_and_capture_shape_mismatch_is_raised_once_settled_unless_kept_and_never_on_a_stale_frame()
        {
            // Triple layout, one screen captured: warn, and offer the three main screens.
            var one = Rig(Row(), new List<MonitorInfo> { Mon(1920, primary: true) }, 1920, 1080, "Triple");
            var issue = Assert.Single(RigHealthChecker.Evaluate(one).Issues);
            Assert.Equal("shape-mismatch", issue.Id);
            Assert.Equal(RigSeverity.Warning, issue.Severity);
            // Two fixes are offered, in this order: capture the main row, or set the layout to
            // Single.
            Assert.Equal(new[] { "main-row", "layout-single" }, issue.Actions.Select(a => a.Id));
            Assert.Equal("Capture my 3 main screens", issue.Actions[0].Label);

            // A layout kept for "one" silences the warning for a one-screen capture.
            one.LayoutKeptFor = "one";
            Assert.Empty(RigHealthChecker.Evaluate(one).Issues);
            one.LayoutKeptFor = null;
            // Only 5 s have passed since the capture changed. That is too soon, so the check says
            // nothing; Rig's 60 s is past the wait.
            one.SecondsSinceCaptureChange = 5;
            Assert.Empty(RigHealthChecker.Evaluate(one).Issues);

            // Three screens captured with no layout set: the layout is read as Single.
            var three = Rig(Row(), Row(), 5760, 1080, null);
            issue = Assert.Single(RigHealthChecker.Evaluate(three).Issues);
            Assert.Equal("The lights watch three screens, but your layout is Single", issue.Title);
            // The only action offered is to switch the layout to Triple.
            Assert.Equal(new[] { "layout-triple" }, issue.Actions.Select(a => a.Id));

            // The same three screens with a 16:9 frame still in hand: a stale frame, nothing to say.
            three.Capture.FrameWidth = 1920;
            Assert.Empty(RigHealthChecker.Evaluate(three).Issues);
        }

        [Fact]
        public void A_changed_setup_against_the_fingerprint_warns_offering_restore_only_when_possible_and_a_move_is_rerecorded()
        {
            var centre = new List<MonitorInfo> { Mon(1920, primary: true) };
            var i = Rig(Row(), centre, 1920, 1080, "Single");
            // The fingerprint records the three-screen row and a 5760×1080 frame, while only the
            // centre screen is captured now.
            i.Fingerprint = RigHealthChecker.Record(Row(), 5760, 1080);

            var r = RigHealthChecker.Evaluate(i);
            var issue = Assert.Single(r.Issues);
            Assert.Equal("screens-changed", issue.Id);
            // Restore is offered first because every recorded screen is still attached.
            Assert.Equal(new[] { "restore-screens", "accept-screens", "open-screens" }, issue.Actions.Select(a => a.Id));
            Assert.False(r.RecordFingerprint);
            // RestoreTargets matches the recorded screens against the current ones; here they come
            // back in row order by X.
            Assert.Equal(new[] { 0, 1920, 3840 }, RigHealthChecker.RestoreTargets(i.Fingerprint, Row()).Select(m => m.X));

            // The other two screens are unplugged: nothing to go back to.
            i.Monitors = centre;
            // With only the centre screen attached, the restore action is dropped.
            issue = Assert.Single(RigHealthChecker.Evaluate(i).Issues);
            Assert.Equal(new[] { "accept-screens", "open-screens" }, issue.Actions.Select(a => a.Id));

            // Same screen, same shape, another place: no warning, just a new fingerprint.
            i.Fingerprint = RigHealthChecker.Record(new[] { Mon(0) }, 1920, 1080);
            r = RigHealthChecker.Evaluate(i);
            Assert.Empty(r.Issues);
            // RecordFingerprint tells the caller to save a new fingerprint instead of warning.
            Assert.True(r.RecordFingerprint);
        }

        [Fact]
        public void Missing_captured_screens_give_one_issue_worded_for_all_gone_fallback_or_some_gone()
        {
            // All gone (Surround switched): an error, and no second "no picture" error on top.
            var gone = Rig(new List<MonitorInfo> { Mon(-1920, primary: true) },
                new List<MonitorInfo> { Mon(0, attached: false), Mon(1920, attached: false), Mon(3840, attached: false) }, 0, 0, "Triple");
            // 30 s without a picture, yet the test expects only the missing-screens error.
            gone.SecondsWithoutPicture = 30;
            var issue = Assert.Single(RigHealthChecker.Evaluate(gone).Issues);
            Assert.Equal(("screens-missing", RigSeverity.Error), (issue.Id, issue.Severity));
            Assert.Contains("none of them is connected", issue.Detail);
            // Recovery offers the main row or the screens page.
            Assert.Equal(new[] { "main-row", "open-screens" }, issue.Actions.Select(a => a.Id));

            // A specific screen gone: SimHub fell back to the main one, which is already captured.
            var main = Mon(0, primary: true);
            var specific = Rig(new List<MonitorInfo> { main }, new List<MonitorInfo> { main }, 1920, 1080, "Single");
            // Mode "Specific": the chosen screen is detached, while the resolved one is the main
            // screen.
            specific.Capture.Selection = new CaptureSelection
                { Mode = "Specific", Chosen = { Mon(1920, attached: false) }, Resolved = { main } };
            issue = Assert.Single(RigHealthChecker.Evaluate(specific).Issues);
            Assert.Equal(("screens-missing", RigSeverity.Error), (issue.Id, issue.Severity));
            Assert.Contains("fallen back to your main screen", issue.Detail);
            // Only the screens page is offered, with no main-row action, unlike the all-gone case.
            Assert.Equal(new[] { "open-screens" }, issue.Actions.Select(a => a.Id));

            // One of three gone: a warning.
            var some = Rig(Row(), new List<MonitorInfo> { Mon(0), Mon(1920, primary: true), Mon(3840, attached: false) }, 3840, 1080, "Triple");
            issue = Assert.Single(RigHealthChecker.Evaluate(some).Issues);
            Assert.Equal(("screens-missing", RigSeverity.Warning), (issue.Id, issue.Severity));
            // The title counts the missing screens against all the chosen ones.
            Assert.Equal("1 of the 3 screens the lights watch is missing", issue.Title);
        }

        // ---- Dashboards: layout check ----

        private static readonly DateTime T0 = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Key, Name and Serial all take the serial, so a screen keeps its id across a resolution
        /// change, as the next test shows.
        /// </summary>
        private static MonitorInfo Dash(string serial, int x, int y = 0, int w = 1920, int h = 1080, bool primary = false) =>
            new MonitorInfo { Key = serial, Name = serial, Serial = serial, X = x, Y = y, Width = w, Height = h, IsPrimary = primary, Attached = true };

        private static string[] Kinds(List<DashLayoutFinding> f) => f.Select(x => x.Kind).ToArray();

        [Fact]
        public void Layout_check_names_an_unplugged_added_or_resized_screen_by_its_row_place_and_a_dashboard_paused_by_the_game()
        {
            string[] game = { "L", "C", "R" };
            // Take snapshots the screens together with the game's screen keys and a time.
            var known = DashLayout.Take(new[] { Dash("MAIN", -1920, primary: true), Dash("L", 0), Dash("C", 1920), Dash("R", 3840) }, game, T0);
            // R unplugged, C now 2560×1440 (its id, from the serial, survives), a new screen on the right.
            var now = DashLayout.Take(new[] { Dash("MAIN", -1920, primary: true), Dash("L", 0), Dash("C", 1920, w: 2560, h: 1440), Dash("NEW", 4480) }, game, T0);

            // Findings come in the order missing, new, resolution. Game screens are named by their
            // place in the row (L, C and R read as left, centre and right) along with their size.
            var f = DashLayoutCheck.Compare(known, now);
            Assert.Equal(new[] { "missing", "new", "resolution" }, Kinds(f));
            Assert.Equal("Your right game screen (1920×1080) isn't connected.", f[0].Text);
            Assert.True(f[0].GameRow);
            // A newly added screen is only Info.
            Assert.Equal(DashSeverity.Info, f[1].Severity);
            Assert.Equal("Your centre game screen (1920×1080) changed from 1920×1080 to 2560×1440.", f[2].Text);

            // A dashboard on a screen the game now uses is reported even with no saved layout.
            var paused = Assert.Single(DashLayoutCheck.Compare(null, now,
                new Dictionary<string, string> { [DashScreenId.Of(Dash("C", 1920))] = "Blank", [DashScreenId.Of(Dash("MAIN", 0))] = "Other" }));
            Assert.Equal(("dash-on-game", DashSeverity.Error), (paused.Kind, paused.Severity));
            Assert.StartsWith("Blank was on a screen the game now uses", paused.Text);
        }

        [Fact]
        public void Layout_check_reports_swapped_game_screens_and_a_new_step_of_more_than_8_px()
        {
            string[] game = { "L", "C", "R" };
            // Builds a three-screen layout from the left screen's X, the centre screen's Y and the
            // right screen's X.
            DashLayout Layout(int lx, int cy, int rx) => DashLayout.Take(new[] { Dash("L", lx), Dash("C", 1920, cy), Dash("R", rx) }, game, T0);
            var known = Layout(0, 0, 3840);

            Assert.Empty(DashLayoutCheck.Compare(known, Layout(0, 0, 3840)));
            // L and R have swapped places by X, which is reported as row-order.
            Assert.Equal(new[] { "row-order" }, Kinds(DashLayoutCheck.Compare(known, Layout(3840, 0, 0))));
            // An 8 px vertical step is tolerated; the test name puts the limit at more than 8 px.
            Assert.Empty(DashLayoutCheck.Compare(known, Layout(0, 8, 3840)));

            // A 30 px drop on the centre screen is reported with its size and which screen is
            // lower.
            var step = Assert.Single(DashLayoutCheck.Compare(known, Layout(0, 30, 3840)));
            Assert.Equal("row-misaligned", step.Kind);
            Assert.Equal("Your game screens don't line up in Windows: the centre one is 30 px lower than the others.", step.Text);

            // Already stepped when saved: not raised again.
            Assert.Empty(DashLayoutCheck.Compare(Layout(0, 20, 3840), Layout(0, 30, 3840)));
        }

        // ---- Dashboards: state file ----

        [Fact]
        public void State_file_V1_is_migrated_a_corrupt_one_is_kept_aside_and_a_newer_one_is_never_written()
        {
            // The path is under this test's own directory, so moving the file aside or rewriting
            // it touches nothing else.
            string path = Path.Combine(_dir, "BrilaZo.Dashboards.json");

            // A version 1 file. Its design screen "wide" loads as "default", and its old default
            // screen value loads as "auto".
            File.WriteAllText(path, "{\"V\":1,\"DefaultScreen\":\"l:Left|PCI1\",\"Designs\":{\"blank\":{\"On\":true,\"Screen\":\"wide\"}},"
                + "\"Installed\":{\"BrilaZo - Blank\":{\"Version\":\"1.0.0\",\"Files\":{\"Blank.djson\":\"ab\"}}}}");
            var v1 = DashState.Load(path, T0);
            Assert.False(v1.ReadOnly);
            Assert.Equal(("default", "auto"), (v1.Designs["blank"].Screen, v1.DefaultScreen));
            // Installed codes and file names are looked up ignoring case.
            Assert.Equal("ab", v1.Installed["brilazo - blank"].Files["blank.DJSON"]);
            // Saving the migrated state writes the current version number.
            Assert.True(v1.Save(path, out string error), error);
            Assert.Equal(DashState.CurrentV, (int)JObject.Parse(File.ReadAllText(path))["V"]);
            Assert.True(DashState.Load(path, T0).Designs["blank"].On);

            // Truncated JSON is treated as corrupt.
            File.WriteAllText(path, "{\"V\":2,\"Designs\":{");
            var bad = DashState.Load(path, T0);
            // The corrupt file is moved aside under a name with a timestamp from the given time,
            // and a fresh, writable state is returned.
            Assert.True(bad.Fresh);
            Assert.False(bad.ReadOnly);
            Assert.False(File.Exists(path));
            Assert.True(File.Exists(path + ".bad-20240101-120000"));

            string newer = "{\"V\":3,\"DefaultScreen\":\"auto\",\"Designs\":{}}";
            File.WriteAllText(path, newer);
            var v3 = DashState.Load(path, T0);
            // Version 3 is newer than this build writes, so the state loads read-only, and Save
            // refuses without touching the file.
            Assert.True(v3.ReadOnly);
            Assert.False(v3.Save(path, out error));
            Assert.Contains("newer plugin", error);
            Assert.Equal(newer, File.ReadAllText(path));

            // A newer file this build can't read is left in place too.
            string changed = "{\"V\":3,\"Designs\":5}";
            // A number where Designs should be is unreadable, but because the version is newer the
            // file is left in place rather than moved aside.
            File.WriteAllText(path, changed);
            Assert.True(DashState.Load(path, T0.AddMinutes(1)).ReadOnly);
            Assert.Equal(changed, File.ReadAllText(path));
        }

        // ---- Dashboards: catalogue, package, plan ----

        private const string CatalogJson =
            "{\"schema\":1,\"minPlugin\":\"1.0.0\",\"designs\":[{\"id\":\"blank\",\"editions\":[{\"code\":\"BrilaZo - Blank\","
            + "\"package\":\"blank.zip\",\"version\":\"1.0.0\",\"width\":1920,\"height\":1080}]}]}";

        [Fact]
        public void Catalogue_is_refused_whole_with_a_clear_error_for_each_bad_entry()
        {
            // The valid catalogue parses to its one edition, with no error.
            Assert.Equal("BrilaZo - Blank", DashCatalog.Parse(CatalogJson, new Version(1, 0, 0), out string error).Editions.Single().Code);
            Assert.Null(error);

            // Applies one edit to a fresh copy of the valid catalogue, expects the whole catalogue
            // to be refused (null) and returns the error text.
            string Refused(Action<JObject> edit)
            {
                var o = JObject.Parse(CatalogJson);
                edit(o);
                Assert.Null(DashCatalog.Parse(o.ToString(), new Version(1, 0, 0), out string why));
                return why;
            }
            JObject Edition(JObject o) => (JObject)o["designs"][0]["editions"][0];

            // Each edit breaks exactly one rule, and each time the whole catalogue is refused, not
            // only the faulty design.
            Assert.Contains("schema 2", Refused(o => o["schema"] = 2));
            Assert.Contains("need plugin 1.1.0 or later", Refused(o => o["minPlugin"] = "1.1.0"));
            // Capital letters fail the lowercase-words rule.
            Assert.Contains("is not lowercase words joined by hyphens", Refused(o => o["designs"][0]["id"] = "Grand-Prix"));
            Assert.Contains("does not start with", Refused(o => Edition(o)["code"] = "Other - Blank"));
            // A package name that holds a path is refused, so package names stay plain file names.
            Assert.Contains("is not a plain file name", Refused(o => Edition(o)["package"] = "../blank.zip"));
            Assert.Contains("is not major.minor.patch", Refused(o => Edition(o)["version"] = "1.0"));
            Assert.Contains("a value of the wrong kind", Refused(o => Edition(o)["width"] = "wide"));
            // fonts as an array that holds a number.
            Assert.Contains("a value of the wrong kind", Refused(o => o["fonts"] = new JArray(1)));
            // Codes are compared ignoring case, so "BrilaZo - BLANK" collides with "BrilaZo -
            // Blank".
            Assert.Contains("appears twice", Refused(o => ((JArray)o["designs"]).Add(new JObject
            {
                ["id"] = "blank-2",
                ["editions"] = new JArray(new JObject { ["code"] = "BrilaZo - BLANK", ["package"] = "b2.zip", ["version"] = "1.0.0" })
            })));
        }

        /// <summary>
        /// leaveOpen keeps the MemoryStream usable once the archive is disposed; disposing writes
        /// the zip's central directory, and rewinding to 0 readies the stream for reading.
        /// </summary>
        private static MemoryStream Zip(params (string Name, string Text)[] entries)
        {
            var mem = new MemoryStream();
            using (var zip = new ZipArchive(mem, ZipArchiveMode.Create, true))
                foreach (var (name, text) in entries)
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
            mem.Position = 0;
            return mem;
        }

        [Fact]
        public void Package_with_a_file_outside_its_folder_or_another_Title_is_refused_and_not_unpacked()
        {
            const string code = "BrilaZo - Blank";
            // Both files sit inside a folder named after the code, and both carry the code as
            // their Title.
            var djson = (code + "/" + code + ".djson", "{\"Metadata\":{\"Title\":\"" + code + "\"}}");
            var meta = (code + "/" + code + ".djson.metadata", "{\"Title\":\"" + code + "\",\"DashboardVersion\":\"1.0.0\"}");

            // A good package reports the DashboardVersion from its metadata.
            Assert.Equal(new Version(1, 0, 0), DashPackage.Verify(Zip(djson, meta), code, null, out string error).Version);

            // An entry path with ".." escapes the code folder.
            Assert.Null(DashPackage.Verify(Zip(djson, meta, (code + "/../evil.js", "x")), code, null, out error));
            Assert.Contains("has a file outside its folder", error);
            // An entry in another top-level folder is refused as well.
            Assert.Null(DashPackage.Verify(Zip(djson, meta, ("Other/x.png", "x")), code, null, out error));
            Assert.Contains("has a file outside its folder", error);
            // The Title is checked in the .djson and in the metadata separately.
            Assert.Null(DashPackage.Verify(Zip((djson.Item1, "{\"Metadata\":{\"Title\":\"BrilaZo - Other\"}}"), meta), code, null, out error));
            Assert.Contains("inside its .djson", error);
            Assert.Null(DashPackage.Verify(Zip(djson, (meta.Item1, "{\"Title\":\"BrilaZo - Other\"}")), code, null, out error));
            Assert.Contains("in its metadata", error);

            string folder = Path.Combine(_dir, "templates", code);
            // The escaping entry comes first, and no evil.js appears anywhere under the test
            // directory afterwards, so paths are checked before anything is written.
            Assert.False(DashPackage.Extract(Zip((code + "/../../evil.js", "x"), djson), code, folder, out error));
            Assert.Contains("outside its folder", error);
            Assert.Empty(Directory.GetFiles(_dir, "evil.js", SearchOption.AllDirectories));
        }

        [Fact]
        public void Install_plan_rejects_installs_updates_by_version_adopts_a_folder_s_version_and_cleans_only_our_unused_legacy_folders()
        {
            // Five editions. E at 1.10.0 checks that versions compare by number: 1.10.0 is newer
            // than 1.9.0, even though it sorts lower as text.
            var designs = new JArray(new[] { ("A", "1.0.0"), ("B", "1.0.0"), ("C", "1.1.0"), ("D", "1.0.0"), ("E", "1.10.0") }.Select(e =>
                new JObject { ["code"] = "BrilaZo - " + e.Item1, ["package"] = e.Item1 + ".zip", ["version"] = e.Item2 }));
            var catalog = DashCatalog.Parse(new JObject { ["schema"] = 1, ["designs"] = new JArray(new JObject { ["id"] = "set", ["editions"] = designs }) }.ToString(),
                new Version(1, 0, 0), out string error);
            Assert.Null(error);

            var state = new DashState();
            // The state records only C, at 1.0.0.
            state.Installed["BrilaZo - C"] = new DashInstalled { Version = "1.0.0" };
            var folders = new[]
            {
                new DashFolder { Name = "BrilaZo - A" }, new DashFolder { Name = "BrilaZo - C" },
                new DashFolder { Name = "BrilaZo - D", Version = new Version(2, 0, 0) }, new DashFolder { Name = "brilazo - e", Version = new Version(1, 9, 0) },
                new DashFolder { Name = "RendaTro Dashboard - Theirs", Author = "Someone" },
                new DashFolder { Name = "RendaTro Dashboard - Used", Author = "RendaTro" },
                new DashFolder { Name = "RendaTro Dashboard - Unused", Author = "RendaTro" },
                new DashFolder { Name = "My own dash", Author = "RendaTro" },
            };
            var inUse = new HashSet<string> { "RendaTro Dashboard - Used" };
            var rejected = new Dictionary<string, string> { ["BrilaZo - A"] = "damaged" };

            var plan = DashInstallPlanner.Plan(catalog, state, folders, inUse, rejected).ToDictionary(a => a.Code);
            // Eight actions: the five editions plus the three folders named "RendaTro Dashboard -
            // …". "My own dash" has the right author but no action.
            Assert.Equal(8, plan.Count);
            // A code listed as rejected is rejected with its reason, even though its folder
            // exists.
            Assert.Equal((DashActionKind.Reject, "damaged"), (plan["BrilaZo - A"].Kind, plan["BrilaZo - A"].Reason));
            // B has no state and no folder, so it is installed.
            Assert.Equal(DashActionKind.Install, plan["BrilaZo - B"].Kind);
            // C is recorded at 1.0.0 and the catalogue offers 1.1.0, so it is updated.
            Assert.Equal((DashActionKind.Update, "1.0.0", "1.1.0"), (plan["BrilaZo - C"].Kind, plan["BrilaZo - C"].FromVersion, plan["BrilaZo - C"].ToVersion));
            // D's folder already holds 2.0.0, newer than the catalogue's 1.0.0, so it is kept and
            // that version is adopted.
            Assert.Equal((DashActionKind.Keep, "2.0.0", true), (plan["BrilaZo - D"].Kind, plan["BrilaZo - D"].FromVersion, plan["BrilaZo - D"].Adopt));
            // E's lower-case folder still matches its code. Its 1.9.0 is older than 1.10.0, so it
            // is updated without adopting.
            Assert.Equal((DashActionKind.Update, "1.9.0", false), (plan["BrilaZo - E"].Kind, plan["BrilaZo - E"].FromVersion, plan["BrilaZo - E"].Adopt));
            // Another author's folder is left; of the RendaTro-authored ones, only the one not in
            // use is cleaned.
            Assert.Equal(DashActionKind.LeaveLegacy, plan["RendaTro Dashboard - Theirs"].Kind);
            Assert.Equal(DashActionKind.LeaveLegacy, plan["RendaTro Dashboard - Used"].Kind);
            Assert.Equal(DashActionKind.CleanLegacy, plan["RendaTro Dashboard - Unused"].Kind);

            // SimHub's screens couldn't be read: no legacy folder is removed.
            Assert.DoesNotContain(DashInstallPlanner.Plan(catalog, state, folders, null, rejected), a => a.Kind == DashActionKind.CleanLegacy);
        }

        // ---- Updates ----

        [Fact]
        public async Task Installer_refuses_a_download_on_another_host_or_over_http_before_any_request_and_keeps_the_dll()
        {
            string target = Path.Combine(_dir, "BrilaZo.dll");
            // The file's text marks it so the test can show at the end that it was never replaced.
            File.WriteAllText(target, "the running plug-in");
            const string feed = "https://127.0.0.1:1/feed.json";

            // Each case breaks one address rule, for host or for scheme, and gives the reason the
            // failure message must carry.
            foreach (var (url, want) in new[] {
                ("https://localhost:1/BrilaZo-1.1.0.zip", "the download is not on 127.0.0.1 (localhost)"),
                ("http://127.0.0.1:1/BrilaZo-1.1.0.zip", "the download address is not https") })
            {
                var installer = new UpdateInstaller(feed, new Version(1, 0, 0), target, Path.Combine(_dir, "updates"), default);
                var fresh = new ReleaseInfo("1.1.0", null, null, true, null, url, new string('0', 64));
                // Start only reports that the install began; the outcome arrives later in State.
                Assert.True(installer.Start(fresh, () => Task.FromResult(fresh)));

                var sw = Stopwatch.StartNew();
                while (installer.State.Busy && sw.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(20);
                Assert.Equal(InstallStage.Failed, installer.State.Stage);
                Assert.Equal("something went wrong: " + want, installer.State.Message);
            }
            Assert.Equal("the running plug-in", File.ReadAllText(target));
            // The dll is the only file directly in the test directory, so no download or extracted
            // file landed beside it.
            Assert.Equal(new[] { target }, Directory.GetFiles(_dir));
        }
    }
}
