using System;

namespace EasyScreenRecorder.Hotkeys
{
    /// <summary>The jobs a hotkey can run.</summary>
    public enum ServiceName
    {
        None,
        RecordService,
        PauseRecordService,
        ScreenShotService,
        DesktopScreenShotService,
        /// <summary>Opens or closes the capture toolbar.</summary>
        CaptureAreaWindow,
        /// <summary>The capture toolbar too (HotkeyViewActor's name for it): one service under two names.</summary>
        RecordingToggle = CaptureAreaWindow,
        ShowMainWindow,
        AnnotationToggle
    }

    /// <summary>The modifier keys of a hotkey; the values are RegisterHotKey's MOD_ flags.</summary>
    [Flags]
    public enum Modifiers
    {
        None = 0,
        Alt = 1,
        Control = 2,
        Shift = 4,
        Win = 8
    }
}
