/*
 * Lists the licence outcomes a check can report, from not enforced to refused.
 */
namespace RendaTro.Licensing
{
    public enum LicenceState
    {
        NotEnforced,

        Unverified,

        Trial,

        TrialExpired,

        Licensed,

        LicensedOffline,

        Refused,
    }
}
