using System.Linq;
using EasyScreenRecorder.Video;

namespace EasyScreenRecorder.Webcam
{
    /// <summary>Records the selected camera as the video.</summary>
    public class WebcamSourceProvider : VideoSourceProvider
    {
        private readonly WebcamModel _webcam;

        public WebcamSourceProvider(WebcamModel Webcam) : base("SourceWebcam")
        {
            _webcam = Webcam;
            _webcam.PropertyChanged += (S, E) =>
            {
                if (E.PropertyName == nameof(WebcamModel.SelectedCam))
                    RaisePropertyChanged(nameof(Source));
            };
        }

        public override IVideoItem Source => _webcam.SelectedCam;

        /// <summary>Looks for cameras again, so one plugged in since is found, and takes the first when none is selected.</summary>
        public override void OnSelect()
        {
            _webcam.Refresh();
            if (_webcam.SelectedCam is NoWebcamItem)
                _webcam.SelectedCam = _webcam.AvailableCams.ElementAtOrDefault(1);
        }
    }
}
