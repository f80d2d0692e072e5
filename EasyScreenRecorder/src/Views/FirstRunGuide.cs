using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using EasyScreenRecorder.ViewModels;

namespace EasyScreenRecorder.Views
{
    /// <summary>
    /// A three-step coach-mark tour over the main window on first launch: it dims the window
    /// content, highlights one element at a time and explains it with a short caption card.
    /// Esc, the skip link, clicking the highlighted button or closing the window ends the tour;
    /// the end state is persisted in the settings so it never re-runs. The overlay is built in
    /// code and is removed on finish.
    /// </summary>
    internal class FirstRunGuide
    {
        /// <summary>One coach mark: which named element to highlight and what to say about it.</summary>
        private class Step
        {
            /// <summary>
            /// Looked up with FindName on the window each time a step is shown; a missing or
            /// non-FrameworkElement target leaves the step without a hole, and its card is
            /// centered.
            /// </summary>
            public string TargetName;             //!< x:Name of the (FrameworkElement) target in MainWindow.
            public string TitleKey;
            public Func<string> Description;      //!< Re-evaluated at show time: some texts are live.
        }

        /// <summary>
        /// At most one tour at a time; it also serves as the "still running" token that
        /// UpdatePosition and Finish check, so handlers of a finished tour do nothing.
        /// </summary>
        private static FirstRunGuide _current;
        private readonly MainWindow _window;
        private readonly Grid _root;
        private readonly Step[] _steps;

        private readonly Grid _overlay = new();
        private readonly Path _dim = new();             //!< Dimmed copy of the window with the hole punched out.
        private readonly Border _ring = new();          //!< Bright frame around the current target.
        private readonly Canvas _canvas = new();        //!< Hole ring + caption card placement.
        private readonly Border _card = new();          //!< Caption card.
        private readonly TextBlock _stepText = new();
        private readonly TextBlock _titleText = new();
        private readonly TextBlock _descText = new();
        private readonly Button _nextButton = new();
        private readonly Button _skipButton = new();

        private int _index = -1;
        private FrameworkElement _target;
        /// <summary>
        /// Reset to empty on each step so the first layout pass after a step change always
        /// repositions.
        /// </summary>
        private Rect _lastHole = Rect.Empty;            //!< Same-hole repositions are noise in LayoutUpdated.
        private Size _lastSize = Size.Empty;

        public static bool IsShowing => _current != null;

        /// <summary>Starts the tour automatically on first launch, once the window has appeared.</summary>
        public static void Attach(MainWindow Window)
        {
            Settings Settings = ServiceProvider.Get<Settings>();
            if (Settings.UI.FirstRunGuideShown)
                return;

            //If the shell has already been positioned by the user, the geometry assumptions the
            //captions are placed against are wrong: consider it as guided without showing it.
            if (Settings.UI.MainWindowLeft != 50 || Settings.UI.MainWindowTop != 50)
            {
                Settings.UI.FirstRunGuideShown = true;
                return;
            }

            //Deferred until the window has rendered: captions are placed against the window's
            //elements, which are not laid out yet while the window is still being constructed.
            Window.ContentRendered += OnContentRendered;
            void OnContentRendered(object S, EventArgs E)
            {
                // Unsubscribed first so a later ContentRendered cannot start a second wait.
                Window.ContentRendered -= OnContentRendered;
                ShowWhenReady(Window);
            }
        }

