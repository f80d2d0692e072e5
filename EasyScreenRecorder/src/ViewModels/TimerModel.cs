using System;
using System.Diagnostics;
using System.Threading;

namespace EasyScreenRecorder.ViewModels
{
    /// <summary>
    /// The countdown before a recording and the elapsed time of one (paused time left out).
    /// Its changes come from a timer thread.
    /// </summary>
    public class TimerModel : NotifyPropertyChanged
    {
        private readonly Settings _settings;
        private readonly object _sync = new object();
        private readonly Timer _timer;
        private readonly Stopwatch _countdownClock = new Stopwatch();
        private readonly Stopwatch _recordingClock = new Stopwatch();
        private int _countdownSeconds;
        private Action _countdownDone;
        private bool _recording;
        private bool _durationRaised;
        private bool _waiting;
        private int _countdown;
        private TimeSpan _elapsed;

        public TimerModel(Settings Settings)
        {
            _settings = Settings;
            _timer = new Timer(M => Tick());
        }

        /// <summary>True while the countdown before a recording runs.</summary>
        public bool Waiting
        {
            get => _waiting;
            private set => Set(ref _waiting, value);
        }

        /// <summary>The seconds left of the countdown.</summary>
        public int Countdown
        {
            get => _countdown;
            private set => Set(ref _countdown, value);
        }

        /// <summary>The recorded time in whole seconds.</summary>
        public TimeSpan Elapsed
        {
            get => _elapsed;
            private set => Set(ref _elapsed, value);
        }

        /// <summary>Raised once a recording is Settings.Duration seconds long (when Duration is above 0).</summary>
        public event Action DurationElapsed;

        /// <summary>Back to no countdown and no recording.</summary>
        public void Init()
        {
            CancelCountdown();
            Stop();
        }

        /// <summary>Counts Seconds down, then runs Done (on the timer's thread) unless cancelled before.</summary>
        public void StartCountdown(int Seconds, Action Done)
        {
            lock (_sync)
            {
                _countdownSeconds = Seconds;
                _countdownDone = Done;
                _countdownClock.Restart();
                Countdown = Seconds;
                Waiting = true;
                Run();
            }
        }

        public void CancelCountdown()
        {
            lock (_sync)
            {
                _countdownDone = null;
                Waiting = false;
                Countdown = 0;
                Run();
            }
        }

        public void Start()
        {
            lock (_sync)
            {
                _recording = true;
                _durationRaised = false;
                _recordingClock.Restart();
                Elapsed = TimeSpan.Zero;
                Run();
            }
        }

        public void Pause() => _recordingClock.Stop();

        public void Resume() => _recordingClock.Start();

        public void Stop()
        {
            lock (_sync)
            {
                _recording = false;
                _recordingClock.Reset();
                Run();
            }
        }

        /// <summary>Ticks only while there is something to count.</summary>
        private void Run() => _timer.Change(Waiting || _recording ? 100 : Timeout.Infinite, 100);

        private void Tick()
        {
            Action done = null;
            var durationElapsed = false;
            if (!Monitor.TryEnter(_sync))
                return;
            try
            {
                if (Waiting)
                {
                    var left = _countdownSeconds - (int)_countdownClock.Elapsed.TotalSeconds;
                    if (left > 0)
                        Countdown = left;
                    else
                    {
                        done = _countdownDone;
                        _countdownDone = null;
                        Waiting = false;
                        Countdown = 0;
                    }
                }
                if (_recording)
                {
                    var elapsed = _recordingClock.Elapsed;
                    Elapsed = TimeSpan.FromSeconds(Math.Floor(elapsed.TotalSeconds));
                    if (_settings.Duration > 0 && !_durationRaised && elapsed.TotalSeconds >= _settings.Duration)
                        durationElapsed = _durationRaised = true;
                }
                Run();
            }
            finally
            {
                Monitor.Exit(_sync);
            }
            done?.Invoke();
            if (durationElapsed)
                DurationElapsed?.Invoke();
        }
    }
}
