using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EasyScreenRecorder.Views.Overlays;

// Shared geometry and frozen, cached brushes and pens for styled pen strokes.
public static class PenStyleRenderer
{
	public const double MarkerOpacity = 0.78;

	// Size of one chalk texture pixel in device-independent units.
	public static double TexelSize { get; set; } = 1.0;

	static readonly object Sync = new();
	static readonly Dictionary<ResourceKey, object> Cache = new();

	/// <summary>
	/// Cache key for a brush or pen. Width is rounded to 0.01 and texel size to 0.001, so 2.004 and
	/// 2.001 share an entry.
	/// </summary>
	struct ResourceKey : IEquatable<ResourceKey>
	{
		readonly int _Kind;
		readonly uint _Color;
		readonly long _Width;
		readonly long _Texel;

		public ResourceKey(int Kind, Color Color, double Width, double Texel)
		{
			// Kind keeps resources with the same color apart: 0 solid, 1 marker, 2 or 3 chalk pen,
			// 4 or 5 chalk brush.
			_Kind = Kind;
			_Color = ((uint) Color.A << 24) | ((uint) Color.R << 16) | ((uint) Color.G << 8) | Color.B;
			_Width = (long) Math.Round(Width * 100);
			_Texel = (long) Math.Round(Texel * 1000);
		}

		public bool Equals(ResourceKey Other)
		{
			return _Kind == Other._Kind && _Color == Other._Color && _Width == Other._Width && _Texel == Other._Texel;
		}

		public override bool Equals(object? Obj) => Obj is ResourceKey Key && Equals(Key);

		public override int GetHashCode() => ((_Kind * 397 ^ (int) _Color) * 397 ^ _Width.GetHashCode()) * 397 ^ _Texel.GetHashCode();
	}

	// Texel size for a screen DPI scale: at least one device pixel, otherwise
	// four fifths of the scale.
	public static double TexelSizeForDpi(double DpiScale)
	{
		if (DpiScale <= 0)
			DpiScale = 1;

		// For example, a scale of 1.5 gives 1.2 device pixels, which is 0.8 units. A scale of 1
		// gives 1 unit, and a scale of 2 gives 0.8 units.
		var PreferredPixels = System.Math.Max(1.0, DpiScale * 0.8);
		return PreferredPixels / DpiScale;
	}

	// P are the stroke points, W the per-point pressure factor (1 = pen
	// width as-is). Live draws the marker at full opacity.
	public static void Draw(DrawingContext Dc, PenStyle Style, Color Color, double Size, IList<Point> P, IList<float> W, int From, int To, bool Live)
	{
		if (P == null || P.Count == 0 || Size <= 0)
			return;

		// From and To are clamped into range with To never below From, so Smooth always has at
		// least one point.
		From = Math.Max(0, Math.Min(P.Count - 1, From));
		To = Math.Max(From, Math.Min(P.Count - 1, To));

		// Per-thread scratch lists avoid an allocation per draw. They must be emptied before
		// returning, and Draw must not re-enter itself on the same thread.
		var Points = _ScratchPoints ??= new List<Point>(256);
		var Widths = _ScratchWidths ??= new List<float>(256);
		Smooth(P, W, From, To, Points, Widths);

		switch (Style)
		{
			case PenStyle.Chalk:
			{
				// A sparse chalk body over a thinner, dense core.
				var Geometry = Polyline(Points);
				Dc.DrawGeometry(null, GetChalkPen(Color, Size, false), Geometry);
				Dc.DrawGeometry(null, GetChalkPen(Color, Size * 0.7, true), Geometry);
				break;
			}

			case PenStyle.Marker:
			{
				// Alpha is truncated. For example, 255 * 0.78 = 198.9, which becomes 198.
				var Body = Live ? Color : Color.FromArgb((byte) (Color.A * MarkerOpacity), Color.R, Color.G, Color.B);
				Dc.DrawGeometry(null, GetMarkerPen(Body, Size), Polyline(Points));
				break;
			}

			case PenStyle.Brush:
			{
				// A solid fill of the pressure-dependent outline.
				Dc.DrawGeometry(GetSolidBrush(Color), null, BrushOutline(Points, Widths, Size));
				break;
			}
		}

		Points.Clear();
		Widths.Clear();
	}

	[ThreadStatic] static List<Point>? _ScratchPoints;
	[ThreadStatic] static List<float>? _ScratchWidths;

