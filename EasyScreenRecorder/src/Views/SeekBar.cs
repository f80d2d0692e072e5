/*
 * Draws a seek bar and turns mouse drags into seek requests. Duration and Position are dependency
 * properties that trigger a redraw. OnRender maps Position to a fill width through TimeToX, and
 * mouse input maps the pointer's X back to a time through XToTime. A press captures the mouse and
 * raises ScrubStarted. Each drag step sets Position and raises SeekRequested. Losing capture, on
 * release or otherwise, clears IsScrubbing and raises ScrubCompleted. With a Duration of zero or
 * less, only the empty track is drawn and presses are ignored.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace EasyScreenRecorder.Views
{
  /// <summary>
  /// 가벼운 재생 탐색 바
  /// </summary>
  public class SeekBar : FrameworkElement
  {
    public static readonly DependencyProperty DurationProperty =
      DependencyProperty.Register(nameof(Duration), typeof(double), typeof(SeekBar), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty PositionProperty =
      DependencyProperty.Register(nameof(Position), typeof(double), typeof(SeekBar), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    static SeekBar()
    {
      // Keeps the bar out of keyboard focus.
      FocusableProperty.OverrideMetadata(typeof(SeekBar), new FrameworkPropertyMetadata(false));
    }

    public SeekBar()
    {
      SnapsToDevicePixels = true;
      Cursor = Cursors.Hand;
    }

    public double Duration
    {
      get { return (double)GetValue(DurationProperty); }
      set { SetValue(DurationProperty, value); }
    }

    public double Position
    {
      get { return (double)GetValue(PositionProperty); }
      set { SetValue(PositionProperty, value); }
    }

    /// <summary>
    /// True from a press until mouse capture is lost; it also keeps the thumb drawn while the
    /// pointer is outside the bar during a drag.
    /// </summary>
    public bool IsScrubbing { get; private set; }

    public event EventHandler ScrubStarted;
    public event Action<double> SeekRequested;
    public event EventHandler ScrubCompleted;

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs E)
    {
      base.OnPropertyChanged(E);
      // IsEnabled changes the fill brush and whether the thumb is shown, so the bar must be
      // redrawn.
      if (E.Property == IsEnabledProperty)
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size AvailableSize)
    {
      // 부모 AvailableSize.Height 가 Infinity 일 수 있어 레이아웃 루프/NaN 방지.
      double width = double.IsInfinity(AvailableSize.Width) ? 200.0 : AvailableSize.Width;
      // Height is fixed at 24 whatever space is offered; an infinite width falls back to 200.
      return new Size(width, 24.0);
    }

    private const double TrackHeight = 4.0;
    private const double ThumbRadius = 7.0;
    private bool _hover;

    /// <summary>
    /// The track is inset by the thumb radius on each side, so the thumb stays inside the control
    /// at both ends.
    /// </summary>
    private double TrackLeft { get { return ThumbRadius; } }
    private double TrackWidth { get { return Math.Max(1.0, ActualWidth - ThumbRadius * 2); } }

    /// <summary>
    /// Example: an ActualWidth of 214 gives a TrackWidth of 200; Duration 60 and Time 15 give 7 +
    /// 0.25 * 200 = 57. Times outside 0..Duration clamp to the ends of the track.
    /// </summary>
    private double TimeToX(double Time)
    {
      if (Duration <= 0.0)
        return TrackLeft;

      return TrackLeft + Math.Max(0.0, Math.Min(1.0, Time / Duration)) * TrackWidth;
    }

    /// <summary>
    /// Inverse of TimeToX, clamped to 0..Duration, so dragging past either end pins the time to the
    /// start or the end.
    /// </summary>
    private double XToTime(double X)
    {
      if (Duration <= 0.0)
        return 0.0;

      return Math.Max(0.0, Math.Min(1.0, (X - TrackLeft) / TrackWidth)) * Duration;
    }

    private Brush GetBrush(string Key, Color Fallback)
    {
      // Uses the themed brush when the resource is found, otherwise a solid brush in the fallback
      // colour.
      return (TryFindResource(Key) as Brush) ?? new SolidColorBrush(Fallback);
    }

    protected override void OnRender(DrawingContext Dc)
    {
      double w = ActualWidth;
      double h = ActualHeight;
      // When the bar is too narrow to hold a track, nothing is drawn.
      if (w <= ThumbRadius * 2)
        return;

      // The transparent fill makes the whole area, not just the thin track, respond to mouse
      // hit-testing.
      Dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

      Brush accent = GetBrush("Brush.Accent", Color.FromRgb(0x0D, 0x0D, 0x0D));
      Brush sunken = GetBrush("Brush.SurfaceSunken", Color.FromRgb(0xED, 0xED, 0xED));
      Brush strong = GetBrush("Brush.BorderStrong", Color.FromRgb(0xD4, 0xD4, 0xD4));

      double trackY = (h - TrackHeight) / 2;
      double radius = TrackHeight / 2;

      // 트랙 (항상 표시)
      Dc.DrawRoundedRectangle(sunken, null,
        new Rect(TrackLeft - radius, trackY, TrackWidth + radius * 2, TrackHeight), radius, radius);

      if (Duration <= 0.0)
        return;

      // A disabled bar uses the border brush for its fill.
      Brush fillBrush = IsEnabled ? accent : strong;
      double thumbX = TimeToX(Position);
      // 채움 구간(바가 시작 지점까지 닿아도 끝이 둥글게 유지되도록 최소 너비 확보)
      Dc.DrawRoundedRectangle(fillBrush, null,
        new Rect(TrackLeft - radius, trackY,
          Math.Max(TrackHeight, thumbX - TrackLeft + radius), TrackHeight), radius, radius);
      // 핸들은 활성 상태에서 조작 중일 때만 그린다(평소에는 그대로 숨김)
      if (IsEnabled && (_hover || IsScrubbing))
      {
        // 핸들 점
        var ring = new Pen(accent, 2.0);
        // Freezing the pen makes it read-only, so WPF does not need to track changes to it.
        ring.Freeze();
        Dc.DrawEllipse(Brushes.White, ring, new Point(thumbX, h / 2), 6.0, 6.0);
      }
    }

    protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs E)
    {
      base.OnMouseEnter(E);
      _hover = true;
      InvalidateVisual();
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs E)
    {
      base.OnMouseLeave(E);
      _hover = false;
      InvalidateVisual();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs E)
    {
      base.OnMouseLeftButtonDown(E);
      // With no duration there is nothing to seek, so the press is ignored.
      if (Duration <= 0.0)
        return;

      IsScrubbing = true;
      // Capture keeps mouse-move and button-up events arriving even when the pointer leaves the
      // bar.
      CaptureMouse();
      ScrubStarted?.Invoke(this, EventArgs.Empty);
      // The press point itself seeks at once, so a plain click jumps to that spot without a drag.
      ApplyDrag(E.GetPosition(this).X);
      E.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs E)
    {
      base.OnMouseMove(E);
      // IsMouseCaptured ignores moves that arrive after capture has been taken away.
      if (IsScrubbing && IsMouseCaptured)
        ApplyDrag(E.GetPosition(this).X);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs E)
    {
      base.OnMouseLeftButtonUp(E);
      // Releasing capture triggers OnLostMouseCapture, which finishes the scrub.
      if (IsMouseCaptured)
        ReleaseMouseCapture();
    }

    protected override void OnLostMouseCapture(MouseEventArgs E)
    {
      base.OnLostMouseCapture(E);
      // Ends the scrub both for a button-up release and for capture lost in any other way.
      if (IsScrubbing)
      {
        IsScrubbing = false;
        InvalidateVisual();
        ScrubCompleted?.Invoke(this, EventArgs.Empty);
      }
    }

    private void ApplyDrag(double X)
    {
      double time = XToTime(X);
      // Position is set before SeekRequested is raised, so the fill follows the pointer even if no
      // listener updates it.
      Position = time;
      SeekRequested?.Invoke(time);
    }
  }
}
