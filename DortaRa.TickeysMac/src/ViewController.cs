/*
 * Storyboard-registered view controller whose load and represented-object members only forward to
 * the NSViewController base.
 */
using Foundation;
using AppKit;
using OpenTK.Audio.OpenAL;
using OpenTK;
using DortaRa.RxEx;

namespace DortaRa.TickeysMac
{
	[Register ("ViewController")]
	public partial class ViewController : NSViewController
	{

		public override void ViewDidLoad ()
		{
			base.ViewDidLoad ();
		}

		public override NSObject RepresentedObject {
			get {
				return base.RepresentedObject;
			}
			set {
				base.RepresentedObject = value;
			}
		}
	}
}
