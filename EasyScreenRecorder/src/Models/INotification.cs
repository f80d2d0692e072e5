namespace EasyScreenRecorder.Models
{
    /// <summary>A notice shown in a balloon over the tray icon.</summary>
    public interface INotification : IRemoveRequester
    {
        /// <summary>False while the work it tells of is still running.</summary>
        bool Finished { get; }

        void RaiseClick();
    }

    public interface ISystemTray
    {
        void ShowNotification(INotification Notification);

        void HideNotification();
    }
}
