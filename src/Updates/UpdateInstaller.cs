/*
 * Downloads the release announced by a fresh feed check, verifies it, and swaps it in under the
 * plugin's file name so the next SimHub start runs it. Start publishes a Downloading state and
 * queues RunAsync on the thread pool. RunAsync then steps through the fresh check, DownloadAsync,
 * the zip's sha256, ReadZip, the signature, Stage, the assembly version and Swap, and it stops at
 * the first failure by calling Fail. Progress is published by assigning a new InstallState to a
 * volatile field, so a reader always sees one whole snapshot. Swap leaves an installed.json marker
 * in the work directory, and FinishAfterRestart reads and deletes it on the next start while
 * clearing staging folders and timestamped backups.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SimHub.Logging;

namespace RendaTro.Updates
{
    /// <summary>
    /// Downloads the release the website is offering, checks it, and puts it in
    /// place. <para/> The check is the zip's sha256 AND a signature over the DLL
    /// inside it, so the DLL must prove where it comes from before it may
    /// replace this one. Anything that fails the check is thrown away and the
    /// installed version is left alone.<para/>
    /// Sync work (IO, unzip, verify) runs on the thread pool; callers only read
    /// <see cref="State"/>. Nothing here calls into SimHub from a background
    /// thread except the log.
    /// </summary>
    internal sealed class UpdateInstaller
    {
        /// <summary>
        /// Checked against Content-Length before reading and again after every chunk while
        /// streaming, so a server that sends no length or a wrong one is still capped.
        /// </summary>
        private const long MaxZipBytes = 50L * 1024 * 1024;
        /// <summary>
        /// Compared with the entry's declared uncompressed size and again after decompressing, in
        /// ReadEntry.
        /// </summary>
        private const long MaxDllBytes = 30L * 1024 * 1024;
        /// <summary>
        /// Matched against the zip entry's full path after backslashes become slashes, so only a
        /// file at the zip's root counts, and the match is case-sensitive.
        /// </summary>
        private const string DllName = "BrilaZo.dll";
        private const string SigName = "BrilaZo.dll.sig";
        /// <summary>
        /// One budget for the whole download, redirects and body included, enforced by CancelAfter
        /// on a token linked to _ct.
        /// </summary>
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(3);

        private readonly string _feedUrl;
        private readonly Version _running;
        private readonly string _target;          // full path to BrilaZo.dll
        /// <summary>
        /// Holds one staging folder per version plus installed.json; FinishAfterRestart deletes
        /// every subfolder here.
        /// </summary>
        private readonly string _workDir;
        /// <summary>
        /// Cancellation through this token means SimHub is closing, and it is logged rather than
        /// reported as a failure.
        /// </summary>
        private readonly CancellationToken _ct;

        /// <summary>
        /// Always replaced, never changed in place, so State hands out a consistent stage, version,
        /// percent and message together.
        /// </summary>
        private volatile InstallState _state = new InstallState(InstallStage.Idle, null, 0, null);

        public UpdateInstaller(string feedUrl, Version running, string targetDll, string workDir, CancellationToken ct)
        {
            _feedUrl = feedUrl;
            _running = running;
            _target = targetDll;
            _workDir = workDir;
            _ct = ct;
        }

        public InstallState State => _state;

        /// <summary>Kick off the install. <paramref name="fresh"/> asks the
        /// website again for the current version and is the only thing allowed
        /// to supply a download address - the one that was on screen a minute
        /// ago might not be the version that is out now.</summary>
        public bool Start(ReleaseInfo shown, Func<Task<ReleaseInfo>> fresh)
        {
            // Read once so the Busy and Stage checks use the same snapshot. Once Installed,
            // further starts are refused, because the new DLL already sits under the target name.
            InstallState s = _state;
            if (fresh == null || s.Busy || s.Stage == InstallStage.Installed) return false;
            // Set before the task is queued so a caller polling right after a true return already
            // sees the install as running; the shown version may be null here.
            _state = new InstallState(InstallStage.Downloading, shown?.Version, 0, null);
            // Not awaited; RunAsync catches every exception itself and reports it through Fail.
            Task.Run(() => RunAsync(shown, fresh));
            return true;
        }

        private async Task RunAsync(ReleaseInfo shown, Func<Task<ReleaseInfo>> fresh)
        {
            ReleaseInfo r = shown;
            try
            {
                // From here on only the fresh answer's Version, Url and Sha256 are used; shown is
                // kept only as a fallback label for messages.
                r = await fresh().ConfigureAwait(false);
                if (r == null || !r.IsNewer)
                {
                    // Gives the failure message a version to print even when both the fresh answer
                    // and shown are null.
                    r = r ?? shown ?? new ReleaseInfo("?", null, null, false, null, null, null);
                    Fail(r, "the website has no newer version right now", "fresh check found " + r.Version);
                    return;
                }
                _state = new InstallState(InstallStage.Downloading, r.Version, 0, null);
                Log(r.Version + ": starting (running " + _running.ToString(3) + ", target " + _target + ")");

                byte[] zipBytes = await DownloadAsync(r).ConfigureAwait(false);

                _state = new InstallState(InstallStage.Checking, r.Version, 100, null);
                // The comparison is ordinal, so the feed's hex must use the same letter case
                // Sha256Hex returns; a feed with no hash fails here instead of skipping the check.
                string got = UpdateSignature.Sha256Hex(zipBytes);
                if (r.Sha256 == null || !string.Equals(got, r.Sha256, StringComparison.Ordinal))
                {
                    Fail(r, "the download was damaged (its fingerprint doesn't match the website's)",
                         "zip sha256 " + got + " != feed " + (r.Sha256 ?? "(none)"));
                    return;
                }

                // Only reached once the zip's bytes match the feed's hash.
                if (!ReadZip(zipBytes, out byte[] dll, out byte[] sig, out var why))
                {
                    Fail(r, "the download isn't a BrilaZo release", why);
                    return;
                }
                if (!UpdateSignature.Verify(dll, r.Version, sig, out var sigWhy))
                {
                    Fail(r, "the download isn't signed by BrilaZo", sigWhy);
                    return;
                }
                // Written to disk because GetAssemblyName reads a file path, which lets the
                // version be read without loading the new assembly into SimHub.
                string staged = Stage(r.Version, dll);
                Version staged_v = AssemblyName.GetAssemblyName(staged).Version;
                // A Build of -1 would make ToString(3) throw, so it is clamped: a DLL version of
                // 1.2 becomes 1.2.0.
                Version normalised = new Version(staged_v.Major, staged_v.Minor, Math.Max(0, staged_v.Build));
                if (normalised.ToString(3) != r.Version || ReleaseVersion.Compare(normalised, _running) <= 0)
                {
                    Fail(r, "the download's version doesn't match",
                         "DLL says " + normalised.ToString(3) + ", feed " + r.Version + ", running " + _running.ToString(3));
                    return;
                }
                Log(r.Version + ": download checked (sha256, production-key signature, version), staged at " + staged);

                // Swap reports its own failures and sets Installed only when the copy is verified.
                Swap(r, staged, dll);
            }
            catch (OperationCanceledException) when (_ct.IsCancellationRequested)
            {
                // The state is left at whatever stage it reached.
                Log((r?.Version ?? "?") + ": stopped, SimHub is closing");
            }
            catch (OperationCanceledException)
            {
                // Any cancellation that did not come from _ct is treated as the download's
                // CancelAfter firing.
                Fail(r, "the download took too long", "no answer within " + DownloadTimeout.TotalMinutes + " min");
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps wrapped exceptions so the user sees the innermost
                // message.
                Fail(r, "something went wrong: " + ex.GetBaseException().Message, ex.GetBaseException().ToString());
            }
        }

        /// <summary>Fetch the zip. Every hop of a redirect must be https and on
        /// the website's own host - the 64-character fingerprint only matches
        /// the zip the website published, so following a link to anywhere else
        /// would fail the check anyway; this just spares the user the wait.</summary>
        private async Task<byte[]> DownloadAsync(ReleaseInfo r)
        {
            // The first address is checked before any request is sent.
            Uri url = CheckUrl(r.Url);
            // Redirects are followed by hand so each Location passes CheckUrl first. The client
            // timeout is infinite because the linked token's CancelAfter limits the total time
            // instead.
            using (var handler = new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false })
            using (var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan })
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(_ct))
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("BrilaZo");
                // The timer starts here and covers every hop and the whole body read.
                cts.CancelAfter(DownloadTimeout);
                // The loop ends only by returning the bytes or by throwing.
                for (int hop = 0; ; hop++)
                {
                    using (HttpResponseMessage resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                    {
                        int status = (int)resp.StatusCode;
                        // A 3xx response without a Location falls through to the success check and
                        // throws. A relative Location is resolved against the current address.
                        if (status >= 300 && status < 400 && resp.Headers.Location != null)
                        {
                            // hop starts at 0, so three redirects are followed and a fourth
                            // throws.
                            if (hop >= 3) throw new InvalidOperationException("too many redirects");
                            url = CheckUrl(new Uri(url, resp.Headers.Location).ToString());
                            continue;
                        }
                        if (!resp.IsSuccessStatusCode)
                            throw new InvalidOperationException("the website answered HTTP " + status);
                        // -1 means the server sent no length; progress is then reported as -1.
                        long total = resp.Content.Headers.ContentLength ?? -1;
                        if (total > MaxZipBytes) throw new InvalidOperationException("the download is too big (" + total + " bytes)");
                        Log(string.Format("{0}: downloading {1} ({2})", r.Version, url, total < 0 ? "size unknown" : total + " bytes"));
                        // The buffer is pre-sized to Content-Length, which is already known to be
                        // at most 50 MiB and so fits an int; otherwise it starts at 4 MiB.
                        using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var mem = new MemoryStream(total > 0 ? (int)total : 4 * 1024 * 1024))
                        {
                            byte[] buf = new byte[80 * 1024];
                            int lastPct = -1;
                            int n;
                            while ((n = await src.ReadAsync(buf, 0, buf.Length, cts.Token).ConfigureAwait(false)) > 0)
                            {
                                mem.Write(buf, 0, n);
                                // The total can overshoot the cap by at most one 80 KiB buffer
                                // before this throws.
                                if (mem.Length > MaxZipBytes)
                                    throw new InvalidOperationException("the download is too big");
                                // For example, 40 MB read of 50 MB gives 80. The state is replaced
                                // only when the percent changes, so a download publishes at most
                                // about a hundred snapshots.
                                int pct = total > 0 ? (int)(mem.Length * 100 / total) : -1;
                                if (pct != lastPct)
                                {
                                    lastPct = pct;
                                    _state = new InstallState(InstallStage.Downloading, r.Version, pct, null);
                                }
                            }
                            return mem.ToArray();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The host must equal the feed's host (case-insensitively; the port is not compared) and
        /// the scheme must be https. A malformed _feedUrl makes new Uri throw here.
        /// </summary>
        private Uri CheckUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri u))
                throw new InvalidOperationException("the website gave no download address");
            var feed = new Uri(_feedUrl);
            if (!string.Equals(u.Host, feed.Host, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("the download is not on " + feed.Host + " (" + u.Host + ")");
            if (u.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("the download address is not https");
            return u;
        }

        /// <summary>Takes the DLL and its signature from the zip's root. None
        /// of that is trusted yet - both are only used once the zip matches
        /// what the website announces, the DLL is signed by our key, and it
        /// names the version the website announces.</summary>
        internal static bool ReadZip(byte[] zip, out byte[] dll, out byte[] sig, out string error)
        {
            // The outs are cleared first so a zip lacking either entry returns them null.
            dll = null; sig = null; error = null;
            try
            {
                using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // If the zip holds the same name twice, the later entry wins.
                        string name = entry.FullName.Replace('\\', '/');
                        // The signature entry is capped at 64 KiB.
                        if (name == DllName) dll = ReadEntry(entry, MaxDllBytes);
                        else if (name == SigName) sig = ReadEntry(entry, 64 * 1024);
                    }
                }
            }
            catch (Exception ex) { error = "not a readable zip: " + ex.GetBaseException().Message; return false; }
            // A missing DLL is reported before a missing signature.
            if (dll == null) error = "no " + DllName + " at the zip's root";
            else if (sig == null) error = "no BrilaZo.dll.sig (releases before 1.0.6 are not signed)";
            return error == null;
        }

        private static byte[] ReadEntry(ZipArchiveEntry e, long max)
        {
            // e.Length is the size declared in the zip header. It is checked before copying and
            // again after, because the header may not match the real data.
            if (e.Length > max) throw new InvalidDataException(e.FullName + " is too big");
            using (Stream s = e.Open())
            using (var m = new MemoryStream((int)e.Length))
            {
                s.CopyTo(m);
                if (m.Length > max) throw new InvalidDataException(e.FullName + " is too big");
                return m.ToArray();
            }
        }

        /// <summary>
        /// Each version gets its own folder; staging the same version twice overwrites the earlier
        /// copy.
        /// </summary>
        private string Stage(string version, byte[] dll)
        {
            string dir = Path.Combine(_workDir, version);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, DllName);
            File.WriteAllBytes(path, dll);
            return path;
        }

        /// <summary>Set the old file aside and move the new one in under the
        /// name SimHub loads. Windows cannot replace a DLL a process has loaded
        /// but can rename it, so this also works while SimHub is running;
        /// SimHub keeps running the old code until it is closed, and the next
        /// start runs the new.</summary>
        private void Swap(ReleaseInfo r, string staged, byte[] dll)
        {
            // If an old .previous file cannot be deleted, for example because it is still in use,
            // a unique name built from the running version and the current ticks is used;
            // FinishAfterRestart clears those.
            string backup = _target + ".previous";
            if (File.Exists(backup))
            {
                try { File.Delete(backup); }
                catch (Exception) { backup = _target + ".previous-" + _running.ToString(3) + "-" + DateTime.UtcNow.Ticks; }
            }
            try
            {
                // If the rename fails, nothing has changed yet, so failing here leaves the
                // installed plugin intact.
                File.Move(_target, backup);
            }
            catch (Exception ex)
            {
                Fail(r, "Windows wouldn't let it replace the plugin file (" + ex.GetBaseException().Message + ")",
                     "rename failed: " + ex);
                return;
            }
            try
            {
                // overwrite is false because the target name was freed by the move above.
                File.Copy(staged, _target, overwrite: false);
                // The copy is read back and hashed so a short or corrupted write is caught before
                // the install counts as done.
                if (UpdateSignature.Sha256Hex(File.ReadAllBytes(_target)) != UpdateSignature.Sha256Hex(dll))
                    throw new IOException("the copied file does not match");
            }
            catch (Exception ex)
            {
                // Rollback: the partial copy is removed and the old DLL is moved back. If that
                // move fails, the plugin file is missing, so the backup's location is logged.
                try { if (File.Exists(_target)) File.Delete(_target); } catch { }
                try { File.Move(backup, _target); } catch (Exception back) { Log("COULD NOT PUT THE OLD DLL BACK: " + back.Message + " (it is at " + backup + ")"); }
                Fail(r, "copying the new version failed (" + ex.GetBaseException().Message + "); your current version is untouched", "copy failed: " + ex);
                return;
            }
            // Written only after the copy is verified. A failure to write the marker is only
            // logged, and the install still counts.
            WriteMarker(r.Version);
            _state = new InstallState(InstallStage.Installed, r.Version, 100, null);
            Log(r.Version + ": INSTALLED. Starts next time SimHub opens. Old DLL kept as " + Path.GetFileName(backup));
        }

        private string MarkerPath => Path.Combine(_workDir, "installed.json");

        private void WriteMarker(string version)
        {
            try
            {
                // The "o" format writes a round-trippable UTC timestamp.
                var o = new JObject { ["from"] = _running.ToString(3), ["to"] = version, ["utc"] = DateTime.UtcNow.ToString("o") };
                File.WriteAllText(MarkerPath, o.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch (Exception ex) { Log("could not write the install marker: " + ex.Message); }
        }

        /// <summary>Call once, when the first SimHub starts after an install:
        /// clears staging leftovers and reports what changed, once.</summary>
        public string FinishAfterRestart()
        {
            // Returns the previous version only when the marker's "to" equals the running version;
            // otherwise it returns null. The marker is deleted either way, so the change is
            // reported once.
            string note = null;
            try
            {
                if (File.Exists(MarkerPath))
                {
                    JObject o = JObject.Parse(File.ReadAllText(MarkerPath));
                    string to = (string)o["to"];
                    if (to == _running.ToString(3))
                    {
                        note = (string)o["from"];
                        Log("now running " + to + " (was " + note + ")");
                    }
                    else
                    {
                        Log("the last install was " + to + ", but " + _running.ToString(3) + " is running (installed by hand, or the swap was undone)");
                    }
                    File.Delete(MarkerPath);
                }
                // Each delete is tried on its own, so one locked folder or file does not stop the
                // rest; any other error only reaches the log.
                if (Directory.Exists(_workDir))
                    foreach (string d in Directory.GetDirectories(_workDir))
                        try { Directory.Delete(d, true); } catch { }
                // Old DLLs beside the loaded one are never loaded themselves,
                // so they can be cleared.
                foreach (string f in Directory.GetFiles(Path.GetDirectoryName(_target), Path.GetFileName(_target) + ".previous-*"))
                    try { File.Delete(f); } catch { }
            }
            catch (Exception ex) { Log("tidy-up after restart failed: " + ex.Message); }
            return note;
        }

        private void Fail(ReleaseInfo r, string message, string detail)
        {
            // Progress resets to 0, and the user-facing message travels in the state while the
            // detail goes only to the log.
            _state = new InstallState(InstallStage.Failed, r?.Version ?? "?", 0, message);
            Log((r?.Version ?? "?") + ": FAILED, " + message + ". " + detail);
        }

        private static void Log(string msg)
        {
            // Any logging exception is swallowed so logging cannot break an install running on a
            // background thread.
            try { Current.Info("[BrilaZo] Update install: " + msg); } catch { }
        }
    }
}
