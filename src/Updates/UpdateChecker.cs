/*
 * Checks a JSON release feed over HTTP on a background schedule, turns each answer into immutable
 * ReleaseInfo and UpdateStatus values, and verifies the RSA signature of a downloaded DLL. Start
 * launches the loop, which waits 20 seconds, fetches, then waits 24 hours, or 10 minutes after a
 * failed first fetch. CheckNow and RefreshAsync run the same CheckAndRecordAsync path on demand,
 * and a one-slot semaphore keeps the three from fetching at once. Each finished check replaces the
 * volatile status through Record, and a good answer replaces the volatile latest release, so other
 * threads always read whole snapshots. The feed's top level, its releases list and the embedded
 * releases.json all go through TryReadRelease, so version, note and date rules match everywhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RendaTro.Updates
{
    /// <summary>
    /// What the site currently offers. <see cref="Releases"/> is the full publicly-shared
    /// history so the Updates page can show past versions and their notes too; it is empty
    /// while the site's feed predates that field. <see cref="Url"/> and <see cref="Sha256"/>
    /// travel with the newest release: where its DLL is and what its bytes must hash to,
    /// absent while the site's feed predates self-install.
    /// </summary>
    internal sealed class ReleaseInfo
    {
        /// <summary>
        /// Null notes or releases become empty arrays, so callers can enumerate both without null
        /// checks; url and sha256 stay null when absent.
        /// </summary>
        public ReleaseInfo(string version, IReadOnlyList<string> notes, string date,
            bool isNewer, IReadOnlyList<ReleaseInfo> releases = null,
            string url = null, string sha256 = null)
        {
            Version = version;
            Notes = notes ?? new string[0];
            Date = date;
            IsNewer = isNewer;
            Releases = releases ?? new ReleaseInfo[0];
            Url = url;
            Sha256 = sha256;
        }

        public string Url { get; }
        public string Sha256 { get; }
        public IReadOnlyList<ReleaseInfo> Releases { get; }
        public string Version { get; }
        public IReadOnlyList<string> Notes { get; }
        public string Date { get; }
        public bool IsNewer { get; }
    }

    /// <summary>
    /// What the periodic check last concluded, for the notice bar and the Updates page.
    /// Checked is null until the first answer lands, so the page never shows "checked just
    /// now" before it has actually checked anything.
    /// </summary>
    internal sealed class UpdateStatus
    {
        public UpdateStatus(UpdateOutcome outcome, DateTime? checkedUtc, string detail, bool checking)
        {
            Outcome = outcome;
            CheckedUtc = checkedUtc;
            Detail = detail;
            Checking = checking;
        }

        public UpdateOutcome Outcome { get; }
        public DateTime? CheckedUtc { get; }
        public string Detail { get; }

        /// <summary>
        /// A check is running right now (first start, daily, Check now pressed, or a refresh
        /// before an install). "Never checked" with a check running is not the same as
        /// "never checked", and the page must be able to say so.
        /// </summary>
        public bool Checking { get; }

        /// <summary>
        /// Keeps the previous outcome, time and detail and only raises the flag, so the page can
        /// still show the last answer while the new check runs; Record later replaces the whole
        /// object with Checking false.
        /// </summary>
        public UpdateStatus AsChecking() =>
            new UpdateStatus(Outcome, CheckedUtc, Detail, true);
    }

    /// <summary>
    /// Version comparison for release numbers. Releases have three numbers (X.Y.Z, e.g.
    /// 5.0.2), so that is all we accept. Each part has one to nine digits, so it always fits
    /// an int; anything else parses to null.
    /// </summary>
    internal static class ReleaseVersion
    {
        private static readonly Regex Re = new Regex(@"^[0-9]{1,9}\.[0-9]{1,9}\.[0-9]{1,9}$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns null for null, blank or malformed text; surrounding whitespace is trimmed first,
        /// so " 5.0.2 " parses to 5.0.2.
        /// </summary>
        public static Version Parse(string s)
        {
            s = s?.Trim();
            if (string.IsNullOrEmpty(s) || !Re.IsMatch(s)) return null;
            return Version.TryParse(s, out var v) ? v : null;
        }

        /// <summary>
        /// Compares major, then minor, then build, and ignores revision; a missing build (-1 in
        /// System.Version) counts as 0, so 5.0 and 5.0.0 compare equal. Both arguments must be
        /// non-null.
        /// </summary>
        public static int Compare(Version a, Version b)
        {
            if (a.Major != b.Major) return a.Major.CompareTo(b.Major);
            if (a.Minor != b.Minor) return a.Minor.CompareTo(b.Minor);
            return Math.Max(0, a.Build).CompareTo(Math.Max(0, b.Build));
        }
    }

    /// <summary>
    /// The daily newer-version check.
    ///
    /// One small JSON file on the site is fetched with a plain GET: no cookies, no cache.
    /// Nothing about the user or the rig goes up.
    ///
    /// Silent: a failure is logged and recorded in the status, so a flaky connection, a DNS
    /// hiccup or a bad answer never turns into a popup. The page always keeps the version
    /// that is running, and the notice appears only when something newer is published and
    /// the user has not hidden it.
    /// </summary>
    internal sealed class UpdateChecker : IDisposable
    {
        private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(20);

        // A first check that could not reach the site goes again after this delay; after
        // that the cadence is daily.
        private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(10);

        private static readonly TimeSpan Every = TimeSpan.FromHours(24);

        /// <summary>
        /// Used twice: as the client's own timeout and as CancelAfter on each request's linked
        /// token. Either way, a request that runs longer ends as "timeout" in CheckOnceAsync.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Checks only the shape of the text (four, two and two digits joined by hyphens), not
        /// whether month and day are real.
        /// </summary>
        private static readonly Regex DateRe = new Regex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches any run of whitespace, tabs and newlines included, so each note collapses to one
        /// line with single spaces.
        /// </summary>
        private static readonly Regex Spaces = new Regex(@"\s+");
        /// <summary>
        /// Lowercase only; TryParse lowercases the feed value before matching, so uppercase hex is
        /// still accepted.
        /// </summary>
        private static readonly Regex Sha256Re = new Regex("^[0-9a-f]{64}$",
            RegexOptions.CultureInvariant);

        // Notes are a short plain-text summary, not a release dump. If the feed grows something
        // odd, the card stays readable and the dashboards carry on.
        private const int MaxNotes = 8;
        private const int MaxNoteChars = 300;

        private readonly string _url;
        private readonly Version _running;
        /// <summary>
        /// Called for each newer answer to read the version whose notice the user hid;
        /// HiddenVersion turns a null result, a throw or a malformed value into null.
        /// </summary>
        private readonly Func<string> _hiddenVersion;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        // One fetch at a time across the timer loop, Check now and Refresh.
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards creation and disposal of _http, because the loop's finally block may dispose it
        /// on one thread while a Check now task builds it on another.
        /// </summary>
        private readonly object _httpLock = new object();
        private HttpClient _http;
        /// <summary>
        /// Written by whichever thread runs a check and read by the UI. It is null after a 404 or
        /// before any readable answer, and it keeps its value when a check fails or the answer is
        /// unreadable.
        /// </summary>
        private volatile ReleaseInfo _latest;
        private volatile UpdateStatus _status = new UpdateStatus(UpdateOutcome.NotChecked, null, null, false);
        /// <summary>
        /// Holds the DateTime ticks of the last accepted press; it is accessed through Interlocked
        /// because a long is not read atomically on 32-bit.
        /// </summary>
        private long _lastManualTicks;   // Check now is rate-limited: a button press, not a loop
        private static readonly TimeSpan ManualGap = TimeSpan.FromSeconds(30);
        /// <summary>
        /// 0 until Start, then 1; CheckNow also reads it as the "has started" test.
        /// </summary>
        private int _started;

        public UpdateChecker(string url, Version running, Func<string> hiddenVersion)
        {
            _url = url;
            _running = running;
            _hiddenVersion = hiddenVersion;
        }

        /// <summary>The release the site last answered with, or null while nothing is published or read.</summary>
        public ReleaseInfo Latest => _latest;

        public UpdateStatus Status => _status;
        public string FeedHost => Host(_url);
        public string FeedUrl => _url;

        /// <summary>
        /// Cancelled when the checker is disposed; it stops the background loop and any
        /// running fetch.
        /// </summary>
        public CancellationToken StopToken => _stop.Token;

        public void Start()
        {
            // Exchange makes every later Start a no-op, so one checker runs at most one loop, even
            // when two threads call Start together.
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            Log($"first check in {FirstDelay.TotalSeconds:0} s, then daily, from {_url}");
            // Thread-pool thread, not foreground: SimHub unloads the plugin on its own schedule
            // and the loop must never hold it up, whether that is the initial delay, a request
            // still in flight, or the daily wait.
            Task.Run(() => RunAsync(_stop.Token));
        }

        /// <summary>
        /// Check again now (the Updates page button). Does nothing while a check is running,
        /// was started less than half a minute ago, or after Dispose. Separate from the daily
        /// loop, which keeps its own cadence.
        /// </summary>
        public bool CheckNow()
        {
            // Before Start there is no loop, and after Dispose the token is already cancelled, so
            // the press is refused and false tells the page that nothing started.
            if (Volatile.Read(ref _started) == 0 || _stop.IsCancellationRequested) return false;
            var now = DateTime.UtcNow.Ticks;
            // With a press accepted at time T, every press before T plus 30 seconds returns false.
            if (now - Interlocked.Read(ref _lastManualTicks) < ManualGap.Ticks) return false;
            // Gate contended means a fetch is already running; do not queue a second one.
            if (!_gate.Wait(0)) return false;
            // Stamped only after the gate is held, so a press refused because a fetch was running
            // does not start the 30-second window.
            Interlocked.Exchange(ref _lastManualTicks, now);
            var ct = _stop.Token;
            // Set before the task starts, so the page can show "checking" as soon as CheckNow
            // returns true.
            _status = _status.AsChecking();
            // The gate taken above is released in this task's finally, so it stays held for the
            // whole fetch and a loop fetch or RefreshAsync waits its turn. Failures are only
            // logged here, because CheckAndRecordAsync has already recorded them.
            Task.Run(async () =>
            {
                try
                {
                    var failure = await CheckAndRecordAsync(ct).ConfigureAwait(false);
                    if (failure != null)
                        Log($"unreachable ({failure}, {Host(_url)}) on Check now");
                }
                catch (OperationCanceledException) { }
                catch (Exception e) { Log("Check now stopped: " + e.GetBaseException().Message); }
                finally { _gate.Release(); }
            });
            return true;
        }

        /// <summary>
        /// Check the site now and wait for the answer, so an install can install the DLL the
        /// site published rather than the one this loop last read. Shares the fetch gate, so a
        /// backgrounded loop fetch finishes first and this one sees the current feed. On failure
        /// <see cref="Latest"/> keeps what the last answer said (possibly null).
        /// </summary>
        public async Task RefreshAsync()
        {
            var ct = _stop.Token;
            // Waits with the stop token, so a Dispose during the wait throws
            // OperationCanceledException to the caller instead of leaving it hanging.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                _status = _status.AsChecking();
                var failure = await CheckAndRecordAsync(ct).ConfigureAwait(false);
                if (failure != null)
                    Log($"unreachable ({failure}, {Host(_url)}) before Update now");
            }
            finally { _gate.Release(); }
        }

        public void Dispose()
        {
            // Disposing _stop here would race the background loop, which still uses it.
            // Cancel stops the loop and releases waits; the process owns the remaining teardown.
            try { _stop.Cancel(); } catch { }
        }

        /// <summary>
        /// The loop body sleeps, takes the gate, fetches, releases the gate and picks the next
        /// wait. When the first fetch fails, the timeline is 20 s, a failed fetch, 10 min, another
        /// fetch, then 24 h between fetches whatever the result; a successful first fetch goes
        /// straight to 24 h.
        /// </summary>
        private async Task RunAsync(CancellationToken ct)
        {
            // Only a failed first check comes back sooner; after that the cadence is daily.
            bool first = true;
            var wait = FirstDelay;
            try
            {
                while (true)
                {
                    // The wait sits outside the gate, so a Check now press can fetch during it;
                    // such a press does not restart the wait.
                    await Task.Delay(wait, ct).ConfigureAwait(false);
                    await _gate.WaitAsync(ct).ConfigureAwait(false);       // never overlap with Check now
                    var sw = Stopwatch.StartNew();
                    string failure;
                    try
                    {
                        _status = _status.AsChecking();                    // the loop is the caller now
                        failure = await CheckAndRecordAsync(ct).ConfigureAwait(false);
                    }
                    finally { _gate.Release(); }
                    // Only an unreachable site counts as a failure here; a 404 or an unreadable
                    // answer returns null from CheckAndRecordAsync and is scheduled like a
                    // success.
                    var retry = failure != null && first;
                    first = false;
                    wait = retry ? RetryDelay : Every;
                    if (failure != null)
                        Log($"unreachable ({failure}, {Host(_url)}, " +
                            $"{sw.ElapsedMilliseconds} ms), next try in {(retry ? "10 min" : "24 h")}");
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { Log("stopped: " + e.GetBaseException().Message); }
            finally
            {
                // Disposes the client however the loop ends. The lock keeps this apart from
                // Http(), and a later Http() call would build a new client.
                lock (_httpLock) { _http?.Dispose(); _http = null; }
            }
        }

        /// <summary>
        /// Returns the reason the site was unreachable, already recorded as Unreachable, or null.
        /// Any other exception, such as one from parsing, is logged, recorded as Unreadable and
        /// also returns null, so callers schedule it like an answered check. Only cancellation by
        /// the stop token passes through.
        /// </summary>
        private async Task<string> CheckAndRecordAsync(CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var failure = await CheckOnceAsync(Http(), sw, ct).ConfigureAwait(false);
                if (failure != null) Record(UpdateOutcome.Unreachable, failure);
                return failure;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                Log($"failed: {e.GetBaseException().Message} ({sw.ElapsedMilliseconds} ms)");
                Record(UpdateOutcome.Unreadable, e.GetBaseException().Message);
                return null;
            }
        }

        private HttpClient Http()
        {
            // Created lazily on first use and reused for every later check.
            lock (_httpLock) { return _http ?? (_http = CreateHttp()); }
        }

        /// <summary>
        /// Every finished check ends here with the current time and Checking cleared.
        /// </summary>
        private void Record(UpdateOutcome outcome, string detail) =>
            _status = new UpdateStatus(outcome, DateTime.UtcNow, detail, false);

        /// <summary>
        /// One fetch and one reading of the answer. Returns null when the site answered (even
        /// with nothing published or something unreadable, which is recorded here); otherwise
        /// the reason the site could not be reached.
        /// </summary>
        private async Task<string> CheckOnceAsync(HttpClient http, Stopwatch sw, CancellationToken ct)
        {
            string body = null;
            int status;
            try
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    cts.CancelAfter(RequestTimeout);
                    // Token must be the linked CTS's, not the outer one, or CancelAfter never fires.
                    using (var resp = await http.GetAsync(_url, cts.Token).ConfigureAwait(false))
                    {
                        status = (int)resp.StatusCode;
                        // A non-success status leaves body null. The checks below handle 404, 429
                        // and 5xx, and every other status ends as Unreadable.
                        if (resp.IsSuccessStatusCode)
                            body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return "timeout"; }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                // Network/DNS/I/O failures. Cancellation is rethrown so the caller can tell
                // shutdown from a transient failure.
                return e.GetBaseException().Message ?? "error";
            }

            var tail = $" ({Host(_url)}, {sw.ElapsedMilliseconds} ms)";
            // A 404 means the feed file is absent, so any release read earlier is dropped and the
            // page shows none.
            if (status == 404)
            {
                _latest = null;
                Log("no release published yet (HTTP 404)" + tail);
                Record(UpdateOutcome.NoRelease, null);
                return null;
            }
            // Returning a reason makes the caller record Unreachable and lets a failed first check
            // retry after 10 minutes; _latest is left unchanged.
            if (status >= 500 || status == 429)
                return "HTTP " + status;        // transient servers: retry like a connection error
            // Only a non-success status other than 404, 429 and 5xx, such as 403, gets here.
            if (body == null)
            {
                Log($"unexpected answer (HTTP {status})" + tail);
                Record(UpdateOutcome.Unreadable, "HTTP " + status);
                return null;
            }

            // A parse error keeps _latest from the last good answer, so the page still shows that
            // release.
            if (!TryParse(body, _running, out var info, out var error))
            {
                // A page that is not the feed: logged, not shown.
                Log("unreadable answer (" + error + ")" + tail);
                Record(UpdateOutcome.Unreadable, error);
                return null;
            }
            _latest = info;
            var running = _running.ToString(3);
            // info.Version already went through ReleaseVersion.Parse and ToString(3), so parsing
            // it again cannot return null.
            var bare = ReleaseVersion.Parse(info.Version);
            if (info.IsNewer)
            {
                // A hidden notice changes only the log line; the recorded outcome is NewerOut
                // either way. Example: with 5.0.2 hidden, a site answer of 5.0.2 adds the suffix
                // and 5.0.3 does not.
                var hidden = HiddenVersion();
                var quiet = hidden != null && ReleaseVersion.Compare(bare, hidden) <= 0
                    ? ", notice hidden by the user" : "";
                Log($"{info.Version} is out, running {running}{quiet}" + tail);
                Record(UpdateOutcome.NewerOut, info.Version);
            }
            else if (ReleaseVersion.Compare(bare, _running) == 0)
            {
                Log($"up to date, site has {info.Version}, running {running}" + tail);
                Record(UpdateOutcome.UpToDate, info.Version);
            }
            else
            {
                // The only case left, where the site's release is below the running version.
                Log($"running {running} is newer than the site's {info.Version}" + tail);
                Record(UpdateOutcome.RunningNewer, info.Version);
            }
            return null;
        }

        /// <summary>
        /// Reads the feed {version, notes, date, releases, url, sha256}. JsonTextReader only,
        /// with date parsing off, so a date always stays text. A sha256 that is not 64
        /// lowercase hex digits is dropped.
        /// </summary>
        internal static bool TryParse(string json, Version running, out ReleaseInfo info, out string error)
        {
            // Fails only when the text is not a JSON object or the top-level release is invalid.
            // url, sha256 and releases are optional, and a bad value in any of them is dropped
            // rather than failing the parse.
            info = null;
            error = null;
            JObject root;
            try
            {
                // Null input takes the same path and ends as "not JSON".
                using (var reader = new JsonTextReader(new StringReader(json ?? "")))
                {
                    // Without this, Json.NET would turn a date-like string into a DateTime, and
                    // the date pattern would see a reformatted value.
                    reader.DateParseHandling = DateParseHandling.None;
                    root = JObject.Load(reader);
                }
            }
            catch (Exception) { error = "not JSON"; return false; }

            if (!TryReadRelease(root, running, out var newest, out error)) return false;

            // A url that is not a string, such as a number or an object, becomes null; a string
            // url is only trimmed, not otherwise checked.
            var url = root["url"]?.Type == JTokenType.String
                ? ((string)root["url"]).Trim() : null;
            var sha = root["sha256"]?.Type == JTokenType.String
                ? ((string)root["sha256"]).Trim().ToLowerInvariant() : null;
            // Example: 64 hex digits with surrounding spaces or capitals pass after trimming and
            // lowercasing; 63 digits or any non-hex character leaves sha256 null.
            if (sha != null && !Sha256Re.IsMatch(sha)) sha = null;
            // A releases value that is not an array is ignored; ReadList skips bad entries, drops
            // repeated versions and caps the list.
            var releases = root["releases"] as JArray;
            info = new ReleaseInfo(newest.Version, newest.Notes, newest.Date, newest.IsNewer,
                releases != null ? ReleaseNotes.ReadList(releases, running).AsReadOnly() : null,
                url, sha);
            return true;
        }

        /// <summary>
        /// One release out of a JSON object, with the same rules as the feed's top level.
        /// Internal so the bundled releases.json in the DLL is read by the same, testable code.
        /// </summary>
        internal static bool TryReadRelease(JObject o, Version running, out ReleaseInfo info, out string error)
        {
            info = null;
            error = null;
            // Null covers both a missing object and an array element from ReadList that is not an
            // object.
            if (o == null) { error = "not an object"; return false; }
            // The version must be a JSON string, so a number such as 5.0 is rejected; a valid one
            // is normalised to X.Y.Z by ToString(3).
            var version = o["version"] is JValue v && v.Type == JTokenType.String
                ? ReleaseVersion.Parse((string)v) : null;
            if (version == null) { error = "no version"; return false; }

            // Notes are usually a JSON array, one short line per element. A single string
            // still works and splits on its newlines.
            IEnumerable<string> raw = Enumerable.Empty<string>();
            var notes = o["notes"];
            if (notes is JArray noteArr)
            {
                // Elements that are not strings are skipped without an error.
                raw = noteArr.Where(t => t.Type == JTokenType.String).Select(t => (string)t);
            }
            else if (notes != null && notes.Type == JTokenType.String)
            {
                // Splits on LF only; a CR left from CRLF text counts as whitespace, and the Spaces
                // replacement below removes it.
                raw = ((string)notes).Split('\n');
            }
            var lines = new List<string>();
            foreach (var raw1 in raw)
            {
                var line = Spaces.Replace(raw1 ?? "", " ").Trim();     // plain text, one line, tidy
                if (line.Length == 0) continue;
                if (line.Length > MaxNoteChars)
                {
                    // Example: a 350-char line keeps its first 299 chars plus an ellipsis, 300 in
                    // all. If the 299th char is a high surrogate, only 298 are kept so that its
                    // pair is not split.
                    var cut = MaxNoteChars - 1;
                    if (char.IsHighSurrogate(line[cut - 1])) cut--;     // never split a surrogate pair
                    line = line.Substring(0, cut).TrimEnd() + "…";
                }
                lines.Add(line);
                // Keeps only the first eight non-blank lines; blank lines do not count toward the
                // eight.
                if (lines.Count == MaxNotes) break;
            }

            // A date that is not a string in the YYYY-MM-DD shape becomes null instead of failing
            // the release.
            var date = o["date"] is JValue d && d.Type == JTokenType.String && DateRe.IsMatch((string)d)
                ? (string)d : null;

            // IsNewer is per release: above the running version.
            info = new ReleaseInfo(version.ToString(3), lines.AsReadOnly(), date,
                ReleaseVersion.Compare(version, running) > 0);
            return true;
        }

        /// <summary>
        /// The one client for the feed: no cookies, at most three redirects, no cache, a
        /// capped answer and the plugin's name as user agent.
        /// </summary>
        private static HttpClient CreateHttp()
        {
            // Unset settings on .NET Framework can leave the connection at TLS 1.0/1.1,
            // which many sites no longer accept.
            var prot = System.Net.ServicePointManager.SecurityProtocol;
            // A value of 0 (SystemDefault) leaves the choice to the OS, so only an explicit list
            // without TLS 1.2 is widened. This changes the process-wide setting for every
            // connection.
            if (prot != 0 && (prot & System.Net.SecurityProtocolType.Tls12) == 0)
                System.Net.ServicePointManager.SecurityProtocol =
                    prot | System.Net.SecurityProtocolType.Tls12;
            var http = new HttpClient(new HttpClientHandler
            {
                UseCookies = false,
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 3,
            })
            {
                Timeout = RequestTimeout,
                // Strings only, and the answer is KB; capping the read is cheap belt and braces.
                MaxResponseContentBufferSize = 1024 * 1024,
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "BrilaZo");
            // no-cache asks caches between the plugin and the site to revalidate, so a new release
            // is seen on the next check.
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            return http;
        }

        private Version HiddenVersion()
        {
            // A failure in the callback or a value that is not X.Y.Z reads as nothing hidden.
            try { return ReleaseVersion.Parse(_hiddenVersion?.Invoke()); }
            catch { return null; }
        }

        private static string Host(string url)
        {
            // Falls back to the raw text when the url is null or not absolute, so building a log
            // line never throws.
            try { return new Uri(url).Host; }
            catch { return url; }
        }

        private static void Log(string msg)
        {
            try { SimHub.Logging.Current.Info("[BrilaZo] Update check: " + msg); }
            catch { /* logging must never break a check */ }
        }
    }

    /// <summary>
    /// The release history the plugin carries inside itself as an embedded resource.
    /// </summary>
    internal static class ReleaseNotes
    {
        /// <summary>
        /// Must match the manifest name the build gives releases.json; if it does not, LoadEmbedded
        /// returns an empty list with "resource missing".
        /// </summary>
        public const string ResourceName = "BrilaZo.releases.json";

        // The bundled list is written by hand, not served; cap it so a mistake in it can
        // never flood the notes card.
        private const int MaxReleases = 100;

        /// <summary>The bundled releases, newest first. Empty (with error set) if the resource is missing.</summary>
        public static IReadOnlyList<ReleaseInfo> LoadEmbedded(Version running, out string error)
        {
            // Every failure path returns an empty list with error set, and only a top-level JSON
            // array is accepted.
            error = null;
            var list = new List<ReleaseInfo>();
            try
            {
                using (var stream = typeof(ReleaseNotes).Assembly.GetManifestResourceStream(ResourceName))
                {
                    if (stream == null) { error = "resource missing"; return list.AsReadOnly(); }
                    using (var reader = new JsonTextReader(new StreamReader(stream)))
                    {
                        reader.DateParseHandling = DateParseHandling.None;
                        // The top level must be an array, so an object shaped like the feed is
                        // rejected.
                        if (!(JToken.ReadFrom(reader) is JArray arr))
                        {
                            error = "not a JSON list";
                            return list.AsReadOnly();
                        }
                        list.AddRange(ReadList(arr, running));
                    }
                }
            }
            catch (Exception e) { error = e.GetBaseException().Message; }
            return list.AsReadOnly();
        }

        /// <summary>
        /// Same validation rules as the feed's "releases" (valid X.Y.Z, 0-8 note lines,
        /// 300-char cap, ISO date or none), in the given array's order. Used for both the
        /// bundled file and a "releases" key on the feed, so the two cannot disagree.
        /// </summary>
        internal static List<ReleaseInfo> ReadList(JArray arr, Version running)
        {
            // Example: entries 5.0.2, 5.0.1, " 5.0.2 " and a bare number give 5.0.2 and 5.0.1; the
            // repeat and the non-object are dropped. The cap of 100 counts kept entries, not
            // scanned ones.
            var list = new List<ReleaseInfo>();
            // Dedupe on the normalised version; the first entry wins.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var el in arr)
            {
                // Malformed elements (not objects, or no readable version) are skipped, not
                // upgraded to a dishonest placeholder number.
                if (UpdateChecker.TryReadRelease(el as JObject, running, out var info, out _)
                    && seen.Add(info.Version))
                {
                    list.Add(info);
                    if (list.Count == MaxReleases) break;
                }
            }
            return list;
        }
    }

    // The signature check for a downloaded DLL, kept apart from the network code above
    // (UpdateChecker) so it can be exercised without a connection. The payload's line feeds
    // and the base64 encoding of the signature belong to the format and must never change
    // without re-signing every release.
    internal static class UpdateSignature
    {
        /// <summary>
        /// The bytes the signature covers: "SAFX-UPDATE", LF, release version, LF,
        /// lowercase hex SHA-256 of the DLL's bytes, encoded as ASCII.
        /// </summary>
        public static byte[] Payload(string version, string dllSha256Hex) =>
            Encoding.ASCII.GetBytes("SAFX-UPDATE" + "\n" + version + "\n" + dllSha256Hex.ToLowerInvariant());

        /// <summary>
        /// Lowercase hex of the SHA-256 digest, two chars per byte and 64 in all, the form Payload
        /// signs.
        /// </summary>
        public static string Sha256Hex(byte[] data)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var h = sha.ComputeHash(data);
                var sb = new StringBuilder(h.Length * 2);
                foreach (var b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Production public key the signature is checked against.</summary>
        private const string ProductionPublicKeyXml =
            "<RSAKeyValue><Modulus>zjnXnDVgqmjGR7Ycr9OH/9L79P8JkdYcZpVLniGvFZ+V" +
            "moNCvJJJDePOLxHwdHk+63pNx3U5lVk3ANtMjUL5sadzaU17fWEPOaU8jDbM0ywCm8y/" +
            "zQJDA4pXsDpViFXLxwPJ0phZCkP7y5qKKuJxKgXJzWNHohyeYyYi4/2iF4JCtjZt1YMh" +
            "LDwP15IxUmdtt9UUsy8fywj3W3TIGlfbRGwbRuMnbYxZkB94VMe90x/75Ud0tddEAyDd" +
            "T/CaZzjQF94px7pBcxUi2OpjPvyukavnkmrTeHdwlfnviorzr1YbHhlR9enr6BLQbeYc" +
            "zu1A4uC5ZJa180+PVXIgNm3fydZBHuzgSW4uNlpvqEvTmZelEWeYnahJbMh3duJD7lvb" +
            "iqnLrzffh/nfP6AXueQlLGgt3cplqLM95pe0aWOjxco8MW0JcELcI2yv2ZeOsqxhyZqo" +
            "rRGzxZMl9nORQ0lAG+OwHeu7S5sXcLjvBOSXhRdOlx9fzW3DnayZWb31XtHl</Modulus>" +
            "<Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// True iff <paramref name="sigFile"/> holds a valid signature for
        /// <paramref name="dll"/> and <paramref name="version"/>: RSA verification with
        /// SHA-256 and PKCS#1 padding over <see cref="Payload"/>. <paramref name="sigFile"/>
        /// is the signature file's bytes, base64 text (surrounding whitespace is ignored).
        /// <paramref name="error"/> is what the block page shows, so it must be a sentence
        /// about the download, not a stack trace.
        /// </summary>
        public static bool Verify(byte[] dll, string version, byte[] sigFile, out string error) =>
            Verify(dll, version, sigFile, ProductionPublicKeyXml, out error);

        /// <summary>Same check against an arbitrary public key.</summary>
        internal static bool Verify(byte[] dll, string version, byte[] sigFile,
            string publicKeyXml, out string error)
        {
            // Checks run cheapest first: empty inputs, then base64, then the RSA check. Each
            // failure returns false with a short sentence for the block page.
            error = null;
            if (dll == null || dll.Length == 0) { error = "no DLL"; return false; }
            if (sigFile == null || sigFile.Length == 0) { error = "no signature"; return false; }
            byte[] sig;
            try
            {
                // The file is read as ASCII text and trimmed, so a trailing newline after the
                // base64 is accepted.
                sig = Convert.FromBase64String(Encoding.ASCII.GetString(sigFile).Trim());
            }
            catch (Exception) { error = "signature is not base64"; return false; }

            try
            {
                // Only Modulus and Exponent are read from the key XML. A missing element makes the
                // cast yield null, and FromBase64String then throws into the catch below.
                var x = System.Xml.Linq.XElement.Parse(publicKeyXml);
                using (var rsa = System.Security.Cryptography.RSA.Create())
                {
                    rsa.ImportParameters(new System.Security.Cryptography.RSAParameters
                    {
                        Modulus = Convert.FromBase64String((string)x.Element("Modulus")),
                        Exponent = Convert.FromBase64String((string)x.Element("Exponent")),
                    });
                    // The DLL hash is recomputed here and placed in the payload, so one changed
                    // byte in the DLL, or a signature made for another version, makes VerifyData
                    // return false.
                    if (rsa.VerifyData(Payload(version, Sha256Hex(dll)), sig,
                        System.Security.Cryptography.HashAlgorithmName.SHA256,
                        System.Security.Cryptography.RSASignaturePadding.Pkcs1))
                        return true;
                }
            }
            catch (Exception e) { error = "could not check the signature: " + e.GetBaseException().Message; return false; }
            // Reached only when the key loaded and the base64 signature decoded but did not
            // verify.
            error = "signature does not match (production key)";
            return false;
        }
    }
}
