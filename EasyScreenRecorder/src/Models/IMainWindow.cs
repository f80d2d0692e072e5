namespace EasyScreenRecorder.Models
{
    /// <summary>What other windows ask of the main window: its visibility and opening a file in its player, viewer, editor or trimmer.</summary>
    public interface IMainWindow
    {
        bool IsVisible { get; set; }

        void PlayMedia(string FileName);

        void ViewImage(string FileName);

        void EditImage(string FileName);

        void TrimMedia(string FileName);
    }
}
