// Stand-in for the Unity engine, written for this project: AudioClip (a name and a length),
// AudioSource (clip, volume, pitch, loop, time and play state, advanced by AudioSystem),
// AudioListener, AudioRolloffMode and UnityEngine.Audio.AudioMixerGroup.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        private int m_Samples, m_Frequency;

        private AudioClip() { }

        public float length { get { return m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, m_Samples = lengthSamples, m_Frequency = frequency };
        }
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioSource : Behaviour
    {
        private AudioClip m_Clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public int priority = 128;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        [NonSerialized] private bool m_Playing;
        [NonSerialized] private float m_Time;
        [NonSerialized] private bool m_AwakeChecked;

        /// Assigning another clip stops the current playback, as in Unity.
        public AudioClip clip
        {
            get { return m_Clip; }
            set
            {
                if (ReferenceEquals(m_Clip, value)) return;
                m_Clip = value;
                m_Playing = false;
                m_Time = 0f;
            }
        }

        /// Playing and audible: a source on an inactive object or disabled is paused.
        public bool isPlaying { get { return m_Playing && isActiveAndEnabled; } }

        public float time
        {
            get { return m_Time; }
            set { m_Time = Mathf.Max(0f, value); if (Object.IsAlive(m_Clip)) m_Time = Mathf.Min(m_Time, m_Clip.length); }
        }

        /// Starts from the set time (0 after Stop or the clip's end); restarts when already playing.
        /// A source with no clip, or disabled, or on an inactive object does not play.
        public void Play()
        {
            if (!Object.IsAlive(m_Clip) || !isActiveAndEnabled) return;
            if (m_Playing) m_Time = 0f;
            m_Playing = true;
            m_AwakeChecked = true;
        }

        public void Stop() { m_Playing = false; m_Time = 0f; }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!Object.IsAlive(clip)) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            if (!isActiveAndEnabled) return;
            AudioSystem.RecordOneShot(this, clip, volumeScale);
        }

        /// One frame of playback; playOnAwake starts the clip the first frame the source is audible.
        internal void Advance(float dt)
        {
            if (!m_AwakeChecked)
            {
                m_AwakeChecked = true;
                if (playOnAwake && !m_Playing) Play();
            }
            if (!m_Playing) return;
            if (!Object.IsAlive(m_Clip)) { Stop(); return; }
            float len = m_Clip.length;
            m_Time += dt * Mathf.Abs(pitch);
            if (m_Time < len - 1e-4f) return;
            if (loop && len > 0f) { while (m_Time >= len - 1e-4f) m_Time -= len; m_Time = Mathf.Max(0f, m_Time); }
            else Stop();
        }

        internal override void OnCreatedInternal() { AudioSystem.Register(this); }
        internal override void OnDestroyedInternal() { m_Playing = false; AudioSystem.Unregister(this); }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
