using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace EasyScreenRecorder.Video
{
    /// <summary>The rules of what is drawn into the recorded frames, kept apart from the drawing (FrameOverlay).</summary>
    internal static class OverlayRules
    {
        /// <summary>The watermark text with {date}, {time} and {datetime} replaced by Now (the settings' preview shows the same).</summary>
        public static string ExpandWatermark(string Text, DateTime Now)
        {
            // One timestamp feeds all three tokens so they agree. Replacing "{date}" does not
            // touch "{datetime}", which has no brace after "date".
            return (Text ?? "")
                .Replace("{date}", Now.ToString("yyyy-MM-dd"))
                .Replace("{time}", Now.ToString("HH:mm:ss"))
                .Replace("{datetime}", Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>Where an Item goes in a Frame: in the corner of Position, Margin pixels from both edges, or in the centre.</summary>
        public static Rectangle Place(Size Frame, Size Item, WatermarkPosition Position, int Margin)
        {
            var left = Position == WatermarkPosition.TopLeft || Position == WatermarkPosition.BottomLeft;
            var top = Position == WatermarkPosition.TopLeft || Position == WatermarkPosition.TopRight;
            var x = Position == WatermarkPosition.Center ? (Frame.Width - Item.Width) / 2 : left ? Margin : Frame.Width - Item.Width - Margin;
            var y = Position == WatermarkPosition.Center ? (Frame.Height - Item.Height) / 2 : top ? Margin : Frame.Height - Item.Height - Margin;
            return new Rectangle(new Point(x, y), Item);
        }

        /// <summary>The webcam picture: Scale of the frame's width with the camera's aspect, at XLoc/YLoc (0..1) of the room left.</summary>
        public static Rectangle PlaceWebcam(Size Frame, Size Camera, double XLoc, double YLoc, double Scale)
        {
            var width = Math.Max(1, (int)(Frame.Width * Scale));
            var height = Math.Max(1, width * Camera.Height / Camera.Width);
            return new Rectangle((int)((Frame.Width - width) * XLoc), (int)((Frame.Height - height) * YLoc), width, height);
        }

        /// <summary>Draws Source (BGRA of SourceSize) scaled into Area of Target (BGRA, TargetWidth wide) at Opacity 0..1.</summary>
        public static void Blend(byte[] Target, int TargetWidth, byte[] Source, Size SourceSize, Rectangle Area, double Opacity)
        {
            var alpha = (int)(Math.Clamp(Opacity, 0, 1) * 256);
            var targetHeight = Target.Length / 4 / TargetWidth;
            for (var y = Math.Max(0, Area.Top); y < Math.Min(targetHeight, Area.Bottom); y++)
            {
                var sy = (y - Area.Top) * SourceSize.Height / Area.Height;
                for (var x = Math.Max(0, Area.Left); x < Math.Min(TargetWidth, Area.Right); x++)
                {
                    var s = (sy * SourceSize.Width + (x - Area.Left) * SourceSize.Width / Area.Width) * 4;
                    var t = (y * TargetWidth + x) * 4;
                    for (var c = 0; c < 3; c++)
                        Target[t + c] = (byte)((Source[s + c] * alpha + Target[t + c] * (256 - alpha)) >> 8);
                }
            }
        }
    }

    /// <summary>Things shown for a while after they happened (keys, clicks), by the recording's time; thread-safe.</summary>
    internal class ShownFor<T>
    {
        private readonly TimeSpan _duration;
        private readonly List<(TimeSpan At, T Item)> _items = new List<(TimeSpan At, T Item)>();

        public ShownFor(TimeSpan Duration)
        {
            _duration = Duration;
        }

        public void Add(TimeSpan At, T Item)
        {
            lock (_items)
                _items.Add((At, Item));
        }

        /// <summary>The items shown at Now, oldest first, each with the part of its time gone (0..1); the expired ones are dropped.</summary>
        public List<(T Item, double Age)> At(TimeSpan Now)
        {
            lock (_items)
            {
                _items.RemoveAll(M => Now - M.At >= _duration);
                return _items.Where(M => M.At <= Now).Select(M => (M.Item, (Now - M.At) / _duration)).ToList();
            }
        }
    }
}
