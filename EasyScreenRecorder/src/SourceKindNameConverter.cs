/*
 * Gives a display name, or with the parameter "Hint" a description, for a video source provider.
 * Known classes are matched by short runtime type name and get the Tr.Get text for fixed keys.
 * Anything else falls back to the provider's own Name or Description.
 */
using System;
using System.Globalization;
using EasyScreenRecorder.Video;

namespace EasyScreenRecorder
{
    /// <summary>展示用的本地化名 / 描述。如果后续插件的 Provider 不来自这 8 个内建类型，回退到 Provider.Name / Provider.Description。</summary>
    public class SourceKindNameConverter : OneWayConverter
    {
        /// <summary>
        /// Name keys are "Source" plus the kind, and GetHint uses the same key with "Hint" added. A
        /// new provider needs both keys and an arm in both switches.
        /// </summary>
        public static string GetName(object Provider)
        {
            return (Provider?.GetType().Name) switch
            {
                "PointerSourceProvider"    => Tr.Get("SourcePointer"),
                "FullScreenSourceProvider" => Tr.Get("SourceFullScreen"),
                "ScreenSourceProvider"     => Tr.Get("SourceScreen"),
                "WindowSourceProvider"     => Tr.Get("SourceWindow"),
                "RegionSourceProvider"     => Tr.Get("SourceRegion"),
                "WebcamSourceProvider"     => Tr.Get("SourceWebcam"),
                "NoVideoSourceProvider"    => Tr.Get("SourceAudioOnly"),
                "AroundMouseSourceProvider"=> Tr.Get("SourceAroundMouse"),
                _                          => (Provider as IVideoSourceProvider)?.Name,
            };
        }

        /// <summary>
        /// Null, or an object that isn't an IVideoSourceProvider, gives a null hint, just as
        /// GetName gives a null name.
        /// </summary>
        public static string GetHint(object Provider)
        {
            return (Provider?.GetType().Name) switch
            {
                "PointerSourceProvider"    => Tr.Get("SourcePointerHint"),
                "FullScreenSourceProvider" => Tr.Get("SourceFullScreenHint"),
                "ScreenSourceProvider"     => Tr.Get("SourceScreenHint"),
                "WindowSourceProvider"     => Tr.Get("SourceWindowHint"),
                "RegionSourceProvider"     => Tr.Get("SourceRegionHint"),
                "WebcamSourceProvider"     => Tr.Get("SourceWebcamHint"),
                "NoVideoSourceProvider"    => Tr.Get("SourceAudioOnlyHint"),
                "AroundMouseSourceProvider"=> Tr.Get("SourceAroundMouseHint"),
                _                          => (Provider as IVideoSourceProvider)?.Description,
            };
        }

        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            return (Parameter as string == "Hint") ? GetHint(Value) : GetName(Value);
        }
    }
}
