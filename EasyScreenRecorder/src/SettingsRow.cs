/*
 * A lookless content control that hosts any content and exposes Title, Description and IsLast as
 * dependency properties. The static constructor points it at a default style keyed to its own
 * type, and that style's template decides how these values appear.
 */
using System.Windows;
using System.Windows.Controls;

namespace EasyScreenRecorder
{
    /// <summary>A single settings row: title + description on the left, any control on the right, with a divider at the bottom.</summary>
    public class SettingsRow : ContentControl
    {
        static SettingsRow()
        {
            // Without this override the control would use ContentControl's default style and show
            // none of its own template.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SettingsRow), new FrameworkPropertyMetadata(typeof(SettingsRow)));
        }

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(SettingsRow));

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register(nameof(Description), typeof(string), typeof(SettingsRow));

        /// <summary>
        /// This is registered with no metadata, so the strings default to null and IsLast to false.
        /// No change callback runs, so any visual effect depends on the template reading these
        /// values.
        /// </summary>
        public static readonly DependencyProperty IsLastProperty =
            DependencyProperty.Register(nameof(IsLast), typeof(bool), typeof(SettingsRow));

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public string Description { get => (string)GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
        public bool IsLast { get => (bool)GetValue(IsLastProperty); set => SetValue(IsLastProperty, value); }
    }
}
