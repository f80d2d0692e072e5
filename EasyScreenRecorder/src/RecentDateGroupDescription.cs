/*
 * Supplies a WPF grouping that sorts recent-file items into date buckets relative to a stored
 * reference time. The groups are ordered by the numeric value of the bucket enum.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using EasyScreenRecorder.Models;
using System.Windows.Data;

namespace EasyScreenRecorder
{
    // Groups the Recent list by recency bucket, in the fixed declaration order
    // (Today .. Earlier), never alphabetically. The bucket is computed with
    // RecentListQuery.GetDateGroup.
    public class RecentDateGroupDescription : GroupDescription
    {
        /// <summary>
        /// Captured when the instance is created and never refreshed, so buckets stay relative to
        /// that moment unless a caller assigns a new time.
        /// </summary>
        public DateTime Now { get; set; } = DateTime.Now;

        public RecentDateGroupDescription() {
            this.CustomSort = new GroupComparer();
        }

        public override object GroupNameFromItem(object Item, int Level, CultureInfo Culture)
        {
            // Any item that is not a FileRecentItem falls into Earlier.
            return Item is FileRecentItem recent
                ? RecentListQuery.GetDateGroup(recent.AddedTime, Now)
                : RecentDateGroup.Earlier;
        }

        private class GroupComparer : IComparer
        {
            public int Compare(object X, object Y)
            {
                // A non-group object, or a name that is not a RecentDateGroup, maps to
                // int.MaxValue, so it sorts after every bucket.
                var a = (X as CollectionViewGroup)?.Name is RecentDateGroup x ? (int)x : int.MaxValue;
                var b = (Y as CollectionViewGroup)?.Name is RecentDateGroup y ? (int)y : int.MaxValue;
                return a.CompareTo(b);
            }
        }
    }
}