	// Catmull-Rom through the raw samples, about one output point every three
	// pixels per segment: curved strokes instead of polylines.
	static void Smooth(IList<Point> P, IList<float> W, int From, int To, List<Point> Points, List<float> Widths)
	{
		float WidthAt(int I)
		{
			// When there are fewer widths than points, the missing ones count as factor 1.
			return W != null && I < W.Count ? W[I] : 1f;
		}

		var Count = P.Count;
		Points.Add(P[From]);
		Widths.Add(WidthAt(From));

		for (var Index = From; Index < To; Index++)
		{
			// At the ends, the neighbour points are clamped, which repeats the first or last
			// sample.
			var P0 = P[Math.Max(0, Index - 1)];
			var P1 = P[Index];
			var P2 = P[Index + 1];
			var P3 = P[Math.Min(Count - 1, Index + 2)];
			var W1 = WidthAt(Index);
			var W2 = WidthAt(Index + 1);

			var Distance = (P2 - P1).Length;
			// For example, a 30-unit segment gets 10 steps. The step count never drops below 1 and
			// is capped at 24 for segments longer than 69 units.
			var Steps = Math.Max(1, Math.Min(24, (int) Math.Ceiling(Distance / 3)));

			for (var Step = 1; Step <= Steps; Step++)
			{
				var T = (double) Step / Steps;
				var T2 = T * T;
				var T3 = T2 * T;

				var X = 0.5 * (2 * P1.X + (P2.X - P0.X) * T + ((2 * P0.X) - (5 * P1.X) + (4 * P2.X) - P3.X) * T2 + ((3 * P1.X) - P0.X - (3 * P2.X) + P3.X) * T3);
				var Y = 0.5 * (2 * P1.Y + (P2.Y - P0.Y) * T + ((2 * P0.Y) - (5 * P1.Y) + (4 * P2.Y) - P3.Y) * T2 + ((3 * P1.Y) - P0.Y - (3 * P2.Y) + P3.Y) * T3);
				Points.Add(new Point(X, Y));
				Widths.Add((float) (W1 + ((W2 - W1) * T)));
			}
		}
	}

	static StreamGeometry Polyline(List<Point> Points)
	{
		var Geometry = new StreamGeometry();

		using (var Ctx = Geometry.Open())
		{
			// Points always holds at least one entry, because Smooth adds P[From] first.
			Ctx.BeginFigure(Points[0], false, false);

			if (Points.Count == 1)
			{
				// A dot: a very short line, drawn as its caps.
				Ctx.LineTo(Points[0] + new Vector(0.01, 0), true, false);
			}
			else
			{
				for (var I = 1; I < Points.Count; I++)
					Ctx.LineTo(Points[I], true, true);
			}
		}

		Geometry.Freeze();
		return Geometry;
	}

	// The union of the samples' discs and the quads between them.
	static StreamGeometry BrushOutline(List<Point> Points, List<float> Widths, double Size)
	{
		// A floor of 0.6 keeps very light pressure visible.
		double Radius(int I) => Math.Max(0.6, Size * Widths[I] / 2);

		var Geometry = new StreamGeometry { FillRule = FillRule.Nonzero };

		using (var Ctx = Geometry.Open())
		{
			for (var I = 0; I < Points.Count; I++)
			{
				var P = Points[I];
				var R = Radius(I);

				// Two half arcs: a single arc back to its own start point
				// draws nothing.
				Ctx.BeginFigure(new Point(P.X + R, P.Y), true, true);
				Ctx.ArcTo(new Point(P.X - R, P.Y), new Size(R, R), 0, false, SweepDirection.Clockwise, true, false);
				Ctx.ArcTo(new Point(P.X + R, P.Y), new Size(R, R), 0, false, SweepDirection.Clockwise, true, false);

				if (I == 0)
					continue;

				var Prev = Points[I - 1];
				var Direction = P - Prev;
				var Length = Direction.Length;

				// Coincident points have no direction, and dividing by the zero length would give
				// NaN.
				if (Length < 0.01)
					continue;

				Direction /= Length;
				var Normal = new Vector(-Direction.Y, Direction.X);
				var RPrev = Radius(I - 1);

				Ctx.BeginFigure(Prev - (Normal * RPrev), true, true);
				Ctx.LineTo(P - (Normal * R), true, false);
				Ctx.LineTo(P + (Normal * R), true, false);
				Ctx.LineTo(Prev + (Normal * RPrev), true, false);
			}
		}

		Geometry.Freeze();
		return Geometry;
	}

