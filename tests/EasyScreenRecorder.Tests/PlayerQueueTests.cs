using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using EasyScreenRecorder.Player;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    public class PlayerQueueTests
    {
        private static void Write(AudioRing Ring, int Serial, double Pts, byte[] Data)
        {
            // The array is pinned so the address given to Ring.Write stays valid while it copies.
            // The handle is freed even if Write throws.
            var Handle = GCHandle.Alloc(Data, GCHandleType.Pinned);
            try { Ring.Write(Serial, Pts, Handle.AddrOfPinnedObject(), Data.Length, () => false); }
            finally { Handle.Free(); }
        }

        private static byte[] Read(AudioRing Ring, int Count)
        {
            var Buffer = new byte[Count];
            // Read always fills the whole request; on an underrun the rest is silence.
            Assert.Equal(Count, Ring.Read(Buffer, 0, Count));
            return Buffer;
        }

        [Fact]
        public void PacketQueueLimitsPacketsButNeverMarkers()
        {
            // A packet is taken while the queued size is under 100, so the second 60-byte packet
            // still goes in (total 120). After that the queue is full.
            var Queue = new PacketQueue(100);
            Assert.True(Queue.TryPut(new PacketItem { Kind = PacketKind.Packet, Size = 60, Serial = 1 }));
            Assert.True(Queue.TryPut(new PacketItem { Kind = PacketKind.Packet, Size = 60, Serial = 2 }));
            Assert.False(Queue.TryPut(new PacketItem { Kind = PacketKind.Packet, Size = 1 }));
            Assert.True(Queue.IsFull);
            // Eof markers are taken even when the queue is full.
            Assert.True(Queue.TryPut(new PacketItem { Kind = PacketKind.Eof, Serial = 3 }));

            Assert.Equal(1, Queue.Get(0).Serial);
            // With one packet gone the size is 60, under the limit again.
            Assert.False(Queue.IsFull);
            Assert.True(Queue.TryPut(new PacketItem { Kind = PacketKind.Packet, Size = 1, Serial = 4 }));
            Assert.Equal(new[] { 2, 3, 4 }, new[] { Queue.Get(0), Queue.Get(0), Queue.Get(0) }.Select(M => M.Serial));
            Assert.Null(Queue.Get(0));

            Queue.TryPut(new PacketItem { Kind = PacketKind.Packet, Size = 200 });
            // Clear also drops the size count, so IsFull goes back to false.
            Queue.Clear();
            Assert.True(Queue.IsEmpty);
            Assert.False(Queue.IsFull);
        }

        [Fact]
        public void AudioRingWrapsAroundAndClocksOnlyDeliveredAudio()
        {
            // 1000 Hz 16-bit stereo: 4000 bytes per second and in the ring.
            var Ring = new AudioRing(1000);
            // Values run 1 to 251 and are never 0, so the silence padding can't be mistaken for
            // data.
            var Data = Enumerable.Range(0, 5000).Select(M => (byte)(M % 251 + 1)).ToArray();
            Assert.True(double.IsNaN(Ring.GetClock(0)));

            Write(Ring, 1, 2.0, Data.Take(3000).ToArray());
            Assert.Equal(Data.Take(2000), Read(Ring, 2000));
            Write(Ring, 1, 9.0, Data.Skip(3000).ToArray()); // Runs past the end of the buffer.
            // The clock is the pts of the block being played plus the bytes read from it: 2.0 +
            // 2000 / 4000 = 2.5. The block written at 9.0 isn't reached yet.
            Assert.Equal(2.5, Ring.GetClock(0), 6);

            // An underrun pads with silence and doesn't move the clock.
            var Rest = Read(Ring, 4000);
            Assert.Equal(Data.Skip(2000), Rest.Take(3000));
            Assert.All(Rest.Skip(3000), M => Assert.Equal(0, M));
            // 2.0 + 5000 / 4000 − 0.1 = 3.15. The 1000 padded bytes don't count, and the argument
            // is subtracted.
            Assert.Equal(2.0 + 5000 / 4000.0 - 0.1, Ring.GetClock(0.1), 6);

            // Muted, written data still reads back as zeros.
            Ring.Muted = true;
            Write(Ring, 1, 0, Data.Take(8).ToArray());
            Assert.All(Read(Ring, 8), M => Assert.Equal(0, M));
        }

        [Fact]
        public async Task AudioRingDropsStaleSerialsAndReleasesABlockedWriter()
        {
            var Ring = new AudioRing(1000);
            // 4000 bytes fill the 4000-byte ring exactly.
            Write(Ring, 1, 0, new byte[4000]);
            // The ring is full: this writer waits until a seek (Reset) makes its serial stale.
            var Blocked = Task.Run(() => Write(Ring, 1, 1, new byte[400]));
            // Not finishing within 100 ms shows the writer is blocked.
            Assert.NotSame(Blocked, await Task.WhenAny(Blocked, Task.Delay(100)));
            Ring.Reset(2);
            // The 10 s bound only makes a hang fail the test instead of stalling it.
            Assert.Same(Blocked, await Task.WhenAny(Blocked, Task.Delay(10000)));
            Assert.True(Ring.IsEmpty);
            Assert.True(double.IsNaN(Ring.GetClock(0)));

            // Serial 1 is stale after Reset(2), so the write is dropped and MarkEnded(1) doesn't
            // drain anything.
            Write(Ring, 1, 0, new byte[40]);
            Ring.MarkEnded(1);
            Assert.True(Ring.IsEmpty);
            Assert.False(Ring.IsDrained);

            Write(Ring, 2, 5.0, new byte[40]);
            Ring.MarkEnded(2);
            // Drained only once every byte of the ended serial has been read.
            Assert.False(Ring.IsDrained);
            Read(Ring, 40);
            Assert.True(Ring.IsDrained);
            // 5.0 + 40 / 4000 = 5.01.
            Assert.Equal(5.01, Ring.GetClock(0), 6);
        }

        [Fact]
        public void FrameQueueHandsOutTheFreshestDueFrameAndRecyclesTheRest()
        {
            // All three frames of the pool are rented below, so a fourth rent finds none.
            using var Queue = new FrameQueue(3, 4, 2);
            var Frames = new VideoFrame[3];
            for (int i = 0; i < 3; i++)
            {
                Frames[i] = Queue.Rent(() => false);
                Frames[i].Pts = i * 0.04;
                Queue.Publish(Frames[i], 1);
            }
            Assert.Null(Queue.Rent(() => true)); // The pool is empty: a cancelled renter gets nothing.

            // At 0.05 frames 0 (pts 0) and 1 (pts 0.04) are both due. The newest is handed out and
            // frame 0 goes back to the pool, where the next rent finds it.
            Assert.Same(Frames[1], Queue.Acquire(0.05, false)); // Frame 0 is overtaken and freed.
            Assert.Same(Frames[0], Queue.Rent(() => false));
            // Frame 2 (pts 0.08) isn't due at 0.05. With true it is handed out even at time 0.
            Assert.Null(Queue.Acquire(0.05, false));
            Assert.Same(Frames[2], Queue.Acquire(0, true));

            // After a seek (Reset), frames decoded for the old position are recycled, not shown.
            Queue.Release(Frames[2]);
            Queue.Reset(2);
            // Publishing with the old serial 1 after Reset(2) recycles the frame instead of
            // queuing it.
            Queue.Publish(Frames[0], 1);
            Assert.False(Queue.HasReady);
            var Fresh = Queue.Rent(() => false);
            Queue.Publish(Fresh, 2);
            Assert.Same(Fresh, Queue.Acquire(0, true));
        }
    }
}
