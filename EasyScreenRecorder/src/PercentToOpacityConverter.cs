/*
 * Turns an int percentage into an opacity, so 40 becomes 0.4. Any non-int value, including null,
 * gives full opacity.
 */
using System;
using System.Globalization;

namespace EasyScreenRecorder
{
    /// <summary>
    /// 0~100 整数 → 0~1 浮点 opacity；非整数输入时为 1。
    /// </summary>
    public class PercentToOpacityConverter : OneWayConverter
    {
        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            return Value is int I ? I / 100.0 : 1.0;
        }
    }
}
