/*
 * Starts the Cocoa app and runs a status-bar keyboard sound player. On launch it ensures a
 * settings file exists, loads every sound scheme off the main thread, reads or resets the
 * preferences, and then wires the menu controls to the model. Two keyboard event taps play a
 * scheme sound for each key; the HID tap turns the session tap off whenever it finds a sound, and
 * a 200 ms timer keeps both taps enabled and drives auto pitch. The active application, tracked
 * through workspace notifications, feeds the auto-pitch timer and a combined stream that picks the
 * status icon. InitPrefs must run before loadPrefs, which must run before Save is assigned.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Diagnostics;
using Foundation;
using Newtonsoft.Json;
using AppKit;
using ObjCRuntime;
using System.Collections.Immutable;
using CoreFoundation;
using DortaRa.CocoaEx;
using DortaRa.RxEx;
using DortaRa.I18N;
using DortaRa.RxEx.JsonNet;
using ServiceManagement;

namespace DortaRa.TickeysMac
{
	static class MainClass
	{
		/// <summary>
		/// NSApplication.Init must come before NSApplication.Main, which runs the event loop.
		/// </summary>
		static void Main (string [] args)
		{
			NSApplication.Init ();
			NSApplication.Main (args);
		}
	}

	[Register("AppDelegate")]
	public partial class AppDelegate : NSApplicationDelegate, INSMenuDelegate
	{
		[Outlet] NSMenu statusMenu { get; set; }
		[Outlet] NSMenuItem schemes { get; set; }
		[Outlet] NSStackView schemeList { get; set; }
		[Outlet] NSSlider gain { get; set; }
		[Outlet] NSSlider pitch { get; set; }
		[Outlet] NSMenuItem quit { get; set; }
		[Outlet] NSMenuItem options { get; set; }
		[Outlet] NSTextField version { get; set; }
		[Outlet] NSButton donate { get; set; }
		[Outlet] NSButton website { get; set; }
		[Outlet] NSButton autoStart { get; set; }
		[Outlet] NSButton handleSimulatedKeys { get; set; }
		[Outlet] NSButton handleModifierKeys { get; set; }
		[Outlet] NSButton enableAutoPitch { get; set; }
		[Outlet] NSButton showStatusIcon { get; set; }
		[Outlet] NSMenuItem itemToggle { get; set; }
		[Outlet] NSMenuItem itemExclude { get; set; }
		[Outlet] NSTextField autoPitchTipsLabel { get; set; }
		[Outlet] NSMenuItem hotkeyTips { get; set; }

		/// <summary>
		/// Inserted into the hotkeyTips format string each time the menu opens.
		/// </summary>
		const string HOTKEY = "⌃⌥⌘";
		/// <summary>
		/// Pressing one of these keys with auto pitch on restarts the idle clock that the 200 ms
		/// timer measures.
		/// </summary>
		static readonly int[] AUTO_PITCH_RESET_KEYS = {
			//ESC
			0x35,
			//Enter and Ctrl+Enter
			0x4c, 0x24, 0x4b, 0x34,                 
			//fn+Left,Right,Up,Down
			0x7b, 0x7c, 0x7d, 0x7e,
		};

		/// <summary>
		/// Identifier passed to SMLoginItem.SetEnabled whenever AutoStart changes after launch.
		/// </summary>
		private static CFString LOGIN_ITEM_ID = new CFString("com.dortara.TickeysLoginItemHelper");

		CGEventTap hidTap;
		CGEventTap sessionTap;
		RxProp<NSRunningApplication> activeApp;

		NSStatusItem statusItem;
		bool _showingMenu;
		/// <summary>
		/// Holds DateTime's default until a reset key is pressed, so the timer sees far more than
		/// 20 seconds of idleness from its first tick.
		/// </summary>
		DateTime _lastKeyTime;

		bool isFirstRun;
		NSUrl appDataPath;
		string prefsPath;

		TickeysModel model;
		LangDict lang;

		/// <summary>
		/// Reads and writes the prefs file; the converters let it handle the RxProp and RxList
		/// members of Prefs.
		/// </summary>
		public static JsonSerializer Serializer = new JsonSerializer { Converters = { new RxPropConverter (), new RxListConverter () } };

		IDisposable _observeStatusItemVisible;

		/// <summary>
		/// Action of each scheme button built in InitUI; it must match the selectScheme: export.
		/// </summary>
		static Selector SEL_SELECT_SCHEME = new Selector ("selectScheme:");

		void INSMenuDelegate.MenuWillHighlightItem (NSMenu menu, NSMenuItem item)
		{
		}

		[Export ("menuWillOpen:")]
		void MenuWillOpen (NSMenu menu)
		{
			_showingMenu = true;
			// Rebuilt on every opening so the title uses the loaded language.
			hotkeyTips.Title = String.Format (lang ["hotkeyTips"], HOTKEY);
			enableAutoPitch.State = model.EnableAutoPitch.Value ? NSCellStateValue.On : NSCellStateValue.Off;

			if (activeApp?.Value != null) {
				// A whitelisted app gets the excludeApp text and any other app gets includeApp;
				// with no active app yet, the title is left as it was.
				itemExclude.Title = String.Format (lang [model.WhiteList.Contains (activeApp.Value.BundleIdentifier) ? "excludeApp" : "includeApp"], 
					quote (activeApp.Value.LocalizedName ?? "Unknown App"));
			}
		}

		[Export ("menuDidClose:")]
		void MenuDidClose (NSMenu menu)
		{
			_showingMenu = false;
		}

		private void showMenu()
		{
		}

		async public override void DidFinishLaunching (NSNotification notification)
		{
			// Sets prefsPath and isFirstRun, which loadPrefs reads, so it has to come first.
			InitPrefs ();

			model = new TickeysModel ();

			// Decodes every scheme on a pool thread; launch resumes only once all are cached, so
			// the scheme buttons and the first key sounds find them loaded.
			await Task.Factory.StartNew (loadSound);

			loadPrefs ();
			// Assigned after loading, so neither the defaults nor a freshly deserialized Prefs
			// writes the file through Save; from here on, each setting change rewrites it.
			model.Prefs.Save = savePrefs;
			loadLang ();
			InitUI ();

			statusMenu.Delegate = this;
			statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(NSStatusItemLength.Variable);
			var icon = NSImage.ImageNamed("StatusBarIcon");
			// The copy marked as a template is the normal image, and the colored original is shown
			// while the item is highlighted.
			icon.Size = new CoreGraphics.CGSize(14, 14);
			var template = (NSImage)icon.Copy();
			template.Template = true;
			statusItem.Image = template;
			statusItem.HighlightMode = true;
			statusItem.AlternateImage = icon;
			statusItem.Menu = statusMenu;

			// Keeps the subscription that shows or hides the status item as ShowStatusIcon
			// changes.
			_observeStatusItemVisible = model.ShowStatusIcon.Subscribe(v => {
				statusItem.Visible = v;
			});

			// Disposes or completes whatever an earlier run of this method left behind; on the
			// first run all three are null.
			hidTap?.Dispose ();
			sessionTap?.Dispose ();
			activeApp?.OnCompleted();
			activeApp = new RxProp<NSRunningApplication> ();

			hidTap = CGEventTap.Create (CGEventTapLocation.HID, CGEventTapOptions.Default, new CGEventType[] { CGEventType.FlagsChanged, CGEventType.KeyDown, CGEventType.KeyUp, });
			hidTap.Tapped += (o, args) => {
				var e = args.Event;

				// Null when the selected scheme has no sounds.
				var s = Sound.FromSysKeyCode ((int)e.GetIntegerValueField(CGEventField.kCGKeyboardEventKeycode));
				
				var shouldReplay = false;
				if (s != null){
					s.RePlay ();
					shouldReplay = true;
				}
				
				//如果hid事件已经捕获，那么session的事件就不必再重复播放声音
				sessionTap.Enabled = !shouldReplay;
			};
			hidTap.Enabled = true;

			/*
				SessionTap 用来处理app开始前的声音播放， hidTap start后 sessionTap会stop，防止重复播放声音
			*/ 
			sessionTap = CGEventTap.Create (CGEventTapLocation.Session, CGEventTapOptions.Default, new CGEventType[] { CGEventType.KeyDown, CGEventType.KeyUp, CGEventType.FlagsChanged });
			sessionTap.Tapped += (o, args) => {
				// True only for KeyDown; KeyUp and FlagsChanged events count as not down.
				var keyIsDown = args.Event.Type == CGEventType.KeyDown;
				var rawCode = (ushort)args.Event.GetIntegerValueField(CGEventField.kCGKeyboardEventKeycode);
				Sound s = null;

				// Skip simulated keys when not wanted (a source state ID other than 1, the HID
				// system state of hardware events, means a synthesized event), modifiers when not
				// wanted, and every key while the HID tap is live with a callback.
				if(!model.HandleSimulatedKeys.Value && args.Event.GetIntegerValueField(CGEventField.kCGEventSourceStateID) != 1 ||
					!model.HandleModifierKeys.Value && CGKeyCode.IsModifierKey(rawCode) ||
					hidTap.Enabled && hidTap.HasCallback())
					return; //is simulated keypress or hidTap is supported for this kc

				// Caps Lock and Shift play on every event, Command, Control and Option only when
				// keyIsDown is true, and Function never; other keys play only on key down.
				if (CGKeyCode.IsModifierKey (rawCode)) {
					switch (rawCode) {
					case (ushort)KeyCode.kVK_CapsLock:
						//caps是双向事件，特判
						s = Sound.FromSysKeyCode(rawCode);
						break;
					case (ushort)KeyCode.kVK_Function:
						break;
					case (ushort)KeyCode.kVK_Command: case (ushort)KeyCode.kVK_RightCommand:
					case (ushort)KeyCode.kVK_Control: case (ushort)KeyCode.kVK_RightControl:
					case (ushort)KeyCode.kVK_Option: case (ushort)KeyCode.kVK_RightOption:
						s = keyIsDown ? Sound.FromSysKeyCode (rawCode) : null;
						break;
					case (ushort)KeyCode.kVK_Shift: case (ushort)KeyCode.kVK_RightShift:
						//特判：Shift键若是Input Method的开关，此时不会触发HidTap,所以需要播放声音
						s = Sound.FromSysKeyCode (rawCode);
						break;
					}
				}
				else {
					s = keyIsDown ? Sound.FromSysKeyCode (rawCode) : null;
				}

				// A key pressed with Command held stays silent.
				if (s != null && !args.Event.Flags.HasFlag(CGEventFlags.Command)){
					MacExceptions.SafeInvoke(() =>
					{
						s.RePlay();
					});
				}

				// Restarts the idle clock the timer measures and calls ReEmit on the active app
				// property.
				if (model.EnableAutoPitch.Value && keyIsDown && AUTO_PITCH_RESET_KEYS.Contains(rawCode)) {
					// auto pitch
					_lastKeyTime = DateTime.Now;
					activeApp?.ReEmit ();
				}

			};
			sessionTap.Enabled = true;

			NSWorkspace.Notifications.ObserveDidActivateApplication ((o, e) => {
				var app = e.Application;
				//skip ourselves
				
				if (app.BundleIdentifier == "com.dortara.osx.Tickeys") return;

				// Each activation of another app becomes the active app, which feeds both the
				// timer's whitelist check and the icon stream.
				this.bindActiveApp (app);
			});

			// Runs every 200 ms; it re-enables the taps, and with auto pitch off does nothing more.
			NSTimer.CreateRepeatingScheduledTimer (TimeSpan.FromMilliseconds (200), delegate(NSTimer obj) {
				//dunno why, tap.Enabled will become false after a few hours
				sessionTap.Enabled = true;
				hidTap.Enabled = true;

				if (!model.EnableAutoPitch.Value) return;

				if (activeApp?.Value == null) {
					return;
				}

				// Example with auto pitch on and a whitelisted app at PitchCent -300: 15 s idle
				// gives step 2 and -298, 25 s idle gives step 100 and -200, and any rise past 0 is
				// capped at 0; a non-whitelisted app instead drops 200 cents on every tick.
				var diff = DateTime.Now - _lastKeyTime;
				var cur = Sound.PitchCent;

				
				// Nothing changes within 10 s of the last reset key.
				if (diff > TimeSpan.FromSeconds (10))
				{
					var whiteAppActive = model.WhiteList.Contains (activeApp.Value.BundleIdentifier); //自动检测当前活动，万一observable的Emit错过

					// Copies the gain slider into the queued sources on each tick past the idle
					// limit.
					Sound.DeviceGain = this.gain.FloatValue;

					// The slider pitch is written first, but the final assignment below is built
					// from cur, read before it, so it replaces the slider value on the same tick.
					if (whiteAppActive)
						Sound.PitchCent = (int)(pitch.FloatValue * 100);

					var step = diff.TotalSeconds >= 20 ? 100 : 2;
					var newPitch = whiteAppActive
						? cur + step
						: cur - 200;

					if (newPitch > 0 && whiteAppActive)
						newPitch = 0;

					Sound.PitchCent = newPitch;
				}
			});


			// Recomputes whether sounds apply whenever Enabled, either list or the active app
			// changes; StartWith gives each list an initial value so the combination can emit
			// before any list is edited.
			Observable.CombineLatest(
				model.Enabled.AsObservable(),
				model.WhiteList.O.StartWith(default(ListChange<string>)),
				model.BlackList.O.StartWith(default(ListChange<string>)),
				activeApp == null ? Observable.Return((NSRunningApplication)null) : activeApp.AsObservable(),
				(enabled, _, __, active) => {
					// When enabled, a whitelisted app always counts as included, an app on neither
					// list counts as included too, and a null active app counts as excluded.
					if (!enabled) return false;

					if (active == null) return false;

					var excluded = model.BlackList.Contains(active.BundleIdentifier);
					var whited = model.WhiteList.Contains(active.BundleIdentifier);

					if (whited) return true;

					return !excluded;
				})
			.Subscribe(nv => {
				Debug.WriteLine("Active changed: " + nv);

				// Image updates are marshalled to the main thread.
				this.InvokeOnMainThread (delegate {
					statusItem.Image = nv
						? NSImage.ImageNamed ("StatusBarIcon")
						: NSImage.ImageNamed ("StatusBarIcon_bw");
					statusItem.Image.Size = new CoreGraphics.CGSize(14,14);
					statusItem.Image.Template = true;
				});

				// Every emission of the combined state resets the pitch to 0.
				Sound.PitchCent = 0;
			});

		}


		static string quote (string s) => $"“{s}”";

		/// <summary>
		/// Loads every built-in scheme's sounds, so choosing one plays at once.
		/// </summary>
		void loadSound ()
		{
			// Get caches each scheme, so this loop only fills the cache.
			foreach (var name in Scheme.sNames) Scheme.Get (name);
		}

		void bindActiveApp (NSRunningApplication app)
		{
			activeApp.Value = app;
		}

		void loadLang ()
		{
			// Candidate languages are the bundle's json resource names with the extension removed
			// case-insensitively, so en.json or EN.JSON gives en; when none match, the invariant
			// culture fills both tuple entries.
			var langs = CultureInfo.CurrentCulture.GetSupportedLangs(
				NSBundle.MainBundle
					.PathsForResources("json")
					.Select(n => Regex.Replace(Path.GetFileName(n), @"(?i)(.*)\.json", "$1"))
			);

			if (langs.Count == 0) langs.Add (new Tuple<CultureInfo, CultureInfo> (CultureInfo.InvariantCulture, CultureInfo.InvariantCulture));

			LangDict.Serializer.Error += (o, e) => {
				//  after a long period of googling and trying and failing many times, i didnt know why it always throws this error
				// so just ignore it, works like a charm
			};
			lang = LangDict.Load (langs);
		}

		void InitPrefs ()
		{
			// Marks a first run only when the settings file is absent, creating its folder and an
			// empty file.
			Action createIfNotExists = delegate {
				var f = new FileInfo (prefsPath);
				if (f.Exists) return;

				isFirstRun = true;

				if (!f.Directory.Exists) f.Directory.Create ();
				if (!f.Exists) f.Create ().Close ();
			};



			var appLibDir = NSFileManager.DefaultManager.GetUrls (NSSearchPathDirectory.ApplicationSupportDirectory, NSSearchPathDomain.User);
			// Throws rather than going on without a place to keep the prefs.
			if (appLibDir == null || appLibDir.Length == 0) throw new Exception ("Unexpected Error: Application Support Directory could not be found.");

			appDataPath = appLibDir [0];
			var bundleId = NSBundle.MainBundle.InfoDictionary ["CFBundleIdentifier"].ToString();
			// With bundle identifier a.b, the file is <Application
			// Support>/.Preferences/a.b.settings.
			var partialPath = ".Preferences/" + bundleId + ".settings";

			prefsPath = appDataPath.Path + "/" + partialPath;

			createIfNotExists ();
		}

		void savePrefs ()
		{
			try {
				// append false truncates, so each save replaces the whole file; a failure is shown
				// in a modal alert instead of being thrown.
				using (var fs = new StreamWriter(prefsPath, append: false)) {
					Serializer.Serialize (fs, model.Prefs);
				}
			}
			catch (Exception e) {
				NSAlert.WithMessage ("Error", "OK", null, null, string.Format ("Error occured while saving prefs to {0}.\n Exception: {1}", prefsPath, e.ToString ())).RunModal ();
			}
		}



		void loadPrefs ()
		{
			// A first run writes the defaults at once, because Save is not attached yet; a read
			// failure instead falls back to defaults on the existing Prefs without writing.
			if (isFirstRun) {
				model.Prefs.ResetDefault ();
				savePrefs ();
			}
			else
				try {
					using (StreamReader sr = new StreamReader(prefsPath)) {
						model.Prefs = Serializer.Deserialize<Prefs> (new JsonTextReader (sr));
					}
				}
				catch {
					model.Prefs.ResetDefault ();
				}
		}

		void bindCheckBox(NSButton btn, RxProp<bool> prop)
		{
			// Model changes set the checkbox and clicks write back, keeping the two sides in step.
			prop.Subscribe (v => btn.State = v ? NSCellStateValue.On : NSCellStateValue.Off);
			btn.Activated += (o, e) => {
				prop.Value = btn.State == NSCellStateValue.On;
			};
		}

		
		void InitUI ()
		{
			this.bindCheckBox(this.autoStart, this.model.AutoStart);
			this.bindCheckBox(this.handleSimulatedKeys, this.model.HandleSimulatedKeys);
			this.bindCheckBox(this.handleModifierKeys, this.model.HandleModifierKeys);
			this.bindCheckBox(this.showStatusIcon, this.model.ShowStatusIcon);

			// The sliders take the model values once; after that, only their own actions write to
			// the model.
			this.gain.FloatValue = model.Gain.Value;
			this.pitch.FloatValue = model.Pitch.Value;

			gain.Activated += (o, e) => {
				this.setGain(gain.FloatValue);
			};

			pitch.Activated += (o, e) => {
				this.setPitch (pitch.FloatValue);
			};

			// One button per scheme, titled with its display name, which selectScheme uses to find
			// the scheme again.
			foreach (var name in Scheme.sNames)
				schemeList.AddArrangedSubview (new NSButton { Title = Scheme.Get (name).display_name, Action = SEL_SELECT_SCHEME, Target = this });

			// Skip(1) drops the value present at subscription, so launch leaves the login item
			// alone and only later changes register or unregister the helper.
			model.AutoStart.Skip (1).Subscribe (v => SMLoginItem.SetEnabled (LOGIN_ITEM_ID, v));
		}

		[Action("selectScheme:")]
		void selectScheme(NSButton sender)
		{
			// Waits one 200 ms tick, then, back on the main thread, looks up the scheme whose
			// display name matches the clicked button's title; none matching changes nothing.
			Observable.Interval (TimeSpan.FromMilliseconds (200))
				.Take (1)
				.ObserveOn (System.Threading.SynchronizationContext.Current)
				.Select (_ => Scheme.sNames.FirstOrDefault (n => Scheme.Get (n).display_name == sender.Title))
				.Where (newScheme => newScheme != null)
				.Subscribe (newScheme => {
					// Duplicate display names resolve to the first match in sNames order.
					this.model.Scheme.Value = newScheme;
				});
		}

        #region sub-menu actions

        void setGain(float v)
        {
            model.Gain.Value = v;
        }

        void setPitch(float v)
        {
            // Lowering the pitch below the stored value raises a negative PitchCent in steps of 2
            // until it is no longer negative: -5 becomes 1 and -6 becomes 0.
            while (Sound.PitchCent < 0 && v < model.Pitch.Value)
            {
                Sound.PitchCent += 2;
            }

            model.Pitch.Value = v;
        }

        void setScheme(string v)
        {
            model.Scheme.Value = v;
        }

        void setAutoStart(bool v)
        {
            model.AutoStart.Value = v;
        }

        void setHandleSimulatedKeys(bool v)
        {
            model.HandleSimulatedKeys.Value = v;
        }

        void setHandleModifierKeys(bool v)
        {
            model.HandleModifierKeys.Value = v;
        }

        void setShowStatusIcon(bool v)
        {
            model.ShowStatusIcon.Value = v;
        }
        #endregion
    }


    public static class R
    {
        #region product page
        public static String PRODUCT_PAGE = @"https://tickeys.example/mac";
        #endregion

        #region donate page
        public static String DONATE_PAGE = @"https://tickeys.example/mac";
        #endregion
    }
}
