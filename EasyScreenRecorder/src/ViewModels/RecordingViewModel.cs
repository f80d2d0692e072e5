using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using EasyScreenRecorder.Audio;
using EasyScreenRecorder.FFmpeg;
using EasyScreenRecorder.Licensing;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.Video;
using EasyScreenRecorder.Webcam;
using Reactive.Bindings;

namespace EasyScreenRecorder.ViewModels
{
    /// <summary>
    /// Starts (after the countdown), pauses, resumes and stops recordings. While the countdown
    /// runs the state is already Recording, with TimerModel.Waiting set. A stopped recording's
    /// file is finished in the background (IsBusy) and stands in the recent list as saving
    /// meanwhile. The state may change on any thread; the recent list and the messages are
    /// handled on the thread of the UI, if there is one.
    /// </summary>
    public class RecordingViewModel : RecordingModel
    {
        private readonly object _sync = new object();
        private readonly Settings _settings;
        private readonly TimerModel _timer;
        private readonly AudioSourceViewModel _audioSource;
        private readonly VideoWritersViewModel _videoWriters;
        private readonly IRecentList _recentList;
        private readonly ISystemTray _systemTray;
        private readonly IAudioPlayer _audioPlayer;
        private readonly List<Task> _saving = new List<Task>();
        private SynchronizationContext _ui;
        private Recorder _recorder;
        private string _fileName;
        private RecentFileType _fileType;

        public RecordingViewModel(Settings Settings, TimerModel TimerModel, AudioSourceViewModel AudioSource, VideoWritersViewModel VideoWriters,
            IRecentList RecentList, ISystemTray SystemTray, IAudioPlayer AudioPlayer)
        {
            _settings = Settings;
            _timer = TimerModel;
            _audioSource = AudioSource;
            _videoWriters = VideoWriters;
            _recentList = RecentList;
            _systemTray = SystemTray;
            _audioPlayer = AudioPlayer;
            _ui = SynchronizationContext.Current;
            RecordCommand = new DelegateCommand(Record);
            PauseCommand = new DelegateCommand(Pause);
            TimerModel.DurationElapsed += StopRecording;
        }

        public new IReadOnlyReactiveProperty<RecorderState> RecorderState => State;

        /// <summary>Starts a recording, or cancels the countdown, or stops the recording.</summary>
        public ICommand RecordCommand { get; }

        /// <summary>Pauses a recording or resumes it.</summary>
        public ICommand PauseCommand { get; }

        /// <summary>True while a stopped recording's file is being finished.</summary>
        public bool IsBusy
        {
            get
            {
                lock (_sync)
                    return _saving.Count > 0;
            }
        }

        /// <summary>Asks whether a running recording may be stopped for the exit, and stops it if so.</summary>
        public bool CanExit()
        {
            if (State.Value == Models.RecorderState.Idle)
                return true;
            if (!_timer.Waiting && !ServiceProvider.MessageProvider.ShowYesNo(Tr.Get("ExitWhileRecording"), Tr.Get("ExitWhileRecordingTitle")))
                return false;
            StopRecording();
            return true;
        }

        /// <summary>Stops a running recording; completes when every file is finished.</summary>
        public Task StopAndWaitAsync()
        {
            StopRecording();
            lock (_sync)
                return Task.WhenAll(_saving.ToArray());
        }

        private void Record()
        {
            _ui = SynchronizationContext.Current ?? _ui;
            if (State.Value != Models.RecorderState.Idle)
            {
                StopRecording();
                return;
            }
            var countdown = _settings.CountdownEnabled ? _settings.PreStartCountdown : 0;
            lock (_sync)
            {
                if (State.Value != Models.RecorderState.Idle)
                    return;
                RecordingMicrophone = _settings.Audio.RecordMicrophone ? _audioSource.SelectedMicrophone : null;
                RecordingSpeaker = _settings.Audio.RecordSpeaker ? _audioSource.SelectedSpeaker : null;
                if (countdown > 0)
                {
                    State.Value = Models.RecorderState.Recording;
                    _timer.StartCountdown(countdown, () => BeginRecording(true));
                    return;
                }
            }
            BeginRecording(false);
        }

        private void BeginRecording(bool AfterCountdown)
        {
            Exception error = null;
            lock (_sync)
            {
                // The countdown may have been cancelled just as it ended.
                if (_recorder != null || State.Value != (AfterCountdown ? Models.RecorderState.Recording : Models.RecorderState.Idle))
                    return;
                try
                {
                    _recorder = CreateRecorder();
                    _recorder.Failed += OnRecorderFailed;
                    _recorder.Start();
                    _timer.Start();
                    State.Value = Models.RecorderState.Recording;
                }
                catch (Exception Ex)
                {
                    error = Ex;
                    if (_recorder != null)
                        Discard(_recorder);
                    _recorder = null;
                    RecordingMicrophone = RecordingSpeaker = null;
                    State.Value = Models.RecorderState.Idle;
                }
            }
            if (error == null)
                _audioPlayer.Play(SoundKind.Start);
            else
                ShowError(error);
        }

