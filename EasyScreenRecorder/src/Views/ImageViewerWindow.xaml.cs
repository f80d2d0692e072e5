using System;
using System.IO;
using System.Windows.Media.Imaging;
using EasyScreenRecorder.Views.Editor;

namespace EasyScreenRecorder.Views
{
    /// <summary>Shows an image file, shrunk to fit the window.</summary>
    public partial class ImageViewerWindow : Tao.CustomControl.AppWindow
    {
        /// <summary>
        /// Private. Open checks the file and loads it before a window is built.
        /// </summary>
        private ImageViewerWindow(string FilePath, BitmapSource Image)
        {
            InitializeComponent();
            Title = Path.GetFileName(FilePath);
            Img.Source = Image;
        }

        public static void Open(string FileName)
        {
            // A blank or missing path shows a message and opens no window.
            if (string.IsNullOrWhiteSpace(FileName) || !File.Exists(FileName))
            {
                ServiceProvider.MessageProvider.ShowError(Tr.Get("FileMissing"));
                return;
            }
            BitmapSource Image;
            try
            {
                Image = EditorImageIO.Load(FileName);
            }
            catch (Exception Ex)
            {
                ErrorWindow.ShowError(Ex, Tr.Get("EditorOpenFailed"));
                return;
            }
            // A load failure returns above, so a window only opens with a decoded image.
            new ImageViewerWindow(FileName, Image).ShowAndFocus();
        }
    }
}
