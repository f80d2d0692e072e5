/*
 * A balloon that shows one INotification and removes itself by raising RemoveRequested. That
 * happens when the notification asks for removal, when the close button or text is clicked, or
 * after play or trim. A FileSaveNotification also gets a row of quick actions: play or view, trim,
 * copy and show in folder. These work only once the notification is finished. An image save
 * switches play to a view label and icon and hides trim.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EasyScreenRecorder.Models;

namespace EasyScreenRecorder
{
    /// <summary>
    /// Interaction logic for NotificationBalloon.xaml
    /// </summary>
    public partial class NotificationBalloon : UserControl, IRemoveRequester
    {
        /// <summary>
        /// Restores the copy button after its "copied" feedback. It is kept in a field so a
        /// repeated click can stop the earlier timer.
        /// </summary>
        private DispatcherTimer _copiedTimer;

        public NotificationBalloon(INotification Notification)
        {
            this.Notification = Notification;
            Notification.RemoveRequested += this.OnClose;
            InitializeComponent();
            SetupQuickActions();
        }

        /// <summary>
        /// 「录制完成」通知自带快捷操作：预览 / 剪辑 / 复制文件 / 打开所在目录。其它通知不显示快捷行。
        /// 预览 / 剪辑复用主窗口既有播放与剪辑通路（IMainWindow.PlayMedia / TrimMedia）。
        /// </summary>
        private void SetupQuickActions()
        {
            if (!(Notification is FileSaveNotification Save)) return;
            QuickActions.Visibility = Visibility.Visible;
            if (Save.FileType == RecentFileType.Image)
            {
                PlayText.Text = Tr.Get("QuickView");
                if (this.TryFindResource("Icon.Eye") is System.Windows.Media.Geometry Eye)
                    PlayIcon.Data = Eye;
                TrimButton.Visibility = Visibility.Collapsed;
            }
        }

        private void OnClose()
        {
            // RemoveRequested may come in on another thread. In that case OnClose posts itself to
            // the dispatcher, so listeners always run on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(OnClose));
                return;
            }
            RemoveRequested?.Invoke();
        }

        public event Action RemoveRequested;

        public INotification Notification { get; }

        private void CloseButton_Click(object Sender, RoutedEventArgs E)
        {
            OnClose();
        }

        private void Text_MouseUp(object Sender, System.Windows.Input.MouseButtonEventArgs E)
        {
            // RaiseClick runs before the balloon closes, so the notification handles the click
            // first.
            Notification.RaiseClick();
            OnClose();
        }

        private string QuickFilePath => (Notification as FileSaveNotification)?.FileName;

        private void PlayButton_Click(object Sender, RoutedEventArgs E)
        {
            // The save must be finished and EnsureExists must return true. Otherwise the click
            // does nothing and the balloon stays open.
            if (!(Notification is FileSaveNotification Save) || !Save.Finished) return;
            if (!QuickFileActions.EnsureExists(Save.FileName)) return;
            IMainWindow MainWindow = ServiceProvider.Get<IMainWindow>();
            if (Save.FileType == RecentFileType.Image)
                MainWindow.ViewImage(Save.FileName);
            else
                MainWindow.PlayMedia(Save.FileName);
            OnClose();
        }

        private void TrimButton_Click(object Sender, RoutedEventArgs E)
        {
            if (!(Notification is FileSaveNotification Save) || !Save.Finished) return;
            if (!QuickFileActions.EnsureExists(Save.FileName)) return;
            ServiceProvider.Get<IMainWindow>().TrimMedia(Save.FileName);
            OnClose();
        }

        private void CopyFileButton_Click(object Sender, RoutedEventArgs E)
        {
            // Copy and folder check only Finished on the notification. They get the path from
            // QuickFilePath, which is null for a notification that isn't a file save.
            if (!Notification.Finished) return;
            if (!QuickFileActions.CopyFile(QuickFilePath)) return;
            CopyText.Text = Tr.Get("QuickCopied");
            if (this.TryFindResource("Icon.Check") is System.Windows.Media.Geometry Check)
                CopyIcon.Data = Check;
            // 录制保存后自动弹出这条气泡，用户多半已移开鼠标 —— 复制动作得有可见反馈。
            _copiedTimer?.Stop();
            // After 1.5 seconds, the tick stops the timer and puts back the QuickCopyFile text and
            // the copy icon.
            _copiedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            _copiedTimer.Tick += (S, Args) =>
            {
                _copiedTimer.Stop();
                CopyText.Text = Tr.Get("QuickCopyFile");
                if (this.TryFindResource("Icon.Copy") is System.Windows.Media.Geometry Copy)
                    CopyIcon.Data = Copy;
            };
            _copiedTimer.Start();
        }

        private void FolderButton_Click(object Sender, RoutedEventArgs E)
        {
            if (!Notification.Finished) return;
            QuickFileActions.ShowInFolder(QuickFilePath);
        }
    }
}
