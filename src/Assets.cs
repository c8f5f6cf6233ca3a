/*
 * Loads the add-on's embedded asset bundle and every embedded .wav resource once, and groups the
 * decoded clips by base word so that callers can fetch a model by name or a random sound variant.
 * Model and Sound only read the static state that Load fills, so they return null until Load has
 * run. Wav decodes each resource stream into an AudioClip and returns null for missing or
 * non-16-bit data, and Load skips those clips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace HeavyScrap;

internal static class Assets
{
    private static AssetBundle? _bundle;
    /// <summary>The engine reads the bundle from this stream whenever an asset is loaded, so it stays open.</summary>
    private static Stream? _bundleStream;
    /// <summary>
    /// This is set before any work starts, so a load that fails part way is never retried.
    /// </summary>
    private static bool _loaded;

    internal static readonly Dictionary<string, List<AudioClip>> Sounds = new();
    private static readonly System.Random Rng = new();

    internal static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            _bundleStream = Res("heavyscrap");
            _bundle = _bundleStream != null ? AssetBundle.LoadFromStream(_bundleStream) : null;
            if (_bundle == null) Plugin.Log.LogError("HeavyScrap: the embedded bundle is missing; using grey boxes.");

            // "<word>[_<variant>].wav"
            foreach (var n in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                if (!n.EndsWith(".wav")) continue;
                var key = n.Substring("HeavyScrap.".Length, n.Length - "HeavyScrap.".Length - 4);
                // The prefix and the four-character extension are removed first, then trailing
                // digits and underscores are trimmed, so "HeavyScrap.clang_2.wav" gives key
                // "clang_2" and word "clang".
                var word = key.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9').TrimEnd('_');
                // Res adds the prefix back to reopen the stream, and Wav.Load disposes it.
                var clip = Wav.Load(Res(key + ".wav"), "HeavyScrap_" + key);
                if (clip == null) continue;
                if (!Sounds.TryGetValue(word, out var l)) Sounds[word] = l = new List<AudioClip>();
                l.Add(clip);
            }

            Plugin.Log.LogInfo($"HeavyScrap: assets loaded (bundle {_bundle != null}, sounds: {string.Join(", ", Sounds.Keys)}).");
        }
        catch (Exception e) { Plugin.Log.LogError($"HeavyScrap: assets failed to load: {e}"); }
    }

    /// <summary>A model prefab from the asset bundle, or null.</summary>
    internal static GameObject? Model(string name) => _bundle != null ? _bundle.LoadAsset<GameObject>(name) : null;

    /// <summary>A random variant of a named sound effect, or null.</summary>
    internal static AudioClip? Sound(string word)
        => Sounds.TryGetValue(word, out var l) && l.Count > 0 ? l[Rng.Next(l.Count)] : null;

    private static Stream? Res(string name) => Assembly.GetExecutingAssembly().GetManifestResourceStream("HeavyScrap." + name);
}

internal static class Wav
{
    /// <summary>Reads a PCM .wav stream (16-bit only) into an AudioClip.</summary>
    public static AudioClip? Load(Stream? s, string name)
    {
        if (s == null) { Plugin.Log.LogError("HeavyScrap: sound " + name + " is missing."); return null; }
        using (s)
        using (var r = new BinaryReader(s))
        {
            // Skips the 12-byte RIFF header: chunk id, size and WAVE tag.
            r.ReadBytes(12);
            int channels = 1, rate = 44100, bits = 16;
            byte[]? pcm = null;
            // Walks the chunks while an 8-byte chunk header still fits; the fmt chunk replaces the
            // defaults, and reading stops at data.
            while (r.BaseStream.Position < r.BaseStream.Length - 8)
            {
                var id = System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));
                var size = r.ReadInt32();
                if (id == "fmt ") { r.ReadInt16(); channels = r.ReadInt16(); rate = r.ReadInt32(); r.ReadInt32();
                    // Skips any fmt bytes past the standard 16, such as an extension block.
                    r.ReadInt16(); bits = r.ReadInt16(); if (size > 16) r.ReadBytes(size - 16); }
                else if (id == "data") { pcm = r.ReadBytes(size); break; }
                // A chunk of odd size is followed by one pad byte.
                else r.ReadBytes(size + (size & 1));
            }
            if (pcm == null || bits != 16) { Plugin.Log.LogError("HeavyScrap: sound " + name + " isn't 16-bit PCM."); return null; }
            var n = pcm.Length / 2;
            var f = new float[n];
            // Scales each 16-bit sample to the range -1 to 1, so 16384 becomes 0.5.
            for (int i = 0; i < n; i++) f[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f;
            // The length is given in frames per channel, so 1000 interleaved stereo samples give
            // 500 frames.
            var clip = AudioClip.Create(name, n / channels, channels, rate, false);
            clip.SetData(f, 0);
            return clip;
        }
    }
}
