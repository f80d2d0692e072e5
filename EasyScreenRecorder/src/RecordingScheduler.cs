using System;
using System.Threading;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.ViewModels;

namespace EasyScreenRecorder
{
    /// <summary>
    /// Starts a recording at Settings.Schedule.StartAt and stops it after StopAfterMinutes (0: it
    /// is stopped by hand). A daily schedule then moves on to the next day; a one-time schedule
    /// turns itself off. The settings are saved after each change.
    /// </summary>
    public class RecordingScheduler
    {
        private readonly Settings _settings;
        private readonly RecordingViewModel _recording;
        private readonly Timer _startTimer;
        private readonly Timer _stopTimer;
        private bool _started;

        public RecordingScheduler(Settings Settings, RecordingViewModel Recording)
        {
            _settings = Settings;
            _recording = Recording;
            _startTimer = new Timer(M => OnStartTime());
            _stopTimer = new Timer(M => OnStopTime());
        }

        private ScheduleSettings Schedule => _settings.Schedule;

        /// <summary>Follows the schedule from now on, also when it is changed.</summary>
        public void Start()
        {
            if (_started)
                return;
            _started = true;
            Schedule.PropertyChanged += (S, E) => Arm();
            // A recording stopped in another way needs no stop any more.
            _recording.RecorderState.Subscribe(M =>
            {
                if (M == RecorderState.Idle)
                    SetStop(null);
            });
            Arm();
        }

        /// <summary>When the recording the schedule started is stopped; null when none is to be.</summary>
        internal DateTime? StopAt { get; private set; }

        public void Cancel()
        {
            Schedule.Enabled = false;
            _settings.Save();
        }

        /// <summary>StartAt while it is ahead of Now; once passed, the same time of day today or, when that has passed too, tomorrow.</summary>
        public static DateTime NextStart(DateTime StartAt, DateTime Now)
        {
            if (StartAt > Now)
                return StartAt;
            var next = Now.Date + StartAt.TimeOfDay;
            return next > Now ? next : next.AddDays(1);
        }

        private void Arm()
        {
            lock (_startTimer)
            {
                if (!Schedule.Enabled)
                {
                    _startTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    return;
                }
                var now = DateTime.Now;
                var next = NextStart(Schedule.StartAt, now);
                if (next != Schedule.StartAt)
                {
                    // Arm runs again for this change.
                    Schedule.StartAt = next;
                    _settings.Save();
                    return;
                }
                // Checked again at least hourly, so a changed clock or a sleep doesn't shift the start.
                var due = Math.Min((next - now).TotalMilliseconds, TimeSpan.FromHours(1).TotalMilliseconds);
                _startTimer.Change((long)Math.Ceiling(due), Timeout.Infinite);
            }
        }

        private void OnStartTime()
        {
            lock (_startTimer)
            {
                if (!Schedule.Enabled)
                    return;
                if (DateTime.Now < Schedule.StartAt)
                {
                    Arm();
                    return;
                }
                if (_recording.RecorderState.Value == RecorderState.Idle)
                {
                    _recording.RecordCommand.Execute(null);
                    if (Schedule.StopAfterMinutes > 0 && _recording.RecorderState.Value != RecorderState.Idle)
                        SetStop(DateTime.Now.AddMinutes(Schedule.StopAfterMinutes));
                }
                if (Schedule.RepeatDaily)
                    Schedule.StartAt = Schedule.StartAt.AddDays(1);
                else
                    Schedule.Enabled = false;
                _settings.Save();
            }
        }

        private void SetStop(DateTime? At)
        {
            StopAt = At;
            _stopTimer.Change(At.HasValue ? At.Value - DateTime.Now : Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        private void OnStopTime()
        {
            StopAt = null;
            _recording.StopAndWaitAsync();
        }
    }
}
