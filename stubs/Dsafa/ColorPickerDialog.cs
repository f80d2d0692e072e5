// Stands in for Dsafa.WpfColorPicker.ColorPickerDialog (package Dsafa.WpfColorPicker, not served here):
// a dialog with a slider and a text box for each of A, R, G and B, a preview, and OK/Cancel.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Dsafa.WpfColorPicker
{
    public class ColorPickerDialog : Window
    {
        private readonly Slider[] _sliders = new Slider[4];
        private readonly Border _preview = new() { Height = 40, Margin = new Thickness(0, 6, 0, 6), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };

        public ColorPickerDialog(Color Initial)
        {
            Title = "Color";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            StackPanel Panel = new() { Margin = new Thickness(10) };
            string[] Names = { "A", "R", "G", "B" };
            byte[] Values = { Initial.A, Initial.R, Initial.G, Initial.B };
            for (int I = 0; I < 4; I++)
            {
                Slider Slider = new() { Maximum = 255, Value = Values[I], Width = 200, TickFrequency = 1, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center };
                Slider.ValueChanged += (S, E) => _preview.Background = new SolidColorBrush(Color);
                TextBox Box = new() { Width = 40, Margin = new Thickness(6, 0, 0, 0) };
                Box.SetBinding(TextBox.TextProperty, new Binding(nameof(Slider.Value)) { Source = Slider, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                _sliders[I] = Slider;

                StackPanel Row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                Row.Children.Add(new TextBlock { Text = Names[I], Width = 16, VerticalAlignment = VerticalAlignment.Center });
                Row.Children.Add(Slider);
                Row.Children.Add(Box);
                Panel.Children.Add(Row);
            }
            _preview.Background = new SolidColorBrush(Color);
            Panel.Children.Add(_preview);

            Button Ok = new() { Content = "OK", IsDefault = true, Width = 75, Margin = new Thickness(0, 0, 6, 0) };
            Ok.Click += (S, E) => DialogResult = true;
            StackPanel Buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Buttons.Children.Add(Ok);
            Buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true, Width = 75 });
            Panel.Children.Add(Buttons);
            Content = Panel;
        }

        /// <summary>The colour set in the dialog, alpha included.</summary>
        public Color Color => Color.FromArgb((byte)_sliders[0].Value, (byte)_sliders[1].Value, (byte)_sliders[2].Value, (byte)_sliders[3].Value);
    }
}
