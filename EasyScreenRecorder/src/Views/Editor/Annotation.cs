/*
 * Defines the editor's annotation shapes (boxes and ellipses, lines and arrows, freehand pen and
 * highlighter, text, numbered markers and mosaic). Each shape draws itself into a WPF
 * DrawingContext, reports its bounds, hit-tests a point with a caller-supplied tolerance and moves
 * by a vector. Each shape takes its size from one of three levels: EditorSizes turns a level into
 * pixels by multiplying a fixed preset by a scale unit, and each ApplyLevel stores the result as
 * the shape's thickness, font size, radius or block size. Brushes and pens are frozen once built.
 * MosaicAnnotation reads pixels from a PixelSource snapshot of the frame and caches its pixelated
 * bitmap, and PenAnnotation caches its polyline geometry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EasyScreenRecorder.Views.Editor
{
    /// <summary>
    /// 三档大小预设的具体数值
    /// </summary>
    internal class EditorSizes
    {
        /// <summary>
        /// 屏幕缩放换算来的一档大小的实际像素数
        /// </summary>
        private readonly double _unit;

        /// <summary>
        /// A unit below 1, including zero or a negative value, is raised to 1, so every size is at
        /// least its preset value.
        /// </summary>
        public EditorSizes(double Unit) => _unit = Math.Max(1, Unit);

        /// <summary>
        /// Any level outside 0..2 is pinned to the nearest end, so level 5 uses the largest preset
        /// and -1 the smallest.
        /// </summary>
        private static int Clamp(int Level) => Math.Max(0, Math.Min(2, Level));

        /// <summary>
        /// The preset is multiplied by the unit: with unit 1.5, Stroke(1) is 4 × 1.5 = 6 and
        /// Stroke(9) is 7 × 1.5 = 10.5.
        /// </summary>
        public double Stroke(int Level) => Strokes[Clamp(Level)] * _unit;

        public double Highlighter(int Level) => Highlighters[Clamp(Level)] * _unit;

        public double FontSize(int Level) => FontSizes[Clamp(Level)] * _unit;

        public double MarkerRadius(int Level) => MarkerRadii[Clamp(Level)] * _unit;

        /// <summary>
        /// Rounded to whole pixels because blocks are counted in source pixels; unit 1.5 at level 1
        /// gives 12 × 1.5 = 18.
        /// </summary>
        public int MosaicBlock(int Level) => (int)Math.Round(MosaicBlocks[Clamp(Level)] * _unit);

        private static readonly double[] Strokes = { 2, 4, 7 };
        private static readonly double[] Highlighters = { 12, 20, 30 }; //荧光笔要比描边粗一截才看得出来是在描荧光笔
        private static readonly double[] FontSizes = { 16, 22, 32 };
        private static readonly double[] MarkerRadii = { 11, 15, 20 };
        private static readonly int[] MosaicBlocks = { 8, 12, 18 };
    }

    /// <summary>
    /// 画在一层透明层上的一个标注
    /// </summary>
    internal abstract class Annotation
    {
        /// <summary>
        /// PixelsPerDip only matters to shapes that lay out text; the other shapes ignore it.
        /// </summary>
        public abstract void Render(DrawingContext Dc, double PixelsPerDip);

        public Color Color { get; set; }

        public bool Hidden { get; set; }

        /// <summary>
        /// 是否可以改颜色
        /// </summary>
        public virtual bool SupportsColor => true;

        public abstract Rect Bounds { get; }

        /// <summary>
        /// Tolerance 是屏幕上的几个逻辑像素，折算成内容里的长度由调用方做
        /// </summary>
        public abstract bool HitTest(Point P, double Tolerance);

        public abstract void Move(Vector Delta);

        /// <summary>
        /// Shallow copy: value-type members such as Rect, Point and Color are duplicated, but
        /// reference members are shared, which is why PenAnnotation copies its point list itself.
        /// </summary>
        public virtual Annotation Clone() => (Annotation)MemberwiseClone();

        /// <summary>
        /// The level passes through EditorSizes, which clamps it to 0..2.
        /// </summary>
        public abstract void ApplyLevel(int Level, EditorSizes Sizes);

        protected Brush MakeBrush(Color C)
        {
            SolidColorBrush Brush = new SolidColorBrush(C);
            // Freezing makes the brush unmodifiable, so WPF can share it without tracking changes.
            Brush.Freeze();
            return Brush;
        }

        /// <summary>
        /// Both ends get round caps, and the join is round unless the caller passes another one;
        /// BoxAnnotation passes Miter for square rectangle corners.
        /// </summary>
        protected Pen MakePen(Color C, double Thickness, PenLineJoin Join = PenLineJoin.Round)
        {
            Pen Pen = new Pen(MakeBrush(C), Thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = Join,
            };
            Pen.Freeze();
            return Pen;
        }

        protected static bool StrokeHit(Geometry G, double Thickness, Point P, double Tolerance)
        {
            // The pen is widened by Tolerance on each side. With Thickness 4 and Tolerance 3 the
            // pen is 10 wide, so any point within 5 of the outline counts as a hit. Only the width
            // matters here, not the brush.
            Pen Pen = new Pen(Brushes.Black, Thickness + Tolerance * 2);
            return G.StrokeContains(Pen, P);
        }
    }

    /// <summary>
    /// 矩形框和椭圆标注
    /// </summary>
    internal class BoxAnnotation : Annotation
    {
        public bool IsEllipse { get; set; }

        public Rect Rect { get; set; }

        public double Thickness { get; set; }

        /// <summary>
        /// Built afresh on each access and used only for hit testing; Render draws with DrawEllipse
        /// or DrawRectangle directly.
        /// </summary>
        private Geometry Geometry => IsEllipse ? (Geometry)new EllipseGeometry(Rect) : new RectangleGeometry(Rect);

        public override void Render(DrawingContext Dc, double PixelsPerDip)
        {
            Pen Pen = MakePen(Color, Thickness, IsEllipse ? PenLineJoin.Round : PenLineJoin.Miter);
            if (IsEllipse)
            {
                // The ellipse is inscribed in Rect: its centre is the rect's midpoint and its
                // radii are half the width and half the height.
                Dc.DrawEllipse(null, Pen, new Point(Rect.X + Rect.Width / 2, Rect.Y + Rect.Height / 2), Rect.Width / 2, Rect.Height / 2);
            }
            else
            {
                Dc.DrawRectangle(null, Pen, Rect);
            }
        }

        public override Rect Bounds
        {
            get
            {
                Rect R = Rect;
                // The pen is centred on the outline, so half the thickness spills outside Rect on
                // every side.
                R.Inflate(Thickness / 2, Thickness / 2);
                return R;
            }
        }

        public override bool HitTest(Point P, double Tolerance)
        {
            return StrokeHit(Geometry, Thickness, P, Tolerance);
        }

        public override void Move(Vector Delta)
        {
            // Rect is a struct held in a property, so the static Offset's moved copy has to be
            // assigned back.
            Rect = Rect.Offset(Rect, Delta);
        }

        public override void ApplyLevel(int Level, EditorSizes Sizes) => Thickness = Sizes.Stroke(Level);
    }

    /// <summary>
    /// 直线和箭头标注
    /// </summary>
    internal class LineAnnotation : Annotation
    {
        public bool IsArrow { get; set; }

        public Point Start { get; set; }

        public Point End { get; set; }

        public double Thickness { get; set; }

        /// <summary>
        /// 箭头不是一条描边能近似得了的，单独按几何关系算
        /// </summary>
        private void GetArrowParts(out Point ShaftEnd, out Geometry Head)
        {
            Vector V = End - Start;
            double Length = V.Length;
            // Only arrows get a head. A line under 0.1 long has no usable direction to normalise,
            // so it is drawn plain with no head.
            if (!IsArrow || Length < 0.1)
            {
                ShaftEnd = End;
                Head = null;
                return;
            }
            // V becomes the unit direction, and Normal is that direction turned by 90 degrees.
            V /= Length;
            Vector Normal = new Vector(-V.Y, V.X);
            // The head is 3.6 × the thickness long, at least 10, but never longer than the line
            // itself.
            double HeadLength = Math.Min(Math.Max(Thickness * 3.6, 10), Length);
            double HeadHalf = HeadLength * 0.55;
            Point Base = End - V * HeadLength;
            // Example: Start (0,0), End (100,0), Thickness 4 gives HeadLength 14.4, HeadHalf 7.92,
            // Base (85.6,0) and ShaftEnd (89.92,0). The shaft stops inside the triangle, so its
            // round cap (radius 2, reaching 91.92) stays under the head rather than poking past
            // the tip.
            ShaftEnd = End - V * (HeadLength * 0.7);
            StreamGeometry G = new StreamGeometry();
            using (StreamGeometryContext Ctx = G.Open())
            {
                // A closed, filled triangle with its tip at End and two base corners HeadHalf to
                // either side of the shaft.
                Ctx.BeginFigure(End, true, true);
                Ctx.LineTo(Base + Normal * HeadHalf, true, true);
                Ctx.LineTo(Base - Normal * HeadHalf, true, true);
            }
            G.Freeze();
            Head = G;
        }

        public override void Render(DrawingContext Dc, double PixelsPerDip)
        {
            GetArrowParts(out Point ShaftEnd, out Geometry Head);
            Dc.DrawLine(MakePen(Color, Thickness), Start, ShaftEnd);
            if (Head != null)
            {
                // The head is filled and also outlined with a thinner round-join pen, which
                // softens its three corners.
                Dc.DrawGeometry(MakeBrush(Color), MakePen(Color, Math.Max(1, Thickness / 3)), Head);
            }
        }

        public override Rect Bounds
        {
            get
            {
                Rect R = new Rect(Start, End);
                // For arrows the padding is 0.6 × the uncapped head length, which is more than the
                // head's half-width of 0.55 × head length. Plain lines only need half the stroke.
                double Pad = IsArrow ? Math.Max(Thickness * 3.6, 10) * 0.6 : Thickness / 2;
                R.Inflate(Pad, Pad);
                return R;
            }
        }

        public override bool HitTest(Point P, double Tolerance)
        {
            // The stroke test uses the whole Start–End line rather than the shortened shaft. The
            // head is then tested by its fill alone, with no tolerance.
            if (StrokeHit(new LineGeometry(Start, End), Thickness, P, Tolerance))
            {
                return true;
            }
            GetArrowParts(out Point _, out Geometry Head);
            return Head != null && Head.FillContains(P);
        }

        public override void Move(Vector Delta) { Start += Delta; End += Delta; }

        public override void ApplyLevel(int Level, EditorSizes Sizes) => Thickness = Sizes.Stroke(Level);
    }

    /// <summary>
    /// 手绘线。荧光笔是同一笔迹加粗并改画半透明颜色
    /// </summary>
    internal class PenAnnotation : Annotation
    {
        public bool IsHighlighter { get; set; }

        /// <summary>
        /// The setter is private; only Clone replaces the list, so that copies get their own
        /// points.
        /// </summary>
        public List<Point> Points { get; private set; } = new List<Point>();

        public double Thickness { get; set; }

        /// <summary>
        /// 渲染几何缓存:用首末点加计数判定是否要重建,
        /// 避免每次重画都从越画越长的踪迹重算一遍画笔几何
        /// </summary>
        private Geometry _geometry;
        private int _geometryCount;
        private Point _geometryFirst;
        private Point _geometryLast;

        //荧光笔颜色的不透明度
        private const byte HighlighterAlpha = 112;

        /// <summary>
        /// The highlighter keeps the RGB of Color but always uses alpha 112 of 255 (about 44%
        /// opacity), whatever alpha Color has.
        /// </summary>
        private Color DrawColor => IsHighlighter ? Color.FromArgb(HighlighterAlpha, Color.R, Color.G, Color.B) : Color;

        /// <summary>
        /// 点数少于 2 时调用方会单独画一个圆，这里只管折线
        /// </summary>
        private Geometry BuildGeometry()
        {
            int N = Points.Count;
            // The cache is keyed on count, first point and last point. Appending a point changes
            // the count and Move shifts both ends, so either forces a rebuild.
            if (_geometry != null && N > 0 && _geometryCount == N && _geometryFirst == Points[0] && _geometryLast == Points[N - 1])
            {
                return _geometry;
            }
            StreamGeometry G = new StreamGeometry();
            using (StreamGeometryContext Ctx = G.Open())
            {
                if (N > 0)
                {
                    // The figure is open and unfilled, so the trace is only stroked as a polyline.
                    Ctx.BeginFigure(Points[0], false, false);
                    if (N == 1)
                    {
                        // A single point becomes a zero-length segment, which the round caps of
                        // the stroke pen can show as a dot.
                        Ctx.LineTo(Points[0], true, true);
                    }
                    else
                    {
                        // GetRange copies every point after the first into a new list for
                        // PolyLineTo.
                        Ctx.PolyLineTo(Points.GetRange(1, N - 1), true, true);
                    }
                }
            }
            G.Freeze();
            // An empty geometry is returned but never cached, so the cache always belongs to a
            // trace with at least one point.
            if (N > 0)
            {
                _geometry = G;
                _geometryCount = N;
                _geometryFirst = Points[0];
                _geometryLast = Points[N - 1];
            }
            return G;
        }

        public override void Render(DrawingContext Dc, double PixelsPerDip)
        {
            if (Points.Count == 0)
            {
                return;
            }
            Brush Fill = MakeBrush(DrawColor);
            if (Points.Count == 1)
            {
                // A single point is drawn as a filled circle of diameter Thickness, the same
                // circle HitTest checks against.
                Dc.DrawEllipse(Fill, null, Points[0], Thickness / 2, Thickness / 2);
            }
            else
            {
                Dc.DrawGeometry(null, MakePen(DrawColor, Thickness), BuildGeometry());
            }
        }

        public override Rect Bounds
        {
            get
            {
                if (Points.Count == 0)
                {
                    return Rect.Empty;
                }
                // Makes four passes over all points on every call, so the cost grows with the
                // length of the trace.
                double Left = Points.Min(M => M.X), Top = Points.Min(M => M.Y);
                double Right = Points.Max(M => M.X), Bottom = Points.Max(M => M.Y);
                Rect R = new Rect(new Point(Left, Top), new Point(Right, Bottom));
                // Half the pen width reaches past the outermost points on every side.
                R.Inflate(Thickness / 2, Thickness / 2);
                return R;
            }
        }

        public override bool HitTest(Point P, double Tolerance)
        {
            if (Points.Count == 1)
            {
                //单点标注就是一个圆，按到圆心的距离判定
                return (P - Points[0]).Length <= Thickness / 2 + Tolerance;
            }
            // With no points, BuildGeometry returns an empty geometry, which contains no point.
            return StrokeHit(BuildGeometry(), Thickness, P, Tolerance);
        }

        public override void Move(Vector Delta)
        {
            for (int I = 0; I < Points.Count; I++)
            {
                Points[I] += Delta;
            }
        }

        /// <summary>
        /// The highlighter uses the wider presets 12/20/30 instead of the stroke presets 2/4/7.
        /// </summary>
        public override void ApplyLevel(int Level, EditorSizes Sizes) => Thickness = IsHighlighter ? Sizes.Highlighter(Level) : Sizes.Stroke(Level);

        public override Annotation Clone()
        {
            PenAnnotation Copy = (PenAnnotation)base.Clone();
            // A new list lets the copy be moved or extended without changing the original's trace.
            Copy.Points = new List<Point>(Points);
            return Copy;
        }
    }

    /// <summary>
    /// Position 是文字块左上角
    /// </summary>
    internal class TextAnnotation : Annotation
    {
        public string Text { get; set; } = "";

        public Point Position { get; set; }

        public double FontSize { get; set; }

        /// <summary>
        /// 按顺序取第一个可用的字体
        /// </summary>
        public static FontFamily Font { get; } = new FontFamily("Microsoft YaHei UI, Segoe UI, Arial");

        public static Typeface Typeface { get; } = new Typeface(Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        /// <summary>
        /// 按调用方给的像素密度排版文字
        /// </summary>
        private FormattedText Format(double PixelsPerDip)
        {
            // Null text is laid out as an empty string.
            return new FormattedText(Text ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Typeface, FontSize, MakeBrush(Color), PixelsPerDip);
        }

        public override void Render(DrawingContext Dc, double PixelsPerDip)
        {
            if (string.IsNullOrEmpty(Text))
            {
                return;
            }
            // Drawn with its top-left corner at Position.
            Dc.DrawText(Format(PixelsPerDip), Position);
        }

        //空文本也至少占半个字号的宽度
        public override Rect Bounds
        {
            get
            {
                // Measured at a pixel density of 1, so the bounds do not depend on the screen the
                // text is shown on.
                FormattedText F = Format(1);
                // Example: empty text at FontSize 22 still gets an 11-wide box one line high that
                // can be clicked.
                return new Rect(Position, new Size(Math.Max(F.WidthIncludingTrailingWhitespace, FontSize / 2), F.Height));
            }
        }

        public override bool HitTest(Point P, double Tolerance)
        {
            Rect R = Bounds;
            // The tolerance widens the box on all four sides.
            R.Inflate(Tolerance, Tolerance);
            return R.Contains(P);
        }

        public override void Move(Vector Delta) => Position += Delta;

        public override void ApplyLevel(int Level, EditorSizes Sizes) => FontSize = Sizes.FontSize(Level);
    }

    /// <summary>
    /// 序号标注，数字画在实心圆里
    /// </summary>
    internal class MarkerAnnotation : Annotation
    {
        /// <summary>
        /// The same font fallback list, in bold.
        /// </summary>
        private static readonly Typeface NumberFace = new Typeface(TextAnnotation.Font, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        public Point Center { get; set; }

        public int Number { get; set; }

        public double Radius { get; set; }

        public override void Render(DrawingContext Dc, double PixelsPerDip)
        {
            // A disk filled with Color and a white rim Radius / 8 wide but at least 1.5; radius 20
            // gives a 2.5 rim.
            Dc.DrawEllipse(MakeBrush(Color), MakePen(Colors.White, Math.Max(1.5, Radius / 8)), Center, Radius, Radius);

            // The invariant culture keeps the digits the same whatever the user's culture is.
            string Text = Number.ToString(CultureInfo.InvariantCulture);
            //两位数宽度更大，字号按位数减一些才塞得进圆里
            double TextSize = Radius * (Text.Length > 1 ? 1.0 : 1.2);
            //数字颜色跟着底色对比度走，深色底上用白字，浅色底上用深一点的灰
            Color TextColor = Color.R * 0.299 + Color.G * 0.587 + Color.B * 0.114 > 186
                ? Color.FromRgb(25, 25, 25)
                : Colors.White;
            // Radius 15 gives size 18 for one digit and 15 for two. The luma weights make yellow
            // (255,255,0) score about 226, above 186, so its digits are dark grey; pure red scores
            // about 76, so its digits are white.
            FormattedText F = new FormattedText(Text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, NumberFace, TextSize, MakeBrush(TextColor), PixelsPerDip);
            // Subtracting half the laid-out width and height centres the number on Center.
            Dc.DrawText(F, new Point(Center.X - F.Width / 2, Center.Y - F.Height / 2));
        }

        public override Rect Bounds => new Rect(Center.X - Radius, Center.Y - Radius, Radius * 2, Radius * 2);

        /// <summary>
        /// A circular hit area whose radius is extended by the tolerance.
        /// </summary>
        public override bool HitTest(Point P, double Tolerance) => (P - Center).Length <= Radius + Tolerance;

        public override void Move(Vector Delta) => Center += Delta;

        public override void ApplyLevel(int Level, EditorSizes Sizes) => Radius = Sizes.MarkerRadius(Level);
    }

    /// <summary>
    /// 按框选区域把底下的画面刷成马赛克
    /// </summary>
    internal class MosaicAnnotation : Annotation
    {
        /// <summary>
        /// Mosaics take their look from the frame, so Color is not used.
        /// </summary>
        public override bool SupportsColor => false;

        /// <summary>
        /// Must be set before Render, since PixelRect reads its Width and Height.
        /// </summary>
        public PixelSource Source { get; set; }

        public Rect Rect { get; set; }

        public int BlockSize { get; set; }

        //缓存上次的结果，区域和块大小不变时不重算
        private Int32Rect _cachedRect;
        private int _cachedBlock;
        private BitmapSource _cached;

        /// <summary>
        /// 把框选区换算成原始画面里的像素矩形，并裁到画面范围内
        /// </summary>
        private Int32Rect PixelRect
        {
            get
            {
                // Example: Rect (-5,10,50,20) on a 40×30 source gives Left 0, Top 10, Right
                // min(40,45) = 40 and Bottom min(30,30) = 30, so (0,10,40,20). A rect lying wholly
                // outside the frame yields Int32Rect.Empty.
                int Left = Math.Max(0, (int)Math.Round(Rect.Left));
                int Top = Math.Max(0, (int)Math.Round(Rect.Top));
                int Right = Math.Min(Source.Width, (int)Math.Round(Rect.Right));
                int Bottom = Math.Min(Source.Height, (int)Math.Round(Rect.Bottom));
                return Right > Left && Bottom > Top ? new Int32Rect(Left, Top, Right - Left, Bottom - Top) : Int32Rect.Empty;
            }
        }

        public override void Render(DrawingContext Dc, double PixelsPerDip)
        {
            Int32Rect SourceRect = PixelRect;
            if (SourceRect.IsEmpty)
            {
                return;
            }
            // Rebuilt only when the clamped pixel rect or the block size changes. A sub-pixel move
            // that rounds to the same rect reuses the bitmap.
            if (_cached == null || !SourceRect.Equals(_cachedRect) || _cachedBlock != BlockSize)
            {
                _cached = Source.Pixelate(SourceRect, BlockSize);
                _cachedRect = SourceRect;
                _cachedBlock = BlockSize;
            }
            //位图本身就是内容尺寸，按它原有的尺寸画回原来框选的位置即可
            Dc.DrawImage(_cached, new Rect(SourceRect.X, SourceRect.Y, SourceRect.Width, SourceRect.Height));
        }

        /// <summary>
        /// Returns the unclamped Rect, which can reach past the frame.
        /// </summary>
        public override Rect Bounds => Rect;

        /// <summary>
        /// Tolerance is ignored, so only points inside the box hit.
        /// </summary>
        public override bool HitTest(Point P, double Tolerance) => Rect.Contains(P);

        public override void Move(Vector Delta) => Rect = Rect.Offset(Rect, Delta);

        public override void ApplyLevel(int Level, EditorSizes Sizes) => BlockSize = Sizes.MosaicBlock(Level);
    }

    /// <summary>
    /// 把视频本帧的像素记下来，拖选时按框选出来这一块的马赛克
    /// </summary>
    internal class PixelSource
    {
        /// <summary>
        /// A tightly packed copy of the frame: 4 bytes per pixel in B, G, R, A order, with rows
        /// Width × 4 bytes apart.
        /// </summary>
        private readonly byte[] _pixels;
        private readonly int _stride;

        public int Width { get; }

        public int Height { get; }

        /// <summary>
        /// Expects a 32-bit BGRA bitmap, since every byte is later read as one of four channels in
        /// that order.
        /// </summary>
        public PixelSource(BitmapSource Bgra32)
        {
            Width = Bgra32.PixelWidth;
            Height = Bgra32.PixelHeight;
            _stride = Width * 4;
            _pixels = new byte[_stride * Height];
            Bgra32.CopyPixels(_pixels, _stride, 0);
        }

        /// <summary>
        /// R must lie inside the frame, which PixelRect ensures for mosaics. Block is raised to at
        /// least 2.
        /// </summary>
        public BitmapSource Pixelate(Int32Rect R, int Block)
        {
            Block = Math.Max(2, Block);
            int Stride = R.Width * 4;
            byte[] Output = new byte[Stride * R.Height];

            //按块取平均颜色——比取块的左上角那个像素糊得厉害但不会漏掉放在块中间的一行细字，刚好就是想遮掉的东西
            for (int By = 0; By < R.Height; By += Block)
            {
                // Edge blocks are cut short: a width of 10 with block 4 gives columns 4, 4 and 2
                // wide.
                int BlockH = Math.Min(Block, R.Height - By);
                for (int Bx = 0; Bx < R.Width; Bx += Block)
                {
                    int BlockW = Math.Min(Block, R.Width - Bx);
                    // Sums are kept in longs so large blocks cannot overflow.
                    long B = 0, G = 0, Red = 0, A = 0;
                    for (int Dy = 0; Dy < BlockH; Dy++)
                    {
                        // The offset into the full-frame buffer adds R's origin and steps rows by
                        // the frame's _stride.
                        int Row = (R.Y + By + Dy) * _stride + (R.X + Bx) * 4;
                        for (int Dx = 0; Dx < BlockW; Dx++)
                        {
                            int Offset = Row + Dx * 4;
                            B += _pixels[Offset];
                            G += _pixels[Offset + 1];
                            Red += _pixels[Offset + 2];
                            A += _pixels[Offset + 3];
                        }
                    }
                    int Count = BlockW * BlockH;
                    // Integer division truncates: two pixels of 10 and 11 average to 10.
                    byte AvgB = (byte)(B / Count), AvgG = (byte)(G / Count), AvgR = (byte)(Red / Count), AvgA = (byte)(A / Count);
                    for (int Dy = 0; Dy < BlockH; Dy++)
                    {
                        // The output buffer starts at R's corner, so its offsets leave out R.X and
                        // R.Y and step rows by R's own stride.
                        int Row = (By + Dy) * Stride + Bx * 4;
                        for (int Dx = 0; Dx < BlockW; Dx++)
                        {
                            int Offset = Row + Dx * 4;
                            Output[Offset] = AvgB;
                            Output[Offset + 1] = AvgG;
                            Output[Offset + 2] = AvgR;
                            Output[Offset + 3] = AvgA;
                        }
                    }
                }
            }
            // At 96 DPI one bitmap pixel is one DIP, which matches the rect Render draws it into.
            // The bitmap is frozen so Render can keep and reuse it.
            BitmapSource Result = BitmapSource.Create(R.Width, R.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, Output, Stride);
            Result.Freeze();
            return Result;
        }
    }
}
