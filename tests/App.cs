using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using AppKit;

namespace DortaRa.Tests
{
	/// <summary>
	/// Starts the program in this process on the host stand-in, with its own HOME, and reads what
	/// OpenAL writes into the WAV file (stubs/alsoft.conf) in a temp folder.
	/// </summary>
	static class App
	{
		[DllImport("libc.so.6")] static extern int setenv(string name, string value, int overwrite);

		static readonly string Wav;

		static App()
		{
			var dir = Directory.CreateTempSubdirectory("tickeys-tests").FullName;
			setenv("ALSOFT_CONF", Path.Combine(AppContext.BaseDirectory, "stubs", "alsoft.conf"), 1);
			Directory.SetCurrentDirectory(dir);
			Wav = Path.Combine(dir, "tickeys.wav");
			System.Reflection.Assembly.Load("DortaRa.TickeysMac");
		}

		public static string NewHome() => Directory.CreateTempSubdirectory("tickeys-home").FullName;

		public static string Settings(string home) => Path.Combine(home, "Library", "Application Support", ".Preferences", "com.dortara.osx.Tickeys.settings");

		/// <summary>
		/// Runs the program with these host lines; an Action among them runs when the host reaches
		/// it. Returns what the host and standard error printed.
		/// </summary>
		public static string Run(string home, params object[] steps)
		{
			Environment.SetEnvironmentVariable("HOME", home);
			var output = new StringWriter();
			var saved = Console.Error;
			Console.SetError(output);
			(Host.In, Host.Out) = (new Steps(steps), output);
			try { NSApplication.Main(new string[0]); }
			finally { Console.SetError(saved); }
			return output.ToString();
		}

		class Steps : TextReader
		{
			readonly Queue<object> _steps;
			public Steps(object[] steps) => _steps = new Queue<object>(steps);

			public override string? ReadLine()
			{
				while (_steps.Count > 0)
				{
					var step = _steps.Dequeue();
					if (step is Action action) action();
					else return (string)step;
				}
				return null;
			}
		}

		public static long Mark() => File.Exists(Wav) ? new FileInfo(Wav).Length : 0;

		/// <summary>
		/// The loudest 50 ms (in steps of 10 ms) written since mark: its RMS (0 to 1) and its frequency from zero crossings.
		/// </summary>
		public static (double Rms, double Freq) Since(long mark)
		{
			using var f = new FileStream(Wav, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			f.Position = mark + (mark & 1);
			var bytes = new byte[f.Length - f.Position];
			f.ReadExactly(bytes);
			var samples = Enumerable.Range(0, bytes.Length / 2).Select(i => BitConverter.ToInt16(bytes, i * 2) / 32768.0).ToArray();
			const int window = 2205;
			var best = Enumerable.Range(0, Math.Max(1, (samples.Length - window) / 441)).Select(w => samples.Skip(w * 441).Take(window).ToArray())
				.MaxBy(s => s.Sum(x => x * x))!;
			var rms = Math.Sqrt(best.Sum(x => x * x) / Math.Max(1, best.Length));
			var crossings = best.Zip(best.Skip(1)).Count(p => p.First < 0 != p.Second < 0);
			return (rms, crossings / 2.0 / (window / 44100.0));
		}
	}
}
