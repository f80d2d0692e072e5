/*
 * Forwards window, screen and region picking to static methods of the matching picker windows,
 * passing the optional window filter and the nullable region result through unchanged.
 */
using System;
using System.Drawing;

namespace EasyScreenRecorder.Video
{
    public class VideoSourcePicker : IVideoSourcePicker
    {
        public IWindow PickWindow(Predicate<IWindow> Filter = null) => VideoSourcePickerWindow.PickWindow(Filter);

        public IScreen PickScreen() => ScreenPickerWindow.PickScreen();

        public Rectangle? PickRegion() => RegionPickerWindow.PickRegion();
    }
}
