namespace EasyScreenRecorder.Models
{
    public enum ImageFormats
    {
        PNG,
        JPEG,
        BMP,
        GIF
    }
}
