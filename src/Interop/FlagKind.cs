/*
 * Names the flags a game can raise and how each one is shown.
 */
namespace RendaTro.Interop
{
    public enum FlagKind
    {
        Yellow,
        Blue,
        Green,
        White,
        Orange,
        Black,
        Checkered
    }

    public enum FlagStyle
    {
        Solid,
        Blink,
        Pulse,
        Pattern
    }
}
