using System;

namespace EasyScreenRecorder.Models
{
  /// <summary>Basic information about a media file.</summary>
  public class MediaProbeInfo
  {
    /// <summary>
    /// Null when the length is not known.
    /// </summary>
    public TimeSpan? Duration { get; set; }
    public bool HasVideo { get; set; }
    public bool HasAudio { get; set; }
  }
}
