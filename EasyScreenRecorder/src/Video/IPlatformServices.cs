using System;
using System.Collections.Generic;
using System.Drawing;

namespace EasyScreenRecorder.Video
{
    public interface IPlatformServices
    {
        Point CursorPosition { get; }

        IEnumerable<IScreen> EnumerateScreens();

        IEnumerable<IWindow> EnumerateWindows();
    }

    /// <summary>The region selector: a frame on screen around the region to record.</summary>
    public interface IRegionProvider
    {
        Rectangle SelectedRegion { get; set; }

        bool SelectorVisible { get; set; }

        IntPtr Handle { get; }
    }
}
