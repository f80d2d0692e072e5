/*
 * Formats a TimeSpan using total hours, so times over a day keep counting: 26 h 5 min 3 s shows as
 * 26:05:03. Input that isn't a TimeSpan shows 00:00:00.
 */
using System;
using System.Globalization;

namespace EasyScreenRecorder
{
    /// <summary>
    /// 将 TimeSpan 转换为 HH:mm:ss 格式的字符串
    /// </summary>
    public class TimeSpanClockConverter : OneWayConverter
    {
        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            if (Value is TimeSpan Ts)
                return $"{(int)Ts.TotalHours:00}:{Ts.Minutes:00}:{Ts.Seconds:00}";
            return "00:00:00";
        }
    }
}
