/*
 * Renders the stroke currently being drawn, splitting it into DrawingVisual chunks under one
 * ContainerVisual so each new point redraws only the latest chunk. Begin starts a stroke and
 * clears any earlier one, Add appends points while a stroke is active, and End returns all points
 * as a StylusPointCollection and empties the layer. Points and per-point widths are kept in
 * parallel lists with matching indices. The drawing itself is delegated to PenStyleRenderer.Draw
 * with a range of point indices.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace EasyScreenRecorder.Views.Overlays
{
    /// <summary>
    /// 正在书写的墨迹层 —— 已经完成的线条被烤进一张快照，书写中的线条只渲染自己
    /// 这 16 段增量的那一段；每满一个分段就把它按段烤进快照并新开一段
    /// </summary>
    public class LiveStrokeLayer : FrameworkElement
    {
        private const int ChunkSegments = 16;

        //这一笔的视觉表现，开笔时确定
        private PenStyle _style;
        private Color _color;
        private double _size;

        private readonly ContainerVisual _root = new ContainerVisual();

        //目前正在增量渲染的那一段，之前的分段已经烤进底下的多张静止快照
        private DrawingVisual _chunk;
        private int _chunkStart;

        //这一笔走过的每一个点、每一段的粗细
        private readonly List<Point> _points = new List<Point>(512);
        private readonly List<float> _widths = new List<float>(512);

        public LiveStrokeLayer()
        {
            // Not hit-testable, so mouse and stylus input reach the elements beneath.
            IsHitTestVisible = false;
            // Registering _root as a visual child, together with the two overrides below, is what
            // lets WPF render it.
            AddVisualChild(_root);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int Index) => _root;

        public bool IsActive { get; private set; }

        public PenStyle CurrentStyle => _style;

        /// <summary>
        /// 已走过的点数
        /// </summary>
        public int Count => _points.Count;

        /// <summary>
        /// Only valid while Count &gt; 0; with no points the list index throws.
        /// </summary>
        public Point LastPoint => _points[_points.Count - 1];

        public void Begin(PenStyle Style, Color Color, double Size, Point Start, float Width)
        {
            // Reset first drops any chunks left from a previous stroke.
            Reset();
            _style = Style;
            _color = Color;
            _size = Size;
            //马克笔是分段整体画在一张透明层上再整体做不透明度，开笔时就定下
            _root.Opacity = Style == PenStyle.Marker ? PenStyleRenderer.MarkerOpacity : 1;
            _points.Add(Start);
            _widths.Add(Width);
            IsActive = true;
            NewChunk(0);
            RedrawChunk(First: true);
        }

        /// <summary>
        /// 新增一个点并只把末尾分段刷新;每 16 段把增量那段烤进静态快照,
        /// 让渲染节点随分段数增长而不是随笔画总长度增长
        /// </summary>
        public void Add(Point Point, float Width)
        {
            // Points added before Begin or after End are dropped.
            if (!IsActive)
            {
                return;
            }
            _points.Add(Point);
            _widths.Add(Width);
            // Example: with _chunkStart 0, adding the 18th point gives 18 − 2 − 0 = 16. Points
            // 0..16 are rendered into the current chunk one last time, and a new chunk starts at
            // point 16, so consecutive chunks share their joining point.
            if (_points.Count - 2 - _chunkStart >= ChunkSegments)
            {
                using (DrawingContext Dc = _chunk.RenderOpen())
                {
                    PenStyleRenderer.Draw(Dc, _style, _color, _size, _points, _widths, _chunkStart, _chunkStart + ChunkSegments, true);
                }
                NewChunk(_chunkStart + ChunkSegments);
            }
            RedrawChunk(First: false);
        }

        /// <summary>
        /// 结束书写,返回这一笔记录下来的全部采样点,供成交后生成最终标注
        /// </summary>
        public StylusPointCollection End()
        {
            StylusPointCollection Points = new StylusPointCollection(_points.Count);
            for (int I = 0; I < _points.Count; I++)
            {
                // Each width becomes the pressure factor and is clamped to 0..1, the only range
                // StylusPoint accepts.
                Points.Add(new StylusPoint(_points[I].X, _points[I].Y, Math.Max(0, Math.Min(1, _widths[I]))));
            }
            // Reset runs after the copy, leaving the layer empty and inactive while the caller
            // keeps the returned collection.
            Reset();
            return Points;
        }

        private void Reset()
        {
            IsActive = false;
            // Clearing the children drops every chunk visual of the stroke.
            _root.Children.Clear();
            _chunk = null;
            _chunkStart = 0;
            _points.Clear();
            _widths.Clear();
        }

        /// <summary>
        /// 从 Start 号点开始另起一个 DrawingVisual；之前的分段不再动
        /// </summary>
        private void NewChunk(int Start)
        {
            _chunkStart = Start;
            _chunk = new DrawingVisual();
            // Appended last, so the newest chunk is drawn on top.
            _root.Children.Add(_chunk);
        }

        /// <summary>
        /// 只重画当前这一段
        /// </summary>
        private void RedrawChunk(bool First)
        {
            using (DrawingContext Dc = _chunk.RenderOpen())
            {
                // Draws from the chunk's first point through the latest point, and RenderOpen
                // replaces whatever the chunk held before.
                PenStyleRenderer.Draw(Dc, _style, _color, _size, _points, _widths, _chunkStart, _points.Count - 1, true);
            }
        }
    }
}
