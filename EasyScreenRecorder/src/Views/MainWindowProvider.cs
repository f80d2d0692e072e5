using System;
using System.Windows;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.Views.Editor;

namespace EasyScreenRecorder.Views
{
    /// <summary>
    /// IMainWindow for the other windows. The main window may have been released while idle in the
    /// tray, so it is read through Getter each time and shown again through AppShell.
    /// </summary>
    public class MainWindowProvider : IMainWindow
    {
        private readonly Func<Window> _getter;

        public MainWindowProvider(Func<Window> Getter)
        {
            _getter = Getter;
        }

        public bool IsVisible
        {
            get => OnUi(() => _getter()?.IsVisible == true);
            set => OnUi(() =>
            {
                if (value)
                    AppShell.ShowMainWindow();
                else
                    _getter()?.Hide();
                return value;
            });
        }

        public void PlayMedia(string FileName) => OnUi(() => { PlayerWindow.Open(FileName); return true; });

        public void ViewImage(string FileName) => OnUi(() => { ImageViewerWindow.Open(FileName); return true; });

        public void EditImage(string FileName) => OnUi(() => { ImageEditorWindow.Open(FileName); return true; });

        public void TrimMedia(string FileName) => OnUi(() => { TrimmerWindow.Open(FileName); return true; });

        /// <summary>Callers may be on a worker thread (a recording saved in the background); windows live on the UI thread.</summary>
        private static T OnUi<T>(Func<T> Action) => Application.Current.Dispatcher.Invoke(Action);
    }
}
