using FFmpeg.AutoGen; // https://www.nuget.org/packages/FFmpeg.AutoGen/

namespace EasyScreenRecorder.Player
{
    sealed class PacketItem
    {
        public PacketKind Kind;
        /// <summary>
        /// Null for Flush and Eof markers, which carry no data.
        /// </summary>
        public unsafe AVPacket* Packet; // Owned; freed after use or when the queue is cleared.
        public int Serial;
        public double Target; // Seek target carried by Flush markers.
        /// <summary>
        /// Set by the demuxer as compressed size plus 64.
        /// </summary>
        public int Size;      // Approximate buffer size, for the queue's memory budget.
    }
}
