/*
 * Shows a localized error, looked up by the key ShowUnavailable, through the shared message
 * provider, invoking it synchronously on the WPF application dispatcher.
 */
using EasyScreenRecorder.Audio;
using System.Windows;

namespace EasyScreenRecorder.FFmpeg
{
    public class FFmpegViewsProvider : IFFmpegViewsProvider
    {
        public FFmpegViewsProvider(IAudioPlayer AudioPlayer)
        {
        }

        public void ShowUnavailable() =>
            Application.Current.Dispatcher.Invoke(() =>
                ServiceProvider.MessageProvider.ShowError(Tr.Get(nameof(ShowUnavailable)))
            );
    }
}
