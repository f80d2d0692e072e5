/*
 * A drawing surface whose OnRender calls the Draw callback, if one is set, to paint its content.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace EasyScreenRecorder.Views.Editor
{
    /// <summary>
    /// 按回调绘制内容的画布层
    /// </summary>
    internal class RenderLayer : FrameworkElement
    {
        public Action<DrawingContext> Draw { get; set; }

        protected override void OnRender(DrawingContext Dc)
        {
            Draw?.Invoke(Dc);
        }
    }
}
