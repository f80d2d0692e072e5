/*
 * Turns a System.Drawing.Color into a WPF SolidColorBrush with the same alpha, red, green and blue
 * bytes. Any other input, including null, gets the shared transparent brush.
 */
using System;
using System.Globalization;
using System.Windows.Media;
using DrawingColor = System.Drawing.Color;

namespace EasyScreenRecorder
{
    /// <summary>将 Drawing.Color 转换为 WPF Brush，供 XAML 绑定水印颜色使用</summary>
    public class DrawingColorToBrushConverter : OneWayConverter
    {
        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            if (Value is DrawingColor C)
            {
                var Brush = new SolidColorBrush(Color.FromArgb(C.A, C.R, C.G, C.B));
                // A frozen brush is read-only, so it can be shared across threads without change
                // tracking.
                Brush.Freeze();
                return Brush;
            }
            return Brushes.Transparent;
        }
    }
}
