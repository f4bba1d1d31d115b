/*
 * Holds the app settings as reactive properties and lists, and calls the Save callback whenever
 * one of them changes after construction. The constructor subscribes every property and list
 * through changed, which skips the value present at subscription, so only later edits reach Save.
 * Save stays null until the owner assigns it. The skip-version string lies outside that mechanism,
 * so setting it never triggers a save.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using System.Timers;
using CoreFoundation;
using Foundation;
using Newtonsoft.Json;
using DortaRa.I18N;
using DortaRa.RxEx;
using DortaRa.RxEx.JsonNet;

namespace DortaRa.TickeysMac
{
	public class Prefs
	{
		/// <summary>
		/// Built when the type loads; its Save is null unless assigned.
		/// </summary>
		private static readonly Prefs _shared = new Prefs();
		public static Prefs Shared => _shared;

		readonly RxProp<bool> _enabled, _autoStart;
		readonly RxProp<float> _gain, _pitch;
		readonly RxProp<string> _scheme;

		readonly RxProp<bool> _handleSimulatedKeys, _handleModifierKeys, _showStatusIcon, _enableAutoPitch;

		[NonSerialized]
		public Action Save;

		string _skipVersion;

		readonly RxList<string> _whiteList, _blackList;

		public Prefs ()
		{
			changed(_enabled = new RxProp<bool>()); changed(_autoStart = new RxProp<bool>());
			changed(_gain = new RxProp<float>()); changed(_pitch = new RxProp<float>());
			changed(_scheme = new RxProp<string>());
			changed(_handleSimulatedKeys = new RxProp<bool>()); changed(_handleModifierKeys = new RxProp<bool>());
			changed(_showStatusIcon = new RxProp<bool>()); changed(_enableAutoPitch = new RxProp<bool>());
			changed(_whiteList = new RxList<string>()); changed(_blackList = new RxList<string>());
		}

		/// <summary>
		/// Each change after the current value calls Save.
		/// </summary>
		void changed<T>(IObservable<T> setting) => setting.Skip(1).Subscribe(_ => Save?.Invoke());

		public RxProp<bool> Enabled => _enabled;
		public RxProp<bool> AutoStart => _autoStart;
		public RxProp<float> Gain => _gain;
		public RxProp<float> Pitch => _pitch;
		public RxProp<string> Scheme => _scheme;
		public RxProp<bool> HandleSimulatedKeys => _handleSimulatedKeys;
		public RxProp<bool> HandleModifierKeys => _handleModifierKeys;
		public RxProp<bool> ShowStatusIcon => _showStatusIcon;
		public RxProp<bool> EnableAutoPitch => _enableAutoPitch;
		public string SkipVersion { set => _skipVersion = value; }

		public RxList<string> WhiteList => _whiteList;
		public RxList<string> BlackList => _blackList;

        /// <summary>
        /// Leaves both lists untouched; with Save attached, each assignment that emits triggers its
        /// own save. The scheme defaults to the first built-in one, and First throws when the
        /// bundle has none.
        /// </summary>
        public void ResetDefault()
		{
			this._enabled.Value = true;
			this._autoStart.Value = false;
			this._gain.Value = 0.25f;
			this._pitch.Value = 0;
			this._scheme.Value = DortaRa.TickeysMac.Scheme.sNames.First ();
			this._handleSimulatedKeys.Value = false;
			this._handleModifierKeys.Value = false;
			this._showStatusIcon.Value = true;
			this._skipVersion = NSBundle.MainBundle.InfoDictionary["CFBundleShortVersionString"].ToString ();
			this._enableAutoPitch.Value = true;
		}

	}

}
