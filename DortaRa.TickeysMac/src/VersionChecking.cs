using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using Newtonsoft.Json;

namespace DortaRa.TickeysMac
{
	/// <summary>
	/// A release as the update feed (SUFeedURL in Info.plist) describes it: its version and its
	/// package, relative to the feed.
	/// </summary>
	public class Version
	{
		public string version;
		public string package;

		internal static readonly HttpClient Http = new HttpClient();
		internal static Uri FeedUrl => new Uri(NSBundle.MainBundle.InfoDictionary["SUFeedURL"].ToString());

		/// <summary>
		/// The newest release, read from the feed.
		/// </summary>
		public static Version Newest => JsonConvert.DeserializeObject<Version>(Http.GetStringAsync(FeedUrl).Result);
	}

	public static class VersionChecking
	{
		static CancellationTokenSource updating;

		/// <summary>
		/// Downloads the package of version into the user's Downloads folder and opens it.
		/// </summary>
		public static async Task Update(Version version)
		{
			updating = new CancellationTokenSource();
			var bytes = await Version.Http.GetByteArrayAsync(new Uri(Version.FeedUrl, version.package), updating.Token);
			var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", Path.GetFileName(version.package));
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, bytes);
			NSWorkspace.SharedWorkspace.OpenFile(path);
		}

		public static void CancelUpdate() => updating?.Cancel();

		public static void ShowDownloadRuntimeException(Exception e)
			=> NSAlert.WithMessage("Error", "OK", null, null, e.GetBaseException().Message).RunModal();
	}
}
