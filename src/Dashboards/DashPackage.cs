/*
 * Verify reads the whole package into memory and compares its SHA-256 with the catalogue's. It
 * then opens the zip and maps every file entry to its path under the code folder through Relative,
 * rejecting the package if any entry falls outside. It requires code.djson and code.djson.metadata
 * and checks their Titles against the code before reporting version, author, files and scripts.
 * Extract and FileHashes apply the same Relative rule. They open the zip with leaveOpen, so the
 * caller keeps ownership of the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using RendaTro.Updates;

namespace RendaTro.Dashboards
{
	// The dashboard zip, checked and counted: what it is (version, files), and the bar the
	// catalogue sets for it - its sha256 over the zip as handed over, and the Title inside its
	// .djson and its metadata has to be the code the catalogue named.
	internal static class DashPackage
	{
		// Null, with `error` set, for a zip that is not a dashboard of the plugin's.
		public static DashPackageInfo Verify(Stream package, string code, string expectedSha256, out string error)
		{
			error = null;
			try
			{
				// The bytes are hashed before any parsing, so the checksum covers the zip exactly
				// as received.
				byte[] bytes = ReadAll(package);
				string hash = Sha256Hex(bytes);
				// The comparison ignores case, so an uppercase hex value in the catalogue still
				// matches Sha256Hex's lowercase output; a null or empty expected hash skips the
				// comparison.
				if (!string.IsNullOrEmpty(expectedSha256) && !string.Equals(hash, expectedSha256, StringComparison.OrdinalIgnoreCase))
				{ error = "\"" + code + "\" is damaged (its checksum doesn't match the catalogue)"; return null; }

				using (var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
				{
					// member paths, compared case-insensitively
					var files = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
					foreach (var entry in zip.Entries)
					{
						if (IsFolderEntry(entry)) continue;
						// The first entry outside the code folder ends Verify with Relative's
						// message.
						string rel = Relative(entry.FullName, code, out error);
						if (rel == null) return null;
						// Paths that differ only in case land on the same key, and the later entry
						// wins.
						files[rel] = entry;
					}
					ZipArchiveEntry djson;
					if (!files.TryGetValue(code + ".djson", out djson)) { error = "\"" + code + "\" has no " + code + ".djson"; return null; }
					JObject json;
					using (var sr = new StreamReader(djson.Open())) json = JObject.Parse(sr.ReadToEnd());
					// A .djson without Metadata or Title passes; only a Title that is present must
					// equal the code, case included.
					string innerTitle = (string)json["Metadata"]?["Title"];
					if (innerTitle != null && !string.Equals(innerTitle, code, StringComparison.Ordinal))
					{ error = "\"" + code + "\" has the Title \"" + innerTitle + "\" inside its .djson (its window would show that name)"; return null; }
					// The .djson.metadata file's own Title has to match too.
					ZipArchiveEntry meta2;
					if (!files.TryGetValue(code + ".djson.metadata", out meta2))
					{ error = "\"" + code + "\" has no metadata file"; return null; }
					JObject js2;
					using (var sr2 = new StreamReader(meta2.Open())) js2 = JObject.Parse(sr2.ReadToEnd());
					string ouTitle = (string)js2["Title"];
					// Unlike the .djson, the metadata Title is required: a missing one reads as
					// null and fails the ordinal comparison.
					if (!string.Equals(ouTitle, code, StringComparison.Ordinal))
					{ error = "\"" + code + "\" has the Title \"" + ouTitle + "\" in its metadata"; return null; }
					return new DashPackageInfo
					{
						Code = code,
						Version = ReleaseVersion.Parse((string)js2["DashboardVersion"]),
						Author = (string)js2["Author"],
						Files = files.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList(),
						Scripts = files.Keys.Where(k => k.StartsWith("JavascriptExtensions/", StringComparison.OrdinalIgnoreCase)
							&& k.EndsWith(".js", StringComparison.OrdinalIgnoreCase)).OrderBy(k => k, StringComparer.Ordinal).ToList(),
						Sha256 = hash,
					};
				}
			}
			catch (Exception ex) when (ex is InvalidDataException || ex is System.IO.IOException
				|| ex is Newtonsoft.Json.JsonException || ex is NotSupportedException || ex is ArgumentException)
			{ error = "\"" + code + "\" is not a dashboard zip: " + ex.Message; return null; }
		}

		// Unpacks the package into `folder`; false, with `error` set, when it can't.
		public static bool Extract(Stream package, string code, string folder, out string error)
		{
			error = null;
			try
			{
				// Made absolute once, so the containment test compares two full paths.
				string root = Path.GetFullPath(folder);
				using (var zip = new ZipArchive(package, ZipArchiveMode.Read, leaveOpen: true))
				{
					Directory.CreateDirectory(root);
					foreach (var entry in zip.Entries)
					{
						if (IsFolderEntry(entry)) continue;
						string rel = Relative(entry.FullName, code, out error);
						// Extraction stops at the first rejected entry; files already written stay
						// on disk.
						if (rel == null) return false;
						// GetFullPath resolves any remaining relative forms before the check
						// below.
						string target = Path.GetFullPath(System.IO.Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
						// The appended separator keeps a sibling such as "X2" from passing for
						// root "X"; case is ignored, as in Windows paths.
						if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
						{ error = "\"" + code + "\" has a file outside its folder: " + rel; return false; }
						// Each file's folder is created on demand, and File.Create overwrites any
						// existing file.
						Directory.CreateDirectory(Path.GetDirectoryName(target));
						using (var source = entry.Open())
						using (var dest = File.Create(target)) source.CopyTo(dest);
					}
				}
				return true;
			}
			catch (Exception ex) when (ex is InvalidDataException || ex is System.IO.IOException
				|| ex is UnauthorizedAccessException || ex is NotSupportedException || ex is ArgumentException)
			{ error = "\"" + code + "\" could not be unpacked: " + ex.Message; return false; }
		}

		// Hashes every file of a package, keyed by its path inside the dashboard's folder.
		public static Dictionary<string, string> FileHashes(Stream package, string code)
		{
			// Keys ignore case as in Verify, so the later of two case variants wins.
			var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			using (var zip = new ZipArchive(package, ZipArchiveMode.Read, leaveOpen: true))
				foreach (var entry in zip.Entries)
				{
					if (IsFolderEntry(entry)) continue;
					// Entries outside the folder are skipped silently here, unlike in Verify and
					// Extract.
					string rel = Relative(entry.FullName, code, out _);
					if (rel == null) continue;
					// Each entry is buffered in full before hashing.
					using (var s = entry.Open()) hashes[rel] = Sha256Hex(ReadAll(s));
				}
			return hashes;
		}

		/// <summary>
		/// Two lowercase hex characters per byte give 64 characters for a SHA-256 digest.
		/// </summary>
		public static string Sha256Hex(byte[] bytes)
		{
			using (var sha = System.Security.Cryptography.SHA256.Create())
				return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
		}

		// "code/file" back to "file", and refuses anything that would leave the folder.
		private static string Relative(string fullName, string code, out string error)
		{
			error = null;
			// Backslashes count as separators, so "Code\a.png" is handled like "Code/a.png".
			string name = fullName.Replace('\\', '/');
			string prefix = code + "/";
			// The prefix match ignores case, so "code/x" is accepted for the code "Code".
			if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
			{ error = "\"" + code + "\" has a file outside its folder: " + name; return null; }
			string rel = name.Substring(prefix.Length);
			string[] parts = rel.Split('/');
			// For code "Code", "Code/img/a.png" gives "img/a.png". "Code/../x", "Code/a//b" and
			// "Code/C:x" are refused; on Windows a colon can name a drive or a stream.
			if (rel.Length == 0 || parts.Any(p => p.Length == 0 || p == "." || p == ".." || p.IndexOf(':') >= 0))
			{ error = "\"" + code + "\" has a file outside its folder: " + name; return null; }
			return rel;
		}

		private static bool IsFolderEntry(ZipArchiveEntry entry)
		{
			// Entries ending in a separator are directories without content, and every method
			// skips them.
			return entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal);
		}

		private static byte[] ReadAll(Stream s)
		{
			var ms = s as MemoryStream;
			// ToArray copies the whole buffer, so the shortcut is taken only at position 0; any
			// other stream is read from its current position to the end.
			if (ms != null && ms.Position == 0) return ms.ToArray();
			using (var copy = new MemoryStream()) { s.CopyTo(copy); return copy.ToArray(); }
		}
	}

	internal sealed class DashPackageInfo
	{
		public string Code { get; set; }
		public Version Version { get; set; }
		public string Author { get; set; }
		public IReadOnlyList<string> Files { get; set; }
		public IReadOnlyList<string> Scripts { get; set; }
		public string Sha256 { get; set; }
	}
}
