/*
 * Tests two areas against the real library types. The first is the update path: version checking,
 * refusing a download whose hash disagrees with the feed, signature checks and embedded release
 * notes. The second is rig-health evaluation. The update tests run against LocalSite, an https
 * server on the loopback address whose certificate is made once per process with openssl and added
 * to Mono's default trust anchors. The health tests start from Healthy(), a rig with no issues,
 * and change one input to see which single issue appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RendaTro.Health;
using RendaTro.Interop;
using RendaTro.Updates;
using Xunit;

namespace BrilaZo.Tests
{
    /// <summary>
    /// The update tests create their own temp folders and sites, and each health test builds its
    /// own inputs, so no state carries over between tests.
    /// </summary>
    public class UpdatesHealthTests
    {
        // ---- Updates: feed and zip come from a local https site on 127.0.0.1 ----

        [Fact]
        public async Task Checker_reports_a_newer_feed_version_and_none_for_an_older_or_equal_one()
        {
            using (var site = new LocalSite())
            {
                // The running version is 1.0.0 in every case, so the three feed versions cover
                // newer, equal and older. One site is reused and its feed bytes are overwritten
                // each round.
                foreach (var (feed, want) in new[] {
                    ("1.2.0", UpdateOutcome.NewerOut), ("1.0.0", UpdateOutcome.UpToDate), ("0.9.9", UpdateOutcome.RunningNewer) })
                {
                    site.Files["/feed.json"] = Encoding.UTF8.GetBytes("{\"version\":\"" + feed + "\",\"notes\":[\"Fixes\"]}");
                    // A new checker per round keeps one round's result from leaking into the next.
                    var checker = new UpdateChecker(site.Url("/feed.json"), new Version(1, 0, 0), () => null);
                    await checker.RefreshAsync();
                    Assert.Equal(want, checker.Status.Outcome);
                    // The checker reports the feed's version string exactly as written.
                    Assert.Equal(feed, checker.Latest.Version);
                    Assert.Equal(want == UpdateOutcome.NewerOut, checker.Latest.IsNewer);
                }
            }
        }

        [Theory]
        [InlineData("<html>not the feed</html>")]
        [InlineData("{\"notes\":[\"no version\"]}")]
        public async Task Checker_ends_an_unreadable_feed_as_Unreadable_without_throwing(string body)
        {
            // Both bodies fail to parse as a usable feed: one is not JSON and the other has no
            // version field. The checker should record Unreadable and leave Latest null rather
            // than throw.
            using (var site = new LocalSite())
            {
                site.Files["/feed.json"] = Encoding.UTF8.GetBytes(body);
                var checker = new UpdateChecker(site.Url("/feed.json"), new Version(1, 0, 0), () => null);
                await checker.RefreshAsync();
                Assert.Equal(UpdateOutcome.Unreadable, checker.Status.Outcome);
                Assert.Null(checker.Latest);
            }
        }

        [Fact]
        public async Task Install_refuses_a_zip_whose_hash_differs_from_the_feed_and_keeps_the_dll()
        {
            // A unique temp folder per run, removed in the finally block whatever the outcome.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "brilazo-upd-" + Guid.NewGuid())).FullName;
            try
            {
                var target = Path.Combine(dir, "BrilaZo.dll");
                File.WriteAllText(target, "the running plug-in");
                using (var site = new LocalSite())
                {
                    site.Files["/BrilaZo-1.1.0.zip"] = Zip("BrilaZo.dll", "a newer plug-in");
                    site.Files["/feed.json"] = Encoding.UTF8.GetBytes("{\"version\":\"1.1.0\",\"url\":\"" + site.Url("/BrilaZo-1.1.0.zip")
                        + "\",\"sha256\":\"" + new string('0', 64) + "\"}");
                    // Joined as BrilaZoPlugin.StartUpdateCheck and StartInstall join them.
                    var checker = new UpdateChecker(site.Url("/feed.json"), new Version(1, 0, 0), () => null);
                    // The installer gets the checker's feed URL and stop token, plus a staging
                    // folder beside the target dll.
                    var installer = new UpdateInstaller(checker.FeedUrl, new Version(1, 0, 0), target, Path.Combine(dir, "updates"), checker.StopToken);
                    // The checker has not read the feed before Start, so the callback is what
                    // fetches a fresh copy for the installer.
                    Assert.True(installer.Start(checker.Latest, async () => { await checker.RefreshAsync(); return checker.Latest; }));

                    // The install runs in the background, so this polls every 50 ms for up to 30
                    // seconds until it is no longer busy.
                    var sw = Stopwatch.StartNew();
                    while (installer.State.Busy && sw.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(50);
                    Assert.Equal(InstallStage.Failed, installer.State.Stage);
                    Assert.Contains("fingerprint doesn't match", installer.State.Message);
                    // The site records every request path, including ones that get a 404, so the
                    // count checks that nothing else was fetched.
                    Assert.Equal(2, site.Requests.Count);   // the fresh feed read, then the zip
                }
                Assert.Equal("the running plug-in", File.ReadAllText(target));
                // GetFiles lists files only, so this checks that no stray file was left beside the
                // dll; a leftover staging folder would not fail it.
                Assert.Equal(new[] { target }, Directory.GetFiles(dir));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void Signature_check_runs_under_Mono_and_rejects_a_changed_dll()
        {
            var dll = Encoding.ASCII.GetBytes("a newer plug-in");
            using (var key = System.Security.Cryptography.RSA.Create())
            {
                // The signature covers the payload built from the version and the dll's SHA-256
                // hex. It is signed with SHA-256 and PKCS#1 padding, then base64-encoded and
                // passed as ASCII bytes.
                var sig = Encoding.ASCII.GetBytes(Convert.ToBase64String(key.SignData(
                    UpdateSignature.Payload("1.1.0", UpdateSignature.Sha256Hex(dll)),
                    System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1)));
                // Passing false exports only the public part of the key, which is all that
                // verification needs.
                var pub = key.ToXmlString(false);
                Assert.True(UpdateSignature.Verify(dll, "1.1.0", sig, pub, out var error), error);
                // Flipping the lowest bit of the first byte changes the dll's hash, so the same
                // signature must no longer verify.
                dll[0] ^= 1;
                Assert.False(UpdateSignature.Verify(dll, "1.1.0", sig, pub, out error));
                Assert.Equal("signature does not match (production key)", error);
            }
        }

        [Fact]
        public void Embedded_release_notes_load()
        {
            // The error comes back through an out parameter instead of an exception, so a null
            // error means the load succeeded.
            var list = ReleaseNotes.LoadEmbedded(new Version(0, 0, 0), out var error);
            Assert.Null(error);
            Assert.NotEmpty(list);
            Assert.All(list, r => Assert.NotEmpty(r.Notes));
        }

        private static byte[] Zip(string name, string text)
        {
            using (var mem = new MemoryStream())
            {
                // leaveOpen is true so the memory stream survives the archive's disposal.
                // Disposing the archive first writes the zip's central directory, which ToArray
                // then captures.
                using (var zip = new ZipArchive(mem, ZipArchiveMode.Create, true))
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
                return mem.ToArray();
            }
        }

        /// <summary>
        /// A tiny https site on 127.0.0.1 and a free port, serving the bytes in Files by path. Its
        /// certificate is made with openssl and trusted for this process only (Mono's default TLS
        /// settings), so the code under test keeps its own https checks.
        /// </summary>
        private sealed class LocalSite : IDisposable
        {
            /// <summary>
            /// Lazy, so openssl runs and the trust anchors are set at most once per process,
            /// however many sites are created.
            /// </summary>
            private static readonly Lazy<X509Certificate2> Cert = new Lazy<X509Certificate2>(MakeCert);
            /// <summary>
            /// Port 0 lets the OS pick a free port; Url reads the port back after Start.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public readonly List<string> Requests = new List<string>();

            public LocalSite()
            {
                // Forces the certificate and trust setup before any client can connect, so the
                // first handshake never waits on openssl.
                _ = Cert.Value;
                _listener.Start();
                Task.Run(ServeAsync);
            }

            public string Url(string path) => "https://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + path;

            public void Dispose() => _listener.Stop();

            private async Task ServeAsync()
            {
                while (true)
                {
                    TcpClient c;
                    // Stop makes the pending accept throw, which ends this loop when the site is
                    // disposed.
                    try { c = await _listener.AcceptTcpClientAsync(); } catch { return; }
                    // Each connection is answered on its own task, so a slow client does not hold
                    // up later requests.
                    _ = Task.Run(() => Answer(c));
                }
            }

            private void Answer(TcpClient c)
            {
                try
                {
                    using (c)
                    using (var ssl = new SslStream(c.GetStream()))
                    {
                        ssl.AuthenticateAsServer(Cert.Value);
                        var reader = new StreamReader(ssl, Encoding.ASCII);
                        // The request line looks like "GET /feed.json HTTP/1.1", so the second
                        // space-separated token is the path.
                        var path = reader.ReadLine().Split(' ')[1];
                        // Reads and discards header lines up to the blank line that ends them.
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        byte[] body;
                        // Answers can run at the same time, so the lock guards both collections;
                        // the path is recorded even when no file matches.
                        lock (Files) { Requests.Add(path); Files.TryGetValue(path, out body); }
                        // A missing path gets a 404 with an empty body. "Connection: close" tells
                        // the client that each request needs a new connection.
                        var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + (body != null ? "200 OK" : "404 Not Found")
                            + "\r\nContent-Length: " + (body?.Length ?? 0) + "\r\nConnection: close\r\n\r\n");
                        ssl.Write(head, 0, head.Length);
                        if (body != null) ssl.Write(body, 0, body.Length);
                    }
                }
                catch { }
            }

            private static X509Certificate2 MakeCert()
            {
                var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "brilazo-tls-" + Guid.NewGuid())).FullName;
                try
                {
                    OpenSsl(dir, "req -x509 -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 -days 2 -keyout k.pem -out c.pem");
                    // Bundles the key and certificate into a PKCS#12 file protected by the
                    // password "x", which the next line uses to load it.
                    OpenSsl(dir, "pkcs12 -export -in c.pem -inkey k.pem -passout pass:x -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out c.pfx");
                    // Loads from bytes, so the temp folder can be deleted in the finally block.
                    var cert = new X509Certificate2(File.ReadAllBytes(Path.Combine(dir, "c.pfx")), "x");
                    // Passing true makes GetType throw when the Mono.Security type can't be found,
                    // instead of returning null.
                    var tls = Type.GetType("Mono.Security.Interface.MonoTlsSettings, Mono.Security", true);
                    // Adds a copy of the certificate built from its raw bytes, without the private
                    // key, as the only trust anchor in the process-wide default TLS settings.
                    tls.GetProperty("TrustAnchors").SetValue(tls.GetProperty("DefaultSettings").GetValue(null),
                        new X509CertificateCollection { new X509Certificate2(cert.RawData) });
                    return cert;
                }
                finally { Directory.Delete(dir, true); }
            }

            private static void OpenSsl(string dir, string args)
            {
                var p = Process.Start(new ProcessStartInfo("openssl", args)
                    { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true });
                // Reading stderr to the end before WaitForExit keeps the child from blocking on a
                // full pipe.
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A non-zero exit throws with the arguments, so a failed certificate step stops
                // the site's setup.
                if (p.ExitCode != 0) throw new InvalidOperationException("openssl " + args);
            }
        }

        // ---- Rig health ----

        private static MonitorInfo Screen(int x) =>
            new MonitorInfo { Name = "Screen " + x, Key = "DISPLAY" + x, X = x, Y = 0, Width = 1920, Height = 1080, Attached = true };

        /// <summary>A rig with nothing wrong: one 16:9 screen captured and its picture arriving, one bar connected.</summary>
        private static RigHealthInputs Healthy()
        {
            // The same monitor is used as the chosen screen, the resolved screen and the only
            // attached monitor, so the capture selection matches the screens that exist.
            var screen = Screen(0);
            return new RigHealthInputs
            {
                AdapterAvailable = true,
                Capture = new CaptureProbe
                {
                    OutputOn = true, ScreenCaptureOn = true, FrameWidth = 1920, FrameHeight = 1080,
                    Selection = new CaptureSelection { Mode = "Main", Chosen = new List<MonitorInfo> { screen }, Resolved = new List<MonitorInfo> { screen } }
                },
                Monitors = new List<MonitorInfo> { screen },
                Layout = "Single",
                Devices = new List<DeviceLiveness> { new DeviceLiveness { DeviceId = "bar-1", Name = "Left bar", Connected = true } },
                SecondsSinceCaptureChange = 60
            };
        }

        [Fact]
        public void Healthy_rig_gives_no_issues()
        {
            Assert.Empty(RigHealthChecker.Evaluate(Healthy()).Issues);
        }

        [Fact]
        public void Adapter_unavailable_gives_only_its_error()
        {
            var i = Healthy();
            // With the adapter unavailable, only this one issue is expected, though the other
            // inputs are unchanged.
            i.AdapterAvailable = false;
            i.AdapterStatus = "Ambient Lights is not installed.";
            var issue = Assert.Single(RigHealthChecker.Evaluate(i).Issues);
            Assert.Equal("simhub-missing", issue.Id);
            Assert.Equal(RigSeverity.Error, issue.Severity);
            // The issue's detail ends with the adapter's own status text.
            Assert.EndsWith("Ambient Lights is not installed.", issue.Detail);
        }

        [Fact]
        public void Lights_offline_give_their_issue_as_Info_for_some_and_Error_for_all()
        {
            var i = Healthy();
            i.Devices = new List<DeviceLiveness>
            {
                new DeviceLiveness { DeviceId = "bar-1", Name = "Left bar", Connected = true },
                new DeviceLiveness { DeviceId = "bar-2", Name = "", Connected = false },
            };
            var some = Assert.Single(RigHealthChecker.Evaluate(i).Issues);
            Assert.Equal("lights-offline", some.Id);
            Assert.Equal(RigSeverity.Info, some.Severity);
            Assert.StartsWith("bar-2 isn't connected.", some.Detail);

            // When every device is disconnected, the same issue id is raised as an Error instead
            // of Info.
            i.Devices = new List<DeviceLiveness> { new DeviceLiveness { DeviceId = "bar-1", Name = "Left bar", Connected = false } };
            var all = Assert.Single(RigHealthChecker.Evaluate(i).Issues);
            Assert.Equal("lights-offline", all.Id);
            Assert.Equal(RigSeverity.Error, all.Severity);
        }

        [Fact]
        public void While_off_another_plugin_offers_switching_on_only_when_the_licence_allows()
        {
            var probe = new OtherOutputsProbe
            {
                Layers = new List<OtherOutputLayer> { new OtherOutputLayer { Name = "Glow", Source = "Glow", Running = true } },
                SegmentsRoutedElsewhere = 4
            };
            // The second argument decides whether switch-on actions are offered: true gives
            // "take-control" then "keep-control", in that order.
            var allowed = Assert.Single(RigHealthChecker.EvaluateWhileOff(probe, true).Issues);
            Assert.Equal("other-plugin-owns", allowed.Id);
            Assert.Equal(new[] { "take-control", "keep-control" }, allowed.Actions.Select(a => a.Id));

            // With false, the same issue is raised with no actions, and its detail says switching
            // on isn't possible right now.
            var refused = Assert.Single(RigHealthChecker.EvaluateWhileOff(probe, false).Issues);
            Assert.Equal("other-plugin-owns", refused.Id);
            Assert.Empty(refused.Actions);
            Assert.Contains("can't switch on right now", refused.Detail);
        }
    }
}
