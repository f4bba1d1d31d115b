using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Foundation;
using DortaRa.RxEx;
using OpenTK;
using OpenTK.Audio.OpenAL;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using Newtonsoft.Json;
using System.Timers;


namespace DortaRa.TickeysMac
{
	public partial class TickeysModel{
		List<Scheme> schemes;
		List<Sound> sounds;


		readonly RxProp<float> gain = new RxProp<float>(15);
		public RxProp<float> Gain { get; }


		readonly RxProp<float> pitch = new RxProp<float>(0);
		public RxProp<float> Pitch { get; }


		readonly RxProp<bool> autoPitch = new RxProp<bool>(true);
		public RxProp<bool> AutoPitch { get; }


		readonly RxProp<bool> handleModifierKeys = new RxProp<bool>(false);
		public RxProp<bool> HandleModifierKeys { get; }

		readonly RxProp<int> selectedScheme;
		public RxProp<int> SelectedScheme { get; }

		public IReadOnlyList<Scheme> Schemes { get; }

		readonly List<int> autoPitchResetKeys = new List<int>(new[]{51,117,123, 124,125,126});
		public List<int> AutoPitchResetKeys { get; }

		int cnt;

		DateTime _firstTime;
		DateTime _lastTime;


		public TickeysModel(){

			// Maps the slider value onto a log scale: 50 gives 10, 25 gives -10, 100 gives 30, so
			// each doubling adds 20. A value of 0 yields negative infinity.
			Gain = gain.Select(g => (float)(Math.Log ((double)g / 50, 2) * 20.0 + 10)).ToProperty();
			Pitch = pitch.ToProperty();
			AutoPitch = autoPitch.ToProperty();
			AutoPitchResetKeys = autoPitchResetKeys;
			HandleModifierKeys = handleModifierKeys.ToProperty ();

			schemes = JsonConvert.DeserializeObject<List<Scheme>>(NSUserDefaults.StandardUserDefaults.StringForKey("schemes") ?? "[]");
			sounds = JsonConvert.DeserializeObject<List<Sound>> (NSUserDefaults.StandardUserDefaults.StringForKey("sounds") ?? "[]");


			// Drops saved schemes and sounds whose files no longer exist on disk, so a stale entry
			// never reaches LoadIfNeeded.
			schemes.RemoveAll (s => !Directory.Exists (s.RootDir));
			sounds.RemoveAll (s =>  !File.Exists (s.Path));

			var launchedBefore = NSUserDefaults.StandardUserDefaults.BoolForKey ("firstLaunched");
			if (!launchedBefore) {
				NSUserDefaults.StandardUserDefaults.SetBool (true, "firstLaunched");
			}

			// Built-in schemes come after the saved schemes and the per-sound schemes, so a saved
			// selectedScheme index points at a different entry whenever the saved lists change
			// length.
			var builtInSchemes = NSBundle.MainBundle.PathsForResources(@"schemes", @"");

			//make scheme for every single default sound
			Schemes = schemes.Concat (sounds.ConvertAll (s => new Scheme {
				Name = s.Name,
				RootDir = null,
				Sounds = new[]{s}
			}))
			.Concat(builtInSchemes.Select(d => new Scheme(){
				Name = Path.GetFileName(d),
				RootDir = d
			})).ToList ();

			// OnSchemeSelected runs for every value, including the restored one, so the chosen
			// scheme is loaded and its index is written back before use. An index past the end of
			// Schemes (a saved scheme or sound since deleted) falls back to the first scheme.
			selectedScheme = NSUserDefaults.StandardUserDefaults.ToRxProp<int> ("selectedScheme", () => 0).Select (OnSchemeSelected, i => i < Schemes.Count ? i : 0);
			SelectedScheme = selectedScheme.ToProperty ();

			Gain.Subscribe (OnGainChanged);
		}


		public void OnKeyDown(int keycode, bool isModifier){

			// Plain playback without pitch rise when auto pitch is off, for modifier keys, and for
			// the keys listed in autoPitchResetKeys.
			if (!autoPitch.Value || isModifier || autoPitchResetKeys.Contains(keycode)) {
				PlaySoundsAsync (false);
			} else {
				var t = DateTime.Now;

				//two keys with < 180ms interval are considered part of a combination(like ctrl+shift...)
				//this is to prevent autopitching if a keystroke is part of a combination
				if((t - _lastTime) > TimeSpan.FromMilliseconds(180.0))
					++cnt;
				// Updated on every counted keystroke, so a steady run of fast keys keeps the count
				// from rising.
				_lastTime = t;


				PlaySoundsAsync (true);
			}
		}


		void OnSchemeSelected(int i){
			if (i >= Schemes.Count) i = 0;
			Schemes [i].LoadIfNeeded ();
			NSUserDefaults.StandardUserDefaults.SetInt (i, "selectedScheme");
		}


		void OnGainChanged(float value){
			// The slider value is OpenAL's listener gain, where 1.0 is unit gain.
			AL.Listener (ALListenerf.Gain, value);
		}
	}
}
