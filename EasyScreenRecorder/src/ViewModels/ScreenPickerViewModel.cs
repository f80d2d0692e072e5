/*
 * Builds one tile of a screen picker: a snapshot of a single screen painted as a frozen brush,
 * placed and sized in the picker's scaled coordinates.
 */
using System.Windows;
using System.Windows.Media;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.Video;

namespace EasyScreenRecorder.ViewModels
{
    public class ScreenPickerViewModel
    {
        public ScreenPickerViewModel(IScreen Screen, double Scale)
        {
            this.Screen = Screen;
            using (var snap = ScreenShot.Capture(Screen.Rectangle, false))
            {
                var brush = new ImageBrush(snap.ToOpaqueBitmapSource());
                brush.Freeze();
                this.Image   = brush;
                // Pixel coordinates are divided by Dpi to get device-independent units, made
                // relative to the virtual screen's top-left, then scaled. For example, a screen
                // left of 2880 px at Dpi.X 1.5, with virtual left 0 and Scale 0.1, gives 192.
                this.Left    = (Screen.Rectangle.Left / Dpi.X - SystemParameters.VirtualScreenLeft) * Scale;
                this.Top     = (Screen.Rectangle.Top  / Dpi.Y - SystemParameters.VirtualScreenTop)  * Scale;
                this.Width   = Screen.Rectangle.Width  / Dpi.X * Scale;
                this.Height  = Screen.Rectangle.Height / Dpi.Y * Scale;
            }
        }

        public double Left { get; }
        public double Top { get; }
        public double Width { get; }
        public double Height { get; }

        public IScreen Screen { get; }
        public Brush Image { get; }
    }
}