        private Recorder CreateRecorder()
        {
            var item = ServiceProvider.Get<VideoSourcesViewModel>().SelectedVideoSourceKind?.Source;
            var audio = new[] { RecordingMicrophone, RecordingSpeaker }.OfType<AudioDeviceItem>().ToList();
            var imageProvider = item?.GetImageProvider(_settings.IncludeCursor);
            // Only the sound-only kind records sound alone.
            if (imageProvider == null && (audio.Count == 0 || !(item is NoVideoItem)))
                throw new InvalidOperationException(Tr.Get("NothingToRecord"));

            _fileType = imageProvider == null ? RecentFileType.Audio : RecentFileType.Video;
            _fileName = NewFileName(imageProvider == null ? (item as NoVideoItem)?.Extension ?? "wav" : "mp4");
            // The selected camera is drawn into a recording of the screen.
            var webcam = imageProvider == null || item is WebcamItem ? null : ServiceProvider.Get<WebcamModel>().SelectedCam?.GetImageProvider(false);
            return new Recorder(_videoWriters.SelectedVideoWriterKind, _fileName, imageProvider,
                LicenseService.CapFrameRate(_settings.Video.FrameRate), LicenseService.CapQuality(_settings.Video.Quality), audio, _settings, webcam);
        }

        /// <summary>A recorder that failed to start is closed as Stop closes it, and the files it began are removed.</summary>
        private void Discard(Recorder Recorder)
        {
            try
            {
                Recorder.Stop();
            }
            catch (Exception)
            {
                // Without its start the file can't be finished; it is removed below.
            }
            // The file, its parts ("name (part 2).mp4"), its side files ("name - webcam.mp4") and their temporary files.
            var name = Path.GetFileNameWithoutExtension(_fileName);
            foreach (var pattern in new[] { ".*", " - *", " (part *" })
                foreach (var file in Directory.GetFiles(Path.GetDirectoryName(_fileName), name + pattern))
                    File.Delete(file);
        }

        /// <summary>Named from the date and time; a name on disk or in the recent list (still saving) gets a number.</summary>
        private string NewFileName(string Extension)
        {
            var folder = _settings.GetOutputPath();
            var name = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
            var file = Path.Combine(folder, name + "." + Extension);
            for (var i = 2; File.Exists(file) || _recentList.Items.OfType<FileRecentItem>().Any(M => M.FileName == file); i++)
                file = Path.Combine(folder, name + " (" + i + ")." + Extension);
            return file;
        }

        private void Pause()
        {
            SoundKind sound;
            lock (_sync)
            {
                if (_recorder == null)
                    return;
                if (State.Value == Models.RecorderState.Recording)
                {
                    _recorder.Pause();
                    _timer.Pause();
                    State.Value = Models.RecorderState.Paused;
                    sound = SoundKind.Pause;
                }
                else
                {
                    _recorder.Resume();
                    _timer.Resume();
                    State.Value = Models.RecorderState.Recording;
                    sound = SoundKind.Start;
                }
            }
            _audioPlayer.Play(sound);
        }

        /// <summary>Cancels the countdown, or stops the recording and finishes its file in the background.</summary>
        private void StopRecording()
        {
            Task task = null;
            FileRecentItem item;
            FileSaveNotification notification;
            lock (_sync)
            {
                if (State.Value == Models.RecorderState.Idle)
                    return;
                var recorder = _recorder;
                _recorder = null;
                RecordingMicrophone = RecordingSpeaker = null;
                if (recorder == null)
                {
                    _timer.CancelCountdown();
                    State.Value = Models.RecorderState.Idle;
                    return;
                }
                _timer.Stop();
                item = new FileRecentItem(_fileName, _fileType) { IsSaving = true };
                notification = new FileSaveNotification(_fileName, _fileType);
                task = new Task(() =>
                {
                    Finish(recorder, item, notification);
                    lock (_sync)
                        _saving.Remove(task);
                    RaisePropertyChanged(nameof(IsBusy));
                });
                // Busy before Idle: whoever sees Idle sees the file still being finished.
                _saving.Add(task);
                State.Value = Models.RecorderState.Idle;
            }
            RaisePropertyChanged(nameof(IsBusy));
            _audioPlayer.Play(SoundKind.Stop);
            OnUI(() =>
            {
                _recentList.Add(item);
                _systemTray.ShowNotification(notification);
            });
            task.Start();
        }

        private void Finish(Recorder Recorder, FileRecentItem Item, FileSaveNotification Notification)
        {
            Exception error = null;
            try
            {
                Recorder.Stop();
            }
            catch (Exception Ex)
            {
                error = Ex;
            }
            OnUI(() =>
            {
                if (error == null)
                {
                    Item.IsSaving = false;
                    Notification.Finished = true;
                }
                else
                {
                    Item.RemoveCommand.Execute(null);
                    Notification.Remove();
                }
            });
            if (error != null)
                ShowError(error);
        }

        /// <summary>Taking the frames failed: the recording stops and keeps what it has.</summary>
        private void OnRecorderFailed(Exception Ex)
        {
            StopRecording();
            ShowError(Ex);
        }

        private void ShowError(Exception Ex)
        {
            OnUI(() =>
            {
                if (Ex is FFmpegNotFoundException)
                    ServiceProvider.Get<IFFmpegViewsProvider>().ShowUnavailable();
                else if (Ex is InvalidOperationException)
                    ServiceProvider.MessageProvider.ShowError(Ex.Message);
                else
                    ServiceProvider.MessageProvider.ShowException(Ex, Tr.Get("RecordingFailed"));
            });
        }

        private void OnUI(Action Action)
        {
            var ui = _ui;
            if (ui == null || ui == SynchronizationContext.Current)
                Action();
            else
                ui.Send(M => Action(), null);
        }
    }
}
