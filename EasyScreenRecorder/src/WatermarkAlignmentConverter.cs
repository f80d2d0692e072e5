/*
 * Splits one watermark position into one alignment axis. This lets two bindings on the same value
 * set HorizontalAlignment and VerticalAlignment.
 */
using System;
using System.Globalization;
using System.Windows;

namespace EasyScreenRecorder
{
    /// <summary>
    /// 把 WatermarkPosition 枚举按所需方位（横/纵）转成 Alignment。
    /// ConverterParameter 为 "H" 时返回横向对齐，否则返回纵向对齐。
    /// </summary>
    public class WatermarkAlignmentConverter : OneWayConverter
    {
        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            // A null or unexpected value is treated as bottom-right. The default arm also sends
            // any unlisted enum value there, so both cases give Right or Bottom.
            WatermarkPosition Position = Value is WatermarkPosition P ? P : WatermarkPosition.BottomRight;
            bool Horizontal = Parameter as string == "H";
            // Casting one branch to object gives both sides of each conditional a common type,
            // since the two alignment enums are unrelated.
            return Position switch
            {
                WatermarkPosition.TopLeft => Horizontal ? (object)HorizontalAlignment.Left : VerticalAlignment.Top,
                WatermarkPosition.TopRight => Horizontal ? (object)HorizontalAlignment.Right : VerticalAlignment.Top,
                WatermarkPosition.BottomLeft => Horizontal ? (object)HorizontalAlignment.Left : VerticalAlignment.Bottom,
                WatermarkPosition.Center => Horizontal ? (object)HorizontalAlignment.Center : VerticalAlignment.Center,
                _ => Horizontal ? (object)HorizontalAlignment.Right : VerticalAlignment.Bottom,
            };
        }
    }
}
