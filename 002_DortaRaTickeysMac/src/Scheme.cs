using System.Collections.Generic;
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
	/// <summary>
	/// A sound scheme as read from JSON; field names follow the JSON keys.
	/// </summary>
	public struct Scheme
	{
		public string name;
		public string display_name;
		public string[] files;
		public int non_unique_count;
		public Dictionary<string, int> key_audio_map;

		private Dictionary<int, int> map;
	}
}
