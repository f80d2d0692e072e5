using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using EasyScreenRecorder.Audio;
using NAudio.Wave;

namespace EasyScreenRecorder.Video
{
    /// <summary>
    /// One recording: a thread takes a frame at each frame time and the audio captures deliver
    /// their sound, both into the writer; paused time is left out of both.
    /// </summary>
    internal class Recorder
    {
        private readonly object _sync = new object();
        private readonly IImageProvider _imageProvider;
        private readonly int _frameRate;
        private readonly AudioDeviceItem[] _audioItems;
        private readonly IWaveIn[] _captures;
        private readonly long[] _audioBytes;
        private readonly IVideoFileWriter _writer;
        private readonly Stopwatch _clock = new Stopwatch();
        private readonly ManualResetEventSlim _stopping = new ManualResetEventSlim();
        private Thread _thread;
        private bool _closed;

        /// <summary>Opens the captures and the writer; ImageProvider null records sound only. Takes over ImageProvider.</summary>
        public Recorder(IVideoWriterProvider Writer, string FileName, IImageProvider ImageProvider, int FrameRate, int Quality, IReadOnlyList<AudioDeviceItem> Audio)
        {
            _imageProvider = ImageProvider;
            _frameRate = FrameRate;
            _audioItems = Audio.ToArray();
            _audioBytes = new long[_audioItems.Length];
            _captures = new IWaveIn[_audioItems.Length];
            try
            {
                for (var i = 0; i < _captures.Length; i++)
                    _captures[i] = _audioItems[i].Open();
                _writer = Writer.GetVideoFileWriter(FileName, ImageProvider?.Width ?? 0, ImageProvider?.Height ?? 0, FrameRate, Quality,
                    _captures.Select(M => M.WaveFormat).ToList());
            }
            catch
            {
                Close();
                throw;
            }
        }

        /// <summary>Raised on the frame thread when taking or writing a frame fails; no more frames are written.</summary>
        public event Action<Exception> Failed;

        public void Start()
        {
            _clock.Start();
            for (var i = 0; i < _captures.Length; i++)
            {
                var track = i;
                _captures[i].DataAvailable += (S, E) => OnAudio(track, E.Buffer, E.BytesRecorded);
                _captures[i].StartRecording();
            }
            if (_imageProvider != null)
            {
                _thread = new Thread(WriteFrames) { Name = "Recorder", IsBackground = true };
                _thread.Start();
            }
        }

        public void Pause()
        {
            lock (_sync)
                _clock.Stop();
        }

        public void Resume()
        {
            lock (_sync)
                _clock.Start();
        }

        /// <summary>Ends the recording and finishes the file; returns when it is written.</summary>
        public void Stop()
        {
            _stopping.Set();
            _thread?.Join();
            foreach (var capture in _captures)
                capture.StopRecording();
            Close();
            _writer.Dispose();
        }

        private void Close()
        {
            lock (_sync)
                _closed = true;
            foreach (var capture in _captures.Where(M => M != null))
                capture.Dispose();
            foreach (var item in _audioItems)
                item.PeakLevel = 0;
            _imageProvider?.Dispose();
        }

        private TimeSpan FrameTime(long Frame) => TimeSpan.FromTicks(Frame * TimeSpan.TicksPerSecond / _frameRate);

        private void WriteFrames()
        {
            var buffer = new byte[_imageProvider.Width * _imageProvider.Height * 4];
            long frames = 0;
            try
            {
                while (!_stopping.IsSet)
                {
                    var wait = FrameTime(frames) - _clock.Elapsed;
                    if (wait > TimeSpan.Zero)
                    {
                        _stopping.Wait(wait);
                        continue;
                    }
                    _imageProvider.Capture(buffer);
                    // A frame that came late is repeated, so the video keeps time with the sound.
                    do
                    {
                        _writer.WriteFrame(buffer);
                        frames++;
                    }
                    while (FrameTime(frames + 1) <= _clock.Elapsed);
                }
            }
            catch (Exception Ex)
            {
                Failed?.Invoke(Ex);
            }
        }

        private void OnAudio(int Track, byte[] Buffer, int Count)
        {
            var format = _captures[Track].WaveFormat;
            _audioItems[Track].Measure(format, Buffer, Count);
            lock (_sync)
            {
                if (_closed || !_clock.IsRunning)
                    return;
                // A speaker's capture delivers nothing while nothing plays: the gap is filled with
                // silence, so the sound stays in time with the video.
                var gap = (long)(_clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond) - _audioBytes[Track] - Count;
                gap -= gap % format.BlockAlign;
                if (gap > format.AverageBytesPerSecond / 10)
                {
                    _writer.WriteAudio(Track, new byte[gap], (int)gap);
                    _audioBytes[Track] += gap;
                }
                _writer.WriteAudio(Track, Buffer, Count);
                _audioBytes[Track] += Count;
            }
        }
    }
}
