/*
 * Connects integer view-model properties to controls that take doubles. Any non-string
 * IConvertible becomes a double and anything else becomes null. On the way back, the double is
 * rounded to an int or converted to the target's underlying type.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EasyScreenRecorder
{
    /// <summary>整数(ViewModel)⇄可空浮点：数值转为浮点供控件绑定，读回时按目标类型取整/还原。</summary>
    public class IntToNullableDoubleConverter : IValueConverter
    {
        public object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            // Strings are excluded here, so text like "12" shows as null instead of a number.
            if (Value is IConvertible && !(Value is string))
            {
                try { return System.Convert.ToDouble(Value, System.Globalization.CultureInfo.InvariantCulture); }
                catch { return null; }
            }
            return null;
        }

        public object ConvertBack(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            if (Value is double D)
            {
                Type UnderlyingType = Nullable.GetUnderlyingType(TargetType) ?? TargetType;
                try
                {
                    if (UnderlyingType == typeof(int))
                        return checked((int)Math.Round(D));
                    return System.Convert.ChangeType(D, UnderlyingType, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch { return Binding.DoNothing; }
            }
            return Binding.DoNothing;
        }
    }
}
