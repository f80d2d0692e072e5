/*
 * Seven image operations; the values run from 0 (RotateLeft) to 6 (Resize).
 */
using System.Windows;
using System.Windows.Controls;

namespace EasyScreenRecorder.Views
{
	internal enum ImageOpKind
	{
		RotateLeft,
		RotateRight,
		FlipHorizontal,
		FlipVertical,
		Grayscale,
		Pixelate,
		Resize
	}
}
