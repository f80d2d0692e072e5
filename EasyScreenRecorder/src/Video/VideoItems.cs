using System;
using System.Drawing;

namespace EasyScreenRecorder.Video
{
    /// <summary>An area of the screen (ScreenCapture); the area is read again at every frame.</summary>
    public class ScreenAreaItem : IVideoItem
    {
        private readonly Func<string> _name;
        private readonly Func<Rectangle> _area;

        public ScreenAreaItem(Func<string> Name, Func<Rectangle> Area)
        {
            _name = Name;
            _area = Area;
        }

        public string Name => _name();

        /// <summary>The area now, in device pixels.</summary>
        public Rectangle Rectangle => _area();

        public virtual IImageProvider GetImageProvider(bool IncludeCursor) => ScreenCapture.Create(_area, IncludeCursor);
    }

    public class ScreenItem : IVideoItem
    {
        public ScreenItem(IScreen Screen)
        {
            this.Screen = Screen;
        }

        public IScreen Screen { get; }

        /// <summary>For example "DISPLAY1 (1920 × 1080)".</summary>
        public string Name => $"{Screen.DeviceName.TrimStart('\\', '.')} ({Screen.Rectangle.Width} × {Screen.Rectangle.Height})";

        public IImageProvider GetImageProvider(bool IncludeCursor) => ScreenCapture.Create(() => Screen.Rectangle, IncludeCursor);
    }

    public class WindowItem : IVideoItem
    {
        public WindowItem(IWindow Window)
        {
            this.Window = Window;
        }

        public IWindow Window { get; }

        public string Name => Window.IsAlive ? Window.Title : string.Empty;

        /// <summary>Follows the window when it moves; once it is closed, its last place is recorded.</summary>
        public IImageProvider GetImageProvider(bool IncludeCursor)
        {
            var last = Window.Rectangle;
            return ScreenCapture.Create(() => Window.IsAlive ? last = Window.Rectangle : last, IncludeCursor);
        }
    }

    /// <summary>Audio only: no frames.</summary>
    public class NoVideoItem : IVideoItem
    {
        public string Name => "WAV";

        public string Extension => "wav";

        public IImageProvider GetImageProvider(bool IncludeCursor) => null;
    }
}
