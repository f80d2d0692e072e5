using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using EasyScreenRecorder.Audio;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.MouseKeyHook;
using EasyScreenRecorder.ViewModels;
using Reactive.Bindings.Extensions;
using Point = System.Drawing.Point;
using MouseButtons = System.Windows.Forms.MouseButtons;

namespace EasyScreenRecorder.Views.Overlays;

/// <summary>
/// Splash desenhado no clique global do mouse: dois anéis que expandem no ponto do clique e
/// somem, com um ponto central, na cor do botão.
///
/// Detalhes de implementação:
/// - Acompanha o DPI do monitor sob o cursor: o clique global entrega pixels físicos, mas a
///   janela é WPF em DIP.
/// - Usa uma pool de até quatro janelas; com todas ocupadas, reaproveita a mais antiga.
/// - A pool é fechada pouco depois de a gravação parar.
/// </summary>
public sealed class ClickRippleOverlay : Window
{
    const double Size = 170;
    const int DurationMs = 560;
    const int PoolSize = 4;

    static bool _attached;
    static DispatcherTimer _releaseTimer;
    static long _playCount;

    /// <summary>Largura do halo escuro em volta de cada anel, em DIP.</summary>
    const double HaloSpread = 6;

    static readonly List<ClickRippleOverlay> Pool = new();

    readonly DispatcherTimer _hideTimer;
    /// <summary>
    /// One unfrozen brush is shared by both rings and the dot, so setting its Color recolours all
    /// of them.
    /// </summary>
    readonly SolidColorBrush _accent = new(Colors.White);
    readonly List<Action> _starters = new();

    long _playId;
    double _contentScale = 1;

    ClickRippleOverlay()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Topmost = true;
        IsHitTestVisible = false;
        Width = Height = Size;
        Content = BuildContent();

