using System;
using System.Globalization;
using System.Windows;

namespace EasyScreenRecorder
{
    /// <summary>
    /// 增强版 bool -> Visibility 转换器。
    /// 相比官方 <see cref="BooleanToVisibilityConverter"/>，支持通过
    /// ConverterParameter 传入 "invert" 反转输入，省掉在 ViewModel
    /// 里维护一份镜像属性。
    /// </summary>
    public class BoolToVisibilityExConverter : OneWayConverter
    {
        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            // Null or non-bool input counts as false, so with "invert" it becomes Visible.
            bool B = Value is bool V && V;
            if (string.Equals(Parameter as string, "invert", StringComparison.OrdinalIgnoreCase))
                B = !B;
            return B ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
