using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using EasyScreenRecorder.Audio;
using EasyScreenRecorder.ViewModels;

namespace EasyScreenRecorder.Views
{
  /// <summary>
  /// 녹화 중 화면 위 플로팅 컨트롤 바.
  /// 화면 공유·화면 녹화·캡처 결과에서 항상 제외된다.
  /// </summary>
  public partial class RecordingBar : Window
  {
    private RecordingModel _recordingModel;
    private IAudioItem _mic;
    private IAudioItem _speaker;
    private double _micLevel;
    private double _speakerLevel;
    private System.Windows.Threading.DispatcherTimer _levelTimer;

    private const uint WdaExcludeFromCapture = 0x00000011;

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr Hwnd, uint Affinity);

    public RecordingBar()
    {
      InitializeComponent();

      Loaded += (S, E) =>
      {
        // 듀얼모니터에서 기본(주) 모니터 상단 중앙
        Rect screen = this.MoveToPrimaryScreen(true);
        // ActualWidth is only known after layout, which SizeToContent has completed by Loaded. The
        // bar is centered horizontally, 8 px below the screen top.
        Left = screen.Left + (screen.Width - ActualWidth) / 2;
        Top = screen.Top + 8;
      };

      // 핸들 생성 후(Loaded보다 이른 시점) 캡처 배제 — 첫 표시부터 녹화에 보이지 않게 한다
      SourceInitialized += (S, E) => ExcludeFromCapture();

      InitAudioLevels();
    }

    private void InitAudioLevels()
    {
      _recordingModel = ServiceProvider.Get<RecordingModel>();
      _mic = _recordingModel.RecordingMicrophone;
      _speaker = _recordingModel.RecordingSpeaker;

      // 사용하지 않는 채널은 아예 숨긴다
      MicLevel.Visibility = (_mic != null) ? Visibility.Visible : Visibility.Collapsed;
      SpeakerLevel.Visibility = (_speaker != null) ? Visibility.Visible : Visibility.Collapsed;

      // With neither device there is no timer at all.
      if (_mic == null && _speaker == null)
        return;

      // Render priority at a 50 ms interval gives about 20 meter updates per second.
      _levelTimer = new System.Windows.Threading.DispatcherTimer(
        System.Windows.Threading.DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(50) };

      _levelTimer.Tick += (S, E) => UpdateAudioLevels();

      Loaded += (S, E) => _levelTimer.Start();
      Closed += (S, E) => _levelTimer.Stop();
    }

    private void UpdateAudioLevels()
    {
      // Outside Recording the meters are fed zero, so they decay to empty instead of freezing at
      // the last level.
      bool recording = (_recordingModel.RecorderState == Models.RecorderState.Recording);

      if (_mic != null)
        MicMeter.Push(_micLevel = Smooth(_micLevel, recording ? _mic.PeakLevel : 0.0));

      if (_speaker != null)
        SpeakerMeter.Push(_speakerLevel = Smooth(_speakerLevel, recording ? _speaker.PeakLevel : 0.0));
    }

    /// <summary>
    /// 피크(0~1)를 dB 기반 0~1 레벨로 변환; 빠르게 올라가고 천천히 내려오도록 평활화
    /// </summary>
    private static double Smooth(double Previous, double Peak)
    {
      double target = 0.0;
      if (Peak > 0.0)
      {
        // Zero is excluded because Log10(0) is negative infinity. -48 dB..0 dB maps onto 0..1, so
        // a peak of 0.5 (about -6 dB) gives about 0.875.
        double db = 20.0 * Math.Log10(Peak);
        target = Math.Max(0.0, Math.Min(1.0, (db + 48.0) / 48.0));
      }

      // A louder target jumps up at once, otherwise the level decays by 0.7 per tick. From 1.0 it
      // falls to 0.49 after two ticks (100 ms).
      return Math.Max(target, Previous * 0.7);
    }

    /// <summary>
    /// 창을 캡처에서 제외(WDA_EXCLUDEFROMCAPTURE): 화면 공유/화면 녹화/캡처 모두에서 보이지 않음
    /// </summary>
    private void ExcludeFromCapture()
    {
      try
      {
        SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, WdaExcludeFromCapture);
      }
      catch
      {
        // 구형 OS 등에서 실패해도 바 표시는 계속한다
      }
    }

    private void Border_OnMouseLeftButtonDown(object Sender, MouseButtonEventArgs E)
    {
      // DragMove throws unless the left button is down.
      if (E.ButtonState == MouseButtonState.Pressed)
        DragMove();
    }

    private void ShowMainWindow_Click(object Sender, RoutedEventArgs E)
    {
      AppShell.ShowMainWindow();
    }

    private void ScreenPen_Click(object Sender, RoutedEventArgs E)
    {
      Overlays.AnnotationOverlay.Toggle();
    }
  }
}
