/*
 * A custom-drawn timeline for picking a time range within a clip of length Duration, with a
 * playhead. OnRender maps SelectionStart, SelectionEnd and Position to pixels through TimeToX. The
 * track is inset by one handle width on each side, so the handles can sit outside the range. A
 * mouse press hit-tests the handles, and a press anywhere else drags the playhead. Mouse capture
 * keeps ApplyDrag receiving moves until release or capture loss. ApplyDrag writes the dependency
 * properties and raises SelectionChanged and SeekRequested, and the AffectsRender flag redraws the
 * control on each change.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace EasyScreenRecorder.Views
{
	/// <summary>
	/// 范围时间轴 —— 标尺 + 区间高亮 + 起止把手 + 播放头
	/// </summary>
	public class RangeTimeline : FrameworkElement
	{
		/// <summary>把手宽度</summary>
		private const Double HandleWidth = 12;
		/// <summary>轨道上下的留白</summary>
		private const Double TrackInset = 6;
		/// <summary>两把手之间的最小时间间隔</summary>
		private const Double MinGap = 0.1;

		/// <summary>当前拖拽的目标</summary>
		private DragTarget _drag = DragTarget.None;

		/// <summary>
		/// The time properties are registered here because their static fields have no
		/// initializers. Each defaults to 0 and triggers a redraw when changed, and Focusable
		/// defaults to false for this type.
		/// </summary>
		static RangeTimeline()
		{
			DurationProperty = DependencyProperty.Register("Duration", typeof(Double), typeof(RangeTimeline),
				new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
			SelectionStartProperty = DependencyProperty.Register("SelectionStart", typeof(Double), typeof(RangeTimeline),
				new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
			SelectionEndProperty = DependencyProperty.Register("SelectionEnd", typeof(Double), typeof(RangeTimeline),
				new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
			PositionProperty = DependencyProperty.Register("Position", typeof(Double), typeof(RangeTimeline),
				new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
			FocusableProperty.OverrideMetadata(typeof(RangeTimeline), new FrameworkPropertyMetadata(false));
		}

		/// <summary>实例化 范围时间轴</summary>
		public RangeTimeline()
		{
			SnapsToDevicePixels = true;
			Cursor = Cursors.Hand;
		}

		#region 依赖属性 =======================================================

		/// <summary>总时长</summary>
		public static readonly DependencyProperty DurationProperty;
		public Double Duration
		{
			get => (Double) GetValue(DurationProperty);
			set => SetValue(DurationProperty, value);
		}

		/// <summary>已选区间开始时间</summary>
		public static readonly DependencyProperty SelectionStartProperty;
		public Double SelectionStart
		{
			get => (Double) GetValue(SelectionStartProperty);
			set => SetValue(SelectionStartProperty, value);
		}

		/// <summary>已选区间结束时间</summary>
		public static readonly DependencyProperty SelectionEndProperty;
		public Double SelectionEnd
		{
			get => (Double) GetValue(SelectionEndProperty);
			set => SetValue(SelectionEndProperty, value);
		}

		/// <summary>播放头位置</summary>
		public static readonly DependencyProperty PositionProperty;
		public Double Position
		{
			get => (Double) GetValue(PositionProperty);
			set => SetValue(PositionProperty, value);
		}
		#endregion

		/// <summary>用户拖动了时间 —— 应用层应随之定位</summary>
		public event Action<Double> SeekRequested;

		/// <summary>用户改动了选区</summary>
		public event EventHandler SelectionChanged;

		/// <summary>
		/// IsEnabled is not registered as AffectsRender here, yet OnRender picks the highlight
		/// brush from it, so the redraw is requested by hand.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs E)
		{
			base.OnPropertyChanged(E);
			if (E.Property == IsEnabledProperty)
			{
				InvalidateVisual();
			}
		}

		protected override Size MeasureOverride(Size AvailableSize)
		{
			// Height is fixed at 44; in unbounded width the control asks for 200 px, otherwise for
			// the full width offered.
			return new Size(Double.IsInfinity(AvailableSize.Width) ? 200 : AvailableSize.Width, 44);
		}

		#region 坐标换算 =======================================================

		/// <summary>轨道左边界坐标</summary>
		private Double TrackLeft => HandleWidth;

		/// <summary>轨道宽度</summary>
		private Double TrackWidth => Math.Max(1, ActualWidth - HandleWidth * 2);

		/// <summary>把时间换成横坐标</summary>
		private Double TimeToX(Double Time)
		{
			// With no positive Duration, every time maps to the left edge of the track.
			if (Duration <= 0)
			{
				return TrackLeft;
			}
			// With ActualWidth 224 the track is 200 wide; for Duration 10 and Time 2.5 this gives
			// 12 + 0.25 × 200 = 62. Times outside 0..Duration are clamped to the track ends.
			return TrackLeft + Math.Max(0, Math.Min(1, Time / Duration)) * TrackWidth;
		}

		/// <summary>把横坐标换成时间</summary>
		private Double XToTime(Double X)
		{
			if (Duration <= 0)
			{
				return 0;
			}
			// This is the inverse of TimeToX: X 62 gives 2.5 in the example above, and any X left
			// of the track gives 0.
			return Math.Max(0, Math.Min(1, (X - TrackLeft) / TrackWidth)) * Duration;
		}
		#endregion

		/// <summary>主题画刷</summary>
		private Brush GetBrush(String Key, Color Fallback)
		{
			// Hard-coded colours stand in when the theme lacks a key.
			return TryFindResource(Key) as Brush ?? new SolidColorBrush(Fallback);
		}

		/// <summary>绘制</summary>
		protected override void OnRender(DrawingContext Dc)
		{
			Double Width = ActualWidth, Height = ActualHeight;
			// Too small to fit both handles; nothing is drawn, not even the hit area.
			if (Width <= HandleWidth * 2 || Height <= HandleWidth)
			{
				return;
			}

			Brush Accent = GetBrush("Brush.Accent", Color.FromRgb(0x0D, 0x0D, 0x0D));
			Brush AccentSoft = GetBrush("Brush.AccentSoft", Color.FromRgb(0xEC, 0xEC, 0xEC));
			Brush SurfaceSunken = GetBrush("Brush.SurfaceSunken", Color.FromRgb(0xED, 0xED, 0xED));
			Brush Text = GetBrush("Brush.Text", Color.FromRgb(0x19, 0x19, 0x19));
			Brush Hairline = GetBrush("Brush.BorderStrong", Color.FromRgb(0xD4, 0xD4, 0xD4));

			Double TrackTop = TrackInset;
			Double TrackBottom = Height - TrackInset;
			Double TrackHeight = TrackBottom - TrackTop;

			// 轨道底色
			Dc.DrawRoundedRectangle(SurfaceSunken, null, new Rect(0, TrackTop, Width, TrackHeight), 6, 6);

			// 整块命中区 —— 便于点击直接定位
			Dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, Width, Height));

			// Without a duration only the background and the hit area are drawn, and input
			// handlers likewise ignore clicks.
			if (Duration <= 0)
			{
				return;
			}

			// A disabled timeline draws its range edges and handles in the hairline colour instead
			// of the accent.
			Brush Highlight = IsEnabled ? Accent : Hairline;

			// 已选区间高亮
			Double StartX = TimeToX(SelectionStart), EndX = TimeToX(SelectionEnd);
			// The width is clamped at 0 if the end time lies before the start.
			Rect RangeRect = new Rect(StartX, TrackTop, Math.Max(0, EndX - StartX), TrackHeight);

			Dc.DrawRectangle(AccentSoft, null, RangeRect);
			// 顶 / 底两条强调线，勾出区间
			Dc.DrawRectangle(Highlight, null, new Rect(StartX, TrackTop, RangeRect.Width, 2));
			Dc.DrawRectangle(Highlight, null, new Rect(StartX, TrackBottom - 2, RangeRect.Width, 2));

			// 起点把手 —— 朝左凸出一块
			DrawHandle(Dc, new Rect(StartX - HandleWidth, TrackTop, HandleWidth, TrackHeight), Highlight, true);
			// 终点把手 —— 朝右凸出一块
			DrawHandle(Dc, new Rect(EndX, TrackTop, HandleWidth, TrackHeight), Highlight, false);

			// 播放头
			Double PlayX = Math.Round(TimeToX(Position)) + 0.5;
			// PlayX is rounded and shifted half a pixel before drawing, and the pen is frozen
			// since it is rebuilt on every render.
			Pen PlayPen = new Pen(Text, 2);
			PlayPen.Freeze();
			Dc.DrawLine(PlayPen, new Point(PlayX, 2), new Point(PlayX, Height - 2));
			Dc.DrawEllipse(Text, null, new Point(PlayX, 3), 3.5, 3.5);
		}

		/// <summary>绘制一个把手 —— 圆角块 + 靠区间一侧的直角补块 + 中间一条白线</summary>
		private static void DrawHandle(DrawingContext Dc, Rect Bounds, Brush Fill, Boolean IsLeft)
		{
			Dc.DrawRoundedRectangle(Fill, null, Bounds, 5, 5);
			// The corner patch squares off the handle's edge that touches the range, leaving the
			// rounded corners on the outer side.
			Rect Patch = IsLeft
				? new Rect(Bounds.Right - 5, Bounds.Top, 5, Bounds.Height)
				: new Rect(Bounds.Left, Bounds.Top, 5, Bounds.Height);
			Dc.DrawRectangle(Fill, null, Patch);

			Pen Mark = new Pen(Brushes.White, 1.5);
			Mark.Freeze();
			// The white grip line is 12 px tall, centred in the handle and snapped to a half pixel
			// like the playhead.
			Double MarkX = Math.Round(Bounds.Left + Bounds.Width / 2) + 0.5, MarkY = Bounds.Top + Bounds.Height / 2;
			Dc.DrawLine(Mark, new Point(MarkX, MarkY - 6), new Point(MarkX, MarkY + 6));
		}

		#region 命中检测与交互 =================================================

		/// <summary>判断 X 坐标落在哪个把手上</summary>
		private DragTarget HitTestHandle(Double X)
		{
			if (Duration <= 0)
			{
				return DragTarget.None;
			}
			Double StartX = TimeToX(SelectionStart), EndX = TimeToX(SelectionEnd);
			// The start zone covers the handle from StartX − 12 to StartX, plus 2 px outward and 3
			// px inward; with StartX 62 that is 48..65.
			Boolean OnStart = X >= StartX - HandleWidth - 2 && X <= StartX + 3;
			Boolean OnEnd = X >= EndX - 3 && X <= EndX + HandleWidth + 2;
			if (OnStart && OnEnd)
			{
				// When the handles are close enough for the zones to overlap, the handle whose
				// centre (6 px from the range edge) is nearer wins, with ties going to Start.
				return Math.Abs(X - (StartX - 6)) <= Math.Abs(X - (EndX + 6)) ? DragTarget.Start : DragTarget.End;
			}
			return OnStart ? DragTarget.Start : OnEnd ? DragTarget.End : DragTarget.None;
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs E)
		{
			base.OnMouseLeftButtonDown(E);
			if (Duration <= 0)
			{
				return;
			}
			Double X = E.GetPosition(this).X;
			_drag = HitTestHandle(X);
			if (_drag == DragTarget.None)
			{
				// A press away from the handles becomes a playhead drag, so the ApplyDrag call
				// below seeks at once.
				_drag = DragTarget.Position;
			}
			// Capture keeps moves arriving while the pointer is outside the control, so a drag can
			// continue past its edges.
			CaptureMouse();
			ApplyDrag(X);
			E.Handled = true;
		}

		protected override void OnMouseMove(MouseEventArgs E)
		{
			base.OnMouseMove(E);
			Double X = E.GetPosition(this).X;
			// Without an active captured drag, moving only updates the cursor to show whether a
			// handle is under it.
			if (_drag != DragTarget.None && IsMouseCaptured)
			{
				ApplyDrag(X);
				return;
			}
			Cursor = HitTestHandle(X) == DragTarget.None ? Cursors.Hand : Cursors.SizeWE;
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs E)
		{
			base.OnMouseLeftButtonUp(E);
			if (IsMouseCaptured)
			{
				ReleaseMouseCapture();
			}
			_drag = DragTarget.None;
		}

		protected override void OnLostMouseCapture(MouseEventArgs E)
		{
			base.OnLostMouseCapture(E);
			// Resets the drag if capture is lost another way, such as focus moving to another
			// window, so a later move does not keep dragging.
			_drag = DragTarget.None;
		}

		/// <summary>根据拖拽目标更新坐标</summary>
		private void ApplyDrag(Double X)
		{
			// The minimum gap shrinks to Duration for clips shorter than 0.1 s, e.g. 0.05 for a
			// 0.05 s clip.
			Double Time = XToTime(X), Gap = Math.Min(MinGap, Duration);
			switch (_drag)
			{
				case DragTarget.Start:
					// The start stays within 0..SelectionEnd − Gap: with the end at 4, dragging to
					// 5 gives 3.9. The playhead follows the handle.
					Time = Math.Max(0, Math.Min(Time, SelectionEnd - Gap));
					SelectionStart = Time;
					Position = Time;
					SelectionChanged?.Invoke(this, EventArgs.Empty);
					SeekRequested?.Invoke(Time);
					break;
				case DragTarget.End:
					// The end stays within SelectionStart + Gap..Duration, mirroring the start
					// handle.
					Time = Math.Min(Duration, Math.Max(Time, SelectionStart + Gap));
					SelectionEnd = Time;
					Position = Time;
					SelectionChanged?.Invoke(this, EventArgs.Empty);
					SeekRequested?.Invoke(Time);
					break;
				// The playhead is not limited to the selected range and does not raise
				// SelectionChanged.
				case DragTarget.Position:
					Position = Time;
					SeekRequested?.Invoke(Time);
					break;
			}
		}
		#endregion

		/// <summary>拖拽目标</summary>
		private enum DragTarget
		{
			/// <summary>无</summary>
			None,
			/// <summary>起点把手</summary>
			Start,
			/// <summary>终点把手</summary>
			End,
			/// <summary>播放头</summary>
			Position
		}
	}
}
