namespace EasyScreenRecorder.Models
{
    /// <summary>The preview window, shown on request.</summary>
    public interface IPreviewWindow
    {
        void Show();
    }
}
