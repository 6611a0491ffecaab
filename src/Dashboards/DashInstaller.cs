/*
 * Installs, previews and removes a pack's dashboards from any IDashSource, reading the pack only
 * through that interface. PlanAsync and InstallAsync both go through PrepareAsync, which parses
 * the catalog, hash-checks every package and asks DashInstallPlanner for one action per folder.
 * InstallAsync then adopts existing devices on a first run, adds fonts, applies each action
 * (extract to a stage folder, back up, replace, wait for the listing, pin the renderer) and saves
 * DashState. Install and uninstall share one semaphore, so only one of them runs at a time, and
 * every call reloads the state from StatePath rather than caching it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RendaTro.Interop;
using RendaTro.Updates;

namespace RendaTro.Dashboards
{
    /// <summary>
    /// What an install run produced: one item per dashboard or device, plus the fonts added and any notes.
    /// </summary>
    internal sealed class DashInstallReport
    {
        public List<DashInstallItem> Items { get; } = new List<DashInstallItem>();
        public List<string> Fonts { get; } = new List<string>();
        public List<string> Notes { get; } = new List<string>();
        public string Source { get; set; }
        public bool Uninstall { get; set; }
        public string Error { get; set; }
        public bool RestartNeeded { get; set; }

        /// <summary>
        /// Copied from the loaded state's LoadNote in PrepareAsync, so the caller sees why the
        /// state file was not used as-is.
        /// </summary>
        public string StateNote { get; set; }

        /// <summary>
        /// Elapsed milliseconds, filled in by Summarise or PlanAsync just before the report is
        /// returned.
        /// </summary>
        public long Ms { get; set; }

        /// <summary>
        /// Sorts outcome groups by ordinal key, so two installed items, one failed item and one
        /// font give "from built in: 1 failed, 2 installed, 1 font(s) added in 340 ms". Once Error
        /// is set, the counts are skipped entirely.
        /// </summary>
        public string Summary()
        {
            if (Error != null) return "from " + Source + ": " + Error;
            var counts = Items.GroupBy(i => i.Outcome).OrderBy(g => g.Key, StringComparer.Ordinal)
                              .Select(g => g.Count() + " " + g.Key);
            return "from " + Source + ": " + string.Join(", ", counts)
                   + (Fonts.Count > 0 ? ", " + Fonts.Count + " font(s) added" : "")
                   + (RestartNeeded ? ", restart SimHub to finish" : "")
                   + (Notes.Count > 0 ? " (" + string.Join("; ", Notes) + ")" : "")
                   + " in " + Ms + " ms";
        }
    }

    internal sealed class DashInstallItem
    {
        /// <summary>
        /// Either an edition's folder code or, for device removals during uninstall, "device:"
        /// followed by the design id.
        /// </summary>
        public string Code { get; set; }

        /// <summary>updated, installed, unchanged, left, cleaned, rejected, removed, absent or failed; "would-..." when planning</summary>
        public string Outcome { get; set; }

        public string Detail { get; set; }
    }

    /// <summary>
    /// Installs the dashboard pack, whatever way the pack comes from: fonts first, the dashboards
    /// next, and the restart request last.
    /// </summary>
    internal sealed class DashInstaller
    {
        private readonly IDashboardsHost _host;
        private readonly IDashboardsAdapter _adapter;
        /// <summary>
        /// Taken with a zero timeout, so a second install or uninstall gets an error report at once
        /// instead of queueing; PlanAsync never takes it.
        /// </summary>
        private readonly SemaphoreSlim _one = new SemaphoreSlim(1, 1);

        /// <summary>
        /// How long to wait for a copied dashboard to show up in Dash Studio's list before it is
        /// reported as failed.
        /// </summary>
        public TimeSpan ListingTimeout { get; set; } = TimeSpan.FromSeconds(10);

        public DashInstaller(IDashboardsHost host, IDashboardsAdapter adapter)
        {
            _host = host; _adapter = adapter;
        }

        /// <summary>
        /// Packages are extracted here first, so a failed extraction never touches the live
        /// DashTemplates folder.
        /// </summary>
        private string StageFolder
        {
            get { return Path.Combine(_host.DataFolder, "DashStage"); }
        }

        /// <summary>
        /// Every folder that is replaced, cleaned or uninstalled is zipped here before it is
        /// deleted.
        /// </summary>
        private string BackupFolder
        {
            get { return Path.Combine(_host.DataFolder, "DashBackups"); }
        }

        /// <summary>Checks a pack without touching the computer: what <c>Install</c> would do, and why.</summary>
        public async Task<DashInstallReport> PlanAsync(IDashSource source)
        {
            // Takes no lock and never saves state, so a preview can run beside an install; each
            // planned kind is lowercased and prefixed, for example Update becomes "would-update".
            var time = Stopwatch.StartNew();
            var report = new DashInstallReport { Source = source.Name };
            var state = DashState.Load(_host.StatePath, _host.UtcNow);
            var prepared = await PrepareAsync(source, state, report).ConfigureAwait(false);
            if (prepared != null)
                foreach (var a in prepared.Plan)
                    report.Items.Add(new DashInstallItem
                    {
                        Code = a.Code,
                        Outcome = "would-" + a.Kind.ToString().ToLowerInvariant(),
                        Detail = a.Reason ?? Versions(a)
                    });
            report.Ms = time.ElapsedMilliseconds;
            return report;
        }

        /// <summary>
        /// Installs (or updates, or cleans) the pack's dashboards. Returns what it did;
        /// <see cref="DashInstallReport.RestartNeeded"/> is set when SimHub must restart before a
        /// newer script or a new font takes effect.
        /// </summary>
        public async Task<DashInstallReport> InstallAsync(IDashSource source)
        {
            // WaitAsync(0) returns false immediately when another install or uninstall holds the
            // semaphore.
            if (!await _one.WaitAsync(0).ConfigureAwait(false))
                return new DashInstallReport { Source = source.Name, Error = "an install is already running" };
            var time = Stopwatch.StartNew();
            try
            {
                var report = new DashInstallReport { Source = source.Name };
                var state = DashState.Load(_host.StatePath, _host.UtcNow);
                // Called before planning so that a restart request already satisfied by SimHub's
                // last start is cleared, and RestartNeeded at the end reflects only requests still
                // open.
                state.RestartPending(_host.SimHubStartedUtc);
                var prepared = await PrepareAsync(source, state, report).ConfigureAwait(false);
                // When the catalog can't be read or parsed, nothing is applied and the state file
                // is not rewritten.
                if (prepared == null) { Summarise(report, time); return report; }

                // Adoption comes first so that the planner's decisions and the device records
                // agree with devices found on disk before anything is copied.
                await AdoptIfFreshAsync(state, prepared.Catalog).ConfigureAwait(false);
                await InstallFontsAsync(source, prepared.Catalog, state, report).ConfigureAwait(false);
                // Each action has its own catch, so one locked or damaged folder is reported as
                // failed and the rest still run; other exception types escape, skip the save and
                // release the semaphore through finally.
                foreach (var action in prepared.Plan)
                    try { await ApplyAsync(source, action, prepared, state, report).ConfigureAwait(false); }
                    catch (Exception ex) when (IsFileProblem(ex))
                    {
                        report.Items.Add(new DashInstallItem { Code = action.Code, Outcome = "failed", Detail = ex.Message });
                    }

                // Also true for a request left over from an earlier run that SimHub has not yet
                // restarted to satisfy.
                report.RestartNeeded = state.RestartNeededSinceUtc != null;
                // A failed save is reported as a note, not as an Error, because the files on disk
                // have already changed.
                if (!state.Save(_host.StatePath, out var saveProblem)) report.Notes.Add(saveProblem);
                Summarise(report, time);
                return report;
            }
            finally
            {
                _one.Release();
            }
        }

        /// <summary>
        /// Removes the pack's devices and dashboard folders; each folder is backed up first. Only
        /// folders carrying the pack's name prefix are touched.
        /// </summary>
        public async Task<DashInstallReport> UninstallAsync(IDashSource source)
        {
            if (!await _one.WaitAsync(0).ConfigureAwait(false))
                return new DashInstallReport { Source = source.Name, Error = "an install is already running" };
            var time = Stopwatch.StartNew();
            try
            {
                var report = new DashInstallReport { Source = source.Name, Uninstall = true };
                var state = DashState.Load(_host.StatePath, _host.UtcNow);
                // Parsed without a plugin version, unlike PrepareAsync, so the catalog is read the
                // same way whichever plugin version is running.
                var fetched = source.ReadCatalog(out var problem);
                var catalog = fetched == null ? null : DashCatalog.Parse(fetched, null, out problem);
                if (catalog == null) { report.Error = problem; Summarise(report, time); return report; }

                foreach (var design in catalog.Designs)
                {
                    var removed = await _adapter.RemoveAsync(DashIds.DeviceId(design.Id)).ConfigureAwait(false);
                    // A failed call gives "failed", the message "not there" gives "absent", and
                    // anything else gives "removed"; the design is forgotten only when the call
                    // succeeded.
                    var outcome = !removed.Ok ? "failed" : removed.Message == "not there" ? "absent" : "removed";
                    report.Items.Add(new DashInstallItem { Code = "device:" + design.Id, Outcome = outcome, Detail = removed.Message });
                    if (removed.Ok) state.Designs.Remove(design.Id);
                }
                // Combining catalog codes with recorded ones also removes folders installed from
                // an older catalog that no longer lists them; the set is case-insensitive, so each
                // folder is handled once.
                var folders = new HashSet<string>(catalog.Editions.Select(e => e.Code), StringComparer.OrdinalIgnoreCase);
                folders.UnionWith(state.Installed.Keys);
                // The ordinal prefix test keeps every other dashboard in DashTemplates out of
                // reach, even when the state file names it.
                foreach (var code in folders.Where(c => c.StartsWith("BrilaZo - ", StringComparison.Ordinal)))
                {
                    var folder = Path.Combine(_adapter.TemplatesFolder, code);
                    try
                    {
                        // A folder already gone produces no item but is still dropped from the
                        // state below.
                        if (Directory.Exists(folder))
                        {
                            // If the backup throws, the delete does not run and the folder stays
                            // where it was, reported as failed.
                            BackUp(folder, code);
                            Directory.Delete(folder, true);
                            report.Items.Add(new DashInstallItem { Code = code, Outcome = "removed" });
                        }
                        state.Installed.Remove(code);
                    }
                    catch (Exception ex) when (IsFileProblem(ex))
                    {
                        report.Items.Add(new DashInstallItem { Code = code, Outcome = "failed", Detail = ex.Message });
                    }
                }
                if (!state.Save(_host.StatePath, out var saveProblem)) report.Notes.Add(saveProblem);
                Summarise(report, time);
                return report;
            }
            finally
            {
                _one.Release();
            }
        }

        /// <summary>What we did last, for the status page. One file read; cheap for the dispatcher.</summary>
        public DashState ReadState()
        {
            return DashState.Load(_host.StatePath, _host.UtcNow);
        }

        /// <summary>
        /// True while SimHub must restart to finish an install. Clears the recorded request, and
        /// saves that, once a restart has actually happened.
        /// </summary>
        public bool RestartPending()
        {
            // Saves only when a recorded request was just cleared, so a plain status check never
            // rewrites the file; a save failure is ignored here.
            var state = DashState.Load(_host.StatePath, _host.UtcNow);
            var asked = state.RestartNeededSinceUtc.HasValue;
            var pending = state.RestartPending(_host.SimHubStartedUtc);
            if (asked && !pending) state.Save(_host.StatePath, out _);
            return pending;
        }

        /// <summary>
        /// Reads and checks a source, and decides what to do, without touching the computer.
        /// </summary>
        private async Task<Prepared> PrepareAsync(IDashSource source, DashState state,
                                                  DashInstallReport report)
        {
            // Rejections are gathered rather than thrown: a missing stream or a failed hash check
            // records a reason under the edition code, and the planner turns it into a Reject
            // action.
            report.StateNote = state.LoadNote;
            var fetched = source.ReadCatalog(out var problem);
            var catalog = fetched == null ? null : DashCatalog.Parse(fetched, _host.PluginVersion, out problem);
            if (catalog == null) { report.Error = problem; return null; }

            var packages = new Dictionary<string, DashPackageInfo>(StringComparer.OrdinalIgnoreCase);
            var rejected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var edition in catalog.Editions)
                using (var stream = source.OpenPackage(edition.Package))
                {
                    if (stream == null) { rejected[edition.Code] = "the pack has no " + edition.Package; continue; }
                    var info = DashPackage.Verify(stream, edition.Code, edition.Sha256, out var why);
                    if (info == null) rejected[edition.Code] = why; else packages[edition.Code] = info;
                }

            // Dashboards in use are handed to the planner together with the scanned folders and
            // the recorded state.
            var inUse = await _adapter.DashboardsInUseAsync().ConfigureAwait(false);
            var plan = DashInstallPlanner.Plan(catalog, state, ScanTemplates(), inUse, rejected);
            return new Prepared { Catalog = catalog, Plan = plan, Packages = packages };
        }

        /// <summary>
        /// On a first install, asks for the devices of the catalog's designs and lets the state
        /// adopt those that already exist.
        /// </summary>
        private async Task AdoptIfFreshAsync(DashState state, DashCatalog catalog)
        {
            // Fresh marks a state with no earlier record, so devices are adopted once; a null
            // device list from the adapter leaves the state unchanged.
            if (!state.Fresh) return;
            var ids = catalog.Designs.Select(d => DashIds.DeviceId(d.Id)).ToList();
            var devices = await _adapter.DevicesAsync(ids).ConfigureAwait(false);
            if (devices != null) state.Adopt(devices, catalog.Designs.Select(d => d.Id));
        }

        private async Task InstallFontsAsync(IDashSource source, DashCatalog catalog,
                                             DashState state, DashInstallReport report)
        {
            int added = 0;
            foreach (var font in catalog.Fonts)
            {
                // A font file already present is skipped without checking its hash, so only
                // missing fonts are written.
                var path = Path.Combine(_adapter.FontsFolder, font.File);
                if (File.Exists(path)) continue;
                try
                {
                    byte[] bytes;
                    using (var stream = source.OpenFont(font.File))
                    {
                        if (stream == null) { report.Notes.Add("the pack has no font " + font.File); continue; }
                        // The whole font is buffered so that the hash is checked against exactly
                        // the bytes that are then written.
                        using (var memory = new MemoryStream()) { stream.CopyTo(memory); bytes = memory.ToArray(); }
                    }
                    // An empty or missing Sha256 in the catalog skips the check.
                    if (!string.IsNullOrEmpty(font.Sha256) &&
                        !string.Equals(DashPackage.Sha256Hex(bytes), font.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        report.Notes.Add("the font " + font.File + " is damaged; not installed");
                        continue;
                    }
                    Directory.CreateDirectory(_adapter.FontsFolder);
                    File.WriteAllBytes(path, bytes);
                    report.Fonts.Add(font.File);
                    added++;
                }
                catch (Exception ex) when (IsFileProblem(ex))
                {
                    report.Notes.Add("could not add the font " + font.File + ": " + ex.Message);
                }
            }
            // SimHub is asked to refresh its font list only when at least one file was written.
            if (added > 0)
            {
                var refreshed = await _adapter.RefreshFontsAsync().ConfigureAwait(false);
                if (!refreshed.Ok) report.Notes.Add("SimHub's font list was not refreshed: " + refreshed.Message);
            }
            // Runs on every install, even when no font was added: each distinct non-empty family
            // that SimHub's web font list lacks adds a note and records a restart request.
            foreach (var family in catalog.Fonts.Select(f => f.Family).Where(f => !string.IsNullOrEmpty(f))
                                           .Distinct(StringComparer.OrdinalIgnoreCase))
                if (!_adapter.FontFacesDeclare(family))
                {
                    report.Notes.Add("SimHub's web font list doesn't declare \"" + family + "\" yet");
                    state.NeedRestart(_host.UtcNow);
                }
        }

        private async Task ApplyAsync(IDashSource source, DashAction action, Prepared prepared,
                                      DashState state, DashInstallReport report)
        {
            // Reject, Keep, LeaveLegacy and CleanLegacy return inside the switch; every other kind
            // falls through and installs the package.
            var folder = Path.Combine(_adapter.TemplatesFolder, action.Code);
            switch (action.Kind)
            {
                case DashActionKind.Reject:
                    report.Items.Add(new DashInstallItem { Code = action.Code, Outcome = "rejected", Detail = action.Reason });
                    return;
                case DashActionKind.Keep:
                    // Adopting records the hashes of the files already on disk, so a later run can
                    // compare against them.
                    if (action.Adopt)
                        state.Installed[action.Code] = new DashInstalled
                        {
                            Version = action.FromVersion, Files = HashFolder(folder), InstalledUtc = _host.UtcNow
                        };
                    report.Items.Add(new DashInstallItem { Code = action.Code, Outcome = "unchanged",
                        Detail = action.Adopt ? "found in DashTemplates, now remembered" : null });
                    return;
                case DashActionKind.LeaveLegacy:
                    report.Items.Add(new DashInstallItem { Code = action.Code, Outcome = "left", Detail = action.Reason });
                    return;
                case DashActionKind.CleanLegacy:
                    BackUp(folder, action.Code);
                    Directory.Delete(folder, true);
                    report.Items.Add(new DashInstallItem { Code = action.Code, Outcome = "cleaned", Detail = "backed up, then removed" });
                    return;
            }

            var info = prepared.Packages[action.Code];
            var stage = Path.Combine(StageFolder, action.Code);
            // Clears leftovers from an earlier run, since extraction goes into a stage folder that
            // must be empty.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            byte[] packageBytes;
            // The package is buffered once, so extraction and the file hashes recorded below read
            // identical bytes.
            using (var stream = source.OpenPackage(action.Edition.Package))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                packageBytes = memory.ToArray();
            }
            // When extraction fails, the installed folder has not been touched yet, so the old
            // dashboard stays in place.
            if (!DashPackage.Extract(new MemoryStream(packageBytes), action.Code, stage, out var extractProblem))
            {
                report.Items.Add(new DashInstallItem { Code = action.Code, Outcome = "failed", Detail = extractProblem });
                return;
            }

            // Must run before the old folder is deleted, since it compares the staged scripts with
            // the installed ones.
            var scriptsChanged = ScriptsChanged(stage, folder, info);
            // Backed up and deleted first because the move below needs the target path to be
            // absent.
            if (Directory.Exists(folder))
            {
                BackUp(folder, action.Code);
                Directory.Delete(folder, true);
            }
            MoveInto(stage, folder);
            // Recorded before the listing wait, so a dashboard that SimHub lists late is still
            // remembered as installed at this version.
            state.Installed[action.Code] = new DashInstalled
            {
                Version = action.ToVersion,
                Files = DashPackage.FileHashes(new MemoryStream(packageBytes), action.Code),
                InstalledUtc = _host.UtcNow
            };
            if (scriptsChanged) state.NeedRestart(_host.UtcNow);

            var outcome = action.Kind == DashActionKind.Update ? "updated" : "installed";
            // Renderer pinning waits until Dash Studio lists the dashboard; a failed pin only
            // extends the detail text and leaves the outcome as installed or updated.
            if (!await ListedAsync(action.Code).ConfigureAwait(false))
            {
                report.Items.Add(new DashInstallItem { Code = action.Code, Outcome = "failed",
                    Detail = "copied, but Dash Studio didn't list it within " + ListingTimeout.TotalSeconds + " s" });
                return;
            }
            var pinMessage = await _adapter.PinHtmlRendererAsync(action.Code).ConfigureAwait(false);
            report.Items.Add(new DashInstallItem { Code = action.Code, Outcome = outcome,
                Detail = Versions(action) + (pinMessage.Ok ? "" : "; renderer not pinned: " + pinMessage.Message) });
        }

        private async Task<bool> ListedAsync(string code)
        {
            // Polls every 100 ms against the wall clock, and always checks at least once even with
            // a zero timeout; the default of 10 s allows about 100 polls.
            var until = DateTime.UtcNow + ListingTimeout;
            while (true)
            {
                var listing = await _adapter.DescribeAsync(code).ConfigureAwait(false);
                if (listing != null && listing.Listed) return true;
                if (DateTime.UtcNow >= until) return false;
                await Task.Delay(100).ConfigureAwait(false);
            }
        }

        /// <summary>The dashboards SimHub already has: name, author and version, from each folder's own file.</summary>
        private List<DashFolder> ScanTemplates()
        {
            var folders = new List<DashFolder>();
            // A missing templates folder gives an empty list, and the planner then sees no
            // existing dashboards.
            if (!Directory.Exists(_adapter.TemplatesFolder)) return folders;
            foreach (var path in Directory.GetDirectories(_adapter.TemplatesFolder))
            {
                var name = Path.GetFileName(path);
                var folder = new DashFolder { Name = name };
                // The metadata file is named after its own folder, for example X\X.djson.metadata.
                var metadata = Path.Combine(path, name + ".djson.metadata");
                try
                {
                    if (File.Exists(metadata))
                    {
                        var json = JObject.Parse(File.ReadAllText(metadata));
                        folder.Author = (string)json["Author"];
                        folder.Version = ReleaseVersion.Parse((string)json["DashboardVersion"]);
                    }
                }
                catch (Exception ex) when (IsFileProblem(ex) || ex is Newtonsoft.Json.JsonException) { }
                // A folder whose metadata is missing, unreadable or not valid JSON is still
                // listed, with no author or version.
                folders.Add(folder);
            }
            return folders;
        }

        /// <summary>
        /// Script paths use forward slashes and are converted to local separators. A script absent
        /// from the installed folder counts as changed, so a first install with any script requests
        /// a restart; the first differing hash ends the loop.
        /// </summary>
        private static bool ScriptsChanged(string stage, string installed, DashPackageInfo info)
        {
            foreach (var s in info.Scripts)
            {
                var relative = s.Replace('/', Path.DirectorySeparatorChar);
                var old = Path.Combine(installed, relative);
                if (!File.Exists(old) ||
                    DashPackage.Sha256Hex(File.ReadAllBytes(old)) != DashPackage.Sha256Hex(File.ReadAllBytes(Path.Combine(stage, relative))))
                    return true;
            }
            return false;
        }

        private static Dictionary<string, string> HashFolder(string folder)
        {
            var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys are relative paths with forward slashes: folder C:\T\X and file
            // C:\T\X\img\a.png give "img/a.png"; the Substring assumes the folder has no trailing
            // separator.
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                hashes[file.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/')] =
                    DashPackage.Sha256Hex(File.ReadAllBytes(file));
            return hashes;
        }

        private void BackUp(string folder, string code)
        {
            Directory.CreateDirectory(BackupFolder);
            // Produces names like code_20240101-120000.zip; a second backup in the same second
            // becomes code_20240101-120000-2.zip, then -3, and so on.
            var path = Path.Combine(BackupFolder, code + "_" + _host.UtcNow.ToString("yyyyMMdd-HHmmss") + ".zip");
            for (int n = 2; File.Exists(path); n++)
                path = Path.Combine(BackupFolder, code + "_" + _host.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + n + ".zip");
            // Including the base directory puts the folder itself at the root of the zip, so it
            // can be extracted straight back into DashTemplates.
            ZipFile.CreateFromDirectory(folder, path, CompressionLevel.Optimal, true);
        }

        private static void MoveInto(string stage, string target)
        {
            // Directory.Move throws IOException for cases such as a move across volumes; copying
            // and then deleting the stage gives the same result.
            try { Directory.Move(stage, target); }
            catch (IOException) { CopyFolder(stage, target); Directory.Delete(stage, true); }
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            // File.Copy does not overwrite, so the target must be new, which the delete in
            // ApplyAsync ensures.
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var sub in Directory.GetDirectories(from)) CopyFolder(sub, Path.Combine(to, Path.GetFileName(sub)));
        }

        private static bool IsFileProblem(Exception ex)
        {
            // Sets which exceptions count as per-item failures throughout this class; any other
            // exception propagates to the caller.
            return ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || ex is NotSupportedException;
        }

        private static string Versions(DashAction a)
        {
            // Gives "1.2 -> 1.3" when both versions exist and differ; otherwise the single known
            // version, or null when neither is known.
            return a.FromVersion != null && a.ToVersion != null && a.FromVersion != a.ToVersion
                ? a.FromVersion + " -> " + a.ToVersion : a.ToVersion ?? a.FromVersion;
        }

        private void Summarise(DashInstallReport report, Stopwatch time)
        {
            report.Ms = time.ElapsedMilliseconds;
            var text = report.Summary();
            // A report with an Error goes to the warning log, and every other report to the normal
            // log, each tagged install or uninstall.
            if (report.Error != null)
                _host.Warn(_host.LogTag + " Dashboards " + (report.Uninstall ? "uninstall" : "install") + ": " + text);
            else
                _host.Log(_host.LogTag + " Dashboards " + (report.Uninstall ? "uninstall" : "install") + ": " + text);
        }

        /// <summary>
        /// Carries PrepareAsync's output to InstallAsync; Packages holds only editions that passed
        /// verification.
        /// </summary>
        private sealed class Prepared
        {
            public DashCatalog Catalog;
            public List<DashAction> Plan;
            public Dictionary<string, DashPackageInfo> Packages;
        }
    }
}
