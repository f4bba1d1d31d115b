/*
 * Update-offer window: Set fills the title and release notes, and AwakeFromNib shows the running
 * bundle's short version and wires the update, cancel and product-page buttons.
 */
using System;

using Foundation;
using AppKit;
using DortaRa.I18N;
using Newtonsoft.Json.Linq;

namespace DortaRa.TickeysMac
{
	[Register ("NewVersionWindow")]
	public partial class NewVersionWindow : NSWindow
	{
		public void Set(string oldVersion, string newVersion, string whatsNew){

			// The localized title is looked up with the new version already substituted; if
			// LangDict.Shared returns null, a second template with both the old and new versions
			// filled in is shown instead.
			lbTitle.StringValue = LangDict.Shared[@"įž¨æå¯įØæ ${NEW_VERSION}".Replace ("${NEW_VERSION}", newVersion)]
				?? @"æå½åįæฌ (v${OLD_VERSION}) ęŗäŗ${NEW_VERSION}č¢«åøę".Replace("${OLD_VERSION}",oldVersion).Replace ("${NEW_VERSION}", newVersion);


			txtWhatsNew.TextStorage.SetString (new NSAttributedString (LangDict.Shared [whatsNew]));
		}


		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			lbVersion.StringValue = $"v{NSBundle.MainBundle.InfoDictionary["CFBundleShortVersionString"]}";

			btnUpdate.Activated += OnUpdateClicked;
			btnCancel.Activated += OnCancelClicked;
			btnGotoProductPage.Activated += OnGotoProductPageClicked;

			txtWhatsNew.DrawsBackground = false;
		}


		async void OnUpdateClicked(object o, EventArgs e)
		{
			try
			{
				await VersionChecking.Update (Version.Newest);
			} catch (Exception ee)
			{
				VersionChecking.ShowDownloadRuntimeException (ee);
			}
		}

		void OnCancelClicked(object o, EventArgs e)
		{
			OrderOut (this);
			VersionChecking.CancelUpdate ();
		}

		void OnGotoProductPageClicked(object o, EventArgs e)
		{
			NSWorkspace.SharedWorkspace.OpenUrl (new Uri("http://tickeys.example"));
		}
	}
}
