using EasyScreenRecorder.Models;

namespace EasyScreenRecorder.Views
{
    /// <summary>Shows the one preview window, making it anew after it was closed.</summary>
    public class PreviewWindowService : IPreviewWindow
    {
        private PreviewWindow _window;

        public void Show()
        {
            if (_window == null)
            {
                _window = new PreviewWindow();
                _window.Closed += (S, E) => _window = null;
            }
            _window.ShowAndFocus();
        }
    }
}
