/*
 * Shows one borderless capture bar on the screen under the cursor and turns the user's mode, area
 * and delay choices into screenshot or recording calls. A static instance field keeps at most one
 * bar alive: Toggle and Open reuse it, and closing clears it. Each click updates a choice, saves
 * it, refreshes the controls through UpdateUi and usually calls Go, which either starts a
 * one-second countdown or runs Execute. Execute hands region and window areas to separate picker
 * windows whose results are matched by a pick id, while full-screen and screen areas run at once.
 * Each capture path closes the bar before the capture runs, and the _closing flag makes late
 * timer, picker and recorder callbacks do nothing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Reactive.Bindings.Extensions;
using Forms = System.Windows.Forms;
using EasyScreenRecorder.Loc;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.Video;
using EasyScreenRecorder.ViewModels;
using EasyScreenRecorder.Views.Overlays;
using Screen = EasyScreenRecorder.Video.IScreen;
using Window = System.Windows.Window;
using CaptureMode = EasyScreenRecorder.Models.CaptureMode;

namespace EasyScreenRecorder.Views {
  /// <summary>
  /// Quick capture toolbar. A borderless pill placed at the top of the screen
  /// under the cursor. Screenshot or record, full screen, a screen, a window,
  /// or a dragged region, with an optional delay for screenshots. It drives the
  /// existing capture actions.
  /// </summary>
  public partial class CaptureToolbar {
    /// <summary>
    /// The single live bar. Open sets it, and CloseToolbar, Closed or a failed construction or Show
    /// clears it.
    /// </summary>
    private static CaptureToolbar? _instance;

    /// <summary>True while the toolbar is open.</summary>
    public static bool IsOpen => _instance != null;

    public static void Toggle() {
      if (_instance != null)
        _instance.CloseToolbar();
      else
        Open();
    }

    public static void Open() {
      // A second Open brings the existing bar forward instead of creating another one.
      if (_instance != null) {
        _instance.Activate();
        return;
      }
      try {
        _instance = new CaptureToolbar();
        _instance.Show();
        _instance.Activate();
      }
      catch (System.Exception E) {
        // Cleared so that a failed open does not leave IsOpen true and block every later open.
        _instance = null;
        ServiceProvider.MessageProvider?.ShowException(E, E.Message);
      }
    }

    private readonly Settings _settings;
    private readonly RecordingViewModel _recording;
    /// <summary>
    /// Disposed in the Closed handler together with the language subscription.
    /// </summary>
    private readonly IDisposable _recorderStateSubscription;

    private CaptureMode _mode;
    private CaptureArea _area;
    private int _delay;

    private Window? _picker;
    /// <summary>
    /// Bumped for every new pick and every cancel. Picker callbacks carry the id that was current
    /// when they started and are ignored once it has moved on.
    /// </summary>
    private int _pickId;
    private DispatcherTimer? _countdown;
    /// <summary>
    /// Seconds still to count down. StartCountdown sets it from _delay.
    /// </summary>
    private int _remaining;
    /// <summary>
    /// Set once CloseToolbar begins. After that Go, Execute, picker results and recorder
    /// notifications all return early.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Set after the first placement, so the SizeChanged recentering does not move the bar before
    /// it has a position.
    /// </summary>
    private bool _positioned;
    private readonly bool _preview;

    // Top offset passed to the region picker for its hint.
    private const double PickerHintTop = 96;

    private CaptureToolbar() {
      InitializeComponent();
      DataContext = FindResource("ServiceLocator");
      _settings = ServiceProvider.Get<Settings>();
      _recording = ServiceProvider.Get<RecordingViewModel>();
      // Stored values that do not parse fall back to screenshot and region. A stored delay outside
      // 0, 3, 5 or 10 becomes 0, so a stored 7 becomes 0.
      _mode = Enum.TryParse(_settings.UI.CaptureToolbarMode, out CaptureMode Mode) ? Mode : CaptureMode.ScreenShot;
      _area = Enum.TryParse(_settings.UI.CaptureToolbarArea, out CaptureArea Area) ? Area : CaptureArea.Region;
      _delay = new[] { 0, 3, 5, 10 }.Contains(_settings.UI.CaptureToolbarDelay) ? _settings.UI.CaptureToolbarDelay : 0;
      // Only a screenshot may start while a recording is running.
      if (CaptureActions.IsRecording)
        _mode = CaptureMode.ScreenShot;
      // Starts transparent. AnimateIn fades it in after Loaded has placed it.
      Opacity = 0;
      UpdateUi();

      // Excluded from capture once its native handle exists, before the first frame is shown.
      SourceInitialized += (S, E) => OverlayNative.ExcludeFromCapture(this);
      Loaded += (S, E) => {
        PlaceOnCursorScreen();
        AnimateIn();
        // An undelayed screenshot of a picked area starts picking right away.
        if (_mode == CaptureMode.ScreenShot && IsInteractive(_area) && _delay == 0)
          Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)Execute);
      };
      // Keep the bar centered when its width changes.
      SizeChanged += (S, E) => {
        // Moves Left by half the width change. Growing from 400 to 460 moves the bar 30 units
        // left, so its center stays where it was.
        if (_positioned && E.WidthChanged)
          Left += (E.PreviousSize.Width - E.NewSize.Width) / 2;
      };
      PreviewKeyDown += (S, E) => {
        if (E.Key != Key.Escape)
          return;
        // Escape first cancels a running countdown. Only a press with no countdown running closes
        // the bar.
        E.Handled = true;
        if (_countdown != null)
          StopCountdown();
        else
          CloseToolbar();
      };
      // Follow recorder state changes while open.
      _recorderStateSubscription = _recording.RecorderState.ObserveOnUIDispatcher()
        .Subscribe(M => {
          // A closed window ignores late notifications.
          if (_closing)
            return;
          // A recording that starts while record mode is chosen switches the bar to screenshot
          // mode. Save does not persist this switch.
          if (CaptureActions.IsRecording && _mode == CaptureMode.Record)
            _mode = CaptureMode.ScreenShot;
          UpdateUi();
        });
      // Removed again in Closed so that language changes stop reaching a closed window.
      LanguageManager.Instance.LanguageChanged += OnLanguageChanged;
      Closed += (S, E) => {
        LanguageManager.Instance.LanguageChanged -= OnLanguageChanged;
        _recorderStateSubscription.Dispose();
        // Checked so that a bar that closes late cannot clear a newer instance.
        if (ReferenceEquals(_instance, this))
          _instance = null;
      };
    }

    private void OnLanguageChanged(CultureInfo C)
      => UpdateUi();

    //==============================================================
    /// <summary>Areas the bar picks over the screen (region, window); the rest
    /// act on ready sources.</summary>
    private static bool IsInteractive(CaptureArea Area) => Area is CaptureArea.Region or CaptureArea.Window;

    private void PlaceOnCursorScreen() {
      // WorkingArea is the screen minus areas such as the taskbar, so the bar sits just below
      // them.
      Forms.Screen Screen = Forms.Screen.FromPoint(Forms.Cursor.Position);
      System.Drawing.Rectangle Area = Screen.WorkingArea;
      this.MoveToMonitor(Area);
      // The working area is in device pixels, so it is divided by the scale factors from Dpi.For
      // before centering. At scale 1.5, with X 1920, width 2880 and a 500-wide bar, Left = 1280 +
      // (1920 − 500) / 2 = 1990.
      var (DpiX, DpiY) = Dpi.For(this);
      // Lower on the primary screen while the recording bar is shown.
      int Under = CaptureActions.IsRecording && Screen.Primary && _settings.UI.ShowRecordingBar ? 52 : 4;
      Left = Area.X / DpiX + (Area.Width / DpiX - ActualWidth) / 2;
      Top = Area.Y / DpiY + Under;
      _positioned = true;
    }

    private void AnimateIn() {
      // A 160 ms ease-out fade combined with a 12-unit slide down into place.
      var Timing = new Duration(TimeSpan.FromMilliseconds(160));
      var Ease = new CubicEase { EasingMode = EasingMode.EaseOut };
      BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, Timing) { EasingFunction = Ease });
      SlideTransform.BeginAnimation(TranslateTransform.YProperty,
        new DoubleAnimation(-12, 0, Timing) { EasingFunction = Ease });
    }

    private void Bar_OnMouseLeftButtonDown(object Sender, MouseButtonEventArgs E) {
      // DragMove is called only while the left button is actually pressed.
      if (E.ButtonState == MouseButtonState.Pressed)
        DragMove();
    }

    /// <summary>A recording can't start while one is running.</summary>
    private bool IsRecordingNow => !_preview && CaptureActions.IsRecording;

    private void UpdateUi() {
      // While a recording runs, record mode is disabled and its tooltip explains why.
      bool Busy = IsRecordingNow;
      bool Shot = _mode == CaptureMode.ScreenShot;
      ShotModeButton.IsChecked = Shot;
      RecordModeButton.IsChecked = !Shot;
      RecordModeButton.IsEnabled = !Busy;
      RecordModeButton.ToolTip = Tr.Get(Busy ? "CaptureRecordBusy" : "CaptureModeRecord");
      foreach (RadioButton Radio in AreaPanel.Children.OfType<RadioButton>())
        Radio.IsChecked = Equals(Radio.Tag, _area.ToString());
      // The delay applies only to screenshots and audio settings only to recordings, so each is
      // shown only in its own mode.
      DelayButton.Visibility = Shot ? Visibility.Visible : Visibility.Collapsed;
      DelayText.Text = Tr.Get(_delay == 0 ? "NoDelay" : $"Delay{_delay}s");
      foreach (MenuItem ItemControl in DelayMenu.Items.OfType<MenuItem>())
        ItemControl.IsChecked = Equals(ItemControl.Tag, _delay.ToString());
      AudioPanel.Visibility = Shot ? Visibility.Collapsed : Visibility.Visible;
      ShotButton.Visibility = Shot ? Visibility.Visible : Visibility.Collapsed;
      RecordButton.Visibility = Shot ? Visibility.Collapsed : Visibility.Visible;
      ShotButton.ToolTip = Tr.Get("CaptureNowTip");
      RecordButton.ToolTip = Tr.Get(IsInteractive(_area) ? "CaptureStartPickTip" : "CaptureStartTip");
    }

    private void Save() {
      // Area and delay are always stored, whatever the mode.
      _settings.UI.CaptureToolbarArea = _area.ToString();
      _settings.UI.CaptureToolbarDelay = _delay;
      // A screenshot mode chosen while recording is not persisted.
      if (!CaptureActions.IsRecording || _mode == CaptureMode.Record)
        _settings.UI.CaptureToolbarMode = _mode.ToString();
    }

    private void Mode_OnClick(object Sender, RoutedEventArgs E) {
      // Senders whose Tag does not parse to a mode are ignored.
      if (Sender is not FrameworkElement Element || !Enum.TryParse(Element.Tag as string, out CaptureMode NewMode))
        return;
      // Record cannot be chosen during a recording, so the click becomes screenshot mode.
      if (NewMode == CaptureMode.Record && CaptureActions.IsRecording)
        NewMode = CaptureMode.ScreenShot;
      _mode = NewMode;
      Save();
      UpdateUi();
    }

    private void Area_OnClick(object Sender, RoutedEventArgs E) {
      if (Sender is not FrameworkElement Element || !Enum.TryParse(Element.Tag as string, out CaptureArea NewArea))
        return;
      _area = NewArea;
      Save();
      UpdateUi();
      // A record pick of a ready source waits for the button.
      if (_mode == CaptureMode.Record && !IsInteractive(NewArea)) {
        CancelPicker();
        return;
      }
      // Every other area click starts at once: a region or window pick, or a full-screen or screen
      // screenshot.
      Go();
    }

    private void Action_OnClick(object Sender, RoutedEventArgs E) => Go();

    private void Delay_OnClick(object Sender, RoutedEventArgs E) {
      // The menu is opened from code and anchored below the delay button.
      DelayMenu.PlacementTarget = DelayButton;
      DelayMenu.Placement = PlacementMode.Bottom;
      DelayMenu.IsOpen = true;
    }

    private void DelayItem_OnClick(object Sender, RoutedEventArgs E) {
      if (Sender is not FrameworkElement Element || !int.TryParse(Element.Tag as string, out int NewDelay))
        return;
      _delay = NewDelay;
      Save();
      UpdateUi();
      // Choosing a delay closes any open picker, so the next Go goes through the countdown.
      if (NewDelay > 0)
        CancelPicker();
    }

    private void Close_OnClick(object Sender, RoutedEventArgs E) => CloseToolbar();

    private void CancelCountdown_OnClick(object Sender, RoutedEventArgs E) => StopCountdown();

    //==============================================================
    private void Go() {
      if (_closing)
        return;
      // Any open picker and any countdown are stopped first, so only one capture is ever pending.
      CancelPicker();
      StopCountdown();
      // The delay only applies to screenshots. Recordings always run Execute directly.
      if (_mode == CaptureMode.ScreenShot && _delay > 0)
        StartCountdown();
      else
        Execute();
    }

    /// <summary>Performs the chosen capture. The bar closes before actual
    /// captures (region and window pickers keep it open until a choice).</summary>
    private void Execute() {
      if (_closing)
        return;
      // Checked again because a recording may have started during the countdown or before the
      // pick.
      if (_mode == CaptureMode.Record && CaptureActions.IsRecording)
        _mode = CaptureMode.ScreenShot;
      switch (_area) {
        case CaptureArea.Region:
          StartRegionPicker();
          break;

        case CaptureArea.Window:
          StartWindowPicker();
          break;

        case CaptureArea.FullScreen:
          if (_mode == CaptureMode.ScreenShot)
            CaptureAndClose(CaptureActions.ScreenShotFullScreen);
          else
            RecordAndClose(() => CaptureActions.StartRecording(CaptureArea.FullScreen));
          break;

        case CaptureArea.Screen:
          Screen? Target = ToolbarScreen();
          // With no screen found, nothing happens and the bar stays open.
          if (Target == null)
            break;
          if (_mode == CaptureMode.ScreenShot)
            CaptureAndClose(() => CaptureActions.ScreenShotScreen(Target));
          else
            RecordAndClose(() => CaptureActions.StartRecording(CaptureArea.Screen, Screen: Target));
          break;
      }
    }

    /// <summary>The screen the bar sits on (falls back to the screen under the cursor).</summary>
    private Screen? ToolbarScreen() {
      // The handle is zero until the native window exists. In that case the screen under the
      // cursor is used.
      nint Handle = new WindowInteropHelper(this).Handle;
      if (Handle == IntPtr.Zero)
        return CaptureActions.ScreenUnderCursor();
      // The WinForms screen is matched to the platform screen list by device name. If no name
      // matches, the screen under the cursor is used.
      string Device = Forms.Screen.FromHandle(Handle).DeviceName;
      return ServiceProvider.Get<IPlatformServices>().EnumerateScreens()
               .FirstOrDefault(M => M.DeviceName == Device)
             ?? CaptureActions.ScreenUnderCursor();
    }

    private void StartCountdown() {
      // With a delay of 3 the bar shows 3, then 2, then 1. On the third tick the count reaches 0,
      // the timer stops and Execute runs.
      _remaining = _delay;
      CountdownText.Text = _remaining.ToString();
      MainPanel.Visibility = Visibility.Collapsed;
      CountdownPanel.Visibility = Visibility.Visible;
      // A DispatcherTimer ticks on the UI thread, so the handler can update controls directly.
      _countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
      _countdown.Tick += (S, E) => {
        _remaining--;
        if (_remaining > 0) {
          CountdownText.Text = _remaining.ToString();
          return;
        }
        // Stopped before Execute so that no further tick fires and the main panel comes back.
        StopCountdown();
        Execute();
      };
      _countdown.Start();
    }

    private void StopCountdown() {
      if (_countdown == null)
        return;
      _countdown.Stop();
      _countdown = null;
      CountdownPanel.Visibility = Visibility.Collapsed;
      MainPanel.Visibility = Visibility.Visible;
    }

    //==============================================================
    // Pickers run as separate windows; a result from a cancelled pick is
    // ignored through its id.
    private void StartRegionPicker() {
      // The new id is captured by the callback, which lets OnRegionPicked recognise results from a
      // pick that was replaced.
      int Id = ++_pickId;
      AttachAbove(RegionPickerWindow.BeginPick(Region => OnRegionPicked(Id, Region), PickerHintTop));
    }

    private void OnRegionPicked(int Id, System.Drawing.Rectangle? Region) {
      // Results from a stale pick, or arriving after close began, are dropped.
      if (Id != _pickId || _closing)
        return;
      _picker = null;
      // A null region means the pick was cancelled, and the whole bar closes.
      if (Region == null) {
        CloseToolbar();
        return;
      }
      System.Drawing.Rectangle Captured = Region.Value;
      if (_mode == CaptureMode.ScreenShot)
        CaptureAndClose(() => CaptureActions.ScreenShotRegion(Captured));
      else
        RecordAndClose(() => CaptureActions.StartRecording(CaptureArea.Region, Region: Captured));
    }

    private void StartWindowPicker() {
      int Id = ++_pickId;
      nint Own = new WindowInteropHelper(this).Handle;
      // Both handles are read now and compared inside the filter to exclude those windows.
      nint RegionSelector = ServiceProvider.Get<IRegionProvider>().Handle;
      // This bar and the region selector are not offered as targets.
      AttachAbove(VideoSourcePickerWindow.BeginPickWindow(M => M.Handle != Own && M.Handle != RegionSelector,
        Window => OnWindowPicked(Id, Window)));
    }

    private void OnWindowPicked(int Id, IWindow? Window) {
      if (Id != _pickId || _closing)
        return;
      _picker = null;
      if (Window == null) {
        CloseToolbar();
        return;
      }
      if (_mode == CaptureMode.ScreenShot)
        CaptureAndClose(() => CaptureActions.ScreenShotWindow(Window));
      else
        RecordAndClose(() => CaptureActions.StartRecording(CaptureArea.Window, Window: Window));
    }

    private void AttachAbove(Window Picker) {
      _picker = Picker;
      // The bar is owned by the picker, so it stays above it until the picker closes.
      var Helper = new WindowInteropHelper(this);
      // Errors while setting or clearing the owner are ignored, so the pick goes ahead anyway.
      try { Helper.Owner = new WindowInteropHelper(Picker).Handle; } catch { }
      // Ownership is released as soon as the picker starts closing, while its handle is still
      // valid.
      Picker.Closing += (S, E) => { try { Helper.Owner = IntPtr.Zero; } catch { } };
      OverlayNative.BringToTop(this);
    }

    private void CancelPicker() {
      if (_picker == null)
        return;
      // The field is cleared and the id bumped before Cancel, so any callback that Cancel raises
      // sees a stale id and is ignored.
      Window Live = _picker;
      _picker = null;
      _pickId++;
      if (Live is RegionPickerWindow Region)
        Region.Cancel();
      else if (Live is VideoSourcePickerWindow Window)
        Window.Cancel();
    }

    //==============================================================
    /// <summary>Closes the toolbar, then runs the capture.</summary>
    private void CaptureAndClose(Func<Task> Capture) {
      // The bar closes before capturing, and the 120 ms wait gives it time to leave the screen
      // before the screenshot.
      CloseToolbar();
      RunAfterClose(async () => {
        await Task.Delay(120);
        await Capture();
      });
    }

    /// <summary>
    /// The bool returned by Start is not used.
    /// </summary>
    private void RecordAndClose(Func<bool> Start) {
      CloseToolbar();
      RunAfterClose(() => {
        Start();
        return Task.CompletedTask;
      });
    }

    /// <summary>
    /// Fire-and-forget runner: any exception from the action is shown through the message provider.
    /// </summary>
    private static async void RunAfterClose(Func<Task> Action) {
      try {
        await Action();
      }
      catch (System.Exception E) {
        ServiceProvider.MessageProvider?.ShowException(E, E.Message);
      }
    }

    public void CloseToolbar() {
      if (_closing)
        return;
      // Set before stopping the countdown and cancelling the picker, so callbacks raised by those
      // steps return early. Repeated calls do nothing.
      _closing = true;
      StopCountdown();
      CancelPicker();
      if (ReferenceEquals(_instance, this))
        _instance = null;
      Close();
    }
  }
}
