/*
 * Lets XAML show a translated text as a one-way binding to the LanguageManager indexer, so the
 * displayed text can follow the changes the manager reports for it.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace EasyScreenRecorder
{
    [MarkupExtensionReturnType(typeof(object))]
    public class TrExtension : MarkupExtension
    {
        public TrExtension() {
        }

        public TrExtension(string Key)
        {
            this.Key = Key;
        }

        [ConstructorArgument("Key")]
        public string Key { get; set; }

        public string StringFormat { get; set; }

        public override object ProvideValue(IServiceProvider ServiceProvider)
        {
            // The path "[Key]" targets the indexer; for example, the key Ok gives the path "[Ok]".
            var binding = new Binding($"[{Key}]")
            {
                Source = EasyScreenRecorder.Loc.LanguageManager.Instance,
                Mode = BindingMode.OneWay,
            };
            // An empty or null format is left unset, so the raw translated text is shown.
            if (!string.IsNullOrEmpty(StringFormat))
                binding.StringFormat = StringFormat;
            return binding.ProvideValue(ServiceProvider);
        }
    }
}
