/*
 * Picks an icon for a video source provider based on the name of its runtime class. Null and
 * unknown types fall back to "Icon.Video". The key is looked up in application resources; if it is
 * missing, the target keeps its current value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EasyScreenRecorder
{
    public class SourceKindIconConverter : OneWayConverter
    {
        /// <summary>
        /// The match uses the short type name, not the full name. So a class with one of these
        /// names in any namespace gets the same icon.
        /// </summary>
        public static string GetIconKey(object Provider)
        {
            return (Provider?.GetType().Name) switch
            {
                "PointerSourceProvider"    => "Icon.MousePointer2",
                "FullScreenSourceProvider" => "Icon.Fullscreen",
                "ScreenSourceProvider"     => "Icon.Monitor",
                "WindowSourceProvider"     => "Icon.AppWindow",
                "RegionSourceProvider"     => "Icon.SquareDashed",
                "WebcamSourceProvider"     => "Icon.Webcam",
                "NoVideoSourceProvider"    => "Icon.AudioLines",
                "AroundMouseSourceProvider"=> "Icon.Crosshair",
                _                          => "Icon.Video",
            };
        }

        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            return Application.Current?.TryFindResource(GetIconKey(Value)) ?? Binding.DoNothing;
        }
    }
}
