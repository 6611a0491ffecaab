using System;

namespace RendaTro.Licensing
{
    // Build-time configuration for the licence client. Compiled in rather than read from a
    // file, so that changing it ships with the plugin DLL.
    internal static class LicenceConfig
    {
        // Server base URLs in failover order.
        // The SAFX_LICENCE_SERVER environment variable replaces the ServerBases list for
        // this process only.
        public static string[] Servers()
        {
            var env = System.Environment.GetEnvironmentVariable("SAFX_LICENCE_SERVER");
            return string.IsNullOrWhiteSpace(env)
                ? ServerBases
                : new[] { env.Trim().TrimEnd('/') };
        }

        // Which environment this build is wired to.
        public const string Environment = "staging";

        public const int BootstrapMinutes = 120;

        public const string SiteUrl    = "https://lights-plugin.example";
        public const string BuyUrl     = "https://lights-plugin.example/buy";
        public const string LostKeyUrl = "https://lights-plugin.example/key";

        // Licences are enforced only when at least one public key is pinned.
        public static bool Enforced
        {
            get { return PublicKeysXml.Length != 0; }
        }

        public static readonly string[] ServerBases = new[]
        {
            "https://licence-staging.example",
        };

        // RSA public keys in .NET's XML format; a token signed by any of them is accepted.
        public static readonly string[] PublicKeysXml =
        {
            "<RSAKeyValue><Modulus>ooE0Pwrr8Os0UB4AZQRZNkyb0Nk6cQaoEpr0nNQLAqY1FhW4y6hRzjql23ogk+YgA29B6WqU22OzAKhckAbSS/DupweqvpBULm6clBXnsAxXOl6493JH6+/C7eYPt7gi0WmVYckifYlAhdiqXFL3fFjbHbOF+dlemvYpxP2Vbh51B0s06u73hab/PLctPakKaxy6OvjYHACdMaO5vsGnbT5j3+8FGZZ2eMyjuTJVtqY0yQ57o9uVlbFFmmCFSEjQozW2M3/pjnuXaW/1ZUYoRtbSAdE+EtlclFekESTRr9TU+i0e+xWAGp95HiPXu5LHskvjFK9isNJQVzu6dGtGSw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
            "<RSAKeyValue><Modulus>oFYhnqL2HpVZ1DtWmXRaVrjAV2gUzHL35WulF4s7mQYMuWFLB0kcFHCH3TcnDYtXUoODLWu2rcHktUnP4jArpVAynY8IfkLMWl54hNetWdoJq4jVMEMmAKAG6TkeEHmtzYt8fevjT1UvA9pWZB7cITl+tg9mcqpkHo5fe7f/cRoyO4PgKswBQggMdtcn4XrA0zw5zmhFlKR1n4jHPhy1AX+GIz6WxvsOuYVAhRKjGE4AxawROF//MlqnPdNMiscSOBhL4e2J1Ik679ko5HNRL3NEQjT+Skyf0aCaLGy0Fdo5/YB/woX+4R8o9yDbCdo+EbJWkeR2aRFuRBOsiAG0WQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
        };
    }
}
