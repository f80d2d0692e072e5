/*
 * Ten hit values: None, Body, four sides and four corners.
 */
namespace EasyScreenRecorder
{
	internal enum HitType
	{
		None,
		Body,
		Left,
		Right,
		Top,
		Bottom,
		UpperLeft,
		UpperRight,
		LowerRight,
		LowerLeft
	}
}
