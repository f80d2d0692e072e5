using System;
using System.IO;
using EasyScreenRecorder.FFmpeg;

namespace EasyScreenRecorder.Tests
{
    /// <summary>Points FFmpegService at a temporary folder whose ffmpeg.exe is a link to the system's ffmpeg.</summary>
    public sealed class SystemFFmpeg : IDisposable
    {
        public SystemFFmpeg()
        {
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "esr-ffmpeg-" + Guid.NewGuid())).FullName;
            File.CreateSymbolicLink(Path.Combine(Folder, "ffmpeg.exe"), "/usr/bin/ffmpeg");
            FFmpegService.FFmpegFolder = Folder;
        }

        public string Folder { get; }

        public void Dispose()
        {
            FFmpegService.FFmpegFolder = null;
            Directory.Delete(Folder, true);
        }
    }
}
