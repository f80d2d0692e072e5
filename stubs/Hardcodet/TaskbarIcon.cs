// Stands in for Hardcodet.Wpf.TaskbarNotification.TaskbarIcon (package Hardcodet.NotifyIcon.Wpf, not served here).
// It hands on to H.NotifyIcon.TaskbarIcon, which offers the same members (TrayLeftMouseUp, ContextMenu, IconSource,
// ToolTipText, ShowCustomBalloon, CloseBalloon, Dispose); the XAML namespace of the original package maps to it.
using System;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public TaskbarIcon()
        {
            // The original shows the icon when it is constructed; H.NotifyIcon waits for Loaded, which an icon
            // kept outside any window never gets. Efficiency mode stays off: the program keeps working from the tray.
            try
            {
                ForceCreate(false);
            }
            catch (InvalidOperationException)
            {
                // No taskbar yet (early at logon): H.NotifyIcon adds the icon once the taskbar is created.
            }
        }
    }
}
