using System;
using EasyScreenRecorder.Data;

namespace EasyScreenRecorder.Models
{
    /// <summary>A Recent list entry as it is kept in the data store.</summary>
    public class RecentRecord
    {
        [DocumentId]
        public long Id { get; set; }

        public string FileName { get; set; }

        public RecentFileType FileType { get; set; }

        public DateTime AddedTime { get; set; }
    }
}
