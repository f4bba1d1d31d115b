using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;
using static DortaRa.Tests.App;

namespace DortaRa.Tests
{
	public class StartTests
	{
		[Fact]
		public void TheFirstStartWritesTheDefaultsAndTheNextReadsThem()
		{
			var home = NewHome();
			var output = Run(home, "show");
			// Compared as one string, so adding a setting, reordering properties or writing floats
			// differently (0.0, not 0) fails here.
			Assert.Equal("{\"Enabled\":true,\"AutoStart\":false,\"Gain\":0.25,\"Pitch\":0.0,\"Scheme\":\"mechanical.schemes\",\"HandleSimulatedKeys\":false," +
				"\"HandleModifierKeys\":false,\"ShowStatusIcon\":true,\"EnableAutoPitch\":true,\"WhiteList\":[],\"BlackList\":[]}", File.ReadAllText(Settings(home)));
			// No app has activated yet in this run, and that gives the _bw icon.
			Assert.Contains("status item: StatusBarIcon_bw, visible", output);
			Assert.Contains("showStatusIcon: \"\" On", output);
			Assert.Contains("terminating", output);
			Assert.DoesNotContain("Exception", output);

			// The second Run reads the edited file, so settings come from disk and not from the
			// first run.
			File.WriteAllText(Settings(home), File.ReadAllText(Settings(home)).Replace("\"AutoStart\":false", "\"AutoStart\":true"));
			Assert.Contains("autoStart: \"\" On", Run(home, "show"));
		}
	}

	public class SoundTests
	{
		/// <summary>
		/// Measures from just before the lines to 400 ms after them. Host.Run clears Apps on each
		/// start, so the active app does not carry over between calls, though saved settings in
		/// home do.
		/// </summary>
		static (double Rms, double Freq) Key(string home, params string[] lines)
		{
			long mark = 0;
			var heard = (0.0, 0.0);
			Run(home, new object[] { (Action)(() => mark = Mark()) }.Concat(lines).Concat(new object[] { "wait 400", (Action)(() => heard = Since(mark)) }).ToArray());
			return heard;
		}

		/// <summary>
		/// Within 10% either way: 440 accepts 396 to 484.
		/// </summary>
		static void Hears(double freq, (double Rms, double Freq) heard) => Assert.InRange(heard.Freq, freq * 0.9, freq * 1.1);
		/// <summary>
		/// An rms under 0.001 counts as silence.
		/// </summary>
		static void Silent((double Rms, double Freq) heard) => Assert.True(heard.Rms < 0.001, $"rms {heard.Rms}");

		[Fact]
		public void EachKeyPlaysTheSchemesFileAndReturnItsOwn()
		{
			var home = NewHome();
			Hears(440, Key(home, "key 0"));
			Hears(494, Key(home, "key 1"));
			Hears(220, Key(home, "key 36"));
		}

		[Fact]
		public void TheSessionTapSkipsSimulatedModifierAndCommandKeysUnlessAsked()
		{
			var home = NewHome();
			Silent(Key(home, "key 0 simulated"));
			Silent(Key(home, "key 0 cmd"));
			Silent(Key(home, "key 0x38"));
			Hears(440, Key(home, "click handleSimulatedKeys", "key 0 simulated"));
			// With up, Key posts one event; for a modifier it is a FlagsChanged either way.
			Hears(554, Key(home, "click handleModifierKeys", "key 0x38 up"));
			// handleModifierKeys is still on here, because the click above was saved in the same
			// home.
			Hears(440, Key(home, "key 0x39 up"));
			Silent(Key(home, "key 0x37"));
		}

		[Fact]
		public void ClickingASchemeMakesKeysPlayItsFiles()
		{
			var home = NewHome();
			// The 800 ms wait separates the scheme switch from the key.
			Hears(880, Key(home, "click Typewriter", "wait 800", "key 0"));
			// A new Run still plays Typewriter's file, so the chosen scheme was saved.
			Hears(330, Key(home, "key 36"));
		}

