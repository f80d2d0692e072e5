/*
 * Holds the two buffers between the FFmpeg worker threads and playback. PacketQueue is a
 * Monitor-guarded FIFO of owned AVPackets and Flush/Eof markers, bounded by a byte budget and 4096
 * items, with timed waits so callers can keep checking for stop and seek. AudioRing is a fixed
 * byte ring filled by the audio decoder through a blocking Write and emptied by the output device
 * through Read. It derives the audio clock from the first timestamp written after a Reset plus the
 * bytes delivered since. Writes carrying a serial that differs from the ring's current one are
 * discarded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.Wave;
using FFmpeg.AutoGen;

namespace EasyScreenRecorder.Player
{
    // Bounded packet queue feeding one decoder.
    internal enum PacketKind { Packet, Flush, Eof }

    internal sealed class PacketQueue
    {
        readonly object _lock = new object();
        readonly Queue<PacketItem> _items = new Queue<PacketItem>();
        readonly int _maxBytes;
        /// <summary>
        /// Guards against many tiny packets that never reach the byte limit.
        /// </summary>
        const int MaxCount = 4096;
        int _bytes;

        public PacketQueue(int MaxBytes) { _maxBytes = MaxBytes; }

        // Only packets are limited by size and count; flush/EOF control items bypass the soft limit.
        public bool TryPut(PacketItem Item)
        {
            lock (_lock)
            {
                // The limit is checked before adding, so one packet can push _bytes past the
                // budget; e.g. at 23.9 MB of 24 MB a 1 MB packet is still accepted.
                if (Item.Kind == PacketKind.Packet && (_bytes >= _maxBytes || _items.Count >= MaxCount)) return false;
                _items.Enqueue(Item);
                _bytes += Item.Size;
                // Wakes a decoder waiting in Get.
                Monitor.PulseAll(_lock);
                return true;
            }
        }

        public bool IsFull { get { lock (_lock) return _bytes >= _maxBytes || _items.Count >= MaxCount; } }
        public bool IsEmpty { get { lock (_lock) return _items.Count == 0; } }

        public void WaitForSpace(int Milliseconds)
        {
            // A single timed wait, not a loop; the caller retries TryPut afterwards.
            lock (_lock) if (_bytes >= _maxBytes || _items.Count >= MaxCount) Monitor.Wait(_lock, Milliseconds);
        }

        public PacketItem Get(int Milliseconds)
        {
            lock (_lock)
            {
                // One timed wait; null on timeout lets the decoder loop check for stop.
                if (_items.Count == 0) Monitor.Wait(_lock, Milliseconds);
                if (_items.Count == 0) return null;
                var Item = _items.Dequeue();
                _bytes -= Item.Size;
                // Wakes the demuxer waiting in WaitForSpace.
                Monitor.PulseAll(_lock);
                return Item;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                while (_items.Count > 0) Free(_items.Dequeue());
                _bytes = 0;
                Monitor.PulseAll(_lock);
            }
        }

        public static unsafe void Free(PacketItem Item)
        {
            // Markers carry no packet.
            if (Item.Packet == null) return;
            AVPacket* P = Item.Packet;
            ffmpeg.av_packet_free(&P);
            // Clearing the reference makes a second Free a no-op.
            Item.Packet = null;
        }
    }

    // Ring buffer between the audio decoder and WasapiOut, with the master clock.
    internal sealed class AudioRing : IWaveProvider
    {
        readonly object _lock = new object();
        readonly byte[] _buffer;
        readonly int _bytesPerSecond;
        int _head, _count;
        int _serial = 1;
        bool _baseSet;
        /// <summary>
        /// Timestamp of the first sample written since the last reset; _delivered counts bytes
        /// handed to the device since then.
        /// </summary>
        double _baseTime;
        long _delivered;
        bool _ended;
        public volatile float Volume = 1.0f;
        public volatile bool Muted;

        public WaveFormat WaveFormat { get; }

        public AudioRing(int SampleRate)
        {
            // Fixed at 16-bit stereo, so bytes per second is the rate times 4 and the buffer holds
            // one second, e.g. 192 000 bytes at 48 kHz.
            WaveFormat = new WaveFormat(SampleRate, 16, 2);
            _bytesPerSecond = SampleRate * 4;
            _buffer = new byte[_bytesPerSecond];   // ~1 s of audio
        }

        public void Reset(int Serial)
        {
            // Also pulses, so a Write blocked for room rechecks its serial and gives up.
            lock (_lock) { _serial = Serial; _head = _count = 0; _baseSet = false; _delivered = 0; _ended = false; Monitor.PulseAll(_lock); }
        }

        public void MarkEnded(int Serial)
        {
            lock (_lock) { if (Serial == _serial) _ended = true; }
        }

        // Waits for free ring space; stale packets are discarded after seek.
        public void Write(int Serial, double Pts, IntPtr Data, int Bytes, Func<bool> Cancelled)
        {
            int Done = 0;
            lock (_lock)
            {
                while (Done < Bytes)
                {
                    // Checked on every pass, so a seek or stop while waiting for room abandons the
                    // write.
                    if (Serial != _serial || Cancelled()) return;
                    // Only the first write after a reset sets the base; later Pts values are
                    // ignored, so the clock assumes the audio is continuous.
                    if (!_baseSet)
                    {
                        _baseSet = true;
                        _baseTime = Pts;
                    }
                    int Room = _buffer.Length - _count;
                    // Waiting releases the lock so Read can free space.
                    if (Room == 0) { Monitor.Wait(_lock, 20); continue; }
                    int N = Math.Min(Room, Bytes - Done);
                    // E.g. length 192000, head 190000, count 1000 gives tail 191000; writing 3000
                    // bytes puts 1000 at the end and wraps 2000 to the start.
                    int Tail = (_head + _count) % _buffer.Length;
                    int First = Math.Min(N, _buffer.Length - Tail);
                    Marshal.Copy(Data + Done, _buffer, Tail, First);
                    if (First < N) Marshal.Copy(Data + Done + First, _buffer, 0, N - First);
                    _count += N;
                    Done += N;
                }
            }
        }

        // NAudio thread; underrun is silence and does not move the clock.
        public int Read(byte[] Buffer, int Offset, int Count)
        {
            lock (_lock)
            {
                // Count is always reported as filled; any shortfall is zero-filled and not added
                // to _delivered.
                int N = Math.Min(Count, _count);
                if (N > 0)
                {
                    int First = Math.Min(N, _buffer.Length - _head);
                    System.Buffer.BlockCopy(_buffer, _head, Buffer, Offset, First);
                    if (First < N) System.Buffer.BlockCopy(_buffer, 0, Buffer, Offset + First, N - First);
                    _head = (_head + N) % _buffer.Length;
                    _count -= N;
                    _delivered += N;
                    ApplyVolume(Buffer, Offset, N);
                    // Wakes a Write waiting for room.
                    Monitor.PulseAll(_lock);
                }
                if (N < Count) Array.Clear(Buffer, Offset + N, Count - N);
            }
            return Count;
        }

        // Muted audio must be silent without changing the clock.
        void ApplyVolume(byte[] Buffer, int Offset, int Count)
        {
            if (Muted) { Array.Clear(Buffer, Offset, Count); return; }
            float V = Volume;
            // Near full volume the samples are left as they are.
            if (V >= 0.999f) return;
            // Bytes are read as little-endian 16-bit samples; e.g. volume 0.5 turns 1000 into 500,
            // and a trailing odd byte is skipped.
            for (int I = Offset; I + 1 < Offset + Count; I += 2)
            {
                short S = (short)(Buffer[I] | (Buffer[I + 1] << 8));
                S = (short)(S * V);
                Buffer[I] = (byte)S;
                Buffer[I + 1] = (byte)(S >> 8);
            }
        }

        // Playback time; NaN until the decoder provides a base.
        public double GetClock(double DeviceLatency)
        {
            lock (_lock)
            {
                if (!_baseSet) return double.NaN;
                // E.g. base 10.0, 96 000 bytes delivered at 48 kHz (0.5 s) and 0.1 latency give
                // 10.4; the floor keeps the clock at the base during the first 0.1 s.
                return _baseTime + Math.Max(0.0, _delivered / (double)_bytesPerSecond - DeviceLatency);
            }
        }

        public bool IsEmpty { get { lock (_lock) return _count == 0; } }
        /// <summary>
        /// True only after MarkEnded for the current serial and once the buffer has emptied.
        /// </summary>
        public bool IsDrained { get { lock (_lock) return _ended && _count == 0; } }
    }
}
