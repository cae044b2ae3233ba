// Stand-in for Unity's audio: sources, clips, the listener and mixer groups. Nothing is heard;
// each source keeps what it played in played, where a host can read it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioDataLoadState
    {
        Unloaded,
        Loading,
        Loaded,
        Failed
    }

    public class AudioClip : Object
    {
        /// <summary>
        /// Seconds; set by the bundle loader.
        /// </summary>
        public float length { get; private set; }

        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;
    }

    /// <summary>
    /// One sound a source played: volume is the source's volume times the one-shot scale, time is Time.time.
    /// </summary>
    public struct AudioPlay
    {
        public AudioClip clip;
        public float volume;
        public float pitch;
        public float time;
        public bool oneShot;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool mute;
        public float spatialBlend;
        public bool loop;
        public bool playOnAwake = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public readonly List<AudioPlay> played = new List<AudioPlay>();
        AudioClip playingClip;
        float playStartTime;

        /// <summary>
        /// True while the clip started with Play has time left (length / |pitch| seconds), or until Stop
        /// when looping.
        /// </summary>
        public bool isPlaying
        {
            get
            {
                if (playingClip == null || !isActiveAndEnabled)
                {
                    return false;
                }
                return loop || Time.time - playStartTime < playingClip.length / Math.Abs(pitch);
            }
        }

        public void Play()
        {
            if (!CanPlay())
            {
                return;
            }
            playingClip = clip;
            playStartTime = Time.time;
            if (clip != null)
            {
                played.Add(new AudioPlay { clip = clip, volume = volume, pitch = pitch, time = Time.time, oneShot = false });
            }
        }

        public void Stop()
        {
            playingClip = null;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null)
            {
                Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
                return;
            }
            if (CanPlay())
            {
                played.Add(new AudioPlay { clip = clip, volume = volume * volumeScale, pitch = pitch, time = Time.time, oneShot = true });
            }
        }

        /// <summary>
        /// A temporary object "One shot audio" plays the clip at the position and goes when it ends.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
        {
            GameObject holder = new GameObject("One shot audio");
            holder.transform.position = position;
            AudioSource source = holder.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.Play();
            Destroy(holder, clip != null ? clip.length : 0f);
        }

        bool CanPlay()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return false;
            }
            return true;
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
