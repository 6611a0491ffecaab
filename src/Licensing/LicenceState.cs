namespace RendaTro.Licensing
{
    /// <summary>
    /// Where the plugin stands with its licence.
    /// </summary>
    public enum LicenceState
    {
        /// <summary>No licence and the protection is off.</summary>
        NotEnforced,
        /// <summary>The protection is on but the build is not verified.</summary>
        Unverified,
        /// <summary>No licence, within the trial.</summary>
        Trial,
        /// <summary>The trial ran out.</summary>
        TrialExpired,
        /// <summary>A valid licence, on this machine, still in date.</summary>
        Licensed,
        /// <summary>In date but not re-confirmed recently (offline).</summary>
        LicensedOffline,
        /// <summary>The licence was refused.</summary>
        Refused
    }
}
