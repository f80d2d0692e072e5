namespace EasyScreenRecorder.Audio
{
    /// <summary>A microphone or speaker; PeakLevel is the latest level, 0..1.</summary>
    public interface IAudioItem
    {
        string Name { get; }

        double PeakLevel { get; }
    }
}
