/*
 * Parse turns catalog.json text into a DashCatalog, or into null with a message. JSON syntax
 * errors and values of the wrong kind are caught and reported rather than thrown. Read checks
 * schema and minPlugin first, then fonts, then each design and its editions through ReadEdition.
 * It stops at the first bad entry, so a catalogue is taken whole or not at all. Design ids must be
 * unique, and edition codes must be unique across all designs ignoring case. Every name later used
 * as a file or folder passes IsPlainFileName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using RendaTro.Updates;
using SimHub.Plugins;

namespace RendaTro.Dashboards
{
	// catalog.json: what exists, at what version, under what hash. Every string in it is checked
	// before any of it is used as a path.
	internal sealed class DashCatalog
	{
		// What every dashboard code starts with.
		public const string CodePrefix = "BrilaZo - ";

		// Lowercase words joined by hyphens.
		private static readonly Regex DesignIdRe = new Regex("^[a-z0-9]+(-[a-z0-9]+)*$", RegexOptions.CultureInvariant);

		public string Publisher { get; private set; }
		public string Collection { get; private set; }
		public Version MinPlugin { get; private set; }
		public IReadOnlyList<DashFontEntry> Fonts { get; private set; }
		public IReadOnlyList<DashDesign> Designs { get; private set; }

		// All of them, of whichever design - the unit the catalog is checked, downloaded and
		// installed in.
		public IEnumerable<DashEdition> Editions { get { return Designs.SelectMany(d => d.Editions); } }

		// Null, with `error` said, when the catalogue is not one the plugin can install from.
		// `running` is the plugin version, for minPlugin.
		public static DashCatalog Parse(string json, Version running, out string error)
		{
			error = null;
			JObject root;
			// Null or empty text, and a root that is an array rather than an object, fail here
			// with the "not JSON" message.
			try { root = JObject.Parse(json ?? ""); }
			catch (Newtonsoft.Json.JsonException ex) { error = "catalog.json is not JSON: " + ex.Message; return null; }
			// Explicit token casts such as (int?) on a string or array throw; the filter turns
			// those into an error message instead of an exception.
			try { return Read(root, running, out error); }
			catch (Exception ex) when (ex is Newtonsoft.Json.JsonException || ex is InvalidCastException || ex is InvalidOperationException
				|| ex is FormatException || ex is ArgumentException || ex is OverflowException)
			{ error = "catalog.json has a value of the wrong kind: " + ex.Message; return null; }
		}

		private static DashCatalog Read(JObject root, Version running, out string error)
		{
			error = null;
			int? schema = (int?)root["schema"];
			// A missing schema casts to null, which is not 1, and is reported as "(none)"; any
			// other number, higher or lower, is refused outright.
			if (schema != 1) { error = "catalog.json is schema " + (schema?.ToString() ?? "(none)") + "; this plugin reads schema 1"; return null; }
			string mp = (string)root["minPlugin"];
			Version min = null;
			if (!string.IsNullOrEmpty(mp))
			{
				min = ReleaseVersion.Parse(mp);
				if (min == null) { error = "catalog.json's minPlugin \"" + mp + "\" is not a version"; return null; }
				// Compare above zero means the catalogue asks for a newer plugin than the running
				// one. A null running skips the check, and an absent minPlugin leaves MinPlugin
				// null.
				if (running != null && ReleaseVersion.Compare(min, running) > 0)
				{ error = "these dashboards need plugin " + mp + " or later"; return null; }
			}
			var fonts = new List<DashFontEntry>();
			// A missing or non-array "fonts" counts as no fonts; only the file name is validated,
			// not the family or hash.
			foreach (JToken f in (root["fonts"] as JArray ?? new JArray()))
			{
				string file = (string)f["file"];
				if (!IsPlainFileName(file)) { error = "the font file name \"" + file + "\" is not a plain file name"; return null; }
				fonts.Add(new DashFontEntry { File = file, Family = (string)f["family"], Sha256 = (string)f["sha256"] });
			}
			var designs = new List<DashDesign>();
			var idsSeen = new HashSet<string>(StringComparer.Ordinal);
			// Codes have to be unique across all designs, whatever their case.
			var codesSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (JToken d in (root["designs"] as JArray ?? new JArray()))
			{
				string did = (string)d["id"];
				// "Grand-Prix" fails on the capitals; "a--b", "-a" and "a-" fail because they hold
				// an empty word.
				if (did == null || !DesignIdRe.IsMatch(did))
				{ error = "the design id \"" + did + "\" is not lowercase words joined by hyphens"; return null; }
				if (!idsSeen.Add(did)) { error = "the design id \"" + did + "\" appears twice"; return null; }
				// Name falls back to the id and Tier to "free" when absent.
				var design = new DashDesign { Id = did, Name = (string)d["name"] ?? did, Tier = (string)d["tier"] ?? "free" };
				var editions = new List<DashEdition>();
				foreach (JToken e in (d["editions"] as JArray ?? new JArray()))
				{
					var ed = ReadEdition(did, e, out error);
					// ReadEdition has already set error, and the whole catalogue is rejected.
					if (ed == null) return null;
					if (!codesSeen.Add(ed.Code)) { error = "the dashboard \"" + ed.Code + "\" appears twice"; return null; }
					editions.Add(ed);
				}
				// A design with a missing or empty editions array is an error; a catalogue with no
				// designs at all is caught after the loop.
				if (editions.Count == 0) { error = "the design \"" + did + "\" has no editions"; return null; }
				design.Editions = editions;
				designs.Add(design);
			}
			if (designs.Count == 0) { error = "catalog.json lists no design"; return null; }
			return new DashCatalog
			{
				Publisher = (string)root["publisher"],
				Collection = (string)root["collection"],
				MinPlugin = min, Fonts = fonts, Designs = designs,
			};
		}

		private static DashEdition ReadEdition(string designId, JToken e, out string error)
		{
			error = null;
			string code = (string)e["code"];
			// The code has to carry something after the prefix, so the bare prefix on its own is
			// refused.
			if (code == null || !code.StartsWith(CodePrefix, StringComparison.Ordinal) || code.Length == CodePrefix.Length)
			{ error = "the dashboard \"" + code + "\" does not start with \"" + CodePrefix + "\""; return null; }
			// A code is also a folder name, so it goes through the same plain-file-name rule.
			if (!IsPlainFileName(code)) { error = "the dashboard \"" + code + "\" can't be a folder name"; return null; }
			string package = (string)e["package"];
			if (!IsPlainFileName(package)) { error = "the package name \"" + package + "\" of \"" + code + "\" is not a plain file name"; return null; }
			string v = (string)e["version"];
			Version ver = ReleaseVersion.Parse(v);
			if (ver == null) { error = "the version \"" + v + "\" of \"" + code + "\" is not major.minor.patch"; return null; }
			// Width and height become 0 when absent; shape and sha256 are copied as given.
			return new DashEdition
			{
				DesignId = designId, Shape = (string)e["shape"], Code = code, Version = ver,
				Width = (int?)e["width"] ?? 0, Height = (int?)e["height"] ?? 0,
				Package = package, Sha256 = (string)e["sha256"],
			};
		}

		// One segment, no separators, not a dot entry - the test applied to every catalog path.
		internal static bool IsPlainFileName(string name)
		{
			// Null or blank fails first. "a..b" fails the ".." test, "a/b" the separator test, "
			// x" the trim test and "x." the trailing-dot rule.
			return !string.IsNullOrWhiteSpace(name)
				&& name != "." && !name.Contains("..")
				&& name.IndexOf('/') < 0 && name.IndexOf('\\') < 0
				&& name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0
				&& name.Trim() == name
				// Windows drops a trailing dot, so such a name would collide with another.
				&& !name.EndsWith(".", StringComparison.Ordinal);
		}
	}

	/// <summary>
	/// One entry of the fonts array; only File has been checked.
	/// </summary>
	internal sealed class DashFontEntry
	{
		public string File { get; set; }
		public string Family { get; set; }
		public string Sha256 { get; set; }
	}

	internal sealed class DashDesign
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Tier { get; set; }
		public IReadOnlyList<DashEdition> Editions { get; set; }
	}

	/// <summary>
	/// One downloadable package. Code is also the top folder inside its zip and the base name of
	/// its .djson, which DashPackage relies on.
	/// </summary>
	internal sealed class DashEdition
	{
		public string DesignId { get; set; }
		public string Shape { get; set; }
		public string Code { get; set; }
		public Version Version { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public string Package { get; set; }
		public string Sha256 { get; set; }
	}
}
