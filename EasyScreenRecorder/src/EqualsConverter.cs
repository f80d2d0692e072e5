/*
 * Lets a group of radio buttons bind to one value. Convert checks whether the value's text matches
 * the parameter's text, ignoring case. ConvertBack turns a checked button back into the
 * parameter's value.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EasyScreenRecorder
{
    /// <summary>
    /// 当值等于 ConverterParameter 时输出真（用于枚举 RadioButton 绑定）
    /// </summary>
    public class EqualsConverter : IValueConverter
    {
        public object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            return Value != null && Parameter != null &&
                   string.Equals(Value.ToString(), Parameter.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public object ConvertBack(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            // If the value is not true or there is no parameter, DoNothing leaves the source
            // unchanged, so unchecking a button never writes to it.
            if (!(Value is bool) || !(bool)Value || Parameter == null)
                return Binding.DoNothing;
            Type UnderlyingType = Nullable.GetUnderlyingType(TargetType) ?? TargetType;
            try
            {
                if (UnderlyingType.IsEnum)
                    return Enum.Parse(UnderlyingType, Parameter.ToString(), true);
                // For non-enum targets, ChangeType converts the parameter, so "5" becomes 5 for an
                // int property. Any parse or conversion error is caught and the source stays
                // unchanged.
                return System.Convert.ChangeType(Parameter, UnderlyingType, CultureInfo.InvariantCulture);
            }
            catch
            {
                return Binding.DoNothing;
            }
        }
    }
}
