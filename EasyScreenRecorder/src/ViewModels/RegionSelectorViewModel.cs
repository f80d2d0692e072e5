using System;
using System.Drawing;

namespace EasyScreenRecorder.ViewModels
{
    /// <summary>The region to record (device pixels), shown and changed by the RegionSelector window.</summary>
    public class RegionSelectorViewModel : NotifyPropertyChanged
    {
        /// <summary>The smallest width and height the frame can be dragged to.</summary>
        public const int MinSize = 16;

        private Rectangle _selectedRegion;

        public Rectangle SelectedRegion
        {
            get => _selectedRegion;
            set
            {
                var old = _selectedRegion;
                if (!Set(ref _selectedRegion, value))
                    return;
                if (old.Width != value.Width)
                    RaisePropertyChanged(nameof(Width));
                if (old.Height != value.Height)
                    RaisePropertyChanged(nameof(Height));
            }
        }

        public int Width => _selectedRegion.Width;

        public int Height => _selectedRegion.Height;

        /// <summary>
        /// Start after dragging the part Hit by (Dx, Dy): the body moves the region, an edge or a
        /// corner moves only its own sides, which stop MinSize short of the opposite ones.
        /// </summary>
        internal static Rectangle Drag(Rectangle Start, HitType Hit, int Dx, int Dy)
        {
            if (Hit == HitType.Body)
                return new Rectangle(Start.X + Dx, Start.Y + Dy, Start.Width, Start.Height);

            int left = Start.Left, top = Start.Top, right = Start.Right, bottom = Start.Bottom;
            if (Hit == HitType.Left || Hit == HitType.UpperLeft || Hit == HitType.LowerLeft)
                left = Math.Min(left + Dx, right - MinSize);
            if (Hit == HitType.Right || Hit == HitType.UpperRight || Hit == HitType.LowerRight)
                right = Math.Max(right + Dx, left + MinSize);
            if (Hit == HitType.Top || Hit == HitType.UpperLeft || Hit == HitType.UpperRight)
                top = Math.Min(top + Dy, bottom - MinSize);
            if (Hit == HitType.Bottom || Hit == HitType.LowerLeft || Hit == HitType.LowerRight)
                bottom = Math.Max(bottom + Dy, top + MinSize);
            return Rectangle.FromLTRB(left, top, right, bottom);
        }
    }
}
