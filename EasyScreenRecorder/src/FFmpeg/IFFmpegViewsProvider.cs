namespace EasyScreenRecorder.FFmpeg
{
    public interface IFFmpegViewsProvider
    {
        /// <summary>Tells the user that ffmpeg is missing.</summary>
        void ShowUnavailable();
    }
}
