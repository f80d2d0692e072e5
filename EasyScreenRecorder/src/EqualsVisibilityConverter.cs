/*
 * Shows an element only when the bound value's text matches the parameter's text, ignoring case,
 * so enum value Video matches "video". A null value or null parameter collapses the element.
 */
using System;
using System.Globalization;
using System.Windows;

namespace EasyScreenRecorder
{
    /// <summary>
    /// 当值等于 ConverterParameter 时输出 Visible，否则 Collapsed（用于枚举单选按钮可见性）
    /// </summary>
    public class EqualsVisibilityConverter : OneWayConverter
    {
        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            return Value != null && Parameter != null &&
                   string.Equals(Value.ToString(), Parameter.ToString(), StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
