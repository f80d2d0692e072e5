/*
 * Edits the recording schedule held in the shared Settings object. The constructor loads the saved
 * values, or a default start at the next whole hour, into the inputs. Every change to an input
 * rebuilds the summary text. Ok_Click writes the picked time, duration and repeat flag back, marks
 * the schedule enabled and saves. CancelSchedule_Click calls RecordingScheduler.Cancel and saves.
 * Both handlers then close the window.
 */
using System;
using System.Windows;

namespace EasyScreenRecorder.Views
{
  /// <summary>
  /// 녹화 예약 창
  /// </summary>
  public partial class ScheduleWindow
  {
    /// <summary>
    /// Same object that Settings holds, so the changes made in Ok_Click are written out by Save.
    /// </summary>
    private readonly ScheduleSettings _schedule;

    private ScheduleWindow()
    {
      InitializeComponent();

      _schedule = ServiceProvider.Get<Settings>().Schedule;

      // A disabled schedule ignores its stored StartAt and proposes the next whole hour instead.
      DateTime start = _schedule.Enabled ? _schedule.StartAt : NextWholeHour();
      HourBox.Value = start.Hour;
      MinuteBox.Value = start.Minute;
      DurationBox.Value = _schedule.StopAfterMinutes;
      RepeatSwitch.IsChecked = _schedule.RepeatDaily;
      // The cancel button appears only when a schedule is already enabled.
      BtnCancelSchedule.Visibility = _schedule.Enabled ? Visibility.Visible : Visibility.Collapsed;

      HourBox.ValueChanged += delegate { UpdateSummary(); };
      MinuteBox.ValueChanged += delegate { UpdateSummary(); };
      DurationBox.ValueChanged += delegate { UpdateSummary(); };
      RepeatSwitch.Checked += delegate { UpdateSummary(); };
      RepeatSwitch.Unchecked += delegate { UpdateSummary(); };

      UpdateSummary();
    }

    private static DateTime NextWholeHour()
    {
      DateTime now = DateTime.Now;
      // At 14:37 this gives today at 15:00; at 23:20, AddHours(24) rolls over to tomorrow at
      // 00:00.
      return now.Date.AddHours(now.Hour + 1);
    }

    /// <summary>
    /// 선택한 시각을 오늘(이미 지났으면 내일) 일시로 변환
    /// </summary>
    private DateTime PickedStart()
    {
      // An empty box reads as 0.
      int hour = (int)HourBox.Value.GetValueOrDefault();
      int minute = (int)MinuteBox.Value.GetValueOrDefault();

      DateTime start = DateTime.Today.AddHours(hour).AddMinutes(minute);
      // A time equal to or earlier than now moves to tomorrow, e.g. 09:00 picked at 10:00 gives
      // tomorrow at 09:00.
      if (start <= DateTime.Now)
        start = start.AddDays(1);

      return start;
    }

    private void UpdateSummary()
    {
      DateTime start = PickedStart();
      string day = (start.Date == DateTime.Today) ? Tr.Get("Today") : Tr.Get("Tomorrow");

      int duration = (int)DurationBox.Value.GetValueOrDefault();
      string text = Tr.Format("ScheduleStatus", day, start.ToString("HH:mm"));
      // A duration of 0 means the recording has no automatic stop.
      text += (duration > 0) ? Tr.Format("ScheduleDuration", duration) : Tr.Get("ScheduleManualStop");
      if (RepeatSwitch.IsChecked == true)
        text += Tr.Get("ScheduleDaily");

      TxtSummary.Text = text + "\n" + Tr.Get("ScheduleKeepRunning");
    }

    public static void ShowDialogFor()
    {
      new ScheduleWindow().ShowDialog();
    }

    private void Ok_Click(object Sender, RoutedEventArgs E)
    {
      // Recomputed at click time, so a start time that passed while the dialog was open rolls over
      // to tomorrow.
      _schedule.StartAt = PickedStart();
      _schedule.StopAfterMinutes = (int)DurationBox.Value.GetValueOrDefault();
      _schedule.RepeatDaily = RepeatSwitch.IsChecked == true;
      _schedule.Enabled = true;

      ServiceProvider.Get<Settings>().Save();
      Close();
    }

    private void CancelSchedule_Click(object Sender, RoutedEventArgs E)
    {
      ServiceProvider.Get<RecordingScheduler>().Cancel();
      ServiceProvider.Get<Settings>().Save();
      Close();
    }

    private void Close_Click(object Sender, RoutedEventArgs E)
    {
      Close();
    }
  }
}