	static T GetCached<T>(Color Color, double Width, double Texel, int Kind, Func<T> Create) where T : class
	{
		lock (Sync)
		{
			var Key = new ResourceKey(Kind, Color, Width, Texel);

			if (Cache.TryGetValue(Key, out var Existing))
				return (T) Existing;

			// Above 512 entries the whole cache is dropped. Objects already handed out are frozen
			// and stay valid.
			if (Cache.Count > 512)
				Cache.Clear();

			var Created = Create();
			Cache[Key] = Created;

			return Created;
		}
	}

	static Brush GetSolidBrush(Color Color)
	{
		return GetCached(Color, 0, 0, 0, () =>
		{
			var Brush = new SolidColorBrush(Color);
			Brush.Freeze();
			return Brush;
		});
	}

	static Pen GetMarkerPen(Color Color, double Width)
	{
		return GetCached(Color, Width, 0, 1, () =>
		{
			var Pen = new Pen(GetSolidBrush(Color), Width) { StartLineCap = PenLineCap.Square, EndLineCap = PenLineCap.Square, LineJoin = PenLineJoin.Round };
			Pen.Freeze();
			return Pen;
		});
	}

	static Pen GetChalkPen(Color Color, double Width, bool Dense)
	{
		// The texel size is read once, so the key and the brush use the same value even if
		// TexelSize changes during the call.
		var Texel = TexelSize;

		return GetCached(Color, Width, Texel, Dense ? 3 : 2, () =>
		{
			var Pen = new Pen(GetChalkBrush(Color, Dense, Texel), Width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
			Pen.Freeze();
			return Pen;
		});
	}

	static Brush GetChalkBrush(Color Color, bool Dense, double Texel)
	{
		// One texel is always the same size, however large the stroke.
		return GetCached(Color, 0, Texel, Dense ? 5 : 4, () =>
		{
			// The tile covers 512 texels, so its on-screen size is 512 * Texel units.
			var Brush = new ImageBrush(ChalkTexture.Create(Color, Dense))
			{
				TileMode = TileMode.Tile,
				Stretch = Stretch.Fill,
				ViewportUnits = BrushMappingMode.Absolute,
				Viewport = new Rect(0, 0, ChalkTexture.Size * Texel, ChalkTexture.Size * Texel)
			};
			Brush.Freeze();
			return Brush;
		});
	}
}

// Tileable grain masks for the chalk pen, tinted with the stroke color.
static class ChalkTexture
{
	public const int Size = 512;

	const int Pixels = Size * Size;

	static byte[] _Dense;
	static byte[] _Sparse;

	static readonly object Sync = new();

	public static BitmapSource Create(Color Color, bool Dense)
	{
		byte[] Mask;

		lock (Sync)
		{
			// Both masks are built together, so checking one of them is enough.
			if (_Dense == null)
				BuildMasks();

			Mask = Dense ? _Dense : _Sparse;
		}

		var Data = new byte[Pixels * 4];

		// Mask.Length is always equal to Pixels, which is 512 * 512.
		for (var Index = 0; Index < Mask.Length; Index++)
		{
			// Pbgra, premultiplied by the stroke color's own alpha.
			var Alpha = Mask[Index] * Color.A / 255;
			Data[Index * 4] = (byte) (Color.B * Alpha / 255);
			Data[(Index * 4) + 1] = (byte) (Color.G * Alpha / 255);
			Data[(Index * 4) + 2] = (byte) (Color.R * Alpha / 255);
			Data[(Index * 4) + 3] = (byte) Alpha;
		}

		var Source = BitmapSource.Create(Size, Size, 96, 96, PixelFormats.Pbgra32, null, Data, Size * 4);
		Source.Freeze();

		return Source;
	}

