// Job 19 and Wav's refusals: decoding the embedded .wav format and playing a sound.
using System.IO;
using HeavyScrap;
using UnityEngine;
using Xunit;

/// <summary>
/// Builds small in-memory WAV streams to check that Wav.Load decodes 16-bit PCM into clips,
/// counting samples per channel, and that it refuses other bit depths and null streams with a
/// logged reason. It also checks that Sfx.Play bumps a play count, queues a named one-shot on the
/// target's AudioSource and sends one walkie-talkie transmission.
/// </summary>
public class SoundTests
{
    /// <summary>
    /// Writes a 44-byte RIFF header with a 16-byte PCM fmt chunk at 22050 Hz, but always stores
    /// samples as 16-bit values whatever bits says.
    /// </summary>
    private static MemoryStream Wave(short channels, short bits, short[] samples)
    {
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        w.Write("RIFF"u8.ToArray()); w.Write(36 + samples.Length * 2); w.Write("WAVE"u8.ToArray());
        w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(22050); w.Write(22050 * channels * bits / 8);
        w.Write((short)(channels * bits / 8)); w.Write(bits);
        w.Write("data"u8.ToArray()); w.Write(samples.Length * 2);
        foreach (var x in samples) w.Write(x);
        // Rewinds so reading starts at the RIFF tag.
        s.Position = 0;
        return s;
    }

    [Fact]
    public void SoundsDecodeToClipsAndPlayOnTheCargoAndTheRadios()
    {
        var w = Play.Start();
        var samples = new short[1000];
        // 16384 / 32768 gives the 0.5 expected as the first decoded float.
        samples[0] = 16384;
        var mono = Wav.Load(Wave(1, 16, samples), "mono");
        var stereo = Wav.Load(Wave(2, 16, samples), "stereo");
        Assert.Equal((1000, 1, 22050), (mono.samples, mono.channels, mono.frequency));
        // 1000 values over two channels make 500 frames.
        Assert.Equal((500, 2), (stereo.samples, stereo.channels));
        Assert.Equal(0.5f, mono.data[0]);

        var c = w.SpawnSafe();
        // Earlier plays may already be counted, so the check is relative.
        int before = Sfx.Played.TryGetValue("creak", out var n) ? n : 0;
        Sfx.Play(c, "creak", 0.7f);
        Assert.Equal(before + 1, Sfx.Played["creak"]);
        Assert.Equal(("HeavyScrap_creak", 0.7f), (c.GetComponent<AudioSource>().OneShots[^1].clip.name, c.GetComponent<AudioSource>().OneShots[^1].volume));
        Assert.Equal(1, WalkieTalkie.Transmitted);
    }

    [Fact]
    public void OtherBitDepthsAndMissingStreamsAreRefused()
    {
        Play.Start();
        // Only the header claims 8 bits.
        Assert.Null(Wav.Load(Wave(1, 8, new short[10]), "eight"));
        Assert.True(Play.Logged("sound eight isn't 16-bit PCM"));
        Assert.Null(Wav.Load(null, "gone"));
        Assert.True(Play.Logged("sound gone is missing"));
    }
}
