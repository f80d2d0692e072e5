/*
 * Three pen styles valued 0 to 2, unlike the same-named AnnotationTool members.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EasyScreenRecorder.Views.Overlays
{
    public enum PenStyle
    {
        Chalk,
        Marker,
        Brush
    }
}
