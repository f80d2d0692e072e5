/*
 * Picks a resource key from the file type, and any file type not listed falls back to the film
 * icon. The key is looked up in application-level resources, so these icons have to be defined at
 * application scope, not in a window.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using EasyScreenRecorder.Models;

namespace EasyScreenRecorder
{
    /// <summary>
    /// 「最近打开」面板里，把一条记录转成它的图标。
    /// <para>用 <c>TryFindResource</c> 拿图标 Geometry；找不到时返回 <c>Binding.DoNothing</c> 让目标保持原值。</para>
    /// </summary>
    public class RecentIconConverter : OneWayConverter
    {
        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            string Key = "Icon.Link";
            if (Value is FileRecentItem Item)
            {
                Key = Item.FileType switch
                {
                    RecentFileType.Image => "Icon.Image",
                    RecentFileType.Audio => "Icon.Music",
                    _ => "Icon.Film",
                };
            }
            return Application.Current?.TryFindResource(Key) ?? Binding.DoNothing;
        }
    }
}
