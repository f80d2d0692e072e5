using System.Windows;

namespace Tao.CustomControl
{
    /// <summary>Base of the program's windows: takes its colours from the current theme.</summary>
    public class AppWindow : Window
    {
        public AppWindow()
        {
            SetResourceReference(BackgroundProperty, "Brush.Surface");
            SetResourceReference(ForegroundProperty, "Brush.Text");
        }
    }
}
