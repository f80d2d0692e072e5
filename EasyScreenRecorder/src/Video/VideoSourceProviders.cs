using System;
using System.Drawing;
using System.Linq;
using SystemInformation = System.Windows.Forms.SystemInformation;

namespace EasyScreenRecorder.Video
{
    /// <summary>Base of the built-in providers: Name and Description are the texts of Key and Key + "Hint".</summary>
    public abstract class VideoSourceProvider : NotifyPropertyChanged, IVideoSourceProvider
    {
        private readonly string _key;

        protected VideoSourceProvider(string Key)
        {
            _key = Key;
        }

        public string Name => Tr.Get(_key);

        /// <summary>
        /// For example, the key "SourceScreen" gives the hint key "SourceScreenHint".
        /// </summary>
        public string Description => Tr.Get($"{_key}Hint");

        public abstract IVideoItem Source { get; }

        /// <summary>Runs when the user selects (or selects again) this kind.</summary>
        public virtual void OnSelect()
        {
        }
    }

    /// <summary>All screens together (the virtual screen).</summary>
    public class FullScreenSourceProvider : VideoSourceProvider
    {
        public FullScreenSourceProvider() : base("SourceFullScreen")
        {
            // The virtual screen is read at every frame, so a change in the screen layout is
            // followed.
            Source = new ScreenAreaItem(() => Tr.Get("txtFullScreenDisplay"), () => SystemInformation.VirtualScreen);
        }

        public override IVideoItem Source { get; }
    }

    public class ScreenSourceProvider : VideoSourceProvider
    {
        private readonly IVideoSourcePicker _picker;
        private ScreenItem _source;

        public ScreenSourceProvider(IVideoSourcePicker Picker) : base("SourceScreen")
        {
            _picker = Picker;
        }

        public override IVideoItem Source => _source;

        public void Set(IScreen Screen)
        {
            _source = new ScreenItem(Screen);
            // Each Set makes a new item and raises the change that the status summary listens to.
            RaisePropertyChanged(nameof(Source));
        }

        public override void OnSelect()
        {
            var screen = _picker.PickScreen();
            // A cancelled pick keeps the screen chosen before; before any pick, Source is null.
            if (screen != null)
                Set(screen);
        }
    }

    public class WindowSourceProvider : VideoSourceProvider
    {
        private readonly IVideoSourcePicker _picker;
        private WindowItem _source;

        public WindowSourceProvider(IVideoSourcePicker Picker) : base("SourceWindow")
        {
            _picker = Picker;
        }

        public override IVideoItem Source => _source;

        public void Set(IWindow Window)
        {
            _source = new WindowItem(Window);
            RaisePropertyChanged(nameof(Source));
        }

        public override void OnSelect()
        {
            var window = _picker.PickWindow();
            // A cancelled pick keeps the window chosen before; before any pick, Source is null.
            if (window != null)
                Set(window);
        }
    }

    /// <summary>The region of the region selector; selecting it lets the user drag a new region.</summary>
    public class RegionSourceProvider : VideoSourceProvider
    {
        private readonly IRegionProvider _region;
        private readonly IVideoSourcePicker _picker;

        public RegionSourceProvider(IRegionProvider Region, IVideoSourcePicker Picker) : base("SourceRegion")
        {
            _region = Region;
            _picker = Picker;
            // The item is made once and reads the selected region at every frame, so it follows
            // later changes of the region.
            Source = new ScreenAreaItem(() => Tr.Get("txtRegion"), () => _region.SelectedRegion);
        }

        public override IVideoItem Source { get; }

        public override void OnSelect()
        {
            var region = _picker.PickRegion();
            if (region.HasValue)
                _region.SelectedRegion = region.Value;
            // A cancelled pick keeps the region chosen before, if any.
            if (!_region.SelectedRegion.IsEmpty)
                _region.SelectorVisible = true;
        }
    }

    /// <summary>An area of AroundMouse.Width × Height centred on the mouse, following it within its screen.</summary>
    public class AroundMouseSourceProvider : VideoSourceProvider
    {
        private readonly Settings _settings;
        private readonly IPlatformServices _platform;

        public AroundMouseSourceProvider(Settings Settings, IPlatformServices Platform) : base("SourceAroundMouse")
        {
            _settings = Settings;
            _platform = Platform;
            Source = new ScreenAreaItem(() => $"{_settings.AroundMouse.Width} × {_settings.AroundMouse.Height}", CurrentArea);
        }

        public override IVideoItem Source { get; }

        private Rectangle CurrentArea()
        {
            var cursor = _platform.CursorPosition;
            // The screen that holds the pointer bounds the area; if none holds it, the whole
            // virtual screen does.
            var screen = _platform.EnumerateScreens().FirstOrDefault(M => M.Rectangle.Contains(cursor))?.Rectangle ?? SystemInformation.VirtualScreen;
            return AreaAround(cursor, new Size(_settings.AroundMouse.Width, _settings.AroundMouse.Height), screen);
        }

        /// <summary>
        /// The area of Size centred on Cursor, moved inside Bounds; an area larger than Bounds
        /// starts at its top-left corner.
        /// </summary>
        public static Rectangle AreaAround(Point Cursor, Size Size, Rectangle Bounds)
        {
            // Centre, then clamp. For example, the pointer at (100, 500), a 640 × 480 area and
            // bounds of 0, 0, 1920, 1080 give x = max(0, min(-220, 1280)) = 0 and y = max(0,
            // min(260, 600)) = 260. An area wider than the bounds gets Right - Width < Left, so
            // Max sets x to Left.
            var x = Math.Max(Bounds.Left, Math.Min(Cursor.X - Size.Width / 2, Bounds.Right - Size.Width));
            var y = Math.Max(Bounds.Top, Math.Min(Cursor.Y - Size.Height / 2, Bounds.Bottom - Size.Height));
            return new Rectangle(x, y, Size.Width, Size.Height);
        }
    }

    /// <summary>Only the mouse pointer, on black, over the area of all screens.</summary>
    public class PointerSourceProvider : VideoSourceProvider
    {
        public PointerSourceProvider() : base("SourcePointer")
        {
        }

        public override IVideoItem Source { get; } = new PointerItem();

        private class PointerItem : ScreenAreaItem
        {
            public PointerItem() : base(() => Tr.Get("SourceKind_Pointer"), () => SystemInformation.VirtualScreen)
            {
            }

            /// <summary>
            /// IncludeCursor is ignored, because the pointer is the whole picture; the rectangle is
            /// read again at every frame.
            /// </summary>
            public override IImageProvider GetImageProvider(bool IncludeCursor) => new GdiImageProvider(() => Rectangle, true, PointerOnly: true);
        }
    }

    /// <summary>Audio only.</summary>
    public class NoVideoSourceProvider : VideoSourceProvider
    {
        public NoVideoSourceProvider() : base("SourceAudioOnly")
        {
        }

        public IVideoItem SelectedSource { get; } = new NoVideoItem();

        public override IVideoItem Source => SelectedSource;
    }
}
