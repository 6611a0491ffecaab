/*
 * The brand mark shown in the page header. Full is the picture embedded in the build as
 * "BrilaZo.BrandMark.png", decoded once; without one it is null and the header hides the mark.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RendaTro.UI
{
    internal static class BrandMark
    {
        private static ImageSource _full;
        private static bool _loaded;

        public static ImageSource Full
        {
            get
            {
                if (_loaded) return _full;
                _loaded = true;
                using (var stream = typeof(BrandMark).Assembly.GetManifestResourceStream("BrilaZo.BrandMark.png"))
                    if (stream != null)
                        _full = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                return _full;
            }
        }
    }
}
