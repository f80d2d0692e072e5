using System.Collections.Generic;
using System.Linq;
using CameraCapture;
using EasyScreenRecorder.Video;

namespace EasyScreenRecorder.Webcam
{
    /// <summary>The cameras (NoWebcamItem first) and the one the webcam source and overlay use.</summary>
    public class WebcamModel : NotifyPropertyChanged
    {
        private IReadOnlyList<IVideoItem> _availableCams;
        private IVideoItem _selectedCam;

        public WebcamModel()
        {
            Refresh();
        }

        public IReadOnlyList<IVideoItem> AvailableCams
        {
            get => _availableCams;
            private set => Set(ref _availableCams, value);
        }

        /// <summary>A camera, or the NoWebcamItem when there is none.</summary>
        public IVideoItem SelectedCam
        {
            get => _selectedCam;
            set => Set(ref _selectedCam, value ?? NoWebcamItem.Instance);
        }

        /// <summary>Lists the cameras again; the selected one stays when it is still there, else none is selected.</summary>
        public void Refresh()
        {
            var cams = new List<IVideoItem> { NoWebcamItem.Instance };
            cams.AddRange(CameraDevice.GetDevices().Select(M => new WebcamItem(M)));
            AvailableCams = cams;
            SelectedCam = cams.FirstOrDefault(M => M.Name == _selectedCam?.Name);
        }
    }

    public class NoWebcamItem : IVideoItem
    {
        public static NoWebcamItem Instance { get; } = new NoWebcamItem();

        public string Name => Tr.Get("txtNone");

        public IImageProvider GetImageProvider(bool IncludeCursor) => null;
    }

    public class WebcamItem : IVideoItem
    {
        private readonly CameraDevice _device;

        public WebcamItem(CameraDevice Device)
        {
            _device = Device;
        }

        public string Name => _device.Name;

        /// <summary>The camera's frames; IncludeCursor has no meaning for a camera.</summary>
        public IImageProvider GetImageProvider(bool IncludeCursor) => new CameraImageProvider(_device.Open());

        private class CameraImageProvider : IImageProvider
        {
            private readonly CameraStream _stream;

            public CameraImageProvider(CameraStream Stream)
            {
                _stream = Stream;
            }

            public int Width => _stream.Width;

            public int Height => _stream.Height;

            public void Capture(byte[] Buffer) => _stream.ReadFrame(Buffer);

            public void Dispose() => _stream.Dispose();
        }
    }
}
