using System;
using System.Drawing;
using System.Windows.Forms;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.MouseKeyHook.EventArguments;
using EasyScreenRecorder.ViewModels;

namespace EasyScreenRecorder.MouseKeyHook
{
    /// <summary>
    /// The clicks shown on screen (ClickRippleOverlay): Clicked is raised, on the hook's thread, for each click while
    /// a recording runs and Settings.Clicks.LiveFeedback is set. The mouse hook is attached only then.
    /// </summary>
    public static class ClickFeedback
    {
        private static readonly object Sync = new object();
        private static Action<Point, MouseButtons> _clicked;
        private static Settings _settings;
        private static bool _recording;
        private static bool _hooked;

        /// <summary>Location in physical screen pixels.</summary>
        public static event Action<Point, MouseButtons> Clicked
        {
            add
            {
                lock (Sync)
                {
                    _clicked += value;
                    Watch();
                    Update();
                }
            }
            remove
            {
                lock (Sync)
                {
                    _clicked -= value;
                    Update();
                }
            }
        }

        /// <summary>On the first handler: follows the recorder state and the setting.</summary>
        private static void Watch()
        {
            if (_settings != null)
                return;
            _settings = ServiceProvider.Get<Settings>();
            _settings.Clicks.PropertyChanged += (S, E) =>
            {
                lock (Sync)
                    Update();
            };
            ServiceProvider.Get<RecordingViewModel>().RecorderState.Subscribe(State =>
            {
                lock (Sync)
                {
                    _recording = State == RecorderState.Recording;
                    Update();
                }
            });
        }

        private static void Update()
        {
            var wanted = _clicked != null && _recording && _settings.Clicks.LiveFeedback;
            if (wanted == _hooked)
                return;
            _hooked = wanted;
            if (wanted)
                KeyboardMouseHook.MouseDown += OnMouseDown;
            else
                KeyboardMouseHook.MouseDown -= OnMouseDown;
        }

        private static void OnMouseDown(object Sender, KeyboardMouseEventArgs E) => _clicked?.Invoke(E.Location, E.Button);
    }
}
