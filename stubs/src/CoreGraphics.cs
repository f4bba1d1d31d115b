// Stand-in for CoreGraphics: sizes, and Quartz event taps. The host keeps the taps and calls each
// one with the key events of its input lines.
using System;
using System.Collections.Generic;
using AppKit;

namespace CoreGraphics
{
	public struct CGSize
	{
		public CGSize(double width, double height) => (Width, Height) = (width, height);
		public double Width { get; }
		public double Height { get; }
	}

	/// <summary>One event as a tap sees it.</summary>
	public sealed class CGEventRef
	{
		internal CGEventRef(uint type, ulong flags, long keyCode, long sourceStateId) => (Type, Flags, _keyCode, _sourceStateId) = (type, flags, keyCode, sourceStateId);
		readonly long _keyCode, _sourceStateId;
		public uint Type { get; }
		public ulong Flags { get; }
		/// <summary>Field 9 is the key code, field 45 the source state ID (1, the HID system state, for hardware).</summary>
		public long GetIntegerValueField(int field) => field == 9 ? _keyCode : field == 45 ? _sourceStateId : 0;
	}

	public sealed class CGEventTapRef
	{
		internal uint Location;
		internal ulong Mask;
		internal Action<CGEventRef> Callback = null!;
		internal bool Enabled;
	}

	public static class CGEventTaps
	{
		internal static List<CGEventTapRef> Taps = new List<CGEventTapRef>();

		/// <summary>
		/// Location 0 is HID, 1 Session. As on macOS, a HID tap is refused (null) unless the
		/// process is trusted for accessibility.
		/// </summary>
		public static CGEventTapRef? CGEventTapCreate(uint location, ulong eventsOfInterest, Action<CGEventRef> callback)
		{
			if (location == 0 && !ApplicationServices.AccessibilityServices.AXIsProcessTrusted()) return null;
			var tap = new CGEventTapRef { Location = location, Mask = eventsOfInterest, Callback = callback };
			Taps.Add(tap);
			return tap;
		}

		public static void CGEventTapEnable(CGEventTapRef tap, bool enable) => tap.Enabled = enable;
		public static bool CGEventTapIsEnabled(CGEventTapRef tap) => tap.Enabled;
		public static void CFMachPortInvalidate(CGEventTapRef tap) => Taps.Remove(tap);

		/// <summary>
		/// A hardware event goes to HID taps, then Session taps; a simulated one, from a private
		/// source (state ID -1), to Session taps only.
		/// </summary>
		internal static void Post(uint type, ulong flags, long keyCode, bool simulated)
		{
			var e = new CGEventRef(type, flags, keyCode, simulated ? -1 : 1);
			foreach (var location in simulated ? new uint[] { 1 } : new uint[] { 0, 1 })
				foreach (var tap in Taps.ToArray())
					if (tap.Location == location && tap.Enabled && (tap.Mask & (1UL << (int)type)) != 0)
						tap.Callback(e);
		}
	}
}
