using System;
using System.Linq;
using CoreGraphics;

namespace DortaRa.CocoaEx
{
	public enum CGEventTapLocation : uint { HID, Session }
	public enum CGEventTapOptions : uint { Default }
	public enum CGEventType : uint { KeyDown = 10, KeyUp = 11, FlagsChanged = 12 }
	public enum CGEventField { kCGKeyboardEventKeycode = 9, kCGEventSourceStateID = 45 }

	[Flags]
	public enum CGEventFlags : ulong { Command = 0x100000 }

	/// <summary>
	/// macOS virtual key codes of the modifier keys.
	/// </summary>
	public enum KeyCode : ushort
	{
		kVK_RightCommand = 0x36, kVK_Command = 0x37, kVK_Shift = 0x38, kVK_CapsLock = 0x39, kVK_Option = 0x3A,
		kVK_Control = 0x3B, kVK_RightShift = 0x3C, kVK_RightOption = 0x3D, kVK_RightControl = 0x3E, kVK_Function = 0x3F,
	}

	public static class CGKeyCode
	{
		public static bool IsModifierKey( ushort code ) => code >= (ushort)KeyCode.kVK_RightCommand && code <= (ushort)KeyCode.kVK_Function;
	}

	public class CGEvent
	{
		readonly CGEventRef _ref;
		internal CGEvent( CGEventRef e ) => _ref = e;

		public CGEventType Type => (CGEventType)_ref.Type;
		public CGEventFlags Flags => (CGEventFlags)_ref.Flags;
		public long GetIntegerValueField( CGEventField field ) => _ref.GetIntegerValueField( (int)field );
	}

	public class CGEventTapEventArgs : EventArgs
	{
		public CGEventTapEventArgs( CGEvent e ) => Event = e;
		public CGEvent Event { get; }
	}

	/// <summary>
	/// A Quartz event tap that raises Tapped for each event of the types it was made for. Where the
	/// system refuses the tap (a HID tap without accessibility trust), it has no callback and is
	/// never enabled.
	/// </summary>
	public sealed class CGEventTap : IDisposable
	{
		CGEventTapRef? _tap;

		public event EventHandler<CGEventTapEventArgs>? Tapped;

		public static CGEventTap Create( CGEventTapLocation location, CGEventTapOptions options, CGEventType[] types )
		{
			var tap = new CGEventTap();
			var mask = types.Aggregate( 0UL, ( m, t ) => m | 1UL << (int)t );
			tap._tap = CGEventTaps.CGEventTapCreate( (uint)location, mask, e => tap.Tapped?.Invoke( tap, new CGEventTapEventArgs( new CGEvent( e ) ) ) );
			return tap;
		}

		public bool Enabled
		{
			get => _tap != null && CGEventTaps.CGEventTapIsEnabled( _tap );
			set { if( _tap != null ) CGEventTaps.CGEventTapEnable( _tap, value ); }
		}

		public bool HasCallback() => _tap != null;

		public void Dispose()
		{
			if( _tap != null ) CGEventTaps.CFMachPortInvalidate( _tap );
			_tap = null;
		}
	}

	public static class MacExceptions
	{
		/// <summary>
		/// Runs action, printing what it throws instead of letting it reach the native caller.
		/// </summary>
		public static void SafeInvoke( Action action )
		{
			try { action(); }
			catch( Exception e ) { Console.Error.WriteLine( e ); }
		}
	}
}
