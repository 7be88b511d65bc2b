/*
 * Builds two short mono 16-bit WAV files in memory when the class first loads, and plays one of
 * them per call through SoundPlayer.
 */
using System;
using System.IO;
using System.Media;

namespace Yikou.Core;

/// <summary>
/// A short sine tone synthesized at first use: no audio asset to ship.
/// </summary>
public static class Chime
{
    const int SampleRate = 44_100;

    /// <summary>
    /// High is 880 Hz for 0.16 s, which is 7056 samples; Low is 660 Hz for 0.20 s, which is 8820.
    /// </summary>
    static readonly byte[] High = Tone(frequency: 880, seconds: 0.16);
    static readonly byte[] Low = Tone(frequency: 660, seconds: 0.20);

    /// <summary>High as an inhale begins, low as an exhale begins.</summary>
    public static void Play(bool high)
    {
        // SoundPlayer.Play returns without waiting, so the phase loop is not held up by the tone.
        new SoundPlayer(new MemoryStream(high ? High : Low)).Play();
    }

    static byte[] Tone(double frequency, double seconds)
    {
        int samples = (int)(SampleRate * seconds);
        using var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory))
        {
            writer.Write("RIFF"u8);
            // The RIFF size counts everything after this field: the 36 remaining header bytes plus
            // two bytes per sample.
            writer.Write(36 + samples * 2);
            writer.Write("WAVEfmt "u8);
            writer.Write(16);
            writer.Write((short)1);                     // PCM
            writer.Write((short)1);                     // mono
            writer.Write(SampleRate);
            // Byte rate and block align for one 16-bit channel: 44100 × 2 = 88200 bytes per
            // second, 2 bytes per frame.
            writer.Write(SampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(samples * 2);
            for (int i = 0; i < samples; i++)
            {
                double t = i / (double)SampleRate;
                // A quick attack and an exponential tail: audible without the thud a flat onset makes.
                double attack = Math.Min(1, t / 0.008);
                // At a rate of 18 per second, the tone has fallen to about 6% by the end of the
                // high chime and about 3% by the end of the low one.
                double decay = Math.Exp(-t * 18);
                // Scaled by 0.30, so the peak stays near 9800 of 32767 and the cast to short
                // cannot overflow.
                double wave = Math.Sin(2 * Math.PI * frequency * t) * attack * decay * 0.30;
                writer.Write((short)(wave * short.MaxValue));
            }
            writer.Flush();
            return memory.ToArray();
        }
    }
}
