using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EasyScreenRecorder.Data;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.ViewModels;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    /// <summary>
    /// In the "Global" collection because it points ServiceProvider.SettingsDir at its own folder.
    /// </summary>
    [Collection("Global")]
    public class RecentListTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets a fresh folder and an empty
        /// database.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "esr-" + Guid.NewGuid())).FullName;

        public RecentListTests()
        {
            ServiceProvider.SettingsDir = _dir;
        }

        public void Dispose()
        {
            // The default database is closed first so its files can be deleted. A failed delete
            // doesn't fail the test.
            LocalDatabase.DisposeDefault();
            ServiceProvider.SettingsDir = null;
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private static RecentViewModel Reload()
        {
            // Closing the default database makes the new view model read from disk, as after a
            // restart.
            LocalDatabase.DisposeDefault();
            return new RecentViewModel();
        }

        private static FileRecentItem[] Files(RecentViewModel List) => List.Items.Cast<FileRecentItem>().ToArray();

        [Fact]
        public void SavedFilesStayInTheListAcrossRestartsUntilRemovedOrCleared()
        {
            IRecentList list = new RecentViewModel();
            var added = new[]
            {
                new FileRecentItem("/rec/a.mp4", RecentFileType.Video),
                new FileRecentItem("/rec/b.png", RecentFileType.Image),
                new FileRecentItem("/rec/c.mp3", RecentFileType.Audio),
                new FileRecentItem("/rec/d.gif", RecentFileType.Gif),
            };
            foreach (var item in added)
                list.Add(item);
            // Saving a file again moves it to the top instead of listing it twice.
            list.Add(new FileRecentItem("/rec/B.PNG", RecentFileType.Image));

            // Newest first. The path match ignores case and keeps the latest spelling and type.
            var reloaded = Files(Reload());
            Assert.Equal(new[] { "/rec/B.PNG", "/rec/d.gif", "/rec/c.mp3", "/rec/a.mp4" }, reloaded.Select(M => M.FileName));
            Assert.Equal(new[] { RecentFileType.Image, RecentFileType.Gif, RecentFileType.Audio, RecentFileType.Video }, reloaded.Select(M => M.FileType));
            // The added time survives the round trip unchanged.
            Assert.Equal(added[0].AddedTime, reloaded[3].AddedTime);

            // Removing and clearing are both written through, checked each time with a fresh load.
            reloaded[1].RemoveCommand.Execute(null);
            var afterRemove = Reload();
            Assert.Equal(new[] { "/rec/B.PNG", "/rec/c.mp3", "/rec/a.mp4" }, Files(afterRemove).Select(M => M.FileName));

            afterRemove.ClearCommand.Execute(null);
            Assert.Empty(afterRemove.Items);
            Assert.Empty(Reload().Items);
        }

        private class MainWindowSpy : IMainWindow, IModule
        {
            public readonly List<string> Calls = new List<string>();
            public bool IsVisible { get; set; }
            public void PlayMedia(string FileName) => Calls.Add("play " + FileName);
            public void ViewImage(string FileName) => Calls.Add("view " + FileName);
            public void EditImage(string FileName) => Calls.Add("edit " + FileName);
            public void TrimMedia(string FileName) => Calls.Add("trim " + FileName);
            /// <summary>
            /// Binding itself as IMainWindow lets the items' click commands reach the spy.
            /// </summary>
            public void OnLoad(IBinder Binder) => Binder.Bind<IMainWindow>(() => this);
        }

        [Fact]
        public void ClickOpensImagesInTheViewerOtherFilesInThePlayerAndSkipsFilesStillSaving()
        {
            var spy = new MainWindowSpy();
            ServiceProvider.LoadModule(spy);
            new FileRecentItem("a.png", RecentFileType.Image).ClickCommand.Execute(null);
            new FileRecentItem("b.mp3", RecentFileType.Audio).ClickCommand.Execute(null);
            var saving = new FileRecentItem("c.mp4", RecentFileType.Video) { IsSaving = true };
            saving.ClickCommand.Execute(null);
            // The video still saving was clicked too, but it is ignored, so there is no "play
            // c.mp4".
            Assert.Equal(new[] { "view a.png", "play b.mp3" }, spy.Calls);

            // Once saved, the row's size and date line (bound to FileName) is worked out again.
            var changed = new List<string>();
            saving.PropertyChanged += (S, E) => changed.Add(E.PropertyName);
            saving.IsSaving = false;
            Assert.Contains(nameof(FileRecentItem.FileName), changed);
        }
    }

    public class RecentListQueryTests
    {
        private static IRecentItem[] Items(params (string Name, RecentFileType Type)[] Files) =>
            Files.Select(M => (IRecentItem)new FileRecentItem(M.Name, M.Type)).ToArray();

        private static string[] Names(IEnumerable<IRecentItem> Items) => Items.Cast<FileRecentItem>().Select(M => M.FileName).ToArray();

        [Fact]
        public void FilterMatchesTheTypeGroupAndTheFileNameIgnoringCase()
        {
            var items = Items(("/meeting/a.mp4", RecentFileType.Video), ("b.gif", RecentFileType.Gif), ("Meeting.png", RecentFileType.Image),
                ("c.mp3", RecentFileType.Audio), ("d.mp4", RecentFileType.CompressedVideo), ("MEETING.mp3", RecentFileType.Audio));
            // A null type with a blank or null search keeps all six.
            Assert.Equal(6, RecentListQuery.Filter(items, null, "  ").Count);
            // The Video group also holds Gif and CompressedVideo.
            Assert.Equal(new[] { "/meeting/a.mp4", "b.gif", "d.mp4" }, Names(RecentListQuery.Filter(items, RecentFileType.Video, "")));
            // Other holds Audio here.
            Assert.Equal(new[] { "c.mp3", "MEETING.mp3" }, Names(RecentListQuery.Filter(items, RecentFileType.Other, null)));
            // The search is trimmed and matched against the file name only, so "/meeting/a.mp4"
            // isn't found through its folder.
            Assert.Equal(new[] { "Meeting.png", "MEETING.mp3" }, Names(RecentListQuery.Filter(items, null, " meeting ")));
            // Type and text must both match.
            Assert.Equal(new[] { "Meeting.png" }, Names(RecentListQuery.Filter(items, RecentFileType.Image, "meet")));
        }

        [Fact]
        public void PagesAreClampedAndThePagerShowsGaps()
        {
            // Zero items still make one page.
            Assert.Equal(1, RecentListQuery.PageCount(0, 50));
            Assert.Equal(3, RecentListQuery.PageCount(120, 50));
            // 60 items at 50 per page make 2 pages, so page 3 clamps to 2 and page 0 to 1.
            Assert.Equal(2, RecentListQuery.ClampPage(3, 60, 50));
            Assert.Equal(1, RecentListQuery.ClampPage(0, 60, 50));
            var items = Items(Enumerable.Range(0, 60).Select(M => ("f" + M, RecentFileType.Video)).ToArray()).ToList();
            // Pages count from 1: page 2 of 60 items holds f50 to f59.
            var page = Names(RecentListQuery.GetPage(items, 2, 50));
            Assert.Equal(10, page.Length);
            Assert.Equal("f50", page[0]);

            // Always seven slots, where 0 marks a gap. Up to 7 pages all show. With 9 pages, page
            // 4 shows 1–5, a gap and 9; page 5 has gaps on both sides of 4–6; page 6 mirrors page
            // 4.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }, RecentListQuery.PagerSlots(7, 7));
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 0, 9 }, RecentListQuery.PagerSlots(4, 9));
            Assert.Equal(new[] { 1, 0, 4, 5, 6, 0, 9 }, RecentListQuery.PagerSlots(5, 9));
            Assert.Equal(new[] { 1, 0, 5, 6, 7, 8, 9 }, RecentListQuery.PagerSlots(6, 9));
        }

        [Fact]
        public void DateGroupsSplitAtMidnightAndAtTheCulturesWeekStart()
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // A clone, because the invariant culture itself is read-only.
                var monday = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                monday.DateTimeFormat.FirstDayOfWeek = DayOfWeek.Monday;
                CultureInfo.CurrentCulture = monday;
                var now = new DateTime(2025, 1, 15, 10, 0, 0); // a Wednesday
                RecentDateGroup Group(DateTime Added) => RecentListQuery.GetDateGroup(Added, now);
                Assert.Equal(RecentDateGroup.Today, Group(new DateTime(2025, 1, 15)));
                Assert.Equal(RecentDateGroup.Today, Group(new DateTime(2025, 1, 16, 8, 0, 0)));
                Assert.Equal(RecentDateGroup.Yesterday, Group(new DateTime(2025, 1, 14, 23, 59, 59)));
                // The week starts on Monday 13 January. Sunday the 12th, just before midnight,
                // falls to ThisMonth.
                Assert.Equal(RecentDateGroup.ThisWeek, Group(new DateTime(2025, 1, 13)));
                Assert.Equal(RecentDateGroup.ThisMonth, Group(new DateTime(2025, 1, 12, 23, 59, 59)));
                Assert.Equal(RecentDateGroup.Earlier, Group(new DateTime(2024, 12, 31, 23, 0, 0)));
                // A week that began last month still counts as this week.
                now = new DateTime(2025, 10, 1, 9, 0, 0);
                // Wednesday 1 October: the week from Monday 29 September is this week though it
                // began last month, and Sunday the 28th is Earlier, not ThisMonth.
                Assert.Equal(RecentDateGroup.ThisWeek, Group(new DateTime(2025, 9, 29)));
                Assert.Equal(RecentDateGroup.Earlier, Group(new DateTime(2025, 9, 28)));

                monday.DateTimeFormat.FirstDayOfWeek = DayOfWeek.Sunday;
                // With Sunday as week start, the 28th opens this week.
                Assert.Equal(RecentDateGroup.ThisWeek, Group(new DateTime(2025, 9, 28)));
            }
            finally
            {
                // The culture is restored even when an assertion fails.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TransferDropsFilesStillSavingDuplicatesAndMissingFiles()
        {
            // Real files are needed, since missing files are dropped.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "esr-" + Guid.NewGuid())).FullName;
            try
            {
                string a = Path.Combine(dir, "a.mp4"), b = Path.Combine(dir, "b.png");
                File.WriteAllText(a, "");
                File.WriteAllText(b, "");
                var files = RecentFileTransfer.GetFiles(new[]
                {
                    new FileRecentItem(a, RecentFileType.Video) { IsSaving = true },
                    new FileRecentItem(b, RecentFileType.Image),
                    new FileRecentItem(b, RecentFileType.Image),
                    new FileRecentItem(Path.Combine(dir, "gone.mp4"), RecentFileType.Video),
                    null,
                });
                // Only b is left. a is still saving, the second b is a duplicate, gone.mp4 doesn't
                // exist and the null is skipped.
                Assert.Equal(new[] { b }, files);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
