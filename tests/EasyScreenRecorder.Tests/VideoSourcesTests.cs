using System;
using System.Collections.Generic;
using System.Drawing;
using EasyScreenRecorder.Video;
using EasyScreenRecorder.ViewModels;
using EasyScreenRecorder.Webcam;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    public class VideoSourcesTests
    {
        private class Screen : IScreen
        {
            public Rectangle Rectangle => new Rectangle(0, 0, 1920, 1080);
            /// <summary>
            /// The test expects "DISPLAY1" in the source name, so the leading "\\.\" is not shown.
            /// </summary>
            public string DeviceName => @"\\.\DISPLAY1";
        }

        private class Picker : IVideoSourcePicker
        {
            /// <summary>
            /// Counts every prompt; the test expects exactly two, from the region and screen
            /// choices.
            /// </summary>
            public int Picks;
            public IWindow PickWindow(Predicate<IWindow> Filter = null) { Picks++; return null; }
            public IScreen PickScreen() { Picks++; return new Screen(); }
            public Rectangle? PickRegion() { Picks++; return new Rectangle(10, 20, 300, 200); }
        }

        private class Region : IRegionProvider
        {
            public Rectangle SelectedRegion { get; set; }
            public bool SelectorVisible { get; set; }
            public IntPtr Handle => IntPtr.Zero;
        }

        private class Platform : IPlatformServices
        {
            public Point CursorPosition => Point.Empty;
            public IEnumerable<IScreen> EnumerateScreens() => new[] { new Screen() };
            public IEnumerable<IWindow> EnumerateWindows() => Array.Empty<IWindow>();
        }

        [Fact]
        public void SelectingAKindPicksItsTargetAndRestoringDoesNot()
        {
            var picker = new Picker();
            var region = new Region();
            var screen = new ScreenSourceProvider(picker);
            var regionSource = new RegionSourceProvider(region, picker);
            var full = new FullScreenSourceProvider();
            var sources = new VideoSourcesViewModel(full, screen, regionSource, new WindowSourceProvider(picker),
                new NoVideoSourceProvider(), new WebcamSourceProvider(new WebcamModel()),
                new AroundMouseSourceProvider(new Settings(), new Platform()), new PointerSourceProvider(), region);
            // Full screen is selected at start, without any pick.
            Assert.Same(full, sources.SelectedVideoSourceKind);

            // The user's choice asks for the target: the region is picked and its frame shown.
            sources.SelectedVideoSourceKind = regionSource;
            Assert.Equal(new Rectangle(10, 20, 300, 200), region.SelectedRegion);
            Assert.True(region.SelectorVisible);

            // Another kind hides the frame; the screen picked becomes the source.
            sources.SelectedVideoSourceKind = screen;
            Assert.False(region.SelectorVisible);
            Assert.Equal("DISPLAY1 (1920 × 1080)", screen.Source.Name);
            Assert.Equal(2, picker.Picks);

            // Restoring asks nothing, and a kind that isn't listed is refused.
            sources.RestoreSourceKind(regionSource);
            Assert.Same(regionSource, sources.SelectedVideoSourceKind);
            // A new FullScreenSourceProvider is not the listed instance, so it is refused and the
            // region stays selected.
            sources.RestoreSourceKind(new FullScreenSourceProvider());
            // Null is refused as well.
            sources.SelectedVideoSourceKind = null;
            Assert.Same(regionSource, sources.SelectedVideoSourceKind);
            Assert.Equal(2, picker.Picks);
        }

        [Fact]
        public void TheAreaAroundTheMouseStaysOnItsScreen()
        {
            var size = new Size(640, 480);
            var screen = new Rectangle(-1920, 0, 1920, 1080);
            // Centred: -960 - 640/2 = -1280 and 500 - 480/2 = 260.
            Assert.Equal(new Rectangle(-1280, 260, 640, 480), AroundMouseSourceProvider.AreaAround(new Point(-960, 500), size, screen));
            // Centring gives -2220 and -230, so the area is pushed right and down to the screen's
            // corner at -1920, 0.
            Assert.Equal(new Rectangle(-1920, 0, 640, 480), AroundMouseSourceProvider.AreaAround(new Point(-1900, 10), size, screen));
            // The right edge -321 + 640 = 319 passes 0, so left becomes 0 - 640 = -640; the bottom
            // passes 1080, so top becomes 1080 - 480 = 600.
            Assert.Equal(new Rectangle(-640, 600, 640, 480), AroundMouseSourceProvider.AreaAround(new Point(-1, 1079), size, screen));
            // Larger than the screen: from its top-left corner.
            Assert.Equal(new Rectangle(-1920, 0, 2000, 1200), AroundMouseSourceProvider.AreaAround(new Point(-500, 500), new Size(2000, 1200), screen));
        }

        [Fact]
        public void DraggingTheRegionFrameMovesOrResizesDownToTheSmallestSize()
        {
            var start = new Rectangle(100, 100, 400, 300);
            // Body moves the whole frame by both offsets and keeps its size.
            Assert.Equal(new Rectangle(150, 80, 400, 300), RegionSelectorViewModel.Drag(start, HitType.Body, 50, -20));
            // Right changes only the width; the vertical offset is ignored.
            Assert.Equal(new Rectangle(100, 100, 450, 300), RegionSelectorViewModel.Drag(start, HitType.Right, 50, -20));
            // LowerLeft moves the left edge (x 90, width 410) and the bottom edge (height 320).
            Assert.Equal(new Rectangle(90, 100, 410, 320), RegionSelectorViewModel.Drag(start, HitType.LowerLeft, -10, 20));
            // An edge dragged past the opposite one stops MinSize short of it.
            Assert.Equal(new Rectangle(484, 100, 16, 300), RegionSelectorViewModel.Drag(start, HitType.Left, 1000, 0));
            // The top stays at 100 and the height stops at 16.
            Assert.Equal(new Rectangle(100, 100, 400, 16), RegionSelectorViewModel.Drag(start, HitType.Bottom, 0, -1000));
        }
    }
}
