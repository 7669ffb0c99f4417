/*
 * Plays short sounds through one lazily created shared instance that maps each Songs id to a
 * MediaPlayer. Play pauses every sounding player before it starts the chosen one, so at most one
 * sound plays through this class. An id with no entry returns false.
 */
using System.Collections.Generic;
using Android.Media;

namespace ERClient.Android
{
	public class AudioPlayer
	{
		public enum Songs: int
		{
			IdTick,
			IdFinal,
			IdSafeClicking,
			IdSafeCreaking,
			IdSafeMuzlo,
		};
		const float DEF_VOLUME = 0.1f;
		readonly Dictionary<Songs, MediaPlayer> players = new Dictionary<Songs, MediaPlayer>();

		#region Singleton implementation
		public static AudioPlayer Instance
		{
			get
			{
				// Locking on the type object means concurrent first reads create a single
				// instance.
				lock (typeof(AudioPlayer))
				{
					if (_Instance == null)
						_Instance = new AudioPlayer();
				}
				return _Instance;
			}
		}

		private static AudioPlayer _Instance;

		protected AudioPlayer()
		{
		}
		#endregion

		public bool Play(Songs name, bool looping)
		{
			if (!players.ContainsKey(name))
			   return false;
			
			Stop();
			var player = players[name];

			if (player != null)
			{
				player.Looping = looping;
				// Stop only pauses, so without this rewind a replayed sound would resume where it
				// was cut off.
				player.SeekTo(0);
				player.SetVolume(DEF_VOLUME, DEF_VOLUME);
				player.Start();
				return true;
			}
			return false;
		}

		public void Stop()
		{
			foreach (var p in players.Values)
			{
				if (p.IsPlaying)
				{
					p.Pause();
				}
			}
		}
	}
}
