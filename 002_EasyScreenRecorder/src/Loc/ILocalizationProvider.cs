using System;
using System.ComponentModel;
using System.Globalization;

namespace EasyScreenRecorder.Loc
{
    /// <summary>The language texts as view models take them; LanguageManager.Instance provides them.</summary>
    public interface ILocalizationProvider : INotifyPropertyChanged
    {
        string this[string Key] { get; }

        CultureInfo CurrentCulture { get; set; }

        event Action<CultureInfo> LanguageChanged;
    }
}
