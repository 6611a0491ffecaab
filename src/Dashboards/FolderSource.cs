/*
 * Serves a pack from a folder on disk, resolving each file by its path inside that folder. Read
 * failures never throw: the catalog read returns a message, and a package or font that is missing
 * or unreadable comes back as a null stream.
 */
using System;
using System.IO;

namespace RendaTro.Dashboards
{
    /// <summary>
    /// A pack read from a folder on disk: <c>catalog.json</c>, the packages beside it and the fonts
    /// in its <c>fonts</c> subfolder. The folder is only read, never written.
    /// </summary>
    internal sealed class FolderSource : IDashSource
    {
        private readonly string _folder;

        public FolderSource(string folder)
        {
            // Resolved once to a full path, so Name shows an absolute folder and later reads do
            // not depend on the current directory.
            _folder = Path.GetFullPath(folder);
        }

        public string Name { get { return _folder; } }

        public string ReadCatalog(out string error)
        {
            error = null;
            var path = Path.Combine(_folder, "catalog.json");
            try { return File.ReadAllText(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                error = "no readable catalog.json in " + _folder + " (" + ex.Message + ")";
                return null;
            }
        }

        public Stream OpenPackage(string package)
        {
            return Open(Path.Combine(_folder, package));
        }

        public Stream OpenFont(string file)
        {
            return Open(Path.Combine(_folder, "fonts", file));
        }

        private static Stream Open(string path)
        {
            // Null is what the installer treats as "the pack has no ..." and reports as a
            // rejection or a note.
            try { return File.Exists(path) ? File.OpenRead(path) : null; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
