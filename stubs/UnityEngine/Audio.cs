// Stand-in for the Unity engine: audio sources, clips and mixers as plain data (nothing plays).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Audio
{
    public partial class AudioMixer : Object
    {
        internal readonly List<AudioMixerGroup> m_groups = new List<AudioMixerGroup>();
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            m_groups.Where(g => string.IsNullOrEmpty(subPath) || g.name.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        public AudioMixerGroup AddGroup(string groupName)
        {
            var g = new AudioMixerGroup { name = groupName, audioMixer = this };
            m_groups.Add(g);
            return g;
        }
    }
    public partial class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }
}

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public partial class AudioClip : Object
    {
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;
        public float length { get; set; }
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Play only sets isPlaying when a clip is set, and it stays true until Stop, whereas in
        /// Unity a clip that does not loop ends playback by itself.
        /// </summary>
        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
    }
}
