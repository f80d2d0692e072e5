namespace EasyScreenRecorder.Models
{
    /// <summary>
    /// The recorder's state. "Not recording" and "recording" are each spelled several ways in the
    /// code; the spellings are aliases of one value.
    /// </summary>
    public enum RecorderState
    {
        Idle,
        None = Idle,
        Stopped = Idle,
        Disconnected = Idle,
        Recording,
        Rec = Recording,
        Paused
    }
}
