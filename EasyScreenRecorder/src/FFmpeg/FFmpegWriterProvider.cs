using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using EasyScreenRecorder.Video;
using NAudio.Wave;

namespace EasyScreenRecorder.FFmpeg
{
    /// <summary>
    /// Writes with ffmpeg as Settings say when a writer is opened: the AAC bitrate (Audio.Quality), a standard MP4 with its
    /// index first or else a fragmented one (Video.RemuxToStandardMp4), and a new file every Video.SegmentLength, joined at
    /// the end with Video.SegmentMerge.
    /// </summary>
    public class FFmpegWriterProvider : IVideoWriterProvider
    {
        private readonly Settings _settings;

        public FFmpegWriterProvider(Settings Settings)
        {
            _settings = Settings;
        }

        public string Name => "FFmpeg";

        /// <summary>What it writes; shown as the selected writer.</summary>
        public string Codec => "H.264 (x264) + AAC";

        public IVideoFileWriter GetVideoFileWriter(string FileName, int Width, int Height, int FrameRate, int Quality, IReadOnlyList<WaveFormat> AudioFormats)
        {
            var video = _settings.Video;
            var bitrate = _settings.Audio.Quality;
            var movFlags = video.RemuxToStandardMp4 ? "+faststart" : "+frag_keyframe+empty_moov+default_base_moof";
            if (!video.SegmentEnabled || Width <= 0 || Height <= 0)
                return new FFmpegWriter(FileName, Width, Height, FrameRate, Quality, AudioFormats, bitrate, movFlags);
            // Parts that are joined get the MP4 flags only once joined.
            var merge = video.SegmentMerge;
            return new SegmentedWriter(FileName, Math.Max(1, (long)Math.Round(video.SegmentLength.TotalSeconds * FrameRate)), merge ? movFlags : null,
                Part => new FFmpegWriter(Part, Width, Height, FrameRate, Quality, AudioFormats, bitrate, merge ? null : movFlags));
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// The frames go as raw BGRA video to ffmpeg's standard input and are encoded with libx264;
    /// each sound track is written to a WAV file beside the output while recording, and Dispose
    /// muxes them into the file (mixed into one track) with a second ffmpeg run.
    /// </summary>
    internal class FFmpegWriter : IVideoFileWriter
    {
        private readonly string _fileName;
        private readonly string _videoFile;
        private readonly string[] _audioFiles;
        private readonly WaveFileWriter[] _audio;
        private readonly Process _video;
        private readonly int _audioBitrate;
        private readonly string[] _movFlags;
        private readonly List<string> _videoLines = new List<string>();
        private bool _disposed;

        /// <param name="AudioBitrate">kbit/s of AAC sound.</param>
        /// <param name="MovFlags">ffmpeg's -movflags for an MP4 output, or null.</param>
        public FFmpegWriter(string FileName, int Width, int Height, int FrameRate, int Quality, IReadOnlyList<WaveFormat> AudioFormats, int AudioBitrate, string MovFlags)
        {
            if (!FFmpegService.FFmpegExists)
                throw new FFmpegNotFoundException();

            _fileName = FileName;
            _audioBitrate = AudioBitrate;
            _movFlags = MovFlags != null && FileName.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ? new[] { "-movflags", MovFlags } : new string[0];
            _audioFiles = AudioFormats.Select((F, I) => FileName + ".audio" + I + ".wav").ToArray();
            if (Width > 0 && Height > 0)
            {
                // With sound the video is muxed into the output at the end.
                _videoFile = _audioFiles.Length == 0 ? FileName : FileName + ".video.mp4";
                // Quality 100 gives CRF 18, 70 gives 28, 1 gives 51.
                var crf = (int)Math.Round(51 - Quality * 0.33);
                _video = Start(_videoLines, _videoFile, new[]
                {
                    "-f", "rawvideo", "-pix_fmt", "bgra", "-s", Width + "x" + Height, "-framerate", FrameRate.ToString(CultureInfo.InvariantCulture), "-i", "-",
                    // x264's yuv420p needs even sizes.
                    "-vf", "pad=ceil(iw/2)*2:ceil(ih/2)*2", "-c:v", "libx264", "-preset", "veryfast", "-crf", crf.ToString(CultureInfo.InvariantCulture),
                    "-pix_fmt", "yuv420p"
                }.Concat(_videoFile == FileName ? _movFlags : new string[0]).Append(_videoFile).ToArray());
            }
            _audio = AudioFormats.Select((F, I) => new WaveFileWriter(_audioFiles[I], F)).ToArray();
        }

        public void WriteFrame(byte[] Buffer) => _video.StandardInput.BaseStream.Write(Buffer, 0, Buffer.Length);

        public void WriteAudio(int Track, byte[] Buffer, int Count)
        {
            var writer = _audio[Track];
            lock (writer)
            {
                if (!_disposed)
                    writer.Write(Buffer, 0, Count);
            }
        }

        public void Dispose()
        {
            foreach (var writer in _audio)
            {
                lock (writer)
                {
                    _disposed = true;
                    writer.Dispose();
                }
            }
            if (_video != null)
            {
                try
                {
                    _video.StandardInput.Close();
                }
                catch (IOException)
                {
                    // ffmpeg already ended; Finish tells why.
                }
                Finish(_video, _videoLines);
            }
            if (_audioFiles.Length == 0)
                return;

            var args = new List<string>();
            if (_videoFile != null)
                args.AddRange(new[] { "-i", _videoFile });
            foreach (var file in _audioFiles)
                args.AddRange(new[] { "-i", file });
            var first = _videoFile != null ? 1 : 0;
            if (_videoFile != null)
                args.AddRange(new[] { "-map", "0:v", "-c:v", "copy", "-c:a", "aac" });
            if (_audioFiles.Length > 1)
            {
                var inputs = string.Concat(_audioFiles.Select((F, I) => "[" + (first + I) + ":a]"));
                args.AddRange(new[] { "-filter_complex", inputs + "amix=inputs=" + _audioFiles.Length + ":duration=longest:normalize=0[a]", "-map", "[a]" });
            }
            else
                args.AddRange(new[] { "-map", first + ":a" });
            if (!_fileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                args.AddRange(new[] { "-b:a", _audioBitrate + "k" });
            args.AddRange(_movFlags);
            args.Add(_fileName);

            var lines = new List<string>();
            Finish(Start(lines, _fileName, args.ToArray()), lines);

            foreach (var file in _audioFiles.Append(_videoFile).Where(M => M != null))
                File.Delete(file);
        }

        internal static Process Start(List<string> Lines, string Output, params string[] Args)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(FFmpegService.FFmpegExePath)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardError = true
                }
            };
            process.StartInfo.ArgumentList.Add("-y");
            foreach (var arg in Args)
                process.StartInfo.ArgumentList.Add(arg);

            IFFmpegLogEntry log = null;
            try
            {
                log = ServiceProvider.Get<IFFmpegLogRepository>().CreateNew(Path.GetFileName(Output), string.Join(" ", process.StartInfo.ArgumentList));
            }
            catch (Exception)
            {
                // The log is optional; a missing repository doesn't stop the recording.
            }
            process.ErrorDataReceived += (S, E) =>
            {
                if (E.Data == null)
                    return;
                lock (Lines)
                    Lines.Add(E.Data);
                log?.Write(E.Data);
            };
            process.Start();
            process.BeginErrorReadLine();
            return process;
        }

        internal static void Finish(Process Process, List<string> Lines)
        {
            using (Process)
            {
                Process.WaitForExit();
                if (Process.ExitCode != 0)
                {
                    lock (Lines)
                        throw new FFmpegException(Process.ExitCode, string.Join(Environment.NewLine, Lines.Skip(Math.Max(0, Lines.Count - 8))));
                }
            }
        }
    }
}
