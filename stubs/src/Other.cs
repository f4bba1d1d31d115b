// Stand-ins for Xamarin.Mac's CoreFoundation, ObjCRuntime and ServiceManagement, and for the
// accessibility check of ApplicationServices: AX trust is the setting STUB_AX_TRUSTED=1, denied
// unless set.
using System;
using AppKit;

namespace CoreFoundation
{
	public class CFString
	{
		readonly string _value;
		public CFString(string value) => _value = value;
		public override string ToString() => _value;
	}
}

namespace ObjCRuntime
{
	public class Selector
	{
		public Selector(string name) => Name = name;
		public string Name { get; }
	}
}

namespace ServiceManagement
{
	public static class SMLoginItem
	{
		/// <summary>Prints the login item being set, as a person would see it in the system.</summary>
		public static bool SetEnabled(CoreFoundation.CFString identifier, bool enabled)
		{
			Host.Print($"login item {identifier}: {(enabled ? "on" : "off")}");
			return true;
		}
	}
}

namespace ApplicationServices
{
	public static class AccessibilityServices
	{
		public static bool AXIsProcessTrusted() => Environment.GetEnvironmentVariable("STUB_AX_TRUSTED") == "1";
	}
}
