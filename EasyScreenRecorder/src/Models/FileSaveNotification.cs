using System;

namespace EasyScreenRecorder.Models
{
    /// <summary>Tells of a file being saved; a click opens it once it is written.</summary>
    public class FileSaveNotification : NotifyPropertyChanged, INotification
    {
        private bool _finished;

        public FileSaveNotification(string FileName, RecentFileType FileType)
        {
            this.FileName = FileName;
            this.FileType = FileType;
        }

        public string FileName { get; }

        public RecentFileType FileType { get; }

        /// <summary>False while the file is still being written.</summary>
        public bool Finished
        {
            get => _finished;
            set => Set(ref _finished, value);
        }

        public event Action RemoveRequested;

        public void RaiseClick()
        {
            if (!Finished)
                return;
            var mainWindow = ServiceProvider.Get<IMainWindow>();
            if (FileType == RecentFileType.Image)
                mainWindow.ViewImage(FileName);
            else
                mainWindow.PlayMedia(FileName);
        }

        /// <summary>Takes the notice away (e.g. when the file could not be saved).</summary>
        public void Remove() => RemoveRequested?.Invoke();
    }
}
