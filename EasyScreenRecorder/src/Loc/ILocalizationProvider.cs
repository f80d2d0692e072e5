using System.ComponentModel;

namespace EasyScreenRecorder.Loc
{
    /// <summary>The language texts as view models take them; LanguageManager.Instance provides them.</summary>
    public interface ILocalizationProvider : INotifyPropertyChanged
    {
    }
}
