/*
 * Serves the pack built into the plugin from one zip. On first use every file entry is read into a
 * case-insensitive dictionary keyed by its forward-slash path, and every later catalog, package or
 * font read is a dictionary lookup. A failed load is cached as an error message and returned by
 * every later call; it is never retried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace RendaTro.Dashboards
{
    /// <summary>
    /// The pack built into the plugin: one zip holding the catalog, the packages and the fonts.
    /// Nothing is copied to disk: the zip is unpacked in memory once and served entry by entry.
    /// </summary>
    internal sealed class EmbeddedSource : IDashSource
    {
        private readonly IDashboardsHost _host;
        /// <summary>
        /// Null until the zip has loaded; from then on it holds every file's bytes.
        /// </summary>
        private Dictionary<string, byte[]> _files;
        /// <summary>
        /// Once set, Load returns at once, so the error is reported on every call without opening
        /// the stream again.
        /// </summary>
        private string _error;

        public EmbeddedSource(IDashboardsHost host)
        {
            _host = host;
        }

        public string Name { get { return "built in"; } }

        public string ReadCatalog(out string error)
        {
            // Returns null with a message when the whole pack failed to load or has no
            // catalog.json.
            var bytes = Get("catalog.json", out error);
            return bytes == null ? null : new StreamReader(new MemoryStream(bytes)).ReadToEnd();
        }

        public Stream OpenPackage(string package)
        {
            // The reason is dropped here; a null stream is how the installer detects a missing
            // package.
            byte[] bytes = Get(package, out _);
            // Read-only streams over the shared arrays, so a reader cannot change the bytes served
            // to the next call.
            return bytes == null ? null : new MemoryStream(bytes, false);
        }

        public Stream OpenFont(string file)
        {
            byte[] bytes = Get("fonts/" + file, out _);
            return bytes == null ? null : new MemoryStream(bytes, false);
        }

        private byte[] Get(string name, out string error)
        {
            Load();
            // The load error comes first; the missing-entry message replaces it only when the pack
            // loaded and the name is absent.
            error = _error;
            if (_files == null) return null;
            if (_files.TryGetValue(name, out var bytes)) return bytes;
            error = "the built-in pack has no " + name;
            return null;
        }

        private void Load()
        {
            if (_files != null || _error != null) return;
            try
            {
                using (var stream = _host.OpenEmbeddedPack())
                {
                    if (stream == null)
                    {
                        _error = "this build has no dashboard pack built in (build\\build.ps1 -DashPack)";
                        return;
                    }
                    var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                    using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
                        foreach (var entry in zip.Entries)
                        {
                            // Backslashes from zip tools are normalised to forward slashes so
                            // lookups such as "fonts/x.ttf" match, and directory entries are
                            // skipped.
                            var name = entry.FullName.Replace('\\', '/');
                            if (name.EndsWith("/", StringComparison.Ordinal)) continue;
                            using (var inner = entry.Open())
                            using (var memory = new MemoryStream())
                            {
                                inner.CopyTo(memory);
                                files[name] = memory.ToArray();
                            }
                        }
                    // Assigned only after every entry was read, so a half-read zip never becomes
                    // the served file set.
                    _files = files;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException)
            {
                _error = "the built-in dashboard pack can't be read: " + ex.Message;
            }
        }
    }
}
