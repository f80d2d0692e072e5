/*
 * Drives the main window: it pulls settings, the recording state, the audio sources and the shell
 * view model from the service provider and wires them to the window's events. Static fields carry
 * size, maximized state and the selected tab from one instance to the next, so a window closed by
 * Release and created again reopens as it was. The audio meters run only while the window is
 * visible, not minimized and recording. Closing by the user is cancelled and becomes hide-to-tray
 * or app exit, unless Release or PrepareExit ran first. The Recent list has a search box that
 * expands over its filter bar and collapses again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EasyScreenRecorder.Hotkeys;
using EasyScreenRecorder.Loc;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.ViewModels;
using Reactive.Bindings.Extensions;
using Tao.CustomControl;

namespace EasyScreenRecorder.Views;

public partial class MainWindow : AppWindow
{
    private readonly Settings _settings;
    private readonly RecordingViewModel _recordingViewModel;
    private readonly AudioSourceViewModel _audioSource;
    private readonly List<IDisposable> _subscriptions = new();
    /// <summary>
    /// Set only when this window minimized itself at recording start, so returning to Idle restores
    /// only a minimize it caused.
    /// </summary>
    private bool _minimizedForRecording;
    /// <summary>
    /// Set by PrepareExit; lets OnClosing pass and makes CanRelease return false.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Set by Release just before Close so OnClosing does not cancel that close.
    /// </summary>
    private bool _releasing;
    /// <summary>Feeds the sound card's meters from the monitored devices' levels.</summary>
    private readonly System.Windows.Threading.DispatcherTimer _meterTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Static, so the unregistered-hotkey notice appears once per process, not once per recreated
    /// window.
    /// </summary>
    private static bool _unregisteredHotkeysShown;
    /// <summary>
    /// Written by Release and read by the next instance; null until the first Release.
    /// </summary>
    private static Size? _lastSize;
    private static bool _lastMaximized;

    private static int _lastTab;

    /// <summary>
    /// Set in the constructor and cleared in OnClosed only if it still points to this window, so an
    /// older window closing never clears a newer one.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    public MainWindow()
    {
        Instance = this;
        InitializeComponent();
        _settings = ServiceProvider.Get<Settings>();
        _recordingViewModel = ServiceProvider.Get<RecordingViewModel>();
        _audioSource = ServiceProvider.Get<AudioSourceViewModel>();

        LanguageManager.Instance.LanguageChanged += OnLanguageChanged;
        Closed += (_, _) => { LanguageManager.Instance.LanguageChanged -= OnLanguageChanged; };

        if (_lastSize is { } size) { Width = size.Width; Height = size.Height; }
        TabMode.SelectionChanged += (S, E) =>
        {
            // SelectionChanged is a routed event, so selectors nested inside the tabs raise it
            // here as well; only TabMode's own changes switch footers, with index 1 being the
            // screenshot tab.
            if (E.Source != TabMode)
                return;

            var screenshot = TabMode.SelectedIndex == 1;
            RecordFooter.Visibility = screenshot ? Visibility.Collapsed : Visibility.Visible;
            ScreenShotFooter.Visibility = screenshot ? Visibility.Visible : Visibility.Collapsed;
        };
        // Assigned after the handler above is attached so the footers follow the restored tab; 0
        // is already the default.
        if (_lastTab > 0)
            TabMode.SelectedIndex = _lastTab;
        Loaded += (_, _) =>
        {
            // Runs on Loaded because RestorePosition measures with ActualWidth and ActualHeight.
            RestorePosition();
            if (_lastMaximized)
                WindowState = WindowState.Maximized;
            if (!App.CmdOptions.NoHotkeys && !_unregisteredHotkeysShown)
            {
                _unregisteredHotkeysShown = true;
                ServiceProvider.Get<HotkeySetup>().ShowUnregistered();
            }
        };
        IsVisibleChanged += (_, _) =>
        {
            UpdatePeakListening();
            AppShell.OnMainWindowVisibleChanged(IsVisible);
        };
        StateChanged += (_, _) => UpdatePeakListening();
        _meterTimer.Tick += (_, _) =>
        {
            // Called every 100 ms while listening; with no device selected the meter gets 0.
            MicMeter.Push(_audioSource.SelectedMicrophone?.PeakLevel ?? 0);
            SpeakerMeter.Push(_audioSource.SelectedSpeaker?.PeakLevel ?? 0);
        };
        // Kept in a variable so the same delegate can be removed through _subscriptions when the
        // window closes.
        System.ComponentModel.PropertyChangedEventHandler onAudioChanged = (_, _) => UpdatePeakListening();
        _settings.Audio.PropertyChanged += onAudioChanged;
        _subscriptions.Add(Disposable(() => _settings.Audio.PropertyChanged -= onAudioChanged));

        Activated += (_, _) => ServiceProvider.Get<MainStatusViewModel>().RefreshHotkeys();
        var shell = ServiceProvider.Get<ShellViewModel>();
        Activated += (_, _) => shell.RefreshRecentIfDayChanged();
        // Each page change of the recent list scrolls its inner ScrollViewer back to the top.
        Action onRecentPageChanged = () => FindVisualChild<ScrollViewer>(RecentList)?.ScrollToTop();
        shell.RecentPageChanged += onRecentPageChanged;
        _subscriptions.Add(Disposable(() => shell.RecentPageChanged -= onRecentPageChanged));
        PreviewKeyDown += OnPreviewKeyDown;
        // A click anywhere outside the box and its toggle collapses the search only while it is
        // expanded and empty.
        PreviewMouseDown += (_, _) =>
        {
            if (_recentSearchExpanded && RecentSearchBox.Text.Length == 0
                && !RecentSearchBox.IsMouseOver && !RecentSearchToggle.IsMouseOver)
                CollapseRecentSearch(Clear: false);
        };
        System.ComponentModel.PropertyChangedEventHandler onShellChanged = (_, e) =>
        {
            // Collapses when the search is cleared from elsewhere, but not while the user is
            // typing in the box.
            if (e.PropertyName == nameof(ShellViewModel.RecentSearch)
                && !shell.IsRecentSearching && !RecentSearchBox.IsKeyboardFocusWithin)
                CollapseRecentSearch(Clear: false);
        };
        shell.PropertyChanged += onShellChanged;
        _subscriptions.Add(Disposable(() => shell.PropertyChanged -= onShellChanged));
        // A search still active in the shell view model reopens expanded, without taking focus.
        Loaded += (_, _) =>
        {
            if (shell.IsRecentSearching)
                ExpandRecentSearch(Focus: false);
        };

        // Changes only: a window opened during a recording (from the tray or the recording bar) isn't minimized at once.
        _subscriptions.Add(_recordingViewModel.RecorderState.Skip(1).ObserveOnUIDispatcher().Subscribe(OnRecorderStateChanged));
        Closing += OnClosing;
        Closed += OnClosed;

        FirstRunGuide.Attach(this);
    }

    private void ShowGuide_Click(object Sender, RoutedEventArgs E) => FirstRunGuide.Show(this);

    /// <summary>
    /// Wraps an action as an IDisposable so event unsubscriptions share the disposal list with Rx
    /// subscriptions.
    /// </summary>
    private static IDisposable Disposable(Action Dispose) => System.Reactive.Disposables.Disposable.Create(Dispose);

    /// <summary>
    /// False while exiting, while the first-run guide shows, or while any window owned by this one
    /// is open, since owned windows close with their owner.
    /// </summary>
    public bool CanRelease() => !_exiting && !FirstRunGuide.IsShowing
        && !System.Windows.Application.Current.Windows.OfType<Window>().Any(M => M.Owner == this);

    /// <summary>
    /// Saves position and the static snapshots before closing. RestoreBounds gives the normal-state
    /// size even when maximized; if it has no positive size, Width and Height are used instead.
    /// </summary>
    public void Release()
    {
        SavePosition();
        _lastSize = new Size(RestoreBounds.Width > 0 ? RestoreBounds.Width : Width,
            RestoreBounds.Height > 0 ? RestoreBounds.Height : Height);
        _lastMaximized = WindowState == WindowState.Maximized;
        _lastTab = TabMode.SelectedIndex;
        _releasing = true;
        Close();
    }

    private void OnClosed(object? Sender, EventArgs E)
    {
        // Stops the meter timer and disposes every subscription, which also detaches the settings
        // and shell handlers added in the constructor.
        _meterTimer.Stop();
        foreach (var Sub in _subscriptions)
            Sub.Dispose();
        _subscriptions.Clear();
        if (Instance == this)
            Instance = null;
    }

    private void UpdatePeakListening()
    {
        // Listening needs all three: visible, not minimized and recording. Each device is then
        // monitored only if its recording setting is on, and the meters are reset when listening
        // stops so they do not stay at the last level.
        var Listen = IsVisible && WindowState != WindowState.Minimized
                                && _recordingViewModel.RecorderState.Value == RecorderState.Rec;
        _audioSource.SetMonitoring(Listen && _settings.Audio.RecordMicrophone,
                               Listen && _settings.Audio.RecordSpeaker);
        _meterTimer.IsEnabled = Listen;
        if (!Listen)
        {
            MicMeter.Reset();
            SpeakerMeter.Reset();
        }
    }

    private void SaveFolderBrowse_Click(object Sender, RoutedEventArgs E)
    {
        string Initial;
        // A saved folder on a drive that is gone can't be created; the dialog then opens in Videos
        // so another folder can be picked.
        try { Initial = _settings.GetOutputPath(); }
        catch { Initial = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos); }
        var Dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = Initial };
        // ShowDialog returns a nullable bool; only an explicit true stores the folder.
        if (Dialog.ShowDialog(this) == true)
            _settings.SaveDirectory = Dialog.FolderName;
    }

    private void ShowSoundSection_Click(object Sender, RoutedEventArgs E)
    {
        // Switches to the record tab, then defers to Loaded priority so the tab's content is laid
        // out before BringIntoView.
        TabMode.SelectedIndex = 0;
        Dispatcher.BeginInvoke(() =>
        {
            SoundCard.BringIntoView();
            // The border fades from the accent colour to the normal border colour over 1.2 s,
            // starting after 0.15 s.
            var Flash = new ColorAnimation
            {
                From = ((SolidColorBrush)FindResource("Brush.Accent")).Color,
                To = ((SolidColorBrush)FindResource("Brush.Border")).Color,
                Duration = TimeSpan.FromSeconds(1.2),
                BeginTime = TimeSpan.FromSeconds(0.15),
            };
            // A new brush is animated instead of the resource brush; Completed clears the local
            // BorderBrush so the styled value applies again.
            var FlashBrush = new SolidColorBrush(Flash.From.Value);
            Flash.Completed += (_, _) => SoundCard.ClearValue(Border.BorderBrushProperty);
            SoundCard.BorderBrush = FlashBrush;
            FlashBrush.BeginAnimation(SolidColorBrush.ColorProperty, Flash);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnRecorderStateChanged(RecorderState State)
    {
        UpdatePeakListening();
        // Idle undoes only a minimize this window made, and only if it is still visible and
        // minimized.
        if (State == RecorderState.Idle)
        {
            if (_minimizedForRecording)
            {
                _minimizedForRecording = false;
                if (IsVisible && WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
            }
        }
        else if (State == RecorderState.Rec && _settings.UI.MinimizeOnRecord
                 && IsVisible && WindowState != WindowState.Minimized)
        {
            _minimizedForRecording = true;
            WindowState = WindowState.Minimized;
        }
    }

    private void RestorePosition()
    {
        var Left = _settings.UI.MainWindowLeft;
        var Top = _settings.UI.MainWindowTop;
        // Saved coordinates of exactly 50,50 skip restoring, leaving the startup placement.
        if (Left == 50 && Top == 50)
            return;

        // The saved rectangle at the current size is tested against each screen's working area; if
        // none intersects, the window is not moved.
        var Snapshot = new System.Drawing.RectangleF(Left, Top, (float)ActualWidth, (float)ActualHeight).ApplyDpi();
        var Screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(M => M.WorkingArea.IntersectsWith(Snapshot));
        if (Screen == null) return;

        this.MoveToMonitor(Screen.WorkingArea);
        // After moving to that monitor, matching Dpi.X and Dpi.Y means the saved values are used
        // as they are; otherwise the converted snapshot is divided by the window's current scale.
        var (CurX, CurY) = Dpi.For(this);
        if (CurX == Dpi.X && CurY == Dpi.Y)
        {
            this.Left = Left; this.Top = Top;
        }
        else
        {
            this.Left = Snapshot.Left / CurX;
            this.Top = Snapshot.Top / CurY;
        }
    }

    private void SavePosition()
    {
        // Only the normal state is saved, so a maximized or minimized window never overwrites the
        // stored coordinates.
        if (WindowState != WindowState.Normal) return;

        var (CurX, CurY) = Dpi.For(this);
        if (CurX == Dpi.X && CurY == Dpi.Y)
        {
            _settings.UI.MainWindowLeft = (int)Left;
            _settings.UI.MainWindowTop = (int)Top;
        }
        else
        {
            // Inverse of RestorePosition's division: with CurX 1.5 and Dpi.X 1.0, Left 400 is
            // stored as 600.
            _settings.UI.MainWindowLeft = (int)(Left * CurX / Dpi.X);
            _settings.UI.MainWindowTop = (int)(Top * CurY / Dpi.Y);
        }
    }

    private void OnClosing(object? Sender, System.ComponentModel.CancelEventArgs Args)
    {
        // Lets the close through for exit, Release or app shutdown; any other close is cancelled
        // and becomes hide-to-tray or a deferred AppShell.Exit.
        if (_exiting || _releasing || AppShell.IsExiting)
            return;

        Args.Cancel = true;
        if (_settings.Tray.MinToTrayOnClose)
            Hide();
        else
            Dispatcher.BeginInvoke(AppShell.Exit);
    }

    /// <summary>
    /// Must run before the exit path closes this window, so OnClosing lets it close and the
    /// position is stored.
    /// </summary>
    public void PrepareExit()
    {
        _exiting = true;
        SavePosition();
    }

    public void ShowSavingOverlay(bool Show)
    {
        SavingOverlay.Visibility = Show ? Visibility.Visible : Visibility.Collapsed;
        Cursor = Show ? Cursors.Wait : null;
    }

    private void OnPreviewKeyDown(object Sender, KeyEventArgs E)
    {
        // Only Ctrl with no other modifier opens the search, and only while the toggle is visible.
        if (E.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control && RecentSearchToggle.IsVisible)
        {
            ExpandRecentSearch();
            E.Handled = true;
        }
    }

    private bool _recentSearchExpanded;
    private const double RecentSearchWidth = 240;

    private void ExpandRecentSearch(bool Focus = true)
    {
        if (!_recentSearchExpanded)
        {
            _recentSearchExpanded = true;
            // Opens to at least 240 or to the filter bar's width if wider: a 300-wide bar gives
            // 300.
            var TargetWidth = Math.Max(RecentSearchWidth, RecentFilterBar.ActualWidth);
            // Hidden, not Collapsed, so the bar keeps its layout space under the box.
            RecentFilterBar.Visibility = Visibility.Hidden;
            RecentSearchBox.Visibility = Visibility.Visible;
            AnimateRecentSearchWidth(TargetWidth);
        }
        if (!Focus)
            return;
        RecentSearchBox.Focus();
        RecentSearchBox.SelectAll();
    }

    private void CollapseRecentSearch(bool Clear)
    {
        if (Clear && RecentSearchBox.Text.Length > 0)
        {
            RecentSearchBox.Clear();
            ServiceProvider.Get<ShellViewModel>().RecentSearch = string.Empty;
        }
        if (_recentSearchExpanded)
        {
            _recentSearchExpanded = false;
            // If the box is expanded again during the 180 ms collapse, the completion leaves it
            // shown.
            AnimateRecentSearchWidth(0, () =>
            {
                if (_recentSearchExpanded) return;
                RecentSearchBox.Visibility = Visibility.Collapsed;
                RecentFilterBar.Visibility = Visibility.Visible;
            });
        }
    }

    private void AnimateRecentSearchWidth(double To, Action? Completed = null)
    {
        var Anim = new DoubleAnimation(To, new Duration(TimeSpan.FromMilliseconds(180)))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        if (Completed != null)
            Anim.Completed += (_, _) => Completed();
        // Starting a new animation on Width replaces any running one, so expand and collapse can
        // interrupt each other.
        RecentSearchBox.BeginAnimation(WidthProperty, Anim);
    }

    private void RecentSearchToggle_OnClick(object Sender, RoutedEventArgs E)
    {
        if (_recentSearchExpanded)
            CollapseRecentSearch(Clear: true);
        else
            ExpandRecentSearch();
    }

    private void RecentSearchBox_OnLostKeyboardFocus(object Sender, KeyboardFocusChangedEventArgs E)
    {
        // A box that still holds text stays open; clicks on the toggle are left to its own Click
        // handler.
        if (RecentSearchBox.Text.Length == 0 && !RecentSearchToggle.IsMouseOver)
            CollapseRecentSearch(Clear: false);
    }

    private void RecentSearchBox_OnPreviewKeyDown(object Sender, KeyEventArgs E)
    {
        switch (E.Key)
        {
            case Key.Escape:
                // Escape works in two steps: the first clears the text and the filter, the next
                // collapses and moves focus to the toggle.
                if (RecentSearchBox.Text.Length > 0)
                {
                    RecentSearchBox.Clear();
                    ServiceProvider.Get<ShellViewModel>().RecentSearch = string.Empty;
                }
                else
                {
                    CollapseRecentSearch(Clear: false);
                    RecentSearchToggle.Focus();
                }
                E.Handled = true;
                break;
            case Key.Enter:
            case Key.Down:
                // Pushes the typed text to the view model at once, then updates layout so item
                // containers exist before the first one is searched for; if none exists the key is
                // not handled.
                RecentSearchBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                RecentList.UpdateLayout();
                if (FindVisualChild<ListBoxItem>(RecentList) is { } FirstItem)
                {
                    FirstItem.Focus();
                    E.Handled = true;
                }
                break;
        }
    }

    /// <summary>
    /// Depth-first search in child order returning the first match at any depth; a null parent
    /// yields null.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? Parent) where T : DependencyObject
    {
        if (Parent == null)
            return null;

        for (var Index = 0; Index < VisualTreeHelper.GetChildrenCount(Parent); Index++)
        {
            var Child = VisualTreeHelper.GetChild(Parent, Index);
            if (Child is T Match)
                return Match;
            if (FindVisualChild<T>(Child) is { } Nested)
                return Nested;
        }
        return null;
    }

    private void CaptureToolbar_Click(object Sender, RoutedEventArgs E) => CaptureToolbar.Open();

    private void SourceTiles_OnPreviewMouseLeftButtonDown(object Sender, MouseButtonEventArgs E)
    {
        var Element = E.OriginalSource as DependencyObject;
        // Walks up from the clicked element to its ListBoxItem, using the logical parent for
        // elements that are not visuals, such as text runs.
        while (Element != null && Element is not ListBoxItem)
            Element = Element is Visual || Element is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(Element)
                : LogicalTreeHelper.GetParent(Element);

        // Only a click on the tile that is already selected triggers a reselect; marking it
        // handled keeps the ListBox from processing it.
        if (Element is not ListBoxItem { IsSelected: true })
            return;

        var Shell = ServiceProvider.Get<ShellViewModel>();
        if (!Shell.CanReselect)
            return;

        E.Handled = true;
        Shell.ReselectCommand.Execute(null);
    }

    private void ShowContextMenuOnClick(object Sender, RoutedEventArgs E)
    {
        // Opens the button's context menu below it on a left click and gives it the button's
        // DataContext so its bindings resolve.
        if (Sender is Button { ContextMenu: { } Menu } Owner)
        {
            Menu.PlacementTarget = Owner;
            Menu.Placement = PlacementMode.Bottom;
            Menu.DataContext = Owner.DataContext;
            Menu.IsOpen = true;
        }
    }

    private void OnLanguageChanged(System.Globalization.CultureInfo Culture)
    {
        // Refreshing items and setting the ItemTemplate to null and back rebuilds the generated
        // items so localized text is produced again.
        Dispatcher.BeginInvoke(() =>
        {
            SourceTiles.Items.Refresh();
            WriterKindCombo.Items.Refresh();
            var Template = WriterKindCombo.ItemTemplate;
            WriterKindCombo.ItemTemplate = null;
            WriterKindCombo.ItemTemplate = Template;
        });
    }
}
