/*
 * Two enums: capture kind (screenshot or record) and the area choice.
 */
namespace EasyScreenRecorder.Models
{
    public enum CaptureMode
    {
        ScreenShot,
        Record,
    }

    public enum CaptureArea
    {
        Region,
        Window,
        FullScreen,
        Screen,
    }
}
