using EasyScreenRecorder.Audio;
using EasyScreenRecorder.Models;
using Reactive.Bindings;

namespace EasyScreenRecorder.ViewModels
{
    /// <summary>
    /// The recorder as the recording bar sees it. It is the RecordingViewModel seen through another
    /// type (the container gives the same instance for both).
    /// </summary>
    public abstract class RecordingModel : NotifyPropertyChanged
    {
        private IAudioItem _recordingMicrophone;
        private IAudioItem _recordingSpeaker;

        /// <summary>Set from any thread.</summary>
        protected ReactivePropertySlim<RecorderState> State { get; } = new ReactivePropertySlim<RecorderState>(Models.RecorderState.Idle);

        public RecorderState RecorderState => State.Value;

        /// <summary>The microphone being recorded; null when it isn't.</summary>
        public IAudioItem RecordingMicrophone
        {
            get => _recordingMicrophone;
            protected set => Set(ref _recordingMicrophone, value);
        }

        public IAudioItem RecordingSpeaker
        {
            get => _recordingSpeaker;
            protected set => Set(ref _recordingSpeaker, value);
        }
    }
}
