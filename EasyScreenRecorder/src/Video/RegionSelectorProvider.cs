using System;
using System.Drawing;
using EasyScreenRecorder.ViewModels;
using EasyScreenRecorder.Views;

namespace EasyScreenRecorder.Video
{
    /// <summary>The region of RegionSelectorViewModel with its RegionSelector frame, made when first shown.</summary>
    public class RegionSelectorProvider : IRegionProvider
    {
        private readonly RegionSelectorViewModel _region;
        private RegionSelector _selector;
        private bool _visible;

        public RegionSelectorProvider(RegionSelectorViewModel Region)
        {
            _region = Region;
        }

        public Rectangle SelectedRegion
        {
            get => _region.SelectedRegion;
            set => _region.SelectedRegion = value;
        }

        public bool SelectorVisible
        {
            get => _visible;
            set
            {
                _visible = value;
                if (value)
                    (_selector ??= new RegionSelector(_region)).Show();
                else
                    _selector?.Hide();
            }
        }

        /// <summary>The selector's window handle; zero before it was first shown.</summary>
        public IntPtr Handle => _selector?.Handle ?? IntPtr.Zero;
    }
}