        // 720 ms outlasts the slowest ring (echo: 110 ms delay + 500 ms), so the window hides only
        // once everything has faded; each Play restarts it.
        _hideTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(720) };
        _hideTimer.Tick += (S, E) =>
        {
            _hideTimer.Stop();
            Hide();
        };

        SourceInitialized += OnSourceInitialized;
        Closed += (S, E) =>
        {
            _hideTimer.Stop();
            Pool.Remove(this);
        };
    }

    /// <summary>Se inscreve no clique global do mouse. Chamado uma única vez na inicialização.</summary>
    public static void Attach()
    {
        if (_attached) return;
        _attached = true;

        // Marshals the click onto the UI dispatcher; with no current Application the click is
        // dropped.
        ClickFeedback.Clicked += (Location, Buttons) => Application.Current?.Dispatcher
            .BeginInvoke((System.Action) (() => Splash(Location, Buttons)));

        ServiceProvider.Get<RecordingViewModel>().RecorderState
            .ObserveOnUIDispatcher().Subscribe(OnRecorderStateChanged);
    }

    static void Splash(Point Location, MouseButtons Buttons)
    {
        try
        {
            // The click sound plays even while shutting down; only the ripple is skipped, and any
            // failure is swallowed.
            ServiceProvider.Get<IAudioPlayer>().Play(SoundKind.Clicked);
            if (App.IsShuttingDown) return;

            Acquire().Play(Location, GetColor(Buttons));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Prefers a hidden window. With the pool full, it reuses the one with the lowest play id, the
    /// oldest splash. Otherwise it grows the pool.
    /// </summary>
    static ClickRippleOverlay Acquire()
    {
        var Free = Pool.FirstOrDefault(M => !M.IsVisible);
        if (Free != null) return Free;
        if (Pool.Count >= PoolSize) return Pool.OrderBy(M => M._playId).First();

        var Overlay = new ClickRippleOverlay();
        // Creating the handle raises SourceInitialized now, so capture exclusion, click-through
        // and the DPI lock apply before the first placement.
        new WindowInteropHelper(Overlay).EnsureHandle();
        Pool.Add(Overlay);
        return Overlay;
    }

    /// <summary>
    /// Any state but Idle cancels a pending release. Idle with a non-empty pool
    /// restarts the 1560 ms countdown, so a quick stop and start keeps the windows.
    /// </summary>
    static void OnRecorderStateChanged(RecorderState State)
    {
        if (State != RecorderState.Idle)
        {
            _releaseTimer?.Stop();
            return;
        }
        if (Pool.Count == 0) return;

        if (_releaseTimer == null)
        {
            _releaseTimer = new DispatcherTimer { Interval = ReleaseDelay };
            _releaseTimer.Tick += (S, E) =>
            {
                _releaseTimer.Stop();
                ReleasePool();
            };
        }
        _releaseTimer.Stop();
        _releaseTimer.Start();
    }

    static readonly TimeSpan ReleaseDelay = TimeSpan.FromMilliseconds(1560);

    /// <summary>Fecha todas as janelas da pool e a esvazia.</summary>
    static void ReleasePool()
    {
        // Iterates a copy because each Closed handler removes its window from Pool; Clear then
        // empties it even if a Close threw.
        foreach (var Overlay in Pool.ToList())
        {
            try { Overlay.Close(); }
            catch (System.InvalidOperationException) { }
        }
        Pool.Clear();
    }

    /// <summary>
    /// Cor do splash conforme o botão: a do clique direito, a do clique do meio ou a cor padrão.
    /// </summary>
    static Color GetColor(MouseButtons Buttons)
    {
        var Cfg = ServiceProvider.Get<Settings>().Clicks;
        // Right wins over middle when both are held; the configured alpha is dropped.
        var C = Buttons.HasFlag(MouseButtons.Right) ? Cfg.RightClickColor
            : Buttons.HasFlag(MouseButtons.Middle) ? Cfg.MiddleClickColor
            : Cfg.Color;
        return Color.FromRgb(C.R, C.G, C.B);
    }

    /// <summary>Halo radial escuro em volta do traçado, transparente nas bordas.</summary>
    static Brush CreateHalo(double Diameter, double Thickness)
    {
        // For the rings, Diameter 142.8 and Thickness 4 give Radius 77.4 and stops at about 0.79,
        // 0.83, 0.87, 0.92, 0.96 and 1. The darkest band covers the stroke and fades over 6 DIP on
        // each side.
        var Radius = Diameter / 2 + HaloSpread;
        double At(double R) => R / Radius;

        var Inner = Diameter / 2 - Thickness;
        var Outer = Diameter / 2;
        var Halo = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0, 0, 0, 0), At(Inner - HaloSpread)),
                new GradientStop(Color.FromArgb(30, 0, 0, 0), At(Inner - HaloSpread / 2)),
                new GradientStop(Color.FromArgb(100, 0, 0, 0), At(Inner)),
                new GradientStop(Color.FromArgb(100, 0, 0, 0), At(Outer)),
                new GradientStop(Color.FromArgb(30, 0, 0, 0), At(Outer + HaloSpread / 2)),
                new GradientStop(Color.FromArgb(0, 0, 0, 0), 1)
            }
        };
        Halo.Freeze();
        return Halo;
    }

    void OnSourceInitialized(object Sender, System.EventArgs E)
    {
        OverlayNative.ExcludeFromCapture(this);
        OverlayNative.MakeNonActivating(this);
        OverlayNative.SetClickThrough(this, true);
        WpfExtensions.LockDpi(this);
    }

    void Play(Point Center, Color Color)
    {
        _playId = ++_playCount;
        _accent.Color = Color;
        Place(Center);
        foreach (var Start in _starters) Start();

        if (!IsVisible) Show();
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    void Place(Point Center)
    {
        // Escala o conteúdo pela razão entre o DPI do monitor do clique e o desta janela;
        // só reajusta quando essa razão muda.
        var Dest = Dpi.ForPoint(Center).Item1;
        var Own = Dpi.For(this).Item1;
        // Near-equal scales count as exactly 1, so no transform is kept. For example, a 1.5
        // monitor under a 1.0 window gives 1.5, with the content scaled up and Width 255.
        var Relative = System.Math.Abs(Dest - Own) > 0.001 ? Dest / Own : 1f;
        if (System.Math.Abs(Relative - _contentScale) > 0.0001)
        {
            _contentScale = Relative;
            if (Content is FrameworkElement FE)
                FE.LayoutTransform = Relative == 1 ? null : new ScaleTransform(Relative, Relative);
            Width = Height = Size * Relative;
        }

        // Size is in DIP and the target is in physical pixels. At scale 1.5 this gives round(170 ×
        // 1.5) = 255 pixels, placed 127 left of and above the click.
        var Pixels = (int) System.Math.Round(Size * Dest);
        OverlayNative.PlaceTopmost(this, Center.X - Pixels / 2, Center.Y - Pixels / 2, Pixels, Pixels);
    }

    /// <summary>Anel interno atrasado, anel principal e ponto central, nessa ordem de empilhamento.</summary>
    UIElement BuildContent()
    {
        var Root = new Grid { IsHitTestVisible = false };
        var Main = CreateRing(4, 0, 0.18, 1, DurationMs);
        // The echo is thinner, begins 110 ms later and stops at 0.78 of the size.
        var Echo = CreateRing(2.5, 110, 0.12, 0.78, 500);
        var Flash = CreateFlash();
        Root.Children.Add(Echo);
        Root.Children.Add(Main);
        Root.Children.Add(Flash);
        return Root;
    }

    /// <summary>
    /// Um anel: halo escuro e traçado na cor do botão, que cresce a partir do clique e some.
    /// </summary>
    FrameworkElement CreateRing(double Thickness, int DelayMs, double FromScale, double ToScale, int Duration)
    {
        System.Windows.Media.ScaleTransform Scale = new(FromScale, FromScale);
        double Inner = Size * 0.84;
        var Ring = new Grid
        {
            Width = Inner + HaloSpread * 2,
            Height = Inner + HaloSpread * 2,
            Opacity = 0,
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = Scale
        };

        Ring.Children.Add(new Ellipse
        {
            Width = Inner + HaloSpread * 2,
            Height = Inner + HaloSpread * 2,
            Stroke = CreateHalo(Inner, Thickness),
            StrokeThickness = Thickness + HaloSpread * 2
        });
        Ring.Children.Add(new Ellipse
        {
            Width = Inner,
            Height = Inner,
            Stroke = _accent,
            StrokeThickness = Thickness
        });

        CubicEase Ease = new() { EasingMode = EasingMode.EaseOut };
        TimeSpan Begin = System.TimeSpan.FromMilliseconds(DelayMs);

        DoubleAnimation Grow = new(FromScale, ToScale, TimeSpan.FromMilliseconds(Duration))
        {
            BeginTime = Begin, EasingFunction = Ease
        };
        DoubleAnimationUsingKeyFrames Fade = new()
        {
            BeginTime = Begin
        };
        // Opacity reaches 0.95 within 40 ms of the start, then eases out to 0 by the end.
        Fade.KeyFrames.Add(new LinearDoubleKeyFrame(0.95, KeyTime.FromTimeSpan(System.TimeSpan.FromMilliseconds(40))));
        Fade.KeyFrames.Add(new EasingDoubleKeyFrame(0,
            KeyTime.FromTimeSpan(System.TimeSpan.FromMilliseconds(Duration)),
            new QuadraticEase { EasingMode = EasingMode.EaseOut }));

        Grow.Freeze();
        Fade.Freeze();
        _starters.Add(() =>
        {
            // Drops running clocks before restarting, so a reused window replays from the first
            // frame.
            Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            Ring.BeginAnimation(UIElement.OpacityProperty, null);
            Scale.BeginAnimation(ScaleTransform.ScaleXProperty, Grow);
            Scale.BeginAnimation(ScaleTransform.ScaleYProperty, Grow);
            Ring.BeginAnimation(UIElement.OpacityProperty, Fade);
        });
        return Ring;
    }

    /// <summary>Ponto central na cor do botão, que encolhe e some.</summary>
    FrameworkElement CreateFlash()
    {
        ScaleTransform Scale = new(1, 1);
        Ellipse Dot = new()
        {
            Width = 22,
            Height = 22,
            Fill = _accent,
            Opacity = 0,
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = Scale
        };
        DoubleAnimation Shrink = new(1.5, 0.3, TimeSpan.FromMilliseconds(260))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        DoubleAnimation Fade = new(0.75, 0, TimeSpan.FromMilliseconds(260));
        Shrink.Freeze();
        Fade.Freeze();
        _starters.Add(() =>
        {
            Scale.BeginAnimation(ScaleTransform.ScaleXProperty, Shrink);
            Scale.BeginAnimation(ScaleTransform.ScaleYProperty, Shrink);
            Dot.BeginAnimation(UIElement.OpacityProperty, Fade);
        });
        return Dot;
    }
}
