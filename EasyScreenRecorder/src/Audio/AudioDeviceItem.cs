using System;
using NAudio.Wave;

namespace EasyScreenRecorder.Audio
{
    /// <summary>A microphone or speaker that can be captured; PeakLevel follows the sound read from it.</summary>
    public class AudioDeviceItem : IAudioItem
    {
        private readonly Func<IWaveIn> _open;

        public AudioDeviceItem(string Id, string Name, Func<IWaveIn> Open)
        {
            this.Id = Id;
            this.Name = Name;
            _open = Open;
        }

        public string Id { get; }

        public string Name { get; }

        public double PeakLevel { get; set; }

        /// <summary>A new capture of the device, not started.</summary>
        public IWaveIn Open() => _open();

        /// <summary>Sets PeakLevel from a buffer of 16-bit or 32-bit float samples.</summary>
        public void Measure(WaveFormat Format, byte[] Buffer, int Count)
        {
            var isFloat = Format.Encoding == WaveFormatEncoding.IeeeFloat
                || (Format.Encoding == WaveFormatEncoding.Extensible && Format.BitsPerSample == 32);
            double peak = 0;
            if (isFloat)
            {
                for (var i = 0; i + 4 <= Count; i += 4)
                    peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(Buffer, i)));
            }
            else if (Format.BitsPerSample == 16)
            {
                for (var i = 0; i + 2 <= Count; i += 2)
                    peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(Buffer, i) / 32768.0));
            }
            PeakLevel = Math.Min(1, peak);
        }

        public override string ToString() => Name;
    }
}
