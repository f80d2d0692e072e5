using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Tao.CustomControl
{
    /// <summary>
    /// A number box with up and down buttons (and the arrow keys). An empty box is a null Value.
    /// InputKind Numbers takes whole numbers only; Decimal takes fractions too.
    /// </summary>
    public class NumericUpDown : UserControl
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double?), typeof(NumericUpDown),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(0.0));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MaxValue));

        public static readonly DependencyProperty InputKindProperty =
            DependencyProperty.Register(nameof(InputKind), typeof(NumericInput), typeof(NumericUpDown), new PropertyMetadata(NumericInput.Numbers));

        public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public NumericInput InputKind { get => (NumericInput)GetValue(InputKindProperty); set => SetValue(InputKindProperty, value); }

        public event EventHandler ValueChanged;

        private readonly TextBox _text = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };

        public NumericUpDown()
        {
            // The buttons never take focus, so the text box keeps it while the user clicks them.
            var up = new RepeatButton { Content = "▴", Padding = new Thickness(4, 0, 4, 0), Focusable = false };
            var down = new RepeatButton { Content = "▾", Padding = new Thickness(4, 0, 4, 0), Focusable = false };
            up.Click += (S, E) => Step(1);
            down.Click += (S, E) => Step(-1);
            var buttons = new UniformGrid { Rows = 2, Columns = 1 };
            buttons.Children.Add(up);
            buttons.Children.Add(down);
            DockPanel.SetDock(buttons, Dock.Right);
            var panel = new DockPanel();
            panel.Children.Add(buttons);
            panel.Children.Add(_text);
            Content = panel;

            _text.PreviewTextInput += (S, E) => E.Handled = !E.Text.All(IsAllowed);
            _text.LostFocus += (S, E) => Commit();
            _text.PreviewKeyDown += (S, E) =>
            {
                if (E.Key == Key.Up) Step(1);
                else if (E.Key == Key.Down) Step(-1);
                else if (E.Key == Key.Enter) Commit();
                else return;
                E.Handled = true;
            };
        }

        /// <summary>
        /// '-' is allowed only when Minimum is below zero, and at any position; Commit rejects a
        /// misplaced one, so "1-2" brings back the previous value.
        /// </summary>
        private bool IsAllowed(char C) =>
            char.IsDigit(C) || (C == '-' && Minimum < 0)
            || (InputKind == NumericInput.Decimal && CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator.Contains(C));

        private void Step(int Delta)
        {
            // Commit first so the step applies to what was just typed: with 7 typed and Value 3,
            // Up gives 8.
            Commit();
            // An empty box steps from 0. With the default Minimum of 0, Down from empty gives -1,
            // which is coerced to 0.
            Value = (Value ?? 0) + Delta;
        }

        /// <summary>Takes the typed text as the value; text that is no number is replaced by the value.</summary>
        private void Commit()
        {
            if (string.IsNullOrWhiteSpace(_text.Text))
                Value = null;
            else if (double.TryParse(_text.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double typed))
                Value = typed;
            // The text is rewritten even when Value stays the same, since OnValueChanged does not
            // fire then and unparsable text would stay in the box.
            ShowValue();
        }

        private void ShowValue() => _text.Text = Value?.ToString(CultureInfo.CurrentCulture) ?? "";

        private static object CoerceValue(DependencyObject D, object Base)
        {
            var box = (NumericUpDown)D;
            // Null, an empty box, passes through unclamped.
            if (Base is not double value) return null;
            value = Math.Max(box.Minimum, Math.Min(box.Maximum, value));
            // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4. With Maximum 10,
            // 12.6 gives 10.
            return box.InputKind == NumericInput.Numbers ? Math.Round(value) : value;
        }

        private static void OnValueChanged(DependencyObject D, DependencyPropertyChangedEventArgs E)
        {
            var box = (NumericUpDown)D;
            // Keeps the text in step with values set from bindings or code.
            box.ShowValue();
            box.ValueChanged?.Invoke(box, EventArgs.Empty);
        }
    }
}
