using EasyScreenRecorder.Models;
using EasyScreenRecorder.ViewModels;
using Reactive.Bindings;

namespace EasyScreenRecorder
{
    /// <summary>
    /// The application resource "ServiceLocator": windows that are not built by the container
    /// (CaptureToolbar, the main window) bind to the container's objects through it.
    /// </summary>
    public class ServiceLocator
    {
        public Settings Settings => ServiceProvider.Get<Settings>();

        public ShellViewModel ShellViewModel => ServiceProvider.Get<ShellViewModel>();

        public RecordOptionsViewModel RecordOptionsViewModel => ServiceProvider.Get<RecordOptionsViewModel>();

        public MainStatusViewModel MainStatusViewModel => ServiceProvider.Get<MainStatusViewModel>();

        public RecordingViewModel RecordingViewModel => ServiceProvider.Get<RecordingViewModel>();

        /// <summary>The recorder's state; RecordingViewModel hides its base's plain RecorderState, which a binding path can't tell apart.</summary>
        public IReadOnlyReactiveProperty<RecorderState> RecorderState => RecordingViewModel.RecorderState;

        public AudioSourceViewModel AudioSourceViewModel => ServiceProvider.Get<AudioSourceViewModel>();

        public VideoWritersViewModel VideoWritersViewModel => ServiceProvider.Get<VideoWritersViewModel>();

        public AboutViewModel AboutViewModel => ServiceProvider.Get<AboutViewModel>();

        public Webcam.WebcamModel WebcamModel => ServiceProvider.Get<Webcam.WebcamModel>();
    }
}
