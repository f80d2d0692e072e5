namespace EasyScreenRecorder.Models
{
    public enum RecentFileType
    {
        None,
        Video,
        Image,
        Audio,
        Gif,
        CompressedVideo,
        Other
    }
}
