using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace EasyScreenRecorder.Loc
{
    /// <summary>
    /// The texts of the current language. Each language is a table embedded as Loc.{culture}.txt,
    /// one "key=text" a line ("\n" for a line break, "#" starts a comment). A key that neither the
    /// current table nor the English one has is returned as it is.
    /// </summary>
    public class LanguageManager : ILocalizationProvider
    {
        private const string Prefix = "Loc.", Suffix = ".txt", English = "en";

        public static LanguageManager Instance { get; } = new LanguageManager();

        private readonly Dictionary<string, string> _english;
        private Dictionary<string, string> _table;
        private CultureInfo _culture;

        private LanguageManager()
        {
            AvailableCultures = typeof(LanguageManager).Assembly.GetManifestResourceNames()
                .Where(N => N.StartsWith(Prefix) && N.EndsWith(Suffix))
                .Select(N => CultureInfo.GetCultureInfo(N.Substring(Prefix.Length, N.Length - Prefix.Length - Suffix.Length)))
                .ToArray();
            _english = Load(English) ?? new Dictionary<string, string>();
            var ui = CultureInfo.CurrentUICulture;
            _culture = AvailableCultures.FirstOrDefault(C => C.Name == ui.Name)
                ?? AvailableCultures.FirstOrDefault(C => C.Name == ui.TwoLetterISOLanguageName)
                ?? CultureInfo.GetCultureInfo(English);
            _table = Load(_culture.Name) ?? _english;
        }

        public event Action<CultureInfo> LanguageChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public IEnumerable<CultureInfo> AvailableCultures { get; }

        public CultureInfo CurrentCulture
        {
            get { return _culture; }
            set
            {
                if (value == null || value.Equals(_culture))
                    return;
                _table = Load(value.Name) ?? Load(value.TwoLetterISOLanguageName) ?? _english;
                _culture = value;
                LanguageChanged?.Invoke(value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentCulture)));
                // "Item[]" refreshes every binding on the indexer (TrExtension).
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            }
        }

        public string this[string Key]
        {
            get
            {
                if (Key == null)
                    return null;
                string text;
                return _table.TryGetValue(Key, out text) || _english.TryGetValue(Key, out text) ? text : Key;
            }
        }

        private static Dictionary<string, string> Load(string Culture)
        {
            using (var stream = typeof(LanguageManager).Assembly.GetManifestResourceStream(Prefix + Culture + Suffix))
            {
                if (stream == null)
                    return null;
                var table = new Dictionary<string, string>();
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int at = line.IndexOf('=');
                        if (at > 0 && !line.StartsWith("#"))
                            table[line.Substring(0, at).Trim()] = line.Substring(at + 1).Replace("\\n", "\n");
                    }
                }
                return table;
            }
        }
    }
}
