/*
 * Plays a PenScratchProvider through an audio output and forwards pen events to it. TryCreate
 * first tries WASAPI shared mode at the default render device's mix format, then falls back to
 * WaveOut at 44.1 kHz stereo, and returns null if both fail.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
namespace EasyScreenRecorder.Models;
public sealed class PenSoundPlayer : IDisposable
{
    IWavePlayer? _output;
    readonly PenScratchProvider _synth;
    PenSoundPlayer(IWavePlayer Output, PenScratchProvider Synth)
    {
        _output = Output;
        _synth = Synth;
    }
    public static PenSoundPlayer? TryCreate()
    {
        try
        {
            return CreateWasapi();
        }
        catch
        {
        }
        WaveOutEvent? output = null;
        try
        {
            // The fallback converts float samples to 16-bit PCM, with 80 ms latency over three
            // buffers.
            PenScratchProvider synth = new(44_100, 2);
            output = new()
            {
                DesiredLatency = 80,
                NumberOfBuffers = 3
            };
            output.Init(new SampleToWaveProvider16(synth));
            output.Play();
            return new PenSoundPlayer(output, synth);
        }
        catch
        {
            // As in CreateWasapi, the output that failed is released here.
            output?.Dispose();
            return null;
        }
    }
    static PenSoundPlayer CreateWasapi()
    {
        MMDevice device = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        WaveFormat format = device.AudioClient.MixFormat;
        PenScratchProvider synth = new(format.SampleRate, format.Channels);
        // Shared mode with event-driven buffering and 40 ms latency; the provider is built at the
        // mix format's rate and channel count.
        WasapiOut output = new(device, AudioClientShareMode.Shared, true, 40);
        try
        {
            output.Init(new SampleToWaveProvider(synth));
            output.Play();
        }
        catch
        {
            output.Dispose();
            throw;
        }
        return new PenSoundPlayer(output, synth);
    }
    public void PenDown(PenSoundKind Kind) => _synth.PenDown(Kind);
    public void Move(double SpeedDipPerSecond) => _synth.Move(SpeedDipPerSecond);
    public void PenUp() => _synth.PenUp();
    /// <summary>
    /// Clearing _output first makes repeated calls do nothing; errors from stopping or releasing
    /// the device are swallowed.
    /// </summary>
    public void Dispose()
    {
        IWavePlayer? output = _output;
        _output = null;
        if (output == null)
        {
            return;
        }
        try
        {
            output.Stop();
            output.Dispose();
        }
        catch
        {
        }
    }
}
