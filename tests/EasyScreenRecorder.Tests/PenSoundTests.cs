using System.Linq;
using EasyScreenRecorder.Models;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    public class PenSoundTests
    {
        /// <summary>
        /// 8820 values at 44100 Hz with 2 channels is 0.1 s. They are read in four buffers of 2205,
        /// each after one Move.
        /// </summary>
        private static float[] Scratch(PenSoundKind Kind)
        {
            var synth = new PenScratchProvider(44100, 2);
            var samples = new float[8820];
            synth.PenDown(Kind);
            // A moving pen, as the overlay reports it between audio buffers.
            for (var i = 0; i < 4; i++)
            {
                synth.Move(900);
                synth.Read(samples, i * 2205, 2205);
            }
            return samples;
        }

        [Fact]
        public void EachPenKindScratchesAndNoneIsSilent()
        {
            foreach (var kind in new[] { PenSoundKind.Chalk, PenSoundKind.Felt, PenSoundKind.Soft })
            {
                var samples = Scratch(kind);
                Assert.True(samples.Max(System.Math.Abs) > 0.01f, kind + " is silent");
                Assert.All(samples, M => Assert.InRange(M, -1f, 1f));
            }
            // None must give exact zeros, not merely quiet output.
            Assert.All(Scratch(PenSoundKind.None), M => Assert.Equal(0f, M));
        }
    }
}
