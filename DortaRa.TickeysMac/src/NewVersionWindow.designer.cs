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
	partial class NewVersionWindow
	{
		[Outlet]
		AppKit.NSButton btnCancel { get; set; }

		[Outlet]
		AppKit.NSButton btnGotoProductPage { get; set; }

		[Outlet]
		AppKit.NSButton btnSkip { get; set; }

		[Outlet]
		AppKit.NSButton btnUpdate { get; set; }

		[Outlet]
		AppKit.NSTextField lbTitle { get; set; }

		[Outlet]
		AppKit.NSTextField lbVersion { get; set; }

		[Outlet]
		AppKit.NSTextView txtWhatsNew { get; set; }
		
		void ReleaseDesignerOutlets ()
		{
			if (btnUpdate != null) {
				btnUpdate.Dispose ();
				btnUpdate = null;
			}
			if (btnCancel != null) {
				btnCancel.Dispose ();
				btnCancel = null;
			}
			if (btnSkip != null) {
				btnSkip.Dispose ();
				btnSkip = null;
			}
			if (lbTitle != null) {
				lbTitle.Dispose ();
				lbTitle = null;
			}
			if (btnGotoProductPage != null) {
				btnGotoProductPage.Dispose ();
				btnGotoProductPage = null;
			}
			if (lbVersion != null) {
				lbVersion.Dispose ();
				lbVersion = null;
			}
			if (txtWhatsNew != null) {
				txtWhatsNew.Dispose ();
				txtWhatsNew = null;
			}
		}
	}
}
