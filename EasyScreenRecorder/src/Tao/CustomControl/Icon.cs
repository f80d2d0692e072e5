using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Tao.CustomControl
{
    /// <summary>A geometry drawn in the foreground colour; the template is in Style/Controls.xaml.</summary>
    public class Icon : Control
    {
        static Icon()
        {
            // Points the style lookup at the style keyed by Icon, which supplies the template;
            // without it the control shows nothing.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(typeof(Icon)));
        }

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(Icon));

        public Geometry Data { get => (Geometry)GetValue(DataProperty); set => SetValue(DataProperty, value); }
    }
}
