/*
 * Gives a display name for a video writer provider by matching the short name of its runtime
 * class. Matched classes get the Tr.Get text for their keys, other IVideoWriterProviders get their
 * own Name, and null or any other object gives null.
 */
using System;
using System.Globalization;
using EasyScreenRecorder.Video;

namespace EasyScreenRecorder
{
    public class WriterKindNameConverter : OneWayConverter
    {
        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            // 内建类型按 i18n 取本地化名；
            // 其它 Provider 回退到它自己的 Name。
            return Value?.GetType().Name switch
            {
                "MfWriterProvider"      => Tr.Get("WriterMf"),
                "SharpAviWriterProvider"=> Tr.Get("WriterAvi"),
                "FFmpegWriterProvider"  => Tr.Get("WriterFFmpeg"),
                "StreamingWriterProvider"=> Tr.Get("WriterStream"),
                "DiscardWriterProvider" => Tr.Get("WriterDiscard"),
                _ => (Value as IVideoWriterProvider)?.Name,
            };
        }
    }
}
