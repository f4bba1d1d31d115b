using System;
using AppKit;
using Foundation;

namespace DortaRa
{
	public static class IOHelper
	{
		public const string SysPrefBundleId = "com.apple.systempreferences";

		/// <summary>
		/// Opens the accessibility pane of System Preferences.
		/// </summary>
		public static void ShowAxPrefPage()
			=> NSWorkspace.SharedWorkspace.OpenUrl(new Uri("x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility"));

		/// <summary>
		/// Starts the app again and ends this instance.
		/// </summary>
		public static void Relaunch()
		{
			NSWorkspace.SharedWorkspace.LaunchApplication(NSBundle.MainBundle.BundlePath);
			NSApplication.SharedApplication.Terminate(null);
		}
	}
}
