using System.ComponentModel;
using System.Windows.Input;

namespace EasyScreenRecorder.Models
{
    /// <summary>An entry of the Recent list. RemoveCommand raises RemoveRequested; the list that holds the item removes it.</summary>
    public interface IRecentItem : IRemoveRequester, INotifyPropertyChanged
    {
        ICommand ClickCommand { get; }

        ICommand RemoveCommand { get; }
    }
}
