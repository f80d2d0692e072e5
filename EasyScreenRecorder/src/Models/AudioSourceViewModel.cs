using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using EasyScreenRecorder.Audio;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace EasyScreenRecorder.Models
{
    /// <summary>
    /// The microphones and speakers (WASAPI), the chosen ones (kept by name in Settings.Audio), and
    /// the level monitoring of the main window's meters.
    /// </summary>
    public class AudioSourceViewModel : NotifyPropertyChanged
    {
        private readonly AudioSettings _settings;
        private AudioDeviceItem _selectedMicrophone;
        private AudioDeviceItem _selectedSpeaker;
        private string _missingMicrophoneName;
        private string _missingSpeakerName;
        private bool _monitorMicrophone;
        private bool _monitorSpeaker;
        private IWaveIn _micMonitor;
        private IWaveIn _speakerMonitor;

        public AudioSourceViewModel(Settings Settings)
        {
            _settings = Settings.Audio;
            Microphones = Enumerate(DataFlow.Capture, out var defaultMic);
            Speakers = Enumerate(DataFlow.Render, out var defaultSpeaker);
            _selectedMicrophone = Pick(Microphones, _settings.Microphone, defaultMic, out _missingMicrophoneName);
            _selectedSpeaker = Pick(Speakers, _settings.Speaker, defaultSpeaker, out _missingSpeakerName);
        }

        public IReadOnlyList<AudioDeviceItem> Microphones { get; }

        public IReadOnlyList<AudioDeviceItem> Speakers { get; }

        public AudioDeviceItem SelectedMicrophone
        {
            get => _selectedMicrophone;
            set
            {
                if (!Set(ref _selectedMicrophone, value))
                    return;
                _settings.Microphone = value?.Name ?? "";
                MissingMicrophoneName = null;
                SetMonitoring(_monitorMicrophone, _monitorSpeaker);
            }
        }

        public AudioDeviceItem SelectedSpeaker
        {
            get => _selectedSpeaker;
            set
            {
                if (!Set(ref _selectedSpeaker, value))
                    return;
                _settings.Speaker = value?.Name ?? "";
                MissingSpeakerName = null;
                SetMonitoring(_monitorMicrophone, _monitorSpeaker);
            }
        }

        /// <summary>The name of the chosen microphone when it is not there; else null.</summary>
        public string MissingMicrophoneName
        {
            get => _missingMicrophoneName;
            private set => Set(ref _missingMicrophoneName, value);
        }

        public string MissingSpeakerName
        {
            get => _missingSpeakerName;
            private set => Set(ref _missingSpeakerName, value);
        }

        /// <summary>Captures the chosen devices only to keep their PeakLevel current.</summary>
        public void SetMonitoring(bool Microphone, bool Speaker)
        {
            _monitorMicrophone = Microphone;
            _monitorSpeaker = Speaker;
            _micMonitor = Monitor(_micMonitor, Microphone ? SelectedMicrophone : null);
            _speakerMonitor = Monitor(_speakerMonitor, Speaker ? SelectedSpeaker : null);
        }

        private static IWaveIn Monitor(IWaveIn Current, AudioDeviceItem Item)
        {
            if (Current != null)
            {
                Current.Dispose();
                Current = null;
            }
            if (Item == null)
                return null;
            try
            {
                Current = Item.Open();
                var capture = Current;
                capture.DataAvailable += (S, E) => Item.Measure(capture.WaveFormat, E.Buffer, E.BytesRecorded);
                capture.RecordingStopped += (S, E) => Item.PeakLevel = 0;
                capture.StartRecording();
                return capture;
            }
            catch (Exception Ex)
            {
                Trace.TraceWarning("Audio: can't monitor " + Item.Name + ": " + Ex.Message);
                Current?.Dispose();
                return null;
            }
        }

        private static AudioDeviceItem Pick(IReadOnlyList<AudioDeviceItem> Items, string Chosen, string DefaultId, out string Missing)
        {
            Missing = null;
            if (!string.IsNullOrEmpty(Chosen))
            {
                var item = Items.FirstOrDefault(M => M.Name == Chosen);
                if (item != null)
                    return item;
                Missing = Chosen;
            }
            return Items.FirstOrDefault(M => M.Id == DefaultId) ?? Items.FirstOrDefault();
        }

        /// <summary>The active devices of a direction; none where WASAPI isn't there (e.g. on Linux).</summary>
        private static IReadOnlyList<AudioDeviceItem> Enumerate(DataFlow Flow, out string DefaultId)
        {
            var items = new List<AudioDeviceItem>();
            DefaultId = null;
            try
            {
                using (var enumerator = new MMDeviceEnumerator())
                {
                    foreach (var device in enumerator.EnumerateAudioEndPoints(Flow, DeviceState.Active))
                    {
                        var id = device.ID;
                        // The device is looked up again for each capture, on the thread that opens it.
                        items.Add(new AudioDeviceItem(id, device.FriendlyName, Flow == DataFlow.Capture
                            ? () => new WasapiCapture(Find(id))
                            : () => new WasapiLoopbackCapture(Find(id))));
                    }
                    if (enumerator.HasDefaultAudioEndpoint(Flow, Role.Multimedia))
                        DefaultId = enumerator.GetDefaultAudioEndpoint(Flow, Role.Multimedia).ID;
                }
            }
            catch (Exception Ex)
            {
                Trace.TraceWarning("Audio: no " + Flow + " devices: " + Ex.Message);
            }
            return items;
        }

        private static MMDevice Find(string Id)
        {
            using (var enumerator = new MMDeviceEnumerator())
                return enumerator.GetDevice(Id);
        }
    }
}
