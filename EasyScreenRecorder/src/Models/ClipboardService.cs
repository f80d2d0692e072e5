using System.Windows.Forms;

namespace EasyScreenRecorder.Models
{
    /// <summary>The system clipboard; WinForms retries while another program holds it.</summary>
    public class ClipboardService : IClipboardService
    {
        public void SetImage(IBitmapImage Image) => Clipboard.SetImage(Image.Bitmap);
    }
}