		[Fact]
		public void TheGainSliderChangesTheNextKeyAndBothSlidersAreKept()
		{
			var home = NewHome();
			var loud = Key(home, "key 0");
			var quiet = Key(home, "slide gain 0.05", "slide pitch -3", "key 0");
			// Gain 0.05 against the default 0.25 is a ratio of 0.2, checked as 0.1 to 0.3; the
			// pitch change should not move the rms that far.
			Assert.InRange(quiet.Rms, loud.Rms * 0.1, loud.Rms * 0.3);
			var output = Run(home, "show");
			// FloatValue is printed in the invariant culture, so -3 shows as "-3".
			Assert.Contains("gain: 0.05", output);
			Assert.Contains("pitch: -3", output);
		}

		[Fact]
		public void TheModelPlaysTheSelectedSchemeOnKeyDown()
		{
			var home = NewHome();
			Directory.CreateDirectory(Path.Combine(home, "Library", "Preferences"));
			// The file name must match CFBundleIdentifier in Info.plist, because NSUserDefaults
			// builds its path from it.
			File.WriteAllText(Path.Combine(home, "Library", "Preferences", "com.dortara.osx.Tickeys.defaults"), "selectedScheme\t5\n");
			// Set before the model is built, since NSUserDefaults fixes its path when it is
			// constructed.
			Environment.SetEnvironmentVariable("HOME", home);
			var mark = Mark();
			new TickeysMac.TickeysModel().OnKeyDown(0, true);
			System.Threading.Thread.Sleep(400);
			Hears(440, Since(mark));
		}

		[Fact]
		public void WithTrustTheHidTapPlaysEveryKey()
		{
			// The variable is process-wide; it is cleared in finally so later tests see it unset.
			Environment.SetEnvironmentVariable("STUB_AX_TRUSTED", "1");
			// No click on handleModifierKeys here, yet the modifier is heard.
			try { Hears(554, Key(NewHome(), "key 0x38")); }
			finally { Environment.SetEnvironmentVariable("STUB_AX_TRUSTED", null); }
		}
	}

	public class MenuTests
	{
		[Fact]
		public void TheMenuNamesTheActiveApp()
		{
			// Tickeys activating itself last must not replace the app the menu names.
			var output = Run(NewHome(), "app com.example.editor Editor", "app com.dortara.osx.Tickeys Tickeys", "menu", "show");
			Assert.Contains("itemExclude: \"Include “Editor”\"", output);
			Assert.Contains("hotkeyTips: \"Hotkey: ⌃⌥⌘\"", output);
			Assert.Contains("enableAutoPitch: \"\" On", output);
		}

		[Fact]
		public void TheStatusIconFollowsTheListsForTheActiveApp()
		{
			var home = NewHome();
			Assert.Contains("status item: StatusBarIcon, visible", Run(home, "app com.example.editor Editor", "show"));
			var defaults = File.ReadAllText(Settings(home));
			File.WriteAllText(Settings(home), defaults.Replace("\"BlackList\":[]", "\"BlackList\":[\"com.example.editor\"]"));
			Assert.Contains("status item: StatusBarIcon_bw", Run(home, "app com.example.editor Editor", "show"));
			// The black list still holds the editor; the white list entry wins over it.
			File.WriteAllText(Settings(home), File.ReadAllText(Settings(home)).Replace("\"WhiteList\":[]", "\"WhiteList\":[\"com.example.editor\"]"));
			var output = Run(home, "app com.example.editor Editor", "menu", "show");
			Assert.Contains("status item: StatusBarIcon,", output);
			Assert.Contains("itemExclude: \"Exclude “Editor”\"", output);
		}

		[Fact]
		public void OptionsAreWrittenWhenClickedAndComeBack()
		{
			var home = NewHome();
			var output = Run(home, "click showStatusIcon", "click autoStart", "click handleModifierKeys", "show");
			Assert.Contains("status item: StatusBarIcon_bw, hidden", output);
			// Printed when the autoStart click registers the login item helper.
			Assert.Contains("login item com.dortara.TickeysLoginItemHelper: on", output);
			Assert.Contains("\"AutoStart\":true", File.ReadAllText(Settings(home)));
			output = Run(home, "show");
			Assert.Contains("showStatusIcon: \"\" Off", output);
			Assert.Contains("autoStart: \"\" On", output);
			Assert.Contains("handleModifierKeys: \"\" On", output);
			Assert.Contains("status item: StatusBarIcon_bw, hidden", output);
		}

