/*
 * Names where the overlay is drawn: in place, or as a thumbnail.
 */
namespace RendaTro.UI
{
    public enum OverlayMode
    {
        InPlace,
        Thumbnail
    }
}
