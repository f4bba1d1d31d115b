// Stand-in for Xamarin.Mac's Foundation: objects, the bundle (the program's output folder),
// user folders under $HOME, user defaults kept in a file, timers on the host's main loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using AppKit;

namespace Foundation
{
	[AttributeUsage(AttributeTargets.Class)]
	public class RegisterAttribute : Attribute { public RegisterAttribute(string name) => Name = name; public string Name { get; } }
	[AttributeUsage(AttributeTargets.Property)]
	public class OutletAttribute : Attribute { }
	[AttributeUsage(AttributeTargets.Method)]
	public class ExportAttribute : Attribute { public ExportAttribute(string selector) => Selector = selector; public string Selector { get; } }
	[AttributeUsage(AttributeTargets.Method)]
	public class ActionAttribute : ExportAttribute { public ActionAttribute(string selector) : base(selector) { } }

	public class NSObject : IDisposable
	{
		public void InvokeOnMainThread(Action action) => Host.Loop.Send(_ => action(), null);
		public virtual NSObject Copy() => (NSObject)MemberwiseClone();
		public virtual void AwakeFromNib() { }
		/// <summary>
		/// Does nothing here; a Foundation object gives up its native counterpart on Dispose.
		/// </summary>
		public void Dispose() { }
	}

	public class NSNotification : NSObject { }

	public class NSString : NSObject
	{
		readonly string _value;
		public NSString(string value) => _value = value;
		public override string ToString() => _value;
	}

	public class NSAttributedString : NSObject
	{
		public NSAttributedString(string value) => Value = value;
		public string Value { get; }
	}

	public class NSUrl : NSObject
	{
		public NSUrl(string path) => Path = path;
		public string Path { get; }
	}

	public class NSBundle : NSObject
	{
		public static NSBundle MainBundle { get; } = new NSBundle();
		public string BundlePath => AppContext.BaseDirectory;
		public string ResourcePath => System.IO.Path.Combine(BundlePath, "Resources");

		/// <summary>Info.plist beside the program: its keys with their string values.</summary>
		public Dictionary<string, NSObject> InfoDictionary
		{
			get
			{
				// Every value becomes an NSString here, where Foundation keeps numbers, arrays and
				// dictionaries in their own types.
				var items = XDocument.Load(System.IO.Path.Combine(BundlePath, "Info.plist")).Root!.Element("dict")!.Elements().ToList();
				var dict = new Dictionary<string, NSObject>();
				for (var i = 0; i + 1 < items.Count; i += 2) dict[items[i].Value] = new NSString(items[i + 1].Value);
				return dict;
			}
		}

		/// <summary>Files and folders in Resources/subdir whose name ends with .ext.</summary>
		public string[] PathsForResources(string ext, string subdir = "")
		{
			var dir = System.IO.Path.Combine(ResourcePath, subdir);
			return !Directory.Exists(dir) ? new string[0]
				: Directory.GetFileSystemEntries(dir, "*." + ext).OrderBy(p => p, StringComparer.Ordinal).ToArray();
		}
	}

	public enum NSSearchPathDirectory { ApplicationSupportDirectory }
	public enum NSSearchPathDomain { User }

	public class NSFileManager : NSObject
	{
		public static NSFileManager DefaultManager { get; } = new NSFileManager();
		internal static string Home => Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

		public NSUrl[] GetUrls(NSSearchPathDirectory directory, NSSearchPathDomain domain)
			=> new[] { new NSUrl(Path.Combine(Home, "Library", "Application Support")) };
	}

	/// <summary>
	/// Keeps each value as a line "key TAB value" in $HOME/Library/Preferences/(bundle id).defaults.
	/// </summary>
	public class NSUserDefaults : NSObject
	{
		public static NSUserDefaults StandardUserDefaults => new NSUserDefaults();

		readonly string _path = Path.Combine(NSFileManager.Home, "Library", "Preferences", NSBundle.MainBundle.InfoDictionary["CFBundleIdentifier"] + ".defaults");

		Dictionary<string, string> Read() => !File.Exists(_path) ? new Dictionary<string, string>()
			: File.ReadAllLines(_path).Select(l => l.Split('\t', 2)).ToDictionary(kv => kv[0], kv => kv[1]);

		void Write(string key, string value)
		{
			var all = Read();
			all[key] = value;
			Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
			File.WriteAllLines(_path, all.Select(kv => kv.Key + "\t" + kv.Value));
		}

		public string? StringForKey(string key) => Read().TryGetValue(key, out var v) ? v : null;
		public bool BoolForKey(string key) => StringForKey(key) == "1";
		public void SetBool(bool value, string key) => Write(key, value ? "1" : "0");
		public void SetInt(nint value, string key) => Write(key, value.ToString());
	}

	/// <summary>Fires on the host's main loop.</summary>
	public class NSTimer : NSObject
	{
		Timer? _timer;

		static NSTimer Start(TimeSpan interval, bool repeats, Action<NSTimer> action)
		{
			var timer = new NSTimer();
			var loop = Host.Loop;
			timer._timer = new Timer(_ => loop.Post(__ => { if (loop.Running && timer._timer != null) action(timer); }, null), null, interval, repeats ? interval : Timeout.InfiniteTimeSpan);
			loop.Timers.Add(timer._timer);
			return timer;
		}

		public static NSTimer CreateScheduledTimer(TimeSpan interval, Action<NSTimer> action) => Start(interval, false, action);
		public static NSTimer CreateRepeatingScheduledTimer(TimeSpan interval, Action<NSTimer> action) => Start(interval, true, action);
		public static NSTimer CreateRepeatingScheduledTimer(double seconds, Action<NSTimer> action) => Start(TimeSpan.FromSeconds(seconds), true, action);
		public void Invalidate() { _timer?.Dispose(); _timer = null; }
	}
}
