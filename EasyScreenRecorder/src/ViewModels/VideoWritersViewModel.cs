using System.Collections.Generic;
using EasyScreenRecorder.FFmpeg;
using EasyScreenRecorder.Video;

namespace EasyScreenRecorder.ViewModels
{
    /// <summary>The writers a recording can go through; FFmpeg is the one there is.</summary>
    public class VideoWritersViewModel : NotifyPropertyChanged
    {
        private IVideoWriterProvider _selectedVideoWriterKind;

        public VideoWritersViewModel(FFmpegWriterProvider FFmpeg)
        {
            VideoWriterProviders = new IVideoWriterProvider[] { FFmpeg };
            _selectedVideoWriterKind = FFmpeg;
        }

        public IEnumerable<IVideoWriterProvider> VideoWriterProviders { get; }

        public IVideoWriterProvider SelectedVideoWriterKind
        {
            get => _selectedVideoWriterKind;
            set
            {
                if (Set(ref _selectedVideoWriterKind, value))
                    RaisePropertyChanged(nameof(SelectedVideoWriter));
            }
        }

        /// <summary>The codec of the selected writer; its ToString() is the name shown.</summary>
        public object SelectedVideoWriter => (SelectedVideoWriterKind as FFmpegWriterProvider)?.Codec;
    }
}
