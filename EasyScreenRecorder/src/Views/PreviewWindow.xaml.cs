/*
 * Preview window shell that only loads its XAML-defined content when constructed.
 */
using Tao.CustomControl;

namespace EasyScreenRecorder.Views
{
  /// <summary>
  /// 재생(미리보기) 창
  /// </summary>
  public partial class PreviewWindow : AppWindow
  {
    public PreviewWindow()
    {
      InitializeComponent();
    }
  }
}
