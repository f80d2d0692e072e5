/*
 * Links a System.Drawing color property to WPF. Setting SelectedColor, which binds two-way by
 * default, builds a frozen SolidColorBrush for the button background. A click opens a color picker
 * seeded with the current color, and the pick is written back only when the dialog returns true.
 * All four channels, alpha included, are copied one to one between the two color types.
 */
using Dsafa.WpfColorPicker;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using WpfColor = System.Windows.Media.Color;
using Color = System.Drawing.Color;

namespace EasyScreenRecorder
{
    /// <summary>Color swatch button: paints its own background with the picked color and opens the WPF ColorPickerDialog on click.</summary>
    public class ColorButton : Button
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(ColorButton),
            new FrameworkPropertyMetadata(Color.White, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        public Color SelectedColor { get => (Color)GetValue(SelectedColorProperty); set => SetValue(SelectedColorProperty, value); }

        static void OnSelectedColorChanged(DependencyObject D, DependencyPropertyChangedEventArgs E)
        {
            if (D is ColorButton b && E.NewValue is Color c)
            {
                SolidColorBrush br = new SolidColorBrush(WpfColor.FromArgb(c.A, c.R, c.G, c.B));
                // Freezing makes the brush unmodifiable.
                br.Freeze();
                b.Background = br;
            }
        }

        public ColorButton()
        {
            SetResourceReference(StyleProperty, "ColorSwatchButtonStyle");
            // The change callback does not run for the default White, so this sets the matching
            // background directly.
            Background = System.Windows.Media.Brushes.White;
        }

        protected override void OnClick()
        {
            base.OnClick();
            Color c = SelectedColor;
            ColorPickerDialog dlg = new ColorPickerDialog(WpfColor.FromArgb(c.A, c.R, c.G, c.B)) { Owner = Window.GetWindow(this) };
            // ShowDialog returns a nullable bool, so a cancel or close leaves SelectedColor
            // unchanged.
            if (dlg.ShowDialog() == true)
            {
                WpfColor pick = dlg.Color;
                // This setter fires OnSelectedColorChanged, which repaints the background and
                // updates any bound source.
                SelectedColor = Color.FromArgb(pick.A, pick.R, pick.G, pick.B);
            }
        }
    }
}
