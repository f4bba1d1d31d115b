/*
 * Holds a key-to-text translation table that code reads by key, optionally filling placeholders
 * with string.Format, and lets observers learn when the table changes. Every Add emits one Unit to
 * subscribers, and Reset publishes the language code on Code before merging, so Code watchers see
 * the new code before the change signal fires. Load fills the static Shared instance from JSON
 * files chosen by GetSupportedLangs, and Validate compares the table against keys declared on
 * marked types in the calling assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Reflection;
using System.Runtime.CompilerServices;
using DortaRa.StdEx;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace DortaRa.I18N
{
	public class LangDict : IObservable<Unit>
	{
		private Subject<Unit> _subj = new Subject<Unit>();
		/// <summary>
		/// Starts as null until the first Reset; missing() prints its current value in each
		/// warning.
		/// </summary>
		public BehaviorSubject<string?> Code { get; } = new BehaviorSubject<string?>(null!);

		private Dictionary<string, string> _dict = new Dictionary<string, string>();

		public LangDict() { }
		public LangDict(string? code, IEnumerable<KeyValuePair<string, string>> values)
			=> Reset(code!, values);

		public void Reset(string? code, IEnumerable<KeyValuePair<string, string>> values)
		{
			Code.OnNext(code!);
			// Merges rather than replaces, so keys absent from the new values keep their earlier
			// text.
			Add(values);
		}

		public void Add(IEnumerable<KeyValuePair<string, string>> keyValues)
		{
			foreach (var (k, v) in keyValues)
				_dict[k] = v;
			// One signal per call, even when keyValues is empty.
			_subj.OnNext(Unit.Default);
		}

		public string this[string key] => Get(key);

		public string Get(string key)
			=> _dict.TryGetValue(key, out var v) ? v : missing(key);
		public string Get(string key, object arg0)
			=> _dict.TryGetValue(key, out var v) ? string.Format(v, arg0) : missing(key);
		public string Get(string key, object arg0, object arg1)
			=> _dict.TryGetValue(key, out var v) ? string.Format(v, arg0, arg1) : missing(key);
		public string Get(string key, object arg0, object arg1, object arg2)
			=> _dict.TryGetValue(key, out var v) ? string.Format(v, arg0, arg1, arg2) : missing(key);
		/// <summary>
		/// On a hit the stored text is the format string, so a placeholder index beyond the
		/// supplied arguments makes string.Format throw; on a miss the arguments are ignored and
		/// the bare key comes back.
		/// </summary>
		public string Get(string key, params object[] args)
			=> _dict.TryGetValue(key, out var v) ? string.Format(v, args) : missing(key);
		
		private string missing(string key)
		{
			Console.Error.WriteLine("LangDict(" + Code.Value + "): Missing translation for key `" + key + "`");
			// Returning the key keeps the UI showing something readable instead of failing.
			return key;
		}


		public IDisposable Subscribe(IObserver<Unit> observer)
			=> _subj.Subscribe(observer);

		public static LangDict Shared { get; } = new LangDict();

		public static JsonSerializer Serializer { get; } = new JsonSerializer();

		/// <summary>
		/// Loads the language files of langs into Shared, the first pair's file winning. A file is
		/// Resources/&lt;name&gt;.json beside the program; the invariant culture reads the neutral
		/// language, English.
		/// </summary>
		public static LangDict Load(List<Tuple<CultureInfo, CultureInfo>> langs)
		{
			var dir = Path.Combine(AppContext.BaseDirectory, "Resources");
			// Walks from least to most specific: with files for "de-AT" and "de", "de" is merged
			// first and "de-AT" then overwrites shared keys. Each file found emits its own change
			// signal.
			foreach (var (_, file) in Enumerable.Reverse(langs))
			{
				var path = Path.Combine(dir, (file.Name == "" ? "en" : file.Name) + ".json");
				// An absent file is skipped; with an empty langs the loop never runs and langs[0]
				// is never read.
				if (!File.Exists(path)) continue;
				using var reader = new JsonTextReader(File.OpenText(path));
				// Code is always the first pair's requested culture, whichever file is being read.
				Shared.Reset(langs[0].Item1.Name, Serializer.Deserialize<Dictionary<string, string>>(reader)!);
			}
			return Shared;
		}



		
		/// <summary>
		/// For validation
		/// </summary>
		[AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum)]
		public class KeysAttribute : Attribute { }

		public void Validate()
		{
			// GetCallingAssembly is the assembly whose code called Validate, so types marked in
			// other assemblies are not scanned.
			var types = Assembly.GetCallingAssembly()!.GetTypes()
				.Where(t => t.GetCustomAttribute<KeysAttribute>() != null);

			var keysToTypes = new Dictionary<string, List<Type>>();
			var redundantKeys = new HashSet<string>(_dict.Keys);
			var missingKeys = new Dictionary<Type, List<string>>();

			foreach (var t in types)
			{
				// Enums contribute member names; classes contribute the ToString of every static
				// field, public or not.
				var keys = t.IsEnum
					? t.GetEnumNames()
					: t.GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static).Select(f => f.GetValue(null).ToString());

				foreach (var key in keys)
				{
					keysToTypes.GetOrAddNew(key).Add(t);

					// A key found here is removed from the set, so a later type declaring the same
					// key lands in missingKeys even if a translation exists; conflicts are
					// reported separately.
					if(redundantKeys.Contains(key))
						redundantKeys.Remove(key);
					else
						missingKeys.GetOrAddNew(t).Add(key);
				}
			}

			// A key is conflicting when more than one type declares it, including two fields of
			// one class with the same value.
			var conflicting = keysToTypes.Where(kv => kv.Value.Count > 1).ToArray();
			if (conflicting.Length != 0)
			{
				Console.Error.WriteLine("LangDict.Validate: conflicting keys:");
				foreach (var (key, keyTypes) in conflicting)
				{
					Console.Error.WriteLine($"  \"{key}\":");
					foreach (var t in keyTypes)
						Console.Error.WriteLine($"    {t}");
				}
				Console.Error.WriteLine();
			}


			if (missingKeys.Count > 0)
			{
				Console.Error.WriteLine("LangDict.Validate: missing keys:");
				foreach(var (t, keys) in missingKeys)
				{
					Console.Error.WriteLine($"  {t}:");
					foreach (var k in keys)
						Console.Error.WriteLine($"    \"{k}\"");
				}
				Console.Error.WriteLine();
			}
			
			
			// Redundant keys are translations that no marked type declares.
			if(redundantKeys.Count > 0)
				Console.Error.WriteLine($"LangDict.Validate: redundant keys:\n  " + string.Join("\n  ", redundantKeys.Select(k => $"\"{k}\"")) + "\n");

		}
	}

	public static class CultureInfoExtensions
	{
		/// <summary>
		/// The culture and its parents that have a language file among names, each paired with the
		/// culture of that file, most specific first.
		/// </summary>
		public static List<Tuple<CultureInfo, CultureInfo>> GetSupportedLangs(this CultureInfo culture, IEnumerable<string> names)
		{
			var files = names.ToList();
			var langs = new List<Tuple<CultureInfo, CultureInfo>>();
			// Stops before the invariant culture, whose Name is empty, so it never appears in the
			// result.
			for (var c = culture; c.Name != ""; c = c.Parent)
			{
				// Matching ignores case, and the paired culture is built from the listed name: for
				// culture "de-AT" and names ["DE"], "de-AT" has no file and "de" yields (de, DE).
				var file = files.Find(n => string.Equals(n, c.Name, StringComparison.OrdinalIgnoreCase));
				if (file != null) langs.Add(Tuple.Create(c, CultureInfo.GetCultureInfo(file)));
			}
			return langs;
		}
	}
}
