// Stand-in for Xamarin.Mac's AppKit: plain controls that hold their values and draw nothing, the
// status bar, windows loaded as their nibs would, the workspace, alerts. What a person would see
// outside the app (a URL or file opened, an alert, the app terminating) is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching(NSNotification notification) { }
	}

	public enum NSApplicationActivationPolicy { Regular, Accessory }

	public class NSApplication : NSObject
	{
		public static NSApplication SharedApplication { get; } = new NSApplication();
		public NSApplicationActivationPolicy ActivationPolicy { get; set; }

		public static void Init() { }
		public static void Main(string[] args) => Host.Run();

		public void Terminate(NSObject? sender)
		{
			Host.Print("terminating");
			Host.Loop.Stop();
		}
	}

	public interface INSMenuDelegate
	{
		void MenuWillHighlightItem(NSMenu menu, NSMenuItem item);
	}

	public class NSMenu : NSObject { public INSMenuDelegate? Delegate { get; set; } }
	public class NSMenuItem : NSObject { public string Title { get; set; } = ""; }

	public enum NSCellStateValue { Off, On }

	public class NSView : NSObject { }

	public class NSControl : NSView
	{
		public event EventHandler? Activated;
		public Selector? Action { get; set; }
		public NSObject? Target { get; set; }

		/// <summary>Sends Activated, then the control's action to its target.</summary>
		internal void Press()
		{
			Activated?.Invoke(this, EventArgs.Empty);
			if (Action != null && Target != null) Host.SendAction(Target, Action.Name, this);
		}
	}

	public class NSButton : NSControl
	{
		public string Title { get; set; } = "";
		public NSCellStateValue State { get; set; }
	}

	public class NSSlider : NSControl
	{
		public double DoubleValue { get; set; }
		public float FloatValue { get => (float)DoubleValue; set => DoubleValue = value; }
	}

	public class NSTextField : NSControl { public string StringValue { get; set; } = ""; }
	public class NSImageView : NSControl { }

	public class NSTextStorage : NSObject
	{
		public string Value { get; private set; } = "";
		public void SetString(NSAttributedString text) => Value = text.Value;
	}

	public class NSTextView : NSView
	{
		public NSTextStorage TextStorage { get; } = new NSTextStorage();
		public bool DrawsBackground { get; set; }
	}

	public class NSStackView : NSView
	{
		public List<NSView> ArrangedSubviews { get; } = new List<NSView>();
		public void AddArrangedSubview(NSView view) => ArrangedSubviews.Add(view);
	}

	public class NSImage : NSObject
	{
		public string Name { get; private set; } = "";
		public CGSize Size { get; set; }
		public bool Template { get; set; }

		/// <summary>The image Resources/name.png of the bundle, or null.</summary>
		public static NSImage? ImageNamed(string name)
			=> File.Exists(Path.Combine(NSBundle.MainBundle.ResourcePath, name + ".png")) ? new NSImage { Name = name } : null;
	}

	public enum NSStatusItemLength { Variable = -1 }

	public class NSStatusBar : NSObject
	{
		public static NSStatusBar SystemStatusBar { get; } = new NSStatusBar();
		public NSStatusItem CreateStatusItem(NSStatusItemLength length) => Host.StatusItem = new NSStatusItem();
	}

	public class NSStatusItem : NSObject
	{
		public NSImage? Image { get; set; }
		public NSImage? AlternateImage { get; set; }
		public bool HighlightMode { get; set; }
		public NSMenu? Menu { get; set; }
		public bool Visible { get; set; } = true;
	}

	public class NSWindow : NSObject
	{
		public NSWindowController? WindowController { get; set; }
		public void OrderOut(NSObject? sender) => Host.Windows.Remove(this);
		public void OrderBack(NSObject? sender) { }
		public void BecomeKeyWindow() { }
	}

	public class NSViewController : NSObject
	{
		public virtual void ViewDidLoad() { }
		public virtual NSObject? RepresentedObject { get; set; }
	}

	public class NSWindowController : NSObject
	{
		public string Identifier { get; internal set; } = "";
		public NSViewController? ContentViewController { get; internal set; }

		public void ShowWindow(NSObject? sender)
		{
			if (!Host.Windows.Contains(this)) Host.Windows.Add(this);
			Host.Print($"window {Identifier} shown ({ContentViewController?.GetType().Name})");
		}
	}

	/// <summary>Reads Resources/(name).storyboard: a window controller and the view controller its content segue names.</summary>
	public class NSStoryboard : NSObject
	{
		XDocument _doc = null!;

		public static NSStoryboard FromName(string name, NSBundle bundle)
			=> new NSStoryboard { _doc = XDocument.Load(Path.Combine(bundle.ResourcePath, name + ".storyboard")) };

		public NSObject InstantiateControllerWithIdentifier(string identifier)
		{
			var all = _doc.Descendants().ToList();
			var scene = all.First(e => (string?)e.Attribute("storyboardIdentifier") == identifier);
			var content = scene.Descendants("segue").Select(s => (string?)s.Attribute("destination"))
				.Select(id => all.First(e => (string?)e.Attribute("id") == id)).FirstOrDefault();
			var controller = new NSWindowController { Identifier = identifier };
			if (content != null)
			{
				controller.ContentViewController = (NSViewController)Host.Create((string)content.Attribute("customClass")!);
				controller.ContentViewController.ViewDidLoad();
			}
			return controller;
		}
	}

	public class NSRunningApplication : NSObject
	{
		public string BundleIdentifier { get; internal set; } = "";
		public string? LocalizedName { get; internal set; }

		public static NSRunningApplication[] GetRunningApplications(string bundleId)
			=> Host.Apps.Where(a => a.BundleIdentifier == bundleId).ToArray();
	}

	public class NSWorkspaceApplicationEventArgs : EventArgs
	{
		public NSRunningApplication Application { get; internal set; } = null!;
	}

	public class NSWorkspace : NSObject
	{
		public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

		/// <summary>
		/// Always answers true after printing, where AppKit returns false when nothing could open
		/// the URL; the same holds for OpenFile and LaunchApplication below.
		/// </summary>
		public bool OpenUrl(Uri url) { Host.Print($"open url: {url}"); return true; }
		public bool OpenFile(string path) { Host.Print($"open file: {path}"); return true; }
		public bool LaunchApplication(string path) { Host.Print($"launch application: {path}"); return true; }

		public static class Notifications
		{
			public static NSObject ObserveDidActivateApplication(EventHandler<NSWorkspaceApplicationEventArgs> handler)
			{
				Host.Activated += handler;
				return new NSObject();
			}
		}
	}

	public class NSAlert : NSObject
	{
		public string MessageText { get; set; } = "";
		public string InformativeText { get; set; } = "";

		public static NSAlert WithMessage(string message, string defaultButton, string? alternateButton, string? otherButton, string full)
			=> new NSAlert { MessageText = message, InformativeText = full };

		/// <summary>
		/// Always answers 1 at once after printing; a real modal alert waits for a button and
		/// answers which one was pressed.
		/// </summary>
		public nint RunModal()
		{
			Host.Print($"alert: {MessageText}: {InformativeText}");
			return 1;
		}
	}
}
