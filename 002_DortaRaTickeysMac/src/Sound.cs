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
using OpenTK.Audio.OpenAL.Extensions.Creative.EFX;
using DortaRa.I18N;

namespace DortaRa.TickeysMac
{
	public class Sound : IDisposable
	{
		private bool _isDisposed;
		public bool IsDisposed { get => _isDisposed; private set => _isDisposed = value; }

		private static Queue<uint> srcQueue;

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
			// Deletes every source in the shared static queue, which leaves all other Sound
			// instances without sources.
			foreach (var id in srcQueue)
			{
				AL.DeleteSource(id);
			}

			AL.DeleteBuffer(Data);
			IsDisposed = true;
		}
	}
}
