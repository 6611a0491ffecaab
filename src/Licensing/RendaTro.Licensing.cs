/*
 * Holds the licence constants, a snapshot object for display, two machine fingerprints and offline
 * token verification. MachineId hashes the 64-bit registry MachineGuid, or else the machine name
 * plus the user SID, with a fixed salt into 64 lowercase hex characters. HardwareIds hashes the
 * WMI product UUID, baseboard serial and first-disk serial, drops placeholder values, and prefixes
 * each hash with its kind letter. TokenVerifier checks a payload.signature token with RSA SHA-256
 * PKCS#1 against every listed public key, then requires claims version 1, a matching machine id
 * and an accepted kind. Verify does not check expiry; callers use TokenClaims.ExpiredAt for that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.Logging;

namespace RendaTro.Licensing
{
    internal static class LicenceConfig
    {
        public const string Environment = "production";

        // First-start freebie window.
        public const int BootstrapMinutes = 10;

        /// <summary>
        /// Servers() returns this same array unless SAFX_LICENCE_SERVER names another server.
        /// </summary>
        public static readonly string[] ServerBases = new[]
        {
            "https://plugin-home.example",
            "https://licence-worker.example",
        };

        // One or two RSA keys, given as the full .NET RSAKeyValue XML
        // (<Exponent> and <Modulus>, base64). A token that verifies under any
        // of them is accepted; a token signed under a key not listed here is
        // refused.
        public static readonly string[] PublicKeysXml = new[]
        {
            // API signing key A
            @"<RSAKeyValue><Modulus>o/4U0Uwf+HzhQvAFt1h6u+nHP0gyyaakmV4iTELJMhI49Sul43aKz3BQRlii21znQg2NLvlQ2qUIAnlmQESIzFM3QpqC70PoOop0w9EqFQWJRTm9jUk7K7FlR/V+Z1EY9xmnGp+qeKszmlkhTF3ujS7urjzaUMhgjmT8b+uRgjTNGOwY3gCWuFRZtdE8pev66OCluaLtiyYvSnaRUozz2q4LQDIs1Bis24oMaCWgYVtQevw1qiZIXxWbVCxGb3g9zrAI0/FQjk2Hs3u3i6YUUs3Xx3ntdDbt3aK6f8njNhSt283yoipfp6bii7br5bkr9zKLoToS8vhgh1R+MJTxBw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
            // API signing key B
            @"<RSAKeyValue><Modulus>75juSsJ0x1M2yjzTSFqsDs1kFFAR9kYMy4j88o9AtHsiBBoEa+q47YJNofQCx/ZvynNy6BpRCSUSCA/4M/OOGHTzcD9RqAGDcxNDjEXc59oeNmXP5oa1hQQY1HL9aXIVblSElDE1itn7DM/m8tj0sooUZgAgZdxJoq4uOVCKmDhQ5j95p0e1iLCED9BaSVFn3YHhHvWMFPn329FIgJtjofIm++bLcEzTpROFpyRPpHBBvcmQh0bmxKcOOp3CEz3jXoQD2IvwxH6ZX13QLf6N/VjOMlAhqAwpr1N09+3l+fkDNwcmCxxD5DxbRv3RyP4UxTy/M89dV7UytZgzToj9mQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
        };

        /// <summary>
        /// True whenever at least one key is listed. With none, TokenVerifier.Verify could never
        /// succeed, because no key would set verified.
        /// </summary>
        public static bool Enforced => PublicKeysXml.Length > 0;

        public const string SiteUrl = "https://plugin-home.example";
        public const string BuyUrl = SiteUrl + "/buy";
        public const string LostKeyUrl = SiteUrl + "/key";
        public const string DownloadUrl = SiteUrl + "/download";

        // The SAFX_LICENCE_SERVER environment variable replaces the ServerBases list for
        // this process only.
        public static string[] Servers()
        {
            var env = System.Environment.GetEnvironmentVariable("SAFX_LICENCE_SERVER");
            return string.IsNullOrWhiteSpace(env)
                ? ServerBases
                : new[] { env.Trim().TrimEnd('/') };
        }

        // Auto-update: one shared URL for every channel - the website file
        // /downloads/latest.json.
        public static string UpdateFeedUrl()
        {
            // The same address is returned whatever channel the caller is on.
            return SiteUrl + "/downloads/latest.json";
        }
    }
    public sealed class ActivationInfo
    {
        public string ActivatedAt { get; set; }
    }
    public sealed class LicenceSnapshot
    {
        public LicenceState State { get; set; }
        public bool AllowsOutput { get; set; }
        public string Key { get; set; }                  // masked unless full key requested
        public int MinutesUsed { get; set; }
        public int MinutesTotal { get; set; }
        /// <summary>
        /// Clamped at zero: 12 minutes used of a 10-minute total gives 0, not -2.
        /// </summary>
        public int MinutesLeft => Math.Max(0, MinutesTotal - MinutesUsed);
        public DateTime? TokenExpiryUtc { get; set; }
        public string Message { get; set; }
        public string RefusalCode { get; set; }
        public DateTime? LastContactUtc { get; set; }
        /// <summary>
        /// Starts as an empty array, so readers need no null check unless a caller assigns null.
        /// </summary>
        public IReadOnlyList<ActivationInfo> Activations { get; set; } = new ActivationInfo[0];
        public string Environment { get; set; }
    }
    internal static class MachineId
    {
        // Domain separation from anything anyone else might hash this way, and
        // the same string every copy of the plugin ever shipped uses - signed
        // live licences verify the hash that was computed under it.
        private const string Salt = "|SAFX-mid-v1";

        /// <summary>The hashed fingerprint, and says where the raw part came from
        /// (it describes the install, so it must never leave the machine).</summary>
        public static string Compute(out string source)
        {
            string raw = null;
            try
            {
                // The 64-bit registry view is opened explicitly so a 32-bit process reads the same
                // MachineGuid as a 64-bit one; a missing key leaves raw null.
                using (var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = view.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    raw = key?.GetValue("MachineGuid") as string;
            }
            catch
            {
                raw = null;
            }

            // The fallback combines the machine name with the current user's SID, so it differs
            // per Windows user and changes if the machine is renamed.
            if (string.IsNullOrWhiteSpace(raw))
            {
                source = "fallback";
                string sid = null;
                try { sid = WindowsIdentity.GetCurrent().User?.Value; } catch { }
                raw = Environment.MachineName + "|" + (sid ?? "nosid");
            }
            else
            {
                source = "MachineGuid";
            }

            using (var sha = SHA256.Create())
            {
                // The raw value is trimmed and the salt appended before hashing, so the result is
                // always 64 lowercase hex characters whichever source was used.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw.Trim() + Salt));
                var sb = new StringBuilder(64);
                foreach (byte b in h)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
    internal static class HardwareIds
    {
        // Domain separation so these hashes never collide with, or are mistaken
        // for, anything computed another way.
        private const string Salt = "|SAFX-hw-v1";

        // Boards and PCs that ship with this UUID filled in with nothing real.
        private const string JunkUuid = "03000200040005000006000700080009";

        // SerialNumber values vendors leave behind instead of an actual serial.
        private static readonly string[] Placeholders =
        {
            "TOBEFILLED", "DEFAULTSTRING", "SYSTEMSERIAL", "NOTSPECIFIED",
            "NOTAPPLICABLE", "BASEBOARDSERIAL", "CHASSISSERIAL", "SERIALNUMBER",
            "OEM", "NONE", "INVALID", "UNKNOWN", "0123456789", "123456789",
        };

        /// <summary>Peripheral-proof hashes in priority order (UUID, board, disk),
        /// placeholders already excluded. An empty array means WMI gave us
        /// nothing usable.</summary>
        public static string[] Compute(out string summary)
        {
            var hashes = new List<string>();
            var kinds = new List<string>();

            // The order of these calls fixes the array order: UUID, then board, then disk. Index =
            // 0 selects the first disk only.
            Add(hashes, kinds, "u", Query("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID"));
            Add(hashes, kinds, "b", Query("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"));
            Add(hashes, kinds, "d", Query("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index = 0", "SerialNumber"));

            // Lists only the kind letters found, never raw values.
            summary = kinds.Count == 0 ? "none usable" : string.Join(",", kinds);
            return hashes.ToArray();
        }

        /// <summary>
        /// Returns the first non-blank string value of the property across the results. Non-string
        /// values are skipped, and any WMI error gives null.
        /// </summary>
        private static string Query(string wql, string property)
        {
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(wql))
                using (var results = searcher.Get())
                {
                    foreach (System.Management.ManagementBaseObject obj in results)
                    {
                        using (obj)
                        {
                            if (obj[property] is string s && !string.IsNullOrWhiteSpace(s))
                                return s;
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private static void Add(List<string> hashes, List<string> kinds, string kind, string raw)
        {
            // Null becomes an empty string, which IsPlaceholder rejects. Normalising turns "ab-12
            // cd-34" into AB12CD34, so punctuation and case differences between readings do not
            // change the hash.
            string v = new string((raw ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
            if (IsPlaceholder(v)) return;

            using (var sha = SHA256.Create())
            {
                // The kind letter is hashed and prefixed, so the same serial read as a board or a
                // disk gives different values, each in the form "u:" followed by 64 hex
                // characters.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(kind + ":" + v + Salt));
                var sb = new StringBuilder(kind.Length + 65).Append(kind).Append(':');
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                hashes.Add(sb.ToString());
                kinds.Add(kind);
            }
        }

        private static bool IsPlaceholder(string v)
        {
            // Anything under six characters is rejected, which also covers the empty string before
            // v[0] is read below.
            if (v.Length < 6) return true;
            if (v.All(c => c == v[0])) return true;        // 000000..., AAAAAA..., "0" padded out
            if (v == JunkUuid) return true;
            foreach (string p in Placeholders)
                if (v.Contains(p)) return true;
            return false;
        }
    }
    /// <summary>What a verified token says, in the server's own field names:
    ///   v:1, kind: "licence"|"trial", mid, key|null, iat, exp,
    ///   used, total, code|null, settled
    /// Unknown fields are ignored; a missing "v" or one other than 1 is rejected.</summary>
    internal sealed class TokenClaims
    {
        public string Kind;
        public string Mid;
        public string Key;
        public string Code;
        public bool Settled;
        public int Used;
        public int Total;
        public long Iat;
        public long Exp;

        /// <summary>
        /// A missing exp parses as 0, which is the Unix epoch, so ExpiredAt is true for any current
        /// time.
        /// </summary>
        public DateTime ExpUtc => DateTimeOffset.FromUnixTimeSeconds(Exp).UtcDateTime;

        /// <summary>Expiry is this instant, not the next day - a token minted
        /// "a day from now" at 09:00 dies at 09:00 tomorrow.</summary>
        public bool ExpiredAt(DateTime utcNow) => utcNow >= ExpUtc;
    }

    /// <summary>Verifies a token of the form payload '.' signature (both
    /// base64url, the payload being JSON) against the embedded public keys.
    /// No server traffic, no filesystem reads.</summary>
    internal static class TokenVerifier
    {
        /// <param name="expectKind">What the caller asked for. When given, the
        /// token's kind must be exactly this; otherwise only "licence" and
        /// "trial" are accepted.</param>
        public static TokenClaims Verify(string token, string expectedMid, out string error, string expectKind = null)
        {
            error = null;
            if (string.IsNullOrEmpty(token)) { error = "empty"; return null; }
            // Exactly one dot is required; a token with extra dots is refused as "shape".
            string[] parts = token.Split('.');
            if (parts.Length != 2) { error = "shape"; return null; }

            byte[] sig, payload;
            try
            {
                // Both halves are decoded first so malformed base64 is reported as "base64" before
                // any RSA work.
                sig = B64UrlDecode(parts[1]);
                payload = B64UrlDecode(parts[0]);
            }
            catch
            {
                error = "base64";
                return null;
            }

            // The signature covers the ASCII text of the payload's base64url segment, not the
            // decoded JSON bytes.
            byte[] data = Encoding.ASCII.GetBytes(parts[0]);
            bool verified = false;
            // Keys are tried in order and the first that verifies ends the loop. A key that fails
            // to parse or import throws, is skipped, and the next is tried.
            foreach (string keyXml in LicenceConfig.PublicKeysXml)
            {
                try
                {
                    // RSA.Create() rather than RSACng, which Mono does not implement: the same
                    // check with the same pinned keys.
                    using (var rsa = RSA.Create())
                    {
                        rsa.ImportParameters(ParseXmlKey(keyXml));
                        // RSASSA-PKCS1-v1_5 with SHA-256.
                        if (rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        {
                            verified = true;
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
            if (!verified)
            {
                error = "signature";
                return null;
            }

            // Invalid JSON or a claim of the wrong type lands in the catch below as "payload".
            try
            {
                var o = JObject.Parse(Encoding.UTF8.GetString(payload));
                // A missing "v" reads as null and is refused the same way as any value other than
                // 1.
                if ((int?)o["v"] != 1) { error = "version"; return null; }
                var c = new TokenClaims
                {
                    Kind = (string)o["kind"],
                    Mid = (string)o["mid"],
                    Key = (string)o["key"],
                    Used = (int?)o["used"] ?? 0,
                    Total = (int?)o["total"] ?? 0,
                    Iat = (long?)o["iat"] ?? 0,
                    Exp = (long?)o["exp"] ?? 0,
                    Code = (string)o["code"],
                    Settled = (bool?)o["settled"] ?? false,
                };
                // A server answer about someone else's machine counts for
                // nothing; accepting it would be worse than no answer at all.
                if (!string.Equals(c.Mid, expectedMid, StringComparison.OrdinalIgnoreCase))
                {
                    error = "other_machine";
                    return null;
                }
                if (!(expectKind != null ? c.Kind == expectKind
                                         : c.Kind == "licence" || c.Kind == "trial"))
                {
                    error = "kind";
                    return null;
                }
                return c;
            }
            catch
            {
                error = "payload";
                return null;
            }
        }

        // .NET RSAKeyValue XML -> parameters. Base64 Modulus/Exponent are all we read.
        private static RSAParameters ParseXmlKey(string xml)
        {
            // Only Modulus and Exponent are read. A missing element makes FromBase64String throw,
            // and Verify's loop then skips that key.
            var root = XElement.Parse(xml);
            return new RSAParameters
            {
                Modulus = Convert.FromBase64String((string)root.Element("Modulus")),
                Exponent = Convert.FromBase64String((string)root.Element("Exponent")),
            };
        }

        private static byte[] B64UrlDecode(string s)
        {
            // The URL-safe characters are mapped back and padding restored: a 3-character segment
            // gains one '=' and a 2-character one gains two. A length of 1 modulo 4 gets no
            // padding and FromBase64String throws.
            string p = s.Replace('-', '+').Replace('_', '/');
            switch (p.Length % 4)
            {
                case 2: p += "=="; break;
                case 3: p += "="; break;
            }
            return Convert.FromBase64String(p);
        }
    }
}
