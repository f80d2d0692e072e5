using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using Hardcodet.Wpf.TaskbarNotification;

namespace EasyScreenRecorder.Models
{
    /// <summary>Shows notifications as balloons over the tray icon, when Tray.ShowNotifications is set.</summary>
    public class SystemTray : ISystemTray
    {
        private const int BalloonTimeout = 8000;

        private readonly Settings _settings;

        public SystemTray(Settings Settings)
        {
            _settings = Settings;
        }

        private static TaskbarIcon TrayIcon => ServiceProvider.Get<Func<TaskbarIcon>>()();

        public void ShowNotification(INotification Notification)
        {
            if (!_settings.Tray.ShowNotifications)
                return;
            OnUI(() =>
            {
                var icon = TrayIcon;
                if (icon == null)
                    return;
                var balloon = new NotificationBalloon(Notification);
                // Closes the balloon only while it is the one shown.
                balloon.RemoveRequested += () =>
                {
                    if (icon.CustomBalloon?.Child == balloon)
                        icon.CloseBalloon();
                };
                icon.ShowCustomBalloon(balloon, PopupAnimation.Slide, BalloonTimeout);
            });
        }

        public void HideNotification() => OnUI(() => TrayIcon?.CloseBalloon());

        private static void OnUI(Action Action) => Application.Current?.Dispatcher.Invoke(Action);
    }
}
