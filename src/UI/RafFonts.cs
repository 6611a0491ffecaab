/*
 * The page's fonts. Sans is the plain face for text drawn in code (the eyedropper's readout);
 * LogOnce notes once per session which face the RafStencil resource resolved to, since a missing
 * font silently falls back to the system face.
 */
using System.Windows.Media;

namespace RendaTro.UI
{
    internal static class RafFonts
    {
        public static readonly FontFamily Sans = new FontFamily("Segoe UI");

        private static bool _logged;

        public static void LogOnce(FontFamily stencil)
        {
            if (_logged) return;
            _logged = true;
            SimHub.Logging.Current.Info("[BrilaZo] Stencil font: " + (stencil != null ? stencil.Source : "none, text uses " + Sans.Source));
        }
    }
}