		[Fact]
		public void AutoPitchLowersAnAppNotIncludedUntilAResetKey()
		{
			var home = NewHome();
			var (before, lowered, reset) = (0L, (0.0, 0.0), (0.0, 0.0));
			// Key 0 normally plays 440 Hz.
			Run(home, "app com.example.editor Editor", "wait 1000", (Action)(() => before = Mark()), "key 0", "wait 300", (Action)(() => lowered = Since(before)),
				"key 36", "wait 300", (Action)(() => before = Mark()), "key 0", "wait 300", (Action)(() => reset = Since(before)));
			// 100 to 400 means lowered; 400 to 480 means back within about 10% of 440.
			Assert.InRange(lowered.Item2, 100, 400);
			Assert.InRange(reset.Item2, 400, 480);
		}
	}

	public class WindowTests
	{
		[Fact]
		public void TheAccessibilityWindowShowsItsTextsAndOpensThePane()
		{
			// The last show is never handled: Terminate stops the loop, and ReadLines checks
			// Running before each line.
			var output = Run(NewHome(), "window AxAlertWindow", "show", "click linkToPref", "action quit:", "show");
			Assert.Contains("tips: \"Restart Tickeys for the change to take effect.\"", output);
			Assert.Contains("message: \"Tickeys needs accessibility access", output);
			Assert.Contains("open url: x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility", output);
			Assert.DoesNotContain("MainWindow", output);
			// Only one "terminating": the final Terminate that ReadLines sends once input ends is
			// dropped because the loop has already stopped.
			Assert.EndsWith("terminating\n", output);
		}

		[Fact]
		public void TrustedTheMainWindowShowsAndTheAppRelaunches()
		{
			Environment.SetEnvironmentVariable("STUB_AX_TRUSTED", "1");
			try
			{
				// The 2500 ms wait covers the delay before MainWindow shows and the relaunch; the
				// regex wants those as the last two lines.
				var output = Run(NewHome(), "window AxAlertWindow", "wait 2500");
				Assert.Contains("window MainWindow shown (ViewController)", output);
				Assert.Matches("launch application: .*\nterminating\n$", output);
			}
			finally { Environment.SetEnvironmentVariable("STUB_AX_TRUSTED", null); }
		}

		[Fact]
		public void ThePreferencePageRelaunchesOnceSystemPreferencesIsClosed()
		{
			// System Preferences activating after the pane opens holds off the relaunch; the
			// second run has no such line and relaunches within 2700 ms.
			var output = Run(NewHome(), "window AxAlertWindow", "action showAxPrefPage:", "app com.apple.systempreferences System Preferences", "wait 2500", "show");
			Assert.DoesNotContain("launch application", output);
			output = Run(NewHome(), "window AxAlertWindow", "action showAxPrefPage:", "wait 2700");
			Assert.Contains("open url: x-apple.systempreferences", output);
			Assert.Contains("launch application", output);
		}

		[Fact]
		public void UpdateDownloadsTheNewestPackageAndOpensIt()
		{
			using var feed = new HttpListener { Prefixes = { "http://127.0.0.1:8089/" } };
			feed.Start();
			_ = Task.Run(() =>
			{
				while (feed.IsListening)
				{
					var context = feed.GetContext();
					var bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "stubs", context.Request.Url!.AbsolutePath.TrimStart('/')));
					context.Response.OutputStream.Write(bytes);
					context.Response.Close();
				}
			});
			var home = NewHome();
			// The 1000 ms wait lets the download finish before the other buttons are clicked.
			var output = Run(home, "window NewVersionWindow", "show", "click btnUpdate", "wait 1000", "click btnGotoProductPage", "click btnCancel", "show");
			Assert.Contains("lbVersion: \"v1.0.0\"", output);
			var package = Path.Combine(home, "Downloads", "Tickeys-1.1.0.dmg");
			Assert.Contains($"open file: {package}", output);
			Assert.StartsWith("Placeholder", File.ReadAllText(package));
			Assert.Contains("open url: http://tickeys.example/", output);
			// Only the output after the product page opens is checked, where Cancel has closed the
			// window.
			Assert.DoesNotContain("open window: NewVersionWindow", output.Substring(output.IndexOf("open url")));
		}

		[Fact]
		public void AnUnreachableFeedShowsAnAlert()
		{
			// No listener was started here, so the feed's port refuses the connection.
			Assert.Contains("alert: Error: Connection refused", Run(NewHome(), "window NewVersionWindow", "click btnUpdate", "wait 500"));
		}
	}
}
