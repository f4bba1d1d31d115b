// WARNING
//
// This file has been generated automatically by Xamarin Studio 
// to store outlets and actions made in the UI designer.
// If it is removed, they will be lost.
// Manual changes to this file may not be handled correctly.
//
using Foundation;
using System.CodeDom.Compiler;

namespace DortaRa.TickeysMac
{
	partial class AxAlertWindow
	{
		[Outlet]
		AppKit.NSButton btnOk { get; set; }

		[Outlet]
		AppKit.NSButton btnQuit { get; set; }

		[Outlet]
		AppKit.NSImageView icon { get; set; }

		[Outlet]
		AppKit.NSButton linkToPref { get; set; }

		[Outlet]
		AppKit.NSTextField message { get; set; }

		[Outlet]
		AppKit.NSTextField tips { get; set; }
		
		void ReleaseDesignerOutlets ()
		{
			if (btnOk != null) {
				btnOk.Dispose ();
				btnOk = null;
			}
			if (btnQuit != null) {
				btnQuit.Dispose ();
				btnQuit = null;
			}
			if (icon != null) {
				icon.Dispose ();
				icon = null;
			}
			if (linkToPref != null) {
				linkToPref.Dispose ();
				linkToPref = null;
			}
			if (message != null) {
				message.Dispose ();
				message = null;
			}
			if (tips != null) {
				tips.Dispose ();
				tips = null;
			}
		}
	}
}
