/*
 * Synthesizes a pen-on-surface scratching sound as an endless float sample stream. PenDown, Move
 * and PenUp run on the caller's thread and only set volatile fields or bump serial counters. Read
 * runs on the audio thread, takes one snapshot of those per call and renders frames. Every 32
 * frames UpdateControl turns pen state and speed into a target level and retunes the filters from
 * the current Profile. For each frame, Synthesize mixes band-passed hiss with randomly timed grain
 * clicks and a tap transient, and Read then soft-clips the result and applies Volume.
 */
using System;
using System.Threading;
using NAudio.Wave;
namespace EasyScreenRecorder.Models;
public sealed class PenScratchProvider : ISampleProvider
{
    /// <summary>
    /// Time after the last Move during which the pen still counts as moving; at 44100 Hz this
    /// becomes 2646 frames in _stillSamples.
    /// </summary>
    const double StillSeconds = 0.06;
    /// <summary>
    /// Frames between control-rate updates in UpdateControl; filter coefficients stay fixed within
    /// each block.
    /// </summary>
    const int ControlBlock = 32;
    readonly int _sampleRate;
    readonly int _channels;
    volatile int _kind;
    volatile bool _down;
    volatile float _speed;
    /// <summary>
    /// Move and PenDown increment these; Read compares them with _seenMove and _seenTap to notice
    /// events since the previous buffer.
    /// </summary>
    int _moveSerial;
    int _tapSerial;
    /// <summary>
    /// Xorshift state; the constructor forces it odd so it is never zero, since a zero state would
    /// stay zero forever.
    /// </summary>
    uint _rng;
    /// <summary>
    /// Starts far in the past so no sound plays before the first Move; half of int.MaxValue leaves
    /// headroom for the per-buffer increment.
    /// </summary>
    int _samplesSinceMove = int.MaxValue / 2;
    PenSoundKind _activeKind = PenSoundKind.Chalk;
    Profile _profile = Profile.Chalk;
    readonly double _attack,
                    _release,
                    _wobbleCoef,
                    _wobbleCoef2;
    readonly int _stillSamples;
    readonly Biquad _hiss = new(),
                    _grainFilter = new(),
                    _body = new(),
                    _lowPass = new();
    int _seenMove;
    int _seenTap;
    int _controlCountdown;
    /// <summary>
    /// _level follows _targetLevel by the attack or release coefficient each frame; the target
    /// ranges from 0 to 1.2.
    /// </summary>
    double _level,
           _targetLevel;
    double _grainEnv,
           _grainDecay,
           _grainCountdown,
           _grainRate;
    double _wobble,
           _wobble2;
    double _tapEnv;
    /// <summary>
    /// State of the one-pole DC-blocking high-pass at the end of Synthesize.
    /// </summary>
    double _highPassState,
           _highPassPrev;
    public WaveFormat WaveFormat { get; }
    public float Volume { get; set; } = 1;
    public PenScratchProvider(int SampleRate = 44100, int Channels = 1)
    {
        _sampleRate = SampleRate;
        // At least one channel, so the frame division in Read never divides by zero.
        _channels = Math.Max(1, Channels);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, _channels);
        _rng = (uint)(Environment.TickCount | 1);
        // Coefficient(0.008) at 44100 Hz is 1 - exp(-1/352.8), about 0.0028 per frame; the wobble
        // time constants 1/(2π·f) put the smoothing corners at 7 Hz and 1.5 Hz.
        _attack = Coefficient(0.008);
        _release = Coefficient(0.025);
        _wobbleCoef = Coefficient(1.0 / (2 * Math.PI * 7));
        _wobbleCoef2 = Coefficient(1.0 / (2 * Math.PI * 1.5));
        _stillSamples = (int)(StillSeconds * SampleRate);
    }
    /// <summary>
    /// None only turns the sound off and leaves the active profile unchanged. Any other kind bumps
    /// the tap serial so Read plays a single tap transient.
    /// </summary>
    public void PenDown(PenSoundKind Kind)
    {
        _kind = (int)Kind;
        _speed = 0;
        _down = Kind != PenSoundKind.None;
        if (_down)
        {
            Interlocked.Increment(ref _tapSerial);
        }
    }
    /// <summary>
    /// Negative speeds become zero; each call restarts the still timer the next time Read runs.
    /// </summary>
    public void Move(double SpeedDipPerSecond)
    {
        _speed = (float)Math.Max(0, SpeedDipPerSecond);
        Interlocked.Increment(ref _moveSerial);
    }
    /// <summary>
    /// Leaves _kind as it is, so the profile stays selected; the level then fades with the release
    /// coefficient instead of cutting off.
    /// </summary>
    public void PenUp()
    {
        _down = false;
        _speed = 0;
    }
    /// <summary>
    /// Always fills and returns Count samples, so the stream never ends; trailing samples that
    /// don't make a whole frame are zeroed.
    /// </summary>
    public int Read(float[] Buffer, int Offset, int Count)
    {
        int frames = Count / _channels;
        int move = Volatile.Read(ref _moveSerial);
        if (move != _seenMove)
        {
            _seenMove = move;
            _samplesSinceMove = 0;
        }
        int tap = Volatile.Read(ref _tapSerial);
        // A tap that arrives while the pen is already up is consumed here and never played.
        bool tapped = tap != _seenTap;
        _seenTap = tap;
        PenSoundKind kind = (PenSoundKind)_kind;
        // Switching profile zeroes the countdown so the first frame retunes the filters at once
        // rather than up to 32 frames later.
        if (kind != PenSoundKind.None && kind != _activeKind)
        {
            _activeKind = kind;
            _profile = Profile.For(kind);
            _controlCountdown = 0;
        }
        bool down = _down;
        float speed = _speed;
        float volume = Math.Max(0f, Math.Min(1f, Volume));
        if (tapped && down)
        {
            _tapEnv = _profile.Tap;
        }
        for (int frame = 0; frame < frames; ++frame)
        {
            if (--_controlCountdown <= 0)
            {
                _controlCountdown = ControlBlock;
                UpdateControl(down, speed);
            }
            // At 44100 Hz the level covers about 63% of a rising gap in 353 frames and of a
            // falling gap in 1103 frames.
            double rate = _targetLevel > _level ? _attack : _release;
            _level += (_targetLevel - _level) * rate;
            double sample = Synthesize();
            // Soft clip x / (1 + 0.6|x|): an input of 1 becomes 0.625, and the magnitude stays
            // below 1/0.6.
            sample /= 1 + Math.Abs(sample) * 0.6;
            sample *= volume;
            float value = (float)sample;
            int at = Offset + frame * _channels;
            for (int channel = 0; channel < _channels; ++channel)
            {
                // Only the first two channels carry the signal; any further channels of a
                // multichannel format get silence.
                Buffer[at + channel] = channel < 2 ? value : 0f;
            }
        }
        // Counted per buffer rather than per frame, so the still timeout is only as fine as the
        // buffer size; the cap keeps the counter from overflowing.
        if (_samplesSinceMove < int.MaxValue / 2)
        {
            _samplesSinceMove += frames;
        }
        for (int i = frames * _channels; i < Count; ++i)
        {
            Buffer[Offset + i] = 0;
        }
        return Count;
    }
    void UpdateControl(bool Down, float Speed)
    {
        Profile p = _profile;
        // Speed 600 gives gate 0.5 and target sqrt(0.5)·1.05 ≈ 0.74; speeds of 1920 and above hit
        // the 1.6 cap, whose target of 1.33 is cut to 1.2. Pen up, or no Move within
        // _stillSamples, gives 0.
        double gate = Down && _samplesSinceMove < _stillSamples ? Math.Min(1.6, Speed / 1200.0) : 0;
        _targetLevel = gate <= 0 ? 0 : Math.Min(1.2, Math.Sqrt(gate) * 1.05);
        double l = Math.Min(1.0, _level);
        _hiss.SetBandPass(_sampleRate, p.HissLow + (p.HissHigh - p.HissLow) * l, p.HissQ);
        _grainFilter.SetBandPass(_sampleRate, p.GrainFreq * (0.9 + 0.25 * l), p.GrainQ);
        _body.SetBandPass(_sampleRate, p.BodyFreq, 1.4);
        _lowPass.SetLowPass(_sampleRate, p.LowPass * (0.75 + 0.35 * l), 0.6);
        _grainRate = p.GrainRateBase + p.GrainRateSpeed * l;
        // Chalk's 0.8 ms at 44100 Hz is 35.3 samples, giving a per-sample decay of about 0.972.
        _grainDecay = Math.Exp(-1.0 / (p.GrainMs / 1000.0 * _sampleRate));
    }
    double Synthesize()
    {
        Profile p = _profile;
        double white = Noise();
        double impulse = Noise();
        _wobble += (Noise() - _wobble) * _wobbleCoef;
        _wobble2 += (Noise() - _wobble2) * _wobbleCoef2;
        // The two slowly wandering noise values scale loudness, keeping tone between 0.45 and
        // 1.55.
        double tone = 1 + Clamp(_wobble * 9 + _wobble2 * 14, -0.55, 0.55);
        _grainCountdown -= 1;
        if (_grainCountdown <= 0)
        {
            // Cubing the roll makes most grains quiet, at 25% to 100% of level times tone; a new
            // grain only raises the envelope and never cuts a louder one short.
            double roll = NextUnit();
            double intensity = _level * tone * (0.25 + 0.75 * roll * roll * roll);
            if (intensity > _grainEnv)
            {
                _grainEnv = intensity;
            }
            double rate = Math.Max(1, _grainRate * (0.7 + 0.6 * NextUnit()));
            // Exponentially distributed gaps make grains arrive as a Poisson process with mean
            // spacing sampleRate / rate, about 368 samples for rate 120 at 44100 Hz; the 1e-6
            // floor keeps the logarithm finite.
            _grainCountdown = -Math.Log(Math.Max(1e-6, NextUnit())) * _sampleRate / rate;
        }
        _grainEnv *= _grainDecay;
        double tap = _tapEnv;
        // The tap halves in about 198 samples, roughly 4.5 ms at 44100 Hz.
        _tapEnv *= 0.9965;
        // Grain and tap envelopes gate the same impulse noise, which then excites both the grain
        // and body resonances.
        double excitation = impulse * (_grainEnv + tap);
        double hiss = _hiss.Process(white) * _level * tone * p.HissGain;
        double grain = _grainFilter.Process(excitation) * p.GrainGain;
        double body = _body.Process(excitation) * p.BodyGain;
        double low = _lowPass.Process(hiss + grain + body);
        // y = 0.978·(y_prev + x - x_prev) removes any DC offset from the summed filter chain.
        double high = 0.978 * (_highPassState + low - _highPassPrev);
        _highPassPrev = low;
        _highPassState = high;
        return high * p.Master;
    }
    double Coefficient(double Seconds) => 1 - Math.Exp(-1 / (Seconds * _sampleRate));
    static double Clamp(double V, double Min, double Max) => V < Min ? Min : V > Max ? Max : V;
    double Noise() => NextUnit() * 2 - 1;
    /// <summary>
    /// Xorshift32 step with shifts 13, 17 and 5; the top 24 bits scaled by 2^-24 give a value in
    /// [0, 1).
    /// </summary>
    double NextUnit()
    {
        uint x = _rng;
        x ^= x << 13;
        x ^= x >> 17;
        x ^= x << 5;
        _rng = x;
        return (x >> 8) * (1.0 / (1 << 24));
    }
    sealed class Profile
    {
        public static readonly Profile Chalk = new()
        {
            HissLow = 1200,
            HissHigh = 2800,
            HissQ = 0.85,
            HissGain = 0.55,
            GrainFreq = 2300,
            GrainQ = 1.0,
            GrainGain = 1.5,
            GrainMs = 0.8,
            GrainRateBase = 120,
            GrainRateSpeed = 1300,
            BodyFreq = 600,
            BodyGain = 1.1,
            LowPass = 6000,
            Tap = 0.55,
            Master = 0.42
        };
        public static readonly Profile Felt = new()
        {
            HissLow = 650,
            HissHigh = 1400,
            HissQ = 0.7,
            HissGain = 0.7,
            GrainFreq = 1400,
            GrainQ = 0.8,
            GrainGain = 0.35,
            GrainMs = 1.4,
            GrainRateBase = 30,
            GrainRateSpeed = 220,
            BodyFreq = 380,
            BodyGain = 0.4,
            LowPass = 3200,
            Tap = 0.25,
            Master = 0.32
        };
        public static readonly Profile Soft = new()
        {
            HissLow = 900,
            HissHigh = 2000,
            HissQ = 0.6,
            HissGain = 0.5,
            GrainFreq = 1800,
            GrainQ = 0.8,
            GrainGain = 0.25,
            GrainMs = 1.0,
            GrainRateBase = 15,
            GrainRateSpeed = 120,
            BodyFreq = 420,
            BodyGain = 0.25,
            LowPass = 2800,
            Tap = 0.15,
            Master = 0.2
        };
        public double HissLow;
        public double HissHigh;
        public double HissQ;
        public double HissGain;
        public double GrainFreq;
        public double GrainQ;
        public double GrainGain;
        public double GrainMs;
        public double GrainRateBase;
        public double GrainRateSpeed;
        public double BodyFreq;
        public double BodyGain;
        public double LowPass;
        public double Tap;
        public double Master;
        /// <summary>
        /// None and any unlisted kind fall back to Chalk.
        /// </summary>
        public static Profile For(PenSoundKind Kind) => Kind switch
        {
            PenSoundKind.Felt => Felt,
            PenSoundKind.Soft => Soft,
            _ => Chalk
        };
    }
    /// <summary>
    /// Biquad run in transposed direct form II, with coefficients divided by a0 = 1 + alpha.
    /// </summary>
    sealed class Biquad
    {
        double _b0,
               _b1,
               _b2,
               _a1,
               _a2;
        double _z1,
               _z2;
        public void SetBandPass(double SampleRate, double Frequency, double Q)
        {
            // Capping at 0.45 of the sample rate keeps w0 below π; this band-pass has a gain of 1
            // at its centre.
            double w0 = 2 * Math.PI * Math.Min(Frequency, SampleRate * 0.45) / SampleRate;
            double alpha = Math.Sin(w0) / (2 * Q);
            double norm = 1 + alpha;
            _b0 = alpha / norm;
            _b1 = 0;
            _b2 = -alpha / norm;
            _a1 = -2 * Math.Cos(w0) / norm;
            _a2 = (1 - alpha) / norm;
        }
        public void SetLowPass(double SampleRate, double Frequency, double Q)
        {
            double w0 = 2 * Math.PI * Math.Min(Frequency, SampleRate * 0.45) / SampleRate;
            double alpha = Math.Sin(w0) / (2 * Q);
            double cos = Math.Cos(w0);
            double norm = 1 + alpha;
            _b0 = (1 - cos) / 2 / norm;
            _b1 = (1 - cos) / norm;
            _b2 = (1 - cos) / 2 / norm;
            _a1 = -2 * cos / norm;
            _a2 = (1 - alpha) / norm;
        }
        /// <summary>
        /// Retuning between calls keeps _z1 and _z2, so changing coefficients doesn't reset the
        /// filter.
        /// </summary>
        public double Process(double X)
        {
            double y = _b0 * X + _z1;
            _z1 = _b1 * X - _a1 * y + _z2;
            _z2 = _b2 * X - _a2 * y;
            return y;
        }
    }
}
