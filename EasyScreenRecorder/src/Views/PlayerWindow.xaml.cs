using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.Player;

namespace EasyScreenRecorder.Views
{
    /// <summary>Plays a video or audio file: the picture, a seek bar, play/pause, volume and mute.</summary>
    public partial class PlayerWindow : Tao.CustomControl.AppWindow
    {
        private readonly string _filePath;
        private readonly DispatcherTimer _timer;

        private PlayerWindow(string FilePath)
        {
            _filePath = FilePath;
            InitializeComponent();
            Title = Path.GetFileName(FilePath);
            SliderVolume.Value = Media.Volume;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _timer.Tick += (S, E) => UpdatePosition();
            // The display is updated right away, because the timer is stopped while paused.
            Seek.SeekRequested += T => { Media.Seek(T); UpdatePosition(); };
            Media.Ended += (S, E) => UpdatePosition();
            PreviewKeyDown += (S, E) => { if (E.Key == Key.Space) { TogglePlay(); E.Handled = true; } };

            Loaded += Window_Loaded;
            Closed += (S, E) => { _timer.Stop(); Media.Close(); };
        }

        /// <summary>Opens the file in a new player window and starts playing it; any thread may call it.</summary>
        public static void Open(string FileName)
        {
            // The after-recording action may come from the recorder's thread; windows live on the UI thread.
            var App = Application.Current;
            if (App != null && !App.Dispatcher.CheckAccess())
            {
                // Invoke blocks the caller until the window is shown. The recursive call repeats
                // the checks on the UI thread.
                App.Dispatcher.Invoke(() => Open(FileName));
                return;
            }
            if (string.IsNullOrWhiteSpace(FileName) || !File.Exists(FileName))
            {
                ServiceProvider.MessageProvider.ShowError(Tr.Get("FileMissing"));
                return;
            }
            if (!FFmpegLibrary.IsInstalled())
            {
                ServiceProvider.Get<FFmpeg.IFFmpegViewsProvider>().ShowUnavailable();
                return;
            }
            new PlayerWindow(FileName).ShowAndFocus();
        }

        private async void Window_Loaded(object Sender, RoutedEventArgs E)
        {
            string Error = await Media.OpenAsync(_filePath);
            if (Error != null)
            {
                // Closing raises Closed, which stops the timer and closes the media.
                Close();
                ServiceProvider.MessageProvider.ShowError(Tr.Get("PlayerOpenFailed") + Environment.NewLine + Error);
                return;
            }
            if (!Media.IsOpen) return;
            IconAudioOnly.Visibility = Media.HasVideo ? Visibility.Collapsed : Visibility.Visible;
            Seek.Duration = Media.Duration;
            RunTotal.Text = VideoTools.FormatTime(TimeSpan.FromSeconds(Media.Duration));
            TogglePlay();
        }

        private void Play_Click(object Sender, RoutedEventArgs E) => TogglePlay();

        private void Media_MouseLeftButtonUp(object Sender, MouseButtonEventArgs E) => TogglePlay();

        private void TogglePlay()
        {
            Media.TogglePlay();
            // The timer is started even when this call paused playback. UpdatePosition then stops
            // it again.
            _timer.Start();
            UpdatePosition();
        }

        private void UpdatePosition()
        {
            // While the user drags the seek bar, its position is left alone so the thumb does not
            // jump back.
            if (!Seek.IsScrubbing) Seek.Position = Media.Position;
            RunCurrent.Text = VideoTools.FormatTime(TimeSpan.FromSeconds(Media.Position));
            // If the resource is missing, the icon keeps its current geometry.
            if (TryFindResource(Media.IsPlaying ? "Icon.Pause" : "Icon.Play") is System.Windows.Media.Geometry G) IconPlay.Data = G;
            // The timer runs only while playing; a seek or the end updates the display once.
            if (!Media.IsPlaying) _timer.Stop();
        }

        private void Volume_Changed(object Sender, RoutedPropertyChangedEventArgs<double> E)
        {
            // The slider holds a double, and the player volume is a float.
            Media.Volume = (float)E.NewValue;
        }

        private void Mute_Click(object Sender, RoutedEventArgs E) => Media.IsMuted = CheckMute.IsChecked == true;
    }
}
