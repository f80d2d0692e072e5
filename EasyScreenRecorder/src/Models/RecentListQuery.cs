using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace EasyScreenRecorder.Models
{
    /// <summary>The rules of the Recent list's filter, search, pages, pager and date groups. Pages count from 1.</summary>
    public static class RecentListQuery
    {
        /// <summary>Pagers with more pages than this show the first, the last and the current page's neighbours, with gaps.</summary>
        private const int MaxSlots = 7;

        /// <summary>
        /// Keeps the order. The Video filter takes every film (video, compressed video, GIF), Other
        /// takes what is neither film nor image. The search matches the file name, ignoring case
        /// and surrounding blanks. Entries that are not files only pass when nothing is filtered.
        /// </summary>
        public static List<IRecentItem> Filter(IEnumerable<IRecentItem> Items, RecentFileType? Type, string Search)
        {
            var search = Search?.Trim() ?? string.Empty;
            return Items.Where(M => M is FileRecentItem file
                    ? (Type == null || Kind(file.FileType) == Type)
                      && (search.Length == 0 || Path.GetFileName(file.FileName ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase))
                    : Type == null && search.Length == 0)
                .ToList();
        }

        private static RecentFileType Kind(RecentFileType Type) => Type switch
        {
            RecentFileType.Video or RecentFileType.CompressedVideo or RecentFileType.Gif => RecentFileType.Video,
            RecentFileType.Image => RecentFileType.Image,
            _ => RecentFileType.Other
        };

        /// <summary>At least one page, so an empty list still shows page 1.</summary>
        public static int PageCount(int Count, int PageSize) => Math.Max(1, (Count + PageSize - 1) / PageSize);

        public static int ClampPage(int Page, int Count, int PageSize) => Math.Clamp(Page, 1, PageCount(Count, PageSize));

        public static IReadOnlyList<IRecentItem> GetPage(List<IRecentItem> Items, int Page, int PageSize) =>
            Items.Skip((Page - 1) * PageSize).Take(PageSize).ToList();

        /// <summary>
        /// The page numbers the pager shows, 0 for a gap. Up to seven pages are all shown; beyond
        /// that there are always seven slots: 1 2 3 4 5 … 9, 1 … 4 5 6 … 9, or 1 … 5 6 7 8 9.
        /// </summary>
        public static IReadOnlyList<int> PagerSlots(int Page, int PageCount)
        {
            if (PageCount <= MaxSlots)
                return Enumerable.Range(1, Math.Max(PageCount, 1)).ToList();
            if (Page <= 4)
                return new[] { 1, 2, 3, 4, 5, 0, PageCount };
            if (Page >= PageCount - 3)
                return new[] { 1, 0, PageCount - 4, PageCount - 3, PageCount - 2, PageCount - 1, PageCount };
            return new[] { 1, 0, Page - 1, Page, Page + 1, 0, PageCount };
        }

        /// <summary>
        /// Buckets by calendar day. Weeks start on the current culture's first day of the week;
        /// a day before that but in this month is ThisMonth. Times after Now count as Today.
        /// </summary>
        public static RecentDateGroup GetDateGroup(DateTime Added, DateTime Now)
        {
            var today = Now.Date;
            var day = Added.Date;
            if (day >= today) return RecentDateGroup.Today;
            if (day == today.AddDays(-1)) return RecentDateGroup.Yesterday;
            var weekStart = today.AddDays(-(((int)today.DayOfWeek - (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 7) % 7));
            if (day >= weekStart) return RecentDateGroup.ThisWeek;
            if (day.Year == today.Year && day.Month == today.Month) return RecentDateGroup.ThisMonth;
            return RecentDateGroup.Earlier;
        }
    }
}
