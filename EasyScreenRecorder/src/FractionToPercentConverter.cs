/*
 * Shows a 0–1 fraction as a whole-number percentage and converts it back. Math.Round turns 0.256
 * into 26, and entering 26 or "26" stores 0.26.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EasyScreenRecorder
{
    public class FractionToPercentConverter : IValueConverter
    {
        public object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            if (Value is double Fraction)
                return Math.Round(Fraction * 100);
            return 0.0;
        }

        public object ConvertBack(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            if (Value is double Percent)
                return Percent / 100.0;
            // Text is parsed with the current culture's number format. If it can't be parsed, the
            // source is left unchanged.
            if (Value != null && double.TryParse(Value.ToString(), out double P))
                return P / 100.0;
            return Binding.DoNothing;
        }
    }
}