	static void BuildMasks()
	{
		// A fixed seed, so the grain is the same every time.
		var Random = new Random(20261005);

		var White = new float[Pixels];

		for (var Index = 0; Index < Pixels; Index++)
			White[Index] = (float) Random.NextDouble();

		// A light blur of the white noise, with a quarter of it kept sharp.
		var Grain = new float[Pixels];

		for (var Y = 0; Y < Size; Y++)
		{
			for (var X = 0; X < Size; X++)
			{
				var Sum = 0f;

				for (var DY = -1; DY <= 1; DY++)
				for (var DX = -1; DX <= 1; DX++)
				{
					// The center weighs 2 and its eight neighbours 1 each, so the sum is divided
					// by 10.
					var Weight = DX == 0 && DY == 0 ? 2f : 1f;
					// Wrap makes the blur tile seamlessly across the edges.
					Sum += Weight * White[(Wrap(Y + DY) * Size) + Wrap(X + DX)];
				}

				Grain[(Y * Size) + X] = ((Sum / 10) * 0.75f) + (White[(Y * Size) + X] * 0.25f);
			}
		}

		// Broad value noise at three scales.
		var Broad = new float[Pixels];
		AddValueNoise(Broad, Random, 64, 0.55f);
		AddValueNoise(Broad, Random, 22, 0.30f);
		AddValueNoise(Broad, Random, 7, 0.15f);

		// Both layers are standardized first, so the weights are the amplitude.
		Normalize(Grain);
		Normalize(Broad);

		// The two layers mixed into one field.
		var Field = new float[Pixels];

		for (var Index = 0; Index < Pixels; Index++)
			Field[Index] = (Grain[Index] * 0.8f) + (Broad[Index] * 0.3f);

		var Sorted = (float[]) Field.Clone();
		Array.Sort(Sorted);

		// Dense covers all but the lowest 13 % of the field, sparse the upper
		// half. Below the level the mask is empty.
		_Dense = Threshold(Field, Sorted[(int) (Pixels * 0.13)], Grain);
		_Sparse = Threshold(Field, Sorted[(int) (Pixels * 0.5)], Grain);
	}

	// Coverage ramps from the level up to full over this range of the field.
	const float ThresholdRange = 0.12f;

	static byte[] Threshold(float[] Field, float Level, float[] Fine)
	{
		var Bytes = new byte[Field.Length];

		for (var Index = 0; Index < Field.Length; Index++)
		{
			var T = (Field[Index] - Level) / ThresholdRange;

			if (T <= 0)
				continue;

			T = Math.Min(1f, T);
			// Smoothstep softens the edge between empty and covered pixels.
			T = T * T * (3 - (2 * T));

			// The fine grain varies the coverage between 72 % and 97 %.
			var Micro = 0.72f + (0.25f * Math.Max(0f, Math.Min(1f, 0.5f + (Fine[Index] * 0.35f))));

			Bytes[Index] = (byte) (255 * T * Micro);
		}

		return Bytes;
	}

	static int Wrap(int V)
	{
		// Also maps negative values, for example -1 becomes 511.
		return ((V % Size) + Size) % Size;
	}

	// Seamless smooth noise across the tile.
	static void AddValueNoise(float[] Target, Random Random, int Cells, float Amplitude)
	{
		var Lattice = new float[Cells * Cells];

		for (var Index = 0; Index < Lattice.Length; Index++)
			Lattice[Index] = (float) Random.NextDouble();

		// For example, with 64 cells a step is 8 pixels. With 22 cells, the modulo wraps the last
		// cell back to the first so the tile stays seamless.
		var Step = Size / (double) Cells;

		for (var Y = 0; Y < Size; Y++)
		{
			var GY = Y / Step;
			var GY0 = (int) GY;
			var FY = Fade(GY - GY0);
			var GY1 = (GY0 + 1) % Cells;
			GY0 %= Cells;

			for (var X = 0; X < Size; X++)
			{
				var GX = X / Step;
				var GX0 = (int) GX;
				var FX = Fade(GX - GX0);
				var GX1 = (GX0 + 1) % Cells;
				GX0 %= Cells;

				var Top = Lattice[(GY0 * Cells) + GX0] + ((Lattice[(GY0 * Cells) + GX1] - Lattice[(GY0 * Cells) + GX0]) * FX);
				var Bottom = Lattice[(GY1 * Cells) + GX0] + ((Lattice[(GY1 * Cells) + GX1] - Lattice[(GY1 * Cells) + GX0]) * FX);

				Target[(Y * Size) + X] += (Top + ((Bottom - Top) * FY)) * Amplitude;
			}
		}
	}

	static float Fade(double T)
	{
		return (float) (T * T * (3 - (2 * T)));
	}

	// Zero mean, unit variance.
	static void Normalize(float[] Values)
	{
		double Sum = 0;
		double Squares = 0;

		foreach (var Value in Values)
		{
			Sum += Value;
			Squares += Value * Value;
		}

		double Mean = Sum / Values.Length;
		// The floor of 1e-9 avoids division by zero for a constant array.
		double StdDev = Math.Sqrt(Math.Max(1e-9, Squares / Values.Length - (Mean * Mean)));

		for (var Index = 0; Index < Values.Length; Index++)
			Values[Index] = (float) ((Values[Index] - Mean) / StdDev);
	}
}
