/*
 * Eleven editor tools numbered 0 to 10, so Select is the default value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EasyScreenRecorder.Views.Editor
{
	public enum EditorTool
	{
		Select,
		Rectangle,
		Ellipse,
		Arrow,
		Line,
		Pen,
		Highlighter,
		Text,
		Mosaic,
		Marker,
		Crop
	}
}
