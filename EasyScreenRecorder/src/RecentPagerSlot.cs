using System.Globalization;

namespace EasyScreenRecorder
{
    // One visual slot of the Recent pager: a real page number, or a gap (0).
    // Invariant culture keeps the numbers identical on every locale. The
    // accessible name is a translated page label, so screen readers announce
    // a page, not a bare digit.
    public class RecentPagerSlot : NotifyPropertyChanged
    {
        private int _number;
        private bool _current;

        /// <summary>
        /// Raising the derived properties here keeps bindings on IsGap, Text and AccessibleName in
        /// step with Number.
        /// </summary>
        public int Number
        {
            get { return _number; }
            set { if (Set(ref _number, value)) { RaisePropertyChanged(nameof(IsGap)); RaisePropertyChanged(nameof(Text)); RaisePropertyChanged(nameof(AccessibleName)); } }
        }

        public bool IsCurrent
        {
            get { return _current; }
            set { Set(ref _current, value); }
        }

        /// <summary>
        /// Page numbers start at 1, so 0 is free to mark an ellipsis slot.
        /// </summary>
        public bool IsGap { get { return Number == 0; } }

        public string Text { get { return IsGap ? "…" : Number.ToString(CultureInfo.InvariantCulture); } }

        /// <summary>
        /// Screen readers get the same ellipsis as the visible text for a gap.
        /// </summary>
        public string AccessibleName { get { return IsGap ? "…" : Tr.Format("PageNumber", Number); } }
    }
}
