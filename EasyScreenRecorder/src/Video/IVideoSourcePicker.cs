using System;
using System.Drawing;

namespace EasyScreenRecorder.Video
{
    /// <summary>Lets the user pick what to record; each method returns null when the pick is cancelled.</summary>
    public interface IVideoSourcePicker
    {
        IWindow PickWindow(Predicate<IWindow> Filter = null);

        IScreen PickScreen();

        Rectangle? PickRegion();
    }
}