        private static void ShowWhenReady(MainWindow Window)
        {
            //Waits briefly, then shows the tour only if no capture is active and the window
            //is visible and not minimized.
            DispatcherTimer Timer = new() {Interval = TimeSpan.FromMilliseconds(600)};
            Timer.Tick += (S, E) =>
            {
                Timer.Stop();
                if (ServiceProvider.Get<Settings>().UI.FirstRunGuideShown)
                    return;

                // Any recorder state other than Idle postpones the tour, so it never covers the
                // window during a capture.
                bool IsBusy = ServiceProvider.Get<RecordingViewModel>().RecorderState.Value != Models.RecorderState.Idle;
                if (Window.IsVisible && Window.WindowState != WindowState.Minimized && !IsBusy)
                {
                    Show(Window);
                    return;
                }

                //Not appropriate right now (minimized to the tray or busy): retry once the
                //window's visibility or state changes.
                Window.IsVisibleChanged += OnVisibleChanged;
                Window.StateChanged += OnStateChanged;
                void OnStateChanged(object Sender, EventArgs Args)
                {
                    Window.IsVisibleChanged -= OnVisibleChanged;
                    Window.StateChanged -= OnStateChanged;
                    ShowWhenReady(Window);
                }
                void OnVisibleChanged(object Sender, DependencyPropertyChangedEventArgs Args) => OnStateChanged(Sender, EventArgs.Empty);
            };
            Timer.Start();
        }

        public static void Show(MainWindow Window)
        {
            // Does nothing while a tour is running or when the window content is not a Grid, since
            // the overlay has to be added as a child of that Grid.
            if (_current != null || Window.Content is not Grid Root)
                return;

            if (Window.WindowState == WindowState.Minimized)
                Window.WindowState = WindowState.Normal;
            Window.ShowAndFocus();

            // Assigned before Start so the UpdatePosition and Finish checks against _current see
            // this instance.
            _current = new FirstRunGuide(Window, Root);
            _current.Start();
        }

        private FirstRunGuide(MainWindow Window, Grid Root)
        {
            _window = Window;
            _root = Root;
            _steps = new[]
            {
                new Step {TargetName = "RecordAreaCard", TitleKey = "GuideRecordAreaTitle", Description = () => Tr.Get("GuideRecordAreaDesc")},
                new Step {TargetName = "SoundCard", TitleKey = "GuideSoundTitle", Description = () => Tr.Get("GuideSoundDesc")},
                new Step {TargetName = "StartRecordButton", TitleKey = "GuideStartTitle", Description = () =>
                {
                    // Read when the last step is shown, so a hotkey changed during the tour is
                    // reflected.
                    string Hotkey = ServiceProvider.Get<ShellViewModel>().RecordHotkey;
                    return string.IsNullOrWhiteSpace(Hotkey) ? Tr.Get("GuideStartDescNoHotkey") : Tr.Format("GuideStartDesc", Hotkey);
                }}
            };

            BuildVisuals();
        }

