using EasyScreenRecorder.Audio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;

namespace EasyScreenRecorder.Models
{
  /// <summary>
  /// Synthesises notification sounds at runtime (bell-like: sum of harmonics with
  /// exponential decay) and plays them.
  /// Players and their (blocking) initialisation are cached per kind and reused.
  /// </summary>
  internal static class SoundSynth
  {
    /// <summary>
    /// The first call for each kind builds and loads the sound under the lock, so it blocks; later
    /// calls only start playback. All errors are ignored.
    /// </summary>
    public static void Play(SoundKind Kind)
    {
      try {
        SoundPlayer player;
        lock (Sync) {
          if (!Players.TryGetValue(Kind, out player)) {
            // The player reads from this stream, so it is cached with the player and never
            // disposed.
            player = new SoundPlayer(new MemoryStream(CreateWav(Kind)));
            player.Load(); // once per kind
            Players[Kind] = player;
          }
        }
        player.Play();
      } catch { }
    }

    private const int SampleRate = 44100;
    private static readonly object Sync = new object();
    private static readonly Dictionary<SoundKind, SoundPlayer> Players = new Dictionary<SoundKind, SoundPlayer>();

    /// <summary>
    /// Each kind's sound, followed by the trailing silence.
    /// </summary>
    private static byte[] CreateWav(SoundKind Kind)
    {
      List<float> buf = new List<float>();
      switch (Kind) {
        case SoundKind.Caution: // notification bell
          Bell(buf, 0, 1000, 90, 0.55f, 38);
          break;
        case SoundKind.Start: // bell two-tone ascending
          Bell(buf, 0, 784, 140, 0.5f, 14);
          Bell(buf, 110, 1175, 320, 0.55f, 9);
          break;
        case SoundKind.Stop: // bell two-tone descending
          Bell(buf, 0, 1175, 140, 0.5f, 14);
          Bell(buf, 110, 784, 320, 0.55f, 9);
          break;
        case SoundKind.Pause: // bell: soft short ding
          Bell(buf, 0, 880, 160, 0.5f, 18);
          break;
        case SoundKind.Error: // two muffled noise bursts
          Noise(buf, 0, 28, 0.55f, 90);
          Noise(buf, 55, 40, 0.45f, 70);
          break;
        case SoundKind.Canceled: // low descending buzz
          Buzz(buf, 0, 196, 140, 0.45f);
          Buzz(buf, 190, 165, 220, 0.45f);
          break;
        case SoundKind.Complete: // bell two-tone bright
          Bell(buf, 0, 1319, 260, 0.5f, 10);
          Bell(buf, 120, 1760, 320, 0.4f, 9);
          break;
        case SoundKind.Countdown: // bell: short high tick
          Bell(buf, 0, 1568, 50, 0.4f, 70);
          break;
        case SoundKind.Click: // very short click
          Bell(buf, 0, 2800, 12, 0.3f, 300);
          break;
        case SoundKind.TakeShot: // digital camera shutter (high click + low thump)
          Bell(buf, 0, 2300, 28, 0.32f, 120);
          Bell(buf, 0, 140, 38, 0.38f, 90);
          break;
      }
      return ToWav(buf);
    }

    // --- Bell-like: harmonic summation with exponential decay ------------
    private static void Bell(List<float> Buffer, double StartMs, double Frequency, double DurationMs, float Gain, double Decay)
    {
      // Milliseconds to samples, e.g. 110 ms × 44100 / 1000 = 4851.
      int start = (int)(StartMs * SampleRate / 1000);
      int n = (int)(DurationMs * SampleRate / 1000);
      // Tones may overlap; they are added into the shared buffer, which grows as needed.
      Ensure(Buffer, start + n);
      for (int i = 0; i < n; i++) {
        double t = (double)i / SampleRate;
        // A 3 ms linear attack avoids a click at the onset; with Decay 38 the level falls to 1/e
        // after about 26 ms.
        double env = Math.Min(1d, t / 0.003) * Math.Exp(-Decay * t);
        double s = Math.Sin(2 * Math.PI * Frequency * t)
                 + 0.35 * Math.Sin(2 * Math.PI * Frequency * 2 * t)
                 + 0.12 * Math.Sin(2 * Math.PI * Frequency * 3 * t);
        // 1.47 = 1 + 0.35 + 0.12, the largest possible harmonic sum, so one tone never peaks above
        // Gain.
        Buffer[start + i] += (float)(s * env * Gain / 1.47);
      }
    }

