using System.Collections.Generic;
using UnityEngine;

namespace HeavyScrap
{
    // one-shot carry sounds played so others (and the speaker radios) hear them.
    internal static class Sfx
    {
        internal static readonly Dictionary<string, int> Played = new Dictionary<string, int>();
        internal static void Play(HeavyCargo c, string word, float volume)
        {
            if (c == null) return;
            var clip = Assets.Sound(word);
            var source = c.GetComponent<AudioSource>();
            if (clip == null || source == null) return;
            Played[word] = Played.TryGetValue(word, out var n) ? n + 1 : 1;
            source.PlayOneShot(clip, volume);
            WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
        }
    }
}