        private void BuildVisuals()
        {
            //Covers the whole window content; only the punched-out hole lets the mouse reach
            //the highlighted element. (A child element of MainWindow, not a separate window.)
            Grid.SetRowSpan(_overlay, Math.Max(1, _root.RowDefinitions.Count));
            Grid.SetColumnSpan(_overlay, Math.Max(1, _root.ColumnDefinitions.Count));
            // Kept above the other children of the root Grid, which are assumed to use lower
            // ZIndex values.
            Panel.SetZIndex(_overlay, 1000);

            _dim.Fill = new SolidColorBrush(Color.FromArgb(0x73, 0, 0, 0));
            _overlay.Children.Add(_dim);

            _ring.BorderBrush = Brushes.White;
            _ring.BorderThickness = new Thickness(2);
            _ring.CornerRadius = new CornerRadius(10);
            // The ring sits inside the hole; hit testing is off so clicks pass through it to the
            // target.
            _ring.IsHitTestVisible = false;
            _canvas.Children.Add(_ring);

            //Caption card
            _stepText.FontSize = (double)_window.FindResource("FontSize.Caption");
            _stepText.Foreground = (Brush)_window.FindResource("Brush.TextMuted");
            _titleText.Margin = new Thickness(0, 4, 0, 0);
            _titleText.FontSize = (double)_window.FindResource("FontSize.Subtitle");
            _titleText.FontWeight = FontWeights.SemiBold;
            _titleText.Foreground = (Brush)_window.FindResource("Brush.Text");
            _titleText.TextWrapping = TextWrapping.Wrap;
            _descText.Margin = new Thickness(0, 6, 0, 0);
            _descText.Foreground = (Brush)_window.FindResource("Brush.TextSecondary");
            _descText.TextWrapping = TextWrapping.Wrap;
            _descText.LineHeight = 21;

            _skipButton.Style = (Style)_window.FindResource("LinkButtonStyle");
            _skipButton.Content = Tr.Get("GuideSkip");
            _skipButton.Margin = new Thickness(-6, 0, 0, 0);
            _skipButton.VerticalAlignment = VerticalAlignment.Center;
            _skipButton.Click += (S, E) => Finish();
            DockPanel.SetDock(_skipButton, Dock.Left);

            _nextButton.Style = (Style)_window.FindResource("ActionButtonStyle");
            _nextButton.Height = 34;
            _nextButton.Padding = new Thickness(18, 0, 18, 0);
            _nextButton.MinWidth = 88;
            _nextButton.HorizontalAlignment = HorizontalAlignment.Right;
            _nextButton.IsDefault = true; //Enter advances the tour
            _nextButton.Click += (S, E) => Next();

            DockPanel Buttons = new() {Margin = new Thickness(0, 16, 0, 0), LastChildFill = false};
            Buttons.Children.Add(_skipButton);
            DockPanel.SetDock(_nextButton, Dock.Right);
            Buttons.Children.Add(_nextButton);

            StackPanel Content = new();
            Content.Children.Add(_stepText);
            Content.Children.Add(_titleText);
            Content.Children.Add(_descText);
            Content.Children.Add(Buttons);

            _card.Width = 300;
            _card.Padding = new Thickness(18, 16, 18, 16);
            _card.Background = (Brush)_window.FindResource("Brush.Surface");
            _card.CornerRadius = new CornerRadius(12);
            // TryFindResource: the shadow is optional, a missing one just leaves the card without
            // an effect.
            _card.Effect = _window.TryFindResource("Shadow.Popup") as System.Windows.Media.Effects.Effect;
            _card.Child = Content;
            System.Windows.Automation.AutomationProperties.SetName(_card, Tr.Get("ShowGuideAgain"));
            _canvas.Children.Add(_card);

            _overlay.Children.Add(_canvas);
        }

        private void Start()
        {
            _root.Children.Add(_overlay);
            _overlay.LayoutUpdated += OnLayoutUpdated;
            _window.PreviewKeyDown += OnPreviewKeyDown;
            _window.Closed += OnWindowClosed;

            // The local value 0 is the start of the fade-in; the animation then holds 1 until
            // Finish replaces it with the fade-out.
            _overlay.Opacity = 0;
            _overlay.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
            // _index starts at -1, so this first call shows step 0.
            Next();
        }

