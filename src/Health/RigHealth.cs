/*
 * Two enums: how severe a rig issue is, and the screen shape.
 */
namespace RendaTro.Health
{
    public enum RigSeverity
    {
        Warning,
        Error,
        Info
    }

    public enum ScreenShape
    {
        Unknown,
        One,
        Three,
        Other
    }
}
