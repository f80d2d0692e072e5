using System.Collections.Generic;

namespace EasyScreenRecorder.Models
{
    /// <summary>The Recent list every window adds its saved files to. Items is an observable collection, newest first.</summary>
    public interface IRecentList
    {
        IEnumerable<IRecentItem> Items { get; }

        void Add(IRecentItem Item);
    }
}
