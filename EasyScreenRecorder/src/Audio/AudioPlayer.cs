/*
 * Plays a sound for a SoundKind as SoundSettings allow. A configured file plays through a WPF
 * MediaPlayer when one exists; otherwise it falls back to SoundSynth.Play.
 */
using EasyScreenRecorder.Models;

using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Threading;

namespace EasyScreenRecorder.Audio
{
    public class AudioPlayer : IAudioPlayer
    {
        private readonly SoundSettings _settings;
        private readonly MediaPlayer _mediaPlayer;

        public AudioPlayer(SoundSettings Settings)
        {
            _settings = Settings;
            _mediaPlayer = new MediaPlayer();
        }

        private void PlayFile(string Path)
        {
            // MediaPlayer belongs to the thread that created it, so a call from another thread is
            // posted to that dispatcher asynchronously and this call returns at once.
            if (!_mediaPlayer.Dispatcher.CheckAccess())
            {
                _mediaPlayer.Dispatcher.BeginInvoke(new Action(() => PlayFile(Path)));
                return;
            }

            try
            {
                if (!File.Exists(Path)) return;
                _mediaPlayer.Open(new Uri(System.IO.Path.GetFullPath(Path)));
                _mediaPlayer.Play();
            }
            catch
            {
            }
        }

        public void Play(SoundKind SoundKind)
        {
            if (!_settings.Enabled) return;
            if (SoundKind == SoundKind.Countdown && !_settings.CountdownSound) return;
            if (SoundKind == SoundKind.Click && !_settings.ClickSound) return;

            // A missing key, a blank path or a file that no longer exists all fall through to the
            // synthesized sound.
            if (_settings.Items.TryGetValue(SoundKind, out string Path) && !string.IsNullOrWhiteSpace(Path) && File.Exists(Path))
            {
                PlayFile(Path);
                return;
            }

            SoundSynth.Play(SoundKind);
        }
    }
}
