using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using ApplicationServices;
using DortaRa.I18N;

namespace DortaRa.TickeysMac
{
	public enum ResultType { Granted, Denied }

	public partial class AxAlertWindow
	{
		static partial class Tr
		{
			static readonly string restartMe = "RestartMeToComeIntoEffect";
			public static readonly string AxMessage = "AxMessage";

			public static string RestartMeToComeIntoEffect => LangDict.Shared[restartMe];
		}

		/// <summary>
		/// The accessibility message keys; Into gives their text, translated.
		/// </summary>
		static readonly string[] Messages = { Tr.AxMessage };

		/// <summary>
		/// Each subscription checks the host's accessibility trust once.
		/// </summary>
		static IObservable<ResultType> AxChecking
			=> Observable.Defer(() => Observable.Return(AccessibilityServices.AXIsProcessTrusted() ? ResultType.Granted : ResultType.Denied));
	}

	static class MessagesExtensions
	{
		/// <summary>
		/// The texts of keys in lang (LangDict.Shared when null) joined by separator, again each
		/// time lang changes.
		/// </summary>
		public static IObservable<string> Into(this IEnumerable<string> keys, string separator, LangDict? lang)
		{
			lang ??= LangDict.Shared;
			return lang.StartWith(Unit.Default).Select(_ => string.Join(separator, keys.Select(k => lang.Get(k))));
		}
	}
}
