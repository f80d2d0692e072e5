/*
 * Shows an exception in a window with its message and full text, plus a copy button that puts
 * system information and the exception on the clipboard. ShowError does nothing when there is no
 * application or shutdown has begun. Otherwise it marshals onto the UI dispatcher and asks a
 * static rate limiter before creating a window. The limiter counts windows currently open and the
 * times of recent shows, and each window's Closed handler frees its open slot.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Tao.CustomControl;
using EasyScreenRecorder.Models;

namespace EasyScreenRecorder.Views {
  /// <summary>
  /// Interaction logic for ErrorWindow.xaml
  /// </summary>
  public partial class ErrorWindow : AppWindow {
    private readonly string _details;

    // Error popups are capped so a repeating fault cannot pile windows up.
    private const int MaxOpenWindows = 3;
    /// <summary>
    /// At most this many shows are accepted within any RateWindow period of 10 seconds.
    /// </summary>
    private const int MaxPerRateWindow = 5;
    private static readonly System.TimeSpan RateWindow = System.TimeSpan.FromSeconds(10);
    /// <summary>
    /// Times of accepted shows, oldest first. These static fields are only touched on the UI
    /// thread.
    /// </summary>
    private static readonly Queue<System.DateTime> RecentShows = new Queue<System.DateTime>();
    private static int _openCount;

    public ErrorWindow(System.Exception Exception, string Message = null) {
      InitializeComponent();
      // A blank message falls back to the exception's own message.
      TxtMessage.Text = string.IsNullOrWhiteSpace(Message) ? Exception?.Message : Message;
      var Builder = new StringBuilder();
      try {
        Builder.AppendLine(EasyScreenRecorder.Models.SystemInfo.GetInfo());
      }
      catch {
        // gathering system info must never mask the original error
      }
      Builder.AppendLine();
      // The copied details add system information, while the text box shows only the exception.
      Builder.Append(Exception);
      _details = Builder.ToString();
      TxtDetails.Text = Exception?.ToString();
    }

    /// <summary>Rate limit: at most <see cref="MaxOpenWindows"/> windows open
    /// at once and <see cref="MaxPerRateWindow"/> new ones per rate window.</summary>
    private static bool CanShowAnother() {
      if (_openCount >= MaxOpenWindows)
        return false;
      var Now = System.DateTime.UtcNow;
      // Drops times older than the window. With shows at 0, 2, 4, 6 and 8 s, a request at 9 s is
      // refused, but at 10.5 s the 0 s entry expires and the request is allowed.
      while (RecentShows.Count > 0 && Now - RecentShows.Peek() > RateWindow)
        RecentShows.Dequeue();
      if (RecentShows.Count >= MaxPerRateWindow)
        return false;
      // Only accepted shows are recorded, so refused ones do not extend the limit.
      RecentShows.Enqueue(Now);
      return true;
    }

    public static void ShowError(System.Exception Exception, string Message = null, bool Blocking = false) {
      Application App = Application.Current;
      if (App == null || App.Dispatcher.HasShutdownStarted || EasyScreenRecorder.App.IsShuttingDown)
        return;
      // Invoke blocks the caller until the delegate finishes, so with Blocking the caller waits
      // until the dialog closes.
      App.Dispatcher.Invoke(delegate () {
        if (!CanShowAnother()) {
          System.Diagnostics.Trace.TraceWarning($"ErrorWindow suppressed: {Exception}");
          return;
        }
        ErrorWindow Window = new ErrorWindow(Exception, Message);
        _openCount++;
        // Closing a window frees its slot in the open-window limit.
        Window.Closed += (S, _) => _openCount--;
        if (Blocking)
          Window.ShowDialog();
        else
          Window.ShowAndFocus();
      });
    }

    private void Copy_Click(object Sender, RoutedEventArgs E) {
      _details.WriteToClipboard();
    }

    private void Close_Click(object Sender, RoutedEventArgs E) {
      Close();
    }
  }
}
