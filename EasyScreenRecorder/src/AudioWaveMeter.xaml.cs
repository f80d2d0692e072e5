/*
 * Shows recent mic input levels as five bars, newest on the right. Push shifts the fixed five-slot
 * history one step left, appends the new level clamped to 0..1 and asks for a repaint. Reset
 * zeroes every slot. OnRender then draws each slot as a vertically centered rounded bar in the
 * Foreground brush, with its height set by the level and a per-position factor, and dims it when
 * the level is near silence.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace EasyScreenRecorder
{
    /// <summary>5-bar mini level meter showing recent mic input level.</summary>
    public class AudioWaveMeter : FrameworkElement
    {
        const int Bars = 5;
        const double Gap = 2.0, MinBar = 3.0;
        public double BarWidth { get; set; } = 3.0;
        const double SilentLevel = 0.04; // below this, bars are dimmed (no input)

        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(AudioWaveMeter),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));
        public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

        readonly double[] _history = new double[Bars];

        public void Push(double Value)
        {
            // The oldest sample at index 0 is dropped. The new value is clamped, so 1.4 becomes 1
            // and -0.2 becomes 0.
            Array.Copy(_history, 1, _history, 0, Bars - 1);
            _history[Bars - 1] = Math.Max(0, Math.Min(1, Value));
            InvalidateVisual();
        }
        public void Reset()
        {
            Array.Clear(_history, 0, Bars);
            InvalidateVisual();
        }

        /// <summary>
        /// The width holds five bars and four gaps, so with BarWidth 3 it is (3+2)*5-2 = 23. The
        /// height is always 16, whatever space is offered.
        /// </summary>
        protected override Size MeasureOverride(Size AvailableSize) => new Size((BarWidth + Gap) * Bars - Gap, 16);

        protected override void OnRender(DrawingContext Dc)
        {
            double h = ActualHeight;
            Brush fg = Foreground;
            for (int i = 0; i < Bars; i++)
            {
                double v = _history[i];
                // slight per-bar height variance (tall in middle) for a richer look
                double varFactor = 0.7 + 0.3 * Math.Sin(Math.PI * (i + 0.5) / Bars);
                // MinBar keeps a 3-unit stub visible even at level 0. The bar is then centered
                // vertically.
                double barH = Math.Max(MinBar, h * v * varFactor);
                double x = i * (BarWidth + Gap);
                double y = (h - barH) / 2;
                // Each PushOpacity is matched by the Pop below, so the dimming never carries over
                // to the next bar.
                Dc.PushOpacity(v < SilentLevel ? 0.35 : 1.0);
                Dc.DrawRoundedRectangle(fg, null, new Rect(x, y, BarWidth, barH), 1.5, 1.5);
                Dc.Pop();
            }
        }
    }
}
