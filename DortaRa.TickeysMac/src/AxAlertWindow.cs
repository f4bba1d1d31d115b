/*
 * Drives the accessibility-permission prompt from AxChecking results. AwakeFromNib fills the
 * labels, lets the preferences link open the system page, shows the main window on a grant, and
 * schedules a one-shot relaunch check. The button actions open preferences and poll for it to
 * close, quit the app, or relaunch on a grant.
 */
using System;

using Foundation;
using AppKit;
using DortaRa;
using DortaRa.I18N;
using System.Diagnostics;
using DortaRa.RxEx;
using System.Reactive.Linq;

namespace DortaRa.TickeysMac
{
	[Register ("AxAlertWindow")]
	public partial class AxAlertWindow : NSWindow
	{
		public ResultType Result { get; private set; }

		static AxAlertWindow(){ }

		[LangDict.Keys]static partial class Tr{}


		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			tips.StringValue = Tr.RestartMeToComeIntoEffect;

			Messages.Into("",null).Subscribe (msg => message.StringValue = msg);


			var clk = Observable.FromEventPattern(h=> linkToPref.Activated += h, h => linkToPref.Activated -= h);
			var src = AxChecking.Select (res => res == ResultType.Granted);
			// Switch keeps only the src subscription made by the latest click, so repeated clicks
			// don't stack up; every value src then emits, granted or not, opens the preferences
			// page.
			clk.Select (_ => src).Switch ().Do (_ => IOHelper.ShowAxPrefPage ()).Subscribe ();
			// A grant brings up the main window only under the regular (Dock-visible) activation
			// policy; the storyboard controller is created once and reused.
			src.Where (granted => granted && NSApplication.SharedApplication.ActivationPolicy == NSApplicationActivationPolicy.Regular)
			   .Subscribe (_ => {
					if (WindowController == null) {
						var storyboard = NSStoryboard.FromName ("Main", NSBundle.MainBundle);
						WindowController = storyboard.InstantiateControllerWithIdentifier ("MainWindow") as NSWindowController;

						WindowController.ShowWindow (this);
						BecomeKeyWindow ();
					} else
						WindowController.ShowWindow (this);
			});

			// Non-repeating: two seconds after loading, this subscribes to AxChecking and
			// relaunches whenever it reports Granted.
			NSTimer.CreateScheduledTimer (TimeSpan.FromSeconds (2), timer => {
				AxChecking.Subscribe (res => {
					if (res == ResultType.Granted) {
						IOHelper.Relaunch ();
					}
				});
			});

		}




		NSTimer sysPrefPolling;

		[Action ("showAxPrefPage:")]
		void showAxPrefPage(NSObject sender){
			IOHelper.ShowAxPrefPage ();
			var willQuit = new Stopwatch ();
			// Polls every 0.2 s, in place of the polling of an earlier click. While System
			// Preferences is running the stopwatch stays reset; once it has been closed for more
			// than 2 s, the app relaunches.
			sysPrefPolling?.Invalidate ();
			sysPrefPolling = NSTimer.CreateRepeatingScheduledTimer (0.2, timer => {
				if(NSRunningApplication.GetRunningApplications(IOHelper.SysPrefBundleId).Length >= 1){
					willQuit.Reset ();
					return;
				}

				if (!willQuit.IsRunning)
					willQuit.Start ();
				else if (willQuit.Elapsed.TotalSeconds > 2) {
					IOHelper.Relaunch ();
				}
			});

		}

		[Action ("quit:")]
		void quit(NSObject sender){
			NSApplication.SharedApplication.Terminate (null);
		}

		[Action ("ok:")]
		void ok(NSObject sender){
			AxChecking.Subscribe (res=>{
				if (res == ResultType.Granted) {
					IOHelper.Relaunch ();
					OrderBack (null);
				}
			});
		}
	}
}
