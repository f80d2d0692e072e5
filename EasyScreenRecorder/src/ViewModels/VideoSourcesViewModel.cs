using System.Collections.Generic;
using System.Linq;
using EasyScreenRecorder.Video;
using EasyScreenRecorder.Webcam;

namespace EasyScreenRecorder.ViewModels
{
    /// <summary>The video source kinds and the selected one (full screen at start).</summary>
    public class VideoSourcesViewModel : NotifyPropertyChanged
    {
        private readonly IRegionProvider _regionProvider;
        private IVideoSourceProvider _selected;

        public VideoSourcesViewModel(FullScreenSourceProvider FullScreen, ScreenSourceProvider Screen, RegionSourceProvider Region,
            WindowSourceProvider Window, NoVideoSourceProvider NoVideo, WebcamSourceProvider Webcam,
            AroundMouseSourceProvider AroundMouse, PointerSourceProvider Pointer, IRegionProvider RegionProvider)
        {
            _regionProvider = RegionProvider;
            VideoSources = new IVideoSourceProvider[] { FullScreen, Screen, Region, Window, NoVideo, Webcam, AroundMouse, Pointer };
            _selected = FullScreen;
        }

        public IEnumerable<IVideoSourceProvider> VideoSources { get; }

        /// <summary>Selecting a kind runs its OnSelect (picking a screen, a window or a region). Kinds not listed are ignored.</summary>
        public IVideoSourceProvider SelectedVideoSourceKind
        {
            get => _selected;
            set
            {
                if (value == _selected || !Select(value))
                    return;
                value.OnSelect();
            }
        }

        /// <summary>Selects a listed kind again without asking the user anything; the region selector stays as it is for a region.</summary>
        public void RestoreSourceKind(IVideoSourceProvider Provider) => Select(Provider);

        private bool Select(IVideoSourceProvider Provider)
        {
            if (Provider == null || !VideoSources.Contains(Provider))
                return false;
            // The region's frame is shown only while the region is the source.
            if (!(Provider is RegionSourceProvider))
                _regionProvider.SelectorVisible = false;
            Set(ref _selected, Provider, nameof(SelectedVideoSourceKind));
            return true;
        }
    }
}
