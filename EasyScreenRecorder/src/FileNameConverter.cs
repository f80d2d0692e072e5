using System;
using System.Globalization;
using System.IO;

namespace EasyScreenRecorder
{
    /// <summary>A path's file name, as the recent list shows it.</summary>
    public class FileNameConverter : OneWayConverter
    {
        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            return Path.GetFileName(Value as string ?? "");
        }
    }
}
