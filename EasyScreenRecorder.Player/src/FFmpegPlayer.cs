/*
 * Open loads the libraries, opens the container and starts one demux thread plus one decoder
 * thread per present stream. The caller then drives playback from its own thread through Play,
 * Pause, Seek, Update and the AcquireFrame/ReleaseFrame pair. The demux thread routes packets into
 * two byte-bounded PacketQueues, and the video and audio threads decode them into the FrameQueue
 * and AudioRing. Seek bumps _serial, resets the frame and audio buffers and hands a target to the
 * demux thread, which repositions the file and queues a Flush marker carrying the new serial so
 * each decoder discards stale state and output. Dispose stops the threads before any native
 * context is freed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

using FFmpeg.AutoGen; // https://www.nuget.org/packages/FFmpeg.AutoGen/
using NAudio.Wave;    // https://www.nuget.org/packages/NAudio

namespace EasyScreenRecorder.Player
{
    /// <summary>
    /// Thrown by Open with the reason the libraries or the file could not be used.
    /// </summary>
    public sealed class PlayerException : Exception
    {
        public PlayerException(string Message) : base(Message) { }
    }

    // Plays back a media file in-process: the container is demultiplexed and decoded on
    // background threads using the loaded FFmpeg libraries. Video is converted to BGRA frames;
    // decoded audio is queued for a NAudio output device.
    //
    // Clock model: when audio is present its playback position drives GetClock; otherwise (or
    // once audio has run out) a stopwatch does.
    public sealed partial class FFmpegPlayer : IDisposable
    {
        /// <summary>
        /// Settable so another audio output can be supplied; it receives the AudioRing and a
        /// latency in milliseconds and must return a device already initialized on that source.
        /// </summary>
        public static Func<IWaveProvider, int, IWavePlayer> DeviceFactory { get; set; } = CreateWaveOutDevice;

        /// <summary>
        /// Number of BGRA buffers shared by the decoder and the renderer; decoding blocks in Rent
        /// when every buffer is ready or held.
        /// </summary>
        const int FramePoolSize = 6;
        const int MaxOutputWidth = 1920;
        const int MaxOutputHeight = 1080;
        /// <summary>
        /// Subtracted from delivered audio in the clock, and Update waits at least this long after
        /// the audio fallback before ending playback.
        /// </summary>
        const double AudioLatency = 0.1; // Seconds of audio buffered ahead in the device output.

        FrameQueue _frames;
        // Compressed packet budget per stream.
        readonly PacketQueue _videoPackets = new PacketQueue(24 * 1024 * 1024);
        readonly PacketQueue _audioPackets = new PacketQueue(6 * 1024 * 1024);
        AudioRing _ring;
        IWavePlayer _device;

        /// <summary>
        /// Native contexts owned by this player and freed only in Dispose, after all workers have
        /// stopped.
        /// </summary>
        unsafe AVFormatContext* _format;
        unsafe AVCodecContext* _videoContext;
        unsafe AVCodecContext* _audioContext;
        unsafe SwsContext* _sws;
        unsafe SwrContext* _swr;

        /// <summary>
        /// -1 marks an absent stream; demux routing and PutMarker test these.
        /// </summary>
        int _videoIndex = -1, _audioIndex = -1;
        double _videoTimeBase, _audioTimeBase;
        double _startTime; // Stream start offset (the file's own start_time), subtracted from timestamps.
        double _frameDuration = 1.0 / 30.0;
        int _outputRate, _inputRate;
        /// <summary>
        /// Unmanaged scratch buffer for resampled audio, grown on demand in DecodeAudioFrames and
        /// freed in Dispose.
        /// </summary>
        nint _audioBuffer;
        int _audioBufferSize;

        /// <summary>
        /// Reused sws_scale pointer and stride arrays; only the video thread touches them.
        /// </summary>
        readonly unsafe byte*[] _scaleSource = new byte*[4];
        readonly int[] _scaleSourceStride = new int[4];
        readonly unsafe byte*[] _scaleDestination = new byte*[4];
        readonly int[] _scaleDestinationStride = new int[4];

        Thread _demuxThread, _videoThread, _audioThread;
        /// <summary>
        /// _stop ends every worker loop; _seekRequested is polled by the demux thread and also
        /// aborts a blocked PutBlocking so a seek is not stuck behind a full queue.
        /// </summary>
        volatile bool _stop, _seekRequested;
        double _seekTarget;
        /// <summary>
        /// Generation number of the current seek; each worker keeps its own copy from the last
        /// Flush marker, and the end flags are set only when that copy still matches this field.
        /// </summary>
        volatile int _serial = 1;
        /// <summary>
        /// Written and read together with _seekTarget under _seekLock.
        /// </summary>
        int _seekSerial = 1;
        bool _eof, _videoDone, _disposed;

        readonly object _stateLock = new object();
        readonly object _seekLock = new object();
        readonly Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// _audioFallback switches GetClock to the stopwatch; _needFirstFrame makes the next
        /// AcquireFrame return a frame regardless of the clock, so a seek while paused still shows
        /// a picture.
        /// </summary>
        bool _hasAudio, _hasVideo, _playing, _audioFallback, _finished, _needFirstFrame = true;
        /// <summary>
        /// _frozen is the position reported while not playing; _swBase is the value the stopwatch
        /// counts up from.
        /// </summary>
        double _frozen, _swBase;

        FFmpegPlayer() { }

        public event Action Ended;

        public double Duration { get; private set; }
        public bool HasVideo => _hasVideo;
        public bool HasAudio => _hasAudio;
        public int OutputWidth { get; private set; }
        public int OutputHeight { get; private set; }
        public int SourceWidth { get; private set; }
        public int SourceHeight { get; private set; }
        public string VideoCodec { get; private set; }
        public string AudioCodec { get; private set; }
        public string AudioError { get; private set; }

        public bool IsPlaying => _playing;

        public double Position
        {
            get
            {
                // Clamped to the file: a clock of -0.02 reads 0, and 61.0 on a 60 s file reads 60.
                double Value = Math.Max(0, GetClock());
                return Duration > 0 ? Math.Min(Value, Duration) : Value;
            }
        }

        /// <summary>
        /// Without audio there is no ring, so reads give the defaults and writes are ignored; set
        /// values are clamped to 0..1.
        /// </summary>
        public float Volume { get => _ring?.Volume ?? 1; set { if (_ring != null) _ring.Volume = Math.Max(0, Math.Min(1, value)); } }

        public bool IsMuted { get => _ring?.Muted ?? false; set { if (_ring != null) _ring.Muted = value; } }

        public static FFmpegPlayer Open(string FilePath)
        {
            // The libraries are loaded before construction so Initialize can call ffmpeg directly.
            if (!FFmpegLibrary.EnsureLoaded(out string Error)) throw new PlayerException(Error);
            FFmpegPlayer Player = new FFmpegPlayer();
            // On failure the partly built player is disposed, which frees whatever native state
            // Initialize had created, and the exception propagates.
            try { Player.Initialize(FilePath); return Player; }
            catch { Player.Dispose(); throw; }
        }

        static unsafe string GetErrorMessage(int Error)
        {
            // av_strerror writes a NUL-terminated message into this 512-byte stack buffer.
            byte* Buffer = stackalloc byte[512];
            ffmpeg.av_strerror(Error, Buffer, 512);
            return Marshal.PtrToStringAnsi((nint)Buffer);
        }

        /// <summary>
        /// FFmpeg reports failure as a negative code.
        /// </summary>
        static void Check(int Result, string What) { if (Result < 0) throw new PlayerException(What + ": " + GetErrorMessage(Result)); }

        unsafe void Initialize(string FilePath)
        {
            AVFormatContext* Format = null;
            // The field is assigned only after a successful open, so Dispose never closes a
            // context that failed to open.
            Check(ffmpeg.avformat_open_input(&Format, FilePath, null, null), "Can't open file");
            _format = Format;
            Check(ffmpeg.avformat_find_stream_info(_format, null), "Can't read stream info");

            // Container times are in microseconds; e.g. start_time 1 400 000 gives a 1.4 s offset,
            // which is subtracted from every stream timestamp so playback starts at 0.
            _startTime = _format->start_time != ffmpeg.AV_NOPTS_VALUE ? _format->start_time / 1e6 : 0;
            // A non-positive duration becomes 0, which turns off clamping in Position and Seek and
            // makes Update use Position as the final time.
            Duration = _format->duration > 0 ? _format->duration / 1e6 : 0;

            OpenVideo();
            OpenAudio();
            // At least one stream must be usable; the audio error is appended because audio may
            // have failed to open while there is no video.
            if (!_hasVideo && !_hasAudio) throw new PlayerException("No playable audio or video stream." + (AudioError != null ? " Audio: " + AudioError : ""));

            // The pool exists before the threads start because the video thread rents from it.
            if (_hasVideo) _frames = new FrameQueue(FramePoolSize, OutputWidth, OutputHeight);

            _demuxThread = StartThread(DemuxLoop, "Player demux");
            if (_hasVideo) _videoThread = StartThread(VideoLoop, "Player video");
            if (_hasAudio) _audioThread = StartThread(AudioLoop, "Player audio");
        }

        static Thread StartThread(ThreadStart Body, string Name) { Thread Worker = new Thread(Body) { IsBackground = true, Name = Name }; Worker.Start(); return Worker; }

        /// <summary>
        /// Returns null instead of throwing on any failure, freeing the context it allocated.
        /// </summary>
        unsafe AVCodecContext* OpenDecoder(int StreamIndex, bool MultiThread)
        {
            AVStream* Stream = _format->streams[StreamIndex];
            AVCodec* Codec = ffmpeg.avcodec_find_decoder(Stream->codecpar->codec_id);
            if (Codec == null) return null;
            AVCodecContext* Context = ffmpeg.avcodec_alloc_context3(Codec);
            if (Context == null) return null;
            if (ffmpeg.avcodec_parameters_to_context(Context, Stream->codecpar) < 0) { ffmpeg.avcodec_free_context(&Context); return null; }
            // Lets the decoder interpret packet timestamps in the stream's own time base.
            Context->pkt_timebase = Stream->time_base;
            if (MultiThread) Context->thread_count = 0; // Let FFmpeg choose the thread count.
            if (ffmpeg.avcodec_open2(Context, Codec, null) < 0) { ffmpeg.avcodec_free_context(&Context); return null; }
            return Context;
        }

        static IWavePlayer CreateWaveOutDevice(IWaveProvider Source, int LatencyMilliseconds)
        {
            WaveOutEvent Device = new WaveOutEvent { DesiredLatency = LatencyMilliseconds, NumberOfBuffers = 3 };
            try { Device.Init(Source); return Device; }
            catch { Device.Dispose(); throw; }
        }

        /// <summary>
        /// 100 ms matches the 0.1 s AudioLatency used by the clock.
        /// </summary>
        IWavePlayer CreateDevice() { return DeviceFactory(_ring, 100); }

        public void Play()
        {
            if (_disposed || _playing) return;
            // Playing at the end, or within 50 ms of it, restarts from 0; e.g. on a 60 s file a
            // frozen position of 59.97 triggers Seek(0).
            if (_finished || (Duration > 0 && _frozen >= Duration - 0.05)) Seek(0);
            _playing = true;
            // The stopwatch counts from the frozen position, so the non-audio clock resumes where
            // Pause left it.
            _swBase = _frozen;
            _stopwatch.Restart();
            if (_hasAudio) _device?.Play();
        }

        public void Pause()
        {
            if (_disposed || !_playing) return;
            // Read while still playing, so the frozen value is the live, clamped clock.
            _frozen = Position;
            _playing = false;
            _stopwatch.Stop();
            if (_hasAudio) _device?.Pause();
        }

        public void Seek(double Seconds)
        {
            if (_disposed) return;
            Seconds = Math.Max(0, Seconds);
            if (Duration > 0) Seconds = Math.Min(Seconds, Duration);

            int NewSerial;
            // The serial bump and the clearing of the end flags share _stateLock, so a worker
            // reporting the end of the old serial cannot set them afterwards.
            lock (_stateLock) { NewSerial = ++_serial; _eof = false; _videoDone = false; }
            _frozen = Seconds;
            _needFirstFrame = true;
            _audioFallback = false;
            _finished = false;
            // Buffers are reset before the request is posted, so frames and audio already decoded
            // are discarded and later Publish or Write calls carrying the old serial are rejected.
            _frames?.Reset(NewSerial);
            _ring?.Reset(NewSerial);
            // Target and serial are published together; the demux thread reads both and clears the
            // flag under the same lock.
            lock (_seekLock) { _seekTarget = Seconds; _seekSerial = NewSerial; _seekRequested = true; }
            _swBase = Seconds;
            _stopwatch.Restart();
        }

        double GetClock()
        {
            // While paused the clock stays frozen, so video does not advance.
            if (!_playing) return _frozen;
            if (_hasAudio && !_audioFallback)
            {
                double AudioClock = _ring.GetClock(AudioLatency);
                // If audio ends while video keeps rendering (possible on mixed-duration files), fall
                // back to a stopwatch so the clock keeps counting and playback still completes.
                if (_ring.IsDrained || (_hasVideo && _ring.IsEmpty && _audioPackets.IsEmpty && _videoPackets.IsFull))
                {
                    _audioFallback = true;
                    // The stopwatch continues from the last audio clock, or from _frozen if no
                    // audio has been written since the last reset, so the clock does not jump.
                    _swBase = double.IsNaN(AudioClock) ? _frozen : AudioClock;
                    _stopwatch.Restart();
                    return _swBase;
                }
                // NaN means the ring has no base yet, so the frozen position stands in.
                return double.IsNaN(AudioClock) ? _frozen : AudioClock;
            }
            // E.g. _swBase 12.0 with 0.5 s elapsed gives 12.5.
            return _swBase + _stopwatch.Elapsed.TotalSeconds;
        }

        public void Update()
        {
            if (_disposed || !_playing) return;
            GetClock(); // Drives the audio fallback check while nothing else reads the clock.

            bool Eof, VideoDone;
            lock (_stateLock) { Eof = _eof; VideoDone = _videoDone; }
            // Nothing ends while a seek is pending or before the demuxer reached the end for the
            // current serial.
            if (_seekRequested || !Eof) return;
            // Video must have drained its decoder, and every ready frame must have been taken.
            if (_hasVideo && (!VideoDone || _frames.HasReady)) return;
            // Audio must have switched to the fallback, meaning drained or starved, and
            // AudioLatency must have passed since then so the device can play its buffered tail.
            if (_hasAudio && (!_audioFallback || _stopwatch.Elapsed.TotalSeconds < AudioLatency)) return;

            // Finished; hold the last frame so the caller can keep rendering it.
            double Final = Duration > 0 ? Duration : Position;
            // Ended is raised on the caller's thread after the state is frozen, so handlers see
            // IsPlaying as false.
            _playing = false;
            _finished = true;
            _frozen = Final;
            _stopwatch.Stop();
            _device?.Pause();
            Ended?.Invoke();
        }

        public VideoFrame AcquireFrame()
        {
            if (_disposed || !_hasVideo) return null;
            // While paused, only the first frame after opening or a seek is delivered.
            if (!_playing && !_needFirstFrame) return null; // Nothing new; the caller keeps its picture.
            // With Force the oldest ready frame is returned without comparing its timestamp.
            VideoFrame Frame = _frames.Acquire(GetClock(), _needFirstFrame);
            // The flag clears only when a frame arrives, so calls keep forcing until the decoder
            // has produced one.
            if (Frame != null) _needFirstFrame = false;
            return Frame;
        }

        /// <summary>
        /// The buffer goes back to the pool; a frame that is never released keeps its buffer out of
        /// the pool, and with all six out the decoder waits in Rent.
        /// </summary>
        public void ReleaseFrame(VideoFrame Frame) { if (Frame != null) _frames?.Release(Frame); }

        bool PutBlocking(PacketQueue Queue, PacketItem Item)
        {
            // Waits in 10 ms steps so a stop or seek is noticed; on abort the packet is freed here
            // because the caller no longer owns it.
            while (!Queue.TryPut(Item))
            {
                if (_stop || _seekRequested) { PacketQueue.Free(Item); return false; }
                Queue.WaitForSpace(10);
            }
            return true;
        }

        /// <summary>
        /// TryPut never rejects a non-packet kind, so markers are queued even when the queue is
        /// full.
        /// </summary>
        void PutMarker(PacketKind Kind, int Serial, double Target)
        {
            if (_videoIndex >= 0) _videoPackets.TryPut(new PacketItem { Kind = Kind, Serial = Serial, Target = Target });
            if (_audioIndex >= 0) _audioPackets.TryPut(new PacketItem { Kind = Kind, Serial = Serial, Target = Target });
        }

        unsafe void DemuxLoop()
        {
            AVPacket* Packet = ffmpeg.av_packet_alloc();
            int Serial = 1;
            bool Done = false;
            try
            {
                while (!_stop)
                {
                    if (_seekRequested)
                    {
                        double Target;
                        // This serial is stamped on every later packet until the next seek.
                        lock (_seekLock) { Target = _seekTarget; Serial = _seekSerial; _seekRequested = false; }
                        // The target is converted back to container microseconds including the
                        // start offset; e.g. 10 s with a 1.4 s start gives 11 400 000.
                        long Timestamp = (long)((Target + _startTime) * 1e6);
                        // Seeks to a keyframe at or before the target, falling back to any nearby
                        // position; the decoders then drop output that ends before the target.
                        if (ffmpeg.av_seek_frame(_format, -1, Timestamp, ffmpeg.AVSEEK_FLAG_BACKWARD) < 0)
                            ffmpeg.avformat_seek_file(_format, -1, long.MinValue, Timestamp, long.MaxValue, 0);
                        // Old packets are freed before the Flush marker, so the marker is the
                        // first item each decoder sees for the new serial.
                        _videoPackets.Clear();
                        _audioPackets.Clear();
                        PutMarker(PacketKind.Flush, Serial, Target);
                        // Clearing Done lets reading resume after a seek issued at end of file.
                        Done = false;
                        continue;
                    }
                    // After the end the thread idles until a seek or stop.
                    if (Done) { Thread.Sleep(10); continue; }

                    int Result = ffmpeg.av_read_frame(_format, Packet);
                    if (Result < 0)
                    {
                        if (Result != -ffmpeg.EAGAIN) // End of file (or a read error).
                        {
                            Done = true;
                            // The flag is set only if no newer seek happened meanwhile.
                            lock (_stateLock) { if (Serial == _serial) _eof = true; }
                            PutMarker(PacketKind.Eof, Serial, 0);
                        }
                        continue;
                    }

                    // Packets from other streams are dropped.
                    PacketQueue Queue = Packet->stream_index == _videoIndex ? _videoPackets : Packet->stream_index == _audioIndex ? _audioPackets : null;
                    if (Queue == null) { ffmpeg.av_packet_unref(Packet); continue; }
                    // The data is moved into a fresh packet the queue owns, leaving the reusable
                    // read packet empty for the next av_read_frame.
                    AVPacket* Owned = ffmpeg.av_packet_alloc();
                    ffmpeg.av_packet_move_ref(Owned, Packet);
                    // Account a little above the compressed size to cover codec layout padding.
                    PutBlocking(Queue, new PacketItem { Kind = PacketKind.Packet, Packet = Owned, Serial = Serial, Size = Owned->size + 64 });
                }
            }
            finally { ffmpeg.av_packet_free(&Packet); }
        }

        unsafe void VideoLoop()
        {
            AVFrame* Frame = ffmpeg.av_frame_alloc();
            int Serial = 1;
            double DropBefore = 0, LastPts = double.NaN;
            try
            {
                while (!_stop)
                {
                    PacketItem Item = _videoPackets.Get(20);
                    if (Item == null) continue; // Timed out; check for stop or a newer serial.
                    try
                    {
                        switch (Item.Kind)
                        {
                            case PacketKind.Flush:
                                ffmpeg.avcodec_flush_buffers(_videoContext);
                                // Later frames are stamped with this serial and frames ending
                                // before Target are dropped; LastPts is reset so a missing
                                // timestamp falls back to the target.
                                Serial = Item.Serial; DropBefore = Item.Target; LastPts = double.NaN;
                                break;
                            case PacketKind.Eof:
                                // A null packet switches the decoder to draining, so its buffered
                                // frames come out.
                                ffmpeg.avcodec_send_packet(_videoContext, null);
                                DecodeVideoFrames(Frame, Serial, DropBefore, ref LastPts);
                                lock (_stateLock) { if (Serial == _serial) _videoDone = true; }
                                break;
                            default:
                                ffmpeg.avcodec_send_packet(_videoContext, Item.Packet);
                                DecodeVideoFrames(Frame, Serial, DropBefore, ref LastPts);
                                break;
                        }
                    }
                    finally { PacketQueue.Free(Item); }
                }
            }
            finally { ffmpeg.av_frame_free(&Frame); }
        }

        unsafe void DecodeVideoFrames(AVFrame* Frame, int Serial, double DropBefore, ref double LastPts)
        {
            // Takes every frame the decoder has ready; a negative result, such as needing more
            // input or the end of the stream, ends the loop.
            while (!_stop && ffmpeg.avcodec_receive_frame(_videoContext, Frame) >= 0)
            {
                try
                {
                    long BestTimestamp = Frame->best_effort_timestamp;
                    if (BestTimestamp == ffmpeg.AV_NOPTS_VALUE) BestTimestamp = Frame->pts;
                    // Seconds from the stream start; without a timestamp the frame is placed one
                    // frame after the last, e.g. 5.0 at 1/30 s gives 5.033, or at the seek target
                    // if it is the first frame.
                    double Pts = BestTimestamp != ffmpeg.AV_NOPTS_VALUE ? BestTimestamp * _videoTimeBase - _startTime
                        : (double.IsNaN(LastPts) ? DropBefore : LastPts + _frameDuration);
                    LastPts = Pts;
                    // Frames ending before the seek target are decoded but not shown; at 30 fps
                    // with target 10.0, a frame at 9.95 (ending 9.983) is dropped and one at 9.97
                    // (ending 10.003) is kept.
                    if (Pts + _frameDuration <= DropBefore + 1e-6) continue;

                    // Blocks for a free buffer, giving up if stopping or if a seek made this
                    // serial stale.
                    VideoFrame Target = _frames.Rent(() => _stop || Serial != _serial);
                    if (Target == null) continue;

                    // The cached scaler is reused while source and target sizes and formats stay
                    // the same; it converts to BGRA at the pool's size.
                    _sws = ffmpeg.sws_getCachedContext(_sws, Frame->width, Frame->height, (AVPixelFormat)Frame->format,
                        Target.Width, Target.Height, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BILINEAR, null, null, null);
                    // The rented buffer is returned when no scaler can be built.
                    if (_sws == null) { _frames.Release(Target); continue; }

                    for (uint i = 0; i < 4; i++)
                    {
                        _scaleSource[i] = Frame->data[i];
                        _scaleSourceStride[i] = Frame->linesize[i];
                    }
                    // BGRA is packed, so only plane 0 of the destination is filled in.
                    _scaleDestination[0] = (byte*)Target.Data;
                    _scaleDestinationStride[0] = Target.Stride;
                    ffmpeg.sws_scale(_sws, _scaleSource, _scaleSourceStride, 0, Frame->height, _scaleDestination, _scaleDestinationStride);

                    Target.Pts = Pts;
                    // Publish returns the buffer to the free pool instead of queuing it if a seek
                    // happened meanwhile.
                    _frames.Publish(Target, Serial);
                }
                finally { ffmpeg.av_frame_unref(Frame); }
            }
        }

        unsafe void AudioLoop()
        {
            AVFrame* Frame = ffmpeg.av_frame_alloc();
            int Serial = 1;
            double DropBefore = 0, LastEnd = double.NaN;
            try
            {
                while (!_stop)
                {
                    PacketItem Item = _audioPackets.Get(20);
                    if (Item == null) continue;
                    try
                    {
                        switch (Item.Kind)
                        {
                            case PacketKind.Flush:
                                ffmpeg.avcodec_flush_buffers(_audioContext);
                                ffmpeg.swr_close(_swr); ffmpeg.swr_init(_swr); // Drop the resampler's internal delay.
                                Serial = Item.Serial; DropBefore = Item.Target; LastEnd = double.NaN;
                                break;
                            case PacketKind.Eof:
                                ffmpeg.avcodec_send_packet(_audioContext, null);
                                DecodeAudioFrames(Frame, Serial, DropBefore, ref LastEnd);
                                // Only takes effect if the ring's serial still matches; once the
                                // tail plays out, IsDrained triggers the clock fallback.
                                _ring.MarkEnded(Serial);
                                break;
                            default:
                                ffmpeg.avcodec_send_packet(_audioContext, Item.Packet);
                                DecodeAudioFrames(Frame, Serial, DropBefore, ref LastEnd);
                                break;
                        }
                    }
                    finally { PacketQueue.Free(Item); }
                }
            }
            finally { ffmpeg.av_frame_free(&Frame); }
        }

        unsafe void DecodeAudioFrames(AVFrame* Frame, int Serial, double DropBefore, ref double LastEnd)
        {
            while (!_stop && ffmpeg.avcodec_receive_frame(_audioContext, Frame) >= 0)
            {
                try
                {
                    long BestTimestamp = Frame->best_effort_timestamp;
                    if (BestTimestamp == ffmpeg.AV_NOPTS_VALUE) BestTimestamp = Frame->pts;
                    // A frame without a timestamp continues from where the previous converted
                    // frame ended.
                    double Time = BestTimestamp != ffmpeg.AV_NOPTS_VALUE ? BestTimestamp * _audioTimeBase - _startTime
                        : (double.IsNaN(LastEnd) ? DropBefore : LastEnd);

                    int Input = Frame->nb_samples;
                    // Upper bound on resampler output: pending delay plus this frame, rescaled,
                    // plus 64 spare samples; e.g. 1024 samples from 44100 to 48000 with no delay
                    // gives 1114 + 64 = 1178.
                    int OutputCapacity = (int)((ffmpeg.swr_get_delay(_swr, _inputRate) + Input) * _outputRate / _inputRate) + 64;
                    // Each output sample is counted as 4 bytes, one 16-bit stereo frame in the
                    // ring's format.
                    int NeededLength = OutputCapacity * 4;
                    // The buffer only grows and is reused across frames.
                    if (NeededLength > _audioBufferSize)
                    {
                        if (_audioBuffer != IntPtr.Zero) Marshal.FreeHGlobal(_audioBuffer);
                        _audioBuffer = Marshal.AllocHGlobal(NeededLength);
                        _audioBufferSize = NeededLength;
                    }

                    byte* OutputPointer = (byte*)_audioBuffer;
                    int Written = ffmpeg.swr_convert(_swr, &OutputPointer, OutputCapacity, Frame->extended_data, Input);
                    // No output is normal while the resampler is still buffering input.
                    if (Written <= 0) continue;
                    double Duration = (double)Written / _outputRate;
                    LastEnd = Time + Duration;
                    // LastEnd advances even for dropped frames, so later frames without timestamps
                    // stay in order.
                    if (Time + Duration <= DropBefore) continue;
                    int Skip = 0;
                    if (Time < DropBefore)
                    {
                        // Trims leading samples before the target but keeps at least one; e.g.
                        // Time 9.75, target 10.0 at 48000 Hz skips 12000 samples and Time becomes
                        // 10.0.
                        Skip = Math.Min(Written - 1, (int)((DropBefore - Time) * _outputRate));
                        Time += (double)Skip / _outputRate;
                    }
                    // Offsets are bytes, four per sample; Write blocks while the ring is full and
                    // abandons the rest if the serial changes or the player stops.
                    _ring.Write(Serial, Time, _audioBuffer + Skip * 4, (Written - Skip) * 4, () => _stop);
                }
                finally { ffmpeg.av_frame_unref(Frame); }
            }
        }

        public unsafe void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Every worker loop and timed wait checks _stop; the device is disposed first so it
            // stops pulling from the ring.
            _stop = true;
            _playing = false;
            try { _device?.Dispose(); } catch { }
            _device = null;
            bool Quiescent = true;
            // Each worker gets up to three seconds to exit.
            foreach (Thread Worker in new[] { _demuxThread, _videoThread, _audioThread })
                if (Worker != null && Worker.IsAlive && !Worker.Join(3000)) Quiescent = false;
            // If a worker did not stop, its decoder context and codec state must not be freed out from
            // under it (a use-after-free). Keep the contexts referenced rather than risk a crash.
            if (!Quiescent) return;
            // Queued packets are freed before the contexts that decode them.
            _videoPackets.Clear();
            _audioPackets.Clear();
            if (_sws != null) { ffmpeg.sws_freeContext(_sws); _sws = null; }
            // The free functions take a pointer to a pointer, so a local copy is passed and the
            // field is cleared separately.
            if (_swr != null) { SwrContext* Swr = _swr; ffmpeg.swr_free(&Swr); _swr = null; }
            if (_videoContext != null) { AVCodecContext* Context = _videoContext; ffmpeg.avcodec_free_context(&Context); _videoContext = null; }
            if (_audioContext != null) { AVCodecContext* Context = _audioContext; ffmpeg.avcodec_free_context(&Context); _audioContext = null; }
            if (_format != null) { AVFormatContext* Format = _format; ffmpeg.avformat_close_input(&Format); _format = null; }
            if (_audioBuffer != IntPtr.Zero) { Marshal.FreeHGlobal(_audioBuffer); _audioBuffer = IntPtr.Zero; }
            // Frame buffers go last; a frame still held by the renderer is no longer valid after
            // this.
            _frames?.Dispose();
        }
    }
}
