/*
 * Extends the WPF ink Stroke by storing its PenStyle as integer property data in its
 * DrawingAttributes, under the StyleProperty guid. It draws through PenStyleRenderer rather than
 * the default ink rendering. CreateAttributes builds attributes that are already tagged, and
 * TryRestore turns a plain Stroke carrying the tag back into a StyledStroke.
 */
using System;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;

namespace EasyScreenRecorder.Views.Overlays;

// An ink stroke that keeps its pen style in its drawing attributes, so a plain
// stroke carrying that data can be turned back into a styled one.
public class StyledStroke : Stroke
{
	// Tag under which the style travels.
	public static readonly Guid StyleProperty = new("6C1E7A52-3B8D-4E0B-9C61-0F5D2A7B9E14");

	public PenStyle Style { get; }

	public StyledStroke(StylusPointCollection Points, DrawingAttributes Attributes, PenStyle Style) : base(Points, Attributes)
	{
		this.Style = Style;

		// The tag is written into the passed attributes object, but only if it is absent, so a
		// value that is already stored is kept.
		if (!Attributes.ContainsPropertyData(StyleProperty))
			Attributes.AddPropertyData(StyleProperty, (int) Style);
	}

	public static DrawingAttributes CreateAttributes(PenStyle Style, Color Color, double Size)
	{
		var Attributes = new DrawingAttributes
		{
			Color = Color,
			Width = Size,
			Height = Size,
			FitToCurve = false,
			IgnorePressure = true,
			StylusTip = StylusTip.Ellipse,
		};

		Attributes.AddPropertyData(StyleProperty, (int) Style);
		return Attributes;
	}

	public static StyledStroke? TryRestore(Stroke Stroke)
	{
		// Returns null for null, for a stroke that is already styled and for an untagged one.
		if (Stroke is StyledStroke || Stroke == null || !Stroke.DrawingAttributes.ContainsPropertyData(StyleProperty))
			return null;

		var Style = (PenStyle) (int) Stroke.DrawingAttributes.GetPropertyData(StyleProperty);
		// Cloning leaves the source stroke's points and attributes unshared with the new stroke.
		return new StyledStroke(Stroke.StylusPoints.Clone(), Stroke.DrawingAttributes.Clone(), Style);
	}

	protected override void DrawCore(DrawingContext Context, DrawingAttributes Attributes)
	{
		var Points = StylusPoints;
		var Count = Points.Count;

		if (Count == 0)
			return;

		var P = new Point[Count];
		var W = new float[Count];

		for (var Index = 0; Index < Count; Index++)
		{
			var Sample = Points[Index];
			P[Index] = new Point(Sample.X, Sample.Y);
			W[Index] = Sample.PressureFactor;
		}

		// Each point's PressureFactor is its width factor, and Attributes.Width is the base size;
		// the whole point range is drawn as a finished stroke, not as a live one.
		PenStyleRenderer.Draw(Context, Style, Attributes.Color, Attributes.Width, P, W, 0, Count - 1, false);
	}
}
