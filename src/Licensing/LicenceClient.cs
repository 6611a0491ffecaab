/*
 * The licence and trial client the plug-in gates its output on. One JSON store file keeps the key,
 * the last token a server gave and the live milliseconds not yet reported to a server. The servers
 * of LicenceConfig.Servers() are asked in order: a check at Start, on Nudge and every hour, and
 * activation or release on demand. Every token is verified for this machine against the pinned
 * keys before it counts. Each outcome is published as a whole new LicenceSnapshot; AllowsOutput
 * reads only that snapshot, so the capture thread never waits on the disk or the network.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RendaTro.Licensing
{
    public sealed class LicenceClient : IDisposable
    {
        /// <summary>What an activation or release came to; Message is shown to the user as it is.</summary>
        public sealed class ActionResult
        {
            public bool Ok { get; set; }
            public string Message { get; set; }
        }

        // The store file's content.
        private sealed class Store
        {
            public string Key;
            public string Token;
            public long LiveMs;     // live time not yet reported to a server
        }

        // One server answer: ok, and a token or a refusal code, with words for the user.
        private sealed class Answer
        {
            public bool Ok;
            public string Token, Code, Message;
            public long ReportedMs;
        }

        private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(1);
        private static readonly TimeSpan SaveEvery = TimeSpan.FromMinutes(1);
        // A licence counts as confirmed for this long after the last server answer.
        private static readonly TimeSpan ConfirmedFor = TimeSpan.FromDays(1);

        private readonly string _path;
        private readonly string _mid;
        private readonly object _lock = new object();
        private readonly object _saveLock = new object();
        private readonly Store _store;
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly SemaphoreSlim _nudge = new SemaphoreSlim(0, 1);
        private TokenClaims _claims;            // _store.Token as verified for this machine, else null
        private string _refusalCode, _refusalMessage;
        private DateTime? _lastContactUtc;
        private bool _dirty;
        private volatile LicenceSnapshot _snapshot;

        /// <summary>Raised on any thread whenever the snapshot may have changed.</summary>
        public event EventHandler Changed;

        public LicenceClient(string storePath)
        {
            _path = storePath;
            _mid = MachineId.Compute(out _);
            _store = Load(storePath);
            _store.LiveMs = Math.Max(0, _store.LiveMs);     // live time below zero, as an edited store may hold, counts as none
            _claims = Verify(_store.Token, null);
            _snapshot = Evaluate();
        }

        public LicenceSnapshot Snapshot => _snapshot;

        public bool AllowsOutput => _snapshot.AllowsOutput;

        public void Start() => Task.Run(Loop);

        /// <summary>Asks the loop to check with the server now; returns at once.</summary>
        public void Nudge()
        {
            try { _nudge.Release(); }
            catch (SemaphoreFullException) { }    // a check is already asked for
        }

        /// <summary>Adds live output time in memory; the loop saves it now and then.</summary>
        public void AddLiveTime(int ms)
        {
            bool minute;
            lock (_lock)
            {
                minute = _store.LiveMs / 60000 != (_store.LiveMs + ms) / 60000;
                _store.LiveMs += ms;
                _dirty = true;
            }
            if (minute) Publish(true);
        }

        public async Task<ActionResult> ActivateAsync(string key)
        {
            Answer a = await AskAsync("/v1/activate", key).ConfigureAwait(false);
            if (a == null)
                return new ActionResult { Ok = false, Message = "Couldn't reach the licence server. Check the connection and try again." };
            bool ok = Apply(a, key, "licence");
            return new ActionResult
            {
                Ok = ok,
                Message = ok || !a.Ok ? a.Message ?? (ok ? "Licensed. Thank you!" : "The key was refused.")
                                      : "The licence server's answer could not be verified.",
            };
        }

        public async Task<ActionResult> DeactivateAsync()
        {
            string key;
            lock (_lock) key = _store.Key;
            if (string.IsNullOrEmpty(key))
                return new ActionResult { Ok = false, Message = "No key is activated on this PC." };
            Answer a = await AskAsync("/v1/deactivate", key).ConfigureAwait(false);
            if (a == null)
                return new ActionResult { Ok = false, Message = "Couldn't reach the licence server. Check the connection and try again." };
            if (a.Ok)
            {
                // The seat is free: this PC keeps nothing that could still pass the check.
                lock (_lock)
                {
                    _store.Key = null;
                    _store.Token = "";      // not null: the first-start window stays closed
                    _claims = null;
                    _refusalCode = _refusalMessage = null;
                    _dirty = true;
                }
                Save();
                Publish(true);
            }
            return new ActionResult { Ok = a.Ok, Message = a.Message ?? (a.Ok ? "This PC is released." : "The licence server did not release this PC.") };
        }

        public void Dispose()
        {
            _stop.Cancel();
            Save();
            _http.Dispose();
        }

        private async Task Loop()
        {
            DateTime nextCheck = DateTime.UtcNow;
            while (!_stop.IsCancellationRequested)
            {
                if (DateTime.UtcNow >= nextCheck)
                {
                    string key;
                    lock (_lock) key = _store.Key;
                    Answer a = await AskAsync("/v1/check", key).ConfigureAwait(false);
                    if (a != null) Apply(a, null, null);
                    nextCheck = DateTime.UtcNow + CheckEvery;
                }
                Save();
                // Time alone can end a token or a confirmation.
                Publish(false);
                try
                {
                    if (await _nudge.WaitAsync(SaveEvery, _stop.Token).ConfigureAwait(false))
                        nextCheck = DateTime.UtcNow;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        // Posts key, machine id and unreported minutes to each server in order; the first that
        // answers with an "ok" decides. Null when none does.
        private async Task<Answer> AskAsync(string path, string key)
        {
            long reportedMs;
            lock (_lock) reportedMs = _store.LiveMs / 60000 * 60000;
            var body = new JObject
            {
                ["key"] = key,
                ["mid"] = _mid,
                ["used"] = reportedMs / 60000,
                ["env"] = LicenceConfig.Environment,
            };
            foreach (string server in LicenceConfig.Servers())
            {
                try
                {
                    using (var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                    using (var resp = await _http.PostAsync(server + path, content, _stop.Token).ConfigureAwait(false))
                    {
                        var o = JObject.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                        var a = new Answer
                        {
                            Ok = (bool)o["ok"],
                            Token = (string)o["token"],
                            Code = (string)o["code"],
                            Message = (string)o["message"],
                            ReportedMs = reportedMs,
                        };
                        lock (_lock) _lastContactUtc = DateTime.UtcNow;
                        return a;
                    }
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Warn("[BrilaZo] [Licence] L2 " + server + path + ": " + ex.Message);
                }
            }
            return null;
        }

        // A refusal is kept with the server's code and words; a token replaces the stored one only
        // when it verifies. True when a token was taken.
        private bool Apply(Answer a, string key, string expectKind)
        {
            bool taken = false;
            lock (_lock)
            {
                if (key != null) _store.Key = key;
                if (!a.Ok)
                {
                    _refusalCode = a.Code ?? "";
                    _refusalMessage = a.Message;
                }
                else if (Verify(a.Token, expectKind) is TokenClaims c)
                {
                    _store.Token = a.Token;
                    _claims = c;
                    _store.LiveMs -= a.ReportedMs;     // the server has counted these
                    _refusalCode = _refusalMessage = null;
                    taken = true;
                }
                _dirty = true;
            }
            Save();
            Publish(true);
            return taken;
        }

        private TokenClaims Verify(string token, string expectKind)
        {
            if (token == null) return null;
            TokenClaims c = TokenVerifier.Verify(token, _mid, out string err, expectKind);
            if (c == null) SimHub.Logging.Current.Warn("[BrilaZo] [Licence] L2 token not accepted: " + err);
            return c;
        }

        private LicenceSnapshot Evaluate()
        {
            lock (_lock)
            {
                DateTime now = DateTime.UtcNow;
                int liveMinutes = (int)(_store.LiveMs / 60000);
                var s = new LicenceSnapshot
                {
                    Key = _store.Key,
                    LastContactUtc = _lastContactUtc,
                    TokenExpiryUtc = _claims?.ExpUtc,
                    Environment = LicenceConfig.Environment,
                };
                if (!LicenceConfig.Enforced)
                {
                    s.State = LicenceState.NotEnforced;
                    s.AllowsOutput = true;
                }
                else if (_refusalCode != null || _claims?.Code != null)
                {
                    s.State = LicenceState.Refused;
                    s.RefusalCode = _refusalCode ?? _claims.Code;
                    s.Message = _refusalMessage ?? "The licence server refused this key (" + s.RefusalCode + ").";
                }
                else if (_claims == null)
                {
                    // Before any token, output runs for the first BootstrapMinutes of live time.
                    s.State = LicenceState.Unverified;
                    s.MinutesUsed = liveMinutes;
                    s.MinutesTotal = LicenceConfig.BootstrapMinutes;
                    s.AllowsOutput = _store.Token == null && liveMinutes < LicenceConfig.BootstrapMinutes;
                    s.Message = s.AllowsOutput
                        ? "Not checked with the licence server yet."
                        : "BrilaZo needs to check with the licence server. Check the connection and press Refresh.";
                }
                else if (_claims.ExpiredAt(now))
                {
                    s.State = LicenceState.Unverified;
                    s.Message = "The last licence answer has run out. Check the connection and press Refresh.";
                }
                else if (_claims.Kind == "trial")
                {
                    s.MinutesUsed = _claims.Used + liveMinutes;
                    s.MinutesTotal = _claims.Total;
                    s.AllowsOutput = s.MinutesLeft > 0;
                    s.State = s.AllowsOutput ? LicenceState.Trial : LicenceState.TrialExpired;
                    s.Message = s.AllowsOutput
                        ? s.MinutesLeft + " of " + s.MinutesTotal + " trial minutes left."
                        : "The trial minutes are used up. Activate a key to carry on.";
                }
                else
                {
                    s.AllowsOutput = true;
                    s.State = _lastContactUtc.HasValue && now - _lastContactUtc.Value < ConfirmedFor
                        ? LicenceState.Licensed
                        : LicenceState.LicensedOffline;
                    s.Message = s.State == LicenceState.Licensed
                        ? "Licensed on this PC."
                        : "Licensed on this PC; not re-confirmed with the licence server lately.";
                }
                return s;
            }
        }

        // Swaps in a new snapshot; tells listeners always, or only when the outcome moved.
        private void Publish(bool always)
        {
            LicenceSnapshot old = _snapshot, s = Evaluate();
            _snapshot = s;
            if (always || s.State != old.State || s.AllowsOutput != old.AllowsOutput || s.MinutesLeft != old.MinutesLeft)
                Changed?.Invoke(this, EventArgs.Empty);
        }

        private static Store Load(string path)
        {
            try
            {
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<Store>(File.ReadAllText(path)) ?? new Store();
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Warn("[BrilaZo] [Licence] L3 store not read: " + ex.Message);
            }
            return new Store();
        }

        private void Save()
        {
            lock (_saveLock)
            {
                string json;
                lock (_lock)
                {
                    if (!_dirty) return;
                    json = JsonConvert.SerializeObject(_store);
                    _dirty = false;
                }
                try
                {
                    File.WriteAllText(_path, json);
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Warn("[BrilaZo] [Licence] L3 store not saved: " + ex.Message);
                }
            }
        }
    }
}
