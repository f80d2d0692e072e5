/*
 * Eight annotation tools numbered 0 to 7. Chalk, Marker and Brush also appear in PenStyle, but
 * with different underlying numbers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EasyScreenRecorder.Views.Overlays
{
    public enum AnnotationTool
    {
        Pen,
        Highlighter,
        Rectangle,
        Arrow,
        Eraser,
        Chalk,
        Marker,
        Brush
    }
}
