/*
 * Runs a local named-pipe server that trades newline-delimited JSON with control decks and
 * forwards their commands to the plugin. Start launches a background listener that creates one
 * pipe instance at a time, waits for a connection and hands each connected pipe to its own client
 * thread. Each client thread sends a hello, then pushes a state frame every PushIntervalMs, while
 * a second reader thread passes incoming lines to HandleCommand, which answers with an ack and, on
 * success, a fresh state frame. Both threads write through one locked send delegate, and
 * cancelling the shared token ends every loop.
 */
using System;
using System.Collections.Generic;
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
    /// <summary>Named-pipe NDJSON bridge so external control surfaces
    /// can drive this plugin. Protocol v1.</summary>
    internal sealed class DeckBridge : IDisposable
    {
        /// <summary>
        /// Clients connect to this name, and Start logs its full path; the v1 suffix matches the
        /// protocol number sent in the hello message.
        /// </summary>
        public const string PipeName = "RendaTro.DeckBridge.v1";

        /// <summary>
        /// Gap between pushed state frames, also advertised to clients in the hello message.
        /// </summary>
        private const int PushIntervalMs = 250;
        /// <summary>
        /// The cap on counted live clients; the pipe server's instance limit is one more, so an
        /// extra client can still connect and be told it was rejected.
        /// </summary>
        private const int MaxClients = 4;

        private readonly BrilaZoPlugin _plugin;
        /// <summary>
        /// Shared by the listener and every client thread: cancelling it ends their loops and wakes
        /// their timed waits at once.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private Thread _listener;
        /// <summary>
        /// Live client count; the listener increments it and client threads decrement it, so it is
        /// only changed through Interlocked.
        /// </summary>
        private int _clients;
        /// <summary>
        /// Makes the listener log only its first failure, so a persistent error does not add a log
        /// line on every two-second retry.
        /// </summary>
        private bool _loggedListenFailure;

        public DeckBridge(BrilaZoPlugin plugin)
        {
            _plugin = plugin;
        }

        public void Start()
        {
            // A background thread, so the listener does not keep the process alive on its own.
            _listener = new Thread(ListenLoop);
            _listener.IsBackground = true;
            _listener.Name = "BrilaZo deck bridge";
            _listener.Start();
            Current.Info("[" + "BrilaZo" + "] Deck bridge listening on \\\\.\\pipe\\" + PipeName);
        }

        public void Dispose()
        {
            try
            {
                _stop.Cancel();
                // accept()-style servers block in WaitForConnection, so poke one
                // throwaway client connection to let the listener observe the
                // cancellation instead of hanging EndPlugin forever.
                using (var poke = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    poke.Connect(200);
                }
            }
            catch { /* listener may already be gone or between accepts */ }
            try
            {
                // Waits at most one second for the listener; if it has not exited by then, the
                // stall is logged and disposal goes on.
                if (_listener != null && !_listener.Join(1000))
                    Current.Info("[" + "BrilaZo" + "] Deck bridge listener did not stop in time");
            }
            catch { }
            _stop.Dispose();
        }

        /// <summary>DACL: the current user only. A bridge that drives
        /// cockpit lighting must not be pokeable by other local accounts.</summary>
        private static PipeSecurity LocalUserOnly()
        {
            var sec = new PipeSecurity();
            // The SID of the account running the plugin; it is the only principal given a rule, so
            // other accounts get no access to the pipe.
            var me = WindowsIdentity.GetCurrent().User;
            // CreateNewInstance is included because the listener creates a new server instance of
            // the same pipe name for every connection.
            sec.AddAccessRule(new PipeAccessRule(
                me,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData
                | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
                | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
                | PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions,
                AccessControlType.Allow));
            return sec;
        }

        private void ListenLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                NamedPipeServerStream server = null;
                try
                {
                    // Up to MaxClients + 1 instances may exist at once; byte mode with 4 KB buffers
                    // suits the line-based protocol, and the DACL is applied when the instance is
                    // created.
                    server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        MaxClients + 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        4096,
                        4096,
                        LocalUserOnly());
                    // Blocks until a client connects; this is the wait that Dispose breaks with
                    // its throwaway connection, which the check below then discards.
                    server.WaitForConnection();
                    if (_stop.IsCancellationRequested)
                    {
                        server.Dispose();
                        break;
                    }
                    // Increment-then-compare reserves a slot atomically; on overflow the slot is
                    // given back and the client receives one error line before its pipe is closed.
                    if (Interlocked.Increment(ref _clients) > MaxClients)
                    {
                        Interlocked.Decrement(ref _clients);
                        TryWriteLine(server, "{\"type\":\"error\",\"error\":\"too many clients\"}");
                        server.Dispose();
                        continue;
                    }
                    var client = server;
                    server = null; // ownership moves to the client thread
                    // Each client gets its own thread, so a slow deck does not hold up the
                    // listener from accepting the next one.
                    var thread = new Thread(() => ServeClient(client));
                    thread.IsBackground = true;
                    thread.Name = "BrilaZo deck client";
                    thread.Start();
                }
                catch (Exception ex)
                {
                    // Only an instance still owned by the listener is disposed here; after the
                    // hand-off server is null, so a client's pipe is never touched.
                    if (server != null) server.Dispose();
                    if (_stop.IsCancellationRequested) break;
                    if (!_loggedListenFailure)
                    {
                        _loggedListenFailure = true;
                        Current.Info("[" + "BrilaZo" + "] Deck bridge listener error (further ones suppressed): " + ex.Message);
                    }
                    // Backs off two seconds before retrying, but WaitOne returns true as soon as
                    // the token is cancelled, which ends the loop at once.
                    if (_stop.Token.WaitHandle.WaitOne(2000))
                        break;
                }
            }
        }

        /// <summary>
        /// Writes one line and swallows any failure; it is used only for the rejection message, and
        /// the pipe is disposed right after.
        /// </summary>
        private static void TryWriteLine(Stream stream, string line)
        {
            try
            {
                // UTF8Encoding(false) writes no byte-order mark, and the trailing newline is what
                // marks the end of a message for the client.
                var bytes = new UTF8Encoding(false).GetBytes(line + "\n");
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
            catch { }
        }

        /// <summary>
        /// Owns the pipe for one connection: this thread pushes state while a reader thread handles
        /// commands, and whichever side ends first clears alive so the other stops.
        /// </summary>
        private void ServeClient(NamedPipeServerStream pipe)
        {
            Current.Info("[" + "BrilaZo" + "] Deck bridge: client connected");
            bool alive = true;
            Thread reader = null;
            try
            {
                // The push loop and command replies both write through send from different
                // threads, so the lock keeps their lines from interleaving on the pipe.
                var writeLock = new object();
                Action<string> send = line =>
                {
                    lock (writeLock)
                    {
                        var bytes = new UTF8Encoding(false).GetBytes(line + "\n");
                        pipe.Write(bytes, 0, bytes.Length);
                        pipe.Flush();
                    }
                };

                reader = new Thread(() =>
                {
                    try
                    {
                        // leaveOpen is true so that closing the pipe stays with this method's
                        // finally block rather than with the reader.
                        var lines = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true);
                        string line;
                        // Commands run on this reader thread one at a time, in arrival order;
                        // ReadLine returns null once the client closes its end, which ends the
                        // loop.
                        while (alive && (line = lines.ReadLine()) != null)
                            HandleCommand(line, send);
                    }
                    catch (Exception ex)
                    {
                        // Errors caused by shutdown or by the push side having already ended are
                        // expected and are not logged.
                        if (alive && !_stop.IsCancellationRequested)
                            Current.Info("[" + "BrilaZo" + "] Deck bridge read ended: " + ex.Message);
                    }
                    finally { alive = false; }
                });
                reader.IsBackground = true;
                reader.Start();

                // The hello goes first, so the deck learns the verb and dial names before any
                // state frame arrives.
                send(Serialize(Hello()));
                // With the 250 ms interval a connected deck gets about four state frames per
                // second, plus one extra after each successful command.
                while (alive && pipe.IsConnected && !_stop.IsCancellationRequested)
                {
                    send(Serialize(StateFrame()));
                    if (_stop.Token.WaitHandle.WaitOne(PushIntervalMs))
                        break;
                }
            }
            catch (Exception ex)
            {
                if (!_stop.IsCancellationRequested)
                    Current.Info("[" + "BrilaZo" + "] Deck bridge client error: " + ex.Message);
            }
            finally
            {
                alive = false;
                // Disposing the pipe unblocks the reader's ReadLine so the short join can finish;
                // the client slot is released whatever path ended the connection.
                try { pipe.Dispose(); } catch { }
                if (reader != null)
                {
                    try { reader.Join(500); } catch { }
                }
                Interlocked.Decrement(ref _clients);
                Current.Info("[" + "BrilaZo" + "] Deck bridge: client disconnected");
            }
        }

        private static string Serialize(object payload)
        {
            return JsonConvert.SerializeObject(payload, Formatting.None);
        }

        /// <summary>
        /// Reports plugin version, protocol number, push interval and the verb and dial names the
        /// plugin exposes, copied into new lists for serialization.
        /// </summary>
        private Dictionary<string, object> Hello()
        {
            return new Dictionary<string, object>
            {
                { "type", "hello" },
                { "plugin", "BrilaZo" },
                { "version", typeof(BrilaZoPlugin).Assembly.GetName().Version.ToString() },
                { "protocol", 1 },
                { "pushIntervalMs", PushIntervalMs },
                { "verbs", new List<string>(_plugin.DeckVerbNames) },
                { "dials", new List<string>(_plugin.DeckDialNames) }
            };
        }

        private Dictionary<string, object> StateFrame()
        {
            var frame = _plugin.DeckStateSnapshot();
            // The key is written into the dictionary the plugin returns, so any type entry in the
            // snapshot is replaced by state.
            frame["type"] = "state";
            return frame;
        }

        /// <summary>Executes one client command and acknowledges it.</summary>
        private void HandleCommand(string line, Action<string> send)
        {
            // Blank lines, such as a stray extra newline, are skipped without an ack.
            if (string.IsNullOrWhiteSpace(line)) return;
            string id = null;
            try
            {
                JObject doc = JObject.Parse(line);
                // Read before anything can fail, so even a failing command can echo the client's
                // id in its error ack.
                id = (string)doc["id"];
                // Matching is case-insensitive; a missing cmd becomes an empty string and gets the
                // unknown-cmd reply.
                string cmd = ((string)doc["cmd"] ?? string.Empty).ToLowerInvariant();

                bool ok = false;
                string error = null;
                switch (cmd)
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
                        var name = (string)doc["name"];
                        ok = _plugin.InvokeDeckVerb(name);
                        if (!ok) error = "unknown action '" + name + "'";
                        break;
                    }

                    case "dial":
                    {
                        var dial = (string)doc["dial"];
                        // delta wins over value: with both present the dial is nudged by delta and
                        // value is ignored; with neither, ok stays false and an error is returned.
                        JToken delta = doc["delta"];
                        if (delta != null)
                            ok = _plugin.NudgeDeckDial(dial, (double)delta);
                        else
                        {
                            JToken value = doc["value"];
                            ok = value != null && _plugin.SetDeckDial(dial, (double)value);
                        }
                        if (!ok) error = "unknown dial '" + dial + "' or missing value/delta";
                        break;
                    }

                    case "preset":
                    {
                        var name = (string)doc["name"];
                        ok = _plugin.ApplyDeckPreset(name);
                        if (!ok) error = "unknown preset '" + name + "'";
                        break;
                    }

                    case "mode":
                    {
                        var name = (string)doc["name"];
                        ok = _plugin.SetDeckMode(name);
                        if (!ok) error = "unknown mode '" + name + "'";
                        break;
                    }

                    case "capture-ui":
                        // StartUiCapture fills error itself through the out parameter, so no
                        // message is built here.
                        ok = _plugin.StartUiCapture(
                            (string)doc["dir"],
                            (string)doc["theme"],
                            out error);
                        break;

                    default:
                        error = "unknown cmd '" + cmd + "'";
                        break;
                }

                // An ack looks like type ack, ok true or false, plus id and error keys only when
                // they are set.
                var ack = new Dictionary<string, object> { { "type", "ack" }, { "ok", ok } };
                if (id != null) ack["id"] = id;
                if (error != null) ack["error"] = error;
                send(Serialize(ack));

                // Echo the post-command state so the surface repaints immediately
                // instead of waiting up to PushIntervalMs for the next push tick.
                if (ok && cmd != "state" && cmd != "hello")
                    send(Serialize(StateFrame()));
            }
            catch (Exception ex)
            {
                // Malformed JSON, a non-numeric dial value or an exception from the plugin all
                // land here; the ack carries ok false, the exception message and the id if it was
                // read.
                Current.Info("[" + "BrilaZo" + "] Deck bridge command failed: " + ex.Message);
                try
                {
                    var ack = new Dictionary<string, object>
                    {
                        { "type", "ack" },
                        { "ok", false }
                    };
                    if (id != null) ack["id"] = id;
                    ack["error"] = ex.Message;
                    send(Serialize(ack));
                }
                catch { }
            }
        }
    }
}
