// The licence client as StartLicence builds it (store in the host's common storage, Changed hooked
// before Start), pointed by SAFX_LICENCE_SERVER at 127.0.0.1: a closed port, or the stand-in
// server that refuses every request.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LicenceServer;
using RendaTro.Licensing;
using SimHub.Plugins;
using Xunit;

namespace BrilaZo.Tests
{
    /// <summary>
    /// SAFX_LICENCE_SERVER is set for the whole process, and each test sets it again before its
    /// client starts.
    /// </summary>
    public class LicenceTests
    {
        /// <summary>
        /// A new manager root with a GUID in its name for each call, so every store path is new and
        /// starts empty.
        /// </summary>
        private static string StorePath() =>
            new PluginManager(Path.Combine(Path.GetTempPath(), "BrilaZoLicence-" + Guid.NewGuid().ToString("N")))
                .GetCommonStoragePath("BrilaZo.licence.json");

        private static void PointAtClosedPort()
        {
            // Port 0 lets the operating system choose a free port. The listener is stopped at
            // once, so connections to that port are then refused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("SAFX_LICENCE_SERVER", "http://127.0.0.1:" + port);
        }

        [Fact]
        public void First_start_with_no_server_is_Unverified_and_allows_output_only_within_the_bootstrap_minutes()
        {
            PointAtClosedPort();
            using (var lic = new LicenceClient(StorePath()))
            {
                // With no server to reach, the client starts as Unverified on the bootstrap
                // allowance.
                lic.Start();
                Assert.Equal(LicenceState.Unverified, lic.Snapshot.State);
                Assert.True(lic.AllowsOutput);

                // Live time one millisecond short of BootstrapMinutes×60000 still allows output;
                // the next millisecond reaches the limit. Output stops, while the state stays
                // Unverified.
                lic.AddLiveTime(LicenceConfig.BootstrapMinutes * 60000 - 1);
                Assert.True(lic.AllowsOutput);
                lic.AddLiveTime(1);
                Assert.Equal(LicenceState.Unverified, lic.Snapshot.State);
                Assert.False(lic.AllowsOutput);
            }
        }

        [Fact]
        public async Task Activating_against_the_stand_in_ends_Refused_and_the_store_keeps_the_key()
        {
            const string key = "SAFX-TEST-0000-0001";
            string store = StorePath();
            using (var server = new RefusingServer())
            {
                Environment.SetEnvironmentVariable("SAFX_LICENCE_SERVER", server.BaseUrl);
                using (var lic = new LicenceClient(store))
                {
                    lic.Start();
                    // The request reaches the server and is refused; the client copies the
                    // server's refusal code and message into its snapshot.
                    LicenceClient.ActionResult r = await lic.ActivateAsync(key);
                    Assert.False(r.Ok);
                    Assert.Equal(RefusingServer.Message, r.Message);
                    Assert.Equal(LicenceState.Refused, lic.Snapshot.State);
                    Assert.Equal(RefusingServer.Code, lic.Snapshot.RefusalCode);
                    Assert.Equal(RefusingServer.Message, lic.Snapshot.Message);
                    Assert.False(lic.AllowsOutput);
                }

                // A new client reads the key back, and its start-up check with that key is refused again.
                using (var lic = new LicenceClient(store))
                using (var changed = new ManualResetEventSlim())
                {
                    // A second client on the same store reads the key back, so the key was saved
                    // even though activation was refused.
                    Assert.Equal(key, lic.Snapshot.Key);
                    // Hooked before Start, so the change raised by the start-up check can't be
                    // missed; Wait allows it up to 10 s.
                    lic.Changed += (s, e) => changed.Set();
                    lic.Start();
                    Assert.True(changed.Wait(10000));
                    Assert.Equal(LicenceState.Refused, lic.Snapshot.State);
                    Assert.False(lic.AllowsOutput);
                }
            }
        }

        [Fact]
        public void A_stored_token_not_signed_by_a_pinned_key_allows_no_output_and_no_bootstrap()
        {
            PointAtClosedPort();
            string store = StorePath();
            // Right machine, right kind, in date: only the signing key is wrong.
            string claims = "{\"v\":1,\"kind\":\"licence\",\"mid\":\"" + MachineId.Compute(out _) + "\",\"exp\":4102444800}";
            // Base64url without padding: "+" becomes "-", "/" becomes "_" and trailing "=" signs
            // are removed, the form both parts of the token use.
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(claims)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            using (var rsa = RSA.Create())
            {
                // A newly generated RSA key signs the ASCII payload with SHA-256 and PKCS#1 v1.5
                // padding. The token has the right form, but its key is not one of the client's
                // pinned keys.
                byte[] sig = rsa.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                string token = payload + "." + Convert.ToBase64String(sig).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                // The store holds a key, the token and zero live time, so only the signature
                // stands between this store and output.
                File.WriteAllText(store, "{\"Key\":\"SAFX-TEST-0000-0002\",\"Token\":\"" + token + "\",\"LiveMs\":0}");
            }

            using (var lic = new LicenceClient(store))
            {
                lic.Start();
                Assert.Equal(LicenceState.Unverified, lic.Snapshot.State);
                // A fresh store would allow output here; with a token that fails verification the
                // client allows no output and no bootstrap either.
                Assert.False(lic.AllowsOutput);
            }

            // Live time below zero, as an edited store may hold, allows no more than a fresh store.
            File.WriteAllText(store, "{\"LiveMs\":-6000000000}");
            using (var lic = new LicenceClient(store))
            {
                // A negative stored live time reads as zero minutes used. Adding the full
                // bootstrap time then ends output, as it would from zero.
                Assert.Equal(0, lic.Snapshot.MinutesUsed);
                lic.AddLiveTime(LicenceConfig.BootstrapMinutes * 60000);
                Assert.False(lic.AllowsOutput);
            }
        }
    }
}
