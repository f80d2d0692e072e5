/*
 * Picks a badge brush for a recent-files entry. Image and audio files have their own colors, any
 * other file type uses the video colors, and every non-file entry uses the link colors. The
 * parameter "Fore" picks the text color; any other parameter, or none, picks the background.
 */
using System;
using System.Globalization;
using System.Windows.Media;
using EasyScreenRecorder.Models;

namespace EasyScreenRecorder
{
    /// <summary>
    /// 按类型着色徽章：<c>ConverterParameter='Fore'</c> 时拿前景，否则拿背景，便于一个转换器覆盖两个刷子。
    /// </summary>
    public class RecentBadgeBrushConverter : OneWayConverter
    {
        /// <summary>
        /// A frozen brush can be shared by every binding from any thread. The method returns the
        /// same brush so it can wrap each static initializer.
        /// </summary>
        private static Brush Freeze(Brush B)
        {
            B.Freeze();
            return B;
        }

        private static readonly Brush VideoBack = Freeze(new SolidColorBrush(Color.FromRgb(253, 236, 236)));
        private static readonly Brush VideoFore = Freeze(new SolidColorBrush(Color.FromRgb(250, 81, 81)));
        private static readonly Brush ImageBack = Freeze(new SolidColorBrush(Color.FromRgb(232, 247, 238)));
        private static readonly Brush ImageFore = Freeze(new SolidColorBrush(Color.FromRgb(7, 193, 96)));
        private static readonly Brush AudioBack = Freeze(new SolidColorBrush(Color.FromRgb(232, 240, 254)));
        private static readonly Brush AudioFore = Freeze(new SolidColorBrush(Color.FromRgb(47, 110, 235)));
        private static readonly Brush LinkBack = Freeze(new SolidColorBrush(Color.FromRgb(241, 236, 251)));
        private static readonly Brush LinkFore = Freeze(new SolidColorBrush(Color.FromRgb(126, 87, 194)));

        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            // The string comparison is exact, so "fore" or "FORE" gets the background brush.
            bool Fore = Parameter as string == "Fore";
            if (Value is FileRecentItem Item)
            {
                switch (Item.FileType)
                {
                    case RecentFileType.Image: return Fore ? ImageFore : ImageBack;
                    case RecentFileType.Audio: return Fore ? AudioFore : AudioBack;
                    default: return Fore ? VideoFore : VideoBack;
                }
            }
            return Fore ? LinkFore : LinkBack;
        }
    }
}
