using System;
using System.Globalization;
using System.Windows.Data;

namespace EasyScreenRecorder
{
    /// <summary>Base of the converters that only convert from the source to the view.</summary>
    public abstract class OneWayConverter : IValueConverter
    {
        public abstract object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture);

        public object ConvertBack(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            throw new NotSupportedException();
        }
    }
}
