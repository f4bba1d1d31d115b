/*
 * P/Invoke bindings into the native ALUT library: initialize it, load a sound file into an OpenAL
 * buffer, and read the last error.
 */
using System;
using System.Runtime.InteropServices;
using OpenTK.Audio.OpenAL;

namespace DortaRa.TickeysMac
{
	public static class Alut
	{
		[DllImport ("libalut.0.dylib")]
		public static unsafe extern bool alutInit (nint* argc, string argv);

		[DllImport("libalut.0.dylib")]
		public static extern uint alutCreateBufferFromFile (string filename);

		[DllImport("libalut.0.dylib")]
		public static extern ALError alutGetError ();
	}
}
