/*
 * A window for cutting a time range out of a media file and saving it with FFmpeg, in a fast or a
 * precise mode. Open checks the file and FFmpeg first. On load the preview player opens, and the
 * file is also probed on its own for duration and streams. Position, selection start and end, and
 * duration are fields in seconds. The timeline, buttons, keys and typed times all change these
 * fields and then refresh the display through UpdateRangeUi and UpdatePositionUi. Saving runs
 * TrimAsync with progress and cancellation, and a non-null _cts marks the window as busy.
 */
using EasyScreenRecorder.Models;
using EasyScreenRecorder.Player;
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace EasyScreenRecorder.Views {

    /// <summary>视频裁剪窗口：预览、选择区间、快速/精确两种模式导出</summary>
    public partial class TrimmerWindow : Tao.CustomControl.AppWindow {

        /// <summary>
        /// Private so windows are made only through Open, which checks the file and FFmpeg first.
        /// Events are wired after InitializeComponent because the named controls exist only then.
        /// </summary>
        private TrimmerWindow(string FilePath) {
            _filePath = FilePath;
            InitializeComponent();

            TxtFileName.Text = Path.GetFileName(FilePath);
            TxtFileName.ToolTip = FilePath;

            // Polls the player every 40 ms, about 25 times per second, while playing; TogglePlay
            // starts it and Pause stops it.
            _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(40) };
            _timer.Tick += (S, E) => SyncPosition();

            Media.Volume = 0.6f;
            Media.Ended += (S, E) => Media_Ended();

            // UpdateTimeline is false because the timeline itself asked for this seek and already
            // shows that position.
            Timeline.SeekRequested += T => Seek(T, UpdateTimeline: false);
            // A selection dragged on the timeline is written straight into _start and _end, taking
            // the timeline's values as they are.
            Timeline.SelectionChanged += (S, E) => { _start = Timeline.SelectionStart; _end = Timeline.SelectionEnd; UpdateRangeUi(); };

            TxtStart.KeyDown += TimeBox_KeyDown;
            TxtEnd.KeyDown += TimeBox_KeyDown;
            PreviewKeyDown += Window_PreviewKeyDown;

            Loaded += Window_Loaded;
            Closing += Window_Closing;
            Closed += Window_Closed;

            // Fills the range texts and leaves Save disabled, since _duration is still 0 here.
            UpdateRangeUi();
            UpdatePlayState();
            Mode_Checked(null, null);
        }

        #region 状态

        private readonly string _filePath;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Seconds. It stays 0 until the preview or the probe reports a length, and the range
        /// actions do nothing while it is 0.
        /// </summary>
        private double _duration;
        /// <summary>
        /// _start, _end and _position are seconds within 0.._duration. The button, key and text
        /// paths keep _end - _start at least MinLength.
        /// </summary>
        private double _start;
        private double _end;
        private double _position;
        /// <summary>
        /// True only once the preview has opened; playback code checks it before touching Media.
        /// </summary>
        private bool _mediaOk;
        private bool _isPlaying;
        /// <summary>
        /// Assumed true until ProbeAsync says otherwise; when saving it picks the output path and
        /// the recent-file type.
        /// </summary>
        private bool _hasVideo = true;
        /// <summary>
        /// Non-null only while a trim runs, so it doubles as the busy flag for Save, the range
        /// buttons and closing.
        /// </summary>
        private CancellationTokenSource _cts;
        private string _lastOutput;

        /// <summary>
        /// Shortest selection, in seconds, that can be saved; it is also the Shift+arrow step.
        /// </summary>
        private const double MinLength = 0.1;

        #endregion

        #region 打开/加载

        /// <summary>打开裁剪窗口（自带 FFmpeg 校验）</summary>
        public static void Open(string FilePath) {
            // Returns before any window is created, so no window opens without an existing file
            // and FFmpeg.
            if (string.IsNullOrWhiteSpace(FilePath) || !File.Exists(FilePath)) {
                ServiceProvider.MessageProvider.ShowError(Tr.Get("FileMissing"));
                return;
            }
            if (!FFmpeg.FFmpegService.FFmpegExists) {
                ServiceProvider.Get<FFmpeg.IFFmpegViewsProvider>().ShowUnavailable();
                return;
            }
            new TrimmerWindow(FilePath).ShowAndFocus();
        }

        /// <summary>
        /// The preview opens first, and its duration is used only if none was set. A positive probe
        /// duration then replaces it through SetDuration.
        /// </summary>
        private async void Window_Loaded(object Sender, RoutedEventArgs E) {
            await OpenPreviewAsync();
            // 时长与流信息另行探测（不依赖预览层是否能解码）
            try {
                MediaProbeInfo Info = await VideoTools.ProbeAsync(_filePath);
                _hasVideo = Info.HasVideo;
                if (!Info.HasVideo && Info.HasAudio) ShowPreviewMessage(Tr.Get("TrimAudioOnly"), "Icon.Music");
                if (Info.Duration is TimeSpan D && D.TotalSeconds > 0) SetDuration(D.TotalSeconds);
            } catch (Exception) {
                // 探测失败则沿用预览层报告的时长
            }
        }

        private async System.Threading.Tasks.Task OpenPreviewAsync() {
            // Without the playback library no preview is tried and _mediaOk stays false, so Play
            // stays disabled. Trimming can still work once the probe supplies a duration.
            if (!FFmpegLibrary.IsInstalled()) {
                ShowPreviewMessage(Tr.Get("TrimPreviewNeedsComponent"), "Icon.Film");
                return;
            }
            string Error = await Media.OpenAsync(_filePath);
            // OpenAsync reports through its return value: null means opened and a non-empty string
            // is an error. An empty string returns here and leaves all state as it was.
            if (Error?.Length == 0) return;
            if (Error != null) {                                            // 打不开预览
                _mediaOk = false;
                ShowPreviewMessage(Tr.Get("TrimPreviewUnavailable"), "Icon.Film");
                UpdatePlayState();
                return;
            }
            _mediaOk = true;
            if (Media.HasVideo) PanelPreviewMessage.Visibility = Visibility.Collapsed;
            // The preview's duration is only a fallback; if the probe already set _duration, that
            // value is kept.
            if (_duration <= 0 && Media.Duration > 0) SetDuration(Media.Duration);
            // Applies a position chosen by keys or the timeline before the preview finished
            // opening.
            if (_position > 0) Media.Seek(_position);
            UpdatePlayState();
        }

        private void Media_Ended() {
            // 播完停在结尾；下次点击会从起点重新播放
            Pause();
            _position = _duration;
            UpdatePositionUi();
        }

        private void ShowPreviewMessage(string Message, string IconKey) {
            TxtPreviewMessage.Text = Message;
            if (TryFindResource(IconKey) is System.Windows.Media.Geometry G) IconPreviewMessage.Data = G;
            PanelPreviewMessage.Visibility = Visibility.Visible;
        }

        private void SetDuration(double Seconds) {
            // WasFull means the end still marks the whole file, either unset or within 0.05 s of
            // the old duration, so it follows the new duration. Example: end 0, new length 12.5,
            // end becomes 12.5. End 8 of an old 10, new 9.96, end stays 8. The start is then held
            // at least MinLength before the end: with end 5 and start 4.95, start becomes 4.9.
            bool WasFull = _end <= 0 || Math.Abs(_end - _duration) < 0.05;
            _duration = Seconds;
            if (WasFull) _end = _duration;
            _end = Math.Min(_end, _duration);
            _start = Math.Min(_start, Math.Max(0, _end - MinLength));
            _position = Math.Min(_position, _duration);
            Timeline.Duration = _duration;
            RunTotal.Text = VideoTools.FormatTime(TimeSpan.FromSeconds(_duration));
            UpdateRangeUi();
            UpdatePositionUi();
        }

        #endregion

        #region 播放控制（快捷键设计：Space 播放 / [ 设起点 / ] 设终点 / ← → 跳转）

        private void Play_Click(object Sender, RoutedEventArgs E) => TogglePlay();
        private void Media_MouseLeftButtonUp(object Sender, MouseButtonEventArgs E) => TogglePlay();

        private void TogglePlay() {
            if (!_mediaOk) return;
            if (_isPlaying) {
                Pause();
            } else {
                if (_position >= _duration - 0.05) Seek(0, UpdateTimeline: true);   // 播完再播从头开始
                Media.Play();
                _isPlaying = true;
                _timer.Start();
                UpdatePlayState();
            }
        }

        private void Pause() {
            // The flags, timer and icon are reset even without a working preview, so they always
            // end up in the stopped state.
            if (_mediaOk) Media.Pause();
            _isPlaying = false;
            _timer.Stop();
            SyncPosition();
            UpdatePlayState();
        }

        private void SyncPosition() {
            if (!_mediaOk || !_isPlaying) return;
            // Clamped to the duration so the timeline never gets a position past its end.
            _position = Math.Min(_duration, Media.Position);
            UpdatePositionUi();
        }

        private void Seek(double Seconds, bool UpdateTimeline = true) {
            // Clamps to 0.._duration, so arrow keys pressed past either end stop there; with
            // _duration 0 every seek lands on 0.
            _position = Math.Max(0, Math.Min(_duration, Seconds));
            if (_mediaOk) Media.Seek(_position);
            if (UpdateTimeline) Timeline.Position = _position;
            RunCurrent.Text = VideoTools.FormatTime(TimeSpan.FromSeconds(_position));
        }

        private void UpdatePlayState() {
            BtnPlay.IsEnabled = _mediaOk;
            if (TryFindResource(_isPlaying ? "Icon.Pause" : "Icon.Play") is System.Windows.Media.Geometry G) IconPlay.Data = G;
        }

        private void UpdatePositionUi() {
            Timeline.Position = _position;
            RunCurrent.Text = VideoTools.FormatTime(TimeSpan.FromSeconds(_position));
        }

        #endregion

        #region 裁剪范围

        private void SetStart_Click(object Sender, RoutedEventArgs E) => SetStartHere();
        private void SetEnd_Click(object Sender, RoutedEventArgs E) => SetEndHere();

        private void SetStartHere() {
            if (_duration <= 0) return;
            // The start stays at least MinLength before the file's end. If it would pass the
            // current end, the end jumps to the file's end. Example: duration 10, end 8, position
            // 9.98 gives T 9.9, which is above 7.9, so the end becomes 10 and the start 9.9.
            double T = Math.Min(_position, _duration - MinLength);
            if (T > _end - MinLength) _end = _duration;
            _start = Math.Max(0, T);
            UpdateRangeUi();
        }

        private void SetEndHere() {
            if (_duration <= 0) return;
            // The end is at least MinLength, and if it would cut into the start, the start drops
            // to 0. Example: start 2, position 0.05 gives T 0.1, which is below 2.1, so the start
            // becomes 0 and the end 0.1.
            double T = Math.Max(_position, MinLength);
            if (T < _start + MinLength) _start = 0;
            _end = Math.Min(_duration, T);
            UpdateRangeUi();
        }

        private void UpdateRangeUi() {
            Timeline.SelectionStart = _start;
            Timeline.SelectionEnd = _end;
            // A box with keyboard focus is left alone so text being typed isn't overwritten.
            if (!TxtStart.IsKeyboardFocusWithin) TxtStart.Text = VideoTools.FormatTime(TimeSpan.FromSeconds(_start));
            if (!TxtEnd.IsKeyboardFocusWithin) TxtEnd.Text = VideoTools.FormatTime(TimeSpan.FromSeconds(_end));
            TxtLength.Text = VideoTools.FormatTime(TimeSpan.FromSeconds(Math.Max(0, _end - _start)));
            BtnSave.IsEnabled = _cts == null && _duration > 0 && _end - _start >= MinLength;
            BtnSetStart.IsEnabled = BtnSetEnd.IsEnabled = _cts == null && _duration > 0;
        }

        private void TimeBox_KeyDown(object Sender, KeyEventArgs E) {
            if (E.Key == Key.Return) {
                if (Sender is TextBox Box) { CommitTimeBox(Box); Box.SelectAll(); E.Handled = true; }
            } else if (E.Key == Key.Escape) {
                // Escape throws away the typed text and shows the stored value again.
                if (Sender is TextBox Box) { Box.Text = VideoTools.FormatTime(TimeSpan.FromSeconds(Box == TxtStart ? _start : _end)); Box.SelectAll(); E.Handled = true; }
            }
        }

        private void TimeBox_LostKeyboardFocus(object Sender, KeyboardFocusChangedEventArgs E) {
            if (Sender is TextBox Box) CommitTimeBox(Box);
        }

        private void CommitTimeBox(TextBox Box) {
            bool IsStart = Box == TxtStart;
            // Rejected input leaves the field unchanged, so the next line puts the old value back
            // in the box.
            ApplyTime(IsStart, Box.Text);
            Box.Text = VideoTools.FormatTime(TimeSpan.FromSeconds(IsStart ? _start : _end));
            UpdateRangeUi();
        }

        private void ApplyTime(bool IsStart, string Text) {
            // Unchanged text is ignored, so committing a box never moves the field by formatting
            // rounding and never seeks without need.
            if (Text == VideoTools.FormatTime(TimeSpan.FromSeconds(IsStart ? _start : _end))) return;
            if (_duration <= 0 || !VideoTools.TryParseTime(Text, out TimeSpan T)) return;
            // Values past the end are clamped to the duration. A start must stay MinLength before
            // the end, and an end MinLength after the start; otherwise nothing changes. An
            // accepted value also moves the playhead there.
            double V = Math.Min(T.TotalSeconds, _duration);
            if (IsStart && V <= _end - MinLength) { if (Math.Abs(V - _start) > 0.001) { _start = V; Seek(V); } }
            else if (!IsStart && V >= _start + MinLength) { if (Math.Abs(V - _end) > 0.001) { _end = V; Seek(V); } }
        }

        #endregion

        #region 模式与快捷键

        private void Mode_Checked(object Sender, RoutedEventArgs E) {
            // RadioFast is checked in XAML and raises Checked during InitializeComponent, before
            // TxtModeHint exists; the constructor shows the first hint.
            if (TxtModeHint == null) return;
            TxtModeHint.Text = Tr.Get(RadioPrecise.IsChecked.GetValueOrDefault() ? "TrimModePreciseHint" : "TrimModeFastHint");
        }

        private void Window_PreviewKeyDown(object Sender, KeyEventArgs E) {
            if (Keyboard.FocusedElement is TextBox) return;     // 在输入框里不触发播放快捷键
            double Step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? MinLength : 1;   // 按住 Shift 小步跳转
            switch (E.Key) {
                case Key.Space: TogglePlay(); break;
                case Key.OemOpenBrackets: SetStartHere(); break;
                case Key.OemCloseBrackets: SetEndHere(); break;
                case Key.Left: Seek(_position - Step); break;
                case Key.Right: Seek(_position + Step); break;
                case Key.Home: Seek(0); break;
                case Key.End: Seek(_duration); break;
                // Other keys stay unhandled so normal keyboard handling still sees them.
                default: return;
            }
            E.Handled = true;
        }

        #endregion

        #region 保存

        private async void Save_Click(object Sender, RoutedEventArgs E) {
            // A second click while a trim runs is ignored.
            if (_cts != null) return;

            // Both texts are read first and the start is applied twice, so a range moved entirely
            // past the old end works. Example: range 0–10, duration 20, typed 12 and 15. Start 12
            // is first rejected because it is above 9.9, end 15 is accepted, then start 12 fits
            // below 14.9.
            string StartText = TxtStart.Text;
            string EndText = TxtEnd.Text;
            ApplyTime(true, StartText);     // 先应用起点
            ApplyTime(false, EndText);      // 再应用终点（上限随之放宽）
            ApplyTime(true, StartText);     // 再回头应用起点
            TxtStart.Text = VideoTools.FormatTime(TimeSpan.FromSeconds(_start));
            TxtEnd.Text = VideoTools.FormatTime(TimeSpan.FromSeconds(_end));
            UpdateRangeUi();
            // Invalid or too-short input stops here, with the boxes already showing the stored
            // range.
            if (_end - _start < MinLength) return;

            Pause();
            bool Precise = RadioPrecise.IsChecked.GetValueOrDefault();
            string Output = VideoTools.GetTrimOutputPath(_filePath, Precise, _hasVideo);
            _cts = new CancellationTokenSource();
            SetBusy(true);

            // Progress<T> posts to the UI thread it was created on, so the callback can touch
            // controls. V is a fraction: 0.5 shows 50%.
            Progress<double> P = new Progress<double>(V => {
                BarProgress.Value = V * 100;
                TxtPercent.Text = string.Format("{0}%", (int)(V * 100));
                TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
                TaskbarItemInfo.ProgressValue = V;
            });
            try {
                await VideoTools.TrimAsync(_filePath, TimeSpan.FromSeconds(_start), TimeSpan.FromSeconds(_end),
                    Output, Precise, P, _cts.Token);
                // Kept for the result tooltip and the Open Folder button.
                _lastOutput = Output;
                ServiceProvider.Get<IRecentList>().Add(new FileRecentItem(Output,
                    _hasVideo ? RecentFileType.Video : RecentFileType.Audio));
                ShowResult(true, Tr.Format("VideoToolSaved", Path.GetFileName(Output)));
            } catch (OperationCanceledException) {
                ShowResult(false, Tr.Get("VideoToolCancelled"));
            } catch (Exception Ex) {
                ShowResult(false, Tr.Get("VideoToolFailed"));
                ErrorWindow.ShowError(Ex, Tr.Get("VideoToolFailed"));
            } finally {
                // Runs on every outcome, so the busy state is cleared and Save is re-evaluated.
                _cts?.Dispose();
                _cts = null;
                SetBusy(false);
            }
        }

        private void Cancel_Click(object Sender, RoutedEventArgs E) => _cts?.Cancel();

        private void Window_Closing(object Sender, System.ComponentModel.CancelEventArgs E) {
            // Closing only needs confirming while a trim runs.
            if (_cts == null) return;
            Tao.Views.MessageWindow Box = new Tao.Views.MessageWindow(Tr.Get("VideoToolConfirmCancel"), Tr.Get("Cancel"),
                Tr.Get("Yes"), Tr.Get("No"), Tao.Views.MessageWindow.MessageIcon.Info) { Owner = this };
            Box.ShowDialog();
            // Yes cancels the trim and lets the window close; any other answer keeps the window
            // open.
            if (Box.WindowResultButton == Tao.Views.MessageWindow.ResultButton.Button1) _cts?.Cancel();
            else E.Cancel = true;
        }

        private void SetBusy(bool Busy) {
            PanelProgress.Visibility = Busy ? Visibility.Visible : Visibility.Collapsed;
            BtnCancel.Visibility = Busy ? Visibility.Visible : Visibility.Collapsed;
            if (Busy) {
                PanelResult.Visibility = Visibility.Collapsed;
                BarProgress.Value = 0;
                TxtPercent.Text = "0%";
                TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
                TaskbarItemInfo.ProgressValue = 0;
            } else TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
            TxtStart.IsEnabled = TxtEnd.IsEnabled = !Busy;
            RadioFast.IsEnabled = RadioPrecise.IsEnabled = !Busy;
            Timeline.IsEnabled = !Busy;
            // Called after _cts has been set or cleared, so UpdateRangeUi sees the new busy state
            // for Save and the range buttons.
            UpdateRangeUi();
        }

        private void ShowResult(bool Success, string Text) {
            TxtResult.Text = Text;
            // The tooltip shows the full output path only on success.
            TxtResult.ToolTip = Success ? _lastOutput : null;
            TxtResult.Foreground = (System.Windows.Media.Brush)FindResource(Success ? "Brush.Text" : "Brush.TextSecondary");
            IconResult.Visibility = Success ? Visibility.Visible : Visibility.Collapsed;
            BtnOpenFolder.Visibility = Success ? Visibility.Visible : Visibility.Collapsed;
            PanelResult.Visibility = Visibility.Visible;
        }

        private void OpenFolder_Click(object Sender, RoutedEventArgs E) => ShowInExplorer(_lastOutput);

        /// <summary>
        /// Selects the file in Explorer. If the file is gone, it opens the file's folder when that
        /// folder still exists. Any failure to start Explorer is ignored.
        /// </summary>
        internal static void ShowInExplorer(string FilePath) {
            if (string.IsNullOrEmpty(FilePath)) return;
            try {
                if (File.Exists(FilePath)) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + FilePath + "\"");
                else {
                    string Dir = Path.GetDirectoryName(FilePath);
                    if (Dir != null && Directory.Exists(Dir)) System.Diagnostics.Process.Start("explorer.exe", "\"" + Dir + "\"");
                }
            } catch { }
        }

        #endregion

        #region 关闭时释放预览

        private void Window_Closed(object Sender, EventArgs E) {
            // Stops polling before the player is closed so no tick reads a closed Media; errors
            // from Close are ignored.
            _timer.Stop();
            try { Media.Close(); } catch { }
        }

        #endregion

    }
}
