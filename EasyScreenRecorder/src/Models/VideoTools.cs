/*
 * Wraps the ffmpeg executable to probe, trim, convert to GIF, compress and extract audio, always
 * writing to a file other than the input. Each job builds one command line string and hands it to
 * RunToFileAsync, which calls RunFFmpegAsync and deletes the output if the run fails or leaves it
 * missing or empty. Probing calls RunFFmpegAsync directly and parses the collected stderr lines.
 * Progress is ffmpeg's time= position divided by the input duration, which is why most jobs probe
 * first. Path helpers pick an unused output name beside the input, and time helpers format and
 * parse editor time text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EasyScreenRecorder.Models
{

    /// <summary>
    /// ffmpeg helpers for local video editing. Output is always written to a new file.
    /// </summary>
    public static class VideoTools
    {
        /// <summary>
        /// Groups 1 to 3 are hours, minutes and seconds (with optional fraction), read by
        /// ParseTime; this one matches the input's total length in probe output.
        /// </summary>
        private static readonly Regex DurationRegex = new Regex(@"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)", RegexOptions.Compiled);
        /// <summary>
        /// Matches the running position ffmpeg prints while encoding; used only for progress.
        /// </summary>
        private static readonly Regex TimeRegex = new Regex(@"time=\s*(\d+):(\d+):(\d+(?:\.\d+)?)", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the stream type of a stream listing line.
        /// </summary>
        private static readonly Regex StreamRegex = new Regex(@"Stream #\d+:\d+.*?:\s*(Video|Audio):", RegexOptions.Compiled);

        /// <summary>
        /// Runs ffmpeg with an input and no output; CheckExitCode is false so a non zero exit still
        /// returns the stderr lines, and LogName is null so no log entry is created.
        /// </summary>
        public static async Task<MediaProbeInfo> ProbeAsync(string Input, CancellationToken Token = default(CancellationToken))
        {
            MediaProbeInfo Info = new MediaProbeInfo();
            List<string> Lines = await RunFFmpegAsync("-hide_banner -i " + Quote(Input), null, null, null, Token, false).ConfigureAwait(false);

            foreach (string Line in Lines)
            {
                // Only the first Duration match is kept.
                if (!Info.Duration.HasValue)
                {
                    Match M = DurationRegex.Match(Line);
                    if (M.Success)
                    {
                        Info.Duration = ParseTime(M);
                    }
                }

                Match Stream = StreamRegex.Match(Line);
                if (Stream.Success)
                {
                    // Cover art is listed as a video stream tagged attached pic; skipping it keeps
                    // an audio file with embedded art from counting as video.
                    if (Stream.Groups[1].Value == "Video" && Line.Contains("attached pic"))
                        continue;
                    if (Stream.Groups[1].Value == "Video")
                        Info.HasVideo = true;
                    else if (Stream.Groups[1].Value == "Audio")
                        Info.HasAudio = true;
                }
            }

            return Info;
        }

        public static async Task<TimeSpan?> GetDurationAsync(string Input, CancellationToken Token = default(CancellationToken))
        {
            return (await ProbeAsync(Input, Token).ConfigureAwait(false)).Duration;
        }

        public static async Task TrimAsync(string Input, TimeSpan Start, TimeSpan End, string Output, bool Precise, IProgress<double> Progress = null, CancellationToken Token = default(CancellationToken))
        {
            if (End <= Start)
            {
                throw new ArgumentException("End must be greater than Start.");
            }
            EnsureNotSameFile(Input, Output);

            // Example: Start 10 s, End 25 s gives Length 15 s and the arguments -ss 10 -i "in" -t
            // 15.
            TimeSpan Length = End - Start;
            StringBuilder Args = new StringBuilder();
            Args.Append("-hide_banner -y");

            // Fast seek before -i plus duration. Frame accurate boundaries need
            // re-encoding, which keeps playback smooth at the price of speed.
            Args.Append(" -ss " + FormatSeconds(Start) + " -i " + Quote(Input) + " -t " + FormatSeconds(Length));

            // Re-encode path: video input gets x264 with a CRF taken from
            // LicenseService.CapCrf(20) plus AAC audio, while audio-only input drops video and
            // picks its codec from the output extension.
            if (Precise)
            {
                MediaProbeInfo Info = await ProbeAsync(Input, Token).ConfigureAwait(false);
                if (Info.HasVideo)
                {
                    Args.Append(string.Format(" -c:v libx264 -preset veryfast -crf {0} -pix_fmt yuv420p", EasyScreenRecorder.Licensing.LicenseService.CapCrf(20)));
                    Args.Append(" -c:a aac -b:a 160k");
                }
                else
                {
                    Args.Append(" -vn ").Append(AudioCodecArgs(Output));
                }
                if (IsMp4Like(Output))
                {
                    Args.Append(" -movflags +faststart");
                }
            }
            else
            {
                // The ? makes each map optional so inputs lacking video or audio still work, and
                // make_zero shifts timestamps so the copy starts at zero.
                Args.Append(" -map 0:v? -map 0:a? -c copy -avoid_negative_ts make_zero");
            }
            Args.Append(' ').Append(Quote(Output));

            // Length, not the input duration, is passed so progress runs over the trimmed span.
            await RunToFileAsync(Args.ToString(), Output, Length, Progress, Token).ConfigureAwait(false);
        }

        /// <summary>High quality GIF via the two pass palette pipeline.</summary>
        public static async Task ConvertToGifAsync(string Input, string Output, int Fps, int Width, IProgress<double> Progress = null, CancellationToken Token = default(CancellationToken))
        {
            EnsureNotSameFile(Input, Output);
            TimeSpan? Duration = await GetDurationAsync(Input, Token).ConfigureAwait(false);

            // Example: Fps 10, Width 640 gives fps=10,scale='min(640,iw)':-1:flags=lanczos, which
            // never upscales and keeps aspect; Width 0 or less keeps the source size.
            string Filters = string.Format("fps={0}", Fps);
            if (Width > 0)
            {
                Filters += string.Format(",scale='min({0},iw)':-1:flags=lanczos", Width);
            }

            // A unique temp name lets concurrent conversions run without sharing a palette; the
            // finally block removes it even on failure or cancellation.
            string Palette = Path.Combine(Path.GetTempPath(), string.Format("esr_palette_{0:N}.png", Guid.NewGuid()));
            try
            {
                // Both passes use the same Filters so the palette is built from the same frames it
                // is applied to; progress maps to 0 to 0.4 for this pass and 0.4 to 1.0 for the
                // next.
                await RunToFileAsync(
                    "-hide_banner -y -i " + Quote(Input) + " -vf \"" + Filters + ",palettegen=stats_mode=diff\" " + Quote(Palette),
                    Palette, Duration, Scale(Progress, 0, 0.4), Token).ConfigureAwait(false);

                await RunToFileAsync(
                    "-hide_banner -y -i " + Quote(Input) + " -i " + Quote(Palette) + " -lavfi \"" + Filters + "[x];[x][1:v]paletteuse=dither=bayer:bayer_scale=5:diff_mode=rectangle\" -loop 0 " + Quote(Output),
                    Output, Duration, Scale(Progress, 0.4, 0.6), Token).ConfigureAwait(false);
            }
            finally
            {
                TryDelete(Palette);
            }
        }

        public static async Task CompressAsync(string Input, string Output, CompressQuality Quality, int MaxHeight = 0, IProgress<double> Progress = null, CancellationToken Token = default(CancellationToken))
        {
            EnsureNotSameFile(Input, Output);
            TimeSpan? Duration = await GetDurationAsync(Input, Token).ConfigureAwait(false);

            int Crf;
            // Lower CRF means higher quality and larger files: High 23, Small 32, any other value
            // 28, then passed through CapCrf.
            switch (Quality)
            {
                case CompressQuality.High: Crf = 23; break;
                case CompressQuality.Small: Crf = 32; break;
                default: Crf = 28; break;
            }

            StringBuilder Args = new StringBuilder();
            // Only the first video stream is kept; audio is optional.
            Args.Append("-hide_banner -y -i " + Quote(Input) + " -map 0:v:0 -map 0:a? ");
            // Example: MaxHeight 720 on a 1080 input gives height trunc(720/2)*2 = 720, a 480
            // input stays 480, and width -2 keeps aspect with an even value.
            if (MaxHeight > 0)
            {
                // Only ever downscale, keep even dimensions for yuv420p.
                Args.Append(string.Format("-vf \"scale=-2:'trunc(min({0},ih)/2)*2'\" ", MaxHeight));
            }
            else
            {
                // Odd sizes are rounded down to even, e.g. 1366x767 becomes 1366x766.
                Args.Append("-vf \"scale=trunc(iw/2)*2:trunc(ih/2)*2\" ");
            }
            Args.Append(string.Format("-c:v libx264 -preset medium -crf {0} -pix_fmt yuv420p ", EasyScreenRecorder.Licensing.LicenseService.CapCrf(Crf)));
            Args.Append(Quality == CompressQuality.Small ? "-c:a aac -b:a 96k " : "-c:a aac -b:a 128k ");
            Args.Append("-movflags +faststart ");
            Args.Append(Quote(Output));

            await RunToFileAsync(Args.ToString(), Output, Duration, Progress, Token).ConfigureAwait(false);
        }

        public static async Task ExtractAudioAsync(string Input, string Output, IProgress<double> Progress = null, CancellationToken Token = default(CancellationToken))
        {
            EnsureNotSameFile(Input, Output);
            MediaProbeInfo Info = await ProbeAsync(Input, Token).ConfigureAwait(false);
            // Fails before starting the conversion when the probe found no audio stream.
            if (!Info.HasAudio)
            {
                throw new VideoToolException(Tr.Get("VideoToolNoAudio"));
            }

            // Takes the first audio stream only, with the codec chosen by the output extension.
            await RunToFileAsync(
                "-hide_banner -y -i " + Quote(Input) + " -vn -map 0:a:0 " + AudioCodecArgs(Output) + " " + Quote(Output),
                Output, Info.Duration, Progress, Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Stream copy trims keep the input extension, and so do precise trims of audio-only input.
        /// </summary>
        public static string GetTrimOutputPath(string Input, bool Precise, bool HasVideo = true)
        {
            string Ext = Path.GetExtension(Input);
            // Re-encode always produces mp4 video.
            if (Precise && HasVideo) Ext = ".mp4";
            return MakeOutputPath(Input, Tr.Get("VideoToolSuffixTrim"), Ext);
        }

        public static string GetGifOutputPath(string Input)
        {
            return MakeOutputPath(Input, null, ".gif");
        }

        public static string GetCompressOutputPath(string Input)
        {
            return MakeOutputPath(Input, Tr.Get("VideoToolSuffixCompress"), ".mp4");
        }

        public static string GetAudioOutputPath(string Input)
        {
            return MakeOutputPath(Input, null, ".mp3");
        }

        /// <summary>
        /// Builds a non existing output path next to the input, e.g. clip_trim.mp4, clip_trim_2.mp4
        /// </summary>
        public static string MakeOutputPath(string Input, string Suffix, string Extension)
        {
            string Dir = Path.GetDirectoryName(Path.GetFullPath(Input)) ?? "";
            string Name = Path.GetFileNameWithoutExtension(Input);
            if (!string.IsNullOrWhiteSpace(Suffix)) Name += "_" + Suffix;
            // Accepts the extension with or without its leading dot.
            if (!Extension.StartsWith(".")) Extension = "." + Extension;

            string Result = Path.Combine(Dir, Name + Extension);
            int I = 2;
            // Also skips the input's own path, so GetAudioOutputPath("song.mp3") yields song_2.mp3
            // rather than the input itself.
            while (File.Exists(Result) || string.Equals(Result, Path.GetFullPath(Input), StringComparison.OrdinalIgnoreCase))
            {
                Result = Path.Combine(Dir, string.Format("{0}_{1}{2}", Name, I, Extension));
                I++;
            }

            return Result;
        }

        /// <summary>Formats with 100 ms granularity, e.g. 00:00.5 or 01:02:03.4</summary>
        public static string FormatTime(TimeSpan Time)
        {
            // Negative times display as zero.
            if (Time < TimeSpan.Zero) Time = TimeSpan.Zero;
            // Example: 62.47 s becomes 62500 ms and prints 01:02.5; 3723.4 s prints 1:02:03.4.
            TimeSpan Rounded = TimeSpan.FromMilliseconds(Math.Round(Time.TotalMilliseconds / 100) * 100);
            if (Rounded.TotalHours >= 1)
            {
                return string.Format("{0}:{1:00}:{2:00}.{3}", (int)Rounded.TotalHours, Rounded.Minutes, Rounded.Seconds, Rounded.Milliseconds / 100);
            }
            return string.Format("{0:00}:{1:00}.{2}", Rounded.Minutes, Rounded.Seconds, Rounded.Milliseconds / 100);
        }

        public static bool TryParseTime(string Text, out TimeSpan Time)
        {
            Time = TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(Text)) return false;

            // A fullwidth colon, a fullwidth comma or a comma are accepted as separators; commas
            // become the decimal point.
            string[] Parts = Text.Trim().Replace('：', ':').Replace('，', '.').Replace(',', '.').Split(':');
            if (Parts.Length > 3) return false;

            double Seconds = 0;
            // Parts are read left to right, each step multiplying by 60: "1:02:03.5" gives 3723.5
            // s and "90" gives 90 s. Parts are not range checked, so "1:90" gives 150 s.
            foreach (string Part in Parts)
            {
                double V;
                if (!double.TryParse(Part, NumberStyles.Float, CultureInfo.InvariantCulture, out V) || V < 0)
                {
                    return false;
                }
                Seconds = Seconds * 60 + V;
            }
            // Keeps the value well below the point where TimeSpan.FromSeconds would overflow.
            if (double.IsNaN(Seconds) || double.IsInfinity(Seconds) || Seconds > TimeSpan.MaxValue.TotalSeconds / 2)
            {
                return false;
            }

            Time = TimeSpan.FromSeconds(Seconds);
            return true;
        }

        private static string FormatSeconds(TimeSpan Time)
        {
            // Invariant culture keeps '.' as the decimal point for ffmpeg; up to three decimals,
            // e.g. 12.5 s gives "12.5" and 90 s gives "90".
            return Time.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static TimeSpan ParseTime(Match M)
        {
            // Example: 00:01:05.50 gives 0 * 3600 + 1 * 60 + 65.5 s... i.e. 65.5 s.
            int H = int.Parse(M.Groups[1].Value, CultureInfo.InvariantCulture);
            int Min = int.Parse(M.Groups[2].Value, CultureInfo.InvariantCulture);
            double S = double.Parse(M.Groups[3].Value, CultureInfo.InvariantCulture);
            return TimeSpan.FromSeconds(H * 3600 + Min * 60 + S);
        }

        private static async Task RunToFileAsync(string Args, string Output, TimeSpan? Duration, IProgress<double> Progress, CancellationToken Token)
        {
            // Any failure, cancellation included, removes the partial output before the exception
            // propagates.
            try
            {
                await RunFFmpegAsync(Args, Output, Duration, Progress, Token, true).ConfigureAwait(false);
            }
            catch
            {
                TryDelete(Output);
                throw;
            }

            // A zero exit code alone is not trusted; a missing or empty output also counts as
            // failure.
            if (!File.Exists(Output) || new FileInfo(Output).Length == 0)
            {
                TryDelete(Output);
                throw new VideoToolException(Tr.Get("VideoToolFailed"));
            }
            // Completion is reported here because the line handler caps progress at 0.999.
            if (Progress != null) Progress.Report(1);
        }

        /// <summary>
        /// Stderr lines are collected and returned; a non null LogName also opens a log entry named
        /// after that file, and a failure to create it is ignored.
        /// </summary>
        private static async Task<List<string>> RunFFmpegAsync(string Args, string LogName, TimeSpan? Duration, IProgress<double> Progress, CancellationToken Token, bool CheckExitCode)
        {
            Token.ThrowIfCancellationRequested();
            List<string> Lines = new List<string>();

            using (var Process = new Process())
            {
                Process.StartInfo = new ProcessStartInfo
                {
                    FileName = EasyScreenRecorder.FFmpeg.FFmpegService.FFmpegExePath,
                    Arguments = Args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    StandardErrorEncoding = Encoding.UTF8,
                };

                EasyScreenRecorder.FFmpeg.IFFmpegLogEntry Log = null;
                if (LogName != null)
                {
                    try
                    {
                        Log = EasyScreenRecorder.ServiceProvider.Get<EasyScreenRecorder.FFmpeg.IFFmpegLogRepository>()?.CreateNew(Path.GetFileName(LogName), Args);
                    }
                    catch
                    {
                    }
                }

                bool Cancelled = false;
                // Zero, when the duration is unknown, turns progress reporting off.
                double TotalSeconds = Duration.HasValue ? Duration.Value.TotalSeconds : 0;

                // Called on thread pool threads while the process runs, hence the lock on Lines.
                Process.ErrorDataReceived += (S, E) =>
                {
                    if (E.Data == null) return;
                    lock (Lines)
                    {
                        Lines.Add(E.Data);
                    }
                    Log?.Write(E.Data);
                    if (Progress == null || TotalSeconds <= 0) return;
                    Match M = TimeRegex.Match(E.Data);
                    if (!M.Success) return;
                    double Pos = ParseTime(M).TotalSeconds / TotalSeconds;
                    Progress.Report(Math.Max(0, Math.Min(0.999, Pos)));
                };

                try
                {
                    Process.Start();
                }
                catch (Exception Ex)
                {
                    // A start failure is reported with FFmpegNotFoundException's message, keeping
                    // the original exception as inner.
                    throw new VideoToolException(new EasyScreenRecorder.FFmpeg.FFmpegNotFoundException().Message, Ex);
                }
                Process.BeginErrorReadLine();

                // Cancellation kills the process, so WaitForExit returns and the Cancelled flag
                // turns the result into OperationCanceledException rather than an exit code error.
                using (CancellationTokenRegistration Registration = Token.Register(() =>
                {
                    Cancelled = true;
                    try
                    {
                        if (!Process.HasExited) Process.Kill();
                    }
                    catch
                    {
                    }
                }))
                {
                    // WaitForExit blocks, so it runs on the thread pool; the parameterless
                    // overload also waits for redirected stderr events to finish, so Lines is
                    // complete afterwards.
                    int ExitCode = await Task.Run(() =>
                    {
                        Process.WaitForExit();
                        return Process.ExitCode;
                    }).ConfigureAwait(false);

                    if (Cancelled || Token.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(Token);
                    }
                    if (CheckExitCode && ExitCode != 0)
                    {
                        string Tail;
                        lock (Lines)
                        {
                            // Keeps at most the last 8 lines: 20 lines give GetRange(12, 8), 3
                            // lines give GetRange(0, 3).
                            Tail = string.Join(Environment.NewLine, Lines.GetRange(Math.Max(0, Lines.Count - 8), Math.Min(8, Lines.Count)));
                        }
                        throw new VideoToolException(Tr.Get("VideoToolFailed"), Inner: new EasyScreenRecorder.FFmpeg.FFmpegException(ExitCode, null), Details: Tail);
                    }

                    lock (Lines)
                    {
                        // A copy is returned so the caller's list is separate from the one the
                        // handler writes to.
                        return new List<string>(Lines);
                    }
                }
            }
        }

        private static string Quote(string Path)
        {
            return "\"" + Path + "\"";
        }

        private static void EnsureNotSameFile(string Input, string Output)
        {
            // Full paths are compared case-insensitively, so a relative "clip.mp4" and
            // "C:\dir\Clip.mp4" in the same folder count as one file.
            if (string.Equals(System.IO.Path.GetFullPath(Input), System.IO.Path.GetFullPath(Output), StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Output must not be the same file as Input.");
            }
        }

        /// <summary>
        /// Only these containers get +faststart in precise trims.
        /// </summary>
        private static bool IsMp4Like(string Path)
        {
            string Ext = System.IO.Path.GetExtension(Path)?.ToLowerInvariant();
            return Ext == ".mp4" || Ext == ".m4a" || Ext == ".mov";
        }

        private static string AudioCodecArgs(string Output)
        {
            // Example: .mp3 gets LAME VBR quality 2, while an unlisted extension such as .m4a gets
            // AAC at 160k.
            switch (System.IO.Path.GetExtension(Output)?.ToLowerInvariant())
            {
                case ".mp3": return "-c:a libmp3lame -q:a 2";
                case ".wav": return "-c:a pcm_s16le";
                case ".flac": return "-c:a flac";
                case ".ogg": return "-c:a libvorbis -q:a 5";
                default: return "-c:a aac -b:a 160k";
            }
        }

        /// <summary>
        /// Maps a pass's 0 to 1 into a slice of the overall range: From 0.4, Range 0.6 turns a
        /// report of 0.5 into 0.7.
        /// </summary>
        private static IProgress<double> Scale(IProgress<double> Progress, double From, double Range)
        {
            if (Progress == null) return null;
            return new SyncProgress(P => Progress.Report(From + P * Range));
        }

        /// <summary>
        /// Invokes the callback directly on the reporting thread, unlike Progress&lt;T&gt;, which
        /// posts to a captured context.
        /// </summary>
        private class SyncProgress : IProgress<double>
        {
            private readonly Action<double> _action;

            public SyncProgress(Action<double> Action)
            {
                _action = Action;
            }

            public void Report(double Value)
            {
                _action.Invoke(Value);
            }
        }

        /// <summary>
        /// Errors are swallowed so a cleanup failure does not replace the exception RunToFileAsync
        /// rethrows.
        /// </summary>
        private static void TryDelete(string Path)
        {
            try
            {
                if (!string.IsNullOrEmpty(Path) && File.Exists(Path)) File.Delete(Path);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Details carries the last ffmpeg stderr lines; ToString appends them under an FFmpeg: heading
    /// when present.
    /// </summary>
    public class VideoToolException : Exception
    {
        public string Details
        {
            get;
        }

        public VideoToolException(string Message, Exception Inner = null, string Details = null)
            : base(Message, Inner)
        {
            this.Details = Details;
        }

        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(Details))
            {
                return base.ToString() + Environment.NewLine + Environment.NewLine + "FFmpeg:" + Environment.NewLine + Details;
            }
            return base.ToString();
        }
    }
}
