/*
 * Keeps this floating toolbar in step with an AnnotationOverlay, which it reads and writes
 * directly. The constructor copies the overlay's tool, color and size level into radio buttons
 * while _syncing is set, so the Checked handlers ignore those programmatic changes. After that,
 * each user choice is written straight back to the overlay. The sound button is refreshed whenever
 * the window activates or the mouse enters it, and key presses are forwarded to the overlay.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using EasyScreenRecorder.Loc;

namespace EasyScreenRecorder.Views.Overlays;

/// <summary>
/// Barra de ferramentas do editor de anotação: ferramenta, cor, espessura, som da caneta,
/// desfazer, limpar e clique através.
/// </summary>
public partial class AnnotationToolbar : Window
{
    readonly AnnotationOverlay _overlay;
    /// <summary>
    /// Starts true because InitializeComponent and SyncFromOverlay raise Checked events that must
    /// not be written back into the overlay.
    /// </summary>
    bool _syncing = true;

    internal AnnotationToolbar(AnnotationOverlay Overlay)
    {
        _overlay = Overlay;
        InitializeComponent();
        SyncFromOverlay();
        // Clear the flag only after the initial sync, or that sync would overwrite the overlay's
        // state with XAML defaults.
        _syncing = false;
        UpdateSoundButton();
        Loaded += (S, E) =>
        {
            // Ao monitor principal, centrada no topo.
            var Area = this.MoveToPrimaryScreen(true);
            // Centres the toolbar horizontally: a 1920-wide area and a 600-wide toolbar give Left
            // = Area.Left + 660.
            Left = Area.Left + (Area.Width - ActualWidth) / 2;
            Top = Area.Top + 64;
        };
        SourceInitialized += (S, E) => OverlayNative.ExcludeFromCapture(this);
        Activated += (S, E) => UpdateSoundButton();
        MouseEnter += (S, E) => UpdateSoundButton();
        // A barra toma o foco ao ser clicada; repassa as teclas ao editor.
        PreviewKeyDown += (S, E) => _overlay.HandleKey(E);
    }

    /// <summary>Marca toda a seleção a partir do estado do editor.</summary>
    void SyncFromOverlay()
    {
        var Type = _overlay.Tool.ToString();
        foreach (var Button in ToolsPanel.Children.OfType<RadioButton>())
            Button.IsChecked = Equals(Button.Tag, Type);

        var Color = _overlay.Color;
        var Matched = false;
        foreach (var Button in ColorsPanel.Children.OfType<RadioButton>()
                     .Concat(MoreColorsPanel.Children.OfType<RadioButton>()))
        {
            // A button matches only when its background is a SolidColorBrush with exactly the
            // overlay's color.
            var Was = Button.Background is SolidColorBrush C && C.Color == Color;
            Button.IsChecked = Was;
            // A match in the extra colors panel also checks the button that reveals that panel, so
            // the selection is visible.
            if (Was && MoreColorsPanel.Children.Contains(Button))
                MoreColorsButton.IsChecked = true;
            Matched |= Was;
        }
        // With no match, the first main color is checked and also written to the overlay, so
        // toolbar and overlay agree.
        if (!Matched && ColorsPanel.Children.OfType<RadioButton>().FirstOrDefault() is { } First)
        {
            First.IsChecked = true;
            _overlay.Color = ((SolidColorBrush) First.Background).Color;
        }

        // Tags are "0" to "2", the overlay's levels.
        var Size = _overlay.SizeLevel.ToString();
        foreach (var Button in SizesPanel.Children.OfType<RadioButton>())
            Button.IsChecked = Equals(Button.Tag, Size);
    }

    void Border_OnMouseLeftButtonDown(object Sender, MouseButtonEventArgs E)
    {
        if (E.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    void Tool_OnChecked(object Sender, System.Windows.RoutedEventArgs E)
    {
        if (_syncing) return;
        // The Tag must be an AnnotationTool name; tags that fail to parse are ignored.
        if (Sender is FrameworkElement FE &&
            System.Enum.TryParse<AnnotationTool>(FE.Tag as string, out var Tool))
            _overlay.Tool = Tool;
    }

    void Color_OnChecked(object Sender, System.Windows.RoutedEventArgs E)
    {
        if (_syncing) return;
        if (Sender is Control C && C.Background is SolidColorBrush SB)
            _overlay.Color = SB.Color;
    }

    void Size_OnChecked(object Sender, System.Windows.RoutedEventArgs E)
    {
        if (_syncing) return;
        // Non-numeric tags are ignored, leaving the overlay's size level unchanged.
        if (Sender is FrameworkElement FE && int.TryParse(FE.Tag as string, out var Size))
            _overlay.SizeLevel = Size;
    }

    void MoreColors_OnChanged(object Sender, System.Windows.RoutedEventArgs E)
        => MoreColorsPanel.Visibility = MoreColorsButton.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;

    void Sound_OnClick(object Sender, System.Windows.RoutedEventArgs E)
    {
        _overlay.PenSoundOn = !_overlay.PenSoundOn;
        UpdateSoundButton();
    }

    /// <summary>Ícone do botão de som conforme o estado.</summary>
    void UpdateSoundButton()
    {
        // SoundsEnabled acts as a master switch. When it is off, the button is disabled and dimmed
        // to 0.45, and it shows the muted icon whatever PenSoundOn holds.
        var Master = _overlay.SoundsEnabled;
        var On = Master && _overlay.PenSoundOn;
        SoundButton.IsEnabled = Master;
        SoundButton.Opacity = Master ? 1 : 0.45;
        SoundIcon.Data = (System.Windows.Media.Geometry) FindResource(
            On ? "Icon.Volume2" : "Icon.VolumeX");
        SoundButton.ToolTip = LanguageManager.Instance[
            Master ? On ? "PenSoundOn" : "PenSoundOff" : "PenSoundMasterOff"];
    }

    void Undo_OnClick(object Sender, System.Windows.RoutedEventArgs E) => _overlay.Undo();

    void Clear_OnClick(object Sender, System.Windows.RoutedEventArgs E) => _overlay.ClearAll();

    void ClickThrough_OnChanged(object Sender, System.Windows.RoutedEventArgs E)
        => _overlay.ClickThrough = ClickThroughButton.IsChecked == true;

    /// <summary>
    /// Calls AnnotationOverlay's static Close rather than closing this window itself.
    /// </summary>
    void Exit_OnClick(object Sender, System.Windows.RoutedEventArgs E) => AnnotationOverlay.Close();
}
