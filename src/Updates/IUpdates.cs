/*
 * Holds the updater's fixed values and the enums that report its progress. UpdateKeys carries a
 * kind string and an RSA public key in .NET's XML key format. InstallStage steps through a
 * download and the check on it, and UpdateOutcome names what a version check found.
 */
namespace RendaTro.Updates
{
    /// <summary>
    /// Fixed values the updater uses.
    /// </summary>
    internal static class UpdateKeys
    {
        /// <summary>
        /// As a const, the value is copied into each caller when it is compiled.
        /// </summary>
        public const string Kind = "production";

        /// <summary>The RSA public key releases are verified against.</summary>
        public const string PublicKeyXml = "<RSAKeyValue><Modulus>zjnXnDVgqmjGR7Ycr9OH/9L79P8JkdYcZpVLniGvFZ+VmoNCvJJJDePOLxHwdHk+63pNx3U5lVk3ANtMjUL5sadzaU17fWEPOaU8jDbM0ywCm8y/zQJDA4pXsDpViFXLxwPJ0phZCkP7y5qKKuJxKgXJzWNHohyeYyYi4/2iF4JCtjZt1YMhLDwP15IxUmdtt9UUsy8fywj3W3TIGlfbRGwbRuMnbYxZkB94VMe90x/75Ud0tddEAyDdT/CaZzjQF94px7pBcxUi2OpjPvyukavnkmrTeHdwlfnviorzr1YbHhlR9enr6BLQbeYczu1A4uC5ZJa180+PVXIgNm3fydZBHuzgSW4uNlpvqEvTmZelEWeYnahJbMh3duJD7lvbiqnLrzffh/nfP6AXueQlLGgt3cplqLM95pe0aWOjxco8MW0JcELcI2yv2ZeOsqxhyZqorRGzxZMl9nORQ0lAG+OwHeu7S5sXcLjvBOSXhRdOlx9fzW3DnayZWb31XtHl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }

    /// <summary>The installer's stages.</summary>
    internal enum InstallStage
    {
        Idle,
        Downloading,
        /// <summary>Checking the download.</summary>
        Checking,
        Installed,
        Failed
    }

    /// <summary>
    /// The result of an update check.
    /// </summary>
    internal enum UpdateOutcome
    {
        /// <summary>
        /// NotChecked is zero, the enum's default value, so a field that was never set reads as not
        /// checked.
        /// </summary>
        NotChecked,
        UpToDate,
        NewerOut,
        /// <summary>
        /// This is kept apart from UpToDate: here the running version is ahead of the latest
        /// release.
        /// </summary>
        RunningNewer,
        NoRelease,
        Unreachable,
        Unreadable
    }
}