    // --- Muffled band noise with low-pass --------------------------------------
    private static void Noise(List<float> Buffer, double StartMs, double DurationMs, float Gain, double Decay)
    {
      // The fixed seed makes the Error sound identical every time; both bursts start the same
      // noise sequence.
      Random rnd = new Random(7);
      int start = (int)(StartMs * SampleRate / 1000);
      int n = (int)(DurationMs * SampleRate / 1000);
      Ensure(Buffer, start + n);
      double lp = 0;
      for (int i = 0; i < n; i++) {
        double t = (double)i / SampleRate;
        // One-pole low-pass; the weights 0.55 and 0.45 add up to 1, so the mean level is kept.
        lp = lp * 0.55 + (rnd.NextDouble() * 2 - 1) * 0.45; // low-pass smoothing
        Buffer[start + i] += (float)(lp * Math.Exp(-Decay * t) * Gain);
      }
    }

    // --- Square-like buzz (low, odd harmonics) ----------------------------------
    private static void Buzz(List<float> Buffer, double StartMs, double Frequency, double DurationMs, float Gain)
    {
      int start = (int)(StartMs * SampleRate / 1000);
      int n = (int)(DurationMs * SampleRate / 1000);
      Ensure(Buffer, start + n);
      for (int i = 0; i < n; i++) {
        double t = (double)i / SampleRate;
        // 6 ms fade-in and a fade-out over the last 30 ms, so the tone ends at zero.
        double env = Math.Min(1d, t / 0.006) * Math.Min(1d, (DurationMs / 1000d - t) / 0.03);
        double s = Math.Sin(2 * Math.PI * Frequency * t)
                 + Math.Sin(2 * Math.PI * Frequency * 3 * t) / 3
                 + Math.Sin(2 * Math.PI * Frequency * 5 * t) / 5;
        // The harmonic sum is at most 1 + 1/3 + 1/5 ≈ 1.53; the 0.6 factor holds the peak below
        // about 0.92 × Gain.
        Buffer[start + i] += (float)(s * env * Gain * 0.6);
      }
    }

    private static void Ensure(List<float> Buffer, int Length)
    {
      while (Buffer.Count < Length) Buffer.Add(0);
    }

    private static byte[] ToWav(List<float> Samples)
    {
      // 882 = 44100 × 0.02.
      Ensure(Samples, Samples.Count + 882); // 20 ms of trailing silence
      int dataLen = Samples.Count * 2;
      using (MemoryStream ms = new MemoryStream(44 + dataLen))
      using (BinaryWriter w = new BinaryWriter(ms)) {
        w.Write(new char[] { 'R', 'I', 'F', 'F' });
        // RIFF chunk size excludes its own 8-byte header: 44 - 8 = 36 plus the data.
        w.Write(36 + dataLen);
        w.Write(new char[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
        w.Write(16);
        w.Write((short)1); // PCM
        w.Write((short)1); // mono
        w.Write(SampleRate);
        // 44100 × 1 channel × 16 bits / 8 = 88200; this must change together with SampleRate.
        w.Write(88200); // byte rate = rate * channels * bits / 8
        w.Write((short)2); // block align
        w.Write((short)16); // bits per sample
        w.Write(new char[] { 'd', 'a', 't', 'a' });
        w.Write(dataLen);
        foreach (float v in Samples) {
          // Overlapping tones can exceed ±1; without the clip the cast to short would wrap around.
          float f = Math.Max(-1f, Math.Min(1f, v)); // safety clip
          w.Write((short)(f * 32767));
        }
        return ms.ToArray();
      }
    }
  }
}
