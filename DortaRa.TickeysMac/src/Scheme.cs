/*
 * Describes a sound scheme read from its scheme.json and keeps one loaded copy per name in a
 * static cache. Get builds a value with only Name and RootDir set. LoadIfNeeded, under a lock on
 * the cache, returns the cached scheme or deserializes the description, restores Name and RootDir,
 * creates a Sound for each listed file and stores the result. Since Scheme is a struct, callers
 * get copies, but they share one Sounds array.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.Immutable;
using System.Dynamic;
using Newtonsoft.Json;
using DortaRa.RxEx;
using Newtonsoft.Json.Linq;
using Foundation;
using System.Timers;
using System.Collections.Concurrent;
using System.Security.Cryptography;


namespace DortaRa.TickeysMac
{
	public struct Scheme
	{
		public string name;
		public string display_name;
		public string[] files;
		public int non_unique_count;
		public Dictionary<string, int> key_audio_map;

		private Dictionary<int, int> map;

		public string Name { get; set; }
		public string RootDir { get; set; }
		public Sound[] Sounds { get; set; }

		static readonly Dictionary<string, Scheme> loaded = new Dictionary<string, Scheme>();

		/// <summary>
		/// The built-in schemes: the bundle's Resources/&lt;name&gt;.schemes folders.
		/// </summary>
		public static IEnumerable<string> sNames => NSBundle.MainBundle.PathsForResources("schemes", "").Select(Path.GetFileName);

		public static Scheme Get(string name)
			=> new Scheme { Name = name, RootDir = Path.Combine(NSBundle.MainBundle.ResourcePath, name) }.LoadIfNeeded();

		/// <summary>
		/// Reads the description RootDir/scheme.json and loads its files, once for each name.
		/// </summary>
		public Scheme LoadIfNeeded()
		{
			lock (loaded)
			{
				if (loaded.TryGetValue(Name, out var scheme)) return scheme;
				scheme = RootDir == null ? this : JsonConvert.DeserializeObject<Scheme>(File.ReadAllText(Path.Combine(RootDir, "scheme.json")));
				var dir = scheme.RootDir = RootDir;
				scheme.Name = Name;
				// Sounds already present are kept; otherwise there is one Sound per files entry,
				// in order, and key_audio_map indices refer to that order.
				scheme.Sounds ??= scheme.files.Select(f => Sound.FromFile(Path.Combine(dir, f))).ToArray();
				return loaded[Name] = scheme;
			}
		}
	}
}
