using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Timers;
using AppKit;
using Foundation;
using Newtonsoft.Json.Linq;
using OpenTK.Audio.OpenAL;
using DortaRa.I18N;

namespace DortaRa.TickeysMac
{
	public class Sound : IDisposable
	{
		private bool _isDisposed;
		public bool IsDisposed { get => _isDisposed; private set => _isDisposed = value; }

		private static Queue<uint> srcQueue = new Queue<uint>();

		private uint src;

		private uint data;

		/// <summary>
		/// Applies gain to every queued source, leaving the source currently held by this sound
		/// unchanged.
		/// </summary>
		public static float DeviceGain
		{
			set
			{
				foreach (var id in srcQueue) AL.Source(id, ALSourcef.Gain, value);
			}
		}

		public uint Data => data;

		private Sound(uint data)
		{
			this.data = data;
		}

		public string Name { get; set; }
		public string Path { get; set; }

		/// <summary>
		/// Pitch of the keys played next, in cents.
		/// </summary>
		public static int PitchCent { get; set; }

		static Sound()
		{
			unsafe { Alut.alutInit(null, null); }
		}

		/// <summary>
		/// Loads a sound file into a buffer, with a source of its own bound to it.
		/// </summary>
		public static Sound FromFile(string path)
		{
			// ALUT loads nothing while an earlier AL error is pending, so that error is taken off first.
			AL.GetError();
			var sound = new Sound(Alut.alutCreateBufferFromFile(path)) { Path = path, Name = System.IO.Path.GetFileNameWithoutExtension(path) };
			sound.src = (uint)AL.GenSource();
			AL.Source(sound.src, ALSourcei.Buffer, (int)sound.data);
			return sound;
		}

		/// <summary>
		/// The selected scheme, whose sounds FromSysKeyCode gives.
		/// </summary>
		public static Scheme Scheme { get; set; }

		/// <summary>
		/// The selected scheme's sound for a key, at the current PitchCent: its own file where
		/// key_audio_map names the key, else one of the first non_unique_count files.
		/// </summary>
		public static Sound FromSysKeyCode(int keyCode)
		{
			var sounds = Scheme.Sounds;
			if (sounds == null || sounds.Length == 0) return null;
			var s = Scheme.key_audio_map != null && Scheme.key_audio_map.TryGetValue(keyCode.ToString(), out var i)
				? sounds[i]
				: sounds[keyCode % Math.Clamp(Scheme.non_unique_count, 1, sounds.Length)];
			s.Pitch = PitchCent / 1200f;
			return s;
		}

		float pitch = 0;

		public float Pitch
		{
			set
			{
				// Value is in octaves: OpenAL pitch is 2^value, so 1 doubles and -1 halves the
				// rate.
				foreach (var id in srcQueue) AL.Source(id, ALSourcef.Pitch, (float)Math.Pow(2, value));
				pitch = value;
			}
		}

		public void Play()
		{
			if (!IsDisposed)
				AL.SourcePlay(src);
		}

		public void Stop()
		{
			if (!IsDisposed)
				AL.SourceStop(src);
		}

		/// <summary>
		/// Rotates sources: the current one joins the queue and the oldest is taken out and
		/// stopped. The freshly queued source then plays at unit gain, so rapid presses overlap
		/// instead of cutting each other off.
		/// </summary>
		public void RePlay()
		{
			if (IsDisposed)
				return;

			uint newSrc = src;
			srcQueue.Enqueue(newSrc);
			src = srcQueue.Dequeue();

			AL.SourceStop(src);
			AL.Source(newSrc, ALSourcef.Pitch, (float)Math.Pow(2, pitch));
			AL.Source(newSrc, ALSourcef.Gain, 1);
			AL.SourcePlay(newSrc);
		}


		public void Dispose()
		{
			// Deletes only the source this sound holds; the queued ones stay for the other sounds.
			AL.DeleteSource((int)src);

			AL.DeleteBuffer((int)Data);
			IsDisposed = true;
		}
	}
}
