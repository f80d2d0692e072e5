namespace EasyScreenRecorder.Audio
{
    /// <summary>The sound cues; Click and Clicked are one sound.</summary>
    public enum SoundKind
    {
        Start,
        Stop,
        Pause,
        Countdown,
        Click,
        Clicked = Click,
        Error,
        Caution,
        Canceled,
        Complete,
        TakeShot
    }

    public interface IAudioPlayer
    {
        void Play(SoundKind SoundKind);
    }
}
