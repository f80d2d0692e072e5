using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using EasyScreenRecorder.Audio;
using NAudio.Wave;

namespace EasyScreenRecorder.Video
{
    /// <summary>
    /// One recording: a thread takes a frame at each frame time and the audio captures deliver
    /// their sound, both into the writer; paused time is left out of both. As Settings say, the webcam picture and the
    /// overlays are drawn into the frames, the webcam also goes to its own file, and each sound source to its own file.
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
        private readonly IVideoFileWriter[] _separateAudio;
        private readonly Settings _settings;
        private readonly IImageProvider _webcam;
        private readonly IVideoFileWriter _webcamWriter;
        private readonly FrameOverlay _overlay;
        private readonly Stopwatch _clock = new Stopwatch();
        private readonly ManualResetEventSlim _stopping = new ManualResetEventSlim();
        private Thread _thread;
        private bool _closed;

        /// <summary>
        /// Opens the captures and the writers; ImageProvider null records sound only, Webcam (with ImageProvider only) null
        /// draws no camera. Takes over ImageProvider and Webcam.
        /// </summary>
        public Recorder(IVideoWriterProvider Writer, string FileName, IImageProvider ImageProvider, int FrameRate, int Quality, IReadOnlyList<AudioDeviceItem> Audio,
            Settings Settings, IImageProvider Webcam = null)
        {
            _imageProvider = ImageProvider;
            _settings = Settings;
            _webcam = Webcam;
            _frameRate = FrameRate;
            _audioItems = Audio.ToArray();
            _audioBytes = new long[_audioItems.Length];
            _captures = new IWaveIn[_audioItems.Length];
            try
            {
                // Beside the file: "name.keys.txt", "name - Microphone (USB).m4a" and so on, "name - webcam.mp4".
                var name = Path.Combine(Path.GetDirectoryName(FileName), Path.GetFileNameWithoutExtension(FileName));
                var extension = Path.GetExtension(FileName);
                if (ImageProvider != null && FrameOverlay.IsWanted(Settings))
                    _overlay = new FrameOverlay(Settings, () => _clock.Elapsed, Settings.Keystrokes.SeparateTextFile ? name + ".keys.txt" : null);
                for (var i = 0; i < _captures.Length; i++)
                    _captures[i] = _audioItems[i].Open();
                _writer = Writer.GetVideoFileWriter(FileName, ImageProvider?.Width ?? 0, ImageProvider?.Height ?? 0, FrameRate, Quality,
                    _captures.Select(M => M.WaveFormat).ToList());
                if (Settings.Audio.SeparateFilePerSource)
                    _separateAudio = _captures.Select((M, I) => Writer.GetVideoFileWriter(
                        name + " - " + string.Concat(_audioItems[I].Name.Select(C => Path.GetInvalidFileNameChars().Contains(C) ? '_' : C)) + (extension == ".mp4" ? ".m4a" : extension),
                        0, 0, FrameRate, Quality, new[] { M.WaveFormat })).ToArray();
                if (_webcam != null && Settings.WebcamOverlay.SeparateFile)
                    _webcamWriter = Writer.GetVideoFileWriter(name + " - webcam.mp4", _webcam.Width, _webcam.Height, FrameRate, Quality, new WaveFormat[0]);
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
            try
            {
                _writer.Dispose();
            }
            finally
            {
                foreach (var writer in (_separateAudio ?? new IVideoFileWriter[0]).Append(_webcamWriter).Where(M => M != null))
                    writer.Dispose();
            }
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
            _webcam?.Dispose();
            _overlay?.Dispose();
        }

        private TimeSpan FrameTime(long Frame) => TimeSpan.FromTicks(Frame * TimeSpan.TicksPerSecond / _frameRate);

        private void WriteFrames()
        {
            var size = new Size(_imageProvider.Width, _imageProvider.Height);
            var buffer = new byte[size.Width * size.Height * 4];
            var webcam = _webcam == null ? null : new byte[_webcam.Width * _webcam.Height * 4];
            long frames = 0;
            try
            {
                while (!_stopping.IsSet)
                {
                    var wait = FrameTime(frames) - _clock.Elapsed;
                    if (wait > TimeSpan.Zero && (_settings.Video.FpsLimit || !_clock.IsRunning))
                    {
                        // Wait(TimeSpan) drops the part below a millisecond: paused, such a wait would spin until Resume.
                        _stopping.Wait(_clock.IsRunning ? wait : TimeSpan.FromMilliseconds(10));
                        continue;
                    }
                    _imageProvider.Capture(buffer);
                    // Not limited to the frame rate, frames are taken without pause and the newest is written at each frame time.
                    if (FrameTime(frames) > _clock.Elapsed)
                        continue;
                    if (webcam != null)
                    {
                        _webcam.Capture(webcam);
                        var overlay = _settings.WebcamOverlay;
                        var camera = new Size(_webcam.Width, _webcam.Height);
                        OverlayRules.Blend(buffer, size.Width, webcam, camera,
                            OverlayRules.PlaceWebcam(size, camera, overlay.XLoc, overlay.YLoc, overlay.Scale), overlay.Opacity / 100.0);
                    }
                    _overlay?.Draw(buffer, size, _imageProvider.ScreenOrigin);
                    // A frame that came late is repeated, so the video keeps time with the sound.
                    do
                    {
                        _writer.WriteFrame(buffer);
                        _webcamWriter?.WriteFrame(webcam);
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
                    var silence = new byte[gap];
                    _writer.WriteAudio(Track, silence, silence.Length);
                    _separateAudio?[Track].WriteAudio(0, silence, silence.Length);
                    _audioBytes[Track] += gap;
                }
                _writer.WriteAudio(Track, Buffer, Count);
                _separateAudio?[Track].WriteAudio(0, Buffer, Count);
                _audioBytes[Track] += Count;
            }
        }
    }
}
