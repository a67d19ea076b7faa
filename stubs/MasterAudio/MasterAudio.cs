// Stand-in for DarkTonic Master Audio: no sound device. Buses are kept by name (with their mute and
// volume); PlaySound answers a result whose variation plays silently until it is stopped.
using System.Collections.Generic;
using UnityEngine;

namespace DarkTonic.MasterAudio
{
    public class GroupBus
    {
        public string busName;
        public float volume = 1.0f;
        public bool isMuted;
    }

    /// <summary>One playing variation of a sound group (Master Audio's SoundGroupVariation).</summary>
    public class SoundGroupVariation
    {
        public string soundGroupName;
        public string variationName;
        public float volume;
        public float pitch;
        bool _playing;

        internal SoundGroupVariation(string group, string variation, float volume, float pitch)
        {
            soundGroupName = group;
            variationName = variation;
            this.volume = volume;
            this.pitch = pitch;
            _playing = true;
        }

        public bool IsPlaying
        {
            get { return _playing; }
        }

        /// <summary>
        /// Both arguments are ignored here and no audio is halted, only IsPlaying turns false,
        /// whereas Master Audio's Stop halts the variation's audio.
        /// </summary>
        public void Stop(bool stopEndDetection = false, bool skipLinked = false)
        {
            _playing = false;
        }
    }

    public class PlaySoundResult
    {
        public bool SoundPlayed { get; set; }
        public bool SoundScheduled { get; set; }
        public SoundGroupVariation ActingVariation { get; set; }
    }

    public class MasterAudio : MonoBehaviour
    {
        static readonly Dictionary<string, GroupBus> s_Buses = new Dictionary<string, GroupBus>();
        static readonly List<SoundGroupVariation> s_Playing = new List<SoundGroupVariation>();

        public static bool MixerMuted { get; set; }

        /// <summary>The bus of that name (the stand-in's mixer holds every bus the game asks for).</summary>
        public static GroupBus GrabBusByName(string busName)
        {
            if (busName == null)
            {
                return null;
            }
            if (!s_Buses.TryGetValue(busName, out GroupBus bus))
            {
                bus = new GroupBus { busName = busName };
                s_Buses[busName] = bus;
            }
            return bus;
        }

        public static void MuteBus(string busName)
        {
            GroupBus bus = GrabBusByName(busName);
            if (bus != null)
            {
                bus.isMuted = true;
            }
        }

        public static void UnmuteBus(string busName)
        {
            GroupBus bus = GrabBusByName(busName);
            if (bus != null)
            {
                bus.isMuted = false;
            }
        }

        public static void SetBusVolumeByName(string busName, float newVolume)
        {
            GroupBus bus = GrabBusByName(busName);
            if (bus != null)
            {
                bus.volume = Mathf.Clamp01(newVolume);
            }
        }

        /// <summary>
        /// The sound group is never looked up here, so any non-empty name gives a result with a
        /// variation, unlike Master Audio, which needs the group to exist.
        /// </summary>
        public static PlaySoundResult PlaySound(string sType, float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f, string variationName = null, bool isChaining = false, bool isSingleSubscribedPlay = false)
        {
            if (string.IsNullOrEmpty(sType))
            {
                return null;
            }
            s_Playing.RemoveAll(v => !v.IsPlaying);
            var variation = new SoundGroupVariation(sType, variationName, volumePercentage, pitch ?? 1f);
            s_Playing.Add(variation);
            return new PlaySoundResult
            {
                SoundPlayed = delaySoundTime <= 0f,
                SoundScheduled = delaySoundTime > 0f,
                ActingVariation = variation,
            };
        }
    }
}
