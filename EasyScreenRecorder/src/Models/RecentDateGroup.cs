namespace EasyScreenRecorder.Models
{
    /// <summary>Recency buckets of the Recent list; the declaration order is the display order.</summary>
    public enum RecentDateGroup
    {
        Today,
        Yesterday,
        ThisWeek,
        ThisMonth,
        Earlier
    }
}
