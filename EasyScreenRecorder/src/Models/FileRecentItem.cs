using System;
using System.Windows.Input;

namespace EasyScreenRecorder.Models
{
    /// <summary>A saved file in the Recent list.</summary>
    public class FileRecentItem : NotifyPropertyChanged, IRecentItem
    {
        private bool _isSaving;
        private bool _isSelected;

        public FileRecentItem(string FileName, RecentFileType FileType)
            : this(FileName, FileType, DateTime.Now)
        {
        }

        internal FileRecentItem(string FileName, RecentFileType FileType, DateTime AddedTime)
        {
            this.FileName = FileName;
            this.FileType = FileType;
            this.AddedTime = AddedTime;
            ClickCommand = new DelegateCommand(Open);
            RemoveCommand = new DelegateCommand(() => RemoveRequested?.Invoke());
        }

        public string FileName { get; }

        public RecentFileType FileType { get; }

        public DateTime AddedTime { get; }

        /// <summary>Id of the item's record in the data store; 0 while it has none.</summary>
        internal long StoreId { get; set; }

        /// <summary>
        /// True while the recorder still writes the file; such an item is neither opened nor dragged. Once written, the
        /// size and date line (bound to FileName) is worked out again.
        /// </summary>
        public bool IsSaving
        {
            get => _isSaving;
            set
            {
                if (Set(ref _isSaving, value) && !value)
                    RaisePropertyChanged(nameof(FileName));
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }

        public ICommand ClickCommand { get; }

        public ICommand RemoveCommand { get; }

        public event Action RemoveRequested;

        /// <summary>Images open in the main window's viewer, every other file in its player.</summary>
        private void Open()
        {
            if (IsSaving) return;
            var mainWindow = ServiceProvider.Get<IMainWindow>();
            if (FileType == RecentFileType.Image)
                mainWindow.ViewImage(FileName);
            else
                mainWindow.PlayMedia(FileName);
        }
    }
}
