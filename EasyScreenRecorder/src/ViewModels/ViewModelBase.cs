using EasyScreenRecorder.Loc;

namespace EasyScreenRecorder.ViewModels
{
    /// <summary>Base of the view models that views bind to the settings and the texts through.</summary>
    public abstract class ViewModelBase : NotifyPropertyChanged
    {
        protected ViewModelBase(Settings Settings, ILocalizationProvider Loc)
        {
            this.Settings = Settings;
            this.Loc = Loc;
        }

        public Settings Settings { get; }

        public ILocalizationProvider Loc { get; }
    }
}
