/*
 * Three compression levels, High through Small, with underlying values 0 to 2.
 */
namespace EasyScreenRecorder.Models
{
    public enum CompressQuality
    {
        High,
        Medium,
        Small,
    }
}
