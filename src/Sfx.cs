/*
 * Plays a named clip once on a cargo's first audio source and passes the same clip to
 * WalkieTalkie.TransmitOneShotAudio. It does nothing when the cargo, the clip or the source is
 * missing, and it counts every play by name.
 */
using UnityEngine;

namespace HeavyScrap;

/// <summary>play a sample where anyone hears it</summary>
internal static class Sfx
{
    internal static readonly System.Collections.Generic.Dictionary<string, int> Played = new System.Collections.Generic.Dictionary<string, int>();

    internal static void Play(HeavyCargo c, string word, float volume)
    {
        if (c == null) { return; }
        AudioClip clip = Assets.Sound(word);
        AudioSource audioSource = c.GetComponent<AudioSource>();
        if (clip != null && audioSource != null)
        {
            // Count starts at 1 for a name not yet played and is raised before the clip plays.
            Played[word] = (Played.TryGetValue(word, out var value) ? value : 0) + 1;
            audioSource.PlayOneShot(clip, volume);
            WalkieTalkie.TransmitOneShotAudio(audioSource, clip, volume);
        }
    }
}
