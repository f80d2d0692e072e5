using System;

namespace EasyScreenRecorder.FFmpeg
{
    public class FFmpegException : Exception
    {
        public FFmpegException(int ExitCode, string Message)
            : base(Message ?? "ffmpeg exited with code " + ExitCode + ".")
        {
            this.ExitCode = ExitCode;
        }

        public int ExitCode { get; }
    }

    public class FFmpegNotFoundException : Exception
    {
        public FFmpegNotFoundException()
            : base("ffmpeg was not found at " + FFmpegService.FFmpegExePath + ".")
        {
        }
    }
}
