/*
 * Names the two ways an overlay can be shown: in place or as a thumbnail.
 */
namespace RendaTro.UI
{
    public enum OverlayMode
    {
        InPlace,
        Thumbnail
    }
}
