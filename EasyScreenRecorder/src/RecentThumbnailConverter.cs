using System;
using System.Globalization;
using System.Windows.Data;
using EasyScreenRecorder.Models;

namespace EasyScreenRecorder
{
    /// <summary>
    /// A recent item's thumbnail from RecentThumbnails. Bound to the item and its IsSaving, so the
    /// thumbnail is made once the file is written.
    /// </summary>
    public class RecentThumbnailConverter : IMultiValueConverter
    {
        public object Convert(object[] Values, Type TargetType, object Parameter, CultureInfo Culture)
        {
            return Values.Length > 0 && Values[0] is FileRecentItem Item && !Item.IsSaving
                ? RecentThumbnails.Get(Item.FileName, Item.FileType)
                : null;
        }

        public object[] ConvertBack(object Value, Type[] TargetTypes, object Parameter, CultureInfo Culture) => throw new NotSupportedException();
    }
}
