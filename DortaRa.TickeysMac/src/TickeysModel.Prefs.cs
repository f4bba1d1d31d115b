using System;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Foundation;
using DortaRa.RxEx;

namespace DortaRa.TickeysMac
{
	/// <summary>
	/// The settings that Main reads from the model, kept in Prefs.
	/// </summary>
	public partial class TickeysModel
	{
		Prefs prefs;

		/// <summary>
		/// Setting it binds Gain, Pitch and HandleModifierKeys to the new settings both ways, and
		/// makes its scheme the one that keys play.
		/// </summary>
		public Prefs Prefs
		{
			get => prefs ?? (Prefs = new Prefs());
			set
			{
				prefs = value;
				bind(Gain, value.Gain);
				bind(Pitch, value.Pitch);
				bind(HandleModifierKeys, value.HandleModifierKeys);
				value.Scheme.Where(n => n != null).Subscribe(n => Sound.Scheme = DortaRa.TickeysMac.Scheme.Get(n));
			}
		}

		static void bind<T>(RxProp<T> own, RxProp<T> saved)
		{
			saved.Subscribe(v => own.Value = v);
			own.Subscribe(v => saved.Value = v);
		}

		public RxProp<bool> Enabled => Prefs.Enabled;
		public RxProp<bool> AutoStart => Prefs.AutoStart;
		public RxProp<string> Scheme => Prefs.Scheme;
		public RxProp<bool> HandleSimulatedKeys => Prefs.HandleSimulatedKeys;
		public RxProp<bool> ShowStatusIcon => Prefs.ShowStatusIcon;
		public RxProp<bool> EnableAutoPitch => Prefs.EnableAutoPitch;
		public RxList<string> WhiteList => Prefs.WhiteList;
		public RxList<string> BlackList => Prefs.BlackList;

		/// <summary>
		/// Plays the next sound of the selected scheme: with autoPitch at the auto pitch, else at
		/// pitch 0.
		/// </summary>
		public Task PlaySoundsAsync(bool autoPitch) => Task.Run(() =>
		{
			var sounds = Schemes[SelectedScheme.Value].LoadIfNeeded().Sounds;
			var sound = sounds[cnt % sounds.Length];
			sound.Pitch = autoPitch ? Sound.PitchCent / 1200f : 0;
			sound.RePlay();
		});
	}

	public static class NSUserDefaultsExtensions
	{
		/// <summary>
		/// A property holding the saved value of key, or defaultValue() where none is saved.
		/// </summary>
		public static RxProp<T> ToRxProp<T>(this NSUserDefaults defaults, string key, Func<T> defaultValue)
		{
			var saved = defaults.StringForKey(key);
			return new RxProp<T>(saved == null ? defaultValue() : (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture));
		}
	}
}
