// Stand-in for the Unity engine, written for this project: audio state of a frame. It keeps the
// live AudioSources, advances the playing ones each frame (stopping them at the clip's end unless
// they loop) and records the frame's PlayOneShot calls for the driver.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class AudioSystem
    {
        public struct OneShot
        {
            public AudioSource source;
            public AudioClip clip;
            public float volume; // the volumeScale given to PlayOneShot
        }

        /// This frame's one-shots; cleared at the start of the next frame.
        public static readonly List<OneShot> OneShots = new List<OneShot>();

        private static readonly List<AudioSource> s_Sources = new List<AudioSource>();

        /// Live sources that are playing and audible (active and enabled), in creation order.
        public static List<AudioSource> PlayingSources()
        {
            var list = new List<AudioSource>();
            foreach (var s in s_Sources) if (Object.IsAlive(s) && s.isPlaying) list.Add(s);
            return list;
        }

        internal static void Register(AudioSource s) { s_Sources.Add(s); }
        internal static void Unregister(AudioSource s) { s_Sources.Remove(s); }
        internal static void RecordOneShot(AudioSource s, AudioClip clip, float volume)
        {
            OneShots.Add(new OneShot { source = s, clip = clip, volume = volume });
        }

        internal static void BeginFrame() { OneShots.Clear(); }

        /// Sources on inactive objects or disabled are paused: only active, enabled ones advance.
        internal static void Step(float dt)
        {
            foreach (var s in s_Sources.ToArray())
                if (Object.IsAlive(s) && s.isActiveAndEnabled) s.Advance(dt);
        }

        internal static void Reset() { OneShots.Clear(); s_Sources.Clear(); }
    }
}
