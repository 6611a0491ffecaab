/*
 * Runs a local named-pipe server that lets another process read this plugin's state and drive its
 * deck methods through newline-delimited JSON. ListenLoop creates one server instance at a time on
 * a background thread, waits for a connection, counts it against MaxClients and hands it to its
 * own client thread. Each client thread sends hello, then pushes a state frame every
 * PushIntervalMs, while a reader thread parses commands, calls the plugin and answers with an ack
 * and, on success, a fresh state frame. Both threads write through one lock, so lines never
 * interleave. Dispose cancels the shared token and connects a throwaway client so the blocked
 * listener wakes and exits.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.Logging;

namespace RendaTro
{
    // ---------------------------------------------------------------------
    // Deck companion bridge — named-pipe server
    //
    // The Stream Deck plugin (separate process) drives and observes this one:
    // push-based JSON lines over the pipe, ~4 Hz, plus snapshots on demand.
    // The bridge only reports values and invokes plugin methods.
    //
    // Pipe:      \\.\pipe\RendaTro.DeckBridge.v1
    // Framing:   one UTF-8 JSON object per line, LF-terminated
    //
    // Server -> client:
    //   hello     {type,plugin,version,protocol,pushIntervalMs,verbs[],dials[]}
    //   state     same shape as DeckStateSnapshot() plus type="state"
    //   ack       {type="ack",id?,ok,error?} for every command
    //
    // Client -> server (each may carry an "id" the ack echoes):
    //   {"cmd":"hello"}                              re-send hello
    //   {"cmd":"state"}                              snapshot now
    //   {"cmd":"action","name":"<verb>"}             InvokeDeckVerb
    //   {"cmd":"dial","dial":"<name>","delta":n}     NudgeDeckDial (relative, takes precedence)
    //   {"cmd":"dial","dial":"<name>","value":n}     SetDeckDial (absolute)
    //   {"cmd":"preset","name":"<preset>"}           ApplyDeckPreset
    //   {"cmd":"mode","name":"Basic|Full"}           SetDeckMode
    //
    // Security: access to the pipe is restricted to the creating user's SID.
    // No authentication token.
    // ---------------------------------------------------------------------
    internal sealed class DeckBridge : IDisposable
    {
        /// <summary>
        /// The full path is \\.\pipe\ plus this name; Dispose's wake-up client connects by the same
        /// name.
        /// </summary>
        public const string PipeName = "RendaTro.DeckBridge.v1";
        /// <summary>
        /// This is the wait between state frames, so the real rate is slightly lower once
        /// serialization and write time are added; clients learn the value from hello.
        /// </summary>
        const int PushIntervalMs = 250;   // ~4 Hz to connected clients
        /// <summary>
        /// Used both as the instance limit passed to the pipe constructor and as the cap on the
        /// _clients counter.
        /// </summary>
        const int MaxClients = 4;

        readonly BrilaZoPlugin _plugin;
        readonly CancellationTokenSource _stop = new CancellationTokenSource();
        Thread _listener;
        /// <summary>
        /// Active client sessions: incremented on the listener thread and decremented on client
        /// threads, so it is only touched through Interlocked.
        /// </summary>
        int _clients;
        /// <summary>
        /// Set after the first listener error, so a failure that repeats every retry is logged once
        /// per bridge lifetime.
        /// </summary>
        bool _loggedListenFailure;

        public DeckBridge(BrilaZoPlugin plugin) { _plugin = plugin; }

        public void Start()
        {
            // A background thread does not keep the process alive if Dispose is never called.
            _listener = new Thread(ListenLoop) { IsBackground = true, Name = "BrilaZo deck bridge" };
            _listener.Start();
            SimHub.Logging.Current.Info("[BrilaZo] Deck bridge listening on \\\\.\\pipe\\" + PipeName);
        }

        public void Dispose()
        {
            try
            {
                // Wake a blocked WaitForConnection so the listener can exit.
                _stop.Cancel();
                // The dummy connection releases WaitForConnection; the listener then sees the
                // cancellation and disposes that instance. If no instance is waiting, Connect
                // times out after 200 ms and the exception is swallowed.
                using (var poke = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                    poke.Connect(200);
            }
            catch { }
            // Only the listener is joined here; client threads leave on their own once the token
            // is cancelled.
            try { if (_listener != null && !_listener.Join(1000)) SimHub.Logging.Current.Info("[BrilaZo] Deck bridge listener did not stop in time"); }
            catch { }
            _stop.Dispose();
        }

        /// <summary>
        /// Grants rights only to the SID of the account running the process. CreateNewInstance is
        /// needed because each listener iteration creates another instance of the same pipe name.
        /// </summary>
        static PipeSecurity LocalUserOnly()
        {
            var sec = new PipeSecurity();
            var sid = WindowsIdentity.GetCurrent().User;   // current user SID
            sec.AddAccessRule(new PipeAccessRule(sid,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes |
                PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions,
                AccessControlType.Allow));
            return sec;
        }

        void ListenLoop()
        {
            // Each pass owns one fresh server instance; once a connection is handed off, the loop
            // immediately opens another to accept the next client.
            while (!_stop.IsCancellationRequested)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, MaxClients,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, LocalUserOnly());
                    pipe.WaitForConnection();
                    // True after Dispose's wake-up connect, which is not a real client.
                    if (_stop.IsCancellationRequested) { pipe.Dispose(); break; }
                    // Increment first, then undo on overflow. Example: with 4 active, the
                    // increment gives 5 > 4, so it is decremented back to 4 and the caller gets an
                    // error line and is closed.
                    if (Interlocked.Increment(ref _clients) > MaxClients)
                    {
                        Interlocked.Decrement(ref _clients);
                        TryWriteLine(pipe, "{\"type\":\"error\",\"error\":\"too many clients\"}");
                        pipe.Dispose();
                        continue;
                    }
                    // Clearing pipe hands ownership to the client thread, so the catch block
                    // cannot dispose a live connection.
                    var connection = pipe; pipe = null;
                    var t = new Thread(() => ServeClient(connection)) { IsBackground = true, Name = "BrilaZo deck client" };
                    t.Start();
                }
                catch (Exception ex)
                {
                    if (pipe != null) pipe.Dispose();
                    if (_stop.IsCancellationRequested) break;
                    if (!_loggedListenFailure)
                    {
                        _loggedListenFailure = true;
                        SimHub.Logging.Current.Info("[BrilaZo] Deck bridge listener error (further ones suppressed): " + ex.Message);
                    }
                    // WaitOne returns true when the token is cancelled, so Dispose cuts the 2 s
                    // back-off short.
                    if (_stop.Token.WaitHandle.WaitOne(2000)) break; // don't hot-spin on repeated failure
                }
            }
        }

        /// <summary>
        /// Best effort: used only for a connection that is being rejected, so write failures are
        /// ignored.
        /// </summary>
        static void TryWriteLine(Stream stream, string line)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(line + "\n");
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
            catch { }
        }

        void ServeClient(NamedPipeServerStream pipe)
        {
            SimHub.Logging.Current.Info("[BrilaZo] Deck bridge: client connected");
            // Shared by the push loop and the reader thread; whichever side ends first clears it
            // to stop the other.
            bool alive = true;
            Thread reader = null;
            try
            {
                var writeLock = new object();
                Action<string> send = line =>
                {
                    lock (writeLock)
                    {
                        var bytes = Encoding.UTF8.GetBytes(line + "\n");
                        pipe.Write(bytes, 0, bytes.Length);
                        pipe.Flush();
                    }
                };

                // Reader: one JSON command per line until the client goes away.
                // UTF8Encoding(false) = no BOM on the wire.
                reader = new Thread(() =>
                {
                    try
                    {
                        // leaveOpen is true, so the pipe is closed only in ServeClient's finally.
                        // BOM detection is off, so bytes are always read as UTF-8.
                        var sr = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true);
                        string line;
                        while (alive && (line = sr.ReadLine()) != null) HandleCommand(line, send);
                    }
                    catch (Exception ex)
                    {
                        // Logs only unexpected ends, not those caused by this session or the
                        // bridge shutting down.
                        if (alive && !_stop.IsCancellationRequested)
                            SimHub.Logging.Current.Info("[BrilaZo] Deck bridge read ended: " + ex.Message);
                    }
                    finally { alive = false; }
                })
                { IsBackground = true };
                reader.Start();

                // hello is always the first line a client receives, ahead of any state frame.
                send(Serialize(Hello()));

                // Ends when the reader finishes, the client disconnects or the bridge stops. A
                // write failure throws into the catch below.
                while (alive && pipe.IsConnected && !_stop.IsCancellationRequested)
                {
                    send(Serialize(StateFrame()));
                    // Returns true on cancellation, so shutdown does not wait out the rest of the
                    // interval.
                    if (_stop.Token.WaitHandle.WaitOne(PushIntervalMs)) break;
                }
            }
            catch (Exception ex)
            {
                if (!_stop.IsCancellationRequested) SimHub.Logging.Current.Info("[BrilaZo] Deck bridge client error: " + ex.Message);
            }
            finally
            {
                alive = false;
                try { pipe.Dispose(); } catch { }
                // Give the reader (which fails once the pipe is gone) a bounded
                // chance to finish before the client slot is released.
                if (reader != null) { try { reader.Join(500); } catch { } }
                // This is in finally, so it balances ListenLoop's increment on every exit path.
                Interlocked.Decrement(ref _clients);
                SimHub.Logging.Current.Info("[BrilaZo] Deck bridge: client disconnected");
            }
        }

        static string Serialize(object payload)
        {
            // Formatting.None keeps each message on one line, which the LF framing relies on.
            return JsonConvert.SerializeObject(payload, Formatting.None);
        }

        // -- Plugin surface ---------------------------------------------

        System.Collections.Generic.Dictionary<string, object> Hello()
        {
            // The verb and dial names are copied into new lists when hello is built, so each hello
            // reflects the plugin's lists at that moment.
            return new System.Collections.Generic.Dictionary<string, object>
            {
                { "type", "hello" },
                { "plugin", "BrilaZo" },
                { "version", typeof(BrilaZoPlugin).Assembly.GetName().Version.ToString() },
                { "protocol", 1 },
                { "pushIntervalMs", PushIntervalMs },
                { "verbs", new System.Collections.Generic.List<string>(_plugin.DeckVerbNames) },
                { "dials", new System.Collections.Generic.List<string>(_plugin.DeckDialNames) }
            };
        }

        System.Collections.Generic.Dictionary<string, object> StateFrame()
        {
            var frame = _plugin.DeckStateSnapshot();
            // The type tag lets clients tell pushed or requested state apart from hello and ack
            // lines.
            frame["type"] = "state";
            return frame;
        }

        void HandleCommand(string line, Action<string> send)
        {
            // Blank lines are skipped without an ack.
            if (string.IsNullOrWhiteSpace(line)) return;
            string id = null;
            try
            {
                var cmd = JObject.Parse(line);
                // id is read before dispatch so the catch block can still echo it if a later step
                // throws.
                id = (string)cmd["id"];
                // A missing cmd becomes an empty string and falls to default, giving "unknown cmd
                // ''". Matching ignores case, so "STATE" works.
                var kind = ((string)cmd["cmd"] ?? string.Empty).ToLowerInvariant();

                bool ok = false;
                string err = null;
                switch (kind)
                {
                    case "hello":
                        send(Serialize(Hello()));
                        ok = true;
                        break;
                    case "state":
                        send(Serialize(StateFrame()));
                        ok = true;
                        break;
                    case "action":
                    {
                        var name = (string)cmd["name"];
                        ok = _plugin.InvokeDeckVerb(name);
                        // A missing name concatenates as empty, giving "unknown action ''".
                        if (!ok) err = "unknown action '" + name + "'";
                        break;
                    }
                    case "dial":
                    {
                        var dial = (string)cmd["dial"];
                        // delta wins when both keys are present. With neither key, ok stays false
                        // and the error is sent. Example: {"dial":"x","delta":-2} calls
                        // NudgeDeckDial("x", -2.0). A value that cannot be cast to double throws
                        // into the catch.
                        if (cmd["delta"] != null) ok = _plugin.NudgeDeckDial(dial, (double)cmd["delta"]);
                        else if (cmd["value"] != null) ok = _plugin.SetDeckDial(dial, (double)cmd["value"]);
                        if (!ok) err = "unknown dial '" + dial + "' or missing value/delta";
                        break;
                    }
                    case "preset":
                    {
                        var name = (string)cmd["name"];
                        ok = _plugin.ApplyDeckPreset(name);
                        if (!ok) err = "unknown preset '" + name + "'";
                        break;
                    }
                    case "mode":
                    {
                        var name = (string)cmd["name"];
                        ok = _plugin.SetDeckMode(name);
                        if (!ok) err = "unknown mode '" + name + "'";
                        break;
                    }
                    default:
                        err = "unknown cmd '" + kind + "'";
                        break;
                }

                var ack = new System.Collections.Generic.Dictionary<string, object> { { "type", "ack" }, { "ok", ok } };
                // When the client sent no id, the key is left out rather than sent as null.
                if (id != null) ack["id"] = id;
                if (err != null) ack["error"] = err;
                send(Serialize(ack));

                // Make the action visible without waiting for the next push tick.
                if (ok && kind != "state" && kind != "hello") send(Serialize(StateFrame()));
            }
            catch (Exception ex)
            {
                // Catches JSON parse errors, bad casts and plugin exceptions alike, and answers
                // ok=false with the exception message. The send is wrapped because the pipe itself
                // may be what failed.
                SimHub.Logging.Current.Info("[BrilaZo] Deck bridge command failed: " + ex.Message);
                try
                {
                    var ack = new System.Collections.Generic.Dictionary<string, object> { { "type", "ack" }, { "ok", false } };
                    if (id != null) ack["id"] = id;
                    ack["error"] = ex.Message;
                    send(Serialize(ack));
                }
                catch { }
            }
        }
    }
}
