/*
 * Checks a two-part token in fixed stages: decode both halves from base64url, accept the signature
 * if any pinned key verifies it, then parse the JSON claims and require version 1, the expected
 * machine id and a kind of "licence" or "trial". Each failure returns null and sets a short code
 * naming the first stage that failed. Expiry is not checked here; callers use
 * TokenClaims.ExpiredAt.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace RendaTro.Licensing
{
    // Verifies v2 tokens of the form <base64url(claims_json)>.<base64url(rsa_pkcs1_sha256_sig)>
    // against the pinned public keys. The client never signs anything.
    internal static class TokenVerifier
    {
        // Returns claims on success; on failure, a short programmatic reason (never shown raw).
        public static TokenClaims Verify(string token, string expectedMid, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(token)) { error = "empty"; return null; }
            var parts = token.Split('.');
            if (parts.Length != 2) { error = "shape"; return null; }

            byte[] sig, payload;
            // Both halves are decoded before any key is tried, so bad base64 in either part
            // reports "base64", not "signature".
            try { sig = B64UrlDecode(parts[1]); payload = B64UrlDecode(parts[0]); }
            catch { error = "base64"; return null; }

            // The signature covers the ASCII bytes of the encoded first half as received, not the
            // decoded JSON, so that text must be verified exactly as it arrived.
            var signedData = Encoding.ASCII.GetBytes(parts[0]);     // signature covers b64url(claims) text
            bool sigOk = false;
            // Keys are tried in array order and the first that verifies stops the loop; with no
            // pinned keys sigOk stays false and the result is "signature".
            foreach (var xml in LicenceConfig.PublicKeysXml)
            {
                try
                {
                    using (var rsa = new RSACng())
                    {
                        rsa.ImportParameters(ParseXmlKey(xml));
                        if (rsa.VerifyData(signedData, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        { sigOk = true; break; }
                    }
                }
                catch { /* key did not import — try the next one */ }
            }
            if (!sigOk) { error = "signature"; return null; }

            // Any parse or cast exception in this block, such as malformed JSON, is reported as
            // "payload".
            try
            {
                var o = JObject.Parse(Encoding.UTF8.GetString(payload));
                // A missing "v" casts to null, which is not 1, so it fails as "version".
                if ((int?)o["v"] != 1) { error = "version"; return null; }
                // Missing numeric claims become 0; an Exp of 0 maps to the Unix epoch, so
                // ExpiredAt is then true for any current time.
                var c = new TokenClaims
                {
                    Kind = (string)o["kind"], Mid = (string)o["mid"], Key = (string)o["key"],
                    Used  = (int?)o["used"]  ?? 0, Total = (int?)o["total"] ?? 0,
                    Iat   = (long?)o["iat"]  ?? 0, Exp   = (long?)o["exp"]  ?? 0,
                };
                if (!string.Equals(c.Mid, expectedMid, StringComparison.OrdinalIgnoreCase))
                    { error = "other_machine"; return null; }   // defence in depth: valid token, wrong PC
                if (c.Kind != "licence" && c.Kind != "trial") { error = "kind"; return null; }
                return c;
            }
            catch { error = "payload"; return null; }
        }

        // Parses .NET's RSAKeyValue XML format into RSAParameters (Modulus + Exponent only).
        private static RSAParameters ParseXmlKey(string xml)
        {
            var x = XElement.Parse(xml);
            return new RSAParameters
            {
                Modulus  = Convert.FromBase64String((string)x.Element("Modulus")),
                Exponent = Convert.FromBase64String((string)x.Element("Exponent")),
            };
        }

        private static byte[] B64UrlDecode(string s)
        {
            string t = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops; a length of 1 mod 4 gets none, so
            // FromBase64String throws and the caller reports "base64".
            switch (t.Length % 4) { case 2: t += "=="; break; case 3: t += "="; break; }
            return Convert.FromBase64String(t);
        }
    }

    internal sealed class TokenClaims
    {
        public string Kind, Mid, Key;
        public int Used, Total;
        public long Iat, Exp;
        public DateTime ExpUtc { get { return DateTimeOffset.FromUnixTimeSeconds(Exp).UtcDateTime; } }
        /// <summary>
        /// A token counts as expired from the exact second of ExpUtc onward, not only after it.
        /// </summary>
        public bool ExpiredAt(DateTime utcNow) { return utcNow >= ExpUtc; }
    }
}
