// Stand-in for the macOS host itself: NSApplication's main loop on the main thread, the nib
// loader (outlets filled with fresh controls) and the events a person causes, one a line from
// standard input (see the README). End of input quits.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public sealed class MainLoop : SynchronizationContext
	{
		readonly BlockingCollection<(SendOrPostCallback, object?)> _queue = new BlockingCollection<(SendOrPostCallback, object?)>();
		readonly Thread _thread = Thread.CurrentThread;
		int _operations;
		internal readonly ManualResetEventSlim Launched = new ManualResetEventSlim();
		internal readonly List<Timer> Timers = new List<Timer>();
		internal bool Running => !_queue.IsAddingCompleted;

		public override void Post(SendOrPostCallback callback, object? state)
		{
			try { _queue.Add((callback, state)); } catch (InvalidOperationException) { }
		}

		public override void Send(SendOrPostCallback callback, object? state)
		{
			if (Thread.CurrentThread == _thread) { callback(state); return; }
			using var done = new ManualResetEventSlim();
			Post(s => { try { callback(s); } finally { done.Set(); } }, state);
			while (Running && !done.Wait(100)) { }
		}

		/// <summary>An async void method (DidFinishLaunching) counts as launching until it ends.</summary>
		public override void OperationStarted() => Interlocked.Increment(ref _operations);
		public override void OperationCompleted() { if (Interlocked.Decrement(ref _operations) == 0) Launched.Set(); }
		internal bool Busy => _operations > 0;

		internal void Run()
		{
			foreach (var (callback, state) in _queue.GetConsumingEnumerable())
				try { callback(state); }
				catch (Exception e) { Console.Error.WriteLine(e); }
		}

		internal void Stop()
		{
			lock (Timers) foreach (var t in Timers) t.Dispose();
			_queue.CompleteAdding();
		}
	}

	public static class Host
	{
		/// <summary>Where host-event lines come from and where the host prints.</summary>
		public static TextReader In = Console.In;
		public static TextWriter Out = Console.Out;

		internal static MainLoop Loop = null!;
		internal static NSObject Delegate = null!;
		internal static NSStatusItem? StatusItem;
		internal static List<NSObject> Windows = new List<NSObject>();
		internal static List<NSRunningApplication> Apps = new List<NSRunningApplication>();
		internal static event EventHandler<NSWorkspaceApplicationEventArgs>? Activated;

		internal static void Print(string line) { lock (Out) Out.WriteLine(line); }

		static Type Registered(string name) => AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException) { return new Type[0]; } })
			.First(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == name);

		internal static NSObject Create(string name) => (NSObject)Activator.CreateInstance(Registered(name))!;

		static IEnumerable<PropertyInfo> Outlets(object o) => o.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
			.Where(p => p.GetCustomAttribute<OutletAttribute>() != null);

		/// <summary>As a nib: each outlet gets a fresh control, then AwakeFromNib.</summary>
		static NSObject Load(string name)
		{
			var o = Create(name);
			foreach (var p in Outlets(o)) p.SetValue(o, Activator.CreateInstance(p.PropertyType));
			o.AwakeFromNib();
			return o;
		}

		internal static void SendAction(object target, string selector, object? sender)
		{
			var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.First(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == selector);
			method.Invoke(target, new[] { sender });
		}

		internal static void Run()
		{
			var saved = SynchronizationContext.Current;
			Loop = new MainLoop();
			SynchronizationContext.SetSynchronizationContext(Loop);
			(StatusItem, Windows, Apps, Activated) = (null, new List<NSObject>(), new List<NSRunningApplication>(), null);
			CGEventTaps.Taps = new List<CGEventTapRef>();
			try
			{
				Delegate = Load("AppDelegate");
				((NSApplicationDelegate)Delegate).DidFinishLaunching(new NSNotification());
				if (!Loop.Busy) Loop.Launched.Set();
				new Thread(ReadLines) { IsBackground = true }.Start(Loop);
				Loop.Run();
			}
			finally { SynchronizationContext.SetSynchronizationContext(saved); }
		}

		static void ReadLines(object? state)
		{
			var loop = (MainLoop)state!;
			loop.Launched.Wait();
			string? line;
			while (loop.Running && (line = In.ReadLine()) != null)
			{
				var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0) continue;
				if (words[0] == "wait") Thread.Sleep(int.Parse(words[1]));
				else loop.Send(_ => Handle(words), null);
			}
			loop.Send(_ => NSApplication.SharedApplication.Terminate(null), null);
		}

		static IEnumerable<NSObject> Targets => Windows.AsEnumerable().Reverse().Append(Delegate);

		static object? Outlet(string name) => Targets.Select(t => Outlets(t).FirstOrDefault(p => p.Name == name)?.GetValue(t)).FirstOrDefault(o => o != null);

		static void Handle(string[] words)
		{
			var rest = string.Join(" ", words.Skip(1));
			switch (words[0])
			{
				case "key": Key(words); break;
				case "app":
					var app = Apps.FirstOrDefault(a => a.BundleIdentifier == words[1]);
					if (app == null) Apps.Add(app = new NSRunningApplication { BundleIdentifier = words[1] });
					app.LocalizedName = string.Join(" ", words.Skip(2));
					Activated?.Invoke(NSWorkspace.SharedWorkspace, new NSWorkspaceApplicationEventArgs { Application = app });
					break;
				case "click":
					var control = Outlet(rest) as NSControl ?? Outlets(Delegate).Select(p => p.GetValue(Delegate)).OfType<NSStackView>()
						.SelectMany(s => s.ArrangedSubviews).OfType<NSButton>().First(b => b.Title == rest);
					if (control is NSButton button) button.State = button.State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
					control.Press();
					break;
				case "slide":
					var slider = (NSSlider)Outlet(words[1])!;
					slider.DoubleValue = double.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture);
					slider.Press();
					break;
				case "menu":
					var menu = (NSObject)((NSMenu)Outlet("statusMenu")!).Delegate!;
					SendAction(menu, "menuWillOpen:", null);
					SendAction(menu, "menuDidClose:", null);
					break;
				case "window":
					var window = Load(rest);
					Windows.Add(window);
					Print($"window {rest} shown");
					break;
				case "action": SendAction(Windows.OfType<NSWindow>().LastOrDefault() ?? Delegate, rest, null); break;
				case "show": Show(); break;
				case "quit": NSApplication.SharedApplication.Terminate(null); break;
				default: Console.Error.WriteLine($"unknown line: {string.Join(" ", words)}"); break;
			}
		}

		static readonly int[] Modifiers = { 0x36, 0x37, 0x38, 0x39, 0x3A, 0x3B, 0x3C, 0x3D, 0x3E, 0x3F };

		/// <summary>key CODE [down|up] [cmd] [simulated]; a modifier key sends FlagsChanged.</summary>
		static void Key(string[] words)
		{
			var code = words[1].StartsWith("0x") ? Convert.ToInt64(words[1], 16) : long.Parse(words[1]);
			// Only a cmd word sets a flag, so a modifier key's FlagsChanged never carries that
			// modifier's own bit; on macOS such an event's flags show the modifiers held after the
			// change.
			var flags = words.Contains("cmd") ? 0x100000UL : 0;
			var simulated = words.Contains("simulated");
			var modifier = Modifiers.Contains((int)code);
			foreach (var down in words.Contains("down") ? new[] { true } : words.Contains("up") ? new[] { false } : new[] { true, false })
				CGEventTaps.Post(modifier ? 12u : down ? 10u : 11u, flags, code, simulated);
		}

		static void Show()
		{
			foreach (var target in Targets)
				foreach (var p in Outlets(target))
				{
					var text = p.GetValue(target) switch
					{
						NSButton b => $"\"{b.Title}\" {b.State}",
						NSSlider s => s.FloatValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
						NSTextField t => $"\"{t.StringValue}\"",
						NSTextView v => $"\"{v.TextStorage.Value}\"",
						NSMenuItem m => $"\"{m.Title}\"",
						NSStackView s => string.Join(", ", s.ArrangedSubviews.OfType<NSButton>().Select(b => $"\"{b.Title}\"")),
						_ => null,
					};
					if (text != null) Print($"{p.Name}: {text}");
				}
			if (StatusItem != null) Print($"status item: {StatusItem.Image?.Name ?? "no image"}, {(StatusItem.Visible ? "visible" : "hidden")}");
			foreach (var w in Windows) Print($"open window: {(w is NSWindowController c ? c.Identifier : w.GetType().GetCustomAttribute<RegisterAttribute>()!.Name)}");
		}
	}
}
