/*
 * Maps the service name of a triggered hotkey to a UI action: toggling the capture toolbar,
 * showing the main window or toggling the annotation overlay. Any other service name falls through
 * the switch and does nothing.
 */
using EasyScreenRecorder.Views;
using EasyScreenRecorder.Views.Overlays;

namespace EasyScreenRecorder.Hotkeys
{
    public class HotkeyViewActor : IHotkeyActor
    {
        public void Act(ServiceName Service)
        {
            switch (Service)
            {
                case ServiceName.RecordingToggle:
                    CaptureToolbar.Toggle();
                    break;

                case ServiceName.ShowMainWindow:
                    AppShell.ShowMainWindow();
                    break;

                case ServiceName.AnnotationToggle:
                    AnnotationOverlay.Toggle();
                    break;
            }
        }
    }
}
