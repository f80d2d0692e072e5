using System.Collections.Generic;
using EasyScreenRecorder.Audio;

namespace EasyScreenRecorder.Models
{
    /// <summary>The sound cues (Settings.Sounds).</summary>
    public class SoundSettings : SettingsSection
    {
        private bool _enabled = true;
        public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }

        private bool _countdownSound = true;
        public bool CountdownSound { get => _countdownSound; set => Set(ref _countdownSound, value); }

        private bool _clickSound = true;
        public bool ClickSound { get => _clickSound; set => Set(ref _clickSound, value); }

        private bool _penSound;
        public bool PenSound { get => _penSound; set => Set(ref _penSound, value); }

        /// <summary>A custom sound file for each SoundKind.</summary>
        public Dictionary<SoundKind, string> Items { get; } = new Dictionary<SoundKind, string>();
    }
}
