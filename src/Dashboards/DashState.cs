/*
 * Load reads the JSON state file and migrates V1 to V2 in the JObject before deserialising. It
 * sets Fresh, ReadOnly and LoadNote to record how loading went. A file that fails to parse or has
 * no usable V is renamed aside with a timestamp suffix and replaced by an empty state. Save
 * refuses while ReadOnly is set, so a newer build's file, or one that could be neither read nor
 * moved, is left alone. Adopt fills in designs the state lacks from devices whose Id equals
 * DashIds.DeviceId. NeedRestart and RestartPending carry one outstanding restart across runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RendaTro.Dashboards
{
	// What is on, what is installed, and what the restart pass has to know. A state file newer
	// than this build is read but never written; an unreadable one is moved aside.
	//
	// Save is atomic (write .tmp, swap).

	internal sealed class DashState
	{
		public const int CurrentV = 2;

		public int V { get; set; } = CurrentV;
		public Dictionary<string, DashDesignState> Designs { get; set; } = new Dictionary<string, DashDesignState>(StringComparer.Ordinal);
		/// <summary>
		/// Installed is keyed by catalogue code ignoring case, matching the catalogue's
		/// case-insensitive code uniqueness; Designs is keyed by design id exactly.
		/// </summary>
		public Dictionary<string, DashInstalled> Installed { get; set; } = new Dictionary<string, DashInstalled>(StringComparer.OrdinalIgnoreCase);
		public DashLayout Layout { get; set; }
		public DateTime? RestartNeededSinceUtc { get; set; }
		public string DefaultScreen { get; set; } = "auto";

		/// <summary>
		/// These three describe the load itself and are never written to the file.
		/// </summary>
		[JsonIgnore] public bool Fresh { get; private set; }
		[JsonIgnore] public bool ReadOnly { get; private set; }     // V newer than this build has read, or unreadable
		[JsonIgnore] public string LoadNote { get; private set; }

		public static DashState Load(string path, DateTime nowUtc)
		{
			// No file yet gives an empty state that Save may write.
			if (!File.Exists(path)) return new DashState { Fresh = true, LoadNote = "no state file yet" };
			string text;
			try { text = File.ReadAllText(path); }
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{ return new DashState { Fresh = true, ReadOnly = true, LoadNote = "state file unreadable (" + ex.Message + "), not overwriting it" }; }
			try
			{
				JObject json = JObject.Parse(text);
				int? v = (int?)json["V"];
				// A file without V, or with {"V":0}, is moved aside and replaced by a fresh state.
				if (v == null || v < 1) return KeepAside(path, nowUtc, "no version");
				if (v > CurrentV)
				{
					// A newer file keeps its own V and skips Normalise; ReadOnly blocks every
					// Save.
					DashState newer;
					try { newer = json.ToObject<DashState>(JsonSerializer.Create(Settings())) ?? new DashState(); }
					catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is InvalidCastException || ex is FormatException)
					{ newer = new DashState { Fresh = true }; }
					newer.ReadOnly = true;
					newer.LoadNote = "state file is V" + v + " from a newer plugin; reading it, never writing it";
					return newer;
				}
				// MigrateV1 edits the JObject in place so the ordinary deserialisation reads it as
				// V2.
				if (v == 1) MigrateV1(json);
				var loaded = json.ToObject<DashState>(JsonSerializer.Create(Settings())) ?? new DashState();
				loaded.V = CurrentV;
				// With ObjectCreationHandling.Replace, Json.NET builds fresh dictionaries with the
				// default case-sensitive comparer, so Normalise rebuilds them with the intended
				// comparers.
				loaded.Normalise();
				loaded.LoadNote = "loaded V" + v + (v != CurrentV ? ", migrated to V" + CurrentV : "");
				return loaded;
			}
			catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is InvalidCastException || ex is FormatException)
			{ return KeepAside(path, nowUtc, ex.Message); }
		}

		// Atomic (write .tmp, swap) and false on IO trouble with `error` saying why.
		public bool Save(string path, out string error)
		{
			error = null;
			if (ReadOnly) { error = "the state file is from a newer plugin (or unreadable); not overwriting it"; return false; }
			// Keeping .tmp beside the target keeps both on the same volume, which File.Replace
			// requires.
			string tmp = path + ".tmp";
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
				System.IO.File.WriteAllText(tmp, Newtonsoft.Json.JsonConvert.SerializeObject(this, Settings()));
				// File.Replace swaps the new content over an existing file without keeping a
				// backup, since the backup name is null; Move covers the first save.
				if (System.IO.File.Exists(path)) System.IO.File.Replace(tmp, path, null);
				else System.IO.File.Move(tmp, path);
				return true;
			}
			catch (Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
			{ error = "could not save " + path + ": " + ex.Message; try { System.IO.File.Delete(tmp); } catch (Exception) { } return false; }
		}

		// The devices in hand, matched by the GUID each design id names: a design the state
		// doesn't know yet takes over the device that is already there.
		public void Adopt(IEnumerable<DashDevice> devices, IEnumerable<string> designIds)
		{
			// Of several devices sharing an Id, the first in the sequence is used; null devices
			// adopt nothing.
			var byIdGuid = (devices ?? Enumerable.Empty<DashDevice>()).GroupBy(d => d.Id).ToDictionary(g => g.Key, g => g.First());
			foreach (string designId in designIds)
			{
				// Existing entries are never overwritten, so a known design keeps its recorded On
				// and DeviceId.
				if (Designs.ContainsKey(designId)) continue;   // already known
				// Throws ArgumentException for a null or blank design id.
				Guid id = DashIds.DeviceId(designId);
				DashDevice d;
				// Only designs with a matching device get an entry; the rest stay absent, so a
				// later Adopt can still pick them up.
				if (byIdGuid.TryGetValue(id, out d))
					Designs[designId] = new DashDesignState { On = d.Enabled, DeviceId = id };
			}
		}

		// The restart question: recorded once, answered true until SimHub itself has started
		// since then.
		public void NeedRestart(DateTime nowUtc) { if (RestartNeededSinceUtc == null) RestartNeededSinceUtc = nowUtc; }
		/// <summary>
		/// Needed at 10:00 with SimHub started at 09:00 is still pending; a start at 10:05 clears
		/// the flag and returns false. The clear persists only through a later Save.
		/// </summary>
		public bool RestartPending(DateTime simHubStartedUtc)
		{ if (RestartNeededSinceUtc == null) return false;
			if (simHubStartedUtc > RestartNeededSinceUtc.Value) { RestartNeededSinceUtc = null; return false; }
			return true; }

		// ---- internals ------------------------------------------------------

		private static DashState KeepAside(string path, DateTime nowUtc, string why)
		{
			// The suffix is nowUtc to the second; if the move fails, the returned state is
			// ReadOnly, so the original stays untouched.
			string aside = path + ".bad-" + nowUtc.ToString("yyyyMMdd-HHmmss");
			try
			{
				File.Move(path, aside);
				return new DashState { Fresh = true, LoadNote = "state file unreadable (" + why + "), kept as " + System.IO.Path.GetFileName(aside) };
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{ return new DashState { Fresh = true, ReadOnly = true, LoadNote = "state file unreadable (" + why + ") and could not be moved aside: " + ex.Message }; }
		}

		private static void MigrateV1(JObject json)
		{
			JObject designs = json["Designs"] as JObject;
			if (designs != null)
				foreach (var d in designs.Properties())
				{
					var jd = d.Value as JObject;
					if (jd == null) continue;
					// Every V1 design gets Screen "default"; entries that aren't objects are left
					// as they are.
					jd["Screen"] = "default";
				}
			json["DefaultScreen"] = "auto";
			json["V"] = CurrentV;
		}

		private void Normalise()
		{
			// A DefaultScreen that DashScreenId.IsScreen rejects falls back to "auto".
			if (!DashScreenId.IsScreen(DefaultScreen)) DefaultScreen = "auto";
			Designs = new Dictionary<string, DashDesignState>(Designs ?? new Dictionary<string, DashDesignState>(), StringComparer.Ordinal);
			Installed = new Dictionary<string, DashInstalled>(Installed ?? new Dictionary<string, DashInstalled>(), StringComparer.OrdinalIgnoreCase);
			// A null Designs, Installed or Files map becomes empty, and each Files map regains its
			// case-insensitive comparer.
			foreach (var i in Installed.Values) i.Files = new Dictionary<string, string>(i.Files ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
		}

		private static JsonSerializerSettings Settings()
		{
			// Nulls are omitted on save, and Replace makes deserialisation build new collections
			// rather than add to the initialisers' ones.
			return new JsonSerializerSettings
			{ Formatting = Newtonsoft.Json.Formatting.Indented, NullValueHandling = NullValueHandling.Ignore,
				DateTimeZoneHandling = DateTimeZoneHandling.Utc, ObjectCreationHandling = ObjectCreationHandling.Replace };
		}
	}

	internal sealed class DashDesignState
	{
		public bool On { get; set; }
		public string Edition { get; set; }       // a catalogue code
		public string Screen { get; set; } = "default";   // which of the .djson's named screens
		public string Size { get; set; }
		public bool AllowGame { get; set; }
		public string Start { get; set; } = "game";   // what it does when SimHub opens
		public Guid? DeviceId { get; set; }       // committed at creation
		public DateTime? OnSinceUtc { get; set; }
		public JObject Applied { get; set; }      // the saved design's settings, as applied (the revert checkpoint)
		public bool ChangedInSimHub { get; set; }
	}

	internal sealed class DashInstalled
	{
		public string Version { get; set; }
		public DateTime InstalledUtc { get; set; }
		/// <summary>
		/// Keyed ignoring case like DashPackage.FileHashes' map; Normalise restores that comparer
		/// after a load.
		/// </summary>
		public Dictionary<string, string> Files { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	}
}
