namespace EasyScreenRecorder.Loc
{
    /// <summary>
    /// The main window's status texts: each member is the current language's text for the key
    /// of its own name. Looking such a text up again gives it back unchanged (it is no key of
    /// the table, or a key of the same text), so Tr.Get(Strings.X) and Tr.Format(Strings.X, ...)
    /// show it as it is, and string.Format can take it as a format directly.
    /// </summary>
    public static class Strings
    {
        public static string AudioSource_Mic => LanguageManager.Instance[nameof(AudioSource_Mic)];
        public static string AudioSource_Speaker => LanguageManager.Instance[nameof(AudioSource_Speaker)];
        public static string MainStatus_HotkeyUnavailable => LanguageManager.Instance[nameof(MainStatus_HotkeyUnavailable)];
        public static string SourceKind_Pointer => LanguageManager.Instance[nameof(SourceKind_Pointer)];
        public static string Status_AudioNone => LanguageManager.Instance[nameof(Status_AudioNone)];
        public static string Status_DiskAvailable => LanguageManager.Instance[nameof(Status_DiskAvailable)];
        public static string Status_DiskSpaceGB => LanguageManager.Instance[nameof(Status_DiskSpaceGB)];
        public static string Status_DiskSpaceMB => LanguageManager.Instance[nameof(Status_DiskSpaceMB)];
        public static string Status_DiskSpaceTB => LanguageManager.Instance[nameof(Status_DiskSpaceTB)];
        public static string Status_DiskUpTo => LanguageManager.Instance[nameof(Status_DiskUpTo)];
        public static string Status_Duration_Hours => LanguageManager.Instance[nameof(Status_Duration_Hours)];
        public static string Status_Duration_Long => LanguageManager.Instance[nameof(Status_Duration_Long)];
        public static string Status_Duration_Minutes => LanguageManager.Instance[nameof(Status_Duration_Minutes)];
        public static string Status_Framerate => LanguageManager.Instance[nameof(Status_Framerate)];
        public static string Status_HotkeyListSeparator => LanguageManager.Instance[nameof(Status_HotkeyListSeparator)];
        public static string Status_NoDeviceWithName => LanguageManager.Instance[nameof(Status_NoDeviceWithName)];
        public static string Status_PauseRecording => LanguageManager.Instance[nameof(Status_PauseRecording)];
        public static string Status_StartRecording => LanguageManager.Instance[nameof(Status_StartRecording)];
        public static string Status_StopRecording => LanguageManager.Instance[nameof(Status_StopRecording)];
        public static string Status_TakeScreenShot => LanguageManager.Instance[nameof(Status_TakeScreenShot)];
        public static string Status_ToolTipWithHotkey => LanguageManager.Instance[nameof(Status_ToolTipWithHotkey)];
        public static string Status_TooltipAudio => LanguageManager.Instance[nameof(Status_TooltipAudio)];
        public static string Status_TooltipFormat => LanguageManager.Instance[nameof(Status_TooltipFormat)];
        public static string Status_TooltipFps => LanguageManager.Instance[nameof(Status_TooltipFps)];
        public static string Status_TooltipSource => LanguageManager.Instance[nameof(Status_TooltipSource)];
        public static string Status_TooltipSpace => LanguageManager.Instance[nameof(Status_TooltipSpace)];
        public static string Status_TooltipSpaceAvailable => LanguageManager.Instance[nameof(Status_TooltipSpaceAvailable)];
        public static string Status_VideoSourceSize => LanguageManager.Instance[nameof(Status_VideoSourceSize)];
    }
}
