/*
 * Shows a centered countdown window while the shared TimerModel is waiting with a positive
 * countdown, and closes it otherwise. Attach subscribes once to the timer's property changes and
 * queues each Waiting or Countdown change onto the UI dispatcher. There, Update creates, refreshes
 * or closes the single static overlay. Once its window handle exists, each overlay hides itself
 * from capture, stops taking focus and clicks, and registers a global Esc hotkey that its window
 * hook turns into CancelRecording. Closing the overlay unregisters the hotkey and removes the
 * hook.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EasyScreenRecorder.Audio;
using EasyScreenRecorder.ViewModels;

namespace EasyScreenRecorder.Views.Overlays;

public partial class CountdownOverlay
{
	/// <summary>
	/// Guards Attach so the PropertyChanged handler is added only once.
	/// </summary>
	static bool _attached;
	static TimerModel _timer;
	/// <summary>
	/// The one overlay on screen, or null, touched only from Update on the dispatcher thread.
	/// </summary>
	static CountdownOverlay _current;

	// Esc anywhere cancels the pending recording (only while the countdown runs).
	const int EscHotkeyId = 0x4553;

	public static void Attach()
	{
		if (_attached)
			return;

		_attached = true;
		_timer = ServiceProvider.Get<TimerModel>();
		// Property changes may arrive on any thread, so Update is queued with BeginInvoke; with no
		// current Application nothing is queued.
		_timer.PropertyChanged += (S, E) =>
		{
			if (E.PropertyName == nameof(TimerModel.Waiting) || E.PropertyName == nameof(TimerModel.Countdown))
				Application.Current?.Dispatcher.BeginInvoke((Action)Update);
		};
	}

	static void Update()
	{
		// Example: Waiting with Countdown 3 shows or keeps the window and displays 3; Countdown
		// reaching 0 or Waiting turning false closes it.
		if (_timer.Waiting && _timer.Countdown > 0)
		{
			if (_current == null)
			{
				_current = new CountdownOverlay();
				_current.Show();
			}

			_current.SetNumber(_timer.Countdown);
		}
		else
		{
			_current?.Close();
			// Clearing the reference makes the next countdown create a new window instead of
			// reusing a closed one.
			_current = null;
		}
	}

	static void CancelRecording()
	{
		// This runs later than the hotkey message, so the timer may have stopped waiting by then;
		// the check keeps the record command from being executed in that case.
		if (_timer == null || !_timer.Waiting)
			return;

		ServiceProvider.Get<RecordingViewModel>().RecordCommand.ExecuteIfCan();
	}

	IntPtr _hwnd;
	HwndSource _source;
	bool _escRegistered;
	/// <summary>
	/// -1 never matches a displayed number, so the first SetNumber always updates.
	/// </summary>
	int _shownNumber = -1;

	CountdownOverlay()
	{
		InitializeComponent();

		Loaded += (S, E) =>
		{
			// Centered over the primary screen.
			var Area = this.MoveToPrimaryScreen(false);
			// Placed in Loaded because ActualWidth and ActualHeight are only known after layout.
			Left = Area.Left + (Area.Width - ActualWidth) / 2;
			Top = Area.Top + (Area.Height - ActualHeight) / 2;

			Animate(CardScale, 0.85, 1, 260);
			BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
		};

		SourceInitialized += OnSourceInitialized;
		Closed += OnClosed;
	}

	void OnSourceInitialized(object Sender, EventArgs E)
	{
		// The countdown never ends up inside the recording itself.
		OverlayNative.ExcludeFromCapture(this);
		// Shown over other apps, it must not steal focus or swallow clicks.
		OverlayNative.MakeNonActivating(this);
		OverlayNative.SetClickThrough(this, true);

		_hwnd = OverlayNative.Handle(this);

		_source = HwndSource.FromHwnd(_hwnd);
		_source?.AddHook(WndProc);

		// Esc must work while another app has focus, so it is a global hotkey,
		// registered only for the lifetime of the overlay.
		_escRegistered = OverlayNative.RegisterHotKey(_hwnd, EscHotkeyId, OverlayNative.ModNoRepeat, OverlayNative.VkEscape);

		// With no hotkey, the Esc hint would be wrong, so it is hidden.
		if (!_escRegistered)
			Hint.Visibility = Visibility.Collapsed;
	}

	void OnClosed(object Sender, EventArgs E)
	{
		if (_escRegistered)
		{
			OverlayNative.UnregisterHotKey(_hwnd, EscHotkeyId);
			_escRegistered = false;
		}

		_source?.RemoveHook(WndProc);
		_source = null;
	}

	IntPtr WndProc(IntPtr Hwnd, int Msg, IntPtr WParam, IntPtr LParam, ref bool Handled)
	{
		// Only WM_HOTKEY with this overlay's id is handled; the cancel is queued rather than run
		// inside the message hook.
		if (Msg == OverlayNative.WmHotkey && WParam.ToInt32() == EscHotkeyId)
		{
			Handled = true;
			Dispatcher.BeginInvoke((Action)CancelRecording);
		}

		return IntPtr.Zero;
	}

	void SetNumber(int Value)
	{
		// Repeated notifications of the same number skip the animations and the sound.
		if (Value == _shownNumber)
			return;

		_shownNumber = Value;
		Number.Text = Value.ToString();

		Animate(NumberScale, 1.45, 1, 380);
		Number.BeginAnimation(OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(300)));

		// The halo pulses once per number.
		Animate(RingScale, 1.0, 1.28, 650);
		Ring.BeginAnimation(OpacityProperty, new DoubleAnimation(0.85, 0, TimeSpan.FromMilliseconds(650)));

		ServiceProvider.Get<IAudioPlayer>().Play(SoundKind.Countdown);
	}

	static void Animate(ScaleTransform Transform, double From, double To, int Milliseconds)
	{
		var Animation = new DoubleAnimation(From, To, TimeSpan.FromMilliseconds(Milliseconds))
		{
			EasingFunction = new CubicEase() { EasingMode = EasingMode.EaseOut }
		};

		// One animation object drives both axes, so the scale stays uniform.
		Transform.BeginAnimation(ScaleTransform.ScaleXProperty, Animation);
		Transform.BeginAnimation(ScaleTransform.ScaleYProperty, Animation);
	}
}