        /// <summary>Advances to the next mark, or finishes after the last one.</summary>
        private void Next()
        {
            // Each step's Click handler is removed before the target changes, so an earlier button
            // cannot end the tour later.
            if (_target is ButtonBase PreviousButton)
                PreviousButton.Click -= OnTargetButtonClick;

            _index++;
            if (_index >= _steps.Length)
            {
                Finish();
                return;
            }

            Step Step = _steps[_index];
            _stepText.Text = $"{_index + 1} / {_steps.Length}";
            _titleText.Text = Tr.Get(Step.TitleKey);
            _descText.Text = Step.Description();
            _nextButton.Content = Tr.Get(_index == _steps.Length - 1 ? "Finish" : "GuideNext");
            // No skip link on the last step, where the Finish button does the same.
            _skipButton.Visibility = _index == _steps.Length - 1 ? Visibility.Collapsed : Visibility.Visible;

            //The start card lives in the Screen tab, which is not always the selected one.
            if (_window.FindName("TabMode") is TabControl ModeTabs && ModeTabs.SelectedIndex != 0)
                ModeTabs.SelectedIndex = 0;

            _target = _window.FindName(Step.TargetName) as FrameworkElement;
            //Clicking the highlighted button itself ends the tour.
            if (_target is ButtonBase TargetButton)
                TargetButton.Click += OnTargetButtonClick;

            _target?.BringIntoView();
            _lastHole = Rect.Empty;
            _lastSize = Size.Empty;
            // Positioned at Loaded priority, after the tab switch and BringIntoView have gone
            // through layout; reading bounds now would give the old position.
            _window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                UpdatePosition();
                _nextButton.Focus();
            }));
        }

        private void OnTargetButtonClick(object Sender, RoutedEventArgs E) => Finish();

        private void OnLayoutUpdated(object Sender, EventArgs E) => UpdatePosition();

        private void UpdatePosition()
        {
            // LayoutUpdated and the deferred call may still fire after Finish; the identity check
            // makes them no-ops.
            if (_current != this)
                return;

            Size Size = new(_overlay.ActualWidth, _overlay.ActualHeight);
            if (Size.Width <= 0 || Size.Height <= 0)
                return;

            Rect Hole = GetTargetRect();
            // LayoutUpdated fires for any layout pass in the window; without this check each pass
            // would rebuild the geometry and move the card, which triggers layout again.
            if (Hole == _lastHole && Size == _lastSize)
                return;
            _lastHole = Hole;
            _lastSize = Size;

            // Even-odd holes are not used: the hole is subtracted from the full rectangle so only
            // the target area stays undimmed and clickable.
            Geometry Dimmed = new RectangleGeometry(new Rect(Size));
            if (!Hole.IsEmpty)
            {
                Dimmed = new CombinedGeometry(GeometryCombineMode.Exclude, Dimmed, new RectangleGeometry(Hole, 10, 10));
                _ring.Visibility = Visibility.Visible;
                _ring.Width = Hole.Width;
                _ring.Height = Hole.Height;
                Canvas.SetLeft(_ring, Hole.Left);
                Canvas.SetTop(_ring, Hole.Top);
            }
            else
                _ring.Visibility = Visibility.Collapsed;

            // Frozen because the geometry is never changed afterwards; a new one is built every
            // time.
            Dimmed.Freeze();
            _dim.Data = Dimmed;
            PlaceCard(Hole, Size);
        }

        /// <summary>Where the current target sits within the overlay; empty when it cannot (yet) be located.</summary>
        private Rect GetTargetRect()
        {
            // IsAncestorOf guards TransformToVisual, which needs a shared visual ancestor; a
            // hidden, zero-width or detached target gives no hole.
            if (_target == null || !_target.IsVisible || _target.ActualWidth <= 0 || !_root.IsAncestorOf(_target))
                return Rect.Empty;

            try
            {
                Rect Bounds = _target.TransformToVisual(_overlay).TransformBounds(new Rect(_target.RenderSize));

                //Clip to the scroll viewport: a hole larger than the visible area would defeat
                //its own purpose.
                if (FindAncestor<ScrollViewer>(_target) is ScrollViewer Scroll && Scroll.IsVisible)
                {
                    Rect ViewBounds = Scroll.TransformToVisual(_overlay).TransformBounds(new Rect(Scroll.RenderSize));
                    Bounds.Intersect(ViewBounds);
                }

                // Under 4 px in either direction after clipping means the target is scrolled out
                // of view, so no hole is shown.
                if (Bounds.IsEmpty || Bounds.Width < 4 || Bounds.Height < 4)
                    return Rect.Empty;

                // 6 px padding around the target on every side, then clipped back to the overlay
                // so the hole never leaves it.
                Bounds.Inflate(6, 6);
                Bounds.Intersect(new Rect(_overlay.RenderSize));
                return Bounds;
            }
            catch (InvalidOperationException)
            {
                //transient layout states: retry on the next layout pass
                return Rect.Empty;
            }
        }

        /// <summary>
        /// Places the card next to the hole: to its right if it fits there, else to its left,
        /// else below it, else above it (clamped to the overlay). Without a hole the card is
        /// centered in the overlay.
        /// </summary>
        private void PlaceCard(Rect Hole, Size Size)
        {
            // When the range is inverted (card taller or wider than the room left), Min wins, so
            // the card stays pinned 12 px from the top or left.
            static double Clamp(double V, double Min, double Max) => Max < Min ? Min : Math.Max(Min, Math.Min(Max, V));

            // Measured at its fixed 300 px width with unlimited height to get the wrapped text
            // height before placement.
            _card.Measure(new Size(_card.Width, double.PositiveInfinity));
            double Width = _card.Width;
            double Height = _card.DesiredSize.Height;

            double Left, Top;
            if (Hole.IsEmpty)
            {
                Left = (Size.Width - Width) / 2;
                Top = (Size.Height - Height) / 2;
            }
            else if (Hole.Right + 16 + Width <= Size.Width - 12)
            {
                Left = Hole.Right + 16;
                Top = Clamp(Hole.Top, 12, Size.Height - Height - 12);
            }
            else if (Hole.Left - 16 - Width >= 12)
            {
                Left = Hole.Left - 16 - Width;
                Top = Clamp(Hole.Top, 12, Size.Height - Height - 12);
            }
            else if (Hole.Bottom + 16 + Height <= Size.Height - 12)
            {
                Left = Clamp(Hole.Left, 12, Size.Width - Width - 12);
                Top = Hole.Bottom + 16;
            }
            else
            {
                Left = Clamp(Hole.Left, 12, Size.Width - Width - 12);
                Top = Clamp(Hole.Top - 16 - Height, 12, Size.Height - Height - 12);
            }

            // Never negative, so the centered case cannot push the card off the top or left edge
            // when the overlay is smaller than the card.
            Canvas.SetLeft(_card, Math.Max(0, Left));
            Canvas.SetTop(_card, Math.Max(0, Top));
        }

        private void OnPreviewKeyDown(object Sender, System.Windows.Input.KeyEventArgs E)
        {
            if (E.Key == System.Windows.Input.Key.Escape)
            {
                Finish();
                // Handled so the Escape press does not also reach window controls.
                E.Handled = true;
            }
        }

        private void OnWindowClosed(object Sender, EventArgs E) => Finish();

        private void Finish()
        {
            if (_current != this)
                return;
            // Cleared first so repeated triggers (button click, Esc, window close) finish only
            // once.
            _current = null;

            if (_target is ButtonBase TargetButton)
                TargetButton.Click -= OnTargetButtonClick;
            _overlay.LayoutUpdated -= OnLayoutUpdated;
            _window.PreviewKeyDown -= OnPreviewKeyDown;
            _window.Closed -= OnWindowClosed;

            Settings Settings = ServiceProvider.Get<Settings>();
            // Saved only on the first finish, so a tour shown again does not rewrite the settings.
            if (!Settings.UI.FirstRunGuideShown)
            {
                Settings.UI.FirstRunGuideShown = true;
                Settings.Save();
            }

            // Clicks pass through during the 150 ms fade; the overlay is removed from the Grid
            // only when the fade completes.
            _overlay.IsHitTestVisible = false;
            DoubleAnimation Fade = new(0, TimeSpan.FromMilliseconds(150));
            Fade.Completed += (S, E) => _root.Children.Remove(_overlay);
            _overlay.BeginAnimation(UIElement.OpacityProperty, Fade);
        }

        private static T FindAncestor<T>(DependencyObject Element) where T : DependencyObject
        {
            DependencyObject Current = VisualTreeHelper.GetParent(Element);
            while (Current != null && Current is not T)
                Current = VisualTreeHelper.GetParent(Current);
            return Current as T;
        }
    }
}
